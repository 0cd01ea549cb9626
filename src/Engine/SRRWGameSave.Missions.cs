/*
 * Converts live mission-related game objects into serializable records of string keys and plain
 * values, and converts those records back into objects. Each save class pairs Save methods with
 * Load methods. A Save method records a reference by asking a collection on the shared
 * SRRWGameSave (maps, missions, squads, units, adversaries and so on) for its key. The matching
 * Load method hands the stored key back to that collection, or to the game-data lookups on
 * save.context.Game for static data kept by id. Map tasks are stored as a map key plus a task key,
 * and the static MapTaskSave.Save and Load pair is reused for this by merchants, mission logic and
 * triggers. Classes that own nested saves create them in their constructors and pass the save on
 * to them in Initialize.
 */
namespace Peltetix.SRRW.Engine {
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Assertions;
    public partial class SRRWGameSave
    {
        #region Maps
        public partial class MapSave : GameElementSave
        {
            public partial class MapTaskSave : GameElementSave
            {
                /// <summary>
                /// Overwrites the stored trigger keys with the list of keys that
                /// save.missionTriggers.Save returns for the given collection.
                /// </summary>
                public void SaveActiveTriggers(GameElementCollection<MissionTrigger> activeTriggers)
                {
                    this.activeTriggers = save.missionTriggers.Save(activeTriggers);
                }

                /// <summary>
                /// Stores a copy, so later changes to the caller's list do not reach the saved
                /// state. Unlike the map-link lists below, there is no null check, and the List
                /// copy constructor throws on a null argument.
                /// </summary>
                public void SavePendingTaskLogic(List<string> pendingTaskLogic)
                {
                    this.pendingTaskLogic = new List<string>(pendingTaskLogic);
                }

                #region MapLink
                /// <summary>
                /// Records the linked map by key. SaveMapLinkTask looks its task up inside this
                /// map, so this call has to come first.
                /// </summary>
                public void SaveMapLink(Map mapLink)
                {
                    this.mapLink = save.maps.Save(mapLink);
                }

                /// <summary>
                /// The task key is produced by the mapTasks collection of the map named by mapLink.
                /// It is only recorded when a non-empty mapLink is already stored; otherwise the
                /// field is set to null.
                /// </summary>
                public void SaveMapLinkTask(Map.MapTask mapLinkTask)
                {
                    this.mapLinkTask = !string.IsNullOrEmpty(mapLink) ? save.maps[mapLink].mapTasks.Save(mapLinkTask) : null;
                }

                /// <summary>
                /// A null list stays null instead of becoming an empty list, so null and empty
                /// remain distinct in the saved data.
                /// </summary>
                public void SaveMapLinkMissionLogic(List<string> mapLinkMissionLogic)
                {
                    this.mapLinkMissionLogic = mapLinkMissionLogic != null ? new List<string>(mapLinkMissionLogic) : null;
                }

                /// <summary>
                /// Follows the same copy-or-null rule as SaveMapLinkMissionLogic.
                /// </summary>
                public void SaveMapLinkMapTasks(List<string> mapLinkMapTasks)
                {
                    this.mapLinkMapTasks = mapLinkMapTasks != null ? new List<string>(mapLinkMapTasks) : null;
                }

                public void SaveMapLinkEvent(string mapLinkEvent)
                {
                    this.mapLinkEvent = mapLinkEvent;
                }

                /// <summary>
                /// The three triggered flags are copied exactly as given. Nothing in this class
                /// derives them from the map-link fields or from each other.
                /// </summary>
                public void SaveTriggeredOnActivatedEvent(bool triggeredOnActivatedEvent)
                {
                    this.triggeredOnActivatedEvent = triggeredOnActivatedEvent;
                }

                public void SaveTriggeredOnDeactivatedEvent(bool triggeredOnDeactivatedEvent)
                {
                    this.triggeredOnDeactivatedEvent = triggeredOnDeactivatedEvent;
                }

                public void SaveTriggeredOnDestroyedEvent(bool triggeredOnDestroyedEvent)
                {
                    this.triggeredOnDestroyedEvent = triggeredOnDestroyedEvent;
                }
                #endregion

                #region MapTask
                /// <summary>
                /// SaveMapArea, SaveMapDoor and SaveMapParentTask all write the shared map field.
                /// The call made last with a non-null argument decides which map key is kept. The
                /// area key itself comes from the mapAreas collection of that map.
                /// </summary>
                public void SaveMapArea(Map.MapArea mapArea)
                {
                    // A null area clears only the area key; any map key written by an earlier call
                    // is left in place.
                    if (mapArea != null)
                    {
                        this.map = save.maps.Save(mapArea.Map);
                        this.mapArea = save.maps[this.map].mapAreas.Save(mapArea);
                    }
                    else
                    {
                        this.mapArea = null;
                    }
                }

                /// <summary>
                /// A door reaches its map through the area it belongs to, MapDoor.MapArea.Map, and
                /// its key comes from that map's mapDoors collection.
                /// </summary>
                public void SaveMapDoor(Map.MapDoor mapDoor)
                {
                    if (mapDoor != null)
                    {
                        this.map = save.maps.Save(mapDoor.MapArea.Map);
                        this.mapDoor = save.maps[this.map].mapDoors.Save(mapDoor);
                    }
                    else
                    {
                        this.mapDoor = null;
                    }
                }

