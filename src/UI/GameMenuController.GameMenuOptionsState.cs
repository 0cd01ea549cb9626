/*
 * Defines the substates shown inside the game menu's options screen. Each one is a small state
 * object that reaches the menu controller through its owning GameMenuOptionsState and moves to
 * another substate by handing a freshly constructed instance to masterState.GoToSubstate. The page
 * states (graphics, gameplay, language and the audio page's Exit logic) subscribe to their panel's
 * events in Enter, copy saved PlayerProfile values into the widgets, and on Exit unsubscribe,
 * write widget values back and call PlayerProfile.Save. The confirmation states (change user,
 * graphics, language) do not call the base Enter/Exit. Instead they wire directional, confirm and
 * back input straight to the shared SystemDialog and pick the next substate from the button
 * chosen. Every handler added in an Enter is removed in the matching Exit, so changes must keep
 * those pairs in step.
 */
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Peltetix.SRRW.UI
{
    public partial class GameMenuController : GameMonoBehaviour
    {
        private partial class GameMenuOptionsState : GameMenuState
        {
            /// <summary>
            /// Base for every options substate. It holds only a back-reference to the owning
            /// options state, and derives everything else from it on each access.
            /// </summary>
            public abstract class OptionsState
            {
                /// <summary>
                /// Set once by the constructor and never reassigned, so each substate is tied to
                /// the master state that created it.
                /// </summary>
                protected GameMenuOptionsState masterState;

                /// <summary>
                /// Read through masterState on every access rather than cached, so it always
                /// returns the master's current controller.
                /// </summary>
                protected GameMenuController controller { get { return masterState.controller;} }

                /// <summary>
                /// Returns whichever substate the master currently holds, which is not necessarily
                /// this instance.
                /// </summary>
                protected GameMenuOptionsState.OptionsState state { get { return masterState.Substate; }}

                public OptionsState(GameMenuOptionsState masterState)
                {
                    this.masterState = masterState;
                }

                /// <summary>
                /// Shared setup for the page states: hooks the master's standard navigation and
                /// input-scheme handlers and puts the input listener into UI mode with mouse
                /// cycling off. Overrides that skip base.Enter, as the dialog states do, get none
                /// of this.
                /// </summary>
                public virtual void Enter()
                {
                    masterState.ConnectToStandardNavigationEvents();
                    masterState.ConnectToInputSchemeChanges();
                    controller.inputListener.DisableMouseCycleActions = true;
                    controller.inputListener.IsUIActive = true;
                }

                /// <summary>
                /// Undoes each of the four steps in Enter. Any subclass that calls base.Enter must
                /// also call base.Exit, or the master's navigation handlers stay connected after
                /// the page is gone.
                /// </summary>
                public virtual void Exit()
                {
                    masterState.DisconnectFromStandardNavigationEvents();
                    masterState.DisconnectFromInputSchemeChanges();
                    controller.inputListener.DisableMouseCycleActions = false;
                    controller.inputListener.IsUIActive = false;
                }

                /// <summary>
                /// Default is a no-op. Page states override it to hide their panel; dialog states
                /// leave it empty.
                /// </summary>
                public virtual void TransitionOut()
                {
                
                }

                /// <summary>
                /// Reports the runtime type name, so a GraphicsOptionsState reports
                /// "GraphicsOptionsState" with no extra detail.
                /// </summary>
                public virtual string GetStateDebugInfo()
                {
                    return GetType().Name;
                }
            }

            /// <summary>
            /// Dialog asking whether to change user. It drives the SystemDialog with its own input
            /// handlers instead of the base navigation hookup.
            /// </summary>
            public class ConfirmChangeUserOptionState : OptionsState
            {
                public ConfirmChangeUserOptionState(GameMenuOptionsState masterState)
                    : base(masterState)
                {
                }

                /// <summary>
                /// Subscribes input and dialog handlers first, then fills and shows the dialog,
                /// then sets the initial highlight, and finally triggers an autosave on every
                /// entry.
                /// </summary>
                public override void Enter()
                {
                    // Set here directly because base.Enter is not called. DisableMouseCycleActions
                    // is left untouched by this state.
                    controller.inputListener.IsUIActive = true;
                    controller.inputListener.OnDirectionalInput += InputListener_OnDirectionalInput;
                    controller.inputListener.OnConfirm += InputListener_OnConfirm;
                    controller.inputListener.OnBack += InputListener_OnBack;
                    controller.view.SystemDialog.OnOption1Selected += OnAccept;
                    controller.view.SystemDialog.OnOption2Selected += OnDecline;

                    controller.view.SystemDialog.ConfigureAndShow(controller.GameController.GetUIString("gameMenuChangeUserPopupTitle"), 
                                                                  controller.GameController.GetUIString("gameMenuChangeUserPopupMessage"), 
                    controller.GameController.GetUIString("gameMenuChangeUserPopupOptionYes"), 
                    controller.GameController.GetUIString("gameMenuChangeUserPopupOptionNo"), 
                    null);
                    // Clears any highlight so a keyboard-and-mouse user starts with no preselected
                    // button.
                    controller.view.SystemDialog.ButtonGroup.UnhighlightAllButtons(false);
                    // For any scheme other than KeyboardMouse, a highlighted button is needed so
                    // that directional and confirm presses have a starting point. The right-hand
                    // button is chosen.
                    if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                    {
                        controller.view.SystemDialog.HighlightRightButton();
                    }
                    // Runs after the dialog is shown, whichever answer the user later gives.
                    controller.GameController.AutoSave();
                }

                public override void TransitionOut()
                {
                }

                /// <summary>
                /// Removes exactly the five handlers added in Enter. IsUIActive is not reset here.
                /// </summary>
                public override void Exit()
                {
                    controller.inputListener.OnDirectionalInput -= InputListener_OnDirectionalInput;
                    controller.inputListener.OnConfirm -= InputListener_OnConfirm;
                    controller.inputListener.OnBack -= InputListener_OnBack;
                    controller.view.SystemDialog.OnOption1Selected -= OnAccept;
                    controller.view.SystemDialog.OnOption2Selected -= OnDecline;
                }

                /// <summary>
                /// Back does not close the dialog on its own; it presses the right-hand button, so
                /// its effect is whatever that button's option handler does.
                /// </summary>
                private void InputListener_OnBack()
                {
                    controller.view.SystemDialog.SelectRightButton();
                }

                /// <summary>
                /// Activates whichever button is currently highlighted. After UnhighlightAllButtons
                /// with keyboard and mouse, what happens with nothing highlighted is up to
                /// ButtonGroup.
                /// </summary>
                private void InputListener_OnConfirm()
                {
                    controller.view.SystemDialog.ButtonGroup.SelectHighlightedButton();
                }

                /// <summary>
                /// Moves the highlight within the dialog's button group in the pressed direction.
                /// </summary>
                private void InputListener_OnDirectionalInput(Vector2 direction)
                {
                    controller.view.SystemDialog.ButtonGroup.NavigateTowards(direction);
                }

                /// <summary>
                /// Both answers lead to a new UserOptionsState. Neither handler in this class does
                /// anything else, so accept and decline end the same way here.
                /// </summary>
                private void OnAccept()
                {
                    masterState.GoToSubstate(new GameMenuOptionsState.UserOptionsState(masterState));
                }

                private void OnDecline()
                {
                    masterState.GoToSubstate(new GameMenuOptionsState.UserOptionsState(masterState));
                }
            }

            public partial class AudioOptionsState : OptionsState
            {
                /// <summary>
                /// After the base teardown and unsubscribing from the restore button and from all
                /// six slider events, the three levels are read back from AudioController rather
                /// than from the sliders and stored in the profile. If AudioController is null,
                /// nothing is written or saved.
                /// </summary>
                public override void Exit()
                {
                    base.Exit();
                    controller.view.OptionsPanel.AudioOptionsController.RestoreDefaultsButton.OnSelected -= RestoreDefaultsButton_OnSelected;
                    masterSliderBar.OnSliderChanged -= MasterAudioSliderBar_OnSliderChanged;
                    masterSliderBar.OnSliderReachedMinValue -= MasterAudioSliderBar_OnSliderReachedMinValue;
                    musicSliderBar.OnSliderChanged -= MusicAudioSliderBar_OnSliderChanged;
                    musicSliderBar.OnSliderReachedMinValue -= MusicAudioSliderBar_OnSliderReachedMinValue;
                    sfxSliderBar.OnSliderChanged -= SfxAudioSliderBar_OnSliderChanged;
                    sfxSliderBar.OnSliderReachedMinValue -= SfxAudioSliderBar_OnSliderReachedMinValue;
                    
                    if (controller.AudioController != null)
                    {
                        PlayerProfile.SetAudioMasterVolume(controller.AudioController.GetMasterAudioLevel());
                        PlayerProfile.SetMusicMasterVolume(controller.AudioController.GetMasterMusicLevel());
                        PlayerProfile.SetSfxMasterVolume(controller.AudioController.GetMasterSFXLevel());
                        PlayerProfile.Save();
                    }
                }

                /// <summary>
                /// When the master slider hits its minimum, the level is forced to the fixed value
                /// -80 instead of the slider's own minimum. The music and SFX handlers below do the
                /// same.
                /// </summary>
                private void MasterAudioSliderBar_OnSliderReachedMinValue()
                {
                    if (controller.AudioController != null)
                    {
                        controller.AudioController.SetMasterAudioLevel(-80f);
                    }
                }

                /// <summary>
                /// Passes the slider's integer straight through as the level, with no scaling. A
                /// slider value of 0 sets level 0, the same value restore-defaults uses.
                /// </summary>
                private void MasterAudioSliderBar_OnSliderChanged(int currentValue)
                {
                    if (controller.AudioController != null)
                    {
                        controller.AudioController.SetMasterAudioLevel(currentValue);
                    }
                }

                private void MusicAudioSliderBar_OnSliderReachedMinValue()
                {
                    if (controller.AudioController != null)
                    {
                        controller.AudioController.SetMasterMusicLevel(-80);
                    }
                }

                private void MusicAudioSliderBar_OnSliderChanged(int currentValue)
                {
                    if (controller.AudioController != null)
                    {
                        controller.AudioController.SetMasterMusicLevel(currentValue);
                    }
                }

                private void SfxAudioSliderBar_OnSliderReachedMinValue()
                {
                    if (controller.AudioController != null)
                    {
                        controller.AudioController.SetMasterSFXLevel(-80);
                    }
                }

                private void SfxAudioSliderBar_OnSliderChanged(int currentValue)
                {
                    if (controller.AudioController != null)
                    {
                        controller.AudioController.SetMasterSFXLevel(currentValue);
                    }
                }

                /// <summary>
                /// Only reacts when the button becomes selected, so a deselect event does nothing.
                /// Sliders go to normalized 1 and levels to 0, and the levels are set directly, so
                /// they end at 0 whatever the sliders' own change events do.
                /// </summary>
                private void RestoreDefaultsButton_OnSelected(NavigableButton button, bool isSelected)
                {
                    if (isSelected)
                    {
                        masterSliderBar.SetSliderNormalizedValue(1);
                        musicSliderBar.SetSliderNormalizedValue(1);
                        sfxSliderBar.SetSliderNormalizedValue(1);
                        if (controller.AudioController != null)
                        {
                            controller.AudioController.SetMasterAudioLevel(0);
                            controller.AudioController.SetMasterMusicLevel(0);
                            controller.AudioController.SetMasterSFXLevel(0);
                        }
                    }
                }
            }

            /// <summary>
            /// Graphics page. Platform flags on the master state decide which widgets are loaded
            /// and saved, and display mode or resolution picks are only applied through
            /// ConfirmGraphicsOptionState.
            /// </summary>
            public class GraphicsOptionsState : OptionsState
            {
                public GraphicsOptionsState(GameMenuOptionsState masterState)
                    : base(masterState)
                {

                }

                /// <summary>
                /// Setup order matters: handlers are attached and the panel is shown and given the
                /// input listener before saved values are pushed into the widgets. The confirm
                /// button starts hidden until a mode or resolution is picked.
                /// </summary>
                public override void Enter()
                {
                    base.Enter();

                    controller.view.OptionsPanel.GraphicsOptionsController.OnConfirmButtonSelected += GraphicsOptionsController_OnConfirmButtonSelected;
                    controller.view.OptionsPanel.GraphicsOptionsController.OnDisplayModeButtonSelected += GraphicsOptionsController_OnDisplayModeButtonSelected;
                    controller.view.OptionsPanel.GraphicsOptionsController.OnResolutionButtonSelected += GraphicsOptionsController_OnResolutionButtonSelected;
                    controller.view.OptionsPanel.GraphicsOptionsController.VsyncSlider.OnSliderChanged += VsyncSlider_OnSliderChanged;
                   
                    controller.view.OptionsPanel.GraphicsOptionsController.SetVisible(true);
                    controller.view.OptionsPanel.GraphicsOptionsController.SetInputListener(controller.inputListener);

                    controller.view.OptionsPanel.GraphicsOptionsController.ConfirmButtonContainer.SetActive(false);
                    //Screen shake value
                    controller.view.OptionsPanel.GraphicsOptionsController.SetScreenShakeFillBar(PlayerProfile.GetScreenShakeMultiplier());
                    // PC-only settings. The target framerate row is shown only when the saved
                    // vsync count is 0, which matches VsyncSlider_OnSliderChanged showing it only
                    // at slider value 0.
                    if (masterState.isPC)
                    {
                        //Target Framerate
                        controller.view.OptionsPanel.GraphicsOptionsController.TargetFramerateRoot.SetActive(PlayerProfile.GetVsyncCount() == 0);

                        //Display Mode/Resolution Display
                        controller.view.OptionsPanel.GraphicsOptionsController.RefreshScreenModeAndResolutionView(true);


                        //Vsync Saved Value
                        controller.view.OptionsPanel.GraphicsOptionsController.SetVsyncFillBar(PlayerProfile.GetVsyncCount());
                        //Target Framerate Saved Value
                        controller.view.OptionsPanel.GraphicsOptionsController.SetTargetFramerateFillBar(PlayerProfile.GetTargetFramerate());

                        //Run In Background Saved Value
                        NavigableButton runInBackgroundButton = controller.view.OptionsPanel.GraphicsOptionsController.RunInBackgroundToggle;
                        // Select is called only when the toggle differs from the saved value, so
                        // toggles that already match are not re-selected.
                        if (runInBackgroundButton.IsSelected != PlayerProfile.GetRunInBackground())
                        {
                            runInBackgroundButton.Select(PlayerProfile.GetRunInBackground());
                        }

                        //Show Letterbox Art Saved Value
                        NavigableButton showLetterboxArtButton = controller.view.OptionsPanel.GraphicsOptionsController.ShowLetterboxArtToggle;
                        if (showLetterboxArtButton.IsSelected != PlayerProfile.GetEnableLetterboxArtwork())
                        {
                            showLetterboxArtButton.Select(PlayerProfile.GetEnableLetterboxArtwork());
                        }
                    }

                    // Shadows and post-processing are loaded on every platform except Switch. Exit
                    // saves them under the same condition.
                    if (!masterState.isSwitch)
                    {
                        //Shadows Toggle
                        NavigableButton shadowsButton = controller.view.OptionsPanel.GraphicsOptionsController.ToggleShadowsToggle;
                        if (shadowsButton.IsSelected != PlayerProfile.GetToggleShadows())
                        {
                            shadowsButton.Select(PlayerProfile.GetToggleShadows());
                        }

                        //Post Process Toggle
                        NavigableButton postProcessButton = controller.view.OptionsPanel.GraphicsOptionsController.TogglePostProcessingToggle;
                        if (postProcessButton.IsSelected != PlayerProfile.GetTogglePostProcessing())
                        {
                            postProcessButton.Select(PlayerProfile.GetTogglePostProcessing());
                        }
                    }
                    
                    //Fast forward effect saved value
                    NavigableButton toggleFastForwardEffectButton = controller.view.OptionsPanel.GraphicsOptionsController.ToggleFastForwardEffectToggle;
                    // Loaded on every platform, unlike the PC-only and non-Switch toggles above.
                    if (toggleFastForwardEffectButton.IsSelected != PlayerProfile.GetToggleFastForwardEffect())
                    {
                        toggleFastForwardEffectButton.Select(PlayerProfile.GetToggleFastForwardEffect());
                    }
                    
                    // Gamepad and other non-mouse schemes need focus placed in the display
                    // settings group for navigation to start.
                    if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                    {
                        controller.view.OptionsPanel.ButtonCollection.NavigateTo(controller.view.OptionsPanel.GraphicsOptionsController.DisplaySettingsButtonGroup);
                    }
                }

                /// <summary>
                /// Tears down first, then hides the confirm button, so a mode or resolution picked
                /// but not confirmed is never applied. Values are then saved with the same platform
                /// gates used in Enter, followed by a single PlayerProfile.Save.
                /// </summary>
                public override void Exit()
                {
                    base.Exit();
                    controller.view.OptionsPanel.GraphicsOptionsController.OnConfirmButtonSelected -= GraphicsOptionsController_OnConfirmButtonSelected;
                    controller.view.OptionsPanel.GraphicsOptionsController.OnDisplayModeButtonSelected -= GraphicsOptionsController_OnDisplayModeButtonSelected;
                    controller.view.OptionsPanel.GraphicsOptionsController.OnResolutionButtonSelected -= GraphicsOptionsController_OnResolutionButtonSelected;
                    controller.view.OptionsPanel.GraphicsOptionsController.VsyncSlider.OnSliderChanged -= VsyncSlider_OnSliderChanged;

                    controller.view.OptionsPanel.GraphicsOptionsController.ConfirmButtonContainer.SetActive(false);
                    // Screen shake is saved on every platform.
                    SaveScreenShakeValue(controller.view.OptionsPanel.GraphicsOptionsController.ScreenShakeSlider.CurrentFill);
                    if (masterState.isPC)
                    {
                        SaveVsyncValue(controller.view.OptionsPanel.GraphicsOptionsController.VsyncSlider.CurrentFill);
                        SaveTargetFramerateValue(controller.view.OptionsPanel.GraphicsOptionsController.TargetFramerateSlider.CurrentFill);
                        SaveRunInBackgroundValue(controller.view.OptionsPanel.GraphicsOptionsController.RunInBackgroundToggle.IsSelected);
                        SaveShowLetterboxArt(controller.view.OptionsPanel.GraphicsOptionsController.ShowLetterboxArtToggle.IsSelected);
                    }

                    if (!masterState.isSwitch)
                    {
                        SaveToggleShadowsValue(controller.view.OptionsPanel.GraphicsOptionsController.ToggleShadowsToggle.IsSelected);
                        SaveTogglePostProcessingValue(controller.view.OptionsPanel.GraphicsOptionsController.TogglePostProcessingToggle.IsSelected);
                    }
                    SaveToggleFastForwardEffectValue(controller.view.OptionsPanel.GraphicsOptionsController.ToggleFastForwardEffectToggle.IsSelected);
                    PlayerProfile.Save();
                }

                /// <summary>
                /// Records the pick and refreshes the view without touching Screen. For non-mouse
                /// schemes, focus is returned to the current resolution button. The confirm button
                /// is then revealed so the change can be applied.
                /// </summary>
                private void GraphicsOptionsController_OnResolutionButtonSelected(Resolution resolution)
                {
                    controller.view.OptionsPanel.GraphicsOptionsController.CurrentResolution = resolution;
                    controller.view.OptionsPanel.GraphicsOptionsController.RefreshScreenModeAndResolutionView(false);
                    if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                    {
                        controller.view.OptionsPanel.ButtonCollection.NavigateTo(controller.view.OptionsPanel.GraphicsOptionsController.DisplaySettingsButtonGroup,
                            controller.view.OptionsPanel.GraphicsOptionsController.CurrentResolutionButton);
                    }
                    controller.view.OptionsPanel.GraphicsOptionsController.ConfirmButtonContainer.SetActive(true);
                }

                /// <summary>
                /// Same flow as the resolution handler, but for the display mode, with focus
                /// returned to the display mode button.
                /// </summary>
                private void GraphicsOptionsController_OnDisplayModeButtonSelected(FullScreenMode fullScreenMode)
                {
                    controller.view.OptionsPanel.GraphicsOptionsController.CurrentFullScreenMode = fullScreenMode;
                    controller.view.OptionsPanel.GraphicsOptionsController.RefreshScreenModeAndResolutionView(false);
                    if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                    {
                        controller.view.OptionsPanel.ButtonCollection.NavigateTo(controller.view.OptionsPanel.GraphicsOptionsController.DisplaySettingsButtonGroup,
                            controller.view.OptionsPanel.GraphicsOptionsController.CurrentDisplayModeButton);
                    }
                    controller.view.OptionsPanel.GraphicsOptionsController.ConfirmButtonContainer.SetActive(true);
                }

                /// <summary>
                /// Passes the picked mode and resolution to the confirmation state, which is where
                /// Screen.SetResolution is actually called.
                /// </summary>
                private void GraphicsOptionsController_OnConfirmButtonSelected()
                {
                    masterState.GoToSubstate(new GameMenuOptionsState.ConfirmGraphicsOptionState(masterState,
                        controller.view.OptionsPanel.GraphicsOptionsController.CurrentFullScreenMode,
                        controller.view.OptionsPanel.GraphicsOptionsController.CurrentResolution));
                }

                /// <summary>
                /// Slider value 0 shows the target framerate row and any other value hides it.
                /// Value 0 is also what SaveVsyncValue stores as a vsync count of 0.
                /// </summary>
                private void VsyncSlider_OnSliderChanged(int sliderValue)
                {
                    controller.view.OptionsPanel.GraphicsOptionsController.TargetFramerateRoot.SetActive(sliderValue == 0);
                }

                /// <summary>
                /// Stores the fill as a fraction of the slider maximum. For example, fill 3 with
                /// max 4 stores 0.75. A max of zero or less is treated as 1 to avoid dividing by
                /// zero, so the raw fill is stored.
                /// </summary>
                private void SaveScreenShakeValue(int currentValue)
                {
                    int sliderMaxValue = controller.view.OptionsPanel.GraphicsOptionsController.ScreenShakeSlider.MaxValue;
                    if (sliderMaxValue <= 0)
                    {
                        sliderMaxValue = 1;
                    }
                    PlayerProfile.SetScreenShakeMultiplier((float)currentValue / (float)sliderMaxValue);
                }

                private void SaveToggleShadowsValue(bool currentValue)
                {
                    PlayerProfile.SetToggleShadows(currentValue);
                }

                /// <summary>
                /// Besides storing the flag, this tells the world and map controllers to toggle
                /// post-processing, for whichever of them exist. It runs on every non-Switch
                /// graphics Exit, not only when the value changed.
                /// </summary>
                private void SaveTogglePostProcessingValue(bool currentValue)
                {
                    PlayerProfile.SetTogglePostProcessing(currentValue);
                    if (controller.WorldController != null)
                    {
                        controller.WorldController.TogglePostProcessing();
                    }
                    if (controller.MapController != null)
                    {
                        controller.MapController.TogglePostProcessing();
                    }
                }

                private void SaveToggleFastForwardEffectValue(bool currentValue)
                {
                    PlayerProfile.SetToggleFastForwardEffect(currentValue);
                }

                private void SaveRunInBackgroundValue(bool currentValue)
                {
                    PlayerProfile.SetRunInBackground(currentValue);
                }

                /// <summary>
                /// Besides storing the flag, this applies the letterbox setting at once through
                /// FullViewportUIController.
                /// </summary>
                private void SaveShowLetterboxArt(bool currentValue)
                {
                    PlayerProfile.SetEnableLetterboxArtwork(currentValue);
                    controller.GameController.FullViewportUIController.EnableLetterboxUI(currentValue);
                }

                /// <summary>
                /// Maps the slider index to a stored vsync count: 1 becomes 2, 2 becomes 1, and 0
                /// or any other index becomes 0. For example, index 1 saves 2.
                /// </summary>
                private void SaveVsyncValue(int currentValue)
                {
                    int valueToSave;
                    switch (currentValue)
                    {
                        default:
                            valueToSave = 0;
                            break;
                        case 1:
                            valueToSave = 2;
                            break;
                        case 2:
                            valueToSave = 1;
                            break;
                    }
                    PlayerProfile.SetVsyncCount(valueToSave);
                }

                /// <summary>
                /// Maps the slider index to a framerate. Indices 0 to 5 give 30, 60, 120, 144, 165
                /// and 200, and any other index, such as 6 or -1, gives 1000. For example, index 3
                /// saves 144.
                /// </summary>
                private void SaveTargetFramerateValue(int currentValue)
                {
                    int valueToSave;
                    switch (currentValue)
                    {
                        case 0:
                            valueToSave = 30;
                            break;
                        case 1:
                            valueToSave = 60;
                            break;
                        case 2:
                            valueToSave = 120;
                            break;
                        case 3:
                            valueToSave = 144;
                            break;
                        case 4:
                            valueToSave = 165;
                            break;
                        case 5:
                            valueToSave = 200;
                            break;
                        default:
                            valueToSave = 1000;
                            break;
                    }
                    PlayerProfile.SetTargetFramerate(valueToSave);
                }

                /// <summary>
                /// Hides the graphics panel and closes any open dropdown so none is left showing
                /// over the next page.
                /// </summary>
                public override void TransitionOut()
                {
                    controller.view.OptionsPanel.GraphicsOptionsController.SetVisible(false);
                    controller.view.OptionsPanel.GraphicsOptionsController.CloseAllDropdowns();
                }
            }

            /// <summary>
            /// Applies the chosen display mode and resolution as soon as it is entered, then shows
            /// a countdown dialog. Declining restores the values recorded just before the change.
            /// </summary>
            public class ConfirmGraphicsOptionState : OptionsState
            {
                /// <summary>
                /// The mode and resolution in effect before Enter applied the change;
                /// OnDeclineChange restores these.
                /// </summary>
                private FullScreenMode fullScreenMode;
                private Resolution resolution;
                /// <summary>
                /// The requested mode and resolution, fixed by the constructor.
                /// </summary>
                private FullScreenMode targetFullScreenMode;
                private Resolution targetResolution;
                /// <summary>
                /// Seconds shown in the dialog. Each new instance starts at 15, and DoRevertTimer
                /// lowers it by one per second.
                /// </summary>
                private int secondsCountdown = 15;
                /// <summary>
                /// Kept so that Exit and the accept handler can stop the timer.
                /// </summary>
                private Coroutine countdownCoroutine;

                public ConfirmGraphicsOptionState(GameMenuOptionsState masterState, FullScreenMode fullScreenMode, Resolution resolution)
                    : base(masterState)
                {
                    this.targetFullScreenMode = fullScreenMode;
                    this.targetResolution = resolution;
                }

                public override void Enter()
                {
                    controller.inputListener.IsUIActive = true;
                    controller.inputListener.OnDirectionalInput += InputListener_OnDirectionalInput;
                    controller.inputListener.OnConfirm += InputListener_OnConfirm;
                    controller.inputListener.OnBack += InputListener_OnBack;
                    controller.view.SystemDialog.OnOption1Selected += OnAcceptChange;
                    controller.view.SystemDialog.OnOption2Selected += OnDeclineChange;

                    // The message is formatted with the seconds remaining, 15 on first display,
                    // and DoRevertTimer reformats it with the same template each second.
                    controller.view.SystemDialog.ConfigureAndShow(controller.GameController.GetUIString("graphicsOptionsWarningTitle"), string.Format(controller.GameController.GetUIString("graphicsOptionsWarningMessage"), secondsCountdown.ToString()),
                                                                  controller.GameController.GetUIString("graphicsOptionsWarningConfirmButton"),
                                                                  controller.GameController.GetUIString("graphicsOptionsWarningCancelButton"),
                                                                  null);
                    controller.view.SystemDialog.ButtonGroup.UnhighlightAllButtons(false);

                    // The current values must be captured before SetResolution runs, or decline
                    // would restore the new values.
                    fullScreenMode = Screen.fullScreenMode;
                    resolution = Screen.currentResolution;
                    // Applies the requested mode and resolution immediately, including the
                    // target's refresh rate.
                    Screen.SetResolution(targetResolution.width, targetResolution.height, targetFullScreenMode, targetResolution.refreshRate);
                    // Runs on the controller because this state is not a MonoBehaviour and cannot
                    // host a coroutine itself.
                    countdownCoroutine = controller.StartCoroutine(DoRevertTimer());

                    if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                    {
                        controller.view.SystemDialog.HighlightRightButton();
                    }
                }

                public override void TransitionOut()
                {
                }

                /// <summary>
                /// Unsubscribes the same five handlers added in Enter and stops the timer. The stop
                /// is issued even if the timer already finished or was stopped on accept.
                /// </summary>
                public override void Exit()
                {
                    controller.inputListener.OnDirectionalInput -= InputListener_OnDirectionalInput;
                    controller.inputListener.OnConfirm -= InputListener_OnConfirm;
                    controller.inputListener.OnBack -= InputListener_OnBack;
                    controller.view.SystemDialog.OnOption1Selected -= OnAcceptChange;
                    controller.view.SystemDialog.OnOption2Selected -= OnDeclineChange;

                    controller.StopCoroutine(countdownCoroutine);
                }

                private void InputListener_OnBack()
                {
                    controller.view.SystemDialog.SelectRightButton();
                }

                private void InputListener_OnConfirm()
                {
                    controller.view.SystemDialog.ButtonGroup.SelectHighlightedButton();
                }

                private void InputListener_OnDirectionalInput(Vector2 direction)
                {
                    controller.view.SystemDialog.ButtonGroup.NavigateTowards(direction);
                }

                /// <summary>
                /// Keeps the new display settings, stops the timer and moves to the title scene,
                /// passing false for both arguments.
                /// </summary>
                private void OnAcceptChange()
                {
                    controller.StopCoroutine(countdownCoroutine);
                    controller.GameController.TransitionToTitleScene(false, false);
                }

                /// <summary>
                /// Reapplies the recorded mode, resolution and refresh rate, then returns to a
                /// fresh graphics page.
                /// </summary>
                private void OnDeclineChange()
                {
                    Screen.SetResolution(resolution.width, resolution.height, fullScreenMode, resolution.refreshRate);
                    masterState.GoToSubstate(new GameMenuOptionsState.GraphicsOptionsState(masterState));
                }

                /// <summary>
                /// Each pass waits one second, decrements and redraws the message. Starting from
                /// 15, the dialog shows 14 down to 0, and at 0 the right-hand button is pressed,
                /// the same as a Back press.
                /// </summary>
                private System.Collections.IEnumerator DoRevertTimer()
                {
                    while (secondsCountdown > 0)
                    {
                        yield return Tools.GetPooledWaitForSeconds(1);
                        secondsCountdown--;
                        controller.view.SystemDialog.SetMessageText(string.Format(controller.GameController.GetUIString("graphicsOptionsWarningMessage"), secondsCountdown.ToString()));
                    }
                    controller.view.SystemDialog.SelectRightButton();
                }
            }

            /// <summary>
            /// Confirmation dialog for switching the display language. The language code comes from
            /// LanguageOptionsState.
            /// </summary>
            public class ConfirmLanguageOptionState : OptionsState
            {
                private string selectedLanguageCode;
                public ConfirmLanguageOptionState(GameMenuOptionsState masterState, string languageCode)
                    : base(masterState)
                {
                    selectedLanguageCode = languageCode;
                }

                public override void Enter()
                {
                    controller.inputListener.IsUIActive = true;
                    controller.inputListener.OnDirectionalInput += InputListener_OnDirectionalInput;
                    controller.inputListener.OnConfirm += InputListener_OnConfirm;
                    controller.inputListener.OnBack += InputListener_OnBack;
                    controller.view.SystemDialog.OnOption1Selected += OnAcceptLanguageChange;
                    controller.view.SystemDialog.OnOption2Selected += OnDeclineLanguageChange;

                    controller.view.SystemDialog.ConfigureAndShow(controller.GameController.GetUIString("languageOptionsWarningTitle"),
                                                                  controller.GameController.GetUIString("languageOptionsWarningMessage"),
                                                                  controller.GameController.GetUIString("languageOptionsWarningConfirmButton"),
                                                                  controller.GameController.GetUIString("languageOptionsWarningCancelButton"),
                                                                  null);
                    controller.view.SystemDialog.ButtonGroup.UnhighlightAllButtons(false);

                    if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                    {
                        controller.view.SystemDialog.HighlightRightButton();
                    }
                }

                public override void TransitionOut()
                {
                }

                public override void Exit()
                {
                    controller.inputListener.OnDirectionalInput -= InputListener_OnDirectionalInput;
                    controller.inputListener.OnConfirm -= InputListener_OnConfirm;
                    controller.inputListener.OnBack -= InputListener_OnBack;
                    controller.view.SystemDialog.OnOption1Selected -= OnAcceptLanguageChange;
                    controller.view.SystemDialog.OnOption2Selected -= OnDeclineLanguageChange;
                }

                private void InputListener_OnBack()
                {
                    controller.view.SystemDialog.SelectRightButton();
                }

                private void InputListener_OnConfirm()
                {
                    controller.view.SystemDialog.ButtonGroup.SelectHighlightedButton();
                }

                private void InputListener_OnDirectionalInput(Vector2 direction)
                {
                    controller.view.SystemDialog.ButtonGroup.NavigateTowards(direction);
                }

                /// <summary>
                /// A null or empty code does nothing and leaves the dialog open. Otherwise the
                /// master state is exited, the menu content is hidden and the input listener is
                /// switched off before the language is changed.
                /// </summary>
                private void OnAcceptLanguageChange()
                {
                    if (!string.IsNullOrEmpty(selectedLanguageCode))
                    {
                        masterState.Exit();

                        controller.view.ContentRoot.SetVisible(false);
                        controller.inputListener.IsUIActive = false;
                        controller.inputListener.enabled = false;
                        controller.UILocalizationController.SetDisplayLanguage(selectedLanguageCode);
                    }
                }

                /// <summary>
                /// Declining discards the chosen code and returns to a fresh language page.
                /// </summary>
                private void OnDeclineLanguageChange()
                {
                    masterState.GoToSubstate(new GameMenuOptionsState.LanguageOptionsState(masterState));
                }
            }

            /// <summary>
            /// Gameplay page. Most toggles are only stored on Exit; the gamepad toggle also takes
            /// effect as soon as it is flipped.
            /// </summary>
            public class GameplayOptionsState : OptionsState
            {
                public GameplayOptionsState(GameMenuOptionsState masterState)
                    : base(masterState)
                {

                }

                public override void Enter()
                {
                    base.Enter();
                    // The gamepad toggle is the only widget on this page with a live handler. The
                    // others are read back in Exit.
                    controller.view.OptionsPanel.GameplayOptionsController.DisableGamepadToggle.OnSelected += DisableGamepadToggle_OnSelected;
                    controller.view.OptionsPanel.GameplayOptionsController.SetVisible(true);

                    //Fast forward feature saved value
                    NavigableButton fastForwardButton = controller.view.OptionsPanel.GameplayOptionsController.AlwaysFastForwardInCombatToggle;
                    // As on the graphics page, Select runs only when the widget differs from the
                    // saved value.
                    if (fastForwardButton.IsSelected != PlayerProfile.GetAlwaysFastForwardInCombat())
                    {
                        fastForwardButton.Select(PlayerProfile.GetAlwaysFastForwardInCombat());
                    }
                    //Fast forward feature saved value
                    controller.view.OptionsPanel.GameplayOptionsController.SetFastForwardSpeedFillBar(PlayerProfile.GetFastForwardSpeed());
                    
                    //Always run on Map
                    NavigableButton runOnMapButton = controller.view.OptionsPanel.GameplayOptionsController.AlwaysRunOnMapToggle;
                    if (runOnMapButton.IsSelected != PlayerProfile.GetAlwaysRunOnMap())
                    {
                        runOnMapButton.Select(PlayerProfile.GetAlwaysRunOnMap());
                    }
                    
                    //Instant Camping Animations
                    NavigableButton instantCampingAnimationsButton = controller.view.OptionsPanel.GameplayOptionsController.InstantCampingAnimationsToggle;
                    if (instantCampingAnimationsButton.IsSelected != PlayerProfile.GetInstantCampingAnimations())
                    {
                        instantCampingAnimationsButton.Select(PlayerProfile.GetInstantCampingAnimations());
                    }
                    
                    //Suppress Map Chatter
                    NavigableButton suppressMapChatterButton = controller.view.OptionsPanel.GameplayOptionsController.SuppressMapChatterToggle;
                    if (suppressMapChatterButton.IsSelected != PlayerProfile.GetSuppressMapChatter())
                    {
                        suppressMapChatterButton.Select(PlayerProfile.GetSuppressMapChatter());
                    }

                    // The disable-gamepad toggle is loaded only on PC, and Exit saves it under the
                    // same condition.
                    if (masterState.isPC)
                    {
                        NavigableButton disableGamepadToggle = controller.view.OptionsPanel.GameplayOptionsController.DisableGamepadToggle;
                        if (disableGamepadToggle.IsSelected != PlayerProfile.GetDisableGamepadInput())
                        {
                            disableGamepadToggle.Select(PlayerProfile.GetDisableGamepadInput());
                        }
                    }

                    if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                    {
                        controller.view.OptionsPanel.ButtonCollection.NavigateTo(controller.view.OptionsPanel.GameplayOptionsController.ButtonGroup);
                    }
                }

                /// <summary>
                /// Saves the four toggles and the fast forward speed on every platform and the
                /// gamepad toggle only on PC, then does a single Save. The map's task visibilities
                /// are refreshed after that, so the refresh runs with the profile already updated.
                /// </summary>
                public override void Exit()
                {
                    base.Exit();
                    controller.view.OptionsPanel.GameplayOptionsController.DisableGamepadToggle.OnSelected -= DisableGamepadToggle_OnSelected;
                    SaveAlwaysFastForwardValue(controller.view.OptionsPanel.GameplayOptionsController.AlwaysFastForwardInCombatToggle.IsSelected);
                    SaveAlwaysRunOnMapValue(controller.view.OptionsPanel.GameplayOptionsController.AlwaysRunOnMapToggle.IsSelected);
                    SaveInstantCampingAnimationsValue(controller.view.OptionsPanel.GameplayOptionsController.InstantCampingAnimationsToggle.IsSelected);
                    SaveSuppressMapChatterValue(controller.view.OptionsPanel.GameplayOptionsController.SuppressMapChatterToggle.IsSelected);
                    SaveFastForwardSpeedValue(controller.view.OptionsPanel.GameplayOptionsController.FastForwardSpeedSlider.CurrentFill);

                    if (masterState.isPC)
                    {
                        SaveDisableGamepadInputValue(controller.view.OptionsPanel.GameplayOptionsController.DisableGamepadToggle.IsSelected);
                    }
                    PlayerProfile.Save();
                    
                    if (controller.MapController != null)
                    {
	                    controller.MapController.RefreshAllTaskVisibilities();
                    }
                }
                
                /// <summary>
                /// Inverts the toggle: selected means disabled, so EnableGamepadInput(false). This
                /// takes effect immediately, while the profile value is only written on Exit.
                /// </summary>
                private void DisableGamepadToggle_OnSelected(NavigableButton button, bool isSelected)
                {
                    controller.GameController.ControllerSupport.EnableGamepadInput(!isSelected);
                }

                private void SaveDisableGamepadInputValue(bool currentValue)
                {
                    PlayerProfile.SetDisableGamepadInput(currentValue);
                }

                private void SaveAlwaysFastForwardValue(bool currentValue)
                {
                    PlayerProfile.SetAlwaysFastForwardInCombat(currentValue);
                }
                
                private void SaveAlwaysRunOnMapValue(bool currentValue)
                {
                    PlayerProfile.SetAlwaysRunOnMap(currentValue);
                }

                private void SaveInstantCampingAnimationsValue(bool currentValue)
                {
                    PlayerProfile.SetInstantCampingAnimations(currentValue);
                }

                private void SaveSuppressMapChatterValue(bool currentValue)
                {
                    PlayerProfile.SetSuppressMapChatter(currentValue);
                }

                /// <summary>
                /// Ignores its parameter and reads the slider's CurrentFill again, which is the
                /// same value Exit passes in.
                /// </summary>
                private void SaveFastForwardSpeedValue(int currentValue)
                {
                    PlayerProfile.SetFastForwardSpeed(controller.view.OptionsPanel.GameplayOptionsController.FastForwardSpeedSlider.CurrentFill);
                }

                /// <summary>
                /// Hides the gameplay panel.
                /// </summary>
                public override void TransitionOut()
                {
                    controller.view.OptionsPanel.GameplayOptionsController.SetVisible(false);
                }
            }

            /// <summary>
            /// Language page. Picking a language button opens ConfirmLanguageOptionState rather
            /// than applying the language directly.
            /// </summary>
            public class LanguageOptionsState : OptionsState
            {
                private string selectedLanguageCode;
                public LanguageOptionsState(GameMenuOptionsState masterState)
                    : base(masterState)
                {

                }

                /// <summary>
                /// Attaches the language-selection handler and shows the panel. For non-mouse
                /// schemes, focus is moved into the language button group.
                /// </summary>
                public override void Enter()
                {
                    base.Enter();
                    controller.view.OptionsPanel.LanguageOptionsController.OnLanguageButtonSelected += LanguageOptionsController_OnLanguageButtonSelected;
                    controller.view.OptionsPanel.LanguageOptionsController.SetVisible(true);
                    if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                    {
                        controller.view.OptionsPanel.ButtonCollection.NavigateTo(controller.view.OptionsPanel.LanguageOptionsController.ButtonGroup);
                    }
                }

                public override void TransitionOut()
                {
                    controller.view.OptionsPanel.LanguageOptionsController.SetVisible(false);
                }

                /// <summary>
                /// Removes the handler added in Enter after the base teardown.
                /// </summary>
                public override void Exit()
                {
                    base.Exit();
                    controller.view.OptionsPanel.LanguageOptionsController.OnLanguageButtonSelected -= LanguageOptionsController_OnLanguageButtonSelected;
                }

                /// <summary>
                /// A selection is ignored when UILocalizationController is null. Otherwise the code
                /// is carried into the confirmation state, which applies it only on accept.
                /// </summary>
                private void LanguageOptionsController_OnLanguageButtonSelected(string languageCode)
                {
                    if (controller.UILocalizationController != null)
                    {
                        masterState.GoToSubstate(new GameMenuOptionsState.ConfirmLanguageOptionState(masterState, languageCode));
                    }
                }
            }
        }
    }
}
