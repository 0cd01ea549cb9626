/*
 * Implements the map controller's state objects for several modes: free-look camera browsing, the
 * adversary detail view opened from it, the return to the normal map view, the paused game menu,
 * and applying map changes at once while the map is closed. It also holds the shared MapState base
 * they inherit. Each state's OnEnter subscribes to input and UI events and shows its panels, and
 * its OnExit unsubscribes and hides them. Transitions happen by assigning a new or saved state to
 * mapController.State. Per-frame work flows through the base Update and FixedUpdate, which run
 * mouse, drag and actor-movement steps according to which control sets are connected. Map
 * operations are coroutine methods that finish at once by default, so each state overrides only
 * the ones it reacts to; ClosedMapState does so by loading and placing actors directly in a single
 * step.
 */
#define ASSERTIONS
using static Peltetix.SRRW.UI.ControllerSupport;
using Cinemachine;
using DG.Tweening;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Adversary;
using static Peltetix.SRRW.Engine.Map;
using static Peltetix.SRRW.Engine.Squad;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.UI;
using Rewired;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Assertions;

namespace Peltetix.SRRW.UI
{
    public partial class MapController : GameMonoBehaviour
    {
        public partial class ClosedMapState : MapState
        {
            /// <summary>
            /// Puts the player actor straight onto the door on the far side of the given door. It
            /// looks up the door's area in the current map composition by ID, finds that area's
            /// collider by the door's reference ID, and uses the paired collider's door as the
            /// target. It does nothing when no player actor is loaded. As with the other overrides
            /// here, the body runs only when the returned enumerator is first advanced, and it
            /// completes within that one step.
            /// </summary>
            public override System.Collections.IEnumerator MovePlayerToAreaThroughDoor(Peltetix.SRRW.Engine.Map.MapDoor door, Peltetix.SRRW.Engine.Map.MapArea area, Peltetix.SRRW.Engine.Map.MapDoor destinationDoor, Peltetix.SRRW.Engine.Squad.DoorTravelType doorTravelType)
            {
                if (mapController.playerMapActor == null)
                {
                    yield break;
                }

                Peltetix.SRRW.Engine.Map.MapDoor mapDoor = mapController.currentMapComposition.GetArea(door.MapArea.ID).doorCollidersByReferenceID[door.ReferenceID].GetOtherDoorCollider().Door;
                mapController.PlaceActorAtPosition(mapController.playerMapActor, mapDoor);
            }

            /// <summary>
            /// Unloads the squad's actor only if the controller tracks one for it, so removing a
            /// squad that was never loaded does nothing.
            /// </summary>
            public override System.Collections.IEnumerator RemoveEnemySquadFromMap(Peltetix.SRRW.Engine.Squad squad)
            {
                if (!mapController.enemySquadActors.ContainsKey(squad))
                {
                    yield break;
                }

                mapController.UnloadEnemySquad(squad);
            }

            /// <summary>
            /// Loads the squad's actor and places it in the area in one step. The enemy move
            /// overrides below repeat this load-then-place pattern, jumping straight to the end
            /// point instead of travelling.
            /// </summary>
            public override System.Collections.IEnumerator PlaceEnemySquadInArea(Peltetix.SRRW.Engine.Squad squad, Peltetix.SRRW.Engine.Map.MapArea area)
            {
                Peltetix.SRRW.Graphics.SquadMapActor squadMapActor = mapController.LoadEnemySquad(squad);
                mapController.PlaceActorAtPosition(squadMapActor, area);
                yield break;
            }

            public override System.Collections.IEnumerator MoveEnemySquadToAreaThroughDoor(
                    Peltetix.SRRW.Engine.Squad squad,
                    Peltetix.SRRW.Engine.Map.MapDoor door,
                    Peltetix.SRRW.Engine.Map.MapArea area,
                    Peltetix.SRRW.Engine.Map.MapDoor destinationDoor)
            {
                // Uses the same far-side lookup as the player version, so the squad ends up on the
                // door paired with the one it passes through.
                Peltetix.SRRW.Engine.Map.MapDoor mapDoor = mapController.currentMapComposition.GetArea(door.MapArea.ID).doorCollidersByReferenceID[door.ReferenceID].GetOtherDoorCollider().Door;

                Peltetix.SRRW.Graphics.SquadMapActor squadMapActor = mapController.LoadEnemySquad(squad);
                mapController.PlaceActorAtPosition(squadMapActor, mapDoor);
                yield break;
            }

            public override System.Collections.IEnumerator MoveEnemySquadToDoor(Peltetix.SRRW.Engine.Squad squad, Peltetix.SRRW.Engine.Map.MapDoor door)
            {
                Peltetix.SRRW.Graphics.SquadMapActor squadMapActor = mapController.LoadEnemySquad(squad);
                mapController.PlaceActorAtPosition(squadMapActor, door);
                yield break;
            }

            public override System.Collections.IEnumerator MoveEnemySquadToTask(Peltetix.SRRW.Engine.Squad squad, Peltetix.SRRW.Engine.Map.MapTask task)
            {
                Peltetix.SRRW.Graphics.SquadMapActor squadMapActor = mapController.LoadEnemySquad(squad);
                mapController.PlaceActorAtPosition(squadMapActor, task);
                yield break;
            }