                /// <summary>
                /// A parent task is placed through GetArea(), so the map recorded is the map of the
                /// area that method returns.
                /// </summary>
                public void SaveMapParentTask(Map.MapTask mapParentTask)
                {
                    if (mapParentTask != null)
                    {
                        this.map = save.maps.Save(mapParentTask.GetArea().Map);
                        this.mapParentTask = save.maps[this.map].mapTasks.Save(mapParentTask);
                    }
                    else
                    {
                        this.mapParentTask = null;
                    }
                }

                /// <summary>
                /// Rebuilds a task from the pair of keys written by Save. If either key is null or
                /// empty, no lookup is made and the result is null, which matches the two nulls
                /// Save writes for a null task.
                /// </summary>
                public static Map.MapTask Load(SRRWGameSave save, string mapSave, string taskSave)
                {
                    if (!string.IsNullOrEmpty(mapSave) && !string.IsNullOrEmpty(taskSave))
                    {
                        return save.maps[mapSave].LoadTask(taskSave);
                    }
                    return null;
                }

                /// <summary>
                /// Stores a task as two keys. The first is the map key, found by walking from the
                /// task to its map according to its type. The second is the task key, produced by
                /// that map's SaveTask. Every caller in this file passes two of its own fields as
                /// the out parameters, so both fields are overwritten on each call.
                /// </summary>
                public static void Save(SRRWGameSave save, Map.MapTask task, out string mapSave, out string taskSave)
                {
                    if (task != null)
                    {
                        // Core and Area tasks sit directly on an area, Door tasks on the area of
                        // their door, and Layer tasks on the area their parent task reports. For
                        // example, a Door task whose door lies in map M gets mapSave set to M's
                        // key, and M's save then supplies taskSave.
                        switch (task.MapTaskData.Type)
                        {
                            case Map.MapTask.TaskType.Core: mapSave = save.maps.Save(task.MapArea.Map); break;
                            case Map.MapTask.TaskType.Area: mapSave = save.maps.Save(task.MapArea.Map); break;
                            case Map.MapTask.TaskType.Door: mapSave = save.maps.Save(task.MapDoor.MapArea.Map); break;
                            case Map.MapTask.TaskType.Layer: mapSave = save.maps.Save(task.MapParentTask.GetArea().Map); break;
                            default: mapSave = null; break;
                        }
                        taskSave = save.maps[mapSave].SaveTask(task);
                    }
                    else
                    {
                        mapSave = null; taskSave = null;
                    }
                }
                #endregion
            }
        }
        #endregion

        #region Misc
        /// <summary>
        /// Saved state of a merchant: its data id, where it stands as a map, area and task, two
        /// equipment inventories, the units it offers and a heal count.
        /// </summary>
        [Serializable]
        public class MerchantSave : GameElementSave
        {
            [SerializeField]
            private string merchantData;

            /// <summary>
            /// Shared by SaveCurrentTask and SaveCurrentArea, which both overwrite it.
            /// LoadCurrentTask and LoadCurrentArea both resolve their keys inside whatever map it
            /// names.
            /// </summary>
            [SerializeField]
            private string currentMap;

            [SerializeField]
            private string currentArea;

            [SerializeField]
            private string currentTask;

            [SerializeField]
            private EquipmentInventorySave inventory;

            [SerializeField]
            private EquipmentInventorySave purchasedInventory;

            /// <summary>
            /// Unit keys produced by save.units.Save; LoadAvailableUnits turns them back into a
            /// unit collection.
            /// </summary>
            [SerializeField]
            private List<string> availableUnits;

            [SerializeField]
            private int availableHealCount;

            /// <summary>
            /// The two nested inventory saves are created here so that their Save and Load can be
            /// called directly.
            /// </summary>
            public MerchantSave(SRRWGameSave save) : base(save)
            {
                inventory = new EquipmentInventorySave(save);
                purchasedInventory = new EquipmentInventorySave(save);
            }

            /// <summary>
            /// After the base call, forwards the same save to both nested inventories so they
            /// resolve keys against it too.
            /// </summary>
            public override void Initialize(SRRWGameSave save)
            {
                base.Initialize(save);
                inventory.Initialize(save);
                purchasedInventory.Initialize(save);
            }

            #region Load
            /// <summary>
            /// The merchant's static data is kept only as its id (see SaveMerchantData) and is
            /// looked up again from the game context on load.
            /// </summary>
            public Peltetix.SRRW.Data.MerchantData LoadMerchantData()
            {
                return save.context.Game.GetMerchantData(merchantData);
            }

            public Map.MapTask LoadCurrentTask()
            {
                return MapSave.MapTaskSave.Load(save, currentMap, currentTask);
            }

            /// <summary>
            /// The size is passed straight through to the nested inventory's Load; it is not part
            /// of the saved record.
            /// </summary>
            public EquipmentInventory LoadInventory(int size)
            {
                return inventory.Load(size);
            }

            public EquipmentInventory LoadPurchasedInventory(int size)
            {
                return purchasedInventory.Load(size);
            }

            public GameElementCollection<Unit> LoadAvailableUnits()
            {
                return save.units.Load(availableUnits);
            }

            public int LoadAvailableHealCount()
            {
                return availableHealCount;
            }

            /// <summary>
            /// A null or empty area key gives null. Otherwise the area is loaded from the map named
            /// by currentMap, so that key must be the one SaveCurrentArea wrote alongside the area.
            /// </summary>
            public Map.MapArea LoadCurrentArea()
            {
                return !String.IsNullOrEmpty(currentArea) ? save.maps[this.currentMap].LoadArea(this.currentArea) : null;
            }
            #endregion

