/*
 * Forecasts what one power would do in combat by replaying, in order, every power execution in
 * progress, the main power and the reactions each hit provokes, all applied to per-unit estimated
 * states rather than the live units. GetPowerScenario drives the run: it splits the in-progress
 * executions into those before and after the main power and sends each group through
 * EstimatePowerExecutions. That method and the main power both go through
 * EstimatePowerAgainstTargets, which calls EstimatePowerAgainstTarget and GetPowerReactions. All
 * steps share one dictionary of estimated states, so each step sees the effects of every earlier
 * step and call order decides the outcome. The final states become deltas against live unit
 * values, and units and executions that never touched the main power or its targets are filtered
 * out.
 */
using System;
using System.Collections.Generic;
using Peltetix.SRRW.Engine.Adversary;

namespace Peltetix.SRRW.Engine
{
    public partial class Combat : GameElement
    {
        /// <summary>
        /// A null mainPowerExecution means a hypothetical use of mainPower at executionTime. A
        /// non-null one means the power is already executing, and its results come from the pass
        /// over in-progress executions rather than from a separate estimate. The returned scenario
        /// holds per-unit deltas, reactions, contributing executions and critical-hit flags.
        /// </summary>
        private PowerScenario GetPowerScenario(CombatUnitPower mainPower, List<CombatUnit> mainTargets, CombatPowerExecution mainPowerExecution, CombatTime executionTime)
        {
            // The result and contributing collections start empty and are filled by the callbacks
            // passed to EstimatePowerAgainstTargets.
            PowerScenario scenario = new PowerScenario()
            {
                power = mainPower,
                targets = mainTargets,
                powerExecution = mainPowerExecution,
                results = new Dictionary<CombatUnit, UnitResults>(),
                contributingPowerExecutions = new List<CombatPowerExecution>(),
                contributingPowerExecutionTargets = new Dictionary<CombatPowerExecution, HashSet<CombatUnit>>(),
                contributingPowerCriticalHits = new Dictionary<CombatPowerExecution, bool>(),
            };

            // This is the shared simulation. Each unit gets at most one entry, created lazily the
            // first time a step needs it, so later steps build on earlier changes.
            Dictionary<CombatUnit, CombatUnit.EstimatedState> estimatedUnitStates = new Dictionary<CombatUnit, CombatUnit.EstimatedState>();
            // For an executing power, the plain state of its unit is enough. A hypothetical use
            // instead seeds the state with the power and the requested execution time.
            if (mainPowerExecution != null)
            {
                estimatedUnitStates[mainPower.Unit] = new CombatUnit.EstimatedState(mainPower.Unit);
            }
            else
            {
                estimatedUnitStates[mainPower.Unit] = new CombatUnit.EstimatedState(mainPower.Unit, mainPower, executionTime);
            }

            List<CombatPowerExecution> orderedPowerExecutions = new List<CombatPowerExecution>();
            List<CombatPowerExecution> orderedPowerExecutionsLater = new List<CombatPowerExecution>();

            // Collects the current execution of every executing unit except the main one. The main
            // execution is added separately so that sorting puts it in its place in the sequence.
            foreach (CombatUnit unit in units)
            {
                if (unit.State == CombatUnit.UnitState.Executing && unit.CurrentPowerExecution != mainPowerExecution)
                {
                    orderedPowerExecutions.Add(unit.CurrentPowerExecution);
                }
            }

            if (mainPowerExecution != null)
            {
                orderedPowerExecutions.Add(mainPowerExecution);
            }

            // The comparer sets the order in which executions are simulated.
            // IsPowerExecutionInOrder uses the same comparer.
            orderedPowerExecutions.Sort(powerExecutionComparer);

            // States must exist for every executing unit before estimation starts, because
            // EstimatePowerExecutions reads them with the indexer.
            foreach (CombatPowerExecution powerExecution in orderedPowerExecutions)
            {
                if (!estimatedUnitStates.ContainsKey(powerExecution.power.Unit))
                {
                    estimatedUnitStates[powerExecution.power.Unit] = new CombatUnit.EstimatedState(powerExecution.power.Unit);
                }
            }

            // If this power is not itself executing, we need to check if it occurs in the middle of the other executions.
            if (mainPowerExecution == null)
            {
                // Stops at the first execution scheduled after executionTime, or at the same time
                // when an enemy execution meets a player main power. That execution and every one
                // after it in sorted order move to the later list. Example: executions at 3, 5 and
                // 8, executionTime 5, a player main power and an enemy execution at 5 give the
                // earlier list [3] and the later list [5, 8].
                for (int i = 0, count = orderedPowerExecutions.Count; i < count; ++i)
                {
                    CombatTime time = schedule.FindPowerExecutionTime(orderedPowerExecutions[i]);
                    // Player actions are initiated before enemy actions, so those actions need to take place first
                    // in the case of a tie between a player and an enemy power.
                    bool powerInterruptedByEnemy = mainPower.Unit.IsPlayerUnit && orderedPowerExecutions[i].power.Unit.IsEnemyUnit;
                    if (time > executionTime || (time == executionTime && powerInterruptedByEnemy))
                    {
                        List<CombatPowerExecution> range = orderedPowerExecutions.GetRange(i, count - i);
                        orderedPowerExecutionsLater.AddRange(range);
                        orderedPowerExecutions.RemoveRange(i, count - i);
                        break;
                    }
                }
            }

            // Determines the power's execution time against the provided targets.
            CombatUnit.EstimatedState mainPowerUnitState = estimatedUnitStates[mainPower.Unit];
            // Runs before the other executions are estimated, so that they act on a unit that is
            // already using the main power.
            mainPowerUnitState.EstimatePowerUse(mainPower); // Only partial, need effects from power against its targets
            // Filled by callbacks with the units actually hit, after guard redirection. The
            // relevance filters below read it.
            HashSet<CombatUnit> mainPowerTargets = new HashSet<CombatUnit>();

            // Estimate other power executions first since they may interrupt the main power.
            EstimatePowerExecutions(estimatedUnitStates, orderedPowerExecutions, scenario, mainPowerExecution, mainPowerTargets);

            // If the main power execution was already estimated, just use the results from the prior estimation.
            if (mainPowerExecution != null)
            {
                // The main execution was estimated in the first pass. Its critical-hit entry
                // exists even if that execution was skipped, because EstimatePowerExecutions
                // registers each execution before any skip check.
                scenario.criticalHit = scenario.contributingPowerCriticalHits[mainPowerExecution];
            }
            else
            {
                mainPowerUnitState.EstimateSourceEffects(mainPower); // Remaining source effects, factoring source effects from other actions

                // If the power execution started after the round completed, it will get executed in the next round,
                // which will be estimated again once it has completed.
                if (mainPowerUnitState.powerExecutionTime <= Time + (ROUND_DURATION - Time.Seconds))
                {
                    // A NumAttacks of 0 or less still gives one pass. With 3 attacks, stagger is
                    // allowed only on pass 0 and the follow-up power can trigger only on pass 2.
                    int numPowerAttacks = MathExtensions.ClampMin(mainPower.Power.NumAttacks, 1);

                    for (int i = 0; i < numPowerAttacks; i++)
                    {
                        EstimatePowerAgainstTargets(estimatedUnitStates, mainPower, scenario.results, mainTargets,
                            i == 0, i == numPowerAttacks - 1,
                            target => { mainPowerTargets.Add(target); },
                            criticalHit => { if (criticalHit) { scenario.criticalHit = true; } });
                    }

                    // Estimate the remaining power executions, which get executed after the main power.
                    EstimatePowerExecutions(estimatedUnitStates, orderedPowerExecutionsLater, scenario, null, null);
                }
            }

            // Guarantees a result entry for the main unit. The code below reads it with the
            // indexer to derive originalExecutionTime.
            if (!scenario.results.ContainsKey(mainPower.Unit))
            {
                scenario.results[mainPower.Unit] = new UnitResults { unit = mainPower.Unit, estimatedResults = default(CombatUnitPower.EstimatedResults), powerReactions = new List<PowerReaction>() };
            }
            // Each delta is the estimated value minus the live value. For example, an estimated
            // health of 80 against a current health of 100 gives a healthDelta of -20.
            foreach (KeyValuePair<CombatUnit, UnitResults> result in scenario.results)
            {
                CombatUnit unit = result.Value.unit;
                result.Value.estimatedResults.healthDelta = estimatedUnitStates[unit].health - unit.Unit.CurrentHealth;
                result.Value.estimatedResults.armorDelta = estimatedUnitStates[unit].armor - unit.Unit.CurrentArmor;
                result.Value.estimatedResults.shieldDelta = estimatedUnitStates[unit].shield - unit.Unit.CurrentShield;
                result.Value.estimatedResults.shieldCapDelta = estimatedUnitStates[unit].shieldCap - unit.Unit.ShieldCap;
                result.Value.estimatedResults.energyDelta = estimatedUnitStates[unit].energy - unit.Unit.CurrentEnergy;
                result.Value.estimatedResults.staggerDelta = estimatedUnitStates[unit].currentStagger - unit.CurrentStagger;

                result.Value.estimatedResults.lateKill = estimatedUnitStates[unit].LateKill;
                result.Value.exploitedVulnerabilities = new List<Vulnerability>(estimatedUnitStates[unit].exploitedVulnerabilities);

                // The interrupt-threshold and time deltas are set only for units that are
                // currently executing. Other units keep the defaults from
                // default(EstimatedResults).
                if (unit.State == CombatUnit.UnitState.Executing)
                {
                    result.Value.estimatedResults.interruptThresholdDelta = estimatedUnitStates[unit].interruptThreshold -
                                                                            unit.RemainingInterruptThreshold;
                    result.Value.estimatedResults.timeDelta = estimatedUnitStates[unit].powerExecutionTime.TotalSeconds() -
                                                              schedule.FindPowerExecutionTime(unit).TotalSeconds();
                }
            }

            scenario.powerExecutionTime = mainPowerUnitState.powerExecutionTime;
            // Subtracts the time delta, truncated to int, from the estimated time. For a main unit
            // that is not executing, the delta stays at its default, so the original time equals
            // the estimated time.
            scenario.originalExecutionTime = mainPowerUnitState.powerExecutionTime - new CombatTime(0, (int) scenario.results[mainPower.Unit].estimatedResults.timeDelta);

            // Removals are collected first because removing from a dictionary while enumerating it
            // throws.
            List<CombatUnit> irrelevantUnits = new List<CombatUnit>();

            foreach (KeyValuePair<CombatUnit, UnitResults> result in scenario.results)
            {
                CombatUnit unit = result.Value.unit;
                if (!IsUnitRelevant(unit, mainPower, mainPowerTargets, scenario))
                {
                    // Necessary for power executions triggered prior to main power
                    // (such as power executions between main action and time advancing to main action).
                    CombatPowerExecution unitPowerExecution;
                    // A unit that fails the unit check is still kept when its first contributing
                    // execution targeted the main unit or any main target.
                    if ((unitPowerExecution = scenario.contributingPowerExecutions.Find(p => p.power.Unit == unit)) != null)
                    {
                        if (IsPowerExecutionRelevant(unitPowerExecution, mainPower, mainPowerTargets, scenario))
                        {
                            continue;
                        }
                    }

                    irrelevantUnits.Add(unit);
                }
            }

            foreach (CombatUnit unit in irrelevantUnits)
            {
                scenario.results.Remove(unit);
            }

            // Iterates backwards so that RemoveAt does not shift entries not yet visited. Each
            // removal also clears both dictionaries keyed by the execution, keeping the three
            // collections in step.
            for (int i = scenario.contributingPowerExecutions.Count - 1; i >= 0; --i)
            {
                CombatPowerExecution contributingPowerExecution = scenario.contributingPowerExecutions[i];
                if (!IsUnitRelevant(contributingPowerExecution.power.Unit, mainPower, mainPowerTargets, scenario)
                    && !IsPowerExecutionRelevant(contributingPowerExecution, mainPower, mainPowerTargets, scenario))
                {
                    scenario.contributingPowerExecutionTargets.Remove(scenario.contributingPowerExecutions[i]);
                    scenario.contributingPowerCriticalHits.Remove(scenario.contributingPowerExecutions[i]);
                    scenario.contributingPowerExecutions.RemoveAt(i);
                }
            }

            return scenario;
        }

