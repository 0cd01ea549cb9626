/*
 * Drives the in-game pause menu's state machine: top-level buttons open popups and panels, a
 * transition state waits for panel animations, a tutorials browser pages through tutorial entries,
 * and a unit details screen runs its own nested substate machine for name editing and equipment
 * slots. Control enters each state through Enter, which subscribes view and input events and sets
 * up panels, and leaves through Exit, which must unsubscribe the same handlers so re-entering a
 * state never stacks duplicate callbacks. States reach shared UI and game data only through the
 * controller's view, Game, inputListener and AudioController. The unit details state keeps the
 * current substate in Substate and changes it only through GoToSubstate, either at once or, via
 * TransitionToSubstate, after the details panel stops animating.
 */
using System.Collections;
using UnityEngine;
using Peltetix.SRRW.Engine;
using System.Dynamic;
using static Peltetix.SRRW.UI.GameMenuController;
using UnityEngine.Events;
using Rewired;
using DG.Tweening;
using System.Linq;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public partial class GameMenuController : GameMonoBehaviour
    {
        private partial class GameMenuTopMenuState : GameMenuState
        {
            /// <summary>
            /// Each selection handler reacts only when isSelected is true, so deselection callbacks
            /// are ignored. Each one builds a fresh state object on every selection rather than
            /// reusing an earlier one, and hands it to controller.TransitionTo.
            /// </summary>
            private void ExitGameButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    controller.TransitionTo(new GameMenuExitGamePopupState(controller));
                }
            }

            private void PCExitToDesktopButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    controller.TransitionTo(new GameMenuExitToDesktopPopupState(controller));
                }
            }

            private void AbandonMissionButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    controller.TransitionTo(new GameMenuAbandonMissionPopupState(controller));
                }
            }

            private void RewindRoundButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    controller.TransitionTo(new GameMenuRewindRoundPopupState(controller));
                }
            }

            private void OptionsButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    controller.TransitionTo(new GameMenuOptionsState(controller));
                }
            }

            private void ScoreCardsButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    controller.TransitionTo(new GameMenuScoreCardsState(controller));
                }
            }

            private void TutorialsButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    controller.TransitionTo(new GameMenuTutorialsState(controller));
                }
            }

            private void FormationButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    controller.TransitionTo(new GameMenuFormationState(controller));
                }
            }

            private void EquipmentButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    // The second constructor argument is passed as false here; what it switches is
                    // decided inside GameMenuEquipmentState.
                    controller.TransitionTo(new GameMenuEquipmentState(controller, false));
                }
            }

            private void SquadButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    // A null unit is passed here, whereas the unit details back path builds the
                    // same state with the unit that was being viewed.
                    controller.TransitionTo(new GameMenuSquadLevelUpState(controller, null));
                }
            }

            /// <summary>
            /// Highlight callbacks take no action in this state; only selection leads to a state
            /// change.
            /// </summary>
            private void ImperiumButton_OnHighlighted(NavigableButton button, bool isHighlighted)
            {
            }

            private void ResumeButton_OnHighlighted(NavigableButton button, bool isHighlighted)
            {
            }

            private void ExitGameButton_OnHighlighted(NavigableButton button, bool isHighlighted)
            {
            }

            private void PCExitToDesktopButton_OnHighlighted(NavigableButton button, bool isHighlighted)
            {
            }

            private void AbandonMissionButton_OnHighlighted(NavigableButton button, bool isHighlighted)
            {
            }

            private void RewindRoundButton_OnHighlighted(NavigableButton button, bool isHighlighted)
            {
            }

            private void OptionsButton_OnHighlighted(NavigableButton button, bool isHighlighted)
            {
            }

            private void ScoreCardsButton_OnHighlighted(NavigableButton button, bool isHighlighted)
            {
            }

            private void TutorialsButton_OnHighlighted(NavigableButton button, bool isHighlighted)
            {
            }

            private void FormationButton_OnHighlighted(NavigableButton button, bool isHighlighted)
            {
            }

            private void EquipmentButton_OnHighlighted(NavigableButton button, bool isHighlighted)
            {
            }

            private void SquadButton_OnHighlighted(NavigableButton button, bool isHighlighted)
            {
            }

            /// <summary>
            /// These preview substates have empty Enter and Exit, so entering them changes nothing
            /// on screen. Their types are still passed by name, as the tutorials state does with
            /// typeof(TopMenuTutorialsPreviewState) when returning to the top menu.
            /// </summary>
            public class TopMenuAbandonMissionPreviewState : TopMenuState
            {
                public TopMenuAbandonMissionPreviewState(GameMenuTopMenuState masterState) : base(masterState)
                {
                }

                public override void Enter()
                {
                }

                public override void Exit()
                {
                }
            }

            public class TopMenuEquipmentPreviewState : TopMenuState
            {
                public TopMenuEquipmentPreviewState(GameMenuTopMenuState masterState) : base(masterState)
                {
                }

                public override void Enter()
                {
                }

                public override void Exit()
                {
                }
            }

            public class TopMenuExitGamePreviewState : TopMenuState
            {
                public TopMenuExitGamePreviewState(GameMenuTopMenuState masterState) : base(masterState)
                {
                }

                public override void Enter()
                {
                }

                public override void Exit()
                {
                }
            }

            public class TopMenuFormationPreviewState : TopMenuState
            {
                public TopMenuFormationPreviewState(GameMenuTopMenuState masterState) : base(masterState)
                {
                }

                public override void Enter()
                {
                }

                public override void Exit()
                {
                }
            }

            public class TopMenuImperiumPreviewState : TopMenuState
            {
                public TopMenuImperiumPreviewState(GameMenuTopMenuState masterState) : base(masterState)
                {
                }

                public override void Enter()
                {
                }

                public override void Exit()
                {
                }
            }

            public class TopMenuOptionsPreviewState : TopMenuState
            {
                public TopMenuOptionsPreviewState(GameMenuTopMenuState masterState) : base(masterState)
                {
                }

                public override void Enter()
                {
                }

                public override void Exit()
                {
                }
            }

            public class TopMenuPCExitToDesktopPreviewState : TopMenuState
            {
                public TopMenuPCExitToDesktopPreviewState(GameMenuTopMenuState masterState) : base(masterState)
                {
                }

                public override void Enter()
                {
                }

                public override void Exit()
                {
                }
            }

            public class TopMenuResumePreviewState : TopMenuState
            {
                public TopMenuResumePreviewState(GameMenuTopMenuState masterState) : base(masterState)
                {
                }

                public override void Enter()
                {
                }

                public override void Exit()
                {
                }
            }

            public class TopMenuRewindRoundPreviewState : TopMenuState
            {
                public TopMenuRewindRoundPreviewState(GameMenuTopMenuState masterState) : base(masterState)
                {
                }

                public override void Enter()
                {
                }

                public override void Exit()
                {
                }
            }

            public class TopMenuScoreCardsPreviewState : TopMenuState
            {
                public TopMenuScoreCardsPreviewState(GameMenuTopMenuState masterState) : base(masterState)
                {
                }

                public override void Enter()
                {
                }

                public override void Exit()
                {
                }
            }

            public class TopMenuSquadPreviewState : TopMenuState
            {
                public TopMenuSquadPreviewState(GameMenuTopMenuState masterState) : base(masterState)
                {
                }

                /// <summary>
                /// The squad is assigned before UpdateView so the preview draws the current player
                /// squad. It is then shown only outside the prologue; during the prologue it is
                /// updated but left hidden.
                /// </summary>
                public override void Enter()
                {
                    controller.view.SquadPreview.SetSquad(controller.Game.PlayerSquad);
                    controller.view.SquadPreview.UpdateView();
                    controller.view.SquadPreview.SetVisible(!controller.Game.IsPrologue);
                }

                /// <summary>
                /// The preview is hidden on exit whether or not Enter made it visible, so leaving
                /// this substate never leaves it on screen.
                /// </summary>
                public override void Exit()
                {
                    controller.view.SquadPreview.SetVisible(false);
                }
            }

            /// <summary>
            /// Base class for the top menu's substates, each tied to the GameMenuTopMenuState that
            /// created it.
            /// </summary>
            public abstract class TopMenuState
            {
                protected GameMenuTopMenuState masterState;
                /// <summary>
                /// The controller and state properties are not cached. They read through
                /// masterState on each access, so state always returns the master's current
                /// Substate, which may be a different object from this one.
                /// </summary>
                protected GameMenuController controller { get { return masterState.controller; } }
                protected TopMenuState state { get { return masterState.Substate; } }

                public TopMenuState(GameMenuTopMenuState masterState)
                {
                    this.masterState = masterState;
                }

                public virtual void Enter()
                {
                }

                public virtual void Exit()
                {
                }

                /// <summary>
                /// By default the runtime type name is returned, so each subclass reports its own
                /// name without overriding this.
                /// </summary>
                public virtual string GetStateDebugInfo()
                {
                    return this.GetType().Name;
                }
            }

            public class TopMenuTutorialsPreviewState : TopMenuState
            {
                public TopMenuTutorialsPreviewState(GameMenuTopMenuState masterState) : base(masterState)
                {
                }

                public override void Enter()
                {
                }

                public override void Exit()
                {
                }
            }
        }

        /// <summary>
        /// An intermediate state that holds the real destination in nextState and enters it only
        /// once no view panel is animating.
        /// </summary>
        private class GameMenuTransitionState : GameMenuState
        {
            GameMenuState nextState;

            public GameMenuTransitionState(GameMenuController controller, GameMenuState nextState) : base (controller)
            {
                this.nextState = nextState;
            }

            public override void Enter()
            {
                // The coroutine is started on the controller MonoBehaviour because this state
                // object cannot run coroutines itself. The wait therefore spans frames after Enter
                // returns.
                controller.StartCoroutine(DoWaitForTransitionEnd());
            }

            public override void Exit()
            {
            }

            /// <summary>
            /// `yield return null` waits one frame between checks. If no panel is animating on the
            /// first check, Unity runs this coroutine up to GoToState synchronously inside
            /// StartCoroutine, so the next state is entered before Enter returns.
            /// </summary>
            IEnumerator DoWaitForTransitionEnd()
            {
                while (controller.view.IsAPanelAnimating())
                {
                    yield return null;
                }

                controller.GoToState(nextState);
            }
        }

        /// <summary>
        /// Shows the tutorials panel, lets the player pick a revealed tutorial from the list, and
        /// pages through it in the takeover panel.
        /// </summary>
        private class GameMenuTutorialsState : GameMenuState
        {
            public GameMenuTutorialsState(GameMenuController controller) : base(controller)
            {
            }

            public override void Enter()
            {
                base.Enter();

                // The handler is added here and removed with the same method in Exit; keeping that
                // pairing stops a second visit from firing it twice.
                controller.view.TutorialsPanel.TutorialList.OnCellSelected += TutorialList_OnCellSelected;
                controller.view.TutorialsPanel.SetStartingState();
                controller.view.TutorialsPanel.SetVisible(true);
                controller.view.TutorialsPanel.TutorialList.UpdateView();
                // All list buttons start deselected so no tutorial opens on entry.
                controller.view.TutorialsPanel.TutorialList.ButtonGroup.DeselectAllButtons(false);
                // These action names match the cells the button info bar uses for paging and
                // backing out, so the takeover panel shows the same bindings.
                controller.view.TutorialsPanel.TutorialTakeoverPanel.SetInputIcons(controller.inputListener, "UICyclePrevious", "UICycleNext", "UIBack");

                // For gamepad-style schemes a left directional input is simulated so
                // NavigateTowards gives the list a highlighted entry at once. Keyboard and mouse
                // users start with nothing highlighted.
                if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    OnDirectionalInput(Vector2.left);
                }
            }

            public override void Exit()
            {
                base.Exit();

                controller.view.TutorialsPanel.TutorialList.OnCellSelected -= TutorialList_OnCellSelected;
                controller.view.TutorialsPanel.SetVisible(false);
            }

            /// <summary>
            /// The cycle-previous cell has no label and sits next to the cycle-next cell, whose
            /// single label describes both paging buttons. The bar is hidden under keyboard and
            /// mouse.
            /// </summary>
            protected override void ConfigureButtonInfoBar()
            {
                controller.view.ButtonInfoBar.RemoveAllCells();
                controller.view.ButtonInfoBar.AddCell("UIConfirm", controller.Game.GetUIString("bibSelect"), ButtonInfoBar.AnchorPosition.Left);
                controller.view.ButtonInfoBar.AddCell("UICyclePrevious", null, ButtonInfoBar.AnchorPosition.Left);
                controller.view.ButtonInfoBar.AddCell("UICycleNext", controller.Game.GetUIString("bibTutorialTakeoverCyclePages"), ButtonInfoBar.AnchorPosition.Left);
                controller.view.ButtonInfoBar.AddCell("UIBack", controller.Game.GetUIString("bibBack"), ButtonInfoBar.AnchorPosition.Right);
                controller.view.ButtonInfoBar.SetVisible(controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
            }

            /// <summary>
            /// Selecting the highlighted button makes the list raise OnCellSelected, which reaches
            /// TutorialList_OnCellSelected below.
            /// </summary>
            protected override void OnConfirm()
            {
                controller.view.TutorialsPanel.TutorialList.ButtonGroup.SelectHighlightedButton();
            }

            /// <summary>
            /// The back sound plays first. The top menu state is then rebuilt with the tutorials
            /// preview substate type, so the top menu returns focused on the tutorials entry.
            /// </summary>
            protected override void OnBack()
            {
                controller.AudioController.Play(controller.AudioController.DefaultBackOrCancelClip);
                controller.TransitionTo(new GameMenuTopMenuState(controller, typeof(GameMenuTopMenuState.TopMenuTutorialsPreviewState)));
            }

            protected override void OnDirectionalInput(Vector2 input)
            {
                controller.view.TutorialsPanel.TutorialList.ButtonGroup.NavigateTowards(input);
            }

            /// <summary>
            /// Cycle inputs only page the takeover panel; they do not move through the tutorial
            /// list.
            /// </summary>
            protected override void OnCycleNext()
            {
                controller.view.TutorialsPanel.TutorialTakeoverPanel.GoToNextPage();
            }

            protected override void OnCyclePrevious()
            {
                controller.view.TutorialsPanel.TutorialTakeoverPanel.GoToPreviousPage();
            }

            /// <summary>
            /// Only selections are handled. A revealed cell shows the takeover panel and configures
            /// it with the cell's tutorial address. An unrevealed cell is immediately deselected,
            /// so locked entries never stay selected. If that Select(false) raises the event again,
            /// the isSelected check makes it a no-op.
            /// </summary>
            private void TutorialList_OnCellSelected(GameMenuTutorialListCell cell, bool isSelected)
            {
                if (isSelected)
                {
                    if (cell.IsRevealed)
                    {
                        controller.view.TutorialsPanel.TutorialTakeoverPanel.SetVisible(true);
                        controller.view.TutorialsPanel.TutorialTakeoverPanel.Configure(cell.TutorialAddress);
                    }
                    else
                    {
                        cell.Select(false);
                    }
                }
            }
        }

        private partial class GameMenuUnitDetailsState : GameMenuState
        {
            /// <summary>
            /// Current substate of the unit details screen, or null. It is null from Enter until
            /// OnShowAnimationComplete runs, and again after Exit.
            /// </summary>
            public UnitDetailsState Substate { get; private set; }
            public Unit Unit { get; private set; }

            public GameMenuUnitDetailsState(GameMenuController controller, Unit unit) : base(controller)
            {
                Unit = unit;
            }

            public override void Enter()
            {
                // Paired with DisconnectFromInputSchemeChanges in Exit.
                ConnectToInputSchemeChanges();  // base

                // Mouse cycle actions stay disabled for the whole time this state is active; Exit
                // sets the flag back to false.
                controller.inputListener.DisableMouseCycleActions = true;
                controller.inputListener.OnExpandBio += OnExpandBio;
                // No substate exists until this animation-complete callback fires after AnimateIn.
                // Back presses before that only act in the LimitedInventoryView context.
                controller.view.UnitDetailsPanel.OnShowAnimationComplete += OnShowAnimationComplete;
                controller.view.UnitDetailsPanel.ChibiSquad.OnUnitSelected += ChibiSquad_OnUnitSelected;
                controller.view.UnitDetailsPanel.InventoryView.SetVisible(false, 0f);
                controller.view.UnitDetailsPanel.AbilitiesRoot.SetVisible(true, 0f);
                // The chibi squad bar gets the whole player squad, with every unit marked as
                // potentially active so any of them can be picked from here.
                controller.view.UnitDetailsPanel.ChibiSquad.SetSquad(controller.Game.PlayerSquad);
                controller.view.UnitDetailsPanel.ChibiSquad.SetVisible(true, 0f);
                controller.view.UnitDetailsPanel.ChibiSquad.SetAllUnitsAsPotentiallyActive(true);
                // The unit is set before UpdateView and AnimateIn so the panel animates in with
                // the right data. The scroll resets afterwards, so every list starts at the top
                // even when cycling from another unit.
                controller.view.UnitDetailsPanel.SetUnit(Unit);
                controller.view.UnitDetailsPanel.UpdateView();
                controller.view.UnitDetailsPanel.AnimateIn();
                controller.view.UnitDetailsPanel.PowersList.ResetScrollRectPosition();
                controller.view.UnitDetailsPanel.ComboPowersList.ResetScrollRectPosition();
                controller.view.UnitDetailsPanel.TraitsList.ResetScrollRectPosition();
                controller.view.UnitDetailsPanel.CardsList.ResetScrollRectPosition();
                ConfigureButtonInfoBar();
            }

            /// <summary>
            /// Exit order matters. The substate exits first, while the panel and its event hooks
            /// are still in place, so its own Exit can unsubscribe and reset cells. Only then are
            /// the master's hooks removed, the buttons cleared and the panel animated out.
            /// </summary>
            public override void Exit()
            {
                GoToSubstate(null);  // exit the current substate

                DisconnectFromInputSchemeChanges();  // base

                controller.inputListener.DisableMouseCycleActions = false;
                controller.inputListener.OnExpandBio -= OnExpandBio;
                controller.View.UnitDetailsPanel.OnShowAnimationComplete -= OnShowAnimationComplete;
                controller.view.UnitDetailsPanel.ChibiSquad.OnUnitSelected -= ChibiSquad_OnUnitSelected;
                controller.view.UnitDetailsPanel.ButtonCollection.UnhighlightAllButtons();
                controller.view.UnitDetailsPanel.ButtonCollection.DeselectAllButtons();
                controller.view.UnitDetailsPanel.EquipmentInfoPanel1.SetVisible(false);
                controller.view.UnitDetailsPanel.EquipmentInfoPanel2.SetVisible(false);
                controller.view.UnitDetailsPanel.AnimateOut();
            }

            /// <summary>
            /// The bar is bound to the current input listener before its cells are rebuilt. Unlike
            /// the tutorials bar, it is shown for every input scheme.
            /// </summary>
            protected override void ConfigureButtonInfoBar()
            {
                controller.view.ButtonInfoBar.Configure(controller.InputListener);
                controller.view.ButtonInfoBar.RemoveAllCells();
                controller.view.ButtonInfoBar.AddCell("UICyclePrevious", null, ButtonInfoBar.AnchorPosition.Left);
                controller.view.ButtonInfoBar.AddCell("UICycleNext", controller.Game.GetUIString("bibCombatCycleUnits"), ButtonInfoBar.AnchorPosition.Left);
                controller.view.ButtonInfoBar.AddCell("ExpandBio", controller.Game.GetUIString("bibRosterExpandUnitBio"), ButtonInfoBar.AnchorPosition.Left);
                controller.view.ButtonInfoBar.AddAlternateNavigationCell(controller.Game.GetUIString("bibRosterScrollInfoPanel"), ButtonInfoBar.AnchorPosition.Left);
                controller.view.ButtonInfoBar.AddCell("UIBack", controller.Game.GetUIString("bibBack"), ButtonInfoBar.AnchorPosition.Right);
                controller.view.ButtonInfoBar.SetVisible(true);
            }

            /// <summary>
            /// The back sound always plays, even when the press then does nothing. Under keyboard
            /// and mouse, Back is ignored while the mouse hovers either equipment info panel or a
            /// highlighted EquipmentCell. Otherwise the first matching case wins: a selected slot
            /// returns to no selection, a LimitedInventoryView context closes the menu, name
            /// editing returns to no selection, and no selection returns to the squad screen.
            /// Example: in LimitedInventoryView with a slot selected, the first Back clears the
            /// slot and the second closes the menu. Any other substate, or null, ignores Back.
            /// </summary>
            protected override void OnBack()
            {
                controller.AudioController.Play(controller.AudioController.DefaultBackOrCancelClip);
                var buttonHighlighted = controller.view.UnitDetailsPanel.ButtonCollection.GetHighlightedButton();

                if (!(controller.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse
                    && (controller.view.UnitDetailsPanel.EquipmentInfoPanel1.IsHoveredByMouse
                        || controller.view.UnitDetailsPanel.EquipmentInfoPanel2.IsHoveredByMouse
                        || (buttonHighlighted != null && buttonHighlighted is EquipmentCell && buttonHighlighted.IsHoveredByMouse))
                    ))
                {
                    if (Substate is UnitDetailsEquipmentSlotSelectedState)
                    {
                        // The selected cell is handed to the no-selection state so it knows which
                        // slot was just left.
                        TransitionToSubstate(new UnitDetailsNoSelectionState(this, ((UnitDetailsEquipmentSlotSelectedState)Substate).selectedCell));
                    }
                    else if (controller.CurrentPauseContext == PauseContext.LimitedInventoryView)
                    {
                        controller.Toggle(false);
                    }
                    else if (Substate is UnitDetailsEditingNameState)
                    {
                        TransitionToSubstate(new UnitDetailsNoSelectionState(this, null));
                    }
                    else if (Substate is UnitDetailsNoSelectionState)
                    {
                        // The squad level up state receives the viewed unit here, unlike the null
                        // passed from the top menu.
                        controller.TransitionTo(new GameMenuSquadLevelUpState(controller, Unit));
                    }
                }
            }

            protected override void OnConfirm()
            {
                controller.view.UnitDetailsPanel.ButtonCollection.SelectHighlightedButton();
            }

            protected override void OnDirectionalInput(Vector2 input)
            {
                controller.view.UnitDetailsPanel.ButtonCollection.NavigateTowards(input);
            }

            /// <summary>
            /// Each of the three scrollable panels that is visible scrolls with the same input, so
            /// more than one can move at once.
            /// </summary>
            protected override void OnAltDirectionalInput(Vector2 input)
            {
                if (controller.view.UnitDetailsPanel.PowerInfoPanels.IsVisible)
                {
                    controller.view.UnitDetailsPanel.PowerInfoPanels.ScrollRect.NavigateTowards(input);
                }
                if (controller.view.UnitDetailsPanel.EquipmentInfoPanel1.IsVisible)
                {
                    controller.view.UnitDetailsPanel.EquipmentInfoPanel1.ScrollRect.NavigateTowards(input);
                }
                if (controller.view.UnitDetailsPanel.EquipmentInfoPanel2.IsVisible)
                {
                    controller.view.UnitDetailsPanel.EquipmentInfoPanel2.ScrollRect.NavigateTowards(input);
                }
            }

            /// <summary>
            /// A null result from GetNextUnitAfter leaves the screen unchanged. Whether cycling
            /// wraps past the last unit is decided by the squad, not here. Otherwise a whole new
            /// details state is built for that unit.
            /// </summary>
            protected override void OnCycleNext()
            {
                var nextUnit = controller.Game.PlayerSquad.GetNextUnitAfter(Unit);
                if (nextUnit != null)
                {
                    controller.TransitionTo(new GameMenuUnitDetailsState(controller, nextUnit));
                }
            }

            protected override void OnCyclePrevious()
            {
                var prevUnit = controller.Game.PlayerSquad.GetPreviousUnitBefore(Unit);
                if (prevUnit != null)
                {
                    controller.TransitionTo(new GameMenuUnitDetailsState(controller, prevUnit));
                }
            }

            /// <summary>
            /// The current substate's TransitionOut runs at once, typically hiding its views, which
            /// starts panel animations. GoToSubstate, and so the old substate's Exit, runs only
            /// after UnitDetailsPanel stops animating. A substate therefore sees TransitionOut
            /// before Exit and must tolerate cleanup happening in both.
            /// </summary>
            protected void TransitionToSubstate(UnitDetailsState next)
            {
                if (Substate != null)
                {
                    Substate.TransitionOut();
                }
                controller.StartCoroutine(DoWaitForTransitionEnd(next));
            }

            /// <summary>
            /// Old Exit, assignment, then new Enter, in that order, so two substates are never
            /// subscribed at once. Null is accepted on either side, which is how Exit tears the
            /// substate down.
            /// </summary>
            protected void GoToSubstate(UnitDetailsState next)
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
            /// The bio toggles between expanded and collapsed, except while the unit name is being
            /// edited, when the input is ignored.
            /// </summary>
            void OnExpandBio()
            {
                if (!(Substate is UnitDetailsEditingNameState))
                {
                    controller.view.UnitDetailsPanel.ExpandBio(!controller.view.UnitDetailsPanel.IsBioExpanded);
                }
            }

            /// <summary>
            /// Same frame-by-frame polling as GameMenuTransitionState, but it watches only the unit
            /// details panel's animations.
            /// </summary>
            IEnumerator DoWaitForTransitionEnd(UnitDetailsState next)
            {
                while (controller.view.UnitDetailsPanel.IsAPanelAnimating())
                {
                    yield return null;
                }
                GoToSubstate(next);
            }

            /// <summary>
            /// Starts the substate machine once the panel has finished animating in, with no slot
            /// selected.
            /// </summary>
            void OnShowAnimationComplete()
            {
                GoToSubstate(new UnitDetailsNoSelectionState(this, null));
            }

            /// <summary>
            /// Picking null or the unit already shown does nothing. Any other unit rebuilds the
            /// details state for it.
            /// </summary>
            void ChibiSquad_OnUnitSelected(Unit unit)
            {
                if (unit != null && unit != Unit)
                {
                    controller.TransitionTo(new GameMenuUnitDetailsState(controller, unit));
                }
            }

            /// <summary>
            /// Active while the unit name input field is being edited; it ends when the field loses
            /// focus.
            /// </summary>
            public class UnitDetailsEditingNameState : UnitDetailsState
            {
                public UnitDetailsEditingNameState(GameMenuUnitDetailsState masterState) : base(masterState)
                {
                }

                public override void Enter()
                {
                    // The onDeselect listener is added on Enter and removed on Exit, so only the
                    // active editing state reacts to the field losing focus.
                    controller.view.UnitDetailsPanel.UnitNameInputField.onDeselect.AddListener(OnFinishEditingName);
                    controller.view.UnitDetailsPanel.ShowNameEditingBG(true);
                }

                /// <summary>
                /// Nothing is torn down here, so the name editing background stays visible until
                /// Exit runs after panel animations finish.
                /// </summary>
                public override void TransitionOut()
                {
                }

                public override void Exit()
                {
                    controller.view.UnitDetailsPanel.UnitNameInputField.onDeselect.RemoveListener(OnFinishEditingName);
                    controller.view.UnitDetailsPanel.ShowNameEditingBG(false);
                }

                /// <summary>
                /// The deselect text argument is unused. SetInputNameToUnitName is called before
                /// moving back to the no-selection substate through the animated transition.
                /// </summary>
                void OnFinishEditingName(string text)
                {
                    controller.view.UnitDetailsPanel.SetInputNameToUnitName();
                    masterState.TransitionToSubstate(new UnitDetailsNoSelectionState(masterState, null));
                }
            }

            /// <summary>
            /// Shown after an equipment slot on the unit is chosen: the inventory opens, filtered
            /// to items for that slot type that the unit can use plus empty slots. Info panel 1
            /// follows the unit's slot highlights and info panel 2 follows inventory hovers.
            /// </summary>
            public class UnitDetailsEquipmentSlotSelectedNoEuqippingState : UnitDetailsState
            {
                /// <summary>
                /// Public so other code can read which slot opened this substate; it must be
                /// non-null, since Enter reads its EquipmentSlot.
                /// </summary>
                public EquipmentCell selectedCell;

                public UnitDetailsEquipmentSlotSelectedNoEuqippingState(GameMenuUnitDetailsState masterState, EquipmentCell selectedCell) : base(masterState)
                {
                    this.selectedCell = selectedCell;
                }

                public override void Enter()
                {
                    masterState.ConnectToStandardNavigationEvents();
                    ConnectToViewEquipmentEffectEvents();
                    controller.view.UnitDetailsPanel.OnEquipmentCellHighlighted += UnitDetailsPanel_OnEquipmentCellHighlighted;
                    controller.view.UnitDetailsPanel.InventoryView.OnEquipmentCellHovered += InventoryView_OnEquipmentCellHovered;
                    controller.view.UnitDetailsPanel.UpdateView();
                    // ShowInventory runs before the enable calls, so the filtering applies to the
                    // freshly shown inventory. Both the compatible and the empty slots are
                    // enabled.
                    controller.view.UnitDetailsPanel.InventoryView.ShowInventory(controller.Game.PlayerInventory);
                    controller.view.UnitDetailsPanel.InventoryView.EnableSlotsOfTypeAndCompatibleWithUnit(selectedCell.EquipmentSlot, Unit);
                    controller.view.UnitDetailsPanel.InventoryView.EnableAllEmptySlots();
                    controller.view.UnitDetailsPanel.InventoryView.SetVisible(true);
                    controller.view.UnitDetailsPanel.EquipmentInfoPanel2.SetVisible(false);

                    // For gamepad-style schemes focus goes to the first compatible inventory item,
                    // or back to the selected slot when none fits, so a highlight always exists.
                    // Mouse users get none.
                    if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                    {
                        var compatableEquipmentCell = controller.view.UnitDetailsPanel.InventoryView.GetFirstEquipmentCellCompatibleWithUnit(selectedCell.EquipmentSlot, Unit);
                        if (compatableEquipmentCell != null)
                        {
                            compatableEquipmentCell.Highlight(true);
                        }
                        else
                        {
                            selectedCell.Highlight(true);
                        }
                    }

                    // Highlight events only fire on change, so the info panels and stat deltas are
                    // synced once with whatever is already highlighted.
                    RefreshHighlightedButtonState();
                }

                /// <summary>
                /// The inventory hides and navigation is cut as soon as the transition starts, so
                /// input during the wait for animations is not routed here. Exit disconnects
                /// navigation again, so the call must be harmless when repeated.
                /// </summary>
                public override void TransitionOut()
                {
                    masterState.DisconnectFromStandardNavigationEvents();
                    controller.view.UnitDetailsPanel.InventoryView.SetVisible(false);
                }

                public override void Exit()
                {
                    masterState.DisconnectFromStandardNavigationEvents();
                    DisconnectFromViewEquipmentEffectEvents();
                    controller.view.UnitDetailsPanel.OnEquipmentCellHighlighted -= UnitDetailsPanel_OnEquipmentCellHighlighted;
                    controller.view.UnitDetailsPanel.InventoryView.OnEquipmentCellHovered -= InventoryView_OnEquipmentCellHovered;
                    // When the controller flag destroyed is set, the unsubscriptions above still
                    // run but the cell and inventory resets below are skipped.
                    if (controller.destroyed)
                    {
                        return;
                    }
                    // The selected slot, every inventory cell and the chibi equippable indicators
                    // are reset so no transaction buttons or previews remain for the next
                    // substate.
                    selectedCell.ShowTransactionButton(EquipmentCell.TransactionButton.None);
                    selectedCell.ShowPreviewMode(EquipmentCell.PreviewMode.None);
                    controller.view.UnitDetailsPanel.InventoryView.SetAllEquipmentCellTransactionButtons(EquipmentCell.TransactionButton.None);
                    controller.view.UnitDetailsPanel.InventoryView.SetAllEquipmentCellPreviewModes(EquipmentCell.PreviewMode.None);
                    controller.view.UnitDetailsPanel.ChibiSquad.ShowEquippableIndicators(null);
                }

                /// <summary>
                /// Info panel 2 and the squad indicators show a hovered non-empty item and clear
                /// otherwise. Stat deltas follow separate cases: a null cell hides them, and a
                /// highlighted item of the selected slot's type that the unit can equip shows the
                /// change if equipped. A highlighted empty inventory slot, while the selected slot
                /// holds equipment, shows the change if that equipment is unequipped. Example:
                /// hovering an empty slot while a weapon is equipped previews stats without the
                /// weapon.
                /// </summary>
                void InventoryView_OnEquipmentCellHovered(EquipmentCell cell, bool isHighlighted)
                {
                    if (isHighlighted && cell != null && !cell.IsEmpty)
                    {
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel2.SetEquipment(cell.Equipment);
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel2.SetReferenceUnit(Unit);
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel2.UpdateView();
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel2.SetVisible(true);
                        controller.view.UnitDetailsPanel.ChibiSquad.ShowEquippableIndicators(cell.Equipment);
                    }
                    else
                    {
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel2.SetVisible(false);
                        controller.view.UnitDetailsPanel.ChibiSquad.ShowEquippableIndicators(null);
                    }

                    if (cell == null)
                    {
                        controller.view.UnitDetailsPanel.ShowStatDeltas(false, default(Unit.UnitStatValues));
                    }
                    else if (isHighlighted && cell != null && !cell.IsEmpty && selectedCell.EquipmentSlot == cell.EquipmentSlot && Unit.CanEquip(cell.Equipment))
                    {
                        controller.view.UnitDetailsPanel.ShowStatDeltas(true, Unit.GetStatChangeIfEquipped(cell.Equipment));
                    }
                    else if (isHighlighted && cell != null && cell.IsEmpty && !selectedCell.IsEmpty)
                    {
                        controller.view.UnitDetailsPanel.ShowStatDeltas(true, Unit.GetStatChangeIfUnequipped(selectedCell.Equipment));
                    }
                    else
                    {
                        controller.view.UnitDetailsPanel.ShowStatDeltas(false, default(Unit.UnitStatValues));
                    }
                }

                /// <summary>
                /// A highlighted non-empty slot fills info panel 1 with its own equipment. When a
                /// highlight is removed, the panel falls back to the selected slot's equipment if
                /// it has any. A highlighted empty cell, or an unhighlight while the selected slot
                /// is empty, hides the panel and clears the indicators.
                /// </summary>
                void UnitDetailsPanel_OnEquipmentCellHighlighted(EquipmentCell cell, bool isHighlighted)
                {
                    if (isHighlighted && cell != null && !cell.IsEmpty)
                    {
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel1.SetEquipment(cell.Equipment);
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel1.SetReferenceUnit(Unit);
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel1.UpdateView();
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel1.SetVisible(true);
                        controller.view.UnitDetailsPanel.ChibiSquad.ShowEquippableIndicators(cell.Equipment);
                    }
                    else
                    {
                        if (!isHighlighted && !selectedCell.IsEmpty)
                        {
                            controller.view.UnitDetailsPanel.EquipmentInfoPanel1.SetEquipment(selectedCell.Equipment);
                            controller.view.UnitDetailsPanel.EquipmentInfoPanel1.SetReferenceUnit(Unit);
                            controller.view.UnitDetailsPanel.EquipmentInfoPanel1.UpdateView();
                            controller.view.UnitDetailsPanel.EquipmentInfoPanel1.SetVisible(true);
                            controller.view.UnitDetailsPanel.ChibiSquad.ShowEquippableIndicators(selectedCell.Equipment);
                        }
                        else
                        {
                            controller.view.UnitDetailsPanel.EquipmentInfoPanel1.SetVisible(false);
                            controller.view.UnitDetailsPanel.ChibiSquad.ShowEquippableIndicators(null);
                        }
                    }
                }

                /// <summary>
                /// Replays both highlight handlers with the current state of each button group,
                /// passing true for an EquipmentCell and (null, false) otherwise. With nothing
                /// highlighted on the unit and a filled selected slot, info panel 1 therefore shows
                /// the selected slot's equipment.
                /// </summary>
                void RefreshHighlightedButtonState()
                {
                    var highlightedButton = controller.view.UnitDetailsPanel.UnitEquipmentSlotsButtonGroup.HighlightedButton;
                    if (highlightedButton != null && highlightedButton is EquipmentCell)
                    {
                        UnitDetailsPanel_OnEquipmentCellHighlighted(highlightedButton as EquipmentCell, true);
                    }
                    else
                    {
                        UnitDetailsPanel_OnEquipmentCellHighlighted(null, false);
                    }

                    var highlightedInventoryButton = controller.view.UnitDetailsPanel.InventoryButtonGroup.HighlightedButton;
                    if (highlightedInventoryButton != null && highlightedInventoryButton is EquipmentCell)
                    {
                        InventoryView_OnEquipmentCellHovered(highlightedInventoryButton as EquipmentCell, true);
                    }
                    else
                    {
                        InventoryView_OnEquipmentCellHovered(null, false);
                    }
                }
            }

            public partial class UnitDetailsEquipmentSlotSelectedState : UnitDetailsState
            {
                /// <summary>
                /// Public because OnBack reads it to hand the slot to the no-selection substate.
                /// </summary>
                public EquipmentCell selectedCell;

                public UnitDetailsEquipmentSlotSelectedState(GameMenuUnitDetailsState masterState, EquipmentCell selectedCell) : base(masterState)
                {
                    this.selectedCell = selectedCell;
                }
            }
        }
    }
}
