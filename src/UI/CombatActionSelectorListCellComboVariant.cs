/*
 * A small button under a list row for one combo power. It shows the portrait of the unit on the
 * other end of the combo and the power's category icon and colour. When the combo is usable, it
 * also plays a looping pulse on a flashing overlay. Highlight and select forward the combo power
 * to the owning list, the same way the row does.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.EventSystems;

using Peltetix.SRRW.Data;
using static Peltetix.SRRW.Engine.Combat;

namespace Peltetix.SRRW.UI
{
	public class CombatActionSelectorListCellComboVariant : NavigableButton
	{
		[Header("Combo Variant")]
		[SerializeField] private UnitPortrait unitPortrait;
		[SerializeField] private Image powerCategoryImage;
		[SerializeField] private Image powerCategoryImageBG;
		[SerializeField] private Image cellFlashing;

		private CombatActionSelectorList controller;
		private CombatUnitPower power;

		private Sequence flashingSequence;

		/// <summary>
		/// The flashing overlay starts hidden until UpdateFlashing decides whether the button is
		/// enabled.
		/// </summary>
		protected override void Init()
		{
			cellFlashing.gameObject.SetActive(false);
			base.Init();
		}

		public void Configure(CombatActionSelectorList controller)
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
				// A null power hides the button through SetVisible and skips every refresh.
				SetVisible(false);
				return;
            }

			SetVisible(true);

			UpdatePortrait();

			UpdatePowerCategoryIcon();

			UpdateEnabledState();

			UpdateFlashing();
		}

		private void UpdatePortrait()
        {
			if (power == null)
            {
				return;
            }

			CombatUnit linkedUnit = power.FindComboLink()?.Unit;
			// Without a linked unit, the portrait keeps whatever it showed before.
			if (linkedUnit != null)
            {
				unitPortrait.SetPortrait(linkedUnit.Unit);
			}
        }

		private void UpdatePowerCategoryIcon()
		{
			if (power == null || powerCategoryImage == null || powerCategoryImageBG == null)
			{
				return;
			}

			PowerCategoryData category = power.Power.Power.Category;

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
			SetEnabled(power != null && power.IsUsable());
		}

		/// <summary>
		/// Any running pulse is killed and the overlay is reset to full alpha and unit scale before
		/// a new pulse starts. This stops repeated UpdateView calls from stacking loops.
		/// </summary>
		private void UpdateFlashing()
        {
			flashingSequence.Kill(false);

			cellFlashing.color = new Color(cellFlashing.color.r, cellFlashing.color.g, cellFlashing.color.b, 1f);
			cellFlashing.transform.localScale = Vector3.one;
			cellFlashing.gameObject.SetActive(IsEnabled);

			if (IsEnabled)
			{
				flashingSequence = DOTween.Sequence();
				// Each loop fades the overlay to zero while scaling it to 1.5 over one second,
				// then waits half a second. That gives a 1.5-second cycle that restarts forever,
				// since -1 means endless loops.
				flashingSequence.Append(cellFlashing.DOFade(0f, 1f).SetEase(Ease.Linear));
				flashingSequence.Join(cellFlashing.transform.DOScale(Vector3.one * 1.5f, 1f).SetEase(Ease.Linear));
				flashingSequence.AppendInterval(0.5f);
				flashingSequence.SetLoops(-1, LoopType.Restart);
			}
		}

		public override void Highlight(bool doHighlight)
		{
			base.Highlight(doHighlight);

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
