using System;
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Adversary;
using Peltetix.SRRW.Engine.Camaraderie;

namespace Peltetix.SRRW.Engine
{
    public partial class SRRWGame : IGameContext
    {
        public List<UnitData> GetPlayerUnitList()
        {
            List<UnitData> availableUnits = new List<UnitData>();

            foreach (UnitData unitData in gameData.PlayerUnitList)
            {
                if (IsPlayerUnitUnlocked(unitData)
                    && IsParentUnitUnlocked(unitData)
                    && !IsUnitRestrictedByOverlord(unitData))
                {
                    availableUnits.Add(unitData);
                }
            }

            return availableUnits;
        }

        public List<UnitData> GetLockedPlayerUnitList()
        {
            List<UnitData> lockedUnits = new List<UnitData>();

            foreach (UnitData unitData in gameData.PlayerUnitList)
            {
                // The branches are exclusive, so each unit is added at most once.
                // hiddenWhileLocked only hides units that are themselves locked; units blocked by
                // a parent or the overlord are always listed.
                if (!IsPlayerUnitUnlocked(unitData))
                {
                    // only show the units that can be unlocked while locked
                    // e.g. for team wolff - captured heroes or camaraderie isn't shown
                    if (!unitData.hiddenWhileLocked)
                    {
                        lockedUnits.Add(unitData);
                    }
                }
                else if (!IsParentUnitUnlocked(unitData))
                {
                    lockedUnits.Add(unitData);
                }
                else if (IsUnitRestrictedByOverlord(unitData))
                {
                    lockedUnits.Add(unitData);
                }
            }

            return lockedUnits;
        }

        // the subset of player units that are 'hidden while locked'
        public List<UnitData> GetHiddenPlayerUnitList()
        {
            var list = new List<UnitData>();
            foreach (UnitData unitData in gameData.PlayerUnitList)
            {
                // Exactly the units that GetLockedPlayerUnitList leaves out.
                if (!IsPlayerUnitUnlocked(unitData) && unitData.hiddenWhileLocked)
                {
                    list.Add(unitData);
                }
            }
            return list;
        }

        public bool HasAllUnitClassesAvailable(string[] unitClasses)
        {
            // A null or empty list asks for nothing and so is always met.
            if (unitClasses == null || unitClasses.Length == 0)
            {
                return true;
            }

            List<UnitData> availableUnits = GetPlayerUnitList();
            foreach (string unitClassID in unitClasses)
            {
                // Repeated class ids just repeat the same check.
                bool hasAvailableUnitOfThisClass = availableUnits.Find(u => u.unitClass == unitClassID) != null;
                if (!hasAvailableUnitOfThisClass)
                {
                    return false;
                }
            }

            return true;
        }

        public bool AreAllUnitClassesNotRestrictedByOverlord(string[] unitClasses)
        {
            // An empty array returns true; the array must not be null, since foreach over null
            // throws.
            foreach (string unitClassID in unitClasses)
            {
                if (IsUnitClassRestrictedByOverlord(unitClassID))
                {
                    return false;
                }
            }
            return true;
        }

        public bool CanCaptureHero()
        {
            // has to be at least 1 because in battle captureHero fires before we unlock the adversary
            int totalHeroes = capturedHeroIDs.Count + GetPlayerUnitList().Count;
            // The absolute cap is checked first and applies whatever the percentage would allow.
            if (capturedHeroIDs.Count >= Rules.maxCapturedHeroesAbsolute)
            {
                return false;
            }
            // if not enough heroes to be able to capture
            // ex: 6 heroes with 10% -> 0/6 * 100 < 10
            // ex: 9 heroes with 10% -> 0/9 * 100 < 10
            // ex: 2 heroes with 20% -> 0/2 * 100 < 20
            // ex: 3 heroes with 20% -> 0/3 * 100 < 20
            // ex: 4 heroes with 20% -> 0/4 * 100 < 20
            // ex: 5 heroes with 20% -> 1/5 * 100 = 20 (not < 20, so false)
            // have to use floats, otherwise always 0
            // we know that totalHeroes is at least 1
            // since capturedHeroIDs.Count must be less than
            // max heroes absolute and maxCapturedHeroesAbsolute already
            // is above 0
            if (((float)capturedHeroIDs.Count / (float)totalHeroes) >= (Rules.maxCapturedHeroesPercent * 0.01f))
            {
                return false;
            }
            return true;
        }

        public void CaptureHero(Unit unit)
        {
            // The hero is recorded and locked even when no adversary is generated; a null
            // adversary only skips hierarchy generation.
            capturedHeroIDs.Add(unit.UnitData.id);
            // lock hero
            unlockStates[UnlockType.Units][unit.UnitData.id] = false;
            // create this hero's unique adversary
            Adversary.Adversary heroAdv = GenerateAdversary(unit.UnitData.capturedAdversaryID, true, unit.UnitData.id);
            if (heroAdv != null)
            {
                adversaryHierarchy.TriggerHeroAdversaryGeneration(heroAdv, unit.UnitData.capturedHierarchyValue);
            }
        }

