/*
 * Holds equipment in a fixed number of slots, where a null entry is an empty slot, and can look
 * items up by slot, by Equipment.ID or by EquipmentData. The slot list and the ID-to-slot
 * dictionary are updated together by every add and remove, so ID lookups stay constant time. Load
 * rebuilds that dictionary from the saved slots instead of reading it from the save. A separate
 * set records which IDs are flagged as new. When expansion is enabled, each successful add grows
 * the list by one slot if no empty slot is left. ReadOnlyInventory exposes only the query methods.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine {
    public class EquipmentInventory : GameElement {
        /// <summary>
        /// Slot list; slots.Count is the inventory size and null marks an empty slot.
        /// </summary>
        List<Equipment> slots;
        bool expandAsNeeded;
        /// <summary>
        /// Maps each stored Equipment.ID to its slot index in slots; it must agree with slots, so
        /// every method that writes a slot also writes or removes the entry here.
        /// </summary>
        Dictionary<string, int> positions;
        /// <summary>
        /// IDs flagged as new. Removing an item does not clear its ID here; only
        /// ConsumeEquipmentNewFlag removes it.
        /// </summary>
        HashSet<string> newEquipment;

        ReadOnlyInventory readOnlyInventory;



        #region GameElement Setup

        public EquipmentInventory (IGameContext context, int size, bool expandAsNeeded = false) : base(context) {
            // Wrapping a new array of nulls gives a list whose Count is already size, so for
            // example size 12 yields 12 empty, addressable slots.
            this.slots = new List<Equipment>(new Equipment[size]);
            this.expandAsNeeded = expandAsNeeded;
            this.positions = new Dictionary<string, int>();
            this.newEquipment = new HashSet<string>();

            this.readOnlyInventory = new ReadOnlyInventory(this);
        }
        /// <summary>
        /// Every field stays null until Load assigns it.
        /// </summary>
        public EquipmentInventory (IGameContext context) : base(context) {

        }


        public override void Load(SRRWGameSave.GameElementSave save) {
            base.Load(save);

            SRRWGameSave.EquipmentInventorySave s = (SRRWGameSave.EquipmentInventorySave)save;
            
            this.slots = s.LoadSlots();
            this.expandAsNeeded = s.LoadExpandAsNeeded();
            this.newEquipment = s.LoadNewEquipment();

            // Positions are not saved, so they are rebuilt by scanning the slots; if two slots
            // held the same ID, the higher index would win.
            positions = new Dictionary<string, int>();
            Equipment e;
            for(int i = 0, count = this.slots.Count; i < count; i++) {
                e = this.slots[i];
                if (e != null) {
                    positions[e.ID] = i;
                }
            }

            // Recreated because the constructor used before Load does not build the wrapper.
            this.readOnlyInventory = new ReadOnlyInventory(this);
        }
        public override void Save(SRRWGameSave.GameElementSave save) {
            base.Save(save);

            ((SRRWGameSave.EquipmentInventorySave)save).SaveSlots(this.slots);
            ((SRRWGameSave.EquipmentInventorySave)save).SaveExpandAsNeeded(this.expandAsNeeded);
            ((SRRWGameSave.EquipmentInventorySave)save).SaveNewEquipment(this.newEquipment);
        }

        #endregion GameElement Setup


        #region Public Properties
        
        public int Size { get { return slots.Count; } }
        /// <summary>
        /// Counts only occupied slots by a full scan, whereas Size also counts empty ones.
        /// </summary>
        public int EquipmentCount { 
            get {
                int count = 0;
                for (int i = 0, c = slots.Count; i < c; i++) {
                    if (slots[i] != null) {
                        count++;
                    }
                }
                return count;
            } 
        }

        public ReadOnlyInventory ReadOnly { get { return readOnlyInventory; } }
        #endregion Public Properties


        #region Operations

        /// <summary>
        /// Matches by ID through positions, so a different instance with the same ID also counts as
        /// present.
        /// </summary>
        public bool HasEquipment(Equipment equipment) {
            if (equipment == null) {
                return false;
            }

            return positions.ContainsKey(equipment.ID);
        }

        /// <summary>
        /// Linear scan comparing EquipmentData with ==, unlike the ID-based overload.
        /// </summary>
        public bool HasEquipment(EquipmentData equipmentData) {
            foreach (var equipment in slots) {
                if (equipment != null && equipment.EquipmentData == equipmentData) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Collects EquipmentData.id rather than Equipment.ID, so two items built from the same
        /// data give one entry. A new set is returned on each call.
        /// </summary>
        public HashSet<string> GetEquipmentIDHash() {
            HashSet<string> hash = new HashSet<string>();

            for (int i = 0, c = slots.Count; i < c; i++) {
                Equipment e = slots[i];
                if (e != null) {
                    hash.Add(e.EquipmentData.id);
                }
            }

            return hash;
        }

        /// <summary>
        /// No range check; an index outside 0..Size-1 makes the List indexer throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public bool HasEquipmentInSlot(int slot) {
            return this.slots[slot] != null;
        }

        public Equipment GetEquipmentInSlot(int slot) {
            return this.slots[slot];
        }

        public Equipment GetEquipment(EquipmentData equipmentData) {
            foreach (var equipment in slots) {
                if (equipment != null && equipment.EquipmentData == equipmentData) {
                    return equipment;
                }
            }

            return null;
        }
        public int GetSlotForEquipment(Equipment equipment) {
            if (positions.ContainsKey(equipment.ID)) {
                return positions[equipment.ID];
            }

            return -1;
        }

        /// <summary>
        /// If the ID is already stored, the item is not moved; its existing slot is returned and
        /// only the new flag is applied. Otherwise the first empty slot is used, for example [A,
        /// null, B] puts C at index 1. Returns -1 when every slot is full and nothing was added.
        /// </summary>
        public int AddEquipment(Equipment equipment, bool flagAsNew) {
            if(positions.ContainsKey(equipment.ID)) {
                FlagAsNew(flagAsNew, equipment);
                return positions[equipment.ID];
            }
            for (int i = 0, c = slots.Count; i < c; i++) {
                if (slots[i] == null) {
                    FlagAsNew(flagAsNew, equipment);
                    slots[i] = equipment;
                    positions[equipment.ID] = i;
                    // Runs only after a successful placement. In the example above, the list no
                    // longer has an empty slot, so an expanding inventory grows to four slots.
                    CheckExpandAsNeeded();
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Fails when the target slot is occupied, even when it holds this same item. If the item
        /// is stored elsewhere, its old slot is cleared first, so it moves instead of being
        /// duplicated: with A at 2, placing it at 5 leaves slot 2 null and sets positions[A.ID] to
        /// 5.
        /// </summary>
        public bool AddEquipmentToSlot(Equipment equipment, int slot, bool flagAsNew) {
            if (slots[slot] == null) {
                if (positions.ContainsKey(equipment.ID)) {
                    slots[positions[equipment.ID]] = null;
                }

                FlagAsNew(flagAsNew, equipment);
                slots[slot] = equipment;
                positions[equipment.ID] = slot;
                CheckExpandAsNeeded();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the freed slot index, or -1 if the ID was not stored. The new flag is kept.
        /// </summary>
        public int RemoveEquipment(Equipment equipment) {
            if (positions.ContainsKey(equipment.ID)) {
                int slot = positions[equipment.ID];
                slots[slot] = null;
                positions.Remove(equipment.ID);
                return slot;
            }
            return -1;
        }
        
        /// <summary>
        /// Removes only the first match in slot order.
        /// </summary>
        public void RemoveEquipment(EquipmentData equipmentData) {
            foreach (var equipment in slots) {
                if (equipment != null && equipment.EquipmentData == equipmentData) {
                    RemoveEquipment(equipment);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the item that was in the slot, or null if the slot was empty.
        /// </summary>
        public Equipment RemoveEquipmentFromSlot(int slot) {
            Equipment e = slots[slot];
            if (e != null) {
                slots[slot] = null;
                positions.Remove(e.ID);
            }
            return e;
        }

        /// <summary>
        /// Replaces the list with the same number of empty slots. The new-equipment set is left as
        /// it was.
        /// </summary>
        public void RemoveAll() {
            this.slots = new List<Equipment>(new Equipment[slots.Count]);
            positions.Clear();
        }

        /// <summary>
        /// Growing appends empty slots. Shrinking succeeds only when every slot from index size
        /// upward is empty, so positions never point past the end: at Size 5 with an item at index
        /// 3, SetInventorySize(3) returns false and changes nothing.
        /// </summary>
        public bool SetInventorySize(int size) {
            if (size > slots.Count) {
                this.slots.AddRange(new Equipment[size - slots.Count]);
            }
            else if (size < slots.Count) {
                for (int i = size, c = slots.Count; i < c; i++) {
                    if (slots[i] != null) {
                        return false;
                    }
                }
                this.slots.RemoveRange(size, slots.Count-size);
            }

            return true;
        }


        public bool IsEquipmentNew(Equipment equipment) {
            return equipment != null && newEquipment.Contains(equipment.ID);
        }

        public void ConsumeEquipmentNewFlag(Equipment equipment) {
            newEquipment.Remove(equipment.ID);
        }

        private void FlagAsNew(bool flagAsNew, Equipment equipment) {
            if (flagAsNew) {
                newEquipment.Add(equipment.ID);
            }
        }

        /// <summary>
        /// Adds exactly one slot, and only when no empty slot remains, so after each add an
        /// expanding inventory keeps one free slot.
        /// </summary>
        private void CheckExpandAsNeeded() {
            if (expandAsNeeded) {
                foreach (var equipment in slots) {
                    if (equipment == null) {
                        return;
                    }
                }

                this.SetInventorySize(this.Size + 1);
            }
        }


        #endregion Operations


        #region Utilities

        /// <summary>
        /// Counts items whose RequiredEquipmentSlot equals slotType and that the unit accepts
        /// through HasRequiredSlotType. Returns 0 when either argument is null.
        /// </summary>
        public int GetCountOfEquipmentCompatibleWithUnit(EquipmentSlotData slotType, Unit unit) {
            if (unit == null || slotType == null) {
                return 0;
            }

            int count = 0;
            Equipment e;
            for (int i = 0, c = slots.Count; i < c; i++) {
                e = slots[i];
                if (e != null) {
                    if (unit.HasRequiredSlotType(e) && e.RequiredEquipmentSlot == slotType) {
                        count++;
                    }
                }
            }

            return count;
        }
        /// <summary>
        /// Returns the lowest empty index, or -1 when full.
        /// </summary>
        public int GetFirstEmptySlotIndex() {
            for (int i = 0, c = slots.Count; i < c; i++) {
                if (slots[i] == null) {
                    return i;
                }
            }

            return -1;
        }
        #endregion Utilities


        /// <summary>
        /// Forwards every query to the live inventory and has no mutating methods. Equipment
        /// objects it returns are the stored instances themselves.
        /// </summary>
        public class ReadOnlyInventory {
            EquipmentInventory inventory;

            public ReadOnlyInventory(EquipmentInventory inventory) {
                this.inventory = inventory;
            }

            public int Size { get { return inventory.Size; } }
            public int EquipmentCount { get { return inventory.EquipmentCount; } }

            public bool HasEquipment(Equipment equipment) { return inventory.HasEquipment(equipment); }
            public bool HasEquipment(EquipmentData equipmentData) { return inventory.HasEquipment(equipmentData); }

            public HashSet<string> GetEquipmentIDHash() { return inventory.GetEquipmentIDHash(); }
            public bool HasEquipmentInSlot(int slot) { return inventory.HasEquipmentInSlot(slot); }
            public Equipment GetEquipmentInSlot(int slot) { return inventory.GetEquipmentInSlot(slot); }
            public Equipment GetEquipment(EquipmentData equipmentData) { return inventory.GetEquipment(equipmentData); }

            public int GetSlotForEquipment(Equipment equipment) { return inventory.GetSlotForEquipment(equipment); }
            public bool IsEquipmentNew(Equipment equipment) { return inventory.IsEquipmentNew(equipment); }

            public int GetCountOfEquipmentCompatibleWithUnit(EquipmentSlotData slotType, Unit unit) {
                return inventory.GetCountOfEquipmentCompatibleWithUnit(slotType, unit);
            }

            public int GetFirstEmptySlotIndex() { return inventory.GetFirstEmptySlotIndex(); }
        }
    }

    
}
