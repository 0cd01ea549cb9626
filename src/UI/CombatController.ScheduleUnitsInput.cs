/*
 * Handles input and display for three substates of unit scheduling in combat: choosing a power's
 * target, inspecting one unit's traits and effects, and inspecting any unit on the field. Each
 * substate subscribes its handlers to the input listener, targeting controller, HUD and timeline
 * when entered and removes them in Exit, which then resets the HUD, timeline, reticles and camera.
 * Handlers mostly pass input on to the position targeting controller. Substates change by handing
 * a newly built substate object to scheduleUnitsState.GoToSubstate. The inspection substates keep
 * the substate they came from, so going back rebuilds an equivalent one with the same power,
 * target position or unit.
 */
using DG.Tweening;
using static Peltetix.SRRW.UI.ControllerSupport;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using Peltetix.SRRW.Graphics;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static Peltetix.SRRW.UI.CombatController;
namespace Peltetix.SRRW.UI
{
    public partial class CombatController : GameMonoBehaviour
    {
        private partial class ScheduleUnitsState : CombatControllerState
        {
            private partial class SelectTargetSubstate : ScheduleUnitsSubstate
            {
                /// <summary>
                /// Removes the handlers this substate attached to the input listener, targeting
                /// controller, power panel button, HUD and timeline. A discarded substate left
                /// subscribed would keep reacting to input alongside its replacement. It then
                /// clears every preview overlay, label, outline, tint and tutorial this screen may
                /// have shown, and returns the camera to the player turn view.
                /// </summary>
                public override void Exit()
                {
                    base.Exit();

                    combatController.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
                    combatController.inputListener.OnConfirm -= OnConfirm;
                    combatController.inputListener.OnBack -= OnBack;
                    combatController.inputListener.OnDirectionalInput -= OnDirectionalInput;
                    combatController.inputListener.OnCycleNext -= OnCycleNext;
                    combatController.inputListener.OnCyclePrevious -= OnCyclePrevious;

                    combatController.combatPositionTargetingController.OnTargetSelected -= OnTargetSelected;
                    combatController.combatPositionTargetingController.OnTargetHighlighted -= OnTargetHighlighted;

                    combatController.combatPowerPanelController.PowerList.ReturnToListButton.OnSelected -= ReturnToListButton_OnSelected;
                    combatController.combatHUDController.OnUnitSelected -= CombatHUDController_OnUnitSelected;
                    combatController.combatHUDController.OnUnitHighlighted -= CombatHUDController_OnUnitHighlighted;
                    combatController.combatTimelineController.OnTimelineUnitSelected -= CombatTimelineController_OnTimelineUnitSelected;

                    // These three helpers belong to the shared substate base and detach the
                    // inspect handlers for effects, units and timeline portraits.
                    DisconnectFromHUDEffectInspectEvents();
                    DisconnectFromUnitInspectEvents();
                    DisconnectFromTimelineInspectEvents();

                    // From here down, the field is reset for whichever substate comes next: HUDs
                    // are made interactable again, player field HUDs and corner highlights are
                    // turned off, and all targeting buttons are disabled.
                    combatController.combatHUDController.EnableAllHUDInteractable(true);
                    combatController.combatHUDController.ShowAllPlayerFieldHUDs(false);
                    combatController.combatHUDController.HighlightAllCornerHUDs(false);
                    combatController.combatPositionTargetingController.EnableAllButtons(false);
                    combatController.combatPositionTargetingController.EnableMouseSelectHighlightedTargetButton(false);
                    combatController.combatTimelineController.HidePreview();
                    combatController.combatTimelineController.StopAllAnimationsOnPreview();
                    combatController.combatTimelineController.StopAllPortraitAnimations();
                    combatController.combatTimelineController.HideAllCriticalHitLabels();
                    combatController.combatTimelineController.HideAllBreakLabels();
                    combatController.combatTimelineController.HideAllPortraitStaggerPreviews();
                    combatController.combatTimelineController.ShowPreviewExecutingBG(false);
                    combatController.combatHUDController.HideAllPowerEstimatedResultsPreviews();
                    combatController.combatHUDController.ShowAllFieldHUDReactions(false);
                    combatController.combatHUDController.HideAllVulnerabilityReactionsOnField();
                    // Hides the squad focus preview, passing zero for each of the three amounts.
                    combatController.combatHUDController.ShowPlayerSquadFocusPreview(false, 0, 0, 0);
                    combatController.combatPowerPanelController.SetVisible(false);
                    combatController.combatPowerPanelController.PowerList.ReturnToListButton.SetVisible(false);
                    combatController.WorldController.EnableAllUnitOutlines(false);
                    combatController.WorldController.SetAllUnitUISortOrderPriorties(false);
                    combatController.WorldController.SetAllUnitActorDisabledTints(false);
                    combatController.HideTutorial();

                    // The camera goes back last, after the overlays are gone, whichever target
                    // camera the last highlight picked.
                    combatController.WorldController.TransitionToPlayerTurnCamera();
                }

