/*
 * Game menu states for the score-card browser, the rewind-round confirmation, the squad level-up
 * screen and the user options page. Each state adds its input and view handlers in Enter and
 * removes the same handlers in Exit, so leaving a state drops everything it listened to. The
 * level-up state is itself a small state machine: it waits for its panel to finish animating in,
 * then runs substates through GoToSubstate, which exits the old substate before entering the new
 * one. Substates keep a reference to the master state and reach the menu controller through it.
 */
using System.Collections;
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public partial class GameMenuController : GameMonoBehaviour
    {
        /// <summary>
        /// Browses stored game results plus the results of the run in progress; cycle input pages
        /// through them and back returns to the top menu.
        /// </summary>
        private class GameMenuScoreCardsState : GameMenuState
        {
            public GameMenuScoreCardsState(GameMenuController controller) : base(controller)
            {
            }

            public override void Enter()
            {
                base.Enter();

                var panel = controller.view.ScoreCardsPanel;
                // Mouse clicks on the cycle buttons take the same path as cycle input, through the
                // OnSelected handlers below.
                panel.CyclePreviousButton.OnSelected += CyclePreviousButton_OnSelected;
                panel.CycleNextButton.OnSelected += CycleNextButton_OnSelected;

                // Order matters: the full list is set, the in-progress results are appended, and
                // only then is the most recent result chosen for display.
                panel.SetAllGameResults(controller.Game.GameResults);
                panel.AddInProgressGameResults(controller.Game.GenerateGameResults());
                panel.ShowMostRecentGameResult();
                panel.SetVisible(true);
            }

            /// <summary>
            /// Removes exactly the handlers added in Enter; without this, a later visit would add a
            /// second pair and each click would cycle twice.
            /// </summary>
            public override void Exit()
            {
                base.Exit();

                var panel = controller.view.ScoreCardsPanel;
                panel.CyclePreviousButton.OnSelected -= CyclePreviousButton_OnSelected;
                panel.CycleNextButton.OnSelected -= CycleNextButton_OnSelected;
                panel.SetVisible(false);
            }

            /// <summary>
            /// The bar is rebuilt from empty each time; the previous-page cell has no label of its
            /// own, and the whole bar is visible only when the input scheme is not keyboard and
            /// mouse.
            /// </summary>
            protected override void ConfigureButtonInfoBar()
            {
                controller.view.ButtonInfoBar.RemoveAllCells();
                controller.view.ButtonInfoBar.AddCell("UICyclePrevious", null, ButtonInfoBar.AnchorPosition.Left);
                controller.view.ButtonInfoBar.AddCell("UICycleNext", controller.Game.GetUIString("bibTutorialTakeoverCyclePages"), ButtonInfoBar.AnchorPosition.Left);
                controller.view.ButtonInfoBar.AddCell("UIBack", controller.Game.GetUIString("bibBack"), ButtonInfoBar.AnchorPosition.Right);
                controller.view.ButtonInfoBar.SetVisible(controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
            }

            protected override void OnBack()
            {
                controller.AudioController.Play(controller.AudioController.DefaultBackOrCancelClip, 1.0f, false, AudioController.MixerGroup.UI);
                // Returns to the top menu, passing it the score-card preview state type.
                controller.TransitionTo(new GameMenuTopMenuState(controller, typeof(GameMenuTopMenuState.TopMenuScoreCardsPreviewState)));
            }

            protected override void OnCycleNext()
            {
                controller.view.ScoreCardsPanel.ShowNextGameResult();
            }

            protected override void OnCyclePrevious()
            {
                controller.view.ScoreCardsPanel.ShowPreviousGameResult();
            }

            /// <summary>
            /// Deselecting at once lets the button act as a press that can fire again; deselect
            /// events with isSelected false are ignored.
            /// </summary>
            private void CyclePreviousButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    button.Select(false);
                    OnCyclePrevious();
                }
            }

            /// <summary>
            /// Same one-shot pattern as the previous-page handler, cycling forward instead.
            /// </summary>
            private void CycleNextButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    button.Select(false);
                    OnCycleNext();
                }
            }
        }

        /// <summary>
        /// Yes/no dialog for rewinding the round: option 1 closes the menu and rewinds combat,
        /// option 2 goes back to the top menu with its rewind-round preview.
        /// </summary>
        private class GameMenuRewindRoundPopupState : GameMenuState
        {
            public GameMenuRewindRoundPopupState(GameMenuController controller) : base(controller)
            {
            }

            public override void Enter()
            {
                base.Enter();

                // The dialog result arrives only through these two option events.
                controller.view.SystemDialog.OnOption1Selected += DialogPopup_OnOption1Selected;
                controller.view.SystemDialog.OnOption2Selected += DialogPopup_OnOption2Selected;

                string title = controller.Game.GetUIString("gameMenuRewindRoundPopupTitle");
                string message = controller.Game.GetUIString("gameMenuRewindRoundPopupMessage");
                string option1 = controller.Game.GetUIString("gameMenuRewindRoundPopupOptionYes");
                string option2 = controller.Game.GetUIString("gameMenuRewindRoundPopupOptionNo");

                controller.view.SystemDialog.ConfigureAndShow(title, message, option1, option2, null);

                // If we're not using a mouse pointer, the default option will be the second option
                if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    controller.view.SystemDialog.HighlightRightButton();
                }
            }

            /// <summary>
            /// The dialog is hidden after unsubscribing, so it does not stay up whichever way the
            /// state is left.
            /// </summary>
            public override void Exit()
            {
                base.Exit();
                controller.view.SystemDialog.OnOption1Selected -= DialogPopup_OnOption1Selected;
                controller.view.SystemDialog.OnOption2Selected -= DialogPopup_OnOption2Selected;
                controller.view.SystemDialog.SetVisible(false);
            }

            /// <summary>
            /// Directional input moves the highlight between the dialog's buttons.
            /// </summary>
            protected override void OnDirectionalInput(Vector2 input)
            {
                controller.view.SystemDialog.ButtonGroup.NavigateTowards(input);
            }

            /// <summary>
            /// Confirm picks whichever dialog button is highlighted at the time.
            /// </summary>
            protected override void OnConfirm()
            {
                controller.view.SystemDialog.ButtonGroup.SelectHighlightedButton();
            }

            /// <summary>
            /// Back selects the right-hand button, the second option, so backing out behaves like
            /// declining.
            /// </summary>
            protected override void OnBack()
            {
                controller.view.SystemDialog.SelectRightButton();
            }

            private void DialogPopup_OnOption1Selected()
            {
                // Option 1 does not move to another menu state; it closes the whole menu and then
                // asks the combat controller to rewind.
                controller.Toggle(false);
                controller.CombatController.Rewind();
            }

            private void DialogPopup_OnOption2Selected()
            {
                // Declining returns to the top menu, passing it the rewind-round preview state
                // type.
                controller.TransitionTo(new GameMenuTopMenuState(controller, typeof(GameMenuTopMenuState.TopMenuRewindRoundPreviewState)));
            }
        }

        private partial class GameMenuSquadLevelUpState : GameMenuState
        {
            /// <summary>
            /// Unit to highlight first; null lets the first substate choose a cell itself.
            /// </summary>
            private Unit startingUnit;

            /// <summary>
            /// Current substate, or null before the panel finishes animating in and again after
            /// Exit.
            /// </summary>
            public SquadLevelUpState Substate { get; private set; }

            public GameMenuSquadLevelUpState(GameMenuController controller, Unit startingUnit = null) : base(controller)
            {
                this.startingUnit = startingUnit;
            }

            /// <summary>
            /// Until the in-animation completes there is no substate, so nothing on this screen
            /// reacts to input in the meantime.
            /// </summary>
            public override void Enter()
            {
                // Input is connected by the substates.
                controller.view.SquadLevelUpPanel.OnAnimateInComplete += SquadLevelUpPanel_OnAnimateInComplete;
                // The panel is filled from the player squad before it animates in.
                controller.view.SquadLevelUpPanel.SetSquad(controller.Game.PlayerSquad);
                controller.view.SquadLevelUpPanel.AnimateIn();
            }

            /// <summary>
            /// The substate is exited first so its handlers are gone before the panel animates out;
            /// button fills are zeroed on the way.
            /// </summary>
            public override void Exit()
            {
                GoToSubstate(null);
                controller.view.SquadLevelUpPanel.OnAnimateInComplete -= SquadLevelUpPanel_OnAnimateInComplete;
                controller.view.SquadLevelUpPanel.SetAllCellLevelUpAndReviveButtonFills(0, 0);
                controller.view.SquadLevelUpPanel.AnimateOut();
            }

            /// <summary>
            /// Appends " &gt; " and the substate's info, which by default is the substate's class
            /// name.
            /// </summary>
            public override string GetStateDebugInfo()
            {
                return base.GetStateDebugInfo() + (Substate != null ? " > " + Substate.GetStateDebugInfo() : "");
            }

            /// <summary>
            /// Exits the current substate before entering the next; passing null only exits the
            /// current one. Substates switch to each other by calling this on masterState.
            /// </summary>
            public void GoToSubstate(SquadLevelUpState next)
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

            private void SquadLevelUpPanel_OnAnimateInComplete()
            {
                // The first substate gets the starting unit and is allowed to fall back to the
                // first unit that can level up.
                GoToSubstate(new SquadLevelUpNoSelectionState(this, startingUnit, true));
            }

            public abstract partial class SquadLevelUpState
            {
                /// <summary>
                /// Owning level-up state; substates replace themselves through its GoToSubstate.
                /// </summary>
                protected GameMenuSquadLevelUpState masterState;

                /// <summary>
                /// Substates reach the menu controller through the master state rather than storing
                /// it.
                /// </summary>
                protected GameMenuController controller { get { return masterState.controller; } }

                public SquadLevelUpState(GameMenuSquadLevelUpState masterState)
                {
                    this.masterState = masterState;
                }

                /// <summary>
                /// Wires back input and the mouse back button and builds the button bar; derived
                /// Enter methods must call this, and derived Exit methods must call base.Exit to
                /// unwire the same two handlers.
                /// </summary>
                public virtual void Enter()
                {
                    controller.inputListener.OnBack += OnBack;
                    controller.view.MouseBackButton.OnSelected += MouseBackButton_OnSelected;
                    UpdateMouseBackButtonVisibility();
                    ConfigureButtonInfoBar();
                }

                public virtual void Exit()
                {
                    controller.inputListener.OnBack -= OnBack;
                    controller.view.MouseBackButton.OnSelected -= MouseBackButton_OnSelected;
                }

                public virtual string GetStateDebugInfo()
                {
                    return GetType().Name;
                }

                /// <summary>
                /// Defaults do nothing; each substate overrides the ones it handles.
                /// </summary>
                protected virtual void OnBack() { }
                protected virtual void OnDirectionalInput(Vector2 direction) { }
                protected virtual void ConfigureButtonInfoBar() { }
            }

            /// <summary>
            /// Main level-up screen with no cell opened: navigates the unit cells, levels up or
            /// revives by button or by holding the level-up input, and opens unit details,
            /// next-level powers or the skill tree.
            /// </summary>
            public class SquadLevelUpNoSelectionState : SquadLevelUpState
            {
                /// <summary>
                /// Seconds the level-up input must be held, measured in unscaled time so the hold
                /// still counts when the time scale is changed.
                /// </summary>
                private const float levelUpHoldTime = 0.75f;

                /// <summary>
                /// Unit to highlight on entry; takes priority over
                /// highlightFirstUnitThatCanLevelUp.
                /// </summary>
                private Unit unitToHighlight;
                private bool highlightFirstUnitThatCanLevelUp;
                /// <summary>
                /// Unscaled time when the hold began; set to float.MaxValue after a hold fires,
                /// which makes the elapsed time negative until the input is pressed again.
                /// </summary>
                private float levelUpHoldStartTime;
                /// <summary>
                /// True while a level-up animation coroutine runs; blocks further level-ups,
                /// revives and hold progress until it ends.
                /// </summary>
                private bool isLevelingUp;

                public SquadLevelUpNoSelectionState(GameMenuSquadLevelUpState masterState, Unit unitToHighlight, bool highlightFirstUnitThatCanLevelUp)
                    : base(masterState)
                {
                    this.unitToHighlight = unitToHighlight;
                    this.highlightFirstUnitThatCanLevelUp = highlightFirstUnitThatCanLevelUp;
                }

                private GameMenuSquadLevelUpPanel Panel => controller.view.SquadLevelUpPanel;

                public override void Enter()
                {
                    base.Enter();

                    // Every handler added here has a matching removal in Exit; a handler left
                    // behind would keep firing after this substate is gone.
                    controller.inputListener.OnInputSchemeChanged += InputListener_OnInputSchemeChanged;
                    controller.inputListener.OnShowMenu += InputListener_OnShowMenu;
                    controller.inputListener.OnConfirm += InputListener_OnConfirm;
                    controller.inputListener.OnDirectionalInput += OnDirectionalInput;
                    controller.inputListener.OnLevelUpUnitButtonDown += InputListener_OnLevelUpUnitButtonDown;
                    controller.inputListener.OnLevelUpUnitButtonHeld += InputListener_OnLevelUpUnitButtonHeld;
                    controller.inputListener.OnLevelUpUnitButtonUp += InputListener_OnLevelUpUnitButtonUp;
                    controller.inputListener.OnViewLevelUpDetailsDown += InputListener_OnViewLevelUpDetailsDown;
                    controller.inputListener.OnViewSkillTreeButtonDown += InputListener_OnViewSkillTreeButtonDown;

                    Panel.OnCellSelected += Panel_OnCellSelected;
                    Panel.OnCellLevelUpButtonSelected += Panel_OnCellLevelUpButtonSelected;
                    Panel.OnCellReviveButtonSelected += Panel_OnCellReviveButtonSelected;
                    Panel.OnCellViewUpgradeButtonSelected += Panel_OnCellViewUpgradeButtonSelected;
                    Panel.OnCellViewSkillTreeButtonSelected += Panel_OnCellViewSkillTreeButtonSelected;

                    // With keyboard and mouse nothing is highlighted at start; other schemes need
                    // a highlighted cell to navigate from.
                    if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                    {
                        HighlightStartingCell();
                    }
                }

                public override void Exit()
                {
                    base.Exit();

                    controller.inputListener.OnInputSchemeChanged -= InputListener_OnInputSchemeChanged;
                    controller.inputListener.OnShowMenu -= InputListener_OnShowMenu;
                    controller.inputListener.OnConfirm -= InputListener_OnConfirm;
                    controller.inputListener.OnDirectionalInput -= OnDirectionalInput;
                    controller.inputListener.OnLevelUpUnitButtonDown -= InputListener_OnLevelUpUnitButtonDown;
                    controller.inputListener.OnLevelUpUnitButtonHeld -= InputListener_OnLevelUpUnitButtonHeld;
                    controller.inputListener.OnLevelUpUnitButtonUp -= InputListener_OnLevelUpUnitButtonUp;
                    controller.inputListener.OnViewLevelUpDetailsDown -= InputListener_OnViewLevelUpDetailsDown;
                    controller.inputListener.OnViewSkillTreeButtonDown -= InputListener_OnViewSkillTreeButtonDown;

                    Panel.OnCellSelected -= Panel_OnCellSelected;
                    Panel.OnCellLevelUpButtonSelected -= Panel_OnCellLevelUpButtonSelected;
                    Panel.OnCellReviveButtonSelected -= Panel_OnCellReviveButtonSelected;
                    Panel.OnCellViewUpgradeButtonSelected -= Panel_OnCellViewUpgradeButtonSelected;
                    Panel.OnCellViewSkillTreeButtonSelected -= Panel_OnCellViewSkillTreeButtonSelected;

                    // Clears any partial hold fill left on the cells when leaving this substate.
                    Panel.SetAllCellLevelUpAndReviveButtonFills(0, 0);
                }

                protected override void OnBack()
                {
                    controller.AudioController.Play(controller.AudioController.DefaultBackOrCancelClip, 1.0f, false, AudioController.MixerGroup.UI);

                    // When the menu was opened directly on this screen, back closes the menu
                    // instead of returning to the top menu.
                    if (controller.JumpToLevelUpScreen)
                    {
                        controller.Toggle(false);
                    }
                    else
                    {
                        controller.TransitionTo(new GameMenuTopMenuState(controller, typeof(GameMenuTopMenuState.TopMenuSquadPreviewState)));
                    }
                }

                protected override void OnDirectionalInput(Vector2 direction)
                {
                    // Directional input moves the highlight through the panel's button group.
                    Panel.ButtonGroup.NavigateTowards(direction);
                }

                protected override void ConfigureButtonInfoBar()
                {
                    controller.view.ButtonInfoBar.RemoveAllCells();
                    controller.view.ButtonInfoBar.AddGenericNavigationCell(controller.Game.GetUIString("bibGenericNavigation"), ButtonInfoBar.AnchorPosition.Left);
                    controller.view.ButtonInfoBar.AddCell("UIConfirm", controller.Game.GetUIString("bibSelect"), ButtonInfoBar.AnchorPosition.Left);
                    controller.view.ButtonInfoBar.AddCell("UIBack", controller.Game.GetUIString("bibBack"), ButtonInfoBar.AnchorPosition.Right);
                    // Visible only for non-mouse input schemes; rebuilt whenever the scheme
                    // changes.
                    controller.view.ButtonInfoBar.SetVisible(controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
                }

                /// <summary>
                /// Priority: the requested unit, then, if allowed, the first cell that can level
                /// up, then the button group's default button.
                /// </summary>
                private void HighlightStartingCell()
                {
                    if (unitToHighlight != null)
                    {
                        Panel.HighlightCell(unitToHighlight);
                        return;
                    }

                    var cell = highlightFirstUnitThatCanLevelUp ? Panel.GetFirstCellThatCanLevelUp() : null;
                    if (cell != null)
                    {
                        cell.Highlight(true);
                    }
                    else
                    {
                        Panel.ButtonGroup.NavigateToDefaultButton();
                    }
                }

                /// <summary>
                /// Does nothing while an animation runs, for no cell, or for a dead unit, since
                /// dead units go through Revive instead.
                /// </summary>
                private void LevelUp(GameMenuUnitLevelUpCell cell)
                {
                    if (isLevelingUp || cell == null || !cell.IsUnitAlive)
                    {
                        return;
                    }

                    // CanLevelUp is checked first, so the purchase is only attempted for cells
                    // that allow it; either failure plays the insufficient-level sound.
                    if (!cell.CanLevelUp || !controller.Game.PurchaseUnitLevelUp(cell.Unit))
                    {
                        controller.AudioController.Play(controller.view.InsufficientLevelAudio, 1.0f, false, AudioController.MixerGroup.UI);
                        return;
                    }

                    // The squad view is refreshed only after the animation, inside the coroutine.
                    controller.StartCoroutine(DoPlayLevelUp(cell));
                }

                /// <summary>
                /// Only for dead units, and not while a level-up animation runs; a failed revival
                /// purchase changes nothing and plays no sound.
                /// </summary>
                private void Revive(GameMenuUnitLevelUpCell cell)
                {
                    if (isLevelingUp || cell == null || cell.IsUnitAlive)
                    {
                        return;
                    }

                    Trait revivalTrait;
                    if (controller.Game.PurchaseUnitRevival(cell.Unit, out revivalTrait))
                    {
                        controller.AudioController.Play(controller.view.RevivalAudio, 1.0f, false, AudioController.MixerGroup.UI);
                        // Rebuilding the squad view shows the revived unit's new state.
                        Panel.SetSquad(controller.Game.PlayerSquad);
                    }
                }

                /// <summary>
                /// isLevelingUp stays set for the whole animation, so holds and button presses in
                /// the meantime are ignored; the panel is rebuilt from the squad afterwards.
                /// </summary>
                private IEnumerator DoPlayLevelUp(GameMenuUnitLevelUpCell cell)
                {
                    isLevelingUp = true;

                    yield return cell.PlayLevelUpAnimation();

                    Panel.SetSquad(controller.Game.PlayerSquad);
                    isLevelingUp = false;
                }

                /// <summary>
                /// Opens the next-level powers substate only for a live unit that can level up.
                /// </summary>
                private void ViewNextLevelPowers(GameMenuUnitLevelUpCell cell)
                {
                    if (cell != null && cell.CanLevelUp && cell.IsUnitAlive)
                    {
                        masterState.GoToSubstate(new SquadLevelUpViewNextLevelPowersState(masterState, cell));
                    }
                }

                /// <summary>
                /// Opens the skill tree substate for the cell's unit, whether or not it is alive.
                /// </summary>
                private void ViewSkillTree(GameMenuUnitLevelUpCell cell)
                {
                    if (cell != null && cell.Unit != null)
                    {
                        masterState.GoToSubstate(new SquadLevelUpViewSkillTreeState(masterState, cell.Unit));
                    }
                }

                /// <summary>
                /// The button bar depends on the input scheme, so it is rebuilt on each change.
                /// </summary>
                private void InputListener_OnInputSchemeChanged(ControllerSupport.GameInputScheme inputScheme)
                {
                    ConfigureButtonInfoBar();
                }

                private void InputListener_OnShowMenu()
                {
                    // The show-menu input closes the whole menu from this screen.
                    controller.Toggle(false);
                }

                private void InputListener_OnConfirm()
                {
                    // Confirm presses whatever button is highlighted, which routes into the panel
                    // handlers below.
                    Panel.ButtonGroup.SelectHighlightedButton();
                }

                private void InputListener_OnLevelUpUnitButtonDown()
                {
                    // Only records the start; progress is measured in the held handler.
                    levelUpHoldStartTime = Time.unscaledTime;
                }

                /// <summary>
                /// Example: held for 0.3 s, the fills show 0.3 of 0.75; at 0.75 s or more the
                /// action fires once and the start moves to float.MaxValue, so the fill stays empty
                /// until a new press.
                /// </summary>
                private void InputListener_OnLevelUpUnitButtonHeld()
                {
                    var cell = Panel.GetHighlightedCell();
                    // An animation running, no highlighted cell, or a cell with neither button
                    // active all reset the fill and stop the hold.
                    if (isLevelingUp || cell == null || (!cell.IsLevelUpButtonActive && !cell.IsReviveButtonActive))
                    {
                        Panel.SetAllCellLevelUpAndReviveButtonFills(0, 0);
                        return;
                    }

                    // Before any press in this substate the start time is zero, so the first held
                    // frame can already exceed the hold time.
                    float heldTime = Time.unscaledTime - levelUpHoldStartTime;
                    Panel.SetAllCellLevelUpAndReviveButtonFills(Mathf.Min(heldTime, levelUpHoldTime), levelUpHoldTime);

                    if (heldTime >= levelUpHoldTime)
                    {
                        // Held long enough: level up (or revive), then start holding again.
                        levelUpHoldStartTime = float.MaxValue;
                        Panel.SetAllCellLevelUpAndReviveButtonFills(0, 0);

                        // The same hold revives a dead unit instead of leveling it up.
                        if (cell.IsUnitAlive)
                        {
                            LevelUp(cell);
                        }
                        else
                        {
                            Revive(cell);
                        }
                    }
                }

                private void InputListener_OnLevelUpUnitButtonUp()
                {
                    // Releasing early drops the fill back to empty; the hold start is reset on the
                    // next press.
                    Panel.SetAllCellLevelUpAndReviveButtonFills(0, 0);
                }

                private void InputListener_OnViewLevelUpDetailsDown()
                {
                    // Uses the highlighted cell, so this does nothing when no cell is highlighted.
                    ViewNextLevelPowers(Panel.GetHighlightedCell());
                }

                private void InputListener_OnViewSkillTreeButtonDown()
                {
                    ViewSkillTree(Panel.GetHighlightedCell());
                }

                /// <summary>
                /// The cell is deselected at once so it can be chosen again later, then the unit
                /// details state opens; cells without a unit are ignored.
                /// </summary>
                private void Panel_OnCellSelected(GameMenuUnitLevelUpCell cell, bool isSelected)
                {
                    if (isSelected && cell.Unit != null)
                    {
                        cell.Select(false);
                        controller.TransitionTo(new GameMenuUnitDetailsState(controller, cell.Unit));
                    }
                }

                /// <summary>
                /// Button presses go through the same checks as a completed hold.
                /// </summary>
                private void Panel_OnCellLevelUpButtonSelected(GameMenuUnitLevelUpCell cell, bool isSelected)
                {
                    if (isSelected)
                    {
                        LevelUp(cell);
                    }
                }

                private void Panel_OnCellReviveButtonSelected(GameMenuUnitLevelUpCell cell, bool isSelected)
                {
                    if (isSelected)
                    {
                        Revive(cell);
                    }
                }

                private void Panel_OnCellViewUpgradeButtonSelected(GameMenuUnitLevelUpCell cell, bool isSelected)
                {
                    if (isSelected)
                    {
                        ViewNextLevelPowers(cell);
                    }
                }

                private void Panel_OnCellViewSkillTreeButtonSelected(GameMenuUnitLevelUpCell cell, bool isSelected)
                {
                    if (isSelected)
                    {
                        ViewSkillTree(cell);
                    }
                }
            }
        }

        private partial class GameMenuOptionsState : GameMenuState
        {
            /// <summary>
            /// Options page for user settings; its change-user button moves the options state to
            /// the change-user confirmation substate.
            /// </summary>
            public class UserOptionsState : OptionsState
            {
                public UserOptionsState(GameMenuOptionsState masterState)
                    : base(masterState)
                {
                }

                public override void Enter()
                {
                    base.Enter();
                    controller.view.OptionsPanel.UserSettingsOptionsController.OnChangeUserButtonSelected += UserSettingsOptionsController_OnChangeUserButtonSelected;
                    controller.view.OptionsPanel.UserSettingsOptionsController.SetVisible(true);
                    // For non-mouse schemes, navigation starts in this page's button group.
                    if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                    {
                        controller.view.OptionsPanel.ButtonCollection.NavigateTo(controller.view.OptionsPanel.UserSettingsOptionsController.ButtonGroup);
                    }
                }

                /// <summary>
                /// Only hides the page; the change-user handler stays subscribed until Exit removes
                /// it.
                /// </summary>
                public override void TransitionOut()
                {
                    controller.view.OptionsPanel.UserSettingsOptionsController.SetVisible(false);
                }

                public override void Exit()
                {
                    base.Exit();
                    // Removes the handler added in Enter so a later visit does not subscribe it
                    // twice.
                    controller.view.OptionsPanel.UserSettingsOptionsController.OnChangeUserButtonSelected -= UserSettingsOptionsController_OnChangeUserButtonSelected;
                }

                private void UserSettingsOptionsController_OnChangeUserButtonSelected()
                {
                    masterState.GoToSubstate(new GameMenuOptionsState.ConfirmChangeUserOptionState(masterState));
                }
            }
        }
    }
}
