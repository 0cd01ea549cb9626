/*
 * Reacts to callbacks from the event director, map squads and tutorial flow by updating SRRWGame's
 * shared state: the background level, the travel, loading, visibility and prologue flags, player
 * resources, inventory, pending tutorials and per-run analytics totals. Choosing an event option
 * deducts its cost, consumes the required equipment and dismisses units. It then grants fixed and
 * generated rewards only when the player can cover the exchange. Squad add and remove handlers
 * attach and detach area callbacks that drop merchants sharing an area with an enemy squad. Every
 * resource change goes through one overload that clamps the totals, tracks analytics and notifies
 * listeners.
 */
using Peltetix.SRRW.Data;
using static Peltetix.SRRW.Data.AnalyticsManager;
using Peltetix.SRRW.Engine.Camaraderie;
using static Peltetix.SRRW.Engine.Map;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Engine
{
    public partial class SRRWGame : IGameContext
    {
        public enum UnlockType { MetaPurchasedUnlocks, Planets, Missions, SquadPerks, HeroPerks, Equipment, Quests, Units, BaseDialogues, RebelBuildings, Difficulty }
        public enum Faction { None, Rebel, Imperium }
        public enum SquadLeaderMode { Hidden, MapOnly, Full };

        #region Variables

        public delegate void CombatVictoryDelegate(Combat combat, Squad enemySquad, ResourceCollection rewardedResources, List<Unit> rewardedUnits, List<Equipment> rewardedEquipment, CamaraderieCard rewardedCamaraderieCard, Unit unitRewarded, Dictionary<UnlockType, List<string>> rewardedUnlocks);

        #endregion

        #region Event Triggers

        /// <summary>
        /// Only Default, Cutscene and Passthrough stages change the background or travel blocking.
        /// If a stage sets both block and resume, resume is checked second, so travel ends up
        /// unblocked.
        /// </summary>
        private void OnEventTriggered(EventStage eventStage)
        {
            if (eventStage.Type == EventStage.EventType.Default ||
                eventStage.Type == EventStage.EventType.Cutscene ||
                eventStage.Type == EventStage.EventType.Passthrough)
            {
                if (!string.IsNullOrEmpty(eventStage.EventStageData.eventBackground)) {
                    currentLevel = eventStage.EventStageData.eventBackground;
                }

                if (eventStage.EventStageData.blockMapTravel) {
                    mapTravelBlocked = true;
                }
                if (eventStage.EventStageData.resumeMapTravel) {
                    mapTravelBlocked = false;
                }
            }

            // && binds tighter than ||, so this reads as a health healing selection, or a
            // passthrough whose first option heals health. The Count check keeps EventOptions[0]
            // from being read on an empty list.
            if (eventStage.Type == EventStage.EventType.HealingSelection && eventStage.EventStageData.HealingContext == EventStage.HealingContext.Health
            || eventStage.Type == EventStage.EventType.Passthrough && eventStage.EventOptions.Count > 0 && eventStage.EventOptions[0].EventOptionData.HealingContext == EventStage.HealingContext.Health) {
                PlayerSquad.ForEachAvailableUnit(unit => {
                    List<UnitTrait> unitRevivalTraitsRemoved = new List<UnitTrait>();

                    // Traits with no category are kept. The removed traits are gathered into the
                    // list so listeners learn which ones went, and the event fires for each unit
                    // even when nothing was removed.
                    unit.RemoveTraits(trait => { return trait.Trait.TraitCategory != null && trait.Trait.TraitCategory.reviveTraits; }, unitRevivalTraitsRemoved);
                    OnUnitRevivalTraitsRemoved.Invoke(unit, unitRevivalTraitsRemoved); 
                }, null);
            }
        }

        /// <summary>
        /// Paired begin/finish, hide/reveal and begin/end flags are checked in that order, so an
        /// option that sets both flags of a pair leaves the second one's state in force.
        /// </summary>
        private void OnEventOptionSelected(EventStage eventStage, EventOption eventOption)
        {
            if (eventOption.EventOptionData.beginLoadingMap) {
                IsLoading = true;
            }
            if (eventOption.EventOptionData.finishLoadingMap) {
                IsLoading = false;
            }

            if (eventOption.EventOptionData.hidePlayer) {
                IsPlayerVisible = false;
            }
            if (eventOption.EventOptionData.revealPlayer) {
                IsPlayerVisible = true;
            }

            if(eventOption.EventOptionData.beginPrologue == true) {
                IsPrologue = true;
            }
            if(eventOption.EventOptionData.endPrologue == true) {
                IsPrologue = false;
            }

            // The cost is deducted whether or not the player can afford it. ChangePlayerResources
            // clamps each total at zero, so 3 credits minus a cost of 5 leaves 0.
            if (!eventOption.ResourceCost.IsZero) {
                ChangePlayerResources(-eventOption.ResourceCost);
            }

            // For each required ID the player holds, one copy is removed, taken from the inventory
            // first and from the squad only if the inventory lacks it.
            if (eventOption.EventOptionData.equipmentExhausted) {
                foreach (string equipmentID in eventOption.EventOptionData.equipmentRequired) {
                    if (HasEquipment(equipmentID)) {
                        EquipmentData eData = GetEquipmentData(equipmentID);

                        if (playerInventory.HasEquipment(eData)) {
                            playerInventory.RemoveEquipment(eData);
                        } else if (playerSquad.HasEquipment(eData)) {
                            playerSquad.RemoveEquipment(eData);
                        }
                    }
                }
            }

            // IDs with no matching unit are skipped without error.
            foreach (string d in eventOption.EventOptionData.dismissUnits)
            {
                Unit unit = Game.PlayerSquad.GetUnitByID(d, true);
                if(unit != null)
                {
                    Game.PlayerSquad.DismissUnit(unit);
                }
            }

            // Unlike the cost, the exchange only applies when it is zero or the player's resources
            // compare >= to it. The fixed and generated rewards below are gated by the same check,
            // so an unaffordable exchange grants nothing.
            if (eventOption.ResourceExchange.IsZero || Game.PlayerResources >= eventOption.ResourceExchange) {
                ChangePlayerResources(-eventOption.ResourceExchange);

                RewardPlayer(eventOption.EventOptionData.rewards);

                Equipment rewardedEquipment;
                CamaraderieCard rewardedCard;
                Unit rewardedUnit;
                ResourceCollection rewardedResources;
                GenerateRewardForPlayer(eventOption.EventOptionData.rewardGenerationGroups, out rewardedEquipment, out rewardedCard, out rewardedUnit, out rewardedResources);

                // The generated results are stored on the option as well as granted, so later code
                // reading the option can see what was produced.
                eventOption.SetRewardGenerationResults(rewardedEquipment, rewardedCard, rewardedUnit, rewardedResources);

                // Multiple-choice equipment is only generated and stored on the option here.
                // Nothing from it enters the inventory at this point.
                if (eventOption.EventOptionData.multipleChoiceRewardGenerationGroups.Length > 0) {
                    GameElementCollection<Equipment> multipleChoiceRewarded = GenerateMultipleChoiceEquipmentRewards(eventOption.EventOptionData.multipleChoiceRewardGenerationGroups);
                    eventOption.SetMultipleChoiceEquipmentRewards(multipleChoiceRewarded);
                }
            }

            if(!string.IsNullOrEmpty(eventOption.EventOptionData.grantAchievementID))
            {
                PlayerProfile.Achievements.RecordAchievementID(eventOption.EventOptionData.grantAchievementID);
            }
        }

        /// <summary>
        /// Adds with the flag set to true, unlike AddEquipmentIntoPlayerInventory, which passes
        /// false. It also raises the rewarded event rather than the added-to-inventory event.
        /// </summary>
        public void RewardMultipleChoiceEquipment(Equipment equipment)
        {
            playerInventory.AddEquipment(equipment, true);
            OnEquipmentRewardedToPlayer.Invoke(equipment);
        }

        /// <summary>
        /// Both the end of event triggers and the end of a cinematic lead to a re-check of the
        /// current performing task.
        /// </summary>
        private void OnFinishedEventTriggers() {
            CheckCurrentPerformingTask();
        }

        private void OnEventCinematicFinished() {
            CheckCurrentPerformingTask();
        }

        #endregion

        #region Map & Game Loop

        /// <summary>
        /// Every subscription here must be mirrored in OnSquadRemovedFromGame, or removed squads
        /// keep calling back into the game.
        /// </summary>
        private void OnSquadAddedToGame(Squad squad) {
            squad.OnArriveIntoArea += OnEnemySquadArriveIntoArea;
            squad.OnEnterAreaThroughDoor += OnEnemySquadEnterAreaThroughDoor;
        }

        private void OnSquadRemovedFromGame(Squad squad) {
            squad.OnArriveIntoArea -= OnEnemySquadArriveIntoArea;
            squad.OnEnterAreaThroughDoor -= OnEnemySquadEnterAreaThroughDoor;
        }

        private void OnEnemySquadArriveIntoArea(Squad squad, MapArea area) {
            CheckMerchantRemoval(area);
        }

        private void OnEnemySquadEnterAreaThroughDoor(Squad squad, MapDoor door, MapArea destination, MapDoor destinationDoor, Squad.DoorTravelType doorTravelType) {
            CheckMerchantRemoval(destination);
        }

        /// <summary>
        /// The check is skipped while the player squad stands in the area. Merchants there are
        /// removed only if at least one active enemy squad shares the area.
        /// </summary>
        private void CheckMerchantRemoval(MapArea area) {
            if (PlayerSquad == null || PlayerSquad.CurrentArea != area) {
                bool hasEnemySquad = false;
                foreach (Squad sq in ActiveEnemySquads) {
                    if (sq.CurrentArea == area) {
                        hasEnemySquad = true;
                        break;
                    }
                }

                if (hasEnemySquad) {
                    // The loop walks backwards so the indices stay valid if RemoveMerchant shrinks
                    // ActiveMerchants during the loop.
                    for (int i = ActiveMerchants.Count - 1; i >= 0; i--) {
                        if (ActiveMerchants[i].CurrentArea == area) {
                            RemoveMerchant(ActiveMerchants[i]);
                        }
                    }
                }
            }
        }

        private void OnPlayerLeaveArea(Squad playerSquad, MapArea area) {
            CheckMerchantRemoval(area);
        }

        /// <summary>
        /// The door variant checks the destination area, while OnPlayerLeaveArea checks the area
        /// passed to it.
        /// </summary>
        private void OnPlayerLeaveAreaThroughDoor(Squad playerSquad, MapDoor door, MapArea destination, MapDoor destinationDoor) {
            CheckMerchantRemoval(destination);
        }

        #endregion

        #region Player

        /// <summary>
        /// Builds a delta holding a single resource type, so ("credits", -5) changes only that
        /// type's total.
        /// </summary>
        public void ChangePlayerResources(string resourceTypeID, int resourceAmount) {
            ResourceCollection delta = new ResourceCollection();
            delta[GetResourceType(resourceTypeID)] = resourceAmount;
            ChangePlayerResources(delta);
        }

        public void ChangePlayerResources(ResourceCollection delta) {
            ChangePlayerResources(delta.ReadOnly);
        }

        /// <summary>
        /// The delta is added first and any negative total is then raised to 0, so a loss can never
        /// push a resource below zero.
        /// </summary>
        public void ChangePlayerResources(ResourceCollection.ReadOnlyCollection delta) {
            playerResources = playerResources + delta;

            foreach (ResourceType iter in GetAllResourceTypes()) {
                if (playerResources[iter] < 0) {
                    playerResources[iter] = 0;
                }
            }


            // Meta points and run analytics count the positive amounts in the requested delta, not
            // the amounts actually applied after clamping.
            if (delta[MetaProgressionUnlockResourceType] > 0) {
                GainMetaPoints(delta[MetaProgressionUnlockResourceType]);
            }

            if (delta[GetResourceType(Rules.analyticsTechResourceID)] > 0) {
                techGainedDuringRun += delta[GetResourceType(Rules.analyticsTechResourceID)];
            }
            if (delta[GetResourceType(Rules.analyticsDNAResourceID)] > 0) {
                dnaGainedDuringRun += delta[GetResourceType(Rules.analyticsDNAResourceID)];
            }
            if (delta[GetResourceType(Rules.analyticsCreditsResourceID)] > 0) {
                creditsGainedDuringRun += delta[GetResourceType(Rules.analyticsCreditsResourceID)];
            }
            if (delta[GetResourceType(Rules.analyticsPrestigeResourceID)] > 0) {
                prestigeGainedDuringRun += delta[GetResourceType(Rules.analyticsPrestigeResourceID)];
            }


            // Squad focus is capped at the squad's limit only once a player squad is set, and
            // before that it may exceed the limit. Listeners receive the requested delta together
            // with the clamped totals.
            if (IsPlayerSquadSet() && playerResources[SquadFocusResourceType] > PlayerSquad.SquadFocusLimit) {
                playerResources[SquadFocusResourceType] = PlayerSquad.SquadFocusLimit;
            }

            OnPlayerResourcesChanged.Invoke(delta, playerResources.ReadOnly);
        }

        private bool AddEquipmentIntoPlayerInventory(Equipment equipment) {
            // A negative slot means the add failed. The event fires only on success, and the
            // caller gets false.
            int slot = playerInventory.AddEquipment(equipment, false);
            if (slot >= 0) {
                OnEquipmentAddedToPlayerInventory.Invoke(equipment);
                return true;
            } else {
                return false;
            }
        }

        private bool AddEquipmentIntoPlayerInventory(Equipment equipment, int slot) {
            if (playerInventory.AddEquipmentToSlot(equipment, slot, false)) {
                OnEquipmentAddedToPlayerInventory.Invoke(equipment);
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// The removal event fires unconditionally, whether or not the equipment was in the
        /// inventory.
        /// </summary>
        private void RemoveEquipmentOutOfPlayerInventory(Equipment equipment) {
            playerInventory.RemoveEquipment(equipment);
            OnEquipmentRemovedFromPlayerInventory.Invoke(equipment);
        }

        #endregion

        #region Dialogue

        private void OnPlayerArriveIntoArea(Squad squad, MapArea area) {
            // Looks up this area's background in the map metadata and falls back to the map's
            // fallback background when the entry is empty. The fast-travel and door handlers below
            // repeat the same lookup for their destination.
            currentLevel = MapMetaData.maps[area.Map.MapData.mapAsset].areas[area.ID].background;

            if(string.IsNullOrEmpty(currentLevel)) {
                currentLevel = area.Map.MapData.fallbackBackground;
            }
        }

        private void OnPlayerFastTravel(Squad squad, MapArea from, MapArea to, MapDoor door, MapTask task) {
            currentLevel = MapMetaData.maps[to.Map.MapData.mapAsset].areas[to.ID].background;

            if (string.IsNullOrEmpty(currentLevel)) {
                currentLevel = to.Map.MapData.fallbackBackground;
            }
        }

        private void OnPlayerEnterAreaThroughDoor(Squad squad, MapDoor door, MapArea area, MapDoor destinationDoor, Squad.DoorTravelType doorTravelType) {
            currentLevel = MapMetaData.maps[area.Map.MapData.mapAsset].areas[area.ID].background;

            if (string.IsNullOrEmpty(currentLevel)) {
                currentLevel = area.Map.MapData.fallbackBackground;
            }
        }

        #endregion

        /// <summary>
        /// Picks the response in priority order: the current behaviour's engage event, then the
        /// squad's encounter event, then direct combat if the behaviour attacks the player. With
        /// none of these, the engagement does nothing.
        /// </summary>
        private void OnPlayerEngageEnemy(Squad playerSquad, Squad enemySquad) {
            if (Game.HasEvent(enemySquad.CurrentMapSquadBehaviour.engageEvent)) {
                Game.EventDirector.TriggerEvent(Game.GenerateEvent(enemySquad.CurrentMapSquadBehaviour.engageEvent, EventStage.EventPriority.SquadEncounter));
            } else if (Game.HasEvent(enemySquad.SquadData.encounterEvent)) {
                Game.EventDirector.TriggerEvent(Game.GenerateEvent(enemySquad.SquadData.encounterEvent, EventStage.EventPriority.SquadEncounter));
            } else if (enemySquad.CurrentMapSquadBehaviour.attackPlayer) {
                Game.StartCombatAgainst(enemySquad, null, null);
            }
        }

        #region Tutorial

        public IEnumerable<string> GetAllTutorialsSeen()
        {
            return tutorialsSeen;
        }

        /// <summary>
        /// Empty addresses and tutorials already seen or queued are ignored. OnTutorialPending
        /// fires only when this one becomes the head of the queue, and later ones wait for
        /// FinishPendingTutorial.
        /// </summary>
        public void TriggerTutorial(string address)
        {
            if (string.IsNullOrEmpty(address))
                return;

            if (tutorialsSeen.Contains(address) == true)
                return;

            if (pendingTutorials.Contains(address) == true)
                return;

            pendingTutorials.Add(address);

            if (pendingTutorials.Count == 1)
                OnTutorialPending.Invoke(address);
        }

        public bool HasPendingTutorial()
        {
            return pendingTutorials.Count > 0;
        }

        public string GetPendingTutorial()
        {
            if (pendingTutorials.Count <= 0)
                return null;

            return pendingTutorials[0];
        }

        /// <summary>
        /// Moves the head of the queue into the seen list. It then announces the next pending
        /// tutorial, or OnFinishedTutorial once the queue is empty.
        /// </summary>
        public void FinishPendingTutorial()
        {
            if (pendingTutorials.Count <= 0)
                return;

            tutorialsSeen.Add(pendingTutorials[0]);

            pendingTutorials.RemoveAt(0);

            if (pendingTutorials.Count > 0) {
                OnTutorialPending.Invoke(pendingTutorials[0]);
            }
            else {
                OnFinishedTutorial.Invoke();

            }
        }

        #endregion

        #region Analytics

        /// <summary>
        /// IDs and levels are filled in the same loop, so position i in both comma-joined strings
        /// refers to the same unit, for example "a,b" with "3,5".
        /// </summary>
        private void AddRunData(RunData runData) {
            List<string> unitIDs = new List<string>();
            List<string> unitLevels = new List<string>();

            foreach (Unit iter in PlayerSquad.GetAvailableUnits()) {
                unitIDs.Add(iter.UnitData.id);
                unitLevels.Add(iter.CurrentLevel.ToString());
            }


            runData.difficulty = currentDifficulty.id;
            runData.techGained = techGainedDuringRun;
            runData.dnaGained = dnaGainedDuringRun;
            runData.creditsGained = creditsGainedDuringRun;
            runData.prestigeGained = prestigeGainedDuringRun;


            runData.heroUnitIDs = string.Join(",", unitIDs);
            runData.heroUnitLevels = string.Join(",", unitLevels);
        }

        private void RecordRunWin() {
            RunData runData = new RunData();
            AddRunData(runData);
            RunWin(runData);
        }

        /// <summary>
        /// enemySquad is dereferenced, so a null squad throws here.
        /// </summary>
        private void RecordRunLoss(Squad enemySquad) {
            RunLossData runLossData = new RunLossData();
            AddRunData(runLossData);

            runLossData.enemySquadID = enemySquad.SquadData.id;

            RunLoss(runLossData);
        }

        /// <summary>
        /// The killer squad is passed only when failed is true, and null is passed otherwise.
        /// </summary>
        public GameResults GenerateGameResults(bool victory = false, bool failed = false)
        {
            return new GameResults(this, victory, failed ? playerKillerSquad : null);
        }

        #endregion

    }
}
