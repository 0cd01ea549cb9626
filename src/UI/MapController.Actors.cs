/*
 * Manages the map's on-screen actors, the HUD panels around the map, and the Unity lifecycle and
 * game-event wiring for the map controller. Enemy squads and merchants each get one actor, kept in
 * dictionaries keyed by the engine object. Adversary and base-dialogue actors are borrowed from
 * pools keyed by ID. Placement overloads turn an engine area, door, task or another actor into a
 * world position through the current map composition. The map-state coroutines wait, most of them
 * until State is idle, and then hand the work to the current State object. OnGameConnected
 * subscribes to game events and replays the game's current situation so a controller connected
 * mid-game catches up.
 */
using Rewired;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Timeline;
using SuperTiled2Unity;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Adversary;
using static Peltetix.SRRW.Engine.EventStage;
using MapArea = Peltetix.SRRW.Engine.Map.MapArea;
using MapDoor = Peltetix.SRRW.Engine.Map.MapDoor;
using MapTask = Peltetix.SRRW.Engine.Map.MapTask;
using EventType = Peltetix.SRRW.Engine.EventStage.EventType;

namespace Peltetix.SRRW.UI
{
    public partial class MapController : GameMonoBehaviour
    {
        /// <summary>
        /// Sends a squad back to its area's spawn point when its collider lies outside that area's
        /// bounds.
        /// </summary>
        private void MoveSquadToSpawnPositionIfOutsideArea(SquadMapActor actor, MapArea area)
        {
            // Does nothing if the actor, the area or the loaded composition is missing, so it is
            // safe to call before a map is loaded.
            if (actor == null || area == null || currentMapComposition == null)
                return;

            var mapArea = currentMapComposition.GetArea(area.ID);
            var colliderPosition = actor.ColliderPosition;
            // Shifts y by the camera's z distance times tan(90° minus its x tilt), scaled by the
            // area's height, before testing containment. For example, z = -10, tilt 45° (tan = 1)
            // and areaHeight 2 give y -= -20, so y rises by 20.
            colliderPosition.y -= MapHeightController.cameraTransform.position.z * Mathf.Tan(Mathf.Deg2Rad * (90 - MapHeightController.cameraTransform.rotation.eulerAngles.x)) * mapArea.areaHeight;
            // The result is divided by the world scale so it is in the same units that Contains
            // uses; a scale of 2 halves the position.
            colliderPosition /= mapScaler.WorldScale;

            if (!mapArea.Contains(colliderPosition))
                actor.Position = mapArea.GetSpawnPosition();
        }

        /// <summary>
        /// Creates the map actor for an enemy squad, or returns the cached one, and places it
        /// according to what the squad is doing.
        /// </summary>
        private SquadMapActor LoadEnemySquad(Squad squad)
        {
            // A cached squad is returned as it is. Its callbacks are not rebound and it is not
            // moved.
            if (enemySquadActors.ContainsKey(squad))
                return enemySquadActors[squad];

            // Points the squad's pathfinding callbacks at the current composition;
            // UnloadEnemySquad sets them back to null.
            squad.CalculatePathToTaskCallback = currentMapComposition.CalculatePathToTask;
            squad.CalculatePathToAreaCallback = currentMapComposition.CalculatePathToArea;
            squad.CalculateNextPatrolMovementCallback = currentMapComposition.CalculateNextPatrolMovement;
            squad.CalculateZonePatrolPathCallback = currentMapComposition.CalculateZonePatrolPath;

            // Chooses the unit whose sprite and palette represent the squad. Order: the leader,
            // then front middle, top and bottom, then back middle, top and bottom.
            var leader = squad.Leader;
            if (leader == null)
                leader = squad.FrontMiddleUnit;
            if (leader == null)
                leader = squad.FrontTopUnit;
            if (leader == null)
                leader = squad.FrontBottomUnit;
            if (leader == null)
                leader = squad.BackMiddleUnit;
            if (leader == null)
                leader = squad.BackTopUnit;
            if (leader == null)
                leader = squad.BackBottomUnit;

            // Instantiates the actor under the actor container, named by the squad ID.
            var squadActor = Tools.AddChild<SquadMapActor>(mapActorContainer, enemyMapActorPrefab, squad.ID, true);
            var colorPalette = Game.GetColorPaletteForUnit(leader);
            squadActor.Configure(squad, leader.UnitClassData.sprite, colorPalette, false, null);

            // Only squads with an adversary rank get a rank icon from the UI atlas.
            if (squad.AdversaryRank != null)
                squadActor.SetIcon(GameController.UIAtlasController.GetGeneralAtlasSprite(squad.AdversaryRank.Icon));

            // The actor is registered before placement and before OnEnemySquadLoaded runs.
            enemySquadActors[squad] = squadActor;

            // Placement priority: next to the player if engaged, then at the current task, then
            // the current door, and otherwise the area's spawn point.
            if (squad.EngagedPlayer)
                PlaceActorAtPosition(squadActor, playerMapActor);
            else if (squad.CurrentTask != null)
                PlaceActorAtPosition(squadActor, squad.CurrentTask);
            else if (squad.CurrentDoor != null)
                PlaceActorAtPosition(squadActor, squad.CurrentDoor);
            else
                PlaceActorAtPosition(squadActor, squad.CurrentArea);

            OnEnemySquadLoaded(squad);

            return enemySquadActors[squad];
        }

