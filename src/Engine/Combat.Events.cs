/*
 * Holds the combat event classes: one part of the power execution event that works out and applies
 * a hit against one target, plus the small events that round out a combat turn. Damage runs
 * through a fixed pipeline: first strike, reflection, vulnerabilities, defense, energy transfer
 * and absorption, shield, effect armor then base armor, elemental damage and its energy handling,
 * and finally health. Every read and write of a target's health, armor, shield, energy, stagger,
 * time and execution flag goes through a per-unit shadow state, created on first use from the
 * unit's live values and kept in actualUnitState by unit ID, so later hits in the same execution
 * see earlier ones. The other events mostly hand Process off to the combat, a unit, a team or its
 * AI, and persist their fields through CombatEventSave in matching Load and Save pairs.
 */
using System;
using System.Collections.Generic;
using Peltetix.SRRW.Engine.Camaraderie;

namespace Peltetix.SRRW.Engine
{
    public partial class Combat : GameElement
    {
        /// <summary>
        /// A power is being executed
        /// </summary>
        public partial class ExecutePowerEvent : CombatEvent
        {
            /// <summary>
            /// Calculates the amount of damage to apply to a specific target
            /// </summary>
            private float CalculateDamageAgainstTarget(List<CombatPowerResult> results, UnitPower power, CombatUnit target, float sourceDamage, bool criticalHit, ref float criticalDamage, float firstStrikeDamageBonus, float armorDamage, ref bool firstStrike, ref float reflectedDamage, ref float totalDamageThroughShield, ref float totalDamageThroughArmor, ref float targetShieldDamage, ref float targetBaseArmorDamage, ref float targetTotalArmorDamage, ref bool shieldsDowned, ref bool armorBroken, ref Dictionary<string, float> elementalDamage, ref List<Effect> elementalEffects, ref List<Vulnerability> vulnerabilities, ref float vulnerabilityInterruptDamageBonusPercent, ref float vulnerabilityTimeDamageBonusPercent)
            {
                // Start from the power's base modifiers; a critical hit adds its critical
                // counterparts on top of each one rather than replacing it.
                float healthDamageModifierPercent = power.HealthDamageModPercent;
                float armorPiercingPercent = power.ArmorPiercingPercent;
                float armorPiercingAbsoluteBonus = power.ArmorPiercingAbsolute;
                float shieldPiercingPercent = power.ShieldPiercingPercent;
                float shieldDamageModifierPercent = power.ShieldDamageModPercent;
                // The copy lets critical vulnerabilities be appended below without changing the
                // collection that power.Vulnerabilities returns.
                List<Vulnerability> vulnerabilities2 = new List<Vulnerability>(power.Vulnerabilities);
                if (criticalHit)
                {
                    healthDamageModifierPercent += power.CriticalHealthDamageModPercent;
                    armorPiercingPercent += power.CriticalArmorPiercingPercent;
                    armorPiercingAbsoluteBonus += power.CriticalArmorPiercingAbsolute;
                    shieldPiercingPercent += power.CriticalShieldPiercingPercent;
                    shieldDamageModifierPercent += power.CriticalShieldDamageModPercent;
                    vulnerabilities2.AddRange(power.CriticalVulnerabilities);
                }
                float totalDamage = sourceDamage;
                // Short-circuit order matters: when the power has NoFirstStrike,
                // ConsumeFirstStrike is never called, so the target keeps its first strike
                // susceptibility for a later hit.
                firstStrike = !power.NoFirstStrike && ConsumeFirstStrike(target);
                if (firstStrike)
                    totalDamage += firstStrikeDamageBonus;
                /// reflect
                reflectedDamage = totalDamage * (target.Unit.ReflectDamage * 0.01f);
                if (target.Unit.ReflectDamageReduction > 0f) totalDamage *= 1f - (target.Unit.ReflectDamageReduction * 0.01f);
                /// vulnerabilities
                float vulnerabilityBonusPercent = 100f;
                string difficulty = Game.GetCurrentDifficulty().id;
                for (int i = 0, n = vulnerabilities2.Count; i < n; i++)
                {
                    bool valid = false;
                    // A vulnerability counts only when it has no difficulty restriction or lists
                    // the current difficulty id, and then only if the target has its effect
                    // directly or any target effect carries a tag in the vulnerability's tag set.
                    if (!vulnerabilities2[i].VulnerabilityData.HasDifficultyRestrictions || vulnerabilities2[i].VulnerabilityData.ValidDifficulties.Contains(difficulty))
                    {
                        if (target.Unit.HasEffect(vulnerabilities2[i].Effect))
                        {
                            valid = true;
                        }
                        else if (vulnerabilities2[i].VulnerabilityData.effectsByTagHash.Count > 0)
                        {
                            foreach (UnitEffect unitEffect in target.Unit.Effects)
                            {
                                if (vulnerabilities2[i].VulnerabilityData.effectsByTagHash.Overlaps(unitEffect.Effect.EffectData.tagsHash))
                                {
                                    valid = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (valid)
                    {
                        vulnerabilityBonusPercent += vulnerabilities2[i].VulnerabilityData.modDamagePercent;
                        // The interrupt and time bonuses are added to whatever the caller passed
                        // in; they are not reset here.
                        vulnerabilityInterruptDamageBonusPercent += vulnerabilities2[i].VulnerabilityData.modInterruptDamagePercent;
                        vulnerabilityTimeDamageBonusPercent += vulnerabilities2[i].VulnerabilityData.modTimeDamagePercent;
                        // Each exploited vulnerability is appended to the caller's list so it can
                        // be reported with the hit.
                        vulnerabilities.Add(vulnerabilities2[i]);
                    }
                }
                totalDamage *= (vulnerabilityBonusPercent * 0.01f);
                /// defense
                totalDamage *= 1f - target.Unit.Defense * 0.01f;
                /// critical damage
                float criticalShare = criticalDamage / sourceDamage;
                float energyDamage = 0;
                if (target.Unit.EnergyType != null)
                {
                    // Each transfer effect with a non-zero rate moves energy proportional to
                    // damage but, unlike absorption, leaves totalDamage unchanged; e.g. damage 80,
                    // rate 50 and conversion ratio 0.5 give a delta of 20 before rounding and
                    // clamping.
                    if (target.Unit.EnergyDamageTransferEffects.Count > 0) // transfer damage
                    {
                        foreach (UnitEffect unitEffect in target.Unit.EnergyDamageTransferEffects)
                        {
                            if (unitEffect.Effect.EffectData.energyDamageTransfer != 0f)
                            {
                                // Current energy is reread for each effect because the previous
                                // ApplyEnergyDelta already changed it, and the clamp then keeps
                                // the running energy between 0 and the unit's maximum.
                                float currentEnergy = GetActualUnit(target).currentEnergy; // get current before applying changes
                                float energyDelta = totalDamage * unitEffect.Effect.EffectData.energyDamageTransfer * 0.01f * unitEffect.Effect.EffectData.energyDamageConversionRatio; // energy lost on side of effect
                                // The energy type decides the rounding: roundUp takes the ceiling,
                                // otherwise the floor.
                                energyDelta = target.Unit.EnergyType.roundUp ? energyDelta.Ceil() : energyDelta.Floor();
                                energyDelta = energyDelta.Clamp(-currentEnergy, target.Unit.MaximumEnergy - currentEnergy);
                                ApplyEnergyDelta(target, energyDelta); // lose energy to do damage
                                energyDamage += energyDelta; // get added to total health damage
                                results.Add(CombatPowerResult.EnergyGain(powerExecution, target, energyDelta));
                            }
                        }
                    }
                    if (target.Unit.EnergyDamageAbsorptionEffects.Count > 0) // absorb energy
                    {
                        foreach (UnitEffect unitEffect in target.Unit.EnergyDamageAbsorptionEffects)
                        {
                            if (unitEffect.Effect.EffectData.energyDamageAbsorption != 0f)
                            {
                                float currentEnergy = GetActualUnit(target).currentEnergy; // get current before applying changes
                                float energyDelta = totalDamage * unitEffect.Effect.EffectData.energyDamageAbsorption * 0.01f * unitEffect.Effect.EffectData.energyDamageConversionRatio; // energy gained on side of effect
                                energyDelta = target.Unit.EnergyType.roundUp ? energyDelta.Ceil() : energyDelta.Floor();
                                energyDelta = energyDelta.Clamp(-currentEnergy, target.Unit.MaximumEnergy - currentEnergy);
                                ApplyEnergyDelta(target, energyDelta); // gain energy from damage
                                energyDamage += energyDelta; // get added to total health damage
                                // Only the energy actually absorbed comes off the damage,
                                // converted back through the ratio; e.g. damage 100, absorption 30
                                // and ratio 2 give 60, but with 20 of 50 energy the clamp allows
                                // 30, so damage drops by 15 to 85.
                                totalDamage -= (Math.Abs(energyDelta) / unitEffect.Effect.EffectData.energyDamageConversionRatio); // remove damage after energy threshold
                                results.Add(CombatPowerResult.EnergyDamage(powerExecution, target, energyDelta));
                            }
                        }
                    }
                }
                ///// shield
                float currentShield = GetActualUnit(target).currentShield;
                float originalDamage = totalDamage;
                float shieldPiercingDamage = totalDamage * shieldPiercingPercent.Clamp(0f, 100f) * 0.01f;
                float shieldedDamage = totalDamage - shieldPiercingDamage;
                float shieldDamageBase = (shieldedDamage - currentShield).ClampMin(0f);
                // Shield damage is computed from the whole shielded portion with the modifier and
                // ShieldDefense, capped at the current shield; it is only returned through the ref
                // parameter and is not subtracted from the shadow state here.
                targetShieldDamage = (shieldedDamage * (1f + shieldDamageModifierPercent * 0.01f) * (1f - (target.Unit.ShieldDefense * 0.01f))).ClampMax(currentShield);
                // The shield counts as downed only if there was some shield to begin with, so a
                // target with none never reports it.
                shieldsDowned = currentShield > 0f && targetShieldDamage >= currentShield;
                totalDamageThroughShield = shieldPiercingDamage + shieldDamageBase;
                totalDamage = totalDamageThroughShield;
                // The fraction of damage that got past the shield scales the armor damage below;
                // zero incoming damage gives 0, so no armor damage either.
                float damageThroughShieldPercent = originalDamage > 0 ? totalDamage / originalDamage : 0f;
                ///// armor
                targetTotalArmorDamage = 0f;
                // Armor damage is reduced by the same share the shield let through and then by
                // ArmorDefense; e.g. 40 armor damage with half getting through and ArmorDefense 25
                // becomes 15.
                float armorDamage2 = (armorDamage * damageThroughShieldPercent) * (1f - (target.Unit.ArmorDefense * 0.01f));
                float additionalArmor = 0f;
                // Armor granted by effects takes armor damage before the unit's base armor.
                if (target.Unit.ArmorGainingEffects.Count > 0) // armor gaining effects first
                {
                    // Order: effects that expire come before those that do not, the sooner expiry
                    // first, and ties among non-expiring effects fall back to effect ID.
                    List<UnitEffect> armorGainingEffects = target.Unit.ArmorGainingEffects.GetSortedList((x, y) =>
                    {
                        CombatUnitEffect effectX = target.Effects[x.ID];
                        CombatUnitEffect effectY = target.Effects[y.ID];
                        if (effectX.HasExpiry && effectY.HasExpiry) return effectX.ExpiresOn.CompareTo(effectY.ExpiresOn);
                        if (effectY.HasExpiry) return 1;
                        if (effectX.HasExpiry) return -1;
                        return effectX.ID.CompareTo(effectY.ID);
                    });
                    for (int i = 0, n = armorGainingEffects.Count; i < n; i++) // in order of expiration first
                    {
                        UnitEffect unitEffect2 = armorGainingEffects[i];
                        CombatUnitEffect eUnit = target.Effects[unitEffect2.ID];
                        // additionalArmor sums only the effects reached before the armor damage
                        // runs out, so later effects in the sorted list are not counted.
                        additionalArmor += eUnit.CurrentArmor;
                        // Each effect takes at most its own current armor; the rest carries to the
                        // next effect and then to base armor.
                        float damageToEffect = armorDamage2.ClampMax(eUnit.CurrentArmor);
                        // Effect armor damage is reported to the combat and the results list
                        // instead of being stored in the shadow state.
                        combat.OnEffectArmorDamageApplied(target, eUnit.Effect.Effect, powerExecution.power.Unit, damageToEffect);
                        results.Add(CombatPowerResult.ArmorEffectDamage(powerExecution, eUnit, damageToEffect));
                        armorDamage2 -= damageToEffect;
                        targetTotalArmorDamage += damageToEffect;
                        if (armorDamage2 <= 0f) break;
                    }
                }
                // Base armor is read before the damage below is applied, so armorBroken can tell
                // whether the target had any to lose.
                float currentArmor = GetActualUnit(target).currentArmor;
                // Only what is left after the effects reaches base armor, and ApplyBaseArmorDamage
                // caps it at the armor actually present.
                targetBaseArmorDamage = ApplyBaseArmorDamage(target, armorDamage2.ClampMin(0f));
                targetTotalArmorDamage += targetBaseArmorDamage;
                // Piercing is a clamped 0 to 100 percent share plus a non-negative flat amount,
                // never more than the damage itself; e.g. 50 damage, 20% and 5 absolute pierce 15
                // and leave 35 armored.
                float armorPiercingDamage = (totalDamage * armorPiercingPercent.Clamp(0f, 100f) * 0.01f + armorPiercingAbsoluteBonus.ClampMin(0f)).ClampMax(totalDamage);
                float armoredDamage = totalDamage - armorPiercingDamage;
                // The unit's computed armor value with its live base armor swapped for the shadow
                // value, so base armor lost earlier in this execution counts; e.g. computed 60,
                // live 40, shadow 25 gives 45.
                float armorTotal = (target.CalculateCurrentArmorValue() - target.Unit.CurrentArmor + GetActualUnit(target).currentArmor).ClampMin(0f);
                // Armor acts as a threshold: armored damage above the armor total passes, and this
                // step does not itself deplete armor; e.g. 35 armored against 45 armor passes
                // nothing.
                float unabsorbedDamage = (armoredDamage - armorTotal).ClampMin(0f);
                // Armor counts as broken when the target had effect or base armor at the start of
                // this step and the armor total is now zero.
                armorBroken = ((additionalArmor > 0f || currentArmor > 0f) && armorTotal == 0f);
                totalDamageThroughArmor = armorPiercingDamage + unabsorbedDamage;
                totalDamage = totalDamageThroughArmor;
                ///// elements
                for (int i = 0, n = power.ElementalTypes.Count; i < n; i++)
                {
                    ElementalType elementalType = power.ElementalTypes[i];
                    float damage = power.GetElementalDamage(elementalType);
                    float resistance = target.Unit.GetElementalResistance(elementalType);
                    damage = (damage - resistance).ClampMin(0f);
                    if (damage > 0f)
                    {
                        // Amounts are summed into the caller's dictionary per type ID, and the
                        // element's effects are queued only when some damage gets through
                        // resistance.
                        if (!elementalDamage.ContainsKey(elementalType.ID)) elementalDamage[elementalType.ID] = 0f;
                        elementalDamage[elementalType.ID] += damage;
                        GameElementCollection<Effect> eEffects = power.GetElementalEffects(elementalType);
                        for (int eIndex = 0, eEnd = eEffects.Count; eIndex < eEnd; eIndex++) elementalEffects.Add(eEffects[eIndex]);
                    }
                }
                if (target.Unit.EnergyType != null)
                {
                    /// target elementals to energy
                    List<string> elemKeys = new List<string>(elementalDamage.Keys);
                    if (target.Unit.EnergyDamageTransferEffects.Count > 0) // transfer damage
                    {
                        foreach (string elemKey in elemKeys)
                        {
                            ElementalType elemType = Game.GetElementalType(elemKey);
                            float elemDamage = elementalDamage[elemKey];
                            foreach (UnitEffect unitEffect in target.Unit.EnergyDamageTransferEffects)
                            {
                                // An energy effect handles an element only if that element is
                                // among its listed types, and its rate is looked up per element.
                                if (unitEffect.Effect.EnergyElementalDamageTransferTypes.Has(elemType))
                                {
                                    float currentEnergy = GetActualUnit(target).currentEnergy; // get current before applying changes
                                    float energyDelta = elemDamage * unitEffect.Effect.GetEnergyElementalDamageTransfer(elemType) * 0.01f * unitEffect.Effect.EffectData.energyDamageConversionRatio; // energy lost on side of effect
                                    energyDelta = target.Unit.EnergyType.roundUp ? energyDelta.Ceil() : energyDelta.Floor();
                                    energyDelta = energyDelta.Clamp(-currentEnergy, target.Unit.MaximumEnergy - currentEnergy);
                                    ApplyEnergyDelta(target, energyDelta); // lose energy to do damage
                                    energyDamage += energyDelta; // get added to total health damage
                                }
                            }
                        }
                    }
                    if (target.Unit.EnergyDamageAbsorptionEffects.Count > 0) // absorb energy
                    {
                        foreach (string elemKey in elemKeys)
                        {
                            ElementalType elemType = Game.GetElementalType(elemKey);
                            float elemDamage = elementalDamage[elemKey];
                            foreach (UnitEffect unitEffect in target.Unit.EnergyDamageAbsorptionEffects)
                            {
                                if (unitEffect.Effect.EnergyElementalDamageAbsorptionTypes.Has(elemType))
                                {
                                    float currentEnergy = GetActualUnit(target).currentEnergy; // get current before applying changes
                                    float energyDelta = elemDamage * unitEffect.Effect.GetEnergyElementalDamageAbsorption(elemType) * 0.01f * unitEffect.Effect.EffectData.energyDamageConversionRatio; // energy gained on side of effect
                                    energyDelta = target.Unit.EnergyType.roundUp ? energyDelta.Ceil() : energyDelta.Floor();
                                    energyDelta = energyDelta.Clamp(-currentEnergy, target.Unit.MaximumEnergy - currentEnergy);
                                    ApplyEnergyDelta(target, energyDelta); // gain energy from damage
                                    energyDamage += energyDelta; // get added to total health damage
                                    // Absorption takes the absorbed energy, converted back through
                                    // the ratio, off this element's damage, and the reduced amount
                                    // is written back once all effects are done.
                                    elemDamage -= (Math.Abs(energyDelta) / unitEffect.Effect.EffectData.energyDamageConversionRatio);
                                }
                            }
                            elementalDamage[elemKey] = elemDamage;
                        }
                    }
                }
                /// health
                float targetHealthDamage = totalDamage * (1f + healthDamageModifierPercent * 0.01f) * (1f - target.Unit.HealthDefense * 0.01f);
                // The critical share is reapplied to everything dealt here; with share 0.3 and 50
                // health, 10 armor and 20 shield damage, criticalDamage becomes 24.
                criticalDamage = (targetHealthDamage + targetTotalArmorDamage + targetShieldDamage) * criticalShare;
                return targetHealthDamage;// combined health damage
            }
            /// <summary>
            /// Apply health damage
            /// Return whether unit was killed
            /// </summary>
            private bool ApplyDamage(CombatUnit unit, float damage, Dictionary<string, float> elementalDamage)
            {
                // Elemental amounts are added to the health damage so the kill check uses the
                // combined total.
                ActualUnitState unitState = GetActualUnit(unit);
                float total = damage;
                foreach (KeyValuePair<string, float> elemental in elementalDamage) total += elemental.Value;
                // The kill check uses less than or equal, so damage exactly equal to remaining
                // health kills; e.g. health 30 with 20.4 plus 10 elemental kills, and the setter
                // stores 0.
                bool isUnitKilled = unitState.currentHealth <= total;
                unitState.currentHealth -= total;
                return isUnitKilled;
            }
            /// <summary>
            /// Apply armor damage
            /// Return how much was actually applied
            /// </summary>
            private float ApplyBaseArmorDamage(CombatUnit unit, float armorDamage)
            {
                ActualUnitState unitState = GetActualUnit(unit);
                // Applied damage is capped at the armor present; because the setter rounds, e.g.
                // armor 10 with 3.6 damage returns 3.6 while the stored armor becomes 6.
                float applied = armorDamage.ClampMax(unitState.currentArmor);
                unitState.currentArmor -= applied;
                return applied;
            }
            /// <summary>
            /// Apply shield damage
            /// </summary>
            private void ApplyShieldDamage(CombatUnit unit, float shieldDamage)
            {
                // The shield setter clamps at 0 and rounds, so damage beyond the shield is
                // dropped.
                GetActualUnit(unit).currentShield -= shieldDamage;
            }
            /// <summary>
            /// Apply energy damage
            /// </summary>
            private void ApplyEnergyDelta(CombatUnit unit, float energyDelta)
            {
                // No bounds are enforced here; callers clamp the delta against current and maximum
                // energy first.
                GetActualUnit(unit).currentEnergy += energyDelta;
            }
            /// <summary>
            /// Consume first strike opportunity
            /// Returns whether the unit was susceptible to it
            /// </summary>
            private bool ConsumeFirstStrike(CombatUnit unit)
            {
                // First strike is one-shot per shadow state: the first call returns the old flag
                // and every later call returns false.
                ActualUnitState unitState = GetActualUnit(unit);
                bool current = unitState.susceptibleToFirstStrike;
                unitState.susceptibleToFirstStrike = false;
                return current;
            }
            /// <summary>
            /// Apply a cancellable hit, returns the number of times this unit has been cancellable hit by this effect
            /// </summary>
            private int ApplyCancellableHit(CombatUnit unit, UnitEffect effect)
            {
                // The effect ID must be one of the unit's CancellableEffects when its shadow state
                // was created, since only those IDs are seeded in the dictionary.
                ActualUnitState unitState = GetActualUnit(unit);
                unitState.cancellableHitsByEffect[effect.ID]++;
                return unitState.cancellableHitsByEffect[effect.ID];
            }
            /// <summary>
            /// Returns whether the unit broke the time damage threshold, automatically adjust the total time to cap it
            /// </summary>
            private int ApplyTimeDamage(CombatUnit unit, int timeDamage, out bool brokeTimeDamageThreshold)
            {
                // Expects the unit to have a current power execution, whose power supplies the
                // execution cap.
                ActualUnitState unitState = GetActualUnit(unit);
                if (unit.CurrentPowerExecution.power.Power.ExecutionCap > 0)
                {
                    // With a positive cap, total delay is limited to the cap counted from the
                    // start of the current round, and negative time damage is clamped to 0.
                    CombatTime totalTime = new CombatTime(combat.Time.Rounds, 0) + unit.CurrentPowerExecution.power.Power.ExecutionCap;
                    timeDamage = timeDamage.Clamp(0, totalTime.TotalSeconds() - unitState.currentExecutionTime.TotalSeconds());
                }
                CombatTime nextRoundTime = new CombatTime(combat.Time.Rounds + 1, 0);
                var newTime = unitState.currentExecutionTime + timeDamage;
                // The threshold is broken only by this call pushing the execution time from at or
                // before the start of the next round to past it.
                brokeTimeDamageThreshold = unitState.currentExecutionTime <= nextRoundTime && newTime > nextRoundTime;
                unitState.currentExecutionTime = newTime;
                return timeDamage;
            }
            /// <summary>
            /// Apply stagger, returns the new amount of stagger
            /// </summary>
            private int ApplyStagger(CombatUnit unit, int staggerChange)
            {
                ActualUnitState unitState = GetActualUnit(unit);
                // Stagger is added without any bounds and the new total is returned.
                return unitState.currentStagger += staggerChange;
            }
            /// <summary>
            /// Check if the unit is currently executing a power
            /// </summary>
            private bool IsExecuting(CombatUnit unit)
            {
                return GetActualUnit(unit).isExecuting;
            }
            /// <summary>
            /// Interrupt the current power
            /// </summary>
            private void ApplyInterrupt(CombatUnit unit)
            {
                // Only the shadow flag is cleared; IsExecuting reports it for the rest of this
                // event.
                GetActualUnit(unit).isExecuting = false;
            }
            /// <summary>
            /// Creates the shadow state on first request for a unit ID and reuses it afterwards, so
            /// every Apply method on the same unit builds on earlier changes in this execution.
            /// </summary>
            private ActualUnitState GetActualUnit(CombatUnit unit)
            {
                if (!actualUnitState.ContainsKey(unit.ID))
                {
                    actualUnitState[unit.ID] = new ActualUnitState(combat, unit, powerExecution.power.Unit);
                }
                return actualUnitState[unit.ID];
            }

            /// <summary>
            /// Actual unit state
            /// </summary>
            private class ActualUnitState
            {
                public float currentEnergy;
                public bool susceptibleToFirstStrike;
                public Dictionary<string, int> cancellableHitsByEffect;
                public CombatTime currentExecutionTime;
                public bool isExecuting;
                public int currentStagger;
                private int _currentHealth;
                private int _currentArmor;
                private int _currentShield;

                public ActualUnitState(Combat combat, CombatUnit unit, CombatUnit sourceUnit)
                {
                    // Assigning through the setters normalizes the starting values too: clamped at
                    // 0 and rounded.
                    currentHealth = unit.Unit.CurrentHealth;
                    currentArmor = unit.Unit.CurrentArmor;
                    currentShield = unit.Unit.CurrentShield;
                    currentEnergy = unit.Unit.CurrentEnergy;
                    susceptibleToFirstStrike = unit.SusceptibleToFirstStrike;
                    isExecuting = unit.State == CombatUnit.UnitState.Executing;
                    currentStagger = unit.CurrentStagger;
                    cancellableHitsByEffect = new Dictionary<string, int>();
                    // Snapshots each cancellable effect's hit count so ApplyCancellableHit can
                    // increment it.
                    for (int i = 0, n = unit.Unit.CancellableEffects.Count; i < n; i++)
                    {
                        UnitEffect unitEffect = unit.Unit.CancellableEffects[i];
                        cancellableHitsByEffect[unitEffect.ID] = unit.Effects[unitEffect.ID].CancellableHits;
                    }
                    // Execution time is looked up only for a unit that is not the power's source,
                    // is executing and has a scheduled power execution; otherwise the field keeps
                    // its default.
                    if (unit != sourceUnit && unit.State == CombatUnit.UnitState.Executing && combat.schedule.HasAnyPowerExecutions(unit))
                    {
                        currentExecutionTime = unit.Combat.schedule.FindPowerExecutionTime(unit);
                    }
                }
                public float currentHealth
                {
                    get
                    {
                        return _currentHealth;
                    }
                    set
                    {
                        // Mathf.RoundToInt rounds halves to the even integer, so 2.5 is stored as
                        // 2 and 3.5 as 4.
                        _currentHealth = UnityEngine.Mathf.RoundToInt((value).ClampMin(0f));
                    }
                }
                public float currentArmor
                {
                    get
                    {
                        return _currentArmor;
                    }
                    set
                    {
                        _currentArmor = UnityEngine.Mathf.RoundToInt((value).ClampMin(0f));
                    }
                }
                public float currentShield
                {
                    get
                    {
                        return _currentShield;
                    }
                    set
                    {
                        _currentShield = UnityEngine.Mathf.RoundToInt((value).ClampMin(0f));
                    }
                }
            }

            private struct EffectApplication
            {
                public CombatUnit target;
                public Effect effect;
            }
            private struct ExploitedVulnerabilities
            {
                public CombatUnit target;
                public Vulnerability vulnerability;
            }
        }
        /// <summary>
        /// The next round is beginning
        /// </summary>
        public class NextRoundEvent : CombatEvent
        {
            /// <summary>
            /// Inits the event with the given combat
            /// </summary>
            public NextRoundEvent(Combat combat) : base(combat)
            {
            }
            /// <summary>
            /// Creates an empty event from a game context, for filling from a save.
            /// </summary>
            public NextRoundEvent(IGameContext context) : base(context)
            {
            }
            public override void Process()
            {
                // The round advance is done entirely by the combat.
                combat.NextRound();
            }
        }
        /// <summary>
        /// The player can act, but no action commands were given
        /// </summary>
        public class NoActionForPlayerUnitEvent : CombatEvent
        {
            /// <summary>
            /// Inits the event with the given combat and unit
            /// </summary>
            public NoActionForPlayerUnitEvent(Combat combat, CombatUnit unit) : base(combat)
            {
                this.unit = unit;
            }
            public CombatUnit Unit => unit;
            public override void Process()
            {
                // With no command given, the unit is put into waiting.
                unit.Wait();
            }
            private CombatUnit unit;
        }
        /// <summary>
        /// A power has been used and now needs to pay its cost
        /// </summary>
        public class PowerCostEvent : CombatEvent
        {
            /// <summary>
            /// Inits the event with the given combat
            /// </summary>
            public PowerCostEvent(Combat combat) : base(combat)
            {
            }
            public PowerCostEvent(IGameContext context) : base(context)
            {
            }
            /// <summary>
            /// Powers whose costs are pending
            /// </summary>
            public GameElementCollection<CombatUnitPower>.ReadOnlyCollection Powers => combat.pendingPowerCosts.ReadOnly;
            public override void Process()
            {
                // Pays every pending power cost at once, not just those of one unit.
                combat.ProcessAllPowerCosts();
            }
        }
        /// <summary>
        /// A power used by a unit is being scheduled
        /// </summary>
        public class PowerSchedulingEvent : CombatEvent
        {
            public PowerSchedulingEvent(Combat combat, CombatUnitPower power, CombatUnit target) : base(combat)
            {
                this.power = power;
                this.target = target;
            }
            public PowerSchedulingEvent(IGameContext context) : base(context)
            {
            }
            public override void Load(SRRWGameSave.GameElementSave save)
            {
                base.Load(save);
                // The save must be a CombatEventSave; the as cast gives null otherwise and the
                // loads that follow fail.
                SRRWGameSave.CombatSave.CombatEventSave eventSave = save as SRRWGameSave.CombatSave.CombatEventSave;
                power = eventSave.LoadPower();
                target = eventSave.LoadUnit();
            }
            public override void Save(SRRWGameSave.GameElementSave save)
            {
                base.Save(save);
                (save as SRRWGameSave.CombatSave.CombatEventSave).SavePower(power);
                (save as SRRWGameSave.CombatSave.CombatEventSave).SaveUnit(target);
            }
            /// <summary>
            /// Power being scheduled
            /// </summary>
            public CombatUnitPower power {get; private set;}
            /// <summary>
            /// Units affected
            /// </summary>
            public CombatUnit target {get; private set;}
            /// <summary>
            /// Schedules out the power
            /// </summary>
            public override void Process()
            {
                // Scheduling is delegated to the unit that owns the power.
                power.Unit.SchedulePower(power, target);
            }
        }
        /// <summary>
        /// Resource rewards
        /// </summary>
        public class ResourceRewardsEvent : CombatEvent
        {
            /// <summary>
            /// Inits the event with the given parameters
            /// </summary>
            public ResourceRewardsEvent(Combat combat, List<CombatUnit> units, List<IReadOnlyList<ResourceCollection.ReadOnlyCollection>> amounts, List<IReadOnlyList<int>> thresholds) : base(combat)
            {
                // The three lists are parallel: entry i of amounts and thresholds belongs to
                // units[i].
                this.units = units;
                this.amounts = amounts;
                this.thresholds = thresholds;
            }
            public ResourceRewardsEvent(IGameContext context) : base(context)
            {
            }
            public override void Load(SRRWGameSave.GameElementSave save)
            {
                base.Load(save);
                SRRWGameSave.CombatSave.CombatEventSave eventSave = save as SRRWGameSave.CombatSave.CombatEventSave;
                units = eventSave.LoadUnits();
                amounts = eventSave.LoadResources();
                thresholds = eventSave.LoadThresholds();
            }
            public override void Save(SRRWGameSave.GameElementSave save)
            {
                base.Save(save);
                (save as SRRWGameSave.CombatSave.CombatEventSave).SaveUnits(units);
                (save as SRRWGameSave.CombatSave.CombatEventSave).SaveResources(amounts);
                (save as SRRWGameSave.CombatSave.CombatEventSave).SaveThreshold(thresholds);
            }
            public IReadOnlyList<CombatUnit> Units => units;
            private List<CombatUnit> units;
            private List<IReadOnlyList<ResourceCollection.ReadOnlyCollection>> amounts;
            private List<IReadOnlyList<int>> thresholds;
            /// <summary>
            /// Gets the resource amounts and thresholds for the given unit
            /// </summary>
            public void GetResourceAmountsAndThresholdsForUnit(CombatUnit unit, out IReadOnlyList<ResourceCollection.ReadOnlyCollection> resourceAmounts, out IReadOnlyList<int> healthThresholds)
            {
                // A unit that is not in the list gets null for both outputs rather than an empty
                // list.
                int index = units.IndexOf(unit);
                if (index >= 0)
                {
                    resourceAmounts = amounts[index];
                    healthThresholds = thresholds[index];
                    return;
                }
                resourceAmounts = null;
                healthThresholds = null;
            }
            /// <summary>
            /// Gets the combined resource amounts for all units
            /// </summary>
            public ResourceCollection.ReadOnlyCollection GetCombinedResourceAmounts()
            {
                ResourceCollection collection = new ResourceCollection();
                // Adds every resource collection of every unit into one new collection.
                foreach (IReadOnlyList<ResourceCollection.ReadOnlyCollection> unitResources in amounts) foreach (ResourceCollection.ReadOnlyCollection resources in unitResources) collection += resources;
                return collection.ReadOnly;
            }
            /// <summary>
            /// Processes the pending resource rewards
            /// </summary>
            public override void Process()
            {
                // Only the units' pending rewards are cleared; the amounts kept on this event stay
                // available for display.
                foreach (CombatUnit unit in units) unit.Unit.ClearPendingResourceRewards();
            }
        }
        /// <summary>
        /// A team has successfully left combat
        /// </summary>
        public class RetreatEvent : CombatEvent
        {
            /// <summary>
            /// Inits the event with the given team
            /// </summary>
            public RetreatEvent(Combat combat, CombatTeam team) : base(combat)
            {
                this.team = team;
            }
            public RetreatEvent(IGameContext context) : base(context)
            {
            }
            public override void Load(SRRWGameSave.GameElementSave save)
            {
                base.Load(save);
                SRRWGameSave.CombatSave.CombatEventSave eventSave = save as SRRWGameSave.CombatSave.CombatEventSave;
                team = eventSave.LoadTeam();
            }
            public override void Save(SRRWGameSave.GameElementSave save)
            {
                base.Save(save);
                (save as SRRWGameSave.CombatSave.CombatEventSave).SaveTeam(team);
            }
            /// <summary>
            /// Team that has retreated
            /// </summary>
            public CombatTeam team { get; private set; }
            public override void Process()
            {
                // The combat completes the retreat for the stored team.
                combat.FinishRetreating(team);
            }
        }
        /// <summary>
        /// The given team's units can be selected now by the AI
        /// </summary>
        public class ScheduleAIEvent : CombatEvent
        {
            /// <summary>
            /// Inits the event with the given team
            /// </summary>
            public ScheduleAIEvent(Combat combat, CombatTeam team) : base(combat)
            {
                this.team = team;
            }
            public ScheduleAIEvent(IGameContext context) : base(context)
            {
            }
            public override void Load(SRRWGameSave.GameElementSave save)
            {
                base.Load(save);
                SRRWGameSave.CombatSave.CombatEventSave eventSave = save as SRRWGameSave.CombatSave.CombatEventSave;
                team = eventSave.LoadTeam();
            }
            public override void Save(SRRWGameSave.GameElementSave save)
            {
                base.Save(save);
                (save as SRRWGameSave.CombatSave.CombatEventSave).SaveTeam(team);
            }
            /// <summary>
            /// Team whose units will be selected
            /// </summary>
            public CombatTeam team { get; private set; }
            public override void Process()
            {
                // The team's AI does the scheduling.
                team.AI.ScheduleUnits();
            }
        }
        /// <summary>
        /// The given team's units can be scheduled now, based on their positions (A1 to B3)
        /// </summary>
        public class ScheduleUnitsEvent : CombatEvent
        {
            /// <summary>
            /// Inits the event with the given team
            /// </summary>
            public ScheduleUnitsEvent(Combat combat, CombatTeam team) : base(combat)
            {
                this.team = team;
                units = new List<CombatUnit>();
                ready = new List<bool>();
                // Fixed scan order that sets the order of units and ready.
                Position[]positions = new Position[]
                {
                    Position.A1,
                    Position.A2,
                    Position.A3,
                    Position.B1,
                    Position.B2,
                    Position.B3
                };
                for (int i = 0, n = positions.Length; i < n; i++)
                {
                    // Only the first unit found at each position is taken, and units at any other
                    // position are left out.
                    for (int j = 0, m = team.Units.Count; j < m; j++)
                    {
                        if (team.Units[j].Position == positions[i])
                        {
                            units.Add(team.Units[j]);
                            // Readiness is captured now and kept current by the handlers connected
                            // below.
                            ready.Add(team.Units[j].State == CombatUnit.UnitState.Ready);
                            break;
                        }
                    }
                }
                // Subscribes to the combat so ready follows scheduling changes; Load subscribes
                // again because handlers are not part of a save.
                ConnectToCombat(combat);
            }
            public ScheduleUnitsEvent(IGameContext context) : base(context)
            {
            }
            public override void Load(SRRWGameSave.GameElementSave save)
            {
                base.Load(save);
                SRRWGameSave.CombatSave.CombatEventSave eventSave = save as SRRWGameSave.CombatSave.CombatEventSave;
                team = eventSave.LoadTeam();
                units = eventSave.LoadUnits();
                ready = eventSave.LoadReady();
                ConnectToCombat(combat);
            }
            public override void Save(SRRWGameSave.GameElementSave save)
            {
                base.Save(save);
                (save as SRRWGameSave.CombatSave.CombatEventSave).SaveTeam(team);
                (save as SRRWGameSave.CombatSave.CombatEventSave).SaveUnits(units);
                (save as SRRWGameSave.CombatSave.CombatEventSave).SaveReady(ready);
            }
            /// <summary>
            /// Team whose units will be scheduled
            /// </summary>
            public CombatTeam team { get; private set; }
            /// <summary>
            /// Units of the team, in position order
            /// </summary>
            public List<CombatUnit> units { get; private set; }
            /// <summary>
            /// Whether each unit is ready, refreshed when power executions are scheduled or unscheduled
            /// </summary>
            public List<bool> ready { get; private set; }
            /// <summary>
            /// Does nothing, unit team gets scheduled by a different process
            /// </summary>
            public override void Process()
            {
            }
            private void ConnectToCombat(Combat combat)
            {
                combat.OnPowerExecutionScheduled += OnPowerExecutionScheduled;
                combat.OnPowerExecutionUnscheduled += OnPowerExecutionUnscheduled;
                combat.OnUnitWaiting += OnUnitWaiting;
            }
            private void RefreshUnits()
            {
                // Recomputes every flag from the units' states, so each handler can ignore its
                // arguments.
                for (int i = 0, n = units.Count; i < n; i++) ready[i] = units[i].State == CombatUnit.UnitState.Ready;
            }
            private void OnPowerExecutionScheduled(CombatTime time, CombatPowerExecution powerExecution)
            {
                RefreshUnits();
            }
            private void OnPowerExecutionUnscheduled(CombatTime time, CombatPowerExecution powerExecution)
            {
                RefreshUnits();
            }
            private void OnUnitWaiting(CombatUnit unit)
            {
                RefreshUnits();
            }
        }
        /// <summary>
        /// The player used a maneuver exploit
        /// </summary>
        public class SuccessfulManeuverEvent : CombatEvent
        {
            /// <summary>
            /// Inits the event with the successful maneuver
            /// </summary>
            public SuccessfulManeuverEvent(Combat combat, Camaraderie.CamaraderieManeuver maneuver, Camaraderie.CamaraderieCard card1, Camaraderie.CamaraderieCard card2) : base(combat)
            {
                this.maneuver = maneuver;
                this.card1 = card1;
                this.card2 = card2;
            }
            public SuccessfulManeuverEvent(IGameContext context) : base(context)
            {
            }
            public override void Load(SRRWGameSave.GameElementSave save)
            {
                base.Load(save);
                SRRWGameSave.CombatSave.CombatEventSave eventSave = save as SRRWGameSave.CombatSave.CombatEventSave;
                maneuver = eventSave.LoadManeuver();
                card1 = eventSave.LoadCard1();
                card2 = eventSave.LoadCard2();
            }
            public override void Save(SRRWGameSave.GameElementSave save)
            {
                base.Save(save);
                (save as SRRWGameSave.CombatSave.CombatEventSave).SaveManeuver(maneuver as Camaraderie.CamaraderieManeuver);
                (save as SRRWGameSave.CombatSave.CombatEventSave).SaveCard1(card1 as Camaraderie.CamaraderieCard);
                (save as SRRWGameSave.CombatSave.CombatEventSave).SaveCard2(card2 as Camaraderie.CamaraderieCard);
            }
            /// <summary>
            /// Maneuver used
            /// </summary>
            public Camaraderie.ICamaraderieManeuver maneuver { get; private set; }
            public Camaraderie.ICard card1 {get; private set;}
            public Camaraderie.ICard card2 {get; private set;}
            /// <summary>
            /// Marks the maneuver as processed so that it can have it's effects applied
            /// </summary>
            public override void Process()
            {
                // The as casts give null for any maneuver or card that is not the Camaraderie
                // class, and the same casts are used in Save.
                combat.processedSuccessfulManeuvers.Add(new SuccessfulManeuver
                {
                    maneuver = maneuver as Camaraderie.CamaraderieManeuver,
                    card1 = card1 as Camaraderie.CamaraderieCard,
                    card2 = card2 as Camaraderie.CamaraderieCard
                });
            }
        }
        /// <summary>
        /// The following units have died
        /// </summary>
        public class UnitDeathEvent : CombatEvent
        {
            /// <summary>
            /// Inits the event with the given units
            /// </summary>
            public UnitDeathEvent(Combat combat, List<CombatUnit> units) : base(combat)
            {
                this.units = units;
            }
            public UnitDeathEvent(IGameContext context) : base(context)
            {
            }
            public override void Load(SRRWGameSave.GameElementSave save)
            {
                base.Load(save);
                SRRWGameSave.CombatSave.CombatEventSave eventSave = save as SRRWGameSave.CombatSave.CombatEventSave;
                units = eventSave.LoadUnits();
            }
            public override void Save(SRRWGameSave.GameElementSave save)
            {
                base.Save(save);
                (save as SRRWGameSave.CombatSave.CombatEventSave).SaveUnits(units);
            }
            /// <summary>
            /// Units that have died
            /// </summary>
            public List<CombatUnit> units { get; private set; }
            public override void Process()
            {
                // Each listed unit is marked dead in list order.
                for (int i = 0, n = units.Count; i < n; i++)
                {
                    units[i].SetToDead();
                }
            }
        }
        /// <summary>
        /// A unit's power is being prepared
        /// </summary>
        public partial class UnitPreparationEvent : CombatEvent
        {
            /// <summary>
            /// Inits the event with the given unit
            /// </summary>
            public UnitPreparationEvent(Combat combat, CombatUnit unit) : base(combat)
            {
                this.unit = unit;
            }
            public UnitPreparationEvent(IGameContext context) : base(context)
            {
            }
        }
    }
}
