/*
 * Works out which cooperative maneuvers the player squad can perform against an enemy squad
 * leader, then follows combat power events to track progress on them and grants a linked pair of
 * camaraderie cards when one succeeds. Maneuver templates from game data are matched against the
 * enemy leader's tags, powers and stats and against the powers of available player units, which
 * yields concrete maneuver candidates. While a combat is connected, scheduled enemy powers and
 * successful executions feed TrackPowerExecution. That method creates or advances one tracker per
 * candidate, and CheckTrackerComplete removes finished trackers and pays out successful ones.
 * Candidates live in currentManeuvers and in-progress trackers in currentTrackers; trackers are
 * cleared every round and both are dropped when the combat disconnects. The
 * ICamaraderieManeuverManager members recompute candidates on demand so the UI can list, group and
 * preview rewards.
 */
using System.Collections.Generic;
using static Peltetix.SRRW.Engine.Combat;
using Peltetix.SRRW.Data;
using UnityEngine;

namespace Peltetix.SRRW.Engine.Camaraderie
{
    /// <summary>
    /// Owns the maneuver state for the game and implements the query interface the UI reads from.
    /// </summary>
    public class CamaraderieManeuverManager : GameElement, ICamaraderieManeuverManager
    {
        /// <summary>
        /// Candidate maneuvers for the connected combat's enemy squad. Null means not yet computed:
        /// OnCombatConnected builds the list only when it is null, so a list restored by Load is
        /// kept.
        /// </summary>
        private GameElementCollection<CamaraderieManeuver> currentManeuvers;
        /// <summary>
        /// In-progress trackers keyed by their maneuver's ID. TrackPowerExecution checks Has before
        /// creating a tracker, so it never starts a second tracker for a maneuver that already has
        /// one.
        /// </summary>
        private GameElementCollection<CamaraderieManeuverTracker> currentTrackers;
        
        /// <summary>
        /// Starts with an empty tracker collection keyed by maneuver ID. currentManeuvers stays
        /// null until ConnectToGame sees a combat, which can happen right away if one is running.
        /// </summary>
        public CamaraderieManeuverManager(SRRWGame game) : base(game)
        {
            currentTrackers =
                new GameElementCollection<CamaraderieManeuverTracker>(t => t.Maneuver.ID);
            ConnectToGame(game);
        }
        
        /// <summary>
        /// Creates neither collection and subscribes to nothing; in the shown code Load is what
        /// assigns both collections and connects to the game.
        /// </summary>
        public CamaraderieManeuverManager(IGameContext context) : base(context)
        {
        }
        
        public override void Load(SRRWGameSave.GameElementSave save)
        {
            base.Load(save);
            
            // The save passed in is cast to the manager's own save type; both collections are
            // replaced wholesale from it.
            var saveData = save as SRRWGameSave.CamaraderieManeuverManagerSave;
            currentManeuvers = saveData.LoadCurrentManeuvers();
            currentTrackers = saveData.LoadCurrentTrackers();
			
            // Connecting after the lists are restored matters: with currentManeuvers already
            // non-null, OnCombatConnected keeps the saved candidates instead of recomputing them.
            ConnectToGame(Game);
        }
        
        public override void Save(SRRWGameSave.GameElementSave save)
        {
            base.Save(save);
            
            (save as SRRWGameSave.CamaraderieManeuverManagerSave).SaveCurrentManeuvers(currentManeuvers);
            (save as SRRWGameSave.CamaraderieManeuverManagerSave).SaveCurrentTrackers(currentTrackers);
        }

        /// <summary>
        /// Nulling the candidates makes the next OnCombatConnected rebuild them; event
        /// subscriptions are left in place.
        /// </summary>
        public void Reset()
        {
            currentManeuvers = null;
            currentTrackers.Clear();
        }
        
        /// <summary>
        /// Only the squad leader can be the target of a maneuver. A null unit, a unit without a
        /// squad, or any non-leader gets an empty collection.
        /// </summary>
        private GameElementCollection<CamaraderieManeuver> FindAvailableManeuvers(Unit enemyUnit)
        {
            if (enemyUnit != null && enemyUnit.Squad != null && enemyUnit == enemyUnit.Squad.Leader)
            {
                return FindAvailableManeuvers(enemyUnit.Squad);
            }
            
            return new GameElementCollection<CamaraderieManeuver>();
        }
        
