/*
 * Shows a count of camaraderie points as a row of pooled point cells cloned from a hidden
 * template. SetPoints hides all cells and then shows as many as requested, and AddPoint shows one
 * more. RemovePoints is a coroutine that hides visible cells from the end of the list backward,
 * waiting each cell's animate-out time after each one. PreviewRemovingPoints puts the cells that
 * would go into a looping red tween, and StopAllPreviews clears that on every cell.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

namespace Peltetix.SRRW.UI
{
	public class CamaraderiePointsPanel : AnimatingPanel
	{
		[Header("Points Panel")]
		[SerializeField]
		private CamaraderiePointsPanelCell cellTemplate;

		private List<CamaraderiePointsPanelCell> cells = new List<CamaraderiePointsPanelCell>();

		protected override void Init()
		{
			cellTemplate.SetVisible(false);
			base.Init();
		}

		public void SetPoints(int amount)
		{
			if ( !isInitialized )
			{
				Init();
			}

			DisableAllCells();
			// A zero or negative amount leaves every cell hidden.
			for (int i = 0; i < amount; i++)
			{
				AddPoint();
			}
		}

		public void AddPoint()
		{
			if ( !isInitialized )
			{
				Init();
			}

			CamaraderiePointsPanelCell cell = GetPooledCell();
			cell.SetVisible(true);
		}

		public IEnumerator RemovePoints(int amount)
		{
			if ( !isInitialized )
			{
				Init();
			}

			if ( amount <= 0 )
			{
				yield break;
			}

			int amountRemoved = 0;

			// Walking from the end hides the last listed cells first; for example, with 5 shown
			// and amount 2, cells 4 and 3 go, and the coroutine also waits after the final removal
			// before it ends.
			for (int i = cells.Count - 1; i >= 0; i--)
			{
				if ( cells[ i ].IsVisible )
				{
					cells[ i ].SetVisible(false);
					amountRemoved++;
					yield return Tools.GetPooledWaitForSeconds(cells[i].DefaultAnimateOutTime);
				}
				if ( amountRemoved >= amount )
				{
					yield break;
				}
			}

			// Reached only when fewer cells were visible than the amount asked for.
			yield return null;
		}

		public void PreviewRemovingPoints(int amount)
		{
			if ( !isInitialized )
			{
				Init();
			}

			int amountRemoved = 0;

			for (int i = cells.Count - 1; i >= 0; i--)
			{
				// An amount of zero or less marks nothing, because the check below then returns on
				// the first pass; preview marks from earlier calls are not cleared here.
				if ( cells[ i ].IsVisible && amountRemoved < amount )
				{
					cells[ i ].SetPreviewRemovalMode(true);
					amountRemoved++;
				}
				if ( amountRemoved >= amount )
				{
					return;
				}
			}
		}

		public void StopAllPreviews()
		{
			for (int i = 0, count = cells.Count; i < count; i++)
			{
				cells[ i ].SetPreviewRemovalMode(false);
			}
		}

		private void DisableAllCells()
		{
			for (int i = 0, count = cells.Count; i < count; i++)
			{
				// Cells are hidden with no animation time, so SetPoints redraws the row at once.
				cells[ i ].SetVisible(false, 0.0f);
			}
		}

		private CamaraderiePointsPanelCell GetPooledCell()
		{
			for (int i = 0, count = cells.Count; i < count; i++)
			{
				if (!cells[ i ].IsVisible)
				{
					return cells[ i ];
				}
			}
			CamaraderiePointsPanelCell newCell = Instantiate(cellTemplate, cellTemplate.transform.parent);
			newCell.SetVisible(false, 0.0f);
			cells.Add(newCell);
			return newCell;
		}
	}
}
