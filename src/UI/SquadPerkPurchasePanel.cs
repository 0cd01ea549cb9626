/*
 * Lists purchasable meta unlocks in tabs, one tab per unlock type, and shows a sorted cell for
 * each unlock of the chosen type along with the player's current total of the purchase resource.
 * Init reads every unlock once, indexes them by type and builds the tabs. Selecting a tab only
 * raises OnTabSelected; whoever handles that event calls UpdateViewForType to refill the cells.
 * Cells are pooled and report their unlock button presses back through
 * TriggerCellUnlockButtonSelected, which raises OnCellUnlockButtonSelected. Most public methods
 * initialize the panel on first use, so they can be called before it is shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class SquadPerkPurchasePanel : AnimatingPanel
    {
        [Header("Squad Perk Purchase Panel")]
        [SerializeField]
        private SquadPerkPurchasePanelCell cellTemplate;

        [SerializeField]
        private NavigableButton tabTemplate;

        [SerializeField]
        private TextMeshProUGUI descriptionText;

        [SerializeField]
        private TextMeshProUGUI currentResourceTotalText;

        [SerializeField]
        private Image currentResourceIcon;

        [SerializeField]
        private ScrollingNavigableButtonGroup buttonGroup;

        [SerializeField]
        private NavigableButtonGroup tabButtonGroup;

        [Header("Mouse")]
        [SerializeField]
        private NavigableButton mouseBackButton;

        private List<SquadPerkPurchasePanelCell> cells = new List<SquadPerkPurchasePanelCell>();
        /// <summary>
        /// Maps each tab button back to the unlock type it shows; tabsAsList keeps the same buttons
        /// in creation order for index-based cycling.
        /// </summary>
        private Dictionary<NavigableButton, string> tabs = new Dictionary<NavigableButton, string>();
        private List<NavigableButton> tabsAsList = new List<NavigableButton>();
        private Dictionary<string, List<MetaPurchasedUnlockData>> metaUnlocksByType = new Dictionary<string, List<MetaPurchasedUnlockData>>();

        /// <summary>
        /// Both events start with a no-op handler so they can be raised without a null check.
        /// </summary>
        public event Action<SquadPerkPurchasePanelCell> OnCellUnlockButtonSelected = (a) => { };
        public event Action<string> OnTabSelected = (a) => { };

        public IEnumerable<MetaPurchasedUnlockData> AllMetaPurchasedUnlocks { get; private set; }
        public ScrollingNavigableButtonGroup ButtonGroup { get { return buttonGroup; } }
        public NavigableButtonGroup TabButtonGroup { get { return tabButtonGroup; } }
        public string Type { get; private set; } //The currently selected type that's displayed

        public NavigableButton MouseBackButton { get { return mouseBackButton; } }

        protected override void Init()
        {
            //cache unlocks
            AllMetaPurchasedUnlocks = Game.GetAllMetaPurchasedUnlocks();
            //build index by type
            foreach (MetaPurchasedUnlockData unlock in AllMetaPurchasedUnlocks)
            {
                // Groups unlocks by their type string, keeping each list in the order Game
                // returned them until UpdateViewForType sorts it.
                if (!metaUnlocksByType.ContainsKey(unlock.type))
                    metaUnlocksByType[unlock.type] = new List<MetaPurchasedUnlockData>();
                metaUnlocksByType[unlock.type].Add(unlock);
            }
            //build tabs
            foreach (string thisType in metaUnlocksByType.Keys)
            {
                NavigableButton thisTab = Instantiate(tabTemplate, tabTemplate.transform.parent);
                thisTab.SetText(Game.GetMetaUnlockString(thisType));
                thisTab.OnSelected += Tab_OnSelected;
                tabs[thisTab] = thisType;
                tabsAsList.Add(thisTab);
            }
            // Refreshed after all tabs exist so the group can navigate the new buttons; the
            // templates are then hidden so that only the clones remain visible.
            tabButtonGroup.RefreshButtonList();
            cellTemplate.SetVisible(false);
            tabTemplate.SetVisible(false);
            base.Init();
        }

        public void SelectStartingTab()
        {
            if (!isInitialized)
                Init();
            if (tabsAsList.Count == 0)
                return;
            tabsAsList[0].Select(true);
        }

        /// <summary>
        /// An unknown type is ignored and leaves Type and the current cells unchanged.
        /// </summary>
        public void UpdateViewForType(string type)
        {
            if (!isInitialized)
                Init();
            //make sure that we have the right type
            if (metaUnlocksByType.ContainsKey(type))
            {
                Type = type;
                // This is the cached list itself, so the sort below reorders it in place and that
                // order carries over to later calls.
                List<MetaPurchasedUnlockData> relevantUnlocks = metaUnlocksByType[type];
                //description
                descriptionText.text = string.Format(Game.GetUIString("rebelBaseSquadPerkPurchasePanelDescription"), Game.GetMetaUnlockString(type));
                //resource amount
                ResourceType resourceType = Game.MetaPurchasedUnlockResourceType;
                int playerTotal = Game.PlayerResources[resourceType];
                currentResourceTotalText.text = Tools.GetPooledStringFromInt(playerTotal);
                currentResourceIcon.sprite = UIAtlasController.GetResourceSprite(resourceType.Icon);
                currentResourceIcon.color = resourceType.Colour;
                //disable cells
                EnableAllCells(false);
                //sort unlocks so they're in a way that makes sense
                relevantUnlocks.Sort((MetaPurchasedUnlockData x, MetaPurchasedUnlockData y) => { return SortMetaUnlocks(x, y); });
                //update
                foreach (MetaPurchasedUnlockData unlock in relevantUnlocks)
                {
                    // Every cell was just hidden, so the pool returns cells in list order and they
                    // follow the sorted unlocks. Cells beyond the unlock count stay hidden, and
                    // any shortfall is cloned as new last children of the template's parent.
                    SquadPerkPurchasePanelCell cell = GetPooledCell();
                    cell.SetMetaPurchasedUnlockData(unlock);
                    cell.UpdateView();
                    cell.SetVisible(true);
                }
            }
        }

        /// <summary>
        /// Applies to every pooled cell, hidden ones included.
        /// </summary>
        public void SetAllCellUnlockButtonFills(float amount)
        {
            if (!isInitialized)
                Init();
            foreach (SquadPerkPurchasePanelCell cell in cells)
            {
                cell.SetUnlockFillAmount(amount);
            }
        }

        public void CycleNextTab()
        {
            if (!isInitialized)
                Init();
            if (tabButtonGroup.FirstSelectedButton != null)
            {
                // Wraps around: with three tabs, index 2 goes to 0. If the selected button is not
                // one of the tabs, IndexOf gives -1 and the next tab is the first.
                int currentTabIndex = tabsAsList.IndexOf(tabButtonGroup.FirstSelectedButton);
                currentTabIndex++;
                if (currentTabIndex >= tabsAsList.Count)
                    currentTabIndex = 0;
                tabsAsList[currentTabIndex].Select(true);
            }
        }

        public void CyclePreviousTab()
        {
            if (!isInitialized)
                Init();
            if (tabButtonGroup.FirstSelectedButton != null)
            {
                // With three tabs, index 0 wraps to 2; an unknown selection gives -1, becomes -2
                // and wraps to the last tab.
                int currentTabIndex = tabsAsList.IndexOf(tabButtonGroup.FirstSelectedButton);
                currentTabIndex--;
                if (currentTabIndex < 0)
                    currentTabIndex = tabsAsList.Count - 1;
                tabsAsList[currentTabIndex].Select(true);
            }
        }

        public void TriggerCellUnlockButtonSelected(SquadPerkPurchasePanelCell cell)
        {
            // Cells call this from their unlock button handler; a null cell is ignored.
            if (cell != null)
            {
                OnCellUnlockButtonSelected(cell);
            }
        }

        public void SetInputListener(GameInputListener inputListener)
        {
            if (!isInitialized)
                Init();
            buttonGroup.SetInputListener(inputListener);
        }

        private void EnableAllCells(bool doEnable)
        {
            foreach (SquadPerkPurchasePanelCell cell in cells)
            {
                cell.SetVisible(doEnable);
            }
        }

        private SquadPerkPurchasePanelCell GetPooledCell()
        {
            foreach (SquadPerkPurchasePanelCell cell in cells)
            {
                if (cell.IsVisible == false)
                    return cell;
            }
            // New cells start hidden and get this panel as their controller, so their unlock
            // button presses come back here. The button group is refreshed so that it includes the
            // new cell.
            SquadPerkPurchasePanelCell newCell = Instantiate(cellTemplate, cellTemplate.transform.parent);
            newCell.SetVisible(false);
            newCell.SetController(this);
            cells.Add(newCell);
            buttonGroup.RefreshButtonList();
            return newCell;
        }

        /// <summary>
        /// Orders unpurchased before purchased, then unlocked before locked. Two locked unlocks
        /// compare by the era in which each next becomes available, and anything still tied falls
        /// back to ascending resource cost. For example, two unlocked, unpurchased unlocks costing
        /// 50 and 30 put the 30 first.
        /// </summary>
        private int SortMetaUnlocks(MetaPurchasedUnlockData x, MetaPurchasedUnlockData y)
        {
            bool xPurchased = Game.HasPurchasedMetaUnlock(x);
            bool yPurchased = Game.HasPurchasedMetaUnlock(y);
            if (!xPurchased && yPurchased)
                return -1;
            else if (xPurchased && !yPurchased)
                return 1;
            //now check era
            bool xUnlocked = Game.IsMetaUnlockUnlocked(x.id);
            bool yUnlocked = Game.IsMetaUnlockUnlocked(y.id);
            if (!xUnlocked && !yUnlocked)
            {
                //both locked, sort by era
                EraData xEra = Game.GetNextEraMetaUnlockIsAvailable(x);
                EraData yEra = Game.GetNextEraMetaUnlockIsAvailable(y);
                // When neither era comes before the other, the comparison falls through to cost.
                if (Game.AreErasInOrder(xEra, yEra))
                    return -1;
                else if (Game.AreErasInOrder(yEra, xEra))
                    return 1;
            }
            else
            {
                if (xUnlocked && !yUnlocked)
                    return -1;
                else if (!xUnlocked && yUnlocked)
                    return 1;
            }
            //if we're here, we're in the same era, both unlocks have the same lock status
            //close enough, sort by cost
            if (x.resourceCost < y.resourceCost)
                return -1;
            else if (x.resourceCost == y.resourceCost)
                return 0;
            return 1;
        }

        private void Tab_OnSelected(NavigableButton button, bool isSelected)
        {
            // Deselection, and buttons that are not tabs, raise nothing.
            if (isSelected && tabs.ContainsKey(button))
                OnTabSelected(tabs[button]);
        }
    }
}
