/*
 * Shows one equipment reward: its name, description, required level, quality, sprite, the squad
 * units that can equip it, and its traits. UpdateView is the only entry point. It runs Init the
 * first time, stores the equipment in a field, and then runs the private updaters, each of which
 * reads that field. Unit cells and trait cells are cloned from serialized templates under the same
 * parent and kept for reuse. Surplus cells are reset or hidden rather than destroyed, so the
 * number of cells only grows.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using TMPro;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class EquipmentRewardCell : GameMonoBehaviour
    {
        #region Fields and Properties

        [SerializeField] private Image equipmentImage;
        [SerializeField] private TextMeshProUGUI equipmentNameText;
        [SerializeField] private TextMeshProUGUI equipmentDescriptionText;
        [SerializeField] private TextMeshProUGUI requiredLevelText;
        [SerializeField] private TextMeshProUGUI qualityNameText;

        [SerializeField] private EquipmentDetailsPotentialUnitCell potentialUnitCellTemplate;
        /// <summary>
        /// Clones of the unit template, reused across calls. The list is created in Init, so
        /// UpdatePotentialUnits needs Init to have run first. The template itself is never added to
        /// the list, so it is never given a unit.
        /// </summary>
        private List<EquipmentDetailsPotentialUnitCell> potentialUnitCells;

        [SerializeField] private BasicInfoCell traitCellTemplate;
        /// <summary>
        /// Trait cells cloned on demand by GetPooledDescriptionCell. A cell counts as free while it
        /// is not visible.
        /// </summary>
        private List<BasicInfoCell> traitCells = new List<BasicInfoCell>();

        /// <summary>
        /// Equipment from the latest UpdateView call, read by every private updater.
        /// </summary>
        private Equipment equipment;

        private bool isInitialized;

        #endregion

        #region Methods

        /// <summary>
        /// Runs once, from the first UpdateView. The unit template gets UpdateView with nulls and
        /// the trait template is hidden before any clone is made, and Instantiate copies that state
        /// into the clones.
        /// </summary>
        private void Init()
        {
            potentialUnitCells = new List<EquipmentDetailsPotentialUnitCell>();
            if (potentialUnitCellTemplate != null)
            {
                potentialUnitCellTemplate.UpdateView(null, null);
            }

            traitCellTemplate?.SetVisible(false, 0f);

            isInitialized = true;
        }

        public void UpdateView(Equipment equipment)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.equipment = equipment;

            // A null equipment deactivates the whole cell. The stored field is still overwritten
            // with null, and the child views keep whatever they last showed.
            if (equipment == null)
            {
                gameObject.SetActive(false);
            }
            else
            {
                gameObject.SetActive(true);
                UpdateEquipmentText();
                UpdateEquipmentLevel();
                UpdateEquipmentQuality();
                UpdateEquipmentImage();
                UpdatePotentialUnits();
                UpdateTraits();
            }
        }

        private void UpdateEquipmentText()
        {
            if (equipment == null)
            {
                return;
            }

            if (equipmentNameText != null)
            {
                equipmentNameText.text = equipment.Name;
            }

            if (equipmentDescriptionText != null)
            {
                equipmentDescriptionText.text = equipment.Description;
            }
        }

        private void UpdateEquipmentLevel()
        {
            if (equipment == null)
            {
                return;
            }

            if (requiredLevelText != null)
            {
                // The localized string is used as a format pattern with the required level as its
                // first argument, so a pattern such as "Lv {0}" with requiredLevel 12 would give
                // "Lv 12".
                requiredLevelText.text = string.Format(Game.GetUIString("equipmentInfoPanelEquipmentLevel"), equipment.EquipmentData.requiredLevel);
            }
        }

        private void UpdateEquipmentQuality()
        {
            if (equipment == null)
            {
                return;
            }

            if (qualityNameText != null)
            {
                qualityNameText.text = equipment.QualityName;
                qualityNameText.color = equipment.QualityColor;
            }
        }

        private void UpdateEquipmentImage()
        {
            if (equipment == null || equipmentImage == null)
            {
                return;
            }

            Sprite sprite = GameController.UIAtlasController.GetEquipmentSprite(equipment.EquipmentData.sprite);
            // A missing sprite disables the image rather than leaving the previous equipment's
            // sprite on screen.
            if (sprite != null)
            {
                equipmentImage.sprite = sprite;
                equipmentImage.enabled = true;
            }
            else
            {
                equipmentImage.enabled = false;
            }
        }

        private void UpdatePotentialUnits()
        {
            if (equipment == null || potentialUnitCellTemplate == null)
            {
                return;
            }

            // Clear the current cells
            for (int i = 0, count = potentialUnitCells.Count; i < count; i++)
            {
                // Every existing cell is reset first, so cells beyond the new unit count keep no
                // unit from an earlier call.
                potentialUnitCells[i].UpdateView(null, null);
            }

            // Get all units and remove the ones that can't use the equipment
            List<Unit> potentialUnits = new List<Unit>();
            Game.PlayerSquad.GetListOfUnits(ref potentialUnits, true);
            // Iterating backwards keeps RemoveAt from shifting an unvisited unit into the current
            // index, where it would be skipped.
            for (int i = potentialUnits.Count - 1; i >= 0; i--)
            {
                if (!potentialUnits[i].HasRequiredSlotType(equipment))
                {
                    potentialUnits.RemoveAt(i);
                }
            }

            // Instantiate more cells if we need them
            int difference = potentialUnits.Count - potentialUnitCells.Count;
            // Cells are only ever added. With 5 eligible units and 3 cells, difference is 2 and
            // two clones are made. With 2 units and 3 cells, difference is -1, nothing is created,
            // and the third cell stays reset.
            for (int i = 0; i < difference; i++)
            {
                // Clones are parented beside the template so they sit in the same layout.
                EquipmentDetailsPotentialUnitCell equipmentDetailsPotentialUnitCell = Instantiate<EquipmentDetailsPotentialUnitCell>(potentialUnitCellTemplate, potentialUnitCellTemplate.transform.parent);
                equipmentDetailsPotentialUnitCell.UpdateView(null, null);
                potentialUnitCells.Add(equipmentDetailsPotentialUnitCell);
            }

            // Update each cell
            for (int i = 0, count = potentialUnits.Count; i < count; i++)
            {
                // Index i always stays within potentialUnitCells, because the list now holds at
                // least potentialUnits.Count entries.
                potentialUnitCells[i].UpdateView(potentialUnits[i], equipment);
            }
        }

        private void UpdateTraits()
        {
            if (traitCellTemplate == null)
            {
                return;
            }

            // Hiding every cell first marks them all free, so GetPooledDescriptionCell hands them
            // back in list order.
            for (int i = 0, count = traitCells.Count; i < count; i++)
            {
                traitCells[i].SetVisible(false, 0f);
            }

            if (equipment != null)
            {
                foreach (Trait trait in equipment.Traits)
                {
                    // Traits with neither a name nor a description get no cell.
                    if (string.IsNullOrEmpty(trait.Name) && string.IsNullOrEmpty(trait.Description))
                    {
                        continue;
                    }
                    BasicInfoCell cell = GetPooledDescriptionCell();
                    cell.SetVisible(true);
                    // If no category data is found, the null-conditional passes a null icon key
                    // and a null colour on to the cell.
                    TraitCategoryData categoryData = Game.GetTraitCategoryData(trait.TraitData.category);
                    cell.SetView(trait.Name, trait.Description, GameController.UIAtlasController.GetTraitSprite(categoryData?.icon), categoryData?.colour);
                }
            }
        }

        /// <summary>
        /// Returns the first hidden cell, or else a new hidden clone of the template. The cell
        /// comes back hidden, so the caller must make it visible before asking again; otherwise the
        /// same cell would be returned twice.
        /// </summary>
        private BasicInfoCell GetPooledDescriptionCell()
        {
            foreach (BasicInfoCell basicInfoCell in traitCells)
            {
                if (!basicInfoCell.IsVisible)
                {
                    return basicInfoCell;
                }
            }

            BasicInfoCell newCell = Instantiate<BasicInfoCell>(traitCellTemplate, traitCellTemplate.transform.parent);
            newCell.SetVisible(false, 0f);
            traitCells.Add(newCell);
            return newCell;
        }

        #endregion
    }
}
