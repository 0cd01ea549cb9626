/*
 * Converts live combat objects to string-keyed serializable records and back. CombatAISave
 * flattens unit-keyed dictionaries into pairs of parallel string lists and rebuilds them by index.
 * CombatEventSave stores a type tag plus whatever fields the concrete event chooses to write, and
 * rebuilds the event by switching on that tag and letting the event read its own fields back.
 * CombatPowerExecutionSave holds references for one scheduled power. Units, effects, powers, teams
 * and executions are stored as ids in the owning combat's save, which is found through the stored
 * combat id, so that id must be set before any of them is saved or loaded.
 */
using System.Collections.Generic;
using UnityEngine;
using static Peltetix.SRRW.Engine.Combat;
using static Peltetix.SRRW.Engine.ResourceCollection;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Camaraderie;

namespace Peltetix.SRRW.Engine
{
	public partial class SRRWGameSave
	{
		public partial class CombatSave : GameElementSave
		{
			public partial class CombatAISave : GameElementSave
			{ 
				/// <summary>
				/// Rebuilds the map by walking the key and value lists in step, so both lists must
				/// be at least equally long. Each key id is resolved to its unit through the
				/// combat's unit collection. If one unit id appears twice, the later index
				/// overwrites the earlier entry.
				/// </summary>
				public Dictionary<CombatUnit, UnitCombatActionData> LoadLowHealthUnits()
				{
					var dict = new Dictionary<CombatUnit, UnitCombatActionData>();
					for(int i = 0, c = lowHealthUnitKeys.Count; i < c; ++i)
					{
						var key = Combat.combatUnits.Load(lowHealthUnitKeys[i]);
						// A null or empty stored id gives a null action for that unit instead of
						// an action lookup, so the unit still appears as a key.
						var value = !string.IsNullOrEmpty(lowHealthUnitValues[i]) ? save.context.Game.GetUnitCombatAction(lowHealthUnitValues[i]) : null;
						dict[key] = value;
					}
					return dict;
				}

				/// <summary>
				/// Same index-paired rebuild as the low-health map, applied to the if-energy key
				/// and value lists, with the same null-for-empty rule on values.
				/// </summary>
				public Dictionary<CombatUnit, UnitCombatActionData> LoadIfEnergyUnits()
				{
					var dict = new Dictionary<CombatUnit, UnitCombatActionData>();
					for(int i = 0, c = ifEnergyUnitKeys.Count; i < c; ++i)
					{
						var key = Combat.combatUnits.Load(ifEnergyUnitKeys[i]);
						var value = !string.IsNullOrEmpty(ifEnergyUnitValues[i]) ? save.context.Game.GetUnitCombatAction(ifEnergyUnitValues[i]) : null;
						dict[key] = value;
					}
				
					return dict;
				}

				public void SaveCombat(Combat combat)
				{
					// Stores only the combat's id as returned by the game save's combat
					// collection.
					this.combat = save.combats.Save(combat);
				}

				public void SaveTeam(Combat.CombatTeam team)
				{
					this.team = this.Combat.combatTeams.Save(team);
				}

				/// <summary>
				/// Replaces both lists on every call, so saving twice never merges entries. Key and
				/// action id for one entry land at the same index. Their order follows the
				/// dictionary's enumeration.
				/// </summary>
				public void SaveLastUnitActions(Dictionary<Combat.CombatUnit, Peltetix.SRRW.Data.UnitCombatActionData> lastUnitActions)
				{
					lastUnitActionKeys = new List<string>();
					lastUnitActionValues = new List<string>();
					foreach (var connection in lastUnitActions)
					{
						var key = this.Combat.combatUnits.Save(connection.Key);
						// The action's id is read directly, so every value in this map is
						// dereferenced.
						var value = connection.Value.id;
						lastUnitActionKeys.Add(key);
						lastUnitActionValues.Add(value);
					}
				}

