/*
 * Nested states of the combat controller's state machine, each handling one combat event or one
 * phase transition. A state's Enter subscribes to the controller, timeline, HUD or menu events it
 * waits on, and its Exit unsubscribes. Process does the work, often through coroutines started on
 * the controller, and ends with BackToReady or WaitThenGoBackToReady. Event-driven states pass
 * their event to Combat.ProcessCombatEvent and use its bool result to decide whether to refresh
 * HUD or timeline visuals. The states share controller fields such as CurrentPhase and the
 * per-round phase-transition flags, which one state sets and another clears.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Rewired;
using DG.Tweening;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using UnityEngine.SceneManagement;
using static Peltetix.SRRW.Engine.Power;

namespace Peltetix.SRRW.UI {
    public partial class CombatController : GameMonoBehaviour {
        /// <summary>
        /// Applies a power-scheduling event and paces the UI around it, with one route for enemy
        /// units and another for player units.
        /// </summary>
        private class PowerSchedulingState : CombatControllerState {
            /// <summary>
            /// The event being scheduled; its power, owning unit and target drive every routine
            /// below.
            /// </summary>
            private PowerSchedulingEvent powerSchedulingEvent;

            public PowerSchedulingState(CombatController controller, PowerSchedulingEvent powerSchedulingEvent) : base(controller) {
                this.powerSchedulingEvent = powerSchedulingEvent;
            }

            public override void Enter() {
                base.Enter();

                // The fast-forward hookup made here is undone in Exit, so it only lasts as long as
                // this state is current.
                ConnectToFastForwardEvents();
            }

            public override void Exit() {
                base.Exit();

                DisconnectFromFastForwardEvents();
                // Exit hides the position targeting controller and the world reticles whatever
                // route ran, so none of them stay on screen once the state is left.
                combatController.combatPositionTargetingController.State = CombatPositionTargetingController.ControllerState.Hidden;
                combatController.WorldController.TargetingController.SetVisible(false);
            }

            public override void Process() {
                // The route depends on who owns the power; both run as coroutines started on the
                // controller.
                if (powerSchedulingEvent.power.Unit.IsEnemyUnit) {
                    combatController.StartCoroutine(DoSimplifiedEnemyTargetingRoutine());
                } else {
                    combatController.StartCoroutine(DoPlayerTargetingRoutine());
                }
            }

            /// <summary>
            /// Enemy route without reticles or outlines: the event is applied at once and only the
            /// timing around it changes.
            /// </summary>
            private IEnumerator DoSimplifiedEnemyTargetingRoutine() {
                // Both flags come from the power's data and are read before the event is
                // processed.
                bool doSkipSchedulingAnnouncement = powerSchedulingEvent.power.Power.Power.PowerData.blockUISchedulingAnnouncement;
                bool doSkipTimelineAnimations = powerSchedulingEvent.power.Power.Power.PowerData.blockUITimelineEntry;

                Combat.ProcessCombatEvent(powerSchedulingEvent);

                // When the announcement is blocked there is no pause and the state moves straight
                // to the next step.
                if (!doSkipSchedulingAnnouncement) {
                    yield return Tools.GetPooledWaitForSeconds(SHORT_BEAT_LENGTH * DEBUG_TRAILER_TIMING_MULTIPLIER);
                }

                // With the timeline entry blocked, the state returns to ready at once; otherwise
                // it waits one short beat first.
                if (doSkipTimelineAnimations) {
                    BackToReady();
                } else {
                    WaitThenGoBackToReady(SHORT_BEAT_LENGTH);
                }

                yield return null;
            }

            /// <summary>
            /// Enemy route with full targeting feedback: highlights the acting unit or combo pair,
            /// then marks and outlines the targets for a beat before the event is applied. When the
            /// announcement is blocked, all of the highlighting is skipped and the event is
            /// processed straight away.
            /// </summary>
            private IEnumerator DoEnemyTargetingRoutine() {
                bool doSkipSchedulingAnnouncement = powerSchedulingEvent.power.Power.Power.PowerData.blockUISchedulingAnnouncement;
                bool doSkipTimelineAnimations = powerSchedulingEvent.power.Power.Power.PowerData.blockUITimelineEntry;

                if (!doSkipSchedulingAnnouncement) {
                    // Turns the targeting UI on and clears any earlier reticles and outlines so
                    // that only this power's marks are shown.
                    combatController.combatPositionTargetingController.State = CombatPositionTargetingController.ControllerState.Active;

                    combatController.WorldController.TargetingController.SetVisible(true);
                    combatController.WorldController.TargetingController.ClearAllReticles();
                    combatController.WorldController.EnableAllUnitOutlines(false);

                    // A combo power highlights both units of the combo, and each actor that is
                    // found gets the self outline.
                    if (powerSchedulingEvent.power.Power.IsComboPower) {
                        CombatUnit primaryComboUnit = powerSchedulingEvent.power.GetPrimaryComboUnit();
                        CombatUnit secondaryComboUnit = powerSchedulingEvent.power.GetSecondaryComboUnit();

                        combatController.WorldController.TargetingController.SetHighlightedUnitReticle(primaryComboUnit, secondaryComboUnit);

                        // A missing actor is skipped, so a unit with no actor in the scene gets no
                        // outline but the routine still goes on.
                        UnitActor unitActor = combatController.WorldController.GetUnitActor(primaryComboUnit.Unit.ID, false);
                        if (unitActor != null) {
                            unitActor.EnableOutline(true, UnitActor.OutlineType.Self, UnitActor.OutlineType.EnemyTarget);
                        }

                        unitActor = combatController.WorldController.GetUnitActor(secondaryComboUnit.Unit.ID, false);
                        if (unitActor != null) {
                            unitActor.EnableOutline(true, UnitActor.OutlineType.Self, UnitActor.OutlineType.EnemyTarget);
                        }
                    } else {
                        combatController.WorldController.TargetingController.SetHighlightedUnitReticle(powerSchedulingEvent.power.Unit);

                        UnitActor unitActor = combatController.WorldController.GetUnitActor(powerSchedulingEvent.power.Unit.Unit.ID, false);
                        if (unitActor != null) {
                            unitActor.EnableOutline(true, UnitActor.OutlineType.Self, UnitActor.OutlineType.EnemyTarget);
                        }
                    }
                    // The acting units stay highlighted alone for one short beat before the
                    // targets are shown.
                    yield return Tools.GetPooledWaitForSeconds(SHORT_BEAT_LENGTH);

                    // A throwaway execution built from the event's power, target and current
                    // combat time, used only to work out the target group for the reticles and
                    // outlines.
                    CombatPowerExecution dummyTargetExecution = new CombatPowerExecution(combatController.combat, powerSchedulingEvent.power, powerSchedulingEvent.target, combatController.combat.Time);
                    combatController.WorldController.TargetingController.SetTargetedReticles(dummyTargetExecution);
                    combatController.WorldController.TargetingController.SetTargetConfirmedReticles(dummyTargetExecution);

                    CombatUnitPower.TargetGroup targetGroup = dummyTargetExecution.GetTargetGroup();
                    for (int i = 0, imax = targetGroup.Count; i < imax; i++) {
                        // Ally or Any hostility gets the ally-target outline on each target, and
                        // every other hostility gets the enemy-target outline.
                        bool isFriendly = ((dummyTargetExecution.power.Power.Hostility == PowerHostility.Ally) || (dummyTargetExecution.power.Power.Hostility == PowerHostility.Any));
                        UnitActor unitActor = combatController.WorldController.GetUnitActor(targetGroup[i], PositionContext.Combat);
                        if (unitActor != null) {
                            unitActor.EnableOutline(true, (isFriendly ? UnitActor.OutlineType.AllyTarget : UnitActor.OutlineType.EnemyTarget), UnitActor.OutlineType.EnemyTarget);
                        }
                    }
                }

                // The event is applied only after the targeting feedback has been set up, so the
                // feedback is shown before the scheduling takes effect.
                Combat.ProcessCombatEvent(powerSchedulingEvent);

                if (!doSkipSchedulingAnnouncement) {
                    yield return Tools.GetPooledWaitForSeconds(SHORT_BEAT_LENGTH * DEBUG_TRAILER_TIMING_MULTIPLIER);
                }

                // All reticles and the position targeting controller are torn down before the
                // state returns to ready.
                combatController.WorldController.TargetingController.EnableAllHighlightedUnitReticles(false);
                combatController.WorldController.TargetingController.EnableAllTargetedReticles(false);
                combatController.WorldController.TargetingController.SetVisible(false);
                combatController.combatPositionTargetingController.State = CombatPositionTargetingController.ControllerState.Hidden;

                if (doSkipTimelineAnimations) {
                    BackToReady();
                } else {
                    WaitThenGoBackToReady(SHORT_BEAT_LENGTH);
                }

                yield return null;
            }

            /// <summary>
            /// Player route: the event is applied right away with no targeting visuals, because
            /// player targeting has already been chosen by this point.
            /// </summary>
            private IEnumerator DoPlayerTargetingRoutine() {
                bool doSkipTimelineAnimations = powerSchedulingEvent.power.Power.Power.PowerData.blockUITimelineEntry;

                Combat.ProcessCombatEvent(powerSchedulingEvent);

                // A power with zero execution time returns to ready at once and skips both the
                // beat and the timeline delay.
                if (powerSchedulingEvent.power.Power.ExecutionTime == 0) {
                    BackToReady();
                    yield break;
                } else {
                    yield return Tools.GetPooledWaitForSeconds(SHORT_BEAT_LENGTH);
                }

                if (doSkipTimelineAnimations) {
                    BackToReady();
                } else {
                    WaitThenGoBackToReady(SHORT_BEAT_LENGTH);
                }
            }
        }

        /// <summary>
        /// Applies a power-cost event and refreshes the energy and squad-focus HUD for the powers
        /// it covers.
        /// </summary>
        private class PowerCostState : CombatControllerState {
            private PowerCostEvent powerCostEvent;

            public PowerCostState(CombatController controller, PowerCostEvent powerCostEvent) : base(controller) {
                this.powerCostEvent = powerCostEvent;
            }

            public override void Process() {
                for (int i = 0, imax = powerCostEvent.Powers.Count; i < imax; i++) {
                    CombatUnitPower cup = powerCostEvent.Powers[i];
                    // Only powers that use at least 1.0 energy refresh their unit's energy HUD,
                    // and only when that unit has an actor.
                    if (cup.Power.EnergyUse >= 1.0f) {
                        UnitActor ua = combatController.GetUnitActor(cup.Unit, false);
                        if (ua != null) {
                            combatController.combatHUDController.RefreshUnitHUDControllersEnergy(cup.Unit);
                        }
                    }
                }

                // Squad focus is refreshed only when the combat accepts the event. The first value
                // is what is still free: with 5 focus held and 2 already scheduled, the HUD gets 3
                // available, the squad limit, and 2 scheduled.
                if (Combat.ProcessCombatEvent(powerCostEvent)) {
                    int playerScheduledSquadFocus = combatController.Combat.GetPlayerScheduledSquadFocus();
                    combatController.combatHUDController.RefreshPlayerSquadFocus(combatController.Game.PlayerResources[combatController.Game.SquadFocusResourceType] - playerScheduledSquadFocus, combatController.Game.PlayerSquad.SquadFocusLimit, playerScheduledSquadFocus);
                }

                // The state returns to ready even when the event is rejected.
                BackToReady();
            }
        }

        /// <summary>
        /// Plays the end-of-round sequence as a chain of callbacks: fill bar, then timeline rebuild
        /// and round display, then a staggered refresh of unit effects, then the squad-focus
        /// update.
        /// </summary>
        private class NextRoundState : CombatControllerState {
            private NextRoundEvent nextRoundEvent;

            public NextRoundState(CombatController controller, NextRoundEvent nextRoundEvent) : base(controller) {
                this.nextRoundEvent = nextRoundEvent;
            }

            public override void Enter() {
                base.Enter();

                combatController.combatTimelineController.OnFillBarAnimationComplete += OnFillBarAnimationComplete;
                combatController.combatTimelineController.OnDisplayedRoundAnimationComplete += OnDisplayedRoundAnimationComplete;
                // Each step of the chain is started by the event subscribed here, so these
                // subscriptions must be in place before Process runs.
                combatController.OnStaggeredUnitRefreshComplete += HandleOnStaggeredUnitRefreshComplete;

                ConnectToFastForwardEvents();
            }

            public override void Exit() {
                base.Exit();

                combatController.combatTimelineController.OnFillBarAnimationComplete -= OnFillBarAnimationComplete;
                combatController.combatTimelineController.OnDisplayedRoundAnimationComplete -= OnDisplayedRoundAnimationComplete;
                combatController.OnStaggeredUnitRefreshComplete -= HandleOnStaggeredUnitRefreshComplete;

                DisconnectFromFastForwardEvents();

                // Clearing both flags on exit lets the enemy and player phase transitions play
                // again in the new round.
                combatController.hasDoneEnemyPhaseTransitionThisRound = false;
                combatController.hasDonePlayerPhaseTransitionThisRound = false;
            }

            public override void Process() {
                // When the combat rejects the event the fill-bar animation is skipped, and its
                // completion handler is called directly so the chain still moves forward.
                if (Combat.ProcessCombatEvent(nextRoundEvent)) {
                    combatController.combatTimelineController.PlayEndOfRoundFillBarAnimation();
                } else {
                    OnFillBarAnimationComplete();
                }
            }

            private void OnFillBarAnimationComplete() {
                // The timeline is rebuilt for the combat's current round count before the
                // displayed-round animation plays.
                combatController.combatTimelineController.RebuildTimeline(combatController.combat.Time.Rounds, true, true);
                combatController.combatTimelineController.PlayDisplayedRoundAnimation();
                combatController.combatTimelineController.RemoveInvalidExecutingPortraits();
            }

            private void OnDisplayedRoundAnimationComplete() {
                // The staggered refresh spaces units one blink beat apart and signals
                // OnStaggeredUnitRefreshComplete when done, which ends the chain.
                combatController.StartCoroutine(combatController.StaggeredRefreshAllUnitActorEffects(BLINK_BEAT_LENGTH));
            }

            private void HandleOnStaggeredUnitRefreshComplete() {
                // Squad focus is shown as held minus scheduled, together with the squad limit and
                // the scheduled amount, before the new-point animation plays.
                int playerScheduledSquadFocus = combatController.Combat.GetPlayerScheduledSquadFocus();
                combatController.combatHUDController.RefreshPlayerSquadFocus(combatController.Game.PlayerResources[combatController.Game.SquadFocusResourceType] - playerScheduledSquadFocus, combatController.Game.PlayerSquad.SquadFocusLimit, playerScheduledSquadFocus);
                combatController.combatHUDController.PlayNewSquadPointAcquiredAnimation();
                WaitThenGoBackToReady(BLINK_BEAT_LENGTH);
            }
        }

        private partial class ReadyState : CombatControllerState {
            public ReadyState(CombatController controller) : base(controller) {
            }

            /// <summary>
            /// While ready, the end of a tutorial runs Process again; Exit removes this handler so
            /// it only fires while this state is current.
            /// </summary>
            public override void Enter() {
                combatController.Game.OnFinishedTutorial += Game_OnFinishedTutorial;
            }

            public override void Exit() {
                combatController.Game.OnFinishedTutorial -= Game_OnFinishedTutorial;
            }

            /// <summary>
            /// Calls Process again so that any pending work resumes as soon as the tutorial closes.
            /// </summary>
            private void Game_OnFinishedTutorial() {
                Process();
            }
        }

        /// <summary>
        /// Opens the game menu in its combat context and waits for the menu to be closed.
        /// </summary>
        private class PauseState : CombatControllerState {
            public PauseState(CombatController controller) : base(controller) {
            }

            public override void Enter() {
                base.Enter();

                // The toggle handler is attached before Process opens the menu, so the close event
                // cannot be missed.
                combatController.GameMenuController.OnToggled += OnReturnToGameButtonSelected;
            }

            public override void Process() {
                base.Process();
                combatController.GameMenuController.Toggle(true, GameMenuController.PauseContext.Combat, false);
            }

            public override void Exit() {
                base.Exit();

                combatController.GameMenuController.OnToggled -= OnReturnToGameButtonSelected;
            }

            /// <summary>
            /// The handler ignores the menu opening and returns to ready only when it is toggled
            /// off.
            /// </summary>
            private void OnReturnToGameButtonSelected(bool isToggledOn) {
                if (isToggledOn == false) {
                    BackToReady();
                }
            }
        }

        /// <summary>
        /// Marks the move into the player phase and resets per-phase selection, then waits for the
        /// squad-logos animator to finish.
        /// </summary>
        private class PlayerPhaseIntroState : CombatControllerState {
            public PlayerPhaseIntroState(CombatController controller) : base(controller) {
            }

            public override void Enter() {
                base.Enter();

                combatController.combatSquadLogosAnimator.OnAnimationComplete += OnSquadLogosAnimationComplete;

                ConnectToFastForwardEvents();
            }

            public override void Exit() {
                base.Exit();

                combatController.combatSquadLogosAnimator.OnAnimationComplete -= OnSquadLogosAnimationComplete;

                DisconnectFromFastForwardEvents();
            }

            public override void Process() {
                // The phase is set to transitioning until the logo animation finishes; the flag
                // stops the player transition from playing twice in a round, and -1 means no
                // player unit has picked a power yet.
                combatController.CurrentPhase = CombatController.Phase.TransitioningToPlayer;
                combatController.hasDonePlayerPhaseTransitionThisRound = true;
                combatController.lastPlayerUnitToSelectPowerIndex = -1;

                // The player-phase logo animation is skipped, and the phase only becomes Player
                // once the animator raises its completion event.
                combatController.combatSquadLogosAnimator.SkipPlayerPhaseAnimation();
            }

            private void OnSquadLogosAnimationComplete() {
                combatController.CurrentPhase = CombatController.Phase.Player;
                WaitThenGoBackToReady(0.0f);
            }
        }

        /// <summary>
        /// Moves into the execution phase with a short timeline animation before returning to
        /// ready.
        /// </summary>
        private class ExecutionPhaseIntroState : CombatControllerState {
            public ExecutionPhaseIntroState(CombatController controller) : base(controller) {
            }

            public override void Enter() {
                base.Enter();

                ConnectToFastForwardEvents();
            }

            public override void Exit() {
                base.Exit();

                DisconnectFromFastForwardEvents();
            }

            public override void Process() {
                combatController.CurrentPhase = CombatController.Phase.TransitioningToExecution;
                combatController.StartCoroutine(DoAnimateTimeline());
            }

            private IEnumerator DoAnimateTimeline() {
                combatController.combatTimelineController.ShowExecutingBG(true);
                // Rebuilds the timeline for the round already on screen, not for the combat's
                // current round.
                combatController.combatTimelineController.RebuildTimeline(combatController.combatTimelineController.CurrentDisplayedRound, false, false);

                // The phase stays at TransitioningToExecution for half a second while the
                // executing background shows, then becomes Execution.
                yield return Tools.GetPooledWaitForSeconds(0.5f);

                combatController.CurrentPhase = CombatController.Phase.Execution;
                BackToReady();
            }
        }

        /// <summary>
        /// Applies a no-action event for a player unit and shows a no-action text over its actor
        /// when the combat accepts it.
        /// </summary>
        private class NoActionForPlayerUnitState : CombatControllerState {
            private NoActionForPlayerUnitEvent noActionForPlayerUnitEvent;

            public NoActionForPlayerUnitState(CombatController controller, NoActionForPlayerUnitEvent noActionForPlayerUnitEvent) : base(controller) {
                this.noActionForPlayerUnitEvent = noActionForPlayerUnitEvent;
            }

            public override void Process() {
                if (Combat.ProcessCombatEvent(noActionForPlayerUnitEvent)) {
                    UnitActor unitActor = combatController.GetUnitActor(noActionForPlayerUnitEvent.Unit, false);
                    combatController.combatTextController.ShowNoActionAvailable(unitActor);
                }

                // The state returns to ready whether or not the event was accepted.
                BackToReady();
            }
        }


        /// <summary>
        /// Opens a combat by revealing the timeline and then the HUD, one after the other through
        /// their completion events.
        /// </summary>
        private class IntroPhaseState : CombatControllerState {
            public IntroPhaseState(CombatController controller) : base(controller) {
            }

            public override void Enter() {
                base.Enter();

                combatController.combatSquadLogosAnimator.OnAnimationComplete += OnSquadLogosAnimationComplete;
                combatController.combatTimelineController.OnShowAnimationComplete += OnTimelineShowAnimationComplete;
                combatController.combatHUDController.OnShowAnimationComplete += OnHUDShowAnimationComplete;
                ConnectToFastForwardEvents();
            }

            public override void Exit() {
                base.Exit();

                combatController.combatSquadLogosAnimator.OnAnimationComplete -= OnSquadLogosAnimationComplete;
                combatController.combatTimelineController.OnShowAnimationComplete -= OnTimelineShowAnimationComplete;
                combatController.combatHUDController.OnShowAnimationComplete -= OnHUDShowAnimationComplete;
                DisconnectFromFastForwardEvents();
            }

            /// <summary>
            /// Sets the intro phase and clears both phase-transition flags so that the first round
            /// can play its transitions.
            /// </summary>
            public override void Process() {
                combatController.CurrentPhase = CombatController.Phase.Intro;
                combatController.hasDoneEnemyPhaseTransitionThisRound = false;
                combatController.hasDonePlayerPhaseTransitionThisRound = false;

                combatController.combatHUDController.ShowPlayerSquadFocus(true);

                // Calls the logos handler directly rather than waiting for the animator, which
                // starts the timeline reveal at once.
                OnSquadLogosAnimationComplete();
            }

            private void OnSquadLogosAnimationComplete() {
                // The timeline fades in over one blink beat, and its completion event leads to the
                // HUD reveal.
                combatController.combatTimelineController.SetVisible(true, BLINK_BEAT_LENGTH);
            }

            private void OnTimelineShowAnimationComplete() {
                // Corner HUDs are turned on before the HUD itself fades in over one short beat.
                combatController.combatHUDController.ShowAllPlayerCornerHUDs(true);
                combatController.combatHUDController.SetVisible(true, SHORT_BEAT_LENGTH);
            }

            private void OnHUDShowAnimationComplete() {
                // When the HUD reveal ends, the state waits one short beat and then returns to
                // ready, which ends the intro.
                WaitThenGoBackToReady(SHORT_BEAT_LENGTH);
            }
        }

        private partial class ExecutePowerState : CombatControllerState {
            /// <summary>
            /// Every value of the Position enum, built once and shared by all instances so that
            /// each board position can be checked.
            /// </summary>
            private static List<Position> positions = new List<Position>((Position[])Enum.GetValues(typeof(Position)));

            /// <summary>
            /// Waits until every position that has an actor has its UnitAsset loaded; positions
            /// with no actor are skipped.
            /// </summary>
            private IEnumerator WaitForLoadingUnits() {
                for (int i = 0, imax = positions.Count; i < imax; i++) {
                    Position position = positions[i];
                    UnitActor unitActor = combatController.GetUnitActor(position);
                    if (unitActor != null) {
                        // The actor is declared inside the loop, so each WaitWhile lambda checks
                        // the actor for its own position.
                        yield return new WaitWhile(() => unitActor.UnitAsset == null);
                    }
                }
            }



            /// <summary>
            /// Runs after a power's results have played: refreshes every unit's effects, clears the
            /// animating execution, then shows queued damage and effect texts in order.
            /// </summary>
            private IEnumerator ProcessPostResults() {
                combatController.RefreshAllUnitActorEffects();

                combatController.SetAnimatingPowerExecution(null);

                if (combatController.combatTextController.QueuedDamageEffectTexts.Count > 0) {
                    for (int i = 0, imax = combatController.combatTextController.QueuedDamageEffectTexts.Count; i < imax; i++) {
                        CombatTextController.QueuedDamageEffectText queuedDamageEffectText = combatController.combatTextController.QueuedDamageEffectTexts[i];
                        // Damage text is shown only for units still above zero health and only
                        // when the text is not marked as delayed.
                        if ((queuedDamageEffectText.combatUnit.Unit.CurrentHealth > 0.0f) && !queuedDamageEffectText.isDelayed) {
                            combatController.combatTextController.ShowQueuedDamageEffectText(i);
                            // With a positive multiplier, the UI effect time scale eases down to
                            // 0.25 over 0.2 seconds, holds for one scaled blink beat, then eases
                            // back to 1.0 around each shown damage text.
                            if (DEBUG_TRAILER_TIMING_MULTIPLIER > 0) {
                                yield return DOTween.To(() => combatController.WorldController.UIEffectTimeScale, (x) => combatController.WorldController.UIEffectTimeScale = x, 0.25f, 0.2f).SetEase(Ease.InQuad).WaitForCompletion();
                                yield return Tools.GetPooledWaitForSeconds(BLINK_BEAT_LENGTH * DEBUG_TRAILER_TIMING_MULTIPLIER);
                                yield return DOTween.To(() => combatController.WorldController.UIEffectTimeScale, (x) => combatController.WorldController.UIEffectTimeScale = x, 1.0f, 0.2f).SetEase(Ease.InQuad).WaitForCompletion();
                            }
                        }
                    }

                    // The long beat after the damage texts runs only when there were queued damage
                    // texts.
                    yield return Tools.GetPooledWaitForSeconds(LONG_BEAT_LENGTH);
                }

                // The time scale is set back to 1.0 before the effect texts run, even if no damage
                // texts were shown.
                combatController.WorldController.UIEffectTimeScale = 1.0f;
                yield return combatController.StartCoroutine(combatController.combatTextController.ShowQueuedEffectTexts(LONG_BEAT_LENGTH * DEBUG_TRAILER_TIMING_MULTIPLIER));
            }

            /// <summary>
            /// Collects into the set the IDs of every unit the execution touches: combo partner,
            /// area targets, and each unit named in the results. The set drops duplicates, so units
            /// reached more than once are stored once.
            /// </summary>
            private void FindInterstitialUnits(CombatPowerExecution powerExecution, IList<CombatPowerResult> results, ref HashSet<string> interstitialUnits) {
                UnitPower unitPower = powerExecution.power.Power;
                if (unitPower.IsComboPower) {
                    CombatUnit combatUnit = powerExecution.power.GetComboPartner();
                    interstitialUnits.Add(combatUnit.ID);
                }
                // Area powers add whole teams: allies for Ally or Any hostility, leaving out the
                // user itself when the target is OtherAOE, and the opposition for Enemy or Any.
                if ((unitPower.Target == PowerTarget.AOE) || (unitPower.Target == PowerTarget.OtherAOE)) {
                    if ((unitPower.Hostility == PowerHostility.Ally) || (unitPower.Hostility == PowerHostility.Any)) {
                        CombatTeam allies = powerExecution.power.Unit.Allies;
                        for (int i = 0, imax = allies.Units.Count; i < imax; i++) {
                            if (!((allies.Units[i] == powerExecution.power.Unit) && (unitPower.Target == PowerTarget.OtherAOE))) {
                                interstitialUnits.Add(allies.Units[i].ID);
                            }
                        }
                    }
                    if ((unitPower.Hostility == PowerHostility.Enemy) || (unitPower.Hostility == PowerHostility.Any)) {
                        CombatTeam opposition = powerExecution.power.Unit.Opposition;
                        for (int i = 0, imax = opposition.Units.Count; i < imax; i++) {
                            interstitialUnits.Add(opposition.Units[i].ID);
                        }
                    }
                }

                for (int i = 0, imax = results.Count; i < imax; i++) {
                    CombatPowerResult result = results[i];
                    switch (result.type) {
                        case CombatPowerResult.Type.Damage:
                            // A damage result adds the attacker and the target, plus the guardian
                            // when the hit was guarded.
                            interstitialUnits.Add(result.powerExecution.power.Unit.ID);
                            interstitialUnits.Add(result.target.Unit.ID);
                            if (result.guarded) {
                                interstitialUnits.Add(result.guardian.Unit.ID);
                            }
                            // A random damage result adds all of the target's allies, since any of
                            // them could have been hit.
                            if (result.isRandom) {
                                for (int j = 0, jmax = result.target.Allies.Units.Count; j < jmax; j++) {
                                    interstitialUnits.Add(result.target.Allies.Units[j].Unit.ID);
                                }
                            }
                            break;
                        case CombatPowerResult.Type.Summon:
                            interstitialUnits.Add(result.summonUnitID);
                            break;
                        // Each of these result types adds only its target.
                        case CombatPowerResult.Type.ApplyEffect:
                        case CombatPowerResult.Type.CancelEffect:
                        case CombatPowerResult.Type.ActivatePower:
                        case CombatPowerResult.Type.DeactivatePower:
                        case CombatPowerResult.Type.Move:
                        case CombatPowerResult.Type.ReflectDamage:
                        case CombatPowerResult.Type.ArmorEffectDamage:
                        case CombatPowerResult.Type.GainArmor:
                        case CombatPowerResult.Type.GainShield:
                        case CombatPowerResult.Type.Retreat:
                        case CombatPowerResult.Type.CaptureHero:
                        case CombatPowerResult.Type.TransferStat:
                            interstitialUnits.Add(result.target.Unit.ID);
                            break;
                        // Multi-attack, return-fire and overwatch results carry nested result
                        // lists, so the method recurses into them and passes on the same outer
                        // execution. Return fire and overwatch also add the unit that owns the
                        // reacting power.
                        case CombatPowerResult.Type.MultiAttack:
                            FindInterstitialUnits(powerExecution, result.multiAttackResults, ref interstitialUnits);
                            break;
                        case CombatPowerResult.Type.ReturnFire:
                            interstitialUnits.Add(result.returnFirePowerExecution.power.Unit.Unit.ID);
                            FindInterstitialUnits(powerExecution, result.returnFireResults, ref interstitialUnits);
                            break;
                        case CombatPowerResult.Type.Overwatch:
                            interstitialUnits.Add(result.overwatchPowerExecution.power.Unit.Unit.ID);
                            FindInterstitialUnits(powerExecution, result.overwatchResults, ref interstitialUnits);
                            break;
                    }
                }
            }

            /// <summary>
            /// Plays a power's results with animation when the actors have a timeline for it, and
            /// falls back to processing them without animation otherwise. The acting unit's effects
            /// are refreshed first.
            /// </summary>
            private IEnumerator ProcessResults(CombatPowerExecution powerExecution, IList<CombatPowerResult> results) {
                combatController.RefreshUnitActorEffects(powerExecution.power.Unit, true);

                // A combo is animated only if both actors map their own part of the combo to a
                // timeline; if either is missing, the whole combo is processed without animation.
                if (powerExecution.power.Power.IsComboPower) {
                    bool animationsAvailable = true;
                    CombatUnit primaryComboUnit = powerExecution.power.GetPrimaryComboUnit();
                    UnitActor primaryUnitActor = combatController.GetUnitActor(primaryComboUnit);
                    string primaryPower = powerExecution.power.Power.Combo.ComboData.primaryPower;
                    if ((!primaryUnitActor.UnitAsset.powerAnimationMapping.ContainsKey(primaryPower)) || (primaryUnitActor.UnitAsset.powerAnimationMapping[primaryPower].powerTimeline == null)) {
                        animationsAvailable = false;
                    }

                    CombatUnit secondaryComboUnit = powerExecution.power.GetSecondaryComboUnit();
                    UnitActor secondaryUnitActor = combatController.GetUnitActor(secondaryComboUnit);
                    string secondaryPower = powerExecution.power.Power.Combo.ComboData.secondaryPower;
                    if ((!secondaryUnitActor.UnitAsset.powerAnimationMapping.ContainsKey(secondaryPower)) || (secondaryUnitActor.UnitAsset.powerAnimationMapping[secondaryPower].powerTimeline == null)) {
                        animationsAvailable = false;
                    }

                    if (animationsAvailable == false) {
                        combatController.ProcessComboWithoutAnimation(primaryUnitActor, secondaryUnitActor, powerExecution, results);
                        yield break;
                    }

                    yield return combatController.PlayComboAnimation(primaryUnitActor, secondaryUnitActor, powerExecution, results);
                } else {
                    CombatUnitPower cup = powerExecution.power;

                    UnitActor unitActor = combatController.GetUnitActor(cup.Unit, true);
                    // A single power is looked up by the power's ID; a missing mapping or a null
                    // timeline sends it down the path without animation.
                    if ((!unitActor.UnitAsset.powerAnimationMapping.ContainsKey(cup.Power.Power.ID)) || (unitActor.UnitAsset.powerAnimationMapping[cup.Power.Power.ID].powerTimeline == null)) {
                        combatController.ProcessPowerWithoutAnimation(unitActor, powerExecution, results);
                        yield break;
                    }

                    yield return combatController.PlayPowerAnimation(unitActor, powerExecution, results);
                }
            }
        }
    }
}
