/*
 * Serializable save records that flatten runtime game elements (game results, hero chatter, maps
 * and their areas, doors and tasks) into string ids, primitives and lists, and rebuild them
 * through matching Load methods. Each record keeps its own id and a non-serialized back-reference
 * to the owning SRRWGameSave, which Initialize restores after deserialization. Links to other
 * elements go through the save's shared collections (units, maps, missionTriggers) or through the
 * per-map area, door and task collections on MapSave. Static data is looked up by id through
 * save.context.Game. Map-scoped records resolve everything through save.maps[map], so their map id
 * must be set before any other map-scoped Save or Load call.
 */
#pragma warning disable 0649
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using Rewired;
using Cinemachine;
using TMPro;
using DG.Tweening;
using Peltetix.SRRW.Data;
using static Peltetix.SRRW.Engine.SRRWGame;

namespace Peltetix.SRRW.Engine
{
    public partial class SRRWGameSave
    {
        #region Nested Types
        #region Partial Types
        #region Interfaces
        #endregion

        #region Abstract Classes
        /// <summary>
        /// Base for every element save record: the serialized id plus the owning save, through
        /// which Load and Save methods reach shared collections and game data.
        /// </summary>
        [Serializable]
        public abstract class GameElementSave
        {
            #region Serialized Fields
            /// <summary>
            /// Serialized identifier of this record, read and written only through LoadID and
            /// SaveID.
            /// </summary>
            [SerializeField]
            string id;
            #endregion

            #region Non-Serialized Fields
            /// <summary>
            /// Excluded from serialization, so a deserialized record has this unset until
            /// Initialize is called with the owning save; any Load or Save that goes through save
            /// fails before then.
            /// </summary>
            [NonSerialized]
            protected SRRWGameSave save;
            #endregion

            #region Constructors
            /// <summary>
            /// Records built in code get their owner here; records created by deserialization get
            /// it from Initialize instead.
            /// </summary>
            public GameElementSave(SRRWGameSave save)
            {
                this.save = save;
            }
            #endregion

            #region Methods
            #region Public Methods
            /// <summary>
            /// Rebinds the owner after deserialization; overrides such as MapSave.Initialize call
            /// this first and then rebind their nested collections.
            /// </summary>
            public virtual void Initialize(SRRWGameSave save)
            {
                this.save = save;
            }

            /// <summary>
            /// Returns the stored id unchanged, which is null if SaveID was never called.
            /// </summary>
            public string LoadID()
            {
                return id;
            }

            /// <summary>
            /// Overwrites any previous id; no check is made for duplicates.
            /// </summary>
            public void SaveID(string id)
            {
                this.id = id;
            }
            #endregion

            #region Helper Methods
            /// <summary>
            /// Rebuilds a runtime collection from saved ids, resolving each id through
            /// saveCollection.Load in list order, so the element order matches the saved list.
            /// </summary>
            protected GameElementCollection<T1> Load<T1, T2>(List<string> save, SavedGameElementCollection<T1, T2> saveCollection, GameElementCollection<T1>.GetElementIDDelegate idSelector = null) where T1 : GameElement where T2 : GameElementSave
            {
                // The optional id selector is forwarded to the new collection unchanged.
                GameElementCollection<T1> collection = new GameElementCollection<T1>(idSelector);
                // The list must not be null, since Count is read directly; an empty list yields an
                // empty collection.
                int count = save.Count;
                for (int i = 0; i < count; i++)
                    collection.Add(saveCollection.Load(save[i]));
                // Example: ids ["a", "b"] give a two-element collection holding the elements that
                // saveCollection loads for "a" and "b", in that order.
                return collection;
            }

            /// <summary>
            /// Mirror of Load: turns each element into the id string returned by
            /// saveCollection.Save, keeping collection order so that Load restores the same
            /// sequence.
            /// </summary>
            protected List<string> Save<T1, T2>(GameElementCollection<T1> collection, SavedGameElementCollection<T1, T2> saveCollection) where T1 : GameElement where T2 : GameElementSave
            {
                List<string> save = new List<string>();
                int count = collection.Count;
                for (int i = 0; i < count; i++)
                    save.Add(saveCollection.Save(collection[i]));
                return save;
            }
            #endregion
            #endregion
        }
        #endregion

        #region Classes
        public partial class EventStageSave : GameElementSave
        {
            #region Nested Types
            #region Classes
            public partial class SavedEventOptionCollection : SavedGameElementCollection<EventOption, EventOptionSave>
            {
                #region Methods
                #region Public Methods
                /// <summary>
                /// Binds the collection to the save with two factories, one for a blank runtime
                /// EventOption on the save's context and one for a blank EventOptionSave owned by
                /// the same save.
                /// </summary>
                public void Initialize(SRRWGameSave save)
                {
                    Initialize(save, () => new EventOption(save.context), () => new EventOptionSave(save));
                }
                #endregion
                #endregion
            }
            #endregion
            #endregion
        }

