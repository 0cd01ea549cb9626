/*
 * Picks what an AI-controlled combat unit does next and which target group it aims at.
 * GetNextActionForUnit walks a fixed fallback chain and calls SelectAction to resolve an action's
 * weighted or plain nextAction list. GetTargetForAction ranks the power's valid target groups with
 * FilterTargets or SortByLowest. PerformNoActionForUnit and NotifyInfiniteLoop only make a unit
 * wait or log why a choice failed. SelectAction clears the selectableActions, candidateActions and
 * candidateProbabilities lists at the start of each call, so their contents carry no meaning
 * between calls.
 */
using Peltetix.SRRW.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Peltetix.SRRW.Engine {
    public partial class Combat : GameElement {
        public partial class CombatAI : GameElement {
            /// <summary>
            /// Resolves the action in strict priority. First comes a non-null entry in
            /// overrideUnitActions. If the unit has a previous action, a stored interrupted action
            /// comes next, then a pick from that action's nextAction list. After that come the
            /// squad default and finally a random entry of the unit's own defaults. A lookup that
            /// names an unknown action logs a warning and drops to the next tier.
            /// </summary>
            private Data.UnitCombatActionData GetNextActionForUnit(CombatUnit unit) {
                // The override is read but not removed here, so it keeps winning on every call
                // while the entry stays.
                if(overrideUnitActions.ContainsKey(unit) && overrideUnitActions[unit] != null) {
                    return overrideUnitActions[unit];
                }

                var lastAction = GetLastUnitAction(unit);

                string nextActionID;
                if(lastAction != null) {
                    if(interruptedUnits.ContainsKey(unit)) {
                        var interruptedAction = interruptedUnits[unit];
                        // The interrupted entry is consumed even when it holds null, so an
                        // interruption resumes at most once and a null entry just falls through to
                        // nextAction.
                        interruptedUnits.Remove(unit);

                        if(interruptedAction != null) {
                            return interruptedAction;
                        }
                    }

                    // When SelectAction returns false, either because nothing is usable or because
                    // the weighted roll matched nothing, control goes straight to the squad
                    // default without a warning.
                    if(SelectAction(lastAction.nextAction, out nextActionID)) {
                        var action = Game.GetUnitCombatAction(nextActionID);
                        if(action != null) {
                            return action;
                        }
                        else {
                            Debug.LogWarningFormat("{0}: {1}'s next action, {2}, not found. Falling back to default sequence.",
                                unit.Unit.UnitData.id, lastAction.id, nextActionID);
                        }
                    }
                }

                nextActionID = unit.Unit.SquadDefaultCombatAction;
                if(!string.IsNullOrEmpty(nextActionID)) {
                    var action = Game.GetUnitCombatAction(nextActionID);
                    if(action != null) {
                        return action;
                    }
                    else {
                        Debug.LogWarningFormat("{0}: Squad action, {1}, not found. Falling back to unit default.",
                            unit.Unit.UnitData.id, nextActionID);
                    }
                }

                // Last tier: whatever GetUnitCombatAction gives for the randomly picked default is
                // returned as is.
                return Game.GetUnitCombatAction(unit.Unit.DefaultCombatActions.RandomElement());
            }

            /// <summary>
            /// Reads an action list in one of two shapes. Plain action IDs are picked uniformly.
            /// Alternating weight/ID pairs such as {"30","A","50","B"} are picked by weight.
            /// Returns false with action null when nothing is selectable.
            /// </summary>
            private bool SelectAction(string[] actions, out string action) {
                selectableActions.Clear();
                selectableActions.AddRange(actions);
                // Drops entries that are neither integers nor known action IDs; numeric entries
                // are kept because they are weights.
                selectableActions.RemoveAll((id) => { int weight; return !int.TryParse(id, out weight) && !Game.HasUnitCombatAction(id); });

                if(selectableActions.Count == 0) {
                    action = null;
                    return false;
                }

                candidateActions.Clear();
                candidateProbabilities.Clear();
                int totalProbability = 0;

                if(selectableActions.Count == 1) {
                    action = selectableActions.RandomElement();
                    return true;
                }

                int probability;
                // Walks the list in pairs: index i-1 must parse as the weight and index i is the
                // action ID; with an odd count the final entry is never paired.
                for(int i = 1, c = selectableActions.Count; i < c; i += 2) {
                    if(int.TryParse(selectableActions[i - 1], out probability)) {
                        candidateActions.Add(selectableActions[i]);
                        candidateProbabilities.Add(probability);
                        totalProbability += probability;
                    }
                    else {
                        // The first pair whose weight slot is not a number marks the list as plain
                        // IDs, so one entry of the whole list is chosen at random instead; e.g.
                        // {"A","B","C"} fails at index 0 and any of the three can be picked.
                        action = selectableActions.RandomElement();
                        return true;
                    }
                }

                // Trace for {"30","A","50","B"}: the weights sum to 80, which is passed through
                // ClampMin(100) to set the roll's upper bound; the loop below then maps a roll of
                // 0–29 to A and 30–79 to B.
                var chance = Random.Range(0, totalProbability.ClampMin(100));
                // Cumulative walk: each weight that the remaining roll does not fall below is
                // subtracted before the next candidate is tested.
                for(int i = 0, c = candidateActions.Count; i < c; ++i) {
                    if(chance < candidateProbabilities[i]) {
                        action = candidateActions[i];
                        return true;
                    }

                    chance -= candidateProbabilities[i];
                }

                // Reached when the roll is at or above the summed weights, which
                // GetNextActionForUnit treats like an empty list.
                action = null;
                return false;
            }

            /// <summary>
            /// Chooses one target group for the power according to the action's
            /// targetPriorityValue. Priorities that find no match, and any priority not handled
            /// below, end in a uniformly random valid group.
            /// </summary>
            private CombatUnitPower.TargetGroup GetTargetForAction(Data.UnitCombatActionData action, CombatUnitPower power) {
                // The sorting cases below index this list directly and expect it to hold at least
                // one group.
                var validTargets = power.GetValidTargets();

                switch(action.targetPriorityValue) {
                    case Data.UnitCombatActionData.TargetPriority.Effect:
                        // Effect IDs are tried in listed order and unknown IDs are skipped; the
                        // first ID that any group matches wins, with a random pick among the
                        // matching groups.
                        foreach(var effectID in action.targetPriorityData) {
                            if(Game.HasEffect(effectID)) {
                                var effect = Game.GetEffect(effectID);
                                var results = FilterTargets(validTargets, (u) => { return u.Unit.HasEffect(effect); });

                                if(results.Count > 0) {
                                    return results.RandomElement();
                                }
                            }
                        }

                        break;

                    case Data.UnitCombatActionData.TargetPriority.Tags:
                        // Tags work like effects: listed order is priority, and a group qualifies
                        // if any one of its units carries the tag.
                        foreach(var tag in action.targetPriorityData) {
                            var results = FilterTargets(validTargets, (u) => { return u.Unit.Tags.Contains(tag); });

                            if(results.Count > 0) {
                                return results.RandomElement();
                            }
                        }

                        break;

                    case Data.UnitCombatActionData.TargetPriority.LowestShield:
                        // The lowest ratio of current to cap sorts first. A unit with no shield
                        // cap scores 1, as if full, so it is the last pick. Equal ratios prefer
                        // the larger deficit, e.g. 50/100 (−50) is picked over 25/50 (−25).
                        SortByLowest(validTargets, (u) => { return u.Unit.ShieldCap > 0f ? u.Unit.CurrentShield / u.Unit.ShieldCap : 1f; },
                                                   (u) => { return u.Unit.CurrentShield - u.Unit.ShieldCap; });
                        return validTargets[0];

                    case Data.UnitCombatActionData.TargetPriority.HighestShield:
                        // For highest-ratio picks the list is still sorted ascending and the last
                        // group is taken. A missing cap scores 0 here, so such units again rank
                        // least preferred. Equal ratios favour the larger current amount, e.g.
                        // 200/200 over 100/100.
                        SortByLowest(validTargets, (u) => { return u.Unit.ShieldCap > 0f ? u.Unit.CurrentShield / u.Unit.ShieldCap : 0f; },
                                                   (u) => { return u.Unit.CurrentShield; });
                        return validTargets[validTargets.Count - 1];

                    case Data.UnitCombatActionData.TargetPriority.LowestArmor:
                        SortByLowest(validTargets, (u) => { return u.Unit.ArmorMax > 0f ? u.Unit.CurrentArmor / u.Unit.ArmorMax : 1f; },
                                                   (u) => { return u.Unit.CurrentArmor - u.Unit.ArmorMax; });
                        return validTargets[0];

                    case Data.UnitCombatActionData.TargetPriority.HighestArmor:
                        SortByLowest(validTargets, (u) => { return u.Unit.ArmorMax > 0f ? u.Unit.CurrentArmor / u.Unit.ArmorMax : 0f; },
                                                   (u) => { return u.Unit.CurrentArmor; });
                        return validTargets[validTargets.Count - 1];

                    case Data.UnitCombatActionData.TargetPriority.LowestHealth:
                        SortByLowest(validTargets, (u) => { return u.Unit.MaximumHealth > 0f ? u.Unit.CurrentHealth / u.Unit.MaximumHealth : 1f; },
                                                   (u) => { return u.Unit.CurrentHealth - u.Unit.MaximumHealth; });
                        return validTargets[0];

                    case Data.UnitCombatActionData.TargetPriority.HighestHealth:
                        SortByLowest(validTargets, (u) => { return u.Unit.MaximumHealth > 0f ? u.Unit.CurrentHealth / u.Unit.MaximumHealth : 0f; },
                                                   (u) => { return u.Unit.CurrentHealth; });
                        return validTargets[validTargets.Count - 1];
                }

                return validTargets.RandomElement();
            }

            /// <summary>
            /// Keeps each group that has at least one unit satisfying the predicate, in the
            /// original order and at most once each; the input list is left unchanged.
            /// </summary>
            private List<CombatUnitPower.TargetGroup> FilterTargets(List<CombatUnitPower.TargetGroup> validTargets, Func<CombatUnit, bool> predicate) {
                var results = new List<CombatUnitPower.TargetGroup>();

                for(int i = 0, c = validTargets.Count; i < c; ++i) {
                    var targets = validTargets[i].GetTargets(combat);

                    for(int j = 0, d = targets.Count; j < d; ++j) {
                        if(predicate(targets[j])) {
                            results.Add(validTargets[i]);
                            break;
                        }
                    }
                }

                return results;
            }

            /// <summary>
            /// Sorts the groups in place, ascending, by their best unit. Each group is scored by
            /// the unit with the smallest value, and equal scores are ordered by tieGetter on those
            /// same units. Each group is expected to yield at least one target, since element 0 is
            /// read.
            /// </summary>
            private void SortByLowest(List<CombatUnitPower.TargetGroup> validTargets, Func<CombatUnit, float> valueGetter, Func<CombatUnit, float> tieGetter) {
                validTargets.Sort((x, y) => {
                    var xTargets = x.GetTargets(combat);
                    // The group's target list is sorted on every comparison so that element 0
                    // holds that group's minimum.
                    xTargets.Sort((a, b) => {
                        return valueGetter(a).CompareTo(valueGetter(b));
                    });

                    var yTargets = y.GetTargets(combat);
                    yTargets.Sort((a, b) => {
                        return valueGetter(a).CompareTo(valueGetter(b));
                    });

                    var xv = valueGetter(xTargets[0]);
                    var yv = valueGetter(yTargets[0]);

                    // Exact float equality decides a tie, e.g. two groups whose weakest units both
                    // sit at 0.5 of cap.
                    if(xv == yv) {
                        var xt = tieGetter(xTargets[0]);
                        var yt = tieGetter(yTargets[0]);

                        return xt.CompareTo(yt);
                    }
                    else {
                        return xv.CompareTo(yv);
                    }
                });
            }

            /// <summary>
            /// Makes the unit wait regardless of reason, then logs a warning that explains why no
            /// action was taken. Every reason except InvalidDefaultAction reads lastAction, so it
            /// must be non-null for those reasons.
            /// </summary>
            private void PerformNoActionForUnit(CombatUnit unit, NoActionReason reason, Data.UnitCombatActionData lastAction) {
                unit.Wait();

                switch(reason) {
                    case NoActionReason.InvalidDefaultAction:
                        Debug.LogWarningFormat("{0}: No default action found.",
                            unit.Unit.UnitData.id);
                        break;

                    case NoActionReason.InvalidIfAloneAction:
                        Debug.LogWarningFormat("{0}: {1}'s if alone action, {2}, not found.",
                            unit.Unit.UnitData.id, lastAction.id, lastAction.ifAloneAction.ToPrettyString((s) => { return s; }));
                        break;

                    case NoActionReason.InvalidLowHealthAction:
                        Debug.LogWarningFormat("{0}: {1}'s low health action, {2}, not found.",
                            unit.Unit.UnitData.id, lastAction.id, lastAction.ifLowHealthAction.ToPrettyString((s) => { return s; }));
                        break;

                    case NoActionReason.InvalidLowArmorAction:
                        Debug.LogWarningFormat("{0}: {1}'s low armor action, {2}, not found.",
                            unit.Unit.UnitData.id, lastAction.id, lastAction.ifLowArmorAction.ToPrettyString((s) => { return s; }));
                        break;

                    case NoActionReason.InvalidLowShieldsAction:
                        Debug.LogWarningFormat("{0}: {1}'s low shields action, {2}, not found.",
                            unit.Unit.UnitData.id, lastAction.id, lastAction.ifLowShieldsAction.ToPrettyString((s) => { return s; }));
                        break;

                    case NoActionReason.InvalidAllyLowHealthAction:
                        Debug.LogWarningFormat("{0}: {1}'s ally low health action, {2}, not found.",
                            unit.Unit.UnitData.id, lastAction.id, lastAction.ifAllyLowHealthAction.ToPrettyString((s) => { return s; }));
                        break;

                    case NoActionReason.InvalidAllyLowArmorAction:
                        Debug.LogWarningFormat("{0}: {1}'s ally low armor action, {2}, not found.",
                            unit.Unit.UnitData.id, lastAction.id, lastAction.ifAllyLowArmorAction.ToPrettyString((s) => { return s; }));
                        break;

                    case NoActionReason.InvalidAllyLowShieldsAction:
                        Debug.LogWarningFormat("{0}: {1}'s ally low shields action, {2}, not found.",
                            unit.Unit.UnitData.id, lastAction.id, lastAction.ifAllyLowShieldsAction.ToPrettyString((s) => { return s; }));
                        break;

                    case NoActionReason.InvalidIfEnergyAction:
                        Debug.LogWarningFormat("{0}: {1}'s if energy action, {2}, not found.",
                            unit.Unit.UnitData.id, lastAction.id, lastAction.ifEnergyAction.ToPrettyString((s) => { return s; }));
                        break;

                    case NoActionReason.InvalidIfEffectAction:
                        Debug.LogWarningFormat("{0}: {1}'s if effect action, {2}, not found.",
                            unit.Unit.UnitData.id, lastAction.id, lastAction.ifEffectAction.ToPrettyString((s) => { return s; }));
                        break;

                    case NoActionReason.InvalidCaptureHeroAction:
                        Debug.LogWarningFormat("{0}: {1}'s capture hero action, {2}, not found.",
                            unit.Unit.UnitData.id, lastAction.id, lastAction.ifCaptureHeroAction.ToString());
                        break;

                    case NoActionReason.InvalidUnusableAction:
                        Debug.LogWarningFormat("{0}: {1}'s unusable action, {2}, not found.",
                            unit.Unit.UnitData.id, lastAction.id, lastAction.ifUnusableAction.ToPrettyString((s) => { return s; }));
                        break;

                    case NoActionReason.InvalidNextAction:
                        Debug.LogWarningFormat("{0}: {1}'s next action, {2}, not found.",
                            unit.Unit.UnitData.id, lastAction.id, lastAction.nextAction.ToPrettyString((s) => { return s; }));
                        break;

                    case NoActionReason.NoUsableOrUnusableAction:
                        Debug.LogWarningFormat("{0}: {1} had no usable powers and there's no ifUnusableAction set.",
                            unit.Unit.UnitData.id, lastAction.id);
                        break;
                }
            }

            /// <summary>
            /// Names the rule whose checks NotifyInfiniteLoop reports; it appears in the warning by
            /// its enum name.
            /// </summary>
            private enum InfiniteLoopCause {
                IfAlone,
                IfLow,
                IfEnergy,
                IfEffect,
                IfCaptureHero,
                IfUnusable
            }

            /// <summary>
            /// Only logs the unit ID, the cause name and the IDs in checks formatted with
            /// ToPrettyString; it does not stop any loop itself.
            /// </summary>
            private void NotifyInfiniteLoop(CombatUnit unit, InfiniteLoopCause cause, HashSet<string> checks) {
                Debug.LogWarningFormat("{0}: Infinite {1} loop detected = {2}",
                    unit.Unit.UnitData.id, cause.ToString(), checks.ToPrettyString((s) => { return s; }));
            }

            /// <summary>
            /// Each value has its own warning in PerformNoActionForUnit; a new value without a case
            /// there still makes the unit wait but logs nothing.
            /// </summary>
            private enum NoActionReason {
                InvalidDefaultAction,
                InvalidIfAloneAction,
                InvalidLowHealthAction,
                InvalidLowArmorAction,
                InvalidLowShieldsAction,
                InvalidAllyLowHealthAction,
                InvalidAllyLowArmorAction,
                InvalidAllyLowShieldsAction,
                InvalidIfEnergyAction,
                InvalidIfEffectAction,
                InvalidCaptureHeroAction,
                InvalidUnusableAction,
                InvalidNextAction,
                NoUsableOrUnusableAction
            }
        }
    }
}