            #region Save
            public void SaveMerchantData(Peltetix.SRRW.Data.MerchantData merchantData)
            {
                this.merchantData = merchantData.id;
            }

            /// <summary>
            /// Delegates to the shared task helper, which fills currentMap and currentTask through
            /// its out parameters.
            /// </summary>
            public void SaveCurrentTask(Map.MapTask currentTask)
            {
                MapSave.MapTaskSave.Save(save, currentTask, out this.currentMap, out this.currentTask);
            }

            public void SaveInventory(EquipmentInventory inventory)
            {
                this.inventory.Save(inventory);
            }

            public void SavePurchasedInventory(EquipmentInventory purchasedInventory)
            {
                this.purchasedInventory.Save(purchasedInventory);
            }

            public void SaveAvailableUnits(GameElementCollection<Unit> units)
            {
                this.availableUnits = save.units.Save(units);
            }

            public void SaveAvailableHealCount(int availableHealCount)
            {
                this.availableHealCount = availableHealCount;
            }

            public void SaveCurrentArea(Map.MapArea currentArea)
            {
                // The map key is saved first because SaveArea is then called on that map's own
                // save to obtain the area key.
                if(currentArea != null)
                {
                    this.currentMap = save.maps.Save(currentArea.Map);
                    this.currentArea = save.maps[this.currentMap].SaveArea(currentArea);
                }
            }
            #endregion
        }
        #endregion

        #region Missions
        /// <summary>
        /// Saved state of a running mission: its static data id, planet and map, quests and
        /// objectives, active and carried-over triggers, its clock and logic, its adversary and its
        /// rewards.
        /// </summary>
        [Serializable]
        public class MissionSave : GameElementSave
        {
            /// <summary>
            /// Holds a mission clock's start time, hour counters, moving flag and queue of timed
            /// events, plus the key of the mission that owns the clock.
            /// </summary>
            [Serializable]
            public class MissionClockSave : GameElementSave
            {
                /// <summary>
                /// Flat serializable form of one queued clock event. triggerHour, hasTriggered and
                /// type are always filled; the remaining fields depend on type. EventOption uses
                /// eventStage and eventOption. DoorTravel uses map, door, destination,
                /// destinationDoor and doorTravelType. IncrementTime uses none of them.
                /// </summary>
                [Serializable]
                public struct TransientEventSave
                {
                    public int triggerHour;
                    public bool hasTriggered;

                    public Mission.MissionClock.TransientEvent.TransientEventType type;

                    public string eventStage;
                    public string eventOption;

                    /// <summary>
                    /// A single map key serves door, destination and destinationDoor, so all three
                    /// are saved and looked up inside the same map.
                    /// </summary>
                    public string map;
                    public string door;
                    public string destination;
                    public string destinationDoor;
                    public Squad.DoorTravelType doorTravelType;
                }

                [SerializeField]
                private string mission;

                [SerializeField]
                private int startDay;

                [SerializeField]
                private int startHour;

                [SerializeField]
                private int initialHours;

                [SerializeField]
                private int hoursElapsed;

                /// <summary>
                /// Kept in the same order as the clock's queue; SaveQueue and LoadQueue both walk
                /// it from front to back.
                /// </summary>
                [SerializeField]
                private List<TransientEventSave> queue;

                [SerializeField]
                private bool isClockMoving;

                public MissionClockSave(SRRWGameSave save) : base(save)
                {
                }

                #region Load
                /// <summary>
                /// Construction and filling are split. A new clock is built from the save's
                /// context, then this record is passed to the clock's own Load so that the clock
                /// fills itself from it.
                /// </summary>
                public Mission.MissionClock Load()
                {
                    var clock = new Mission.MissionClock(save.context);
                    clock.Load(this);
                    return clock;
                }
                #endregion

                #region Save
                /// <summary>
                /// Works in the other direction from Load: the clock receives this record and
                /// writes its own state into it.
                /// </summary>
                public void Save(Mission.MissionClock missionClock)
                {
                    missionClock.Save(this);
                }
                #endregion

                #region Group Save/Load
                public Mission LoadMission()
                {
                    return save.missions.Load(mission);
                }

                public int LoadStartDay()
                {
                    return startDay;
                }

                public int LoadStartHour()
                {
                    return startHour;
                }

                public int LoadInitialHours()
                {
                    return initialHours;
                }

                public int LoadHoursElapsed()
                {
                    return hoursElapsed;
                }

                public bool LoadIsClockMoving()
                {
                    return isClockMoving;
                }

                /// <summary>
                /// Rebuilds the events one by one in stored order, copying the three common fields
                /// first and then resolving the type-specific references.
                /// </summary>
                public List<Mission.MissionClock.TransientEvent> LoadQueue()
                {
                    var queue = new List<Mission.MissionClock.TransientEvent>();
                    foreach (var s in this.queue)
                    {
                        var transientEvent = new Mission.MissionClock.TransientEvent
                        {
                            triggerHour = s.triggerHour,
                            hasTriggered = s.hasTriggered,
                            type = s.type
                        };

                        // For EventOption, the stage is loaded by key and the option is then
                        // picked from its EventOptions by the stored option id. For DoorTravel,
                        // each reference is loaded from the one map key. IncrementTime, and any
                        // other type, only keeps the common fields.
                        switch (s.type)
                        {
                            case Mission.MissionClock.TransientEvent.TransientEventType.EventOption:
                                transientEvent.eventOption = save.events.Load(s.eventStage).EventOptions[s.eventOption];
                                break;
                            case Mission.MissionClock.TransientEvent.TransientEventType.DoorTravel:
                                transientEvent.door = save.maps[s.map].LoadDoor(s.door);
                                transientEvent.destination = save.maps[s.map].LoadArea(s.destination);
                                transientEvent.destinationDoor = save.maps[s.map].LoadDoor(s.destinationDoor);
                                transientEvent.doorTravelType = s.doorTravelType;
                                break;
                            case Mission.MissionClock.TransientEvent.TransientEventType.IncrementTime:
                                break;
                        }

                        queue.Add(transientEvent);
                    }
                    return queue;
                }