        /// <summary>
        /// Flat snapshot of an end-of-run summary: outcome, squad and soulmate lists, timing,
        /// difficulty, resource and combat totals, and the planet and adversary of a failed run.
        /// </summary>
        [Serializable]
        public class GameResultsSave : GameElementSave
        {
            #region Serialized Fields
            [SerializeField]
            bool victory;
            /// <summary>
            /// Stores whatever list reference SavePlayerSquad received, so later changes to that
            /// list show up in this record.
            /// </summary>
            [SerializeField]
            List<GameResults.UnitInfo> playerSquad;
            [SerializeField]
            List<GameResults.SoulmateInfo> soulmates;
            /// <summary>
            /// DateTime kept as its Ticks value so it serializes as a plain long.
            /// </summary>
            [SerializeField]
            long endDate;
            /// <summary>
            /// TimeSpan kept as its Ticks value, for the same reason as endDate.
            /// </summary>
            [SerializeField]
            long totalDuration;
            /// <summary>
            /// Difficulty is saved by id and resolved back through the game's data on load.
            /// </summary>
            [SerializeField]
            string difficulty;
            [SerializeField]
            int totalDna;
            [SerializeField]
            int totalIntel;
            [SerializeField]
            int totalTech;
            [SerializeField]
            int totalCredits;
            [SerializeField]
            int totalEnemiesKilled;
            [SerializeField]
            int totalAdversariesKilled;
            [SerializeField]
            int totalBehemothsKilled;
            [SerializeField]
            float totalDamageDealt;
            [SerializeField]
            float totalDamageReceived;
            [SerializeField]
            float totalArmorDamageDealt;
            [SerializeField]
            float totalTimeStaggered;
            [SerializeField]
            float totalCriticalDamage;
            [SerializeField]
            int totalBreaks;
            /// <summary>
            /// Planet id, or null when SaveFailedPlanet was given no planet.
            /// </summary>
            [SerializeField]
            string failedPlanet;
            [SerializeField]
            GameResults.AdversaryInfo failedAdversary;
            #endregion

            #region Constructors
            public GameResultsSave(SRRWGameSave save) : base(save) { }
            #endregion

            #region Methods
            #region Public Methods
            public bool LoadVictory()
            {
                return victory;
            }

            public List<GameResults.UnitInfo> LoadPlayerSquad()
            {
                return playerSquad;
            }

            public List<GameResults.SoulmateInfo> LoadSoulmates()
            {
                return soulmates;
            }

            /// <summary>
            /// Rebuilds the DateTime from ticks; the DateTimeKind is not stored, so the result
            /// always has Kind Unspecified.
            /// </summary>
            public DateTime LoadEndDate()
            {
                return new DateTime(endDate);
            }

            /// <summary>
            /// Example: a saved value of 600000000 ticks comes back as a one-minute TimeSpan.
            /// </summary>
            public TimeSpan LoadTotalDuration()
            {
                return new TimeSpan(totalDuration);
            }

            /// <summary>
            /// Resolves the stored id through save.context.Game, so it depends on the owner being
            /// set.
            /// </summary>
            public DifficultyData LoadDifficulty()
            {
                return save.context.Game.GetDifficulty(difficulty);
            }

            public int LoadTotalDna()
            {
                return totalDna;
            }

            public int LoadTotalIntel()
            {
                return totalIntel;
            }

            public int LoadTotalTech()
            {
                return totalTech;
            }

            public int LoadTotalCredits()
            {
                return totalCredits;
            }

            public int LoadTotalEnemiesKilled()
            {
                return totalEnemiesKilled;
            }

            public int LoadTotalAdversariesKilled()
            {
                return totalAdversariesKilled;
            }

            public int LoadTotalBehemothsKilled()
            {
                return totalBehemothsKilled;
            }

            public float LoadTotalDamageDealt()
            {
                return totalDamageDealt;
            }

            public float LoadTotalDamageReceived()
            {
                return totalDamageReceived;
            }

            public float LoadTotalArmorDamageDealt()
            {
                return totalArmorDamageDealt;
            }

            public float LoadTotalTimeStaggered()
            {
                return totalTimeStaggered;
            }

            public float LoadTotalCriticalDamage()
            {
                return totalCriticalDamage;
            }

            public int LoadTotalBreaks()
            {
                return totalBreaks;
            }

            /// <summary>
            /// Passes the stored id, possibly null, straight to the game's planet lookup.
            /// </summary>
            public PlanetData LoadFailedPlanet()
            {
                return save.context.Game.GetPlanetData(failedPlanet);
            }

            public GameResults.AdversaryInfo LoadFailedAdversary()
            {
                return failedAdversary;
            }

            public void SaveVictory(bool victory)
            {
                this.victory = victory;
            }

            /// <summary>
            /// Assigns the reference; the list is not copied.
            /// </summary>
            public void SavePlayerSquad(List<GameResults.UnitInfo> playerSquad)
            {
                this.playerSquad = playerSquad;
            }

            public void SaveSoulmates(List<GameResults.SoulmateInfo> soulmates)
            {
                this.soulmates = soulmates;
            }

            /// <summary>
            /// Only Ticks is kept; see LoadEndDate for what that means on reload.
            /// </summary>
            public void SaveEndDate(DateTime endDate)
            {
                this.endDate = endDate.Ticks;
            }

            public void SaveTotalDuration(TimeSpan totalDuration)
            {
                this.totalDuration = totalDuration.Ticks;
            }

            /// <summary>
            /// Requires a non-null difficulty, since its id is read directly.
            /// </summary>
            public void SaveDifficulty(DifficultyData difficulty)
            {
                this.difficulty = difficulty.id;
            }

            public void SaveTotalDna(int totalDna)
            {
                this.totalDna = totalDna;
            }

            public void SaveTotalIntel(int totalIntel)
            {
                this.totalIntel = totalIntel;
            }

            public void SaveTotalTech(int totalTech)
            {
                this.totalTech = totalTech;
            }

            public void SaveTotalCredits(int totalCredits)
            {
                this.totalCredits = totalCredits;
            }

