/*
 * Runs the pause menu's screens as state objects held by GameMenuController. GameMenuState
 * provides a lifecycle: Enter subscribes to the input listener and the on-screen mouse back
 * button, then applies the current input scheme immediately; Exit removes the same handlers.
 * Subclasses override empty virtual hooks for confirm, back, direction and cycling input.
 * GameMenuTopMenuState adds per-button handlers, shows buttons by pause context and owns one
 * nested substate that it swaps through GoToSubstate. The squad level-up substates attach their
 * own handlers directly and, on back, ask their master state to switch to
 * SquadLevelUpNoSelectionState. Each Enter must be matched by one Exit, or handlers stay attached
 * to the multicast events.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System;
using System.Linq;
using static Peltetix.SRRW.UI.ControllerSupport;
using Peltetix.SRRW.Engine;
using Vectrosity;

namespace Peltetix.SRRW.UI
{
  public partial class GameMenuController : GameMonoBehaviour
  {
    #region Menu State

    /// <summary>
    /// Base for every top-level menu state. The controller calls Enter when this becomes the active
    /// state and Exit when it leaves. Input reaches the virtual hooks only while the standard
    /// navigation events are connected.
    /// </summary>
    private abstract class GameMenuState
    {
      /// <summary>
      /// Owning controller; gives access to its input listener, view, audio, game data and current
      /// state.
      /// </summary>
      protected GameMenuController controller;

      /// <summary>
      /// Set to true in the constructor, so any state that reads it, such as the top menu's
      /// exit-to-desktop button, treats the platform as PC.
      /// </summary>
      protected bool isPC;
      /// <summary>
      /// Not assigned in this class, so these two keep their default false unless a subclass sets
      /// them.
      /// </summary>
      protected bool isXboxOne;
      protected bool isSwitch;

      public GameMenuState(GameMenuController controller)
      {
        this.controller = controller;

        this.isPC = true;
      }

      /// <summary>
      /// Subscribes to scheme changes first, so the first handler call, made right away with the
      /// current scheme, builds the button bar before navigation input is wired.
      /// </summary>
      public virtual void Enter()
      {
        ConnectToInputSchemeChanges();
        ConnectToStandardNavigationEvents();
      }

      /// <summary>
      /// Removes both subscription groups. Overrides that add their own handlers should remove
      /// those before or alongside calling this.
      /// </summary>
      public virtual void Exit()
      {
        DisconnectFromInputSchemeChanges();
        DisconnectFromStandardNavigationEvents();
      }

      /// <summary>
      /// Returns the runtime type name, so a top menu state reports "GameMenuTopMenuState" and a
      /// subclass reports its own name without overriding.
      /// </summary>
      public virtual string GetStateDebugInfo()
      {
        return GetType().Name;
      }

      /// <summary>
      /// Invokes the handler once with the current scheme, so the button bar and back button match
      /// the active device without waiting for a change event. No flag guards this, so each call
      /// needs exactly one matching DisconnectFromInputSchemeChanges.
      /// </summary>
      protected void ConnectToInputSchemeChanges()
      {
        controller.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;

        OnInputSchemeChanged(controller.inputListener.CurrentInputScheme);
      }

      protected void DisconnectFromInputSchemeChanges()
      {
        controller.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
      }

      /// <summary>
      /// Called on every scheme switch and once on connect. It rebuilds the subclass's button bar
      /// and re-evaluates the mouse back button, which is shown only for keyboard and mouse.
      /// </summary>
      protected virtual void OnInputSchemeChanged(GameInputScheme currentScheme)
      {
        ConfigureButtonInfoBar();
        UpdateMouseBackButtonVisibility();
      }

      /// <summary>
      /// Empty by default; states that show hints override it and rebuild the bar from scratch.
      /// </summary>
      protected virtual void ConfigureButtonInfoBar() { }

      /// <summary>
      /// Makes connect and disconnect idempotent: a second connect does nothing, and a disconnect
      /// without an earlier connect does nothing. This keeps the delegate lists from gaining
      /// duplicate handlers.
      /// </summary>
      private bool isConnectedToStandardNavigationEvents = false;

      protected void ConnectToStandardNavigationEvents()
      {
        if (isConnectedToStandardNavigationEvents)
          return;

        // The show-menu input closes the menu while it is open, because it is routed to OnExit
        // rather than to a virtual hook.
        controller.inputListener.OnShowMenu += OnExit;
        controller.inputListener.OnConfirm += OnConfirm;
        controller.inputListener.OnBack += OnBack;
        controller.inputListener.OnDirectionalInput += OnDirectionalInput;
        controller.inputListener.OnAltDirectionalInput += OnAltDirectionalInput;
        controller.inputListener.OnCycleNext += OnCycleNext;
        controller.inputListener.OnCyclePrevious += OnCyclePrevious;

        // The on-screen back button follows the same OnBack path as the back input, so subclass
        // overrides apply to both.
        controller.view.MouseBackButton.OnSelected += MouseBackButton_OnSelected;

        isConnectedToStandardNavigationEvents = true;

        // Visibility is refreshed here as well as on scheme change, because connecting can happen
        // after the controller's state changes.
        UpdateMouseBackButtonVisibility();
      }

      protected void DisconnectFromStandardNavigationEvents()
      {
        if (!isConnectedToStandardNavigationEvents)
          return;

        controller.inputListener.OnShowMenu -= OnExit;
        controller.inputListener.OnConfirm -= OnConfirm;
        controller.inputListener.OnBack -= OnBack;
        controller.inputListener.OnDirectionalInput -= OnDirectionalInput;
        controller.inputListener.OnAltDirectionalInput -= OnAltDirectionalInput;
        controller.inputListener.OnCycleNext -= OnCycleNext;
        controller.inputListener.OnCyclePrevious -= OnCyclePrevious;

        controller.view.MouseBackButton.OnSelected -= MouseBackButton_OnSelected;

        // Cleared only after every handler has been removed, so a later connect adds each handler
        // back once.
        isConnectedToStandardNavigationEvents = false;
      }

      /// <summary>
      /// Closes the whole menu through the controller, whatever state is active.
      /// </summary>
      private void OnExit()
      {
        controller.Toggle(false);
      }

      protected virtual void OnConfirm() { }
      /// <summary>
      /// Default back plays the shared back/cancel clip at volume 1.0 on the UI mixer group, then
      /// closes the menu. Overrides that navigate within the menu replace both steps.
      /// </summary>
      protected virtual void OnBack()
      {
        controller.AudioController.Play(controller.AudioController.DefaultBackOrCancelClip, 1.0f, false, AudioController.MixerGroup.UI);

        OnExit();
      }
      protected virtual void OnDirectionalInput(Vector2 input) { }
      protected virtual void OnAltDirectionalInput(Vector2 input) { }
      protected virtual void OnCycleNext() { }
      protected virtual void OnCyclePrevious() { }

      /// <summary>
      /// Hides the mouse back button for the top menu, the opening state and the three confirmation
      /// popups, and for any scheme other than keyboard and mouse. It checks controller.state
      /// rather than this object, so the result depends on which state the controller holds when it
      /// is called. Each constant is true, so each condition reduces to its type test; setting one
      /// to false keeps the button visible for that state. For example, a substate screen reached
      /// with a gamepad gives isVisible false from the scheme check alone.
      /// </summary>
      private void UpdateMouseBackButtonVisibility()
      {
        const bool disableForTopMenu = true;
        const bool disableForOpeningState = true;
        const bool disableForAbandonMissionPopup = true;
        const bool disableForExitGamePopup = true;
        const bool disableForExitToDesktopPopup = true;

        bool isVisible = true;

        if (disableForTopMenu && controller.state is GameMenuTopMenuState)
          isVisible = false;

        if (disableForAbandonMissionPopup && controller.state is GameMenuAbandonMissionPopupState)
          isVisible = false;

        if (disableForOpeningState && controller.state is GameMenuOpeningState)
          isVisible = false;

        if (disableForExitGamePopup && controller.state is GameMenuExitGamePopupState)
          isVisible = false;

        if (disableForExitToDesktopPopup && controller.state is GameMenuExitToDesktopPopupState)
          isVisible = false;

        if (controller.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
          isVisible = false;

        controller.view.MouseBackButton.SetVisible(isVisible);
      }

      /// <summary>
      /// Reacts only to selection, not deselection. It deselects the button first so it can be
      /// pressed again; a notification with isSelected false falls through without action. Then it
      /// runs the state's back behaviour.
      /// </summary>
      private void MouseBackButton_OnSelected(NavigableButton button, bool isSelected)
      {
        if (isSelected)
        {
          button.Select(false);

          OnBack();
        }
      }
    }

    private partial class GameMenuSquadLevelUpState : GameMenuState
    {
      public abstract partial class SquadLevelUpState
      {
        /// <summary>
        /// Same visibility rule as GameMenuState's, checking the top menu, opening state and
        /// abandon-mission and exit-game popups plus the input scheme. It has no exit-to-desktop
        /// popup check. It also reads controller.state, so it reflects the controller's top-level
        /// state, not this substate.
        /// </summary>
        private void UpdateMouseBackButtonVisibility()
        {
          const bool disableForTopMenu = true;
          const bool disableForOpeningState = true;
          const bool disableForAbandonMissionPopup = true;
          const bool disableForExitGamePopup = true;

          bool isVisible = true;

          if (disableForTopMenu && controller.state is GameMenuTopMenuState)
            isVisible = false;

          if (disableForAbandonMissionPopup && controller.state is GameMenuAbandonMissionPopupState)
            isVisible = false;

          if (disableForOpeningState && controller.state is GameMenuOpeningState)
            isVisible = false;

          if (disableForExitGamePopup && controller.state is GameMenuExitGamePopupState)
            isVisible = false;

          if (controller.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
            isVisible = false;

          controller.view.MouseBackButton.SetVisible(isVisible);
        }

        /// <summary>
        /// Deselects the button, then runs this substate's back behaviour; deselection
        /// notifications are ignored.
        /// </summary>
        private void MouseBackButton_OnSelected(NavigableButton button, bool isSelected)
        {
          if (isSelected)
          {
            button.Select(false);

            OnBack();
          }
        }
      }

      /// <summary>
      /// Substate that shows the detail panel of upgrades a unit gains at its next level. It stays
      /// until a back input, either back button or the release of the view-details input returns to
      /// the no-selection substate.
      /// </summary>
      public class SquadLevelUpViewNextLevelPowersState : SquadLevelUpState
      {
        /// <summary>
        /// Cell whose unit's next-level info is shown; its unit is also handed back to the
        /// no-selection substate on exit.
        /// </summary>
        private GameMenuUnitLevelUpCell highlightedCell;

        public SquadLevelUpViewNextLevelPowersState(GameMenuSquadLevelUpState masterState, GameMenuUnitLevelUpCell highlightedCell)
          : base(masterState)
        {
          this.highlightedCell = highlightedCell;
        }

        /// <summary>
        /// Handlers are attached before the next-level info is fetched, so they are already in
        /// place if the early return below takes effect; Exit removes the same set.
        /// </summary>
        public override void Enter()
        {
          controller.inputListener.OnBack += OnBack;
          controller.inputListener.OnViewLevelUpDetailsUp += InputListener_OnViewLevelUpDetailsUp;

          controller.view.MouseBackButton.OnSelected += MouseBackButton_OnSelected;
          // Two separate mouse back buttons, the menu-wide one and the detail panel's own, both
          // lead to OnBack.
          controller.view.SquadLevelUpPanel.CellLevelUpDetailPanel.MouseBackButton.OnSelected += UpgradeInfoMouseBackButton_OnSelected;

          Unit.LevelUpgradeInfo levelUpInfo = highlightedCell.Unit.GetUpgradeInfoForNextLevel();

          // A unit with no next-level info has nothing to show, so the substate leaves at once and
          // skips filling the panel.
          if (levelUpInfo == null)
          {
            OnBack();
            return;
          }

          // Unit and level-up info are set before UpdateView so the refresh draws both. The panel
          // is made visible last.
          controller.view.SquadLevelUpPanel.CellLevelUpDetailPanel.SetUnit(highlightedCell.Unit);
          controller.view.SquadLevelUpPanel.CellLevelUpDetailPanel.SetLevelUpInfo(levelUpInfo);
          controller.view.SquadLevelUpPanel.CellLevelUpDetailPanel.UpdateView();
          controller.view.SquadLevelUpPanel.CellLevelUpDetailPanel.SetVisible(true);
        }

        /// <summary>
        /// Mirrors Enter: every handler added there is removed here and the detail panel is hidden.
        /// </summary>
        public override void Exit()
        {
          controller.inputListener.OnBack -= OnBack;
          controller.inputListener.OnViewLevelUpDetailsUp -= InputListener_OnViewLevelUpDetailsUp;

          controller.view.MouseBackButton.OnSelected -= MouseBackButton_OnSelected;
          controller.view.SquadLevelUpPanel.CellLevelUpDetailPanel.MouseBackButton.OnSelected -= UpgradeInfoMouseBackButton_OnSelected;

          controller.view.SquadLevelUpPanel.CellLevelUpDetailPanel.SetVisible(false);
        }

        /// <summary>
        /// Does not call the base back behaviour, so no back sound plays and the menu stays open.
        /// The new substate's last constructor argument is false; its meaning is defined by
        /// SquadLevelUpNoSelectionState.
        /// </summary>
        protected override void OnBack()
        {
          masterState.GoToSubstate(new SquadLevelUpNoSelectionState(masterState, highlightedCell.Unit, false));
        }

        /// <summary>
        /// Handler for the detail panel's own back button; same select-then-deselect pattern as the
        /// menu-wide one.
        /// </summary>
        private void UpgradeInfoMouseBackButton_OnSelected(NavigableButton button, bool isSelected)
        {
          if (isSelected)
          {
            button.Select(false);

            OnBack();
          }
        }

        private void MouseBackButton_OnSelected(NavigableButton button, bool isSelected)
        {
          if (isSelected)
          {
            button.Select(false);

            OnBack();
          }
        }

        /// <summary>
        /// Releasing the view-details input closes the panel, so the panel stays up only until that
        /// input is let go.
        /// </summary>
        private void InputListener_OnViewLevelUpDetailsUp()
        {
          OnBack();
        }
      }

      /// <summary>
      /// Substate that shows a unit's skill tree with its powers and camaraderie cards.
      /// Highlighting a cell opens the matching info panel, and a back input, either back button or
      /// the release of the view-skill-tree input returns to the no-selection substate.
      /// </summary>
      public class SquadLevelUpViewSkillTreeState : SquadLevelUpState
      {
        /// <summary>
        /// Unit whose skill tree and info panel are shown, also passed back on exit.
        /// </summary>
        private Unit unit;

        public SquadLevelUpViewSkillTreeState(GameMenuSquadLevelUpState masterState, Unit unit)
          : base(masterState)
        {
          this.unit = unit;
        }

        /// <summary>
        /// Subscribes directly to the input listener for scheme changes, back, directions and the
        /// skill tree input release, then shows the tree and the roster info panel for the unit.
        /// </summary>
        public override void Enter()
        {
          controller.inputListener.OnInputSchemeChanged += InputListener_OnInputSchemeChanged;
          controller.inputListener.OnBack += OnBack;
          controller.inputListener.OnDirectionalInput += OnDirectionalInput;
          controller.inputListener.OnViewSkillTreeButtonUp += InputListener_OnViewSkillTreeUp;

          controller.view.MouseBackButton.OnSelected += MouseBackButton_OnSelected;
          controller.view.SquadLevelUpPanel.SkillTreeMouseBackButton.OnSelected += SkillTreeMouseBackButton_OnSelected;
          controller.view.SquadLevelUpPanel.RosterUnitInfoPanel.PowersAndCardsButtonGroup.OnHighlightedButtonChanged += PowersAndCardsButtonGroup_OnHighlightedButtonChanged;

          // The powers toggle is hidden and ShowPowers(true) is forced below, so this screen
          // always lists powers.
          controller.view.SquadLevelUpPanel.RosterUnitInfoPanel.ToggleShowPowersButton.SetVisible(false);
          controller.view.SquadLevelUpPanel.SkillTreeRoot.SetVisible(true);

          controller.view.SquadLevelUpPanel.RosterUnitInfoPanel.SetVisible(true);
          controller.view.SquadLevelUpPanel.RosterUnitInfoPanel.SetUnit(unit);
          // Stat bars show remaining and maximum values; the mode is set before UpdateView so the
          // first draw uses it.
          controller.view.SquadLevelUpPanel.RosterUnitInfoPanel.SetStatBarTextMode(UnitStatsList.TextMode.RemainingAndMax);
          controller.view.SquadLevelUpPanel.RosterUnitInfoPanel.UpdateView();
          controller.view.SquadLevelUpPanel.RosterUnitInfoPanel.ShowPowers(true);

          // Only non-mouse schemes get a default highlight, which gives directional input a
          // starting cell; with keyboard and mouse no cell is highlighted when the screen opens.
          if (controller.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
            controller.view.SquadLevelUpPanel.RosterUnitInfoPanel.PowersAndCardsButtonGroup.NavigateToDefaultButton();
        }

        /// <summary>
        /// Mirrors Enter, and also hides the power and card panels, which the highlight handler may
        /// have left open.
        /// </summary>
        public override void Exit()
        {
          controller.inputListener.OnInputSchemeChanged -= InputListener_OnInputSchemeChanged;
          controller.inputListener.OnBack -= OnBack;
          controller.inputListener.OnDirectionalInput -= OnDirectionalInput;
          controller.inputListener.OnViewSkillTreeButtonUp -= InputListener_OnViewSkillTreeUp;

          controller.view.MouseBackButton.OnSelected -= MouseBackButton_OnSelected;
          controller.view.SquadLevelUpPanel.SkillTreeMouseBackButton.OnSelected -= SkillTreeMouseBackButton_OnSelected;
          controller.view.SquadLevelUpPanel.RosterUnitInfoPanel.PowersAndCardsButtonGroup.OnHighlightedButtonChanged -= PowersAndCardsButtonGroup_OnHighlightedButtonChanged;

          controller.view.SquadLevelUpPanel.SkillTreeRoot.SetVisible(false);
          controller.view.SquadLevelUpPanel.RosterUnitInfoPanel.SetVisible(false);

          controller.view.SquadLevelUpPanel.PowerInfoPanels.SetVisible(false);
          controller.view.SquadLevelUpPanel.CardInfoPanel.SetVisible(false);
        }

        /// <summary>
        /// Rebuilds the button bar whenever the device changes, so the hints and their visibility
        /// follow the new scheme.
        /// </summary>
        private void InputListener_OnInputSchemeChanged(GameInputScheme inputScheme)
        {
          ConfigureButtonInfoBar();
        }

        /// <summary>
        /// Returns to the no-selection substate for the same unit, with no back sound and without
        /// closing the menu.
        /// </summary>
        protected override void OnBack()
        {
          masterState.GoToSubstate(new SquadLevelUpNoSelectionState(masterState, unit, false));
        }

        /// <summary>
        /// Directional input moves the highlight within the powers and cards group, which in turn
        /// raises OnHighlightedButtonChanged.
        /// </summary>
        protected override void OnDirectionalInput(Vector2 direction)
        {
          controller.view.SquadLevelUpPanel.RosterUnitInfoPanel.PowersAndCardsButtonGroup.NavigateTowards(direction);
        }

        /// <summary>
        /// Clears the bar before adding cells, so repeated calls do not stack hints. The bar is
        /// shown only for non-keyboard-and-mouse schemes.
        /// </summary>
        protected override void ConfigureButtonInfoBar()
        {
          controller.view.ButtonInfoBar.RemoveAllCells();
          controller.view.ButtonInfoBar.AddGenericNavigationCell(controller.Game.GetUIString("bibGenericNavigation"), ButtonInfoBar.AnchorPosition.Left);
          controller.view.ButtonInfoBar.AddCell("UIBack", controller.Game.GetUIString("bibBack"), ButtonInfoBar.AnchorPosition.Right);

          controller.view.ButtonInfoBar.SetVisible(controller.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse);
        }

        /// <summary>
        /// Handler for the skill tree's own back button; same select-then-deselect pattern, leading
        /// to OnBack.
        /// </summary>
        private void SkillTreeMouseBackButton_OnSelected(NavigableButton button, bool isSelected)
        {
          if (isSelected)
          {
            button.Select(false);

            OnBack();
          }
        }

        private void MouseBackButton_OnSelected(NavigableButton button, bool isSelected)
        {
          if (isSelected)
          {
            button.Select(false);

            OnBack();
          }
        }

        /// <summary>
        /// Releasing the view-skill-tree input leaves the tree, so the screen stays open only until
        /// that input is let go.
        /// </summary>
        private void InputListener_OnViewSkillTreeUp()
        {
          OnBack();
        }

        /// <summary>
        /// Keeps at most the panel for the highlighted cell open. It hides the panel of the old
        /// highlight's type, then shows and fills the panel for the new one. Example: moving from a
        /// power cell to a card cell hides the power panels and shows the card panel configured
        /// with that cell's card. A new highlight of another type leaves both panels closed after
        /// the old one is hidden.
        /// </summary>
        private void PowersAndCardsButtonGroup_OnHighlightedButtonChanged(NavigableButtonGroup group, NavigableButton oldHighlight, NavigableButton newHighlight)
        {
          // The old highlight is null when nothing was highlighted before, for example on the
          // first highlight after entering with keyboard and mouse.
          if (oldHighlight != null)
          {
            if (oldHighlight is RosterUnitInfoPowerCell)
            {
              controller.view.SquadLevelUpPanel.PowerInfoPanels.SetVisible(false);
            }
            else if (oldHighlight is RosterUnitInfoCamaraderieCardCell)
            {
              controller.view.SquadLevelUpPanel.CardInfoPanel.SetVisible(false);
            }
          }

          if (newHighlight != null)
          {
            if (newHighlight is RosterUnitInfoPowerCell)
            {
              RosterUnitInfoPowerCell powerCell = newHighlight as RosterUnitInfoPowerCell;

              // The panel is made visible before SetPower and UpdateView; the refresh then draws
              // the chosen power.
              controller.view.SquadLevelUpPanel.PowerInfoPanels.SetVisible(true);
              controller.view.SquadLevelUpPanel.PowerInfoPanels.SetPower(powerCell.UnitPower);
              controller.view.SquadLevelUpPanel.PowerInfoPanels.UpdateView();
            }
            else if (newHighlight is RosterUnitInfoCamaraderieCardCell)
            {
              RosterUnitInfoCamaraderieCardCell cardCell = newHighlight as RosterUnitInfoCamaraderieCardCell;

              controller.view.SquadLevelUpPanel.CardInfoPanel.SetVisible(true);
              controller.view.SquadLevelUpPanel.CardInfoPanel.Configure(cardCell.Card);
            }
          }
          else
          {
            // A null new highlight means nothing is selected, so both panels are hidden whatever
            // the old cell was.
            controller.view.SquadLevelUpPanel.PowerInfoPanels.SetVisible(false);
            controller.view.SquadLevelUpPanel.CardInfoPanel.SetVisible(false);
          }
        }
      }
    }

    private partial class GameMenuTopMenuState : GameMenuState
    {
      /// <summary>
      /// Type of a preview substate that chooses which button is highlighted on Enter; it does not
      /// choose the substate that Enter starts.
      /// </summary>
      private System.Type targetSubstate;

      /// <summary>
      /// Active nested substate, or null. It is changed only through GoToSubstate so that Exit and
      /// Enter stay paired.
      /// </summary>
      public TopMenuState Substate { get; private set; }
      public GameMenuTopMenuState(GameMenuController controller, System.Type targetSubstate)
        : base(controller)
      {
        this.targetSubstate = targetSubstate;
      }

      /// <summary>
      /// The base Enter connects navigation and applies the input scheme before the buttons are
      /// wired. Highlight and select handlers are attached before NavigateTo, so they are already
      /// in place when the initial highlight is placed.
      /// </summary>
      public override void Enter()
      {
        base.Enter();

        controller.view.TopMenuButtons.ResumeButton.OnHighlighted += ResumeButton_OnHighlighted;
        controller.view.TopMenuButtons.SquadButton.OnHighlighted += SquadButton_OnHighlighted;
        controller.view.TopMenuButtons.EquipmentButton.OnHighlighted += EquipmentButton_OnHighlighted;
        controller.view.TopMenuButtons.FormationButton.OnHighlighted += FormationButton_OnHighlighted;
        controller.view.TopMenuButtons.ImperiumButton.OnHighlighted += ImperiumButton_OnHighlighted;
        controller.view.TopMenuButtons.TutorialsButton.OnHighlighted += TutorialsButton_OnHighlighted;
        controller.view.TopMenuButtons.ScoreCardsButton.OnHighlighted += ScoreCardsButton_OnHighlighted;
        controller.view.TopMenuButtons.OptionsButton.OnHighlighted += OptionsButton_OnHighlighted;
        controller.view.TopMenuButtons.RewindRoundButton.OnHighlighted += RewindRoundButton_OnHighlighted;
        controller.view.TopMenuButtons.AbandonMissionButton.OnHighlighted += AbandonMissionButton_OnHighlighted;
        controller.view.TopMenuButtons.ExitGameButton.OnHighlighted += ExitGameButton_OnHighlighted;
        controller.view.TopMenuButtons.PCExitToDesktopButton.OnHighlighted += PCExitToDesktopButton_OnHighlighted;

        controller.view.TopMenuButtons.ResumeButton.OnSelected += ResumeButton_OnSelected;
        controller.view.TopMenuButtons.SquadButton.OnSelected += SquadButton_OnSelected;
        controller.view.TopMenuButtons.EquipmentButton.OnSelected += EquipmentButton_OnSelected;
        controller.view.TopMenuButtons.FormationButton.OnSelected += FormationButton_OnSelected;
        controller.view.TopMenuButtons.ImperiumButton.OnSelected += ImperiumButton_OnSelected;
        controller.view.TopMenuButtons.TutorialsButton.OnSelected += TutorialsButton_OnSelected;
        controller.view.TopMenuButtons.ScoreCardsButton.OnSelected += ScoreCardsButton_OnSelected;
        controller.view.TopMenuButtons.OptionsButton.OnSelected += OptionsButton_OnSelected;
        controller.view.TopMenuButtons.RewindRoundButton.OnSelected += RewindRoundButton_OnSelected;
        controller.view.TopMenuButtons.AbandonMissionButton.OnSelected += AbandonMissionButton_OnSelected;
        controller.view.TopMenuButtons.ExitGameButton.OnSelected += ExitGameButton_OnSelected;
        controller.view.TopMenuButtons.PCExitToDesktopButton.OnSelected += PCExitToDesktopButton_OnSelected;

        // The localized difficulty name fills the UI format string's placeholder. The label is
        // hidden while the game is in the rebel base.
        string difficultyString = controller.Game.GetCurrentDifficulty().GetLocalizedName(controller.Game);
        controller.view.DifficultyInfo.SetView(string.Format(controller.Game.GetUIString("gameMenuCurrentDifficulty"), difficultyString));
        controller.view.DifficultyInfo.SetVisible(!controller.Game.InRebelBase);

        controller.view.TopMenuButtons.SetVisible(true);
        // Visibility follows the pause context. In Map, Squad, Formation, Imperium and Abandon
        // Mission are shown. In Combat, Abandon Mission is shown, and Rewind Round only if a
        // combat controller exists and reports rewind available. Equipment is always hidden.
        // Tutorials and Score Cards are hidden in both prologues, and Score Cards also needs
        // ShowGameResults.
        controller.view.TopMenuButtons.ResumeButton.SetVisible(true);
        controller.view.TopMenuButtons.SquadButton.SetVisible(controller.CurrentPauseContext == PauseContext.Map);
        controller.view.TopMenuButtons.EquipmentButton.SetVisible(false);
        controller.view.TopMenuButtons.FormationButton.SetVisible(controller.CurrentPauseContext == PauseContext.Map);
        controller.view.TopMenuButtons.ImperiumButton.SetVisible(controller.CurrentPauseContext == PauseContext.Map);
        controller.view.TopMenuButtons.TutorialsButton.SetVisible(controller.CurrentPauseContext != PauseContext.MapPrologue && controller.CurrentPauseContext != PauseContext.CombatPrologue);
        controller.view.TopMenuButtons.ScoreCardsButton.SetVisible(controller.Game.ShowGameResults && controller.CurrentPauseContext != PauseContext.MapPrologue && controller.CurrentPauseContext != PauseContext.CombatPrologue);
        controller.view.TopMenuButtons.OptionsButton.SetVisible(true);
        controller.view.TopMenuButtons.RewindRoundButton.SetVisible(controller.CurrentPauseContext == PauseContext.Combat && controller.CombatController != null && controller.CombatController.IsRewindAvailable());
        controller.view.TopMenuButtons.AbandonMissionButton.SetVisible(controller.CurrentPauseContext == PauseContext.Map || controller.CurrentPauseContext == PauseContext.Combat);
        controller.view.TopMenuButtons.ExitGameButton.SetVisible(true);
        controller.view.TopMenuButtons.PCExitToDesktopButton.SetVisible(isPC);

        // Maps the requested preview type to its button. A null or unmatched type falls to the
        // Squad button, as TopMenuSquadPreviewState does.
        if (targetSubstate == typeof(TopMenuSquadPreviewState))
        {
          controller.view.TopMenuButtons.ButtonGroup.NavigateTo(controller.view.TopMenuButtons.SquadButton);
        }
        else if (targetSubstate == typeof(TopMenuEquipmentPreviewState))
        {
          controller.view.TopMenuButtons.ButtonGroup.NavigateTo(controller.view.TopMenuButtons.EquipmentButton);
        }
        else if (targetSubstate == typeof(TopMenuFormationPreviewState))
        {
          controller.view.TopMenuButtons.ButtonGroup.NavigateTo(controller.view.TopMenuButtons.FormationButton);
        }
        else if (targetSubstate == typeof(TopMenuTutorialsPreviewState))
        {
          controller.view.TopMenuButtons.ButtonGroup.NavigateTo(controller.view.TopMenuButtons.TutorialsButton);
        }
        else if (targetSubstate == typeof(TopMenuScoreCardsPreviewState))
        {
          controller.view.TopMenuButtons.ButtonGroup.NavigateTo(controller.view.TopMenuButtons.ScoreCardsButton);
        }
        else if (targetSubstate == typeof(TopMenuOptionsPreviewState))
        {
          controller.view.TopMenuButtons.ButtonGroup.NavigateTo(controller.view.TopMenuButtons.OptionsButton);
        }
        else if (targetSubstate == typeof(TopMenuResumePreviewState))
        {
          controller.view.TopMenuButtons.ButtonGroup.NavigateTo(controller.view.TopMenuButtons.ResumeButton);
        }
        else if (targetSubstate == typeof(TopMenuImperiumPreviewState))
        {
          controller.view.TopMenuButtons.ButtonGroup.NavigateTo(controller.view.TopMenuButtons.ImperiumButton);
        }
        else if (targetSubstate == typeof(TopMenuRewindRoundPreviewState))
        {
          controller.view.TopMenuButtons.ButtonGroup.NavigateTo(controller.view.TopMenuButtons.RewindRoundButton);
        }
        else if (targetSubstate == typeof(TopMenuAbandonMissionPreviewState))
        {
          controller.view.TopMenuButtons.ButtonGroup.NavigateTo(controller.view.TopMenuButtons.AbandonMissionButton);
        }
        else if (targetSubstate == typeof(TopMenuExitGamePreviewState))
        {
          controller.view.TopMenuButtons.ButtonGroup.NavigateTo(controller.view.TopMenuButtons.ExitGameButton);
        }
        else if (targetSubstate == typeof(TopMenuPCExitToDesktopPreviewState))
        {
          controller.view.TopMenuButtons.ButtonGroup.NavigateTo(controller.view.TopMenuButtons.PCExitToDesktopButton);
        }
        else
        {
          controller.view.TopMenuButtons.ButtonGroup.NavigateTo(controller.view.TopMenuButtons.SquadButton);
        }

        // Rebel base, canteen, mission select and planet select open with no preview substate.
        // Every other context starts the squad preview, whichever button targetSubstate
        // highlighted.
        if (controller.CurrentPauseContext == PauseContext.Canteen ||
            controller.CurrentPauseContext == PauseContext.RebelBase ||
            controller.CurrentPauseContext == PauseContext.MissionSelect ||
            controller.CurrentPauseContext == PauseContext.PlanetSelect)
        {
          GoToSubstate(null);
        }
        else
        {
          GoToSubstate(new TopMenuSquadPreviewState(this));
        }
      }

      /// <summary>
      /// The substate is exited first, while the buttons and handlers are still live. Then the
      /// handlers are removed, the base disconnects navigation, and the buttons are unhighlighted
      /// and hidden.
      /// </summary>
      public override void Exit()
      {
        GoToSubstate(null);

        controller.view.TopMenuButtons.ResumeButton.OnHighlighted -= ResumeButton_OnHighlighted;
        controller.view.TopMenuButtons.SquadButton.OnHighlighted -= SquadButton_OnHighlighted;
        controller.view.TopMenuButtons.EquipmentButton.OnHighlighted -= EquipmentButton_OnHighlighted;
        controller.view.TopMenuButtons.FormationButton.OnHighlighted -= FormationButton_OnHighlighted;
        controller.view.TopMenuButtons.ImperiumButton.OnHighlighted -= ImperiumButton_OnHighlighted;
        controller.view.TopMenuButtons.TutorialsButton.OnHighlighted -= TutorialsButton_OnHighlighted;
        controller.view.TopMenuButtons.ScoreCardsButton.OnHighlighted -= ScoreCardsButton_OnHighlighted;
        controller.view.TopMenuButtons.OptionsButton.OnHighlighted -= OptionsButton_OnHighlighted;
        controller.view.TopMenuButtons.RewindRoundButton.OnHighlighted -= RewindRoundButton_OnHighlighted;
        controller.view.TopMenuButtons.AbandonMissionButton.OnHighlighted -= AbandonMissionButton_OnHighlighted;
        controller.view.TopMenuButtons.ExitGameButton.OnHighlighted -= ExitGameButton_OnHighlighted;
        controller.view.TopMenuButtons.PCExitToDesktopButton.OnHighlighted -= PCExitToDesktopButton_OnHighlighted;

        controller.view.TopMenuButtons.ResumeButton.OnSelected -= ResumeButton_OnSelected;
        controller.view.TopMenuButtons.SquadButton.OnSelected -= SquadButton_OnSelected;
        controller.view.TopMenuButtons.EquipmentButton.OnSelected -= EquipmentButton_OnSelected;
        controller.view.TopMenuButtons.FormationButton.OnSelected -= FormationButton_OnSelected;
        controller.view.TopMenuButtons.ImperiumButton.OnSelected -= ImperiumButton_OnSelected;
        controller.view.TopMenuButtons.TutorialsButton.OnSelected -= TutorialsButton_OnSelected;
        controller.view.TopMenuButtons.ScoreCardsButton.OnSelected -= ScoreCardsButton_OnSelected;
        controller.view.TopMenuButtons.OptionsButton.OnSelected -= OptionsButton_OnSelected;
        controller.view.TopMenuButtons.RewindRoundButton.OnSelected -= RewindRoundButton_OnSelected;
        controller.view.TopMenuButtons.AbandonMissionButton.OnSelected -= AbandonMissionButton_OnSelected;
        controller.view.TopMenuButtons.ExitGameButton.OnSelected -= ExitGameButton_OnSelected;
        controller.view.TopMenuButtons.PCExitToDesktopButton.OnSelected -= PCExitToDesktopButton_OnSelected;

        base.Exit();

        controller.view.TopMenuButtons.ButtonGroup.UnhighlightAllButtons(false);
        controller.view.TopMenuButtons.SetVisible(false);
        controller.view.DifficultyInfo.SetVisible(false);
      }

      /// <summary>
      /// Confirm selects the highlighted button, which raises that button's OnSelected handler
      /// below.
      /// </summary>
      protected override void OnConfirm()
      {
        controller.view.TopMenuButtons.ButtonGroup.SelectHighlightedButton();
      }

      /// <summary>
      /// Moves the highlight within the top menu buttons, which raises the matching OnHighlighted
      /// handler.
      /// </summary>
      protected override void OnDirectionalInput(Vector2 input)
      {
        controller.view.TopMenuButtons.ButtonGroup.NavigateTowards(input);
      }

      /// <summary>
      /// Back is labeled as exit because this state keeps the base OnBack, which closes the menu.
      /// The bar is shown only for non-keyboard-and-mouse schemes, and cells are cleared first so
      /// calls do not stack.
      /// </summary>
      protected override void ConfigureButtonInfoBar()
      {
        controller.view.ButtonInfoBar.RemoveAllCells();
        controller.view.ButtonInfoBar.AddCell("UIConfirm", controller.Game.GetUIString("bibSelect"), ButtonInfoBar.AnchorPosition.Left);
        controller.view.ButtonInfoBar.AddCell("UIBack", controller.Game.GetUIString("bibExit"), ButtonInfoBar.AnchorPosition.Right);

        controller.view.ButtonInfoBar.SetVisible(controller.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse);
      }

      /// <summary>
      /// Exits the current substate before storing and entering the next, so two substates are
      /// never active together. Passing null only exits the current one.
      /// </summary>
      protected void GoToSubstate(TopMenuState next)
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
      /// Sets the map controller's adversary flag only when a map controller exists, then runs the
      /// base back behaviour, which plays the back sound and closes the menu.
      /// </summary>
      private void ImperiumButton_OnSelected(NavigableButton button, bool isSelected)
      {
        if (isSelected)
        {
          if (controller.MapController != null)
            controller.MapController.AutoTransitionToAdversaryState = true;

          OnBack();
        }
      }

      /// <summary>
      /// Resume uses the base back behaviour, so it plays the back sound and closes the menu.
      /// </summary>
      private void ResumeButton_OnSelected(NavigableButton button, bool isSelected)
      {
        if (isSelected)
        {
          OnBack();
        }
      }
    }
    #endregion
  }
}
