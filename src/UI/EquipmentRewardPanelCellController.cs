/*
 * Drives one selectable cell in the equipment reward panel. It shows an equipment item, its traits
 * and its effect panels, and in merchant mode its cost and sold state. The public setters only
 * record state (equipment, merchant mode, purchased flag, cost), and UpdateView then applies all
 * of it, so callers set values first and call UpdateView afterwards. Every public entry point runs
 * Init when needed. Trait cells and effect descriptions come from object pools that are cleared
 * and refilled on each update. The two action buttons and the view-effects button forward their
 * selection to the owning EquipmentRewardPanelController.
 */
using UnityEngine;
using TMPro;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class EquipmentRewardPanelCellController : NavigableButton
    {
        #region Fields and Properties

        [Header("Equipment Reward Panel Cell Controller")]
        [SerializeField] private EquipmentCell equipmentCell;
        [SerializeField] private TextMeshProUGUI equipmentNameText;
        [SerializeField] private TextMeshProUGUI equipmentQualityText;
        [SerializeField] private TextMeshProUGUI equipmentDescriptionText;
        [SerializeField] private GameObject equipmentSlotRoot;
        [SerializeField] private TextMeshProUGUI equipmentSlotText;
        [SerializeField] private Image equipmentSlotImage;
        [SerializeField] private Image qualityHighlight;
        [SerializeField] private ObjectPool traitPool;
        [SerializeField] private Animator rewardOpeningAnimator;

        [SerializeField] private NavigableScrollRect navigableScrollRect;
        public NavigableScrollRect NavigableScrollRect { get { return navigableScrollRect; } }

        [Header("Effects")]
        [SerializeField] private AnimatingPanel effectPanelRoot;
        [SerializeField] private ObjectPool effectPanelPool;

        [SerializeField] private NavigableButton viewEffectsButton;

        [Header("Buttons")]
        [SerializeField] private GameObject buttonsRoot;
        [SerializeField] private NavigableButton button1;
        [SerializeField] private NavigableButton button2;

        [Header("Merchant")]
        [SerializeField] private GameObject soldIndicator;
        [SerializeField] private GameObject resourceCostRoot;
        [SerializeField] private Image resourceCostImage;
        [SerializeField] private TextMeshProUGUI resourceCostText;

        /// <summary>
        /// Owner notified by the button handlers. It stays null until SetController is called.
        /// </summary>
        private EquipmentRewardPanelController controller;

        public Equipment Equipment { get; private set; }

        /// <summary>
        /// Set by ShowMerchantDetails. Together with IsPurchased it decides whether the cost and
        /// the sold indicator are shown.
        /// </summary>
        public bool IsConfiguredForMerchant { get; private set; }
        public bool IsPurchased { get; private set; }
        public ResourceType ResourceType { get; private set; }
        public int Cost { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Subscribes the button handlers and hides the action buttons and the effect panel before
        /// the base initialization runs. Every public method here calls Init when the inherited
        /// isInitialized flag is false, so any of them can be the first call made on the cell.
        /// </summary>
        protected override void Init()
        {
            button1.OnSelected += Button1_OnSelected;
            button2.OnSelected += Button2_OnSelected;
            viewEffectsButton.OnSelected += ViewEffectsButton_OnSelected;
            buttonsRoot.SetActive(false);
            effectPanelRoot.SetVisible(false, 0);

            base.Init();
        }

        public void SetController(EquipmentRewardPanelController controller)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.controller = controller;
        }

        /// <summary>
        /// Each action name is passed on unchanged, together with the input listener, to its
        /// matching button.
        /// </summary>
        public void ConfigureButtonIcons(GameInputListener inputListener, string button1Action, string button2Action, string viewEffectsAction)
        {
            if (!isInitialized)
            {
                Init();
            }

            button1.ConfigureInputIcon(inputListener, button1Action);
            button2.ConfigureInputIcon(inputListener, button2Action);
            viewEffectsButton.ConfigureInputIcon(inputListener, viewEffectsAction);
        }

        /// <summary>
        /// Disabling the Animator component stops it from advancing the opening animation on this
        /// cell.
        /// </summary>
        public void EnableRewardOpeningAnimation(bool doEnable)
        {
            if (!isInitialized)
            {
                Init();
            }

            rewardOpeningAnimator.enabled = doEnable;
        }

        public void SetButtonEnabledStates(bool enableButton1, bool enableButton2)
        {
            if (!isInitialized)
            {
                Init();
            }

            button1.SetEnabled(enableButton1);
            button2.SetEnabled(enableButton2);
        }

        public void SetButtonText(string button1Text, string button2Text)
        {
            if (!isInitialized)
            {
                Init();
            }

            button1.SetText(button1Text);
            button2.SetText(button2Text);
        }

        /// <summary>
        /// Only stores the equipment. Nothing on screen changes until UpdateView.
        /// </summary>
        public void SetEquipment(Equipment equipment)
        {
            if (!isInitialized)
            {
                Init();
            }

            Equipment = equipment;
        }

        public void ShowMerchantDetails(bool doShow)
        {
            if (!isInitialized)
            {
                Init();
            }

            // Like the other setters, this only records the value for UpdateView, UpdateCost and
            // Highlight to read.
            IsConfiguredForMerchant = doShow;
        }

        public void SetIsSold(bool isSold)
        {
            if (!isInitialized)
            {
                Init();
            }

            IsPurchased = isSold;
        }

        public void SetCost(ResourceType resourceType, int amount)
        {
            if (!isInitialized)
            {
                Init();
            }

            ResourceType = resourceType;
            Cost = amount;
        }

        /// <summary>
        /// The effect panel opens only when requested and the pool holds at least one panel. That
        /// count comes from UpdateEffectPanels in an earlier UpdateView, so with no displayable
        /// effects the panel stays hidden even when doShow is true.
        /// </summary>
        public void ShowEffectPanels(bool doShow)
        {
            if (!isInitialized)
            {
                Init();
            }

            effectPanelRoot.SetVisible(doShow && effectPanelPool.ObtainedCount > 0);
        }

        /// <summary>
        /// Applies everything recorded by the setters. A purchased item disables the cell itself,
        /// and with no equipment the quality highlight falls back to white.
        /// </summary>
        public void UpdateView()
        {
            if (!isInitialized)
            {
                Init();
            }

            SetEnabled(!IsPurchased);
            equipmentCell.ShowEquipment(Equipment);
            qualityHighlight.color = Equipment != null ? Equipment.QualityColor : Color.white;
            // The sold badge appears only in merchant mode, so the purchased flag alone shows
            // nothing outside the merchant.
            soldIndicator.SetActive(IsConfiguredForMerchant && IsPurchased);
            UpdateCost();
            UpdateEquipment();
            UpdateTraits();
            // Effect panels are rebuilt last. Highlight and ShowEffectPanels read the obtained
            // count that this step leaves in the pool.
            UpdateEffectPanels();
        }

        /// <summary>
        /// After the base call updates IsHighlighted, the action buttons show only for a
        /// highlighted, unpurchased item. The view-effects button shows only when the cell is
        /// highlighted and effect panels exist.
        /// </summary>
        public override void Highlight(bool doHighlight)
        {
            base.Highlight(doHighlight);

            buttonsRoot.SetActive(IsHighlighted && !IsPurchased);
            viewEffectsButton.SetVisible(IsHighlighted && effectPanelPool.ObtainedCount > 0);
        }

        private void UpdateCost()
        {
            // The cost is shown only while the item is for sale, meaning in merchant mode and not
            // yet purchased.
            if (IsConfiguredForMerchant && !IsPurchased)
            {
                resourceCostRoot.SetActive(true);
                // ResourceType here is the property, which supplies both the icon key and the tint
                // for the cost.
                resourceCostImage.sprite = GameController.UIAtlasController.GetResourceSprite(ResourceType.Icon);
                resourceCostImage.color = ResourceType.Colour;
                resourceCostText.text = Tools.GetPooledStringFromInt(Cost);
            }
            else
            {
                resourceCostRoot.SetActive(false);
            }
        }

        private void UpdateEquipment()
        {
            // With no equipment the text components are disabled, not cleared, so their old text
            // remains but is hidden.
            if (Equipment == null)
            {
                equipmentNameText.enabled = false;
                equipmentDescriptionText.enabled = false;
                equipmentQualityText.enabled = false;
                equipmentSlotRoot.SetActive(false);
            }
            else
            {
                // The quality colour tints the name, the quality label, the slot text and the slot
                // icon alike.
                equipmentNameText.text = Equipment.Name;
                equipmentNameText.color = Equipment.QualityColor;
                equipmentDescriptionText.text = Equipment.Description;
                equipmentQualityText.text = Equipment.QualityName;
                equipmentQualityText.color = Equipment.QualityColor;

                equipmentNameText.enabled = true;
                equipmentDescriptionText.enabled = true;
                equipmentQualityText.enabled = true;

                equipmentSlotText.text = Game.GetEquipmentString(Equipment.RequiredEquipmentSlot.name);
                equipmentSlotText.color = Equipment.QualityColor;
                equipmentSlotImage.sprite = GameController.UIAtlasController.GetEquipmentSlotSprite(Equipment.RequiredEquipmentSlot.sprite);
                equipmentSlotImage.color = Equipment.QualityColor;
                equipmentSlotRoot.SetActive(true);
            }
        }

        private void UpdateTraits()
        {
            // Returning all trait cells to the pool first means each call rebuilds the list from
            // scratch.
            traitPool.Clear<BasicInfoCell>();

            if (Equipment != null)
            {
                foreach (Trait trait in Equipment.Traits)
                {
                    // Traits with neither a name nor a description get no cell.
                    if (string.IsNullOrEmpty(trait.Name) && string.IsNullOrEmpty(trait.Description))
                    {
                        continue;
                    }

                    BasicInfoCell traitCell = traitPool.Obtain<BasicInfoCell>();
                    traitCell.SetVisible(true);
                    // Missing category data yields a null icon key and a null colour through the
                    // null-conditional.
                    TraitCategoryData categoryData = Game.GetTraitCategoryData(trait.TraitData.category);
                    traitCell.SetView(trait.Name, trait.Description, GameController.UIAtlasController.GetTraitSprite(categoryData?.icon), categoryData?.colour);
                }
            }
        }

        private void UpdateEffectPanels()
        {
            effectPanelPool.Clear<CombatEffectDescriptionCell>();

            if (Equipment != null)
            {
                foreach (Trait trait in Equipment.Traits)
                {
                    // Only traits flagged displayableEffect contribute. For example, one modifier
                    // listing two addEffects, one of them hidden, plus one addCriticalEffects
                    // entry gives two panels: one Default and one Critical.
                    if (trait.TraitData.displayableEffect)
                    {
                        foreach (PowerModifier powerModifier in trait.PowerModifiers)
                        {
                            foreach (string effectName in powerModifier.ModifierData.addEffects)
                            {
                                Effect effect = Game.GetEffect(effectName);
                                // Unknown names, for which GetEffect returns null, and hidden
                                // effects are skipped. A name listed twice produces two panels.
                                if (effect != null && !effect.EffectData.hidden)
                                {
                                    CombatEffectDescriptionCell panel = effectPanelPool.Obtain<CombatEffectDescriptionCell>();
                                    panel.SetEffect(effect, CombatEffectDescriptionCell.EffectType.Default, true);
                                    panel.UpdateView();
                                }
                            }

                            // Critical effects use the same filtering but are marked with the
                            // Critical effect type.
                            foreach (string effectName in powerModifier.ModifierData.addCriticalEffects)
                            {
                                Effect effect = Game.GetEffect(effectName);
                                if (effect != null && !effect.EffectData.hidden)
                                {
                                    CombatEffectDescriptionCell panel = effectPanelPool.Obtain<CombatEffectDescriptionCell>();
                                    panel.SetEffect(effect, CombatEffectDescriptionCell.EffectType.Critical, true);
                                    panel.UpdateView();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forwards to the controller whatever the isSelected value is, and does nothing if no
        /// controller has been set.
        /// </summary>
        private void Button1_OnSelected(NavigableButton button, bool isSelected)
        {
            if (controller != null)
            {
                controller.Button1Selected();
            }
        }

        private void Button2_OnSelected(NavigableButton button, bool isSelected)
        {
            if (controller != null)
            {
                controller.Button2Selected();
            }
        }

        private void ViewEffectsButton_OnSelected(NavigableButton button, bool isSelected)
        {
            // Unlike the action buttons, the view-effects request is forwarded only when
            // isSelected is true.
            if (isSelected)
            {
                controller.ViewEffectsButtonSelected();
            }
        }
        #endregion
    }
}
