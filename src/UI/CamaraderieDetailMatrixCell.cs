/*
 * One row of the camaraderie matrix: it shows a unit's portrait and stat bars, plus one sub-cell
 * for each entry in a list of other units, each sub-cell set against this row's unit. Configure
 * stores the unit and the list, then draws the portrait, the stats and the sub-cells. Sub-cells
 * are all hidden first, then reused or cloned from the inactive template by GetPooledCell, so the
 * pool only grows and extra cells stay hidden.
 */
using System.Collections.Generic;

using UnityEngine;

using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
	public class CamaraderieDetailMatrixCell : AnimatingPanel
	{
		[Header("Unit Cell")]
		[SerializeField]
		private UnitPortrait unitPortrait;
		[SerializeField]
		private UnitStatBars statBars;
		[SerializeField]
		private CamaraderieDetailMatrixCellOtherUnit otherUnitTemplate;
		[SerializeField]
		private List<AnimatingPanel> highlightedIndicators;

		/// <summary>
		/// Pool of cloned sub-cells; an entry is free for reuse whenever it is not visible.
		/// </summary>
		private List<CamaraderieDetailMatrixCellOtherUnit> otherUnits = new List<CamaraderieDetailMatrixCellOtherUnit>();

		public List<Unit> OtherUnits { get; private set; }

		public Unit Unit { get; private set; }

		protected override void Init()
		{
			otherUnitTemplate.gameObject.SetActive(false);
			statBars.ShowText(UnitStatsList.TextMode.RemainingAndMax);
			base.Init();
		}

		public void Configure(Unit unit, List<Unit> otherUnits)
		{
			if (!isInitialized)
			{
				Init();
			}

			Unit = unit;
			OtherUnits = otherUnits;

			// The properties are stored even for null input, but the return comes before any view
			// update, so the earlier portrait, stats and sub-cells stay as they were.
			if ( unit == null || otherUnits == null )
			{
				return;
			}

			unitPortrait.SetPortrait(unit);
			UpdateBaseStats();
			UpdateOtherUnits();
		}

		public void ShowHighlightedIndicator(bool doShow)
		{
			if ( !isInitialized )
			{
				Init();
			}
			for (int i = 0; i < highlightedIndicators.Count; i++)
			{
				highlightedIndicators[i].SetVisible(doShow);
			}
		}

		private void UpdateBaseStats()
		{
			if ( statBars != null )
			{
				statBars.SetUnit(Unit);
				statBars.UpdateView();
			}
		}

		private void UpdateOtherUnits()
		{
			// Hiding every pooled sub-cell first makes each one free, so the loop reuses them in
			// list order and any left over from a longer list stay hidden.
			EnableAll(false);
			for (int i = 0, count = OtherUnits.Count; i < count; i++)
			{
				CamaraderieDetailMatrixCellOtherUnit otherUnit = GetPooledCell();
				// Null entries and the entry equal to this row's unit are handed on as they are;
				// the sub-cell turns those into its empty look.
				otherUnit.Configure(OtherUnits[ i ], Unit);
				otherUnit.SetVisible(true, 0.0f);
			}
		}

		private void EnableAll(bool doEnable)
		{
			for (int i = 0, count = otherUnits.Count; i < count; i++)
			{
				otherUnits[ i ].SetVisible(doEnable, 0.0f);
			}
		}

		private CamaraderieDetailMatrixCellOtherUnit GetPooledCell()
		{
			for (int i = 0, count = otherUnits.Count; i < count; i++)
			{
				if (!otherUnits[ i ].IsVisible)
				{
					return otherUnits[ i ];
				}
			}
			// Clones are parented beside the template and start hidden; the caller shows them
			// after configuring.
			CamaraderieDetailMatrixCellOtherUnit newCell = Instantiate(otherUnitTemplate, otherUnitTemplate.transform.parent);
			newCell.SetVisible(false, 0.0f);
			otherUnits.Add(newCell);
			return newCell;
		}
	}
}