        /// <summary>
        /// Tears down a squad's actor. Squads that were never loaded are ignored.
        /// </summary>
        private void UnloadEnemySquad(Squad squad)
        {
            if (!enemySquadActors.ContainsKey(squad))
                return;

            // Clears the pathfinding callbacks so the squad no longer refers to this composition.
            squad.CalculatePathToTaskCallback = null;
            squad.CalculatePathToAreaCallback = null;
            squad.CalculateNextPatrolMovementCallback = null;
            squad.CalculateZonePatrolPathCallback = null;

            // The player actor and the free-look interactor are told while the actor still exists,
            // before it is destroyed.
            if (playerMapActor != null)
                playerMapActor.OnEnemySquadUnloaded(enemySquadActors[squad]);
            if (freeLookInteractor != null)
                freeLookInteractor.OnEnemySquadUnloaded(enemySquadActors[squad]);

            // Destroys and deregisters the actor, then raises the unloaded notification last.
            Tools.SafeDestroy(enemySquadActors[squad].gameObject);
            enemySquadActors.Remove(squad);

            OnEnemySquadUnloaded(squad);
        }

        /// <summary>
        /// Unlike LoadEnemySquad, this creates the actor only if it is missing, but it repositions
        /// the merchant on every call.
        /// </summary>
        private SquadMapActor LoadMerchant(Merchant merchant)
        {
            if (!merchantActors.ContainsKey(merchant))
            {
                var merchantActor = Tools.AddChild<MerchantActor>(mapActorContainer, merchantActorPrefab, merchant.ID, true);
                merchantActor.Configure(merchant, merchant.MerchantData.sprite, false);
                merchantActors[merchant] = merchantActor;
            }

            if (merchant.CurrentTask != null)
            {
                // The area is looked up from the merchant's current area, not from the task's own
                // area.
                var mapArea = currentMapComposition.GetArea(merchant.CurrentArea.ID);

                // A core task puts the merchant on the area's core point. Any other task uses the
                // task point matched by ReferenceID.
                if (merchant.CurrentTask.MapTaskData.Type == MapTask.TaskType.Core)
                    merchantActors[merchant].Position = mapArea.corePoint.transform.position;
                else
                {
                    var taskPoint = mapArea.taskPointsByReferenceID[merchant.CurrentTask.ReferenceID];
                    merchantActors[merchant].Position = taskPoint.transform.position;
                }
            }
            else
                PlaceActorAtPosition(merchantActors[merchant], merchant.CurrentArea);

            return merchantActors[merchant];
        }

        private void UnloadMerchant(Merchant merchant)
        {
            if (!merchantActors.ContainsKey(merchant))
                return;

            Tools.SafeDestroy(merchantActors[merchant].gameObject);
            merchantActors.Remove(merchant);
        }

