using System;
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Data;
using UnityEngine.UI;
using TMPro;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Panel for the lab.
    /// </summary>
    public class RebelBaseLabController : FadeAndScalePanel, IEquipmentCellController
    {
        #region Inspector

        /// <summary>
        /// The object to duplicate in the scroll panel for each equipment cell.
        /// </summary>
        [Header("Lab")]
        [SerializeField] private EquipmentCell equipmentCellTemplate;

        /// <summary>
        /// The game object where the cells should be placed.
        /// </summary>
        [SerializeField] private Transform equipmentContainer;

        /// <summary>
        /// The panel to display equipped slots when a unit's details are being shown.
        /// </summary>
        [SerializeField] private EquipmentDetailsView equipmentDetailsView;

        /// <summary>
        /// The object that controls the operations button.
        /// </summary>
        [SerializeField] private NavigableButton operationsButton;

        /// <summary>
        /// The group of buttons in the scroll rect.
        /// </summary>
        [SerializeField] private NavigableButtonGroup buttonGroup;

        #endregion

        /// <summary>
        /// Grows to 56 on the first shown update and is reused afterwards.
        /// </summary>
        private List<EquipmentCell> cells;
        /// <summary>
        /// Last list passed to UpdateView; null while the panel is hidden.
        /// </summary>
        private List<Equipment> equipment;

        /// <summary>
        /// The panel to display an equipped slot when a unit's details are being shown.
        /// </summary>
        public EquipmentDetailsView EquipmentDetailsView { get { return equipmentDetailsView; } }

        /// <summary>
        /// The object that controls the operations button.
        /// </summary>
        public NavigableButton OperationsButton { get { return operationsButton; } }

        /// <summary>
        /// The group of buttons in the scroll panel.
        /// </summary>
        public NavigableButtonGroup ButtonGroup { get { return buttonGroup; } }

        /// <summary>
        /// Fires when an equipment cell has been highlighted.
        /// </summary>
        public event Action<EquipmentCell, bool> OnEquipmentCellHighlighted = delegate (EquipmentCell a, bool b) { };

        /// <summary>
        /// Initializes this panel's controller.
        /// </summary>
        protected override void Init()
        {
            // The cell list exists before base initialization runs.
            cells = new List<EquipmentCell>();
            base.Init();
        }

        /// <summary>
        /// Called when an equipment cell has been highlighted.
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="doHighlight"></param>
        public void EquipmentCellHighlighted(EquipmentCell cell, bool doHighlight)
        {
            // Null cells are never passed on to listeners.
            if (cell != null)
            {
                OnEquipmentCellHighlighted(cell, doHighlight);
            }
        }

        /// <summary>
        /// Called when an equipment cell has been selected.
        /// </summary>
        public void EquipmentCellSelected(EquipmentCell cell, bool doSelect)
        {
            // When an equipment cell has been selected
            if (doSelect)
            {
                // Any selection is answered with Select(false) on the same cell.
                cell.Select(false);
            }
        }

        /// <summary>
        /// Called when alternative selection action (i.e. right click) is pressed on equipment cell.
        /// </summary>
        /// <param name="cell"></param>
        public void EquipmentCellAlternateSelected(EquipmentCell cell)
        {
            
        }

        /// <summary>
        /// Buys an equipment slot from the given equipment cell.
        /// </summary>
        /// <param name="cell"></param>
        public void BuyFromEquipmentCell(EquipmentCell cell)
        {
            
        }

        /// <summary>
        /// Sells an equipment slot from the given equipment cell.
        /// </summary>
        /// <param name="cell"></param>
        public void SellFromEquipmentCell(EquipmentCell cell)
        {
            
        }

        /// <summary>
        /// Equips an equipment slot from the given equipment cell.
        /// </summary>
        /// <param name="cell"></param>
        public void EquipFromEquipmentCell(EquipmentCell cell)
        {
            
        }

        /// <summary>
        /// Unequips an equipment slot from the given equipment cell.
        /// </summary>
        /// <param name="cell"></param>
        public void UnequipFromEquipmentCell(EquipmentCell cell)
        {
            
        }

        /// <summary>
        /// Updates this panel's view.
        /// </summary>
        /// <param name="equipment">The equipment to display.</param>
        public void UpdateView(List<Equipment> equipment)
        {
            // Initializes lazily, so UpdateView may be the first call this panel receives.
            if (!isInitialized) Init();
            this.equipment = equipment;
            // A null list only hides the panel. The cells keep their last contents.
            if (equipment == null)
            {
                SetVisible(false, 0.3f);
            }
            else
            {
                SetVisible(true, 0.7f);
                UpdateCells();
            }
        }

        /// <summary>
        /// Updates cells.
        /// </summary>
        private void UpdateCells()
        {
            if (equipment == null) return;

            // Start by hiding all cells
            DisableAllCells();

            // Create unallocated cells
            bool updateButtonList = false;
            // The cell count is fixed at 56 whatever the list size. On the first call 56 cells are
            // created; later calls create 0. Items past index 55 get no cell; with 60 items, the
            // last 4 are not shown.
            int cellsToCreate = 56 - cells.Count;
            for (int i = 0, n = cellsToCreate; i < n; ++i)
            {
                EquipmentCell cell = Instantiate(equipmentCellTemplate, equipmentContainer);
                cell.Configure(this, -1, null);
                // New cells start empty until the update loop below fills them.
                cell.UpdateView(null, false, false, false, EquipmentCell.PreviewMode.None);
                cells.Add(cell);
                updateButtonList = true;
            }

            // Update cell buttons if we created any cells
            if (updateButtonList)
            {
                // Rebuilds navigation only when buttons were added, which happens on the first
                // shown update.
                buttonGroup.RefreshButtonList();
            }

            // Update cells
            for (int i = 0, n = cells.Count; i < n; ++i)
            {
                // Cells past the end of the list show the unknown-item indicator. With 10 items,
                // cells 10 to 55 show it.
                if (i < equipment.Count)
                {
                    Equipment currentEquipment = this.equipment[i];
                    cells[i].UpdateView(currentEquipment, false, false, false, EquipmentCell.PreviewMode.None);
                    cells[i].ShowUnknownItemIndicator(false);
                } else
                {
                    cells[i].UpdateView(null, false, false, false, EquipmentCell.PreviewMode.None);
                    cells[i].ShowUnknownItemIndicator(true);
                }
            }
        }

        /// <summary>
        /// Disables all cells.  Use this to reset everything before enabling cells that we need.
        /// </summary>
        private void DisableAllCells()
        {
            for (int i = 0, n = cells.Count; i < n; ++i)
            {
                cells[i].UpdateView(null, false, false, false, EquipmentCell.PreviewMode.None);
            }
        }
    }
}
