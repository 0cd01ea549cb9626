/*
 * Implements how the open map responds to map commands, player input and game events, using fields
 * and helpers the class declares elsewhere. The coroutine overrides place enemy squads and
 * merchants, switch to the clock-moving or free-look state, or show gained traits; all of them
 * finish on their first step except the trait display, which holds IsIdle false for half a second.
 * ConnectToUIEvents and DisconnectFromUIEvents attach and detach the input-listener,
 * notification-panel and mouse-action-bar handlers as a pair, and the isConnectedToUIEvents flag
 * makes repeated calls do nothing. The remaining handlers react to door and task-point triggers,
 * blockade events, mission triggers and enemy squad visibility, and they share flags such as
 * isPlayerAtBlockade and currentBlockadeEventStage. Many handlers branch on whether the current
 * input scheme is keyboard and mouse.
 */
using System.Collections;
using UnityEngine;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Graphics;

namespace Peltetix.SRRW.UI
{
    public partial class MapController : GameMonoBehaviour
    {
        public partial class OpenedMapState : MapState
        {
            /// <summary>
            /// Loads the squad's map actor through the controller and snaps it to the task's
            /// position with no movement animation. The coroutine ends on its first step, so a
            /// caller that yields on it resumes in the same frame.
            /// </summary>
            public override IEnumerator MoveEnemySquadToTask(Squad squad, Map.MapTask task)
            {
                SquadMapActor squadActor = mapController.LoadEnemySquad(squad);

                mapController.PlaceActorAtPosition(squadActor, task);

                yield break;
            }

            /// <summary>
            /// Same as MoveEnemySquadToTask, except the loaded actor is placed at the player map
            /// actor's position instead of a task's.
            /// </summary>
            public override IEnumerator MoveEnemySquadToPlayer(Squad squad)
            {
                SquadMapActor squadActor = mapController.LoadEnemySquad(squad);

                mapController.PlaceActorAtPosition(squadActor, mapController.playerMapActor);

                yield break;
            }

            /// <summary>
            /// Spawning at a task and spawning at the player share the same body here: the merchant
            /// is passed to LoadMerchant and the task argument is not read.
            /// </summary>
            public override IEnumerator SpawnMerchantAtTask(Merchant merchant, Map.MapTask task)
            {
                mapController.LoadMerchant(merchant);

                yield break;
            }

            public override IEnumerator SpawnMerchantAtPlayer(Merchant merchant)
            {
                mapController.LoadMerchant(merchant);

                yield break;
            }

            /// <summary>
            /// Hands the merchant to UnloadMerchant and finishes at once, mirroring the two spawn
            /// coroutines.
            /// </summary>
            public override IEnumerator RemoveMerchant(Merchant merchant)
            {
                mapController.UnloadMerchant(merchant);

                yield break;
            }

            /// <summary>
            /// Switches to ClockMovingMapState unless SkipClockMovingState is set. EnterFreeLook,
            /// OnShowUnitLevelUpScreen and OnPause set that flag before they replace this state,
            /// which keeps this call from overriding their new state.
            /// </summary>
            public override IEnumerator BeginMovingMissionClock()
            {
                if (!mapController.SkipClockMovingState)
                {
                    mapController.State = new ClockMovingMapState(mapController);
                }

                yield break;
            }

            /// <summary>
            /// The trait text is started first. IsIdle is then false for 0.5 seconds through a
            /// pooled wait, so anything polling IsIdle waits until the text has had time to appear.
            /// </summary>
            public override IEnumerator ShowSquadGainedTraits(Squad squad, string[] traits)
            {
                mapController.traitTextController.ShowSquadGainedTraits(squad, traits);

                IsIdle = false;
                yield return Tools.GetPooledWaitForSeconds(0.5f);
                IsIdle = true;
            }

            /// <summary>
            /// The skip flag is set before the state swap, so a BeginMovingMissionClock call that
            /// arrives later does not replace free look with the clock state. The true argument
            /// goes to FreeLookMapState unchanged.
            /// </summary>
            public override IEnumerator EnterFreeLook()
            {
                mapController.SkipClockMovingState = true;
                mapController.State = new FreeLookMapState(mapController, true);

                yield break;
            }

            /// <summary>
            /// Does nothing while the player is at a blockade. Otherwise the player actor's
            /// interaction and the free-look interactor are each switched off and straight back on,
            /// so whatever runs when interaction is enabled runs again at the current position.
            /// </summary>
            protected override void PerformTaskAtPlayerCurrentPosition()
            {
                if (isPlayerAtBlockade) return;

                mapController.playerMapActor.ToggleInteraction(false);
                mapController.playerMapActor.ToggleInteraction(true);
                mapController.freeLookInteractor.ToggleInteraction(false);
                mapController.freeLookInteractor.ToggleInteraction(true);
            }

