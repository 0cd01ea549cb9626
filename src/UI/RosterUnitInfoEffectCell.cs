/*
 * Shows one unit effect's name and description in a roster info cell. It overrides highlight and
 * select so the cell reacts to neither.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	public class RosterUnitInfoEffectCell : NavigableButton
	{
		#region Public Methods

		/// <summary>
		/// Set the contents of the cell to the provided unit effect.
		/// </summary>
		public void UpdateView(UnitEffect unitEffect, RosterUnitInfoPanel controller = null)
		{
			if (!isInitialized)
			{
				Init();
			}

			// The controller and effect are stored before the null check, so a null effect also
			// clears the stored effect.
			this.controller = controller;
			this.unitEffect = unitEffect;

			// A null effect deactivates the cell instead of showing stale text.
			if (unitEffect == null)
			{
				gameObject.SetActive(false);

				return;
			}

			gameObject.SetActive(true);

			nameText.text = unitEffect.Effect.Name;
			description.text = unitEffect.Effect.Description;
		}

		/// <summary>
		/// Empty override: the base highlight and select behaviour never runs for this cell.
		/// </summary>
		public override void Highlight(bool doHighlight)
		{

		}

		public override void Select(bool doSelect)
		{

		}

		#endregion

		[Header("Unit Info Trait Cell")]
		[SerializeField]
		private TextMeshProUGUI nameText;
		[SerializeField]
		private TextMeshProUGUI description;

		private RosterUnitInfoPanel controller;
		private UnitEffect unitEffect;
	}
}
