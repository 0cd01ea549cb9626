/*
 * Builds the camaraderie matrix: one pooled row cell for each non-null unit in the list, and each
 * row is handed the full list so it shows every unit against its own unit. The row whose unit is
 * currentHandUnit gets its highlight indicators shown. Rows left over from a longer earlier list
 * are hidden and kept for reuse.
 */
using System.Collections.Generic;
using UnityEngine;

using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
	public class CamaraderieDetailMatrixController : AnimatingPanel
	{
		[Header("Camaraderie Matrix Controller")]
		[SerializeField]
		private CamaraderieDetailMatrixCell cellTemplate;

		private List<CamaraderieDetailMatrixCell> cells = new List<CamaraderieDetailMatrixCell>();

		public List<Unit> Units { get; private set; }

		protected override void Init()
		{
			cellTemplate.gameObject.SetActive(false);
			base.Init();
		}

		public void Configure(List<Unit> units, Unit currentHandUnit)
		{
			if (!isInitialized)
			{
				Init();
			}

			Units = units;

			// A null list is stored and the method returns without hiding the rows already shown.
			if ( units == null )
			{
				return;
			}

			EnableAll(false);
			for (int i = 0, count = units.Count; i < count; i++)
			{
				Unit unit = units[i];
				if (unit != null)
				{
					CamaraderieDetailMatrixCell cell = GetPooledCell();
					cell.Configure(unit, Units);
					cell.SetVisible(true, 0.0f);
					// This is called for every row, so a highlight left from an earlier Configure
					// is turned off.
					cell.ShowHighlightedIndicator(currentHandUnit != null && currentHandUnit == unit);
				}
			}
		}

		private void EnableAll(bool doEnable)
		{
			for (int i = 0, count = cells.Count; i < count; i++)
			{
				cells[ i ].SetVisible(doEnable, 0.0f);
			}
		}

		private CamaraderieDetailMatrixCell GetPooledCell()
		{
			for (int i = 0, count = cells.Count; i < count; i++)
			{
				if (!cells[ i ].IsVisible)
				{
					return cells[ i ];
				}
			}
			CamaraderieDetailMatrixCell newCell = Instantiate(cellTemplate, cellTemplate.transform.parent);
			newCell.SetVisible(false, 0.0f);
			cells.Add(newCell);
			return newCell;
		}
	}
}
