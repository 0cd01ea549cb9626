/*
 * Drives the player's map behaviour inside the rebel base and its canteen as three map states run
 * by MapController: a canteen walk-around state, a modal dialogue state and the main rebel base
 * state. Entering a base area with a full load unloads the current map and loads the area's scene.
 * It then turns each task point's placement tags into a building type and spawns the rebel base
 * actor, and only after that subscribes to input, interactor and game events. Directional input
 * either walks the actor or, when keyboard-and-mouse free-look is attached, pans the camera focal
 * point. Task points that the actor reaches or the mouse hovers fill and show the building panel.
 * Dialogue text raised by the game moves to RebelBaseDialogueState, which hands control to the
 * return state it was given once the text runs out.
 */
using System.Collections;
using UnityEngine;
using Rewired;
using static Peltetix.SRRW.UI.ControllerSupport;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public partial class MapController : GameMonoBehaviour
    {
        public partial class RebelBaseCanteenState : MapState
        {
            /// <summary>
            /// Reverses the canteen's event wiring. The map input listener is switched off, and the
            /// standard actor controls and mouse hover handlers are released through their helpers.
            /// After that, the individual listener, building panel, actor interactor and game
            /// dialogue handlers are removed.
            /// </summary>
            void DisconnectFromEvents()
            {
                mapController.GameController.ToggleMapInputListener(false);
                DisconnectFromStandardMapActorControls();
                DisconnectFromMouseInteractorEvents();

                mapController.inputListener.OnConfirm -= OnConfirm;
                mapController.inputListener.OnBack -= OnBack;
                mapController.inputListener.OnCenterCamera -= OnCenterCamera;
                mapController.inputListener.OnShowMenu -= OnShowMenu;
                mapController.inputListener.OnInputSchemeChanged -= InputListener_OnInputSchemeChanged;

                // Without this removal the panel's enter button would keep calling this state's
                // ExecuteMapTask after the state has been replaced.
                mapController.mapBuildingPanel.EnterBuildingButton.OnSelected -= EnterBuildingButton_OnSelected;

                mapController.rebelBaseMapActor.Interactor.OnEnterMapTaskPoint -= OnEnterMapTaskPoint;
                mapController.rebelBaseMapActor.Interactor.OnExitMapTaskPoint -= OnExitMapTaskPoint;

                mapController.Game.OnDialogueTextTriggered -= OnDialogueTextTriggered;
            }

            /// <summary>
            /// Subscribes the free-look interactor's hover handlers once. The flag turns a second
            /// call into a no-op, so repeated scheme changes do not register the handlers twice.
            /// </summary>
            void ConnectToMouseInteractorEvents()
            {
                if (isConnectedToMouseInteractorEvents)
                {
                    return;
                }

                mapController.freeLookInteractor.OnEnterMapTaskPoint += OnMouseEnterMapTaskPoint;
                mapController.freeLookInteractor.OnExitMapTaskPoint += OnMouseExitMapTaskPoint;

                isConnectedToMouseInteractorEvents = true;
            }

            /// <summary>
            /// Mirror of ConnectToMouseInteractorEvents. It does nothing unless the handlers are
            /// currently attached.
            /// </summary>
            void DisconnectFromMouseInteractorEvents()
            {
                if (!isConnectedToMouseInteractorEvents)
                {
                    return;
                }

                mapController.freeLookInteractor.OnEnterMapTaskPoint -= OnMouseEnterMapTaskPoint;
                mapController.freeLookInteractor.OnExitMapTaskPoint -= OnMouseExitMapTaskPoint;

                isConnectedToMouseInteractorEvents = false;
            }

            /// <summary>
            /// Coroutine that builds the canteen, with each phase gated by a flag.
            /// doScreenTransition wraps the work in the squad-select transition in and out.
            /// doMapPopulation unloads the current map and loads the canteen scene, its task points
            /// and the actor. snapCameraToPlayer recentres the camera.
            /// </summary>
            IEnumerator DoEnterCanteen()
            {
                if (doScreenTransition)
                {
                    yield return mapController.GameController.ScreenTransitionController.TransitionFromMapToSquadSelectIn();
                }

                if (doMapPopulation)
                {
                    mapController.UnloadMap();

                    yield return mapController.LoadSceneMap("canteen_v1");
                    mapController.WorldController.ToggleMapBackground(true);

                    // Only dialogues whose context is Canteen are placed here; rebel base
                    // dialogues are placed by DoEnterRebelBaseMap.
                    foreach (BaseDialogueData dialogueData in mapController.Game.CurrentBaseDialogues)
                    {
                        if (dialogueData.MapContext == BaseDialogueData.MapContextType.Canteen)
                        {
                            AssignBaseDialogueTaskPoints(dialogueData);
                        }
                    }

                    // Every task point not already claimed by a dialogue gets a type from its
                    // tags. A point tagged "exit" becomes Exit and all others become None, so in
                    // the canteen only exits and dialogue points can act in ExecuteMapTask. This
                    // runs after the dialogue assignment, so dialogue points are skipped rather
                    // than overwritten.
                    foreach (var taskPoint in mapController.CurrentMapComposition.taskPoints)
                    {
                        if (taskPoint.BuildingType == RebelBuildingData.UIBuildingType.Dialogue)
                        {
                            continue;
                        }

                        if (taskPoint.placementTags.Contains("exit"))
                        {
                            taskPoint.BuildingType = RebelBuildingData.UIBuildingType.Exit;
                        }
                        else
                        {
                            taskPoint.BuildingType = RebelBuildingData.UIBuildingType.None;
                        }
                    }

                    // The actor is loaded, shown, placed at the canteen spawn area and configured.
                    // Unlike the rebel base entry, it is made visible at once because no intro
                    // cinematic plays here.
                    yield return LoadRebelBaseMapActor();

                    mapController.rebelBaseMapActor.ToggleVisible(true);
                    mapController.rebelBaseMapActor.Position = mapController.currentMapComposition.GetAreaSpawnPosition(mapController.rebelBaseCanteenSpawnAreaID);
                    mapController.rebelBaseMapActor.Configure(mapController.rebelBaseUnitAsset, null,
                        true,
                        null
                    );
                }

                mapController.mapBuildingPanel.SetInputListener(mapController.InputListener, GameAction.UIConfirm); //This needs to be called after doMapPopulation

                // When doScreenTransition is set, this camera jump happens while the screen is
                // still covered, because the transition out comes afterwards.
                if (snapCameraToPlayer)
                {
                    mapController.LookAtPlayerImmediately();
                    ResetMouseMapActorTarget();
                }

                if (doScreenTransition)
                {
                    yield return mapController.GameController.ScreenTransitionController.TransitionFromMapToSquadSelectOut();
                }

                // The tutorial is triggered and events are connected only after the screen is
                // uncovered. The one-frame yield then separates connecting from the autoplay check
                // below.
                mapController.Game.TriggerTutorial(mapController.Game.Rules.tutorialCanteen);
                ConnectToEvents();
                yield return null;

                // The autoplay dialogue runs only when one is set and the game reports it can be
                // triggered.
                if (mapController.Game.AutoplayCanteenBaseDialogue != null && mapController.Game.CanTriggerBaseDialogue(mapController.Game.AutoplayCanteenBaseDialogue))
                {
                    mapController.Game.TriggerAutoplayCanteenDialogue();
                }
            }

            #region MapState Overrides

            /// <summary>
            /// Routes stick or key input either to the camera or to the actor. When the controls
            /// are detached or squad movement is disabled, the direction is forced to zero but
            /// still passed on, so the actor is told to stop instead of keeping its last movement.
            /// Example: input (3, 4) is clamped to length 1 as (0.6, 0.8, 0); with a
            /// freeLookInputMod of 2 the focal point moves by (1.2, 1.6, 0) before being clamped to
            /// the map bounds.
            /// </summary>
            protected override void InputListener_OnDirectionalInput(Vector2 direction)
            {
                if (!isConnectedToStandardMapActorControls
                    || !enableSquadMovement)
                {
                    direction = Vector2.zero;
                }

                // The camera pans only with keyboard and mouse while free-look is attached. During
                // DoMouseBasedLookAtPlayer free-look is detached, so the same keys walk the actor
                // instead.
                if (mapController.inputListener.CurrentInputScheme == GameInputScheme.KeyboardMouse
                    && isConnectedToFreeLookMouseControl)
                {
                    Vector3 focalPoint = mapController.GetCameraFocalPoint();

                    if (direction != Vector2.zero)
                    {
                        Vector3 addToFocalPoint = Vector3.ClampMagnitude(direction, 1.0f);
                        addToFocalPoint *= mapController.freeLookInputMod;

                        focalPoint += addToFocalPoint;
                        focalPoint = ClampPositionToMapBounds(focalPoint);

                        forceCameraToFollowPlayer = false; //Makes sure camera no longer sticks to the player
                    }

                    // The focal point is written even when the direction is zero, which re-applies
                    // the current value.
                    mapController.SetCameraFocalPoint(focalPoint);
                }
                else
                {
                    // Clamping keeps diagonal input from exceeding length 1, so (1, 1) is sent as
                    // about (0.707, 0.707, 0).
                    mapController.rebelBaseMapActor.UpdateMovement(Vector3.ClampMagnitude(direction, 1.0f));
                }
            }

            /// <summary>
            /// Confirm has an effect only while the building panel is shown; with the panel hidden
            /// it is ignored.
            /// </summary>
            void OnConfirm()
            {
                if (mapController.mapBuildingPanel.IsVisible)
                {
                    mapController.mapBuildingPanel.EnterBuildingButton.Select();
                }
            }

            /// <summary>
            /// Back has a use here only for keyboard and mouse, where it recentres the camera like
            /// OnCenterCamera. Other schemes ignore it.
            /// </summary>
            void OnBack()
            {
                if (mapController.inputListener.CurrentInputScheme == GameInputScheme.KeyboardMouse)
                {
                    OnCenterCamera();
                }
            }

            void OnCenterCamera()
            {
                mapController.StartCoroutine(DoMouseBasedLookAtPlayer());
            }

            /// <summary>
            /// The menu is refused while the controller is busy. The return state is a new canteen
            /// state rather than this instance, and SkipClockMovingState is set before the switch.
            /// </summary>
            void OnShowMenu()
            {
                if (!mapController.IsBusy)
                {
                    mapController.SkipClockMovingState = true;
                    mapController.State = new GameMenuOpenedMapState(mapController, new RebelBaseCanteenState(mapController), GameMenuController.PauseContext.Canteen, mapController.rebelBaseMapActor, false);
                }
            }

            /// <summary>
            /// Acts on selection only, not on deselection. The task comes from whichever task point
            /// the panel was last configured with. The button is then deselected, so the next
            /// confirm can select it again.
            /// </summary>
            void EnterBuildingButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    ExecuteMapTask(mapController.mapBuildingPanel.MapTaskPoint);

                    if (button != null)
                    {
                        button.Select(false); //Deselect when we act on it
                    }
                }
            }

            /// <summary>
            /// Raised by the actor's own interactor. With a gamepad, the panel is filled and shown
            /// here. With keyboard and mouse, the hover handlers show the panel, and this handler
            /// only runs the task when the actor walks into the point the player last clicked. The
            /// unlock check passes the building type's lower-case name; for example, Exit becomes
            /// "exit".
            /// </summary>
            void OnEnterMapTaskPoint(MapTaskPointCollider taskPointCollider)
            {
                if (mapController.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
                { //Mouse deals with this different.
                    mapController.mapBuildingPanel.Configure(taskPointCollider.taskPoint, taskPointCollider.ColliderPosition);
                    mapController.mapBuildingPanel.UpdateView();
                    mapController.mapBuildingPanel.Show();
                }

                if (mapController.inputListener.CurrentInputScheme == GameInputScheme.KeyboardMouse
                    && lastClickedInteractable == taskPointCollider)
                {
                    if (mapController.Game.IsRebelBuildingUnlocked(taskPointCollider.taskPoint.BuildingType.ToString().ToLower()))
                    {
                        ExecuteMapTask(taskPointCollider.taskPoint);
                    }
                }
            }

            /// <summary>
            /// Only Exit and Dialogue points do anything in the canteen; other types fall through
            /// the switch. Exit builds a rebel base state with its screen transition on, so the
            /// rebel base scene is reloaded through DoEnterRebelBaseMap.
            /// </summary>
            void ExecuteMapTask(MapTaskPoint mapTaskPoint)
            {
                RebelBuildingData.UIBuildingType buildingType = mapTaskPoint.BuildingType;
                switch (buildingType)
                {
                    case RebelBuildingData.UIBuildingType.Exit:
                        mapController.State = new RebelBaseMapState(mapController, true);
                        break;

                    case RebelBuildingData.UIBuildingType.Dialogue:
                        // A non-null result becomes the point's next dialogue, so one point can
                        // chain several conversations. A null result marks the point
                        // DialogueComplete; ExecuteMapTask has no case for that type, so later
                        // visits do nothing.
                        BaseDialogueData dialogueData = mapController.Game.TriggerBaseDialogue(mapTaskPoint.Dialogue);

                        if (dialogueData != null)
                        {
                            mapTaskPoint.Dialogue = dialogueData;
                        }
                        else
                        { //Trigger completed nav icon
                            mapTaskPoint.BuildingType = RebelBuildingData.UIBuildingType.DialogueComplete;
                        }

                        break;
                }
            }

            /// <summary>
            /// Hides the panel on leaving, whatever the input scheme.
            /// </summary>
            void OnExitMapTaskPoint(MapTaskPointCollider taskPointCollider)
            {
                mapController.mapBuildingPanel.Hide(0.2f);
            }

            /// <summary>
            /// Mouse hover counterpart of the gamepad branch in OnEnterMapTaskPoint. It fills and
            /// shows the panel for the hovered point without running its task.
            /// </summary>
            void OnMouseEnterMapTaskPoint(MapTaskPointCollider taskPointCollider)
            {
                mapController.mapBuildingPanel.Configure(taskPointCollider.taskPoint, taskPointCollider.ColliderPosition);
                mapController.mapBuildingPanel.UpdateView();
                mapController.mapBuildingPanel.Show();
            }

            void OnMouseExitMapTaskPoint(MapTaskPointCollider taskPointCollider)
            {
                mapController.mapBuildingPanel.Hide(0.2f);
            }

            /// <summary>
            /// Any dialogue text raised while this handler is attached replaces this state with a
            /// dialogue state whose return target is a new canteen state.
            /// </summary>
            void OnDialogueTextTriggered(DialogueText dialogueText)
            {
                mapController.State = new RebelBaseDialogueState(mapController, dialogueText, new RebelBaseCanteenState(mapController));
            }

            /// <summary>
            /// Switching to keyboard and mouse attaches free-look and the hover handlers and
            /// activates the free-look interactor object. Any other scheme detaches both and
            /// deactivates it. The helpers are guarded, so repeated events for the same scheme do
            /// not register handlers twice.
            /// </summary>
            void InputListener_OnInputSchemeChanged(GameInputScheme inputScheme)
            {
                if (inputScheme == GameInputScheme.KeyboardMouse)
                {
                    ConnectToFreeLookMouseControls();
                    ConnectToMouseInteractorEvents();

                    mapController.freeLookInteractor.gameObject.SetActive(true);
                }
                else
                {
                    DisconnectFromFreeLookMouseControls();
                    DisconnectFromMouseInteractorEvents();

                    mapController.freeLookInteractor.gameObject.SetActive(false);
                }
            }

            /// <summary>
            /// Targets the actor and detaches free-look, so directional input cannot pan the camera
            /// away while it travels. The loop waits one frame at a time until IsCameraOnPlayer
            /// holds. Free-look is reattached only if the scheme is still keyboard and mouse, so
            /// switching to a gamepad during the wait leaves it detached.
            /// </summary>
            IEnumerator DoMouseBasedLookAtPlayer()
            {
                mapController.SetCameraFocalPoint(mapController.rebelBaseMapActor.Position);
                DisconnectFromFreeLookMouseControls();

                while (!mapController.IsCameraOnPlayer)
                {
                    yield return null;
                }

                if (mapController.inputListener.CurrentInputScheme == GameInputScheme.KeyboardMouse)
                {
                    ConnectToFreeLookMouseControls();
                }
            }

            #endregion
        }

        /// <summary>
        /// Modal state that shows base dialogue text in a popup. Confirm input from the listener
        /// selects the popup's confirm button, and the popup's confirm event processes the text.
        /// The state then either shows the next text or switches to the return state given in the
        /// constructor.
        /// </summary>
        public class RebelBaseDialogueState : MapState
        {
            /// <summary>
            /// Text currently on the popup; it is replaced as OnDialoguePopupConfirm advances the
            /// conversation.
            /// </summary>
            DialogueText dialogueText;
            /// <summary>
            /// State restored once the game has no further dialogue text.
            /// </summary>
            MapState returnState;

            public RebelBaseDialogueState(MapController mapController, DialogueText dialogueText, MapState returnState) : base(mapController)
            {
                this.dialogueText = dialogueText;
                this.returnState = returnState;
            }

            /// <summary>
            /// The input listener is switched on and both confirm handlers are subscribed before
            /// the popup is configured and shown. OnExit undoes each of these steps.
            /// </summary>
            public override void OnEnter()
            {
                mapController.GameController.ToggleMapInputListener(true);
                mapController.InputListener.OnConfirm += OnInputConfirm;
                mapController.baseDialoguePopup.OnConfirm += OnDialoguePopupConfirm;
                mapController.baseDialoguePopup.Configure(dialogueText);
                mapController.baseDialoguePopup.SetVisible(true);
            }

            public override void OnExit()
            {
                mapController.GameController.ToggleMapInputListener(false); 
                mapController.InputListener.OnConfirm -= OnInputConfirm; 
                mapController.baseDialoguePopup.OnConfirm -= OnDialoguePopupConfirm;
                mapController.baseDialoguePopup.SetVisible(false);
            }

            /// <summary>
            /// Keeps the camera on the rebel base actor at every fixed step while the popup is
            /// open.
            /// </summary>
            public override void FixedUpdate(float deltaTime)
            {
                mapController.SetCameraFocalPoint(mapController.rebelBaseMapActor.Position);
            }

            void OnInputConfirm()
            {
                mapController.baseDialoguePopup.SelectConfirm();
            }

            /// <summary>
            /// After ProcessCurrentDialogueText, a non-null CurrentDialogueText means the
            /// conversation continues and the popup is refilled in place. Null ends the
            /// conversation by handing State back to returnState.
            /// </summary>
            void OnDialoguePopupConfirm()
            {
                mapController.Game.ProcessCurrentDialogueText();

                if (mapController.Game.CurrentDialogueText != null)
                {
                    dialogueText = mapController.Game.CurrentDialogueText;
                    mapController.baseDialoguePopup.Configure(dialogueText);
                }
                else
                {
                    mapController.State = returnState;
                }
            }
        }

        public partial class RebelBaseMapState : MapState
        {
            /// <summary>
            /// When set, OnEnter loads the rebel base scene through DoEnterRebelBaseMap instead of
            /// only reattaching UI and events.
            /// </summary>
            bool doScreenTransition;
            /// <summary>
            /// Read only inside DoEnterRebelBaseMap, so it has no effect unless doScreenTransition
            /// is also set.
            /// </summary>
            bool doIntroTimeline;

            /// <summary>
            /// Guard for ConnectToEvents and DisconnectFromEvents, so each performs its
            /// subscriptions at most once per connection.
            /// </summary>
            bool isConnectedToEvents;
            /// <summary>
            /// Same guard for the free-look interactor's hover handlers.
            /// </summary>
            bool isConnectedToMouseInteractorEvents;

            /// <summary>
            /// Both flags default to false, so new RebelBaseMapState(mapController), as built in
            /// OnShowMenu, takes the quick OnEnter path without reloading the scene.
            /// </summary>
            public RebelBaseMapState(MapController mapController, bool doScreenTransition = false, bool doIntroTimeline = false) : base(mapController)
            {
                this.doScreenTransition = doScreenTransition;
                this.doIntroTimeline = doIntroTimeline;
            }

            #region MapState Overrides

            /// <summary>
            /// Without a transition, no scene is loaded and the current scene and actor are used as
            /// they are. Music, camera, tutorial, panels and notifications are set up immediately,
            /// then events are connected and the first-win tutorial check runs.
            /// </summary>
            public override void OnEnter()
            {
                if (doScreenTransition)
                {
                    mapController.StartCoroutine(DoEnterRebelBaseMap());
                }
                else
                {
                    mapController.MusicController.TransitionToRebelBaseMusic();

                    mapController.SetCameraFocalPoint(mapController.rebelBaseMapActor.Position);

                    mapController.Game.TriggerTutorial(mapController.Game.Rules.tutorialRebelBase);
                    mapController.rebelInfluencePanel.SetVisible(true);
                    mapController.playerResourcePanel.SetVisible(true);
                    mapController.playerResourcePanel.OnlyShowResourcesOfUIType(ResourceType.UIType.Core);

                    UpdateBuildingNotificationVisibility();

                    ConnectToEvents();
                    CheckFirstWinRebelBaseTutorial();
                }
            }

            /// <summary>
            /// Events are always released first. The UI cleanup is skipped once the controller is
            /// destroyed, so panels and the actor are not touched during teardown. The actor is
            /// given zero movement so it does not keep walking under the next state.
            /// </summary>
            public override void OnExit()
            {
                DisconnectFromEvents();

                if (!mapController.destroyed)
                {
                    mapController.mapBuildingPanel.Hide(0.2f);
                    mapController.rebelInfluencePanel.SetVisible(false);
                    mapController.playerResourcePanel.SetVisible(false);
                    mapController.rebelBaseMapActor.UpdateMovement(Vector3.zero);
                }
            }

            /// <summary>
            /// The camera follows the current map actor unless the player is free-looking with the
            /// mouse. Example: with keyboard and mouse, free-look attached and
            /// forceCameraToFollowPlayer false, none of the three conditions holds, so the camera
            /// stays where panning left it. Switching to a gamepad makes the third condition true
            /// and the camera snaps back to the actor.
            /// </summary>
            public override void FixedUpdate(float deltaTime)
            {
                if (!isConnectedToFreeLookMouseControl
                    || forceCameraToFollowPlayer
                    || mapController.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
                {
                    mapController.SetCameraFocalPoint(mapController.CurrentMapActor.Position);
                }
            }

            /// <summary>
            /// No task is run directly here. The actor's interactor is switched off and straight
            /// back on, in that order, which leaves interaction enabled.
            /// </summary>
            protected override void PerformTaskAtPlayerCurrentPosition()
            {
                mapController.rebelBaseMapActor.Interactor.ToggleInteraction(false);
                mapController.rebelBaseMapActor.Interactor.ToggleInteraction(true);
            }

            #endregion

            /// <summary>
            /// Wires all rebel base handlers, at most once per connection. After subscribing, it
            /// replays state that events may have reported earlier: pending dialogue text goes to
            /// OnDialogueTextTriggered, and a task point the actor already stands in goes to
            /// OnEnterMapTaskPoint. That way the panel appears without the actor stepping out and
            /// back in. The current input scheme is applied last, so mouse controls match the
            /// active device.
            /// </summary>
            void ConnectToEvents()
            {
                if (isConnectedToEvents)
                {
                    return;
                }

                mapController.GameController.ToggleMapInputListener(true);
                ConnectToStandardMapActorControls();
                mapController.InputListener.OnBack += OnBack;
                mapController.inputListener.OnCenterCamera += OnCenterCamera;
                mapController.InputListener.OnConfirm += OnConfirm;
                mapController.InputListener.OnShowMenu += OnShowMenu;
                mapController.inputListener.OnInputSchemeChanged += InputListener_OnInputSchemeChanged;

                mapController.mapBuildingPanel.EnterBuildingButton.OnSelected += EnterBuildingButton_OnSelected;

                mapController.rebelBaseMapActor.Interactor.OnEnterMapTaskPoint += OnEnterMapTaskPoint;
                mapController.rebelBaseMapActor.Interactor.OnExitMapTaskPoint += OnExitMapTaskPoint;

                mapController.Game.OnDialogueTextTriggered += OnDialogueTextTriggered;
                mapController.Game.OnPlayerResourcesChanged += OnPlayerResourcesChanged;

                if (mapController.Game.CurrentDialogueText != null)
                {
                    OnDialogueTextTriggered(mapController.Game.CurrentDialogueText);
                }

                if (mapController.rebelBaseMapActor.Interactor.CurrentInteractable is MapTaskPointCollider)
                {
                    OnEnterMapTaskPoint(mapController.rebelBaseMapActor.Interactor.CurrentInteractable as MapTaskPointCollider);
                }

                InputListener_OnInputSchemeChanged(mapController.inputListener.CurrentInputScheme);

                isConnectedToEvents = true;
            }

            /// <summary>
            /// Mirrors ConnectToEvents and also releases the hover handlers that a scheme change
            /// attached. The flag makes a call without a prior connect a no-op, as when OnExit
            /// follows CloseRebelBase.
            /// </summary>
            void DisconnectFromEvents()
            {
                if (!isConnectedToEvents)
                {
                    return;
                }

                mapController.GameController.ToggleMapInputListener(false);
                DisconnectFromStandardMapActorControls();
                DisconnectFromMouseInteractorEvents();

                mapController.InputListener.OnBack -= OnBack;
                mapController.inputListener.OnCenterCamera -= OnCenterCamera;
                mapController.InputListener.OnConfirm -= OnConfirm;
                mapController.InputListener.OnShowMenu -= OnShowMenu;
                mapController.inputListener.OnInputSchemeChanged -= InputListener_OnInputSchemeChanged;

                mapController.mapBuildingPanel.EnterBuildingButton.OnSelected -= EnterBuildingButton_OnSelected;

                mapController.rebelBaseMapActor.Interactor.OnEnterMapTaskPoint -= OnEnterMapTaskPoint;
                mapController.rebelBaseMapActor.Interactor.OnExitMapTaskPoint -= OnExitMapTaskPoint;

                mapController.Game.OnDialogueTextTriggered -= OnDialogueTextTriggered;
                mapController.Game.OnPlayerResourcesChanged -= OnPlayerResourcesChanged;

                isConnectedToEvents = false;
            }

            /// <summary>
            /// Attaches the free-look interactor's hover handlers once; later calls return early
            /// until DisconnectFromMouseInteractorEvents clears the flag.
            /// </summary>
            void ConnectToMouseInteractorEvents()
            {
                if (isConnectedToMouseInteractorEvents)
                {
                    return;
                }

                mapController.freeLookInteractor.OnEnterMapTaskPoint += OnMouseEnterMapTaskPoint;
                mapController.freeLookInteractor.OnExitMapTaskPoint += OnMouseExitMapTaskPoint;

                isConnectedToMouseInteractorEvents = true;
            }

            /// <summary>
            /// Releases the hover handlers only if they are attached, then clears the flag so they
            /// can be attached again.
            /// </summary>
            void DisconnectFromMouseInteractorEvents()
            {
                if (!isConnectedToMouseInteractorEvents)
                {
                    return;
                }

                mapController.freeLookInteractor.OnEnterMapTaskPoint -= OnMouseEnterMapTaskPoint;
                mapController.freeLookInteractor.OnExitMapTaskPoint -= OnMouseExitMapTaskPoint;

                isConnectedToMouseInteractorEvents = false;
            }

            /// <summary>
            /// Coroutine for entering the rebel base with a full load. A pending hierarchy cascade
            /// takes priority: the cascade is shown, the coroutine waits until the map state is
            /// idle, and then it ends without loading the base on this pass.
            /// </summary>
            IEnumerator DoEnterRebelBaseMap()
            {
                if (mapController.Game.AdversaryHierarchy.PendingCascade != Engine.Adversary.CascadeType.None)
                { //If there is a hierarchy cascade, do it first before entering the rebel base
                    yield return mapController.ShowHierarchyCascade(true, false);

                    while (!mapController.State.IsIdle)
                    {
                        yield return null;
                    }

                    yield break;
                }

                yield return mapController.GameController.ScreenTransitionController.TransitionFromMapToSquadSelectIn();

                // The old map is unloaded and the scene loaded while the transition in covers the
                // screen.
                mapController.UnloadMap();

                yield return mapController.LoadSceneMap("rebel_base_v1");
                mapController.WorldController.ToggleMapBackground(true);

                // Only RebelBase context dialogues are placed. AssignBaseDialogueTaskPoints runs
                // before the tag mapping, so the loop below can skip the points it claims.
                foreach (BaseDialogueData dialogueData in mapController.Game.CurrentBaseDialogues)
                {
                    if (dialogueData.MapContext == BaseDialogueData.MapContextType.RebelBase)
                    {
                        AssignBaseDialogueTaskPoints(dialogueData);
                    }
                }

                foreach (var taskPoint in mapController.CurrentMapComposition.taskPoints)
                {
                    if (taskPoint.BuildingType == RebelBuildingData.UIBuildingType.Dialogue)
                    { //Already handled in AssignBaseDialogueTaskPoints
                        continue;
                    }

                    // Tags are tested in a fixed order and the first match wins, so a point tagged
                    // both "lab" and "exit" becomes Lab. A point with none of these tags becomes
                    // None.
                    if (taskPoint.placementTags.Contains("launch"))
                    {
                        taskPoint.BuildingType = RebelBuildingData.UIBuildingType.Launch;
                    }
                    else if (taskPoint.placementTags.Contains("exchange"))
                    {
                        taskPoint.BuildingType = RebelBuildingData.UIBuildingType.Exchange;
                    }
                    else if (taskPoint.placementTags.Contains("armory"))
                    {
                        taskPoint.BuildingType = RebelBuildingData.UIBuildingType.Armory;
                    }
                    else if (taskPoint.placementTags.Contains("lab"))
                    {
                        taskPoint.BuildingType = RebelBuildingData.UIBuildingType.Lab;
                    }
                    else if (taskPoint.placementTags.Contains("cave"))
                    {
                        taskPoint.BuildingType = RebelBuildingData.UIBuildingType.Cave;
                    }
                    else if (taskPoint.placementTags.Contains("forge"))
                    {
                        taskPoint.BuildingType = RebelBuildingData.UIBuildingType.Forge;
                    }
                    else if (taskPoint.placementTags.Contains("barracks"))
                    {
                        taskPoint.BuildingType = RebelBuildingData.UIBuildingType.Barracks;
                    }
                    else if (taskPoint.placementTags.Contains("canteen"))
                    {
                        taskPoint.BuildingType = RebelBuildingData.UIBuildingType.Canteen;
                    }
                    else if (taskPoint.placementTags.Contains("exit"))
                    {
                        taskPoint.BuildingType = RebelBuildingData.UIBuildingType.Exit;
                    }
                    else if (taskPoint.placementTags.Contains("hierarchy"))
                    {
                        taskPoint.BuildingType = RebelBuildingData.UIBuildingType.Hierarchy;
                    }
                    else
                    {
                        taskPoint.BuildingType = RebelBuildingData.UIBuildingType.None;
                    }
                }

                // The actor stays hidden while it is placed at the base spawn area and during any
                // intro cinematic. It is shown only afterwards.
                yield return LoadRebelBaseMapActor();

                mapController.rebelBaseMapActor.ToggleVisible(false);
                mapController.rebelBaseMapActor.Position = mapController.currentMapComposition.GetAreaSpawnPosition(mapController.rebelBaseSpawnAreaID);
                mapController.rebelBaseMapActor.Configure(mapController.rebelBaseUnitAsset, null);

                // Camera, mouse target and music are set before the transition out, so the first
                // visible frame already shows the actor's spot.
                mapController.LookAtPlayerImmediately();
                ResetMouseMapActorTarget();
                mapController.MusicController.TransitionToRebelBaseMusic();

                yield return mapController.GameController.ScreenTransitionController.TransitionFromMapToSquadSelectOut();

                if (doIntroTimeline)
                {
                    mapController.cinematicsController.PlayRebelBaseCinematic(mapController.rebelBaseIntroTimeline);

                    while (mapController.cinematicsController.IsPlaying)
                    {
                        yield return null;
                    }
                }

                mapController.rebelBaseMapActor.ToggleVisible(true);
                mapController.mapBuildingPanel.SetInputListener(mapController.InputListener, GameAction.UIConfirm);

                // The influence panel is filled from LastAcquiredMetaPoints before
                // UpdateLastAcquiredMetaPoints is called. It therefore shows the stored value and
                // the target that applied on arrival.
                MetaProgressionUnlockData target = mapController.Game.GetMetaProgressionTarget(mapController.Game.LastAcquiredMetaPoints);
                mapController.rebelInfluencePanel.SetVisible(true);
                mapController.rebelInfluencePanel.SetMetaProgressionUnlockData(target);
                mapController.rebelInfluencePanel.SetCurrentAcquiredPoints(mapController.Game.LastAcquiredMetaPoints);
                mapController.rebelInfluencePanel.UpdateView();

                mapController.playerResourcePanel.SetVisible(true);
                mapController.playerResourcePanel.OnlyShowResourcesOfUIType(ResourceType.UIType.Core);

                // When the update returns true, the bar is animated behind the blackout panel. The
                // sequence is a 1.0 wait, then the blackout animates in for its animate-in time
                // plus 0.3, then the tier-complete handler is attached for the length of
                // AnimateBarToTarget only. Finally there is a 0.5 wait and the blackout animates
                // out.
                if (mapController.Game.UpdateLastAcquiredMetaPoints())
                {
                    yield return Tools.GetPooledWaitForSeconds(1.0f);

                    mapController.rebelInfluenceBlackoutPanel.SetVisible(true);
                    yield return Tools.GetPooledWaitForSeconds(mapController.rebelInfluenceBlackoutPanel.DefaultAnimateInTime + 0.3f);

                    mapController.rebelInfluencePanel.OnTierComplete += RebelInfluencePanel_OnTierComplete;
                    yield return mapController.rebelInfluencePanel.AnimateBarToTarget();
                    mapController.rebelInfluencePanel.OnTierComplete -= RebelInfluencePanel_OnTierComplete;

                    yield return Tools.GetPooledWaitForSeconds(0.5f);
                    mapController.rebelInfluenceBlackoutPanel.SetVisible(false);
                    yield return Tools.GetPooledWaitForSeconds(mapController.rebelInfluenceBlackoutPanel.DefaultAnimateOutTime);
                }

                // Tutorial and events come after the influence animation. The coroutine then waits
                // for pending tutorials to clear, plus one frame, so neither the autoplay dialogue
                // nor the first-win check starts on top of them.
                mapController.Game.TriggerTutorial(mapController.Game.Rules.tutorialRebelBase);

                ConnectToEvents();

                while (mapController.Game.HasPendingTutorial())
                {
                    yield return null;
                }

                yield return null;

                // An autoplay dialogue, when one is set and allowed, takes the place of the
                // first-win tutorial check for this entry.
                if (mapController.Game.AutoplayRebelBaseBaseDialogue != null && mapController.Game.CanTriggerBaseDialogue(mapController.Game.AutoplayRebelBaseBaseDialogue))
                {
                    mapController.Game.TriggerAutoplayRebelBaseDialogue();
                }
                else
                {
                    CheckFirstWinRebelBaseTutorial();
                }
            }

            /// <summary>
            /// Hands off to the shared DoCloseMap coroutine.
            /// </summary>
            public override IEnumerator CloseMap()
            {
                yield return DoCloseMap();
            }

            /// <summary>
            /// Hands off to the shared DoOpenAdversaryHierarchy coroutine with the same flags.
            /// </summary>
            public override IEnumerator OpenAdversaryHierarchy(bool idleOnComplete, bool closeOnComplete)
            {
                yield return DoOpenAdversaryHierarchy(idleOnComplete, closeOnComplete);
            }

            /// <summary>
            /// Leaves the base for the campaign map. Events are dropped first, so no input reaches
            /// the base while loading.
            /// </summary>
            public override IEnumerator CloseRebelBase()
            {
                DisconnectFromEvents();

                mapController.GameController.BeginLoading();
                yield return Tools.GetPooledWaitForSeconds(0.5f);

                // This local hides the field of the same name. Here the transition is skipped only
                // when the game is loading, whatever the constructor was given.
                bool doScreenTransition = !mapController.Game.IsLoading;
                if (doScreenTransition)
                {
                    yield return mapController.GameController.ScreenTransitionController.TransitionFromSquadSelectToMapIn();
                }

                // The opened map state is chosen before the old scene is unloaded. The squad's
                // current map is loaded, falling back to the active mission's map when it is null.
                mapController.GoToAppropriateOpenedMapState(false);

                mapController.UnloadMap();
                yield return mapController.LoadMap(mapController.Game.PlayerSquad.CurrentMap ?? mapController.Game.ActiveMission.Map);

                // Once the map is in, the camera moves to the squad actor, and the base actor is
                // stopped, hidden and unloaded before the screen is uncovered.
                mapController.SetCameraFocalPoint(mapController.playerMapActor.Position);
                mapController.rebelBaseMapActor.UpdateMovement(Vector3.zero);

                mapController.rebelBaseMapActor.ToggleVisible(false);
                UnloadRebelBaseMapActor();

                if (doScreenTransition)
                {
                    yield return mapController.GameController.ScreenTransitionController.TransitionFromSquadSelectToMapOut();
                }
            }

            /// <summary>
            /// Same routing as the canteen handler: a zeroed direction when controls are detached
            /// or movement is disabled, camera panning for keyboard-and-mouse free-look, and actor
            /// movement otherwise. Example: (0.3, 0.4) is already under length 1, so ClampMagnitude
            /// passes it unchanged before scaling.
            /// </summary>
            protected override void InputListener_OnDirectionalInput(Vector2 direction)
            {
                if (!isConnectedToStandardMapActorControls
                    || !enableSquadMovement)
                {
                    direction = Vector2.zero;
                }

                if (mapController.inputListener.CurrentInputScheme == GameInputScheme.KeyboardMouse
                    && isConnectedToFreeLookMouseControl)
                {
                    Vector3 cameraFocus = mapController.GetCameraFocalPoint();

                    if (direction != Vector2.zero)
                    {
                        Vector3 focusOffset = Vector3.ClampMagnitude(direction, 1.0f) * mapController.freeLookInputMod;
                        cameraFocus = ClampPositionToMapBounds(cameraFocus + focusOffset);

                        forceCameraToFollowPlayer = false; //Makes sure camera no longer sticks to the player
                    }

                    mapController.SetCameraFocalPoint(cameraFocus);
                }
                else
                {
                    mapController.rebelBaseMapActor.UpdateMovement(Vector3.ClampMagnitude(direction, 1.0f));
                }
            }

            /// <summary>
            /// Back recentres the camera only under keyboard and mouse; other schemes ignore it
            /// here.
            /// </summary>
            void OnBack()
            {
                if (mapController.inputListener.CurrentInputScheme == GameInputScheme.KeyboardMouse)
                {
                    OnCenterCamera();
                }
            }

            /// <summary>
            /// The recentre coroutine is started on mapController.
            /// </summary>
            void OnCenterCamera()
            {
                mapController.StartCoroutine(DoMouseBasedLookAtPlayer());
            }

            /// <summary>
            /// Confirm has an effect only while the building panel is visible.
            /// </summary>
            void OnConfirm()
            {
                if (mapController.mapBuildingPanel.IsVisible)
                {
                    mapController.mapBuildingPanel.EnterBuildingButton.Select();
                }
            }

            /// <summary>
            /// Like the canteen version, but it returns to a new RebelBaseMapState whose default
            /// flags make the return skip the scene reload.
            /// </summary>
            void OnShowMenu()
            {
                if (!mapController.IsBusy)
                {
                    mapController.SkipClockMovingState = true;
                    mapController.State = new GameMenuOpenedMapState(mapController, new RebelBaseMapState(mapController), GameMenuController.PauseContext.RebelBase, mapController.rebelBaseMapActor);
                }
            }

            /// <summary>
            /// Unlike the canteen, the selected panel point is passed to EnterBuilding by its
            /// building type rather than through ExecuteMapTask. The button is then deselected, so
            /// the next confirm can select it again.
            /// </summary>
            void EnterBuildingButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    EnterBuilding(mapController.mapBuildingPanel.MapTaskPoint.BuildingType);

                    if (button != null)
                    {
                        button.Select(false); //Deselect when we act on it
                    }
                }
            }
        }
    }
}
