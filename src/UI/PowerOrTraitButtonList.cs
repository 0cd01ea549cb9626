/*
 * Lists a unit's powers or traits as icon buttons inside a navigable button group and reports
 * highlight changes through OnCellHighlighted. Each SetList overload replaces the other kind of
 * list with an empty one, hides every cell, and then shows one pooled cell per entry that is not
 * hidden from the UI. Cells are cloned from a hidden template. When a new clone is made, the
 * button group is told to refresh its buttons so it can navigate to the clone. The list and input
 * setters run Init first if the panel is not yet initialised.
 */
using System.Collections.Generic;
using Rewired;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class PowerOrTraitButtonList : AnimatingPanel
    {
        #region PROPERTIES

        #endregion


        #region EVENTS
        /// <summary>
        /// Raised with true and the newly highlighted cell, or with false and the previously
        /// highlighted cell when the highlight left the list cells. It starts with an empty handler
        /// so it can be raised without a null check.
        /// </summary>
        public event System.Action<bool, PowerOrTraitIconOnlyButton> OnCellHighlighted = (a, b) => {};
        #endregion


        #region FIELDS
        [Header("Power Or Trait List")]
        [SerializeField] private PowerOrTraitIconOnlyButton cellTemplate;
        [SerializeField] private NavigableButtonGroup buttonGroup;

        private List<PowerOrTraitIconOnlyButton> cells = new List<PowerOrTraitIconOnlyButton>();
        /// <summary>
        /// Only one of these holds real content at a time: each SetList overload stores its
        /// argument and resets the other to an empty list.
        /// </summary>
        private List<Peltetix.SRRW.Engine.UnitPower> powers = new List<Peltetix.SRRW.Engine.UnitPower>();
        private Engine.GameElementCollection<Engine.UnitTrait> traits = new Engine.GameElementCollection<Engine.UnitTrait>(null);
        #endregion


        #region ABSTRACT && OVERRIDES
        protected override void Init()
        {
            // The template is hidden through its visibility panel so it never shows as a list
            // entry.
            cellTemplate.VisibilityControlPanel.SetVisible(false, 0f);

            // Turns the group's highlight changes into OnCellHighlighted events.
            buttonGroup.OnHighlightedButtonChanged += ButtonGroup_OnHighlightedButtonChanged;

            base.Init();
        }
        #endregion


        #region API
        public void SetList(List<Peltetix.SRRW.Engine.UnitPower> powers)
        {
            if(!isInitialized) Init();

            // The caller's list is stored by reference, not copied.
            this.powers = powers;
            traits = new Engine.GameElementCollection<Engine.UnitTrait>(null);

            // Hides every cell so that pooling starts again from the first one.
            EnableAllCells(false);
            foreach(Peltetix.SRRW.Engine.UnitPower power in powers)
            {
                // Powers whose data sets hideFromUI get no cell, so the visible cells follow the
                // list order with hidden entries skipped.
                if(power.Power.PowerData.hideFromUI) continue;

                PowerOrTraitIconOnlyButton cell = GetPooledCell();
                cell.SetView(power);
                // Showing the cell is what marks it as taken for the next GetPooledCell call.
                cell.VisibilityControlPanel.SetVisible(true);
            }
        }

        public void SetList(Engine.GameElementCollection<Engine.UnitTrait> traits)
        {
            if(!isInitialized) Init();
            
            powers = new List<Peltetix.SRRW.Engine.UnitPower>();
            this.traits = traits;

            EnableAllCells(false);
            foreach(Peltetix.SRRW.Engine.UnitTrait trait in traits)
            {
                // Hidden traits get no cell; the cell is given the unit trait's Trait.
                if(trait.Trait.TraitData.hidden) continue;

                PowerOrTraitIconOnlyButton cell = GetPooledCell();
                cell.SetView(trait.Trait);
                cell.VisibilityControlPanel.SetVisible(true);
            }
        }

        public void SetInputListener(GameInputListener inputListener)
        {
            if(!isInitialized) Init();

            buttonGroup.SetInputListener(inputListener);
        }

        /// <summary>
        /// Only a ScrollingNavigableButtonGroup can reset its scroll position; for any other group
        /// type nothing happens.
        /// </summary>
        public void ResetScrollRectPosition()
        {
            if(buttonGroup is ScrollingNavigableButtonGroup)
            {
                ScrollingNavigableButtonGroup group = buttonGroup as ScrollingNavigableButtonGroup;
                if(group != null) group.ResetScrollPosition();
            }
        }
        #endregion


        #region INTERNAL
        /// <summary>
        /// A new highlight on a list cell takes priority. The old cell is reported with false only
        /// when the highlight moved to something that is not a cell, or to nothing. Moving between
        /// two cells therefore raises only the true event for the new cell.
        /// </summary>
        private void ButtonGroup_OnHighlightedButtonChanged(NavigableButtonGroup buttonGrouop, NavigableButton oldHighlight, NavigableButton currentHighlight)
        {
            if(currentHighlight != null && currentHighlight is PowerOrTraitIconOnlyButton)
            {
                OnCellHighlighted(true, currentHighlight as PowerOrTraitIconOnlyButton);
            }
            else if(oldHighlight != null && oldHighlight is PowerOrTraitIconOnlyButton)
            {
                OnCellHighlighted(false, oldHighlight as PowerOrTraitIconOnlyButton);
            }
        }

        private void EnableAllCells(bool doEnable)
        {
            foreach(PowerOrTraitIconOnlyButton cell in cells)
            {
                cell.VisibilityControlPanel.SetVisible(false);
            }
        }

        /// <summary>
        /// Returns the first cell whose IsVisible is false. Otherwise it clones the template, hides
        /// the clone, adds it to the pool, and has the button group rebuild its button list so the
        /// new cell can be navigated.
        /// </summary>
        private PowerOrTraitIconOnlyButton GetPooledCell()
        {
            foreach(PowerOrTraitIconOnlyButton cell in cells)
            {
                if(!cell.IsVisible)
                {
                    return cell;
                }
            }

            PowerOrTraitIconOnlyButton panel = Instantiate(cellTemplate, cellTemplate.transform.parent);
            panel.VisibilityControlPanel.SetVisible(false);
            cells.Add(panel);
            buttonGroup.RefreshButtonList();

            return panel;
        }

        #endregion
    }
}
