/*
 * Stores the running state of a combat in a save record: nested collections for teams, units, unit
 * powers, unit effects, power executions and AI records, plus string keys, flags, event records, a
 * schedule and a time record. References to combat objects are stored as keys into this record's
 * own nested collections. Squads, event stages, maneuvers and cards go through the owning save's
 * shared collections, and effects are stored by ID. The constructor creates the nested collections
 * and records, and Initialize passes the owning save down to them. The nested AI record keeps
 * per-unit maps as paired key and value lists and finds its combat in the save's combats by key.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Engine
{
    public partial class SRRWGameSave
    {
        [System.Serializable] public partial class CombatSave : GameElementSave
        {
            /// <summary>
            /// Collections owned by this combat record; other save records reach the unit and
            /// power-execution collections by looking up this record in the save's combats.
            /// </summary>
            [SerializeField] private SavedCombatTeamCollection combatTeams;
            [SerializeField] private SavedCombatUnitCollection combatUnits;
            [SerializeField] private SavedCombatUnitPowerCollection combatUnitPowers;
            [SerializeField] private SavedCombatUnitEffectCollection combatUnitEffects;
            [SerializeField] private SavedCombatPowerExecutionCollection combatPowerExecutions;
            [SerializeField] private SavedCombatAICollection combatAIs;
            
            /// <summary>
            /// Keys into the owning save's shared squad collection, unlike the team keys below,
            /// which point into this record's own team collection.
            /// </summary>
            [SerializeField] private string playerSquad;
            [SerializeField] private string enemySquad;
            [SerializeField] private string playerTeam;
            [SerializeField] private string enemyTeam;
            [SerializeField] private string playerEffect;
            [SerializeField] private string enemyEffect;
            [SerializeField] private List<string> units;
            
            /// <summary>
            /// Parallel lists: entry i of each list describes the same power scheduling, one
            /// holding the unit power key and the other the target unit key.
            /// </summary>
            [SerializeField] private List<string> powerSchedulingPowers;
            [SerializeField] private List<string> powerSchedulingTargets;
            [SerializeField] private List<string> queuedEventTriggers;

            /// <summary>
            /// Each entry holds a maneuver key and two card keys produced by the owning save's
            /// shared collections, not by this record's own collections.
            /// </summary>
            [SerializeField] private List<SuccessfulManeuverSave> pendingSuccessfulManeuvers;
            [SerializeField] private List<SuccessfulManeuverSave> processedSuccessfulManeuvers;
            [SerializeField] private List<string> pendingOnDeathPowers;
            [SerializeField] private List<string> pendingPowerCosts;
            
            /// <summary>
            /// These event records are created once in the constructor and overwritten in place by
            /// their Save methods.
            /// </summary>
            [SerializeField] private CombatEventSave pendingExecutePowerEvent;
            [SerializeField] private CombatEventSave nextEvent;
            [SerializeField] private CombatEventSave currentEvent;
            
            /// <summary>
            /// Not created by the constructor and only assigned by SaveSchedule, which is why
            /// Initialize checks it for null before iterating.
            /// </summary>
            [SerializeField] private List<CombatScheduledActionSave> schedule;
            [SerializeField] private CombatTimeSave time;
            [SerializeField] private bool doEffectTicks;
            [SerializeField] private bool nextRound;
            [SerializeField] private bool finished;
            [SerializeField] private Combat.ResultType result;
            [SerializeField] private bool adversaryCombatEndTriggered;

            /// <summary>
            /// Creates the nested collections, the event records and the time record up front, so
            /// Initialize and the Save methods can call into them directly; the schedule and the
            /// plain key lists are not created here.
            /// </summary>
            public CombatSave(SRRWGameSave save) : base(save)
            {
                this.combatTeams = new SavedCombatTeamCollection(save);
                this.combatUnits = new SavedCombatUnitCollection(save);
                this.combatUnitPowers = new SavedCombatUnitPowerCollection(save);
                this.combatUnitEffects = new SavedCombatUnitEffectCollection(save);
                this.combatPowerExecutions = new SavedCombatPowerExecutionCollection(save);
                this.combatAIs = new SavedCombatAICollection(save);
                this.pendingExecutePowerEvent = new CombatEventSave(save);
                this.nextEvent = new CombatEventSave(save);
                this.currentEvent = new CombatEventSave(save);
                this.time = new CombatTimeSave(save);
            }

            /// <summary>
            /// Hands the owning save to each nested collection and record; schedule entries are
            /// visited only when the list exists.
            /// </summary>
            public override void Initialize(SRRWGameSave save)
            {
                base.Initialize(save);
                this.combatTeams.Initialize(save);
                this.combatUnits.Initialize(save);
                this.combatUnitPowers.Initialize(save);
                this.combatUnitEffects.Initialize(save);
                this.combatPowerExecutions.Initialize(save);
                this.combatAIs.Initialize(save);
                this.pendingExecutePowerEvent.Initialize(save);
                this.nextEvent.Initialize(save);
                this.currentEvent.Initialize(save);
                if (this.schedule != null)
                {
                    for (int i = 0, c = this.schedule.Count; i < c; i++)
                    {
                        this.schedule[i].Initialize(save);
                    }
                }
                this.time.Initialize(save);
            }

            /// <summary>
            /// Exposed so other save records holding this combat's key can store and resolve units
            /// and power executions in this combat's own collections.
            /// </summary>
            public SavedCombatUnitCollection CombatUnits => this.combatUnits;
            public SavedCombatPowerExecutionCollection CombatPowerExecutions => this.combatPowerExecutions;
            
            // Load
            public Squad LoadPlayerSquad() => this.save.squads.Load(this.playerSquad);
            public Squad LoadEnemySquad() => this.save.squads.Load(this.enemySquad);
            public Combat.CombatTeam LoadPlayerTeam() => this.combatTeams.Load(this.playerTeam);
            public Combat.CombatTeam LoadEnemyTeam() => this.combatTeams.Load(this.enemyTeam);
            /// <summary>
            /// A null or empty ID loads as no effect; any other ID is looked up through the game
            /// context.
            /// </summary>
            public Effect LoadPlayerEffect() => string.IsNullOrEmpty(this.playerEffect) ? null : this.save.context.Game.GetEffect(this.playerEffect);
            public Effect LoadEnemyEffect() => string.IsNullOrEmpty(this.enemyEffect) ? null : this.save.context.Game.GetEffect(this.enemyEffect);
            /// <summary>
            /// Resolved from this record's own unit collection, not from the save's shared units.
            /// </summary>
            public GameElementCollection<Combat.CombatUnit> LoadUnits() => this.combatUnits.Load(this.units);
            public GameElementCollection<EventStage> LoadQueuedEventTriggers() => this.save.events.Load(this.queuedEventTriggers);
            public GameElementCollection<Combat.CombatPowerExecution> LoadPendingOnDeathPowers() => this.combatPowerExecutions.Load(this.pendingOnDeathPowers);
            public GameElementCollection<Combat.CombatUnitPower> LoadPendingPowerCosts() => this.combatUnitPowers.Load(this.pendingPowerCosts);
            public Combat.CombatEvent LoadPendingExecutePowerEvent() => this.pendingExecutePowerEvent.Load();
            public Combat.CombatEvent LoadNextEvent() => this.nextEvent.Load();
            public Combat.CombatEvent LoadCurrentEvent() => this.currentEvent.Load();
            public Combat.CombatTime LoadTime() => this.time.Load();
            public bool LoadDoEffectTicks() => this.doEffectTicks;
            public bool LoadNextRound() => this.nextRound;
            public bool LoadFinished() => this.finished;
            public Combat.ResultType LoadResult() => this.result;
            public bool LoadAdversaryCombatEndTriggered() => this.adversaryCombatEndTriggered;

            /// <summary>
            /// Rebuilds each scheduling by pairing entry i of the power keys with entry i of the
            /// target keys. SavePowerSchedulings writes both lists in the same loop, so their
            /// counts match. For example, keys [p0, p1] and [t0, t1] give two schedulings: p0 aimed
            /// at t0 and p1 aimed at t1.
            /// </summary>
            public List<Combat.PowerScheduling> LoadPowerSchedulings()
            {
                List<Combat.PowerScheduling> powerSchedulings = new List<Combat.PowerScheduling>();
                for (int i = 0, c = this.powerSchedulingPowers.Count; i < c; i++)
                {
                    powerSchedulings.Add(new Combat.PowerScheduling
                    {
                        power = this.combatUnitPowers.Load(this.powerSchedulingPowers[i]),
                        target = this.combatUnits.Load(this.powerSchedulingTargets[i]),
                    });
                }
                return powerSchedulings;
            }

            /// <summary>
            /// Turns each stored entry back into a maneuver and two cards through the owning save's
            /// maneuver manager and card collection, keeping the stored order.
            /// </summary>
            public List<Combat.SuccessfulManeuver> LoadPendingSuccessfulManeuvers()
            {
                List<Combat.SuccessfulManeuver> pendingSuccessfulManeuvers = new List<Combat.SuccessfulManeuver>();
                foreach (var sm in this.pendingSuccessfulManeuvers)
                {
                    pendingSuccessfulManeuvers.Add(new Combat.SuccessfulManeuver
                    {
                        maneuver = this.save.camaraderieManeuverManager.SavedManeuvers.Load(sm.maneuver),
                        card1 = this.save.camaraderieCards.Load(sm.card1),
                        card2 = this.save.camaraderieCards.Load(sm.card2),
                    });
                }
                return pendingSuccessfulManeuvers;
            }

            /// <summary>
            /// Same conversion as LoadPendingSuccessfulManeuvers, applied to the processed list.
            /// </summary>
            public List<Combat.SuccessfulManeuver> LoadProcessedSuccessfulManeuvers()
            {
                List<Combat.SuccessfulManeuver> processedSuccessfulManeuvers = new List<Combat.SuccessfulManeuver>();
                foreach (var sm in this.processedSuccessfulManeuvers)
                {
                    processedSuccessfulManeuvers.Add(new Combat.SuccessfulManeuver
                    {
                        maneuver = this.save.camaraderieManeuverManager.SavedManeuvers.Load(sm.maneuver),
                        card1 = this.save.camaraderieCards.Load(sm.card1),
                        card2 = this.save.camaraderieCards.Load(sm.card2),
                    });
                }
                return processedSuccessfulManeuvers;
            }

            /// <summary>
            /// Loads each scheduled action save in stored order; unlike Initialize, this does not
            /// check the schedule for null, so SaveSchedule must have assigned it.
            /// </summary>
            public List<Combat.ScheduledAction> LoadSchedule()
            {
                List<Combat.ScheduledAction> schedule = new List<Combat.ScheduledAction>();
                for (int i = 0, c = this.schedule.Count; i < c; i++)
                {
                    schedule.Add(this.schedule[i].Load());
                }
                return schedule;
            }

            // Save
            public void SavePlayerSquad(Squad squad) => this.playerSquad = this.save.squads.Save(squad);
            public void SaveEnemySquad(Squad squad) => this.enemySquad = this.save.squads.Save(squad);
            /// <summary>
            /// Teams go into this record's own team collection, so the key is only valid within
            /// this combat.
            /// </summary>
            public void SavePlayerTeam(Combat.CombatTeam team) => this.playerTeam = this.combatTeams.Save(team);
            public void SaveEnemyTeam(Combat.CombatTeam team) => this.enemyTeam = this.combatTeams.Save(team);
            /// <summary>
            /// Stores only the effect's ID, or null when there is no effect, matching the null
            /// check in LoadPlayerEffect.
            /// </summary>
            public void SavePlayerEffect(Effect effect) => this.playerEffect = effect == null ? null : effect.ID;
            public void SaveEnemyEffect(Effect effect) => this.enemyEffect = effect == null ? null : effect.ID;
            public void SaveUnits(GameElementCollection<Combat.CombatUnit> units) => this.units = this.combatUnits.Save(units);
            public void SaveQueuedEventTriggers(GameElementCollection<EventStage> queuedEventTriggers) => this.queuedEventTriggers = this.save.events.Save(queuedEventTriggers);
            public void SavePendingOnDeathPowers(GameElementCollection<Combat.CombatPowerExecution> pendingOnDeathPowers) => this.pendingOnDeathPowers = this.combatPowerExecutions.Save(pendingOnDeathPowers);
            public void SavePendingPowerCosts(GameElementCollection<Combat.CombatUnitPower> pendingPowerCosts) => this.pendingPowerCosts = this.combatUnitPowers.Save(pendingPowerCosts);
            /// <summary>
            /// Writes into the event record created by the constructor instead of allocating a new
            /// one.
            /// </summary>
            public void SavePendingExecutePowerEvent(Combat.CombatEvent pendingExecutePowerEvent) => this.pendingExecutePowerEvent.Save(pendingExecutePowerEvent);
            public void SaveNextEvent(Combat.CombatEvent nextEvent) => this.nextEvent.Save(nextEvent);
            public void SaveCurrentEvent(Combat.CombatEvent currentEvent) => this.currentEvent.Save(currentEvent);
            public void SaveTime(Combat.CombatTime time) => this.time.Save(time);
            public void SaveDoEffectTicks(bool doEffectTicks) => this.doEffectTicks = doEffectTicks;
            public void SaveNextRound(bool nextRound) => this.nextRound = nextRound;
            public void SaveFinished(bool finished) => this.finished = finished;
            public void SaveResult(Combat.ResultType result) => this.result = result;
            public void SaveAdversaryCombatEndTriggered(bool adversaryCombatEndTriggered) => this.adversaryCombatEndTriggered = adversaryCombatEndTriggered;

            /// <summary>
            /// Replaces both key lists and fills them in the same loop, so entry i of each list
            /// refers to the same scheduling.
            /// </summary>
            public void SavePowerSchedulings(List<Combat.PowerScheduling> powerSchedulings)
            {
                powerSchedulingPowers = new List<string>();
                powerSchedulingTargets = new List<string>();
                for (int i = 0, c = powerSchedulings.Count; i < c; i++)
                {
                    powerSchedulingPowers.Add(this.combatUnitPowers.Save(powerSchedulings[i].power));
                    powerSchedulingTargets.Add(this.combatUnits.Save(powerSchedulings[i].target));
                }
            }

            /// <summary>
            /// Replaces the stored list with new entries holding the keys returned by the save's
            /// shared maneuver and card collections, in input order.
            /// </summary>
            public void SavePendingSuccessfulManeuvers(List<Combat.SuccessfulManeuver> pendingSuccessfulManeuvers)
            {
                this.pendingSuccessfulManeuvers = new List<SuccessfulManeuverSave>();
                foreach (var sm in pendingSuccessfulManeuvers)
                {
                    this.pendingSuccessfulManeuvers.Add(new SuccessfulManeuverSave
                    {
                        maneuver = this.save.camaraderieManeuverManager.SavedManeuvers.Save(sm.maneuver),
                        card1 = this.save.camaraderieCards.Save(sm.card1),
                        card2 = this.save.camaraderieCards.Save(sm.card2),
                    });
                }
            }

            /// <summary>
            /// Same conversion as SavePendingSuccessfulManeuvers, written to the processed list.
            /// </summary>
            public void SaveProcessedSuccessfulManeuvers(List<Combat.SuccessfulManeuver> processedSuccessfulManeuvers)
            {
                this.processedSuccessfulManeuvers = new List<SuccessfulManeuverSave>();
                foreach (var sm in processedSuccessfulManeuvers)
                {
                    this.processedSuccessfulManeuvers.Add(new SuccessfulManeuverSave
                    {
                        maneuver = this.save.camaraderieManeuverManager.SavedManeuvers.Save(sm.maneuver),
                        card1 = this.save.camaraderieCards.Save(sm.card1),
                        card2 = this.save.camaraderieCards.Save(sm.card2),
                    });
                }
            }

            /// <summary>
            /// Replaces the schedule with fresh action saves, each created with the owning save and
            /// filled from one action in input order.
            /// </summary>
            public void SaveSchedule(List<Combat.ScheduledAction> schedule)
            {
                this.schedule = new List<CombatScheduledActionSave>();
                for (int i = 0, c = schedule.Count; i < c; i++)
                {
                    CombatScheduledActionSave scheduledAction = new CombatScheduledActionSave(this.save);
                    scheduledAction.Save(schedule[i]);
                    this.schedule.Add(scheduledAction);
                }
            }
            
            [System.Serializable] public partial class CombatAISave : GameElementSave
            {
                /// <summary>
                /// Key of this AI's combat in the save's combats; the team key and the unit keys
                /// below are resolved only inside that combat's collections.
                /// </summary>
                [SerializeField] private string combat;
                [SerializeField] private string team;
                /// <summary>
                /// Key and value lists are paired by index: key i is a combat unit key, and value i
                /// is the ID of a unit combat action or effect for that unit.
                /// </summary>
                [SerializeField] private List<string> lastUnitActionKeys;
                [SerializeField] private List<string> lastUnitActionValues;
                [SerializeField] private List<string> overrideUnitActionKeys;
                [SerializeField] private List<string> overrideUnitActionValues;
                [SerializeField] private List<string> effectsForUnitActionKeys;
                [SerializeField] private List<string> effectsForUnitActionValues;
                [SerializeField] private List<string> interruptedUnitKeys;
                [SerializeField] private List<string> interruptedUnitValues;
                [SerializeField] private List<string> lowHealthUnitKeys;
                [SerializeField] private List<string> lowHealthUnitValues;
                [SerializeField] private List<string> ifEnergyUnitKeys;
                [SerializeField] private List<string> ifEnergyUnitValues;

                public CombatAISave(SRRWGameSave save) : base(save)
                {
                }

                /// <summary>
                /// Looks up the owning combat record by key each time it is read; because this
                /// class is nested, it can reach that record's private collections.
                /// </summary>
                private CombatSave Combat => this.save.combats[this.combat];

                public Combat LoadCombat() => this.save.combats.Load(this.combat);
                /// <summary>
                /// The team key is resolved in the combat's own team collection.
                /// </summary>
                public Combat.CombatTeam LoadTeam() => this.Combat.combatTeams.Load(this.team);

                /// <summary>
                /// Rebuilds the map by pairing key i with value i and resolving the value through
                /// the game context; because entries are assigned by indexer, if two keys load to
                /// the same unit, the later value wins.
                /// </summary>
                public Dictionary<Combat.CombatUnit, Peltetix.SRRW.Data.UnitCombatActionData> LoadLastUnitActions()
                {
                    Dictionary<Combat.CombatUnit, Peltetix.SRRW.Data.UnitCombatActionData> lastUnitActions = new Dictionary<Combat.CombatUnit, Peltetix.SRRW.Data.UnitCombatActionData>();
                    for (int i = 0, c = this.lastUnitActionKeys.Count; i < c; i++)
                    {
                        Combat.CombatUnit key = this.Combat.combatUnits.Load(this.lastUnitActionKeys[i]);
                        Peltetix.SRRW.Data.UnitCombatActionData value = this.save.context.Game.GetUnitCombatAction(this.lastUnitActionValues[i]);
                        lastUnitActions[key] = value;
                    }
                    return lastUnitActions;
                }

                /// <summary>
                /// Same index pairing as LoadLastUnitActions, applied to the override lists.
                /// </summary>
                public Dictionary<Combat.CombatUnit, Peltetix.SRRW.Data.UnitCombatActionData> LoadOverrideUnitActions()
                {
                    Dictionary<Combat.CombatUnit, Peltetix.SRRW.Data.UnitCombatActionData> overrideUnitActions = new Dictionary<Combat.CombatUnit, Peltetix.SRRW.Data.UnitCombatActionData>();
                    for (int i = 0, c = this.overrideUnitActionKeys.Count; i < c; i++)
                    {
                        Combat.CombatUnit key = this.Combat.combatUnits.Load(this.overrideUnitActionKeys[i]);
                        Peltetix.SRRW.Data.UnitCombatActionData value = this.save.context.Game.GetUnitCombatAction(this.overrideUnitActionValues[i]);
                        overrideUnitActions[key] = value;
                    }
                    return overrideUnitActions;
                }

                /// <summary>
                /// Pairs unit keys with effect IDs and looks up each effect through the game
                /// context.
                /// </summary>
                public Dictionary<Combat.CombatUnit, Effect> LoadEffectsForUnitActions()
                {
                    Dictionary<Combat.CombatUnit, Effect> effectsForUnitActions = new Dictionary<Combat.CombatUnit, Effect>();
                    for (int i = 0, c = this.effectsForUnitActionKeys.Count; i < c; i++)
                    {
                        Combat.CombatUnit key = this.Combat.combatUnits.Load(this.effectsForUnitActionKeys[i]);
                        Effect value = this.save.context.Game.GetEffect(this.effectsForUnitActionValues[i]);
                        effectsForUnitActions[key] = value;
                    }
                    return effectsForUnitActions;
                }

                /// <summary>
                /// Unlike the other maps, a null or empty value is allowed here and loads as a null
                /// action, so a unit can appear in the map without an action.
                /// </summary>
                public Dictionary<Combat.CombatUnit, Peltetix.SRRW.Data.UnitCombatActionData> LoadInterruptedUnits()
                {
                    Dictionary<Combat.CombatUnit, Peltetix.SRRW.Data.UnitCombatActionData> interruptedUnits = new Dictionary<Combat.CombatUnit, Peltetix.SRRW.Data.UnitCombatActionData>();
                    for (int i = 0, c = this.interruptedUnitKeys.Count; i < c; i++)
                    {
                        Combat.CombatUnit key = this.Combat.combatUnits.Load(this.interruptedUnitKeys[i]);
                        Peltetix.SRRW.Data.UnitCombatActionData value = string.IsNullOrEmpty(this.interruptedUnitValues[i]) ? null : this.save.context.Game.GetUnitCombatAction(this.interruptedUnitValues[i]);
                        interruptedUnits[key] = value;
                    }
                    return interruptedUnits;
                }
            }
        }
    }
}