                /// <summary>
                /// With keyboard and mouse there is an on-screen button to go back to the power
                /// list; other schemes use the back input, so the button is shown only for
                /// KeyboardMouse.
                /// </summary>
                private void OnInputSchemeChanged(GameInputScheme inputScheme)
                {
                    ConfigureInspectUnitMouseButtons(inputScheme);
                    combatController.combatPowerPanelController.PowerList.ReturnToListButton.SetVisible(
                        inputScheme == GameInputScheme.KeyboardMouse);
                }

                /// <summary>
                /// Directional input moves the highlight among the enabled target position buttons.
                /// </summary>
                private void OnDirectionalInput(Vector2 input)
                {
                    combatController.combatPositionTargetingController.ButtonGroup.NavigateTowards(input);
                }

                /// <summary>
                /// Confirm selects whichever position button is highlighted. The targeting
                /// controller reports the choice through OnTargetSelected.
                /// </summary>
                private void OnConfirm()
                {
                    combatController.combatPositionTargetingController.ButtonGroup.SelectHighlightedButton();
                }

                /// <summary>
                /// Plays the shared back/cancel clip on the UI mixer group, then moves to a new
                /// SelectActionSubstate so the player can pick another power.
                /// </summary>
                private void OnBack()
                {
                    combatController.AudioController.Play(combatController.AudioController.DefaultBackOrCancelClip, 1f, false, AudioController.MixerGroup.UI);
                    scheduleUnitsState.GoToSubstate(new SelectActionSubstate(scheduleUnitsState));
                }

                private void OnCycleNext()
                {
                    combatController.combatPositionTargetingController.HighlightNextPosition();
                }

                private void OnCyclePrevious()
                {
                    combatController.combatPositionTargetingController.HighlightPreviousPosition();
                }

                /// <summary>
                /// index points into validTargets, the list of groups this power may target.
                /// Deselection events are ignored. On selection, the reticles for possible targets
                /// are cleared and confirmed reticles are placed. The power is then scheduled on
                /// the chosen group, and the state moves on through a coroutine.
                /// </summary>
                private void OnTargetSelected(int index, bool isSelected)
                {
                    if (isSelected)
                    {
                        combatController.WorldController.TargetingController.EnableAllPotentialTargetReticles(false);

                        // This execution is used only to place the confirmed reticles. It is built
                        // with the unit at the group's first position and the current combat time.
                        // For a group holding positions A and B, the unit at A is passed.
                        CombatPowerExecution confimedTargetPowerExecution = new CombatPowerExecution(
                            combatController.combat,
                            Power,
                            combatController.combat.GetUnitAtPosition(validTargets[index][0]),
                            combatController.combat.Time);
                        combatController.WorldController.TargetingController.SetTargetConfirmedReticles(confimedTargetPowerExecution);

                        // The whole target group is scheduled, not only the first position used
                        // for the reticles.
                        Power.Schedule(validTargets[index]);
                        // The substate cannot run coroutines itself, so the combat controller
                        // starts it. Proceed then runs after this handler has returned, not inside
                        // the selection callback.
                        combatController.StartCoroutine(WaitThenProceed());
                    }
                }

                /// <summary>
                /// Unhighlight events are ignored. Re-highlighting the group already shown also
                /// returns early, so the camera move and the scenario preview are not rebuilt for
                /// the same target.
                /// </summary>
                private void OnTargetHighlighted(int targetGroupIndex, bool isHighlighted)
                {
                    if (!isHighlighted || lastHighlightedTarget == validTargets[targetGroupIndex])
                        return;

                    // Clears the preview drawn for the previous target, for the acting unit and
                    // its combo partner, before the new one is shown.
                    HidePowerScenario(Power.Unit, Power.GetComboPartner());

                    CombatUnitPower.TargetGroup targetGroup = validTargets[targetGroupIndex];
                    lastHighlightedTarget = targetGroup;

                    // The highlighted position is read back from the targeting controller as an
                    // int and cast to Position. A highlight event has just fired, so a position is
                    // expected. It decides whether the player-side or the enemy-side target camera
                    // is used.
                    CurrentTargetPosition = (Position)combatController.combatPositionTargetingController.GetHighlightedPosition();
                    if (combatController.WorldController.IsPlayerPosition(CurrentTargetPosition))
                    {
                        combatController.WorldController.TransitionToTargetPlayerCamera();
                    }
                    else
                    {
                        combatController.WorldController.TransitionToTargetEnemyCamera();
                    }

                    // The timeline shows its executing background when only one unit is left to
                    // schedule or the power takes no time. For example, with 3 ready units a power
                    // of execution time 0 shows it, while one of time 2 hides it.
                    if (scheduleUnitsState.ReadyUnitsCount == 1 || Power.Power.ExecutionTime <= 0)
                        combatController.combatTimelineController.ShowPreviewExecutingBG(true);
                    else
                        combatController.combatTimelineController.ShowPreviewExecutingBG(false);

                    // The combat computes the outcome of this power on this group. The timeline
                    // preview is placed at the original execution time, and a time shift is added
                    // only when the scenario moves it. For example, original 4 and actual 6 draws
                    // the preview at 4 with a shift to 6, while 4 and 4 draws no shift.
                    PowerScenario powerScenario = combatController.Combat.GetPowerScenario(Power, targetGroup);
                    combatController.combatTimelineController.StopAllAnimationsOnPreview();
                    combatController.combatTimelineController.ShowPreview(Power.Unit, Power, powerScenario.originalExecutionTime, null);
                    if (powerScenario.originalExecutionTime != powerScenario.powerExecutionTime)
                        combatController.combatTimelineController.ShowTimeShiftOnPreview(powerScenario.powerExecutionTime);

                    ShowPowerScenario(powerScenario);
                }