                public void SaveMission(Mission mission)
                {
                    this.mission = save.missions.Save(mission);
                }

                public void SaveStartDay(int startDay)
                {
                    this.startDay = startDay;
                }

                public void SaveStartHour(int startHour)
                {
                    this.startHour = startHour;
                }

                public void SaveInitialHours(int initialHours)
                {
                    this.initialHours = initialHours;
                }

                public void SaveHoursElapsed(int hoursElapsed)
                {
                    this.hoursElapsed = hoursElapsed;
                }

                public void SaveIsClockMoving(bool isClockMoving)
                {
                    this.isClockMoving = isClockMoving;
                }

                /// <summary>
                /// Replaces the whole stored queue each time, so events removed from the clock
                /// since the last save no longer appear.
                /// </summary>
                public void SaveQueue(List<Mission.MissionClock.TransientEvent> queue)
                {
                    this.queue = new List<TransientEventSave>();
                    foreach(var q in queue)
                    {
                        var transientEvent = new TransientEventSave
                        {
                            triggerHour = q.triggerHour,
                            hasTriggered = q.hasTriggered,
                            type = q.type
                        };

                        switch (q.type)
                        {
                            case Mission.MissionClock.TransientEvent.TransientEventType.EventOption:
                                // An option is kept as its stage's key plus its own ID, the pair
                                // LoadQueue needs to find it again through EventOptions.
                                transientEvent.eventStage = save.events.Save(q.eventOption.EventStage);
                                transientEvent.eventOption = q.eventOption.ID;
                                break;
                            case Mission.MissionClock.TransientEvent.TransientEventType.DoorTravel:
                                // The map key is taken from the source door's map only; the
                                // destination area and destination door are then saved through
                                // that same map's save.
                                var map = save.maps.Save(q.door.MapArea.Map);
                                transientEvent.map = map;
                                transientEvent.door = save.maps[map].SaveDoor(q.door);
                                transientEvent.destination = save.maps[map].SaveArea(q.destination);
                                transientEvent.destinationDoor = save.maps[map].SaveDoor(q.destinationDoor);
                                transientEvent.doorTravelType = q.doorTravelType;
                                break;
                            case Mission.MissionClock.TransientEvent.TransientEventType.IncrementTime:
                                break;
                        }
                        this.queue.Add(transientEvent);
                    }
                }
                #endregion
            }

            [SerializeField]
            private string missionData;

            [SerializeField]
            private string planet;

            /// <summary>
            /// Stays null until SaveCarryoverMissionTriggers receives a non-null list; in that case
            /// LoadCarryoverMissionTriggers also returns null.
            /// </summary>
            [SerializeField]
            private List<MissionTriggerSave.CarryoverDataSave> carryoverMissionTriggers;

            [SerializeField]
            private List<string> quests;

            [SerializeField]
            private string map;

            [SerializeField]
            private bool initialized;

            [SerializeField]
            private List<string> secondaryObjectives;

            /// <summary>
            /// Trigger keys from save.missionTriggers, kept in the same form as MapTaskSave's
            /// activeTriggers.
            /// </summary>
            [SerializeField]
            private List<string> activeTriggers;

            [SerializeField]
            private ResourceCollectionSave playerResourceChanges;

            [SerializeField]
            private MissionClockSave missionClock;

            /// <summary>
            /// Separate from the hoursElapsed held inside missionClock; each value has its own Save
            /// and Load pair.
            /// </summary>
            [SerializeField]
            private int hoursElapsed;

            [SerializeField]
            private Mission.MissionState state;

            [SerializeField]
            private bool completedAllObjectives;

            /// <summary>
            /// A single logic key, while pendingMissionLogic holds a list of keys from the same
            /// save.missionLogic collection.
            /// </summary>
            [SerializeField]
            private string currentMissionLogic;

            [SerializeField]
            private List<string> pendingMissionLogic;

            [SerializeField]
            private string missionAdversary;

            [SerializeField]
            private int adversaryTierModifier;

            [SerializeField]
            private string equipmentReward;

            [SerializeField]
            private ResourceCollectionSave resourceReward;

            [SerializeField]
            private string loadedEventID;

            /// <summary>
            /// Creates the nested saves for the player resource changes, the clock and the resource
            /// reward; Initialize later hands each of them the save.
            /// </summary>
            public MissionSave(SRRWGameSave save) : base(save)
            {
                playerResourceChanges = new ResourceCollectionSave(save);
                missionClock = new MissionClockSave(save);
                resourceReward = new ResourceCollectionSave(save);
            }

            /// <summary>
            /// Passes the save on to each nested save after the base call, in the same order they
            /// were created in the constructor.
            /// </summary>
            public override void Initialize(SRRWGameSave save)
            {
                base.Initialize(save);
                playerResourceChanges.Initialize(save);
                missionClock.Initialize(save);
                resourceReward.Initialize(save);
            }