        /// <summary>
        /// The PlaceActorAtPosition overloads only assign the position from the matching
        /// GetPositionForActor. The actor overload also copies the other actor's height.
        /// </summary>
        private void PlaceActorAtPosition(MapActor actor, MapArea area)
        {
            actor.Position = GetPositionForActor(area);
        }

        private void PlaceActorAtPosition(MapActor actor, MapDoor door)
        {
            actor.Position = GetPositionForActor(door);
        }

        private void PlaceActorAtPosition(MapActor actor, MapTask task)
        {
            actor.Position = GetPositionForActor(task);
        }

        private void PlaceActorAtPosition(MapActor actor, SquadMapActor other)
        {
            actor.Position = GetPositionForActor(other);
            actor.MatchHeightWithActor(other);
        }

        /// <summary>
        /// Areas resolve to a spawn position from the composition's area.
        /// </summary>
        private Vector3 GetPositionForActor(MapArea area)
        {
            var mapArea = GetMapAreaForActor(area);
            return mapArea.GetSpawnPosition();
        }

        /// <summary>
        /// Doors resolve to the position of the door collider with the same ReferenceID, in the
        /// door's owning area.
        /// </summary>
        private Vector3 GetPositionForActor(MapDoor door)
        {
            var mapArea = GetMapAreaForActor(door);
            return mapArea.doorCollidersByReferenceID[door.ReferenceID].transform.position;
        }

        /// <summary>
        /// Tasks follow the same core/non-core rule as merchants, but use the task's own area.
        /// </summary>
        private Vector3 GetPositionForActor(MapTask task)
        {
            var mapArea = GetMapAreaForActor(task);

            if (task.MapTaskData.Type == MapTask.TaskType.Core)
                return mapArea.corePoint.transform.position;
            else
                return mapArea.taskPointsByReferenceID[task.ReferenceID].transform.position;
        }

        /// <summary>
        /// Offsets half a unit along x so the two actors do not overlap; (3, 1, 0) becomes (3.5, 1,
        /// 0).
        /// </summary>
        private Vector3 GetPositionForActor(SquadMapActor other)
        {
            return other.Position + new Vector3(0.5f, 0f, 0f);
        }

        /// <summary>
        /// Maps an engine area, or a door's or task's owning area, to its graphics area by ID in
        /// the current composition.
        /// </summary>
        private Graphics.MapArea GetMapAreaForActor(MapArea area)
        {
            return currentMapComposition.GetArea(area.ID);
        }

        private Graphics.MapArea GetMapAreaForActor(MapDoor door)
        {
            return currentMapComposition.GetArea(door.MapArea.ID);
        }

        private Graphics.MapArea GetMapAreaForActor(MapTask task)
        {
            return currentMapComposition.GetArea(task.MapArea.ID);
        }

        /// <summary>
        /// Borrows a pooled actor keyed by adversary ID. A revealed adversary shows its unit-class
        /// sprite in the requested size. An unrevealed one gets the placeholder idle and travel
        /// animations, and largeMode has no effect.
        /// </summary>
        private SquadMapActor SpawnAdversaryActor(IAdversary adversary, bool setVisibility, Vector3 position, bool isRevealed, bool largeMode = false)
        {
            var unitClassData = Game.GetUnitClassData(adversary.AdversaryData.unitClass);
            var squadActor = adversaryActorPool.Obtain<SquadMapActor>(adversary.ID, setVisibility);

            if (isRevealed)
                squadActor.Configure(adversary, unitClassData.sprite, largeMode);
            else
                squadActor.Configure(adversary, unrevealedAdversaryIdleAnimation, unrevealedAdversaryTravelAnimation);

            squadActor.Position = position;

            return squadActor;
        }

        /// <summary>
        /// HasAdversaryActor, GetAdversaryActor and RemoveAdversaryActor look up or return pooled
        /// actors by the same adversary ID.
        /// </summary>
        private bool HasAdversaryActor(IAdversary adversary)
        {
            return adversaryActorPool.Contains(adversary.ID);
        }

        private SquadMapActor GetAdversaryActor(IAdversary adversary)
        {
            return adversaryActorPool.Get<SquadMapActor>(adversary.ID);
        }