            /// <summary>
            /// The squad is placed wherever the player actor currently is, in the same single step.
            /// </summary>
            public override System.Collections.IEnumerator MoveEnemySquadToPlayer(Peltetix.SRRW.Engine.Squad squad)
            {
                Peltetix.SRRW.Graphics.SquadMapActor squadMapActor = mapController.LoadEnemySquad(squad);
                mapController.PlaceActorAtPosition(squadMapActor, mapController.playerMapActor);
                yield break;
            }

            /// <summary>
            /// Both merchant spawn overrides load the merchant through LoadMerchant and complete
            /// immediately.
            /// </summary>
            public override System.Collections.IEnumerator SpawnMerchantAtTask(Peltetix.SRRW.Engine.Merchant merchant, Peltetix.SRRW.Engine.Map.MapTask task)
            {
                mapController.LoadMerchant(merchant);
                yield break;
            }

            public override System.Collections.IEnumerator SpawnMerchantAtPlayer(Peltetix.SRRW.Engine.Merchant merchant)
            {
                mapController.LoadMerchant(merchant);
                yield break;
            }

            /// <summary>
            /// Removal likewise happens in one step through UnloadMerchant.
            /// </summary>
            public override System.Collections.IEnumerator RemoveMerchant(Peltetix.SRRW.Engine.Merchant merchant)
            {
                mapController.UnloadMerchant(merchant);
                yield break;
            }
        }

        /// <summary>
        /// In free-look mode the alternate stick steers the camera focal point, and a reticle
        /// (freeLookInteractor) follows it and snaps to nearby interactables when the stick is
        /// released. Mouse users get whatever ConnectToFreeLookMouseControls sets up. Moving the
        /// main stick, pressing back or selecting the mouse back button returns to the opened map.
        /// Showing node details on a squad with an adversary opens FreeLookUnitInfoMapState, which
        /// later returns to a fresh FreeLookMapState.
        /// </summary>
        public class FreeLookMapState : MapState
        {
            private Vector3 currentVelocity = Vector3.zero;

            /// <summary>
            /// Holds the last alternate-stick direction seen by OnAltDirectionalInput. Main-stick
            /// input only exits free look while this is zero, so steering the camera with the
            /// alternate stick keeps the state.
            /// </summary>
            private Vector2 lastFreeLookDirection = Vector2.zero;
            /// <summary>
            /// True while the alternate stick has moved the reticle since the last snap. It tells
            /// GetOffsetToNearestInteractable to search again rather than reuse
            /// lastClosestInteractable.
            /// </summary>
            private bool isReticlePositionDirty = false;

            /// <summary>
            /// Holds the interactable found by the most recent search; it is reused for the snap on
            /// every zero-direction event until the stick moves again.
            /// </summary>
            private IPlayerInteractable lastClosestInteractable = null;

            //we don't want the click to start on the close button to immediately open the squad details panel so we capture this click down first
            private bool gotMouseDown = false;

            /// <summary>
            /// All free-look setup happens in OnEnter, so building an instance does nothing beyond
            /// the base constructor; this is why a return state can be created ahead of time.
            /// </summary>
            public FreeLookMapState(MapController mapController, bool forceCaptureMouseDown = true) : base(mapController)
            {
            }

            /// <summary>
            /// Subscribes to input and UI events, activates the reticle, halts the player actor and
            /// shows the free-look UI. Each subscription here must stay matched by an
            /// unsubscription in OnExit. The last call applies the current input scheme, because
            /// the handler otherwise runs only when the scheme-changed event is raised.
            /// </summary>
            public override void OnEnter()
            {
                mapController.GameController.ToggleMapInputListener(true);

                mapController.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;

                mapController.inputListener.OnDirectionalInput += InputListener_OnDirectionalInput;
                mapController.inputListener.OnAltDirectionalInput += OnAltDirectionalInput;
                mapController.inputListener.OnShowNodeDetails += OnShowNodeDetails;
                mapController.inputListener.OnBack += OnExitFreeLookState;

                mapController.squadInfoPanel.OnShowSquadDetails += OnShowSquadDetailsButtonPressed;
                mapController.freeLookUI.MouseBackButton.OnSelected += MouseBackButton_OnSelected;

                ConnectToFreeLookInteractorEvents();
                ConnectToFreeLookMouseControls();

                this.mapController.freeLookInteractor.gameObject.SetActive(true);
                // Zero movement keeps the player actor still while the camera is steered.
                mapController.playerMapActor.UpdateMovement(Vector2.zero);
                mapController.freeLookUI.SetVisible(true);
                mapController.freeLookUI.SetBackButtonText(this.mapController.Game.GetUIString("mapFreeLookMouseExitButton"));
                mapController.mouseTargetIndicator.SetVisible(false);
                mapController.SkipClockMovingState = false;

                OnInputSchemeChanged(mapController.inputListener.CurrentInputScheme);
            }

