/*
 * Shows the details of one meta unlock in an animating panel. It uses the same data resolution and
 * refresh steps as ArmoryUnlockCell, but it has no action buttons and no highlight-driven
 * visibility. SetMetaPurchasedUnlockData resolves the perk, equipment and slot, and UpdateView
 * then reads state from Game and redraws the text, equipment, traits, cost and indicators.
 * Activation is shown by a list of indicators that toggle together, plus an indicator for
 * purchased perks that are not active. Each public method runs Init first if it has not run yet.
 */
using System.Collections;
using System.Collections.Generic;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class ArmoryUnlockInfoPanel : AnimatingPanel
    {
        [Header("Armory Unlock Info Panel")]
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
        [SerializeField] private AnimatingPanel purchasedIndicator = null;
        [SerializeField] private AnimatingPanel purchaseAnimationRoot = null;
        [Space(8)]
        [SerializeField] private List<AnimatingPanel> activatedIndicators = null;
        [SerializeField] private AnimatingPanel notActivatedIndicator = null;
        [Space(8)]
        [SerializeField] private AnimatingPanel promotedIndicator = null;
        [Space(8)]
        [SerializeField] private AnimatingPanel demotedIndicator = null;

        private IArmoryUnlockCellController controller = null;

        public MetaPurchasedUnlockData MetaPurchasedUnlockData { get; private set; }

        public EquipmentData EquipmentData { get; private set; }

        public EquipmentSlotData EquipmentSlotData { get; private set; }

        public SquadPerkData SquadPerkData { get; private set; }

        public bool IsUnlocked { get; private set; } = false;

        public bool IsPurchased { get; private set; } = false;

        public bool IsPromoted { get; private set; } = false;

        public bool IsDemoted { get; private set; } = false;

        public bool IsSquadPerkActivated { get; private set; }

        public bool CanAffordToPurchase { get; private set; } = false;

        /// <summary>
        /// Hides every optional indicator instantly, including each entry of activatedIndicators,
        /// before the base initialisation runs.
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

            if (activatedIndicators != null)
            {
                foreach (AnimatingPanel animatingPanel in activatedIndicators)
                {
                    animatingPanel.SetVisible(false, 0f);
                }
            }

            if (notActivatedIndicator != null)
            {
                notActivatedIndicator.SetVisible(false, 0f);
            }

            if (promotedIndicator != null)
            {
                promotedIndicator.SetVisible(false, 0f);
            }

            if (demotedIndicator != null)
            {
                demotedIndicator.SetVisible(false, 0f);
            }

            base.Init();
        }

        /// <summary>
        /// The perk's first equipment takes priority over the unlock's first unlockEquipment entry.
        /// A perk with no equipment therefore leaves EquipmentData null. Unlike the cell, this does
        /// not rename the GameObject, and null data simply clears all three derived values.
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
            }
            else
            {
                EquipmentData = MetaPurchasedUnlockData != null && MetaPurchasedUnlockData.unlockEquipment.Length > 0 ? Game.GetEquipmentData(MetaPurchasedUnlockData.unlockEquipment[0]) : null;
            }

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
        /// Runs the same sequence as the cell's UpdateView minus the button step, because this
        /// panel has no action buttons. UpdateStates still has to come first.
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
        }

        /// <summary>
        /// Plays the purchase animation in and out and yields for each phase's duration.
        /// purchaseAnimationRoot must be assigned.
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
        /// Returns early on null data, so earlier flags and indicators persist. Activation is true
        /// only when Game's active perk for this perk's type is this perk. The promoted and demoted
        /// indicators are suppressed while the perk is active.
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
                promotedIndicator.SetVisible(IsPromoted && !IsSquadPerkActivated);
            }
            if (demotedIndicator != null)
            {
                demotedIndicator.SetVisible(IsDemoted && !IsSquadPerkActivated);
            }
            if (activatedIndicators != null)
            {
                foreach (AnimatingPanel animatingPanel in activatedIndicators)
                {
                    animatingPanel.SetVisible(IsSquadPerkActivated);
                }
            }
            if (notActivatedIndicator != null)
            {
                // Shown only for a purchased unlock whose perk is not active. An unpurchased
                // unlock shows neither this nor the activated indicators.
                notActivatedIndicator.SetVisible(IsPurchased && !IsSquadPerkActivated);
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

            // The slot is looked up again from the equipment, and its sprite comes from the UI
            // atlas.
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
        /// Clears the pooled cells and adds one per resolvable trait that has a name or a
        /// description. The root is hidden when none qualify.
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
        /// Only the primary resource's amount is displayed. Its colour reflects whether the whole
        /// cost is affordable, and the row itself is visible only while the unlock is unlocked and
        /// unpurchased.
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
    }
}