        private void RemoveAdversaryActor(SquadMapActor adversaryActor)
        {
            adversaryActorPool.Release<SquadMapActor>(adversaryActor);
        }

        private void RemoveAllAdversaryActors()
        {
            adversaryActorPool.Clear<SquadMapActor>();
        }

        /// <summary>
        /// Base-dialogue actors are pooled by unit ID and show the unit's class sprite.
        /// </summary>
        private SquadMapActor SpawnBaseDialogueActor(string unitID, Vector3 position, bool largeMode)
        {
            var unitClassData = Game.GetUnitClassDataForUnit(unitID);
            var squadActor = baseDialogueActorPool.Obtain<SquadMapActor>(unitID);
            squadActor.Configure(unitClassData.sprite, null, largeMode);
            squadActor.Position = position;
            // The collider is switched off on these actors.
            squadActor.EnableCollider(false);

            return squadActor;
        }

        private void ClearAllBaseDialogueActors()
        {
            baseDialogueActorPool.Clear<SquadMapActor>();
        }

        /// <summary>
        /// Checks are made in order: waiting, combat, pending or cinematic events, or the
        /// mission-complete screen each block the UI.
        /// </summary>
        public bool AllowShowingUI()
        {
            if (Game.Waiting)
                return false;

            if (Game.IsInCombat())
                return false;

            if (Game.EventDirector.HasPendingEvents)
                return false;

            if (Game.EventDirector.HasActiveCinematic)
                return false;

            if (MissionCompleteController.IsToggledOn)
                return false;

            // With an event in progress, only the listed types allow the UI. A Default event
            // allows it only with more than one option (1 option gives false, 2 give true), and
            // any other type blocks it.
            if (Game.EventDirector.HasActiveEvent)
            {
                switch (Game.EventDirector.ActiveEvent.Type)
                {
                    case EventType.Passthrough:
                    case EventType.HealingSelection:
                    case EventType.Resurrection:
                    case EventType.Blockade:
                        return true;
                    case EventType.Default:
                        return Game.EventDirector.ActiveEvent.EventOptions.Count > 1;
                    default:
                        return false;
                }
            }

            // With no blocking condition and no active event, the UI may be shown.
            return true;
        }

        /// <summary>
        /// Guarded by IsShowingUI, so repeated calls do nothing; HideUI has no such guard.
        /// </summary>
        public void ShowUI()
        {
            if (IsShowingUI)
                return;

            // Binds the action bar buttons to their input actions before refreshing their enabled
            // state.
            mapMouseActionBar.ConfigureButtonIcons(inputListener, "StartCamp", "ShowRoster", "UIMenu", "UIBack", "ResetPlayerPosition");
            mapMouseActionBar.RefreshButtonStates();

            // The resource panel and squad HUD stay hidden during the prologue, and the resource
            // panel lists only core-type resources.
            PlayerResourcePanel.SetVisible(!Game.IsPrologue);
            PlayerResourcePanel.OnlyShowResourcesOfUIType(Engine.ResourceType.UIType.Core);

            // Boss-arrival and rebel-power panels appear only when a mission trigger is assigned
            // to them.
            bossArrivalPanel.SetVisible(bossArrivalPanel.MissionTrigger != null);
            rebelPowerPanel.SetVisible(rebelPowerPanel.MissionTrigger != null);
            notificationPanel.SetVisible(true);
            notificationPanel.UpdateNotificationVisibility();
            MissionController.Toggle(true);
            squadHUDController.ShowSquadHUD(Game.PlayerSquad);
            squadHUDController.SetVisible(!Game.IsPrologue);

            // In the opened state, the current input scheme is re-applied so scheme-dependent UI
            // matches the active device.
            if (State is OpenedMapState)
                (State as OpenedMapState).InputListener_OnInputSchemeChanged(inputListener.CurrentInputScheme);

            IsShowingUI = true;
        }

        public void HideUI()
        {
            playerResourcePanel.SetVisible(false);
            mapMouseActionBar.SetVisible(false);
            bossArrivalPanel.SetVisible(false);
            rebelPowerPanel.SetVisible(false);
            notificationPanel.SetVisible(false);
            MissionController.Toggle(false);
            squadHUDController.SetVisible(false);

            IsShowingUI = false;
        }