				/// <summary>
				/// Same paired-list layout as the last-action map: unit id and action id share an
				/// index.
				/// </summary>
				public void SaveOverrideUnitActions(Dictionary<Combat.CombatUnit, Peltetix.SRRW.Data.UnitCombatActionData> overrideUnitActions)
				{
					overrideUnitActionKeys = new List<string>();
					overrideUnitActionValues = new List<string>();
					foreach (var connection in overrideUnitActions)
					{
						var key = this.Combat.combatUnits.Save(connection.Key);
						var value = connection.Value.id;
						overrideUnitActionKeys.Add(key);
						overrideUnitActionValues.Add(value);
					}
				}

				/// <summary>
				/// Stores effect ids from the effect's ID property; the unit and its effect share
				/// an index in the two lists.
				/// </summary>
				public void SaveEffectsForUnitActions(Dictionary<Combat.CombatUnit, Effect> effectsForUnitActions)
				{
					effectsForUnitActionKeys = new List<string>();
					effectsForUnitActionValues = new List<string>();
					foreach (var connection in effectsForUnitActions)
					{
						var key = this.Combat.combatUnits.Save(connection.Key);
						var value = connection.Value.ID;
						effectsForUnitActionKeys.Add(key);
						effectsForUnitActionValues.Add(value);
					}
				}

				/// <summary>
				/// Same paired-list layout as the other unit maps, except that values may be null.
				/// </summary>
				public void SaveInterruptedUnits(Dictionary<Combat.CombatUnit, Peltetix.SRRW.Data.UnitCombatActionData> interruptedUnits)
				{
					interruptedUnitKeys = new List<string>();
					interruptedUnitValues = new List<string>();
					foreach (var connection in interruptedUnits)
					{
						var key = this.Combat.combatUnits.Save(connection.Key);
						// A unit with no action is stored with a null id, so the unit is still
						// written and only its action is missing.
						var value = connection.Value != null ? connection.Value.id : null;
						interruptedUnitKeys.Add(key);
						interruptedUnitValues.Add(value);
					}
				}

				/// <summary>
				/// Writes the pairs that LoadLowHealthUnits reads back by index.
				/// </summary>
				public void SaveLowHealthUnits(Dictionary<Combat.CombatUnit, Peltetix.SRRW.Data.UnitCombatActionData> lowHealthUnits)
				{
					lowHealthUnitKeys = new List<string>();
					lowHealthUnitValues = new List<string>();
					foreach (var connection in lowHealthUnits)
					{
						var key = this.Combat.combatUnits.Save(connection.Key);
						var value = connection.Value.id;
						lowHealthUnitKeys.Add(key);
						lowHealthUnitValues.Add(value);
					}
				}

				/// <summary>
				/// Writes the pairs that LoadIfEnergyUnits reads back by index.
				/// </summary>
				public void SaveIfEnergyUnits(Dictionary<Combat.CombatUnit, Peltetix.SRRW.Data.UnitCombatActionData> ifEnergyUnits)
				{
					ifEnergyUnitKeys = new List<string>();
					ifEnergyUnitValues = new List<string>();
					foreach (var connection in ifEnergyUnits)
					{
						var key = this.Combat.combatUnits.Save(connection.Key);
						var value = connection.Value.id;
						ifEnergyUnitKeys.Add(key);
						ifEnergyUnitValues.Add(value);
					}
				}
			}

			[System.Serializable]
			public class CombatEventSave : GameElementSave
			{
				/// <summary>
				/// Unity serializes enum fields by their underlying integer, so saved tags depend
				/// on these member positions. Inserting or reordering members would change which
				/// event an existing save loads as.
				/// </summary>
				private enum CombatEventType
				{
					/// <summary>
					/// Default tag; Load returns null for it, so a record whose Save never matched
					/// an event type produces no event.
					/// </summary>
					None,
					AdvanceRound,
					CooldownPower,
					EffectTicks,
					EffectExpiry,
					ExecutePower,
					NextRound,
					PowerScheduling,
					Retreat,
					ScheduleAI,
					ScheduleUnits,
					UnitDeath,
					UnitPreparation,
					WarmupPower,
					SuccessfulManeuver,
					PowerCost,
					EventTrigger,
					ResourceRewards
				}

