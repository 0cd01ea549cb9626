/*
 * Runs a combat as a pull-based event loop. A caller asks GetNextCombatEvent for the single next
 * event, then passes that same instance to ProcessCombatEvent, which runs it and clears the cached
 * slot so the next call picks again. The picker walks a fixed priority ladder over shared queues
 * and flags, and when nothing else is due it advances time. Power executions go through
 * DoPowerExecution, which may put a trigger event ahead of the execute event, and
 * HandlePowerResults fans their results out to the combat's On* events. Other helpers spawn units
 * with their effects, find move, summon and close-range positions, and cancel effects after
 * combat.
 */
namespace Peltetix.SRRW.Engine
{
    using Data;
    using static Power;
    using static Effect;
    using Camaraderie;
    using System;
    using System.Collections.Generic;

    public partial class Combat : GameElement
    {
        /// <summary>
        /// Returns the one event the combat should process next, choosing from a fixed priority
        /// order in which earlier checks always win. The result is cached in nextEvent, so repeated
        /// calls return the same instance until ProcessCombatEvent consumes it. Most branches set
        /// nextEvent and return at once, so one call yields at most one event and the rest of the
        /// ladder is re-evaluated on the next call.
        /// </summary>
        public CombatEvent GetNextCombatEvent()
        {
            // A cached event that has not been processed yet is returned unchanged, so asking
            // twice is harmless.
            if (nextEvent != null)
            {
                return nextEvent;
            }

            // This is the execute event that DoPowerExecution held back behind a pre-execution
            // trigger. It is released on the call after that trigger has been processed, ahead of
            // everything else.
            if (pendingExecutePowerEvent != null)
            {
                nextEvent = pendingExecutePowerEvent;
                pendingExecutePowerEvent = null;

                return nextEvent;
            }

            // On-death powers are taken first in, first out, one per call. DoPowerExecution fills
            // nextEvent, which is why nextEvent is returned rather than a local.
            if (pendingOnDeathPowers.Count > 0)
            {
                CombatPowerExecution onDeathPowerExecution = pendingOnDeathPowers[0];
                pendingOnDeathPowers.Remove(onDeathPowerExecution);
                DoPowerExecution(onDeathPowerExecution);
                return nextEvent;
            }

            // Collects units whose health has reached zero but whose state is not yet Dead. If an
            // earlier branch below returns, this list is thrown away and rebuilt on the next call,
            // so a death is not lost by being deferred.
            List<CombatUnit> deadUnits = new List<CombatUnit>();
            for (int i = 0, count = units.Count; i < count; i++)
            {
                if (units[i].Unit.CurrentHealth <= 0f && units[i].State != CombatUnit.UnitState.Dead)
                {
                    deadUnits.Add(units[i]);
                }
            }

            // Arms each unit's automatic death and start powers once, guarded by the Triggered
            // flags. Units that are dying, suicided or already dead get death powers, and units in
            // the Ready state get start powers.
            foreach (CombatUnit unit in units)
            {
                if (!unit.TriggeredAutoDeathPowers
                    && (unit.State == CombatUnit.UnitState.Dying
                        || unit.State == CombatUnit.UnitState.Suicided
                        || unit.State == CombatUnit.UnitState.Dead))
                {
                    unit.TriggerAutoDeathPowers();
                }

                if (!unit.TriggeredAutoStartPowers
                    && unit.State == CombatUnit.UnitState.Ready)
                {
                    unit.TriggerAutoStartPowers();
                }
            }

            // Walks every unit, not only the ones collected above, and runs the first pending
            // automatic death power found. Death powers resolve before any start power is
            // considered.
            foreach (CombatUnit deadUnit in units)
            {
                CombatPowerExecution autoDeathPowerExecution = deadUnit.GetNextAutoDeathPowerExecution();
                if (autoDeathPowerExecution != null)
                {
                    DoPowerExecution(autoDeathPowerExecution);
                    return nextEvent;
                }
            }

            // Automatic start powers come only after no unit has a death power pending, again one
            // execution per call.
            foreach (CombatUnit combatUnit in units)
            {
                CombatPowerExecution autoStartPowerExecution = combatUnit.GetNextAutoStartPowerExecution();
                if (autoStartPowerExecution != null)
                {
                    DoPowerExecution(autoStartPowerExecution);
                    return nextEvent;
                }
            }

            // Rewards are gathered from every enemy unit into three parallel lists that share one
            // index per unit. The lists are created only when the first non-empty reward appears,
            // so a null list means no rewards are pending.
            List<CombatUnit> pendingRewardUnits = null;
            List<IReadOnlyList<ResourceCollection.ReadOnlyCollection>> pendingRewardResourceCollections = null;
            List<IReadOnlyList<int>> pendingRewardChances = null;
            foreach (CombatUnit unit in enemyTeam.Units)
            {
                // Each unit reports its reward collections together with a matching list of
                // chances. Only the collection count decides whether the unit takes part.
                unit.Unit.GetPendingResourceRewards(out IReadOnlyList<ResourceCollection.ReadOnlyCollection> unitRewardResourceCollections, out IReadOnlyList<int> unitRewardChances);
                if (unitRewardResourceCollections.Count > 0)
                {
                    if (pendingRewardUnits == null)
                    {
                        pendingRewardUnits = new List<CombatUnit>();
                        pendingRewardResourceCollections = new List<IReadOnlyList<ResourceCollection.ReadOnlyCollection>>();
                        pendingRewardChances = new List<IReadOnlyList<int>>();
                    }

                    pendingRewardUnits.Add(unit);
                    pendingRewardResourceCollections.Add(unitRewardResourceCollections);
                    pendingRewardChances.Add(unitRewardChances);
                }
            }

            // All enemy units with pending rewards are reported together in one event rather than
            // one event per unit.
            if (pendingRewardUnits != null)
            {
                nextEvent = new ResourceRewardsEvent(this, pendingRewardUnits, pendingRewardResourceCollections, pendingRewardChances);
                return nextEvent;
            }

            // Once the combat has finished, automatic end powers are armed only for units that are
            // still alive, meaning not dying, suicided or dead. Each unit is armed at most once,
            // guarded by TriggeredAutoEndPowers.
            if (finished)
            {
                foreach (CombatUnit unit in units)
                {
                    if (!unit.TriggeredAutoEndPowers
                        && unit.State != CombatUnit.UnitState.Dying
                        && unit.State != CombatUnit.UnitState.Suicided
                        && unit.State != CombatUnit.UnitState.Dead)
                    {
                        unit.TriggerAutoEndPowers();
                    }
                }
            }

            // End powers run one per call, in unit order, through the same pre-execution path as
            // other powers.
            foreach (CombatUnit unit in units)
            {
                CombatPowerExecution autoEndPowerExecution = unit.GetNextAutoEndPowerExecution();
                if (autoEndPowerExecution != null)
                {
                    DoPowerExecution(autoEndPowerExecution);
                    return nextEvent;
                }
            }

            // Adversary chatter applies only when the enemy squad has an adversary and the
            // end-of-combat line has not yet been queued. The flag is checked only here, so the
            // wipe checks inside can both fire in the same pass if both teams are empty.
            if (EnemyTeam.Squad.Adversary != null && !adversaryCombatEndTriggered)
            {
                if (!EnemyTeam.HasLivingUnits())
                {
                    adversaryCombatEndTriggered = true;
                    QueueAdversaryChatterEvent(Game.Rules.adversaryCombatDefeatChatter);
                }

                // When the player team is still alive, this else branch checks for new player
                // deaths. It uses the deadUnits list, so only units that hit zero health but are
                // not yet marked Dead count.
                if (!PlayerTeam.HasLivingUnits())
                {
                    adversaryCombatEndTriggered = true;
                    QueueAdversaryChatterEvent(Game.Rules.adversaryCombatVictoryChatter);
                }
                else
                {
                    bool playerUnitKilled = false;
                    foreach (CombatUnit deadUnit in deadUnits)
                    {
                        // KillerAdversaryChatterTriggered makes each fallen player unit count
                        // once, even though it stays in deadUnits across calls until its death
                        // event is processed. Several deaths in one pass queue a single chatter
                        // line.
                        if (deadUnit.IsPlayerUnit && !deadUnit.KillerAdversaryChatterTriggered)
                        {
                            deadUnit.KillerAdversaryChatterTriggered = true;
                            playerUnitKilled = true;
                        }
                    }

                    if (playerUnitKilled)
                    {
                        QueueAdversaryChatterEvent(Game.Rules.adversaryKilledPlayerUnitChatter);
                    }
                }
            }

            // Queued event triggers are consumed in first-in, first-out order, one per call.
            if (queuedEventTriggers.Count > 0)
            {
                var eventStage = queuedEventTriggers[0];
                queuedEventTriggers.Remove(eventStage);
                var eventTriggerEvent = new EventTriggerEvent(this, eventStage);
                nextEvent = eventTriggerEvent;

                return nextEvent;
            }

            // All units that reached zero health are reported in one death event. It comes after
            // auto-death powers, rewards and event triggers have drained.
            if (deadUnits.Count > 0)
            {
                var unitDeathEvent = new UnitDeathEvent(this, deadUnits);
                nextEvent = unitDeathEvent;

                return unitDeathEvent;
            }

            // Player and AI power choices are turned into scheduling events in arrival order. Each
            // scheduled power is also recorded in pendingPowerCosts, which is paid later as a
            // single PowerCostEvent once no team has ready units left to schedule.
            if (powerSchedulings.Count > 0)
            {
                var powerScheduling = powerSchedulings[0];
                powerSchedulings.RemoveAt(0);
                PowerSchedulingEvent powerSchedulingEvent = new PowerSchedulingEvent(this, powerScheduling.power, powerScheduling.target);
                nextEvent = powerSchedulingEvent;
                pendingPowerCosts.Add(powerScheduling.power);

                return nextEvent;
            }

            // Successful maneuvers queued by TriggerSuccessfulManeuver are reported one per call,
            // oldest first.
            if (pendingSuccessfulManeuvers.Count > 0)
            {
                SuccessfulManeuver succesfulManeuver = pendingSuccessfulManeuvers[0];
                pendingSuccessfulManeuvers.RemoveAt(0);
                nextEvent = new SuccessfulManeuverEvent(this, succesfulManeuver.maneuver, succesfulManeuver.card1, succesfulManeuver.card2);

                return nextEvent;
            }

            // From here the schedule is drained by kind, in this order: due power executions,
            // retreats, warmups, cooldowns and unit preparations. Each kind is tried only when
            // every earlier kind has nothing due.
            if (schedule.HasPowerExecution())
            {
                CombatPowerExecution powerExecution = schedule.GetPowerExecution();

                DoPowerExecution(powerExecution);

                return nextEvent;
            }

            if (schedule.HasRetreat())
            {
                var retreatingTeam = schedule.GetRetreat();
                var retreatEvent = new RetreatEvent(this, retreatingTeam);
                nextEvent = retreatEvent;

                return nextEvent;
            }

            if (schedule.HasPowerWarmup())
            {
                var power = schedule.GetPowerWarmup();
                var warmupPowerEvent = new WarmupPowerEvent(this, power);
                nextEvent = warmupPowerEvent;

                return nextEvent;
            }

            if (schedule.HasPowerCooldown())
            {
                var power = schedule.GetPowerCooldown();
                var cooldownPowerEvent = new CooldownPowerEvent(this, power);
                nextEvent = cooldownPowerEvent;

                return nextEvent;
            }

            if (schedule.HasUnitPreparation())
            {
                var unit = schedule.GetUnitPreparation();
                var unitPreparationEvent = new UnitPreparationEvent(this, unit);
                nextEvent = unitPreparationEvent;

                return nextEvent;
            }

            // Effect ticks are emitted while doEffectTicks is set. The flag is not cleared in this
            // method, so the tick event's processing must reset it, or this branch repeats.
            if (doEffectTicks)
            {
                var effectTicksEvent = new EffectTicksEvent(this);
                nextEvent = effectTicksEvent;

                return nextEvent;
            }

            // All expiries due now are bundled into one event.
            if (schedule.HasEffectExpiry())
            {
                var expiries = schedule.GetEffectExpiries();
                var expiryEvent = new EffectExpiryEvent(this, expiries);
                nextEvent = expiryEvent;

                return nextEvent;
            }

            // The same holds for nextRound: it is not cleared here, so the next-round event
            // returns while the flag stays set.
            if (nextRound)
            {
                var nextRoundEvent = new NextRoundEvent(this);
                nextEvent = nextRoundEvent;

                return nextEvent;
            }

            // Enemy units are scheduled before player units. An enemy team with an AI gets an AI
            // scheduling event, and one without gets the generic unit scheduling event used for
            // the player.
            if (enemyTeam.HasReadyUnits())
            {
                if (enemyTeam.AI != null)
                {
                    var scheduleEvent = new ScheduleAIEvent(this, enemyTeam);
                    nextEvent = scheduleEvent;
                }
                else
                {
                    var scheduleEvent = new ScheduleUnitsEvent(this, enemyTeam);
                    nextEvent = scheduleEvent;
                }

                return nextEvent;
            }

            // A ready player unit with no usable power would leave the player nothing to choose.
            // The first such unit, in team order, gets its own event before player scheduling is
            // offered. List.Find returns null when no element matches.
            foreach (CombatUnit unit in playerTeam.Units)
            {
                if (unit.State == CombatUnit.UnitState.Ready)
                {
                    if (unit.Powers.Find((p) => p.IsUsable()) == null)
                    {
                        var noActionForPlayerUnitEvent = new NoActionForPlayerUnitEvent(this, unit);
                        nextEvent = noActionForPlayerUnitEvent;

                        return nextEvent;
                    }
                }
            }

            // Player scheduling is offered only after the enemy has no ready units and every ready
            // player unit has at least one usable power.
            if (playerTeam.HasReadyUnits())
            {
                var scheduleEvent = new ScheduleUnitsEvent(this, playerTeam);
                nextEvent = scheduleEvent;

                return nextEvent;
            }

            // Costs for all powers scheduled since the last payment are settled in one event, only
            // after both teams have finished scheduling.
            if (pendingPowerCosts.Count > 0)
            {
                var powerCostEvent = new PowerCostEvent(this);
                nextEvent = powerCostEvent;

                return nextEvent;
            }

            // With nothing else to do, time advances to the end of the round or to the next
            // scheduled action, whichever is sooner. For example, with a round length of 10
            // seconds at second 4 and an action due in 2 seconds, duration starts at 6 and drops
            // to 2. With no scheduled actions it stays 6.
            int duration = ROUND_DURATION - time.Seconds;
            if (schedule.HasScheduledActions())
            {
                int secondsToNextAction = schedule.GetSecondsToNextAction();
                if (secondsToNextAction < duration)
                {
                    duration = secondsToNextAction;
                }
            }

            var advanceRoundEvent = new AdvanceRoundEvent(this, duration);
            nextEvent = advanceRoundEvent;

            return nextEvent;
        }

