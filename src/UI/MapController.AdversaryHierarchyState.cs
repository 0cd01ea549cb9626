/*
 * Runs the adversary hierarchy view of the map: it fills the map with adversary actors, plays the
 * deltas of a cascade or hierarchy event, then lets the player browse ranks until leaving.
 * Populate spawns actors recursively from the top rank, points the camera, runs the cascade and
 * drops Delete deltas. PlayDeltaCinematics then gives each delta to a new
 * AdversaryHierarchyCinematicState and makes this state current again after the last one. GoToIdle
 * hooks the input, button and interactor events, and DisconnectEvents undoes them when the state
 * exits. Leaving goes through Closing, which returns to the rebel base, hides the hierarchy on a
 * mission, or simply stops showing it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using static Peltetix.SRRW.UI.ControllerSupport;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Adversary;
using Peltetix.SRRW.Graphics;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public partial class MapController
    {
        public partial class AdversaryHierarchyState : MapState
        {
            /// <summary>
            /// Set while a non-mouse directional input is held; cleared when the input stops and
            /// the reticle snaps to the nearest interactable.
            /// </summary>
            bool isReticlePositionDirty = false;
            IPlayerInteractable lastClosestInteractable = null;

            /// <summary>
            /// Chooses CloseToRebelBase in Closing, and is handed on to the unit info and menu
            /// states so that a later return keeps the same target.
            /// </summary>
            bool returnToRebelBase = false;
            /// <summary>
            /// Makes Closing run only once per state instance; nothing in this class clears it.
            /// </summary>
            bool closing = false;

            /// <summary>
            /// True while the mouse-only hierarchy controls are hooked up; both the connect and the
            /// disconnect methods check it first.
            /// </summary>
            bool isConnectedToHierarchyMouseControl = false;

            /// <summary>
            /// Lets DisconnectEvents return early when ConnectEvents never ran, for example when
            /// the state exits before GoToIdle.
            /// </summary>
            private bool connectedToEvents;
            private bool playHierarchyMusic = true;

            /// <summary>
            /// The state starts closed and not idle. IsIdle becomes true only in GoToIdle or
            /// Closing, which gates the mouse and free-look handling in OnInputSchemeChanged.
            /// </summary>
            public AdversaryHierarchyState(MapController mapController,
                                            bool returnToRebelBase = false,
                                            bool playHierarchyMusic = true)
                : base(mapController)
            {
                IsOpen = false;
                IsIdle = false;
                IsShowingAdversaryHierarchy = true;
                this.returnToRebelBase = returnToRebelBase;
                this.playHierarchyMusic = playHierarchyMusic;
            }

            public override void OnEnter()
            {
                currentMouseInteractor = mapController.hierarchyInteractor;
                // The tutorial is triggered on entry, and Populate and PlayHierarchyEvent later
                // wait while any tutorial is still pending.
                mapController.Game.TriggerTutorial(mapController.Game.Rules.tutorialHierarchy);
                mapController.hierarchyActivityLogPanel.SetVisible(true);
                if (playHierarchyMusic)
                {
                    mapController.MusicController.TransitionToHierarchyMusic();
                }
            }

            public override void OnExit()
            {
                // Events are unhooked even when the controller is destroyed; the UI teardown after
                // this is skipped in that case.
                DisconnectEvents();
                if (mapController.destroyed)
                {
                    return;
                }
                mapController.CursorController.SetState(CursorController.State.SystemDefault);
                mapController.hierarchyInteractor.ToggleInteraction(false);
                mapController.hierarchyInteractor.gameObject.SetActive(false);
                mapController.hierarchyRankInfoPanel.SetVisible(false);
                mapController.freeLookDisplay.SetVisible(false);
                mapController.freeLookUI.SetVisible(false);
            }

            /// <summary>
            /// Fades in, reloads the player's current map, or the active mission's map when there
            /// is none, and removes the hierarchy actors. It restores map music and the log panel
            /// and moves to the opened map state. It then waits until the game has stopped loading,
            /// waiting and handling logical events before fading out.
            /// </summary>
            public override IEnumerator CloseAdversaryHierarchy()
            {
                yield return mapController.GameController.ScreenTransitionController.TransitionFromHierarchyToMapIn(.5f);

                if (mapController.Game.IsPlayerVisible)
                {
                    mapController.ShowPlayerActor();
                }
                yield return mapController.LoadMap(mapController.Game.PlayerSquad.CurrentMap ?? mapController.Game.ActiveMission.Map);
                mapController.RemoveAllAdversaryActors();
                mapController.MusicController.TransitionToLastPlayedMapMusic();
                mapController.hierarchyActivityLogPanel.SetVisible(false);
                mapController.hierarchyActivityLogPanel.HideAllCells();
                mapController.GoToAppropriateOpenedMapState(false);
                mapController.Game.FinishClosingHierarchy();
                while (mapController.Game.IsLoading || mapController.Game.Waiting || mapController.Game.EventDirector.HasLogicalEvent)
                {
                    yield return null;
                }

                yield return mapController.GameController.ScreenTransitionController.TransitionFromHierarchyToMapOut(.5f);
            }

            /// <summary>
            /// If several deltas are Chatter, the last one wins: for deltas Kill, Chatter(A),
            /// Chatter(B), mainAdversary is B. The as cast leaves it null when the adversary is not
            /// an Adversary instance.
            /// </summary>
            public override IEnumerator PlayHierarchyEvent(IReadOnlyList<IAdversaryHierarchyDelta> hierarchyEventData)
            {
                IsIdle = false;

                // Find an adversary in the hierarchy delta collection that we want to show
                // afterwards, if the hierarchy state is closed.
                Adversary mainAdversary = null;
                foreach (var hierarchyDelta in hierarchyEventData)
                {
                    if (hierarchyDelta.Type == HierarchyDeltaType.Chatter)
                    {
                        mainAdversary = hierarchyDelta.Adversary as Adversary;
                    }
                }

                // Wait for tutorials.
                while (mapController.Game.HasPendingTutorial())
                {
                    yield return null;
                }

                yield return PlayDeltaCinematics(hierarchyEventData);

                // Interaction is re-enabled before any switch to the unit info state, which then
                // opens at the current camera focal point.
                GoToIdle();

                if (mainAdversary != null)
                {
                    mapController.State = new AdversaryHierarchyUnitInfoState(mapController, mainAdversary, mapController.GetCameraFocalPoint(), returnToRebelBase);
                }
            }

            /// <summary>
            /// Populates actors first, then places the camera, then runs the cascade, trims its
            /// deltas, fades if needed and plays them, opening the unit info for Defeat and
            /// Resurrection cascades.
            /// </summary>
            public IEnumerator Populate()
            {
                // Populate the hierarchy from the top rank and move the camera to match it.
                var topRank = mapController.Game.AdversaryHierarchy.TopRank;
                PopulateRank(topRank);
                var playerKillerRank = mapController.Game.AdversaryHierarchy.GetPlayerKillerRank();
                // An offscreen player-killer rank, or none at all, falls back to the first spawn
                // point or else the top rank's task point.
                if (playerKillerRank != null && !playerKillerRank.Offscreen)
                {
                    // We can safely assume that the rank is visible at this point since the top rank is always visible.
                    mapController.SetCameraFocalPoint(mapController.CurrentMapComposition.GetTaskPoint(playerKillerRank.ID).transform.position);
                    mapController.UpdateCameraPositions(false);
                }
                else
                {
                    Vector3 position;
                    if (mapController.CurrentMapComposition.spawnPoints.Count > 0)
                    {
                        position = mapController.CurrentMapComposition.spawnPoints[0].transform.position;
                    }
                    else
                    {
                        position = mapController.CurrentMapComposition.GetTaskPoint(topRank.ID).transform.position;
                    }

                    mapController.SetCameraFocalPoint(position);
                    mapController.UpdateCameraPositions(false);
                }

                // Execute a cascade and generate all resulting deltas.
                var cascade = mapController.Game.AdversaryHierarchy.PendingCascade;
                // Copied into a new list so that Delete deltas can be removed without changing the
                // collection Cascade returned.
                var deltas = new List<IAdversaryHierarchyDelta>(mapController.Game.AdversaryHierarchy.Cascade(out var mainAdversary));

                // Destroy unnecessary deltas before we show the hierarchy.
                for (int i = deltas.Count - 1; i >= 0; i--)
                {
                    switch (deltas[i].Type)
                    {
                        // Deltas for dying adversaries must be revealed before the cascade is performed.
                        case HierarchyDeltaType.Kill:
                            {
                                // Kill deltas stay in the list; only their actors are shown and
                                // revealed now, ahead of the kill cinematics.
                                var killDelta = deltas[i];
                                if (mapController.HasAdversaryActor(killDelta.Adversary))
                                {
                                    var adversaryActor = mapController.GetAdversaryActor(killDelta.Adversary);
                                    adversaryActor.gameObject.SetActive(true);
                                    adversaryActor.RevealAdversary(false);
                                }
                                break;
                            }
                        // Deltas for deleted adversaries are removed before the cascade is shown.
                        case HierarchyDeltaType.Delete:
                            {
                                var spawnDelta = deltas[i];
                                if (mapController.HasAdversaryActor(spawnDelta.Adversary))
                                {
                                    var adversaryActor = mapController.GetAdversaryActor(spawnDelta.Adversary);
                                    mapController.RemoveAdversaryActor(adversaryActor);
                                }
                                // Delete deltas are always dropped, whether or not an actor
                                // existed for them.
                                deltas.RemoveAt(i);
                                break;
                            }
                    }
                }

                // Fade the screen before the cutscene.
                if (deltas.Count == 0 || deltas[0].Cutscene == null)
                {
                    yield return mapController.GameController.ScreenTransitionController.TransitionFromMapToHierarchyOut(.5f);
                }

                while (mapController.Game.HasPendingTutorial())
                {
                    yield return null;
                }

                yield return PlayDeltaCinematics(deltas);

                // Handle the UI stuff when reaching a dead end.
                if (cascade == CascadeType.Defeat || cascade == CascadeType.Resurrection)
                {
                    if (mainAdversary != null)
                    {
                        mapController.State = new AdversaryHierarchyUnitInfoState(mapController, mainAdversary, mapController.GetCameraFocalPoint(), returnToRebelBase);
                    }
                }
            }

            /// <summary>
            /// IsIdle must be set before ConnectEvents, since ConnectEvents calls
            /// OnInputSchemeChanged, which only shows free look or hooks mouse controls while idle.
            /// </summary>
            public void GoToIdle()
            {
                IsIdle = true;
                mapController.hierarchyInteractor.gameObject.SetActive(true);
                mapController.hierarchyInteractor.ToggleInteraction(true);
                mapController.freeLookUI.SetVisible(true);
                mapController.freeLookUI.SetBackButtonText(mapController.Game.GetUIString("bibExit"));
                ConnectEvents();
            }

            public void Close()
            {
                // Closing runs as a coroutine started on the map controller, so Close itself
                // returns immediately.
                mapController.StartCoroutine(Closing());
            }

            public IEnumerator CloseToRebelBase()
            {
                yield return mapController.GameController.ScreenTransitionController.TransitionFromHierarchyToMapIn(.5f);
                mapController.hierarchyActivityLogPanel.SetVisible(false);
                mapController.hierarchyActivityLogPanel.HideAllCells();
                mapController.RemoveAllAdversaryActors();
                // The rebel base state is set between the two fades, so the switch happens while
                // the screen is covered.
                mapController.State = new RebelBaseMapState(mapController, doScreenTransition: true, doIntroTimeline: false);
                yield return mapController.GameController.ScreenTransitionController.TransitionFromHierarchyToMapOut(.5f);
            }

            private IEnumerator Closing()
            {
                // A second Back or mouse-back press while closing does nothing.
                if (closing)
                {
                    yield break;
                }
                closing = true;

                if (returnToRebelBase)
                {
                    yield return CloseToRebelBase();
                }
                else
                {
                    // If at mission, transition back to the mission map.
                    if (mapController.Game.IsOnMission())
                    {
                        IsIdle = true;
                        mapController.HideAdversaryHierarchy();
                        mapController.MusicController.TransitionToLastPlayedMapMusic();
                        mapController.hierarchyActivityLogPanel.SetVisible(false);
                        mapController.hierarchyActivityLogPanel.HideAllCells();
                    }
                    // Otherwise, stop showing the hierarchy.
                    else
                    {
                        IsIdle = true;
                        IsShowingAdversaryHierarchy = false;
                    }
                }
            }

            /// <summary>
            /// Every handler added here has a matching removal in DisconnectEvents, so a new
            /// handler must be added to both. If the interactor is already over a task point, the
            /// enter handler runs at once so the rank panel shows without movement. The current
            /// input scheme is then applied.
            /// </summary>
            private void ConnectEvents()
            {
                mapController.GameController.ToggleMapInputListener(true);
                mapController.inputListener.SetMapMovementDirectionalInputSettings();
                mapController.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                mapController.inputListener.OnBack += OnBack;
                mapController.inputListener.OnConfirm += OnConfirm;
                mapController.inputListener.OnDirectionalInput += InputListener_OnDirectionalInput;
                mapController.inputListener.OnAltDirectionalInput += OnAltDirectionalInput;

                mapController.freeLookUI.MouseBackButton.OnSelected += MouseBackButton_OnSelected;
                mapController.hierarchyRankInfoPanel.ViewButton.OnSelected += OnViewAdversaryButtonSelected;
                mapController.hierarchyInteractor.OnEnterMapTaskPoint += OnEnterMapTaskPoint;
                mapController.hierarchyInteractor.OnExitMapTaskPoint += OnExitMapTaskPoint;
                if (mapController.hierarchyInteractor.CurrentInteractable is MapTaskPointCollider)
                {
                    OnEnterMapTaskPoint(mapController.hierarchyInteractor.CurrentInteractable as MapTaskPointCollider);
                }

                OnInputSchemeChanged(mapController.inputListener.CurrentInputScheme);
                connectedToEvents = true;
            }

            private void DisconnectEvents()
            {
                if (!connectedToEvents)
                {
                    return;
                }
                // Reverses ConnectEvents step by step, and also drops the mouse controls, which
                // OnInputSchemeChanged may have hooked.
                mapController.GameController.ToggleMapInputListener(false);
                mapController.inputListener.RevertDirectionalInputSettings();
                mapController.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
                mapController.inputListener.OnBack -= OnBack;
                mapController.inputListener.OnConfirm -= OnConfirm;
                mapController.inputListener.OnDirectionalInput -= InputListener_OnDirectionalInput;
                mapController.inputListener.OnAltDirectionalInput -= OnAltDirectionalInput;

                mapController.freeLookUI.MouseBackButton.OnSelected -= MouseBackButton_OnSelected;
                mapController.hierarchyRankInfoPanel.ViewButton.OnSelected -= OnViewAdversaryButtonSelected;
                mapController.hierarchyInteractor.OnEnterMapTaskPoint -= OnEnterMapTaskPoint;
                mapController.hierarchyInteractor.OnExitMapTaskPoint -= OnExitMapTaskPoint;

                DisconnectFromHierarchyMouseControl();
                connectedToEvents = false;
            }

            /// <summary>
            /// Adds free-look mouse controls, the inspect-on-button-up handler and the hierarchy
            /// raycast target; a second call is ignored while they are connected.
            /// </summary>
            private void ConnectToHierarchyMouseControl()
            {
                if (isConnectedToHierarchyMouseControl)
                    return;

                ConnectToFreeLookMouseControls();
                mapController.inputListener.OnMoveToTargetButtonUp += OnMouseInspectAdversary;
                mapController.mouseHierarchyRaycastTarget.SetActive(true);
                isConnectedToHierarchyMouseControl = true;
            }

            private void DisconnectFromHierarchyMouseControl()
            {
                if (!isConnectedToHierarchyMouseControl)
                    return;
                DisconnectFromFreeLookMouseControls();
                mapController.inputListener.OnMoveToTargetButtonUp -= OnMouseInspectAdversary;
                if (mapController == null || mapController.destroyed)
                    return;
                mapController.mouseHierarchyRaycastTarget.SetActive(false);
                isConnectedToHierarchyMouseControl = false;
            }

            /// <summary>
            /// Free-look display shows only while idle and not on keyboard and mouse; mouse
            /// controls are hooked only while idle on keyboard and mouse. Any other combination
            /// disconnects them.
            /// </summary>
            private void OnInputSchemeChanged(GameInputScheme inputScheme)
            {
                mapController.freeLookDisplay.SetVisible(IsIdle && inputScheme != GameInputScheme.KeyboardMouse);
                if (IsIdle && inputScheme == GameInputScheme.KeyboardMouse)
                {
                    ConnectToHierarchyMouseControl();
                }
                else
                {
                    DisconnectFromHierarchyMouseControl();
                }
            }

            private void OnBack()
            {
                mapController.AudioController.Play(mapController.AudioController.DefaultBackOrCancelClip, 1.0f, false, AudioController.MixerGroup.UI);
                Close();
            }

            /// <summary>
            /// Confirm is routed to the rank panel's View button, which leads to
            /// OnViewAdversaryButtonSelected.
            /// </summary>
            private void OnConfirm()
            {
                if (mapController.hierarchyRankInfoPanel.IsVisible)
                {
                    mapController.hierarchyRankInfoPanel.ViewButton.Select();
                }
            }

            /// <summary>
            /// Moves the camera focal point by the clamped input. Example: direction (3,4) clamps
            /// to (0.6,0.8), and with freeLookInputMod 2 adds (1.2,1.6,0) before clamping to the
            /// map bounds. On non-mouse schemes the interactor follows, and once input returns to
            /// zero it snaps toward the nearest interactable.
            /// </summary>
            protected override void InputListener_OnDirectionalInput(Vector2 direction)
            {
                var position = mapController.GetCameraFocalPoint();

                var inputVector = Vector3.ClampMagnitude(direction, 1.0f);
                inputVector = inputVector * mapController.freeLookInputMod;

                position += inputVector;

                position = ClampPositionToMapBounds(position);

                if (mapController.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
                {
                    if (direction != Vector2.zero)
                    {
                        isReticlePositionDirty = true;
                    }
                    else
                    {
                        position += GetOffsetToNearestInteractable();
                        isReticlePositionDirty = false;
                    }
                    // The interactor is moved only on non-mouse schemes; with keyboard and mouse
                    // it is not placed by this method.
                    mapController.hierarchyInteractor.transform.position = position;
                }

                mapController.SetCameraFocalPoint(position);
            }

            private void OnAltDirectionalInput(Vector2 direction)
            {
            }

            private void OnShowMenu()
            {
                mapController.SkipClockMovingState = true;
                mapController.State = new GameMenuOpenedMapState(mapController, new AdversaryHierarchyState(mapController, returnToRebelBase: returnToRebelBase)
                    , GameMenuController.PauseContext.Hierarchy);
            }

            private void OnMouseInspectAdversary()
            {
                // Passes a null button, which OnViewAdversaryButtonSelected allows through its
                // null-conditional Select call.
                if (isConnectedToHierarchyMouseControl && mapController.hierarchyRankInfoPanel.IsVisible)
                {
                    OnViewAdversaryButtonSelected(null, true);
                }
            }

            private void MouseBackButton_OnSelected(NavigableButton button, bool isSelected)
            {
                // Only a press that selects the button counts as Back; deselection events are
                // ignored.
                if (isSelected)
                {
                    button.Select(playSFX: false);
                    OnBack();
                }
            }

            private void OnViewAdversaryButtonSelected(NavigableButton button, bool isSelected)
            {
                // Opens the unit info only for a revealed adversary on the shown rank, centring it
                // on the rank panel's position.
                if (isSelected && mapController.hierarchyRankInfoPanel.Rank.Adversary != null && mapController.hierarchyRankInfoPanel.Rank.Adversary.Revealed)
                {
                    button?.Select(playSFX: false);
                    mapController.State = new AdversaryHierarchyUnitInfoState(mapController, mapController.hierarchyRankInfoPanel.Rank.Adversary, mapController.hierarchyRankInfoPanel.Transform.position, returnToRebelBase);
                }
            }

            private void OnEnterMapTaskPoint(MapTaskPointCollider taskPoint)
            {
                // Task points without a hierarchy rank leave the panel unchanged.
                var rank = mapController.Game.AdversaryHierarchy.GetRank(taskPoint.taskPoint.taskPointID);
                if (rank != null)
                {
                    mapController.hierarchyRankInfoPanel.Configure(rank, taskPoint.ColliderPosition);
                    mapController.hierarchyRankInfoPanel.SetVisible(true);
                }
            }

            private void OnExitMapTaskPoint(MapTaskPointCollider taskPoint)
            {
                var rank = mapController.Game.AdversaryHierarchy.GetRank(taskPoint.taskPoint.taskPointID);
                if (rank != null)
                {
                    // Leaving any rank's task point hides the panel, whichever rank it is
                    // currently showing.
                    mapController.hierarchyRankInfoPanel.SetVisible(false);
                }
            }

            /// <summary>
            /// Walks the tree depth-first from the given rank. It spawns actors only for ranks that
            /// have an adversary and a task point on this map, and still recurses into the
            /// subordinates of skipped ranks.
            /// </summary>
            private void PopulateRank(IAdversaryHierarchyRank rank)
            {
                // Only populate task points that exist in the current map.
                if (mapController.CurrentMapComposition.HasTaskPoint(rank.ID) && rank.Adversary != null)
                {
                    var taskPoint = mapController.CurrentMapComposition.GetTaskPoint(rank.ID);
                    taskPoint.AdversaryHierarchyRank = rank;
                    // The last argument is false for unrevealed adversaries and for ranks pending
                    // resurrection, even when their adversary is revealed.
                    var adversaryActor = mapController.SpawnAdversaryActor(rank.Adversary, true, taskPoint.transform.position, rank.Adversary.Revealed && !rank.PendingResurrection);
                    // The first full-screen cinematic will show when this actor is manually activated.
                    if (mapController.Game.Rules.hideTopRankUntilRevealed && rank == mapController.Game.AdversaryHierarchy.TopRank && !rank.Adversary.Revealed)
                    {
                        // The Reveal case of the cinematic state sets this actor active again
                        // later.
                        adversaryActor.gameObject.SetActive(false);
                    }
                }

                // Ranks don't need to be visible to populate their subordinates.
                foreach (var subordinate in rank.Subordinates)
                {
                    PopulateRank(subordinate);
                }
            }

            /// <summary>
            /// An empty list plays nothing and leaves the current state unchanged. Otherwise each
            /// delta gets a new cinematic state that is made current before it plays, and only the
            /// first one skips the map-to-cutscene fades, and only if its delta has a cutscene.
            /// </summary>
            private IEnumerator PlayDeltaCinematics(IReadOnlyList<IAdversaryHierarchyDelta> deltas)
            {
                if (deltas.Count > 0)
                {
                    var skipCutsceneTransition = deltas[0].Cutscene != null; // To alter screen depth at the exact time.
                    foreach (var nextDelta in deltas)
                    {
                        var cinematicState = new AdversaryHierarchyCinematicState(mapController, nextDelta, skipCutsceneTransition);
                        mapController.State = cinematicState;
                        yield return cinematicState.PlayCinematic();
                        skipCutsceneTransition = false;
                    }
                    while (mapController.cinematicsController.IsCinematicActive) // The last cinematic has to end the camera move. 
                    {
                        yield return null;
                    }
                    // This state becomes current again only after the last cinematic is no longer
                    // active.
                    mapController.State = this;
                }
            }
        }
    }
}