				/// <summary>
				/// Unity's serializer cannot store a list of lists, so each inner list is wrapped
				/// in its own named serializable type.
				/// </summary>
				[System.Serializable]
				public class ResourceCollectionSaveList : List<ResourceCollectionSave> { }

				[System.Serializable]
				public class ThresholdList : List<int> { }

				[SerializeField]
				private CombatEventType type;
				[SerializeField]
				private string combat;
				[SerializeField]
				private int seconds;
				[SerializeField]
				private string effect;
				[SerializeField]
				private List<string> effects;
				[SerializeField]
				private string powerExecution;
				[SerializeField]
				private List<CombatSave.CombatPowerResultSave> results;
				[SerializeField]
				private bool successfulExecution;
				[SerializeField]
				private string team;
				[SerializeField]
				private List<string> units;
				[SerializeField]
				private string unit;
				[SerializeField]
				private List<bool> ready;
				[SerializeField]
				private string power;
				[SerializeField]
				private List<string> tickEffects;
				[SerializeField]
				private string maneuver;
				[SerializeField]
				private string card1;
				[SerializeField]
				private string card2;
				[SerializeField]
				private string eventStage;
				[SerializeField]
				private List<ResourceCollectionSaveList> resources;
				[SerializeField]
				private List<ThresholdList> thresholds;
				[SerializeField]
				private List<string> healthTransferEffects;
				[SerializeField]
				private List<float> healthTransferAmounts;
				[SerializeField]
				private List<string> armorTransferEffects;
				[SerializeField]
				private List<float> armorTransferAmounts;
				[SerializeField]
				private List<string> shieldTransferEffects;
				[SerializeField]
				private List<float> shieldTransferAmounts;
				[SerializeField]
				private List<string> energyTransferEffects;
				[SerializeField]
				private List<float> energyTransferAmounts;

				/// <summary>
				/// Starts resources and thresholds empty, so LoadResources and LoadThresholds can
				/// iterate them on an event that never saved any.
				/// </summary>
				public CombatEventSave(SRRWGameSave save) : base(save)
				{
					resources = new List<SRRWGameSave.CombatSave.CombatEventSave.ResourceCollectionSaveList>();
					thresholds = new List<SRRWGameSave.CombatSave.CombatEventSave.ThresholdList>();
				}

				/// <summary>
				/// Passes the owning save down to the nested result and resource saves. The null
				/// checks cover events that never wrote those fields.
				/// </summary>
				public override void Initialize(SRRWGameSave save)
				{
					base.Initialize(save);
					
					if (results != null)
					{
						for (int i = 0, c = results.Count; i < c; i++)
						{
							results[i].Initialize(save);
						}
					}

					if (resources != null)
					{
						foreach (var resourcesList in resources)
						{
							foreach (var resourceCollectionSave in resourcesList)
							{
								resourceCollectionSave.Initialize(save);
							}
						}
					}
				}

				/// <summary>
				/// Looks up the combat's save by the stored id on each access, so it fails or
				/// misresolves if SaveCombat has not been called.
				/// </summary>
				private CombatSave Combat { get { return save.combats[combat]; } }