            /// <summary>
            /// Turns the map input listener off before anything else, then stops early if the
            /// controller has been destroyed, so the listener and panels are not touched at that
            /// point.
            /// </summary>
            public override void OnExit()
            {
                mapController.GameController.ToggleMapInputListener(false);

                if (mapController.destroyed)
                {
                    return;
                }

                mapController.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;

                mapController.inputListener.OnDirectionalInput -= InputListener_OnDirectionalInput;
                mapController.inputListener.OnAltDirectionalInput -= OnAltDirectionalInput;
                mapController.inputListener.OnShowNodeDetails -= OnShowNodeDetails;
                mapController.inputListener.OnBack -= OnExitFreeLookState;

                mapController.squadInfoPanel.OnShowSquadDetails -= OnShowSquadDetailsButtonPressed;
                mapController.freeLookUI.MouseBackButton.OnSelected -= MouseBackButton_OnSelected;

                DisconnectFromFreeLookInteractorEvents();
                DisconnectFromFreeLookMouseControls();

                if (mapController.destroyed)
                {
                    return;
                }

                this.mapController.freeLookInteractor.gameObject.SetActive(false);

                mapController.doorInfoPanel.Hide();
                mapController.taskInfoPanel.Hide();

                // The squad info panel is hidden here only when not heading to the unit info
                // state, whose OnEnter sets that panel's visibility itself.
                if (!isTransitioningToUnitInfoState)
                {
                    mapController.squadInfoPanel.Hide();
                }

                mapController.merchantInfoPanel.Hide();
                mapController.HideAllSquadMovementPreviews();
                mapController.taskBlockingPanelController.HideAllPanels();

                mapController.freeLookDisplay.SetVisible(false);
                mapController.freeLookUI.SetVisible(false);

                mapController.taskBlockingPanelController.HideAllPanels();
            }

            /// <summary>
            /// Runs the base per-frame work, refreshes the hovered area for controller play, then
            /// handles opening squad details with a mouse click.
            /// </summary>
            public override void Update(float deltaTime)
            {
                base.Update(deltaTime);
                UpdateHoveredArea();

                //don't auto open squad details if using mouse, user must manually click on squad
                if (mapController.inputListener.CurrentInputScheme == GameInputScheme.KeyboardMouse && mapController.squadInfoPanel.IsVisible)
                {
                    // For example, a press in frame 10 sets gotMouseDown and a release in frame 12
                    // opens details. A release in frame 12 with no press seen here does nothing.
                    if (Input.GetMouseButtonDown(0))
                    {
                        gotMouseDown = true;
                    }

                    if (gotMouseDown && (Input.GetMouseButtonUp(0)))
                    {
                        OnShowSquadDetailsButtonPressed();
                    }
                }
                else
                {
                    // Switching to a gamepad or hiding the panel clears a pending press, so a
                    // later release cannot complete it.
                    gotMouseDown = false;
                }
            }

            /// <summary>
            /// The on-screen free-look display is for controller play only and stays hidden for
            /// keyboard and mouse.
            /// </summary>
            private void OnInputSchemeChanged(GameInputScheme inputScheme)
            {
                mapController.freeLookDisplay.SetVisible(inputScheme != GameInputScheme.KeyboardMouse);
            }

            /// <summary>
            /// Leaves free look when the main stick moves, but only while the alternate stick was
            /// last reported at rest. For example, main (1,0) with last alternate (0,0) exits,
            /// while main (1,0) with last alternate (0.5,0) keeps the state.
            /// </summary>
            protected override void InputListener_OnDirectionalInput(Vector2 direction)
            {
                if (direction != Vector2.zero && lastFreeLookDirection == Vector2.zero)
                {
                    OnExitFreeLookState();
                }
            }

            /// <summary>
            /// Moves the camera focal point and the reticle together from the alternate stick. A
            /// non-zero input is clamped to length 1, scaled by freeLookInputMod, added once per
            /// event and then clamped to the map bounds. For example, (3,4) becomes (0.6,0.8), and
            /// with freeLookInputMod 2 it shifts the focal point by (1.2,1.6,0). The step is not
            /// scaled by frame time. A zero input instead nudges the focal point onto the nearest
            /// eligible interactable within snap range.
            /// </summary>
            private void OnAltDirectionalInput(Vector2 direction)
            {
                Vector3 focalPoint = mapController.GetCameraFocalPoint();

                if (direction != Vector2.zero)
                {
                    // The Vector2 widens to a Vector3 with z 0, so the focal point only moves in x
                    // and y.
                    Vector3 modifier = Vector3.ClampMagnitude(direction, 1);
                    modifier *= mapController.freeLookInputMod;

                    focalPoint += modifier;
                    focalPoint = ClampPositionToMapBounds(focalPoint);
                    isReticlePositionDirty = true;
                }
                else if (direction == Vector2.zero)
                {
                    focalPoint += GetOffsetToNearestInteractable();
                    // Clearing the flag makes later zero events reuse the interactable found now
                    // instead of searching again.
                    isReticlePositionDirty = false;
                }

                mapController.SetCameraFocalPoint(focalPoint);
                // Keeps the reticle on the camera focal point, so hover and snap checks use where
                // the player is looking.
                mapController.freeLookInteractor.transform.position = focalPoint;
                lastFreeLookDirection = direction;
            }

