/*
 * Shows one purchasable meta unlock as a highlightable, navigable cell with its name, description,
 * optional equipment details, cost and locked or purchased state. A parent sets the unlock data
 * and a controller, then calls UpdateView, which reads unlock, purchase and affordability state
 * from Game and sets which parts are shown. Highlight shows the details and the unlock button.
 * Selecting that inner button is forwarded to the controller. A hold-to-unlock fill and its
 * looping sound are driven from outside through SetUnlockFillAmount, and DoPlayUnlockAnimation can
 * be yielded on to wait until the unlock flash has finished.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI {
    public class MetaPurchaseUnlockPanelCell : NavigableButton {
        [Header("Meta Purchase Panel Cell")]
        [SerializeField] private TextMeshProUGUI nameText;
        [SerializeField] private TextMeshProUGUI descriptionText;
        [SerializeField] private GameObject highlightedDetailsRoot;
        [SerializeField] private TextMeshProUGUI verboseDescriptionText;
        [SerializeField] private Image image;
        [Space(8)]
        [SerializeField] private GameObject equipmentSlotTypeRoot;
        [SerializeField] private TextMeshProUGUI equipmentSlotTypeText;
        [SerializeField] private Image equipmentSlotTypeIcon;
        [SerializeField] private GameObject equipmentTraitRoot;
        [SerializeField] private ObjectPool equipmentTraitPool;
        [Space(8)]
        [SerializeField] private GameObject resourceRoot;
        [SerializeField] private Image resourceIcon;
        [SerializeField] private TextMeshProUGUI resourceCost;
        /// <summary>
        /// Cost text colours for whether Game.CanPlayerAfford accepts the cost collection.
        /// </summary>
        [SerializeField] private Color canAffordColour;
        [SerializeField] private Color cannotAffordColour;
        [Space(8)]
        [SerializeField] private NavigableButton unlockButton;
        [SerializeField] private GameObject unlockedIndicator;
        [SerializeField] private AnimatingPanel unlockAnimationRoot;
        [SerializeField] private Image unlockingFillImage;
        [SerializeField] private AudioClip holdToUnlockAudio;
        [Space(8)]
        [SerializeField] private GameObject lockedIndicator;
        [SerializeField] private TextMeshProUGUI lockedText;


        /// <summary>
        /// Source data for every refresh; UpdateView does nothing while this is null.
        /// </summary>
        public MetaPurchasedUnlockData MetaPurchasedUnlockData { get; private set; }

        public bool IsUnlockButtonEnabled { get { return unlockButton.IsVisible && unlockButton.IsEnabled; } }
        public bool IsUnlocked { get; private set; }
        public bool IsPurchased { get; private set; }

        private IMetaPurchaseUnlockPanelCellController controller;
        /// <summary>
        /// Handle of the currently playing hold sound; null or empty means no sound is playing.
        /// </summary>
        private string holdToLevelUpAudioID;


        /// <summary>
        /// Starts with details, purchased indicator and unlock flash hidden, the flash with zero
        /// fade time. The cell subscribes to its inner button here. Each public method calls Init
        /// lazily, so the setters and UpdateView can be called in any order.
        /// </summary>
        protected override void Init() {
            highlightedDetailsRoot.SetActive(false);
            unlockedIndicator.SetActive(false);
            unlockAnimationRoot.SetVisible(false, 0f);
            unlockButton.ConfigureInputIcon(MapController.InputListener, "UIConfirm");
            unlockButton.OnSelected += UnlockButton_OnSelected;

            base.Init();
        }

        public void SetMetaPurchasedUnlockData(MetaPurchasedUnlockData metaPurchasedUnlockData) {
            if (!isInitialized) { Init(); }

            MetaPurchasedUnlockData = metaPurchasedUnlockData;
        }

        public void SetController(IMetaPurchaseUnlockPanelCellController controller) {
            if (!isInitialized) { Init(); }

            this.controller = controller;
        }

        /// <summary>
        /// Equipment unlocks take their name, image, slot and traits from the first equipment ID
        /// only. Any further IDs are not shown in this cell.
        /// </summary>
        public void UpdateView() {
            if (!isInitialized) { Init(); }
            if (MetaPurchasedUnlockData == null) { return; }


            bool isEquipmentUnlock = MetaPurchasedUnlockData.unlockEquipment.Length > 0;
            EquipmentData firstEquipmentData = isEquipmentUnlock ? Game.GetEquipmentData(MetaPurchasedUnlockData.unlockEquipment[0]) : null;

            nameText.text = isEquipmentUnlock ? nameText.text = Game.GetEquipmentString(firstEquipmentData.name) : Game.GetMetaUnlockString(MetaPurchasedUnlockData.name);
            descriptionText.text = Game.GetMetaUnlockString(MetaPurchasedUnlockData.description);
            verboseDescriptionText.text = Game.GetMetaUnlockString(MetaPurchasedUnlockData.verboseDescription);


            // The "locked" label shows the next era in which the unlock becomes available. If none
            // is found, the text set earlier is kept.
            IsUnlocked = Game.IsMetaUnlockUnlocked(MetaPurchasedUnlockData.id);
            lockedIndicator.SetActive(!IsUnlocked);
            if (!IsUnlocked) {
                EraData eraLocked = Game.GetNextEraMetaUnlockIsAvailable(MetaPurchasedUnlockData);
                if (eraLocked != null) { lockedText.text = Game.GetEraString(eraLocked.name); }
            }

            IsPurchased = Game.HasPurchasedMetaUnlock(MetaPurchasedUnlockData);
            unlockedIndicator.SetActive(IsPurchased);
            // The button is usable only when unlocked and not yet purchased. It is visible only
            // when the cell is also highlighted; Highlight repeats the visibility rule when
            // highlighting changes.
            unlockButton.SetEnabled(IsUnlocked && !IsPurchased);
            unlockButton.SetVisible(IsHighlighted && IsUnlocked && !IsPurchased);
            resourceRoot.SetActive(IsUnlocked && !IsPurchased);

            // Even when the unlock is still locked, the cost values are filled in, although
            // resourceRoot stays hidden in that case.
            if (!IsPurchased) {
                ResourceCollection costCollection = Game.GetMetaUnlockCost(MetaPurchasedUnlockData);
                ResourceType resourceType = Game.GetMetaUnlockResource(MetaPurchasedUnlockData);
                if (costCollection != null) {
                    resourceIcon.sprite = UIAtlasController.GetResourceSprite(resourceType.Icon);
                    resourceIcon.color = resourceType.Colour;
                    resourceCost.text = Tools.GetPooledStringFromInt(costCollection[resourceType]);
                    bool canAfford = Game.CanPlayerAfford(costCollection.ReadOnly);
                    resourceCost.color = canAfford ? canAffordColour : cannotAffordColour;
                    // Affordability can only further disable the button, never enable it. For
                    // example, an unlocked, unpurchased unlock costing 100 with 60 owned shows
                    // red-style cost text and a disabled button.
                    if (unlockButton.IsEnabled && !canAfford) {
                        unlockButton.SetEnabled(false);
                    }
                }
            }

            // The sprite is cleared first so that a non-equipment unlock hides the image instead
            // of keeping an earlier sprite.
            image.sprite = null;
            if (isEquipmentUnlock && (firstEquipmentData != null)) {
                image.sprite = GameController.UIAtlasController.GetEquipmentSprite(firstEquipmentData.sprite);
                EquipmentSlotData equipmentSlotData = Game.GetEquipmentSlot(firstEquipmentData.requiredEquipmentSlot);
                equipmentSlotTypeIcon.sprite = GameController.UIAtlasController.GetEquipmentSlotSprite(equipmentSlotData.sprite);
                equipmentSlotTypeText.text = Game.GetEquipmentString(equipmentSlotData.name);
            }
            image.gameObject.SetActive(image.sprite != null);
            equipmentSlotTypeRoot.SetActive(isEquipmentUnlock);
            UpdateEquipmentTraits(isEquipmentUnlock ? MetaPurchasedUnlockData.unlockEquipment[0] : string.Empty);
        }

        /// <summary>
        /// Starts the hold sound when the fill leaves zero and stops it with a 0.1 fade when the
        /// fill returns to zero. For example, 0.3 starts the sound, 0.6 does not start a second
        /// one, and 0 stops it and clears the handle.
        /// </summary>
        public void SetUnlockFillAmount(float amount) {
            if (!isInitialized) { Init(); }

            unlockingFillImage.fillAmount = amount;
            if ((amount != 0f) && string.IsNullOrEmpty(holdToLevelUpAudioID)) {
                holdToLevelUpAudioID = AudioController.Play(holdToUnlockAudio, 1f, false, AudioController.MixerGroup.UI);
            } else if ((amount == 0f) && !string.IsNullOrEmpty(holdToLevelUpAudioID)) {
                AudioController.Stop(holdToLevelUpAudioID, 0.1f);
                holdToLevelUpAudioID = string.Empty;
            }
        }

        /// <summary>
        /// Shows the flash instantly, waits its in-time, hides it with the default animation, then
        /// waits the out-time, so a caller yielding on this resumes after the hide completes.
        /// </summary>
        public IEnumerator DoPlayUnlockAnimation() {
            if (!isInitialized) { Init(); }

            unlockAnimationRoot.SetVisible(true, 0f);
            yield return Tools.GetPooledWaitForSeconds(unlockAnimationRoot.DefaultAnimateInTime);
            unlockAnimationRoot.SetVisible(false);
            yield return Tools.GetPooledWaitForSeconds(unlockAnimationRoot.DefaultAnimateOutTime);
        }

        public void SelectUnlockButton(bool doSelect = true) {
            if (!isInitialized) { Init(); }

            unlockButton.Select(doSelect);
        }


        /// <summary>
        /// Reports a selection to the controller, then clears the inner button's selected state. If
        /// that raises OnSelected again with false, both checks skip it.
        /// </summary>
        private void UnlockButton_OnSelected(NavigableButton button, bool isSelected) {
            if (isSelected && (controller != null)) {
                controller.TriggerCellUnlockButtonSelected(this);
            }
            if (isSelected) { button.Select(false); }
        }

        /// <summary>
        /// Rebuilds the trait rows from the pool. A trait whose name and description are both empty
        /// gets no row, and the trait area is hidden when no rows were made.
        /// </summary>
        private void UpdateEquipmentTraits(string equipmentID) {
            equipmentTraitPool.Clear<BasicInfoCell>();
            EquipmentData equipmentData = Game.GetEquipmentData(equipmentID);
            if (equipmentData != null) {
                foreach (string traitName in equipmentData.traits) {
                    Trait trait = Game.GetTrait(traitName);
                    if (trait != null) {
                        if (!string.IsNullOrEmpty(trait.Name) || !string.IsNullOrEmpty(trait.Description)) {
                            equipmentTraitPool.Obtain<BasicInfoCell>().SetView(trait.Name, trait.Description);
                        }
                    }
                }
            }
            equipmentTraitRoot.SetActive(equipmentTraitPool.ObtainedCount > 0);
        }


        /// <summary>
        /// The cell itself never takes selection; confirming goes through the inner unlock button
        /// instead.
        /// </summary>
        public override void Select(bool doSelect) {
            // Noop
        }

        public override void Highlight(bool doHighlight) {
            base.Highlight(doHighlight);

            highlightedDetailsRoot.SetActive(IsHighlighted);
            unlockButton.SetVisible(IsHighlighted && IsUnlocked && !IsPurchased);
        }
    }
}
