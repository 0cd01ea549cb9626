/*
 * Runs the in-game options screen as a state machine whose current state is held in one field.
 * Each nested state subscribes to input and view events in Enter and removes them in Exit, so only
 * the current state reacts. Toggle switches between the opening and closing states and raises
 * OnToggled. The opening state waits for the view's show animation before moving to tab selection,
 * and the closing state waits for the hide animation before moving to the hidden state. Sub-states
 * for audio, language and the abandon-rebellion dialog take over input and return to tab selection
 * on back.
 */
using System;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class OptionsController : GameMonoBehaviour
    {
        #region Variables
        /// <summary>
        /// Supplies the tab buttons, sub-panels, system dialog and show/hide completion events that
        /// the states drive.
        /// </summary>
        [SerializeField] private OptionsView view = null;
        /// <summary>
        /// Source of the back, confirm and directional input events. Each state subscribes to them
        /// on Enter and unsubscribes on Exit.
        /// </summary>
        [SerializeField] private OptionsInputListener inputListener = null;
        /// <summary>
        /// The current state. It is null only before Awake and after OnDestroy.
        /// </summary>
        private OptionsScreenState state = null;
        #endregion

        #region Events
        /// <summary>
        /// Raised with true when Toggle starts opening and with false when it starts closing. It is
        /// raised at the start of the transition, not when the animations finish.
        /// </summary>
        public event Action<bool> OnToggled = delegate (bool a) { };
        #endregion

        #region Properties
        public OptionsView View
        {
            get
            {
                return view;
            }
        }

        /// <summary>
        /// Counts the opening, tab-selection and sub-panel states as on. A null state also reads as
        /// on, because neither type test matches null.
        /// </summary>
        public bool IsToggledOn
        {
            get
            {
                return !(state is OptionsScreenHiddenState || state is OptionsScreenClosingState);
            }
        }
        #endregion

        #region Initialization
        /// <summary>
        /// Starts in the hidden state, whose Enter turns the game's options input listener off.
        /// </summary>
        private void Awake()
        {
            GoToState(new OptionsScreenHiddenState(this));
        }

        /// <summary>
        /// Passing null runs the current state's Exit, which removes its event subscriptions, and
        /// leaves no state behind.
        /// </summary>
        private void OnDestroy()
        {
            GoToState(null);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Acts only on a change. Toggle(true) while already on, or Toggle(false) while hidden or
        /// closing, does nothing and raises no event. The closing state counts as off, so
        /// Toggle(true) during the close jumps straight to opening, and the closing state's Exit
        /// turns IsUIActive back on.
        /// </summary>
        public void Toggle(bool enable)
        {
            if (enable == true && IsToggledOn == false)
            {
                GoToState(new OptionsScreenOpeningState(this));
                OnToggled(true);
            }
            else if (enable == false && IsToggledOn == true)
            {
                GoToState(new OptionsScreenClosingState(this));
                OnToggled(false);
            }
        }
        #endregion

        #region State Methods
        /// <summary>
        /// Exit of the old state runs before the field changes, and Enter plus Process run after
        /// it. States call this from inside their own event handlers, so any handler that Exit
        /// fails to remove would keep firing into a state that is no longer current.
        /// </summary>
        private void GoToState(OptionsScreenState next)
        {
            if (state != null)
            {
                state.Exit();
            }

            // Assigned before Enter runs, so the incoming state is already current when its Enter
            // executes.
            state = next;

            if (state != null)
            {
                state.Enter();
                // Process runs once, immediately after Enter, and no state in this class overrides
                // it.
                state.Process();
            }
        }
        #endregion

        #region State Classes
        /// <summary>
        /// Shows a yes/no system dialog. Yes abandons the current mission and closes the options
        /// screen; no or back returns to tab selection.
        /// </summary>
        private class OptionsScreenAbandonRebellionState : OptionsScreenState
        {
            public OptionsScreenAbandonRebellionState(OptionsController controller) : base(controller) { }

            public override void Enter()
            {
                base.Enter();
                controller.inputListener.OnBack += OnBackButtonPressed;
                controller.inputListener.OnConfirm += OnConfirmButtonPressed;
                controller.inputListener.OnDirectionalInput += OnDirectionalInput;
                controller.view.SystemDialog.OnOption1Selected += OnConfirm;
                controller.view.SystemDialog.OnOption2Selected += OnBack;
                // The title, message and both option labels are looked up by key from the game's
                // UI strings before the dialog is configured and shown.
                string title = controller.Game.GetUIString("abandonRebellionPopupTitle");
                string message = controller.Game.GetUIString("abandonRebellionPopupMessage");
                string option1Text = controller.Game.GetUIString("abandonRebellionPopupOptionYes");
                string option2Text = controller.Game.GetUIString("abandonRebellionPopupOptionNo");
                controller.view.SystemDialog.ConfigureAndShow(title, message, option1Text, option2Text);
                // For any scheme other than keyboard and mouse, the default button is highlighted
                // so that confirm input has something to select. With keyboard and mouse, nothing
                // is pre-highlighted.
                if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    controller.view.SystemDialog.ButtonGroup.NavigateToDefaultButton();
                }
            }

            public override void Exit()
            {
                base.Exit();
                controller.inputListener.OnBack -= OnBackButtonPressed;
                controller.inputListener.OnConfirm -= OnConfirmButtonPressed;
                controller.inputListener.OnDirectionalInput -= OnDirectionalInput;
                controller.view.SystemDialog.OnOption1Selected -= OnConfirm;
                controller.view.SystemDialog.OnOption2Selected -= OnBack;
                // Hides the dialog however the state is left, including when OnConfirm closes the
                // whole screen.
                controller.view.SystemDialog.SetVisible(false, 0.2f);
            }

            private void OnBack()
            {
                controller.GoToState(new OptionsScreenWaitForSelectionState(controller));
            }

            private void OnConfirm()
            {
                // Abandons the mission first. Toggle(false) then moves to the closing state, and
                // that transition runs this state's Exit, which hides the dialog.
                controller.Game.AbandonCurrentMission();
                controller.Toggle(false);
            }

            private void OnBackButtonPressed()
            {
                OnBack();
            }

            private void OnConfirmButtonPressed()
            {
                // Confirm input selects the highlighted dialog button, which raises
                // OnOption1Selected or OnOption2Selected and so reaches OnConfirm or OnBack.
                controller.view.SystemDialog.ButtonGroup.SelectHighlightedButton();
            }

            private void OnDirectionalInput(Vector2 input)
            {
                controller.view.SystemDialog.ButtonGroup.NavigateTowards(input);
            }
        }

        /// <summary>
        /// Shows the audio sub-panel and routes navigation and confirm input to its button group
        /// until back is pressed.
        /// </summary>
        private class OptionsScreenAudioOptionsState : OptionsScreenState
        {
            public OptionsScreenAudioOptionsState(OptionsController controller) : base(controller) { }

            public override void Enter()
            {
                base.Enter();
                controller.inputListener.OnBack += OnBackButtonPressed;
                controller.inputListener.OnConfirm += OnConfirmButtonPressed;
                controller.inputListener.OnDirectionalInput += OnDirectionalInput;
                controller.view.AudioOptionsController.SetVisible(true, 0.3f);
            }

            public override void Exit()
            {
                base.Exit();
                controller.inputListener.OnBack -= OnBackButtonPressed;
                controller.inputListener.OnConfirm -= OnConfirmButtonPressed;
                controller.inputListener.OnDirectionalInput -= OnDirectionalInput;
                controller.view.AudioOptionsController.SetVisible(false, 0.2f);
            }

            private void OnBackButtonPressed()
            {
                // Volumes are copied into the player profile only when an audio controller exists.
                // In either case the state then returns to tab selection, and the panel hides in
                // Exit.
                if(controller.AudioController != null)
                {
                    PlayerProfile.SetAudioMasterVolume(controller.AudioController.GetMasterAudioLevel());
                    PlayerProfile.SetMusicMasterVolume(controller.AudioController.GetMasterMusicLevel());
                    PlayerProfile.SetSfxMasterVolume(controller.AudioController.GetMasterSFXLevel());
                }
                controller.GoToState(new OptionsScreenWaitForSelectionState(controller));
            }

            private void OnConfirmButtonPressed()
            {
                controller.view.AudioOptionsController.ButtonGroup.SelectHighlightedButton();
            }

            private void OnDirectionalInput(Vector2 input)
            {
                controller.view.AudioOptionsController.ButtonGroup.NavigateTowards(input);
            }

            private void OnBackButtonSelected(bool isSelected)
            {
                if (isSelected == true)
                {
                    OnBackButtonPressed();
                }
            }
        }

        /// <summary>
        /// Waits for the view's hide animation, then moves to the hidden state.
        /// </summary>
        private class OptionsScreenClosingState : OptionsScreenState
        {
            public OptionsScreenClosingState(OptionsController controller) : base(controller) { }

            public override void Enter()
            {
                base.Enter();
                // IsUIActive stays false for the whole closing state. Exit sets it back to true,
                // including when Toggle(true) interrupts the close.
                controller.inputListener.IsUIActive = false;
                controller.view.OnHideAnimationComplete += OnCloseAnimationComplete;
            }

            public override void Exit()
            {
                base.Exit();
                controller.inputListener.IsUIActive = true;
                controller.view.OnHideAnimationComplete -= OnCloseAnimationComplete;
            }

            private void OnCloseAnimationComplete()
            {
                controller.GoToState(new OptionsScreenHiddenState(controller));
            }
        }

        /// <summary>
        /// Resting state while the screen is not shown.
        /// </summary>
        private class OptionsScreenHiddenState : OptionsScreenState
        {
            public OptionsScreenHiddenState(OptionsController controller) : base(controller) { }

            public override void Enter()
            {
                base.Enter();
                // The options input listener is off while this state is current and is turned back
                // on as soon as any other state replaces it.
                controller.GameController.ToggleOptionsInputListener(false);
            }

            public override void Exit()
            {
                base.Exit();
                controller.GameController.ToggleOptionsInputListener(true);
            }
        }

        /// <summary>
        /// Shows the language sub-panel and applies any language picked on it, while staying open
        /// until back.
        /// </summary>
        private class OptionsScreenLanguageOptionsState : OptionsScreenState
        {
            public OptionsScreenLanguageOptionsState(OptionsController controller) : base(controller) { }

            public override void Enter()
            {
                base.Enter();
                controller.inputListener.OnBack += OnBackButtonPressed;
                controller.inputListener.OnConfirm += OnConfirmButtonPressed;
                controller.inputListener.OnDirectionalInput += OnDirectionalInput;

                // Back is reachable two ways, and both lead to OnBackButtonPressed: the input
                // listener's back event and the panel's own back button.
                controller.view.LanguageOptionsController.OnBackButtonSelected += OnBackButtonPressed;
                controller.view.LanguageOptionsController.OnLanguageButtonSelected += OnLanguageButtonSelected;
                controller.view.LanguageOptionsController.SetVisible(true, 0.3f);
                if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    controller.view.LanguageOptionsController.ButtonGroup.NavigateToDefaultButton();
                }
            }

            public override void Exit()
            {
                base.Exit();
                controller.inputListener.OnBack -= OnBackButtonPressed;
                controller.inputListener.OnConfirm -= OnConfirmButtonPressed;
                controller.inputListener.OnDirectionalInput -= OnDirectionalInput;

                controller.view.LanguageOptionsController.OnBackButtonSelected -= OnBackButtonPressed;
                controller.view.LanguageOptionsController.OnLanguageButtonSelected -= OnLanguageButtonSelected;
                // Deselects every button in the language group before the panel hides.
                controller.view.LanguageOptionsController.ButtonGroup.DeselectAllButtons(false);
                controller.view.LanguageOptionsController.SetVisible(false, 0.2f);
            }

            private void OnBackButtonPressed()
            {
                controller.GoToState(new OptionsScreenWaitForSelectionState(controller));
            }

            private void OnConfirmButtonPressed()
            {
                controller.view.LanguageOptionsController.ButtonGroup.SelectHighlightedButton();
            }

            private void OnDirectionalInput(Vector2 input)
            {
                controller.view.LanguageOptionsController.ButtonGroup.NavigateTowards(input);
            }

            private void OnBackButtonSelected(bool isSelected)
            {
                if (isSelected == true)
                {
                    OnBackButtonPressed();
                }
            }

            /// <summary>
            /// Picking a language does not leave this state. The display language is changed in
            /// place, and only when a localization controller exists.
            /// </summary>
            private void OnLanguageButtonSelected(string language)
            {
                if (controller.UILocalizationController != null)
                {
                    controller.UILocalizationController.SetDisplayLanguage(language);
                }
            }
        }

        /// <summary>
        /// Waits for the view's show animation before accepting any selection input.
        /// </summary>
        private class OptionsScreenOpeningState : OptionsScreenState
        {
            public OptionsScreenOpeningState(OptionsController controller) : base(controller) { }

            public override void Enter()
            {
                base.Enter();
                controller.view.OnShowAnimationComplete += OnOpenAnimationComplete;
                // Clears all tab highlights. For controller schemes it then highlights the default
                // tab, so confirm has a target once selection starts.
                controller.view.TabButtonGroup.UnhighlightAllButtons(false);
                if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    controller.view.TabButtonGroup.NavigateToDefaultButton();
                }
            }

            public override void Exit()
            {
                base.Exit();
                controller.view.OnShowAnimationComplete -= OnOpenAnimationComplete;
            }

            /// <summary>
            /// No input is subscribed while opening. Input handling begins only once the show
            /// animation completes and the selection state enters.
            /// </summary>
            private void OnOpenAnimationComplete()
            {
                controller.GoToState(new OptionsScreenWaitForSelectionState(controller));
            }
        }

        /// <summary>
        /// Base for the screen states. Being nested, its subclasses can reach the controller's
        /// private fields such as view and inputListener.
        /// </summary>
        private abstract class OptionsScreenState
        {
            protected OptionsController controller = null;
            public OptionsScreenState(OptionsController controller)
            {
                this.controller = controller;
            }

            /// <summary>
            /// Every hook is a no-op by default. This controller calls Exit, Enter and Process
            /// through GoToState, and never calls Suspend or Resume.
            /// </summary>
            public virtual void Enter() { }
            public virtual void Exit() { }
            public virtual void Suspend() { }
            public virtual void Resume() { }
            public virtual void Process() { }
            /// <summary>
            /// Returns the name of the runtime state class.
            /// </summary>
            public virtual string GetStateDebugInfo() { return GetType().Name; }
        }

        /// <summary>
        /// Tab-list state: navigation and confirm act on the tab button group, and back closes the
        /// screen.
        /// </summary>
        private class OptionsScreenWaitForSelectionState : OptionsScreenState
        {
            public OptionsScreenWaitForSelectionState(OptionsController controller) : base(controller) { }

            public override void Enter()
            {
                base.Enter();
                controller.inputListener.OnBack += OnBackButtonPressed;
                controller.inputListener.OnConfirm += OnConfirmButtonPressed;
                controller.inputListener.OnDirectionalInput += OnDirectionalInput;
                // Only the audio and language tab buttons get handlers here.
                controller.view.AudioOptionsButton.OnSelected += OnAudioOptionsButtonSelected;
                controller.view.LanguageOptionsButton.OnSelected += OnLanguageOptionsButtonSelected;
            }

            public override void Exit()
            {
                base.Exit();
                controller.inputListener.OnBack -= OnBackButtonPressed;
                controller.inputListener.OnConfirm -= OnConfirmButtonPressed;
                controller.inputListener.OnDirectionalInput -= OnDirectionalInput;
                controller.view.AudioOptionsButton.OnSelected -= OnAudioOptionsButtonSelected;
                controller.view.LanguageOptionsButton.OnSelected -= OnLanguageOptionsButtonSelected;
            }

            private void OnBackButtonPressed()
            {
                // Back from the tab list closes the whole options screen through Toggle(false).
                controller.Toggle(false);
            }

            private void OnConfirmButtonPressed()
            {
                controller.view.TabButtonGroup.SelectHighlightedButton();
            }

            private void OnDirectionalInput(Vector2 input)
            {
                controller.view.TabButtonGroup.NavigateTowards(input);
            }

            private void OnEnemyHierarchyButtonSelected(bool isSelected)
            {
            }

            private void OnAbandonRebellionButtonSelected(bool isSelected)
            {
                if (isSelected == true)
                {
                    controller.GoToState(new OptionsScreenAbandonRebellionState(controller));
                }
            }

            private void OnRebellionTimelineButtonSelected(bool isSelected)
            {
            }

            /// <summary>
            /// Entering the audio state runs this state's Exit first, so tab input stops. Back
            /// later creates a fresh selection state.
            /// </summary>
            private void OnAudioOptionsButtonSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected == true)
                {
                    controller.GoToState(new OptionsScreenAudioOptionsState(controller));
                }
            }

            private void OnLanguageOptionsButtonSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected == true)
                {
                    controller.GoToState(new OptionsScreenLanguageOptionsState(controller));
                }
            }

            private void OnReturnToGameButtonSelected(bool isSelected)
            {
                if (isSelected == true)
                {
                    OnBackButtonPressed();
                }
            }

            /// <summary>
            /// Autosaves before starting the title-scene transition, so the save happens before the
            /// scene changes.
            /// </summary>
            private void OnSaveAndQuitButtonSelected(bool isSelected)
            {
                if (isSelected == true)
                {
                    controller.GameController.AutoSave();
                    controller.GameController.TransitionToTitleScene(true, false);
                }
            }

            /// <summary>
            /// Goes to the title scene with the same arguments as save-and-quit, but without an
            /// autosave.
            /// </summary>
            private void OnRestartDemoButtonSelected(bool isSelected)
            {
                if (isSelected == true)
                {
                    controller.GameController.TransitionToTitleScene(true, false);
                }
            }
        }
        #endregion
    }
}
