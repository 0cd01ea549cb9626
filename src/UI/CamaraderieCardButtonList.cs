/*
 * Shows a list of cards as pooled icon-only buttons and reports when the highlight moves onto or
 * off a card button. SetList hides every pooled cell, then fills cells again for each card that is
 * neither a quirk nor hidden. Cells are found by visibility, so a hidden cell counts as free and
 * is reused before a new clone of the template is made. Each new clone is added to the navigable
 * button group by refreshing it. Init runs lazily from the public setters, and it subscribes the
 * highlight handler that raises OnCellHighlighted.
 */
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Camaraderie;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class CamaraderieCardButtonList : AnimatingPanel
    {
        /// <summary>
        /// Starts with an empty handler so the event can be raised without a null check.
        /// </summary>
        public event Action<bool, CamaraderieCardIconOnlyButton> OnCellHighlighted = delegate (bool isEntered, CamaraderieCardIconOnlyButton cell) { };

        [Header("Card Button List")]
        [SerializeField]
        private CamaraderieCardIconOnlyButton cellTemplate;
        [SerializeField]
        private NavigableButtonGroup buttonGroup;

        /// <summary>
        /// The pool only grows; cells are hidden, never removed, so its size is the largest number
        /// of cards shown at once.
        /// </summary>
        List<CamaraderieCardIconOnlyButton> cells = new List<CamaraderieCardIconOnlyButton>();
        IEnumerable<ICard> cards;

        protected override void Init()
        {
            // The template stays in the hierarchy as the source for clones, so it is hidden and
            // never counts as a shown cell.
            cellTemplate.VisibilityControlPanel.SetVisible(false, 0f);
            buttonGroup.OnHighlightedButtonChanged += ButtonGroup_OnHighlightedButtonChanged;
            base.Init();
        }

        public void SetList(IEnumerable<ICard> cards)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.cards = cards;

            // Hiding everything first frees all cells from the previous list for GetPooledCell to
            // reuse.
            EnableAllCells(false);

            foreach (ICard card in cards)
            {
                if (!card.IsQuirk && !card.Hidden)
                {
                    // The cell is made visible right after it is fetched; otherwise the next fetch
                    // would see it as free and return it again. With 3 pooled cells and 5 cards to
                    // show, the first 3 are reused and 2 clones are made.
                    CamaraderieCardIconOnlyButton pooledCell = GetPooledCell();
                    pooledCell.SetView(card);
                    pooledCell.VisibilityControlPanel.SetVisible(true);
                }
            }
        }

        public void SetInputListener(GameInputListener inputListener)
        {
            if (!isInitialized)
            {
                Init();
            }

            buttonGroup.SetInputListener(inputListener);
        }

        public void ResetScrollRectPosition()
        {
            if (buttonGroup is ScrollingNavigableButtonGroup)
            {
                ScrollingNavigableButtonGroup scrollGroup = buttonGroup as ScrollingNavigableButtonGroup;
                if (scrollGroup != null)
                {
                    scrollGroup.ResetScrollPosition();
                }
            }
        }

        private void ButtonGroup_OnHighlightedButtonChanged(NavigableButtonGroup buttonGrouop, NavigableButton oldHighlight, NavigableButton currentHighlight)
        {
            // A card button gaining the highlight is reported as entered; the exit of the old one
            // is reported only when the new highlight is empty or is not a card button, so moving
            // from card to card raises a single event.
            if (currentHighlight != null && currentHighlight is CamaraderieCardIconOnlyButton)
            {
                this.OnCellHighlighted(true, currentHighlight as CamaraderieCardIconOnlyButton);
            }
            else if (oldHighlight != null && oldHighlight is CamaraderieCardIconOnlyButton)
            {
                this.OnCellHighlighted(false, oldHighlight as CamaraderieCardIconOnlyButton);
            }
        }

        private void EnableAllCells(bool doEnable)
        {
            foreach (var cell in cells)
            {
                cell.VisibilityControlPanel.SetVisible(false);
            }
        }

        private CamaraderieCardIconOnlyButton GetPooledCell()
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
            // The clone starts hidden; the caller makes it visible once its view is set.
            newCell.VisibilityControlPanel.SetVisible(false);
            cells.Add(newCell);

            // Lets the button group pick up the new clone so it can be navigated.
            buttonGroup.RefreshButtonList();

            return newCell;
        }
    }

}
