/*
 * Shows a unit's portrait and full name from its UnitData. SetUnit only stores the data and
 * UpdateView draws it, so SetUnit has to come first; UpdateView does nothing while no data is set.
 */
using TMPro;

using UnityEngine;

using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.UI
{
	public class CamaraderieProgenyUnlockCell : AnimatingPanel
	{
		[Header("Progeny Unlock Cell")]
		[SerializeField]
		private UnitPortrait unitPortrait;
		[SerializeField]
		private TextMeshProUGUI nameText;

		public UnitData UnitData { get; private set; }

		public void SetUnit(UnitData unitData)
		{
			if ( !isInitialized )
			{
				Init();
			}

			UnitData = unitData;
		}

		public void UpdateView()
		{
			if ( !isInitialized )
			{
				Init();
			}

			if( UnitData == null )
			{
				return;
			}

			unitPortrait.SetPortrait(UnitData.id);
			nameText.text = Game.GetFullNameFromUnitData(UnitData);
		}
	}
}
