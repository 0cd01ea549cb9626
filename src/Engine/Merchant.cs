using System;
using System.Collections.Generic;
using Peltetix.SRRW.Data;
using static Peltetix.SRRW.Engine.Map;

namespace Peltetix.SRRW.Engine {
    /// <summary>
    /// Container class that represents a merchant that can sell and buy equipment and can be spawned in a specific location in the adventure map.
    /// </summary>
    public class Merchant : GameElement {

        /// <summary>
        /// The amount of merchant equipment slots.
        /// </summary>
        public const int MERCHANT_INVENTORY_SIZE = 12;

        /// <summary>
        /// Reference to the merchant data.
        /// </summary>
        MerchantData merchantData;

        /// <summary>
        /// If this merchant is spawned at a specific area, this references it.
        /// </summary>
        MapArea currentArea;
        /// <summary>
        /// If this merchant is spawned at a map task, this references it.
        /// </summary>
        MapTask currentTask;


        EquipmentInventory inventory;
        EquipmentInventory purchasedInventory;
        GameElementCollection<Unit> availableUnits;

        int availableHealCount;
        ResourceCollection healingCost;

        #region Events

        /// <summary>
        /// Called when this merchant initializes and is spawned at a specific task in the map.
        /// Usually used by the MapController to spawn a MerchantController prefab at the correct transform.
        /// </summary>
        public event Action<Merchant, MapTask> OnSpawnedAtTask = (a,b) => { };
        /// <summary>
        /// Called when this merchant initializes and is spawned at the player's current area.
        /// Usually used by the MapController to spawn a MerchantController prefab at the correct transform.
        /// </summary>
        public event Action<Merchant> OnSpawnedAtPlayer = (a) => { };
        #endregion Events


        #region Setup

        /// <summary>
        /// Initializes a new Merchant.
        /// </summary>
        /// <param name="context">The context this Merchant instance uses to access global scope data and methods.</param>
        /// <param name="merchantData">The MerchantData this Merchant is associated with.</param>
        public Merchant(IGameContext context, MerchantData merchantData) : base(context, merchantData) {
            // Does not stock the merchant: inventory, purchasedInventory and availableUnits stay
            // null until Initialize runs.
            this.merchantData = merchantData;

            LoadData();
        }

        /// <summary>
        /// Leaves merchantData null, so Load must run before any member that reads it.
        /// </summary>
        public Merchant(IGameContext context) : base(context) {

        }

        public override void Load(SRRWGameSave.GameElementSave save) {
            base.Load(save);
            SRRWGameSave.MerchantSave s = (SRRWGameSave.MerchantSave)save;

            this.merchantData = s.LoadMerchantData();
            this.currentTask = s.LoadCurrentTask();
            this.currentArea = s.LoadCurrentArea();

            this.inventory = s.LoadInventory(MERCHANT_INVENTORY_SIZE);
            this.purchasedInventory = s.LoadPurchasedInventory(MERCHANT_INVENTORY_SIZE);

            this.availableUnits = s.LoadAvailableUnits();
            this.availableHealCount = s.LoadAvailableHealCount();

            // Runs after merchantData is restored because it reads the healing cost from it.
            LoadData();
        }

        public override void Save(SRRWGameSave.GameElementSave save) {
            base.Save(save);
            ((SRRWGameSave.MerchantSave)save).SaveMerchantData(this.merchantData);
            ((SRRWGameSave.MerchantSave)save).SaveCurrentTask(this.currentTask);
            ((SRRWGameSave.MerchantSave)save).SaveCurrentArea(this.currentArea);
            ((SRRWGameSave.MerchantSave)save).SaveInventory(this.inventory);
            ((SRRWGameSave.MerchantSave)save).SavePurchasedInventory(this.purchasedInventory);
            ((SRRWGameSave.MerchantSave)save).SaveAvailableUnits(this.availableUnits);
            ((SRRWGameSave.MerchantSave)save).SaveAvailableHealCount(this.availableHealCount);
        }

