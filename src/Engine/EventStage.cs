/*
 * Represents one step of an event shown to the player: a prompt with options, or a chatter,
 * hierarchy, healing, resurrection or cutscene stage, tagged with a priority. The data constructor
 * builds the option list, expanding healing options into one per occupied squad slot and
 * targeting-logic options into one per matching task or squad. It also wires each option's
 * selection back to this stage. Player actions arrive through Select on an option or through the
 * heal, resurrect, dismiss and hierarchy methods, and each becomes one of this stage's events.
 * Cutscene stages also resolve the squads, adversaries, units and chatter for each side.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Adversary;
using System;
using System.Collections.Generic;

namespace Peltetix.SRRW.Engine
{
    public class EventStage : GameElement
    {
        /// <summary>
        /// Priority is stored, saved and passed to hero chatter generation. Nothing here orders
        /// stages by it.
        /// </summary>
        public enum EventPriority
        {
            InCombat,
            EventOption,
            PostCombat,
            PostCamaraderieGame,
            SquadEncounter,
            MapTask,
            MissionTrigger
        }
        /// <summary>
        /// Set from the data's eventType string, or fixed by the chatter and hierarchy
        /// constructors. It decides which action methods actually raise their events.
        /// </summary>
        public enum EventType
        {
            Default,
            Passthrough,
            ContextSelection,
            HealingSelection,
            Resurrection,
            Chatter,
            Hierarchy,
            Blockade,
            Cutscene,
            Transition,
            SquadLeaderCustomization,
        }

        public enum HealingContext
        {
            None,
            Health,
            Armor,
            Shields,
        }
        /// <summary>
        /// This is the choice passed to OnHealingEventOptionSelected: a single unit, the whole
        /// group, or a refusal.
        /// </summary>
        public enum HealingOption
        {
            Unit,
            Group,
            Decline,
        }
        /// <summary>
        /// Selects what LoadCutsceneContext puts on one side of a cutscene. Empty has no case
        /// there, so that side keeps what the constructor was given.
        /// </summary>
        public enum CutsceneContext
        {
            Empty,
            PlayerSquad,
            SpecificSquad,
            AdversaryUnit,
            AdversarySquad,
        }

        /// <summary>
        /// Every event starts with an empty handler, so it can be raised without a null check.
        /// </summary>
        public event Action<EventStage, EventOption> OnEventOptionSelected = (a, b) => { };
        public event Action<EventStage, HealingOption, Unit> OnHealingEventOptionSelected = (a, b, c) => { };
        public event Action<EventStage, Unit> OnResurrectionEventOptionSelected = (a, b) => { };
        public event Action<EventStage> OnEventDismissed = (a) => { };
        public event Action<EventStage> OnHierarchyEventFinished = (a) => { };

        Data.EventStageData eventStageData = null;

        EventPriority priority = EventPriority.EventOption;
        GameElementCollection<EventOption> options = null;
        EventType type = EventType.Default;

        /// <summary>
        /// -1 means nothing has been chosen yet. OnOptionSelected sets it, and it is kept in the
        /// save.
        /// </summary>
        int selectedOptionIndex = -1;

        Map.MapTask mapTask = null;
        ITargetingLogicSource source = null;
        Combat.CombatUnit combatUnit = null;

        HeroChatter heroChatter = null;
        AdversaryChatter adversaryChatter = null;

        GameElementCollection<AdversaryHierarchyDelta> hierarchyEventData = null;

        Squad leftSquad = null;
        Squad rightSquad = null;
        Adversary.Adversary leftAdversary = null;
        Adversary.Adversary rightAdversary = null;
        /// <summary>
        /// Cutscene unit slots, indexed by Combat.Position cast to int. Empty slots hold null.
        /// </summary>
        Unit[] leftCutsceneUnits = null;
        Unit[] rightCutsceneUnits = null;

        public EventStage(EventDirector eventDirector, EventStageData eventStageData, Dictionary<string, EventOptionData> eventOptionData, EventPriority priority, Map.MapTask mapTask, ITargetingLogicSource source, Combat.CombatUnit combatUnit, 
            Squad leftSquad, Squad rightSquad, Adversary.Adversary leftAdversary, Adversary.Adversary rightAdversary, Unit[] leftCutsceneUnits, Unit[] rightCutsceneUnits) 
            : base(eventDirector, eventStageData)
        {
            this.eventStageData = eventStageData;
            this.priority = priority;
            // mapTask must be set before the options are built, because both AddOption and
            // EventOption read it through MapTask as their targeting source.
            this.mapTask = mapTask;
            this.source = source;
            this.combatUnit = combatUnit;

            options = new GameElementCollection<EventOption>();
            // Each data entry becomes zero or more options, added in the dictionary's enumeration
            // order.
            foreach(var option in eventOptionData)
            {
                // A healing option is duplicated once per occupied slot, front row before back and
                // top to bottom. A squad with four units gives four options, each naming its own
                // unit.
                if (option.Value.healUnitPercentage > 0)
                {
                    if(Game.PlayerSquad.FrontTopUnit != null)
                    {
                        AddOption(new EventOption(this, option.Value, Game.PlayerSquad.FrontTopUnit));
                    }
                    if (Game.PlayerSquad.FrontMiddleUnit != null)
                    {
                        AddOption(new EventOption(this, option.Value, Game.PlayerSquad.FrontMiddleUnit));
                    }
                    if (Game.PlayerSquad.FrontBottomUnit != null)
                    {
                        AddOption(new EventOption(this, option.Value, Game.PlayerSquad.FrontBottomUnit));
                    }

                    if (Game.PlayerSquad.BackTopUnit != null)
                    {
                        AddOption(new EventOption(this, option.Value, Game.PlayerSquad.BackTopUnit));
                    }
                    if (Game.PlayerSquad.BackMiddleUnit != null)
                    {
                        AddOption(new EventOption(this, option.Value, Game.PlayerSquad.BackMiddleUnit));
                    }
                    if (Game.PlayerSquad.BackBottomUnit != null)
                    {
                        AddOption(new EventOption(this, option.Value, Game.PlayerSquad.BackBottomUnit));
                    }
                }
                else if (option.Value.targetBlockingTask && mapTask != null && mapTask.MapTaskData.Type == Map.MapTask.TaskType.Door && mapTask.BlockingSource != null)
                {
                    AddOption(new EventOption(this, option.Value, mapTask.BlockingSource));
                }
                else
                { 
                    AddOption(new EventOption(this, option.Value));
                }
            }

            // The type is set only after the options exist. Default is passed to ToEnum as the
            // fallback value.
            type = eventStageData.eventType.ToEnum(EventType.Default);
            this.leftSquad = leftSquad;
            this.rightSquad = rightSquad;
            this.leftAdversary = leftAdversary;
            this.rightAdversary = rightAdversary;
            // Six empty slots are created when none are supplied, so LoadCutsceneContext can write
            // to any position.
            this.leftCutsceneUnits = leftCutsceneUnits ?? new Unit[6];
            this.rightCutsceneUnits = rightCutsceneUnits ?? new Unit[6];
            if (type == EventType.Cutscene)
            {
                // The fields are passed by ref, so a resolved context overwrites the squads,
                // adversaries and units given to the constructor.
                LoadCutsceneContext(eventStageData.LeftCutsceneContext, eventStageData.leftCutsceneContextIDs, ref this.leftSquad, ref this.leftAdversary, ref this.leftCutsceneUnits);
                LoadCutsceneContext(eventStageData.RightCutsceneContext, eventStageData.rightCutsceneContextIDs, ref this.rightSquad, ref this.rightAdversary, ref this.rightCutsceneUnits);

                // The left side is handled first, and chatter is generated only while none exists
                // yet, so at most one side's chatter is kept.
                LoadCutsceneChatter(eventStageData.LeftCutsceneContext, this.leftAdversary, eventStageData.heroChatter, eventStageData.leftAdversaryChatter);
                LoadCutsceneChatter(eventStageData.RightCutsceneContext, this.rightAdversary, eventStageData.heroChatter, eventStageData.rightAdversaryChatter);
            }
        }
        /// <summary>
        /// Chatter and hierarchy stages have no data record and no options; EventOptionCount
        /// reports 0 for them.
        /// </summary>
        public EventStage(EventDirector eventDirector, HeroChatter heroChatter, EventPriority priority) : base(eventDirector)
        {
            this.priority = priority;
            this.heroChatter = heroChatter;

            type = EventType.Chatter;
        }
        public EventStage(EventDirector eventDirector, AdversaryChatter adversaryChatter, EventPriority priority) : base(eventDirector)
        {
            this.priority = priority;
            this.adversaryChatter = adversaryChatter;

            type = EventType.Chatter;
        }
        public EventStage(EventDirector eventDirector, GameElementCollection<AdversaryHierarchyDelta> hierarchyEventData, EventPriority priority) : base(eventDirector)
        {
            this.priority = priority;
            this.hierarchyEventData = hierarchyEventData;

            type = EventType.Hierarchy;
        }
        public EventStage(IGameContext context) : base(context) { }

        public override void Load(SRRWGameSave.GameElementSave save)
        {
            base.Load(save);

            var eventStageSave = save as SRRWGameSave.EventStageSave;

            eventStageData = eventStageSave.LoadEventStageData();

            priority = eventStageSave.LoadPriority();
            options = eventStageSave.LoadOptions();
            type = eventStageSave.LoadType();

            mapTask = eventStageSave.LoadMapTask();
            source = eventStageSave.LoadSource();
            combatUnit = eventStageSave.LoadCombatUnit();
            selectedOptionIndex = eventStageSave.LoadSelectedOptionIndex();

            heroChatter = eventStageSave.LoadHeroChatter();
            adversaryChatter = eventStageSave.LoadAdversaryChatter();

            hierarchyEventData = eventStageSave.LoadHierarchyEventData();

            leftSquad = eventStageSave.LoadLeftSquad();
            rightSquad = eventStageSave.LoadRightSquad();
            leftAdversary = eventStageSave.LoadLeftAdversary();
            rightAdversary = eventStageSave.LoadRightAdversary();
            leftCutsceneUnits = eventStageSave.LoadLeftCutsceneUnits();
            rightCutsceneUnits = eventStageSave.LoadRightCutsceneUnits();

            // Selection handlers are not stored in the save, so each restored option is rewired
            // here. Without this, selecting a restored option would neither set
            // selectedOptionIndex nor raise OnEventOptionSelected.
            if (options != null)
            {
                for (int i = 0, count = options.Count; i < count; i++)
                {
                    options[i].OnOptionSelected += OnOptionSelected;
                }
            }
        }
        public override void Save(SRRWGameSave.GameElementSave save)
        {
            base.Save(save);

            var eventStageSave = save as SRRWGameSave.EventStageSave;

            eventStageSave.SaveEventStageData(eventStageData);

            eventStageSave.SavePriority(priority);
            eventStageSave.SaveOptions(options);
            eventStageSave.SaveType(type);

            eventStageSave.SaveMapTask(mapTask);
            eventStageSave.SaveSource(source);
            eventStageSave.SaveCombatUnit(combatUnit);
            eventStageSave.SaveSelectedOptionIndex(selectedOptionIndex);

            eventStageSave.SaveHeroChatter(heroChatter);
            eventStageSave.SaveAdversaryChatter(adversaryChatter);

            eventStageSave.SaveLeftSquad(leftSquad);
            eventStageSave.SaveRightSquad(rightSquad);
            eventStageSave.SaveLeftAdversary(leftAdversary);
            eventStageSave.SaveRightAdversary(rightAdversary);
            eventStageSave.SaveLeftCutsceneUnits(leftCutsceneUnits);
            eventStageSave.SaveRightCutsceneUnits(rightCutsceneUnits);

            // Hierarchy data is written only when present. Only the hierarchy constructor sets it.
            if (hierarchyEventData != null)
            {
                eventStageSave.SaveHierarchyEventData(hierarchyEventData);
            }
        }

        public Data.EventStageData EventStageData => eventStageData;

        public EventOption SelectedEventOption
        {
            get
            {
                // Covers the initial -1 and any index past the end of the list, returning null in
                // both cases.
                if(selectedOptionIndex >= 0 && selectedOptionIndex < options.Count)
                {
                    return options[selectedOptionIndex];
                }
                else
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// The event text is re-formatted against the active mission on every read.
        /// </summary>
        public string EventText => Game.GetEventString(eventStageData.eventText).Format(Game.ActiveMission, null, null);
        /// <summary>
        /// Returns null rather than an empty string when the data has no title.
        /// </summary>
        public string EventTitle => string.IsNullOrEmpty(eventStageData.eventTitle) ? null : Game.GetEventString(eventStageData.eventTitle);

        public GameElementCollection<EventOption>.ReadOnlyCollection EventOptions => options.ReadOnly;
        public int EventOptionCount => options == null ? 0 : options.Count;

        public EventType Type => type;
        public EventPriority Priority => priority;
        public Map.MapTask MapTask => mapTask;
        public ITargetingLogicSource Source => source;
        public Combat.CombatUnit CombatUnit => combatUnit;
        public int SelectedOptionIndex => selectedOptionIndex;
        public HeroChatter HeroChatter => heroChatter;
        public IAdversaryChatter AdversaryChatter => adversaryChatter;
        public IReadOnlyList<IAdversaryHierarchyDelta> HierarchyEventData => hierarchyEventData.ReadOnly;

        public Squad LeftSquad => leftSquad;
        public Squad RightSquad => rightSquad;
        public Adversary.Adversary LeftAdversary => leftAdversary;
        public Adversary.Adversary RightAdversary => rightAdversary;
        public Unit[] LeftCutsceneUnits => leftCutsceneUnits;
        public Unit[] RightCutsceneUnits => rightCutsceneUnits;

        /// <summary>
        /// The three healing calls are ignored unless this is a healing selection stage. Each
        /// passes its choice, and only the Unit choice carries a unit.
        /// </summary>
        public void OnHealUnitSelected(Unit unit)
        {
            if(type == EventType.HealingSelection)
            {
                OnHealingEventOptionSelected(this, HealingOption.Unit, unit);
            }
        }
        public void OnHealGroupSelected()
        {
            if (type == EventType.HealingSelection)
            {
                OnHealingEventOptionSelected(this, HealingOption.Group, null);
            }
        }
        public void OnHealingDeclined()
        {
            if (type == EventType.HealingSelection)
            {
                OnHealingEventOptionSelected(this, HealingOption.Decline, null);
            }
        }

        /// <summary>
        /// Ignored unless this is a resurrection stage.
        /// </summary>
        public void OnResurrectUnitSelected(Unit unit)
        {
            if (type == EventType.Resurrection)
            {
                OnResurrectionEventOptionSelected(this, unit);
            }
        }

        /// <summary>
        /// Raised for any stage type, with no check.
        /// </summary>
        public void DismissEvent()
        {
            OnEventDismissed(this);
        }

        public void FinishHierarchyEvent()
        {
            if (type == EventType.Hierarchy)
            {
                OnHierarchyEventFinished(this);
            }
        }

        /// <summary>
        /// If the option's data names known multi-option targeting logic, the option passed in is
        /// not added itself. Only its data is reused to create one option per matching task or
        /// squad, found in areas within range of the stage's map task or, failing that, the player
        /// squad. If nothing matches, that data produces no option at all. Otherwise the option is
        /// wired and added unchanged.
        /// </summary>
        private void AddOption(EventOption option)
        {
            if (Game.HasTargetingLogicData(option.EventOptionData.multiOptionTargetingLogic))
            {
                TargetingLogicData targetingLogic = Game.GetTargetingLogicData(option.EventOptionData.multiOptionTargetingLogic);

                ITargetingLogicSource source = option.EventStage.MapTask ?? (ITargetingLogicSource)Game.PlayerSquad;
                Map.MapArea sourceArea = source.GetArea();
                List<Map.MapArea> viableAreas = Game.ActiveMission.FindAreasCallback(sourceArea, targetingLogic.minimumProximity, targetingLogic.maximumProximity);

                TargetingLogicData.Type targetingType = targetingLogic.GetTargetingType();
                switch (targetingType)
                {
                    case TargetingLogicData.Type.Task:

                        List<Map.MapTask> allTasks = new List<Map.MapTask>();
                        foreach (Map.MapArea area in viableAreas)
                        {
                            allTasks.AddRange(area.GetAllTasksInArea(targetingLogic));
                        }

                        if(allTasks.Count > 0)
                        {
                            int taskOptionCount = 0;

                            foreach(Map.MapTask task in allTasks)
                            {
                                EventOption taskOption = new EventOption(this, option.EventOptionData, task);
                                taskOption.OnOptionSelected += OnOptionSelected;
                                options.Add(taskOption);

                                taskOptionCount++;

                                // A limit of zero or less means no cap. With a limit of 2 and five
                                // matching tasks, only the first two become options, and the
                                // method returns early.
                                if(targetingLogic.eventOptionLimit > 0 && taskOptionCount >= targetingLogic.eventOptionLimit)
                                {
                                    return;
                                }
                            }
                        }
                        break;
                    case TargetingLogicData.Type.Squad:

                        List<Squad> allSquads = new List<Squad>();
                        foreach (Map.MapArea area in viableAreas)
                        {
                            foreach (Squad squad in Game.ActiveEnemySquads)
                            {
                                // An enemy squad qualifies when it stands in this area, carries
                                // the logic's tags and is in a viable behaviour.
                                if ((squad.CurrentArea == area) && squad.HasUnitTags(targetingLogic.tags) && targetingLogic.IsViableSquadBehaviour(squad.CurrentMapSquadBehaviour))
                                {
                                    allSquads.Add(squad);
                                }
                            }
                        }

                        if (allSquads.Count > 0)
                        {
                            int squadOptionCount = 0;

                            foreach (Squad squad in allSquads)
                            {
                                EventOption squadOption = new EventOption(this, option.EventOptionData, squad);
                                squadOption.OnOptionSelected += OnOptionSelected;
                                options.Add(squadOption);

                                squadOptionCount++;

                                if (targetingLogic.eventOptionLimit > 0 && squadOptionCount >= targetingLogic.eventOptionLimit)
                                {
                                    return;
                                }
                            }
                        }
                        break;
                }
            }
            else
            {
                option.OnOptionSelected += OnOptionSelected;
                options.Add(option);
            }
        }
        /// <summary>
        /// The option's position is recorded before the event is raised, so listeners can already
        /// read SelectedEventOption.
        /// </summary>
        private void OnOptionSelected(EventOption option)
        {
            selectedOptionIndex = options.IndexOf(option);

            OnEventOptionSelected(this, option);
        }
        /// <summary>
        /// Writes through ref into one side's squad, adversary and unit array. Player and specific
        /// squads fill every position from A1 to B3 and clear the adversary. A specific squad is
        /// chosen with RandomElement from the context IDs and fetched through
        /// GetOrGenerateEnemySquad. An Empty context, or no IDs, leaves all three as they were.
        /// </summary>
        private void LoadCutsceneContext(CutsceneContext context, string[] contextIDs, ref Squad squad, ref Adversary.Adversary adversary, ref Unit[] units)
        {
            switch (context)
            {
                case CutsceneContext.PlayerSquad:
                    squad = Game.PlayerSquad;
                    adversary = null;
                    // The loop runs from A1 to B3 inclusive, and the same int cast serves as both
                    // the array index and the squad slot index.
                    for (Combat.Position position = Combat.Position.A1; position <= Combat.Position.B3; position++)
                    {
                        units[(int)position] = Game.PlayerSquad.GetUnitAtIndex((int)position);
                    }
                    break;
                case CutsceneContext.SpecificSquad:
                    if (contextIDs.Length > 0)
                    {
                        string contextSquadID = contextIDs.RandomElement();
                        squad = Game.GetOrGenerateEnemySquad(contextSquadID);
                        adversary = null;
                        for (Combat.Position position = Combat.Position.A1; position <= Combat.Position.B3; position++)
                        {
                            units[(int)position] = squad.GetUnitAtIndex((int)position);
                        }
                    }
                    break;
                case CutsceneContext.AdversaryUnit:
                case CutsceneContext.AdversarySquad:
                    // Candidates are only ranks that exist and hold a living adversary. If none
                    // remain, squad, adversary and units stay unchanged.
                    List<Adversary.Adversary> adversaries = new List<Adversary.Adversary>();
                    foreach(string cutsceneRankID in contextIDs)
                    {
                        IAdversaryHierarchyRank hierarchyRank = Game.AdversaryHierarchy.GetRank(cutsceneRankID);
                        if(hierarchyRank != null && hierarchyRank.Adversary != null && !hierarchyRank.Adversary.Killed)
                        {
                            adversaries.Add(hierarchyRank.Adversary as Adversary.Adversary);
                        }
                    }
                    if(adversaries.Count > 0)
                    {
                        adversary = adversaries.RandomElement();
                        squad = adversary.GetCurrentSquad();
                        // A lone adversary unit is placed in B2 only, and the other slots keep
                        // their earlier contents.
                        if(context == CutsceneContext.AdversaryUnit)
                        {
                            units[(int)Combat.Position.B2] = squad.AdversaryUnit;
                        }
                        else
                        {
                            for (Combat.Position position = Combat.Position.A1; position <= Combat.Position.B3; position++)
                            {
                                units[(int)position] = squad.GetUnitAtIndex((int)position);
                            }
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// Hero chatter comes from a player squad side and adversary chatter from an adversary
        /// side. Both checks require that no chatter exists yet, so the first qualifying call wins.
        /// Specific squad and Empty sides produce no chatter.
        /// </summary>
        private void LoadCutsceneChatter(CutsceneContext context, Adversary.Adversary adversary, string heroChatterID, string adversaryChatterID)
        {
            switch (context)
            {
                case CutsceneContext.PlayerSquad:
                    if (heroChatter == null && adversaryChatter == null)
                    {
                        heroChatter = Game.GenerateHeroChatter(heroChatterID, Priority);
                    }
                    break;
                case CutsceneContext.AdversaryUnit:
                case CutsceneContext.AdversarySquad:
                    if (adversary != null && heroChatter == null && adversaryChatter == null)
                    {
                        adversaryChatter = Game.GenerateChatter(adversary, null, adversaryChatterID);
                    }
                    break;
            }
        }
    }
}