        #region Map State Methods

        /// <summary>
        /// Each coroutine in the first group polls once per frame until State is idle, then yields
        /// the state's own coroutine, so map transitions never overlap.
        /// </summary>
        IEnumerator OpenMap()
        {
            while (!State.IsIdle)
                yield return null;

            yield return State.OpenMap();
        }

        IEnumerator CloseMap()
        {
            while (!State.IsIdle)
                yield return null;

            yield return State.CloseMap();
        }

        IEnumerator ChangeMap(Engine.Map map)
        {
            while (!State.IsIdle)
                yield return null;

            yield return State.ChangeMap(map);
        }

        IEnumerator OpenAdversaryHierarchy(bool idleOnComplete, bool closeOnComplete)
        {
            // Also waits while the mission clock has pending events. The && binds tighter than ||,
            // so this waits while the state is busy, or while a mission exists whose clock has
            // pending events.
            while (!State.IsIdle || Game.ActiveMission != null && Game.ActiveMission.Clock.HasPendingEvents)
                yield return null;

            yield return State.OpenAdversaryHierarchy(idleOnComplete, closeOnComplete);
        }

        IEnumerator CloseAdversaryHierarchy()
        {
            while (!State.IsIdle)
                yield return null;

            yield return State.CloseAdversaryHierarchy();
        }

        IEnumerator OpenRebelBase()
        {
            while (!State.IsIdle)
                yield return null;

            yield return State.OpenRebelBase();
        }

        IEnumerator CloseRebelBase()
        {
            while (!State.IsIdle)
                yield return null;

            yield return State.CloseRebelBase();
        }

        IEnumerator PlayCinematic(MapCinematic cinematic)
        {
            while (!State.IsIdle)
                yield return null;

            yield return State.PlayCinematic(cinematic);
        }

        IEnumerator PlayHierarchyEvent(IReadOnlyList<IAdversaryHierarchyDelta> hierarchyEventData)
        {
            while (!State.IsIdle)
                yield return null;

            yield return State.PlayHierarchyEvent(hierarchyEventData);
        }

        /// <summary>
        /// From here on, the wrappers do not wait for idle. They delegate to the current State
        /// immediately.
        /// </summary>
        IEnumerator AddPendingAreaTask(Engine.Map map, MapTaskData taskData)
        {
            yield return State.AddPendingAreaTask(map, taskData);
        }

        IEnumerator AddPendingAreaTask(MapArea area, MapTaskData taskData)
        {
            yield return State.AddPendingAreaTask(area, taskData);
        }

        IEnumerator ResolveAreaTask(MapTask task)
        {
            yield return State.ResolveAreaTask(task);
        }

        IEnumerator ClaimArea(MapArea area)
        {
            yield return State.ClaimArea(area);
        }

        IEnumerator AssignDoorTask(MapTask task)
        {
            yield return State.AssignDoorTask(task);
        }

        IEnumerator ResolveDoorTask(MapTask task)
        {
            yield return State.ResolveDoorTask(task);
        }

        IEnumerator AssignLayerTask(MapTask task)
        {
            yield return State.AssignLayerTask(task);
        }

        IEnumerator ResolveLayerTask(MapTask task)
        {
            yield return State.ResolveLayerTask(task);
        }

        IEnumerator ChangeTaskState(MapTask task)
        {
            yield return State.ChangeTaskState(task);
        }

        IEnumerator ChangeTaskIcon(MapTask task, string icon)
        {
            yield return State.ChangeTaskIcon(task, icon);
        }

        IEnumerator PlacePlayerInArea(MapArea area)
        {
            yield return State.PlacePlayerInArea(area);
        }

        IEnumerator PlacePlayerAtTask(MapTask task)
        {
            yield return State.PlacePlayerAtTask(task);
        }

        IEnumerator FastTravelPlayer(MapArea from, MapArea to, MapDoor door, MapTask task)
        {
            yield return State.FastTravelPlayer(from, to, door, task);
        }

