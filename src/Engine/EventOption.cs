/*
 * Models one choice offered by an event stage. It keeps the option's data record and at most one
 * target (a unit, map task or squad), builds its cost, exchange and combat effects from that data,
 * and reports whether the player may pick it. Select checks IsSelectable, then raises
 * OnOptionSelected, which the owning EventStage subscribes to so it can record the choice. Reward
 * fields are filled later through SetRewardGenerationResults and
 * SetMultipleChoiceEquipmentRewards. Construction and Load both end in LoadData, so derived values
 * are rebuilt from data, while the randomly picked cinematic targets are saved and restored.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Camaraderie;
using Peltetix.SRRW.Engine.Adversary;
using System.Collections.Generic;

namespace Peltetix.SRRW.Engine
{
    public class EventOption : GameElement
    {
        /// <summary>
        /// Starts with an empty handler, so Select can raise it without a null check even when
        /// nothing has subscribed.
        /// </summary>
        public event System.Action<EventOption> OnOptionSelected = (a) => { };

        EventOptionData eventOptionData = null;
        /// <summary>
        /// Both collections are built by LoadData from the data record and are never written to the
        /// save.
        /// </summary>
        ResourceCollection resourceExchange = null;
        ResourceCollection resourceCost = null;
        /// <summary>
        /// These stay null when the data names no effect or the game has no effect under that ID.
        /// </summary>
        Effect playerCombatEffect = null;
        Effect enemyCombatEffect = null;

        EventStage eventStage = null;

        /// <summary>
        /// The constructor overload used sets at most one of unit, task and squad. That choice
        /// decides the element ID suffix and which name GetOptionText inserts.
        /// </summary>
        Unit unit = null;
        Map.MapTask task = null;
        Squad squad = null;
        /// <summary>
        /// Picked once at construction from targeting logic and then saved, so a reload keeps the
        /// same pick instead of rolling again.
        /// </summary>
        Map.MapTask cinematicSourceTaskOverride = null;
        GameElementCollection<Map.MapTask> cinematicTargetAllTasks = null;

        Equipment rewardedEquipment = null;
        CamaraderieCard rewardedCamaraderieCard = null;
        Unit unitRewarded = null;
        ResourceCollection rewardedResources = null;

        GameElementCollection<Equipment> multipleChoiceEquipment =  null;


        public EventOption(EventStage eventStage, EventOptionData eventOptionData) : this(eventStage, eventOptionData, eventOptionData.id) { }
        /// <summary>
        /// Each targeted overload appends the target's ID to the data ID, so one data record can
        /// yield several distinct options. For example, data ID heal with unit ID u3 gives heal_u3.
        /// </summary>
        public EventOption(EventStage eventStage, EventOptionData eventOptionData, Unit unit) : this(eventStage, eventOptionData, eventOptionData.id + "_" + unit.ID) { this.unit = unit; }
        public EventOption(EventStage eventStage, EventOptionData eventOptionData, Map.MapTask task) : this(eventStage, eventOptionData, eventOptionData.id + "_" + task.ID) { this.task = task; }
        public EventOption(EventStage eventStage, EventOptionData eventOptionData, Squad squad) : this(eventStage, eventOptionData, eventOptionData.id + "_" + squad.ID) { this.squad = squad; }
        private EventOption(EventStage eventStage, EventOptionData eventOptionData, string id) : base(eventStage, id) 
        { 
            // eventStage must be assigned before GetTargetingLogicTasks runs below, because that
            // method reads eventStage.MapTask as its targeting source.
            this.eventStage = eventStage;
            this.eventOptionData = eventOptionData;

            if (!string.IsNullOrEmpty(eventOptionData.cinematicOverrideSourceTaskWithTargetingLogic))
            {
                // Copying into a list runs the lazy iterator once. If no task qualifies, the
                // override stays null.
                List<Map.MapTask> tasks = new List<Map.MapTask>(GetTargetingLogicTasks(eventOptionData.cinematicOverrideSourceTaskWithTargetingLogic));
                if (tasks.Count > 0)
                {
                    // One of the matching tasks is chosen through RandomElement.
                    cinematicSourceTaskOverride = tasks.RandomElement();
                }
            }

            if (!string.IsNullOrEmpty(eventOptionData.cinematicTargetAllTasksWithTargetingLogic))
            {
                cinematicTargetAllTasks = new GameElementCollection<Map.MapTask>();
                // Unlike the source override, every matching task is kept here, in the order the
                // areas were found.
                cinematicTargetAllTasks.Add(GetTargetingLogicTasks(eventOptionData.cinematicTargetAllTasksWithTargetingLogic));
            }

            LoadData();
        }
        /// <summary>
        /// Used before Load, which fills every field from a save.
        /// </summary>
        public EventOption(IGameContext context) : base(context) { }

        public override void Load(SRRWGameSave.GameElementSave save)
        {
            base.Load(save);

            var eventOptionSave = save as SRRWGameSave.EventOptionSave;

            eventStage = eventOptionSave.LoadEventStage();
            eventOptionData = eventOptionSave.LoadEventOptionData();
            unit = eventOptionSave.LoadUnit();
            task = eventOptionSave.LoadTask();
            squad = eventOptionSave.LoadSquad();
            cinematicSourceTaskOverride = eventOptionSave.LoadCinematicSourceTaskOverride();
            cinematicTargetAllTasks = eventOptionSave.LoadCinematicTargetAllTasks();
            
            // Rebuilds cost, exchange and effects from the restored data record, since Save does
            // not store them.
            LoadData();
        }
        public override void Save(SRRWGameSave.GameElementSave save)
        {
            base.Save(save);

            (save as SRRWGameSave.EventOptionSave).SaveEventStage(eventStage);
            (save as SRRWGameSave.EventOptionSave).SaveEventOptionData(eventOptionData);
            (save as SRRWGameSave.EventOptionSave).SaveUnit(unit);
            (save as SRRWGameSave.EventOptionSave).SaveTask(task);
            (save as SRRWGameSave.EventOptionSave).SaveSquad(squad);
            (save as SRRWGameSave.EventOptionSave).SaveCinematicSourceTaskOverride(cinematicSourceTaskOverride);
            (save as SRRWGameSave.EventOptionSave).SaveCinematicTargetAllTasks(cinematicTargetAllTasks);
        }

        public EventOptionData EventOptionData => eventOptionData;
        public EventStage EventStage => eventStage;

        public string GetOptionText()
        {
            // The event string is first formatted against the active mission, then string.Format
            // fills its {0} placeholder with the target's name. A string without a placeholder
            // comes back unchanged.
            string optionText = Game.GetEventString(eventOptionData.optionText).Format(Game.ActiveMission, null, null);

            // The first non-null of unit, task and squad supplies the name.
            if (unit != null)
            {
                return string.Format(optionText, unit.FirstName);
            }
            else if (task != null)
            {
                return string.Format(optionText, task.Label);
            }
            else if (squad != null)
            {
                return string.Format(optionText, squad.Name);
            }
            else
            {
                return optionText;
            }
        }

        /// <summary>
        /// Every condition must hold. For example, an option with requiresEmptyPositionInSquad is
        /// blocked only while the squad is full.
        /// </summary>
        public bool IsSelectable => 
            Game.PlayerResources >= resourceCost &&
            Game.PlayerSquad.HasUnitIDs(eventOptionData.requiredUnitIDs) && Game.PlayerSquad.ExcludesUnitIDs(eventOptionData.forbiddenUnitIDs) &&
            Game.PlayerSquad.HasUnitWithTags(eventOptionData.requiredUnitTags) &&  Game.PlayerSquad.HasSquadTraits(eventOptionData.requiredSquadTraits) &&
            Game.HasAllUnitClassesAvailable(eventOptionData.forbiddenIfUnitClassesLocked) &&
            Game.AreAllUnitClassesNotRestrictedByOverlord(eventOptionData.forbiddenIfUnitClassesRestrictedByOverlord) &&
            Game.DoesPlayerHaveEquipment(eventOptionData.equipmentRequired) &&
            (!eventOptionData.requiresEmptyPositionInSquad || !Game.PlayerSquad.IsSquadFull) &&
            !IsForbiddenMissionTriggerActive() && 
            !IsOperationBlocked();


        public ResourceCollection.ReadOnlyCollection ResourceExchange => resourceExchange.ReadOnly;
        public ResourceCollection.ReadOnlyCollection ResourceCost => resourceCost.ReadOnly;

        /// <summary>
        /// True only if the referenced event exists in the game, so an unknown ID gives false while
        /// TriggeredEventID still returns it.
        /// </summary>
        public bool TriggersEvent => Game.HasEvent(eventOptionData.triggerEvent);
        public string TriggeredEventID => eventOptionData.triggerEvent;

        public Effect PlayerCombatEffect => playerCombatEffect;
        public Effect EnemyCombatEffect => enemyCombatEffect;

        public Unit Unit => unit; 
        public Map.MapTask Task => task;
        public Squad Squad => squad;

        public string OperationSquadEffectLabel => Game.GetEventString(eventOptionData.operationSquadEffectLabel);
        public string OperationTaskEffectLabel => Game.GetEventString(eventOptionData.operationTaskEffectLabel);

        public Equipment RewardedEquipment => rewardedEquipment;
        public CamaraderieCard RewardedCamaraderieCard => rewardedCamaraderieCard;
        public Unit UnitRewarded => unitRewarded;
        public ResourceCollection RewardedResources => rewardedResources;
        /// <summary>
        /// Null until SetMultipleChoiceEquipmentRewards supplies a collection.
        /// </summary>
        public GameElementCollection<Equipment>.ReadOnlyCollection MultipleChoiceEquipment => multipleChoiceEquipment?.ReadOnly;

        public Map.MapTask CinematicSourceTaskOverride => cinematicSourceTaskOverride;
        public GameElementCollection<Map.MapTask>.ReadOnlyCollection CinematicTargetAllTasks => cinematicTargetAllTasks?.ReadOnly;


        /// <summary>
        /// When the option is not selectable, this returns false and raises nothing. Otherwise the
        /// owning stage's handler runs before true is returned.
        /// </summary>
        public bool Select()
        {
            if (IsSelectable)
            {
                OnOptionSelected(this);
                return true;
            }

            return false;
        }
        public void SetRewardGenerationResults(Equipment rewardedEquipment, CamaraderieCard rewardedCamaraderieCard, Unit unitRewarded, ResourceCollection rewardedResources)
        {
            this.rewardedEquipment = rewardedEquipment;
            this.rewardedCamaraderieCard = rewardedCamaraderieCard;
            this.unitRewarded = unitRewarded;
            this.rewardedResources = rewardedResources;
        }
        public void SetMultipleChoiceEquipmentRewards(GameElementCollection<Equipment> multipleChoiceEquipment)
        {           
            this.multipleChoiceEquipment = multipleChoiceEquipment;
        }
        /// <summary>
        /// Hands the pick to Game.RewardMultipleChoiceEquipment; no state in this option changes.
        /// </summary>
        public void ChooseEquipmentReward(Equipment equipment)
        {
            Game.RewardMultipleChoiceEquipment(equipment);
        }

        private bool IsForbiddenMissionTriggerActive()
        {
            // Outside a mission, no trigger can forbid the option. On a mission, any one active
            // trigger from the list does.
            if (Game.IsOnMission())
            {
                foreach (var id in eventOptionData.forbiddenMissionTriggerIDs)
                {
                    if (Game.ActiveMission.ActiveTriggers.Has(id))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        private bool IsOperationBlocked()
        {
            // If operation is empty, then it is never blocked.
            if (string.IsNullOrEmpty(eventOptionData.operation))
            {
                return false;
            }

            // If a task or squad is not provided it is never blocked.
            if (task == null && squad == null)
            {
                return false;
            }

            // The option is blocked if either the task's area or the squad's current area blocks
            // the named operation.
            if (task != null && task.GetArea().IsOperationBlocked(eventOptionData.operation))
            {
                return true;
            }

            if (squad != null && squad.CurrentArea.IsOperationBlocked(eventOptionData.operation))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A lazy iterator: nothing runs until the caller enumerates it. The source is the stage's
        /// map task, or the player squad when the stage has none. Areas within the logic's
        /// proximity range of that source are found, and for task targeting all their matching
        /// tasks are yielded. An unknown logic ID or any other targeting type yields nothing.
        /// </summary>
        private IEnumerable<Map.MapTask> GetTargetingLogicTasks(string targetingLogicID)
        {
            if (Game.HasTargetingLogicData(targetingLogicID))
            {
                TargetingLogicData targetingLogic = Game.GetTargetingLogicData(targetingLogicID);

                ITargetingLogicSource source = eventStage.MapTask ?? (ITargetingLogicSource)Game.PlayerSquad;
                Map.MapArea sourceArea = source.GetArea();
                List<Map.MapArea> viableAreas = Game.ActiveMission.FindAreasCallback(sourceArea, targetingLogic.minimumProximity, targetingLogic.maximumProximity);

                TargetingLogicData.Type targetingType = targetingLogic.GetTargetingType();
                switch (targetingType)
                {
                    case TargetingLogicData.Type.Task:

                        foreach (Map.MapArea area in viableAreas)
                        {
                            foreach (Map.MapTask task in area.GetAllTasksInArea(targetingLogic))
                            {
                                yield return task;
                            }
                        }
                        break;
                }
            }
        }
        private void LoadData()
        {
            // Runs on both construction and Load, so these objects are recreated each time rather
            // than read from a save.
            resourceExchange = new ResourceCollection(this, eventOptionData.resourceExchange);
            resourceCost = new ResourceCollection(this, eventOptionData.resourceCost);

            if (!string.IsNullOrEmpty(eventOptionData.playerCombatEffect) && Game.HasEffect(eventOptionData.playerCombatEffect))
            {
                playerCombatEffect = Game.GetEffect(eventOptionData.playerCombatEffect);
            }

            if (!string.IsNullOrEmpty(eventOptionData.enemyCombatEffect) && Game.HasEffect(eventOptionData.enemyCombatEffect))
            {
                enemyCombatEffect = Game.GetEffect(eventOptionData.enemyCombatEffect);
            }
        }
    }
}
