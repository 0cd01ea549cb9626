/*
 * Combat bookkeeping for teams, time and units. CombatTeam declares a team dead once no unit has
 * health left, and passes each unit's health, energy and time-damage events to its handlers.
 * CombatTime is a value type holding rounds plus leftover seconds, carried against ROUND_DURATION.
 * CombatUnit runs one unit's part in a fight: SchedulePower turns a usable power into a
 * CombatPowerExecution at combat.time plus a speed-based delay, sets the interrupt threshold and
 * moves the unit (and any combo partner) to Executing. Unschedule, Replace, retreat and death undo
 * or swap that entry in combat.schedule and combat.pendingPowerCosts, and every State change is
 * reported through combat.OnUnitStateChanged.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

namespace Peltetix.SRRW.Engine
{
    public partial class Combat : GameElement
    {
        public partial class CombatTeam : GameElement
        {
            /// <summary>
            /// Only CurrentHealth is checked: a team whose units all have health at or below zero
            /// counts as dead. An empty units list also counts as dead.
            /// </summary>
            private void CheckTeamDeath()
            {
                var allUnitsDeadOrUncontrolled = true;
                // Stops at the first unit with positive health, because one survivor is enough to
                // keep the team alive.
                for (var i = 0; i < units.Count; i++)
                {
                    var unit = units[i];
                    if (unit.Unit.CurrentHealth > 0)
                    {
                        allUnitsDeadOrUncontrolled = false;
                        break;
                    }
                }

                if (allUnitsDeadOrUncontrolled)
                {
                    // teamDeathTriggered makes combat.OnTeamKilled fire at most once per team,
                    // however many later health changes call this again.
                    if (!teamDeathTriggered)
                    {
                        teamDeathTriggered = true;
                        combat.OnTeamKilled(this);
                    }
                }
            }

            private void OnUnitCurrentHealthChanged(Unit unit, float previousHealth, float currentHealth)
            {
                // The handler receives the plain Unit, so the team's CombatUnit is looked up by
                // unit.ID; CombatUnit is built with that same ID as its element ID.
                OnUnitHealthChanged(units[unit.ID], previousHealth, currentHealth);
            }

            private void OnUnitCurrentEnergyChanged(Unit unit, float previousEnergy, float currentEnergy)
            {
                OnUnitEnergyChanged(units[unit.ID], previousEnergy, currentEnergy);
            }

            private void OnBrokeTimeDamageThreshold(CombatUnit unit)
            {
                OnUnitBrokeTimeDamageThreshold(unit);
            }
        }

        /// <summary>
        /// Ordering and equality compare rounds first, then seconds, so both assume seconds are
        /// carried by Correct; the Rounds setter skips that step.
        /// </summary>
        public struct CombatTime : IComparable<CombatTime>
        {
            /// <summary>
            /// Shared zero time; GetRecoveryTime's non-recovering result equals it.
            /// </summary>
            public static readonly CombatTime Zero;

            private int rounds;
            private int seconds;

            /// <summary>
            /// Correct runs after both fields are set. With a round length of 10, (1, 25) is stored
            /// as (3, 5).
            /// </summary>
            public CombatTime(int rounds, int seconds)
            {
                this.rounds = rounds;
                this.seconds = seconds;
                Correct();
            }

            /// <summary>
            /// Unlike Seconds, setting Rounds does not run Correct, because changing whole rounds
            /// alone cannot push seconds out of range.
            /// </summary>
            public int Rounds
            {
                get { return rounds; }
                set { rounds = value; }
            }

            public int Seconds
            {
                get { return seconds; }
                set
                {
                    seconds = value;
                    Correct();
                }
            }

            /// <summary>
            /// Folds the whole time into total seconds and rebuilds it, with seconds forced into
            /// the range 0 to ROUND_DURATION - 1 by adding ROUND_DURATION before the second modulo.
            /// Rounds is the truncated quotient.
            /// </summary>
            public CombatTime PositiveModulo
            {
                get
                {
                    var totalSeconds = seconds + rounds * ROUND_DURATION;
                    var r = totalSeconds / ROUND_DURATION;
                    var s = ((totalSeconds % ROUND_DURATION) + ROUND_DURATION) % ROUND_DURATION;
                    return new CombatTime(r, s);
                }
            }

            public bool IsLessThanOrEqualToZero()
            {
                return rounds <= 0 && seconds <= 0;
            }

            public int TotalSeconds()
            {
                return rounds * ROUND_DURATION + seconds;
            }

            /// <summary>
            /// Any leftover positive seconds count as a started round: (2, 0) gives 2 and (2, 3)
            /// gives 3. Negative seconds add nothing.
            /// </summary>
            public int CeilToRounds()
            {
                return rounds + (seconds > 0 ? 1 : 0);
            }

            public override string ToString()
            {
                return $"R:{rounds} S:{seconds}";
            }

            public bool Equals(CombatTime time)
            {
                return rounds == time.rounds && seconds == time.seconds;
            }

            public override bool Equals(object obj)
            {
                return obj is CombatTime && Equals((CombatTime) obj);
            }

            /// <summary>
            /// Hashes the total seconds, so values that Equals treats as equal always share a hash.
            /// </summary>
            public override int GetHashCode()
            {
                return TotalSeconds().GetHashCode();
            }

            public int CompareTo(CombatTime other)
            {
                return rounds == other.rounds ? seconds.CompareTo(other.seconds) : rounds.CompareTo(other.rounds);
            }

            public static bool operator ==(CombatTime lhs, CombatTime rhs)
            {
                return lhs.Equals(rhs);
            }

            public static bool operator !=(CombatTime lhs, CombatTime rhs)
            {
                return !lhs.Equals(rhs);
            }

            /// <summary>
            /// Lexicographic test: rounds decide unless equal, then seconds break the tie. The
            /// other three comparison operators follow the same pattern.
            /// </summary>
            public static bool operator <(CombatTime lhs, CombatTime rhs)
            {
                if (lhs.rounds < rhs.rounds)
                    return true;
                return lhs.rounds > rhs.rounds ? false : lhs.seconds < rhs.seconds;
            }

            public static bool operator <=(CombatTime lhs, CombatTime rhs)
            {
                if (lhs.rounds < rhs.rounds)
                    return true;
                return lhs.rounds > rhs.rounds ? false : lhs.seconds <= rhs.seconds;
            }

            public static bool operator >(CombatTime lhs, CombatTime rhs)
            {
                if (lhs.rounds > rhs.rounds)
                    return true;
                return lhs.rounds < rhs.rounds ? false : lhs.seconds > rhs.seconds;
            }

            public static bool operator >=(CombatTime lhs, CombatTime rhs)
            {
                if (lhs.rounds > rhs.rounds)
                    return true;
                return lhs.rounds < rhs.rounds ? false : lhs.seconds >= rhs.seconds;
            }

            /// <summary>
            /// Adds field by field, then the constructor carries any overflow of seconds into
            /// rounds.
            /// </summary>
            public static CombatTime operator +(CombatTime lhs, CombatTime rhs)
            {
                return new CombatTime(lhs.rounds + rhs.rounds, lhs.seconds + rhs.seconds);
            }

            /// <summary>
            /// The int is wrapped as (0, seconds), which Correct already splits into rounds before
            /// the addition. With a round length of 10, (1, 8) + 5 becomes (1, 8) + (0, 5), which
            /// is (2, 3).
            /// </summary>
            public static CombatTime operator +(CombatTime time, int seconds)
            {
                return time + new CombatTime(0, seconds);
            }

            /// <summary>
            /// Borrows one round when lhs has fewer seconds. lhs is a struct parameter, so the
            /// caller's value is not changed. With a round length of 10, (3, 2) - (1, 5) borrows to
            /// (2, 12) and gives (1, 7), i.e. 32 - 15 = 17 seconds.
            /// </summary>
            public static CombatTime operator -(CombatTime lhs, CombatTime rhs)
            {
                if (lhs.seconds < rhs.seconds)
                {
                    --lhs.rounds;
                    lhs.seconds += ROUND_DURATION;
                }

                return new CombatTime(lhs.rounds - rhs.rounds, lhs.seconds - rhs.seconds);
            }

            public static CombatTime operator -(CombatTime time, int seconds)
            {
                return time - new CombatTime(0, seconds);
            }

            /// <summary>
            /// Carries seconds into rounds so that most values keep 0 &lt;= seconds &lt;
            /// ROUND_DURATION.
            /// </summary>
            private void Correct()
            {
                // Non-negative seconds only need their whole rounds moved out, e.g. 25 seconds at
                // a round length of 10 adds 2 rounds and leaves 5.
                if (seconds >= 0)
                {
                    rounds += seconds / ROUND_DURATION;
                    seconds %= ROUND_DURATION;
                }
                else
                {
                    // Negative seconds are folded into one total and split again. C# division
                    // truncates toward zero, so (2, -5) at a round length of 10 gives a total of
                    // 15, which becomes (1, 5).
                    var timeInSeconds = rounds * ROUND_DURATION + seconds;
                    rounds = timeInSeconds / ROUND_DURATION;
                    seconds = timeInSeconds % ROUND_DURATION;
                }
            }

            static CombatTime()
            {
                Zero = new CombatTime(0, 0);
            }
        }

        public partial class CombatUnit : GameElement
        {
            /// <summary>
            /// References fixed by the constructor or by Load; the State setter reads team and
            /// combat, so both must be set before any state change.
            /// </summary>
            private Combat combat;
            private Unit unit;
            private CombatTeam team;
            private Position position;

            private UnitState state;
            private bool susceptibleToFirstStrike;
            private int numPowersUsed;
            /// <summary>
            /// Powers are keyed by the underlying Power ID, as are the three auto-power lists, so
            /// one entry exists per distinct power.
            /// </summary>
            private GameElementCollection<CombatUnitPower> powers;
            private GameElementCollection<CombatUnitEffect> effects;
            private GameElementCollection<CombatUnitEffect> energyEffects;

            private CombatPowerExecution currentPowerExecution;
            /// <summary>
            /// totalInterruptThreshold is the current power's full threshold. interruptThreshold is
            /// what remains after damage carried over from the last power, and
            /// previousInterruptDamage is that carried damage.
            /// </summary>
            private float totalInterruptThreshold;
            private float interruptThreshold;
            private float previousInterruptDamage;
            private bool wasInterrupted;
            private int currentStagger;

            /// <summary>
            /// Each triggered flag makes its auto-power list fill only once per combat unit. The
            /// matching list is then drained one entry at a time by GetNextAuto...PowerExecution.
            /// </summary>
            private bool triggeredAutoStartPowers;
            private GameElementCollection<CombatUnitPower> autoStartPowers;
            private bool triggeredAutoEndPowers;
            private GameElementCollection<CombatUnitPower> autoEndPowers;
            private bool triggeredAutoDeathPowers;
            private GameElementCollection<CombatUnitPower> autoDeathPowers;
            private bool killerAdversaryChatterTriggered;
            private EventStage powerExecutionChatter;

            /// <summary>
            /// Starts with an empty handler so the event can be raised without a null check.
            /// </summary>
            public event Action<CombatUnit> OnBrokeTimeDamageThreshold = p => { };


            /// <summary>
            /// combat, unit and team are assigned first because OnUnitPowerAdded and the State
            /// setter below read them. Event hookup comes after the fields are ready so no handler
            /// sees a half-built unit.
            /// </summary>
            public CombatUnit(Combat combat, Unit unit, CombatTeam team, Position position) : base(combat, unit.ID)
            {
                this.combat = combat;
                this.unit = unit;
                this.team = team;
                this.position = position;

                powers = new GameElementCollection<CombatUnitPower>(p => p.Power.Power.ID);
                for (int i = 0, icnt = unit.Powers.Count; i < icnt; ++i)
                {
                    OnUnitPowerAdded(unit.Powers[i]);
                }

                effects = new GameElementCollection<CombatUnitEffect>(e => e.Effect.ID);
                energyEffects = new GameElementCollection<CombatUnitEffect>(e => e.Effect.ID);

                susceptibleToFirstStrike = true;
                autoStartPowers = new GameElementCollection<CombatUnitPower>(p => p.Power.Power.ID);
                autoEndPowers = new GameElementCollection<CombatUnitPower>(p => p.Power.Power.ID);
                autoDeathPowers = new GameElementCollection<CombatUnitPower>(p => p.Power.Power.ID);

                currentStagger = unit.Stagger;

                // Units that enter combat with no health start Dead. The State setter also
                // notifies combat of that change.
                if (unit.CurrentHealth <= 0)
                {
                    State = UnitState.Dead;
                }

                // Subscribes to the Unit's power and energy events and marks it InCombat;
                // RefreshEnergyEffects then runs with subscriptions already in place.
                ConnectToUnit(unit);
                ConnectToCombat(combat);

                RefreshEnergyEffects();
            }

            /// <summary>
            /// Empty constructor for restoring from a save; Load fills every field afterwards.
            /// </summary>
            public CombatUnit(IGameContext context) : base(context)
            {

            }

            /// <summary>
            /// Restores each field from the save, then hooks up events again at the end, because
            /// event subscriptions are not part of the saved data.
            /// </summary>
            public override void Load(SRRWGameSave.GameElementSave save)
            {
                base.Load(save);
                var combatUnitSave = save as SRRWGameSave.CombatSave.CombatUnitSave;
                combat = combatUnitSave.LoadCombat();
                unit = combatUnitSave.LoadUnit();
                team = combatUnitSave.LoadTeam();
                position = combatUnitSave.LoadPosition();
                state = combatUnitSave.LoadState();
                susceptibleToFirstStrike = combatUnitSave.LoadSusceptibleToFirstStrike();
                numPowersUsed = combatUnitSave.LoadNumPowersUsed();
                powers = combatUnitSave.LoadPowers();
                effects = combatUnitSave.LoadEffects();
                energyEffects = combatUnitSave.LoadEnergyEffects();
                currentPowerExecution = combatUnitSave.LoadCurrentPowerExecution();
                totalInterruptThreshold = combatUnitSave.LoadTotalInterruptThreshold();
                interruptThreshold = combatUnitSave.LoadInterruptThreshold();
                previousInterruptDamage = combatUnitSave.LoadPreviousInterruptDamage();
                triggeredAutoStartPowers = combatUnitSave.LoadTriggeredAutoStartPowers();
                autoStartPowers = combatUnitSave.LoadAutoStartPowers();
                triggeredAutoEndPowers = combatUnitSave.LoadTriggeredAutoEndPowers();
                autoEndPowers = combatUnitSave.LoadAutoEndPowers();
                triggeredAutoDeathPowers = combatUnitSave.LoadTriggeredAutoDeathPowers();
                autoDeathPowers = combatUnitSave.LoadAutoDeathPowers();
                killerAdversaryChatterTriggered = combatUnitSave.LoadKillerAdversaryChatterTriggered();
                powerExecutionChatter = combatUnitSave.LoadPowerExecutionChatter();
                currentStagger = combatUnitSave.LoadCurrentStagger();


                ConnectToUnit(unit);
                ConnectToCombat(combat);
            }

            /// <summary>
            /// Writes the same fields that Load reads, one call per field, through the
            /// CombatUnitSave type.
            /// </summary>
            public override void Save(SRRWGameSave.GameElementSave save)
            {
                base.Save(save);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SaveCombat(combat);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SaveUnit(unit);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SaveTeam(team);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SavePosition(position);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SaveState(state);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SaveSusceptibleToFirstStrike(susceptibleToFirstStrike);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SaveNumPowersUsed(numPowersUsed);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SavePowers(powers);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SaveEffects(effects);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SaveEnergyEffects(energyEffects);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SaveCurrentPowerExecution(currentPowerExecution);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SaveTotalInterruptThreshold(totalInterruptThreshold);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SaveInterruptThreshold(interruptThreshold);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SavePreviousInterruptDamage(previousInterruptDamage);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SaveTriggeredAutoStartPowers(triggeredAutoStartPowers);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SaveAutoStartPowers(autoStartPowers);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SaveTriggeredAutoEndPowers(triggeredAutoEndPowers);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SaveAutoEndPowers(autoEndPowers);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SaveTriggeredAutoDeathPowers(triggeredAutoDeathPowers);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SaveAutoDeathPowers(autoDeathPowers);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SaveKillerAdversaryChatterTriggered(killerAdversaryChatterTriggered);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SavePowerExecutionChatter(powerExecutionChatter);
                (save as SRRWGameSave.CombatSave.CombatUnitSave).SaveCurrentStagger(currentStagger);
            }

            public Combat Combat => combat;
            public Unit Unit => unit;

            public CombatTeam Allies => team;

            /// <summary>
            /// Any unit not on the player team is treated as opposing the player team, and player
            /// units oppose the enemy team.
            /// </summary>
            public CombatTeam Opposition => IsPlayerUnit ? combat.enemyTeam : combat.playerTeam;

            public bool IsPlayerUnit => team == combat.playerTeam;

            public bool IsEnemyUnit => team == combat.enemyTeam;

            public bool SusceptibleToFirstStrike => susceptibleToFirstStrike;

            public int NumPowersUsed => numPowersUsed;

            /// <summary>
            /// Clamped at zero: with PowersPerTurn 2 and 3 powers used, the result is 0, not -1.
            /// </summary>
            public int NumPowersRemaining => Mathf.Max(unit.PowersPerTurn - numPowersUsed, 0);

            public GameElementCollection<CombatUnitPower>.ReadOnlyCollection Powers => powers.ReadOnly;

            public GameElementCollection<CombatUnitEffect>.ReadOnlyCollection Effects => effects.ReadOnly;

            public int CurrentStagger => currentStagger;

            public bool KillerAdversaryChatterTriggered
            {
                get => killerAdversaryChatterTriggered;
                set => killerAdversaryChatterTriggered = value;
            }

            public bool TriggeredAutoStartPowers => triggeredAutoStartPowers;

            public bool TriggeredAutoEndPowers => triggeredAutoEndPowers;

            public bool TriggeredAutoDeathPowers => triggeredAutoDeathPowers;

            public void TriggerAutoStartPowers()
            {
                TriggerAutoPowers(ref triggeredAutoStartPowers, unit.AutoStartPowers, autoStartPowers);
            }

            public void TriggerAutoEndPowers()
            {
                TriggerAutoPowers(ref triggeredAutoEndPowers, unit.AutoEndPowers, autoEndPowers);
            }

            public void TriggerAutoDeathPowers()
            {
                TriggerAutoPowers(ref triggeredAutoDeathPowers, unit.AutoDeathPowers, autoDeathPowers);
            }

            /// <summary>
            /// The flag is passed by ref so this one helper can set whichever of the three flags it
            /// was given. Once set, later calls return at once, even if the Unit's auto-power list
            /// has changed.
            /// </summary>
            private void TriggerAutoPowers(ref bool triggered, IReadOnlyList<Power> autoPowers,
                GameElementCollection<CombatUnitPower> autoPowerList)
            {
                if (triggered)
                {
                    return;
                }

                // Each listed Power gets a fresh UnitPower and CombatUnitPower bound to this
                // combat unit, appended in the Unit's list order.
                foreach (var autoPower in autoPowers)
                {
                    var unitPower = new UnitPower(unit, autoPower);
                    var combatUnitPower = new CombatUnitPower(combat, this, unitPower, true, null, null);
                    autoPowerList.Add(combatUnitPower);
                }
                triggered = true;
            }

            public CombatPowerExecution GetNextAutoStartPowerExecution()
            {
                return GetNextAutoPowerExecution(autoStartPowers);
            }

            public CombatPowerExecution GetNextAutoEndPowerExecution()
            {
                return GetNextAutoPowerExecution(autoEndPowers);
            }

            public CombatPowerExecution GetNextAutoDeathPowerExecution()
            {
                return GetNextAutoPowerExecution(autoDeathPowers);
            }

            /// <summary>
            /// Takes the first queued auto power (first in, first out), removes it, and wraps it
            /// with no target at the current combat time. Returns null once the list is empty, so
            /// callers can loop until null.
            /// </summary>
            private CombatPowerExecution GetNextAutoPowerExecution(GameElementCollection<CombatUnitPower> autoPowers)
            {
                if (autoPowers.Count > 0)
                {
                    var nextPower = autoPowers[0];
                    autoPowers.Remove(0);
                    return new CombatPowerExecution(combat, nextPower, null, combat.Time);
                }

                return null;
            }

            public Position Position => position;

            /// <summary>
            /// Depends on the declared order of Position values: anything up to A3, or from Z1
            /// through Z3, counts as front.
            /// </summary>
            public bool IsInFrontPosition => position <= Position.A3 || position >= Position.Z1 && position <= Position.Z3;

            /// <summary>
            /// The setter is private, so state changes go through the methods below.
            /// </summary>
            public UnitState State
            {
                get => state;
                private set
                {
                    // While the team is retreating, a request for Ready becomes Retreating, so no
                    // unit becomes ready to act during a retreat.
                    if (team.IsRetreating() && value == UnitState.Ready)
                    {
                        value = UnitState.Retreating;
                    }

                    // combat.OnUnitStateChanged runs only on a real change; setting the same state
                    // again is silent.
                    if (state != value)
                    {
                        var previousState = state;
                        state = value;
                        combat.OnUnitStateChanged(this, previousState, state);
                    }
                }
            }

            public CombatPowerExecution CurrentPowerExecution => currentPowerExecution;

            /// <summary>
            /// False when no power is executing, whatever the unit's other values.
            /// </summary>
            public bool IsInterruptable => currentPowerExecution != null && currentPowerExecution.power.Power.IsInterruptable;

            public float TotalInterruptThreshold => totalInterruptThreshold;

            public float RemainingInterruptThreshold => interruptThreshold;

            public bool WasInterrupted => wasInterrupted;

            /// <summary>
            /// guardians is appended to, not cleared, so callers reuse it only after clearing. Each
            /// guarding effect is looked up in this unit's effects by ID, and only living sources
            /// count.
            /// </summary>
            public bool IsGuarded(ref List<CombatUnit> guardians)
            {
                var guarded = false;
                for (int i = 0, icnt = unit.GuardingEffects.Count; i < icnt; ++i)
                {
                    var guardingEffect = effects[unit.GuardingEffects[i].ID];
                    if(guardingEffect.SourceUnit.State != UnitState.Dead)
                    {
                        guardians.Add(guardingEffect.SourceUnit);
                        guarded = true;
                    }
                }
                return guarded;
            }

            /// <summary>
            /// Reverse of IsGuarded: checks every other unit in unitList to see whether this unit
            /// is one of its living guardians. unitsGuarded is cleared first and then filled with
            /// those units.
            /// </summary>
            public bool IsGuardian(IEnumerable<CombatUnit> unitList, ref List<CombatUnit> unitsGuarded)
            {
                unitsGuarded.Clear();

                var isGuardian = false;
                var tempGuardians = new List<CombatUnit>();
                foreach (var unit in unitList)
                {
                    if(unit == this) continue;

                    tempGuardians.Clear();
                    if (unit.IsGuarded(ref tempGuardians) && tempGuardians.Contains(this))
                    {
                        unitsGuarded.Add(unit);
                        isGuardian = true;
                    }
                }

                return isGuardian;
            }

            /// <summary>
            /// Compares the squad of the power's owner with this team's squad: Ally powers match
            /// the same squad, Enemy powers match other squads, and any other hostility matches
            /// every unit.
            /// </summary>
            public bool MatchesPowerHostility(UnitPower power)
            {
                switch (power.Hostility)
                {
                    case Power.PowerHostility.Ally:
                        return power.Unit.Squad == team.Squad;

                    case Power.PowerHostility.Enemy:
                        return power.Unit.Squad != team.Squad;

                    default:
                        return true;
                }
            }

            /// <summary>
            /// A recovering unit is ready again at second 0 of the next round, e.g. combat time (4,
            /// 7) gives (5, 0). Other states give a zero time.
            /// </summary>
            public CombatTime GetRecoveryTime()
            {
                if (State == UnitState.Recovering)
                {
                    return new CombatTime(combat.time.Rounds + 1, 0);
                }
                return new CombatTime(0, 0);
            }

            /// <summary>
            /// Needs this unit Ready, the power in this unit's own list, and the power usable;
            /// otherwise nothing changes and false is returned.
            /// </summary>
            public bool SchedulePower(CombatUnitPower power, CombatUnit target = null)
            {
                if (State == UnitState.Ready && powers.Has(power) && power.IsUsable())
                {
                    // A secondary combo unit is redirected to the linked power. From here on
                    // power.Unit, not this, is the unit that executes, which is why the fields
                    // below are set through power.Unit.
                    if(power.Power.IsComboPower && power.Power.IsSecondaryComboUnit())
                    {
                        power = power.FindComboLink();
                    }
                    var powerExecution = new CombatPowerExecution(combat, power, target, combat.time);
                    // Delay in seconds is ExecutionTime / Speed * 100, rounded, but never below
                    // ExecutionMin. For example 1.5 / 1.2 * 100 = 125, and an ExecutionMin of 150
                    // raises it to 150.
                    var secondDelay = Mathf.Max(Mathf.RoundToInt((power.Power.ExecutionTime / power.Unit.Unit.Speed) * 100), power.Power.ExecutionMin);
                    var scheduleTime = combat.time + secondDelay;
                    // A negative delay would put the execution before now, so the schedule time is
                    // clamped to the current combat time.
                    if(scheduleTime < combat.time)
                    {
                        scheduleTime = combat.time;
                    }

                    power.Unit.currentPowerExecution = powerExecution;
                    power.Unit.totalInterruptThreshold = power.Power.InterruptThreshold;
                    // Carried interrupt damage decays by the power's retained percentage and is
                    // floored: 37 damage at 50% retained becomes 18.
                    power.Unit.previousInterruptDamage = Mathf.Floor(power.Unit.previousInterruptDamage *
                                                                     (power.Power.InterruptDamagePercentRetained * .01f));
                    // Carried damage lowers the threshold but never below 1. A threshold of 40
                    // with 18 carried leaves 22, and 50 carried leaves 1.
                    if (power.Unit.totalInterruptThreshold > 0 && power.Unit.previousInterruptDamage > 0)
                    {
                        power.Unit.interruptThreshold = Mathf.Max(power.Unit.totalInterruptThreshold - power.Unit.previousInterruptDamage, 1f);
                    } else
                    {
                        power.Unit.interruptThreshold = power.Unit.totalInterruptThreshold;
                    }

                    // The execution and thresholds are set before the state change, so handlers of
                    // OnUnitStateChanged already see them.
                    power.Unit.State = UnitState.Executing;

                    // Free powers do not count toward the per-turn limit in NumPowersRemaining.
                    if(!power.Power.FreePower)
                    {
                        power.Unit.numPowersUsed++;
                    }

                    // The combo partner shares the same execution object and gets the same
                    // threshold, carried-damage and use-count handling, so an interrupt or
                    // unschedule can reach both units.
                    if(power.Power.IsComboPower)
                    {
                        var secondaryUnit = power.GetComboPartner();
                        secondaryUnit.currentPowerExecution = powerExecution;
                        secondaryUnit.totalInterruptThreshold = power.Power.InterruptThreshold;
                        secondaryUnit.previousInterruptDamage = Mathf.Floor(secondaryUnit.previousInterruptDamage *
                                                                         (power.Power.InterruptDamagePercentRetained * .01f));
                        if (secondaryUnit.totalInterruptThreshold > 0 && secondaryUnit.previousInterruptDamage > 0)
                        {
                            secondaryUnit.interruptThreshold = Mathf.Max(secondaryUnit.totalInterruptThreshold - secondaryUnit.previousInterruptDamage, 1f);
                        } else
                        {
                            secondaryUnit.interruptThreshold = secondaryUnit.totalInterruptThreshold;
                        }
                        secondaryUnit.State = UnitState.Executing;
                        if(!power.Power.FreePower)
                        {
                            secondaryUnit.numPowersUsed++;
                        }
                    }

                    // Hands the execution to the combat schedule at the computed time only after
                    // both units are fully set up.
                    combat.schedule.SchedulePowerExecution(scheduleTime, powerExecution);

                    return true;
                }

                return false;
            }

            /// <summary>
            /// Works only while Executing and only if the schedule still holds an execution for
            /// this unit; returns true just when one was removed.
            /// </summary>
            public bool UnschedulePowerExecution()
            {
                if (State == UnitState.Executing)
                {
                    var powerExecution = combat.schedule.FindPowerExecution(this);
                    if (powerExecution != null)
                    {
                        // Player units get a full undo: both combo units go back to Ready and a
                        // non-free power's use is refunded before the entry and its pending cost
                        // are removed.
                        if (IsPlayerUnit)
                        {
                            if(powerExecution.power.Power.IsComboPower)
                            {
                                var otherUnit = powerExecution.GetOtherUnitInCombo(this);
                                otherUnit.State = UnitState.Ready;
                                if(!powerExecution.power.Power.FreePower)
                                {
                                    otherUnit.numPowersUsed -= 1;
                                }
                            }
                            State = UnitState.Ready;
                            if(!powerExecution.power.Power.FreePower)
                            {
                                numPowersUsed -= 1;
                            }
                            combat.schedule.UnschedulePowerExecution(powerExecution);
                            combat.pendingPowerCosts.Remove(powerExecution.power);
                        }
                        else
                        {
                            // Enemy units get no refund: a combo partner is interrupted, the entry
                            // and its cost are dropped, and this unit goes to Recovering instead
                            // of Ready.
                            if(powerExecution.power.Power.IsComboPower)
                            {
                                InterruptComboPartner();
                            }
                            combat.schedule.UnschedulePowerExecution(powerExecution);
                            combat.pendingPowerCosts.Remove(powerExecution.power);
                            State = UnitState.Recovering;
                        }

                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Swaps the executing power for another of this unit's usable powers, keeping the old
            /// target and scheduled time; state and use count are left as they are.
            /// </summary>
            public bool ReplacePowerExecution(CombatUnitPower power)
            {
                if(State == UnitState.Executing && powers.Has(power) && power.IsUsable() && currentPowerExecution != null)
                {
                    var newPowerExec = new CombatPowerExecution(combat, power, currentPowerExecution.target, combat.time);
                    // The scheduled time is read before the old entry is removed, since it cannot
                    // be looked up afterwards.
                    var powerExecTimes = combat.schedule.FindPowerExecutionTime(this);

                    if(currentPowerExecution.power.Power.IsComboPower)
                    {
                        InterruptComboPartner();
                    }

                    combat.schedule.UnschedulePowerExecution(currentPowerExecution);

                    currentPowerExecution = newPowerExec;
                    // The threshold is reset to the new power's full value; unlike SchedulePower,
                    // no carried damage is subtracted.
                    totalInterruptThreshold = power.Power.InterruptThreshold;
                    interruptThreshold = totalInterruptThreshold;
                    combat.schedule.SchedulePowerExecution(powerExecTimes, newPowerExec);
                    return true;
                }

                return false;
            }

            /// <summary>
            /// At most one pending on-death execution per unit: if one already exists for
            /// power.Unit, this request is ignored.
            /// </summary>
            public void QueueOnDeathPower(CombatUnitPower power)
            {
                for (int i = 0, icnt = combat.pendingOnDeathPowers.Count; i < icnt; ++i)
                {
                    if (combat.pendingOnDeathPowers[i].power.Unit == power.Unit)
                        return;
                }

                var deathPowerExec = new CombatPowerExecution(combat, power, null, combat.time);
                combat.pendingOnDeathPowers.Add(deathPowerExec);
            }

            /// <summary>
            /// Does nothing for a null or empty ID or when no chatter is generated. Otherwise the
            /// new stage replaces any stage already stored in powerExecutionChatter.
            /// </summary>
            public void QueuePowerExecutionChatter(Adversary.Adversary adversary, string chatterID)
            {
                if(!string.IsNullOrEmpty(chatterID))
                {
                    var chatter = Game.GenerateChatter(adversary, team.Squad?.CurrentMapSquadBehaviour, chatterID);
                    if(chatter != null)
                    {
                        var stage = new EventStage(Game.EventDirector, chatter, EventStage.EventPriority.InCombat);
                        powerExecutionChatter = stage;
                    }
                }
            }

            /// <summary>
            /// An executing player unit is first returned to Ready by the unschedule and then
            /// becomes Retreating. An executing enemy unit goes to Recovering and stays there.
            /// </summary>
            public void SetToRetreating()
            {
                if(State == UnitState.Executing)
                {
                    UnschedulePowerExecution();
                }
                if (State == UnitState.Ready)
                {
                    State = UnitState.Retreating;
                }
            }

            /// <summary>
            /// Does nothing while health is above zero, so the unit cannot be killed with health
            /// left.
            /// </summary>
            public void SetToDead()
            {
                if(unit.CurrentHealth <= 0f)
                {
                    if(State == UnitState.Executing && currentPowerExecution.power.Power.IsComboPower)
                    {
                        InterruptComboPartner();
                    }
                    // Removes effects[0] from both the Unit and this combat unit each pass. The
                    // loop ends because RemoveEffect takes the entry out of effects.
                    while(effects.Count > 0)
                    {
                        unit.RemoveEffect(effects[0].Effect);
                        RemoveEffect(effects[0].Effect.ID);
                    }

                    // Marked Dead before its scheduled actions are dropped and combat is told of
                    // the kill.
                    State = UnitState.Dead;
                    combat.schedule.UnscheduleActionsForUnit(this);
                    combat.OnUnitKilled(this);
                }
            }

            /// <summary>
            /// Only a Ready unit can wait; it moves to Waiting and combat is notified.
            /// </summary>
            public bool Wait()
            {
                if(State  == UnitState.Ready)
                {
                    State = UnitState.Waiting;
                    combat.OnUnitWaiting(this);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// interruptDamage is passed by ref and may come back scaled and rounded even when the
            /// result is false.
            /// </summary>
            public bool WillInterruptExecution(CombatPowerExecution powerExecution, ref float interruptDamage)
            {
                if(State != UnitState.Executing)
                {
                    return false;
                }
                if (IsInterruptable)
                {
                    // When this unit's own execution is scheduled after the incoming one, the
                    // damage is first scaled by the rules' unconsciousInterruptModifier
                    // percentage.
                    if(currentPowerExecution.scheduleTime > powerExecution.scheduleTime)
                    {
                        interruptDamage = interruptDamage * (Game.Rules.unconsciousInterruptModifier * .01f);
                    }
                    // InterruptDefense is a percentage reduction. 40 damage with 25 defense gives
                    // 30, and a remaining threshold of 29.6 rounds to 30, so the power is
                    // interrupted.
                    interruptDamage = Mathf.Round(interruptDamage * (1 - unit.InterruptDefense * .01f));
                    if (Mathf.Round(interruptThreshold) <= interruptDamage)
                    {
                        return true;
                    }
                }
                // A forceInterrupt power interrupts even a non-interruptable execution, unless the
                // unit or its current power is immune to that.
                if(powerExecution.power.Power.Power.PowerData.forceInterrupt
                    && !unit.IsImmuneToForceInterrupt
                    && !currentPowerExecution.power.Power.IsImmuneToForceInterrupt)
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Adds each effect's armor to the unit's current armor, subtracts ArmorWeaken, and
            /// caps the result at ArmorMax; there is no lower bound. For 10 + 5 + 3 - 4 = 14 with
            /// ArmorMax 12 the result is 12.
            /// </summary>
            public float CalculateCurrentArmorValue()
            {
                var armor = unit.CurrentArmor;
                effects.ForEach(e => armor += e.CurrentArmor);
                armor = Mathf.Min(armor - unit.ArmorWeaken, unit.ArmorMax);
                return armor;
            }

            /// <summary>
            /// Collects the tethered effects of every applied effect whose underlying Effect
            /// matches, in a new list that is empty when there is no match.
            /// </summary>
            public List<CombatUnitEffect> GetTetheredEffects(Effect effect)
            {
                var tetheredEffects = new List<CombatUnitEffect>();
                for (int i = 0, icnt = effects.Count; i < icnt; ++i)
                {
                    if(effects[i].Effect.Effect == effect)
                    {
                        effects[i].TetheredEffects.ForEach(e => tetheredEffects.Add(e));
                    }
                }
                return tetheredEffects;
            }

            /// <summary>
            /// Each call adds the handlers again, so calling it twice on one Unit without
            /// DisconnectFromUnit would run every handler twice.
            /// </summary>
            private void ConnectToUnit(Unit unit)
            {
                unit.OnPowerAdded += OnUnitPowerAdded;
                unit.OnPowerRemoved += OnUnitPowerRemoved;
                unit.OnCurrentEnergyChanged += OnUnitCurrentEnergyChanged;
                unit.OnEnergyTypeChanged += OnUnitEnergyTypeChanged;
                unit.InCombat = true;
            }

            /// <summary>
            /// Removes the handlers that ConnectToUnit added, so the Unit stops sending power and
            /// energy events to this combat unit.
            /// </summary>
            private void DisconnectFromUnit(Unit unit)
            {
                unit.OnPowerAdded -= OnUnitPowerAdded;
                unit.OnPowerRemoved -= OnUnitPowerRemoved;
                unit.OnCurrentEnergyChanged -= OnUnitCurrentEnergyChanged;
                unit.OnEnergyTypeChanged -= OnUnitEnergyTypeChanged;
            }
        }
    }
}