        /// <summary>
        /// Runs every maneuver template through a chain of filters and keeps the ones that survive:
        /// enemy leader tags, enemy power tags, interruptibility, player power roles and starting
        /// conditions. Each survivor is then expanded into concrete power pairings. Returns an
        /// empty collection when the squad has maneuvers disabled or has no leader.
        /// </summary>
        private GameElementCollection<CamaraderieManeuver> FindAvailableManeuvers(Squad enemySquad)
        {
            var result = new GameElementCollection<CamaraderieManeuver>();

            if (enemySquad.EnabledManeuvers && enemySquad.Leader != null)
            {
                foreach (var maneuverData in Game.GetAllCamaraderieManeuverData())
                {
                    // The leader's tags must cover every tag the template lists for the enemy
                    // unit.
                    if (!enemySquad.Leader.Tags.IsSupersetOf(maneuverData.enemyUnitTags))
                        continue;

                    // Collects the leader's powers whose tags cover the template's enemy power
                    // tags; these are the powers that can open the maneuver from the enemy side.
                    var validEnemyPowers = new GameElementCollection<UnitPower>();
                    foreach (var unitPower in enemySquad.Leader.Powers)
                    {
                        if(unitPower.Tags.IsSupersetOf(maneuverData.enemyPowerTags))
                            validEnemyPowers.Add(unitPower);
                    }
                        
                    // A template with no enemy power tags needs no enemy power at all. It is then
                    // generated once with a null enemy power, and the collected powers are
                    // ignored.
                    var requiresEnemyPower = maneuverData.enemyPowerTags.Length > 0;
                    var requiresInterruptibleEnemyPower = false;
                    // If any ending condition expects an interruption, only interruptable enemy
                    // powers can satisfy it. Condition IDs that are missing from the data are
                    // logged and skipped rather than failing the template.
                    foreach (var endingConditionID in maneuverData.endingConditions)
                    {
                        var maneuverCondition = Game.GetCamaraderieManeuverConditionData(endingConditionID);
                        if (maneuverCondition != null)
                        {
                            if (maneuverCondition.interrupted)
                            {
                                requiresInterruptibleEnemyPower = true;
                                break;
                            }
                        }
                        else
                        {
                            Debug.LogErrorFormat("Camaraderie Maneuver Condition {0} not found!", endingConditionID);
                        }
                    }

                    if (requiresInterruptibleEnemyPower)
                    {
                        // Walks backwards so that removing by index does not shift an element that
                        // has not been checked yet.
                        for (int i = validEnemyPowers.Count - 1; i >= 0; i--)
                        {
                            if (!validEnemyPowers[i].IsInterruptable)
                                validEnemyPowers.Remove(i);
                        }
                    }

                    // An enemy power is required but none passed the tag and interruptibility
                    // filters, so the template cannot apply.
                    if (requiresEnemyPower && validEnemyPowers.Count == 0)
                        continue;

                    // Every power of every available player unit is tested for both roles
                    // independently, so one power can appear in both lists. GenerateManeuvers
                    // later rejects pairs from the same unit.
                    var validPlayerPowers1 = new GameElementCollection<UnitPower>();
                    var validPlayerPowers2 = new GameElementCollection<UnitPower>();
                    foreach (var unit in Game.PlayerSquad.GetAvailableUnits())
                    {
                        foreach (var unitPower in unit.Powers)
                        {
                            if (unitPower.Tags.IsSupersetOf(maneuverData.playerPower1Tags) &&
                                IsPowerTargetValidForManeuver(unitPower, maneuverData.GetPlayerPower1TargetType(),
                                    true))
                                validPlayerPowers1.Add(unitPower);
                            if (unitPower.Tags.IsSupersetOf(maneuverData.playerPower2Tags) &&
                                IsPowerTargetValidForManeuver(unitPower, maneuverData.GetPlayerPower2TargetType(),
                                    false))
                                validPlayerPowers2.Add(unitPower);
                        }
                    }

                    // Both roles need at least one candidate, or no pairing is possible.
                    if (validPlayerPowers1.Count == 0 || validPlayerPowers2.Count == 0)
                        continue;

                    // A starting condition sets thresholds on the leader's maximum health and
                    // shield cap, and a threshold of zero disables that check. Example: a
                    // condition with maximumHealth 500 rejects a leader whose MaximumHealth is
                    // 400. Missing condition IDs are logged and do not reject the template.
                    var hasValidStartingConditions = true;
                    foreach (var startingConditionID in maneuverData.startingConditions)
                    {
                        var maneuverCondition = Game.GetCamaraderieManeuverConditionData(startingConditionID);
                        if (maneuverCondition != null)
                        {
                            if (maneuverCondition.maximumHealth > 0 && enemySquad.Leader.MaximumHealth < maneuverCondition.maximumHealth)
                            {
                                hasValidStartingConditions = false;
                                break;
                            }
                            
                            if (maneuverCondition.maximumShield > 0 && enemySquad.Leader.ShieldCap < maneuverCondition.maximumShield)
                            {
                                hasValidStartingConditions = false;
                                break;
                            }
                        }
                        else
                        {
                            Debug.LogErrorFormat("Camaraderie Maneuver Condition {0} not found!", startingConditionID);
                        }
                    }

                    if (!hasValidStartingConditions)
                        continue;

                    // One expansion runs per valid enemy power, so the counts multiply. Example: 2
                    // enemy powers, 3 role-1 powers and 2 role-2 powers on different units give up
                    // to 2 × 3 × 2 = 12 maneuvers.
                    if (requiresEnemyPower)
                    {
                        foreach (var enemyPower in validEnemyPowers)
                        {
                            GenerateManeuvers(result, maneuverData, enemySquad.Leader, validPlayerPowers1,
                                validPlayerPowers2, enemyPower);
                        }
                    }
                    else
                    {
                        GenerateManeuvers(result, maneuverData, enemySquad.Leader, validPlayerPowers1, validPlayerPowers2, null);
                    }
                }
            }

            return result;
        }
        
