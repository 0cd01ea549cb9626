/*
 * Runs one mission: it builds the mission's map, adversary, rewards, objectives and triggers from
 * mission data and the planet. It then reacts to game, squad, combat and event-director callbacks
 * by completing triggers and executing mission logic records. Records run one at a time:
 * ProcessMissionLogic sets currentMissionLogic and queues anything that arrives meanwhile in
 * pendingMissionLogic, and FinishCurrentMissionLogic starts the next once no event, cinematic or
 * wait is active. A completed trigger leaves activeTriggers unless it persists, then runs its
 * logic, event, follow-up triggers and quest-step completion. The nested MissionClock advances
 * time hour by hour, moves enemy squads and replays queued transient events. ConnectToGame hooks
 * the handlers and DisconnectFromGame removes them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Adversary;
using Peltetix.SRRW.Engine.Camaraderie;
using static Peltetix.SRRW.Engine.Map;
using UnityEngine;

namespace Peltetix.SRRW.Engine
{
	public class Mission : GameElement
	{
		/// <summary>
		/// The base ID is the mission data id, an underscore and a fresh GUID, so two missions
		/// built from the same data get distinct IDs. missionData is read before the body runs, so
		/// it must not be null.
		/// </summary>
		public Mission(IGameContext context, Peltetix.SRRW.Data.MissionData missionData, Planet planet, int initialHours, List<MissionTrigger.CarryoverData> carryoverMissionTriggers, List<Quest> quests) : base(context, missionData.id + "_" + Guid.NewGuid())
		{
			this.missionData = missionData;
			this.planet = planet;
			// The caller's list is copied, so later edits to it do not change this mission's
			// carryover triggers; the List constructor throws on a null argument, so callers must
			// pass a list, even an empty one.
			this.carryoverMissionTriggers = new List<MissionTrigger.CarryoverData>(carryoverMissionTriggers);
			this.quests = new GameElementCollection<Quest>();
			this.quests.Add(quests);
			// The clock is created before the map and hooks itself into the game's combat, mission
			// and event callbacks in its constructor.
			this.missionClock = new Mission.MissionClock(this, initialHours);
			// Map choice: the planet's assigned map for this mission data is used when there is a
			// planet and it returns one; otherwise the fallback below picks a random entry of
			// viableMapAssemblies.
			if (planet != null)
			{
				MapAssemblyData mapForMission = planet.GetMapForMission(missionData);
				if (mapForMission != null)
				{
					this.map = base.Game.GetOrGenerateMap(mapForMission.id, null, null);
				}
			}
			if (this.map == null)
			{
				this.map = base.Game.GetOrGenerateMap(missionData.viableMapAssemblies.RandomElement<string>(), null, null);
			}
			this.secondaryObjectives = new GameElementCollection<MissionObjective>();
			this.activeTriggers = new GameElementCollection<MissionTrigger>();
			this.playerResourceChanges = new ResourceCollection();
			this.pendingMissionLogic = new GameElementCollection<MissionLogic>();
			// The adversary, tier modifier and rewards come from the planet only when the planet
			// lists this mission data. Otherwise a random adversary is drawn from the hierarchy's
			// candidate ranks, the resource reward is an empty collection, equipmentReward stays
			// null and adversaryTierModifier stays 0.
			if (planet != null && planet.Missions.Contains(missionData))
			{
				this.adversaryTierModifier = planet.PlanetData.adversaryTierModifier;
				// The as-cast yields null when the planet's adversary is not this engine's
				// Adversary type, which leaves the mission with no adversary.
				this.missionAdversary = planet.GetAdversaryForMission(missionData) as Peltetix.SRRW.Engine.Adversary.Adversary;
				this.equipmentReward = planet.GetEquipmentRewardForMission(missionData);
				this.resourceReward = planet.GetResourceRewardForMission(missionData);
			}
			else
			{
				this.missionAdversary = (base.Game.AdversaryHierarchy as Peltetix.SRRW.Engine.Adversary.AdversaryHierarchy).GetRandomAdversary(missionData.adversaryRankCandidates, null, 0, null);
				this.resourceReward = new ResourceCollection(this, new string[0]);
			}
			// Seeds the loaded event; mission logic can replace it with loadEvent and fires and
			// clears it with triggerLoadedEvent.
			this.loadedEventID = missionData.initialLoadedEvent;
		}

		/// <summary>
		/// Leaves every field at its default; used before Load, which fills the fields from a save.
		/// </summary>
		public Mission(IGameContext context) : base(context)
		{
		}

		/// <summary>
		/// Restores the same fields that Save writes. The save must be a MissionSave; otherwise the
		/// as-cast yields null and the first Load call throws.
		/// </summary>
		public override void Load(SRRWGameSave.GameElementSave save)
		{
			base.Load(save);
			SRRWGameSave.MissionSave missionSave = save as SRRWGameSave.MissionSave;
			this.missionData = missionSave.LoadMissionData();
			this.planet = missionSave.LoadPlanet();
			this.carryoverMissionTriggers = missionSave.LoadCarryoverMissionTriggers();
			this.quests = missionSave.LoadQuests();
			this.map = missionSave.LoadMap();
			// Restoring this flag keeps Initialize from adding objectives and triggers a second
			// time after a load.
			this.initialized = missionSave.LoadInitialized();
			this.secondaryObjectives = missionSave.LoadSecondaryObjectives();
			this.activeTriggers = missionSave.LoadActiveTriggers();
			this.playerResourceChanges = missionSave.LoadPlayerResourceChanges();
			this.missionClock = missionSave.LoadMissionClock();
			this.state = missionSave.LoadState();
			this.completedAllObjectives = missionSave.LoadCompletedAllObjectives();
			this.currentMissionLogic = missionSave.LoadCurrentMissionLogic();
			this.pendingMissionLogic = missionSave.LoadPendingMissionLogic();
			this.missionAdversary = missionSave.LoadMissionAdversary();
			this.adversaryTierModifier = missionSave.LoadAdversaryTierModifier();
			this.equipmentReward = missionSave.LoadEquipmentReward();
			this.resourceReward = missionSave.LoadResourceReward();
			this.loadedEventID = missionSave.LoadLoadedEventID();
		}

		/// <summary>
		/// Writes each field that Load reads; when a field is added, both methods must handle it,
		/// or it returns to its default after loading.
		/// </summary>
		public override void Save(SRRWGameSave.GameElementSave save)
		{
			base.Save(save);
			(save as SRRWGameSave.MissionSave).SaveMissionData(this.missionData);
			(save as SRRWGameSave.MissionSave).SavePlanet(this.planet);
			(save as SRRWGameSave.MissionSave).SaveCarryoverMissionTriggers(this.carryoverMissionTriggers);
			(save as SRRWGameSave.MissionSave).SaveQuests(this.quests);
			(save as SRRWGameSave.MissionSave).SaveMap(this.map);
			(save as SRRWGameSave.MissionSave).SaveInitialized(this.initialized);
			(save as SRRWGameSave.MissionSave).SaveSecondaryObjectives(this.secondaryObjectives);
			(save as SRRWGameSave.MissionSave).SaveActiveTriggers(this.activeTriggers);
			(save as SRRWGameSave.MissionSave).SavePlayerResourceChanges(this.playerResourceChanges);
			(save as SRRWGameSave.MissionSave).SaveMissionClock(this.missionClock);
			(save as SRRWGameSave.MissionSave).SaveState(this.state);
			(save as SRRWGameSave.MissionSave).SaveCompletedAllObjectives(this.completedAllObjectives);
			(save as SRRWGameSave.MissionSave).SaveCurrentMissionLogic(this.currentMissionLogic);
			(save as SRRWGameSave.MissionSave).SavePendingMissionLogic(this.pendingMissionLogic);
			(save as SRRWGameSave.MissionSave).SaveMissionAdversary(this.missionAdversary);
			(save as SRRWGameSave.MissionSave).SaveAdversaryTierModifier(this.adversaryTierModifier);
			(save as SRRWGameSave.MissionSave).SaveEquipmentReward(this.equipmentReward);
			(save as SRRWGameSave.MissionSave).SaveResourceReward(this.resourceReward);
			(save as SRRWGameSave.MissionSave).SaveLoadedEventID(this.loadedEventID);
		}

		public Peltetix.SRRW.Data.MissionData MissionData
		{
			get
			{
				return this.missionData;
			}
		}

		public Planet Planet
		{
			get
			{
				return this.planet;
			}
		}

		/// <summary>
		/// Read-only view of the quests given at construction or restored from the save.
		/// </summary>
		public GameElementCollection<Quest>.ReadOnlyCollection ActiveQuests
		{
			get
			{
				return this.quests.ReadOnly;
			}
		}

		/// <summary>
		/// The display string is looked up through the game on every read of the data's name key;
		/// nothing is cached here.
		/// </summary>
		public string Name
		{
			get
			{
				return base.Game.GetMissionString(this.missionData.name);
			}
		}

		public string Description
		{
			get
			{
				return base.Game.GetMissionString(this.missionData.description);
			}
		}

		public Map Map
		{
			get
			{
				return this.map;
			}
		}

		/// <summary>
		/// Sum of every player resource delta reported through OnPlayerResourcesChanged while this
		/// mission was connected to the game.
		/// </summary>
		public ResourceCollection.ReadOnlyCollection PlayerResourceChanges
		{
			get
			{
				return this.playerResourceChanges.ReadOnly;
			}
		}

		public Mission.MissionClock Clock
		{
			get
			{
				return this.missionClock;
			}
		}

		/// <summary>
		/// The setter is private; state changes only through SucceedMission, FailMission,
		/// SucceedPlanet and SucceedGame.
		/// </summary>
		public Mission.MissionState State
		{
			get
			{
				return this.state;
			}
			private set
			{
				// Setting the same state again is a no-op, so achievements and the end event are
				// not re-run by a repeated assignment.
				if (this.state != value)
				{
					this.state = value;
					// completedAllObjectives is computed only on MissionSuccess: it starts true
					// and drops to false if any secondary objective is not Succeeded. With
					// objectives in states Succeeded, Failed, Succeeded the result is false; with
					// no objectives at all it stays true.
					if (this.state == Mission.MissionState.MissionSuccess)
					{
						this.completedAllObjectives = true;
						int i = 0;
						int count = this.secondaryObjectives.Count;
						while (i < count)
						{
							if (this.secondaryObjectives[i].State != MissionObjective.ObjectiveState.Succeeded)
							{
								this.completedAllObjectives = false;
							}
							i++;
						}
					}
					// Tutorial achievements are recorded for MissionSuccess, PlanetSuccess and
					// GameSuccess, not for Ongoing or MissionFail.
					if (this.state != Mission.MissionState.Ongoing && this.state != Mission.MissionState.MissionFail)
					{
						if (this.MissionData.isTutorial1)
						{
							PlayerProfile.Achievements.RecordFinishTutorial1();
						}
						if (this.MissionData.isTutorial2)
						{
							PlayerProfile.Achievements.RecordFinishTutorial2();
						}
					}
					// Raises the end notification now if the event director is idle; otherwise
					// OnFinishedEventTriggers retries it after the events play out.
					this.TriggerMissionEndEvent();
				}
			}
		}

		public bool CompletedAllObjectives
		{
			get
			{
				return this.completedAllObjectives;
			}
		}

		public bool IsNewMission
		{
			get;
			set;
		}

		public GameElementCollection<MissionObjective>.ReadOnlyCollection SecondaryObjectives
		{
			get
			{
				return this.secondaryObjectives.ReadOnly;
			}
		}

		public GameElementCollection<MissionTrigger>.ReadOnlyCollection ActiveTriggers
		{
			get
			{
				return this.activeTriggers.ReadOnly;
			}
		}

		public Peltetix.SRRW.Engine.Adversary.Adversary MissionAdversary
		{
			get
			{
				return this.missionAdversary;
			}
		}

		public Equipment EquipmentReward
		{
			get
			{
				return this.equipmentReward;
			}
		}

		public ResourceCollection ResourceReward
		{
			get
			{
				return this.resourceReward;
			}
		}

		public bool IsInitialized
		{
			get
			{
				return this.initialized;
			}
		}

		/// <summary>
		/// True while a logic record is running or any are queued; it goes false only after
		/// FinishCurrentMissionLogic has drained the queue.
		/// </summary>
		public bool AwaitingMissionLogic
		{
			get
			{
				return this.pendingMissionLogic.Count > 0 || this.currentMissionLogic != null;
			}
		}

		/// <summary>
		/// Fills the mission once; the initialized flag turns later calls into no-ops. Order:
		/// secondary objectives from mission data, then the planet's, then carryover triggers,
		/// mission-data triggers, the planet's one-off triggers, initial logic, and finally each
		/// quest's current step. Every id list skips ids already present or unknown to the game. A
		/// trigger whose condition already holds completes inside AddMissionTrigger, while the list
		/// is still being built.
		/// </summary>
		public void Initialize()
		{
			if (this.initialized)
			{
				return;
			}
			int i = 0;
			int num = this.missionData.initialSecondaryObjectives.Length;
			while (i < num)
			{
				string text = this.missionData.initialSecondaryObjectives[i];
				// Skips ids already held and ids the game has no data for, so bad or repeated ids
				// in the data are ignored silently.
				if (!this.secondaryObjectives.Has(text) && base.Game.HasMissionObjective(text))
				{
					MissionObjective missionObjective = new MissionObjective(this, base.Game.GetMissionObjectiveData(text));
					this.secondaryObjectives.Add(missionObjective);
				}
				i++;
			}
			if (this.planet != null)
			{
				// The planet's objective objects are added as they are, not copied, so their state
				// is shared with the planet.
				foreach (MissionObjective missionObjective2 in this.planet.SecondaryObjectives)
				{
					if (!this.secondaryObjectives.Has(missionObjective2.ID))
					{
						this.secondaryObjectives.Add(missionObjective2);
					}
				}
			}
			// The null check matters after Load, where this list comes from the save rather than
			// the constructor.
			if (this.carryoverMissionTriggers != null)
			{
				foreach (MissionTrigger.CarryoverData carryoverData in this.carryoverMissionTriggers)
				{
					// Carryover triggers are added first and without an id check, so a
					// mission-data trigger with the same id below is skipped.
					this.AddMissionTrigger(new MissionTrigger(this, this.map, carryoverData));
				}
			}
			int j = 0;
			int num2 = this.missionData.initialTriggers.Length;
			while (j < num2)
			{
				string text2 = this.missionData.initialTriggers[j];
				if (!this.activeTriggers.Has(text2) && base.Game.HasMissionTrigger(text2))
				{
					this.AddMissionTrigger(new MissionTrigger(this, this.map, base.Game.GetMissionTriggerData(text2), null));
				}
				j++;
			}
			// The planet's initial triggers are added only once per planet: the flag is cleared
			// right after, so later missions on that planet skip them.
			if (this.planet != null && this.planet.AddInitialMissionTriggers)
			{
				foreach (string text3 in this.planet.PlanetData.initialMissionTriggers)
				{
					if (!this.activeTriggers.Has(text3) && base.Game.HasMissionTrigger(text3))
					{
						this.AddMissionTrigger(new MissionTrigger(this, this.map, base.Game.GetMissionTriggerData(text3), null));
					}
				}
				this.planet.AddInitialMissionTriggers = false;
			}
			// The initial logic uses the player squad as its source; each record is queued if
			// another is still current.
			this.ProcessMissionLogic(this.missionData.initialMissionLogic, base.Game.PlayerSquad);
			// Each quest's current step adds its mission triggers and map tasks, and adds missions
			// to the game's selected planet rather than to this.planet.
			foreach (Quest quest in this.quests)
			{
				Quest.QuestStep currentStep = quest.GetCurrentStep();
				foreach (string text4 in currentStep.step.missionTriggers)
				{
					if (!this.activeTriggers.Has(text4) && base.Game.HasMissionTrigger(text4))
					{
						this.AddMissionTrigger(new MissionTrigger(this, this.map, base.Game.GetMissionTriggerData(text4), null));
					}
				}
				foreach (string text5 in currentStep.step.mapTasks)
				{
					this.map.AddPendingTask(text5, base.Game.PlayerSquad, null);
				}
				base.Game.CurrentPlanetSet.SelectedPlanet.AddMissions(currentStep.step.addMissionsToPlanet);
			}
			// Set last, so a call that throws part-way leaves the mission uninitialized.
			this.initialized = true;
		}

		/// <summary>
		/// Called when a task is entered. For each active quest whose current step's first map task
		/// id equals this task's id, it may link a randomly chosen dungeon map to the task and
		/// bring the step's living adversary to it. It then adds blocks if their conditions hold,
		/// runs the task's entry logic and queues its surrounding tasks.
		/// </summary>
		public void EnterTask(MapTask task)
		{
			foreach (Quest quest in this.quests)
			{
				if (quest.IsActive())
				{
					Quest.QuestStep currentStep = quest.GetCurrentStep();
					// Only the first map task of the step is compared; later entries in mapTasks
					// never start the quest's dungeon or adversary.
					if (currentStep.step.mapTasks.Length != 0 && currentStep.step.mapTasks[0] == task.MapTaskData.id)
					{
						if (currentStep.step.viableDungeonMapAssemblies.Length != 0)
						{
							string message = currentStep.step.viableDungeonMapAssemblies.RandomElement<string>();
							Map orGenerateMap = base.Game.GetOrGenerateMap(message, new string[0], currentStep.step);
							task.CreateMapLink(orGenerateMap, null, null, null, null);
						}
						if (currentStep.adversary != null && !currentStep.adversary.Killed)
						{
							// An active enemy squad already carrying the step's adversary is moved
							// into the task; otherwise a new squad is generated and spawned there.
							Squad squad = base.Game.ActiveEnemySquads.Find((Squad s) => s.Adversary == currentStep.adversary);
							if (squad != null)
							{
								squad.EnterTask(task);
							}
							else
							{
								AdversaryHierarchyRank rankForAdversary = (base.Game.AdversaryHierarchy as Peltetix.SRRW.Engine.Adversary.AdversaryHierarchy).GetRankForAdversary(currentStep.adversary);
								// The spawn tier is the rank's initial tier plus the mission's
								// running modifier: initial tier 2 with modifier 1 gives a tier-3
								// squad.
								squad = base.Game.GenerateAdversarySquad(currentStep.adversary, rankForAdversary.InitialTier + this.adversaryTierModifier);
								squad.SpawnAtTask(task);
							}
						}
					}
				}
			}
			if (task.DoesSatisfyBlockingConditions())
			{
				task.AddBlocks();
			}
			// Entry logic runs after the quest handling, so a squad spawned above is already on
			// the task when the logic looks for targets.
			this.ProcessMissionLogic(task.MapTaskData.entryMissionLogic, task);
			foreach (string id in task.MapTaskData.surroundingTasks)
			{
				// Surrounding tasks go onto the map of the task's own area, with the entered task
				// passed in both trailing arguments.
				task.GetArea().Map.AddPendingTask(id, task, task);
			}
		}

		/// <summary>
		/// Targeting helper: uses the player squad's current map, or the mission's map when there
		/// is no player squad or it has no map. It looks up that map's metadata by its asset key
		/// and returns the areas whose proximity to origin lies in the given range.
		/// </summary>
		public List<MapArea> FindAreasCallback(MapArea origin, int minimumProximity, int maximumProximity)
		{
			Map map2 = ((base.Game.PlayerSquad != null) ? base.Game.PlayerSquad.CurrentMap : null) ?? this.Map;
			return base.Game.MapMetaData.maps[map2.MapData.mapAsset].FindAreas(origin, minimumProximity, maximumProximity);
		}

		/// <summary>
		/// Runs the logic list matching the task's new state with the task as source; other states
		/// run nothing.
		/// </summary>
		public void TaskStateChanged(MapTask task)
		{
			switch (task.State)
			{
			case MapTask.TaskState.Activated:
				this.ProcessMissionLogic(task.MapTaskData.activatedMissionLogic, task);
				return;
			case MapTask.TaskState.Deactivated:
				this.ProcessMissionLogic(task.MapTaskData.deactivatedMissionLogic, task);
				return;
			case MapTask.TaskState.Destroyed:
				this.ProcessMissionLogic(task.MapTaskData.destroyedMissionLogic, task);
				return;
			default:
				return;
			}
		}

		/// <summary>
		/// Public entry that builds a trigger from an id; unlike the internal paths it does not
		/// check for an active trigger with the same id or for unknown ids.
		/// </summary>
		public void AddMissionTrigger(string missionTriggerID, Map map, MapTask task)
		{
			this.AddMissionTrigger(new MissionTrigger(this, map, base.Game.GetMissionTriggerData(missionTriggerID), task));
		}

		public void RunMissionLogic(MissionLogic missionLogic)
		{
			this.ProcessMissionLogic(missionLogic);
		}

		/// <summary>
		/// Thin public wrappers so outside code can instance a mission or end this one through the
		/// same private paths mission logic uses.
		/// </summary>
		public void TriggerInstanceMission(string missionID)
		{
			this.InstanceMission(missionID);
		}

		public void TriggerMissionSuccess()
		{
			this.SucceedMission();
		}

		public void TriggerMissionFail()
		{
			this.FailMission();
		}

		public void TriggerPlanetSuccess()
		{
			this.SucceedPlanet();
		}

		public void TriggerGameSuccess()
		{
			this.SucceedGame();
		}

		/// <summary>
		/// Subscribes every handler, then replays current game state: an already set player squad,
		/// each active enemy squad and an ongoing combat are fed to their connect handlers, so a
		/// mission attached mid-play gets the same per-squad and per-combat hooks. Calling it twice
		/// subscribes each handler twice.
		/// </summary>
		public void ConnectToGame(SRRWGame game)
		{
			game.OnFinishedWaiting += this.OnGameFinishedWaiting;
			game.EventDirector.OnEventOptionSelected += this.OnEventOptionSelected;
			game.EventDirector.OnFinishedEventTriggers += this.OnFinishedEventTriggers;
			// A finished cinematic goes straight to FinishCurrentMissionLogic, since cinematics
			// hold the current logic record in place.
			game.EventDirector.OnCinematicFinished += this.FinishCurrentMissionLogic;
			game.EventDirector.OnMissionLogicTriggered += this.OnMissionLogicTriggeredByEvent;
			game.OnPlayerResourcesChanged += this.OnPlayerResourcesChanged;
			game.OnPlayerSquadConnected += this.OnPlayerSquadConnected;
			game.OnPlayerSquadDisconnected += this.OnPlayerSquadDisconnected;
			if (game.IsPlayerSquadSet())
			{
				this.OnPlayerSquadConnected(game.PlayerSquad);
			}
			game.OnEnemySquadAdded += this.OnEnemySquadAdded;
			game.OnEnemySquadRemoved += this.OnEnemySquadRemoved;
			foreach (Squad squad in game.ActiveEnemySquads)
			{
				this.OnEnemySquadAdded(squad);
			}
			game.OnCombatConnected += this.OnCombatConnected;
			game.OnCombatDisconnected += this.OnCombatDisconnected;
			if (game.IsInCombat())
			{
				this.OnCombatConnected(game.ActiveCombat);
			}
			game.OnCombatDefeat += this.OnCombatDefeat;
			game.OnMissionAbandoned += this.OnMissionAbandoned;
			game.OnPlayerPerformingTask += this.OnPlayerPerformingTask;
		}

		/// <summary>
		/// Mirror of ConnectToGame; it also detaches the current player squad and active combat.
		/// </summary>
		public void DisconnectFromGame(SRRWGame game)
		{
			game.OnFinishedWaiting -= this.OnGameFinishedWaiting;
			game.EventDirector.OnEventOptionSelected -= this.OnEventOptionSelected;
			game.EventDirector.OnFinishedEventTriggers -= this.OnFinishedEventTriggers;
			game.EventDirector.OnCinematicFinished -= this.FinishCurrentMissionLogic;
			game.EventDirector.OnMissionLogicTriggered -= this.OnMissionLogicTriggeredByEvent;
			game.OnPlayerResourcesChanged -= this.OnPlayerResourcesChanged;
			game.OnPlayerSquadConnected -= this.OnPlayerSquadConnected;
			game.OnPlayerSquadDisconnected -= this.OnPlayerSquadDisconnected;
			if (game.IsPlayerSquadSet())
			{
				this.OnPlayerSquadDisconnected(game.PlayerSquad);
			}
			game.OnEnemySquadAdded -= this.OnEnemySquadAdded;
			game.OnEnemySquadRemoved -= this.OnEnemySquadRemoved;
			game.OnCombatConnected -= this.OnCombatConnected;
			game.OnCombatDisconnected -= this.OnCombatDisconnected;
			if (game.IsInCombat())
			{
				this.OnCombatDisconnected(game.ActiveCombat);
			}
			game.OnCombatDefeat -= this.OnCombatDefeat;
			game.OnMissionAbandoned -= this.OnMissionAbandoned;
			game.OnPlayerPerformingTask -= this.OnPlayerPerformingTask;
		}

		/// <summary>
		/// Applies the side effects of a chosen event option. travelThroughDoor reads the stage's
		/// MapTask without a null check, so options with that flag must belong to a stage tied to a
		/// task. The door travel goes to the other door of the pair and happens only when the game
		/// allows it, as a breach. Added tasks go to the player's current map.
		/// </summary>
		private void OnEventOptionSelected(EventStage eventStage, EventOption eventOption)
		{
			if (eventOption.EventOptionData.resolveTask && eventStage.MapTask != null)
			{
				base.Game.ResolveTask(eventStage.MapTask);
			}
			if (eventOption.EventOptionData.travelThroughDoor && eventStage.MapTask.MapTaskData.Type == MapTask.TaskType.Door)
			{
				MapDoor mapDoor = eventStage.MapTask.MapDoor;
				MapDoor mapDoor2 = mapDoor.MapArea.Map.FindOtherDoor(mapDoor);
				MapArea mapArea = mapDoor2.MapArea;
				if (base.Game.CanPlayerTravelThroughDoor(mapDoor, mapArea, mapDoor2))
				{
					base.Game.TravelThroughDoor(mapDoor, mapArea, mapDoor2, Squad.DoorTravelType.Breaching);
				}
			}
			foreach (string id in eventOption.EventOptionData.addTasksToMap)
			{
				base.Game.PlayerSquad.CurrentMap.AddPendingTask(id, base.Game.PlayerSquad, null);
			}
		}

		/// <summary>
		/// End of an event batch: first release the current logic record, then retry the end
		/// notification deferred by TriggerMissionEndEvent.
		/// </summary>
		private void OnFinishedEventTriggers()
		{
			this.FinishCurrentMissionLogic();
			this.TriggerMissionEndEvent();
		}

		/// <summary>
		/// Raises the event matching the current state, but only when the event director has no
		/// active event, active cinematic or pending events, so the end notice follows the last
		/// event. Ongoing raises nothing.
		/// </summary>
		private void TriggerMissionEndEvent()
		{
			if (base.Game.EventDirector.HasActiveEvent || base.Game.EventDirector.HasActiveCinematic || base.Game.EventDirector.HasPendingEvents)
			{
				return;
			}
			switch (this.state)
			{
			case Mission.MissionState.MissionSuccess:
				this.OnMissionSuccess(this);
				return;
			case Mission.MissionState.MissionFail:
				this.OnMissionFail(this);
				return;
			case Mission.MissionState.PlanetSuccess:
				this.OnPlanetSuccess(this);
				return;
			case Mission.MissionState.GameSuccess:
				this.OnGameSuccess(this);
				return;
			default:
				return;
			}
		}

		private void OnMissionLogicTriggeredByEvent(MissionLogic missionLogic)
		{
			this.ProcessMissionLogic(missionLogic);
		}

		/// <summary>
		/// Accumulates with ResourceCollection's addition operator; the running total is exposed
		/// read-only as PlayerResourceChanges.
		/// </summary>
		private void OnPlayerResourcesChanged(ResourceCollection.ReadOnlyCollection delta, ResourceCollection.ReadOnlyCollection playerResources)
		{
			this.playerResourceChanges += delta;
		}

		/// <summary>
		/// Hooks the squad's door and area callbacks; if the squad is already in an area, that area
		/// is handled as entered right away, so matching VisitArea triggers can complete at connect
		/// time.
		/// </summary>
		private void OnPlayerSquadConnected(Squad playerSquad)
		{
			playerSquad.OnFinishedTravelThroughDoor += this.OnPlayerSquadFinishedTravelThroughDoor;
			playerSquad.OnArriveIntoArea += this.OnPlayerSquadEnterArea;
			playerSquad.OnEnterAreaThroughDoor += this.OnPlayerSquadEnterArea;
			if (playerSquad.CurrentArea != null)
			{
				this.OnPlayerSquadEnterArea(playerSquad, playerSquad.CurrentArea);
			}
		}

		private void OnPlayerSquadDisconnected(Squad playerSquad)
		{
			playerSquad.OnFinishedTravelThroughDoor -= this.OnPlayerSquadFinishedTravelThroughDoor;
			playerSquad.OnArriveIntoArea -= this.OnPlayerSquadEnterArea;
			playerSquad.OnEnterAreaThroughDoor -= this.OnPlayerSquadEnterArea;
		}

		private void OnPlayerSquadFinishedTravelThroughDoor(Squad playerSquad, MapDoor door, MapArea area, MapDoor destinationDoor)
		{
			foreach (string text in door.MapDoorData.missionLogic)
			{
				if (base.Game.HasMissionLogic(text))
				{
					MissionLogic missionLogic = base.Game.GenerateMissionLogic(text, playerSquad, null, null, false, EventStage.EventPriority.MissionTrigger);
					this.ProcessMissionLogic(missionLogic);
				}
			}
		}

		/// <summary>
		/// Plain arrival in an area completes every VisitArea trigger whose area id matches.
		/// </summary>
		private void OnPlayerSquadEnterArea(Squad playerSquad, MapArea area)
		{
			this.ProcessFulfilledTriggers(MissionTrigger.TriggerType.VisitArea, (MissionTrigger t) => t.AreaID == area.ID, null);
		}

		/// <summary>
		/// Entry through a door first runs the area-blocking entry logic of each blocking task on
		/// the door whose blocking source still meets its conditions, then completes matching
		/// VisitArea triggers.
		/// </summary>
		private void OnPlayerSquadEnterArea(Squad playerSquad, MapDoor door, MapArea area, MapDoor destinationDoor, Squad.DoorTravelType doorTravelType)
		{
			foreach (MapTask mapTask in door.BlockingTasks)
			{
				if (mapTask.BlockingSource.DoesSatisfyBlockingConditions())
				{
					this.ProcessMissionLogic(mapTask.BlockingSource.MapTaskData.areaBlockingEntryMissionLogic, mapTask);
				}
			}
			this.ProcessFulfilledTriggers(MissionTrigger.TriggerType.VisitArea, (MissionTrigger t) => t.AreaID == area.ID, null);
		}

		private void OnEnemySquadAdded(Squad squad)
		{
			squad.OnCompletedMapBehaviour += this.OnEnemySquadCompletedMapBehaviour;
		}

		private void OnEnemySquadRemoved(Squad squad)
		{
			squad.OnCompletedMapBehaviour -= this.OnEnemySquadCompletedMapBehaviour;
		}

		/// <summary>
		/// A null behaviour is tolerated in the chatter check, but the mission-logic step reads
		/// behaviour without a check, so callers must pass a behaviour.
		/// </summary>
		private void OnEnemySquadCompletedMapBehaviour(Squad squad, MapSquadBehaviourData behaviour)
		{
			if (squad.Adversary != null && !string.IsNullOrEmpty((behaviour != null) ? behaviour.triggerChatterOnBehaviourComplete : null))
			{
				AdversaryChatter adversaryChatter = base.Game.GenerateChatter(squad.Adversary as Peltetix.SRRW.Engine.Adversary.Adversary, behaviour, behaviour.triggerChatterOnBehaviourComplete);
				if (adversaryChatter != null)
				{
					EventStage eventStage = new EventStage(base.Game.EventDirector, adversaryChatter, EventStage.EventPriority.MissionTrigger);
					base.Game.EventDirector.TriggerEvent(eventStage);
				}
			}
			if (base.Game.HasMissionLogic(behaviour.missionLogicOnBehaviourComplete))
			{
				MissionLogic missionLogic = base.Game.GenerateMissionLogic(behaviour.missionLogicOnBehaviourComplete, squad, null, null, false, EventStage.EventPriority.MissionTrigger);
				this.ProcessMissionLogic(missionLogic);
			}
		}

		private void OnCombatConnected(Combat combat)
		{
			combat.OnTeamKilled += this.OnCombatTeamKilled;
		}

		private void OnCombatDisconnected(Combat combat)
		{
			combat.OnTeamKilled -= this.OnCombatTeamKilled;
		}

		private void OnCombatTeamKilled(Combat.CombatTeam killedTeam)
		{
			// Completes every KillSquad trigger whose squad id equals the killed team's squad id.
			this.ProcessFulfilledTriggers(MissionTrigger.TriggerType.KillSquad, (MissionTrigger t) => t.SquadID == killedTeam.Squad.ID, null);
		}

		/// <summary>
		/// Only squads with this engine's Adversary type are handled. The mission adversary gets
		/// the mission's success badges, any such adversary gets the player-kill badges, and both
		/// are added only when not already held; the adversary is then marked as a player killer.
		/// </summary>
		private void OnCombatDefeat(Combat combat, Squad enemySquad)
		{
			Peltetix.SRRW.Engine.Adversary.Adversary adversary = enemySquad.Adversary as Peltetix.SRRW.Engine.Adversary.Adversary;
			if (adversary != null)
			{
				if (adversary == this.missionAdversary)
				{
					foreach (string badgeID in this.missionData.adversarySuccessBadges)
					{
						if (!adversary.HasBadge(badgeID))
						{
							adversary.AddBadge(badgeID);
						}
					}
				}
				foreach (string badgeID2 in this.missionData.playerKillBadges)
				{
					if (!adversary.HasBadge(badgeID2))
					{
						adversary.AddBadge(badgeID2);
					}
				}
				adversary.SetPlayerKiller();
			}
		}

		/// <summary>
		/// Abandoning during combat only raises OnAbandonCurrentCombat and leaves the mission
		/// running; outside combat it fails the mission.
		/// </summary>
		private void OnMissionAbandoned()
		{
			if (base.Game.IsInCombat())
			{
				this.OnAbandonCurrentCombat();
				return;
			}
			this.FailMission();
		}

		private void OnPlayerPerformingTask(MapTask task)
		{
			this.ProcessMissionLogic(task.PendingTaskLogic, task);
		}

		/// <summary>
		/// The trigger leaves the active list before its completion runs, so logic it triggers can
		/// re-add the same id and the trigger cannot fire itself again through that list.
		/// </summary>
		private void ProcessFulfilledTrigger(MissionTrigger trigger)
		{
			if (!trigger.MissionTriggerData.persist)
			{
				this.RemoveMissionTrigger(trigger);
			}
			this.CompleteTrigger(trigger);
		}

		/// <summary>
		/// Scans backwards because non-persistent matches are removed during the scan, and
		/// completes the matches only after the scan, so triggers added or removed by completion
		/// cannot disturb it. Without a comparison the order is the reverse of activeTriggers:
		/// matches A, B, C complete as C, B, A.
		/// </summary>
		private void ProcessFulfilledTriggers(MissionTrigger.TriggerType type, Func<MissionTrigger, bool> predicate, Comparison<MissionTrigger> comparison = null)
		{
			List<MissionTrigger> list = new List<MissionTrigger>();
			for (int i = this.activeTriggers.Count - 1; i >= 0; i--)
			{
				MissionTrigger missionTrigger = this.activeTriggers[i];
				if (missionTrigger.Type == type && predicate.Invoke(missionTrigger))
				{
					if (!missionTrigger.MissionTriggerData.persist)
					{
						this.RemoveMissionTrigger(missionTrigger);
					}
					list.Add(missionTrigger);
				}
			}
			if (comparison != null)
			{
				list.Sort(comparison);
			}
			foreach (MissionTrigger missionTrigger2 in list)
			{
				this.CompleteTrigger(missionTrigger2);
			}
		}

		/// <summary>
		/// The source for logic and events is the trigger's task, or the player squad when it has
		/// none. Order: trigger logic, trigger event, follow-up triggers bound to the same task, X
		/// increments on other triggers, then quest steps whose objective is this trigger's id.
		/// Each step can complete further triggers, so completion can cascade.
		/// </summary>
		private void CompleteTrigger(MissionTrigger missionTrigger)
		{
			this.ProcessMissionLogic(missionTrigger.MissionTriggerData.triggerLogic, missionTrigger.Task ?? (ITargetingLogicSource)base.Game.PlayerSquad);
			EventStage eventStage = base.Game.GenerateEvent(missionTrigger.MissionTriggerData.triggerEvent, EventStage.EventPriority.MissionTrigger, missionTrigger.Task, missionTrigger.Task ?? (ITargetingLogicSource)base.Game.PlayerSquad, null, null, null, null, null, null, null);
			if (eventStage != null)
			{
				base.Game.EventDirector.TriggerEvent(eventStage);
			}
			foreach (string included_ids in missionTrigger.MissionTriggerData.onTriggerAddMissionTriggers)
			{
				// Follow-up triggers are skipped when their id is already active or unknown, and
				// are added through the game's active mission on this mission's map.
				if (!this.activeTriggers.Has(included_ids) && base.Game.HasMissionTrigger(included_ids))
				{
					base.Game.ActiveMission.AddMissionTrigger(new MissionTrigger(this, this.map, base.Game.GetMissionTriggerData(included_ids), missionTrigger.Task));
				}
			}
			foreach (string text in missionTrigger.MissionTriggerData.onTriggerIncrementXOnMissionTriggers)
			{
				// Adds 1 to X of each listed trigger and leaves Y alone; a Collect trigger at X 2,
				// Y 3 becomes 3 and completes inside ChangeMissionTrigger.
				this.ChangeMissionTrigger(text, MissionLogic.ValueChangeType.Mod, 1, MissionLogic.ValueChangeType.None, 0);
			}
			foreach (Quest quest in this.quests)
			{
				Quest.QuestStep currentStep = quest.GetCurrentStep();
				// Matching a quest step finishes it, then plays its completed event, runs its
				// completed logic and generates its reward groups, in that order.
				if (missionTrigger.MissionTriggerData.id == currentStep.step.objectiveTrigger)
				{
					quest.FinishCurrentStep();
					EventStage eventStage2 = base.Game.GenerateEvent(currentStep.step.completedEvent, EventStage.EventPriority.MissionTrigger, missionTrigger.Task, missionTrigger.Task ?? (ITargetingLogicSource)base.Game.PlayerSquad, null, null, null, null, null, null, null);
					if (eventStage2 != null)
					{
						base.Game.EventDirector.TriggerEvent(eventStage2);
					}
					this.ProcessMissionLogic(currentStep.step.completedMissionLogic, missionTrigger.Task ?? (ITargetingLogicSource)base.Game.PlayerSquad);
					Equipment equipment;
					CamaraderieCard card;
					Unit unit;
					ResourceCollection resourceCollection;
					base.Game.GenerateRewardForPlayer(currentStep.step.completedRewardGenerationGroups, out equipment, out card, out unit, out resourceCollection);
				}
			}
		}

		/// <summary>
		/// Turns logic ids into records with the given source and feeds each to the queueing
		/// overload; a null list does nothing and unknown ids are skipped.
		/// </summary>
		public void ProcessMissionLogic(IEnumerable<string> missionLogic, ITargetingLogicSource source)
		{
			if (missionLogic != null)
			{
				foreach (string text in missionLogic)
				{
					if (base.Game.HasMissionLogic(text))
					{
						MissionLogic missionLogic2 = base.Game.GenerateMissionLogic(text, source, null, null, false, EventStage.EventPriority.MissionTrigger);
						this.ProcessMissionLogic(missionLogic2);
					}
				}
			}
		}

		/// <summary>
		/// Feeds each record in order; each is queued behind whatever record is current at that
		/// moment.
		/// </summary>
		private void ProcessMissionLogic(ReadOnlyCollection<MissionLogic> missionLogic)
		{
			int i = 0;
			int count = missionLogic.Count;
			while (i < count)
			{
				this.ProcessMissionLogic(missionLogic[i]);
				i++;
			}
		}

		/// <summary>
		/// Executes one mission logic record, a data-driven list of effects on tasks, triggers,
		/// squads, adversaries, objectives, the planet, the clock and game settings. Only one
		/// record runs at a time; records requested while one is current, including nested calls
		/// made by this method's own effects, wait in pendingMissionLogic. At the end
		/// FinishCurrentMissionLogic releases the record unless an event, cinematic or wait holds
		/// it.
		/// </summary>
		private void ProcessMissionLogic(MissionLogic missionLogic)
		{
			if (missionLogic == null)
			{
				return;
			}
			// Queued records go to the end of the list, so they run in arrival order after the
			// current one.
			if (this.currentMissionLogic != null)
			{
				this.pendingMissionLogic.Add(missionLogic);
				return;
			}
			// Marked current before any effect runs, so every nested call made by the effects
			// below is queued instead of running inside this one.
			this.currentMissionLogic = missionLogic;
			// The source can be replaced by a task or squad found through the named targeting
			// logic; FindSourceOverride returns the original source when nothing is found.
			if (!string.IsNullOrEmpty(this.currentMissionLogic.MissionLogicData.overrideSourceViaTargetingLogic))
			{
				ITargetingLogicSource source = this.FindSourceOverride(this.currentMissionLogic, this.currentMissionLogic.MissionLogicData.overrideSourceViaTargetingLogic);
				this.currentMissionLogic.OverrideSource(source);
			}
			// The game's player map override wins; otherwise the player squad must exist, since
			// its current map is read.
			Map map = base.Game.PlayerMapOverride ?? base.Game.PlayerSquad.CurrentMap;
			// Holds the data's task id only when that path chooses the target, so spawnTask below
			// can add the task even when it is not on the map yet.
			string text = "";
			List<MapTask> list = new List<MapTask>();
			// Target tasks, in order of precedence: the record's explicit TargetTask, then the
			// task with the data's task id on the map, then tasks found by targeting logic.
			if (missionLogic.TargetTask != null)
			{
				list.Add(missionLogic.TargetTask);
			}
			else if (!string.IsNullOrEmpty(missionLogic.MissionLogicData.taskID) && base.Game.HasMapTask(missionLogic.MissionLogicData.taskID))
			{
				text = missionLogic.MissionLogicData.taskID;
				MapTask mapTask = map.FindTask(text);
				if (mapTask != null)
				{
					list.Add(mapTask);
				}
			}
			else
			{
				bool targetAllTasks = missionLogic.MissionLogicData.targetAllTasks;
				int i = 0;
				int num = missionLogic.MissionLogicData.taskTargetingLogic.Length;
				// Without targetAllTasks, the targeting ids are tried only until one yields tasks:
				// with ids a, b, c where a finds none and b finds two, c is never tried and one of
				// b's two is picked at random below.
				while (i < num && (targetAllTasks || list.Count == 0))
				{
					this.FindTargetTasks(missionLogic, missionLogic.MissionLogicData.taskTargetingLogic[i], ref list);
					i++;
				}
				// When the source is a task, keeps only targets whose surrounding source is that
				// task; the backward loop keeps indexes valid while removing.
				if (missionLogic.MissionLogicData.surroundingTasksOnly && missionLogic.Source is MapTask)
				{
					MapTask mapTask2 = missionLogic.Source as MapTask;
					for (int j = list.Count - 1; j >= 0; j--)
					{
						if (list[j].SurroundingSourceTask != mapTask2)
						{
							list.RemoveAt(j);
						}
					}
				}
				if (!targetAllTasks && list.Count > 0)
				{
					MapTask item = list.RandomElement<MapTask>();
					list.Clear();
					list.Add(item);
				}
			}
			// The first target is the primary one: it binds new triggers, feeds events and hosts
			// map links below. It is null when no task was found.
			MapTask mapTask3 = list.Count > 0 ? list[0] : null;
			int k = 0;
			int num2 = missionLogic.MissionLogicData.killSquadIDs.Length;
			while (k < num2)
			{
				string id = missionLogic.MissionLogicData.killSquadIDs[k];
				if (base.Game.ActiveEnemySquads.Has(id))
				{
					base.Game.RemoveEnemySquad(base.Game.ActiveEnemySquads[id], true);
				}
				k++;
			}
			int l = 0;
			// Removals run before additions, so a record that removes and adds the same trigger id
			// replaces it with a fresh trigger.
			int num3 = missionLogic.MissionLogicData.removeMissionTriggers.Length;
			while (l < num3)
			{
				this.RemoveMissionTrigger(missionLogic.MissionLogicData.removeMissionTriggers[l]);
				l++;
			}
			int m = 0;
			int num4 = missionLogic.MissionLogicData.addMissionTriggers.Length;
			while (m < num4)
			{
				string text2 = missionLogic.MissionLogicData.addMissionTriggers[m];
				if (!this.activeTriggers.Has(text2) && base.Game.HasMissionTrigger(text2))
				{
					// New triggers bind to the player squad's current map, not the override map,
					// and to the primary target task.
					this.AddMissionTrigger(new MissionTrigger(this, base.Game.PlayerSquad.CurrentMap, base.Game.GetMissionTriggerData(text2), mapTask3));
				}
				m++;
			}
			string missionTriggerID = missionLogic.MissionLogicData.missionTriggerID;
			// Adjusts X and Y of the named trigger; an empty or inactive id does nothing.
			this.ChangeMissionTrigger(missionTriggerID, missionLogic.XChangeType, missionLogic.MissionLogicData.missionTriggerValueX, missionLogic.YChangeType, missionLogic.MissionLogicData.missionTriggerValueY);
			string text3 = missionLogic.MissionLogicData.triggerEvent;
			if (base.Game.HasEvent(text3))
			{
				// The record's own event goes out through OnEventTriggered, while the loaded event
				// below goes straight to the event director.
				EventStage eventStage = base.Game.GenerateEvent(text3, missionLogic.EventPriority, mapTask3, missionLogic.Source, null, null, null, null, null, null, null);
				this.OnEventTriggered(eventStage);
			}
			if (!string.IsNullOrEmpty(missionLogic.MissionLogicData.triggerHeroChatter))
			{
				HeroChatter heroChatter = base.Game.GenerateHeroChatter(missionLogic.MissionLogicData.triggerHeroChatter, missionLogic.EventPriority);
				if (heroChatter != null)
				{
					this.OnTriggerHeroChatter(heroChatter);
				}
			}
			// When one record both loads an event and triggers the loaded one, the newly loaded id
			// is the one that plays; it is then cleared so it plays once.
			if (!string.IsNullOrEmpty(missionLogic.MissionLogicData.loadEvent))
			{
				this.loadedEventID = missionLogic.MissionLogicData.loadEvent;
			}
			if (missionLogic.MissionLogicData.triggerLoadedEvent && base.Game.HasEvent(this.loadedEventID))
			{
				base.Game.EventDirector.TriggerEvent(base.Game.GenerateEvent(this.loadedEventID, EventStage.EventPriority.MissionTrigger, mapTask3, missionLogic.Source, null, null, null, null, null, null, null));
				this.loadedEventID = null;
			}
			// Fast travel precedence: a named task, then a named area, then the record's target
			// task or the target squad's area.
			if (!string.IsNullOrEmpty(missionLogic.MissionLogicData.fastTravelToTask))
			{
				MapTask mapTask4 = map.FindTask(missionLogic.MissionLogicData.fastTravelToTask);
				if (mapTask4 != null)
				{
					base.Game.PlayerSquad.FastTravelToTask(mapTask4, missionLogic.MissionLogicData.fastTravelCostsTime);
				}
			}
			else if (!string.IsNullOrEmpty(missionLogic.MissionLogicData.fastTravelToArea))
			{
				if (map.Areas.Has(missionLogic.MissionLogicData.fastTravelToArea))
				{
					MapArea area = map.Areas[missionLogic.MissionLogicData.fastTravelToArea];
					base.Game.PlayerSquad.FastTravelToArea(area, missionLogic.MissionLogicData.fastTravelCostsTime);
				}
			}
			else if (missionLogic.MissionLogicData.fastTravelToMultiOptionTarget)
			{
				if (missionLogic.TargetTask != null)
				{
					base.Game.PlayerSquad.FastTravelToTask(missionLogic.TargetTask, missionLogic.MissionLogicData.fastTravelCostsTime);
				}
				else if (missionLogic.TargetSquad != null && missionLogic.TargetSquad.CurrentArea != null)
				{
					base.Game.PlayerSquad.FastTravelToArea(missionLogic.TargetSquad.CurrentArea, missionLogic.MissionLogicData.fastTravelCostsTime);
				}
			}
			// Only the data task id path sets the task id here, so spawnTask has no effect with an
			// explicit or targeted task.
			if (!string.IsNullOrEmpty(text) && missionLogic.MissionLogicData.spawnTask)
			{
				map.AddPendingTask(text, missionLogic.Source, null);
			}
			// Per target task: resolve, change state, swap task logic, faction and icon. The state
			// comes from a string and is changed only if ToEnum parses it.
			foreach (MapTask mapTask5 in list)
			{
				if (missionLogic.MissionLogicData.resolveTask)
				{
					base.Game.ResolveTask(mapTask5);
				}
				MapTask.TaskState state;
				if (EnumExtensions.ToEnum<MapTask.TaskState>(missionLogic.MissionLogicData.changeTaskState, out state))
				{
					mapTask5.SetTaskState(state);
				}
				mapTask5.RemoveTaskLogic(missionLogic.MissionLogicData.removeTaskLogic);
				mapTask5.AddTaskLogic(missionLogic.MissionLogicData.addTaskLogic);
				if (missionLogic.MissionLogicData.HasChangeTaskFaction)
				{
					mapTask5.ChangeFaction(missionLogic.MissionLogicData.ChangeTaskFaction);
				}
				if (!string.IsNullOrEmpty(missionLogic.MissionLogicData.transitionToTaskIcon))
				{
					mapTask5.ChangeIcon(missionLogic.MissionLogicData.transitionToTaskIcon);
				}
			}
			// Map links go on the primary target, or on the source when it is a task and nothing
			// was targeted.
			MapTask mapTask6 = mapTask3 ?? (missionLogic.Source as MapTask);
			if (mapTask6 != null)
			{
				if (missionLogic.MissionLogicData.mapAssemblyLink.Length != 0)
				{
					string message = missionLogic.MissionLogicData.mapAssemblyLink.RandomElement<string>();
					Map orGenerateMap = base.Game.GetOrGenerateMap(message, missionLogic.MissionLogicData.initialMapAssemblyLinkMissionLogic, null);
					mapTask6.CreateMapLink(orGenerateMap, null, null, null, null);
				}
				if (missionLogic.MissionLogicData.dungeonMapAssemblyLink)
				{
					string message2 = this.missionData.viableDungeonMapAssemblies.RandomElement<string>();
					Map orGenerateMap2 = base.Game.GetOrGenerateMap(message2, this.missionData.initialDungeonMissionLogic, null);
					mapTask6.CreateMapLink(orGenerateMap2, null, null, null, null);
				}
				if (missionLogic.MissionLogicData.returnMapAssemblyLink)
				{
					Map map2 = mapTask6.GetArea().Map;
					// The return link leads back to the mission's main map; the quest-step return
					// parts come from the current map's quest step data and are null when that map
					// has none.
					mapTask6.CreateMapLink(this.map, missionLogic.MissionLogicData.returnMissionLogic, map2.QuestStepData?.returnMissionLogic, map2.QuestStepData?.returnMapTasks, map2.QuestStepData?.returnEvent);
				}
			}
			this.AddTraitsToSquadUnits(base.Game.PlayerSquad, missionLogic.MissionLogicData.addTraitsToPlayerUnits, missionLogic.MissionLogicData.tagsForSquadUnits, missionLogic.MissionLogicData.announceTraitGain);
			Peltetix.SRRW.Engine.Adversary.AdversaryHierarchy adversaryHierarchy = base.Game.AdversaryHierarchy as Peltetix.SRRW.Engine.Adversary.AdversaryHierarchy;
			// The modifier accumulates across records and is saved: two records with a modifier of
			// 1 raise every later spawn tier by 2.
			this.adversaryTierModifier += missionLogic.MissionLogicData.modAdversaryTier;
			// Reveals every unrevealed, on-screen adversary whose squad is on the player's current
			// map, or on the mission map when the player squad has no map. Each gets a Reveal
			// delta; the one with the highest HierarchyValue also gets a reveal chatter delta, and
			// on ties the first one found keeps it. The hierarchy event is raised only if at least
			// one was revealed.
			if (missionLogic.MissionLogicData.revealAllMapAdversaries)
			{
				bool flag = false;
				GameElementCollection<AdversaryHierarchyDelta> gameElementCollection = new GameElementCollection<AdversaryHierarchyDelta>();
				Squad squad = null;
				using (IEnumerator<Squad> enumerator = base.Game.ActiveEnemySquads.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						Squad squad2 = enumerator.Current;
						if (squad2.Adversary != null && !squad2.Adversary.Revealed && !squad2.Adversary.Rank.Offscreen && ((base.Game.PlayerSquad.CurrentMap != null && squad2.CurrentMap == base.Game.PlayerSquad.CurrentMap) || (base.Game.PlayerSquad.CurrentMap == null && squad2.CurrentMap == base.Game.ActiveMission.Map)))
						{
							AdversaryHierarchyDelta item = new AdversaryHierarchyDelta(adversaryHierarchy, HierarchyDeltaType.Reveal, HierarchyDeltaContext.Mission, squad2.Adversary as Peltetix.SRRW.Engine.Adversary.Adversary, squad2.Adversary.Rank as AdversaryHierarchyRank, null, null, null, false, null);
							gameElementCollection.Add(item);
							flag = true;
							if (squad == null || squad2.Adversary.Rank.HierarchyValue > squad.Adversary.Rank.HierarchyValue)
							{
								squad = squad2;
							}
						}
					}
				}
				if (squad != null)
				{
					Peltetix.SRRW.Engine.Adversary.Adversary adversary = squad.Adversary as Peltetix.SRRW.Engine.Adversary.Adversary;
					AdversaryHierarchyRank rank = squad.Adversary.Rank as AdversaryHierarchyRank;
					AdversaryChatter adversaryChatter = base.Game.GenerateChatter(adversary, squad.CurrentMapSquadBehaviour, rank.AdversaryRankData.revealChatter);
					if (adversaryChatter != null)
					{
						gameElementCollection.Add(new AdversaryHierarchyDelta(adversaryHierarchy, HierarchyDeltaType.Chatter, HierarchyDeltaContext.Mission, adversary, rank, null, adversaryChatter, null, false, null));
					}
				}
				if (flag)
				{
					this.OnTriggerHierarchyEvent(gameElementCollection);
				}
			}
			// Target squads, in order of precedence: the record's explicit TargetSquad, the data
			// squad id (fetched or generated), the mission adversary's squad, then squads found by
			// targeting logic.
			List<Squad> list2 = new List<Squad>();
			if (missionLogic.TargetSquad != null)
			{
				list2.Add(missionLogic.TargetSquad);
			}
			else if (!string.IsNullOrEmpty(missionLogic.MissionLogicData.squadID) && base.Game.HasEnemySquad(missionLogic.MissionLogicData.squadID))
			{
				list2.Add(base.Game.GetOrGenerateEnemySquad(missionLogic.MissionLogicData.squadID));
			}
			else if (missionLogic.MissionLogicData.missionAdversarySquad)
			{
				if (this.missionAdversary != null)
				{
					foreach (Squad squad3 in base.Game.ActiveEnemySquads)
					{
						if (squad3.Adversary == this.missionAdversary)
						{
							list2.Add(squad3);
							break;
						}
					}
					// If no active squad carries the mission adversary, one is generated at its
					// rank tier plus the modifier; it is placed only if a spawn location is found
					// below.
					if (list2.Count == 0)
					{
						AdversaryHierarchyRank rankForAdversary = adversaryHierarchy.GetRankForAdversary(this.missionAdversary);
						Squad squad4 = base.Game.GenerateAdversarySquad(this.missionAdversary, rankForAdversary.InitialTier + this.adversaryTierModifier);
						if (squad4 != null)
						{
							list2.Add(squad4);
						}
					}
				}
			}
			else
			{
				this.FindTargetSquads(missionLogic, missionLogic.MissionLogicData.squadTargetingLogic, ref list2);
				// Without targetAllSquads, one found squad is picked at random.
				if (list2.Count > 0 && !missionLogic.MissionLogicData.targetAllSquads)
				{
					Squad item2 = list2.RandomElement<Squad>();
					list2.Clear();
					list2.Add(item2);
				}
			}
			// Spawn location precedence: the first area holding the named task, then the named
			// area, then targeting logic. Each step leaves both null when it finds nothing.
			MapTask mapTask7 = null;
			MapArea mapArea = null;
			if (!string.IsNullOrEmpty(missionLogic.MissionLogicData.squadSpawnTaskID))
			{
				foreach (MapArea mapArea2 in map.Areas)
				{
					if (mapArea2.Tasks.Has(missionLogic.MissionLogicData.squadSpawnTaskID))
					{
						mapTask7 = mapArea2.Tasks[missionLogic.MissionLogicData.squadSpawnTaskID];
						break;
					}
				}
			}
			else if (!string.IsNullOrEmpty(missionLogic.MissionLogicData.squadSpawnAreaID))
			{
				if (map.Areas.Has(missionLogic.MissionLogicData.squadSpawnAreaID))
				{
					mapArea = map.Areas[missionLogic.MissionLogicData.squadSpawnAreaID];
				}
			}
			else
			{
				this.FindTargetSquadSpawn(missionLogic, missionLogic.MissionLogicData.squadSpawnTargetingLogic, out mapTask7, out mapArea);
			}
			// Set when chatter was requested for a squad but none was produced, because it was
			// suppressed or generation returned null; follow-up records are generated with this
			// flag.
			bool flag2 = false;
			foreach (Squad squad5 in list2)
			{
				// Without a spawn task or area the squad keeps its current position.
				if (mapTask7 != null)
				{
					squad5.SpawnAtTask(mapTask7);
				}
				else if (mapArea != null)
				{
					squad5.SpawnInArea(mapArea);
				}
				if (!string.IsNullOrEmpty(missionLogic.MissionLogicData.squadChangeMapSquadBehaviour))
				{
					if (base.Game.HasMapSquadBehaviour(missionLogic.MissionLogicData.squadChangeMapSquadBehaviour))
					{
						squad5.CurrentMapSquadBehaviour = base.Game.GetMapSquadBehaviour(missionLogic.MissionLogicData.squadChangeMapSquadBehaviour);
					}
					else
					{
						// An unknown behaviour id is logged and the squad keeps its old behaviour.
						Debug.LogErrorFormat("Failed to change squad {0} behaviour to {1}.", new object[]
						{
							squad5.ID,
							missionLogic.MissionLogicData.squadChangeMapSquadBehaviour
						});
					}
				}
				if (missionLogic.MissionLogicData.moveSquadToBehaviourTask)
				{
					// Only raises the clock's began and finished events around the move; no hours
					// are added and isClockMoving is not touched.
					this.Clock.StartClockForSquadMove();
					squad5.MoveSquadToBehaviourTask();
					this.Clock.StopClockForSquadMove();
				}
				if (missionLogic.MissionLogicData.squadSuppressMapIntro)
				{
					squad5.SuppressMapIntro = true;
				}
				if (missionLogic.MissionLogicData.enableManeuversOnSquad)
				{
					squad5.EnabledManeuvers = true;
				}
				foreach (string squadTrait in missionLogic.MissionLogicData.removeSquadTraits)
				{
					squad5.RemoveSquadTrait(squadTrait);
				}
				foreach (string squadTrait2 in missionLogic.MissionLogicData.addSquadTraits)
				{
					squad5.AddSquadTrait(squadTrait2);
				}
				if (squad5.Adversary != null)
				{
					Peltetix.SRRW.Engine.Adversary.Adversary adversary2 = squad5.Adversary as Peltetix.SRRW.Engine.Adversary.Adversary;
					foreach (string badgeID in missionLogic.MissionLogicData.addBadges)
					{
						if (!adversary2.HasBadge(badgeID))
						{
							adversary2.AddBadge(badgeID);
						}
					}
					bool flag3 = false;
					GameElementCollection<AdversaryHierarchyDelta> gameElementCollection2 = new GameElementCollection<AdversaryHierarchyDelta>();
					// Three hierarchy cases: a reveal delta, with optional chatter, for unrevealed
					// on-screen adversaries; a chatter delta for revealed on-screen ones when
					// chatterOnHierarchy is set; otherwise the chatter is raised directly through
					// OnTriggerChatter, even when it is null.
					if (missionLogic.MissionLogicData.revealOnHierarchy)
					{
						if (!adversary2.Revealed && !adversary2.Rank.Offscreen)
						{
							AdversaryChatter adversaryChatter2 = null;
							if (!string.IsNullOrEmpty(missionLogic.MissionLogicData.triggerChatter))
							{
								adversaryChatter2 = ((!missionLogic.SuppressAdversaryChatter) ? base.Game.GenerateChatter(adversary2, squad5.CurrentMapSquadBehaviour, missionLogic.MissionLogicData.triggerChatter) : null);
								if (adversaryChatter2 == null)
								{
									flag2 = true;
								}
							}
							AdversaryHierarchyDelta item3 = new AdversaryHierarchyDelta(adversaryHierarchy, HierarchyDeltaType.Reveal, HierarchyDeltaContext.Mission, adversary2, adversary2.Rank as AdversaryHierarchyRank, null, adversaryChatter2, null, false, null);
							gameElementCollection2.Add(item3);
							flag3 = true;
						}
					}
					else if (!string.IsNullOrEmpty(missionLogic.MissionLogicData.triggerChatter))
					{
						if (missionLogic.MissionLogicData.chatterOnHierarchy)
						{
							if (adversary2.Revealed && !adversary2.Rank.Offscreen)
							{
								AdversaryChatter adversaryChatter3 = (!missionLogic.SuppressAdversaryChatter) ? base.Game.GenerateChatter(adversary2, squad5.CurrentMapSquadBehaviour, missionLogic.MissionLogicData.triggerChatter) : null;
								if (adversaryChatter3 == null)
								{
									flag2 = true;
								}
								AdversaryHierarchyDelta item4 = new AdversaryHierarchyDelta(adversaryHierarchy, HierarchyDeltaType.Chatter, HierarchyDeltaContext.Mission, adversary2, adversary2.Rank as AdversaryHierarchyRank, null, adversaryChatter3, null, false, null);
								gameElementCollection2.Add(item4);
								flag3 = true;
							}
						}
						else
						{
							AdversaryChatter adversaryChatter4 = (!missionLogic.SuppressAdversaryChatter) ? base.Game.GenerateChatter(adversary2, squad5.CurrentMapSquadBehaviour, missionLogic.MissionLogicData.triggerChatter) : null;
							if (adversaryChatter4 == null)
							{
								flag2 = true;
							}
							this.OnTriggerChatter(squad5, adversaryChatter4);
						}
					}
					if (flag3)
					{
						this.OnTriggerHierarchyEvent(gameElementCollection2);
					}
				}
				// Units of the squad get the traits only when their tags include every listed tag.
				this.AddTraitsToSquadUnits(squad5, missionLogic.MissionLogicData.addTraitsToSquadUnits, missionLogic.MissionLogicData.tagsForSquadUnits, missionLogic.MissionLogicData.announceTraitGain);
				// Kill, withdraw and combat exclude one another in that order. Killing removes the
				// squad with true and raises OnMissionLogicKilledEnemySquad; withdrawing removes
				// it with false and raises nothing.
				if (missionLogic.MissionLogicData.killSquad)
				{
					if (base.Game.ActiveEnemySquads.Has(squad5))
					{
						base.Game.RemoveEnemySquad(squad5, true);
						this.OnMissionLogicKilledEnemySquad(squad5);
					}
				}
				else if (missionLogic.MissionLogicData.withdrawSquad)
				{
					if (base.Game.ActiveEnemySquads.Has(squad5))
					{
						base.Game.RemoveEnemySquad(squad5, false);
					}
				}
				else if (missionLogic.MissionLogicData.triggerCombat && base.Game.ActiveEnemySquads.Has(squad5))
				{
					base.Game.StartCombatAgainst(squad5, null, null);
				}
			}
			if (missionLogic.MissionLogicData.spawnAdversaryFromRanks.Length != 0)
			{
				// New adversaries are subordinate to the hierarchy's top rank, or to the mission
				// adversary's rank when requested, which then needs a mission adversary.
				AdversaryHierarchyRank subordinateRank = base.Game.AdversaryHierarchy.TopRank as AdversaryHierarchyRank;
				if (missionLogic.MissionLogicData.subordinateToMissionAdversary)
				{
					subordinateRank = this.missionAdversary.Rank as AdversaryHierarchyRank;
				}
				// Candidates combine the game's generated adversaries with all mission
				// adversaries.
				List<Peltetix.SRRW.Engine.Adversary.Adversary> list3 = new List<Peltetix.SRRW.Engine.Adversary.Adversary>(base.Game.GetGeneratedAdversaries());
				list3.AddRange(base.Game.GetAllMissionAdversaries());
				Peltetix.SRRW.Engine.Adversary.Adversary adversary3 = null;
				if (missionLogic.MissionLogicData.highestHierarchyValue)
				{
					adversary3 = adversaryHierarchy.GetHighestValuedAdversary(missionLogic.MissionLogicData.spawnAdversaryFromRanks, list3, missionLogic.MissionLogicData.minimumAdversaryHierarchyValue, subordinateRank);
				}
				else
				{
					adversary3 = adversaryHierarchy.GetRandomAdversary(missionLogic.MissionLogicData.spawnAdversaryFromRanks, list3, missionLogic.MissionLogicData.minimumAdversaryHierarchyValue, subordinateRank);
				}
				if (adversary3 != null)
				{
					AdversaryHierarchyRank rankForAdversary2 = adversaryHierarchy.GetRankForAdversary(adversary3);
					Squad squad6 = base.Game.GenerateAdversarySquad(adversary3, rankForAdversary2.InitialTier + this.adversaryTierModifier);
					// The new squad uses the same spawn task or area as the target squads; when
					// neither was found it is generated but not placed.
					if (mapTask7 != null)
					{
						squad6.SpawnAtTask(mapTask7);
					}
					else if (mapArea != null)
					{
						squad6.SpawnInArea(mapArea);
					}
				}
			}
			foreach (string squadTrait3 in missionLogic.MissionLogicData.removePlayerSquadTraits)
			{
				base.Game.PlayerSquad.RemoveSquadTrait(squadTrait3);
			}
			foreach (string squadTrait4 in missionLogic.MissionLogicData.addPlayerSquadTraits)
			{
				base.Game.PlayerSquad.AddSquadTrait(squadTrait4);
			}
			// Objective changes apply only where they make sense: add only when absent, remove
			// only when present, succeed or fail only from InProgress. The lists run in that
			// order, so one id can be added and then succeeded by the same record.
			this.ForEachObjective(missionLogic.MissionLogicData.addSecondaryObjectives, delegate(MissionObjectiveData objectiveData, MissionObjective objective)
			{
				if (objective == null)
				{
					this.secondaryObjectives.Add(new MissionObjective(this, objectiveData));
					this.OnSecondaryObjectiveAdded(this.secondaryObjectives[objectiveData.id]);
				}
			});
			this.ForEachObjective(missionLogic.MissionLogicData.removeSecondaryObjectives, delegate(MissionObjectiveData objectiveData, MissionObjective objective)
			{
				if (objective != null)
				{
					this.secondaryObjectives.Remove(objective);
					this.OnSecondaryObjectiveRemoved(objective);
				}
			});
			this.ForEachObjective(missionLogic.MissionLogicData.succeedSecondaryObjectives, delegate(MissionObjectiveData objectiveData, MissionObjective objective)
			{
				if (objective != null && objective.State == MissionObjective.ObjectiveState.InProgress)
				{
					objective.State = MissionObjective.ObjectiveState.Succeeded;
					this.OnSecondaryObjectiveSucceeded(objective);
				}
			});
			this.ForEachObjective(missionLogic.MissionLogicData.failSecondaryObjectives, delegate(MissionObjectiveData objectiveData, MissionObjective objective)
			{
				if (objective != null && objective.State == MissionObjective.ObjectiveState.InProgress)
				{
					objective.State = MissionObjective.ObjectiveState.Failed;
					this.OnSecondaryObjectiveFailed(objective);
				}
			});
			if (missionLogic.MissionLogicData.clearAllMerchants)
			{
				// Removed back to front so removal does not shift the merchants still to be
				// visited.
				for (int n = base.Game.ActiveMerchants.Count - 1; n >= 0; n--)
				{
					base.Game.RemoveMerchant(base.Game.ActiveMerchants[n]);
				}
			}
			// At most one outcome applies, in this order: instance a mission, game success, planet
			// success, mission success, mission fail.
			if (!string.IsNullOrEmpty(missionLogic.MissionLogicData.instanceMission))
			{
				this.InstanceMission(missionLogic.MissionLogicData.instanceMission);
			}
			else if (missionLogic.MissionLogicData.gameSuccess)
			{
				this.SucceedGame();
			}
			else if (missionLogic.MissionLogicData.planetSuccess)
			{
				this.SucceedPlanet();
			}
			else if (missionLogic.MissionLogicData.missionSuccess)
			{
				this.SucceedMission();
			}
			else if (missionLogic.MissionLogicData.missionFail)
			{
				this.FailMission();
			}
			if (missionLogic.MissionLogicData.allowCamaraderieGame)
			{
				base.Game.AllowCamaraderieGame();
			}
			if (missionLogic.MissionLogicData.allowMissionSuccess)
			{
				base.Game.AllowMissionSuccess();
			}
			// When both flags are set, the unsuppress step runs last and the flag ends up false.
			if (missionLogic.MissionLogicData.suppressHierarchyDeaths)
			{
				base.Game.SuppressHierarchyDeaths = true;
			}
			if (missionLogic.MissionLogicData.unsuppressHierarchyDeaths)
			{
				base.Game.SuppressHierarchyDeaths = false;
			}
			if (missionLogic.MissionLogicData.HasUnlockType)
			{
				base.Game.TriggerUnlocks(missionLogic.MissionLogicData.UnlockType, missionLogic.MissionLogicData.unlockIDs, missionLogic.MissionLogicData.relockIDs, null);
			}
			base.Game.UnlockBaseDialoguesByTag(missionLogic.MissionLogicData.unlockBaseDialoguesByTags);
			// Planet mission changes need a selected planet; removing all missions happens before
			// any are added, so a record can replace the planet's list.
			if (base.Game.CurrentPlanetSet.SelectedPlanet != null)
			{
				if (missionLogic.MissionLogicData.removeAllMissionsFromPlanet)
				{
					base.Game.CurrentPlanetSet.SelectedPlanet.RemoveAllMissions();
				}
				base.Game.CurrentPlanetSet.SelectedPlanet.AddMissions(missionLogic.MissionLogicData.addMissionsToPlanetByID);
				base.Game.CurrentPlanetSet.SelectedPlanet.AddMissionsByDifficulty(missionLogic.MissionLogicData.addMissionsToPlanetByDifficulty);
				base.Game.CurrentPlanetSet.SelectedPlanet.UnrestrictMissionDifficulties(missionLogic.MissionLogicData.unrestrictMissionsByDifficulty);
			}
			// Follow-ups are inserted at the front of the queue in their own order, so they run
			// before older queued records: with pending P and follow-ups A, B the queue becomes A,
			// B, P.
			int num5 = 0;
			int num6 = missionLogic.MissionLogicData.followUpMissionLogic.Length;
			while (num5 < num6)
			{
				string text4 = missionLogic.MissionLogicData.followUpMissionLogic[num5];
				if (base.Game.HasMissionLogic(text4))
				{
					MissionLogic missionLogic2 = base.Game.GenerateMissionLogic(text4, missionLogic.Source, missionLogic.TargetTask, missionLogic.TargetSquad, flag2, missionLogic.EventPriority);
					this.pendingMissionLogic.Insert(num5, missionLogic2);
				}
				num5++;
			}
			if (missionLogic.MissionLogicData.goToNextEra)
			{
				base.Game.GoToNextEra();
			}
			if (missionLogic.MissionLogicData.completeTutorialStep > 0)
			{
				AnalyticsManager.TutorialStep(missionLogic.MissionLogicData.completeTutorialStep);
			}
			if (missionLogic.MissionLogicData.completeTutorial)
			{
				base.Game.CompleteTutorial();
			}
			if (!string.IsNullOrEmpty(missionLogic.MissionLogicData.levelStart))
			{
				AnalyticsManager.LevelStart(missionLogic.MissionLogicData.levelStart);
			}
			if (!string.IsNullOrEmpty(missionLogic.MissionLogicData.levelComplete))
			{
				AnalyticsManager.LevelComplete(missionLogic.MissionLogicData.levelComplete);
			}
			if (!string.IsNullOrEmpty(missionLogic.MissionLogicData.levelFail))
			{
				AnalyticsManager.LevelFail(missionLogic.MissionLogicData.levelFail);
			}
			// If several modes are set, the last one checked wins: Full over MapOnly over Hidden.
			if (missionLogic.MissionLogicData.setSquadLeaderModeHidden)
			{
				base.Game.CurrentSquadLeaderMode = SRRWGame.SquadLeaderMode.Hidden;
			}
			if (missionLogic.MissionLogicData.setSquadLeaderModeMapOnly)
			{
				base.Game.CurrentSquadLeaderMode = SRRWGame.SquadLeaderMode.MapOnly;
			}
			if (missionLogic.MissionLogicData.setSquadLeaderModeFull)
			{
				base.Game.CurrentSquadLeaderMode = SRRWGame.SquadLeaderMode.Full;
			}
			if (!string.IsNullOrEmpty(missionLogic.MissionLogicData.setSquadLeaderAlternativeMapAnimation))
			{
				base.Game.SquadLeaderUnit.AlternativeMapAnimation = missionLogic.MissionLogicData.setSquadLeaderAlternativeMapAnimation;
			}
			if (missionLogic.MissionLogicData.clearSquadLeaderAlternativeMapAnimation)
			{
				base.Game.SquadLeaderUnit.AlternativeMapAnimation = null;
			}
			// Releasing the record may start the next queued one before the clock increment below
			// runs. If an event, cinematic or wait is active, the record stays current until
			// OnFinishedEventTriggers, OnCinematicFinished or OnFinishedWaiting calls
			// FinishCurrentMissionLogic again.
			this.FinishCurrentMissionLogic();
			if (missionLogic.MissionLogicData.incrementMissionClock > 0)
			{
				this.Clock.ProcessIncrementClock(missionLogic.MissionLogicData.incrementMissionClock);
			}
		}

		/// <summary>
		/// Applies Set or Mod to X and Y of an active trigger; None leaves a value unchanged and an
		/// empty or inactive id does nothing. Only Countdown (X at or below 0) and Collect (X at or
		/// above Y) are checked for completion: a countdown at X 1 modded by -1 reaches 0 and
		/// completes. As elsewhere, a non-persistent trigger is removed before its completion runs.
		/// </summary>
		private void ChangeMissionTrigger(string missionTriggerID, MissionLogic.ValueChangeType xChangeType, int xChangeValue, MissionLogic.ValueChangeType yChangeType, int yChangeValue)
		{
			if (!string.IsNullOrEmpty(missionTriggerID) && this.activeTriggers.Has(missionTriggerID))
			{
				MissionTrigger missionTrigger = this.activeTriggers[missionTriggerID];
				switch (xChangeType)
				{
				case MissionLogic.ValueChangeType.Set:
					missionTrigger.SetX(xChangeValue);
					break;
				case MissionLogic.ValueChangeType.Mod:
					missionTrigger.ModX(xChangeValue);
					break;
				}
				switch (yChangeType)
				{
				case MissionLogic.ValueChangeType.Set:
					missionTrigger.SetY(yChangeValue);
					break;
				case MissionLogic.ValueChangeType.Mod:
					missionTrigger.ModY(yChangeValue);
					break;
				}
				bool flag = false;
				switch (missionTrigger.Type)
				{
				case MissionTrigger.TriggerType.Countdown:
					flag = (missionTrigger.X <= 0);
					break;
				case MissionTrigger.TriggerType.Collect:
					flag = (missionTrigger.X >= missionTrigger.Y);
					break;
				}
				if (flag)
				{
					if (!missionTrigger.MissionTriggerData.persist)
					{
						this.RemoveMissionTrigger(missionTrigger);
					}
					this.CompleteTrigger(missionTrigger);
				}
			}
		}

		/// <summary>
		/// Gives each available unit whose tags include all of the listed tags every listed trait
		/// that exists and that the unit can take. The announcement carries the full trait list,
		/// whether or not any unit received a trait; a null or empty trait list does nothing.
		/// </summary>
		private void AddTraitsToSquadUnits(Squad squad, string[] traits, string[] tags, bool announceTraitGain)
		{
			if (traits != null && traits.Length != 0)
			{
				squad.ForEachAvailableUnit(delegate(Unit unit)
				{
					if (unit.Tags.IsSupersetOf(tags))
					{
						foreach (string traitID in traits)
						{
							if (base.Game.HasTrait(traitID))
							{
								Trait trait = base.Game.GetTrait(traitID);
								if (unit.CanApplyTrait(trait))
								{
									unit.AddTrait(trait, UnitTrait.TraitPriority.Normal);
								}
							}
						}
					}
				}, null);
				if (announceTraitGain)
				{
					this.OnSquadGainedTraits(squad, traits);
				}
			}
		}

		/// <summary>
		/// Finds a replacement logic source through targeting logic: for Task targeting a random
		/// matching task in the areas within range of the source's area, for Squad targeting a
		/// random active enemy squad there with the required unit tags and a viable behaviour. An
		/// unknown id, another targeting type or no match returns the original source.
		/// </summary>
		private ITargetingLogicSource FindSourceOverride(MissionLogic missionLogic, string targetingLogicID)
		{
			if (base.Game.HasTargetingLogicData(targetingLogicID))
			{
				TargetingLogicData targetingLogicData = base.Game.GetTargetingLogicData(targetingLogicID);
				MapArea area = missionLogic.Source.GetArea();
				List<MapArea> list = this.FindAreasCallback(area, targetingLogicData.minimumProximity, targetingLogicData.maximumProximity);
				TargetingLogicData.Type targetingType = targetingLogicData.GetTargetingType();
				switch (targetingType)
				{
				case TargetingLogicData.Type.Task:
				{
					List<MapTask> list2 = new List<MapTask>();
					foreach (MapArea mapArea in list)
					{
						list2.AddRange(mapArea.GetAllTasksInArea(targetingLogicData));
					}
					if (list2.Count > 0)
					{
						return list2.RandomElement<MapTask>();
					}
					break;
				}
				case TargetingLogicData.Type.Squad:
				{
					List<Squad> list3 = new List<Squad>();
					foreach (MapArea mapArea2 in list)
					{
						using (IEnumerator<Squad> enumerator2 = base.Game.ActiveEnemySquads.GetEnumerator())
						{
							while (enumerator2.MoveNext())
							{
								Squad squad = enumerator2.Current;
								if (squad.CurrentArea == mapArea2 && squad.HasUnitTags(targetingLogicData.tags) && targetingLogicData.IsViableSquadBehaviour(squad.CurrentMapSquadBehaviour))
								{
									list3.Add(squad);
								}
							}
						}
					}
					if (list3.Count > 0)
					{
						return list3.RandomElement<Squad>();
					}
					break;
				}
				}
			}
			return missionLogic.Source;
		}

		/// <summary>
		/// Appends to the caller's list and never clears it, so several targeting ids accumulate
		/// their tasks. With targetSource and a task as source, only that task is added and no area
		/// search runs.
		/// </summary>
		private void FindTargetTasks(MissionLogic missionLogic, string targetingLogicID, ref List<MapTask> tasks)
		{
			if (base.Game.HasTargetingLogicData(targetingLogicID))
			{
				TargetingLogicData targetingLogicData = base.Game.GetTargetingLogicData(targetingLogicID);
				if (targetingLogicData.targetSource && missionLogic.Source is MapTask)
				{
					tasks.Add(missionLogic.Source as MapTask);
					return;
				}
				MapArea area = missionLogic.Source.GetArea();
				foreach (MapArea mapArea in this.FindAreasCallback(area, targetingLogicData.minimumProximity, targetingLogicData.maximumProximity))
				{
					tasks.AddRange(mapArea.GetAllTasksInArea(targetingLogicData));
				}
			}
		}

		/// <summary>
		/// Appends each active enemy squad in an area within range of the source's area that has
		/// the required unit tags and a viable behaviour.
		/// </summary>
		private void FindTargetSquads(MissionLogic missionLogic, string targetingLogicID, ref List<Squad> squads)
		{
			if (base.Game.HasTargetingLogicData(targetingLogicID))
			{
				TargetingLogicData targetingLogicData = base.Game.GetTargetingLogicData(targetingLogicID);
				MapArea area = missionLogic.Source.GetArea();
				foreach (MapArea mapArea in this.FindAreasCallback(area, targetingLogicData.minimumProximity, targetingLogicData.maximumProximity))
				{
					foreach (Squad squad in base.Game.ActiveEnemySquads)
					{
						if (squad.CurrentArea == mapArea && squad.HasUnitTags(targetingLogicData.tags) && targetingLogicData.IsViableSquadBehaviour(squad.CurrentMapSquadBehaviour))
						{
							squads.Add(squad);
						}
					}
				}
			}
		}

		/// <summary>
		/// Picks at most one spawn point; both outputs stay null when nothing fits. Task targeting
		/// picks a random matching task and Area targeting a random area in range. Squad targeting
		/// first drops the areas holding no matching squad, then prefers a random current task of a
		/// matching squad, falling back to a random remaining area: with areas A, B, C, a matching
		/// squad on task t in B and one without a task in C, the result is task t.
		/// </summary>
		private void FindTargetSquadSpawn(MissionLogic missionLogic, string targetingLogicID, out MapTask task, out MapArea area)
		{
			task = null;
			area = null;
			if (base.Game.HasTargetingLogicData(targetingLogicID))
			{
				TargetingLogicData targetingLogicData = base.Game.GetTargetingLogicData(targetingLogicID);
				MapArea area2 = missionLogic.Source.GetArea();
				List<MapArea> list = this.FindAreasCallback(area2, targetingLogicData.minimumProximity, targetingLogicData.maximumProximity);
				TargetingLogicData.Type targetingType = targetingLogicData.GetTargetingType();
				switch (targetingType)
				{
				case TargetingLogicData.Type.Task:
				{
					List<MapTask> list2 = new List<MapTask>();
					foreach (MapArea mapArea in list)
					{
						list2.AddRange(mapArea.GetAllTasksInArea(targetingLogicData));
					}
					if (list2.Count > 0)
					{
						task = list2.RandomElement<MapTask>();
					}
					break;
				}
				case TargetingLogicData.Type.Area:
					if (list.Count > 0)
					{
						area = list.RandomElement<MapArea>();
					}
					break;
				case TargetingLogicData.Type.Squad:
				{
					List<MapTask> list3 = new List<MapTask>();
					for (int i = list.Count - 1; i >= 0; i--)
					{
						bool flag = false;
						foreach (Squad squad in base.Game.ActiveEnemySquads)
						{
							if (squad.CurrentArea == list[i] && squad.HasUnitTags(targetingLogicData.tags) && targetingLogicData.IsViableSquadBehaviour(squad.CurrentMapSquadBehaviour))
							{
								if (squad.CurrentTask != null)
								{
									list3.Add(squad.CurrentTask);
								}
								flag = true;
							}
						}
						if (!flag)
						{
							list.RemoveAt(i);
						}
					}
					if (list3.Count > 0)
					{
						task = list3.RandomElement<MapTask>();
					}
					else if (list.Count > 0)
					{
						area = list.RandomElement<MapArea>();
					}
					break;
				}
				}
			}
		}

		/// <summary>
		/// Unknown mission ids are ignored.
		/// </summary>
		private void InstanceMission(string missionID)
		{
			if (base.Game.HasMissionData(missionID))
			{
				Peltetix.SRRW.Data.MissionData missionData = base.Game.GetMissionData(missionID);
				base.Game.InstanceMission(missionData);
			}
		}

		/// <summary>
		/// Raises the success event, then maybe one from the success group, and sets the state
		/// last, so the end notice can wait until these events have played. Random.Range with
		/// integers returns 1 to 100, so a chance of 30 fires on rolls 1 to 30, 30 percent of the
		/// time; 100 or more always fires and 0 or less never does.
		/// </summary>
		private void SucceedMission()
		{
			string id = this.missionData.successEvent;
			if (base.Game.HasEvent(id))
			{
				EventStage obj = base.Game.GenerateEvent(id, EventStage.EventPriority.MissionTrigger, null, null, null, null, null, null, null, null, null);
				this.OnEventTriggered(obj);
			}
			if (this.missionData.successEventChance >= UnityEngine.Random.Range(1, 101))
			{
				EventStage eventStage = base.Game.GenerateEventFromGroup(this.missionData.successEventGroup, EventStage.EventPriority.MissionTrigger, new Func<string[], IEnumerable<Peltetix.SRRW.Engine.Adversary.Adversary>>((base.Game.AdversaryHierarchy as Peltetix.SRRW.Engine.Adversary.AdversaryHierarchy).GetAllAdversariesWithRecentMissionBadges));
				if (eventStage != null)
				{
					this.OnEventTriggered(eventStage);
				}
			}
			this.State = Mission.MissionState.MissionSuccess;
		}

		/// <summary>
		/// Raises the fail event and starts the hierarchy's defeat cascade before the state change
		/// raises the end notice.
		/// </summary>
		private void FailMission()
		{
			string id = this.missionData.failEvent;
			if (base.Game.HasEvent(id))
			{
				EventStage obj = base.Game.GenerateEvent(id, EventStage.EventPriority.MissionTrigger, null, null, null, null, null, null, null, null, null);
				this.OnEventTriggered(obj);
			}
			(base.Game.AdversaryHierarchy as Peltetix.SRRW.Engine.Adversary.AdversaryHierarchy).TriggerDefeatCascade();
			this.State = Mission.MissionState.MissionFail;
		}

		/// <summary>
		/// Reads this.planet without a check, so planet success needs a mission created with a
		/// planet; the chance roll works as in SucceedMission.
		/// </summary>
		private void SucceedPlanet()
		{
			if (this.planet.PlanetData.successEventChance >= UnityEngine.Random.Range(1, 101))
			{
				EventStage eventStage = base.Game.GenerateEventFromGroup(this.planet.PlanetData.successEventGroup, EventStage.EventPriority.MissionTrigger, new Func<string[], IEnumerable<Peltetix.SRRW.Engine.Adversary.Adversary>>((base.Game.AdversaryHierarchy as Peltetix.SRRW.Engine.Adversary.AdversaryHierarchy).GetAllAdversariesWithRecentPlanetBadges));
				if (eventStage != null)
				{
					this.OnEventTriggered(eventStage);
				}
			}
			this.State = Mission.MissionState.PlanetSuccess;
		}

		private void SucceedGame()
		{
			this.State = Mission.MissionState.GameSuccess;
		}

		/// <summary>
		/// Calls back with each known objective's data and the mission's existing objective with
		/// that id, or null when it has none; unknown ids are skipped.
		/// </summary>
		private void ForEachObjective(string[] objectives, Action<MissionObjectiveData, MissionObjective> callback)
		{
			int i = 0;
			int num = objectives.Length;
			while (i < num)
			{
				if (base.Game.HasMissionObjective(objectives[i]))
				{
					MissionObjectiveData missionObjectiveData = base.Game.GetMissionObjectiveData(objectives[i]);
					MissionObjective arg = this.secondaryObjectives.Has(missionObjectiveData.id) ? this.secondaryObjectives[missionObjectiveData.id] : null;
					callback(missionObjectiveData, arg);
				}
				i++;
			}
		}

		/// <summary>
		/// Holds the current record while an event, cinematic or game wait is active. Otherwise it
		/// clears the record and starts the oldest queued one, whose own call here continues the
		/// chain, so a queue with nothing blocking drains through nested calls. When the queue is
		/// empty it raises OnFinishedAllMissionLogic.
		/// </summary>
		private void FinishCurrentMissionLogic()
		{
			if (base.Game.EventDirector.HasActiveEvent || base.Game.EventDirector.HasActiveCinematic || base.Game.Waiting)
			{
				return;
			}
			this.currentMissionLogic = null;
			if (this.pendingMissionLogic.Count > 0)
			{
				MissionLogic missionLogic = this.pendingMissionLogic[0];
				this.pendingMissionLogic.Remove(missionLogic);
				this.ProcessMissionLogic(missionLogic);
				return;
			}
			this.OnFinishedAllMissionLogic();
		}

		private void OnGameFinishedWaiting()
		{
			this.FinishCurrentMissionLogic();
		}

		/// <summary>
		/// Registers the trigger with its task, or announces it through OnMissionTriggerAdded when
		/// it has none, then completes it at once if its condition already holds. A TimedEvent with
		/// X 1 and Y 6 stands for 1 × 24 + 6 = 30 hours and completes here once 30 hours have
		/// elapsed.
		/// </summary>
		private void AddMissionTrigger(MissionTrigger missionTrigger)
		{
			this.activeTriggers.Add(missionTrigger);
			if (missionTrigger.Task != null)
			{
				missionTrigger.Task.AddMissionTrigger(missionTrigger);
			}
			else
			{
				this.OnMissionTriggerAdded(missionTrigger);
			}
			bool flag = false;
			switch (missionTrigger.Type)
			{
			case MissionTrigger.TriggerType.VisitArea:
				// Reads CurrentArea whenever a player squad exists, so that squad must be in an
				// area when a VisitArea trigger is added.
				if (base.Game.PlayerSquad != null && base.Game.PlayerSquad.CurrentArea.ID == missionTrigger.AreaID)
				{
					flag = true;
				}
				break;
			case MissionTrigger.TriggerType.TimedEvent:
				if (missionTrigger.X * 24 + missionTrigger.Y <= this.missionClock.HoursElapsed)
				{
					flag = true;
				}
				break;
			case MissionTrigger.TriggerType.TimeElapsed:
				if (missionTrigger.X <= 0 && missionTrigger.Y <= 0)
				{
					flag = true;
				}
				break;
			case MissionTrigger.TriggerType.Countdown:
				if (missionTrigger.X <= 0)
				{
					flag = true;
				}
				break;
			case MissionTrigger.TriggerType.Collect:
				if (missionTrigger.X >= missionTrigger.Y)
				{
					flag = true;
				}
				break;
			}
			if (flag)
			{
				this.ProcessFulfilledTrigger(missionTrigger);
			}
		}

		/// <summary>
		/// Does nothing when no trigger with that id is active.
		/// </summary>
		private void RemoveMissionTrigger(string missionTriggerID)
		{
			if (this.activeTriggers.Has(missionTriggerID))
			{
				MissionTrigger missionTrigger = this.activeTriggers[missionTriggerID];
				this.RemoveMissionTrigger(missionTrigger);
			}
		}

		/// <summary>
		/// Task-bound triggers are removed from their task; the others are announced through
		/// OnMissionTriggerRemoved.
		/// </summary>
		private void RemoveMissionTrigger(MissionTrigger missionTrigger)
		{
			this.activeTriggers.Remove(missionTrigger);
			if (missionTrigger.Task != null)
			{
				missionTrigger.Task.RemoveMissionTrigger(missionTrigger);
				return;
			}
			this.OnMissionTriggerRemoved(missionTrigger);
		}

		/// <summary>
		/// Every event starts with an empty handler, so raising it with no subscribers needs no
		/// null check.
		/// </summary>
		public event Action<EventStage> OnEventTriggered = delegate(EventStage a)
		{
		};

		public event Action<HeroChatter> OnTriggerHeroChatter = delegate(HeroChatter a)
		{
		};

		public event Action<Squad, AdversaryChatter> OnTriggerChatter = delegate(Squad a, AdversaryChatter b)
		{
		};

		public event Action<GameElementCollection<AdversaryHierarchyDelta>> OnTriggerHierarchyEvent = delegate(GameElementCollection<AdversaryHierarchyDelta> a)
		{
		};

		public event Action<MissionTrigger> OnMissionTriggerAdded = delegate(MissionTrigger a)
		{
		};

		public event Action<MissionTrigger> OnMissionTriggerRemoved = delegate(MissionTrigger a)
		{
		};

		public event Action<MissionObjective> OnSecondaryObjectiveAdded = delegate(MissionObjective a)
		{
		};

		public event Action<MissionObjective> OnSecondaryObjectiveRemoved = delegate(MissionObjective a)
		{
		};

		public event Action<MissionObjective> OnSecondaryObjectiveSucceeded = delegate(MissionObjective a)
		{
		};

		public event Action<MissionObjective> OnSecondaryObjectiveFailed = delegate(MissionObjective a)
		{
		};

		public event Action<Squad> OnMissionLogicKilledEnemySquad = delegate(Squad a)
		{
		};

		/// <summary>
		/// The four end events are raised only by TriggerMissionEndEvent, once the event director
		/// is idle.
		/// </summary>
		public event Action<Mission> OnMissionSuccess = delegate(Mission a)
		{
		};

		public event Action<Mission> OnMissionFail = delegate(Mission a)
		{
		};

		public event Action<Mission> OnPlanetSuccess = delegate(Mission a)
		{
		};

		public event Action<Mission> OnGameSuccess = delegate(Mission a)
		{
		};

		public event Action OnAbandonCurrentCombat = delegate()
		{
		};

		/// <summary>
		/// Raised when FinishCurrentMissionLogic finds no record left in the queue.
		/// </summary>
		public event Action OnFinishedAllMissionLogic = delegate()
		{
		};

		public event Action<Squad, string[]> OnSquadGainedTraits = delegate(Squad a, string[] b)
		{
		};

		private Peltetix.SRRW.Data.MissionData missionData;

		private Planet planet;

		private List<MissionTrigger.CarryoverData> carryoverMissionTriggers;

		private GameElementCollection<Quest> quests;

		private Map map;

		/// <summary>
		/// Guards Initialize and is saved, so objectives and triggers are built only once per
		/// mission.
		/// </summary>
		private bool initialized;

		private GameElementCollection<MissionObjective> secondaryObjectives;

		private GameElementCollection<MissionTrigger> activeTriggers;

		private ResourceCollection playerResourceChanges;

		private Mission.MissionClock missionClock;

		private Mission.MissionState state;

		private bool completedAllObjectives;

		/// <summary>
		/// The record now running; while set, every new record is queued instead of run.
		/// </summary>
		private MissionLogic currentMissionLogic;

		/// <summary>
		/// Records waiting to run; new ones join the end and follow-ups join the front.
		/// </summary>
		private GameElementCollection<MissionLogic> pendingMissionLogic;

		private Peltetix.SRRW.Engine.Adversary.Adversary missionAdversary;

		/// <summary>
		/// Added to a rank's initial tier for every adversary squad this mission spawns; mission
		/// logic can change it.
		/// </summary>
		private int adversaryTierModifier;

		private Equipment equipmentReward;

		private ResourceCollection resourceReward;

		/// <summary>
		/// Event held for a later record with triggerLoadedEvent; cleared once played.
		/// </summary>
		private string loadedEventID;

		public enum Difficulty
		{
			None,
			Easy,
			Medium,
			Hard
		}

		/// <summary>
		/// Ongoing is the default, so a new mission starts ongoing.
		/// </summary>
		public enum MissionState
		{
			Ongoing,
			MissionSuccess,
			MissionFail,
			PlanetSuccess,
			GameSuccess
		}

		/// <summary>
		/// Counts mission time in whole hours from initialHours. It keeps a queue of transient
		/// events, option effects and door travel, that fire when the clock reaches their hour.
		/// Each hour it steps enemy squads on the player's map and starts encounters. Hours are
		/// advanced only while no combat or event is active; the rest resumes when combat or the
		/// event batch ends.
		/// </summary>
		public class MissionClock : GameElement
		{
			public const int HOURS_IN_A_DAY = 24;

			public const int MINUTES_IN_AN_HOUR = 60;

			/// <summary>
			/// Splits the starting hours into day and hour: 30 gives day 1, hour 6.
			/// </summary>
			public MissionClock(Mission mission, int initialHours) : base(mission)
			{
				this.mission = mission;
				this.startDay = initialHours / 24;
				this.startHour = initialHours % 24;
				this.initialHours = initialHours;
				this.queue = new List<Mission.MissionClock.TransientEvent>();
				// Hooks the game in the constructor and again in Load, so a clock restored from a
				// save also listens for combat and event ends.
				this.ConnectToGame(this.Game);
			}

			public MissionClock(IGameContext context) : base(context)
			{
			}

			public override void Load(SRRWGameSave.GameElementSave save)
			{
				base.Load(save);
				SRRWGameSave.MissionSave.MissionClockSave missionClockSave = save as SRRWGameSave.MissionSave.MissionClockSave;
				this.mission = missionClockSave.LoadMission();
				this.startDay = missionClockSave.LoadStartDay();
				this.startHour = missionClockSave.LoadStartHour();
				this.initialHours = missionClockSave.LoadInitialHours();
				this.hoursElapsed = missionClockSave.LoadHoursElapsed();
				this.queue = missionClockSave.LoadQueue();
				this.isClockMoving = missionClockSave.LoadIsClockMoving();
				this.ConnectToGame(this.Game);
			}

			public override void Save(SRRWGameSave.GameElementSave save)
			{
				base.Save(save);
				(save as SRRWGameSave.MissionSave.MissionClockSave).SaveMission(this.mission);
				(save as SRRWGameSave.MissionSave.MissionClockSave).SaveStartDay(this.startDay);
				(save as SRRWGameSave.MissionSave.MissionClockSave).SaveStartHour(this.startHour);
				(save as SRRWGameSave.MissionSave.MissionClockSave).SaveInitialHours(this.initialHours);
				(save as SRRWGameSave.MissionSave.MissionClockSave).SaveHoursElapsed(this.hoursElapsed);
				(save as SRRWGameSave.MissionSave.MissionClockSave).SaveQueue(this.queue);
				(save as SRRWGameSave.MissionSave.MissionClockSave).SaveIsClockMoving(this.isClockMoving);
			}

			public int HoursElapsed
			{
				get
				{
					return this.hoursElapsed;
				}
			}

			/// <summary>
			/// Day and hour include the starting offset: initialHours 30 with 20 hours elapsed is
			/// 50 hours, day 2, hour 2.
			/// </summary>
			public int ClockDay
			{
				get
				{
					return (this.initialHours + this.hoursElapsed) / 24;
				}
			}

			public int ClockHour
			{
				get
				{
					return (this.initialHours + this.hoursElapsed) % 24;
				}
			}

			public bool IsClockMoving
			{
				get
				{
					return this.isClockMoving;
				}
			}

			public bool HasPendingEvents
			{
				get
				{
					return this.queue.Count > 0;
				}
			}

			/// <summary>
			/// These raise only the began and finished events; they change no time and do not set
			/// isClockMoving.
			/// </summary>
			public void StartClockForSquadMove()
			{
				this.OnClockBeganMoving();
			}

			public void StopClockForSquadMove()
			{
				this.OnClockFinishedMoving();
			}

			/// <summary>
			/// Queues the option to take effect after its time cost and advances the clock toward
			/// it: with 10 hours elapsed and a cost of 3, the option is processed when the clock
			/// reaches hour 13.
			/// </summary>
			public void ProcessTransientEventOption(EventOption eventOption)
			{
				int num = this.hoursElapsed + eventOption.EventOptionData.timeCost;
				Mission.MissionClock.TransientEvent item = new Mission.MissionClock.TransientEvent
				{
					triggerHour = num,
					eventOption = eventOption,
					type = Mission.MissionClock.TransientEvent.TransientEventType.EventOption
				};
				this.QueueTransientEvent(item);
				this.AddHoursToClock(eventOption.EventOptionData.timeCost);
			}

			/// <summary>
			/// Door travel is queued like an option: it starts during the hour-by-hour advance and
			/// is finished by PostProcessClockChange once its trigger hour is reached.
			/// </summary>
			public void ProcessTravelThroughDoor(MapArea destination, MapDoor door, MapDoor destinationDoor, Squad.DoorTravelType doorTravelType)
			{
				int num = this.hoursElapsed + door.MapDoorData.timeCost;
				Mission.MissionClock.TransientEvent item = new Mission.MissionClock.TransientEvent
				{
					triggerHour = num,
					door = door,
					destination = destination,
					destinationDoor = destinationDoor,
					doorTravelType = doorTravelType,
					type = Mission.MissionClock.TransientEvent.TransientEventType.DoorTravel
				};
				this.QueueTransientEvent(item);
				this.AddHoursToClock(door.MapDoorData.timeCost);
			}

			/// <summary>
			/// Has no effect of its own when reached; it only makes the clock run forward by the
			/// given hours.
			/// </summary>
			public void ProcessIncrementClock(int hours)
			{
				int num = this.hoursElapsed + hours;
				Mission.MissionClock.TransientEvent item = new Mission.MissionClock.TransientEvent
				{
					triggerHour = num,
					type = Mission.MissionClock.TransientEvent.TransientEventType.IncrementTime
				};
				this.QueueTransientEvent(item);
				this.AddHoursToClock(hours);
			}

			/// <summary>
			/// Keeps the queue sorted from the highest trigger hour down: inserting 7 into 10, 5
			/// gives 10, 7, 5. A new event goes after existing ones with the same hour, and
			/// queue[0] is always the furthest one.
			/// </summary>
			private void QueueTransientEvent(Mission.MissionClock.TransientEvent transientEvent)
			{
				bool flag = false;
				int i = 0;
				int count = this.queue.Count;
				while (i < count)
				{
					if (this.queue[i].triggerHour < transientEvent.triggerHour)
					{
						this.queue.Insert(i, transientEvent);
						flag = true;
						break;
					}
					i++;
				}
				if (!flag)
				{
					this.queue.Add(transientEvent);
				}
			}

			/// <summary>
			/// Advances up to the given number of hours, one step at a time; isClockMoving blocks a
			/// nested call, which only queues its event. After each step, combat or an active event
			/// stops the advance; otherwise due events and time triggers are processed. If time
			/// moved and events remain, it runs on to the furthest queued hour. Zero or negative
			/// hours advance nothing.
			/// </summary>
			private void AddHoursToClock(int hours)
			{
				if (this.isClockMoving)
				{
					return;
				}
				this.isClockMoving = true;
				this.OnClockBeganMoving();
				int i = this.hoursElapsed;
				for (int j = 0; j < hours; j++)
				{
					this.AddOneHourToClock();
					// The flag is lowered before the combat check so that a stop leaves the clock
					// free for ResumeClockMovement, and raised again while events and triggers are
					// processed.
					this.isClockMoving = false;
					if (base.Game.IsInCombat() || base.Game.EventDirector.HasActiveEvent)
					{
						this.OnClockFinishedMoving();
						return;
					}
					this.isClockMoving = true;
					this.OnClockBeganMoving();
					this.PostProcessClockChange();
					this.isClockMoving = false;
				}
				// A step can advance less than one hour when a squad's behaviour asks for less, so
				// the final call makes up the gap to the furthest queued trigger hour.
				if (i != this.hoursElapsed && this.queue.Count > 0)
				{
					this.AddHoursToClock(this.queue[0].triggerHour - this.hoursElapsed);
					return;
				}
				this.OnClockFinishedMoving();
			}

			/// <summary>
			/// Continues after combat or an event. With an empty queue it only processes time
			/// triggers; otherwise it processes due events and runs on to the furthest queued hour,
			/// unless the clock is already moving.
			/// </summary>
			private void ResumeClockMovement()
			{
				if (this.queue.Count == 0)
				{
					this.PostProcessClockChange();
					return;
				}
				if (this.isClockMoving)
				{
					return;
				}
				this.isClockMoving = true;
				this.OnClockBeganMoving();
				this.PostProcessClockChange();
				this.isClockMoving = false;
				if (this.queue.Count > 0)
				{
					this.AddHoursToClock(this.queue[0].triggerHour - this.hoursElapsed);
					return;
				}
				this.OnClockFinishedMoving();
			}

			/// <summary>
			/// One step: starts a pending door travel in the hour it was queued, shortens the step
			/// to the smallest duration any enemy squad on the player's map asks for, lets those
			/// squads act, advances time, then starts encounters for squads that newly engaged the
			/// player.
			/// </summary>
			private void AddOneHourToClock()
			{
				int num = 1;
				if (this.queue.Count > 0 && this.queue[0].type == Mission.MissionClock.TransientEvent.TransientEventType.DoorTravel)
				{
					Mission.MissionClock.TransientEvent value = this.queue[0];
					// The struct is a copy, so hasTriggered must be written back into the list, or
					// the travel would start again on the next step.
					if (!value.hasTriggered && this.hoursElapsed == value.triggerHour - value.door.TimeCost)
					{
						value.hasTriggered = true;
						this.queue[0] = value;
						base.Game.PlayerSquad.TravelThroughDoor(value.door, value.destination, value.destinationDoor, value.doorTravelType);
					}
				}
				using (IEnumerator<Squad> enumerator = base.Game.ActiveEnemySquads.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						Squad squad = enumerator.Current;
						if (squad.CurrentMap == base.Game.PlayerSquad.CurrentMap)
						{
							int num2 = squad.CalculateBehaviourForDuration(num, base.Game.PlayerSquad.CurrentArea);
							if (num2 < num)
							{
								num = num2;
							}
						}
					}
				}
				List<Squad> list = new List<Squad>();
				// Iterates over a copy, so squads added to or removed from ActiveEnemySquads while
				// behaviours run do not break the loop.
				using (List<Squad>.Enumerator enumerator = new List<Squad>(base.Game.ActiveEnemySquads).GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						Squad squad2 = enumerator.Current;
						if (squad2.CurrentMap == base.Game.PlayerSquad.CurrentMap)
						{
							bool engagedPlayer = squad2.EngagedPlayer;
							squad2.PerformBehaviourForDuration(num, base.Game.PlayerSquad.CurrentArea);
							if (!engagedPlayer && squad2.EngagedPlayer)
							{
								list.Add(squad2);
							}
						}
					}
				}
				list.Sort(new Comparison<Squad>(Mission.MissionClock.SortEngagedSquads));
				int num3 = this.hoursElapsed;
				this.hoursElapsed += num;
				// OnClockUpdate fires only when time moved, with the previous and current day and
				// hour computed from hoursElapsed alone, without initialHours.
				if (this.hoursElapsed != num3)
				{
					this.OnClockUpdate(num3 / 24, num3 % 24, this.hoursElapsed / 24, this.hoursElapsed % 24, num);
				}
				using (List<Squad>.Enumerator enumerator = list.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						Squad squad3 = enumerator.Current;
						// A squad with an encounter event plays it; otherwise combat starts only
						// if its behaviour attacks the player.
						if (base.Game.HasEvent(squad3.SquadData.encounterEvent))
						{
							base.Game.EventDirector.TriggerEvent(base.Game.GenerateEvent(squad3.SquadData.encounterEvent, EventStage.EventPriority.SquadEncounter, null, null, null, null, null, null, null, null, null));
						}
						else if (squad3.CurrentMapSquadBehaviour.attackPlayer)
						{
							base.Game.StartCombatAgainst(squad3, null, null);
						}
					}
				}
			}

			/// <summary>
			/// Orders engaged squads by smaller TravelTimeModifier first, breaking ties by
			/// comparing their ID strings.
			/// </summary>
			public static int SortEngagedSquads(Squad x, Squad y)
			{
				if (x.CurrentMapSquadBehaviour.TravelTimeModifier != y.CurrentMapSquadBehaviour.TravelTimeModifier)
				{
					return x.CurrentMapSquadBehaviour.TravelTimeModifier.CompareTo(y.CurrentMapSquadBehaviour.TravelTimeModifier);
				}
				return x.ID.CompareTo(y.ID);
			}

			/// <summary>
			/// Removes every queued event whose hour has come, stepping i back after each removal
			/// so the shifted element is not skipped. Options are applied through the event
			/// director and door travel is finished; IncrementTime needs no action. Then
			/// TimeElapsed triggers complete, earliest hour first, and TimedEvent triggers, ordered
			/// by X then Y.
			/// </summary>
			private void PostProcessClockChange()
			{
				for (int i = 0; i < this.queue.Count; i++)
				{
					Mission.MissionClock.TransientEvent transientEvent = this.queue[i];
					if (transientEvent.triggerHour <= this.hoursElapsed)
					{
						this.queue.RemoveAt(i);
						i--;
						Mission.MissionClock.TransientEvent.TransientEventType transientEventType = transientEvent.type;
						if (transientEventType != Mission.MissionClock.TransientEvent.TransientEventType.EventOption)
						{
							if (transientEventType == Mission.MissionClock.TransientEvent.TransientEventType.DoorTravel)
							{
								base.Game.PlayerSquad.FinishTravelThroughDoor(transientEvent.door, transientEvent.destination, transientEvent.destinationDoor);
							}
						}
						else
						{
							base.Game.EventDirector.ProcessEventOption(transientEvent.eventOption, true);
						}
					}
				}
				this.mission.ProcessFulfilledTriggers(MissionTrigger.TriggerType.TimeElapsed, (MissionTrigger t) => t.TriggerHoursElapsed <= this.HoursElapsed, (MissionTrigger t1, MissionTrigger t2) => t1.TriggerHoursElapsed.CompareTo(t2.TriggerHoursElapsed));
				// A TimedEvent with X 1 and Y 6 (30 hours) completes here once hoursElapsed is 31
				// or more.
				this.mission.ProcessFulfilledTriggers(MissionTrigger.TriggerType.TimedEvent, (MissionTrigger t) => t.X * 24 + t.Y < this.HoursElapsed, delegate(MissionTrigger t1, MissionTrigger t2)
				{
					if (t1.X == t2.X)
					{
						return t1.Y.CompareTo(t2.Y);
					}
					return t1.X.CompareTo(t2.X);
				});
			}

			/// <summary>
			/// Stays hooked until the game reports this clock's mission disconnected.
			/// </summary>
			private void ConnectToGame(SRRWGame game)
			{
				game.OnMissionDisconnected += this.OnMissionDisconnected;
				game.OnFinishedCombat += this.OnFinishedCombat;
				game.EventDirector.OnFinishedEventTriggers += this.OnFinishedEventTriggers;
			}

			private void DisconnectFromGame(SRRWGame game)
			{
				game.OnMissionDisconnected -= this.OnMissionDisconnected;
				game.OnFinishedCombat -= this.OnFinishedCombat;
				game.EventDirector.OnFinishedEventTriggers -= this.OnFinishedEventTriggers;
			}

			private void OnMissionDisconnected(Mission mission)
			{
				if (mission == this.mission)
				{
					this.DisconnectFromGame(base.Game);
				}
			}

			/// <summary>
			/// Resumes a stopped advance after combat unless another combat or event is active or
			/// the combat ended in a tie.
			/// </summary>
			private void OnFinishedCombat(Combat.ResultType result, Squad enemySquad)
			{
				if (base.Game.IsInCombat() || base.Game.EventDirector.HasActiveEvent)
				{
					return;
				}
				if (result != Combat.ResultType.Tie)
				{
					this.ResumeClockMovement();
				}
			}

			/// <summary>
			/// Resumes the clock after an event batch when no combat or event is active; Mission
			/// handles the same callback separately for its logic queue.
			/// </summary>
			private void OnFinishedEventTriggers()
			{
				if (base.Game.IsInCombat() || base.Game.EventDirector.HasActiveEvent)
				{
					return;
				}
				this.ResumeClockMovement();
			}

			public event Mission.MissionClock.OnClockUpdateDelegate OnClockUpdate = delegate(int a, int b, int c, int d, int e)
			{
			};

			public event Action OnClockBeganMoving = delegate()
			{
			};

			public event Action OnClockFinishedMoving = delegate()
			{
			};

			private Mission mission;

			private int startDay;

			private int startHour;

			/// <summary>
			/// Starting offset in hours; only the day and hour display adds it.
			/// </summary>
			private int initialHours;

			/// <summary>
			/// Hours since the mission began; trigger hours and time triggers compare against this
			/// value, not against the offset clock.
			/// </summary>
			private int hoursElapsed;

			/// <summary>
			/// Pending transient events, sorted by descending trigger hour.
			/// </summary>
			private List<Mission.MissionClock.TransientEvent> queue;

			/// <summary>
			/// Guards AddHoursToClock and ResumeClockMovement against nested advances and is saved
			/// with the clock.
			/// </summary>
			private bool isClockMoving;

			public delegate void OnClockUpdateDelegate(int previousDay, int previousHour, int currentDay, int currentHour, int hoursElapsed);

			/// <summary>
			/// A value type holding one queued clock event; which fields are filled depends on
			/// type, and hasTriggered is used only by door travel.
			/// </summary>
			public struct TransientEvent
			{
				public int triggerHour;

				public bool hasTriggered;

				public Mission.MissionClock.TransientEvent.TransientEventType type;

				public EventOption eventOption;

				public MapDoor door;

				public MapArea destination;

				public MapDoor destinationDoor;

				public Squad.DoorTravelType doorTravelType;

				public enum TransientEventType
				{
					EventOption,
					DoorTravel,
					IncrementTime
				}
			}
		}
	}
}