        /// <summary>
        /// Sets nextEvent for a power execution. The execute event is always built, but when the
        /// execution has a pre-execution event stage, that trigger is emitted first and the execute
        /// event is parked in pendingExecutePowerEvent. GetNextCombatEvent releases the parked
        /// event on the next call.
        /// </summary>
        private void DoPowerExecution(CombatPowerExecution powerExecution)
        {
            ExecutePowerEvent executePowerEvent = new ExecutePowerEvent(this, powerExecution);

            var eventStage = powerExecution.GetPreExecutionEvent();
            if (eventStage != null)
            {
                nextEvent = new EventTriggerEvent(this, eventStage);
                pendingExecutePowerEvent = executePowerEvent;
            }
            else
            {
                nextEvent = executePowerEvent;
            }
        }

        /// <summary>
        /// Runs an event only if it is the exact instance last handed out by GetNextCombatEvent,
        /// compared by reference. A stale or foreign event returns false and changes nothing.
        /// </summary>
        public bool ProcessCombatEvent(CombatEvent combatEvent)
        {
            if (nextEvent == combatEvent)
            {
                // nextEvent is cleared before Process runs, so a new pick can happen afterwards.
                // currentEvent exposes the running event only for the duration of Process.
                currentEvent = nextEvent;
                nextEvent = null;
                combatEvent.Process();
                currentEvent = null;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Queues the maneuver's adversary chatter at once. The maneuver itself waits in the
        /// pending list until GetNextCombatEvent reaches the maneuver stage.
        /// </summary>
        public void TriggerSuccessfulManeuver(CamaraderieManeuver maneuver, CamaraderieCard card1, CamaraderieCard card2)
        {
            QueueAdversaryChatterEvent(maneuver.ManeuverData.adversaryChatter);
            pendingSuccessfulManeuvers.Add(new SuccessfulManeuver(){maneuver = maneuver, card1 = card1, card2 = card2});
        }

        /// <summary>
        /// Returns only the processed list. Maneuvers that are still pending are not included,
        /// although HasCompletedManeuver counts them.
        /// </summary>
        public IReadOnlyList<SuccessfulManeuver> GetSuccessfulManeuvers()
        {
            return processedSuccessfulManeuvers;
        }

        public bool HasCompletedManeuver()
        {
            return pendingSuccessfulManeuvers.Count > 0 || processedSuccessfulManeuvers.Count > 0;
        }

        /// <summary>
        /// Player units are processed before enemy units, and OnPostCombatProcessed fires only
        /// after both teams are done.
        /// </summary>
        public void PostCombatProcessing()
        {
            playerTeam.Units.ForEach(PostCombatUnitProcessing);
            enemyTeam.Units.ForEach(PostCombatUnitProcessing);

            OnPostCombatProcessed.Invoke();
        }

        /// <summary>
        /// Each pass cancels whatever effect is currently first. The loop ends only when the
        /// OnEffectCancelled handlers take that entry out of unit.Effects, so a handler that leaves
        /// it in place makes this loop spin.
        /// </summary>
        private void PostCombatUnitProcessing(CombatUnit unit)
        {
            while (unit.Effects.Count > 0)
            {
                OnEffectCancelled.Invoke(unit, unit.Effects[0].Effect.Effect, 0);
            }

            // The side-wide effects passed to InitializeCombat are cancelled separately by side:
            // playerEffect for player units and enemyEffect for enemy units.
            if (playerEffect != null && unit.IsPlayerUnit)
            {
                OnEffectCancelled.Invoke(unit, playerEffect, 0);
            }

            if (enemyEffect != null && unit.IsEnemyUnit)
            {
                OnEffectCancelled.Invoke(unit, enemyEffect, 0);
            }

            // After the effects are cleared, the unit's energy is reset using its own combat-reset
            // amount and percentage.
            unit.Unit.ProcessEnergyReset(unit.Unit.EnergyCombatReset, unit.Unit.EnergyCombatResetPercent);
        }

        private void LoadData()
        {
            // Stores the rules' retreat warmup as a combat time; the first constructor argument is
            // 0.
            retreatWarmupTime = new CombatTime(0, Game.Rules.retreatWarmup);
        }

        /// <summary>
        /// Builds the combat state. The position table has to exist before any unit spawns, and
        /// both teams must be constructed before OnUnitSpawned is raised, because spawning looks up
        /// the opposing team's squad traits.
        /// </summary>
        private void InitializeCombat(Squad playerSquad, Squad enemySquad, Effect playerEffect, Effect enemyEffect)
        {
            units = new GameElementCollection<CombatUnit>();

            // Adds one null slot for each Position from A1 through Y3. SpawnCombatUnit then writes
            // unit IDs at index (int)position, which assumes the enum values in that range are
            // contiguous and start at zero.
            unitsByPosition = new List<string>();
            for (Position position = Position.A1; position <= Position.Y3; position++)
            {
                unitsByPosition.Add(null);
            }

            playerTeam = new CombatTeam(this, playerSquad, false);
            enemyTeam = new CombatTeam(this, enemySquad, true);

            // Units enter through the OnUnitSpawned event, the player's front row A1–A3 first and
            // then the back row B1–B3.
            OnUnitSpawned.Invoke(playerTeam, playerSquad.FrontTopUnit, Position.A1);
            OnUnitSpawned.Invoke(playerTeam, playerSquad.FrontMiddleUnit, Position.A2);
            OnUnitSpawned.Invoke(playerTeam, playerSquad.FrontBottomUnit, Position.A3);
            OnUnitSpawned.Invoke(playerTeam, playerSquad.BackTopUnit, Position.B1);
            OnUnitSpawned.Invoke(playerTeam, playerSquad.BackMiddleUnit, Position.B2);
            OnUnitSpawned.Invoke(playerTeam, playerSquad.BackBottomUnit, Position.B3);

            // The enemy side is announced in a different order: the back-middle unit at Y2 first,
            // then the front row Z1–Z3, then Y1 and Y3.
            OnUnitSpawned.Invoke(enemyTeam, enemySquad.BackMiddleUnit, Position.Y2);
            OnUnitSpawned.Invoke(enemyTeam, enemySquad.FrontTopUnit, Position.Z1);
            OnUnitSpawned.Invoke(enemyTeam, enemySquad.FrontMiddleUnit, Position.Z2);
            OnUnitSpawned.Invoke(enemyTeam, enemySquad.FrontBottomUnit, Position.Z3);
            OnUnitSpawned.Invoke(enemyTeam, enemySquad.BackTopUnit, Position.Y1);
            OnUnitSpawned.Invoke(enemyTeam, enemySquad.BackBottomUnit, Position.Y3);

            // The side-wide effect is applied to every unit present on that team after spawning,
            // with each unit as both target and source.
            if (playerEffect != null)
            {
                for (int i = 0, count = playerTeam.Units.Count; i < count; i++)
                {
                    OnEffectApplied.Invoke(playerTeam.Units[i], playerEffect, playerTeam.Units[i], null);
                }
            }

            if (enemyEffect != null)
            {
                for (int i = 0, count = enemyTeam.Units.Count; i < count; i++)
                {
                    OnEffectApplied.Invoke(enemyTeam.Units[i], enemyEffect, enemyTeam.Units[i], null);
                }
            }

            // The team-killed handler is attached last, after all spawns and effects for this
            // setup.
            OnTeamKilled += OnCombatTeamKilled;
        }

        /// <summary>
        /// Creates the combat unit, registers it in the unit list, and records its ID in the
        /// position slot, overwriting any earlier entry there. Effects are then applied in this
        /// order: the unit's initial effects, its own squad traits' effects, and then the opposing
        /// squad traits' opponent effects. Last, a preparation is scheduled at the current time.
        /// </summary>
        private CombatUnit SpawnCombatUnit(CombatTeam team, Unit unit, Position position)
        {
            CombatUnit combatUnit = new CombatUnit(this, unit, team, position);

            units.Add(combatUnit);
            unitsByPosition[(int)position] = combatUnit.ID;

            for (int i = 0, count = unit.InitialCombatEffects.Count; i < count; i++)
            {
                OnEffectApplied.Invoke(combatUnit, unit.InitialCombatEffects[i], combatUnit, null);
            }

            foreach (SquadTrait squadTrait in team.Squad.SquadTraits)
            {
                // Effect IDs that the game does not know are skipped without error.
                foreach (string effectID in squadTrait.SquadTraitData.squadCombatEffects)
                {
                    if (Game.HasEffect(effectID))
                    {
                        var effect = Game.GetEffect(effectID);
                        OnEffectApplied.Invoke(combatUnit, effect, combatUnit, null);
                    }
                }
            }

            // The opposing team is picked by comparing against playerTeam, so any team that is not
            // the player team is treated as the enemy side.
            foreach (SquadTrait squadTrait in (team == playerTeam ? enemyTeam : playerTeam).Squad.SquadTraits)
            {
                foreach (string effectID in squadTrait.SquadTraitData.opponentCombatEffects)
                {
                    if (Game.HasEffect(effectID))
                    {
                        var effect = Game.GetEffect(effectID);
                        OnEffectApplied.Invoke(combatUnit, effect, combatUnit, null);
                    }
                }
            }

            schedule.ScheduleUnitPreparation(time, combatUnit);

            return combatUnit;
        }

        /// <summary>
        /// A player wipe always sets Defeat, even after a victory was recorded. An enemy wipe sets
        /// Victory only if the combat has not already finished. For example, if the player team
        /// dies first and the enemy team afterwards, the result stays Defeat. finished is set in
        /// every case.
        /// </summary>
        private void OnCombatTeamKilled(CombatTeam team)
        {
            if (team == playerTeam)
            {
                result = ResultType.Defeat;
            }
            else if (team == enemyTeam && !finished)
            {
                result = ResultType.Victory;
            }

            finished = true;
        }

        /// <summary>
        /// Finds the cell a move would put the unit in. Forward goes from a back row to the front
        /// row of its own side (B to A for the player, Y to Z for the enemy), and Backward goes the
        /// reverse way. The same row index is tried first, then the middle, then the last one: row
        /// 1 tries 1, 2, 3; row 2 tries 2, 1, 3; row 3 tries 3, 2, 1. On failure it returns false
        /// and leaves position at the unit's current cell.
        /// </summary>
        private bool GetMovePosition(CombatUnit unit, Power.MoveType moveType, out Position position)
        {
            position = unit.Position;

            switch (moveType)
            {
                case Power.MoveType.Forward:
                {
                    switch (unit.Position)
                    {
                        // For example, a unit at B3 with A3 taken and A2 free moves to A2, and A1
                        // is never checked.
                        case Position.B1:
                            if (!HasUnitOccupyingPosition(Position.A1))
                            {
                                position = Position.A1;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.A2))
                            {
                                position = Position.A2;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.A3))
                            {
                                position = Position.A3;
                                return true;
                            }

                            return false;
                        case Position.B2:
                            if (!HasUnitOccupyingPosition(Position.A2))
                            {
                                position = Position.A2;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.A1))
                            {
                                position = Position.A1;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.A3))
                            {
                                position = Position.A3;
                                return true;
                            }

                            return false;
                        case Position.B3:
                            if (!HasUnitOccupyingPosition(Position.A3))
                            {
                                position = Position.A3;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.A2))
                            {
                                position = Position.A2;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.A1))
                            {
                                position = Position.A1;
                                return true;
                            }

