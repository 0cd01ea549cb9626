/*
 * Holds the live state of one map built from a MapAssemblyData: its areas, the doors generated in
 * them, and the tasks placed on areas, doors or other tasks. The Map constructor creates one
 * MapArea per area in the map's metadata. Initialize runs once to seed tasks and run start-up
 * mission logic. AddPendingTask routes each task definition by type. Area and core tasks wait in
 * parallel pending/source lists until AssignPendingAreaTask turns them into MapTasks, door tasks
 * attach to doors, and layer tasks attach to existing tasks. MapTask state and faction changes
 * switch blocking tasks and counted operation blocks on and off, and map links pair tasks across
 * two maps through the linked map's OnInitialized event.
 */
using Cinemachine;
using Peltetix.SRRW.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using static Peltetix.SRRW.Engine.SRRWGameSave;

namespace Peltetix.SRRW.Engine
{
	// REGISTRY: Map
	// DEPENDENCIES: Squad, GameElement
	// SUMMARY: Represents the actual active state of a MapAsset
	// NAMESPACE: Peltetix.SRRW.Engine
	// INTERFACES: None
	// END
	public class Map : GameElement
	{
		/// <summary>
		/// The assembly definition this map was built from; its map ID is resolved to mapData by
		/// LoadData.
		/// </summary>
		private MapAssemblyData mapAssemblyData;
		/// <summary>
		/// Derived from mapAssemblyData and not saved; Load recomputes it.
		/// </summary>
		private MapData mapData;
		private GameElementCollection<MapArea> areas;
		/// <summary>
		/// Chosen by InitializeAreas from the assembly's starting area ID, or at random when that
		/// ID is not among the areas.
		/// </summary>
		private MapArea startingArea;
		private MapTask startingTask;
		/// <summary>
		/// The task on this map that a linked map's task points back to; OnMapLinkInitialized reads
		/// it to pick the partner task.
		/// </summary>
		private MapTask returnMapLinkTask;
		/// <summary>
		/// Set only at the end of Initialize and saved, so Initialize runs its start-up work once
		/// per map, including across save and load.
		/// </summary>
		private bool initialized;
		private List<string> initialMissionLogic;
		private QuestStepData questStepData;
		/// <summary>
		/// Map-level pending area tasks that had no target area. Index i here pairs with index i in
		/// pendingAreaTaskSurroundingSource; every add and remove touches both lists at the same
		/// index.
		/// </summary>
		private List<MapTaskData> pendingAreaTasks;
		private List<MapTask> pendingAreaTaskSurroundingSource;

		/// <summary>
		/// Events start with an empty handler, so they can be raised without a null check even when
		/// nobody has subscribed.
		/// </summary>
		public event Action<Map> OnInitialized = (a) => { };
		public event Action<Map, MapTaskData> OnNewPendingAreaTask = (a, b) => { };

		/// <summary>
		/// Builds a fresh map. LoadData must run before InitializeAreas because the area list is
		/// looked up through mapData.mapAsset. A null initialMissionLogic array becomes an empty
		/// list.
		/// </summary>
		public Map(IGameContext context, MapAssemblyData mapAssemblyData, string[] initialMissionLogic, QuestStepData questStepData) : base(context, mapAssemblyData)
		{
			this.mapAssemblyData = mapAssemblyData;
			this.questStepData = questStepData;
			this.initialMissionLogic = new List<string>();
			if (initialMissionLogic != null)
			{
				this.initialMissionLogic.AddRange(initialMissionLogic);
			}
			this.pendingAreaTasks = new List<MapTaskData>();
			this.pendingAreaTaskSurroundingSource = new List<MapTask>();
			LoadData();
			InitializeAreas();
			ConnectToGame();
		}
		/// <summary>
		/// Used when restoring from a save. The caller must follow with Load, which fills every
		/// field.
		/// </summary>
		public Map(IGameContext context) : base(context) { }
		#region Save
		/// <summary>
		/// Restores the saved fields. Areas come from the save rather than from InitializeAreas, so
		/// existing doors and tasks are kept. mapData is rebuilt by LoadData, and event
		/// subscriptions, which are not stored, are re-attached by ConnectToGame.
		/// </summary>
		public override void Load(GameElementSave save)
		{
			base.Load(save);

			var mapSave = save as MapSave;
			this.mapAssemblyData = mapSave.LoadMapAssemblyData();
			this.areas = mapSave.LoadAreas();
			this.startingArea = mapSave.LoadStartingArea();
			this.startingTask = mapSave.LoadStartingTask();
			this.returnMapLinkTask = mapSave.LoadReturnMapLinkTask();
			this.initialized = mapSave.LoadInitialized();
			this.pendingAreaTasks = mapSave.LoadPendingAreaTasks();
			this.pendingAreaTaskSurroundingSource = mapSave.LoadPendingAreaTaskSurroundingSource();
			this.initialMissionLogic = mapSave.LoadInitialMissionLogic();
			this.questStepData = mapSave.LoadQuestStepData();

			LoadData();
			ConnectToGame();
		}
		/// <summary>
		/// Writes every field that Load reads back. mapData is left out because Load derives it
		/// again from mapAssemblyData.
		/// </summary>
		public override void Save(GameElementSave save)
		{
			base.Save(save);

			(save as MapSave).SaveMapAssemblyData(this.mapAssemblyData);
			(save as MapSave).SaveAreas(this.areas);
			(save as MapSave).SaveStartingArea(this.startingArea);
			(save as MapSave).SaveStartingTask(this.startingTask);
			(save as MapSave).SaveReturnMapLinkTask(this.returnMapLinkTask);
			(save as MapSave).SaveInitialized(this.initialized);
			(save as MapSave).SavePendingAreaTasks(this.pendingAreaTasks);
			(save as MapSave).SavePendingAreaTaskSurroundingSource(this.pendingAreaTaskSurroundingSource);
			(save as MapSave).SaveInitialMissionLogic(this.initialMissionLogic);
			(save as MapSave).SaveQuestStepData(this.questStepData);
		}
		#endregion
		public MapAssemblyData MapAssemblyData { get { return this.mapAssemblyData; } }
		public MapData MapData { get { return this.mapData; } }
		public GameElementCollection<MapArea>.ReadOnlyCollection Areas { get { return this.areas.ReadOnly; } }
		public MapArea StartingArea { get { return this.startingArea; } }
		public MapTask StartingTask { get { return this.startingTask; } }
		public MapTask ReturnMapLinkTask { get { return this.returnMapLinkTask; } set { this.returnMapLinkTask = value; } }
		public QuestStepData QuestStepData { get { return this.questStepData; } }
		public bool IsInitialized { get { return this.initialized; } }
		/// <summary>
		/// Returns a read-only wrapper over the live list, so callers see later additions and
		/// removals.
		/// </summary>
		public System.Collections.ObjectModel.ReadOnlyCollection<MapTaskData> PendingAreaTasks { get { return this.pendingAreaTasks.AsReadOnly(); } }
		/// <summary>
		/// Start-up sequence: queue the assembly's and quest step's initial tasks, find the
		/// starting task, run three groups of mission logic, fire the quest step's initial event,
		/// then mark the map initialized and raise OnInitialized. A second call returns at once.
		/// </summary>
		public void Initialize()
		{
			if (this.initialized) return;

			// Tasks are queued before the starting task is looked up. Because of this, a door or
			// layer task created here can be found by FindTask, while area tasks are still only
			// pending and cannot.
			foreach (var taskID in this.mapAssemblyData.initialTasks)
			{
				AddPendingTask(taskID);
			}
			if (this.questStepData?.initialDungeonMapTasks != null)
			{
				foreach (var taskID in this.questStepData?.initialDungeonMapTasks)
				{
					AddPendingTask(taskID);
				}
			}
			// Find the starting task for the story (if any)
			if (!string.IsNullOrEmpty(this.mapAssemblyData.startingTask))
			{
				// Stays null when no task with that ID exists, and the next loop then falls back
				// to the player squad as the logic source.
				startingTask = FindTask(this.mapAssemblyData.startingTask);
			}

			// Run the assembly's initial mission logic (if any)
			foreach (var missionLogicID in this.mapAssemblyData.initialMissionLogic)
			{
				if (Game.HasMissionLogic(missionLogicID))
				{
					// The cast gives both operands of ?? a common type, so the assembly's logic
					// targets the starting task when one was found and the player squad otherwise.
					var preMissionLogic = Game.GenerateMissionLogic(missionLogicID, (ITargetingLogicSource)startingTask ?? Game.PlayerSquad);
					Game.ActiveMission.RunMissionLogic(preMissionLogic);
				}
			}

			// Run the initial mission logic (if any)
			foreach (var missionLogicID in this.initialMissionLogic)
			{
				if (Game.HasMissionLogic(missionLogicID))
				{
					var preMissionLogic = Game.GenerateMissionLogic(missionLogicID, Game.PlayerSquad);
					Game.ActiveMission.RunMissionLogic(preMissionLogic);
				}
			}

			// The null-conditional guards against a null questStepData, which the constructor
			// accepts.
			if (this.questStepData?.initialDungeonMissionLogic != null)
			{
				foreach (var missionLogicID in this.questStepData?.initialDungeonMissionLogic)
				{
					if (Game.HasMissionLogic(missionLogicID))
					{
						var preMissionLogic = Game.GenerateMissionLogic(missionLogicID, Game.PlayerSquad);
						Game.ActiveMission.RunMissionLogic(preMissionLogic);
					}
				}
			}

			// With no quest step, the event ID passed is null. Only a non-null stage returned by
			// GenerateEvent is triggered.
			var eventStage = Game.GenerateEvent(this.questStepData?.initialDungeonEvent, EventStage.EventPriority.MapTask, null, Game.PlayerSquad);
			if (eventStage != null)
			{
				Game.EventDirector.TriggerEvent(eventStage);
			}

			// The flag is set before OnInitialized is raised, so handlers such as
			// MapTask.OnMapLinkInitialized see IsInitialized as true.
			this.initialized = true;
			this.OnInitialized(this);
		}
		/// <summary>
		/// Routes a task definition by its type. Unknown IDs are ignored. source is used only on
		/// the targeting-logic paths, which return nothing when it is null. surroundingTaskSource
		/// is stored with area tasks so AssignPendingAreaTask can pass it to the new MapTask.
		/// </summary>
		public void AddPendingTask(string taskDataID, ITargetingLogicSource source = null, MapTask surroundingTaskSource = null)
		{
			if (Game.HasMapTask(taskDataID))
			{
				var taskData = Game.GetMapTaskData(taskDataID);
				switch (taskData.Type)
				{
					// Core and Area tasks share one path. An explicit area ID wins over targeting
					// logic. When neither is set, the task waits at map level and only the map
					// event fires, not an area event.
					case MapTask.TaskType.Core:
					case MapTask.TaskType.Area:
						// If contextID names no area on this map, the task is dropped without
						// notice.
						if (!string.IsNullOrEmpty(taskData.contextID))
						{
							var areaID = taskData.contextID;
							if (Areas.Has(areaID)) Areas[areaID].AddPendingAreaTask(taskData, surroundingTaskSource);
						}
						else if (!string.IsNullOrEmpty(taskData.contextTargetingLogic))
						{
							// Picks a random area that fits the targeting logic; when none
							// qualifies, the task is dropped.
							var a = FindTargetSpawnAreaTask(taskData, source);
							if (a != null) a.AddPendingAreaTask(taskData, surroundingTaskSource);
						}
						else
						{
							AddPendingAreaTask(taskData, surroundingTaskSource);
							OnNewPendingAreaTask(this, taskData);
						}
						break;
					// With an explicit door data ID, only the first free door with that data ID
					// gets the task. Areas are scanned in collection order and doors within each
					// area, and the added flag stops the outer loop once one door is found.
					case MapTask.TaskType.Door:
						if (!string.IsNullOrEmpty(taskData.contextID))
						{
							var doorID = taskData.contextID;
							foreach (var a in Areas)
							{
								var added = false;
								foreach (var d in a.Doors)
								{
									// Several doors may share one MapDoorData, because
									// GenerateDoor reuses entries. Doors that already have a door
									// task are skipped so their task is not replaced.
									if (d.MapDoorData.id == doorID && d.DoorTask == null)
									{
										d.AssignDoorTask(taskData);
										added = true;
										break;
									}
								}

								if (added) break;
							}
						}
						else if (!string.IsNullOrEmpty(taskData.contextTargetingLogic))
						{
							var d = FindTargetSpawnDoorTask(taskData, source);
							if (d != null) d.AssignDoorTask(taskData);
						}
						break;
					// Layer tasks sit on top of an existing task. contextID is matched against the
					// base task's data ID, and only the first such task without a layer gets it.
					case MapTask.TaskType.Layer:
						if (!string.IsNullOrEmpty(taskData.contextID))
						{
							var taskID = taskData.contextID;
							foreach (var a in Areas)
							{
								var added = false;
								foreach (var t in a.Tasks)
								{
									if (t.MapTaskData.id == taskID && t.LayerTask == null)
									{
										t.AssignLayerTask(taskData);
										added = true;
										break;
									}
								}

								if (added) break;
							}
						}
						else if (!string.IsNullOrEmpty(taskData.contextTargetingLogic))
						{
							var t = FindTargetSpawnLayerTask(taskData, source);
							if (t != null) t.AssignLayerTask(taskData);
						}
						break;
				}
			}
		}
		/// <summary>
		/// Drops a map-level pending entry, together with its paired source, when it could not be
		/// placed.
		/// </summary>
		public void FailedAssigningPendingAreaTask(MapTaskData taskData)
		{
			RemovePendingAreaTask(taskData);
		}
		/// <summary>
		/// Unsubscribes only the game-level events added by ConnectToGame.
		/// </summary>
		public void CleanUp()
		{
			DisconnectFromGame();
		}
		/// <summary>
		/// Returns the areas whose proximity to origin lies between the two bounds; the search
		/// itself is done by the metadata for this map's asset.
		/// </summary>
		public List<MapArea> FindAreasCallback(MapArea origin, int minimumProximity, int maximumProximity)
		{
			return this.Game.MapMetaData.maps[this.mapData.mapAsset].FindAreas(origin, minimumProximity, maximumProximity);
		}
		/// <summary>
		/// Returns the door on the far side of mapDoor, as paired by the map metadata.
		/// </summary>
		public MapDoor FindOtherDoor(MapDoor mapDoor)
		{
			return this.Game.MapMetaData.maps[this.mapData.mapAsset].GetOtherDoor(mapDoor);
		}
		/// <summary>
		/// Searches base tasks, their layer tasks and door tasks in every area. The break
		/// statements leave only the inner loops, so a door task, or a match in a later area,
		/// replaces an earlier hit. The last match in area order is returned, or null when there is
		/// none.
		/// </summary>
		public MapTask FindTask(string taskID)
		{
			MapTask findResult = null;

			// Blocking tasks on doors are not searched, and neither are pending area tasks, which
			// are not yet MapTasks.
			foreach (var a in this.Areas)
			{
				foreach (var t in a.Tasks)
				{
					if (t.MapTaskData.id == taskID)
					{
						findResult = t;
						break;
					}
					else if (t.LayerTask != null && t.LayerTask.MapTaskData.id == taskID)
					{
						findResult = t.LayerTask;
						break;
					}
				}
				foreach (var d in a.Doors)
				{
					if (d.DoorTask != null && d.DoorTask.MapTaskData.id == taskID)
					{
						findResult = d.DoorTask;
						break;
					}
				}
			}

			return findResult;
		}

