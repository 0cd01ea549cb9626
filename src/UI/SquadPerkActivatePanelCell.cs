/*
 * Shows one squad perk as a highlightable, navigable cell with name, descriptions, optional
 * equipment image, slot and traits, a locked label, and an active marker. The panel sets the data
 * and itself as controller, then calls UpdateView. Highlight shows the details and the activate
 * button, and selecting that button is reported back to the panel. DoPlayActivateAnimation can be
 * yielded on to wait for the activation flash.
 */
using System.Collections;
using System.Collections.Generic;

using TMPro;
using UnityEngine;
using UnityEngine.UI;

using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI {
    public class SquadPerkActivatePanelCell : NavigableButton {
        [Header("Squad Perk Activate Panel Cell")]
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
        [SerializeField] private NavigableButton activateButton;
        [SerializeField] private GameObject activatedIndicator;
        [SerializeField] private AnimatingPanel activateAnimationRoot;
        [Space(8)]
        [SerializeField] private GameObject lockedIndicator;
        [SerializeField] private TextMeshProUGUI lockedText;

        /// <summary>
        /// Receives activate presses; while null, presses are not forwarded.
        /// </summary>
        private SquadPerkActivatePanel controller;

        public SquadPerkData SquadPerkData { get; private set; }

        public bool IsUnlocked { get; private set; }
        public bool IsActivated { get; private set; }


        /// <summary>
        /// Hides details and the active marker, binds the confirm input icon and subscribes to the
        /// inner button. Public methods call this lazily, so setup calls can come in any order.
        /// </summary>
        protected override void Init() {
            highlightedDetailsRoot.SetActive(false);
            activatedIndicator.SetActive(false);
            activateButton.ConfigureInputIcon(MapController.InputListener, "UIConfirm");
            activateButton.OnSelected += UnlockButton_OnSelected;

            base.Init();
        }

        public void SetSquadPerkData(SquadPerkData squadPerkData) {
            if (!isInitialized) { Init(); }

            SquadPerkData = squadPerkData;
        }

        public void SetController(SquadPerkActivatePanel controller) {
            if (!isInitialized) { Init(); }

            this.controller = controller;
        }

        public void UpdateView() {
            if (!isInitialized) { Init(); }
            if (SquadPerkData == null) { return; }

            // Equipment perks use only their first equipment ID for name, image, slot and traits.
            bool isEquipment = SquadPerkData.equipment.Length > 0;
            EquipmentData firstEquipmentData = isEquipment ? Game.GetEquipmentData(SquadPerkData.equipment[0]) : null;

            nameText.text = isEquipment ? nameText.text = Game.GetEquipmentString(firstEquipmentData.name) : Game.GetSquadPerkString(SquadPerkData.name);
            descriptionText.text = Game.GetSquadPerkString(SquadPerkData.description);
            verboseDescriptionText.text = Game.GetSquadPerkString(SquadPerkData.verboseDescription);
            // The verbose text object is hidden when its looked-up string is empty.
            verboseDescriptionText.gameObject.SetActive(!string.IsNullOrEmpty(verboseDescriptionText.text));

            IsUnlocked = Game.IsSquadPerkUnlocked(SquadPerkData.id);
            lockedIndicator.SetActive(!IsUnlocked);
            if (!IsUnlocked) {
                EraData eraLocked = Game.GetNextEraSquadPerkIsAvailable(SquadPerkData);
                // If no next era is found, the previous locked text stays.
                if (eraLocked != null) { lockedText.text = Game.GetEraString(eraLocked.name); }
            }


            // Clearing the sprite first makes a non-equipment perk hide the image rather than keep
            // an earlier one.
            image.sprite = null;
            if (isEquipment && (firstEquipmentData != null)) {
                image.sprite = GameController.UIAtlasController.GetEquipmentSprite(firstEquipmentData.sprite);
                EquipmentSlotData equipmentSlotData = Game.GetEquipmentSlot(firstEquipmentData.requiredEquipmentSlot);
                equipmentSlotTypeIcon.sprite = GameController.UIAtlasController.GetEquipmentSlotSprite(equipmentSlotData.sprite);
                equipmentSlotTypeText.text = Game.GetEquipmentString(equipmentSlotData.name);
            }
            image.gameObject.SetActive(image.sprite != null);
            equipmentSlotTypeRoot.SetActive(isEquipment);
            UpdateEquipmentTraits(isEquipment ? SquadPerkData.equipment[0] : string.Empty);

            // A perk counts as active when Game's active perk for its type compares equal with ==
            // to this cell's data. Only unlocked, inactive perks show the button, and only while
            // highlighted.
            IsActivated = Game.GetActiveSquadPerk(SquadPerkData.type) == SquadPerkData;
            activatedIndicator.SetActive(IsActivated);
            activateButton.SetVisible(IsHighlighted && !IsActivated && IsUnlocked);
        }

        /// <summary>
        /// Shows the flash instantly, waits its in-time, hides it with the default animation, and
        /// waits its out-time before finishing.
        /// </summary>
        public IEnumerator DoPlayActivateAnimation() {
            if (!isInitialized) { Init(); }

            activateAnimationRoot.SetVisible(true, 0f);
            yield return Tools.GetPooledWaitForSeconds(activateAnimationRoot.DefaultAnimateInTime);
            activateAnimationRoot.SetVisible(false);
            yield return Tools.GetPooledWaitForSeconds(activateAnimationRoot.DefaultAnimateOutTime);
        }

        public void SelectActivateButton(bool doSelect) {
            if (!isInitialized) { Init(); }

            activateButton.Select(doSelect);
        }

        /// <summary>
        /// Reports the selection to the panel, then clears the inner button's selected state. A
        /// repeated call with false is ignored by both checks.
        /// </summary>
        private void UnlockButton_OnSelected(NavigableButton button, bool isSelected) {
            if (isSelected && controller != null) {
                controller.TriggerCellActivateButtonSelected(this);
            }
            if (isSelected) { button.Select(false); }
        }

        /// <summary>
        /// Rebuilds trait rows and skips traits whose name and description are both empty. The
        /// trait area is hidden when no rows remain.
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
        /// The cell itself never takes selection; activation goes through the inner activate
        /// button.
        /// </summary>
        public override void Select(bool doSelect) {
            // Noop
        }

        public override void Highlight(bool doHighlight) {
            base.Highlight(doHighlight);

            highlightedDetailsRoot.SetActive(IsHighlighted);
            activateButton.SetVisible(IsHighlighted && !IsActivated && IsUnlocked);
        }
    }
}