                /// <summary>
                /// The mouse button for going back to the list acts like the back input. After
                /// OnBack the button is deselected so it does not stay selected. The isSelected
                /// check ignores any false callback this raises.
                /// </summary>
                private void ReturnToListButton_OnSelected(NavigableButton button, bool isSelected)
                {
                    if (isSelected)
                    {
                        OnBack();
                        button.Select(false);
                    }
                }

                /// <summary>
                /// A unit picked on the HUD is selected by its position through the targeting
                /// controller. It then goes down the same selection path as direct input.
                /// </summary>
                private void CombatHUDController_OnUnitSelected(CombatUnit unit)
                {
                    combatController.combatPositionTargetingController.Select(unit.Position, true);
                }

                private void CombatHUDController_OnUnitHighlighted(CombatUnit unit, bool isHighlighted)
                {
                    combatController.CombatPositionTargetingController.Highlight(unit.Position, isHighlighted);
                }

                /// <summary>
                /// Timeline hover only moves the targeting highlight onto that unit's button.
                /// Losing the hover leaves the highlight where it is.
                /// </summary>
                protected override void CombatTimelineController_OnTimelineUnitHighlighted(CombatUnit unit, bool isHighlighted)
                {
                    if (isHighlighted)
                    {
                        combatController.combatPositionTargetingController.HighlightUnitButton(unit);
                    }
                }

                /// <summary>
                /// Selecting a portrait on the timeline selects that unit's position, so it behaves
                /// like clicking the target on the field.
                /// </summary>
                private void CombatTimelineController_OnTimelineUnitSelected(CombatUnit unit, bool isSelected)
                {
                    if (isSelected)
                    {
                        combatController.combatPositionTargetingController.Select(unit.Position, true);
                    }
                }

                /// <summary>
                /// Puts the field into its starting look for target selection. Enemy field HUDs are
                /// shown, and of the player HUDs only the acting unit's. Previews, reactions,
                /// reticles, outlines and timeline labels are cleared. The acting units are
                /// outlined and marked. Portrait animations left over from the last animated target
                /// group are stopped.
                /// </summary>
                private void SetStartingState()
                {
                    // Hide turn HUDs
                    combatController.combatHUDController.HideAllPowerEstimatedResultsPreviews();
                    combatController.combatHUDController.ShowPlayerSquadFocusPreview(false);
                    combatController.combatHUDController.ShowAllEnemyFieldHUDs(true);
                    combatController.combatHUDController.ShowAllPlayerFieldHUDs(false);
                    combatController.combatHUDController.ShowFieldHUD(true, Power.Unit);
                    combatController.WorldController.TargetingController.EnableAllTargetedReticles(false);
                    combatController.WorldController.SetAllUnitUISortOrderPriorties(false);
                    combatController.combatHUDController.ShowAllFieldHUDReactions(false);
                    combatController.combatHUDController.HideAllVulnerabilityReactionsOnField();
                    combatController.WorldController.EnableAllUnitOutlines(false);
                    combatController.combatTimelineController.HideAllCriticalHitLabels();
                    combatController.combatTimelineController.HideAllBreakLabels();
                    combatController.combatTimelineController.HideAllPortraitStaggerPreviews();


                    // For a combo power the partner is stored in comboUnit and both units get an
                    // outline. The highlighted-unit reticle is still set only on Power.Unit. For
                    // other powers comboUnit is cleared, so no partner from an earlier power
                    // remains.
                    if (Power.Power.IsComboPower)
                    {
                        comboUnit = Power.GetComboPartner();
                        combatController.WorldController.TargetingController.SetHighlightedUnitReticle(Power.Unit, null);

                        // A unit may have no actor in the world. Then GetUnitActor's result is
                        // null and the outline is skipped.
                        UnitActor unitActor1 = combatController.WorldController.GetUnitActor(Power.Unit.Unit.ID);
                        if (unitActor1 != null)
                            unitActor1.EnableOutline(
                                true,
                                UnitActor.OutlineType.Self,
                                UnitActor.OutlineType.EnemyTarget);

                        UnitActor unitActor2 = combatController.WorldController.GetUnitActor(comboUnit.Unit.ID);
                        if (unitActor2 != null)
                            unitActor2.EnableOutline(
                                true,
                                UnitActor.OutlineType.Self,
                                UnitActor.OutlineType.EnemyTarget);
                    }
                    else
                    {
                        comboUnit = null;
                        combatController.WorldController.TargetingController.SetHighlightedUnitReticle(Power.Unit, null);

                        UnitActor unitActor = combatController.WorldController.GetUnitActor(Power.Unit.Unit.ID);
                        if (unitActor != null)
                            unitActor.EnableOutline(
                                true,
                                UnitActor.OutlineType.Self,
                                UnitActor.OutlineType.EnemyTarget);
                    }

                    // Each position in this group must hold a unit, because the result of
                    // GetUnitAtPosition is used without a check to reach its current power
                    // execution.
                    if (currentTimelineAnimationTargetGroup != null)
                    {
                        for (int i = 0, count = currentTimelineAnimationTargetGroup.Count; i < count; i++)
                        {
                            Position position = currentTimelineAnimationTargetGroup[i];
                            CombatUnit unit = combatController.Combat.GetUnitAtPosition(position);
                            combatController.combatTimelineController.StopPortraitAnimations(unit.CurrentPowerExecution);
                        }
                    }
                }