		/// <summary>
		/// Creates one MapArea per area key in the metadata and resolves the starting area. Doors
		/// and tasks are added to the areas later.
		/// </summary>
		private void InitializeAreas()
		{
			this.areas = new GameElementCollection<MapArea>(null);
			foreach (var areaPair in this.Game.MapMetaData.maps[this.mapData.mapAsset].areas)
			{
				var area = new MapArea(this, areaPair.Key);
				this.areas.Add(area);
			}

			// If the assembly's starting area ID is not among the areas, the starting area is
			// picked at random.
			if (this.areas.Has(this.mapAssemblyData.startingArea))
			{
				this.startingArea = this.areas[this.mapAssemblyData.startingArea];
			}
			else
			{
				this.startingArea = this.areas.RandomElement();
			}
		}
		/// <summary>
		/// Chooses a random area for a targeted Core or Area task. The candidates are the areas
		/// within the logic's proximity band around the source's area, filtered by the targeting
		/// type. Any type other than Task or Squad keeps the whole band. Returns null when the
		/// logic is unknown, the source is null, or no area survives.
		/// </summary>
		MapArea FindTargetSpawnAreaTask(MapTaskData mapTaskData, ITargetingLogicSource source)
		{
			if (Game.HasTargetingLogicData(mapTaskData.contextTargetingLogic) && source != null)
			{
				var contextTargetingLogicData = Game.GetTargetingLogicData(mapTaskData.contextTargetingLogic);
				var origin = source.GetArea();
				var areas = this.FindAreasCallback(origin, contextTargetingLogicData.minimumProximity, contextTargetingLogicData.maximumProximity);
				switch (contextTargetingLogicData.GetTargetingType())
				{
					// The list is walked backwards so that RemoveAt does not shift entries that
					// have not been checked yet. One yielded task is enough to keep an area, so
					// the enumeration stops after its first item.
					case TargetingLogicData.Type.Task:
						// Filter for areas that have matching tasks
						for (int i = areas.Count - 1; i >= 0; i--)
						{
							var foundMatch = false;
							foreach (var task in areas[i].GetAllTasksInArea(contextTargetingLogicData))
							{
								foundMatch = true;
								break;
							}
							if (!foundMatch)
							{
								areas.RemoveAt(i);
							}
						}
						break;
					// An area is kept only if an active enemy squad stands in it, carries the
					// required unit tags, and is in a behaviour the logic accepts.
					case TargetingLogicData.Type.Squad:
						// Filter for areas that have matching enemy squads
						for (int i = areas.Count - 1; i >= 0; i--)
						{
							var foundMatch = false;
							foreach (var squad in Game.ActiveEnemySquads)
							{
								if (squad.CurrentArea == areas[i] && squad.HasUnitTags(contextTargetingLogicData.tags) &&
									contextTargetingLogicData.IsViableSquadBehaviour(squad.CurrentMapSquadBehaviour))
								{
									foundMatch = true;
									break;
								}
							}
							if (!foundMatch)
							{
								areas.RemoveAt(i);
							}
						}
						break;
				}
				if (areas.Count > 0) return areas.RandomElement();
			}
			return null;
		}
		/// <summary>
		/// Gathers every door without a door task whose tags include all of the logic's tags, from
		/// the areas in the proximity band, and picks one at random. The targeting type is not
		/// consulted here.
		/// </summary>
		MapDoor FindTargetSpawnDoorTask(MapTaskData mapTaskData, ITargetingLogicSource source)
		{
			if (Game.HasTargetingLogicData(mapTaskData.contextTargetingLogic) && source != null)
			{
				var contextTargetingLogicData = Game.GetTargetingLogicData(mapTaskData.contextTargetingLogic);
				var origin = source.GetArea();
				var areas = this.FindAreasCallback(origin, contextTargetingLogicData.minimumProximity, contextTargetingLogicData.maximumProximity);
				// Filter for possible doors
				var mapDoors = new List<MapDoor>();
				foreach (var area in areas)
				{
					foreach (var door in area.Doors)
					{
						// An empty tag array counts as a subset of any set, so logic with no tags
						// accepts every free door.
						if (door.DoorTask == null && door.Tags.IsSupersetOf(contextTargetingLogicData.tags))
						{
							mapDoors.Add(door);
						}
					}
				}

				if (mapDoors.Count > 0) return mapDoors.RandomElement();
			}
			return null;
		}
		/// <summary>
		/// Picks a random host task for a layer task. The candidates come from GetAllTasksInArea,
		/// so they can include door tasks, blocking tasks and existing layer tasks, not only base
		/// area tasks. Returns null when the logic is unknown, the source is null, or there are no
		/// candidates.
		/// </summary>
		MapTask FindTargetSpawnLayerTask(MapTaskData mapTaskData, ITargetingLogicSource source)
		{
			if (Game.HasTargetingLogicData(mapTaskData.contextTargetingLogic) && source != null)
			{
				var contextTargetingLogicData = Game.GetTargetingLogicData(mapTaskData.contextTargetingLogic);
				var origin = source.GetArea();
				var areas = this.FindAreasCallback(origin, contextTargetingLogicData.minimumProximity, contextTargetingLogicData.maximumProximity);
				// Filter for possible tasks
				var mapTasks = new List<MapTask>();
				switch (contextTargetingLogicData.GetTargetingType())
				{
					case TargetingLogicData.Type.Task:
						foreach (var area in areas)
						{
							mapTasks.AddRange(area.GetAllTasksInArea(contextTargetingLogicData));
						}
						break;
					// The Area type applies no targeting filter, so every task in each area within
					// range is a candidate.
					case TargetingLogicData.Type.Area:
						foreach (var area in areas)
						{
							mapTasks.AddRange(area.GetAllTasksInArea(null));
						}
						break;
					// For the Squad type, tasks are taken unfiltered, but only from areas that
					// hold a matching enemy squad.
					case TargetingLogicData.Type.Squad:
						foreach (var area in areas)
						{
							bool foundMatch = false;
							foreach (var squad in Game.ActiveEnemySquads)
							{
								if (squad.CurrentArea == area && squad.HasUnitTags(contextTargetingLogicData.tags) &&
									contextTargetingLogicData.IsViableSquadBehaviour(squad.CurrentMapSquadBehaviour))
								{
									foundMatch = true;
									break;
								}
							}

							if (foundMatch)
							{
								mapTasks.AddRange(area.GetAllTasksInArea(null));
							}
						}
						break;
				}

				if (mapTasks.Count > 0) return mapTasks.RandomElement();
			}
			return null;
		}