        #endregion Setup


        #region Public Properties

        /// <summary>
        /// The MerchantData this Merchant is associated with.
        /// </summary>
        public MerchantData MerchantData { get { return this.merchantData; } }

        /// <summary>
        /// The area in the current planet that this Merchant has spawned at.
        /// If this Merchant is not in the current planet, it will return null.
        /// </summary>
        public MapArea CurrentArea { get { return this.currentArea; } }
        /// <summary>
        /// The task in the current planet that this Merchant has spawned at.
        /// If this Merchant is not in the current planet, or it has not spawned at a specific task, this method will return null.
        /// </summary>
        public MapTask CurrentTask { get { return this.currentTask; } }

        /// <summary>
        /// The name of this merchant.
        /// Localized.
        /// </summary>
        public string Name { get { return Game.GetUIString(merchantData.name); } }
        /// <summary>
        /// The dialogue title for when the player first meets this merchant.
        /// </summary>
        public string IntroDialogueTitle { get { return merchantData.introDialogueTitle; } }
        /// <summary>
        /// The dialogue text for when the player first meets this merchant.
        /// </summary>
        public string IntroDialogueText { get { return merchantData.introDialogueText; } }

        /// <summary>
        /// A read-only reference to the merchant equipment inventory.
        /// </summary>
        public EquipmentInventory.ReadOnlyInventory Inventory { get { return inventory.ReadOnly; } }
        /// <summary>
        /// A read-only reference to the player equipment inventory.
        /// </summary>
        public EquipmentInventory.ReadOnlyInventory PurchasedInventory { get { return purchasedInventory.ReadOnly; } }

        /// <summary>
        /// A read-only reference to the merchant available units collection.
        /// </summary>
        public GameElementCollection<Unit>.ReadOnlyCollection AvailableUnits { get { return availableUnits.ReadOnly; } }

        /// <summary>
        /// A read-only reference to the amount of heals the merchant has available for purchase.
        /// </summary>
        public int AvailableHealCount { get { return availableHealCount; } }
        /// <summary>
        /// The cost of the heal by the merchant.
        /// </summary>
        public ResourceCollection.ReadOnlyCollection HealingCost { get { return healingCost.ReadOnly; } }
        #endregion Public Properties



        #region Merchant Object API Methods

        /// <summary>
        /// Method used by this Merchant to spawn it at the specified map task in the map.
        /// </summary>
        /// <param name="task">The map task to spawn this Merchant at.</param>
        public void SpawnAtTask(MapTask task) {
            // Task types not listed leave currentArea at its previous value. Layer tasks use the
            // parent task's area.
            switch (task.MapTaskData.Type) {
                case MapTask.TaskType.Core:
                case MapTask.TaskType.Area:
                    currentArea = task.MapArea;
                    break;
                case MapTask.TaskType.Door:
                    currentArea = task.MapDoor.MapArea;
                    break;
                case MapTask.TaskType.Layer:
                    currentArea = task.MapParentTask.GetArea();
                    break;
            }
            this.currentTask = task;
            // The fields are updated before the event, so listeners read the new CurrentArea and
            // CurrentTask.
            this.OnSpawnedAtTask(this, task);
        }

        /// <summary>
        /// Method used by this Merchant to spawn it at the player's current area.
        /// </summary>
        public void SpawnAtPlayer() {
            this.currentArea = this.Game.PlayerSquad.CurrentArea;
            // Clears any earlier task, so CurrentTask is null for a merchant spawned at the
            // player.
            this.currentTask = null;
            this.OnSpawnedAtPlayer(this);
        }


