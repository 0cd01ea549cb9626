/*
 * Compact power cell for combo powers: it shows the portrait of the unit reached through the
 * power's combo link and tints a category background. UpdateView(null) hides the cell, and any
 * other power shows it and redraws it. The category icon image is always disabled here, so only
 * its background colour marks the category.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class RosterUnitInfoPowerCellComboVariant : NavigableButton
    {
        [Header("Combo Variant")]
        [SerializeField] private UnitPortrait unitPortrait;
        [SerializeField] private Image powerCategoryImage;
        [SerializeField] private Image powerCategoryImageBG;

        public UnitPower Power { get { return power; } }
        private RosterUnitInfoPanel controller;
        private UnitPower power;

        public void Configure(RosterUnitInfoPanel controller)
        {
            if (!isInitialized) { Init(); }
            this.controller = controller;
        }

        public void UpdateView(UnitPower power)
        {
            if (!isInitialized) { Init(); }
            this.power = power;

            if (power == null)
            {
                SetVisible(false);
                return;
            }

            SetVisible(true);
            UpdatePortrait();
            UpdatePowerCategoryIcon();
        }

        private void UpdatePortrait()
        {
            if (power == null) { return; }

            // When FindComboLink returns nothing or a link without a unit, the portrait is left as
            // it was.
            Unit unit = power.FindComboLink()?.Unit;
            if (unit != null)
            {
                unitPortrait.SetPortrait(unit, null);
            } 
        }

        private void UpdatePowerCategoryIcon()
        {
            if (power == null || powerCategoryImage == null || powerCategoryImageBG == null) { return; }

            if (ColorUtility.TryParseHtmlString(power.Power.Category.colour, out Color col))
            {
                powerCategoryImageBG.color = col;
            }
            else
            {
                powerCategoryImageBG.color = Color.black;
            }
            powerCategoryImage.enabled = false;
        }

        public override void Highlight(bool doHighlight)
        {
            base.Highlight(doHighlight);
        }

        /// <summary>
        /// Overrides Select with an empty body and does not call the base, so selecting this cell
        /// does nothing of its own.
        /// </summary>
        public override void Select(bool doSelect)
        {
            // No special select behaviour
        } 
    }
}
