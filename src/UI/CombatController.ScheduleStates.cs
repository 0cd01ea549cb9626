/*
 * Runs the combat UI as a state machine driven by engine events. ReadyState asks the engine for
 * its next combat event and switches to a state built for that event's type. The event states
 * shown here pass the event back to Combat.ProcessCombatEvent and then return to ready.
 * ScheduleUnitsState handles the player's scheduling turn: it keeps the selected unit as an index
 * into the event's parallel units and ready lists, and it hands input to one substate at a time
 * through GoToSubstate, which exits the old substate before entering the new one. Substates hook
 * input, HUD, timeline and panel events when they connect or enter, and must remove the same
 * handlers when they disconnect or exit.
 */
using DG.Tweening;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public partial class CombatController : GameMonoBehaviour
    {
        private partial class ReadyState : CombatControllerState
        {
            /// <summary>
            /// Picks the next controller state from the engine's pending event, and the order of
            /// the checks matters. A pending tutorial or a loading unit actor blocks dispatch.
            /// Combat.Finished is tested after the maneuver, reward, death, power scheduling, event
            /// trigger and execute power checks, so those events still play out once combat is
            /// finished, while the event types tested after it are replaced by the ending state.
            /// </summary>
            public override void Process()
            {
                // While a tutorial is pending, Process returns without any transition, so no event
                // is dispatched.
                if (combatController.Game.HasPendingTutorial())
                    return;
                // Unit actors still loading take priority over every combat event, and the loading
                // state is entered instead.
                if (combatController.IsAnyUnitActorLoading())
                {
                    combatController.GoToState(new CombatController.UnitActorLoadingState(combatController));
                    return;
                }
                // The chosen state receives this same event instance. Every event state in this
                // file hands it to Combat.ProcessCombatEvent before returning to ready.
                CombatEvent nextCombatEvent = Combat.GetNextCombatEvent();
                if (nextCombatEvent is SuccessfulManeuverEvent)
                {
                    combatController.GoToState(new CombatController.SuccessfulManeuverState(combatController, nextCombatEvent as SuccessfulManeuverEvent));
                }
                else if (nextCombatEvent is ResourceRewardsEvent)
                {
                    combatController.GoToState(new CombatController.ResourceRewardsState(combatController, nextCombatEvent as ResourceRewardsEvent));
                }
                else if (nextCombatEvent is UnitDeathEvent)
                {
                    combatController.GoToState(new CombatController.UnitDeathState(combatController, nextCombatEvent as UnitDeathEvent));
                }
                else if (nextCombatEvent is PowerSchedulingEvent)
                {
                    combatController.GoToState(new CombatController.PowerSchedulingState(combatController, nextCombatEvent as PowerSchedulingEvent));
                }
                else if (nextCombatEvent is EventTriggerEvent)
                {
                    combatController.GoToState(new CombatController.EventTriggerState(combatController, nextCombatEvent as EventTriggerEvent));
                }
                else if (nextCombatEvent is ExecutePowerEvent)
                {
                    combatController.GoToState(new CombatController.ExecutePowerState(combatController, nextCombatEvent as ExecutePowerEvent));
                }
                else if (Combat.Finished)
                {
                    combatController.GoToState(new CombatController.EndingState(combatController, false));
                }
                else if (nextCombatEvent is UnitPreparationEvent)
                {
                    combatController.GoToState(new CombatController.UnitPreparationState(combatController, nextCombatEvent as UnitPreparationEvent));
                }
                else if (nextCombatEvent is WarmupPowerEvent)
                {
                    combatController.GoToState(new CombatController.WarmupPowerState(combatController, nextCombatEvent as WarmupPowerEvent));
                }
                else if (nextCombatEvent is CooldownPowerEvent)
                {
                    combatController.GoToState(new CombatController.CooldownPowerState(combatController, nextCombatEvent as CooldownPowerEvent));
                }
                else if (nextCombatEvent is EffectTicksEvent)
                {
                    combatController.GoToState(new CombatController.EffectTicksState(combatController, nextCombatEvent as EffectTicksEvent));
                }
                else if (nextCombatEvent is EffectExpiryEvent)
                {
                    combatController.GoToState(new CombatController.EffectExpiryState(combatController, nextCombatEvent as EffectExpiryEvent));
                }
                else if (nextCombatEvent is RetreatEvent)
                {
                    combatController.GoToState(new CombatController.RetreatState(combatController, nextCombatEvent as RetreatEvent));
                }
                else if (nextCombatEvent is NoActionForPlayerUnitEvent)
                {
                    combatController.GoToState(new CombatController.NoActionForPlayerUnitState(combatController, nextCombatEvent as NoActionForPlayerUnitEvent));
                }
                else if (nextCombatEvent is ScheduleAIEvent)
                {
                    // The enemy phase intro runs only when the phase is not already Enemy and the
                    // enemy transition has not yet run this round. The intro state is built
                    // without the event. The AI scheduling state gets the event once either
                    // condition fails.
                    if (combatController.CurrentPhase != CombatController.Phase.Enemy && !combatController.hasDoneEnemyPhaseTransitionThisRound)
                        combatController.GoToState(new CombatController.EnemyPhaseIntroState(combatController));
                    else
                        combatController.GoToState(new CombatController.ScheduleAIState(combatController, nextCombatEvent as ScheduleAIEvent));
                }
                else if (nextCombatEvent is ScheduleUnitsEvent)
                {
                    // Same gate as the AI case, for the player phase. ScheduleUnitsState is
                    // reached only when the phase is already Player or the player transition has
                    // already run this round.
                    if (combatController.CurrentPhase != CombatController.Phase.Player && !combatController.hasDonePlayerPhaseTransitionThisRound)
                        combatController.GoToState(new CombatController.PlayerPhaseIntroState(combatController));
                    else
                        combatController.GoToState(new CombatController.ScheduleUnitsState(combatController, nextCombatEvent as ScheduleUnitsEvent));
                }
                else if (nextCombatEvent is PowerCostEvent)
                {
                    combatController.GoToState(new CombatController.PowerCostState(combatController, nextCombatEvent as PowerCostEvent));
                }
                else if (nextCombatEvent is AdvanceRoundEvent)
                {
                    // The first AdvanceRoundEvent seen outside the execution phase autosaves and
                    // then plays the execution phase intro. Only when the phase is already
                    // Execution does AdvanceRoundState receive the event.
                    if (combatController.CurrentPhase != CombatController.Phase.Execution)
                    {
                        combatController.GameController.AutoSave();
                        combatController.GoToState(new CombatController.ExecutionPhaseIntroState(combatController));
                    }
                    else
                        combatController.GoToState(new CombatController.AdvanceRoundState(combatController, nextCombatEvent as AdvanceRoundEvent));
                }
                else if (nextCombatEvent is NextRoundEvent)
                {
                    // Runs the rewind check before saving. The rewind save is keyed by the coming
                    // round, so with Combat.Time.Rounds at 3 the save is stored under 4, and then
                    // NextRoundState handles the event.
                    combatController.CheckRewinding();
                    combatController.GameController.RewindSave(Combat.Time.Rounds + 1);
                    combatController.GoToState(new CombatController.NextRoundState(combatController, nextCombatEvent as NextRoundEvent));
                }
                else
                    Debug.LogWarning("Unexpected event: " + nextCombatEvent.GetType().Name);
            }
        }
        /// <summary>
        /// Shows the mid-battle reward panel for a ResourceRewardsEvent, applies the event in the
        /// engine, and returns to ready in the same call.
        /// </summary>
        private class ResourceRewardsState : CombatControllerState
        {
            private ResourceRewardsEvent resourceRewardsEvent;

            public ResourceRewardsState(CombatController combatController, ResourceRewardsEvent resourceRewardsEvent)
              : base(combatController)
            {
                this.resourceRewardsEvent = resourceRewardsEvent;
            }

            public override void Process()
            {
                // The panel is made visible before it is configured and animated. The animation is
                // only started here, so ready runs again while the panel may still be animating.
                combatController.combatMidBattleRewardPanel.SetVisible(true);
                combatController.combatMidBattleRewardPanel.Configure(this.resourceRewardsEvent);
                combatController.combatMidBattleRewardPanel.PlayAnimation();
                Combat.ProcessCombatEvent(this.resourceRewardsEvent);
                this.BackToReady();
            }
        }
        /// <summary>
        /// Pass-through state with no UI of its own. It applies the retreat event in the engine and
        /// returns to ready.
        /// </summary>
        private class RetreatState : CombatControllerState
        {
            private RetreatEvent retreatEvent;

            public RetreatState(CombatController combatController, RetreatEvent retreatEvent)
              : base(combatController)
            {
                this.retreatEvent = retreatEvent;
            }

            public override void Process()
            {
                Combat.ProcessCombatEvent(this.retreatEvent);
                this.BackToReady();
            }
        }
        /// <summary>
        /// Pass-through state for AI scheduling. The engine does the work in ProcessCombatEvent and
        /// control returns to ready at once.
        /// </summary>
        private class ScheduleAIState : CombatController.CombatControllerState
        {
            private Peltetix.SRRW.Engine.Combat.ScheduleAIEvent scheduleAIEvent;

            public ScheduleAIState(CombatController combatController, Peltetix.SRRW.Engine.Combat.ScheduleAIEvent scheduleAIEvent)
              : base(combatController)
            {
                this.scheduleAIEvent = scheduleAIEvent;
            }

            public override void Process()
            {
                Combat.ProcessCombatEvent(this.scheduleAIEvent);
                this.BackToReady();
            }
        }
        private partial class ScheduleUnitsState : CombatController.CombatControllerState
        {
            /// <summary>
            /// -1 means no unit is selected yet. SelectNextAvailableUnit computes (-1 + 1) % count,
            /// so its first search starts at index 0.
            /// </summary>
            private int currentUnitIndex = -1;
            /// <summary>
            /// units and ready are read as parallel lists, where ready[i] says whether units[i] may
            /// still be given an action.
            /// </summary>
            private Peltetix.SRRW.Engine.Combat.ScheduleUnitsEvent scheduleUnitsEvent;
            /// <summary>
            /// The one active substate that owns input, or null when none is active. Change it only
            /// through GoToSubstate so that Exit and Enter stay paired.
            /// </summary>
            private CombatController.ScheduleUnitsState.ScheduleUnitsSubstate substate;

            /// <summary>
            /// Counts the true entries in ready. For example, ready = [true, false, true] gives 2.
            /// </summary>
            protected int ReadyUnitsCount
            {
                get
                {
                    int num = 0;
                    foreach (bool flag in this.scheduleUnitsEvent.ready)
                    {
                        if (flag)
                            ++num;
                    }
                    return num;
                }
            }

            public ScheduleUnitsState(
              CombatController combatController,
              Peltetix.SRRW.Engine.Combat.ScheduleUnitsEvent scheduleUnitsEvent)
              : base(combatController)
            {
                this.scheduleUnitsEvent = scheduleUnitsEvent;
            }

            /// <summary>
            /// Leaves fast-forward mode and hides its availability display first. It then resumes
            /// on the unit that last chose a power, if that index is still inside the units list
            /// and that unit is still ready, and otherwise searches for the next ready unit. For
            /// example, with the last index 2, three units and ready[2] true, unit 2 is selected
            /// and SelectActionSubstate is entered.
            /// </summary>
            public override void Process()
            {
                this.OnExitFastForwardMode();
                this.combatController.combatFastForwardPanel.ShowFastForwardPossibleDisplay(false);
                // The range checks come before ready[...] is indexed, so a stale index from an
                // earlier round, such as -1 or one past the end, falls through to
                // SelectNextAvailableUnit.
                if (this.combatController.lastPlayerUnitToSelectPowerIndex >= 0 && this.combatController.lastPlayerUnitToSelectPowerIndex < this.scheduleUnitsEvent.units.Count && this.scheduleUnitsEvent.ready[this.combatController.lastPlayerUnitToSelectPowerIndex])
                {
                    this.SelectUnit(this.combatController.lastPlayerUnitToSelectPowerIndex);
                    this.GoToSubstate(new CombatController.ScheduleUnitsState.SelectActionSubstate(this));
                }
                else
                    this.SelectNextAvailableUnit();
            }

            /// <summary>
            /// Only the base Exit runs here. The active substate is exited through
            /// GoToSubstate(null) in Proceed before the state returns to ready.
            /// </summary>
            public override void Exit()
            {
                base.Exit();
            }

            /// <summary>
            /// Only records the index. It does not change the substate; callers enter
            /// SelectActionSubstate themselves when they need it.
            /// </summary>
            private void SelectUnit(int index)
            {
                if (this.currentUnitIndex == index)
                    return;
                this.currentUnitIndex = index;
            }

            /// <summary>
            /// Finds the unit by comparing with == and selects it only if its ready flag is set.
            /// The loop stops at the first match either way, so a matching unit that is not ready,
            /// or a unit that is absent, leaves the selection unchanged.
            /// </summary>
            private void SelectUnit(Peltetix.SRRW.Engine.Combat.CombatUnit unit)
            {
                for (int index = 0; index < this.scheduleUnitsEvent.units.Count; ++index)
                {
                    if (this.scheduleUnitsEvent.units[index] == unit)
                    {
                        if (this.scheduleUnitsEvent.ready[index])
                        {
                            this.SelectUnit(index);
                            break;
                        }
                        break;
                    }
                }
            }

            /// <summary>
            /// Searches forward from the unit after the current one and wraps with modulo. It stops
            /// on reaching the current index, so the current unit is never reconsidered. For
            /// example, with count 4 and current 2 it checks 3, 0 and 1. When a ready unit is
            /// found, it selects that unit and enters a fresh SelectActionSubstate. If none is
            /// found, the substate is left as it was.
            /// </summary>
            private void SelectNextAvailableUnit()
            {
                int count = this.scheduleUnitsEvent.units.Count;
                for (int index = (this.currentUnitIndex + 1) % count; index != this.currentUnitIndex; index = (index + 1) % count)
                {
                    if (this.scheduleUnitsEvent.ready[index])
                    {
                        this.SelectUnit(index);
                        this.GoToSubstate(new CombatController.ScheduleUnitsState.SelectActionSubstate(this));
                        break;
                    }
                }
            }

            /// <summary>
            /// Mirror of SelectNextAvailableUnit, searching backward. A negative index wraps to
            /// count - 1. For example, with count 4 and current 1 it checks 0, 3 and 2. With
            /// current 0 it starts at -1, which wraps to 3, and checks 3, 2 and 1.
            /// </summary>
            private void SelectPreviousAvailableUnit()
            {
                int count = this.scheduleUnitsEvent.units.Count;
                for (int index = this.currentUnitIndex - 1; index != this.currentUnitIndex; --index)
                {
                    if (index < 0)
                        index = count - 1;
                    if (this.scheduleUnitsEvent.ready[index])
                    {
                        this.SelectUnit(index);
                        this.GoToSubstate(new CombatController.ScheduleUnitsState.SelectActionSubstate(this));
                        break;
                    }
                }
            }

            /// <summary>
            /// Exits the active substate before the engine processes the scheduling event, so no
            /// substate handler stays hooked while the event is applied and control returns to
            /// ready.
            /// </summary>
            private void Proceed()
            {
                this.GoToSubstate(null);
                Combat.ProcessCombatEvent(this.scheduleUnitsEvent);
                this.BackToReady();
            }

            /// <summary>
            /// Always exits the old substate before assigning and entering the new one. Passing
            /// null just exits. Passing a new instance of the same substate type rebuilds it, which
            /// is how the cancel paths below refresh the display.
            /// </summary>
            private void GoToSubstate(
              CombatController.ScheduleUnitsState.ScheduleUnitsSubstate next)
            {
                if (this.substate != null)
                    this.substate.Exit();
                this.substate = next;
                if (this.substate == null)
                    return;
                this.substate.Enter();
            }

            /// <summary>
            /// Modal dialog asking whether to rewind. Directional, confirm and back input are
            /// routed to the dialog's button group while it is active.
            /// </summary>
            private class ConfirmRewindSubstate : CombatController.ScheduleUnitsState.ScheduleUnitsSubstate
            {
                public ConfirmRewindSubstate(
                  CombatController.ScheduleUnitsState scheduleUnitsState)
                  : base(scheduleUnitsState)
                {
                }

                /// <summary>
                /// Hooks five handlers, three on the input listener and two on the dialog. Exit
                /// removes the same five, so any handler added here must also be removed there or
                /// it keeps firing after the substate changes.
                /// </summary>
                public override void Enter()
                {
                    this.combatController.inputListener.OnDirectionalInput += new System.Action<Vector2>(this.InputListener_OnDirectionalInput);
                    this.combatController.inputListener.OnConfirm += new Action(this.InputListener_OnConfirm);
                    this.combatController.inputListener.OnBack += new Action(this.InputListener_OnBack);
                    this.combatController.dialogPopup.OnOption1Selected += new Action(this.OnAccept);
                    this.combatController.dialogPopup.OnOption2Selected += new Action(this.OnDecline);
                    this.combatController.dialogPopup.ConfigureAndShow(this.combatController.Game.GetUIString("combatUseRewindTitle"), this.combatController.Game.GetUIString("combatUseRewindMessage"), this.combatController.Game.GetUIString("combatUseRewindConfirmButton"), this.combatController.Game.GetUIString("combatUseRewindCancelButton"), null);
                    // Starts with no button highlighted. Keyboard-and-mouse users keep it that
                    // way, while other input schemes get the right button highlighted so confirm
                    // has a target.
                    this.combatController.dialogPopup.ButtonGroup.UnhighlightAllButtons(false);
                    if (this.combatController.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse)
                        return;
                    this.combatController.dialogPopup.HighlightRightButton();
                }

                public override void Exit()
                {
                    this.combatController.inputListener.OnDirectionalInput -= new System.Action<Vector2>(this.InputListener_OnDirectionalInput);
                    this.combatController.inputListener.OnConfirm -= new Action(this.InputListener_OnConfirm);
                    this.combatController.inputListener.OnBack -= new Action(this.InputListener_OnBack);
                    this.combatController.dialogPopup.OnOption1Selected -= new Action(this.OnAccept);
                    this.combatController.dialogPopup.OnOption2Selected -= new Action(this.OnDecline);
                }

                /// <summary>
                /// Back selects the dialog's right button rather than leaving the substate
                /// directly, so the result is whatever that button's option handler does.
                /// </summary>
                private void InputListener_OnBack()
                {
                    this.combatController.dialogPopup.SelectRightButton();
                }

                private void InputListener_OnConfirm()
                {
                    this.combatController.dialogPopup.ButtonGroup.SelectHighlightedButton();
                }

                private void InputListener_OnDirectionalInput(Vector2 direction)
                {
                    this.combatController.dialogPopup.ButtonGroup.NavigateTowards(direction);
                }

                /// <summary>
                /// Only starts the rewind on the controller. This substate does not change the
                /// current substate or remove its own handlers here.
                /// </summary>
                private void OnAccept()
                {
                    this.combatController.Rewind();
                }

                /// <summary>
                /// Declining returns to action selection for the current unit as a fresh
                /// SelectActionSubstate. GoToSubstate calls this substate's Exit, which unhooks the
                /// dialog handlers.
                /// </summary>
                private void OnDecline()
                {
                    this.scheduleUnitsState.GoToSubstate(new CombatController.ScheduleUnitsState.SelectActionSubstate(this.scheduleUnitsState));
                }
            }
            private abstract partial class ScheduleUnitsSubstate
            {
                /// <summary>
                /// Back-reference to the owning state. The protected properties below read through
                /// it, so a substate always sees the live selection index, event and active
                /// substate rather than copies made at construction.
                /// </summary>
                protected CombatController.ScheduleUnitsState scheduleUnitsState;
                /// <summary>
                /// Set when inspect events are connected while the right mouse button is held.
                /// While it is set, OnUnitInspected does nothing, so the held press is not taken as
                /// a new inspect click. DoDetectMouseUp clears it.
                /// </summary>
                private bool ignoreMouseClicks;
                private List<Peltetix.SRRW.Engine.Combat.CombatUnit> currentTimelineAnimationTargets;

                public ScheduleUnitsSubstate(CombatController.ScheduleUnitsState scheduleUnitsState)
                {
                    this.scheduleUnitsState = scheduleUnitsState;
                }

                protected CombatController combatController => this.scheduleUnitsState.combatController;

                protected Peltetix.SRRW.Engine.Combat.ScheduleUnitsEvent scheduleUnitsEvent => this.scheduleUnitsState.scheduleUnitsEvent;

                protected int currentUnitIndex => this.scheduleUnitsState.currentUnitIndex;

                /// <summary>
                /// True if any unit in the event is in the Executing state, which this code treats
                /// as a power already scheduled. CancelAllScheduledPowers uses the same test.
                /// </summary>
                protected bool IsAUnitPowerScheduled
                {
                    get
                    {
                        foreach (Peltetix.SRRW.Engine.Combat.CombatUnit unit in this.scheduleUnitsEvent.units)
                        {
                            if (unit.State == Peltetix.SRRW.Engine.Combat.CombatUnit.UnitState.Executing)
                                return true;
                        }
                        return false;
                    }
                }

                /// <summary>
                /// Enter and Exit are empty by default, and subclasses override them to hook and
                /// unhook their handlers.
                /// </summary>
                public virtual void Enter()
                {
                }

                public virtual void Exit()
                {
                }

                protected virtual void ConfigureButtonInfoBar()
                {
                }

                /// <summary>
                /// Unschedules the power of every Executing unit. The removal animation plays only
                /// for units where UnschedulePowerExecution returned true. If none succeeded, it
                /// returns without further changes. Otherwise it rebuilds the timeline for the
                /// displayed round and recreates the active substate if it is SelectActionSubstate
                /// or UnitInfoSubstate, so that the substate shows the change; any other active
                /// substate is left as it is.
                /// </summary>
                protected void CancelAllScheduledPowers()
                {
                    bool flag = false;
                    foreach (Peltetix.SRRW.Engine.Combat.CombatUnit unit in this.scheduleUnitsEvent.units)
                    {
                        if (unit.State == Peltetix.SRRW.Engine.Combat.CombatUnit.UnitState.Executing && unit.UnschedulePowerExecution())
                        {
                            flag = true;
                            this.combatController.combatTimelineController.PlayRemovePortraitAnimation(unit.CurrentPowerExecution);
                        }
                    }
                    if (!flag)
                        return;
                    this.combatController.combatTimelineController.RebuildTimeline(this.combatController.combatTimelineController.CurrentDisplayedRound, true, false);
                    if (this.scheduleUnitsState.substate is CombatController.ScheduleUnitsState.SelectActionSubstate)
                        this.scheduleUnitsState.GoToSubstate(new CombatController.ScheduleUnitsState.SelectActionSubstate(this.scheduleUnitsState));
                    else if (this.scheduleUnitsState.substate is CombatController.ScheduleUnitsState.UnitInfoSubstate)
                    {
                        CombatController.ScheduleUnitsState.UnitInfoSubstate substate = this.scheduleUnitsState.substate as CombatController.ScheduleUnitsState.UnitInfoSubstate;
                        // The rebuilt info substate keeps the same inspected unit and the same
                        // state to return to.
                        this.scheduleUnitsState.GoToSubstate(new CombatController.ScheduleUnitsState.UnitInfoSubstate(this.scheduleUnitsState, substate.unit, substate.previousState));
                    }
                }

                /// <summary>
                /// HUD inspection and targeting inspection both route to OnUnitInspected. Each
                /// handler added here is removed in DisconnectFromUnitInspectEvents.
                /// </summary>
                protected void ConnectToUnitInspectEvents()
                {
                    this.combatController.inputListener.OnEnterUnitInspectionMode += new Action(this.OnEnterUnitInspectionMode);
                    this.combatController.combatHUDController.OnUnitInspected += new Action<Peltetix.SRRW.Engine.Combat.CombatUnit>(this.OnUnitInspected);
                    this.combatController.combatPositionTargetingController.OnTargetInspected += new Action<Peltetix.SRRW.Engine.Combat.CombatUnit>(this.OnUnitInspected);
                    this.combatController.enterInspectUnitsModeButton.OnSelected += new Action<NavigableButton, bool>(this.EnterInspectUnitsModeButton_OnSelected);
                    this.combatController.enterInspectUnitsModeButton.SetVisible(true);
                    this.combatController.exitInspectUnitsModeButton.SetVisible(false);
                    this.ConfigureInspectUnitMouseButtons(this.combatController.inputListener.CurrentInputScheme);
                    // Mouse button 1 is Unity's right button. If it is already down when the
                    // substate connects, clicks are ignored until a coroutine sees the button
                    // released.
                    if (!Input.GetMouseButton(1))
                        return;
                    this.ignoreMouseClicks = true;
                    this.combatController.StartCoroutine(this.DoDetectMouseUp());
                }

                /// <summary>
                /// Mirrors ConnectToUnitInspectEvents handler for handler, and hides both
                /// inspect-mode buttons.
                /// </summary>
                protected void DisconnectFromUnitInspectEvents()
                {
                    this.combatController.inputListener.OnEnterUnitInspectionMode -= new Action(this.OnEnterUnitInspectionMode);
                    this.combatController.combatHUDController.OnUnitInspected -= new Action<Peltetix.SRRW.Engine.Combat.CombatUnit>(this.OnUnitInspected);
                    this.combatController.combatPositionTargetingController.OnTargetInspected -= new Action<Peltetix.SRRW.Engine.Combat.CombatUnit>(this.OnUnitInspected);
                    this.combatController.enterInspectUnitsModeButton.OnSelected -= new Action<NavigableButton, bool>(this.EnterInspectUnitsModeButton_OnSelected);
                    this.combatController.enterInspectUnitsModeButton.SetVisible(false);
                    this.combatController.exitInspectUnitsModeButton.SetVisible(false);
                }

                /// <summary>
                /// Forgets the last inspected unit if it has died. In target selection it prefers
                /// the unit at the current target position and falls back to the last inspected
                /// unit if that position is empty, which may be null. The current substate is
                /// passed as the state the info view returns to.
                /// </summary>
                protected void OnEnterUnitInspectionMode()
                {
                    if (this.combatController.lastInspectedUnit != null && this.combatController.lastInspectedUnit.State == Peltetix.SRRW.Engine.Combat.CombatUnit.UnitState.Dead)
                        this.combatController.lastInspectedUnit = null;
                    Peltetix.SRRW.Engine.Combat.CombatUnit unit = this.combatController.lastInspectedUnit;
                    if (this.scheduleUnitsState.substate is CombatController.ScheduleUnitsState.SelectTargetSubstate)
                    {
                        Peltetix.SRRW.Engine.Combat.Position targetPosition = (this.scheduleUnitsState.substate as CombatController.ScheduleUnitsState.SelectTargetSubstate).CurrentTargetPosition;
                        Peltetix.SRRW.Engine.Combat.CombatUnit unitAtPosition = this.combatController.Combat.GetUnitAtPosition(targetPosition);
                        if (unitAtPosition != null)
                            unit = unitAtPosition;
                    }
                    this.scheduleUnitsState.GoToSubstate(new CombatController.ScheduleUnitsState.UnitInfoSubstate(this.scheduleUnitsState, unit, this.scheduleUnitsState.substate));
                }

                protected void OnUnitInspected(Peltetix.SRRW.Engine.Combat.CombatUnit unit)
                {
                    if (this.ignoreMouseClicks)
                        return;
                    this.scheduleUnitsState.GoToSubstate(new CombatController.ScheduleUnitsState.UnitInfoSubstate(this.scheduleUnitsState, unit, this.scheduleUnitsState.substate));
                }

                protected void ConfigureInspectUnitMouseButtons(ControllerSupport.GameInputScheme inputScheme)
                {
                    this.combatController.inspectUnitButtonsRoot.SetActive(inputScheme == ControllerSupport.GameInputScheme.KeyboardMouse);
                }

                /// <summary>
                /// Acts only on selection. The button is then deselected so that it can be selected
                /// again later.
                /// </summary>
                private void EnterInspectUnitsModeButton_OnSelected(
                  NavigableButton button,
                  bool isSelected)
                {
                    if (!isSelected)
                        return;
                    this.OnEnterUnitInspectionMode();
                    button.Select(false);
                }

                /// <summary>
                /// Polls once per frame. On the frame the right button is released, it waits one
                /// more frame before clearing ignoreMouseClicks, so the release frame's click is
                /// still ignored. The loop also ends if the flag is already false.
                /// </summary>
                private IEnumerator DoDetectMouseUp()
                {
                    while (this.ignoreMouseClicks)
                    {
                        if (Input.GetMouseButtonUp(1))
                        {
                            yield return null;
                            this.ignoreMouseClicks = false;
                            yield break;
                        }
                        yield return null;
                    }
                }

                /// <summary>
                /// The normal and flipped power panels are wired to the same handlers, so
                /// inspection works whichever panel shows the unit.
                /// DisconnectFromHUDEffectInspectEvents removes each of these handlers.
                /// </summary>
                protected void ConnectToHUDEffectInspectEvents()
                {
                    this.combatController.inputListener.OnAltDirectionalInput += new Action<Vector2>(this.InputListener_OnAltDirectionalInput);
                    this.combatController.inputListener.OnEnterEffectInspectionMode += new Action(this.OnEnterEffectInspectionMode);
                    this.combatController.inputListener.OnExitEffectInspectionMode += new Action(this.OnExitEffectInspectionMode);
                    this.combatController.combatHUDController.OnEffectHighlighted += new Action<CombatUnitHUDController, CombatHUDBuffCell, bool>(this.OnHUDEffectHighlighted);
                    this.combatController.combatPowerPanelController.UnitDescriptionPanel.OnInspectEffectsTraitsMouseButtonSelected += new Action<bool>(this.UnitDescriptionPanel_OnInspectEffectsTraitsMouseButtonSelected);
                    this.combatController.combatPowerPanelControllerFlipped.UnitDescriptionPanel.OnInspectEffectsTraitsMouseButtonSelected += new Action<bool>(this.UnitDescriptionPanel_OnInspectEffectsTraitsMouseButtonSelected);
                    this.combatController.combatPowerPanelController.UnitDescriptionPanel.OnTraitCellHighlighted += new Action<CombatHUDTraitCell, bool>(this.UnitDescriptionPanel_OnTraitCellHighlighted);
                    this.combatController.combatPowerPanelController.UnitDescriptionPanel.OnEffectCellHighlighted += new Action<CombatHUDBuffCell, bool>(this.UnitDescriptionPanel_OnEffectCellHighlighted);
                    this.combatController.combatPowerPanelControllerFlipped.UnitDescriptionPanel.OnTraitCellHighlighted += new Action<CombatHUDTraitCell, bool>(this.UnitDescriptionPanel_OnTraitCellHighlighted);
                    this.combatController.combatPowerPanelControllerFlipped.UnitDescriptionPanel.OnEffectCellHighlighted += new Action<CombatHUDBuffCell, bool>(this.UnitDescriptionPanel_OnEffectCellHighlighted);
                }

                /// <summary>
                /// Besides unhooking, this hides the effect, world-space effect and trait panels,
                /// so no tooltip stays visible after the substate leaves.
                /// </summary>
                protected void DisconnectFromHUDEffectInspectEvents()
                {
                    this.combatController.inputListener.OnAltDirectionalInput -= new Action<Vector2>(this.InputListener_OnAltDirectionalInput);
                    this.combatController.inputListener.OnEnterEffectInspectionMode -= new Action(this.OnEnterEffectInspectionMode);
                    this.combatController.inputListener.OnExitEffectInspectionMode -= new Action(this.OnExitEffectInspectionMode);
                    this.combatController.combatHUDController.OnEffectHighlighted -= new Action<CombatUnitHUDController, CombatHUDBuffCell, bool>(this.OnHUDEffectHighlighted);
                    this.combatController.combatPowerPanelController.UnitDescriptionPanel.OnInspectEffectsTraitsMouseButtonSelected -= new Action<bool>(this.UnitDescriptionPanel_OnInspectEffectsTraitsMouseButtonSelected);
                    this.combatController.combatPowerPanelControllerFlipped.UnitDescriptionPanel.OnInspectEffectsTraitsMouseButtonSelected -= new Action<bool>(this.UnitDescriptionPanel_OnInspectEffectsTraitsMouseButtonSelected);
                    this.combatController.combatPowerPanelController.UnitDescriptionPanel.OnTraitCellHighlighted -= new Action<CombatHUDTraitCell, bool>(this.UnitDescriptionPanel_OnTraitCellHighlighted);
                    this.combatController.combatPowerPanelController.UnitDescriptionPanel.OnEffectCellHighlighted -= new Action<CombatHUDBuffCell, bool>(this.UnitDescriptionPanel_OnEffectCellHighlighted);
                    this.combatController.combatPowerPanelControllerFlipped.UnitDescriptionPanel.OnTraitCellHighlighted -= new Action<CombatHUDTraitCell, bool>(this.UnitDescriptionPanel_OnTraitCellHighlighted);
                    this.combatController.combatPowerPanelControllerFlipped.UnitDescriptionPanel.OnEffectCellHighlighted -= new Action<CombatHUDBuffCell, bool>(this.UnitDescriptionPanel_OnEffectCellHighlighted);
                    this.combatController.combatEffectPanel.SetVisible(false);
                    this.combatController.combatEffectPanelWorldSpace.SetVisible(false);
                    this.combatController.combatTraitPanel.SetVisible(false);
                }

                private void InputListener_OnAltDirectionalInput(Vector2 direction)
                {
                }

                /// <summary>
                /// Switches to StatusEffectSubstate only while a power panel is showing a trait or
                /// effect. It passes the description panel's unit and the current substate to
                /// return to.
                /// </summary>
                protected void OnEnterEffectInspectionMode()
                {
                    if (!this.combatController.IsAPowerPanelTraitOrEffectShowing())
                        return;
                    this.scheduleUnitsState.GoToSubstate(new CombatController.ScheduleUnitsState.StatusEffectSubstate(this.scheduleUnitsState, this.combatController.CurrentDescriptionPanelCombatUnit, this.scheduleUnitsState.substate));
                }

                private void OnExitEffectInspectionMode()
                {
                }

                /// <summary>
                /// Fills the world-space effect panel with the hovered unit's effects whose
                /// category matches the cell. The category test casts both sides to object, so it
                /// compares references. It then places the panel at the HUD's effect position and
                /// highlights that unit's corner HUD. Unhighlighting hides the panel and removes
                /// the corner highlight.
                /// </summary>
                protected void OnHUDEffectHighlighted(
                  CombatUnitHUDController hud,
                  CombatHUDBuffCell cell,
                  bool doHighlight)
                {
                    CombatEffectPanel combatEffectPanelWorldSpace = this.combatController.combatEffectPanelWorldSpace;
                    if (doHighlight)
                    {
                        combatEffectPanelWorldSpace.Clear();
                        for (int index = 0; index < hud.CombatUnit.Effects.Count; ++index)
                        {
                            Peltetix.SRRW.Engine.Combat.CombatUnitEffect effect = hud.CombatUnit.Effects[index];
                            if ((object)effect.Effect.Effect.Category == (object)cell.EffectCategory)
                                combatEffectPanelWorldSpace.AddEffect(effect);
                        }
                        combatEffectPanelWorldSpace.UpdatePosition(hud.EffectPanelPosition);
                        combatEffectPanelWorldSpace.SetVisible(true);
                        this.combatController.combatHUDController.HighlightCornerHUD(true, hud.CombatUnit);
                    }
                    else
                    {
                        combatEffectPanelWorldSpace.SetVisible(false);
                        this.combatController.combatHUDController.HighlightCornerHUD(false, hud.CombatUnit);
                    }
                }

                /// <summary>
                /// Both panels' trait and effect button highlights are cleared on every call.
                /// Inspection mode is entered only when isSelected is true.
                /// </summary>
                private void UnitDescriptionPanel_OnInspectEffectsTraitsMouseButtonSelected(
                  bool isSelected)
                {
                    this.combatController.combatPowerPanelController.UnitDescriptionPanel.SetTraitAndEffectButtonHighlight(false);
                    this.combatController.combatPowerPanelControllerFlipped.UnitDescriptionPanel.SetTraitAndEffectButtonHighlight(false);
                    if (!isSelected)
                        return;
                    this.OnEnterEffectInspectionMode();
                }

                /// <summary>
                /// Lists the description panel unit's effects that match the cell's category,
                /// compared by reference. The tooltip is shown only if at least one effect matched,
                /// and it is positioned at the panel's tooltip point. Losing the highlight, or
                /// having no unit, hides it.
                /// </summary>
                private void UnitDescriptionPanel_OnEffectCellHighlighted(
                  CombatHUDBuffCell cell,
                  bool isHighlighted)
                {
                    Peltetix.SRRW.Engine.Combat.CombatUnit descriptionPanelCombatUnit = this.combatController.CurrentDescriptionPanelCombatUnit;
                    if (isHighlighted && descriptionPanelCombatUnit != null)
                    {
                        this.combatController.combatEffectPanel.Clear();
                        bool flag = false;
                        foreach (Peltetix.SRRW.Engine.Combat.CombatUnitEffect current in descriptionPanelCombatUnit.Effects)
                        {
                            if ((object)current.Effect.Effect.Category == (object)cell.EffectCategory)
                            {
                                this.combatController.combatEffectPanel.AddEffect(current);
                                flag = true;
                            }
                        }
                        this.combatController.combatEffectPanel.SetVisible(flag);
                        this.combatController.combatEffectPanel.UpdatePosition(this.combatController.CurrentUnitDescriptionPanel.TraitAndEffectTooltipPosition);
                    }
                    else
                        this.combatController.combatEffectPanel.SetVisible(false);
                }

                /// <summary>
                /// Shows the single trait of the highlighted cell. A missing unit, a null trait or
                /// losing the highlight hides the trait panel.
                /// </summary>
                private void UnitDescriptionPanel_OnTraitCellHighlighted(
                  CombatHUDTraitCell cell,
                  bool isHighlighted)
                {
                    Peltetix.SRRW.Engine.Combat.CombatUnit descriptionPanelCombatUnit = this.combatController.CurrentDescriptionPanelCombatUnit;
                    if (isHighlighted && descriptionPanelCombatUnit != null && cell.Trait != null)
                    {
                        this.combatController.combatTraitPanel.Clear();
                        this.combatController.combatTraitPanel.SetVisible(true);
                        this.combatController.combatTraitPanel.AddTrait(cell.Trait);
                        this.combatController.combatTraitPanel.UpdatePosition(this.combatController.CurrentUnitDescriptionPanel.TraitAndEffectTooltipPosition);
                    }
                    else
                        this.combatController.combatTraitPanel.SetVisible(false);
                }

                /// <summary>
                /// Targeting, corner HUD and timeline cancel requests all go to
                /// OnTargetPowerCancelled, and the corner HUD cancel button is enabled while these
                /// are connected.
                /// </summary>
                protected void ConnectToMouseCancelPowerEvents()
                {
                    this.combatController.combatPositionTargetingController.OnTargetPowerCancelled += new Action<Peltetix.SRRW.Engine.Combat.CombatUnit>(this.OnTargetPowerCancelled);
                    this.combatController.combatHUDController.OnCancelScheduledPower += new Action<Peltetix.SRRW.Engine.Combat.CombatUnit>(this.OnCancelPowerFromCornerHUD);
                    this.combatController.combatTimelineController.OnTimelineUnitCancelPowerSelected += new Action<Peltetix.SRRW.Engine.Combat.CombatUnit, bool>(this.CombatTimelineController_OnTimelineUnitCancelPowerSelected);
                    this.combatController.combatHUDController.EnableCornerHUDMouseCancelButton(true);
                }

                protected void DisconnectFromMouseCancelPowerEvents()
                {
                    this.combatController.combatPositionTargetingController.OnTargetPowerCancelled -= new Action<Peltetix.SRRW.Engine.Combat.CombatUnit>(this.OnTargetPowerCancelled);
                    this.combatController.combatHUDController.OnCancelScheduledPower -= new Action<Peltetix.SRRW.Engine.Combat.CombatUnit>(this.OnCancelPowerFromCornerHUD);
                    this.combatController.combatTimelineController.OnTimelineUnitCancelPowerSelected -= new Action<Peltetix.SRRW.Engine.Combat.CombatUnit, bool>(this.CombatTimelineController_OnTimelineUnitCancelPowerSelected);
                    this.combatController.combatHUDController.EnableCornerHUDMouseCancelButton(false);
                }

                /// <summary>
                /// Does nothing if unscheduling fails. Otherwise it plays the removal animation,
                /// rebuilds the timeline, and selects the unit, which takes effect only if the unit
                /// is ready. It then recreates an active SelectActionSubstate or UnitInfoSubstate
                /// so that the new selection and timeline are shown.
                /// </summary>
                private void OnTargetPowerCancelled(Peltetix.SRRW.Engine.Combat.CombatUnit unit)
                {
                    if (!unit.UnschedulePowerExecution())
                        return;
                    this.combatController.combatTimelineController.PlayRemovePortraitAnimation(unit.CurrentPowerExecution);
                    this.combatController.combatTimelineController.RebuildTimeline(this.combatController.combatTimelineController.CurrentDisplayedRound, true, false);
                    this.scheduleUnitsState.SelectUnit(unit);
                    if (this.scheduleUnitsState.substate is CombatController.ScheduleUnitsState.SelectActionSubstate)
                        this.scheduleUnitsState.GoToSubstate(new CombatController.ScheduleUnitsState.SelectActionSubstate(this.scheduleUnitsState));
                    else if (this.scheduleUnitsState.substate is CombatController.ScheduleUnitsState.UnitInfoSubstate)
                    {
                        CombatController.ScheduleUnitsState.UnitInfoSubstate substate = this.scheduleUnitsState.substate as CombatController.ScheduleUnitsState.UnitInfoSubstate;
                        this.scheduleUnitsState.GoToSubstate(new CombatController.ScheduleUnitsState.UnitInfoSubstate(this.scheduleUnitsState, substate.unit, substate.previousState));
                    }
                }

                private void OnCancelPowerFromCornerHUD(Peltetix.SRRW.Engine.Combat.CombatUnit unit)
                {
                    this.OnTargetPowerCancelled(unit);
                }

                /// <summary>
                /// The timeline fires for both select and deselect, and only a selection cancels
                /// the power.
                /// </summary>
                private void CombatTimelineController_OnTimelineUnitCancelPowerSelected(
                  Peltetix.SRRW.Engine.Combat.CombatUnit unit,
                  bool isSelected)
                {
                    if (!isSelected)
                        return;
                    this.OnTargetPowerCancelled(unit);
                }
            }
        }
    }
}