            /// <summary>
            /// Opens unit info only when the squad panel is active and its squad has an adversary;
            /// otherwise the request does nothing. The flag is set before State is assigned, so
            /// this state's OnExit leaves the squad panel up. The return state is a new
            /// FreeLookMapState, not this instance, so free look restarts with its fields at their
            /// defaults.
            /// </summary>
            private void OnShowNodeDetails()
            {
                if (mapController.squadInfoPanel.gameObject.activeSelf && mapController.squadInfoPanel.Squad.Adversary != null)
                {
                    isTransitioningToUnitInfoState = true;
                    mapController.State = new FreeLookUnitInfoMapState(mapController, mapController.squadInfoPanel.Squad.Adversary, mapController.squadInfoPanel.Squad, new FreeLookMapState(mapController, false));
                }
            }

            /// <summary>
            /// The transition state recenters the camera on the player before the opened map state
            /// takes over.
            /// </summary>
            private void OnExitFreeLookState()
            {
                mapController.State = new FreeLookTransitionToOpenedMap(mapController);
            }

            /// <summary>
            /// A squad-details click goes through the same adversary check as the node-details
            /// input.
            /// </summary>
            private void OnShowSquadDetailsButtonPressed()
            {
                OnShowNodeDetails();
            }

            /// <summary>
            /// Exits free look when the mouse back button becomes selected; deselection is ignored.
            /// </summary>
            private void MouseBackButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    button.Select();
                    OnExitFreeLookState();
                }

            }

            /// <summary>
            /// Returns the x-y offset from the reticle's collider to the nearest eligible
            /// interactable. It returns zero when snapping is off (radius zero or below), when
            /// nothing is found, or when the target is too far. The test compares the squared
            /// distance with freeLookSnapRadius directly: a radius of 4 accepts an offset of (1,1),
            /// squared length 2, but rejects (2,1), squared length 5.
            /// </summary>
            private Vector3 GetOffsetToNearestInteractable()
            {
                if (mapController.freeLookSnapRadius <= 0)
                {
                    return Vector3.zero;
                }

                IPlayerInteractable closestInteractable;

                if (isReticlePositionDirty)
                {
                    // The first filter accepts every candidate; task points are narrowed by
                    // TaskPointRequirement.
                    closestInteractable = mapController.GetInteractableClosestToPosition(mapController.freeLookInteractor.ColliderPosition, d => { return true; }, TaskPointRequirement);
                }
                else
                {
                    closestInteractable = lastClosestInteractable;
                }

                if (closestInteractable != null)
                {
                    lastClosestInteractable = closestInteractable;
                    Vector3 closestPointPosition = closestInteractable.ColliderPosition;
                    // Only x and y are compared; when added to the focal point, the resulting
                    // Vector2 becomes a Vector3 with z 0.
                    Vector2 direction = new Vector2(closestPointPosition.x, closestPointPosition.y) - (Vector2)mapController.freeLookInteractor.ColliderPosition;

                    if (direction.sqrMagnitude <= mapController.freeLookSnapRadius)
                    {
                        return direction;
                    }
                }

                return Vector3.zero;
            }