        public void RescueCapturedHero(string unitID)
        {
            // Remove returns false for heroes not captured, so repeated or stray calls neither
            // unlock nor record a rescue.
            if (capturedHeroIDs.Remove(unitID))
            {
                // unlock hero
                unlockStates[UnlockType.Units][unitID] = true;
                currentGameHeroRescues.Add(unitID);
            }
        }

        public void AddHeroDeath(string unitID)
        {
            currentGameHeroDeaths.Add(unitID);
        }

        public bool IsNewHero(string unitID)
        {
            return newHeroUnlocks.Contains(unitID);
        }

        public void ClearNewHeroFlag(string unitID)
        {
            newHeroUnlocks.Remove(unitID);
        }

        public string GetLastSelectedUnitForClass(string unitClassID)
        {
            if (lastSelectedUnitsByClass.ContainsKey(unitClassID))
            {
                return lastSelectedUnitsByClass[unitClassID];
            }

            return null;
        }

        public void SetPlayerSquad(List<UnitData> selectedUnits)
        {
            PlayerSquad.SetUnits(selectedUnits);
            InitializeGame();
            // If several selected units share a class, the last one in the list is remembered for
            // that class.
            foreach (UnitData unit in selectedUnits)
            {
                lastSelectedUnitsByClass[unit.unitClass] = unit.id;
            }
        }

        public Squad CreatePlayerSquad(SquadData squad)
        {
            return new Squad(this, squad, true, null);
        }

        public bool HasPlayerSquad(string squadID)
        {
            return gameData.PlayerSquadData.ContainsKey(squadID);
        }
        public bool HasEnemySquad(string squadID)
        {
            // True for squads already active as well as those defined in data; ids present only in
            // tier data count only once active.
            return activeEnemySquads.Has(squadID) || gameData.EnemySquadData.ContainsKey(squadID);
        }

        public SquadData GetPlayerSquadData(string squadID)
        {
            return gameData.PlayerSquadData[squadID];
        }

        public SquadData GetEnemySquadData(string squadID)
        {
            if (!gameData.EnemySquadData.ContainsKey(squadID))
            {
                // Unknown ids log an error and return null instead of throwing.
                Debug.LogErrorFormat("Enemy squad ID {0} not found!", squadID);
                return null;
            }
            return gameData.EnemySquadData[squadID];
        }

        public Squad GetOrGenerateEnemySquad(string squadID)
        {
            // Only the first request for an id builds and caches a squad, so OnEnemySquadAdded
            // fires once per id until it is removed.
            if (!activeEnemySquads.Has(squadID))
            {
                Squad enemySquad = null;

                // First, handle tiered enemy squads; this overrides the any manual squad assignments
                int tier = 0;
                // The tier comes from the active mission, else the last mission, else stays 0, and
                // 0 skips tiered lookup.
                if (ActiveMission != null)
                {
                    tier = ActiveMission.MissionData.tier;
                }
                else if (LastMission != null)
                {
                    tier = LastMission.MissionData.tier;
                }

                if (tier > 0 && gameData.EnemySquadTierData.ContainsKey(squadID))
                {
                    EnemySquadTierData tierData = gameData.EnemySquadTierData[squadID];
                    int maxTiers = tierData.tieredSquadIDs.Length;
                    if (maxTiers > 0)
                    {
                        string tieredSquadID = null;
                        // Tiers are 1-based; with 3 entries, tier 2 uses index 1 and tier 5 is
                        // clamped to the last entry at index 2.
                        if (tier <= maxTiers)
                        {
                            // in range
                            tieredSquadID = tierData.tieredSquadIDs[tier - 1];
                        }
                        else
                        {
                            // we've raised the tier beyond the number of entries, so use the last one
                            tieredSquadID = tierData.tieredSquadIDs[maxTiers - 1];
                        }

                        // A tiered id absent from the squad data falls through to the plain lookup
                        // by squadID below.
                        if (gameData.EnemySquadData.ContainsKey(tieredSquadID))
                        {
                            SquadData squadData = gameData.EnemySquadData[tieredSquadID];
                            // Built from the tiered entry's data, with the requested squadID
                            // passed along; the final lookup is by squadID, not tieredSquadID.
                            enemySquad = new Squad(this, squadData, squadID);
                        }
                    }
                }

                if (enemySquad == null)
                {
                    // Otherwise, try and find the squad by id from the enemy squad list
                    if (!gameData.EnemySquadData.ContainsKey(squadID))
                    {
                        // Couldn't find it
                        return null;
                    }
                    SquadData squadData = gameData.EnemySquadData[squadID];
                    enemySquad = new Squad(this, squadData, false, null);
                }

                activeEnemySquads.Add(enemySquad);
                OnEnemySquadAdded(enemySquad);
            }

            return activeEnemySquads[squadID];
        }

