/*
 * HUD button for one effect category, with an optional stack count. It forwards highlight changes
 * to a controller set by Configure.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.UI
{
	public class CombatHUDBuffCell : NavigableButton
	{
		[Header("HUD Buff Cell")]
		[SerializeField] private Image categoryIcon = null;
		[SerializeField] private GameObject stackedNumberRoot = null;
		[SerializeField] private TextMeshProUGUI stackedNumberText = null;

		private ICombatHUDBuffCellController controller;

		public EffectCategoryData EffectCategory { get; private set; }
		public int StackedNumber { get; private set; }

		public void Configure(ICombatHUDBuffCellController controller)
		{
			this.controller = controller;
		}

		public void UpdateView(EffectCategoryData effectCategory, int stackedNumber, bool isMirrored)
		{
			EffectCategory = effectCategory;
			StackedNumber = stackedNumber;

			if (EffectCategory != null)
			{
				categoryIcon.sprite = GameController.UIAtlasController.GetEffectCategorySprite(EffectCategory.sprite);
			}

			// The count badge shows only for stacks above one. isMirrored flips the badge
			// horizontally with an x scale of -1.
			stackedNumberRoot.SetActive(stackedNumber > 1);
			stackedNumberRoot.transform.localScale = isMirrored ? new Vector3(-1, 1) : Vector3.one;
			stackedNumberText.text = Tools.GetPooledStringFromInt(stackedNumber);
		}

		public override void Highlight(bool doHighlight)
		{
			base.Highlight(doHighlight);

			// The controller is told only when one was configured and the cell is highlightable.
			// Base highlighting runs either way.
			if (controller != null && IsHighlightable)
			{
				controller.HighlightBuffCell(this, doHighlight);
			}
		}

		/// <summary>
		/// Overridden as empty so that selecting this cell runs none of the base behaviour.
		/// </summary>
		public override void Select(bool doSelect)
		{
			// Do nothing.
		}
	}
}