		/// <summary>
		/// Resolves the map definition from the assembly's map ID. Both construction and Load need
		/// it before other lookups.
		/// </summary>
		private void LoadData()
		{
			this.mapData = Game.GetMapData(this.mapAssemblyData.map);
		}
		/// <summary>
		/// Hooks player-squad arrival events so that areas can be claimed. It also listens for
		/// enemy removal, which can make an occupied area claimable.
		/// </summary>
		private void ConnectToGame()
		{
			Game.OnPlayerSquadConnected += OnPlayerSquadConnected;
			Game.OnPlayerSquadDisconnected += OnPlayerSquadDisconnected;
			Game.OnEnemySquadRemoved += OnEnemySquadRemoved;
			// Attaches the squad handlers at once when a player squad already exists. This covers
			// a squad set before this map subscribed to the connect event.
			if (Game.IsPlayerSquadSet())
			{
				OnPlayerSquadConnected(Game.PlayerSquad);
			}
		}
		/// <summary>
		/// Pairs with ConnectToGame; it is called from CleanUp.
		/// </summary>
		private void DisconnectFromGame()
		{
			Game.OnPlayerSquadConnected -= OnPlayerSquadConnected;
			Game.OnPlayerSquadDisconnected -= OnPlayerSquadDisconnected;
			Game.OnEnemySquadRemoved -= OnEnemySquadRemoved;
		}
		private void OnPlayerSquadConnected(Squad playerSquad)
		{
			playerSquad.OnArriveIntoArea += OnPlayerArriveIntoArea;
			playerSquad.OnFastTravel += OnPlayerFastTravel;
			playerSquad.OnEnterAreaThroughDoor += OnPlayerEnterAreaThroughDoor;
		}
		private void OnPlayerSquadDisconnected(Squad playerSquad)
		{
			playerSquad.OnArriveIntoArea -= OnPlayerArriveIntoArea;
			playerSquad.OnFastTravel -= OnPlayerFastTravel;
			playerSquad.OnEnterAreaThroughDoor -= OnPlayerEnterAreaThroughDoor;
		}
		private void OnPlayerArriveIntoArea(Squad playerSquad, Map.MapArea area)
		{
			OnPlayerEnterArea(area);
		}
		private void OnPlayerFastTravel(Squad playerSquad, Map.MapArea from, Map.MapArea to, Map.MapDoor door, Map.MapTask task)
		{
			OnPlayerEnterArea(to);
		}
		private void OnPlayerEnterAreaThroughDoor(Squad playerSquad, Map.MapDoor door, Map.MapArea destination, Map.MapDoor destinationDoor, Squad.DoorTravelType doorTravelType)
		{
			OnPlayerEnterArea(destination);
		}
		/// <summary>
		/// All three arrival paths (arriving, fast travel and door entry) funnel into a claim check
		/// on the destination area.
		/// </summary>
		private void OnPlayerEnterArea(Map.MapArea area)
		{
			area.CheckClaim();
		}
		/// <summary>
		/// When an enemy squad leaves play, its former area is checked again, so a player standing
		/// there can claim it once no enemies remain.
		/// </summary>
		private void OnEnemySquadRemoved(Squad squad)
		{
			if (squad.CurrentArea != null)
				squad.CurrentArea.CheckClaim();
		}

		/// <summary>
		/// Looks up the surrounding source paired with a map-level pending task, using the first
		/// matching index. MapArea.AssignPendingAreaTask calls it when it is given a map.
		/// </summary>
		private MapTask GetSurroundingTaskSource(MapTaskData task)
		{
			var index = this.pendingAreaTasks.IndexOf(task);
			if (index >= 0)
			{
				return this.pendingAreaTaskSurroundingSource[index];
			}
			return null;
		}

		/// <summary>
		/// Keeps the two parallel lists aligned by always appending to both.
		/// </summary>
		private void AddPendingAreaTask(MapTaskData task, MapTask surroundingTaskSource)
		{
			this.pendingAreaTasks.Add(task);
			this.pendingAreaTaskSurroundingSource.Add(surroundingTaskSource);
		}

		/// <summary>
		/// Removes the first matching entry from both lists at the same index; an entry that is not
		/// found is ignored.
		/// </summary>
		private void RemovePendingAreaTask(MapTaskData task)
		{
			var index = this.pendingAreaTasks.IndexOf(task);
			if (index >= 0)
			{
				this.pendingAreaTasks.RemoveAt(index);
				this.pendingAreaTaskSurroundingSource.RemoveAt(index);
			}
		}

		/// <summary>
		/// One area of the map. It owns its generated doors and placed tasks, its own pending area
		/// tasks with their surrounding sources, counted operation blocks, and a one-time claimed
		/// flag.
		/// </summary>
		public class MapArea : GameElement
		{
			/// <summary>
			/// Door definitions this area's GenerateDoor draws from, built from the map's door ID
			/// list with unknown IDs skipped.
			/// </summary>
			private List<MapDoorData> availableDoorData;
			private Map map;
			private GameElementCollection<MapDoor> doors;
			private GameElementCollection<MapTask> tasks;
			private List<MapTaskData> pendingAreaTasks;
			/// <summary>
			/// An empty tag list. Every tag set is a superset of it, so it matches all tasks when
			/// no targeting logic is given.
			/// </summary>
			private static string[] noTags = new string[0];
			/// <summary>
			/// Static, so one set is shared by every area. GetAllTasksInArea clears and refills it
			/// each time an enumeration starts.
			/// </summary>
			private static HashSet<MapTask.TaskState> stateFilter = new();
			private static HashSet<SRRWGame.Faction> factionFilter = new();
			private List<MapTask> pendingAreaTaskSurroundingSource;
			/// <summary>
			/// Counts blocks per operation name. An operation is blocked while its key exists, and
			/// the key is removed when its count drops back to zero.
			/// </summary>
			private Dictionary<string, int> operationBlocks;
			private bool claimed;