        public void RemoveEnemySquad(Squad squad, bool kill = true)
        {
            activeEnemySquads.Remove(squad);
            OnEnemySquadRemoved(squad);
            squad.ClearCurrentAdversarySquad();

            // With kill false, or with no adversary, the squad is only removed and the rest is
            // skipped.
            if (squad.Adversary != null & kill)
            {
                Adversary.Adversary adversary = squad.Adversary as Adversary.Adversary;

                AdversaryHierarchyRank rank = adversaryHierarchy.GetRankForAdversary(adversary);
                // every adversary, even the top rank, has a rank
                // WE SHOULD NOT LET THE LAST REMAINING ADVERSARY DIE!
                // if the top rank dies due to all the subordinates dying, we will think the next adv is there
                // and send NOTHING and set the mission back to ready...
                if (rank == adversaryHierarchy.TopRank)
                {
                    // The squad has already been removed above, so a top-rank squad still leaves
                    // the active list; only the death, rescue and cascade are skipped.
                    return;
                }

                // resurrectability and hero unlock
                if (!String.IsNullOrEmpty(adversary.HeroUnitID))
                {
                    // A hero adversary frees its captured hero and is never stored as
                    // resurrectable, even if its data allows it.
                    RescueCapturedHero(adversary.HeroUnitID);
                }
                else if (adversary.ResurrectionValue > 0 && adversary.AdversaryData.isResurrectable)
                {
                    // for resurrectable adversaries, store their hierarchy value to recover in case they are ever resurrected
                    adversary.HierarchyValueOnDeath = rank.AdversaryRankData.hierarchyValue;
                    resurrectableAdversaries.Add(adversary);
                }

                AdversaryChatter chatter = null;
                if (rank.AdversaryRankData.deathChatter.Length > 0)
                {
                    // Chatter stays null when the rank has no death lines, and Kill receives null.
                    chatter = GenerateChatter(squad.Adversary as Adversary.Adversary, squad.CurrentMapSquadBehaviour, rank.AdversaryRankData.deathChatter.RandomElement());
                }
                adversary.Kill(chatter);

                if (rank.AdversaryRankData.offscreen)
                {
                    // Offscreen ranks cascade silently; visible ranks trigger the normal cascade.
                    adversaryHierarchy.PerformSilentDeathCascade();
                }
                else
                {
                    adversaryHierarchy.TriggerDeathCascade();
                }
            }
        }

        public string GetSquadString(string id)
        {
            if (!gameData.SquadStringData.ContainsKey(id))
            {
                // Missing ids fall back to the raw id as display text.
                return id;
            }
            return gameData.SquadStringData[id].GetLocalizedString();
        }

        // squad traits:

        public bool HasSquadTraitData(string id)
        {
            // Null or empty ids return false without a lookup.
            return !String.IsNullOrEmpty(id) && gameData.SquadTraitData.ContainsKey(id);
        }

        public SquadTraitData GetSquadTraitData(string id)
        {
            if (!HasSquadTraitData(id))
            {
                return null;
            }
            return gameData.SquadTraitData[id];
        }

        // squad perks:

        public bool HasSquadPerkData(string squadPerkID)
        {
            return !String.IsNullOrEmpty(squadPerkID) && gameData.SquadPerkData.ContainsKey(squadPerkID);
        }

        public SquadPerkData GetSquadPerkData(string squadPerkID)
        {
            if (!HasSquadPerkData(squadPerkID))
            {
                return null;
            }
            return gameData.SquadPerkData[squadPerkID];
        }

        public string GetSquadPerkString(string id)
        {
            if (!gameData.SquadPerkStringData.ContainsKey(id))
            {
                return id;
            }
            return gameData.SquadPerkStringData[id].GetLocalizedString();
        }

        public bool IsSquadPerkUnlocked(string squadPerkID)
        {
            SquadPerkData squadPerkData = GetSquadPerkData(squadPerkID);

            // squadPerkID must name existing perk data. The era check comes first, so a stored
            // unlock state has no effect outside the required eras.
            if (!IsRequiredEra(squadPerkData.requiredEras))
            {
                return false;
            }

            // An explicit unlock state overrides startsUnlocked in either direction.
            if (unlockStates[UnlockType.SquadPerks].ContainsKey(squadPerkID))
            {
                return unlockStates[UnlockType.SquadPerks][squadPerkID];
            }
            return squadPerkData.startsUnlocked;
        }

        public EraData GetNextEraSquadPerkIsAvailable(SquadPerkData squadPerkData)
        {
            if (squadPerkData == null)
            {
                return null;
            }

            List<EraData> eras = GetAllEras();
            // Only eras after the current one are searched, so the current era is never returned.
            // If the current era is not in the list, IndexOf gives -1 and the search starts from
            // the first era.
            int currEraIndex = eras.IndexOf(GetCurrentEra());
            int totalNumEras = eras.Count;
            for (int eraIndex = currEraIndex + 1; eraIndex < totalNumEras; eraIndex++)
            {
                EraData nextEra = eras[eraIndex];
                if (squadPerkData.RequiredErasHashSet.Contains(nextEra.id))
                {
                    return nextEra;
                }
            }
            return null;
        }

        // this needs to be a function since we want to return the raw keys
        // and 'squadPerkTypes' is a hashset created from the 'GetTypeString()' of each squad perk
        public IEnumerable<string> GetAllSquadPerkTypes()
        {
            foreach (string type in squadPerkTypes)
            {
                yield return type;
            }
        }

