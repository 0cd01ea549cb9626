/*
 * Shows one squad slot's number and the name of the unit placed in it, and blanks the name when
 * the slot is empty.
 */
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	public class SquadUnitSelectedAreaCell : AnimatingPanel
	{
		[Header("Unit Selected Area Cell")]
		[SerializeField]
		private TextMeshProUGUI unitNameText;
		[SerializeField]
		private TextMeshProUGUI slotNumberText;

		public Engine.Unit Unit { get; private set; }

		/// <summary>
		/// The name starts blank until a unit is set.
		/// </summary>
		protected override void Init()
		{
			unitNameText.text = string.Empty;
			base.Init();
		}

		public void SetUnit(Engine.Unit unit)
		{
			if (!isInitialized)
			{
				Init();
			}

			Unit = unit;
			UpdateUnitName();
		}

		public void UpdateUnitName()
		{
			if (!isInitialized)
			{
				Init();
			}

			if (Unit != null)
			{
				unitNameText.text = Unit.FullName;
			}
			else
			{
				unitNameText.text = string.Empty;
			}
		}

		public void SetSlotNumber(int slotNumber)
		{
			if (!isInitialized)
			{
				Init();
			}

			// Slot numbers are zero-based, so slot 0 is displayed as 1 inside the localized slot
			// label format.
			slotNumberText.text = string.Format(GameController.GetUIString("squadSelectUnitSlotName"), Tools.GetPooledStringFromInt(slotNumber + 1));
		}
	}
}
