/*
 * Turns reward IDs and reward-generation IDs into resources, units, equipment, unlocks and
 * camaraderie cards, and either returns them for display or applies them to the player. It also
 * runs the camaraderie mini-game from allowance through start to end, answers quest lookups, and
 * builds the lookup tables that Initialize fills from the loaded game data. GetRewards resolves
 * fixed rewards without touching player state, and RewardPlayer applies what it returns.
 * GenerateReward makes a weighted random pick of a generation group, then of one equipment item,
 * and falls back to a camaraderie card and then to resources; GenerateRewardForPlayer applies that
 * result. Resource amounts are scaled first by a planet's reward modifier, when there is a planet,
 * and then by the current difficulty's bonus modifier.
 */
using System;
using System.Collections.Generic;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Camaraderie;

namespace Peltetix.SRRW.Engine
{
    public partial class SRRWGame : IGameContext
    {
        /// <summary>
        /// Resolves fixed rewards into totals and lists without changing player state. IDs without
        /// reward data are skipped silently. Unit and equipment IDs are repeated once per listing,
        /// so duplicates stay in the lists. With isForDisplayInUI set, rewards flagged hideFromUI
        /// are left out, so the UI total can be lower than what RewardPlayer actually grants.
        /// </summary>
        public void GetRewards(string[] rewardIDs, out ResourceCollection resourceRewards, out List<UnitData> unitRewards, out List<EquipmentData> equipmentRewards, out Dictionary<UnlockType, List<string>> unlocks, bool isForDisplayInUI = false)
        {
            // The outputs are created before the null check, so callers always get non-null
            // collections, even when rewardIDs is null.
            resourceRewards = new ResourceCollection();
            unitRewards = new List<UnitData>();
            equipmentRewards = new List<EquipmentData>();
            unlocks = new Dictionary<UnlockType, List<string>>();
            if (rewardIDs == null)
            {
                return;
            }
            for (int i = 0, count = rewardIDs.Length; i < count; i++)
            {
                if (HasReward(rewardIDs[i]))
                {
                    RewardData data = GetRewardData(rewardIDs[i]);
                    // When the call is not for display, hidden rewards still count; the flag
                    // filters only what is shown.
                    if (!isForDisplayInUI || !data.hideFromUI)
                    {
                        ResourceCollection retrievedResources = new ResourceCollection(this, data.resources);
                        if (!retrievedResources.IsZero)
                        {
                            if (CurrentPlanetSet.SelectedPlanet != null)
                            {
                                ResourceCollection.Modifier resourceModifier = new ResourceCollection.Modifier(CurrentPlanetSet
                                    .SelectedPlanet.PlanetData.resourceRewardModifier);
                                // The modifier product is added on top of the base amount instead
                                // of replacing it: if the product of a 100-unit reward with the
                                // modifier is 20, the reward becomes 120.
                                retrievedResources = retrievedResources + retrievedResources * resourceModifier;
                            }
                            // Planet scaling is applied to each reward before it is summed, then
                            // difficulty scaling is applied once to the grand total at the end.
                            resourceRewards = resourceRewards + retrievedResources;
                        }
                        // Units whose data is missing are dropped, and the same unit ID listed
                        // twice yields two entries.
                        for (int j = 0, unitCount = data.units.Length; j < unitCount; j++)
                        {
                            if (Game.HasUnitData(data.units[j]))
                            {
                                unitRewards.Add(Game.GetUnitData(data.units[j]));
                            }
                        }
                        for (int j = 0, equipmentCount = data.equipment.Length; j < equipmentCount; j++)
                        {
                            if (Game.HasEquipmentData(data.equipment[j]))
                            {
                                equipmentRewards.Add(Game.GetEquipmentData(data.equipment[j]));
                            }
                        }
                        // Unlock IDs are grouped by unlock type, and lists from different rewards
                        // are appended without removing duplicates.
                        if (data.HasUnlockType)
                        {
                            if (!unlocks.ContainsKey(data.UnlockType))
                            {
                                unlocks[data.UnlockType] = new List<string>();
                            }
                            unlocks[data.UnlockType].AddRange(data.unlockIDs);
                        }
                    }
                }
            }
            // Adding resources for difficulty.
            resourceRewards = resourceRewards + resourceRewards * GetCurrentDifficulty().BonusResourceModifier;
        }
        /// <summary>
        /// Draws a reward for the currently selected planet, then applies it: equipment goes to the
        /// inventory and raises the rewarded event, the card goes to the unit the draw picked, and
        /// resources are changed only when non-zero.
        /// </summary>
        public void GenerateRewardForPlayer(string[] rewardGenerationIDs, out Equipment rewardedEquipment, out CamaraderieCard rewardedCamaraderieCard, out Unit unitRewarded, out ResourceCollection rewardedResources)
        {
            GenerateReward(rewardGenerationIDs, out rewardedEquipment, out rewardedCamaraderieCard, out unitRewarded, out rewardedResources);
            if (rewardedEquipment != null)
            {
                playerInventory.AddEquipment(rewardedEquipment, true);
                OnEquipmentRewardedToPlayer(rewardedEquipment);
            }
            if (rewardedCamaraderieCard != null)
            {
                // The card goes to the unit that GenerateReward chose, one whose class is in the
                // card's usable classes.
                unitRewarded.AddCamaraderieCard(rewardedCamaraderieCard);
            }
            if (!rewardedResources.IsZero)
            {
                ChangePlayerResources(rewardedResources);
            }
        }

