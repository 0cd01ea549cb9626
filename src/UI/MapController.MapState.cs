/*
 * Drives the map screen's shared state behaviour and its merchant screen. The base state's
 * free-look hover handlers turn a hovered task point, task, squad or merchant into a configured
 * info panel with a UI sound, and the exit handlers hide that panel again. Its coroutines tear the
 * map down before combat, cutscenes, camping, the adversary hierarchy or the rebel base, and each
 * one ends by installing the next state on the shared controller. The merchant state keeps the
 * highlighted equipment and the chosen unit in step as the player browses. Its purchase handlers
 * check stock and affordability, then either buy into the inventory or buy and equip, and play a
 * timed confirmation that blocks input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rewired;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Playables;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using static Peltetix.SRRW.Engine.EventStage;
using static Peltetix.SRRW.Engine.Map;
using Peltetix.SRRW.Graphics;
using TMPro;

namespace Peltetix.SRRW.UI {
    public partial class MapController : GameMonoBehaviour {
        public abstract partial class MapState {
            /// <summary>
            /// Ignored while dragging. An area task is shown only if it is not hidden. Otherwise
            /// each non-hidden core task at the point configures and shows the panel in list order,
            /// so the panel is configured once per visible core task. A blocked task returns early,
            /// and later core tasks are then not processed.
            /// </summary>
            void OnFreeLookEnterMapTaskPoint(MapTaskPointCollider taskPointCollider) {
                if (isDragging) {
                    return;
                }

                if(taskPointCollider.taskPoint.AreaTask != null) {
                    if(!taskPointCollider.taskPoint.AreaTask.Hidden) {
                        // True whenever the active state is FreeLookMapState. Otherwise it is true
                        // only for keyboard and mouse when the task's area differs from the player
                        // squad's current area. The flag is passed to Configure and also decides
                        // whether the blocking-panel check applies.
                        bool isTaskPointAtSquadSide =
                            (mapController.State is FreeLookMapState) ||
                            (mapController.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse && taskPointCollider.taskPoint.AreaTask.MapArea != mapController.Game.PlayerSquad.CurrentArea);
                        // If blocking panel is hovered, skip the hovering process
                        if(isTaskPointAtSquadSide && mapController.taskBlockingPanelController.IsShowingPanelForMapTask(taskPointCollider.taskPoint.AreaTask)) {
                            return;
                        }

                        // Update info panel values and show the panel
                        mapController.taskInfoPanel.Configure(taskPointCollider.taskPoint.AreaTask, mapController.freeLookInteractor.CurrentInteractable.ColliderPosition, isTaskPointAtSquadSide);
                        mapController.taskInfoPanel.Show();
                        mapController.AudioController.Play(mapController.enterInteractableAudio, 1f, false, AudioController.MixerGroup.UI);
                    }
                }
                else {
                    // Reached only when the point has no area task. All core tasks share the same
                    // collider position, taken from the free-look interactor's current
                    // interactable.
                    foreach(MapTask coreTask in  taskPointCollider.taskPoint.CoreTasks) {
                        if(!coreTask.Hidden) {
                            bool isTaskPointAtSquadSide =
                                (mapController.State is FreeLookMapState) ||
                                (mapController.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse && coreTask.MapArea != mapController.Game.PlayerSquad.CurrentArea);
                            // If blocking panel is hovered, skip the hovering process
                            if(isTaskPointAtSquadSide && mapController.taskBlockingPanelController.IsShowingPanelForMapTask(coreTask)) {
                                return;
                            }

                            // Update info panel values and show the panel
                            mapController.taskInfoPanel.Configure(coreTask, mapController.freeLookInteractor.CurrentInteractable.ColliderPosition, isTaskPointAtSquadSide);
                            mapController.taskInfoPanel.Show();
                            mapController.AudioController.Play(mapController.enterInteractableAudio, 1f, false, AudioController.MixerGroup.UI);
                        }
                    }
                }
            }

            /// <summary>
            /// The area-task branch hides whether or not that task is hidden. The core-task branch
            /// calls Hide once for each non-hidden core task and does nothing if all of them are
            /// hidden.
            /// </summary>
            void OnFreeLookExitMapTaskPoint(MapTaskPointCollider taskPointCollider) {
                if(taskPointCollider.taskPoint.AreaTask != null) {
                    mapController.taskInfoPanel.Hide(-1f);
                }
                else {
                    foreach(MapTask coreTask in taskPointCollider.taskPoint.CoreTasks) {
                        if(!coreTask.Hidden) {
                            mapController.taskInfoPanel.Hide(-1f);
                        }
                    }
                }
            }

            /// <summary>
            /// Maps a task actor to the collider that shows its details, then reuses the
            /// collider-based handlers. Core tasks resolve to their area's core point. Area tasks
            /// resolve to a task point looked up by the task's reference ID. Door tasks go to the
            /// door hover handler instead of the task panel.
            /// </summary>
            void OnFreeLookEnterTask(TaskMapActor taskMapActor) {
                if (isDragging) {
                    return;
                }

                MapTask task = taskMapActor.Task;
                MapTask.TaskType taskType = task.MapTaskData.Type;
                switch(taskType) {
                    case MapTask.TaskType.Core:
                        Graphics.MapArea mapArea = mapController.currentMapComposition.GetArea(task.MapArea.ID);
                        OnFreeLookEnterMapTaskPoint(mapArea.corePoint.collider);
                        break;
                    case MapTask.TaskType.Area:
                        MapTaskPoint taskPoint = mapController.currentMapComposition.GetArea(task.MapArea.ID).taskPointsByReferenceID[task.ReferenceID];
                        OnFreeLookEnterMapTaskPoint(taskPoint.collider);
                        break;
                    case MapTask.TaskType.Door:
                        MapDoorCollider mapDoor = mapController.currentMapComposition.GetArea(task.MapDoor.MapArea.ID).doorCollidersByReferenceID[task.MapDoor.ReferenceID];
                        OnFreeLookEnterMapDoor(mapDoor);
                        break;
                    case MapTask.TaskType.Layer:
                        // A layer task has no point of its own, so it shows through its parent
                        // task's point, found in the parent task's area by the parent's reference
                        // ID.
                        MapTaskPoint taskPointForLayer = mapController.currentMapComposition.GetArea(task.MapParentTask.MapArea.ID).taskPointsByReferenceID[task.MapParentTask.ReferenceID];
                        OnFreeLookEnterMapTaskPoint(taskPointForLayer.collider);
                        break;
                }
            }

            /// <summary>
            /// Mirrors OnFreeLookEnterTask with the same type-to-collider lookups but no dragging
            /// check. Leaving a door task therefore reaches the door exit handler.
            /// </summary>
            void OnFreeLookExitTask(TaskMapActor taskMapActor) {
                MapTask task = taskMapActor.Task;
                MapTask.TaskType taskType = task.MapTaskData.Type;
                switch (taskType) {
                    case MapTask.TaskType.Core:
                        Graphics.MapArea mapArea = mapController.currentMapComposition.GetArea(task.MapArea.ID);
                        OnFreeLookExitMapTaskPoint(mapArea.corePoint.collider);
                        break;
                    case MapTask.TaskType.Area:
                        MapTaskPoint taskPoint = mapController.currentMapComposition.GetArea(task.MapArea.ID).taskPointsByReferenceID[task.ReferenceID];
                        OnFreeLookExitMapTaskPoint(taskPoint.collider);
                        break;
                    case MapTask.TaskType.Door:
                        MapDoorCollider mapDoor = mapController.currentMapComposition.GetArea(task.MapDoor.MapArea.ID).doorCollidersByReferenceID[task.MapDoor.ReferenceID];
                        OnFreeLookExitMapDoor(mapDoor);
                        break;
                    case MapTask.TaskType.Layer:
                        MapTaskPoint taskPointForLayer = mapController.currentMapComposition.GetArea(task.MapParentTask.MapArea.ID).taskPointsByReferenceID[task.MapParentTask.ReferenceID];
                        OnFreeLookExitMapTaskPoint(taskPointForLayer.collider);
                        break;
                }
            }

            void OnFreeLookEnterSquad(SquadMapActor squadMapActor) {
                if (isDragging) {
                    return;
                }

                // The panel is skipped when the player is at a blockade and this squad is already
                // the first one shown in the squad preview. The side flag uses the same rule as
                // task points: true for FreeLookMapState, or for keyboard and mouse when this
                // squad is in a different area from the player squad.
                if (!(isPlayerAtBlockade && mapController.squadPreviewController.GetFirstShowingSquad() == squadMapActor?.Squad)) {
                    // Default to true unless you are an enemy squad and are not obscured by a blockade
                    bool isSquadAtRebelSide =
                            (mapController.State is FreeLookMapState) ||
                            (mapController.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse && squadMapActor.Squad.CurrentArea != mapController.Game.PlayerSquad.CurrentArea);

                    // Update info panel values and show the panel
                    mapController.squadInfoPanel.Configure(squadMapActor.Squad, squadMapActor.Position, isSquadAtRebelSide);
                    mapController.squadInfoPanel.Show();
                    mapController.AudioController.Play(mapController.enterInteractableAudio, 1f, false, AudioController.MixerGroup.UI);
                }
            }

            /// <summary>
            /// Hides unconditionally, including when the enter handler returned early because of
            /// dragging or a blockade preview.
            /// </summary>
            void OnFreeLookExitSquad(SquadMapActor squadMapActor) {
                mapController.squadInfoPanel.Hide();
            }

            /// <summary>
            /// Unlike squads, merchants have no blockade check. Only dragging suppresses the panel,
            /// and the side flag follows the same area comparison as squads.
            /// </summary>
            void OnFreeLookEnterMerchant(MerchantActor merchantActor) {
                if (isDragging) {
                    return;
                }

                // Default to true unless you are an enemy merchant and are not obscured by a blockade
                bool isMerchantAtRebelSide =
                        (mapController.State is FreeLookMapState) ||
                        (mapController.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse && merchantActor.Merchant.CurrentArea != mapController.Game.PlayerSquad.CurrentArea);

                mapController.merchantInfoPanel.Configure(merchantActor.Merchant, merchantActor.Position, isMerchantAtRebelSide);
                mapController.merchantInfoPanel.Show();
                mapController.AudioController.Play(mapController.enterInteractableAudio, 1f, false, AudioController.MixerGroup.UI);
            }

            void OnFreeLookExitMerchant(MerchantActor merchantActor) {
                mapController.merchantInfoPanel.Hide();
            }

            /// <summary>
            /// Each extent is multiplied by the world scale before clamping. For example, xMin -10,
            /// xMax 10 and a world scale of 2 clamp x to the range -20 to 20, so an x of 25 becomes
            /// 20. When the controller or its composition is null, the target is returned
            /// unchanged.
            /// </summary>
            protected Vector3 ClampPositionToMapBounds(Vector3 target) {
                if(mapController != null && mapController.currentMapComposition != null) {
                    float worldScale = mapController.mapScaler.WorldScale;
                    // The two-argument Vector3 constructor sets z to 0, so the clamped result
                    // always has z 0 whatever z the target had.
                    target = new Vector3(
                        target.x.Clamp(mapController.currentMapComposition.extents.xMin * worldScale, mapController.currentMapComposition.extents.xMax * worldScale),
                        target.y.Clamp(mapController.currentMapComposition.extents.yMin * worldScale, mapController.currentMapComposition.extents.yMax * worldScale));
                }
                return target;
            }

            /// <summary>
            /// Releases any previous handle first, so the state holds at most one handle at a time.
            /// It then waits on the addressable load. On any status other than Succeeded it stops
            /// without touching the unit asset. On success it copies the loaded sub-asset's values
            /// onto the controller's rebel base unit asset.
            /// </summary>
            protected IEnumerator LoadRebelBaseMapActor() {
                UnloadRebelBaseMapActor();

                rebelBaseMapSubAssetHandle = mapController.rebelBaseUnitAsset.map.LoadAssetAsync();
                yield return rebelBaseMapSubAssetHandle;
                if(rebelBaseMapSubAssetHandle.Status != AsyncOperationStatus.Succeeded) {
                    yield break;
                }

                // The handle is kept after copying so UnloadRebelBaseMapActor can release it
                // later.
                rebelBaseMapSubAssetHandle.Result.CopyValuesTo(mapController.rebelBaseUnitAsset);
            }

            /// <summary>
            /// Only a valid handle is released. Resetting it to a default handle makes IsValid
            /// false afterwards, so calling this twice, or before any load, releases nothing.
            /// </summary>
            protected void UnloadRebelBaseMapActor() {
                if(rebelBaseMapSubAssetHandle.IsValid()) {
                    Addressables.Release(rebelBaseMapSubAssetHandle);
                    rebelBaseMapSubAssetHandle = new AsyncOperationHandle<UnitMapSubAsset>();
                }
            }

            /// <summary>
            /// Map input, parallax and camera focus are turned off before anything else on every
            /// path. The normal path runs a transition in, hides the map UI, calls
            /// OnFinishedClosing, runs a transition out, starts the active combat and only then
            /// installs ClosedMapState. IsIdle is false for that whole span.
            /// </summary>
            protected IEnumerator DoCloseMap() {
                // Hide UI and turn off background
                mapController.GameController.ToggleMapInputListener(false);
                mapController.worldParallaxEnabled = false;
                mapController.WorldController.ResetCameraFocalPoint();
                
                // Debug option to skip fade in and out
                if (mapController.skipCombatIntro) {
                    // The skip path hides the same UI as the normal cleanup, but sets
                    // ClosedMapState before calling OnFinishedClosing. It neither changes IsIdle
                    // nor calls StartActiveCombat.
                    mapController.ToggleMap(false);
                    mapController.MissionController.Toggle(false);
                    mapController.TogglePlayerSquadTraits(false);
                    mapController.WorldController.ToggleMapBackground(false);
                    mapController.PlayerResourcePanel.SetVisible(false);
                    mapController.notificationPanel.SetVisible(false);
                    mapController.bossArrivalPanel.SetVisible(false);
                    mapController.rebelPowerPanel.SetVisible(false);
                    mapController.mapMouseActionBar.SetVisible(false);
                    mapController.squadHUDController.HideAll();

                    mapController.State = new ClosedMapState(mapController);
                    mapController.OnFinishedClosing();
                    yield break;
                }

                IsIdle = false;

                // The three flags are read once, before any teardown, and the same values choose
                // both the transition in and the transition out. Combat takes precedence over a
                // cutscene event, a cutscene over a camaraderie game, and the plain black fade is
                // used when none applies.
                bool isCombatStarting = mapController.Game.ActiveCombat != null;
                bool isCutsceneStarting = mapController.Game.EventDirector.HasActiveEvent && mapController.Game.EventDirector.ActiveEvent.Type == EventStage.EventType.Cutscene;
                bool isCampingStarting = mapController.Game.CurrentCamaraderieGame != null;
                if(isCombatStarting) {
                    // Wait for map to clear and capture texture so we can display player squad during transition.
                    yield return new WaitForEndOfFrame();
                    // The texture is grabbed after the end-of-frame wait so that it holds the
                    // fully rendered map frame, which the combat transition then displays.
                    Texture2D mapScreenTexture = mapController.GameController.ScreenTransitionController.GetScreenTexture();

                    // Init combat and switches cameras
                    yield return mapController.GameController.ScreenTransitionController.TransitionFromMapToCombatIn(0.25f, mapScreenTexture);
                }
                else if(isCutsceneStarting) {
                    yield return mapController.GameController.ScreenTransitionController.TransitionFromMapToCutsceneIn();
                }
                else if(isCampingStarting) {
                    // skipCampingIntro acts as a one-shot. It suppresses only this camping
                    // transition in and is cleared right after, so the next camping close plays it
                    // again.
                    if (!mapController.skipCampingIntro) {
                        yield return mapController.GameController.ScreenTransitionController.TransitionFromMapToCampingIn(1);
                    }
                    mapController.skipCampingIntro = false;
                }
                else {
                    yield return mapController.GameController.ScreenTransitionController.FadeToColourIn(1f, Color.black);
                }

                // Cleanup map
                mapController.ToggleMap(false);
                mapController.MissionController.Toggle(false);
                mapController.TogglePlayerSquadTraits(false);
                mapController.WorldController.ToggleMapBackground(false);
                mapController.PlayerResourcePanel.SetVisible(false);
                mapController.notificationPanel.SetVisible(false);
                mapController.bossArrivalPanel.SetVisible(false);
                mapController.rebelPowerPanel.SetVisible(false);
                mapController.mapMouseActionBar.SetVisible(false);
                mapController.squadHUDController.HideAll();
                yield return Tools.GetPooledWaitForSeconds(0.2f); // NOTE: post processing takes a few frames to reset effects since a bunch are being removed, give it time to catch up
                // OnFinishedClosing runs after the map UI is hidden and the settle delay has
                // passed, but before any transition out.
                mapController.OnFinishedClosing();

                // Handle opening map or combat
                if(isCombatStarting) {
                    // Wait until stuff is loaded before taking down the blackout panel
                    while(mapController.WorldController.IsLevelLoading || mapController.WorldController.IsUnitLoading) {
                        // Polls once per frame until both the level and the units report they have
                        // finished loading. The blackout stays up for as long as either one is
                        // still loading.
                        yield return null;
                    }
                    
                    // Take the blackout back down and show the squads
                    mapController.StartCoroutine(mapController.GameController.ScreenTransitionController.TransitionFromMapToCombatOut(2f));

                    // The combat transition out was started as a separate coroutine and is not
                    // awaited. The combat state therefore begins 1 second into it, and the extra
                    // 1.5 second wait keeps this coroutine running until 2.5 seconds after the
                    // transition began.
                    yield return Tools.GetPooledWaitForSeconds(1f);
                    mapController.WorldController.GoToCombatState();

                    yield return Tools.GetPooledWaitForSeconds(1.5f);
                }
                else if(isCutsceneStarting) {
                    yield return mapController.GameController.ScreenTransitionController.TransitionFromMapToCutsceneOut();
                }
                else if(isCampingStarting) {
                    yield return mapController.GameController.ScreenTransitionController.TransitionFromMapToCampingOut(0.5f);
                }
                else {
                    yield return mapController.GameController.ScreenTransitionController.FadeToColourOut(0.5f, Color.black);
                }
                // Runs on every non-skip path, including cutscene, camping and plain fade closes,
                // not only when a combat was detected.
                mapController.CombatController.StartActiveCombat();
                IsIdle = true;
                // ClosedMapState is installed last, after IsIdle is back to true.
                mapController.State = new ClosedMapState(mapController);
            }

            /// <summary>
            /// Installs AdversaryHierarchyState straight after the transition in, before the map is
            /// unloaded, so that the same state object can be populated once the scene has loaded.
            /// idleOnComplete goes both into the state's constructor and into the check after
            /// population.
            /// </summary>
            protected IEnumerator DoOpenAdversaryHierarchy(bool idleOnComplete, bool closeOnComplete) {
                yield return mapController.GameController.ScreenTransitionController.TransitionFromMapToHierarchyIn(0.5f);
                mapController.State = new AdversaryHierarchyState(mapController, mapController.Game.InRebelBase, idleOnComplete);

                // Hide map
                mapController.MissionController.Toggle(false);
                mapController.TogglePlayerSquadTraits(false);
                mapController.HidePlayerActor();
                // The map is unloaded here, unlike DoOpenRebelBase, which only hides it. Returning
                // from the hierarchy therefore needs the map to be loaded again.
                mapController.UnloadMap();

                // Load hierarchy scene
                yield return mapController.LoadSceneMap("AdversaryHierarchy");

                // Populate
                yield return (mapController.State as AdversaryHierarchyState).Populate();
                // The state is checked again because it can be replaced while Populate runs over
                // several frames. Idle and close are applied only if the hierarchy state is still
                // the current one. When both flags are set, GoToIdle runs before Close.
                if(mapController.State is AdversaryHierarchyState) {
                    if(idleOnComplete) {
                        (mapController.State as AdversaryHierarchyState).GoToIdle();
                    }
                    if(closeOnComplete) {
                        (mapController.State as AdversaryHierarchyState).Close();
                    }
                }
            }

            protected IEnumerator DoOpenRebelBase() {
                // Hide map. Don't unload it in case they return to the map
                mapController.MissionController.Toggle(false);
                mapController.TogglePlayerSquadTraits(false);
                mapController.HidePlayerActor();
                // The state change is the final step. Everything after hiding the map is left to
                // RebelBaseOpeningState, and the coroutine finishes without waiting.
                mapController.State = new RebelBaseOpeningState(mapController);
                
                // Do the rest of the work in the rebelbaseopeningstate
                yield break;
            }

            /// <summary>
            /// Walks the composition's task points from last to first. The primary point is the
            /// first one in that order with no building type whose placement tags include all of
            /// the dialogue's tags. When a second unit is set, a second point must also exist, and
            /// if none is found the walk moves on to the next candidate primary point.
            /// </summary>
            protected void AssignBaseDialogueTaskPoints(BaseDialogueData baseDialogue) {
                MapTaskPoint taskPoint = null;
                MapTaskPoint secondTaskPoint = null;
                int taskPointCount = mapController.CurrentMapComposition.taskPoints.Count;
                // Both loops walk backwards, so later points in the list win. Any point reused for
                // the primary search can still be picked as the second, except the current primary
                // candidate itself.
                for(int i = taskPointCount - 1; i >= 0; i--) {
                    MapTaskPoint curTaskPoint = mapController.CurrentMapComposition.taskPoints[i];
                    // If whole tag subset then spawn on map
                    if(curTaskPoint.BuildingType == RebelBuildingData.UIBuildingType.None &&
                        baseDialogue.PlacementTags.IsSubsetOf(curTaskPoint.placementTags)) {
                        // Check if we're looking for a second task point
                        if(!string.IsNullOrEmpty(baseDialogue.secondUnitID)) {
                            // Look for second matching task point and break
                            // ASSUMPTION: This means we should look from the end of the list
                            // This probably will stay true since it'll be easier to pick a spot
                            // We can modify this if this is not true and we end up assigning these the same spot
                            bool foundSecondTaskPoint = false;
                            // Example with points 0 to 4. Point 4 matches the primary tags but no
                            // other point matches the second tags, so the walk continues to point
                            // 3. If point 3 matches the primary tags, the inner walk starts at
                            // point 4 and can select it as the second point.
                            for(int j = taskPointCount - 1; j >= 0; j--) {
                                if(i != j) {
                                    MapTaskPoint curSecondTaskPoint = mapController.CurrentMapComposition.taskPoints[j];
                                    if(curSecondTaskPoint.BuildingType == RebelBuildingData.UIBuildingType.None &&
                                        baseDialogue.SecondPlacementTags.IsSubsetOf(curSecondTaskPoint.placementTags)) {
                                        taskPoint = curTaskPoint;
                                        secondTaskPoint = curSecondTaskPoint;
                                        foundSecondTaskPoint = true;
                                        break;
                                    }
                                }
                            }
                            // If we failed to find this set, press on with search
                            if(!foundSecondTaskPoint) {
                                // Skipping the break keeps the outer walk going. If no primary has
                                // a matching partner, taskPoint stays null and nothing is spawned.
                                continue;
                            }
                        }
                        else {
                            taskPoint = curTaskPoint;
                        }
                        // Reached after a primary is accepted, either alone or together with its
                        // second point, and stops the outer walk at the first accepted point.
                        break;
                    }
                }

                // Set task point to play dialogue
                if(taskPoint != null) {
                    // Actors are spawned whenever a point was found, even when the dialogue cannot
                    // be triggered yet.
                    mapController.SpawnBaseDialogueActor(baseDialogue.unitID, taskPoint.transform.position, true);
                    if(secondTaskPoint != null) {
                        mapController.SpawnBaseDialogueActor(baseDialogue.secondUnitID, secondTaskPoint.transform.position, true);
                    }

                    // Building types are changed only when the dialogue can trigger. Once marked,
                    // the points no longer have type None, so later calls to this method pass over
                    // them.
                    if(mapController.Game.CanTriggerBaseDialogue(baseDialogue)) {
                        // The primary point gets Dialogue and the second point gets
                        // DialogueComplete, but both reference the same dialogue data.
                        taskPoint.BuildingType = RebelBuildingData.UIBuildingType.Dialogue;
                        taskPoint.Dialogue = baseDialogue;
                        if(secondTaskPoint != null) {
                            secondTaskPoint.BuildingType = RebelBuildingData.UIBuildingType.DialogueComplete;
                            secondTaskPoint.Dialogue = baseDialogue;
                        }
                    }
                }
            }
            #region EnumsStructsAndClasses
            public enum CameraLookAtTarget {
                Player,
                Task,
                Squad,
            }
            #endregion
        }

        partial class MapMerchantMultiChoiceState : MapState {
            /// <summary>
            /// The merchant whose inventory is browsed, and the unit and equipment that the
            /// purchase, equip and info views currently act on.
            /// </summary>
            Merchant merchant;
            Unit activeUnit;
            Equipment activeEquipment;

            /// <summary>
            /// The equipment in merchant slot 0 is read before the unit is chosen, because
            /// GetActiveUnitForActiveEquipment uses it. At this point no unit is set, so the first
            /// available squad unit with a matching slot type is picked, or null if there is none.
            /// </summary>
            public MapMerchantMultiChoiceState(MapController controller, Merchant merchant) : base(controller) {
                activeEquipment = merchant.Inventory.GetEquipmentInSlot(0);
                activeUnit = GetActiveUnitForActiveEquipment();
                this.merchant = merchant;
            }

            /// <summary>
            /// All the state's setup runs inside the Script coroutine, started here.
            /// </summary>
            public override void OnEnter() {
                mapController.StartCoroutine(DoEnter());
            }

            /// <summary>
            /// Hides the merchant panel and turns off map input, restores the main UI only when
            /// AllowShowingUI permits it, and then detaches every panel and input handler this
            /// state uses. This stops the handlers firing once another state has replaced this one.
            /// </summary>
            public override void OnExit() {
                // Close Merchant UI
                mapController.merchantMultiChoicePanel.SetVisible(false);
                mapController.GameController.ToggleMapInputListener(false);
                if(mapController.AllowShowingUI()) {
                    mapController.ShowUI();
                }

                // Close Merchant UI callbacks
                mapController.merchantMultiChoicePanel.CloseButton.OnSelected -= CloseButton_OnSelected;
                mapController.merchantMultiChoicePanel.EquipButton.OnSelected -= EquipButton_OnSelected;
                mapController.merchantMultiChoicePanel.ChibiSquadDisplay.OnUnitSelected -= ChibiSquadDisplay_OnUnitSelected;
                mapController.merchantMultiChoicePanel.OnEquipmentCellHighlighted -= EquipmentRewardPanel_OnEquipmentCellHighlighted;
                mapController.merchantMultiChoicePanel.OnButton1Selected -= MerchantMultiChoicePanel_OnButton1Selected;
                mapController.merchantMultiChoicePanel.OnButton2Selected -= MerchantMultiChoicePanel_OnButton2Selected;
                mapController.merchantMultiChoicePanel.ShowInventoryButton.OnSelected -= ShowInventoryButton_OnSelected;
                mapController.merchantMultiChoicePanel.OnViewEffectsButtonSelected -= EquipmentRewardPanel_OnViewEffectsButtonSelected;

                // Input callbacks
                mapController.inputListener.OnConfirm -= OnConfirm;
                mapController.inputListener.OnBack -= OnBack;
                mapController.inputListener.OnDirectionalInput -= InputListener_OnDirectionalInput;
                mapController.inputListener.OnAltDirectionalInput -= InputListener_OnAltDirectionalInput;
                mapController.inputListener.OnCycleNext -= OnCycleNext;
                mapController.inputListener.OnCyclePrevious -= OnCyclePrevious;
                mapController.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
                mapController.inputListener.OnMerchantQuickEquip -= InputListener_OnMerchantQuickEquip;
                mapController.inputListener.OnShowMenu -= OnShowMenu;
                mapController.inputListener.OnViewEquipmentEffectsButtonDown -= OnViewEquipmentEffectsButtonDown;
                mapController.inputListener.OnViewEquipmentEffectsButtonUp -= OnViewEquipmentEffectsButtonUp;
            }

            IEnumerator DoEnter() {
                yield return Script();
            }

            void OnViewEquipmentEffectsButtonDown() {
                mapController.merchantMultiChoicePanel.ShowHighlightedEquipmentEffectPanels(true);
            }

            void OnViewEquipmentEffectsButtonUp() {
                mapController.merchantMultiChoicePanel.ShowHighlightedEquipmentEffectPanels(false);
            }

            void OnShowMenu() {
                mapController.GameMenuController.ToggleOnForLimitedInventoryView(activeUnit);
            }

            void ShowInventoryButton_OnSelected(NavigableButton button, bool isSelected) {
                if(isSelected) {
                    OnShowMenu();
                }
            }

            void EquipmentRewardPanel_OnViewEffectsButtonSelected() {
                mapController.merchantMultiChoicePanel.ShowHighlightedEquipmentEffectPanels(!mapController.merchantMultiChoicePanel.IsShowingEquipmentEffectsPanel);
            }

            /// <summary>
            /// Plain purchase into the player's inventory. Nothing happens if the merchant no
            /// longer holds the active equipment. A shortfall in resources shows the
            /// not-enough-resources message. The purchase goes to the first empty inventory slot,
            /// and the purchased animation plays only if the purchase succeeds, with no message on
            /// failure.
            /// </summary>
            void MerchantMultiChoicePanel_OnButton1Selected() {
                if(merchant.Inventory.HasEquipment(activeEquipment)) {
                    if(!mapController.Game.CanPlayerAfford(activeEquipment.ResourceValue)) {
                        mapController.merchantMultiChoicePanel.ErrorMessagePopup.UpdateView(true, mapController.Game.GetUIString("merchantTransactionFailedNotEnoughResources"));
                        return;
                    }

                    if(mapController.Game.PurchaseEquipmentFromMerchant(merchant, activeEquipment, mapController.Game.PlayerInventory.GetFirstEmptySlotIndex())) {
                        mapController.StartCoroutine(PlayPurchasedAnimation());
                    }
                }
            }

            /// <summary>
            /// Buy-and-equip onto the active unit after the same stock and affordability checks.
            /// Any item already in the target slot is first moved back to the inventory. That
            /// unequip stays in place even if the following purchase fails.
            /// </summary>
            void MerchantMultiChoicePanel_OnButton2Selected() {
                if(merchant.Inventory.HasEquipment(activeEquipment)) {
                    if(!mapController.Game.CanPlayerAfford(activeEquipment.ResourceValue)) {
                        mapController.merchantMultiChoicePanel.ErrorMessagePopup.UpdateView(true, mapController.Game.GetUIString("merchantTransactionFailedNotEnoughResources"));
                        return;
                    }

                    // Every failure from here on falls through to the insufficient-level message:
                    // no active unit, no matching slot type, CanEquip being false, or the purchase
                    // onto the unit failing.
                    if(activeUnit != null && activeUnit.HasRequiredSlotType(activeEquipment)) {
                        int slotIndex = activeUnit.GetEquipmentSlotFor(activeEquipment);

                        Equipment currentEquipment = activeUnit.Equipment.GetEquipmentInSlot(slotIndex);
                        // If the selected unit can equip the purchased gear and already has gear in that slot
                        // Then automatically unequip the existing gear back to the player's inventory
                        if(currentEquipment != null && activeUnit.CanEquip(activeEquipment)) {
                            // Even if unequip fails, continue with the equipment anyways
                            mapController.Game.UnequipFromUnitToInventory(activeUnit, currentEquipment, mapController.Game.PlayerInventory.GetFirstEmptySlotIndex());
                        }

                        // CanEquip is checked again here, so when the unit cannot equip the item
                        // the existing gear is neither unequipped nor replaced.
                        if(activeUnit.CanEquip(activeEquipment) && mapController.Game.PurchaseEquipmentFromMerchantOntoUnit(merchant, activeEquipment, activeUnit, slotIndex)) {
                            mapController.StartCoroutine(PlayEquippedAnimation());
                            return;
                        }
                    }

                    mapController.merchantMultiChoicePanel.ErrorMessagePopup.UpdateView(true, mapController.Game.GetUIString("merchantTransactionInsufficientLevel"));
                }
            }

            /// <summary>
            /// The confirm input always takes the buy-into-inventory path, never the equip path.
            /// </summary>
            void OnConfirm() {
                MerchantMultiChoicePanel_OnButton1Selected();
            }

            void OnBack() {
                // With keyboard and mouse, back is ignored while the mouse hovers a panel button.
                // Otherwise it closes exactly as the close button would, returning to
                // OpenedMapState.
                if(!(mapController.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse && mapController.merchantMultiChoicePanel.ButtonGroup.IsAButtonHoveredByMouse())) {
                    CloseButton_OnSelected(null, true);
                }
            }
            protected override void InputListener_OnDirectionalInput(Vector2 direction) {
                mapController.merchantMultiChoicePanel.ButtonGroup.NavigateTowards(direction);
            }
            /// <summary>
            /// A single alternate direction input drives two things: it scrolls the unit equipment
            /// info panel and moves the highlighted cell's trait selection.
            /// </summary>
            void InputListener_OnAltDirectionalInput(Vector2 direction) {
                mapController.merchantMultiChoicePanel.UnitEquipmentInfoPanel.ScrollRect.NavigateTowards(direction);
                mapController.merchantMultiChoicePanel.NavigateHighlightedCellTraits(direction);
            }

            /// <summary>
            /// The quick-equip input reuses the buy-and-equip path, including its automatic unequip
            /// of existing gear.
            /// </summary>
            void InputListener_OnMerchantQuickEquip() {
                MerchantMultiChoicePanel_OnButton2Selected();
            }

            void OnCyclePrevious() {
                mapController.merchantMultiChoicePanel.ChibiSquadDisplay.ButtonGroup.SelectPreviousButton();
            }

            void OnCycleNext() {
                mapController.merchantMultiChoicePanel.ChibiSquadDisplay.ButtonGroup.SelectNextButton();
            }

            /// <summary>
            /// The active equipment and unit change only when a valid cell holds equipment that
            /// differs from the panel's current equipment. Re-highlighting the same item keeps
            /// whatever unit the player picked.
            /// </summary>
            void EquipmentRewardPanel_OnEquipmentCellHighlighted(EquipmentRewardPanelCellController equipmentCell) {
                // ONLY Update the view if the cell is valid AND the active equipment in the Merchant UI is different.
                if(equipmentCell != null && equipmentCell.Equipment != null && mapController.merchantMultiChoicePanel.ActiveEquipment != equipmentCell.Equipment) {
                    activeEquipment = equipmentCell.Equipment;
                    // Keeps the current unit if it has the required slot type, otherwise picks the
                    // first available one that does. For example, moving from a weapon to armour
                    // can switch units, while moving between two weapons keeps the same unit.
                    activeUnit = GetActiveUnitForActiveEquipment();
                    mapController.merchantMultiChoicePanel.SetReferenceUnit(activeUnit);
                    mapController.merchantMultiChoicePanel.SetActiveEquipment(activeEquipment);
                    mapController.merchantMultiChoicePanel.UpdateViewForActiveEquipment();
                    mapController.merchantMultiChoicePanel.EquipButton.SetEnabled(!equipmentCell.IsPurchased);
                    // The first flag enables the buy action when the item is not yet purchased.
                    // The second enables the equip action only when a unit exists and can equip
                    // the item.
                    equipmentCell.SetButtonEnabledStates(!equipmentCell.IsPurchased, activeUnit != null && activeUnit.CanEquip(activeEquipment));
                }

                // Runs on every highlight, changed or not, so that the effects panels match
                // whether the view-effects button is currently held.
                mapController.merchantMultiChoicePanel.ShowHighlightedEquipmentEffectPanels(mapController.inputListener.IsViewEquipmentEffectsButtonHeld);
            }

            /// <summary>
            /// The selected unit is taken as it is, even when it lacks a slot for the active
            /// equipment. The highlighted cell's equip action is then disabled through the CanEquip
            /// check.
            /// </summary>
            void ChibiSquadDisplay_OnUnitSelected(Unit unit) {
                activeUnit = unit;
                mapController.merchantMultiChoicePanel.SetReferenceUnit(activeUnit);
                mapController.merchantMultiChoicePanel.UpdateViewForActiveEquipment();

                // Update the enabled states of all the equipment cells if possible
                EquipmentRewardPanelCellController equipmentCell = mapController.merchantMultiChoicePanel.ButtonGroup.HighlightedButton as EquipmentRewardPanelCellController;
                if(equipmentCell != null) {
                    equipmentCell.SetButtonEnabledStates(!equipmentCell.IsPurchased, activeUnit != null && activeUnit.CanEquip(activeEquipment));
                }
            }



            /// <summary>
            /// Unlike the buy-and-equip path, this equips only into an empty slot the unit can use.
            /// When the slot is occupied or equipping fails, it falls back to a plain purchase into
            /// the inventory.
            /// </summary>
            void EquipButton_OnSelected(NavigableButton button, bool isSelected) {
                if(isSelected && merchant.Inventory.HasEquipment(activeEquipment)) {
                    if(!mapController.Game.CanPlayerAfford(activeEquipment.ResourceValue)) {
                        mapController.merchantMultiChoicePanel.ErrorMessagePopup.UpdateView(true, mapController.Game.GetUIString("merchantTransactionFailedNotEnoughResources"));
                        return;
                    }

                    if(activeUnit != null && activeUnit.HasRequiredSlotType(activeEquipment)) {
                        int slotIndex = activeUnit.GetEquipmentSlotFor(activeEquipment);
                        if(activeUnit.Equipment.GetEquipmentInSlot(slotIndex) == null && activeUnit.CanEquip(activeEquipment) &&
                            mapController.Game.PurchaseEquipmentFromMerchantOntoUnit(merchant, activeEquipment, activeUnit, slotIndex)) {
                            mapController.StartCoroutine(PlayEquippedAnimation());
                            return;
                        }
                    }

                    if(mapController.Game.PurchaseEquipmentFromMerchant(merchant, activeEquipment, mapController.Game.PlayerInventory.GetFirstEmptySlotIndex())) {
                        mapController.StartCoroutine(PlayPurchasedAnimation());
                    }
                }
            }

            /// <summary>
            /// Passing false to OpenedMapState is the same value OnBack relies on when it calls
            /// this handler directly with a null button.
            /// </summary>
            void CloseButton_OnSelected(NavigableButton button, bool isSelected) {
                if(isSelected) {
                    mapController.State = new OpenedMapState(mapController, false);
                }
            }

            /// <summary>
            /// Both cycle buttons are hidden for keyboard and mouse and shown for any other input
            /// scheme.
            /// </summary>
            void OnInputSchemeChanged(ControllerSupport.GameInputScheme inputScheme) {
                mapController.merchantMultiChoicePanel.CycleNextButton.SetVisible(inputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
                mapController.merchantMultiChoicePanel.CyclePreviousButton.SetVisible(inputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
            }

            // The use case is that if the same sort of equipment item in the same slot is highlighted
            // Try and keep the unit the same (assuming they can equip it. otherwise switch to another equipable unit).
            // Keeping the same unit for identical equipment items keeps everything consistent.

            // If a different equipment item is highlighted
            // Keep the same unit only if they can equip the item.
            // This is just to prevent the unit from shifting around a lot.
            Unit GetActiveUnitForActiveEquipment() {
                // Only the slot type is compared, not CanEquip, so a kept or chosen unit may still
                // be unable to equip the item. Callers therefore check CanEquip before equipping.
                if(activeUnit != null && activeUnit.HasRequiredSlotType(activeEquipment)) {
                    return activeUnit;
                }

                // Units are tried in the order GetAvailableUnits returns them, and the first one
                // with a matching slot type wins.
                foreach(Unit unit in mapController.Game.PlayerSquad.GetAvailableUnits()) {
                    if(unit.HasRequiredSlotType(activeEquipment)) {
                        return unit;
                    }
                }
                // Null means no available unit has the slot. Every purchase path checks for a null
                // unit before equipping.
                return null;
            }

            /// <summary>
            /// Refreshes the cells, the view and the resources before the banner appears. Input is
            /// then blocked for 0.9 seconds in total, with the banner shown for the first 0.7
            /// seconds and a 0.2 second gap before input comes back.
            /// </summary>
            IEnumerator PlayEquippedAnimation() {
                mapController.merchantMultiChoicePanel.UpdateEquipmentCells();
                mapController.merchantMultiChoicePanel.UpdateViewForActiveEquipment();
                mapController.merchantMultiChoicePanel.EquipButton.SetEnabled(false);
                mapController.playerResourcePanel.RefreshValues();
                // The listener and UI input are both disabled, so no purchase, navigation or close
                // can start during the animation.
                mapController.inputListener.enabled = false;
                mapController.inputListener.IsUIActive = false;

                mapController.merchantMultiChoicePanel.ShowEquippedPanel(true);
                yield return Tools.GetPooledWaitForSeconds(0.7f);
                mapController.merchantMultiChoicePanel.ShowEquippedPanel(false);
                yield return Tools.GetPooledWaitForSeconds(0.2f);
                mapController.inputListener.enabled = true;
                mapController.inputListener.IsUIActive = true;
            }

            /// <summary>
            /// Same sequence and timings as the equipped animation, but it shows the purchased
            /// banner. The equip button stays disabled after the animation, until a later highlight
            /// enables it again.
            /// </summary>
            IEnumerator PlayPurchasedAnimation() {
                mapController.merchantMultiChoicePanel.UpdateEquipmentCells();
                mapController.merchantMultiChoicePanel.UpdateViewForActiveEquipment();
                mapController.merchantMultiChoicePanel.EquipButton.SetEnabled(false);
                mapController.playerResourcePanel.RefreshValues();
                mapController.inputListener.enabled = false;
                mapController.inputListener.IsUIActive = false;

                mapController.merchantMultiChoicePanel.ShowPurchasedPanel(true);
                yield return Tools.GetPooledWaitForSeconds(0.7f);
                mapController.merchantMultiChoicePanel.ShowPurchasedPanel(false);
                yield return Tools.GetPooledWaitForSeconds(0.2f);
                mapController.inputListener.enabled = true;
                mapController.inputListener.IsUIActive = true;
            }
        }
    }
}