                            return false;
                        case Position.Y1:
                            if (!HasUnitOccupyingPosition(Position.Z1))
                            {
                                position = Position.Z1;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.Z2))
                            {
                                position = Position.Z2;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.Z3))
                            {
                                position = Position.Z3;
                                return true;
                            }

                            return false;
                        case Position.Y2:
                            if (!HasUnitOccupyingPosition(Position.Z2))
                            {
                                position = Position.Z2;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.Z1))
                            {
                                position = Position.Z1;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.Z3))
                            {
                                position = Position.Z3;
                                return true;
                            }

                            return false;
                        case Position.Y3:
                            if (!HasUnitOccupyingPosition(Position.Z3))
                            {
                                position = Position.Z3;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.Z2))
                            {
                                position = Position.Z2;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.Z1))
                            {
                                position = Position.Z1;
                                return true;
                            }

                            return false;
                    }

                    // A Forward move from a cell that is already in the front row (A or Z) has no
                    // case above and fails here.
                    return false;
                }
                case Power.MoveType.Backward:
                {
                    switch (unit.Position)
                    {
                        case Position.A1:
                            if (!HasUnitOccupyingPosition(Position.B1))
                            {
                                position = Position.B1;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.B2))
                            {
                                position = Position.B2;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.B3))
                            {
                                position = Position.B3;
                                return true;
                            }

                            return false;
                        case Position.A2:
                            if (!HasUnitOccupyingPosition(Position.B2))
                            {
                                position = Position.B2;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.B1))
                            {
                                position = Position.B1;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.B3))
                            {
                                position = Position.B3;
                                return true;
                            }

                            return false;
                        case Position.A3:
                            if (!HasUnitOccupyingPosition(Position.B3))
                            {
                                position = Position.B3;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.B2))
                            {
                                position = Position.B2;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.B1))
                            {
                                position = Position.B1;
                                return true;
                            }

                            return false;
                        case Position.Z1:
                            if (!HasUnitOccupyingPosition(Position.Y1))
                            {
                                position = Position.Y1;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.Y2))
                            {
                                position = Position.Y2;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.Y3))
                            {
                                position = Position.Y3;
                                return true;
                            }

                            return false;
                        case Position.Z2:
                            if (!HasUnitOccupyingPosition(Position.Y2))
                            {
                                position = Position.Y2;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.Y1))
                            {
                                position = Position.Y1;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.Y3))
                            {
                                position = Position.Y3;
                                return true;
                            }

                            return false;
                        case Position.Z3:
                            if (!HasUnitOccupyingPosition(Position.Y3))
                            {
                                position = Position.Y3;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.Y2))
                            {
                                position = Position.Y2;
                                return true;
                            }

                            if (!HasUnitOccupyingPosition(Position.Y1))
                            {
                                position = Position.Y1;
                                return true;
                            }
                            
                            return false;
                    }
                    
                    // A Backward move from a cell that is already in the back row (B or Y) fails
                    // here in the same way.
                    return false;
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Chooses a free cell for a summoned unit. The unit class's preferred summon positions are
        /// tried in list order, and the first one that is unoccupied and not excluded wins.
        /// Otherwise a random free cell on the summoner's own side is used. An unknown unit ID, or
        /// a side with no free cells, returns false with position set to A1. excludePositions must
        /// not be null.
        /// </summary>
        private bool GetSummonPosition(CombatUnit unit, string summonUnitID, HashSet<Position> excludePositions, out Position position)
        {
            if (Game.HasUnit(summonUnitID))
            {
                var unitClassData = Game.GetUnitClassDataForUnit(summonUnitID);
                for (int i = 0, count = unitClassData.summonPositionsList.Count; i < count; i++)
                {
                    var summonPosition = unitClassData.summonPositionsList[i];
                    if (!HasUnitOccupyingPosition(summonPosition) && !excludePositions.Contains(summonPosition))
                    {
                        position = summonPosition;
                        return true;
                    }
                }

                var availablePositions = new List<Position>();
                // The side is taken from the summoner. The player range A1..B3 and the enemy range
                // Z1..Y3 rely on the Position enum order.
                if (unit.IsPlayerUnit)
                {
                    for (Position p = Position.A1; p <= Position.B3; p++)
                    {
                        if (!HasUnitOccupyingPosition(p) && !excludePositions.Contains(p))
                        {
                            availablePositions.Add(p);
                        }
                    }
                }
                else
                {
                    for (Position p = Position.Z1; p <= Position.Y3; p++)
                    {
                        if (!HasUnitOccupyingPosition(p) && !excludePositions.Contains(p))
                        {
                            availablePositions.Add(p);
                        }
                    }
                }
            
                if (availablePositions.Count > 0)
                {
                    position = availablePositions.RandomElement();
                    return true;
                }
            }

            position = Position.A1;
            return false;
        }
        /// <summary>
        /// Lists close-range targets for a unit at source. Only the opposing side's front row (A or
        /// Z) is tested. The back row (B or Y) is tested only if no front-row cell passes the
        /// predicate. A source outside the twelve listed cells yields an empty list.
        /// </summary>
        private List<Position> GetCloseRangeTargets(Position source, Func<Position, bool> predicate)
        {
            var validTargets = new List<Position>();

            switch (source)
            {
                case Position.Z1:
                case Position.Z2:
                case Position.Z3:
                case Position.Y1:
                case Position.Y2:
                case Position.Y3:
                    // For example, from an enemy cell where only A2 passes the predicate, the
                    // result is [A2] and B1–B3 are never tested.
                    if (predicate.Invoke(Position.A1))
                    {
                        validTargets.Add(Position.A1);
                    }

                    if (predicate.Invoke(Position.A2))
                    {
                        validTargets.Add(Position.A2);
                    }

                    if (predicate.Invoke(Position.A3))
                    {
                        validTargets.Add(Position.A3);
                    }

                    if (validTargets.Count == 0)
                    {
                        if (predicate.Invoke(Position.B1))
                        {
                            validTargets.Add(Position.B1);
                        }

                        if (predicate.Invoke(Position.B2))
                        {
                            validTargets.Add(Position.B2);
                        }

                        if (predicate.Invoke(Position.B3))
                        {
                            validTargets.Add(Position.B3);
                        }
                    }

                    break;
                case Position.A1:
                case Position.A2:
                case Position.A3:
                case Position.B1:
                case Position.B2:
                case Position.B3:
                    if (predicate.Invoke(Position.Z1))
                    {
                        validTargets.Add(Position.Z1);
                    }

                    if (predicate.Invoke(Position.Z2))
                    {
                        validTargets.Add(Position.Z2);
                    }

                    if (predicate.Invoke(Position.Z3))
                    {
                        validTargets.Add(Position.Z3);
                    }

                    if (validTargets.Count == 0)
                    {
                        if (predicate.Invoke(Position.Y1))
                        {
                            validTargets.Add(Position.Y1);
                        }

                        if (predicate.Invoke(Position.Y2))
                        {
                            validTargets.Add(Position.Y2);
                        }

                        if (predicate.Invoke(Position.Y3))
                        {
                            validTargets.Add(Position.Y3);
                        }
                    }

                    break;
            }

            return validTargets;
        }

        /// <summary>
        /// OnPowerExecuting fires for every execution, including unsuccessful ones. The results are
        /// applied, and OnPowerExecuted fires, only on success, so listeners that count completions
        /// see only successful executions.
        /// </summary>
        private void ExecutePower(CombatPowerExecution powerExecution, bool successfulExecution, IList<CombatPowerResult> results)
        {
            OnPowerExecuting.Invoke(powerExecution, successfulExecution, results);
            if (successfulExecution)
            {
                HandlePowerResults(powerExecution, results);
                OnPowerExecuted.Invoke(powerExecution, results);
            }
        }

        /// <summary>
        /// Applies each result by raising the matching combat event. Compound results recurse:
        /// multi-attack results are handled under the same execution, while return fire and
        /// overwatch run as their own successful executions with their own results. The count is
        /// read once before the loop, so results added while handling are not visited.
        /// </summary>
        private void HandlePowerResults(CombatPowerExecution powerExecution, IList<CombatPowerResult> results)
        {
            for (int i = 0, count = results.Count; i < count; i++)
            {
                if (results[i].type == CombatPowerResult.Type.MultiAttack)
                {
                    HandlePowerResults(powerExecution, results[i].multiAttackResults);
                }
                else if (results[i].type == CombatPowerResult.Type.ReturnFire)
                {
                    ExecutePower(results[i].returnFirePowerExecution, true, results[i].returnFireResults);
                }
                else if (results[i].type == CombatPowerResult.Type.Overwatch)
                {
                    ExecutePower(results[i].overwatchPowerExecution, true, results[i].overwatchResults);
                }
                else if (results[i].type == CombatPowerResult.Type.Summon)
                {
                    // The summoned unit is generated at the summoning unit's actual level and
                    // side, then spawned for the summoner's allies at the cell stored in the
                    // result.
                    var unit = Game.GenerateUnit(results[i].summonUnitID, powerExecution.power.Unit.Unit.ActualLevel, powerExecution.power.Unit.IsPlayerUnit);
                    OnUnitSpawned.Invoke(powerExecution.power.Unit.Allies, unit, results[i].position);
                }
                else
                {
                    // Hero capture is announced before the dead check, so it fires even when the
                    // target is already marked Dead. CaptureHero has no case in the switch below,
                    // so nothing else happens for it.
                    if (results[i].type == CombatPowerResult.Type.CaptureHero)
                    {
                        OnHeroCaptured.Invoke(results[i].target);
                    }

                    // Results aimed at a unit already marked Dead are dropped.
                    if (results[i].target.State != CombatUnit.UnitState.Dead)
                    {
                        switch (results[i].type)
                        {
                            case CombatPowerResult.Type.Damage:
                                OnDamageApplied.Invoke(results[i].target, new DamageDetails(results[i].damage, results[i].criticalDamage, results[i].elementalDamage, 
                                    results[i].baseArmorDamage, results[i].shieldDamage, results[i].interruptDamage, results[i].timeDamage, results[i].firstStrike, 
                                    results[i].criticalHit, results[i].interrupted, results[i].guarded, results[i].guardian, results[i].cancellableHit, results[i].brokeTimeDamageThreshold));
                                break;
                            case CombatPowerResult.Type.ReflectDamage:
                                // Reflected damage carries only the damage, critical, elemental,
                                // armor and shield amounts. Interrupt and time damage are zeroed,
                                // every flag is false and the guardian is null.
                                OnDamageReflected.Invoke(results[i].target, new DamageDetails(results[i].damage, results[i].criticalDamage, results[i].elementalDamage, results[i].baseArmorDamage, 
                                    results[i].shieldDamage, 0f, 0f, false, false, false, false, null, false, false));
                                break;
                            case CombatPowerResult.Type.TimeBoost:
                                OnTimeBoosted.Invoke(results[i].target, results[i].timeBoost, powerExecution.power.Unit);
                                break;
                            case CombatPowerResult.Type.GainArmor:
                                OnArmorGained.Invoke(results[i].target, results[i].armorAmount, powerExecution.power.Unit);
                                break;
                            case CombatPowerResult.Type.GainShield:
                                OnShieldGained.Invoke(results[i].target, results[i].shieldAmount, powerExecution.power.Unit);
                                break;
                            case CombatPowerResult.Type.Heal:
                                OnHealed.Invoke(results[i].target, results[i].healAmount, powerExecution.power.Unit);
                                break;
                            case CombatPowerResult.Type.EnergyDamage:
                                OnEnergyDamage.Invoke(results[i].target, results[i].energyDamage, powerExecution.power.Unit);
                                break;
                            case CombatPowerResult.Type.EnergyGain:
                                OnEnergyGain.Invoke(results[i].target, results[i].energyGain, powerExecution.power.Unit);
                                break;
                            case CombatPowerResult.Type.ActivatePower:
                                OnPowerActivated.Invoke(results[i].target, results[i].power);
                                break;
                            case CombatPowerResult.Type.DeactivatePower:
                                OnPowerDeactivated.Invoke(results[i].target, results[i].power);
                                break;
                            case CombatPowerResult.Type.Move:
                                OnUnitMoved.Invoke(results[i].target, results[i].position);
                                break;
                            case CombatPowerResult.Type.Retreat:
                                OnUnitRetreated.Invoke(results[i].target);
                                break;
                            case CombatPowerResult.Type.TransferStat:
                                // The stat source is the unit of the result's own power execution,
                                // which can differ from the outer powerExecution when this result
                                // came from a nested execution.
                                OnTransferStat.Invoke(results[i].powerExecution.power.Unit, results[i].target, results[i].transferType, results[i].transferAmount);
                                break;
                            case CombatPowerResult.Type.StaggerChange:
                                OnStaggerChange.Invoke(results[i].target, results[i].staggerChange);
                                break;
                            case CombatPowerResult.Type.GainSquadFocus:
                                // Squad focus goes straight into the player's resources rather
                                // than to the target unit.
                                Game.ChangePlayerResources(new ResourceCollection(Game.SquadFocusResourceType, results[i].squadFocusGained));
                                break;
                            case CombatPowerResult.Type.Redirection:
                                // Redirection retargets the result's own power execution to this
                                // result's target.
                                results[i].powerExecution.RedirectTarget(results[i].target);
                                break;
                        }
                    }
                }
            }
        }
    }
}
