/*
 * Fills one navigable power cell from a UnitPower: the category background colour and icon, the
 * name, the description and the execution-time icon. SetUnitPower only stores the power, and
 * UpdateView draws it. Each drawing step returns early when no power is set or its own widget is
 * unassigned, so a prefab can leave out any of these widgets.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class RosterUnitInfoPowerCell : NavigableButton
    {
        [Header("Unit Info Power Cell")]
        [SerializeField] private Image powerCategoryImage;
        [SerializeField] private Image powerCategoryImageBG;
        [SerializeField] private Image powerExecutionTimeImage;

        [SerializeField] private TextMeshProUGUI powerName;
        [SerializeField] private TextMeshProUGUI description;

        /// <summary>
        /// Null until SetUnitPower is called; every drawing step checks it before reading.
        /// </summary>
        public UnitPower UnitPower { get; private set; }

        public void SetUnitPower(UnitPower power)
        {
            if (!isInitialized) { Init(); }
            this.UnitPower = power;
        }

        public void UpdateView()
        {
            if (!isInitialized) { Init(); }
            UpdatePowerCategoryIcon();
            UpdateName();
            UpdateDescription();
            UpdatePowerExecutionTime();
        }

        private void UpdatePowerCategoryIcon()
        {
            if (UnitPower == null || powerCategoryImage == null || powerCategoryImageBG == null) { return; }

            PowerCategoryData category = UnitPower.Power.Category;
            // The category colour is an HTML colour string; if it does not parse, the background
            // falls back to black.
            if (ColorUtility.TryParseHtmlString(category.colour, out Color col))
            {
                powerCategoryImageBG.color = col;
            } else
            {
                powerCategoryImageBG.color = Color.black;
            }

            Sprite sprite = GameController.UIAtlasController.GetPowerCategorySprite(category.sprite);
            // A category with no sprite in the atlas disables the icon instead of leaving whatever
            // sprite the image already held on screen.
            if (sprite != null)
            {
                powerCategoryImage.sprite = sprite;
                powerCategoryImage.enabled = true;
            } else
            {
                powerCategoryImage.enabled = false;
            }
        }

        private void UpdateName()
        {
            if (UnitPower == null || powerName == null) { return; }
            powerName.text = UnitPower.Power.Name;
        }

        private void UpdateDescription()
        {
            if (UnitPower == null || description == null) { return; }
            description.text = UnitPower.Power.Description;
        }

        private void UpdatePowerExecutionTime()
        {
            if (UnitPower == null || powerExecutionTimeImage == null) { return; }
            powerExecutionTimeImage.sprite = GameController.UIAtlasController.GetPowerExecutionTimeSprite(UnitPower.ExecutionTime);
        }
    }
}