                /// <summary>
                /// Waits zero seconds, using a wait object from the Tools pool rather than a new
                /// one, and only then lets the schedule state proceed.
                /// </summary>
                private IEnumerator WaitThenProceed()
                {
                    yield return Tools.GetPooledWaitForSeconds(0f);
                    scheduleUnitsState.Proceed();
                }
            }

            /// <summary>
            /// Shows the trait and effect panel for one combat unit and remembers the substate that
            /// opened it, so back can return there.
            /// </summary>
            private class StatusEffectSubstate : ScheduleUnitsSubstate
            {
                private ScheduleUnitsSubstate previousState;
                private CombatUnit combatUnit;

                /// <summary>
                /// previousState is kept only for its type and its fields. On back it is never
                /// re-entered; a new substate of the same kind is built from it.
                /// </summary>
                public StatusEffectSubstate(ScheduleUnitsState scheduleUnitsState, CombatUnit combatUnit, ScheduleUnitsSubstate previousState) : base(scheduleUnitsState)
                {
                    this.combatUnit = combatUnit;
                    this.previousState = previousState;
                }

                /// <summary>
                /// Subscribes to the input listener and the panel's mouse back button. It fills the
                /// panel with the unit's effects and traits, then refreshes it. The camera faces
                /// the player or enemy side depending on the unit. Last, the scheme handler is
                /// called once with the current scheme, so the button bar and back button are right
                /// without waiting for a scheme change.
                /// </summary>
                public override void Enter()
                {
                    base.Enter();
                    combatController.inputListener.OnInputSchemeChanged += InputListener_OnInputSchemeChanged;
                    combatController.inputListener.OnBack += InputListener_OnBack;
                    combatController.inputListener.OnAltDirectionalInput += InputListener_OnAltDirectionalInput;
                    combatController.inputListener.OnExitEffectInspectionMode += OnExitEffectInspectionMode;

                    combatController.traitAndEffectInspectPanel.MouseBackButton.OnSelected += MouseBackButton_OnSelected;
                    combatController.traitAndEffectInspectPanel.SetVisible(true);
                    combatController.traitAndEffectInspectPanel.SetEffects(combatUnit.Effects);
                    combatController.traitAndEffectInspectPanel.SetTraits(combatUnit.Unit.Traits);
                    combatController.traitAndEffectInspectPanel.UpdateView();

                    if (combatUnit.IsPlayerUnit)
                    {
                        combatController.WorldController.TransitionToTargetPlayerCamera();
                    }
                    else
                    {
                        combatController.WorldController.TransitionToTargetEnemyCamera();
                    }

                    InputListener_OnInputSchemeChanged(combatController.inputListener.CurrentInputScheme);
                }

                private void InputListener_OnInputSchemeChanged(GameInputScheme currentScheme)
                {
                    ConfigureButtonInfoBar();
                    combatController.traitAndEffectInspectPanel.MouseBackButton.SetVisible(currentScheme == GameInputScheme.KeyboardMouse);
                }

                /// <summary>
                /// Removes exactly the five handlers added in Enter and hides the panel.
                /// </summary>
                public override void Exit()
                {
                    base.Exit();

                    combatController.inputListener.OnInputSchemeChanged -= InputListener_OnInputSchemeChanged;
                    combatController.inputListener.OnBack -= InputListener_OnBack;
                    combatController.inputListener.OnAltDirectionalInput -= InputListener_OnAltDirectionalInput;
                    combatController.inputListener.OnExitEffectInspectionMode -= OnExitEffectInspectionMode;
                    combatController.traitAndEffectInspectPanel.MouseBackButton.OnSelected -= MouseBackButton_OnSelected;
                    combatController.traitAndEffectInspectPanel.SetVisible(false);
                }

