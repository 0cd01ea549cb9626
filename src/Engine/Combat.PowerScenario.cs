/*
 * Describes the predicted outcome of using a power: a damage breakdown, results for each unit, the
 * reactions it triggers, and a debug printout of all of it. It also holds the timeline entries the
 * combat schedule stores, and a comparer that orders power executions by their position in that
 * schedule. The private helpers on Combat move a resource between units, raise scheduled events,
 * advance the clock and start new rounds. AdvanceSeconds only raises the doEffectTicks and
 * nextRound flags; TickAllEffects and NextRound clear them again. Effect expiry and effect ticks
 * wrap their work between BeginChanges and FinishChanges on every unit. CombatAI holds per-unit
 * action state and reconnects to its combat both when constructed and when loaded.
 */
using Peltetix.SRRW.Data;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Peltetix.SRRW.Engine
{
	public partial class Combat : GameElement
	{
		/// <summary>
		/// A value type holding the breakdown of one hit, so copies share the same elementalDamage
		/// dictionary and guardian reference rather than duplicating them.
		/// </summary>
		public struct DamageDetails
		{
			public float damage;
			public float criticalDamage;
			public Dictionary<string, float> elementalDamage;
			public float armorDamage;
			public float shieldDamage;
			public float interruptDamage;
			public float timeDamage;
			public bool firstStrike;
			public bool criticalHit;
			public bool interrupted;
			public bool guarded;
			public CombatUnit guardian;
			public bool cancellableHit;
			public bool brokeTimeDamageThreshold;

			/// <summary>
			/// Assigns every field as given with no checks, so elementalDamage and guardian may be
			/// null.
			/// </summary>
			public DamageDetails(
				float damage,
				float criticalDamage,
				Dictionary<string, float> elementalDamage,
				float armorDamage,
				float shieldDamage,
				float interruptDamage,
				float timeDamage,
				bool firstStrike,
				bool criticalHit,
				bool interrupted,
				bool guarded,
				CombatUnit guardian,
				bool cancellableHit,
				bool brokeTimeDamageThreshold
			)
			{
				this.damage = damage;
				this.criticalDamage = criticalDamage;
				this.elementalDamage = elementalDamage;
				this.armorDamage = armorDamage;
				this.shieldDamage = shieldDamage;
				this.interruptDamage = interruptDamage;
				this.timeDamage = timeDamage;
				this.firstStrike = firstStrike;
				this.criticalHit = criticalHit;
				this.interrupted = interrupted;
				this.guarded = guarded;
				this.guardian = guardian;
				this.cancellableHit = cancellableHit;
				this.brokeTimeDamageThreshold = brokeTimeDamageThreshold;
			}
		}

		/// <summary>
		/// PrintDebug assumes every collection here is set, and that contributingPowerCriticalHits
		/// has a key for each entry of contributingPowerExecutions.
		/// </summary>
		public class PowerScenario
		{
			public CombatUnitPower power;
			public bool criticalHit;
			public List<CombatUnit> targets;
			public CombatPowerExecution powerExecution;
			public CombatTime powerExecutionTime;
			public CombatTime originalExecutionTime;
			public Dictionary<CombatUnit, UnitResults> results;
			public List<CombatPowerExecution> contributingPowerExecutions;
			/// <summary>
			/// A HashSet per execution, so adding the same unit twice for one execution keeps a
			/// single entry; PrintDebug does not read this map.
			/// </summary>
			public Dictionary<CombatPowerExecution, HashSet<CombatUnit>> contributingPowerExecutionTargets;
			public Dictionary<CombatPowerExecution, bool> contributingPowerCriticalHits;

			/// <summary>
			/// Builds the whole report in one StringBuilder and passes it to Unity's Debug.Log
			/// once, so it shows as a single console entry. A null unit anywhere throws before
			/// anything is logged.
			/// </summary>
			public void PrintDebug()
			{
				var debug = new StringBuilder();

				debug.AppendFormat("Power: {0}\n", this.power.Power.Power.ID);
				debug.AppendFormat("Execution Time: {0} (Original: {1})\n", this.powerExecutionTime, this.originalExecutionTime);
				debug.AppendFormat("Critical Hit: {0}\n", this.criticalHit);
				debug.AppendFormat("Targets: {0}\n", this.targets.ToPrettyString(u => u.Unit.UnitData.id, ","));

				debug.AppendLine("Results:");
				// Reads the unit from each entry's Value.unit, not from the dictionary key.
				// Enumeration order of a Dictionary is not guaranteed, so units may print in any
				// order.
				foreach (var unitResults in this.results)
				{
					debug.AppendFormat("    {0}:\n", unitResults.Value.unit.Unit.UnitData.id);
					debug.AppendFormat("        Health: {0}\n", unitResults.Value.estimatedResults.healthDelta);
					debug.AppendFormat("        Armor: {0}\n", unitResults.Value.estimatedResults.armorDelta);
					debug.AppendFormat("        Shield: {0}\n", unitResults.Value.estimatedResults.shieldDelta);
					debug.AppendFormat("        Shield Cap: {0}\n", unitResults.Value.estimatedResults.shieldCapDelta);
					debug.AppendFormat("        Energy: {0}\n", unitResults.Value.estimatedResults.energyDelta);
					debug.AppendFormat("        Interrupt Threshold: {0}\n", unitResults.Value.estimatedResults.interruptThresholdDelta);
					debug.AppendFormat("        Time: {0}\n", unitResults.Value.estimatedResults.timeDelta);
					debug.AppendLine("        Reactions:");
					foreach (var reaction in unitResults.Value.powerReactions)
					{
						debug.AppendFormat("            {0}\n", reaction.type);
						debug.AppendFormat("                Source: {0}\n", reaction.source.Unit.UnitData.id);
						debug.AppendFormat("                Target: {0}\n", reaction.target.Unit.UnitData.id);
						// estimatedResults describes changes to estimatedResultsTarget, which is
						// printed separately because it can differ from both source and target.
						debug.AppendFormat("                Reaction Target: {0}\n", reaction.estimatedResultsTarget.Unit.UnitData.id);
						debug.AppendLine("                Estimate:");
						debug.AppendFormat("                    Health: {0}\n", reaction.estimatedResults.healthDelta);
						debug.AppendFormat("                    Armor: {0}\n", reaction.estimatedResults.armorDelta);
						debug.AppendFormat("                    Shield: {0}\n", reaction.estimatedResults.shieldDelta);
						debug.AppendFormat("                    Shield Cap: {0}\n", reaction.estimatedResults.shieldCapDelta);
						debug.AppendFormat("                    Energy: {0}\n", reaction.estimatedResults.energyDelta);
						debug.AppendFormat("                    Interrupt Threshold: {0}\n", reaction.estimatedResults.interruptThresholdDelta);
						debug.AppendFormat("                    Time: {0}\n", reaction.estimatedResults.timeDelta);
					}
				}

				debug.AppendLine("Other Power Executions:");

				for (int i = 0, iEnd = this.contributingPowerExecutions.Count; i < iEnd; ++i)
				{
					var exec = this.contributingPowerExecutions[i];
					// Indexer lookup: a contributing execution missing from
					// contributingPowerCriticalHits throws KeyNotFoundException here.
					var criticalHit = this.contributingPowerCriticalHits[exec];

					debug.AppendFormat("    {0}:\n", exec.power.Unit.Unit.UnitData.id);
					debug.AppendFormat("        Power: {0}\n", exec.power.Power.Power.ID);
					debug.AppendFormat("        Critical Hit: {0}\n", criticalHit);
				}

				Debug.Log(debug);
			}
		}

		/// <summary>
		/// The estimated changes to one unit from a power, with the vulnerabilities it exploited
		/// and the reactions it provokes.
		/// </summary>
		public class UnitResults
		{
			public CombatUnit unit;
			public CombatUnitPower.EstimatedResults estimatedResults;
			public List<Vulnerability> exploitedVulnerabilities;
			public List<PowerReaction> powerReactions;
		}

		/// <summary>
		/// One reaction raised by a power. Reaction powers are stored in reactionPower, separately
		/// from the power that caused them.
		/// </summary>
		public class PowerReaction
		{
			public enum ReactionType
			{
				Overwatch,
				ReturnFire,
				ReflectDamage,
				Guarding,
			}

			public ReactionType type;
			public CombatUnitPower power;
			public CombatUnit target;
			public CombatUnit source;
			public CombatUnit estimatedResultsTarget;
			public CombatUnitPower.EstimatedResults estimatedResults;

			public CombatUnitPower reactionPower;
		}

		/// <summary>
		/// A tagged record whose type decides which payload field applies. Each factory sets
		/// combat, time and exactly one of powerExecution, power, unit, effect or team, leaving the
		/// rest at their defaults.
		/// </summary>
		public struct ScheduledAction
		{
			public Combat combat;
			public Type type;
			public CombatTime time;
			public CombatPowerExecution powerExecution;
			public CombatUnit unit;
			public CombatUnitEffect effect;
			public CombatUnitPower power;
			public CombatTeam team;

			/// <summary>
			/// Every factory stores time.PositiveModulo instead of the time it was given, so code
			/// reading the schedule sees the normalised value.
			/// </summary>
			public static ScheduledAction PowerExecution(Combat combat, CombatTime time, CombatPowerExecution powerExecution)
			{
				return new ScheduledAction()
				{
					combat = combat,
					type = Type.PowerExecution,
					time = time.PositiveModulo,
					powerExecution = powerExecution
				};
			}

			public static ScheduledAction PowerWarmup(Combat combat, CombatTime time, CombatUnitPower power)
			{
				return new ScheduledAction()
				{
					combat = combat,
					type = Type.PowerWarmup,
					time = time.PositiveModulo,
					power = power
				};
			}

			public static ScheduledAction PowerCooldown(Combat combat, CombatTime time, CombatUnitPower power)
			{
				return new ScheduledAction()
				{
					combat = combat,
					type = Type.PowerCooldown,
					time = time.PositiveModulo,
					power = power
				};
			}

			public static ScheduledAction UnitPreparation(Combat combat, CombatTime time, CombatUnit unit)
			{
				return new ScheduledAction()
				{
					combat = combat,
					type = Type.UnitPreparation,
					time = time.PositiveModulo,
					unit = unit
				};
			}

			public static ScheduledAction EffectExpiry(Combat combat, CombatTime time, CombatUnitEffect effect)
			{
				return new ScheduledAction()
				{
					combat = combat,
					type = Type.EffectExpiry,
					time = time.PositiveModulo,
					effect = effect
				};
			}

			public static ScheduledAction Retreat(Combat combat, CombatTime time, CombatTeam team)
			{
				return new ScheduledAction()
				{
					combat = combat,
					type = Type.Retreat,
					time = time.PositiveModulo,
					team = team
				};
			}

			public enum Type
			{
				PowerExecution,
				PowerWarmup,
				PowerCooldown,
				UnitPreparation,
				EffectExpiry,
				Retreat
			}
		}

		/// <summary>
		/// Sorting with this comparer puts executions in the order the combat schedule holds them.
		/// Two executions at the same index compare as equal.
		/// </summary>
		public class PowerExecutionComparer : IComparer<CombatPowerExecution>
		{
			private Combat combat;

			public PowerExecutionComparer(Combat combat) {
				this.combat = combat;
			}

			public int Compare(CombatPowerExecution x, CombatPowerExecution y)
			{
				var xIndex = combat.schedule.GetIndexOfPowerExecution(x);
				var yIndex = combat.schedule.GetIndexOfPowerExecution(y);

				return xIndex.CompareTo(yIndex);
			}
		}

		/// <summary>
		/// A positive percent moves source's maximum times percent/100 from source to target. That
		/// amount is capped by source's current value and by the room left in guarded (maximum
		/// minus current). Example: max 200 at 10% gives 20; current 15 caps it to 15; room 5 caps
		/// it to 5. A negative percent takes from target instead, sized on target's maximum; zero
		/// does nothing.
		/// </summary>
		private static void TransferPercent(float percent, CombatUnit source, CombatUnit target, CombatUnit guarded, Func<CombatUnit, float> getMaximum, Func<CombatUnit, float> getCurrent, Action<CombatUnit, float> setCurrent, Action<float> onSuccess = null)
		{
			float transfer = 0f;

			if (percent > 0)
			{
				transfer = getMaximum(source) * percent * 0.01f;
				transfer = transfer.ClampMax(getCurrent(source));
				transfer = transfer.ClampMax(getMaximum(guarded) - getCurrent(guarded));
			}
			else if (percent < 0)
			{
				transfer = getMaximum(target) * percent * 0.01f;
				// Floors the negative amount at minus target's current value. Example: max 100 at
				// -30% gives -30, and current 20 floors it at -20.
				transfer = transfer.ClampMin(-getCurrent(target));

				if (target.IsPlayerUnit)
				{
					// A player unit's Defense percent scales the drained amount after the floor,
					// so it cannot exceed what the target holds. Example: -20 with Defense 25
					// becomes -15, and Defense 100 gives zero, so no transfer happens.
					transfer *= (1f - target.Unit.Defense * 0.01f);
				}
			}

			FinishTransfer(transfer, source, target, getCurrent, setCurrent, getMaximum, onSuccess);
		}

		/// <summary>
		/// Same rules as TransferPercent with a fixed amount. Example: 50 with source current 30
		/// and guarded room 100 moves 30.
		/// </summary>
		private static void TransferAbsolute(float absolute, CombatUnit source, CombatUnit target, CombatUnit guarded, Func<CombatUnit, float> getMaximum, Func<CombatUnit, float> getCurrent, Action<CombatUnit, float> setCurrent, Action<float> onSuccess = null)
		{
			float transfer = 0f;

			if (absolute > 0)
			{
				transfer = absolute;
				transfer = transfer.ClampMax(getCurrent(source));
				transfer = transfer.ClampMax(getMaximum(guarded) - getCurrent(guarded));
			}
			else if (absolute < 0)
			{
				transfer = absolute;
				transfer = transfer.ClampMin(-getCurrent(target));

				if (target.IsPlayerUnit)
				{
					transfer *= (1f - target.Unit.Defense * 0.01f);
				}
			}

			FinishTransfer(transfer, source, target, getCurrent, setCurrent, getMaximum, onSuccess);
		}

		/// <summary>
		/// Subtracts the transfer from source and adds it to target, each clamped to the range 0 up
		/// to that unit's own maximum. A negative transfer therefore refills source and drains
		/// target. onSuccess receives the transfer before clamping, which can differ from what each
		/// unit actually gained or lost.
		/// </summary>
		private static void FinishTransfer(float transfer, CombatUnit source, CombatUnit target, Func<CombatUnit, float> getCurrent, Action<CombatUnit, float> setCurrent, Func<CombatUnit, float> getMaximum, Action<float> onSuccess)
		{
			if (transfer != 0f)
			{
				setCurrent(source, (getCurrent(source) - transfer).Clamp(0f, getMaximum(source)));
				setCurrent(target, (getCurrent(target) + transfer).Clamp(0f, getMaximum(target)));

				if (onSuccess != null)
				{
					onSuccess(transfer);
				}
			}
		}

		/// <summary>
		/// These wrappers do no work themselves; each forwards to its matching On… handler, where
		/// the behaviour lives.
		/// </summary>
		private void WarmupPower(CombatUnitPower power)
		{
			this.OnPowerWarmedUp(power);
		}

		private void CooldownPower(CombatUnitPower power)
		{
			this.OnPowerCooledDown(power);
		}

		private void PrepareUnit(CombatUnit unit)
		{
			this.OnUnitPrepared(unit);
		}

		private void RecoverUnit(CombatUnit unit)
		{
			this.OnUnitRecovered(unit);
		}

		/// <summary>
		/// Begins changes on all units before any effect expires and finishes them only after the
		/// whole batch, so expiries are grouped into one change set. Null unit slots are skipped.
		/// </summary>
		private void ExpireEffects(GameElementCollection<CombatUnitEffect> effects)
		{
			foreach (var unit in this.units)
			{
				unit?.Unit.BeginChanges();
			}

			foreach (var effect in effects)
			{
				this.OnEffectExpired(effect.Unit, effect);
			}

			foreach (var unit in this.units)
			{
				unit?.Unit.FinishChanges(false);
			}
		}

		/// <summary>
		/// Compares round counts before and after adding the seconds. Crossing several rounds in
		/// one call still only sets the two boolean flags once, so at most one tick and one round
		/// advance are recorded. Zero or negative elapsed time sets nothing.
		/// </summary>
		private void AdvanceSeconds(int elapsed)
		{
			var previousRound = this.time.Rounds;
			this.time += elapsed;

			if (this.time.Rounds > previousRound)
			{
				this.doEffectTicks = true;
				this.nextRound = true;
			}
		}

		private void TickAllEffects()
		{
			// The flag is cleared before ticking, so it stays cleared even if handlers run further
			// code.
			this.doEffectTicks = false;

			foreach (var unit in this.units)
			{
				unit?.Unit.BeginChanges();
			}

			this.OnAllEffectsTicked();

			foreach (var unit in this.units)
			{
				unit?.Unit.FinishChanges(false);
			}
		}

		/// <summary>
		/// Each queued cost is consumed once, then the whole queue is emptied, so a cost is paid
		/// only once per queuing.
		/// </summary>
		private void ProcessAllPowerCosts()
		{
			foreach (var power in this.pendingPowerCosts)
			{
				power.ConsumeCosts();
			}

			this.pendingPowerCosts.Clear();
		}

		/// <summary>
		/// The bound is read once, so units added while recovering are not visited this round. The
		/// round event is raised only after every eligible Recovering unit has been recovered.
		/// </summary>
		private void NextRound()
		{
			this.nextRound = false;

			for (int i = 0, iEnd = this.units.Count; i < iEnd; ++i)
			{
				if (this.units[i].State == CombatUnit.UnitState.Recovering && !this.units[i].Unit.IsRecoveryPrevented)
				{
					this.RecoverUnit(this.units[i]);
				}
			}

			this.OnCombatAdvancedToNextRound();
		}
	}

	#region CombatAI
	public partial class Combat
	{
		public partial class CombatAI : GameElement
		{
			private Combat combat;
			private CombatTeam team;
			/// <summary>
			/// These six per-unit maps are written by Save and restored by Load.
			/// </summary>
			private Dictionary<CombatUnit, UnitCombatActionData> lastUnitActions;
			private Dictionary<CombatUnit, UnitCombatActionData> overrideUnitActions;
			private Dictionary<CombatUnit, Effect> effectsForUnitActions;
			private Dictionary<CombatUnit, UnitCombatActionData> interruptedUnits;
			private Dictionary<CombatUnit, UnitCombatActionData> lowHealthUnits;
			private Dictionary<CombatUnit, UnitCombatActionData> ifEnergyUnits;

			/// <summary>
			/// Scratch lists reused during action choice; Save does not persist them.
			/// </summary>
			private List<string> selectableActions = new List<string>();
			private List<string> candidateActions = new List<string>();
			private List<int> candidateProbabilities = new List<int>();

			/// <summary>
			/// Starts all per-unit maps empty, then connects to the combat.
			/// </summary>
			public CombatAI(Combat combat, CombatTeam team) : base(team)
			{
				this.combat = combat;
				this.team = team;
				this.lastUnitActions = new Dictionary<CombatUnit, UnitCombatActionData>();
				this.overrideUnitActions = new Dictionary<CombatUnit, UnitCombatActionData>();
				this.effectsForUnitActions = new Dictionary<CombatUnit, Effect>();
				this.interruptedUnits = new Dictionary<CombatUnit, UnitCombatActionData>();
				this.lowHealthUnits = new Dictionary<CombatUnit, UnitCombatActionData>();
				this.ifEnergyUnits = new Dictionary<CombatUnit, UnitCombatActionData>();

				ConnectToCombat(combat);
			}

			/// <summary>
			/// Leaves every field unset; Load is expected to fill them and connect to the combat.
			/// </summary>
			public CombatAI(IGameContext context) : base(context)
			{
			}

			public override void Load(SRRWGameSave.GameElementSave save)
			{
				base.Load(save);

				// The save is cast with as, so a save of another type makes the next line throw
				// NullReferenceException. The connection to the combat happens only after all
				// state is restored.
				var combatAISave = save as SRRWGameSave.CombatSave.CombatAISave;

				this.combat = combatAISave.LoadCombat();
				this.team = combatAISave.LoadTeam();
				this.lastUnitActions = combatAISave.LoadLastUnitActions();
				this.overrideUnitActions = combatAISave.LoadOverrideUnitActions();
				this.effectsForUnitActions = combatAISave.LoadEffectsForUnitActions();
				this.interruptedUnits = combatAISave.LoadInterruptedUnits();
				this.lowHealthUnits = combatAISave.LoadLowHealthUnits();
				this.ifEnergyUnits = combatAISave.LoadIfEnergyUnits();

				ConnectToCombat(this.combat);
			}

			/// <summary>
			/// Writes the same combat, team and six maps that Load reads back.
			/// </summary>
			public override void Save(SRRWGameSave.GameElementSave save)
			{
				base.Save(save);

				(save as SRRWGameSave.CombatSave.CombatAISave).SaveCombat(this.combat);
				(save as SRRWGameSave.CombatSave.CombatAISave).SaveTeam(this.team);
				(save as SRRWGameSave.CombatSave.CombatAISave).SaveLastUnitActions(this.lastUnitActions);
				(save as SRRWGameSave.CombatSave.CombatAISave).SaveOverrideUnitActions(this.overrideUnitActions);
				(save as SRRWGameSave.CombatSave.CombatAISave).SaveEffectsForUnitActions(this.effectsForUnitActions);
				(save as SRRWGameSave.CombatSave.CombatAISave).SaveInterruptedUnits(this.interruptedUnits);
				(save as SRRWGameSave.CombatSave.CombatAISave).SaveLowHealthUnits(this.lowHealthUnits);
				(save as SRRWGameSave.CombatSave.CombatAISave).SaveIfEnergyUnits(this.ifEnergyUnits);
			}

			/// <summary>
			/// Starts a log line as "unit id: action id", adds it to actionLogs, and returns it so
			/// AppendActionLog can extend the chain, e.g. "u1: attack -&gt; guard". A null action
			/// prints an empty id.
			/// </summary>
			private StringBuilder BeginActionLog(List<StringBuilder> actionLogs, CombatUnit unit, UnitCombatActionData action)
			{
				var log = new StringBuilder();

				log.AppendFormat("{0}: {1}", unit.Unit.UnitData.id, action?.id);
				actionLogs.Add(log);

				return log;
			}

			private void AppendActionLog(StringBuilder log, UnitCombatActionData action)
			{
				log.AppendFormat(" -> {0}", action?.id);
			}
		}
	}
	#endregion
}