				/// <summary>
				/// Creates an empty event of the tagged type with the game context, then calls the
				/// event's Load so it can pull back its own fields through the Load methods below.
				/// For example, an ExecutePower tag builds an ExecutePowerEvent, which then reads
				/// the fields it wrote when it was saved.
				/// </summary>
				public Combat.CombatEvent Load()
				{
					Combat.CombatEvent loadedEvent;
					switch (type)
					{
					case CombatEventType.AdvanceRound:
						loadedEvent= new Combat.AdvanceRoundEvent(save.context);
						break;
					case CombatEventType.CooldownPower:
						loadedEvent = new Combat.CooldownPowerEvent(save.context);
						break;
					case CombatEventType.EffectTicks:
						loadedEvent = new Combat.EffectTicksEvent(save.context);
						break;
					case CombatEventType.EffectExpiry:
						loadedEvent = new Combat.EffectExpiryEvent(save.context);
						break;
					case CombatEventType.ExecutePower:
						loadedEvent = new Combat.ExecutePowerEvent(save.context);
						break;
					case CombatEventType.NextRound:
						loadedEvent = new Combat.NextRoundEvent(save.context);
						break;
					case CombatEventType.PowerScheduling:
						loadedEvent = new Combat.PowerSchedulingEvent(save.context);
						break;
					case CombatEventType.Retreat:
						loadedEvent = new Combat.RetreatEvent(save.context);
						break;
					case CombatEventType.ScheduleAI:
						loadedEvent = new Combat.ScheduleAIEvent(save.context);
						break;
					case CombatEventType.ScheduleUnits:
						loadedEvent = new Combat.ScheduleUnitsEvent(save.context);
						break;
					case CombatEventType.UnitDeath:
						loadedEvent = new Combat.UnitDeathEvent(save.context);
						break;
					case CombatEventType.UnitPreparation:
						loadedEvent = new Combat.UnitPreparationEvent(save.context);
						break;
					case CombatEventType.WarmupPower:
						loadedEvent = new Combat.WarmupPowerEvent(save.context);
						break;
					case CombatEventType.SuccessfulManeuver:
						loadedEvent = new Combat.SuccessfulManeuverEvent(save.context);
						break;
					case CombatEventType.PowerCost:
						loadedEvent = new Combat.PowerCostEvent(save.context);
						break;
					case CombatEventType.EventTrigger:
						loadedEvent = new Combat.EventTriggerEvent(save.context);
						break;
					case CombatEventType.ResourceRewards:
						loadedEvent = new Combat.ResourceRewardsEvent(save.context);
						break;
					// None or any unlisted value returns null without calling Load on anything.
					default:
						return null;
					}

					loadedEvent.Load(this);

					return loadedEvent;
				}

				public void Save(Combat.CombatEvent combatEvent)
				{
					// Tags come from the first matching type test. If one event class derived from
					// another, whichever test came first would win.
					if (combatEvent is Combat.AdvanceRoundEvent)
						type = CombatEventType.AdvanceRound;
					else if (combatEvent is Combat.CooldownPowerEvent)
						type = CombatEventType.CooldownPower;
					else if (combatEvent is Combat.EffectTicksEvent)
						type = CombatEventType.EffectTicks;
					else if (combatEvent is Combat.EffectExpiryEvent)
						type = CombatEventType.EffectExpiry;
					else if (combatEvent is Combat.ExecutePowerEvent)
						type = CombatEventType.ExecutePower;
					else if (combatEvent is Combat.NextRoundEvent)
						type = CombatEventType.NextRound;
					else if (combatEvent is Combat.PowerSchedulingEvent)
						type = CombatEventType.PowerScheduling;
					else if (combatEvent is Combat.RetreatEvent)
						type = CombatEventType.Retreat;
					else if (combatEvent is Combat.ScheduleAIEvent)
						type = CombatEventType.ScheduleAI;
					else if (combatEvent is Combat.ScheduleUnitsEvent)
						type = CombatEventType.ScheduleUnits;
					else if (combatEvent is Combat.UnitDeathEvent)
						type = CombatEventType.UnitDeath;
					else if (combatEvent is Combat.UnitPreparationEvent)
						type = CombatEventType.UnitPreparation;
					else if (combatEvent is Combat.WarmupPowerEvent)
						type = CombatEventType.WarmupPower;
					else if (combatEvent is Combat.SuccessfulManeuverEvent)
						type = CombatEventType.SuccessfulManeuver;
					else if (combatEvent is Combat.PowerCostEvent)
						type = CombatEventType.PowerCost;
					else if (combatEvent is Combat.EventTriggerEvent)
						type = CombatEventType.EventTrigger;
					else if (combatEvent is Combat.ResourceRewardsEvent)
						type = CombatEventType.ResourceRewards;
					else
						return;

					// The tag is already set when the event writes its own fields, so each event
					// decides which Save methods to call. An unmatched type returns earlier and
					// leaves the tag unchanged, which on a fresh record is None.
					combatEvent.Save(this);
				}