            /// <summary>
            /// A task point with an area task qualifies only if that task is visible and passes
            /// GetTaskRequirement. Without an area task, one visible passing core task is enough. A
            /// point with no area task and no core tasks never qualifies.
            /// </summary>
            private bool TaskPointRequirement(MapTaskPoint taskPoint)
            {
                if (taskPoint.AreaTask != null)
                {
                    if (taskPoint.AreaTask.Hidden == false && GetTaskRequirement(taskPoint.AreaTask))
                    {
                        return true;
                    }
                }
                else
                {
                    foreach (MapTask task in taskPoint.CoreTasks)
                    {
                        if (task.Hidden == false && GetTaskRequirement(task))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Every task without an active reinforcements trigger qualifies. A reinforcement task
            /// qualifies only while its trigger's X is 5 or less, so X 5 passes and X 6 fails.
            /// </summary>
            private bool GetTaskRequirement(MapTask task)
            {
                // check for reinforcement tasks
                if (task.DoActiveTriggersContainUITag(UITags.REINFORCEMENTS))
                {
                    // REINFORCEMENTS tag is used for both main world and in-squad Reinforcement tasks
                    // main world. In the main world, an enemy icon is only present when there will actually be new forces
                    if (task.GetMissionTriggerWithUITag(UITags.REINFORCEMENTS).X <= 5)
                    {
                        return true;
                    }
                }
                else
                {
                    // If we get here, we know that task is not a reinforcement task, so return true
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Time of the last hover raycast. It advances only when a raycast actually runs, so
            /// the early returns do not delay the next check.
            /// </summary>
            private float lastHoverRaycastTime = 0;
            /// <summary>
            /// The area under the screen centre during controller play; blocking panels are
            /// refreshed only when it changes.
            /// </summary>
            private Map.MapArea hoveredArea;
            private RaycastHit lastHoverRaycastHit;
            /// <summary>
            /// For controller play, casts a ray from the centre of the terrain camera's viewport at
            /// most once per mouseRaycastFrequency seconds. When the ray hits the ground collider
            /// of a known area that differs from the last one, the task blocking panels switch to
            /// that area. Keyboard and mouse play skips all of this.
            /// </summary>
            private void UpdateHoveredArea()
            {
                if (mapController.inputListener.CurrentInputScheme == GameInputScheme.KeyboardMouse || ((Time.time - lastHoverRaycastTime) < mapController.mouseRaycastFrequency))
                {
                    return;
                }

                // In the rebel base or the adversary hierarchy the area is cleared without a
                // raycast.
                if (mapController.Game.InRebelBase || mapController.state is AdversaryHierarchyState)
                {
                    hoveredArea = null;
                    return;
                }

                Ray mouseRay = mapController.terrainCamera.Camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0));

                // The mask holds only the MapUIBehindUnits layer, so colliders on other layers are
                // ignored by the ray.
                if (Physics.Raycast(mouseRay, out lastHoverRaycastHit, mapController.mouseTargetRaycastDistance, 1 << LayerMask.NameToLayer("MapUIBehindUnits")))
                {
                    if (mapController.currentMap != null)
                    {
                        MapAreaGroundCollider mapAreaGroundCollider = lastHoverRaycastHit.transform.GetComponent<MapAreaGroundCollider>();
                        // The hit must be an area ground collider whose area ID is set and present
                        // in the current map; a hit on anything else leaves hoveredArea unchanged.
                        if (mapAreaGroundCollider != null && !string.IsNullOrEmpty(mapAreaGroundCollider.MapArea.areaID) && mapController.currentMap.Areas.Has(mapAreaGroundCollider.MapArea.areaID))
                        {
                            Peltetix.SRRW.Engine.Map.MapArea area = mapController.currentMap.Areas[mapAreaGroundCollider.MapArea.areaID];
                            if (hoveredArea != area)
                            {
                                hoveredArea = area;
                                // Panels for the previous area are cleared before the new area's
                                // panels are shown.
                                mapController.taskBlockingPanelController.HideAllPanels();
                                mapController.taskBlockingPanelController.ShowBlockingPanelsForArea(hoveredArea);
                            }
                        }
                    }
                }
                else
                {
                    // A miss clears the area but leaves any panels already shown in place.
                    hoveredArea = null;
                }

                lastHoverRaycastTime = Time.time;
            }
        }

        /// <summary>
        /// A short bridge state that recenters the camera on the current map actor and hands over
        /// to OpenedMapState once the camera arrives. It subscribes to no input, so nothing reacts
        /// to input while the camera travels.
        /// </summary>
        public class FreeLookTransitionToOpenedMap : MapState
        {
            public FreeLookTransitionToOpenedMap(MapController mapController) : base(mapController)
            {
            }

            public override void OnEnter()
            {
                // The transition runs as a coroutine on the controller, so it continues across
                // frames while this state is current.
                mapController.StartCoroutine(DoTransition());
            }

            public override void OnExit()
            {
            }

            private System.Collections.IEnumerator DoTransition()
            {
                // Waiting one frame defers the retarget until after OnEnter has returned.
                yield return null;
                mapController.SetCameraFocalPoint(mapController.CurrentMapActor.Position);
                // Polls once per frame; if the camera never reaches the player, the handover below
                // never happens.
                yield return new WaitUntil(() => { return mapController.IsCameraOnPlayer; });
                mapController.State = new OpenedMapState(mapController, false);
            }
        }

        /// <summary>
        /// Shows the adversary info panel and squad HUD for one squad. Cycle inputs step through
        /// the panel's buttons, and back returns to the state passed in. It reports neither open
        /// nor idle while shown.
        /// </summary>
        public class FreeLookUnitInfoMapState : MapState
        {
            private IAdversary adversary;
            private Squad squad;
            private MapState returnToState;

            public FreeLookUnitInfoMapState(MapController mapController, IAdversary adversary, Peltetix.SRRW.Engine.Squad squad, MapState returnToState) : base(mapController)
            {
                this.adversary = adversary;
                this.squad = squad;
                this.returnToState = returnToState;
                IsOpen = false;
                IsIdle = false;
            }

            /// <summary>
            /// Subscribes to input, hides the free-look back button, fills and shows the adversary
            /// panel with its default button selected, and binds the close button's icon to the
            /// UIBack action. The squad info panel is hidden while the adversary panel is up. The
            /// final call builds the button bar for the current scheme.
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

                mapController.adversaryInfoPanel.SetAdversary(adversary, squad);
                mapController.adversaryInfoPanel.UpdateView();
                mapController.adversaryInfoPanel.SetVisible(true);
                mapController.adversaryInfoPanel.ButtonGroup.SelectDefaultButton();
                mapController.adversaryInfoPanel.MouseCloseButton.ConfigureInputIcon(mapController.inputListener, "UIBack");

                mapController.squadHUDController.SetVisible(true);
                mapController.squadHUDController.ShowSquadHUD(this.squad);

                mapController.buttonInfoBar.Configure(mapController.inputListener);

                mapController.squadInfoPanel.SetVisible(false);

                OnInputSchemeChanged(mapController.InputListener.CurrentInputScheme);
            }

            /// <summary>
            /// Reverses OnEnter, including restoring the free-look back button that OnEnter hid.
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
            /// Plays the back sound and switches to the stored return state; from FreeLookMapState
            /// that is a fresh FreeLookMapState.
            /// </summary>
            private void OnBack()
            {
                mapController.AudioController.Play(mapController.AudioController.DefaultBackOrCancelClip);
                mapController.State = returnToState;
            }

            private void OnCyclePrevious()
            {
                mapController.adversaryInfoPanel.ButtonGroup.SelectPreviousButton();
            }

            private void OnCycleNext()
            {
                mapController.adversaryInfoPanel.ButtonGroup.SelectNextButton();
            }

            /// <summary>
            /// Directional input does nothing here; the panel is navigated with the cycle inputs.
            /// </summary>
            protected override void InputListener_OnDirectionalInput(Vector2 direction)
            {
            }

            private void OnConfirm()
            {
            }

            /// <summary>
            /// Selecting the mouse close button behaves like the back input; deselection is
            /// ignored.
            /// </summary>
            private void MouseCloseButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    button.Select();
                    OnBack();
                }

            }

