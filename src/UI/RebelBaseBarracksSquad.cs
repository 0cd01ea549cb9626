using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Data;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Controls the display of a barracks squad variant on screen.
    /// </summary>
    public class RebelBaseBarracksSquad : GameMonoBehaviour
    {
        #region Inspector

        /// <summary>
        /// The name of the squad to display.
        /// </summary>
        [Header("Barracks Squad")]
        [SerializeField] private TextMeshProUGUI squadName;

        /// <summary>
        /// The object to treat as a template when creating cells.
        /// </summary>
        [SerializeField] private RebelBaseBarracksSquadUnit cellTemplate;

        /// <summary>
        /// The group of buttons that navigate unit details.
        /// </summary>
        [SerializeField] private NavigableButtonGroup buttonGroup;

        #endregion

        private bool isInitialized = false;
        private RebelBaseBarracksController controller;
        private List<RebelBaseBarracksSquadUnit> cells;
        private Squad squad;
        private bool isFakedLocked = false;

        /// <summary>
        /// Initializes this panel's controller.
        /// </summary>
        private void Init()
        {
            // Only the list is created here. Its six unit cells are built on the first shown
            // update in UpdateCells.
            cells = new List<RebelBaseBarracksSquadUnit>();
            isInitialized = true;
        }

        /// <summary>
        /// Configures this controller.
        /// </summary>
        /// <param name="controller"></param>
        public void Configure(RebelBaseBarracksController controller)
        {
            // Until this is called, HighlightCell does not forward anything.
            this.controller = controller;
        }

        /// <summary>
        /// Updates this panel's view.
        /// </summary>
        public void UpdateView(Squad squad, bool isFakeLocked = false)
        {
            if (!isInitialized) Init();
            this.squad = squad;
            this.isFakedLocked = isFakeLocked;
            // A null squad is hidden unless it is a fake-locked placeholder. A placeholder shows
            // "???" and locked cells.
            if (squad == null && !isFakeLocked)
            {
                gameObject.SetActive(false);
                return;
            }

            gameObject.SetActive(true);
            UpdateSquadName();
            UpdateCells();
        }

        /// <summary>
        /// Called when a cell was highlighted.
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="isHighlighted"></param>
        public void HighlightCell(RebelBaseBarracksSquadUnit cell, bool isHighlighted)
        {
            // Drops highlights when Configure was never called.
            if (controller != null) controller.HighlightCell(cell, isHighlighted);
        }

        /// <summary>
        /// Updates the name to display for this squad.
        /// </summary>
        private void UpdateSquadName()
        {
            if (squad == null && isFakedLocked)
            {
                squadName.text = "???";
                return;
            }

            if (squad != null)
            {
                bool isLocked = false;
                squadName.text = isLocked ? GameController.GetUIString("squadSelectionSquadLocked") : squad.Name;
            }
        }

        /// <summary>
        /// Updates cells.
        /// </summary>
        private void UpdateCells()
        {
            // Builds six cells, one per squad position: the template plus five clones. This
            // happens only on the first shown update.
            if (cells.Count == 0)
            {
                cellTemplate.Configure(this);
                cellTemplate.UpdateView(null);
                cells.Add(cellTemplate);

                for (int i = 1; i < 6; ++i)
                {
                    RebelBaseBarracksSquadUnit cell = Instantiate(cellTemplate, cellTemplate.transform.parent);
                    cell.Configure(this);
                    cells.Add(cell);
                }
                // New buttons were added under the group, so its navigation list must be rebuilt.
                buttonGroup.RefreshButtonList();
            }

            // Disable all cells
            DisableAllCells();

            // A real squad shown with the fake-lock flag gets every unit cell marked locked.
            bool isLocked = isFakedLocked;
            if (squad is object)
            {
                // Occupied positions are packed into cells from FrontTop to BackBottom, skipping
                // empty positions. If only FrontTop and BackBottom are filled, they use cells 0
                // and 1, so a cell index does not equal a squad position. At most six units fit
                // the six cells.
                int cellIndex = 0;
                if (squad.FrontTopUnit is object)
                {
                    Unit unit = squad.FrontTopUnit;
                    cells[cellIndex].UpdateView(unit, isLocked);
                    ++cellIndex;
                }
                if (squad.FrontMiddleUnit is object)
                {
                    Unit unit = squad.FrontMiddleUnit;
                    cells[cellIndex].UpdateView(unit, isLocked);
                    ++cellIndex;
                }
                if (squad.FrontBottomUnit is object)
                {
                    Unit unit = squad.FrontBottomUnit;
                    cells[cellIndex].UpdateView(unit, isLocked);
                    ++cellIndex;
                }
                if (squad.BackTopUnit is object)
                {
                    Unit unit = squad.BackTopUnit;
                    cells[cellIndex].UpdateView(unit, isLocked);
                    ++cellIndex;
                }
                if (squad.BackMiddleUnit is object)
                {
                    Unit unit = squad.BackMiddleUnit;
                    cells[cellIndex].UpdateView(unit, isLocked);
                    ++cellIndex;
                }
                if (squad.BackBottomUnit is object)
                {
                    Unit unit = squad.BackBottomUnit;
                    cells[cellIndex].UpdateView(unit, isLocked);
                    ++cellIndex;
                }
            }
            else
            {
                // A placeholder squad shows four empty locked cells. Cells 4 and 5 stay hidden.
                for (int i = 0, n = 4; i < n; ++i)
                {
                    cells[i].UpdateView(null, true);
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
                cells[i].UpdateView(null);
            }
        }
    }
}
