/*
 * Lists every meta-purchase unlock whose type contains "Armory" as a cell, lets the player filter
 * those cells by equipment slot or by purchased, promoted or demoted state, and relays cell button
 * presses as events. Init builds the cells first and then the slot tabs, because the tabs come
 * from the slots of the built cells. Every public method calls Init lazily, so a caller can use
 * the panel before it has been shown. The allCells list holds every cell, and the showingCells
 * list holds the subset the current filter leaves visible. Selecting a tab raises
 * OnFilterTabSelected but does not filter the cells here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class ArmoryPanel : AnimatingPanel, IArmoryUnlockCellController
    {
        #region Properties (cell management)
        [Header("Armory Panel")]
        [SerializeField] private ArmoryUnlockCell cellTemplate;
        /// <summary>
        /// Shown or hidden by callers; Init starts it hidden with a zero argument.
        /// </summary>
        [SerializeField] private ArmoryUnlockInfoPanel unlockInfoPanel;
        public ArmoryUnlockInfoPanel UnlockInfoPanel => unlockInfoPanel;

        [Space(8)]
        [SerializeField] private TextMeshProUGUI promotionsAvailableText;
        [SerializeField] private TextMeshProUGUI demotionsAvailableText;
        [SerializeField] private TextMeshProUGUI promotionDescription1Text;
        [SerializeField] private TextMeshProUGUI promotionDescription2Text;
        [SerializeField] private TextMeshProUGUI demotionDescription1Text;
        [SerializeField] private TextMeshProUGUI demotionDescription2Text;


        [Space(8)]
        [SerializeField] private TextMeshProUGUI currentResourceTotalText;
        [SerializeField] private Image currentResourceIcon;
        [SerializeField] private ScrollingNavigableButtonGroup buttonGroup;
        public ScrollingNavigableButtonGroup ButtonGroup => buttonGroup;


        [Space(8)]
        [SerializeField] private NavigableButtonGroup filterTabGroup;
        [SerializeField] private ArmoryPanelFilterTab filterAllTab;
        [SerializeField] private ArmoryPanelFilterTab filterPurchasesTab;
        [SerializeField] private ArmoryPanelFilterTab filterPromotionsTab;
        [SerializeField] private ArmoryPanelFilterTab filterDemotionsTab;
        [SerializeField] private ObjectPool equipmentSlotTabPool;
        public NavigableButtonGroup FilterTabGroup => filterTabGroup;
        /// <summary>
        /// Set only by FilterByEquipmentSlot; the other filters and BuildAllCells reset it to null,
        /// so null means no slot filter is active.
        /// </summary>
        public EquipmentSlotData CurrentFilterEquipmentSlot { get; private set; }



        #endregion

        #region Properties (mouse support)
        [Header("Mouse")]
        [SerializeField] private NavigableButton mouseBackButton;
        public NavigableButton MouseBackButton => mouseBackButton;
        #endregion

        #region Properties (data)
        /// <summary>
        /// The as-cast gives null both when nothing is highlighted and when the highlighted button
        /// is not a cell, which is why every caller null-checks it.
        /// </summary>
        public ArmoryUnlockCell HighlightedCell => buttonGroup.HighlightedButton as ArmoryUnlockCell;
        private List<MetaPurchasedUnlockData> allArmoryMetaPurchaseUnlocks = new List<MetaPurchasedUnlockData>();
        /// <summary>
        /// Taken from the first armory unlock only, so all cells are assumed to be priced in that
        /// one resource; it stays at its default when no armory unlock exists.
        /// </summary>
        private ResourceType metaPurchaseResourceType;
        #endregion

        #region Properties (event)
        /// <summary>
        /// Every instantiated cell, in unlock order, regardless of filter.
        /// </summary>
        private List<ArmoryUnlockCell> allCells = new List<ArmoryUnlockCell>();
        /// <summary>
        /// Rebuilt by each filter call; only these cells are refreshed by UpdateShowingCells.
        /// </summary>
        private List<ArmoryUnlockCell> showingCells = new List<ArmoryUnlockCell>();

        /// <summary>
        /// Each event starts with an empty handler, so the Trigger methods can invoke them directly
        /// without a null check even when nothing has subscribed.
        /// </summary>
        public event Action<ArmoryUnlockCell, bool> OnCellPurchaseButtonSelected = (ArmoryUnlockCell a, bool b) => { };
        public event Action<ArmoryUnlockCell, bool> OnCellActivateButtonSelected = (ArmoryUnlockCell a, bool b) => { };
        public event Action<ArmoryUnlockCell, bool> OnCellPromoteButtonSelected = (ArmoryUnlockCell a, bool b) => { };
        public event Action<ArmoryUnlockCell, bool> OnCellDemoteButtonSelected = (ArmoryUnlockCell a, bool b) => { };
        public event Action<ArmoryUnlockCell, bool> OnCellCancelButtonSelected = (ArmoryUnlockCell a, bool b) => { };
        public event Action<ArmoryPanelFilterTab.FilterMode, EquipmentSlotData> OnFilterTabSelected = (ArmoryPanelFilterTab.FilterMode a, EquipmentSlotData b) => { };
        #endregion

        protected override void Init()
        {
            // Obtain all meta purchase unlocks.
            {
                foreach (MetaPurchasedUnlockData unlock in Game.GetAllMetaPurchasedUnlocks())
                {
                    // string.Contains is case-sensitive, so an unlock type must contain "Armory"
                    // with that exact casing to get a cell.
                    if (unlock.type.Contains("Armory"))
                    {
                        allArmoryMetaPurchaseUnlocks.Add(unlock);
                    }
                }

                if (allArmoryMetaPurchaseUnlocks.Count > 0)
                {
                    metaPurchaseResourceType = Game.GetResourceType(allArmoryMetaPurchaseUnlocks[0].resourceType);
                }
            }

            // Display promotion/demotion instructions.
            promotionDescription1Text.text = string.Format(Game.GetUIString("rebelBaseArmoryPromotionDescription1"), (int)Game.Rules.equipmentPromotionPercentModifier);
            // The same threshold value fills both the promotion and the demotion text.
            promotionDescription2Text.text = string.Format(Game.GetUIString("rebelBaseArmoryPromotionDescription2"), Game.Rules.equipmentPromotionDemotionThreshold);
            demotionDescription1Text.text = string.Format(Game.GetUIString("rebelBaseArmoryDemotionDescription1"), (int)Game.Rules.equipmentDemotionPercentModifier);
            demotionDescription2Text.text = string.Format(Game.GetUIString("rebelBaseArmoryDemotionDescription2"), Game.Rules.equipmentPromotionDemotionThreshold);

            // Cells must exist before the tab bar, which reads the slot of each cell.
            BuildAllCells();
            BuildFilterTabBar();
            // Subscribed after the tabs are built, so building them raises no filter event.
            filterTabGroup.OnFirstSelectedButtonChanged += FilterTabGroup_OnFirstSelectedButtonChanged;
            unlockInfoPanel.SetVisible(false, 0);
            base.Init();
        }

        /// <summary>
        /// Cells hidden by a filter are skipped, so they can show stale state until a filter makes
        /// them visible again and this method is called.
        /// </summary>
        public void UpdateShowingCells()
        {
            if (!isInitialized) Init();

            for (int i = 0; i < showingCells.Count; i++)
            {
                showingCells[i].UpdateView();
            }

            UpdateRemainingPromotionsAndDemotions();

            UpdatePlayerResources();
        }

        /// <summary>
        /// Filtering with null shows every cell; for example, with three cells of which two use
        /// slot A, passing slot A shows those two, and passing null shows all three.
        /// </summary>
        public void FilterByEquipmentSlot(EquipmentSlotData filterSlot = null)
        {
            if (!isInitialized) Init();
            showingCells.Clear();
            CurrentFilterEquipmentSlot = filterSlot;
            for (int i = 0; i < allCells.Count; i++)
            {
                ArmoryUnlockCell c = allCells[i];
                // Slots are compared with ==, so a cell matches only when its slot data equals the
                // filter slot under that operator.
                bool isShowing = (filterSlot == null || filterSlot == c.EquipmentSlotData);
                c.SetVisible(isShowing);
                if (isShowing)
                {
                    showingCells.Add(c);
                }
            }

            // The scroll resets because the visible set may have shrunk below the current scroll
            // offset.
            buttonGroup.ResetScrollPosition();
        }

        public void FilterByPromotion()
        {
            if (!isInitialized) Init();
            showingCells.Clear();
            // A state filter clears the slot filter, so slot and state filters never combine.
            CurrentFilterEquipmentSlot = null;

            for (int i = 0; i < allCells.Count; i++)
            {
                ArmoryUnlockCell c = allCells[i];
                bool isShowing = c.IsPromoted;
                c.SetVisible(isShowing);
                if (isShowing)
                {
                    showingCells.Add(c);
                }
            }

            buttonGroup.ResetScrollPosition();
        }

        public void FilterByDemotion()
        {
            if (!isInitialized) Init();
            showingCells.Clear();
            CurrentFilterEquipmentSlot = null;

            for (int i = 0; i < allCells.Count; i++)
            {
                ArmoryUnlockCell c = allCells[i];
                bool isShowing = c.IsDemoted;
                c.SetVisible(isShowing);
                if (isShowing)
                {
                    showingCells.Add(c);
                }
            }

            buttonGroup.ResetScrollPosition();
        }

        public void FilterByPurchased()
        {
            if (!isInitialized) Init();
            showingCells.Clear();
            CurrentFilterEquipmentSlot = null;

            for (int i = 0; i < allCells.Count; i++)
            {
                ArmoryUnlockCell c = allCells[i];
                bool isShowing = c.IsPurchased;
                c.SetVisible(isShowing);
                if (isShowing)
                {
                    showingCells.Add(c);
                }
            }

            buttonGroup.ResetScrollPosition();
        }

        public void StartFillToSelectPurchaseButton()
        {
            if (!isInitialized) Init();
            if (HighlightedCell != null)
            {
                HighlightedCell.StartFillToPurchase();
            }
        }

        public void StopAllFillToSelectButtons()
        {
            if (!isInitialized) Init();
            // All cells are iterated, not just the showing ones, so a fill started before a filter
            // change is still stopped.
            for (int i = 0; i < allCells.Count; i++)
            {
                allCells[i].StopFillToPurchase();
            }
        }

        public void PromoteHighlightedCell()
        {
            if (!isInitialized) Init();
            if (HighlightedCell != null)
            {
                // Selecting the cell's own button reuses the cell's button path rather than
                // raising the event here directly.
                HighlightedCell.PromoteButton.Select(true);
            }
        }

        public void DemoteHighlightedCell()
        {
            if (!isInitialized) Init();
            if (HighlightedCell != null)
            {
                HighlightedCell.DemoteButton.Select(true);
            }
        }

        public void CancelPromoteDemoteHighlightedCell()
        {
            if (!isInitialized) Init();
            if (HighlightedCell != null)
            {
                HighlightedCell.CancelPromotionDemotionButton.Select(true);
            }
        }

        public void ActivateHighlightedCell()
        {
            if (!isInitialized) Init();
            if (HighlightedCell != null)
            {
                HighlightedCell.ActivateButton.Select(true);
            }
        }

        /// <summary>
        /// Applies to every cell, including the hidden ones, so the states are consistent whichever
        /// filter is applied next.
        /// </summary>
        public void SetCellStartingButtonStates()
        {
            if (!isInitialized) Init();
            for (int i = 0; i < allCells.Count; i++)
            {
                allCells[i].SetButtonStartingStates();
            }
        }

        #region Helper Methods
        private void BuildAllCells()
        {
            // The template stays in the hierarchy as a hidden prototype, and each clone is made
            // visible explicitly.
            cellTemplate.SetVisible(false);
            // Only the lists are cleared here; the clones already in the scene are not destroyed.
            allCells.Clear();
            showingCells.Clear();
            CurrentFilterEquipmentSlot = null;

            // Create a cell for each unlock.
            for (int i = 0; i < allArmoryMetaPurchaseUnlocks.Count; i++)
            {
                MetaPurchasedUnlockData mpud = allArmoryMetaPurchaseUnlocks[i];
                // Clones are parented next to the template, so they sit in the same layout
                // container the button group scrolls.
                ArmoryUnlockCell cell = GameObject.Instantiate(cellTemplate, cellTemplate.Transform.parent);
                cell.SetVisible(true);
                // Registers this panel as the controller whose Trigger methods receive the cell's
                // button selections.
                cell.SetController(this);
                cell.SetMetaPurchasedUnlockData(mpud);
                cell.UpdateView();
                allCells.Add(cell);
                showingCells.Add(cell);
            }

            // Initialize navigation.
            buttonGroup.RefreshButtonList();
            UpdateRemainingPromotionsAndDemotions();
            UpdatePlayerResources();
        }


        private void BuildFilterTabBar()
        {
            filterAllTab.SetFilterMode(ArmoryPanelFilterTab.FilterMode.All);
            filterPurchasesTab.SetFilterMode(ArmoryPanelFilterTab.FilterMode.PurchasedOnly);
            filterPromotionsTab.SetFilterMode(ArmoryPanelFilterTab.FilterMode.PromotionsOnly);
            filterDemotionsTab.SetFilterMode(ArmoryPanelFilterTab.FilterMode.DemotionsOnly);
            // Pooled slot tabs from any earlier build are released before new ones are obtained.
            equipmentSlotTabPool.Clear<ArmoryPanelFilterTab>();

            // The set removes duplicate slots; for example, cells with slots A, A, B, C and B
            // produce three tabs, in the set's enumeration order rather than cell order.
            HashSet<EquipmentSlotData> slotsSet = new HashSet<EquipmentSlotData>();
            for (int i = 0; i < allCells.Count; i++)
            {
                ArmoryUnlockCell cell = allCells[i];
                if (!slotsSet.Contains(cell.EquipmentSlotData))
                {
                    slotsSet.Add(cell.EquipmentSlotData);
                }
            }

            foreach (EquipmentSlotData slot in slotsSet)
            {
                // The four fixed tabs come from the inspector; only the per-slot tabs come from
                // the pool.
                ArmoryPanelFilterTab tab = equipmentSlotTabPool.Obtain<ArmoryPanelFilterTab>();

                tab.SetEquipmentSlot(slot);
                // Mode is set before UpdateView, because the tab shows slot images only in
                // EquipmentSlot mode.
                tab.SetFilterMode(ArmoryPanelFilterTab.FilterMode.EquipmentSlot);
                tab.UpdateView();
            }

            filterTabGroup.RefreshButtonList();
        }


        private void FilterTabGroup_OnFirstSelectedButtonChanged(NavigableButtonGroup group, NavigableButton previousSelection, NavigableButton currentSelection)
        {
            // A null or non-tab selection raises nothing; the fixed tabs pass a null slot, since
            // no slot is assigned to them here.
            if (currentSelection != null)
            {
                if (currentSelection is ArmoryPanelFilterTab tab)
                {
                    OnFilterTabSelected?.Invoke(tab.CurrentFilterMode, tab.EquipmentSlotData);
                }
            }
        }


        private void UpdateRemainingPromotionsAndDemotions()
        {
            promotionsAvailableText.text = Tools.GetPooledStringFromInt(Game.GetRemainingPromotionCount());
            demotionsAvailableText.text = Tools.GetPooledStringFromInt(Game.GetRemainingDemotionCount());
        }


        private void UpdatePlayerResources()
        {
            // Reads the total for the single resource chosen in Init.
            int resourceTotal = Game.PlayerResources[metaPurchaseResourceType];
            // Both the text and the icon are null-checked, so either can be left unassigned in the
            // inspector.
            if (currentResourceTotalText != null)
            {
                currentResourceTotalText.text = Tools.GetPooledStringFromInt(resourceTotal);
            }

            if (currentResourceIcon != null)
            {
                currentResourceIcon.sprite = UIAtlasController.GetResourceSprite(metaPurchaseResourceType.Icon);
                currentResourceIcon.color = metaPurchaseResourceType.Colour;
            }
        }

        #endregion

        #region Button Event Handlers

        /// <summary>
        /// These public methods are the controller callbacks for the cells, and each forwards the
        /// cell and its selected flag to the matching event.
        /// </summary>
        public void TriggerCellPurchaseButtonSelected(ArmoryUnlockCell cell, bool isSelected)
        {
            OnCellPurchaseButtonSelected(cell, isSelected);
        }

        public void TriggerCellActivateButtonSelected(ArmoryUnlockCell cell, bool isSelected)
        {
            OnCellActivateButtonSelected(cell, isSelected);
        }

        public void TriggerCellPromoteButtonSelected(ArmoryUnlockCell cell, bool isSelected)
        {
            // Listeners are notified first, and then the opposite button is deselected, so a cell
            // never has promote and demote selected at once.
            OnCellPromoteButtonSelected(cell, isSelected);
            if (isSelected)
            {
                cell.DemoteButton.Select(false);
            }
        }

        public void TriggerCellDemoteButtonSelected(ArmoryUnlockCell cell, bool isSelected)
        {
            // This mirrors the promote handler, so selecting demote clears promote on the same
            // cell.
            OnCellDemoteButtonSelected(cell, isSelected);
            if (isSelected)
            {
                cell.PromoteButton.Select(false);
            }
        }

        public void TriggerCellCancelPromoteAndDemoteButtonSelected(ArmoryUnlockCell cell, bool isSelected)
        {
            OnCellCancelButtonSelected(cell, isSelected);
        }
        #endregion
    }
}
