/*
 * Shows one power modifier as a description line followed by icons of the given unit's powers
 * whose tags include all of the modifier's tags. Icon cells are cloned from a hidden template on
 * demand and reused across calls. The first icon carries a plus or minus marker depending on
 * whether the modifier is being subtracted.
 */
using Peltetix.SRRW.Engine;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI {
    public class EquipmentDetailsModifierCell : MonoBehaviour {
        [SerializeField]
        TextMeshProUGUI modifierDescriptionText;
        [SerializeField]
        EquipmentDetailsModifierCellPowerCell powerIconTemplate;

        bool isInitialized;
        List<EquipmentDetailsModifierCellPowerCell> powerIconCells;
        PowerModifier modifier;
        Unit unit;
        bool isSubtracted;

        void Init() {
            powerIconCells = new List<EquipmentDetailsModifierCellPowerCell>();
            // The template is hidden so it never shows as an icon itself.
            powerIconTemplate.gameObject.SetActive(false);

            isInitialized = true;
        }

        /// <summary>
        /// A null modifier deactivates the whole cell; a null unit shows the text but no power
        /// icons.
        /// </summary>
        public void UpdateView(PowerModifier modifier, Unit unit = null, bool isSubtracted = false) {
            if (!isInitialized) {
                Init();
            }

            this.modifier = modifier;
            this.unit = unit;
            this.isSubtracted = isSubtracted;

            if (modifier == null) {
                gameObject.SetActive(false);
                return;
            }

            gameObject.SetActive(true);
            UpdateModifierText();
            UpdatePowerIcons();
        }

        void UpdateModifierText() {
            if (modifier == null) {
                modifierDescriptionText.enabled = false;
                return;
            }

            modifierDescriptionText.text = modifier.Description;
            modifierDescriptionText.enabled = true;
        }

        void UpdatePowerIcons() {
            // Every pooled icon is reset to empty first, so icons from a longer earlier list do
            // not linger.
            for (int i = 0, iLen = powerIconCells.Count; i < iLen; i++) {
                powerIconCells[i].UpdateView(null, EquipmentDetailsModifierCellPowerCell.SideImage.None);
            }

            if (modifier != null && unit != null) {
                List<UnitPower> unitPowers = new List<UnitPower>();

                for (int i = 0, iLen = unit.Powers.Count; i < iLen; i++) {
                    if (unit.Powers[i].Tags.IsSupersetOf(modifier.ModifierData.tags)) {
                        unitPowers.Add(unit.Powers[i]);
                    }
                }

                // For example, 3 matching powers and 1 existing cell give 2 new clones. With 1
                // matching power and 3 cells the count is negative, nothing is created, and cells
                // two and three stay empty.
                int count = unitPowers.Count - powerIconCells.Count;

                for (int i = 0; i < count; i++) {
                    CreatePowerIcon();
                }

                for (int i = 0, iLen = unitPowers.Count; i < iLen; i++) {
                    EquipmentDetailsModifierCellPowerCell.SideImage sideImage = EquipmentDetailsModifierCellPowerCell.SideImage.None;
                    if (i == 0) {
                        sideImage = isSubtracted ? EquipmentDetailsModifierCellPowerCell.SideImage.MinusImage : EquipmentDetailsModifierCellPowerCell.SideImage.PlusImage;
                    }
                    powerIconCells[i].UpdateView(unitPowers[i].Power, sideImage);
                }
            }
        }

        /// <summary>
        /// Cloned under the template's parent so it lays out beside the others; the pool only
        /// grows.
        /// </summary>
        void CreatePowerIcon() {
            EquipmentDetailsModifierCellPowerCell cell = Instantiate(powerIconTemplate, powerIconTemplate.transform.parent);
            cell.UpdateView(null, EquipmentDetailsModifierCellPowerCell.SideImage.None);
            powerIconCells.Add(cell);
        }
    }
}