                /// <summary>
                /// The bar is cleared first so no cells from the previous substate remain. It then
                /// lists scrolling on the left and back on the right, using text looked up by UI
                /// string key.
                /// </summary>
                protected override void ConfigureButtonInfoBar()
                {
                    combatController.buttonInfoBar.RemoveAllCells();
                    combatController.buttonInfoBar.AddAlternateNavigationCell(
                        combatController.Game.GetUIString("bibCombatScrollEffects"), ButtonInfoBar.AnchorPosition.Left);
                    combatController.buttonInfoBar.AddCell("UIBack",
                        combatController.Game.GetUIString("bibBack"), ButtonInfoBar.AnchorPosition.Right);
                    combatController.buttonInfoBar.SetVisible(true);
                }

                private void MouseBackButton_OnSelected(NavigableButton button, bool isSelected)
                {
                    if (isSelected)
                    {
                        InputListener_OnBack();
                    }
                }

                /// <summary>
                /// The alternate directional input scrolls the effect list; the main directional
                /// input is not subscribed here.
                /// </summary>
                private void InputListener_OnAltDirectionalInput(Vector2 direction)
                {
                    combatController.traitAndEffectInspectPanel.ScrollRect.NavigateTowards(direction);
                }

                /// <summary>
                /// Builds a new substate matching the type of the one that opened this panel.
                /// Target selection keeps its power and target position. Unit info keeps its unit
                /// and its own previousState, so a chain such as target selection, unit info, this
                /// panel still leads back to the same target selection. Any other origin returns to
                /// action selection.
                /// </summary>
                private void InputListener_OnBack()
                {
                    if (previousState is SelectActionSubstate)
                    {
                        scheduleUnitsState.GoToSubstate(new SelectActionSubstate(scheduleUnitsState));
                    }
                    else if (previousState is SelectTargetSubstate)
                    {
                        SelectTargetSubstate state = previousState as SelectTargetSubstate;
                        scheduleUnitsState.GoToSubstate(new SelectTargetSubstate(scheduleUnitsState, state.Power, state.CurrentTargetPosition));
                    }
                    else if (previousState is UnitInfoSubstate)
                    {
                        UnitInfoSubstate state = previousState as UnitInfoSubstate;
                        scheduleUnitsState.GoToSubstate(new UnitInfoSubstate(scheduleUnitsState, state.unit, state.previousState));
                    }
                    else
                    {
                        scheduleUnitsState.GoToSubstate(new SelectActionSubstate(scheduleUnitsState));
                    }
                }

                /// <summary>
                /// Moves the corner HUD focus to a status effect group. Coming from action
                /// selection, it tries the current unit, then any player unit. Coming from target
                /// selection, it tries the highlighted target, then any enemy unit. If nothing is
                /// found, it falls back to the default group.
                /// </summary>
                private void CombatHUDController_OnEnemyCornerHUDRootShowComplete()
                {
                    bool foundUnit = false;

                    // Find the unit the current target has selected if possible
                    if (previousState is SelectActionSubstate)
                    {
                        foundUnit = combatController.combatHUDController.TryNavigatingToUnitStatusEffect((previousState as SelectActionSubstate).CurrentCombatUnit);

                        if (!foundUnit)
                        {
                            foundUnit = combatController.combatHUDController.TryNavigatingToPlayerUnitStatusEffect();
                        }
                    }
                    else if (previousState is SelectTargetSubstate)
                    {
                        // A negative highlighted position means no target is highlighted, so the
                        // lookup of a unit is skipped and only the enemy fallback is tried.
                        int position = combatController.combatPositionTargetingController.GetHighlightedPosition();
                        if (position >= 0)
                        {
                            CombatUnit targetUnit = combatController.combat.GetUnitAtPosition((Position)position);
                            foundUnit = combatController.combatHUDController.TryNavigatingToUnitStatusEffect(targetUnit);
                        }
                        if (!foundUnit)
                        {
                            foundUnit = combatController.combatHUDController.TryNavigatingToEnemyUnitStatusEffect();
                        }
                    }

                    // if all else fails go to the first status effect group
                    if (!foundUnit)
                    {
                        combatController.combatHUDController.CornerHUDButtonCollection.NavigateToDefaultGroup();
                    }
                }

                /// <summary>
                /// Leaving effect inspection mode behaves like back.
                /// </summary>
                private void OnExitEffectInspectionMode()
                {
                    InputListener_OnBack();
                }

                private void OnDirectionalInput(Vector2 direction)
                {

                }
            }

