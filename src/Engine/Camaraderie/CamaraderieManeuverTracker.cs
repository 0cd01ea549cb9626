/*
 * Tracks one camaraderie maneuver through a combat and judges whether it succeeded. The
 * constructor finds the two player combat units whose units own the maneuver's two player powers,
 * and records the enemy's health and shield fractions. Combat code then reports the enemy power,
 * any interruption of it, and both player powers through the Register methods. Once IsComplete
 * returns true, IsSuccessful checks the power targets and the ending conditions against the
 * recorded fractions. Load and Save write and read back the same fourteen fields, so tracking can
 * resume from a save.
 */
using System.Collections.Generic;
using static Peltetix.SRRW.Engine.Combat;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine.Camaraderie
{
	public class CamaraderieManeuverTracker : GameElement
	{
		private CamaraderieManeuver maneuver;
		private Combat combat;
		private Combat.CombatUnit enemyUnit;
		private Combat.CombatUnit playerUnit1;
		private Combat.CombatUnit playerUnit2;
		private Combat.CombatPowerExecution enemyPowerExecution;
		private IList<Combat.CombatPowerResult> enemyPowerResults;
		/// <summary>
		/// Set from estimated results when the enemy power is registered, so it reflects a
		/// predicted kill rather than what actually happened.
		/// </summary>
		private bool enemyPowerKillsPlayer;
		private bool enemyPowerInterrupted;
		private Combat.CombatPowerExecution playerPower1Execution;
		private IList<Combat.CombatPowerResult> playerPower1Results;
		private Combat.CombatPowerExecution playerPower2Execution;
		private IList<Combat.CombatPowerResult> playerPower2Results;
		/// <summary>
		/// Stored as a fraction rather than a percentage; for example, 300 of 400 health gives
		/// 0.75. IsSuccessful multiplies later differences by 100.
		/// </summary>
		private float initialHealthPercent;
		private float initialShieldPercent;

		/// <summary>
		/// The camaraderie maneuver.
		/// </summary>
		public CamaraderieManeuver Maneuver
		{
			get { return maneuver; }
		}

		/// <summary>
		/// The combat.
		/// </summary>
		public Combat Combat
		{
			get { return combat; }
		}

		/// <summary>
		/// The enemy unit.
		/// </summary>
		public Combat.CombatUnit EnemyUnit
		{
			get { return enemyUnit; }
		}

		/// <summary>
		/// The enemy power execution.
		/// </summary>
		public Combat.CombatPowerExecution EnemyPowerExecution
		{
			get { return enemyPowerExecution; }
		}

		/// <summary>
		/// The player power 1 execution.
		/// </summary>
		public Combat.CombatPowerExecution PlayerPower1Execution
		{
			get { return playerPower1Execution; }
		}

		/// <summary>
		/// The player power 2 execution.
		/// </summary>
		public Combat.CombatPowerExecution PlayerPower2Execution
		{
			get { return playerPower2Execution; }
		}

		/// <summary>
		/// Constructs a new maneuver tracker for the specified maneuver.
		/// </summary>
		public CamaraderieManeuverTracker(CamaraderieManeuver maneuver, Combat combat, Combat.CombatUnit enemyUnit)
			: base(maneuver)
		{
			this.maneuver = maneuver;
			this.combat = combat;
			this.enemyUnit = enemyUnit;

			// Matches by Unit reference. If no player unit owns a power, the matching field stays
			// null. If one unit owns both powers, both fields point to it.
			foreach (var playerUnit in combat.GetPlayerUnits())
			{
				if (playerUnit.Unit == maneuver.PlayerPower1.Unit)
				{
					playerUnit1 = playerUnit;
				}
				if (playerUnit.Unit == maneuver.PlayerPower2.Unit)
				{
					playerUnit2 = playerUnit;
				}
			}

			// Snapshot taken at construction. IsSuccessful measures how much the enemy lost
			// against this value.
			initialHealthPercent = enemyUnit.Unit.CurrentHealth / enemyUnit.Unit.MaximumHealth;
			initialShieldPercent = enemyUnit.Unit.CurrentShield / enemyUnit.Unit.ShieldCap;
		}

		/// <summary>
		/// Constructs a new tracker.
		/// </summary>
		public CamaraderieManeuverTracker(IGameContext context) : base(context)
		{
		}

		/// <summary>
		/// Loads from a save.
		/// </summary>
		public override void Load(SRRWGameSave.GameElementSave save)
		{
			base.Load(save);
			// The save must be a CamaraderieManeuverTrackerSave, because every following call goes
			// through this cast.
			var maneuverTrackerSave = save as SRRWGameSave.CamaraderieManeuverTrackerSave;
			maneuver = maneuverTrackerSave.LoadManeuver();
			combat = maneuverTrackerSave.LoadCombat();
			enemyUnit = maneuverTrackerSave.LoadEnemyUnit();
			playerUnit1 = maneuverTrackerSave.LoadPlayerUnit1();
			playerUnit2 = maneuverTrackerSave.LoadPlayerUnit2();
			enemyPowerExecution = maneuverTrackerSave.LoadEnemyPowerExecution();
			enemyPowerResults = maneuverTrackerSave.LoadEnemyPowerResults();
			enemyPowerKillsPlayer = maneuverTrackerSave.LoadEnemyPowerKillsPlayer();
			enemyPowerInterrupted = maneuverTrackerSave.LoadEnemyPowerInterrupted();
			playerPower1Execution = maneuverTrackerSave.LoadPlayerPower1Execution();
			playerPower1Results = maneuverTrackerSave.LoadPlayerPower1Results();
			playerPower2Execution = maneuverTrackerSave.LoadPlayerPower2Execution();
			playerPower2Results = maneuverTrackerSave.LoadPlayerPower2Results();
			initialHealthPercent = maneuverTrackerSave.LoadInitialHealthPercent();
			initialShieldPercent = maneuverTrackerSave.LoadInitialShieldPercent();
		}

		/// <summary>
		/// Saves to a save.
		/// </summary>
		public override void Save(SRRWGameSave.GameElementSave save)
		{
			base.Save(save);
			(save as SRRWGameSave.CamaraderieManeuverTrackerSave).SaveManeuver(maneuver);
			(save as SRRWGameSave.CamaraderieManeuverTrackerSave).SaveCombat(combat);
			(save as SRRWGameSave.CamaraderieManeuverTrackerSave).SaveEnemyUnit(enemyUnit);
			(save as SRRWGameSave.CamaraderieManeuverTrackerSave).SavePlayerUnit1(playerUnit1);
			(save as SRRWGameSave.CamaraderieManeuverTrackerSave).SavePlayerUnit2(playerUnit2);
			(save as SRRWGameSave.CamaraderieManeuverTrackerSave).SaveEnemyPowerExecution(enemyPowerExecution);
			(save as SRRWGameSave.CamaraderieManeuverTrackerSave).SaveEnemyPowerResults(enemyPowerResults);
			(save as SRRWGameSave.CamaraderieManeuverTrackerSave).SaveEnemyPowerKillsPlayer(enemyPowerKillsPlayer);
			(save as SRRWGameSave.CamaraderieManeuverTrackerSave).SaveEnemyPowerInterrupted(enemyPowerInterrupted);
			(save as SRRWGameSave.CamaraderieManeuverTrackerSave).SavePlayerPower1Execution(playerPower1Execution);
			(save as SRRWGameSave.CamaraderieManeuverTrackerSave).SavePlayerPower1Results(playerPower1Results);
			(save as SRRWGameSave.CamaraderieManeuverTrackerSave).SavePlayerPower2Execution(playerPower2Execution);
			(save as SRRWGameSave.CamaraderieManeuverTrackerSave).SavePlayerPower2Results(playerPower2Results);
			(save as SRRWGameSave.CamaraderieManeuverTrackerSave).SaveInitialHealthPercent(initialHealthPercent);
			(save as SRRWGameSave.CamaraderieManeuverTrackerSave).SaveInitialShieldPercent(initialShieldPercent);
		}

		/// <summary>
		/// Checks whether the maneuver's starting conditions are satisified.
		/// </summary>
		public bool HasStartingConditions()
		{
			// Every listed starting condition must hold. An empty list yields true.
			foreach (var conditionId in maneuver.ManeuverData.startingConditions)
			{
				var condition = Game.GetCamaraderieManeuverConditionData(conditionId);
				if (!IsConditionSatisfied(condition))
				{
					return false;
				}
			}
			return true;
		}

		public void RegisterEnemyPower(Combat.CombatPowerExecution enemyPowerExecution, IList<Combat.CombatPowerResult> enemyPowerResults)
		{
			this.enemyPowerExecution = enemyPowerExecution;
			this.enemyPowerResults = enemyPowerResults;
			// Uses the player units found by the constructor, so they must exist before this is
			// called. Each unit's health is read at registration time.
			this.enemyPowerKillsPlayer = IsKillingPlayerUnit(playerUnit1) || IsKillingPlayerUnit(playerUnit2);
		}

		public void RegisterEnemyInterruption()
		{
			// Nothing in this class clears the flag once it is set.
			enemyPowerInterrupted = true;
		}

		public void RegisterPlayerPower1(Combat.CombatPowerExecution playerPower1Execution, IList<Combat.CombatPowerResult> playerPower1Results)
		{
			this.playerPower1Execution = playerPower1Execution;
			this.playerPower1Results = playerPower1Results;
		}

		public void RegisterPlayerPower2(Combat.CombatPowerExecution playerPower2Execution, IList<Combat.CombatPowerResult> playerPower2Results)
		{
			this.playerPower2Execution = playerPower2Execution;
			this.playerPower2Results = playerPower2Results;
		}

		/// <summary>
		/// Checks whether tracking is complete.
		/// </summary>
		public bool IsComplete()
		{
			// Reads the maneuver's own EnemyUnit, not the enemyUnit field. Tracking never
			// completes while that unit's health is zero or below.
			if (maneuver.EnemyUnit.CurrentHealth <= 0)
			{
				return false;
			}
			// If the maneuver has an enemy power, its execution must be registered. Its results
			// must also be recorded unless the power was interrupted. Maneuvers without an enemy
			// power skip this check.
			if (maneuver.EnemyPower != null &&
				(enemyPowerExecution == null ||
				(enemyPowerResults == null && !enemyPowerInterrupted)))
			{
				return false;
			}
			// Both player powers must be registered. Their results are not checked here.
			if (playerPower1Execution == null ||
				playerPower2Execution == null)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Checks whether the maneuver was successful. Also checks the ending conditions.
		/// </summary>
		public bool IsSuccessful()
		{
			// Power 1 is validated with player unit 2 as its ally, and power 2 with player unit 1.
			// Either target failing ends the check before any ending condition is read.
			if (!IsPowerTargetValid(playerPower1Execution, maneuver.ManeuverData.GetPlayerPower1TargetType(), playerUnit2))
			{
				return false;
			}
			if (!IsPowerTargetValid(playerPower2Execution, maneuver.ManeuverData.GetPlayerPower2TargetType(), playerUnit1))
			{
				return false;
			}
			// For example, with a starting fraction of 0.75 and 150 of 400 health now, the delta
			// is (0.375 - 0.75) * 100 = -37.5 percentage points.
			var healthPercentDelta = (enemyUnit.Unit.CurrentHealth / enemyUnit.Unit.MaximumHealth - initialHealthPercent) * 100f;
			var shieldPercentDelta = (enemyUnit.Unit.CurrentShield / enemyUnit.Unit.ShieldCap - initialShieldPercent) * 100f;
			foreach (var conditionId in maneuver.ManeuverData.endingConditions)
			{
				var condition = Game.GetCamaraderieManeuverConditionData(conditionId);
				if (!IsConditionSatisfied(condition))
				{
					return false;
				}
				// A negative threshold requires at least that much loss. With a delta of -37.5, a
				// threshold of -25 passes but -50 fails. Zero or positive thresholds are ignored.
				if (condition.healthPercentDelta < 0f && healthPercentDelta > condition.healthPercentDelta)
				{
					return false;
				}
				if (condition.shieldPercentDelta < 0f && shieldPercentDelta > condition.shieldPercentDelta)
				{
					return false;
				}
				if (condition.interrupted && !enemyPowerInterrupted)
				{
					return false;
				}
				// This fails only when the enemy power was predicted to kill and a player unit's
				// health is now exactly zero.
				if (condition.preventedDeath && enemyPowerKillsPlayer)
				{
					if (playerUnit1.Unit.CurrentHealth == 0 || playerUnit2.Unit.CurrentHealth == 0)
					{
						return false;
					}
				}
				// Kills from both players' results are summed, so the two powers together must
				// reach the count.
				if (condition.enemiesKilled > 0 &&
					GetKillCount(playerPower1Results) + GetKillCount(playerPower2Results) < condition.enemiesKilled)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// A null target passes for every listed type. Any type not listed falls through to false.
		/// </summary>
		private bool IsPowerTargetValid(Combat.CombatPowerExecution powerExecution, ManeuverTargetType targetType, Combat.CombatUnit ally)
		{
			switch (targetType)
			{
				case ManeuverTargetType.Any:
					return true;
				// PlayerUnit1 means the power targets its own unit.
				case ManeuverTargetType.PlayerUnit1:
					if (powerExecution.target == null || powerExecution.target == powerExecution.power.Unit)
					{
						return true;
					}
					break;
				// PlayerUnit2 means the power targets the partner unit passed in as ally.
				case ManeuverTargetType.PlayerUnit2:
					if (powerExecution.target == null || powerExecution.target == ally)
					{
						return true;
					}
					break;
				case ManeuverTargetType.EnemyUnit:
					if (powerExecution.target == null || powerExecution.target == enemyUnit)
					{
						return true;
					}
					break;
				// EnemyTarget means the player power hit whatever the enemy power targeted. This
				// reads enemyPowerExecution, so it must have been registered.
				case ManeuverTargetType.EnemyTarget:
					if (enemyPowerExecution.target == null || enemyPowerExecution.target == powerExecution.target)
					{
						return true;
					}
					break;
			}
			return false;
		}

		private bool IsConditionSatisfied(CamaraderieManeuverConditionData condition)
		{
			// Tags are pooled across all of the enemy's effects, and the pool must contain every
			// required tag. For example, if one effect carries "a" and another carries "b", a
			// requirement of {"a","b"} passes.
			if (condition.effectTags.Length > 0)
			{
				var actualEffectTags = new HashSet<string>();
				foreach (var effect in enemyUnit.Effects)
				{
					actualEffectTags.UnionWith(effect.Effect.Effect.EffectData.tagsHash);
				}
				if (!actualEffectTags.IsSupersetOf(condition.effectTags))
				{
					return false;
				}
			}
			// Each numeric threshold applies only when it is above zero. Percent thresholds use a
			// 0–100 scale; for example, 50 of 200 health is 25, which fails a threshold of 30.
			if (condition.maximumHealth > 0f && enemyUnit.Unit.MaximumHealth < condition.maximumHealth)
			{
				return false;
			}
			if (condition.healthPercent > 0f && (enemyUnit.Unit.CurrentHealth / enemyUnit.Unit.MaximumHealth) * 100f < condition.healthPercent)
			{
				return false;
			}
			if (condition.maximumShield > 0f && enemyUnit.Unit.ShieldCap < condition.maximumShield)
			{
				return false;
			}
			if (condition.shieldPercent > 0f && (enemyUnit.Unit.CurrentShield / enemyUnit.Unit.ShieldCap) * 100f < condition.shieldPercent)
			{
				return false;
			}
			return true;
		}

		private bool IsKillingPlayerUnit(Combat.CombatUnit playerUnit)
		{
			// Estimates the enemy power against this unit at the execution's time. A health delta
			// of 40 against 40 current health counts as a kill, because the comparison is >=.
			var results = enemyPowerExecution.power.EstimateResultsAgainstTarget(playerUnit, enemyPowerExecution.ExecutionTime);
			return results.healthDelta >= playerUnit.Unit.CurrentHealth;
		}

		private int GetKillCount(IList<Combat.CombatPowerResult> results)
		{
			int result = 0;
			// MultiAttack, ReturnFire and Overwatch entries recurse into their nested lists. Only
			// Damage and TransferStat entries flagged killed add to the count, and every other
			// type adds nothing.
			foreach (var entry in results)
			{
				switch (entry.type)
				{
					case Peltetix.SRRW.Engine.Combat.CombatPowerResult.Type.MultiAttack:
						result += GetKillCount(entry.multiAttackResults);
						break;
					case Peltetix.SRRW.Engine.Combat.CombatPowerResult.Type.ReturnFire:
						result += GetKillCount(entry.returnFireResults);
						break;
					case Peltetix.SRRW.Engine.Combat.CombatPowerResult.Type.Overwatch:
						result += GetKillCount(entry.overwatchResults);
						break;
					case Peltetix.SRRW.Engine.Combat.CombatPowerResult.Type.Damage:
					case Peltetix.SRRW.Engine.Combat.CombatPowerResult.Type.TransferStat:
						if (entry.killed)
						{
							result++;
						}
						break;
				}
			}
			return result;
		}
	}
}