            public void SaveTotalEnemiesKilled(int totalEnemiesKilled)
            {
                this.totalEnemiesKilled = totalEnemiesKilled;
            }

            public void SaveTotalAdversariesKilled(int totalAdversariesKilled)
            {
                this.totalAdversariesKilled = totalAdversariesKilled;
            }

            public void SaveTotalBehemothsKilled(int totalBehemothsKilled)
            {
                this.totalBehemothsKilled = totalBehemothsKilled;
            }

            public void SaveTotalDamageDealt(float totalDamageDealt)
            {
                this.totalDamageDealt = totalDamageDealt;
            }

            public void SaveTotalDamageReceived(float totalDamageReceived)
            {
                this.totalDamageReceived = totalDamageReceived;
            }

            public void SaveTotalArmorDamageDealt(float totalArmorDamageDealt)
            {
                this.totalArmorDamageDealt = totalArmorDamageDealt;
            }

            public void SaveTotalTimeStaggered(float totalTimeStaggered)
            {
                this.totalTimeStaggered = totalTimeStaggered;
            }

            public void SaveTotalCriticalDamage(float totalCriticalDamage)
            {
                this.totalCriticalDamage = totalCriticalDamage;
            }

            public void SaveTotalBreaks(int totalBreaks)
            {
                this.totalBreaks = totalBreaks;
            }

            /// <summary>
            /// Unlike SaveDifficulty, a null planet is accepted and recorded as a null id.
            /// </summary>
            public void SaveFailedPlanet(PlanetData failedPlanet)
            {
                this.failedPlanet = failedPlanet != null ? failedPlanet.id : null;
            }

            public void SaveFailedAdversary(GameResults.AdversaryInfo failedAdversary)
            {
                this.failedAdversary = failedAdversary;
            }
            #endregion
            #endregion
        }

        /// <summary>
        /// Saved form of one chatter line: the speaking unit, its phrase and emotion, and the event
        /// priority it was queued with.
        /// </summary>
        [Serializable]
        public class HeroChatterSave : GameElementSave
        {
            #region Serialized Fields
            /// <summary>
            /// Id string produced by save.units.Save, not the unit itself.
            /// </summary>
            [SerializeField]
            string unit;
            [SerializeField]
            string phrase;
            [SerializeField]
            string emotion;
            [SerializeField]
            EventStage.EventPriority eventPriority;
            #endregion

            #region Constructors
            public HeroChatterSave(SRRWGameSave save) : base(save) { }
            #endregion

            #region Methods
            #region Public Methods
            /// <summary>
            /// Resolves the unit through the save's shared unit collection, so the unit record must
            /// be in that collection.
            /// </summary>
            public Unit LoadUnit()
            {
                return save.units.Load(unit);
            }

            public string LoadPhrase()
            {
                return phrase;
            }

            public string LoadEmotion()
            {
                return emotion;
            }

            public EventStage.EventPriority LoadEventPriority()
            {
                return eventPriority;
            }

            /// <summary>
            /// Stores the id that save.units.Save returns for this unit.
            /// </summary>
            public void SaveUnit(Unit unit)
            {
                this.unit = save.units.Save(unit);
            }

            public void SavePhrase(string phrase)
            {
                this.phrase = phrase;
            }

            public void SaveEmotion(string emotion)
            {
                this.emotion = emotion;
            }

            public void SaveEventPriority(EventStage.EventPriority eventPriority)
            {
                this.eventPriority = eventPriority;
            }
            #endregion
            #endregion
        }

        [Serializable]
        public partial class MapSave : GameElementSave
        {
            #region Nested Types
            #region Classes
            /// <summary>
            /// Saved state of one area in a map: its map, doors, tasks, pending task data,
            /// operation blocks and claimed flag. Doors and tasks are stored as ids inside the
            /// owning map's record, so SaveMap must run before SaveDoors, SaveTasks or
            /// SavePendingAreaTaskSurroundingSource.
            /// </summary>
            [Serializable]
            public class MapAreaSave : GameElementSave
            {
                #region Serialized Fields
                /// <summary>
                /// Ids of MapDoorData entries from game data, not ids of saved doors.
                /// </summary>
                [SerializeField]
                List<string> availableDoorData;
                /// <summary>
                /// Id of the owning map in save.maps; every door and task lookup in this record
                /// goes through it.
                /// </summary>
                [SerializeField]
                string map;
                /// <summary>
                /// Door ids within the owning map's door collection.
                /// </summary>
                [SerializeField]
                List<string> doors;
                [SerializeField]
                List<string> tasks;
                [SerializeField]
                List<string> pendingAreaTasks;
                /// <summary>
                /// Task ids within the owning map's task collection; loading turns a null or empty
                /// entry into a null task, so positions are kept.
                /// </summary>
                [SerializeField]
                List<string> pendingAreaTaskSurroundingSource;
                /// <summary>
                /// Keys and values are saved as two lists paired by index, which the Unity
                /// serializer can store in place of a dictionary.
                /// </summary>
                [SerializeField]
                List<string> operationBlockKeys;
                /// <summary>
                /// Value for the key at the same index in operationBlockKeys.
                /// </summary>
                [SerializeField]
                List<int> operationBlockValues;
                [SerializeField]
                bool claimed;
                #endregion

                #region Constructors
                public MapAreaSave(SRRWGameSave save) : base(save) { }
                #endregion

                #region Methods
                #region Public Methods
                /// <summary>
                /// Resolves the map through the save-wide map collection.
                /// </summary>
                public Map LoadMap()
                {
                    return save.maps.Load(map);
                }

