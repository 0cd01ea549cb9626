/*
 * Draws one row of interrupt cells, with an optional icon, an uninterruptable display and a
 * will-interrupt display. UpdateView stores the fill count, cell count and display flags, and
 * RefreshView rebuilds the row from them. EnablePreview(true) starts a coroutine that switches
 * every half second between the preview counts and the stored view; EnablePreview(false) stops it
 * and redraws the stored view. Cells are clones of a hidden template kept in a pool: every redraw
 * first hides all of them, then takes hidden cells in list order, cloning a new one only when none
 * is left.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// A single panel capable of showing interrupt damage to a unit during combat in 'cell' form.
    /// </summary>
    public class CombatInterruptDamagePanel : AnimatingPanel
    {
        [Header("Interrupt Panel")]
        [SerializeField] private GameObject icon = null;
        [SerializeField] private GameObject uninterruptableDisplay = null;
        [SerializeField] private GameObject willInterruptDisplay = null;
        [SerializeField] private CombatInterruptDamagePanelCell cellTemplate = null;

        public bool IsPreviewing { get; private set; } = false;

        private List<CombatInterruptDamagePanelCell> cells = new List<CombatInterruptDamagePanelCell>();
        /// <summary>
        /// These hold the last values given to UpdateView; RefreshView reads only these, so the
        /// preview coroutine can restore the real view at any step.
        /// </summary>
        private int filledCells = 0;
        private int totalCells = 0;
        private bool showIcon = false;
        private bool showUninterruptable = false;
        private bool showWillInterrupt = false;
        /// <summary>
        /// Preview counts are set only by EnablePreview and are truncated to int when drawn.
        /// </summary>
        private float previewCurrent = 0f;
        private float previewMax = 0f;


        protected override void Init()
        {
            // Hiding the template keeps it out of the row, since clones are parented beside it.
            cellTemplate.SetVisible(false, 0f);
            // Both status displays are optional, are null-checked on every use, and start hidden.
            if (uninterruptableDisplay != null)
            {
                uninterruptableDisplay.SetActive(false);
            }
            if (willInterruptDisplay != null)
            {
                willInterruptDisplay.SetActive(false);
            }

            base.Init();
        }

        public void UpdateView(int filledCells, int totalCells, bool showIcon, bool showUninterruptable, bool showWillInterrupt)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.filledCells = filledCells;
            this.totalCells = totalCells;
            this.showIcon = showIcon;
            this.showUninterruptable = showUninterruptable;
            this.showWillInterrupt = showWillInterrupt;

            // Redrawing at once means a running preview coroutine overwrites this only at its next
            // half-second step.
            RefreshView();

        }


        public void EnablePreview(bool doEnable, float previewCurrent = 0f, float previewMax = 100f)
        {
            if (!isInitialized)
            {
                Init();
            }

            IsPreviewing = doEnable;
            this.previewCurrent = previewCurrent;
            this.previewMax = previewMax;

            // Stopping every coroutine before starting a new one keeps at most one preview loop
            // running.
            StopAllCoroutines();
            if (doEnable)
            {
                StartCoroutine(DoPreview());
                return;
            }

            // Leaving preview redraws the stored view, since the last coroutine step may have left
            // preview cells showing.
            RefreshView();
        }

        private void RefreshView()
        {
            icon.SetActive(showIcon);
            if (uninterruptableDisplay != null)
            {
                uninterruptableDisplay.SetActive(showUninterruptable);
            }
            if (willInterruptDisplay != null)
            {
                willInterruptDisplay.SetActive(showWillInterrupt);
            }

            // All cells are hidden first so GetPooledCell hands them out again from the start of
            // the list.
            EnableAllCells(false);

            // Either status display replaces the cells entirely, so no cells are drawn with it.
            if (showUninterruptable || showWillInterrupt)
            {
                return;
            }

            // Cells fill from the left: with totalCells 5 and filledCells 2, cells 0 and 1 are
            // filled and cells 2 to 4 are empty.
            for (int i = 0; i < totalCells; i++)
            {
                CombatInterruptDamagePanelCell cell = GetPooledCell();
                cell.SetVisible(true, 0f);
                cell.SetFill(i < filledCells);
            }
        }

        private void RefreshViewForPreview()
        {
            EnableAllCells(false);

            // Preview leaves the icon and the uninterruptable display as RefreshView set them, and
            // draws no cells for an uninterruptable unit.
            if (showUninterruptable)
            {
                return;
            }

            // Truncation drops fractions: previewMax 4.7 and previewCurrent 2.9 give 4 cells with
            // the first 2 filled.
            int maxInt = (int)previewMax;
            int currentInt = (int)previewCurrent;
            // A preview with nothing left to fill draws no cells; the will-interrupt display is
            // shown in their place below.
            if (currentInt > 0)
            {
                for (int i = 0; i < maxInt; i++)
                {
                    CombatInterruptDamagePanelCell cell = GetPooledCell();
                    cell.SetVisible(true, 0f);
                    cell.SetFill(i < currentInt);
                }
            }
            

            if (willInterruptDisplay != null)
            {
                willInterruptDisplay.SetActive(currentInt <= 0);
            }
        }

        /// <summary>
        /// Runs until EnablePreview stops it; each loop shows the preview for half a second, then
        /// the stored view for half a second.
        /// </summary>
        private IEnumerator DoPreview()
        {
            while (true)
            {
                RefreshViewForPreview();
                yield return Tools.GetPooledWaitForSeconds(0.5f);
                RefreshView();
                yield return Tools.GetPooledWaitForSeconds(0.5f);
            }
        }

        private void EnableAllCells(bool doEnable)
        {
            for (int i = 0, n = cells.Count; i < n; i++)
            {
                cells[i].SetVisible(doEnable, 0f);
            }
        }

        private CombatInterruptDamagePanelCell GetPooledCell()
        {
            // The first hidden cell is reused; this relies on each redraw hiding all cells before
            // it starts.
            for (int i = 0, n = cells.Count; i < n; i++)
            {
                if (!cells[i].IsVisible)
                {
                    return cells[i];
                }
            }

            // A new clone sits beside the template and is hidden before being returned, so the
            // caller alone decides when it appears.
            CombatInterruptDamagePanelCell newInstance = Instantiate(cellTemplate, cellTemplate.transform.parent);
            newInstance.SetVisible(false, 0f);
            cells.Add(newInstance);
            return newInstance;
        }
    }
}
