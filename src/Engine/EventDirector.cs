/*
 * Queues event stages by priority and shows them one at a time. A stage starts only when no stage
 * or cinematic is active and no hierarchy cascade is pending. Stages arrive through TriggerEvent
 * from the game, mission and combat callbacks that ConnectToGame hooks. The active stage reports
 * back through handlers attached in the ActiveEvent setter. A chosen option is applied by
 * ProcessEventOption, possibly after a cinematic finishes. Most paths end by clearing the active
 * stage and calling ProcessEventQueue, which raises OnFinishedEventTriggers once nothing became
 * active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Adversary;
using static Peltetix.SRRW.Engine.Map;
using static Peltetix.SRRW.Engine.SRRWGameSave;
using UnityEngine;

namespace Peltetix.SRRW.Engine
{
    public class EventDirector : GameElement
    {
        /// <summary>
        /// Pending stages, ordered by their integer Priority; saved and restored together with the
        /// active event.
        /// </summary>
        PriorityQueue<EventStage> eventQueue;
        /// <summary>
        /// Backing field for ActiveEvent. It should be assigned through the property so the stage
        /// handlers move with it; Reset is the one place that sets it directly.
        /// </summary>
        EventStage activeEvent;
        /// <summary>
        /// The combat whose OnTeamKilled is hooked; OnCombatConnected keeps this to at most one
        /// combat at a time.
        /// </summary>
        Combat currentCombat;
        /// <summary>
        /// Non-null while a cinematic plays. ProcessEventQueue starts nothing during that time, and
        /// FinishActiveCinematic later applies the cinematic's option.
        /// </summary>
        MapCinematic activeCinematic;

        /// <summary>
        /// Every event starts with an empty delegate, so it can be raised without a null check even
        /// when nobody listens.
        /// </summary>
        public event Action<EventStage> OnEventTriggered = delegate { };

        public event Action<EventStage, EventOption> OnEventOptionSelected = delegate { };

        public event Action OnFinishedEventTriggers = delegate { };

        public event Action<MissionLogic> OnMissionLogicTriggered = delegate { };

        public event Action<MapCinematic> OnCinematicTriggered = delegate { };

        public event Action OnCinematicFinished = delegate { };

        public event Action<MapTask> OnLookAtTask = delegate { };

        public EventDirector(SRRWGame game) : base(game)
        {
            // ConnectToGame subscribes to game events. Save stores only the queue and the active
            // event, so Load calls it again to restore those subscriptions.
            eventQueue = new PriorityQueue<EventStage>();
            ConnectToGame(game);
        }

        /// <summary>
        /// Loading constructor; the queue and the game subscriptions come from Load.
        /// </summary>
        public EventDirector(IGameContext context) : base(context)
        {
        }

        public override void Load(GameElementSave save)
        {
            base.Load(save);

            EventDirectorSave directorSave = save as EventDirectorSave;
            eventQueue = directorSave.LoadEventQueue();
            // Assigned through the property, so the restored stage gets the director's handlers
            // attached.
            ActiveEvent = directorSave.LoadActiveEvent();
            ConnectToGame(Game);
        }

        public override void Save(GameElementSave save)
        {
            base.Save(save);

            EventDirectorSave directorSave = save as EventDirectorSave;
            directorSave.SaveEventQueue(eventQueue);
            directorSave.SaveActiveEvent(ActiveEvent);
        }

        public bool HasPendingEvents => eventQueue.Count > 0;
        public bool HasActiveEvent => ActiveEvent != null;
        public bool HasActiveCinematic => activeCinematic != null;
        /// <summary>
        /// True when the active stage is a Passthrough stage, the kind resolved by the weighted
        /// pick in ProcessPassthroughEvent.
        /// </summary>
        public bool HasLogicalEvent => ActiveEvent != null && ActiveEvent.Type == EventStage.EventType.Passthrough;

        /// <summary>
        /// The setter moves all five handlers from the old stage to the new one. Only the current
        /// stage's callbacks then reach the director, and a replaced stage can no longer call back
        /// through them.
        /// </summary>
        public EventStage ActiveEvent
        {
            get => activeEvent;

            private set
            {
                if (activeEvent != null)
                {
                    activeEvent.OnEventOptionSelected -= OnActiveEventOptionSelected;
                    activeEvent.OnHealingEventOptionSelected -= OnActiveEventHealingEventOptionSelected;
                    activeEvent.OnResurrectionEventOptionSelected -= OnActiveEventResurrectionEventOptionSelected;
                    activeEvent.OnEventDismissed -= OnActiveEventDismissed;
                    activeEvent.OnHierarchyEventFinished -= OnActiveEventHierarchyEventFinished;
                }

                activeEvent = value;

                if (activeEvent != null)
                {
                    activeEvent.OnEventOptionSelected += OnActiveEventOptionSelected;
                    activeEvent.OnHealingEventOptionSelected += OnActiveEventHealingEventOptionSelected;
                    activeEvent.OnResurrectionEventOptionSelected += OnActiveEventResurrectionEventOptionSelected;
                    activeEvent.OnEventDismissed += OnActiveEventDismissed;
                    activeEvent.OnHierarchyEventFinished += OnActiveEventHierarchyEventFinished;
                }
            }
        }

        public MapCinematic ActiveCinematic => activeCinematic;

        /// <summary>
        /// Selects one selectable option at random, weighted by selectionChance.
        /// </summary>
        public void ProcessPassthroughEvent(EventStage eventStage)
        {
            float totalChance = 0;

            // Works on a copy, so unselectable options can be dropped without touching the stage's
            // own list.
            List<EventOption> selectables = new List<EventOption>(eventStage.EventOptions);

            for (int i = 0, count = selectables.Count; i < count; ++i)
            {
                EventOption eventOption = selectables[i];
                if (eventOption.IsSelectable)
                {
                    totalChance += eventOption.EventOptionData.selectionChance;
                }
                else
                {
                    // Removing an item shifts later items down, so i and count both step back.
                    // This revisits the same index and keeps the loop bound in range.
                    selectables.RemoveAt(i);
                    --i;
                    --count;
                }
            }

            // Walks the options, subtracting each weight until the roll falls within one. Chances
            // 2, 3 and 5 give a total of 10; a roll of 4 exceeds 2, leaving 2, which is within 3,
            // so the second option wins. If every selectable weight is zero, the roll is 0 and the
            // first option is taken.
            float randomSelection = UnityEngine.Random.Range(0f, totalChance);
            foreach (EventOption eventOption in selectables)
            {
                float chance = eventOption.EventOptionData.selectionChance;
                if (randomSelection <= chance)
                {
                    eventOption.Select();
                    return;
                }

                randomSelection -= chance;
            }

            // Reached when no option was selectable, since the loop then has nothing to pick. The
            // stage is dropped and the queue advanced, as any other finished stage would be.
            Debug.LogErrorFormat("Failed to select a passthrough event option: {0}", eventStage.ID);
            ActiveEvent = null;
            ProcessEventQueue();
            if (ActiveEvent == null)
                OnFinishedEventTriggers();
        }

        public void PrepareForHierarchyEvent()
        {
            ((AdversaryHierarchy)Game.AdversaryHierarchy).CheckPreviousCascade();
        }

        public void ProcessHierarchyEvent(EventStage eventStage)
        {
            // Only Reveal deltas are acted on here; other delta types pass through the switch with
            // no effect.
            foreach (IAdversaryHierarchyDelta delta in eventStage.HierarchyEventData)
            {
                switch(delta.Type)
                {
                    case HierarchyDeltaType.Reveal:
                        ((Adversary.Adversary)delta.Adversary).Reveal();
                        break;
                }
            }
        }

        public void Reset()
        {
            // Clears the queue and all current references. The game subscriptions made in
            // ConnectToGame stay in place. activeEvent is set without the property, so no handlers
            // are detached here.
            eventQueue.Clear();
            activeEvent = null;
            currentCombat = null;
            activeCinematic = null;
        }

        private void ConnectToGame(SRRWGame game)
        {
            game.OnPlayerPerformedTask += OnPlayerPerformedTask;
            game.OnMissionConnected += OnMissionConnected;
            game.OnMissionDisconnected += OnMissionDisconnected;
            // If the game is already on a mission or in combat, the connect handlers are called at
            // once. A director created or loaded mid-mission or mid-combat thus attaches to them
            // without waiting for the next connect event.
            if (game.IsOnMission())
                OnMissionConnected(game.ActiveMission);
            game.OnCombatConnected += OnCombatConnected;
            game.OnCombatDisconnected += OnCombatDisconnected;
            if (game.IsInCombat())
                OnCombatConnected(game.ActiveCombat);
            game.OnFinishedCombat += OnFinishedCombat;
            game.OnTriggerHierarchyEvent += OnHierarchyEventTriggeredByMission;
        }

        private void OnPlayerPerformedTask(MapTask task)
        {
            // Each of the three task states maps to its own event ID in the task data; any other
            // state does nothing. The HasPendingTaskEvent guard stops the same event for the same
            // task from being queued twice while one is active or waiting.
            switch (task.State)
            {
                case MapTask.TaskState.Activated:
                    if (Game.HasEvent(task.MapTaskData.activatedEvent) &&
                        !HasPendingTaskEvent(task.MapTaskData.activatedEvent, task))
                    {
                        EventStage eventStage = Game.GenerateEvent(
                            task.MapTaskData.activatedEvent,
                            EventStage.EventPriority.MapTask,
                            task);

                        TriggerEvent(eventStage);
                    }
                    break;
                case MapTask.TaskState.Deactivated:
                    if (Game.HasEvent(task.MapTaskData.deactivatedEvent) &&
                        !HasPendingTaskEvent(task.MapTaskData.deactivatedEvent, task))
                    {
                        EventStage eventStage = Game.GenerateEvent(
                            task.MapTaskData.deactivatedEvent,
                            EventStage.EventPriority.MapTask,
                            task);

                        TriggerEvent(eventStage);
                    }
                    break;
                case MapTask.TaskState.Destroyed:
                    if (Game.HasEvent(task.MapTaskData.destroyedEvent) &&
                        !HasPendingTaskEvent(task.MapTaskData.destroyedEvent, task))
                    {
                        EventStage eventStage = Game.GenerateEvent(
                            task.MapTaskData.destroyedEvent,
                            EventStage.EventPriority.MapTask,
                            task);

                        TriggerEvent(eventStage);
                    }
                    break;
            }
        }

        private bool HasPendingTaskEvent(string eventID, MapTask task)
        {
            // Checks the active stage first, then every queued stage, matching on both the event
            // ID and the task.
            if (IsTaskEvent(activeEvent, eventID, task))
                return true;

            foreach (EventStage eventStage in eventQueue)
            {
                if (IsTaskEvent(eventStage, eventID, task))
                    return true;
            }

            return false;
        }

        private bool IsTaskEvent(EventStage eventStage, string eventID, MapTask task)
        {
            return eventStage != null && eventStage.ID == eventID && eventStage.MapTask == task;
        }

        private void OnMissionConnected(Mission mission)
        {
            // These four subscriptions are mirrored exactly in OnMissionDisconnected, so a
            // disconnected mission stops feeding stages.
            mission.OnEventTriggered += OnEventTriggeredByMission;
            mission.OnTriggerHeroChatter += OnHeroChatterTriggeredByMission;
            mission.OnTriggerChatter += OnChatterTriggeredByMission;
            mission.OnTriggerHierarchyEvent += OnHierarchyEventTriggeredByMission;
        }

        private void OnMissionDisconnected(Mission mission)
        {
            mission.OnEventTriggered -= OnEventTriggeredByMission;
            mission.OnTriggerHeroChatter -= OnHeroChatterTriggeredByMission;
            mission.OnTriggerChatter -= OnChatterTriggeredByMission;
            mission.OnTriggerHierarchyEvent -= OnHierarchyEventTriggeredByMission;
        }

        private void OnEventTriggeredByMission(EventStage eventStage)
        {
            TriggerEvent(eventStage);
        }

        private void OnHeroChatterTriggeredByMission(HeroChatter chatter)
        {
            // Hero chatter keeps its own priority. Adversary chatter below always uses
            // MissionTrigger and is skipped when null.
            EventStage eventStage = new EventStage(this, chatter, chatter.EventPriority);
            TriggerEvent(eventStage);
        }

        private void OnChatterTriggeredByMission(Squad adversarySquad, AdversaryChatter chatter)
        {
            if (chatter != null)
            {
                EventStage eventStage = new EventStage(this, chatter, EventStage.EventPriority.MissionTrigger);
                TriggerEvent(eventStage);
            }
        }

        private void OnHierarchyEventTriggeredByMission(GameElementCollection<AdversaryHierarchyDelta> hierarchyEventData)
        {
            // Wraps the hierarchy deltas in a stage. This handler is hooked both to the game and
            // to each connected mission.
            EventStage eventStage = new EventStage(this, hierarchyEventData, EventStage.EventPriority.MissionTrigger);
            TriggerEvent(eventStage);
        }

        private void OnCombatConnected(Combat combat)
        {
            // Detaches the previous combat first, so only one combat's OnTeamKilled is ever
            // hooked.
            if (currentCombat != null)
                OnCombatDisconnected(currentCombat);
            currentCombat = combat;
            currentCombat.OnTeamKilled += OnTeamKilledInCombat;
        }

        private void OnCombatDisconnected(Combat combat)
        {
            // Ignores a disconnect for any combat other than the tracked one.
            if (currentCombat == combat)
            {
                currentCombat.OnTeamKilled -= OnTeamKilledInCombat;
                currentCombat = null;
            }
        }

        private void OnTeamKilledInCombat(Combat.CombatTeam team)
        {
            // The killed team's squad supplies the event ID, which is queued at PostCombat
            // priority. While a combat is connected, ProcessEventQueue holds back a head stage
            // whose priority is above EventOption.
            string eventID = team.Squad.SquadData.postCombatEvent;
            if (Game.HasEvent(eventID))
            {
                EventStage eventStage = Game.GenerateEvent(eventID, EventStage.EventPriority.PostCombat);
                TriggerEvent(eventStage);
            }
        }

        private void OnFinishedCombat(Combat.ResultType result, Squad enemySquad)
        {
            // Only Victory and Defeat look up an event in the enemy squad data; the other results
            // trigger nothing.
            if (result == Combat.ResultType.Victory)
            {
                if (Game.HasEvent(enemySquad.SquadData.playerVictoryEvent))
                {
                    EventStage eventStage = Game.GenerateEvent(
                        enemySquad.SquadData.playerVictoryEvent,
                        EventStage.EventPriority.PostCombat);
                    TriggerEvent(eventStage);
                }
            }
            else if (result == Combat.ResultType.Defeat)
            {
                if (Game.HasEvent(enemySquad.SquadData.defeatedPlayerEvent))
                {
                    EventStage eventStage = Game.GenerateEvent(
                        enemySquad.SquadData.defeatedPlayerEvent,
                        EventStage.EventPriority.PostCombat);
                    TriggerEvent(eventStage);
                }
            }
        }

        public void FinishActiveCinematic()
        {
            // A time-costing option goes to the mission clock instead of ProcessEventOption, and
            // the queue then resumes. Other options are applied with skipCinematic set, so the
            // same cinematic is not started again.
            if (activeCinematic.EventOption.EventOptionData.timeCost > 0)
            {
                Game.ActiveMission.Clock.ProcessTransientEventOption(activeCinematic.EventOption);
                activeCinematic = null;
                OnCinematicFinished();
                PostEventOptionProcessing();
                return;
            }

            ProcessEventOption(activeCinematic.EventOption, true);
            activeCinematic = null;
            OnCinematicFinished();
            // ProcessEventOption has already run the queue, but with activeCinematic still set it
            // could start nothing. This second call, made after clearing, lets queued stages
            // begin, including any that this option triggered.
            ProcessEventQueue();
        }

        public void TriggerEvent(EventStage eventStage)
        {
            // Enqueues by the stage's integer priority, then starts it straight away if nothing
            // blocks the queue.
            eventQueue.Enqueue(eventStage, (int)eventStage.Priority);
            ProcessEventQueue();
        }

        public void ProcessEventOption(EventOption eventOption, bool skipCinematic = false)
        {
            // Options apply only once the stage that offered them is no longer active.
            // OnActiveEventOptionSelected clears ActiveEvent before calling here.
            if (ActiveEvent != null)
                return;

            // A cinematic defers all effects until FinishActiveCinematic calls back with
            // skipCinematic true. It is skipped only when the profile suppresses map chatter and
            // the option allows suppression.
            if (!skipCinematic && !string.IsNullOrEmpty(eventOption.EventOptionData.triggerCinematic))
            {
                if (!PlayerProfile.GetSuppressMapChatter() || !eventOption.EventOptionData.suppressCinematicWithChatter)
                {
                    activeCinematic = new MapCinematic(eventOption);
                    OnCinematicTriggered(activeCinematic);
                    return;
                }
            }

            if (eventOption.Task != null && eventOption.EventOptionData.lookAtTask)
                OnLookAtTask(eventOption.Task);

            // Group and unit healing both read the same HealingContext, so an option restores
            // health, armor or shields, never a mix. Values here are percentages, unlike the
            // absolute amounts used by the healing-stage handler.
            if (eventOption.EventOptionData.healGroupPercentage > 0)
            {
                switch (eventOption.EventOptionData.HealingContext)
                {
                    case EventStage.HealingContext.Health:
                        Game.PlayerSquad.HealPercentage(eventOption.EventOptionData.healGroupPercentage);
                        break;
                    case EventStage.HealingContext.Armor:
                        Game.PlayerSquad.RepairArmor(eventOption.EventOptionData.healGroupPercentage);
                        break;
                    case EventStage.HealingContext.Shields:
                        Game.PlayerSquad.GainShields(eventOption.EventOptionData.healGroupPercentage);
                        break;
                }
            }

            if (eventOption.EventOptionData.healUnitPercentage > 0)
            {
                switch (eventOption.EventOptionData.HealingContext)
                {
                    case EventStage.HealingContext.Health:
                        eventOption.Unit.HealPercentage(eventOption.EventOptionData.healUnitPercentage);
                        break;
                    case EventStage.HealingContext.Armor:
                        eventOption.Unit.RepairArmor(eventOption.EventOptionData.healUnitPercentage);
                        break;
                    case EventStage.HealingContext.Shields:
                        eventOption.Unit.GainShields(eventOption.EventOptionData.healUnitPercentage);
                        break;
                }
            }

            if (eventOption.EventOptionData.resurrectPlayerSquad)
            {
                // Revives each available unit at zero health through the game's revival purchase;
                // the out result is discarded.
                Game.PlayerSquad.ForEachAvailableUnit(unit =>
                {
                    if (unit.CurrentHealth == 0)
                        Game.PurchaseUnitRevival(unit, out _);
                });
            }

            if (!string.IsNullOrEmpty(eventOption.EventOptionData.unlockCombo))
            {
                // The combo unlocks only when its data exists and the player squad has a unit of
                // each class. Both units receive the same Combo object.
                ComboData comboData = Game.GetComboData(eventOption.EventOptionData.unlockCombo);
                if (comboData != null)
                {
                    Unit primaryUnit = Game.PlayerSquad.GetUnitByClass(comboData.primaryUnitClassID);
                    Unit secondaryUnit = Game.PlayerSquad.GetUnitByClass(comboData.secondaryUnitClassID);

                    if (primaryUnit != null && secondaryUnit != null)
                    {
                        Combo combo = new Combo(comboData, primaryUnit, secondaryUnit);
                        primaryUnit.UnlockCombo(combo);
                        secondaryUnit.UnlockCombo(combo);
                    }
                }
            }

            OnEventOptionSelected(eventOption.EventStage, eventOption);

            // Each mission logic ID that exists is generated and passed to listeners at the
            // stage's priority. Its targeting source is the stage's map task, or the player squad
            // when the stage has none.
            foreach (string missionLogicID in eventOption.EventOptionData.triggerMissionLogic)
            {
                if (Game.HasMissionLogic(missionLogicID))
                {
                    OnMissionLogicTriggered(Game.GenerateMissionLogic(
                        missionLogicID,
                        eventOption.EventStage.MapTask ?? (ITargetingLogicSource)Game.PlayerSquad,
                        eventOption.Task,
                        eventOption.Squad,
                        false,
                        eventOption.EventStage.Priority));
                }
            }

            // A named enemy squad takes precedence. Combat against an adversary rank is tried only
            // when triggerCombat is empty, and only if that rank has an adversary.
            if (!string.IsNullOrEmpty(eventOption.EventOptionData.triggerCombat))
            {
                if (Game.HasEnemySquad(eventOption.EventOptionData.triggerCombat))
                {
                    Squad enemySquad = Game.GetOrGenerateEnemySquad(eventOption.EventOptionData.triggerCombat);

                    Game.StartCombatAgainst(
                        enemySquad, 
                        eventOption.PlayerCombatEffect, 
                        eventOption.EnemyCombatEffect);
                }
            }
            else if (!string.IsNullOrEmpty(eventOption.EventOptionData.triggerCombatAgainstAdversaryRank))
            {
                IAdversaryHierarchyRank rank =
                    Game.AdversaryHierarchy.GetRank(eventOption.EventOptionData.triggerCombatAgainstAdversaryRank);
                if (rank != null && rank.Adversary != null)
                {
                    Squad enemySquad = rank.Adversary.GetCurrentSquad();

                    Game.StartCombatAgainst(
                        enemySquad,
                        eventOption.PlayerCombatEffect,
                        eventOption.EnemyCombatEffect);
                }
            }

            if (eventOption.EventOptionData.triggerCamaraderieGame)
            {
                Game.StartCamaraderieGame(Game.Rules.postCamaraderieGameEvent);
            }

            // The merchant spawns at the stage's task if there is one. Otherwise it spawns at the
            // player when the squad is set and in an area; failing both, it is generated but not
            // spawned.
            if (Game.HasMerchant(eventOption.EventOptionData.triggerMerchant))
            {
                Merchant merchant = Game.GenerateMerchant(eventOption.EventOptionData.triggerMerchant);
                if (eventOption.EventStage.MapTask != null)
                    merchant.SpawnAtTask(eventOption.EventStage.MapTask);
                else if (Game.IsPlayerSquadSet() && Game.PlayerSquad.CurrentArea != null)
                    merchant.SpawnAtPlayer();
            }

            // For a stage tied to a combat unit, that unit's allied AI receives the option's
            // action along with the power cancel and replace settings.
            if (eventOption.EventStage.CombatUnit != null)
            {
                eventOption.EventStage.CombatUnit.Allies.AI.TriggerAction(
                    eventOption.EventStage.CombatUnit,
                    eventOption.EventOptionData.combatAction,
                    eventOption.EventOptionData.combatCancelPower,
                    eventOption.EventOptionData.combatReplacePower);
            }

            if (eventOption.TriggersEvent)
            {
                // The chained stage carries the stage's task and combat unit and is queued at
                // EventOption priority. TriggerEvent may start it at once, since ActiveEvent is
                // already null here.
                EventStage eventStage = Game.GenerateEvent(
                    eventOption.TriggeredEventID,
                    EventStage.EventPriority.EventOption,
                    eventOption.EventStage.MapTask,
                    combatUnit: eventOption.EventStage.CombatUnit);

                TriggerEvent(eventStage);
            }

            if (!string.IsNullOrEmpty(eventOption.EventOptionData.showTutorialTakeover))
            {
                Game.TriggerTutorial(eventOption.EventOptionData.showTutorialTakeover);
            }

            // Advances the queue and reports completion when nothing became active.
            PostEventOptionProcessing();
        }

        private void OnActiveEventOptionSelected(EventStage eventStage, EventOption eventOption)
        {
            // Ignores callbacks from a stage that is no longer the active one.
            if (ActiveEvent == eventStage)
            {
                ActiveEvent = null;
                
                if (Game.HasEvent(eventStage.EventStageData?.followupEvent))
                {
                    // The followup inherits both squads, both adversaries and the cutscene units.
                    // It is enqueued without ProcessEventQueue because starting it now would set
                    // ActiveEvent. ProcessEventOption would then return at its guard without
                    // applying the chosen option.
                    EventStage followupEvent = Game.GenerateEvent(
                        eventStage.EventStageData.followupEvent,
                        EventStage.EventPriority.EventOption,
                        leftSquad: eventStage.LeftSquad,
                        rightSquad: eventStage.RightSquad,
                        leftAdversary: eventStage.LeftAdversary,
                        rightAdversary: eventStage.RightAdversary,
                        leftCutsceneUnits: eventStage.LeftCutsceneUnits,
                        rightCutsceneUnits: eventStage.RightCutsceneUnits);
                    eventQueue.Enqueue(followupEvent, (int)followupEvent.Priority);
                }

                // Time-costing options go to the mission clock instead of ProcessEventOption,
                // after an optional cinematic under the same suppression rule.
                // FinishActiveCinematic later routes such options to the clock as well.
                if (eventOption.EventOptionData.timeCost > 0)
                {
                    if (!string.IsNullOrEmpty(eventOption.EventOptionData.triggerCinematic))
                    {
                        if (!PlayerProfile.GetSuppressMapChatter() || !eventOption.EventOptionData.suppressCinematicWithChatter)
                        {
                            activeCinematic = new MapCinematic(eventOption);
                            OnCinematicTriggered(activeCinematic);
                            return;
                        }
                    }

                    Game.ActiveMission.Clock.ProcessTransientEventOption(eventOption);
                    PostEventOptionProcessing();
                    return;
                }

                ProcessEventOption(eventOption);
            }
        }

        /// <summary>
        /// Shared tail for the handlers: start the next stage if possible, and raise
        /// OnFinishedEventTriggers only when none became active.
        /// </summary>
        private void PostEventOptionProcessing()
        {
            ProcessEventQueue();
            if (ActiveEvent == null)
                OnFinishedEventTriggers();
        }

        private void OnActiveEventHealingEventOptionSelected(
            EventStage eventStage,
            EventStage.HealingOption healingOption,
            Unit unit)
        {
            if (ActiveEvent == eventStage)
            {
                // Applies absolute heal amounts to one unit or to the whole player squad, by the
                // stage's HealingContext; Decline applies nothing and still finishes the stage.
                switch (healingOption)
                {
                    case EventStage.HealingOption.Unit:
                        switch (eventStage.EventStageData.HealingContext)
                        {
                            case EventStage.HealingContext.Health:
                                unit.HealAbsolute(eventStage.EventStageData.healUnitAmount);
                                break;
                            case EventStage.HealingContext.Armor:
                                unit.RepairArmor(eventStage.EventStageData.healUnitAmount);
                                break;
                            case EventStage.HealingContext.Shields:
                                unit.GainShields(eventStage.EventStageData.healUnitAmount);
                                break;
                        }

                        // The energy change runs only when the stage names a known energy type. It
                        // takes both a percent and an absolute amount from the stage data.
                        EnergyTypeData unitEnergyTypeData =
                            Game.GetEnergyTypeData(eventStage.EventStageData.unitEnergyType);
                        
                        if (unitEnergyTypeData != null)
                        {
                            unit.ChangeEnergy(
                                unitEnergyTypeData,
                                eventStage.EventStageData.unitEnergyChangePercent,
                                eventStage.EventStageData.unitEnergyChangeAbsolute);
                        }
                        break;
                    case EventStage.HealingOption.Group:
                        switch (eventStage.EventStageData.HealingContext)
                        {
                            case EventStage.HealingContext.Health:
                                Game.PlayerSquad.HealAbsolute(eventStage.EventStageData.healGroupAmount);
                                break;
                            case EventStage.HealingContext.Armor:
                                Game.PlayerSquad.RepairArmor(eventStage.EventStageData.healGroupAmount);
                                break;
                            case EventStage.HealingContext.Shields:
                                Game.PlayerSquad.GainShields(eventStage.EventStageData.healGroupAmount);
                                break;
                        }

                        EnergyTypeData groupEnergyTypeData =
                            Game.GetEnergyTypeData(eventStage.EventStageData.groupEnergyType);

                        if (groupEnergyTypeData != null)
                        {
                            Game.PlayerSquad.ChangeEnergy(
                                groupEnergyTypeData,
                                eventStage.EventStageData.groupEnergyChangePercent,
                                eventStage.EventStageData.groupEnergyChangeAbsolute);
                        }
                        break;
                    case EventStage.HealingOption.Decline:
                        break;
                }

                // If the stage has options, the first one continues as a normal selection, which
                // clears the stage and handles follow-ups. Without options, the stage is cleared
                // here.
                if (eventStage.EventOptions.Count > 0)
                    OnActiveEventOptionSelected(eventStage, eventStage.EventOptions[0]);
                else 
                {
                    ActiveEvent = null;
                    ProcessEventQueue();
                    if (ActiveEvent == null)
                        OnFinishedEventTriggers();
                }
            }
        }

        private void OnActiveEventResurrectionEventOptionSelected(
            EventStage eventStage,
            Unit unit)
        {
            // The revival runs only for the active stage, while ActiveEvent is cleared and the
            // queue advanced in either case.
            if (ActiveEvent == eventStage)
            {
                Game.PurchaseUnitRevival(unit, out _);
            }

            ActiveEvent = null;
            ProcessEventQueue();
            if (ActiveEvent == null)
                OnFinishedEventTriggers();
        }

        private void OnActiveEventDismissed(EventStage eventStage)
        {
            if (ActiveEvent == eventStage)
            {
                ActiveEvent = null;

                // Here no option has to run first, so the followup goes through TriggerEvent. The
                // ProcessEventQueue after it then finds a stage already active or starts one.
                if (Game.HasEvent(eventStage.EventStageData?.followupEvent))
                {
                    EventStage followupEvent = Game.GenerateEvent(
                        eventStage.EventStageData.followupEvent,
                        EventStage.EventPriority.EventOption,
                        leftSquad: eventStage.LeftSquad,
                        rightSquad: eventStage.RightSquad,
                        leftAdversary: eventStage.LeftAdversary,
                        rightAdversary: eventStage.RightAdversary,
                        leftCutsceneUnits: eventStage.LeftCutsceneUnits,
                        rightCutsceneUnits: eventStage.RightCutsceneUnits);
                    TriggerEvent(followupEvent);
                }

                ProcessEventQueue();
                if (ActiveEvent == null)
                    OnFinishedEventTriggers();
            }
        }

        private void OnActiveEventHierarchyEventFinished(EventStage eventStage)
        {
            // Clears a finished hierarchy stage and lets the queue move on.
            if (ActiveEvent == eventStage)
            {
                ActiveEvent = null;
                ProcessEventQueue();
                if (ActiveEvent == null)
                    OnFinishedEventTriggers();
            }
        }

        public void ProcessEventQueue()
        {
            // Starts at most one stage, and only when no stage or cinematic is active. During
            // combat, the stage at index 0 waits unless its priority is at most EventOption. Any
            // pending hierarchy cascade also holds the queue.
            if (ActiveEvent == null && activeCinematic == null && eventQueue.Count > 0)
            {
                if(currentCombat == null || eventQueue[0].Priority <= EventStage.EventPriority.EventOption)
                {
                    if(Game.AdversaryHierarchy.PendingCascade == CascadeType.None)
                    {
                        EventStage eventStage = eventQueue.Dequeue();
                        ActiveEvent = eventStage;
                        OnEventTriggered(ActiveEvent);
                    }
                }
            }
        }

        public void LegacyImpDungeonEntranceCrash()
        {
            // Removes queued stages whose ID is any of the three listed. It iterates backward so
            // RemoveAt does not shift the entries not yet visited.
            for(int i = eventQueue.Count - 1; i >= 0; --i)
            {
                string id = eventQueue[i].EventStageData.id;
                if(id == "menkuImpDungeonEntrance" ||
                   id == "noroshImpDungeonEntrance" ||
                   id == "daganImpDungeonEntrance")
                    eventQueue.RemoveAt(i);
            }
        }
    }
}
