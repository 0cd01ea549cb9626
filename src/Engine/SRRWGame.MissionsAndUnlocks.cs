/*
 * Builds event stages, hero chatter and adversary chatter from the data tables in gameData, and
 * resolves localized strings, falling back to the raw id when a string entry is missing. It tracks
 * unlock state per UnlockType in unlockStates, gated by the current era index currentEra. It also
 * handles purchased meta unlocks (buying, and promoting or demoting equipment unlocks, which
 * rewrites equipmentRewardGenerationWeights) and meta progression tiers. Points are added by
 * GainMetaPoints but only take effect when UpdateLastAcquiredMetaPoints runs. That call processes
 * each tier crossed since lastAcquiredMetaPoints, and purchases go through the same
 * ProcessMetaUnlock path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using Peltetix.SRRW.Engine.Adversary;

using AdversaryData = Peltetix.SRRW.Data.AdversaryData;
using AdversaryRankData = Peltetix.SRRW.Data.AdversaryRankData;
using AdversaryChatterData = Peltetix.SRRW.Data.AdversaryChatterData;
using EquipmentData = Peltetix.SRRW.Data.EquipmentData;
using EraData = Peltetix.SRRW.Data.EraData;
using EventOptionData = Peltetix.SRRW.Data.EventOptionData;
using EventStageData = Peltetix.SRRW.Data.EventStageData;
using GameRulesData = Peltetix.SRRW.Data.GameRulesData;
using HeroChatterData = Peltetix.SRRW.Data.HeroChatterData;
using MerchantData = Peltetix.SRRW.Data.MerchantData;
using PlanetData = Peltetix.SRRW.Data.PlanetData;
using PlanetSetData = Peltetix.SRRW.Data.PlanetSetData;
using SquadData = Peltetix.SRRW.Data.SquadData;
using MetaProgressionUnlockData = Peltetix.SRRW.Data.MetaProgressionUnlockData;
using MetaUnlockData = Peltetix.SRRW.Data.MetaUnlockData;
using MissionData = Peltetix.SRRW.Data.MissionData;
using MissionObjectiveData = Peltetix.SRRW.Data.MissionObjectiveData;
using MissionTriggerData = Peltetix.SRRW.Data.MissionTriggerData;
using MissionLogicData = Peltetix.SRRW.Data.MissionLogicData;
using TargetingLogicData = Peltetix.SRRW.Data.TargetingLogicData;
using MapSquadBehaviourData = Peltetix.SRRW.Data.MapSquadBehaviourData;
using MetaPurchasedUnlockData = Peltetix.SRRW.Data.MetaPurchasedUnlockData;
using ResourceTypeData = Peltetix.SRRW.Data.ResourceTypeData;
using UnitData = Peltetix.SRRW.Data.UnitData;
using AnalyticsManager = Peltetix.SRRW.Data.AnalyticsManager;

namespace Peltetix.SRRW.Engine {
    public partial class SRRWGame : IGameContext {
        //
        // event functions
        //
        public EventStage GenerateEvent(string eventID, EventStage.EventPriority priority, Map.MapTask mapTask = null, ITargetingLogicSource source = null, Combat.CombatUnit combatUnit = null, Squad leftSquad = null, Squad rightSquad = null, Adversary.Adversary leftAdversary = null, Adversary.Adversary rightAdversary = null, Unit[] leftCutsceneUnits = null, Unit[] rightCutsceneUnits = null) {
            // An empty or unknown id yields null rather than an exception, so callers must check
            // the result.
            if(string.IsNullOrEmpty(eventID) || !gameData.EventStageData.ContainsKey(eventID)) {
                return null;
            }
            EventStageData rawEventStageData = gameData.EventStageData[eventID];
            // A stage with no option entry still gets built, with an empty option dictionary.
            Dictionary<string, EventOptionData> rawEventOptionDatas = (gameData.EventOptionData.ContainsKey(eventID) ? gameData.EventOptionData[eventID] : new Dictionary<string, EventOptionData>());
            return new EventStage(eventDirector, rawEventStageData, rawEventOptionDatas, priority, mapTask, source, combatUnit, leftSquad, rightSquad, leftAdversary, rightAdversary, leftCutsceneUnits, rightCutsceneUnits);
        }

        /// <summary>
        /// Collects the group's stages and drops a badge-requiring stage when badgePredicate yields
        /// no adversary for its badges. If any badge stage qualifies, every badge-free stage is
        /// removed, so badge events win. Example: A has no badges, B's predicate yields one
        /// adversary, and C's yields none. C is skipped, A is then removed, and B is the only
        /// candidate.
        /// </summary>
        public EventStage GenerateEventFromGroup(string groupID, EventStage.EventPriority priority, Func<string[], IEnumerable<Adversary.Adversary>> badgePredicate) {
            var possibleDatas = new List<EventStageData>();
            var groupHasRequiredBadges = false;

            foreach(var data in gameData.EventStageData.Values) {
                if(data.eventGroup != groupID) { continue; }

                if(data.requiresRecentBadges.Length > 0) {
                    var groupsHasRequiredBadge = false;

                    // Only whether the sequence has at least one element matters, so the loop
                    // stops at the first item without enumerating the rest.
                    IEnumerable<Adversary.Adversary> badges = badgePredicate.Invoke(data.requiresRecentBadges);
                    foreach(var _ in badges) {
                        groupsHasRequiredBadge = true;
                        break;
                    }

                    if(!groupsHasRequiredBadge) { continue; }

                    groupHasRequiredBadges = true;
                }

                possibleDatas.Add(data);
            }

            // This runs after the whole group is scanned, because a badge stage found late must
            // still evict badge-free stages added earlier.
            if(groupHasRequiredBadges) {
                possibleDatas.RemoveAll((data) => data.requiresRecentBadges.Length == 0);
            }

            if(possibleDatas.Count == 0) {
                return null;
            }

            var rawEventStageData = possibleDatas.RandomElement();
            var rawEventOptionDatas = gameData.EventOptionData.ContainsKey(rawEventStageData.id) ? gameData.EventOptionData[rawEventStageData.id] : new Dictionary<string, EventOptionData>();

            if(rawEventStageData.requiresRecentBadges.Length > 0) {
                // The predicate is invoked a second time, here to collect the candidates the
                // featured adversary is drawn from.
                var possibleBadges = new List<Adversary.Adversary>(badgePredicate.Invoke(rawEventStageData.requiresRecentBadges));
                var chosenBadge = possibleBadges.RandomElement();

                // The chosen adversary becomes the left adversary. Its current squad's adversary
                // unit fills index 4 of a six-slot left cutscene array, and every other slot is
                // null.
                return new EventStage(eventDirector, rawEventStageData, rawEventOptionDatas, priority, null, null, null, null, null, chosenBadge, null, new Unit[] { null, null, null, null, chosenBadge.GetCurrentSquad(false).AdversaryUnit, null }, null);
            } else {
                return new EventStage(eventDirector, rawEventStageData, rawEventOptionDatas, priority, null, null, null, null, null, null, null, null, null);
            }
        }

        /// <summary>
        /// Every pairing of an available player unit with a chatter entry gets a weight. The weight
        /// is the sum of the entry's personality tag weights whose tags the unit has. Pairs scoring
        /// above zero become candidates, so one phrase can appear several times with different
        /// speakers.
        /// </summary>
        public HeroChatter GenerateHeroChatter(string chatterID, EventStage.EventPriority eventPriority) {
            List<HeroChatterData> chatterDataList = GetHeroChatterData(chatterID);
            if(chatterDataList != null) {
                List<HeroChatterData> possibleChatterData = new List<HeroChatterData>();
                List<Unit> possibleChatterSpeakers = new List<Unit>();
                List<int> chatterWeights = new List<int>();
                int totalWeight = 0;

                IEnumerable<Unit> playerUnits = PlayerSquad.GetAvailableUnits();
                foreach(var unit in playerUnits) {
                    for(int i = 0, length = chatterDataList.Count; i < length; i++) {
                        int chatterWeight = 0;
                        foreach(var personalityTagPair in chatterDataList[i].PersonalityTagWeights) {
                            if(unit.PersonalityTags.Contains(personalityTagPair.Key)) {
                                chatterWeight += personalityTagPair.Value;
                            }
                        }
                        if(chatterWeight <= 0) { continue; }

                        possibleChatterData.Add(chatterDataList[i]);
                        possibleChatterSpeakers.Add(unit);
                        chatterWeights.Add(chatterWeight);
                        totalWeight += chatterWeight;
                    }
                }

                if(possibleChatterData.Count > 0) {
                    // The roll's upper bound is at least 100, so low total weight often produces
                    // no line. Example: weights 20 and 10 give a roll in 0..99. A roll of 0–19
                    // picks the first, 20–29 picks the second, and 30–99 falls through to null.
                    var randomChance = UnityEngine.Random.Range(0, Mathf.Max(totalWeight, 100));
                    for(int i = 0, length = possibleChatterData.Count; i < length; i++) {
                        // Walks cumulative weights: a roll below the current weight selects it,
                        // otherwise that weight is subtracted and the scan moves on.
                        if(randomChance < chatterWeights[i]) {
                            return new HeroChatter(possibleChatterSpeakers[i], possibleChatterData[i].phrase, possibleChatterData[i].emotion, eventPriority);
                        } else {
                            randomChance -= chatterWeights[i];
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Adversary chatter is weighted like hero chatter but against the adversary's own
        /// personality tags. It also zeroes any entry whose required squad behaviour doesn't match
        /// currentSquadBehaviour.
        /// </summary>
        public AdversaryChatter GenerateChatter(Adversary.Adversary adversary, MapSquadBehaviourData currentSquadBehaviour, string chatterID) {
            var rawRankData = adversary.Rank as AdversaryHierarchyRank;
            // A rank flagged to mute all chatter suppresses speech before any data lookup.
            if(rawRankData.AdversaryRankData.muteAllChatter) { return null; }

            List<AdversaryChatterData> chatterDataList = GetAdversaryChatterData(chatterID);
            if(chatterDataList != null) {
                // The lookup result is copied, because entries are removed from this list below.
                List<AdversaryChatterData> possibleChatterData = new List<AdversaryChatterData>(chatterDataList);
                List<int> chatterWeights = new List<int>();
                int totalWeight = 0;

                for(int i = 0, length = possibleChatterData.Count; i < length; i++) {
                    int chatterWeight = 0;
                    foreach(var personalityTagPair in possibleChatterData[i].PersonalityTagWeights) {
                        if(adversary.PersonalityTags.Contains(personalityTagPair.Key)) {
                            chatterWeight += personalityTagPair.Value;
                        }
                    }

                    // A behaviour mismatch overrides any tag weight, so such entries are always
                    // discarded.
                    if(!possibleChatterData[i].IsRequiredSquadBehaviour(currentSquadBehaviour)) {
                        chatterWeight = 0;
                    }
                    if(chatterWeight > 0) {
                        chatterWeights.Add(chatterWeight);
                        totalWeight += chatterWeight;
                    } else {
                        // Zero-weight entries are removed in place, and i and length both step
                        // back so the next element isn't skipped. This keeps chatterWeights
                        // index-aligned with possibleChatterData.
                        possibleChatterData.RemoveAt(i);
                        i--;
                        length--;
                    }
                }

                if(possibleChatterData.Count > 0) {
                    // Same roll as hero chatter: a total below 100 leaves a chance of returning
                    // null.
                    var randomChance = UnityEngine.Random.Range(0, Mathf.Max(totalWeight, 100));
                    for(int i = 0, length = possibleChatterData.Count; i < length; i++) {
                        if(randomChance < chatterWeights[i]) {

                            // The chatter is built with the speaker recorded before this line,
                            // before the tracking fields change.
                            var adversaryChatter = new AdversaryChatter(adversary, possibleChatterData[i].phrase, previouslySpeakingAdversary);
                            // The previous speaker shifts only when a different adversary talks,
                            // so repeated lines from one adversary keep the earlier speaker as the
                            // previous one.
                            if(currentlySpeakingAdversary != adversary) {
                                previouslySpeakingAdversary = currentlySpeakingAdversary;
                                currentlySpeakingAdversary = adversary;
                            }

                            return adversaryChatter;
                        } else {
                            randomChance -= chatterWeights[i];
                        }
                    }
                }
            }

            return null;
        }

        public string GetEventString(string id) {
            // A missing string shows the id itself instead of failing.
            if(!gameData.EventStringData.ContainsKey(id)) { return id; }

            return gameData.EventStringData[id].GetLocalizedString();
        }

        //
        // planet set functions
        //
        public PlanetSetData GetPlanetSetData(string planetSetID) {
            if(!gameData.PlanetSetData.ContainsKey(planetSetID)) { return null; }

            return gameData.PlanetSetData[planetSetID];
        }

        //
        // planet functions
        //
        public PlanetData GetPlanetData(string planetID) {
            if(!gameData.PlanetData.ContainsKey(planetID)) { return null; }

            return gameData.PlanetData[planetID];
        }

        /// <summary>
        /// The era gate is checked first and overrides any stored state, so an unlocked planet
        /// still reads as locked in an era its data doesn't list. An explicit unlock or relock
        /// comes next, and the data's startsUnlocked default is used last.
        /// </summary>
        public bool IsPlanetUnlocked(string planetID) {
            var rawPlanetData = GetPlanetData(planetID);
            if(!IsRequiredEra(rawPlanetData.requiredEras)) {
                return false;
            } else if(unlockStates[UnlockType.Planets].ContainsKey(planetID)) {
                return unlockStates[UnlockType.Planets][planetID];
            } else {
                return rawPlanetData.startsUnlocked;
            }
        }

        //
        // mission functions
        //
        public bool HasMissionData(string missionID) {
            return gameData.MissionData.ContainsKey(missionID);
        }

        public MissionData GetMissionData(string missionID) {
            if(string.IsNullOrEmpty(missionID) || !gameData.MissionData.ContainsKey(missionID)) { return null; }

            return gameData.MissionData[missionID];
        }

        public bool IsMissionUnlocked(string missionID) {
            var rawMissionData = GetMissionData(missionID);
            // Same era-first precedence as planets: era gate, then stored state, then the
            // startsUnlocked default.
            if(!IsRequiredEra(rawMissionData.requiredEras)) {
                return false;
            } else if(unlockStates[UnlockType.Missions].ContainsKey(missionID)) {
                return unlockStates[UnlockType.Missions][missionID];
            } else {
                return rawMissionData.startsUnlocked;
            }
        }

        /// <summary>
        /// The grouping is built lazily on first call and cached in missionsByDifficulty, so later
        /// changes to gameData.MissionData are not reflected.
        /// </summary>
        public Dictionary<Mission.Difficulty, List<MissionData>> GetMissionsByDifficulty() {
            if(missionsByDifficulty == null) {
                missionsByDifficulty = new Dictionary<Mission.Difficulty, List<MissionData>>();
                // All four buckets are seeded, so each difficulty has a list even when empty.
                // Every mission's Difficulty must be one of these keys.
                missionsByDifficulty[Mission.Difficulty.None] = new List<MissionData>();
                missionsByDifficulty[Mission.Difficulty.Easy] = new List<MissionData>();
                missionsByDifficulty[Mission.Difficulty.Medium] = new List<MissionData>();
                missionsByDifficulty[Mission.Difficulty.Hard] = new List<MissionData>();

                var allMissionData = gameData.MissionData;
                foreach(var data in allMissionData) {
                    missionsByDifficulty[data.Value.Difficulty].Add(data.Value);
                }
            }

            return missionsByDifficulty;
        }

        //
        // mission objective functions
        //
        public bool HasMissionObjective(string missionObjectiveID) {
            return gameData.MissionObjectiveData.ContainsKey(missionObjectiveID);
        }

        public MissionObjectiveData GetMissionObjectiveData(string missionObjectiveID) {
            if(string.IsNullOrEmpty(missionObjectiveID) || !gameData.MissionObjectiveData.ContainsKey(missionObjectiveID)) { return null; }

            return gameData.MissionObjectiveData[missionObjectiveID];
        }

        //
        // mission trigger functions
        //
        public bool HasMissionTrigger(string missionTriggerID) {
            return gameData.MissionTriggerData.ContainsKey(missionTriggerID);
        }

        public MissionTriggerData GetMissionTriggerData(string missionTriggerID) {
            if(!gameData.MissionTriggerData.ContainsKey(missionTriggerID)) { return null; }

            return gameData.MissionTriggerData[missionTriggerID];
        }

        //
        // mission logic functions
        //
        public bool HasMissionLogic(string missionLogicID) {
            return !string.IsNullOrEmpty(missionLogicID) && gameData.MissionLogicData.ContainsKey(missionLogicID);
        }

        public MissionLogicData GetMissionLogicData(string missionLogicID) {
            if(string.IsNullOrEmpty(missionLogicID) || !gameData.MissionLogicData.ContainsKey(missionLogicID)) { return null; }

            return gameData.MissionLogicData[missionLogicID];
        }

        /// <summary>
        /// Each call builds a new MissionLogic instance. The priority defaults to MissionTrigger
        /// unless the caller overrides it.
        /// </summary>
        public MissionLogic GenerateMissionLogic(string missionLogicID, ITargetingLogicSource source, Map.MapTask targetTask = null, Squad targetSquad = null, bool suppressAdversaryChatter = false, EventStage.EventPriority eventPriority = EventStage.EventPriority.MissionTrigger) {
            if(string.IsNullOrEmpty(missionLogicID) || !gameData.MissionLogicData.ContainsKey(missionLogicID)) { return null; }

            return new MissionLogic(this, gameData.MissionLogicData[missionLogicID], source, targetTask, targetSquad, suppressAdversaryChatter, eventPriority);
        }

        public string GetMissionString(string id) {
            if(!gameData.MissionStringData.ContainsKey(id)) { return id; }

            return gameData.MissionStringData[id].GetLocalizedString();
        }

        public void AbandonCurrentMission() {
            // Resources are restored before OnMissionAbandoned runs, so anything it triggers sees
            // the reset values.
            ResetResourcesForAbandonedMission();
            OnMissionAbandoned();
        }

        private void ResetResourcesForAbandonedMission() {
            // reset mission resources
            playerResources.ResetResourcesForAbandonedMission(this, initialPlayerResources);

            // reset meta resource if enabled
            if(MetaProgressionUnlockResourceType.ResourceTypeData.resetOnAbandonMission) {
                // Meta points are restored to the initial amount of the meta progression resource
                // only when that resource type's data asks for a reset on abandon.
                acquiredMetaPoints = initialPlayerResources[MetaProgressionUnlockResourceType];
            }
        }

        //
        // targetingLogic functions
        //
        public bool HasTargetingLogicData(string targetingLogicID) {
            return !string.IsNullOrEmpty(targetingLogicID) && gameData.TargetingLogicData.ContainsKey(targetingLogicID);
        }

        public TargetingLogicData GetTargetingLogicData(string targetingLogicID) {
            if(string.IsNullOrEmpty(targetingLogicID) || !gameData.TargetingLogicData.ContainsKey(targetingLogicID)) { return null; }

            return gameData.TargetingLogicData[targetingLogicID];
        }

        //
        // UI functions
        //
        public string GetUIString(string id) {
            if(!gameData.UIStringData.ContainsKey(id)) { return id; }

            return gameData.UIStringData[id].GetLocalizedString();
        }

        //
        // merchant functions
        //
        public bool HasMerchant(string merchantID) {
            // Reports true for a merchant already active or one merely defined in data.
            // GetMerchantData only covers the latter.
            return !string.IsNullOrEmpty(merchantID) && (activeMerchants.Has(merchantID) || gameData.MerchantData.ContainsKey(merchantID));
        }

        public MerchantData GetMerchantData(string merchantID) {
            // Indexes the table directly, so an unknown id throws instead of returning null.
            return gameData.MerchantData[merchantID];
        }

        /// <summary>
        /// At most one active merchant exists per id. A second call returns the already active one
        /// instead of building a new merchant.
        /// </summary>
        public Merchant GenerateMerchant(string merchantID) {
            if(!activeMerchants.Has(merchantID)) {
                if(!gameData.MerchantData.ContainsKey(merchantID)) { return null; }

                var rawMerchantData = gameData.MerchantData[merchantID];
                var merchant = new Merchant(this, rawMerchantData);
                // The merchant is initialized before it is registered and announced, so
                // OnMerchantAdded sees it ready.
                merchant.Initialize();

                activeMerchants.Add(merchant);
                OnMerchantAdded(merchant);
            }

            return activeMerchants[merchantID];
        }

        public void RemoveMerchant(Merchant merchant) {
            activeMerchants.Remove(merchant);
            OnMerchantRemoved(merchant);
        }

        //
        // era functions
        //
        public EraData GetCurrentEra() {
            var allEras = gameData.EraData;
            // currentEra is an index into the era list, not an id.
            return allEras[currentEra];
        }

        public List<EraData> GetAllEras() {
            return gameData.EraData;
        }

        public void GoToNextEra() {
            // Advancing past the last era keeps the index there. Example: with three eras and
            // currentEra 2, Clamp(3, 0, 2) stays 2.
            currentEra = Mathf.Clamp(currentEra + 1, 0, GetAllEras().Count - 1);
        }

        /// <summary>
        /// Returns true when era1 is the same as or earlier than era2 in list order. An era not in
        /// the list gets IndexOf -1 and so counts as earlier than every listed era.
        /// </summary>
        public bool AreErasInOrder(EraData era1, EraData era2) {
            if(era1 == null || era2 == null) { return false; }

            var allEras = GetAllEras();
            int index1 = allEras.IndexOf(era1);
            int index2 = allEras.IndexOf(era2);

            return index1.CompareTo(index2) <= 0;
        }

        private bool IsRequiredEra(string[] requiredEras) {
            // An empty requirement list means the data is valid in every era.
            if(requiredEras.Length == 0) { return true; }

            return Array.Exists(requiredEras, e => e == GetCurrentEra().id);
        }

        public string GetEraString(string id) {
            if(!gameData.EraStringData.ContainsKey(id)) { return id; }

            return gameData.EraStringData[id].GetLocalizedString();
        }

        //
        // unlock functions
        //
        public void TriggerUnlocks(UnlockType unlockType, IEnumerable<string> unlockIDs, IEnumerable<string> relockIDs, Action<string> unlockCallback = null) {
            if(unlockIDs != null) {
                foreach(var id in unlockIDs) {
                    // unlockStates must already hold a dictionary for unlockType, or this indexer
                    // throws.
                    unlockStates[unlockType][id] = true;

                    unlockCallback?.Invoke(id);
                }
            }

            if(relockIDs != null) {
                foreach(var id in relockIDs) {
                    unlockStates[unlockType][id] = false;
                }
            }
        }

        public IEnumerable<MetaPurchasedUnlockData> GetAllMetaPurchasedUnlocks() {
            foreach(var data in gameData.MetaPurchasedUnlockData) {
                yield return data.Value;
            }
        }

        public MetaPurchasedUnlockData GetMetaPurchasedUnlock(string id) {
            if(gameData.MetaPurchasedUnlockData.ContainsKey(id)) {
                return gameData.MetaPurchasedUnlockData[id];
            } else {
                return null;
            }
        }

        /// <summary>
        /// With doIgnoreTypesToCheck, typesToCheck acts as an exclusion list: an unlock whose type
        /// contains any listed substring is skipped. Without it, typesToCheck acts as an inclusion
        /// list: an unlock must contain every listed substring. An empty entry skips every unlock
        /// in both modes, and no entries filters nothing.
        /// </summary>
        public bool CanAMetaPurchaseUnlockBePurchased(bool doIgnoreTypesToCheck, params string[] typesToCheck) {
            foreach(var unlock in GetAllMetaPurchasedUnlocks()) {
                bool ignoreUnlock = false;

                if(doIgnoreTypesToCheck) {
                    foreach(var typeToCheck in typesToCheck) {
                        // Matching is a case-folded substring test. Example: "equip" matches a
                        // type "EquipmentUnlock".
                        if(string.IsNullOrEmpty(typeToCheck) || unlock.type.ToLower().Contains(typeToCheck.ToLower())) {
                            ignoreUnlock = true;
                            break;
                        }
                    }
                } else {
                    foreach(var typeToCheck in typesToCheck) {
                        if(string.IsNullOrEmpty(typeToCheck) || !unlock.type.ToLower().Contains(typeToCheck.ToLower())) {
                            ignoreUnlock = true;
                            break;
                        }
                    }
                }

                if(ignoreUnlock) { continue; }

                // Returns true on the first unlock that is available in this era, not yet bought,
                // and affordable with current player resources.
                if(IsMetaUnlockUnlocked(unlock.id) && !HasPurchasedMetaUnlock(unlock) && PlayerResources >= GetMetaUnlockCost(unlock)) {
                    return true;
                }
            }

            return false;
        }

        public IEnumerable<MetaProgressionUnlockData> GetAllMetaProgressionUnlocks() {
            foreach(var data in gameData.MetaProgressionUnlockData) {
                yield return data.Value;
            }
        }

        /// <summary>
        /// Same era, stored-state and default precedence as planets and missions, keyed under
        /// MetaPurchasedUnlocks.
        /// </summary>
        public bool IsMetaUnlockUnlocked(string metaUnlockID) {
            var unlockData = GetMetaUnlockData(metaUnlockID);
            if(!IsRequiredEra(unlockData.requiredEras)) {
                return false;
            } else if(unlockStates[UnlockType.MetaPurchasedUnlocks].ContainsKey(metaUnlockID)) {
                return unlockStates[UnlockType.MetaPurchasedUnlocks][metaUnlockID];
            } else {
                return unlockData.startsUnlocked;
            }
        }

        public MetaPurchasedUnlockData GetMetaUnlockData(string metaUnlockID) {
            if(!gameData.MetaPurchasedUnlockData.ContainsKey(metaUnlockID)) { return null; }

            return gameData.MetaPurchasedUnlockData[metaUnlockID];
        }

        /// <summary>
        /// Scans only eras after the current one, in list order, and returns the first that the
        /// unlock requires. It returns null when no later era qualifies, including when the unlock
        /// lists no required eras.
        /// </summary>
        public EraData GetNextEraMetaUnlockIsAvailable(MetaPurchasedUnlockData metaUnlock) {
            if(metaUnlock == null) { return null; }

            var allEras = GetAllEras();
            int currentEraIndex = allEras.IndexOf(GetCurrentEra());
            for(int i = currentEraIndex + 1, length = allEras.Count; i < length; i++) {
                var laterEra = allEras[i];
                if(metaUnlock.RequiredErasHashSet.Contains(laterEra.id)) {
                    return laterEra;
                }
            }

            return null;
        }

        public string GetMetaUnlockString(string id) {
            if(!gameData.MetaUnlockStringData.ContainsKey(id)) { return id; }

            return gameData.MetaUnlockStringData[id].GetLocalizedString();
        }

        public ResourceType GetMetaUnlockResource(MetaPurchasedUnlockData metaUnlock) {
            return GetResourceType(metaUnlock.resourceType);
        }

        public ResourceCollection GetMetaUnlockCost(MetaPurchasedUnlockData metaUnlock) {
            // The cost is a single-entry collection built from the unlock's resource type id and
            // its cost rendered as a string.
            return new ResourceCollection(this, new string[] { metaUnlock.resourceType, metaUnlock.resourceCost.ToString() });
        }

        public bool HasPurchasedMetaUnlock(MetaPurchasedUnlockData metaUnlock) {
            return purchasedMetaUnlocks.Contains(metaUnlock.id);
        }

        //
        // meta unlock progression functions
        //
        public bool HasGainedMetaProgression(MetaProgressionUnlockData metaProgression) {
            // Reached once accumulated points meet the tier's requirement exactly or exceed it.
            return acquiredMetaPoints >= metaProgression.requiredPoints;
        }

        /// <summary>
        /// The tier number is the 1-based position in the order GetAllMetaProgressionUnlocks yields
        /// entries, and -1 when the entry is not among them. Matching is by reference.
        /// </summary>
        public int GetMetaProgressionTierNumber(MetaProgressionUnlockData metaProgression) {
            var metaProgressions = GetAllMetaProgressionUnlocks();
            int tier = 0;
            foreach(var rawMetaProgression in metaProgressions) {
                if(rawMetaProgression == metaProgression) {
                    return tier + 1;
                }
                tier++;
            }
            return -1;
        }

        /// <summary>
        /// Returns the first tier whose requirement is still above the given points. Example: with
        /// thresholds 10, 25 and 50 and 25 points, the 50 tier is returned, because 25 is not below
        /// 25. Null means every tier is reached.
        /// </summary>
        public MetaProgressionUnlockData GetMetaProgressionTarget(int currentMetaProgressionPoints) {
            var metaProgressions = GetAllMetaProgressionUnlocks();
            foreach(var metaProgression in metaProgressions) {
                if(currentMetaProgressionPoints < metaProgression.requiredPoints) { return metaProgression; }
            }
            return null;
        }

        /// <summary>
        /// Gives the previous tier's requirement, or 0 for the first tier. Example: thresholds 10,
        /// 25 and 50 give 25 for the 50 tier. Paired with the tier's own requirement, this forms
        /// its point range.
        /// </summary>
        public int GetMetaProgressionMinPointValue(MetaProgressionUnlockData metaProgression) {
            MetaProgressionUnlockData previousProgressionData = null;
            var metaProgressions = GetAllMetaProgressionUnlocks();
            foreach(var rawMetaProgression in metaProgressions) {
                if(rawMetaProgression == metaProgression) {
                    return previousProgressionData != null ? previousProgressionData.requiredPoints : 0;
                }
                previousProgressionData = rawMetaProgression;
            }

            return 0;
        }

        //
        // meta purchased unlock functions
        //
        public bool PurchaseMetaUnlock(MetaPurchasedUnlockData metaUnlock) {
            // Already-owned or unaffordable unlocks return false and change nothing.
            if(!purchasedMetaUnlocks.Contains(metaUnlock.id)) {
                var resourceCost = GetMetaUnlockCost(metaUnlock);
                if(playerResources >= resourceCost) {
                    // The cost is deducted by applying its negation. The id is recorded before
                    // processing, and ProcessMetaUnlock is allowed to record achievements here.
                    ChangePlayerResources(-resourceCost);
                    purchasedMetaUnlocks.Add(metaUnlock.id);

                    ProcessMetaUnlock(metaUnlock, true);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts purchased unlocks that grant equipment and divides by the rule threshold with
        /// integer division. Example: 7 such purchases and a threshold of 3 give 2 promotions and 2
        /// demotions. The threshold must be non-zero.
        /// </summary>
        public int GetMaximumPromotionDemotionCount() {
            var allMetaUnlocks = GetAllMetaPurchasedUnlocks();

            int potentialCount = 0;
            foreach(var metaUnlock in allMetaUnlocks) {
                if(metaUnlock.unlockEquipment.Length > 0) {
                    if(HasPurchasedMetaUnlock(metaUnlock)) {
                        potentialCount++;
                    }
                }
            }

            return potentialCount / Rules.equipmentPromotionDemotionThreshold;
        }

        public int GetRemainingPromotionCount() {
            // Promotions and demotions draw on separate budgets of the same size. The result is
            // clamped at zero when the sets already hold more than the maximum.
            int count = GetMaximumPromotionDemotionCount() - promotedMetaUnlockEquipment.Count;

            return count < 0 ? 0 : count;
        }

        public int GetRemainingDemotionCount() {
            int count = GetMaximumPromotionDemotionCount() - demotedMetaUnlockEquipment.Count;

            return count < 0 ? 0 : count;
        }

        public bool CanPromoteAMetaUnlock() {
            return GetRemainingPromotionCount() > 0;
        }

        public bool CanDemoteAMetaUnlock() {
            return GetRemainingDemotionCount() > 0;
        }

        public bool IsMetaUnlockPromoted(MetaPurchasedUnlockData metaUnlock) {
            return promotedMetaUnlockEquipment.Contains(metaUnlock);
        }

        public bool IsMetaUnlockDemoted(MetaPurchasedUnlockData metaUnlock) {
            return demotedMetaUnlockEquipment.Contains(metaUnlock);
        }

        /// <summary>
        /// Turning promotion on first pulls the unlock out of the demoted set, freeing a demotion
        /// slot. Nothing changes when no promotion budget remains. Turning it off only removes the
        /// unlock. Weights are rebuilt on every call, whichever branch runs.
        /// </summary>
        public void TogglePromoteEquipmentMetaUnlock(MetaPurchasedUnlockData metaUnlock, bool toggle) {
            if(toggle) {
                if(CanPromoteAMetaUnlock()) {
                    demotedMetaUnlockEquipment.Remove(metaUnlock);
                    promotedMetaUnlockEquipment.Add(metaUnlock);
                }
            } else {
                promotedMetaUnlockEquipment.Remove(metaUnlock);
            }
            RefreshEquipmentRewardGenerationWeights();
        }

        /// <summary>
        /// Mirror of promotion: demoting removes any promotion first, and is refused silently
        /// without remaining demotion budget.
        /// </summary>
        public void ToggleDemoteEquipmentMetaUnlock(MetaPurchasedUnlockData metaUnlock, bool toggle) {
            if(toggle) {
                if(CanDemoteAMetaUnlock()) {
                    promotedMetaUnlockEquipment.Remove(metaUnlock);
                    demotedMetaUnlockEquipment.Add(metaUnlock);
                }
            } else {
                demotedMetaUnlockEquipment.Remove(metaUnlock);
            }
            RefreshEquipmentRewardGenerationWeights();
        }

        private void RefreshEquipmentRewardGenerationWeights() {
            // Overrides are rebuilt from scratch. The demoted pass runs second, so equipment
            // shared between a promoted and a demoted unlock ends with the demoted weight.
            equipmentRewardGenerationWeights.Clear();

            foreach(var equipmentID in GetEquipmentInMetaUnlocks(promotedMetaUnlockEquipment)) {
                equipmentRewardGenerationWeights[equipmentID] = GetModifiedEquipmentRewardGenerationWeight(equipmentID, Rules.equipmentPromotionPercentModifier);
            }

            foreach(var equipmentID in GetEquipmentInMetaUnlocks(demotedMetaUnlockEquipment)) {
                equipmentRewardGenerationWeights[equipmentID] = GetModifiedEquipmentRewardGenerationWeight(equipmentID, Rules.equipmentDemotionPercentModifier);
            }
        }

        private IEnumerable<string> GetEquipmentInMetaUnlocks(HashSet<MetaPurchasedUnlockData> metaUnlockEquipment) {
            foreach(var metaUnlock in metaUnlockEquipment) {
                foreach(var equipmentID in metaUnlock.unlockEquipment) {
                    yield return equipmentID;
                }
            }
        }

        private int GetModifiedEquipmentRewardGenerationWeight(string equipmentID, float modifier) {
            // Modifiers are percentages. Example: base weight 40 with +25 gives RoundToInt(40 ×
            // 1.25) = 50, and with −50 it gives 20.
            return Mathf.RoundToInt(GetEquipmentData(equipmentID).rewardGenerationWeight * (1f + modifier * 0.01f));
        }

        private int GetEquipmentRewardGenerationWeight(EquipmentData equipmentData) {
            // Equipment without a promotion or demotion override keeps its data weight.
            return equipmentRewardGenerationWeights.ContainsKey(equipmentData.id) ? equipmentRewardGenerationWeights[equipmentData.id] : equipmentData.rewardGenerationWeight;
        }

        //
        // general meta unlock functions
        //
        public void GainMetaPoints(int amount) {
            // Non-positive amounts are ignored. Gained points are not processed into unlocks until
            // UpdateLastAcquiredMetaPoints runs.
            if(amount <= 0) { return; }
            acquiredMetaPoints += amount;
        }

        /// <summary>
        /// Processes every tier whose requirement lies in (last, acquired]. Because last then
        /// advances, each tier fires once across calls. Points are capped at the highest threshold.
        /// Example: thresholds 10, 25 and 50, last 8, acquired 70. Tiers 10, 25 and 50 are
        /// processed, acquired becomes 50, last becomes 50, and it returns true.
        /// </summary>
        public bool UpdateLastAcquiredMetaPoints() {
            var allMetaUnlocks = GetAllMetaProgressionUnlocks();

            int maxPointsThreshold = 0;
            foreach(var metaUnlock in allMetaUnlocks) {
                if(metaUnlock.requiredPoints > lastAcquiredMetaPoints && metaUnlock.requiredPoints <= acquiredMetaPoints) {
                    // Called without the achievement flag, so squad perk and hero unlock
                    // achievements are not recorded for progression tiers. Hero perk achievements
                    // and hero analytics still are.
                    ProcessMetaUnlock(metaUnlock);
                    PlayerProfile.Achievements.RecordUnlockMetaProgressionReward();
                }
                if(maxPointsThreshold < metaUnlock.requiredPoints) {
                    maxPointsThreshold = metaUnlock.requiredPoints;
                }
            }

            // The cap is applied after the loop, so tiers at the top threshold are still processed
            // when acquired overshoots it.
            acquiredMetaPoints = Mathf.Min(acquiredMetaPoints, maxPointsThreshold);

            // Returns whether the recorded point level changed, after any capping.
            if(lastAcquiredMetaPoints != acquiredMetaPoints) {
                lastAcquiredMetaPoints = acquiredMetaPoints;
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Applies every unlock list carried by the data to its matching unlock type, unlocking
        /// without relocking. allowUnlockAchievements gates only the squad perk and hero unlock
        /// achievements.
        /// </summary>
        private void ProcessMetaUnlock(MetaUnlockData metaUnlock, bool allowUnlockAchievements = false) {
            TriggerUnlocks(UnlockType.Planets, metaUnlock.unlockPlanets, null);
            TriggerUnlocks(UnlockType.Missions, metaUnlock.unlockMissions, null);
            TriggerUnlocks(UnlockType.SquadPerks, metaUnlock.unlockSquadPerks, null, (id) => {
                if(allowUnlockAchievements) {
                    PlayerProfile.Achievements.RecordUnlockSquadPerk();
                }
            });
            TriggerUnlocks(UnlockType.Equipment, metaUnlock.unlockEquipment, null);
            TriggerUnlocks(UnlockType.BaseDialogues, metaUnlock.unlockBaseDialogues, null);
            TriggerUnlocks(UnlockType.RebelBuildings, metaUnlock.unlockRebelBuildings, null);
            TriggerUnlocks(UnlockType.Units, metaUnlock.unlockUnits, null, (id) => {
                if(allowUnlockAchievements) {
                    PlayerProfile.Achievements.RecordUnlockHero();
                }

                // Hero unlocks are reported to analytics with the running total of meta points,
                // regardless of the achievement flag.
                AnalyticsManager.HeroUnlock(id, TotalAcquiredMetaPoints);
            });
            TriggerUnlocks(UnlockType.MetaPurchasedUnlocks, metaUnlock.unlockMetaPurchasedUnlocks, null);
            TriggerUnlocks(UnlockType.HeroPerks, metaUnlock.unlockHeroPerks, null, (id) => {
                // Unlocking a hero perk also marks it purchased and always records its
                // achievement.
                purchasedHeroPerks.Add(id);
                PlayerProfile.Achievements.RecordUnlockHeroPerk();
            });
        }

        //
        // squad functions
        //

        public bool IsPlayerSquadSet() {
            return PlayerSquad != null;
        }

        public List<SquadData> GetPlayerSquadList() {
            return gameData.PlayerSquadList;
        }

        /// <summary>
        /// Unlike planets and missions, player units have no era gate: stored state wins, otherwise
        /// the startsUnlocked default.
        /// </summary>
        private bool IsPlayerUnitUnlocked(UnitData unitData) {
            if(unlockStates[UnlockType.Units].ContainsKey(unitData.id)) {
                return unlockStates[UnlockType.Units][unitData.id];
            } else {
                return unitData.startsUnlocked;
            }
        }

        private bool IsParentUnitUnlocked(UnitData unitData) {
            // A unit with no parent id passes. Otherwise the parent must exist in data and itself
            // be unlocked. Only that one level is checked, not the parent's own parent.
            return string.IsNullOrEmpty(unitData.parentUnitID) || (HasUnitData(unitData.parentUnitID) && IsPlayerUnitUnlocked(GetUnitData(unitData.parentUnitID)));
        }
    }
}
