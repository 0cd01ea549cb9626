/*
 * Serializable save records that convert live combat, combo, dialogue, equipment and event objects
 * to strings and plain values, and back again. References to other game elements are stored as
 * string keys. Each key comes from the matching collection on the owning SRRWGameSave, such as
 * save.units, save.combats or save.events, and is resolved through that collection's Load. Static
 * game data is stored by its id and looked up through save.context.Game. Paired Save and Load
 * methods fill and read each record, and several records are handed to a live object that calls
 * back into those methods. Combat-scoped references resolve through the combat's own save record,
 * so the combat key must be stored before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Adversary;
using UnityEngine;

namespace Peltetix.SRRW.Engine
{
    public partial class SRRWGameSave
    {
        public partial class CombatSave : GameElementSave
        {
            /// <summary>
            /// Stores one unit's place in a combat. The combat and unit keys go to top-level
            /// collections on save. The team, powers, effects and power execution go to collections
            /// on the combat's own CombatSave, reached through the Combat property.
            /// </summary>
            [Serializable]
            public class CombatUnitSave : GameElementSave
            {
                /// <summary>
                /// Key of the combat in save.combats. Every combat-scoped lookup below indexes with
                /// it, so SaveCombat must set it before SaveTeam, SavePowers, SaveEffects,
                /// SaveCurrentPowerExecution or any auto-power save is called.
                /// </summary>
                [SerializeField] private string combat;
                [SerializeField] private string unit;
                [SerializeField] private string team;

                [SerializeField] private Combat.Position position;
                [SerializeField] private Combat.CombatUnit.UnitState state;
                [SerializeField] private bool susceptibleToFirstStrike;

                [SerializeField] private int numPowersUsed;
                /// <summary>
                /// Keys into the combat's combatUnitPowers store; autoStartPowers, autoEndPowers
                /// and autoDeathPowers below are keys into the same store.
                /// </summary>
                [SerializeField] private List<string> powers;
                [SerializeField] private List<string> effects;
                /// <summary>
                /// Energy effects share the combatUnitEffects store with effects and differ only in
                /// which key list holds them.
                /// </summary>
                [SerializeField] private List<string> energyEffects;

                [SerializeField] private string currentPowerExecution;

                /// <summary>
                /// The three interrupt values are stored exactly as given; this record enforces no
                /// range or relation between them.
                /// </summary>
                [SerializeField] private float totalInterruptThreshold;

                [SerializeField] private float interruptThreshold;

                [SerializeField] private float previousInterruptDamage;

                /// <summary>
                /// Each triggered flag is saved apart from its power list, so a restored unit keeps
                /// whether its auto powers already fired even when the list is empty.
                /// </summary>
                [SerializeField] private bool triggeredAutoStartPowers;
                [SerializeField] private List<string> autoStartPowers;

                [SerializeField] private bool triggeredAutoEndPowers;
                [SerializeField] private List<string> autoEndPowers;

                [SerializeField] private bool triggeredAutoDeathPowers;
                [SerializeField] private List<string> autoDeathPowers;

                [SerializeField] private bool killerAdversaryChatterTriggered;

                /// <summary>
                /// Key into save.events rather than into the combat, so this chatter stage lives in
                /// the global event store.
                /// </summary>
                [SerializeField] private string powerExecutionChatter;

                [SerializeField] private int currentStagger;

                public CombatUnitSave(SRRWGameSave save) : base(save)
                {
                }


                /// <summary>
                /// Looks up the combat's save record by the stored key without building a live
                /// Combat; every combat-scoped Load and Save below goes through it.
                /// </summary>
                private CombatSave Combat => save.combats[combat];


                /// <summary>
                /// Unlike the Combat property, this returns the live Combat restored from the
                /// stored key.
                /// </summary>
                public Combat LoadCombat()
                {
                    return save.combats.Load(combat);
                }

                public Unit LoadUnit()
                {
                    return save.units.Load(unit);
                }

                public Combat.CombatTeam LoadTeam()
                {
                    return Combat.combatTeams.Load(team);
                }

                public Combat.Position LoadPosition()
                {
                    return position;
                }

                public Combat.CombatUnit.UnitState LoadState()
                {
                    return state;
                }

                public bool LoadSusceptibleToFirstStrike()
                {
                    return susceptibleToFirstStrike;
                }

                public int LoadNumPowersUsed()
                {
                    return numPowersUsed;
                }


                /// <summary>
                /// The store's Load receives a fresh collection built with the key selector p =&gt;
                /// p.Power.Power.ID, plus the selector p =&gt; p.PowerID. All four power loaders
                /// pass the same pair, so any change to how powers are keyed must be made in each
                /// of them.
                /// </summary>
                public GameElementCollection<Combat.CombatUnitPower> LoadPowers()
                {
                    return Combat.combatUnitPowers.Load(powers,
                        new GameElementCollection<Combat.CombatUnitPower>(p => p.Power.Power.ID), p => p.PowerID);
                }

                public GameElementCollection<Combat.CombatUnitEffect> LoadEffects()
                {
                    // Same store as LoadEnergyEffects; only the key list differs.
                    return Combat.combatUnitEffects.Load(effects);
                }

                public GameElementCollection<Combat.CombatUnitEffect> LoadEnergyEffects()
                {
                    return Combat.combatUnitEffects.Load(energyEffects);
                }


                public Combat.CombatPowerExecution LoadCurrentPowerExecution()
                {
                    // Resolved through the combat's combatPowerExecutions store, so the combat key
                    // must already be set.
                    return Combat.combatPowerExecutions.Load(currentPowerExecution);
                }


                public float LoadTotalInterruptThreshold()
                {
                    return totalInterruptThreshold;
                }

                public float LoadInterruptThreshold()
                {
                    return interruptThreshold;
                }

                public float LoadPreviousInterruptDamage()
                {
                    return previousInterruptDamage;
                }


                public bool LoadTriggeredAutoStartPowers()
                {
                    return triggeredAutoStartPowers;
                }

                public GameElementCollection<Combat.CombatUnitPower> LoadAutoStartPowers()
                {
                    return Combat.combatUnitPowers.Load(autoStartPowers,
                        new GameElementCollection<Combat.CombatUnitPower>(p => p.Power.Power.ID), p => p.PowerID);
                }


                public bool LoadTriggeredAutoEndPowers()
                {
                    return triggeredAutoEndPowers;
                }

                public GameElementCollection<Combat.CombatUnitPower> LoadAutoEndPowers()
                {
                    return Combat.combatUnitPowers.Load(autoEndPowers,
                        new GameElementCollection<Combat.CombatUnitPower>(p => p.Power.Power.ID), p => p.PowerID);
                }


                public bool LoadTriggeredAutoDeathPowers()
                {
                    return triggeredAutoDeathPowers;
                }

                public GameElementCollection<Combat.CombatUnitPower> LoadAutoDeathPowers()
                {
                    return Combat.combatUnitPowers.Load(autoDeathPowers,
                        new GameElementCollection<Combat.CombatUnitPower>(p => p.Power.Power.ID), p => p.PowerID);
                }


                public bool LoadKillerAdversaryChatterTriggered()
                {
                    return killerAdversaryChatterTriggered;
                }

                /// <summary>
                /// Resolved through save.events, not through the combat.
                /// </summary>
                public EventStage LoadPowerExecutionChatter()
                {
                    return save.events.Load(powerExecutionChatter);
                }

                public int LoadCurrentStagger()
                {
                    return currentStagger;
                }


                /// <summary>
                /// Must run before any combat-scoped save on this record, because those saves reach
                /// their store through the Combat property built from this key.
                /// </summary>
                public void SaveCombat(Combat combat)
                {
                    this.combat = save.combats.Save(combat);
                }

                public void SaveUnit(Unit unit)
                {
                    this.unit = save.units.Save(unit);
                }

                public void SaveTeam(Combat.CombatTeam team)
                {
                    // The key comes from the combat's team collection, so the team must belong to
                    // the combat stored by SaveCombat.
                    this.team = Combat.combatTeams.Save(team);
                }

                public void SavePosition(Combat.Position position)
                {
                    this.position = position;
                }

                public void SaveState(Combat.CombatUnit.UnitState state)
                {
                    this.state = state;
                }

                public void SaveSusceptibleToFirstStrike(bool susceptibleToFirstStrike)
                {
                    this.susceptibleToFirstStrike = susceptibleToFirstStrike;
                }

                public void SaveNumPowersUsed(int numPowersUsed)
                {
                    this.numPowersUsed = numPowersUsed;
                }


                public void SavePowers(GameElementCollection<Combat.CombatUnitPower> powers)
                {
                    // Replaces the previous key list outright rather than merging with it.
                    this.powers = Combat.combatUnitPowers.Save(powers);
                }

                public void SaveEffects(GameElementCollection<Combat.CombatUnitEffect> effects)
                {
                    this.effects = Combat.combatUnitEffects.Save(effects);
                }

                public void SaveEnergyEffects(GameElementCollection<Combat.CombatUnitEffect> energyEffects)
                {
                    this.energyEffects = Combat.combatUnitEffects.Save(energyEffects);
                }


                public void SaveCurrentPowerExecution(Combat.CombatPowerExecution currentPowerExecution)
                {
                    // Written into the combat's combatPowerExecutions store, matching
                    // LoadCurrentPowerExecution.
                    this.currentPowerExecution = Combat.combatPowerExecutions.Save(currentPowerExecution);
                }


                public void SaveTotalInterruptThreshold(float totalInterruptThreshold)
                {
                    this.totalInterruptThreshold = totalInterruptThreshold;
                }

                public void SaveInterruptThreshold(float interruptThreshold)
                {
                    this.interruptThreshold = interruptThreshold;
                }

                public void SavePreviousInterruptDamage(float previousInterruptDamage)
                {
                    this.previousInterruptDamage = previousInterruptDamage;
                }


                public void SaveTriggeredAutoStartPowers(bool triggeredAutoStartPowers)
                {
                    this.triggeredAutoStartPowers = triggeredAutoStartPowers;
                }

                public void SaveAutoStartPowers(GameElementCollection<Combat.CombatUnitPower> autoStartPowers)
                {
                    this.autoStartPowers = Combat.combatUnitPowers.Save(autoStartPowers);
                }


                public void SaveTriggeredAutoEndPowers(bool triggeredAutoEndPowers)
                {
                    this.triggeredAutoEndPowers = triggeredAutoEndPowers;
                }

                public void SaveAutoEndPowers(GameElementCollection<Combat.CombatUnitPower> autoEndPowers)
                {
                    this.autoEndPowers = Combat.combatUnitPowers.Save(autoEndPowers);
                }


                public void SaveTriggeredAutoDeathPowers(bool triggeredAutoDeathPowers)
                {
                    this.triggeredAutoDeathPowers = triggeredAutoDeathPowers;
                }

                public void SaveAutoDeathPowers(GameElementCollection<Combat.CombatUnitPower> autoDeathPowers)
                {
                    this.autoDeathPowers = Combat.combatUnitPowers.Save(autoDeathPowers);
                }


                public void SaveKillerAdversaryChatterTriggered(bool killerAdversaryTrigger)
                {
                    // The parameter name differs, but the value goes to the same flag read by
                    // LoadKillerAdversaryChatterTriggered.
                    killerAdversaryChatterTriggered = killerAdversaryTrigger;
                }

                public void SavePowerExecutionChatter(EventStage powerExecutionChatter)
                {
                    // Stored in the global event store, matching LoadPowerExecutionChatter.
                    this.powerExecutionChatter = save.events.Save(powerExecutionChatter);
                }


                public void SaveCurrentStagger(int currentStagger)
                {
                    this.currentStagger = currentStagger;
                }
            }

            /// <summary>
            /// Three string keys, one for a maneuver and two for cards. As a struct with public
            /// fields it has no load or save helpers and is read and written directly.
            /// </summary>
            [Serializable]
            public struct SuccessfulManeuverSave
            {
                public string maneuver;
                public string card1;
                public string card2;
            }
        }

        /// <summary>
        /// Records a combo by its data id and the IDs of its two units. The unit IDs are raw
        /// strings, not keys into save.units, so they come back exactly as saved.
        /// </summary>
        [Serializable]
        public class ComboSave : GameElementSave
        {
            [SerializeField] private string comboData;
            [SerializeField] private string primaryUnitID;
            [SerializeField] private string secondaryUnitID;

            public ComboSave(SRRWGameSave save) : base(save)
            {
            }

            public ComboData LoadComboData()
            {
                // Looks the id up in game data on every call instead of caching the result.
                return save.context.Game.GetComboData(comboData);
            }

            public string LoadPrimaryUnitID()
            {
                return primaryUnitID;
            }

            public string LoadSecondaryUnitID()
            {
                return secondaryUnitID;
            }

            public void SaveComboData(ComboData comboData)
            {
                // Dereferences comboData, so a null argument throws NullReferenceException.
                this.comboData = comboData.id;
            }

            public void SavePrimaryUnitID(string primaryUnitID)
            {
                this.primaryUnitID = primaryUnitID;
            }

            public void SaveSecondaryUnitID(string secondaryUnitID)
            {
                this.secondaryUnitID = secondaryUnitID;
            }
        }

        /// <summary>
        /// Stores a dialogue line by its data id, plus optional left and right unit overrides and
        /// an adversary, each as a key into the matching collection on save.
        /// </summary>
        [Serializable]
        public class DialogueTextSave : GameElementSave
        {
            [SerializeField] private string dialogueTextData;
            [SerializeField] private string overrideLeftUnit;
            [SerializeField] private string overrideRightUnit;
            [SerializeField] private string adversary;
            /// <summary>
            /// Joins the data id with the UnitData ids of both override units, loading both units
            /// on every read. For example, data id "d1" with left unit data "u1" and right "u2"
            /// gives "d1_u1_u2". It throws NullReferenceException if either unit or its UnitData is
            /// null.
            /// </summary>
            public string UniqueCamaraderieID => dialogueTextData + "_" + LoadOverrideLeftUnit().UnitData.id + "_" + LoadOverrideRightUnit().UnitData.id;

            public DialogueTextSave(SRRWGameSave save) : base(save)
            {
            }

            public DialogueTextData LoadDialogueTextData()
            {
                return save.context.Game.GetDialogueTextData(dialogueTextData);
            }

            public Unit LoadOverrideLeftUnit()
            {
                return save.units.Load(overrideLeftUnit);
            }

            public Unit LoadOverrideRightUnit()
            {
                return save.units.Load(overrideRightUnit);
            }
            
            public Adversary.Adversary LoadAdversary()
            {
                return save.adversaries.Load(adversary);
            }

            public void SaveDialogueTextData(DialogueTextData dialogueTextData)
            {
                // Dereferences dialogueTextData, so a null argument throws NullReferenceException.
                this.dialogueTextData = dialogueTextData.id;
            }

            public void SaveOverrideLeftUnit(Unit overrideLeftUnit)
            {
                this.overrideLeftUnit = save.units.Save(overrideLeftUnit);
            }

            public void SaveOverrideRightUnit(Unit overrideRightUnit)
            {
                this.overrideRightUnit = save.units.Save(overrideRightUnit);
            }

            public void SaveAdversary(Adversary.Adversary adversary)
            {
                this.adversary = save.adversaries.Save(adversary);
            }
        }

        /// <summary>
        /// Holds an inventory as a list of equipment keys, one per slot, plus an expand flag and
        /// the keys of equipment marked new. Load and Save hand this record to EquipmentInventory,
        /// which reads or writes it through the methods below.
        /// </summary>
        [Serializable]
        public class EquipmentInventorySave : GameElementSave
        {
            /// <summary>
            /// One entry per slot, empty slots included, so list positions are slot indices.
            /// </summary>
            [SerializeField] private List<string> slots;
            [SerializeField] private bool expandAsNeeded;
            [SerializeField] private List<string> newEquipment;

            public EquipmentInventorySave(SRRWGameSave save) : base(save)
            {
            }
            
            /// <summary>
            /// Normalizes the record to the given size. A missing slot list becomes empty, and a
            /// short one is padded with null entries: size 24 with 20 stored slots appends 4 nulls.
            /// A list already longer than size is left as is. A missing newEquipment becomes an
            /// empty list.
            /// </summary>
            private void LegacySaveCheck(int size)
            {
                if (slots == null)
                {
                    slots = new List<string>();
                }
                if (slots.Count < size)
                {
                    slots.AddRange(new string[size - slots.Count]);
                }
                if (newEquipment == null)
                {
                    newEquipment = new List<string>();
                }
            }

            public EquipmentInventory Load(int size)
            {
                // Must run first, because LoadSlots and LoadNewEquipment read slots and
                // newEquipment without null checks.
                LegacySaveCheck(size);
                
                
                // The new inventory then pulls its state from this record.
                EquipmentInventory equipmentInventory = new EquipmentInventory(save.context);
                equipmentInventory.Load(this);
                return equipmentInventory;
            }

            public void Save(EquipmentInventory equipmentInventory)
            {
                // Passes this record to the inventory, which fills it.
                equipmentInventory.Save(this);
            }

            public bool LoadExpandAsNeeded()
            {
                return expandAsNeeded;
            }

            /// <summary>
            /// Yields one entry per stored slot, so indices match the stored list. A key that loads
            /// nothing, or loads equipment whose EquipmentData is null, becomes a null slot instead
            /// of being dropped: keys [a, missing, b] give [A, null, B].
            /// </summary>
            public List<Equipment> LoadSlots()
            {
                List<Equipment> equipmentInventory = new List<Equipment>();
                for (int i = 0, ilen = slots.Count; i < ilen; i++)
                {
                    Equipment equipment = save.equipment.Load(slots[i]);
                    if (equipment?.EquipmentData != null)
                    {
                        equipmentInventory.Add(equipment);
                    }
                    else
                    {
                        equipmentInventory.Add(null);
                    }
                }

                return equipmentInventory;
            }

            public HashSet<string> LoadNewEquipment()
            {
                // Returns a new set, so duplicate keys collapse and changes to the result do not
                // touch the stored list.
                return new HashSet<string>(newEquipment);
            }

            public void SaveExpandAsNeeded(bool expandAsNeeded)
            {
                this.expandAsNeeded = expandAsNeeded;
            }

            public void SaveNewEquipment(HashSet<string> newEquipment)
            {
                // Copies the set into a list whose order follows the set's enumeration.
                this.newEquipment = new List<string>(newEquipment);
            }

            public void SaveSlots(List<Equipment> slots)
            {
                // Rebuilds the list so its length equals slots.Count and discards earlier entries.
                // Null slots are passed to save.equipment.Save like any other slot, keeping
                // positions aligned with LoadSlots.
                this.slots = new List<string>();
                for (int i = 0, ilen = slots.Count; i < ilen; i++)
                {
                    this.slots.Add(save.equipment.Save(slots[i]));
                }
            }
        }

        /// <summary>
        /// Stores a piece of equipment as its data id plus the IDs of the traits generated for it.
        /// </summary>
        [Serializable]
        public class EquipmentSave : GameElementSave
        {
            [SerializeField] private string equipmentData;
            [SerializeField] private List<string> generatedTraits;

            public EquipmentSave(SRRWGameSave save) : base(save)
            {
            }

            public EquipmentData LoadEquipmentData()
            {
                return save.context.Game.GetEquipmentData(equipmentData);
            }
            
            /// <summary>
            /// Resolves each stored trait ID through game data in stored order. SaveGeneratedTraits
            /// must have written generatedTraits first, because a null list cannot be enumerated.
            /// </summary>
            public List<Trait> LoadGeneratedTraits()
            {
                List<Trait> traits = new List<Trait>();
                foreach (string ID in generatedTraits)
                {
                    traits.Add(save.context.Game.GetTrait(ID));
                }

                return traits;
            }

            public void SaveEquipmentData(EquipmentData equipmentData)
            {
                this.equipmentData = equipmentData.id;
            }
            
            
            public void SaveGeneratedTraits(List<Trait> generatedTraits)
            {
                // Starts a fresh list, so earlier traits are replaced, and keeps only each trait's
                // ID.
                this.generatedTraits = new List<string>();
                foreach (Trait t in generatedTraits)
                {
                    this.generatedTraits.Add(t.ID);
                }
            }
        }

        /// <summary>
        /// Holds the event director's queued stages and active stage as keys into save.events. Load
        /// builds an EventDirector that reads them back through this record.
        /// </summary>
        [Serializable]
        public class EventDirectorSave : GameElementSave
        {
            [SerializeField] private List<string> eventQueue;
            [SerializeField] private string activeEvent;

            public EventDirectorSave(SRRWGameSave save) : base(save)
            {
            }

            public EventDirector Load()
            {
                EventDirector eventDirector = new EventDirector(save.context);
                eventDirector.Load(this);
                return eventDirector;
            }

            public void Save(EventDirector eventDirector)
            {
                eventDirector.Save(this);
            }

            public PriorityQueue<EventStage> LoadEventQueue()
            {
                PriorityQueue<EventStage> eventQueue = new PriorityQueue<EventStage>();
                // Rebuilds the queue from the stored keys, loading each stage through save.events
                // and ordering by the stage's Priority enum cast to int.
                eventQueue.Load(this.eventQueue, s => save.events.Load(s), e => (int)e.Priority);
                return eventQueue;
            }

            public EventStage LoadActiveEvent()
            {
                return save.events.Load(activeEvent);
            }


            public void SaveEventQueue(PriorityQueue<EventStage> eventQueue)
            {
                // Converts each queued stage to its key in save.events; the queue's own Save
                // decides the order of the resulting list.
                this.eventQueue = eventQueue.Save(e => save.events.Save(e));
            }

            public void SaveActiveEvent(EventStage activeEvent)
            {
                this.activeEvent = save.events.Save(activeEvent);
            }
        }

        /// <summary>
        /// Stores one option of an event stage. The option's data is identified by the pair eventID
        /// and optionID. Each map task reference is stored as a map key plus a task key, so it can
        /// be found again through that map's save.
        /// </summary>
        [Serializable]
        public class EventOptionSave : GameElementSave
        {
            [SerializeField] private string eventID;
            [SerializeField] private string eventStage;
            [SerializeField] private string optionID;
            [SerializeField] private string unit;
            [SerializeField] private string map;
            [SerializeField] private string task;
            [SerializeField] private string squad;
            /// <summary>
            /// The source override and the target list each carry their own map key, separate from
            /// map and task.
            /// </summary>
            [SerializeField] private string cinematicSourceTaskOverrideMap;
            [SerializeField] private string cinematicSourceTaskOverrideTask;
            [SerializeField] private string cinematicTargetAllTasksMap;
            [SerializeField] private List<string> cinematicTargetAllTasks;

            public EventOptionSave(SRRWGameSave save) : base(save)
            {
            }

            public EventOptionData LoadEventOptionData()
            {
                // Both parts of the pair are needed for the lookup.
                return save.context.Game.GetEventOptionData(eventID, optionID);
            }

            public EventStage LoadEventStage()
            {
                return save.events.Load(eventStage);
            }

            public Unit LoadUnit()
            {
                // SaveUnit stores null for an absent unit, so a null or empty key returns null
                // without touching save.units.
                if (string.IsNullOrEmpty(unit)) return null;
                
                return save.units.Load(unit);
            }

            public Map.MapTask LoadTask()
            {
                return MapSave.MapTaskSave.Load(save, map, task);
            }

            public Squad LoadSquad()
            {
                return save.squads.Load(squad);
            }

            public Map.MapTask LoadCinematicSourceTaskOverride()
            {
                return MapSave.MapTaskSave.Load(save, cinematicSourceTaskOverrideMap, cinematicSourceTaskOverrideTask);
            }

            /// <summary>
            /// Returns null when no map key was stored, as after SaveCinematicTargetAllTasks got
            /// null or an empty collection. Otherwise the keys are resolved in that map's MapTasks
            /// collection.
            /// </summary>
            public GameElementCollection<Map.MapTask> LoadCinematicTargetAllTasks()
            {
                if (!string.IsNullOrEmpty(cinematicTargetAllTasksMap))
                    return save.maps[cinematicTargetAllTasksMap].MapTasks.Load(cinematicTargetAllTasks);

                return null;
            }
            
            

            public void SaveEventOptionData(EventOptionData eventOptionData)
            {
                // Both parts are kept because option data is looked up by event and option
                // together.
                eventID = eventOptionData.eventID;
                optionID = eventOptionData.optionID;
            }

            public void SaveEventStage(EventStage eventStage)
            {
                this.eventStage = save.events.Save(eventStage);
            }

            public void SaveUnit(Unit unit)
            {
                this.unit = unit != null ? save.units.Save(unit) : null;
            }

            public void SaveTask(Map.MapTask task)
            {
                // Writes the map key and the task key through out parameters, so the pair always
                // comes from one call.
                MapSave.MapTaskSave.Save(save, task, out map, out this.task);
            }

            public void SaveSquad(Squad squad)
            {
                this.squad = save.squads.Save(squad);
            }

            public void SaveCinematicSourceTaskOverride(Map.MapTask cinematicSourceTaskOverride)
            {
                MapSave.MapTaskSave.Save(save, cinematicSourceTaskOverride, out cinematicSourceTaskOverrideMap, out cinematicSourceTaskOverrideTask);
            }

            public void SaveCinematicTargetAllTasks(GameElementCollection<Map.MapTask> cinematicTargetAllTasks)
            {
                // A null or empty collection leaves both fields as they were, so values already on
                // the record are kept.
                if (cinematicTargetAllTasks != null
                    && cinematicTargetAllTasks.Count > 0)
                {
                    // Takes the map from the first task's area and stores every task key against
                    // that map's MapTasks collection.
                    cinematicTargetAllTasksMap = save.maps.Save(cinematicTargetAllTasks[0].GetArea().Map);
                    this.cinematicTargetAllTasks = save.maps[cinematicTargetAllTasksMap].MapTasks.Save(cinematicTargetAllTasks);
                }
            }
        }

        [Serializable]
        public partial class EventStageSave : GameElementSave
        {
            /// <summary>
            /// Owns the EventOptionSave records for this stage's options. The options field holds
            /// their keys within it, and hasOptions records whether SaveOptions ever stored a
            /// collection.
            /// </summary>
            [SerializeField] private SavedEventOptionCollection savedEventOptions;
            [SerializeField] private string eventID;
            [SerializeField] private EventStage.EventPriority priority;
            [SerializeField] private bool hasOptions;
            [SerializeField] private List<string> options;
            [SerializeField] private EventStage.EventType type;
            [SerializeField] private string map;
            [SerializeField] private string mapTask;
            [SerializeField] private string sourceMap;
            [SerializeField] private string sourceTask;
            [SerializeField] private string sourceSquad;
            [SerializeField] private string combat;
            [SerializeField] private string combatUnit;
            [SerializeField] private int selectedOptionIndex;
            /// <summary>
            /// Each chatter has a flag beside its nested record, because the constructor always
            /// creates the nested records, so their presence alone cannot show that a chatter was
            /// saved.
            /// </summary>
            [SerializeField] private bool hasHeroChatter;
            [SerializeField] private HeroChatterSave heroChatter;
            [SerializeField] private bool hasAdversaryChatter;
            [SerializeField] private AdversaryChatterSave adversaryChatter;
            [SerializeField] private List<string> hierarchyEventData;
            [SerializeField] private string leftSquad;
            [SerializeField] private string rightSquad;
            [SerializeField] private string leftAdversary;
            [SerializeField] private string rightAdversary;
            /// <summary>
            /// Six-entry lists of unit keys for each side of a cutscene, written and read by
            /// SaveCutsceneUnits and LoadCutsceneUnits.
            /// </summary>
            [SerializeField] private List<string> leftCutsceneUnits;
            [SerializeField] private List<string> rightCutsceneUnits;

            public EventStageSave(SRRWGameSave save) : base(save)
            {
                // The nested records are created up front so they are never null on a fresh
                // record.
                savedEventOptions = new SavedEventOptionCollection(save);
                heroChatter = new HeroChatterSave(save);
                adversaryChatter = new AdversaryChatterSave(save);
            }

            public override void Initialize(SRRWGameSave save)
            {
                // Hands the owning save to the nested records too, since each resolves its own
                // keys through it.
                base.Initialize(save);
                savedEventOptions.Initialize(save);
                heroChatter.Initialize(save);
                adversaryChatter.Initialize(save);
            }

            public EventStageData LoadEventStageData()
            {
                // A null or empty id means no stage data was saved; SaveEventStageData stores null
                // for a null argument.
                if (string.IsNullOrEmpty(eventID))
                    return null;
                
                return save.context.Game.GetEventStageData(eventID);
            }

            public EventStage.EventPriority LoadPriority()
            {
                return priority;
            }

            public EventStage.EventType LoadType()
            {
                return type;
            }

            public Map.MapTask LoadMapTask()
            {
                return MapSave.MapTaskSave.Load(save, map, mapTask);
            }

            public int LoadSelectedOptionIndex()
            {
                return selectedOptionIndex;
            }

            public GameElementCollection<AdversaryHierarchyDelta> LoadHierarchyEventData()
            {
                return save.adversaryHierarchy.AdversaryHierarchyDeltas.Load(hierarchyEventData);
            }

            public Squad LoadLeftSquad()
            {
                return save.squads.Load(leftSquad);
            }

            public Squad LoadRightSquad()
            {
                return save.squads.Load(rightSquad);
            }

            public Adversary.Adversary LoadLeftAdversary()
            {
                return save.adversaries.Load(leftAdversary);
            }

            public Adversary.Adversary LoadRightAdversary()
            {
                return save.adversaries.Load(rightAdversary);
            }

            public Unit[] LoadLeftCutsceneUnits()
            {
                return LoadCutsceneUnits(leftCutsceneUnits);
            }

            public Unit[] LoadRightCutsceneUnits()
            {
                return LoadCutsceneUnits(rightCutsceneUnits);
            }

            public GameElementCollection<EventOption> LoadOptions()
            {
                // Null unless SaveOptions was called with a collection; an empty collection still
                // counts as having options.
                if (hasOptions)
                    return savedEventOptions.Load(options);

                return null;
            }

            public ITargetingLogicSource LoadSource()
            {
                // A stored task takes precedence, and the squad is tried only when sourceTask is
                // null or empty. The squad check tests only for null, so an empty key still
                // reaches save.squads.Load.
                if (!string.IsNullOrEmpty(sourceTask))
                {
                    return MapSave.MapTaskSave.Load(save, sourceMap, sourceTask);
                }
                if (sourceSquad != null)
                {
                    return save.squads.Load(sourceSquad);
                }
                return null;
            }

            public Combat.CombatUnit LoadCombatUnit()
            {
                if (!string.IsNullOrEmpty(combat) && !string.IsNullOrEmpty(combatUnit))
                {
                    // Loads the combat first and discards the result, then reads the combat unit
                    // from that combat's CombatUnits store.
                    save.combats.Load(combat);
                    return save.combats[combat].CombatUnits.Load(combatUnit);
                }
                return null;
            }


            public HeroChatter LoadHeroChatter()
            {
                if (hasHeroChatter)
                {
                    // A new HeroChatter is built and filled from the nested record only when
                    // SaveHeroChatter stored one.
                    HeroChatter loadChatter = new HeroChatter(save.context);
                    loadChatter.Load(heroChatter);
                    return loadChatter;
                }

                return null;
            }

            public AdversaryChatter LoadAdversaryChatter()
            {
                if (hasAdversaryChatter)
                {
                    AdversaryChatter loadChatter = new AdversaryChatter(save.context);
                    loadChatter.Load(adversaryChatter);
                    return loadChatter;
                }

                return null;
            }

            private Unit[] LoadCutsceneUnits(List<string> cutsceneUnitsSave)
            {
                // Expects the six-entry layout written by SaveCutsceneUnits. Indices 0 through 5
                // are read, so a non-empty list with fewer than six keys throws
                // ArgumentOutOfRangeException. A null or empty list returns null rather than an
                // array of nulls.
                if (cutsceneUnitsSave != null && cutsceneUnitsSave.Count > 0)
                {
                    Unit[] cutsceneUnits = new Unit[6];
                    for(int i = 0; i < 6; i++)
                    {
                        cutsceneUnits[i] = save.units.Load(cutsceneUnitsSave[i]);
                    }
                    return cutsceneUnits;
                }
                return null;
            }


            public void SaveEventStageData(EventStageData eventStageData)
            {
                // A null argument is stored as null, which LoadEventStageData turns back into
                // null.
                eventID = eventStageData != null ? eventStageData.id : null;
            }

            public void SavePriority(EventStage.EventPriority priority)
            {
                this.priority = priority;
            }

            public void SaveType(EventStage.EventType type)
            {
                this.type = type;
            }
            
            public void SaveMapTask(Map.MapTask mapTask)
            {
                // Stores the task as a map key and task key pair, read back together by
                // LoadMapTask.
                MapSave.MapTaskSave.Save(save, mapTask, out map, out this.mapTask);
            }

            public void SaveSelectedOptionIndex(int selectedOptionIndex)
            {
                this.selectedOptionIndex = selectedOptionIndex;
            }


            public void SaveHierarchyEventData(GameElementCollection<AdversaryHierarchyDelta> hierarchyEventData)
            {
                this.hierarchyEventData = save.adversaryHierarchy.AdversaryHierarchyDeltas.Save(hierarchyEventData);
            }

            public void SaveLeftSquad(Squad leftSquad)
            {
                this.leftSquad = save.squads.Save(leftSquad);
            }

            public void SaveRightSquad(Squad rightSquad)
            {
                this.rightSquad = save.squads.Save(rightSquad);
            }

            public void SaveLeftAdversary(Adversary.Adversary leftAdversary)
            {
                this.leftAdversary = save.adversaries.Save(leftAdversary);
            }

            public void SaveRightAdversary(Adversary.Adversary rightAdversary)
            {
                this.rightAdversary = save.adversaries.Save(rightAdversary);
            }

            public void SaveLeftCutsceneUnits(Unit[] leftCutsceneUnits)
            {
                this.leftCutsceneUnits = SaveCutsceneUnits(leftCutsceneUnits);
            }

            public void SaveRightCutsceneUnits(Unit[] rightCutsceneUnits)
            {
                this.rightCutsceneUnits = SaveCutsceneUnits(rightCutsceneUnits);
            }

            public void SaveOptions(GameElementCollection<EventOption> options)
            {
                // A null collection leaves options and hasOptions unchanged rather than clearing
                // them.
                if (options != null)
                {
                    this.options = savedEventOptions.Save(options);
                    hasOptions = true;
                }
            }

            public void SaveSource(ITargetingLogicSource source)
            {
                // Only MapTask and Squad sources are stored. Any other source leaves every source
                // field unchanged.
                if (source is Map.MapTask)
                {
                    MapSave.MapTaskSave.Save(save, source as Map.MapTask, out sourceMap, out sourceTask);
                }
                else if (source is Squad)
                {
                    sourceSquad = save.squads.Save(source as Squad);
                }
            }
            
            public void SaveCombatUnit(Combat.CombatUnit combatUnit)
            {
                if (combatUnit != null)
                {
                    // The combat is saved first so its key can index save.combats for the combat
                    // unit's own store.
                    combat = save.combats.Save(combatUnit.Combat);
                    this.combatUnit = save.combats[combat].CombatUnits.Save(combatUnit);
                }
            }

            public void SaveHeroChatter(HeroChatter heroChatter)
            {
                if (heroChatter != null)
                {
                    hasHeroChatter = true;
                    // A new nested record replaces the constructor's one, so no values from an
                    // earlier chatter carry over.
                    this.heroChatter = new HeroChatterSave(save);
                    heroChatter.Save(this.heroChatter);
                }
            }

            public void SaveAdversaryChatter(AdversaryChatter adversaryChatter)
            {
                if (adversaryChatter != null)
                {
                    hasAdversaryChatter = true;
                    // Same replacement as for hero chatter, so the adversary chatter writes into
                    // an empty record.
                    this.adversaryChatter = new AdversaryChatterSave(save);
                    adversaryChatter.Save(this.adversaryChatter);
                }
            }

            private List<string> SaveCutsceneUnits(Unit[] cutsceneUnits)
            {
                // Always writes exactly six keys from indices 0 through 5, so the array must hold
                // at least six entries, and any beyond six are not saved. Null input returns null,
                // which LoadCutsceneUnits turns back into null.
                if (cutsceneUnits != null)
                {
                    List<string> cutsceneUnitsSave = new List<string>();
                    for(int i = 0; i < 6; i++)
                    {
                        cutsceneUnitsSave.Add(save.units.Save(cutsceneUnits[i]));
                    }
                    return cutsceneUnitsSave;
                }
                return null;
            }


            [Serializable]
            public partial class SavedEventOptionCollection : SavedGameElementCollection<EventOption, EventOptionSave>
            {
                public SavedEventOptionCollection(SRRWGameSave save)
                {
                    // Initializes with the owning save so the collection can resolve keys as soon
                    // as it is built.
                    Initialize(save);
                }
            }
        }
    }
}