                /// <summary>
                /// Looks up the owning map's record by id and loads each door id from its door
                /// collection.
                /// </summary>
                public GameElementCollection<Map.MapDoor> LoadDoors()
                {
                    return save.maps[map].mapDoors.Load(doors);
                }

                public GameElementCollection<Map.MapTask> LoadTasks()
                {
                    return save.maps[map].mapTasks.Load(tasks);
                }

                public bool LoadClaimed()
                {
                    return claimed;
                }

                /// <summary>
                /// Each stored id is passed to the game's door data lookup, so the result has one
                /// entry per saved id, in the same order.
                /// </summary>
                public List<MapDoorData> LoadAvailableDoorData()
                {
                    List<MapDoorData> savedData = new List<MapDoorData>();
                    int count = availableDoorData.Count;
                    for (int i = 0; i < count; i++)
                        savedData.Add(save.context.Game.GetMapDoorData(availableDoorData[i]));
                    return savedData;
                }

                public List<MapTaskData> LoadPendingAreaTasks()
                {
                    List<MapTaskData> savedData = new List<MapTaskData>();
                    int count = pendingAreaTasks.Count;
                    for (int i = 0; i < count; i++)
                        savedData.Add(save.context.Game.GetMapTaskData(pendingAreaTasks[i]));
                    return savedData;
                }

                /// <summary>
                /// Entries are resolved one by one so that blanks stay in place.
                /// </summary>
                public List<Map.MapTask> LoadPendingAreaTaskSurroundingSource()
                {
                    List<Map.MapTask> surroundingSource = new List<Map.MapTask>();
                    int count = pendingAreaTaskSurroundingSource.Count;
                    for (int i = 0; i < count; i++)
                    {
                        string t = pendingAreaTaskSurroundingSource[i];
                        // A null or empty id becomes a null entry instead of a lookup, so the
                        // loaded list has as many entries as were saved, at the same indices.
                        if (!string.IsNullOrEmpty(t))
                            surroundingSource.Add(save.maps[map].MapTasks.Load(t));
                        else
                            surroundingSource.Add(null);
                    }
                    return surroundingSource;
                }

                /// <summary>
                /// Rebuilds the dictionary by pairing keys and values at the same index.
                /// </summary>
                public Dictionary<string, int> LoadOperationBlocks()
                {
                    Dictionary<string, int> operationBlocks = new Dictionary<string, int>();
                    int count = operationBlockKeys.Count;
                    // Example: keys ["x", "y"] with values [2, 5] give {x: 2, y: 5}. A repeated
                    // key keeps its last value, and a values list shorter than the keys list
                    // throws when i passes its end.
                    for (int i = 0; i < count; i++)
                        operationBlocks[operationBlockKeys[i]] = operationBlockValues[i];
                    return operationBlocks;
                }

                /// <summary>
                /// Records the map id; later door and task calls use it to find the owning map's
                /// record.
                /// </summary>
                public void SaveMap(Map map)
                {
                    this.map = save.maps.Save(map);
                }

                /// <summary>
                /// Depends on map already being set, since the owning map's record is looked up by
                /// that id.
                /// </summary>
                public void SaveDoors(GameElementCollection<Map.MapDoor> doors)
                {
                    this.doors = save.maps[map].mapDoors.Save(doors);
                }

                public void SaveTasks(GameElementCollection<Map.MapTask> tasks)
                {
                    this.tasks = save.maps[map].mapTasks.Save(tasks);
                }

                public void SaveClaimed(bool claimed)
                {
                    this.claimed = claimed;
                }

                /// <summary>
                /// Replaces the stored list with the id of each entry; every entry must be
                /// non-null.
                /// </summary>
                public void SaveAvailableDoorData(List<MapDoorData> availableDoorData)
                {
                    this.availableDoorData = new List<string>();
                    int count = availableDoorData.Count;
                    for (int i = 0; i < count; i++)
                        this.availableDoorData.Add(availableDoorData[i].id);
                }

                public void SavePendingAreaTasks(List<MapTaskData> pendingAreaTasks)
                {
                    this.pendingAreaTasks = new List<string>();
                    int count = pendingAreaTasks.Count;
                    for (int i = 0; i < count; i++)
                        this.pendingAreaTasks.Add(pendingAreaTasks[i].id);
                }

                /// <summary>
                /// Each task, null included, is handed to the owning map's task collection; the
                /// resulting strings keep list order.
                /// </summary>
                public void SavePendingAreaTaskSurroundingSource(List<Map.MapTask> pendingAreaTaskSurroundingSource)
                {
                    this.pendingAreaTaskSurroundingSource = new List<string>();
                    int count = pendingAreaTaskSurroundingSource.Count;
                    for (int i = 0; i < count; i++)
                        this.pendingAreaTaskSurroundingSource.Add(save.maps[map].MapTasks.Save(pendingAreaTaskSurroundingSource[i]));
                }

                /// <summary>
                /// Rebuilds both lists from scratch, so entries from an earlier save do not
                /// survive.
                /// </summary>
                public void SaveOperationBlocks(Dictionary<string, int> operationBlocks)
                {
                    operationBlockKeys = new List<string>();
                    operationBlockValues = new List<int>();
                    // Each key is appended together with its value, so index i in both lists
                    // always refers to the same entry.
                    foreach (KeyValuePair<string, int> operationBlock in operationBlocks)
                    {
                        operationBlockKeys.Add(operationBlock.Key);
                        operationBlockValues.Add(operationBlock.Value);
                    }
                }
                #endregion
                #endregion
            }

