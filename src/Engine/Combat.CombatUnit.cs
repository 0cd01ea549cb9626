/*
 * Predicts how a combat unit's health, armor, shield, energy, stagger and power timing would
 * change if powers, reactions and effects hit it, keeping the predicted values in an
 * EstimatedState rather than writing them to the unit. EstimatePowerWithNumAttacks splits a power
 * into hits. EstimatePower decides critical hits, applies gains and effects and runs follow-up
 * powers. EstimateDamage carries each hit through shield, armor and health, then through time,
 * interrupt, energy and stagger changes. The attacker's own estimate travels along as sourceState
 * so transfers can write to both sides. The first-strike flag, exploited vulnerabilities and the
 * processed-vulnerability index persist between calls, so hits must be estimated in the order they
 * land.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine
{
	public partial class Combat : GameElement
	{
		public partial class CombatUnit : GameElement
		{
			public enum UnitState
			{
				Preparing,
				Ready,
				Executing,
				Recovering,
				Waiting,
				Dying,
				Suicided,
				Dead,
				Retreating
			}

			public partial class EstimatedState
			{
				/// <summary>
				/// Starts from the unit's plain estimate, then records the power it is about to
				/// execute and when. EstimateDamage wears down the interrupt threshold and can push
				/// powerExecutionTime back, and EstimatePower compares that time with each hit to
				/// decide critical hits.
				/// </summary>
				public EstimatedState(CombatUnit unit, CombatUnitPower power, CombatTime powerExecutionTime)
					: this(unit)
				{
					hasPowerExecution = true;
					currentPower = power;
					interruptThreshold = power.Power.InterruptThreshold;
					wasInterrupted = false;
					this.powerExecutionTime = powerExecutionTime;
				}

				public CombatUnit Unit { get { return unit; } }

				/// <summary>
				/// The setter floors the value at 0 and rounds it to a whole number, so setting
				/// -3.4 stores 0 and 12.6 stores 13. armor and shield work the same way, which
				/// keeps every subtraction below from leaving a negative value.
				/// </summary>
				public float health
				{
					get { return _health; }
					set { _health = Mathf.RoundToInt(value.ClampMin(0)); }
				}

				public float armor
				{
					get { return _armor; }
					set { _armor = Mathf.RoundToInt(value.ClampMin(0)); }
				}

				public float shield
				{
					get { return _shield; }
					set { _shield = Mathf.RoundToInt(value.ClampMin(0)); }
				}

				public float HealthDefense { get { return healthDefense; } }
				public float ArmorDefense { get { return armorDefense; } }
				public float ShieldDefense { get { return shieldDefense; } }

				public bool LateKill { get { return lateKill; } }

				/// <summary>
				/// Adds the power's energy use and clamps the result to 0..MaximumEnergy, so energy
				/// 8 with EnergyUse -10 gives 0, and with EnergyUse 20 and a maximum of 20 gives
				/// 20.
				/// </summary>
				public void EstimatePowerUse(CombatUnitPower power)
				{
					energy = (energy + power.Power.EnergyUse).Clamp(0, this.unit.Unit.MaximumEnergy);
				}

				public void EstimateSourceEffects(CombatUnitPower power)
				{
					foreach (var estimatedEffect in power.Power.SourceEffectsApplied)
					{
						// Only effects the unit accepts are applied, with this unit as their own
						// source.
						if (this.unit.unit.CanApplyEffect(estimatedEffect))
						{
							ApplyEffect(estimatedEffect, this.unit);
						}
					}
				}

				public void EstimatePowerWithNumAttacks
				(
					EstimatedState sourceState,
					CombatUnitPower power,
					CombatTime executionTime,
					bool allowStagger,
					bool allowCriticalHit,
					out bool criticalHit,
					bool triggerFollowUpPower,
					bool lateKill
				)
				{
					criticalHit = false;
					// A power with NumAttacks of 0 still counts as one hit.
					var numAttacks = Mathf.Max(power.Power.NumAttacks, 1);
					for (var i = 0; i < numAttacks; i++)
					{
						// Only the first hit may stagger and only the last may trigger follow-ups:
						// with 3 attacks, stagger is allowed at i=0 and follow-ups at i=2.
						// criticalHit is overwritten on each pass, so the caller sees the last
						// hit's result.
						EstimatePower
						(
							sourceState,
							power,
							executionTime,
							allowStagger && i == 0,
							allowCriticalHit,
							out criticalHit,
							triggerFollowUpPower && i == numAttacks - 1,
							lateKill
						);
					}
				}

				/// <summary>
				/// Works in a fixed order: decide the critical hit, let effects change the armor
				/// and shield caps, apply shield and armor gain, deal damage, then apply effects
				/// and finally follow-up powers. Effects are applied after damage, so their defense
				/// modifiers affect only later hits.
				/// </summary>
				public void EstimatePower
				(
					EstimatedState sourceState,
					CombatUnitPower power,
					CombatTime executionTime,
					bool allowStagger,
					bool allowCriticalHit,
					out bool criticalHit,
					bool triggerFollowUpPower,
					bool lateKill
				)
				{
					var armorGain = power.Power.ArmorGain;
					var allEffects = new List<Effect>(power.Power.EffectsApplied);

					criticalHit = false;
					// Critical hits need permission, opposite sides and a target that isn't
					// immune.
					if
					(
						allowCriticalHit &&
						this.unit.Allies != power.Unit.Allies &&
						!this.unit.Unit.IsImmuneToCriticalHit
					)
					{
						if (hasPowerExecution)
						{
							// If the target is waiting to execute a power, the hit is critical
							// when it lands before that execution, or at the same moment when a
							// player unit hits an enemy.
							if
							(
								powerExecutionTime > executionTime ||
								powerExecutionTime == executionTime &&
								this.unit.IsEnemyUnit &&
								power.Unit.IsPlayerUnit
							)
							{
								criticalHit = true;
							}
						}
						else if
						(
							wasInterrupted &&
							this.unit.Game.Rules.allowCriticalHitsOnInterrupt
						)
						{
							// Without a pending execution, the hit is critical only after an
							// interruption and only if the rules allow it.
							criticalHit = true;
						}
					}
					if (criticalHit)
					{
						allEffects.AddRange(power.Power.CriticalEffects);
					}

					foreach (var effect in allEffects)
					{
						if (this.unit.Unit.CanApplyEffect(effect))
						{
							// Negative weaken values count as 0. The weaken amount lowers the
							// armor cap and is also taken off armor gain below.
							this.armorMax.AddAbsoluteModifier(-effect.EffectData.armorWeakenAbsolute.ClampMin(0), ModifiedValue.Category.Other);
							this.armorWeaken.AddAbsoluteModifier(effect.EffectData.armorWeakenAbsolute.ClampMin(0), ModifiedValue.Category.Other);
							for (var i = 0; i < effect.UnitModifiers.Count; i++)
							{
								var modifier = effect.UnitModifiers[i];
								this.armorMax.AddModifiers(modifier.ModifierData.modArmorMaxPercent, modifier.ModifierData.modArmorMaxAbsolute, ModifiedValue.Category.Other);
								this.shieldCap.AddModifiers(modifier.ModifierData.modShieldCapPercent, modifier.ModifierData.modShieldCapAbsolute, ModifiedValue.Category.Other);
							}
							armorGain += effect.EffectData.armorGainAbsolute.ClampMin(0);
						}
					}

					// Example: shieldCap 50, shield 30, ShieldGain 5 and ShieldGainPercent 40 give
					// 5 + 20 = 25, capped at the 20 points of room, so shield becomes 50. If
					// shield is already above the cap, the room is negative and shield drops
					// toward the cap.
					var shieldGainPercentAbsolute = shieldCap.Value * power.Power.ShieldGainPercent * 0.01f;
					shield += (power.Power.ShieldGain + shieldGainPercentAbsolute).ClampMax(shieldCap.Value - shield);

					// Example: gain 10, weaken 3, armorMax 20, armor 15 gives min(7, 5) = 5, so
					// armor becomes 20. If weaken exceeds gain, the result is negative and armor
					// falls.
					armorGain = (armorGain - armorWeaken.Value).ClampMax(armorMax.Value - armor);
					armor += armorGain;

					// A player power aimed at a random target gets no damage estimate, though its
					// effects below still apply.
					if (!power.Unit.IsPlayerUnit || (power.Power.Target != Power.PowerTarget.Random && power.Power.Target != Power.PowerTarget.OtherRandom))
					{
						// Example: DamageMin 20 with unit Damage 150 gives 30. A first-strike
						// bonus of 50 raises it to 45, and a reflect damage reduction of 20 lowers
						// that to 36.
						var damage = power.Power.DamageMin * power.Unit.Unit.Damage * 0.01f;
						if (!power.Power.NoFirstStrike && susceptibleToFirstStrike)
						{
							damage *= 1 + this.unit.Game.Rules.firstStrikeDamageBonus * 0.01f;
							// Clearing the flag limits the first-strike bonus to the first
							// qualifying hit on this estimate.
							susceptibleToFirstStrike = false;
						}
						if (this.unit.Unit.ReflectDamageReduction > 0)
						{
							var reflectReduceMultiplier = 1f - this.unit.Unit.ReflectDamageReduction * 0.01f;
							damage *= reflectReduceMultiplier;
						}
						damage = damage.ClampMin(0);
						EstimateDamage(sourceState, power, executionTime, damage, criticalHit, false, allowStagger, lateKill);
					}

					foreach (var effect in allEffects)
					{
						if (this.unit.Unit.CanApplyEffect(effect))
						{
							ApplyEffect(effect, sourceState.unit);
						}
					}

					if (triggerFollowUpPower)
					{
						// The count is taken before the loop, so vulnerabilities added by the
						// follow-ups themselves are not handled here. The index persists in the
						// state, so each exploited vulnerability triggers its follow-up only once.
						var numVunlerabilitiesToProcess = exploitedVulnerabilities.Count;
						while (processedVulnerabilityIndex < numVunlerabilitiesToProcess)
						{
							var vulnerability = exploitedVulnerabilities[processedVulnerabilityIndex];
							var followUpPowerRef = vulnerability.FollowUpPower;
							if (followUpPowerRef != null)
							{
								// The follow-up is built for the attacking unit and may stagger,
								// but it cannot trigger further follow-ups.
								var followUpPower = new CombatUnitPower(this.unit.Combat, power.Unit, new UnitPower(power.Unit.Unit, followUpPowerRef));
								bool followCriticalHit;
								EstimatePowerWithNumAttacks(sourceState, followUpPower, executionTime, true, allowCriticalHit, out followCriticalHit, false, lateKill);
							}
							processedVulnerabilityIndex++;
						}
					}
				}

				/// <summary>
				/// Overwatch and return fire are estimated as full powers with no stagger and no
				/// critical hit, and any kill they cause is marked as a late kill. Reflect damage
				/// is dealt directly, once per attack of the triggering power.
				/// </summary>
				public void EstimateReaction
				(
					EstimatedState sourceState,
					PowerReaction reaction,
					CombatTime executionTime
				)
				{
					var type = reaction.type;
					bool criticalHit;
					switch (type)
					{
						case PowerReaction.ReactionType.Overwatch:
							EstimatePowerWithNumAttacks(sourceState, reaction.reactionPower, executionTime, false, false, out criticalHit, false, true);
							break;
						case PowerReaction.ReactionType.ReturnFire:
							EstimatePowerWithNumAttacks(sourceState, reaction.reactionPower, executionTime, false, false, out criticalHit, false, true);
							break;
						case PowerReaction.ReactionType.ReflectDamage:
							// Example: unit Damage 100 and DamageMin 30 give 30 base damage; with
							// the target's ReflectDamage at 50, each attack reflects 15.
							var baseDamage = reaction.power.Unit.Unit.Damage * reaction.power.Power.DamageMin * 0.01f;
							var reflectDamageType = baseDamage * reaction.target.Unit.ReflectDamage * 0.01f;
							var numAttacks = Mathf.Max(reaction.power.Power.NumAttacks, 1);
							for (var i = 0; i < numAttacks; i++)
							{
								EstimateDamage(sourceState, reaction.power, executionTime, reflectDamageType, false, true, false, true);
							}
							break;
					}
				}

				/// <summary>
				/// The transfer lambdas use this to reach the attacker's estimate when the unit is
				/// sourceState's unit; any other unit maps to this estimate.
				/// </summary>
				CombatUnit.EstimatedState GetEstimatedUnit(CombatUnit unit, EstimatedState sourceState)
				{
					if (unit == sourceState.unit)
					{
						return sourceState;
					}
					else
					{
						return this;
					}
				}

				/// <summary>
				/// Builds the hit in stages. First transfers run, then critical bonuses and
				/// vulnerabilities scale the damage, then defense applies. Shield, armor and health
				/// each absorb or pass on part of the damage, and elemental damage and healing
				/// follow. Afterwards the hit may delay the target's execution, lower its interrupt
				/// threshold, change its energy and change its stagger.
				/// </summary>
				public void EstimateDamage(EstimatedState sourceState, CombatUnitPower power, CombatTime executionTime, float damage, bool criticalHit, bool isReflectDamage, bool allowStagger, bool lateKill)
				{
					// An estimate that is already dead takes no further changes, including
					// transfers and stagger.
					if (health <= 0)
					{
						return;
					}

					// Transfers
					// Note: percent/absolutes might be different vs critical hit, but for convenience they will share the same transfer estimator
					var transferHealthPercent = power.Power.TransferHealthPercent;
					var transferHealthAbsolute = power.Power.TransferHealthAbsolute;
					var transferArmorPercent = power.Power.TransferArmorPercent;
					var transferArmorAbsolute = power.Power.TransferArmorAbsolute;
					var transferShieldPercent = power.Power.TransferShieldPercent;
					var transferShieldAbsolute = power.Power.TransferShieldAbsolute;
					if (criticalHit)
					{
						transferHealthPercent += power.Power.CriticalTransferHealthPercent;
						transferHealthAbsolute += power.Power.CriticalTransferHealthAbsolute;
						transferArmorPercent += power.Power.CriticalTransferArmorPercent;
						transferArmorAbsolute += power.Power.CriticalTransferArmorAbsolute;
						transferShieldPercent += power.Power.CriticalTransferShieldPercent;
						transferShieldAbsolute += power.Power.CriticalTransferShieldAbsolute;
					}
					// The read and write lambdas go through GetEstimatedUnit, so every transfer
					// changes estimated values and never the live unit's. Health and energy use
					// the live unit's maximum, while armor and shield use the estimated armorMax
					// and shieldCap.
					Combat.TransferPercent
					(
						transferHealthPercent,
						power.Unit,
						this.unit,
						this.Unit,
						u => u.Unit.MaximumHealth,
						u => GetEstimatedUnit(u, sourceState).health,
						(u, v) => GetEstimatedUnit(u, sourceState).health = v
					);
					Combat.TransferAbsolute
					(
						transferHealthAbsolute,
						power.Unit,
						this.unit,
						this.Unit,
						u => u.Unit.MaximumHealth,
						u => GetEstimatedUnit(u, sourceState).health,
						(u, v) => GetEstimatedUnit(u, sourceState).health = v
					);
					Combat.TransferPercent
					(
						transferArmorPercent,
						power.Unit,
						this.unit,
						this.Unit,
						u => GetEstimatedUnit(u, sourceState).armorMax,
						u => GetEstimatedUnit(u, sourceState).armor,
						(u, v) => GetEstimatedUnit(u, sourceState).armor = v
					);
					Combat.TransferAbsolute
					(
						transferArmorAbsolute,
						power.Unit,
						this.unit,
						this.Unit,
						u => GetEstimatedUnit(u, sourceState).armorMax,
						u => GetEstimatedUnit(u, sourceState).armor,
						(u, v) => GetEstimatedUnit(u, sourceState).armor = v
					);
					Combat.TransferPercent
					(
						transferShieldPercent,
						power.Unit,
						this.unit,
						this.Unit,
						u => GetEstimatedUnit(u, sourceState).shieldCap,
						u => GetEstimatedUnit(u, sourceState).shield,
						(u, v) => GetEstimatedUnit(u, sourceState).shield = v
					);
					Combat.TransferAbsolute
					(
						transferShieldAbsolute,
						power.Unit,
						this.unit,
						this.Unit,
						u => GetEstimatedUnit(u, sourceState).shieldCap,
						u => GetEstimatedUnit(u, sourceState).shield,
						(u, v) => GetEstimatedUnit(u, sourceState).shield = v
					);
					// Energy only transfers between units that share an energy type.
					if (power.Unit.Unit.EnergyType == this.unit.Unit.EnergyType)
					{
						Combat.TransferPercent
						(
							power.Power.TransferEnergyPercent,
							power.Unit,
							this.unit,
							this.Unit,
							u => u.Unit.MaximumEnergy,
							u => GetEstimatedUnit(u, sourceState).energy,
							(u, v) => GetEstimatedUnit(u, sourceState).energy = v
						);
						Combat.TransferAbsolute
						(
							power.Power.TransferEnergyAbsolute,
							power.Unit,
							this.unit,
							this.Unit,
							u => u.Unit.MaximumEnergy,
							u => GetEstimatedUnit(u, sourceState).energy,
							(u, v) => GetEstimatedUnit(u, sourceState).energy = v
						);
					}

					var healthDamageModPercent = power.Power.HealthDamageModPercent;
					var armorPiercingPercent = power.Power.ArmorPiercingPercent;
					var armorPiercingAbsolute = power.Power.ArmorPiercingAbsolute;
					var armorDamageMin = power.Power.ArmorDamageMin;
					var shieldPiercingPercent = power.Power.ShieldPiercingPercent;
					var shieldDamageModPercent = power.Power.ShieldDamageModPercent;
					var vulnerabilities = new List<Vulnerability>(power.Power.Vulnerabilities);
					if (criticalHit)
					{
						// Example: damage 40 with a 50% critical bonus gives 20. A CriticalDefense
						// of 25 cuts that to 15, for a total of 55.
						var criticalDamageBonus = damage * power.Power.CriticalDamageBonusPercent * 0.01f;
						criticalDamageBonus *= 1 - this.unit.Unit.CriticalDefense * 0.01f;
						damage += criticalDamageBonus;
						healthDamageModPercent += power.Power.CriticalHealthDamageModPercent;
						armorPiercingPercent += power.Power.CriticalArmorPiercingPercent;
						armorPiercingAbsolute += power.Power.CriticalArmorPiercingAbsolute;
						armorDamageMin += power.Power.CriticalArmorDamageMin;
						shieldPiercingPercent += power.Power.CriticalShieldPiercingPercent;
						shieldDamageModPercent += power.Power.CriticalShieldDamageModPercent;
						vulnerabilities.AddRange(power.Power.CriticalVulnerabilities);
					}

					var modPercent = 100f;
					var interruptModPercent = 0f;
					var timeModPercent = 0f;
					var difficultyID = power.Game.GetCurrentDifficulty().id;
					foreach (var vulnerability in vulnerabilities)
					{
						var hasMod = false;
						if (!vulnerability.VulnerabilityData.HasDifficultyRestrictions
							|| vulnerability.VulnerabilityData.ValidDifficulties.Contains(difficultyID)
						)
						{
							// Matching looks at the live unit's effects, so effects added during
							// this estimate do not count as vulnerabilities.
							if (this.unit.Unit.HasEffect(vulnerability.Effect))
							{
								hasMod = true;
							}
							else if (vulnerability.VulnerabilityData.effectsByTagHash.Count > 0)
							{
								foreach (var unitEffect in this.unit.Unit.Effects)
								{
									if
									(
										vulnerability.VulnerabilityData.effectsByTagHash
											.Overlaps(unitEffect.Effect.EffectData.tagsHash)
									)
									{
										hasMod = true;
										break;
									}
								}
							}
						}
						if (hasMod)
						{
							// Bonuses add to a 100% base: vulnerabilities of +25 and +50 give
							// 175%, so damage is multiplied by 1.75.
							modPercent += vulnerability.VulnerabilityData.modDamagePercent;
							interruptModPercent += vulnerability.VulnerabilityData.modInterruptDamagePercent;
							timeModPercent += vulnerability.VulnerabilityData.modTimeDamagePercent;
							if (!isReflectDamage)
							{
								// Reflected damage is kept out of the list so it cannot trigger
								// follow-up powers.
								exploitedVulnerabilities.Add(vulnerability);
							}
						}
					}
					damage *= modPercent * 0.01f;

					damage *= 1 - this.unit.Unit.Defense * 0.01f;

					// deal shield damage
					var originalHealthDamage = damage;
					// Example: damage 50 with 20% shield piercing sends 10 past the shield. The
					// other 40 meets a shield of 30, so 10 overflows, the shield takes at most 30,
					// and 20 damage goes on.
					var shieldPiercing = damage * shieldPiercingPercent.Clamp(0, 100) * 0.01f;
					var shieldedDamage = damage - shieldPiercing;
					var shieldDamageBeforeFalloff = (shieldedDamage - shield).ClampMin(0);
					var shieldDamage = (shieldedDamage * (1 + shieldDamageModPercent * 0.01f) * (1f - ShieldDefense * 0.01f)).Clamp(0, shield);
					shield -= shieldDamage;
					damage = shieldPiercing + shieldDamageBeforeFalloff;

					// calculate walls falloff
					var armorFalloff = originalHealthDamage > 0 ? damage / originalHealthDamage : 0;

					// deal armor damage
					var armorPiercing = Mathf.Max(armorDamageMin * armorFalloff * (1f - ArmorDefense * 0.01f), 0).Clamp(0, armor);
					var healthDamage = (damage * armorPiercingPercent.Clamp(0, 100) * 0.01f + armorPiercingAbsolute.ClampMin(0)).ClampMax(damage);
					var armoredDamage = damage - healthDamage;

					// Armor is reduced before overflow is measured, so stripped armor lets more
					// through on the same hit. Armor loses only this amount, not the damage it
					// absorbs. Example: damage 20 with 25% piercing plus 2 gives 7 that bypasses
					// armor, leaving 13 armored; armor 10 minus 4 is 6, so 7 overflows and 14
					// reaches health.
					armor -= armorPiercing;
					var armorDamageBeforeFalloff = (armoredDamage - armor).ClampMin(0);
					damage = healthDamage + armorDamageBeforeFalloff;

					// deal health damage
					damage *= (1 + healthDamageModPercent * 0.01f) * (1f - HealthDefense * 0.01f);
					health -= damage;

					// deal elemental damage
					var elementalDamage = 0f;
					// Each element deals its damage minus the unit's resistance, never less than
					// 0, and skips shield, armor and defense entirely.
					for (int i = 0, iC = power.Power.ElementalTypes.Count; i < iC; i++)
					{
						var elementType = power.Power.ElementalTypes[i];
						var damageOfElement = power.Power.GetElementalDamage(elementType);
						var resistanceOfElement = this.unit.Unit.GetElementalResistance(elementType);
						elementalDamage += (damageOfElement - resistanceOfElement).ClampMin(0);
					}
					health -= elementalDamage;

					// Health is clamped at 0 before healing, so a lethal hit with Heal can still
					// leave the unit alive.
					health += power.Power.Heal;
					if (health <= 0)
					{
						health = 0;
						// Records whether the kill came from a late-kill source, such as overwatch
						// or return fire.
						this.lateKill = lateKill;
					}

					// Only direct hits that land before the target's pending execution can delay
					// it or wear down its interrupt threshold.
					if (!isReflectDamage && hasPowerExecution)
					{
						if
						(
							executionTime < powerExecutionTime ||
							executionTime == powerExecutionTime &&
							this.unit.IsEnemyUnit &&
							power.Unit.IsPlayerUnit
						)
						{
							// Stagger is read before this hit's own stagger change, which is
							// applied further down.
							if (currentStagger > 0)
							{
								// reduce time remaining
								var timeDamage = Mathf.RoundToInt(power.Power.TimeDamage * (1 + timeModPercent * 0.01f) * (1 - currentPower.Power.TimeDamageDefense * 0.01f));
								// execution cap, in relation to total rounds elapsed
								if (currentPower.Power.ExecutionCap > 0)
								{
									// The cap is measured from the start of the current round:
									// ExecutionCap limits how far past that point the execution
									// can be pushed.
									var executionCapTime = new CombatTime(this.unit.Combat.Time.Rounds, 0) + currentPower.Power.ExecutionCap;
									timeDamage = timeDamage.Clamp(0, executionCapTime.TotalSeconds() - powerExecutionTime.TotalSeconds());
								}
								var delay = timeDamage - Mathf.RoundToInt(power.Power.TimeBoost);
								var newPowerExecutionTime = powerExecutionTime + delay;
								// A TimeBoost larger than the time damage moves execution earlier,
								// but never before the current combat time.
								if (newPowerExecutionTime < this.unit.Combat.Time)
								{
									newPowerExecutionTime = this.unit.Combat.Time;
								}
								powerExecutionTime = newPowerExecutionTime;
								// reduce interrupt threshold
								var realInterruptDamge = Mathf.Round(power.Power.InterruptDamageMin * (1 + interruptModPercent * 0.01f) * (1 - this.unit.Unit.InterruptDefense * 0.01f));
								interruptThreshold -= realInterruptDamge;
								// An interrupt counts only if this hit dealt positive interrupt
								// damage.
								if (realInterruptDamge > 0 && interruptThreshold <= 0)
								{
									wasInterrupted = true;
								}
							}
						}
					}

					// The change is added as is, so negative damage or gain drains energy.
					if (power.Power.EnergyTargetType != null && power.Power.EnergyTargetType == this.unit.Unit.EnergyType)
					{
						var energyDamage = this.unit.unit.MaximumEnergy * power.Power.EnergyDamagePercent * 0.01f + power.Power.EnergyDamageAbsolute;
						energyDamage = power.Power.EnergyTargetType.roundUp ? energyDamage.Ceil() : energyDamage.Floor();
						// Example: maximum 10, energy 4 and EnergyDamagePercent -50 give -5, which
						// is clamped to -4, so energy becomes 0 and never goes out of 0..max.
						energyDamage = energyDamage.Clamp(-this.energy, this.unit.unit.MaximumEnergy - this.energy);
						this.energy += energyDamage;

						var energyHealAbsoluteAmount = this.unit.unit.MaximumEnergy * power.Power.EnergyGainPercent * 0.01f + power.Power.EnergyGainAbsolute;
						energyHealAbsoluteAmount = power.Power.EnergyTargetType.roundUp ? energyHealAbsoluteAmount.Ceil() : energyHealAbsoluteAmount.Floor();
						energyHealAbsoluteAmount = energyHealAbsoluteAmount.Clamp(-this.energy, this.unit.unit.MaximumEnergy - this.energy);
						this.energy += energyHealAbsoluteAmount;
					}

					if (allowStagger)
					{
						var staggerAmount = power.Power.TargetStaggerChange;
						if (criticalHit)
						{
							staggerAmount += power.Power.CriticalTargetStaggerChange;
						}
						if (!this.unit.unit.IsImmuneToStaggerChange)
						{
							// Example: stagger 3 with a change of -5 and StaggerMax 10 gives 0.
							var newStagger = (currentStagger + staggerAmount).Clamp(0, this.unit.unit.StaggerMax);
							var staggerChanged = newStagger - currentStagger;
							currentStagger += staggerChanged;
						}
					}
				}

				/// <summary>
				/// Adds defense modifiers to the estimate and records overwatch, return-fire and
				/// guarding effects so that IsGuarded and reaction estimates can find them.
				/// </summary>
				public void ApplyEffect(Effect effect, CombatUnit source)
				{
					foreach (var unitModifier in effect.UnitModifiers)
					{
						var data = unitModifier.ModifierData;
						// A modifier with no tags always applies; otherwise the unit must have
						// every one of its tags.
						if (data.tags.Length == 0 || this.unit.Unit.Tags.IsSupersetOf(data.tags))
						{
							healthDefense.AddModifiers(data.modHealthDefensePercent, data.modHealthDefenseAbsolute, ModifiedValue.Category.Other);
							armorDefense.AddModifiers(data.modArmorDefensePercent, data.modArmorDefenseAbsolute, ModifiedValue.Category.Other);
							shieldDefense.AddModifiers(data.modShieldDefensePercent, data.modShieldDefenseAbsolute, ModifiedValue.Category.Other);
						}
					}

					// create a pseudo implementation of all this
					if (this.unit.Game.HasPower(effect.EffectData.overwatchPower))
					{
						// connectToCombat is false, so these effect objects get no expiry and
						// subscribe to no combat events.
						overwatchEffects.Add(new CombatUnitEffect(this.unit.combat, this.unit, new UnitEffect(this.unit.Unit, effect), source, false));
					}
					if (this.unit.Game.HasPower(effect.EffectData.returnFirePower))
					{
						returnFireEffects.Add(new CombatUnitEffect(this.unit.combat, this.unit, new UnitEffect(this.unit.Unit, effect), source, false));
					}
					if (effect.EffectData.guarded)
					{
						guardingEffects.Add(new CombatUnitEffect(this.unit.combat, this.unit, new UnitEffect(this.unit.Unit, effect), source, false));
					}
				}

				/// <summary>
				/// Adds one entry to guardians for each living guarding effect, so a guardian with
				/// two such effects appears twice.
				/// </summary>
				public bool IsGuarded(Dictionary<CombatUnit, CombatUnit.EstimatedState> estimatedUnitStates, ref List<CombatUnit> guardians)
				{
					var guarded = false;
					foreach (var estimatedUnitEffect in guardingEffects)
					{
						if (!estimatedUnitStates.ContainsKey(estimatedUnitEffect.SourceUnit))
						{
							// Guardians without an estimate get a fresh one in the shared
							// dictionary, so later calls see the same state.
							estimatedUnitStates[estimatedUnitEffect.SourceUnit] = new EstimatedState(estimatedUnitEffect.SourceUnit);
						}
						if (estimatedUnitStates[estimatedUnitEffect.SourceUnit].health > 0)
						{
							guardians.Add(estimatedUnitEffect.SourceUnit);
							guarded = true;
						}
					}
					return guarded;
				}

				/// <summary>
				/// Maps each effect to the live unit's combat effect with the same ID and skips IDs
				/// the unit lacks.
				/// </summary>
				List<CombatUnitEffect> GetUnitEffects(GameElementCollection<UnitEffect> effects)
				{
					var effectList = new List<CombatUnitEffect>();
					foreach (var effect in effects)
					{
						if (unit.Effects.Has(effect.ID))
						{
							effectList.Add(unit.Effects[effect.ID]);
						}
					}
					return effectList;
				}
			}
		}
	}
}
