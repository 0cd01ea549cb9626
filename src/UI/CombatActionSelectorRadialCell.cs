/*
 * One slot of the radial action menu. It shows a power's category icon and colour, greys out when
 * the power is not usable, and hides itself for a null power. Highlight and select are forwarded
 * to the owning radial menu.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;
using UnityEngine.EventSystems;

using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;


namespace Peltetix.SRRW.UI
{
	public class CombatActionSelectorRadialCell : NavigableButton
	{
		[Header("Combat Action Selector Radial Cell")]
		[SerializeField] private Image powerCategoryImage;
		[SerializeField] private Image powerCategoryImageBG;

		private CombatActionSelectorRadial controller;
		private CombatUnitPower power;

		public void Configure(CombatActionSelectorRadial controller)
        {
			this.controller = controller;
        }

		public void UpdateView(CombatUnitPower power)
        {
			if (!isInitialized)
            {
				Init();
            }

			this.power = power;

			if (power == null)
            {
				gameObject.SetActive(false);
				return;
            }

			gameObject.SetActive(true);

			UpdatePowerCategoryIcon();

			UpdateEnabledState();
		}

		private void UpdatePowerCategoryIcon()
		{
			// Returning early for a null power or unassigned images leaves the previous icon and
			// colour in place.
			if (power == null || powerCategoryImage == null || powerCategoryImageBG == null)
			{
				return;
			}

			PowerCategoryData category = power.Power.Power.Category;

			// A category colour string that does not parse falls back to a black background.
			if (ColorUtility.TryParseHtmlString(category.colour, out Color bgColor))
			{
				powerCategoryImageBG.color = bgColor;
			}
			else
			{
				powerCategoryImageBG.color = Color.black;
			}

			Sprite categorySprite = GameController.UIAtlasController.GetPowerCategorySprite(category.sprite);

			if (categorySprite != null)
			{
				powerCategoryImage.sprite = categorySprite;
				powerCategoryImage.enabled = true;
			}
			else
			{
				powerCategoryImage.enabled = false;
			}
		}

		private void UpdateEnabledState()
        {
			// Usability is read once per UpdateView. A power that becomes usable later shows as
			// disabled until the menu is configured again.
			SetEnabled(power != null && power.IsUsable());
		}

		public override void Highlight(bool doHighlight)
		{
			base.Highlight(doHighlight);

			// Only highlights, not unhighlights, reach the radial menu.
			if (controller != null & doHighlight)
			{
				controller.HighlightAction(power);
			}
		}

		public override void Select(bool doSelect)
		{
			base.Select(doSelect);

			if (controller != null & doSelect)
			{
				controller.SelectAction(power);
			}
		}
	}
}
