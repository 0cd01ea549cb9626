/*
 * A navigable button that shows one power's name and description, plus a category icon on a
 * background tinted with the category colour. A null power hides the cell's game object. Highlight
 * changes go to the owning SquadSelectUnitPowersPanel, which is set through Configure.
 */
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.UI
{
    public class SquadSelectUnitPowersPanelCell : NavigableButton
    {
        [Header("Unit Power Cell")]

        [SerializeField] private TextMeshProUGUI powerName = null;
        [SerializeField] private TextMeshProUGUI powerDescription = null;
        [SerializeField] private Image powerCategoryImageBG = null;
        [SerializeField] private Image powerCategoryImage = null;

        private Power power;
        private SquadSelectUnitPowersPanel controller;
        public Power Power { get { return power; } }

        public void Configure(SquadSelectUnitPowersPanel controller)
        {
            this.controller = controller;
        }

        /// <summary>
        /// Stores the power and hides or shows the cell. Text and icon are redrawn only for a
        /// non-null power.
        /// </summary>
        public void UpdateView(Power power)
        {
            this.power = power;
            if (power == null)
            {
                gameObject.SetActive(false);
            }
            else
            {
                gameObject.SetActive(true);
                UpdateText();
                UpdatePowerCategoryIcon();
            }
        }

        private void UpdateText()
        {
            if (power == null)
            {
                return;
            }

            powerName.text = power.Name;
            powerDescription.text = power.Description;
        }

        private void UpdatePowerCategoryIcon()
        {
            if (power == null)
            {
                return;
            }

            PowerCategoryData categoryData = power.Category;
            Color bgColor;

            // The category colour is a string parsed by Unity's HTML colour parser, such as
            // "#FF0000" or "red"; a string it cannot parse gives a black background.
            if (ColorUtility.TryParseHtmlString(categoryData.colour, out bgColor))
            {
                powerCategoryImageBG.color = bgColor;
            }
            else
            {
                powerCategoryImageBG.color = Color.black;
            }

            Sprite categoryIcon = GameController.UIAtlasController.GetPowerCategorySprite(categoryData.sprite);
            powerCategoryImage.sprite = categoryIcon;
        }

        public override void Highlight(bool doHighlight)
        {
            base.Highlight(doHighlight);
            // Reported only when the base class counts the button as highlightable and a
            // controller has been configured. The report carries the requested doHighlight value
            // rather than IsHighlighted.
            if (IsHighlightable && controller != null)
            {
                controller.HighlightCell(doHighlight, this);
            }
        }
    }
}
