/*
 * Rolls and holds the missions offered on one planet, with the map, adversary and rewards for
 * each. Five lists (missions, missionMaps, missionAdversaries, missionEquipmentRewards,
 * missionResourceRewards) are kept in step, so entry i of each belongs to missions[i]. Every add
 * appends to all five, and every removal takes the same index from each. The constructor rolls
 * fixed missions, then random ones per difficulty, a boss squad and secondary objectives; Load
 * restores all of these from a save instead. Both then subscribe to the game's
 * mission-disconnected event. A map claimed by one mission is removed from candidateMapAssemblies,
 * so later adds can't pick it.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Adversary;
using Peltetix.SRRW.Engine.Camaraderie;
using UnityEngine;

namespace Peltetix.SRRW.Engine
{
    public class Planet : GameElement
    {
        /// <summary>
        /// Data about the planet.
        /// </summary>
        private PlanetData planetData;

        /// <summary>
        /// Candidate map assemblies.
        /// </summary>
        private List<MapAssemblyData> candidateMapAssemblies;

        /// <summary>
        /// The missions for this planet.
        /// </summary>
        private List<MissionData> missions;

        /// <summary>
        /// The map for each mission.
        /// </summary>
        private List<MapAssemblyData> missionMaps;

        /// <summary>
        /// The adversary for each mission.
        /// </summary>
        private GameElementCollection<Adversary.Adversary> missionAdversaries;

        /// <summary>
        /// The equipment reward for each mission.
        /// </summary>
        private List<Equipment> missionEquipmentRewards;

        /// <summary>
        /// The resource reward for each mission.
        /// </summary>
        private List<ResourceCollection> missionResourceRewards;

        /// <summary>
        /// Restricted mission difficulties.
        /// </summary>
        private HashSet<Mission.Difficulty> restrictedMissionDifficulties;

        /// <summary>
        /// The boss squad for this planet.
        /// </summary>
        private SquadData bossSquad;

        /// <summary>
        /// Secondary objectives for this planet.
        /// </summary>
        private GameElementCollection<MissionObjective> secondaryObjectives;

        /// <summary>
        /// Whether to add initial mission triggers, if any.
        /// </summary>
        private bool addInitialMissionTriggers = true;

        /// <summary>
        /// Order matters here: candidate maps are gathered and Randomize is applied before any
        /// mission is added, because each add claims the first viable map in that order. The fixed
        /// missions from planetData.missions go first, so they claim maps before the random easy,
        /// medium and hard picks.
        /// </summary>
        public Planet(IGameContext context, PlanetData planetData) : base(context, planetData)
        {
            this.planetData = planetData;
            this.candidateMapAssemblies = new List<MapAssemblyData>();
            foreach (string candidateMapAssemblyID in planetData.candidateMapAssemblies)
            {
                MapAssemblyData mapAssemblyData = Game.GetMapAssemblyData(candidateMapAssemblyID);
                // IDs with no map assembly data are skipped rather than added as null.
                if (mapAssemblyData != null)
                {
                    this.candidateMapAssemblies.Add(mapAssemblyData);
                }
            }
            this.candidateMapAssemblies.Randomize();
            this.missions = new List<MissionData>();
            this.missionMaps = new List<MapAssemblyData>();
            this.missionAdversaries = new GameElementCollection<Adversary.Adversary>(null);
            this.missionEquipmentRewards = new List<Equipment>();
            this.missionResourceRewards = new List<ResourceCollection>();
            this.AddMissions(planetData.missions);
            // Unity's integer Random.Range excludes its maximum, so a min of 2 and a max of 4 asks
            // for 2 or 3 easy missions, and equal bounds give exactly the minimum. The count is
            // only a request: fewer are added when candidates run out.
            this.AddMissions(Mission.Difficulty.Easy, Random.Range(planetData.MinEasyMissions, planetData.MaxEasyMissions));
            this.AddMissions(Mission.Difficulty.Medium, Random.Range(planetData.MinMediumMissions, planetData.MaxMediumMissions));
            this.AddMissions(Mission.Difficulty.Hard, Random.Range(planetData.MinHardMissions, planetData.MaxHardMissions));
            this.restrictedMissionDifficulties = new HashSet<Mission.Difficulty>();
            // Each listed difficulty is parsed with None as the fallback. The set is only read by
            // IsMissionRestricted, so restricted missions are still rolled above.
            foreach (string missionDifficulty in planetData.restrictMissionsByDifficulty)
            {
                this.restrictedMissionDifficulties.Add(missionDifficulty.ToEnum<Mission.Difficulty>(Mission.Difficulty.None));
            }

            // One boss squad ID is drawn at random from the planet data and looked up.
            this.bossSquad = Game.GetEnemySquadData(planetData.bossSquads.RandomElement());
            this.secondaryObjectives = new GameElementCollection<MissionObjective>(null);
            // The data's list is copied so that picks can be removed without changing planetData.
            List<string> availableSecondaryObjectives = new List<string>(planetData.secondaryObjectives);
            // An ID with no objective data is not counted: i-- makes the loop draw again. The loop
            // still ends because each pass removes one ID. For example, with a count of 2 and IDs
            // A, B and C where B is unknown, drawing B, then A, then C yields two objectives. If
            // too few IDs are valid, the list empties first and fewer objectives are added.
            for (int i = 0; i < planetData.secondaryObjectiveCount && availableSecondaryObjectives.Count > 0; i++)
            {
                string nextObjectiveID = availableSecondaryObjectives.RemoveRandomElement();
                if (Game.HasMissionObjective(nextObjectiveID))
                {
                    this.secondaryObjectives.Add(new MissionObjective(this, Game.GetMissionObjectiveData(nextObjectiveID)));
                }
                else
                {
                    i--;
                }
            }

            // The subscription happens only after all lists exist, since the handler indexes into
            // them.
            this.ConnectToGame();
        }

        /// <summary>
        /// Leaves every field unset; Load must run next to fill the lists and connect to the game.
        /// </summary>
        public Planet(IGameContext context)
            : base(context)
        {
        }

        /// <summary>
        /// Restores each list from the save instead of rolling again, so the saved alignment of the
        /// five mission lists is kept.
        /// </summary>
        public override void Load(SRRWGameSave.GameElementSave save)
        {
            base.Load(save);
            SRRWGameSave.PlanetSave planetSave = save as SRRWGameSave.PlanetSave;
            this.planetData = planetSave.LoadPlanetData();
            this.candidateMapAssemblies = planetSave.LoadCandidateMapAssemblies();
            this.missions = planetSave.LoadMissions();
            this.missionMaps = planetSave.LoadMissionMaps();
            this.missionAdversaries = planetSave.LoadMissionAdversaries();
            this.missionEquipmentRewards = planetSave.LoadMissionEquipmentRewards();
            this.missionResourceRewards = planetSave.LoadMissionResourceRewards();
            this.restrictedMissionDifficulties = planetSave.LoadRestrictedMissionDifficulties();
            this.bossSquad = planetSave.LoadBossSquad();
            this.secondaryObjectives = planetSave.LoadSecondaryObjectives();
            this.addInitialMissionTriggers = planetSave.LoadAddInitialMissionTriggers();
            this.ConnectToGame();
        }

        public override void Save(SRRWGameSave.GameElementSave save)
        {
            base.Save(save);
            (save as SRRWGameSave.PlanetSave).SavePlanetData(this.planetData);
            (save as SRRWGameSave.PlanetSave).SaveCandidateMapAssemblies(this.candidateMapAssemblies);
            (save as SRRWGameSave.PlanetSave).SaveMissions(this.missions);
            (save as SRRWGameSave.PlanetSave).SaveMissionMaps(this.missionMaps);
            (save as SRRWGameSave.PlanetSave).SaveMissionAdversaries(this.missionAdversaries);
            (save as SRRWGameSave.PlanetSave).SaveMissionEquipmentRewards(this.missionEquipmentRewards);
            (save as SRRWGameSave.PlanetSave).SaveMissionResourceRewards(this.missionResourceRewards);
            (save as SRRWGameSave.PlanetSave).SaveRestrictedMissionDifficulties(this.restrictedMissionDifficulties);
            (save as SRRWGameSave.PlanetSave).SaveBossSquad(this.bossSquad);
            (save as SRRWGameSave.PlanetSave).SaveSecondaryObjectives(this.secondaryObjectives);
            (save as SRRWGameSave.PlanetSave).SaveAddInitialMissionTriggers(this.addInitialMissionTriggers);
        }

        /// <summary>
        /// The underlying planet data.
        /// </summary>
        public PlanetData PlanetData { get { return this.planetData; } }

        /// <summary>
        /// The name of this planet.
        /// </summary>
        public string Name { get { return Game.GetMissionString(this.planetData.name); } }

        /// <summary>
        /// The description of this planet.
        /// </summary>
        public string Description { get { return Game.GetMissionString(this.planetData.description); } }

        /// <summary>
        /// The description of this planet's difficulty.
        /// </summary>
        public string DifficultyDescription { get { return Game.GetMissionString(this.planetData.difficultyDescription); } }
        
        /// <summary>
        /// The missions on this planet.
        /// </summary>
        public IReadOnlyList<MissionData> Missions { get { return this.missions; } }

        /// <summary>
        /// The boss squad for this planet.
        /// </summary>
        public SquadData BossSquad { get { return this.bossSquad; } }

        /// <summary>
        /// Secondary objectives for this planet.
        /// </summary>
        public GameElementCollection<MissionObjective>.ReadOnlyCollection SecondaryObjectives { get { return this.secondaryObjectives.ReadOnly; } }
        
        /// <summary>
        /// Whether to add initial mission triggers, if any.
        /// </summary>
        public bool AddInitialMissionTriggers { get { return this.addInitialMissionTriggers; } set { this.addInitialMissionTriggers = value; } }

        /// <summary>
        /// Gets a list of every mission adversary.
        /// </summary>
        public IEnumerable<Adversary.Adversary> GetAllMissionAdversaries()
        {
            // Returns the live collection. Its entries may be null where a mission with no
            // adversary rank candidates was added.
            return this.missionAdversaries;
        }

        /// <summary>
        /// Returns whether this planet is unlocked.
        /// </summary>
        public bool IsUnlocked()
        {
            return this.Game.IsPlanetUnlocked(this.ID);
        }

        /// <summary>
        /// Returns whether the mission is restricted.
        /// </summary>
        public bool IsMissionRestricted(MissionData mission)
        {
            // Restriction depends only on the mission's difficulty, not on whether the mission is
            // on this planet.
            if (this.restrictedMissionDifficulties.Contains(mission.Difficulty))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the map assembly for the provided mission.
        /// </summary>
        public MapAssemblyData GetMapForMission(MissionData mission)
        {
            // Because the lists share indexes, the position found here picks the matching map. A
            // mission not on this planet gives -1 and null.
            int index = this.missions.IndexOf(mission);
            return index < 0 ? null : this.missionMaps[index];
        }

        /// <summary>
        /// Gets the adversary for the provided mission.
        /// </summary>
        public IAdversary GetAdversaryForMission(MissionData mission)
        {
            int index = this.missions.IndexOf(mission);
            return index < 0 ? null : this.missionAdversaries[index];
        }

        /// <summary>
        /// Gets the equipment reward for the provided mission.
        /// </summary>
        public Equipment GetEquipmentRewardForMission(MissionData mission)
        {
            int index = this.missions.IndexOf(mission);
            return index < 0 ? null : this.missionEquipmentRewards[index];
        }

        /// <summary>
        /// Gets the resource reward for the provided mission.
        /// </summary>
        public ResourceCollection GetResourceRewardForMission(MissionData mission)
        {
            int index = this.missions.IndexOf(mission);
            // Unlike the other lookups, an unknown mission yields a new empty ResourceCollection
            // instead of null.
            return index < 0 ? new ResourceCollection(this, new string[0]) : this.missionResourceRewards[index];
        }

        /// <summary>
        /// Removes all missions.
        /// </summary>
        public void RemoveAllMissions()
        {
            // All five lists are cleared together to keep them aligned. Maps already claimed are
            // not returned to candidateMapAssemblies, so later adds can only use the maps still
            // left.
            this.missions.Clear();
            this.missionMaps.Clear();
            this.missionAdversaries.Clear();
            this.missionEquipmentRewards.Clear();
            this.missionResourceRewards.Clear();
        }

        /// <summary>
        /// Adds missions to this planet.
        /// </summary>
        public void AddMissions(params string[] missionIDs)
        {
            // Each ID is skipped if it is locked or already on this planet, so repeated calls with
            // the same IDs add each mission at most once.
            foreach (string missionID in missionIDs)
            {
                if (Game.IsMissionUnlocked(missionID))
                {
                    MissionData missionData = Game.GetMissionData(missionID);
                    if (!this.missions.Contains(missionData))
                    {
                        Adversary.Adversary missionAdversary = ((AdversaryHierarchy)this.Game.AdversaryHierarchy).GetRandomAdversary(missionData.adversaryRankCandidates, this.missionAdversaries, 0, null);
                        // A mission with no rank candidates is accepted whatever
                        // GetRandomAdversary returns, so its adversary entry may be null. A
                        // mission that has candidates needs a non-null adversary.
                        if (missionData.adversaryRankCandidates.Length == 0 || missionAdversary != null)
                        {
                            foreach (MapAssemblyData mapAssemblyData in this.candidateMapAssemblies)
                            {
                                // The first viable map in the randomized order is claimed and
                                // removed. The break right after the removal is needed, because
                                // continuing a foreach over a List after changing it throws. If no
                                // listed map remains, the mission is dropped without error.
                                if (missionData.viableMapAssemblies.Contains(mapAssemblyData.id))
                                {
                                    this.candidateMapAssemblies.Remove(mapAssemblyData);
                                    this.missions.Add(missionData);
                                    this.missionMaps.Add(mapAssemblyData);
                                    this.missionAdversaries.Add(missionAdversary);
                                    // Only the equipment and resource rewards are stored; the
                                    // camaraderie card and unit outputs are discarded.
                                    Game.GenerateReward(missionData.rewardGenerationGroups, this, out Equipment equipmentReward, out CamaraderieCard camaraderieCardReward, out Unit unitReward, out ResourceCollection resourceReward);
                                    this.missionEquipmentRewards.Add(equipmentReward);
                                    this.missionResourceRewards.Add(resourceReward);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds missions with a particular difficulty to this planet.
        /// </summary>
        public void AddMissions(Mission.Difficulty difficulty, int count)
        {
            // Works in two phases. First it collects the indices of missions of this difficulty
            // that could be placed now; then it draws from them at random until count missions are
            // added or the candidates run out.
            Dictionary<Mission.Difficulty, List<MissionData>> missionsByDifficulty = Game.GetMissionsByDifficulty();
            List<int> candidateMissionIndices = new List<int>();
            AdversaryHierarchy adversaryHierarchy = (AdversaryHierarchy)this.Game.AdversaryHierarchy;
            for (int i = 0, count2 = missionsByDifficulty[difficulty].Count; i < count2; i++)
            {
                MissionData missionData = missionsByDifficulty[difficulty][i];
                if (Game.IsMissionUnlocked(missionData.id) && !this.missions.Contains(missionData))
                {
                    bool hasCandidateRanks = false;
                    if (missionData.adversaryRankCandidates.Length == 0)
                    {
                        hasCandidateRanks = true;
                    }
                    else
                    {
                        foreach (string rankID in missionData.adversaryRankCandidates)
                        {
                            // A rank qualifies only if no mission on this planet already has an
                            // adversary of that rank and the rank has a living adversary. One
                            // qualifying rank is enough.
                            Adversary.Adversary existingAdversary = this.missionAdversaries.Find(a => a.Rank.ID == rankID);
                            if (existingAdversary == null)
                            {
                                IAdversaryHierarchyRank rank = adversaryHierarchy.GetRank(rankID);
                                if (rank.Adversary != null && !rank.Adversary.Killed)
                                {
                                    hasCandidateRanks = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (hasCandidateRanks)
                    {
                        bool hasCandidateMaps = false;
                        // A mission with an empty viableMapAssemblies passes this filter, but the
                        // add step below only succeeds with a listed map that is still available.
                        if (missionData.viableMapAssemblies.Length == 0)
                        {
                            hasCandidateMaps = true;
                        }
                        else
                        {
                            foreach (MapAssemblyData mapAssemblyData in this.candidateMapAssemblies)
                            {
                                if (missionData.viableMapAssemblies.Contains(mapAssemblyData.id))
                                {
                                    hasCandidateMaps = true;
                                    break;
                                }
                            }
                        }
                        if (hasCandidateMaps)
                        {
                            candidateMissionIndices.Add(i);
                        }
                    }
                }
            }
            // Candidates were judged before any add, so a map claimed by an earlier pick in this
            // loop can make a later pick fail. A failed pick is not counted (i--), yet the loop
            // still ends because RemoveRandomElement drops the index on every pass. Example: count
            // 2 with candidates P, Q and R, where P's only map is also Q's. Drawing Q succeeds, P
            // then fails and is retried, and R succeeds, giving two missions.
            for (int i = 0; i < count && candidateMissionIndices.Count > 0; i++)
            {
                int index = candidateMissionIndices.RemoveRandomElement();
                MissionData missionData = missionsByDifficulty[difficulty][index];
                bool success = false;
                Adversary.Adversary missionAdversary = adversaryHierarchy.GetRandomAdversary(missionData.adversaryRankCandidates, this.missionAdversaries, 0, null);
                if (missionData.adversaryRankCandidates.Length == 0 || missionAdversary != null)
                {
                    foreach (MapAssemblyData mapAssemblyData in this.candidateMapAssemblies)
                    {
                        if (missionData.viableMapAssemblies.Contains(mapAssemblyData.id))
                        {
                            this.candidateMapAssemblies.Remove(mapAssemblyData);
                            this.missions.Add(missionData);
                            this.missionMaps.Add(mapAssemblyData);
                            this.missionAdversaries.Add(missionAdversary);
                            // As in the ID-based overload, only the equipment and resource rewards
                            // are kept.
                            Game.GenerateReward(missionData.rewardGenerationGroups, this, out Equipment equipmentReward, out CamaraderieCard camaraderieCardReward, out Unit unitReward, out ResourceCollection resourceReward);
                            this.missionEquipmentRewards.Add(equipmentReward);
                            this.missionResourceRewards.Add(resourceReward);
                            success = true;
                            break;
                        }
                    }
                }
                if (!success)
                {
                    i--;
                }
            }
        }

        /// <summary>
        /// Adds missions with a particular difficulty to this planet.
        /// </summary>
        public void AddMissionsByDifficulty(string[] missionDifficulties)
        {
            // Each string asks for one mission, so listing a difficulty twice requests two. A
            // string that doesn't parse falls back to None.
            foreach (string missionDifficultyStr in missionDifficulties)
            {
                Mission.Difficulty missionDifficulty = missionDifficultyStr.ToEnum<Mission.Difficulty>(Mission.Difficulty.None);
                this.AddMissions(missionDifficulty, 1);
            }
        }

        /// <summary>
        /// Unrestricts mission difficulties.
        /// </summary>
        public void UnrestrictMissionDifficulties(string[] missionDifficulties)
        {
            foreach (string missionDifficulty in missionDifficulties)
            {
                // Removing a difficulty that isn't restricted changes nothing.
                this.restrictedMissionDifficulties.Remove(missionDifficulty.ToEnum<Mission.Difficulty>(Mission.Difficulty.None));
            }
        }

        /// <summary>
        /// Checks the missions.
        /// </summary>
        public void CheckMissions()
        {
            // AddMissions skips missions already present, so calling this again only adds listed
            // missions that have been unlocked since, and only while a viable map remains for
            // them.
            this.AddMissions(this.planetData.checkMissions);
        }

        /// <summary>
        /// Connects this planet into the game.
        /// </summary>
        private void ConnectToGame()
        {
            // Every planet subscribes to the same game-wide event, which is why the handler checks
            // the mission's planet.
            this.Game.OnMissionDisconnected += this.OnMissionDisconnected;
        }
        private void OnMissionDisconnected(Mission mission)
        {
            // Disconnects of missions on other planets are ignored.
            if (mission.Planet == this)
            {
                int index = this.missions.IndexOf(mission.MissionData);
                if (index >= 0)
                {
                    // The same index is removed from all five lists to keep them aligned. The
                    // mission's map is not returned to the candidates.
                    this.missions.RemoveAt(index);
                    this.missionMaps.RemoveAt(index);
                    this.missionAdversaries.Remove(index);
                    this.missionEquipmentRewards.RemoveAt(index);
                    this.missionResourceRewards.RemoveAt(index);
                }
            }
        }
    }
}