        /// <summary>
        /// Uses the selected planet, which may be null; in that case no planet resource scaling is
        /// applied.
        /// </summary>
        public void GenerateReward(string[] rewardGenerationIDs, out Equipment rewardedEquipment, out CamaraderieCard rewardedCamaraderieCard, out Unit unitRewarded, out ResourceCollection rewardedResources)
        {
            GenerateReward(rewardGenerationIDs, CurrentPlanetSet.SelectedPlanet, out rewardedEquipment, out rewardedCamaraderieCard, out unitRewarded, out rewardedResources);
        }

        /// <summary>
        /// GenerateReward reads the generation table through the dictionary indexer, which throws
        /// KeyNotFoundException for an unknown ID, so callers can check IDs here first.
        /// </summary>
        public bool HasRewardGenerationID(string rewardGenerationID)
        {
            return gameData.RewardGenerationData.ContainsKey(rewardGenerationID);
        }

        /// <summary>
        /// Picks one generation group by weight, then gives one equipment item from that group's
        /// candidates. If there is none, it gives a random camaraderie card for a squad unit; if
        /// there is none, it gives resources. On the equipment path, the group's
        /// additionalResources come with the item; on the card path, no resources are given.
        /// </summary>
        public void GenerateReward(string[] rewardGenerationIDs, Planet planet, out Equipment rewardedEquipment, out CamaraderieCard rewardedCamaraderieCard, out Unit unitRewarded, out ResourceCollection rewardedResources)
        {
            rewardedEquipment = null;
            rewardedCamaraderieCard = null;
            unitRewarded = null;
            rewardedResources = new ResourceCollection();
            List<RewardGenerationData> rewardGenerations = new List<RewardGenerationData>();
            // Each ID maps to a list of groups, and all of them are pooled into one list before
            // weighting.
            foreach (string id in rewardGenerationIDs)
            {
                List<RewardGenerationData> rewardGenerationGroup = gameData.RewardGenerationData[id];
                rewardGenerations.AddRange(rewardGenerationGroup);
            }
            List<List<EquipmentData>> allPossibleEquipments = new List<List<EquipmentData>>();
            int combinedRewardGenerationIndexWeight = 0;
            for (int i = 0, count = rewardGenerations.Count; i < count; i++)
            {
                RewardGenerationData rewardGenerationData = rewardGenerations[i];
                List<EquipmentData> possibleEquipments = new List<EquipmentData>();
                // A candidate must be unlocked and carry every tag the group asks for. A level
                // bound of zero or less means no bound: with a minimum of 3 and a maximum of 5,
                // items needing level 2 or 6 are skipped and level 4 is kept.
                foreach (KeyValuePair<string, EquipmentData> data in gameData.EquipmentData)
                {
                    if (IsEquipmentUnlocked(data.Value.id) &&
                        data.Value.tagsHash.IsSupersetOf(rewardGenerationData.equipmentTags))
                    {
                        if (rewardGenerationData.equipmentRewardLevelMinimum > 0 &&
                            data.Value.requiredLevel < rewardGenerationData.equipmentRewardLevelMinimum)
                        {
                            continue;
                        }

                        if (rewardGenerationData.equipmentRewardLevelMaximum > 0 &&
                            data.Value.requiredLevel > rewardGenerationData.equipmentRewardLevelMaximum)
                        {
                            continue;
                        }
                        possibleEquipments.Add(data.Value);
                    }
                }
                // A group with no candidates stays in play unless requiresMatchingEquipment is
                // set, so it can still be drawn and fall through to the card or resource path. The
                // two lists stay index-aligned: entry i of allPossibleEquipments belongs to
                // rewardGenerations[i].
                if (possibleEquipments.Count > 0 || !rewardGenerationData.requiresMatchingEquipment)
                {
                    allPossibleEquipments.Add(possibleEquipments);
                    combinedRewardGenerationIndexWeight += rewardGenerationData.groupWeight;
                }
                else
                {
                    // RemoveAt shifts the later groups down one place, so i and count are both
                    // decremented so that the same index is checked again.
                    rewardGenerations.RemoveAt(i);
                    i--;
                    count--;
                }
            }

            // With no groups left, all outputs stay null or empty and no difficulty scaling is
            // applied.
            if (rewardGenerations.Count == 0)
            {
                return;
            }

            // Cumulative-weight pick: UnityEngine.Random.Range with ints excludes the maximum.
            // With group weights 3 and 1, the index is 0 to 3; 0 to 2 select the first group, and
            // 3 becomes 3 − 3 = 0 < 1 and selects the second.
            int index = UnityEngine.Random.Range(0, combinedRewardGenerationIndexWeight);
            RewardGenerationData rewardGeneration = null;
            List<EquipmentData> possibleEquipmentRewards = null;
            for (int i = 0, count = rewardGenerations.Count; i < count; i++)
            {
                if (index < rewardGenerations[i].groupWeight)
                {
                    rewardGeneration = rewardGenerations[i];
                    possibleEquipmentRewards = allPossibleEquipments[i];
                    break;
                }
                index -= rewardGenerations[i].groupWeight;
            }

            // Card candidates are gathered only when a player squad exists. They must be usable by
            // a class the squad has and carry all of the chosen group's card tags.
            List<CamaraderieCardData> possibleCamaraderieCardRewards = new List<CamaraderieCardData>();
            if (IsPlayerSquadSet())
            {
                foreach (KeyValuePair<string, CamaraderieCardData> data in gameData.CamaraderieCardData)
                {
                    if (PlayerSquad.HasUnitClass(data.Value.usableClassIDs) &&
                        data.Value.tagsHash.IsSupersetOf(rewardGeneration.camaraderieCardTags))
                    {
                        possibleCamaraderieCardRewards.Add(data.Value);
                    }
                }
            }

            ResourceCollection.Modifier resourceModifier = null;
            if (planet != null)
            {
                resourceModifier = new ResourceCollection.Modifier(planet.PlanetData.resourceRewardModifier);
            }
            // Drops equipment whose required slot no available unit has, unless the group sets
            // ignoreEquipmentSlotRequirement. Items whose slot ID resolves to no slot data are
            // kept. The list is walked backwards so that RemoveAt does not skip entries.
            if (IsPlayerSquadSet() && !rewardGeneration.ignoreEquipmentSlotRequirement)
            {
                for (int i = possibleEquipmentRewards.Count - 1; i >= 0; i--)
                {
                    EquipmentSlotData slotData = GetEquipmentSlot(possibleEquipmentRewards[i].requiredEquipmentSlot);
                    if (slotData != null)
                    {
                        bool hasValidUnit = false;
                        foreach (Unit unit in PlayerSquad.GetAvailableUnits())
                        {
                            if (unit.HasRequiredSlotType(slotData))
                            {
                                hasValidUnit = true;
                                break;
                            }
                        }
                        if (!hasValidUnit)
                        {
                            possibleEquipmentRewards.RemoveAt(i);
                        }
                    }
                }
            }

            // additionalResources is built for every group, but only the equipment path and the
            // resource path pay it out.
            ResourceCollection fallbackRewardResources = new ResourceCollection(this, rewardGeneration.additionalResources);
            // The order of priority is equipment, then a camaraderie card, then plain resources.
            if (possibleEquipmentRewards.Count > 0)
            {
                int combinedEquipmentIndexWeight = 0;
                foreach (EquipmentData equipmentData in possibleEquipmentRewards)
                {
                    combinedEquipmentIndexWeight += GetEquipmentRewardGenerationWeight(equipmentData);
                }

                // Same cumulative walk as the group pick, with each item weighted by
                // GetEquipmentRewardGenerationWeight.
                int equipmentIndex = UnityEngine.Random.Range(0, combinedEquipmentIndexWeight);
                EquipmentData rewardedEquipmentData = null;
                for (int i = 0, count = possibleEquipmentRewards.Count; i < count; i++)
                {
                    int equipmentGenerationWeight = GetEquipmentRewardGenerationWeight(possibleEquipmentRewards[i]);
                    if (equipmentIndex < equipmentGenerationWeight)
                    {
                        rewardedEquipmentData = possibleEquipmentRewards[i];
                        break;
                    }
                    equipmentIndex -= equipmentGenerationWeight;
                }
                // Planet scaling applies on the equipment and resource paths only; the card path
                // gives no resources to scale.
                if (resourceModifier != null)
                {
                    fallbackRewardResources = fallbackRewardResources + fallbackRewardResources * resourceModifier;
                }

                // A new equipment instance is made from the chosen data ID.
                rewardedEquipment = Game.GenerateEquipment(rewardedEquipmentData.id);
                rewardedResources = fallbackRewardResources;
            }
            else if (possibleCamaraderieCardRewards.Count > 0)
            {
                // The card is chosen uniformly from the candidates. The receiving unit is the
                // first matching unit after the available units are shuffled, so the choice does
                // not depend on squad order.
                CamaraderieCardData rewardedCamaraderieCardData = possibleCamaraderieCardRewards.RandomElement();
                rewardedCamaraderieCard = new CamaraderieCard(this, rewardedCamaraderieCardData);
                List<Unit> unitList = new List<Unit>(PlayerSquad.GetAvailableUnits());
                unitList.Randomize();
                foreach (Unit unit in unitList)
                {
                    if (rewardedCamaraderieCardData.usableClassIDs.Contains(unit.UnitClassData.id))
                    {
                        unitRewarded = unit;
                        break;
                    }
                }
            }
            else
            {
                // The resource path pays the group's fallbackResources plus its
                // additionalResources, and then scales the sum by the planet modifier.
                ResourceCollection remainingResources = new ResourceCollection(this, rewardGeneration.fallbackResources);
                remainingResources = remainingResources + fallbackRewardResources;
                if (resourceModifier != null)
                {
                    remainingResources = remainingResources + remainingResources * resourceModifier;
                }
                rewardedEquipment = null;
                rewardedResources = remainingResources;
            }
            // Add difficulty modifier.
            rewardedResources = rewardedResources + rewardedResources * GetCurrentDifficulty().BonusResourceModifier;
        }

