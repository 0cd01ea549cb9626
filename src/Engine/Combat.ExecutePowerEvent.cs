/*
 * Defines three combat events nested in Combat. One gathers the ticking effects when it is
 * created, then records the transfer amounts reported while they tick. One forwards a stored event
 * stage to the event director. One works out the whole outcome of a power execution when it is
 * constructed: targets, stagger, attacks, effect cancels and applications, summons, follow-ups,
 * overwatch and energy. It stores that outcome as a list of results, and Process later consumes
 * the pending cost and passes those results to combat.ExecutePower. Each event has a live
 * constructor taking a Combat and a context constructor whose fields are restored by Load, and
 * Save writes the same fields Load reads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Resources;
using UnityEngine;
using UnityEngine.Events;

namespace Peltetix.SRRW.Engine
{
    public partial class Combat : GameElement
    {
        public partial class EffectTicksEvent : CombatEvent
        {
            /// <summary>
            /// The list of ticking effects is fixed here: every effect on every unit in
            /// combat.units whose effect HasTick is added now, so effects gained after this event
            /// is created are not in TickEffects. The four transfer dictionaries start empty and
            /// are filled only through the Notify overrides while Process runs.
            /// </summary>
            public EffectTicksEvent(Combat combat)
                : base(combat)
            {
                this.tickEffects = new GameElementCollection<CombatUnitEffect>();
                this.HealthTransfers = new Dictionary<CombatUnitEffect, float>();
                this.ArmorTransfers = new Dictionary<CombatUnitEffect, float>();
                this.ShieldTransfers = new Dictionary<CombatUnitEffect, float>();
                this.EnergyTransfers = new Dictionary<CombatUnitEffect, float>();

                combat.units.ForEach(u =>
                {
                    u.Effects.ForEach(effect =>
                    {
                        if (effect.Effect.Effect.HasTick)
                        {
                            tickEffects.Add(effect);
                        }
                    });
                });
            }

            /// <summary>
            /// The transfer dictionaries are not assigned here, so they stay null until Load sets
            /// them from the save.
            /// </summary>
            public EffectTicksEvent(IGameContext context)
                : base(context)
            {
            }

            public override void Load(SRRWGameSave.GameElementSave save)
            {
                base.Load(save);

                // The cast uses as, so a save that is not a CombatEventSave yields null and the
                // first Load call after it throws a NullReferenceException.
                var combatSave = save as SRRWGameSave.CombatSave.CombatEventSave;
                tickEffects = combatSave.LoadTickEffects();
                HealthTransfers = combatSave.LoadHealthTransfers();
                ArmorTransfers = combatSave.LoadArmorTransfers();
                ShieldTransfers = combatSave.LoadShieldTransfers();
                EnergyTransfers = combatSave.LoadEnergyTransfers();
            }

            public override void Save(SRRWGameSave.GameElementSave save)
            {
                // Writes the same five collections that Load reads back, so a saved tick event
                // keeps both its effect list and any transfer amounts already recorded.
                base.Save(save);

                (save as SRRWGameSave.CombatSave.CombatEventSave).SaveTickEffects(tickEffects);
                (save as SRRWGameSave.CombatSave.CombatEventSave).SaveHealthTransfers(HealthTransfers);
                (save as SRRWGameSave.CombatSave.CombatEventSave).SaveArmorTransfers(ArmorTransfers);
                (save as SRRWGameSave.CombatSave.CombatEventSave).SaveShieldTransfers(ShieldTransfers);
                (save as SRRWGameSave.CombatSave.CombatEventSave).SaveEnergyTransfers(EnergyTransfers);
            }

            /// <summary>
            /// Callers get a read-only view, so the tick list can only change through the
            /// constructor or Load.
            /// </summary>
            public GameElementCollection<CombatUnitEffect>.ReadOnlyCollection TickEffects { get { return tickEffects.ReadOnly; } }
            public Dictionary<CombatUnitEffect, float> HealthTransfers { get; private set; }
            public Dictionary<CombatUnitEffect, float> ArmorTransfers { get; private set; }
            public Dictionary<CombatUnitEffect, float> ShieldTransfers { get; private set; }
            public Dictionary<CombatUnitEffect, float> EnergyTransfers { get; private set; }

            public override void Process()
            {
                // Ticking happens in the combat itself; the amounts it moves reach this event
                // through the Notify overrides below.
                combat.TickAllEffects();
            }

            public override void NotifyHealthTransfer(CombatUnitEffect effect, CombatUnit source, CombatUnit target, float amount)
            {
                // Keyed by effect alone with indexer assignment, so a second report for the same
                // effect overwrites the first and only the last amount is kept; source and target
                // are not stored.
                HealthTransfers[effect] = amount;
            }

            public override void NotifyArmorTransfer(CombatUnitEffect effect, CombatUnit source, CombatUnit target, float amount)
            {
                ArmorTransfers[effect] = amount;
            }

            public override void NotifyShieldTransfer(CombatUnitEffect effect, CombatUnit source, CombatUnit target, float amount)
            {
                ShieldTransfers[effect] = amount;
            }

            public override void NotifyEnergyTransfer(CombatUnitEffect effect, CombatUnit source, CombatUnit target, float amount)
            {
                EnergyTransfers[effect] = amount;
            }
        }

        public class EventTriggerEvent : CombatEvent
        {
            /// <summary>
            /// The stage handed to the event director when this event is processed; it is persisted
            /// through Save and Load.
            /// </summary>
            EventStage eventStage;

            public EventTriggerEvent(Combat combat, EventStage eventStage) : base(combat)
            {
                this.eventStage = eventStage;
            }

            public EventTriggerEvent(IGameContext context)
                : base(context)
            {
            }

            public override void Load(SRRWGameSave.GameElementSave save)
            {
                base.Load(save);

                var combatSave = save as SRRWGameSave.CombatSave.CombatEventSave;
                eventStage = combatSave.LoadEventStage();
            }

            public override void Save(SRRWGameSave.GameElementSave save)
            {
                base.Save(save);

                (save as SRRWGameSave.CombatSave.CombatEventSave).SaveEventStage(eventStage);
            }

            public override void Process()
            {
                // Does no combat work of its own; it only passes the stored stage to the game's
                // event director.
                Game.EventDirector.TriggerEvent(eventStage);
            }
        }

        public partial class ExecutePowerEvent : CombatEvent
        {
            private const int MAX_EFFECT_TRIGGER_COUNT = 1;
            private List<CombatPowerResult> results;
            private bool successfulExecution;
            private bool requiresInterstitial;
            private Dictionary<string, ActualUnitState> actualUnitState = new Dictionary<string, ActualUnitState>();

            /// <summary>
            /// The outcome, including all random rolls, is worked out once here at construction,
            /// not in Process, and Save persists it so a loaded event replays the same results. The
            /// stored flag is false only when CalculateResults found no target at all.
            /// </summary>
            public ExecutePowerEvent(Combat combat, CombatPowerExecution powerExecution) : base(combat)
            {
                this.powerExecution = powerExecution;
                this.results = new List<CombatPowerResult>();
                this.successfulExecution = CalculateResults(powerExecution, this.results);
            }

            public ExecutePowerEvent(IGameContext context)
                : base(context)
            {
            }

            public override void Load(SRRWGameSave.GameElementSave save)
            {
                base.Load(save);

                var combatSave = save as SRRWGameSave.CombatSave.CombatEventSave;
                // Restores the execution, the precomputed results and the flag, so Process after a
                // load works from the saved outcome without rolling again.
                powerExecution = combatSave.LoadPowerExecution();
                results = combatSave.LoadResults();
                successfulExecution = combatSave.LoadSuccessfulExecution();
            }

            public override void Save(SRRWGameSave.GameElementSave save)
            {
                base.Save(save);

                (save as SRRWGameSave.CombatSave.CombatEventSave).SavePowerExecution(powerExecution);
                (save as SRRWGameSave.CombatSave.CombatEventSave).SaveResults(results);
                (save as SRRWGameSave.CombatSave.CombatEventSave).SaveSuccessfulExecution(successfulExecution);
            }

            public CombatPowerExecution powerExecution { get; private set; }
            /// <summary>
            /// With InterstitialMode Default the answer comes from the requiresInterstitial field;
            /// with any other mode it is true only for ForcedOn, so ForcedOff or any other value
            /// gives false whatever the field holds.
            /// </summary>
            public bool RequiresInterstitial
            {
                get
                {
                    return powerExecution.power.Power.Power.InterstitialMode == Power.InterstitialModes.Default
                        ? requiresInterstitial
                        : powerExecution.power.Power.Power.InterstitialMode == Power.InterstitialModes.ForcedOn;
                }
            }

            public override void Process()
            {
                // Finds the first pending cost entry that is this power, or a combo power whose
                // FindComboLink returns this power, removes it and consumes its costs. The break
                // directly after Remove ends the foreach before the enumerator advances over the
                // changed collection, and it means at most one pending entry is paid per
                // execution.
                foreach (CombatUnitPower p in combat.pendingPowerCosts)
                {
                    if (p == powerExecution.power || (p.Power.IsComboPower && p.FindComboLink() == powerExecution.power))
                    {
                        combat.pendingPowerCosts.Remove(p);
                        p.ConsumeCosts();
                        break;
                    }
                }
                // The results passed here are the ones computed at construction or restored by
                // Load; nothing is recalculated at this point.
                combat.ExecutePower(powerExecution, successfulExecution, GetResults());
                if (powerExecution.power.Power.IsComboPower)
                {
                    PlayerProfile.Achievements.RecordExecuteCombo();
                }
            }

            public ReadOnlyCollection<CombatPowerResult> GetResults()
            {
                return results.AsReadOnly();
            }

            /// <summary>
            /// Builds the results in a fixed order: resolve targets, source stagger, the attacks,
            /// squad focus, source, ally and enemy cancels, queued applications, summons, on-use
            /// activations, effect results, tethering, vulnerability follow-ups, forced recoveries,
            /// suicide, move and retreat. Follow-up and overwatch powers reuse this method
            /// recursively. It returns false only when neither the chosen group nor any valid
            /// target group yields units; otherwise it returns true, so a critical hit does not
            /// affect the return value.
            /// </summary>
            bool CalculateResults(CombatPowerExecution powerExecution, List<CombatPowerResult> results, Dictionary<string, int> triggeredEffects = null)
            {
                List<EffectApplication> effectApplications = new List<EffectApplication>();
                List<EffectApplication> failedApplications = new List<EffectApplication>();
                List<ExploitedVulnerabilities> exploitedVulnerabilities = new List<ExploitedVulnerabilities>();
                List<CombatUnit> forceRecoveries = new List<CombatUnit>();

                // With no units in the chosen group, a random valid target group is used instead.
                // For Other and Self powers the execution is redirected to that group's first
                // unit, so later steps see the new target. If there is no valid group at all, the
                // method returns before adding any result.
                var units = powerExecution.GetTargetGroup().GetTargets(combat);
                UnitPower power = powerExecution.power.Power;
                if (units.Count == 0)
                {
                    var validTargets = powerExecution.power.GetValidTargets();
                    if (validTargets.Count > 0)
                    {
                        units = validTargets.RandomElement().GetTargets(combat);
                        if (power.Target == Power.PowerTarget.Other || power.Target == Power.PowerTarget.Self)
                        {
                            powerExecution.RedirectTarget(units[0]);
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

                // The change is clamped so stagger stays within 0 and StaggerMax, and only the
                // real difference is applied and reported. For example, current 3 with change +4
                // and max 5 gives Clamp(7) = 5, so the change is 2. Current 3 with change -5 gives
                // Clamp(-2) = 0, so the change is -3.
                if (power.SourceStaggerChange != 0 && !powerExecution.power.Unit.Unit.IsImmuneToStaggerChange)
                {
                    // Stagger is read through GetActualUnit, not from the unit directly, so
                    // changes already made during this calculation are taken into account.
                    int internalSourceStaggerValue = GetActualUnit(powerExecution.power.Unit).currentStagger;
                    int actualSourceStaggerChange = (internalSourceStaggerValue + power.sourceStaggerChange).Clamp(0, powerExecution.power.Unit.Unit.StaggerMax) - internalSourceStaggerValue;

                    ApplyStagger(powerExecution.power.Unit, actualSourceStaggerChange);
                    results.Add(CombatPowerResult.StaggerChange(powerExecution, powerExecution.power.Unit, actualSourceStaggerChange));
                }

                // Set to true when any attack lands a critical hit; it is used below only for the
                // squad focus bonus.
                bool successfulExecution = false;

                // Called once before any attack of this execution is calculated.
                powerExecution.ResetPowerRandomizer();

                // With more than one attack, each attack gets its own MultiAttack result whose
                // nested list collects that attack's per-target results. The loop stops early once
                // the caster's tracked health is 0 or less, for example after an overwatch reply
                // during an earlier attack. Any critical hit among the attacks marks the whole
                // execution as successful.
                if (power.NumAttacks > 1)
                {
                    for (int i = 0, n = power.NumAttacks; i < n; i++)
                    {
                        if (GetActualUnit(powerExecution.power.Unit).currentHealth <= 0)
                        {
                            break;
                        }

                        var multiResult = CombatPowerResult.MultiAttack(powerExecution);
                        // When no triggeredEffects dictionary was passed in, each attack gets a
                        // fresh one, so trigger counts do not carry from one attack to the next at
                        // the top level.
                        CalculateAttack(powerExecution, units, multiResult.multiAttackResults, effectApplications, failedApplications,
                            exploitedVulnerabilities, forceRecoveries, power, triggeredEffects ?? new Dictionary<string, int>(), true, out bool criticalHit);
                        results.Add(multiResult);
                        if (criticalHit)
                        {
                            successfulExecution = true;
                        }
                    }
                }
                else
                {
                    // A single attack writes its target results straight into the main list, and
                    // its critical flag becomes successfulExecution directly.
                    CalculateAttack(powerExecution, units, results, effectApplications, failedApplications, exploitedVulnerabilities,
                        forceRecoveries, power, triggeredEffects ?? new Dictionary<string, int>(), true, out successfulExecution);
                }

                // The critical bonus adds to the base gain, and only a positive total produces a
                // result. For example, a base of 1 and a critical bonus of 2 with a critical hit
                // gives 3, while a base of 0 with no critical hit adds nothing.
                int squadFocusGained = power.SquadFocusGained;
                if (successfulExecution)
                {
                    squadFocusGained += power.CriticalSquadFocusGained;
                }

                if (squadFocusGained > 0)
                {
                    results.Add(CombatPowerResult.GainSquadFocus(powerExecution, powerExecution.power.Unit, squadFocusGained));
                }

                // Effects are cancelled on the caster first by explicit effect, then by tag.
                power.SourceEffectsCancelled.ForEach(effect =>
                {
                    AddCancelEffectResult(results, powerExecution, powerExecution.power.Unit, effect);
                });
                if (power.CancelledSourceEffectTags.Count > 0)
                {
                    // Count is read again on every pass, unlike the cached n used elsewhere. After
                    // a match, i-- makes the loop examine the same index again, so the loop
                    // expects the cancelled entry to leave Effects at that position.
                    for (int i = 0; i < powerExecution.power.Unit.Effects.Count; i++)
                    {
                        var effect = powerExecution.power.Unit.Effects[i].Effect.Effect;
                        if (effect.EffectData.tagsHash.Overlaps(power.CancelledSourceEffectTags))
                        {
                            AddCancelEffectResult(results, powerExecution, powerExecution.power.Unit, effect);
                            i--;
                        }
                    }
                }

                // Applications are only sorted here into those the unit can take and those it
                // cannot. The effects are not applied yet, because the tether rule below needs the
                // complete failed list first.
                power.SourceEffectsApplied.ForEach(effect =>
                {
                    if (powerExecution.power.Unit.Unit.CanApplyEffect(effect))
                    {
                        effectApplications.Add(new EffectApplication
                        {
                            target = powerExecution.power.Unit,
                            effect = effect
                        });
                    }
                    else
                    {
                        failedApplications.Add(new EffectApplication
                        {
                            target = powerExecution.power.Unit,
                            effect = effect
                        });
                    }
                });

                // Ally cancels and ally applications skip the caster, which is handled separately,
                // while enemy cancels cover every unit in the opposition.
                power.AllyEffectsCancelled.ForEach(effect =>
                {
                    foreach (var unit in powerExecution.power.Unit.Allies.Units)
                    {
                        if (unit != powerExecution.power.Unit)
                        {
                            AddCancelEffectResult(results, powerExecution, unit, effect);
                        }
                    }
                });
                // Uses the same re-read Count and i-- pattern as the source tag cancel, run for
                // each ally other than the caster.
                if (power.CancelledAllyEffectTags.Count > 0)
                {
                    foreach (var unit in powerExecution.power.Unit.Allies.Units)
                    {
                        if (unit != powerExecution.power.Unit)
                        {
                            for (int i = 0; i < unit.Effects.Count; i++)
                            {
                                var effect = unit.Effects[i].Effect.Effect;
                                if (effect.EffectData.tagsHash.Overlaps(power.CancelledAllyEffectTags))
                                {
                                    AddCancelEffectResult(results, powerExecution, unit, effect);
                                    i--;
                                }
                            }
                        }
                    }
                }

                power.EnemyEffectsCancelled.ForEach(effect =>
                {
                    foreach (var unit in powerExecution.power.Unit.Opposition.Units)
                    {
                        AddCancelEffectResult(results, powerExecution, unit, effect);
                    }
                });
                // Uses the same index handling for every opposing unit, cancelling any effect
                // whose tags overlap the enemy tag set.
                if (power.CancelledEnemyEffectTags.Count > 0)
                {
                    foreach (var unit in powerExecution.power.Unit.Opposition.Units)
                    {
                        for (int i = 0; i < unit.Effects.Count; i++)
                        {
                            var effect = unit.Effects[i].Effect.Effect;
                            if (effect.EffectData.tagsHash.Overlaps(power.CancelledEnemyEffectTags))
                            {
                                AddCancelEffectResult(results, powerExecution, unit, effect);
                                i--;
                            }
                        }
                    }
                }

                // Each ally except the caster is tested with CanApplyEffect and sorted into the
                // applied or failed list, the same way as the caster's own effects.
                power.AllyEffectsApplied.ForEach(effect =>
                {
                    foreach (var unit in powerExecution.power.Unit.Allies.Units)
                    {
                        if (unit != powerExecution.power.Unit)
                        {
                            if (unit.Unit.CanApplyEffect(effect))
                            {
                                effectApplications.Add(new EffectApplication
                                {
                                    target = unit,
                                    effect = effect
                                });
                            }
                            else
                            {
                                failedApplications.Add(new EffectApplication
                                {
                                    target = unit,
                                    effect = effect
                                });
                            }
                        }
                    }
                });

                // Makes up to SummonMax attempts, each with a randomly picked unit id. Positions
                // taken earlier in this loop are passed to GetSummonPosition so they are not
                // handed out twice. The first attempt that finds no position stops the loop, so
                // with SummonMax 3 and a failure on the second try only one summon is produced.
                if (power.SummonUnitIDs.Count > 0)
                {
                    var summonPositions = new HashSet<Position>();
                    for (int i = 0, n = power.SummonMax; i < n; i++)
                    {
                        var summonUnitId = power.SummonUnitIDs.RandomElement();
                        if (combat.GetSummonPosition(powerExecution.power.Unit, summonUnitId, summonPositions, out Position summonPosition))
                        {
                            results.Add(CombatPowerResult.Summon(powerExecution, summonUnitId, summonPosition));
                            summonPositions.Add(summonPosition);
                        }
                        else
                        {
                            break;
                        }
                    }
                }

                // Activates and deactivates on-use powers when this use reaches the configured
                // count. For example, with a configured count of 3 and two earlier uses, 2 + 1 >=
                // 3 fires now. A configured count of 0 or 1 fires on every use.
                if (powerExecution.power.OnUseActivationCount + 1 >= power.Power.PowerData.onUseActivationCount)
                {
                    for (int i = 0, n = power.ActivatesPowersOnUse.Count; i < n; i++)
                    {
                        results.Add(CombatPowerResult.ActivatePower(powerExecution, powerExecution.power.Unit, power.ActivatesPowersOnUse[i]));
                    }
                    for (int i = 0, n = power.DeactivatesPowersOnUse.Count; i < n; i++)
                    {
                        results.Add(CombatPowerResult.DeactivatePower(powerExecution, powerExecution.power.Unit, power.DeactivatesPowersOnUse[i]));
                    }
                }

                // When TetherAllEffects is set, a single failed application cancels every other
                // application of this execution. Otherwise each successful application first
                // raises OnEffectApplied and then gets an ApplyEffect result.
                if (!powerExecution.power.Power.TetherAllEffects || failedApplications.Count == 0)
                {
                    for (int i = 0, n = effectApplications.Count; i < n; i++)
                    {
                        combat.OnEffectApplied.Invoke(effectApplications[i].target, effectApplications[i].effect, powerExecution.power.Unit, powerExecution);
                        results.Add(CombatPowerResult.ApplyEffect(powerExecution, effectApplications[i].target, effectApplications[i].effect));
                    }
                }

                // Links every tethered effect to every other one in both directions, skipping only
                // itself, so n effects make n*(n-1) AddTetheredEffect calls.
                for (int i = 0, n = powerExecution.TetheredEffects.Count; i < n; i++)
                {
                    for (int j = 0, m = powerExecution.TetheredEffects.Count; j < m; j++)
                    {
                        if (i != j)
                        {
                            powerExecution.TetheredEffects[i].AddTetheredEffect(powerExecution.TetheredEffects[j]);
                        }
                    }
                }

                // Each exploited vulnerability that has a follow-up power builds a new power for
                // the caster aimed at the vulnerable unit. Its results are appended flat into this
                // same list, unlike overwatch results, which are nested, and its return value is
                // ignored.
                for (int i = 0, n = exploitedVulnerabilities.Count; i < n; i++)
                {
                    var followUpPower = exploitedVulnerabilities[i].vulnerability.FollowUpPower;
                    if (followUpPower != null)
                    {
                        var followUp = new CombatUnitPower(combat, powerExecution.power.Unit, new UnitPower(powerExecution.power.Unit.Unit, followUpPower));
                        var followUpExecution = new CombatPowerExecution(combat, followUp, exploitedVulnerabilities[i].target, powerExecution.scheduleTime, false, false, true);
                        CalculateResults(followUpExecution, results, triggeredEffects);
                    }
                }

                // Forced recoveries are applied to the units themselves, not recorded as results,
                // and only after every attack and follow-up has been calculated.
                foreach (var r in forceRecoveries)
                {
                    r.ForceRecover();
                }

                // For a suicide power, earlier Damage results aimed at the caster are removed,
                // walking backwards so RemoveAt does not shift entries that have not been checked
                // yet, and one SUICIDAL_DAMAGE result is added instead. Only top-level entries are
                // scanned, so damage nested in MultiAttack or Overwatch results stays.
                if (power.IsSuicide)
                {
                    for (int i = results.Count - 1; i >= 0; i--)
                    {
                        if (results[i].type == CombatPowerResult.Type.Damage && results[i].target == powerExecution.power.Unit)
                        {
                            results.RemoveAt(i);
                        }
                    }
                    Dictionary<string, float> internalDamageValues = new Dictionary<string, float>();
                    bool die = ApplyDamage(powerExecution.power.Unit, SUICIDAL_DAMAGE, internalDamageValues);
                    results.Add(CombatPowerResult.Damage(powerExecution, powerExecution.power.Unit, SUICIDAL_DAMAGE, 0f, internalDamageValues, 0f, 0f,
                        SUICIDAL_DAMAGE, 0f, SUICIDAL_DAMAGE, false, false, 0f, 0f, false, false, false, die, false, null, false, false, null, false));
                }

                // A Move result is added only when GetMovePosition reports a position for the
                // power's MoveSource.
                if (combat.GetMovePosition(powerExecution.power.Unit, power.MoveSource, out Position movePosition))
                {
                    results.Add(CombatPowerResult.Move(powerExecution, powerExecution.power.Unit, movePosition));
                }

                if (power.Retreat)
                {
                    results.Add(CombatPowerResult.Retreat(powerExecution, powerExecution.power.Unit));
                }

                return true;
            }

            /// <summary>
            /// Rolls damage, armor, interrupt and time values once per attack and passes the same
            /// rolled values to every target hit by that attack. It then gives overwatch effects on
            /// the attacker a chance to reply and adjusts energy on targets whose energy type
            /// matches. criticalHit reports whether any target took a critical hit.
            /// </summary>
            void CalculateAttack(CombatPowerExecution powerExecution, List<CombatUnit> targets, List<CombatPowerResult> results, List<EffectApplication> effectApplications,
                List<EffectApplication> failedApplications, List<ExploitedVulnerabilities> exploitedVulnerabilities, List<CombatUnit> forceRecoveries,
                UnitPower power, Dictionary<string, int> triggeredEffects, bool allowStagger, out bool criticalHit)
            {
                float damage = 0f, firstStrikeDamageBonus = 0f, armorDamage = 0f, interruptDamage = 0f, timeDamage = 0;
                if (power.DamageMax > 0)
                {
                    // DamageMin and DamageMax are percentages of the unit's Damage. For example,
                    // Damage 50 with a range of 80 to 120 gives a roll between 40 and 60.
                    // Flat-damage return fire fixes the base at 100, so the range is then read as
                    // plain numbers.
                    float attackPower = powerExecution.power.Unit.Unit.Damage;
                    if (powerExecution.isReturnFire && powerExecution.power.ReturnFireEffect.Effect.Effect.ReturnFireSource == Effect.ReturnFireSourceType.FlatDamage)
                    {
                        attackPower = 100;
                    }
                    float minDamage = attackPower * power.DamageMin * 0.01f;
                    float maxDamage = attackPower * power.DamageMax * 0.01f;

                    damage = UnityEngine.Random.Range(minDamage, maxDamage);
                    // The first strike bonus is a percentage of the rolled damage from the game
                    // rules, so a roll of 50 with a rule value of 20 gives 10. When DamageMax is
                    // not above 0, all of these values stay 0.
                    firstStrikeDamageBonus = damage * Game.Rules.firstStrikeDamageBonus * 0.01f;
                    armorDamage = UnityEngine.Random.Range(power.ArmorDamageMin, power.ArmorDamageMax);
                    interruptDamage = UnityEngine.Random.Range(power.InterruptDamageMin, power.InterruptDamageMax);
                    timeDamage = power.TimeDamage;
                }

                // A random-target power hits only one unit per attack. For player units the index
                // comes from the integer UnityEngine.Random.Range, whose upper bound is exclusive,
                // giving 0 to Count - 1. Other units draw from the execution's own randomizer.
                if (power.Target == Power.PowerTarget.Random || power.Target == Power.PowerTarget.OtherRandom)
                {
                    CombatUnit target;
                    if (powerExecution.power.Unit.IsPlayerUnit)
                    {
                        int index = UnityEngine.Random.Range(0, targets.Count);
                        target = targets[index];
                    }
                    else //ExecutePower actually has the random number internally
                    {
                        target = powerExecution.GetNextRandomTarget(targets);
                    }
                    CalculateAgainstTarget(powerExecution, targets, results, effectApplications, failedApplications, exploitedVulnerabilities, forceRecoveries,
                        triggeredEffects, target, power, damage, firstStrikeDamageBonus, armorDamage, interruptDamage, timeDamage, allowStagger, out criticalHit);
                }
                else
                {
                    // Every target is calculated in turn with the same rolled values, and the
                    // attack counts as critical if any single target took a critical hit.
                    criticalHit = false;

                    for (int i = 0, n = targets.Count; i < n; i++)
                    {
                        CalculateAgainstTarget(powerExecution, targets, results, effectApplications, failedApplications, exploitedVulnerabilities,
                            forceRecoveries, triggeredEffects, targets[i], power, damage, firstStrikeDamageBonus, armorDamage, interruptDamage, timeDamage,
                            allowStagger, out bool localCritical);
                        if (localCritical)
                        {
                            criticalHit = true;
                        }
                    }
                }

                // Overwatch only answers powers that deal damage. CanTriggerEffect and
                // CountTriggerEffect share the triggeredEffects dictionary that is also passed
                // into the recursive CalculateResults, so triggers made inside the overwatch's own
                // calculation count toward the same tally.
                if (power.DamageMax > 0)
                {
                    for (int i = 0, n = powerExecution.power.Unit.Unit.OverwatchEffects.Count; i < n; i++)
                    {
                        var overwatchEffect = powerExecution.power.Unit.Unit.OverwatchEffects[i];
                        if (CanTriggerEffect(overwatchEffect, triggeredEffects))
                        {
                            CountTriggerEffect(overwatchEffect, triggeredEffects);

                            var overwatchPower = Game.GetPower(overwatchEffect.Effect.EffectData.overwatchPower);
                            // The replying unit is the source of the effect with this ID among the
                            // attacker's effects. Its overwatch power is aimed back at the
                            // attacker, and its results are nested in an Overwatch result only
                            // when that calculation found a target.
                            var overwatchUnit = powerExecution.power.Unit.Effects[overwatchEffect.ID].SourceUnit;
                            // If Overwatch Unit is dying, don't let it trigger its overwatch
                            if (GetActualUnit(overwatchUnit).currentHealth > 0)
                            {
                                var overwatch = new CombatUnitPower(combat, overwatchUnit, new UnitPower(overwatchUnit.Unit, overwatchPower), true, null, powerExecution.power.Unit.Effects[overwatchEffect.ID]);
                                var overwatchExecution = new CombatPowerExecution(combat, overwatch, powerExecution.power.Unit, powerExecution.scheduleTime, false, true, false);
                                List<CombatPowerResult> overwatchResults = new List<CombatPowerResult>();
                                if (CalculateResults(overwatchExecution, overwatchResults, triggeredEffects))
                                {
                                    results.Add(CombatPowerResult.Overwatch(powerExecution, overwatchExecution, overwatchResults));
                                }
                            }
                        }
                    }
                }

                // Only targets whose energy type equals the power's EnergyTargetType are touched,
                // and energy damage and energy gain are computed and reported separately.
                if (power.EnergyTargetType != null)
                {
                    for (int i = 0, n = targets.Count; i < n; i++)
                    {
                        if (power.EnergyTargetType == targets[i].Unit.EnergyType)
                        {
                            if (power.EnergyDamagePercent != 0f || power.EnergyDamageAbsolute != 0f)
                            {
                                // The delta is a percentage of maximum energy plus a flat amount,
                                // rounded up or down depending on the energy type. It is then
                                // clamped so energy stays between 0 and its maximum. For example,
                                // max 10, current 3 and -50 percent gives -5, which the clamp
                                // limits to -3.
                                float energyDelta = targets[i].Unit.MaximumEnergy * power.EnergyDamagePercent * 0.01f + power.EnergyDamageAbsolute;
                                energyDelta = power.EnergyTargetType.roundUp ? energyDelta.Ceil() : energyDelta.Floor();
                                energyDelta = energyDelta.Clamp(-targets[i].Unit.CurrentEnergy, targets[i].Unit.MaximumEnergy - targets[i].Unit.CurrentEnergy);
                                ApplyEnergyDelta(targets[i], energyDelta);
                                results.Add(CombatPowerResult.EnergyDamage(powerExecution, targets[i], energyDelta));
                            }

                            if (power.EnergyGainPercent != 0f || power.EnergyGainAbsolute != 0f)
                            {
                                // Energy gain is worked out the same way as energy damage:
                                // percentage plus flat amount, rounding by energy type, then the
                                // clamp to the range 0 to maximum.
                                float energyDelta = targets[i].Unit.MaximumEnergy * power.EnergyGainPercent * 0.01f + power.EnergyGainAbsolute;
                                energyDelta = power.EnergyTargetType.roundUp ? energyDelta.Ceil() : energyDelta.Floor();
                                energyDelta = energyDelta.Clamp(-targets[i].Unit.CurrentEnergy, targets[i].Unit.MaximumEnergy - targets[i].Unit.CurrentEnergy);
                                ApplyEnergyDelta(targets[i], energyDelta);
                                results.Add(CombatPowerResult.EnergyGain(powerExecution, targets[i], energyDelta));
                            }
                        }
                    }
                }
            }
        }
    }
}
