/*
 * Button for one combo power inside a power-selection button. Configure fills in the partner
 * unit's portrait and the category icon and colour. It enables the button only when the combo is
 * usable, and then starts a looping pulse on an indicator. Unlike the action menu cells, it
 * forwards both highlight and unhighlight, and both select and deselect, to its owning button
 * along with the flag.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;
using UnityEngine.EventSystems;

using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using Rewired;

namespace Peltetix.SRRW.UI
{
	public class CombatInteractionComboSelectionButton : NavigableButton
	{
		[Header("CombatInteractionComboSelectionButton")]
		[SerializeField] private UnitPortrait unitPortrait;
		[SerializeField] private Image powerCategoryImage;
		[SerializeField] private Image powerCategoryBackgroundImage;
		[SerializeField] private Image comboAvailableIndicator;

		private CombatInteractionPowerSelectionButton controller;
		private CombatUnitPower combo;

		private Sequence comboAvailableSequence;

		public void Configure(CombatInteractionPowerSelectionButton controller, CombatUnitPower combo)
        {
			this.controller = controller;

			this.combo = combo;

			// The combo must have a linked power here, because that power's unit is read for the
			// portrait without a check.
			CombatUnitPower linkedPower = combo.FindComboLink();
			unitPortrait.SetPortrait(linkedPower.Unit.Unit);

			PowerCategoryData category = combo.Power.Power.Category;

			if (ColorUtility.TryParseHtmlString(category.colour, out Color bgColor))
			{
				powerCategoryBackgroundImage.color = bgColor;
			}
			else
			{
				powerCategoryBackgroundImage.color = Color.black;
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

			if (combo.IsUsable())
            {
				SetEnabled(true);

				comboAvailableIndicator.gameObject.SetActive(true);
				comboAvailableIndicator.color = new Color(comboAvailableIndicator.color.r, comboAvailableIndicator.color.g, comboAvailableIndicator.color.b, 1f);
				comboAvailableIndicator.transform.localScale = Vector3.one;
				// Any earlier pulse is killed before a new sequence is made, so calling Configure
				// again does not stack loops. Each loop fades to zero and scales to 1.5 over one
				// second, then waits half a second.
				comboAvailableSequence.Kill(false);
				comboAvailableSequence = DOTween.Sequence();
				comboAvailableSequence.Append(comboAvailableIndicator.DOFade(0f, 1f).SetEase(Ease.Linear));
				comboAvailableSequence.Join(comboAvailableIndicator.transform.DOScale(Vector3.one * 1.5f, 1f).SetEase(Ease.Linear));
				comboAvailableSequence.AppendInterval(0.5f);
				comboAvailableSequence.SetLoops(-1, LoopType.Restart);

			}
            else
            {
				SetEnabled(false);

				comboAvailableIndicator.gameObject.SetActive(false);
			}
		}

        public override void Highlight(bool doHighlight)
        {
            base.Highlight(doHighlight);

			// The controller must be set by Configure before any highlight or select reaches this
			// button.
			controller.OnComboHighlighted(combo, doHighlight);
        }

        public override void Select(bool doSelect)
        {
            base.Select(doSelect);

			controller.OnComboSelected(combo, doSelect);
        }
    }
}