        /// <summary>
        /// Checks in order whether the unit is the main unit, a unit the main power actually hit,
        /// or a unit with a recorded reaction involving the main unit or a main target. A unit
        /// without a result entry can pass only the first two checks.
        /// </summary>
        private bool IsUnitRelevant(CombatUnit unit, CombatUnitPower mainPower, HashSet<CombatUnit> mainPowerTargets, PowerScenario scenario)
        {
            if (unit == mainPower.Unit)
            {
                return true;
            }

            // It is important to note that power executions may also reference the same targets before and after the main execution,
            // but this relevance filter does not specify which power execution necessarily belongs to the unit result (e.g. if
            // porter A executes and targets guardian, guardian affects porter with a stagger, porter B interrupts execution of porter A,
            // the unit result appears irrelevant and will be filtered, since the guardian's subsequent results at porter B were already filtered).
            // Such a case is very rare and it was decided that the complexity of dealing with that relationship outweighs the benefit.
            if (mainPowerTargets.Contains(unit))
            {
                return true;
            }
            if (scenario.results.ContainsKey(unit) &&
                scenario.results[unit].powerReactions.Exists(r => r.source == mainPower.Unit || r.target == mainPower.Unit || r.estimatedResultsTarget == mainPower.Unit))
            {
                return true;
            }
            if (scenario.results.ContainsKey(unit) &&
                scenario.results[unit].powerReactions.Exists(r => mainPowerTargets.Contains(r.source) || mainPowerTargets.Contains(r.target) || mainPowerTargets.Contains(r.estimatedResultsTarget)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads contributingPowerExecutionTargets with the indexer, so powerExecution must have
        /// been registered by EstimatePowerExecutions, or the lookup throws.
        /// </summary>
        private bool IsPowerExecutionRelevant(CombatPowerExecution powerExecution, CombatUnitPower mainPower, HashSet<CombatUnit> mainPowerTargets, PowerScenario scenario)
        {
            if (scenario.contributingPowerExecutionTargets[powerExecution].Contains(mainPower.Unit))
            {
                return true;
            }
            if (mainPowerTargets.Overlaps(scenario.contributingPowerExecutionTargets[powerExecution]))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Estimates the executions in list order and changes the shared states as it goes. Each
        /// execution is registered in all three scenario collections before any skip check, so a
        /// skipped execution still appears with an empty target set and a false critical-hit flag.
        /// </summary>
        private void EstimatePowerExecutions(
            Dictionary<CombatUnit, CombatUnit.EstimatedState> estimatedUnitStates,
            List<CombatPowerExecution> powerExecutions, PowerScenario scenario, CombatPowerExecution mainPowerExecution,
            HashSet<CombatUnit> mainPowerTargets)
        {
            for (int i = 0, count = powerExecutions.Count; i < count; ++i)
            {
                CombatPowerExecution powerExecution = powerExecutions[i];

                // The guard keeps an execution from being registered twice if it is passed in
                // again.
                if (!scenario.contributingPowerExecutionTargets.ContainsKey(powerExecution))
                {
                    scenario.contributingPowerExecutions.Add(powerExecution);
                    scenario.contributingPowerExecutionTargets[powerExecution] = new HashSet<CombatUnit>();
                    scenario.contributingPowerCriticalHits[powerExecution] = false;
                }

                // Estimate power execution results.
                CombatUnit.EstimatedState estimatedPowerUnitState = estimatedUnitStates[powerExecution.power.Unit];

                // Power execution has already interrupted (e.g. overwatch counter-kill).
                if (estimatedPowerUnitState.health <= 0)
                {
                    // Ignore this power execution (shouldn't be any results from this power).
                    continue;
                }

                // Remove any in progress power executions that occur after the scenario executions
                // (happens in the case when the scenario includes interrupting the power execution,
                // which would occur before the scheduled time).
                // If the power execution occurs after the round completes, do not estimate the results,
                // since it will potentially get executed in the next round, interrupting any potential scenario powers.
                // Powers that are scheduled in the next round will be estimated after the scenario powers for this round are resolved.
                if (estimatedPowerUnitState.powerExecutionTime > Time
                                              + (ROUND_DURATION - Time.Seconds))
                {
                    // Ignore this power execution.
                    continue;
                }

                // Runs each time the execution is estimated, before its source effects and any
                // random target are drawn from it.
                powerExecution.ResetPowerRandomizer();
                // Source effects of an in-progress execution are applied once, before all its
                // attacks. The main power gets the same step only after the earlier executions
                // have run.
                estimatedUnitStates[powerExecution.power.Unit].EstimateSourceEffects(powerExecution.power);

                int numPowerAttacks = MathExtensions.ClampMin(powerExecution.power.Power.NumAttacks, 1);

                for (int j = 0; j < numPowerAttacks; ++j)
                {
                    // Targets are fetched again for each attack from the current combat.
                    List<CombatUnit> targets = powerExecution.GetTargetGroup().GetTargets(this);

                    // For random targets, select one of randomly generated targets to begin and use for all estimations.
                    if (powerExecution.power.Power.Target == Power.PowerTarget.Random ||
                        powerExecution.power.Power.Target == Power.PowerTarget.OtherRandom)
                    {
                        // Only non-player units are narrowed to one random target. Player
                        // random-target powers are estimated against the whole list returned.
                        if (!powerExecution.power.Unit.IsPlayerUnit)
                        {
                            // Use one of the available randomly generated powers for this estimation (store it
                            // there for future uses, like actively executing a random target group power).
                            CombatUnit randomTarget = powerExecution.GetNextRandomTarget(targets);
                            targets.Clear();
                            targets.Add(randomTarget);
                        }
                    }

                    // The first attack allows stagger and the last may trigger a follow-up. The
                    // callbacks record the targets actually hit, adding them to mainPowerTargets
                    // only when this is the main execution and a set was supplied.
                    EstimatePowerAgainstTargets(estimatedUnitStates, powerExecution.power, scenario.results,
                        targets, j == 0, j == numPowerAttacks - 1,
                        target =>
                        {
                            scenario.contributingPowerExecutionTargets[powerExecution].Add(target);
                            if (powerExecution == mainPowerExecution && mainPowerTargets != null)
                            {
                                mainPowerTargets.Add(target);
                            }
                        },
                        criticalHit =>
                        {
                            if (criticalHit) { scenario.contributingPowerCriticalHits[powerExecution] = true; }
                        });
                }
            }
        }

        /// <summary>
        /// For each target, ensures that state and result entries exist, then redirects the hit to
        /// the first guard if the target is guarded, and reports the target actually hit. It then
        /// estimates the hit, collects the reactions, drops overwatch and return-fire reactions
        /// whose source is already dead, and applies the remaining reactions to the shared states.
        /// </summary>
        private void EstimatePowerAgainstTargets(Dictionary<CombatUnit, CombatUnit.EstimatedState> estimatedUnitStates,
            CombatUnitPower power,
            Dictionary<CombatUnit, UnitResults> scenarioResults,
            List<CombatUnit> targets,
            bool allowStagger, bool triggerFollowUpPower,
            Action<CombatUnit> targetCallback, Action<bool> criticalHitCallback)
        {
            foreach (CombatUnit target in targets)
            {
                CombatUnit powerTarget = target;

                if (!estimatedUnitStates.ContainsKey(powerTarget))
                {
                    estimatedUnitStates[powerTarget] = new CombatUnit.EstimatedState(powerTarget);
                }
                if (!scenarioResults.ContainsKey(powerTarget))
                {
                    scenarioResults[powerTarget] = new UnitResults { unit = powerTarget, estimatedResults = default(CombatUnitPower.EstimatedResults), powerReactions = new List<PowerReaction>() };
                }

                List<CombatUnit> guardUnits = new List<CombatUnit>();
                if (estimatedUnitStates[powerTarget].IsGuarded(estimatedUnitStates, ref guardUnits))
                {
                    // Only the first guard takes the hit. Reactions below are computed against
                    // this redirected unit, not the original target.
                    powerTarget = guardUnits[0];

                    if (!estimatedUnitStates.ContainsKey(powerTarget))
                    {
                        estimatedUnitStates[powerTarget] = new CombatUnit.EstimatedState(powerTarget);
                    }
                    if (!scenarioResults.ContainsKey(powerTarget))
                    {
                        scenarioResults[powerTarget] = new UnitResults { unit = powerTarget, estimatedResults = default(CombatUnitPower.EstimatedResults), powerReactions = new List<PowerReaction>() };
                    }
                }

                // Reports the redirected unit, so the relevance filters and contributing targets
                // use the unit actually hit.
                targetCallback?.Invoke(powerTarget);

                EstimatePowerAgainstTarget(estimatedUnitStates, power, powerTarget, allowStagger, triggerFollowUpPower, out bool criticalHit);
                criticalHitCallback?.Invoke(criticalHit);

                // Reactions are gathered after the hit is applied and use the attacker's estimated
                // execution time.
                List<PowerReaction> powerReactions =
                    GetPowerReactions(power, estimatedUnitStates[power.Unit].powerExecutionTime, powerTarget,
                        estimatedUnitStates);

                // Walks backwards for RemoveAt. Only overwatch and return-fire reactions are
                // filtered this way. Reflect and guarding reactions are always kept.
                for (int j = powerReactions.Count - 1; j >= 0; --j)
                {
                    PowerReaction reaction = powerReactions[j];
                    if (reaction.type == PowerReaction.ReactionType.Overwatch ||
                        reaction.type == PowerReaction.ReactionType.ReturnFire)
                    {
                        if (!estimatedUnitStates.ContainsKey(reaction.source))
                        {
                            estimatedUnitStates[reaction.source] = new CombatUnit.EstimatedState(reaction.source);
                        }

                        // In case the unit is countered and killed by one of the reactions, ignore the other reactions
                        // (and the main power itself).
                        if (estimatedUnitStates[reaction.source].health <= 0)
                        {
                            powerReactions.RemoveAt(j);
                        }
                    }
                }

                // Each reaction changes the state of its estimatedResultsTarget and is stored on
                // that unit's result, where IsUnitRelevant later looks for links to the main unit
                // and main targets.
                foreach (PowerReaction reaction in powerReactions)
                {
                    if (!estimatedUnitStates.ContainsKey(reaction.source))
                    {
                        estimatedUnitStates[reaction.source] = new CombatUnit.EstimatedState(reaction.source);
                    }
                    if (!estimatedUnitStates.ContainsKey(reaction.estimatedResultsTarget))
                    {
                        estimatedUnitStates[reaction.estimatedResultsTarget] = new CombatUnit.EstimatedState(reaction.estimatedResultsTarget);
                    }

                    estimatedUnitStates[reaction.estimatedResultsTarget].EstimateReaction(estimatedUnitStates[reaction.source], reaction, estimatedUnitStates[power.Unit].powerExecutionTime);

                    if (!scenarioResults.ContainsKey(reaction.estimatedResultsTarget))
                    {
                        scenarioResults[reaction.estimatedResultsTarget] = new UnitResults { unit = reaction.estimatedResultsTarget, estimatedResults = default(CombatUnitPower.EstimatedResults), powerReactions = new List<PowerReaction>() };
                    }

                    scenarioResults[reaction.estimatedResultsTarget].powerReactions.Add(reaction);
                }
            }
        }

        /// <summary>
        /// Applies the power to the target's estimated state using the attacker's estimated
        /// execution time. The final argument is true only when the target has its own execution
        /// estimated before that time.
        /// </summary>
        private void EstimatePowerAgainstTarget(Dictionary<CombatUnit, CombatUnit.EstimatedState> estimatedUnitStates, CombatUnitPower power,
            CombatUnit target, bool allowStagger, bool triggerFollowUpPower, out bool criticalHit)
        {
            CombatUnit.EstimatedState powerUnitState = estimatedUnitStates[power.Unit];

            if (!estimatedUnitStates.ContainsKey(target))
            {
                estimatedUnitStates[target] = new CombatUnit.EstimatedState(target);
            }

            CombatTime executionTime = powerUnitState.powerExecutionTime;
            estimatedUnitStates[target].EstimatePower(powerUnitState, power, executionTime, allowStagger, true,
                out criticalHit, triggerFollowUpPower,
                estimatedUnitStates[target].hasPowerExecution && estimatedUnitStates[target].powerExecutionTime < executionTime
            );
        }

        /// <summary>
        /// Builds overwatch reactions from the attacker's effects, return-fire reactions from the
        /// target's effects, a reflect reaction from the target's ReflectDamage, and one guarding
        /// reaction per guard. Both power.Unit and target must already have estimated states. The
        /// reflect estimate uses new states and leaves the shared dictionary unchanged.
        /// </summary>
        public List<PowerReaction> GetPowerReactions(CombatUnitPower power, CombatTime executionTime,
            CombatUnit target, Dictionary<CombatUnit, CombatUnit.EstimatedState> estimatedUnitStates)
        {
            List<PowerReaction> powerReactions = new List<PowerReaction>();

            // Don't create power reaction scenarios where the original power doesn't do any damage
            // (for now, eliminate the need to display reaction data on support powers).
            if (power.Power.DamageMax <= 0)
            {
                return powerReactions;
            }

            CombatUnit.EstimatedState powerUnitState = estimatedUnitStates[power.Unit];
            CombatUnit.EstimatedState targetUnitState = estimatedUnitStates[target];

            foreach (CombatUnitEffect overwatchEffect in powerUnitState.overwatchEffects)
            {
                // Effects flagged hidePowerScenario are skipped here, and in the return-fire loop
                // below.
                if (overwatchEffect.Effect.Effect.EffectData.hidePowerScenario) { continue; }

                CombatUnit overwatchSource = overwatchEffect.SourceUnit;
                Power powerData = Game.GetPower(overwatchEffect.Effect.Effect.EffectData.overwatchPower);
                // The overwatch power belongs to the effect's source unit, and its results are
                // estimated against the attacking unit.
                CombatUnitPower overwatchPower = new CombatUnitPower(this, overwatchSource, new UnitPower(overwatchSource.Unit, powerData), true, null, overwatchEffect);

                CombatUnitPower.EstimatedResults resultsAgainstPowerUnit = overwatchPower.EstimateResultsAgainstTarget(power.Unit, executionTime);

                powerReactions.Add(new PowerReaction()
                {
                    type = PowerReaction.ReactionType.Overwatch,
                    power = power,
                    target = target,
                    source = overwatchSource,
                    estimatedResultsTarget = power.Unit,
                    estimatedResults = resultsAgainstPowerUnit,
                    reactionPower = overwatchPower
                });
            }

            foreach (CombatUnitEffect returnFireEffect in targetUnitState.returnFireEffects)
            {
                if (returnFireEffect.Effect.Effect.EffectData.hidePowerScenario) continue;

                // With a Bestower source, the effect's source unit fires back. Otherwise the
                // target itself fires back. In both cases the UnitPower is built from the target's
                // unit.
                CombatUnit returnFireSource = returnFireEffect.Effect.Effect.ReturnFireSource == Effect.ReturnFireSourceType.Bestower ? returnFireEffect.SourceUnit : target;
                Power powerData = Game.GetPower(returnFireEffect.Effect.Effect.EffectData.returnFirePower);
                CombatUnitPower returnFirePower = new CombatUnitPower(this, returnFireSource, new UnitPower(target.Unit, powerData), true, returnFireEffect, null);

                // Self-target return-fire powers are skipped, since these reactions are estimated
                // against the attacking unit.
                if (returnFirePower.Power.Target == Power.PowerTarget.Self)
                {
                    continue;
                }

                CombatUnitPower.EstimatedResults resultsAgainstPowerUnit = returnFirePower.EstimateResultsAgainstTarget(power.Unit, executionTime);

                powerReactions.Add(new PowerReaction()
                {
                    type = PowerReaction.ReactionType.ReturnFire,
                    power = power,
                    target = target,
                    source = returnFireSource,
                    estimatedResultsTarget = power.Unit,
                    estimatedResults = resultsAgainstPowerUnit,
                    reactionPower = returnFirePower
                });
            }

            if (target.Unit.ReflectDamage > 0)
            {
                // Both DamageMin and ReflectDamage are treated as percentages. For example, Damage
                // 50, DamageMin 80 and ReflectDamage 25 give 50 × 0.8 × 0.25 = 10. The estimate
                // starts from new states for the attacker and the target, so earlier estimated
                // damage is not included.
                float reflectDamage = power.Unit.Unit.Damage * power.Power.DamageMin * 0.01f * target.Unit.ReflectDamage * 0.01f;
                CombatUnit.EstimatedState reflectionEstimation = new CombatUnit.EstimatedState(power.Unit);
                reflectionEstimation.EstimateDamage(new CombatUnit.EstimatedState(target), power, executionTime, reflectDamage, criticalHit: false,
                    isReflectDamage: true, allowStagger: false, lateKill: true);

                CombatUnitPower.EstimatedResults resultsAgainstPowerUnit = new CombatUnitPower.EstimatedResults(reflectionEstimation);

                powerReactions.Add(new PowerReaction()
                {
                    type = PowerReaction.ReactionType.ReflectDamage,
                    power = power,
                    target = target,
                    source = target,
                    estimatedResultsTarget = power.Unit,
                    estimatedResults = resultsAgainstPowerUnit
                });
            }

            // Adds one reaction for each guard, including guards after the first, which
            // EstimatePowerAgainstTargets never redirects the hit to. Each reaction holds the main
            // power's results against that guard.
            List<CombatUnit> guardUnits = new List<CombatUnit>();
            if (targetUnitState.IsGuarded(estimatedUnitStates, ref guardUnits))
            {
                foreach (CombatUnit guardUnit in guardUnits)
                {
                    CombatUnitPower.EstimatedResults guardedPowerResults = power.EstimateResultsAgainstTarget(guardUnit, executionTime);

                    powerReactions.Add(new PowerReaction()
                    {
                        type = PowerReaction.ReactionType.Guarding,
                        power = power,
                        target = target,
                        source = guardUnit,
                        estimatedResultsTarget = guardUnit,
                        estimatedResults = guardedPowerResults
                    });
                }
            }

            return powerReactions;
        }

        /// <summary>
        /// Returns a read-only view of the schedule's action list.
        /// </summary>
        public IList<ScheduledAction> GetScheduledActions()
        {
            return schedule.ScheduledActions.AsReadOnly();
        }

        /// <summary>
        /// Returns true only when the comparer ranks first strictly before second. Two executions
        /// ranked equal give false.
        /// </summary>
        public bool IsPowerExecutionInOrder(CombatPowerExecution first, CombatPowerExecution second)
        {
            return powerExecutionComparer.Compare(first, second) < 0;
        }

        /// <summary>
        /// Returns without queuing anything when the id is null or empty, when the enemy squad's
        /// Adversary is not an Engine.Adversary.Adversary, or when no chatter is generated.
        /// Otherwise the event is only added to queuedEventTriggers here, not run.
        /// </summary>
        public void QueueAdversaryChatterEvent(string chatterID)
        {
            if (string.IsNullOrEmpty(chatterID))
            {
                return;
            }

            if (!(EnemyTeam.Squad.Adversary is Engine.Adversary.Adversary adversary))
            {
                return;
            }

            AdversaryChatter adversaryChatter = Game.GenerateChatter(adversary, EnemyTeam.Squad.CurrentMapSquadBehaviour, chatterID);
            if (adversaryChatter == null)
            {
                return;
            }

            EventStage adversaryChatterEvent = new EventStage(Game.EventDirector, adversaryChatter, EventStage.EventPriority.InCombat);
            queuedEventTriggers.Add(adversaryChatterEvent);
        }
    }
}