        /// <summary>
        /// Builds a set of equipment choices with one draw per group ID. An equipment ID already
        /// drawn is excluded from later draws, so the choices are distinct. Group IDs with no valid
        /// candidate add nothing, so the result can be shorter than the input. Unlike
        /// GenerateReward, there is no card or resource fallback, a group always needs candidates,
        /// and the slot filter always runs when a squad is set.
        /// </summary>
        public GameElementCollection<Equipment> GenerateMultipleChoiceEquipmentRewards(string[] multipleChoiceRewardGenerationGroups)
        {
            GameElementCollection<Equipment> rewardableEquipment = new GameElementCollection<Equipment>(null);
            // Holds the IDs drawn by earlier group IDs in this call, so the same equipment is not
            // offered twice.
            HashSet<string> rewardedEquipmentIds = new HashSet<string>();
            foreach (string id in multipleChoiceRewardGenerationGroups)
            {
                List<RewardGenerationData> rewardGenerations = new List<RewardGenerationData>();
                List<List<EquipmentData>> allPossibleEquipments = new List<List<EquipmentData>>();
                int combinedRewardGenerationIndexWeight = 0;
                foreach (RewardGenerationData rewardGenerationData in gameData.RewardGenerationData[id])
                {
                    List<EquipmentData> possibleEquipments = new List<EquipmentData>();
                    foreach (KeyValuePair<string, EquipmentData> data in gameData.EquipmentData)
                    {
                        if (rewardedEquipmentIds.Contains(data.Value.id))
                        {
                            continue;
                        }
                        if (IsEquipmentUnlocked(data.Value.id) &&
                            data.Value.tagsHash.IsSupersetOf(rewardGenerationData.equipmentTags))
                        {
                            possibleEquipments.Add(data.Value);
                        }
                    }

                    // Applies the same level bounds as GenerateReward, where zero or less means
                    // unbounded, but after collection and in reverse order so that removal is
                    // safe.
                    for (int i = possibleEquipments.Count - 1; i >= 0 ; i--)
                    {
                        if (rewardGenerationData.equipmentRewardLevelMinimum > 0 &&
                            possibleEquipments[i].requiredLevel < rewardGenerationData.equipmentRewardLevelMinimum)
                        {
                            possibleEquipments.RemoveAt(i);
                        }
                        else if (rewardGenerationData.equipmentRewardLevelMaximum > 0 &&
                                 possibleEquipments[i].requiredLevel > rewardGenerationData.equipmentRewardLevelMaximum)
                        {
                            possibleEquipments.RemoveAt(i);
                        }
                    }
                    if (IsPlayerSquadSet())
                    {
                        // Removes items whose required slot no available unit has; items whose
                        // slot data is missing are kept.
                        for (int i = possibleEquipments.Count - 1; i >= 0; i--)
                        {
                            EquipmentSlotData slotData = GetEquipmentSlot(possibleEquipments[i].requiredEquipmentSlot);
                            if (slotData != null)
                            {
                                bool hasValidUnit = false;
                                foreach (Unit unit in PlayerSquad.GetAvailableUnits())
                                {
                                    if (unit.HasRequiredSlotType(slotData))
                                    {
                                        hasValidUnit = true;
                                        break;
                                    }
                                }
                                if (!hasValidUnit)
                                {
                                    possibleEquipments.RemoveAt(i);
                                }
                            }
                        }
                    }
                    // Ensure that we don't grab an empty array of rewards, which
                    // would cause an IndexOutOfRange exception.
                    if (possibleEquipments.Count > 0)
                    {
                        rewardGenerations.Add(rewardGenerationData);
                        allPossibleEquipments.Add(possibleEquipments);
                        combinedRewardGenerationIndexWeight += rewardGenerationData.groupWeight;
                    }
                }

                // Simply do not add when there is no remaining valid option.
                if (rewardGenerations.Count == 0)
                {
                    continue;
                }
                // Weighted group pick over only the groups that have candidates, so the chosen
                // candidate list is not empty.
                int index = UnityEngine.Random.Range(0, combinedRewardGenerationIndexWeight);
                List<EquipmentData> possibleEquipmentRewards = null;
                for (int i = 0, count = rewardGenerations.Count; i < count; i++)
                {
                    if (index < rewardGenerations[i].groupWeight)
                    {
                        possibleEquipmentRewards = allPossibleEquipments[i];
                        break;
                    }
                    index -= rewardGenerations[i].groupWeight;
                }

                int combinedEquipmentIndexWeight = 0;
                foreach (EquipmentData equipmentData in possibleEquipmentRewards)
                {
                    combinedEquipmentIndexWeight += GetEquipmentRewardGenerationWeight(equipmentData);
                }
                // Weighted pick of one item inside the chosen group, using the same cumulative
                // subtraction.
                int equipmentIndex = UnityEngine.Random.Range(0, combinedEquipmentIndexWeight);
                EquipmentData rewardedEquipmentData = null;
                for (int i = 0, count = possibleEquipmentRewards.Count; i < count; i++)
                {
                    int equipmentGenerationWeight = GetEquipmentRewardGenerationWeight(possibleEquipmentRewards[i]);
                    if (equipmentIndex < equipmentGenerationWeight)
                    {
                        rewardedEquipmentData = possibleEquipmentRewards[i];
                        break;
                    }
                    equipmentIndex -= equipmentGenerationWeight;
                }
                rewardableEquipment.Add(Game.GenerateEquipment(rewardedEquipmentData.id));
                // The drawn ID is recorded so that the remaining group IDs cannot pick it again.
                rewardedEquipmentIds.Add(rewardedEquipmentData.id);
            }
            return rewardableEquipment;
        }