        /// <summary>
        /// Checks whether a player power fits the target type the template asks of one role.
        /// isPlayerUnit1 tells which role is being checked. For PlayerUnit1 or PlayerUnit2, a type
        /// naming the role's own unit means the power must stay on its caster: it must not target
        /// Other, OtherAOE or OtherRandom. A type naming the partner unit means the power must not
        /// be Self-targeted. Both cases reject enemy-hostile powers. Target types not listed in the
        /// switch return false.
        /// </summary>
        private bool IsPowerTargetValidForManeuver(UnitPower power, ManeuverTargetType targetType, bool isPlayerUnit1)
        {
            var result = false;

            switch (targetType)
            {
                case ManeuverTargetType.Any:
                    result = true;
                    break;
                case ManeuverTargetType.PlayerUnit1:
                case ManeuverTargetType.PlayerUnit2:
                    // Example: checking role 1 against PlayerUnit2 takes the else branch, so a
                    // Self-only buff is rejected while an ally-targeted heal passes.
                    if ((isPlayerUnit1 && targetType == ManeuverTargetType.PlayerUnit1) || (!isPlayerUnit1 && targetType == ManeuverTargetType.PlayerUnit2))
                    {
                        if (power.Target != Power.PowerTarget.Other && power.Target != Power.PowerTarget.OtherAOE && power.Target != Power.PowerTarget.OtherRandom && power.Hostility != Power.PowerHostility.Enemy)
                            result = true;
                    }
                    else
                    {
                        if (power.Target != Power.PowerTarget.Self && power.Hostility != Power.PowerHostility.Enemy)
                            result = true;
                    }
                    break;
                // Aimed at the enemy: anything but Self, and not ally-only.
                case ManeuverTargetType.EnemyUnit:
                    if (power.Target != Power.PowerTarget.Self && power.Hostility != Power.PowerHostility.Ally)
                        result = true;
                    break;
                // Only hostility is checked here, and only enemy-hostile powers are turned away.
                case ManeuverTargetType.EnemyTarget:
                    if (power.Hostility != Power.PowerHostility.Enemy)
                        result = true;
                    break;
            }
            

            return result;
        }

        /// <summary>
        /// Adds one maneuver for each role-1/role-2 pair that comes from two different units. When
        /// the template sets playerPowersInSequence, it also requires power 1's ExecutionTime to be
        /// no later than power 2's. Example: in sequence mode, ExecutionTimes 3 and 2 are rejected
        /// while 2 and 2 are accepted.
        /// </summary>
        private void GenerateManeuvers(GameElementCollection<CamaraderieManeuver> maneuvers, CamaraderieManeuverData maneuver, Unit enemyUnit, GameElementCollection<UnitPower> validPlayerPowers1, GameElementCollection<UnitPower> validPlayerPowers2, UnitPower enemyPower)
        {
            foreach (var playerPower1 in validPlayerPowers1)
            {
                foreach (var playerPower2 in validPlayerPowers2)
                {
                    if (playerPower1.Unit != playerPower2.Unit &&
                        (!maneuver.playerPowersInSequence || playerPower1.ExecutionTime <= playerPower2.ExecutionTime))
                    {
                        maneuvers.Add(new CamaraderieManeuver(maneuver, enemyUnit, enemyPower, playerPower1, playerPower2));
                    }
                }
            }
        }

