/*
 * Nested map states of MapController cover four things: snapping and unit info in the adversary
 * hierarchy, cinematic playback, animating map changes while the mission clock runs, and applying
 * those same changes instantly while the map is closed. Each state changes the mode by assigning a
 * new state to mapController.State. ClockMovingMapState receives map events as coroutine calls. It
 * gives each enemy squad its own animation queue, holds merchant changes until the end, and counts
 * running task actor animations. Once the clock has stopped and nothing is still animating, it
 * applies the merchant changes and hands over to ProcessingMapState. ClosedMapState forwards the
 * same events with the animate flag false and opens the map, the adversary hierarchy or the rebel
 * base.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static Peltetix.SRRW.UI.ControllerSupport;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Adversary;
using static Peltetix.SRRW.Engine.Map;
using Peltetix.SRRW.Graphics;
using Rewired;
using MapArea = Peltetix.SRRW.Engine.Map.MapArea;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Manages the map UI presentation and map clock simulation.
    /// </summary>
    /// <remarks>
    /// This class has multiple states to manage the clock, inputs for different modes (graph vs. free look/adversary hierarchy),
    /// animations, and other things.
    /// </remarks>
    public partial class MapController : GameMonoBehaviour
    {
        #region Mode State Subclasses

        public partial class AdversaryHierarchyState : MapState
        {
            /// <summary>
            /// Returns the XY offset from the hierarchy interactor's collider to the nearest
            /// qualifying interactable, or zero when snapping is off, nothing is found, or the
            /// target is out of range. The squared distance is compared with freeLookSnapRadius as
            /// it stands, so a value of 4 snaps to targets up to a distance of 2.
            /// </summary>
            Vector3 GetOffsetToNearestInteractable()
            {
                // A radius of zero or less turns snapping off, and no search is made.
                if (mapController.freeLookSnapRadius <= 0)
                {
                    return Vector3.zero;
                }

                // A new search runs only while the reticle position is dirty; otherwise the last
                // result is reused. A candidate must satisfy TaskPointRequirement.
                var closestInteractable = isReticlePositionDirty
                    ? mapController.GetInteractableClosestToPosition(
                        mapController.hierarchyInteractor.ColliderPosition,
                        d => false,
                        TaskPointRequirement
                    )
                    : lastClosestInteractable;
                if (closestInteractable != null)
                {
                    // Cached so that later calls without reticle movement can skip the search.
                    lastClosestInteractable = closestInteractable;

                    var closestPosition = closestInteractable.ColliderPosition;
                    // Z is dropped, so the snap works in the map plane only; the Vector2 result
                    // becomes a Vector3 with z = 0 when returned.
                    var offsetFromCamera = new Vector2(closestPosition.x, closestPosition.y)
                        - (Vector2)mapController.hierarchyInteractor.ColliderPosition;
                    if (offsetFromCamera.sqrMagnitude <= mapController.freeLookSnapRadius)
                    {
                        return offsetFromCamera;
                    }
                }

                return Vector3.zero;
            }

            /// <summary>
            /// Only task points with a rank in the game's adversary hierarchy count as snap
            /// targets.
            /// </summary>
            bool TaskPointRequirement(MapTaskPoint taskPoint)
            {
                return mapController.Game.AdversaryHierarchy.GetRank(taskPoint.taskPointID) != null;
            }
        }

        /// <summary>
        /// Shows the info panel and squad HUD for one adversary over the hierarchy view. It keeps
        /// the camera target and the return flag so that going back can rebuild the hierarchy
        /// state.
        /// </summary>
        public class AdversaryHierarchyUnitInfoState : MapState
        {
            IAdversary adversary;
            Vector3 cameraTargetPosition;
            bool returnToRebelBase;

            /// <summary>
            /// The state is marked neither open nor idle, but still shows the adversary hierarchy,
            /// so it counts as part of that mode.
            /// </summary>
            public AdversaryHierarchyUnitInfoState(MapController mapController, IAdversary adversary,
                Vector3 cameraTargetPosition, bool returnToRebelBase) : base(mapController)
            {
                this.adversary = adversary;
                IsOpen = false;
                IsIdle = false;
                IsShowingAdversaryHierarchy = true;

                this.cameraTargetPosition = cameraTargetPosition;
                this.returnToRebelBase = returnToRebelBase;
            }

            /// <summary>
            /// Every handler added here is removed in OnExit; a handler added in one place must be
            /// removed in the other, or it would keep firing after this state is replaced.
            /// </summary>
            public override void OnEnter()
            {
                mapController.GameController.ToggleMapInputListener(true);
                mapController.InputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                mapController.InputListener.OnConfirm += OnConfirm;
                mapController.InputListener.OnBack += OnBack;
                mapController.InputListener.OnCycleNext += OnCycleNext;
                mapController.InputListener.OnCyclePrevious += OnCyclePrevious;
                mapController.adversaryInfoPanel.MouseCloseButton.OnSelected += MouseCloseButton_OnSelected;

                mapController.freeLookUI.SetVisible(true);
                mapController.freeLookUI.ShowBackButton(false);
                mapController.adversaryInfoPanel.SetAdversary(adversary, null);
                mapController.adversaryInfoPanel.UpdateView();
                mapController.adversaryInfoPanel.SetVisible(true);
                mapController.adversaryInfoPanel.ButtonGroup.SelectDefaultButton();
                mapController.adversaryInfoPanel.MouseCloseButton.ConfigureInputIcon(mapController.inputListener,
                    "UIBack");
                mapController.squadHUDController.SetVisible(true);
                // A null adversary passes null to ShowSquadHUD instead of throwing here.
                mapController.squadHUDController.ShowSquadHUD(adversary?.GetCurrentSquad(true));
                mapController.buttonInfoBar.Configure(mapController.inputListener);
                mapController.SetCameraFocalPoint(cameraTargetPosition);

                // The scheme event fires only on a change, so it is invoked once by hand to build
                // the button bar for the scheme already active.
                OnInputSchemeChanged(mapController.InputListener.CurrentInputScheme);
            }

            /// <summary>
            /// Undoes OnEnter, and shows the free-look back button again, which OnEnter hid.
            /// </summary>
            public override void OnExit()
            {
                mapController.GameController.ToggleMapInputListener(false);
                mapController.InputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
                mapController.InputListener.OnConfirm -= OnConfirm;
                mapController.InputListener.OnBack -= OnBack;
                mapController.InputListener.OnCycleNext -= OnCycleNext;
                mapController.InputListener.OnCyclePrevious -= OnCyclePrevious;
                mapController.adversaryInfoPanel.MouseCloseButton.OnSelected -= MouseCloseButton_OnSelected;

                mapController.freeLookUI.SetVisible(false);
                mapController.freeLookUI.ShowBackButton(true);
                mapController.adversaryInfoPanel.SetVisible(false);
                mapController.squadHUDController.HideAll();
                mapController.buttonInfoBar.SetVisible(false);
            }

            /// <summary>
            /// Plays the back sound, then replaces this state with a fresh AdversaryHierarchyState
            /// built with the stored returnToRebelBase flag. The cast on the next line relies on
            /// State returning that new instance straight after the assignment.
            /// </summary>
            void OnBack()
            {
                mapController.AudioController.Play(mapController.AudioController.DefaultBackOrCancelClip, 1);
                mapController.State = new AdversaryHierarchyState(mapController, returnToRebelBase, true);
                (mapController.State as AdversaryHierarchyState).GoToIdle();
            }

            void OnCyclePrevious()
            {
                mapController.adversaryInfoPanel.ButtonGroup.SelectPreviousButton();
            }

            void OnCycleNext()
            {
                mapController.adversaryInfoPanel.ButtonGroup.SelectNextButton();
            }

            /// <summary>
            /// An empty override, so directional input does nothing while the panel is shown.
            /// </summary>
            protected override void InputListener_OnDirectionalInput(Vector2 direction)
            {
            }

            /// <summary>
            /// Confirm is subscribed but does nothing in this state.
            /// </summary>
            void OnConfirm()
            {
            }

            /// <summary>
            /// The mouse close button works as Back: it is deselected first so that it does not
            /// stay highlighted, then OnBack runs.
            /// </summary>
            void MouseCloseButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    button.Select(false);
                    OnBack();
                }
            }

            /// <summary>
            /// The bar is hidden for keyboard and mouse but still rebuilt, so it is correct if the
            /// scheme switches again. The previous-cycle cell has no label and the next-cycle cell
            /// carries the shared "bibCycleTabs" text, so the pair reads as one control.
            /// </summary>
            void OnInputSchemeChanged(GameInputScheme scheme)
            {
                mapController.buttonInfoBar.SetVisible(scheme != GameInputScheme.KeyboardMouse);
                mapController.buttonInfoBar.RemoveAllCells();
                mapController.buttonInfoBar.AddCell(
                    "UICyclePrevious",
                    null,
                    ButtonInfoBar.AnchorPosition.Left
                );
                mapController.buttonInfoBar.AddCell(
                    "UICycleNext",
                    mapController.Game.GetUIString("bibCycleTabs"),
                    ButtonInfoBar.AnchorPosition.Left
                );
                mapController.buttonInfoBar.AddCell(
                    "UIBack",
                    mapController.Game.GetUIString("bibBack"),
                    ButtonInfoBar.AnchorPosition.Right
                );
            }
        }

        /// <summary>
        /// Only marks the map as busy (not idle); it adds no behaviour of its own.
        /// </summary>
        public class CinematicEditorModeMapState : MapState
        {
            public CinematicEditorModeMapState(MapController mapController) : base(mapController)
            {
                IsIdle = false;
            }
        }

        /// <summary>
        /// Plays one map cinematic, then hands control to ProcessingMapState.
        /// </summary>
        public class CinematicMapState : MapState
        {
            MapCinematic cinematic;

            public CinematicMapState(MapController mapController, MapCinematic cinematic) : base(mapController)
            {
                this.cinematic = cinematic;
                IsIdle = false;
            }

            /// <summary>
            /// The player actor is stopped first. The coroutine runs on the MonoBehaviour, because
            /// the state object cannot run coroutines itself.
            /// </summary>
            public override void OnEnter()
            {
                mapController.playerMapActor.UpdateMovement(Vector2.zero);
                mapController.StartCoroutine(PlayCinematic());
            }

            IEnumerator PlayCinematic()
            {
                // Waits until any map load in progress has cleared loadMapCoroutine, so the
                // cinematic does not start on a map that is still loading.
                while (mapController.loadMapCoroutine != null)
                {
                    yield return null;
                }

                // The play coroutine is awaited, and then IsPlaying is polled as well, so the
                // state does not move on while the controller still reports playback.
                yield return mapController.cinematicsController.PlayMapCinematic(cinematic);
                yield return new WaitWhile(() => mapController.cinematicsController.IsPlaying);
                // The state is switched before the event director is told the cinematic has
                // finished, so any reaction to that call finds ProcessingMapState already active.
                mapController.State = new ProcessingMapState(mapController);
                mapController.Game.EventDirector.FinishActiveCinematic();
            }
        }

        /// <summary>
        /// Animates map changes while the mission clock moves, and leaves for ProcessingMapState
        /// only after the clock has stopped and every player, task actor and squad animation has
        /// ended.
        /// </summary>
        public class ClockMovingMapState : MapState
        {
            /// <summary>
            /// One queued enemy squad step; only the fields its type uses are filled, for example
            /// area and door for MoveToAreaThroughDoor.
            /// </summary>
            struct MapSquadAnimation
            {
                public enum AnimationType
                {
                    RemoveFromMap,
                    PlaceInArea,
                    MoveToAreaThroughDoor,
                    MoveToDoor,
                    MoveToTask,
                    MoveToPlayer
                }

                public Squad squad;
                public AnimationType type;
                public MapArea area;
                public MapDoor door;
                public MapTask task;
            }

            /// <summary>
            /// True during a player door move; enemy chase targets and ExitStateIfDone both check
            /// it.
            /// </summary>
            bool isAnimatingPlayer;
            /// <summary>
            /// Per squad FIFO of pending steps. The first entry is the step playing now and is
            /// removed only after it ends, so a list that is not empty means a runner is active.
            /// </summary>
            Dictionary<Squad, List<MapSquadAnimation>> squadAnimations = new Dictionary<Squad, List<MapSquadAnimation>>();
            bool doesDestinationHaveEnemy;
            /// <summary>
            /// The player's destination door position, used as the chase target while the player is
            /// still moving.
            /// </summary>
            Vector3 playerTargetPosition;
            /// <summary>
            /// Set by StopMovingMissionClock. Until it is set, ExitStateIfDone never leaves the
            /// state.
            /// </summary>
            bool finishedMovingClock;
            /// <summary>
            /// Counts the task actor animations running now, rather than storing a flag.
            /// </summary>
            int isAnimatingActor;
            /// <summary>
            /// Merchant changes are gathered here and applied only when the state exits.
            /// </summary>
            HashSet<Merchant> merchantSpawns = new HashSet<Merchant>();
            HashSet<Merchant> merchantRemovals = new HashSet<Merchant>();

            public ClockMovingMapState(MapController mapController) : base(mapController)
            {
                IsIdle = false;
            }

            /// <summary>
            /// Setting true adds one and setting false takes one away, so overlapping waits stack:
            /// two starts and one finish leave 1, and the state still counts as animating.
            /// </summary>
            bool IsAnimatingActor
            {
                get => isAnimatingActor > 0;
                set => isAnimatingActor += value ? 1 : -1;
            }

            public override void OnEnter()
            {
                mapController.playerMapActor.UpdateMovement(Vector2.zero);
            }

            /// <summary>
            /// While the player walks through a door, the camera follows the current actor every
            /// frame.
            /// </summary>
            public override void Update(float deltaTime)
            {
                if (isAnimatingPlayer)
                {
                    mapController.SetCameraFocalPoint(mapController.CurrentMapActor.Position);
                }
            }

            /// <summary>
            /// Each map event here forwards with the animate flag true; ClosedMapState forwards the
            /// same calls with false.
            /// </summary>
            public override IEnumerator AddPendingAreaTask(Map map, MapTaskData taskData)
            {
                mapController.LoadPendingAreaTask(map, taskData, true);
                yield break;
            }

            public override IEnumerator AddPendingAreaTask(MapArea area, MapTaskData taskData)
            {
                mapController.LoadPendingAreaTask(area, taskData, true);
                yield break;
            }

            public override IEnumerator ResolveAreaTask(MapTask task)
            {
                mapController.RemoveAreaTask(task, true);
                yield break;
            }

            public override IEnumerator ClaimArea(MapArea area)
            {
                mapController.RevealAreaBlockingTasks(area, true);
                yield break;
            }

            public override IEnumerator AssignDoorTask(MapTask task)
            {
                mapController.LoadDoorTask(task, true);
                yield break;
            }

            public override IEnumerator ResolveDoorTask(MapTask task)
            {
                mapController.RemoveDoorTask(task, true);
                yield break;
            }

            public override IEnumerator AssignLayerTask(MapTask task)
            {
                mapController.LoadLayerTask(task, true);
                yield break;
            }

            public override IEnumerator ResolveLayerTask(MapTask task)
            {
                mapController.RemoveLayerTask(task, true);
                yield break;
            }

            /// <summary>
            /// Waits only when SetTaskState returns an actor. The counter is held up for the whole
            /// wait and then released, and the exit check runs again because this may be the last
            /// animation to finish.
            /// </summary>
            public override IEnumerator ChangeTaskState(MapTask task)
            {
                var actor = mapController.SetTaskState(task, task.State, true);

                if (actor != null)
                {
                    IsAnimatingActor = true;

                    while (actor.IsAnimating)
                    {
                        yield return null;
                    }

                    IsAnimatingActor = false;
                    ExitStateIfDone();
                }
            }

            /// <summary>
            /// Waits for the icon change first. Then, if the task has a map actor, it waits for
            /// that actor's animation under the same counter.
            /// </summary>
            public override IEnumerator ChangeTaskIcon(MapTask task, string icon)
            {
                yield return mapController.SetTaskIcon(task, icon, true);

                if (mapController.taskMapActors.ContainsKey(task))
                {
                    var actor = mapController.taskMapActors[task];
                    IsAnimatingActor = true;

                    while (actor.IsAnimating)
                    {
                        yield return null;
                    }

                    IsAnimatingActor = false;
                    ExitStateIfDone();
                }
            }

            /// <summary>
            /// With yield break this is an iterator, so the placement runs only when the caller
            /// iterates it; without a player actor nothing happens.
            /// </summary>
            public override IEnumerator PlacePlayerInArea(MapArea area)
            {
                if (mapController.playerMapActor == null)
                {
                    yield break;
                }

                mapController.PlaceActorAtPosition(mapController.playerMapActor, area);
            }

            public override IEnumerator PlacePlayerAtTask(MapTask task)
            {
                if (mapController.playerMapActor == null)
                {
                    yield break;
                }

                mapController.PlaceActorAtPosition(mapController.playerMapActor, task);
            }

            /// <summary>
            /// Chooses where the player lands: the task if one is given, otherwise the door,
            /// otherwise the destination area; the actor is placed, not animated.
            /// </summary>
            public override IEnumerator FastTravelPlayer(MapArea from, MapArea to, MapDoor door, MapTask task)
            {
                if (mapController.playerMapActor == null)
                {
                    yield break;
                }

                if (task != null)
                {
                    mapController.PlaceActorAtPosition(mapController.playerMapActor, task);
                }
                else if (door != null)
                {
                    mapController.PlaceActorAtPosition(mapController.playerMapActor, door);
                }
                else
                {
                    mapController.PlaceActorAtPosition(mapController.playerMapActor, to);
                }
            }

            /// <summary>
            /// Animates the player through a door. playerTargetPosition is taken from the
            /// destination door's collider, so chasing squads aim there while the player is still
            /// on the path.
            /// </summary>
            public override IEnumerator MovePlayerToAreaThroughDoor(MapDoor door, MapArea area, MapDoor destinationDoor,
                Squad.DoorTravelType doorTravelType)
            {
                isAnimatingPlayer = true;
                var doorCollider = mapController.currentMapComposition.GetArea(destinationDoor.MapArea.ID)
                    .doorCollidersByReferenceID[destinationDoor.ReferenceID];
                playerTargetPosition = doorCollider.transform.position;
                var toArea = destinationDoor.MapArea;

                // The flag is set when any active enemy squad is already in the destination area;
                // it is cleared again when the move ends.
                foreach (var enemy in mapController.Game.ActiveEnemySquads)
                {
                    if (enemy.CurrentArea == toArea)
                    {
                        doesDestinationHaveEnemy = true;
                        break;
                    }
                }

                // The source door and target area are passed, and the path is looked up from the
                // door's own area side.
                yield return MoveSquadActorThroughDoor(
                    mapController.playerMapActor,
                    area,
                    door,
                    doorTravelType
                );
                // Flags are cleared before the exit check, because ExitStateIfDone returns early
                // while isAnimatingPlayer is set.
                isAnimatingPlayer = false;
                doesDestinationHaveEnemy = false;
                mapController.didPlayerJustMoveThroughDoor = true;
                ExitStateIfDone();
            }

            #region Enemy Squad

            /// <summary>
            /// The enemy squad events only queue a step and return at once, so the caller is not
            /// blocked; the animation plays later in AnimateSquad.
            /// </summary>
            public override IEnumerator RemoveEnemySquadFromMap(Squad squad)
            {
                EnqueueSquadAnimation(squad, new MapSquadAnimation
                {
                    squad = squad,
                    type = MapSquadAnimation.AnimationType.RemoveFromMap
                });
                yield break;
            }

            public override IEnumerator PlaceEnemySquadInArea(Squad squad, MapArea area)
            {
                EnqueueSquadAnimation(squad, new MapSquadAnimation
                {
                    squad = squad,
                    type = MapSquadAnimation.AnimationType.PlaceInArea,
                    area = area
                });
                yield break;
            }

            public override IEnumerator MoveEnemySquadToAreaThroughDoor(Squad squad, MapDoor door, MapArea area,
                MapDoor destinationDoor)
            {
                EnqueueSquadAnimation(squad, new MapSquadAnimation
                {
                    squad = squad,
                    type = MapSquadAnimation.AnimationType.MoveToAreaThroughDoor,
                    area = area,
                    door = door
                });
                yield break;
            }

            public override IEnumerator MoveEnemySquadToDoor(Squad squad, MapDoor door)
            {
                EnqueueSquadAnimation(squad, new MapSquadAnimation
                {
                    squad = squad,
                    type = MapSquadAnimation.AnimationType.MoveToDoor,
                    door = door
                });
                yield break;
            }

            public override IEnumerator MoveEnemySquadToTask(Squad squad, MapTask task)
            {
                EnqueueSquadAnimation(squad, new MapSquadAnimation
                {
                    squad = squad,
                    type = MapSquadAnimation.AnimationType.MoveToTask,
                    task = task
                });
                yield break;
            }

            public override IEnumerator MoveEnemySquadToPlayer(Squad squad)
            {
                EnqueueSquadAnimation(squad, new MapSquadAnimation
                {
                    squad = squad,
                    type = MapSquadAnimation.AnimationType.MoveToPlayer
                });
                yield break;
            }

            /// <summary>
            /// A runner starts only when the list has just gone from empty to one entry. Example:
            /// enqueue A (count 1, runner starts), enqueue B while A plays (count 2, no second
            /// runner), and the same runner plays B after A.
            /// </summary>
            void EnqueueSquadAnimation(Squad squad, MapSquadAnimation animation)
            {
                if (!squadAnimations.ContainsKey(squad))
                {
                    squadAnimations[squad] = new List<MapSquadAnimation>();
                }

                squadAnimations[squad].Add(animation);

                if (squadAnimations[squad].Count == 1)
                {
                    mapController.StartCoroutine(AnimateSquad(squad));
                }
            }

            /// <summary>
            /// Plays the squad's queue in order. Each entry is removed only after its step ends,
            /// which keeps the count at 1 or more while this runner is active, as
            /// EnqueueSquadAnimation expects.
            /// </summary>
            IEnumerator AnimateSquad(Squad squad)
            {
                while (squadAnimations[squad].Count > 0)
                {
                    var animation = squadAnimations[squad][0];

                    switch (animation.type)
                    {
                        // Removal and placement are instant. The move types load the squad's actor
                        // and wait for the move to end before the next step.
                        case MapSquadAnimation.AnimationType.RemoveFromMap:
                            mapController.UnloadEnemySquad(squad);
                            break;
                        case MapSquadAnimation.AnimationType.PlaceInArea:
                            var actor = mapController.LoadEnemySquad(squad);
                            mapController.PlaceActorAtPosition(actor, animation.area);
                            break;
                        case MapSquadAnimation.AnimationType.MoveToAreaThroughDoor:
                            var sqActor = mapController.LoadEnemySquad(squad);
                            yield return MoveSquadActorThroughDoor(
                                sqActor,
                                animation.area,
                                animation.door
                            );
                            break;
                        case MapSquadAnimation.AnimationType.MoveToDoor:
                            var doorActor = mapController.LoadEnemySquad(squad);
                            var doorPosition = mapController.GetPositionForActor(animation.door);
                            yield return doorActor.MoveToPosition(doorPosition);
                            break;
                        case MapSquadAnimation.AnimationType.MoveToTask:
                            var taskActor = mapController.LoadEnemySquad(squad);
                            var taskPosition = mapController.GetPositionForActor(animation.task);
                            yield return taskActor.MoveToPosition(taskPosition);
                            break;
                        case MapSquadAnimation.AnimationType.MoveToPlayer:
                            var chasingActor = mapController.LoadEnemySquad(squad);
                            var playerPosition = mapController.GetPositionForActor(mapController.playerMapActor);

                            // While the player is still walking through a door, the chaser targets
                            // the player's destination plus 0.5 on X instead of the player's
                            // current position.
                            if (isAnimatingPlayer)
                            {
                                playerPosition = playerTargetPosition + new Vector3(0.5f, 0);
                            }

                            yield return chasingActor.MoveToPosition(playerPosition);
                            break;
                    }

                    squadAnimations[squad].RemoveAt(0);
                }

                // Runs after the queue is drained, since this squad may have been the last thing
                // the state was waiting for.
                ExitStateIfDone();
            }

            /// <summary>
            /// Moves an actor along the path of a door. Both areas must exist in the current
            /// composition, and the collider chosen is the one in the door's own area that leads to
            /// the target area; any failure logs an error and ends without moving.
            /// </summary>
            IEnumerator MoveSquadActorThroughDoor(SquadMapActor actor, MapArea area, MapDoor door,
                Squad.DoorTravelType doorTravelType = Squad.DoorTravelType.Normal)
            {
                if (!mapController.currentMapComposition.HasArea(area.ID))
                {
                    Debug.LogErrorFormat("The map composition {0} doesn't have an area with area ID {1}.",
                        mapController.currentMapComposition.name, area.ID);
                    yield break;
                }

                if (!mapController.currentMapComposition.HasArea(door.MapArea.ID))
                {
                    Debug.LogErrorFormat("The map composition {0} doesn't have an area with area ID {1}.",
                        mapController.currentMapComposition.name, door.MapArea.ID);
                    yield break;
                }

                var startingArea = mapController.currentMapComposition.GetArea(door.MapArea.ID);
                MapDoorCollider foundDoorCollider = null;

                foreach (var dc in startingArea.doorColliders)
                {
                    // Both the door and the destination area must match, because one door's area
                    // can hold several colliders for the same door.
                    if (dc.Door == door && dc.GetDestinationAreaID() == area.ID) 
                    {
                        foundDoorCollider = dc;
                        break;
                    }
                }

                if (foundDoorCollider == null)
                {
                    Debug.LogErrorFormat("Couldn't find door! startingArea={0}, destinationArea={1}",
                        door.MapArea.ID, area.ID);
                    yield break;
                }

                var positions = new List<Vector3>();
                foreach (var point in foundDoorCollider.doorPath.points)
                {
                    positions.Add(point.position);
                }

                // The path's points run from its start collider, so when the matched collider is
                // the end collider they are reversed and the actor walks away from its own side.
                if (foundDoorCollider == foundDoorCollider.doorPath.endCollider)
                {
                    positions.Reverse();
                }

                // Breaching passes 2 instead of 1 as the path move's second argument.
                yield return actor.MoveAlongPath(positions,
                    doorTravelType == Squad.DoorTravelType.Breaching ? 2f : 1f);
                // Waits for the next fixed update before checking whether the actor ended outside
                // the target area and, if so, moving it to a spawn position.
                yield return new WaitForFixedUpdate();
                mapController.MoveSquadToSpawnPositionIfOutsideArea(actor, area);
            }

            #endregion // Enemy Squad

            #region Merchant

            /// <summary>
            /// Spawning cancels any pending removal of the same merchant, and removal cancels a
            /// pending spawn, so the last call wins. Example: spawn then remove leaves the merchant
            /// only in merchantRemovals.
            /// </summary>
            public override IEnumerator SpawnMerchantAtTask(Merchant merchant, MapTask task)
            {
                merchantRemovals.Remove(merchant);
                merchantSpawns.Add(merchant);
                yield break;
            }

            public override IEnumerator SpawnMerchantAtPlayer(Merchant merchant)
            {
                merchantRemovals.Remove(merchant);
                merchantSpawns.Add(merchant);
                yield break;
            }

            public override IEnumerator RemoveMerchant(Merchant merchant)
            {
                merchantSpawns.Remove(merchant);
                merchantRemovals.Add(merchant);
                yield break;
            }

            #endregion // Merchant

            #region Mission Clock

            /// <summary>
            /// Clears the finished flag, so the state cannot exit before StopMovingMissionClock.
            /// </summary>
            public override IEnumerator BeginMovingMissionClock()
            {
                finishedMovingClock = false;
                yield break;
            }

            /// <summary>
            /// Marks the clock done, then checks at once, since all animations may already be over.
            /// </summary>
            public override IEnumerator StopMovingMissionClock()
            {
                finishedMovingClock = true;
                ExitStateIfDone();
                yield break;
            }

            /// <summary>
            /// Called by the clock stop and by the end of every animation; only the call made after
            /// the last of them finishes gets through. It then applies the deferred merchant
            /// changes and switches to ProcessingMapState.
            /// </summary>
            void ExitStateIfDone()
            {
                if (!finishedMovingClock)
                {
                    return;
                }

                if (isAnimatingPlayer)
                {
                    return;
                }

                if (IsAnimatingActor)
                {
                    return;
                }

                // Squads whose queues have drained keep empty lists in the dictionary; only a list
                // that is not empty blocks the exit.
                foreach (var anim in squadAnimations)
                {
                    if (anim.Value.Count > 0)
                    {
                        return;
                    }
                }

                // Spawns are loaded before removals are unloaded; the paired Remove and Add calls
                // above keep each merchant in at most one of the two sets.
                foreach (var merchant in merchantSpawns)
                {
                    mapController.LoadMerchant(merchant);
                }

                foreach (var merchant in merchantRemovals)
                {
                    mapController.UnloadMerchant(merchant);
                }

                mapController.State = new ProcessingMapState(mapController);
            }

            #endregion // Mission Clock
        }

        public partial class ClosedMapState : MapState
        {
            /// <summary>
            /// The state while the map is hidden: map events are applied with the animate flag
            /// false, and the open methods show the map and pick the next state.
            /// </summary>
            public ClosedMapState(MapController mapController) : base(mapController)
            {
                IsOpen = false;
            }

            /// <summary>
            /// Turns on the map, background and parallax, snaps the camera to the player, and then
            /// lets the controller choose the opened state; the snap comes before the choice.
            /// </summary>
            public override IEnumerator OpenMap()
            {
                IsOpen = true;
                mapController.ToggleMap(true);
                mapController.RefreshPlayerSquad();
                mapController.WorldController.ToggleMapBackground(true);
                mapController.worldParallaxEnabled = true;

                mapController.LookAtPlayerImmediately();
                mapController.GoToAppropriateOpenedMapState(true);
                yield break;
            }

            /// <summary>
            /// Waits for the map load to finish.
            /// </summary>
            public override IEnumerator ChangeMap(Map map)
            {
                yield return mapController.LoadMap(map);
            }

            /// <summary>
            /// The screen transition runs for 0.5 seconds before anything changes. The new
            /// hierarchy state gets false in the position where the unit info state passes its
            /// returnToRebelBase flag.
            /// </summary>
            public override IEnumerator OpenAdversaryHierarchy(bool idleOnComplete, bool closeOnComplete)
            {
                yield return mapController.GameController.ScreenTransitionController.TransitionFromMapToHierarchyIn(0.5f);

                mapController.State = new AdversaryHierarchyState(mapController, false, idleOnComplete);

                IsOpen = true;
                mapController.ToggleMap(true);
                mapController.MissionController.Toggle(false);
                mapController.TogglePlayerSquadTraits(false);
                mapController.HidePlayerActor();
                // The current map is unloaded before the "AdversaryHierarchy" scene map loads.
                mapController.UnloadMap();
                yield return mapController.LoadSceneMap("AdversaryHierarchy");
                mapController.WorldController.ToggleMapBackground(true);
                mapController.worldParallaxEnabled = true;

                // Waits for the hierarchy state to populate. The state is checked again afterwards
                // because State may have changed while Populate ran.
                yield return (mapController.State as AdversaryHierarchyState).Populate();

                if (mapController.State is AdversaryHierarchyState)
                {
                    if (idleOnComplete)
                    {
                        (mapController.State as AdversaryHierarchyState).GoToIdle();
                    }

                    if (closeOnComplete)
                    {
                        (mapController.State as AdversaryHierarchyState).Close();
                    }
                }
            }

            /// <summary>
            /// Shows the map in the same way as the hierarchy path, but without a screen transition
            /// or map change, and hands control to RebelBaseOpeningState.
            /// </summary>
            public override IEnumerator OpenRebelBase()
            {
                IsOpen = true;
                mapController.ToggleMap(true);
                mapController.MissionController.Toggle(false);
                mapController.TogglePlayerSquadTraits(false);
                mapController.HidePlayerActor();
                mapController.WorldController.ToggleMapBackground(true);
                mapController.worldParallaxEnabled = true;

                mapController.State = new RebelBaseOpeningState(mapController);

                yield break;
            }

            #region Areas

            /// <summary>
            /// Same forwarding as ClockMovingMapState, but with the animate flag false, so changes
            /// appear at once while the map is closed.
            /// </summary>
            public override IEnumerator AddPendingAreaTask(Map map, MapTaskData taskData)
            {
                mapController.LoadPendingAreaTask(map, taskData, false);
                yield break;
            }

            public override IEnumerator AddPendingAreaTask(MapArea area, MapTaskData taskData)
            {
                mapController.LoadPendingAreaTask(area, taskData, false);
                yield break;
            }

            public override IEnumerator ResolveAreaTask(MapTask task)
            {
                mapController.RemoveAreaTask(task, false);
                yield break;
            }

            public override IEnumerator ClaimArea(MapArea area)
            {
                mapController.RevealAreaBlockingTasks(area, false);
                yield break;
            }

            public override IEnumerator AssignDoorTask(MapTask task)
            {
                mapController.LoadDoorTask(task, false);
                yield break;
            }

            public override IEnumerator ResolveDoorTask(MapTask task)
            {
                mapController.RemoveDoorTask(task, false);
                yield break;
            }

            public override IEnumerator AssignLayerTask(MapTask task)
            {
                mapController.LoadLayerTask(task, false);
                yield break;
            }

            public override IEnumerator ResolveLayerTask(MapTask task)
            {
                mapController.RemoveLayerTask(task, false);
                yield break;
            }

            /// <summary>
            /// With animation off there is nothing to wait for, so the returned actor is ignored
            /// and no counter is needed.
            /// </summary>
            public override IEnumerator ChangeTaskState(MapTask task)
            {
                mapController.SetTaskState(task, task.State, false);
                yield break;
            }

            /// <summary>
            /// Still awaited, because SetTaskIcon is a coroutine even when not animating.
            /// </summary>
            public override IEnumerator ChangeTaskIcon(MapTask task, string icon)
            {
                yield return mapController.SetTaskIcon(task, icon, false);
            }

            #endregion // Areas

            #region Player

            /// <summary>
            /// Player placement matches ClockMovingMapState: it does nothing without a player actor
            /// and snaps the actor, with no animation.
            /// </summary>
            public override IEnumerator PlacePlayerInArea(MapArea area)
            {
                if (mapController.playerMapActor == null)
                {
                    yield break;
                }

                mapController.PlaceActorAtPosition(mapController.playerMapActor, area);
            }

            public override IEnumerator PlacePlayerAtTask(MapTask task)
            {
                if (mapController.playerMapActor == null)
                {
                    yield break;
                }

                mapController.PlaceActorAtPosition(mapController.playerMapActor, task);
            }

            /// <summary>
            /// Landing priority is the task, then the door, then the destination area.
            /// </summary>
            public override IEnumerator FastTravelPlayer(MapArea from, MapArea to, MapDoor door, MapTask task)
            {
                if (mapController.playerMapActor == null)
                {
                    yield break;
                }

                if (task != null)
                {
                    mapController.PlaceActorAtPosition(mapController.playerMapActor, task);
                }
                else if (door != null)
                {
                    mapController.PlaceActorAtPosition(mapController.playerMapActor, door);
                }
                else
                {
                    mapController.PlaceActorAtPosition(mapController.playerMapActor, to);
                }
            }

            #endregion // Player
        }

        #endregion // Mode State Subclasses
    }
}
