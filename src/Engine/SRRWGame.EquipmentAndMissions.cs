/*
 * Handles the game-side actions that move units, equipment and resources between the player squad,
 * the player inventory and merchants, and drives the mission and combat lifecycle. BeginMission
 * builds a Mission from carried-over triggers and active quests, then spawns the player, waiting
 * for the map to initialize if needed. Mission events and FinishEndingCombat funnel into
 * CheckMissionEnd, which grants rewards, exports carryover triggers and resolves the
 * planet-success, game-success or failure outcome. EndMission tears down maps, merchants and enemy
 * squads and starts any queued mission. Combat ends in two calls: BeginEndingCombat grants results
 * while ActiveCombat is still set, and FinishEndingCombat clears it.
 */
namespace Peltetix.SRRW.Engine {
    using Peltetix.SRRW.Data;
    using Peltetix.SRRW.Engine.Adversary;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using UnityEngine;

    public partial class SRRWGame : IGameContext {
        #region GameContext - interface for data
        /// <summary>
        /// Builds the unlock cache on the first call only and reuses it afterwards. Each list comes
        /// back as the cached instance, ordered by rising required affection, or null when neither
        /// ordering of the two unit classes has entries.
        /// </summary>
        public List<CamaraderieUnlockData> GetCamaraderieUnlockData(Unit firstUnit, Unit secondUnit) {
            if (camaraderieUnlocks == null) {
                camaraderieUnlocks = new Dictionary<string, List<CamaraderieUnlockData>>();
                foreach (var unlock in gameData.CamaraderieUnlockData) {
                    // The key is the two class ids joined as strings, e.g. "A" and "B" give "AB".
                    var unlockKey = unlock.unitClass1 + unlock.unitClass2;
                    if (!camaraderieUnlocks.ContainsKey(unlockKey)) {
                        camaraderieUnlocks[unlockKey] = new List<CamaraderieUnlockData>();
                    }
                    camaraderieUnlocks[unlockKey].Add(unlock);
                }
                // Sorting ascending means thresholds such as 10, 25 and 50 come back in that order
                // for callers walking the affection ladder.
                foreach (var kvPair in camaraderieUnlocks) {
                    kvPair.Value.Sort((CamaraderieUnlockData a, CamaraderieUnlockData b) => {
                        return a.requiredAffection.CompareTo(b.requiredAffection);
                    });
                }
            }

            // Both orders are tried, so the result does not depend on which unit is passed first;
            // if data defines both orders, the first unit's order wins.
            var unitClassIDKey1 = firstUnit.UnitClassData.id + secondUnit.UnitClassData.id;
            if (camaraderieUnlocks.ContainsKey(unitClassIDKey1)) {
                return camaraderieUnlocks[unitClassIDKey1];
            }
            var unitClassIDKey2 = secondUnit.UnitClassData.id + firstUnit.UnitClassData.id;
            if (camaraderieUnlocks.ContainsKey(unitClassIDKey2)) {
                return camaraderieUnlocks[unitClassIDKey2];
            }
            return null;
        }

        /// <summary>
        /// Returns the localized text when the id is known, otherwise the id itself, so a missing
        /// entry shows up as raw text rather than failing.
        /// </summary>
        public string GetCamaraderieString(string id) {
            if (gameData.CamaraderieStringData.ContainsKey(id)) {
                return gameData.CamaraderieStringData[id].GetLocalizedString();
            } else {
                return id;
            }
        }

        public bool HasReward(string rewardID) {
            return gameData.RewardData.ContainsKey(rewardID);
        }
        /// <summary>
        /// Indexes without a check, so callers are expected to confirm the id with HasReward first.
        /// </summary>
        public RewardData GetRewardData(string rewardID) {
            return gameData.RewardData[rewardID];
        }

