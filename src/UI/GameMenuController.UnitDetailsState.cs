/*
 * Implements the unit details screen of the game menu as a set of substates that a master
 * unit-details state switches between, each wiring itself to input and view events on Enter and
 * unwiring on Exit. The abstract UnitDetailsState base reaches the menu controller and the shown
 * Unit through that master state, and holds the shared hold-to-view equipment effects handling.
 * UnitDetailsNoSelectionState is the browsing state: it shows info panels for highlighted
 * equipment, powers, traits and cards, and selecting an equipment slot moves to a slot-selected
 * substate. UnitDetailsEquipmentSlotSelectedState shows the player inventory next to the chosen
 * slot and runs equip, unequip, swap and hold-to-sell actions through the game object, then
 * redraws the panels. The PauseContext enum names the menu's open contexts; the no-selection state
 * checks it to pick which slot-selected state to enter.
 */
using static Peltetix.SRRW.UI.ControllerSupport;
using UnityEngine;
using DG.Tweening;
using System.Collections.Generic;
using System.Collections;
using Rewired;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
	public partial class GameMenuController : GameMonoBehaviour
    {
        private partial class GameMenuUnitDetailsState : GameMenuController.GameMenuState
        {
            public partial class UnitDetailsEquipmentSlotSelectedState : GameMenuController.GameMenuUnitDetailsState.UnitDetailsState
            {
                /// <summary>
                /// Sets up the inventory half of the screen for the slot in selectedCell. Handlers
                /// are subscribed before any view refresh, so highlight events raised during the
                /// refresh already reach this state. Only inventory cells that match the slot type
                /// and suit the unit are enabled, plus every empty cell as an unequip target.
                /// </summary>
                public override void Enter()
                {
                    masterState.ConnectToStandardNavigationEvents();

                    controller.inputListener.OnQuickAction += InputListener_OnQuickAction;
                    controller.inputListener.OnSellEquipmentButtonDown += InputListener_OnSellEquipmentButtonDown;
                    controller.inputListener.OnSellEquipmentButtonUp += InputListener_OnSellEquipmentButtonUp;
                    ConnectToViewEquipmentEffectEvents();

                    controller.view.UnitDetailsPanel.OnEquipmentCellHighlighted += UnitDetailsPanel_OnEquipmentCellHighlighted;
                    controller.view.UnitDetailsPanel.OnEquipmentCellSelected += UnitDetailsPanel_OnEquipmentCellSelected;
                    controller.view.UnitDetailsPanel.OnEquipmentCellUnequipButtonSelected += UnitDetailsPanel_OnEquipmentCellUnequipButtonSelected;

                    controller.view.UnitDetailsPanel.InventoryView.OnEquipmentCellHovered += InventoryView_OnEquipmentCellHovered;
                    controller.view.UnitDetailsPanel.InventoryView.OnEquipmentCellSelected += InventoryView_OnEquipmentCellSelected;
                    controller.view.UnitDetailsPanel.InventoryView.OnEquipmentCellEquipButtonSelected += InventoryView_OnEquipmentCellEquipButtonSelected;
                    controller.view.UnitDetailsPanel.InventoryView.OnEquipmentCellSellButtonSelected += InventoryView_OnEquipmentCellSellButtonSelected;

                    // Redraws the unit panel first, because the inventory refresh and highlight
                    // code below read the cells it shows.
                    controller.view.UnitDetailsPanel.UpdateView();

                    controller.view.UnitDetailsPanel.InventoryView.ShowInventory(controller.Game.PlayerInventory);
                    controller.view.UnitDetailsPanel.InventoryView.EnableSlotsOfTypeAndCompatibleWithUnit(selectedCell.EquipmentSlot, this.Unit, true);
                    controller.view.UnitDetailsPanel.InventoryView.EnableAllEmptySlots(true);
                    controller.view.UnitDetailsPanel.InventoryView.SetVisible(true);

                    controller.view.UnitDetailsPanel.EquipmentInfoPanel2.SetVisible(false);

                    // Keyboard and mouse users hover cells themselves, but other schemes need a
                    // cell in focus; the first compatible inventory item gets it, and the selected
                    // slot is the fallback when nothing fits.
                    if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                    {
                        var cellWithCompatibleEquipment = controller.view.UnitDetailsPanel.InventoryView.GetFirstEquipmentCellCompatibleWithUnit(selectedCell.EquipmentSlot, this.Unit);
                        if (cellWithCompatibleEquipment != null)
                        {
                            cellWithCompatibleEquipment.Highlight(true);
                        }
                        else
                        {
                            selectedCell.Highlight(true);
                        }
                    }

                    // Replays the highlight handlers for whatever is now highlighted, so info
                    // panels, stat deltas and buttons match the new state.
                    RefreshHighlightedButtonState();
                }

                /// <summary>
                /// Stops navigation and hides the inventory. Event handlers stay subscribed here;
                /// Exit is what removes them.
                /// </summary>
                public override void TransitionOut()
                {
                    masterState.DisconnectFromStandardNavigationEvents();
                    controller.view.UnitDetailsPanel.InventoryView.SetVisible(false);
                }

                /// <summary>
                /// Removes every subscription Enter added. This also calls
                /// DisconnectFromViewEquipmentEffectEvents, which hides any open effect panels.
                /// </summary>
                public override void Exit()
                {
                    masterState.DisconnectFromStandardNavigationEvents();
                    DisconnectFromViewEquipmentEffectEvents();

                    controller.inputListener.OnQuickAction -= InputListener_OnQuickAction;
                    controller.inputListener.OnSellEquipmentButtonDown -= InputListener_OnSellEquipmentButtonDown;
                    controller.inputListener.OnSellEquipmentButtonUp -= InputListener_OnSellEquipmentButtonUp;

                    controller.view.UnitDetailsPanel.OnEquipmentCellHighlighted -= UnitDetailsPanel_OnEquipmentCellHighlighted;
                    controller.view.UnitDetailsPanel.OnEquipmentCellSelected -= UnitDetailsPanel_OnEquipmentCellSelected;
                    controller.view.UnitDetailsPanel.OnEquipmentCellUnequipButtonSelected -= UnitDetailsPanel_OnEquipmentCellUnequipButtonSelected;

                    controller.view.UnitDetailsPanel.InventoryView.OnEquipmentCellHovered -= InventoryView_OnEquipmentCellHovered;
                    controller.view.UnitDetailsPanel.InventoryView.OnEquipmentCellSelected -= InventoryView_OnEquipmentCellSelected;
                    controller.view.UnitDetailsPanel.InventoryView.OnEquipmentCellEquipButtonSelected -= InventoryView_OnEquipmentCellEquipButtonSelected;
                    controller.view.UnitDetailsPanel.InventoryView.OnEquipmentCellSellButtonSelected -= InventoryView_OnEquipmentCellSellButtonSelected;

                    // Unsubscribing comes before this check so handlers are detached even during
                    // teardown. The cell and inventory resets below touch view objects, and they
                    // are skipped once the controller is flagged destroyed.
                    if (controller.destroyed)
                    {
                        return;
                    }

                    // Clears the buttons, previews and hold-to-sell fills shown while the slot was
                    // selected, so the next state starts from neutral cells.
                    selectedCell.ShowTransactionButton(EquipmentCell.TransactionButton.None);
                    selectedCell.ShowPreviewMode(EquipmentCell.PreviewMode.None);
                    controller.view.UnitDetailsPanel.InventoryView.SetAllEquipmentCellTransactionButtons(EquipmentCell.TransactionButton.None);
                    controller.view.UnitDetailsPanel.InventoryView.SetAllEquipmentCellPreviewModes(EquipmentCell.PreviewMode.None);
                    controller.view.UnitDetailsPanel.InventoryView.StopAllHoldToSellButtons();

                    controller.view.UnitDetailsPanel.ChibiSquad.ShowEquippableIndicators(null);
                }

                /// <summary>
                /// Quick action on the selected slot: when it is highlighted and holds an item, the
                /// item goes to the first empty inventory slot. Nothing happens if the slot is
                /// empty or not highlighted.
                /// </summary>
                private void InputListener_OnQuickAction()
                {
                    bool equipmentSwapped = false;

                    if (selectedCell.IsHighlighted && !selectedCell.IsEmpty)
                    {
                        int firstEmptyInventorySlot = controller.view.UnitDetailsPanel.InventoryView.GetFirstEmptyEquipmentSlot();

                        // GetFirstEmptyEquipmentSlot gives a negative index when the inventory is
                        // full, and that case shows the no-space error instead of unequipping.
                        if (firstEmptyInventorySlot >= 0)
                        {
                            equipmentSwapped = controller.Game.UnequipFromUnitToInventory(Unit, (Equipment)selectedCell.Equipment, firstEmptyInventorySlot);
                        }
                        else
                        {
                            controller.view.ErrorMessagePopup.UpdateView(true, controller.Game.GetUIString("merchantTransactionFailedPlayerHasNoSpace"));
                        }
                    }

                    if (equipmentSwapped)
                    {
                        controller.view.UnitDetailsPanel.UpdateView();
                        // Redraws the inventory the view already shows, so the newly filled cell
                        // appears.
                        controller.view.UnitDetailsPanel.InventoryView.ShowInventory(controller.view.UnitDetailsPanel.InventoryView.Inventory);

                        RefreshHighlightedButtonState();
                    }
                }

                /// <summary>
                /// Releasing the sell input stops the fill on the hold-to-sell button of the
                /// highlighted inventory cell. The sale itself only fires when the fill completes
                /// and the sell-button event is raised.
                /// </summary>
                private void InputListener_OnSellEquipmentButtonUp()
                {
                    EquipmentCell highlightedCell = controller.view.UnitDetailsPanel.InventoryView.GetHighlightedCell();
                    if (highlightedCell != null)
                    {
                        highlightedCell.HoldToSellButton.StopFillToSelect();
                    }
                }

                /// <summary>
                /// Pressing the sell input starts filling the highlighted inventory cell's
                /// hold-to-sell button. With no highlighted cell, the press does nothing.
                /// </summary>
                private void InputListener_OnSellEquipmentButtonDown()
                {
                    EquipmentCell highlightedCell = controller.view.UnitDetailsPanel.InventoryView.GetHighlightedCell();
                    if (highlightedCell != null)
                    {
                        highlightedCell.HoldToSellButton.StartFillToSelect();
                    }
                }

                /// <summary>
                /// Runs when an inventory cell gains or loses hover or highlight, and is replayed
                /// by RefreshHighlightedButtonState and after a sale. It updates the second info
                /// panel, the squad equippable markers, the stat delta preview, and the cell's
                /// transaction button, preview mode and price flag, in that order.
                /// </summary>
                private void InventoryView_OnEquipmentCellHovered(EquipmentCell cell, bool isHighlighted)
                {
                    // Any change of hover cancels a hold-to-sell fill in progress on that cell.
                    if (cell != null)
                    {
                        cell.StopFillToSelect();
                    }

                    if (isHighlighted && cell != null && !cell.IsEmpty)
                    {
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel2.SetEquipment(cell.Equipment);
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel2.SetReferenceUnit(this.Unit);
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel2.UpdateView();
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel2.SetVisible(true);

                        controller.view.UnitDetailsPanel.ChibiSquad.ShowEquippableIndicators(cell.Equipment);
                    }
                    else
                    {
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel2.SetVisible(false);
                        controller.view.UnitDetailsPanel.ChibiSquad.ShowEquippableIndicators(null);
                    }

                    // A null cell only clears the deltas and returns, because every step after
                    // this reads the cell.
                    if (cell == null)
                    {
                        controller.view.UnitDetailsPanel.ShowStatDeltas(false, new Engine.Unit.UnitStatValues());
                        return;
                    }
                    else if (isHighlighted && (cell != null) && !cell.IsEmpty && selectedCell.EquipmentSlot == cell.EquipmentSlot && Unit.CanEquip(cell.Equipment))
                    {
                        controller.view.UnitDetailsPanel.ShowStatDeltas(true, Unit.GetStatChangeIfEquipped(cell.Equipment));
                    }
                    else if (isHighlighted && (cell != null) && cell.IsEmpty && !selectedCell.IsEmpty)
                    {
                        controller.view.UnitDetailsPanel.ShowStatDeltas(true, Unit.GetStatChangeIfUnequipped(selectedCell.Equipment));
                    }
                    else
                    {
                        controller.view.UnitDetailsPanel.ShowStatDeltas(false, new Engine.Unit.UnitStatValues());
                    }

                    // Clears the selected slot's swap preview from an earlier hover; the swap
                    // branch below sets it again when it applies.
                    if (isHighlighted)
                    {
                        selectedCell.ShowPreviewMode(EquipmentCell.PreviewMode.None);
                    }

                    // Figure out what transaction button and preview mode should be displayed for the highlighted cell
                    if (!isHighlighted || (cell.IsEmpty && selectedCell.IsEmpty))
                    {
                        cell.ShowTransactionButton(EquipmentCell.TransactionButton.None);
                        cell.ShowPreviewMode(EquipmentCell.PreviewMode.None);
                    }
                    else if (isHighlighted && cell.IsSelectable)
                    {
                        // Three cases. If both hold items, both show the swap preview. If the
                        // hovered cell is empty and the slot is filled, the cell offers Unequip
                        // and previews the slot's item placed there. If the hovered cell holds an
                        // item and the slot is empty, it offers Equip.
                        if (!cell.IsEmpty && !selectedCell.IsEmpty)
                        {
                            cell.ShowTransactionButton(EquipmentCell.TransactionButton.None);
                            cell.ShowPreviewMode(EquipmentCell.PreviewMode.SwapEquipPreview);
                            selectedCell.ShowPreviewMode(EquipmentCell.PreviewMode.SwapEquipPreview);
                        }
                        else if (cell.IsEmpty && !selectedCell.IsEmpty)
                        {
                            cell.ShowTransactionButton(EquipmentCell.TransactionButton.Unequip);
                            cell.ShowPreviewMode(EquipmentCell.PreviewMode.UnequipPreview, selectedCell.Equipment);
                        }
                        else if (!cell.IsEmpty && selectedCell.IsEmpty)
                        {
                            cell.ShowTransactionButton(EquipmentCell.TransactionButton.Equip);
                            cell.ShowPreviewMode(EquipmentCell.PreviewMode.None);
                        }
                    }

                    // The resale price and hold-to-sell button show only on a highlighted cell
                    // that holds an item. For example, after a sale the replayed hover sees an
                    // empty cell and hides both.
                    bool showPriceFlag = !cell.IsEmpty && isHighlighted;
                    cell.ShowHoldToSellButton(showPriceFlag);
                    cell.ShowPriceFlag(showPriceFlag ? EquipmentCell.PriceFlag.ResalePrice : EquipmentCell.PriceFlag.None);
                }

                /// <summary>
                /// Fires when a hold-to-sell fill completes. The game sells the item at once, and
                /// the cell's visual reset follows the animation.
                /// </summary>
                private void InventoryView_OnEquipmentCellSellButtonSelected(EquipmentCell cell, bool isSelected)
                {
                    if (isSelected && !cell.IsEmpty)
                    {
                        controller.Game.SellEquipment(cell.Equipment);
                        // The coroutine runs on the controller, since this state object is not a
                        // MonoBehaviour.
                        controller.StartCoroutine(PlaySellEquipmentAnimation(cell));
                    }
                }

                /// <summary>
                /// Plays the sold animation, waits its length, then clears the cell to an empty
                /// state and redraws the panels. The resource panel is refreshed only after the
                /// wait, so the shown currency changes when the animation ends.
                /// </summary>
                IEnumerator PlaySellEquipmentAnimation(EquipmentCell cell)
                {
                    if (cell == null)
                    {
                        yield break;
                    }

                    cell.PlaySoldAnimation();

                    yield return Tools.GetPooledWaitForSeconds(cell.SoldAnimationLength);

                    controller.MapController.PlayerResourcePanel.RefreshValues();
                    cell.ResetSoldAnimation();
                    cell.ShowHoldToSellButton(false);
                    cell.ShowPriceFlag(EquipmentCell.PriceFlag.None);
                    cell.ShowTransactionButton(EquipmentCell.TransactionButton.None);
                    cell.ShowPreviewMode(EquipmentCell.PreviewMode.None);
                    cell.ShowEquipment((Equipment)null);
                    cell.SetEnabled(true);

                    // The redraw uses the game's PlayerInventory, which reflects the sale made
                    // before the animation started.
                    controller.view.UnitDetailsPanel.InventoryView.ShowInventory(controller.Game.PlayerInventory);
                    controller.view.UnitDetailsPanel.UpdateView();

                    // Replays the hover for the now-empty cell, so the info panel, price flag and
                    // deltas update without the player moving the cursor.
                    InventoryView_OnEquipmentCellHovered(cell, true);
                }

                /// <summary>
                /// The Equip button only acts when the inventory cell holds an item and the
                /// selected unit slot is empty. The item goes into the slot at selectedCell.Index.
                /// </summary>
                private void InventoryView_OnEquipmentCellEquipButtonSelected(EquipmentCell cell, bool isSelected)
                {
                    if (isSelected && !cell.IsEmpty && selectedCell.IsEmpty)
                    {
                        if (controller.Game.EquipUnitFromInventory(Unit, (Equipment)cell.Equipment, selectedCell.Index))
                        {
                            controller.view.UnitDetailsPanel.UpdateView();
                            controller.view.UnitDetailsPanel.InventoryView.ShowInventory(controller.view.UnitDetailsPanel.InventoryView.Inventory);

                            RefreshHighlightedButtonState();
                        }
                        else
                        {
                            controller.view.ErrorMessagePopup.UpdateView(true, controller.Game.GetUIString("merchantTransactionInsufficientLevel"));
                        }
                    }
                }

                /// <summary>
                /// Choosing an inventory cell picks the action from which side holds an item: equip
                /// into an empty slot, unequip into an empty cell, or swap when both hold items.
                /// When both are empty, nothing is attempted.
                /// </summary>
                private void InventoryView_OnEquipmentCellSelected(EquipmentCell cell, bool isSelected)
                {
                    if (isSelected)
                    {
                        bool equipmentSwapped = false;

                        if ((selectedCell.IsEmpty) && !cell.IsEmpty)
                        {
                            // Equip inventory equipment to unit
                            equipmentSwapped = controller.Game.EquipUnitFromInventory(Unit, (Equipment)cell.Equipment, selectedCell.Index);

                            if (equipmentSwapped == false)
                            {
                                controller.view.ErrorMessagePopup.UpdateView(true, controller.Game.GetUIString("merchantTransactionInsufficientLevel"));
                            }
                        }
                        else if (!selectedCell.IsEmpty && cell.IsEmpty)
                        {
                            // Unequip unit equipment and move it to empty cell
                            equipmentSwapped = controller.Game.UnequipFromUnitToInventory(Unit, (Equipment)selectedCell.Equipment, cell.Index);

                            if (equipmentSwapped == false)
                            {
                                controller.view.ErrorMessagePopup.UpdateView(true, controller.Game.GetUIString("merchantTransactionFailedPlayerHasNoSpace"));
                            }
                        }
                        else if (!selectedCell.IsEmpty && !cell.IsEmpty)
                        {
                            // Swap
                            equipmentSwapped = controller.Game.SwapEquipmentBetweenUnitAndInventory(Unit, (Equipment)selectedCell.Equipment, cell.Equipment);

                            if (equipmentSwapped == false)
                            {
                                controller.view.ErrorMessagePopup.UpdateView(true, controller.Game.GetUIString("merchantTransactionInsufficientLevel"));
                            }
                        }

                        // Clears the inventory cell's selection whether or not the action worked,
                        // so it can be chosen again.
                        cell.Select(false);

                        // On success a fresh instance of this state for the same slot is entered,
                        // so Enter runs again, rebuilds the inventory filter and recomputes
                        // highlights.
                        if (equipmentSwapped)
                        {
                            masterState.GoToSubstate(new GameMenuController.GameMenuUnitDetailsState.UnitDetailsEquipmentSlotSelectedState(masterState, selectedCell));
                        }
                    }
                }

                /// <summary>
                /// Tracks highlight on the unit's equipment slots. Info panel 1 shows the
                /// highlighted slot's item, and falls back to the selected slot's item when the
                /// highlight leaves, so the item being replaced stays visible.
                /// </summary>
                private void UnitDetailsPanel_OnEquipmentCellHighlighted(EquipmentCell cell, bool isHighlighted)
                {
                    if (isHighlighted && cell != null && !cell.IsEmpty)
                    {
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel1.SetEquipment(cell.Equipment);
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel1.SetReferenceUnit(this.Unit);
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel1.UpdateView();
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel1.SetVisible(true);

                        controller.view.UnitDetailsPanel.ChibiSquad.ShowEquippableIndicators(cell.Equipment);
                    }
                    else if (isHighlighted == false && !selectedCell.IsEmpty)
                    {
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel1.SetEquipment(selectedCell.Equipment);
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel1.SetReferenceUnit(this.Unit);
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel1.UpdateView();
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel1.SetVisible(true);

                        controller.view.UnitDetailsPanel.ChibiSquad.ShowEquippableIndicators(selectedCell.Equipment);
                    }
                    else
                    {
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel1.SetVisible(false);
                        controller.view.UnitDetailsPanel.ChibiSquad.ShowEquippableIndicators(null);
                    }

                    selectedCell.ShowPreviewMode(EquipmentCell.PreviewMode.None);
                    // The selected slot shows Unequip only while it is highlighted, and only if
                    // the reported cell holds an item.
                    selectedCell.ShowTransactionButton((selectedCell.IsHighlighted && !cell.IsEmpty) ? EquipmentCell.TransactionButton.Unequip : EquipmentCell.TransactionButton.None);
                }

                /// <summary>
                /// Unequip button on the unit's slot: this handles only the selected slot with an
                /// item in it, and places the item in the first empty inventory slot, or shows the
                /// no-space error when the index is negative.
                /// </summary>
                private void UnitDetailsPanel_OnEquipmentCellUnequipButtonSelected(EquipmentCell cell, bool isSelected)
                {
                    if (isSelected && (cell == selectedCell) && !selectedCell.IsEmpty)
                    {
                        int firstEmptyInventorySlot = controller.view.UnitDetailsPanel.InventoryView.GetFirstEmptyEquipmentSlot();

                        if (firstEmptyInventorySlot >= 0)
                        {
                            controller.Game.UnequipFromUnitToInventory(Unit, (Equipment)selectedCell.Equipment, firstEmptyInventorySlot);
                            controller.view.UnitDetailsPanel.UpdateView();
                            controller.view.UnitDetailsPanel.InventoryView.ShowInventory(controller.view.UnitDetailsPanel.InventoryView.Inventory);

                            RefreshHighlightedButtonState();
                        }
                        else
                        {
                            controller.view.ErrorMessagePopup.UpdateView(true, controller.Game.GetUIString("merchantTransactionFailedPlayerHasNoSpace"));
                        }
                    }
                }

                /// <summary>
                /// Choosing the already selected slot again acts as back. Choosing a different slot
                /// enters a new instance of this state for that slot.
                /// </summary>
                private void UnitDetailsPanel_OnEquipmentCellSelected(EquipmentCell cell, bool isSelected)
                {
                    if (isSelected)
                    {
                        if (cell == selectedCell) // Deselected
                        {
                            masterState.OnBack();
                        }
                        else // Selected
                        {
                            masterState.GoToSubstate(new GameMenuController.GameMenuUnitDetailsState.UnitDetailsEquipmentSlotSelectedState(masterState, cell));
                        }
                    }
                }

                /// <summary>
                /// Re-fires the highlight handlers for the current highlight in the unit slot group
                /// and in the inventory group, so the panels show the current result after any
                /// change to equipment. Groups with no highlighted EquipmentCell are reported as
                /// null and unhighlighted, which hides their panels.
                /// </summary>
                private void RefreshHighlightedButtonState()
                {
                    NavigableButton highlighted = controller.view.UnitDetailsPanel.UnitEquipmentSlotsButtonGroup.HighlightedButton;
                    if (highlighted != null && highlighted is EquipmentCell)
                    {
                        UnitDetailsPanel_OnEquipmentCellHighlighted(highlighted as EquipmentCell, true);
                    }
                    else
                    {
                        UnitDetailsPanel_OnEquipmentCellHighlighted(null, false);
                    }

                    NavigableButton highlighted2 = controller.view.UnitDetailsPanel.InventoryButtonGroup.HighlightedButton;
                    if (highlighted2 != null && highlighted2 is EquipmentCell)
                    {
                        InventoryView_OnEquipmentCellHovered(highlighted2 as EquipmentCell, true);
                    }
                    else
                    {
                        InventoryView_OnEquipmentCellHovered(null, false);
                    }
                }
            }

            /// <summary>
            /// Browsing state with no slot selected: it shows the abilities area and info panels
            /// for whatever is highlighted, lets the name be edited, and moves to a slot-selected
            /// state when an equipment slot is chosen.
            /// </summary>
            public class UnitDetailsNoSelectionState : GameMenuController.GameMenuUnitDetailsState.UnitDetailsState
            {
                /// <summary>
                /// Button to navigate to on Enter when nothing in the slot group is highlighted
                /// under a non-mouse scheme; null means navigate to the slot group as a whole.
                /// </summary>
                private NavigableButton targetHighlight;
                /// <summary>
                /// Set once name editing starts, so that Exit leaves name editing enabled for the
                /// editing state.
                /// </summary>
                private bool keepNameEditingEnabled;

                public UnitDetailsNoSelectionState(GameMenuController.GameMenuUnitDetailsState masterState, NavigableButton targetHighlight) : base(masterState)
                {
                    this.targetHighlight = targetHighlight;
                }

                /// <summary>
                /// Deselects every panel button first, so no selection left over from a
                /// slot-selected state carries into browsing. The inventory and both equipment info
                /// panels are hidden, and the abilities area is shown.
                /// </summary>
                public override void Enter()
                {
                    controller.view.UnitDetailsPanel.ButtonCollection.DeselectAllButtons();

                    masterState.ConnectToStandardNavigationEvents();
                    controller.inputListener.OnInputSchemeChanged += InputListener_OnInputSchemeChanged;
                    ConnectToViewEquipmentEffectEvents();

                    controller.view.UnitDetailsPanel.UnitNameInputField.onSelect.AddListener(OnEditUnitName);

                    controller.view.UnitDetailsPanel.OnEquipmentCellHighlighted += UnitDetailsPanel_OnEquipmentCellHighlighted;
                    controller.view.UnitDetailsPanel.OnEquipmentCellSelected += UnitDetailsPanel_OnEquipmentCellSelected;
                    controller.view.UnitDetailsPanel.PowersList.OnCellHighlighted += PowersList_OnCellHighlighted;
                    controller.view.UnitDetailsPanel.ComboPowersList.OnCellHighlighted += ComboPowersList_OnCellHighlighted;
                    controller.view.UnitDetailsPanel.TraitsList.OnCellHighlighted += TraitsList_OnCellHighlighted;
                    controller.view.UnitDetailsPanel.CardsList.OnCellHighlighted += CardsList_OnCellHighlighted;
                    controller.view.UnitDetailsPanel.AbilitiesRoot.SetVisible(true);

                    controller.view.UnitDetailsPanel.InventoryView.SetVisible(false);
                    controller.view.UnitDetailsPanel.EquipmentInfoPanel1.SetVisible(false);
                    controller.view.UnitDetailsPanel.EquipmentInfoPanel2.SetVisible(false);

                    // Name editing is enabled according to masterState.isPC.
                    controller.view.UnitDetailsPanel.EnableUnitNameEditing(masterState.isPC);

                    // Gives gamepad-style schemes a starting focus only when the slot group has
                    // none. An existing highlight, for example from returning out of a slot, is
                    // kept.
                    if (controller.view.UnitDetailsPanel.UnitEquipmentSlotsButtonGroup.HighlightedButton == null && controller.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
                    {
                        if (targetHighlight != null)
                        {
                            controller.view.UnitDetailsPanel.UnitEquipmentSlotsButtonGroup.NavigateTo(targetHighlight);
                        }
                        else
                        {
                            controller.view.UnitDetailsPanel.ButtonCollection.NavigateTo(controller.view.UnitDetailsPanel.UnitEquipmentSlotsButtonGroup);
                        }
                    }
                }

                /// <summary>
                /// Hides the abilities area and stops navigation; subscriptions are removed in
                /// Exit.
                /// </summary>
                public override void TransitionOut()
                {
                    masterState.DisconnectFromStandardNavigationEvents();
                    controller.view.UnitDetailsPanel.AbilitiesRoot.SetVisible(false);
                }

                /// <summary>
                /// Undoes every subscription from Enter and hides the trait, power and card panels
                /// that highlights may have opened.
                /// </summary>
                public override void Exit()
                {
                    masterState.DisconnectFromStandardNavigationEvents();
                    controller.inputListener.OnInputSchemeChanged -= InputListener_OnInputSchemeChanged;
                    DisconnectFromViewEquipmentEffectEvents();

                    controller.view.UnitDetailsPanel.UnitNameInputField.onSelect.RemoveListener(OnEditUnitName);

                    controller.view.UnitDetailsPanel.OnEquipmentCellHighlighted -= UnitDetailsPanel_OnEquipmentCellHighlighted;
                    controller.view.UnitDetailsPanel.OnEquipmentCellSelected -= UnitDetailsPanel_OnEquipmentCellSelected;
                    controller.view.UnitDetailsPanel.PowersList.OnCellHighlighted -= PowersList_OnCellHighlighted;
                    controller.view.UnitDetailsPanel.ComboPowersList.OnCellHighlighted -= ComboPowersList_OnCellHighlighted;
                    controller.view.UnitDetailsPanel.TraitsList.OnCellHighlighted -= TraitsList_OnCellHighlighted;
                    controller.view.UnitDetailsPanel.CardsList.OnCellHighlighted -= CardsList_OnCellHighlighted;

                    controller.view.UnitDetailsPanel.TraitInfoPanel.SetVisible(false);
                    controller.view.UnitDetailsPanel.PowerInfoPanels.SetVisible(false);
                    controller.view.UnitDetailsPanel.CamaraderieCard.SetVisible(false);

                    // When OnEditUnitName has started editing, the editing flag stays on, since
                    // the next state is the one editing the name.
                    if (!keepNameEditingEnabled)
                    {
                        controller.view.UnitDetailsPanel.EnableUnitNameEditing(false);
                    }
                }

                private void InputListener_OnInputSchemeChanged(GameInputScheme inputScheme)
                {
                }

                /// <summary>
                /// Selecting the name field sets the keep-editing flag before moving to the
                /// name-editing substate.
                /// </summary>
                private void OnEditUnitName(string text)
                {
                    keepNameEditingEnabled = true;
                    masterState.TransitionToSubstate(new UnitDetailsEditingNameState(masterState));
                }

                /// <summary>
                /// Shows info panel 1 for a highlighted slot that holds an item and hides it
                /// otherwise. Unlike the slot-selected version, there is no fallback item and no
                /// squad marker update.
                /// </summary>
                private void UnitDetailsPanel_OnEquipmentCellHighlighted(EquipmentCell cell, bool isHighlighted)
                {
                    if (isHighlighted && !cell.IsEmpty)
                    {
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel1.SetEquipment(cell.Equipment);
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel1.SetReferenceUnit(this.Unit);
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel1.UpdateView();
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel1.SetVisible(true);
                    }
                    else
                    {
                        controller.view.UnitDetailsPanel.EquipmentInfoPanel1.SetVisible(false);
                    }
                }

                /// <summary>
                /// In the LimitedInventoryView pause context a chosen slot opens
                /// UnitDetailsEquipmentSlotSelectedNoEuqippingState, and in every other context it
                /// opens the full slot-selected state.
                /// </summary>
                private void UnitDetailsPanel_OnEquipmentCellSelected(EquipmentCell cell, bool isSelected)
                {
                    if (cell != null && isSelected)
                    {
                        if (controller.CurrentPauseContext == PauseContext.LimitedInventoryView)
                        {
                            masterState.TransitionToSubstate(new GameMenuController.GameMenuUnitDetailsState.UnitDetailsEquipmentSlotSelectedNoEuqippingState(masterState, cell));
                        }
                        else
                        {
                            masterState.TransitionToSubstate(new GameMenuController.GameMenuUnitDetailsState.UnitDetailsEquipmentSlotSelectedState(masterState, cell));
                        }
                    }
                }

                /// <summary>
                /// The trait panel opens only for a highlighted cell that carries a trait, and any
                /// other report closes it.
                /// </summary>
                private void TraitsList_OnCellHighlighted(bool isHighlighted, PowerOrTraitIconOnlyButton cell)
                {
                    if (isHighlighted && cell != null && cell.Trait != null)
                    {
                        controller.view.UnitDetailsPanel.TraitInfoPanel.SetVisible(true);
                        controller.view.UnitDetailsPanel.TraitInfoPanel.UpdateView(cell.Trait);
                    }
                    else
                    {
                        controller.view.UnitDetailsPanel.TraitInfoPanel.SetVisible(false);
                    }
                }

                /// <summary>
                /// The camaraderie card panel is configured with the highlighted cell's card, and
                /// hidden when no card is highlighted.
                /// </summary>
                private void CardsList_OnCellHighlighted(bool isHighlighted, CamaraderieCardIconOnlyButton cell)
                {
                    if (isHighlighted && cell != null && cell.Card != null)
                    {
                        controller.view.UnitDetailsPanel.CamaraderieCard.SetVisible(true);
                        controller.view.UnitDetailsPanel.CamaraderieCard.Configure(cell.Card);
                    }
                    else
                    {
                        controller.view.UnitDetailsPanel.CamaraderieCard.SetVisible(false);
                    }
                }

                /// <summary>
                /// Combo powers and regular powers share PowerInfoPanels, so a highlight in either
                /// list replaces what the other showed.
                /// </summary>
                private void ComboPowersList_OnCellHighlighted(bool isHighlighted, PowerOrTraitIconOnlyButton cell)
                {
                    if (isHighlighted && cell != null && cell.Power != null)
                    {
                        controller.view.UnitDetailsPanel.PowerInfoPanels.SetVisible(true);
                        controller.view.UnitDetailsPanel.PowerInfoPanels.SetPower(cell.Power);
                        controller.view.UnitDetailsPanel.PowerInfoPanels.UpdateView();
                    }
                    else
                    {
                        controller.view.UnitDetailsPanel.PowerInfoPanels.SetVisible(false);
                    }
                }

                /// <summary>
                /// Shows the shared power panel for a highlighted regular power, and hides it when
                /// the highlight carries no power.
                /// </summary>
                private void PowersList_OnCellHighlighted(bool isHighlighted, PowerOrTraitIconOnlyButton cell)
                {
                    if (isHighlighted && cell != null && cell.Power != null)
                    {
                        controller.view.UnitDetailsPanel.PowerInfoPanels.SetVisible(true);
                        controller.view.UnitDetailsPanel.PowerInfoPanels.SetPower(cell.Power);
                        controller.view.UnitDetailsPanel.PowerInfoPanels.UpdateView();
                    }
                    else
                    {
                        controller.view.UnitDetailsPanel.PowerInfoPanels.SetVisible(false);
                    }
                }
            }

            /// <summary>
            /// Base for every unit details substate. It keeps no state of its own beyond the master
            /// state and reads the controller, current substate and Unit through it, so all
            /// substates always see the master's current values.
            /// </summary>
            public abstract class UnitDetailsState
            {
                protected GameMenuUnitDetailsState masterState;

                protected GameMenuController controller
                {
                    get
                    {
                        return masterState.controller;
                    }
                }

                protected GameMenuUnitDetailsState.UnitDetailsState state
                {
                    get
                    {
                        // Returns the master's current substate, which may not be this object.
                        return masterState.Substate;
                    }
                }

                protected Unit Unit
                {
                    get
                    {
                        return masterState.Unit;
                    }
                }

                public UnitDetailsState(GameMenuUnitDetailsState masterState)
                {
                    this.masterState = masterState;
                }

                /// <summary>
                /// Called when the substate becomes active; subclasses subscribe to events and set
                /// up the view here.
                /// </summary>
                public virtual void Enter()
                {
                }

                /// <summary>
                /// Called when the substate is left for good; subclasses remove every subscription
                /// that Enter added.
                /// </summary>
                public virtual void Exit()
                {
                }

                /// <summary>
                /// Hook for visual cleanup when switching away; the substates shown here also stop
                /// standard navigation in it.
                /// </summary>
                public virtual void TransitionOut()
                {
                }

                /// <summary>
                /// Returns the runtime type name, so each subclass reports its own name without
                /// overriding.
                /// </summary>
                public virtual string GetStateDebugInfo()
                {
                    return GetType().Name;
                }

                /// <summary>
                /// Subscribes to the view-effects hold input and binds both equipment info panels'
                /// effects buttons to the "ViewEquipmentEffects" action.
                /// </summary>
                protected void ConnectToViewEquipmentEffectEvents()
                {
                    controller.inputListener.OnViewEquipmentEffectsButtonDown += OnViewEquipmentEffectsButtonDown;
                    controller.inputListener.OnViewEquipmentEffectsButtonUp += OnViewEquipmentEffectsButtonUp;

                    controller.view.UnitDetailsPanel.EquipmentInfoPanel1.ConfigureViewEffectsButton(controller.inputListener, "ViewEquipmentEffects");
                    controller.view.UnitDetailsPanel.EquipmentInfoPanel2.ConfigureViewEffectsButton(controller.inputListener, "ViewEquipmentEffects");

                    // When the button is already held at connect time, the down handler runs at
                    // once, so holding it across a substate change keeps effects visible.
                    if (controller.inputListener.IsViewEquipmentEffectsButtonHeld)
                    {
                        OnViewEquipmentEffectsButtonDown();
                    }
                }

                /// <summary>
                /// Unsubscribes and then forces the up handler, so effect panels never stay open
                /// after the state is left, even when the button is still held.
                /// </summary>
                protected void DisconnectFromViewEquipmentEffectEvents()
                {
                    controller.inputListener.OnViewEquipmentEffectsButtonDown -= OnViewEquipmentEffectsButtonDown;
                    controller.inputListener.OnViewEquipmentEffectsButtonUp -= OnViewEquipmentEffectsButtonUp;

                    OnViewEquipmentEffectsButtonUp();
                }

                /// <summary>
                /// Both info panels open their effect panels together, whichever of them is
                /// currently visible.
                /// </summary>
                private void OnViewEquipmentEffectsButtonDown()
                {
                    controller.view.UnitDetailsPanel.EquipmentInfoPanel1.ShowEffectPanels(true);
                    controller.view.UnitDetailsPanel.EquipmentInfoPanel2.ShowEffectPanels(true);
                }

                /// <summary>
                /// Closes the effect panels on both info panels.
                /// </summary>
                private void OnViewEquipmentEffectsButtonUp()
                {
                    controller.view.UnitDetailsPanel.EquipmentInfoPanel1.ShowEffectPanels(false);
                    controller.view.UnitDetailsPanel.EquipmentInfoPanel2.ShowEffectPanels(false);
                }
            }
        }

		// Enums ===============================================================================================

		public enum PauseContext
        {
            None,
            Map,
            MapPrologue,
            Combat,
            CombatPrologue,
            Hierarchy,
            Canteen,
            RebelBase,
            MissionSelect,
            PlanetSelect,
            TitleScreen,
            /// <summary>
            /// UnitDetailsNoSelectionState checks for this context to open the slot state that is
            /// not the full equipping one.
            /// </summary>
            LimitedInventoryView
        }
	}
}