            /// <summary>
            /// Rebuilds the button bar from scratch on every scheme change, so repeated changes do
            /// not stack cells; the bar is visible only for controller play. The previous-cycle
            /// cell has no label and sits beside the labelled next-cycle cell.
            /// </summary>
            private void OnInputSchemeChanged(GameInputScheme scheme)
            {

                mapController.buttonInfoBar.SetVisible(scheme != GameInputScheme.KeyboardMouse);
                mapController.buttonInfoBar.RemoveAllCells();
                mapController.buttonInfoBar.AddCell("UICyclePrevious", null, ButtonInfoBar.AnchorPosition.Left);
                mapController.buttonInfoBar.AddCell("UICycleNext", mapController.Game.GetUIString("bibCycleTabs"), ButtonInfoBar.AnchorPosition.Left);
                mapController.buttonInfoBar.AddCell("UIBack", mapController.Game.GetUIString("bibBack"), ButtonInfoBar.AnchorPosition.Right);
            }
        }

        /// <summary>
        /// Wraps another state while the game menu is shown. It mirrors that state's open, idle and
        /// hierarchy flags so callers see the underlying status, and returns to that same instance
        /// when the menu's hide animation finishes.
        /// </summary>
        public class GameMenuOpenedMapState : MapState
        {
            private bool jumpToLevelUpScreen = false;
            private bool showMerchant = false;
            private MapState returnState = null;
            private GameMenuController.PauseContext pauseContext;
            private PlayerMapActor playerMapActor;

            public GameMenuOpenedMapState(MapController mapController, MapState returnState, GameMenuController.PauseContext pauseContext, PlayerMapActor playerMapActor = null, bool jumpToLevelUpScreen = false, bool showMerchant = false) : base(mapController)
            {
                IsOpen = returnState.IsOpen;
                IsIdle = returnState.IsIdle;
                IsShowingAdversaryHierarchy = returnState.IsShowingAdversaryHierarchy;
                this.returnState = returnState;
                this.jumpToLevelUpScreen = jumpToLevelUpScreen;
                this.pauseContext = pauseContext;
                this.playerMapActor = playerMapActor;
                this.showMerchant = showMerchant;
            }

            /// <summary>
            /// Stops the player actor if one was given, shows all resources, and opens the menu
            /// with the pause context and the merchant or level-up options. It then listens for the
            /// background panel's hide animation to know when to leave.
            /// </summary>
            public override void OnEnter()
            {
                mapController.Game.OnPlayerResourcesChanged += Game_OnPlayerResourcesChanged;
                playerMapActor?.UpdateMovement(Vector2.zero);
                mapController.PlayerResourcePanel.ShowAllResources(true);
                mapController.GameMenuController.Toggle(true, pauseContext, showMerchant, jumpToLevelUpScreen);
                mapController.GameMenuController.View.BackgroundPanel.OnHideAnimationComplete += OnGameMenuHideComplete;
                mapController.SkipClockMovingState = false;
            }

            public override void OnExit()
            {
                // The resource unsubscription is skipped when Game is null.
                if (mapController.Game != null)
                    mapController.Game.OnPlayerResourcesChanged -= Game_OnPlayerResourcesChanged;
                mapController.GameMenuController.View.BackgroundPanel.OnHideAnimationComplete -= OnGameMenuHideComplete;
            }

            /// <summary>
            /// Resource changes while the menu is open refresh the mouse action bar's button
            /// states.
            /// </summary>
            private void Game_OnPlayerResourcesChanged(ResourceCollection.ReadOnlyCollection delta, ResourceCollection.ReadOnlyCollection current)
            {
                mapController.mapMouseActionBar.RefreshButtonStates();
            }

            /// <summary>
            /// Returns to the saved state object itself, not a new one, so its fields keep the
            /// values they had before the menu opened.
            /// </summary>
            private void OnGameMenuHideComplete()
            {
                mapController.State = returnState;

                // Reset hierarchy play back speed back to normal to account for pause
                if (mapController.State is AdversaryHierarchyState)
                {
                    (mapController.State as AdversaryHierarchyState).GoToIdle();
                }
            }
        }

        public abstract partial class MapState
        {
            /// <summary>
            /// The owning controller, whose shared fields and panels every state reads and drives.
            /// </summary>
            protected MapController mapController;
            /// <summary>
            /// Recomputed on each Update while standard controls are connected.
            /// </summary>
            protected bool enableSquadMovement = false;
            protected bool isPlayerAtBlockade;

            /// <summary>
            /// Set by FreeLookMapState before it switches to the unit info state, so its own OnExit
            /// keeps the squad info panel up.
            /// </summary>
            protected bool isTransitioningToUnitInfoState = false;

            /// <summary>
            /// Starts as the free-look interactor, assigned in the constructor.
            /// </summary>
            protected MapInteractor currentMouseInteractor;

            protected bool isPC = true;

            protected Vector3 camCurrentVelocity = Vector3.zero;

            #region Standard Map Actor Controls
            /// <summary>
            /// While true, Update runs mouse-driven actor movement and FixedUpdate makes the camera
            /// follow the current actor.
            /// </summary>
            protected bool isConnectedToStandardMapActorControls;

            private RaycastHit lastMouseRaycastHit;
            private Vector3 lastMouseRaycastHitPosition;

            private float mouseTimeoutTimer = 0;
            private float mouseTimeoutTimerStartTime = 0;
            private float lastMouseRaycastTime = 0;

            private bool isAvoidingCollision = false;

            private RaycastHit lastAvoidanceRaycastHitStraight;
            private RaycastHit lastAvoidanceRaycastHitLeft;
            private RaycastHit lastAvoidanceRaycastHitRight;

            private bool isAddingLeftForce = false;
            private bool isAddingRightForce = false;
            #endregion

            #region Free Look Map Actor Controls
            /// <summary>
            /// While true, Update runs the drag and free-look mouse steps every frame.
            /// </summary>
            protected bool isConnectedToFreeLookMouseControl;
            protected bool isConnectedToFreeLookInteractorEvents;

            protected IPlayerInteractable lastClickedInteractable;
            protected bool canPlayerPerformTaskAtLastClickedInteractable = false;

            //triggered when the player is within a certain distance of a MapNode, force the camera to follow the player
            protected bool forceCameraToFollowPlayer = false;

            protected bool isDragging;
            protected bool isDraggingThreshholdBroken;
            protected bool isDraggingEnding = false;

            private Vector3 dragScreenAnchorPoint;
            private Vector3 dragWorldAnchorPoint;
            private bool gotDragAnchorPoint = false;

            private Vector3 lastDragVelocity = Vector3.zero;
            private float freeLookCamDeceleration;

            private Vector3 currentCollisionAvoidanceForce = Vector3.zero;

            private float lastAvoidanceCheckTime = -1;
            #endregion

            private bool isMouseInPlayerArea = true;
            /// <summary>
            /// Becomes true after the first Update that runs to its end.
            /// </summary>
            private bool hasOneFramePast = false;

            private Map.MapArea mouseHoveredArea;

            private AsyncOperationHandle<UnitMapSubAsset> rebelBaseMapSubAssetHandle;

            /// <summary>
            /// Defaults every state to open and idle with the hierarchy hidden. Subclasses
            /// overwrite these after the base constructor runs, as the unit info and game menu
            /// states do.
            /// </summary>
            public MapState(MapController mapController)
            {
                this.mapController = mapController;
                IsIdle = true;
                IsOpen = true;
                IsShowingAdversaryHierarchy = false;
                currentMouseInteractor = mapController.freeLookInteractor;
                isPC = true;
            }

            public virtual bool IsOpen { get; protected set; }
            public virtual bool IsIdle { get; protected set; }
            public virtual bool IsShowingAdversaryHierarchy { get; protected set; }

            public virtual void OnEnter()
            {
            }

            public virtual void OnExit()
            {
            }

            /// <summary>
            /// Per-frame driver shared by all states; which parts run depends on which control sets
            /// are connected. The mouse interactor and cursor update for either set. With standard
            /// controls, Update stops early when outside the rebel base with no map loaded, which
            /// also skips the free-look steps and leaves hasOneFramePast unchanged for that frame.
            /// </summary>
            public virtual void Update(float deltaTime)
            {
                if (isConnectedToStandardMapActorControls || isConnectedToFreeLookMouseControl)
                {
                    UpdateMouseInteractorPosition();
                    UpdateMouseCursor();
                }

                if (isConnectedToStandardMapActorControls)
                {
                    if (!mapController.Game.InRebelBase && mapController.currentMap == null)
                    {
                        return;
                    }

                    // Movement is allowed only when the controller is not busy, no event has input
                    // enabled, and neither the game menu nor the options are toggled on.
                    this.enableSquadMovement = !mapController.IsBusy && !mapController.EventController.IsToggledOnAndInputEnabled && !mapController.GameMenuController.IsToggledOn && !mapController.OptionsController.IsToggledOn;

                    if (this.enableSquadMovement)
                    {
                        if (mapController.inputListener.CurrentInputScheme == GameInputScheme.KeyboardMouse){
                            UpdateMouseMapActorMovement();
                        }
                        else
                        {
                            // Under a gamepad any mouse target is cleared, so mouse movement does
                            // not apply.
                            ResetMouseMapActorTarget();
                        }
                    }
                    else
                    {
                        // When movement is blocked, the actor is halted and the cursor returns to
                        // the system default.
                        mapController.playerMapActor.UpdateMovement(Vector2.zero);
                        mapController.CursorController.SetState(CursorController.State.SystemDefault);
                    }
                }

                if (isConnectedToFreeLookMouseControl)
                {
                    // Drag state is updated first, so the drag and mouse steps see this frame's
                    // value.
                    UpdateIsDragging();
                    UpdateFreeLookDragControls(deltaTime);
                    UpdateFreeLookMouseControls(deltaTime);
                }

                hasOneFramePast = true;
            }

            /// <summary>
            /// With standard controls, the camera focal point follows the current map actor on
            /// every physics step.
            /// </summary>
            public virtual void FixedUpdate(float deltaTime)
            {
                if (isConnectedToStandardMapActorControls)
                {
                    mapController.SetCameraFocalPoint(mapController.CurrentMapActor.Position);
                }
            }

            // when interacting with a task in the level 0 Adversary Squad menu
            protected virtual void PerformTaskAtPlayerCurrentPosition()
            {
            }

            /// <summary>
            /// The map operation coroutines from here on are no-op defaults that complete on the
            /// first advance. A state overrides only the operations it must react to, and callers
            /// can run any of them on any state.
            /// </summary>
            public virtual System.Collections.IEnumerator OpenMap()
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator CloseMap()
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator ChangeMap(Peltetix.SRRW.Engine.Map map)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator OpenAdversaryHierarchy(bool idleOnComplete, bool closeOnComplete)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator CloseAdversaryHierarchy()
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator OpenRebelBase()
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator CloseRebelBase()
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator LookAtPlayer()
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator LookAtTask(MapTask task)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator LookAtSquad(Squad squad)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator PlayCinematic(MapCinematic cinematic)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator PlayHierarchyEvent(System.Collections.Generic.IReadOnlyList<IAdversaryHierarchyDelta> hierarchyEventData)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator AddPendingAreaTask(Peltetix.SRRW.Engine.Map map, MapTaskData taskData)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator AddPendingAreaTask(Peltetix.SRRW.Engine.Map.MapArea area, MapTaskData taskData)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator ResolveAreaTask(Peltetix.SRRW.Engine.Map.MapTask task)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator ClaimArea(Peltetix.SRRW.Engine.Map.MapArea area)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator AssignDoorTask(Peltetix.SRRW.Engine.Map.MapTask task)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator ResolveDoorTask(Peltetix.SRRW.Engine.Map.MapTask task)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator AssignLayerTask(Peltetix.SRRW.Engine.Map.MapTask task)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator ResolveLayerTask(Peltetix.SRRW.Engine.Map.MapTask task)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator ChangeTaskState(Peltetix.SRRW.Engine.Map.MapTask task)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator ChangeTaskIcon(Peltetix.SRRW.Engine.Map.MapTask task, string icon)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator PlacePlayerInArea(Peltetix.SRRW.Engine.Map.MapArea area)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator PlacePlayerAtTask(Peltetix.SRRW.Engine.Map.MapTask task)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator FastTravelPlayer(Peltetix.SRRW.Engine.Map.MapArea from, Peltetix.SRRW.Engine.Map.MapArea to, Peltetix.SRRW.Engine.Map.MapDoor door, Peltetix.SRRW.Engine.Map.MapTask task)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator MovePlayerToAreaThroughDoor(Peltetix.SRRW.Engine.Map.MapDoor door, Peltetix.SRRW.Engine.Map.MapArea area, Peltetix.SRRW.Engine.Map.MapDoor destinationDoor, DoorTravelType doorTravelType)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator RemoveEnemySquadFromMap(Peltetix.SRRW.Engine.Squad squad)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator PlaceEnemySquadInArea(Peltetix.SRRW.Engine.Squad squad, Peltetix.SRRW.Engine.Map.MapArea area)
            {
                yield break;
            }

            public virtual System.Collections.IEnumerator MoveEnemySquadToAreaThroughDoor(
                Peltetix.SRRW.Engine.Squad squad,
                Peltetix.SRRW.Engine.Map.MapDoor door,
                Peltetix.SRRW.Engine.Map.MapArea area,
                Peltetix.SRRW.Engine.Map.MapDoor destinationDoor)
            {
                yield break;
            }
        }
    }
}