			public event Action<MapArea, MapTaskData> OnNewPendingAreaTask = (a, b) => { };
			public event Action<MapArea, MapTask> OnResolvedAreaTask = (a, b) => { };
			public event Action<MapArea> OnAreaClaimed = (a) => { };

			/// <summary>
			/// Every area receives the same list of door definitions, taken from the map-wide door
			/// list.
			/// </summary>
			public MapArea(Map map, string areaID) : base(map, areaID)
			{
				this.map = map;
				this.availableDoorData = new List<MapDoorData>();
				foreach (var doorID in map.MapData.doors)
				{
					if (Game.HasMapDoor(doorID))
					{
						this.availableDoorData.Add(Game.GetMapDoorData(doorID));
					}
				}
				this.doors = new GameElementCollection<MapDoor>(null);
				this.tasks = new GameElementCollection<MapTask>(null);
				this.pendingAreaTasks = new List<MapTaskData>();
				this.pendingAreaTaskSurroundingSource = new List<MapTask>();
				this.operationBlocks = new Dictionary<string, int>();
			}
			/// <summary>
			/// Used when restoring from a save; Load fills the fields afterwards.
			/// </summary>
			public MapArea(IGameContext context) : base(context) { }
			#region Save
			/// <summary>
			/// Restores every field Save writes. There are no derived fields to rebuild.
			/// </summary>
			public override void Load(GameElementSave save)
			{
				base.Load(save);

				var mapAreaSave = save as MapSave.MapAreaSave;
				this.availableDoorData = mapAreaSave.LoadAvailableDoorData();
				this.map = mapAreaSave.LoadMap();
				this.doors = mapAreaSave.LoadDoors();
				this.tasks = mapAreaSave.LoadTasks();
				this.pendingAreaTasks = mapAreaSave.LoadPendingAreaTasks();
				this.pendingAreaTaskSurroundingSource = mapAreaSave.LoadPendingAreaTaskSurroundingSource();
				this.operationBlocks = mapAreaSave.LoadOperationBlocks();
				this.claimed = mapAreaSave.LoadClaimed();
			}
			/// <summary>
			/// Writes all area fields; the static filters are not part of the area's state.
			/// </summary>
			public override void Save(GameElementSave save)
			{
				base.Save(save);

				(save as MapSave.MapAreaSave).SaveAvailableDoorData(this.availableDoorData);
				(save as MapSave.MapAreaSave).SaveMap(this.map);
				(save as MapSave.MapAreaSave).SaveDoors(this.doors);
				(save as MapSave.MapAreaSave).SaveTasks(this.tasks);
				(save as MapSave.MapAreaSave).SavePendingAreaTasks(this.pendingAreaTasks);
				(save as MapSave.MapAreaSave).SavePendingAreaTaskSurroundingSource(this.pendingAreaTaskSurroundingSource);
				(save as MapSave.MapAreaSave).SaveOperationBlocks(this.operationBlocks);
				(save as MapSave.MapAreaSave).SaveClaimed(this.claimed);
			}
			#endregion
			public Map Map { get { return this.map; } }
			public GameElementCollection<MapDoor>.ReadOnlyCollection Doors { get { return this.doors.ReadOnly; } }
			public GameElementCollection<MapTask>.ReadOnlyCollection Tasks { get { return this.tasks.ReadOnly; } }
			public System.Collections.ObjectModel.ReadOnlyCollection<MapTaskData> PendingAreaTasks { get { return this.pendingAreaTasks.AsReadOnly(); } }
			public bool Claimed { get { return this.claimed; } }
			/// <summary>
			/// Wraps the index onto the available door data. For example, with 3 entries, index 4
			/// gives 4 % 3 = 1, the second entry. The list must hold at least one entry, because
			/// the modulo divides by its count.
			/// </summary>
			public MapDoor GenerateDoor(int index)
			{
				// The same MapDoorData can back several doors. Each door still gets a distinct
				// element ID, because the MapDoor constructor appends a new GUID.
				var mapDoorData = this.availableDoorData[index % this.availableDoorData.Count];
				var mapDoor = new MapDoor(this, mapDoorData);
				this.doors.Add(mapDoor);
				return mapDoor;
			}
			/// <summary>
			/// Returns the surrounding source paired with the first matching pending entry in this
			/// area, or null when the task is not pending here.
			/// </summary>
			public MapTask GetSurroundingTaskSource(MapTaskData task)
			{
				var index = this.pendingAreaTasks.IndexOf(task);
				if (index >= 0)
				{
					return this.pendingAreaTaskSurroundingSource[index];
				}
				return null;
			}
			/// <summary>
			/// Appends to both parallel lists at the same index, then raises the area event.
			/// </summary>
			public void AddPendingAreaTask(MapTaskData taskData, MapTask surroundingTaskSource)
			{
				this.pendingAreaTasks.Add(taskData);
				this.pendingAreaTaskSurroundingSource.Add(surroundingTaskSource);
				this.OnNewPendingAreaTask(this, taskData);
			}
			public void RemovePendingAreaTask(MapTaskData task)
			{
				var index = this.pendingAreaTasks.IndexOf(task);
				if (index >= 0)
				{
					this.pendingAreaTasks.RemoveAt(index);
					this.pendingAreaTaskSurroundingSource.RemoveAt(index);
				}
			}
			/// <summary>
			/// Turns a pending task definition into a MapTask in this area. When map is given, the
			/// pending entry and its source are taken from the map-level lists; otherwise they come
			/// from this area's lists. The task is then registered with the active mission, or the
			/// last mission when none is active.
			/// </summary>
			public MapTask AssignPendingAreaTask(MapTaskData taskData, string referenceID, Map map = null)
			{
				MapTask surroundingSourceTask;
				// The source must be read before the entry is removed, because removal deletes the
				// paired source at the same index.
				if (map != null)
				{
					surroundingSourceTask = map.GetSurroundingTaskSource(taskData);
					map.RemovePendingAreaTask(taskData);
				}
				else
				{
					surroundingSourceTask = GetSurroundingTaskSource(taskData);
					RemovePendingAreaTask(taskData);
				}
				// An entry that was not pending still produces a task; it simply gets a null
				// surrounding source.
				var mapTask = new MapTask(this, taskData, surroundingSourceTask);
				mapTask.ReferenceID = referenceID;
				this.tasks.Add(mapTask);
				(Game.ActiveMission ?? Game.LastMission).EnterTask(mapTask);
				return mapTask;
			}
			public void FailedAssigningPendingAreaTask(MapTaskData taskData)
			{
				RemovePendingAreaTask(taskData);
			}
			/// <summary>
			/// Removes the task from this area and raises OnResolvedAreaTask; the task object
			/// itself is not changed here.
			/// </summary>
			public void ResolveAreaTask(MapTask task)
			{
				this.tasks.Remove(task);
				this.OnResolvedAreaTask(this, task);
			}
			public bool IsOperationBlocked(string operation)
			{
				return operationBlocks.ContainsKey(operation);
			}
			/// <summary>
			/// Each call adds one to the count. For example, two tasks blocking the same operation
			/// give a count of 2. After one UnblockOperation the count is 1 and the operation is
			/// still blocked; after the second, the key is removed.
			/// </summary>
			public void BlockOperation(string operation)
			{
				if (!operationBlocks.ContainsKey(operation))
				{
					operationBlocks[operation] = 0;
				}
				operationBlocks[operation]++;
			}
			/// <summary>
			/// Unblocking an operation that is not blocked does nothing, so the count never goes
			/// below zero.
			/// </summary>
			public void UnblockOperation(string operation)
			{
				if (operationBlocks.ContainsKey(operation))
				{
					operationBlocks[operation]--;
					if (operationBlocks[operation] == 0)
					{
						operationBlocks.Remove(operation);
					}
				}
			}
			/// <summary>
			/// Lazily yields the tasks in this area that match the targeting filters. These are
			/// base tasks and their layer tasks, then each door's blocking tasks and door task.
			/// With no logic, every task passes. Because this is an iterator, the static filters
			/// are set when enumeration begins, not when the method is called.
			/// </summary>
			public IEnumerable<MapTask> GetAllTasksInArea(TargetingLogicData targetingLogicData = null)
			{
				string[] tags = noTags;
				stateFilter.Clear();
				factionFilter.Clear();
				// With logic: a required state narrows the state filter to that one state,
				// otherwise all three states are allowed, and any excluded state is then removed.
				// For example, required Destroyed with excluded Destroyed leaves an empty filter
				// and nothing is yielded. Faction works the same way, without exclusion.
				if (targetingLogicData != null)
				{
					tags = targetingLogicData.tags;
					if (targetingLogicData.HasRequiredTaskState)
					{
						stateFilter.Add(targetingLogicData.RequiredTaskState);
					}
					else
					{
						stateFilter.Add(MapTask.TaskState.Activated);
						stateFilter.Add(MapTask.TaskState.Deactivated);
						stateFilter.Add(MapTask.TaskState.Destroyed);
					}
					if (targetingLogicData.HasExcludedTaskState)
					{
						stateFilter.Remove(targetingLogicData.ExcludedTaskState);
					}
					if (targetingLogicData.HasRequiredTaskFaction)
					{
						factionFilter.Add(targetingLogicData.RequiredTaskFaction);
					}
					else
					{
						factionFilter.Add(SRRWGame.Faction.None);
						factionFilter.Add(SRRWGame.Faction.Rebel);
						factionFilter.Add(SRRWGame.Faction.Imperium);
					}
				}
				else
				{
					stateFilter.Add(MapTask.TaskState.Activated);
					stateFilter.Add(MapTask.TaskState.Deactivated);
					stateFilter.Add(MapTask.TaskState.Destroyed);
					factionFilter.Add(SRRWGame.Faction.None);
					factionFilter.Add(SRRWGame.Faction.Rebel);
					factionFilter.Add(SRRWGame.Faction.Imperium);
				}

				// A base task and its layer task are tested separately, so a layer can match when
				// its host does not, and the reverse.
				foreach (var task in this.tasks)
				{
					if (task.Tags.IsSupersetOf(tags) && stateFilter.Contains(task.State) && factionFilter.Contains(task.Faction))
					{
						yield return task;
					}
					if (task.LayerTask != null && task.LayerTask.Tags.IsSupersetOf(tags) && stateFilter.Contains(task.LayerTask.State) && factionFilter.Contains(task.LayerTask.Faction))
					{
						yield return task.LayerTask;
					}
				}

				foreach (var door in this.doors)
				{
					foreach (var task in door.BlockingTasks)
					{
						if (task.Tags.IsSupersetOf(tags) && stateFilter.Contains(task.State) && factionFilter.Contains(task.Faction))
						{
							yield return task;
						}
					}
					if (door.DoorTask != null && door.DoorTask.Tags.IsSupersetOf(tags) && stateFilter.Contains(door.DoorTask.State) && factionFilter.Contains(door.DoorTask.Faction))
					{
						yield return door.DoorTask;
					}
				}
			}
			/// <summary>
			/// Claims the area once, and only while the player squad stands in it and no active
			/// enemy squad does. It then raises OnAreaClaimed and runs each task's area-claimed
			/// mission logic.
			/// </summary>
			public void CheckClaim()
			{
				// Game.PlayerSquad is read here, so this expects a player squad to be set.
				if (!claimed && Game.PlayerSquad.CurrentArea == this &&
					Game.ActiveEnemySquads.Find(s => s.CurrentArea == this) == null)
				{
					claimed = true;
					OnAreaClaimed(this);
					// The tasks are copied into a list first, so mission logic that adds or
					// resolves tasks does not change the sequence being walked. The copy also ends
					// the use of the shared static filters before any logic runs.
					foreach (var task in new List<MapTask>(GetAllTasksInArea()))
					{
						Game.ActiveMission.ProcessMissionLogic(task.MapTaskData.areaClaimedMissionLogic, task);
					}
				}
			}
		}
		/// <summary>
		/// A generated door in an area. It can hold one door task, plus at most one blocking task
		/// per blocking source task, and it exposes its definition's tags, texts and time cost.
		/// </summary>
		public class MapDoor : GameElement
		{
			private MapDoorData mapDoorData;
			private HashSet<string> tags;
			private MapArea mapArea;
			private MapTask doorTask;
			/// <summary>
			/// Maps each source task to the blocking task it placed here. Keying by source lets
			/// RemoveBlockingTask undo one source's block without touching the others.
			/// </summary>
			private Dictionary<MapTask, MapTask> blockingTasks;
			private string referenceID;
			/// <summary>
			/// This field is saved and loaded, but nothing else in this class reads or writes it.
			/// </summary>
			private MapTaskData pendingDoorTask;

