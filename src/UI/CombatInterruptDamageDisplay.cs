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
    /// A 'portal' style panel that displays interrupt damage and interrupt status for a combat unit.
    /// Where the 'portal' is placed determines where the panel appears. 
    /// Various other elements may be shown on the panel to show additional information about the unit's interrupt state.
    /// </summary>
    public class CombatInterruptDamageDisplay : AnimatingPanel
    {
        [Header("Interrupt")]
        [SerializeField] private CombatInterruptDamagePanel interruptPanelTemplate = null;
        /// <summary>
        /// Zero or less yields a single line with no cells.
        /// </summary>
        [SerializeField] private int maxInterruptCellsPerLine = 5;

        public CombatUnit CombatUnit { get; private set; } = null;
        public bool IsPreviewing { get; private set; } = false;

        private List<CombatInterruptDamagePanel> interruptPanels = new List<CombatInterruptDamagePanel>();
        private float previewCurrent = 0f;
        private float previewMax = 0f;

        protected override void Init()
        {
            // The template stays hidden; lines are clones of it placed under the same parent.
            interruptPanelTemplate.gameObject.SetActive(false);
            base.Init();
        }

        public void SetUnit(CombatUnit unit)
        {
            // Public entry points initialize lazily, so they work before AnimatingPanel's own
            // setup has run.
            if (!isInitialized)
            {
                Init();
            }
            
            CombatUnit = unit;
        }

        public void UpdateView()
        {
            if (!isInitialized)
            {
                Init();
            }
            RefreshView();
        }

        public void EnablePreview(bool doEnable, float previewCurrent, float previewMax)
        {
            if (!isInitialized)
            {
                Init();
            }

            IsPreviewing = doEnable;
            this.previewCurrent = previewCurrent;
            this.previewMax = previewMax;

            // Stops any running preview loop first, so two loops never fight over the view.
            StopAllCoroutines();
            if (doEnable)
            {
                StartCoroutine(DoPreview());
                return;
            }

            RefreshView();
        }

        private void RefreshView()
        {
            if (CombatUnit == null)
            {
                return;
            }
            ConfigurePanel(CombatUnit.RemainingInterruptThreshold, CombatUnit.TotalInterruptThreshold);
        }

        private void RefreshViewForPreview()
        {
            ConfigurePanel(previewCurrent, previewMax);
        }

        private void ConfigurePanel(float currentFilled, float currentMax)
        {
            if (CombatUnit == null)
            {
                return;
            }

            // Every line is hidden first, so a unit that is not executing ends up showing nothing.
            EnableAllInterruptPanels(false);

            // Only show when they are executing
            if (CombatUnit.State != CombatUnit.UnitState.Executing)
            {
                return;
            }

            // Values truncate (7.9 becomes 7), and the max is raised to at least 1 so at least one
            // line is drawn.
            int currentMaxInt = (int)currentMax > 0 ? (int)currentMax : 1;
            int currentFilledInt = (int)currentFilled;

            // For example, max 12 with 5 per line gives ceil(2.4) = 3 lines holding 5, 5 and 2
            // cells.
            int numLines = maxInterruptCellsPerLine > 0 ? Mathf.CeilToInt((float)currentMaxInt / (float)maxInterruptCellsPerLine) : 1;


            for (int i = 0; i < numLines; i++)
            {
                CombatInterruptDamagePanel instance = GetPooledInterruptPanel();
                instance.SetVisible(true);

                // Determine how to configure this particular line (may turn out that the last line does not require the full number of cells)
                int filledThisLine = currentFilledInt >= maxInterruptCellsPerLine ? maxInterruptCellsPerLine : currentFilledInt;
                int maxThisLine = currentMaxInt >= maxInterruptCellsPerLine ? maxInterruptCellsPerLine : currentMaxInt;
                // Show the icon on the first line only
                // Show the "uninterruptable" display if this unit is not interruptable
                // Show the "will interrupt" display on the first line if this unit is interruptable and has nothing left to fill
                instance.UpdateView(filledThisLine, maxThisLine, i == 0, !CombatUnit.IsInterruptable, CombatUnit.IsInterruptable && i == 0 && filledThisLine == 0);
                currentFilledInt -= filledThisLine;
                currentMaxInt -= maxThisLine;

                // If the unit is not interruptable, don't draw anything more
                if (!CombatUnit.IsInterruptable)
                {
                    break;
                }
            }
        }

        private IEnumerator DoPreview()
        {
            while(true)
            {
                RefreshViewForPreview();
                // The preview and the actual state alternate every 0.5s, one full cycle per
                // second, until EnablePreview is called again.
                yield return Tools.GetPooledWaitForSeconds(0.5f);

                RefreshView();
                yield return Tools.GetPooledWaitForSeconds(0.5f);
            }
        }

        private void EnableAllInterruptPanels(bool doEnable)
        {
            for (int i = 0, n = interruptPanels.Count; i < n; i++)
            {
                interruptPanels[i].SetVisible(doEnable, 0f);
            }
        }

        private CombatInterruptDamagePanel GetPooledInterruptPanel()
        {
            for (int i = 0, n = interruptPanels.Count; i < n; i++)
            {
                // ConfigurePanel hides all panels first, so lines reuse panels in list order.
                if (!interruptPanels[i].IsVisible)
                {
                    return interruptPanels[i];
                }
            }

            CombatInterruptDamagePanel newInstance = Instantiate(interruptPanelTemplate, interruptPanelTemplate.transform.parent);
            // A new clone starts hidden, so the caller's SetVisible(true) is what shows it.
            newInstance.SetVisible(false, 0f);
            interruptPanels.Add(newInstance);
            return newInstance;
        }
    }
}
