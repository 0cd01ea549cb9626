/*
 * Builds the game's quest list by drawing quest data at random, weighted by each quest's weight,
 * from those that are unlocked, under their occurrence limit and allowed by the player squad's
 * unit classes, and then trying to fit every step of the drawn quest onto a planet mission.
 * GenerateQuests drives the run and resets the per-run counters. CanQuestGenerate lays the steps
 * out into the shared generatedQuestSteps list, which GenerateQuests reads straight afterwards to
 * update mission counts and build the Quest. CanQuestStepSpawnOntoMission and CanMapSupportTask
 * decide whether one mission and its map can host a step. Occurrence counts and quests go through
 * Save and Load; the other fields are scratch state reused between calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Adversary;

namespace Peltetix.SRRW.Engine
{
    public class QuestGenerator : GameElement
    {
        /// <summary>
        /// Times each quest id with a positive limit has been generated. It is never cleared by
        /// GenerateQuests or Reset, so limits apply across runs.
        /// </summary>
        private Dictionary<string, int> questOccurrences;

        private GameElementCollection<Quest> quests;
        /// <summary>
        /// Major quests accepted in the current run, compared against Rules.activeMajorQuestLimit.
        /// </summary>
        private int majorQuestCount;
        /// <summary>
        /// Per planet ID, a list parallel to planet.Missions counting quests placed on each mission
        /// in the current run. Entries are created lazily by CanQuestStepSpawnOntoMission, so any
        /// planet in generatedQuestSteps already has one.
        /// </summary>
        private Dictionary<string, List<int>> questCountsByPlanet = new Dictionary<string, List<int>>();

        /// <summary>
        /// Rank IDs already given to a step in the current run, so no two steps share a rank.
        /// </summary>
        private HashSet<string> usedAdversaryRanks = new HashSet<string>();
        /// <summary>
        /// Scratch buffers reused across calls. generatedQuestSteps is cleared at the start of each
        /// CanQuestGenerate call, so its content is valid only until the next call.
        /// </summary>
        private List<MissionData> availableMissions = new List<MissionData>();
        private List<Quest.QuestStep> generatedQuestSteps = new List<Quest.QuestStep>();
        private HashSet<MissionData> usedPlanetMissions = new HashSet<MissionData>();
        private List<IAdversaryHierarchyRank> adversaryRankList = new List<IAdversaryHierarchyRank>();

        /// <summary>
        /// Starts with no occurrences and an empty quest collection.
        /// </summary>
        public QuestGenerator(SRRWGame game) : base(game)
        {
            this.questOccurrences = new Dictionary<string, int>();
            this.quests = new GameElementCollection<Quest>(null);
        }

        /// <summary>
        /// Leaves questOccurrences and quests unassigned, so they stay null until Load assigns
        /// them.
        /// </summary>
        public QuestGenerator(IGameContext context) : base(context)
        {
        }

        public override void Load(SRRWGameSave.GameElementSave save)
        {
            base.Load(save);
            // The save must be a QuestGeneratorSave; with any other type largeSave is null and the
            // next line throws.
            var largeSave = save as SRRWGameSave.QuestGeneratorSave;
            this.questOccurrences = largeSave.LoadQuestOccurrences();
            this.quests = largeSave.LoadQuests();
        }

        public override void Save(SRRWGameSave.GameElementSave save)
        {
            base.Save(save);
            (save as SRRWGameSave.QuestGeneratorSave).SaveQuestOccurrences(this.questOccurrences);
            (save as SRRWGameSave.QuestGeneratorSave).SaveQuests(this.quests);
        }

        public GameElementCollection<Quest>.ReadOnlyCollection AllQuests => this.quests.ReadOnly;

        /// <summary>
        /// Only quests are cleared; occurrence counts still count toward quest limits.
        /// </summary>
        public void Reset()
        {
            this.quests.Clear();
        }

        /// <summary>
        /// Matches active quests whose current step is on this planet and whose step mission is
        /// still in the planet's Missions list.
        /// </summary>
        public List<Quest> GetActiveQuestsOnPlanet(Planet planet)
        {
            List<Quest> activeQuests = new List<Quest>();
            foreach (var quest in this.quests)
            {
                if (quest.IsActive())
                {
                    var current = quest.GetCurrentStep();
                    if (current.planet == planet &&
                        planet.Missions.Contains(current.mission))
                    {
                        activeQuests.Add(quest);
                    }
                }
            }
            return activeQuests;
        }

        /// <summary>
        /// Unlike GetActiveQuestsOnPlanet, this matches the exact mission and does not check
        /// planet.Missions membership.
        /// </summary>
        public List<Quest> GetActiveQuestsInMission(Planet planet, MissionData mission)
        {
            List<Quest> activeQuests = new List<Quest>();
            foreach (var quest in this.quests)
            {
                if (quest.IsActive())
                {
                    var current = quest.GetCurrentStep();
                    if (current.planet == planet &&
                        current.mission == mission)
                    {
                        activeQuests.Add(quest);
                    }
                }
            }
            return activeQuests;
        }

        /// <summary>
        /// Appends to the existing quests rather than replacing them. Each quest data is tried at
        /// most once per run, because the draw removes it whether or not it can be placed.
        /// </summary>
        public void GenerateQuests()
        {
            this.majorQuestCount = 0;
            this.questCountsByPlanet.Clear();
            this.usedAdversaryRanks.Clear();

            List<QuestData> possibleQuests = new List<QuestData>(this.Game.GetAllQuests());
            // Iterates backwards so RemoveAt does not shift items that are still to be checked.
            for (int i = possibleQuests.Count - 1; i >= 0; i--)
            {
                if (!this.IsQuestAvailable(possibleQuests[i].id))
                {
                    possibleQuests.RemoveAt(i);
                }
            }

            int totalWeight = 0;
            foreach (QuestData quest in possibleQuests)
            {
                totalWeight += quest.weight;
            }

            while (possibleQuests.Count > 0)
            {
                // Range with int arguments excludes the maximum, giving 0..totalWeight-1. For
                // example, weights 3, 1, 2 give a total of 6. A roll of 4 passes the first quest
                // (4-3=1) and the second (1-1=0), then 0<2 picks the third.
                int selectedWeight = UnityEngine.Random.Range(0, totalWeight);
                QuestData selectedQuest = null;

                for (int i = 0; i < possibleQuests.Count; i++)
                {
                    if (selectedWeight >= possibleQuests[i].weight)
                    {
                        selectedWeight -= possibleQuests[i].weight;
                    }
                    else
                    {
                        selectedQuest = possibleQuests[i];
                        possibleQuests.RemoveAt(i);
                        totalWeight -= selectedQuest.weight;
                        break;
                    }
                }
                
                // Stays null only when no remaining quest has weight above the remainder, for
                // example when every remaining quest has weight zero (Range(0,0) returns 0). Such
                // quests are never drawn, so the loop ends.
                if (selectedQuest == null)
                {
                    break;
                }

                if (this.CanQuestGenerate(selectedQuest))
                {
                    // Only limited quests are tracked, matching the check in IsQuestAvailable.
                    if (selectedQuest.limit > 0)
                    {
                        if (!this.questOccurrences.ContainsKey(selectedQuest.id))
                        {
                            this.questOccurrences[selectedQuest.id] = 0;
                        }
                        this.questOccurrences[selectedQuest.id]++;
                    }

                    if (selectedQuest.major)
                    {
                        this.majorQuestCount++;
                    }

                    // Mission counts are committed only after all steps are placed, so a failed
                    // attempt leaves capacity untouched for later quests.
                    foreach (var step in this.generatedQuestSteps)
                    {
                        int missionIndex = step.planet.Missions.IndexOf(step.mission);
                        this.questCountsByPlanet[step.planet.ID][missionIndex]++;
                    }

                    this.quests.Add(new Quest(this, selectedQuest, this.generatedQuestSteps));
                    this.Game.LockQuests(selectedQuest.lockQuests);
                }
            }
        }

        /// <summary>
        /// A missing occurrence entry counts as zero uses. The squad must hold every required class
        /// and none of the restricted ones.
        /// </summary>
        private bool IsQuestAvailable(string questID)
        {
            var data = this.Game.GetQuestData(questID);
            if (!this.Game.IsQuestUnlocked(questID))
            {
                return false;
            }
            if (data.limit > 0)
            {
                if (this.questOccurrences.ContainsKey(questID))
                {
                    if (this.questOccurrences[questID] >= data.limit)
                    {
                        return false;
                    }
                }
            }
            foreach (string className in data.requiredUnitClasses)
            {
                if (!this.Game.PlayerSquad.HasUnitClass(this.Game.GetUnitClassData(className)))
                {
                    return false;
                }
            }
            foreach (string className in data.restrictedUnitClasses)
            {
                if (this.Game.PlayerSquad.HasUnitClass(this.Game.GetUnitClassData(className)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Places steps in order and fails at the first step that finds no free rank or no suitable
        /// mission. On success generatedQuestSteps holds one entry per step.
        /// </summary>
        private bool CanQuestGenerate(QuestData quest)
        {
            // Reject when too many major quests
            if (quest.major && this.majorQuestCount >= this.Game.Rules.activeMajorQuestLimit)
            {
                return false;
            }

            this.generatedQuestSteps.Clear();
            this.usedPlanetMissions.Clear();

            // The search starts at the root planet set and only moves forward through
            // NextPlanetSet, never back. A later step therefore never lands in an earlier set than
            // the step before it.
            PlanetSet currentPlanetSet = this.Game.RootPlanetSet;
            Planet previousPlanet = null;
            bool previousRetain = false;

            // Try to fit every step onto missions
            foreach (var step in this.Game.GetQuestSteps(quest.id))
            {
                bool found = false;
                Adversary.Adversary chosenAdversary = null;
                // Choose a rank, return if failed
                if (step.adversaryRanks.Length > 0)
                {
                    // Candidate ranks must be unused in this run and have a living adversary; one
                    // is picked at random and marked used.
                    this.adversaryRankList.Clear();
                    for (int i = 0, n = step.adversaryRanks.Length; i < n; i++)
                    {
                        var rank = this.Game.AdversaryHierarchy.GetRank(step.adversaryRanks[i]);
                        if (!this.usedAdversaryRanks.Contains(rank.ID) &&
                            rank.Adversary != null &&
                            !rank.Adversary.Killed)
                        {
                            this.adversaryRankList.Add(rank);
                        }
                    }
                    if (this.adversaryRankList.Count > 0)
                    {
                        var rank = this.adversaryRankList.RandomElement();
                        this.usedAdversaryRanks.Add(rank.ID);
                        chosenAdversary = rank.Adversary as Adversary.Adversary;
                    }
                    else
                    {
                        return false;
                    }
                }

                // Test planet sets until we find a valid planet and mission for this step
                while (!found && currentPlanetSet != null)
                {
                    // Within one set, once a step is placed, later steps must use that same
                    // planet, because previousPlanet is set. Only moving to the next set resets
                    // previousPlanet to null and lets the planet change.
                    foreach (var planet in currentPlanetSet.Planets.Randomized)
                    {
                        if ((previousPlanet == null || previousPlanet == planet) &&
                            step.RequiredPlanets.Contains(planet.ID))
                        {
                            // Check this planet
                            this.availableMissions.Clear();
                            this.availableMissions.AddRange(planet.Missions);
                            // Shuffles a copy so the mission choice is random without reordering
                            // planet.Missions.
                            this.availableMissions.Randomize();
                            foreach (var mission in this.availableMissions)
                            {
                                // usedPlanetMissions keeps two steps of the same quest off one
                                // mission while they are in the same set.
                                if (!this.usedPlanetMissions.Contains(mission) &&
                                    this.CanQuestStepSpawnOntoMission(planet, mission, step))
                                {
                                    found = true;
                                    this.generatedQuestSteps.Add(new Quest.QuestStep
                                    {
                                        planet = planet,
                                        mission = mission,
                                        adversary = chosenAdversary,
                                        step = step
                                    });
                                    this.usedPlanetMissions.Add(mission);
                                    previousPlanet = planet;
                                    // Taken from the step just placed; it decides whether the next
                                    // step may move on to a later set when it cannot fit here.
                                    previousRetain = step.retainPreviousPlanet;
                                    break;
                                }
                            }
                            if (found)
                            {
                                break;
                            }
                        }
                    }

                    // Return if couldn't find a valid spawn, or can't move to the next planet
                    if (!found)
                    {
                        // If the previous step requires its planet to be kept, moving sets is not
                        // allowed and the quest fails. Otherwise the search moves to the next set
                        // and the mission and planet constraints are reset.
                        if (previousRetain)
                        {
                            return false;
                        }
                        else
                        {
                            this.usedPlanetMissions.Clear();
                            currentPlanetSet = currentPlanetSet.NextPlanetSet;
                            previousPlanet = null;
                        }
                    }
                }

                // Return if spawn not found
                if (!found)
                {
                    return false;
                }
            }
            return true;
        }

        private bool CanQuestStepSpawnOntoMission(Planet planet, MissionData mission, QuestStepData step)
        {
            if (!this.questCountsByPlanet.ContainsKey(planet.ID))
            {
                // Creates zeroed counts sized to the planet's mission list, so missionIndex below
                // can index it.
                this.questCountsByPlanet[planet.ID] = new List<int>();
                this.questCountsByPlanet[planet.ID].AddRange(new int[planet.Missions.Count]);
            }
            int missionIndex = planet.Missions.IndexOf(mission);

            // Reject if the mission cant have more quests
            if (mission.activeQuestLimit >= 0 &&
                this.questCountsByPlanet[planet.ID][missionIndex] >= mission.activeQuestLimit)
            {
                return false;
            }

            // Reject if the difficulty isnt correct
            if (!step.RequiredMissionDifficulties.Contains(mission.Difficulty))
            {
                return false;
            }

            // Check if the map can support the tasks
            var mapAssembly = planet.GetMapForMission(mission);
            // A map asset missing from MapMetaData is logged with its context and treated as
            // unsupported instead of throwing.
            var mapData = this.Game.GetMapData(mapAssembly.map);
            if (!this.Game.MapMetaData.maps.ContainsKey(mapData.mapAsset))
            {
                Debug.LogErrorFormat(
                    "Map Asset \"{0}\" in Map Assembly \"{1}\" not found in MapMetaData!\n(Planet: \"{2}\", Mission: \"{3}\", Quest: \"{4}\", Step: \"{5}\")",
                    mapData.mapAsset, mapAssembly.id, planet.PlanetData.id, mission.id, step.questID, step.step
                );
                return false;
            }
            var metaData = this.Game.MapMetaData.maps[mapData.mapAsset];
            // Each task must exist and be supported by the map; a step with no mapTasks passes.
            foreach (string taskID in step.mapTasks)
            {
                // Check if the quest has its required tasks
                if (!this.Game.HasMapTask(taskID))
                {
                    return false;
                }

                // Check if the map can support the task
                var taskData = this.Game.GetMapTaskData(taskID);
                if (!this.CanMapSupportTask(metaData, taskData))
                {
                    return false;
                }
            }

            return true;
        }

        private bool CanMapSupportTask(MapMetaData.MapData metaData, MapTaskData taskData)
        {
            // Only Core and Area tasks can pass. Door, Layer and any other type are always
            // rejected.
            switch (taskData.Type)
            {
                case Map.MapTask.TaskType.Core:
                case Map.MapTask.TaskType.Area:
                    // If the task references a specific area, return if there are no placement points
                    if (!string.IsNullOrEmpty(taskData.contextID))
                    {
                        // With an explicit area, that area must be listed in metaData.areas by
                        // areaID, pass HasArea and have a task point for the placement tags. The
                        // last argument is true only for Core tasks.
                        string areaID = taskData.contextID;
                        bool found = false;
                        foreach (var area in metaData.areas)
                        {
                            if (area.Value.areaID == areaID)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            return false;
                        }
                        if (!metaData.HasArea(areaID))
                        {
                            return false;
                        }
                        if (!metaData.DoesAreaHaveTaskPointForTags(areaID, taskData.PlacementTags, taskData.Type == Map.MapTask.TaskType.Core))
                        {
                            return false;
                        }
                        return true;
                    }

                    // If the task has an area targeting logic, assume its a valid map, and skip checking the placement tags.
                    // The assumption is that, with proper data design, a task using a targeting logic will be compatible in any level that can support that logic.
                    if (!string.IsNullOrEmpty(taskData.contextTargetingLogic))
                    {
                        return true;
                    }

                    // If the task has no areas and tags, check if any area has compatible tag support
                    foreach (var area in metaData.areas)
                    {
                        if (metaData.HasArea(area.Value.areaID) &&
                            metaData.DoesAreaHaveTaskPointForTags(area.Value.areaID, taskData.PlacementTags, taskData.Type == Map.MapTask.TaskType.Core))
                        {
                            return true;
                        }
                    }
                    return false;
                case Map.MapTask.TaskType.Door:
                    return false;
                case Map.MapTask.TaskType.Layer:
                    return false;
                default:
                    return false;
            }
        }

    }
}