        /// <summary>
        /// Method that the player calls when purchasing an <see cref="Equipment"/> from this merchant.
        /// This removes the equipment from the merchant inventory and places it in the purchased inventory, with the same slot index it used to have.
        /// </summary>
        /// <param name="equipment">The equipment that the player is buying.</param>
        /// <returns><c>true</c> if the purchase was successful; <c>false</c> otherwise.</returns>
        public bool PurchaseEquipment(Equipment equipment) {
            if (inventory.HasEquipment(equipment)) {
                // The slot is read before removal so the item lands at the same index in
                // purchasedInventory.
                int slot = inventory.GetSlotForEquipment(equipment);
                inventory.RemoveEquipment(equipment);
                purchasedInventory.AddEquipmentToSlot(equipment, slot, false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Method that the player calls when attempting to sell an <see cref="Equipment"/> to this merchant.
        /// This places the equipment in the merchant inventory, in the specified slot.
        /// If the merchant already has an <see cref="Equipment"/> in the specified slot, this method instead returns false.
        /// </summary>
        /// <param name="equipment">The equipment that the player is selling.</param>
        /// <param name="slot">The slot that the player is attempting to sell the equipment in.</param>
        /// <returns><c>true</c> if the sale was successful; <c>false</c> if there is already an equipment in that slot.</returns>
        public bool SellEquipment(Equipment equipment, int slot) {
            if (!inventory.HasEquipmentInSlot(slot)) {
                inventory.AddEquipmentToSlot(equipment, slot, false);
                return true;
            }

            return false;
        }


        /// <summary>
        /// Method that the player calls when hiring <see cref="Unit"/> that this merchant has available.
        /// </summary>
        /// <param name="unit">The unit that the player is trying to hire.</param>
        public bool PurchaseUnit(Unit unit) {
            if (availableUnits.Has(unit)) {
                availableUnits.Remove(unit);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Method that the player calls when purchasing an heal from this merchant.
        /// </summary>
        public bool PurchaseHeal() {
            // The count never drops below zero. HealingCost is not applied here.
            if (availableHealCount > 0) {
                availableHealCount--;
                return true;
            }

            return false;
        }
        #endregion Merchant Object API Methods


        #region Building Methods

        public void Initialize() {
            this.inventory = new EquipmentInventory(this, MERCHANT_INVENTORY_SIZE);
            this.purchasedInventory = new EquipmentInventory(this, MERCHANT_INVENTORY_SIZE);

            // Add static equipment
            for (int i = 0, c = merchantData.equipment.Length; i < c; i++) {
                // Equipment ids unknown to Game are skipped.
                if (Game.HasEquipment(merchantData.equipment[i])) {
                    inventory.AddEquipment(Game.GenerateEquipment(merchantData.equipment[i]), false);
                }
            }

            // Add generation groups equipment
            foreach (var r in merchantData.rewardGenerationGroups) {
                // Each group is rolled on its own. Only the equipment is kept; the other outputs
                // are discarded.
                Game.GenerateReward(new string[] { r }, out Equipment e, out Peltetix.SRRW.Engine.Camaraderie.CamaraderieCard c, out Unit u, out ResourceCollection rs);
                if (e != null) {
                    inventory.AddEquipment(e, false);
                }
            }

            // Add units
            availableUnits = new GameElementCollection<Unit>(null);
            for (int i = 0, c = merchantData.units.Length; i < c; i++) {
                if (Game.HasUnit(merchantData.units[i])) {
                    // Units whose class the player squad already has are not offered. Before a
                    // player squad exists, every known unit is offered.
                    if (!Game.IsPlayerSquadSet() || !Game.PlayerSquad.HasUnitClass(Game.GetUnitClassDataForUnit(merchantData.units[i]))) {
                        Unit u = Game.GenerateUnit(merchantData.units[i], true);
                        availableUnits.Add(u);
                    }
                }
            }

            // Each Initialize resets the heal count from the data.
            availableHealCount = merchantData.availableHeals;
        }

        private void LoadData() {
            healingCost = new ResourceCollection(this, merchantData.healingCost);
        }
        #endregion Building Methods
    }
}