				public Combat LoadCombat()
				{
					return save.combats.Load(combat);
				}

				public int LoadSeconds()
				{
					return seconds;
				}

				public Combat.CombatPowerExecution LoadPowerExecution()
				{
					// Resolves through the owning combat's execution collection, so the combat id
					// must already be loaded into this record.
					return this.Combat.combatPowerExecutions.Load(powerExecution);
				}

				public bool LoadSuccessfulExecution()
				{
					return successfulExecution;
				}

				public Combat.CombatTeam LoadTeam()
				{
					return this.Combat.combatTeams.Load(team);
				}

				public Combat.CombatUnit LoadUnit()
				{
					return this.Combat.combatUnits.Load(unit);
				}

				public List<bool> LoadReady()
				{
					// Returns a copy, so changes the caller makes do not alter the stored flags.
					return new List<bool>(this.ready);
				}

				public Combat.CombatUnitPower LoadPower()
				{
					return this.Combat.combatUnitPowers.Load(power);
				}

				public GameElementCollection<Combat.CombatUnitEffect> LoadTickEffects()
				{
					// Resolves the whole list of effect ids into one collection in a single call.
					return this.Combat.combatUnitEffects.Load(tickEffects);
				}

				public Peltetix.SRRW.Engine.Camaraderie.CamaraderieManeuver LoadManeuver()
				{
					return save.camaraderieManeuverManager.SavedManeuvers.Load(maneuver);
				}

				public Peltetix.SRRW.Engine.Camaraderie.CamaraderieCard LoadCard1()
				{
					return save.camaraderieCards.Load(card1);
				}

				public Peltetix.SRRW.Engine.Camaraderie.CamaraderieCard LoadCard2()
				{
					return save.camaraderieCards.Load(card2);
				}

				public EventStage LoadEventStage()
				{
					return save.events.Load(eventStage);
				}

				public GameElementCollection<Combat.CombatUnitEffect> LoadEffects()
				{
					// The single id takes precedence: if effect holds an id, the result is a
					// one-element collection and the effects list is never read.
					if (!string.IsNullOrEmpty(effect))
						return new GameElementCollection<CombatUnitEffect>
						{
							this.Combat.combatUnitEffects.Load(effect)
						};

					return this.Combat.combatUnitEffects.Load(effects);
				}

				/// <summary>
				/// Each nested result save rebuilds its own result, in saved order. This relies on
				/// results having been written, since the list is not null-checked here.
				/// </summary>
				public List<Combat.CombatPowerResult> LoadResults()
				{
					var resultsList = new List<Combat.CombatPowerResult>();
					for (int i = 0, c = results.Count; i < c; i++)
					{
						resultsList.Add(results[i].Load());
					}
					return resultsList;
				}

				public List<Combat.CombatUnit> LoadUnits()
				{
					var unitsList = new List<Combat.CombatUnit>();
					for (int i = 0, c = units.Count; i < c; i++)
					{
						unitsList.Add(this.Combat.combatUnits.Load(units[i]));
					}
					return unitsList;
				}

