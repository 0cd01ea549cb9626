/*
 * Keeps one unit's power in a combat in step with that combat: it tracks whether the power is
 * active, inactive, warming up or cooling down, and decides whether the power can be used and at
 * what targets. Usability joins several checks: silence, state, position, live or dead targets,
 * energy and squad focus. A combo power also needs its partner to be ready. Construction (unless
 * it is a special execution) and Load subscribe handlers to combat and unit events, and those
 * events move the state. Schedule queues a power scheduling on the combat and ConsumeCosts pays
 * for it. The same class also sets when an effect expires, and holds events that save, load and
 * run advance-round, cooldown and effect-expiry steps.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using Peltetix.SRRW.Data;
using static Peltetix.SRRW.Engine.SRRWGameSave;

namespace Peltetix.SRRW.Engine
{
	public partial class Combat : GameElement
	{
		#region Classes
		public partial class CombatUnitEffect : GameElement
		{
			/// <summary>
			/// Turns a duration in rounds into an absolute round boundary and registers it with the
			/// combat schedule. A duration of zero or less leaves hasExpiry false and schedules
			/// nothing.
			/// </summary>
			private void SetExpiry(int duration)
			{
				if (duration > 0)
				{
					hasExpiry = true;

					// The intent is for an effect applied during a round to always potentially be in play during
					// the rest of the round. So if an effect says it lasts for 0 additional rounds, it will
					// expire at the end of the round in which it is applied. However, if it is applied at the
					// very end of the round, it should not expire until the next round. This is handled below
					// by treating effects applied at the start of the round as though they are applied at the
					// end of the round of the previous round.
					if (combat.time.Seconds == 0)
					{
						// At the start of a round (for example round 3, second 0, duration 2) the
						// effect expires at round 5, second 0.
						expiresOn = new CombatTime(combat.time.Rounds + duration, 0);
					}
					else
					{
						// Part way through a round, for example round 3 second 4 with CeilToRounds
						// giving 4 and duration 2, the result is 4 + 2 - 1 = 5. So the effect ends
						// at the same boundary as one applied at the start of round 3.
						expiresOn = new CombatTime(combat.time.CeilToRounds() + duration - 1, 0);
					}

					combat.schedule.ScheduleEffectExpiry(expiresOn, this);
				}
				else
				{
					hasExpiry = false;
				}
			}
		}

		/// <summary>
		/// Per-combat wrapper of a UnitPower that owns its usability state and reacts to combat and
		/// unit events.
		/// </summary>
		public class CombatUnitPower : GameElement
		{
			public enum PowerState { Active, Inactive, WarmingUp, CoolingDown };

			#region Data Members
			private Combat combat = null;
			private Combat.CombatUnit unit = null;
			private UnitPower power = null;

			/// <summary>
			/// Starts as Active. The constructor may change it to Inactive or WarmingUp from the
			/// power data.
			/// </summary>
			private PowerState state = PowerState.Active;
			/// <summary>
			/// Counts successful executions since the last activation. It wraps back to zero when
			/// it reaches the data's onUseActivationCount.
			/// </summary>
			private int onUseActivationCount = 0;

			/// <summary>
			/// These two effects are only set through the six-argument constructor. Other code
			/// reads them through the public properties and they are saved with the power.
			/// </summary>
			private CombatUnitEffect returnFireEffect = null;
			private CombatUnitEffect overwatchEffect = null;
			#endregion

			#region SaveLoad
			/// <summary>
			/// Restores every field first and only then reconnects handlers. ConnectToUnit reads
			/// unit.Unit, so unit must already be loaded. The save passed in must be a
			/// CombatUnitPowerSave, or the cast gives null and the first Load call throws.
			/// </summary>
			public override void Load(GameElementSave save)
			{
				base.Load(save);
				CombatSave.CombatUnitPowerSave combatUnitPowerSave = save as CombatSave.CombatUnitPowerSave;
				combat = combatUnitPowerSave.LoadCombat();
				unit = combatUnitPowerSave.LoadUnit();
				power = combatUnitPowerSave.LoadPower();

				state = combatUnitPowerSave.LoadState();
				onUseActivationCount = combatUnitPowerSave.LoadOnUseActivationCount();

				returnFireEffect = combatUnitPowerSave.LoadReturnFireEffect();
				overwatchEffect = combatUnitPowerSave.LoadOverwatchEffect();

				ConnectToCombat(combat);
				ConnectToUnit(unit.Unit);
			}

			/// <summary>
			/// Writes the same fields that Load reads back. Each cast needs save to be a
			/// CombatUnitPowerSave.
			/// </summary>
			public override void Save(GameElementSave save)
			{
				base.Save(save);
				(save as CombatSave.CombatUnitPowerSave).SaveCombat(combat);
				(save as CombatSave.CombatUnitPowerSave).SaveUnit(unit);
				(save as CombatSave.CombatUnitPowerSave).SavePower(power);

				(save as CombatSave.CombatUnitPowerSave).SaveState(state);
				(save as CombatSave.CombatUnitPowerSave).SaveOnUseActivationCount(onUseActivationCount);

				(save as CombatSave.CombatUnitPowerSave).SaveReturnFireEffect(returnFireEffect);
				(save as CombatSave.CombatUnitPowerSave).SaveOverwatchEffect(overwatchEffect);
			}
			#endregion

			#region Construction
			/// <summary>
			/// Normal construction: not a special execution and no attached return-fire or
			/// overwatch effects.
			/// </summary>
			public CombatUnitPower(Combat combat, CombatUnit unit, UnitPower power) : this(combat, unit, power, false, null, null)
			{
			}

			/// <summary>
			/// When isSpecialExecution is true, all initial state setup and event subscription is
			/// skipped, so the power stays Active and gets no event callbacks. Only the two effect
			/// references are recorded.
			/// </summary>
			public CombatUnitPower(Combat combat, CombatUnit unit, UnitPower power, bool isSpecialExecution,
				CombatUnitEffect returnFireEffect, CombatUnitEffect overwatchEffect) : base(combat, power.ID)
			{
				this.combat = combat;
				this.unit = unit;
				this.power = power;

				if (!isSpecialExecution)
				{
					// beginsDeactivated wins over warmup: such a power starts Inactive and no
					// warmup is scheduled, even when WarmupTime is positive.
					if (power.Power.PowerData.beginsDeactivated)
					{
						state = PowerState.Inactive;
					}
					else if (power.WarmupTime > 0)
					{
						StartWarmup();
					}

					ConnectToCombat(combat);
					ConnectToUnit(unit.Unit);
				}

				this.returnFireEffect = returnFireEffect;
				this.overwatchEffect = overwatchEffect;
			}

			/// <summary>
			/// Empty construction used before Load fills the fields. No handlers are connected
			/// until Load runs.
			/// </summary>
			public CombatUnitPower(IGameContext context) : base(context)
			{
			}
			#endregion

			public CombatUnit Unit
			{
				get { return unit; }
			}

			public UnitPower Power
			{
				get { return power; }
			}

			public PowerState State
			{
				get { return state; }
			}

			/// <summary>
			/// Only an enemy unit whose power captures heroes aims at dead units. All other powers
			/// aim only at living ones.
			/// </summary>
			public bool TargetsDeadEnemies
			{
				get { return (unit.IsEnemyUnit && power.CaptureHero); }
			}

			public int OnUseActivationCount
			{
				get { return onUseActivationCount; }
			}

			public CombatUnitEffect ReturnFireEffect
			{
				get { return returnFireEffect; }
			}

			public CombatUnitEffect OverwatchEffect
			{
				get { return overwatchEffect; }
			}

			public class TargetGroup : List<Combat.Position>
			{
				/// <summary>
				/// Maps each position to the unit at it, in the same order as the positions.
				/// </summary>
				public List<Combat.CombatUnit> GetTargets(Combat combat)
				{
					var units = new List<Combat.CombatUnit>();
					for (int i = 0, iend = Count; i < iend; ++i)
					{
						units.Add(combat.GetUnitAtPosition(this[i]));
					}
					return units;
				}
			}

			/// <summary>
			/// Expected change to a target from one estimated use of a power. Each delta is current
			/// value minus estimated value, so a positive number means the value goes down. For
			/// example, health 100 now and 70 estimated gives healthDelta 30.
			/// </summary>
			public struct EstimatedResults
			{
				public float shieldDelta;
				public float shieldCapDelta;
				public float armorDelta;
				public float healthDelta;
				public float interruptThresholdDelta;
				public float energyDelta;
				public float timeDelta;
				public int staggerDelta;

				public bool lateKill;

				/// <summary>
				/// Adds two estimates field by field. lateKill is not set in the initializer, so a
				/// summed result always has it false.
				/// </summary>
				public static EstimatedResults operator+(EstimatedResults a, EstimatedResults b)
				{
					return new EstimatedResults
					{
						shieldDelta = a.shieldDelta + b.shieldDelta,
						shieldCapDelta = a.shieldCapDelta + b.shieldCapDelta,
						armorDelta = a.armorDelta + b.armorDelta,
						healthDelta = a.healthDelta + b.healthDelta,
						interruptThresholdDelta = a.interruptThresholdDelta + b.interruptThresholdDelta,
						energyDelta = a.energyDelta + b.energyDelta,
						timeDelta = a.timeDelta + b.timeDelta,
						staggerDelta = a.staggerDelta + b.staggerDelta,
					};
				}

				public EstimatedResults(CombatUnit.EstimatedState estimatedState)
				{
					shieldDelta = estimatedState.Unit.Unit.CurrentShield - estimatedState.shield;
					shieldCapDelta = estimatedState.Unit.Unit.ShieldCap - estimatedState.shieldCap;
					// Armor is compared against the estimated armorMax, not an estimated current
					// armor.
					armorDelta = estimatedState.Unit.Unit.CurrentArmor - estimatedState.armorMax;
					healthDelta = estimatedState.Unit.Unit.CurrentHealth - estimatedState.health;
					energyDelta = estimatedState.Unit.Unit.CurrentEnergy - estimatedState.energy;
					staggerDelta = estimatedState.Unit.CurrentStagger - estimatedState.currentStagger;
					lateKill = estimatedState.LateKill;

					// Interrupt threshold and execution time only change while the target is
					// executing a power. Otherwise both deltas are zero.
					if (estimatedState.Unit.State == CombatUnit.UnitState.Executing)
					{
						interruptThresholdDelta = estimatedState.Unit.RemainingInterruptThreshold - estimatedState.interruptThreshold;

						var powerExecution = estimatedState.Unit.CurrentPowerExecution;
						// The time delta is converted to seconds.
						timeDelta = (powerExecution.ExecutionTime - estimatedState.powerExecutionTime).TotalSeconds();
					}
					else
					{
						interruptThresholdDelta = 0f;
						timeDelta = 0f;
					}
				}
			}

			/// <summary>
			/// Runs the estimate on copies of state: a fresh estimated state for the target, and
			/// one for this power's unit as the attacker. The live units are not changed here. The
			/// last argument is true only when the target has a power execution scheduled before
			/// executionTime. The destroyed flag is computed but not returned.
			/// </summary>
			public CombatUnitPower.EstimatedResults EstimateResultsAgainstTarget(CombatUnit target,
				CombatTime executionTime)
			{
				var targetEstimatedState = new CombatUnit.EstimatedState(target);

				bool destroyed;
				targetEstimatedState.EstimatePowerWithNumAttacks(new CombatUnit.EstimatedState(unit), this,
					executionTime, false, false, out destroyed, false,
					targetEstimatedState.hasPowerExecution && targetEstimatedState.powerExecutionTime < executionTime);

				return new CombatUnitPower.EstimatedResults(targetEstimatedState);
			}

			/// <summary>
			/// Checks the unit that would act, which for a secondary combo member is the partner's
			/// unit. If there is no such unit the position is invalid. A front-only power needs
			/// that unit in front, and a moving power needs a move position. The position found is
			/// thrown away; only success matters.
			/// </summary>
			public bool IsValidPosition()
			{
				var sourceUnit = GetSourceUnit();
				if (sourceUnit == null) return false;

				if (power.PositionFrontOnly && !sourceUnit.IsInFrontPosition) { return false; }

				Combat.Position position;
				if (power.MoveSource != Engine.Power.MoveType.None && !combat.GetMovePosition(sourceUnit, power.MoveSource, out position))
				{
					return false;
				}

				return true;
			}

			/// <summary>
			/// Returns true at the first target position holding a unit of the right kind: a dead
			/// unit for capture powers, otherwise a live one. No groups, or only empty ones, give
			/// false.
			/// </summary>
			public bool HasValidTargets()
			{
				var targetGroups = GetValidTargets();

				for (int i = 0, iend = targetGroups.Count; i < iend; ++i)
				{
					for (int j = 0, jend = targetGroups[i].Count; j < jend; ++j)
					{
						var targetPos = targetGroups[i][j];

						if (TargetsDeadEnemies)
						{
							if (combat.HasDeadUnitAtPosition(targetPos))
							{
								return true;
							}
						}
						else
						{
							if (combat.HasLiveUnitAtPosition(targetPos))
							{
								return true;
							}
						}
					}
				}
				return false;
			}

			/// <summary>
			/// Tests membership only by the target's position in any valid group.
			/// </summary>
			public bool IsValidTarget(CombatUnit target)
			{
				var targetGroups = GetValidTargets();

				for (int i = 0, iend = targetGroups.Count; i < iend; ++i)
				{
					if (targetGroups[i].Contains(target.Position))
					{
						return true;
					}
				}
				return false;
			}

			/// <summary>
			/// The sign of EnergyUse shows the direction: positive adds energy, negative spends it.
			/// A power with no energy type always passes, and a unit whose energy type differs
			/// always fails. For example, current energy 30 and use -40 gives -10, which fails
			/// unless the type has a soft minimum. Current 90, maximum 100 and use +20 gives 110,
			/// which fails unless the type has a soft maximum.
			/// </summary>
			public bool HasSufficientEnergy()
			{
				if (power.EnergyType == null) return true;
				if (unit.Unit.EnergyType != power.EnergyType) return false;
				if (power.EnergyUse == 0f) return true;

				if (power.EnergyUse > 0f)
				{
					if (power.EnergyType.softCapMax) return true;
					return (unit.Unit.CurrentEnergy + power.EnergyUse <= unit.Unit.MaximumEnergy);
				}
				else
				{
					if (power.EnergyType.softCapMin) return true;
					return (unit.Unit.CurrentEnergy + power.EnergyUse >= 0f);
				}
			}

			/// <summary>
			/// Only player units pay squad focus. Focus already committed by scheduled powers is
			/// subtracted first. For example, 5 held, 3 scheduled and a cost of 3 leaves 2, so the
			/// check fails.
			/// </summary>
			public bool HasSufficientSquadFocus()
			{
				if (!unit.IsPlayerUnit) return true;
				if (Game.PlayerResources[Game.SquadFocusResourceType] - combat.GetPlayerScheduledSquadFocus()
					< power.SquadFocusCost)
				{
					return false;
				}
				return true;
			}

			#region Usability Logic
			public bool IsUsable()
			{
				// A combo power also needs its partner unit to exist and be Ready. The other
				// checks are the same as the non-combo branch.
				if (power.IsComboPower)
				{
					if (power.Silenced) return false;
					if (state != PowerState.Active) return false;
					var comboPartner = GetComboPartner();
					if (comboPartner == null || comboPartner.State != CombatUnit.UnitState.Ready) return false;
					return (IsValidPosition() && HasValidTargets() && HasSufficientEnergy() && HasSufficientSquadFocus());
				}
				else
				{
					return (!power.Silenced && (state == PowerState.Active) && IsValidPosition() && HasValidTargets() &&
						HasSufficientEnergy() && HasSufficientSquadFocus());
				}
			}

			#region Target Enumeration
			/// <summary>
			/// The untargetable flag is ignored for AOE and OtherAOE powers and for the owning
			/// unit's allies. It only blocks non-area powers aimed at opposing units.
			/// </summary>
			private bool CanTargetUnit(CombatUnit target)
			{
				if (power.Target != Engine.Power.PowerTarget.AOE && power.Target != Engine.Power.PowerTarget.OtherAOE)
				{
					if (!unit.Allies.Units.Has(target) && target.Unit.IsUntargetable) return false;
				}

				// Every listed "with" effect must be present on the target. If any one is missing,
				// the target is rejected.
				for (int i = 0, iend = power.Power.PowerData.requiresTargetsWithEffects.Length; i < iend; ++i)
				{
					bool found = false;
					foreach (var effect in target.Effects)
					{
						if (effect.Effect.Effect.ID == power.Power.PowerData.requiresTargetsWithEffects[i])
						{
							found = true;
							break;
						}
					}
					if (!found) return false;
				}

				// If any listed "without" effect is present, the target is rejected.
				for (int i = 0, iend = power.Power.PowerData.requiresTargetsWithoutEffects.Length; i < iend; ++i)
				{
					bool found = false;
					foreach (var effect in target.Effects)
					{
						if (effect.Effect.Effect.ID == power.Power.PowerData.requiresTargetsWithoutEffects[i])
						{
							found = true;
							break;
						}
					}
					if (found) return false;
				}

				// When the power names an energy target type, the target's energy type must match
				// it exactly.
				if (power.EnergyTargetType != null)
				{
					if (power.EnergyTargetType != target.Unit.EnergyType) return false;
				}

				return true;
			}

			/// <summary>
			/// Builds the target choices as groups of positions. Area and random powers give at
			/// most one group holding every candidate. Single and Other powers give one group per
			/// candidate. With no source unit (a combo secondary with no link) the list is empty.
			/// </summary>
			public List<TargetGroup> GetValidTargets()
			{
				var sourceUnit = GetSourceUnit();
				if (sourceUnit == null)
				{
					return new List<TargetGroup>();
				}

				var result = new List<TargetGroup>();

				switch (power.Target)
				{
					case Engine.Power.PowerTarget.Self:
						{
							// A self power never aims at dead units, so a capture power that
							// targets self gets no groups.
							if (!TargetsDeadEnemies && CanTargetUnit(sourceUnit))
							{
								var targetGroup = new TargetGroup();
								targetGroup.Add(sourceUnit.Position);
								result.Add(targetGroup);
							}
						}
						break;
					case Engine.Power.PowerTarget.AOE:
					case Engine.Power.PowerTarget.OtherAOE:
					case Engine.Power.PowerTarget.Random:
					case Engine.Power.PowerTarget.OtherRandom:
						{
							var targetGroup = new TargetGroup();

							// Allies are skipped entirely while targeting dead enemies.
							if (!TargetsDeadEnemies)
							{
								if (power.Hostility == Engine.Power.PowerHostility.Ally || power.Hostility == Engine.Power.PowerHostility.Any)
								{
									for (int i = 0, iend = sourceUnit.Allies.Units.Count; i < iend; ++i)
									{
										if (sourceUnit.Allies.Units[i].State != CombatUnit.UnitState.Dead &&
											CanTargetUnit(sourceUnit.Allies.Units[i]))
										{
											// The "Other" variants leave out the source unit
											// itself, but keep all its living allies.
											if (sourceUnit.Allies.Units[i] != sourceUnit ||
												(power.Target != Engine.Power.PowerTarget.OtherAOE &&
												power.Target != Engine.Power.PowerTarget.OtherRandom))
											{
												targetGroup.Add(sourceUnit.Allies.Units[i].Position);
											}
										}
									}
								}
							}

							if (power.Hostility == Engine.Power.PowerHostility.Enemy || power.Hostility == Engine.Power.PowerHostility.Any)
							{
								for (int i = 0, iend = sourceUnit.Opposition.Units.Count; i < iend; ++i)
								{
									// Dead enemies are collected without CanTargetUnit, so effect
									// and energy requirements do not filter them.
									if (TargetsDeadEnemies)
									{
										if (sourceUnit.Opposition.Units[i].State == CombatUnit.UnitState.Dead)
										{
											targetGroup.Add(sourceUnit.Opposition.Units[i].Position);
										}
									}
									else if (sourceUnit.Opposition.Units[i].State != CombatUnit.UnitState.Dead &&
										CanTargetUnit(sourceUnit.Opposition.Units[i]))
									{
										targetGroup.Add(sourceUnit.Opposition.Units[i].Position);
									}
								}
							}

							// An empty area group is not added, so HasValidTargets and IsUsable
							// report false for it.
							if (targetGroup.Count > 0)
							{
								result.Add(targetGroup);
							}
						}
						break;
					case Engine.Power.PowerTarget.Single:
					case Engine.Power.PowerTarget.Other:
						{
							if (!TargetsDeadEnemies)
							{
								if (power.Hostility == Engine.Power.PowerHostility.Ally || power.Hostility == Engine.Power.PowerHostility.Any)
								{
									for (int i = 0, iend = sourceUnit.Allies.Units.Count; i < iend; ++i)
									{
										var targetGroup = new TargetGroup();

										if (sourceUnit.Allies.Units[i].State != CombatUnit.UnitState.Dead &&
											CanTargetUnit(sourceUnit.Allies.Units[i]))
										{
											// Other leaves out the source unit, but Single may aim
											// at it.
											if (sourceUnit.Allies.Units[i] != sourceUnit || power.Target != Engine.Power.PowerTarget.Other)
											{
												targetGroup.Add(sourceUnit.Allies.Units[i].Position);
												result.Add(targetGroup);
											}
										}
									}
								}
							}

							if (power.Hostility == Engine.Power.PowerHostility.Enemy || power.Hostility == Engine.Power.PowerHostility.Any)
							{
								// Range only filters enemies. Allies were collected above for any
								// range. A range other than Any or Close yields no enemy groups.
								switch (power.Range)
								{
									case Engine.Power.PowerRange.Any:
										{
											for (int i = 0, iend = sourceUnit.Opposition.Units.Count; i < iend; ++i)
											{
												if (TargetsDeadEnemies)
												{
													if (sourceUnit.Opposition.Units[i].State == CombatUnit.UnitState.Dead)
													{
														var targetGroup = new TargetGroup();
														targetGroup.Add(sourceUnit.Opposition.Units[i].Position);
														result.Add(targetGroup);
													}
												}
												else if (sourceUnit.Opposition.Units[i].State != CombatUnit.UnitState.Dead &&
													CanTargetUnit(sourceUnit.Opposition.Units[i]))
												{
													var targetGroup = new TargetGroup();
													targetGroup.Add(sourceUnit.Opposition.Units[i].Position);
													result.Add(targetGroup);
												}
											}
										}
										break;
									case Engine.Power.PowerRange.Close:
										{
											// Picks which occupancy test the combat uses when it
											// gathers close-range positions around the source.
											var predicate = TargetsDeadEnemies ?
												(System.Func<Position, bool>)combat.HasDeadUnitAtPosition :
												(System.Func<Position, bool>)combat.HasLiveUnitAtPosition;

											var positions = combat.GetCloseRangeTargets(sourceUnit.Position, predicate);

											for (int i = 0, iend = positions.Count; i < iend; ++i)
											{
												// Each returned position is tested again. Live units
												// must also pass CanTargetUnit.
												if (TargetsDeadEnemies)
												{
													if (combat.HasDeadUnitAtPosition(positions[i]))
													{
														var targetGroup = new TargetGroup();
														targetGroup.Add(positions[i]);
														result.Add(targetGroup);
													}
												}
												else
												{
													if (combat.HasLiveUnitAtPosition(positions[i]) &&
														CanTargetUnit(combat.GetUnitAtPosition(positions[i])))
													{
														var targetGroup = new TargetGroup();
														targetGroup.Add(positions[i]);
														result.Add(targetGroup);
													}
												}
											}
										}
										break;
								}
							}
						}
						break;
				}

				return result;
			}
			#endregion

			#endregion

			#region Scheduling
			/// <summary>
			/// Returns an empty CombatTime when not warming up. Otherwise it returns the scheduled
			/// warmup time minus the current combat time.
			/// </summary>
			public CombatTime GetRemainingWarmupTime()
			{
				if (state != PowerState.WarmingUp) return new CombatTime();
				return combat.schedule.FindPowerWarmup(this) - combat.time;
			}

			/// <summary>
			/// Same as the warmup query, using the scheduled cooldown instead.
			/// </summary>
			public CombatTime GetRemainingCooldownTime()
			{
				if (state != PowerState.CoolingDown) return new CombatTime();
				return combat.schedule.FindPowerCooldown(this) - combat.time;
			}

			/// <summary>
			/// Only Self, Single and Other powers record a concrete target unit, taken from the
			/// group's first position. Area and random powers, or an empty group, record null.
			/// </summary>
			public void Schedule(TargetGroup target)
			{
				CombatUnit targetUnit = null;
				if (power.Target == Engine.Power.PowerTarget.Self || power.Target == Engine.Power.PowerTarget.Single ||
					power.Target == Engine.Power.PowerTarget.Other)
				{
					if (target.Count > 0)
					{
						targetUnit = combat.GetUnitAtPosition(target[0]);
					}
				}

				combat.powerSchedulings.Add(new Combat.PowerScheduling
				{
					power = this,
					target = targetUnit,
				});
			}

			/// <summary>
			/// Energy change is clamped to [0, MaximumEnergy], so a soft-capped type still cannot
			/// leave that range here. For example, 90 energy, maximum 100 and +20 gives 100. Squad
			/// focus is taken from player resources only when the cost is positive.
			/// </summary>
			public void ConsumeCosts()
			{
				unit.Unit.CurrentEnergy = MathExtensions.Clamp(unit.Unit.CurrentEnergy + power.EnergyUse,
					0f, unit.Unit.MaximumEnergy);

				if (power.SquadFocusCost > 0)
				{
					Game.ChangePlayerResources(new ResourceCollection(Game.SquadFocusResourceType,
						-power.SquadFocusCost));
				}
			}
			#endregion

			#region Event Processing
			/// <summary>
			/// Every power subscribes to the shared combat events, so each handler below first
			/// checks that the event is about this power or unit. The executing event is handled by
			/// OnPowerExecuted.
			/// </summary>
			private void ConnectToCombat(Combat combat)
			{
				combat.OnPowerExecuting += OnPowerExecuted;
				combat.OnPowerActivated += OnPowerActivated;
				combat.OnPowerDeactivated += OnPowerDeactivated;
				combat.OnPowerWarmedUp += OnPowerWarmedUp;
				combat.OnPowerCooledDown += OnPowerCooledDown;
				combat.OnEffectExpired += OnEffectExpired;
				combat.OnPostCombatProcessed += OnPostCombatProcessed;
			}

			/// <summary>
			/// Energy changes on the owning unit can switch this power on or off through the energy
			/// toggle rules.
			/// </summary>
			private void ConnectToUnit(Unit unit)
			{
				unit.OnCurrentEnergyChanged += OnUnitCurrentEnergyChanged;
				unit.OnEnergyTypeChanged += OnUnitEnergyTypeChanged;
			}

			private void DisconnectFromUnit(Unit unit)
			{
				unit.OnCurrentEnergyChanged -= OnUnitCurrentEnergyChanged;
				unit.OnEnergyTypeChanged -= OnUnitEnergyTypeChanged;
			}

			/// <summary>
			/// A secondary combo member acts from its partner's unit. It returns null when no link
			/// is found, and that makes position and target checks fail.
			/// </summary>
			public CombatUnit GetSourceUnit()
			{
				if (power.IsComboPower && !power.IsPrimaryComboUnit())
				{
					var link = FindComboLink();
					return (link != null) ? link.Unit : null;
				}
				else
				{
					return unit;
				}
			}

			public CombatUnit GetPrimaryComboUnit()
			{
				return (!power.IsPrimaryComboUnit()) ? GetComboPartner() : unit;
			}

			public CombatUnit GetSecondaryComboUnit()
			{
				return (!power.IsSecondaryComboUnit()) ? GetComboPartner() : unit;
			}

			/// <summary>
			/// Looks up the partner among this unit's allies by the linked unit's ID, or returns
			/// null if the power has no combo link.
			/// </summary>
			public CombatUnit GetComboPartner()
			{
				var comboLink = power.FindComboLink();
				return (comboLink != null) ? unit.Allies.Units[comboLink.Unit.ID] : null;
			}

			/// <summary>
			/// Returns the partner unit's matching power, looked up by the link's power ID.
			/// </summary>
			public CombatUnitPower FindComboLink()
			{
				var comboLink = power.FindComboLink();
				return (comboLink != null) ? unit.Allies.Units[comboLink.Unit.ID].Powers[comboLink.Power.ID] : null;
			}

			/// <summary>
			/// State changes at once. OnPowerWarmedUp moves it back to Active when the scheduled
			/// time arrives.
			/// </summary>
			private void StartWarmup()
			{
				state = PowerState.WarmingUp;

				var time = combat.time + power.WarmupTime;
				combat.schedule.SchedulePowerWarmup(time, this);
			}

			/// <summary>
			/// Same shape as warmup, using CooldownTime and OnPowerCooledDown.
			/// </summary>
			private void StartCooldown()
			{
				state = PowerState.CoolingDown;

				var time = combat.time + power.CooldownTime;
				combat.schedule.SchedulePowerCooldown(time, this);
			}

			/// <summary>
			/// Activation resets the use counter. With no warmup the power is usable at once.
			/// </summary>
			private void ActivatePower()
			{
				onUseActivationCount = 0;

				if (power.WarmupTime > 0)
				{
					StartWarmup();
				}
				else
				{
					state = PowerState.Active;
				}
			}

			/// <summary>
			/// Removes any pending warmup or cooldown so a stale schedule entry cannot bring the
			/// power back. The warm-up and cool-down handlers also ignore a power that is no longer
			/// in those states.
			/// </summary>
			private void DeactivatePower()
			{
				state = PowerState.Inactive;

				combat.schedule.UnschedulePowerWarmup(this);
				combat.schedule.UnschedulePowerCooldown(this);
			}

			/// <summary>
			/// Only successful executions of this exact power count. For example, with a data
			/// threshold of 3 the counter goes 1, 2, then back to 0 on the third use. A cooldown
			/// starts only when CooldownTime is positive; otherwise the state is left as it is.
			/// </summary>
			private void OnPowerExecuted(CombatPowerExecution powerExecution, bool successfulExecution, IList<CombatPowerResult> results)
			{
				if (this == powerExecution.power && successfulExecution)
				{
					++onUseActivationCount;
					if (onUseActivationCount >= power.Power.PowerData.onUseActivationCount)
					{
						onUseActivationCount = 0;
					}

					if (power.CooldownTime > 0)
					{
						StartCooldown();
					}
				}
			}

			private void OnPowerActivated(Combat.CombatUnit unit, Power power)
			{
				if (this.unit == unit && this.power.Power == power)
				{
					if (state == PowerState.Inactive)
					{
						ActivatePower();
					}

					// The partner's own handler filters on its own unit, so it would not react to
					// this event. The partner is activated here instead.
					if (this.power.IsComboPower)
					{
						var partner = FindComboLink();
						if (partner != null && partner.state == PowerState.Inactive)
						{
							partner.ActivatePower();
						}
					}
				}
			}

			/// <summary>
			/// Mirrors OnPowerActivated: deactivates this power and, for a combo, its partner too.
			/// </summary>
			private void OnPowerDeactivated(Combat.CombatUnit unit, Power power)
			{
				if (this.unit == unit && this.power.Power == power)
				{
					if (state != PowerState.Inactive)
					{
						DeactivatePower();
					}

					if (this.power.IsComboPower)
					{
						var partner = FindComboLink();
						if (partner != null && partner.state != PowerState.Inactive)
						{
							partner.DeactivatePower();
						}
					}
				}
			}

			private void OnPowerWarmedUp(CombatUnitPower power)
			{
				if (this == power && state == PowerState.WarmingUp)
				{
					state = PowerState.Active;
				}
			}

			private void OnPowerCooledDown(CombatUnitPower power)
			{
				if (this == power && state == PowerState.CoolingDown)
				{
					state = PowerState.Active;
				}
			}

			/// <summary>
			/// Fires when an effect whose definition names this power as deactivated on expiry runs
			/// out on this unit. The combo partner is deactivated along with it.
			/// </summary>
			private void OnEffectExpired(Combat.CombatUnit unit, CombatUnitEffect effect)
			{
				if (this.unit == unit && power.Power == effect.Effect.Effect.DeactivatesPowerOnExpiry)
				{
					if (state != PowerState.Inactive)
					{
						DeactivatePower();
					}

					if (power.IsComboPower)
					{
						var partner = FindComboLink();
						if (partner != null && partner.state != PowerState.Inactive)
						{
							partner.DeactivatePower();
						}
					}
				}
			}

			/// <summary>
			/// After combat only the unit subscriptions are removed.
			/// </summary>
			private void OnPostCombatProcessed()
			{
				DisconnectFromUnit(unit.Unit);
			}

			/// <summary>
			/// Edge-triggered: a toggle fires only when the energy crosses the amount. An Inactive
			/// power checks the activation rule, and any other state checks the deactivation rule.
			/// For example, with Less 20, a change from 25 to 15 triggers, but 15 to 10 does not.
			/// </summary>
			private void OnUnitCurrentEnergyChanged(Unit unit, float previousEnergy, float currentEnergy)
			{
				if (unit.EnergyType == power.EnergyType)
				{
					if (State == PowerState.Inactive)
					{
						if (CheckEnergyConditions(power.EnergyActivationType, power.EnergyActivationAmount,
							previousEnergy, currentEnergy))
						{
							ActivatePower();
						}
					}
					else
					{
						if (CheckEnergyConditions(power.EnergyDeactivationType, power.EnergyDeactivationAmount,
							previousEnergy, currentEnergy))
						{
							DeactivatePower();
						}
					}
				}
			}

			/// <summary>
			/// There is no earlier value in the new energy type to compare with, so the level form
			/// of the check is used instead of a crossing.
			/// </summary>
			private void OnUnitEnergyTypeChanged(Unit unit, EnergyTypeData previousEnergyType, EnergyTypeData currentEnergyType)
			{
				if (currentEnergyType == power.EnergyType)
				{
					if (State == PowerState.Inactive)
					{
						if (CheckEnergyConditions(power.EnergyActivationType, power.EnergyActivationAmount,
							unit.CurrentEnergy))
						{
							ActivatePower();
						}
					}
					else
					{
						if (CheckEnergyConditions(power.EnergyDeactivationType, power.EnergyDeactivationAmount,
							unit.CurrentEnergy))
						{
							DeactivatePower();
						}
					}
				}
			}

			/// <summary>
			/// True only when the change moves from not meeting the condition to meeting it. An
			/// unknown type returns false.
			/// </summary>
			private bool CheckEnergyConditions(PowerData.EnergyToggleType type, float amount, float previous, float current)
			{
				switch (type)
				{
					case PowerData.EnergyToggleType.Less:
						return (previous >= amount && current < amount);
					case PowerData.EnergyToggleType.LessEqual:
						return (previous > amount && current <= amount);
					case PowerData.EnergyToggleType.Equal:
						return (previous != amount && current == amount);
					case PowerData.EnergyToggleType.GreaterEqual:
						return (previous < amount && current >= amount);
					case PowerData.EnergyToggleType.Greater:
						return (previous <= amount && current > amount);
				}
				return false;
			}

			/// <summary>
			/// Level test on the current value alone. An unknown type returns false.
			/// </summary>
			private bool CheckEnergyConditions(PowerData.EnergyToggleType type, float amount, float current)
			{
				switch (type)
				{
					case PowerData.EnergyToggleType.Less:
						return (current < amount);
					case PowerData.EnergyToggleType.LessEqual:
						return (current <= amount);
					case PowerData.EnergyToggleType.Equal:
						return (current == amount);
					case PowerData.EnergyToggleType.GreaterEqual:
						return (current >= amount);
					case PowerData.EnergyToggleType.Greater:
						return (current > amount);
				}
				return false;
			}
			#endregion
		}
		#endregion

		#region Events
		/// <summary>
		/// A queued step that moves the combat clock forward by a stored number of seconds.
		/// </summary>
		public class AdvanceRoundEvent : CombatEvent
		{
			public AdvanceRoundEvent(Combat combat, int seconds) : base(combat)
			{
				this.seconds = seconds;
			}

			public AdvanceRoundEvent(IGameContext context) : base(context)
			{
			}
			
			public override void Load(GameElementSave save)
			{
				base.Load(save);
				CombatSave.CombatEventSave combatEventSave = save as CombatSave.CombatEventSave;

				seconds = combatEventSave.LoadSeconds();
			}

			public override void Save(GameElementSave save)
			{
				base.Save(save);
				(save as CombatSave.CombatEventSave).SaveSeconds(seconds);
			}

			public int seconds { get; private set; }

			public override void Process()
			{
				combat.AdvanceSeconds(seconds);
			}
		}

		/// <summary>
		/// A queued step that hands its power to the combat's cooldown handling when processed.
		/// </summary>
		public class CooldownPowerEvent : CombatEvent
		{
			public CooldownPowerEvent(Combat combat, CombatUnitPower power) : base(combat)
			{
				this.power = power;
			}

			public CooldownPowerEvent(IGameContext context) : base(context)
			{
			}
			
			public override void Load(GameElementSave save)
			{
				base.Load(save);
				CombatSave.CombatEventSave combatEventSave = save as CombatSave.CombatEventSave;

				power = combatEventSave.LoadPower();
			}

			public override void Save(GameElementSave save)
			{
				base.Save(save);
				(save as CombatSave.CombatEventSave).SavePower(power);
			}

			public CombatUnitPower power { get; private set; }

			public override void Process()
			{
				combat.CooldownPower(power);
			}
		}

		public class EffectExpiryEvent : CombatEvent
		{
			/// <summary>
			/// Copies the given list into its own collection, so later changes to the caller's list
			/// do not change this event.
			/// </summary>
			public EffectExpiryEvent(Combat combat, List<CombatUnitEffect> effects) : base(combat)
			{
				this.effects = new GameElementCollection<CombatUnitEffect>(null);
				this.effects.Add(effects);
			}

			public EffectExpiryEvent(IGameContext context) : base(context)
			{
			}
			
			public override void Load(GameElementSave save)
			{
				base.Load(save);
				CombatSave.CombatEventSave combatEventSave = save as CombatSave.CombatEventSave;

				effects = combatEventSave.LoadEffects();
			}

			public override void Save(GameElementSave save)
			{
				base.Save(save);
				(save as CombatSave.CombatEventSave).SaveEffects(effects);
			}

			public GameElementCollection<CombatUnitEffect> effects { get; private set; }

			/// <summary>
			/// Expires every stored effect in one combat call.
			/// </summary>
			public override void Process()
			{
				combat.ExpireEffects(effects);
			}
		}

		public partial class EffectTicksEvent : CombatEvent
		{
			GameElementCollection<CombatUnitEffect> tickEffects;
		}
		#endregion
	}
}
