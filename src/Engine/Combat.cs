/*
 * Holds the whole state of one fight: both squads and teams, their units, the action schedule,
 * queued event, maneuver and on-death lists, the combat clock and the result. A new combat builds
 * its empty containers and then hands the squads and team effects to InitializeCombat. A restored
 * combat uses the bare constructor, after which Load must run before any other member. Load
 * refills every field from a save and rebuilds the position-to-unit index. On that state sit
 * position queries, the player's retreat rules, and a family of GetPowerScenario overloads that
 * resolve targets and a finish time before calling one four-argument overload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Engine
{
    public partial class Combat : GameElement
    {
        public const int ROUND_DURATION = 60;
        public const float SUICIDAL_DAMAGE = 9999;

        /// <summary>
        /// Combat time the player must reach before a retreat is allowed; IsRetreatWarmupDone
        /// compares the clock against it.
        /// </summary>
        private CombatTime retreatWarmupTime;
        private Squad playerSquad;
        private Squad enemySquad;
        private CombatTeam playerTeam;
        private CombatTeam enemyTeam;
        private Effect playerEffect;
        private Effect enemyEffect;
        /// <summary>
        /// All combat units, looked up by ID; GetUnitAtPosition maps a position to an ID in
        /// unitsByPosition and then reads the unit from here.
        /// </summary>
        private GameElementCollection<CombatUnit> units;
        /// <summary>
        /// One slot per Position from A1 to Y3, holding the ID of the unit there or null, indexed
        /// by the position's integer value.
        /// </summary>
        private List<string> unitsByPosition;
        private List<PowerScheduling> powerSchedulings;
        private GameElementCollection<EventStage> queuedEventTriggers;
        private List<SuccessfulManeuver> pendingSuccessfulManeuvers;
        private List<SuccessfulManeuver> processedSuccessfulManeuvers;
        private GameElementCollection<CombatPowerExecution> pendingOnDeathPowers;
        private GameElementCollection<CombatUnitPower> pendingPowerCosts;
        private ExecutePowerEvent pendingExecutePowerEvent;
        private CombatEvent nextEvent;
        private CombatEvent currentEvent;
        private CombatSchedule schedule;
        private CombatTime time;
        private bool doEffectTicks;
        private bool nextRound;
        private bool finished;
        private bool adversaryCombatEndTriggered;
        private ResultType result;
        private PowerExecutionComparer powerExecutionComparer;

        public static int[] SortingOrderByPosition;

        /// <summary>
        /// Every event starts with an empty lambda, so it always has at least one subscriber and
        /// can be raised without a null check.
        /// </summary>
        public event Action<CombatUnit, CombatUnit.UnitState, CombatUnit.UnitState> OnUnitStateChanged = (unit, prevState, currState) => {};
        public event Action<CombatTime, CombatPowerExecution> OnPowerExecutionScheduled = (time, power) => {};
        public event Action<CombatTime, CombatPowerExecution> OnPowerExecutionRescheduled = (time, power) => {};
        public event Action<CombatTime, CombatPowerExecution> OnPowerExecutionUnscheduled = (time, power) => {};
        public event Action<CombatPowerExecution> OnPowerExecutionInterrupted = (power) => {};
        public event Action<CombatPowerExecution, bool, IList<CombatPowerResult>> OnPowerExecuting = (power, failed, results) => {};
        public event Action<CombatPowerExecution, IList<CombatPowerResult>> OnPowerExecuted = (power, results) => {};
        public event Action<CombatTime, CombatUnitPower> OnPowerWarmupScheduled = (time, power) => {};
        public event Action<CombatTime, CombatUnitPower> OnPowerWarmupUnscheduled = (time, power) => {};
        public event Action<CombatUnitPower> OnPowerWarmedUp = (power) => {};
        public event Action<CombatTime, CombatUnitPower> OnPowerCooldownScheduled = (time, power) => {};
        public event Action<CombatTime, CombatUnitPower> OnPowerCooldownUnscheduled = (time, power) => {};
        public event Action<CombatUnitPower> OnPowerCooledDown = (power) => {};
        public event Action<CombatTime, CombatUnit> OnUnitPreparationScheduled = (time, unit) => {};
        public event Action<CombatTime, CombatUnit> OnUnitPreparationUnscheduled = (time, unit) => {};
        public event Action<CombatUnit> OnUnitPrepared = (unit) => {};
        public event Action<CombatUnit> OnUnitRecovered = (unit) => {};
        public event Action<CombatUnit, DamageDetails> OnDamageApplied = (unit, damage) => {};
        public event Action<CombatUnit, DamageDetails> OnDamageReflected = (unit, damage) => {};
        public event Action<CombatUnit, float, CombatUnit> OnTimeBoosted = (source, time, target) => {};
        public event Action<CombatUnit, Effect, CombatUnit, CombatPowerExecution> OnEffectApplied = (source, effect, target, powerExecution) => {};
        public event Action<CombatUnit, Effect, CombatUnit, float> OnEffectArmorDamageApplied = (source, effect, target, damage) => {};
        public event Action<CombatUnit, Effect, int> OnEffectCancelled = (target, effect, cancelledEffects) => {};
        public event Action<CombatUnit, CombatUnitEffect> OnEffectExpired = (target, effect) => {};
        public event Action<CombatTime, CombatTeam> OnRetreatScheduled = (time, team) => {};
        public event Action<CombatUnit, float, CombatUnit> OnArmorGained = (target, amount, source) => {};
        public event Action<CombatUnit, float, CombatUnit> OnShieldGained = (target, amount, source) => {};
        public event Action<CombatUnit, float, CombatUnit> OnHealed = (target, amount, source) => {};
        public event Action<CombatUnit, float, CombatUnit> OnEnergyDamage = (target, amount, source) => {};
        public event Action<CombatUnit, float, CombatUnit> OnEnergyGain = (target, amount, source) => {};
        public event Action<CombatUnit, Power> OnPowerActivated = (target, power) => {};
        public event Action<CombatUnit, Power> OnPowerDeactivated = (target, power) => {};
        public event Action<CombatTeam, Unit, Position> OnUnitSpawned = (team, unit, position) => {};
        public event Action<CombatUnit> OnUnitInterrupted = (unit) => {};
        public event Action<CombatUnit> OnUnitWaiting = (unit) => {};
        public event Action<CombatUnit> OnUnitKilled = (unit) => {};
        public event Action<CombatTeam> OnTeamKilled = (team) => {};
        public event Action<CombatUnit, Position> OnUnitMoved = (unit, position) => {};
        public event Action<CombatUnit> OnUnitRetreated = (unit) => {};
        public event Action<CombatUnit> OnHeroCaptured = (unit) => {};
        public event Action<CombatUnit, CombatUnit, CombatPowerResult.TransferType, float> OnTransferStat = (source, destination, type, amount) => {};
        public event Action OnAllEffectsTicked = () => {};
        public event Action OnCombatAdvancedToNextRound = () => {};
        public event Action OnPostCombatProcessed = () => {};
        public event Action<CombatUnit, int> OnStaggerChange = (target, change) => {};

        /// <summary>
        /// The lists and collections are created first, then LoadData runs, then the squads and
        /// effects are stored before InitializeCombat receives them. The comparer is created last.
        /// </summary>
        public Combat(IGameContext context, Squad playerSquad, Squad enemySquad, Effect playerEffect, Effect enemyEffect) : base(context)
        {
            this.powerSchedulings = new List<PowerScheduling>();
            this.queuedEventTriggers = new GameElementCollection<EventStage>(null);
            this.pendingSuccessfulManeuvers = new List<SuccessfulManeuver>();
            this.processedSuccessfulManeuvers = new List<SuccessfulManeuver>();
            this.pendingOnDeathPowers = new GameElementCollection<CombatPowerExecution>(null);
            this.pendingPowerCosts = new GameElementCollection<CombatUnitPower>(null);
            // Load passes the saved scheduled actions in this second argument; a new combat passes
            // null.
            this.schedule = new CombatSchedule(this, null);

            LoadData();
            this.playerSquad = playerSquad;
            this.enemySquad = enemySquad;
            this.playerEffect = playerEffect;
            this.enemyEffect = enemyEffect;
            InitializeCombat(playerSquad, enemySquad, playerEffect, enemyEffect);

            this.powerExecutionComparer = new PowerExecutionComparer(this);
        }

        /// <summary>
        /// Used before Load. Only the comparer is set, so schedule, units and the position index
        /// stay null and any query would throw until Load has run.
        /// </summary>
        public Combat(IGameContext context) : base(context)
        {
            this.powerExecutionComparer = new PowerExecutionComparer(this);
        }

        public override void Load(SRRWGameSave.GameElementSave save)
        {
            base.Load(save);

            LoadData();
            // With the as cast, a save of another type gives null, and the next line then throws a
            // NullReferenceException.
            var combatSave = save as SRRWGameSave.CombatSave;
            playerSquad = combatSave.LoadPlayerSquad();
            enemySquad = combatSave.LoadEnemySquad();
            playerTeam = combatSave.LoadPlayerTeam();
            enemyTeam = combatSave.LoadEnemyTeam();
            playerEffect = combatSave.LoadPlayerEffect();
            enemyEffect = combatSave.LoadEnemyEffect();
            units = combatSave.LoadUnits();
            powerSchedulings = combatSave.LoadPowerSchedulings();
            queuedEventTriggers = combatSave.LoadQueuedEventTriggers();
            pendingSuccessfulManeuvers = combatSave.LoadPendingSuccessfulManeuvers();
            processedSuccessfulManeuvers = combatSave.LoadProcessedSuccessfulManeuvers();
            pendingOnDeathPowers = combatSave.LoadPendingOnDeathPowers();
            pendingPowerCosts = combatSave.LoadPendingPowerCosts();
            pendingExecutePowerEvent = combatSave.LoadPendingExecutePowerEvent() as ExecutePowerEvent;
            nextEvent = combatSave.LoadNextEvent();
            currentEvent = combatSave.LoadCurrentEvent();
            // The schedule is rebuilt around this instance from the saved actions, which Save
            // writes as schedule.ScheduledActions.
            schedule = new CombatSchedule(this, combatSave.LoadSchedule());
            time = combatSave.LoadTime();
            doEffectTicks = combatSave.LoadDoEffectTicks();
            nextRound = combatSave.LoadNextRound();
            finished = combatSave.LoadFinished();
            result = combatSave.LoadResult();
            adversaryCombatEndTriggered = combatSave.LoadAdversaryCombatEndTriggered();
            
            // The position index is never saved; it is rebuilt here from each unit's own Position.
            // Indexing the list by (int)Position only matches the slots if A1 has the value 0,
            // since the list length is the count of enum steps from A1 to Y3.
            unitsByPosition = new List<string>();
            for (var position = Position.A1; position<=Position.Y3; position++) unitsByPosition.Add(null); // init list
            // If two units report the same position, the one later in units overwrites the earlier
            // ID in that slot.
            for (int i=0,count=units.Count;i<count;++i) unitsByPosition[(int)units[i].Position] = units[i].ID; // set units
            
            // Each call to Load adds another subscription, so loading the same instance twice
            // would run OnCombatTeamKilled twice for one team death.
            OnTeamKilled += OnCombatTeamKilled;
        }

        /// <summary>
        /// Writes the same fields that Load reads back, apart from unitsByPosition, which Load
        /// derives from the units. Each line repeats the cast, so a save that is not a CombatSave
        /// fails on the first of them.
        /// </summary>
        public override void Save(SRRWGameSave.GameElementSave save)
        {
            base.Save(save);
            (save as SRRWGameSave.CombatSave).SavePlayerSquad(playerSquad);
            (save as SRRWGameSave.CombatSave).SaveEnemySquad(enemySquad);
            (save as SRRWGameSave.CombatSave).SavePlayerTeam(playerTeam);
            (save as SRRWGameSave.CombatSave).SaveEnemyTeam(enemyTeam);
            (save as SRRWGameSave.CombatSave).SavePlayerEffect(playerEffect);
            (save as SRRWGameSave.CombatSave).SaveEnemyEffect(enemyEffect);
            (save as SRRWGameSave.CombatSave).SaveUnits(units);
            (save as SRRWGameSave.CombatSave).SavePowerSchedulings(powerSchedulings);
            (save as SRRWGameSave.CombatSave).SaveQueuedEventTriggers(queuedEventTriggers);
            (save as SRRWGameSave.CombatSave).SavePendingSuccessfulManeuvers(pendingSuccessfulManeuvers);
            (save as SRRWGameSave.CombatSave).SaveProcessedSuccessfulManeuvers(processedSuccessfulManeuvers);
            (save as SRRWGameSave.CombatSave).SavePendingOnDeathPowers(pendingOnDeathPowers);
            (save as SRRWGameSave.CombatSave).SavePendingPowerCosts(pendingPowerCosts);
            (save as SRRWGameSave.CombatSave).SavePendingExecutePowerEvent(pendingExecutePowerEvent);
            (save as SRRWGameSave.CombatSave).SaveNextEvent(nextEvent);
            (save as SRRWGameSave.CombatSave).SaveCurrentEvent(currentEvent);
            (save as SRRWGameSave.CombatSave).SaveSchedule(schedule.ScheduledActions);
            (save as SRRWGameSave.CombatSave).SaveTime(time);
            (save as SRRWGameSave.CombatSave).SaveDoEffectTicks(doEffectTicks);
            (save as SRRWGameSave.CombatSave).SaveNextRound(nextRound);
            (save as SRRWGameSave.CombatSave).SaveFinished(finished);
            (save as SRRWGameSave.CombatSave).SaveResult(result);
            (save as SRRWGameSave.CombatSave).SaveAdversaryCombatEndTriggered(adversaryCombatEndTriggered);
        }

        public CombatTime Time { get { return time; } }
        public bool Finished { get { return finished; } }
        public ResultType Result { get { return result; } }
        public CombatTeam PlayerTeam { get { return playerTeam; } }
        public CombatTeam EnemyTeam { get { return enemyTeam; } }

        public GameElementCollection<CombatUnit>.ReadOnlyCollection GetPlayerUnits()
        {
            return playerTeam.Units;
        }

        public GameElementCollection<CombatUnit>.ReadOnlyCollection GetEnemyUnits()
        {
            return enemyTeam.Units;
        }

        /// <summary>
        /// True for any unit in the slot, dead ones included; use HasLiveUnitAtPosition to skip
        /// corpses.
        /// </summary>
        public bool HasUnitAtPosition(Position position)
        {
            return !string.IsNullOrEmpty(unitsByPosition[(int)position]);
        }

        /// <summary>
        /// Returns null for an empty slot; otherwise the stored ID is looked up in units.
        /// </summary>
        public CombatUnit GetUnitAtPosition(Position position)
        {
            string id = unitsByPosition[(int)position];

            if (string.IsNullOrEmpty(id))
                return null;
            return units[id];
        }

        /// <summary>
        /// A live unit occupies its slot, and so does a dead player unit; a dead enemy unit leaves
        /// the slot free. For example, a dead enemy in B2 gives false, while a dead player unit in
        /// B2 gives true.
        /// </summary>
        public bool HasUnitOccupyingPosition(Position position)
        {
            var unit = GetUnitAtPosition(position);
            return unit != null && (unit.State != CombatUnit.UnitState.Dead || unit.IsPlayerUnit);
        }

        /// <summary>
        /// Does the slot lookup twice, first for presence and then for the unit's state.
        /// </summary>
        public bool HasLiveUnitAtPosition(Position position)
        {
            return HasUnitAtPosition(position) && GetUnitAtPosition(position).State != CombatUnit.UnitState.Dead;
        }

        public bool HasDeadUnitAtPosition(Position position)
        {
            return HasUnitAtPosition(position) && GetUnitAtPosition(position).State == CombatUnit.UnitState.Dead;
        }

        /// <summary>
        /// Adds SquadFocusCost for every PowerExecution action in the schedule, with no check of
        /// which team's unit owns it. Warmup, cooldown and other action types add nothing. For
        /// example, two scheduled executions costing 2 and 3 give 5.
        /// </summary>
        public int GetPlayerScheduledSquadFocus()
        {
            var squadFocus = 0;
            foreach (var execution in schedule.ScheduledActions)
            {
                if (execution.type == ScheduledAction.Type.PowerExecution)
                {
                    squadFocus += execution.powerExecution.power.Power.SquadFocusCost;
                }
            }
            return squadFocus;
        }

        /// <summary>
        /// Relies on CombatTime's &gt;= operator; the result depends on retreatWarmupTime as it
        /// stands on this instance.
        /// </summary>
        public bool IsRetreatWarmupDone()
        {
            return time >= retreatWarmupTime;
        }

        public bool CanPlayerAffordToRetreat()
        {
            return Game.PlayerResources >= Game.CombatRetreatCost;
        }

        public bool IsPlayerRetreating()
        {
            return playerTeam.IsRetreating();
        }

        /// <summary>
        /// All three checks must hold: the warmup has elapsed, the player has enough resources, and
        /// no retreat is already under way.
        /// </summary>
        public bool CanPlayerRetreat()
        {
            return IsRetreatWarmupDone() && CanPlayerAffordToRetreat() && !IsPlayerRetreating();
        }

        /// <summary>
        /// Does nothing when a retreat is not allowed. When it is, the cost is taken before the
        /// team starts retreating, and the retreat check blocks a second payment.
        /// </summary>
        public void BeginPlayerRetreat()
        {
            if (CanPlayerRetreat())
            {
                Game.ConsumeCombatRetreatCost();
                playerTeam.RetreatFromCombat();
            }
        }

        /// <summary>
        /// Only the player team's retreat ends the combat, with ResultType.Retreat; an enemy team
        /// passed here changes nothing.
        /// </summary>
        private void FinishRetreating(CombatTeam team)
        {
            if (team == playerTeam)
            {
                result = ResultType.Retreat;
                finished = true;
            }
        }

        /// <summary>
        /// The execution's target group is resolved to units against the current combat state, and
        /// the execution itself is passed on.
        /// </summary>
        public PowerScenario GetPowerScenario(CombatPowerExecution powerExecution)
        {
            return GetPowerScenario(powerExecution.power, powerExecution.GetTargetGroup().GetTargets(this), powerExecution);
        }

        /// <summary>
        /// A self-targeted power is checked against the caster's own position. For any other power,
        /// the configured placeholder power is run on the caster alone, at the time this power
        /// would finish.
        /// </summary>
        public PowerScenario GetPowerScenario(CombatUnitPower power)
        {
            if (power.Power.Target == Power.PowerTarget.Self)
            {
                return GetPowerScenario(power, new CombatUnitPower.TargetGroup {power.Unit.Position});
            }
            var placeholderPower = new CombatUnitPower(this, power.Unit, new UnitPower(power.Unit.Unit, Game.GetPower(Game.Rules.combatPlaceholderPower)));
            // The finish time is ExecutionTime divided by the unit's Speed, times 100, rounded,
            // then passed through ClampMin with ExecutionMin. For example, ExecutionTime 3 at
            // Speed 1.5 gives 200 before the clamp. this.time is needed because the local variable
            // shadows the field.
            var time = this.time + Mathf.RoundToInt(power.Power.ExecutionTime / power.Unit.Unit.Speed * 100f).ClampMin(power.Power.ExecutionMin);
            return GetPowerScenario(placeholderPower, new List<CombatUnit> {power.Unit}, null, time);
        }

        /// <summary>
        /// The target positions are resolved to units now, and no execution is attached.
        /// </summary>
        public PowerScenario GetPowerScenario(CombatUnitPower power, CombatUnitPower.TargetGroup target)
        {
            return GetPowerScenario(power, target.GetTargets(this), null);
        }

        /// <summary>
        /// Runs the placeholder power on the unit itself, timed by the placeholder's own execution
        /// time and the unit's speed.
        /// </summary>
        public PowerScenario GetPowerScenario(CombatUnit unit)
        {
            var power = new CombatUnitPower(this, unit, new UnitPower(unit.Unit, Game.GetPower(Game.Rules.combatPlaceholderPower)));
            return GetPowerScenario(power, new List<CombatUnit> {unit}, null);
        }

        /// <summary>
        /// Every overload without an explicit time ends here. The finish time is worked out from
        /// the main power and then handed to the four-argument overload.
        /// </summary>
        private PowerScenario GetPowerScenario(CombatUnitPower mainPower, List<CombatUnit> mainTargets, CombatPowerExecution mainPowerExecution)
        {
            // fix combo
            if (mainPower.Power.IsComboPower && mainPower.Power.IsSecondaryComboUnit())
            {
                // A secondary combo unit's power is replaced by its combo link, so the timing
                // below uses the linked power and its unit's speed. The targets and execution
                // passed in stay unchanged.
                mainPower = mainPower.FindComboLink();
            }
            // Same formula as in the single-power overload, applied to the possibly replaced
            // power. For example, ExecutionTime 2 at Speed 0.5 gives 400, added to the current
            // time after the ExecutionMin clamp.
            var time = this.time + Mathf.RoundToInt(mainPower.Power.ExecutionTime / mainPower.Unit.Unit.Speed * 100f).ClampMin(mainPower.Power.ExecutionMin);
            return GetPowerScenario(mainPower, mainTargets, mainPowerExecution, time);
        }
    }
}