        /// <summary>
        /// Grants the rewards and discards the detailed outputs.
        /// </summary>
        public void RewardPlayer(string[] rewardIDs)
        {
            RewardPlayer(rewardIDs, out _, out _, out _, out _);
        }

        /// <summary>
        /// Applies GetRewards results to the player in this order: resources, then new units, then
        /// equipment, then unlocks. It also reports what was given.
        /// </summary>
        private void RewardPlayer(string[] rewardIDs, out ResourceCollection rewardedResources, out List<Unit> rewardedUnits, out List<Equipment> rewardedEquipment, out Dictionary<UnlockType, List<string>> rewardedUnlocks)
        {
            rewardedResources = new ResourceCollection();
            rewardedUnits = new List<Unit>();
            rewardedEquipment = new List<Equipment>();
            rewardedUnlocks = new Dictionary<UnlockType, List<string>>();
            // isForDisplayInUI is left false, so rewards hidden from the UI are still granted.
            GetRewards(rewardIDs, out ResourceCollection resources, out List<UnitData> units, out List<EquipmentData> equipment, out Dictionary<UnlockType, List<string>> unlocks);
            if (rewardIDs == null)
            {
                return;
            }

            // These resources are already scaled by the planet and the difficulty inside
            // GetRewards.
            if (!resources.IsZero)
            {
                ChangePlayerResources(resources);
                rewardedResources = rewardedResources + resources;
            }
            for (int i = 0, count = units.Count; i < count; i++)
            {
                // The level starts at the unit data's initialLevel. Each planet limit below is
                // applied only when it is positive; a zero limit leaves the level untouched.
                int level = GetUnitData(units[i].id).initialLevel;
                if (CurrentPlanetSet.SelectedPlanet != null)
                {
                    if (CurrentPlanetSet.SelectedPlanet.PlanetData.unitRewardLevelMinimum > 0)
                    {
                        level = level.ClampMin(CurrentPlanetSet.SelectedPlanet.PlanetData.unitRewardLevelMinimum);
                    }
                    if (CurrentPlanetSet.SelectedPlanet.PlanetData.unitRewardLevelMaximum > 0)
                    {
                        level = level.ClampMax(CurrentPlanetSet.SelectedPlanet.PlanetData.unitRewardLevelMaximum);
                    }
                }
                Unit unit = GenerateUnit(units[i].id, level, true);
                Game.PlayerSquad.RewardUnit(unit);
                rewardedUnits.Add(unit);
            }
            for (int i = 0, count = equipment.Count; i < count; i++)
            {
                // A fresh instance is generated for each entry, so the same equipment data listed
                // twice gives two items.
                Equipment generatedEquipment = GenerateEquipment(equipment[i].id);
                playerInventory.AddEquipment(generatedEquipment, true);
                OnEquipmentRewardedToPlayer.Invoke(generatedEquipment);
                rewardedEquipment.Add(generatedEquipment);
            }
            // Unlocks are triggered once per unlock type, with every ID gathered for that type.
            foreach (KeyValuePair<UnlockType, List<string>> unlock in unlocks)
            {
                TriggerUnlocks(unlock.Key, unlock.Value, null, null);
            }
        }