        /// <summary>
        /// Returns true as soon as one living, available unit below its maximum level can be
        /// levelled with current funds. Only the skill resource part of the cost is compared here,
        /// not the whole cost collection.
        /// </summary>
        public bool IsUnitLevelUpPending() {
            foreach (var unit in playerSquad.GetAvailableUnits()) {
                if (unit.CurrentHealth > 0) {
                    var resourceCost = GetResourceCostForUnitLevelUp(unit)[SkillResourceType];
                    var currentResource = PlayerResources[SkillResourceType];
                    var isMaxLevel = unit.ActualLevel >= unit.MaximumLevel;
                    if (currentResource >= resourceCost && !isMaxLevel) {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// The cost is for the next level, e.g. a unit at level 3 is priced at level 4.
        /// </summary>
        public ResourceCollection GetResourceCostForUnitLevelUp(Unit unit) {
            return unit.GetResourceCostForLevel(unit.ActualLevel + 1);
        }
        public ResourceCollection GetResourceCostForUnitRevival(Unit unit) {
            // The revive modifier is a percentage: with a level-up cost of 200 and a modifier of
            // 50, the result is 200 × 50 × 0.01 = 100.
            return GetResourceCostForUnitLevelUp(unit) * Game.Rules.reviveCostModifier * .01f;
        }
        /// <summary>
        /// Affordability is checked before LevelUp, so a unit is never levelled without funds.
        /// Resources are deducted only after LevelUp succeeds, and analytics receives the level
        /// already reached.
        /// </summary>
        public bool PurchaseUnitLevelUp(Unit unit) {
            ResourceCollection cost = GetResourceCostForUnitLevelUp(unit);
            if (playerResources >= cost && unit.LevelUp()) {
                ChangePlayerResources(-cost);
                AnalyticsManager.LevelUp(unit.UnitData.id, unit.RawActualLevel);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Revival must succeed first. Then one trait is picked at random from the configured
        /// revive traits that exist in the data and that this unit can take. The out value is the
        /// picked Trait definition, while OnUnitRevived receives the UnitTrait instance the unit
        /// added, or null when no trait applied.
        /// </summary>
        public bool PurchaseUnitRevival(Unit unit, out Trait revivalTrait) {
            revivalTrait = null;
            if (unit.Revive()) {
                List<Trait> possibleTraits = new List<Trait>();
                // Trait ids missing from the data are skipped instead of failing the revival.
                for (int i = 0, iMax = Rules.reviveTraits.Length; i < iMax; ++i) {
                    if (HasTrait(Rules.reviveTraits[i])) {
                        var trait = GetTrait(Rules.reviveTraits[i]);
                        if (unit.CanApplyTrait(trait)) {
                            possibleTraits.Add(trait);
                        }
                    }
                }
                UnitTrait actualTrait = null;
                if (possibleTraits.Count > 0) {
                    var trait = possibleTraits.RandomElement();
                    actualTrait = unit.AddTrait(trait);
                    revivalTrait = trait;
                }
                
                // The chatter trait is added without the CanApplyTrait check and is not reported
                // through the out value.
                if (HasTrait(Rules.reviveTraitForChatter)) {
                    unit.AddTrait(GetTrait(Rules.reviveTraitForChatter));
                }

                OnUnitRevived(unit, actualTrait);

                // The flag is set before the event is generated, so the first-revive event is
                // attempted only once per game state, even when it cannot be generated.
                if (!hasPlayerSeenUnitRevival) {
                    hasPlayerSeenUnitRevival = true;
                    var chatterEvent = GenerateEvent(Rules.firstReviveEvent, EventStage.EventPriority.MissionTrigger);
                    if (chatterEvent != null) {
                        EventDirector.TriggerEvent(chatterEvent);
                    }
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// The item leaves the inventory only after the unit has accepted it, so a refused equip
        /// leaves the inventory unchanged.
        /// </summary>
        public bool EquipUnitFromInventory(Unit unit, Equipment equipment, int slot) {
            if (playerInventory.HasEquipment(equipment) && unit.Equip(equipment, slot)) {
                RemoveEquipmentOutOfPlayerInventory(equipment);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Short-circuit order: the inventory insert into the given slot is attempted only after
        /// the unit has released the item.
        /// </summary>
        public bool UnequipFromUnitToInventory(Unit unit, Equipment equipment, int slot) {
            return unit.Unequip(equipment) && AddEquipmentIntoPlayerInventory(equipment, slot);
        }
        /// <summary>
        /// Swaps an equipped item with an inventory item in place. The unit's slot type and equip
        /// rules are checked before anything is moved. The unit item then takes the inventory
        /// item's old slot, and the inventory item takes the unit's old slot.
        /// </summary>
        public bool SwapEquipmentBetweenUnitAndInventory(Unit unit, Equipment unitEquipment, Equipment inventoryEquipment) {
            if (unit.Equipment.HasEquipment(unitEquipment) && playerInventory.HasEquipment(inventoryEquipment)) {
                var unitSlot = unit.Equipment.GetSlotForEquipment(unitEquipment);
                var inventorySlot = playerInventory.GetSlotForEquipment(inventoryEquipment);
                if (unit.IsRequiredSlotType(inventoryEquipment, unitSlot) && unit.CanEquip(inventoryEquipment, unitSlot) &&
                        unit.Unequip(unitEquipment)) {
                    RemoveEquipmentOutOfPlayerInventory(inventoryEquipment);
                    AddEquipmentIntoPlayerInventory(unitEquipment, inventorySlot);
                    // If the final equip is refused, the inventory item goes back into the
                    // inventory through the overload without a slot, and the method reports false.
                    if (unit.Equip(inventoryEquipment, unitSlot)) {
                        return true;
                    }
                    AddEquipmentIntoPlayerInventory(inventoryEquipment);
                }
            }
            return false;
        }
        /// <summary>
        /// Acts as a swap. With a sword in slot 2 and a shield in slot 5, moving the sword to 5
        /// leaves the shield in 2 and the sword in 5. An empty target just moves the item.
        /// </summary>
        public bool MoveEquipmentInInventory(Equipment equipment, int slot) {
            if (playerInventory.HasEquipment(equipment)) {
                // The source slot is taken before the target is emptied, so the displaced item has
                // a known slot to go to.
                int srcSlot = playerInventory.RemoveEquipment(equipment);
                Equipment existingEquipment = playerInventory.RemoveEquipmentFromSlot(slot);
                if (existingEquipment != null) {
                    playerInventory.AddEquipmentToSlot(existingEquipment, srcSlot, false);
                }
                playerInventory.AddEquipmentToSlot(equipment, slot, false);
                return true;
            }
            return false;
        }
        public bool MoveEquipmentOnUnit(Unit unit, Equipment equipment, int slot) {
            return unit.MoveEquipment(equipment, slot);
        }

        /// <summary>
        /// Funds are checked before the merchant is asked, so merchant stock changes only when the
        /// player can pay. The final result is whatever the inventory insert returns.
        /// </summary>
        public bool PurchaseEquipmentFromMerchant(Merchant merchant, Equipment equipment, int slot) {
            if (playerResources >= equipment.ResourceValue && merchant.PurchaseEquipment(equipment)) {
                ChangePlayerResources(-equipment.ResourceValue);
                return AddEquipmentIntoPlayerInventory(equipment, slot);
            }
            return false;
        }
        /// <summary>
        /// All checks run before merchant.PurchaseEquipment: funds, an empty target slot and the
        /// unit's ability to equip. The merchant sale is therefore the last condition evaluated.
        /// </summary>
        public bool PurchaseEquipmentFromMerchantOntoUnit(Merchant merchant, Equipment equipment, Unit unit, int slot) {
            // The player can purchase equipment directly onto a unit.
            if (playerResources >= equipment.ResourceValue && !unit.Equipment.HasEquipmentInSlot(slot) &&
                    unit.CanEquip(equipment) && merchant.PurchaseEquipment(equipment)) {
                ChangePlayerResources(-equipment.ResourceValue);
                return unit.Equip(equipment, slot);
            }
            return false;
        }

        /// <summary>
        /// The merchant's target slot must be empty. The item is removed from the player inventory
        /// before the merchant takes it, and resale value is credited only when the merchant
        /// accepts.
        /// </summary>
        public bool SellEquipmentToMerchant(Merchant merchant, Equipment equipment, int slot) {
            if (playerInventory.HasEquipment(equipment) && !merchant.Inventory.HasEquipmentInSlot(slot)) {
                RemoveEquipmentOutOfPlayerInventory(equipment);
                if (merchant.SellEquipment(equipment, slot)) {
                    ChangePlayerResources(equipment.ResaleValue);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Sells straight from the inventory without a merchant, crediting the item's resale value.
        /// </summary>
        public bool SellEquipment(Equipment equipment) {
            if (playerInventory.HasEquipment(equipment)) {
                RemoveEquipmentOutOfPlayerInventory(equipment);
                ChangePlayerResources(equipment.ResaleValue);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Sells directly off a unit. The resale value is credited only when the unequip and the
        /// merchant's acceptance both succeed.
        /// </summary>
        public bool SellUnitEquipmentToMerchant(Merchant merchant, Unit unit, Equipment equipment, int slot) {
            if (unit.Equipment.HasEquipment(equipment) && !merchant.Inventory.HasEquipmentInSlot(slot)) {
                if (unit.Unequip(equipment) && merchant.SellEquipment(equipment, slot)) {
                    ChangePlayerResources(equipment.ResaleValue);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// After payment, OnNewUnitPurchased is raised with the player squad so listeners can react
        /// to the new member.
        /// </summary>
        public bool PurchaseUnitFromMerchant(Merchant merchant, Unit unit) {
            if (playerResources >= unit.ResourceValue && merchant.PurchaseUnit(unit)) {
                ChangePlayerResources(-unit.ResourceValue);
                OnNewUnitPurchased(playerSquad, unit);
                return true;
            }
            else {
                return false;
            }
        }
        /// <summary>
        /// Affordability is compared against the merchant's healing cost, and the squad is healed
        /// at 100 percent once the merchant accepts.
        /// </summary>
        public bool PurchaseHealFromMerchant(Merchant merchant) {
            if (playerResources >= merchant.HealingCost && merchant.PurchaseHeal()) {
                playerSquad.HealPercentage(100f);
                return true;
            }
            else {
                return false;
            }
        }

        public bool CanPlayerAfford(ResourceCollection.ReadOnlyCollection cost) {
            return playerResources >= cost;
        }

        /// <summary>
        /// Every id must be known to the game data and held either in the inventory or on a squad
        /// unit. One unknown or missing id returns false, and an empty array returns true.
        /// </summary>
        public bool DoesPlayerHaveEquipment(string[] equipmentIDs) {
            foreach (var id in equipmentIDs) {
                var playerHasEquipment = false;
                if (!Game.HasEquipment(id)) {
                    return false;
                }
                var eqData = Game.GetEquipmentData(id);
                if (Game.PlayerInventory.HasEquipment(eqData)) {
                    playerHasEquipment = true;
                }
                if (Game.PlayerSquad.HasEquipment(eqData)) {
                    playerHasEquipment = true;
                }
                if (!playerHasEquipment) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Squad and inventory ids are merged into one set, so an id held in both places appears
        /// once.
        /// </summary>
        public HashSet<string> GetPlayerEquipmentIDHash() {
            var inventoryIDs = new HashSet<string>();
            inventoryIDs.UnionWith(Game.PlayerSquad.GetEquipmentIDHash());
            inventoryIDs.UnionWith(Game.PlayerInventory.GetEquipmentIDHash());
            return inventoryIDs;
        }

        public void MarkEquipmentAsNoLongerNew(Equipment equipment) {
            playerInventory.ConsumeEquipmentNewFlag(equipment);
        }

        /// <summary>
        /// Same fallback as the camaraderie strings: the localized text when present, otherwise the
        /// raw id.
        /// </summary>
        public string GetUpdateNoteString(string id) {
            if (gameData.UpdateNoteStringData.ContainsKey(id)) {
                return gameData.UpdateNoteStringData[id].GetLocalizedString();
            } else {
                return id;
            }
        }

        /// <summary>
        /// Yields notes lazily, so the data is read as the caller iterates.
        /// </summary>
        public IEnumerable<UpdateNoteData> GetAllUpdateNotes() {
            foreach (var note in gameData.UpdateNoteData) {
                yield return note;
            }
        }

        #endregion

        #region GameContext - mission management
        /// <summary>
        /// An unknown mission id is ignored silently, and no mission starts.
        /// </summary>
        public void BeginMission(string missionID) {
            if (HasMissionData(missionID)) {
                BeginMission(GetMissionData(missionID));
            }
        }
        /// <summary>
        /// Order matters: hierarchy badges are cleared and ranks revealed before the Mission is
        /// built. The player spawns only after ActiveMission is set, because spawning reads
        /// ActiveMission.Map.
        /// </summary>
        public void BeginMission(MissionData missionData) {
            // Clear recent mission badges in the Adversary hierarchy.
            adversaryHierarchy.ClearAllRecentMissionBadges();

            // Reveal Adversary Hierarchy ranks as necessary, and add it to the hierarchy delta they'll use.
            RevealHierarchyRanks(missionData.revealAdversaryRanks);

            // Carry over the triggers from the previous mission, including the perpetual ones.
            var carryoverCopy = new List<MissionTrigger.CarryoverData>(carryoverMissionTriggers);
            // Perpetual triggers are appended after ordinary carryover triggers. The copy gives
            // the new Mission its own list, separate from the stored fields.
            carryoverCopy.AddRange(perpetualMissionTriggers);

            // Get the quests for the next planet.
            var activeQuests = questGenerator.GetActiveQuestsInMission(currentPlanetSet.SelectedPlanet, missionData);

            // Setup the mission.
            var mission = new Mission(this, missionData, currentPlanetSet.SelectedPlanet, missionHoursElapsed, carryoverCopy, activeQuests);

            mission.IsNewMission = true;
            ActiveMission = mission;

            // Loading stays flagged and the player hidden, and camaraderie play and mission
            // success stay disallowed, until other code clears them after loading.
            IsLoading = true;
            SpawnPlayerOntoMap(ActiveMission.Map);

            // Mark the player as hidden for the duration of the loading.
            IsPlayerVisible = false;
            isCamaraderieGameAllowed = false;
            isMissionSuccessAllowed = false;
        }
        /// <summary>
        /// Only ongoing missions block ending; a failed or won mission can end even though its
        /// track conditions were not met.
        /// </summary>
        public bool CanEndMission() {
            // Failed missions don't require track conditions to be met.
            return !IsOnMission() || ActiveMission.State != Mission.MissionState.Ongoing;
        }
        /// <summary>
        /// A game-success event fires when the previous mission ended in GameSuccess. The squad
        /// leaves the map before maps are cleaned up, so exit events still see a live map.
        /// </summary>
        public void EndMission() {
            if (lastMission != null && lastMission.State == Mission.MissionState.GameSuccess) {
                var gameSuccessEvent = GenerateEvent(Rules.gameSuccessEvent, EventStage.EventPriority.MissionTrigger);
                if (gameSuccessEvent != null) {
                    eventDirector.TriggerEvent(gameSuccessEvent);
                }
            }

            // Exit the player out of the current mission so any appropriate events are triggered.
            PlayerSquad.ExitMap();

            // Any necessary post-mission unit processing.
            PlayerSquad.ForEachAvailableUnit((Unit u) => {
                // Each available unit's energy is reset using its own mission-reset amount and
                // percent.
                u.ProcessEnergyReset(u.EnergyMissionReset, u.EnergyMissionResetPercent);
            });

            foreach (var map in activeMaps) {
                map.CleanUp();
            }
            activeMaps.Clear();

            activeMerchants.Clear();

            // Enemy squads drop their adversary link before the list is cleared.
            foreach (var squad in activeEnemySquads) {
                squad.ClearCurrentAdversarySquad();
            }
            activeEnemySquads.Clear();

            // A queued mission begins only after teardown, and the id is cleared afterwards so it
            // cannot start twice.
            if (!string.IsNullOrEmpty(nextMissionID)) {
                BeginMission(nextMissionID);
                nextMissionID = null;
            }
        }
        public void SetNextMissionID(string nextMissionID) {
            this.nextMissionID = nextMissionID;
        }
        /// <summary>
        /// Switches straight into another mission without the end-of-mission reward path. It
        /// records the outgoing mission and its elapsed hours, exports triggers and exhausts
        /// equipment, then tears down and begins the new mission.
        /// </summary>
        public void InstanceMission(MissionData missionData) {
            lastMission = ActiveMission;
            missionHoursElapsed = ActiveMission.Clock.HoursElapsed;

            // Export the carryover triggers from the previous mission.
            carryoverMissionTriggers.Clear();
            perpetualMissionTriggers.Clear();
            // Triggers tied to a task are never carried over. A trigger flagged both perpetual and
            // carryover is stored only as perpetual.
            foreach (var trigger in lastMission.ActiveTriggers) {
                if (trigger.Task != null) {
                    // Don't carryover anything from the tutorial.
                    continue;
                }

                if (trigger.MissionTriggerData.perpetual) {
                    perpetualMissionTriggers.Add(trigger.ExportCarryover());
                } else if (trigger.MissionTriggerData.carryover) {
                    carryoverMissionTriggers.Add(trigger.ExportCarryover());
                }
            }

            // Equipment that has an uses-per-mission value may need to be destroyed due to exhaustion.
            PostMissionEquipmentExhaustion();

            EndMission();
            BeginMission(missionData);
        }

        /// <summary>
        /// Builds reveal deltas for ranks whose adversary exists, is still hidden and is on screen.
        /// Unknown rank ids are skipped through the null-conditional.
        /// </summary>
        private void RevealHierarchyRanks(string[] rankIDs) {
            var events = new GameElementCollection<AdversaryHierarchyDelta>();
            AdversaryHierarchyRank greatestRank = null;
            foreach (var rankID in rankIDs) {
                var rank = adversaryHierarchy.GetRank(rankID) as AdversaryHierarchyRank;
                if (rank?.Adversary != null && !rank.Adversary.Revealed && !rank.Offscreen) {
                    var delta = new AdversaryHierarchyDelta(adversaryHierarchy,
                                                            HierarchyDeltaType.Reveal,
                                                            HierarchyDeltaContext.Mission,
                                                            rank.Adversary as Adversary.Adversary,
                                                            rank);
                    events.Add(delta);

                    // A strict comparison keeps the first rank found among ties, e.g. values 3, 5,
                    // 5 select the first 5.
                    if (greatestRank == null || rank.HierarchyValue > greatestRank.HierarchyValue) {
                        greatestRank = rank;
                    }
                }
            }

            // Generate appropriate chatter for the adversary of the greatest rank.
            if (greatestRank != null) {
                var adversary = greatestRank.Adversary as Adversary.Adversary;
                var chatter = Game.GenerateChatter(adversary, null, greatestRank.AdversaryRankData.revealChatter);
                if (chatter != null) {
                    events.Add(new AdversaryHierarchyDelta(adversaryHierarchy, HierarchyDeltaType.Chatter, HierarchyDeltaContext.Mission, adversary, greatestRank, null, chatter));
                }
            }

            // Stored only when non-empty, so a mission with nothing to reveal leaves any earlier
            // pending events in place.
            if (events.Count > 0) {
                hierarchyEventAfterLoading = events;
            }
        }
        #endregion

        #region GameContext - merchant management
        /// <summary>
        /// Does nothing outside an encounter. The field is cleared before the leave callback, so
        /// handlers already see no active encounter.
        /// </summary>
        public void LeaveMerchantEncounter() {
            if (merchantEncounter != null) {
                var encounter = merchantEncounter;
                merchantEncounter = null;
                OnLeaveMerchantEncounter(encounter);

                // Spawn the player back onto the current player squad position.
                SpawnPlayerOntoMap(ActiveMission.Map);
            }
        }
        #endregion

        #region GameContext - map management
        private void SpawnPlayerOntoMap(Map map) {
            SpawnPlayerOntoMap(map, null);
        }
        /// <summary>
        /// When the map is ready, the player enters immediately with the last argument true.
        /// Otherwise the method subscribes itself to OnInitialized, records the map in
        /// playerMapOverride and enters with false; the event later calls it again with the map and
        /// task.
        /// </summary>
        private void SpawnPlayerOntoMap(Map map, Map.MapTask task) {
            if (map.IsInitialized) {
                // Unsubscribing here ends the deferred callback after it has run once. Removing a
                // handler that was never added has no effect on a C# event.
                map.OnInitialized -= SpawnPlayerOntoMap;
                playerMapOverride = null;

                // The entry point is chosen in priority order: the given task, then the map's
                // starting task, then its starting area.
                if (task != null) {
                    PlayerSquad.EnterMap(map, task, true);
                } else {
                    if (map.StartingTask != null) {
                        PlayerSquad.EnterMap(map, map.StartingTask, true);
                    } else {
                        PlayerSquad.EnterMap(map, map.StartingArea, true);
                    }
                }
            } else {
                map.OnInitialized += SpawnPlayerOntoMap;
                playerMapOverride = map;
                if (task != null) {
                    PlayerSquad.EnterMap(map, task, false);
                } else {
                    if (map.StartingTask != null) {
                        PlayerSquad.EnterMap(map, map.StartingTask, false);
                    } else {
                        PlayerSquad.EnterMap(map, map.StartingArea, false);
                    }
                }
                // OnChangeMap is raised only on the deferred path.
                OnChangeMap(map);
            }
        }
        #endregion

        #region GameContext - planet event management
        /// <summary>
        /// Ignores events from a mission that is no longer active. During combat the check is
        /// deferred, and FinishEndingCombat runs it once combat closes.
        /// </summary>
        private void OnPlanetSuccess(Mission mission) {
            if (ActiveMission == mission) {
                if (ActiveCombat == null) {
                    CheckMissionEnd();
                }
            }
        }
        #endregion

        #region GameContext - mission event management
        private void OnGameSuccess(Mission mission) {
            if (ActiveMission == mission) {
                if (ActiveCombat == null) {
                    CheckMissionEnd();
                }
            }
        }
        private void OnMissionSuccess(Mission mission) {
            if (ActiveMission == mission) {
                if (ActiveCombat == null) {
                    CheckMissionEnd();
                }
            }
        }
        private void OnMissionFail(Mission mission) {
            if (ActiveMission == mission) {
                if (ActiveCombat == null) {
                    CheckMissionEnd();
                }
            }
        }

        #region Mission end management
        /// <summary>
        /// Acts only once the active mission has left Ongoing. Rewards are granted for
        /// MissionSuccess only. The mission is then archived as lastMission, triggers are exported
        /// and ActiveMission is cleared before the outcome is handled; EndMission is not called
        /// here.
        /// </summary>
        private void CheckMissionEnd() {
            if (ActiveMission != null && ActiveMission.State != Mission.MissionState.Ongoing) {
                Mission.MissionState state = ActiveMission.State;

                if (state == Mission.MissionState.MissionSuccess) {
                    // The player has completed the mission. Approve any goodies.
                    RewardPlayer(ActiveMission.MissionData.rewards);
                    // Each secondary objective that succeeded adds its own reward set on top of
                    // the base mission rewards.
                    for (int i = 0, iMax = ActiveMission.SecondaryObjectives.Count; i < iMax; ++i) {
                        if (ActiveMission.SecondaryObjectives[i].State == MissionObjective.ObjectiveState.Succeeded) {
                            RewardPlayer(ActiveMission.SecondaryObjectives[i].MissionObjectiveData.rewards);
                        }
                    }
                    if (ActiveMission.CompletedAllObjectives) {
                        RewardPlayer(ActiveMission.MissionData.completionBonusRewards);
                    }
                    // The reward equipment goes straight into the inventory, flagged true, and a
                    // notification event follows.
                    if (ActiveMission.EquipmentReward != null) {
                        playerInventory.AddEquipment(ActiveMission.EquipmentReward, true);
                        OnEquipmentRewardedToPlayer(ActiveMission.EquipmentReward);
                    }
                    if (!ActiveMission.ResourceReward.IsZero) {
                        ChangePlayerResources(ActiveMission.ResourceReward);
                    }
                    if (ActiveMission.MissionData.incrementGameProgress) {
                        currentGameProgress++;
                    }
                }
                // Clear the combat state.
                ActiveCombat = null;

                // Prepare for the next mission.
                lastMission = ActiveMission;
                missionHoursElapsed = ActiveMission.Clock.HoursElapsed;
                isMissionSuccessAllowed = false;

                // Export the carryover triggers from the previous mission.
                carryoverMissionTriggers.Clear();
                perpetualMissionTriggers.Clear();
                foreach (var trigger in lastMission.ActiveTriggers) {
                    if (trigger.Task != null) {
                        // Don't carryover anything from the tutorial.
                        continue;
                    }

                    if (trigger.MissionTriggerData.perpetual) {
                        perpetualMissionTriggers.Add(trigger.ExportCarryover());
                    } else if (trigger.MissionTriggerData.carryover) {
                        carryoverMissionTriggers.Add(trigger.ExportCarryover());
                    }
                }

                ActiveMission = null;

                // Equipment that has an uses-per-mission value may need to be destroyed due to exhaustion.
                PostMissionEquipmentExhaustion();

                // The state was captured before ActiveMission was cleared, so the switch still
                // knows the outcome. MissionSuccess needs no further handling.
                switch (state) {
                    case Mission.MissionState.MissionSuccess:
                        break;
                    // Results are recorded here only when legacyGameResultsUpdate is set; the
                    // game-over flags are set either way.
                    case Mission.MissionState.MissionFail:
                        if (legacyGameResultsUpdate) {
                            mostRecentGameResults = GenerateGameResults(false, true);
                            gameResults.Add(mostRecentGameResults);
                        }
                        gameOver = true;
                        previousGameSuccess = false;
                        previousGameFail = true;
                        break;
                    case Mission.MissionState.PlanetSuccess: {
                        // The resurrection check uses the planet being left, so it must run before
                        // currentPlanetSet advances.
                        adversaryHierarchy.TriggerResurrectionCheck(currentPlanetSet.SelectedPlanet.PlanetData.modAdversaryResurrectionChance, currentPlanetSet.SelectedPlanet.PlanetData.viableResurrectionRanks);

                        // After the last planet set, the run wraps back to the root set.
                        currentPlanetSet = currentPlanetSet.NextPlanetSet ?? rootPlanetSet;
                        // Refills squad focus to its initial value: with an initial 10 and a
                        // current 4, spentFocus is 6, which brings it back to 10.
                        var spentFocus = playerSquad.InitialSquadFocus - PlayerResources[SquadFocusResourceType];
                        ChangePlayerResources(new ResourceCollection(SquadFocusResourceType, spentFocus));

                        // Should we give the player the opportunity to select the planet?
                        if (!currentPlanetSet.PlanetSetData.skipPlanetSelection) {
                            break;
                        }
                        // Random select a planet and proceed.
                        foreach (var planet in currentPlanetSet.Planets.Randomized) {
                            SelectPlanet(planet);
                            break;
                        }
                        break;
                    }
                    // Game state is kept after victory; only the flags mark the run as over and
                    // won.
                    case Mission.MissionState.GameSuccess: {
                        SetNextOverlord();
                        adversaryHierarchy.TriggerVictoryCascade();

                        PlayerProfile.Achievements.RecordPlayerVictory();
                        PlayerProfile.Achievements.RecordDifficultyAchievement(GetCurrentDifficulty().successAchievementID);

                        RecordRunWin();
                        if (legacyGameResultsUpdate) {
                            mostRecentGameResults = GenerateGameResults(true, false);
                            gameResults.Add(mostRecentGameResults);
                        }

                        UnlockDifficultiesOnGameSuccess();

                        // Don't clear the game state yet. That will be reset if another game is started.
                        gameOver = true;
                        previousGameSuccess = true;
                        previousGameFail = false;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Walks every inventory slot from 0 to Size - 1 and removes items flagged as exhausted at
        /// mission end, then lets each available unit do the same for its own equipment.
        /// </summary>
        private void PostMissionEquipmentExhaustion() {
            for (int i = 0; i < playerInventory.Size; ++i) {
                if (playerInventory.HasEquipmentInSlot(i) && playerInventory.GetEquipmentInSlot(i).EquipmentData.exhaustedAtMissionEnd) {
                    playerInventory.RemoveEquipmentFromSlot(i);
                }
            }
            playerSquad.ForEachAvailableUnit((Unit u) => {
                u.PostMissionEquipmentExhaustion();
            });
        }
        #endregion
        #endregion

        #region Combat victory conditions

        public bool IsOnMission() {
            return ActiveMission != null;
        }

        #endregion

        #region Combat management
        /// <summary>
        /// The killer squad from any earlier defeat is cleared before the new Combat is created.
        /// </summary>
        public void StartCombatAgainst(Squad squad, Effect playerEffect, Effect enemyEffect) {
            playerKillerSquad = null;
            ActiveCombat = new Combat(this, playerSquad, squad, playerEffect, enemyEffect);

            Debug.LogFormat("Starting combat against {0}.", squad.SquadData.id);

            // Check for appropriate tutorials.
            bool foundComboPower = false;
            // The nested loops stop at the first combo power found on any player unit, and its
            // tutorial is triggered once.
            foreach (var combatUnit in ActiveCombat.PlayerTeam.Units) {
                foreach (var power in combatUnit.Powers) {
                    if (power.Power.IsComboPower) {
                        foundComboPower = true;
                        break;
                    }
                }
                if (foundComboPower) {
                    break;
                }
            }
            if (foundComboPower) {
                TriggerTutorial(Rules.tutorialComboPower);
            }

            // The front/back tutorial fires only when enemies occupy both the front and the back
            // positions.
            var enemiesInFront = ActiveCombat.EnemyTeam.Units.Find((Combat.CombatUnit u) => u.IsInFrontPosition) != null;
            var enemiesInBack = ActiveCombat.EnemyTeam.Units.Find((Combat.CombatUnit u) => !u.IsInFrontPosition) != null;
            if (enemiesInFront && enemiesInBack) {
                TriggerTutorial(Rules.tutorialFrontBackCombat);
            }
        }
        public bool IsInCombat() {
            return ActiveCombat != null;
        }

        /// <summary>
        /// Must run while ActiveCombat is still set; FinishEndingCombat clears it afterwards. On
        /// victory against a squad that did not retreat, the full combat rewards are granted. If
        /// the enemy retreated, only the resource part, scaled by the retreat modifier, is given.
        /// </summary>
        public void BeginEndingCombat() {
            // Send appropriate victory / loss events.
            var resultType = ActiveCombat.Result;
            switch (resultType) {
                case Combat.ResultType.Victory: {
                    // Gather rewards and possibly tuck them into the player's inventory.
                    ResourceCollection resourceReward = new ResourceCollection();
                    List<Unit> unitReward = new List<Unit>();
                    List<Equipment> equipmentReward = new List<Equipment>();
                    Camaraderie.CamaraderieCard camaraderieChange = null;
                    Dictionary<UnlockType, List<string>> unlocks = new Dictionary<UnlockType, List<string>>();

                    Unit revivedUnit = null;
                    if (!ActiveCombat.EnemyTeam.HasUnitRetreated) {
                        RewardPlayer(ActiveCombat.EnemyTeam.Squad.SquadData.combatRewards, out resourceReward, out unitReward, out equipmentReward, out unlocks);
                        // Additionally, roll for rewards for the adversary.
                        if (ActiveCombat.EnemyTeam.Squad.Adversary != null) {
                            var rankAdversary = (ActiveCombat.EnemyTeam.Squad.Adversary as Adversary.Adversary);
                            var rank = rankAdversary.Rank as AdversaryHierarchyRank;
                            if (rank != null) {
                                Equipment rewardedEquipment = null;
                                ResourceCollection rewardedResources = null;

                                GenerateRewardForPlayer(ActiveCombat.EnemyTeam.Squad.SquadData.rewardGenerationGroups,
                                                        out rewardedEquipment, out camaraderieChange,
                                                        out revivedUnit, out rewardedResources);

                                if (rewardedEquipment != null) {
                                    equipmentReward.Add(rewardedEquipment);
                                }
                                resourceReward += rewardedResources;

                                // Increment a few global counters for achievements.
                                if (!rank.Offscreen) {
                                    PlayerProfile.Achievements.RecordDefeatAdversary();
                                    adversariesKilledDuringRun++;
                                }

                                if (rank.AdversaryRankData.isChampion) {
                                    PlayerProfile.Achievements.RecordDefeatChampion();
                                }
                                // Each war-machine or commodore flag increments the behemoth
                                // counter separately, so a rank with two flags adds 2.
                                if (rank.AdversaryRankData.isWarMachine1) {
                                    PlayerProfile.Achievements.RecordDefeatWarMachine1();
                                    behemothsKilledDuringRun++;
                                }
                                if (rank.AdversaryRankData.isWarMachine2) {
                                    PlayerProfile.Achievements.RecordDefeatWarMachine2();
                                    behemothsKilledDuringRun++;
                                }
                                if (rank.AdversaryRankData.isWarMachine3) {
                                    PlayerProfile.Achievements.RecordDefeatWarMachine3();
                                    behemothsKilledDuringRun++;
                                }
                                if (rank.AdversaryRankData.isCommodore) {
                                    PlayerProfile.Achievements.RecordDefeatCommodore();
                                    behemothsKilledDuringRun++;
                                }
                                // Reference comparison: only the rank object that is currently the
                                // hierarchy's top counts as the overlord.
                                if (rank == Game.adversaryHierarchy.TopRank) {
                                    PlayerProfile.Achievements.RecordDefeatOverlord();
                                }
                            }
                        }
                    }
                    else {
                        ResourceCollection actualResources;
                        List<UnitData> actualUnits;
                        List<EquipmentData> actualEquipment;
                        Dictionary<UnlockType, List<string>> actualUnlock;
                        // Rewards are looked up only to read their resources. Units, equipment and
                        // unlocks from this lookup are discarded.
                        GetRewards(ActiveCombat.EnemyTeam.Squad.SquadData.combatRewards, out actualResources, out actualUnits, out actualEquipment, out actualUnlock, false);
                        resourceReward = actualResources * Rules.RetreatResourceRewardModifier;
                        if (!resourceReward.IsZero) {
                            // Just give the player resources.
                            ChangePlayerResources(resourceReward);
                        }
                    }

                    // Revive any spared unit.
                    PlayerSquad.ForEachAvailableUnit((Unit u) => {
                        Trait _;
                        PurchaseUnitRevival(u, out _);
                    }, (Unit u) => { return !u.UnitData.disableRevive && u.CurrentHealth <= 0; });

                    // The second argument is true only when the enemy did not retreat.
                    RemoveEnemySquad(ActiveCombat.EnemyTeam.Squad, !ActiveCombat.EnemyTeam.HasUnitRetreated);

                    // Spawn the appropriate traits / good will events.
                    OnCombatVictory(ActiveCombat, ActiveCombat.EnemyTeam.Squad, resourceReward, unitReward, equipmentReward, camaraderieChange, revivedUnit, unlocks);
                    break;
                }
                case Combat.ResultType.Retreat: {
                    OnCombatRetreat(ActiveCombat, ActiveCombat.EnemyTeam.Squad);
                    break;
                }
                // Defeat records the death and the run loss against the enemy squad before
                // listeners are notified.
                case Combat.ResultType.Defeat: {
                    PlayerProfile.Achievements.RecordPlayerDeath();
                    RecordRunLoss(ActiveCombat.EnemyTeam.Squad);
                    OnCombatDefeat(ActiveCombat, ActiveCombat.EnemyTeam.Squad);
                    break;
                }
            }
        }
        /// <summary>
        /// The result and enemy squad are read before ActiveCombat is cleared, because later steps
        /// need them. Loading is flagged for the whole teardown.
        /// </summary>
        public void FinishEndingCombat() {
            var resultType = ActiveCombat.Result;
            var squad = ActiveCombat.EnemyTeam.Squad;

            ActiveCombat.PostCombatProcessing();
            IsLoading = true;
            ActiveCombat = null;

            // While a hierarchy cascade is pending, the event queue waits for
            // FinishClosingHierarchy.
            if (AdversaryHierarchy.PendingCascade == Adversary.CascadeType.None) {
                eventDirector.ProcessEventQueue();
            }

            OnFinishedCombat(resultType, squad);

            // On defeat, the killer squad and its adversary, when present, are kept for later
            // reporting.
            if (resultType == Combat.ResultType.Defeat) {
                playerKillerSquad = squad;
                if (squad.Adversary != null) {
                    currentGameDefeatedByAdversary = squad.Adversary as Adversary.Adversary;
                }
            }

            CheckCurrentPerformingTask();

            // Check if the mission ended as a result of combat. Don't do it if quest events were triggered or
            // things might mark the mission as ended erroneously.
            if (!Game.EventDirector.HasActiveEvent && !Game.EventDirector.HasActiveCinematic && !Game.EventDirector.HasPendingEvents) {
                CheckMissionEnd();
            }

            IsLoading = false;
        }
        /// <summary>
        /// Runs the event queue held back in FinishEndingCombat while a cascade was pending.
        /// </summary>
        public void FinishClosingHierarchy() {
            eventDirector.ProcessEventQueue();
        }
        /// <summary>
        /// Pays the retreat cost only when the player can afford all of it, and reports whether
        /// payment happened.
        /// </summary>
        public bool ConsumeCombatRetreatCost() {
            if (PlayerResources >= CombatRetreatCost) {
                ChangePlayerResources(-CombatRetreatCost);
                return true;
            }
            return false;
        }
        #endregion
    }
}
