/*
 * Links game-model events to the map's visuals. The Connected/Added handlers subscribe to events
 * on the player squad, enemy squads, merchants and missions, and the matching Disconnected/Removed
 * handlers unsubscribe exactly the same handler set. Each event handler checks whether the event
 * concerns the map on display and whether the component is active and enabled. If so, it starts a
 * coroutine that does the visual work, so events that arrive while the component is disabled are
 * dropped, not queued. Per-task trigger indicators and per-area particle overlays are held in
 * dictionaries keyed by the model objects, and the overlays are loaded asynchronously through a
 * callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Playables;
using Cinemachine;
using UnityEngine.Events;
using TMPro;
using UnityEngine.UI;
using static Peltetix.SRRW.UI.ControllerSupport;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Adversary;
using Vectrosity;

namespace Peltetix.SRRW.UI
{
    public partial class MapController : GameMonoBehaviour
    {
        #region Fields: Inspector - General
        [UnityEngine.SerializeField]
        private float cameraFollowSmoothTime = 0.1f;
        [UnityEngine.SerializeField]
        private float worldCameraParallaxFactor = 0.1f;

        /// <summary>
        /// Both spawn area IDs default to the same value; the inspector can set them to different
        /// areas.
        /// </summary>
        [SerializeField]
        private string rebelBaseSpawnAreaID = "rb";
        [SerializeField]
        private string rebelBaseCanteenSpawnAreaID = "rb";
        #endregion

        #region Fields: Inspector - Controls (General)
        [Header("Mouse Controls")]
        [SerializeField]
        private float mouseTargetBuffer = 0.02f;
        [SerializeField]
        private float mouseTargetRaycastDistance = 20f;
        [SerializeField]
        private float mouseMovementTimeoutVelocity = 0.1f;
        [SerializeField]
        private float mouseMovementTimeoutCheckStartDelay = 0.1f;
        [SerializeField]
        private float mouseMovementTimeoutDuration = 1f;
        [SerializeField]
        private float mouseDragThreshold = 1f;
        [SerializeField]
        private float mouseDragMultiplier = 1f;
        [SerializeField]
        private float mouseFreeLookCameraDeceleration = 0.1f;
        [SerializeField]
        private float mouseRaycastFrequency = 0.2f;
        #endregion

        #region Fields: Inspector - Controls (Collision Avoidance)
        [Header("Mouse Collision Avoidance")]
        [SerializeField]
        private float collisionAvoidanceCheckFrequency = 1f;
        [SerializeField]
        private float collisionAvoidanceMaxRaycastDistance = 50;
        [SerializeField]
        private float collisionAvoidanceLRAngleOffset = 10;
        [SerializeField]
        private float collisionAvoidanceDodgeForceFactor = 2;
        [SerializeField]
        private float collisionAvoidanceDisableSqrDistance = 0.1f;
        #endregion

        #region Fields: Inspector - Controls (Free Look)
        [SerializeField]
        private float freeLookInputMod = 0.1f;
        [SerializeField]
        private float freeLookSmoothTime = 0.1f;
        [SerializeField]
        private float freeLookSnapRadius = 1f;
        #endregion

        private List<IPlayerInteractable> allMapInteractables = new List<IPlayerInteractable>();
        private Dictionary<Squad, SquadMapActor> enemySquadActors = new Dictionary<Squad, SquadMapActor>();
        /// <summary>
        /// Each event starts with an empty delegate, so it can be raised without a null check.
        /// </summary>
        public event Action<Squad> OnEnemySquadLoaded = delegate { };
        public event Action<Squad> OnEnemySquadUnloaded = delegate { };
        public event Action OnFinishedClosing = delegate { };
        private Dictionary<Merchant, MerchantActor> merchantActors = new Dictionary<Merchant, MerchantActor>();
        private Dictionary<Map.MapTask, TaskMapActor> taskMapActors = new Dictionary<Map.MapTask, TaskMapActor>();
        /// <summary>
        /// Holds at most one indicator per task; adding a visible trigger replaces that task's
        /// indicator.
        /// </summary>
        private Dictionary<Map.MapTask, MapTaskTriggerIndicator> taskTriggerIndicators = new Dictionary<Map.MapTask, MapTaskTriggerIndicator>();

        /// <summary>
        /// Keyed by area ID. A null value means a load has started but the loader callback has not
        /// delivered the system yet; the key alone stops a second load.
        /// </summary>
        private Dictionary<string, ParticleSystem> particleOverlays = new Dictionary<string, ParticleSystem>();
        private Dictionary<Map, Vector3> retainedCameraPositionsByMap = new Dictionary<Map, Vector3>();

        #region Methods
        /// <summary>
        /// After subscribing, the handler replays the arrival if the squad is already in an area.
        /// This brings the map up to date for a squad that was placed before it connected.
        /// </summary>
        private void OnPlayerSquadConnected(Squad playerSquad)
        {
            playerSquad.OnArriveIntoArea += OnPlayerSquadArriveIntoArea;
            playerSquad.OnLeaveArea += OnPlayerSquadLeaveArea;
            playerSquad.OnEnterTask += OnPlayerSquadEnterTask;
            playerSquad.OnArriveOntoMap += OnPlayerSquadArriveOntoMap;
            playerSquad.OnLeaveMap += OnPlayerSquadLeaveMap;
            playerSquad.OnFastTravel += OnPlayerSquadFastTravel;
            playerSquad.OnEnterAreaThroughDoor += OnPlayerSquadEnterAreaThroughDoor;
            playerSquad.OnLeaveAreaThroughDoor += OnPlayerSquadLeaveAreaThroughDoor;

            if (playerSquad.CurrentArea != null)
            {
                OnPlayerSquadArriveIntoArea(playerSquad, playerSquad.CurrentArea);
            }
        }

        /// <summary>
        /// Must remove exactly the eight handlers added in OnPlayerSquadConnected, or the squad
        /// keeps calling into this controller.
        /// </summary>
        private void OnPlayerSquadDisconnected(Squad playerSquad)
        {
            playerSquad.OnArriveIntoArea -= OnPlayerSquadArriveIntoArea;
            playerSquad.OnLeaveArea -= OnPlayerSquadLeaveArea;
            playerSquad.OnEnterTask -= OnPlayerSquadEnterTask;
            playerSquad.OnArriveOntoMap -= OnPlayerSquadArriveOntoMap;
            playerSquad.OnLeaveMap -= OnPlayerSquadLeaveMap;
            playerSquad.OnFastTravel -= OnPlayerSquadFastTravel;
            playerSquad.OnEnterAreaThroughDoor -= OnPlayerSquadEnterAreaThroughDoor;
            playerSquad.OnLeaveAreaThroughDoor -= OnPlayerSquadLeaveAreaThroughDoor;
        }

        /// <summary>
        /// An area on another map triggers a full map change; an area on the current map only
        /// places the player. The overlay toggle runs in both cases, but ToggleParticleOverlay
        /// checks isActiveAndEnabled on its own.
        /// </summary>
        private void OnPlayerSquadArriveIntoArea(Squad playerSquad, Map.MapArea mapArea)
        {
            if (mapArea.Map != currentMap)
            {
                if (isActiveAndEnabled)
                    StartCoroutine(ChangeMap(mapArea.Map));
            }
            else
            {
                if (isActiveAndEnabled)
                    StartCoroutine(PlacePlayerInArea(mapArea));
            }

            OnPlayerEnterArea(mapArea);
        }

        private void OnPlayerSquadLeaveArea(Squad playerSquad, Map.MapArea mapArea)
        {
            OnPlayerExitArea(mapArea);
        }

        private void OnPlayerSquadEnterTask(Squad playerSquad, Map.MapTask task)
        {
            if (isActiveAndEnabled)
                StartCoroutine(PlacePlayerAtTask(task));
        }

        /// <summary>
        /// Arrivals onto maps other than the one displayed are ignored; the player actor is loaded
        /// only for the current map.
        /// </summary>
        private void OnPlayerSquadArriveOntoMap(Squad playerSquad, Map map)
        {
            if (map == currentMap)
                LoadPlayerSquad();
        }

        private void OnPlayerSquadLeaveMap(Squad playerSquad, Map map)
        {
            // Interaction is turned off before the actor is unloaded, so it cannot be interacted
            // with while it is being removed.
            if (map == currentMap)
            {
                playerMapActor.ToggleInteraction(false);
                UnloadPlayerSquad();
            }
        }

        /// <summary>
        /// Overlay toggles run after the travel coroutine has been started, and they run even when
        /// the component is inactive and no travel animation starts.
        /// </summary>
        private void OnPlayerSquadFastTravel(Squad playerSquad, Map.MapArea from, Map.MapArea to, Map.MapDoor door, Map.MapTask task)
        {
            if (isActiveAndEnabled)
                StartCoroutine(FastTravelPlayer(from, to, door, task));

            OnPlayerExitArea(from);
            OnPlayerEnterArea(to);
        }

        private void OnPlayerSquadEnterAreaThroughDoor(Squad playerSquad, Map.MapDoor door, Map.MapArea area, Map.MapDoor destinationDoor, Squad.DoorTravelType doorTravelType)
        {
            if (isActiveAndEnabled)
                StartCoroutine(MovePlayerToAreaThroughDoor(door, area, destinationDoor, doorTravelType));

            OnPlayerEnterArea(area);
        }

        private void OnPlayerSquadLeaveAreaThroughDoor(Squad playerSquad, Map.MapDoor door, Map.MapArea area, Map.MapDoor destinationDoor)
        {
            OnPlayerExitArea(area);
        }

        private void OnPlayerEnterArea(Map.MapArea mapArea)
        {
            ToggleParticleOverlay(mapArea, true);
        }

        private void OnPlayerExitArea(Map.MapArea mapArea)
        {
            ToggleParticleOverlay(mapArea, false);
        }

        /// <summary>
        /// Player interaction is turned off whenever the map shown is not the player squad's map.
        /// The map is only rebuilt when it differs from the current one.
        /// </summary>
        private void OnChangeMap(Map map)
        {
            if (map != Game.PlayerSquad.CurrentMap)
            {
                playerMapActor.ToggleInteraction(false);
            }

            if (map != currentMap && isActiveAndEnabled)
                StartCoroutine(ChangeMap(map));
        }

        /// <summary>
        /// Every handler added here is removed in OnEnemySquadRemoved; the handlers themselves
        /// filter by the current map.
        /// </summary>
        private void OnEnemySquadAdded(Squad squad)
        {
            squad.OnLeaveMap += OnEnemySquadLeaveMap;
            squad.OnArriveIntoArea += OnEnemySquadArriveIntoArea;
            squad.OnEnterAreaThroughDoor += OnEnemySquadEnterAreaThroughDoor;
            squad.OnEnterDoor += OnEnemySquadEnterDoor;
            squad.OnEnterTask += OnEnemySquadEnterTask;
            squad.OnEngagedPlayer += OnEnemySquadEngagedPlayer;
        }

        private void OnEnemySquadRemoved(Squad squad)
        {
            // Unsubscribing comes before the destroyed check, so handlers are detached even during
            // teardown.
            squad.OnLeaveMap -= OnEnemySquadLeaveMap;
            squad.OnArriveIntoArea -= OnEnemySquadArriveIntoArea;
            squad.OnEnterAreaThroughDoor -= OnEnemySquadEnterAreaThroughDoor;
            squad.OnEnterDoor -= OnEnemySquadEnterDoor;
            squad.OnEnterTask -= OnEnemySquadEnterTask;
            squad.OnEngagedPlayer -= OnEnemySquadEngagedPlayer;

            // After teardown, no coroutine is started to animate the removal.
            if (destroyed) //this event is usually the cause of the map controller being destroyed when closing the game
                return;

            if (isActiveAndEnabled)
                StartCoroutine(RemoveEnemySquadFromMap(squad));
        }

        private void OnEnemySquadLeaveMap(Squad squad, Map map)
        {
            // Leaving a map that is not displayed needs no visual removal.
            if (map != currentMap)
                return;

            if (isActiveAndEnabled)
                StartCoroutine(RemoveEnemySquadFromMap(squad));
        }

        private void OnEnemySquadArriveIntoArea(Squad squad, Map.MapArea area)
        {
            if (area.Map != currentMap)
                return;

            if (isActiveAndEnabled)
                StartCoroutine(PlaceEnemySquadInArea(squad, area));
        }

        /// <summary>
        /// The door handlers and the task handler all filter on the destination's map, so a squad
        /// moving on another map leaves no actor here.
        /// </summary>
        private void OnEnemySquadEnterAreaThroughDoor(Squad squad, Map.MapDoor door, Map.MapArea area, Map.MapDoor destinationDoor, Squad.DoorTravelType doorTravelType)
        {
            if (area.Map != currentMap)
                return;

            if (isActiveAndEnabled)
                StartCoroutine(MoveEnemySquadToAreaThroughDoor(squad, door, area, destinationDoor));
        }

        private void OnEnemySquadEnterDoor(Squad squad, Map.MapDoor door)
        {
            if (door.MapArea.Map != currentMap)
                return;

            if (isActiveAndEnabled)
                StartCoroutine(MoveEnemySquadToDoor(squad, door));
        }

        private void OnEnemySquadEnterTask(Squad squad, Map.MapTask task)
        {
            if (task.MapArea.Map != currentMap)
                return;

            if (isActiveAndEnabled)
                StartCoroutine(MoveEnemySquadToTask(squad, task));
        }

        /// <summary>
        /// Unlike the other enemy handlers, this one does no map check before moving the squad's
        /// actor toward the player.
        /// </summary>
        private void OnEnemySquadEngagedPlayer(Squad squad)
        {
            if (isActiveAndEnabled)
                StartCoroutine(MoveEnemySquadToPlayer(squad));
        }


        private void OnMerchantAdded(Merchant merchant)
        {
            merchant.OnSpawnedAtTask += OnMerchantSpawnedAtTask;
            merchant.OnSpawnedAtPlayer += OnMerchantSpawnedAtPlayer;
        }

        private void OnMerchantRemoved(Merchant merchant)
        {
            merchant.OnSpawnedAtTask -= OnMerchantSpawnedAtTask;
            merchant.OnSpawnedAtPlayer -= OnMerchantSpawnedAtPlayer;

            if (destroyed) //this event is usually the cause of the map controller being destroyed when closing the game
                return;

            // A merchant actor is removed only if the merchant is in an area of the displayed map.
            // A null CurrentArea means there is nothing on this map to remove.
            if (merchant.CurrentArea != null && merchant.CurrentArea.Map == currentMap && isActiveAndEnabled)
                StartCoroutine(RemoveMerchant(merchant));
        }

        private void OnMerchantSpawnedAtTask(Merchant merchant, Map.MapTask task)
        {
            if (isActiveAndEnabled)
                StartCoroutine(SpawnMerchantAtTask(merchant, task));
        }

        private void OnMerchantSpawnedAtPlayer(Merchant merchant)
        {
            if (isActiveAndEnabled)
                StartCoroutine(SpawnMerchantAtPlayer(merchant));
        }

        private void OnMissionConnected(Mission mission)
        {
            mission.Clock.OnClockBeganMoving += OnMissionClockBeganMoving;
            mission.Clock.OnClockFinishedMoving += OnMissionClockFinishedMoving;

            mission.OnSquadGainedTraits += OnSquadGainedTraits;
            mission.OnMissionLogicKilledEnemySquad += OnMissionLogicKilledEnemySquad;
        }

        private void OnMissionDisconnected(Mission mission)
        {
            mission.Clock.OnClockBeganMoving -= OnMissionClockBeganMoving;
            mission.Clock.OnClockFinishedMoving -= OnMissionClockFinishedMoving;

            mission.OnSquadGainedTraits -= OnSquadGainedTraits;
            mission.OnMissionLogicKilledEnemySquad -= OnMissionLogicKilledEnemySquad;
        }

        private void OnMissionClockBeganMoving()
        {
            if (isActiveAndEnabled)
                StartCoroutine(BeginMovingMissionClock());
        }

        private void OnMissionClockFinishedMoving()
        {
            if (isActiveAndEnabled)
                StartCoroutine(StopMovingMissionClock());
        }

        private void OnSquadGainedTraits(Squad squad, string[] traits)
        {
            if (isActiveAndEnabled)
                StartCoroutine(ShowSquadGainedTraits(squad, traits));
        }

        /// <summary>
        /// Chooses how to react from the pending cascade. None does nothing. Death either records
        /// the previous cascade state, when hierarchy deaths are suppressed, or shows the hierarchy
        /// with (false, true). Any other cascade shows it with (true, false).
        /// </summary>
        private void OnMissionLogicKilledEnemySquad(Squad squad)
        {
            if (Game.AdversaryHierarchy.PendingCascade == Engine.Adversary.CascadeType.None)
                return;

            if (Game.AdversaryHierarchy.PendingCascade == Engine.Adversary.CascadeType.Death)
            {
                if (Game.SuppressHierarchyDeaths)
                {
                    (Game.AdversaryHierarchy as Engine.Adversary.AdversaryHierarchy).CheckPreviousCascade(); //ensure previous state is stored
                    return;
                }

                ShowAdversaryHierarchy(false, true);
            }
            else
            {
                ShowAdversaryHierarchy(true, false);
            }
        }

        /// <summary>
        /// Combat starting closes the map. When combat ends, the player actor is put back at a
        /// spawn position if it lies outside its area; with no player squad the area passed is
        /// null.
        /// </summary>
        private void OnCombatConnected(Combat combat)
        {
            if (isActiveAndEnabled)
                StartCoroutine(CloseMap());
        }
        private void OnCombatDisconnected(Combat combat)
        {
            MoveSquadToSpawnPositionIfOutsideArea(playerMapActor, Game.PlayerSquad?.CurrentArea);
        }

        private void OnPlayerVisibilityChanged(bool isPlayerVisible)
        {
            if (isPlayerVisible)
                ShowPlayerActor();
            else
                HidePlayerActor();
        }

        /// <summary>
        /// Night falls visually only when the displayed map is the active mission's map.
        /// </summary>
        private void OnCamaraderieGameAllowed()
        {
            if (currentMap == Game.ActiveMission.Map && isActiveAndEnabled)
                StartCoroutine(TransitionToNighttime());
        }

        /// <summary>
        /// There are two overloads: this one adds a pending task for a whole map, and the next one
        /// adds it for a single area.
        /// </summary>
        private void OnNewPendingAreaTask(Map map, MapTaskData taskData)
        {
            if (isActiveAndEnabled)
                StartCoroutine(AddPendingAreaTask(map, taskData));
        }

        private void OnNewPendingAreaTask(Map.MapArea area, MapTaskData taskData)
        {
            if (isActiveAndEnabled)
                StartCoroutine(AddPendingAreaTask(area, taskData));
        }

        private void OnResolvedAreaTask(Map.MapArea area, Map.MapTask task)
        {
            if (isActiveAndEnabled)
                StartCoroutine(ResolveAreaTask(task));
        }

        private void OnAreaClaimed(Map.MapArea area)
        {
            if (isActiveAndEnabled)
                StartCoroutine(ClaimArea(area));
        }

        private void OnAssignedDoorTask(Map.MapTask task)
        {
            if (isActiveAndEnabled)
                StartCoroutine(AssignDoorTask(task));
        }

        private void OnResolvedDoorTask(Map.MapTask task)
        {
            if (isActiveAndEnabled)
                StartCoroutine(ResolveDoorTask(task));
        }

        private void OnAssignedLayerTask(Map.MapTask task)
        {
            if (isActiveAndEnabled)
                StartCoroutine(AssignLayerTask(task));
        }

        private void OnResolvedLayerTask(Map.MapTask task)
        {
            if (isActiveAndEnabled)
                StartCoroutine(ResolveLayerTask(task));
        }

        private void OnTaskStateChanged(Map.MapTask task)
        {
            if (isActiveAndEnabled)
                StartCoroutine(ChangeTaskState(task));
        }

        private void OnTaskIconChanged(Map.MapTask task, string icon)
        {
            if (isActiveAndEnabled)
                StartCoroutine(ChangeTaskIcon(task, icon));
        }

        /// <summary>
        /// Hidden triggers never get an indicator. Any existing indicator for the task is removed
        /// first, both as an object and from the dictionary. The new one is created under the
        /// trigger's ID, hidden at once with zero duration, and configured at the task's actor
        /// position.
        /// </summary>
        private void OnMissionTriggerAddedToTask(MissionTrigger missionTrigger, Map.MapTask task)
        {
            if (!missionTrigger.MissionTriggerData.hidden)
            {
                if (taskTriggerIndicators.ContainsKey(task))
                {
                    taskTriggerIndicators[task].Remove();
                    taskTriggerIndicators.Remove(task);
                }
                taskTriggerIndicators[task] = Tools.AddChild<MapTaskTriggerIndicator>(taskTriggerContainer, taskTriggerPrefab, missionTrigger.ID, true);
                taskTriggerIndicators[task].SetVisible(false, 0);
                taskTriggerIndicators[task].Configure(missionTrigger, task, GetPositionForActor(task));
            }
        }


        /// <summary>
        /// The dictionary is keyed by task, not by trigger. If visible triggers A and then B are
        /// added to task T, the indicator shows B, and removing A still clears T's indicator.
        /// </summary>
        private void OnMissionTriggerRemovedToTask(MissionTrigger missionTrigger, Map.MapTask task)
        {
            if (!missionTrigger.MissionTriggerData.hidden && taskTriggerIndicators.ContainsKey(task))
            {
                taskTriggerIndicators[task].Remove();
                taskTriggerIndicators.Remove(task);
            }
        }

        /// <summary>
        /// Goes through isActiveAndEnabled like the other handlers, so overlay changes made while
        /// the component is inactive are dropped.
        /// </summary>
        private void ToggleParticleOverlay(Map.MapArea mapArea, bool toggle)
        {
            if (isActiveAndEnabled)
                StartCoroutine(ToggleParticleOverlayCoroutine(mapArea, toggle));
        }

        /// <summary>
        /// Waits for a map composition to exist. It then stops early if the composition lacks the
        /// area or the area defines no overlay.
        /// </summary>
        private IEnumerator ToggleParticleOverlayCoroutine(Map.MapArea mapArea, bool toggle)
        {
            yield return new WaitWhile(() => currentMapComposition == null);

            if (currentMapComposition == null)
                yield break;

            // check if map area exists on map
            if (!currentMapComposition.HasArea(mapArea.ID))
                yield break;

            // get area
            var area = currentMapComposition.GetArea(mapArea.ID);

            // check if area contains effect
            var particleOverlay = area.particleOverlay;

            if (string.IsNullOrEmpty(particleOverlay))
                yield break;

            // check intended toggle behavior
            if (toggle)
            {
                // if toggle on, instantiate particle overlay
                if (!particleOverlays.ContainsKey(mapArea.ID))
                {
                    // A null placeholder is reserved before the asynchronous load starts. If the
                    // area is entered again before AddParticleOverlay runs, this branch is skipped
                    // and the null check below prevents a Play on nothing.
                    particleOverlays[mapArea.ID] = null;

                    MapParticleSystemLoader.Load(area.gameObject, particleOverlay, mapArea, AddParticleOverlay);
                }
                // else just play particle overlay
                else if (particleOverlays[mapArea.ID] != null)
                {
                    // Re-entering an area whose overlay has loaded only restarts playback; no new
                    // load starts.
                    particleOverlays[mapArea.ID].Play();
                }
            }
            else if (particleOverlays.ContainsKey(mapArea.ID))
            {
                // If the load is still pending, the value is null and there is nothing to stop,
                // but the unload below still runs.
                if (particleOverlays[mapArea.ID] != null)
                {
                    particleOverlays[mapArea.ID].Stop();
                }

                // The key and the instantiated system stay in the dictionary after unloading. A
                // later enter therefore plays the existing instance instead of loading again.
                AssetLoader<MapParticleSystemLoader, GameObject>.Unload(area.gameObject);
            }
        }

        /// <summary>
        /// Loader callback. It replaces the null placeholder with a copy of the loaded system
        /// placed under the overlay container with a zero origin. For example, an average point of
        /// (2, 0, 3) with WorldScale 10 puts it at (20, 0, 30). A height controller using the
        /// area's height factor is added and refreshed before playback begins.
        /// </summary>
        private void AddParticleOverlay(Map.MapArea mapArea, ParticleSystem particleOverlay)
        {
            // get area
            var area = currentMapComposition.GetArea(mapArea.ID);

            particleOverlays[mapArea.ID] = Tools.AddChild<ParticleSystem>(
                    particleOverlayContainer,
                    particleOverlay.gameObject,
                    zeroOrigin: true);

            // set position
            var position = area.GetAveragePoint() * mapScaler.WorldScale;
            particleOverlays[mapArea.ID].transform.position = position;

            MapHeightController heightController = particleOverlays[mapArea.ID].gameObject.AddComponent<MapHeightController>();
            heightController.heightFactor = area.areaHeight;
            heightController.RefreshHeight();

            particleOverlays[mapArea.ID].Play();
        }
        #endregion
    }
}