            private partial class UnitInfoSubstate : ScheduleUnitsSubstate
            {
                /// <summary>
                /// The unit to inspect first; it can be null, in which case Enter cycles to the
                /// next position.
                /// </summary>
                public CombatUnit unit;
                public ScheduleUnitsSubstate previousState;
                /// <summary>
                /// One single-position target group per unit on the field, filled in Enter and
                /// passed to the targeting controller so that every unit can be chosen.
                /// </summary>
                private List<CombatUnitPower.TargetGroup> targetGroupList = null;
                /// <summary>
                /// Gives the power of the unit's current execution only while the unit is in the
                /// Executing state and has an execution; otherwise null.
                /// </summary>
                private CombatUnitPower scheduledPower => unit.State == CombatUnit.UnitState.Executing && unit.CurrentPowerExecution != null ? unit.CurrentPowerExecution.power : null;

                List<CombatUnit> guardedUnitsList = new List<CombatUnit>();
                UnitActor.OutlineType mouseHoveredUnitPreviousOutlineType;
                UnitActor.OutlineType requiredTargetingTypeOutline;

                /// <summary>
                /// Each entry into unit info creates a new instance, so the target group list
                /// starts empty on every visit.
                /// </summary>
                public UnitInfoSubstate(ScheduleUnitsState scheduleUnitsState, CombatUnit unit, ScheduleUnitsSubstate previousState) : base(scheduleUnitsState)
                {
                    this.unit = unit;
                    this.previousState = previousState;

                    targetGroupList = new List<CombatUnitPower.TargetGroup>();
                }