        // 'gameData.SquadPerkData' is a dictionary of type (id: squadPerkData)
        public IEnumerable<SquadPerkData> GetAllSquadPerks()
        {
            foreach (KeyValuePair<string, SquadPerkData> kvp in gameData.SquadPerkData)
            {
                yield return kvp.Value;
            }
        }

        public void ActivateSquadPerk(SquadPerkData squadPerkData)
        {
            if (squadPerkData == null)
            {
                return;
            }
            // One perk is active per type; activating another of the same type replaces it.
            activeSquadPerks[squadPerkData.type] = squadPerkData;
        }

        public void DeactivateSquadPerk(SquadPerkData squadPerkData)
        {
            if (squadPerkData == null)
            {
                return;
            }
            // Removes whatever perk is active for this type, even a different perk from
            // squadPerkData.
            if (activeSquadPerks.ContainsKey(squadPerkData.type))
            {
                activeSquadPerks.Remove(squadPerkData.type);
            }
        }

        public SquadPerkData GetActiveSquadPerk(string type)
        {
            if (activeSquadPerks.ContainsKey(type))
            {
                return activeSquadPerks[type];
            }
            return null;
        }

        public bool CanASquadPerkBePurchased()
        {
            foreach (MetaPurchasedUnlockData metaData in GetAllMetaPurchasedUnlocks())
            {
                // 1) if we have already purchased everything this is giving us, we don't care about it
                // 2) check to see if this unlock even offers squad perks
                // 3) check if we have the points to buy it
                if (!IsMetaUnlockUnlocked(metaData.id)
                    && metaData.unlockSquadPerks.Length > 0
                    && PlayerResources >= GetMetaUnlockCost(metaData))
                {
                    // if we can buy at least one squad perk, then we have one to spend our points on!
                    return true;
                }
            }
            return false;
        }

        // hero perks:

        // return the subkeys for a given unit class - i.e. the groups that exist for this unitClass
        public IEnumerable<string> GetAllHeroPerkGroupsForUnitClass(string unitClass)
        {
            if (heroPerks.ContainsKey(unitClass))
            {
                foreach (KeyValuePair<string, List<HeroPerkData>> kvp in heroPerks[unitClass])
                {
                    yield return kvp.Key;
                }
            }
        }

        // get all hero perks for the line corresponding to (unitClass, group)
        public List<HeroPerkData> GetHeroPerkListForGroup(string unitClass, string group)
        {
            if (heroPerks.ContainsKey(unitClass) && heroPerks[unitClass].ContainsKey(group))
            {
                return heroPerks[unitClass][group];
            }
            return null;
        }

        public HeroPerkData GetHeroPerkData(string heroPerkID)
        {
            if (String.IsNullOrEmpty(heroPerkID) || !gameData.HeroPerkData.ContainsKey(heroPerkID))
            {
                return null;
            }
            return gameData.HeroPerkData[heroPerkID];
        }

        public string GetHeroPerkString(string id)
        {
            if (!gameData.HeroPerkStringData.ContainsKey(id))
            {
                return id;
            }
            return gameData.HeroPerkStringData[id].GetLocalizedString();
        }

        public ResourceCollection GetHeroPerkUpgradeCost(HeroPerkData heroPerk)
        {
            // Built from a type/amount pair of strings: a resourceCost of 3 gives the perk upgrade
            // resource type with amount "3".
            return new ResourceCollection(this, new string[] { Rules.heroPerkUpgradeResourceType, heroPerk.resourceCost.ToString() });
        }

        public bool IsHeroPerkUnlocked(string heroPerkID)
        {
            // Ownership is checked before the era, so a purchased perk stays unlocked outside its
            // required eras.
            if (purchasedHeroPerks.Contains(heroPerkID))
            {
                return true;
            }

            // heroPerkID must name existing perk data; the era check below reads from it directly.
            HeroPerkData heroPerk = GetHeroPerkData(heroPerkID);

            // check hero perk era is enabled, explicitly rather than via the unlock check below:
            if (!IsRequiredEra(heroPerk.requiredEras))
            {
                return false;
            }

            // 1. explicit unlocking is given priority - sometimes way down the line
            // we want to be able to unlock something without completing smaller hero perks first
            if (unlockStates[UnlockType.HeroPerks].ContainsKey(heroPerkID))
            {
                // only way we unlock hero perk is an explicit unlock event unlocks this hero perk
                if (!unlockStates[UnlockType.HeroPerks][heroPerkID])
                {
                    return false;
                }
            }
            else if (!heroPerk.startsUnlocked) // if we didn't explicitly unlock, check if it's a default perk
            {
                return false;
            }

            // 2. if it is unlocked in terms of unlock events, we need to make a ladder
            // so you can't unlock a skill perk before unlocking the prerequisites

            int i = heroPerks[heroPerk.unitClass][heroPerk.group].IndexOf(heroPerk);
            // The perk's position in its class+group list defines the ladder; index 0 has no
            // prerequisite.
            if (i == 0)
            {
                // this is the base perk for this group, it's unlocked
                return true;
            }

            // get the previous hero perk for this specific class+group
            // ex: for Martyr Mk1:
            // 1. Get Shield Bearers line ('Martyr')
            // 2. Get index of 'Mk1' (indexOf)
            // 3. Get index of 'Mk1' - 1, i.e. the previous perk in the line = Tier4
            // 4. Check that ID -> Tier4
            HeroPerkData prevHeroPerkData = heroPerks[heroPerk.unitClass][heroPerk.group][i - 1];
            // The previous perk must be purchased, not merely unlocked, before this one counts as
            // unlocked.
            return purchasedHeroPerks.Contains(prevHeroPerkData.id);
        }