        IEnumerator MovePlayerToAreaThroughDoor(MapDoor door, MapArea area, MapDoor destinationDoor, Squad.DoorTravelType doorTravelType)
        {
            yield return State.MovePlayerToAreaThroughDoor(door, area, destinationDoor, doorTravelType);
        }

        IEnumerator RemoveEnemySquadFromMap(Squad squad)
        {
            yield return State.RemoveEnemySquadFromMap(squad);
        }

        IEnumerator PlaceEnemySquadInArea(Squad squad, MapArea area)
        {
            yield return State.PlaceEnemySquadInArea(squad, area);
        }

        IEnumerator MoveEnemySquadToAreaThroughDoor(Squad squad, MapDoor door, MapArea area, MapDoor destinationDoor)
        {
            yield return State.MoveEnemySquadToAreaThroughDoor(squad, door, area, destinationDoor);
        }

        IEnumerator MoveEnemySquadToDoor(Squad squad, MapDoor door)
        {
            yield return State.MoveEnemySquadToDoor(squad, door);
        }

        IEnumerator MoveEnemySquadToTask(Squad squad, MapTask task)
        {
            yield return State.MoveEnemySquadToTask(squad, task);
        }

        IEnumerator MoveEnemySquadToPlayer(Squad squad)
        {
            yield return State.MoveEnemySquadToPlayer(squad);
        }

        IEnumerator SpawnMerchantAtTask(Merchant merchant, MapTask task)
        {
            yield return State.SpawnMerchantAtTask(merchant, task);
        }

        IEnumerator SpawnMerchantAtPlayer(Merchant merchant)
        {
            yield return State.SpawnMerchantAtPlayer(merchant);
        }

        IEnumerator RemoveMerchant(Merchant merchant)
        {
            yield return State.RemoveMerchant(merchant);
        }

        IEnumerator BeginMovingMissionClock()
        {
            yield return State.BeginMovingMissionClock();
        }

        IEnumerator StopMovingMissionClock()
        {
            yield return State.StopMovingMissionClock();
        }

        IEnumerator ShowSquadGainedTraits(Squad squad, string[] traits)
        {
            yield return State.ShowSquadGainedTraits(squad, traits);
        }

        IEnumerator DoEnterFreeLook()
        {
            yield return State.EnterFreeLook();
        }
        #endregion

        #region Update Methods

        /// <summary>
        /// Per-frame and physics ticks are forwarded to the current State with the matching delta
        /// time.
        /// </summary>
        private void Update()
        {
            State.Update(Time.deltaTime);
        }

        private void FixedUpdate()
        {
            State.FixedUpdate(Time.fixedDeltaTime);
        }

        /// <summary>
        /// Cameras move in LateUpdate, after the actors have moved in Update.
        /// </summary>
        private void LateUpdate()
        {
            UpdateCameraPositions();
        }

        /// <summary>
        /// Pass useSmoothing = false to snap the cameras straight to their target.
        /// </summary>
        private void UpdateCameraPositions(bool useSmoothing = true)
        {
            // Offsets the target along world down by the camera's local z times tan(x tilt). For
            // example, z = -10 and tilt 30° (tan ≈ 0.577) give -5.77 × down, which raises the
            // target by 5.77.
            var camPoint = GetCameraFocalPoint() + terrainCamera.transform.localPosition.z * Mathf.Tan(terrainCamera.transform.localEulerAngles.x * Mathf.Deg2Rad) * Vector3.down;

            // Free-look, the adversary hierarchy and keyboard/mouse use freeLookSmoothTime;
            // controller play elsewhere uses the follow smooth time.
            var smoothTime = (state is FreeLookMapState || state is AdversaryHierarchyState || inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse) ? freeLookSmoothTime : cameraFollowSmoothTime;

            // camCurrentVelocity carries SmoothDamp's velocity between frames, and the speed limit
            // is effectively removed.
            if (useSmoothing)
                terrainCamera.Position = Vector3.SmoothDamp(terrainCamera.Position, camPoint, ref camCurrentVelocity, smoothTime: smoothTime, maxSpeed: float.MaxValue, deltaTime: Time.deltaTime);
            else
                terrainCamera.Position = camPoint;

            // The UI world camera copies the terrain camera before shake is added, so UI elements
            // do not shake.
            uiWorldCamera.Position = terrainCamera.Position;
            uiWorldCamera.transform.rotation = terrainCamera.transform.rotation;

            terrainCamera.Position += cameraShakeVector;

            // Removes the previous frame's parallax offset from the world camera, recomputes it
            // and adds it back, so offsets never build up. For example, factor 0.1 and focal point
            // (10, 0, 0) give an offset of (1, 0, 0).
            if (WorldController != null && worldParallaxEnabled)
            {
                WorldController.SetCameraFocalPoint(WorldController.GetCameraFocalPoint() - worldPositionParallax);
                worldPositionParallax = GetCameraFocalPoint() * worldCameraParallaxFactor;
                WorldController.SetCameraFocalPoint(WorldController.GetCameraFocalPoint() + worldPositionParallax);
            }
            else
                worldPositionParallax = Vector3.zero;
        }
        #endregion