            /// <summary>
            /// Saved state of one map door: its static data id, owning area and map, door task,
            /// reference id, pending task, and blocking-task pairs. The map id is only set through
            /// SaveMapArea, so that call has to come before SaveDoorTask and SaveBlockingTasks.
            /// </summary>
            [Serializable]
            public class MapDoorSave : GameElementSave
            {
                #region Serialized Fields
                /// <summary>
                /// Id of the door's MapDoorData in game data.
                /// </summary>
                [SerializeField]
                string mapDoorData;
                /// <summary>
                /// Owning map id, derived from the area in SaveMapArea.
                /// </summary>
                [SerializeField]
                string map;
                [SerializeField]
                string mapArea;
                [SerializeField]
                string doorTask;
                [SerializeField]
                string referenceID;
                [SerializeField]
                string pendingDoorTask;
                /// <summary>
                /// Ids of blocked tasks, paired by index with blockingTaskValues.
                /// </summary>
                [SerializeField]
                List<string> blockingTaskKeys;
                /// <summary>
                /// Id of the task blocking the key at the same index.
                /// </summary>
                [SerializeField]
                List<string> blockingTaskValues;
                #endregion

                #region Constructors
                public MapDoorSave(SRRWGameSave save) : base(save) { }
                #endregion

                #region Methods
                #region Public Methods
                public MapDoorData LoadMapDoorData()
                {
                    return save.context.Game.GetMapDoorData(mapDoorData);
                }

                /// <summary>
                /// Looks up the owning map's record first, then the area within its area
                /// collection.
                /// </summary>
                public Map.MapArea LoadMapArea()
                {
                    return save.maps[map].mapAreas.Load(mapArea);
                }

                public Map.MapTask LoadDoorTask()
                {
                    return save.maps[map].mapTasks.Load(doorTask);
                }

                public string LoadReferenceID()
                {
                    return referenceID;
                }
                /// <summary>
                /// A null or empty id means no pending task, so null is returned without a lookup.
                /// </summary>
                public MapTaskData LoadPendingDoorTask()
                {
                    return string.IsNullOrEmpty(pendingDoorTask) ? null : save.context.Game.GetMapTaskData(pendingDoorTask);
                }

                /// <summary>
                /// Rebuilds the blocked-task to blocking-task map, resolving both ids of each pair
                /// in the owning map's task collection.
                /// </summary>
                public Dictionary<Map.MapTask, Map.MapTask> LoadBlockingTasks()
                {
                    Dictionary<Map.MapTask, Map.MapTask> blockingTasks = new Dictionary<Map.MapTask, Map.MapTask>();
                    int count = blockingTaskKeys.Count;
                    for (int i = 0; i < count; i++)
                    {
                        Map.MapTask blockingTask = save.maps[map].mapTasks.Load(blockingTaskKeys[i]);
                        Map.MapTask blockingSource = save.maps[map].mapTasks.Load(blockingTaskValues[i]);
                        // The indexer overwrites, so if two saved keys resolve to the same task,
                        // the later pair wins.
                        blockingTasks[blockingTask] = blockingSource;
                    }
                    return blockingTasks;
                }

                public void SaveMapDoorData(MapDoorData mapDoorData)
                {
                    this.mapDoorData = mapDoorData.id;
                }

                /// <summary>
                /// Sets both ids from one call: the map comes from the area's own Map, and the area
                /// is then saved into that map's record.
                /// </summary>
                public void SaveMapArea(Map.MapArea mapArea)
                {
                    // Must run before the next line, which looks up save.maps by this id.
                    map = save.maps.Save(mapArea.Map);
                    this.mapArea = save.maps[map].mapAreas.Save(mapArea);
                }

                /// <summary>
                /// Uses the map id set by SaveMapArea to choose which map's task collection
                /// receives the task.
                /// </summary>
                public void SaveDoorTask(Map.MapTask doorTask)
                {
                    this.doorTask = save.maps[map].mapTasks.Save(doorTask);
                }

                public void SaveReferenceID(string referenceID)
                {
                    this.referenceID = referenceID;
                }

                /// <summary>
                /// A null task data is saved as a null id, which LoadPendingDoorTask reads back as
                /// null.
                /// </summary>
                public void SavePendingDoorTask(MapTaskData pendingDoorTask)
                {
                    this.pendingDoorTask = pendingDoorTask != null ? pendingDoorTask.id : null;
                }

                /// <summary>
                /// Clears and refills both lists, keeping each blocked task and its blocking task
                /// at the same index.
                /// </summary>
                public void SaveBlockingTasks(Dictionary<Map.MapTask, Map.MapTask> blockingTasks)
                {
                    blockingTaskKeys = new List<string>();
                    blockingTaskValues = new List<string>();
                    foreach (KeyValuePair<Map.MapTask, Map.MapTask> blockingTask in blockingTasks)
                    {
                        blockingTaskKeys.Add(save.maps[map].mapTasks.Save(blockingTask.Key));
                        blockingTaskValues.Add(save.maps[map].mapTasks.Save(blockingTask.Value));
                    }
                }
                #endregion
                #endregion
            }

            /// <summary>
            /// Area save collection scoped to one map, built ready to use and rebindable after
            /// deserialization.
            /// </summary>
            [Serializable]
            public class SavedMapAreaCollection : SavedGameElementCollection<Map.MapArea, MapAreaSave>
            {
                #region Constructors
                /// <summary>
                /// Binding happens in the constructor, so code-built instances need no separate
                /// Initialize call.
                /// </summary>
                public SavedMapAreaCollection(SRRWGameSave save)
                {
                    Initialize(save);
                }
                #endregion

