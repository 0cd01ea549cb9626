/*
 * Holds per-side combat state and the combat's time-ordered action queue. A CombatTeam wraps a
 * squad, an optional AI, and its live and dead combat units. It subscribes to Combat's broadcast
 * spawn, kill, retreat and capture events, keeps only those about its own units, updates the squad
 * and game records, and hooks each unit's health, energy and time-damage events while the unit
 * stays in the team. CombatPowerResult factories each build the record for one kind of power
 * outcome. CombatSchedule keeps a list sorted by time, then by action type; callers check a Has
 * method for the head before calling the matching Get, which pops the head and mostly notifies
 * Combat.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine
{
    public partial class Combat : GameElement
    {
        public partial class CombatTeam : GameElement
        {
            /// <summary>
            /// Each event starts with a no-op handler, so it can be raised without a null check
            /// even when nothing has subscribed.
            /// </summary>
            public event Action<CombatUnit, float, float> OnUnitHealthChanged = (a, b, c) => { };
            public event Action<CombatUnit, float, float> OnUnitEnergyChanged = (a, b, c) => { };
            public event Action<CombatUnit> OnUnitBrokeTimeDamageThreshold = a => { };

            /// <summary>
            /// The owning combat supplies the broadcast events, the schedule and unit spawning.
            /// </summary>
            private Combat combat;
            private Squad squad;
            private CombatAI ai;
            /// <summary>
            /// Units still taking part. Killed enemy units move to deadUnits. Retreated and
            /// captured units are only removed.
            /// </summary>
            private GameElementCollection<CombatUnit> units;
            /// <summary>
            /// Filled only by OnUnitKilled, and only for squads other than the player's.
            /// </summary>
            private GameElementCollection<CombatUnit> deadUnits;
            private bool isRetreating;
            /// <summary>
            /// Only saved and loaded in this file.
            /// </summary>
            private bool teamDeathTriggered;
            /// <summary>
            /// Set once any unit of this team retreats. Nothing here clears it, so HasUnitRetreated
            /// stays true for the rest of the combat.
            /// </summary>
            private bool unitRetreated;

            /// <summary>
            /// Builds a fresh team for a new combat. The AI is created only when the ai flag is
            /// set; otherwise AI returns null. The collections must exist before ConnectToCombat,
            /// which walks the (still empty) unit list.
            /// </summary>
            public CombatTeam(Combat combat, Squad squad, bool ai) : base(combat)
            {
                this.combat = combat;
                this.squad = squad;
                if (ai) { this.ai = new CombatAI(combat, this); }

                units = new GameElementCollection<CombatUnit>();
                deadUnits = new GameElementCollection<CombatUnit>();

                ConnectToCombat(combat);
            }

            /// <summary>
            /// Used before Load. It leaves every field unset, so the team must not be used until
            /// Load has filled them.
            /// </summary>
            public CombatTeam(IGameContext context) : base(context)
            {

            }

            /// <summary>
            /// The save must be a CombatTeamSave; any other type makes the cast yield null and the
            /// first Load call throws.
            /// </summary>
            public override void Load(SRRWGameSave.GameElementSave save)
            {
                base.Load(save);

                var combatTeamSave = save as SRRWGameSave.CombatSave.CombatTeamSave;
                this.combat = combatTeamSave.LoadCombat();
                this.squad = combatTeamSave.LoadSquad();
                this.ai = combatTeamSave.LoadAI();
                this.units = combatTeamSave.LoadUnits();
                this.deadUnits = combatTeamSave.LoadDeadUnits();
                this.isRetreating = combatTeamSave.LoadIsRetreating();
                this.teamDeathTriggered = combatTeamSave.LoadTeamDeathTriggered();
                this.unitRetreated = combatTeamSave.LoadUnitRetreated();

                // Event subscriptions are not part of the save, so they are re-attached after
                // loading. This also hooks every restored unit's health, energy and threshold
                // events.
                ConnectToCombat(combat);
            }

            /// <summary>
            /// Writes the same fields that Load reads. Each line repeats the cast, so a save of the
            /// wrong type throws a NullReferenceException at the first call.
            /// </summary>
            public override void Save(SRRWGameSave.GameElementSave save)
            {
                base.Save(save);

                (save as SRRWGameSave.CombatSave.CombatTeamSave).SaveCombat(combat);
                (save as SRRWGameSave.CombatSave.CombatTeamSave).SaveSquad(squad);
                (save as SRRWGameSave.CombatSave.CombatTeamSave).SaveAI(ai);
                (save as SRRWGameSave.CombatSave.CombatTeamSave).SaveUnits(units);
                (save as SRRWGameSave.CombatSave.CombatTeamSave).SaveDeadUnits(deadUnits);
                (save as SRRWGameSave.CombatSave.CombatTeamSave).SaveIsRetreating(isRetreating);
                (save as SRRWGameSave.CombatSave.CombatTeamSave).SaveTeamDeathTriggered(teamDeathTriggered);
                (save as SRRWGameSave.CombatSave.CombatTeamSave).SaveUnitRetreated(unitRetreated);
            }

            public Squad Squad { get { return squad; } }
            public CombatAI AI { get { return ai; } }
            /// <summary>
            /// Hands out a read-only view, so outside code can't add or remove units and skip the
            /// event hook-up done by the handlers below.
            /// </summary>
            public GameElementCollection<CombatUnit>.ReadOnlyCollection Units { get { return units.ReadOnly; } }
            public bool HasUnitRetreated { get { return unitRetreated; } }

            /// <summary>
            /// True if at least one current unit is in the Ready state; false for an empty team.
            /// </summary>
            public bool HasReadyUnits()
            {
                for (int i = 0, n = units.Count; i < n; i++)
                {
                    if (units[i].State == CombatUnit.UnitState.Ready) { return true; }
                }

                return false;
            }

            /// <summary>
            /// Counts any state other than Dying, Dead or Suicided as living, so retreating units
            /// still count. An empty team returns false.
            /// </summary>
            public bool HasLivingUnits()
            {
                foreach (var unit in units)
                {
                    if (unit.State != CombatUnit.UnitState.Dying && unit.State != CombatUnit.UnitState.Dead && unit.State != CombatUnit.UnitState.Suicided) { return true; }
                }

                return false;
            }

            /// <summary>
            /// Checks only units still in the units collection. Killed enemy units have already
            /// moved to deadUnits and are not seen here.
            /// </summary>
            public bool HasDeadUnits()
            {
                foreach (var unit in units)
                {
                    if (unit.State == CombatUnit.UnitState.Dead) { return true; }
                }

                return false;
            }

            /// <summary>
            /// Marks every current unit as retreating, then queues one team retreat on the shared
            /// schedule, timed by the game's retreatTurns rule. The flag is set last and only
            /// reports that a retreat was requested.
            /// </summary>
            public void RetreatFromCombat()
            {
                for (int i = 0, n = Units.Count; i < n; i++)
                {
                    units[i].SetToRetreating();
                }

                combat.schedule.ScheduleRetreat(this);
                isRetreating = true;
            }

            public bool IsRetreating() { return isRetreating; }

            /// <summary>
            /// Combat raises these events for all teams, so every handler below first checks that
            /// the unit belongs to this team. The loop re-hooks units that already exist, which
            /// matters after Load; a new team has no units yet.
            /// </summary>
            private void ConnectToCombat(Combat combat)
            {
                combat.OnUnitSpawned += OnUnitSpawned;
                combat.OnUnitKilled += OnUnitKilled;
                combat.OnUnitRetreated += OnUnitRetreated;
                combat.OnHeroCaptured += OnHeroCaptured;

                for (int i = 0, n = units.Count; i < n; i++)
                {
                    units[i].Unit.OnCurrentHealthChanged += OnUnitCurrentHealthChanged;
                    units[i].Unit.OnCurrentEnergyChanged += OnUnitCurrentEnergyChanged;
                    units[i].OnBrokeTimeDamageThreshold += OnBrokeTimeDamageThreshold;
                }
            }

            /// <summary>
            /// Every team receives every spawn. Only the named team creates the CombatUnit, so the
            /// unit is spawned once. A null unit is ignored, and no combat unit is made for it.
            /// </summary>
            private void OnUnitSpawned(CombatTeam team, Unit unit, Position position)
            {
                if (this != team) { return; }
                if (unit == null) { return; }

                // The new combat unit is added to units and hooked to this team's handlers, so it
                // can later be removed by the kill, retreat or capture handlers.
                var combatUnit = combat.SpawnCombatUnit(this, unit, position);
                units.Add(combatUnit);
                combatUnit.Unit.OnCurrentHealthChanged += OnUnitCurrentHealthChanged;
                combatUnit.Unit.OnCurrentEnergyChanged += OnUnitCurrentEnergyChanged;
                combatUnit.OnBrokeTimeDamageThreshold += OnBrokeTimeDamageThreshold;
            }

            /// <summary>
            /// Ignores units from other teams. For a non-player squad, the unit is killed in the
            /// squad, moved to deadUnits, unhooked, and counted toward run kills and faction
            /// achievements. For the player squad, the unit stays in units, the hero death is
            /// recorded by unit id, and CheckTeamDeath runs in both cases.
            /// </summary>
            private void OnUnitKilled(CombatUnit unit)
            {
                if (!units.Has(unit)) { return; }

                if (squad != Game.PlayerSquad)
                {
                    squad.KillUnit(unit.Unit);
                    units.Remove(unit);
                    deadUnits.Add(unit);
                    unit.Unit.OnCurrentHealthChanged -= OnUnitCurrentHealthChanged;
                    unit.Unit.OnCurrentEnergyChanged -= OnUnitCurrentEnergyChanged;
                    unit.OnBrokeTimeDamageThreshold -= OnBrokeTimeDamageThreshold;

                    AnalyticsManager.EnemyKill(unit.Unit);
                    Game.EnemiesKilledDuringRun++;
                    // Only the four listed factions record an achievement kill; any other faction
                    // value records nothing.
                    switch(unit.Unit.UnitData.Faction)
                    {
                        case Unit.Faction.Imperium:
                            PlayerProfile.Achievements.RecordImperiumKill();
                            break;
                        case Unit.Faction.Tech:
                            PlayerProfile.Achievements.RecordTechKill();
                            break;
                        case Unit.Faction.Gangster:
                            PlayerProfile.Achievements.RecordGangsterKill();
                            break;
                        case Unit.Faction.Manufacturer:
                            PlayerProfile.Achievements.RecordManufacturerKill();
                            break;
                    }
                }
                else
                {
                    Game.AddHeroDeath(unit.Unit.UnitData.id);
                    AnalyticsManager.HeroDeath(unit.Unit);
                }

                CheckTeamDeath();
            }

            /// <summary>
            /// Removes the unit from units without adding it to deadUnits, and tells the squad it
            /// retreated instead of died. Its handlers are then detached so later health or energy
            /// changes no longer reach this team.
            /// </summary>
            private void OnUnitRetreated(CombatUnit unit)
            {
                if (!units.Has(unit)) { return; }

                squad.RetreatUnit(unit.Unit);
                units.Remove(unit);
                unitRetreated = true;
                unit.Unit.OnCurrentHealthChanged -= OnUnitCurrentHealthChanged;
                unit.Unit.OnCurrentEnergyChanged -= OnUnitCurrentEnergyChanged;
                unit.OnBrokeTimeDamageThreshold -= OnBrokeTimeDamageThreshold;

                CheckTeamDeath();
            }

            /// <summary>
            /// The captured unit is killed in its squad and handed to Game.CaptureHero. It leaves
            /// units without entering deadUnits. Unlike the kill and retreat handlers, this handler
            /// does not call CheckTeamDeath.
            /// </summary>
            private void OnHeroCaptured(CombatUnit unit)
            {
                if (!units.Has(unit)) { return; }

                squad.KillUnit(unit.Unit);
                units.Remove(unit);
                Game.CaptureHero(unit.Unit);
                unit.Unit.OnCurrentHealthChanged -= OnUnitCurrentHealthChanged;
                unit.Unit.OnCurrentEnergyChanged -= OnUnitCurrentEnergyChanged;
                unit.OnBrokeTimeDamageThreshold -= OnBrokeTimeDamageThreshold;
            }
        }

        public partial struct CombatPowerResult
        {
            /// <summary>
            /// Each factory below sets type together with only the fields that kind uses; every
            /// other field keeps its default value.
            /// </summary>
            public enum Type { Damage, ApplyEffect, CancelEffect, ActivatePower, DeactivatePower, Move, MultiAttack, Summon, ReflectDamage, ReturnFire, Overwatch, ArmorEffectDamage, GainArmor, GainShield, Heal, TimeBoost, EnergyDamage, EnergyGain, Retreat, CaptureHero, TransferStat, StaggerChange, GainSquadFocus, Redirection }
            public enum TransferType { Health, Armor, Shield, Energy }

            /// <summary>
            /// Each factory fills powerExecution, plus target when the result applies to one unit.
            /// </summary>
            public static CombatPowerResult TimeBoost(CombatPowerExecution powerExecution, CombatUnit target, float timeBoost) { return new CombatPowerResult() { powerExecution = powerExecution, target = target, type = Type.TimeBoost, timeBoost = timeBoost }; }
            /// <summary>
            /// The target is taken from the effect's own unit, so callers pass the effect rather
            /// than the unit.
            /// </summary>
            public static CombatPowerResult ArmorEffectDamage(CombatPowerExecution powerExecution, CombatUnitEffect combatEffect, float damage) { return new CombatPowerResult() { powerExecution = powerExecution, target = combatEffect.Unit, type = Type.ArmorEffectDamage, damage = damage, combatEffect = combatEffect }; }
            public static CombatPowerResult ApplyEffect(CombatPowerExecution powerExecution, CombatUnit target, Effect effect) { return new CombatPowerResult() { powerExecution = powerExecution, target = target, type = Type.ApplyEffect, effect = effect }; }
            public static CombatPowerResult CancelEffect(CombatPowerExecution powerExecution, CombatUnit target, Effect effect) { return new CombatPowerResult() { powerExecution = powerExecution, target = target, type = Type.CancelEffect, effect = effect }; }
            public static CombatPowerResult GainArmor(CombatPowerExecution powerExecution, CombatUnit target, float armorAmount) { return new CombatPowerResult() { powerExecution = powerExecution, target = target, type = Type.GainArmor, armorAmount = armorAmount}; }
            public static CombatPowerResult GainShield(CombatPowerExecution powerExecution, CombatUnit target, float shieldAmount) { return new CombatPowerResult() { powerExecution = powerExecution, target = target, type = Type.GainShield, shieldAmount = shieldAmount }; }
            public static CombatPowerResult Heal(CombatPowerExecution powerExecution, CombatUnit target, float healAmount) { return new CombatPowerResult() { powerExecution = powerExecution, target = target, type = Type.Heal, healAmount = healAmount }; }
            public static CombatPowerResult StaggerChange(CombatPowerExecution powerExecution, CombatUnit target, int staggerChange) { return new CombatPowerResult() { powerExecution = powerExecution, target = target, type = Type.StaggerChange, staggerChange = staggerChange }; }
            public static CombatPowerResult EnergyDamage(CombatPowerExecution powerExecution, CombatUnit target, float energyDamage) { return new CombatPowerResult() { powerExecution = powerExecution, target = target, type = Type.EnergyDamage, energyDamage = energyDamage }; }
            public static CombatPowerResult EnergyGain(CombatPowerExecution powerExecution, CombatUnit target, float energyGain) { return new CombatPowerResult() { powerExecution = powerExecution, target = target, type = Type.EnergyGain, energyGain = energyGain }; }
            public static CombatPowerResult ActivatePower(CombatPowerExecution powerExecution, CombatUnit target, Power power) { return new CombatPowerResult() { powerExecution = powerExecution, target = target, type = Type.ActivatePower, power = power }; }
            public static CombatPowerResult DeactivatePower(CombatPowerExecution powerExecution, CombatUnit target, Power power) { return new CombatPowerResult() { powerExecution = powerExecution, target = target, type = Type.DeactivatePower, power = power }; }
            public static CombatPowerResult Move(CombatPowerExecution powerExecution, CombatUnit target, Position position) { return new CombatPowerResult() { powerExecution = powerExecution, target = target, type = Type.Move, position = position }; }
            /// <summary>
            /// Starts with an empty list, ready for the caller to add one result per hit; it has no
            /// single target.
            /// </summary>
            public static CombatPowerResult MultiAttack(CombatPowerExecution powerExecution) { return new CombatPowerResult() { powerExecution = powerExecution, type = Type.MultiAttack, multiAttackResults = new List<CombatPowerResult>() }; }
            /// <summary>
            /// Stores only the unit id and the spawn position; there is no target unit.
            /// </summary>
            public static CombatPowerResult Summon(CombatPowerExecution powerExecution, string summonUnitID, Position position) { return new CombatPowerResult() { powerExecution = powerExecution, type = Type.Summon, summonUnitID = summonUnitID, position = position }; }
            /// <summary>
            /// Keeps the counter-attack's own execution and its results inside this result,
            /// alongside the execution that triggered it.
            /// </summary>
            public static CombatPowerResult ReturnFire(CombatPowerExecution powerExecution, CombatPowerExecution returnFirePowerExecution, List<CombatPowerResult> returnFireResults) { return new CombatPowerResult() { powerExecution = powerExecution, type = Type.ReturnFire, returnFirePowerExecution = returnFirePowerExecution, returnFireResults = returnFireResults }; }
            public static CombatPowerResult Overwatch(CombatPowerExecution powerExecution, CombatPowerExecution overwatchPowerExecution, List<CombatPowerResult> overwatchResults) { return new CombatPowerResult() { powerExecution = powerExecution, type = Type.Overwatch, overwatchPowerExecution = overwatchPowerExecution, overwatchResults = overwatchResults }; }
            public static CombatPowerResult Retreat(CombatPowerExecution powerExecution, CombatUnit target) { return new CombatPowerResult() { powerExecution = powerExecution, target = target, type = Type.Retreat }; }
            public static CombatPowerResult CaptureHero(CombatPowerExecution powerExecution, CombatUnit target) { return new CombatPowerResult() { powerExecution = powerExecution, target = target, type = Type.CaptureHero }; }
            /// <summary>
            /// The argument names differ from the fields: killedSource sets killedSelf and
            /// killedTarget sets killed. For example, TransferStat(pe, t, TransferType.Health, 5f,
            /// true) gives transferAmount 5, killedSelf true and killed false.
            /// </summary>
            public static CombatPowerResult TransferStat(CombatPowerExecution powerExecution, CombatUnit target, TransferType transferType, float amount, bool killedSource = false, bool killedTarget = false) { return new CombatPowerResult() { powerExecution = powerExecution, target = target, type = Type.TransferStat, transferType = transferType, transferAmount = amount, killed = killedTarget, killedSelf = killedSource }; }
            public static CombatPowerResult GainSquadFocus(CombatPowerExecution powerExecution, CombatUnit target, int squadFocusGained) { return new CombatPowerResult() { powerExecution = powerExecution, target = target, type = Type.GainSquadFocus, squadFocusGained = squadFocusGained }; }
            public static CombatPowerResult Redirection(CombatPowerExecution powerExecution, CombatUnit target) { return new CombatPowerResult() { powerExecution = powerExecution, target = target, type = Type.Redirection }; }
        }

        /// <summary>
        /// The schedule is ordered by time, then by ScheduledAction.Type. The Has methods look only
        /// at the head and only at the current combat time, so each step can be handled by testing
        /// the Has methods and then calling the matching Get.
        /// </summary>
        private class CombatSchedule
        {
            /// <summary>
            /// A null list starts an empty schedule. A list passed in is used as is, with no
            /// sorting, so it must already be in schedule order.
            /// </summary>
            public CombatSchedule(Combat combat, List<ScheduledAction> scheduledActions = null)
            {
                this.combat = combat;
                this.scheduledActions = scheduledActions ?? new List<ScheduledAction>();
            }

            /// <summary>
            /// Returns the live list rather than a copy, so changes made through it affect the
            /// schedule.
            /// </summary>
            public List<ScheduledAction> ScheduledActions { get { return scheduledActions; } }

            public bool HasPowerExecution() { return HasScheduledActionNow(ScheduledAction.Type.PowerExecution); }
            /// <summary>
            /// Reads the head without removing it or checking its type; callers should check
            /// HasPowerExecution first.
            /// </summary>
            public CombatPowerExecution PeekPowerExecution() { return PeekNextAction().powerExecution; }
            /// <summary>
            /// Pops the head whatever its type and raises the unscheduled event with that action's
            /// time. It assumes HasPowerExecution returned true.
            /// </summary>
            public CombatPowerExecution GetPowerExecution()
            {
                var action = GetNextAction();
                combat.OnPowerExecutionUnscheduled(action.time, action.powerExecution);
                return action.powerExecution;
            }
            /// <summary>
            /// Matches only the power's own unit, while FindPowerExecution also matches a combo
            /// link's unit. A true result here is therefore enough for FindPowerExecution not to
            /// throw.
            /// </summary>
            public bool HasAnyPowerExecutions(CombatUnit unit) { return FindActionIndex(a => a.type == ScheduledAction.Type.PowerExecution && a.powerExecution.power.Unit == unit) >= 0; }
            /// <summary>
            /// Returns the first match in schedule order, matching either the power's unit or the
            /// combo-linked unit; throws a UnityException if there is none.
            /// </summary>
            public CombatPowerExecution FindPowerExecution(CombatUnit unit) { return FindAction(a => PredicateForPowerExecution(a, unit)).powerExecution; }
            public CombatTime FindPowerExecutionTime(CombatUnit unit) { return FindAction(a => PredicateForPowerExecution(a, unit)).time; }
            public CombatTime FindPowerExecutionTime(CombatPowerExecution powerExecution) { return FindAction(a => a.type == ScheduledAction.Type.PowerExecution && a.powerExecution == powerExecution).time; }
            /// <summary>
            /// Returns -1 when the execution is not scheduled; unlike the Find methods, it does not
            /// throw.
            /// </summary>
            public int GetIndexOfPowerExecution(CombatPowerExecution powerExecution) { return FindActionIndex(a => a.type == ScheduledAction.Type.PowerExecution && a.powerExecution == powerExecution); }

            public bool HasPowerWarmup() { return HasScheduledActionNow(ScheduledAction.Type.PowerWarmup); }
            /// <summary>
            /// Like GetPowerExecution, it pops the head without checking its type, so callers
            /// should check HasPowerWarmup first.
            /// </summary>
            public CombatUnitPower GetPowerWarmup() {
                var action = GetNextAction();
                combat.OnPowerWarmupUnscheduled(action.time, action.power);
                return action.power;
            }
            /// <summary>
            /// Throws a UnityException if the power has no scheduled warmup.
            /// </summary>
            public CombatTime FindPowerWarmup(CombatUnitPower power) { return FindAction(a => a.type == ScheduledAction.Type.PowerWarmup && a.power == power).time; }

            public bool HasPowerCooldown() { return HasScheduledActionNow(ScheduledAction.Type.PowerCooldown); }
            /// <summary>
            /// Pops the head without checking its type; HasPowerCooldown must have returned true.
            /// </summary>
            public CombatUnitPower GetPowerCooldown() {
                var action = GetNextAction();
                combat.OnPowerCooldownUnscheduled(action.time, action.power);
                return action.power;
            }
            public CombatTime FindPowerCooldown(CombatUnitPower power) { return FindAction(a => a.type == ScheduledAction.Type.PowerCooldown && a.power == power).time; }

            public bool HasUnitPreparation() { return HasScheduledActionNow(ScheduledAction.Type.UnitPreparation); }
            /// <summary>
            /// Pops the head without checking its type and notifies Combat with the unit; callers
            /// should check HasUnitPreparation first.
            /// </summary>
            public CombatUnit GetUnitPreparation() {
                var action = GetNextAction();
                combat.OnUnitPreparationUnscheduled(action.time, action.unit);
                return action.unit;
            }

            public bool HasEffectExpiry() { return HasScheduledActionNow(ScheduledAction.Type.EffectExpiry); }
            /// <summary>
            /// Drains every expiry at the head that is due now, and stops at the first action that
            /// isn't. For example, a head of [Expiry@now, Expiry@now, Warmup@now] yields two
            /// effects and leaves the warmup. Unlike the other Get methods it raises no unscheduled
            /// event, and it returns an empty list if nothing is due.
            /// </summary>
            public List<CombatUnitEffect> GetEffectExpiries()
            {
                var expiries = new List<CombatUnitEffect>();

                while (scheduledActions.Count > 0 && PeekNextAction().type == ScheduledAction.Type.EffectExpiry && PeekNextAction().time == combat.time)
                {
                    var action = GetNextAction();
                    expiries.Add(action.effect);
                }

                return expiries;
            }

            public bool HasRetreat() { return HasScheduledActionNow(ScheduledAction.Type.Retreat); }

            /// <summary>
            /// Pops the head without checking its type and raises no event; callers should check
            /// HasRetreat first.
            /// </summary>
            public CombatTeam GetRetreat()
            {
                return GetNextAction().team;
            }

            public bool HasScheduledActions() { return scheduledActions.Count > 0; }
            /// <summary>
            /// Reads the head directly, so it throws on an empty schedule; check
            /// HasScheduledActions first.
            /// </summary>
            public int GetSecondsToNextAction() { return (scheduledActions[0].time - combat.time).TotalSeconds(); }

            /// <summary>
            /// Inserts a player unit's execution ahead of any enemy execution with the same time
            /// and type. An enemy execution goes after every existing one at that time and type.
            /// Combat is notified after the insert.
            /// </summary>
            public void SchedulePowerExecution(CombatTime time, CombatPowerExecution powerExecution)
            {
                if (powerExecution.power.Unit.IsPlayerUnit)
                {
                    ScheduleAction(ScheduledAction.PowerExecution(combat, time, powerExecution), a => a.powerExecution.power.Unit.IsEnemyUnit); //make player actions before enemy ones
                }
                else
                {
                    ScheduleAction(ScheduledAction.PowerExecution(combat, time, powerExecution));
                }

                combat.OnPowerExecutionScheduled(time, powerExecution);
            }

            /// <summary>
            /// Finds the first execution whose unit or combo-linked unit matches, removes it,
            /// stores time.PositiveModulo as its new time, and re-inserts it with the same
            /// player-first rule. If nothing matches, nothing changes and no event is raised.
            /// </summary>
            public void ReschedulePowerExecution(CombatTime time, CombatUnit unit)
            {
                bool found = false;
                ScheduledAction foundAction = new ScheduledAction();
                for(int i = 0, n = scheduledActions.Count; i < n; ++i)
                {
                    if(PredicateForPowerExecution(scheduledActions[i], unit))
                    {
                        foundAction = scheduledActions[i];
                        scheduledActions.RemoveAt(i);
                        found = true;
                        break;
                    }
                }

                if(found)
                {
                    foundAction.time = time.PositiveModulo;

                    // The player-first rule is chosen by the unit passed in, which through a combo
                    // link may not be the power's own unit.
                    if (unit.IsPlayerUnit)
                    {
                        ScheduleAction(foundAction, a => a.powerExecution.power.Unit.IsEnemyUnit); //make player actions before enemy ones
                    }
                    else
                    {
                        ScheduleAction(foundAction);
                    }

                    combat.OnPowerExecutionRescheduled(time, foundAction.powerExecution);
                }
            }

            public void UnschedulePowerExecution(CombatPowerExecution powerExecution)
            {
                // Removes every copy of this execution and raises the unscheduled event once for
                // each one removed.
                UnscheduleActions(a => a.type == ScheduledAction.Type.PowerExecution && a.powerExecution == powerExecution, a => combat.OnPowerExecutionUnscheduled(a.time, a.powerExecution));
            }

            public void SchedulePowerWarmup(CombatTime time, CombatUnitPower power)
            {
                ScheduleAction(ScheduledAction.PowerWarmup(combat, time, power));
                combat.OnPowerWarmupScheduled(time, power);
            }

            public void UnschedulePowerWarmup(CombatUnitPower power)
            {
                UnscheduleActions(a => a.type == ScheduledAction.Type.PowerWarmup && a.power == power, a => combat.OnPowerWarmupUnscheduled(a.time, a.power));
            }

            public void SchedulePowerCooldown(CombatTime time, CombatUnitPower power)
            {
                ScheduleAction(ScheduledAction.PowerCooldown(combat, time, power));
                combat.OnPowerCooldownScheduled(time, power);
            }

            public void UnschedulePowerCooldown(CombatUnitPower power)
            {
                UnscheduleActions(a => a.type == ScheduledAction.Type.PowerCooldown && a.power == power, a => combat.OnPowerCooldownUnscheduled(a.time, a.power));
            }

            public void ScheduleUnitPreparation(CombatTime time, CombatUnit unit)
            {
                ScheduleAction(ScheduledAction.UnitPreparation(combat, time, unit));
                combat.OnUnitPreparationScheduled(time, unit);
            }

            public void ScheduleEffectExpiry(CombatTime time, CombatUnitEffect effect)
            {
                ScheduleAction(ScheduledAction.EffectExpiry(combat, time, effect));
            }

            public void UnscheduleEffectExpiry(CombatUnitEffect effect)
            {
                // Effect expiries are removed silently; they never raise a Combat event.
                UnscheduleActions(a => a.type == ScheduledAction.Type.EffectExpiry && a.effect == effect);
            }

            /// <summary>
            /// A retreat is due retreatTurns from now, read from the game rules and passed as the
            /// first CombatTime constructor argument. It is ordered like any other action and
            /// popped later by GetRetreat.
            /// </summary>
            public void ScheduleRetreat(CombatTeam team)
            {
                CombatTime time = combat.time + new CombatTime(combat.Game.Rules.retreatTurns, 0);
                ScheduleAction(ScheduledAction.Retreat(combat, time, team));
                combat.OnRetreatScheduled(time, team);
            }

            /// <summary>
            /// Walks backwards so RemoveAt doesn't shift entries that are still unchecked. Each
            /// action kind is matched by its own unit field, and only the power's own unit counts,
            /// not a combo link. Retreat actions have no case and are kept. An effect expiry is
            /// removed without an event.
            /// </summary>
            public void UnscheduleActionsForUnit(CombatUnit unit)
            {
                for(int i = scheduledActions.Count - 1; i >= 0; --i)
                {
                    var action = scheduledActions[i];
                    switch(action.type)
                    {
                        case ScheduledAction.Type.PowerExecution:
                            // Inside the switch, continue moves on to the next loop index, so
                            // non-matching actions are left in place.
                            if(action.powerExecution.power.Unit != unit) { continue; }
                            scheduledActions.RemoveAt(i);
                            combat.OnPowerExecutionUnscheduled(action.time, action.powerExecution);
                            break;
                        case ScheduledAction.Type.PowerWarmup:
                            if (action.power.Unit != unit) { continue; }
                            scheduledActions.RemoveAt(i);
                            combat.OnPowerWarmupUnscheduled(action.time, action.power);
                            break;
                        case ScheduledAction.Type.PowerCooldown:
                            if (action.power.Unit != unit) { continue; }
                            scheduledActions.RemoveAt(i);
                            combat.OnPowerCooldownUnscheduled(action.time, action.power);
                            break;
                        case ScheduledAction.Type.UnitPreparation:
                            if (action.unit != unit) { continue; }
                            scheduledActions.RemoveAt(i);
                            combat.OnUnitPreparationUnscheduled(action.time, action.unit);
                            break;
                        case ScheduledAction.Type.EffectExpiry:
                            if(action.effect.Unit != unit) { continue; }
                            scheduledActions.RemoveAt(i);
                            break;
                    }
                }
            }

            /// <summary>
            /// The list is sorted, so checking index 0 is enough: the head is the earliest action,
            /// and it must also be due at exactly the current combat time.
            /// </summary>
            private bool HasScheduledActionNow(ScheduledAction.Type type) { return scheduledActions.Count > 0 && scheduledActions[0].type == type && scheduledActions[0].time == combat.time; }

            /// <summary>
            /// Finds the insert point in a linear scan. It skips every action that is earlier, or
            /// at the same time with a lower type value. At equal time and type, the new action
            /// goes after the existing ones unless the tiebreaker picks one. For example, with
            /// [PlayerA, EnemyB] as executions at time T, adding PlayerC with the enemy tiebreaker
            /// skips A, stops at B, and gives [A, C, B].
            /// </summary>
            private void ScheduleAction(ScheduledAction action, Func<ScheduledAction, bool> tiebreaker = null)
            {
                int i = 0, n = scheduledActions.Count;
                for (; i < n; ++i)
                {
                    if (action.time == scheduledActions[i].time)
                    {
                        if(action.type == scheduledActions[i].type)
                        {
                            if (tiebreaker != null && tiebreaker(scheduledActions[i])) { break; }
                            continue;
                        }

                        // A lower type value is handled first at equal times. A higher one falls
                        // through to the time check below, which is false here, so the scan moves
                        // on.
                        if (action.type < scheduledActions[i].type) { break; }
                    }

                    if (action.time < scheduledActions[i].time) { break; }
                }

                // If no break happened, i equals n, so the action is appended at the end.
                scheduledActions.Insert(i, action);
            }

            /// <summary>
            /// Scans backwards so removing an entry doesn't skip the next one. The callback runs
            /// after each removal with the removed action.
            /// </summary>
            private void UnscheduleActions(Func<ScheduledAction, bool> predicate, Action<ScheduledAction> callback = null)
            {
                for(int i = scheduledActions.Count - 1; i >= 0; --i)
                {
                    var action = scheduledActions[i];
                    if(predicate(action))
                    {
                        scheduledActions.RemoveAt(i);
                        if(callback != null) { callback(action); }
                    }
                }
            }

            private ScheduledAction PeekNextAction() { return scheduledActions[0]; }
            /// <summary>
            /// Removes and returns index 0. It throws on an empty list, which is why callers check
            /// a Has method first.
            /// </summary>
            private ScheduledAction GetNextAction()
            {
                var scheduledAction = scheduledActions[0];
                scheduledActions.RemoveAt(0);
                return scheduledAction;
            }

            /// <summary>
            /// Returns the first index in schedule order whose action matches the predicate, or -1.
            /// </summary>
            private int FindActionIndex(Func<ScheduledAction, bool> predicate)
            {
                for (int i = 0, n = scheduledActions.Count; i < n; ++i)
                {
                    if (predicate(scheduledActions[i])) { return i; }
                }

                return -1;
            }

            /// <summary>
            /// Throws when nothing matches, so every Find method built on it requires the action to
            /// exist.
            /// </summary>
            private ScheduledAction FindAction(Func<ScheduledAction, bool> predicate)
            {
                var index = FindActionIndex(predicate);
                if (index >= 0)
                {
                    return scheduledActions[index];
                }

                throw new UnityException("Couldn't find a valid action.");
            }

            /// <summary>
            /// True for a power execution owned by the unit, or one whose combo link belongs to the
            /// unit. This lets a combo execution be found or rescheduled through either
            /// participant.
            /// </summary>
            private bool PredicateForPowerExecution(ScheduledAction action, CombatUnit unit)
            {
                if (action.type == ScheduledAction.Type.PowerExecution)
                {
                    if (action.powerExecution.power.Unit == unit) { return true; }
                    if (action.powerExecution.comboLink != null && action.powerExecution.comboLink.Unit == unit) { return true; }
                }

                return false;
            }

            private Combat combat;
            /// <summary>
            /// Kept in schedule order by ScheduleAction. Removals keep the order, and new entries
            /// must go through ScheduleAction.
            /// </summary>
            private List<ScheduledAction> scheduledActions;
        }
    }
}
