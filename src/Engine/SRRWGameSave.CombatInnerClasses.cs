/*
 * Converts combat runtime objects to and from records that Unity can serialize, and back again on
 * load. The records cover power results, scheduled actions, teams, unit effects, unit powers,
 * combat times and power executions. References to other combat elements are kept as string keys
 * from a collection's Save call and resolved again by that collection's Load. Most records find
 * the owning CombatSave through save.combats[combat], so the combat key must be set before any
 * other reference is saved or loaded. Power results nest in three levels: the top level adds
 * multi-attack hits, the middle level adds return-fire and overwatch follow-ups, and the base
 * level holds the per-hit numbers. Each Initialize override calls its base and then the Initialize
 * of every nested record it owns.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Engine
{

	public partial class SRRWGameSave
	{
		public partial class CombatSave : GameElementSave
		{
			public partial class CombatPowerExecutionSave : GameElementSave
			{
				public bool LoadIsOverwatch() => isOverwatch;
				public bool LoadIsVulnerabilityFollowUp() => isVulnerabilityFollowUp;
				/// <summary>
				/// The stored tethered-effect keys are turned back into a collection by the
				/// combat's unit-effect collection.
				/// </summary>
				public GameElementCollection<Combat.CombatUnitEffect> LoadTetheredEffects() => Combat.combatUnitEffects.Load(tetheredEffects);
				public bool LoadPreExecutionEventTriggered() => preExecutionEventTriggered;

				/// <summary>
				/// Stores the key returned by save.combats.Save rather than the combat object
				/// itself; the reference fields below are stored as keys in the same way.
				/// </summary>
				public void SaveCombat(Combat combat) => this.combat = save.combats.Save(combat);
				public void SavePower(Combat.CombatUnitPower power) => this.power = Combat.combatUnitPowers.Save(power);
				public void SaveTarget(Combat.CombatUnit target) => this.target = Combat.combatUnits.Save(target);
				/// <summary>
				/// Writes rounds and seconds into the existing nested time record instead of
				/// replacing the field, so that record must already exist.
				/// </summary>
				public void SaveScheduleTime(Combat.CombatTime scheduleTime) => this.scheduleTime.Save(scheduleTime);
				public void SaveIsReturnFire(bool isReturnFire) => this.isReturnFire = isReturnFire;
				public void SaveIsOverwatch(bool isOverwatch) => this.isOverwatch = isOverwatch;
				public void SaveIsVulnerabilityFollowUp(bool isVulnerabilityFollowUp) => this.isVulnerabilityFollowUp = isVulnerabilityFollowUp;
				public void SaveTetheredEffects(GameElementCollection<Combat.CombatUnitEffect> tetheredEffects) => this.tetheredEffects = Combat.combatUnitEffects.Save(tetheredEffects);
				public void SavePreExecutionEventTriggered(bool preExecutionEventTriggered) => this.preExecutionEventTriggered = preExecutionEventTriggered;
			} // class CombatPowerExecutionSave

			/// <summary>
			/// Top level of the power-result hierarchy. Its multi-attack entries are
			/// InnerCombatPowerResultSave, so each sub-hit can carry return fire and overwatch but
			/// cannot hold multi-attacks of its own.
			/// </summary>
			[Serializable]
			public class CombatPowerResultSave : InnerCombatPowerResultSave
			{
				/// <summary>
				/// Null when the result had no multi-attack list; Load gives back null in that
				/// case, not an empty list.
				/// </summary>
				[SerializeField] private List<InnerCombatPowerResultSave> multiAttackResults;

				public CombatPowerResultSave(SRRWGameSave save) : base(save) { }
				/// <summary>
				/// Runs the base setup, then cascades to every stored multi-attack record; a null
				/// list is skipped.
				/// </summary>
				public override void Initialize(SRRWGameSave save)
				{
					base.Initialize(save);
					if (multiAttackResults != null) {
						for (int i = 0, iIn = multiAttackResults.Count; i < iIn; i++) {
							multiAttackResults[i].Initialize(save);
						}
					}
				}

				/// <summary>
				/// The base call builds the result from the inherited fields, then the sub-results
				/// are loaded in stored order. For example, three saved entries become a list of
				/// three results in the same order.
				/// </summary>
				public override Combat.CombatPowerResult Load()
				{
					var result = base.Load();
					List<Combat.CombatPowerResult> multiAttackResults = null;
					if (this.multiAttackResults != null) {
						multiAttackResults = new List<Combat.CombatPowerResult>();
						for (int i = 0, iIn = this.multiAttackResults.Count; i < iIn; i++) {
							multiAttackResults.Add(this.multiAttackResults[i].Load());
						}
					}
					result.multiAttackResults = multiAttackResults;
					return result;
				}

				/// <summary>
				/// A new list is built only when the result has multi-attack entries. Each entry
				/// gets a fresh InnerCombatPowerResultSave bound to the same save, so its own
				/// nested follow-ups are saved too.
				/// </summary>
				public override void Save(Combat.CombatPowerResult result)
				{
					base.Save(result);
					if (result.multiAttackResults != null) {
						multiAttackResults = new List<InnerCombatPowerResultSave>();
						for (int i = 0, iIn = result.multiAttackResults.Count; i < iIn; i++) {
							var resultSave = new InnerCombatPowerResultSave(save);
							resultSave.Save(result.multiAttackResults[i]);
							multiAttackResults.Add(resultSave);
						}
					}
				}
			} // class CombatPowerResultSave

			/// <summary>
			/// Middle level: adds the return-fire and overwatch power executions and their results.
			/// Those results are stored as the base type, so they cannot nest any further
			/// follow-ups.
			/// </summary>
			[Serializable]
			public class InnerCombatPowerResultSave : InnerInnerCombatPowerResultSave
			{
				/// <summary>
				/// Key into the owning combat's power-execution collection, resolved through the
				/// Combat property.
				/// </summary>
				[SerializeField] private string returnFirePowerExecution;
				[SerializeField] private List<InnerInnerCombatPowerResultSave> returnFireResults;
				[SerializeField] private string overwatchPowerExecution;
				[SerializeField] private List<InnerInnerCombatPowerResultSave> overwatchResults;

				public InnerCombatPowerResultSave(SRRWGameSave save) : base(save) { }
				public override void Initialize(SRRWGameSave save)
				{
					base.Initialize(save);
					if (returnFireResults != null) {
						for (int i = 0, iIn = returnFireResults.Count; i < iIn; i++) {
							returnFireResults[i].Initialize(save);
						}
					}
					if (overwatchResults != null) {
						for (int i = 0, iIn = overwatchResults.Count; i < iIn; i++) {
							overwatchResults[i].Initialize(save);
						}
					}
				}

				/// <summary>
				/// The base Load comes first and creates the result object. The executions are then
				/// resolved by key, and each follow-up list is rebuilt only if it was saved, so a
				/// missing list stays null.
				/// </summary>
				public override Combat.CombatPowerResult Load()
				{
					var result = base.Load();
					result.returnFirePowerExecution = Combat.combatPowerExecutions.Load(returnFirePowerExecution);
					List<Combat.CombatPowerResult> returnFireResults = null;
					if (this.returnFireResults != null) {
						returnFireResults = new List<Combat.CombatPowerResult>();
						for (int i = 0, iIn = this.returnFireResults.Count; i < iIn; i++) {
							returnFireResults.Add(this.returnFireResults[i].Load());
						}
					}
					result.returnFireResults = returnFireResults;
					result.overwatchPowerExecution = Combat.combatPowerExecutions.Load(overwatchPowerExecution);
					List<Combat.CombatPowerResult> overwatchResults = null;
					if (this.overwatchResults != null) {
						overwatchResults = new List<Combat.CombatPowerResult>();
						for (int i = 0, iIn = this.overwatchResults.Count; i < iIn; i++) {
							overwatchResults.Add(this.overwatchResults[i].Load());
						}
					}
					result.overwatchResults = overwatchResults;
					return result;
				}

				/// <summary>
				/// base.Save must run first because it sets the combat key. The Combat property
				/// used by the power-execution saves below reads that key.
				/// </summary>
				public override void Save(Combat.CombatPowerResult result)
				{
					base.Save(result);
					// Stores a key from the combat's power-execution collection; the execution
					// object itself is not copied into the record.
					returnFirePowerExecution = Combat.combatPowerExecutions.Save(result.returnFirePowerExecution);
					if (result.returnFireResults != null) {
						returnFireResults = new List<InnerInnerCombatPowerResultSave>();
						for (int i = 0, iIn = result.returnFireResults.Count; i < iIn; i++) {
							var resultSave = new InnerInnerCombatPowerResultSave(save);
							resultSave.Save(result.returnFireResults[i]);
							returnFireResults.Add(resultSave);
						}
					}
					overwatchPowerExecution = Combat.combatPowerExecutions.Save(result.overwatchPowerExecution);
					if (result.overwatchResults != null) {
						overwatchResults = new List<InnerInnerCombatPowerResultSave>();
						for (int i = 0, iIn = result.overwatchResults.Count; i < iIn; i++) {
							var resultSave = new InnerInnerCombatPowerResultSave(save);
							resultSave.Save(result.overwatchResults[i]);
							overwatchResults.Add(resultSave);
						}
					}
				}
			} // class InnerCombatPowerResultSave

			/// <summary>
			/// Base level: a flat record of one hit's outcome. Runtime references are stored as
			/// keys, and game definitions (effect, power, vulnerabilities) are stored by their ID.
			/// </summary>
			[Serializable]
			public class InnerInnerCombatPowerResultSave : GameElementSave
			{
				/// <summary>
				/// Set in Save from result.powerExecution.combat. The Combat property uses it to
				/// reach the CombatSave whose collections resolve the other keys.
				/// </summary>
				[SerializeField] private string combat;
				[SerializeField] private string powerExecution;
				[SerializeField] private string target;
				[SerializeField] private Combat.CombatPowerResult.Type type;
				[SerializeField] private float damage;
				/// <summary>
				/// The elemental damage dictionary is stored as two parallel lists because Unity's
				/// serializer does not handle Dictionary. The key at index i pairs with the value
				/// at index i.
				/// </summary>
				[SerializeField] private List<string> elementalDamageKeys;
				[SerializeField] private List<float> elementalDamageValues;
				[SerializeField] private float baseArmorDamage;
				[SerializeField] private float totalArmorDamage;
				[SerializeField] private float totalDamageThroughArmor;
				[SerializeField] private float shieldDamage;
				[SerializeField] private float totalDamageThroughShield;
				[SerializeField] private float interruptDamage;
				[SerializeField] private float timeDamage;
				[SerializeField] private float timeBoost;
				[SerializeField] private bool firstStrike;
				[SerializeField] private bool criticalHit;
				[SerializeField] private bool killed;
				[SerializeField] private bool interrupted;
				[SerializeField] private string effect;
				[SerializeField] private string combatEffect;
				[SerializeField] private float armorAmount;
				[SerializeField] private float shieldAmount;
				[SerializeField] private float healAmount;
				[SerializeField] private float energyDamage;
				[SerializeField] private float energyGain;
				[SerializeField] private string power;
				[SerializeField] private Combat.Position position;
				/// <summary>
				/// Copied as a plain string in both directions; it is never resolved through a
				/// collection.
				/// </summary>
				[SerializeField] private string summonUnitID;
				[SerializeField] private bool guarded;
				[SerializeField] private string guardian;
				[SerializeField] private bool cancellableHit;
				[SerializeField] private bool isRandom;
				[SerializeField] private float damagePercent;
				[SerializeField] private float interruptDamagePercent;
				[SerializeField] private string reflectSource;
				/// <summary>
				/// Vulnerability IDs, turned back into Vulnerability objects through the game
				/// lookup on Load.
				/// </summary>
				[SerializeField] private List<string> exploitedVulnerabilities;

				[SerializeField] private Combat.CombatPowerResult.TransferType transferType;
				[SerializeField] private float transferAmount;
				[SerializeField] private bool killedSelf;
				[SerializeField] private int staggerChange;
				[SerializeField] private int squadFocusGained;
				[SerializeField] private bool brokeTimeDamageThreshold;

				public InnerInnerCombatPowerResultSave(SRRWGameSave save) : base(save) { }

				/// <summary>
				/// Looks up the owning CombatSave on every access using the combat key; it gives
				/// the right record only after that key is set.
				/// </summary>
				protected CombatSave Combat => save.combats[combat];

				/// <summary>
				/// Rebuilds a CombatPowerResult from the stored fields. Runtime references resolve
				/// through the owning combat's collections, and definitions resolve through
				/// save.context.Game.
				/// </summary>
				public virtual Combat.CombatPowerResult Load()
				{
					Dictionary<string, float> elementalDamage = null;
					// The dictionary is rebuilt only when both lists exist, and the loop count
					// comes from the keys list. For example, keys [a, b] with values [4, 2] give
					// {a: 4, b: 2}. If a key repeats, the later index wins because the indexer
					// overwrites.
					if (elementalDamageKeys != null && elementalDamageValues != null) {
						elementalDamage = new Dictionary<string, float>();
						for (int i = 0, iIn = elementalDamageKeys.Count; i < iIn; i++) {
							var key = elementalDamageKeys[i];
							var value = elementalDamageValues[i];
							elementalDamage[key] = value;
						}
					}
					// Each stored ID is resolved by GetVulnerability, and the list keeps the saved
					// order.
					var exploitedVulnerabilities = new List<Vulnerability>();
					foreach(string vulnerabilityID in this.exploitedVulnerabilities)
						exploitedVulnerabilities.Add(save.context.Game.GetVulnerability(vulnerabilityID));
					// effect and power are looked up only for a non-empty ID, otherwise they
					// become null. effect comes from game data by ID, while combatEffect is a
					// runtime instance from the combat's effect collection.
					return new Combat.CombatPowerResult {
						powerExecution = Combat.combatPowerExecutions.Load(powerExecution),
						target = Combat.combatUnits.Load(target),
						type = type,
						damage = damage,
						elementalDamage = elementalDamage,
						baseArmorDamage = baseArmorDamage,
						totalArmorDamage = totalArmorDamage,
						totalDamageThroughArmor = totalDamageThroughArmor,
						shieldDamage = shieldDamage,
						totalDamageThroughShield = totalDamageThroughShield,
						interruptDamage = interruptDamage,
						timeDamage = timeDamage,
						timeBoost = timeBoost,
						firstStrike = firstStrike,
						criticalHit = criticalHit,
						killed = killed,
						interrupted = interrupted,
						effect = !string.IsNullOrEmpty(effect) ? save.context.Game.GetEffect(effect) : null,
						combatEffect = !string.IsNullOrEmpty(combatEffect) ? Combat.combatUnitEffects.Load(combatEffect) : null,
						armorAmount = armorAmount,
						shieldAmount = shieldAmount,
						healAmount = healAmount,
						energyDamage = energyDamage,
						energyGain = energyGain,
						power = !string.IsNullOrEmpty(power) ? save.context.Game.GetPower(power) : null,
						position = position,
						summonUnitID = summonUnitID,
						guarded = guarded,
						guardian = Combat.combatUnits.Load(guardian),
						cancellableHit = cancellableHit,
						isRandom = isRandom,
						damagePercent = damagePercent,
						interruptDamagePercent = interruptDamagePercent,
						reflectSource = Combat.combatUnits.Load(reflectSource),
						exploitedVulnerabilities = exploitedVulnerabilities,
						transferType = transferType,
						transferAmount = transferAmount,
						killedSelf = killedSelf,
						staggerChange = staggerChange,
						squadFocusGained = squadFocusGained,
						brokeTimeDamageThreshold = brokeTimeDamageThreshold
					};
				}
				/// <summary>
				/// The combat key is written first from result.powerExecution.combat, because every
				/// Combat-based Save call after it depends on that key. result.powerExecution is
				/// dereferenced here, so it must not be null.
				/// </summary>
				public virtual void Save(Combat.CombatPowerResult result)
				{
					combat = save.combats.Save(result.powerExecution.combat);
					this.powerExecution = Combat.combatPowerExecutions.Save(result.powerExecution);
					target = Combat.combatUnits.Save(result.target);
					type = result.type;
					damage = result.damage;
					baseArmorDamage = result.baseArmorDamage;
					totalArmorDamage = result.totalArmorDamage;
					totalDamageThroughArmor = result.totalDamageThroughArmor;
					shieldDamage = result.shieldDamage;
					totalDamageThroughShield = result.totalDamageThroughShield;
					interruptDamage = result.interruptDamage;
					timeDamage = result.timeDamage;
					timeBoost = result.timeBoost;
					firstStrike = result.firstStrike;
					criticalHit = result.criticalHit;
					killed = result.killed;
					interrupted = result.interrupted;
					// Definitions are stored by their ID and null becomes null, which matches the
					// IsNullOrEmpty checks in Load.
					effect = result.effect != null ? result.effect.ID : null;
					combatEffect = Combat.combatUnitEffects.Save(result.combatEffect);
					armorAmount = result.armorAmount;
					shieldAmount = result.shieldAmount;
					healAmount = result.healAmount;
					energyDamage = result.energyDamage;
					energyGain = result.energyGain;
					power = result.power != null ? result.power.ID : null;
					position = result.position;
					summonUnitID = result.summonUnitID;
					guarded = result.guarded;
					guardian = Combat.combatUnits.Save(result.guardian);
					cancellableHit = result.cancellableHit;
					isRandom = result.isRandom;
					damagePercent = result.damagePercent;
					interruptDamagePercent = result.interruptDamagePercent;
					reflectSource = Combat.combatUnits.Save(result.reflectSource);
					transferType = result.transferType;
					transferAmount = result.transferAmount;
					killedSelf = result.killedSelf;
					staggerChange = result.staggerChange;
					squadFocusGained = result.squadFocusGained;
					brokeTimeDamageThreshold = result.brokeTimeDamageThreshold;
					// Keys and values are added in the same enumeration pass, so the two lists
					// stay index-aligned for Load.
					if (result.elementalDamage != null) {
						elementalDamageKeys = new List<string>();
						elementalDamageValues = new List<float>();
						foreach (var kvp in result.elementalDamage) {
							elementalDamageKeys.Add(kvp.Key);
							elementalDamageValues.Add(kvp.Value);
						}
					}
					// Only the ID of each vulnerability is kept; Load turns them back into objects
					// through the game lookup.
					if (result.exploitedVulnerabilities != null) {
						exploitedVulnerabilities = new List<string>();
						foreach (var v in result.exploitedVulnerabilities)
							exploitedVulnerabilities.Add(v.ID);
					}
				}
			} // class InnerInnerCombatPowerResultSave

			/// <summary>
			/// The collection classes below share one pattern. Each binds two factories: one makes
			/// a blank runtime object with save.context, and one makes a blank save record bound to
			/// the save. The constructor delegates to Initialize, so the same wiring can be applied
			/// again by calling Initialize directly.
			/// </summary>
			[Serializable]
			public class SavedCombatTeamCollection : SavedGameElementCollection<Combat.CombatTeam, CombatTeamSave>
			{
				public SavedCombatTeamCollection(SRRWGameSave save) => Initialize(save);
				public void Initialize(SRRWGameSave save)
				{
					Initialize(save, () => new Combat.CombatTeam(save.context), () => new CombatTeamSave(save));
				}
			} // class SavedCombatTeamCollection

			[Serializable]
			public class SavedCombatUnitCollection : SavedGameElementCollection<Combat.CombatUnit, CombatUnitSave>
			{
				public SavedCombatUnitCollection(SRRWGameSave save) => Initialize(save);
				public void Initialize(SRRWGameSave save)
				{
					Initialize(save, () => new Combat.CombatUnit(save.context), () => new CombatUnitSave(save));
				}
			} // class SavedCombatUnitCollection

			[Serializable]
			public class SavedCombatUnitPowerCollection : SavedGameElementCollection<Combat.CombatUnitPower, CombatUnitPowerSave>
			{
				public SavedCombatUnitPowerCollection(SRRWGameSave save) => Initialize(save);
				public void Initialize(SRRWGameSave save)
				{
					Initialize(save, () => new Combat.CombatUnitPower(save.context), () => new CombatUnitPowerSave(save));
				}
			} // class SavedCombatUnitPowerCollection

			[Serializable]
			public class SavedCombatUnitEffectCollection : SavedGameElementCollection<Combat.CombatUnitEffect, CombatUnitEffectSave>
			{
				public SavedCombatUnitEffectCollection(SRRWGameSave save) => Initialize(save);
				public void Initialize(SRRWGameSave save)
				{
					Initialize(save, () => new Combat.CombatUnitEffect(save.context), () => new CombatUnitEffectSave(save));
				}
			} // class SavedCombatUnitEffectCollection

			[Serializable]
			public class SavedCombatPowerExecutionCollection : SavedGameElementCollection<Combat.CombatPowerExecution, CombatPowerExecutionSave>
			{
				public SavedCombatPowerExecutionCollection(SRRWGameSave save) => Initialize(save);
				public void Initialize(SRRWGameSave save)
				{
					Initialize(save, () => new Combat.CombatPowerExecution(save.context), () => new CombatPowerExecutionSave(save));
				}
			} // class SavedCombatPowerExecutionCollection

			[Serializable]
			public class SavedCombatAICollection : SavedGameElementCollection<Combat.CombatAI, CombatAISave>
			{
				public SavedCombatAICollection(SRRWGameSave save) => Initialize(save);
				public void Initialize(SRRWGameSave save)
				{
					Initialize(save, () => new Combat.CombatAI(save.context), () => new CombatAISave(save));
				}
			} // class SavedCombatAICollection

			/// <summary>
			/// Saves one entry of the combat schedule. Every reference except the combat itself
			/// resolves through the owning combat's collections.
			/// </summary>
			[Serializable]
			public class CombatScheduledActionSave : GameElementSave
			{
				[SerializeField] private string combat;
				private CombatSave Combat => save.combats[combat];
				[SerializeField] private Combat.ScheduledAction.Type type;
				/// <summary>
				/// Created in the constructor so that Save can write into it. Initialize passes the
				/// save on to it.
				/// </summary>
				[SerializeField] private CombatTimeSave time;
				[SerializeField] private string powerExecution;
				[SerializeField] private string unit;
				[SerializeField] private string effect;
				[SerializeField] private string power;
				[SerializeField] private string team;

				public CombatScheduledActionSave(SRRWGameSave save) : base(save)
				{
					time = new CombatTimeSave(save);
				}
				public override void Initialize(SRRWGameSave save)
				{
					base.Initialize(save);
					time.Initialize(save);
				}

				/// <summary>
				/// The loaded time goes through PositiveModulo before it is placed on the action,
				/// so the action gets that form and not the raw stored rounds and seconds.
				/// </summary>
				public Combat.ScheduledAction Load()
				{
					return new Combat.ScheduledAction {
						combat = save.combats.Load(combat),
						type = type,
						time = time.Load().PositiveModulo,
						powerExecution = Combat.combatPowerExecutions.Load(powerExecution),
						unit = Combat.combatUnits.Load(unit),
						effect = Combat.combatUnitEffects.Load(effect),
						power = Combat.combatUnitPowers.Load(power),
						team = Combat.combatTeams.Load(team)
					};
				}
				/// <summary>
				/// The combat key is written first because the Combat property, which the remaining
				/// key saves use, reads it.
				/// </summary>
				public void Save(Combat.ScheduledAction scheduledAction)
				{
					combat = save.combats.Save(scheduledAction.combat);
					type = scheduledAction.type;
					// Writes into the nested time record in place; the record is not replaced.
					time.Save(scheduledAction.time);
					powerExecution = Combat.combatPowerExecutions.Save(scheduledAction.powerExecution);
					unit = Combat.combatUnits.Save(scheduledAction.unit);
					effect = Combat.combatUnitEffects.Save(scheduledAction.effect);
					power = Combat.combatUnitPowers.Save(scheduledAction.power);
					team = Combat.combatTeams.Save(scheduledAction.team);
				}
			} // class CombatScheduledActionSave

			/// <summary>
			/// Team record with paired Load and Save accessors that the caller invokes one field at
			/// a time. SaveCombat must come before SaveAI, SaveUnits and SaveDeadUnits, because
			/// those go through the Combat property.
			/// </summary>
			[Serializable]
			public class CombatTeamSave : GameElementSave
			{
				[SerializeField] private string combat;
				private CombatSave Combat => save.combats[combat];
				[SerializeField] private string squad;
				[SerializeField] private string ai;
				[SerializeField] private List<string> units;
				[SerializeField] private List<string> deadUnits;
				[SerializeField] private bool isRetreating;
				[SerializeField] private bool teamDeathTriggered;
				[SerializeField] private bool unitRetreated;

				public CombatTeamSave(SRRWGameSave save) : base(save) { }
				public Combat LoadCombat() => save.combats.Load(combat);
				/// <summary>
				/// The squad resolves through the save-wide squads collection, not through the
				/// combat, so it does not depend on the combat key.
				/// </summary>
				public Squad LoadSquad() => save.squads.Load(squad);
				public Combat.CombatAI LoadAI() => Combat.combatAIs.Load(ai);
				/// <summary>
				/// The living and dead unit lists are kept as separate key lists in the same unit
				/// collection.
				/// </summary>
				public GameElementCollection<Combat.CombatUnit> LoadUnits() => Combat.combatUnits.Load(units);
				public GameElementCollection<Combat.CombatUnit> LoadDeadUnits() => Combat.combatUnits.Load(deadUnits);
				public bool LoadIsRetreating() => isRetreating;
				public bool LoadTeamDeathTriggered() => teamDeathTriggered;
				public bool LoadUnitRetreated() => unitRetreated;

				public void SaveCombat(Combat combat) => this.combat = save.combats.Save(combat);
				public void SaveSquad(Squad squad) => this.squad = save.squads.Save(squad);
				public void SaveAI(Combat.CombatAI ai) => this.ai = Combat.combatAIs.Save(ai);
				public void SaveUnits(GameElementCollection<Combat.CombatUnit> units) => this.units = Combat.combatUnits.Save(units);
				public void SaveDeadUnits(GameElementCollection<Combat.CombatUnit> units) => deadUnits = Combat.combatUnits.Save(units);
				public void SaveIsRetreating(bool isRetreating) => this.isRetreating = isRetreating;
				public void SaveTeamDeathTriggered(bool teamDeathTriggered) => this.teamDeathTriggered = teamDeathTriggered;
				public void SaveUnitRetreated(bool unitRetreated) => this.unitRetreated = unitRetreated;
			} // class CombatTeamSave

			/// <summary>
			/// Stores a CombatTime as two integers and rebuilds it through the CombatTime
			/// constructor. For example, rounds 2 and seconds 5 load as new CombatTime(2, 5).
			/// </summary>
			[Serializable]
			public class CombatTimeSave : GameElementSave
			{
				[SerializeField] private int rounds;
				[SerializeField] private int seconds;

				public CombatTimeSave(SRRWGameSave save) : base(save) { }

				public Combat.CombatTime Load() => new Combat.CombatTime(rounds, seconds);
				public void Save(Combat.CombatTime time)
				{
					// Reads the public Rounds and Seconds properties, which are the same two
					// values that Load passes back to the constructor.
					rounds = time.Rounds;
					seconds = time.Seconds;
				}
			} // class CombatTimeSave

			/// <summary>
			/// Unit-effect record. It keeps the effect's unit, source unit, expiry, remaining
			/// cancellable hits, current armor and tethered effects.
			/// </summary>
			[Serializable]
			public class CombatUnitEffectSave : GameElementSave
			{
				[SerializeField] private string combat;
				private CombatSave Combat => save.combats[combat];
				[SerializeField] private string unit;
				[SerializeField] private string effect;
				[SerializeField] private string sourceUnit;
				[SerializeField] private bool hasExpiry;
				/// <summary>
				/// Created in the constructor and always present, even when hasExpiry is false.
				/// Initialize passes the save on to it.
				/// </summary>
				[SerializeField] private CombatTimeSave expiresOn;
				[SerializeField] private int cancellableHits;
				[SerializeField] private float currentArmor;
				[SerializeField] private List<string> tetheredEffects;

				public CombatUnitEffectSave(SRRWGameSave save) : base(save)
				{
					expiresOn = new CombatTimeSave(save);
				}
				public override void Initialize(SRRWGameSave save)
				{
					base.Initialize(save);
					expiresOn.Initialize(save);
				}

				public Combat LoadCombat() => save.combats.Load(combat);
				public Combat.CombatUnit LoadUnit() => Combat.combatUnits.Load(unit);
				/// <summary>
				/// The effect definition resolves through the save-wide unitEffects collection, not
				/// the combat's collection, so LoadEffect does not depend on the combat key.
				/// </summary>
				public UnitEffect LoadEffect() => save.unitEffects.Load(effect);
				public Combat.CombatUnit LoadSourceUnit() => Combat.combatUnits.Load(sourceUnit);
				public bool LoadHasExpiry() => hasExpiry;
				public Combat.CombatTime LoadExpiresOn() => expiresOn.Load();
				public int LoadCancellableHits() => cancellableHits;
				public float LoadCurrentArmor() => currentArmor;
				public GameElementCollection<Combat.CombatUnitEffect> LoadTetheredEffects() => Combat.combatUnitEffects.Load(tetheredEffects);

				public void SaveCombat(Combat combat) => this.combat = save.combats.Save(combat);
				public void SaveUnit(Combat.CombatUnit unit) => this.unit = Combat.combatUnits.Save(unit);
				public void SaveEffect(UnitEffect effect) => this.effect = save.unitEffects.Save(effect);
				public void SaveSourceUnit(Combat.CombatUnit unit) => sourceUnit = Combat.combatUnits.Save(unit);
				public void SaveHasExpiry(bool hasExpiry) => this.hasExpiry = hasExpiry;
				/// <summary>
				/// Writes into the existing expiry record rather than replacing it.
				/// </summary>
				public void SaveExpiresOn(Combat.CombatTime expiresOn) => this.expiresOn.Save(expiresOn);
				public void SaveCancellableHits(int cancellableHits) => this.cancellableHits = cancellableHits;
				public void SaveCurrentArmor(float currentArmor) => this.currentArmor = currentArmor;
				/// <summary>
				/// SaveCombat must run before this and the other Combat-based saves so that the
				/// combat key resolves.
				/// </summary>
				public void SaveTetheredEffects(GameElementCollection<Combat.CombatUnitEffect> tetheredEffects) => this.tetheredEffects = Combat.combatUnitEffects.Save(tetheredEffects);
			} // class CombatUnitEffectSave

			/// <summary>
			/// Record for a unit's power within a combat: its state, how many times it has been
			/// activated on use, and the return-fire and overwatch effects it is linked to.
			/// </summary>
			[Serializable]
			public class CombatUnitPowerSave : GameElementSave
			{
				[SerializeField] private string combat;
				private CombatSave Combat => save.combats[combat];
				[SerializeField] private string unit;
				[SerializeField] private string power;
				[SerializeField] private Combat.CombatUnitPower.PowerState state;
				[SerializeField] private int onUseActivationCount;
				[SerializeField] private string returnFireEffect;
				[SerializeField] private string overwatchEffect;

				public CombatUnitPowerSave(SRRWGameSave save) : base(save) { }

				/// <summary>
				/// Exposes the raw stored power ID without resolving it.
				/// </summary>
				public string PowerID => power;
				public Combat LoadCombat() => save.combats.Load(combat);
				public Combat.CombatUnit LoadUnit() => Combat.combatUnits.Load(unit);
				/// <summary>
				/// Resolves the unit first, then asks that unit's Powers for the stored ID through
				/// SafeGet. SafeGet also receives a factory that builds a UnitPower for that unit
				/// from the game's power definition with the same ID.
				/// </summary>
				public UnitPower LoadPower() => LoadUnit().Unit.Powers.SafeGet(power, () => new UnitPower(LoadUnit().Unit, save.context.Game.GetPower(power)));
				public Combat.CombatUnitPower.PowerState LoadState() => state;
				public int LoadOnUseActivationCount() => onUseActivationCount;
				public Combat.CombatUnitEffect LoadReturnFireEffect() => Combat.combatUnitEffects.Load(returnFireEffect);
				public Combat.CombatUnitEffect LoadOverwatchEffect() => Combat.combatUnitEffects.Load(overwatchEffect);

				public void SaveCombat(Combat combat) => this.combat = save.combats.Save(combat);
				public void SaveUnit(Combat.CombatUnit unit) => this.unit = Combat.combatUnits.Save(unit);
				/// <summary>
				/// Stores the definition ID, not a collection key, so loading goes through the
				/// unit's own power list by that ID.
				/// </summary>
				public void SavePower(UnitPower power) => this.power = power.Power.ID;
				public void SaveState(Combat.CombatUnitPower.PowerState state) => this.state = state;
				public void SaveOnUseActivationCount(int onUseActivationCount) => this.onUseActivationCount = onUseActivationCount;
				/// <summary>
				/// The return-fire and overwatch effects are stored as keys in the combat's
				/// unit-effect collection.
				/// </summary>
				public void SaveReturnFireEffect(Combat.CombatUnitEffect returnFireEffect) => this.returnFireEffect = Combat.combatUnitEffects.Save(returnFireEffect);
				public void SaveOverwatchEffect(Combat.CombatUnitEffect overwatchEffect) => this.overwatchEffect = Combat.combatUnitEffects.Save(overwatchEffect);
			} // class CombatUnitPowerSave
		} // class CombatSave
	} // class SRRWGameSave
} // namespace Peltetix.SRRW.Engine
