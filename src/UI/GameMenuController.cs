/*
 * Runs the game's menu screens as a state machine. The controller holds one current GameMenuState,
 * and GoToState always exits the old state before entering the next. Toggle is the public entry
 * point: it records the pause context, turning Map and Combat into their prologue variants during
 * the prologue, stores the merchant and level-up flags, and moves to an opening or closing state
 * while raising OnToggled. The closing state hands the world and map back, then drops to the
 * hidden state when the content's hide animation finishes. The equipment state drives the
 * inventory and merchant screen: it wires view and input events after its animate-in, tracks the
 * selected item and the units who can equip it, sends equip, swap, buy and sell requests to the
 * game, and blocks input during a short sequence after each success.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using Engine = Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    // This controller manages high-level behaviors for the Game's basic "Menu" screens.
    // Battlemaps and Merchant interfaces count as "Menu" screens for these purposes,
    // technically. These are not the ONLY things the game UI shows that the player
    // can interact with, even when this controller says "The player is not allowed to
    // press anything except for Pause", but it's fair to say that these are... at least
    // _a_ kind of a menu system.
    public partial class GameMenuController : GameMonoBehaviour
    {
        /// <summary>
        /// Starts with an empty handler, so Toggle can invoke the event without a null check even
        /// when nobody has subscribed.
        /// </summary>
        public event Action<bool> OnToggled = (a) => {};


        [SerializeField]
        private GameMenuInputListener inputListener;
        public GameMenuInputListener InputListener => inputListener;
        [SerializeField]
        private GameMenuView view;
        public GameMenuView View => view;
        /// <summary>
        /// Every state other than hidden and closing counts as on, including opening and transition
        /// states. A null state, which is what OnDestroy leaves behind, also reads as on.
        /// </summary>
        public bool IsToggledOn => !(state is GameMenuHiddenState) && !(state is GameMenuClosingState);
        /// <summary>
        /// Toggle writes this on every call, even when nothing opens or closes. The one-argument
        /// Toggle passes the stored value back in, so it reuses whatever context was set last.
        /// </summary>
        public PauseContext CurrentPauseContext
        {
            get;
            protected set;
        }
        /// <summary>
        /// Toggle resets this on every call and it defaults to false, so each opening has to
        /// request the merchant again.
        /// </summary>
        protected bool ShowMerchantIfPossible
        {
            get;
            private set;
        }
        /// <summary>
        /// Toggle resets this on every call, just like ShowMerchantIfPossible, so the level-up jump
        /// only applies to the toggle that asked for it.
        /// </summary>
        protected bool JumpToLevelUpScreen
        {
            get;
            private set;
        }

        // NOTE: This can be set to the unit you want to target immediately upon opening the inventory.
        protected Engine.Unit limitedInventoryViewStartingUnit = null;

        /// <summary>
        /// The current menu state. It is null only after OnDestroy has cleared it.
        /// </summary>
        private GameMenuState state;
        private bool destroyed;


        #region Unity Callbacks
        /// <summary>
        /// Entering the hidden state first means IsToggledOn reads false before any Toggle call
        /// arrives.
        /// </summary>
        private void Awake()
        {
            GoToState(new GameMenuHiddenState(this));
            ConnectGameHandlers();
        }
        /// <summary>
        /// Passing null to GoToState runs the current state's Exit so it can unhook its view and
        /// input events. No state is entered afterwards.
        /// </summary>
        private void OnDestroy()
        {
            destroyed = true;
            GoToState(null);
            DisconnectGameHandlers();
        }
        #endregion


        #region GameMonoBehaviour Overrides
        protected override void OnGameConnected(Engine.SRRWGame game)
        {
            // NOTE: Not needed, but maintained as a valid override in case we need to do something here!
        }
        protected override void OnGameDisconnected(Engine.SRRWGame game)
        {
            // NOTE: Not needed, but maintained as a valid override in case we need to do something here!
        }
        #endregion


        #region State-Machine/Input Interface
        /// <summary>
        /// Reuses the last pause context but still resets the merchant and level-up flags to false.
        /// Remapping an already-prologue context changes nothing, because only Map and Combat are
        /// rewritten.
        /// </summary>
        public void Toggle(bool enable)
        {
            Toggle(enable, CurrentPauseContext);
        }

        /// <summary>
        /// The unit is stored before Toggle runs, so it is already in place when the opening
        /// state's Enter executes. Nothing in this class clears it afterwards.
        /// </summary>
        public void ToggleOnForLimitedInventoryView(Engine.Unit startingUnit)
        {
            limitedInventoryViewStartingUnit = startingUnit;
            Toggle(true, PauseContext.LimitedInventoryView);
        }

        public void Toggle(bool enable, PauseContext context, bool showMerchantIfPossible = false, bool jumpToLevelUpScreen = false)
        {
            // Only Map and Combat are remapped, and every other context passes through unchanged.
            // For example, Toggle(true, Combat) during the prologue stores CombatPrologue, which
            // the closing state still treats as combat.
            if (Game != null && Game.IsPrologue)
            {
                switch (context)
                {
                    case PauseContext.Map:
                        context = PauseContext.MapPrologue;
                        break;
                    case PauseContext.Combat:
                        context = PauseContext.CombatPrologue;
                        break;
                }
            }

            // The context is stored before the on/off check, so even a call that changes nothing
            // overwrites it.
            CurrentPauseContext = context;

            ShowMerchantIfPossible = showMerchantIfPossible;
            JumpToLevelUpScreen = jumpToLevelUpScreen;

            // Nothing happens when the request matches the current on/off reading. Toggle(true)
            // while opening does not restart the opening, and Toggle(false) while closing is
            // ignored. Toggle(true) during a close does start a new opening, because the closing
            // state counts as off.
            if (enable && !IsToggledOn)
            {
                GoToState(new GameMenuOpeningState(this));
                // The event fires after the new state's Enter has already run.
                OnToggled.Invoke(true);
            }
            else if (!enable && IsToggledOn)
            {
                GoToState(new GameMenuClosingState(this));
                OnToggled.Invoke(false);
            }
        }

        /// <summary>
        /// Only forwards to the equipment panel. A merchant-mode equipment state reads the panel's
        /// Merchant inventory in Enter, so this must be called before that state is entered.
        /// </summary>
        public void SetMerchant(Engine.Merchant merchant)
        {
            View.EquipmentPanel.SetMerchant(merchant);
        }

        /// <summary>
        /// Instead of entering the next state directly, this enters a transition state that
        /// receives the next state as its argument.
        /// </summary>
        private void TransitionTo(GameMenuState next)
        {
            GoToState(new GameMenuTransitionState(this, next));
        }

        /// <summary>
        /// Exit runs on the old state before the field is reassigned, and Enter runs after it.
        /// Because the field already points at the new state during Enter, a GoToState call made
        /// from inside Enter will exit that newly entered state. Either side may be null.
        /// </summary>
        private void GoToState(GameMenuState next)
        {
            if (state != null)
            {
                state.Exit();
            }

            state = next;

            if (state != null)
            {
                state.Enter();
            }
        }
        #endregion


        #region Menu States
        /// <summary>
        /// Shows a yes/no system dialog about abandoning the mission. Option one abandons the
        /// mission and closes the menu; option two returns to the top menu showing the
        /// abandon-mission preview.
        /// </summary>
        private class GameMenuAbandonMissionPopupState : GameMenuState
        {
            public GameMenuAbandonMissionPopupState(GameMenuController controller) : base(controller)
            {
            }
            public override void Enter()
            {
                base.Enter();
                // These handlers are added in Enter and removed in Exit. Keeping the two lists
                // matched stops a later dialog from triggering this state's actions.
                controller.view.SystemDialog.OnOption1Selected += DialogPopup_OnOption1Selected;
                controller.view.SystemDialog.OnOption2Selected += DialogPopup_OnOption2Selected;
                string title = controller.Game.GetUIString("gameMenuAbandonMissionPopupTitle");
                string message = controller.Game.GetUIString("gameMenuAbandonMissionPopupMessage");
                string option1 = controller.Game.GetUIString("gameMenuAbandonMissionPopupOptionYes");
                string option2 = controller.Game.GetUIString("gameMenuAbandonMissionPopupOptionNo");
                controller.view.SystemDialog.ConfigureAndShow(title, message, option1, option2);


                // Only the keyboard/mouse scheme gets a preset highlight here; other schemes keep
                // whatever highlight the dialog already has.
                if (controller.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    controller.view.SystemDialog.HighlightRightButton(); // NOTE: This is the button that we use for yes/no confirm type interfaces
                }
            }
            public override void Exit()
            {
                base.Exit();
                controller.view.SystemDialog.OnOption1Selected -= DialogPopup_OnOption1Selected;
                controller.view.SystemDialog.OnOption2Selected -= DialogPopup_OnOption2Selected;
                controller.view.SystemDialog.SetVisible(false, 0.3f);
            }
            protected override void OnDirectionalInput(Vector2 input)
            {
                controller.view.SystemDialog.ButtonGroup.NavigateTowards(input);
            }
            protected override void OnConfirm()
            {
                controller.view.SystemDialog.ButtonGroup.SelectHighlightedButton();
            }
            /// <summary>
            /// Back presses the dialog's right button rather than leaving the state directly, so it
            /// goes through the same option event a click would.
            /// </summary>
            protected override void OnBack()
            {
                controller.view.SystemDialog.SelectRightButton();
            }
            private void DialogPopup_OnOption1Selected()
            {
                // The mission is abandoned before the menu closes. Toggle(false) then enters the
                // closing state, which runs this state's Exit and unhooks the dialog.
                controller.Game.AbandonCurrentMission();
                controller.Toggle(false);
            }
            private void DialogPopup_OnOption2Selected()
            {
                // Returns to the top menu through a transition state, asking it to show the
                // abandon-mission preview.
                controller.TransitionTo(new GameMenuTopMenuState(controller, typeof(GameMenuTopMenuState.TopMenuAbandonMissionPreviewState)));
            }
        }
        /// <summary>
        /// Hides the menu content and background, gives control back to the world (and to the map
        /// outside combat), and switches to the hidden state once the content's hide animation
        /// reports completion.
        /// </summary>
        private class GameMenuClosingState : GameMenuState
        {
            public GameMenuClosingState(GameMenuController controller) : base(controller)
            {
            }
            public override void Enter()
            {
                // UI input stays off for the whole close animation, and Exit turns it back on.
                controller.inputListener.IsUIActive = false;

                // The completion handler is subscribed before SetVisible(false) starts the hide,
                // so the finish event cannot be missed.
                controller.view.ContentRoot.OnHideAnimationComplete += OnCloseAnimationComplete;
                controller.WorldController?.ToggleWorld(true);
                // The map is restored only outside combat. Because of the prologue remap in
                // Toggle, both Combat and CombatPrologue skip it, while Map or MapPrologue restore
                // it.
                if (controller.CurrentPauseContext != PauseContext.Combat && controller.CurrentPauseContext != PauseContext.CombatPrologue)
                {
                    controller.MapController?.ToggleMap(true);
                }
                controller.view.ContentRoot.SetVisible(false);    
                controller.view.BackgroundPanel.SetVisible(false);
            }
            public override void Exit()
            {
                // Exit runs from inside the completion handler when GoToState switches to hidden,
                // so the handler removes itself during its own invocation.
                controller.inputListener.IsUIActive = true;
                controller.view.ContentRoot.OnHideAnimationComplete -= OnCloseAnimationComplete;
            }
            private void OnCloseAnimationComplete()
            {
                controller.WorldController?.ResetWorldCameraNoise();
                
                // The close finishes here; IsToggledOn stays false both before and after, because
                // closing and hidden both count as off.
                controller.GoToState(new GameMenuHiddenState(controller));
            }
        }
        private partial class GameMenuEquipmentState : GameMenuState
        {
            /// <summary>
            /// Filled by UpdateUnitsWhoCanEquip each time the selected or reference equipment
            /// changes. The cycle handlers move activeUnitIndex through this list.
            /// </summary>
            private List<Engine.Unit> unitsWhoCanEquip = new List<Engine.Unit>();
            /// <summary>
            /// Returns null for any out-of-range index, such as the starting -1 or an index left
            /// past the end after the list shrinks.
            /// </summary>
            private Engine.Unit ActiveUnit
            {
                get
                {
                    if ((activeUnitIndex < 0) || (activeUnitIndex >= unitsWhoCanEquip.Count))
                    {
                        return null;
                    }
                    return unitsWhoCanEquip[activeUnitIndex];
                }
            }
            /// <summary>
            /// -1 means no unit is chosen yet. Cycling from -1 with three units goes to 0 on next
            /// and to 2 on previous.
            /// </summary>
            private int activeUnitIndex = -1;
            private bool isMerchantMode;
            /// <summary>
            /// The equipment whose equippers are being computed. Selecting or deselecting a cell in
            /// either inventory, or hovering an already selected cell, updates it.
            /// </summary>
            private Engine.Equipment referenceEquipment;
            private EquipmentCell selectedMerchantEquipmentCell;
            private EquipmentCell selectedInventoryEquipmentCell;
            /// <summary>
            /// Starts false. With a non-keyboard scheme, DoAnimateIn toggles it on once, so gamepad
            /// users start with the comparison shown.
            /// </summary>
            private bool doCompareUnitEquipment;


            /// <summary>
            /// The merchant flag is fixed for the lifetime of this state, so switching modes needs
            /// a new state.
            /// </summary>
            public GameMenuEquipmentState(GameMenuController controller, bool isMerchantMode) : base(controller)
            {
                this.isMerchantMode = isMerchantMode;
            }
            /// <summary>
            /// Sets the view up with zero-length hides and fills the inventories. No view or input
            /// events are connected yet; DoAnimateIn connects them after the panel has animated in.
            /// </summary>
            public override void Enter()
            {
                // Setup chibis
                controller.view.EquipmentPanel.ChibiSquad.SetSquad(controller.Game.PlayerSquad);
                controller.view.EquipmentPanel.ChibiSquad.SetAllUnitsAsActive(false);
                controller.view.EquipmentPanel.ChibiSquad.SetAllUnitsAsPotentiallyActive(false);
                controller.view.EquipmentPanel.ChibiSquad.ShowEquippableIndicators(null);

                // Error panel off
                controller.view.EquipmentPanel.NoUnitCanEquipPanel.SetVisible(false, 0.0f);

                // Unit panel off
                controller.view.EquipmentPanel.UnitDetailsBar.SetVisible(false, 0.0f);

                // Setup inventories
                controller.view.EquipmentPanel.InventoryView.ShowInventory(controller.Game.PlayerInventory);
                // In merchant mode the player's items show resale prices and the merchant's items
                // show sale prices; otherwise no prices are shown.
                controller.view.EquipmentPanel.InventoryView.SetAllEquipmentPriceFlags(isMerchantMode ? EquipmentCell.PriceFlag.ResalePrice : EquipmentCell.PriceFlag.None);
                if (isMerchantMode)
                {
                    controller.view.EquipmentPanel.MerchantInventoryView.ShowInventory(controller.view.EquipmentPanel.Merchant.Inventory);
                }
                if (isMerchantMode)
                {
                    controller.view.EquipmentPanel.MerchantInventoryView.SetAllEquipmentPriceFlags(isMerchantMode ? EquipmentCell.PriceFlag.NewSalePrice : EquipmentCell.PriceFlag.None);
                }
                if (isMerchantMode)
                {
                    controller.view.EquipmentPanel.MerchantInventoryView.ShowResourceIcon(controller.Game.EquipmentResourceType);
                }
                if (isMerchantMode)
                {
                    controller.view.EquipmentPanel.SetInventoryHeightForMerchantView();
                }
                else
                {
                    controller.view.EquipmentPanel.SetInventoryHeightForNormalView();
                }

                // Details panel off
                controller.view.EquipmentPanel.EquipmentInfoPanelInventory.SetVisible(false, 0.0f);
                controller.view.EquipmentPanel.EquipmentInfoPanelMerchant.SetVisible(false, 0.0f);
                controller.view.EquipmentPanel.EquipmentInfoPanelUnit.SetVisible(false, 0.0f);

                // The state is not a MonoBehaviour, so its coroutines run on the controller.
                controller.StartCoroutine(DoAnimateIn());
            }
            public override void Exit()
            {
                // In Unity, a coroutine runs up to its first yield inside StartCoroutine, so
                // DisconnectFromEvents happens immediately as part of Exit. The fade and the
                // deselect still finish after the next state has entered.
                controller.StartCoroutine(DoAnimateOut());
            }
            /// <summary>
            /// Rebuilds the bar from scratch each time. The compare cell's label follows
            /// doCompareUnitEquipment, which is why the toggle handler calls this again.
            /// </summary>
            protected override void ConfigureButtonInfoBar()
            {
                controller.view.ButtonInfoBar.SetVisible(true);
                controller.view.ButtonInfoBar.Configure(controller.InputListener);
                controller.view.ButtonInfoBar.RemoveAllCells();
                controller.view.ButtonInfoBar.AddCell("UICyclePrevious", null, ButtonInfoBar.AnchorPosition.Left);
                controller.view.ButtonInfoBar.AddCell("UICycleNext", controller.Game.GetUIString("bibCombatCycleUnits"), ButtonInfoBar.AnchorPosition.Left);
                controller.view.ButtonInfoBar.AddAlternateNavigationCell(controller.Game.GetUIString("bibRosterScrollInfoPanel"), ButtonInfoBar.AnchorPosition.Left);
                if (doCompareUnitEquipment)
                {
                    controller.view.ButtonInfoBar.AddCell("ToggleEquipmentCompare", controller.Game.GetUIString("bibRosterHideCompareEquipment"), ButtonInfoBar.AnchorPosition.Left);
                }
                else
                {
                    controller.view.ButtonInfoBar.AddCell("ToggleEquipmentCompare", controller.Game.GetUIString("bibRosterCompareEquipment"), ButtonInfoBar.AnchorPosition.Left);
                }
                controller.view.ButtonInfoBar.AddCell("UIBack", controller.Game.GetUIString("bibBack"), ButtonInfoBar.AnchorPosition.Right);
            }
            /// <summary>
            /// Requires all of the following: compare mode on, the unit details bar visible, a
            /// highlighted cell in it, and that cell non-empty.
            /// </summary>
            private bool CanShowUnitEquipmentInfoPanel
            {
                get
                {
                    return doCompareUnitEquipment && controller.view.EquipmentPanel.UnitDetailsBar.IsVisible && controller.view.EquipmentPanel.UnitDetailsBar.HighlightedCell != null && !controller.view.EquipmentPanel.UnitDetailsBar.HighlightedCell.IsEmpty;
                }
            }
            /// <summary>
            /// A merchant visit closes the whole menu, while a normal equipment screen returns to
            /// the top menu with the equipment preview. The back sound plays in both cases.
            /// </summary>
            protected override void OnBack()
            {
                if (isMerchantMode)
                {
                    controller.Toggle(false);
                }
                else
                {
                    controller.TransitionTo(new GameMenuTopMenuState(controller, typeof(GameMenuTopMenuState.TopMenuEquipmentPreviewState)));
                }
                controller.AudioController.Play(controller.AudioController.DefaultBackOrCancelClip);
            }
            /// <summary>
            /// Confirm does nothing when the highlighted button is not an equipment cell, when the
            /// cell is empty, or when the cell is offering buy or sell.
            /// </summary>
            protected override void OnConfirm()
            {
                NavigableButton highlightedButton = controller.view.EquipmentPanel.ButtonCollection.GetHighlightedButton();
                if (highlightedButton != null && highlightedButton is EquipmentCell)
                {
                    EquipmentCell eq = highlightedButton as EquipmentCell;
                    if (eq != null && !eq.IsEmpty)
                    {
                        // NOTE: Only allow an equip or unequip to be done via this normal confirm button;
                        // buys and sells are reserved for the quick action button.
                        if (eq.CurrentTransactionButton == EquipmentCell.TransactionButton.Equip ||
                            eq.CurrentTransactionButton == EquipmentCell.TransactionButton.Unequip)
                        {
                            eq.SelectActiveTransactionButton();
                        }
                    }
                }
            }
            /// <summary>
            /// Subscribed only while the equip events are connected, so it is silent during the
            /// equipped sequence and after animate-out.
            /// </summary>
            private void InputListener_OnQuickAction()
            {
                NavigableButton highlightedButton = controller.view.EquipmentPanel.ButtonCollection.GetHighlightedButton();
                if (highlightedButton != null && highlightedButton is EquipmentCell)
                {
                    EquipmentCell eq = highlightedButton as EquipmentCell;
                    if (eq != null && !eq.IsEmpty)
                    {
                        // NOTE: Only allow a buy or sell to be done via this quick action button
                        // on the highlighted inventory (buys can't be done via normal Confirm).

                        if (eq.CurrentTransactionButton == EquipmentCell.TransactionButton.Buy ||
                            eq.CurrentTransactionButton == EquipmentCell.TransactionButton.Sell)
                        {
                            eq.SelectActiveTransactionButton();
                        }
                    }
                }
            }
            protected override void OnDirectionalInput(Vector2 input)
            {
                controller.view.EquipmentPanel.ButtonCollection.NavigateTowards(input);
            }
            /// <summary>
            /// Sends the scroll input to all three info panels at once, whether or not each one is
            /// visible.
            /// </summary>
            protected override void OnAltDirectionalInput(Vector2 input)
            {
                controller.view.EquipmentPanel.EquipmentInfoPanelInventory.ScrollRect.NavigateTowards(input);
                controller.view.EquipmentPanel.EquipmentInfoPanelMerchant.ScrollRect.NavigateTowards(input);
                controller.view.EquipmentPanel.EquipmentInfoPanelUnit.ScrollRect.NavigateTowards(input);
            }
            /// <summary>
            /// With zero or one unit, cycling is ignored. With three units at index 2, next wraps
            /// to 0.
            /// </summary>
            protected override void OnCycleNext()
            {
                if (unitsWhoCanEquip.Count > 1)
                {
                    activeUnitIndex++;
                    if (activeUnitIndex >= unitsWhoCanEquip.Count)
                    {
                        activeUnitIndex = 0;
                    }
                    UpdateViewForCurrentActiveUnit();
                }
            }
            /// <summary>
            /// At index 0, previous wraps to Count - 1. From the starting -1 it also lands on the
            /// last unit, because -2 is below zero.
            /// </summary>
            protected override void OnCyclePrevious()
            {
                if (unitsWhoCanEquip.Count > 1)
                {
                    activeUnitIndex--;
                    if (activeUnitIndex < 0)
                    {
                        activeUnitIndex = unitsWhoCanEquip.Count - 1;
                    }
                    UpdateViewForCurrentActiveUnit();
                }
            }
            /// <summary>
            /// After flipping compare mode, replays the current highlight as if it had just
            /// happened, so the unit info panel shows or hides right away. The button bar is then
            /// rebuilt so its label flips.
            /// </summary>
            private void InputListener_OnToggleEquipmentCompare()
            {
                doCompareUnitEquipment = !doCompareUnitEquipment;
                UnitDetailsBar_OnEquipmentCellHighlighted(controller.view.EquipmentPanel.UnitDetailsBar.HighlightedCell, true);
                ConfigureButtonInfoBar();
            }


            #region Connection and Display Logic
            /// <summary>
            /// Must be matched by DisconnectFromEquipmentCellHighlightEvents; a second += on a C#
            /// event would make each handler run twice.
            /// </summary>
            private void ConnectToEquipmentCellHighlightEvents()
            {
                controller.view.EquipmentPanel.InventoryView.OnEquipmentCellHovered += InventoryView_OnEquipmentCellHovered;
                controller.view.EquipmentPanel.MerchantInventoryView.OnEquipmentCellHovered += MerchantInventoryView_OnEquipmentCellHovered;
                controller.view.EquipmentPanel.UnitDetailsBar.OnEquipmentCellHighlighted += UnitDetailsBar_OnEquipmentCellHighlighted;
            }
            private void DisconnectFromEquipmentCellHighlightEvents()
            {
                controller.view.EquipmentPanel.InventoryView.OnEquipmentCellHovered -= InventoryView_OnEquipmentCellHovered;
                controller.view.EquipmentPanel.MerchantInventoryView.OnEquipmentCellHovered -= MerchantInventoryView_OnEquipmentCellHovered;
                controller.view.EquipmentPanel.UnitDetailsBar.OnEquipmentCellHighlighted -= UnitDetailsBar_OnEquipmentCellHighlighted;
            }
            private void UnitDetailsBar_OnEquipmentCellHighlighted(EquipmentCell cell, bool isHighlighted)
            {
                // The unit info panel appears only when compare mode allows it and the reported
                // cell is highlighted and holds equipment. In every other case it is hidden.
                bool isEffectivelyHighlighted = CanShowUnitEquipmentInfoPanel && cell != null && !cell.IsEmpty && isHighlighted;
                if (isEffectivelyHighlighted)
                {
                    controller.view.EquipmentPanel.EquipmentInfoPanelUnit.SetEquipment(cell.Equipment);
                    controller.view.EquipmentPanel.EquipmentInfoPanelUnit.SetReferenceUnit(ActiveUnit);
                    controller.view.EquipmentPanel.EquipmentInfoPanelUnit.UpdateView();
                    controller.view.EquipmentPanel.EquipmentInfoPanelUnit.SetVisible(true);
                }
                else
                {
                    controller.view.EquipmentPanel.EquipmentInfoPanelUnit.SetVisible(false);
                }
            }
            /// <summary>
            /// Hovering a cell that is already selected refreshes the reference equipment and the
            /// unit list. Under keyboard/mouse, hovering a cell that is not selected selects it, so
            /// the pointer selects items just by moving over them.
            /// </summary>
            private void MerchantInventoryView_OnEquipmentCellHovered(EquipmentCell cell, bool isHighlighted)
            {
                if (isHighlighted)
                {
                    if (cell.IsSelected)
                    {
                        referenceEquipment = cell.Equipment;
                        UpdateUnitsWhoCanEquip();
                        UpdateViewForCurrentActiveUnit();
                    }
                    else
                    {
                        if (controller.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse)
                        {
                            cell.Select(true);
                        }
                    }
                }
            }
            /// <summary>
            /// Same logic as the merchant hover handler, applied to the player's inventory view.
            /// </summary>
            private void InventoryView_OnEquipmentCellHovered(EquipmentCell cell, bool isHighlighted)
            {
                if (isHighlighted)
                {
                    if (cell.IsSelected)
                    {
                        referenceEquipment = cell.Equipment;
                        UpdateUnitsWhoCanEquip();
                        UpdateViewForCurrentActiveUnit();
                    }
                    else
                    {
                        if (controller.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse)
                        {
                            cell.Select(true);
                        }
                    }
                }
            }
            #endregion


            #region Buy/Sell/Equip Stuff
            /// <summary>
            /// Includes the quick action input alongside the view events, so buy and sell stop
            /// whenever these events are disconnected.
            /// </summary>
            private void ConnectToEquipEvents()
            {
                controller.view.EquipmentPanel.InventoryView.OnEquipmentCellSelected += InventoryView_OnEquipmentCellSelected;
                controller.view.EquipmentPanel.InventoryView.OnEquipmentCellEquipButtonSelected += InventoryView_OnEquipmentCellEquipButtonSelected;
                controller.view.EquipmentPanel.InventoryView.OnEquipmentCellSellButtonSelected += InventoryView_OnEquipmentCellSellButtonSelected;
                controller.view.EquipmentPanel.MerchantInventoryView.OnEquipmentCellSelected += MerchantInventoryView_OnEquipmentCellSelected;
                controller.view.EquipmentPanel.MerchantInventoryView.OnEquipmentCellBuyButtonSelected += MerchantInventoryView_OnEquipmentCellBuyButtonSelected;
                controller.inputListener.OnQuickAction += InputListener_OnQuickAction;
            }
            private void DisconnectFromEquipEvents()
            {
                controller.view.EquipmentPanel.InventoryView.OnEquipmentCellSelected -= InventoryView_OnEquipmentCellSelected;
                controller.view.EquipmentPanel.InventoryView.OnEquipmentCellEquipButtonSelected -= InventoryView_OnEquipmentCellEquipButtonSelected;
                controller.view.EquipmentPanel.InventoryView.OnEquipmentCellSellButtonSelected -= InventoryView_OnEquipmentCellSellButtonSelected;
                controller.view.EquipmentPanel.MerchantInventoryView.OnEquipmentCellSelected -= MerchantInventoryView_OnEquipmentCellSelected;
                controller.view.EquipmentPanel.MerchantInventoryView.OnEquipmentCellBuyButtonSelected -= MerchantInventoryView_OnEquipmentCellBuyButtonSelected;
                controller.inputListener.OnQuickAction -= InputListener_OnQuickAction;
            }
            /// <summary>
            /// A null cell is ignored. Deselecting clears both the selected cell and the reference
            /// equipment before the unit list is recomputed.
            /// </summary>
            private void InventoryView_OnEquipmentCellSelected(EquipmentCell cell, bool isSelected)
            {
                if (cell == null)
                {
                    return;
                }

                selectedInventoryEquipmentCell = isSelected ? cell : null;
                referenceEquipment = selectedInventoryEquipmentCell?.Equipment;
                UpdateUnitsWhoCanEquip();
                bool isEffectivelySelected = cell != null && !cell.IsEmpty && isSelected;
                if (isEffectivelySelected)
                {
                    controller.view.EquipmentPanel.EquipmentInfoPanelInventory.SetVisible(true);
                    // Merchant mode always offers Sell. Otherwise Equip is offered only when a
                    // unit is active, and nothing is offered when ActiveUnit is null.
                    cell.ShowTransactionButton(this.isMerchantMode ? EquipmentCell.TransactionButton.Sell : ActiveUnit != null ? EquipmentCell.TransactionButton.Equip : EquipmentCell.TransactionButton.None);
                }
                else
                {
                    controller.view.EquipmentPanel.EquipmentInfoPanelInventory.SetVisible(false);
                    cell.ShowTransactionButton(EquipmentCell.TransactionButton.None);
                }
                UpdateViewForCurrentActiveUnit();
            }
            /// <summary>
            /// The target slot is whatever is highlighted in the unit details bar. An empty slot
            /// receives an equip, a filled slot triggers a swap, and with no highlighted slot
            /// nothing happens. A false result from the game shows the insufficient-level message.
            /// </summary>
            private void InventoryView_OnEquipmentCellEquipButtonSelected(EquipmentCell cell, bool isSelected)
            {
                if (isSelected)
                {
                    // Determine if we're allowed to do the thing
                    EquipmentCell unitEquipmentCell = controller.view.EquipmentPanel.UnitDetailsBar.HighlightedCell;
                    bool didEquipOrSwap = false;
                    if (unitEquipmentCell != null)
                    {
                        if (unitEquipmentCell.IsEmpty && !cell.IsEmpty)
                        {
                            // Equip:
                            didEquipOrSwap = controller.Game.EquipUnitFromInventory(ActiveUnit, cell.Equipment, unitEquipmentCell.Index);
                            if (!didEquipOrSwap)
                            {
                                // Failed to equip: Level too low
                                controller.view.ErrorMessagePopup.UpdateView(true, controller.Game.GetUIString("merchantTransactionInsufficientLevel"));
                            }
                        }
                        else if (!unitEquipmentCell.IsEmpty && !cell.IsEmpty)
                        {
                            // Swap:
                            didEquipOrSwap = controller.Game.SwapEquipmentBetweenUnitAndInventory(ActiveUnit, unitEquipmentCell.Equipment, cell.Equipment);
                            if (!didEquipOrSwap)
                            {
                                // Failed to swap: Level too low
                                controller.view.ErrorMessagePopup.UpdateView(true, controller.Game.GetUIString("merchantTransactionInsufficientLevel"));
                            }
                        }
                    }

                    // Only a successful equip or swap starts the sequence, and that can happen
                    // only when unitEquipmentCell was non-null.
                    if (didEquipOrSwap)
                    {
                        // Success
                        controller.StartCoroutine(DoEquippedSequence(cell, unitEquipmentCell));
                    }
                }
            }
            /// <summary>
            /// Turns input off and disconnects every event for 0.5 + 0.7 + 0.2 = 1.4 seconds of
            /// waits, then turns input back on and reconnects. This keeps a second transaction from
            /// starting while the panels are being rebuilt.
            /// </summary>
            private IEnumerator DoEquippedSequence(EquipmentCell inventoryCell, EquipmentCell unitEquipmentCell)
            {
                controller.inputListener.IsUIActive = false;
                DisconnectFromEvents();

                // Showing the same inventory again redraws it after the game has moved items
                // between the unit and the inventory.
                controller.view.EquipmentPanel.InventoryView.ShowInventory(controller.view.EquipmentPanel.InventoryView.Inventory);

                // NOTE: This is done so we clear the highlight, so that when we tell the cells to
                // set visible {true}, we do not see a bunch of old highlight material values.
                controller.view.EquipmentPanel.UnitDetailsBar.RefreshView();
                // Stat deltas are shown only when the cell still holds equipment and a unit is
                // active; otherwise a default stat value is passed along with false.
                controller.view.EquipmentPanel.UnitDetailsBar.ShowStatDeltas(inventoryCell.Equipment != null && ActiveUnit != null, ActiveUnit == null ? default(Engine.Unit.UnitStatValues) : ActiveUnit.GetStatChangeIfEquipped(inventoryCell.Equipment));

                controller.view.EquipmentPanel.EquipmentInfoPanelInventory.SetEquipment(inventoryCell.Equipment);
                controller.view.EquipmentPanel.EquipmentInfoPanelInventory.UpdateView();
                controller.view.EquipmentPanel.EquipmentInfoPanelInventory.SetVisible(!inventoryCell.IsEmpty);

                controller.view.EquipmentPanel.EquipmentInfoPanelUnit.SetEquipment(unitEquipmentCell.Equipment);
                controller.view.EquipmentPanel.EquipmentInfoPanelUnit.UpdateView();
                controller.view.EquipmentPanel.EquipmentInfoPanelUnit.SetVisible(CanShowUnitEquipmentInfoPanel);

                // After a plain equip the inventory cell is usually empty, so its transaction
                // button goes to None and the cell is deselected. After a swap it holds the unit's
                // old item, which gets Sell or Equip again.
                inventoryCell.ShowTransactionButton(inventoryCell.IsEmpty ? EquipmentCell.TransactionButton.None : isMerchantMode ? EquipmentCell.TransactionButton.Sell : EquipmentCell.TransactionButton.Equip);

                if (inventoryCell.IsEmpty)
                {
                    inventoryCell.Select(false);
                }

                unitEquipmentCell.PlaySuccessfulEquipAnimation();
                yield return Tools.GetPooledWaitForSeconds(0.5f);
                controller.view.EquipmentPanel.EquippedPopup.SetVisible(true);
                yield return Tools.GetPooledWaitForSeconds(0.7f);
                controller.view.EquipmentPanel.EquippedPopup.SetVisible(false);

                yield return Tools.GetPooledWaitForSeconds(0.2f);
                controller.inputListener.IsUIActive = true;
                ConnectToEvents();
            }

            /// <summary>
            /// The first empty merchant slot is the sale target, and a negative index means the
            /// merchant is full. If the game refuses the sale, nothing is shown and no sequence
            /// runs.
            /// </summary>
            private void InventoryView_OnEquipmentCellSellButtonSelected(EquipmentCell cell, bool isSelected)
            {
                if ((cell == null) || !isSelected)
                {
                    return;
                }

                int availableMerchantSlotIndex = controller.view.EquipmentPanel.MerchantInventoryView.GetFirstEmptyEquipmentSlot();
                if (availableMerchantSlotIndex < 0)
                {
                    // Failed to sell: Merchant has no space
                    controller.view.ErrorMessagePopup.UpdateView(true, controller.Game.GetUIString("merchantTransactionFailedMerchantHasNoSpace"));
                    return;
                }

                if (controller.Game.SellEquipmentToMerchant(controller.view.EquipmentPanel.Merchant, cell.Equipment, availableMerchantSlotIndex))
                {
                    // The sequence receives the merchant cell that now holds the item together
                    // with the player cell it came from.
                    controller.StartCoroutine(DoMerchantSoldSequence(controller.view.EquipmentPanel.MerchantInventoryView.GetEquipmentCell(availableMerchantSlotIndex), cell));
                }
            }
            /// <summary>
            /// Mirrors the inventory selection handler, except the button is always Buy and the
            /// merchant info panel is used.
            /// </summary>
            private void MerchantInventoryView_OnEquipmentCellSelected(EquipmentCell cell, bool isSelected)
            {
                if (cell == null)
                {
                    return;
                }

                selectedMerchantEquipmentCell = isSelected ? cell : null;
                referenceEquipment = selectedMerchantEquipmentCell?.Equipment;
                UpdateUnitsWhoCanEquip();

                // Handle what to show
                bool isEffectivelySelected = cell != null && !cell.IsEmpty && isSelected;
                if (isEffectivelySelected)
                {
                    controller.view.EquipmentPanel.EquipmentInfoPanelMerchant.SetVisible(true);
                    cell.ShowTransactionButton(EquipmentCell.TransactionButton.Buy);
                }
                else
                {
                    controller.view.EquipmentPanel.EquipmentInfoPanelMerchant.SetVisible(false);
                    cell.ShowTransactionButton(EquipmentCell.TransactionButton.None);
                }

                UpdateViewForCurrentActiveUnit();
            }
            /// <summary>
            /// First tries buying straight onto the active unit's highlighted empty slot. If that
            /// is not possible or the game refuses, it falls back to buying into the player's first
            /// empty inventory slot. Affordability is checked before space, so a player with no
            /// money and no space sees the resources message.
            /// </summary>
            private void MerchantInventoryView_OnEquipmentCellBuyButtonSelected(EquipmentCell cell, bool isSelected)
            {
                if (!isSelected)
                {
                    return;
                }

                if (cell == null || cell.IsEmpty)
                {
                    return;
                }

                EquipmentCell unitEquipmentCell = controller.view.EquipmentPanel.UnitDetailsBar.HighlightedCell;

                if ((ActiveUnit != null) && (unitEquipmentCell != null) && unitEquipmentCell.IsEmpty &&
                    controller.Game.PurchaseEquipmentFromMerchantOntoUnit(controller.view.EquipmentPanel.Merchant, cell.Equipment, ActiveUnit, unitEquipmentCell.Index))
                {
                    // The final true marks the buy-onto-unit path, which has no inventory cell, so
                    // null is passed for it.
                    controller.StartCoroutine(DoMerchantPurchaseSequence(cell, null, unitEquipmentCell, true));
                    return;
                }

                int availablePlayerSlotIndex = controller.view.EquipmentPanel.InventoryView.GetFirstEmptyEquipmentSlot();

                if (!controller.Game.CanPlayerAfford(cell.Equipment.ResourceValue))
                {
                    // Failed to buy: Not enough resources
                    controller.view.ErrorMessagePopup.UpdateView(true, controller.Game.GetUIString("merchantTransactionFailedNotEnoughResources"));
                    return;
                }
                else if (availablePlayerSlotIndex < 0)
                {
                    // Failed to buy: Player has no space
                    controller.view.ErrorMessagePopup.UpdateView(true, controller.Game.GetUIString("merchantTransactionFailedPlayerHasNoSpace"));
                    return;
                }

                if (controller.Game.PurchaseEquipmentFromMerchant(controller.view.EquipmentPanel.Merchant, cell.Equipment, availablePlayerSlotIndex))
                {
                    // The final false marks the buy-into-inventory path, which passes the
                    // inventory cell that received the item.
                    controller.StartCoroutine(DoMerchantPurchaseSequence(cell, controller.view.EquipmentPanel.InventoryView.GetEquipmentCell(availablePlayerSlotIndex), unitEquipmentCell, false));
                }
            }
            #endregion


            #region Input, Connection and Disconnection
            /// <summary>
            /// The single place where this state subscribes. It is paired with DisconnectFromEvents
            /// and runs after animate-in and at the end of the equipped sequence, so every connect
            /// must be preceded by a disconnect or handlers will run twice.
            /// </summary>
            private void ConnectToEvents()
            {
                controller.inputListener.OnToggleEquipmentCompare += InputListener_OnToggleEquipmentCompare;
                controller.view.EquipmentPanel.ChibiSquad.OnUnitSelected += ChibiSquad_OnUnitSelected;

                ConnectToInputSchemeChanges();
                ConnectToStandardNavigationEvents();
                ConnectToEquipmentCellHighlightEvents();
                ConnectToEquipEvents();
            }
            private void DisconnectFromEvents()
            {
                controller.inputListener.OnToggleEquipmentCompare -= InputListener_OnToggleEquipmentCompare;
                controller.view.EquipmentPanel.ChibiSquad.OnUnitSelected -= ChibiSquad_OnUnitSelected;

                DisconnectFromInputSchemeChanges();
                DisconnectFromStandardNavigationEvents();
                DisconnectFromEquipmentCellHighlightEvents();
                DisconnectFromEquipEvents();
            }
            #endregion


            #region Screen Transition Animations
            /// <summary>
            /// Shows the panels, then waits the inventory's animate-in time before connecting
            /// events, so input during the animation is ignored. Keyboard/mouse gets the default
            /// inventory button; other schemes turn compare mode on. The merchant tutorial is
            /// triggered only in merchant mode.
            /// </summary>
            private IEnumerator DoAnimateIn()
            {
                controller.view.EquipmentPanel.SetVisible(true, 0.4f);
                controller.view.EquipmentPanel.ChibiSquad.SetVisible(true);
                controller.view.EquipmentPanel.InventoryView.SetVisible(true);
                controller.view.EquipmentPanel.InventoryView.ResetInventoryScrollPosition();
                if (isMerchantMode)
                {
                    controller.view.EquipmentPanel.MerchantInventoryView.SetVisible(true);
                    controller.view.EquipmentPanel.MerchantInventoryView.ResetInventoryScrollPosition();
                }
                else
                {
                    controller.view.EquipmentPanel.MerchantInventoryView.SetVisible(false, 0.0f);
                }

                yield return Tools.GetPooledWaitForSeconds(controller.view.EquipmentPanel.InventoryView.DefaultAnimateInTime);

                ConnectToEvents();
                if (controller.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    controller.view.EquipmentPanel.InventoryView.ButtonGroup.NavigateToDefaultButton();
                }
                else
                {
                    InputListener_OnToggleEquipmentCompare();
                }

                if (isMerchantMode)
                {
                    controller.Game.TriggerTutorial(controller.Game.Rules.tutorialMerchant);
                }
            }
            /// <summary>
            /// Disconnects first so no input reaches the state during the fade. Deselecting after
            /// the wait clears the selections once the views are hidden.
            /// </summary>
            private IEnumerator DoAnimateOut()
            {
                DisconnectFromEvents();
                controller.view.EquipmentPanel.SetVisible(false, 0.25f);
                controller.view.EquipmentPanel.ChibiSquad.SetVisible(false);
                controller.view.EquipmentPanel.InventoryView.SetVisible(false);
                controller.view.EquipmentPanel.MerchantInventoryView.SetVisible(false);

                yield return Tools.GetPooledWaitForSeconds(controller.view.EquipmentPanel.InventoryView.DefaultAnimateOutTime);

                controller.view.EquipmentPanel.InventoryView.DeselectAll(); 
                controller.view.EquipmentPanel.MerchantInventoryView.DeselectAll(); 
            }
            #endregion
        }
        #endregion
    }
}