				/// <summary>
				/// Keeps the outer nesting. Each inner save is loaded and only its read-only view
				/// is kept, so callers receive views and not editable collections.
				/// </summary>
				public List<IReadOnlyList<ResourceCollection.ReadOnlyCollection>> LoadResources()
				{
					var resourcesList = new List<IReadOnlyList<ResourceCollection.ReadOnlyCollection>>();
					foreach (var list in resources)
					{
						var rcList = new List<ReadOnlyCollection>();
						foreach (var rcSave in list)
						{
							rcList.Add(rcSave.Load().ReadOnly);
						}
						resourcesList.Add(rcList);
					}

					return resourcesList;
				}

				/// <summary>
				/// Copies every threshold into fresh lists, so the returned values are separate
				/// from the serialized lists.
				/// </summary>
				public List<IReadOnlyList<int>> LoadThresholds()
				{
					var thresholdsList = new List<IReadOnlyList<int>>();
					foreach (var list in thresholds)
					{
						var threshList = new List<int>();
						foreach (var thresh in list)
						{
							threshList.Add(thresh);
						}
						thresholdsList.Add(threshList);
					}

					return thresholdsList;
				}

				/// <summary>
				/// Pairs effect and amount by index. For example, effect ids A and B with amounts 5
				/// and 2.5 give A→5 and B→2.5. A repeated effect id keeps the amount at its last
				/// index.
				/// </summary>
				public Dictionary<Combat.CombatUnitEffect, float> LoadHealthTransfers()
				{
					var dict = new Dictionary<CombatUnitEffect, float>();
					for (int i = 0, c = healthTransferEffects.Count; i < c; ++i)
					{
						dict[this.Combat.combatUnitEffects.Load(healthTransferEffects[i])] = healthTransferAmounts[i];
					}
					return dict;
				}

				/// <summary>
				/// Same index pairing as the health transfers, over the armor lists.
				/// </summary>
				public Dictionary<Combat.CombatUnitEffect, float> LoadArmorTransfers()
				{
					var dict = new Dictionary<CombatUnitEffect, float>();
					for (int i = 0, c = armorTransferEffects.Count; i < c; ++i)
					{
						dict[this.Combat.combatUnitEffects.Load(armorTransferEffects[i])] = armorTransferAmounts[i];
					}
					return dict;
				}

				/// <summary>
				/// Same index pairing as the health transfers, over the shield lists.
				/// </summary>
				public Dictionary<Combat.CombatUnitEffect, float> LoadShieldTransfers()
				{
					var dict = new Dictionary<CombatUnitEffect, float>();
					for (int i = 0, c = shieldTransferEffects.Count; i < c; ++i)
					{
						dict[this.Combat.combatUnitEffects.Load(shieldTransferEffects[i])] = shieldTransferAmounts[i];
					}
					return dict;
				}

				/// <summary>
				/// Same index pairing as the health transfers, over the energy lists.
				/// </summary>
				public Dictionary<Combat.CombatUnitEffect, float> LoadEnergyTransfers()
				{
					var dict = new Dictionary<CombatUnitEffect, float>();
					for (int i = 0, c = energyTransferEffects.Count; i < c; ++i)
					{
						dict[this.Combat.combatUnitEffects.Load(energyTransferEffects[i])] = energyTransferAmounts[i];
					}
					return dict;
				}

				public void SaveCombat(Combat combat)
				{
					// This id must be saved before any other reference, because every later Save
					// method resolves ids through the combat it names.
					this.combat = save.combats.Save(combat);
				}

				public void SaveSeconds(int seconds)
				{
					this.seconds = seconds;
				}

				public void SaveEffects(GameElementCollection<Combat.CombatUnitEffect> effects)
				{
					// Writes only the list form; the single-effect field is left as it is.
					this.effects = this.Combat.combatUnitEffects.Save(effects);
				}

				public void SavePowerExecution(Combat.CombatPowerExecution powerExecution)
				{
					this.powerExecution = this.Combat.combatPowerExecutions.Save(powerExecution);
				}

				public void SaveSuccessfulExecution(bool successfulExecution)
				{
					this.successfulExecution = successfulExecution;
				}