        /// <summary>
        /// Static camera and scaler references shared by the map classes are assigned first, so
        /// those classes can read them.
        /// </summary>
        private void Awake()
        {
            MapAnimation.mapScaler = mapScaler;
            MapAnimationSequenceController.mapScaler = mapScaler;
            MapPointLightController.cameraTransform = terrainCamera.transform;
            MapActor.mapScaler = mapScaler;
            MapActor.cameraTransform = terrainCamera.transform;
            SuperObject.cameraTransform = terrainCamera.transform;
            MapHeightController.cameraTransform = terrainCamera.transform;
            MapWorldUIRotator.cameraTransform = terrainCamera.transform;
            MapParallaxController.cameraFocalPoint = cameraFocalPoint;

            TogglePostProcessing();

            // Starts in the closed state with the map hidden.
            State = new ClosedMapState(this);
            ToggleMap(false);

            taskInfoPanel.SetInputListener(inputListener, "UIConfirm");
            doorInfoPanel.SetInputListener(inputListener, "UIConfirm");
            squadInfoPanel.SetInputListener(inputListener, "UIConfirm", "ShowNodeDetails");

            // Overlay panels start hidden with zero fade time, so they are hidden at once.
            freeLookDisplay.SetVisible(false, 0f);
            rebelInfluencePanel.SetVisible(false, 0f);
            rebelInfluenceBlackoutPanel.SetVisible(false, 0f);
            mouseTargetIndicator.SetVisible(false, 0f);
            rebelBaseMapActor.ToggleVisible(false);

            squadPerkActivatePanel.SetInputListener(inputListener);
            squadPerkActivatePanel.SetInputListener(inputListener);
            heroPerkPurchasePanel.SetInputListener(inputListener);

            // Empties the adversary pool before game handlers connect, so the pool starts empty.
            adversaryActorPool.Clear<SquadMapActor>();

            ConnectGameHandlers();
        }

        /// <summary>
        /// Marks the controller destroyed and drops its state before stopping any map load and
        /// unloading, then disconnects from the game.
        /// </summary>
        private void OnDestroy()
        {
            destroyed = true;
            State = null;

            StopLoadMap();
            UnloadMap();
            DisconnectGameHandlers();
        }

