/*
 * Shows a unit's class name and one cell for each of its powers that is not hidden from the UI,
 * and hides the panel when given no unit. Cells are added as needed. The serialized template is
 * the first cell, further cells are cloned from it under the same parent, and surplus cells are
 * hidden rather than destroyed. Each cell reports its highlight through HighlightCell, which
 * re-raises it as OnPowerCellHighlighted.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.UI
{
    public class SquadSelectUnitPowersPanel : FadeAndScalePanel
    {
        [Header("Power Panel")]

        [SerializeField] private TextMeshProUGUI className = null;
        [SerializeField] private SquadSelectUnitPowersPanelCell cellTemplate = null;
        
        public event Action<SquadSelectUnitPowersPanelCell, bool> OnPowerCellHighlighted = (SquadSelectUnitPowersPanelCell a, bool b) => { };

        private Unit unit;
        public Unit Unit { get { return unit; } }

        private List<SquadSelectUnitPowersPanelCell> cells;

        protected override void Init()
        {
            // The template joins the list as cell 0 and stays hidden until a power is assigned to
            // it.
            cells = new List<SquadSelectUnitPowersPanelCell>();
            cellTemplate.Configure(this);
            cellTemplate.UpdateView(null);
            cells.Add(cellTemplate);
            base.Init();
        }

        public void UpdateView(Unit unit)
        {
            if (isInitialized == false)
            {
                Init();
            }

            this.unit = unit;
            // A null unit hides the panel and leaves the name and cells as they were.
            if (unit == null)
            {
                SetVisible(false, 0.2f);
                return;
            }

            SetVisible(true, 0.3f);
            UpdateName();
            UpdateCells();
        }

        public void HighlightCell(bool isHighlighted, SquadSelectUnitPowersPanelCell cell)
        {
            OnPowerCellHighlighted(cell, isHighlighted);
        }

        private void UpdateName()
        {
            if (unit == null)
            {
                return;
            }

            className.text = unit.UnitClassName;
        }

        private void UpdateCells()
        {
            if (unit == null)
            {
                return;
            }

            // Every existing cell is cleared first, so cells beyond this unit's power count stay
            // hidden.
            for (int i = 0, iLength = cells.Count; i < iLength; i++)
            {
                cells[i].UpdateView(null);
            }

            List<Power> powersToDisplay = new List<Power>();
            for (int i = 0, iLenth = unit.Powers.Count; i < iLenth; i++)
            {
                if (unit.Powers[i].Power.PowerData.hideFromUI == false)
                {
                    powersToDisplay.Add(unit.Powers[i].Power);
                }
            }

            // With 5 visible powers and 3 cells, 2 cells are cloned; with 2 powers and 3 cells,
            // nothing is added and the third cell stays hidden.
            int numCellsToAdd = powersToDisplay.Count - cells.Count;
            if (numCellsToAdd > 0)
            {
                for (int i = 0; i < numCellsToAdd; i++)
                {
                    SquadSelectUnitPowersPanelCell cell = GameObject.Instantiate(cellTemplate, cellTemplate.transform.parent);
                    cell.Configure(this);
                    cell.UpdateView(null);
                    cells.Add(cell);
                }
            }

            // Visible powers fill the cells in the order of the unit's power list.
            for (int i = 0, iLength = powersToDisplay.Count; i < iLength; i++)
            {
                cells[i].UpdateView(powersToDisplay[i]);
            }
        }
    }
}