        /// <summary>
        /// Offers one power execution to every candidate maneuver. If the maneuver already has a
        /// tracker, a matching power is registered into the open role. If not, a matching opening
        /// power starts a tracker, but only when the tracker's starting conditions hold. results is
        /// null when the call comes from scheduling.
        /// </summary>
        private void TrackPowerExecution(CombatPowerExecution powerExecution, IList<CombatPowerResult> results = null)
        {
	        for (int i = 0; i < currentManeuvers.Count; i++)
	        {
				var maneuver = currentManeuvers[i];
				
                if (currentTrackers.Has(maneuver.ID))
                {
                    var tracker = currentTrackers[maneuver.ID];
                    // Enemy side of an existing tracker: the maneuver's enemy power is registered
                    // only if no enemy execution is recorded yet or it is the same execution. That
                    // lets the scheduled call and the later executed call for one execution both
                    // pass.
                    if (powerExecution.power.Unit.IsEnemyUnit)
                    {
                        if (maneuver.EnemyPower == powerExecution.power.Power)
                        {
                            if (tracker.EnemyPowerExecution == null || tracker.EnemyPowerExecution == powerExecution)
                            {
                                tracker.RegisterEnemyPower(powerExecution, results);
                                CheckTrackerComplete(tracker);
                            }
                        }
                    }
                    else if (powerExecution.power.Power.IsComboPower)
                    {
                        var comboPower = powerExecution.power.Power;
                        var comboPower2 = powerExecution.power.Power.FindComboLink();
                        if ((maneuver.PlayerPower1 == comboPower && maneuver.PlayerPower2 == comboPower2) ||
                            (maneuver.PlayerPower2 == comboPower && maneuver.PlayerPower1 == comboPower2))
                        {
                            tracker.RegisterPlayerPower1(powerExecution, results);
                            tracker.RegisterPlayerPower2(powerExecution, results);
                            CheckTrackerComplete(tracker);
                        }
                    }
                    else if (maneuver.PlayerPower1 == powerExecution.power.Power && tracker.PlayerPower1Execution == null)
                    {
                        tracker.RegisterPlayerPower1(powerExecution, results);
                        CheckTrackerComplete(tracker);
                    }
                    else if (maneuver.PlayerPower2 == powerExecution.power.Power && 
                             (!maneuver.ManeuverData.playerPowersInSequence || tracker.PlayerPower1Execution != null) &&
                             tracker.PlayerPower2Execution == null)
                    {
                        tracker.RegisterPlayerPower2(powerExecution, results);
                        CheckTrackerComplete(tracker);
                    }
                }
                else if (powerExecution.power.Unit.IsEnemyUnit)
                {
                    if (maneuver.EnemyPower == powerExecution.power.Power)
                    {
                        var tracker = new CamaraderieManeuverTracker(maneuver, powerExecution.combat, powerExecution.power.Unit);
                        if (tracker.HasStartingConditions())
                        {
                            tracker.RegisterEnemyPower(powerExecution, results);
                            currentTrackers.Add(tracker);
                        }
                    }
                }
                else
                {
                    // No tracker yet and a player combo: the tracker is built against the active
                    // combat's enemy entry whose Unit is the maneuver's target.
                    if (powerExecution.power.Power.IsComboPower)
                    {
                        var comboPower = powerExecution.power.Power;
                        var comboPower2 = powerExecution.power.Power.FindComboLink();
						
                        for (int j = 0; j < Game.ActiveCombat.GetEnemyUnits().Count; j++)
                        {
							var enemyUnit = Game.ActiveCombat.GetEnemyUnits()[j];
						
                            if (maneuver.EnemyUnit == enemyUnit.Unit)
                            {
                                var tracker = new CamaraderieManeuverTracker(maneuver, Game.ActiveCombat, enemyUnit);
                                if (tracker.HasStartingConditions() && ((maneuver.PlayerPower1 == comboPower && maneuver.PlayerPower2 == comboPower2) || 
                                                                        (maneuver.PlayerPower2 == comboPower && maneuver.PlayerPower1 == comboPower2)))
                                {
                                    tracker.RegisterPlayerPower1(powerExecution, results);
                                    tracker.RegisterPlayerPower2(powerExecution, results);
                                    currentTrackers.Add(tracker);
                                    // A combo fills both player roles, so the tracker is checked
                                    // right away only when no enemy power is needed. Otherwise it
                                    // waits for the enemy side.
                                    if (maneuver.EnemyPower == null)
                                    {
                                        CheckTrackerComplete(tracker);
                                    }
                                }
                                
                                // The scan stops at the first matching enemy entry, even when
                                // starting conditions or the combo pairing rejected the tracker.
                                break;
                            }
                        }
                    }
                    else if (maneuver.PlayerPower1 == powerExecution.power.Power ||
                             (!maneuver.ManeuverData.playerPowersInSequence && maneuver.PlayerPower2 == powerExecution.power.Power))
                    {
	                    for (int j = 0; j < Game.ActiveCombat.GetEnemyUnits().Count; j++)
	                    {
		                    var enemyUnit = Game.ActiveCombat.GetEnemyUnits()[j];
                            if (maneuver.EnemyUnit == enemyUnit.Unit)
                            {
                                var tracker = new CamaraderieManeuverTracker(maneuver, Game.ActiveCombat, enemyUnit);
                                if (tracker.HasStartingConditions())
                                {
                                    if (maneuver.PlayerPower1 == powerExecution.power.Power)
                                    {
                                        tracker.RegisterPlayerPower1(powerExecution, results);
                                    }
                                    else if (maneuver.PlayerPower2 == powerExecution.power.Power)
                                    {
                                        tracker.RegisterPlayerPower2(powerExecution, results);
                                    }

                                    // A tracker started by a single player power is not checked
                                    // for completion here; a later registration does that.
                                    currentTrackers.Add(tracker);
                                }
                                
                                break;
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// A completed tracker is always removed, successful or not. The reward is granted only on
        /// success and only while the combat reports no completed maneuver yet.
        /// </summary>
        private void CheckTrackerComplete(CamaraderieManeuverTracker tracker)
        {
            if (tracker.IsComplete())
            {
                currentTrackers.Remove(tracker);
                if (tracker.IsSuccessful() && !tracker.Combat.HasCompletedManeuver())
                {
                    CompleteManeuver(tracker.Combat, tracker.Maneuver);
                }
            }
        }
        
        /// <summary>
        /// Reveals the template if it starts hidden, then builds two cards from the enemy squad's
        /// reward card data. The card for power 1's unit targets power 2's unit class and the other
        /// way round, and the two cards are linked to each other. The combat is notified only when
        /// the card data exists. If it is missing, the error is logged, but the reveal has already
        /// happened.
        /// </summary>
        private void CompleteManeuver(Combat combat, CamaraderieManeuver maneuver)
        {
            if (!maneuver.ManeuverData.beginsRevealed)
            {
                Game.RevealCamaraderieManeuver(maneuver.ManeuverData);
            }
            
            var camaraderieCardData = Game.GetCamaraderieCardData(maneuver.EnemyUnit.Squad.SquadData.maneuverCardReward);
            if (camaraderieCardData != null)
            {
                var camaraderieCard1 = new CamaraderieCard(this, camaraderieCardData);
                var camaraderieCard2 = new CamaraderieCard(this, camaraderieCardData);

                camaraderieCard1.TargetID = maneuver.PlayerPower2.Unit.UnitClassData.id;
                camaraderieCard2.TargetID = maneuver.PlayerPower1.Unit.UnitClassData.id;

                camaraderieCard1.LinkedCard = camaraderieCard2;
                camaraderieCard2.LinkedCard = camaraderieCard1;

                maneuver.PlayerPower1.Unit.AddCamaraderieCard(camaraderieCard1);
                maneuver.PlayerPower2.Unit.AddCamaraderieCard(camaraderieCard2);

                combat.TriggerSuccessfulManeuver(maneuver, camaraderieCard1, camaraderieCard2);
            }
            else
            {
                Debug.LogErrorFormat("Camaraderie Card {0} not found!", maneuver.EnemyUnit.Squad.SquadData.maneuverCardReward);
            }
        }

        #region IConnectGame

        /// <summary>
        /// Hooks combat connect and disconnect, and handles a combat that is already underway at
        /// once so its events are subscribed too.
        /// </summary>
        private void ConnectToGame(SRRWGame game)
        {
            game.OnCombatConnected += OnCombatConnected;
            game.OnCombatDisconnected += OnCombatDisconnected;

            if (game.IsInCombat())
            {
                OnCombatConnected(game.ActiveCombat);
            }
        }

        /// <summary>
        /// Subscribes to the combat's power events. Candidates are built from the enemy team's
        /// squad only when none are held, so loaded or previously built lists survive.
        /// </summary>
        private void OnCombatConnected(Combat combat)
        {
            combat.OnPowerExecutionScheduled += OnPowerExecutionScheduled;
            combat.OnPowerExecuting += OnPowerExecuted;
            combat.OnPowerExecutionInterrupted += OnPowerExecutionInterrupted;
            combat.OnCombatAdvancedToNextRound += OnCombatAdvancedToNextRound;

            if (currentManeuvers == null)
            {
                currentManeuvers = FindAvailableManeuvers(combat.EnemyTeam.Squad);
            }
        }

        /// <summary>
        /// Unsubscribes and drops all maneuver state, so the next combat starts from fresh
        /// candidates.
        /// </summary>
        private void OnCombatDisconnected(Combat combat)
        {
            combat.OnPowerExecutionScheduled -= OnPowerExecutionScheduled;
            combat.OnPowerExecuting -= OnPowerExecuted;
            combat.OnPowerExecutionInterrupted -= OnPowerExecutionInterrupted;
            combat.OnCombatAdvancedToNextRound -= OnCombatAdvancedToNextRound;

            currentManeuvers = null;
            currentTrackers.Clear();
        }

        /// <summary>
        /// Only enemy powers are tracked at scheduling time, with no results yet. That lets a
        /// tracker open before the enemy power resolves, so player powers used in between can count
        /// toward it.
        /// </summary>
        private void OnPowerExecutionScheduled(CombatTime time, CombatPowerExecution powerExecution)
        {
            if (powerExecution.power.Unit.IsEnemyUnit)
            {
                TrackPowerExecution(powerExecution);
            }
        }

        /// <summary>
        /// Failed executions are ignored for every maneuver.
        /// </summary>
        private void OnPowerExecuted(CombatPowerExecution powerExecution, bool successfulExecution, IList<CombatPowerResult> results)
        {
            if (successfulExecution)
            {
                TrackPowerExecution(powerExecution, results);
            }
        }

        /// <summary>
        /// The interruption is passed to every tracker that recorded this exact enemy execution.
        /// </summary>
        private void OnPowerExecutionInterrupted(CombatPowerExecution powerExecution)
        {
            for (int i = 0; i < currentTrackers.Count; i++)
            {
	            var tracker = currentTrackers[i];
                if (tracker.EnemyPowerExecution == powerExecution)
                {
                    tracker.RegisterEnemyInterruption();
                }
            }
        }

        /// <summary>
        /// Progress does not carry across rounds; partially filled trackers are dropped, while the
        /// candidate list stays.
        /// </summary>
        private void OnCombatAdvancedToNextRound()
        {
            currentTrackers.Clear();
        }

        #endregion
        
        #region ICamaraderieManeuverManager

        /// <summary>
        /// Presents a group of maneuvers that share one template as a single entry. Every
        /// descriptive property is read from the first maneuver in the list, so the list must not
        /// be empty. CompletedManeuver is null when none of the group has succeeded.
        /// </summary>
        private class CamaraderieManeuverConsolidation : ICamaraderieManeuverConsolidation
        {
            private List<CamaraderieManeuver> maneuvers;
            private ICamaraderieManeuver firstManeuver;
            private CamaraderieManeuver completedManeuver;

            public CamaraderieManeuverConsolidation(List<CamaraderieManeuver> maneuvers, CamaraderieManeuver completedManeuver)
            {
                this.maneuvers = maneuvers;
                this.firstManeuver = maneuvers[0];
                this.completedManeuver = completedManeuver;
            }
            
            IReadOnlyList<ICamaraderieManeuver> ICamaraderieManeuverConsolidation.Maneuvers => maneuvers;
            ICamaraderieManeuver ICamaraderieManeuverConsolidation.CompletedManeuver => completedManeuver;
            bool ICamaraderieManeuverConsolidation.IsRevealed => firstManeuver.IsRevealed;
            IReadOnlyList<string> ICamaraderieManeuverConsolidation.UITagsStartingConditions => firstManeuver.UITagsStartingConditions;
            IReadOnlyList<string> ICamaraderieManeuverConsolidation.UITagsEndingConditions => firstManeuver.UITagsEndingConditions;
            PowerCategoryData ICamaraderieManeuverConsolidation.EnemyPowerCategory => firstManeuver.EnemyPowerCategory;
            IReadOnlyList<string> ICamaraderieManeuverConsolidation.EnemyPowerTags => firstManeuver.EnemyPowerTags;
            IReadOnlyList<string> ICamaraderieManeuverConsolidation.EnemyEffectTagsAtStart => firstManeuver.EnemyEffectTagsAtStart;
            IReadOnlyList<string> ICamaraderieManeuverConsolidation.EnemyEffectTagsAtEnd => firstManeuver.EnemyEffectTagsAtEnd;
            float ICamaraderieManeuverConsolidation.EnemyMaximumHealthAtStart => firstManeuver.EnemyMaximumHealthAtStart;
            float ICamaraderieManeuverConsolidation.EnemyMaximumHealthAtEnd => firstManeuver.EnemyMaximumHealthAtEnd;
            float ICamaraderieManeuverConsolidation.EnemyHealthPercentAtStart => firstManeuver.EnemyHealthPercentAtStart;
            float ICamaraderieManeuverConsolidation.EnemyHealthPercentAtEnd => firstManeuver.EnemyHealthPercentAtEnd;
            float ICamaraderieManeuverConsolidation.EnemyHealthPercentDelta => firstManeuver.EnemyHealthPercentDelta;
            float ICamaraderieManeuverConsolidation.EnemyMaximumShieldAtStart => firstManeuver.EnemyMaximumShieldAtStart;
            float ICamaraderieManeuverConsolidation.EnemyMaximumShieldAtEnd => firstManeuver.EnemyMaximumShieldAtEnd;
            float ICamaraderieManeuverConsolidation.EnemyShieldPercentAtStart => firstManeuver.EnemyShieldPercentAtStart;
            float ICamaraderieManeuverConsolidation.EnemyShieldPercentAtEnd => firstManeuver.EnemyShieldPercentAtEnd;
            float ICamaraderieManeuverConsolidation.EnemyShieldPercentDelta => firstManeuver.EnemyShieldPercentDelta;
            bool ICamaraderieManeuverConsolidation.EnemyInterrupted => firstManeuver.EnemyInterrupted;
            PowerCategoryData ICamaraderieManeuverConsolidation.PlayerPower1Category => firstManeuver.PlayerPower1Category;
            IReadOnlyList<string> ICamaraderieManeuverConsolidation.PlayerPower1Tags => firstManeuver.PlayerPower1Tags;
            PowerCategoryData ICamaraderieManeuverConsolidation.PlayerPower2Category => firstManeuver.PlayerPower2Category;
            IReadOnlyList<string> ICamaraderieManeuverConsolidation.PlayerPower2Tags => firstManeuver.PlayerPower2Tags;
            bool ICamaraderieManeuverConsolidation.PlayerPowersInSequence => firstManeuver.PlayerPowersInSequence;
            bool ICamaraderieManeuverConsolidation.PreventedPlayerDeath => firstManeuver.PreventedPlayerDeath;
            int ICamaraderieManeuverConsolidation.EnemiesKilled => firstManeuver.EnemiesKilled;
        }
        
        /// <summary>
        /// Read-only card view of a camaraderie card's data for the UI. The card type data is
        /// looked up once, at construction.
        /// </summary>
        private class CamaraderieManeuverRewardCard : ICard
        {
            private SRRWGame game;
            private CamaraderieCardData camaraderieCardData;
            private CamaraderieCardTypeData camaraderieCardTypeData;

            public CamaraderieManeuverRewardCard(SRRWGame game, CamaraderieCardData camaraderieCardData)
            {
                this.game = game;
                this.camaraderieCardData = camaraderieCardData;
                this.camaraderieCardTypeData = game.GetCamaraderieCardTypeData(camaraderieCardData.type);
            }
            
            string ICard.Name => game.GetCamaraderieString(camaraderieCardData.name);
            string ICard.Image => camaraderieCardData.image;
            string ICard.Description => game.GetCamaraderieString(camaraderieCardData.description);
            string ICard.Type => game.GetCamaraderieString(camaraderieCardTypeData.name);
            /// <summary>
            /// A card counts as a quirk only when its type ID is exactly "quirk".
            /// </summary>
            bool ICard.IsQuirk => camaraderieCardTypeData.id.Equals("quirk");
            string ICard.Frame => camaraderieCardTypeData.frame;
            float ICard.Priority => camaraderieCardTypeData.priority;
            int ICard.Cost => camaraderieCardData.cost;
            int ICard.GainAffection => camaraderieCardData.gainAffection;
            string ICard.TargetDescription
            {
                get
                {
                    // Target types that select every other unit share one label, single-friend
                    // types share another, and Self has its own. Any other type yields an empty
                    // string.
                    switch (camaraderieCardData.GetTargetType())
                    {
                        case CardTargetType.All:
                        case CardTargetType.AllOther:
                            return game.GetUIString("camaraderieCardTargetTypeAll");
                        case CardTargetType.Any:
                        case CardTargetType.AnyOther:
                        case CardTargetType.ID:
                            return game.GetUIString("camaraderieCardTargetTypeFriend");
                        case CardTargetType.Self:
                            return game.GetUIString("camaraderieCardTargetTypeSelf");
                        default:
                            return string.Empty;
                    }
                }
            }
            bool ICard.Hidden => camaraderieCardData.hidden;
            float ICard.TargetRequiredAffectionLevel => camaraderieCardData.requiredAffection;
        }

        /// <summary>
        /// Recomputes candidates for the given unit on each call rather than returning the stored
        /// combat list.
        /// </summary>
        IReadOnlyList<ICamaraderieManeuver> ICamaraderieManeuverManager.GetAvailableManeuversForEnemyUnit(Unit enemyUnit)
        {
            return FindAvailableManeuvers(enemyUnit).ReadOnly;
        }

        /// <summary>
        /// Groups the unit's candidates by template. Each group is paired with the first successful
        /// maneuver of the active combat that uses the same template. Outside combat there are no
        /// successes, so every group's completed maneuver is null.
        /// </summary>
        IReadOnlyList<ICamaraderieManeuverConsolidation> ICamaraderieManeuverManager.GetConsolidatedManeuversForEnemyUnit(Unit enemyUnit)
        {
            var availableManeuvers = FindAvailableManeuvers(enemyUnit);
            
            var maneuverLists = new Dictionary<CamaraderieManeuverData, List<CamaraderieManeuver>>();
            foreach (var maneuver in availableManeuvers)
            {
                if (!maneuverLists.ContainsKey(maneuver.ManeuverData))
                {
                    maneuverLists[maneuver.ManeuverData] = new List<CamaraderieManeuver>();
                }
                maneuverLists[maneuver.ManeuverData].Add(maneuver);
            }

            var result = new List<CamaraderieManeuverConsolidation>();
            var successfulManeuvers = Game.IsInCombat()
                ? Game.ActiveCombat.GetSuccessfulManeuvers()
                : new List<SuccessfulManeuver>();
            foreach (var entry in maneuverLists)
            {
                CamaraderieManeuver completedManeuver = null;
                foreach (var successfulManeuver in successfulManeuvers)
                {
                    if (successfulManeuver.maneuver.ManeuverData == entry.Key)
                    {
                        completedManeuver = successfulManeuver.maneuver;
                        break;
                    }
                }
                
                result.Add(new CamaraderieManeuverConsolidation(entry.Value, completedManeuver));
            }

            return result;
        }

        /// <summary>
        /// Previews the reward card of the unit's squad. Missing card data is logged and null is
        /// returned; the unit must have a squad.
        /// </summary>
        ICard ICamaraderieManeuverManager.GetRewardCardForEnemyUnit(Unit enemyUnit)
        {
            var camaraderieCardData = Game.GetCamaraderieCardData(enemyUnit.Squad.SquadData.maneuverCardReward);
            if (camaraderieCardData != null)
            {
                return new CamaraderieManeuverRewardCard(Game, camaraderieCardData);    
            }
            Debug.LogErrorFormat("Camaraderie Card {0} not found!", enemyUnit.Squad.SquadData.maneuverCardReward);
            return null;
        }
        
        #endregion
    }
}