            /// <summary>
            /// Counts time without input only while the input listener is enabled and the button
            /// info bar is hidden. Past 2 seconds the bar is shown, but only for non
            /// keyboard-and-mouse schemes. At a steady 60 fps (deltaTime about 0.0167) the bar
            /// appears on roughly the 121st frame, because the test is strictly greater than 2.
            /// </summary>
            private void CheckTimedUIPanels(float deltaTime)
            {
                if (!mapController.inputListener.enabled || mapController.buttonInfoBar.IsVisible) return;

                timeSinceLastInput += deltaTime;
                if (timeSinceLastInput > 2f)
                {
                    if (mapController.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                    {
                        mapController.buttonInfoBar.SetVisible(true);
                    }
                }
            }

            private void ResetTimedUIPanels()
            {
            }

            /// <summary>
            /// The guard flag keeps handlers from being added twice; a C# event with a duplicate
            /// subscription would call the handler twice per raise. The flag is set only after
            /// every subscription is made.
            /// </summary>
            private void ConnectToUIEvents()
            {
                if (isConnectedToUIEvents) return;

                // The standard actor controls are connected here, but the free-look mouse controls
                // and interactor events are not. InputListener_OnInputSchemeChanged connects those
                // when the scheme is keyboard and mouse.
                ConnectToStandardMapActorControls();

                mapController.inputListener.OnAltDirectionalInput += OnAltDirectionalInput;
                mapController.inputListener.OnConfirm += OnConfirmInput;
                mapController.inputListener.OnBack += OnBack;
                mapController.inputListener.OnCenterCamera += OnCenterCamera;
                mapController.inputListener.OnShowNodeDetails += OnShowNodeDetails;
                mapController.inputListener.OnShowRoster += OnShowUnitLevelUpScreen;
                mapController.inputListener.OnStartCampButtonDown += OnStartCampButtonDown;
                mapController.inputListener.OnStartCampButtonUp += OnStartCampButtonUp;
                mapController.inputListener.OnResetPlayerPositionButtonDown += OnResetPlayerPositionButtonDown;
                mapController.inputListener.OnResetPlayerPositionButtonUp += OnResetPlayerPositionButtonUp;
                mapController.inputListener.OnShowMenu += OnPause;
                mapController.inputListener.OnBeginWaitAction += OnBeginWaitAction;
                mapController.inputListener.OnInputSchemeChanged += InputListener_OnInputSchemeChanged;

                mapController.notificationPanel.CampButton.OnSelected += NotificationPanel_CampButton_OnSelected;
                mapController.notificationPanel.ResetPlayerPositionButton.OnSelected += NotificationPanel_ResetPlayerPositionButton_OnSelected;
                mapController.notificationPanel.MissionCompleteButton.OnSelected += NotificationPanel_MissionCompleteButton_OnSelected;

                mapController.mapMouseActionBar.CampButton.OnSelected += MouseActionBar_CampButton_OnSelected;
                mapController.mapMouseActionBar.SquadButton.OnSelected += MouseActionBar_SquadButton_OnSelected;
                mapController.mapMouseActionBar.OptionsButton.OnSelected += MouseActionBar_OptionsButton_OnSelected;
                mapController.mapMouseActionBar.FreeLookButton.OnSelected += MouseActionBar_FreeLookButton_OnSelected;
                mapController.mapMouseActionBar.ResetLocationButton.OnSelected += MouseActionBar_ResetLocationButton_OnSelected;

                isConnectedToUIEvents = true;
            }

            /// <summary>
            /// Besides reversing everything ConnectToUIEvents adds, this also removes the free-look
            /// interactor events and mouse controls that the input-scheme handler may have
            /// connected. All removals are skipped when the flag shows the events were never
            /// connected.
            /// </summary>
            private void DisconnectFromUIEvents()
            {
                if (!isConnectedToUIEvents) return;

                DisconnectFromStandardMapActorControls();
                DisconnectFromFreeLookInteractorEvents();
                DisconnectFromFreeLookMouseControls();

                mapController.inputListener.OnAltDirectionalInput -= OnAltDirectionalInput;
                mapController.inputListener.OnConfirm -= OnConfirmInput;
                mapController.inputListener.OnBack -= OnBack;
                mapController.inputListener.OnCenterCamera -= OnCenterCamera;
                mapController.inputListener.OnShowNodeDetails -= OnShowNodeDetails;
                mapController.inputListener.OnShowRoster -= OnShowUnitLevelUpScreen;
                mapController.inputListener.OnStartCampButtonDown -= OnStartCampButtonDown;
                mapController.inputListener.OnStartCampButtonUp -= OnStartCampButtonUp;
                mapController.inputListener.OnResetPlayerPositionButtonDown -= OnResetPlayerPositionButtonDown;
                mapController.inputListener.OnResetPlayerPositionButtonUp -= OnResetPlayerPositionButtonUp;
                mapController.inputListener.OnShowMenu -= OnPause;
                mapController.inputListener.OnBeginWaitAction -= OnBeginWaitAction;
                mapController.inputListener.OnInputSchemeChanged -= InputListener_OnInputSchemeChanged;

                mapController.notificationPanel.CampButton.OnSelected -= NotificationPanel_CampButton_OnSelected;
                mapController.notificationPanel.ResetPlayerPositionButton.OnSelected -= NotificationPanel_ResetPlayerPositionButton_OnSelected;
                mapController.notificationPanel.MissionCompleteButton.OnSelected -= NotificationPanel_MissionCompleteButton_OnSelected;

                mapController.mapMouseActionBar.CampButton.OnSelected -= MouseActionBar_CampButton_OnSelected;
                mapController.mapMouseActionBar.SquadButton.OnSelected -= MouseActionBar_SquadButton_OnSelected;
                mapController.mapMouseActionBar.OptionsButton.OnSelected -= MouseActionBar_OptionsButton_OnSelected;
                mapController.mapMouseActionBar.FreeLookButton.OnSelected -= MouseActionBar_FreeLookButton_OnSelected;
                mapController.mapMouseActionBar.ResetLocationButton.OnSelected -= MouseActionBar_ResetLocationButton_OnSelected;

                isConnectedToUIEvents = false;
            }

            /// <summary>
            /// Directional input drives either the camera or the player actor. Movement is zeroed
            /// when standard controls are disconnected, when squad movement is disabled, or when an
            /// active event is not a blockade. During a blockade event the direction passes
            /// through, so the player can still move.
            /// </summary>
            protected override void InputListener_OnDirectionalInput(Vector2 direction)
            {
                if (direction != Vector2.zero)
                {
                    ResetTimedUIPanels();
                }

                if (!isConnectedToStandardMapActorControls || !enableSquadMovement ||
                    (mapController.Game.EventDirector.HasActiveEvent &&
                     mapController.Game.EventDirector.ActiveEvent.Type != EventStage.EventType.Blockade))
                {
                    direction = Vector2.zero;
                }

                // handle movement in free look mode for mouse and keyboard.
                if (mapController.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse &&
                    isConnectedToFreeLookMouseControl)
                {
                    // Keyboard-and-mouse free look pans the camera instead of moving the player.
                    // The 2D direction becomes a Vector3 with z = 0, is clamped to length 1,
                    // scaled by freeLookInputMod, added to the focal point and kept inside the map
                    // bounds. Example: direction (3, 4) clamps to (0.6, 0.8); with a mod of 2 the
                    // focal point moves by (1.2, 1.6, 0).
                    Vector3 newCameraLocation = mapController.GetCameraFocalPoint();

                    // do not force the camera to be centered during any kind of input
                    if (direction != Vector2.zero)
                    {
                        Vector3 freelookMoveAmount = Vector3.ClampMagnitude(direction, 1);
                        freelookMoveAmount *= mapController.freeLookInputMod;
                        newCameraLocation += freelookMoveAmount;

                        newCameraLocation = ClampPositionToMapBounds(newCameraLocation);

                        // Once the player pans, the camera stops following the player, so it stays
                        // where it was moved.
                        forceCameraToFollowPlayer = false;
                    }

                    // This runs even for a zero direction; in that case it reapplies the current
                    // focal point unchanged.
                    mapController.SetCameraFocalPoint(newCameraLocation);
                }
                else
                {
                    // The clamp caps analog or diagonal input at length 1. A direction zeroed by
                    // the checks above stops the actor.
                    mapController.playerMapActor.UpdateMovement(Vector3.ClampMagnitude(direction, 1));
                }

                // The value stored here is the one after zeroing. OnAltDirectionalInput reads it
                // to tell whether the player is moving.
                lastMovementDirection = direction;
            }

            /// <summary>
            /// The alternate stick enters free look only for non keyboard-and-mouse schemes, only
            /// on non-zero input, and only while the last recorded movement was zero. Looking
            /// around while walking therefore does not leave this state.
            /// </summary>
            private void OnAltDirectionalInput(Vector2 direction)
            {
                if (direction != Vector2.zero)
                {
                    ResetTimedUIPanels();
                }

                if (mapController.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse &&
                    direction != Vector2.zero && lastMovementDirection == Vector2.zero)
                {
                    mapController.EnterFreeLook();
                }
            }

            private void OnConfirmInput()
            {
                ResetTimedUIPanels();
            }

            /// <summary>
            /// Back only recenters the camera, and only for keyboard and mouse; controller input
            /// does nothing here.
            /// </summary>
            private void OnBack()
            {
                if (mapController.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    OnCenterCamera();
                }
            }

            /// <summary>
            /// The centering coroutine is started on mapController, so it runs on that component.
            /// </summary>
            private void OnCenterCamera()
            {
                mapController.StartCoroutine(DoMouseBasedLookAtPlayer());
            }

            /// <summary>
            /// Returns unless a controller scheme is in use and the player is at a blockade. If a
            /// squad info panel is showing a squad that has an Adversary, it switches to the unit
            /// info state and passes a new OpenedMapState(false) as the state to come back to.
            /// isTransitioningToUnitInfoState is set before the swap.
            /// </summary>
            private void OnShowNodeDetails()
            {
                if (mapController.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse ||
                   (!isPlayerAtBlockade))
                {
                    return;
                }

                if (mapController.squadPreviewController.IsShowingASquadInfoPanel())
                {
                    if (mapController.squadPreviewController.GetFirstShowingSquad()?.Adversary != null)
                    {
                        isTransitioningToUnitInfoState = true;
                        Squad squad = mapController.squadPreviewController.GetFirstShowingSquad();
                        mapController.State = new FreeLookUnitInfoMapState(mapController, squad.Adversary, squad, new OpenedMapState(mapController, false));
                    }
                }
                
            }

            /// <summary>
            /// The roster opens only when the controller is not busy, no combat is running and the
            /// game is not in the prologue. It reuses the pause menu state with a fresh
            /// OpenedMapState to return to; the first of the two trailing flags is true here and
            /// false in OnPause.
            /// </summary>
            private void OnShowUnitLevelUpScreen()
            {
                ResetTimedUIPanels();

                if (!mapController.IsBusy && !mapController.Game.IsInCombat() && !mapController.Game.IsPrologue)
                {
                    mapController.SkipClockMovingState = true;
                    mapController.State = new GameMenuOpenedMapState(mapController, new OpenedMapState(mapController, false), GameMenuController.PauseContext.Map, mapController.playerMapActor, true, false);
                }
            }

            /// <summary>
            /// Holding the camp input is ignored while the squad info panel is visible. When camp
            /// is possible it takes precedence over mission completion; only one of the two
            /// notification buttons starts filling.
            /// </summary>
            private void OnStartCampButtonDown()
            {
                if (mapController.squadInfoPanel.IsVisible)
                {
                    return;
                }

                if (mapController.Game.CanStartCamaraderieGame())
                {
                    mapController.notificationPanel.CampButton.StartFillToSelect();
                }
                else if (mapController.Game.IsMissionSuccessAllowed())
                {
                    mapController.notificationPanel.MissionCompleteButton.StartFillToSelect();
                }
            }

            /// <summary>
            /// Releasing stops both fills, whichever of them was started, so a release always
            /// cancels a hold in progress.
            /// </summary>
            private void OnStartCampButtonUp()
            {
                mapController.notificationPanel.CampButton.StopFillToSelect();
                mapController.notificationPanel.MissionCompleteButton.StopFillToSelect();
            }

            /// <summary>
            /// With a controller, holding starts the reset button's fill, unless the squad info
            /// panel is visible or camp is available. With keyboard and mouse the reset happens at
            /// once: the player returns to the area spawn point, the mouse target is cleared and
            /// the camera recenters. A controller press blocked by the first test falls through the
            /// second test and does nothing.
            /// </summary>
            private void OnResetPlayerPositionButtonDown()
            {
                if (mapController.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse &&
                    !mapController.squadInfoPanel.IsVisible && !mapController.Game.CanStartCamaraderieGame()) 
                {
                    mapController.notificationPanel.ResetPlayerPositionButton.StartFillToSelect();
                }
                else if (mapController.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    mapController.PlacePlayerAtAreaSpawnPosition();
                    ResetMouseMapActorTarget();
                    mapController.StartCoroutine(DoMouseBasedLookAtPlayer());
                }
            }

            private void OnResetPlayerPositionButtonUp()
            {
                mapController.notificationPanel.ResetPlayerPositionButton.StopFillToSelect();
            }

            /// <summary>
            /// Opens the pause menu under the same busy and combat checks as the roster, but
            /// without the prologue check. SkipClockMovingState is set first so the clock state
            /// does not replace the menu.
            /// </summary>
            private void OnPause()
            {
                if (!mapController.IsBusy && !mapController.Game.IsInCombat())
                {
                    mapController.SkipClockMovingState = true;
                    mapController.State = new GameMenuOpenedMapState(mapController, new OpenedMapState(mapController, false), GameMenuController.PauseContext.Map, mapController.playerMapActor, false, false);
                }
            }

            private void OnBeginWaitAction()
            {
                // Map doesn't support waiting
            }

            /// <summary>
            /// Acts only when the button reports it is selected. Mission success is checked again
            /// here because the game state may have changed while the button filled;
            /// button.Select() runs whether or not success was triggered.
            /// </summary>
            private void NotificationPanel_MissionCompleteButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    if (mapController.Game.IsMissionSuccessAllowed())
                    {
                        mapController.Game.TriggerMissionSuccess();
                    }

                    button.Select();
                }
            }

