/*
 * Displays one meta unlock as a highlightable cell and lets the player act on it through child
 * buttons. SetMetaPurchasedUnlockData resolves the unlock into perk, equipment and slot data, and
 * UpdateView then reads unlocked, purchased, promoted, demoted, activation and affordability state
 * from Game and redraws every element. The purchase, activate, promote, demote and cancel buttons
 * forward their selection events to the IArmoryUnlockCellController given through SetController.
 * The action buttons are visible only while the cell is highlighted, and Highlight recomputes them
 * from the state flags cached by the last UpdateView. Each public method runs Init first if it has
 * not run yet, so callers need no separate setup step.
 */
using System.Collections;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class ArmoryUnlockCell : NavigableButton
    {
        [Header("Armory Unlock Cell")]
        [SerializeField] private TextMeshProUGUI nameText = null;
        [SerializeField] private TextMeshProUGUI descriptionText = null;
        [SerializeField] private TextMeshProUGUI verboseDescriptionText = null;
        [Space(8)]
        [SerializeField] private EquipmentCell equipmentCell = null;
        [SerializeField] private TextMeshProUGUI equipmentSlotTypeText = null;
        [SerializeField] private Image equipmentSlotTypeIcon = null;
        [SerializeField] private GameObject equipmentTraitRoot = null;
        [SerializeField] private ObjectPool equipmentTraitPool = null;
        [Space(8)]
        [SerializeField] private GameObject resourceRoot = null;
        [SerializeField] private Image resourceIcon = null;
        [SerializeField] private TextMeshProUGUI resourceCost = null;
        [SerializeField] private Color canAffordColour;
        [SerializeField] private Color cannotAffordColour;
        [Space(8)]
        [SerializeField] private AnimatingPanel lockedIndicator = null;
        [SerializeField] private TextMeshProUGUI lockedText = null;
        [Space(8)]
        [SerializeField] private NavigableButton purchaseButton = null;
        [SerializeField] private AnimatingPanel purchasedIndicator = null;
        [SerializeField] private AnimatingPanel purchaseAnimationRoot = null;
        [Space(8)]
        [SerializeField] private NavigableButton activateButton = null;
        [SerializeField] private AnimatingPanel activatedIndicator = null;
        [Space(8)]
        [SerializeField] private NavigableButton promoteButton = null;
        [SerializeField] private AnimatingPanel promotedIndicator = null;
        [Space(8)]
        [SerializeField] private NavigableButton demoteButton = null;
        [SerializeField] private AnimatingPanel demotedIndicator = null;
        [Space(8)]
        [SerializeField] private NavigableButton cancelPromotionDemotionButton = null;

        /// <summary>
        /// Receives the forwarded button events. While it is null, every button handler does
        /// nothing.
        /// </summary>
        private IArmoryUnlockCellController controller = null;

        /// <summary>
        /// Cleared only around the programmatic deselect in UpdateButtonStates, so that the
        /// activate handler does not forward that reset to the controller as a player action.
        /// </summary>
        private bool sendEventsToController = true;

        public MetaPurchasedUnlockData MetaPurchasedUnlockData { get; private set; }

        public EquipmentData EquipmentData { get; private set; }

        public EquipmentSlotData EquipmentSlotData { get; private set; }

        public SquadPerkData SquadPerkData { get; private set; }

        public NavigableButton ActivateButton
        {
            get
            {
                return activateButton;
            }
        }

        public NavigableButton PromoteButton
        {
            get
            {
                return promoteButton;
            }
        }

        public NavigableButton DemoteButton
        {
            get
            {
                return demoteButton;
            }
        }

        public NavigableButton CancelPromotionDemotionButton
        {
            get
            {
                return cancelPromotionDemotionButton;
            }
        }

        /// <summary>
        /// Becomes true only through UpdateButtonStates, which requires the cell to be highlighted,
        /// unlocked, not yet purchased and affordable.
        /// </summary>
        public bool IsPurchaseButtonEnabled
        {
            get
            {
                return purchaseButton.IsVisible && purchaseButton.IsEnabled;
            }
        }

        /// <summary>
        /// These flags are snapshots taken by UpdateStates and stay stale until the next
        /// UpdateView. Highlight and SetButtonStartingStates read them without refreshing them.
        /// </summary>
        public bool IsUnlocked { get; private set; } = false;

        public bool IsPurchased { get; private set; } = false;

        public bool IsPromoted { get; private set; } = false;

        public bool IsDemoted { get; private set; } = false;

        public bool IsSquadPerkActivated { get; private set; }

        public bool CanAffordToPurchase { get; private set; } = false;

        /// <summary>
        /// Hides each optional indicator with a zero duration, so nothing animates in on first
        /// display. It also binds each button's input icon to an input action name and subscribes
        /// the handlers. The purchase, activate, promote and demote buttons must be assigned, while
        /// the cancel button may be absent.
        /// </summary>
        protected override void Init()
        {
            if (lockedIndicator != null)
            {
                lockedIndicator.SetVisible(false, 0f);
            }

            if (purchasedIndicator != null)
            {
                purchasedIndicator.SetVisible(false, 0f);
            }

            if (purchaseAnimationRoot != null)
            {
                purchaseAnimationRoot.SetVisible(false, 0f);
            }

            if (activatedIndicator != null)
            {
                activatedIndicator.SetVisible(false, 0f);
            }

            if (promotedIndicator != null)
            {
                promotedIndicator.SetVisible(false, 0f);
            }

            if (demotedIndicator != null)
            {
                demotedIndicator.SetVisible(false, 0f);
            }

            // Purchasing needs a half-second fill rather than a single press. StartFillToPurchase
            // and StopFillToPurchase drive that fill.
            purchaseButton.FillToSelectTime = 0.5f;
            purchaseButton.ConfigureInputIcon(MapController.InputListener, "UIConfirm");
            activateButton.ConfigureInputIcon(MapController.InputListener, "UIConfirm");
            promoteButton.ConfigureInputIcon(MapController.InputListener, "PromoteEquipment");
            demoteButton.ConfigureInputIcon(MapController.InputListener, "DemoteEquipment");
            cancelPromotionDemotionButton?.ConfigureInputIcon(MapController.InputListener, "CancelPromoteDemote");

            purchaseButton.OnSelected += PurchaseButton_OnSelected;
            activateButton.OnSelected += ActivateButton_OnSelected;
            promoteButton.OnSelected += PromoteButton_OnSelected;
            demoteButton.OnSelected += DemoteButton_OnSelected;
            if (cancelPromotionDemotionButton != null)
            {
                cancelPromotionDemotionButton.OnSelected += CancelPromotionDemotionButton_OnSelected;
            }

            base.Init();
        }

        /// <summary>
        /// Resolves the data in a fixed priority order. The first entry of unlockSquadPerks wins,
        /// and the equipment then comes from that perk's first equipment. Only when there is no
        /// perk does the unlock's first unlockEquipment entry supply the equipment. So a perk with
        /// an empty equipment list leaves EquipmentData null even if the unlock lists equipment,
        /// and the text, equipment and trait updates then skip. The view is not redrawn here, so
        /// call UpdateView afterwards.
        /// </summary>
        public void SetMetaPurchasedUnlockData(MetaPurchasedUnlockData metaPurchasedUnlockData)
        {
            if (!isInitialized)
            {
                Init();
            }

            MetaPurchasedUnlockData = metaPurchasedUnlockData;
            SquadPerkData = MetaPurchasedUnlockData != null && MetaPurchasedUnlockData.unlockSquadPerks.Length > 0 ? Game.GetSquadPerkData(MetaPurchasedUnlockData.unlockSquadPerks[0]) : null;

            if (SquadPerkData != null)
            {
                EquipmentData = SquadPerkData.equipment.Length > 0 ? Game.GetEquipmentData(SquadPerkData.equipment[0]) : null;
                // Names the GameObject after the perk or unlock id so the cell can be identified
                // in the scene hierarchy. With null data the previous name is kept.
                gameObject.name = SquadPerkData.id;
            }
            else
            {
                if (MetaPurchasedUnlockData != null)
                {
                    EquipmentData = MetaPurchasedUnlockData.unlockEquipment.Length > 0 ? Game.GetEquipmentData(MetaPurchasedUnlockData.unlockEquipment[0]) : null;
                    gameObject.name = MetaPurchasedUnlockData.id;
                }
                else
                {
                    EquipmentData = null;
                }
            }

            // The slot follows whichever equipment was chosen above, and it is null whenever the
            // equipment is null.
            EquipmentSlotData = EquipmentData != null ? Game.GetEquipmentSlot(EquipmentData.requiredEquipmentSlot) : null;
        }

        public void SetController(IArmoryUnlockCellController controller)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.controller = controller;
        }

        /// <summary>
        /// UpdateStates has to run first, because UpdateResourceCost and UpdateButtonStates read
        /// the IsUnlocked, IsPurchased and CanAffordToPurchase values that it computes.
        /// </summary>
        public void UpdateView()
        {
            if (!isInitialized)
            {
                Init();
            }

            UpdateStates();
            UpdateText();
            UpdateEquipmentAndSlot();
            UpdateEquipmentTraits();
            UpdateResourceCost();
            UpdateButtonStates();
        }

        /// <summary>
        /// A coroutine that shows the purchase animation panel instantly and waits its animate-in
        /// time. It then hides the panel with its default animation and waits the animate-out time,
        /// so a caller that yields on it resumes once both phases end. purchaseAnimationRoot must
        /// be assigned.
        /// </summary>
        public IEnumerator DoPlayUnlockAnimation()
        {
            if (!isInitialized)
            {
                Init();
            }

            purchaseAnimationRoot.SetVisible(true, 0f);
            yield return Tools.GetPooledWaitForSeconds(purchaseAnimationRoot.DefaultAnimateInTime);

            purchaseAnimationRoot.SetVisible(false);
            yield return Tools.GetPooledWaitForSeconds(purchaseAnimationRoot.DefaultAnimateOutTime);
        }

        /// <summary>
        /// Starts the purchase button's fill-to-select timer that Init configured.
        /// </summary>
        public void StartFillToPurchase()
        {
            if (!isInitialized)
            {
                Init();
            }

            purchaseButton.StartFillToSelect();
        }

        /// <summary>
        /// Stops the purchase button's fill-to-select timer.
        /// </summary>
        public void StopFillToPurchase()
        {
            if (!isInitialized)
            {
                Init();
            }

            purchaseButton.StopFillToSelect();
        }

        /// <summary>
        /// Brings the activate, promote and demote toggles into line with the cached state, so each
        /// one shows the correct input icon. It calls Select only where the current selection
        /// differs. Purchase and cancel are not included because their handlers deselect them
        /// straight away. Call it after UpdateView so that the flags are current.
        /// </summary>
        public void SetButtonStartingStates()
        {
            if (!isInitialized)
            {
                Init();
            }

            // Re-select the buttons, to their current state, to enable correct displaying of the InputIcons.
            if (activateButton.IsSelected != IsSquadPerkActivated)
            {
                activateButton.Select(IsSquadPerkActivated);
            }

            if (promoteButton.IsSelected != IsPromoted)
            {
                promoteButton.Select(IsPromoted);
            }

            if (demoteButton.IsSelected != IsDemoted)
            {
                demoteButton.Select(IsDemoted);
            }
        }

        /// <summary>
        /// With no unlock data this returns early and leaves the previous flags and indicators
        /// unchanged. A perk counts as activated when Game's active perk for that perk's type
        /// equals this cell's perk. A missing cost means the unlock cannot be afforded.
        /// </summary>
        private void UpdateStates()
        {
            if (MetaPurchasedUnlockData == null)
            {
                return;
            }

            IsUnlocked = Game.IsMetaUnlockUnlocked(MetaPurchasedUnlockData.id);
            IsPurchased = Game.HasPurchasedMetaUnlock(MetaPurchasedUnlockData);
            IsPromoted = Game.IsMetaUnlockPromoted(MetaPurchasedUnlockData);
            IsDemoted = Game.IsMetaUnlockDemoted(MetaPurchasedUnlockData);

            IsSquadPerkActivated = SquadPerkData != null 
                ? Game.GetActiveSquadPerk(SquadPerkData.type) == SquadPerkData 
                : false;

            ResourceCollection resourceCollection = Game.GetMetaUnlockCost(MetaPurchasedUnlockData);
            if (resourceCollection != null)
            {
                CanAffordToPurchase = Game.CanPlayerAfford(resourceCollection.ReadOnly);
            }
            else
            {
                CanAffordToPurchase = false;
            }

            if (lockedIndicator != null)
            {
                lockedIndicator.SetVisible(!IsUnlocked);
            }
            // Shows the name of the next era in which the unlock becomes available. If Game
            // returns no era, the earlier text stays.
            if (!IsUnlocked && lockedText != null)
            {
                EraData eraData = Game.GetNextEraMetaUnlockIsAvailable(MetaPurchasedUnlockData);
                if (eraData != null)
                {
                    lockedText.text = Game.GetEraString(eraData.name);
                 }

            }
            if (purchasedIndicator != null)
            {
                purchasedIndicator.SetVisible(IsPurchased);
            }
            if (promotedIndicator != null)
            {
                // The promoted and demoted indicators give way to the activated indicator while
                // the perk is active.
                promotedIndicator.SetVisible(IsPromoted && !IsSquadPerkActivated);
            }
            if (demotedIndicator != null)
            {
                demotedIndicator.SetVisible(IsDemoted && !IsSquadPerkActivated);
            }
            if (activatedIndicator != null)
            {
                activatedIndicator.SetVisible(IsSquadPerkActivated);
            }
        }

        private void UpdateText()
        {
            if (MetaPurchasedUnlockData == null || EquipmentData == null)
            {
                return;
            }

            if (nameText != null)
            {
                nameText.text = Game.GetEquipmentString(EquipmentData.name);
            }

            if (descriptionText != null)
            {
                descriptionText.text = Game.GetMetaUnlockString(MetaPurchasedUnlockData.description);
            }

            if (verboseDescriptionText != null)
            {
                verboseDescriptionText.text = Game.GetMetaUnlockString(MetaPurchasedUnlockData.verboseDescription);
            }
        }

        /// <summary>
        /// Looks up the slot again from the equipment rather than using EquipmentSlotData. Its icon
        /// comes from the UI atlas, and its name comes from the equipment string table.
        /// </summary>
        private void UpdateEquipmentAndSlot()
        {
            if (MetaPurchasedUnlockData == null || EquipmentData == null)
            {
                return;
            }

            if (equipmentCell != null)
            {
                equipmentCell.ShowEquipment(EquipmentData);
            }

            EquipmentSlotData equipmentSlotData = Game.GetEquipmentSlot(EquipmentData.requiredEquipmentSlot);
            if (equipmentSlotTypeIcon != null)
            {
                equipmentSlotTypeIcon.sprite = GameController.UIAtlasController.GetEquipmentSlotSprite(equipmentSlotData.sprite);
            }
            if (equipmentSlotTypeText != null)
            {
                equipmentSlotTypeText.text = Game.GetEquipmentString(equipmentSlotData.name);
            }
        }

        /// <summary>
        /// Rebuilds the trait list from scratch each time. It returns every pooled cell, then takes
        /// one BasicInfoCell per trait that Game resolves and that has a name or a description. Ids
        /// that resolve to null, and traits with both fields empty, add nothing. When no cell is
        /// obtained, for example when all traits are blank, the whole trait root is hidden. An
        /// early return leaves the previous cells in place.
        /// </summary>
        private void UpdateEquipmentTraits()
        {
            if (MetaPurchasedUnlockData == null || EquipmentData == null || equipmentTraitPool == null || equipmentTraitRoot == null)
            {
                return;
            }

            equipmentTraitPool.Clear<BasicInfoCell>();

            foreach (string traitId in EquipmentData.traits)
            {
                Trait trait = Game.GetTrait(traitId);
                if (trait != null)
                {
                    if (string.IsNullOrEmpty(trait.Name) == false || string.IsNullOrEmpty(trait.Description) == false)
                    {
                        BasicInfoCell traitCell = equipmentTraitPool.Obtain<BasicInfoCell>();
                        traitCell.SetView(trait.Name, trait.Description);
                    }
                }
            }

            equipmentTraitRoot.SetActive(equipmentTraitPool.ObtainedCount > 0);
        }

        /// <summary>
        /// The cost row is shown only for unlocked, unpurchased unlocks. Its icon and amount are
        /// still filled whenever the unlock is unpurchased, so a locked unlock's cost is ready once
        /// it unlocks. Only the primary resource's amount is shown, taken through the collection
        /// indexer. The colour uses CanAffordToPurchase, which UpdateStates checked against the
        /// whole collection. For example, with a cost of 50 of the primary resource plus 10 of
        /// another, the label reads 50, but it shows the cannot-afford colour if the player lacks
        /// either amount.
        /// </summary>
        private void UpdateResourceCost()
        {
            if (MetaPurchasedUnlockData == null)
            {
                return;
            }

            if (resourceRoot != null)
            {
                resourceRoot.SetActive(IsUnlocked && !IsPurchased);
            }

            if (!IsPurchased)
            {
                ResourceCollection resourceCollection = Game.GetMetaUnlockCost(MetaPurchasedUnlockData);
                ResourceType primaryResourceType = Game.GetMetaUnlockResource(MetaPurchasedUnlockData);

                if (resourceCollection != null)
                {
                    if (resourceIcon != null)
                    {
                        resourceIcon.sprite = UIAtlasController.GetResourceSprite(primaryResourceType.Icon);
                        resourceIcon.color = primaryResourceType.Colour;
                    }
                    if (resourceCost != null)
                    {
                        resourceCost.text = Tools.GetPooledStringFromInt(resourceCollection[primaryResourceType]);
                        resourceCost.color = CanAffordToPurchase ? canAffordColour : cannotAffordColour;
                    }
                }
            }
        }

        /// <summary>
        /// Only the highlighted cell shows action buttons, and every other cell hides all of them.
        /// When highlighted, purchase is visible while the unlock is unlocked and unpurchased, and
        /// it is enabled only if affordable. Activate, promote and demote appear once the unlock is
        /// purchased. Cancel appears only when the unlock is also promoted or demoted.
        /// </summary>
        private void UpdateButtonStates()
        {
            if (!IsHighlighted)
            {
                purchaseButton.SetVisible(false);
                activateButton.SetVisible(false);
                promoteButton.SetVisible(false);
                demoteButton.SetVisible(false);
                cancelPromotionDemotionButton?.SetVisible(false);
            }
            else
            {
                purchaseButton.SetVisible(IsUnlocked && !IsPurchased);
                purchaseButton.SetEnabled(CanAffordToPurchase);
                activateButton.SetVisible(IsPurchased);
                // Handles a perk that has become inactive while its activate toggle is still
                // selected. The toggle is deselected with forwarding suppressed, so the controller
                // is not told to deactivate it.
                if (activateButton.IsSelected && !IsSquadPerkActivated)
                {
                    sendEventsToController = false;
                    activateButton.Select(false);
                    sendEventsToController = true;
                }
                promoteButton.SetVisible(IsPurchased);
                demoteButton.SetVisible(IsPurchased);
                cancelPromotionDemotionButton?.SetVisible(IsPurchased && (IsPromoted || IsDemoted));
            }
        }

        /// <summary>
        /// Treats purchase as a one-shot action. Only a selection is forwarded, and the button is
        /// then deselected so that it can fire again.
        /// </summary>
        private void PurchaseButton_OnSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected && controller != null)
            {
                if (sendEventsToController)
                {
                    controller.TriggerCellPurchaseButtonSelected(this, isSelected);
                }

                button.Select(false);
            }
        }

        /// <summary>
        /// Works as a one-shot in the same way as purchase: only a selection reaches the
        /// controller, and the button is reset afterwards.
        /// </summary>
        private void CancelPromotionDemotionButton_OnSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected && controller != null)
            {
                if (sendEventsToController)
                {
                    controller.TriggerCellCancelPromoteAndDemoteButtonSelected(this, isSelected);
                }

                button.Select(false);
            }
        }

        /// <summary>
        /// Promote, demote and activate act as toggles, so both selection and deselection are
        /// forwarded with their isSelected value.
        /// </summary>
        private void DemoteButton_OnSelected(NavigableButton button, bool isSelected)
        {
            if (controller != null && sendEventsToController)
            {
                controller.TriggerCellDemoteButtonSelected(this, isSelected);
            }
        }

        private void PromoteButton_OnSelected(NavigableButton button, bool isSelected)
        {
            if (controller != null && sendEventsToController)
            {
                controller.TriggerCellPromoteButtonSelected(this, isSelected);
            }
        }

        private void ActivateButton_OnSelected(NavigableButton button, bool isSelected)
        {
            if (controller != null && sendEventsToController)
            {
                controller.TriggerCellActivateButtonSelected(this, isSelected);
            }
        }

        /// <summary>
        /// Left empty so the cell itself never enters a selected state. Actions happen only through
        /// its child buttons.
        /// </summary>
        public override void Select(bool doSelect)
        {
        }

        /// <summary>
        /// Redraws the action buttons whenever the highlight changes, using the flags from the last
        /// UpdateView.
        /// </summary>
        public override void Highlight(bool doHighlight)
        {
            base.Highlight(doHighlight);

            UpdateButtonStates();
        }
    }
}
