/*
 * Converts between the runtime game state and the serialized fields of the save object, in both
 * directions. Load methods turn stored values back into runtime objects: reference keys go through
 * per-type stores such as adversaries and units, string lists become HashSets, parallel key and
 * value lists become dictionaries, and tick counts become TimeSpans. Save methods do the reverse.
 * Objects are reduced to their ids or to keys from the same stores, and sets and dictionaries are
 * copied into lists. The nested chatter save stores its two adversary links as strings and
 * resolves them through the owning save's adversaries store.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Adversary;
using Peltetix.SRRW.Engine.Camaraderie;
using static Peltetix.SRRW.Engine.Map;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Engine
{
    public partial class SRRWGameSave
    {
        #region Load
        #region Convenience
        /// <summary>
        /// Resolves the stored reference through the adversaries store.
        /// SaveCurrentGameDefeatedByAdversary writes the same field through that store, so the two
        /// calls round-trip.
        /// </summary>
        public Adversary.Adversary LoadCurrentGameDefeatedByAdversary()
        {
            return adversaries.Load(currentGameDefeatedByAdversary);
        }

        /// <summary>
        /// Builds a new HashSet from the stored list, so the caller can add or remove entries
        /// without changing the saved field. Repeated entries collapse: a stored list ["a","b","a"]
        /// gives the set {a, b}.
        /// </summary>
        public HashSet<string> LoadCurrentGameHeroDeaths()
        {
            return new HashSet<string>(currentGameHeroDeaths);
        }

        /// <summary>
        /// Same copy pattern as the hero deaths loader. The returned set is a fresh copy, and the
        /// saved list stays unchanged.
        /// </summary>
        public HashSet<string> LoadCurrentGameHeroRescues()
        {
            return new HashSet<string>(currentGameHeroRescues);
        }

        /// <summary>
        /// Returns a fresh set copied from the saved captures list. Duplicate ids in the list
        /// appear once in the result.
        /// </summary>
        public HashSet<string> LoadCurrentGameHeroCaptures()
        {
            return new HashSet<string>(currentGameHeroCaptures);
        }

        /// <summary>
        /// Copies the saved unlocks list into a new set. It mirrors SaveCurrentGameHeroUnlocks.
        /// </summary>
        public HashSet<string> LoadCurrentGameHeroUnlocks()
        {
            return new HashSet<string>(currentGameHeroUnlocks);
        }

        /// <summary>
        /// Reads the adversary written by SavePreviouslySpeakingAdversary, using the same
        /// adversaries store.
        /// </summary>
        public Adversary.Adversary LoadPreviouslySpeakingAdversary()
        {
            return adversaries.Load(previouslySpeakingAdversary);
        }

        /// <summary>
        /// Counterpart of SaveCurrentlySpeakingAdversary. It resolves the stored reference through
        /// the adversaries store.
        /// </summary>
        public Adversary.Adversary LoadCurrentlySpeakingAdversary()
        {
            return adversaries.Load(currentlySpeakingAdversary);
        }

        public SRRWGame.SquadLeaderMode LoadSquadLeaderMode()
        {
            return squadLeaderMode;
        }

        /// <summary>
        /// Resolves the saved squad leader through the units store that SaveSquadLeaderUnit used to
        /// write it.
        /// </summary>
        public Unit LoadSquadLeaderUnit()
        {
            return units.Load(squadLeaderUnit);
        }

        public string LoadSquadLeaderColorPaletteID()
        {
            return squadLeaderColorPaletteID;
        }

        public int LoadTechGainedDuringRun()
        {
            return techGainedDuringRun;
        }

        public int LoadDnaGainedDuringRun()
        {
            return dnaGainedDuringRun;
        }

        public int LoadCreditsGainedDuringRun()
        {
            return creditsGainedDuringRun;
        }

        public int LoadPrestigeGainedDuringRun()
        {
            return prestigeGainedDuringRun;
        }

        public bool LoadSuppressHierarchyDeaths()
        {
            return suppressHierarchyDeaths;
        }

        public bool LoadUsedRewind()
        {
            return usedRewind;
        }

        public int LoadEnemiesKilledDuringRun()
        {
            return enemiesKilledDuringRun;
        }

        public int LoadAdversariesKilledDuringRun()
        {
            return adversariesKilledDuringRun;
        }

        public int LoadBehemothsKilledDuringRun()
        {
            return behemothsKilledDuringRun;
        }

        public float LoadDamageDealtDuringRun()
        {
            return damageDealtDuringRun;
        }

        public float LoadDamageReceivedDuringRun()
        {
            return damageReceivedDuringRun;
        }

        public float LoadArmorDamageDealtDuringRun()
        {
            return armorDamageDealtDuringRun;
        }

        public float LoadTimeStaggeredDuringRun()
        {
            return timeStaggeredDuringRun;
        }

        public float LoadCriticalDamageDuringRun()
        {
            return criticalDamageDuringRun;
        }

        public int LoadBreaksDuringRun()
        {
            return breaksDuringRun;
        }

        /// <summary>
        /// Rebuilds the duration from the tick count written by SaveTotalRunTime. One tick is 100
        /// ns, so 600,000,000 stored ticks give a 60 second TimeSpan.
        /// </summary>
        public TimeSpan LoadTotalRunTime()
        {
            return new TimeSpan(totalRunTime);
        }

        /// <summary>
        /// Converts each saved carryover entry back with its own Load call and keeps the stored
        /// order. An empty stored list yields an empty result list.
        /// </summary>
        public List<MissionTrigger.CarryoverData> LoadCarryoverMissionTriggers()
        {
            List<MissionTrigger.CarryoverData> missionTriggers = new List<MissionTrigger.CarryoverData>();
            foreach (MissionTriggerSave.CarryoverDataSave carryoverDataSave in carryoverMissionTriggers)
            {
                missionTriggers.Add(carryoverDataSave.Load());
            }
            return missionTriggers;
        }

        /// <summary>
        /// Rebuilds the dictionary from the two parallel lists written by SaveUnitAffections,
        /// pairing index i of the keys with index i of the values. For example, keys [u1, u2] and
        /// values [3, 5] give {u1: 3, u2: 5}.
        /// </summary>
        public Dictionary<string, int> LoadUnitAffections()
        {
            Dictionary<string, int> unitAffections = new Dictionary<string, int>();

            // The loop count comes from the keys list only. The values list must therefore hold at
            // least as many entries, or the index lookup throws ArgumentOutOfRangeException.
            int count = unitAffectionKeys.Count;

            for (int i = 0; i < count; i++)
            {
                // Assigns through the indexer rather than calling Add. A key stored twice keeps
                // its later value instead of throwing.
                unitAffections[unitAffectionKeys[i]] = unitAffectionValues[i];
            }

            return unitAffections;
        }

        /// <summary>
        /// Same parallel-list rebuild as LoadUnitAffections, fed by SaveUnitMaxAffections. The keys
        /// list sets the count, and a repeated key keeps its last value.
        /// </summary>
        public Dictionary<string, int> LoadUnitMaxAffections()
        {
            Dictionary<string, int> unitMaxAffections = new Dictionary<string, int>();

            int count = unitMaxAffectionKeys.Count;

            for (int i = 0; i < count; i++)
            {
                unitMaxAffections[unitMaxAffectionKeys[i]] = unitMaxAffectionValues[i];
            }
            return unitMaxAffections;
        }

        /// <summary>
        /// Maps each stored base dialogue id back to its data object through the game and keeps the
        /// stored order. An id the game no longer knows is dropped, so the result can be shorter
        /// than the stored list.
        /// </summary>
        public List<BaseDialogueData> LoadCurrentBaseDialogues()
        {
            List<BaseDialogueData> currentBaseDialogues = new List<BaseDialogueData>();

            foreach (string currentBaseDialoguesLoad in this.currentBaseDialogues)
            {
                // The presence check guards GetBaseDialogueData, so unknown ids are skipped rather
                // than passed on.
                if (context.Game.HasBaseDialogueData(currentBaseDialoguesLoad))
                {
                    currentBaseDialogues.Add(context.Game.GetBaseDialogueData(currentBaseDialoguesLoad));
                }
            }

            return currentBaseDialogues;
        }

        /// <summary>
        /// Returns null both when no deltas were stored and when the stored collection is empty, so
        /// callers must check for null. Only a non-empty collection is resolved through the
        /// hierarchy's delta store.
        /// </summary>
        public GameElementCollection<AdversaryHierarchyDelta> LoadHierarchyEventAfterLoading()
        {
            if (hierarchyEventAfterLoading != null && hierarchyEventAfterLoading.Count > 0)
            {
                // The deltas are loaded through the adversaryHierarchy save object, the same store
                // that SaveHierarchyEventAfterLoading uses to write them.
                return adversaryHierarchy.AdversaryHierarchyDeltas.Load(hierarchyEventAfterLoading);
            }
            else
            {
                return null;
            }
        }
        #endregion

        public void SaveName(string name)
        {
            this.name = name;
        }

        public void SaveFilename(string filename)
        {
            this.filename = filename;
        }

        #region Legacy Update
        /// <summary>
        /// Each legacy setter in this region stores the given flag unchanged. No conversion or
        /// check is applied.
        /// </summary>
        public void SaveLegacyAdversaryAutoSquad(bool legacyAdversaryAutoSquad)
        {
            this.legacyAdversaryAutoSquad = legacyAdversaryAutoSquad;
        }

        public void SaveLegacyImpDungeonEntranceCrash(bool legacyImpDungeonEntranceCrash)
        {
            this.legacyImpDungeonEntranceCrash = legacyImpDungeonEntranceCrash;
        }

        public void SaveLegacyGameResultsUpdate(bool legacyGameResultsUpdate)
        {
            this.legacyGameResultsUpdate = legacyGameResultsUpdate;
        }

        public void SaveLegacyNewOverseerUpdate(bool legacyNewOverseerUpdate)
        {
            this.legacyNewOverseerUpdate = legacyNewOverseerUpdate;
        }

        public void SaveLegacyNewPlanetPrycon(bool legacyNewPlanetPrycon)
        {
            this.legacyNewPlanetPrycon = legacyNewPlanetPrycon;
        }

        public void SaveLegacyEmptyAdversarySquads(bool legacyEmptyAdversarySquads)
        {
            this.legacyEmptyAdversarySquads = legacyEmptyAdversarySquads;
        }
        #endregion

        /// <summary>
        /// Keeps only the tick count as a long. For example, one hour is stored as 36,000,000,000
        /// ticks.
        /// </summary>
        public void SaveTotalTimePlayed(TimeSpan totalTimePlayed)
        {
            this.totalTimePlayed = totalTimePlayed.Ticks;
        }

        public void SaveRebellionCount(int rebellionCount)
        {
            this.rebellionCount = rebellionCount;
        }

        /// <summary>
        /// Only the tick count of the DateTime is kept, so the argument's DateTimeKind is not part
        /// of the saved value.
        /// </summary>
        public void SaveLastTimePlayed(DateTime lastTimePlayed)
        {
            this.lastTimePlayed = lastTimePlayed.Ticks;
        }

        /// <summary>
        /// Passes the whole collection to the savedGameResults store and keeps what that store
        /// returns.
        /// </summary>
        public void SaveGameResults(GameElementCollection<GameResults> gameResults)
        {
            this.gameResults = savedGameResults.Save(gameResults);
        }

        /// <summary>
        /// Copies the set into a new list, so later changes to the caller's set do not reach the
        /// saved field. The list order follows HashSet enumeration order, which HashSet does not
        /// guarantee.
        /// </summary>
        public void SaveProcessedGameUpdates(HashSet<string> processedGameUpdates)
        {
            this.processedGameUpdates = new List<string>(processedGameUpdates);
        }

        /// <summary>
        /// Writes into the existing eventDirector save object rather than replacing the field. The
        /// same holds for the quest generator, camaraderie maneuver manager and hierarchy setters
        /// below.
        /// </summary>
        public void SaveEventDirector(EventDirector eventDirector)
        {
            this.eventDirector.Save(eventDirector);
        }

        public void SaveQuestGenerator(QuestGenerator questGenerator)
        {
            this.questGenerator.Save(questGenerator);
        }

        public void SaveCamaraderieManeuverManager(Camaraderie.CamaraderieManeuverManager camaraderieManeuverManager)
        {
            this.camaraderieManeuverManager.Save(camaraderieManeuverManager);
        }

        /// <summary>
        /// Stores a list copy of the set. Its order is whatever the set enumerates.
        /// </summary>
        public void SaveRevealedCamaraderieManeuvers(HashSet<string> revealedCamaraderieManeuvers)
        {
            this.revealedCamaraderieManeuvers = new List<string>(revealedCamaraderieManeuvers);
        }

        /// <summary>
        /// The hierarchy save object written here also owns the delta store used by the hierarchy
        /// event load and save methods.
        /// </summary>
        public void SaveAdversaryHierarchy(AdversaryHierarchy adversaryHierarchy)
        {
            this.adversaryHierarchy.Save(adversaryHierarchy);
        }

        /// <summary>
        /// List copy of the purchased set. Later edits to the caller's set are not reflected.
        /// </summary>
        public void SavePurchasedMetaUnlocks(HashSet<string> purchasedMetaUnlocks)
        {
            this.purchasedMetaUnlocks = new List<string>(purchasedMetaUnlocks);
        }

        public void SaveCompletedDifficulties(HashSet<string> completedDifficulties)
        {
            this.completedDifficulties = new List<string>(completedDifficulties);
        }

        public void SaveAcquiredMetaPoints(int acquiredMetaPoints)
        {
            this.acquiredMetaPoints = acquiredMetaPoints;
        }

        public void SaveLastAcquiredMetaPoints(int lastAcquiredMetaPoints)
        {
            this.lastAcquiredMetaPoints = lastAcquiredMetaPoints;
        }

        public void SavePurchasedHeroPerks(HashSet<string> purchasedHeroPerks)
        {
            this.purchasedHeroPerks = new List<string>(purchasedHeroPerks);
        }

        public void SaveCurrentEra(int currentEra)
        {
            this.currentEra = currentEra;
        }

        public void SaveOldBaseDialogues(HashSet<string> oldBaseDialogues)
        {
            this.oldBaseDialogues = new List<string>(oldBaseDialogues);
        }

        public void SaveTriggeredCamaraderieDialogues(HashSet<string> triggeredCamaraderieDialogues)
        {
            this.triggeredCamaraderieDialogues = new List<string>(triggeredCamaraderieDialogues);
        }

        /// <summary>
        /// Saves the collection through the adversaries store, the same store used for every single
        /// adversary reference in this class.
        /// </summary>
        public void SaveResurrectableAdversaries(GameElementCollection<Adversary.Adversary> resurrectableAdversaries)
        {
            this.resurrectableAdversaries = adversaries.Save(resurrectableAdversaries);
        }

        #region Previous Game Data
        /// <summary>
        /// Set-to-list copy like the other id sets. Duplicates cannot occur because the source is a
        /// set.
        /// </summary>
        public void SaveCapturedHeroIDs(HashSet<string> capturedHeroIDs)
        {
            this.capturedHeroIDs = new List<string>(capturedHeroIDs);
        }

        public void SaveLoadGameCrashed(bool loadGameCrashed)
        {
            this.loadGameCrashed = loadGameCrashed;
        }

        public void SavePreviousGameSuccess(bool previousGameSuccess)
        {
            this.previousGameSuccess = previousGameSuccess;
        }

        public void SavePreviousGameFail(bool previousGameFail)
        {
            this.previousGameFail = previousGameFail;
        }

        public void SavePreviousGameDefeatedByAdversary(Adversary.Adversary previousGameDefeatedByAdversary)
        {
            // Stores the previous game's defeating adversary through the adversaries store. No
            // load counterpart for this field is defined here.
            this.previousGameDefeatedByAdversary = adversaries.Save(previousGameDefeatedByAdversary);
        }

        /// <summary>
        /// The previous-game hero sets below are stored as list copies, in the same way as their
        /// current-game counterparts.
        /// </summary>
        public void SavePreviousGameHeroDeaths(HashSet<string> previousGameHeroDeaths)
        {
            this.previousGameHeroDeaths = new List<string>(previousGameHeroDeaths);
        }

        public void SavePreviousGameHeroRescues(HashSet<string> previousGameHeroRescues)
        {
            this.previousGameHeroRescues = new List<string>(previousGameHeroRescues);
        }

        public void SavePreviousGameHeroCaptures(HashSet<string> previousGameHeroCaptures)
        {
            this.previousGameHeroCaptures = new List<string>(previousGameHeroCaptures);
        }

        public void SavePreviousGameHeroUnlocks(HashSet<string> previousGameHeroUnlocks)
        {
            this.previousGameHeroUnlocks = new List<string>(previousGameHeroUnlocks);
        }
        #endregion

        public void SaveTutorialsSeen(HashSet<string> tutorialsSeen)
        {
            this.tutorialsSeen = new List<string>(tutorialsSeen);
        }

        /// <summary>
        /// Unlike the set-based setters, this takes a List, so the copy keeps the caller's order
        /// and any repeated entries.
        /// </summary>
        public void SavePendingTutorials(List<string> pendingTutorials)
        {
            this.pendingTutorials = new List<string>(pendingTutorials);
        }

        public void SaveOverlordIndex(int overlordIndex)
        {
            this.overlordIndex = overlordIndex;
        }

        public void SaveOverlordID(string overlordID)
        {
            this.overlordID = overlordID;
        }

        public void SaveShowOverlordBaseDialogue(bool showOverlordBaseDialogue)
        {
            this.showOverlordBaseDialogue = showOverlordBaseDialogue;
        }

        public void SaveStartWithOverlordMission(bool startWithOverlordMission)
        {
            this.startWithOverlordMission = startWithOverlordMission;
        }

        #region Transition Parameters
        public void SaveNextMissionID(string nextMissionID)
        {
            this.nextMissionID = nextMissionID;
        }

        public void SavePreviousSquadLeaderFirstName(string previousSquadLeaderFirstName)
        {
            this.previousSquadLeaderFirstName = previousSquadLeaderFirstName;
        }

        public void SavePreviousSquadLeaderLastName(string previousSquadLeaderLastName)
        {
            this.previousSquadLeaderLastName = previousSquadLeaderLastName;
        }

        public void SaveNewHeroUnlocks(HashSet<string> newHeroUnlocks)
        {
            this.newHeroUnlocks = new List<string>(newHeroUnlocks);
        }

        public void SaveHasPlayerSeenUnitRevival(bool hasPlayerSeenUnitRevival)
        {
            this.hasPlayerSeenUnitRevival = hasPlayerSeenUnitRevival;
        }

        public void SaveCompletedTutorial(bool completedTutorial)
        {
            this.completedTutorial = completedTutorial;
        }

        public void SavePostTutorialGameFailCount(int postTutorialGameFailCount)
        {
            this.postTutorialGameFailCount = postTutorialGameFailCount;
        }

        public void SaveShouldStartRebelBaseInCanteen(bool shouldStartRebelBaseInCanteen)
        {
            this.shouldStartRebelBaseInCanteen = shouldStartRebelBaseInCanteen;
        }

        /// <summary>
        /// Only the difficulty's id is stored. The argument must not be null, because id is read
        /// with no null check.
        /// </summary>
        public void SaveCurrentDifficulty(DifficultyData currentDifficulty)
        {
            this.currentDifficulty = currentDifficulty.id;
        }
        #endregion

        #region Unlockers
        /// <summary>
        /// Flattens the nested dictionary into one SavedUnlockState per UnlockType enum value, each
        /// holding parallel key and value lists. For example, with two types mapping to {a: true}
        /// and {}, it stores two entries, the second with empty lists.
        /// </summary>
        public void SaveUnlockStates(Dictionary<SRRWGame.UnlockType, Dictionary<string, bool>> unlockStates)
        {
            // Replaces the whole list, so no entry from an earlier save survives this call.
            this.unlockStates = new List<SavedUnlockState>();

            // Iterates the enum's values rather than the dictionary's keys. The dictionary must
            // therefore contain every UnlockType, or the lookup below throws KeyNotFoundException.
            foreach (SRRWGame.UnlockType unlockType in Enum.GetValues(typeof(SRRWGame.UnlockType)))
            {
                SavedUnlockState savedUnlockState = new SavedUnlockState()
                {
                    type = unlockType,
                    keys = new List<string>(),
                    values = new List<bool>()
                };
                
                // Adding each key and its value in the same pass keeps the two lists
                // index-aligned.
                foreach (KeyValuePair<string, bool> unlockState in unlockStates[unlockType])
                {
                    savedUnlockState.keys.Add(unlockState.Key);
                    savedUnlockState.values.Add(unlockState.Value);
                }

                this.unlockStates.Add(savedUnlockState);
            }
        }
        #endregion

        /// <summary>
        /// Stores each perk's key and only the id of its SquadPerkData. The data object itself is
        /// not kept.
        /// </summary>
        public void SaveActiveSquadPerks(Dictionary<string, SquadPerkData> activeSquadPerks)
        {
            // Both lists are recreated before filling, so entries from earlier saves are
            // discarded.
            activeSquadPerkKeys = new List<string>();
            activeSquadPerkValues = new List<string>();

            foreach (KeyValuePair<string, SquadPerkData> squadPerk in activeSquadPerks)
            {
                activeSquadPerkKeys.Add(squadPerk.Key);
                activeSquadPerkValues.Add(squadPerk.Value.id);
            }
        }

        /// <summary>
        /// Wraps each carryover entry in a CarryoverDataSave and keeps the list order. This is the
        /// same conversion SaveCarryoverMissionTriggers applies.
        /// </summary>
        public void SavePerpetualMissionTriggers(List<MissionTrigger.CarryoverData> perpetualMissionTriggers)
        {
            this.perpetualMissionTriggers = new List<MissionTriggerSave.CarryoverDataSave>();

            foreach (MissionTrigger.CarryoverData carryoverData in perpetualMissionTriggers)
            {
                this.perpetualMissionTriggers.Add(new MissionTriggerSave.CarryoverDataSave(carryoverData));
            }
        }

        /// <summary>
        /// Splits the dictionary into two index-aligned string lists, written in the same pass.
        /// </summary>
        public void SaveLastSelectedUnitsByClass(Dictionary<string, string> lastSelectedUnitsByClass)
        {
            lastSelectedUnitsByClassKeys = new List<string>();
            lastSelectedUnitsByClassValues = new List<string>();

            foreach (KeyValuePair<string, string> lastSelectedUnitByClass in lastSelectedUnitsByClass)
            {
                lastSelectedUnitsByClassKeys.Add(lastSelectedUnitByClass.Key);
                lastSelectedUnitsByClassValues.Add(lastSelectedUnitByClass.Value);
            }
        }

        /// <summary>
        /// Reduces each unlock data object to its id string. The list is rebuilt from scratch each
        /// call.
        /// </summary>
        public void SavePromotedMetaUnlockEquipment(HashSet<MetaPurchasedUnlockData> promotedMetaUnlockEquipment)
        {
            this.promotedMetaUnlockEquipment = new List<string>();

            foreach (MetaPurchasedUnlockData metaPurchasedUnlock in promotedMetaUnlockEquipment)
            {
                this.promotedMetaUnlockEquipment.Add(metaPurchasedUnlock.id);
            }
        }

        /// <summary>
        /// Mirror of the promoted equipment setter. It stores only the ids of the demoted unlock
        /// data.
        /// </summary>
        public void SaveDemotedMetaUnlockEquipment(HashSet<MetaPurchasedUnlockData> demotedMetaUnlockEquipment)
        {
            this.demotedMetaUnlockEquipment = new List<string>();

            foreach (MetaPurchasedUnlockData metaPurchasedUnlock in demotedMetaUnlockEquipment)
            {
                this.demotedMetaUnlockEquipment.Add(metaPurchasedUnlock.id);
            }
        }


        #region Meta Data
        /// <summary>
        /// Stores the single result through the same savedGameResults store used for the full
        /// results collection.
        /// </summary>
        public void SaveMostRecentGameResults(GameResults mostRecentGameResults)
        {
            this.mostRecentGameResults = savedGameResults.Save(mostRecentGameResults);
        }

        /// <summary>
        /// Stores the player squad through the squads store, which is also used for enemy squads
        /// and the killer squad.
        /// </summary>
        public void SavePlayerSquad(Squad squad)
        {
            playerSquad = squads.Save(squad);
        }
        #endregion

        #region Map Data
        /// <summary>
        /// One call writes two fields through out parameters: the map the task belongs to and the
        /// task itself. Both are always updated together.
        /// </summary>
        public void SaveCurrentPerformingTask(MapTask currentPerformingTask)
        {
            MapSave.MapTaskSave.Save(this, currentPerformingTask, out currentPerformingTaskMap, out this.currentPerformingTask);
        }

        public void SaveIsLoading(bool isLoading)
        {
            this.isLoading = isLoading;
        }

        public void SaveIsPlayerVisible(bool isPlayerVisible)
        {
            this.isPlayerVisible = isPlayerVisible;
        }

        public void SaveIsPrologue(bool isPrologue)
        {
            this.isPrologue = isPrologue;
        }

        /// <summary>
        /// Saves the collection through the maps store, which is also used for the single player
        /// map override.
        /// </summary>
        public void SaveActiveMaps(GameElementCollection<Map> activeMaps)
        {
            this.activeMaps = maps.Save(activeMaps);
        }

        public void SaveActiveMerchants(GameElementCollection<Merchant> activeMerchants)
        {
            this.activeMerchants = merchants.Save(activeMerchants);
        }

        public void SaveActiveEnemySquads(GameElementCollection<Squad> activeEnemySquads)
        {
            this.activeEnemySquads = squads.Save(activeEnemySquads);
        }
        #endregion

        #region Resources
        /// <summary>
        /// Writes into the existing playerResources save object. The same pattern applies to the
        /// initial resources and the inventory below.
        /// </summary>
        public void SavePlayerResources(ResourceCollection resourceCollection)
        {
            playerResources.Save(resourceCollection);
        }

        public void SaveInitialPlayerResources(ResourceCollection initialPlayerResources)
        {
            this.initialPlayerResources.Save(initialPlayerResources);
        }
        #endregion

        #region Inventory
        public void SavePlayerInventory(EquipmentInventory playerInventory)
        {
            this.playerInventory.Save(playerInventory);
        }
        #endregion

        #region Planet Sets
        /// <summary>
        /// Both the current and the root planet set go through the planetSets store.
        /// </summary>
        public void SaveCurrentPlanetSet(PlanetSet currentPlanetSet)
        {
            this.currentPlanetSet = planetSets.Save(currentPlanetSet);
        }

        public void SaveRootPlanetSet(PlanetSet rootPlanetSet)
        {
            this.rootPlanetSet = planetSets.Save(rootPlanetSet);
        }
        #endregion

        #region Missions
        /// <summary>
        /// The active and last missions share the missions store.
        /// </summary>
        public void SaveActiveMission(Mission mission)
        {
            activeMission = missions.Save(mission);
        }

        public void SaveLastMission(Mission lastMission)
        {
            this.lastMission = missions.Save(lastMission);
        }

        public void SaveMissionHoursElapsed(int missionHoursElapsed)
        {
            this.missionHoursElapsed = missionHoursElapsed;
        }
        #endregion

        #region Combats
        /// <summary>
        /// Stores the combat through the combats store and keeps the returned value as the active
        /// combat.
        /// </summary>
        public void SaveActiveCombat(Combat combat)
        {
            activeCombat = combats.Save(combat);
        }

        public void SaveMapTravelBlocked(bool mapTravelBlocked)
        {
            this.mapTravelBlocked = mapTravelBlocked;
        }
        #endregion

        #region In Game Data
        public void SaveCurrentLevel(string currentLevel)
        {
            this.currentLevel = currentLevel;
        }

        public void SaveCurrentGameProgress(int currentGameProgress)
        {
            this.currentGameProgress = currentGameProgress;
        }

        public void SaveCurrentCamaraderieGame(CamaraderieGame currentCamaraderieGame)
        {
            // Stores the camaraderie game through its own store, separate from the
            // camaraderieUnlocks store used by the next setter.
            this.currentCamaraderieGame = camaraderieGames.Save(currentCamaraderieGame);
        }

        public void SavePendingCamaraderieUnlocks(GameElementCollection<CamaraderieUnlock> pendingCamaraderieUnlocks)
        {
            this.pendingCamaraderieUnlocks = camaraderieUnlocks.Save(pendingCamaraderieUnlocks);
        }

        public void SaveInRebelBase(bool inRebelBase)
        {
            this.inRebelBase = inRebelBase;
        }

        /// <summary>
        /// A null mission is stored as null rather than throwing; otherwise only the mission's id
        /// is kept.
        /// </summary>
        public void SavePostRebelBaseMission(MissionData postRebelBaseMission)
        {
            this.postRebelBaseMission = postRebelBaseMission != null ? postRebelBaseMission.id : null;
        }
        

        public void SaveGameOver(bool gameOver)
        {
            this.gameOver = gameOver;
        }

        public void SaveIsCamaraderieGameAllowed(bool isCamaraderieGameAllowed)
        {
            this.isCamaraderieGameAllowed = isCamaraderieGameAllowed;
        }

        public void SaveIsMissionSuccessAllowed(bool isMissionSuccessAllowed)
        {
            this.isMissionSuccessAllowed = isMissionSuccessAllowed;
        }

        /// <summary>
        /// A null dialogue maps to null; otherwise only its id is kept.
        /// </summary>
        public void SaveAutoplayCanteenBaseDialogue(BaseDialogueData autoplayCanteenBaseDialogue)
        {
            this.autoplayCanteenBaseDialogue = autoplayCanteenBaseDialogue != null ? autoplayCanteenBaseDialogue.id : null;
        }

        /// <summary>
        /// Same null-to-null handling as the canteen autoplay dialogue.
        /// </summary>
        public void SaveAutoplayRebelBaseBaseDialogue(BaseDialogueData autoplayRebelBaseBaseDialogue)
        {
            this.autoplayRebelBaseBaseDialogue = autoplayRebelBaseBaseDialogue != null ? autoplayRebelBaseBaseDialogue.id : null;
        }

        /// <summary>
        /// Stores the current dialogue text through the dialogueTexts store.
        /// </summary>
        public void SaveCurrentDialogueText(DialogueText currentDialogueText)
        {
            this.currentDialogueText = dialogueTexts.Save(currentDialogueText);
        }

        /// <summary>
        /// The single override map goes through the same maps store as the active maps collection.
        /// </summary>
        public void SavePlayerMapOverride(Map playerMapOverride)
        {
            this.playerMapOverride = maps.Save(playerMapOverride);
        }

        /// <summary>
        /// The killer squad goes through the squads store shared with the player squad and active
        /// enemy squads.
        /// </summary>
        public void SavePlayerKillerSquad(Squad playerKillerSquad)
        {
            this.playerKillerSquad = squads.Save(playerKillerSquad);
        }

        #region Current Game Data
        /// <summary>
        /// Writes the field that LoadCurrentGameDefeatedByAdversary later resolves through the same
        /// store.
        /// </summary>
        public void SaveCurrentGameDefeatedByAdversary(Adversary.Adversary currentGameDefeatedByAdversary)
        {
            this.currentGameDefeatedByAdversary = adversaries.Save(currentGameDefeatedByAdversary);
        }

        /// <summary>
        /// Copies the set into a list. LoadCurrentGameHeroDeaths turns it back into a fresh set.
        /// </summary>
        public void SaveCurrentGameHeroDeaths(HashSet<string> currentGameHeroDeaths)
        {
            this.currentGameHeroDeaths = new List<string>(currentGameHeroDeaths);
        }

        public void SaveCurrentGameHeroRescues(HashSet<string> currentGameHeroRescues)
        {
            this.currentGameHeroRescues = new List<string>(currentGameHeroRescues);
        }

        public void SaveCurrentGameHeroCaptures(HashSet<string> currentGameHeroCaptures)
        {
            this.currentGameHeroCaptures = new List<string>(currentGameHeroCaptures);
        }

        public void SaveCurrentGameHeroUnlocks(HashSet<string> currentGameHeroUnlocks)
        {
            this.currentGameHeroUnlocks = new List<string>(currentGameHeroUnlocks);
        }

        /// <summary>
        /// Pairs with LoadPreviouslySpeakingAdversary through the adversaries store.
        /// </summary>
        public void SavePreviouslySpeakingAdversary(Adversary.Adversary previouslySpeakingAdversary)
        {
            this.previouslySpeakingAdversary = adversaries.Save(previouslySpeakingAdversary);
        }
        #endregion

        /// <summary>
        /// Writes the field read back by LoadCurrentlySpeakingAdversary.
        /// </summary>
        public void SaveCurrentlySpeakingAdversary(Adversary.Adversary currentlySpeakingAdversary)
        {
            this.currentlySpeakingAdversary = adversaries.Save(currentlySpeakingAdversary);
        }

        public void SaveSquadLeaderMode(SRRWGame.SquadLeaderMode squadLeaderMode)
        {
            this.squadLeaderMode = squadLeaderMode;
        }

        /// <summary>
        /// Stores the squad leader through the units store that LoadSquadLeaderUnit uses to resolve
        /// it.
        /// </summary>
        public void SaveSquadLeaderUnit(Unit squadLeaderUnit)
        {
            this.squadLeaderUnit = units.Save(squadLeaderUnit);
        }

        public void SaveSquadLeaderColorPaletteID(string squadLeaderColorPaletteID)
        {
            this.squadLeaderColorPaletteID = squadLeaderColorPaletteID;
        }

        public void SaveTechGainedDuringRun(int techGainedDuringRun)
        {
            this.techGainedDuringRun = techGainedDuringRun;
        }

        public void SaveDnaGainedDuringRun(int dnaGainedDuringRun)
        {
            this.dnaGainedDuringRun = dnaGainedDuringRun;
        }

        public void SaveCreditsGainedDuringRun(int creditsGainedDuringRun)
        {
            this.creditsGainedDuringRun = creditsGainedDuringRun;
        }

        public void SavePrestigeGainedDuringRun(int prestigeGainedDuringRun)
        {
            this.prestigeGainedDuringRun = prestigeGainedDuringRun;
        }

        public void SaveSuppressHierarchyDeaths(bool suppressHierarchyDeaths)
        {
            this.suppressHierarchyDeaths = suppressHierarchyDeaths;
        }

        public void SaveUsedRewind(bool usedRewind)
        {
            this.usedRewind = usedRewind;
        }

        public void SaveEnemiesKilledDuringRun(int enemiesKilledDuringRun)
        {
            this.enemiesKilledDuringRun = enemiesKilledDuringRun;
        }

        public void SaveAdversariesKilledDuringRun(int adversariesKilledDuringRun)
        {
            this.adversariesKilledDuringRun = adversariesKilledDuringRun;
        }

        public void SaveBehemothsKilledDuringRun(int behemothsKilledDuringRun)
        {
            this.behemothsKilledDuringRun = behemothsKilledDuringRun;
        }

        public void SaveDamageDealtDuringRun(float damageDealtDuringRun)
        {
            this.damageDealtDuringRun = damageDealtDuringRun;
        }

        public void SaveDamageReceivedDuringRun(float damageReceivedDuringRun)
        {
            this.damageReceivedDuringRun = damageReceivedDuringRun;
        }

        public void SaveArmorDamageDealtDuringRun(float armorDamageDealtDuringRun)
        {
            this.armorDamageDealtDuringRun = armorDamageDealtDuringRun;
        }

        public void SaveTimeStaggeredDuringRun(float timeStaggeredDuringRun)
        {
            this.timeStaggeredDuringRun = timeStaggeredDuringRun;
        }

        public void SaveCriticalDamageDuringRun(float criticalDamageDuringRun)
        {
            this.criticalDamageDuringRun = criticalDamageDuringRun;
        }

        public void SaveBreaksDuringRun(int breaksDuringRun)
        {
            this.breaksDuringRun = breaksDuringRun;
        }

        /// <summary>
        /// Stores the run duration as ticks. LoadTotalRunTime rebuilds a TimeSpan from the same
        /// number.
        /// </summary>
        public void SaveTotalRunTime(TimeSpan totalRunTime)
        {
            this.totalRunTime = totalRunTime.Ticks;
        }

        /// <summary>
        /// Replaces the stored list with one CarryoverDataSave per entry, in order.
        /// LoadCarryoverMissionTriggers reverses this conversion.
        /// </summary>
        public void SaveCarryoverMissionTriggers(List<MissionTrigger.CarryoverData> carryoverMissionTriggers)
        {
            this.carryoverMissionTriggers = new List<MissionTriggerSave.CarryoverDataSave>();

            foreach (MissionTrigger.CarryoverData carryoverData in carryoverMissionTriggers)
            {
                this.carryoverMissionTriggers.Add(new MissionTriggerSave.CarryoverDataSave(carryoverData));
            }
        }

        /// <summary>
        /// Writes the parallel lists that LoadUnitAffections pairs by index. Both are filled in one
        /// pass, so their lengths always match.
        /// </summary>
        public void SaveUnitAffections(Dictionary<string, int> unitAffections)
        {
            unitAffectionKeys = new List<string>();
            unitAffectionValues = new List<int>();
            foreach (KeyValuePair<string, int> unitAffection in unitAffections)
            {
                unitAffectionKeys.Add(unitAffection.Key);
                unitAffectionValues.Add(unitAffection.Value);
            }
        }

        /// <summary>
        /// Same split as SaveUnitAffections, feeding LoadUnitMaxAffections.
        /// </summary>
        public void SaveUnitMaxAffections(Dictionary<string, int> unitMaxAffections)
        {
            unitMaxAffectionKeys = new List<string>();
            unitMaxAffectionValues = new List<int>();
            foreach (KeyValuePair<string, int> unitMaxAffection in unitMaxAffections)
            {
                unitMaxAffectionKeys.Add(unitMaxAffection.Key);
                unitMaxAffectionValues.Add(unitMaxAffection.Value);
            }
        }

        /// <summary>
        /// Keeps only the dialogue ids. On load, ids the game no longer has data for are dropped.
        /// </summary>
        public void SaveCurrentBaseDialogues(List<BaseDialogueData> currentBaseDialogues)
        {
            this.currentBaseDialogues = new List<string>();

            foreach (BaseDialogueData currentBaseDialogue in currentBaseDialogues)
            {
                this.currentBaseDialogues.Add(currentBaseDialogue.id);
            }
        }

        public void SaveHierarchyEventAfterLoading(GameElementCollection<AdversaryHierarchyDelta> hierarchyEventAfterLoading)
        {
            // A null argument leaves the field untouched. Whatever was stored before remains and
            // is still returned by LoadHierarchyEventAfterLoading if it is non-empty.
            if (hierarchyEventAfterLoading != null)
            {
                this.hierarchyEventAfterLoading = adversaryHierarchy.AdversaryHierarchyDeltas.Save(hierarchyEventAfterLoading);
            }
        }
        #endregion
        #endregion

        #region SaveAdversaryChatter
        /// <summary>
        /// Serializable record of one adversary chatter line: who speaks, the phrase text, and the
        /// adversary being replied to. Both adversary links are stored as strings and resolved
        /// through the owning save's adversaries store on load.
        /// </summary>
        [Serializable]
        public class AdversaryChatterSave : GameElementSave
        {
            #region Serialized Fields
            /// <summary>
            /// Key of the speaking adversary, as returned by the adversaries store.
            /// </summary>
            [SerializeField] private string adversary;
            [SerializeField] private string phrase;
            /// <summary>
            /// Key of the adversary this line answers, written and read through the same store as
            /// the speaker.
            /// </summary>
            [SerializeField] private string replyTarget;
            #endregion

            /// <summary>
            /// The owning save passed here supplies the adversaries store used by every load and
            /// save method below. An instance must therefore be built with the save that holds
            /// those adversaries.
            /// </summary>
            public AdversaryChatterSave(SRRWGameSave save) : base(save) { }

            #region Load
            /// <summary>
            /// Resolves the stored speaker key through the owning save's adversaries store.
            /// </summary>
            public Adversary.Adversary LoadAdversary()
            {
                return save.adversaries.Load(adversary);
            }

            public string LoadPhrase()
            {
                return phrase;
            }

            /// <summary>
            /// Resolves the reply target key the same way as the speaker.
            /// </summary>
            public Adversary.Adversary LoadReplyTarget()
            {
                return save.adversaries.Load(replyTarget);
            }
            #endregion

            #region Save
            /// <summary>
            /// Stores the string key the adversaries store returns for this adversary.
            /// </summary>
            public void SaveAdversary(Adversary.Adversary adversary)
            {
                this.adversary = save.adversaries.Save(adversary);
            }

            public void SavePhrase(string phrase)
            {
                this.phrase = phrase;
            }

            /// <summary>
            /// Stores the reply target's key from the owning save's adversaries store. It pairs
            /// with LoadReplyTarget.
            /// </summary>
            public void SaveReplyTarget(Adversary.Adversary replyTarget)
            {
                this.replyTarget = save.adversaries.Save(replyTarget);
            }
            #endregion


        }
        #endregion
    }
}
