using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Panel for the barracks.
    /// </summary>
    public class RebelBaseBarracksController : FadeAndScalePanel
    {
        #region Inspector

        /// <summary>
        /// The panel to display equipped slots when a unit's details are being shown.
        /// </summary>
        [Header("Barracks")]
        [SerializeField] private SquadSelectUnitPowersPanel unitPowerPanel;

        /// <summary>
        /// The game object where the cells should be placed.
        /// </summary>
        [SerializeField] private RebelBaseBarracksSquad squadTemplate;

        #endregion

        /// <summary>
        /// The panel to display an equipped slot when a unit's details are being shown.
        /// </summary>
        public SquadSelectUnitPowersPanel UnitPowerPanel { get { return unitPowerPanel; } }

        /// <summary>
        /// Fires when a unit cell has been highlighted.
        /// </summary>
        public event Action<RebelBaseBarracksSquadUnit, bool> OnUnitCellHighlighted = delegate (RebelBaseBarracksSquadUnit a, bool b) { };

        /// <summary>
        /// Last list passed to UpdateView; null while the panel is hidden.
        /// </summary>
        private List<Squad> squads;
        /// <summary>
        /// Index 0 is always the scene template. Instantiated cells are kept for reuse and never
        /// removed, so this list only grows and may hold more cells than there are squads.
        /// </summary>
        private List<RebelBaseBarracksSquad> cells;
        /// <summary>
        /// Exactly two locked placeholder squads, built once in Init and kept after every real
        /// squad.
        /// </summary>
        private List<RebelBaseBarracksSquad> fakeCells;

        /// <summary>
        /// Initializes this panel's controller.
        /// </summary>
        protected override void Init()
        {
            // Make template.
            cells = new List<RebelBaseBarracksSquad>();
            // The template serves as the first real cell, so it is configured and hidden like any
            // clone.
            squadTemplate.Configure(this);
            squadTemplate.UpdateView(null);
            cells.Add(squadTemplate);

            // Make fake locked cells to show when the player doesn't own them.
            fakeCells = new List<RebelBaseBarracksSquad>();
            // The clones copy the template after it was hidden. UpdateView(null, true) turns them
            // back on as locked placeholders.
            for (int i = 0, n = 2; i < n; ++i)
            {
                RebelBaseBarracksSquad fakeCell = Instantiate(squadTemplate, squadTemplate.transform.parent);
                fakeCell.Configure(this);
                fakeCell.UpdateView(null, true /* fake locked */);
                fakeCells.Add(fakeCell);
            }

            base.Init();
        }

        /// <summary>
        /// Updates this panel's view.
        /// </summary>
        /// <param name="squads">The player's squads.</param>
        public void UpdateView(List<Squad> squads)
        {
            // Initializes lazily, so UpdateView may be the first call this panel receives.
            if (!isInitialized)
            {
                Init();
            }

            this.squads = squads;
            // A null list only hides the panel. The cells keep their last contents until the next
            // non-null update.
            if (squads == null)
            {
                SetVisible(false, 0.3f);
            }
            else
            {
                SetVisible(true, 0.7f);
                // UpdateCells must run first. Any new clones are appended under the shared parent,
                // after the fake cells, and UpdateFakeCells then moves the fakes back to the end.
                UpdateCells();
                UpdateFakeCells();
            }
        }

        /// <summary>
        /// Called when a cell was highlighted.
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="isHighlighted"></param>
        public void HighlightCell(RebelBaseBarracksSquadUnit cell, bool isHighlighted)
        {
            // The event has a no-op default handler, so it can be raised without a null check.
            OnUnitCellHighlighted(cell, isHighlighted);
        }

        /// <summary>
        /// Updates cells.
        /// </summary>
        private void UpdateCells()
        {
            if (squads == null) return;

            // Start by hiding all cells
            DisableAllCells();

            // Create unallocated cells
            int cellsToCreate = squads.Count - cells.Count;
            for (int i = 0; i < cellsToCreate; ++i)
            {
                RebelBaseBarracksSquad cell = Instantiate(squadTemplate, squadTemplate.transform.parent);
                cell.Configure(this);
                cells.Add(cell);
            }

            // Update cells
            for (int i = 0, n = squads.Count; i < n; ++i)
            {
                Squad squad = squads[i];
                // Safe indexing, because cells.Count >= squads.Count at this point. A null squad
                // entry leaves its cell hidden.
                cells[i].UpdateView(squad);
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

        /// <summary>
        /// Updates fake cells (always shown symbolizing cells that can't hold units).
        /// </summary>
        private void UpdateFakeCells()
        {
            // Move each fake cell to the end so they always appear after the real squads.
            for (int i = 0, n = fakeCells.Count; i < n; ++i)
            {
                // Moving the fakes in list order keeps their relative order at the end of the
                // layout.
                fakeCells[i].transform.SetAsLastSibling();
            }
        }
    }
}
