/*
 * Places operation effect panels over the tasks and enemy squads in one map area for a chosen
 * event option, reusing panel instances from a pool. ShowPanelsForEventOption clears the previous
 * estimates and hides every panel at once. It then adds task panels for tasks tagged with the
 * option's operation, and squad panels for active enemy squads in the area. For each of those
 * squads it adds up the estimated results of the traits the operation adds to enemies, per unit
 * ID. Shown task panels are tracked by task, so callers can ask which tasks currently have a
 * panel.
 */
using static Peltetix.SRRW.Engine.Combat;
using static Peltetix.SRRW.Engine.Map;
using Peltetix.SRRW.Engine;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class MapOperationEventPanelController : AnimatingPanel
    {
        [Header("Map Operation Event Panel Controller")]
        [SerializeField] private MapOperationEventPanel panelTemplate;
        [SerializeField] private Vector3 squadPanelOffset;
        [SerializeField] private Vector3 taskPanelOffset;

        /// <summary>
        /// The pool. The template itself is never added, so it stays hidden and serves only as the
        /// source for clones.
        /// </summary>
        private List<MapOperationEventPanel> panels = new List<MapOperationEventPanel>();
        private Dictionary<MapTask, MapOperationEventPanel> mapTasksWithPanels = new Dictionary<MapTask, MapOperationEventPanel>();
        /// <summary>
        /// Keyed by unit ID. It holds totals only for the option last passed to
        /// ShowPanelsForEventOption, because each call clears it.
        /// </summary>
        public Dictionary<string, CombatUnitPower.EstimatedResults> EstimatedEnemySquadDamageByUnit { get; private set; } = new Dictionary<string, CombatUnitPower.EstimatedResults>();

        public MapArea MapArea { get; private set; }
        public EventOption EventOption { get; private set; }

        protected override void Init()
        {
            panelTemplate.SetVisible(false, 0f);
            base.Init();
        }

        public void ShowPanelsForEventOption(EventOption eventOption, MapArea mapArea)
        {
            if(!isInitialized)
            {
                Init();
            }

            MapArea = mapArea;
            EventOption = eventOption;
            // Cleared and hidden before the null check, so passing a null option or area simply
            // removes the previous panels.
            EstimatedEnemySquadDamageByUnit.Clear();
            EnableAllPanels(false);
            if(MapArea == null || EventOption == null)
            {
                return;
            }
            ShowAllPanelsForArea(MapArea);
        }

        public void HideAllPanels()
        {
            if(!isInitialized)
            {
                Init();
            }
            foreach(var panel in panels)
            {
                panel.SetVisible(false);
            }

            // Uses the default SetVisible call, unlike EnableAllPanels, which passes 0f.
            mapTasksWithPanels.Clear();
        }

        public IEnumerable<MapTask> GetMapTasksWithPanelShowing()
        {
            if(!isInitialized)
            {
                Init();
            }
            // Returns the dictionary's live key collection. Showing or hiding panels while a
            // caller is still iterating it will change it under them.
            return mapTasksWithPanels.Keys;
        }

        private void ShowAllPanelsForArea(MapArea mapArea)
        {
            if(mapArea == null || EventOption == null || string.IsNullOrEmpty(EventOption.EventOptionData.operation))
            {
                return;
            }

            var areaGraphicComponent = MapController.CurrentMapComposition.GetArea(mapArea.ID);

            // Get task panels
            if(!string.IsNullOrEmpty(EventOption.OperationTaskEffectLabel) && areaGraphicComponent != null)
            {
                foreach(var task in mapArea.Tasks)
                {
                    // Only top-level tasks tagged with the operation get a panel. Tasks that have
                    // a LayerTask are skipped.
                    if(task.Tags.Contains(EventOption.EventOptionData.operation) && task.LayerTask == null)
                    {
                        // Each pooled panel is made visible before the next GetPooledPanel call.
                        // Otherwise the pool would hand back the same panel again.
                        var panel = GetPooledPanel();
                        // Areas with only corePoint tasks won't have registered in the taskPointsByReferenceID Dictionary
                        if(task.MapTaskData.Type == MapTask.TaskType.Core)
                            panel.Configure(EventOption, MapOperationEventPanel.LabelType.TaskStateChangeLabel, areaGraphicComponent.corePoint.CachedTransform.position +
                        taskPanelOffset, null, areaGraphicComponent.corePoint.AreaTask, EventOption.EventOptionData.operationTaskEffectState);
                        else
                            panel.Configure(EventOption, MapOperationEventPanel.LabelType.TaskStateChangeLabel, areaGraphicComponent.taskPointsByReferenceID[task.ReferenceID].CachedTransform.position +
                        taskPanelOffset, null, areaGraphicComponent.taskPointsByReferenceID[task.ReferenceID].AreaTask, EventOption.EventOptionData.operationTaskEffectState);
                        panel.SetVisible(true);
                        // The key is the engine task, while the panel is configured with the
                        // graphic point's AreaTask.
                        mapTasksWithPanels[task] = panel;
                    }
                }
                
            }

            // Get enemy panels
            if(!string.IsNullOrEmpty(EventOption.OperationSquadEffectLabel))
            {
                // The squad label is checked once for the whole loop, and squads are matched to
                // the area by reference.
                foreach(var squad in Game.ActiveEnemySquads)
                {
                    if(squad.CurrentArea == mapArea)
                    {
                        MapOperationEventPanel panel = GetPooledPanel();
                        panel.Configure(EventOption, MapOperationEventPanel.LabelType.SquadEffectLabel, MapController.GetPositionForSquad(squad) + squadPanelOffset, squad,
                            null, EventOption.EventOptionData.operationSquadEffectState);
                        panel.SetVisible(true);
                        CalculateEstimatedSquadDamage(squad);
                    }
                }
            }
        }

        private void CalculateEstimatedSquadDamage(Squad squad)
        {
            // An option that adds no traits leaves the estimates empty for this squad.
            if(EventOption == null || EventOption.EventOptionData.operationTraitsAddedToEnemy.Length == 0)
                return;
            var units = squad.GetAvailableUnits();
            foreach(var unit in units)
            {
                foreach(var traitGuid in EventOption.EventOptionData.operationTraitsAddedToEnemy)
                {
                    // Empty trait IDs are skipped, not looked up.
                    if(string.IsNullOrEmpty(traitGuid)) continue;
                    var trait = Game.GetTrait(traitGuid);
                    var results = trait.CalculateEstimatedResultsAgainstUnit(unit);
                    // Totals add up across traits and squads using EstimatedResults' + operator.
                    // For example, a unit hit by two traits stores the sum of both traits'
                    // results.
                    EstimatedEnemySquadDamageByUnit[unit.ID] = EstimatedEnemySquadDamageByUnit.TryGetValue(unit.ID, out CombatUnitPower.EstimatedResults estimate) ? estimate + results : results;
                }
            }
        }

        /// <summary>
        /// With false it also clears the task map, so the tracking matches the panels that are
        /// actually visible.
        /// </summary>
        private void EnableAllPanels(bool doEnable)
        {
            foreach(var panel in panels)
            {
                panel.SetVisible(doEnable, 0f);
            }
            if(!doEnable)
            {
                mapTasksWithPanels.Clear();
            }
        }

        private MapOperationEventPanel GetPooledPanel()
        {
            // Any panel not currently visible is free to reuse. The pool grows only when every
            // panel is showing.
            foreach(var panel in panels)
            {
                if(!panel.IsVisible)
                {
                    return panel;
                }
            }
            // Clones go under the template's parent, so they share its layout and canvas.
            var newPanel = Object.Instantiate(panelTemplate, panelTemplate.Transform.parent);
            panels.Add(newPanel);
            return newPanel;
        }
    }
}