        /// <summary>
        /// Each subscription is followed by a replay of current game state, such as an active
        /// cinematic, the player squad, existing enemy squads and merchants, and an active mission
        /// or combat. This lets a controller connected mid-game catch up.
        /// </summary>
        protected override void OnGameConnected(SRRWGame game)
        {
            game.EventDirector.OnCinematicTriggered += OnCinematicTriggered;
            game.EventDirector.OnLookAtTask += OnEventLookAtTask;

            if (game.EventDirector.HasActiveCinematic)
                OnCinematicTriggered(game.EventDirector.ActiveCinematic);

            game.OnPlayerSquadConnected += OnPlayerSquadConnected;
            game.OnPlayerSquadDisconnected += OnPlayerSquadDisconnected;

            if (game.IsPlayerSquadSet())
                OnPlayerSquadConnected(game.PlayerSquad);

            game.OnChangeMap += OnChangeMap;

            game.OnEnemySquadAdded += OnEnemySquadAdded;
            game.OnEnemySquadRemoved += OnEnemySquadRemoved;
            foreach (var squad in game.ActiveEnemySquads)
                OnEnemySquadAdded(squad);

            game.OnMerchantAdded += OnMerchantAdded;
            game.OnMerchantRemoved += OnMerchantRemoved;
            foreach (var merchant in game.ActiveMerchants)
                OnMerchantAdded(merchant);

            game.OnMissionConnected += OnMissionConnected;
            game.OnMissionDisconnected += OnMissionDisconnected;

            if (game.IsOnMission())
                OnMissionConnected(game.ActiveMission);

            game.OnCombatConnected += OnCombatConnected;
            game.OnCombatDisconnected += OnCombatDisconnected;

            if (game.IsInCombat())
            {
                // skipCombatIntro is true only while the existing combat is replayed; it is
                // cleared right after.
                skipCombatIntro = true;
                OnCombatConnected(game.ActiveCombat);
                skipCombatIntro = false;
            }

            // When a camaraderie game is already running, skipCampingIntro is set; nothing here
            // clears it.
            if (Game.CurrentCamaraderieGame != null)
                skipCampingIntro = true;

            // The map loads only if no load is running, no composition exists, a mission is active
            // and this component is active and enabled.
            if (loadMapCoroutine == null && currentMapComposition == null && Game.IsOnMission() && isActiveAndEnabled)
                StartCoroutine(LoadMap(Game.ActiveMission.Map));

            if (game.InRebelBase)
                MapController.ShowRebelBase();

            game.OnPlayerVisibilityChanged += OnPlayerVisibilityChanged;
            // Applies the current player visibility at once instead of waiting for the next change
            // event.
            OnPlayerVisibilityChanged(game.IsPlayerVisible);

            game.OnCamaraderieGameAllowed += OnCamaraderieGameAllowed;
        }

        /// <summary>
        /// Mirrors OnGameConnected. It unsubscribes, then tears down the player squad, enemy
        /// squads, merchants and mission that are still active. Combat and cinematics are not
        /// replayed here.
        /// </summary>
        protected override void OnGameDisconnected(SRRWGame game)
        {
            game.EventDirector.OnCinematicTriggered -= OnCinematicTriggered;
            game.EventDirector.OnLookAtTask -= OnEventLookAtTask;

            game.OnPlayerSquadConnected -= OnPlayerSquadConnected;
            game.OnPlayerSquadDisconnected -= OnPlayerSquadDisconnected;

            if (game.IsPlayerSquadSet())
                OnPlayerSquadDisconnected(game.PlayerSquad);

            game.OnChangeMap -= OnChangeMap;

            game.OnEnemySquadAdded -= OnEnemySquadAdded;
            game.OnEnemySquadRemoved -= OnEnemySquadRemoved;
            foreach (var squad in game.ActiveEnemySquads)
                OnEnemySquadRemoved(squad);

            game.OnMerchantAdded -= OnMerchantAdded;
            game.OnMerchantRemoved -= OnMerchantRemoved;
            foreach (var merchant in game.ActiveMerchants)
                OnMerchantRemoved(merchant);

            game.OnMissionConnected -= OnMissionConnected;
            game.OnMissionDisconnected -= OnMissionDisconnected;

            if (game.IsOnMission())
                OnMissionDisconnected(game.ActiveMission);

            game.OnCombatConnected -= OnCombatConnected;
            game.OnCombatDisconnected -= OnCombatDisconnected;

            game.OnPlayerVisibilityChanged -= OnPlayerVisibilityChanged;

            game.OnCamaraderieGameAllowed -= OnCamaraderieGameAllowed;
        }

        /// <summary>
        /// A cinematic is played only while this component is active and enabled; otherwise the
        /// trigger is ignored.
        /// </summary>
        private void OnCinematicTriggered(MapCinematic cinematic)
        {
            if (isActiveAndEnabled)
                StartCoroutine(PlayCinematic(cinematic));
        }

        /// <summary>
        /// Event look-at requests jump the camera to the task at once.
        /// </summary>
        private void OnEventLookAtTask(MapTask task)
        {
            LookAtTaskImmediately(task);
        }
    }
}