                #region Methods
                #region Public Methods
                /// <summary>
                /// Supplies factories for a blank runtime MapArea on the save's context and a blank
                /// MapAreaSave owned by the save; called again by MapSave.Initialize after
                /// deserialization.
                /// </summary>
                public void Initialize(SRRWGameSave save)
                {
                    Initialize(save, () => new Map.MapArea(save.context), () => new MapAreaSave(save));
                }
                #endregion
                #endregion
            }

            /// <summary>
            /// Door counterpart of SavedMapAreaCollection, with factories for MapDoor and
            /// MapDoorSave.
            /// </summary>
            [Serializable]
            public class SavedMapDoorCollection : SavedGameElementCollection<Map.MapDoor, MapDoorSave>
            {
                #region Constructors
                public SavedMapDoorCollection(SRRWGameSave save)
                {
                    Initialize(save);
                }
                #endregion

                #region Methods
                #region Public Methods
                public void Initialize(SRRWGameSave save)
                {
                    Initialize(save, () => new Map.MapDoor(save.context), () => new MapDoorSave(save));
                }
                #endregion
                #endregion
            }

            /// <summary>
            /// Task counterpart of SavedMapAreaCollection, with factories for MapTask and
            /// MapTaskSave.
            /// </summary>
            [Serializable]
            public class SavedMapTaskCollection : SavedGameElementCollection<Map.MapTask, MapTaskSave>
            {
                #region Constructors
                public SavedMapTaskCollection(SRRWGameSave save)
                {
                    Initialize(save);
                }
                #endregion

                #region Methods
                #region Public Methods
                public void Initialize(SRRWGameSave save)
                {
                    Initialize(save, () => new Map.MapTask(save.context), () => new MapTaskSave(save));
                }
                #endregion
                #endregion
            }

            [Serializable]
            public partial class MapTaskSave : GameElementSave
            {
                #region Serialized Fields
                /// <summary>
                /// Id of the task's MapTaskData in game data.
                /// </summary>
                [SerializeField]
                string mapTaskData;
                [SerializeField]
                Map.MapTask.TaskState state;
                [SerializeField]
                string icon;
                [SerializeField]
                Faction faction;
                /// <summary>
                /// Owning map id; every area, door and task reference below is resolved inside this
                /// map's record.
                /// </summary>
                [SerializeField]
                string map;
                [SerializeField]
                string mapArea;
                [SerializeField]
                string mapDoor;
                [SerializeField]
                string mapParentTask;
                [SerializeField]
                string layerTask;
                /// <summary>
                /// Task ids below are local to the owning map's task collection.
                /// </summary>
                [SerializeField]
                string blockingSource;
                [SerializeField]
                string surroundingSourceTask;
                [SerializeField]
                string referenceID;
                [SerializeField]
                List<string> activeTriggers;
                [SerializeField]
                List<string> pendingTaskLogic;
                /// <summary>
                /// Id of a linked map in save.maps, distinct from the owning map.
                /// </summary>
                [SerializeField]
                string mapLink;
                /// <summary>
                /// Task id resolved in the linked map rather than in the owning map; see
                /// LoadMapLinkTask.
                /// </summary>
                [SerializeField]
                string mapLinkTask;
                /// <summary>
                /// May be null; its loader returns null in that case instead of an empty list.
                /// </summary>
                [SerializeField]
                List<string> mapLinkMissionLogic;
                [SerializeField]
                List<string> mapLinkMapTasks;
                [SerializeField]
                string mapLinkEvent;
                /// <summary>
                /// Three independent flags, stored and returned as given.
                /// </summary>
                [SerializeField]
                bool triggeredOnActivatedEvent;
                [SerializeField]
                bool triggeredOnDeactivatedEvent;
                [SerializeField]
                bool triggeredOnDestroyedEvent;
                #endregion

                #region Constructors
                public MapTaskSave(SRRWGameSave save) : base(save) { }
                #endregion

                #region Methods
                #region Public Methods
                public MapTaskData LoadMapTaskData()
                {
                    return save.context.Game.GetMapTaskData(mapTaskData);
                }

                public Map.MapTask.TaskState LoadState()
                {
                    return state;
                }

                public string LoadIcon()
                {
                    return icon;
                }

                public Faction LoadFaction()
                {
                    return faction;
                }

                /// <summary>
                /// Like the other reference loaders here, needs map to name a map present in
                /// save.maps.
                /// </summary>
                public Map.MapArea LoadMapArea()
                {
                    return save.maps[map].mapAreas.Load(mapArea);
                }

                public Map.MapDoor LoadMapDoor()
                {
                    return save.maps[map].mapDoors.Load(mapDoor);
                }

                public Map.MapTask LoadMapParentTask()
                {
                    return save.maps[map].mapTasks.Load(mapParentTask);
                }

                public Map.MapTask LoadLayerTask()
                {
                    return save.maps[map].mapTasks.Load(layerTask);
                }

                public Map.MapTask LoadBlockingSource()
                {
                    return save.maps[map].mapTasks.Load(blockingSource);
                }

                public Map.MapTask LoadSurroundingSourceTask()
                {
                    return save.maps[map].mapTasks.Load(surroundingSourceTask);
                }

                public string LoadReferenceID()
                {
                    return referenceID;
                }

