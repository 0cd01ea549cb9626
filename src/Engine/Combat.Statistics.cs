/*
 * Resolves one power hit against one unit for the power-execution event. It first decides whether
 * the hit is critical and whether a guard takes it in the target's place. It then moves health,
 * armor, shield and energy between caster and target. When the power can deal damage, it computes
 * the damage and then handles interrupts, time damage, reflected damage, return fire and per-hit
 * cancellations. After that it retargets actions and changes stagger. Last it cancels or queues
 * effects and records armor, shield, heal, capture, move and forced-recovery outcomes. Some
 * changes are written to units at once, while most are appended to the caller's result and effect
 * lists. The triggeredEffects map is shared with nested return-fire calculations.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Engine
{
    public partial class Combat : GameElement
    {
        public partial class ExecutePowerEvent : CombatEvent
        {
            /// <summary>
            /// Apply the power execution against a target
            /// </summary>
            private void CalculateAgainstTarget(
                CombatPowerExecution powerExecution,
                List<CombatUnit> targets,
                List<CombatPowerResult> results,
                List<EffectApplication> effectApplications,
                List<EffectApplication> failedApplications,
                List<ExploitedVulnerabilities> exploitedVulnerabilities,
                List<CombatUnit> forceRecoveries,
                Dictionary<string, int> triggeredEffects,
                CombatUnit target,
                UnitPower power,
                float sourceDamage,
                float firstStrikeDamageBonus,
                float armorDamage,
                float interruptDamage,
                float timeDamage,
                bool allowStagger,
                out bool criticalHit)
            {
                // The out flag is cleared up front so every path leaves it set. Only a unit on the
                // other side from the caster that is not immune to critical hits can be hit
                // critically.
                criticalHit = false;
                if (target.Allies != powerExecution.power.Unit.Allies && !target.Unit.IsImmuneToCriticalHit)
                {
                    // A critical hit happens when the target is mid-execution with scheduled
                    // executions, or when it was interrupted and the rules allow critical hits on
                    // interrupt.
                    if ((target.State == CombatUnit.UnitState.Executing && combat.schedule.HasAnyPowerExecutions(target)) || (target.WasInterrupted && Game.Rules.allowCriticalHitsOnInterrupt))
                    {
                        criticalHit = true;
                    }
                }

                // The base transfer amounts are copied into locals so the critical bonuses can be
                // added without touching the power. For example, a health percent of 10 plus a
                // critical health percent of 5 gives 15 on a critical hit.
                float transferHealthPercent = power.TransferHealthPercent;
                float transferHealthAbsolute = power.TransferHealthAbsolute;
                float transferArmorPercent = power.TransferArmorPercent;
                float transferArmorAbsolute = power.TransferArmorAbsolute;
                float transferShieldPercent = power.TransferShieldPercent;
                float transferShieldAbsolute = power.TransferShieldAbsolute;

                if (criticalHit)
                {
                    transferHealthPercent += power.CriticalTransferHealthPercent;
                    transferHealthAbsolute += power.CriticalTransferHealthAbsolute;
                    transferArmorPercent += power.CriticalTransferArmorPercent;
                    transferArmorAbsolute += power.CriticalTransferArmorAbsolute;
                    transferShieldPercent += power.CriticalTransferShieldPercent;
                    transferShieldAbsolute += power.CriticalTransferShieldAbsolute;
                }

                // These two power mitigation totals are filled only by the damage calculation.
                // They stay 0 when the power deals no damage, which matters to the effect gate
                // near the end of the method.
                float powerArmorMitigation = 0f;
                float powerShieldMitigation = 0f;
                // IsGuarded fills redirects with the guarding units. initialTarget keeps the unit
                // the power was aimed at, so results and transfers can still refer to it after
                // target is replaced.
                List<CombatUnit> redirects = new List<CombatUnit>();
                CombatUnit initialTarget = target;
                bool isGuarded = target.IsGuarded(ref redirects);

                if (isGuarded)
                {
                    // Ally-hostility powers stay on the guarded unit. Any other power lands on one
                    // random guard, and every later step in this method then works on that guard.
                    if (powerExecution.power.Power.Hostility != Power.PowerHostility.Ally)
                    {
                        target = redirects.RandomElement();
                    }
                }

                // Each transfer gets a cap getter, a current-value getter and setter that go
                // through GetActualUnit, and a callback that records the result. Health results
                // also record whether the caster or the target has reached 0 health. The order is
                // health, armor, shield, then energy.
                TransferPercent(transferHealthPercent, powerExecution.power.Unit, target, initialTarget, u => u.Unit.MaximumHealth, u => GetActualUnit(u).currentHealth, (u, v) => GetActualUnit(u).currentHealth = v, v => results.Add(CombatPowerResult.TransferStat(powerExecution, target, CombatPowerResult.TransferType.Health, v, GetActualUnit(powerExecution.power.Unit).currentHealth <= 0f, GetActualUnit(target).currentHealth <= 0f)));
                TransferAbsolute(transferHealthAbsolute, powerExecution.power.Unit, target, initialTarget, u => u.Unit.MaximumHealth, u => GetActualUnit(u).currentHealth, (u, v) => GetActualUnit(u).currentHealth = v, v => results.Add(CombatPowerResult.TransferStat(powerExecution, target, CombatPowerResult.TransferType.Health, v, GetActualUnit(powerExecution.power.Unit).currentHealth <= 0f, GetActualUnit(target).currentHealth <= 0f)));
                TransferPercent(transferArmorPercent, powerExecution.power.Unit, target, initialTarget, u => u.Unit.ArmorMax, u => GetActualUnit(u).currentArmor, (u, v) => GetActualUnit(u).currentArmor = v, v => results.Add(CombatPowerResult.TransferStat(powerExecution, target, CombatPowerResult.TransferType.Armor, v, false, false)));
                TransferAbsolute(transferArmorAbsolute, powerExecution.power.Unit, target, initialTarget, u => u.Unit.ArmorMax, u => GetActualUnit(u).currentArmor, (u, v) => GetActualUnit(u).currentArmor = v, v => results.Add(CombatPowerResult.TransferStat(powerExecution, target, CombatPowerResult.TransferType.Armor, v, false, false)));
                TransferPercent(transferShieldPercent, powerExecution.power.Unit, target, initialTarget, u => u.Unit.ShieldCap, u => GetActualUnit(u).currentShield, (u, v) => GetActualUnit(u).currentShield = v, v => results.Add(CombatPowerResult.TransferStat(powerExecution, target, CombatPowerResult.TransferType.Shield, v, false, false)));
                TransferAbsolute(transferShieldAbsolute, powerExecution.power.Unit, target, initialTarget, u => u.Unit.ShieldCap, u => GetActualUnit(u).currentShield, (u, v) => GetActualUnit(u).currentShield = v, v => results.Add(CombatPowerResult.TransferStat(powerExecution, target, CombatPowerResult.TransferType.Shield, v, false, false)));

                // Energy moves only between units that share the same energy type. Otherwise both
                // energy transfers are skipped entirely.
                if (powerExecution.power.Unit.Unit.EnergyType == target.Unit.EnergyType)
                {
                    TransferPercent(power.TransferEnergyPercent, powerExecution.power.Unit, target, initialTarget, u => u.Unit.MaximumEnergy, u => GetActualUnit(u).currentEnergy, (u, v) => GetActualUnit(u).currentEnergy = v, v => results.Add(CombatPowerResult.TransferStat(powerExecution, target, CombatPowerResult.TransferType.Energy, v, false, false)));
                    TransferAbsolute(power.TransferEnergyAbsolute, powerExecution.power.Unit, target, initialTarget, u => u.Unit.MaximumEnergy, u => GetActualUnit(u).currentEnergy, (u, v) => GetActualUnit(u).currentEnergy = v, v => results.Add(CombatPowerResult.TransferStat(powerExecution, target, CombatPowerResult.TransferType.Energy, v, false, false)));
                }


                // Redirection, move, effect list and cancel tags start from the power's base
                // values. The critical overrides below are applied only inside the damage branch,
                // so a power with no damage never uses its critical versions of these.
                Power.PowerTargetRedirection redirection = power.RedirectTarget;
                Power.MoveType move = power.MoveTarget;
                // The lists are copied so that AddRange and UnionWith on a critical hit do not
                // change the power's own collections.
                List<Effect> effects = new List<Effect>(power.EffectsApplied);
                HashSet<string> cancelledEffectTags = new HashSet<string>(power.CancelledEffectTags);

                bool interrupted = false;

                // The whole damage path, including interrupt, reflect, return fire and per-hit
                // cancels, runs only when the power's maximum damage is above zero. Otherwise
                // interrupted stays false.
                if (power.DamageMax > 0f)
                {
                    bool wasMiss = false;
                    float reflectedDamage = 0f;
                    float armorMitigation = 0f;
                    float shieldMitigation = 0f;
                    bool wasArmorBreak = false;
                    bool wasShieldBreak = false;
                    Dictionary<string, float> damageTypes = new Dictionary<string, float>();
                    List<Effect> effectsApplied = new List<Effect>();
                    List<Vulnerability> exploitedVulnerabilitiesDuringHit = new List<Vulnerability>();
                    float damageTaken = 0f;

                    float criticalHitBonus = 0f;
                    float interruptDamagePercentBonus = 0f;
                    float timeDamagePercentBonus = 0f;

                    if (criticalHit)
                    {
                        // The critical bonus is a percent of source damage, reduced by the
                        // target's critical defense percent. For example, damage 100 with a 50%
                        // bonus gives 50; a critical defense of 20 cuts that to 40, so source
                        // damage becomes 140.
                        criticalHitBonus = sourceDamage * (power.CriticalDamageBonusPercent * 0.01f);
                        criticalHitBonus *= 1.0f - (target.Unit.CriticalDefense * 0.01f);

                        sourceDamage += criticalHitBonus;
                        // Critical armor damage is a random float between the power's minimum and
                        // maximum and is added on top of the base armor damage.
                        armorDamage += Random.Range(power.CriticalArmorDamageMin, power.CriticalArmorDamageMax);

                        // A critical redirection or move replaces the base one only when it is set
                        // to something other than None.
                        redirection = (power.CriticalRedirectTarget != Power.PowerTargetRedirection.None) ? power.CriticalRedirectTarget : redirection;
                        move = (power.CriticalMoveTarget != Power.MoveType.None) ? power.CriticalMoveTarget : move;
                        effects.AddRange(power.CriticalEffects);
                        cancelledEffectTags.UnionWith(power.CriticalCancelEffectsByTag);
                    }

                    // The damage calculation returns the total damage and reports everything else
                    // through the ref outputs. criticalHitBonus is passed by ref, so the value
                    // recorded in the result is whatever the calculation leaves in it.
                    float totalDamage = CalculateDamageAgainstTarget(
                        results,
                        power,
                        target,
                        sourceDamage,
                        criticalHit,
                        ref criticalHitBonus,
                        firstStrikeDamageBonus,
                        armorDamage,
                        ref wasMiss,
                        ref reflectedDamage,
                        ref powerShieldMitigation,
                        ref powerArmorMitigation,
                        ref shieldMitigation,
                        ref armorMitigation,
                        ref damageTaken,
                        ref wasArmorBreak,
                        ref wasShieldBreak,
                        ref damageTypes,
                        ref effectsApplied,
                        ref exploitedVulnerabilitiesDuringHit,
                        ref interruptDamagePercentBonus,
                        ref timeDamagePercentBonus);

                    // Effects triggered by the hit are only sorted here, into the applied list or
                    // the failed list according to CanApplyEffect. The caller does the applying.
                    for (int i = 0, max = effectsApplied.Count; i < max; i++)
                    {
                        if (target.Unit.CanApplyEffect(effectsApplied[i]))
                        {
                            effectApplications.Add(new EffectApplication { target = target, effect = effectsApplied[i] });
                        }
                        else
                        {
                            failedApplications.Add(new EffectApplication { target = target, effect = effectsApplied[i] });
                        }
                    }

                    // Exploited vulnerabilities are stored with their target so the tag-cancel
                    // exceptions and effect blocking further down can filter them to this unit.
                    for (int i = 0, max = exploitedVulnerabilitiesDuringHit.Count; i < max; i++)
                    {
                        exploitedVulnerabilities.Add(new ExploitedVulnerabilities { target = target, vulnerability = exploitedVulnerabilitiesDuringHit[i] });
                    }

                    // The percent bonuses scale interrupt and time damage. For example, interrupt
                    // damage 20 with a 50 bonus becomes 20 × 1.5 = 30.
                    interruptDamage *= (100f + interruptDamagePercentBonus) * 0.01f;
                    timeDamage *= (100f + timeDamagePercentBonus) * 0.01f;

                    // The interrupt check is made only when the target is executing.
                    // WillInterruptExecution takes interruptDamage by ref, so the damage result
                    // reports the value it leaves behind.
                    interrupted = IsExecuting(target) && target.WillInterruptExecution(powerExecution, ref interruptDamage);

                    if (interrupted)
                    {
                        ApplyInterrupt(target);
                    }

                    // The rule-defined interrupt effect is announced through OnEffectApplied and
                    // recorded as a result, rather than queued in effectApplications.
                    if (interrupted && Game.HasEffect(Game.Rules.effectOnInterrupt))
                    {
                        Effect effect = Game.GetEffect(Game.Rules.effectOnInterrupt);
                        combat.OnEffectApplied.Invoke(target, effect, target, null);
                        results.Add(CombatPowerResult.ApplyEffect(powerExecution, target, effect));
                    }

                    bool ifStaggeredBeforeAbsorb = false;

                    // Time damage counts only against a target that is executing with scheduled
                    // work and has stagger left; otherwise it is zeroed so the result reports 0.
                    // The running power's time defense cuts it by a percent, for example 50 with
                    // defense 40 gives 30, and the cast to int drops any fraction.
                    if (target.State == CombatUnit.UnitState.Executing && combat.schedule.HasAnyPowerExecutions(target) && GetActualUnit(target).currentStagger > 0)
                    {
                        float timeDamageDefense = target.CurrentPowerExecution.power.Power.TimeDamageDefense;
                        timeDamage *= 1.0f - (timeDamageDefense * 0.01f);
                        timeDamage = ApplyTimeDamage(target, (int)timeDamage, out ifStaggeredBeforeAbsorb);

                        // These on-stagger effects are looked up by ID. IDs that resolve to no
                        // effect are skipped without a failure entry.
                        if (ifStaggeredBeforeAbsorb)
                        {
                            for (int i = 0, max = target.Unit.IfStaggeredEffects.Count; i < max; i++)
                            {
                                Effect effect = Game.GetEffect(target.Unit.IfStaggeredEffects[i]);

                                if (effect != null)
                                {
                                    if (target.Unit.CanApplyEffect(effect))
                                    {
                                        effectApplications.Add(new EffectApplication { target = target, effect = effect });
                                    }
                                    else
                                    {
                                        failedApplications.Add(new EffectApplication { target = target, effect = effect });
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        timeDamage = 0f;
                    }

                    // Powers that pick a random target are flagged in the damage result as
                    // redirected attacks.
                    bool redirectedAttack = power.Target == Power.PowerTarget.Random || power.Target == Power.PowerTarget.OtherRandom;

					// Shield damage is applied before health damage. ApplyDamage's return value
					// decides the canApplyEffects flag carried in the result.
					ApplyShieldDamage(target, shieldMitigation);
					bool canApplyEffects = ApplyDamage(target, totalDamage, damageTypes);

                    // For a guarded hit, the result names the originally aimed unit and passes the
                    // guard that took the hit as the extra unit. For an unguarded hit, that extra
                    // unit is null.
                    if (isGuarded)
                    {
                        results.Add(CombatPowerResult.Damage(powerExecution, initialTarget, totalDamage, criticalHitBonus, damageTypes, armorMitigation, damageTaken, powerArmorMitigation, shieldMitigation, powerShieldMitigation, wasArmorBreak, wasShieldBreak, interruptDamage, timeDamage, wasMiss, criticalHit, interrupted, canApplyEffects, true, target, !powerExecution.power.Power.NoCancel, redirectedAttack, exploitedVulnerabilitiesDuringHit, ifStaggeredBeforeAbsorb));
                    }
                    else
                    {
                        results.Add(CombatPowerResult.Damage(powerExecution, target, totalDamage, criticalHitBonus, damageTypes, armorMitigation, damageTaken, powerArmorMitigation, shieldMitigation, powerShieldMitigation, wasArmorBreak, wasShieldBreak, interruptDamage, timeDamage, wasMiss, criticalHit, interrupted, canApplyEffects, false, null, !powerExecution.power.Power.NoCancel, redirectedAttack, exploitedVulnerabilitiesDuringHit, ifStaggeredBeforeAbsorb));
                    }
                    // Any hit that goes through the damage path marks the event as needing an
                    // interstitial.
                    requiresInterstitial = true;


                    // Reflected damage is run through the same calculation against the caster,
                    // with no critical hit, no first-strike bonus and no armor damage. The
                    // reflection that this nested call reports is not used, so damage does not
                    // bounce back a second time.
                    if (reflectedDamage > 0f)
                    {
						float reflectTmAD = 0f;
						bool reflectWasMiss = false;
						float reflectedDamageRecursive = 0f;
						float reflectPowerShieldMitigation = 0f;
						float reflectPowerArmorMitigation = 0f;
						float reflectShieldMitigation = 0f;
						float reflectArmorMitigation = 0f;
						float reflectDamageTaken = 0f;
						bool reflectWasArmorBreak = false;
						bool reflectWasShieldBreak = false;
						Dictionary<string, float> reflectDamageTypes = new Dictionary<string, float>();
						List<Effect> reflectEffectsApplied = new List<Effect>();
						List<Vulnerability> reflectExploitedVulnerabilitiesDuringHit = new List<Vulnerability>();
						float reflectInterruptdamageTaken = 0f;
						float reflectTimeDamageTaken = 0f;

						float reflectedDamageCalculated = CalculateDamageAgainstTarget(
							results,
							power,
							powerExecution.power.Unit,
							reflectedDamage,
							false,
							ref reflectTmAD,
							0f,
							0f,
							ref reflectWasMiss,
							ref reflectedDamageRecursive,
							ref reflectPowerShieldMitigation,
							ref reflectPowerArmorMitigation,
							ref reflectShieldMitigation,
							ref reflectArmorMitigation,
							ref reflectDamageTaken,
							ref reflectWasArmorBreak,
							ref reflectWasShieldBreak,
							ref reflectDamageTypes,
							ref reflectEffectsApplied,
							ref reflectExploitedVulnerabilitiesDuringHit,
							ref reflectInterruptdamageTaken,
							ref reflectTimeDamageTaken);

						results.Add(CombatPowerResult.ReflectDamage(powerExecution, target, reflectedDamageCalculated, damageTypes, reflectArmorMitigation, reflectDamageTaken, reflectPowerArmorMitigation, reflectShieldMitigation, reflectPowerShieldMitigation, reflectWasArmorBreak, reflectWasShieldBreak, reflectExploitedVulnerabilitiesDuringHit)); // NOTE: This uses powerExecution as the power that reflected damage onto us is the one we should use
					}

					// Each of the target's return-fire effects may fire only if the shared
					// triggeredEffects map has not counted its ID yet. The count is taken before
					// the nested calculation, so a chain of return fire cannot trigger the same
					// effect again.
					for (int i = 0, max = target.Unit.ReturnFireEffects.Count; i < max; i++)
                    {
                        UnitEffect unitEffect = target.Unit.ReturnFireEffects[i];

                        if (CanTriggerEffect(unitEffect, triggeredEffects))
                        {
                            CountTriggerEffect(unitEffect, triggeredEffects);

                            Power power1 = Game.GetPower(unitEffect.Effect.EffectData.returnFirePower);
                            // The unit firing back is either the unit that bestowed the effect or
                            // the target itself, depending on the effect's setting. A source with
                            // no health left does not fire.
                            CombatUnit returnFireUnit = unitEffect.Effect.ReturnFireSource == Effect.ReturnFireSourceType.Bestower ? target.Effects[unitEffect.ID].SourceUnit : target;

                            if (GetActualUnit(returnFireUnit).currentHealth > 0f)
                            {
                                CombatUnitPower unitReturnFirePower = new CombatUnitPower(combat, returnFireUnit, new UnitPower(returnFireUnit.Unit, power1), true, target.Effects[unitEffect.ID], null);
                                // The return-fire execution is aimed at the original caster and
                                // shares the parent's schedule time. Its results are wrapped into
                                // a single ReturnFire entry, and only when CalculateResults
                                // returns true.
                                CombatPowerExecution execution = new CombatPowerExecution(combat, unitReturnFirePower, powerExecution.power.Unit, powerExecution.scheduleTime, true, false, false);
                                List<CombatPowerResult> nestedResults = new List<CombatPowerResult>();

                                if (CalculateResults(execution, nestedResults, triggeredEffects))
                                {
                                    results.Add(CombatPowerResult.ReturnFire(powerExecution, execution, nestedResults));
                                }
                            }
                        }
                    }

                    // NoCancel powers do not count as hits toward cancellable effects.
                    if (!powerExecution.power.Power.NoCancel)
                    {
                        for (int i = 0; i < target.Unit.CancellableEffects.Count; i++)
                        {
                            UnitEffect unitEffect = target.Unit.CancellableEffects[i];

                            // Each hit adds to a counter for the effect, and reaching
                            // cancelledAfterNumAttacks cancels it. The index then steps back so
                            // the entry that shifts into slot i is still examined once the
                            // cancelled effect leaves the list.
                            if (ApplyCancellableHit(target, unitEffect) >= unitEffect.Effect.EffectData.cancelledAfterNumAttacks)
                            {
                                AddCancelEffectResult(results, powerExecution, target, unitEffect.Effect);
                                i--;
                            }
                        }
                    }

                    // Every effect on the target with a nonzero squadFocusOnHit adds a squad-focus
                    // result on each damaging hit.
                    foreach (CombatUnitEffect unitEffect in target.Effects)
                    {
                        if (unitEffect.Effect.Effect.EffectData.squadFocusOnHit != 0)
                        {
                            results.Add(CombatPowerResult.GainSquadFocus(powerExecution, target, unitEffect.Effect.Effect.EffectData.squadFocusOnHit));
                        }
                    }
                }

                // The time boost and redirecting the target's own action apply only while the
                // target is executing with scheduled work.
                if (target.State == CombatUnit.UnitState.Executing && combat.schedule.HasAnyPowerExecutions(target))
                {
                    if (power.TimeBoost > 0f)
                    {
                        results.Add(CombatPowerResult.TimeBoost(powerExecution, target, power.TimeBoost));
                    }

                    // The target's action can be redirected only if it has a target, neither the
                    // action nor the unit is immune, and a redirection is set. That redirection
                    // may be the critical override.
                    if (redirection != Power.PowerTargetRedirection.None && target.CurrentPowerExecution.target != null && !target.CurrentPowerExecution.power.Power.ImmuneToRedirect && !target.Unit.IsImmuneToRedirectTarget)
                    {
                        switch (redirection)
                        {
                            case Power.PowerTargetRedirection.Self:
                                results.Add(CombatPowerResult.Redirection(target.CurrentPowerExecution, powerExecution.power.Unit));
                                break;
                            case Power.PowerTargetRedirection.RandomAlly:
                                // Taking the first item of the randomized collection picks one
                                // random unit. If the collection is empty, no redirection result
                                // is added.
                                foreach (CombatUnit unit in powerExecution.power.Unit.Allies.Units.Randomized)
                                {
                                    results.Add(CombatPowerResult.Redirection(target.CurrentPowerExecution, unit));
                                    break;
                                }
                                break;
                            case Power.PowerTargetRedirection.RandomOtherAlly:
                                // The "Other" variants skip the unit the target is already aiming
                                // at, so the action really changes target.
                                foreach (CombatUnit unit in powerExecution.power.Unit.Allies.Units.Randomized)
                                {
                                    if (target.CurrentPowerExecution.target != unit)
                                    {
                                        results.Add(CombatPowerResult.Redirection(target.CurrentPowerExecution, unit));
                                        break;
                                    }
                                }
                                break;
                            case Power.PowerTargetRedirection.RandomEnemy:
                                foreach (CombatUnit unit in powerExecution.power.Unit.Opposition.Units.Randomized)
                                {
                                    results.Add(CombatPowerResult.Redirection(target.CurrentPowerExecution, unit));
                                    break;
                                }
                                break;
                            case Power.PowerTargetRedirection.RandomOtherEnemy:
                                foreach (CombatUnit unit in powerExecution.power.Unit.Opposition.Units.Randomized)
                                {
                                    if (target.CurrentPowerExecution.target != unit)
                                    {
                                        results.Add(CombatPowerResult.Redirection(target.CurrentPowerExecution, unit));
                                        break;
                                    }
                                }
                                break;
                            // RandomOpposite flips sides. An action aimed at the target's own side
                            // is sent to a random opponent of the target, and one aimed at the
                            // other side is sent to a random ally of the target.
                            case Power.PowerTargetRedirection.RandomOpposite:
                                if (target.CurrentPowerExecution.target != null)
                                {
                                    if (target.CurrentPowerExecution.target.Allies == target.Allies)
                                    {
                                        foreach (CombatUnit unit in target.Opposition.Units.Randomized)
                                        {
                                            results.Add(CombatPowerResult.Redirection(target.CurrentPowerExecution, unit));
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        foreach (CombatUnit unit in target.Allies.Units.Randomized)
                                        {
                                            results.Add(CombatPowerResult.Redirection(target.CurrentPowerExecution, unit));
                                            break;
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }

                // This retargets enemies that are currently executing against this target, unless
                // their power is immune to redirection. Every matching enemy is handled
                // separately.
                if (power.RedirectAttacks != Power.PowerAttackRedirection.None)
                {
                    foreach (CombatUnit enemy in target.Opposition.Units)
                    {
                        if (enemy.State == CombatUnit.UnitState.Executing && combat.schedule.HasAnyPowerExecutions(enemy) && enemy.CurrentPowerExecution.target == target && !enemy.CurrentPowerExecution.power.Power.ImmuneToRedirect)
                        {
                            switch (power.RedirectAttacks)
                            {
                                case Power.PowerAttackRedirection.Self:
                                    results.Add(CombatPowerResult.Redirection(enemy.CurrentPowerExecution, powerExecution.power.Unit));
                                    break;
                                case Power.PowerAttackRedirection.RandomAlly:
                                    // Random-ally picks skip dead and untargetable units. The
                                    // "Other" variant also skips the protected target itself.
                                    foreach (CombatUnit unit in powerExecution.power.Unit.Allies.Units.Randomized)
                                    {
                                        if (unit.State != CombatUnit.UnitState.Dead && !unit.Unit.IsUntargetable)
                                        {
                                            results.Add(CombatPowerResult.Redirection(enemy.CurrentPowerExecution, unit));
                                            break;
                                        }
                                    }
                                    break;
                                case Power.PowerAttackRedirection.RandomOtherAlly:
                                    foreach (CombatUnit unit in powerExecution.power.Unit.Allies.Units.Randomized)
                                    {
                                        if (target != unit && unit.State != CombatUnit.UnitState.Dead && !unit.Unit.IsUntargetable)
                                        {
                                            results.Add(CombatPowerResult.Redirection(enemy.CurrentPowerExecution, unit));
                                            break;
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                }

                // Stagger is changed only when the caller allows it. The change is clamped so the
                // stored stagger stays within 0 and StaggerMax, and the clamped delta is both
                // applied and reported. For example, current 3, change +5 and max 6 give 6 − 3 =
                // +3.
                if (allowStagger)
                {
                    int targetStaggerChange = power.TargetStaggerChange;

                    if (criticalHit)
                    {
                        targetStaggerChange += power.CriticalTargetStaggerChange;
                    }

                    if (targetStaggerChange != 0 && !target.Unit.IsImmuneToStaggerChange)
                    {
                        int currentStagger = GetActualUnit(target).currentStagger;
                        int modifiedStagger = MathExtensions.Clamp(currentStagger + targetStaggerChange, 0, target.Unit.StaggerMax) - currentStagger;
                        ApplyStagger(target, modifiedStagger);
                        results.Add(CombatPowerResult.StaggerChange(powerExecution, target, modifiedStagger));
                    }
                }

                // Effects the power names explicitly are cancelled whether or not the power dealt
                // damage.
                for (int i = 0, max = power.EffectsCancelled.Count; i < max; i++)
                {
                    AddCancelEffectResult(results, powerExecution, target, power.EffectsCancelled[i]);
                }

                if (interrupted)
                {
                    // Effects flagged to end on interrupt are cancelled. The index steps back
                    // after each cancel so the next entry is not skipped.
                    for (int i = 0; i < target.Effects.Count; i++)
                    {
                        if (target.Effects[i].Effect.Effect.EffectData.cancelledOnInterrupt)
                        {
                            AddCancelEffectResult(results, powerExecution, target, target.Effects[i].Effect.Effect);
                            i--;
                        }
                    }
                }

                // Tag-based cancels exclude any tags that vulnerabilities exploited on this unit
                // remove. For example, cancel tags {A, B} with exception {B} cancel only effects
                // tagged A.
                if (cancelledEffectTags.Count > 0)
                {
                    HashSet<string> targetTagExceptions = new HashSet<string>();

                    foreach (ExploitedVulnerabilities exploit in exploitedVulnerabilities)
                    {
                        if (exploit.target == target)
                        {
                            targetTagExceptions.UnionWith(exploit.vulnerability.VulnerabilityData.removeCancelEffectsByTag);
                        }
                    }

                    for (int i = 0; i < target.Effects.Count; i++)
                    {
                        Effect effect = target.Effects[i].Effect.Effect;

                        HashSet<string> tagsToCancel = new HashSet<string>(cancelledEffectTags);
                        tagsToCancel.ExceptWith(targetTagExceptions);

                        if (effect.EffectData.tagsHash.Overlaps(tagsToCancel))
                        {
                            AddCancelEffectResult(results, powerExecution, target, effect);
                            i--;
                        }
                    }
                }

                // For a force-interrupt power whose target resists the interrupt, effects that
                // prevent recovery are dropped entirely and recorded nowhere.
                if (effects.Count > 0)
                {
                    bool preventEffectsWithRecovery = false;

                    if (power.Power.PowerData.forceInterrupt)
                    {
                        if (!target.IsInterruptable || target.Unit.IsImmuneToForceInterrupt)
                        {
                            if (target.Unit.IsImmuneToForceInterrupt || (target.State == CombatUnit.UnitState.Executing && target.CurrentPowerExecution.power.Power.IsImmuneToForceInterrupt))
                            {
                                preventEffectsWithRecovery = true;
                            }
                        }
                    }

                    for (int i = 0, max = effects.Count; i < max; i++)
                    {
                        // Non-ally powers apply an effect only if shield and armor are each either
                        // ignored by the effect or were mitigated by the power. Failing this gate
                        // drops the effect without a failure entry. For example, ignoreShield
                        // true, ignoreArmor false and zero armor mitigation drop it.
                        if (power.Hostility == Power.PowerHostility.Ally || ((effects[i].EffectData.ignoreShield || powerShieldMitigation > 0f) && (effects[i].EffectData.ignoreArmor || powerArmorMitigation > 0f)))
                        {
                            if (!preventEffectsWithRecovery || !effects[i].EffectData.preventsRecovery)
                            {
                                bool cancelledIfExploited = false;

                                // An effect whose tags overlap the blocking tags of a
                                // vulnerability exploited on this unit goes to the failed list
                                // even if the unit could take it.
                                foreach (ExploitedVulnerabilities exploit in exploitedVulnerabilities)
                                {
                                    if (exploit.target == target && effects[i].EffectData.tagsHash.Overlaps(exploit.vulnerability.VulnerabilityData.blockEffectsByTag))
                                    {
                                        cancelledIfExploited = true;
                                        break;
                                    }
                                }

                                if (target.Unit.CanApplyEffect(effects[i]) && !cancelledIfExploited)
                                {
                                    effectApplications.Add(new EffectApplication { target = target, effect = effects[i] });
                                }
                                else
                                {
                                    failedApplications.Add(new EffectApplication { target = target, effect = effects[i] });
                                }
                            }
                        }
                    }
                }

                if (power.ArmorGain > 0f)
                {
                    // Armor gain is capped at the target's missing armor. For example, max 100,
                    // current 80 and gain 30 give 20.
                    float armorGain = MathExtensions.ClampMax(power.ArmorGain, target.Unit.ArmorMax - target.Unit.CurrentArmor);
                    results.Add(CombatPowerResult.GainArmor(powerExecution, target, armorGain));
                }

                if (power.ShieldGain > 0f || power.ShieldGainPercent > 0f)
                {
                    // Shield gain is a flat amount plus a percent of the shield cap, capped at the
                    // full cap. For example, cap 200, flat 10 and 50% give 110.
                    float shieldGain = MathExtensions.ClampMax(power.ShieldGain + (target.Unit.ShieldCap * power.ShieldGainPercent * 0.01f), target.Unit.ShieldCap);
                    results.Add(CombatPowerResult.GainShield(powerExecution, target, shieldGain));
                }

                if (power.Heal > 0f)
                {
                    // Healing is capped at the missing health. For example, max 100, current 90
                    // and heal 25 give 10.
                    float healAmount = MathExtensions.ClampMax(power.Heal, target.Unit.MaximumHealth - target.Unit.CurrentHealth);
                    results.Add(CombatPowerResult.Heal(powerExecution, target, healAmount));
                }

                if (power.CaptureHero)
                {
                    results.Add(CombatPowerResult.CaptureHero(powerExecution, target));
                }

                // GetMovePosition decides whether the chosen move type, possibly the critical
                // override, yields a position for the target. Only then is a move recorded.
                if (combat.GetMovePosition(target, move, out Position position))
                {
                    results.Add(CombatPowerResult.Move(powerExecution, target, position));
                }

                // The unit is only collected in the caller's list here; the forced recovery itself
                // is not handled in this method.
                if (power.Power.PowerData.forceRecovery)
                {
                    forceRecoveries.Add(target);
                }
            }

            /// <summary>
            /// The tethered effects are gathered before the cancel event fires, so the list
            /// reflects the tethers as they were. Each tethered effect then gets its own cancel
            /// result on the unit that carries it.
            /// </summary>
            private void AddCancelEffectResult(List<CombatPowerResult> results, CombatPowerExecution powerExecution, CombatUnit target, Effect effect)
            {
                List<CombatUnitEffect> tethered = target.GetTetheredEffects(effect);

                combat.OnEffectCancelled.Invoke(target, effect, powerExecution.power.Power.Power.PowerData.cancelEffectLimit);
                results.Add(CombatPowerResult.CancelEffect(powerExecution, target, effect));

                for (int i = 0, max = tethered.Count; i < max; i++)
                {
                    results.Add(CombatPowerResult.CancelEffect(powerExecution, tethered[i].Unit, tethered[i].Effect.Effect));
                }
            }

            /// <summary>
            /// An effect ID may trigger only while its count in the map is below 1, so each ID
            /// fires at most once for the lifetime of one map.
            /// </summary>
            private bool CanTriggerEffect(UnitEffect effect, Dictionary<string, int> triggeredEffects)
            {
                return !triggeredEffects.ContainsKey(effect.ID) || triggeredEffects[effect.ID] < 1;
            }

            /// <summary>
            /// The first trigger creates the entry at 0 and raises it to 1, which then blocks
            /// CanTriggerEffect for that ID.
            /// </summary>
            private void CountTriggerEffect(UnitEffect effect, Dictionary<string, int> triggeredEffects)
            {
                if (!triggeredEffects.ContainsKey(effect.ID))
                {
                    triggeredEffects[effect.ID] = 0;
                }

                triggeredEffects[effect.ID]++;
            }
        }
    }
}
