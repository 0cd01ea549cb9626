/*
 * Handles what happens when the player's map actor reaches tasks, squads and merchants, and
 * defines the short-lived map states that follow from those meetings. OpenedMapState turns each
 * meeting into either an info panel (non-keyboard/mouse input) or a direct action such as
 * performing a task or opening a merchant, when the player walked to something they clicked.
 * ProcessingMapState runs while the game is loading, waiting or running events or cinematics. It
 * serves the game's requests to move actors, load or remove tasks, squads and merchants, and pick
 * camera targets, then returns to OpenedMapState once every blocker has cleared during a mission.
 * The squad-perk states form a chain: a confirmation popup, then an optional panel of further
 * unlocks, then RebelBaseActivateSquadPerkState, with the building type passed along. Each state
 * hooks its input and UI events in OnEnter and removes the same handlers in OnExit, so every state
 * change through mapController.State relies on that pairing.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Map;
using static Peltetix.SRRW.Engine.Unit;
using Peltetix.SRRW.Graphics;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Peltetix.SRRW.Engine.Map.MapTask;

namespace Peltetix.SRRW.UI
{
    public partial class MapController : GameMonoBehaviour
    {
        #region Classes

        #region Map States

        public partial class OpenedMapState : MapState
        {
            /// <summary>
            /// Finds the collider that belongs to the task actor the player entered and forwards it
            /// to the point or door entry handler. Core tasks use their area's single core point.
            /// Area tasks look up the task point by their own ReferenceID. Door tasks use the
            /// collider stored under the door's ReferenceID in the door's own area. Layer tasks
            /// have no point of their own, so they use their parent task's area and ReferenceID.
            /// Any other type is ignored. The dictionary lookups throw if the current composition
            /// has no entry for that ReferenceID.
            /// </summary>
            private void OnPlayerEnterTask(TaskMapActor taskMapActor)
            {
                MapTask task = taskMapActor.Task;
                switch (task.MapTaskData.Type)
                {
                    default:
                        break;
                    case TaskType.Core:
                        Graphics.MapArea mapAreaWhereCoreTaskIs = mapController.currentMapComposition.GetArea(task.MapArea.ID);

                        OnPlayerEnterMapTaskPoint(mapAreaWhereCoreTaskIs.corePoint.collider);
                        break;
                    case TaskType.Area:
                        MapTaskPoint taskPointWhereAreaTaskIs = mapController.currentMapComposition.GetArea(task.MapArea.ID).taskPointsByReferenceID[task.ReferenceID];

                        OnPlayerEnterMapTaskPoint(taskPointWhereAreaTaskIs.collider);
                        break;
                    case TaskType.Door:
                        MapDoorCollider doorColliderWhereDoorTaskIs = mapController.currentMapComposition.GetArea(task.MapDoor.MapArea.ID).doorCollidersByReferenceID[task.MapDoor.ReferenceID];
                        OnPlayerEnterMapDoor(doorColliderWhereDoorTaskIs);
                        break;
                    case TaskType.Layer:
                        MapTaskPoint taskPointWhereAreaTaskIsOfLayerTask = mapController.currentMapComposition.GetArea(task.MapParentTask.MapArea.ID).taskPointsByReferenceID[task.MapParentTask.ReferenceID];
                        OnPlayerEnterMapTaskPoint(taskPointWhereAreaTaskIsOfLayerTask.collider);
                        break;
                }
            }

            /// <summary>
            /// Mirrors OnPlayerEnterTask with the same lookup for each task type, but calls the
            /// exit handlers. Both switches must resolve the same collider for a task, or enter and
            /// exit would be paired on different points.
            /// </summary>
            private void OnPlayerExitTask(TaskMapActor taskMapActor)
            {
                MapTask task = taskMapActor.Task;
                switch (task.MapTaskData.Type)
                {
                    default:
                        break;
                    case TaskType.Core:
                        Graphics.MapArea mapAreaWhereCoreTaskIs = mapController.currentMapComposition.GetArea(task.MapArea.ID);
                        OnPlayerExitMapTaskPoint(mapAreaWhereCoreTaskIs.corePoint.collider);
                        break;
                    case TaskType.Area:
                        MapTaskPoint taskPointWhereAreaTaskIs = mapController.currentMapComposition.GetArea(task.MapArea.ID).taskPointsByReferenceID[task.ReferenceID];
                        OnPlayerExitMapTaskPoint(taskPointWhereAreaTaskIs.collider);
                        break;
                    case TaskType.Door:
                        MapDoorCollider doorColliderWhereDoorTaskIs = mapController.currentMapComposition.GetArea(task.MapDoor.MapArea.ID).doorCollidersByReferenceID[task.MapDoor.ReferenceID];
                        OnPlayerExitMapDoor(doorColliderWhereDoorTaskIs);
                        break;
                    case TaskType.Layer:
                        MapTaskPoint taskPointWhereAreaTaskIsOfLayerTask = mapController.currentMapComposition.GetArea(task.MapParentTask.MapArea.ID).taskPointsByReferenceID[task.MapParentTask.ReferenceID];
                        OnPlayerExitMapTaskPoint(taskPointWhereAreaTaskIsOfLayerTask.collider);
                        break;
                }
            }

            /// <summary>
            /// Hooks the area task's layer-task events so the info panel follows layer changes
            /// while the player stands here. OnAreaTaskRemovedFromCurrentTaskPoint removes these
            /// handlers again. Without that, they would keep refreshing the panel for a task the
            /// player has left.
            /// </summary>
            private void OnAreaTaskAssignedToCurrentTaskPoint(MapTask areaTask)
            {
                areaTask.OnAssignedLayerTask += OnAssignedLayerTaskToCurrentAreaTask;
                areaTask.OnResolvedLayerTask += OnResolvedLayerTaskOnCurrentAreaTask;

                // Only non-keyboard/mouse input shows the panel, and only for a task that isn't
                // hidden. The panel is placed at the current interactable's collider position.
                // Keyboard/mouse input, or a hidden task, hides it instead.
                if (!areaTask.Hidden && mapController.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    mapController.taskInfoPanel.Configure(areaTask, mapController.playerMapActor.Interactor.CurrentInteractable.ColliderPosition);
                    mapController.taskInfoPanel.Show();
                } else
                {
                    mapController.taskInfoPanel.Hide();
                }
                // The task is performed automatically only when all of these hold: keyboard/mouse
                // input, the interactable the player entered is the one they clicked, that click
                // was allowed to perform a task, and no combat is running. If any one fails, the
                // player has merely walked onto the point.
                if (mapController.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse && areaTask != null && lastClickedInteractable == lastPlayerEnteredInteractable && canPlayerPerformTaskAtLastClickedInteractable && !mapController.Game.IsInCombat())
                {
                    lastClickedInteractable = null; //resets the lastClickedInteractable to make sure a task doesnt get resolved twice(once by a mouse input, another through this)
                    // A layer task attached to the area task takes priority, so the area task
                    // itself is performed only when it has no layer task.
                    if (areaTask.LayerTask != null)
                    {
                        mapController.Game.PerformTask(areaTask.LayerTask);
                    }
                    else
                    {
                        mapController.Game.PerformTask(areaTask);
                    }
                }
            }

            /// <summary>
            /// Removes exactly the two handlers that were added on assignment, then hides the panel
            /// whatever task was shown.
            /// </summary>
            private void OnAreaTaskRemovedFromCurrentTaskPoint(MapTask areaTask)
            {
                areaTask.OnAssignedLayerTask -= OnAssignedLayerTaskToCurrentAreaTask;
                areaTask.OnResolvedLayerTask -= OnResolvedLayerTaskOnCurrentAreaTask;
                mapController.taskInfoPanel.Hide();
            }

            /// <summary>
            /// Assigning and removing core tasks both rebuild the panel state from the full current
            /// set that is passed in.
            /// </summary>
            private void OnCoreTaskAssignedToCurrentTaskPoint(IEnumerable<MapTask> coreTasks)
            {
                RefreshCoreTask(coreTasks);
            }

            private void OnCoreTaskRemovedFromCurrentTaskPoint(IEnumerable<MapTask> coreTasks)
            {
                RefreshCoreTask(coreTasks);
            }

            /// <summary>
            /// With non-keyboard/mouse input, the first task in the sequence that isn't hidden
            /// configures and shows the panel, and the method returns. For example, the sequence
            /// [hidden A, visible B, visible C] shows B. If there is no visible task, or the
            /// sequence is empty, the panel is hidden.
            /// </summary>
            private void RefreshCoreTask(IEnumerable<MapTask> coreTasks)
            {
                if (mapController.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    foreach (MapTask coreTask in coreTasks)
                    {
                        if (!coreTask.Hidden)
                        {
                            mapController.taskInfoPanel.Configure(coreTask, mapController.playerMapActor.Interactor.CurrentInteractable.ColliderPosition); //use interactable position because that is where the raycast collided with last
                            mapController.taskInfoPanel.Show();
                            return;
                        }
                    }
                    mapController.taskInfoPanel.Hide();
                }
                else
                {
                    // With keyboard/mouse input, the panel is left as it is. The test inside the
                    // loop does not depend on coreTask, so when it holds, only the first task in
                    // the sequence is acted on. Its layer task is performed if it has one,
                    // otherwise the task itself. When the test fails, nothing is performed, and an
                    // empty sequence does nothing.
                    foreach (MapTask coreTask in coreTasks)
                    {
                        if (lastClickedInteractable == lastPlayerEnteredInteractable && canPlayerPerformTaskAtLastClickedInteractable)
                        {
                            if (coreTask.LayerTask != null)
                            {
                                mapController.Game.PerformTask(coreTask.LayerTask);
                            } else
                            {
                                mapController.Game.PerformTask(coreTask);
                            }
                            return;
                        }
                    }
                }
            }

            /// <summary>
            /// Assigning and resolving a layer task both just refresh the panel that is already
            /// configured for the current area task.
            /// </summary>
            private void OnAssignedLayerTaskToCurrentAreaTask(MapTask layerTask)
            {
                mapController.taskInfoPanel.Refresh();
            }

            private void OnResolvedLayerTaskOnCurrentAreaTask(MapTask layerTask)
            {
                mapController.taskInfoPanel.Refresh();
            }

            /// <summary>
            /// A squad whose current behaviour attacks the player is engaged at once instead of
            /// showing its info panel. An actor with no squad is ignored.
            /// </summary>
            private void OnPlayerEnterSquad(SquadMapActor squadMapActor)
            {
                if (squadMapActor.Squad != null)
                {
                    if (squadMapActor.Squad.CurrentMapSquadBehaviour.attackPlayer)
                    {
                        mapController.Game.PlayerSquad.EngageSquad(squadMapActor.Squad);
                    }
                    else
                    {
                        mapController.squadInfoPanel.Configure(squadMapActor.Squad, squadMapActor.Position);
                        mapController.squadInfoPanel.Show();
                    }
                }
            }

            private void OnPlayerExitSquad(SquadMapActor squadMapActor)
            {
                // A null actor, squad or behaviour falls through to hiding the squad panel. Only a
                // squad whose current behaviour attacks the player is disengaged. The branch
                // depends on the behaviour at exit time, which can differ from the one seen on
                // entry.
                if (squadMapActor?.Squad?.CurrentMapSquadBehaviour != null && squadMapActor.Squad.CurrentMapSquadBehaviour.attackPlayer)
                {
                    mapController.Game.PlayerSquad.DisengageSquad();
                }
                else
                {
                    mapController.squadInfoPanel.Hide();
                }
            }

            /// <summary>
            /// Records the merchant so OnShowMerchantScreen can open it later. If the player
            /// clicked this merchant with keyboard/mouse and walked to it, its screen opens at
            /// once. In every other case, the merchant's info panel is shown at the actor's
            /// position.
            /// </summary>
            private void OnPlayerEnterMerchant(MerchantActor merchantActor)
            {
                currentMerchant = merchantActor?.Merchant;
                if (mapController.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse && lastClickedInteractable == merchantActor)
                {
                    mapController.GameMenuController.SetMerchant(currentMerchant);
                    OnShowMerchantScreen();
                }
                else
                {
                    mapController.merchantInfoPanel.Configure(currentMerchant, merchantActor.Position);
                    mapController.merchantInfoPanel.Show();
                }
            }

            private void OnPlayerExitMerchant(MerchantActor merchantActor)
            {
                // Clearing the merchant makes OnShowMerchantScreen do nothing until another
                // merchant is entered.
                currentMerchant = null;
                mapController.merchantInfoPanel.Hide();
            }

            /// <summary>
            /// Moves to the merchant choice state only while a merchant is current, so a request
            /// after leaving the merchant is ignored.
            /// </summary>
            private void OnShowMerchantScreen()
            {
                if (currentMerchant != null)
                {
                    mapController.State = new MapMerchantMultiChoiceState(mapController, currentMerchant);
                }
            }

            /// <summary>
            /// Reads the door's destination area ID and looks it up on the current map. On a miss
            /// it logs the map and area IDs and returns null, so callers must handle a null area.
            /// </summary>
            private Map.MapArea GetDoorDestinationMapArea(MapDoorCollider doorCollider)
            {
                string destinationAreaID = doorCollider.GetDestinationAreaID();
                if (!mapController.currentMap.Areas.Has(destinationAreaID))
                {
                    Debug.LogErrorFormat("The map {0} doesn't have an area with ID {1}.", mapController.currentMap.ID, destinationAreaID);
                    return null;
                }

                return mapController.currentMap.Areas[destinationAreaID];
            }
        }

        /// <summary>
        /// Serves map requests while the game is busy. Most overrides act immediately and end with
        /// yield break, so their coroutine completes in a single step. Only the methods that wait
        /// for task actors, a map composition or a timed delay span several frames.
        /// </summary>
        public class ProcessingMapState : MapState
        {
            /// <summary>
            /// Starts true and is cleared by each LookAt request.
            /// </summary>
            private bool dontFollowPlayerUntilMove;

            /// <summary>
            /// The camera target comes from the latest LookAt request. lookAtTask and lookAtSquad
            /// are set only when an actor for that task or squad was found.
            /// </summary>
            private CameraLookAtTarget cameraLookAtTarget;
            private TaskMapActor lookAtTask;
            private SquadMapActor lookAtSquad;

            public ProcessingMapState(MapController mapController)
                : base(mapController)
            {
                dontFollowPlayerUntilMove = true;
            }

            /// <summary>
            /// Each of the four completion events reruns FinishProcessingState, so whichever
            /// blocker clears last triggers the state switch. Player movement is zeroed so the
            /// actor stops while processing. The check runs once immediately as well: if nothing is
            /// pending when the state starts, no event would arrive to end it.
            /// </summary>
            public override void OnEnter()
            {
                mapController.Game.OnLoadingStateChanged += Game_OnLoadingStateChanged;
                mapController.Game.OnFinishedWaiting += Game_OnFinishedWaiting;
                mapController.Game.EventDirector.OnFinishedEventTriggers += EventDirector_OnFinishedEventTriggers;
                mapController.Game.EventDirector.OnCinematicFinished += EventDirector_OnCinematicFinished;
                mapController.playerMapActor.UpdateMovement(Vector2.zero);

                FinishProcessingState();
            }

            public override void OnExit()
            {
                // Unhooks the same four handlers. If any stayed hooked, this replaced state would
                // keep trying to switch the map state after it was left.
                mapController.Game.OnLoadingStateChanged -= Game_OnLoadingStateChanged;
                mapController.Game.OnFinishedWaiting -= Game_OnFinishedWaiting;
                mapController.Game.EventDirector.OnFinishedEventTriggers -= EventDirector_OnFinishedEventTriggers;
                mapController.Game.EventDirector.OnCinematicFinished -= EventDirector_OnCinematicFinished;
            }

            public override IEnumerator CloseMap()
            {
                yield return DoCloseMap();
            }

            public override IEnumerator ChangeMap(Map map)
            {
                yield return mapController.LoadMap(map);
            }

            public override IEnumerator OpenAdversaryHierarchy(bool idleOnComplete, bool closeOnComplete)
            {
                yield return DoOpenAdversaryHierarchy(idleOnComplete, closeOnComplete);
            }

            public override IEnumerator OpenRebelBase()
            {
                yield return DoOpenRebelBase();
            }


            public override IEnumerator LookAtPlayer()
            {
                cameraLookAtTarget = CameraLookAtTarget.Player;
                dontFollowPlayerUntilMove = false;
                yield break;
            }

            /// <summary>
            /// Falls back to the player as camera target when GetTaskActor returns null for the
            /// task, for example when the task has no actor loaded.
            /// </summary>
            public override IEnumerator LookAtTask(MapTask task)
            {
                lookAtTask = mapController.GetTaskActor(task);

                cameraLookAtTarget = lookAtTask != null ? CameraLookAtTarget.Task : CameraLookAtTarget.Player;
                dontFollowPlayerUntilMove = false;

                yield break;
            }

            /// <summary>
            /// Uses the same fallback for squads: a squad without an enemy actor makes the camera
            /// look at the player.
            /// </summary>
            public override IEnumerator LookAtSquad(Squad squad)
            {
                lookAtSquad = mapController.GetEnemySquadActor(squad);

                cameraLookAtTarget = lookAtSquad != null ? CameraLookAtTarget.Squad : CameraLookAtTarget.Player;
                dontFollowPlayerUntilMove = false;

                yield break;
            }

            /// <summary>
            /// Hands control to a cinematic state instead of playing the cinematic inside this
            /// state.
            /// </summary>
            public override IEnumerator PlayCinematic(MapCinematic cinematic)
            {
                mapController.State = new CinematicMapState(mapController, cinematic);
                yield break;
            }

            /// <summary>
            /// Two overloads queue a pending area task, one given a map and one given a single area
            /// of a map. Each simply hands the task data to the controller.
            /// </summary>
            public override IEnumerator AddPendingAreaTask(Map map, MapTaskData taskData)
            {
                mapController.LoadPendingAreaTask(map, taskData);
                yield break;
            }

            public override IEnumerator AddPendingAreaTask(Map.MapArea area, MapTaskData taskData)
            {
                mapController.LoadPendingAreaTask(area, taskData);
                yield break;
            }

            /// <summary>
            /// Waits until the task's actor has finished loading before removing it, so the removal
            /// never acts on an actor that is still loading. The other resolve and change methods
            /// below follow the same order.
            /// </summary>
            public override IEnumerator ResolveAreaTask(MapTask task)
            {
                yield return WaitWhileTaskMapActorIsLoading(task);

                mapController.RemoveAreaTask(task);
            }

            public override IEnumerator ClaimArea(Map.MapArea area)
            {
                mapController.RevealAreaBlockingTasks(area);
                yield break;
            }

            public override IEnumerator AssignDoorTask(MapTask task)
            {
                mapController.LoadDoorTask(task);
                yield break;
            }

            public override IEnumerator ResolveDoorTask(MapTask task)
            {
                yield return WaitWhileTaskMapActorIsLoading(task);

                mapController.RemoveDoorTask(task);
            }
            public override IEnumerator AssignLayerTask(MapTask task)
            {
                mapController.LoadLayerTask(task);
                yield break;
            }
            public override IEnumerator ResolveLayerTask(MapTask task)
            {
                yield return WaitWhileTaskMapActorIsLoading(task);

                mapController.RemoveLayerTask(task);
            }

            /// <summary>
            /// Applies the task's current State after any load has finished.
            /// </summary>
            public override IEnumerator ChangeTaskState(MapTask task)
            {
                yield return WaitWhileTaskMapActorIsLoading(task);
                mapController.SetTaskState(task, task.State);
            }

            public override IEnumerator ChangeTaskIcon(MapTask task, string icon)
            {
                yield return WaitWhileTaskMapActorIsLoading(task);
                yield return mapController.SetTaskIcon(task, icon);
            }

            /// <summary>
            /// Checks once per frame. The loop ends at once if no actor exists for the task, so a
            /// task without an actor never blocks. For example, an actor with IsLoading true for
            /// three frames delays the caller by three frames.
            /// </summary>
            private IEnumerator WaitWhileTaskMapActorIsLoading(MapTask task)
            {
                while (mapController.taskMapActors.ContainsKey(task) && mapController.taskMapActors[task].IsLoading)
                {
                    yield return null;
                }
            }

            /// <summary>
            /// Returns without doing anything when there is no player actor. Otherwise it waits
            /// frame by frame until a map composition exists, places the player in the area, and
            /// then centres the camera on the player's new position.
            /// </summary>
            public override IEnumerator PlacePlayerInArea(Map.MapArea area)
            {
                if (this.mapController.playerMapActor == null)
                {
                    yield break;
                }
                while (this.mapController.currentMapComposition == null)
                {
                    yield return null;
                }

                this.mapController.PlaceActorAtPosition(this.mapController.playerMapActor, area);
                this.mapController.SetCameraFocalPoint(this.mapController.playerMapActor.Position);
            }

            public override IEnumerator PlacePlayerAtTask(MapTask task)
            {
                if (this.mapController.playerMapActor == null)
                {
                    yield break;
                }
                while (this.mapController.currentMapComposition == null)
                {
                    yield return null;
                }

                this.mapController.PlaceActorAtPosition(this.mapController.playerMapActor, task);
                this.mapController.SetCameraFocalPoint(this.mapController.playerMapActor.Position);
            }

            /// <summary>
            /// Chooses the destination in this order: the task if given, then the door, then the
            /// target area. The camera then centres on wherever the player was placed.
            /// </summary>
            public override IEnumerator FastTravelPlayer(Map.MapArea from, Map.MapArea to, MapDoor door, MapTask task)
            {
                if (this.mapController.playerMapActor == null)
                {
                    yield break;
                }
                while (this.mapController.currentMapComposition == null)
                {
                    yield return null;
                }

                if (task != null)
                {
                    this.mapController.PlaceActorAtPosition(this.mapController.playerMapActor, task);
                }
                else if (door != null)
                {
                    this.mapController.PlaceActorAtPosition(this.mapController.playerMapActor, door);
                }
                else
                {
                    this.mapController.PlaceActorAtPosition(this.mapController.playerMapActor, to);
                }
                this.mapController.SetCameraFocalPoint(this.mapController.playerMapActor.Position);
            }

            /// <summary>
            /// Places the player at the door on the far side of the given door. It finds that
            /// door's collider in the current composition and takes the door of its paired
            /// collider.
            /// </summary>
            public override IEnumerator MovePlayerToAreaThroughDoor(MapDoor door, Map.MapArea area, MapDoor destinationDoor, Squad.DoorTravelType doorTravelType)
            {
                if (this.mapController.playerMapActor == null)
                {
                    yield break;
                }

                MapDoor sourceDoor = this.mapController.currentMapComposition.GetArea(door.MapArea.ID).doorCollidersByReferenceID[door.ReferenceID].GetOtherDoorCollider().Door;

                this.mapController.PlaceActorAtPosition(this.mapController.playerMapActor, sourceDoor);
                yield break;
            }

            /// <summary>
            /// Squads that have no enemy actor are skipped, so only loaded squads are unloaded.
            /// </summary>
            public override IEnumerator RemoveEnemySquadFromMap(Squad squad)
            {
                if (!mapController.enemySquadActors.ContainsKey(squad))
                {
                    yield break;
                }

                mapController.UnloadEnemySquad(squad);
                yield break;
            }

            /// <summary>
            /// Each enemy-squad request gets the squad's actor from LoadEnemySquad and then places
            /// that actor at the target: an area, a door, a task or the player's actor.
            /// </summary>
            public override IEnumerator PlaceEnemySquadInArea(Squad squad, Map.MapArea area)
            {
                SquadMapActor squadActor = this.mapController.LoadEnemySquad(squad);
                this.mapController.PlaceActorAtPosition(squadActor, area);

                yield break;
            }

            public override IEnumerator MoveEnemySquadToAreaThroughDoor(Squad squad, MapDoor door, Map.MapArea area, MapDoor destinationDoor)
            {
                // Uses the same paired-collider lookup as player door travel, so the squad appears
                // on the far side of the given door.
                MapDoor sourceDoor = mapController.currentMapComposition.GetArea(door.MapArea.ID).doorCollidersByReferenceID[door.ReferenceID].GetOtherDoorCollider().Door;

                SquadMapActor squadActor = this.mapController.LoadEnemySquad(squad);
                this.mapController.PlaceActorAtPosition(squadActor, sourceDoor);

                yield break;
            }

            public override IEnumerator MoveEnemySquadToDoor(Squad squad, MapDoor door)
            {
                SquadMapActor squadActor = this.mapController.LoadEnemySquad(squad);
                this.mapController.PlaceActorAtPosition(squadActor, door);
                yield break;
            }

            public override IEnumerator MoveEnemySquadToTask(Squad squad, MapTask task)
            {
                SquadMapActor squadActor = this.mapController.LoadEnemySquad(squad);
                this.mapController.PlaceActorAtPosition(squadActor, task);
                yield break;
            }

            public override IEnumerator MoveEnemySquadToPlayer(Squad squad)
            {
                SquadMapActor squadActor = this.mapController.LoadEnemySquad(squad);
                this.mapController.PlaceActorAtPosition(squadActor, mapController.playerMapActor);
                yield break;
            }

            /// <summary>
            /// Both spawn requests simply hand the merchant to LoadMerchant.
            /// </summary>
            public override IEnumerator SpawnMerchantAtTask(Merchant merchant, MapTask task)
            {
                mapController.LoadMerchant(merchant);
                yield break;
            }

            public override IEnumerator SpawnMerchantAtPlayer(Merchant merchant)
            {
                mapController.LoadMerchant(merchant);
                yield break;
            }

            public override IEnumerator RemoveMerchant(Merchant merchant)
            {
                mapController.UnloadMerchant(merchant);
                yield break;
            }

            /// <summary>
            /// Starting the mission clock replaces this state with the clock-moving state.
            /// </summary>
            public override IEnumerator BeginMovingMissionClock()
            {
                mapController.State = new ClockMovingMapState(mapController);
                yield break;
            }

            /// <summary>
            /// Shows the gained traits and holds IsIdle false for half a second. Code that polls
            /// IsIdle therefore waits for the trait text before moving on.
            /// </summary>
            public override IEnumerator ShowSquadGainedTraits(Squad squad, string[] traits)
            {
                mapController.traitTextController.ShowSquadGainedTraits(squad, traits);
                IsIdle = false;
                yield return Tools.GetPooledWaitForSeconds(0.5f);
                IsIdle = true;
            }

            #region Event Handler

            /// <summary>
            /// Only the change to "not loading" triggers a check. The change to "loading" can't end
            /// processing.
            /// </summary>
            private void Game_OnLoadingStateChanged(bool state)
            {
                if (!state)
                {
                    FinishProcessingState();
                }
            }
            private void Game_OnFinishedWaiting()
            {
                FinishProcessingState();
            }

            private void EventDirector_OnFinishedEventTriggers()
            {
                FinishProcessingState();
            }

            private void EventDirector_OnCinematicFinished()
            {
                FinishProcessingState();
            }

            #endregion Event Handler

            /// <summary>
            /// Leaves processing only when all five blockers are clear: loading, waiting, an active
            /// event, an active cinematic and pending events. Even then it switches only during a
            /// mission. For example, if loading ends while an event is still pending, nothing
            /// happens. Once the event triggers finish, their handler runs this check again and
            /// opens the map. Outside a mission the state stays as it is.
            /// </summary>
            private void FinishProcessingState()
            {
                if ((!mapController.Game.IsLoading) && (!mapController.Game.Waiting) && (!mapController.Game.EventDirector.HasActiveEvent) && (!mapController.Game.EventDirector.HasActiveCinematic) && !mapController.Game.EventDirector.HasPendingEvents)
                {
                    if (mapController.Game.IsOnMission())
                    {
                        mapController.State = new OpenedMapState(mapController, false);
                    }
                }
            }
        }

        /// <summary>
        /// Asks the player to confirm a squad perk. Accepting activates the perk; accepting or
        /// declining then leads on through Done.
        /// </summary>
        public class RebelBaseActivateSquadPerkConfirmationState : MapState
        {
            private MetaPurchasedUnlockData metaPurchaseUnlockData;
            private SquadPerkData squadPerk;
            private string returnBuildingType;
            /// <summary>
            /// Unlock entries shown after the choice is made. An empty list goes straight back to
            /// the perk state, while a null list would throw in Done.
            /// </summary>
            private List<string> furtherUnlocks;

            public RebelBaseActivateSquadPerkConfirmationState(MapController mapController, MetaPurchasedUnlockData metaPurchaseUnlockData, SquadPerkData squadPerk, string returnBuildingType, List<string> furtherUnlocks)
                : base(mapController)
            {
                this.metaPurchaseUnlockData = metaPurchaseUnlockData;
                this.squadPerk = squadPerk;
                this.returnBuildingType = returnBuildingType;
                this.furtherUnlocks = furtherUnlocks;
            }

            /// <summary>
            /// Turns on map input and sends directional, confirm and back input to the popup's
            /// buttons. Option 1 accepts and option 2 declines. Highlights are cleared first. Only
            /// non-keyboard/mouse input then highlights the right button, which is also the one
            /// Back selects.
            /// </summary>
            public override void OnEnter()
            {
                mapController.GameController.ToggleMapInputListener(true);
                mapController.inputListener.OnDirectionalInput += InputListener_OnDirectionalInput;
                mapController.inputListener.OnConfirm += InputListener_OnConfirm;
                mapController.inputListener.OnBack += InputListener_OnBack;
                mapController.simpleDialogPopup.OnOption1Selected += OnAccept;
                mapController.simpleDialogPopup.OnOption2Selected += OnDecline;
                mapController.simpleDialogPopup.ConfigureAndShow(mapController.GameController.GetUIString("rebelBaseActivateSquadPerkPopupTitle"), mapController.GameController.GetUIString("rebelBaseActivateSquadPerkPopupMessage"),
                    mapController.GameController.GetUIString("rebelBaseActivateSquadPerkPopupConfirmButton"), mapController.GameController.GetUIString("rebelBaseActivateSquadPerkPopupCancelButton"));
                mapController.simpleDialogPopup.ButtonGroup.UnhighlightAllButtons();
                if (mapController.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    mapController.simpleDialogPopup.HighlightRightButton();
                }
            }
            public override void OnExit()
            {
                // Turns map input off and removes every handler added in OnEnter, so a later popup
                // shown by another state won't call this state's accept or decline.
                mapController.GameController.ToggleMapInputListener(false);
                mapController.inputListener.OnDirectionalInput -= InputListener_OnDirectionalInput;
                mapController.inputListener.OnConfirm -= InputListener_OnConfirm;
                mapController.inputListener.OnBack -= InputListener_OnBack;
                mapController.simpleDialogPopup.OnOption1Selected -= OnAccept;
                mapController.simpleDialogPopup.OnOption2Selected -= OnDecline;
            }
            /// <summary>
            /// Back selects the right button instead of leaving directly, so it goes through
            /// whatever option that button fires.
            /// </summary>
            private void InputListener_OnBack()
            {
                mapController.simpleDialogPopup.SelectRightButton();
            }
            private void InputListener_OnConfirm()
            {
                // Confirm presses whichever button is highlighted. With keyboard/mouse input
                // nothing is highlighted on entry.
                mapController.simpleDialogPopup.ButtonGroup.SelectHighlightedButton();
            }
            private void InputListener_OnDirectionalInput(Vector2 direction)
            {
                mapController.simpleDialogPopup.ButtonGroup.NavigateTowards(direction);
            }
            /// <summary>
            /// The perk is activated before the state change, so the next state already sees it.
            /// </summary>
            private void OnAccept()
            {
                mapController.Game.ActivateSquadPerk(squadPerk);
                Done();
            }
            private void OnDecline()
            {
                Done();
            }

            /// <summary>
            /// Passes the building type on, either through the unlocks panel when there are further
            /// unlocks or straight back to the perk state.
            /// </summary>
            private void Done()
            {
                if (furtherUnlocks.Count > 0)
                {
                    mapController.State = new RebelBaseActivateSquadPerkShowMoreUnlocksState(mapController, furtherUnlocks, returnBuildingType);
                }
                else
                {
                    mapController.State = new RebelBaseActivateSquadPerkState(mapController, returnBuildingType);
                }
            }

        }

        /// <summary>
        /// Shows the further unlocks after a perk choice. Closing the panel, through its button or
        /// Back, returns to the perk state for the same building type.
        /// </summary>
        public class RebelBaseActivateSquadPerkShowMoreUnlocksState : MapState
        {
            private List<string> furtherUnlocks;
            private string returnBuildingType;

            public RebelBaseActivateSquadPerkShowMoreUnlocksState(MapController mapController, List<string> furtherUnlocks, string returnBuildingType) : base(mapController)
            {
                this.furtherUnlocks = furtherUnlocks;
                this.returnBuildingType = returnBuildingType;
            }

            public override void OnEnter()
            {
                // The panel receives the unlock list before UpdateView. For non-keyboard/mouse
                // input, navigation then moves to the default button so Confirm has a target.
                mapController.GameController.ToggleMapInputListener(true);

                mapController.inputListener.OnConfirm += InputListener_OnConfirm;
                mapController.inputListener.OnBack += InputListener_OnBack;

                mapController.metaPurchaseUnlockUnlockedPanel.CloseButton.OnSelected += CloseButton_OnSelected;

                mapController.metaPurchaseUnlockUnlockedPanel.SetVisible(true);

                mapController.metaPurchaseUnlockUnlockedPanel.SetMetaPurchasedUnlockData(furtherUnlocks);
                mapController.metaPurchaseUnlockUnlockedPanel.UpdateView();
                if (mapController.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    mapController.metaPurchaseUnlockUnlockedPanel.ButtonGroup.NavigateToDefaultButton();
                }
            }

            /// <summary>
            /// Turns map input off, removes the handlers added in OnEnter and hides the panel
            /// before the next state takes over.
            /// </summary>
            public override void OnExit()
            {
                mapController.GameController.ToggleMapInputListener(false);

                mapController.inputListener.OnConfirm -= InputListener_OnConfirm;
                mapController.inputListener.OnBack -= InputListener_OnBack;

                mapController.metaPurchaseUnlockUnlockedPanel.CloseButton.OnSelected -= CloseButton_OnSelected;
                mapController.metaPurchaseUnlockUnlockedPanel.SetVisible(false);
            }

            /// <summary>
            /// Only the selection event (isSelected true) closes the panel. Deselection is ignored.
            /// </summary>
            private void CloseButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    InputListener_OnBack();
                }
            }

            private void InputListener_OnBack()
            {
                mapController.State = new RebelBaseActivateSquadPerkState(mapController, returnBuildingType);
            }

            /// <summary>
            /// Presses the highlighted button. When that is the close button, the press reaches
            /// CloseButton_OnSelected and leaves the same way Back does.
            /// </summary>
            private void InputListener_OnConfirm()
            {
                mapController.metaPurchaseUnlockUnlockedPanel.ButtonGroup.SelectHighlightedButton();
            }
        }

        public partial class RebelBaseActivateSquadPerkState : MapState
        {
            /// <summary>
            /// The building type passed back from the confirmation and unlocks states.
            /// </summary>
            private string buildingType;
            private float purchaseButtonPressedStartTime;
            private bool requirePurchaseButtonPress = true;

            private bool hideActivatePanelOnExit = true;

            /// <summary>
            /// Only the building type comes from the caller. The other fields keep their initial
            /// values.
            /// </summary>
            public RebelBaseActivateSquadPerkState(MapController mapController, string buildingType)
                : base(mapController)
            {
                this.buildingType = buildingType;
            }

        }

        #endregion Map States

        #endregion Classes
    }
}
