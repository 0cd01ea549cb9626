/*
 * Lists, as a pooled column of cells, the powers that the current power activates on use, leaving
 * out any flagged as hidden from the UI. SetPower only stores the power and UpdateView rebuilds
 * the list from it. Each rebuild first hides every pooled cell, then takes the first hidden cell
 * or clones the template for each power it shows. The pool therefore grows to the largest list
 * ever shown.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class CombatEnablesPowerDescriptionCell : AnimatingPanel
    {
        [Header("Enables Power")]
        [SerializeField] private CombatEnablesPowerCell cellTemplate;
        public UnitPower Power { get; private set; }
        
        private List<CombatEnablesPowerCell> cells = new List<CombatEnablesPowerCell>();
        
        protected override void Init()
        {
            // The template is hidden at once, with a zero duration, so it never shows as a row and
            // only serves as the source for clones.
            cellTemplate.SetVisible(false, 0f);
            base.Init();
        }
        
        public void SetPower(UnitPower power)
        {
            if (!isInitialized)
            {
                Init();
            }
            
            // Nothing is redrawn here; the cells change only on the next UpdateView call.
            Power = power;
        }
        
        public void UpdateView()
        {
            if (!isInitialized)
            {
                Init();
            }
            
            UpdateCells();
        }
        
        private void UpdateCells()
        {
            // With no power set, the cells keep whatever they last showed.
            if (Power == null)
            {
                return;
            }

            // Hiding every cell first stops rows left over from a longer, earlier list from
            // staying on screen.
            ShowAllCells(false);
            
            var powers = Power.ActivatesPowersOnUse;
            for (int i = 0, count = powers.Count; i < count; i++)
            {
                if (powers[i].PowerData.hideFromUI)
                {
                    continue;
                }
                
                var power = powers[i];
                // Making this cell visible right after it is taken is what stops the next
                // GetPooledCell call from returning it again.
                var cell = GetPooledCell();
                cell.UpdateView(power);
                cell.SetVisible(true);
            }
        }
        
        private void ShowAllCells(bool doShow)
        {
            for (int i = 0, count = cells.Count; i < count; i++)
            {
                cells[i].SetVisible(doShow, 0f);
            }
        }
        
        private CombatEnablesPowerCell GetPooledCell()
        {
            for (int i = 0, count = cells.Count; i < count; i++)
            {
                if (!cells[i].IsVisible)
                {
                    return cells[i];
                }
            }
            
            // A clone is placed beside the template under the same parent, and pooled cells are
            // never destroyed.
            var newCell = Instantiate(cellTemplate, cellTemplate.transform.parent);
            cells.Add(newCell);
            return newCell;
        }
    }
}