                /// <summary>
                /// With a scheme other than KeyboardMouse, inspection only lasts while the inspect
                /// units button is held. If it is already released on entry, the substate dismisses
                /// itself straight away without calling base.Enter or subscribing anything.
                /// </summary>
                public override void Enter()
                {
                    if (combatController.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse
                        && !combatController.inputListener.IsInspectUnitsButtonDown)
                    {
                        OnDismissDetails();
                        return;
                    }

                    // The subscriptions below are matched one for one by the removals in Exit.
                    base.Enter();
                    combatController.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                    combatController.inputListener.OnExitUnitInspectionMode += OnDismissDetails;
                    combatController.inputListener.OnBack += OnBack;
                    combatController.inputListener.OnDirectionalInput += OnDirectionalInput;
                    combatController.inputListener.OnCycleNext += OnCycleNext;
                    combatController.inputListener.OnCyclePrevious += OnCyclePrevious;
                    combatController.inputListener.OnCancelScheduledPower += OnCancelScheduledPower;
                    combatController.combatPositionTargetingController.OnTargetHighlighted += OnTargetHighlighted;
                    combatController.combatPositionTargetingController.OnTargetSelected += OnTargetSelected;
                    combatController.combatHUDController.OnUnitHighlighted += OnUnitHighlightedFromHUD;
                    combatController.combatHUDController.OnUnitSelected += OnUnitSelectedFromHUD;
                    combatController.combatPowerPanelController.PowerDescriptionPanel.CancelPowerButton.OnSelected += CancelPowerButton_OnSelected;
                    combatController.exitInspectUnitsModeButton.OnSelected += ExitInspectUnitsModeButton_OnSelected;

                    ConnectToMouseCancelPowerEvents();
                    ConnectToHUDEffectInspectEvents();
                    ConnectToTimelineInspectEvents();

                    // Field HUDs are hidden and made non-interactive while the targeting buttons
                    // take over selection.
                    combatController.combatHUDController.EnableAllFieldHUDInteractable(false);
                    combatController.combatHUDController.ShowAllFieldHUDs(false);

                    //list of possible targets 
                    GameElementCollection<CombatUnit>.ReadOnlyCollection enemyUnitsList = combatController.combat.GetEnemyUnits();
                    for (int i = 0, count = enemyUnitsList.Count; i < count; i++)
                    {
                        CombatUnitPower.TargetGroup group = new CombatUnitPower.TargetGroup();
                        group.Add(enemyUnitsList[i].Position);
                        targetGroupList.Add(group);
                    }
                    GameElementCollection<CombatUnit>.ReadOnlyCollection playerUnitsList = combatController.combat.GetPlayerUnits();
                    for (int i = 0, count = playerUnitsList.Count; i < count; i++)
                    {
                        CombatUnitPower.TargetGroup group = new CombatUnitPower.TargetGroup();
                        group.Add(playerUnitsList[i].Position);
                        targetGroupList.Add(group);
                    }

                    // The controller is activated before its buttons are enabled for the collected
                    // groups. The mouse cancel buttons are then brought up to date.
                    combatController.combatPositionTargetingController.State = CombatPositionTargetingController.ControllerState.Active;
                    combatController.combatPositionTargetingController.EnableButtonsForPotentialTargets(targetGroupList);
                    combatController.combatPositionTargetingController.UpdateMouseCancelPowerButtons();
                    combatController.WorldController.TargetingController.SetVisible(true);

                    // A given unit is highlighted on gamepad but selected with keyboard and mouse,
                    // mirroring how OnCycleNext treats the two schemes. Without a unit,
                    // OnCycleNext chooses the starting position.
                    if (unit != null)
                    {
                        if (combatController.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
                            combatController.combatPositionTargetingController.HighlightUnitButton(unit);
                        else
                            combatController.combatPositionTargetingController.Select(unit.Position, true);
                    }
                    else
                    {
                        OnCycleNext();
                    }

                    combatController.combatUnitInspectModeController.SetVisible(true);
                    combatController.enterInspectUnitsModeButton.SetVisible(false);
                    combatController.exitInspectUnitsModeButton.SetVisible(true);

                    // Remaining focus is the player's squad focus resource minus what scheduled
                    // powers already use. For example, 5 held and 2 scheduled passes 3 remaining,
                    // the squad limit, and 2 used.
                    int usedSquadFocus = combatController.Combat.GetPlayerScheduledSquadFocus();
                    combatController.combatHUDController.RefreshPlayerSquadFocus(
                        combatController.Game.PlayerResources[combatController.Game.SquadFocusResourceType] - usedSquadFocus,
                        combatController.Game.PlayerSquad.SquadFocusLimit, usedSquadFocus);

                    // Called once directly so the button bar, mouse buttons and cancel button
                    // match the current scheme from the start.
                    OnInputSchemeChanged(combatController.inputListener.CurrentInputScheme);
                }

                /// <summary>
                /// Clears DisableMouseCycleActions and removes every handler added in Enter. It
                /// then restores field HUDs and hides inspection panels. The targeting controller
                /// is set Hidden and reticles are cleared. The camera returns to the player turn
                /// view, and the timeline is rebuilt for the round it currently shows.
                /// </summary>
                public override void Exit()
                {
                    base.Exit();

                    // The flag is reset on every exit, whoever set it, so mouse cycling works
                    // again in the next substate.
                    combatController.inputListener.DisableMouseCycleActions = false;

                    combatController.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
                    combatController.inputListener.OnExitUnitInspectionMode -= OnDismissDetails;
                    combatController.inputListener.OnBack -= OnBack;
                    combatController.inputListener.OnDirectionalInput -= OnDirectionalInput;
                    combatController.inputListener.OnCycleNext -= OnCycleNext;
                    combatController.inputListener.OnCyclePrevious -= OnCyclePrevious;
                    combatController.inputListener.OnCancelScheduledPower -= OnCancelScheduledPower;
                    combatController.combatPositionTargetingController.OnTargetHighlighted -= OnTargetHighlighted;
                    combatController.combatPositionTargetingController.OnTargetSelected -= OnTargetSelected;
                    combatController.combatHUDController.OnUnitHighlighted -= OnUnitHighlightedFromHUD;
                    combatController.combatHUDController.OnUnitSelected -= OnUnitSelectedFromHUD;
                    combatController.combatPowerPanelController.PowerDescriptionPanel.CancelPowerButton.OnSelected -= CancelPowerButton_OnSelected;
                    combatController.exitInspectUnitsModeButton.OnSelected -= ExitInspectUnitsModeButton_OnSelected;

                    DisconnectFromMouseCancelPowerEvents();
                    DisconnectFromHUDEffectInspectEvents();
                    DisconnectFromTimelineInspectEvents();

                    combatController.combatHUDController.EnableAllFieldHUDInteractable(true);
                    combatController.combatHUDController.ShowAllPlayerFieldHUDs(false);

                    combatController.combatHUDController.ShowAllEnemyFieldHUDs(true);
                    combatController.combatHUDController.HighlightAllCornerHUDs(false);

                    combatController.combatHUDController.HideAllPowerEstimatedResultsPreviews();
                    combatController.combatHUDController.ShowAllFieldHUDReactions(false);
                    combatController.combatHUDController.HideAllVulnerabilityReactionsOnField();
                    combatController.combatHUDController.ShowPlayerSquadFocusPreview(false);

                    combatController.combatPowerPanelController.SetVisible(false);
                    combatController.combatPowerPanelControllerFlipped.SetVisible(false);

                    combatController.combatPositionTargetingController.State = CombatPositionTargetingController.ControllerState.Hidden;
                    combatController.combatPositionTargetingController.EnableAllButtons(false);
                    combatController.WorldController.TargetingController.SetVisible(false);
                    combatController.WorldController.TargetingController.ClearAllReticles();
                    combatController.WorldController.EnableAllUnitOutlines(false);
                    combatController.WorldController.SetAllUnitUISortOrderPriorties(false);
                    combatController.WorldController.TransitionToPlayerTurnCamera();
                    combatController.combatTimelineController.StopAllPortraitAnimations();
                    combatController.combatTimelineController.RebuildTimeline(combatController.combatTimelineController.CurrentDisplayedRound, true);
                    combatController.combatTimelineController.HideAllCriticalHitLabels();
                    combatController.combatTimelineController.HideAllBreakLabels();
                    combatController.combatTimelineController.HideAllPortraitStaggerPreviews();

                    combatController.enterInspectUnitsModeButton.SetVisible(false);
                    combatController.exitInspectUnitsModeButton.SetVisible(false);
                    combatController.buttonInfoBar.SetVisible(false);
                    combatController.combatUnitInspectModeController.SetVisible(false);
                }

                /// <summary>
                /// Refreshes the button bar and mouse buttons for the new scheme. The cancel button
                /// in the power description panel is shown only for schemes other than
                /// KeyboardMouse. With a mouse, the targeting controller's own cancel buttons are
                /// refreshed instead.
                /// </summary>
                private void OnInputSchemeChanged(GameInputScheme currentScheme)
                {
                    ConfigureButtonInfoBar();
                    ConfigureInspectUnitMouseButtons(currentScheme);
                    combatController.combatPositionTargetingController.UpdateMouseCancelPowerButtons();
                    combatController.combatPowerPanelController.PowerDescriptionPanel.CancelPowerButton.SetVisible(
                        currentScheme != GameInputScheme.KeyboardMouse);
                }

                /// <summary>
                /// Keyboard and mouse get scroll-wheel and cycle cells, while other schemes get one
                /// generic navigation cell. An effect inspection cell is added only while a power
                /// panel shows a trait or effect. A scrolling cell is added only while the trait
                /// and effect popup is open.
                /// </summary>
                protected override void ConfigureButtonInfoBar()
                {
                    combatController.buttonInfoBar.RemoveAllCells();

                    if (combatController.inputListener.CurrentInputScheme == GameInputScheme.KeyboardMouse)
                    {
                        combatController.buttonInfoBar.AddMouseScrollWheelCell(null, ButtonInfoBar.AnchorPosition.Left);
                        combatController.buttonInfoBar.AddCell("UICyclePrevious", null, ButtonInfoBar.AnchorPosition.Left);
                        combatController.buttonInfoBar.AddCell("UICycleNext",
                            combatController.Game.GetUIString("bibCombatCycleUnits"), ButtonInfoBar.AnchorPosition.Left);
                    }
                    else
                    {
                        combatController.buttonInfoBar.AddGenericNavigationCell(
                            combatController.Game.GetUIString("bibGenericNavigation"), ButtonInfoBar.AnchorPosition.Left);
                    }

                    if (combatController.IsAPowerPanelTraitOrEffectShowing())
                    {
                        combatController.buttonInfoBar.AddCell(
                            "EngageEffectInspectionMode",
                            combatController.Game.GetUIString("bibCombatInspectEffects"),
                            ButtonInfoBar.AnchorPosition.Left);
                    }

                    if (combatController.IsAPowerPanelTraitAndEffectPopupShowing())
                        combatController.buttonInfoBar.AddAlternateNavigationCell(
                            combatController.Game.GetUIString("bibCombatScrollEffects"), ButtonInfoBar.AnchorPosition.Left);

                    combatController.buttonInfoBar.SetVisible(true);
                }

                /// <summary>
                /// Off KeyboardMouse, back does nothing while the inspected unit is a player unit
                /// that is executing a power. For example, on gamepad with such a unit, back is
                /// ignored, while with keyboard and mouse the same unit is dismissed.
                /// </summary>
                private void OnBack()
                {
                    if (combatController.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse
                        && unit != null && unit.IsPlayerUnit
                        && unit.CurrentPowerExecution != null
                        && unit.State == CombatUnit.UnitState.Executing)
                        return;

                    OnDismissDetails();
                }

                /// <summary>
                /// Returns to target selection with the same power and target position when that is
                /// where inspection began. Any other origin, including a status effect panel, leads
                /// to action selection.
                /// </summary>
                private void OnDismissDetails()
                {
                    if (previousState is SelectTargetSubstate)
                        scheduleUnitsState.GoToSubstate(new SelectTargetSubstate(scheduleUnitsState,
                            (previousState as SelectTargetSubstate).Power, (previousState as SelectTargetSubstate).CurrentTargetPosition));
                    else
                        scheduleUnitsState.GoToSubstate(new SelectActionSubstate(scheduleUnitsState));
                }

                private void OnDirectionalInput(Vector2 input)
                {
                    combatController.combatPositionTargetingController.ButtonGroup.NavigateTowards(input);
                }

                /// <summary>
                /// On gamepad, cycling only moves the highlight. With keyboard and mouse it selects
                /// the next position, matching how Enter picks the first unit.
                /// </summary>
                private void OnCycleNext()
                {
                    if (combatController.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
                        combatController.combatPositionTargetingController.HighlightNextPosition();
                    else
                        combatController.combatPositionTargetingController.SelectNextPosition();
                }
            }
        }
    }
}
