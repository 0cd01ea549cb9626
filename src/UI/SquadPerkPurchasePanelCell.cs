/*
 * A list entry for one meta unlock that shows its name, descriptions, lock era, cost and purchase
 * state, and holds a separate unlock button. The cell itself can be highlighted but not selected.
 * Highlighting reveals the verbose description and, when the unlock can be bought, the unlock
 * button. Pressing that button forwards the cell to its controller panel and deselects the button
 * again. SetMetaPurchasedUnlockData must come before UpdateView, which reads all state from Game,
 * and SetUnlockFillAmount drives the hold-to-unlock fill and its sound.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class SquadPerkPurchasePanelCell : NavigableButton
    {
        [Header("Squad Perk Purchase Panel Cell")]
        [SerializeField]
        private TextMeshProUGUI nameText;

        [SerializeField]
        private TextMeshProUGUI descriptionText;

        [SerializeField]
        private GameObject verboseDescriptionRoot;
        [SerializeField]
        private TextMeshProUGUI verboseDescriptionText;

        [Space(8f)]
        [SerializeField]
        private GameObject resourceRoot;

        [SerializeField]
        private Image resourceIcon;

        [SerializeField]
        private TextMeshProUGUI resourceCost;

        [SerializeField]
        private TextMeshEffector cannotAffordTextEffector;

        [Space(8f)]
        [SerializeField]
        private NavigableButton unlockButton;

        [SerializeField]
        private GameObject unlockedIndicator;

        [SerializeField]
        private AnimatingPanel unlockAnimationRoot;

        [SerializeField]
        private Image unlockingFillImage;

        [SerializeField]
        private AudioClip holdToUnlockAudio;

        [Space(8f)]
        [SerializeField]
        private GameObject lockedIndicator;

        [SerializeField]
        private TextMeshProUGUI lockedText;

        private SquadPerkPurchasePanel controller;

        /// <summary>
        /// Holds the ID returned by AudioController.Play while the hold sound plays and is empty
        /// otherwise, so the sound starts only once per hold.
        /// </summary>
        private string holdToLevelUpAudioID;

        public MetaPurchasedUnlockData MetaPurchasedUnlockData { get; private set; }
        /// <summary>
        /// The button is only visible while the cell is highlighted, so this is true only for the
        /// highlighted cell when its unlock can be bought.
        /// </summary>
        public bool IsUnlockButtonEnabled { get { return unlockButton.IsVisible && unlockButton.IsEnabled; } }
        public bool IsUnlocked { get; private set; }
        public bool IsPurchased { get; private set; }

        protected override void Init()
        {
            verboseDescriptionRoot.SetActive(false);
            cannotAffordTextEffector.SetEnabled(false);
            unlockedIndicator.SetActive(false);
            unlockAnimationRoot.SetVisible(false, 0f);
            unlockButton.ConfigureInputIcon(MapController.InputListener, "UIConfirm");
            unlockButton.OnSelected += UnlockButton_OnSelected;
            base.Init();
        }

        public void SetMetaPurchasedUnlockData(MetaPurchasedUnlockData metaPurchasedUnlockData)
        {
            if (!isInitialized)
                Init();
            MetaPurchasedUnlockData = metaPurchasedUnlockData;
        }

        public void SetController(SquadPerkPurchasePanel controller)
        {
            if (!isInitialized)
                Init();
            this.controller = controller;
        }

        public void UpdateView()
        {
            if (!isInitialized)
                Init();
            // Without data, nothing is changed.
            if (MetaPurchasedUnlockData == null)
                return;
            nameText.text = Game.GetMetaUnlockString(MetaPurchasedUnlockData.name);
            descriptionText.text = Game.GetMetaUnlockString(MetaPurchasedUnlockData.description);
            verboseDescriptionText.text = Game.GetMetaUnlockString(MetaPurchasedUnlockData.verboseDescription);
            IsUnlocked = Game.IsMetaUnlockUnlocked(MetaPurchasedUnlockData.id);
            lockedIndicator.SetActive(!IsUnlocked);
            if (!IsUnlocked)
            {
                EraData nextEra = Game.GetNextEraMetaUnlockIsAvailable(MetaPurchasedUnlockData);
                // If no next era is found, the locked text keeps whatever it held before.
                if (nextEra != null)
                    lockedText.text = Game.GetEraString(nextEra.name);
            }
            IsPurchased = Game.HasPurchasedMetaUnlock(MetaPurchasedUnlockData);
            unlockedIndicator.SetActive(IsPurchased);
            // The button is enabled only for unlocked, unpurchased unlocks, and may be disabled
            // again below if the player can't afford it. It is shown only while the cell is
            // highlighted, matching Highlight.
            unlockButton.SetEnabled(IsUnlocked && !IsPurchased);
            unlockButton.SetVisible(IsHighlighted && IsUnlocked && !IsPurchased);
            resourceRoot.SetActive(IsUnlocked && !IsPurchased);
            if (!IsPurchased)
            {
                ResourceCollection cost = Game.GetMetaUnlockCost(MetaPurchasedUnlockData);
                ResourceType resourceType = Game.MetaPurchasedUnlockResourceType;
                if (cost != null)
                {
                    resourceIcon.sprite = UIAtlasController.GetResourceSprite(resourceType.Icon);
                    resourceIcon.color = resourceType.Colour;
                    resourceCost.text = Tools.GetPooledStringFromInt(cost[resourceType]);
                    bool canAfford = Game.CanPlayerAfford(cost.ReadOnly);
                    cannotAffordTextEffector.SetEnabled(!canAfford);
                    // Affordability can only turn the button off here, never on.
                    if (unlockButton.IsEnabled && !canAfford)
                        unlockButton.SetEnabled(false);
                }
            }
        }

        public void SetUnlockFillAmount(float amount)
        {
            if (!isInitialized)
                Init();
            unlockingFillImage.fillAmount = amount;
            // For example, fills of 0.2 then 0.5 start the sound once, on 0.2; a later 0 stops it
            // and clears the ID so the next hold starts it again.
            if (amount != 0f && string.IsNullOrEmpty(holdToLevelUpAudioID))
            {
                holdToLevelUpAudioID = AudioController.Play(holdToUnlockAudio, 1f, false, AudioController.MixerGroup.UI);
            }
            else if (amount == 0f && !string.IsNullOrEmpty(holdToLevelUpAudioID))
            {
                AudioController.Stop(holdToLevelUpAudioID, 0.1f);
                holdToLevelUpAudioID = string.Empty;
            }
        }

        public IEnumerator DoPlayUnlockAnimation()
        {
            if (!isInitialized)
                Init();
            unlockAnimationRoot.SetVisible(true, 0f);
            // Waiting out both animation times means a caller that yields on this coroutine
            // resumes only after the panel has animated in and out.
            yield return Tools.GetPooledWaitForSeconds(unlockAnimationRoot.DefaultAnimateInTime);
            unlockAnimationRoot.SetVisible(false);
            yield return Tools.GetPooledWaitForSeconds(unlockAnimationRoot.DefaultAnimateOutTime);
        }

        public void SelectUnlockButton(bool doSelect)
        {
            if (!isInitialized)
                Init();
            unlockButton.Select(doSelect);
        }

        private void UnlockButton_OnSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected && controller != null)
            {
                controller.TriggerCellUnlockButtonSelected(this);
            }
            // Deselected at once so the button doesn't stay selected and the next press selects it
            // again.
            if (isSelected)
                button.Select(false);
        }

        /// <summary>
        /// Selection is ignored, so navigation only highlights the cell and its unlock button
        /// carries the action.
        /// </summary>
        public override void Select(bool doSelect) //Make unselectable
        {
        }

        public override void Highlight(bool doHighlight)
        {
            base.Highlight(doHighlight);
            verboseDescriptionRoot.SetActive(IsHighlighted);
            unlockButton.SetVisible(IsHighlighted && IsUnlocked && !IsPurchased);
        }
    }
}
