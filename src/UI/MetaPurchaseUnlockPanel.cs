/*
 * Lists purchasable meta-progression unlocks as pooled cells, leaving out building types, sorted
 * so that items still to buy come first. Init collects the unlocks once. UpdateView refreshes the
 * resource total and sorts the list again with SortMetaUnlocks, because purchase and unlock state
 * can change between calls. It then shows a cell for each unlock that is currently unlocked. Cells
 * report presses through TriggerCellUnlockButtonSelected, which raises OnCellUnlockButtonSelected,
 * and StopAllFillToSelectButtons resets their hold fills.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Graphics;

namespace Peltetix.SRRW.UI
{
    public class MetaPurchaseUnlockPanel : AnimatingPanel, IMetaPurchaseUnlockPanelCellController
    {
        [Header("Meta Purchase Panel")]
        [SerializeField]
        private MetaPurchaseUnlockPanelCell cellTemplate;

        [SerializeField]
        private TextMeshProUGUI descriptionText;

        [SerializeField]
        private TextMeshProUGUI currentResourceTotalText;

        // chabi upgrade icon
        [SerializeField]
        private Image currentResourceIcon;

        [SerializeField]
        private ScrollingNavigableButtonGroup buttonGroup;
        public ScrollingNavigableButtonGroup ButtonGroup => buttonGroup;

        [Header("Mouse")]
        [SerializeField]
        private NavigableButton mouseBackButton;
        public NavigableButton MouseBackButton => mouseBackButton;

        /// <summary>
        /// Starts with an empty handler so it can be raised with no subscribers.
        /// </summary>
        public event System.Action<MetaPurchaseUnlockPanelCell> OnCellUnlockButtonSelected = (MetaPurchaseUnlockPanelCell a) => { };

        /// <summary>
        /// Every unlock returned by the game, including the building ones that metaUnlocks leaves
        /// out.
        /// </summary>
        public IEnumerable<MetaPurchasedUnlockData> AllMetaPurchasedUnlocks { get; private set; }

        private List<MetaPurchaseUnlockPanelCell> cells = new List<MetaPurchaseUnlockPanelCell>();
        /// <summary>
        /// Deduplicated, non-building unlocks, sorted in place on each UpdateView.
        /// </summary>
        private List<MetaPurchasedUnlockData> metaUnlocks = new List<MetaPurchasedUnlockData>();


        #region Init
        protected override void Init()
        {
            AllMetaPurchasedUnlocks = Game.GetAllMetaPurchasedUnlocks();
            foreach (var metaUnlock in AllMetaPurchasedUnlocks)
            {
                // Any type name containing Building is skipped, so those unlocks never get a cell
                // here.
                if(metaUnlock.type.Contains("Building"))
                {
                    continue;
                }
                if (!metaUnlocks.Contains(metaUnlock))
                {
                    metaUnlocks.Add(metaUnlock);
                }
            }

            cellTemplate.SetVisible(false);
            base.Init();
        }
        #endregion

        #region Public Methods
        public void UpdateView()
        {
            if (!isInitialized)
            {
                Init();
            }

            // With nothing to list, the texts and cells are left as they were.
            if (metaUnlocks.Count == 0)
            {
                return;
            }

            descriptionText.text = Game.GetUIString("rebelBaseBuildingPurchaseDescExchange");

            var resourceType = Game.MetaPurchasedUnlockResourceType;
            var resource = Game.PlayerResources[resourceType];
            currentResourceTotalText.text = Tools.GetPooledStringFromInt(resource);
            currentResourceIcon.sprite = UIAtlasController.GetResourceSprite(resourceType.Icon);
            currentResourceIcon.color = resourceType.Colour;

            // Hiding every cell first lets GetPooledCell hand them out again in sorted order.
            EnableAllCells(false);

            metaUnlocks.Sort((x, y) => SortMetaUnlocks(x, y));

            foreach (var unlock in metaUnlocks)
            {
                // Only unlocked items get a cell; locked ones are sorted but not shown.
                if (Game.IsMetaUnlockUnlocked(unlock.id))
                {                                        
                    var cell = GetPooledCell();
                    // Each shown cell needs a half-second hold to select.
                    cell.FillToSelectTime = 0.5f;
                    cell.SetMetaPurchasedUnlockData(unlock);
                    cell.UpdateView();
                    cell.SetVisible(true);
                }
            }
        }

        public void StopAllFillToSelectButtons()
        {
            if (!isInitialized)
            {
                Init();
            }

            // Resets the fill of every pooled cell, hidden ones included.
            foreach (var cell in cells)
            {
                cell.SetUnlockFillAmount(0.0f);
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

        public void TriggerCellUnlockButtonSelected(MetaPurchaseUnlockPanelCell cell)
        {
            if (cell != null)
            {
                OnCellUnlockButtonSelected(cell);
            }
        }
        #endregion

        #region Private Methods
        private void EnableAllCells(bool doEnable)
        {
            foreach (var cell in cells)
            {
                cell.SetVisible(doEnable);
            }
        }

        /// <summary>
        /// Returns the first hidden cell, or else creates a hidden copy of the template with this
        /// panel as its controller and adds it to the navigation list. The caller shows the cell
        /// once it is filled.
        /// </summary>
        private MetaPurchaseUnlockPanelCell GetPooledCell()
        {
            foreach (var cell in cells)
            {
                if (!cell.IsVisible)
                {
                    return cell;
                }
            }

            var newCell = GameObject.Instantiate<MetaPurchaseUnlockPanelCell>(cellTemplate, cellTemplate.transform.parent);
            newCell.SetVisible(false);
            newCell.SetController(this);
            cells.Add(newCell);
            buttonGroup.RefreshButtonList();

            return newCell;
        }

        /// <summary>
        /// Orders unlocks that are not yet purchased before purchased ones. Next, when both are
        /// locked, the one with the earlier next era comes first, and when exactly one is unlocked,
        /// the unlocked one comes first. Last comes ascending resource cost. For two unpurchased,
        /// unlocked items costing 50 and 20, no earlier rule decides, so 50 &gt; 20 returns 1 and
        /// the cheaper item comes first.
        /// </summary>
        private int SortMetaUnlocks(MetaPurchasedUnlockData x, MetaPurchasedUnlockData y)
        {
            var isXPurchased = Game.HasPurchasedMetaUnlock(x);
            var isYPurchased = Game.HasPurchasedMetaUnlock(y);
            if (!isXPurchased && isYPurchased)
            {
                // x comes first 
                return -1;
            }
            else if (isXPurchased && !isYPurchased)
            {
                // y comes firt
                return 1;
            }

            var isXUnlocked = Game.IsMetaUnlockUnlocked(x.id);
            var isYUnlocked = Game.IsMetaUnlockUnlocked(y.id);
            if (!isXUnlocked && !isYUnlocked)
            {
                // compare eras
                var eraUnlockX = Game.GetNextEraMetaUnlockIsAvailable(x);
                var eraUnlockY = Game.GetNextEraMetaUnlockIsAvailable(y);
                // If neither era comes before the other, the order falls through to cost.
                if (Game.AreErasInOrder(eraUnlockX, eraUnlockY))
                {
                    return -1;
                }
                else if (Game.AreErasInOrder(eraUnlockY, eraUnlockX))
                {
                    return 1;
                }
            }
            else
            {
                if (isXUnlocked && !isYUnlocked)
                {
                    // x comes first 
                    return -1;
                }
                else if (!isXUnlocked && isYUnlocked)
                {
                    // y comes firt
                    return 1;
                }
            }

            // continue sorting by resource cost
            if (x.resourceCost < y.resourceCost)
            {
                return -1;
            }
            else if (x.resourceCost == y.resourceCost)
            {
                return 0;
            }

            // then by if x cost is more than y
            return 1;
        }
        #endregion
    }
}
