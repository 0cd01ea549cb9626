/*
 * Shows the available units of a squad as pooled chibi buttons and lets callers mark them as
 * active, potentially active or able to equip an item. SetSquad hides every pooled cell, then
 * takes a free cell for each available unit, reusing hidden cells before cloning the template. The
 * marking methods loop over every pooled cell, hidden ones included, and compare each cell's unit
 * by reference. When the button group's first selection changes to a chibi button, its unit is
 * raised through OnUnitSelected. Init runs lazily from SetSquad.
 */
using Peltetix.SRRW.Engine;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class ChibiSquadDisplay : AnimatingPanel
    {
        /// <summary>
        /// Starts with an empty handler so it can be raised without a null check.
        /// </summary>
        public event Action<Unit> OnUnitSelected = delegate (Unit u) { };
        public Squad Squad { get; private set; }

        [Header("Chibi Squad")]
        [SerializeField]
        private ChibiSquadUnit cellTemplate;
        [SerializeField]
        private NavigableButtonGroup buttonGroup;

        /// <summary>
        /// Cells are only hidden and reused, never removed, so the pool keeps its largest size.
        /// </summary>
        List<ChibiSquadUnit> cells = new List<ChibiSquadUnit>();

        public NavigableButtonGroup ButtonGroup { get { return buttonGroup; } }

        protected override void Init()
        {
            cellTemplate.SetVisible(false);
            // Selection, not highlight, drives OnUnitSelected.
            buttonGroup.OnFirstSelectedButtonChanged += ButtonGroup_OnFirstSelectedButtonChanged;
            base.Init();
        }

        public void SetSquad(Squad squad)
        {
            if (!isInitialized)
            {
                Init();
            }

            Squad = squad;

            // Hiding all cells frees them for reuse by GetPooledCell below.
            EnableAllCells(false);

            foreach (Unit unit in Squad.GetAvailableUnits())
            {
                // GetPooledCell returns the first hidden cell, so the cell must be made visible
                // before the next fetch or it would be handed out twice.
                ChibiSquadUnit pooledCell = GetPooledCell();
                // Call this first, so our players don't sleep.
                pooledCell.SetVisible(true);
                pooledCell.SetUnit(unit);
            }
        }

        /// <summary>
        /// Exactly the cell holding this unit plays the active animation and is selected; every
        /// other cell is shown inactive and deselected. Passing null clears active and selected on
        /// all cells.
        /// </summary>
        public void SetOnlyOneActiveUnit(Unit unit)
        {
            foreach (ChibiSquadUnit cell in cells)
            {
                bool showUnitAsActive = unit != null && cell.Unit == unit;
                cell.ShowAsActiveUnit(showUnitAsActive);
                cell.Select(showUnitAsActive);
            }
        }

        public void SetAllUnitsAsActive(bool isActive)
        {
            foreach (ChibiSquadUnit cell in cells)
            {
                cell.ShowAsActiveUnit(isActive);
            }
        }

        public void SetActiveUnit(Unit unit, bool isActive)
        {
            foreach (ChibiSquadUnit cell in cells)
            {
                // Reference comparison: with unit null this matches cells whose unit is null, such
                // as pooled cells set without a unit.
                if (cell.Unit == unit)
                {
                    cell.ShowAsActiveUnit(isActive);
                }
            }
        }

        /// <summary>
        /// Cells without a unit keep their current indicator. A null equipment hides the indicator
        /// on every cell that has a unit.
        /// </summary>
        public void ShowEquippableIndicators(Equipment equipment) {
            foreach (ChibiSquadUnit cell in cells)
            {
                if (cell.Unit != null)
                {
                    cell.ShowCanEquipIndicator(equipment != null && cell.Unit.CanEquip(equipment, true, false));
                }
            }
        }

        public void SetAllUnitsAsPotentiallyActive(bool isActive)
        {
            foreach (ChibiSquadUnit cell in cells)
            {
                cell.ShowAsPotentialActiveUnit(isActive);
            }
        }

        /// <summary>
        /// Besides greying, ShowAsPotentialActiveUnit enables or disables the button, so units
        /// whose slots cannot take this equipment become unselectable; a null equipment disables
        /// all cells that hold a unit.
        /// </summary>
        public void SetUnitsPotentiallyActiveIfCanEquip(Equipment equipment)
        {
            foreach (ChibiSquadUnit cell in cells)
            {
                if (cell.Unit != null)
                {
                    cell.ShowAsPotentialActiveUnit(equipment != null && cell.Unit.HasRequiredSlotType(equipment));
                }
            }
        }

        private void EnableAllCells(bool doEnable)
        {
            foreach (var cell in cells)
            {
                cell.SetVisible(false);
            }
        }

        private ChibiSquadUnit GetPooledCell()
        {
            foreach (var cell in cells)
            {
                // Return if we have an unused cell lying around
                if (!cell.IsVisible)
                {
                    return cell;
                }
            }

            // Otherwise instantiate a new one
            var newCell = Instantiate(cellTemplate, cellTemplate.transform.parent);
            newCell.SetVisible(false);
            cells.Add(newCell);

            // The button group must learn of the new clone before it can navigate or select it.
            buttonGroup.RefreshButtonList();

            return newCell;
        }

        private void ButtonGroup_OnFirstSelectedButtonChanged(NavigableButtonGroup buttonGroup, NavigableButton previousSelection, NavigableButton currentSelection)
        {
            // Nothing is raised when the selection is cleared or lands on another kind of button.
            if (currentSelection != null && currentSelection is ChibiSquadUnit)
            {
                this.OnUnitSelected((currentSelection as ChibiSquadUnit).Unit);
            }
        }
    }
}