        public bool PurchaseHeroPerk(HeroPerkData heroPerk)
        {
            // An owned perk returns false without charging.
            if (!purchasedHeroPerks.Contains(heroPerk.id))
            {
                // Only ownership and cost are checked here, not IsHeroPerkUnlocked.
                ResourceCollection resourceCost = GetHeroPerkUpgradeCost(heroPerk);
                if (playerResources >= resourceCost)
                {
                    // The cost is taken before the perk is granted and its unlock events fire.
                    ChangePlayerResources(-resourceCost);
                    ObtainHeroPerk(heroPerk);

                    PlayerProfile.Achievements.RecordUnlockHeroPerk();
                    return true;
                }
            }
            return false;
        }

        private void ObtainAllHeroPerksThatStartPurchased()
        {
            // These perks are granted without cost and without the ladder or era checks.
            foreach (HeroPerkData hpd in gameData.HeroPerkData.Values)
            {
                if (hpd.startsPurchased)
                {
                    ObtainHeroPerk(hpd);
                }
            }
        }

        private void ObtainHeroPerk(HeroPerkData heroPerk)
        {
            // Repeat calls do nothing, so the perk's unlock events fire only on the first grant.
            if (!purchasedHeroPerks.Contains(heroPerk.id))
            {
                purchasedHeroPerks.Add(heroPerk.id);
                TriggerUnlocks(UnlockType.HeroPerks, heroPerk.unlockHeroPerks, null, null);
            }
        }

        public int GetLastPurchasedHeroPerkForGroup(string unitClass, string group)
        {
            List<HeroPerkData> heroPerkList = heroPerks[unitClass][group];
            // Searches from the end, so the highest purchased index wins even if earlier perks
            // were skipped; -1 means none.
            for (int i = heroPerkList.Count - 1; i >= 0; i--)
            {
                if (purchasedHeroPerks.Contains(heroPerkList[i].id))
                {
                    return i;
                }
            }
            return -1;
        }

        public EraData GetNextEraHeroPerkIsAvailable(HeroPerkData heroPerkData)
        {
            if (heroPerkData == null)
            {
                return null;
            }

            List<EraData> eras = GetAllEras();
            int currEraIndex = eras.IndexOf(GetCurrentEra());
            int totalNumEras = eras.Count;
            for (int eraIndex = currEraIndex + 1; eraIndex < totalNumEras; eraIndex++)
            {
                EraData nextEra = eras[eraIndex];
                if (heroPerkData.RequiredErasHashSet.Contains(nextEra.id))
                {
                    return nextEra;
                }
            }
            return null;
        }

