/*
 * Shows one hero perk as a buyable row with its name, description, lock state, cost and a
 * hold-to-upgrade button. The panel sets the perk and the controller, then calls UpdateView, which
 * computes IsUnlocked and IsMaxed. Highlight later reuses those two values to show the verbose
 * description and the upgrade button only while the row is highlighted. Presses on the upgrade
 * button are forwarded to the panel. SetUpgradeFillAmount and DoPlayUpgradeAnimation show the hold
 * progress and the finished upgrade.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DG.Tweening;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
	public class HeroPerkPurchasePanelCell : NavigableButton
	{
		[Header("Hero Perk Purchase Panel Cell")]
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
		private GameObject descriptiveIconRoot;

		[SerializeField]
		private Image descriptiveIcon;

		[SerializeField]
		private TextMeshProUGUI descriptiveIconText;

		[Space(8f)]
		[SerializeField]
		private GameObject resourceRoot;

		[SerializeField]
		private Image resourceIcon;

		[SerializeField]
		private TextMeshProUGUI resourceCost;

		[SerializeField]
		private Color canAffordColour;

		[SerializeField]
		private Color cannotAffordColour;

		[Space(8f)]
		[SerializeField]
		private GameObject maxedOutIndicator;

		[Space(8f)]
		[SerializeField]
		private GameObject lockedIndicator;

		[SerializeField]
		private TextMeshProUGUI lockedText;

		[Space(8f)]
		[SerializeField]
		private NavigableButton upgradeButton;

		[SerializeField]
		private AnimatingPanel upgradeAnimationRoot;

		[SerializeField]
		private Image upgradingFillImage;

		[SerializeField]
		private AudioClip holdToUnlockAudio = null;

		/// <summary>
		/// Set through SetController; while it is null, upgrade button presses are not forwarded.
		/// </summary>
		private HeroPerkPurchasePanel controller;
		/// <summary>
		/// ID of the hold sound that is playing; null or empty means no sound is playing.
		/// </summary>
		private string holdToLevelUpAudioID;

		public HeroPerkData HeroPerkData { 
			get; 
			private set;	
		}

		public bool IsUpgradeButtonEnabled => upgradeButton.IsVisible && upgradeButton.IsEnabled;

		public bool IsUnlocked { get; private set; }

		public bool IsMaxed { get; private set; }

		#region Init

		protected override void Init()
        {
			verboseDescriptionRoot.SetActive(false);
			descriptiveIconRoot.SetActive(false);
			maxedOutIndicator.SetActive(false);
			upgradeAnimationRoot.SetVisible(false, 0f);

			// The cell listens to its own upgrade button and forwards presses in
			// UpgradeButton_OnSelected.
			upgradeButton.OnSelected += UpgradeButton_OnSelected;

			base.Init();
        }
		#endregion

		#region Public Methods

		public void SetHeroPerkData(HeroPerkData heroPerkData)
		{
			if (!isInitialized)
			{
				Init();
			}

			HeroPerkData = heroPerkData;
		}

		public void SetController(HeroPerkPurchasePanel controller)
		{
			if (!isInitialized)
			{
				Init();
			}

			this.controller = controller;
		}

		public void UpdateView(bool isMaxedOut = false)
        {
			if (!isInitialized)
			{
				Init();
			}

			if (HeroPerkData == null)
			{
				return;
			}
			nameText.text = Game.GetHeroPerkString(HeroPerkData.group);
			descriptionText.text = Game.GetHeroPerkString(HeroPerkData.description);
			verboseDescriptionText.text = Game.GetHeroPerkString(HeroPerkData.verboseDescription);
			
			IsUnlocked = Game.IsHeroPerkUnlocked(HeroPerkData.id);
			lockedIndicator.SetActive(!IsUnlocked);
			// For a locked perk, the text names the era in which it becomes available; if there is
			// no such era, the previous text stays.
			if (!IsUnlocked)
			{
				var nextEraUnlocked = Game.GetNextEraHeroPerkIsAvailable(HeroPerkData);
				if(nextEraUnlocked != null)
                {
					lockedText.text = Game.GetEraString(nextEraUnlocked.name);
				}
			}

			// A locked perk never counts as maxed, so it shows the lock rather than the maxed
			// indicator.
			IsMaxed = isMaxedOut && IsUnlocked;
			maxedOutIndicator.SetActive(IsMaxed);

			var hasDescriptiveIcon = IsUnlocked && !string.IsNullOrEmpty(HeroPerkData.descriptiveIcon);
			descriptiveIconRoot.SetActive(hasDescriptiveIcon);
			if(hasDescriptiveIcon)
            {
				descriptiveIcon.sprite = GameController.UIAtlasController.GetHeroPerkDescriptiveSprite(HeroPerkData.descriptiveIcon);
				descriptiveIconText.text = Game.GetHeroPerkString(HeroPerkData.descriptiveIconText);
            }

			// The button is enabled for an unlocked, unmaxed perk and is disabled further down if
			// the player cannot afford it. It is visible only while this row is highlighted.
			upgradeButton.SetEnabled(IsUnlocked && !IsMaxed);
			upgradeButton.SetVisible(IsHighlighted && IsUnlocked && !IsMaxed);

			resourceRoot.SetActive(IsUnlocked && !IsMaxed);
			// The cost is still computed for locked perks, even though resourceRoot is hidden for
			// them. With a null cost, the cost display and the button state are left as they were.
			if (!IsMaxed)
			{
				var cost = Game.GetHeroPerkUpgradeCost(HeroPerkData);
				var resourceType = Game.HeroPerkUpgradeResourceType;
				if (cost != null)
				{
					resourceIcon.sprite = UIAtlasController.GetResourceSprite(resourceType.Icon);
					resourceIcon.color = resourceType.Colour;
					// Only the amount of the upgrade resource type is shown, while affordability
					// is checked against the whole cost.
					resourceCost.text = Tools.GetPooledStringFromInt(cost[resourceType]);

					var canAfford = Game.CanPlayerAfford(cost.ReadOnly);
					resourceCost.color = canAfford ? canAffordColour : cannotAffordColour;
					if (upgradeButton.IsEnabled && !canAfford)
					{
						upgradeButton.SetEnabled(false);
					}
				}
			}
		}

		public void SetUpgradeFillAmount(float amount)
		{
			if (!isInitialized)
			{
				Init();
			}

			upgradingFillImage.fillAmount = amount;
			// play fill audio
			if (amount != 0.0f && string.IsNullOrEmpty(holdToLevelUpAudioID))
            {
				holdToLevelUpAudioID = AudioController.Play(holdToUnlockAudio, 1.0f, false, AudioController.MixerGroup.UI);
			}
            else if (amount == 0.0f && !string.IsNullOrEmpty(holdToLevelUpAudioID))
			{
				AudioController.Stop(holdToLevelUpAudioID, 0.1f);
				holdToLevelUpAudioID = string.Empty;
			}
		}

		/// <summary>
		/// Shows the upgrade effect at once, waits its animate-in time, then hides it with its
		/// default animation and waits the animate-out time. A caller yielding on this coroutine
		/// resumes only after both waits.
		/// </summary>
		public IEnumerator DoPlayUpgradeAnimation()
		{
			if (!isInitialized)
			{
				Init();
			}

			// play the animation
			upgradeAnimationRoot.SetVisible(true, 0.0f);
			yield return Tools.GetPooledWaitForSeconds(upgradeAnimationRoot.DefaultAnimateInTime);

			upgradeAnimationRoot.SetVisible(false);
			yield return Tools.GetPooledWaitForSeconds(upgradeAnimationRoot.DefaultAnimateOutTime);
		}

		public void SelectUpgradeButton(bool doSelect = true)
        {
			if (!isInitialized)
			{
				Init();
			}

			upgradeButton.Select(doSelect);
		}

		#endregion

		private void UpgradeButton_OnSelected(NavigableButton button, bool isSelected)
		{
			if (isSelected && controller != null)
			{
				controller.TriggerCellUpgradeButtonSelected(this);
			}

			// make sure this button never spends selection as it is just used for holding
			if (isSelected)
            {
				button.Select(false);
            }
		}

        /// <summary>
        /// The cell itself never takes selection; it is only highlighted, and actions go through
        /// the upgrade button.
        /// </summary>
        public override void Select(bool doSelect)
        {
			//Dont use
        }

        public override void Highlight(bool doHighlight)
        {
            base.Highlight(doHighlight);

			// Relies on IsUnlocked and IsMaxed as computed by the last UpdateView.
			verboseDescriptionRoot.SetActive(IsHighlighted);
			upgradeButton.SetVisible(IsHighlighted && IsUnlocked && !IsMaxed);
		}
    }
}
