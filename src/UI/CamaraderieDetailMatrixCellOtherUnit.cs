/*
 * One sub-cell of a matrix row: given a unit and the row's reference unit, it shows the unit's
 * portrait and an affection meter for the pair, or an empty-cell look instead. The empty look is
 * used when either unit is null or both are the same unit, which is the diagonal of the matrix,
 * because each row passes its whole unit list.
 */
using System.Collections.Generic;

using UnityEngine;

using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
	public class CamaraderieDetailMatrixCellOtherUnit : AnimatingPanel
	{
		[Header("Other Unit")]
		[SerializeField]
		private UnitPortrait unitPortrait;
		[SerializeField]
		private CamaraderieUnitAffectionMeter affectionMeter;
		[SerializeField]
		private GameObject emptyCellRoot;
		[SerializeField]
		private List<GameObject> disableForEmptyCell;

		public Unit ReferenceUnit { get; private set; }
		public Unit Unit { get; private set; }

		protected override void Init()
		{
			base.Init();
		}

		public void Configure(Unit unit, Unit referenceUnit)
		{
			if (!isInitialized)
			{
				Init();
			}

			Unit = unit;
			ReferenceUnit = referenceUnit;

			if ( unit == null || referenceUnit == null )
			{
				ShowCellOccupiedObjects(false);
				emptyCellRoot.SetActive(true);
				return;
			}

			if (unit != referenceUnit)
			{
				ShowCellOccupiedObjects(true);
				unitPortrait.SetPortrait(unit);
				// Achievement markers are placed before UpdateView so that the meter's refresh can
				// mark each one against the current affection.
				affectionMeter.ConfigureAchievements(true, Game.GetAffectionAchievementIntervals(unit, referenceUnit), Game.GetMaximumPossibleAffection(unit, referenceUnit) );
				affectionMeter.UpdateView(Game.GetAffection(unit, referenceUnit), Game.GetMaximumPossibleAffection(unit, referenceUnit) );
				affectionMeter.ShowProgressText(UnitStatsList.TextMode.RemainingAndMax);

				emptyCellRoot.SetActive(false);
			}
			else
			{
				ShowCellOccupiedObjects(false);
				emptyCellRoot.SetActive(true);
			}
		}

		/// <summary>
		/// Switches every object in disableForEmptyCell; the callers switch the empty-cell root on
		/// their own, to the opposite state.
		/// </summary>
		private void ShowCellOccupiedObjects(bool doShow)
		{
			for (int i = 0, count = disableForEmptyCell.Count; i < count; i++)
			{
				disableForEmptyCell[ i ].SetActive(doShow);
			}
		}
	}
}
