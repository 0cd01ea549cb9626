/*
 * Shows a list of equipment, either a fixed reward list or a merchant's stock, and previews how
 * the active piece would change a reference unit. Callers set state with SetEquipment or
 * SetMerchant (each clears the other), SetReferenceUnit, SetSquad and SetActiveEquipment. They
 * then call UpdateEquipmentCells to rebuild the pooled cells and UpdateViewForActiveEquipment to
 * refresh the stats, squad display, bottom buttons and equipped-item panel. Input actions given to
 * SetInputListener are stored and handed to each cell only when cells are rebuilt, so it should
 * run before UpdateEquipmentCells. Button presses and cell highlights are only forwarded to
 * listeners through events.
 */
using System;
using System.Collections.Generic;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace Peltetix.SRRW.UI
{
	public class EquipmentRewardPanelController : AnimatingPanel
	{
		#region Public Properties

		/// <summary>
		/// The list that UpdateEquipmentCells iterates. In merchant mode it is rebuilt from the
		/// merchant's inventories on every update, so SetEquipment or SetMerchant must run before
		/// any update.
		/// </summary>
		public List<Equipment> Equipment
		{
			get;
			private set;
		}

		public Merchant Merchant
		{
			get;
			private set;
		}

		public Equipment ActiveEquipment
		{
			get;
			private set;
		}

		public Unit ReferenceUnit
		{
			get;
			private set;
		}

		public Squad Squad
		{
			get;
			private set;
		}

		public ChibiSquadDisplay ChibiSquadDisplay
		{
			get
			{
				return chibiSquadDisplay;
			}
		}

		public NavigableButton EquipButton
		{
			get
			{
				return equipButton;
			}
		}

		public NavigableButton CloseButton
		{
			get
			{
				return closeButton;
			}
		}

		public NavigableButton CycleNextButton
		{
			get
			{
				return cycleNextButton;
			}
		}

		public NavigableButton CyclePreviousButton
		{
			get
			{
				return cyclePreviousButton;
			}
		}

		public NavigableButton ShowInventoryButton
		{
			get
			{
				return showInventoryButton;
			}
		}

		public SimpleTextPopup ErrorMessagePopup
		{
			get
			{
				return errorMessagePopup;
			}
		}

		public EquipmentInfoPanel UnitEquipmentInfoPanel
		{
			get
			{
				return unitEquipmentInfoPanel;
			}
		}

		public NavigableButtonGroup ButtonGroup
		{
			get
			{
				return buttonGroup;
			}
		}

		/// <summary>
		/// True only after ShowHighlightedEquipmentEffectPanels(true) found a highlighted cell and
		/// opened its effect panels.
		/// </summary>
		public bool IsShowingEquipmentEffectsPanel
		{
			get;
			private set;
		}

		#endregion

		#region AnimatingPanel Methods

		/// <summary>
		/// Hides the equipped-item info panel with zero duration so it starts closed, and
		/// subscribes to highlight changes before the base initialisation runs.
		/// </summary>
		protected override void Init()
		{
			errorMessagePopup.Configure(false, true, true);
			unitStatBars.ShowText(UnitStatsList.TextMode.RemainingAndMax);
			unitEquipmentInfoPanel.SetVisible(false, 0);
			buttonGroup.OnHighlightedButtonChanged += ButtonGroup_OnHighlightedButtonChanged;
			base.Init();
		}

		#endregion

		#region EquipmentRewardPanelController Methods

		/// <summary>
		/// Only the button 1, button 2 and view-effects actions are stored, because cells built
		/// later need them. The close and inventory actions are bound straight to the bottom
		/// buttons, and the cycle buttons always use fixed action names.
		/// </summary>
		public void SetInputListener(GameInputListener inputListener, string button1Action, string button2Action, string closeButtonAction, string viewInventoryAction, string viewEffectsAction)
		{
			if (!isInitialized)
			{
				Init();
			}

			this.inputListener = inputListener;
			this.button1Action = button1Action;
			this.button2Action = button2Action;
			this.viewEffectsAction = viewEffectsAction;

			closeButton.ConfigureInputIcon(inputListener, closeButtonAction);
			equipButton.ConfigureInputIcon(inputListener, button2Action);
			cycleNextButton.ConfigureInputIcon(inputListener, "UICycleNext");
			cyclePreviousButton.ConfigureInputIcon(inputListener, "UICyclePrevious");
			showInventoryButton.ConfigureInputIcon(inputListener, viewInventoryAction);
		}

		/// <summary>
		/// Expects the array in the order button 1, button 2, close, inventory, effects. An array
		/// with fewer than five entries throws IndexOutOfRangeException.
		/// </summary>
		public void SetInputListener(GameInputListener inputListener, string[] actions)
		{
			SetInputListener(inputListener, actions[0], actions[1], actions[2], actions[3], actions[4]);
		}

		public void SetEquipment(List<Equipment> equipment)
		{
			if (!isInitialized)
			{
				Init();
			}

			// Clearing Merchant switches the panel to reward mode, so UpdateEquipmentCells shows
			// this list unchanged.
			Equipment = equipment;
			Merchant = null;
		}

		public void SetMerchant(Merchant merchant)
		{
			if (!isInitialized)
			{
				Init();
			}

			// Clearing Equipment leaves the merchant as the only source. UpdateEquipmentCells
			// rebuilds the list from its inventories.
			Equipment = null;
			Merchant = merchant;
		}

		/// <summary>
		/// Applies the setting to idle pooled cells as well as cells in use, so a cell obtained
		/// later keeps the same setting.
		/// </summary>
		public void EnableRewardOpeningAnimation(bool doEnable)
		{
			if (!isInitialized)
			{
				Init();
			}

			rewardOpeningAnimator.enabled = doEnable;

			foreach (EquipmentRewardPanelCellController cell in equipmentCellPool.GetAllPooledObjects<EquipmentRewardPanelCellController>())
			{
				cell.EnableRewardOpeningAnimation(doEnable);
			}

			foreach (EquipmentRewardPanelCellController cell in equipmentCellPool.GetAllObtainedObjects<EquipmentRewardPanelCellController>())
			{
				cell.EnableRewardOpeningAnimation(doEnable);
			}
		}

		public void SetReferenceUnit(Unit referenceUnit)
		{
			if (!isInitialized)
			{
				Init();
			}

			ReferenceUnit = referenceUnit;
			unitEquipmentInfoPanel.SetReferenceUnit(referenceUnit);
		}

		public void SetSquad(Squad squad)
		{
			if (!isInitialized)
			{
				Init();
			}

			Squad = squad;
			chibiSquadDisplay.SetSquad(Squad);
		}

		/// <summary>
		/// Highlights every built cell whose equipment matches by ==. It never unhighlights other
		/// cells, and cells built afterwards are not highlighted by this call.
		/// </summary>
		public void SetActiveEquipment(Equipment equipment)
		{
			if (!isInitialized)
			{
				Init();
			}

			ActiveEquipment = equipment;

			foreach (EquipmentRewardPanelCellController cell in equipmentCellPool.GetAllObtainedObjects<EquipmentRewardPanelCellController>())
			{
				if (cell.Equipment == equipment)
				{
					cell.Highlight(true);
				}
			}
		}

		public void UpdateEquipmentCells()
		{
			if (Merchant != null)
			{
				UpdateMerchantEquipment();
			}

			// Returns all cells to the pool before rebuilding, so the cells always match the
			// current list one to one.
			equipmentCellPool.Clear<EquipmentRewardPanelCellController>();

			foreach (Equipment equipment in Equipment)
			{
				EquipmentRewardPanelCellController cell = equipmentCellPool.Obtain<EquipmentRewardPanelCellController>();
				cell.SetController(this);

				cell.ConfigureButtonIcons(inputListener, button1Action, button2Action, viewEffectsAction);

				// Merchant cells show a cost in the resource type named by the game rules and a
				// sold state taken from the purchased inventory. Reward cells get dismiss and
				// equip labels instead.
				cell.ShowMerchantDetails(Merchant != null);
				if (Merchant != null)
				{
					cell.SetCost(Game.GetResourceType(Game.Rules.equipmentResourceType), equipment.EquipmentResourceValue);
					cell.SetIsSold(Merchant.PurchasedInventory.HasEquipment(equipment));
					cell.SetButtonText(Game.GetUIString("merchantMultiChoicePanelPurchaseButtonLabel"), Game.GetUIString("equipmentRewardPanelEquipButton"));
				}
				else
				{
					cell.SetButtonText(Game.GetUIString("equipmentRewardPanelDismissButton"), Game.GetUIString("equipmentRewardPanelEquipButton"));
				}

				cell.SetEquipment(equipment);

				cell.UpdateView();
			}

			// Refreshes navigation after the rebuild, so the button group sees the new cells.
			buttonGroup.RefreshButtonList();
		}

		/// <summary>
		/// Runs the refresh steps in a fixed order. Each one reads ReferenceUnit and
		/// ActiveEquipment, so those should be set first.
		/// </summary>
		public void UpdateViewForActiveEquipment()
		{
			if (!isInitialized)
			{
				Init();
			}

			UpdatePowerModifierAffectedPowers();

			UpdateChibiSquad();

			UpdateUnitStats();

			UpdateBottomButtons();

			UpdateActiveUnitEquipmentInfoPanel();
		}

		public void ShowEquippedPanel(bool doShow)
		{
			if (!isInitialized)
			{
				Init();
			}

			equippedPanel.SetVisible(doShow);

			if (doShow)
			{
				// The clip plays only when the panel is shown, not when it is hidden. The
				// purchased and put-in-inventory panels below do the same.
				AudioController.Play(getEquipmentAudio, 1, false, AudioController.MixerGroup.UIDucking);
			}
		}

		public void ShowPurchasedPanel(bool doShow)
		{
			if (!isInitialized)
			{
				Init();
			}

			purchasedPanel.SetVisible(doShow);

			if (doShow)
			{
				AudioController.Play(getEquipmentAudio, 1, false, AudioController.MixerGroup.UIDucking);
			}
		}

		public void ShowPutInInventoryPanel(bool doShow)
		{
			if (!isInitialized)
			{
				Init();
			}

			putInInventoryPanel.SetVisible(doShow);

			if (doShow)
			{
				AudioController.Play(getEquipmentAudio, 1, false, AudioController.MixerGroup.UIDucking);
			}
		}

		public void ShowHighlightedEquipmentEffectPanels(bool doShow)
		{
			if (!isInitialized)
			{
				Init();
			}

			// Closes every cell's effect panels first, so at most one cell, the highlighted one,
			// ends up with them open.
			IsShowingEquipmentEffectsPanel = false;

			foreach (EquipmentRewardPanelCellController cell in equipmentCellPool.GetAllObtainedObjects<EquipmentRewardPanelCellController>())
			{
				cell.ShowEffectPanels(false);
			}

			if (doShow)
			{
				EquipmentRewardPanelCellController cell = buttonGroup.HighlightedButton as EquipmentRewardPanelCellController;
				if (cell != null)
				{
					cell.ShowEffectPanels(true);
					IsShowingEquipmentEffectsPanel = true;
				}
			}
		}

		/// <summary>
		/// Does nothing when the highlighted button is not an equipment cell, such as a bottom
		/// button.
		/// </summary>
		public void NavigateHighlightedCellTraits(Vector2 direction)
		{
			EquipmentRewardPanelCellController cell = buttonGroup.HighlightedButton as EquipmentRewardPanelCellController;
			if (cell != null)
			{
				cell.NavigableScrollRect.NavigateTowards(direction);
			}
		}

		public void Button1Selected()
		{
			// The three events start with empty handlers, so they can be raised without a null
			// check.
			OnButton1Selected();
		}

		public void Button2Selected()
		{
			OnButton2Selected();
		}

		public void ViewEffectsButtonSelected()
		{
			OnViewEffectsButtonSelected();
		}

		/// <summary>
		/// Event that is raised when button 1 is selected.
		/// </summary>
		public event Action OnButton1Selected = () => { };

		/// <summary>
		/// Event that is raised when button 2 is selected.
		/// </summary>
		public event Action OnButton2Selected = () => { };

		/// <summary>
		/// Event that is raised when the user selects the view effects button.
		/// </summary>
		public event Action OnViewEffectsButtonSelected = () => { };

		/// <summary>
		/// Event that is raised when an EquipmentRewardPanelCellController is highlighted.
		/// </summary>
		public event Action<EquipmentRewardPanelCellController> OnEquipmentCellHighlighted = (a) => { };

		#endregion

		#region Private Methods

		/// <summary>
		/// Empties the affected-power cells and hides their root, so that section never shows here.
		/// </summary>
		private void UpdatePowerModifierAffectedPowers()
		{
			affectedPowerPool.Clear<GameMenuUnitLevelUpNewPowerAndTraitCell>();
			affectedPowersRoot.SetActive(false);
		}

		private void UpdateChibiSquad()
		{
			// The single-active-unit call runs after the can-equip marking, so the reference unit
			// is applied last.
			chibiSquadDisplay.SetUnitsPotentiallyActiveIfCanEquip(ActiveEquipment);
			chibiSquadDisplay.SetOnlyOneActiveUnit(ReferenceUnit);
			chibiSquadDisplay.ShowEquippableIndicators(ActiveEquipment);
		}

		private void UpdateUnitStats()
		{
			if (ReferenceUnit != null)
			{
				// Asks the reference unit for the stat change the active equipment would cause and
				// whether it has a fitting slot. Both values feed the preview on each panel.
				Unit.UnitStatValues statChanges = ReferenceUnit.GetStatChangeIfEquipped(ActiveEquipment);
				bool hasRequiredSlotType = ReferenceUnit.HasRequiredSlotType(ActiveEquipment);

				unitPowerStats.SetVisible(true);
				unitPowerStats.SetUnit(ReferenceUnit);
				unitPowerStats.UpdateView();
				unitPowerStats.EnablePreview(hasRequiredSlotType, statChanges);

				unitStatBars.SetVisible(true);
				unitStatBars.SetUnit(ReferenceUnit);
				unitStatBars.UpdateView();
				// The float deltas are cast to int, which truncates toward zero. For example, 12.7
				// max health shows as 12.
				unitStatBars.ShowHealthDelta(hasRequiredSlotType, (int)statChanges.maxHealth);
				unitStatBars.ShowShieldDelta(hasRequiredSlotType, (int)statChanges.maxShields);
				unitStatBars.ShowArmorDelta(hasRequiredSlotType, (int)statChanges.maxArmor);
				unitStatBars.ShowEnergyDelta(hasRequiredSlotType, (int)statChanges.maxEnergy);
			}
			else
			{
				// With no reference unit, both stat panels are hidden instead of previewing.
				unitPowerStats.SetVisible(false);
				unitStatBars.SetVisible(false);
			}
		}

		/// <summary>
		/// Walks slot indices 0 to Size-1 of the merchant's inventory. An unsold item in a slot
		/// wins; otherwise the purchased inventory's item at the same index is used, so sold items
		/// keep their place. For example, with Size 3 and slot 1 sold, the list is [inventory 0,
		/// purchased 1, inventory 2]. A slot empty in both inventories is skipped, so the list
		/// shortens.
		/// </summary>
		private void UpdateMerchantEquipment()
		{
			Equipment = new List<Equipment>();

			int inventorySlots = Merchant.Inventory.Size;
			for (int index = 0; index < inventorySlots; index++)
			{
				if (Merchant.Inventory.HasEquipmentInSlot(index))
				{
					Equipment e = Merchant.Inventory.GetEquipmentInSlot(index);
					if (e != null)
					{
						Equipment.Add(e);
					}
				}
				else if (Merchant.PurchasedInventory.HasEquipmentInSlot(index))
				{
					Equipment e = Merchant.PurchasedInventory.GetEquipmentInSlot(index);
					if (e != null)
					{
						Equipment.Add(e);
					}
				}
			}
		}

		private void UpdateBottomButtons()
		{
			closeButton.SetVisible(Merchant != null);
			// The equip button is always hidden here. The close button shows only in merchant
			// mode, but both labels are still set for each mode.
			equipButton.SetVisible(false);

			if (Merchant != null)
			{
				closeButton.SetText(Game.GetUIString("merchantMultiChoicePanelCloseButtonLabel"));
				equipButton.SetText(Game.GetUIString("merchantMultiChoicePanelPurchaseButtonLabel"));
			}
			else
			{
				closeButton.SetText(Game.GetUIString("equipmentRewardPanelDismissButton"));
				equipButton.SetText(Game.GetUIString("equipmentRewardPanelEquipButton"));
			}
		}

		/// <summary>
		/// Opens the info panel only when the reference unit has a slot for the active equipment
		/// (index 0 or more) and that slot already holds something. For example, index -1 or an
		/// empty slot hides the panel.
		/// </summary>
		private void UpdateActiveUnitEquipmentInfoPanel()
		{
			bool doOpenPanel = false;
			if (ReferenceUnit != null && ActiveEquipment != null)
			{
				int slotIndex = ReferenceUnit.GetEquipmentSlotFor(ActiveEquipment);

				if (slotIndex >= 0)
				{
					Equipment currentEquipment = ReferenceUnit.Equipment.GetEquipmentInSlot(slotIndex);
					if (currentEquipment != null)
					{
						unitEquipmentInfoPanel.SetEquipment(currentEquipment);
						unitEquipmentInfoPanel.UpdateView();

						doOpenPanel = true;
					}
				}
			}

			unitEquipmentInfoPanel.SetVisible(doOpenPanel);
		}

		private void ButtonGroup_OnHighlightedButtonChanged(NavigableButtonGroup buttonGroup, NavigableButton oldHighlight, NavigableButton newHighlight)
		{
			// Null highlights and highlights of non-cell buttons are ignored, so listeners receive
			// only equipment cells.
			if (newHighlight != null && newHighlight is EquipmentRewardPanelCellController)
			{
				OnEquipmentCellHighlighted((newHighlight as EquipmentRewardPanelCellController));
			}
		}

		#endregion

		[Header("Equipment Reward Panel Controller")]
		[SerializeField]
		private ObjectPool equipmentCellPool = null;
		[SerializeField]
		private ObjectPool affectedPowerPool = null;
		[SerializeField]
		private GameObject affectedPowersRoot = null;
		[SerializeField]
		private ChibiSquadDisplay chibiSquadDisplay = null;
		[SerializeField]
		private UnitPowerStatsPanel unitPowerStats = null;
		[SerializeField]
		private UnitStatBars unitStatBars = null;
		[SerializeField]
		private NavigableButton equipButton = null;
		[SerializeField]
		private NavigableButton closeButton = null;
		[SerializeField]
		private NavigableButton cycleNextButton = null;
		[SerializeField]
		private NavigableButton cyclePreviousButton = null;
		[SerializeField]
		private NavigableButton showInventoryButton = null;
		[SerializeField]
		private SimpleTextPopup errorMessagePopup = null;
		[SerializeField]
		private AnimatingPanel equippedPanel = null;
		[SerializeField]
		private AnimatingPanel putInInventoryPanel = null;
		[SerializeField]
		private AnimatingPanel purchasedPanel = null;
		[SerializeField]
		private EquipmentInfoPanel unitEquipmentInfoPanel = null;
		[SerializeField]
		private NavigableButtonGroup buttonGroup = null;
		[SerializeField]
		private Animator rewardOpeningAnimator = null;

		[SerializeField]
		private AudioClip panelOpenAudio;
		[SerializeField]
		private AudioClip getEquipmentAudio;

		private List<UnitPower> affectedPowers = new List<UnitPower>();
		/// <summary>
		/// The listener and the three action names below come from SetInputListener and are passed
		/// to each cell in UpdateEquipmentCells.
		/// </summary>
		private GameInputListener inputListener;
		private string button1Action;
		private string button2Action;
		private string viewEffectsAction;

		/// <summary>
		/// Plays the open clip every time the object is enabled, not only the first time.
		/// </summary>
		void OnEnable()
		{
			AudioController.Play(panelOpenAudio, 1, false, AudioController.MixerGroup.UIDucking);
		}
	}
}
