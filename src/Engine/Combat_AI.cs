/*
 * Chooses and schedules what each ready unit on an AI team does in a combat round, and reacts to
 * combat events between rounds. ScheduleUnits orders units by initiative and lets an adversary
 * leader weigh a retreat. It then resolves a data-driven action by following conditional links:
 * alone, low stats, energy, effects, hero capture, next action and unusable fallback. Finally it
 * schedules a randomly picked matching power. The resolved action for each unit is kept in
 * lastUnitActions, and the handlers wired by ConnectToCombat read it to cancel or replace a
 * scheduled power, apply effects, or store a reaction or override action. Several dictionaries
 * keyed by unit (low-health and energy reactions, interruptions, overrides and action effects)
 * carry state between scheduling and those handlers.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Adversary;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Peltetix.SRRW.Engine
{
    public partial class Combat
    {
        public partial class CombatAI : GameElement
        {
            #region Methods
            /// <summary>
            /// Resolves and schedules one action for every Ready unit on the team. Whenever a stage
            /// ends on a missing action, PerformNoActionForUnit is called and the loop moves to the
            /// next unit. The debug text gathered along the way is written out once, after all
            /// units are handled.
            /// </summary>
            public void ScheduleUnits()
            {
                // Works on a new list so that shuffling and sorting never reorder team.Units
                // itself.
                List<CombatUnit> units = new List<CombatUnit>(team.Units);
                units.Randomize();
                // Sorts ascending, so the lowest Initiative is scheduled first. The shuffle runs
                // before the sort, so it can only affect the order among units whose Initiative is
                // equal.
                units.Sort((a, b) => a.Unit.Initiative.CompareTo(b.Unit.Initiative));


                // Holds one builder per scheduled unit and is joined into a single Debug.Log call
                // at the end.
                List<StringBuilder> log = new List<StringBuilder>();
                for (int i = 0, count = units.Count; i < count; i++)
                {
                    // checkedActions tracks ids visited by the condition chains, so a chain that
                    // loops back to an id is caught. usedActions is a separate set used only by
                    // the unusable-power fallback chain.
                    HashSet<string> checkedActions = new HashSet<string>();
                    HashSet<string> usedActions = new HashSet<string>();
                    // Units that are not Ready get no new action this pass, and their low-health
                    // and energy reaction marks are left in place.
                    CombatUnit unit = units[i];
                    if (unit.State != CombatUnit.UnitState.Ready)
                        continue;

                    // Dropping these entries re-arms the one-shot low-health and energy reactions
                    // in the handlers below for the action about to be chosen. This happens even
                    // when no action is found.
                    lowHealthUnits.Remove(unit);
                    ifEnergyUnits.Remove(unit);

                    UnitCombatActionData action = GetNextActionForUnit(unit);
                    if (action == null)
                    {
                        // Nothing is recorded or logged for a unit whose starting action is
                        // missing.
                        PerformNoActionForUnit(unit, NoActionReason.InvalidDefaultAction, null);
                        continue;
                    }

                    StringBuilder actionLog = BeginActionLog(log, unit, action);

                    // The entry is cleared only after GetNextActionForUnit has run, so an override
                    // stored by TriggerAction or the stagger handler lasts at most until this
                    // pass. It is dropped whether or not the unit goes on to retreat.
                    overrideUnitActions.Remove(unit);

                    // Retreat if appropriate.
                    if (unit.Unit == unit.Unit.Squad?.AdversaryUnit)
                    {
                        // Only the squad's adversary unit considers retreating, and only with the
                        // first usable power flagged Retreat, taken in unit.Powers order.
                        CombatUnitPower retreatPower = null;
                        foreach (CombatUnitPower power in unit.Powers)
                        {
                            if (power.Power.Retreat && power.IsUsable())
                            {
                                retreatPower = power;
                                break;
                            }
                        }

                        if (retreatPower != null)
                        {
                            // Builds a retreat score from damage taken. Each other squad member
                            // adds (missing health % × 0.5 × level ratio) / divisor, multiplied by
                            // 1.5 if it is at zero health. The unit then adds its own missing
                            // health %. For example, take a level-10 unit at 40/100 with a
                            // level-10 ally at 50/100 and a dead level-5 ally. The score is
                            // 50×0.5×1/2 + 100×0.5×0.5/2×1.5 + 60 = 12.5 + 18.75 + 60 = 91.25.
                            float allyScore = 0f;
                            List<Unit> allUnits = new List<Unit>();
                            allUnits.AddRange(unit.Unit.Squad.GetAvailableUnits());
                            allUnits.AddRange(unit.Unit.Squad.RemovedUnits);
                            // The divisor counts every listed unit except one, the unit itself, so
                            // the ally terms average over allies rather than sum. Removed units
                            // are included, so allies already taken out still count toward
                            // retreat.
                            int divisor = allUnits.Count - 1;
                            foreach (Unit ally in allUnits)
                            {
                                if (ally != unit.Unit)
                                {
                                    float r1 = (1f - (ally.CurrentHealth / ally.MaximumHealth)) * 100f;
                                    float r2 = (ally.ActualLevel / (float)unit.Unit.ActualLevel);
                                    float r3 = ally.CurrentHealth > 0f ? 1f : 1.5f;
                                    allyScore += (r1 * 0.5f * r2) / divisor * r3;
                                }
                            }

                            float r4 = (1f - (unit.Unit.CurrentHealth / unit.Unit.MaximumHealth)) * 100f;
                            allyScore += r4;

                            Adversary.Adversary adversary = unit.Unit.Squad.Adversary as Adversary.Adversary;
                            // The base threshold from the game rules is shifted by the adversary's
                            // own modifier. Retreat happens only when the score is strictly
                            // greater than this threshold.
                            int retreatThreshold =
                                Game.Rules.baseAdversaryRetreatThreshold +
                                adversary.ModRetreatThreshold;

                            if (allyScore > retreatThreshold)
                            {
                                // Clearing the last action means the health, energy, interrupt and
                                // stagger handlers find no action for this unit and do nothing for
                                // it. The retreat power targets the unit's own position.
                                SetLastUnitAction(unit, null);
                                CombatUnitPower.TargetGroup targets = new CombatUnitPower.TargetGroup();
                                targets.Add(unit.Position);
                                retreatPower.Schedule(targets);

                                combat.QueueAdversaryChatterEvent(Game.Rules.adversarySchedulesRetreatChatter);

                                continue;
                            }
                        }
                    }


                    // Action chatter is queued only for the squad's adversary unit, before any
                    // conditional link can swap the action.
                    if (team.Squad.AdversaryUnit == unit.Unit)
                    {
                        combat.QueueAdversaryChatterEvent(action.adversaryChatter);
                    }

                    // The starting action is recorded first, so the handlers see a current action
                    // even while the chains below are still being resolved.
                    SetLastUnitAction(unit, action);

                    UnitCombatActionData lastAction = null;

                    // Seeding the set with the starting id means a link back to it is reported as
                    // a loop.
                    checkedActions.Add(action.id);

                    // Check 'if alone' action.
                    if (DoesUnitSatisfyIfAloneAction(unit))
                    {
                        // The alone condition does not depend on the action, so it is tested once.
                        // The chain then follows ifAloneAction links until SelectAction yields
                        // nothing.
                        while (action != null && SelectAction(action.ifAloneAction, out string s))
                        {
                            // A repeated id would cycle forever, so the chain stops and keeps the
                            // current action.
                            if (checkedActions.Contains(s))
                            {
                                NotifyInfiniteLoop(unit, InfiniteLoopCause.IfAlone, checkedActions);
                                break;
                            }

                            lastAction = action;
                            // An unknown id yields null. That ends the loop, and the null check
                            // below reports it against lastAction, the action that held the bad
                            // link.
                            action = Game.GetUnitCombatAction(s);
                            AppendActionLog(actionLog, action);
                            if (action != null) checkedActions.Add(action.id);
                        }
                    }

                    // A null action here removes the unit's record, so handlers stop reacting to
                    // it.
                    SetLastUnitAction(unit, action);

                    if (action == null)
                    {
                        PerformNoActionForUnit(unit, NoActionReason.InvalidIfAloneAction, lastAction);
                        continue;
                    }

                    // The six low-stat stages run in this fixed order, each starting from whatever
                    // the previous stage produced. Each threshold is read from the action current
                    // at that step, so a followed link can change the percentage used in the next
                    // test.
                    IfLowCheck(unit, (a) => a.ifLowHealthAction, DoesUnitSatisfyLowHealthAction, (a) => a.ifLowHealthPercent, checkedActions, ref action, ref lastAction, NoActionReason.InvalidLowHealthAction, actionLog);
                    IfLowCheck(unit, (a) => a.ifLowArmorAction, DoesUnitSatisfyLowArmorAction, (a) => a.ifLowArmorPercent, checkedActions, ref action, ref lastAction, NoActionReason.InvalidLowArmorAction, actionLog);
                    IfLowCheck(unit, (a) => a.ifLowShieldsAction, DoesUnitSatisfyLowShieldsAction, (a) => a.ifLowShieldsPercent, checkedActions, ref action, ref lastAction, NoActionReason.InvalidLowShieldsAction, actionLog);
                    IfLowCheck(unit, (a) => a.ifAllyLowHealthAction, DoesAnyAllySatisfyLowHealthAction, (a) => a.ifAllyLowHealthPercent, checkedActions, ref action, ref lastAction, NoActionReason.InvalidAllyLowHealthAction, actionLog);
                    IfLowCheck(unit, (a) => a.ifAllyLowArmorAction, DoesAnyAllySatisfyLowArmorAction, (a) => a.ifAllyLowArmorPercent, checkedActions, ref action, ref lastAction, NoActionReason.InvalidAllyLowArmorAction, actionLog);
                    IfLowCheck(unit, (a) => a.ifAllyLowShieldsAction, DoesAnyAllySatisfyLowShieldsAction, (a) => a.ifAllyLowShieldsPercent, checkedActions, ref action, ref lastAction, NoActionReason.InvalidAllyLowShieldsAction, actionLog);

                    // Null here means a low-stat stage ended on a missing action, so every
                    // remaining stage and the scheduling are skipped for this unit.
                    if (action != null)
                    {
                        // Unlike the alone chain, the energy condition is tested at every hop,
                        // against the comparison and percentage stored on the current action.
                        while (action != null && SelectAction(action.ifEnergyAction, out string s))
                        {
                            if (checkedActions.Contains(s))
                            {
                                NotifyInfiniteLoop(unit, InfiniteLoopCause.IfEnergy, checkedActions);
                                break;
                            }

                            // The loop stops as soon as the current action's energy condition
                            // fails, and that action is kept.
                            if (DoesUnitSatisfyIfEnergyAction(unit, action) == false)
                                break;

                            lastAction = action;
                            action = Game.GetUnitCombatAction(s);
                            AppendActionLog(actionLog, action);
                            if (action != null) checkedActions.Add(action.id);
                        }

                        SetLastUnitAction(unit, action);

                        if (action == null)
                        {
                            PerformNoActionForUnit(unit, NoActionReason.InvalidIfEnergyAction, lastAction);
                            continue;
                        }

                        // Follows ifEffectAction links while the unit carries an effect whose tags
                        // overlap the current action's ifEffectTags.
                        while (action != null && SelectAction(action.ifEffectAction, out string s))
                        {
                            if (checkedActions.Contains(s))
                            {
                                NotifyInfiniteLoop(unit, InfiniteLoopCause.IfEffect, checkedActions);
                                break;
                            }

                            if (DoesUnitSatisfyIfEffectAction(unit, action) == false)
                                break;

                            lastAction = action;
                            action = Game.GetUnitCombatAction(s);
                            AppendActionLog(actionLog, action);
                            if (action != null) checkedActions.Add(action.id);
                        }


                        SetLastUnitAction(unit, action);

                        if (action == null)
                        {
                            PerformNoActionForUnit(unit, NoActionReason.InvalidIfEffectAction, lastAction);
                            continue;
                        }

                        // The capture link is used directly as an id, without SelectAction, and is
                        // followed only while an opposing unit is dead and the game allows a
                        // capture.
                        while (action != null && !string.IsNullOrEmpty(action.ifCaptureHeroAction))
                        {
                            if (checkedActions.Contains(action.ifCaptureHeroAction))
                            {
                                NotifyInfiniteLoop(unit, InfiniteLoopCause.IfCaptureHero, checkedActions);
                                break;
                            }

                            if (HasHeroToCapture(unit) == false)
                                break;

                            lastAction = action;
                            action = Game.GetUnitCombatAction(action.ifCaptureHeroAction);
                            AppendActionLog(actionLog, action);
                            if (action != null) checkedActions.Add(action.id);
                        }

                        SetLastUnitAction(unit, action);

                        if (action == null)
                        {
                            PerformNoActionForUnit(unit, NoActionReason.InvalidCaptureHeroAction, lastAction);
                            continue;
                        }
                        else if (action.powerIDs.Length == 0 && action.powerTags.Length == 0 && SelectAction(action.nextAction, out string id))
                        {
                            // Reached only when the action names no power IDs and no power tags.
                            // Such an action does no work itself, so exactly one nextAction hop is
                            // taken. This hop has no loop check and is not added to
                            // checkedActions.
                            lastAction = action;
                            action = Game.GetUnitCombatAction(id);
                            AppendActionLog(actionLog, action);

                            if (action == null)
                            {
                                PerformNoActionForUnit(unit, NoActionReason.InvalidNextAction, lastAction);
                                continue;
                            }
                            else
                                SetLastUnitAction(unit, action);
                        }

                        // The fallback chain below tracks cycles with its own set, starting from
                        // the action reached here, so ids visited in earlier chains may be entered
                        // again.
                        usedActions.Add(action.id);
                        List<CombatUnitPower> desiredPowers = new List<CombatUnitPower>();

                        // Collects usable powers matching the current action. If none match and
                        // the action has an ifUnusableAction, it moves to that action and tries
                        // again. desiredPowers needs no clearing between passes, because another
                        // pass only happens when it stayed empty.
                        do
                        {
                            for (int p = 0, pCount = unit.Powers.Count; p < pCount; p++)
                            {
                                CombatUnitPower power = unit.Powers[p];
                                if (power.IsUsable())
                                {
                                    HashSet<string> powerTags = power.Power.Tags;
                                    // A power matches if it shares a tag with powerTags and none
                                    // with ignorePowerTags, or if its ID is listed outright. An ID
                                    // match ignores the ignore tags. For example, a power tagged
                                    // {melee, heavy} fails for powerTags {melee} with ignore
                                    // {heavy} unless its ID is in powerIDsHash.
                                    if ((powerTags.Overlaps(action.powerTags) && !powerTags.Overlaps(action.ignorePowerTags)) || action.powerIDsHash.Contains(power.Power.Power.ID))
                                        desiredPowers.Add(unit.Powers[p]);
                                }
                            }

                            if (desiredPowers.Count <= 0 && SelectAction(action.ifUnusableAction, out string id))
                            {
                                if (usedActions.Contains(id))
                                {
                                    // A loop in the fallback chain leaves desiredPowers empty, so
                                    // the unit ends with NoUsableOrUnusableAction.
                                    NotifyInfiniteLoop(unit, InfiniteLoopCause.IfUnusable, usedActions);
                                    break;
                                }

                                lastAction = action;
                                action = Game.GetUnitCombatAction(id);
                                AppendActionLog(actionLog, action);
                                if (action != null) usedActions.Add(action.id);
                            }
                            else
                                break;
                        }
                        while (action != null);

                        // Records the final resolved action, which the handlers and TriggerAction
                        // act on until the next pass.
                        SetLastUnitAction(unit, action);

                        if (action == null)
                        {
                            PerformNoActionForUnit(unit, NoActionReason.InvalidUnusableAction, lastAction);
                            continue;
                        }

                        // Set action-level effect.
                        SetEffectForAction(unit, action);

                        // Schedule ifAlone effects.
                        ApplyConditionalEffects(unit, DoesUnitSatisfyIfAloneAction, action.ifAloneEffects, unit.Unit.IfAloneEffects);

                        // Schedule ifLowHealth effects.
                        ApplyConditionalEffects(unit, u => DoesUnitSatisfyLowHealthAction(u, action.ifLowHealthPercent), action.ifLowHealthEffects, unit.Unit.IfLowHealthEffects);

                        // Schedule ifLowArmor effects.
                        ApplyConditionalEffects(unit, u => DoesUnitSatisfyLowArmorAction(u, action.ifLowArmorPercent), action.ifLowArmorEffects, unit.Unit.IfLowArmorEffects);

                        // Schedule ifLowShields effects.
                        ApplyConditionalEffects(unit, u => DoesUnitSatisfyLowShieldsAction(u, action.ifLowShieldsPercent), action.ifLowShieldsEffects, unit.Unit.IfLowShieldsEffects);

                        // Schedule ifAllyLowHealth effects.
                        ApplyConditionalEffects(unit, u => DoesAnyAllySatisfyLowHealthAction(u, action.ifAllyLowHealthPercent), action.ifAllyLowHealthEffects, unit.Unit.IfAllyLowHealthEffects);

                        // Schedule ifAllyLowArmor effects.
                        ApplyConditionalEffects(unit, u => DoesAnyAllySatisfyLowArmorAction(u, action.ifAllyLowArmorPercent), action.ifAllyLowArmorEffects, unit.Unit.IfAllyLowArmorEffects);

                        // Schedule ifAllyLowShields effects.
                        ApplyConditionalEffects(unit, u => DoesAnyAllySatisfyLowShieldsAction(u, action.ifAllyLowShieldsPercent), action.ifAllyLowShieldsEffects, unit.Unit.IfAllyLowShieldsEffects);

                        if (desiredPowers.Count > 0)
                        {
                            // When several powers qualify, one is picked at random and scheduled
                            // against the target chosen for this action and power.
                            CombatUnitPower power = desiredPowers.RandomElement();
                            CombatUnitPower.TargetGroup targetGroup = GetTargetForAction(action, power);
                            power.Schedule(targetGroup);

                            // The action's event is generated with in-combat priority and this
                            // unit as its subject, then queued on the combat rather than run now.
                            if (string.IsNullOrEmpty(action.triggerEvent) == false)
                            {
                                EventStage eventStage = Game.GenerateEvent(action.triggerEvent, EventStage.EventPriority.InCombat, null, null, unit, null, null, null, null, null, null);
                                combat.queuedEventTriggers.Add(eventStage);
                            }

                            if (team.Squad.AdversaryUnit == unit.Unit)
                            {
                                unit.QueuePowerExecutionChatter(team.Squad.Adversary as Adversary.Adversary, action.powerExecutionChatter);
                            }
                        }
                        else
                        {
                            // Reached when no usable power matched and no further fallback was
                            // taken.
                            PerformNoActionForUnit(unit, NoActionReason.NoUsableOrUnusableAction, action);
                        }
                    }
                }

                // Each unit's log becomes one line of a single combined message.
                StringBuilder sb = new StringBuilder();
                foreach (StringBuilder log2 in log)
                {
                    sb.AppendLine(log2.ToString());
                }
                Debug.Log(sb.ToString());
            }

            /// <summary>
            /// Runs one low-stat chain for ScheduleUnits. The three delegates pick which link,
            /// threshold and test to use, so one body serves all six conditions. action and
            /// previousAction are passed by ref, so the caller continues from wherever the chain
            /// stopped.
            /// </summary>
            private void IfLowCheck(
                    CombatUnit unit,
                    Func<UnitCombatActionData, string[]> ifLowActions,
                    Func<CombatUnit, float, bool> predicate,
                    Func<UnitCombatActionData, float> ifLowPercent,
                    HashSet<string> checkedActions,
                    ref UnitCombatActionData action,
                    ref UnitCombatActionData previousAction,
                    NoActionReason noActionReason,
                    StringBuilder log
                )
            {
                // Each hop reads both the link and the threshold from the current action. It
                // follows the link only when the predicate holds for that action's percentage.
                while (action != null && SelectAction(ifLowActions.Invoke(action), out string s))
                {
                    if (checkedActions.Contains(s))
                    {
                        NotifyInfiniteLoop(unit, InfiniteLoopCause.IfLow, checkedActions);
                        break;
                    }
                    if (predicate.Invoke(unit, ifLowPercent.Invoke(action)) == false)
                        break;
                    previousAction = action;
                    action = Game.GetUnitCombatAction(s);
                    AppendActionLog(log, action);
                    if (action != null) checkedActions.Add(action.id);
                }

                SetLastUnitAction(unit, action);

                // When the chain lands on a missing action, the caller's action becomes null, so
                // its later stages are skipped.
                if (action == null)
                {
                    PerformNoActionForUnit(unit, noActionReason, previousAction);
                }
            }

            /// <summary>
            /// Reacts to an external trigger against the unit's last action. It may cancel or
            /// replace the scheduled power, and it may store a new action as an override.
            /// Cancelling takes precedence over replacing. Both need a recorded last action, but
            /// the next action is handled even without one.
            /// </summary>
            public void TriggerAction(CombatUnit unit, string[] nextAction, bool cancelPower, string[] replacePower)
            {
                UnitCombatActionData lastAction = GetLastUnitAction(unit);
                if (lastAction != null)
                {
                    if (cancelPower)
                    {
                        unit.UnschedulePowerExecution();
                    }
                    else if (replacePower.Length > 0)
                    {
                        List<string> powerIDs = new List<string>(replacePower);
                        // Iterates backwards so that RemoveAt does not shift entries still to be
                        // checked. Only IDs of powers the unit has survive, and one of them is
                        // picked at random.
                        for (int i = powerIDs.Count - 1; i >= 0; i--)
                        {
                            if (!unit.Powers.Has(powerIDs[i]))
                                powerIDs.RemoveAt(i);
                        }

                        if (powerIDs.Count > 0)
                        {
                            CombatUnitPower power = unit.Powers[powerIDs.RandomElement()];
                            unit.ReplacePowerExecution(power);
                        }
                    }
                }

                // An unknown or unselected id is ignored. A found action has its action-level
                // effect applied right away and is stored as the unit's override.
                if (SelectAction(nextAction, out string actionID))
                {
                    UnitCombatActionData action = Game.GetUnitCombatAction(actionID);
                    if (action != null)
                    {
                        SetEffectForAction(unit, action);
                        overrideUnitActions[unit] = action;
                    }
                }
            }

            /// <summary>
            /// Routes combat-wide damage and interrupt events and this team's health, energy and
            /// stagger events to the handlers below.
            /// </summary>
            private void ConnectToCombat(Combat combat)
            {
                combat.OnDamageApplied += OnDamageApplied;
                combat.OnUnitInterrupted += OnUnitInterrupted;
                team.OnUnitHealthChanged += OnTeamUnitHealthChanged;
                team.OnUnitEnergyChanged += OnTeamUnitEnergyChanged;
                team.OnUnitBrokeTimeDamageThreshold += OnTeamUnitBrokeTimeDamageThreshold;
            }

            /// <summary>
            /// Combat-wide event, so units from other teams are filtered out first.
            /// </summary>
            private void OnDamageApplied(CombatUnit unit, DamageDetails details)
            {
                if (team.Units.Has(unit))
                {
                    UnitCombatActionData lastAction = GetLastUnitAction(unit);
                    // Applies the effect only when this hit dealt time damage and the last action
                    // names an effect for that case. The effect is self-applied, with the unit as
                    // its source.
                    if (lastAction != null &&
                        string.IsNullOrEmpty(lastAction.ifTimeDamageReceivedEffect) == false &&
                        details.timeDamage > 0f)
                    {
                        Effect effect = Game.GetEffect(lastAction.ifTimeDamageReceivedEffect);
                        combat.OnEffectApplied(unit, effect, unit, null);
                    }
                }
            }

            /// <summary>
            /// Marks the unit interrupted and applies the last action's interrupt reactions. The
            /// mark is set before anything else, so health and energy reactions are suppressed even
            /// when no interrupt action is found.
            /// </summary>
            private void OnUnitInterrupted(CombatUnit unit)
            {
                if (team.Units.Has(unit))
                {
                    interruptedUnits[unit] = null;

                    UnitCombatActionData lastAction = GetLastUnitAction(unit);
                    if (lastAction != null)
                    {
                        // A found interrupt action replaces the null mark and gets its
                        // action-level effect. If the id is not found, only a warning is logged
                        // and the mark stays null.
                        if (SelectAction(lastAction.ifInterruptedAction, out string actionID))
                        {
                            UnitCombatActionData action = Game.GetUnitCombatAction(actionID);
                            if (action != null)
                            {
                                SetEffectForAction(unit, action);
                                interruptedUnits[unit] = action;
                            }
                            else
                            {
                                Debug.LogWarningFormat("{0}: {1}'s interrupted action, {2}, not found. Falling back to natural sequence.",
                                    unit.Unit.UnitData.id, lastAction.id, actionID);
                            }
                        }

                        // The action's interrupt effects and the unit's own interrupt effects are
                        // all self-applied, whether or not an interrupt action was found.
                        foreach (string effectID in lastAction.ifInterruptedEffect)
                        {
                            Effect effect = Game.GetEffect(effectID);
                            combat.OnEffectApplied(unit, effect, unit, null);
                        }

                        foreach (string effectID in unit.Unit.IfInterruptedEffects)
                        {
                            Effect effect = Game.GetEffect(effectID);
                            combat.OnEffectApplied(unit, effect, unit, null);
                        }
                    }
                }
            }

            /// <summary>
            /// Interrupted units get no low-health or on-death reaction here.
            /// </summary>
            private void OnTeamUnitHealthChanged(CombatUnit unit, float previousHealth, float currentHealth)
            {
                if (interruptedUnits.ContainsKey(unit))
                    return;

                UnitCombatActionData lastAction = GetLastUnitAction(unit);
                if (lastAction != null)
                {
                    // The low-health reaction fires at most once per scheduled action.
                    // lowHealthUnits blocks repeats until ScheduleUnits removes the entry. The
                    // test uses the last action's threshold against current health.
                    if (lowHealthUnits.ContainsKey(unit) == false &&
                        SelectAction(lastAction.ifLowHealthAction, out string actionID) &&
                        DoesUnitSatisfyLowHealthAction(unit, lastAction.ifLowHealthPercent))
                    {
                        // Cancelling the scheduled power takes precedence over replacing it.
                        // Replacement picks at random among listed IDs the unit actually has.
                        if (lastAction.ifLowHealthCancelPower)
                        {
                            unit.UnschedulePowerExecution();
                        }
                        else if (lastAction.ifLowHealthReplacePower.Length > 0)
                        {
                            List<string> powerIDs = new List<string>(lastAction.ifLowHealthReplacePower);
                            for (int i = powerIDs.Count - 1; i >= 0; i--)
                            {
                                if (!unit.Powers.Has(powerIDs[i]))
                                    powerIDs.RemoveAt(i);
                            }

                            if (powerIDs.Count > 0)
                            {
                                CombatUnitPower power = unit.Powers[powerIDs.RandomElement()];
                                unit.ReplacePowerExecution(power);
                            }
                        }

                        UnitCombatActionData action = Game.GetUnitCombatAction(actionID);
                        if (action != null)
                        {
                            SetEffectForAction(unit, action);
                        }
                        // The entry is stored even when the reaction action was not found, so the
                        // one-shot guard still holds.
                        lowHealthUnits[unit] = action;
                    }

                    // Candidates are the last action's on-death powers that the unit has.
                    List<string> onDeathPowerIDs = new List<string>(lastAction.onDeathPower);
                    for (int i = onDeathPowerIDs.Count - 1; i >= 0; i--)
                    {
                        if (unit.Powers.Has(onDeathPowerIDs[i]) == false)
                            onDeathPowerIDs.RemoveAt(i);
                    }

                    // Queues an on-death power only on the change from positive health to zero or
                    // below, so later changes while already at zero trigger nothing.
                    if (onDeathPowerIDs.Count > 0 && previousHealth > 0f && currentHealth <= 0f)
                    {
                        string powerID = onDeathPowerIDs.RandomElement();
                        CombatUnitPower power = unit.Powers[powerID];

                        unit.QueueOnDeathPower(power);
                    }
                }
            }

            /// <summary>
            /// Energy counterpart of the low-health reaction. It is one-shot through ifEnergyUnits
            /// and uses the last action's own comparison and percentage.
            /// </summary>
            private void OnTeamUnitEnergyChanged(CombatUnit unit, float previousEnergy, float currentEnergy)
            {
                if (interruptedUnits.ContainsKey(unit))
                    return;

                UnitCombatActionData lastAction = GetLastUnitAction(unit);
                if (lastAction != null && ifEnergyUnits.ContainsKey(unit) == false &&
                    SelectAction(lastAction.ifEnergyAction, out string actionID) && DoesUnitSatisfyIfEnergyAction(unit, lastAction))
                {
                    if (lastAction.ifEnergyCancelPower)
                    {
                        unit.UnschedulePowerExecution();
                    }
                    else if (lastAction.ifEnergyReplacePower.Length > 0)
                    {
                        List<string> powerIDs = new List<string>(lastAction.ifEnergyReplacePower);
                        for (int i = powerIDs.Count - 1; i >= 0; i--)
                        {
                            if (!unit.Powers.Has(powerIDs[i]))
                                powerIDs.RemoveAt(i);
                        }

                        if (powerIDs.Count > 0)
                        {
                            CombatUnitPower power = unit.Powers[powerIDs.RandomElement()];
                            unit.ReplacePowerExecution(power);
                        }
                    }

                    UnitCombatActionData action = Game.GetUnitCombatAction(actionID);
                    if (action != null)
                    {
                        SetEffectForAction(unit, action);
                    }
                    // Stored even when null, which keeps the reaction from firing again before the
                    // next scheduling pass.
                    ifEnergyUnits[unit] = action;
                }
            }

            /// <summary>
            /// Handles a unit passing its time-damage threshold. Unlike the other handlers, it does
            /// not check interruptedUnits.
            /// </summary>
            private void OnTeamUnitBrokeTimeDamageThreshold(CombatUnit unit)
            {
                UnitCombatActionData lastAction = GetLastUnitAction(unit);
                if (lastAction != null)
                {
                    // Cancelling here is independent of whether a stagger action exists.
                    if (lastAction.ifStaggeredCancelPower)
                    {
                        unit.UnschedulePowerExecution();
                    }
                    if (SelectAction(lastAction.ifStaggeredAction, out string actionID))
                    {
                        UnitCombatActionData action = Game.GetUnitCombatAction(actionID);
                        if (action != null)
                        {
                            // The stagger action is stored as an override without applying its
                            // action-level effect, unlike in TriggerAction.
                            overrideUnitActions[unit] = action;
                        }
                    }
                }
            }

            /// <summary>
            /// Returns null for a unit with no record, which every caller treats as nothing to
            /// react to.
            /// </summary>
            private UnitCombatActionData GetLastUnitAction(CombatUnit unit)
            {
                if (lastUnitActions.ContainsKey(unit) == false) return null;
                return lastUnitActions[unit];
            }

            /// <summary>
            /// A null action removes the entry rather than storing null, so having no record and
            /// having no action mean the same thing.
            /// </summary>
            private void SetLastUnitAction(CombatUnit unit, UnitCombatActionData action)
            {
                if (action != null) lastUnitActions[unit] = action;
                else if (lastUnitActions.ContainsKey(unit)) lastUnitActions.Remove(unit);
            }

            private bool DoesUnitSatisfyIfAloneAction(CombatUnit unit)
            {
                // The ally helpers below skip the unit itself in this same collection. That means
                // a count of one is the unit standing alone.
                return unit.Allies.Units.Count == 1;
            }

            private bool DoesUnitSatisfyLowHealthAction(CombatUnit unit, float percent)
            {
                // Compares the health percentage strictly. At 30/120 health (25%) with a threshold
                // of 25 the result is false, and with a threshold of 26 it is true.
                return (unit.Unit.CurrentHealth / unit.Unit.MaximumHealth * 100f) < percent;
            }

            private bool DoesUnitSatisfyLowArmorAction(CombatUnit unit, float percent)
            {
                // Same strict percentage test, measured against ArmorMax.
                return (unit.Unit.CurrentArmor / unit.Unit.ArmorMax * 100f) < percent;
            }

            private bool DoesUnitSatisfyLowShieldsAction(CombatUnit unit, float percent)
            {
                // Same strict percentage test, measured against ShieldCap.
                return (unit.Unit.CurrentShield / unit.Unit.ShieldCap * 100f) < percent;
            }

            private bool DoesAnyAllySatisfyLowHealthAction(CombatUnit unit, float percent)
            {
                // True if any ally other than the unit itself is below the threshold. With no
                // other allies it is false.
                CombatUnitCollection allyUnits = unit.Allies.Units;
                foreach (CombatUnit allyUnit in allyUnits)
                {
                    if (allyUnit == unit)
                        continue;

                    if (DoesUnitSatisfyLowHealthAction(allyUnit, percent))
                        return true;
                }

                return false;
            }

            private bool DoesAnyAllySatisfyLowArmorAction(CombatUnit unit, float percent)
            {
                CombatUnitCollection allyUnits = unit.Allies.Units;
                foreach (CombatUnit allyUnit in allyUnits)
                {
                    if (allyUnit == unit)
                        continue;

                    if (DoesUnitSatisfyLowArmorAction(allyUnit, percent))
                        return true;
                }

                return false;
            }

            private bool DoesAnyAllySatisfyLowShieldsAction(CombatUnit unit, float percent)
            {
                CombatUnitCollection allyUnits = unit.Allies.Units;
                foreach (CombatUnit allyUnit in allyUnits)
                {
                    if (allyUnit == unit)
                        continue;

                    if (DoesUnitSatisfyLowShieldsAction(allyUnit, percent))
                        return true;
                }

                return false;
            }

            private bool DoesUnitSatisfyIfEnergyAction(CombatUnit unit, UnitCombatActionData action)
            {
                // Converts energy to a percentage and compares it using the action's chosen
                // operator. At 50/100 energy the value is exactly 50, so EqualTo with 50 holds. A
                // condition value not listed here makes the test false.
                float percent = unit.Unit.CurrentEnergy / unit.Unit.MaximumEnergy * 100f;

                switch (action.IfEnergyCondition)
                {
                    case Data.UnitCombatActionData.EnergyCondition.LessThan:
                        return percent < action.ifEnergyPercent;

                    case Data.UnitCombatActionData.EnergyCondition.LessThanEqualTo:
                        return percent <= action.ifEnergyPercent;

                    case Data.UnitCombatActionData.EnergyCondition.EqualTo:
                        return percent == action.ifEnergyPercent;

                    case Data.UnitCombatActionData.EnergyCondition.GreaterThanEqualTo:
                        return percent >= action.ifEnergyPercent;

                    case Data.UnitCombatActionData.EnergyCondition.GreaterThan:
                        return percent > action.ifEnergyPercent;

                    default:
                        return false;
                }
            }

            private bool DoesUnitSatisfyIfEffectAction(CombatUnit unit, UnitCombatActionData action)
            {
                // True as soon as any active effect carries a tag listed in the action's
                // ifEffectTags. A unit with no effects never qualifies.
                foreach (CombatUnitEffect effect in unit.Effects)
                {
                    if (effect.Effect.Effect.EffectData.tagsHash.Overlaps(action.ifEffectTags))
                        return true;
                }

                return false;
            }

            private bool HasHeroToCapture(CombatUnit unit)
            {
                // Both the opposition having a dead unit and the game allowing a capture are
                // required.
                return unit.Opposition.HasDeadUnits() && Game.CanCaptureHero();
            }

            /// <summary>
            /// The predicate is evaluated once. When it holds, the action's effects are applied
            /// first, then the unit's own list, all self-applied with the unit as source.
            /// </summary>
            private void ApplyConditionalEffects(CombatUnit unit, Func<CombatUnit, bool> predicate, string[] effects, List<string> unitEffects)
            {
                if (predicate.Invoke(unit))
                {
                    foreach (string effectID in effects)
                    {
                        Effect effect = Game.GetEffect(effectID);
                        combat.OnEffectApplied(unit, effect, unit, null);
                    }
                    foreach (string effectID in unitEffects)
                    {
                        Effect effect = Game.GetEffect(effectID);
                        combat.OnEffectApplied(unit, effect, unit, null);
                    }
                }
            }

            /// <summary>
            /// Keeps at most one action-level effect per unit in effectsForUnitActions. If the new
            /// action names the same effect, nothing changes and the effect is not re-applied. If
            /// it names another effect, or none, the old effect is cancelled and removed before any
            /// new one is applied and stored.
            /// </summary>
            private void SetEffectForAction(CombatUnit unit, UnitCombatActionData action)
            {
                Effect effect = !string.IsNullOrEmpty(action.effectForAction) ? Game.GetEffect(action.effectForAction) : null;
                Effect previousEffect = effectsForUnitActions.ContainsKey(unit) ? effectsForUnitActions[unit] : null;

                if (previousEffect != null)
                {
                    if (previousEffect == effect) return;

                    combat.OnEffectCancelled(unit, previousEffect, 0);

                    effectsForUnitActions.Remove(unit);
                }

                if (effect != null)
                {
                    combat.OnEffectApplied(unit, effect, unit, null);
                    effectsForUnitActions[unit] = effect;
                }
            }
            #endregion
        }
    }
}
