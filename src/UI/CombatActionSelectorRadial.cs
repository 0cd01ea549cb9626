/*
 * Radial form of the combat action menu. At init, one cell is cloned under each slot transform. On
 * Configure, each power goes to the cell at its radialIndex, and the menu is placed near the
 * unit's world position.
 */
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

using static Peltetix.SRRW.Engine.Combat;
using Cinemachine;

namespace Peltetix.SRRW.UI
{
	public class CombatActionSelectorRadial : CombatActionSelector
	{
		[SerializeField] private RectTransform root;
		[SerializeField] private Vector2 offsetFromUnitPosition;
		[SerializeField] private CombatActionSelectorRadialCell actionCellTemplate;
		[SerializeField] private List<RectTransform> actionIndecies;
		private List<CombatActionSelectorRadialCell> actionCells;

		protected override void OnInit()
        {
			CreateActionCells();
        }

		protected override void OnConfigure(CombatUnit unit)
		{
			if (unit == null)
			{
				return;
			}

			DisableAllCells();
			ConfigureCells();
			UpdatePosition();
		}

		protected override void OnUpdateInputScheme(ControllerSupport.GameInputScheme inputScheme)
		{
			// no component-specific things for this controller
		}

		private void DisableAllCells()
		{
			for (int i = 0, cnt = actionCells.Count; i < cnt; i++)
			{
				// reset cell
				actionCells[i].UpdateView(null);
			}
		}

		private void ConfigureCells()
		{
			for (int i = 0, cnt = unit.Powers.Count; i < cnt; i++)
			{
				int index = unit.Powers[i].Power.Power.PowerData.radialIndex;
                // Powers whose radialIndex is past the last slot are not shown. A later power with
                // the same index overwrites the earlier one in that slot.
                if (index < actionCells.Count)
                {
					actionCells[index].UpdateView(unit.Powers[i]);
				}
			}
		}

		private void UpdatePosition()
		{
			// The root is first moved onto the unit's world position, then shifted by the
			// serialized offset in anchored UI units.
			Vector3 pos = WorldController.GetWorldPosition(PositionContext.Combat, unit.Position);
			root.position = pos;
			root.anchoredPosition += offsetFromUnitPosition;
		}

		private void CreateActionCells()
        {
			// hide template
			actionCellTemplate.Configure(this);
			// The template itself is hidden and serves only as the clone source for the slot
			// cells.
			actionCellTemplate.UpdateView(null);

			actionCells = new List<CombatActionSelectorRadialCell>();

			for(int i = 0, cnt = actionIndecies.Count; i < cnt; i++)
            {
				CombatActionSelectorRadialCell cell = Instantiate(actionCellTemplate, actionIndecies[i].transform);
				cell.Configure(this);
				cell.UpdateView(null);
				actionCells.Add(cell);
			}
		}
	}
}
