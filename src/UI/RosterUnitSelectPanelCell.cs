/*
 * Drives one cell of the roster unit-select panel: it shows a unit's portrait, level,
 * equipment-slot markers, sale price, death state and level-up notice, plus the extra visuals
 * needed while units are being repositioned or recruited. The owning RosterUnitSelectPanel must
 * pass itself and the cell's index through Configure before UpdateView runs, because every refresh
 * reads the controller's CurrentMode. UpdateView stores the new data, clears all mode-specific
 * visuals, then runs the view updaters in a fixed order. Select, Highlight and the recruit/dismiss
 * buttons report back to the controller with the cell's index or the cell itself.
 */
using DG.Tweening;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// A navigable button whose selection and highlight events are passed to the owning panel,
    /// identified by Index.
    /// </summary>
    public class RosterUnitSelectPanelCell : NavigableButton
    {
        public enum PriceFlag
        {
            None,
            NewSalePrice
        }

        public enum TransactionButton
        {
            None,
            Recruit,
            Dismiss
        }

        [Header("Unit Select Cell")]
        [SerializeField] private Image portraitImage;
        /// <summary>
        /// Fills in the portrait for the live unit. Its image is portraitImage, which is shown or
        /// hidden around it.
        /// </summary>
        [SerializeField] private UnitPortrait unitPortrait;
        [SerializeField] private GameObject unitLevelRoot;
        [SerializeField] private TextMeshProUGUI unitLevel;

        [Header("Reposition Mode")]
        [SerializeField] private Image ghostPortraitImage;
        /// <summary>
        /// Shows unitToReposition on an empty cell while in the reposition or recruit modes.
        /// </summary>
        [SerializeField] private UnitPortrait ghostUnitPortrait;
        [SerializeField] private GameObject swapLabel;
        /// <summary>
        /// Holds the platform glyph for the "UIConfirm" action. It is only shown for non-keyboard
        /// input schemes.
        /// </summary>
        [SerializeField] private Image swapLabelControllerImage;

        [Header("Equipment Slot")]
        [SerializeField] private Image slotTypeImage;
        [SerializeField] private Image slotTypeHighlightImage;
        [SerializeField] private Image secondSlotTypeImage;
        [SerializeField] private Image secondSlotTypeHighlightImage;

        [Header("Recruit")]
        [SerializeField] private NavigableButton recruitButton;
        [SerializeField] private Image recruitButtonControllerImage;
        [SerializeField] private GameObject recruitLabel;
        [SerializeField] private Image recruitLabelControllerImage;
        [SerializeField] private GameObject priceRoot;
        [SerializeField] private TextMeshProUGUI priceText;

        [Header("Dismiss")]
        [SerializeField] private NavigableButton dismissButton;
        [SerializeField] private Image dismissButtonControllerImage;

        [Header("Level Up")]
        [SerializeField] private GameObject levelUpNotificationRoot;
        [SerializeField] private Image levelUpNotificationArrow1;
        [SerializeField] private Image levelUpNotificationArrow2;
        [SerializeField] private Image levelUpNotificationArrow3;

        [Header("State")]
        [SerializeField] private AnimatingPanel deadIndicator;

        public int Index { get { return index; } }
        /// <summary>
        /// True after UpdateView is given a null unit, including when that call also deactivates
        /// the cell.
        /// </summary>
        public bool IsEmpty { get { return unit == null; } }

        public Unit Unit { get { return unit; } }
        public Unit UnitToReposition { get { return unitToReposition; } }
        public EquipmentSlotData HighlightedEquipmentSlot { get { return highlightedEquipmentSlot; } }
        public EquipmentSlotData SecondHighlightedEquipmentSlot { get { return secondHighlightedEquipmentSlot; } }
        public PriceFlag CurrentPriceFlag { get { return priceFlag; } }
        public TransactionButton CurrentTransactionButton { get { return transactionButton; } }

        /// <summary>
        /// Set by Configure(controller, index). UpdateView and UpdateLevelUpNotification read its
        /// CurrentMode without a null check, so it must be assigned first.
        /// </summary>
        private RosterUnitSelectPanel controller;
        private int index;
        private Unit unit;
        /// <summary>
        /// The unit being moved or offered for recruitment. It is drawn as a ghost on empty cells
        /// and used as the fallback source for the price.
        /// </summary>
        private Unit unitToReposition;
        private EquipmentSlotData highlightedEquipmentSlot;
        private EquipmentSlotData secondHighlightedEquipmentSlot;
        private PriceFlag priceFlag = PriceFlag.None;
        private TransactionButton transactionButton = TransactionButton.None;
        private bool configureForLevelUp;
        private Sequence levelUpNotificationSequence;
        /// <summary>
        /// While this is null, no controller glyph is shown next to the swap or recruit labels.
        /// </summary>
        private GameInputListener myInputListener;

        /// <summary>
        /// Builds the reusable, endlessly looping arrow animation once, before base initialisation.
        /// With all three arrows present, one loop lasts 0.1 + 3×0.2 + 0.1 + 3×0.2 + 0.8 = 2.2
        /// seconds. Each missing arrow drops its fade-in and fade-out, which shortens the loop by
        /// 0.4 s.
        /// </summary>
        protected override void Init()
        {
            DisableAllModeSpecificComponents();
            recruitButton.OnSelected += OnRecruitButtonSelected;
            dismissButton.OnSelected += OnDismissButtonSelected;

            float duration = 0.2f;

            levelUpNotificationSequence = DOTween.Sequence();
            // Auto-kill is off so that the sequence survives completion and can be replayed
            // instead of being rebuilt.
            levelUpNotificationSequence.SetAutoKill(false);
            // Resets all arrows to transparent at the start of each loop, so every pass fades in
            // from zero whatever state the last pass left.
            levelUpNotificationSequence.AppendCallback(() =>
            {
                if (levelUpNotificationArrow1 != null)
                {
                    levelUpNotificationArrow1.color = new Color(levelUpNotificationArrow1.color.r, levelUpNotificationArrow1.color.g, levelUpNotificationArrow1.color.b, 0.0f);
                }

                if (levelUpNotificationArrow2 != null)
                {
                    levelUpNotificationArrow2.color = new Color(levelUpNotificationArrow2.color.r, levelUpNotificationArrow2.color.g, levelUpNotificationArrow2.color.b, 0.0f);
                }

                if (levelUpNotificationArrow3 != null)
                {
                    levelUpNotificationArrow3.color = new Color(levelUpNotificationArrow3.color.r, levelUpNotificationArrow3.color.g, levelUpNotificationArrow3.color.b, 0.0f);
                }
            });

            levelUpNotificationSequence.AppendInterval(0.1f);

            // The appended fades play one after another, so the arrows light up in turn from 1 to
            // 3, and later fade out in the same order.
            if (levelUpNotificationArrow1 != null)
            {
                levelUpNotificationSequence.Append(levelUpNotificationArrow1.DOFade(1.0f, duration).SetEase(Ease.Linear));
            }

            if (levelUpNotificationArrow2 != null)
            {
                levelUpNotificationSequence.Append(levelUpNotificationArrow2.DOFade(1.0f, duration).SetEase(Ease.Linear));
            }

            if (levelUpNotificationArrow3 != null)
            {
                levelUpNotificationSequence.Append(levelUpNotificationArrow3.DOFade(1.0f, duration).SetEase(Ease.Linear));
            }

            levelUpNotificationSequence.AppendInterval(0.1f);

            if (levelUpNotificationArrow1 != null)
            {
                levelUpNotificationSequence.Append(levelUpNotificationArrow1.DOFade(0.0f, duration).SetEase(Ease.Linear));
            }

            if (levelUpNotificationArrow2 != null)
            {
                levelUpNotificationSequence.Append(levelUpNotificationArrow2.DOFade(0.0f, duration).SetEase(Ease.Linear));
            }

            if (levelUpNotificationArrow3 != null)
            {
                levelUpNotificationSequence.Append(levelUpNotificationArrow3.DOFade(0.0f, duration).SetEase(Ease.Linear));
            }

            levelUpNotificationSequence.AppendInterval(0.8f);
            // A loop count of -1 repeats the sequence forever.
            levelUpNotificationSequence.SetLoops(-1);

            base.Init();
        }

        /// <summary>
        /// Must be called before the first UpdateView. The index is what Select and Highlight pass
        /// back to the controller.
        /// </summary>
        public void Configure(RosterUnitSelectPanel controller, int index)
        {
            this.controller = controller;
            this.index = index;
        }

        /// <summary>
        /// Only stored here. It takes effect on the next UpdateView, through UpdatePriceFlag.
        /// </summary>
        public void Configure(PriceFlag priceFlag)
        {
            this.priceFlag = priceFlag;
        }

        public void Configure(TransactionButton transactionButton)
        {
            this.transactionButton = transactionButton;
        }

        /// <summary>
        /// Supplies the source of the current input scheme and the platform button sprites used for
        /// the controller glyphs.
        /// </summary>
        public void Configure(GameInputListener inputListener)
        {
            this.myInputListener = inputListener;
        }

        /// <summary>
        /// Only stored here. UpdateLevelUpNotification reads it on the next UpdateView.
        /// </summary>
        public void ConfigureForLevelUp(bool configureForLevelUp)
        {
            this.configureForLevelUp = configureForLevelUp;
        }

        /// <summary>
        /// A local scale of -1 on the X axis flips the live portrait and the ghost portrait
        /// horizontally together, so both face the same way.
        /// </summary>
        public void MirrorImage(bool doMirror)
        {
            // Mirror the scale of the image on the X axis
            float yScale = doMirror ? -1.0f : 1.0f;
            portraitImage.transform.localScale = new Vector3(yScale, 1, 1);
            ghostPortraitImage.transform.localScale = new Vector3(yScale, 1, 1);
        }

        /// <summary>
        /// Every argument defaults to null, so calling UpdateView with no arguments clears the
        /// cell. Initialisation is lazy because this can run before the base class has initialised.
        /// </summary>
        public void UpdateView(Unit unit = null, Unit unitToReposition = null, EquipmentSlotData highlightedEquipmentSlot = null, EquipmentSlotData secondHighlightedEquipmentSlot = null)
        {
            if (!isInitialized)
                Init();

            // All four fields are stored before any early return, so the accessors reflect this
            // call even when the cell ends up hidden.
            this.unit = unit;
            this.unitToReposition = unitToReposition;
            this.highlightedEquipmentSlot = highlightedEquipmentSlot;
            this.secondHighlightedEquipmentSlot = secondHighlightedEquipmentSlot;

            // An empty cell is hidden only in the roster-select, equipment-selected and disabled
            // modes. In other modes, such as reposition or recruit, it stays active so it can show
            // a ghost portrait or recruit label.
            if (unit == null)
            {
                if (controller.CurrentMode == RosterUnitSelectPanel.Mode.RosterSelect ||
                    controller.CurrentMode == RosterUnitSelectPanel.Mode.EquipmentSelected ||
                    controller.CurrentMode == RosterUnitSelectPanel.Mode.Disabled)
                {
                    gameObject.SetActive(false);
                    return;
                }
            }

            gameObject.SetActive(true);

            // Everything optional is turned off first. Each updater then only switches on what the
            // current mode and data need, because the reposition and recruit updaters never hide
            // anything outside their own mode.
            DisableAllModeSpecificComponents();

            UpdatePortrait();
            UpdateUnitLevel();
            UpdateRepositionModeView(controller.CurrentMode);
            UpdateNewRecruitView(controller.CurrentMode);
            UpdateSlotTypeImage();
            UpdateSecondSlotTypeImage();
            UpdatePriceFlag();
            UpdateTransactionButtons();
            // UpdateState must run after this, because it may re-enable the notice root for a dead
            // unit whose revival is affordable.
            UpdateLevelUpNotification();
            UpdateState();
        }

        /// <summary>
        /// Hides the dead marker only if it is showing and the stored unit now has health above
        /// zero. Nothing else in the cell is refreshed.
        /// </summary>
        public void RefreshForRevival()
        {
            if (deadIndicator.IsVisible && unit != null && unit.CurrentHealth > 0)
                deadIndicator.SetVisible(false);
        }

        /// <summary>
        /// The portrait object is shown only for a live unit. When the cell is empty, the
        /// portrait's previous content is left in place but hidden.
        /// </summary>
        private void UpdatePortrait()
        {
            if (portraitImage == null)
                return;

            portraitImage.gameObject.SetActive(unit != null);

            if (unit != null)
            {
                unitPortrait.SetPortrait(unit);
            }
        }

        private void UpdateUnitLevel()
        {
            if (unitLevel == null)
                return;

            // When the unit is null, the old text is kept but its root is hidden.
            if (unit != null)
            {
                unitLevel.text = unit.CurrentLevel.ToString();
            }

            unitLevelRoot.SetActive(unit != null);
        }

        /// <summary>
        /// Does nothing outside reposition mode, where the earlier reset has already hidden these
        /// items.
        /// </summary>
        private void UpdateRepositionModeView(RosterUnitSelectPanel.Mode mode)
        {
            if (mode == RosterUnitSelectPanel.Mode.RepositionUnits)
            {
                // Empty slot
                if (unit == null && unitToReposition != null)
                {
                    ghostUnitPortrait.SetPortrait(unitToReposition);

                    ghostPortraitImage.gameObject.SetActive(true);
                }
                else
                {
                    ghostPortraitImage.gameObject.SetActive(false);
                }

                // The swap label appears only when the cell holds a different unit from the one
                // being moved. Hovering the moved unit's own cell shows nothing.
                swapLabel.SetActive(unit != null && unitToReposition != null && unit != unitToReposition);

                if (myInputListener != null && myInputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    Sprite sprite = myInputListener.GetPlatformSpriteForInputAction("UIConfirm", false);

                    swapLabelControllerImage.sprite = sprite;
                    // The glyph follows the swap label, so it stays hidden whenever there is
                    // nothing to swap.
                    swapLabelControllerImage.gameObject.SetActive(swapLabel.activeSelf);
                }
                else
                {
                    swapLabelControllerImage.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Visuals appear only for an empty cell with a candidate. Every other case relies on the
        /// reset done in UpdateView.
        /// </summary>
        private void UpdateNewRecruitView(RosterUnitSelectPanel.Mode mode)
        {
            if (mode == RosterUnitSelectPanel.Mode.RecruitUnit || mode == RosterUnitSelectPanel.Mode.RecruitUnitEnableAllCells)
            {
                // Empty slot
                if (unit == null && unitToReposition != null)
                {
                    ghostUnitPortrait.SetPortrait(unitToReposition);

                    ghostPortraitImage.gameObject.SetActive(true);

                    recruitLabel.SetActive(true);

                    if (myInputListener != null && myInputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                    {
                        Sprite sprite = myInputListener.GetPlatformSpriteForInputAction("UIConfirm", false);

                        recruitLabelControllerImage.sprite = sprite;
                        recruitLabelControllerImage.gameObject.SetActive(recruitLabel.activeSelf);
                    }
                    else
                    {
                        recruitLabelControllerImage.gameObject.SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// Compares the level-up cost in the skill resource with the player's stock of that
        /// resource. For example, a cost of 3 with 5 held shows the notice, provided level-up
        /// display is configured, the mode is roster-select or equipment-selected, the unit is
        /// below maximum level and alive. A cost of 6 with 5 held hides it.
        /// </summary>
        private void UpdateLevelUpNotification()
        {
            if (unit != null)
            {
                ResourceCollection abilityPointCost = Game.GetResourceCostForUnitLevelUp(unit);
                ResourceType skillResourceType = Game.SkillResourceType;
                int cost = abilityPointCost[skillResourceType];
                int playerResources = Game.PlayerResources[skillResourceType];

                if (controller.CurrentMode == RosterUnitSelectPanel.Mode.RosterSelect || controller.CurrentMode == RosterUnitSelectPanel.Mode.EquipmentSelected)
                {
                    if (configureForLevelUp && unit.CurrentLevel != unit.MaximumLevel && playerResources >= cost && unit.CurrentHealth > 0)
                    {
                        levelUpNotificationRoot.SetActive(true);
                    }
                    else
                    {
                        levelUpNotificationRoot.SetActive(false);
                    }
                }
                else
                {
                    levelUpNotificationRoot.SetActive(false);
                }
            }
            else
            {
                levelUpNotificationRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Sets the dead marker instantly. For a unit at zero or negative health, it also raises
        /// the notice root when the player's resources cover the revival cost.
        /// </summary>
        private void UpdateState()
        {
            if (unit != null)
                deadIndicator.SetVisible(unit.CurrentHealth <= 0.0f, 0.0f);
            else
                deadIndicator.SetVisible(false, 0.0f);

            if (unit != null && unit.CurrentHealth <= 0)
            {
                if (Game.PlayerResources >= Game.GetResourceCostForUnitRevival(unit))
                    levelUpNotificationRoot.SetActive(true);
            }
        }

        /// <summary>
        /// A marker appears only when the highlighted slot is one of this unit's equipment slots
        /// and the atlas returns a sprite for it. Otherwise the image and its highlight are both
        /// disabled.
        /// </summary>
        private void UpdateSlotTypeImage()
        {
            if (highlightedEquipmentSlot != null && unit != null && unit.EquipmentSlots.Contains(highlightedEquipmentSlot))
            {
                Sprite sprite = GameController.UIAtlasController.GetEquipmentSlotSprite(highlightedEquipmentSlot.sprite);

                if (sprite != null)
                {
                    slotTypeImage.sprite = sprite;
                    slotTypeImage.enabled = true;
                    slotTypeHighlightImage.enabled = true;
                }
                else
                {
                    slotTypeImage.enabled = false;
                    slotTypeHighlightImage.enabled = false;
                }
            }
            else
            {
                slotTypeImage.enabled = false;
                slotTypeHighlightImage.enabled = false;
            }
        }

        /// <summary>
        /// Mirrors UpdateSlotTypeImage for the second highlighted slot, using the second pair of
        /// images.
        /// </summary>
        private void UpdateSecondSlotTypeImage()
        {
            if (secondHighlightedEquipmentSlot != null && unit != null && unit.EquipmentSlots.Contains(secondHighlightedEquipmentSlot))
            {
                Sprite sprite = GameController.UIAtlasController.GetEquipmentSlotSprite(secondHighlightedEquipmentSlot.sprite);

                if (sprite != null)
                {
                    secondSlotTypeImage.sprite = sprite;
                    secondSlotTypeImage.enabled = true;
                    secondSlotTypeHighlightImage.enabled = true;
                }
                else
                {
                    secondSlotTypeImage.enabled = false;
                    secondSlotTypeHighlightImage.enabled = false;
                }
            }
            else
            {
                secondSlotTypeImage.enabled = false;
                secondSlotTypeHighlightImage.enabled = false;
            }
        }

        /// <summary>
        /// The price is shown only with the NewSalePrice flag and at least one unit. The live
        /// unit's value takes priority over the value of the unit being repositioned.
        /// </summary>
        private void UpdatePriceFlag()
        {
            if (unit == null && unitToReposition == null)
            {
                priceRoot.SetActive(false);
                return;
            }

            if (priceFlag == PriceFlag.NewSalePrice)
            {
                if (unit != null)
                {
                    priceText.text = Tools.GetPooledStringFromInt(unit.UnitResourceValue);
                }
                else if (unitToReposition != null)
                {
                    priceText.text = Tools.GetPooledStringFromInt(unitToReposition.UnitResourceValue);
                }

                priceRoot.SetActive(true);
            }
            else
            {
                priceRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Hides both transaction buttons on every call. Highlight calls it too, so hovering the
        /// cell also hides them.
        /// </summary>
        private void UpdateTransactionButtons()
        {
            recruitButton.gameObject.SetActive(false);
            dismissButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Resets every optional visual except the level-up root and the dead marker. Those two are
        /// always set explicitly by their own updaters.
        /// </summary>
        private void DisableAllModeSpecificComponents()
        {
            ghostPortraitImage.gameObject.SetActive(false);
            swapLabel.SetActive(false);
            swapLabelControllerImage.gameObject.SetActive(false);
            slotTypeImage.enabled = false;
            slotTypeHighlightImage.enabled = false;
            secondSlotTypeImage.enabled = false;
            secondSlotTypeHighlightImage.enabled = false;
            recruitButton.gameObject.SetActive(false);
            recruitButtonControllerImage.gameObject.SetActive(false);
            recruitLabel.SetActive(false);
            recruitLabelControllerImage.gameObject.SetActive(false);
            dismissButton.gameObject.SetActive(false);
            dismissButtonControllerImage.gameObject.SetActive(false);
            priceRoot.SetActive(false);
        }

        /// <summary>
        /// Asks the controller to recruit into this cell only while the recruit button can be
        /// selected. The isSelected flag is not consulted.
        /// </summary>
        private void OnRecruitButtonSelected(NavigableButton button, bool isSelected)
        {
            if (controller != null && recruitButton.IsSelectable)
                controller.RecruitFromCell(this);
        }

        private void OnDismissButtonSelected(NavigableButton button, bool isSelected)
        {
            if (controller != null && dismissButton.IsSelectable)
                controller.DismissFromCell(this);
        }

        /// <summary>
        /// Base selection runs first, so IsSelected already holds the new state when it is passed
        /// to the controller with this cell's index.
        /// </summary>
        public override void Select(bool doSelect)
        {
            base.Select(doSelect);

            if (controller != null && IsSelectable)
                controller.SelectIndex(index, IsSelected);
        }

        /// <summary>
        /// The controller receives the requested highlight state, not the result, and only if the
        /// cell is highlightable.
        /// </summary>
        public override void Highlight(bool doHighlight)
        {
            base.Highlight(doHighlight);

            if (controller != null && IsHighlightable)
                controller.HoverUnit(index, doHighlight);

            UpdateTransactionButtons();
        }
    }
}
