/*
 * Runs the user interface for game events as a state machine. The controller holds one EventState
 * at a time, and GoToState swaps it by calling DisconnectEvents and Exit on the old state, then
 * Enter on the new one. The idle state listens to the event director and routes each triggered
 * stage by type: passthrough, hierarchy, blockade and cutscene stages get their own states, and
 * other stages open a popup that moves through the opening, popup and closing states. The closing
 * and passthrough states call ShowRewards, which builds a queue of reward panel states. Each
 * reward state holds a reference to that same queue and, when it finishes, hands control to the
 * next state in it. When the queue is empty, a closing state either picks up the next active event
 * or returns to idle.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.EventSystems;
using static Peltetix.SRRW.UI.ControllerSupport;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Map;
using static Peltetix.SRRW.Engine.Combat;
using Peltetix.SRRW.Engine.Camaraderie;
using Peltetix.SRRW.Graphics;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Serialized popups and panels live on this MonoBehaviour. Every nested state reaches them
    /// through its controller field, and the current state is kept in the state field. Coroutines
    /// started by any state run on this component, so they keep running after their state has been
    /// replaced.
    /// </summary>
    public class EventController : GameMonoBehaviour
    {
        /// <summary>
        /// Idle state. While it is current, only this state listens to the director's
        /// OnEventTriggered, so a triggered stage is routed from here and nowhere else.
        /// </summary>
        private class NoActiveEventState : EventState
        {
            public NoActiveEventState(EventController controller) : base(controller)
            {
            }

            public override void Enter()
            {
                // The handler is subscribed first, and then any event that is already active is
                // handled at once. A stage that became active while another state was current
                // therefore still gets routed as soon as the controller returns to idle.
                controller.Game.EventDirector.OnEventTriggered += OnEventTriggered;
                if (controller.Game.EventDirector.HasActiveEvent)
                {
                    OnEventTriggered(controller.Game.EventDirector.ActiveEvent);
                }
            }

            public override void Exit()
            {
            }

            public override void DisconnectEvents()
            {
                base.DisconnectEvents();
                // Removes the director handler so a replaced idle state can no longer push new
                // states. Without this, an old idle instance would keep reacting to triggers.
                controller.Game.EventDirector.OnEventTriggered -= OnEventTriggered;
            }

            /// <summary>
            /// Chooses the next state from the stage type. A passthrough stage is taken whatever
            /// the current state is. Every other type is acted on only while the controller is
            /// still in an idle state, because an earlier handler in the same call may already have
            /// moved it on.
            /// </summary>
            private void OnEventTriggered(EventStage eventStage)
            {
                if (eventStage.Type == EventStage.EventType.Passthrough)
                {
                    controller.GoToState(new PassthroughEventState(controller, eventStage));
                }
                else if (eventStage.Type == EventStage.EventType.Hierarchy)
                {
                    if (controller.state is NoActiveEventState)
                    {
                        controller.GoToState(new HierarchyEventState(controller, eventStage));
                    }
                }
                else if (eventStage.Type == EventStage.EventType.Blockade)
                {
                    if (controller.state is NoActiveEventState)
                    {
                        // When blockade events are not allowed, the blockade is resolved without
                        // any UI by selecting the option at index 1. For example, a stage with
                        // three options gets its second option selected. With fewer than two
                        // options nothing is selected and no state change happens.
                        if (controller.AllowBlockadeEvents)
                        {
                            controller.GoToState(new BlockadeEventState(controller, eventStage));
                        }
                        else if (eventStage.EventOptions.Count >= 2)
                        {
                            eventStage.EventOptions[1].Select();
                        }
                    }
                }
                else if (eventStage.Type == EventStage.EventType.Cutscene)
                {
                    if (controller.state is NoActiveEventState)
                    {
                        controller.GoToState(new CutsceneEventState(controller, eventStage));
                    }
                }
                else if (eventStage.Type == EventStage.EventType.SquadLeaderCustomization)
                {
                    // Squad leader customization stages never show a popup. The first option is
                    // selected if there is one; otherwise the stage is dismissed.
                    if (controller.state is NoActiveEventState)
                    {
                        if (eventStage.EventOptions.Count > 0)
                        {
                            eventStage.EventOptions[0].Select();
                        }
                        else
                        {
                            eventStage.DismissEvent();
                        }
                    }
                }
                else if (controller.state is NoActiveEventState)
                {
                    // Every remaining type, such as Default, ContextSelection, HealingSelection,
                    // Resurrection, Chatter or Transition, goes through the popup opening state.
                    // ConfigureForEvent later picks the popup for it.
                    controller.GoToState(new PopupOpeningEventState(controller, eventStage));
                }
            }
        }

        /// <summary>
        /// Has no behaviour of its own. While it is current no handler listens for triggered
        /// events, and IsToggledOn reports false.
        /// </summary>
        private class EventsSuppressedState : EventState
        {
            public EventsSuppressedState(EventController controller) : base(controller)
            {
            }
        }

        /// <summary>
        /// Processes a stage that needs no popup, once the game and the map are ready. Afterwards
        /// it either starts the reward panels for the selected option or returns to idle.
        /// </summary>
        private class PassthroughEventState : EventState
        {
            private EventStage eventStage;

            public PassthroughEventState(EventController controller, EventStage eventStage) : base(controller)
            {
                this.eventStage = eventStage;
            }

            public override void Enter()
            {
                controller.StartCoroutine(DoEnter());
            }

            /// <summary>
            /// Waits through several gates in order before processing: one frame, pending
            /// tutorials, the game's Waiting flag, the map being open (post-combat and
            /// post-camaraderie stages only), the map no longer busy, and the adversary hierarchy
            /// being hidden. Each while loop checks its condition once per frame.
            /// </summary>
            private IEnumerator DoEnter()
            {
                // Always wait at least one frame, because some events are triggered without the canvas game object being ready itself
                yield return null;

                while (controller.Game.HasPendingTutorial())
                {
                    yield return null;
                }

                while (controller.Game.Waiting)
                {
                    yield return null;
                }

                // Only the post-combat and post-camaraderie priorities wait for the map to open.
                // Other passthrough stages can be processed while the map is closed.
                if (eventStage.Priority == EventStage.EventPriority.PostCombat || eventStage.Priority == EventStage.EventPriority.PostCamaraderieGame)
                {
                    while (!controller.MapController.IsOpen)
                    {
                        yield return null;
                    }
                }

                while (controller.MapController.IsBusy)
                {
                    yield return null;
                }

                while (controller.MapController.IsShowingAdversaryHierarchy)
                {
                    yield return null;
                }

                // Processing asks the director to resolve the stage. Afterwards the stage's
                // SelectedEventOption decides whether the heal sound plays and which rewards are
                // shown.
                controller.Game.EventDirector.ProcessPassthroughEvent(eventStage);

                // The map is checked for busy again after processing, so the heal sound and reward
                // panels come only once it is idle.
                while (controller.MapController.IsBusy)
                {
                    yield return null;
                }

                if (eventStage.SelectedEventOption != null)
                {
                    // The heal clip is started only when it is not already playing and the chosen
                    // option heals the group or a unit by a percentage above zero. For example, an
                    // option with healGroupPercentage 0 and healUnitPercentage 25 plays it once.
                    if (!controller.AudioController.IsAudioClipPlaying(controller.squadHealAudio))
                    {
                        if (eventStage.SelectedEventOption.EventOptionData.healGroupPercentage > 0 || eventStage.SelectedEventOption.EventOptionData.healUnitPercentage > 0)
                        {
                            controller.AudioController.Play(controller.squadHealAudio, 1.0f, false, AudioController.MixerGroup.UIDucking);
                        }
                    }
                }

                // ShowRewards has already switched to the first reward state when it returns true.
                // Going to idle here would replace that state, so the coroutine stops instead.
                if (eventStage.SelectedEventOption != null && ShowRewards(eventStage.SelectedEventOption))
                {
                    yield break;
                }

                controller.GoToState(new NoActiveEventState(controller));
            }
        }

        /// <summary>
        /// Shows the adversary hierarchy on the map, lets the director apply the hierarchy stage,
        /// plays its visual on the map, and waits for the hierarchy view to close before finishing
        /// the stage.
        /// </summary>
        private class HierarchyEventState : EventState
        {
            private EventStage eventStage;

            public HierarchyEventState(EventController controller, EventStage eventStage) : base(controller)
            {
                this.eventStage = eventStage;
            }

            public override void Enter()
            {
                controller.StartCoroutine(DoEnter());
            }

            private IEnumerator DoEnter()
            {
                while (controller.MapController.IsBusy)
                {
                    yield return null;
                }

                // The director is prepared before the map opens the hierarchy view. The loops that
                // follow wait until the view actually reports showing and the map is idle, so
                // ProcessHierarchyEvent never runs against a half-opened view.
                controller.Game.EventDirector.PrepareForHierarchyEvent();
                controller.MapController.ShowAdversaryHierarchy(true, false);

                while (!controller.MapController.IsShowingAdversaryHierarchy)
                {
                    yield return null;
                }

                while (controller.MapController.IsBusy)
                {
                    yield return null;
                }

                // The stage is processed before the map is asked to show its HierarchyEventData.
                controller.Game.EventDirector.ProcessHierarchyEvent(eventStage);
                controller.MapController.ShowHierarchyEvent(eventStage.HierarchyEventData);

                while (controller.MapController.IsBusy)
                {
                    yield return null;
                }

                // The stage is only finished after the hierarchy view has closed. Until then the
                // controller stays in this state and ignores other triggers.
                while (controller.MapController.IsShowingAdversaryHierarchy)
                {
                    yield return null;
                }

                eventStage.FinishHierarchyEvent();
                controller.GoToState(new NoActiveEventState(controller));
            }
        }

        /// <summary>
        /// Interactive popup state, entered after the open animation completes. It forwards input
        /// to CurrentEventPopup, shows map panels for highlighted options and plays event audio. It
        /// moves to the closing state when the stage reports a selection, a resurrection or a
        /// dismissal, or after the healing animation.
        /// </summary>
        private class EventPopupState : EventState
        {
            private EventStage eventStage;

            /// <summary>
            /// Map area behind the other door of the stage's map task. It stays null when the stage
            /// has no task or door or no other door is found, and then highlight-driven panel
            /// updates are skipped.
            /// </summary>
            private Map.MapArea targetMapArea;

            /// <summary>
            /// Guards against subscribing or unsubscribing the input handlers twice.
            /// DoAnimateStatBars disconnects input early and Exit disconnects again, so this flag
            /// turns the second call into a no-op.
            /// </summary>
            private bool isConnectedToInputEvents = false;

            public EventPopupState(EventController controller, EventStage eventStage) : base(controller)
            {
                this.eventStage = eventStage;
            }

            public override void Enter()
            {
                ConnectToInputEvents();
                controller.CurrentEventPopup.OnEventOptionHighlighted += CurrentEventPopup_OnEventOptionHighlighted;
                eventStage.OnEventOptionSelected += OnEventOptionSelected;
                eventStage.OnHealingEventOptionSelected += OnHealingEventOptionSelected;
                eventStage.OnResurrectionEventOptionSelected += OnResurrectionEventOptionSelected;
                eventStage.OnEventDismissed += OnEventDismissed;
                // Applies the current input scheme straight away, so a gamepad user starts with
                // the default button highlighted without first having to change scheme.
                OnInputSchemeChanged(controller.inputListener.CurrentInputScheme);
                HandleLookAtTarget(true);

                // The null-conditional chain yields null for a stage without a map task or door.
                // The map composition is null-checked too, so otherDoor can be null from any of
                // these.
                MapDoor mapDoor = eventStage?.MapTask?.MapDoor;
                MapDoor otherDoor = controller.MapController.CurrentMapComposition?.GetOtherDoor(mapDoor);
                if (otherDoor != null)
                {
                    targetMapArea = otherDoor.MapArea;
                }
                controller.MapController.TaskBlockingPanelController.ShowBlockingPanelsForArea(targetMapArea);

                PlayAudio(eventStage);
            }

            /// <summary>
            /// Exit removes the input handlers, while DisconnectEvents removes the popup and stage
            /// handlers. GoToState calls both on every transition, DisconnectEvents first.
            /// </summary>
            public override void Exit()
            {
                DisconnectFromInputEvents();
                controller.MapController.OperationEventPanelController.HideAllPanels();
                controller.MapController.TaskBlockingPanelController.HideAllPanels();
                HandleLookAtTarget(false);
                controller.MapController.SquadHUDController.ShowSquadHUD(controller.Game.PlayerSquad);
                // Audio is stopped and released in a coroutine on the controller, so it finishes
                // after this state has been replaced.
                StopAndUnloadAudio();
            }

            public override void DisconnectEvents()
            {
                controller.CurrentEventPopup.OnEventOptionHighlighted -= CurrentEventPopup_OnEventOptionHighlighted;
                eventStage.OnEventOptionSelected -= OnEventOptionSelected;
                eventStage.OnHealingEventOptionSelected -= OnHealingEventOptionSelected;
                eventStage.OnResurrectionEventOptionSelected -= OnResurrectionEventOptionSelected;
                eventStage.OnEventDismissed -= OnEventDismissed;
            }

            private void ConnectToInputEvents()
            {
                if (isConnectedToInputEvents)
                {
                    return;
                }

                controller.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                controller.inputListener.OnDirectionalInput += HandleOnDirectionalInput;
                controller.inputListener.OnConfirm += HandleOnConfirm;
                controller.inputListener.OnBack += HandleOnBack;
                isConnectedToInputEvents = true;
            }

            private void DisconnectFromInputEvents()
            {
                if (!isConnectedToInputEvents)
                {
                    return;
                }

                controller.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
                controller.inputListener.OnDirectionalInput -= HandleOnDirectionalInput;
                controller.inputListener.OnConfirm -= HandleOnConfirm;
                controller.inputListener.OnBack -= HandleOnBack;
                isConnectedToInputEvents = false;
            }

            /// <summary>
            /// The popup is told about the scheme first. Any scheme other than keyboard and mouse
            /// then gets the default button highlighted so directional input has a starting point;
            /// keyboard and mouse get no highlight.
            /// </summary>
            private void OnInputSchemeChanged(GameInputScheme scheme)
            {
                controller.CurrentEventPopup.OnInputSchemeChanged(scheme);

                if (scheme != GameInputScheme.KeyboardMouse)
                {
                    controller.CurrentEventPopup.HighlightDefaultButton();
                }
                else
                {
                    controller.CurrentEventPopup.UnhighlightAllButtons();
                }
            }

            private void HandleOnDirectionalInput(Vector2 input)
            {
                controller.CurrentEventPopup.NavigateButtons(input);
            }

            private void HandleOnConfirm()
            {
                controller.CurrentEventPopup.OnConfirm();
            }

            private void HandleOnBack()
            {
                controller.CurrentEventPopup.OnBack();
            }

            /// <summary>
            /// Only a DefaultEventPopup has the multi-option camera. Other popup types are left
            /// alone both on Enter and on Exit.
            /// </summary>
            private void HandleLookAtTarget(bool toggle)
            {
                if (controller.CurrentEventPopup is DefaultEventPopup)
                {
                    (controller.CurrentEventPopup as DefaultEventPopup).ToggleMultiOptionCamera(toggle);
                }
            }

            /// <summary>
            /// The chosen option is passed on, so the closing state can show that option's rewards.
            /// </summary>
            private void OnEventOptionSelected(EventStage eventStage, EventOption eventOption)
            {
                controller.GoToState(new PopupClosingEventState(controller, eventOption));
            }

            /// <summary>
            /// A healing choice does not close at once. The stat bar animation runs first, and its
            /// coroutine ends by moving to the closing state.
            /// </summary>
            private void OnHealingEventOptionSelected(EventStage eventStage, EventStage.HealingOption healingOption, Unit unit)
            {
                StartCoroutine(DoAnimateStatBars(eventStage.EventStageData.HealingContext, healingOption, unit));
            }

            /// <summary>
            /// A resurrection or a dismissal closes with no option, so ShowRewards shows nothing
            /// and the closing state goes on to the next event or to idle.
            /// </summary>
            private void OnResurrectionEventOptionSelected(EventStage eventStage, Unit unit)
            {
                controller.GoToState(new PopupClosingEventState(controller, null));
            }

            private void OnEventDismissed(EventStage eventStage)
            {
                controller.GoToState(new PopupClosingEventState(controller, null));
            }

            /// <summary>
            /// Runs only when a target area was found and the highlighted button is a
            /// DefaultEventPopupOption. The blocking panels are rebuilt in order: show the
            /// operation panels for the option, hide all blocking panels, reshow them for the area,
            /// then hide the blocking panels of the tasks that the operation panel controller
            /// reports as showing.
            /// </summary>
            private void CurrentEventPopup_OnEventOptionHighlighted(NavigableButton button)
            {
                if (targetMapArea != null && button != null && button is DefaultEventPopupOption)
                {
                    DefaultEventPopupOption popupButton = button as DefaultEventPopupOption;
                    controller.MapController.OperationEventPanelController.ShowPanelsForEventOption(popupButton.EventOption, targetMapArea);
                    controller.MapController.TaskBlockingPanelController.HideAllPanels();
                    controller.MapController.TaskBlockingPanelController.ShowBlockingPanelsForArea(targetMapArea);
                    controller.MapController.TaskBlockingPanelController.HidePanelsForMapTasks(controller.MapController.OperationEventPanelController.GetMapTasksWithPanelShowing());
                }
            }

            /// <summary>
            /// Plays the healing result on a HealingSelectionEventPopup with input shut off. Button
            /// listening, UI input and this state's input handlers are all turned off first. There
            /// is a 0.3 s pause, then a 0.7 s animation for the group or one unit, then a further
            /// 0.6 s unless the choice was Decline. Button listening and UI input are turned back
            /// on, but the input handlers are not reconnected, because the state then moves to
            /// closing. Any other popup type goes straight to closing.
            /// </summary>
            private IEnumerator DoAnimateStatBars(EventStage.HealingContext context, EventStage.HealingOption healingOption, Unit unit)
            {
                if (controller.CurrentEventPopup is HealingSelectionEventPopup)
                {
                    HealingSelectionEventPopup panel = controller.CurrentEventPopup as HealingSelectionEventPopup;
                    panel.ListenToButtonEvents = false;
                    controller.inputListener.IsUIActive = false;
                    DisconnectFromInputEvents();
                    panel.DisableAllPreviews();

                    yield return Tools.GetPooledWaitForSeconds(0.3f);

                    if (healingOption == EventStage.HealingOption.Group)
                    {
                        yield return panel.AnimateAllCurrentToPreview(0.7f, context);
                    }
                    else if (healingOption == EventStage.HealingOption.Unit)
                    {
                        yield return panel.AnimateCurrentToPreview(unit, 0.7f, context);
                    }

                    if (healingOption != EventStage.HealingOption.Decline)
                    {
                        yield return Tools.GetPooledWaitForSeconds(0.6f);
                    }

                    controller.inputListener.IsUIActive = true;
                    panel.ListenToButtonEvents = true;
                }

                controller.GoToState(new PopupClosingEventState(controller, null));
            }
        }

        /// <summary>
        /// Prepares a popup: waits for the map, opens or closes it as the stage asks, picks the
        /// popup, fills its view and shows it. It hands over to the interactive state when the open
        /// animation completes. Suppressed chatter is resolved here without showing anything.
        /// </summary>
        private class PopupOpeningEventState : EventState
        {
            private EventStage eventStage;

            /// <summary>
            /// Set when chatter is skipped. In that case the open animation handler was never
            /// added, so Exit must not try to remove it.
            /// </summary>
            private bool skipped = false;

            public PopupOpeningEventState(EventController controller, EventStage eventStage) : base(controller)
            {
                this.eventStage = eventStage;
            }

            public override void Enter()
            {
                StartCoroutine(DoEnter());
            }

            private IEnumerator DoEnter()
            {
                // Only post-camaraderie stages wait for the map to open here. Post-combat stages
                // do not.
                if (eventStage.Priority == EventStage.EventPriority.PostCamaraderieGame)
                {
                    while (!controller.MapController.IsOpen)
                    {
                        yield return null;
                    }
                }

                // The event input listener is switched on before waiting on the map and the stage
                // refresh.
                controller.GameController.ToggleEventInputListener(true);

                while (controller.MapController.IsBusy)
                {
                    yield return null;
                }

                yield return RefreshForEventStage(eventStage);

                // Chatter, or a stage flagged to be treated as chatter, is skipped when the player
                // profile suppresses map chatter and no combat is running. A stage with exactly
                // one option has it selected; any other count, zero or several, is dismissed. For
                // example, a three-option chatter stage is dismissed.
                if ((eventStage.Type == EventStage.EventType.Chatter || eventStage.EventStageData.treatAsChatterEventType) && PlayerProfile.GetSuppressMapChatter() && !controller.Game.IsInCombat())
                {
                    skipped = true;

                    if (eventStage.EventOptionCount == 1)
                    {
                        eventStage.EventOptions[0].Select();
                    }
                    else
                    {
                        eventStage.DismissEvent();
                    }

                    // Closes with no option, so no rewards are shown. With no popup visible, the
                    // closing state continues immediately.
                    controller.GoToState(new PopupClosingEventState(controller));
                    yield break;
                }

                // Must come before the next line, which uses CurrentEventPopup. The popup is
                // picked from the stage type.
                controller.ConfigureForEvent(eventStage);

                // The completion handler is subscribed before Show, so the open animation's end
                // cannot be missed.
                controller.CurrentEventPopup.OnOpenAnimationComplete += OnOpenAnimationComplete;
                controller.CurrentEventPopup.UpdateView(eventStage);

                // The view is filled before pending tutorials are waited out, and the popup is
                // shown only afterwards.
                while (controller.Game.HasPendingTutorial())
                {
                    yield return null;
                }

                controller.CurrentEventPopup.Show();

                ConfigureResourcePanel();
            }

            public override void Exit()
            {
                if (skipped)
                {
                    return;
                }

                controller.CurrentEventPopup.OnOpenAnimationComplete -= OnOpenAnimationComplete;
            }

            /// <summary>
            /// For a context selection, each option's reward resources are computed and passed to
            /// the map's resource panel, one call per option.
            /// </summary>
            private void ConfigureResourcePanel()
            {
                if (eventStage.Type == EventStage.EventType.ContextSelection)
                {
                    for (int i = 0, n = eventStage.EventOptions.Count; i < n; i++)
                    {
                        controller.Game.GetRewards(eventStage.EventOptions[i].EventOptionData.rewards, out ResourceCollection resourceRewards, out List<UnitData> unitRewards, out List<EquipmentData> equipmentRewards, out Dictionary<SRRWGame.UnlockType, List<string>> metaRewards, false);
                        controller.MapController.PlayerResourcePanel.ShowNonZeroResources(resourceRewards);
                    }
                }

                // For a Default stage that blocks map travel, the controller's resource panel is
                // shown only if at least one option has a nonzero resource cost, and then only
                // core resources are listed. For example, options costing nothing and nothing keep
                // the panel hidden, while one costing anything shows it.
                bool showResourcePanel = false;
                if (eventStage.Type == EventStage.EventType.Default && eventStage.EventStageData.blockMapTravel)
                {
                    for (int i = 0, n = eventStage.EventOptions.Count; i < n; i++)
                    {
                        if (!eventStage.EventOptions[i].ResourceCost.IsZero)
                        {
                            showResourcePanel = true;
                            break;
                        }
                    }
                    controller.playerResourcesPanel.SetVisible(showResourcePanel);
                    if (showResourcePanel)
                    {
                        controller.playerResourcesPanel.OnlyShowResourcesOfUIType(ResourceType.UIType.Core);
                    }
                }
            }

            /// <summary>
            /// A new interactive state is created with the same stage. Its Enter subscribes the
            /// stage handlers.
            /// </summary>
            private void OnOpenAnimationComplete()
            {
                controller.GoToState(new EventPopupState(controller, eventStage));
            }
        }

        /// <summary>
        /// Blockade UI. Option 0 is the breach, and a tactics list of further options is available
        /// when there are more than two. It tracks the chosen option, shows damage estimates on the
        /// squad HUD and moves the camera to the highlighted tactic.
        /// </summary>
        private class BlockadeEventState : EventState
        {
            private EventStage eventStage;

            private Map.MapArea targetMapArea;

            /// <summary>
            /// True while the tactics list is shown. Confirm and Back behave differently in this
            /// mode.
            /// </summary>
            private bool isTacticsMode;

            /// <summary>
            /// Option chosen through the popup before DoExit starts. It stays null when the exit
            /// was caused by a selection made elsewhere on the stage.
            /// </summary>
            private EventOption selectedEventOption;

            public BlockadeEventState(EventController controller, EventStage eventStage) : base(controller)
            {
                this.eventStage = eventStage;
            }

            public override void Enter()
            {
                // Confirm and view-tactics are taken from both the map input listener and the
                // event input listener, and each pair routes to the same handler.
                controller.MapController.InputListener.OnConfirm += OnConfirm;
                controller.MapController.InputListener.OnViewTactics += InputListener_OnViewTactics;
                eventStage.OnEventOptionSelected += EventDirector_OnEventOptionSelected;

                controller.inputListener.OnBack += OnBack;
                controller.inputListener.OnConfirm += OnConfirm;
                controller.inputListener.OnDirectionalInput += OnDirectionalInput;
                controller.inputListener.OnViewTactics += InputListener_OnViewTactics;

                controller.blockadeEventPopup.OnBreachButtonSelected += BlockadeEventPopup_OnBreachButtonSelected;
                controller.blockadeEventPopup.OnTacticsButtonSelected += BlockadeEventPopup_OnTacticsButtonSelected;
                controller.blockadeEventPopup.ButtonGroup.OnSelectedButtonsChanged += TacticsButtonGroup_OnSelectedButtonsChanged;
                controller.blockadeEventPopup.ButtonGroup.OnHighlightedButtonChanged += TacticsButtonGroup_OnHighlightedButtonChanged;
                controller.blockadeEventPopup.TacticsMouseBackButton.OnSelected += TacticsMouseBackButton_OnSelected;

                MapDoor mapDoor = eventStage?.MapTask?.MapDoor;
                MapDoor otherDoor = controller.MapController.CurrentMapComposition.GetOtherDoor(mapDoor);
                if (otherDoor != null)
                {
                    targetMapArea = otherDoor.MapArea;
                }
                controller.MapController.TaskBlockingPanelController.ShowBlockingPanelsForArea(targetMapArea);

                controller.blockadeEventPopup.SetVisible(true);
                controller.blockadeEventPopup.SetEventStage(eventStage);
                controller.blockadeEventPopup.SetStartingView();
                // The tactics button exists only with more than two options, matching the limit
                // enforced in InputListener_OnViewTactics.
                controller.blockadeEventPopup.ToggleTacticsButton(eventStage.EventOptions.Count > 2);
                // Syncs tactics mode with whether view-tactics is already held on entry. The same
                // call sets the initial damage estimates.
                InputListener_OnViewTactics(controller.MapController.InputListener.IsViewTacticsHeld);

                SetLookAtTarget(true);

                // If the stage already has a selected option, the state exits right away through
                // the same path an external selection would take.
                if (eventStage.SelectedEventOption != null)
                {
                    EventDirector_OnEventOptionSelected(eventStage, eventStage.SelectedEventOption);
                }
            }

            public override void Exit()
            {

            }

            /// <summary>
            /// Resolves the blockade. A chosen option is selected on the stage first, then the map
            /// panels and HUD damage estimates are hidden. After a 0.3 s pause when an option was
            /// chosen, the popup is hidden. The camera returns to the player only when no option
            /// was chosen. Finally the event input listener is turned off and the controller goes
            /// idle.
            /// </summary>
            private IEnumerator DoExit()
            {
                if (selectedEventOption != null)
                {
                    // Selecting here raises the stage's option-selected event again. Because
                    // selectedEventOption is already set, that handler does not start a second
                    // DoExit.
                    selectedEventOption.Select();
                }

                controller.MapController.OperationEventPanelController.HideAllPanels();
                controller.MapController.TaskBlockingPanelController.HideAllPanels();
                controller.MapController.SquadHUDController.ShowDamageEstimatesForPlayerHUD(false);
                controller.MapController.SquadHUDController.ShowDamageEstimatesForEnemyHUD(false);

                if (selectedEventOption != null)
                {
                    yield return Tools.GetPooledWaitForSeconds(0.3f);
                }

                controller.blockadeEventPopup.SetVisible(false);

                if (selectedEventOption == null)
                {
                    SetLookAtTarget(false);
                }

                controller.GameController.ToggleEventInputListener(false);
                controller.GoToState(new NoActiveEventState(controller));
            }

            public override void DisconnectEvents()
            {
                controller.MapController.InputListener.OnConfirm -= OnConfirm;
                controller.MapController.InputListener.OnViewTactics -= InputListener_OnViewTactics;
                eventStage.OnEventOptionSelected -= EventDirector_OnEventOptionSelected;

                controller.inputListener.OnBack -= OnBack;
                controller.inputListener.OnConfirm -= OnConfirm;
                controller.inputListener.OnDirectionalInput -= OnDirectionalInput;
                controller.inputListener.OnViewTactics -= InputListener_OnViewTactics;

                controller.blockadeEventPopup.OnBreachButtonSelected -= BlockadeEventPopup_OnBreachButtonSelected;
                controller.blockadeEventPopup.OnTacticsButtonSelected -= BlockadeEventPopup_OnTacticsButtonSelected;
                controller.blockadeEventPopup.ButtonGroup.OnSelectedButtonsChanged -= TacticsButtonGroup_OnSelectedButtonsChanged;
                controller.blockadeEventPopup.ButtonGroup.OnHighlightedButtonChanged -= TacticsButtonGroup_OnHighlightedButtonChanged;
                controller.blockadeEventPopup.TacticsMouseBackButton.OnSelected -= TacticsMouseBackButton_OnSelected;
            }

            private void OnInputSchemeChanged(GameInputScheme scheme)
            {
                if (scheme != GameInputScheme.KeyboardMouse)
                {
                    controller.blockadeEventPopup.ButtonGroup.NavigateToDefaultButton();
                }
                else
                {
                    controller.blockadeEventPopup.ButtonGroup.UnhighlightAllButtons(false);
                }
            }

            /// <summary>
            /// Back only leaves tactics mode. Outside it, Back does nothing.
            /// </summary>
            private void OnBack()
            {
                if (isTacticsMode)
                {
                    InputListener_OnViewTactics(false);
                }
            }

            private void OnDirectionalInput(Vector2 input)
            {
                controller.blockadeEventPopup.ButtonGroup.NavigateTowards(input);
            }

            /// <summary>
            /// In tactics mode Confirm picks the highlighted tactic; otherwise it presses the
            /// breach button.
            /// </summary>
            private void OnConfirm()
            {
                if (isTacticsMode)
                {
                    controller.blockadeEventPopup.ButtonGroup.SelectHighlightedButton();
                }
                else
                {
                    controller.blockadeEventPopup.SelectBreachButton();
                }
            }

            /// <summary>
            /// Starts the exit only for selections not made through this popup. Popup choices set
            /// selectedEventOption and have already started DoExit.
            /// </summary>
            private void EventDirector_OnEventOptionSelected(EventStage eventStage, EventOption eventOption)
            {
                if (selectedEventOption == null)
                {
                    StartCoroutine(DoExit());
                }
            }

            /// <summary>
            /// When turning on, the camera is pointed at the highlighted tactic's task if it has
            /// one, otherwise at its squad. When turning off, the camera looks back at the player.
            /// </summary>
            private void SetLookAtTarget(bool toggle)
            {
                if (toggle)
                {
                    NavigableButton highlightedButton = controller.blockadeEventPopup.ButtonGroup.HighlightedButton;
                    if (highlightedButton != null)
                    {
                        BlockadeEventPopupTacticButton button = highlightedButton as BlockadeEventPopupTacticButton;
                        if (button.EventOption != null)
                        {
                            if (button.EventOption.Task != null)
                            {
                                controller.MapController.LookAtTask(button.EventOption.Task);
                            }
                            else if (button.EventOption.Squad != null)
                            {
                                controller.MapController.LookAtSquad(button.EventOption.Squad);
                            }
                        }
                    }
                }
                else
                {
                    controller.MapController.LookAtPlayer();
                }
            }

            /// <summary>
            /// Breach always uses option 0 and is ignored when the stage has no options.
            /// </summary>
            private void BlockadeEventPopup_OnBreachButtonSelected(bool isSelected)
            {
                if (isSelected)
                {
                    if (eventStage == null || eventStage.EventOptions.Count == 0)
                    {
                        return;
                    }
                    selectedEventOption = eventStage.EventOptions[0];
                    StartCoroutine(DoExit());
                }
            }

            private void BlockadeEventPopup_OnTacticsButtonSelected(bool isSelected)
            {
                if (isSelected)
                {
                    InputListener_OnViewTactics(true);
                }
            }

            /// <summary>
            /// Any request is forced off when the stage has two or fewer options. For example, with
            /// options breach and one other, holding view-tactics keeps the blockade UI. Turning
            /// tactics on hides the player damage estimates. Turning it off hides the enemy
            /// estimates and shows the player estimates from the blocking panel controller.
            /// </summary>
            private void InputListener_OnViewTactics(bool isButtonDown)
            {
                if (eventStage.EventOptions.Count <= 2)
                {
                    isButtonDown = false;
                }

                isTacticsMode = isButtonDown;
                controller.GameController.ToggleEventInputListener(isTacticsMode);

                controller.blockadeEventPopup.ShowTacticsUI(isTacticsMode);
                controller.blockadeEventPopup.ShowBlockadeUI(!isTacticsMode);
                if (!isButtonDown)
                {
                    controller.MapController.SquadHUDController.ShowDamageEstimatesForEnemyHUD(false);
                    controller.MapController.SquadHUDController.ShowDamageEstimatesForPlayerHUD(true, controller.MapController.TaskBlockingPanelController.EstimatedPlayerSquadDamageByUnit);
                }
                else
                {
                    controller.MapController.SquadHUDController.ShowDamageEstimatesForPlayerHUD(false);
                }
            }

            /// <summary>
            /// Only a selection of a tactic button that carries an option ends the blockade.
            /// Deselections and buttons without an option are ignored.
            /// </summary>
            private void TacticsButtonGroup_OnSelectedButtonsChanged(NavigableButtonGroup buttonGroup, NavigableButton button, bool isSelected, int concurrentSelections, bool isMaxSelectionsReached)
            {
                if (isSelected && button is BlockadeEventPopupTacticButton)
                {
                    BlockadeEventPopupTacticButton tacticButton = button as BlockadeEventPopupTacticButton;
                    if (tacticButton.EventOption != null)
                    {
                        this.selectedEventOption = tacticButton.EventOption;
                        StartCoroutine(DoExit());
                    }
                }
            }

            /// <summary>
            /// Enemy estimates are always cleared first, then shown again for the new option when a
            /// target area is known. The blocking panels are rebuilt in the same order as in the
            /// popup state, and the camera follows the highlighted target.
            /// </summary>
            private void TacticsButtonGroup_OnHighlightedButtonChanged(NavigableButtonGroup buttonGroup, NavigableButton oldHighlight, NavigableButton newHighlight)
            {
                controller.MapController.SquadHUDController.ShowDamageEstimatesForEnemyHUD(false);

                if (targetMapArea != null && newHighlight != null && newHighlight is BlockadeEventPopupTacticButton)
                {
                    BlockadeEventPopupTacticButton popupButton = newHighlight as BlockadeEventPopupTacticButton;
                    controller.MapController.OperationEventPanelController.ShowPanelsForEventOption(popupButton.EventOption, targetMapArea);
                    controller.MapController.SquadHUDController.ShowDamageEstimatesForEnemyHUD(true, controller.MapController.OperationEventPanelController.EstimatedEnemySquadDamageByUnit);
                    controller.MapController.TaskBlockingPanelController.HideAllPanels();
                    controller.MapController.TaskBlockingPanelController.ShowBlockingPanelsForArea(targetMapArea);
                    controller.MapController.TaskBlockingPanelController.HidePanelsForMapTasks(controller.MapController.OperationEventPanelController.GetMapTasksWithPanelShowing());
                    SetLookAtTarget(true);
                }
            }

            /// <summary>
            /// The mouse back button is deselected again, so it can be clicked once more, and then
            /// acts like Back.
            /// </summary>
            private void TacticsMouseBackButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    button.Select(false);
                    OnBack();
                }
            }
        }

        /// <summary>
        /// Plays a cutscene in the world view. The map is closed, the stage's units are placed on
        /// both sides with timeline animations, and the camera moves to the cutscene view. Then
        /// either a popup or an auto-dismiss timer runs. Consecutive cutscene stages are chained
        /// without leaving the world view, and a hold-to-fill skip button ends the cutscene early.
        /// </summary>
        private class CutsceneEventState : EventState
        {
            private EventStage eventStage;

            /// <summary>
            /// Popup in use for the current stage. It is null while an auto-dismiss timer runs
            /// instead, and every handler checks for null.
            /// </summary>
            private BaseEventPopup eventPopup;

            /// <summary>
            /// Number of timeline coroutines still running. DoEnter waits until this count reaches
            /// zero before enabling input.
            /// </summary>
            private int numTimelinesPlaying = 0;

            private Coroutine autoDismissTimerCoroutine = null;

            private Coroutine hideSkipPromptCoroutine = null;

            /// <summary>
            /// Time.time of the last input that revealed the skip prompt, or -1 when no hide is
            /// pending. DoHideSkipPrompt hides the prompt 3 s after this time.
            /// </summary>
            private float hideSkipPromptTimer = -1f;

            public CutsceneEventState(EventController controller, EventStage eventStage) : base(controller)
            {
                this.eventStage = eventStage;
            }

            public override void Enter()
            {
                StartCoroutine(DoEnter());
            }

            /// <summary>
            /// Intro sequence. It waits for the map, closes it, resets the world, places and
            /// animates units, waits for the map again, moves the camera, waits for every timeline,
            /// and only then subscribes input and stage handlers. Skipping is therefore not
            /// possible during the intro.
            /// </summary>
            private IEnumerator DoEnter()
            {
                while (controller.MapController.IsBusy)
                {
                    yield return null;
                }

                controller.MapController.Close();
                controller.WorldController.ResetUnits();
                // Positions A1 to B3 form the left side and index LeftCutsceneUnits by their enum
                // value. Positions Z1 to Y3 form the right side and subtract 6 from their value to
                // index RightCutsceneUnits. Each loop steps through every enum value in that
                // numeric range.
                for (Position position = Position.A1; position <= Position.B3; position++)
                {
                    // Any unit already at the position is removed before the cutscene unit is set
                    // there. A null unit is passed on as is, and PlayTimelineAnimation returns
                    // early for it.
                    controller.WorldController.RemoveUnit(position, false);
                    Unit unit = eventStage.LeftCutsceneUnits[(int)position];
                    controller.WorldController.SetUnit(unit, position);
                    // One timeline coroutine is started per position, so all animations run at the
                    // same time. Unity runs a coroutine up to its first yield inside
                    // StartCoroutine, so the counter is already incremented when the call returns,
                    // and the wait for zero cannot pass early.
                    StartCoroutine(PlayTimelineAnimation(unit, eventStage.EventStageData.leftCutsceneTimeline));
                }

                for (Position position = Position.Z1; position <= Position.Y3; position++)
                {
                    controller.WorldController.RemoveUnit(position, false);
                    Unit unit = eventStage.RightCutsceneUnits[(int)position - 6];
                    controller.WorldController.SetUnit(unit, position);
                    StartCoroutine(PlayTimelineAnimation(unit, eventStage.EventStageData.rightCutsceneTimeline));
                }

                controller.WorldController.ToggleUnits(true);

                while (controller.MapController.IsBusy)
                {
                    yield return null;
                }

                yield return controller.WorldController.TransitionToCutsceneCamera();

                while (numTimelinesPlaying > 0)
                {
                    yield return null;
                }

                controller.GameController.ToggleEventInputListener(true);

                eventStage.OnEventDismissed += OnEventDismissed;
                eventStage.OnEventOptionSelected += OnEventOptionSelected;

                controller.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                controller.inputListener.OnConfirm += InputListener_OnConfirm;
                controller.inputListener.OnDirectionalInput += InputListener_OnDirectionalInput;
                controller.inputListener.OnSkipVideoButtonDown += InputListener_OnSkipVideoButtonDown;
                controller.inputListener.OnSkipVideoButtonUp += InputListener_OnSkipVideoButtonUp;
                controller.videoPlayerSkipButton.OnSelected += VideoPlayerSkipButton_OnSelected;

                // The skip button must be held for 0.5 s to fill and select. It starts hidden
                // until skip or directional input reveals it.
                controller.videoPlayerSkipButton.FillToSelectTime = 0.5f;
                controller.videoPlayerSkipButton.ConfigureInputIcon(controller.inputListener, "SkipVideo");
                controller.videoPlayerSkipButton.SetVisible(false);

                // The handle is kept so DoExit can stop this endless loop.
                hideSkipPromptCoroutine = controller.StartCoroutine(DoHideSkipPrompt());

                // Starts the first stage's popup or timer now that input is live.
                ProcessCutscene();
            }

            public override void Exit()
            {

            }

            /// <summary>
            /// Tear-down, started only from EndCutscene. All input and stage handlers are removed
            /// and the skip prompt is stopped and hidden. Then the units are hidden, the screen
            /// transitions back, the map is reopened and the camera is reset. The controller goes
            /// idle before the final transition-out, and because this coroutine runs on the
            /// controller, it still finishes that transition afterwards.
            /// </summary>
            private IEnumerator DoExit()
            {
                controller.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
                controller.inputListener.OnConfirm -= InputListener_OnConfirm;
                controller.inputListener.OnDirectionalInput -= InputListener_OnDirectionalInput;
                controller.inputListener.OnSkipVideoButtonDown -= InputListener_OnSkipVideoButtonDown;
                controller.inputListener.OnSkipVideoButtonUp -= InputListener_OnSkipVideoButtonUp;
                controller.videoPlayerSkipButton.OnSelected -= VideoPlayerSkipButton_OnSelected;
                eventStage.OnEventDismissed -= OnEventDismissed;
                eventStage.OnEventOptionSelected -= OnEventOptionSelected;

                if (eventPopup != null)
                {
                    eventPopup.OnCloseAnimationComplete -= OnCloseAnimationComplete;
                }
                if (hideSkipPromptCoroutine != null)
                {
                    controller.StopCoroutine(hideSkipPromptCoroutine);
                    hideSkipPromptCoroutine = null;
                }
                controller.videoPlayerSkipButton.SetVisible(false);

                while (controller.MapController.IsBusy)
                {
                    yield return null;
                }

                controller.WorldController.ToggleUnits(false);

                yield return controller.GameController.ScreenTransitionController.TransitionFromCutsceneToMapIn();
                controller.MapController.Open();

                while (controller.MapController.IsBusy)
                {
                    yield return null;
                }

                controller.WorldController.SetCameraStartingState();

                controller.GoToState(new NoActiveEventState(controller));

                yield return controller.GameController.ScreenTransitionController.TransitionFromCutsceneToMapOut();
            }

            private void OnInputSchemeChanged(GameInputScheme scheme)
            {
                if (eventPopup != null)
                {
                    eventPopup.OnInputSchemeChanged(scheme);

                    if (scheme != GameInputScheme.KeyboardMouse)
                    {
                        eventPopup.HighlightDefaultButton();
                    }
                    else
                    {
                        eventPopup.UnhighlightAllButtons();
                    }
                }
            }

            private void InputListener_OnConfirm()
            {
                if (eventPopup != null)
                {
                    eventPopup.OnConfirm();
                }
            }

            /// <summary>
            /// Holding skip shows the button and starts filling it. The hide timer is cleared so
            /// the prompt stays visible while the button is held.
            /// </summary>
            private void InputListener_OnSkipVideoButtonDown()
            {
                controller.videoPlayerSkipButton.SetVisible(true);
                controller.videoPlayerSkipButton.StartFillToSelect();
                hideSkipPromptTimer = -1;
            }

            /// <summary>
            /// Releasing skip stops the fill and starts the 3 s countdown to hide the prompt.
            /// </summary>
            private void InputListener_OnSkipVideoButtonUp()
            {
                controller.videoPlayerSkipButton.StopFillToSelect();
                hideSkipPromptTimer = Time.time;
            }

            /// <summary>
            /// Any nonzero direction reveals the skip prompt for 3 s. A zero vector is ignored.
            /// </summary>
            private void InputListener_OnDirectionalInput(Vector2 input)
            {
                if (input != Vector2.zero)
                {
                    controller.videoPlayerSkipButton.SetVisible(true);
                    hideSkipPromptTimer = Time.time;
                }
            }

            /// <summary>
            /// A completed fill counts as a skip. It works both while a timer runs and while a
            /// popup is showing.
            /// </summary>
            private void VideoPlayerSkipButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    SkipAutoDismissTimer();
                }
            }

            /// <summary>
            /// Dismissal and selection only hide the popup. The cutscene moves on when the popup
            /// reports that its close animation is complete.
            /// </summary>
            private void OnEventDismissed(EventStage eventStage)
            {
                if (eventPopup != null)
                {
                    eventPopup.Hide();
                }
            }

            private void OnEventOptionSelected(EventStage eventStage, EventOption eventOption)
            {
                if (eventPopup != null)
                {
                    eventPopup.Hide();
                }
            }

            private void OnCloseAnimationComplete()
            {
                EndCutscene();
                return;
            }

            /// <summary>
            /// Plays one timeline on the unit's actor and keeps numTimelinesPlaying accurate. It
            /// returns without counting when the unit is null, the name is empty or no actor
            /// exists. The loader's Current is read after it finishes, so its last yielded value
            /// must be the TimelineAsset. If no asset comes back, nothing plays, but the count is
            /// still decremented.
            /// </summary>
            private IEnumerator PlayTimelineAnimation(Unit unit, string timelineName)
            {
                if (unit == null || string.IsNullOrEmpty(timelineName))
                {
                    yield break;
                }

                UnitActor unitActor = controller.WorldController.GetUnitActor(unit.ID, false);

                if (unitActor == null)
                {
                    yield break;
                }

                ++numTimelinesPlaying;
                IEnumerator timelineLoad = CutsceneTimelineLoader.Load(controller.gameObject, timelineName);
                yield return timelineLoad;
                UnityEngine.Timeline.TimelineAsset timelineAsset = timelineLoad.Current as UnityEngine.Timeline.TimelineAsset;

                if (timelineAsset != null)
                {
                    WorldController.PowerAnimationData animation = controller.WorldController.PlayAuxiliaryAnimation(unitActor, timelineAsset);
                    while (animation.IsPlaying())
                    {
                        yield return null;
                    }
                    // The auxiliary animation is cleaned up only after it stops playing.
                    animation.CleanUp(true);
                }

                --numTimelinesPlaying;
            }

            /// <summary>
            /// Counts down by frame time. For example, 2 s at 60 frames per second takes about 120
            /// frames. The coroutine field is cleared before the stage is resolved, so a later skip
            /// does not try to stop a finished coroutine. Then the first option is selected, or the
            /// stage is dismissed when it has none.
            /// </summary>
            private IEnumerator AutoDismissTimer(float time)
            {
                while (time > 0)
                {
                    time -= Time.deltaTime;
                    yield return null;
                }

                autoDismissTimerCoroutine = null;
                if (eventStage.EventOptions.Count > 0)
                {
                    eventStage.EventOptions[0].Select();
                }
                else
                {
                    eventStage.DismissEvent();
                }
                EndCutscene();
            }

            /// <summary>
            /// Stops a running timer, if any, and then resolves the stage the same way the timer
            /// would.
            /// </summary>
            private void SkipAutoDismissTimer()
            {
                if (autoDismissTimerCoroutine != null)
                {
                    controller.StopCoroutine(autoDismissTimerCoroutine);
                }

                if (eventStage.EventOptions.Count > 0)
                {
                    eventStage.EventOptions[0].Select();
                }
                else
                {
                    eventStage.DismissEvent();
                }
                EndCutscene();
            }

            /// <summary>
            /// A stage with a positive autoDismissTime shows no popup and runs the timer instead.
            /// Otherwise the adversary chatter popup is used when the stage has adversary or hero
            /// chatter, and the default popup is used when it has neither. The close handler is
            /// subscribed before Show so the close animation cannot be missed.
            /// </summary>
            private void ProcessCutscene()
            {
                if (eventStage.EventStageData.autoDismissTime > 0)
                {
                    eventPopup = null;
                    autoDismissTimerCoroutine = controller.StartCoroutine(AutoDismissTimer(eventStage.EventStageData.autoDismissTime));
                }
                else
                {
                    if (eventStage.AdversaryChatter != null || eventStage.HeroChatter != null)
                    {
                        eventPopup = controller.adversaryChatterEventPopup;
                    }
                    else
                    {
                        eventPopup = controller.defaultEventPopup;
                    }

                    eventPopup.OnCloseAnimationComplete += OnCloseAnimationComplete;
                    eventPopup.UpdateView(eventStage);
                    eventPopup.Show();
                }
            }

            /// <summary>
            /// When the director's active event is a cutscene, the handlers are moved from the old
            /// stage to that one and it is processed in place, keeping the world view and units.
            /// For example, two cutscene stages in a row show two popups without the map reopening.
            /// Otherwise the event input listener is turned off and DoExit returns to the map.
            /// </summary>
            private void EndCutscene()
            {
                if (controller.Game.EventDirector.HasActiveEvent && controller.Game.EventDirector.ActiveEvent.Type == EventStage.EventType.Cutscene)
                {
                    if (eventPopup != null)
                    {
                        eventPopup.OnCloseAnimationComplete -= OnCloseAnimationComplete;
                    }

                    eventStage.OnEventDismissed -= OnEventDismissed;
                    eventStage.OnEventOptionSelected -= OnEventOptionSelected;

                    eventStage = controller.Game.EventDirector.ActiveEvent;

                    eventStage.OnEventDismissed += OnEventDismissed;
                    eventStage.OnEventOptionSelected += OnEventOptionSelected;

                    ProcessCutscene();
                    return;
                }

                controller.GameController.ToggleEventInputListener(false);
                StartCoroutine(DoExit());
            }

            /// <summary>
            /// Runs each frame until DoExit stops it. For example, releasing skip at time 10.0
            /// hides the prompt on the first frame after 13.0 and sets the timer back to -1.
            /// </summary>
            private IEnumerator DoHideSkipPrompt()
            {
                while (true)
                {
                    if (hideSkipPromptTimer > 0 && Time.time - hideSkipPromptTimer > 3f)
                    {
                        controller.videoPlayerSkipButton.SetVisible(false);
                        hideSkipPromptTimer = -1f;
                    }

                    yield return null;
                }
            }
        }

        /// <summary>
        /// Hides the current popup and, once it has closed, shows the rewards for the given option.
        /// Without rewards it moves to the next active popup or cutscene event, or to idle. A null
        /// option means no rewards, which is also how the reward queue ends.
        /// </summary>
        private class PopupClosingEventState : EventState
        {
            private EventOption eventOption;

            public PopupClosingEventState(EventController controller, EventOption eventOption = null) : base(controller)
            {
                this.eventOption = eventOption;
            }

            public override void Enter()
            {
                // UI input is off while the popup closes and is turned back on in Exit.
                controller.inputListener.IsUIActive = false;
                if (controller.CurrentEventPopup != null && controller.CurrentEventPopup.IsVisible)
                {
                    controller.CurrentEventPopup.UnhighlightAllButtons();
                    controller.CurrentEventPopup.OnCloseAnimationComplete += OnCloseAnimationComplete;
                    controller.CurrentEventPopup.Hide();
                }
                else
                {
                    // With no visible popup, such as skipped chatter, the end of a reward queue,
                    // or a popup that is already hidden, the state continues at once.
                    OnCloseAnimationComplete();
                }
            }

            public override void Exit()
            {
                controller.inputListener.IsUIActive = true;
                if (controller.CurrentEventPopup != null)
                {
                    controller.CurrentEventPopup.OnCloseAnimationComplete -= OnCloseAnimationComplete;
                }
                // Undoes the resource panel setup from the opening and reward states. The map
                // panel goes back to core resources and the controller's panel is hidden.
                controller.MapController.PlayerResourcePanel.OnlyShowResourcesOfUIType(ResourceType.UIType.Core);
                controller.playerResourcesPanel.SetVisible(false);
            }

            /// <summary>
            /// Rewards take priority; when they start, the reward queue later ends with a fresh
            /// closing state that runs this check again. A cutscene that is still active gets its
            /// own state. Passthrough, hierarchy and blockade events are left out here because the
            /// idle state's Enter routes an active event itself. Every other active type reopens a
            /// popup while keeping the event input listener on.
            /// </summary>
            private void OnCloseAnimationComplete()
            {
                if (ShowRewards(eventOption))
                {
                    return;
                }

                if (controller.Game.EventDirector.HasActiveEvent)
                {
                    if (controller.Game.EventDirector.ActiveEvent.Type == EventStage.EventType.Cutscene)
                    {
                        controller.GoToState(new CutsceneEventState(controller, controller.Game.EventDirector.ActiveEvent));
                        return;
                    }
                    else if (controller.Game.EventDirector.ActiveEvent.Type != EventStage.EventType.Passthrough && 
                        controller.Game.EventDirector.ActiveEvent.Type != EventStage.EventType.Hierarchy && 
                        controller.Game.EventDirector.ActiveEvent.Type != EventStage.EventType.Blockade)
                    {
                        controller.GoToState(new PopupOpeningEventState(controller, controller.Game.EventDirector.ActiveEvent));
                        return;
                    }
                }

                controller.GameController.ToggleEventInputListener(false);
                controller.GoToState(new NoActiveEventState(controller));
            }
        }

        /// <summary>
        /// Shows one reward panel for resources or equipment. ShowRewards creates a separate state
        /// for each kind and passes null for the others. Close input is accepted only after the
        /// show animation has finished, and the end of the hide animation moves to the next queued
        /// state.
        /// </summary>
        private class RewardsPanelEventState : EventState
        {
            ResourceCollection resourceRewards;

            List<UnitData> unitRewards;

            List<EquipmentData> equipmentRewards;

            /// <summary>
            /// Set when the show animation completes. Until then Confirm, Back and the close button
            /// are ignored, so the panel cannot be closed while it is still opening.
            /// </summary>
            bool isOpen = false;

            private Queue<EventState> rewardQueue;

            public RewardsPanelEventState(EventController controller, ResourceCollection resourceRewards, List<UnitData> unitRewards, List<EquipmentData> equipmentRewards, Queue<EventState> rewardQueue) : base(controller)
            {
                this.resourceRewards = resourceRewards;
                this.unitRewards = unitRewards;
                this.equipmentRewards = equipmentRewards;
                this.rewardQueue = rewardQueue;
            }

            public override void Enter()
            {
                controller.GameController.ToggleEventInputListener(true);
                controller.rewardsPanelController.OnShowAnimationComplete += OnShowAnimationComplete;
                controller.rewardsPanelController.OnHideAnimationComplete += OnHideAnimationComplete;
                controller.rewardsPanelController.OnCloseButtonSelected += OnCloseButtonSelected;
                // Confirm and Back both act as the close button.
                controller.inputListener.OnConfirm += OnCloseButtonPressed;
                controller.inputListener.OnBack += OnCloseButtonPressed;
                controller.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                controller.rewardsPanelController.UpdateView(resourceRewards, unitRewards, equipmentRewards);
                ConfigureResourcePanel();
                OnInputSchemeChanged(controller.inputListener.CurrentInputScheme);
            }

            public override void Exit()
            {
                controller.rewardsPanelController.OnShowAnimationComplete -= OnShowAnimationComplete;
                controller.rewardsPanelController.OnHideAnimationComplete -= OnHideAnimationComplete;
                controller.rewardsPanelController.OnCloseButtonSelected -= OnCloseButtonSelected;
                controller.inputListener.OnConfirm -= OnCloseButtonPressed;
                controller.inputListener.OnBack -= OnCloseButtonPressed;
                controller.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
            }

            void OnShowAnimationComplete()
            {
                isOpen = true;
            }

            void OnHideAnimationComplete()
            {
                GoToNextQueuedRewardState(rewardQueue);
            }

            /// <summary>
            /// The map's resource panel is limited to core resources and then shows the nonzero
            /// amounts of this reward.
            /// </summary>
            private void ConfigureResourcePanel()
            {
                controller.MapController.PlayerResourcePanel.OnlyShowResourcesOfUIType(ResourceType.UIType.Core);
                controller.MapController.PlayerResourcePanel.ShowNonZeroResources(resourceRewards);
            }

            private void OnCloseButtonPressed()
            {
                OnCloseButtonSelected(true);
            }

            void OnCloseButtonSelected(bool isSelected)
            {
                if (isSelected && isOpen)
                {
                    controller.rewardsPanelController.UpdateView(null, null, null); // This will trigger the hide animation
                }
            }

            private void OnInputSchemeChanged(GameInputScheme inputScheme)
            {
                if (inputScheme != GameInputScheme.KeyboardMouse)
                {
                    controller.rewardsPanelController.ButtonGroup.NavigateToDefaultButton();
                }
                else
                {
                    controller.rewardsPanelController.ButtonGroup.UnhighlightAllButtons(false);
                }
            }
        }

        /// <summary>
        /// Shows a camaraderie card reward for a unit. It follows the same open, close and advance
        /// flow as the resources panel, and shows the unit portrait only after the panel has
        /// opened.
        /// </summary>
        private class CamaraderieCardRewardPanelEventState : EventState
        {
            Engine.Camaraderie.CamaraderieCard card;

            Unit unit;

            bool isOpen = false;

            private Queue<EventState> rewardQueue;

            public CamaraderieCardRewardPanelEventState(EventController controller, Engine.Camaraderie.CamaraderieCard card, Unit unit, Queue<EventState> rewardQueue) : base(controller)
            {
                this.card = card;
                this.unit = unit;
                this.rewardQueue = rewardQueue;
            }

            public override void Enter()
            {
                controller.GameController.ToggleEventInputListener(true);
                controller.cardRewardPanel.OnShowAnimationComplete += OnShowAnimationComplete;
                controller.cardRewardPanel.OnHideAnimationComplete += OnHideAnimationComplete;
                controller.cardRewardPanel.CloseButton.OnSelected += OnCloseButtonSelected;
                controller.inputListener.OnConfirm += OnCloseButtonPressed;
                controller.inputListener.OnBack += OnCloseButtonPressed;
                controller.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                controller.cardRewardPanel.SetVisible(true);
                controller.cardRewardPanel.SetInputListener(controller.inputListener);
                controller.cardRewardPanel.SetReferenceUnit(unit, null);
                controller.cardRewardPanel.SetCard(card);
                controller.cardRewardPanel.UpdateView();
                OnInputSchemeChanged(controller.inputListener.CurrentInputScheme);
            }

            public override void Exit()
            {
                controller.cardRewardPanel.OnShowAnimationComplete -= OnShowAnimationComplete;
                controller.cardRewardPanel.OnHideAnimationComplete -= OnHideAnimationComplete;
                controller.cardRewardPanel.CloseButton.OnSelected -= OnCloseButtonSelected;
                controller.inputListener.OnConfirm -= OnCloseButtonPressed;
                controller.inputListener.OnBack -= OnCloseButtonPressed;
                controller.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
            }

            void OnShowAnimationComplete()
            {
                isOpen = true;
                controller.cardRewardPanel.ShowUnitPortrait(true);
            }

            void OnHideAnimationComplete()
            {
                GoToNextQueuedRewardState(rewardQueue);
            }

            void OnCloseButtonPressed()
            {
                // Keyboard and controller closes pass no button.
                OnCloseButtonSelected(null, true);
            }

            /// <summary>
            /// Closing hides the panel and the portrait. The next queued state starts when the
            /// panel reports that its hide animation is complete.
            /// </summary>
            void OnCloseButtonSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected && isOpen)
                {
                    controller.cardRewardPanel.SetVisible(false);
                    controller.cardRewardPanel.ShowUnitPortrait(false);
                }
            }

            private void OnInputSchemeChanged(GameInputScheme inputScheme)
            {
                if (inputScheme != GameInputScheme.KeyboardMouse)
                {
                    controller.cardRewardPanel.ButtonGroup.NavigateToDefaultButton();
                }
                else
                {
                    controller.cardRewardPanel.ButtonGroup.UnhighlightAllButtons(false);
                }
            }
        }

        /// <summary>
        /// Plays one recruitment animation per recruited unit, in list order. The next unit starts
        /// when the panel reports the previous animation complete. Units are removed from the list
        /// it was given, so the list is empty once the state moves on. For example, two units give
        /// two recruitments, and the third check advances the queue.
        /// </summary>
        private class NewRecruitEventState : EventState
        {
            List<UnitData> units;

            private Queue<EventState> rewardQueue;

            public NewRecruitEventState(EventController controller, List<UnitData> units, Queue<EventState> rewardQueue) : base(controller)
            {
                this.units = units;
                this.rewardQueue = rewardQueue;
            }

            public override void Enter()
            {
                controller.GameController.ToggleEventInputListener(true);
                controller.unitRewardPanel.OnAnimationComplete += OnAnimationComplete;
                controller.StartCoroutine(CheckUnits());
            }

            public override void Exit()
            {
                controller.unitRewardPanel.OnAnimationComplete -= OnAnimationComplete;
            }

            void OnAnimationComplete()
            {
                controller.StartCoroutine(CheckUnits());
            }

            IEnumerator CheckUnits()
            {
                if (units.Count > 0)
                {
                    UnitData unit = units[0];
                    units.RemoveAt(0);
                    yield return controller.unitRewardPanel.PlayRecruitment(unit);
                }
                else
                {
                    GoToNextQueuedRewardState(rewardQueue);
                }
            }
        }

        /// <summary>
        /// Lets the player take one item from a multiple-choice equipment reward. The item can go
        /// to the inventory through Confirm or the first button, or onto the active unit through
        /// the equip-reward input or the second button. The highlighted item and the squad unit
        /// chosen in the panel decide what is equipped, and the queue advances after the panel's
        /// hide animation.
        /// </summary>
        private class EquipmentRewardPanelEventState : EventState
        {
            List<Equipment> equipment = new List<Equipment>();

            Equipment activeEquipment;

            EventOption eventOption;

            Unit activeUnit;

            Queue<EventState> rewardQueue;

            public EquipmentRewardPanelEventState(EventController controller, EventOption eventOption, IEnumerable<Equipment> equipmentReward, Queue<EventState> rewardQueue) : base(controller)
            {
                this.eventOption = eventOption;

                // The reward must contain at least one item, because the first one becomes the
                // active equipment.
                equipment.AddRange(equipmentReward);
                
                activeEquipment = equipment[0];
                // activeUnit is still null here, so the first available squad unit with a matching
                // slot type is picked, or null if none has one.
                activeUnit = GetActiveUnitForActiveEquipment();
                this.rewardQueue = rewardQueue;
            }

            public override void Enter()
            {
                controller.StartCoroutine(DoEnter());
            }

            /// <summary>
            /// Hides the map UI and fills the panel straight away, but waits 1 s before enabling
            /// the event input listener and subscribing handlers. Input during that second is not
            /// handled by this state.
            /// </summary>
            private IEnumerator DoEnter()
            {
                controller.MapController.HideUI();
                controller.equipmentRewardPanel.SetVisible(true);
                // Passes the input action names the panel uses for its prompts.
                controller.equipmentRewardPanel.SetInputListener(controller.inputListener, "UIConfirm", "EquipReward", "UIBack", "UIMenu", "ViewEquipmentEffects");
                controller.equipmentRewardPanel.SetSquad(controller.Game.PlayerSquad);
                controller.equipmentRewardPanel.SetEquipment(equipment);
                controller.equipmentRewardPanel.SetActiveEquipment(equipment[0]);
                controller.equipmentRewardPanel.SetReferenceUnit(activeUnit);
                controller.equipmentRewardPanel.UpdateEquipmentCells();
                controller.equipmentRewardPanel.UpdateViewForActiveEquipment();
                OnInputSchemeChanged(controller.inputListener.CurrentInputScheme);

                yield return Tools.GetPooledWaitForSeconds(1f);

                controller.GameController.ToggleEventInputListener(true);

                // The default button is highlighted only for schemes other than keyboard and
                // mouse.
                if (controller.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
                {
                    controller.equipmentRewardPanel.ButtonGroup.NavigateToDefaultButton();
                }
                
                controller.equipmentRewardPanel.CloseButton.OnSelected += CloseButton_OnSelected;
                controller.equipmentRewardPanel.EquipButton.OnSelected += EquipButton_OnSelected;
                controller.equipmentRewardPanel.ChibiSquadDisplay.OnUnitSelected += ChibiSquadDisplay_OnUnitSelected;
                controller.equipmentRewardPanel.OnEquipmentCellHighlighted += EquipmentRewardPanel_OnEquipmentCellHighlighted;
                controller.equipmentRewardPanel.OnHideAnimationComplete += EquipmentRewardPanel_OnHideAnimationComplete;
                controller.equipmentRewardPanel.OnButton1Selected += EquipmentRewardPanel_OnButton1Selected;
                controller.equipmentRewardPanel.OnButton2Selected += EquipmentRewardPanel_OnButton2Selected;
                controller.equipmentRewardPanel.ShowInventoryButton.OnSelected += ShowInventoryButton_OnSelected;
                controller.equipmentRewardPanel.OnViewEffectsButtonSelected += EquipmentRewardPanel_OnViewEffectsButtonSelected;

                controller.inputListener.OnConfirm += OnConfirm;
                controller.inputListener.OnBack += OnBack;
                controller.inputListener.OnDirectionalInput += OnDirectionalInput;
                controller.inputListener.OnAltDirectionalInput += OnAltDirectionalInput;
                controller.inputListener.OnCycleNext += OnCycleNext;
                controller.inputListener.OnCyclePrevious += OnCyclePrevious;
                controller.inputListener.OnEquipReward += OnEquipReward;
                controller.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                controller.inputListener.OnShowMenu += OnShowMenu;
                controller.inputListener.OnViewEquipmentEffectsButtonDown += OnViewEquipmentEffectsButtonDown;
                controller.inputListener.OnViewEquipmentEffectsButtonUp += OnViewEquipmentEffectsButtonUp;
            }

            private void OnViewEquipmentEffectsButtonDown()
            {
                controller.equipmentRewardPanel.ShowHighlightedEquipmentEffectPanels(true);
            }

            private void OnViewEquipmentEffectsButtonUp()
            {
                controller.equipmentRewardPanel.ShowHighlightedEquipmentEffectPanels(false);
            }

            /// <summary>
            /// Restores the map UI only when the map controller allows it. inputListener.enabled is
            /// set back to true because the equip and inventory animations turn it off.
            /// </summary>
            public override void Exit()
            {
                if (controller.MapController.AllowShowingUI())
                {
                    controller.MapController.ShowUI();
                }

                controller.equipmentRewardPanel.CloseButton.OnSelected -= CloseButton_OnSelected;
                controller.equipmentRewardPanel.EquipButton.OnSelected -= EquipButton_OnSelected;
                controller.equipmentRewardPanel.ChibiSquadDisplay.OnUnitSelected -= ChibiSquadDisplay_OnUnitSelected;
                controller.equipmentRewardPanel.OnEquipmentCellHighlighted -= EquipmentRewardPanel_OnEquipmentCellHighlighted;
                controller.equipmentRewardPanel.OnHideAnimationComplete -= EquipmentRewardPanel_OnHideAnimationComplete;
                controller.equipmentRewardPanel.OnButton1Selected -= EquipmentRewardPanel_OnButton1Selected;
                controller.equipmentRewardPanel.OnButton2Selected -= EquipmentRewardPanel_OnButton2Selected;
                controller.equipmentRewardPanel.ShowInventoryButton.OnSelected -= ShowInventoryButton_OnSelected;
                controller.equipmentRewardPanel.OnViewEffectsButtonSelected -= EquipmentRewardPanel_OnViewEffectsButtonSelected;

                controller.inputListener.OnConfirm -= OnConfirm;
                controller.inputListener.OnBack -= OnBack;
                controller.inputListener.OnDirectionalInput -= OnDirectionalInput;
                controller.inputListener.OnAltDirectionalInput -= OnAltDirectionalInput;
                controller.inputListener.OnCycleNext -= OnCycleNext;
                controller.inputListener.OnCyclePrevious -= OnCyclePrevious;
                controller.inputListener.OnEquipReward -= OnEquipReward;
                controller.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
                controller.inputListener.OnShowMenu -= OnShowMenu;
                controller.inputListener.OnViewEquipmentEffectsButtonDown -= OnViewEquipmentEffectsButtonDown;
                controller.inputListener.OnViewEquipmentEffectsButtonUp -= OnViewEquipmentEffectsButtonUp;
                controller.inputListener.enabled = true;
            }

            /// <summary>
            /// Opens the game menu's limited inventory view for the active unit.
            /// </summary>
            private void OnShowMenu()
            {
                controller.GameMenuController.ToggleOnForLimitedInventoryView(activeUnit);
            }

            private void ShowInventoryButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    OnShowMenu();
                }
            }

            /// <summary>
            /// Puts the active item into the inventory. The reward is chosen, a short animation
            /// plays, and the panel is then hidden.
            /// </summary>
            private void EquipmentRewardPanel_OnButton1Selected()
            {
                if (activeEquipment != null)
                {
                    eventOption.ChooseEquipmentReward(activeEquipment);
                    controller.StartCoroutine(PlayPutInInventoryAnimation());
                }
            }

            /// <summary>
            /// Equips the active item on the active unit. The unit must exist and have the required
            /// slot type. If CanEquip fails, an error message is shown and nothing changes. With a
            /// valid slot the reward is chosen first; an empty slot is then filled from the
            /// inventory, while an occupied one is swapped. The animation plays only if that call
            /// succeeds; otherwise the reward has still been chosen.
            /// </summary>
            private void EquipmentRewardPanel_OnButton2Selected()
            {
                if (activeUnit != null && activeUnit.HasRequiredSlotType(activeEquipment))
                {
                    int slotEquip = activeUnit.GetEquipmentSlotFor(activeEquipment);
                    Equipment currentEquipment = activeUnit.Equipment.GetEquipmentInSlot(slotEquip);
                    if (!activeUnit.CanEquip(activeEquipment))
                    {
                        controller.equipmentRewardPanel.ErrorMessagePopup.UpdateView(true, controller.Game.GetUIString("merchantTransactionInsufficientLevel"));
                        return;
                    }

                    if (slotEquip >= 0)
                    {
                        eventOption.ChooseEquipmentReward(activeEquipment);

                        if (currentEquipment == null
                            && controller.Game.EquipUnitFromInventory(activeUnit, activeEquipment, slotEquip))
                        {
                            controller.StartCoroutine(PlayEquippedAnimation());
                        }
                        else if (currentEquipment != null
                            && controller.Game.SwapEquipmentBetweenUnitAndInventory(activeUnit, currentEquipment, activeEquipment))
                        {
                            controller.StartCoroutine(PlayEquippedAnimation());
                        }
                    }
                }
            }

            private void EquipmentRewardPanel_OnViewEffectsButtonSelected()
            {
                controller.equipmentRewardPanel.ShowHighlightedEquipmentEffectPanels(!controller.equipmentRewardPanel.IsShowingEquipmentEffectsPanel);
            }

            private void OnConfirm()
            {
                EquipmentRewardPanel_OnButton1Selected();
            }

            private void OnBack()
            {
            }

            private void OnDirectionalInput(Vector2 direction)
            {
                controller.equipmentRewardPanel.ButtonGroup.NavigateTowards(direction);
            }

            /// <summary>
            /// The alternate stick scrolls the unit's equipment info and moves through the
            /// highlighted cell's traits at the same time.
            /// </summary>
            private void OnAltDirectionalInput(Vector2 direction)
            {
                controller.equipmentRewardPanel.UnitEquipmentInfoPanel.ScrollRect.NavigateTowards(direction);
                controller.equipmentRewardPanel.NavigateHighlightedCellTraits(direction);
            }

            private void OnEquipReward()
            {
                EquipmentRewardPanel_OnButton2Selected();
            }

            /// <summary>
            /// Cycling selects the previous or next unit in the squad display, which raises
            /// ChibiSquadDisplay_OnUnitSelected.
            /// </summary>
            private void OnCyclePrevious()
            {
                controller.equipmentRewardPanel.ChibiSquadDisplay.ButtonGroup.SelectPreviousButton();
            }

            private void OnCycleNext()
            {
                controller.equipmentRewardPanel.ChibiSquadDisplay.ButtonGroup.SelectNextButton();
            }

            /// <summary>
            /// Only a different item changes the active equipment. The unit is then re-picked,
            /// keeping the current unit if its slot types fit. The effects panels follow whether
            /// the view-effects button is held, even when the same item is highlighted again.
            /// </summary>
            private void EquipmentRewardPanel_OnEquipmentCellHighlighted(EquipmentRewardPanelCellController equipmentCell)
            {
                if (equipmentCell != null && equipmentCell.Equipment != null && controller.equipmentRewardPanel.ActiveEquipment != equipmentCell.Equipment)
                {
                    activeEquipment = equipmentCell.Equipment;
                    activeUnit = GetActiveUnitForActiveEquipment();
                    controller.equipmentRewardPanel.SetReferenceUnit(activeUnit);
                    controller.equipmentRewardPanel.SetActiveEquipment(activeEquipment);
                    controller.equipmentRewardPanel.UpdateViewForActiveEquipment();
                }

                controller.equipmentRewardPanel.ShowHighlightedEquipmentEffectPanels(controller.inputListener.IsViewEquipmentEffectsButtonHeld);
            }

            /// <summary>
            /// A unit picked in the squad display becomes active without a slot check. The equip
            /// path checks the slot before doing anything.
            /// </summary>
            private void ChibiSquadDisplay_OnUnitSelected(Unit unit)
            {
                activeUnit = unit;
                controller.equipmentRewardPanel.SetReferenceUnit(activeUnit);
                controller.equipmentRewardPanel.UpdateViewForActiveEquipment();
            }

            private void EquipButton_OnSelected(NavigableButton button, bool isSelected)
            {
                
            }

            private void CloseButton_OnSelected(NavigableButton button, bool isSelected)
            {
            }

            /// <summary>
            /// The cycle buttons are shown only for schemes other than keyboard and mouse.
            /// </summary>
            private void OnInputSchemeChanged(GameInputScheme inputScheme)
            {
                controller.equipmentRewardPanel.CycleNextButton.SetVisible(inputScheme != GameInputScheme.KeyboardMouse);
                controller.equipmentRewardPanel.CyclePreviousButton.SetVisible(inputScheme != GameInputScheme.KeyboardMouse);
            }

            private void EquipmentRewardPanel_OnHideAnimationComplete()
            {
                GoToNextQueuedRewardState(rewardQueue);
            }

            /// <summary>
            /// Keeps the current unit if it has the required slot type. Otherwise it returns the
            /// first available squad unit that has one, or null when no unit fits.
            /// </summary>
            private Unit GetActiveUnitForActiveEquipment()
            {
                if (activeUnit != null && activeUnit.HasRequiredSlotType(activeEquipment))
                {
                    return activeUnit;
                }

                foreach (Unit unit in controller.Game.PlayerSquad.GetAvailableUnits())
                {
                    if (unit.HasRequiredSlotType(activeEquipment))
                    {
                        return unit;
                    }
                }

                return null;
            }

            /// <summary>
            /// Input is disabled for the whole sequence: the equipped panel shows for 0.7 s, then
            /// there is a 0.2 s pause before the reward panel is hidden, about 0.9 s in total. Exit
            /// enables input again.
            /// </summary>
            private IEnumerator PlayEquippedAnimation()
            {
                controller.inputListener.enabled = false;
                controller.equipmentRewardPanel.ShowEquippedPanel(true);
                yield return Tools.GetPooledWaitForSeconds(0.7f);
                controller.equipmentRewardPanel.ShowEquippedPanel(false);
                yield return Tools.GetPooledWaitForSeconds(0.2f);
                controller.equipmentRewardPanel.SetVisible(false);
            }

            private IEnumerator PlayPutInInventoryAnimation()
            {
                controller.inputListener.enabled = false;
                controller.equipmentRewardPanel.ShowPutInInventoryPanel(true);
                yield return Tools.GetPooledWaitForSeconds(0.7f);
                controller.equipmentRewardPanel.ShowPutInInventoryPanel(false);
                yield return Tools.GetPooledWaitForSeconds(0.2f);
                controller.equipmentRewardPanel.SetVisible(false);
            }
        }

        /// <summary>
        /// Shows one unlocked unit per state. ShowRewards enqueues one of these for each unit
        /// listed by each unit meta unlock. Close input is accepted only after the show animation.
        /// </summary>
        private class UnitMetaUnlockRewardPanelEventState : EventState
        {
            private string unitUnlockID;

            private bool isOpen = false;

            private Queue<EventState> rewardQueue;

            public UnitMetaUnlockRewardPanelEventState(EventController controller, string unitUnlockID, Queue<EventState> rewardQueue) : base(controller)
            {
                this.unitUnlockID = unitUnlockID;
                this.rewardQueue = rewardQueue;
            }

            public override void Enter()
            {
                controller.GameController.ToggleEventInputListener(true);
                controller.unitMetaUnlockRewardPanel.OnShowAnimationComplete += OnShowAnimationComplete;
                controller.unitMetaUnlockRewardPanel.OnHideAnimationComplete += OnHideAnimationComplete;
                controller.unitMetaUnlockRewardPanel.CloseButton.OnSelected += OnCloseButtonSelected;
                controller.inputListener.OnConfirm += OnCloseButtonPressed;
                controller.inputListener.OnBack += OnCloseButtonPressed;
                controller.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                controller.unitMetaUnlockRewardPanel.SetVisible(true);
                controller.unitMetaUnlockRewardPanel.SetUnitID(unitUnlockID);
                controller.unitMetaUnlockRewardPanel.UpdateView();
                OnInputSchemeChanged(controller.inputListener.CurrentInputScheme);
            }

            public override void Exit()
            {
                controller.unitMetaUnlockRewardPanel.OnShowAnimationComplete -= OnShowAnimationComplete;
                controller.unitMetaUnlockRewardPanel.OnHideAnimationComplete -= OnHideAnimationComplete;
                controller.unitMetaUnlockRewardPanel.CloseButton.OnSelected -= OnCloseButtonSelected;
                controller.inputListener.OnConfirm -= OnCloseButtonPressed;
                controller.inputListener.OnBack -= OnCloseButtonPressed;
                controller.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
            }

            void OnShowAnimationComplete()
            {
                isOpen = true;
            }

            void OnHideAnimationComplete()
            {
                GoToNextQueuedRewardState(rewardQueue);
            }

            void OnCloseButtonPressed()
            {
                OnCloseButtonSelected(null, true);
            }

            /// <summary>
            /// A clicked close button is deselected before the panel is hidden. The queue advances
            /// when the panel's hide animation completes.
            /// </summary>
            void OnCloseButtonSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected && isOpen)
                {
                    if (button != null)
                    {
                        button.Select(false);
                    }
                    controller.unitMetaUnlockRewardPanel.SetVisible(false);
                }
            }

            /// <summary>
            /// The close button is highlighted for controller schemes and unhighlighted for
            /// keyboard and mouse.
            /// </summary>
            private void OnInputSchemeChanged(GameInputScheme inputScheme)
            {
                controller.unitMetaUnlockRewardPanel.CloseButton.Highlight(inputScheme != GameInputScheme.KeyboardMouse);
            }
        }

        /// <summary>
        /// Input source for all popup and reward states. Its enabled flag is part of
        /// IsToggledOnAndInputEnabled.
        /// </summary>
        [SerializeField]
        private EventInputListener inputListener = null;

        /// <summary>
        /// ConfigureForEvent chooses between the six popups from here through transitionEventPopup
        /// by stage type. The cutscene state also uses the default and adversary chatter popups
        /// directly.
        /// </summary>
        [SerializeField]
        private DefaultEventPopup defaultEventPopup;

        [SerializeField]
        private ContextSelectionEventPopup contextSelectionEventPopup;

        [SerializeField]
        private HealingSelectionEventPopup healingSelectionEventPopup;

        [SerializeField]
        private ResurrectionEventPopup resurrectionEventPopup;

        [SerializeField]
        private AdversaryChatterEventPopup adversaryChatterEventPopup;

        [SerializeField]
        private TransitionEventPopup transitionEventPopup;

        /// <summary>
        /// Driven by the blockade state and exposed through the BlockadeEventPopup property.
        /// </summary>
        [SerializeField]
        private BlockadeEventPopup blockadeEventPopup;

        [SerializeField]
        private RewardsPanelController rewardsPanelController;

        [SerializeField]
        private UnitLevelUpPanel unitRewardPanel;

        [SerializeField]
        private EquipmentRewardPanelController equipmentRewardPanel;

        [SerializeField]
        private CamaraderieCardRewardPanelController cardRewardPanel;

        [SerializeField]
        private UnitMetaUnlockRewardPanelController unitMetaUnlockRewardPanel;

        /// <summary>
        /// Resource panel shown for the costs of map-blocking Default stages. It is hidden again
        /// when a closing state exits.
        /// </summary>
        [SerializeField]
        private PlayerResourcesPanel playerResourcesPanel;

        /// <summary>
        /// Hold-to-fill skip button used by cutscenes.
        /// </summary>
        [SerializeField]
        private NavigableButton videoPlayerSkipButton;

        /// <summary>
        /// Played by passthrough stages whose selected option heals, unless it is already playing.
        /// </summary>
        [SerializeField]
        private AudioClip squadHealAudio;

        /// <summary>
        /// Base class for every state. GoToState calls DisconnectEvents and Exit on the old state,
        /// then Enter on the new one. The class also provides a coroutine helper on the controller,
        /// a map open and close refresh, the reward queue builder, and Addressables-based event
        /// audio.
        /// </summary>
        private abstract class EventState
        {
            protected EventController controller;

            /// <summary>
            /// The handle, the loading coroutine and the playing clip ID are kept per state
            /// instance. A freshly created state has an invalid handle and therefore no loaded
            /// audio.
            /// </summary>
            private AsyncOperationHandle<AudioClip> audioOperationHandle;
            private Coroutine loadAndPlayAudioCoroutine;
            private string playingAudioID;
            /// <summary>
            /// A default handle is not valid, so this is false until a load has succeeded.
            /// </summary>
            protected bool IsAudioLoaded => audioOperationHandle.IsValid() && audioOperationHandle.Status == AsyncOperationStatus.Succeeded;

            public EventState(EventController controller)
            {
                this.controller = controller;
            }

            public virtual void Enter()
            {
            }

            public virtual void Exit()
            {
            }

            public virtual void DisconnectEvents()
            {
            }

            /// <summary>
            /// Runs the routine on the controller. GoToState does not stop it, so a coroutine from
            /// a replaced state can still call GoToState later.
            /// </summary>
            protected void StartCoroutine(IEnumerator routine)
            {
                controller.StartCoroutine(routine);
            }

            /// <summary>
            /// Only Default stages change the map. A stage that blocks travel closes an open map,
            /// and one that resumes travel opens a closed map, each followed by a wait until the
            /// map is idle. For example, blockMapTravel true with the map already closed skips the
            /// first branch and opens the map only if resumeMapTravel is also true.
            /// </summary>
            protected IEnumerator RefreshForEventStage(EventStage eventStage)
            {
                if (eventStage.Type == EventStage.EventType.Default)
                {
                    if (eventStage.EventStageData.blockMapTravel && controller.MapController.IsOpen)
                    {
                        controller.MapController.Close();
                        while (controller.MapController.IsBusy)
                        {
                            yield return null;
                        }
                    }
                    else if (eventStage.EventStageData.resumeMapTravel && !controller.MapController.IsOpen)
                    {
                        controller.MapController.Open();
                        while (controller.MapController.IsBusy)
                        {
                            yield return null;
                        }
                    }
                }
            }

            /// <summary>
            /// Collects the option's rewards and queues a panel state for each kind, in this order:
            /// resources, equipment, visible camaraderie card, multiple-choice equipment, recruits,
            /// and unit meta unlocks. It then starts the first state and returns true. It returns
            /// false for a null option or when nothing was queued, and the caller then continues on
            /// its own.
            /// </summary>
            protected bool ShowRewards(EventOption eventOption)
            {
                if (eventOption != null)
                {
                    controller.Game.GetRewards(eventOption.EventOptionData.rewards, out ResourceCollection resourceRewards, out List<UnitData> unitRewards, out List<EquipmentData> equipmentRewards, out Dictionary<SRRWGame.UnlockType, List<string>> metaRewards, true);

                    // A single rewarded equipment item is added to the granted equipment list, so
                    // it shows in the same panel.
                    if (eventOption.RewardedEquipment != null)
                    {
                        equipmentRewards.Add(eventOption.RewardedEquipment.EquipmentData);
                    }

                    if (eventOption.RewardedResources != null && !eventOption.RewardedResources.IsZero)
                    {
                        // Extra resources on the option are added to the granted resources before
                        // checking whether the total is zero.
                        resourceRewards += eventOption.RewardedResources;
                    }

                    // Every reward state keeps a reference to this same queue, which is how each
                    // state finds the next one.
                    Queue<EventState> rewardQueue = new Queue<EventState>();
                    
                    if (!resourceRewards.IsZero)
                    {
                        rewardQueue.Enqueue(new RewardsPanelEventState(controller, resourceRewards, null, null, rewardQueue));
                    }
                    
                    if (equipmentRewards.Count > 0)
                    {
                        rewardQueue.Enqueue(new RewardsPanelEventState(controller, null, null, equipmentRewards, rewardQueue));
                    }
                    
                    if (eventOption.RewardedCamaraderieCard != null && !eventOption.RewardedCamaraderieCard.CamaraderieCardData.hidden)
                    {
                        rewardQueue.Enqueue(new CamaraderieCardRewardPanelEventState(controller, eventOption.RewardedCamaraderieCard, eventOption.UnitRewarded, rewardQueue));
                    }

                    if (eventOption.MultipleChoiceEquipment != null)
                    {
                        rewardQueue.Enqueue(new EquipmentRewardPanelEventState(controller, eventOption, eventOption.MultipleChoiceEquipment, rewardQueue));
                    }

                    if (unitRewards.Count > 0)
                    {
                        rewardQueue.Enqueue(new NewRecruitEventState(controller, unitRewards, rewardQueue));
                    }

                    foreach (KeyValuePair<SRRWGame.UnlockType, List<string>> metaUnlock in metaRewards)
                    {
                        if (metaUnlock.Key == SRRWGame.UnlockType.Units)
                        {
                            foreach (string unitUnlockID in metaUnlock.Value)
                            {
                                // One panel is queued per unit listed by each unlock. For example,
                                // one unlock ID listing two units gives two panels.
                                foreach (string slotID in controller.Game.GetMetaUnlockData(unitUnlockID).unlockUnits)
                                {
                                    rewardQueue.Enqueue(new UnitMetaUnlockRewardPanelEventState(controller, slotID, rewardQueue));
                                }
                            }
                        }
                    }

                    if (rewardQueue.Count > 0)
                    {
                        GoToNextQueuedRewardState(rewardQueue);
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// An empty queue ends with a closing state that has no option, which then looks for
            /// the next active event or returns to idle.
            /// </summary>
            protected void GoToNextQueuedRewardState(Queue<EventState> queue)
            {
                if (queue.Count == 0)
                {
                    controller.GoToState(new PopupClosingEventState(controller));
                }
                else
                {
                    controller.GoToState(queue.Dequeue());
                }
            }

            /// <summary>
            /// When a clip is already loaded in this state, the earlier instance is stopped and the
            /// clip plays again. Otherwise a load starts only if none is running or the handle is
            /// invalid, and only when the stage names an audio address.
            /// </summary>
            protected void PlayAudio(EventStage eventStage)
            {
                if (IsAudioLoaded)
                {
                    if (!string.IsNullOrEmpty(playingAudioID))
                    {
                        controller.AudioController.Stop(playingAudioID, 0.2f);
                    }
                    PlayLoadedAudio();
                }
                else if (loadAndPlayAudioCoroutine == null || !audioOperationHandle.IsValid())
                {
                    if (!string.IsNullOrEmpty(eventStage?.EventStageData?.eventAudio))
                    {
                        loadAndPlayAudioCoroutine = controller.StartCoroutine(DoLoadAndPlayAudio(eventStage.EventStageData.eventAudio));
                    }
                }
            }

            protected void StopAndUnloadAudio()
            {
                controller.StartCoroutine(DoStopAndUnloadAudio());
            }

            private void PlayLoadedAudio()
            {
                if (IsAudioLoaded)
                {
                    playingAudioID = controller.AudioController.Play(audioOperationHandle.Result, 1.0f, false,
                                    AudioController.MixerGroup.EventDialogue);
                }
            }

            private IEnumerator DoLoadAndPlayAudio(string audioAddress)
            {
                if (!IsAudioLoaded && !string.IsNullOrEmpty(audioAddress))
                {
                    // Event audio addresses are looked up under the EventAudio/ prefix.
                    audioOperationHandle = Addressables.LoadAssetAsync<AudioClip>("EventAudio/" + audioAddress);
                    yield return audioOperationHandle;
                }
                // Playback happens after loading. PlayLoadedAudio checks the status, so a failed
                // load plays nothing.
                PlayLoadedAudio();
            }

            /// <summary>
            /// Stops the loader, stops the playing clip, and waits the same 0.2 s passed to Stop
            /// before releasing the handle.
            /// </summary>
            private IEnumerator DoStopAndUnloadAudio()
            {
                if (loadAndPlayAudioCoroutine != null)
                {
                    controller.StopCoroutine(loadAndPlayAudioCoroutine);
                }
                if (!string.IsNullOrEmpty(playingAudioID))
                {
                    controller.AudioController.Stop(playingAudioID, 0.2f);
                    yield return Tools.GetPooledWaitForSeconds(0.2f);
                }
                if (audioOperationHandle.IsValid())
                {
                    Addressables.Release(audioOperationHandle);
                }
            }
        }

        /// <summary>
        /// False only for the idle, suppressed and closing states. With no state at all, before
        /// Begin or after a disconnect, none of the type tests match, so it returns true.
        /// </summary>
        public bool IsToggledOn
        {
            get
            {
                return !(state is NoActiveEventState) && !(state is EventsSuppressedState) && !(state is PopupClosingEventState);
            }
        }

        /// <summary>
        /// inputListener.enabled is also turned off during the equipment reward animations.
        /// </summary>
        public bool IsToggledOnAndInputEnabled
        {
            get
            {
                return IsToggledOn && inputListener.enabled;
            }
        }

        public EventInputListener InputListener
        {
            get { return inputListener; }
        }

        /// <summary>
        /// Set by ConfigureForEvent and kept after its popup closes, until the next configuration.
        /// </summary>
        public BaseEventPopup CurrentEventPopup { get; private set; }

        public BlockadeEventPopup BlockadeEventPopup => blockadeEventPopup;

        /// <summary>
        /// False when there is no state.
        /// </summary>
        public bool IsIdle
        {
            get
            {
                return state is NoActiveEventState;
            }
        }

        /// <summary>
        /// When false, blockade stages are resolved by selecting their second option instead of
        /// opening the blockade UI.
        /// </summary>
        public bool AllowBlockadeEvents { get; set; }

        /// <summary>
        /// Maps each popup stage type to its popup. Any other type leaves CurrentEventPopup null.
        /// </summary>
        public void ConfigureForEvent(EventStage eventStage)
        {
            switch (eventStage.Type)
            {
                case EventStage.EventType.Default:
                    CurrentEventPopup = defaultEventPopup;
                    return;
                case EventStage.EventType.ContextSelection:
                    CurrentEventPopup = contextSelectionEventPopup;
                    return;
                case EventStage.EventType.HealingSelection:
                    CurrentEventPopup = healingSelectionEventPopup;
                    return;
                case EventStage.EventType.Resurrection:
                    CurrentEventPopup = resurrectionEventPopup;
                    return;
                case EventStage.EventType.Chatter:
                    CurrentEventPopup = adversaryChatterEventPopup;
                    return;
                case EventStage.EventType.Transition:
                    CurrentEventPopup = transitionEventPopup;
                    return;
                default:
                    CurrentEventPopup = null;
                    return;
            }
        }

        private EventState state;

        /// <summary>
        /// Begin needs both started and connected, so the first state starts only after Start and
        /// the game connection have both happened, in either order.
        /// </summary>
        private bool started = false;

        private bool connected = false;

        /// <summary>
        /// Set in OnDestroy so a disconnect during teardown does not try to switch states after the
        /// state's events have been removed.
        /// </summary>
        private bool destroyed = false;

        void Awake()
        {
            ConnectGameHandlers();
        }

        void Start()
        {
            started = true;
            Begin();
        }

        /// <summary>
        /// The current state's events are disconnected, but its Exit is not called.
        /// </summary>
        void OnDestroy()
        {
            destroyed = true;
            if (state != null)
            {
                state.DisconnectEvents();
            }
            DisconnectGameHandlers();
        }

        protected override void OnGameConnected(SRRWGame game)
        {
            connected = true;
            Begin();
        }

        /// <summary>
        /// Switches to no state. This runs DisconnectEvents and Exit on the current state and
        /// leaves the controller with no state until Begin runs again.
        /// </summary>
        protected override void OnGameDisconnected(SRRWGame game)
        {
            if (destroyed)
            {
                return;
            }

            GoToState(null);
        }

        /// <summary>
        /// Each call made after both flags are set replaces the current state with a new idle
        /// state, for example when the game connects again after a disconnect.
        /// </summary>
        private void Begin()
        {
            if (started && connected)
            {
                GoToState(new NoActiveEventState(this));
            }
        }

        /// <summary>
        /// The old state is disconnected before it exits, and the field is assigned before Enter.
        /// The idle state checks controller.state, so it must see itself as current. Enter may call
        /// GoToState again, as the idle state does for an active event and the closing state does
        /// with no visible popup; the nested call then exits the state that was just entering.
        /// </summary>
        private void GoToState(EventState next)
        {
            if (state != null)
            {
                state.DisconnectEvents();
                state.Exit();
            }
            state = next;
            if (state != null)
            {
                state.Enter();
            }
        }
    }
}
