/*
 * Drives one equipment slot in the menus. It shows an item's or a bare slot's sprite, quality
 * colours, required level, price, a preview overlay with one action label, one of four transaction
 * buttons and a hold-to-sell button. Callers push a whole state through UpdateView or
 * Configure(viewState), or change one aspect through the Show methods, most of which run Init
 * first so the cell can be used before the base class initialises it. Button presses, highlighting
 * and selection are forwarded to an IEquipmentCellController. GetCurrentViewState snapshots the
 * cell so the same look can later be restored onto this or another cell.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI {
    public class EquipmentCell : NavigableButton {
        /// <summary>
        /// Chooses which single action button appears while the cell holds equipment and is
        /// highlighted; None hides all four.
        /// </summary>
        public enum TransactionButton {
            None,
            Buy,
            Sell,
            Equip,
            Unequip,
        }

        /// <summary>
        /// Chooses the value the price label shows: NewSalePrice shows the item's full resource
        /// value, ResalePrice its resale value, and None hides the label.
        /// </summary>
        public enum PriceFlag {
            None,
            ResalePrice,
            NewSalePrice
        }

        /// <summary>
        /// Chooses the label drawn over the cell; None turns the whole preview overlay off, and
        /// each other value switches on exactly one matching label.
        /// </summary>
        public enum PreviewMode {
            None,
            EquipPreview,
            UnequipPreview,
            SwapEquipPreview,
            BuyPreview,
            SellPreview,
            BuyAndEquipPreview,
            SellAndEquipPreview,
        }


        [HeaderAttribute("Equipment Cell")]

        [SerializeField]
        Image equipmentImage;
        [SerializeField]
        Image slotTypeImage;
        [SerializeField]
        Image slotTypeHighlightImage;
        [SerializeField]
        Image slotTypeAltHighlightImage;

        [SerializeField]
        Image requiredLevelRoot;
        [SerializeField]
        TextMeshProUGUI requiredLevelText;

        [SerializeField]
        GameObject newItemIndicator;
        [SerializeField]
        GameObject unknownItemIndicator;

        [SerializeField]
        TextMeshProUGUI compatibleEquipmentCountText;


        #region quality colours
        [HeaderAttribute("Quality")]
        [SerializeField]
        Image cellBG;
        [SerializeField]
        Image qualityBG;
        [SerializeField]
        Image levelNumberQualityBG;
        #endregion


        #region previewing
        [HeaderAttribute("Previewing")]
        [SerializeField]
        GameObject equipmentPreviewRoot;
        [SerializeField]
        Image previewImage;
        [SerializeField]
        GameObject equipLabel;
        [SerializeField]
        GameObject unequipLabel;
        [SerializeField]
        GameObject swapEquipLabel;
        [SerializeField]
        GameObject buyLabel;
        [SerializeField]
        GameObject sellLabel;
        [SerializeField]
        GameObject buyAndEquipLabel;
        [SerializeField]
        GameObject sellAndEquipLabel;
        [SerializeField]
        Image equipLabelControllerImage;
        [SerializeField]
        Image unequipLabelControllerImage;
        [SerializeField]
        Image swapEquipLabelControllerImage;
        [SerializeField]
        Image buyLabelControllerImage;
        [SerializeField]
        Image sellLabelControllerImage;
        [SerializeField]
        Image buyAndEquipLabelControllerImage;
        [SerializeField]
        Image sellAndEquipLabelControllerImage;
        #endregion

        [HeaderAttribute("Pricing")]
        [SerializeField]
        GameObject priceRoot;
        [SerializeField]
        TextMeshProUGUI priceText;
        [SerializeField]
        Image priceCurrencyIcon;

        [HeaderAttribute("Extra Buttons")]
        [SerializeField]
        NavigableButton buyButton;
        [SerializeField]
        NavigableButton sellButton;
        [SerializeField]
        NavigableButton equipButton;
        [SerializeField]
        NavigableButton unequipButton;
        [SerializeField]
        NavigableButton holdToSellButton;

        [HeaderAttribute("Animations")]
        [SerializeField]
        AnimatingPanel successfulEquipAnimation;
        [SerializeField]
        AnimatingPanel soldAnimation;

        /// <summary>
        /// Receives every highlight, selection and transaction-button event; when it is null the
        /// cell still draws itself but reports nothing.
        /// </summary>
        IEquipmentCellController controller;
        /// <summary>
        /// Slot shown when the cell holds no equipment; once Equipment is set, EquipmentSlot comes
        /// from the item instead.
        /// </summary>
        EquipmentSlotData equipmentSlot;
        /// <summary>
        /// Kept only so GetCurrentViewState can record whether the unknown-item marker was showing.
        /// </summary>
        bool showUnknownItemIndicator;

        /// <summary>
        /// Captured in Init before any restriction tint, so ShowLevelRestricted(false) can put back
        /// the original background colour.
        /// </summary>
        Color startingRequiredLevelBGColour;

        /// <summary>
        /// Stays -1 unless a caller passes a position to Configure.
        /// </summary>
        public int Index { get; private set; } = -1;
        public Equipment Equipment { get; private set; }
        public EquipmentData EquipmentData { get; private set; }
        /// <summary>
        /// Prefers the item's own required slot, so a cell holding equipment shows that item's slot
        /// icon even if a different equipmentSlot was configured.
        /// </summary>
        public EquipmentSlotData EquipmentSlot => Equipment != null ? Equipment.RequiredEquipmentSlot : equipmentSlot;
        public bool IsNew { get; private set; }
        public bool IsSlotTypeHighlighted { get; private set; }
        public bool UseAltSlotHighlight { get; private set; }
        public bool IsEmpty => Equipment == null;
        public PriceFlag CurrentPriceFlag { get; private set; }
        public TransactionButton CurrentTransactionButton { get; private set; }
        public PreviewMode CurrentPreviewMode { get; private set; }
        public bool IsLevelRestricted { get; private set; }

        /// <summary>
        /// Set only by ShowPreviewMode; UpdateView leaves it unchanged, so a preview item from an
        /// earlier call stays in effect.
        /// </summary>
        public Equipment PreviewEquipment { get; private set; }
        /// <summary>
        /// Lets callers time follow-up work to the fade-out that PlaySoldAnimation starts.
        /// </summary>
        public float SoldAnimationLength => soldAnimation.DefaultAnimateOutTime;
        public ResourceType EquipmentResourceType => Game.EquipmentResourceType;

        public NavigableButton HoldToSellButton {
            get
            {
                return holdToSellButton;
            }
        }

        /// <summary>
        /// Wires the five extra buttons to the controller callbacks and hides them along with every
        /// optional overlay. Input glyphs are set only when a GameMenuController exists, so a cell
        /// outside that menu still initialises. The hold-to-sell button gets a 0.5 second fill
        /// time.
        /// </summary>
        protected override void Init() {


            buyButton.OnSelected += OnBuyButtonSelected;
            sellButton.OnSelected += OnSellButtonSelected;
            equipButton.OnSelected += OnEquipButtonSelected;
            unequipButton.OnSelected += OnUnequipButtonSelected;
            holdToSellButton.OnSelected += OnHoldToSellButtonSelected;

            buyButton.SetVisible(false);
            sellButton.SetVisible(false);
            equipButton.SetVisible(false);
            unequipButton.SetVisible(false);
            holdToSellButton.SetVisible(false);

            holdToSellButton.FillToSelectTime = 0.5f;

            if (GameMenuController != null) {
                buyButton.ConfigureInputIcon(GameMenuController.InputListener, "QuickAction");
                sellButton.ConfigureInputIcon(GameMenuController.InputListener, "QuickAction");
                equipButton.ConfigureInputIcon(GameMenuController.InputListener, "UIConfirm");
                unequipButton.ConfigureInputIcon(GameMenuController.InputListener, "QuickAction");
                holdToSellButton.ConfigureInputIcon(GameMenuController.InputListener, "SellEquipment");
            }

            unknownItemIndicator.SetActive(false);
            priceRoot.SetActive(false);
            EnablePreviewDisplay(false);
            newItemIndicator.SetActive(false);
            requiredLevelRoot.gameObject.SetActive(false);
            compatibleEquipmentCountText.gameObject.SetActive(false);

            // Must be read before ShowLevelRestricted can grey the background, otherwise the grey
            // would become the colour restored later.
            startingRequiredLevelBGColour = requiredLevelRoot.color;

            base.Init();
        }

        /// <summary>
        /// Order matters: the controller, index, slot and price flag are stored before UpdateView
        /// redraws, because UpdateView's slot and price steps read them. The current transaction
        /// button is left as it was.
        /// </summary>
        public void Configure(EquipmentCellViewState viewState) {
            Configure(viewState.controller, viewState.index, viewState.equipmentSlot);
            Configure(viewState.priceFlag);
            UpdateView(viewState.equipment, viewState.isNew, viewState.isSlotTypeHighlighted, viewState.useAltSlotHighlight, viewState.previewMode);
        }

        /// <summary>
        /// Only stores the values and redraws nothing; call UpdateView or a Show method afterwards
        /// for the change to appear.
        /// </summary>
        public void Configure(IEquipmentCellController controller, int index = -1, EquipmentSlotData equipmentSlot = null) {
            this.controller = controller;
            Index = index;
            this.equipmentSlot = equipmentSlot;
        }

        /// <summary>
        /// Stores the flag only; it is drawn on the next UpdateView or ShowPriceFlag.
        /// </summary>
        public void Configure(PriceFlag priceFlag) {
            CurrentPriceFlag = priceFlag;
        }

        /// <summary>
        /// Stores the choice only; it is drawn on the next UpdateView, Highlight or
        /// ShowTransactionButton.
        /// </summary>
        public void Configure(TransactionButton transactionButton) {
            CurrentTransactionButton = transactionButton;
        }

        /// <summary>
        /// Full redraw from the given state. The preview runs last because EnablePreviewDisplay
        /// overrides the equipment image visibility set earlier. Quality colours are not touched
        /// here, only by the ShowEquipment overloads. Null equipment empties the cell: required
        /// level, new marker, price and transaction buttons are all hidden.
        /// </summary>
        public void UpdateView(Equipment equipment, bool isNew = false, bool isSlotTypeHighlighted = false, bool useAltSlotHighlight = false, PreviewMode previewMode = PreviewMode.None) {
            if (!isInitialized) {
                Init();
            }


            Equipment = equipment;
            EquipmentData = Equipment?.EquipmentData;
            IsNew = isNew;
            IsSlotTypeHighlighted = isSlotTypeHighlighted;
            UseAltSlotHighlight = useAltSlotHighlight;
            CurrentPreviewMode = previewMode;

            UpdateEquipmentImage();
            UpdateSlotTypeImage();
            UpdateSlotTypeHighlight();
            UpdateRequiredLevel();
            UpdateNewIndicatorImage();
            UpdatePriceFlag();
            UpdateTransactionButtons();
            UpdatePreview();
        }

        /// <summary>
        /// Changes only the fallback slot and redraws nothing; the slot icon updates on the next
        /// UpdateView or ShowEquipment.
        /// </summary>
        public void SetEquipmentSlot(EquipmentSlotData slot) {
            if (!isInitialized) {
                Init();
            }

            equipmentSlot = slot;

        }

        /// <summary>
        /// Partial redraw that shows an item without touching flags, price, buttons or preview.
        /// Unlike UpdateView it also recolours the quality backgrounds, and null resets them to
        /// white.
        /// </summary>
        public void ShowEquipment(Equipment equipment) {
            if (!isInitialized) {
                Init();
            }

            Equipment = equipment;
            EquipmentData = Equipment?.EquipmentData;

            UpdateEquipmentImage();
            UpdateSlotTypeImage();
            UpdateRequiredLevel();
            UpdateQuality();
        }

        /// <summary>
        /// Shows item data without an owned instance. Equipment is cleared, so the slot icon falls
        /// back to equipmentSlot in white, the required level is hidden and the quality backgrounds
        /// go white, while the item sprite still comes from the data.
        /// </summary>
        public void ShowEquipment(EquipmentData equipmentData) {
            if (!isInitialized) {
                Init();
            }

            Equipment = null;
            EquipmentData = equipmentData;

            UpdateEquipmentImage();
            UpdateSlotTypeImage();
            UpdateRequiredLevel();
            UpdateQuality();
        }

        /// <summary>
        /// Passing a previewEquipment replaces the cell's picture with that item's sprite while the
        /// overlay shows. With null, only the label changes and the cell's own picture stays.
        /// </summary>
        public void ShowPreviewMode(PreviewMode previewMode, Equipment previewEquipment = null) {
            if (!isInitialized) {
                Init();
            }

            CurrentPreviewMode = previewMode;
            PreviewEquipment = previewEquipment;
            UpdatePreview();
        }

        public void ShowTransactionButton(TransactionButton transactionButton) {
            if (!isInitialized) {
                Init();
            }

            CurrentTransactionButton = transactionButton;
            UpdateTransactionButtons();
        }

        /// <summary>
        /// Works apart from TransactionButton and highlighting: UpdateTransactionButtons leaves
        /// this button alone, so it stays as set here.
        /// </summary>
        public void ShowHoldToSellButton(bool doShow) {
            if (!isInitialized) {
                Init();
            }

            holdToSellButton.SetVisible(doShow);
        }

        public void ShowPriceFlag(PriceFlag priceFlag) {
            if (!isInitialized) {
                Init();
            }

            CurrentPriceFlag = priceFlag;
            UpdatePriceFlag();
        }

        public void ShowSlotHighlight(bool isSlotTypeHighlighted = false, bool useAltSlotHighlight = false) {
            if (!isInitialized) {
                Init();
            }

            IsSlotTypeHighlighted = isSlotTypeHighlighted;
            UseAltSlotHighlight = useAltSlotHighlight;
            UpdateSlotTypeHighlight();
        }

        public void ShowIsNewIndicator(bool isNew) {
            if (!isInitialized) {
                Init();
            }

            IsNew = isNew;
            UpdateNewIndicatorImage();
        }

        /// <summary>
        /// Does not run Init, so if it is called before Init, the later Init hides the marker
        /// again.
        /// </summary>
        public void ShowUnknownItemIndicator(bool doShow) {
            showUnknownItemIndicator = doShow;
            unknownItemIndicator.SetActive(doShow);
        }

        /// <summary>
        /// Greys the required-level background when restricted and restores the colour captured in
        /// Init otherwise.
        /// </summary>
        public void ShowLevelRestricted(bool isRestricted) {
            IsLevelRestricted = isRestricted;
            requiredLevelRoot.color = IsLevelRestricted ? Color.grey : startingRequiredLevelBGColour;
        }

        /// <summary>
        /// A count of zero or less hides the label even when doShow is true; for example doShow
        /// true with count 0 stays hidden, while count 3 shows "3".
        /// </summary>
        public void ShowCompatibleEquipmentCount(bool doShow, int count) {
            compatibleEquipmentCountText.gameObject.SetActive(doShow && count > 0);
            compatibleEquipmentCountText.text = Tools.GetPooledStringFromInt(count);
        }

        /// <summary>
        /// Picks the first selectable button in the order unequip, equip, buy, sell. Hold-to-sell
        /// is never chosen, and nothing happens if none is selectable.
        /// </summary>
        public void SelectActiveTransactionButton() {
            if (unequipButton.IsSelectable) {
                unequipButton.Select(true);
            } else if (equipButton.IsSelectable) {
                equipButton.Select(true);
            } else if (buyButton.IsSelectable) {
                buyButton.Select(true);
            } else if (sellButton.IsSelectable) {
                sellButton.Select(true);
            }
        }

        /// <summary>
        /// Hiding the panel with zero time before showing it restarts the entry animation even when
        /// the panel is already visible.
        /// </summary>
        public void PlaySuccessfulEquipAnimation() {
            if (!isInitialized) {
                Init();
            }

            if (successfulEquipAnimation != null) {
                successfulEquipAnimation.SetVisible(false, 0f);
                successfulEquipAnimation.SetVisible(true);
            }
        }

        /// <summary>
        /// The reverse of the equip animation: the panel snaps visible, then animates out, and
        /// SoldAnimationLength reports that panel's default out time.
        /// </summary>
        public void PlaySoldAnimation() {
            if (!isInitialized) {
                Init();
            }

            if (soldAnimation != null) {
                soldAnimation.SetVisible(true, 0f);
                soldAnimation.SetVisible(false);
            }
        }

        /// <summary>
        /// Leaves the sold panel shown at once with no animation; unlike the Play methods it does
        /// not run Init.
        /// </summary>
        public void ResetSoldAnimation() {
            if (soldAnimation != null) {
                soldAnimation.SetVisible(true, 0f);
            }
        }

        public EquipmentCellViewState GetCurrentViewState() {
            return new EquipmentCellViewState(this);
        }

        /// <summary>
        /// The controller is told after the base call so it sees the new IsHighlighted. The
        /// transaction buttons are then refreshed because they only appear on a highlighted cell.
        /// </summary>
        public override void Highlight(bool doHighlight) {
            base.Highlight(doHighlight);

            if (controller != null && IsHighlightable) {
                controller.EquipmentCellHighlighted(this, IsHighlighted);
            }

            UpdateTransactionButtons();
        }

        /// <summary>
        /// Forwarded only while IsSelectable is true, passing the IsSelected value left by the base
        /// call.
        /// </summary>
        public override void Select(bool doSelect) {
            base.Select(doSelect);

            if (controller != null && IsSelectable) {
                controller.EquipmentCellSelected(this, IsSelected);
            }
        }

        /// <summary>
        /// Forwarded only while IsSelectable is true, like Select.
        /// </summary>
        public override void AlternateSelect() {
            base.AlternateSelect();

            if (controller != null && IsSelectable) {
                controller.EquipmentCellAlternateSelected(this);
            }
        }

        /// <summary>
        /// A disabled cell shows its item as a black silhouette; enabling it restores the untinted
        /// sprite.
        /// </summary>
        public override void SetEnabled(bool doEnable) {
            base.SetEnabled(doEnable);
            equipmentImage.color = IsEnabled ? Color.white : Color.black;
        }

        /// <summary>
        /// Hides the picture when there is no data or the atlas has no sprite for it. During
        /// UpdateView this visibility can still be overridden by EnablePreviewDisplay.
        /// </summary>
        void UpdateEquipmentImage() {

            if (EquipmentData == null) {
                equipmentImage.enabled = false;
                return;
            }

            Sprite equipmentSprite = GameController.UIAtlasController.GetEquipmentSprite(EquipmentData.sprite);

            if (equipmentSprite != null) {
                equipmentImage.sprite = equipmentSprite;
                equipmentImage.enabled = true;
            } else {
                equipmentImage.enabled = false;
            }
        }

        /// <summary>
        /// Shows the slot icon when an item or a fallback slot exists and the atlas finds its
        /// sprite. An item tints the icon with its quality colour, while a bare slot stays white.
        /// </summary>
        void UpdateSlotTypeImage() {

            if (Equipment != null || equipmentSlot != null) {
                Sprite equipmentSlotSprite = GameController.UIAtlasController.GetEquipmentSlotSprite(EquipmentSlot.sprite);

                if (equipmentSlotSprite != null) {
                    slotTypeImage.sprite = equipmentSlotSprite;
                    slotTypeImage.color = Equipment != null ? Equipment.QualityColor : Color.white;
                    slotTypeImage.enabled = true;
                    return;
                }
            }

            slotTypeImage.enabled = false;
        }

        /// <summary>
        /// At most one of the two images is on: the alt image when UseAltSlotHighlight is set, the
        /// normal one otherwise, and neither unless the cell is highlighted.
        /// </summary>
        void UpdateSlotTypeHighlight() {
            slotTypeHighlightImage.enabled = IsSlotTypeHighlighted && !UseAltSlotHighlight;
            slotTypeAltHighlightImage.enabled = IsSlotTypeHighlighted && UseAltSlotHighlight;
        }

        /// <summary>
        /// Needs an owned Equipment; data shown through ShowEquipment(EquipmentData) leaves the
        /// required level hidden.
        /// </summary>
        void UpdateRequiredLevel() {
            if (Equipment == null) {
                requiredLevelRoot.gameObject.SetActive(false);
                return;
            }

            requiredLevelText.text = Equipment.EquipmentData.requiredLevel.ToString();
            requiredLevelRoot.gameObject.SetActive(true);
        }

        void UpdateQuality() {
            if (Equipment == null) {
                cellBG.color = Color.white;
                qualityBG.color = Color.white;
                levelNumberQualityBG.color = Color.white;
                return;
            }

            cellBG.color = Equipment.QualityColor;
            qualityBG.color = Equipment.QualityColor;
            levelNumberQualityBG.color = Equipment.QualityColor;
        }

        /// <summary>
        /// The marker only appears on a cell holding equipment, whatever IsNew says.
        /// </summary>
        void UpdateNewIndicatorImage() {
            if (Equipment == null) {
                newItemIndicator.SetActive(false);
                return;
            }

            newItemIndicator.SetActive(IsNew);
        }

        /// <summary>
        /// With NewSalePrice the text is EquipmentResourceValue; with ResalePrice or None it is
        /// EquipmentResaleValue, though None hides the root. The optional currency icon uses the
        /// game's equipment resource type and hides itself when the atlas returns no sprite.
        /// </summary>
        void UpdatePriceFlag() {
            if (Equipment == null) {
                priceRoot.SetActive(false);
                return;
            }

            priceRoot.SetActive(CurrentPriceFlag != PriceFlag.None);
            priceText.text = Tools.GetPooledStringFromInt(CurrentPriceFlag == PriceFlag.NewSalePrice ? Equipment.EquipmentResourceValue : Equipment.EquipmentResaleValue);

            if (priceCurrencyIcon != null) {
                priceCurrencyIcon.sprite = GameController.UIAtlasController.GetResourceSprite(Game.EquipmentResourceType.Icon);
                priceCurrencyIcon.color = Game.EquipmentResourceType.Colour;
                priceCurrencyIcon.gameObject.SetActive(priceCurrencyIcon.sprite != null);
            }
        }

        /// <summary>
        /// All four stay hidden unless there is equipment, a chosen button and the cell is
        /// highlighted; then only the matching one shows. Hold-to-sell is not touched here.
        /// </summary>
        void UpdateTransactionButtons() {
            if (Equipment == null || CurrentTransactionButton == TransactionButton.None || !IsHighlighted) {
                buyButton.SetVisible(false);
                sellButton.SetVisible(false);
                equipButton.SetVisible(false);
                unequipButton.SetVisible(false);
                return;
            }

            buyButton.SetVisible(CurrentTransactionButton == TransactionButton.Buy);
            sellButton.SetVisible(CurrentTransactionButton == TransactionButton.Sell);
            equipButton.SetVisible(CurrentTransactionButton == TransactionButton.Equip);
            unequipButton.SetVisible(CurrentTransactionButton == TransactionButton.Unequip);
        }

        /// <summary>
        /// Each mode other than None turns the overlay on and then shows exactly one label through
        /// EnableOneLabel.
        /// </summary>
        void UpdatePreview() {
            if (CurrentPreviewMode == PreviewMode.None) {
                EnablePreviewDisplay(false);
                return;
            }

            EnablePreviewDisplay(true);

            switch (CurrentPreviewMode) {
                case PreviewMode.EquipPreview:
                    EnableOneLabel(equipLabel);
                    break;
                case PreviewMode.UnequipPreview:
                    EnableOneLabel(unequipLabel);
                    break;
                case PreviewMode.SwapEquipPreview:
                    EnableOneLabel(swapEquipLabel);
                    break;
                case PreviewMode.BuyPreview:
                    EnableOneLabel(buyLabel);
                    break;
                case PreviewMode.SellPreview:
                    EnableOneLabel(sellLabel);
                    break;
                case PreviewMode.BuyAndEquipPreview:
                    EnableOneLabel(buyAndEquipLabel);
                    break;
                case PreviewMode.SellAndEquipPreview:
                    EnableOneLabel(sellAndEquipLabel);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// With no preview item, the cell's own picture shows whenever it holds equipment, whatever
        /// the overlay state. With a preview item the pictures swap: the preview sprite shows while
        /// the overlay is enabled and the cell's own picture otherwise. The preview sprite is
        /// cleared on disable.
        /// </summary>
        void EnablePreviewDisplay(bool doEnable) {

            equipmentPreviewRoot.SetActive(doEnable);

            if (PreviewEquipment == null) {
                equipmentImage.enabled = Equipment != null;
                previewImage.enabled = false;
            } else {
                equipmentImage.enabled = !doEnable;
                previewImage.sprite = doEnable ? GameController.UIAtlasController.GetEquipmentSprite(PreviewEquipment.EquipmentData.sprite) : null;
                previewImage.enabled = doEnable;
            }
        }

        /// <summary>
        /// Comparing each label with the argument turns on exactly the matching one, so switching
        /// modes never leaves two labels visible. On any non-keyboard scheme every glyph gets the
        /// UIConfirm sprite, but only the active label's glyph is shown; with keyboard and mouse
        /// all glyphs are hidden.
        /// </summary>
        void EnableOneLabel(GameObject label) {
            equipLabel.SetActive(label == equipLabel);
            unequipLabel.SetActive(label == unequipLabel);
            swapEquipLabel.SetActive(label == swapEquipLabel);
            buyLabel.SetActive(label == buyLabel);
            sellLabel.SetActive(label == sellLabel);
            buyAndEquipLabel.SetActive(label == buyAndEquipLabel);
            sellAndEquipLabel.SetActive(label == sellAndEquipLabel);

            if (GameMenuController.InputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse) {

                Sprite buttonSprite = GameMenuController.InputListener.GetPlatformSpriteForInputAction("UIConfirm", false);

                equipLabelControllerImage.sprite = buttonSprite;
                unequipLabelControllerImage.sprite = buttonSprite;
                swapEquipLabelControllerImage.sprite = buttonSprite;
                buyLabelControllerImage.sprite = buttonSprite;
                sellLabelControllerImage.sprite = buttonSprite;
                buyAndEquipLabelControllerImage.sprite = buttonSprite;
                sellAndEquipLabelControllerImage.sprite = buttonSprite;

                equipLabelControllerImage.gameObject.SetActive(label == equipLabel);
                unequipLabelControllerImage.gameObject.SetActive(label == unequipLabel);
                swapEquipLabelControllerImage.gameObject.SetActive(label == swapEquipLabel);
                buyLabelControllerImage.gameObject.SetActive(label == buyLabel);
                sellLabelControllerImage.gameObject.SetActive(label == sellLabel);
                buyAndEquipLabelControllerImage.gameObject.SetActive(label == buyAndEquipLabel);
                sellAndEquipLabelControllerImage.gameObject.SetActive(label == sellAndEquipLabel);

            } else {
                equipLabelControllerImage.gameObject.SetActive(false);
                unequipLabelControllerImage.gameObject.SetActive(false);
                swapEquipLabelControllerImage.gameObject.SetActive(false);
                buyLabelControllerImage.gameObject.SetActive(false);
                sellLabelControllerImage.gameObject.SetActive(false);
                buyAndEquipLabelControllerImage.gameObject.SetActive(false);
                sellAndEquipLabelControllerImage.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// Reacts only to selection, not deselection; the same pattern holds for each button
        /// handler below.
        /// </summary>
        void OnBuyButtonSelected(NavigableButton button, bool isSelected) {
            if (controller != null && isSelected) {
                controller.BuyFromEquipmentCell(this);
            }
        }

        void OnSellButtonSelected(NavigableButton button, bool isSelected) {
            if (controller != null && isSelected) {
                controller.SellFromEquipmentCell(this);
            }
        }

        void OnEquipButtonSelected(NavigableButton button, bool isSelected) {
            if (controller != null && isSelected) {
                controller.EquipFromEquipmentCell(this);
            }
        }

        void OnUnequipButtonSelected(NavigableButton button, bool isSelected) {
            if (controller != null && isSelected) {
                controller.UnequipFromEquipmentCell(this);
            }
        }

        /// <summary>
        /// Uses the same controller call as the sell button, so both paths sell in the same way.
        /// </summary>
        void OnHoldToSellButtonSelected(NavigableButton button, bool isSelected) {
            if (controller != null && isSelected) {
                controller.SellFromEquipmentCell(this);
            }
        }

        /// <summary>
        /// Holds what Configure(viewState) needs to rebuild a cell. It reads the private
        /// equipmentSlot field rather than EquipmentSlot, so the fallback slot survives while
        /// equipment is shown. PreviewEquipment, the transaction button and the level restriction
        /// are not captured.
        /// </summary>
        public class EquipmentCellViewState {
            public IEquipmentCellController controller;
            public Equipment equipment;
            public EquipmentSlotData equipmentSlot;
            public bool isNew;
            public bool isSlotTypeHighlighted;
            public bool useAltSlotHighlight;
            public PriceFlag priceFlag;
            public PreviewMode previewMode;
            public bool showUnknownItemIndicator;
            public bool IsEmpty => equipment == null;
            public int index = -1;

            public EquipmentCellViewState(EquipmentCell cell) {
                controller = cell.controller;
                index = cell.Index;
                equipment = cell.Equipment;
                equipmentSlot = cell.equipmentSlot;
                isNew = cell.IsNew;
                isSlotTypeHighlighted = cell.IsSlotTypeHighlighted;
                useAltSlotHighlight = cell.UseAltSlotHighlight;
                priceFlag = cell.CurrentPriceFlag;
                previewMode = cell.CurrentPreviewMode;
                showUnknownItemIndicator = cell.showUnknownItemIndicator;
            }
        }
    }
}