				public void SaveTeam(Combat.CombatTeam team)
				{
					this.team = this.Combat.combatTeams.Save(team);
				}

				public void SaveUnit(Combat.CombatUnit unit)
				{
					this.unit = this.Combat.combatUnits.Save(unit);
				}

				public void SaveReady(List<bool> ready)
				{
					// Stores a copy, so later changes to the caller's list do not reach the save.
					this.ready = new List<bool>(ready);
				}

				public void SavePower(Combat.CombatUnitPower power)
				{
					this.power = this.Combat.combatUnitPowers.Save(power);
				}

				public void SaveTickEffects(GameElementCollection<Combat.CombatUnitEffect> tickEffects)
				{
					this.tickEffects = this.Combat.combatUnitEffects.Save(tickEffects);
				}

				public void SaveManeuver(Peltetix.SRRW.Engine.Camaraderie.CamaraderieManeuver maneuver)
				{
					this.maneuver = save.camaraderieManeuverManager.SavedManeuvers.Save(maneuver);
				}

				public void SaveCard1(Peltetix.SRRW.Engine.Camaraderie.CamaraderieCard card1)
				{
					this.card1 = save.camaraderieCards.Save(card1);
				}

				public void SaveCard2(Peltetix.SRRW.Engine.Camaraderie.CamaraderieCard card2)
				{
					this.card2 = save.camaraderieCards.Save(card2);
				}

				public void SaveEventStage(EventStage eventStage)
				{
					this.eventStage = save.events.Save(eventStage);
				}

				/// <summary>
				/// Replaces the stored list and wraps each result in a new nested save built with
				/// this game save. Order is kept, so LoadResults returns results in the same order.
				/// </summary>
				public void SaveResults(List<Combat.CombatPowerResult> results)
				{
					this.results = new List<CombatSave.CombatPowerResultSave>();
					for (int i = 0, c = results.Count; i < c; i++)
					{
						var resultSave = new CombatSave.CombatPowerResultSave(save);
						resultSave.Save(results[i]);
						this.results.Add(resultSave);
					}
				}

				public void SaveUnits(List<Combat.CombatUnit> units)
				{
					this.units = new List<string>();
					for (int i = 0, c = units.Count; i < c; i++)
					{
						this.units.Add(this.Combat.combatUnits.Save(units[i]));
					}
				}

				/// <summary>
				/// Mirrors LoadResources: one wrapper list per outer entry and one new resource
				/// save per inner collection.
				/// </summary>
				public void SaveResources(List<IReadOnlyList<ResourceCollection.ReadOnlyCollection>> amounts)
				{
					resources = new List<ResourceCollectionSaveList>();
					foreach (var resourcesList in amounts)
					{
						var rcSaveList = new ResourceCollectionSaveList();
						// The loop variable shadows the resources field, which is why the field is
						// written through this.resources just below.
						foreach (var resources in resourcesList)
						{
							var rcSave = new ResourceCollectionSave(save);
							rcSave.Save(resources);
							rcSaveList.Add(rcSave);
						}
						this.resources.Add(rcSaveList);
					}
				}

				/// <summary>
				/// Copies each threshold list into a serializable wrapper, keeping the outer order.
				/// </summary>
				public void SaveThreshold(List<IReadOnlyList<int>> thresholds)
				{
					this.thresholds = new List<ThresholdList>();
					foreach (var input in thresholds)
					{
						var threshList = new ThresholdList();
						foreach (var thold in input)
						{
							threshList.Add(thold);
						}
						this.thresholds.Add(threshList);
					}
				}

				/// <summary>
				/// Replaces both lists and writes each effect id and its amount at the same index,
				/// as LoadHealthTransfers expects.
				/// </summary>
				public void SaveHealthTransfers(Dictionary<Combat.CombatUnitEffect, float> healthTranfers)
				{
					healthTransferEffects = new List<string>();
					healthTransferAmounts = new List<float>();
					foreach (var kvp in healthTranfers)
					{
						healthTransferEffects.Add(this.Combat.combatUnitEffects.Save(kvp.Key));
						healthTransferAmounts.Add(kvp.Value);
					}
				}

