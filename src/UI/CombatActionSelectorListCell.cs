/*
 * A single row of the list action menu. It shows one power's category icon and colour, name,
 * execution-time icon, cooldown and usable state. Below it sits a row of combo-variant buttons
 * cloned from a template. Highlighting or selecting the row forwards the power to the owning list,
 * which raises the menu's events. UpdateView with a null power hides the row; otherwise it
 * refreshes each part in turn.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;

using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using UnityEngine.EventSystems;

namespace Peltetix.SRRW.UI
{
	public class CombatActionSelectorListCell : NavigableButton
	{
		[Header("Combat Action Selector List Cell")]
		[SerializeField] private Image powerCategoryImage;
		[SerializeField] private Image powerCategoryImageBG;
		[SerializeField] private TextMeshProUGUI powerName;
		[SerializeField] private Image powerExecutionTimeImage;
		[SerializeField] private GameObject cooldownRoot;
		[SerializeField] private TextMeshProUGUI cooldownValue;
		[SerializeField] private CombatActionSelectorListCellComboVariant comboVariantTemplate;

		private CombatActionSelectorList controller;
		private CombatUnitPower power;
		private List<CombatUnitPower> comboVariants;
		private List<CombatActionSelectorListCellComboVariant> comboVariantCells;

		/// <summary>
		/// The template combo cell becomes the first pooled combo cell. It is hidden and handed the
		/// controller already stored by Configure. Later Configure calls pass the controller again
		/// to every combo cell that exists at that time.
		/// </summary>
		protected override void Init()
		{
			if (comboVariantTemplate != null)
			{
				comboVariantCells = new List<CombatActionSelectorListCellComboVariant>();

				// hide template
				comboVariantTemplate.UpdateView(null);

				// configure it
				comboVariantTemplate.Configure(controller);

				comboVariantCells.Add(comboVariantTemplate);
			}

			base.Init();
		}

		public void Configure(CombatActionSelectorList controller)
		{
			this.controller = controller;

			if (comboVariantCells != null)
            {
				for (int i = 0, cnt = comboVariantCells.Count; i < cnt; i++)
                {
					comboVariantCells[i].Configure(controller);
				}
            }
		}

		/// <summary>
		/// comboVariants defaults to null, and in that case UpdateComboVariants leaves the existing
		/// combo cells as they were.
		/// </summary>
		public void UpdateView(CombatUnitPower power, List<CombatUnitPower> comboVariants = null)
		{
			if (!isInitialized)
            {
				Init();
            }

			this.power = power;

			this.comboVariants = comboVariants;

			if (power == null)
            {
				// disable cell
				gameObject.SetActive(false);
				return;
            }

			gameObject.SetActive(true);

			UpdatePowerCategoryIcon();

			UpdatePowerName();

			UpdatePowerExecutionTime();

			UpdateEnabledState();

			UpdateCooldown();

			UpdateComboVariants();
		}

		private void UpdatePowerCategoryIcon()
        {
			if (power == null || powerCategoryImage == null || powerCategoryImageBG == null)
            {
				return;
            }

			PowerCategoryData category = power.Power.Power.Category;

			// A category colour that does not parse as an HTML colour string falls back to black.
			if (ColorUtility.TryParseHtmlString(category.colour, out Color bgColor))
			{
				powerCategoryImageBG.color = bgColor;
			}
			else
			{
				powerCategoryImageBG.color = Color.black;
			}

			// With no sprite for the category, the icon is hidden and only the coloured background
			// is left.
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

		private void UpdatePowerName()
        {
			if (power == null || powerName == null)
            {
				return;
            }

			powerName.text = power.Power.Power.Name;
		}

		private void UpdatePowerExecutionTime()
		{
			if (power == null || power.Power == null || powerExecutionTimeImage == null || controller == null || controller.CurrentGame == null)
			{
				return;
			}

			// The execution-time icon is hidden while any cooldown rounds remain, because
			// UpdateCooldown shows the round count in that case.
			if (power.GetRemainingCooldownTime().Rounds > 0)
			{
				powerExecutionTimeImage.gameObject.SetActive(false);
			}
			else
			{
				powerExecutionTimeImage.gameObject.SetActive(true);
				powerExecutionTimeImage.sprite = GameController.UIAtlasController.GetPowerExecutionTimeSprite(power.Power.ExecutionTime);
			}
		}

		private void UpdateEnabledState()
        {
			SetEnabled(power != null && power.IsUsable());
		}

		private void UpdateCooldown()
        {
			if (power == null || cooldownRoot == null || cooldownValue == null)
            {
				return;
            }

			CombatTime remainingTime = power.GetRemainingCooldownTime();

			if (remainingTime.Rounds > 0)
            {
				cooldownRoot.SetActive(true);

				cooldownValue.text = Tools.GetPooledStringFromInt(remainingTime.Rounds);
			}
            else
            {
				cooldownRoot.SetActive(false);
			}
        }

		private void UpdateComboVariants()
        {
			if (power == null || comboVariants == null || comboVariantTemplate == null)
            {
				return;
            }

			// hide all cells
			for (int i = 0, cnt = comboVariantCells.Count; i < cnt; i++)
            {
				comboVariantCells[i].UpdateView(null);
			}

			// create more cells as needed
			int newCellCount = comboVariants.Count - comboVariantCells.Count;
			for (int i = 0, cnt = newCellCount; i < cnt; i++)
            {
				// create more cells as needed
				CombatActionSelectorListCellComboVariant cell = Instantiate(comboVariantTemplate, comboVariantTemplate.transform.parent);
				cell.Configure(controller);
				cell.UpdateView(null);

				comboVariantCells.Add(cell);
			}

			// assign combos to cells
			for (int i = 0, cnt = comboVariants.Count; i < cnt; i++)
			{
				comboVariantCells[i].UpdateView(comboVariants[i]);
			}
		}

		public override void Highlight(bool doHighlight)
		{
			base.Highlight(doHighlight);

			// Only a highlight, not an unhighlight, is forwarded to the list.
			if (controller != null & doHighlight)
			{
				controller.HighlightAction(power);
			}
		}

		public override void Select(bool doSelect)
		{
			base.Select(doSelect);

			// Selecting forwards the power, and the list ignores powers that are null or unusable.
			if (controller != null & doSelect)
			{
				controller.SelectAction(power);
			}
		}
	}
}