            #region Load
            public Peltetix.SRRW.Data.MissionData LoadMissionData()
            {
                return save.context.Game.GetMissionData(missionData);
            }

            public Planet LoadPlanet()
            {
                return save.planets.Load(planet);
            }

            public GameElementCollection<Quest> LoadQuests()
            {
                return save.quests.Load(quests);
            }

            public Map LoadMap()
            {
                return save.maps.Load(map);
            }

            public bool LoadInitialized()
            {
                return initialized;
            }

            public GameElementCollection<MissionObjective> LoadSecondaryObjectives()
            {
                return save.missionObjectives.Load(secondaryObjectives);
            }

            public GameElementCollection<MissionTrigger> LoadActiveTriggers()
            {
                return save.missionTriggers.Load(activeTriggers);
            }

            /// <summary>
            /// Both resource collections in this class are rebuilt by calling their nested save's
            /// Load with a null argument.
            /// </summary>
            public ResourceCollection LoadPlayerResourceChanges()
            {
                return playerResourceChanges.Load(null);
            }

            public Mission.MissionClock LoadMissionClock()
            {
                return missionClock.Load();
            }

            public int LoadHoursElapsed()
            {
                return hoursElapsed;
            }

            public Mission.MissionState LoadState()
            {
                return state;
            }

            public bool LoadCompletedAllObjectives()
            {
                return completedAllObjectives;
            }

            public MissionLogic LoadCurrentMissionLogic()
            {
                return save.missionLogic.Load(currentMissionLogic);
            }

            public GameElementCollection<MissionLogic> LoadPendingMissionLogic()
            {
                return save.missionLogic.Load(pendingMissionLogic);
            }

            public Peltetix.SRRW.Engine.Adversary.Adversary LoadMissionAdversary()
            {
                return save.adversaries.Load(missionAdversary);
            }

            public int LoadAdversaryTierModifier()
            {
                return adversaryTierModifier;
            }

            public Equipment LoadEquipmentReward()
            {
                return save.equipment.Load(equipmentReward);
            }

            public ResourceCollection LoadResourceReward()
            {
                return resourceReward.Load(null);
            }

            public string LoadLoadedEventID()
            {
                return loadedEventID;
            }

            /// <summary>
            /// Converts each stored record back with CarryoverDataSave.Load, keeping the list's
            /// order. A list that was never saved comes back as null rather than as an empty list.
            /// </summary>
            public List<MissionTrigger.CarryoverData> LoadCarryoverMissionTriggers()
            {
                if(carryoverMissionTriggers != null)
                {
                    var carryoverMissionTriggers = new List<MissionTrigger.CarryoverData>();

                    foreach(var c in this.carryoverMissionTriggers)
                    {
                        carryoverMissionTriggers.Add(c.Load());
                    }

                    return carryoverMissionTriggers;
                }

                return null;
            }
            #endregion

            #region Save
            /// <summary>
            /// Like the other static data references, only the id is kept; LoadMissionData looks
            /// the data up again through the game context.
            /// </summary>
            public void SaveMissionData(Peltetix.SRRW.Data.MissionData missionData)
            {
                this.missionData = missionData.id;
            }

            public void SavePlanet(Planet planet)
            {
                this.planet = save.planets.Save(planet);
            }

            public void SaveQuests(GameElementCollection<Quest> quests)
            {
                this.quests = save.quests.Save(quests);
            }

            public void SaveMap(Map map)
            {
                this.map = save.maps.Save(map);
            }

            public void SaveInitialized(bool initialized)
            {
                this.initialized = initialized;
            }

            public void SaveSecondaryObjectives(GameElementCollection<MissionObjective> secondaryObjectives)
            {
                this.secondaryObjectives = save.missionObjectives.Save(secondaryObjectives);
            }

            public void SaveActiveTriggers(GameElementCollection<MissionTrigger> activeTriggers)
            {
                this.activeTriggers = save.missionTriggers.Save(activeTriggers);
            }

            public void SavePlayerResourceChanges(ResourceCollection playerResourceChanges)
            {
                this.playerResourceChanges.Save(playerResourceChanges);
            }

            /// <summary>
            /// The clock is written through the nested MissionClockSave, which in turn hands itself
            /// to the clock.
            /// </summary>
            public void SaveMissionClock(Mission.MissionClock missionClock)
            {
                this.missionClock.Save(missionClock);
            }

            public void SaveHoursElapsed(int hoursElapsed)
            {
                this.hoursElapsed = hoursElapsed;
            }

            public void SaveState(Mission.MissionState state)
            {
                this.state = state;
            }

            public void SaveCompletedAllObjectives(bool completedAllObjectives)
            {
                this.completedAllObjectives = completedAllObjectives;
            }

            public void SaveCurrentMissionLogic(MissionLogic currentMissionLogic)
            {
                this.currentMissionLogic = save.missionLogic.Save(currentMissionLogic);
            }

            public void SavePendingMissionLogic(GameElementCollection<MissionLogic> pendingMissionLogic)
            {
                this.pendingMissionLogic = save.missionLogic.Save(pendingMissionLogic);
            }

            public void SaveMissionAdversary(Peltetix.SRRW.Engine.Adversary.Adversary missionAdversary)
            {
                this.missionAdversary = save.adversaries.Save(missionAdversary);
            }

