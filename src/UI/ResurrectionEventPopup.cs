using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Lists squad units at exactly zero health. The player picks one to resurrect, or dismisses
    /// when there are none.
    /// </summary>
    public class ResurrectionEventPopup : BaseEventPopup
    {
        #region Serialized Variables

        [SerializeField] private Transform unitContainer;
        [SerializeField] private ResurrectionEventUnit unitTemplate;
        [SerializeField] private NavigableButton dismissButton;

        #endregion // Serialized Variables

        #region Private Variables

        private List<ResurrectionEventUnit> cells = new List<ResurrectionEventUnit>();
        private EventStage eventStage = null;

        #endregion // Private Variables

        #region MonoBehaviour Methods

        /// <summary>
        /// Called by the engine when the popup is instantiated in the scene for the first time.
        /// </summary>
        protected override void Init()
        {
            base.Init();

            unitTemplate.gameObject.SetActive(false);
            dismissButton.OnSelected += OnDismissSelected;
        }

        /// <summary>
        /// Called by the engine when the popup or any of its parents are active.
        /// This normally means when the popup is first instantiated and any time
        /// this or any of its parents are reenabled.
        /// </summary>
        public override void UpdateView(EventStage eventStage)
        {
            if (!isInitialized)
            {
                Init();
            }

            // Disable all cells by default. This hides them unless populated later
            this.eventStage = eventStage;
            EnableAllCells(false);
            bool hasUnitsToResurrect = false;

            Game.PlayerSquad.ForEachAvailableUnit(
                // Per unit:
                (playerUnit) =>
                {
                    if (playerUnit.CurrentHealth == 0)
                    {
                        ResurrectionEventUnit cell = GetPooledCell();
                        cell.SetVisible(true);
                        cell.UpdateView(playerUnit);
                        hasUnitsToResurrect = true;
                    }
                },
                // Post iteration:
                null
            );

            // Dismiss is shown only when no unit is dead, so whenever one is dead the player has
            // to pick a unit.
            dismissButton.gameObject.SetActive(!hasUnitsToResurrect);
            // Rebuilt every time, because both the cell count and the dismiss button's visibility
            // may have changed.
            navigableButtonGroup.RefreshButtonList();
        }

        #endregion // MonoBehaviour Methods

        #region IEventPopup Methods

        /// <summary>
        /// Called by the engine after creation or reveal. It should highlight the
        /// most appropriate button in the popup.
        /// </summary>
        public override void HighlightDefaultButton()
        {
            navigableButtonGroup.NavigateToDefaultButton();
        }

        /// <summary>
        /// Called by the control when navigation away from the popup is initiated.
        /// This occurs regardless of navigation direction.
        /// </summary>
        public override void UnhighlightAllButtons()
        {
            navigableButtonGroup.UnhighlightAllButtons();
        }

        /// <summary>
        /// Called by the control when navigation within the popup is initiated and
        /// this popup is revealed on the canvas.
        /// </summary>
        /// <param name="direction"></param>
        public override void NavigateButtons(Vector2 direction)
        {
            navigableButtonGroup.NavigateTowards(direction);
        }

        /// <summary>
        /// Called by the control when the in-popup select input is detected.
        /// </summary>
        public override void SelectHighlightedButton()
        {
            navigableButtonGroup.SelectHighlightedButton();
        }

        public override void NavigateToDefaultButton()
        {
            navigableButtonGroup.NavigateToDefaultButton();
        }

        public override void OnBack()
        {
        }
        #endregion // IEventPopup Methods

        #region Private Methods
        private void OnUnitHighlighted(NavigableButton button, bool highlighted)
        {
            // Unit handlers are only attached in GetPooledCell, so the button is always a
            // ResurrectionEventUnit here.
            var cell = button as ResurrectionEventUnit;
            if (highlighted)
            {
                // The modifier is read as a percentage and the int cast truncates. For example, 75
                // max health with a modifier of 50 gives 37.5, shown as 37. Shields are previewed
                // at the full ShieldCap.
                cell.SetHealText((int)(cell.Unit.MaximumHealth * Game.Rules.reviveHealthModifier * 0.01f), (int)(cell.Unit.ShieldCap));
            }
            else
            {
                cell.ClearHealText();
            }
        }

        private void OnUnitSelected(NavigableButton button, bool selected)
        {
            if (selected)
            {
                var cell = button as ResurrectionEventUnit;
                eventStage.OnResurrectUnitSelected(cell.Unit);
            }
        }

        private void OnDismissSelected(NavigableButton button, bool selected)
        {
            if (selected)
            {
                eventStage.DismissEvent();
            }
        }

        private void EnableAllCells(bool doEnable)
        {
            foreach (ResurrectionEventUnit cell in cells)
            {
                cell.SetVisible(false);
            }
        }

        private ResurrectionEventUnit GetPooledCell()
        {
            foreach (ResurrectionEventUnit cell in cells)
            {
                if (!cell.gameObject.activeSelf)
                {
                    return cell;
                }
            }

            ResurrectionEventUnit newCell = Instantiate(unitTemplate, unitContainer);
            // Handlers are attached once, at creation. Reused cells keep them.
            newCell.OnHighlighted += OnUnitHighlighted;
            newCell.OnSelected += OnUnitSelected;
            cells.Add(newCell);

            return newCell;
        }
        #endregion // Private Methods
    }
}