        public bool CanAHeroPerkBePurchased()
        {
            foreach (string unitClass in Rules.playerUnitClasses)
            {
                foreach (string group in GetAllHeroPerkGroupsForUnitClass(unitClass))
                {
                    // Groups come from GetAllHeroPerkGroupsForUnitClass, so the list lookup here
                    // never misses.
                    foreach (HeroPerkData heroPerk in GetHeroPerkListForGroup(unitClass, group))
                    {
                        if (IsHeroPerkUnlocked(heroPerk.id) && PlayerResources >= GetHeroPerkUpgradeCost(heroPerk))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        // camaraderie:

        public int GetMaximumAffectionReached(Unit firstUnit, Unit secondUnit)
        {
            // Pair keys are the two ids joined; lookups try both orders because the stored order
            // depends on which unit came first when the pair was created.
            string idKey = firstUnit.ID + secondUnit.ID;
            if (unitMaxAffections.ContainsKey(idKey))
            {
                return unitMaxAffections[idKey];
            }

            // because we use CamaraderieUnlockData and it is using (unitClass1 + unitClass2)
            // we need to check both kinds of index in case we got ut backwards
            string idKeyBackwards = secondUnit.ID + firstUnit.ID;
            if (unitMaxAffections.ContainsKey(idKeyBackwards))
            {
                return unitMaxAffections[idKeyBackwards];
            }

            // they haven't done anything together yet at all
            return 0;
        }
        public int GetNumberOfAffectionAchievementsUnlocked(Unit firstUnit, Unit secondUnit)
        {
            int achievementsUnlocked = 0;
            int currentMaxAffection = GetMaximumAffectionReached(firstUnit, secondUnit);
            List<CamaraderieUnlockData> all = GetCamaraderieUnlockData(firstUnit, secondUnit);
            if (all != null)
            {
                foreach (CamaraderieUnlockData cud in all)
                {
                    // if the max affection achieved is above the required affection of this achievement
                    // it must have been unlocked
                    if (currentMaxAffection >= cud.requiredAffection)
                    {
                        achievementsUnlocked++;
                    }
                }
            }
            return achievementsUnlocked;
        }

        public int GetTotalNumberOfAffectionAchievements(Unit firstUnit, Unit secondUnit)
        {
            List<CamaraderieUnlockData> all = GetCamaraderieUnlockData(firstUnit, secondUnit);
            if (all == null)
            {
                return 0;
            }

            return all.Count;
        }

        public float[] GetAffectionAchievementIntervals(Unit firstUnit, Unit secondUnit)
        {
            List<CamaraderieUnlockData> all = GetCamaraderieUnlockData(firstUnit, secondUnit);
            if (all == null || all.Count == 0)
            {
                // Returns null, not an empty array, when the pair has no unlock data.
                return null;
            }

            float[] intervals = new float[all.Count];
            for (int i = 0, l = all.Count; i < l; i++)
            {
                intervals[i] = all[i].requiredAffection;
            }
            return intervals;
        }

        public int GetAffection(Unit firstUnit, Unit secondUnit)
        {
            string idKey = firstUnit.ID + secondUnit.ID;
            if (unitAffections.ContainsKey(idKey))
            {
                return unitAffections[idKey];
            }

            // because we use CamaraderieUnlockData and it is using (unitClass1 + unitClass2)
            // we need to check both kinds of index in case we got ut backwards
            string idKeyBackwards = secondUnit.ID + firstUnit.ID;
            if (unitAffections.ContainsKey(idKeyBackwards))
            {
                return unitAffections[idKeyBackwards];
            }
            
            // A pair with no stored affection reads as 0.
            return 0;
        }
        public void ModAffection(Unit firstUnit, Unit secondUnit, int amount)
        {
            int maxPossibleAffection = GetMaximumPossibleAffection(firstUnit, secondUnit);

            string idKey = firstUnit.ID + secondUnit.ID;
            if (unitAffections.ContainsKey(idKey))
            {
                // Affection is capped at the highest threshold for the pair: with thresholds 2, 5
                // and 8, a value of 7 plus 5 becomes 8. A pair with no unlock data has a cap of 0.
                unitAffections[idKey] = (unitAffections[idKey] + amount).ClampMax(maxPossibleAffection);
                // The key actually stored is passed on, so the max is tracked under the same order
                // as the affection.
                CheckMaxAffection(firstUnit, secondUnit, idKey, unitAffections[idKey]);
                return;
            }

            // because we use CamaraderieUnlockData and it is using (unitClass1 + unitClass2)
            // we need to check both kinds of index in case we got ut backwards
            string idKeyBackwards = secondUnit.ID + firstUnit.ID;
            if (unitAffections.ContainsKey(idKeyBackwards))
            {
                unitAffections[idKeyBackwards] = (unitAffections[idKeyBackwards] + amount).ClampMax(maxPossibleAffection);
                CheckMaxAffection(firstUnit, secondUnit, idKeyBackwards, unitAffections[idKeyBackwards]);
                return;
            }

            // doesn't exist yet, so just use it as theyr'e now
            string newIDKey = firstUnit.ID + secondUnit.ID;
            unitAffections[newIDKey] = amount.ClampMax(maxPossibleAffection);
            CheckMaxAffection(firstUnit, secondUnit, newIDKey, unitAffections[newIDKey]);
        }

        public int GetMaximumPossibleAffection(Unit firstUnit, Unit secondUnit)
        {
            List<CamaraderieUnlockData> all = GetCamaraderieUnlockData(firstUnit, secondUnit);
            if (all != null && all.Count > 0)
            {
                // this is already sorted by affection, ascending
                return all[all.Count - 1].requiredAffection;
            }

            return 0;
        }

        private void CheckMaxAffection(Unit firstUnit, Unit secondUnit, string key, int currentAffection)
        {
            // we might query for other pairs too
            if (!unitMaxAffections.ContainsKey(key))
            {
                // Seeding with 0 lets the comparison below run on the first call for this key, so
                // any positive affection counts as a new max.
                unitMaxAffections[key] = 0;
            }

            // if they're top affection is more than before
            // then grants unlocks
            if (unitMaxAffections[key] < currentAffection)
            {
                int previousMaxAffection = unitMaxAffections[key];
                unitMaxAffections[key] = currentAffection;

                List<CamaraderieUnlockData> all = GetCamaraderieUnlockData(firstUnit, secondUnit);
                // this function expects all to be already sorted
                if (all != null)
                {
                    foreach (CamaraderieUnlockData cud in all)
                    {
                        // we have to use slightly different logic than the intervals from data
                        // used in GetAffectionAchievementIntervalsUnlocked because needs to be 'discrete'
                        // so can't just do [currentMaxAffection >= cud.requiredAffection]
                        // since that would trigger every single time you got the same affection
                        // (like going from 8/3 to 8/5)
                        if (cud.requiredAffection > previousMaxAffection &&
                            cud.requiredAffection <= currentAffection)
                        {
                            PlayerProfile.Achievements.RecordUnlockCamaraderieLevel();
                            GrantCamaraderieUnlock(firstUnit, secondUnit, cud);
                        }
                    }
                }
            }
        }

        private void GrantCamaraderieUnlock(Unit firstUnit, Unit secondUnit, CamaraderieUnlockData camaraderieUnlockData)
        {
            // firstUnit ALWAYS has unitClass1 in the CamaraderieUnlockData
            if (firstUnit.UnitClassData.id == camaraderieUnlockData.unitClass2)
            {
                Unit swap = firstUnit;
                firstUnit = secondUnit;
                secondUnit = swap;
            }

            List<Trait> unitClass1UnlockedTraits = new List<Trait>();
            List<Trait> unitClass2UnlockedTraits = new List<Trait>();
            List<UnitData> unlockedUnits = new List<UnitData>();
            GameElementCollection<Combo> unlockableCombos = new GameElementCollection<Combo>(null);

            // Removals run before additions, so a trait listed both for removal and as a reward
            // ends up present.
            foreach (string traitToRemove in camaraderieUnlockData.unitClass1RemoveTraits)
            {
                // remove traits with this ID
                firstUnit.RemoveTraits((UnitTrait t) => { return t.Trait.TraitData.id == traitToRemove; }, null);
            }

            foreach (string traitToRemove in camaraderieUnlockData.unitClass2RemoveTraits)
            {
                // remove traits with this ID
                secondUnit.RemoveTraits((UnitTrait t) => { return t.Trait.TraitData.id == traitToRemove; }, null);
            }

            foreach (string traitID in camaraderieUnlockData.unitClass1UnlockedTraits)
            {
                Trait trait = Game.GetTrait(traitID);
                if (trait != null)
                {
                    // give this guy the reward trait(s)
                    firstUnit.AddTrait(trait, UnitTrait.TraitPriority.Normal);
                    unitClass1UnlockedTraits.Add(trait);
                }
            }

            foreach (string traitID in camaraderieUnlockData.unitClass2UnlockedTraits)
            {
                Trait trait = Game.GetTrait(traitID);
                if (trait != null)
                {
                    // give the other guy their reward trait(s)
                    secondUnit.AddTrait(trait, UnitTrait.TraitPriority.Normal);
                    unitClass2UnlockedTraits.Add(trait);
                }
            }

            // the first choice to unlock doesn't actually unlock it yet, just gets added to the deck
            foreach (string comboID in camaraderieUnlockData.unlockableCombos)
            {
                ComboData comboData = GetComboData(comboID);
                if (comboData != null)
                {
                    Combo combo = new Combo(comboData, firstUnit, secondUnit);
                    unlockableCombos.Add(combo);
                    PlayerProfile.Achievements.RecordUnlockCombo();
                }
            }

            foreach (string unitID in camaraderieUnlockData.unlockedUnits)
            {
                UnitData unitData = Game.GetUnitData(unitID);
                if (unitData != null)
                {
                    // Immediately unlock (permanently) these units
                    unlockStates[UnlockType.Units][unitData.id] = true;
                    unlockedUnits.Add(unitData);
                    // Recorded both for this game and as a new-hero flag, which ClearNewHeroFlag
                    // removes later.
                    currentGameHeroUnlocks.Add(unitData.id);
                    newHeroUnlocks.Add(unitData.id);
                }
            }

            foreach (string metaPurchasedUnlockID in camaraderieUnlockData.unlockedMetaPurchasedUnlocks)
            {
                MetaPurchasedUnlockData metaPurchasedUnlockData = Game.GetMetaUnlockData(metaPurchasedUnlockID);
                if (metaPurchasedUnlockData != null)
                {
                    // Immediately unlock (permanently) these meta unlocks
                    unlockStates[UnlockType.MetaPurchasedUnlocks][metaPurchasedUnlockData.id] = true;

                    foreach (string unitID in metaPurchasedUnlockData.unlockUnits)
                    {
                        UnitData unitData = Game.GetUnitData(unitID);
                        if (unitData != null)
                        {
                            unlockedUnits.Add(unitData);
                            PlayerProfile.Achievements.RecordUnlockProgeny();
                        }
                    }
                }
            }

            GameElementCollection<DialogueText> dialogueBoxes = new GameElementCollection<DialogueText>(null);
            if (!String.IsNullOrEmpty(camaraderieUnlockData.triggerDialogue))
            {
                if (Game.HasDialogueTextData(camaraderieUnlockData.triggerDialogue))
                {
                    string unlockID = DialogueText.GetUniqueCamaraderieID(camaraderieUnlockData.triggerDialogue, firstUnit.UnitData.id, secondUnit.UnitData.id);
                    string unlockIDBackwards = DialogueText.GetUniqueCamaraderieID(camaraderieUnlockData.triggerDialogue, secondUnit.UnitData.id, firstUnit.UnitData.id);
                    // Both argument orders are checked, so a dialogue fires once per pair
                    // whichever unit came first.
                    if (!triggeredCamaraderieDialogues.Contains(unlockID) && !triggeredCamaraderieDialogues.Contains(unlockIDBackwards))
                    {
                        DialogueText single = new DialogueText(this, GetDialogueTextData(camaraderieUnlockData.triggerDialogue), firstUnit, secondUnit, null);
                        // Only the first dialogue's id is recorded; the follow-ups below are added
                        // to the same boxes and are not tracked separately.
                        triggeredCamaraderieDialogues.Add(single.GetUniqueCamaraderieID());
                        dialogueBoxes.Add(single);

                        // now check for follow ups
                        while (!String.IsNullOrEmpty(single.DialogueTextData.nextDialogue))
                        {
                            single = new DialogueText(this, GetDialogueTextData(single.DialogueTextData.nextDialogue), firstUnit, secondUnit, null);
                            dialogueBoxes.Add(single);
                        }
                    }
                }
                else
                {
                    Debug.LogWarningFormat("DialogueText {0} from CamaraderieUnlock ({1},{2},{3}) not found!",
                        camaraderieUnlockData.triggerDialogue,
                        camaraderieUnlockData.unitClass1, camaraderieUnlockData.unitClass2, camaraderieUnlockData.requiredAffection);
                }
            }

            CamaraderieUnlock camaraderieUnlock = new CamaraderieUnlock(this, firstUnit, secondUnit, unitClass1UnlockedTraits, unitClass2UnlockedTraits, unlockedUnits, unlockableCombos, dialogueBoxes);
            // Unlocks that offer combos wait in a queue and only the head is shown, because the
            // player must pick a combo before the next can appear. A count of 1 means nothing else
            // was already on screen.
            if (unlockableCombos.Count > 0)
            {
                pendingCamaraderieUnlocks.Add(camaraderieUnlock);
                if (pendingCamaraderieUnlocks.Count == 1)
                {
                    OnCamaraderieUnlock(pendingCamaraderieUnlocks[0]);
                }
            }
            else
            {
                // Unlocks without combos are shown at once and never queued, even while a combo
                // unlock is still pending.
                OnCamaraderieUnlock(camaraderieUnlock);
            }
        }

        public void SelectCamaraderieUnlockCombo(Combo combo)
        {
            if (pendingCamaraderieUnlocks.Count > 0)
            {
                // The head leaves the queue only once SelectCombo accepts the choice; a rejected
                // combo keeps the same unlock showing.
                if (pendingCamaraderieUnlocks[0].SelectCombo(combo))
                {
                    pendingCamaraderieUnlocks.Remove(0);
                    if (pendingCamaraderieUnlocks.Count > 0)
                    {
                        // Shows the next queued unlock, keeping exactly one combo choice on screen
                        // at a time.
                        OnCamaraderieUnlock(pendingCamaraderieUnlocks[0]);
                    }
                }
            }
        }

        public CamaraderieCardData GetCamaraderieCardData(string id)
        {
            // ids are optional
            if (String.IsNullOrEmpty(id) || !gameData.CamaraderieCardData.ContainsKey(id))
            {
                return null;
            }
            return gameData.CamaraderieCardData[id];
        }

        public CamaraderieCardTypeData GetCamaraderieCardTypeData(string id)
        {
            // ids are optional
            if (String.IsNullOrEmpty(id) || !gameData.CamaraderieCardTypeData.ContainsKey(id))
            {
                return null;
            }
            return gameData.CamaraderieCardTypeData[id];
        }

        public CamaraderieCardReactionData GetCamaraderieCardReactionData(string id)
        {
            // ids are optional
            if (String.IsNullOrEmpty(id) || !gameData.CamaraderieCardReactionData.ContainsKey(id))
            {
                return null;
            }
            return gameData.CamaraderieCardReactionData[id];
        }

        public IEnumerable<CamaraderieManeuverData> GetAllCamaraderieManeuverData()
        {
            foreach (KeyValuePair<string, CamaraderieManeuverData> kvp in gameData.CamaraderieManeuverData)
            {
                yield return kvp.Value;
            }
        }

        public bool IsCamaraderieManeuverRevealed(CamaraderieManeuverData maneuverData)
        {
            return revealedCamaraderieManeuvers.Contains(maneuverData.id);
        }

        public void RevealCamaraderieManeuver(CamaraderieManeuverData maneuverData)
        {
            revealedCamaraderieManeuvers.Add(maneuverData.id);
        }

        public CamaraderieManeuverData GetCamaraderieManeuverData(string id)
        {
            // ids are optional
            if (String.IsNullOrEmpty(id) || !gameData.CamaraderieManeuverData.ContainsKey(id))
            {
                return null;
            }
            return gameData.CamaraderieManeuverData[id];
        }

        public CamaraderieManeuverConditionData GetCamaraderieManeuverConditionData(string id)
        {
            // ids are optional
            if (String.IsNullOrEmpty(id) || !gameData.CamaraderieManeuverConditionData.ContainsKey(id))
            {
                return null;
            }
            return gameData.CamaraderieManeuverConditionData[id];
        }
    }
}
