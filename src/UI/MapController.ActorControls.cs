/*
 * Drives the mouse controls of a map state. A rate-limited raycast from the cursor finds the
 * hovered map area and moves a mouse interactor there, and the cursor icon is then picked from
 * whatever that interactor touches. Releasing the move-to-target button sets a world target, and
 * the player's map actor steers toward it with a stall timeout and raycast collision avoidance.
 * Free-look code pans the camera by hovering near the screen edge or by click-dragging, where a
 * small state machine decides when a press becomes a drag. Connect and Disconnect pairs guard
 * event subscriptions with flags, and they share fields such as isDragging, isMouseInPlayerArea
 * and the last mouse target with the update methods.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using DG.Tweening;
using Peltetix.SRRW.UI;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Map;
using static Peltetix.SRRW.UI.ControllerSupport;
using TMPro;
using Peltetix.SRRW.Graphics;
using Vectrosity;

namespace Peltetix.SRRW.UI {
    public partial class MapController : GameMonoBehaviour {
        // behaviors

        public abstract partial class MapState {
            /// <summary>
            /// Coroutine hooks for map events such as enemy squad moves, merchant spawns, mission
            /// clock changes and free look; the base versions end at once without yielding a frame,
            /// so states that do not handle an event finish it immediately.
            /// </summary>
            public virtual IEnumerator MoveEnemySquadToDoor(Squad squad, MapDoor door) {
                yield break;
            }

            public virtual IEnumerator MoveEnemySquadToTask(Squad squad, MapTask task) {
                yield break;
            }

            public virtual IEnumerator MoveEnemySquadToPlayer(Squad squad) {
                yield break;
            }

            public virtual IEnumerator SpawnMerchantAtTask(Merchant merchant, MapTask task) {
                yield break;
            }

            public virtual IEnumerator SpawnMerchantAtPlayer(Merchant merchant) {
                yield break;
            }

            public virtual IEnumerator RemoveMerchant(Merchant merchant) {
                yield break;
            }

            /// <summary>
            /// Default mission clock hooks do nothing; a state that animates the clock overrides
            /// both the begin and stop pair.
            /// </summary>
            public virtual IEnumerator BeginMovingMissionClock() {
                yield break;
            }

            public virtual IEnumerator StopMovingMissionClock() {
                yield break;
            }

            public virtual IEnumerator ShowSquadGainedTraits(Squad squad, string[] traits) {
                yield break;
            }

            /// <summary>
            /// Default free-look entry finishes at once; states that support free look override it.
            /// </summary>
            public virtual IEnumerator EnterFreeLook() {
                yield break;
            }

            /// <summary>
            /// Updates the hovered area and the mouse interactor position at most once every
            /// mouseRaycastFrequency seconds, and only under the keyboard and mouse scheme, so
            /// other schemes leave the cached hover state untouched.
            /// </summary>
            private void UpdateMouseInteractorPosition() {
                if (mapController.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse) {
                    return;
                }

                if (Time.time - lastMouseRaycastTime < mapController.mouseRaycastFrequency) {
                    return;
                }

                // Stays at zero when the raycast misses, so the interactor is parked at the world
                // origin rather than left at its last position.
                var position = Vector3.zero;

                // Only the MapUIBehindUnits layer is hit, so units and other layers do not block
                // the area lookup; the hit is kept in lastMouseRaycastHit for later use.
                if (Physics.Raycast(mapController.terrainCamera.Camera.ScreenPointToRay(Input.mousePosition), out lastMouseRaycastHit, mapController.mouseTargetRaycastDistance, 1 << LayerMask.NameToLayer("MapUIBehindUnits"))) {
                    position = lastMouseRaycastHit.point;
                    lastMouseRaycastHitPosition = position;

                    // In the rebel base and on the adversary hierarchy screen there are no
                    // per-area rules, so the whole ground counts as the player's area.
                    if (mapController.Game.InRebelBase) {
                        mouseHoveredArea = null;
                        isMouseInPlayerArea = true;
                    }
                    else if (mapController.state is AdversaryHierarchyState) {
                        mouseHoveredArea = null;
                        isMouseInPlayerArea = true;
                    }
                    else if (mapController.currentMap != null) {
                        // A hit without a MapAreaGroundCollider, or with an area ID the current
                        // map lacks, leaves mouseHoveredArea at its previous value.
                        var areaGroundCollider = lastMouseRaycastHit.transform.GetComponent<MapAreaGroundCollider>();

                        if (areaGroundCollider != null) {
                            if (!string.IsNullOrEmpty(areaGroundCollider.MapArea.areaID) && mapController.currentMap.Areas.Has(areaGroundCollider.MapArea.areaID)) {
                                mouseHoveredArea = mapController.currentMap.Areas[areaGroundCollider.MapArea.areaID];
                            }
                        }

                        // Player-area hover needs a resolved area equal to the squad's current
                        // area; a null hovered area always gives false.
                        isMouseInPlayerArea = mouseHoveredArea != null && mouseHoveredArea == mapController.Game.PlayerSquad.CurrentArea;
                    }
                }
                else {
                    mouseHoveredArea = null;
                    isMouseInPlayerArea = false;
                }

                // The interactor is only moved here; what it overlaps is read back through
                // CurrentInteractable in UpdateMouseCursor and the click handler.
                currentMouseInteractor.CachedTransform.position = position;
                // The timestamp is taken after the work, so the next raycast waits a full interval
                // from this one.
                lastMouseRaycastTime = Time.time;
            }

            /// <summary>
            /// Picks one cursor state by priority: dragging first, then a door, a task point, a
            /// merchant, a squad, and finally plain ground. The chosen state also gates what
            /// InputListener_OnMoveToTargetButtonUp does on release.
            /// </summary>
            private void UpdateMouseCursor() {
                if (mapController.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse) {
                    return;
                }

                var playerArea = mapController.Game.PlayerSquad.CurrentArea;

                if (isDragging) {
                    mapController.CursorController.SetState(CursorController.State.IsDragging);
                }
                else if (currentMouseInteractor.CurrentInteractable is MapDoorCollider) {
                    // Null-conditional access covers a collider without a door; that case fails
                    // the area comparison and shows CannotTravel.
                    var doorCollider = currentMouseInteractor.CurrentInteractable as MapDoorCollider;
                    var task = doorCollider?.Door?.GetTaskToPerform();

                    // Doors are only usable from the area the player squad stands in; doors of
                    // other areas always show CannotTravel.
                    if (doorCollider?.Door?.MapArea == playerArea) {
                        if (task == null) {
                            mapController.CursorController.SetState(CursorController.State.CanEnterDoor);
                        }
                        else {
                            // The door counts as interactable only when its task is activated and
                            // its blocking source exists and is deactivated; any other task state,
                            // including a task with no blocking source, shows CanTravel.
                            if (task.State == MapTask.TaskState.Activated && task.BlockingSource != null && task.BlockingSource.State == MapTask.TaskState.Deactivated) {
                                mapController.CursorController.SetState(CursorController.State.CanInteract);
                            }
                            else {
                                mapController.CursorController.SetState(CursorController.State.CanTravel);
                            }
                        }
                    }
                    else {
                        mapController.CursorController.SetState(CursorController.State.CannotTravel);
                    }
                }
                else if (currentMouseInteractor.CurrentInteractable is MapTaskPointCollider) {
                    var taskPointCollider = currentMouseInteractor.CurrentInteractable as MapTaskPointCollider;

                    if (mapController.Game.InRebelBase) {
                        var buildingType = taskPointCollider.taskPoint.BuildingType;
                        // The building type's enum name is lowercased to form the ID passed to the
                        // unlock check.
                        var isBuildingUnlocked = mapController.Game.IsRebelBuildingUnlocked(buildingType.ToString().ToLower());
                        // Dialogue-complete, None and locked buildings all fall back to CanTravel;
                        // only an unlocked building of another type gives CanInteract.
                        mapController.CursorController.SetState(buildingType == RebelBuildingData.UIBuildingType.DialogueComplete ? CursorController.State.CanTravel : buildingType == RebelBuildingData.UIBuildingType.None ? CursorController.State.CanTravel : !isBuildingUnlocked ? CursorController.State.CanTravel : CursorController.State.CanInteract);
                    }
                    else if (mapController.state is AdversaryHierarchyState) {
                        // Ranks are looked up by the task point ID, and only a rank whose
                        // adversary is revealed can be inspected.
                        var rank = mapController.Game.AdversaryHierarchy.GetRank(taskPointCollider.taskPoint.taskPointID);

                        if (rank != null && rank.Adversary != null && rank.Adversary.Revealed) {
                            mapController.CursorController.SetState(CursorController.State.CanInspect);
                        }
                        else {
                            mapController.CursorController.SetState(CursorController.State.CannotTravel);
                        }
                    }
                    else {
                        // Prefers the point's area task; otherwise the loop below takes a core
                        // task that is not hidden, and since it does not break, the last such task
                        // in CoreTasks wins.
                        var mapTask = taskPointCollider?.taskPoint?.AreaTask;

                        if (mapTask == null) {
                            if (taskPointCollider?.taskPoint?.CoreTasks != null) {
                                foreach (var tempTask in taskPointCollider?.taskPoint?.CoreTasks) {
                                    if (!tempTask.Hidden) {
                                        mapTask = tempTask;
                                    }
                                }
                            }
                        }

                        // Interactability needs the task to be in the player's area, to have an
                        // event for its current state and to pass CanPlayerPerformTask; a task
                        // with a LayerTask is judged wholly by that layer task.
                        var isInteractable = mapController.Game.InRebelBase;
                        var isPlayerInArea = false;

                        if (!isInteractable && mapTask != null && mapTask.MapArea == playerArea) {
                            isPlayerInArea = true;

                            if (mapTask.LayerTask != null) {
                                if (!string.IsNullOrEmpty(mapTask.LayerTask.EventIDForCurrentState) && mapController.Game.CanPlayerPerformTask(mapTask.LayerTask)) {
                                    isInteractable = true;
                                }
                            }
                            else {
                                if (!string.IsNullOrEmpty(mapTask.EventIDForCurrentState) && mapController.Game.CanPlayerPerformTask(mapTask)) {
                                    isInteractable = true;
                                }
                            }
                        }

                        // Interactable beats in-area, which beats out-of-area, so an in-area task
                        // the player cannot perform still shows CanTravel.
                        mapController.CursorController.SetState(isInteractable ? CursorController.State.CanInteract : isPlayerInArea ? CursorController.State.CanTravel : CursorController.State.CannotTravel);
                    }
                }
                else if (currentMouseInteractor.CurrentInteractable is MerchantActor) {
                    mapController.CursorController.SetState(CursorController.State.CanInteract);
                }
                else if (currentMouseInteractor.CurrentInteractable is SquadMapActor) {
                    mapController.CursorController.SetState(CursorController.State.CanInspect);
                }
                else {
                    // Hovering a UI object shows CanTravel even outside the player's area.
                    mapController.CursorController.SetState(isMouseInPlayerArea || mapController.inputListener.IsUIObjectHoveredByMouse() ? CursorController.State.CanTravel : CursorController.State.CannotTravel);
                }
            }

            /// <summary>
            /// Subscribes the movement and run handlers once; the flag makes repeated calls no-ops
            /// until DisconnectFromStandardMapActorControls clears it.
            /// </summary>
            protected void ConnectToStandardMapActorControls() {
                if (isConnectedToStandardMapActorControls) {
                    return;
                }

                mapController.inputListener.OnDirectionalInput += InputListener_OnDirectionalInput;
                mapController.inputListener.OnInputSchemeChanged += StandardMapActorControls_OnInputSchemeChanged;
                mapController.inputListener.OnRunButtonDown += InputListener_OnRunButtonDown;
                mapController.inputListener.OnRunButtonUp += InputListener_OnRunButtonUp;
                mapController.inputListener.OnMoveToTargetButtonUp += InputListener_OnMoveToTargetButtonUp;

                // Applies the current scheme right away, since the scheme-change event only fires
                // on later changes.
                StandardMapActorControls_OnInputSchemeChanged(mapController.inputListener.CurrentInputScheme);

                // Running starts at once if the run button is already held or the profile asks to
                // always run on the map, because no button-down event will arrive for a press made
                // earlier.
                if (mapController.inputListener.IsRunHeld || PlayerProfile.GetAlwaysRunOnMap()) {
                    InputListener_OnRunButtonDown();
                }

                // Zero input stops any movement left over from before the connection.
                mapController.CurrentMapActor.UpdateMovement(Vector2.zero);
                // The flag is set before ResetMouseMapActorTarget because that method does nothing
                // while disconnected; in the other order the old mouse target and indicator would
                // survive.
                isConnectedToStandardMapActorControls = true;

                ResetMouseMapActorTarget();
            }

            /// <summary>
            /// Mirror of the connect method; a no-op when not connected.
            /// </summary>
            protected void DisconnectFromStandardMapActorControls() {
                if (!isConnectedToStandardMapActorControls) {
                    return;
                }

                // The reset runs before the flag is cleared, since ResetMouseMapActorTarget
                // returns early once disconnected.
                ResetMouseMapActorTarget();
                mapController.inputListener.OnDirectionalInput -= InputListener_OnDirectionalInput;
                mapController.inputListener.OnInputSchemeChanged -= StandardMapActorControls_OnInputSchemeChanged;
                mapController.inputListener.OnRunButtonDown -= InputListener_OnRunButtonDown;
                mapController.inputListener.OnRunButtonUp -= InputListener_OnRunButtonUp;
                mapController.inputListener.OnMoveToTargetButtonUp -= InputListener_OnMoveToTargetButtonUp;
                // Cleared here because the run-button-up event can no longer reach this state
                // after unsubscribing.
                mapController.CurrentMapActor.IsRunning = false;
                isConnectedToStandardMapActorControls = false;
            }

            /// <summary>
            /// Empty by default; states that move the actor with directional input override it.
            /// </summary>
            protected virtual void InputListener_OnDirectionalInput(Vector2 direction) {

            }

            /// <summary>
            /// On switching to keyboard and mouse, the target is reset so the actor does not walk
            /// toward a stale mouse target.
            /// </summary>
            private void StandardMapActorControls_OnInputSchemeChanged(GameInputScheme inputScheme) {
                if (inputScheme == ControllerSupport.GameInputScheme.KeyboardMouse) {
                    ResetMouseMapActorTarget();
                }
            }

            private void InputListener_OnRunButtonDown() {
                mapController.CurrentMapActor.IsRunning = true;
            }

            private void InputListener_OnRunButtonUp() {
                mapController.CurrentMapActor.IsRunning = false;
            }

            /// <summary>
            /// Handles a mouse release. In the player's area it sets a move target, plays feedback
            /// and tries a task at the player's position; on a squad actor with an adversary it
            /// opens that unit's info. Releases during a drag are ignored.
            /// </summary>
            private void InputListener_OnMoveToTargetButtonUp() {
                if (!isConnectedToStandardMapActorControls || !enableSquadMovement || mapController.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse || isDragging) {
                    return;
                }

                if (isMouseInPlayerArea && !mapController.inputListener.IsUIObjectHoveredByMouse()) {
                    // A fresh raycast is made rather than the cached throttled one, so the target
                    // matches the cursor at the moment of release.
                    if (Physics.Raycast(mapController.terrainCamera.Camera.ScreenPointToRay(Input.mousePosition), out lastMouseRaycastHit, mapController.mouseTargetRaycastDistance, 1 << LayerMask.NameToLayer("MapUIBehindUnits"))) {
                        // When the cursor shows CanInteract or CanEnterDoor, the actor walks to
                        // the interactable's collider position instead of the exact ground point.
                        if ((mapController.CursorController.CurrentState == CursorController.State.CanInteract || mapController.CursorController.CurrentState == CursorController.State.CanEnterDoor) && currentMouseInteractor.CurrentInteractable != null) {
                            mapController.lastMouseTarget = currentMouseInteractor.CurrentInteractable.ColliderPosition;
                        }
                        else {
                            mapController.lastMouseTarget = lastMouseRaycastHit.point;
                        }

                        // Zero marks the stall timer as not running; it may only start after the
                        // start delay, so the actor has time to get moving before
                        // UpdateMouseMapActorMovement can judge it stalled.
                        mouseTimeoutTimer = 0;
                        mouseTimeoutTimerStartTime = Time.time + mapController.mouseMovementTimeoutCheckStartDelay;
                        mapController.mouseTargetIndicator.SetVisible(true);
                        mapController.mouseTargetIndicator.SetPosition(mapController.lastMouseTarget, 0);
                        mapController.CurrentMapActor.ShowMouseTargetPath(true, mapController.lastMouseTarget);
                        // Makes the camera follow the player again after any free-look panning.
                        forceCameraToFollowPlayer = true;
                        lastClickedInteractable = currentMouseInteractor.CurrentInteractable;
                        // Snapshots the task panel's answer now, while the clicked target is still
                        // hovered.
                        canPlayerPerformTaskAtLastClickedInteractable = mapController.taskInfoPanel.CanPlayerPerformTask;

                        if (mapController.CursorController.CurrentState == CursorController.State.CanInteract || mapController.CursorController.CurrentState == CursorController.State.CanEnterDoor) {
                            mapController.mouseClickedInteractableParticleSystem.transform.position = mapController.lastMouseTarget;
                            // Turning the particle object off and then on restarts its effect at
                            // the new target even if it was already playing.
                            mapController.mouseClickedInteractableParticleSystem.SetActive(false);
                            mapController.mouseClickedInteractableParticleSystem.SetActive(true);
                            mapController.AudioController.Play(mapController.mouseMoveToInteractableAudio, 1f, false, AudioController.MixerGroup.UI);
                        }
                        else {
                            mapController.AudioController.Play(mapController.mouseMoveTargetSetAudio, 1f, false, AudioController.MixerGroup.UI);
                        }
                    }
                    // Runs even when the raycast above missed, since it sits outside that branch.
                    PerformTaskAtPlayerCurrentPosition();
                }
                else if (currentMouseInteractor.CurrentInteractable is SquadMapActor) {
                    var squadActor = currentMouseInteractor.CurrentInteractable as SquadMapActor;

                    if (squadActor?.Squad?.Adversary != null) {
                        // Set before the state change so the rest of this state's handling can
                        // tell the switch was deliberate.
                        isTransitioningToUnitInfoState = true;
                        // The new OpenedMapState is passed as the state to return to after the
                        // unit info view.
                        mapController.State = new FreeLookUnitInfoMapState(mapController, squadActor.Squad.Adversary, squadActor.Squad, new OpenedMapState(mapController, false));
                    }
                }
            }

            /// <summary>
            /// Steers the current map actor toward lastMouseTarget until it is within
            /// mouseTargetBuffer or has stalled for mouseMovementTimeoutDuration, then stops it and
            /// hides the target indicator and path.
            /// </summary>
            private void UpdateMouseMapActorMovement() {
                if (!isConnectedToStandardMapActorControls || !enableSquadMovement || mapController.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse) {
                    return;
                }

                // The stall clock starts once, the first time the actor is at or below the
                // velocity threshold after the start delay; it is never reset here, so a later
                // speed-up does not cancel it.
                if (mapController.CurrentMapActor.CurrentVelocity.sqrMagnitude <= mapController.mouseMovementTimeoutVelocity && mouseTimeoutTimer == 0 && Time.time > mouseTimeoutTimerStartTime) {
                    mouseTimeoutTimer = Time.time;
                }

                // Squared distance avoids a square root, so mouseTargetBuffer and
                // collisionAvoidanceDisableSqrDistance are compared in squared units.
                var sqrDistance = (mapController.lastMouseTarget - mapController.CurrentMapActor.Position).sqrMagnitude;

                if (sqrDistance > mapController.mouseTargetBuffer) {
                    // Example: with a 1 second duration and a stall first seen at time 5.0,
                    // movement continues until time 6.0 and at 6.1 falls through to the stop code.
                    if (mouseTimeoutTimer == 0 || Time.time - mouseTimeoutTimer < mapController.mouseMovementTimeoutDuration) {
                        var forceVector = Vector3.zero;

                        // Close to the target it heads straight there, since obstacles near the
                        // goal would only push the actor aside.
                        if (sqrDistance <= mapController.collisionAvoidanceDisableSqrDistance) {
                            forceVector = mapController.lastMouseTarget - mapController.CurrentMapActor.Position;
                        }
                        else {
                            forceVector = GetForceUsingCollisionAvoidance(mapController.CurrentMapActor.Position, mapController.lastMouseTarget);
                        }

                        // Magnitude is capped at 1 so the result is a normalized input like a full
                        // stick push.
                        mapController.CurrentMapActor.UpdateMovement(Vector3.ClampMagnitude(forceVector, 1));

                        return;
                    }
                }

                // Reached when the target is reached or the stall time has run out; avoidance
                // state is cleared so the next trip picks a side afresh.
                ResetCollisionAvoidanceValues();

                mapController.CurrentMapActor.UpdateMovement(Vector2.zero);
                mapController.mouseTargetIndicator.SetVisible(false);
                mapController.CurrentMapActor.ShowMouseTargetPath(false, Vector3.zero);
            }

            /// <summary>
            /// Returns a steering vector toward targetPosition that leans sideways around
            /// MapTerrain obstacles. It recalculates at most every collisionAvoidanceCheckFrequency
            /// seconds and otherwise returns the cached force, and the side it picks sticks until
            /// the values are reset.
            /// </summary>
            private Vector3 GetForceUsingCollisionAvoidance(Vector3 currentPosition, Vector3 targetPosition) {
                // A negative lastAvoidanceCheckTime forces a check on the next call.
                if (lastAvoidanceCheckTime < 0 || Time.time - lastAvoidanceCheckTime > mapController.collisionAvoidanceCheckFrequency) {
                    lastAvoidanceCheckTime = Time.time;

                    var directionVector = (targetPosition - currentPosition);
                    // Starts from the previous force, so a check that hits nothing keeps the last
                    // force rather than zero.
                    var avoidanceForce = currentCollisionAvoidanceForce;
                    var didHit = false;

                    // The forward ray stops at collisionAvoidanceMaxRaycastDistance and ignores
                    // triggers, so only solid terrain colliders count as obstacles.
                    if (Physics.Raycast(currentPosition, directionVector.normalized, out lastAvoidanceRaycastHitStraight, mapController.collisionAvoidanceMaxRaycastDistance, 1 << LayerMask.NameToLayer("MapTerrain"), QueryTriggerInteraction.Ignore)) {
                        didHit = true;

                        // The obstacle is ignored when it lies beyond the target, or when its
                        // bounds center is near the target so that it is most likely the
                        // destination itself; the actor then heads straight in.
                        if (lastAvoidanceRaycastHitStraight.distance >= directionVector.magnitude || (lastAvoidanceRaycastHitStraight.collider.bounds.center - targetPosition).sqrMagnitude <= mapController.collisionAvoidanceDisableSqrDistance) {
                            ResetCollisionAvoidanceValues();

                            avoidanceForce = directionVector.normalized;
                        }
                        else {
                            // Perpendiculars in the XY plane: (-y, x) is the direction turned 90
                            // degrees counterclockwise about Z. For a direction of (10, 0) left is
                            // (0, 10) and right is (0, -10).
                            var dirLeft = new Vector3(-directionVector.y, directionVector.x);
                            var dirRight = -dirLeft;

                            // A side is only chosen when not already dodging, which keeps the
                            // actor from switching sides between checks.
                            if (!isAvoidingCollision) {
                                // The two probes are the direction turned by plus and minus
                                // collisionAvoidanceLRAngleOffset degrees about Z.
                                var leftAngledDirectionVector = Quaternion.Euler(0, 0, mapController.collisionAvoidanceLRAngleOffset) * directionVector;
                                var rightAngledDirectionVector = Quaternion.Euler(0, 0, -mapController.collisionAvoidanceLRAngleOffset) * directionVector;
                                var leftHit = Physics.Raycast(currentPosition, leftAngledDirectionVector, out lastAvoidanceRaycastHitLeft, mapController.collisionAvoidanceMaxRaycastDistance, 1 << LayerMask.NameToLayer("MapTerrain"), QueryTriggerInteraction.Ignore);
                                var rightHit = Physics.Raycast(currentPosition, rightAngledDirectionVector, out lastAvoidanceRaycastHitRight, mapController.collisionAvoidanceMaxRaycastDistance, 1 << LayerMask.NameToLayer("MapTerrain"), QueryTriggerInteraction.Ignore);

                                if (leftHit && rightHit) {
                                    // When both probes hit, the side whose hit is farther away,
                                    // and so has more room, is chosen.
                                    if (lastAvoidanceRaycastHitLeft.distance > lastAvoidanceRaycastHitRight.distance) {
                                        isAddingLeftForce = true;
                                    }
                                    else {
                                        isAddingRightForce = true;
                                    }
                                }
                                else {
                                    // Any case other than both probes hitting chooses the right
                                    // side.
                                    isAddingRightForce = true;
                                }
                            }

                            if (isAddingLeftForce) {
                                // Example: direction (10, 0) with a dodge factor of 0.5 gives (0,
                                // 1) * 0.5 + (1, 0) = (1, 0.5).
                                avoidanceForce = dirLeft.normalized * mapController.collisionAvoidanceDodgeForceFactor + directionVector.normalized;
                                isAvoidingCollision = true;
                            }
                            else if (isAddingRightForce) {
                                avoidanceForce = dirRight.normalized * mapController.collisionAvoidanceDodgeForceFactor + directionVector.normalized;
                                isAvoidingCollision = true;
                            }

                            // Continuing the example, (1, 0.5) has a squared length of 1.25, so it
                            // is scaled to about (0.894, 0.447); weaker mixes are left as they
                            // are.
                            if (avoidanceForce.sqrMagnitude > 1) {
                                avoidanceForce.Normalize();
                            }
                        }
                    }

                    if (!didHit) {
                        ResetCollisionAvoidanceValues();
                    }

                    // Cached so calls between checks return the same force.
                    currentCollisionAvoidanceForce = avoidanceForce;
                }

                return currentCollisionAvoidanceForce;
            }

            /// <summary>
            /// Clears the chosen side so the next obstacle gets a fresh left or right decision.
            /// </summary>
            private void ResetCollisionAvoidanceValues() {
                isAvoidingCollision = false;
                isAddingLeftForce = false;
                isAddingRightForce = false;
            }

            /// <summary>
            /// Setting the target to the actor's own position makes the squared distance zero, so
            /// UpdateMouseMapActorMovement takes its stop branch; this does nothing unless standard
            /// controls are connected.
            /// </summary>
            protected void ResetMouseMapActorTarget() {
                if (!isConnectedToStandardMapActorControls) {
                    return;
                }

                mapController.lastMouseTarget = mapController.CurrentMapActor.Position;
                mapController.mouseTargetIndicator.SetVisible(false);
                mapController.CurrentMapActor.ShowMouseTargetPath(false, Vector3.zero);
            }

            /// <summary>
            /// Only raises the flag; the free-look update methods check it every time they run.
            /// </summary>
            protected void ConnectToFreeLookMouseControls() {
                isConnectedToFreeLookMouseControl = true;
            }

            /// <summary>
            /// Clears all drag flags as well, so a drag in progress cannot carry over to the next
            /// connection.
            /// </summary>
            protected void DisconnectFromFreeLookMouseControls() {
                isConnectedToFreeLookMouseControl = false;
                isDragging = false;
                isDraggingThreshholdBroken = false;
                isDraggingEnding = false;
                gotDragAnchorPoint = false;
            }

            /// <summary>
            /// Under keyboard and mouse, refreshes the task blocking panels first and then applies
            /// edge-hover panning.
            /// </summary>
            private void UpdateFreeLookMouseControls(float deltaTime) {
                if (!isConnectedToFreeLookMouseControl || mapController.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse) {
                    return;
                }

                UpdateMouseHoverTaskBlockingPanels();
                UpdateFreeLookCamera();
            }

            private void UpdateFreeLookDragControls(float deltaTime) {
                if (!isConnectedToFreeLookMouseControl || mapController.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse) {
                    return;
                }

                if (!isDragging) {
                    return;
                }

                // The mouse offset is inverted so the world moves with the cursor, like grabbing
                // the map. Screen X and Y are added straight onto world X and Y.
                var deltaMousePos = Input.mousePosition - dragScreenAnchorPoint;
                deltaMousePos = -deltaMousePos;

                // Scales pixel movement to a 1920-wide reference; at 3840 pixels the factor is
                // 0.5, so a drag across the same share of the screen moves the camera the same
                // world distance.
                var resolutionFactor = 1920f / Screen.width;

                // Measured from the anchors taken on mouse-down rather than step by step, so
                // errors do not build up. Example: 100 pixels right at 1920 width with a
                // multiplier of 0.01 puts the focal point 1 unit left of the anchor.
                var newPos = dragWorldAnchorPoint + deltaMousePos * mapController.mouseDragMultiplier * resolutionFactor;
                newPos = ClampPositionToMapBounds(newPos);
                mapController.SetCameraFocalPoint(newPos);
                // Manual panning stops the camera from snapping back to the player.
                forceCameraToFollowPlayer = false;
            }

            /// <summary>
            /// Pans the camera when the cursor hovers near the screen edge, using the free-look
            /// UI's rectangular dead zone to decide; this is skipped while the cursor is over UI or
            /// a drag is running.
            /// </summary>
            private void UpdateFreeLookCamera() {
                if (!isConnectedToFreeLookMouseControl || mapController.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse) {
                    return;
                }

                if (mapController.inputListener.IsUIObjectHoveredByMouse() || isDragging) {
                    return;
                }

                var mouseHoverInput = mapController.freeLookUI.GetMouseHoverInput(FreeLookScreenSpaceUI.DeadZoneType.Rectangle);
                var currentFocusPoint = mapController.GetCameraFocalPoint();

                if (mouseHoverInput != Vector2.zero) {
                    // The hover input is capped at length 1 and scaled by freeLookInputMod, so
                    // each call moves the focal point by at most freeLookInputMod.
                    Vector3 moveDir = Vector3.ClampMagnitude(mouseHoverInput, 1);
                    moveDir *= mapController.freeLookInputMod;
                    currentFocusPoint += moveDir;
                    currentFocusPoint = ClampPositionToMapBounds(currentFocusPoint);
                    forceCameraToFollowPlayer = false;
                }

                // Runs even without input, which simply reapplies the current focal point.
                mapController.SetCameraFocalPoint(currentFocusPoint);
            }

            /// <summary>
            /// Shows the task blocking panels for an area the cursor hovers outside the player's
            /// area, and hides them when back in the player's area or over no area.
            /// </summary>
            private void UpdateMouseHoverTaskBlockingPanels() {
                if (mapController.Game.InRebelBase) {
                    return;
                }

                if (isMouseInPlayerArea || mouseHoveredArea == null) {
                    if (mapController.taskBlockingPanelController.IsShowingPanels) {
                        mapController.taskBlockingPanelController.HideAllPanels();
                    }
                }

                // Rebuilds only when the hovered area differs from the one already shown, so
                // panels are not recreated on every update while hovering the same area.
                if (!isMouseInPlayerArea && mouseHoveredArea != null && mouseHoveredArea != mapController.taskBlockingPanelController.MapArea) {
                    mapController.taskBlockingPanelController.HideAllPanels();
                    mapController.taskBlockingPanelController.ShowBlockingPanelsForArea(mouseHoveredArea);
                }
            }

            /// <summary>
            /// Tracks the left mouse button as a small state machine. A press stores the screen and
            /// world anchors; a held button becomes a drag once the squared pixel offset reaches
            /// mouseDragThreshold, taking effect on the following held frame. Release clears
            /// everything one frame late.
            /// </summary>
            private void UpdateIsDragging() {
                bool gotMouseDown = Input.GetMouseButtonDown(0);
                bool gotMouseHeld = Input.GetMouseButton(0);
                bool gotMouseUp = Input.GetMouseButtonUp(0);

                if (gotMouseDown) {
                    dragScreenAnchorPoint = Input.mousePosition;
                    dragWorldAnchorPoint = mapController.GetCameraFocalPoint();
                    gotDragAnchorPoint = true;
                }

                if (gotDragAnchorPoint) {
                    if (gotMouseHeld) {
                        if (!isDraggingThreshholdBroken) {
                            var deltaMousePos = dragScreenAnchorPoint - Input.mousePosition;
                            // Compared with the squared pixel distance, so a threshold of 100
                            // means 10 pixels.
                            isDraggingThreshholdBroken = deltaMousePos.sqrMagnitude >= mapController.mouseDragThreshold;
                        }
                        else
                            isDragging = true;
                    }
                    else {
                        // The first frame without the button only marks the end, leaving
                        // isDragging true for that frame; handlers that check isDragging then,
                        // such as InputListener_OnMoveToTargetButtonUp, still treat the release as
                        // the end of a drag.
                        if (!isDraggingEnding) {
                            isDraggingEnding = true;
                        }
                        else {
                            isDragging = false;
                            isDraggingThreshholdBroken = false;
                            isDraggingEnding = false;
                            gotDragAnchorPoint = false;
                        }
                    }
                }
            }

            /// <summary>
            /// Subscribes the hover enter and exit handlers for doors, task points, tasks, squads
            /// and merchants once; the flag makes repeated calls no-ops.
            /// </summary>
            protected void ConnectToFreeLookInteractorEvents() {
                if (isConnectedToFreeLookInteractorEvents) {
                    return;
                }

                mapController.freeLookInteractor.OnEnterMapDoor += OnFreeLookEnterMapDoor;
                mapController.freeLookInteractor.OnExitMapDoor += OnFreeLookExitMapDoor;
                mapController.freeLookInteractor.OnEnterMapTaskPoint += OnFreeLookEnterMapTaskPoint;
                mapController.freeLookInteractor.OnExitMapTaskPoint += OnFreeLookExitMapTaskPoint;
                mapController.freeLookInteractor.OnEnterTask += OnFreeLookEnterTask;
                mapController.freeLookInteractor.OnExitTask += OnFreeLookExitTask;
                mapController.freeLookInteractor.OnEnterSquad += OnFreeLookEnterSquad;
                mapController.freeLookInteractor.OnExitSquad += OnFreeLookExitSquad;
                mapController.freeLookInteractor.OnEnterMerchant += OnFreeLookEnterMerchant;
                mapController.freeLookInteractor.OnExitMerchant += OnFreeLookExitMerchant;

                isConnectedToFreeLookInteractorEvents = true;
            }

            protected void DisconnectFromFreeLookInteractorEvents() {
                if (!isConnectedToFreeLookInteractorEvents) {
                    return;
                }

                mapController.freeLookInteractor.OnEnterMapDoor -= OnFreeLookEnterMapDoor;
                mapController.freeLookInteractor.OnExitMapDoor -= OnFreeLookExitMapDoor;
                mapController.freeLookInteractor.OnEnterMapTaskPoint -= OnFreeLookEnterMapTaskPoint;
                mapController.freeLookInteractor.OnExitMapTaskPoint -= OnFreeLookExitMapTaskPoint;
                mapController.freeLookInteractor.OnEnterTask -= OnFreeLookEnterTask;
                mapController.freeLookInteractor.OnExitTask -= OnFreeLookExitTask;
                mapController.freeLookInteractor.OnEnterSquad -= OnFreeLookEnterSquad;
                mapController.freeLookInteractor.OnExitSquad -= OnFreeLookExitSquad;
                mapController.freeLookInteractor.OnEnterMerchant -= OnFreeLookEnterMerchant;
                mapController.freeLookInteractor.OnExitMerchant -= OnFreeLookExitMerchant;

                // After unsubscribing, the exit handler for whatever is still hovered is called by
                // hand so that panels opened by its enter handler are closed; at most one branch
                // runs.
                if (mapController.freeLookInteractor.CurrentInteractable is MapDoorCollider) {
                    OnFreeLookExitMapDoor(mapController.freeLookInteractor.CurrentInteractable as MapDoorCollider);
                }
                else if (mapController.freeLookInteractor.CurrentInteractable is MapTaskPointCollider) {
                    OnFreeLookExitMapTaskPoint(mapController.freeLookInteractor.CurrentInteractable as MapTaskPointCollider);
                }
                else if (mapController.freeLookInteractor.CurrentInteractable is TaskMapActor) {
                    OnFreeLookExitTask(mapController.freeLookInteractor.CurrentInteractable as TaskMapActor);
                }
                else if (mapController.freeLookInteractor.CurrentInteractable is MerchantActor) {
                    OnFreeLookExitMerchant(mapController.freeLookInteractor.CurrentInteractable as MerchantActor);
                }
                else if (mapController.freeLookInteractor.CurrentInteractable is SquadMapActor) {
                    OnFreeLookExitSquad(mapController.freeLookInteractor.CurrentInteractable as SquadMapActor);
                }

                isConnectedToFreeLookInteractorEvents = false;
            }

            /// <summary>
            /// Reacts to hovering a door of the player's current area: a performable, unblocked
            /// task shows an area-entry preview, and any other case shows the door info panel. It
            /// is ignored while dragging or while the player is at a blockade.
            /// </summary>
            private void OnFreeLookEnterMapDoor(MapDoorCollider doorCollider) {
                if (isDragging) {
                    return;
                }

                if (isPlayerAtBlockade) {
                    return;
                }

                var destAreaID = doorCollider.GetDestinationAreaID();

                // A destination missing from the map is logged and the hover is ignored, so no
                // panel is shown.
                if (!mapController.currentMap.Areas.Has(destAreaID)) {
                    Debug.LogErrorFormat("The map {0} doesn't have an area with ID {1}.", mapController.currentMap.ID, destAreaID);

                    return;
                }

                if (doorCollider.Door.MapArea == mapController.Game.PlayerSquad.CurrentArea) {
                    var destArea = mapController.currentMap.Areas[destAreaID];
                    // The door on the far side of the link is given to the info panel along with
                    // the destination area.
                    var destDoor = doorCollider.GetOtherDoorCollider().Door;
                    var task = doorCollider.Door.GetTaskToPerform();

                    // A task that exists but cannot be performed falls to the else branch, so the
                    // player still gets the door info panel.
                    if (task != null && mapController.Game.CanPlayerPerformTask(task)) {
                        // Same activated-with-deactivated-blocking-source test as
                        // UpdateMouseCursor, so the preview appears exactly when the cursor shows
                        // CanInteract for this door.
                        if (task.State == MapTask.TaskState.Activated && task.BlockingSource != null && task.BlockingSource.State == MapTask.TaskState.Deactivated) {
                            mapController.ShowPlayerEntersAreaPreview(0, destArea, doorCollider.Door);
                            mapController.AudioController.Play(mapController.enterInteractableAudio, 1, false, AudioController.MixerGroup.UI);
                        }
                    }
                    else {
                        var canTravel = mapController.State is FreeLookMapState || (mapController.inputListener.CurrentInputScheme == GameInputScheme.KeyboardMouse && doorCollider.Door.MapArea != mapController.Game.PlayerSquad.CurrentArea);
                        mapController.doorInfoPanel.Configure(doorCollider.Door, doorCollider.transform.position, destArea, destDoor, canTravel);
                        mapController.doorInfoPanel.Show();

                        mapController.AudioController.Play(mapController.enterInteractableAudio, 1, false, AudioController.MixerGroup.UI);
                    }
                }
            }

            /// <summary>
            /// Hides the door info panel on exit except at a blockade, where the panel is left
            /// open.
            /// </summary>
            private void OnFreeLookExitMapDoor(MapDoorCollider doorCollider) {
                if (!isPlayerAtBlockade) {
                    mapController.doorInfoPanel.Hide();
                }
            }
        }
    }
}
