/*
 * Displays an equipment inventory as a list of EquipmentCell buttons cloned from a template, and
 * acts as the controller that those cells report back to. UpdateView or ShowInventory stores the
 * inventory, grows the cell list to the inventory's size and pushes each slot's equipment into its
 * cell. The remaining methods then change selection, enabled state, slot highlights, price flags,
 * preview modes, transaction buttons and level restriction across the cells. Cell callbacks arrive
 * through the controller methods and leave as this view's events. Many public methods call Init
 * first while isInitialized is false, so they work before the panel is ever shown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class EquipmentInventoryView : AnimatingPanel, IEquipmentCellController
    {
        [Header("Inventory View")]
        [SerializeField] private RectTransform root = null;
        [SerializeField] private EquipmentCell cellTemplate = null;
        [SerializeField] private Transform equipmentCellContainer = null;
        [SerializeField] private UnityEngine.UI.Image resourceImage = null;
        [SerializeField] private NavigableButtonGroup buttonGroup = null;
        [SerializeField] private RectTransform merchantPosition = null;

        /// <summary>
        /// Created in Init and filled by CreateInventoryCells, which only appends. The cell at
        /// position i is given index i when it is created.
        /// </summary>
        private List<EquipmentCell> cells = null;

        /// <summary>
        /// Every event starts with an empty handler, so the callbacks below can raise it without a
        /// null check.
        /// </summary>
        public event Action<EquipmentCell, bool> OnEquipmentCellHovered = (a, b) => { };
        public event Action<EquipmentCell, bool> OnEquipmentCellSelected = (a, b) => { };
        public event Action<EquipmentCell, bool> OnEquipmentCellBuyButtonSelected = (a, b) => { };
        public event Action<EquipmentCell, bool> OnEquipmentCellSellButtonSelected = (a, b) => { };
        public event Action<EquipmentCell, bool> OnEquipmentCellEquipButtonSelected = (a, b) => { };
        public event Action<EquipmentCell, bool> OnEquipmentCellUnequipButtonSelected = (a, b) => { };
        public event Action<EquipmentCell> OnEquipmentRightClicked = a => { };

        public Engine.EquipmentInventory.ReadOnlyInventory Inventory { get; private set; } = null;
        /// <summary>
        /// These hold the slot types from the last UpdateView or ShowEquipmentSlotHighlights call;
        /// ShowInventory leaves them unchanged.
        /// </summary>
        public Data.EquipmentSlotData HighlightedEquipmentSlotType { get; private set; } = null;
        public Data.EquipmentSlotData AltHighlightedEquipmentSlotType { get; private set; } = null;
        /// <summary>
        /// Set only by SetAllEquipmentPriceFlags. UpdateView and ShowInventory re-apply it, so
        /// newly shown equipment keeps the current flag.
        /// </summary>
        public EquipmentCell.PriceFlag CurrentPriceFlag { get; private set; }
        public NavigableButtonGroup ButtonGroup => buttonGroup;
        public RectTransform MerchantPosition => merchantPosition;

        protected override void Init()
        {
            cells = new List<EquipmentCell>();

            // The resource image is optional and stays hidden until ShowResourceIcon supplies a
            // sprite.
            resourceImage?.gameObject.SetActive(false);

            // The template is hidden only when IsPrefabReference says its object is not a prefab
            // reference. Clones are activated explicitly in CreateInventoryCells, so hiding the
            // template does not hide them.
            if (!cellTemplate.gameObject.IsPrefabReference())
            {
                cellTemplate.SetVisible(false);
            }

            base.Init();
        }

        public void UpdateView(
            Engine.EquipmentInventory.ReadOnlyInventory inventory, 
            Data.EquipmentSlotData highlightedEquipmentSlotType = null, 
            Data.EquipmentSlotData altHighlightedEquipmentSlotType = null)
        {
            if (!isInitialized)
            {
                Init();
            }

            Inventory = inventory;
            HighlightedEquipmentSlotType = highlightedEquipmentSlotType;
            AltHighlightedEquipmentSlotType = altHighlightedEquipmentSlotType;

            // Create new cells if there are more inventory spaces than currently existing EquipmentCells
            if (cells.Count < Inventory.Size)
            {
                CreateInventoryCells();
            }

            // The loop covers every existing cell. Because the list only grows, a cell beyond a
            // smaller inventory's size still asks GetEquipmentInSlot for its own index.
            for (int i = 0, count = cells.Count; i < count; i++)
            {
                var equipment = inventory.GetEquipmentInSlot(i);

                // An item needs the primary type to be non-null and must match either type.
                // Example: with primary A and alternate B, an item requiring B gets both flags and
                // an item requiring A gets only the first. With a null primary, even an item
                // requiring B gets neither flag.
                bool shouldHighlight
                        = equipment != null
                        && highlightedEquipmentSlotType != null
                        && (equipment.RequiredEquipmentSlot == highlightedEquipmentSlotType 
                        || equipment.RequiredEquipmentSlot == altHighlightedEquipmentSlotType);

                bool highlightAlt 
                        = shouldHighlight 
                        && equipment.RequiredEquipmentSlot == altHighlightedEquipmentSlotType;

                // Each cell keeps its own index and takes its slot type from its equipment, which
                // is null for an empty slot. The stored price flag is then re-applied before the
                // view update, which passes the inventory's new-item state.
                cells[i].Configure(this, cells[i].Index, equipment?.RequiredEquipmentSlot);
                cells[i].Configure(this.CurrentPriceFlag);
                cells[i].UpdateView(
                        equipment, 
                        inventory.IsEquipmentNew(equipment), 
                        shouldHighlight, 
                        highlightAlt,
                        EquipmentCell.PreviewMode.None);
            }
        }

        public void ShowInventory(Engine.EquipmentInventory.ReadOnlyInventory inventory)
        {
            if (!isInitialized)
            {
                Init();
            }

            Inventory = inventory;

            // A null inventory is still stored before returning, so the cells keep their old
            // contents and later calls to ShowEquipmentSlotHighlights do nothing.
            if (inventory == null)
                return;


            // Create new cells if there are more inventory spaces than currently existing EquipmentCells
            if (cells.Count < Inventory.Size)
            {
                CreateInventoryCells();
            }
            
            // Unlike UpdateView, this pass only sets the equipment and the price flag; it leaves
            // highlight, new-item and preview state untouched.
            for (int i = 0, count = cells.Count; i < count; i++)
            {
                var equipment = inventory.GetEquipmentInSlot(i);

                cells[i].Configure(this, cells[i].Index, equipment?.RequiredEquipmentSlot);
                cells[i].ShowEquipment(equipment);
                cells[i].ShowPriceFlag(CurrentPriceFlag);
            }
        }

        public void ShowEquipmentSlotHighlights(
            Data.EquipmentSlotData highlightedEquipmentSlotType = null,
            Data.EquipmentSlotData altHighlightedEquipmentSlotType = null)
        {
            if (!isInitialized)
            {
                Init();
            }

            // Highlights are read from the stored inventory, so nothing happens until UpdateView
            // or ShowInventory has stored a non-null one.
            if (Inventory == null)
                return;

            this.HighlightedEquipmentSlotType = highlightedEquipmentSlotType;
            this.AltHighlightedEquipmentSlotType = altHighlightedEquipmentSlotType;

            for (int i = 0, count = cells.Count; i < count; i++)
            {
                var equipment = Inventory.GetEquipmentInSlot(i);

                // Uses the same matching rule as UpdateView, but changes only each cell's
                // highlight state.
                bool shouldHighlit
                        = equipment != null
                        && highlightedEquipmentSlotType != null
                        && (equipment.RequiredEquipmentSlot == highlightedEquipmentSlotType
                        || equipment.RequiredEquipmentSlot == altHighlightedEquipmentSlotType);

                bool shouldHighlightAlt
                        = shouldHighlit
                        && equipment.RequiredEquipmentSlot == altHighlightedEquipmentSlotType;

                cells[i].ShowSlotHighlight(shouldHighlit, shouldHighlightAlt);
            }
        }

        public void MatchPosition(RectTransform target)
        {
            if (!isInitialized)
            {
                Init();
            }

            root.MatchPosition(target);
        }

        public void SelectOnlyOneEquipmentSlot(int index)
        {
            if (!isInitialized)
            {
                Init();
            }

            // An out-of-range index leaves the current selection as it is rather than deselecting
            // everything.
            if (index < 0 || index >= cells.Count)
            {
                return;
            }

            for (int i = 0, count = cells.Count; i < count; i++)
            {
                // Each cell is told its state explicitly, so exactly one cell ends up selected.
                cells[i].Select(i == index);
            }
        }

        public void DeselectAll()
        {
            if (!isInitialized)
            {
                Init();
            }

            for (int i = 0, count = cells.Count; i < count; i++)
            {
                cells[i].Select(false);
            }
        }

        public void EnableOnlyOneEquipmentSlot(int index)
        {
            if (!isInitialized)
            {
                Init();
            }

            // An out-of-range index leaves the enabled states unchanged; otherwise only the cell
            // at that index ends up enabled.
            if (index < 0 || index >= cells.Count)
            {
                return;
            }

            for (int i = 0, count = cells.Count; i < count; i++)
            {
                cells[i].SetEnabled(i == index);
            }
        }

        public void EnableAll(bool doEnable)
        {
            if (!isInitialized)
            {
                Init();
            }

            for (int i = 0, count = cells.Count; i < count; i++)
            {
                cells[i].SetEnabled(doEnable);
            }
        }

        public void EnableAllFilledSlots(bool doEnable)
        {
            if (!isInitialized)
            {
                Init();
            }

            for (int i = 0, count = cells.Count; i < count; i++)
            {
                // Only filled cells are touched; empty cells keep their current enabled state.
                if (!cells[i].IsEmpty)
                {
                    cells[i].SetEnabled(doEnable);
                }
            }
        }

        public void EnableAllEmptySlots(bool doEnable = true)
        {
            if (!isInitialized)
            {
                Init();
            }

            for (int i = 0, count = cells.Count; i < count; i++)
            {
                // Only empty cells are touched, and the default argument enables them.
                if (cells[i].IsEmpty)
                {
                    cells[i].SetEnabled(doEnable);
                }
            }
        }

        public void EnableSlotsOfType(Data.EquipmentSlotData slotType, bool doEnable)
        {
            if (!isInitialized)
            {
                Init();
            }

            // A null slot type changes nothing.
            if (slotType == null)
            {
                return;
            }

            // Every cell is set: matching cells get doEnable and all others get the opposite.
            // Passing false therefore disables the matches and enables everything else.
            for (int i = 0, count = cells.Count; i < count; i++)
            {
                if (cells[i].EquipmentSlot == slotType)
                {
                    cells[i].SetEnabled(doEnable);
                }
                else
                {
                    cells[i].SetEnabled(!doEnable);
                }
            }
        }

        public void EnableSlotsCompatibleWithUnit(Engine.Unit unit, bool doEnable)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (unit == null)
            {
                return;
            }

            for (int i = 0, count = cells.Count; i < count; i++)
            {
                // Compatibility comes from unit.HasRequiredSlotType called with the cell's
                // equipment, which is null for an empty cell. As with slot types, non-matching
                // cells get the opposite state.
                if (unit.HasRequiredSlotType(cells[i].Equipment))
                {
                    cells[i].SetEnabled(doEnable);
                }
                else
                {
                    cells[i].SetEnabled(!doEnable);
                }
            }
        }

        public void EnableSlotsCompatibleWithAnyUnits(List<Engine.Unit> units, bool doEnable)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (units == null)
            {
                return;
            }

            // A cell gets doEnable once for each compatible unit, and the opposite only when no
            // unit matches. Example: a cell compatible with two units is set to doEnable twice,
            // and a cell compatible with none is set to the opposite once. An empty list sets
            // every cell to the opposite.
            for (int i = 0, count = cells.Count; i < count; i++)
            {
                bool isCompatible = false;
                for (int j = 0, unitCount = units.Count; j < unitCount; j++)
                {
                    if (units[j].HasRequiredSlotType(cells[i].Equipment))
                    {

                        cells[i].SetEnabled(doEnable);
                        isCompatible = true;
                    }
                }

                if (!isCompatible)
                {
                    cells[i].SetEnabled(!doEnable);
                }
            }
        }

        public void EnableSlotsOfTypeAndCompatibleWithUnit(Data.EquipmentSlotData slotType, Engine.Unit unit, bool doEnable = true)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (unit == null || slotType == null)
            {
                return;
            }

            for (int i = 0, count = cells.Count; i < count; i++)
            {
                // Both the unit check and the slot-type check must pass for doEnable; a cell
                // failing either gets the opposite.
                if (unit.HasRequiredSlotType(cells[i].Equipment) && cells[i].EquipmentSlot == slotType)
                {
                    cells[i].SetEnabled(doEnable);
                }
                else
                {
                    cells[i].SetEnabled(!doEnable);
                }
            }
        }

        public EquipmentCell GetFirstEquipmentCellCompatibleWithUnit(Data.EquipmentSlotData slotType, Engine.Unit unit)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (unit == null || slotType == null)
            {
                return null;
            }

            for (int i = 0, count = cells.Count; i < count; i++)
            {
                // Empty cells are skipped and the lowest matching index wins. The result is null
                // when nothing matches or either argument is null.
                if (!cells[i].IsEmpty && unit.HasRequiredSlotType(cells[i].Equipment) && cells[i].EquipmentSlot == slotType)
                {
                    return cells[i];
                }
            }

            return null;
        }

        public int GetFirstEmptyEquipmentSlot()
        {
            if (!isInitialized)
            {
                Init();
            }

            for (int i = 0, count = cells.Count; i < count; i++)
            {
                if (cells[i].IsEmpty)
                {
                    return i;
                }
            }

            // Returns -1 when every cell is filled or when no cells exist.
            return -1;
        }

        public EquipmentCell GetEquipmentCell(int index)
        {
            if (!isInitialized)
            {
                Init();
            }

            // An out-of-range index gives null rather than throwing.
            if (index >= 0 && index < cells.Count)
            {
                return cells[index];
            }

            return null;
        }

        public void SetAllEquipmentCellTransactionButtons(EquipmentCell.TransactionButton mode)
        {
            if (!isInitialized)
            {
                Init();
            }

            for (int i = 0, count = cells.Count; i < count; i++)
            {
                cells[i].ShowTransactionButton(mode);
            }
        }

        public void SetAllEquipmentCellPreviewModes(EquipmentCell.PreviewMode mode, Engine.Equipment previewEquipment = null)
        {
            if (!isInitialized)
            {
                Init();
            }

            for (int i = 0, count = cells.Count; i < count; i++)
            {
                cells[i].ShowPreviewMode(mode, previewEquipment);
            }
        }

        public void SetAllEquipmentPriceFlags(EquipmentCell.PriceFlag priceFlag = EquipmentCell.PriceFlag.None)
        {
            if (!isInitialized)
            {
                Init();
            }

            // The flag is stored before being applied, so cells refreshed later by UpdateView or
            // ShowInventory get the same flag.
            this.CurrentPriceFlag = priceFlag;
            for (int i = 0, count = cells.Count; i < count; i++)
            {
                cells[i].ShowPriceFlag(priceFlag);
            }
        }

        public void ShowResourceIcon(Engine.ResourceType resourceType)
        {
            // This method neither calls Init nor touches the cells; it only returns early when no
            // resource image is assigned.
            if (this.resourceImage == null)
            {
                return;
            }

            this.resourceImage.sprite = GameController.UIAtlasController.GetResourceSprite(resourceType.Icon);
            this.resourceImage.color = resourceType.Colour;
            // The image is shown only when the atlas returned a sprite for the resource's icon.
            this.resourceImage.gameObject.SetActive(this.resourceImage.sprite != null);
        }

        public void SetLevelRestrictionOnCells(int maxEquippableLevel)
        {
            if (!isInitialized)
            {
                Init();
            }

            // A limit of zero or below leaves every cell's existing restriction flag as it is.
            if (maxEquippableLevel <= 0)
            {
                return;
            }

            for (int i = 0, count = cells.Count; i < count; i++)
            {
                var cell = cells[i];

                if (cell.IsEmpty)
                {
                    cell.ShowLevelRestricted(false);
                }
                else
                {
                    // Example: with a limit of 5, an item requiring level 6 is marked restricted
                    // and one requiring level 5 is not. Empty cells are always cleared.
                    cell.ShowLevelRestricted(cell.Equipment.EquipmentData.requiredLevel > maxEquippableLevel);
                }
            }
        }

        public bool AreAllInventorySlotsEmpty()
        {
            // Does not call Init, and returns true when there are no cells at all.
            for (int i = 0, count = cells.Count; i < count; i++)
            {
                if (!cells[i].IsEmpty)
                {
                    return false;
                }
            }

            return true;
        }

        public void ResetInventoryScrollPosition()
        {
            // Only a scrolling button group has a scroll position; any other group is left alone.
            if (this.buttonGroup is ScrollingNavigableButtonGroup)
            {
                ScrollingNavigableButtonGroup scrollButtonGroup = this.buttonGroup as ScrollingNavigableButtonGroup;
                if (scrollButtonGroup != null)
                {
                    scrollButtonGroup.ResetScrollPosition();
                }
            }
        }

        public EquipmentCell GetHighlightedCell()
        {
            return buttonGroup.HighlightedButton as EquipmentCell;
        }

        public bool Contains(EquipmentCell cell)
        {
            return this.cells.Contains(cell);
        }

        public void SetInputListener(GameInputListener inputListener)
        {
            this.buttonGroup.SetInputListener(inputListener);
        }

        public void StopAllHoldToSellButtons()
        {
            foreach (var cell in this.cells)
            {
                cell.StopFillToSelect();
            }
        }

        public void EquipmentCellHighlighted(EquipmentCell cell, bool doHighlight)
        {
            // The hover event fires for any non-null cell, whether the highlight is being turned
            // on or off.
            if (cell != null)
            {
                OnEquipmentCellHovered(cell, doHighlight);
            }

            // Highlighting equipment that the inventory reports as new marks it as no longer new
            // through Game, so the marker clears after it is first seen.
            if (doHighlight && cell.Equipment != null && Inventory != null && Inventory.IsEquipmentNew(cell.Equipment))
            {
                Game.MarkEquipmentAsNoLongerNew(cell.Equipment);
            }
        }

        public void EquipmentCellSelected(EquipmentCell cell, bool doSelect)
        {
            if (cell != null)
            {
                OnEquipmentCellSelected(cell, doSelect);
            }
        }

        public void EquipmentCellAlternateSelected(EquipmentCell cell)
        {
            if (cell != null)
            {
                OnEquipmentRightClicked(cell);
            }
        }

        /// <summary>
        /// Buy, sell, equip and unequip requests always raise their events with true, because the
        /// cell only reports the action itself.
        /// </summary>
        public void BuyFromEquipmentCell(EquipmentCell cell)
        {
            if (cell != null)
            {
                OnEquipmentCellBuyButtonSelected(cell, true);
            }
        }

        public void SellFromEquipmentCell(EquipmentCell cell)
        {
            if (cell != null)
            {
                OnEquipmentCellSellButtonSelected(cell, true);
            }
        }

        public void EquipFromEquipmentCell(EquipmentCell cell)
        {
            if (cell != null)
            {
                OnEquipmentCellEquipButtonSelected(cell, true);
            }
        }

        public void UnequipFromEquipmentCell(EquipmentCell cell)
        {
            if (cell != null)
            {
                OnEquipmentCellUnequipButtonSelected(cell, true);
            }
        }

        private void CreateInventoryCells()
        {
            // Create new EquipmentCells for any new equipment slots in the inventory
            int cellsToCreate = Inventory.Size - cells.Count;
            int count = cells.Count; // need to hang on to index here so we don't get improper cell indices
            // Example: with 4 existing cells and an inventory size of 7, three cells are created,
            // with indices 4, 5 and 6.
            for (int i = 0; i < cellsToCreate; i++)
            {
                var cell = Instantiate<EquipmentCell>(cellTemplate, equipmentCellContainer);
                cell.Configure(this, count + i, null);
                // Activated explicitly, because the template they are cloned from may have been
                // hidden in Init.
                cell.gameObject.SetActive(true);
                cells.Add(cell);
            }

            // The button group is refreshed after adding the cells, so that navigation includes
            // them.
            buttonGroup.RefreshButtonList();
        }
    }
}