        /// <summary>
        /// Grants a single allowance; StartCamaraderieGame uses it up, so each new game needs
        /// another call here.
        /// </summary>
        public void AllowCamaraderieGame()
        {
            isCamaraderieGameAllowed = true;
            OnCamaraderieGameAllowed.Invoke();
        }

        /// <summary>
        /// A running game can always be resumed. Otherwise a game may start only if it is allowed
        /// and the player squad is on the active mission's map.
        /// </summary>
        public bool CanStartCamaraderieGame()
        {
            return currentCamaraderieGame != null || (isCamaraderieGameAllowed && PlayerSquad.CurrentMap == ActiveMission.Map);
        }

        /// <summary>
        /// If a game is already running, it is returned unchanged; otherwise a new one is created,
        /// the allowance is cleared and listeners are told.
        /// </summary>
        public ICamaraderieGame StartCamaraderieGame(string postCamaraderieGameEvent)
        {
            if (currentCamaraderieGame == null)
            {
                isCamaraderieGameAllowed = false;
                currentCamaraderieGame = new CamaraderieGame(PlayerSquad, postCamaraderieGameEvent);
                OnCamaraderieGameStarted.Invoke(currentCamaraderieGame);
            }
            return currentCamaraderieGame;
        }

        /// <summary>
        /// Commits the game's results: cards spawned during the game are added to their units, then
        /// consumed cards are removed. After that, listeners are notified, the game is cleared, and
        /// the rebel base may be left. Calling this with no game running does nothing.
        /// </summary>
        public void EndCamaraderieGame()
        {
            if (currentCamaraderieGame != null)
            {
                foreach (KeyValuePair<Unit, List<CamaraderieCard>> entry in currentCamaraderieGame.GetSpawnedCards())
                {
                    entry.Value.ForEach(card => entry.Key.AddCamaraderieCard(card));
                }
                foreach (KeyValuePair<Unit, List<CamaraderieCard>> entry in currentCamaraderieGame.GetConsumedCards())
                {
                    entry.Value.ForEach(card => entry.Key.RemoveCamaraderieCard(card));
                }
                // Listeners receive the game object before the field is cleared.
                OnCamaraderieGameEnded?.Invoke(currentCamaraderieGame);
                currentCamaraderieGame = null;
                // A pending post-base mission makes the game leave the rebel base when the player
                // is not in it or when that mission skips the base.
                if (postRebelBaseMission != null) {
                    if (!InRebelBase || postRebelBaseMission.skipRebelBase) {
                        LeaveRebelBase();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the dictionary's live value collection, not a copy.
        /// </summary>
        public IEnumerable<QuestData> GetAllQuests()
        {
            return gameData.QuestData.Values;
        }

        /// <summary>
        /// Returns null for an unknown ID. A null ID is not guarded here and makes ContainsKey
        /// throw.
        /// </summary>
        public QuestData GetQuestData(string questID)
        {
            if (!gameData.QuestData.ContainsKey(questID))
            {
                return null;
            }
            return gameData.QuestData[questID];
        }

        /// <summary>
        /// Null or empty IDs and IDs without steps all return null.
        /// </summary>
        public List<QuestStepData> GetQuestSteps(string questID)
        {
            if (string.IsNullOrEmpty(questID) || !gameData.QuestStepData.ContainsKey(questID))
            {
                return null;
            }
            return gameData.QuestStepData[questID];
        }

        /// <summary>
        /// Matches on each step's step field, not its position in the list, and returns the first
        /// match or null.
        /// </summary>
        public QuestStepData GetQuestStep(string questID, int step)
        {
            if (!string.IsNullOrEmpty(questID) && gameData.QuestStepData.ContainsKey(questID))
            {
                foreach (QuestStepData s in gameData.QuestStepData[questID])
                {
                    if (s.step == step)
                    {
                        return s;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A stored unlock state, set either way, overrides the quest's startsUnlocked default.
        /// Without a stored state, the ID must exist in quest data, because its data is read
        /// directly.
        /// </summary>
        public bool IsQuestUnlocked(string questID)
        {
            if (unlockStates[UnlockType.Quests].ContainsKey(questID))
            {
                return unlockStates[UnlockType.Quests][questID];
            }
            return GetQuestData(questID).startsUnlocked;
        }

        /// <summary>
        /// Stores an explicit locked state, which overrides startsUnlocked in IsQuestUnlocked. The
        /// IDs are not checked against quest data.
        /// </summary>
        public void LockQuests(string[] questIDs)
        {
            for (int i = 0, count = questIDs.Length; i < count; i++)
            {
                unlockStates[UnlockType.Quests][questIDs[i]] = false;
            }
        }

        /// <summary>
        /// Active quests are owned by the quest generator; these three methods only forward to it.
        /// </summary>
        public GameElementCollection<Quest>.ReadOnlyCollection GetAllActiveQuests()
        {
            return questGenerator.AllQuests;
        }

        public List<Quest> GetActiveQuestsOnPlanet(Planet planet)
        {
            return questGenerator.GetActiveQuestsOnPlanet(planet);
        }

        public List<Quest> GetActiveQuestsInMission(Planet planet, MissionData mission)
        {
            return questGenerator.GetActiveQuestsInMission(planet, mission);
        }

        /// <summary>
        /// Stores the data sources and then derives every cached value and table from them. A
        /// cached resource type is set only when the rule's type exists; otherwise that field keeps
        /// its current value.
        /// </summary>
        private void Initialize(GameData gameData, MapMetaData mapMetaData)
        {
            this.gameData = gameData;
            this.mapMetaData = mapMetaData;
            if (HasResourceType(Rules.unitResourceType))
            {
                cachedUnitResourceType = GetResourceType(Rules.unitResourceType);
            }
            if (HasResourceType(Rules.equipmentResourceType))
            {
                cachedEquipmentResourceType = GetResourceType(Rules.equipmentResourceType);
            }
            if (HasResourceType(Rules.skillResourceType))
            {
                cachedSkillResourceType = GetResourceType(Rules.skillResourceType);
            }
            if (HasResourceType(Rules.metaPurchasedUnlockResourceType))
            {
                cachedMetaPurchasedUnlockResourceType = GetResourceType(Rules.metaPurchasedUnlockResourceType);
            }
            if (HasResourceType(Rules.metaProgressionUnlockResourceType))
            {
                cachedMetaProgressionUnlockResourceType = GetResourceType(Rules.metaProgressionUnlockResourceType);
            }
            if (HasResourceType(Rules.heroPerkUpgradeResourceType))
            {
                cachedHeroPerkUpgradeResourceType = GetResourceType(Rules.heroPerkUpgradeResourceType);
            }
            if (HasResourceType(Rules.squadFocusResourceType))
            {
                cachedSquadFocusResourceType = GetResourceType(Rules.squadFocusResourceType);
            }

            // The retreat cost is resolved once from the rules into a collection.
            cachedCombatRetreatCost = new ResourceCollection(this, Rules.retreatCost);

            // Holds the distinct perk type strings across all squad perks.
            squadPerkTypes = new HashSet<string>();
            foreach (KeyValuePair<string, SquadPerkData> data in gameData.SquadPerkData)
            {
                squadPerkTypes.Add(data.Value.type);
            }

            // Nested index: unit class, then perk group, then the perks in that group.
            heroPerks = new Dictionary<string, Dictionary<string, List<HeroPerkData>>>();
            foreach (KeyValuePair<string, HeroPerkData> data in gameData.HeroPerkData)
            {
                if (!heroPerks.ContainsKey(data.Value.unitClass))
                {
                    heroPerks[data.Value.unitClass] = new Dictionary<string, List<HeroPerkData>>();
                }
                if (!heroPerks[data.Value.unitClass].ContainsKey(data.Value.group))
                {
                    heroPerks[data.Value.unitClass][data.Value.group] = new List<HeroPerkData>();
                }
                heroPerks[data.Value.unitClass][data.Value.group].Add(data.Value);
            }

            foreach (KeyValuePair<string, Dictionary<string, List<HeroPerkData>>> entry in heroPerks)
            {
                foreach (KeyValuePair<string, List<HeroPerkData>> subEntry in entry.Value)
                {
                    // Each group is sorted by its order field. List.Sort is not stable, so perks
                    // with equal order may come out in either order.
                    subEntry.Value.Sort((x, y) => x.order.CompareTo(y.order));
                }
            }

            // Difficulty Traits:
            difficultyTraits = new Dictionary<string, Dictionary<string, List<DifficultyTraitData>>>();
            // Index: difficulty ID, then unit ID, then traits. A trait listing several
            // difficulties and units is added under every pair.
            foreach (DifficultyTraitData traitData in gameData.DifficultyTraitData)
            {
                foreach (string difficultyID in traitData.difficulties)
                {
                    if (!difficultyTraits.ContainsKey(difficultyID))
                    {
                        difficultyTraits[difficultyID] = new Dictionary<string, List<DifficultyTraitData>>();
                    }

                    foreach (string unitID in traitData.units)
                    {
                        if (!difficultyTraits[difficultyID].ContainsKey(unitID))
                        {
                            difficultyTraits[difficultyID][unitID] = new List<DifficultyTraitData>();
                        }
                        difficultyTraits[difficultyID][unitID].Add(traitData);
                    }
                }
            }

            // Adversaries:
            defaultAdversaryTiers = new Dictionary<string, List<AdversaryTierData>>();
            // Tiers are keyed by each tier's own id. Tiers with difficulty restrictions go into a
            // table per difficulty, and all others go into the default table.
            adversaryTiersByDifficulty = new Dictionary<string, Dictionary<string, List<AdversaryTierData>>>();
            foreach (KeyValuePair<string, List<AdversaryTierData>> entry in gameData.AdversaryTierData)
            {
                // Sorts the lists held in gameData in place, so the shared data itself is
                // reordered.
                entry.Value.Sort((x, y) => x.tier.CompareTo(y.tier));
            }

            foreach (KeyValuePair<string, List<AdversaryTierData>> entry in gameData.AdversaryTierData)
            {
                foreach (AdversaryTierData data in entry.Value)
                {
                    if (data.HasDifficultyRestrictions)
                    {
                        foreach (string difficulty in data.ValidDifficulties)
                        {
                            if (!adversaryTiersByDifficulty.ContainsKey(data.id))
                            {
                                adversaryTiersByDifficulty[data.id] = new Dictionary<string, List<AdversaryTierData>>();
                            }
                            if (!adversaryTiersByDifficulty[data.id].ContainsKey(difficulty))
                            {
                                adversaryTiersByDifficulty[data.id][difficulty] = new List<AdversaryTierData>();
                            }
                            // The list is padded with nulls so that the tier number can be used as
                            // an index: tiers 0 and 2 alone give [tier0, null, tier2]. A later
                            // entry with the same tier overwrites the earlier one.
                            while (data.tier >= adversaryTiersByDifficulty[data.id][difficulty].Count)
                            {
                                adversaryTiersByDifficulty[data.id][difficulty].Add(null);
                            }
                            adversaryTiersByDifficulty[data.id][difficulty][data.tier] = data;
                        }
                    }
                    else
                    {
                        if (!defaultAdversaryTiers.ContainsKey(data.id))
                        {
                            defaultAdversaryTiers[data.id] = new List<AdversaryTierData>();
                        }
                        // Same null padding for the default table; a missing tier stays null.
                        while (data.tier >= defaultAdversaryTiers[data.id].Count)
                        {
                            defaultAdversaryTiers[data.id].Add(null);
                        }
                        defaultAdversaryTiers[data.id][data.tier] = data;
                    }
                }
            }
        }

        /// <summary>
        /// Records the success achievement for each completed difficulty that still has data.
        /// </summary>
        public void CheckForDifficultyAchievements()
        {
            foreach (string id in completedDifficulties)
            {
                DifficultyData data = GetDifficulty(id);
                if (data != null)
                {
                    PlayerProfile.Achievements.RecordDifficultyAchievement(data.successAchievementID);
                }
            }
        }

        /// <summary>
        /// Replays the unlocks earned by completed difficulties and purchased meta unlocks; IDs
        /// without data are skipped.
        /// </summary>
        private void CheckForNewUnlocks()
        {
            foreach (string id in completedDifficulties)
            {
                DifficultyData data = GetDifficulty(id);
                if (data != null)
                {
                    TriggerUnlocks(UnlockType.Difficulty, data.unlocksDifficultiesOnGameSuccess, null, null);
                }
            }
            foreach (string id in purchasedMetaUnlocks)
            {
                MetaPurchasedUnlockData data = GetMetaUnlockData(id);
                if (data != null)
                {
                    TriggerUnlocks(UnlockType.MetaPurchasedUnlocks, data.unlockMetaPurchasedUnlocks, null, null);
                }
            }
        }

        /// <summary>
        /// Subscribes the game's handlers to the event director and to squad add and remove events.
        /// It then runs the add handler for squads already active, so they are treated like squads
        /// added later. Each call adds the handlers again.
        /// </summary>
        private void ConnectToGameElements()
        {
            eventDirector.OnEventTriggered += OnEventTriggered;
            eventDirector.OnEventOptionSelected += OnEventOptionSelected;
            eventDirector.OnFinishedEventTriggers += OnFinishedEventTriggers;
            eventDirector.OnCinematicFinished += OnEventCinematicFinished;
            OnEnemySquadAdded += OnSquadAddedToGame;
            OnEnemySquadRemoved += OnSquadRemovedFromGame;
            for (int i = 0, count = activeEnemySquads.Count; i < count; i++)
            {
                OnSquadAddedToGame(activeEnemySquads[i]);
            }
        }
    }
}
