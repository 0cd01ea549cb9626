/*
 * Implements the substates of the combat controller's unit-scheduling state: choosing an action
 * for the current unit, inspecting a power already scheduled on the HUD, choosing a player unit,
 * and choosing a target for a power. Each substate subscribes to input, HUD, targeting or timeline
 * events in Enter and removes the same handlers in Exit, and moves to another substate through
 * scheduleUnitsState.GoToSubstate. In SelectActionSubstate the hover preview first resets every
 * preview element and then redraws reticles, outlines, portrait animations, estimated results,
 * reactions and contributing-power lines from the power scenario the combat engine computes for
 * the hovered unit's current execution. SelectHudPowerSubstate and SelectTargetSubstate build
 * similar targeting visuals when they are entered.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using static Peltetix.SRRW.Engine.Power;
using Peltetix.SRRW.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public partial class CombatController : GameMonoBehaviour
    {

        #region Schedule Units
        private partial class ScheduleUnitsState : CombatControllerState
        {
            #region Select Action
            private partial class SelectActionSubstate : ScheduleUnitsSubstate
            {
                #region Setup Events

                /// <summary>
                /// Hovering a timeline portrait inspects its unit; un-highlighting does nothing
                /// here, so the inspected unit only changes when another highlight arrives.
                /// </summary>
                protected override void CombatTimelineController_OnTimelineUnitHighlighted(CombatUnit unit, bool isHighlighted)
                {
                    if (isHighlighted)
                        OnUnitInspected(unit);
                }

                /// <summary>
                /// Only the selected transition cancels every scheduled power; deselection of the
                /// button is ignored.
                /// </summary>
                void CancelAllPowersButton_OnSelected(NavigableButton button, bool isSelected)
                {
                    if (isSelected)
                        CancelAllScheduledPowers();
                }

                /// <summary>
                /// Mouse hover over a board position: refresh the hovered unit's previews, outline
                /// it, set the cursor, then restore the reticles and outline of the unit being
                /// scheduled. This returns at once under any input scheme other than
                /// keyboard/mouse.
                /// </summary>
                private void OnTargetHighlighted(Position position, bool isHighlighted)
                {
                    if (combatController.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                        return;

                    // The position may be empty, so unit can be null; ShowPreviewsForHoveredUnit
                    // handles null, and the actor lookup result is checked below.
                    var unit = combatController.Combat.GetUnitAtPosition(position);
                    ShowPreviewsForHoveredUnit(isHighlighted, unit);

                    var unitActor = combatController.GetUnitActor(unit);
                    if (unitActor != null)
                    {
                        // The unit currently being scheduled is skipped here because its Self
                        // outline is reapplied at the end of this handler.
                        if (unit != CurrentCombatUnit)
                        {
                            if (unit.IsEnemyUnit)
                                unitActor.EnableOutline(isHighlighted, UnitActor.OutlineType.MouseInspect, UnitActor.OutlineType.EnemyTarget);
                            else if (unit.State == CombatUnit.UnitState.Ready || unit.State == CombatUnit.UnitState.Executing)
                                unitActor.EnableOutline(isHighlighted, UnitActor.OutlineType.MouseHover, UnitActor.OutlineType.EnemyTarget);
                        }

                        // The cursor is only changed on highlight; leaving the unit falls through
                        // to the reset below.
                        if (isHighlighted)
                            combatController.CursorController.SetState(unit.IsEnemyUnit ? 
                                CursorController.State.CombatCanInspect : unit != CurrentCombatUnit && (unit.State == CombatUnit.UnitState.Ready || unit.State == CombatUnit.UnitState.Executing) ?
                                CursorController.State.CombatCanInspect : CursorController.State.CombatCanInspect);
                    }

                    // Un-hovering, or hovering a position with no actor, returns the cursor to the
                    // system default.
                    if (!isHighlighted || unitActor == null)
                        combatController.CursorController.SetState(CursorController.State.SystemDefault);

                    // These must run after ShowPreviewsForHoveredUnit, whose reset clears all
                    // reticles and outlines; moved earlier, the active unit would lose its
                    // reticles and Self outline on every hover.
                    combatController.WorldController.TargetingController.SetHighlightedUnitReticle(scheduleUnitsEvent.units[currentUnitIndex], null);
                    combatController.WorldController.TargetingController.SetActiveUnitReticles(scheduleUnitsEvent);

                    // The scheduled unit's actor is found by its unit ID rather than by position.
                    UnitActor activatedUnitActor = combatController.WorldController.GetUnitActor(scheduleUnitsEvent.units[currentUnitIndex].Unit.ID);
                    if (activatedUnitActor != null)
                    {
                        activatedUnitActor.EnableOutline(true, UnitActor.OutlineType.Self, UnitActor.OutlineType.EnemyTarget);
                    }
                }

                /// <summary>
                /// Retreat can be started from action selection as well as from player-unit
                /// selection.
                /// </summary>
                void OnSignalPlayerRetreat()
                {
                    BeginPlayerRetreat();
                }

                /// <summary>
                /// Releasing the cancel-all input stops the button's fill; pressing it starts the
                /// fill.
                /// </summary>
                void OnCancelAllPowersUp()
                {
                    combatController.cancelAllPowersButton.StopFillToSelect();
                }

                private void OnCancelAllPowersDown()
                {
                    combatController.cancelAllPowersButton.StartFillToSelect();
                }
                #endregion

                #region Private Methods

                /// <summary>
                /// Previews for the hovered unit, in two cases: an Executing unit with a current
                /// execution gets the full power preview, and a Recovering unit shows the allies it
                /// guards. The reset always runs first, so calling with doShow false, or with a
                /// null unit, just clears everything; a unit in any other state shows nothing.
                /// </summary>
                void ShowPreviewsForHoveredUnit(bool doShow, CombatUnit unit)
                {
                    // unitExecution is the CombatUnitPower of the running execution, and is null
                    // unless the unit is Executing with a non-null CurrentPowerExecution.
                    var unitExecution = unit != null && unit.State == CombatUnit.UnitState.Executing && unit.CurrentPowerExecution != null ? unit.CurrentPowerExecution.power : null;

                    // The reset runs before the doShow check so that un-hovering removes the
                    // previous unit's previews.
                    SetHoveredUnitPreviewStartingState(unit, unitExecution);

                    if (doShow && unit != null)
                    {
                        // unitExecution provides the "hypothetical" power that would be activated when this unit is selected
                        if (unitExecution != null)
                        {
                            var execution = unit.CurrentPowerExecution;

                            combatController.WorldController.TargetingController.SetTargetedReticles(execution);
                            combatController.combatTimelineController.PlayHighlightedPortraitAnimation(execution);

                            // Each target of the hovered execution gets a reticle, an outline, a
                            // portrait animation and, if the power forces an interrupt, a stun
                            // marker.
                            var targetGroup = execution.GetTargetGroup();
                            for (int t = 0, numTargets = targetGroup.Count; t < numTargets; ++t)
                            {
                                var targetPosition = targetGroup[t];
                                var targetUnit = combatController.Combat.GetUnitAtPosition(targetPosition);
                                // Same-side check: a player caster on a player target (or enemy on
                                // enemy) is coalition and gets an AllyTarget outline and
                                // PlayTargetedPortraitAnimation; a player caster on an enemy gets
                                // EnemyTarget and PlayTargetedByEnemyPortraitAnimation.
                                var isCoalition = (unitExecution.Unit.IsPlayerUnit && targetUnit.IsPlayerUnit) || (unitExecution.Unit.IsEnemyUnit && targetUnit.IsEnemyUnit);
                                // The reticle is drawn from the caster's position to this target.
                                combatController.WorldController.TargetingController.SetTargetedRecticleAtPosition(unit.Position, targetPosition, isCoalition, false);

                                UnitActor targetUnitActor = combatController.WorldController.GetUnitActor(targetPosition, PositionContext.Combat);
                                if (targetUnitActor != null)
                                {
                                    targetUnitActor.EnableOutline(true, isCoalition ? UnitActor.OutlineType.AllyTarget : UnitActor.OutlineType.EnemyTarget, UnitActor.OutlineType.EnemyTarget);
                                    // Raises this target's UI sorting priority; the next reset
                                    // lowers all units again through
                                    // SetAllUnitUISortOrderPriorties(false).
                                    targetUnitActor.UI.SetIsHighSortingPriority(true);
                                }

                                if (isCoalition)
                                {
                                    combatController.combatTimelineController.PlayTargetedPortraitAnimation(targetUnit.CurrentPowerExecution);
                                }
                                else
                                {
                                    combatController.combatTimelineController.PlayTargetedByEnemyPortraitAnimation(targetUnit.CurrentPowerExecution);
                                }
                                // The stun reaction is shown only when the power forces an
                                // interrupt and the target's unit is not immune to it.
                                if (execution.power.Power.Power.PowerData.forceInterrupt && !targetUnit.Unit.IsImmuneToForceInterrupt)
                                    combatController.combatHUDController.ShowStunnedReactionOnField(targetUnit, true);
                            }

                            // Squad Focus display
                            if (unitExecution != null && unitExecution.Power.SquadFocusCost > 0)
                            {
                                int playerPowerScheduledSquadFocus = combatController.Combat.GetPlayerScheduledSquadFocus();
                                // The hovered power's cost is added to the current resource and
                                // taken off the scheduled total. Example: resource 5, cost 2,
                                // scheduled 3 gives a shown value of 5 + 2 - 3 = 4 and a remaining
                                // scheduled value of 3 - 2 = 1, against the squad's limit.
                                combatController.combatHUDController.ShowPlayerSquadFocusPreview(true, combatController.Game.PlayerResources[combatController.Game.SquadFocusResourceType] + unitExecution.Power.SquadFocusCost - playerPowerScheduledSquadFocus, combatController.Game.PlayerSquad.SquadFocusLimit, playerPowerScheduledSquadFocus - unitExecution.Power.SquadFocusCost);
                            }

                            // The scenario holds the critical-hit flag, per-unit estimated results
                            // and reactions, and the executions that contribute to this one with
                            // their own critical-hit flags.
                            var powerScenario = combatController.Combat.GetPowerScenario(unit.CurrentPowerExecution);

                            if (powerScenario.criticalHit)
                            {
                                combatController.combatTimelineController.ShowCriticalHitLabel(execution, true);
                            }

                            // Called with false as well, so the critical highlight is switched off
                            // for non-critical previews.
                            combatController.combatPowerPanelController.PowerDescriptionPanel.EnableCriticalPanelHighlight(powerScenario.criticalHit);

                            // One entry per affected unit: field HUD, estimated results, stagger
                            // preview, reactions and exploited vulnerabilities.
                            foreach (var resultsKVP in powerScenario.results)
                            {
                                var kvpUnit = resultsKVP.Key;

                                // ----------------------------------------- Results
                                combatController.combatHUDController.ShowFieldHUD(true, kvpUnit);
                                combatController.combatHUDController.ShowPowerEstimatedResultsPreview(kvpUnit, resultsKVP.Value.estimatedResults);
                                // The stagger preview is placed on the affected unit's own
                                // portrait, using the staggerDelta from its estimated results.
                                combatController.combatTimelineController.ShowPortraitStaggerPreview(true, kvpUnit.CurrentPowerExecution, resultsKVP.Value.estimatedResults.staggerDelta);

                                // Overwatch, ReturnFire and ReflectDamage draw a line from the
                                // reacting unit to estimatedResultsTarget; Guarding draws to
                                // reaction.target instead. Any other reaction type only gets its
                                // field HUD shown.
                                foreach (var reaction in resultsKVP.Value.powerReactions)
                                {
                                    combatController.combatHUDController.ShowFieldHUD(true, reaction.source);
                                    switch (reaction.type)
                                    {
                                        // Overwatch shares the ReturnFire line style.
                                        case PowerReaction.ReactionType.Overwatch:
                                            combatController.combatHUDController.ShowOverwatchReactionOnField(reaction.source, true);
                                            combatController.WorldController.TargetingController.DrawLines(WorldPositionTargetingController.LineStyle.ReturnFire, reaction.source.Position, new Position[] { reaction.estimatedResultsTarget.Position });
                                            break;

                                        case PowerReaction.ReactionType.ReturnFire:
                                            combatController.combatHUDController.ShowReturnFireReactionOnField(reaction.source, true);
                                            combatController.WorldController.TargetingController.DrawLines(WorldPositionTargetingController.LineStyle.ReturnFire, reaction.source.Position, new Position[] { reaction.estimatedResultsTarget.Position });
                                            break;

                                        case PowerReaction.ReactionType.ReflectDamage:
                                            combatController.combatHUDController.ShowReflectDamageReactionOnField(reaction.source, true);
                                            combatController.WorldController.TargetingController.DrawLines(WorldPositionTargetingController.LineStyle.Reflect, reaction.source.Position, new Position[] { reaction.estimatedResultsTarget.Position });
                                            break;

                                        case PowerReaction.ReactionType.Guarding:
                                            combatController.combatHUDController.ShowGuardedReactionOnField(reaction.source, true);
                                            combatController.WorldController.TargetingController.DrawLines(WorldPositionTargetingController.LineStyle.Guarding, reaction.source.Position, new Position[] { reaction.target.Position });
                                            break;
                                    }
                                }

                                // ----------------------------------------- Effects
                                if (resultsKVP.Value.exploitedVulnerabilities != null && resultsKVP.Value.exploitedVulnerabilities.Count > 0)
                                {
                                    List<Vulnerability> shownVulnerabilities = new List<Vulnerability>();

                                    foreach (var vuln in resultsKVP.Value.exploitedVulnerabilities)
                                    {
                                        if (!shownVulnerabilities.Contains(vuln))
                                        {
                                            shownVulnerabilities.Add(vuln);
                                            combatController.combatHUDController.ShowVulnerabilityReactionOnField(resultsKVP.Value.unit, vuln);
                                        }
                                    }
                                }
                            }
                            
                            //This is for power executions that affect the destination of an executing power
                            for (int ci = 0, end = powerScenario.contributingPowerExecutions.Count; ci < end; ++ci)
                            {
                                var destinationExecution = powerScenario.contributingPowerExecutions[ci];
                                var sourceUnit = destinationExecution.power.Unit;
                                var destinationGroup = destinationExecution.GetTargetGroup();
                                Position? destPos;
                                // For AOE and OtherAOE contributors the destination is the hovered
                                // execution's first target; otherwise it is the contributor's own
                                // first target, or its own unit's position when its target group
                                // is null or empty.
                                if ((destinationExecution.power.Power.Target == PowerTarget.AOE) || (destinationExecution.power.Power.Target == PowerTarget.OtherAOE))
                                {
                                    destPos = targetGroup[0];
                                }
                                else
                                {
                                    if (destinationGroup != null && destinationGroup.Count > 0)
                                        destPos = destinationGroup[0];
                                    else
                                        destPos = destinationExecution.power.Unit.Position;
                                }
                                // destPos is assigned on every branch above, so the cast from the
                                // nullable always has a value.
                                var destinationUnit = combatController.Combat.GetUnitAtPosition((Position)destPos);

                                WorldPositionTargetingController.LineStyle line = (sourceUnit.IsPlayerUnit && destinationUnit.IsPlayerUnit) || (sourceUnit.IsEnemyUnit && destinationUnit.IsEnemyUnit) ?
                                                                                  WorldPositionTargetingController.LineStyle.ContributingToAlly : WorldPositionTargetingController.LineStyle.ContributingAgainstEnemy;
                                combatController.WorldController.TargetingController.DrawLines(line, sourceUnit.Position, new Position[] { destinationUnit.Position });

                                // portraits
                                if (powerScenario.contributingPowerCriticalHits[destinationExecution] == true)
                                {
                                    combatController.combatTimelineController.ShowCriticalHitLabel(destinationExecution, true);
                                }
                            }
                        }
                        // no active powers, but can be reacted upon
                        else if (unit.State == CombatUnit.UnitState.Recovering)
                        {
                            // The hovered unit's own team is searched for the units it guards.
                            var teamUnits = unit.IsPlayerUnit ? combatController.combat.PlayerTeam.Units : combatController.combat.EnemyTeam.Units;
                            
                            // IsGuardian fills guardedUnitsList through the ref parameter; the
                            // list is only read when it returns true.
                            if (unit.IsGuardian(teamUnits, ref guardedUnitsList))
                            {
                                foreach (var guardedUnit in guardedUnitsList)
                                {
                                    combatController.WorldController.GetUnitActor(guardedUnit.Position, PositionContext.Combat).EnableOutline(true, UnitActor.OutlineType.AllyTarget, UnitActor.OutlineType.EnemyTarget);
                                    combatController.combatHUDController.ShowFieldHUD(true, guardedUnit);
                                    combatController.WorldController.TargetingController.SetTargetedReticle(guardedUnit.Position);
                                    combatController.WorldController.TargetingController.DrawLines(WorldPositionTargetingController.LineStyle.Guarding, unit.Position, new Position[] { guardedUnit.Position });
                                }
                            }
                        }
                    }
                }


                /// <summary>
                /// Turns off every preview element that ShowPreviewsForHoveredUnit can turn on:
                /// estimated results, squad focus preview, reticles, sorting priority, field
                /// reactions, vulnerabilities, outlines, portrait animations and labels. A new
                /// preview element needs a matching reset here, or it stays visible when the hover
                /// moves to another unit.
                /// </summary>
                void SetHoveredUnitPreviewStartingState(CombatUnit unit, CombatUnitPower scheduledPower)
                {
                    //Kill the old ones
                    combatController.combatHUDController.HideAllPowerEstimatedResultsPreviews();
                    // Passing false with zero values hides the squad focus preview.
                    combatController.combatHUDController.ShowPlayerSquadFocusPreview(false, 0, 0, 0);

                    //Kill the targeting
                    combatController.WorldController.TargetingController.ClearAllReticles();
                    combatController.WorldController.SetAllUnitUISortOrderPriorties(false);

                    // Reactions on units
                    combatController.combatHUDController.ShowAllFieldHUDReactions(false);
                    combatController.combatHUDController.HideAllVulnerabilityReactionsOnField();

                    // World actors
                    combatController.WorldController.EnableAllUnitOutlines(false);
                    combatController.combatTimelineController.StopAllPortraitAnimations();

                    // Labels
                    combatController.combatTimelineController.HideAllCriticalHitLabels();
                    combatController.combatTimelineController.HideAllBreakLabels();
                    combatController.combatTimelineController.HideAllPortraitStaggerPreviews();
                }
                #endregion
            }
            #endregion

            #region Select Combat Meter
            /// <summary>
            /// Keeps the substate it was entered from, together with a flag for whether a power was
            /// cancelled.
            /// </summary>
            private class SelectCombatMeterSubstate : ScheduleUnitsSubstate
            {
                private ScheduleUnitsSubstate previousState;
                private bool cancelledAPower = false;

                public SelectCombatMeterSubstate(ScheduleUnitsState scheduleUnitsState, ScheduleUnitsSubstate previousState) : base(scheduleUnitsState)
                {
                    this.previousState = previousState;
                }
            }
            #endregion

            #region Select Hud Power
            /// <summary>
            /// Inspection of a power already scheduled on a unit, opened from the HUD; cancelling
            /// the inspection or unscheduling the power goes back to previousState.
            /// </summary>
            private class SelectHudPowerSubstate : ScheduleUnitsSubstate
            {
                private ScheduleUnitsSubstate previousState;
                private CombatUnitPower power;

                /// <summary>
                /// Set by OnCancelScheduledPower so that Exit does not stop portrait animations on
                /// the execution after PlayRemovePortraitAnimation was started for it.
                /// </summary>
                private bool wasPowerCancelled;

                public SelectHudPowerSubstate(ScheduleUnitsState scheduleUnitsState, ScheduleUnitsSubstate previousState, CombatUnitPower power) : base(scheduleUnitsState)
                {
                    this.previousState = previousState;
                    this.power = power;
                }

                /// <summary>
                /// Every handler added here is removed in Exit; a handler added here without a
                /// matching removal there stays attached after leaving.
                /// </summary>
                public override void Enter()
                {
                    base.Enter();

                    combatController.combatHUDController.OnCancelInspectHudPower += OnCancelInspectSetPower;
                    combatController.combatHUDController.OnCancelScheduledPower += OnCancelScheduledPower;

                    ConnectToHUDEffectInspectEvents();
                    ConnectToUnitInspectEvents();

                    //Targeting Tags
                    combatController.combatPositionTargetingController.State = CombatPositionTargetingController.ControllerState.Active;
                    combatController.WorldController.TargetingController.SetVisible(true);
                    combatController.WorldController.TargetingController.ClearAllReticles();
                    combatController.WorldController.TargetingController.SetTargetedReticles(power.Unit.CurrentPowerExecution);
                    // A combo power highlights both its primary and secondary units; any other
                    // power highlights only its caster.
                    if (power.Power.IsComboPower)
                    {                        
                        CombatUnit primaryComboUnit = power.GetPrimaryComboUnit();
                        CombatUnit secondaryComboUnit = power.GetSecondaryComboUnit();
                        combatController.WorldController.TargetingController.SetHighlightedUnitReticle(primaryComboUnit, secondaryComboUnit);
                    }
                    else
                    {
                        combatController.WorldController.TargetingController.SetHighlightedUnitReticle(power.Unit);
                    }

                    combatController.combatTimelineController.PlayHighlightedPortraitAnimation(power.Unit.CurrentPowerExecution);

                    // Target portraits are animated only while the caster is Executing with a
                    // current execution, and Exit uses the same condition to stop them.
                    if (power.Unit.CurrentPowerExecution != null && power.Unit.State == CombatUnit.UnitState.Executing)
                    {
                        var targetGroup = power.Unit.CurrentPowerExecution.GetTargetGroup();
                        for (int t = 0, numTargets = targetGroup.Count; t < numTargets; ++t)
                        {
                            var targetPosition = targetGroup[t];
                            var targetUnit = combatController.Combat.GetUnitAtPosition(targetPosition);
                            // Same-side targets play the targeted animation, opposite-side targets
                            // the targeted-by-enemy animation.
                            if ((power.Unit.IsPlayerUnit && targetUnit.IsPlayerUnit) || (power.Unit.IsEnemyUnit && targetUnit.IsEnemyUnit))
                            {
                                combatController.combatTimelineController.PlayTargetedPortraitAnimation(targetUnit.CurrentPowerExecution);
                            }
                            else
                            {
                                combatController.combatTimelineController.PlayTargetedByEnemyPortraitAnimation(targetUnit.CurrentPowerExecution);
                            }
                        }
                    }

                    //Damage Tags
                    ShowDamagePreview(power.Unit, power, power.Unit.CurrentPowerExecution.ExecutionTime, power.Unit.CurrentPowerExecution.GetTargetGroup());
                }

                /// <summary>
                /// Undoes Enter in the same order: handlers, inspect events, targeting visibility,
                /// portrait animations, then damage previews.
                /// </summary>
                public override void Exit()
                {
                    base.Exit();

                    combatController.combatHUDController.OnCancelInspectHudPower -= OnCancelInspectSetPower;
                    combatController.combatHUDController.OnCancelScheduledPower -= OnCancelScheduledPower;

                    DisconnectFromHUDEffectInspectEvents();
                    DisconnectFromUnitInspectEvents();

                    combatController.combatPositionTargetingController.State = CombatPositionTargetingController.ControllerState.Hidden;
                    combatController.WorldController.TargetingController.SetVisible(false);

                    // Skipped after a cancel so the removal animation started in
                    // OnCancelScheduledPower is not stopped.
                    if (!wasPowerCancelled)
                    {
                        combatController.combatTimelineController.StopPortraitAnimations(power.Unit.CurrentPowerExecution);
                    }
                    if (power.Unit.CurrentPowerExecution != null && power.Unit.State == CombatUnit.UnitState.Executing)
                    {
                        var targetGroup = power.Unit.CurrentPowerExecution.GetTargetGroup();
                        for (int t = 0, numTargets = targetGroup.Count; t < numTargets; ++t)
                        {
                            var targetPosition = targetGroup[t];
                            var targetUnit = combatController.Combat.GetUnitAtPosition(targetPosition);
                            combatController.combatTimelineController.StopPortraitAnimations(targetUnit.CurrentPowerExecution);
                        }
                    }

                    HideAllDamagePreviews();
                }

                /// <summary>
                /// The power argument is ignored; cancelling inspection always returns to the
                /// substate this one came from.
                /// </summary>
                void OnCancelInspectSetPower(CombatUnitPower power)
                {
                    scheduleUnitsState.GoToSubstate(previousState);
                }

                /// <summary>
                /// Acts only when UnschedulePowerExecution returns true; otherwise the inspection
                /// stays open.
                /// </summary>
                void OnCancelScheduledPower(CombatUnit unit)
                {
                    if (unit.UnschedulePowerExecution())
                    {
                        combatController.combatTimelineController.PlayRemovePortraitAnimation(unit.CurrentPowerExecution);
                        combatController.combatTimelineController.ClearHiddenPortraitsFromCollatedWindows();

                        // Set before the substate switch so that Exit sees it.
                        wasPowerCancelled = true;

                        // Reselects the unit whose power was removed before returning to the
                        // previous substate.
                        scheduleUnitsState.SelectUnit(unit);
                        scheduleUnitsState.GoToSubstate(previousState);
                    }
                }
            }
            #endregion

            #region Select Player Unit
            /// <summary>
            /// Waits for the player to pick a unit or a HUD power with the mouse; a pick moves to
            /// SelectActionSubstate or SelectHudPowerSubstate.
            /// </summary>
            private class SelectPlayerUnitSubstate : ScheduleUnitsSubstate
            {
                public SelectPlayerUnitSubstate(ScheduleUnitsState scheduleUnitsState) : base(scheduleUnitsState)
                {
                }

                #region Select Player Unit Substate Methods
                public override void Enter()
                {
                    base.Enter();

                    combatController.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                    combatController.combatHUDController.OnUnitSelected += SelectUnit;
                    combatController.combatHUDController.OnInspectHudPower += OnInspectHudPower;
                    combatController.inputListener.OnSignalPlayerRetreat += OnSignalPlayerRetreat;
                }

                public override void Exit()
                {
                    base.Exit();

                    combatController.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
                    combatController.combatHUDController.OnUnitSelected -= SelectUnit;
                    combatController.combatHUDController.OnInspectHudPower -= OnInspectHudPower;
                    combatController.inputListener.OnSignalPlayerRetreat -= OnSignalPlayerRetreat;
                }
                #endregion

                #region Events handlers
                private void OnInputSchemeChanged(ControllerSupport.GameInputScheme scheme)
                {
                    // Leaving keyboard/mouse input moves straight to action selection for the next
                    // available unit.
                    if (scheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                    {
                        scheduleUnitsState.SelectNextAvailableUnit();
                        scheduleUnitsState.GoToSubstate(new SelectActionSubstate(scheduleUnitsState));
                    }
                }

                void SelectUnit(CombatUnit unit)
                {
                    scheduleUnitsState.SelectUnit(unit);
                    scheduleUnitsState.GoToSubstate(new SelectActionSubstate(scheduleUnitsState));
                }

                void OnInspectHudPower(CombatUnitPower power)
                {
                    // Passes this substate as previousState so that cancelling the inspection
                    // comes back here.
                    scheduleUnitsState.GoToSubstate(new SelectHudPowerSubstate(scheduleUnitsState, this, power));
                }

                void OnSignalPlayerRetreat()
                {
                    BeginPlayerRetreat();
                }
                #endregion
            }
            #endregion

            #region Select Target
            private partial class SelectTargetSubstate : ScheduleUnitsSubstate
            {
                /// <summary>
                /// -1 means no starting target was given; only the constructor that takes a
                /// position sets it.
                /// </summary>
                public int StartingTargetPosition { get; private set; } = -1;

                /// <summary>
                /// Valid target groups captured from the power when the substate is constructed.
                /// </summary>
                List<CombatUnitPower.TargetGroup> validTargets;

                CombatUnitPower.TargetGroup lastHighlightedTarget;

                CombatUnitPower.TargetGroup currentTimelineAnimationTargetGroup;

                CombatUnit comboUnit;

                #region Select Target Substate Methods
                public SelectTargetSubstate(ScheduleUnitsState scheduleUnitsState, CombatUnitPower power, Position startingTargetPosition) : base(scheduleUnitsState)
                {
                    Power = power;
                    this.validTargets = power.GetValidTargets();
                    // The Position is stored as an int and cast back to a Position in Enter.
                    StartingTargetPosition = (int)startingTargetPosition;
                }

                public SelectTargetSubstate(ScheduleUnitsState scheduleUnitsState, CombatUnitPower power) : base(scheduleUnitsState)
                {
                    Power = power;
                    this.validTargets = power.GetValidTargets();
                }

                public CombatUnitPower Power { private set; get; }

                public Position CurrentTargetPosition { private set; get; }

                /// <summary>
                /// Subscribes to input, targeting, HUD and timeline events, sets up the targeting
                /// and tinting visuals, shows the timeline preview and the power panels, and then
                /// applies the current input scheme.
                /// </summary>
                public override void Enter()
                {
                    base.Enter();

                    combatController.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                    combatController.inputListener.OnConfirm += OnConfirm;
                    combatController.inputListener.OnBack += OnBack;
                    combatController.inputListener.OnDirectionalInput += OnDirectionalInput;
                    combatController.inputListener.OnCycleNext += OnCycleNext;
                    combatController.inputListener.OnCyclePrevious += OnCyclePrevious;

                    combatController.combatPositionTargetingController.OnTargetSelected += OnTargetSelected;
                    combatController.combatPositionTargetingController.OnTargetHighlighted += OnTargetHighlighted;
                    combatController.combatPowerPanelController.PowerList.ReturnToListButton.OnSelected += ReturnToListButton_OnSelected;
                    combatController.combatHUDController.OnUnitSelected += CombatHUDController_OnUnitSelected;
                    combatController.combatHUDController.OnUnitHighlighted += CombatHUDController_OnUnitHighlighted;
                    combatController.combatTimelineController.OnTimelineUnitSelected += CombatTimelineController_OnTimelineUnitSelected;

                    ConnectToHUDEffectInspectEvents();
                    ConnectToUnitInspectEvents();
                    ConnectToTimelineInspectEvents();

                    // The HUD is made non-interactive while targeting, and only the caster's
                    // corner HUD is highlighted.
                    combatController.combatHUDController.EnableAllHUDInteractable(false);
                    combatController.combatHUDController.HighlightCornerHUD(true, Power.Unit);

                    combatController.combatPositionTargetingController.State = CombatPositionTargetingController.ControllerState.Active;
                    combatController.combatPositionTargetingController.EnableButtonsForPotentialTargets(Power);
                    combatController.combatPositionTargetingController.HideAllMouseCancelPowerButtons();
                    combatController.combatPositionTargetingController.EnableMouseSelectHighlightedTargetButton(true);
                    
                    combatController.WorldController.TargetingController.SetVisible(true);
                    combatController.WorldController.TargetingController.ClearAllReticles();
                    combatController.WorldController.TargetingController.SetPotentialTargetReticles(Power);

                    // all units with potential targets are active
                    var potentialTargets = Power.GetValidTargets();
                    List<Position> activeUnitPositions = new List<Position>();
                    activeUnitPositions.Add(Power.Unit.Position);
                    if (comboUnit != null)
                    {
                        activeUnitPositions.Add(comboUnit.Position);
                    }
                    foreach (var potentialTargetGroup in potentialTargets)
                    {
                        foreach (var potentialTarget in potentialTargetGroup)
                        {
                            if (!activeUnitPositions.Contains(potentialTarget))
                            {
                                activeUnitPositions.Add(potentialTarget);
                            }
                        }
                    }
                    combatController.WorldController.SetAllUnitActorDisabledTints(true, activeUnitPositions);

                    //Display timeline preview
                    var powerScenario = combatController.Combat.GetPowerScenario(Power);
                    // The timeline preview places the power at the scenario's original execution
                    // time.
                    combatController.combatTimelineController.ShowPreview(Power.Unit, Power, powerScenario.originalExecutionTime);

                    //Preview the first valid target position
                    bool startingTargetWasSelected = false;
                    // A starting target is used only if a targeting button exists at that
                    // position; otherwise a rightward directional input picks a target.
                    if (StartingTargetPosition >= 0)
                    {
                        var selectTarget = combatController.combatPositionTargetingController.GetButtonAtPosition((Position)StartingTargetPosition);
                        if (selectTarget != null)
                        {
                            selectTarget.Highlight(true);
                            startingTargetWasSelected = true;
                        }
                    }
                    if (!startingTargetWasSelected)
                        OnDirectionalInput(Vector2.right);

                    //Slide in panel for power
                    combatController.combatPowerPanelController.SetVisible(true);
                    combatController.combatPowerPanelController.PowerList.ButtonGroup.DeselectAllButtons();

                    //Slide in power description panel
                    combatController.combatPowerPanelController.ConfigureForTargetSelection(Power.Unit, Power);

                    // A targeting tutorial is shown at the caster's position when the power names
                    // one that the game can find.
                    var tutorial = combatController.Game.GetTutorialData(Power.Power.Power.PowerData.targetingTutorial);
                    if (tutorial != null)
                        combatController.DisplayTutorial(new List<TutorialData> { tutorial }, Power.Unit.Position);

                    // OnInputSchemeChanged normally runs only on a change of scheme, so it is
                    // called once here to apply the current scheme on entry.
                    OnInputSchemeChanged(combatController.inputListener.CurrentInputScheme);
                }
                #endregion
            }
            #endregion
        }
        #endregion
    }
}
