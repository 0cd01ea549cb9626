/*
 * Shows one list cell for each tutorial key returned by Game.GetAllTutorialsSeen, reusing hidden
 * cells as a pool and cloning a hidden template only when every pooled cell is already visible.
 * UpdateView first hides every pooled cell. It then takes the first hidden cell for each key,
 * makes it visible, gives it the key and refreshes its text. Each new clone is added to the button
 * group and has its highlight and select callbacks forwarded as OnCellHighlighted and
 * OnCellSelected. Cells are never destroyed, so the pool stays at the largest count ever shown.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;


namespace Peltetix.SRRW.UI {
    public class GameMenuTutorialList : AnimatingPanel
    {
        [Header("Tutorial List")]
        [SerializeField] private GameMenuTutorialListCell cellTemplate;
        [SerializeField] private ScrollingNavigableButtonGroup buttonGroup;
        public ScrollingNavigableButtonGroup ButtonGroup => buttonGroup;

        /// <summary>
        /// Both events start with an empty delegate, so they can be raised without a null check
        /// even when nothing has subscribed.
        /// </summary>
        public event System.Action<GameMenuTutorialListCell, bool> OnCellHighlighted = delegate {};
        public event System.Action<GameMenuTutorialListCell, bool> OnCellSelected = delegate {};
        
        
        /// <summary>
        /// Every clone made so far, in creation order; a cell counts as free while it is hidden.
        /// </summary>
        List<GameMenuTutorialListCell> cells = new List<GameMenuTutorialListCell>();
        

        
        protected override void Init()
        {
            // The template stays hidden so it never appears as an entry itself.
            cellTemplate.SetVisible(false);

            buttonGroup.SetInputListener(GameMenuController.InputListener);
            
            base.Init();
        }

        public void UpdateView()
        {
            if(!isInitialized) Init();
            
            // Hiding everything frees every pooled cell; with 5 cells and 3 keys, the first three
            // are reused and the last two stay hidden.
            EnableAllCells(false);
            
            foreach(string key in Game.GetAllTutorialsSeen())
            {
                GameMenuTutorialListCell cell = GetPooledCell();
                // The cell must be visible before the next GetPooledCell call in the loop,
                // otherwise that call would return this same cell again.
                cell.SetVisible(true);
                cell.SetTutorialAddress(key);
                cell.UpdateView();
            }
        }

        void EnableAllCells(bool doEnable)
        {
            foreach (GameMenuTutorialListCell cell in cells)
                cell.SetVisible(doEnable);
        }

        GameMenuTutorialListCell GetPooledCell()
        {
            foreach (GameMenuTutorialListCell cell in cells)
            {
                // The first hidden cell in list order is taken, so keys fill cells in pool order.
                if (!cell.IsVisible) return cell;
            }
            
            var newCell = Instantiate(cellTemplate, cellTemplate.transform.parent);
            // The clone starts hidden like the template; UpdateView makes it visible right after
            // it is returned.
            newCell.SetVisible(false);
            cells.Add(newCell);
            // The button group is refreshed each time a clone is added under the template's
            // parent.
            buttonGroup.RefreshButtonList();
            newCell.OnHighlighted += Cell_OnHighlighted;
            newCell.OnSelected += Cell_OnSelected;
            return newCell;
        }


        void Cell_OnSelected(NavigableButton button, bool isSelected)
        {
            // Only the true state is forwarded, so the event's bool argument is always true, and
            // buttons that are not tutorial cells are ignored.
            if(isSelected && button is GameMenuTutorialListCell) OnCellSelected((GameMenuTutorialListCell)button, isSelected);
        }

        void Cell_OnHighlighted(NavigableButton button, bool isHighlighted)
        {
            if(isHighlighted && button is GameMenuTutorialListCell) OnCellHighlighted((GameMenuTutorialListCell)button, isHighlighted);
        }
        
    }
}
