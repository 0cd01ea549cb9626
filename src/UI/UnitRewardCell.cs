using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// Shows one rewarded unit's portrait, class name, full name and starting level. A null unit
	/// hides the cell.
	/// </summary>
	public class UnitRewardCell : GameMonoBehaviour
	{
		#region Public Methods

		public void UpdateView(UnitData unit)
		{
			this.unit = unit;

			if (unit == null)
			{
				gameObject.SetActive(false);

				return;
			}

			gameObject.SetActive(true);

			// A unit with no class data gets empty class text rather than failing.
			UnitClassData unitClass = Game.GetUnitClassDataForUnit(unit.id);

			// Each display element is optional and is skipped when it is not assigned.
			if (unitPortrait != null)
			{
				unitPortrait.SetPortrait(unit.id, null);
			}

			if (classText != null)
			{
				classText.text = unitClass != null ? unitClass.GetLocalizedName(Game) : string.Empty;
			}

			if (unitNameText != null)
			{
				// First and last name are joined with a single space.
				unitNameText.text = $"{unit.GetLocalizedFirstName(Game)} {unit.GetLocalizedLastName(Game)}";
			}

			if (levelText != null)
			{
				// Shows the unit's initial level through the pooled int-to-string helper.
				levelText.text = Tools.GetPooledStringFromInt(unit.initialLevel);
			}
		}

		#endregion

		[SerializeField]
		private UnitPortrait unitPortrait = null;
		[SerializeField]
		private TextMeshProUGUI classText = null;
		[SerializeField]
		private TextMeshProUGUI unitNameText = null;
		[SerializeField]
		private TextMeshProUGUI levelText = null;

		private UnitData unit;
	}
}