				/// <summary>
				/// Same paired layout as the health transfers, for armor.
				/// </summary>
				public void SaveArmorTransfers(Dictionary<Combat.CombatUnitEffect, float> armorTransfers)
				{
					armorTransferEffects = new List<string>();
					armorTransferAmounts = new List<float>();
					foreach (var kvp in armorTransfers)
					{
						armorTransferEffects.Add(this.Combat.combatUnitEffects.Save(kvp.Key));
						armorTransferAmounts.Add(kvp.Value);
					}
				}

				/// <summary>
				/// Same paired layout as the health transfers, for shields.
				/// </summary>
				public void SaveShieldTransfers(Dictionary<Combat.CombatUnitEffect, float> shieldTransfers)
				{
					shieldTransferEffects = new List<string>();
					shieldTransferAmounts = new List<float>();
					foreach (var kvp in shieldTransfers)
					{
						shieldTransferEffects.Add(this.Combat.combatUnitEffects.Save(kvp.Key));
						shieldTransferAmounts.Add(kvp.Value);
					}
				}

				/// <summary>
				/// Same paired layout as the health transfers, for energy.
				/// </summary>
				public void SaveEnergyTransfers(Dictionary<Combat.CombatUnitEffect, float> energyTransfers)
				{
					energyTransferEffects = new List<string>();
					energyTransferAmounts = new List<float>();
					foreach (var kvp in energyTransfers)
					{
						energyTransferEffects.Add(this.Combat.combatUnitEffects.Save(kvp.Key));
						energyTransferAmounts.Add(kvp.Value);
					}
				}
			}

			[System.Serializable]
			public partial class CombatPowerExecutionSave : GameElementSave
			{
				/// <summary>
				/// References for one scheduled power use: a combat id that the other ids are
				/// resolved through, plus the power, the target unit, a nested schedule time and
				/// flags.
				/// </summary>
				[SerializeField]
				private string combat;
				[SerializeField]
				private string power;
				[SerializeField]
				private string target;
				/// <summary>
				/// Created in the constructor, so it is never null when Initialize forwards the
				/// save to it.
				/// </summary>
				[SerializeField]
				private CombatTimeSave scheduleTime;
				[SerializeField]
				private bool isReturnFire;
				[SerializeField]
				private bool isOverwatch;
				[SerializeField]
				private bool isVulnerabilityFollowUp;
				[SerializeField]
				private List<string> tetheredEffects;
				[SerializeField]
				private bool preExecutionEventTriggered;

				public CombatPowerExecutionSave(SRRWGameSave save) : base(save)
				{
					scheduleTime = new CombatTimeSave(save);
				}

				/// <summary>
				/// The nested time save also needs the owning save, so it is initialized along with
				/// this record.
				/// </summary>
				public override void Initialize(SRRWGameSave save)
				{
					base.Initialize(save);
					scheduleTime.Initialize(save);
				}

				/// <summary>
				/// Resolves the combat's save from the stored id each time a power or target is
				/// loaded.
				/// </summary>
				private CombatSave Combat { get { return save.combats[combat]; } }

				public Combat LoadCombat()
				{
					return save.combats.Load(combat);
				}

				public Combat.CombatUnitPower LoadPower()
				{
					return this.Combat.combatUnitPowers.Load(power);
				}

				public Combat.CombatUnit LoadTarget()
				{
					return this.Combat.combatUnits.Load(target);
				}

				public Combat.CombatTime LoadScheduleTime()
				{
					// The nested time save rebuilds the combat time itself.
					return scheduleTime.Load();
				}

				public bool LoadIsReturnFire()
				{
					return isReturnFire;
				}
			}
		}
	}	
}