                /// <summary>
                /// Mission triggers are resolved through the save-wide trigger collection, not
                /// through the map.
                /// </summary>
                public GameElementCollection<MissionTrigger> LoadActiveTriggers()
                {
                    return save.missionTriggers.Load(activeTriggers);
                }

                /// <summary>
                /// Returns a copy, so callers can change it without touching the saved list; a null
                /// field would throw here.
                /// </summary>
                public List<string> LoadPendingTaskLogic()
                {
                    return new List<string>(pendingTaskLogic);
                }

                public Map LoadMapLink()
                {
                    return save.maps.Load(mapLink);
                }

                /// <summary>
                /// Passes both the linked map id and the task id, so the task is looked up under
                /// mapLink instead of map.
                /// </summary>
                public Map.MapTask LoadMapLinkTask()
                {
                    return Load(save, mapLink, mapLinkTask);
                }

                /// <summary>
                /// Keeps null distinct from empty: null stays null, otherwise a copy is returned.
                /// </summary>
                public List<string> LoadMapLinkMissionLogic()
                {
                    return mapLinkMissionLogic == null ? null : new List<string>(mapLinkMissionLogic);
                }

                public List<string> LoadMapLinkMapTasks()
                {
                    return mapLinkMapTasks == null ? null : new List<string>(mapLinkMapTasks);
                }

                public string LoadMapLinkEvent()
                {
                    return mapLinkEvent;
                }
                public bool LoadTriggeredOnActivatedEvent()
                {
                    return triggeredOnActivatedEvent;
                }

                public bool LoadTriggeredOnDeactivatedEvent()
                {
                    return triggeredOnDeactivatedEvent;
                }

                public bool LoadTriggeredOnDestroyedEvent()
                {
                    return triggeredOnDestroyedEvent;
                }

                public void SaveMapTaskData(MapTaskData mapTaskData)
                {
                    this.mapTaskData = mapTaskData.id;
                }

                public void SaveState(Map.MapTask.TaskState state)
                {
                    this.state = state;
                }

                public void SaveIcon(string icon)
                {
                    this.icon = icon;
                }

                public void SaveFaction(Faction faction)
                {
                    this.faction = faction;
                }

                /// <summary>
                /// Requires map to already hold the owning map's id, as all task savers here do.
                /// </summary>
                public void SaveLayerTask(Map.MapTask layerTask)
                {
                    this.layerTask = save.maps[map].mapTasks.Save(layerTask);
                }

                public void SaveBlockingSource(Map.MapTask blockingSource)
                {
                    this.blockingSource = save.maps[map].mapTasks.Save(blockingSource);
                }

                public void SaveSurroundingSourceTask(Map.MapTask surroundingSourceTask)
                {
                    this.surroundingSourceTask = save.maps[map].mapTasks.Save(surroundingSourceTask);
                }

                public void SaveReferenceID(string referenceID)
                {
                    this.referenceID = referenceID;
                }
                #endregion
                #endregion
            }
            #endregion
            #endregion

            #region Serialized Fields
            /// <summary>
            /// Per-map collections that hold this map's area, door and task records; nested records
            /// reach them through save.maps[map].
            /// </summary>
            [SerializeField]
            SavedMapAreaCollection mapAreas;
            [SerializeField]
            SavedMapDoorCollection mapDoors;
            [SerializeField]
            SavedMapTaskCollection mapTasks;
            /// <summary>
            /// Id of the map's MapAssemblyData in game data.
            /// </summary>
            [SerializeField]
            string mapAssemblyData;
            /// <summary>
            /// Ids, within mapAreas, of the areas in this map, kept in collection order.
            /// </summary>
            [SerializeField]
            List<string> areas;
            [SerializeField]
            string startingArea;
            [SerializeField]
            string startingTask;
            [SerializeField]
            string returnMapLinkTask;
            /// <summary>
            /// Plain flag, stored and returned unchanged.
            /// </summary>
            [SerializeField]
            bool initialized;
            [SerializeField]
            List<string> pendingAreaTasks;
            [SerializeField]
            List<string> pendingAreaTaskSurroundingSource;
            /// <summary>
            /// Copied both on save and on load, so this list is never shared with callers.
            /// </summary>
            [SerializeField]
            List<string> initialMissionLogic;
            /// <summary>
            /// Quest id and step are stored separately and rebuilt into QuestStepData together; a
            /// null id with step 0 stands for no quest step.
            /// </summary>
            [SerializeField]
            string questID;
            [SerializeField]
            int questStep;
            #endregion

            #region Properties
            /// <summary>
            /// Public accessor to the task collection, used by nested records that reach the map
            /// through save.maps[map].MapTasks.
            /// </summary>
            public SavedMapTaskCollection MapTasks
            {
                get { return mapTasks; }
            }
            #endregion

            #region Constructors
            /// <summary>
            /// Creates the three collections, each already bound to this save.
            /// </summary>
            public MapSave(SRRWGameSave save) : base(save)
            {
                mapAreas = new SavedMapAreaCollection(save);
                mapDoors = new SavedMapDoorCollection(save);
                mapTasks = new SavedMapTaskCollection(save);
            }
            #endregion

            #region Methods
            #region Public Methods
            /// <summary>
            /// After deserialization the owner and all three collections are rebound in one pass;
            /// call this before any Load.
            /// </summary>
            public override void Initialize(SRRWGameSave save)
            {
                base.Initialize(save);
                mapAreas.Initialize(save);
                mapDoors.Initialize(save);
                mapTasks.Initialize(save);
            }

            /// <summary>
            /// Resolves an area id within this map's own area collection.
            /// </summary>
            public Map.MapArea LoadArea(string area)
            {
                return mapAreas.Load(area);
            }

