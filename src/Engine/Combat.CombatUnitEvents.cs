/*
 * The CombatUnit part handles a combatant's combat events. ConnectToCombat subscribes its handlers
 * to the Combat's events. Most handlers first check that the event concerns this unit, then change
 * the wrapped unit's health, armor, shield or energy, its state, its effect collection or its
 * scheduled power execution. Effects are kept in two places: on the wrapped unit through
 * AddEffect/RemoveEffect, and in the combat-side effects collection; the handlers update both
 * together. Per-round ticking adds up the changes from every effect and applies them once,
 * clamped, afterwards. EstimatedState copies a unit's live values into a separate object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peltetix.SRRW.Data;
using UnityEngine;

namespace Peltetix.SRRW.Engine
{
	public partial class Combat : GameElement
	{
		public partial class CombatUnit : GameElement
		{
			#region Internal state

			public partial class EstimatedState
			{
				/// <summary>
				/// These modifier-aware values are copied from the unit's getters when the snapshot
				/// is built.
				/// </summary>
				public ModifiedValue armorMax;
				public ModifiedValue armorWeaken;
				public ModifiedValue shieldCap;
				public float energy;

				public ModifiedValue healthDefense;
				public ModifiedValue armorDefense;
				public ModifiedValue shieldDefense;

				/// <summary>
				/// Each list is built through GetUnitEffects from the unit's matching effect
				/// collection at construction time.
				/// </summary>
				public List<CombatUnitEffect> overwatchEffects;
				public List<CombatUnitEffect> returnFireEffects;
				public List<CombatUnitEffect> guardingEffects;

				/// <summary>
				/// The power fields below are filled only when the unit is Executing; otherwise
				/// they keep their defaults (false, null, 0).
				/// </summary>
				public bool hasPowerExecution;
				public CombatUnitPower currentPower;
				public float interruptThreshold;

				public bool wasInterrupted;

				public int currentStagger;

				public CombatTime powerExecutionTime;

				public bool susceptibleToFirstStrike;

				public List<Vulnerability> exploitedVulnerabilities;

				private CombatUnit unit;

				private int _health;
				private int _armor;
				private int _shield;

				private int processedVulnerabilityIndex;
				private bool lateKill;

				/// <summary>
				/// The constructor reads everything from the live unit, so the snapshot reflects
				/// the moment it is constructed.
				/// </summary>
				public EstimatedState(CombatUnit unit)
				{
					this.unit = unit;

					health = unit.unit.CurrentHealth;
					armor = unit.unit.CurrentArmor;
					armorMax = unit.unit.GetArmorMaxAsModifiedValue();
					armorWeaken = unit.unit.GetArmorWeakenAsModifiedValue();
					shield = unit.unit.CurrentShield;
					shieldCap = unit.unit.GetShieldCapAsModifiedValue();
					energy = unit.unit.CurrentEnergy;

					healthDefense = unit.unit.GetHealthDefenseAsModifiedValue();
					armorDefense = unit.unit.GetArmorDefenseAsModifiedValue();
					shieldDefense = unit.unit.GetShieldDefenseAsModifiedValue();

					overwatchEffects = GetUnitEffects(unit.unit.OverwatchEffects);
					returnFireEffects = GetUnitEffects(unit.unit.ReturnFireEffects);
					guardingEffects = GetUnitEffects(unit.unit.GuardingEffects);

					hasPowerExecution = unit.State == UnitState.Executing;
					if (hasPowerExecution)
					{
						currentPower = unit.CurrentPowerExecution.power;
						interruptThreshold = unit.RemainingInterruptThreshold;
						// The power-time lookup runs only in the Executing branch, where the unit
						// has a scheduled execution.
						powerExecutionTime = unit.Combat.schedule.FindPowerExecutionTime(unit);
					}

					currentStagger = unit.CurrentStagger;
					wasInterrupted = unit.WasInterrupted;

					susceptibleToFirstStrike = unit.SusceptibleToFirstStrike;

					// The snapshot starts with no exploited vulnerabilities.
					exploitedVulnerabilities = new List<Vulnerability>();
				}
			}

			#endregion Internal state

			#region Internal subscriptions

			/// <summary>
			/// These events fire for every unit in the combat, so each handler checks whether the
			/// event concerns this unit.
			/// </summary>
			private void ConnectToCombat(Combat combat)
			{
				combat.OnPowerExecuting += OnPowerExecuted;

				combat.OnUnitPrepared += OnUnitPrepared;
				combat.OnUnitRecovered += OnUnitRecovered;

				combat.OnDamageApplied += OnDamageApplied;
				// Reflected damage goes to the same handler, so it is applied exactly like direct
				// damage.
				combat.OnDamageReflected += OnDamageApplied;
				combat.OnTimeBoosted += OnTimeBoosted;

				combat.OnEffectApplied += OnEffectApplied;
				combat.OnEffectCancelled += OnEffectCancelled;
				combat.OnEffectExpired += OnEffectExpired;
				combat.OnArmorGained += OnArmorGained;
				combat.OnShieldGained += OnShieldGained;
				combat.OnHealed += OnHealed;
				combat.OnEnergyDamage += OnEnergyDamage;
				combat.OnEnergyGain += OnEnergyGain;

				combat.OnUnitMoved += OnUnitMoved;

				combat.OnAllEffectsTicked += OnAllEffectsTicked;

				combat.OnCombatAdvancedToNextRound += OnCombatAdvancedToNextRound;

				combat.OnTransferStat += OnTransferStat;

				combat.OnPostCombatProcessed += OnPostCombatProcessed;

				combat.OnStaggerChange += OnStaggerChange;
			}

			private void OnUnitPowerAdded(UnitPower unitPower)
			{
				// Powers are keyed by the power's ID, which is the key the removal handler uses.
				powers.Add(new CombatUnitPower(combat, this, unitPower));
			}

			private void OnUnitPowerRemoved(UnitPower unitPower)
			{
				powers.Remove(unitPower.Power.ID);
			}

			private void OnUnitCurrentEnergyChanged(Unit unit, float previousEnergy, float currentEnergy)
			{
				// Any change to energy can move the unit into or out of an energy effect's range.
				RefreshEnergyEffects();
			}

			private void OnUnitEnergyTypeChanged(Unit unit, EnergyTypeData previousEnergyType, EnergyTypeData currentEnergyType)
			{
				RefreshEnergyEffects();
			}

			private void OnPowerExecuted(CombatPowerExecution powerExecution, bool successfulExecution, IList<CombatPowerResult> results)
			{
				// Only this unit's own execution ends here; the success flag and results are not
				// used.
				if (currentPowerExecution == powerExecution)
				{
					EndPowerExecution();
				}
			}

			private void OnUnitPrepared(CombatUnit unit)
			{
				// Preparing is the only state this event moves to Ready.
				if (this == unit && State == UnitState.Preparing)
				{
					State = UnitState.Ready;
				}
			}

			private void OnUnitRecovered(CombatUnit unit)
			{
				if (this == unit && State == UnitState.Recovering)
				{
					State = UnitState.Ready;
					// Recovery starts a fresh turn by resetting the power count and the interrupt
					// flag.
					numPowersUsed = 0;
					wasInterrupted = false;
				}
			}

			private void OnDamageApplied(CombatUnit unit, DamageDetails details)
			{
				// && binds tighter than ||, so the damage lands on the target if it is unguarded,
				// or on the guardian if it is guarded.
				if (!details.guarded && this == unit || details.guarded && this == details.guardian)
				{
					// Health loss is the base damage plus every elemental amount; for example 10
					// base, 3 fire and 2 ice gives 15.
					float elementalDamageSum = details.damage;
					foreach (var elementalDamage in details.elementalDamage)
					{
						elementalDamageSum += elementalDamage.Value;
					}

					// Nothing is clamped here, so health may go below zero; the death check below
					// relies on that.
					this.unit.CurrentHealth -= elementalDamageSum;
					this.unit.CurrentArmor -= details.armorDamage;
					this.unit.CurrentShield -= details.shieldDamage;

					if (details.firstStrike)
					{
						// First-strike susceptibility stays cleared until
						// OnCombatAdvancedToNextRound sets it again.
						susceptibleToFirstStrike = false;
					}

					if (State == UnitState.Executing)
					{
						if (details.timeDamage > 0f)
						{
							// Time damage pushes the scheduled execution later; the int cast
							// truncates, so 2.7 becomes a delay of 2.
							ReschedulePowerExecution((int)details.timeDamage);

							if (IsEnemyUnit)
							{
								Game.TimeStaggeredDuringRun += details.timeDamage;

								// If a speed break was achieved, give focus.
								if (details.brokeTimeDamageThreshold)
								{
									Game.ChangePlayerResources(new ResourceCollection(Game.SquadFocusResourceType, Game.Rules.squadFocusGainedOnTimeDamageThreshold));
									OnBrokeTimeDamageThreshold(this);
									Game.BreaksDuringRun++;
								}
							}
						}

						// The threshold only counts down here; whether an interrupt happens comes
						// from details.interrupted.
						interruptThreshold -= details.interruptDamage;
						previousInterruptDamage += details.interruptDamage;
						if (details.interrupted)
						{
							if (currentPowerExecution.power.Power.IsComboPower)
							{
								// The partner is interrupted first, because
								// InterruptPowerExecution clears currentPowerExecution, which
								// InterruptComboPartner needs to find the partner.
								InterruptComboPartner();
							}
							InterruptPowerExecution();
						}
					}

					// If unit's health drops to zero, its behaviour on death is defined by the state it goes into.
					// Suicided - the unit suicided by using a power that does more damage than SUICIDAL_DAMAGE. We want to
					//            ignore them entirely.
					if (this.unit.CurrentHealth <= 0f)
					{
						if (details.damage >= SUICIDAL_DAMAGE)
						{
							State = UnitState.Suicided;
						}
						else
						{
							State = UnitState.Dying;
						}
					}

					// Run statistics go by the side of the event's target parameter, not of a
					// guardian that absorbed the damage.
					var totalDamageDealt = elementalDamageSum + details.armorDamage + details.shieldDamage;
					if(unit.IsPlayerUnit)
                    {
						Game.DamageReceivedDuringRun += totalDamageDealt;
                    }
                    else
                    {
						Game.DamageDealtDuringRun += totalDamageDealt;
						Game.ArmorDamageDealtDuringRun += details.armorDamage;
						Game.CriticalDamageDuringRun += details.criticalDamage;
					}
				}
			}

			private void OnTimeBoosted(CombatUnit unit, float timeBoost, CombatUnit sourceUnit)
			{
				if (this == unit && State == UnitState.Executing && timeBoost > 0f)
				{
					// A boost passes a negative delta to move the execution earlier;
					// ReschedulePowerExecution keeps it from going before the current time.
					ReschedulePowerExecution((int)-timeBoost);
				}
			}

			private void OnEffectApplied(CombatUnit unit, Effect effect, CombatUnit sourceUnit, CombatPowerExecution powerExecution)
			{
				if (this == unit)
				{
					// This returns null when a higher-priority unstackable effect blocks the new
					// one, and nothing is tracked then.
					var unitEffect = AddEffectToUnit(effect);
					if (unitEffect != null)
					{
						// The ID check keeps the same unit effect from being wrapped twice.
						if (!effects.Has(unitEffect.ID))
						{
							var combatUnitEffect = new CombatUnitEffect(combat, this, unitEffect, sourceUnit, true);
							effects.Add(combatUnitEffect);

							if (powerExecution != null && powerExecution.power.Power.TetherAllEffects)
							{
								// Tethered effects are cancelled when the effect they are tethered
								// to is removed (see RemoveEffect).
								powerExecution.AddTetheredEffect(combatUnitEffect);
							}

							if (unit.State == UnitState.Ready && effect.EffectData.preventsRecovery)
							{
								// A Ready unit that receives a recovery-preventing effect is moved
								// straight to Recovering, writing the state field directly.
								unit.state = UnitState.Recovering;
							}
						}
					}
				}
			}

			/// <summary>
			/// Before adding, this applies the unstackable-group rules against the effects the unit
			/// already has.
			/// </summary>
			private UnitEffect AddEffectToUnit(Effect effect)
			{
				// Unstackable group checks.
				if (effect.EffectData.isStackable == false && !String.IsNullOrEmpty(effect.EffectData.unstackableGroup))
				{
					for (int i = 0; i < effects.Count; i++)
					{
						var combatUnitEffect = effects[i];
						// Once the loop reaches the same effect already present, it stops checking
						// the group and the add goes ahead.
						if (combatUnitEffect.Effect.Effect == effect)
						{
							break;
						}
						if (combatUnitEffect.Effect.Effect.EffectData.unstackableGroup == effect.EffectData.unstackableGroup)
						{
							// An existing member with strictly higher priority rejects the new
							// effect; for example existing 2 and new 1 returns null, while
							// existing 1 and new 1 cancels the existing one.
							if (combatUnitEffect.Effect.Effect.EffectData.unstackablePriority > effect.EffectData.unstackablePriority)
							{
								return null;
							}

							combat.OnEffectCancelled(this, combatUnitEffect.Effect.Effect, 0);
							// The cancellation takes the entry out of effects, so the next entry
							// moves into slot i and has to be checked again.
							i--;
						}
					}
				}

				return unit.AddEffect(effect);
			}

			private void OnEffectCancelled(CombatUnit unit, Effect effect, int cancelLimit)
			{
				if (this == unit)
				{
					// Stackable effects can have several entries, removed up to cancelLimit;
					// non-stackable ones have at most the first match removed.
					if (effect.EffectData.isStackable)
					{
						for (int i = 0; i < effects.Count; i++)
						{
							var combatUnitEffect = effects[i];
							if (combatUnitEffect.Effect.Effect == effect)
							{
								var unitEffect = this.unit.RemoveEffect(combatUnitEffect.Effect);
								if (unitEffect != null)
								{
									if (effects.Has(unitEffect.ID))
									{
										RemoveEffect(unitEffect.ID);
										--cancelLimit;
										// The limit is decremented before it is compared with
										// zero, so a limit of 0 becomes -1 and never matches; a
										// limit of 0 therefore removes every stack, and a limit of
										// 2 removes two.
										if (cancelLimit == 0)
										{
											break;
										}
										// Steps back because the removal shifted the next entry
										// into slot i.
										--i;
									}
								}
							}
						}
					}
					else
					{
						// Count is cached, which holds because the loop exits right after its only
						// removal.
						for (int i = 0, count = effects.Count; i < count; i++)
						{
							var combatUnitEffect = effects[i];
							if (combatUnitEffect.Effect.Effect == effect)
							{
								var unitEffect = this.unit.RemoveEffect(combatUnitEffect.Effect);
								if (unitEffect != null)
								{
									if (effects.Has(unitEffect.ID))
									{
										RemoveEffect(unitEffect.ID);
										break;
									}
								}
							}
						}
					}
				}
			}

			private void OnEffectExpired(CombatUnit unit, CombatUnitEffect effect)
			{
				if (this == unit)
				{
					var unitEffect = this.unit.RemoveEffect(effect.Effect);
					if (unitEffect != null)
					{
						if (effects.Has(unitEffect.ID))
						{
							RemoveEffect(unitEffect.ID);

							// Expiry can trigger follow-up powers; IDs that GetPower cannot
							// resolve are skipped.
							foreach (var powerID in unitEffect.Effect.EffectData.activatePowersOnExpiry)
							{
								var power = Game.GetPower(powerID);
								if (power != null)
								{
									combat.OnPowerActivated(this, power);
								}
							}
						}
					}
				}
			}

			private void OnArmorGained(CombatUnit unit, float armorAmount, CombatUnit sourceUnit)
			{
				if (this == unit)
				{
					// Gains are capped at the maximum but have no lower bound here.
					this.unit.CurrentArmor = Mathf.Min(this.unit.CurrentArmor + armorAmount, this.unit.ArmorMax);
				}
			}

			private void OnShieldGained(CombatUnit unit, float shieldAmount, CombatUnit sourceUnit)
			{
				if (this == unit)
				{
					// Same capping as armor, against ShieldCap.
					this.unit.CurrentShield = Mathf.Min(this.unit.CurrentShield + shieldAmount, this.unit.ShieldCap);
				}
			}

			private void OnHealed(CombatUnit unit, float healAmount, CombatUnit sourceUnit)
			{
				if (this == unit)
				{
					// Healing cannot go above MaximumHealth.
					this.unit.CurrentHealth = Mathf.Min(this.unit.CurrentHealth + healAmount, this.unit.MaximumHealth);
				}
			}

			private void OnEnergyDamage(CombatUnit unit, float energyDamage, CombatUnit sourceUnit)
			{
				if (this == unit)
				{
					// Both energy handlers add the signed amount and clamp to 0..MaximumEnergy;
					// for example a maximum of 100, a current 90 and +20 gives 100.
					this.unit.CurrentEnergy = Mathf.Clamp(this.unit.CurrentEnergy + energyDamage, 0f, this.unit.MaximumEnergy);
				}
			}

			private void OnEnergyGain(CombatUnit unit, float energyGain, CombatUnit sourceUnit)
			{
				if (this == unit)
				{
					this.unit.CurrentEnergy = Mathf.Clamp(this.unit.CurrentEnergy + energyGain, 0f, this.unit.MaximumEnergy);
				}
			}

			private void OnUnitMoved(CombatUnit unit, Position position)
			{
				if (this == unit)
				{
					// The old slot is cleared before the new one is written, so the unit's ID
					// appears in only one slot.
					combat.unitsByPosition[(int)unit.position] = null;
					unit.position = position;
					combat.unitsByPosition[(int)unit.position] = unit.unit.ID;
				}
			}

			private void OnCombatAdvancedToNextRound()
			{
				if (State == UnitState.Waiting)
				{
					// Waiting units get to act again each round, and every unit becomes open to
					// first strike once more.
					State = UnitState.Ready;
				}

				susceptibleToFirstStrike = true;
			}

			private void ReschedulePowerExecution(int delta)
			{
				// Example: scheduled at 120, current time 110, delta -15 gives 105, which is
				// raised to 110, so an execution never lands in the past.
				CombatTime powerExecutionTime = combat.schedule.FindPowerExecutionTime(this) + delta;
				if (powerExecutionTime < combat.time)
				{
					powerExecutionTime = combat.time;
				}
				combat.schedule.ReschedulePowerExecution(powerExecutionTime, this);
			}

			/// <summary>
			/// Ticks only the given effects, unlike OnAllEffectsTicked, which ticks all of them;
			/// both add up the changes and then apply each stat once.
			/// </summary>
			public void TickEffects(GameElementCollection<CombatUnitEffect> tickEffects)
			{
				var  healthDelta = 0f;
				var armorDelta = 0f;
				var shieldDelta = 0f;
				var energyDelta = 0f;
				int staggerChange = 0;
				tickEffects.ForEach(e => TickEffect(e, ref healthDelta, ref armorDelta, ref shieldDelta, ref energyDelta, ref staggerChange));

				// Stats are applied in the order shield, armor, health, energy, each clamped
				// between 0 and its maximum.
				unit.CurrentShield = MathExtensions.Clamp(unit.CurrentShield + shieldDelta, 0f, unit.ShieldCap);
				unit.CurrentArmor = MathExtensions.Clamp(unit.CurrentArmor + armorDelta, 0f, unit.ArmorMax);
				unit.CurrentHealth = MathExtensions.Clamp(unit.CurrentHealth + healthDelta, 0f, unit.MaximumHealth);
				unit.CurrentEnergy = MathExtensions.Clamp(unit.CurrentEnergy + energyDelta, 0f, unit.MaximumEnergy);
				if (!unit.IsImmuneToStaggerChange)
				{
					// Stagger changes are ignored entirely for units immune to them.
					currentStagger = MathExtensions.Clamp(currentStagger + staggerChange, 0, unit.StaggerMax);
				}

				// The Dead check keeps an already dead unit from being put back into Dying.
				if (unit.CurrentHealth <= 0f && State != UnitState.Dead)
				{
					State = UnitState.Dying;
				}
			}

			private void TickEffect(CombatUnitEffect e, ref float healthDelta, ref float armorDelta, ref float shieldDelta, ref float energyDelta, ref int staggerChange)
			{
				// Effects not currently in this unit's collection do not tick.
				if (!effects.Has(e))
				{
					return;
				}

				var effect = e.Effect.Effect;
				var effectData = effect.EffectData;

				// Track shield, armor and health changes that happen from the effect itself.
				shieldDelta += effectData.shieldGainPerRound;
				shieldDelta -= effectData.shieldDamagePerRound;
				armorDelta += effectData.armorGainPerRound;
				armorDelta -= effectData.armorDamagePerRound;
				healthDelta += effectData.healPerRound;
				healthDelta -= effectData.damagePerRound;

				// Track energy changes that might happen due to the unit's energy type.
				if (unit.EnergyType != null)
				{
					// Per-round energy amount: a percent of the maximum plus an absolute amount,
					// rounded by the energy type; for example 10% of 50 plus 2.5 is 7.5, which
					// becomes 8 when rounding up and 7 otherwise.
					float deltaChange = (effectData.energyDamagePercentPerRound * unit.MaximumEnergy) * 0.01f + (effectData.energyDamageAbsolutePerRound);
					deltaChange = unit.EnergyType.roundUp ? MathExtensions.Ceil(deltaChange) : MathExtensions.Floor(deltaChange);
					energyDelta += deltaChange;
					deltaChange = (effectData.energyGainPercentPerRound * unit.MaximumEnergy) * 0.01f + (effectData.energyGainAbsolutePerRound);
					deltaChange = unit.EnergyType.roundUp ? MathExtensions.Ceil(deltaChange) : MathExtensions.Floor(deltaChange);
					energyDelta += deltaChange;
				}

				// Squad focus is granted right away rather than added to the deltas.
				if (e.Unit.IsPlayerUnit)
				{
					if (effectData.squadFocusPerRound != 0)
					{
						Game.ChangePlayerResources(new ResourceCollection(Game.SquadFocusResourceType, effectData.squadFocusPerRound));
					}
				}

				// Same for elemental damage.
				var elementalDamage = 0f;
				for (int i = 0, count = effect.ElementalTypes.Count; i < count; i++)
				{
					var elementalType = effect.ElementalTypes[i];
					var baseDamagePerRound = effect.GetElementalDamagePerRound(elementalType);
					var resistance = unit.GetElementalResistance(elementalType);
					// Resistance reduces each element separately and cannot go below zero; for
					// example 5 fire damage against 8 resistance gives 0, not -3.
					elementalDamage += (baseDamagePerRound - resistance).ClampMin(0f);
				}
				healthDelta -= elementalDamage;

				// The transfer helpers write stats directly through the setter lambdas during the
				// tick, not through the deltas that are applied afterward.
				TransferPercent(effectData.transferHealthPercent, e.SourceUnit, this, this, u => u.Unit.MaximumHealth, u => u.Unit.CurrentHealth, (u, v) => u.Unit.CurrentHealth = v, v => combat.currentEvent?.NotifyHealthTransfer(e, e.SourceUnit, this, v));
				TransferAbsolute(effectData.transferHealthAbsolute, e.SourceUnit, this, this, u => u.Unit.MaximumHealth, u => u.Unit.CurrentHealth, (u, v) => u.Unit.CurrentHealth = v, v => combat.currentEvent?.NotifyHealthTransfer(e, e.SourceUnit, this, v));

				TransferPercent(effectData.transferArmorPercent, e.SourceUnit, this, this, u => u.Unit.ArmorMax, u => u.Unit.CurrentArmor, (u, v) => u.Unit.CurrentArmor = v, v => combat.currentEvent?.NotifyArmorTransfer(e, e.SourceUnit, this, v));
				TransferAbsolute(effectData.transferArmorAbsolute, e.SourceUnit, this, this, u => u.Unit.ArmorMax, u => u.Unit.CurrentArmor, (u, v) => u.Unit.CurrentArmor = v, v => combat.currentEvent?.NotifyArmorTransfer(e, e.SourceUnit, this, v));

				TransferPercent(effectData.transferShieldPercent, e.SourceUnit, this, this, u => u.Unit.ShieldCap, u => u.Unit.CurrentShield, (u, v) => u.Unit.CurrentShield = v, v => combat.currentEvent?.NotifyShieldTransfer(e, e.SourceUnit, this, v));
				TransferAbsolute(effectData.transferShieldAbsolute, e.SourceUnit, this, this, u => u.Unit.ShieldCap, u => u.Unit.CurrentShield, (u, v) => u.Unit.CurrentShield = v, v => combat.currentEvent?.NotifyShieldTransfer(e, e.SourceUnit, this, v));

				// Energy is transferred only when the source and this unit have the same energy
				// type.
				if (e.SourceUnit.Unit.EnergyType == Unit.EnergyType)
				{
					TransferPercent(effectData.transferEnergyPercent, e.SourceUnit, this, this, u => u.Unit.MaximumEnergy, u => u.Unit.CurrentEnergy, (u, v) => u.Unit.CurrentEnergy = v, v => combat.currentEvent?.NotifyEnergyTransfer(e, e.SourceUnit, this, v));
					TransferAbsolute(effectData.transferEnergyAbsolute, e.SourceUnit, this, this, u => u.Unit.MaximumEnergy, u => u.Unit.CurrentEnergy, (u, v) => u.Unit.CurrentEnergy = v, v => combat.currentEvent?.NotifyEnergyTransfer(e, e.SourceUnit, this, v));
				}

				if (effectData.staggerChangePerRound != 0)
				{
					staggerChange += effectData.staggerChangePerRound;
				}

				if (e.Effect.Effect.HasTick && e.Effect.Effect.CombatDuration == 0)
				{
					// A ticking effect with zero combat duration is scheduled to expire at the
					// current time, right after its tick.
					this.combat.schedule.ScheduleEffectExpiry(combat.time, e);
				}
			}

			private void OnAllEffectsTicked()
			{
				var healthDelta = 0f;
				var armorDelta = 0f;
				var shieldDelta = 0f;
				var energyDelta = 0f;
				int staggerChange = 0;
				// This is the same accumulation as TickEffects, applied to every effect the unit
				// holds.
				effects.ForEach(e => TickEffect(e, ref healthDelta, ref armorDelta, ref shieldDelta, ref energyDelta, ref staggerChange));

				unit.CurrentShield = MathExtensions.Clamp(unit.CurrentShield + shieldDelta, 0f, unit.ShieldCap);

				unit.CurrentArmor = MathExtensions.Clamp(unit.CurrentArmor + armorDelta, 0f, unit.ArmorMax);
				unit.CurrentHealth = MathExtensions.Clamp(unit.CurrentHealth + healthDelta, 0f, unit.MaximumHealth);
				unit.CurrentEnergy = MathExtensions.Clamp(unit.CurrentEnergy + energyDelta, 0f, unit.MaximumEnergy);
				if (!unit.IsImmuneToStaggerChange)
				{
					currentStagger = MathExtensions.Clamp(currentStagger + staggerChange, 0, unit.StaggerMax);
				}

				if (unit.CurrentHealth <= 0f && State != UnitState.Dead)
				{
					State = UnitState.Dying;
				}
			}

			private void OnTransferStat(CombatUnit source, CombatUnit target, CombatPowerResult.TransferType type, float amount)
			{
				if (this == source)
				{
					// No clamping is applied; when source and target are the same unit, both
					// blocks run and cancel out.
					switch (type)
					{
						case CombatPowerResult.TransferType.Health:
							unit.CurrentHealth -= amount;
							break;
						case CombatPowerResult.TransferType.Armor:
							unit.CurrentArmor -= amount;
							break;
						case CombatPowerResult.TransferType.Shield:
							unit.CurrentShield -= amount;
							break;
						case CombatPowerResult.TransferType.Energy:
							unit.CurrentEnergy -= amount;
							break;
					}
				}

				if (this == target)
				{
					switch (type)
					{
						case CombatPowerResult.TransferType.Health:
							unit.CurrentHealth += amount;
							break;
						case CombatPowerResult.TransferType.Armor:
							unit.CurrentArmor += amount;
							break;
						case CombatPowerResult.TransferType.Shield:
							unit.CurrentShield += amount;
							break;
						case CombatPowerResult.TransferType.Energy:
							unit.CurrentEnergy += amount;
							break;
					}
				}
			}

			private void OnPostCombatProcessed()
			{
				// After combat the unit leaves combat mode and stops receiving the wrapped unit's
				// events.
				unit.InCombat = false;

				DisconnectFromUnit(unit);
			}

			private void OnStaggerChange(CombatUnit unit, int staggerChange)
			{
				if (this == unit)
				{
					// Unlike ticked stagger, this change is neither clamped nor checked for
					// immunity.
					currentStagger += staggerChange;
				}
			}

            #endregion Internal subscriptions

            #region Internal backend

            private void RemoveEffect(string unitEffectID)
			{
				if (effects.Has(unitEffectID))
				{
					var unitEffect = effects[unitEffectID];
					// Removal also cancels each tethered effect on its own unit, with a limit of
					// 0, which removes all of its stacks.
					effects.Remove(unitEffectID);

					for (int i = 0, count = unitEffect.TetheredEffects.Count; i < count; i++)
					{
						var tetheredEffect = unitEffect.TetheredEffects[i];
						combat.OnEffectCancelled(tetheredEffect.Unit, tetheredEffect.Effect.Effect, 0);
					}
				}
			}

			private void EndPowerExecution()
			{
				// The next state is decided before the execution reference is cleared.
				CheckPowerUseState();

				currentPowerExecution = null;

				if (powerExecutionChatter != null)
				{
					// Chatter waiting on this execution is queued to trigger once the execution
					// ends.
					combat.queuedEventTriggers.Add(powerExecutionChatter);
					powerExecutionChatter = null;
				}
			}

			private void InterruptPowerExecution()
			{
				// The order matters: listeners are told first, the state is settled, and the
				// execution is unscheduled and reported before its reference is dropped.
				previousInterruptDamage = 0f;

				combat.OnUnitInterrupted(this);

				CheckPowerUseState();

				combat.schedule.UnschedulePowerExecution(currentPowerExecution);
				combat.OnPowerExecutionInterrupted(currentPowerExecution);

				currentPowerExecution = null;

				wasInterrupted = true;
			}

			private void CheckPowerUseState()
			{
				// Example: with PowersPerTurn 2, one power used leads to Ready and two lead to
				// Recovering; prevented recovery also keeps the unit Ready.
				if (numPowersUsed < unit.PowersPerTurn && !unit.IsRecoveryPrevented)
				{
					State = UnitState.Ready;
				}
				else
				{
					State = UnitState.Recovering;
				}
			}

			/// <summary>
			/// Re-evaluates the power use state of a unit that is recovering or waiting.
			/// </summary>
			public void ForceRecover()
			{
				if (State == UnitState.Recovering || State == UnitState.Waiting)
				{
					CheckPowerUseState();
				}
			}

			private void InterruptComboPartner()
			{
				// The partner is found through this unit's current execution, so that execution
				// must still be set.
				currentPowerExecution.GetOtherUnitInCombo(this).InterruptPowerExecution();
			}

			/// <summary>
			/// Rebuilds the energy-driven effects from scratch: all current ones are removed, then
			/// every energy effect whose range contains the current energy is added again.
			/// </summary>
			private void RefreshEnergyEffects()
			{
				if (unit.EnergyType == null)
				{
					return;
				}

				foreach (var effect in energyEffects)
				{
					unit.RemoveEffect(effect.Effect);
					effects.Remove(effect);
				}

				energyEffects.Clear();

				foreach (var energyEffect in unit.EnergyType.energyEffects)
				{
					var effectData = Game.GetEnergyEffectData(energyEffect);
					// An empty class list means the effect applies to every unit class.
					if (effectData.viableUnitClasses.Length == 0 || effectData.viableUnitClasses.Contains(unit.UnitClassData.id))
					{
						var effect = Game.GetEffect(effectData.effect);
						// Both ends of the range count; for example a range of 20 to 50 applies at
						// exactly 50 energy.
						if (unit.CurrentEnergy >= effectData.minimumAmount && unit.CurrentEnergy <= effectData.maximumAmount)
						{
							var alreadyHas = false;
							foreach (var curEnergyEffect in energyEffects)
							{
								if (curEnergyEffect.Effect.Effect == effect)
								{
									alreadyHas = true;
									break;
								}
							}

							// The check stops the same effect being added twice when several
							// energy entries resolve to it.
							if (!alreadyHas)
							{
								var unitEffect = AddEffectToUnit(effect);
								if (unitEffect != null)
								{
									var combatUnitEffect = new CombatUnitEffect(combat, this, unitEffect, this, true);
									energyEffects.Add(combatUnitEffect);
									effects.Add(combatUnitEffect);
								}
							}
						}
						else
						{
							// The list was cleared above, so only an effect added earlier in this
							// same pass can be found and removed here.
							CombatUnitEffect combatUnitEffect = null;
							foreach (var curEnergyEffect in energyEffects)
							{
								if (curEnergyEffect.Effect.Effect == effect)
								{
									combatUnitEffect = curEnergyEffect;
									break;
								}
							}
							if (combatUnitEffect != null)
							{
								unit.RemoveEffect(combatUnitEffect.Effect);
								energyEffects.Remove(combatUnitEffect);
								effects.Remove(combatUnitEffect);
							}
						}
					}
				}
			}

			#endregion Internal backend
		}
	}
}