			public event Action<MapTask> OnAssignedDoorTask = (a) => { };
			public event Action<MapTask> OnResolvedDoorTask = (a) => { };
			public event Action<MapTask> OnAssignedBlockingTask = (a) => { };
			public event Action<MapTask> OnRemovedBlockingTask = (a) => { };

			/// <summary>
			/// The GUID suffix keeps element IDs distinct when several doors share a definition.
			/// </summary>
			public MapDoor(MapArea mapArea, MapDoorData mapDoorData) : base(mapArea, $"{mapDoorData.id}_{Guid.NewGuid()}")
			{
				this.mapDoorData = mapDoorData;
				this.mapArea = mapArea;
				this.blockingTasks = new Dictionary<MapTask, MapTask>();
				LoadData();
			}
			public MapDoor(IGameContext context) : base(context) { }
			#region Save
			/// <summary>
			/// Restores the saved fields, then LoadData rebuilds the tag set, which is not saved.
			/// </summary>
			public override void Load(GameElementSave save)
			{
				base.Load(save);

				var mapDoorSave = save as MapSave.MapDoorSave;
				this.mapDoorData = mapDoorSave.LoadMapDoorData();
				this.mapArea = mapDoorSave.LoadMapArea();
				this.doorTask = mapDoorSave.LoadDoorTask();
				this.referenceID = mapDoorSave.LoadReferenceID();
				this.pendingDoorTask = mapDoorSave.LoadPendingDoorTask();
				this.blockingTasks = mapDoorSave.LoadBlockingTasks();

				LoadData();
			}
			/// <summary>
			/// Writes every door field except tags, which come from the definition.
			/// </summary>
			public override void Save(GameElementSave save)
			{
				base.Save(save);

				(save as MapSave.MapDoorSave).SaveMapDoorData(this.mapDoorData);
				(save as MapSave.MapDoorSave).SaveMapArea(this.mapArea);
				(save as MapSave.MapDoorSave).SaveDoorTask(this.doorTask);
				(save as MapSave.MapDoorSave).SaveReferenceID(this.referenceID);
				(save as MapSave.MapDoorSave).SavePendingDoorTask(this.pendingDoorTask);
				(save as MapSave.MapDoorSave).SaveBlockingTasks(this.blockingTasks);
			}
			#endregion
			public MapDoorData MapDoorData { get { return this.mapDoorData; } }
			public HashSet<string> Tags { get { return this.tags; } }
			public string Name { get { return this.Game.GetMapString(this.mapDoorData.name); } }
			public string Description { get { return this.Game.GetMapString(this.mapDoorData.description); } }
			public int TimeCost { get { return this.mapDoorData.timeCost; } }
			public MapArea MapArea { get { return this.mapArea; } }
			public MapTask DoorTask { get { return this.doorTask; } }
			/// <summary>
			/// Yields only the blocking tasks, not their source keys.
			/// </summary>
			public IEnumerable<MapTask> BlockingTasks
			{
				get
				{
					foreach (var task in this.blockingTasks)
					{
						yield return task.Value;
					}
				}
			}
			/// <summary>
			/// Any blocking task takes precedence over the door task. The one returned is whichever
			/// entry the dictionary enumerates first. With no blocks the door task is returned, and
			/// that is null when none is assigned.
			/// </summary>
			public MapTask GetTaskToPerform()
			{
				foreach (var task in this.blockingTasks)
				{
					return task.Value;
				}
				return this.doorTask;
			}
			public string ReferenceID { get { return this.referenceID; } set { this.referenceID = value; } }
			/// <summary>
			/// Replaces any current door task without resolving it, registers the new one with the
			/// active mission, and raises OnAssignedDoorTask.
			/// </summary>
			public void AssignDoorTask(MapTaskData taskData)
			{
				this.doorTask = new MapTask(this, taskData, null);
				Game.ActiveMission.EnterTask(this.doorTask);
				this.OnAssignedDoorTask(this.doorTask);
			}
			/// <summary>
			/// Only the current door task is cleared; passing any other task does nothing.
			/// </summary>
			public void ResolveDoorTask(MapTask task)
			{
				if (this.doorTask == task)
				{
					this.doorTask = null;
					this.OnResolvedDoorTask(task);
				}
			}
			/// <summary>
			/// A second call with the same source replaces the earlier blocking task under that
			/// key. The new task records the source as its blocking source.
			/// </summary>
			public void AssignBlockingTask(MapTask source, MapTaskData taskData)
			{
				var blockingTask = new MapTask(this, taskData, source);
				this.blockingTasks[source] = blockingTask;
				Game.ActiveMission.EnterTask(blockingTask);
				this.OnAssignedBlockingTask(blockingTask);
			}
			/// <summary>
			/// Does nothing when this source has placed no block here.
			/// </summary>
			public void RemoveBlockingTask(MapTask source)
			{
				if (this.blockingTasks.ContainsKey(source))
				{
					var blockingTask = this.blockingTasks[source];
					this.blockingTasks.Remove(source);
					this.OnRemovedBlockingTask(blockingTask);
				}
			}
			private void LoadData()
			{
				this.tags = new HashSet<string>(this.mapDoorData.tags);
			}
		}
		/// <summary>
		/// A task placed on an area, on a door (as its door task or a blocking task), or on top of
		/// another task as a layer. It tracks state, faction, icon, mission triggers and pending
		/// logic, and it can link to another map.
		/// </summary>
		public class MapTask : GameElement, ITargetingLogicSource
		{
			/// <summary>
			/// The type comes from the definition and decides how GetArea finds the task's area.
			/// </summary>
			public enum TaskType { Core, Area, Door, Layer }
			public enum TaskState { Activated, Deactivated, Destroyed }
			private MapTaskData mapTaskData;
			private HashSet<string> tags;
			private HashSet<string> uiTags;
			private TaskState state;
			private string icon;
			private SRRWGame.Faction faction;
			private MapArea mapArea;
			private MapDoor mapDoor;
			private MapTask mapParentTask;
			private MapTask layerTask;
			private MapTask blockingSource;
			private MapTask surroundingSourceTask;
			private string referenceID;
			private GameElementCollection<MissionTrigger> activeTriggers;
			private List<string> pendingTaskLogic;
			private Map mapLink;
			private MapTask mapLinkTask;
			private List<string> mapLinkMissionLogic;
			private List<string> mapLinkMapTasks;
			private string mapLinkEvent;
			/// <summary>
			/// One flag per state. Each flag makes that state's one-shot event fire at most once
			/// per task; the flags are saved, so this holds across loads.
			/// </summary>
			private bool triggeredOnActivatedEvent;
			private bool triggeredOnDeactivatedEvent;
			private bool triggeredOnDestroyedEvent;