            public Map.MapDoor LoadDoor(string door)
            {
                return mapDoors.Load(door);
            }

            public Map.MapTask LoadTask(string task)
            {
                return mapTasks.Load(task);
            }

            public MapAssemblyData LoadMapAssemblyData()
            {
                return save.context.Game.GetMapAssemblyData(mapAssemblyData);
            }

            /// <summary>
            /// Rebuilds the area list in saved order from this map's area collection.
            /// </summary>
            public GameElementCollection<Map.MapArea> LoadAreas()
            {
                return mapAreas.Load(areas);
            }

            public Map.MapArea LoadStartingArea()
            {
                return mapAreas.Load(startingArea);
            }

            public Map.MapTask LoadStartingTask()
            {
                return mapTasks.Load(startingTask);
            }

            public Map.MapTask LoadReturnMapLinkTask()
            {
                return mapTasks.Load(returnMapLinkTask);
            }

            public bool LoadInitialized()
            {
                return initialized;
            }

            /// <summary>
            /// Returns a fresh copy; a null stored list would throw here.
            /// </summary>
            public List<string> LoadInitialMissionLogic()
            {
                return new List<string>(initialMissionLogic);
            }

            /// <summary>
            /// Passes the stored quest id and step to the game's lookup; with no saved step, that
            /// is a null id and step 0.
            /// </summary>
            public QuestStepData LoadQuestStepData()
            {
                return save.context.Game.GetQuestStep(questID, questStep);
            }

            public List<MapTaskData> LoadPendingAreaTasks()
            {
                List<MapTaskData> savedData = new List<MapTaskData>();
                int count = pendingAreaTasks.Count;
                for (int i = 0; i < count; i++)
                    savedData.Add(save.context.Game.GetMapTaskData(pendingAreaTasks[i]));
                return savedData;
            }

            /// <summary>
            /// Same positional rule as the area version: a null or empty id becomes a null entry,
            /// and other ids resolve in this map's tasks.
            /// </summary>
            public List<Map.MapTask> LoadPendingAreaTaskSurroundingSource()
            {
                List<Map.MapTask> surroundingSource = new List<Map.MapTask>();
                int count = pendingAreaTaskSurroundingSource.Count;
                for (int i = 0; i < count; i++)
                {
                    string t = pendingAreaTaskSurroundingSource[i];
                    if (!string.IsNullOrEmpty(t))
                        surroundingSource.Add(mapTasks.Load(t));
                    else
                        surroundingSource.Add(null);
                }
                return surroundingSource;
            }

            /// <summary>
            /// Returns the id under which the area is held in this map, for other records to store.
            /// </summary>
            public string SaveArea(Map.MapArea area)
            {
                return mapAreas.Save(area);
            }

            public string SaveDoor(Map.MapDoor door)
            {
                return mapDoors.Save(door);
            }

            public string SaveTask(Map.MapTask task)
            {
                return mapTasks.Save(task);
            }

            public void SaveMapAssemblyData(MapAssemblyData mapAssemblyData)
            {
                this.mapAssemblyData = mapAssemblyData.id;
            }

            /// <summary>
            /// Converts the whole collection to ids in order, through this map's area collection.
            /// </summary>
            public void SaveAreas(GameElementCollection<Map.MapArea> areas)
            {
                this.areas = mapAreas.Save(areas);
            }

            public void SaveStartingArea(Map.MapArea startingArea)
            {
                this.startingArea = mapAreas.Save(startingArea);
            }

            public void SaveStartingTask(Map.MapTask startingTask)
            {
                this.startingTask = mapTasks.Save(startingTask);
            }

            public void SaveReturnMapLinkTask(Map.MapTask returnMapLinkTask)
            {
                this.returnMapLinkTask = mapTasks.Save(returnMapLinkTask);
            }

            public void SaveInitialized(bool initialized)
            {
                this.initialized = initialized;
            }

            /// <summary>
            /// Copies the input so later changes by the caller do not alter the saved list.
            /// </summary>
            public void SaveInitialMissionLogic(List<string> initialMissionLogic)
            {
                this.initialMissionLogic = new List<string>(initialMissionLogic);
            }

            /// <summary>
            /// A null step clears the quest id to null and the step to 0, matching what
            /// LoadQuestStepData reads back.
            /// </summary>
            public void SaveQuestStepData(QuestStepData questStepData)
            {
                questID = questStepData != null ? questStepData.questID : null;
                questStep = questStepData != null ? questStepData.step : 0;
            }

            public void SavePendingAreaTasks(List<MapTaskData> pendingAreaTasks)
            {
                this.pendingAreaTasks = new List<string>();
                int count = pendingAreaTasks.Count;
                for (int i = 0; i < count; i++)
                    this.pendingAreaTasks.Add(pendingAreaTasks[i].id);
            }

            /// <summary>
            /// Replaces the list, saving each task, null included, through this map's task
            /// collection in list order.
            /// </summary>
            public void SavePendingAreaTaskSurroundingSource(List<Map.MapTask> pendingAreaTaskSurroundingSource)
            {
                this.pendingAreaTaskSurroundingSource = new List<string>();
                int count = pendingAreaTaskSurroundingSource.Count;
                for (int i = 0; i < count; i++)
                    this.pendingAreaTaskSurroundingSource.Add(mapTasks.Save(pendingAreaTaskSurroundingSource[i]));
            }
            #endregion
            #endregion
        }
        #endregion
        #endregion
        #endregion
    }
}