            public void SaveAdversaryTierModifier(int adversaryTierModifier)
            {
                this.adversaryTierModifier = adversaryTierModifier;
            }

            public void SaveEquipmentReward(Equipment equipmentReward)
            {
                this.equipmentReward = save.equipment.Save(equipmentReward);
            }

            public void SaveResourceReward(ResourceCollection resourceReward)
            {
                this.resourceReward.Save(resourceReward);
            }

            public void SaveLoadedEventID(string loadedEventID)
            {
                this.loadedEventID = loadedEventID;
            }

            /// <summary>
            /// Copies each CarryoverData field by field into a new CarryoverDataSave. When the
            /// argument is null, nothing is written and the list already stored remains.
            /// </summary>
            public void SaveCarryoverMissionTriggers(List<MissionTrigger.CarryoverData> carryoverMissionTriggers)
            {
                if (carryoverMissionTriggers != null)
                {
                    this.carryoverMissionTriggers = new List<MissionTriggerSave.CarryoverDataSave>();
                    foreach (var c in carryoverMissionTriggers)
                    {
                        this.carryoverMissionTriggers.Add(new MissionTriggerSave.CarryoverDataSave(c));
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Saved state of one piece of mission logic: its data id, a source that is either a squad
        /// or a map task, a target task and squad, an event priority and a chatter flag.
        /// </summary>
        [Serializable]
        public class MissionLogicSave : GameElementSave
        {
            [SerializeField]
            private string missionLogicData;

            [SerializeField]
            private string sourceSquad;

            /// <summary>
            /// sourceMap and sourceTask are written together by the shared task helper, and
            /// LoadSource only reads them when sourceSquad is empty.
            /// </summary>
            [SerializeField]
            private string sourceMap;

            [SerializeField]
            private string sourceTask;

            [SerializeField]
            private string targetMap;

            [SerializeField]
            private string targetTask;

            [SerializeField]
            private string targetSquad;

            [SerializeField]
            private bool suppressAdversaryChatter;

            [SerializeField]
            private EventStage.EventPriority eventPriority;

            public MissionLogicSave(SRRWGameSave save) : base(save)
            {

            }

            #region Load
            public Peltetix.SRRW.Data.MissionLogicData LoadMissionLogicData()
            {
                return save.context.Game.GetMissionLogicData( missionLogicData);
            }

            /// <summary>
            /// Rebuilds the target task from the pair of keys that SaveTargetTask stored through
            /// the shared helper.
            /// </summary>
            public Map.MapTask LoadTargetTask()
            {
                return MapSave.MapTaskSave.Load(save, targetMap, targetTask);
            }

            public Squad LoadTargetSquad()
            {
                return save.squads.Load(targetSquad);
            }

            public bool LoadSuppressAdversaryChatter()
            {
                return suppressAdversaryChatter;
            }

            public EventStage.EventPriority LoadEventPriority()
            {
                return eventPriority;
            }

            /// <summary>
            /// A non-empty squad key takes priority over the task pair, and with neither set the
            /// source is null. For example, an empty sourceSquad with a non-empty sourceTask yields
            /// the task loaded from sourceMap.
            /// </summary>
            public ITargetingLogicSource LoadSource()
            {
                if(!string.IsNullOrEmpty(sourceSquad))
                {
                    return save.squads.Load(sourceSquad);
                }
                else if (!string.IsNullOrEmpty(sourceTask))
                {
                    return MapSave.MapTaskSave.Load(save, sourceMap, sourceTask);
                }

                return null;
            }

            #endregion

            #region Save
            public void SaveMissionLogicData(Peltetix.SRRW.Data.MissionLogicData missionLogicData)
            {
                this.missionLogicData = missionLogicData.id;
            }

            /// <summary>
            /// Fills targetMap and targetTask through the out parameters of the shared task helper.
            /// </summary>
            public void SaveTargetTask(Map.MapTask targetTask)
            {
                MapSave.MapTaskSave.Save(save, targetTask, out this.targetMap, out this.targetTask);
            }

            public void SaveTargetSquad(Squad targetSquad)
            {
                this.targetSquad = save.squads.Save(targetSquad);
            }

            public void SaveSuppressAdversaryChatter(bool suppressAdversaryChatter)
            {
                this.suppressAdversaryChatter = suppressAdversaryChatter;
            }

            public void SaveEventPriority(EventStage.EventPriority eventPriority)
            {
                this.eventPriority = eventPriority;
            }

            /// <summary>
            /// Only Squad and Map.MapTask sources are recorded, checked in that order. Any other
            /// value, null included, leaves the stored source keys unchanged.
            /// </summary>
            public void SaveSource(ITargetingLogicSource source)
            {
                if(source is Squad)
                {
                    this.sourceSquad = save.squads.Save(source as Squad);
                }
                else if (source is Map.MapTask)
                {
                    MapSave.MapTaskSave.Save(save, source as Map.MapTask, out this.sourceMap, out this.sourceTask);
                }
            }
            #endregion
        }
        #endregion

        #region Mission Objectives
        /// <summary>
        /// Saved state of one mission objective: its data id and its ObjectiveState value.
        /// </summary>
        [Serializable]
        public class MissionObjectiveSave : GameElementSave
        {
            [SerializeField]
            private string missionObjectiveData;

            [SerializeField]
            private MissionObjective.ObjectiveState state;

            public MissionObjectiveSave(SRRWGameSave save) : base(save)
            {

            }

            #region Load
            public Peltetix.SRRW.Data.MissionObjectiveData LoadMissionObjectiveData()
            {
                return save.context.Game.GetMissionObjectiveData(missionObjectiveData);
            }

            public MissionObjective.ObjectiveState LoadState()
            {
                return state;
            }
            #endregion

            #region Save
            public void SaveMissionObjectiveData(Peltetix.SRRW.Data.MissionObjectiveData missionObjectiveData)
            {
                this.missionObjectiveData = missionObjectiveData.id;
            }

            public void SaveState(MissionObjective.ObjectiveState state)
            {
                this.state = state;
            }
            #endregion
        }
        #endregion

        #region Mission Triggers
        /// <summary>
        /// Saved state of a mission trigger: its data id, x and y position, createdOn value, its
        /// map and an optional task.
        /// </summary>
        [Serializable]
        public class MissionTriggerSave : GameElementSave
        {
            /// <summary>
            /// Plain value copy of a CarryoverData's id, x, y and createdOn. MissionSave uses it to
            /// keep carried-over triggers as values rather than as keys into a save collection.
            /// </summary>
            [Serializable]
            public class CarryoverDataSave
            {
                public string id;
                public int x;
                public int y;
                public int createdOn;

                public CarryoverDataSave(MissionTrigger.CarryoverData carryover)
                {
                    this.id = carryover.id;
                    this.x = carryover.x;
                    this.y = carryover.y;
                    this.createdOn = carryover.createdOn;
                }

                /// <summary>
                /// Builds a fresh CarryoverData on each call, so changes to the returned object do
                /// not touch this record.
                /// </summary>
                public MissionTrigger.CarryoverData Load()
                {
                    return new MissionTrigger.CarryoverData()
                    {
                        id = id,
                        x = x,
                        y = y,
                        createdOn = createdOn
                    };
                }
            }

            [SerializeField]
            private string missionTriggerData;

            [SerializeField]
            private int x;

            [SerializeField]
            private int y;

            [SerializeField]
            private int createdOn;

            /// <summary>
            /// The trigger's own map. The map that owns the task is stored separately in taskMap.
            /// </summary>
            [SerializeField]
            private string map;

            [SerializeField]
            private string task;

            [SerializeField]
            private string taskMap;

            public MissionTriggerSave(SRRWGameSave save) : base(save)
            {

            }

            #region Load
            public Peltetix.SRRW.Data.MissionTriggerData LoadMissionTriggerData()
            {
                return save.context.Game.GetMissionTriggerData(missionTriggerData);
            }

            public int LoadX()
            {
                return x;
            }

            public int LoadY()
            {
                return y;
            }

            public int LoadCreatedOn()
            {
                return createdOn;
            }

            public Map LoadMap()
            {
                return save.maps.Load(map);
            }

            /// <summary>
            /// Uses taskMap rather than map, so the task is resolved in the map the task helper
            /// recorded for it.
            /// </summary>
            public Map.MapTask LoadTask()
            {
                return MapSave.MapTaskSave.Load(save, taskMap, task);
            }
            #endregion

            #region Save
            public void SaveMissionTriggerData(Peltetix.SRRW.Data.MissionTriggerData missionTriggerData)
            {
                this.missionTriggerData = missionTriggerData.id;
            }

            public void SaveX(int x)
            {
                this.x = x;
            }

            public void SaveY(int y)
            {
                this.y = y;
            }

            public void SaveCreatedOn(int createdOn)
            {
                this.createdOn = createdOn;
            }

            public void SaveMap(Map map)
            {
                this.map = save.maps.Save(map);
            }

            /// <summary>
            /// Fills taskMap and task through the shared helper; the map field written by SaveMap
            /// is not touched.
            /// </summary>
            public void SaveTask(Map.MapTask task)
            {
                MapSave.MapTaskSave.Save(save, task, out this.taskMap, out this.task);
            }
            #endregion
        }
        #endregion

        #region Planet
        [Serializable]
        public partial class PlanetSave : GameElementSave
        {
            /// <summary>
            /// Static data references in this class, such as planet data, missions and map
            /// assemblies, are kept as ids and turned back into data through save.context.Game.
            /// Game elements such as adversaries, equipment and objectives go through their save
            /// collections instead.
            /// </summary>
            [SerializeField]
            private string planetData;

            [SerializeField]
            private List<string> candidateMapAssemblies;

            [SerializeField]
            private List<string> missions;

            [SerializeField]
            private List<string> missionMaps;

            [SerializeField]
            private List<string> missionAdversaries;

            [SerializeField]
            private List<string> missionEquipmentRewards;

            /// <summary>
            /// Each reward collection has its own nested save, which is why Initialize walks this
            /// list.
            /// </summary>
            [SerializeField]
            private List<ResourceCollectionSave> missionResourceRewards;

            /// <summary>
            /// Difficulties are kept as strings and converted back to Mission.Difficulty with
            /// ToEnum in LoadRestrictedMissionDifficulties.
            /// </summary>
            [SerializeField]
            private List<string> restrictedMissionDifficulties;

            [SerializeField]
            private string bossSquad;

            [SerializeField]
            private List<string> secondaryObjectives;

            [SerializeField]
            private bool addInitialMissionTriggers;

            public PlanetSave(SRRWGameSave save) : base(save)
            {

            }

            /// <summary>
            /// After the base call, hands the save to every nested resource reward save in the
            /// list.
            /// </summary>
            public override void Initialize(SRRWGameSave save)
            {
                base.Initialize(save);
                foreach(var r in missionResourceRewards)
                {
                    r.Initialize(save);
                }
            }

            #region Load
            public Peltetix.SRRW.Data.PlanetData LoadPlanetData()
            {
                return save.context.Game.GetPlanetData(planetData);
            }

            public GameElementCollection<Peltetix.SRRW.Engine.Adversary.Adversary> LoadMissionAdversaries()
            {
                return save.adversaries.Load(missionAdversaries);
            }

            /// <summary>
            /// The boss is kept as a squad data id and looked up among the enemy squad data, not as
            /// a live squad.
            /// </summary>
            public Peltetix.SRRW.Data.SquadData LoadBossSquad()
            {
                return save.context.Game.GetEnemySquadData(bossSquad);
            }

            public GameElementCollection<MissionObjective> LoadSecondaryObjectives()
            {
                return save.missionObjectives.Load(secondaryObjectives);
            }

            public bool LoadAddInitialMissionTriggers()
            {
                return addInitialMissionTriggers;
            }

            /// <summary>
            /// Looks each id up in order, so the result has the same length and order as the stored
            /// list.
            /// </summary>
            public List<Peltetix.SRRW.Data.MapAssemblyData> LoadCandidateMapAssemblies()
            {
                var candidateMapAssemblies = new List<Peltetix.SRRW.Data.MapAssemblyData>();
                foreach(var c in this.candidateMapAssemblies)
                {
                    candidateMapAssemblies.Add(save.context.Game.GetMapAssemblyData(c));
                }
                return candidateMapAssemblies;
            }

            public List<Peltetix.SRRW.Data.MissionData> LoadMissions()
            {
                var missions = new List<Peltetix.SRRW.Data.MissionData>();
                foreach(var m in this.missions)
                {
                    missions.Add(save.context.Game.GetMissionData(m));
                }
                return missions;
            }

            public List<Peltetix.SRRW.Data.MapAssemblyData> LoadMissionMaps()
            {
                var missionMaps = new List<Peltetix.SRRW.Data.MapAssemblyData>();
                foreach(var m in this.missionMaps)
                {
                    missionMaps.Add(save.context.Game.GetMapAssemblyData(m));
                }
                return missionMaps;
            }

            /// <summary>
            /// Loads equipment rewards one key at a time, keeping the stored order and length.
            /// </summary>
            public List<Equipment> LoadMissionEquipmentRewards()
            {
                var missionEquipmentRewards = new List<Equipment>();
                foreach(var m in this.missionEquipmentRewards)
                {
                    missionEquipmentRewards.Add(save.equipment.Load(m));
                }
                return missionEquipmentRewards;
            }

            /// <summary>
            /// Each nested resource save is loaded with a null argument, in list order.
            /// </summary>
            public List<ResourceCollection> LoadMissionResourceRewards()
            {
                var missionResourceRewards = new List<ResourceCollection>();
                foreach(var m in this.missionResourceRewards)
                {
                    missionResourceRewards.Add(m.Load(null));
                }
                return missionResourceRewards;
            }

            /// <summary>
            /// Because the result is a set, stored strings that convert to the same difficulty give
            /// a single entry.
            /// </summary>
            public HashSet<Mission.Difficulty> LoadRestrictedMissionDifficulties()
            {
                var restrictedMissionDifficulties = new HashSet<Mission.Difficulty>();
                foreach(var r in this.restrictedMissionDifficulties)
                {
                    restrictedMissionDifficulties.Add(r.ToEnum(Mission.Difficulty.None));
                }
                return restrictedMissionDifficulties;
            }
            #endregion

            #region Save
            public void SavePlanetData(Peltetix.SRRW.Data.PlanetData planetData)
            {
                this.planetData = planetData.id;
            }

            public void SaveMissionAdversaries(GameElementCollection<Peltetix.SRRW.Engine.Adversary.Adversary> missionAdversaries)
            {
                this.missionAdversaries = save.adversaries.Save(missionAdversaries);
            }

            public void SaveBossSquad(Peltetix.SRRW.Data.SquadData bossSquad)
            {
                this.bossSquad = bossSquad.id;
            }

            public void SaveSecondaryObjectives(GameElementCollection<MissionObjective> secondaryObjectives)
            {
                this.secondaryObjectives = save.missionObjectives.Save(secondaryObjectives);
            }

            public void SaveAddInitialMissionTriggers(bool addInitialMissionTriggers)
            {
                this.addInitialMissionTriggers = addInitialMissionTriggers;
            }

            /// <summary>
            /// Rebuilds the id list from scratch on each call, so the stored list mirrors the
            /// argument in order.
            /// </summary>
            public void SaveCandidateMapAssemblies(List<Peltetix.SRRW.Data.MapAssemblyData> candidateMapAssemblies)
            {
                this.candidateMapAssemblies = new List<string>();
                foreach(var c in candidateMapAssemblies)
                {
                    this.candidateMapAssemblies.Add(c.id);
                }
            }

            /// <summary>
            /// Uses the same id-list scheme as SaveCandidateMapAssemblies; LoadMissions reverses it
            /// through GetMissionData.
            /// </summary>
            public void SaveMissions(List<Peltetix.SRRW.Data.MissionData> missions)
            {
                this.missions = new List<string>();
                foreach(var m in missions)
                {
                    this.missions.Add(m.id);
                }
            }
            #endregion
        }
        #endregion
    }
}