            /// <summary>
            /// Same pattern as mission completion: the camp check is repeated at selection time,
            /// and the camaraderie game starts with the rules' postCamaraderieGameEvent as its
            /// follow-up.
            /// </summary>
            private void NotificationPanel_CampButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    if (mapController.Game.CanStartCamaraderieGame())
                    {
                        mapController.Game.StartCamaraderieGame(mapController.Game.Rules.postCamaraderieGameEvent);
                    }

                    button.Select();
                }
            }

            /// <summary>
            /// Unlike the keyboard-and-mouse reset paths, this one does not recenter the camera
            /// afterwards.
            /// </summary>
            private void NotificationPanel_ResetPlayerPositionButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    button.Select();

                    mapController.PlacePlayerAtAreaSpawnPosition();
                    ResetMouseMapActorTarget();
                }
            }

            /// <summary>
            /// Delegates to OnBack, so selecting this button has an effect only under keyboard and
            /// mouse.
            /// </summary>
            private void BlockadeMouseBackButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    button.Select();

                    OnBack();
                }
            }

            /// <summary>
            /// Matches the keyboard-and-mouse branch of OnResetPlayerPositionButtonDown: spawn
            /// position, cleared mouse target, then camera recenter.
            /// </summary>
            private void MouseActionBar_ResetLocationButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    button.Select();

                    mapController.PlacePlayerAtAreaSpawnPosition();
                    ResetMouseMapActorTarget();
                    mapController.StartCoroutine(DoMouseBasedLookAtPlayer());
                }
            }

            /// <summary>
            /// Goes through mapController.EnterFreeLook, the same call the alternate stick makes,
            /// after marking the button selected.
            /// </summary>
            private void MouseActionBar_FreeLookButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    button.Select();

                    mapController.EnterFreeLook();
                }
            }

            /// <summary>
            /// Runs the same guarded OnPause path as the menu input, so the button does nothing
            /// while busy or in combat.
            /// </summary>
            private void MouseActionBar_OptionsButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    button.Select();

                    OnPause();
                }
            }

            /// <summary>
            /// Uses the roster path, so its busy, combat and prologue checks also apply to this
            /// button.
            /// </summary>
            private void MouseActionBar_SquadButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    button.Select();

                    OnShowUnitLevelUpScreen();
                }
            }

            /// <summary>
            /// Starts the same fill on the notification panel's camp or mission-complete button
            /// that a controller hold would start, instead of starting camp directly.
            /// </summary>
            private void MouseActionBar_CampButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    button.Select();

                    OnStartCampButtonDown();
                }
            }

            /// <summary>
            /// Keyboard and mouse connect the free-look mouse controls and interactor events, show
            /// the mouse action bar when UI is allowed, hide the button info bar and activate the
            /// interactor. Other schemes reverse those steps and rebuild the info bar.
            /// RemoveAllCells comes before the adds, so switching schemes repeatedly does not stack
            /// duplicate cells; the cells are all left-anchored in the order added.
            /// </summary>
            public void InputListener_OnInputSchemeChanged(ControllerSupport.GameInputScheme inputScheme)
            {
                if (inputScheme == ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    ConnectToFreeLookMouseControls();
                    ConnectToFreeLookInteractorEvents();

                    mapController.mapMouseActionBar.SetVisible(mapController.AllowShowingUI());
                    mapController.buttonInfoBar.SetVisible(false);
                    mapController.freeLookInteractor.gameObject.SetActive(true);
                }
                else
                {
                    DisconnectFromFreeLookMouseControls();
                    DisconnectFromFreeLookInteractorEvents();

                    mapController.mapMouseActionBar.SetVisible(false);
                    mapController.freeLookInteractor.gameObject.SetActive(false);

                    mapController.buttonInfoBar.Configure(mapController.inputListener);
                    mapController.buttonInfoBar.RemoveAllCells();
                    mapController.buttonInfoBar.AddGenericNavigationCell(mapController.Game.GetUIString("bibMapMove"), ButtonInfoBar.AnchorPosition.Left);
                    mapController.buttonInfoBar.AddAlternateNavigationCell(mapController.Game.GetUIString("bibMapLook"), ButtonInfoBar.AnchorPosition.Left);
                    mapController.buttonInfoBar.AddCell("Run", mapController.Game.GetUIString("bibMapRun"), ButtonInfoBar.AnchorPosition.Left);
                    mapController.buttonInfoBar.AddCell("ShowRoster", mapController.Game.GetUIString("bibViewSquad"), ButtonInfoBar.AnchorPosition.Left);
                    mapController.buttonInfoBar.AddCell("ResetPlayerPosition", mapController.Game.GetUIString("bibResetPlayerLocation"), ButtonInfoBar.AnchorPosition.Left);
                    mapController.buttonInfoBar.AddCell("UIMenu", mapController.Game.GetUIString("bibOptions"), ButtonInfoBar.AnchorPosition.Left);
                }
            }

            /// <summary>
            /// The prologue flag is not read; any change just reshows the UI when AllowShowingUI
            /// permits it.
            /// </summary>
            private void Game_OnPrologueStateChanged(bool isProglogueOn)
            {
                if (mapController.AllowShowingUI())
                {
                    mapController.ShowUI();
                }
            }

            /// <summary>
            /// Injury trait texts are flushed first, for stages tagged SHOW_INJURY_TRAITS. UI
            /// visibility then follows AllowShowingUI. For a blockade stage the handler stores the
            /// stage, enables map input, sets the blockade flag and shows the player squad HUD. If
            /// the player stands at a door, it also shows the HUD of the first active enemy squad
            /// in that door's destination area. Otherwise it leaves the blockade at once.
            /// </summary>
            private void EventDirector_OnEventTriggered(EventStage eventStage)
            {
                if (eventStage?.EventStageData?.uiTagsHash != null && eventStage.EventStageData.uiTagsHash.Contains(UITags.SHOW_INJURY_TRAITS))
                {
                    mapController.traitTextController.ShowAllQueuedRevivedTraitTexts();
                    mapController.traitTextController.ShowAllQueuedRevivedTraitsRemovedTexts();
                }

                if (mapController.AllowShowingUI())
                {
                    mapController.ShowUI();
                }
                else
                {
                    mapController.HideUI();
                }

                if (eventStage.Type == EventStage.EventType.Blockade)
                {
                    currentBlockadeEventStage = eventStage;

                    mapController.GameController.ToggleMapInputListener(true);

                    isPlayerAtBlockade = true;
                    mapController.squadHUDController.ShowSquadHUD(mapController.Game.PlayerSquad);
                    //hack: we don't have two sides specified in event rules so we fake it for the map, based on door travt.
                    if (mapController.playerMapActor.Interactor.CurrentInteractable is MapDoorCollider)
                    {
                        MapDoorCollider doorCollider = mapController.playerMapActor.Interactor.CurrentInteractable as MapDoorCollider;
                        Map.MapArea destinationArea = GetDoorDestinationMapArea(doorCollider);

                        // Only the first enemy squad found in the destination area gets a HUD; the
                        // loop stops there.
                        foreach (Squad squad in mapController.Game.ActiveEnemySquads)
                        {
                            if (squad.CurrentArea == destinationArea)
                            {
                                mapController.squadHUDController.ShowSquadHUD(squad);
                                break;
                            }
                        }
                    }
                    else
                    {
                        ExitBlockadeEvent();
                    }
                }
            }

            private void EventDirector_OnCinematicFinished()
            {
                if (mapController.AllowShowingUI())
                {
                    mapController.ShowUI();
                }
            }

            /// <summary>
            /// Health bars are refreshed only when UI is allowed, after it has been shown.
            /// </summary>
            private void EventDirector_OnFinishedEventTriggers()
            {
                if (mapController.AllowShowingUI())
                {
                    mapController.ShowUI();
                    mapController.squadHUDController.UpdateSquadHUDHealthBars();
                }
            }

            /// <summary>
            /// The combat result and enemy squad are not read; only the UI is reshown.
            /// </summary>
            private void Game_OnFinishedCombat(Combat.ResultType resultType, Squad enemySquad)
            {
                if (mapController.AllowShowingUI())
                {
                    mapController.ShowUI();
                }
            }

            private void Game_OnFinishedWaiting()
            {
                if (mapController.AllowShowingUI())
                {
                    mapController.ShowUI();
                }
            }

            /// <summary>
            /// Both resource collections are ignored; any resource change re-evaluates the mouse
            /// bar buttons.
            /// </summary>
            private void Game_OnPlayerResourcesChanged(ResourceCollection.ReadOnlyCollection delta, ResourceCollection.ReadOnlyCollection currentTotal)
            {
                mapController.mapMouseActionBar.RefreshButtonStates();
            }

            /// <summary>
            /// Applies the squad's current behaviour right after subscribing, so a squad that is
            /// already hidden is hidden as soon as it loads, not at its next change.
            /// </summary>
            private void OnEnemySquadLoaded(Squad squad)
            {
                squad.OnMapSquadBehaviourChanged += OnEnemyMapSquadBehaviourChanged;
                OnEnemyMapSquadBehaviourChanged(squad, squad.CurrentMapSquadBehaviour);
            }

            /// <summary>
            /// Mirrors OnEnemySquadLoaded; without this, an unloaded squad would keep calling into
            /// this state.
            /// </summary>
            private void OnEnemySquadUnloaded(Squad squad)
            {
                squad.OnMapSquadBehaviourChanged -= OnEnemyMapSquadBehaviourChanged;
            }

            /// <summary>
            /// Replays the triggers that are already active through the add handler, so triggers
            /// added before the mission connected still get their panels.
            /// </summary>
            private void OnMissionConnected(Mission mission)
            {
                mission.OnMissionTriggerAdded += OnMissionTriggerAdded;
                mission.OnMissionTriggerRemoved += OnMissionTriggerRemoved;

                foreach (MissionTrigger missionTrigger in mission.ActiveTriggers)
                {
                    OnMissionTriggerAdded(missionTrigger);
                }
            }

            /// <summary>
            /// Runs every still-active trigger through the remove handler, which clears any panel
            /// bound to it.
            /// </summary>
            private void OnMissionDisconnected(Mission mission)
            {
                mission.OnMissionTriggerAdded -= OnMissionTriggerAdded;
                mission.OnMissionTriggerRemoved -= OnMissionTriggerRemoved;

                foreach (MissionTrigger missionTrigger in mission.ActiveTriggers)
                {
                    OnMissionTriggerRemoved(missionTrigger);
                }
            }

            /// <summary>
            /// The two tag checks are independent, so a trigger tagged both ways configures both
            /// panels. Each panel holds one trigger, and a newer matching trigger replaces the
            /// older one.
            /// </summary>
            private void OnMissionTriggerAdded(MissionTrigger missionTrigger)
            {
                if (missionTrigger.UITags.Contains("bossArrival"))
                {
                    mapController.bossArrivalPanel.SetMissionTrigger(missionTrigger);
                    mapController.bossArrivalPanel.SetVisible(true);
                }

                if (missionTrigger.UITags.Contains("rebelPower"))
                {
                    mapController.rebelPowerPanel.SetMissionTrigger(missionTrigger);
                    mapController.rebelPowerPanel.SetVisible(true);
                }
            }

            /// <summary>
            /// A panel is cleared only if it currently holds this trigger. Removing a trigger that
            /// a newer one already replaced leaves the newer one visible.
            /// </summary>
            private void OnMissionTriggerRemoved(MissionTrigger missionTrigger)
            {
                if (mapController.bossArrivalPanel.MissionTrigger == missionTrigger)
                {
                    mapController.bossArrivalPanel.SetMissionTrigger(null);
                    mapController.bossArrivalPanel.SetVisible(false);
                }

                if (mapController.rebelPowerPanel.MissionTrigger == missionTrigger)
                {
                    mapController.rebelPowerPanel.SetMissionTrigger(null);
                    mapController.rebelPowerPanel.SetVisible(false);
                }
            }

            /// <summary>
            /// Only toggling on has an effect here: UI events are disconnected, and nothing in this
            /// handler reconnects them when it toggles off.
            /// </summary>
            private void MissionCompleteController_OnToggled(bool isToggledOn)
            {
                if (isToggledOn)
                {
                    DisconnectFromUIEvents();
                }
            }

            /// <summary>
            /// Squads with no loaded actor are skipped. Otherwise the actor's GameObject is active
            /// exactly when hideSquad is false.
            /// </summary>
            private void OnEnemyMapSquadBehaviourChanged(Squad squad, MapSquadBehaviourData behaviour)
            {
                if (mapController.enemySquadActors.ContainsKey(squad))
                {
                    mapController.enemySquadActors[squad].gameObject.SetActive(!behaviour.hideSquad);
                }
            }

            /// <summary>
            /// The interactable is recorded and the door task events are subscribed before any
            /// early return, so OnPlayerExitMapDoor's unsubscribe always has a matching subscribe.
            /// Entry is then ignored at a blockade, off mission, or right after passing through a
            /// door; that flag is consumed, so the next entry is handled.
            /// </summary>
            private void OnPlayerEnterMapDoor(MapDoorCollider doorCollider)
            {
                lastPlayerEnteredInteractable = doorCollider;

                doorCollider.Door.OnAssignedDoorTask += OnAssignedDoorTaskToCurrentDoor;
                doorCollider.Door.OnResolvedDoorTask += OnResolvedDoorTaskAtCurrentDoor;

                if (isPlayerAtBlockade)
                {
                    return;
                }
                if (!mapController.Game.IsOnMission())
                {
                    return;
                }
                if (mapController.didPlayerJustMoveThroughDoor)
                {
                    mapController.didPlayerJustMoveThroughDoor = false;
                    return;
                }

                Map.MapDoor otherDoor = doorCollider.GetOtherDoorCollider().Door;
                Map.MapArea doorDestinationMapArea = GetDoorDestinationMapArea(doorCollider);
                Map.MapTask doorTask = doorCollider.Door.GetTaskToPerform();

                // A task the player can perform is started here only when it is activated and its
                // blocking source is deactivated. That path sets the blockade flag, performs the
                // task and shows the area preview; a performable task in any other state does
                // nothing on entry.
                if (doorTask != null && mapController.Game.CanPlayerPerformTask(doorTask))
                {
                    if (doorTask.State == Map.MapTask.TaskState.Activated && doorTask.BlockingSource != null &&
                        doorTask.BlockingSource.State == Map.MapTask.TaskState.Deactivated)
                    {
                        isPlayerAtBlockade = true;

                        mapController.Game.PerformTask(doorTask);
                        mapController.ShowPlayerEntersAreaPreview(default, doorDestinationMapArea, null);
                        return;
                    }
                }
                else
                {
                    // With a controller, entering a door with no task shows the door info panel.
                    if (doorTask == null && mapController.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                    {
                        mapController.doorInfoPanel.Configure(doorCollider.Door, doorCollider.transform.position, doorDestinationMapArea, otherDoor);
                        mapController.doorInfoPanel.Show();
                    }

                    // With keyboard and mouse, entry acts only when this door was the last clicked
                    // interactable: the task runs if allowed, otherwise the player travels through
                    // if allowed.
                    if (mapController.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse && lastClickedInteractable == lastPlayerEnteredInteractable)
                    {
                        if (doorTask != null)
                        {
                            if (mapController.Game.CanPlayerPerformTask(doorTask))
                            {
                                mapController.Game.PerformTask(doorTask);
                            }
                        }
                        else
                        {
                            if (mapController.Game.CanPlayerTravelThroughDoor(doorCollider.Door, doorDestinationMapArea, otherDoor))
                            {
                                mapController.Game.TravelThroughDoor(doorCollider.Door, doorDestinationMapArea, otherDoor);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Unsubscribes before the null check, so door events are released even if the
            /// controller is gone.
            /// </summary>
            private void OnPlayerExitMapDoor(MapDoorCollider doorCollider)
            {
                doorCollider.Door.OnAssignedDoorTask -= OnAssignedDoorTaskToCurrentDoor;
                doorCollider.Door.OnResolvedDoorTask -= OnResolvedDoorTaskAtCurrentDoor;

                if (mapController == null)
                {
                    return;
                }

                mapController.HideAllSquadMovementPreviews();

                // A blockade with no option chosen yet is left through ExitBlockadeEvent when the
                // player walks off. In that case the door info panel is not hidden here.
                if (currentBlockadeEventStage != null && currentBlockadeEventStage.SelectedEventOption == null)
                {
                    ExitBlockadeEvent();
                }
                else
                {
                    mapController.doorInfoPanel.Hide();
                }
            }

            /// <summary>
            /// Requires currentBlockadeEventStage to be set, since it reads the stage's options.
            /// With two or more options, the option at index 1 is selected and the stored stage is
            /// cleared. With fewer, the stage stays stored but the blockade flag is still cleared.
            /// </summary>
            private void ExitBlockadeEvent() 
            {
                if (currentBlockadeEventStage.EventOptions.Count >= 2)
                {
                    currentBlockadeEventStage.EventOptions[1].Select();
                    currentBlockadeEventStage = null;
                }

                isPlayerAtBlockade = false;
            }

            /// <summary>
            /// A task assigned to or resolved at the door the player stands on refreshes the open
            /// door panel; both handlers share this body.
            /// </summary>
            private void OnAssignedDoorTaskToCurrentDoor(Map.MapTask doorTask)
            {
                mapController.doorInfoPanel.Refresh();
            }

            private void OnResolvedDoorTaskAtCurrentDoor(Map.MapTask doorTask)
            {
                mapController.doorInfoPanel.Refresh();
            }

            /// <summary>
            /// Subscribes to task changes on the point, then configures exactly one panel. An
            /// assigned area task takes precedence; otherwise the whole core task list goes to the
            /// core task handler.
            /// </summary>
            private void OnPlayerEnterMapTaskPoint(MapTaskPointCollider taskPointCollider)
            {
                lastPlayerEnteredInteractable = taskPointCollider;

                taskPointCollider.taskPoint.OnAreaTaskAssigned += OnAreaTaskAssignedToCurrentTaskPoint;
                taskPointCollider.taskPoint.OnAreaTaskRemoved += OnAreaTaskRemovedFromCurrentTaskPoint;

                taskPointCollider.taskPoint.OnCoreTaskAssigned += OnCoreTaskAssignedToCurrentTaskPoint;
                taskPointCollider.taskPoint.OnCoreTaskRemoved += OnCoreTaskRemovedFromCurrentTaskPoint;

                // configure here, since we only want to configure one panel
                if (taskPointCollider.taskPoint.AreaTask != null)
                {
                    OnAreaTaskAssignedToCurrentTaskPoint(taskPointCollider.taskPoint.AreaTask);
                }
                else
                {
                    OnCoreTaskAssignedToCurrentTaskPoint(taskPointCollider.taskPoint.CoreTasks);
                }
            }

            /// <summary>
            /// With an area task the panel is hidden once. Otherwise Hide runs once per non-hidden
            /// core task: for core tasks [hidden, visible, visible] it is called twice, and with no
            /// visible core tasks it is not called at all.
            /// </summary>
            private void OnPlayerExitMapTaskPoint(MapTaskPointCollider taskPointCollider)
            {
                taskPointCollider.taskPoint.OnAreaTaskAssigned -= OnAreaTaskAssignedToCurrentTaskPoint;
                taskPointCollider.taskPoint.OnAreaTaskRemoved -= OnAreaTaskRemovedFromCurrentTaskPoint;

                taskPointCollider.taskPoint.OnCoreTaskAssigned -= OnCoreTaskAssignedToCurrentTaskPoint;
                taskPointCollider.taskPoint.OnCoreTaskRemoved -= OnCoreTaskRemovedFromCurrentTaskPoint;

                if (taskPointCollider.taskPoint.AreaTask != null)
                {
                    mapController.taskInfoPanel.Hide();
                }
                else
                {
                    foreach (Map.MapTask mapTask in taskPointCollider.taskPoint.CoreTasks)
                    {
                        if (!mapTask.Hidden)
                        {
                            mapController.taskInfoPanel.Hide();
                        }
                    }
                }
            }
        }
    }
}
