/*
 * Places a panel over each task in one or more map areas that meets its blocking conditions and
 * has a block description. It reuses hidden panels cloned from a template. mapTasksWithPanels maps
 * each task to its panel so callers can query or hide single tasks. For every shown task it also
 * sums the estimated damage to the player's available units, keyed by unit ID. Both show methods
 * do nothing while IsShowingPanels is set, so HideAllPanels must run before a new set is shown.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using static Peltetix.SRRW.Engine.Map;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	public class MapTaskBlockingPanelController : AnimatingPanel
	{
		[Header("Map Task Block Panel Controller")]
		[SerializeField]
		private MapTaskBlockingPanel panelTemplate;

		/// <summary>
		/// Every instantiated panel, visible or not; this list serves as the pool.
		/// </summary>
		private List<MapTaskBlockingPanel> panels = new List<MapTaskBlockingPanel>();

		private Dictionary<MapTask, MapTaskBlockingPanel> mapTasksWithPanels = new Dictionary<MapTask, MapTaskBlockingPanel>();

		public GameElementCollection<MapArea>.ReadOnlyCollection MapAreas { get; private set; }

		public MapArea MapArea { get; private set; }

		public bool IsShowingPanels { get; private set; }

		public Dictionary<string, CombatUnitPower.EstimatedResults> EstimatedPlayerSquadDamageByUnit { get; private set; } = new Dictionary<string, CombatUnitPower.EstimatedResults>();

		protected override void Init()
		{
			// The template stays hidden and serves only as the source for clones.
			panelTemplate.SetVisible(isVisible: false, 0f);
			base.Init();
		}

		/// <summary>
		/// The damage estimates are not cleared here, so they add up over all listed areas on top
		/// of any earlier values. MapAreas is stored even when panels are already showing.
		/// </summary>
		public void ShowBlockingPanelsForAreas(GameElementCollection<MapArea>.ReadOnlyCollection mapAreas)
		{
			if (!isInitialized) {
				Init();
			}
			MapAreas = mapAreas;
			if (MapAreas != null && !IsShowingPanels) {
				EnableAllPanels(doEnable: false);
				foreach (MapArea mapArea in MapAreas) {
					ShowAllPanelsForArea(mapArea);
				}
				IsShowingPanels = true;
			}
		}

		public void ShowBlockingPanelsForArea(MapArea mapArea)
		{
			if (!isInitialized) {
				Init();
			}
			MapArea = mapArea;
			// Cleared even when the method then returns without showing anything.
			EstimatedPlayerSquadDamageByUnit.Clear();
			if (MapArea != null && !IsShowingPanels) {
				EnableAllPanels(doEnable: false);
				ShowAllPanelsForArea(mapArea);
				IsShowingPanels = true;
			}
		}

		/// <summary>
		/// Panels are only hidden, so they stay available for reuse; the damage estimates are kept.
		/// </summary>
		public void HideAllPanels()
		{
			if (!isInitialized) {
				Init();
			}
			MapAreas = null;
			MapArea = null;
			foreach (MapTaskBlockingPanel panel in panels) {
				panel.SetVisible(isVisible: false);
			}
			IsShowingPanels = false;
			mapTasksWithPanels.Clear();
		}

		/// <summary>
		/// Matching panels are hidden but stay in mapTasksWithPanels, so IsShowingPanelForMapTask
		/// still returns true for them.
		/// </summary>
		public void HidePanelsForMapTasks(IEnumerable<MapTask> tasks)
		{
			if (!isInitialized) {
				Init();
			}
			foreach (MapTask task in tasks) {
				if (mapTasksWithPanels.ContainsKey(task)) {
					mapTasksWithPanels[task].SetVisible(isVisible: false);
				}
			}
		}

		public IEnumerable<MapTask> GetMapTasksWithPanelShowing()
		{
			if (!isInitialized) {
				Init();
			}
			return mapTasksWithPanels.Keys;
		}

		public bool IsShowingPanelForMapTask(MapTask task)
		{
			if (!isInitialized) {
				Init();
			}
			return mapTasksWithPanels.ContainsKey(task);
		}

		private void ShowAllPanelsForArea(MapArea mapArea)
		{
			if (mapArea == null) {
				return;
			}
			// The graphics-side area is found by ID; without a current composition or a matching
			// area, nothing is shown for this area.
			Peltetix.SRRW.Graphics.MapArea mapArea2 = MapController?.CurrentMapComposition?.GetArea(mapArea.ID);
			if (mapArea2 == null) {
				return;
			}
			foreach (MapTask task in mapArea.Tasks) {
				if (!task.DoesSatisfyBlockingConditions() || string.IsNullOrEmpty(task.BlockPanelDescription)) {
					continue;
				}
				MapTaskBlockingPanel pooledPanel = GetPooledPanel();
				// Core tasks are anchored at the area's core point; other tasks look up their
				// point by ReferenceID.
				if (task.MapTaskData.Type == MapTask.TaskType.Core) {
					pooledPanel.Configure(task, mapArea2.corePoint.CachedTransform.position);
				} else {
					pooledPanel.Configure(task, mapArea2.taskPointsByReferenceID[task.ReferenceID].CachedTransform.position);
				}
				pooledPanel.SetVisible(isVisible: true);
				// Assigning by index replaces any earlier panel entry for the same task.
				mapTasksWithPanels[task] = pooledPanel;
				CalculateEstimatedSquadDamage(Game.PlayerSquad, task);
			}
		}

		/// <summary>
		/// For each available unit and each non-empty trait ID that resolves to a trait, adds that
		/// trait's estimate to the unit's running total with the + operator. The first estimate is
		/// stored as is, so a unit hit by two traits ends with first + second.
		/// </summary>
		private void CalculateEstimatedSquadDamage(Squad squad, MapTask mapTask)
		{
			if (mapTask == null || mapTask.MapTaskData.blockerPlayerEntryTraits.Length == 0) {
				return;
			}
			foreach (Unit availableUnit in squad.GetAvailableUnits()) {
				string[] blockerPlayerEntryTraits = mapTask.MapTaskData.blockerPlayerEntryTraits;
				foreach (string traitID in blockerPlayerEntryTraits) {
					if (!string.IsNullOrEmpty(traitID)) {
						Trait trait = Game.GetTrait(traitID);
						if (trait != null) {
							CombatUnitPower.EstimatedResults value = trait.CalculateEstimatedResultsAgainstUnit(availableUnit);
							EstimatedPlayerSquadDamageByUnit[availableUnit.ID] = EstimatedPlayerSquadDamageByUnit.TryGetValue(availableUnit.ID, out CombatUnitPower.EstimatedResults estimate) ? estimate + value : value;
						}
					}
				}
			}
		}

		private void EnableAllPanels(bool doEnable)
		{
			foreach (MapTaskBlockingPanel panel in panels) {
				panel.SetVisible(doEnable, 0f);
			}
			// Only the disabling path clears the task-to-panel map.
			if (!doEnable) {
				mapTasksWithPanels.Clear();
			}
		}

		private MapTaskBlockingPanel GetPooledPanel()
		{
			// Returns the first hidden panel; if every panel is visible, clones the template under
			// the template's parent and adds the clone to the pool.
			foreach (MapTaskBlockingPanel panel in panels) {
				if (!panel.IsVisible) {
					return panel;
				}
			}
			MapTaskBlockingPanel mapTaskBlockingPanel = Object.Instantiate(panelTemplate, panelTemplate.Transform.parent);
			panels.Add(mapTaskBlockingPanel);
			return mapTaskBlockingPanel;
		}
	}
}