			public event Action<MapTask> OnTaskStateChanged = (a) => { };
			public event Action<MapTask, string> OnTaskIconChanged = (a, b) => { };
			public event Action<MapTask> OnAssignedLayerTask = (a) => { };
			public event Action<MapTask> OnResolvedLayerTask = (a) => { };
			public event Action<MissionTrigger, MapTask> OnMissionTriggerAdded = (a, b) => { };
			public event Action<MissionTrigger, MapTask> OnMissionTriggerRemoved = (a, b) => { };

			/// <summary>
			/// Area-placed task. The private constructor runs first, and the area and surrounding
			/// source are stored after it.
			/// </summary>
			public MapTask(MapArea mapArea, MapTaskData mapTaskData, MapTask surroundingSourceTask) : this(mapArea, mapTaskData, mapArea.Map)
			{
				this.mapArea = mapArea;
				this.surroundingSourceTask = surroundingSourceTask;
			}
			/// <summary>
			/// Door-placed task. blockingSource is set only for blocking tasks made by
			/// MapDoor.AssignBlockingTask.
			/// </summary>
			public MapTask(MapDoor mapDoor, MapTaskData mapTaskData, MapTask blockingSource = null) : this(mapDoor, mapTaskData, mapDoor.MapArea.Map)
			{
				this.mapDoor = mapDoor;
				this.blockingSource = blockingSource;
			}
			/// <summary>
			/// Layer task. GetArea is called on the parent to reach its map.
			/// </summary>
			public MapTask(MapTask mapParentTask, MapTaskData mapTaskData) : this(mapParentTask, mapTaskData, mapParentTask.GetArea().Map)
			{
				this.mapParentTask = mapParentTask;
			}
			/// <summary>
			/// Common setup, which runs before the public constructor bodies. At this point
			/// mapArea, mapDoor and mapParentTask are still unset, so initial triggers are added
			/// with the map passed in as an argument rather than with one found through the task.
			/// </summary>
			private MapTask(IGameContext context, MapTaskData mapTaskData, Map map) : base(context, $"{mapTaskData.id}_{Guid.NewGuid()}")
			{
				this.mapTaskData = mapTaskData;
				this.state = mapTaskData.initialState.ToEnum(TaskState.Activated);
				this.faction = mapTaskData.InitialFaction;
				// Picks the starting icon for the starting faction; ChangeFaction keeps this
				// mapping later.
				switch (this.faction)
				{
					case SRRWGame.Faction.None:
						this.icon = mapTaskData.icon;
						break;
					case SRRWGame.Faction.Rebel:
						this.icon = mapTaskData.rebelIcon;
						break;
					case SRRWGame.Faction.Imperium:
						this.icon = mapTaskData.imperiumIcon;
						break;
				}
				this.activeTriggers = new GameElementCollection<MissionTrigger>(null);
				// Each known trigger ID is added through the active mission with this task as its
				// owner. Unknown IDs are skipped.
				foreach (var missionTriggerID in mapTaskData.initialMissionTriggers)
				{
					if (!this.activeTriggers.Has(missionTriggerID) && Game.HasMissionTrigger(missionTriggerID))
						Game.ActiveMission.AddMissionTrigger(missionTriggerID, map, this);
				}
				this.pendingTaskLogic = new List<string>();
				LoadData();
			}
			public MapTask(IGameContext context) : base(context) { }
			#region Save
			/// <summary>
			/// Restores all saved fields, rebuilds the tag sets, and subscribes again to the linked
			/// map's OnInitialized event, since subscriptions are not saved.
			/// </summary>
			public override void Load(GameElementSave save)
			{
				base.Load(save);

				var mapTaskSave = save as MapSave.MapTaskSave;
				this.mapTaskData = mapTaskSave.LoadMapTaskData();
				this.state = mapTaskSave.LoadState();
				this.icon = mapTaskSave.LoadIcon();
				this.faction = mapTaskSave.LoadFaction();
				this.mapArea = mapTaskSave.LoadMapArea();
				this.mapDoor = mapTaskSave.LoadMapDoor();
				this.mapParentTask = mapTaskSave.LoadMapParentTask();
				this.layerTask = mapTaskSave.LoadLayerTask();
				this.blockingSource = mapTaskSave.LoadBlockingSource();
				this.surroundingSourceTask = mapTaskSave.LoadSurroundingSourceTask();
				this.referenceID = mapTaskSave.LoadReferenceID();
				this.activeTriggers = mapTaskSave.LoadActiveTriggers();
				this.pendingTaskLogic = mapTaskSave.LoadPendingTaskLogic();
				this.mapLink = mapTaskSave.LoadMapLink();
				this.mapLinkTask = mapTaskSave.LoadMapLinkTask();
				this.mapLinkMissionLogic = mapTaskSave.LoadMapLinkMissionLogic();
				this.mapLinkMapTasks = mapTaskSave.LoadMapLinkMapTasks();
				this.mapLinkEvent = mapTaskSave.LoadMapLinkEvent();
				this.triggeredOnActivatedEvent = mapTaskSave.LoadTriggeredOnActivatedEvent();
				this.triggeredOnDeactivatedEvent = mapTaskSave.LoadTriggeredOnDeactivatedEvent();
				this.triggeredOnDestroyedEvent = mapTaskSave.LoadTriggeredOnDestroyedEvent();

				LoadData();

				if (this.mapLink != null)
				{
					ConnectToMapLink(mapLink);
				}
			}
			/// <summary>
			/// Writes every task field except the tag sets, which LoadData rebuilds from the
			/// definition.
			/// </summary>
			public override void Save(GameElementSave save)
			{
				base.Save(save);

				(save as MapSave.MapTaskSave).SaveMapTaskData(this.mapTaskData);
				(save as MapSave.MapTaskSave).SaveState(this.state);
				(save as MapSave.MapTaskSave).SaveIcon(this.icon);
				(save as MapSave.MapTaskSave).SaveFaction(this.faction);
				(save as MapSave.MapTaskSave).SaveMapArea(this.mapArea);
				(save as MapSave.MapTaskSave).SaveMapDoor(this.mapDoor);
				(save as MapSave.MapTaskSave).SaveMapParentTask(this.mapParentTask);
				(save as MapSave.MapTaskSave).SaveLayerTask(this.layerTask);
				(save as MapSave.MapTaskSave).SaveBlockingSource(this.blockingSource);
				(save as MapSave.MapTaskSave).SaveSurroundingSourceTask(this.surroundingSourceTask);
				(save as MapSave.MapTaskSave).SaveReferenceID(this.referenceID);
				(save as MapSave.MapTaskSave).SaveActiveTriggers(this.activeTriggers);
				(save as MapSave.MapTaskSave).SavePendingTaskLogic(this.pendingTaskLogic);
				(save as MapSave.MapTaskSave).SaveMapLink(this.mapLink);
				(save as MapSave.MapTaskSave).SaveMapLinkTask(this.mapLinkTask);
				(save as MapSave.MapTaskSave).SaveMapLinkMissionLogic(this.mapLinkMissionLogic);
				(save as MapSave.MapTaskSave).SaveMapLinkMapTasks(this.mapLinkMapTasks);
				(save as MapSave.MapTaskSave).SaveMapLinkEvent(this.mapLinkEvent);
				(save as MapSave.MapTaskSave).SaveTriggeredOnActivatedEvent(this.triggeredOnActivatedEvent);
				(save as MapSave.MapTaskSave).SaveTriggeredOnDeactivatedEvent(this.triggeredOnDeactivatedEvent);
				(save as MapSave.MapTaskSave).SaveTriggeredOnDestroyedEvent(this.triggeredOnDestroyedEvent);
			}
			#endregion
			public MapTaskData MapTaskData { get { return this.mapTaskData; } }
			/// <summary>
			/// Hidden when the definition always hides the task, when the current state is one of
			/// its hidden states, or when it is chatter that the player profile suppresses.
			/// </summary>
			public bool Hidden
			{
				get { return this.mapTaskData.hidden || this.mapTaskData.HiddenStates.Contains(this.state) || (this.mapTaskData.suppressWithChatter && PlayerProfile.GetSuppressMapChatter()); }
			}
			public HashSet<string> Tags { get { return this.tags; } }
			public HashSet<string> UITags { get { return this.uiTags; } }
			public string Label { get { return this.Game.GetMapString(this.mapTaskData.label); } }
			public string ActivatedDescription { get { return this.Game.GetMapString(this.mapTaskData.activatedDescription); } }
			public string DeactivatedDescription { get { return this.Game.GetMapString(this.mapTaskData.deactivatedDescription); } }
			public string DestroyedDescription { get { return this.Game.GetMapString(this.mapTaskData.destroyedDescription); } }
			public TaskState State { get { return this.state; } }
			public string Icon { get { return this.icon; } }
			public SRRWGame.Faction Faction { get { return this.faction; } }
			public MapArea MapArea { get { return this.mapArea; } }
			public MapDoor MapDoor { get { return this.mapDoor; } }
			public MapTask MapParentTask { get { return this.mapParentTask; } }
			public MapTask LayerTask { get { return this.layerTask; } }
			public MapTask BlockingSource { get { return this.blockingSource; } }
			public MapTask SurroundingSourceTask { get { return this.surroundingSourceTask; } }
			public string ReferenceID { get { return this.referenceID; } set { this.referenceID = value; } }
			public GameElementCollection<MissionTrigger>.ReadOnlyCollection ActiveTriggers { get { return this.activeTriggers.ReadOnly; } }
			public IReadOnlyList<string> PendingTaskLogic { get { return this.pendingTaskLogic; } }
			/// <summary>
			/// A link counts only while one is set and the current state is one of the definition's
			/// viable link states.
			/// </summary>
			public bool HasMapLink { get { return this.mapLink != null && this.mapTaskData.ViableMapLinkStates.Contains(this.state); } }
			public Map MapLink { get { return this.mapLink; } }
			public List<string> MapLinkMissionLogic { get { return this.mapLinkMissionLogic; } }
			public List<string> MapLinkMapTasks { get { return this.mapLinkMapTasks; } }
			public string MapLinkEvent { get { return this.mapLinkEvent; } set { this.mapLinkEvent = value; } }
			public MapTask MapLinkTask { get { return this.mapLinkTask; } }
			/// <summary>
			/// Maps the current state to that state's event ID from the definition; an unmatched
			/// value gives an empty string.
			/// </summary>
			public string EventIDForCurrentState
			{
				get
				{
					switch (this.State)
					{
						case MapTask.TaskState.Activated: return this.mapTaskData.activatedEvent;
						case MapTask.TaskState.Deactivated: return this.mapTaskData.deactivatedEvent;
						case MapTask.TaskState.Destroyed: return this.mapTaskData.destroyedEvent;
						default: return string.Empty;
					}
				}
			}
			public string DescriptionForCurrentState
			{
				get
				{
					switch (this.State)
					{
						case MapTask.TaskState.Activated: return this.ActivatedDescription;
						case MapTask.TaskState.Deactivated: return this.DeactivatedDescription;
						case MapTask.TaskState.Destroyed: return this.DestroyedDescription;
						default: return string.Empty;
					}
				}
			}
			public string BlockPanelDescription { get { return this.Game.GetMapString(this.mapTaskData.blockPanelDescription); } }
			/// <summary>
			/// Returns true as soon as any active trigger carries the UI tag.
			/// </summary>
			public bool DoActiveTriggersContainUITag(string tag)
			{
				if (this.activeTriggers == null) return false;
				for (int i = 0, end = this.activeTriggers.Count; i < end; ++i)
				{
					if (this.activeTriggers[i].UITags.Contains(tag))
						return true;
				}
				return false;
			}
			/// <summary>
			/// Returns the first active trigger carrying the tag, or null for an empty tag or no
			/// match.
			/// </summary>
			public MissionTrigger GetMissionTriggerWithUITag(string tag)
			{
				if (this.activeTriggers == null || string.IsNullOrEmpty(tag)) return null;
				for (int i = 0, end = this.activeTriggers.Count; i < end; ++i)
				{
					if (this.activeTriggers[i].UITags.Contains(tag))
						return this.activeTriggers[i];
				}
				return null;
			}
			/// <summary>
			/// Replaces any existing layer task without resolving it, registers the new layer with
			/// the active mission, and raises OnAssignedLayerTask.
			/// </summary>
			public void AssignLayerTask(MapTaskData taskData)
			{
				this.layerTask = new MapTask(this, taskData);
				Game.ActiveMission.EnterTask(this.layerTask);
				this.OnAssignedLayerTask(this.layerTask);
			}
			/// <summary>
			/// Only the current layer task is cleared; passing any other task does nothing.
			/// </summary>
			public void ResolveLayerTask(MapTask task)
			{
				if (this.layerTask == task)
				{
					this.layerTask = null;
					this.OnResolvedLayerTask(task);
				}
			}
			/// <summary>
			/// Changes state and reacts to it. Blocks are added or removed only when the change
			/// flips DoesSatisfyBlockingConditions. For example, with blocking states {Activated},
			/// going from Activated to Destroyed turns true into false, so RemoveBlocks runs. The
			/// mission is then notified, the state's one-shot event is fired, and
			/// OnTaskStateChanged is raised. Setting the same state again does nothing.
			/// </summary>
			public void SetTaskState(TaskState state)
			{
				if (this.state != state)
				{
					// The condition is sampled before and after the assignment; comparing the two
					// detects the flip.
					var meetsBlockingConditions = DoesSatisfyBlockingConditions();
					this.state = state;
					var doesMeetBlockingConditions = DoesSatisfyBlockingConditions();
					if (doesMeetBlockingConditions != meetsBlockingConditions)
					{
						if (doesMeetBlockingConditions)
						{
							AddBlocks();
						}
						else
						{
							RemoveBlocks();
						}
					}
					(Game.ActiveMission ?? Game.LastMission).TaskStateChanged(this);
					// Each state's on-state event goes through TriggerOnStateEvent, which fires it
					// only the first time the task enters that state.
					switch (state)
					{
						case TaskState.Activated: TriggerOnStateEvent(this.mapTaskData.onActivatedEvent, ref this.triggeredOnActivatedEvent); break;
						case TaskState.Deactivated: TriggerOnStateEvent(this.mapTaskData.onDeactivatedEvent, ref this.triggeredOnDeactivatedEvent); break;
						case TaskState.Destroyed: TriggerOnStateEvent(this.mapTaskData.onDestroyedEvent, ref this.triggeredOnDestroyedEvent); break;
					}
					this.OnTaskStateChanged(this);
				}
			}
			/// <summary>
			/// The flag is passed by ref so the matching field on the task is updated.
			/// </summary>
			void TriggerOnStateEvent(string onStateEvent, ref bool triggeredOnStateEvent)
			{
				if (triggeredOnStateEvent)
				{
					return;
				}
				// The flag is set before the event is generated, so a nested change back into the
				// same state during the event does not fire it again.
				triggeredOnStateEvent = true;
				var eventStage = Game.GenerateEvent(onStateEvent, EventStage.EventPriority.MapTask, this, this);
				if (eventStage != null)
				{
					Game.EventDirector.TriggerEvent(eventStage);
				}
			}
			/// <summary>
			/// Sets the icon and raises OnTaskIconChanged, even when the icon is unchanged.
			/// </summary>
			public void ChangeIcon(string icon)
			{
				this.icon = icon;
				this.OnTaskIconChanged(this, icon);
			}
			/// <summary>
			/// Works like SetTaskState for blocks, then swaps the icon to match the new faction.
			/// The definition's cross-faction mission logic runs only for a direct move between
			/// Imperium and Rebel; changes to or from None run no faction logic.
			/// </summary>
			public void ChangeFaction(SRRWGame.Faction faction)
			{
				if (this.faction != faction)
				{
					var previousFaction = this.faction;
					var meetsBlockingConditions = DoesSatisfyBlockingConditions();
					this.faction = faction;
					var doesMeetBlockingConditions = DoesSatisfyBlockingConditions();
					if (doesMeetBlockingConditions != meetsBlockingConditions)
					{
						if (doesMeetBlockingConditions)
						{
							AddBlocks();
						}
						else
						{
							RemoveBlocks();
						}
					}
					switch (faction)
					{
						case SRRWGame.Faction.None: ChangeIcon(this.mapTaskData.icon); break;
						case SRRWGame.Faction.Rebel: ChangeIcon(this.mapTaskData.rebelIcon); break;
						case SRRWGame.Faction.Imperium: ChangeIcon(this.mapTaskData.imperiumIcon); break;
					}
					// previousFaction is captured before the assignment so the direction of the
					// change can be told.
					if (previousFaction == SRRWGame.Faction.Imperium && faction == SRRWGame.Faction.Rebel)
					{
						Game.ActiveMission.ProcessMissionLogic(this.mapTaskData.imperiumToRebelMissionLogic, this);
					}
					else if (previousFaction == SRRWGame.Faction.Rebel && faction == SRRWGame.Faction.Imperium)
					{
						Game.ActiveMission.ProcessMissionLogic(this.mapTaskData.rebelToImperiumMissionLogic, this);
					}
				}
			}
			public void AddMissionTrigger(MissionTrigger missionTrigger)
			{
				this.activeTriggers.Add(missionTrigger);
				this.OnMissionTriggerAdded(missionTrigger, this);
			}
			public void RemoveMissionTrigger(MissionTrigger missionTrigger)
			{
				this.activeTriggers.Remove(missionTrigger);
				this.OnMissionTriggerRemoved(missionTrigger, this);
			}
			/// <summary>
			/// Appends the IDs as they are, including duplicates; a null array does nothing.
			/// </summary>
			public void AddTaskLogic(string[] missionLogicIDs)
			{
				if (missionLogicIDs == null) return;
				this.pendingTaskLogic.AddRange(missionLogicIDs);
			}
			/// <summary>
			/// Removes every occurrence of each listed ID, walking backwards so RemoveAt does not
			/// skip items. For example, pending [a, b, a] with [a] removed leaves [b].
			/// </summary>
			public void RemoveTaskLogic(string[] missionLogicIDs)
			{
				if (missionLogicIDs == null) return;
				var set = new HashSet<string>(missionLogicIDs);
				for (int i = this.pendingTaskLogic.Count - 1; i >= 0; i--)
				{
					if (set.Contains(this.pendingTaskLogic[i]))
					{
						this.pendingTaskLogic.RemoveAt(i);
					}
				}
			}
			/// <summary>
			/// Links this task to another map and records the logic, tasks and event to use there.
			/// A previous link is unhooked first, and its partner task is forgotten. A null map
			/// leaves no link and no subscription.
			/// </summary>
			public void CreateMapLink(Map map, string[] mapLinkMissionLogic = null, string[] questStepMissionLogic = null, string[] questStepMapTasks = null, string questStepEvent = null)
			{
				// Without this, the old map would still call OnMapLinkInitialized on this task.
				if (this.mapLink != null)
				{
					DisconnectFromMapLink(this.mapLink);
					this.mapLinkTask = null;
				}

				this.mapLink = map;
				this.mapLinkMissionLogic = new List<string>();
				if (mapLinkMissionLogic != null)
				{
					this.mapLinkMissionLogic.AddRange(mapLinkMissionLogic);
				}
				if (questStepMissionLogic != null)
				{
					this.mapLinkMissionLogic.AddRange(questStepMissionLogic);
				}
				this.mapLinkMapTasks = new List<string>();
				if (questStepMapTasks != null)
				{
					this.mapLinkMapTasks.AddRange(questStepMapTasks);
				}
				this.mapLinkEvent = questStepEvent;
				// OnInitialized is raised only inside Initialize, which runs once. If the map is
				// already initialized, the handler is therefore called here directly, or the
				// pairing would never happen.
				if (this.mapLink != null)
				{
					ConnectToMapLink(this.mapLink);
					if (this.mapLink.IsInitialized)
					{
						OnMapLinkInitialized(this.mapLink);
					}
				}
			}
			/// <summary>
			/// Finds the area from the definition's task type rather than from the constructor that
			/// was used. Layer tasks ask their parent, which may recurse through several layers. An
			/// unmatched type gives null.
			/// </summary>
			public MapArea GetArea()
			{
				switch (MapTaskData.Type)
				{
					case MapTask.TaskType.Core:
					case MapTask.TaskType.Area:
						return this.MapArea;
					case MapTask.TaskType.Door:
						return this.MapDoor.MapArea;
					case MapTask.TaskType.Layer:
						return this.MapParentTask.GetArea();
				}
				return null;
			}
			/// <summary>
			/// Unhooks this task from its linked map's OnInitialized event.
			/// </summary>
			public void CleanUp()
			{
				if (this.mapLink != null)
				{
					DisconnectFromMapLink(this.mapLink);
				}
			}
			/// <summary>
			/// True when no blocking rules are set. Otherwise the faction must equal the blocking
			/// faction when one is set, and the state must be in the blocking states when they are
			/// set.
			/// </summary>
			public bool DoesSatisfyBlockingConditions()
			{
				if (this.mapTaskData.HasBlockingFaction && this.mapTaskData.BlockingFaction != this.faction)
				{
					return false;
				}
				else if (this.mapTaskData.HasBlockingStates && !this.mapTaskData.BlockingStates.Contains(this.state))
				{
					return false;
				}
				return true;
			}
			/// <summary>
			/// Applies this task's blocks around its area. One part puts a blocking task on each
			/// door that leads into the blocked region from outside it. The other adds one block
			/// count for each listed operation in every area within that operation's proximity.
			/// </summary>
			public void AddBlocks()
			{
				var originArea = GetArea();
				if (!string.IsNullOrEmpty(this.mapTaskData.areaBlockingDoorTask) && Game.HasMapTask(this.mapTaskData.areaBlockingDoorTask))
				{
					var doorTaskData = Game.GetMapTaskData(this.mapTaskData.areaBlockingDoorTask);
					// The area list is put into a hash set so the inside-or-outside test is a set
					// lookup.
					var areas = new HashSet<MapArea>(originArea.Map.FindAreasCallback(originArea,
						this.mapTaskData.areaBlockingMinimumProximity, this.mapTaskData.areaBlockingMaximumProximity));
					foreach (var area in areas)
					{
						// Only consider doors that connect to areas outside the search
						foreach (var door in area.Doors)
						{
							// A door inside the region is paired with its far-side door. If the
							// far side is outside the region, that far-side door gets the blocking
							// task. For example, with region {A, B}, a door from B to C leads to
							// the door from C to B, and that door is blocked because C is outside.
							var otherDoor = originArea.Map.FindOtherDoor(door);
							if (!areas.Contains(otherDoor.MapArea))
							{
								otherDoor.AssignBlockingTask(this, doorTaskData);
							}
						}
					}
				}
				// Block operations.
				foreach (var blockedOperation in mapTaskData.OperationBlocks)
				{
					// Each entry's value is the greatest proximity at which the operation is
					// blocked; the search always starts at proximity 0.
					var operation = blockedOperation.Key;
					var proximity = blockedOperation.Value;
					// Every BlockOperation here is matched by an UnblockOperation in RemoveBlocks
					// over the same search, which keeps the per-area counts balanced.
					foreach (var area in originArea.Map.FindAreasCallback(originArea,
						minimumProximity: 0,
						maximumProximity: proximity))
					{
						area.BlockOperation(operation);
					}
				}
			}
			/// <summary>
			/// Mirrors AddBlocks: it removes this task's blocking tasks from the same
			/// outward-facing doors and lowers the same operation counts by one.
			/// </summary>
			public void RemoveBlocks()
			{
				var originArea = GetArea();
				if (!string.IsNullOrEmpty(this.mapTaskData.areaBlockingDoorTask) && Game.HasMapTask(this.mapTaskData.areaBlockingDoorTask))
				{
					var areas = new HashSet<MapArea>(originArea.Map.FindAreasCallback(originArea,
						this.mapTaskData.areaBlockingMinimumProximity, this.mapTaskData.areaBlockingMaximumProximity));
					foreach (var area in areas)
					{
						// Only consider doors that connect to areas outside the search
						foreach (var door in area.Doors)
						{
							var otherDoor = originArea.Map.FindOtherDoor(door);
							if (!areas.Contains(otherDoor.MapArea))
							{
								otherDoor.RemoveBlockingTask(this);
							}
						}
					}
				}
				// Unblock operations.
				foreach (var blockedOperation in mapTaskData.OperationBlocks)
				{
					var operation = blockedOperation.Key;
					var proximity = blockedOperation.Value;
					foreach (var area in originArea.Map.FindAreasCallback(originArea,
						minimumProximity: 0,
						maximumProximity: proximity))
					{
						area.UnblockOperation(operation);
					}
				}
			}
			/// <summary>
			/// Rebuilds the tag sets from the definition; both construction and Load call it.
			/// </summary>
			private void LoadData()
			{
				this.tags = new HashSet<string>(this.mapTaskData.tags);
				this.uiTags = new HashSet<string>(this.mapTaskData.uiTags);
			}
			/// <summary>
			/// Subscribes to the linked map's OnInitialized so the two tasks can be paired once
			/// that map has started up.
			/// </summary>
			private void ConnectToMapLink(Map mapLink)
			{
				mapLink.OnInitialized += OnMapLinkInitialized;
			}
			private void DisconnectFromMapLink(Map mapLink)
			{
				mapLink.OnInitialized -= OnMapLinkInitialized;
			}
			/// <summary>
			/// Pairs this task with a task on the linked map. The linked map's return task is set
			/// to this task. The partner is this map's own return task when it has one, otherwise
			/// the linked map's starting task. The partner then points back here. For example, task
			/// T on map M links to map D: when D initializes, D's return task becomes T, and if M
			/// has no return task, T's partner is D's starting task, which links back to M and T.
			/// </summary>
			private void OnMapLinkInitialized(Map mapLink)
			{
				mapLink.ReturnMapLinkTask = this;
				var area = GetArea();
				var thisMap = area.Map;
				// When neither map provides a task, the partner stays null and no back-link is
				// made.
				this.mapLinkTask = thisMap.ReturnMapLinkTask ?? mapLink.StartingTask;
				if (this.mapLinkTask != null)
				{
					// These private fields belong to another instance of the same class, which C#
					// allows.
					this.mapLinkTask.mapLink = thisMap;
					this.mapLinkTask.mapLinkTask = this;
				}
			}
		}
	}
}
