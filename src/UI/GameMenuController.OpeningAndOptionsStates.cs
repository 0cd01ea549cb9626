/*
 * Holds several nested states of GameMenuController's menu state machine, which the controller
 * enters and leaves through GoToState or TransitionTo. The opening state captures the last game
 * frame as the menu background and hides the world. When the content show animation ends, it picks
 * the first real state from the pause context and the controller's flags. The options state runs
 * its own substate machine and swaps tab panels only after the previous panel stops animating.
 * Equipment coroutines lock input while purchase or sale popups play, and the formation and
 * exit-dialog states map input to view controls and route back to the top menu.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Rewired;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public partial class GameMenuController : GameMonoBehaviour
    {
        /// <summary>
        /// The opening state opens the menu and transition to one of the default states.
        /// </summary>
        private class GameMenuOpeningState : GameMenuState
        {
            public GameMenuOpeningState(GameMenuController controller) : base(controller) { }

            /// <summary>
            /// The content root's show-animation event is hooked before the coroutine starts,
            /// because that event is what moves the menu on to its first real state. Input-scheme
            /// tracking is also connected here, and both are undone in Exit.
            /// </summary>
            public override void Enter()
            {
                ConnectToInputSchemeChanges();
                controller.view.ContentRoot.OnShowAnimationComplete += OnViewShowAnimationComplete;

                controller.StartCoroutine(DoOpeningAnimation());
            }

            /// <summary>
            /// Unsubscribing here means later show animations of the content root no longer call
            /// OnViewShowAnimationComplete once another state has taken over.
            /// </summary>
            public override void Exit()
            {
                DisconnectFromInputSchemeChanges();
                controller.view.ContentRoot.OnShowAnimationComplete -= OnViewShowAnimationComplete;
            }

            /// <summary>
            /// Confirm is anchored left and back right. The bar is shown only when the current
            /// scheme is not keyboard and mouse, so mouse users see no button hints.
            /// </summary>
            protected override void ConfigureButtonInfoBar()
            {
                controller.view.ButtonInfoBar.RemoveAllCells();
                controller.view.ButtonInfoBar.AddCell("UIConfirm", controller.GameController.GetUIString("bibSelect"), ButtonInfoBar.AnchorPosition.Left);
                controller.view.ButtonInfoBar.AddCell("UIBack", controller.GameController.GetUIString("bibExit"), ButtonInfoBar.AnchorPosition.Right);

                // CurrentInputScheme is cast to GameInputScheme for the comparison. The same
                // keyboard-and-mouse test decides hint visibility and default highlights
                // throughout these states.
                controller.view.ButtonInfoBar.SetVisible((ControllerSupport.GameInputScheme)controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
            }

            /// <summary>
            /// This coroutine orchestrates the transition into the game menu. The magic 
            /// that creates the illusion of the menu sliding to the right using a snapshot
            /// of the last game frame is here. Other animations are also coordinated here.
            /// </summary>
            /// <returns></returns>
            private IEnumerator DoOpeningAnimation()
            {
                // Panels that appear later are hidden at once here, so they start hidden before
                // the content root is shown.
                SetStartingState();

                // Skipped when there is no WorldController. The gain is set before the
                // end-of-frame wait, ahead of the screen capture.
                controller.WorldController?.SetActiveCameraNoiseFrequencyGain(0);
                // Unity resumes this coroutine only after the frame has finished rendering, which
                // is the point where reading the screen returns the complete last game frame.
                yield return new WaitForEndOfFrame();

                // Take a snapshot of the game. We'll use it as the base texture for the parallax gameMenu background
                Texture2D gameScreenTexture = controller.GameController.ScreenTransitionController.GetScreenTexture();
                controller.view.SetBackgroundImage(gameScreenTexture);

                // Set up the gameMenu background parallax pan animation
                controller.view.BackgroundPanel.SetVisible(true, 0f);

                // Everything that isn't part of the gameMenu should turn off
                controller.WorldController?.ToggleWorld(false);

                // In combat and the combat prologue the map is left as it is. In every other
                // context it is turned off, and the call is skipped when there is no
                // MapController.
                if (controller.CurrentPauseContext != PauseContext.Combat && controller.CurrentPauseContext != PauseContext.CombatPrologue)
                {
                    controller.MapController?.ToggleMap(false);
                }

                // The content root is shown last. When its show animation completes,
                // OnViewShowAnimationComplete picks the next state.
                controller.view.ContentRoot.SetVisible(true);
            }

            private void SetStartingState()
            {
                // The button info bar is bound to the input listener here, as the options state
                // also does before it adds its cells.
                controller.view.ButtonInfoBar.Configure(controller.inputListener);
                controller.view.SquadPreview.SetVisible(false, 0f);
                controller.view.TopMenuButtons.SetVisible(false, 0f);
                controller.view.DifficultyInfo.SetVisible(false, 0f);
                controller.view.ErrorMessagePopup.Configure(false, true, true);
            }

            /// <summary>
            /// The first matching branch wins: a merchant request with a merchant present, then the
            /// level-up jump, then the title-screen context, then the limited inventory view, and
            /// otherwise the top menu with the resume preview. For example, ShowMerchantIfPossible
            /// set to true with no merchant falls through to the level-up check.
            /// </summary>
            private void OnViewShowAnimationComplete()
            {
                if (controller.ShowMerchantIfPossible && controller.view.EquipmentPanel.Merchant != null)
                {
                    controller.GoToState(new GameMenuEquipmentState(controller, true));
                }
                else if (controller.JumpToLevelUpScreen)
                {
                    controller.GoToState(new GameMenuSquadLevelUpState(controller));
                }
                else if (controller.CurrentPauseContext == PauseContext.TitleScreen)
                {
                    // If we're in the title screen opening for, just jump to the options state, for now.
                    controller.GoToState(new GameMenuOptionsState(controller));
                }
                else if (controller.CurrentPauseContext == PauseContext.LimitedInventoryView)
                {
                    // Opens unit details directly on the unit stored in
                    // limitedInventoryViewStartingUnit.
                    controller.GoToState(new GameMenuUnitDetailsState(controller, controller.limitedInventoryViewStartingUnit));
                }
                else
                {
                    controller.GoToState(new GameMenuTopMenuState(controller, typeof(GameMenuTopMenuState.TopMenuResumePreviewState)));
                }
            }
        }

        /// <summary>
        /// The game's menu is closed.
        /// </summary>
        private class GameMenuHiddenState : GameMenuState
        {
            public GameMenuHiddenState(GameMenuController controller) : base(controller) { }

            /// <summary>
            /// Turns off the game menu's input listener and resets the pause context to None, so
            /// any state entered later sees None until the context is set again.
            /// </summary>
            public override void Enter()
            {
                controller.GameController.ToggleGameMenuInputListener(false);
                controller.CurrentPauseContext = PauseContext.None;

            }

            /// <summary>
            /// Leaving the hidden state is what turns the menu input listener back on.
            /// </summary>
            public override void Exit()
            {
                controller.GameController.ToggleGameMenuInputListener(true);
            }
        }

        private partial class GameMenuOptionsState : GameMenuState
        {
            /// <summary>
            /// The active options tab substate. It is null before the panel finishes its show
            /// animation and during a tab change. OnBack and OnDirectionalInput test its type to
            /// route input to an open graphics dropdown.
            /// </summary>
            public OptionsState Substate { get; private set; }

            public GameMenuOptionsState(GameMenuController controller) : base(controller) { }

            public override void Enter()
            {
                controller.view.OptionsPanel.SetVisible(true);
                // The default tab is selected before ConnectToTabGroupEvents attaches the tab
                // handlers, so this selection is not routed to TransitionToSubstate. The first
                // substate comes from OnShowAnimationComplete instead.
                controller.view.OptionsPanel.TabButtonGroup.SelectDefaultButton();
                controller.view.OptionsPanel.OnShowAnimationComplete += OnShowAnimationComplete;

                ConnectToTabGroupEvents();

                // Start with all options hidden
                controller.view.OptionsPanel.AudioOptionsController.SetVisible(false, 0f);
                controller.view.OptionsPanel.LanguageOptionsController.SetVisible(false, 0f);
                controller.view.OptionsPanel.GraphicsOptionsController.SetVisible(false, 0f);
                controller.view.OptionsPanel.GameplayOptionsController.SetVisible(false, 0f);
                controller.view.OptionsPanel.UserSettingsOptionsController.SetVisible(false, 0f);

                // Start options tabs unhighlighted
                controller.view.OptionsPanel.TabButtonGroup.UnhighlightAllButtons(false);

                //// Only show the language selector if we're at the title screen
                controller.view.OptionsPanel.LanguageOptionsButton.SetVisible(controller.CurrentPauseContext == PauseContext.TitleScreen);

                //// Only show special xbox settings
                controller.view.OptionsPanel.UserSettingsOptionsButton.SetVisible(isXboxOne);

                //// Enable PC-specific configurables if we're on a PC
                controller.view.OptionsPanel.GraphicsOptionsController.EnablePCOnlyControls(isPC, controller.CurrentPauseContext);
                // Switch-specific graphics controls are disabled through isSwitch. Both the
                // graphics and gameplay controllers also receive the pause context alongside isPC.
                controller.view.OptionsPanel.GraphicsOptionsController.DisableNonSwitchControls(isSwitch);
                controller.view.OptionsPanel.GameplayOptionsController.EnablePCOnlyControls(isPC, controller.CurrentPauseContext);

                // Hints are configured here only for controller schemes. With keyboard and mouse,
                // the bar is left as the previous state set it.
                if ((ControllerSupport.GameInputScheme)controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    ConfigureButtonInfoBar();
                }
            }

            /// <summary>
            /// The active substate is exited first through GoToSubstate(null), so its own Exit runs
            /// while the options panel is still connected and visible.
            /// </summary>
            public override void Exit()
            {
                GoToSubstate(null);
                controller.view.OptionsPanel.OnShowAnimationComplete -= OnShowAnimationComplete;
                DisconnectFromTabGroupEvents();
                controller.view.OptionsPanel.SetVisible(false);

                // I really hate the next line and wish there was a better way
                controller.inputListener.IsUIActive = true;
            }

            /// <summary>
            /// Binds the bar to the input listener, then rebuilds its cells. The previous-tab cell
            /// has no text of its own, so the cycle-tabs label sits on the next-tab cell beside it
            /// on the left.
            /// </summary>
            protected override void ConfigureButtonInfoBar()
            {
                controller.view.ButtonInfoBar.Configure(controller.InputListener);

                controller.view.ButtonInfoBar.RemoveAllCells();
                controller.view.ButtonInfoBar.AddCell("UICyclePrevious", null, ButtonInfoBar.AnchorPosition.Left);
                controller.view.ButtonInfoBar.AddCell("UICycleNext", controller.GameController.GetUIString("bibCycleTabs"), ButtonInfoBar.AnchorPosition.Left);
                controller.view.ButtonInfoBar.AddCell("UIBack", controller.GameController.GetUIString("bibBack"), ButtonInfoBar.AnchorPosition.Right);
            }

            /// <summary>
            /// The back sound plays in every branch. An open graphics dropdown takes priority and
            /// is closed while the options state stays active. Otherwise the title screen closes
            /// the whole menu, and any other context returns to the top menu with the options
            /// preview.
            /// </summary>
            protected override void OnBack()
            {
                controller.AudioController.Play(controller.AudioController.DefaultBackOrCancelClip, 1.0f, false, AudioController.MixerGroup.UI);

                // If we're currently on the graphics options state, are scrolling through a dropdown, and press
                // the back button, close the dropdown instead of transitioning the state.
                if (Substate is GraphicsOptionsState && controller.view.OptionsPanel.GraphicsOptionsController.IsADropDownVisible)
                {
                    controller.view.OptionsPanel.GraphicsOptionsController.CloseActiveDropdownAndNavigateToRoot();
                }
                else if (controller.CurrentPauseContext == PauseContext.TitleScreen)
                {
                    controller.Toggle(false);
                }
                else
                {
                    controller.TransitionTo(new GameMenuTopMenuState(controller, typeof(GameMenuTopMenuState.TopMenuOptionsPreviewState)));
                }
            }

            /// <summary>
            /// Confirm activates whichever options-panel button is highlighted, whatever tab is
            /// active.
            /// </summary>
            protected override void OnConfirm()
            {
                controller.view.OptionsPanel.ButtonCollection.SelectHighlightedButton();
            }

            /// <summary>
            /// Uses the same dropdown test as OnBack. While a graphics dropdown is open, directions
            /// move within its list; otherwise they move the highlight across the options panel
            /// buttons.
            /// </summary>
            protected override void OnDirectionalInput(Vector2 input)
            {
                if (Substate is GraphicsOptionsState && controller.view.OptionsPanel.GraphicsOptionsController.IsADropDownVisible)
                {
                    controller.view.OptionsPanel.GraphicsOptionsController.NavigateDropdownTowards(input);
                }
                else
                {
                    controller.view.OptionsPanel.ButtonCollection.NavigateTowards(input);
                }
            }

            protected override void OnCycleNext()
            {
                controller.view.OptionsPanel.CycleNextTab();
            }

            protected override void OnCyclePrevious()
            {
                controller.view.OptionsPanel.CyclePreviousTab();
            }

            /// <summary>
            /// Exits the current substate, starts its TransitionOut, and clears Substate at once so
            /// no input is routed to it. The next substate is entered only after the panel
            /// animations finish. Nothing cancels an earlier pending wait, so a second tab change
            /// during the animation leaves two waits that each call GoToSubstate in turn.
            /// </summary>
            protected void TransitionToSubstate(OptionsState next)
            {
                if (Substate != null)
                {
                    Substate.Exit();
                    Substate.TransitionOut();
                    Substate = null;
                }

                controller.StartCoroutine(DoWaitForTransitionEnd(next));
            }

            /// <summary>
            /// Switches immediately, with no wait: it exits the old substate, stores next and
            /// enters it. Passing null only exits and clears, which is how Exit shuts down the
            /// active tab.
            /// </summary>
            protected void GoToSubstate(OptionsState next)
            {
                if (Substate != null)
                {
                    Substate.Exit();
                }

                Substate = next;

                if (Substate != null)
                {
                    Substate.Enter();
                }
            }

            /// <summary>
            /// Each tab button is routed to a handler that builds a new substate. These
            /// subscriptions last only between Enter and Exit.
            /// </summary>
            private void ConnectToTabGroupEvents()
            {
                controller.view.OptionsPanel.AudioOptionsButton.OnSelected += OptionsPanel_OnAudioOptionsButtonSelected;
                controller.view.OptionsPanel.GraphicsOptionsButton.OnSelected += OptionsPanel_OnGraphicsButtonSelected;
                controller.view.OptionsPanel.GameplayOptionsButton.OnSelected += OptionsPanel_OnGameplayButtonSelected;
                controller.view.OptionsPanel.LanguageOptionsButton.OnSelected += OptionsPanel_OnLanguageOptionsButtonSelected;
                controller.view.OptionsPanel.UserSettingsOptionsButton.OnSelected += OptionsPanel_OnUserSettingsOptionsButtonSelected;
            }

            private void DisconnectFromTabGroupEvents()
            {
                controller.view.OptionsPanel.AudioOptionsButton.OnSelected -= OptionsPanel_OnAudioOptionsButtonSelected;
                controller.view.OptionsPanel.GraphicsOptionsButton.OnSelected -= OptionsPanel_OnGraphicsButtonSelected;
                controller.view.OptionsPanel.GameplayOptionsButton.OnSelected -= OptionsPanel_OnGameplayButtonSelected;
                controller.view.OptionsPanel.LanguageOptionsButton.OnSelected -= OptionsPanel_OnLanguageOptionsButtonSelected;
                controller.view.OptionsPanel.UserSettingsOptionsButton.OnSelected -= OptionsPanel_OnUserSettingsOptionsButtonSelected;
            }

            /// <summary>
            /// Only events with isSelected set to true start a change, so the deselection of the
            /// previously active tab is ignored. The other tab handlers below follow the same rule.
            /// </summary>
            private void OptionsPanel_OnUserSettingsOptionsButtonSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    TransitionToSubstate(new UserOptionsState(this));
                }
            }

            private void OptionsPanel_OnLanguageOptionsButtonSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    TransitionToSubstate(new LanguageOptionsState(this));
                }
            }

            private void OptionsPanel_OnGraphicsButtonSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    // A new GraphicsOptionsState instance is created on every selection rather
                    // than reused.
                    TransitionToSubstate(new GraphicsOptionsState(this));
                }
            }

            private void OptionsPanel_OnGameplayButtonSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    TransitionToSubstate(new GameplayOptionsState(this));
                }
            }

            private void OptionsPanel_OnAudioOptionsButtonSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    TransitionToSubstate(new AudioOptionsState(this));
                }
            }

            /// <summary>
            /// Polls once per frame, by yielding null, until no options panel is animating, then
            /// enters next. If nothing is animating, the loop never yields and next is entered
            /// straight away inside the StartCoroutine call.
            /// </summary>
            private IEnumerator DoWaitForTransitionEnd(OptionsState next)
            {
                while (controller.view.OptionsPanel.IsAPanelAnimating())
                {
                    yield return null;
                }

                GoToSubstate(next);
            }

            /// <summary>
            /// Graphics is the opening tab. Once the panel's show animation ends, its substate is
            /// entered directly, with no wait on other panel animations.
            /// </summary>
            private void OnShowAnimationComplete()
            {
                GoToSubstate(new GraphicsOptionsState(this));
            }

            public partial class AudioOptionsState : OptionsState
            {
                /// <summary>
                /// The three slider bars are looked up once in the constructor from the audio
                /// options controller and reused in Enter.
                /// </summary>
                private NavigableSliderBar masterSliderBar;
                private NavigableSliderBar musicSliderBar;
                private NavigableSliderBar sfxSliderBar;

                public AudioOptionsState(GameMenuOptionsState masterState) : base(masterState)
                {
                    masterSliderBar = controller.view.OptionsPanel.AudioOptionsController.MasterAudioSliderBar;
                    musicSliderBar = controller.view.OptionsPanel.AudioOptionsController.MusicAudioSliderBar;
                    sfxSliderBar = controller.view.OptionsPanel.AudioOptionsController.SfxAudioSliderBar;
                }

                /// <summary>
                /// base.Enter runs first. Then the restore-defaults and slider events are hooked
                /// before the audio panel is made visible.
                /// </summary>
                public override void Enter()
                {
                    base.Enter();
                    controller.view.OptionsPanel.AudioOptionsController.RestoreDefaultsButton.OnSelected += RestoreDefaultsButton_OnSelected;
                    masterSliderBar.OnSliderChanged += MasterAudioSliderBar_OnSliderChanged;
                    masterSliderBar.OnSliderReachedMinValue += MasterAudioSliderBar_OnSliderReachedMinValue;
                    musicSliderBar.OnSliderChanged += MusicAudioSliderBar_OnSliderChanged;
                    musicSliderBar.OnSliderReachedMinValue += MusicAudioSliderBar_OnSliderReachedMinValue;
                    sfxSliderBar.OnSliderChanged += SfxAudioSliderBar_OnSliderChanged;
                    sfxSliderBar.OnSliderReachedMinValue += SfxAudioSliderBar_OnSliderReachedMinValue;

                    controller.view.OptionsPanel.AudioOptionsController.SetVisible(true);

                    // Initialize the slider bars for the volume levels
                    if (controller.AudioController != null)
                    {
                        // Levels are read only when an AudioController exists. The (int) cast
                        // drops any fractional part of a level, so 7.9 would set the slider to 7.
                        masterSliderBar.SetSliderValue((int)controller.AudioController.GetMasterAudioLevel());
                        musicSliderBar.SetSliderValue((int)controller.AudioController.GetMasterMusicLevel());
                        sfxSliderBar.SetSliderValue((int)controller.AudioController.GetMasterSFXLevel());
                    }

                    // For controller schemes, the highlight is placed on the master slider inside
                    // the audio button group so navigation starts there. Mouse users get no
                    // initial highlight.
                    if ((ControllerSupport.GameInputScheme)controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                    {
                        controller.view.OptionsPanel.ButtonCollection.NavigateTo(controller.view.OptionsPanel.AudioOptionsController.ButtonGroup, masterSliderBar);
                    }
                }

                /// <summary>
                /// Only hides the audio panel. TransitionToSubstate calls this, then waits while
                /// any options panel is animating before it enters the next tab.
                /// </summary>
                public override void TransitionOut()
                {
                    controller.view.OptionsPanel.AudioOptionsController.SetVisible(false);
                }
            }
        }

        private partial class GameMenuEquipmentState : GameMenuState
        {
            /// <summary>
            /// merchantCell must not be null, and unitEquipmentCell must be set when isBuyAndEquip
            /// is true, because both are dereferenced without checks. UI input is off and events
            /// are detached for the whole sequence, about 1.4 s, or 2.3 s with the equipped popup.
            /// </summary>
            private IEnumerator DoMerchantPurchaseSequence(EquipmentCell merchantCell, EquipmentCell inventoryCell, EquipmentCell unitEquipmentCell, bool isBuyAndEquip = false)
            {
                controller.inputListener.IsUIActive = false;

                DisconnectFromEvents();

                // Both inventories are redrawn from their current Inventory objects, so the moved
                // item appears before the animations play.
                controller.view.EquipmentPanel.InventoryView.ShowInventory(controller.view.EquipmentPanel.InventoryView.Inventory);
                controller.view.EquipmentPanel.MerchantInventoryView.ShowInventory(controller.view.EquipmentPanel.MerchantInventoryView.Inventory);
                controller.view.EquipmentPanel.UnitDetailsBar.RefreshView();
                // Stat deltas are shown only when the merchant cell still holds equipment and
                // there is an active unit. Otherwise the default value is passed and the deltas
                // are off.
                controller.view.EquipmentPanel.UnitDetailsBar.ShowStatDeltas(merchantCell.Equipment != null && ActiveUnit != null, ActiveUnit?.GetStatChangeIfEquipped(merchantCell.Equipment) ?? default);
                // SetEquipment is followed by UpdateView each time so the info panel redraws with
                // the new item.
                controller.view.EquipmentPanel.EquipmentInfoPanelMerchant.SetEquipment(merchantCell.Equipment);
                controller.view.EquipmentPanel.EquipmentInfoPanelMerchant.UpdateView();
                // After a purchase the merchant cell may be empty. In that case its info panel is
                // hidden, its transaction button is set to None and the cell is deselected.
                controller.view.EquipmentPanel.EquipmentInfoPanelMerchant.SetVisible(merchantCell.IsEmpty == false);
                controller.view.EquipmentPanel.EquipmentInfoPanelUnit.SetEquipment(unitEquipmentCell?.Equipment);
                controller.view.EquipmentPanel.EquipmentInfoPanelUnit.UpdateView();
                controller.view.EquipmentPanel.EquipmentInfoPanelUnit.SetVisible(CanShowUnitEquipmentInfoPanel);
                merchantCell.ShowTransactionButton((merchantCell.IsEmpty ? EquipmentCell.TransactionButton.None : EquipmentCell.TransactionButton.Unequip));

                if (merchantCell.IsEmpty)
                {
                    merchantCell.Select(false);
                }

                // With buy-and-equip, the unit's equipment slot plays the equip animation too, in
                // addition to the inventory cell when one is given.
                if (isBuyAndEquip)
                {
                    unitEquipmentCell.PlaySuccessfulEquipAnimation();
                }

                if (inventoryCell != null)
                {
                    inventoryCell.PlaySuccessfulEquipAnimation();
                }

                // The timeline is a 0.5 s pause before the purchased popup, 0.7 s on screen, then
                // a 0.2 s gap. Buy-and-equip adds 0.7 s of the equipped popup and another 0.2 s.
                yield return Tools.GetPooledWaitForSeconds(0.5f);

                controller.view.EquipmentPanel.PurchasedPopup.SetVisible(true);

                yield return Tools.GetPooledWaitForSeconds(0.7f);

                controller.view.EquipmentPanel.PurchasedPopup.SetVisible(false);

                yield return Tools.GetPooledWaitForSeconds(0.2f);

                if (isBuyAndEquip)
                {
                    controller.view.EquipmentPanel.EquippedPopup.SetVisible(true);

                    yield return Tools.GetPooledWaitForSeconds(0.7f);

                    controller.view.EquipmentPanel.EquippedPopup.SetVisible(false);

                    yield return Tools.GetPooledWaitForSeconds(0.2f);
                }

                // Undoes the first two steps of the sequence: IsUIActive returns to true and the
                // handlers are reattached, only after the final wait.
                controller.inputListener.IsUIActive = true;

                ConnectToEvents();
            }

            /// <summary>
            /// Has the same shape as the purchase sequence, for a sale. inventoryCell must not be
            /// null, and merchantCell is optional and animated only when given. Input stays off for
            /// 0.5 + 0.7 + 0.2 = 1.4 s.
            /// </summary>
            private IEnumerator DoMerchantSoldSequence(EquipmentCell merchantCell, EquipmentCell inventoryCell)
            {
                controller.inputListener.IsUIActive = false;

                DisconnectFromEvents();

                controller.view.EquipmentPanel.InventoryView.ShowInventory(controller.view.EquipmentPanel.InventoryView.Inventory);
                controller.view.EquipmentPanel.MerchantInventoryView.ShowInventory(controller.view.EquipmentPanel.MerchantInventoryView.Inventory);
                controller.view.EquipmentPanel.EquipmentInfoPanelInventory.SetEquipment(inventoryCell.Equipment);
                controller.view.EquipmentPanel.EquipmentInfoPanelInventory.UpdateView();
                controller.view.EquipmentPanel.EquipmentInfoPanelInventory.SetVisible(inventoryCell.IsEmpty == false);
                // An emptied inventory cell gets no button and is deselected. A filled one offers
                // Sell in merchant mode and Equip otherwise.
                inventoryCell.ShowTransactionButton((inventoryCell.IsEmpty ? EquipmentCell.TransactionButton.None : (isMerchantMode ? EquipmentCell.TransactionButton.Sell : EquipmentCell.TransactionButton.Equip)));

                if (inventoryCell.IsEmpty)
                {
                    inventoryCell.Select(false);
                }

                if (merchantCell != null)
                {
                    merchantCell.PlaySuccessfulEquipAnimation();
                }

                yield return Tools.GetPooledWaitForSeconds(0.5f);

                controller.view.EquipmentPanel.SoldPopup.SetVisible(true);

                yield return Tools.GetPooledWaitForSeconds(0.7f);

                controller.view.EquipmentPanel.SoldPopup.SetVisible(false);

                yield return Tools.GetPooledWaitForSeconds(0.2f);

                controller.inputListener.IsUIActive = true;

                ConnectToEvents();
            }

            /// <summary>
            /// Rebuilds the list of available squad units that have a slot type for
            /// referenceEquipment; with no reference equipment the list stays empty. The index is
            /// reset to 0, the first match in GetAvailableUnits order, or to -1 when no unit
            /// qualifies. For example, four available units where only the third qualifies give a
            /// one-entry list and index 0.
            /// </summary>
            private void UpdateUnitsWhoCanEquip()
            {
                unitsWhoCanEquip.Clear();

                if (referenceEquipment != null)
                {
                    var units = controller.Game.PlayerSquad.GetAvailableUnits();

                    foreach (var unit in units)
                    {
                        if (unit.HasRequiredSlotType(referenceEquipment))
                        {
                            unitsWhoCanEquip.Add(unit);
                        }
                    }
                }

                activeUnitIndex = unitsWhoCanEquip.Count > 0 ? 0 : -1;
            }

            /// <summary>
            /// Redraws every part of the equipment panel that depends on the active unit.
            /// ChibiSquad_OnUnitSelected calls it after changing activeUnitIndex.
            /// </summary>
            private void UpdateViewForCurrentActiveUnit()
            {
                ResetEquipmentPanelScrollPositions();

                // With an active unit, referenceEquipment is read for its required slot, so this
                // branch needs reference equipment to be set.
                if (ActiveUnit != null)
                {
                    controller.view.EquipmentPanel.UnitDetailsBar.SetUnit(ActiveUnit);
                    controller.view.EquipmentPanel.UnitDetailsBar.RefreshView();
                    controller.view.EquipmentPanel.UnitDetailsBar.SetVisible(true);
                    controller.view.EquipmentPanel.UnitDetailsBar.HighlightAndEnableEquipmentSlot(referenceEquipment.RequiredEquipmentSlot);
                    controller.view.EquipmentPanel.UnitDetailsBar.ShowStatDeltas(referenceEquipment != null, ActiveUnit.GetStatChangeIfEquipped(referenceEquipment));
                }
                else
                {
                    // With no active unit, all slots are unhighlighted and the details bar is
                    // hidden.
                    controller.view.EquipmentPanel.UnitDetailsBar.UnhighlightAndEnableAllEquipmentSlots(false);
                    controller.view.EquipmentPanel.UnitDetailsBar.SetVisible(false);
                }

                // The no-unit panel appears only when there is equipment to compare but no unit is
                // active, as after UpdateUnitsWhoCanEquip finds no candidates.
                controller.view.EquipmentPanel.NoUnitCanEquipPanel.SetVisible(ActiveUnit == null && referenceEquipment != null);
                controller.view.EquipmentPanel.EquipmentInfoPanelUnit.SetVisible(CanShowUnitEquipmentInfoPanel);

                // The info panels take the selected cells' equipment, or null when no cell is
                // selected, and compare it against the active unit, which may also be null.
                controller.view.EquipmentPanel.EquipmentInfoPanelInventory.SetEquipment(selectedInventoryEquipmentCell?.Equipment);
                controller.view.EquipmentPanel.EquipmentInfoPanelInventory.SetReferenceUnit(ActiveUnit);
                controller.view.EquipmentPanel.EquipmentInfoPanelInventory.UpdateView();

                controller.view.EquipmentPanel.EquipmentInfoPanelMerchant.SetEquipment(selectedMerchantEquipmentCell?.Equipment);
                controller.view.EquipmentPanel.EquipmentInfoPanelMerchant.SetReferenceUnit(ActiveUnit);
                controller.view.EquipmentPanel.EquipmentInfoPanelMerchant.UpdateView();

                controller.view.EquipmentPanel.ChibiSquad.ShowEquippableIndicators(referenceEquipment);
                controller.view.EquipmentPanel.ChibiSquad.SetUnitsPotentiallyActiveIfCanEquip(referenceEquipment);
                controller.view.EquipmentPanel.ChibiSquad.SetOnlyOneActiveUnit(ActiveUnit);
            }

            /// <summary>
            /// A normalized position of (0, 1) is the top-left of a Unity ScrollRect, so each info
            /// panel starts scrolled to the top of its content.
            /// </summary>
            private void ResetEquipmentPanelScrollPositions()
            {
                controller.view.EquipmentPanel.EquipmentInfoPanelInventory.ScrollRect.scrollRect.normalizedPosition = new Vector2(0, 1);
                controller.view.EquipmentPanel.EquipmentInfoPanelMerchant.ScrollRect.scrollRect.normalizedPosition = new Vector2(0, 1);
                controller.view.EquipmentPanel.EquipmentInfoPanelUnit.ScrollRect.scrollRect.normalizedPosition = new Vector2(0, 1);
            }

            /// <summary>
            /// if player changed approved unit, update the highlight visual and tooltip visuals
            /// </summary>
            /// <param name="unit"></param>
            private void ChibiSquad_OnUnitSelected(Unit unit)
            {
                // Ignored when the chosen unit is null, already active, or not in the list, or
                // when fewer than two units can equip, since then there is nothing to switch to.
                // IndexOf gives the new position; for example, choosing the second candidate sets
                // index 1.
                if (unit != null && ActiveUnit != unit && unitsWhoCanEquip.Count > 1 && unitsWhoCanEquip.Contains(unit))
                {
                    activeUnitIndex = unitsWhoCanEquip.IndexOf(unit);
                    UpdateViewForCurrentActiveUnit();
                }
            }
        }

        /// <summary>
        /// Lets the player reposition squad units across six slots in a front and a back row. The
        /// panel reports requested moves, the squad performs them, and the panel is redrawn when
        /// the squad signals changed positions.
        /// </summary>
        private class GameMenuFormationState : GameMenuState
        {
            /// <summary>
            /// Captured once at construction from controller.Game.PlayerSquad. Requested moves are
            /// applied to this instance.
            /// </summary>
            private Squad playerSquad;

            public GameMenuFormationState(GameMenuController controller) : base(controller)
            {
                this.playerSquad = controller.Game.PlayerSquad;
            }

            /// <summary>
            /// Hooks the squad and panel events, then configures the panel and draws it in
            /// reposition mode before showing it.
            /// </summary>
            public override void Enter()
            {
                base.Enter();
                controller.Game.PlayerSquad.OnUnitPositionsChanged += OnUnitPositionsChanged;
                controller.view.FormationPanel.OnChangeUnitPosition += OnChangeUnitPosition;
                controller.view.FormationPanel.Configure(playerSquad);
                controller.view.FormationPanel.UpdateView(RosterUnitSelectPanel.Mode.RepositionUnits, null, null, null);
                controller.view.FormationPanel.SetVisible(true);

                if ((ControllerSupport.GameInputScheme)controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    // For whatever reason, the roster unit selection panel doesn't automatically enable
                    // the default button, so we emulate a navigation action to get it to work.
                    OnDirectionalInput(Vector2.left);
                }
            }

            public override void Exit()
            {
                // Removes the handlers added in Enter, then hides the panel.
                base.Exit();
                controller.Game.PlayerSquad.OnUnitPositionsChanged -= OnUnitPositionsChanged;
                controller.view.FormationPanel.OnChangeUnitPosition -= OnChangeUnitPosition;
                controller.view.FormationPanel.SetVisible(false);
            }

            /// <summary>
            /// Shows only confirm and back hints. As in the opening state, the bar is hidden for
            /// keyboard and mouse.
            /// </summary>
            protected override void ConfigureButtonInfoBar()
            {
                controller.view.ButtonInfoBar.RemoveAllCells();
                controller.view.ButtonInfoBar.AddCell("UIConfirm", controller.Game.GetUIString("bibSelect"), ButtonInfoBar.AnchorPosition.Left);
                controller.view.ButtonInfoBar.AddCell("UIBack", controller.Game.GetUIString("bibBack"), ButtonInfoBar.AnchorPosition.Right);

                controller.view.ButtonInfoBar.SetVisible((ControllerSupport.GameInputScheme)controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
            }

            protected override void OnConfirm()
            {
                controller.view.FormationPanel.ButtonGroup.SelectHighlightedButton();
            }

            protected override void OnBack()
            {
                controller.AudioController.Play(controller.AudioController.DefaultBackOrCancelClip, 1.0f, false, AudioController.MixerGroup.UI);
                controller.TransitionTo(new GameMenuTopMenuState(controller, typeof(GameMenuTopMenuState.TopMenuFormationPreviewState)));
            }

            protected override void OnDirectionalInput(Vector2 input)
            {
                controller.view.FormationPanel.ButtonGroup.NavigateTowards(input);
            }

            /// <summary>
            /// Clears any selection before redrawing, so no unit stays picked on the panel after a
            /// move.
            /// </summary>
            private void OnUnitPositionsChanged()
            {
                controller.view.FormationPanel.DeselectAll();
                controller.view.FormationPanel.UpdateView(RosterUnitSelectPanel.Mode.RepositionUnits, null, null, null);
            }

            /// <summary>
            /// Indexes 0 to 2 map to the top, middle and bottom of the front row, and 3 to 5 to the
            /// back row; for example, index 4 moves the unit to the back middle. A null unit or any
            /// other index changes nothing.
            /// </summary>
            private void OnChangeUnitPosition(Unit unit, int index)
            {
                if (unit != null)
                {
                    switch (index)
                    {
                        case 0: playerSquad.MoveUnitToFrontTop(unit); break;
                        case 1: playerSquad.MoveUnitToFrontMiddle(unit); break;
                        case 2: playerSquad.MoveUnitToFrontBottom(unit); break;
                        case 3: playerSquad.MoveUnitToBackTop(unit); break;
                        case 4: playerSquad.MoveUnitToBackMiddle(unit); break;
                        case 5: playerSquad.MoveUnitToBackBottom(unit); break;
                    }
                }
            }
        }

        /// <summary>
        /// Asks whether to leave for the title screen. Option 1 saves and leaves, option 2 returns
        /// to the top menu, and back selects the dialog's right-hand button.
        /// </summary>
        private class GameMenuExitGamePopupState : GameMenuState
        {
            public GameMenuExitGamePopupState(GameMenuController controller) : base(controller) { }

            /// <summary>
            /// The dialog handlers are hooked before ConfigureAndShow. All four texts are localized
            /// strings looked up by key.
            /// </summary>
            public override void Enter()
            {
                base.Enter();

                controller.view.SystemDialog.OnOption1Selected += DialogPopup_OnOption1Selected;
                controller.view.SystemDialog.OnOption2Selected += DialogPopup_OnOption2Selected;

                string title = controller.Game.GetUIString("gameMenuExitGamePopupTitle");
                string message = controller.Game.GetUIString("gameMenuExitGamePopupMessage");
                string option1 = controller.Game.GetUIString("gameMenuExitGamePopupOptionYes");
                string option2 = controller.Game.GetUIString("gameMenuExitGamePopupOptionNo");

                controller.view.SystemDialog.ConfigureAndShow(title, message, option1, option2, null);

                // If we're not using a mouse point, the default option will be the second option
                if ((ControllerSupport.GameInputScheme)controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    controller.view.SystemDialog.HighlightRightButton();
                }
            }

            public override void Exit()
            {
                base.Exit();
                controller.view.SystemDialog.OnOption1Selected -= DialogPopup_OnOption1Selected;
                controller.view.SystemDialog.OnOption2Selected -= DialogPopup_OnOption2Selected;
                controller.view.SystemDialog.SetVisible(false);
            }

            protected override void OnDirectionalInput(Vector2 input)
            {
                controller.view.SystemDialog.ButtonGroup.NavigateTowards(input);
            }

            protected override void OnConfirm()
            {
                controller.view.SystemDialog.ButtonGroup.SelectHighlightedButton();
            }

            /// <summary>
            /// Back does not close the dialog directly. It selects the right-hand button, the same
            /// one highlighted by default for controller schemes.
            /// </summary>
            protected override void OnBack()
            {
                controller.view.SystemDialog.SelectRightButton();
            }

            /// <summary>
            /// The game is auto-saved before the transition to the title scene starts.
            /// </summary>
            private void DialogPopup_OnOption1Selected()
            {
                controller.GameController.AutoSave();
                controller.GameController.TransitionToTitleScene(true);
            }

            private void DialogPopup_OnOption2Selected()
            {
                // Returns to the top menu with the exit-game preview shown.
                controller.TransitionTo(new GameMenuTopMenuState(controller, typeof(GameMenuTopMenuState.TopMenuExitGamePreviewState)));
            }
        }

        /// <summary>
        /// Follows the same flow as the exit-game dialog, with desktop-specific strings; confirming
        /// quits the application instead of loading the title scene.
        /// </summary>
        private class GameMenuExitToDesktopPopupState : GameMenuState
        {
            public GameMenuExitToDesktopPopupState(GameMenuController controller) : base(controller) { }

            public override void Enter()
            {
                base.Enter();

                controller.view.SystemDialog.OnOption1Selected += DialogPopup_OnOption1Selected;
                controller.view.SystemDialog.OnOption2Selected += DialogPopup_OnOption2Selected;

                string title = controller.Game.GetUIString("gameMenuPCExitToDesktopPopupTitle");
                string message = controller.Game.GetUIString("gameMenuPCExitToDesktopPopupMessage");
                string option1 = controller.Game.GetUIString("gameMenuPCExitToDesktopPopupOptionYes");
                string option2 = controller.Game.GetUIString("gameMenuPCExitToDesktopPopupOptionNo");

                controller.view.SystemDialog.ConfigureAndShow(title, message, option1, option2, null);

                // If we're not using a mouse pointer, the default option will be the second option
                if ((ControllerSupport.GameInputScheme)controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    controller.view.SystemDialog.HighlightRightButton();
                }
            }

            public override void Exit()
            {
                base.Exit();
                controller.view.SystemDialog.OnOption1Selected -= DialogPopup_OnOption1Selected;
                controller.view.SystemDialog.OnOption2Selected -= DialogPopup_OnOption2Selected;
                controller.view.SystemDialog.SetVisible(false);
            }

            protected override void OnDirectionalInput(Vector2 input)
            {
                controller.view.SystemDialog.ButtonGroup.NavigateTowards(input);
            }

            protected override void OnConfirm()
            {
                controller.view.SystemDialog.ButtonGroup.SelectHighlightedButton();
            }

            protected override void OnBack()
            {
                controller.view.SystemDialog.SelectRightButton();
            }

            /// <summary>
            /// Saves first because Application.Quit ends the player. In the Unity editor,
            /// Application.Quit is ignored, so only the save takes effect there.
            /// </summary>
            private void DialogPopup_OnOption1Selected()
            {
                controller.GameController.AutoSave();
                Application.Quit();
            }

            private void DialogPopup_OnOption2Selected()
            {
                // Returns to the top menu with the exit-to-desktop preview shown.
                controller.TransitionTo(new GameMenuTopMenuState(controller, typeof(GameMenuTopMenuState.TopMenuPCExitToDesktopPreviewState)));
            }
        }
    }
}
