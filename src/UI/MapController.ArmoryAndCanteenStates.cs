/*
 * Defines three map states for the rebel base screens: one for activating and unlocking squad
 * perks of a building type, one for buying and managing equipment in the armory, and one for
 * moving the base actor around the canteen. The perk and armory states subscribe their handlers to
 * the shared input listener and to their panel's events in OnEnter and remove exactly those
 * handlers in OnExit, so only the current state reacts to input. Purchase and activation handlers
 * start coroutines on mapController that turn map and UI input off while a cell animation plays,
 * turn it back on, then refresh the panel. In those two states, back input plays the cancel clip
 * and replaces the state with a RebelBaseMapState, and the button info bar appears only for non
 * keyboard-and-mouse schemes.
 */
using UnityEngine;
using UnityEngine.UI;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Data;
using Microsoft.Win32;
using static Peltetix.SRRW.UI.ControllerSupport;
using DG.Tweening;
using TMPro;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

namespace Peltetix.SRRW.UI
{
	public partial class MapController : GameMonoBehaviour
	{
		#region Rebel Base state classes

		public partial class RebelBaseActivateSquadPerkState : MapState
		{
			/// <summary>
			/// Wires the perk panel to input and shows it for the current buildingType. The
			/// resource panel is limited to Core resources.
			/// </summary>
			public override void OnEnter()
			{
				mapController.GameController.ToggleMapInputListener(true);
				mapController.InputListener.RevertDirectionalInputSettings();
				mapController.InputListener.OnInputSchemeChanged += OnInputSchemeChanged;
				mapController.InputListener.OnDirectionalInput += InputListener_OnDirectionalInput;
				mapController.InputListener.OnBack += OnBack;
				mapController.InputListener.OnCycleNext += OnCycleNext;
				mapController.InputListener.OnCyclePrevious += OnCyclePrevious;
				mapController.InputListener.OnConfirm += OnConfirm;
				mapController.InputListener.OnPurchaseButtonDown += OnPurchaseButtonDown;
				mapController.InputListener.OnPurchaseButtonHeld += OnPurchaseButtonHeld;
				mapController.InputListener.OnPurchaseButtonUp += OnPurchaseButtonUp;

				mapController.squadPerkActivatePanel.OnCellActivateButtonSelected += OnCellActivateButtonSelected;
				mapController.squadPerkActivatePanel.OnCellUnlockButtonSelected += OnCellUnlockButtonSelected;
				mapController.squadPerkActivatePanel.MouseBackButton.OnSelected += MouseBackButton_OnSelected;
				mapController.squadPerkActivatePanel.ButtonGroup.OnHighlightedButtonChanged += ButtonGroup_OnHighlightedButtonChanged;

				mapController.squadPerkActivatePanel.SetVisible(true);
				mapController.squadPerkActivatePanel.UpdateViewForType(buildingType);

				mapController.playerResourcePanel.SetVisible(true);
				mapController.playerResourcePanel.OnlyShowResourcesOfUIType(Engine.ResourceType.UIType.Core);

				// The scheme handler only fires on a change, so it is run once here to set the
				// info bar and mouse back button for the scheme already in use.
				OnInputSchemeChanged(mapController.InputListener.CurrentInputScheme);
			}

			/// <summary>
			/// Removes each handler that OnEnter added and restores map movement direction
			/// settings, so later states do not receive perk panel input.
			/// </summary>
			public override void OnExit()
			{
				mapController.GameController.ToggleMapInputListener(false);
				mapController.InputListener.SetMapMovementDirectionalInputSettings();
				mapController.InputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
				mapController.InputListener.OnDirectionalInput -= InputListener_OnDirectionalInput;
				mapController.InputListener.OnBack -= OnBack;
				mapController.InputListener.OnCycleNext -= OnCycleNext;
				mapController.InputListener.OnCyclePrevious -= OnCyclePrevious;
				mapController.InputListener.OnConfirm -= OnConfirm;
				mapController.InputListener.OnPurchaseButtonDown -= OnPurchaseButtonDown;
				mapController.InputListener.OnPurchaseButtonHeld -= OnPurchaseButtonHeld;
				mapController.InputListener.OnPurchaseButtonUp -= OnPurchaseButtonUp;

				mapController.squadPerkActivatePanel.OnCellActivateButtonSelected -= OnCellActivateButtonSelected;
				mapController.squadPerkActivatePanel.OnCellUnlockButtonSelected -= OnCellUnlockButtonSelected;
				mapController.squadPerkActivatePanel.MouseBackButton.OnSelected -= MouseBackButton_OnSelected;
				mapController.squadPerkActivatePanel.ButtonGroup.OnHighlightedButtonChanged -= ButtonGroup_OnHighlightedButtonChanged;

				// Cleared in PlayUnlockAnimation just before the switch to the confirmation state,
				// which keeps the panel on screen for that state.
				if (hideActivatePanelOnExit)
				{
					mapController.squadPerkActivatePanel.SetVisible(false);
				}
				// Any partly filled hold-to-select button is reset so that no fill is left on
				// screen.
				mapController.squadPerkActivatePanel.StopAllFillToSelectButtons();

				mapController.buttonInfoBar.SetVisible(false);
				mapController.playerResourcePanel.SetVisible(false);
			}

			/// <summary>
			/// Keeps the camera on the rebel base actor on every fixed step while this screen is
			/// open.
			/// </summary>
			public override void FixedUpdate(
				float deltaTime)
			{
				mapController.SetCameraFocalPoint(mapController.rebelBaseMapActor.Position);
			}

			private void OnInputSchemeChanged(GameInputScheme inputScheme)
			{
				// Controllers get the info bar hints, while keyboard and mouse gets a clickable
				// back button instead. Exactly one of the two is shown.
				mapController.buttonInfoBar.SetVisible(inputScheme != GameInputScheme.KeyboardMouse);
				mapController.squadPerkActivatePanel.MouseBackButton.SetVisible(inputScheme == GameInputScheme.KeyboardMouse);

				if (inputScheme != GameInputScheme.KeyboardMouse)
				{
					mapController.buttonInfoBar.Configure(mapController.InputListener);
					// The bar is cleared before cells are added, so switching schemes repeatedly
					// does not stack duplicate hints.
					mapController.buttonInfoBar.RemoveAllCells();

					mapController.buttonInfoBar.AddCell("UIConfirm", mapController.Game.GetUIString("bibSelect"), ButtonInfoBar.AnchorPosition.Left);
					mapController.buttonInfoBar.AddCell("UIBack", mapController.Game.GetUIString("bibBack"), ButtonInfoBar.AnchorPosition.Right);
				}
			}

			protected override void InputListener_OnDirectionalInput(Vector2 input)
			{
				mapController.squadPerkActivatePanel.ButtonGroup.NavigateTowards(input);
			}

			private void OnBack()
			{
				mapController.AudioController.Play(mapController.AudioController.DefaultBackOrCancelClip, 1, false, AudioController.MixerGroup.UI);
				mapController.State = new RebelBaseMapState(mapController, false, false);
			}

			private void OnConfirm()
			{
				// Confirm only activates perks. Unlocking goes through the hold-to-fill purchase
				// button handled below.
				mapController.squadPerkActivatePanel.SelectHighlightedCellActivateButton();
			}

			/// <summary>
			/// Starts the hold timer. Clearing requirePurchaseButtonPress lets held events fill the
			/// button again after a completed purchase or a highlight change.
			/// </summary>
			private void OnPurchaseButtonDown()
			{
				purchaseButtonPressedStartTime = Time.time;
				requirePurchaseButtonPress = false;
			}

			/// <summary>
			/// Fills the highlighted unlock cell's button for as long as the purchase button is
			/// held, and buys it once the hold reaches fillTime.
			/// </summary>
			private void OnPurchaseButtonHeld()
			{
				if (requirePurchaseButtonPress)
				{
					return;
				}

				var highlight = mapController.squadPerkActivatePanel.ButtonGroup.HighlightedButton;
				if (highlight == null)
				{
					return;
				}

				// Only unlock cells take a hold purchase. Other highlighted buttons ignore held
				// input.
				if (highlight is MetaPurchaseUnlockPanelCell)
				{
					var unlockPanelCell = highlight as MetaPurchaseUnlockPanelCell;
					if (!unlockPanelCell.IsUnlockButtonEnabled)
					{
						return;
					}

					var heldDuration = Time.time - purchaseButtonPressedStartTime;
					var fillTime = 0.5f;

					// Fill is the fraction of fillTime held. For example, a 0.25 s hold gives 0.25
					// / 0.5 = 0.5, a half fill. Values past 1 are possible on the frame the hold
					// completes.
					unlockPanelCell.SetUnlockFillAmount(heldDuration / fillTime);
					if (heldDuration >= fillTime)
					{
						// At 0.5 s or more the unlock is selected once and the fill reset. Setting
						// requirePurchaseButtonPress then makes further held events return early,
						// so the player must release and press again before another purchase
						// starts.
						unlockPanelCell.SelectUnlockButton(true);
						unlockPanelCell.SetUnlockFillAmount(0);

						requirePurchaseButtonPress = true;
					}
				}
			}

			private void OnPurchaseButtonUp()
			{
				mapController.squadPerkActivatePanel.StopAllFillToSelectButtons();
			}

			/// <summary>
			/// Moving the highlight cancels any fill in progress and needs a fresh press, so a hold
			/// started on one cell cannot complete on another.
			/// </summary>
			private void ButtonGroup_OnHighlightedButtonChanged(NavigableButtonGroup group, NavigableButton oldHighlight, NavigableButton currentHighlight)
			{
				requirePurchaseButtonPress = true;
				mapController.squadPerkActivatePanel.StopAllFillToSelectButtons();
			}

			private void OnCyclePrevious()
			{
				// Nothing for now
			}

			private void OnCycleNext()
			{
				// Nothing for now
			}

			/// <summary>
			/// Cells without perk data are ignored. Otherwise the perk is activated in game data
			/// first, and only then does the animation play.
			/// </summary>
			private void OnCellActivateButtonSelected(SquadPerkActivatePanelCell cell)
			{
				if (cell.SquadPerkData != null)
				{
					mapController.Game.ActivateSquadPerk(cell.SquadPerkData);
					mapController.StartCoroutine(PlayActivateAnimation(cell));
				}
			}

			/// <summary>
			/// Map and UI input are off while the activate animation plays, which keeps the player
			/// from navigating or confirming mid-animation. The panel is rebuilt afterwards so it
			/// shows the new activation state.
			/// </summary>
			private IEnumerator PlayActivateAnimation(SquadPerkActivatePanelCell cell)
			{
				mapController.GameController.ToggleMapInputListener(false);
				mapController.inputListener.IsUIActive = false;

				yield return cell.DoPlayActivateAnimation();

				mapController.GameController.ToggleMapInputListener(true);
				mapController.inputListener.IsUIActive = true;

				mapController.squadPerkActivatePanel.UpdateViewForType(buildingType);
			}

			private void OnCellUnlockButtonSelected(MetaPurchaseUnlockPanelCell cell)
			{
				if (cell.MetaPurchasedUnlockData != null)
				{
					// Get the previously locked metaunlocks from the preview prior to the purchase. 
					// The visuals will not update correctly because the Armory screen becomes the same as the Activation screen.
					var lockedSquadPerks = new List<string>();

					// Each meta unlock that this purchase unlocks and that is still locked is
					// recorded now. After the purchase they all read as unlocked, and the list is
					// passed on to the confirmation state.
					foreach (var unlockedMetaUnlock in cell.MetaPurchasedUnlockData.unlockMetaPurchasedUnlocks)
					{
						if (!mapController.Game.IsMetaUnlockUnlocked(unlockedMetaUnlock))
						{
							lockedSquadPerks.Add(unlockedMetaUnlock);
						}
					}

					// Purchase the Metaunlock
					if (mapController.Game.PurchaseMetaUnlock(cell.MetaPurchasedUnlockData))
					{
						// The animation only runs when PurchaseMetaUnlock returns true. A failed
						// purchase leaves the view unchanged.
						mapController.StartCoroutine(PlayUnlockAnimation(cell, lockedSquadPerks));
					}
				}
			}

			/// <summary>
			/// After the unlock animation, input is restored. The first unlocked squad perk that
			/// matches buildingType and has at least one equipment entry hands control to a
			/// confirmation state. If none matches, the panel is simply refreshed.
			/// </summary>
			private IEnumerator PlayUnlockAnimation(MetaPurchaseUnlockPanelCell cell, List<string> furtherUnlocks)
			{
				mapController.GameController.ToggleMapInputListener(false);
				mapController.inputListener.IsUIActive = false;

				yield return cell.DoPlayUnlockAnimation();

				mapController.GameController.ToggleMapInputListener(true);
				mapController.inputListener.IsUIActive = true;

				var squadPerkIds = cell.MetaPurchasedUnlockData.unlockSquadPerks;
				var doFurtherAnimation = false;
				foreach (var squadPerkId in squadPerkIds)
				{
					var squadPerkData = mapController.Game.GetSquadPerkData(squadPerkId);
					if (squadPerkData.type.Equals(buildingType) && squadPerkData.equipment.Length > 0)
					{
						hideActivatePanelOnExit = false;
						mapController.State = new RebelBaseActivateSquadPerkConfirmationState(mapController, cell.MetaPurchasedUnlockData, squadPerkData, buildingType, furtherUnlocks);
						doFurtherAnimation = true;
						// Only the first matching perk leads to a confirmation. Any later matches
						// in unlockSquadPerks are not visited.
						break;
					}
				}

				// When the state was switched, the panel is not rebuilt here. The refresh only
				// happens when this state stays current.
				if (!doFurtherAnimation)
				{
					mapController.squadPerkActivatePanel.UpdateViewForType(buildingType);
				}
			}

			/// <summary>
			/// The button is deselected before going back, so it is not left in a selected state
			/// when the panel is next shown.
			/// </summary>
			private void MouseBackButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					button.Select(false);
					OnBack();
				}
			}
		}

		/// <summary>
		/// Armory screen state. Unlike the perk state, the purchase hold fill is driven by the
		/// panel itself from button down and up, and a highlighted cell also supports promotion,
		/// demotion and filtering.
		/// </summary>
		public class RebelBaseArmoryState : MapState
		{
			public RebelBaseArmoryState(MapController mapController) : base(mapController)
			{}

			/// <summary>
			/// The panel starts with no equipment slot filter, so all cells are shown, and the
			/// cells are built before the handlers are attached.
			/// </summary>
			public override void OnEnter()
			{
				mapController.GameController.ToggleMapInputListener(true);
				mapController.CursorController.SetState(CursorController.State.SystemDefault);

				mapController.InputListener.RevertDirectionalInputSettings();
				// Gives the panel's button group the shared listener.
				mapController.armoryPanel.ButtonGroup.SetInputListener(mapController.InputListener);

				mapController.armoryPanel.SetVisible(true);
				mapController.armoryPanel.FilterByEquipmentSlot(null);
				mapController.armoryPanel.UpdateShowingCells();
				mapController.armoryPanel.SetCellStartingButtonStates();

				mapController.InputListener.OnInputSchemeChanged += OnInputSchemeChanged;
				mapController.InputListener.OnDirectionalInput += InputListener_OnDirectionalInput;
				mapController.InputListener.OnBack += InputListener_OnBack;
				mapController.InputListener.OnConfirm += InputListener_OnConfirm;
				mapController.InputListener.OnCycleNext += InputListener_OnCycleNext;
				mapController.InputListener.OnCyclePrevious += InputListener_OnCyclePrevious;
				mapController.InputListener.OnPurchaseButtonDown += InputListener_OnPurchaseButtonDown;
				mapController.InputListener.OnPurchaseButtonUp += InputListener_OnPurchaseButtonUp;
				mapController.InputListener.OnPromoteEquipment += InputListener_OnPromoteEquipment;
				mapController.InputListener.OnDemoteEquipmentDown += InputListener_OnDemoteEquipment;

				mapController.armoryPanel.MouseBackButton.OnSelected += MouseBackButton_OnSelected;
				mapController.armoryPanel.ButtonGroup.OnHighlightedButtonChanged += ButtonGroup_OnHighlightedButtonChanged;
				mapController.armoryPanel.OnCellPurchaseButtonSelected += ArmoryPanel_OnCellPurchaseButtonSelected;
				mapController.armoryPanel.OnCellActivateButtonSelected += ArmoryPanel_OnCellActivateButtonSelected;
				mapController.armoryPanel.OnCellPromoteButtonSelected += ArmoryPanel_OnCellPromoteButtonSelected;
				mapController.armoryPanel.OnCellDemoteButtonSelected += ArmoryPanel_OnCellDemoteButtonSelected;
				mapController.armoryPanel.OnCellCancelButtonSelected += ArmoryPanel_OnCellCancelButtonSelected;
				mapController.armoryPanel.OnFilterTabSelected += ArmoryPanel_OnFilterTabSelected;

				// This call comes after the OnFilterTabSelected subscription, so any tab event it
				// raises reaches ArmoryPanel_OnFilterTabSelected.
				mapController.armoryPanel.FilterTabGroup.SelectDefaultButton();

				mapController.playerResourcePanel.SetVisible(true);
				mapController.playerResourcePanel.OnlyShowResourcesOfUIType(Engine.ResourceType.UIType.Core);

				// Configures the popup that the promote and demote handlers use for their
				// warnings.
				mapController.simpleTextPopup.Configure(false, true, true);

				OnInputSchemeChanged(mapController.InputListener.CurrentInputScheme);

				// Controllers need a highlighted button to navigate from. With a mouse, nothing is
				// highlighted until the pointer moves over a cell.
				if (mapController.InputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
				{
					mapController.armoryPanel.ButtonGroup.NavigateToDefaultButton();
				}
			}

			/// <summary>
			/// Removes each of the ten listener handlers and eight panel handlers added in OnEnter,
			/// hides the panel and stops any fill in progress.
			/// </summary>
			public override void OnExit()
			{
				mapController.GameController.ToggleMapInputListener(false);
				mapController.InputListener.SetMapMovementDirectionalInputSettings();
				mapController.InputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
				mapController.InputListener.OnDirectionalInput -= InputListener_OnDirectionalInput;
				mapController.InputListener.OnBack -= InputListener_OnBack;
				mapController.InputListener.OnConfirm -= InputListener_OnConfirm;
				mapController.InputListener.OnCycleNext -= InputListener_OnCycleNext;
				mapController.InputListener.OnCyclePrevious -= InputListener_OnCyclePrevious;
				mapController.InputListener.OnPurchaseButtonDown -= InputListener_OnPurchaseButtonDown;
				mapController.InputListener.OnPurchaseButtonUp -= InputListener_OnPurchaseButtonUp;
				mapController.InputListener.OnPromoteEquipment -= InputListener_OnPromoteEquipment;
				mapController.InputListener.OnDemoteEquipmentDown -= InputListener_OnDemoteEquipment;

				mapController.armoryPanel.MouseBackButton.OnSelected -= MouseBackButton_OnSelected;
				mapController.armoryPanel.ButtonGroup.OnHighlightedButtonChanged -= ButtonGroup_OnHighlightedButtonChanged;
				mapController.armoryPanel.OnCellPurchaseButtonSelected -= ArmoryPanel_OnCellPurchaseButtonSelected;
				mapController.armoryPanel.OnCellActivateButtonSelected -= ArmoryPanel_OnCellActivateButtonSelected;
				mapController.armoryPanel.OnCellPromoteButtonSelected -= ArmoryPanel_OnCellPromoteButtonSelected;
				mapController.armoryPanel.OnCellDemoteButtonSelected -= ArmoryPanel_OnCellDemoteButtonSelected;
				mapController.armoryPanel.OnCellCancelButtonSelected -= ArmoryPanel_OnCellCancelButtonSelected;
				mapController.armoryPanel.OnFilterTabSelected -= ArmoryPanel_OnFilterTabSelected;

				mapController.armoryPanel.SetVisible(false);
				mapController.armoryPanel.StopAllFillToSelectButtons();
				mapController.buttonInfoBar.SetVisible(false);
				mapController.playerResourcePanel.SetVisible(false);
			}

			public override void FixedUpdate(
				float deltaTime)
			{
				mapController.SetCameraFocalPoint(mapController.rebelBaseMapActor.Position);
			}

			private void OnInputSchemeChanged(GameInputScheme inputScheme)
			{
				UpdateButtonInfoBar();
				mapController.armoryPanel.MouseBackButton.SetVisible(inputScheme == GameInputScheme.KeyboardMouse);
			}

			/// <summary>
			/// Rebuilds the controller hints from the highlighted cell's flags. For example, a
			/// purchased cell that is not activated, demoted or promoted shows Cycle Previous,
			/// Cycle Next with the filter label, Activate, Demote, Promote and Back. A demoted or
			/// promoted cell instead gets a cancel label on the same button.
			/// </summary>
			private void UpdateButtonInfoBar()
			{
				var inputScheme = mapController.inputListener.CurrentInputScheme;

				mapController.buttonInfoBar.SetVisible(inputScheme != GameInputScheme.KeyboardMouse);

				if (inputScheme != GameInputScheme.KeyboardMouse)
				{
					mapController.buttonInfoBar.Configure(mapController.InputListener);
					mapController.buttonInfoBar.RemoveAllCells();

					// The previous-cycle cell has no label. The next cell's label covers both
					// cycle buttons.
					mapController.buttonInfoBar.AddCell("UICyclePrevious", null, ButtonInfoBar.AnchorPosition.Left);
					mapController.buttonInfoBar.AddCell("UICycleNext", mapController.Game.GetUIString("bibArmoryCycleFilters"), ButtonInfoBar.AnchorPosition.Left);

					var highlightedCell = mapController.armoryPanel.HighlightedCell;
					if (highlightedCell != null)
					{
						// The Buy hint appears only for an unlocked cell that has not been bought.
						// A locked cell gets no confirm hint.
						if (!highlightedCell.IsPurchased && highlightedCell.IsUnlocked)
						{
							mapController.buttonInfoBar.AddCell("UIConfirm", mapController.Game.GetUIString("bibSquadPerkPurchasePanelBuy"), ButtonInfoBar.AnchorPosition.Left);
						}

						if (highlightedCell.IsPurchased && !highlightedCell.IsSquadPerkActivated)
						{
							mapController.buttonInfoBar.AddCell("UIConfirm", mapController.Game.GetUIString("bibArmoryActivateEquipment"), ButtonInfoBar.AnchorPosition.Left);
						}

						if (highlightedCell.IsPurchased && !highlightedCell.IsDemoted)
						{
							mapController.buttonInfoBar.AddCell("DemoteEquipment", mapController.Game.GetUIString("bibArmoryDemoteEquipment"), ButtonInfoBar.AnchorPosition.Left);
						}

						if (highlightedCell.IsDemoted)
						{
							mapController.buttonInfoBar.AddCell("DemoteEquipment", mapController.Game.GetUIString("bibArmoryCancelDemotion"), ButtonInfoBar.AnchorPosition.Left);
						}

						if (highlightedCell.IsPurchased && !highlightedCell.IsPromoted)
						{
							mapController.buttonInfoBar.AddCell("PromoteEquipment", mapController.Game.GetUIString("bibArmoryPromoteEquipment"), ButtonInfoBar.AnchorPosition.Left);
						}

						if (highlightedCell.IsPromoted)
						{
							mapController.buttonInfoBar.AddCell("PromoteEquipment", mapController.Game.GetUIString("bibArmoryCancelPromotion"), ButtonInfoBar.AnchorPosition.Left);
						}
					}

					mapController.buttonInfoBar.AddCell("UIBack", mapController.Game.GetUIString("bibBack"), ButtonInfoBar.AnchorPosition.Right);
				}
			}

			protected override void InputListener_OnDirectionalInput(Vector2 input)
			{
				mapController.armoryPanel.ButtonGroup.NavigateTowards(input);
			}

			private void InputListener_OnBack()
			{
				mapController.AudioController.Play(mapController.AudioController.DefaultBackOrCancelClip, 1, false, AudioController.MixerGroup.UI);
				mapController.State = new RebelBaseMapState(mapController, false, false);
			}

			/// <summary>
			/// Confirm acts only on purchased cells. Buying uses the hold-to-fill purchase button.
			/// </summary>
			private void InputListener_OnConfirm()
			{
				var highlightedCell = mapController.armoryPanel.HighlightedCell;
				if (highlightedCell != null && highlightedCell.IsPurchased)
				{
					mapController.armoryPanel.ActivateHighlightedCell();
				}
			}

			private void InputListener_OnCyclePrevious()
			{
				mapController.armoryPanel.FilterTabGroup.SelectPreviousButton();
			}

			private void InputListener_OnCycleNext()
			{
				mapController.armoryPanel.FilterTabGroup.SelectNextButton();
			}

			private void InputListener_OnPurchaseButtonDown()
			{
				mapController.armoryPanel.StartFillToSelectPurchaseButton();
			}

			private void InputListener_OnPurchaseButtonUp()
			{
				mapController.armoryPanel.StopAllFillToSelectButtons();
			}

			/// <summary>
			/// Promotion and demotion only apply to purchased cells. Input on any other cell is
			/// ignored.
			/// </summary>
			private void InputListener_OnDemoteEquipment()
			{
				var highlightedCell = mapController.armoryPanel.HighlightedCell;
				if (highlightedCell != null && highlightedCell.IsPurchased)
				{
					mapController.armoryPanel.DemoteHighlightedCell();
				}
			}

			private void InputListener_OnPromoteEquipment()
			{
				var highlightedCell = mapController.armoryPanel.HighlightedCell;
				if (highlightedCell != null && highlightedCell.IsPurchased)
				{
					mapController.armoryPanel.PromoteHighlightedCell();
				}
			}

			/// <summary>
			/// A new highlight stops any fill, refreshes the hints and shows the unlock info panel
			/// only while a cell is highlighted, loaded with that cell's unlock data.
			/// </summary>
			private void ButtonGroup_OnHighlightedButtonChanged(NavigableButtonGroup group, NavigableButton oldHighlight, NavigableButton currentHighlight)
			{
				mapController.armoryPanel.StopAllFillToSelectButtons();
				UpdateButtonInfoBar();

				var highlightedCell = mapController.armoryPanel.HighlightedCell;
				mapController.armoryPanel.UnlockInfoPanel.SetVisible(highlightedCell != null);
				if (highlightedCell != null)
				{
					mapController.armoryPanel.UnlockInfoPanel.SetMetaPurchasedUnlockData(highlightedCell.MetaPurchasedUnlockData);
					mapController.armoryPanel.UnlockInfoPanel.UpdateView();
				}
			}

			/// <summary>
			/// Only a selection with unlock data triggers a purchase, and the animation plays only
			/// if PurchaseMetaUnlock reports success.
			/// </summary>
			private void ArmoryPanel_OnCellPurchaseButtonSelected(ArmoryUnlockCell cell, bool isSelected)
			{
				if (isSelected && cell.MetaPurchasedUnlockData != null)
				{
					if (mapController.Game.PurchaseMetaUnlock(cell.MetaPurchasedUnlockData))
					{
						mapController.StartCoroutine(PlayUnlockAnimation(cell));
					}
				}
			}

			/// <summary>
			/// Input stays off until the unlock animation ends and the cells, info panel and hints
			/// have been rebuilt from the new purchase state.
			/// </summary>
			private IEnumerator PlayUnlockAnimation(ArmoryUnlockCell cell)
			{
				mapController.GameController.ToggleMapInputListener(false);
				mapController.inputListener.IsUIActive = false;

				yield return cell.DoPlayUnlockAnimation();
				mapController.armoryPanel.UpdateShowingCells();
				mapController.armoryPanel.UnlockInfoPanel.UpdateView();
				UpdateButtonInfoBar();

				mapController.GameController.ToggleMapInputListener(true);
				mapController.inputListener.IsUIActive = true;
			}

			/// <summary>
			/// Cancel clears both promotion and demotion for the cell, then refreshes the cells,
			/// the info panel and the hints.
			/// </summary>
			private void ArmoryPanel_OnCellCancelButtonSelected(ArmoryUnlockCell cell, bool isSelected)
			{
				if (isSelected && cell.MetaPurchasedUnlockData != null)
				{
					mapController.Game.TogglePromoteEquipmentMetaUnlock(cell.MetaPurchasedUnlockData, toggle: false);
					mapController.Game.ToggleDemoteEquipmentMetaUnlock(cell.MetaPurchasedUnlockData, toggle: false);

					mapController.armoryPanel.UpdateShowingCells();
					mapController.armoryPanel.UnlockInfoPanel.UpdateView();
					UpdateButtonInfoBar();
				}
			}

			/// <summary>
			/// Selecting demote when Game.CanDemoteAMetaUnlock is false shows a warning and
			/// deselects the button instead of toggling. Deselecting, or selecting while allowed,
			/// passes isSelected straight to ToggleDemoteEquipmentMetaUnlock.
			/// </summary>
			private void ArmoryPanel_OnCellDemoteButtonSelected(ArmoryUnlockCell cell, bool isSelected)
			{
				if (cell.MetaPurchasedUnlockData != null)
				{
					if (isSelected && !mapController.Game.CanDemoteAMetaUnlock())
					{
						mapController.simpleTextPopup.UpdateView(true, mapController.Game.GetUIString("rebelBaseNoDemotionsWarning"));
						cell.DemoteButton.Select(false);
					}
					else
					{
						mapController.Game.ToggleDemoteEquipmentMetaUnlock(cell.MetaPurchasedUnlockData, isSelected);

						mapController.armoryPanel.UpdateShowingCells();
						mapController.armoryPanel.UnlockInfoPanel.UpdateView();
						UpdateButtonInfoBar();
					}
				}
			}

			/// <summary>
			/// Mirrors the demote handler: selecting with no promotions available shows a warning
			/// and deselects the button. Otherwise the promotion toggles to match isSelected.
			/// </summary>
			private void ArmoryPanel_OnCellPromoteButtonSelected(ArmoryUnlockCell cell, bool isSelected)
			{
				if (cell.MetaPurchasedUnlockData != null)
				{
					if (isSelected && !mapController.Game.CanPromoteAMetaUnlock())
					{
						mapController.simpleTextPopup.UpdateView(true, mapController.Game.GetUIString("rebelBaseNoPromotionsWarning"));
						cell.PromoteButton.Select(false);
					}
					else
					{
						mapController.Game.TogglePromoteEquipmentMetaUnlock(cell.MetaPurchasedUnlockData, isSelected);

						mapController.armoryPanel.UpdateShowingCells();
						mapController.armoryPanel.UnlockInfoPanel.UpdateView();
						UpdateButtonInfoBar();
					}
				}
			}

			/// <summary>
			/// The button's selected state decides whether the perk is activated or deactivated.
			/// Cells without perk data are ignored.
			/// </summary>
			private void ArmoryPanel_OnCellActivateButtonSelected(ArmoryUnlockCell cell, bool isSelected)
			{
				if (cell.SquadPerkData != null)
				{
					if (isSelected)
					{
						mapController.Game.ActivateSquadPerk(cell.SquadPerkData);
					}
					else
					{
						mapController.Game.DeactivateSquadPerk(cell.SquadPerkData);
					}

					mapController.armoryPanel.UpdateShowingCells();
					mapController.armoryPanel.UnlockInfoPanel.UpdateView();
					UpdateButtonInfoBar();
				}
			}

			/// <summary>
			/// The All filter uses a null equipment slot, the same as on entry. A mode not listed
			/// here leaves the current filter in place but still resets controller navigation.
			/// </summary>
			private void ArmoryPanel_OnFilterTabSelected(ArmoryPanelFilterTab.FilterMode mode, EquipmentSlotData equipmentSlotData)
			{
				switch (mode)
				{
					case ArmoryPanelFilterTab.FilterMode.All:
						mapController.armoryPanel.FilterByEquipmentSlot(null);
						break;
					case ArmoryPanelFilterTab.FilterMode.PurchasedOnly:
						mapController.armoryPanel.FilterByPurchased();
						break;
					case ArmoryPanelFilterTab.FilterMode.PromotionsOnly:
						mapController.armoryPanel.FilterByPromotion();
						break;
					case ArmoryPanelFilterTab.FilterMode.DemotionsOnly:
						mapController.armoryPanel.FilterByDemotion();
						break;
					case ArmoryPanelFilterTab.FilterMode.EquipmentSlot:
						mapController.armoryPanel.FilterByEquipmentSlot(equipmentSlotData);
						break;
				}

				// After filtering, the highlighted cell may be gone, so controller navigation
				// moves back to the default button.
				if (mapController.InputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
				{
					mapController.armoryPanel.ButtonGroup.NavigateToDefaultButton();
				}
			}

			private void MouseBackButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					button.Select(false);
					InputListener_OnBack();
				}
			}
		}

		public partial class RebelBaseCanteenState : MapState
		{
			/// <summary>
			/// Flags set by the constructor.
			/// </summary>
			private bool doScreenTransition;
			private bool doMapPopulation;
			private bool snapCameraToPlayer;
			private bool isConnectedToMouseInteractorEvents; // This is needed because mouse control connects two different ways, a state thing and an InteractionController thing.

			/// <summary>
			/// Defaults: no screen transition, map population on, no camera snap.
			/// </summary>
			public RebelBaseCanteenState(MapController mapController, bool doScreenTransition = false, bool doMapPopulation = true, bool snapCameraToPlayer = false)
				: base(mapController)
			{
				this.doScreenTransition = doScreenTransition;
				this.doMapPopulation = doMapPopulation;
				this.snapCameraToPlayer = snapCameraToPlayer;
			}

			/// <summary>
			/// Entering continues in the DoEnterCanteen coroutine, so the rest of the setup runs
			/// over later frames, after the music transition has started.
			/// </summary>
			public override void OnEnter()
			{
				mapController.MusicController.TransitionToRebelBaseCanteenMusic();
				mapController.StartCoroutine(DoEnterCanteen());
			}

			public override void OnExit()
			{
				DisconnectFromEvents();

				// Guards UI and actor access in case the controller has already been destroyed.
				// The building panel hides over 0.2 seconds, and a zero movement input stops the
				// actor.
				if (!mapController.destroyed)
				{
					mapController.mapBuildingPanel.Hide(0.2f);
					mapController.rebelBaseMapActor.UpdateMovement(Vector2.zero);
				}
			}

			public override void FixedUpdate(
				float deltaTime)
			{
				// The camera follows the current map actor unless free-look mouse control is
				// connected, following is not forced, and the scheme is keyboard and mouse. Any
				// one of these conditions failing brings following back.
				if (!isConnectedToFreeLookMouseControl || forceCameraToFollowPlayer || mapController.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
				{
					mapController.SetCameraFocalPoint(mapController.CurrentMapActor.Position);
				}
			}

			protected override void PerformTaskAtPlayerCurrentPosition()
			{
				// First deactivate then reactivate the collider to trigger enter events.
				mapController.rebelBaseMapActor.Interactor.ToggleInteraction(false);
				mapController.rebelBaseMapActor.Interactor.ToggleInteraction(true);
			}

			/// <summary>
			/// Enables map input, hooks up the standard actor controls and this state's handlers,
			/// then replays the current situation: an already triggered dialogue text, a task point
			/// the actor is already standing in, and the current input scheme. Without this, a
			/// player already at a task point or mid-dialogue would see no prompt until the next
			/// change.
			/// </summary>
			private void ConnectToEvents()
			{
				mapController.GameController.ToggleMapInputListener(true);
				ConnectToStandardMapActorControls();

				mapController.inputListener.OnConfirm += OnConfirm;
				mapController.inputListener.OnBack += OnBack;
				mapController.inputListener.OnCenterCamera += OnCenterCamera;
				mapController.inputListener.OnShowMenu += OnShowMenu;
				mapController.inputListener.OnInputSchemeChanged += InputListener_OnInputSchemeChanged;
				mapController.mapBuildingPanel.EnterBuildingButton.OnSelected += EnterBuildingButton_OnSelected;
				mapController.rebelBaseMapActor.Interactor.OnEnterMapTaskPoint += OnEnterMapTaskPoint;
				mapController.rebelBaseMapActor.Interactor.OnExitMapTaskPoint += OnExitMapTaskPoint;
				mapController.Game.OnDialogueTextTriggered += OnDialogueTextTriggered;

				if(mapController.Game.CurrentDialogueText != null)
				{
					OnDialogueTextTriggered(mapController.Game.CurrentDialogueText);
				}

				// Only a MapTaskPointCollider counts here. Other interactables are left alone.
				if (mapController.rebelBaseMapActor.Interactor.CurrentInteractable is MapTaskPointCollider)
				{
					OnEnterMapTaskPoint(mapController.rebelBaseMapActor.Interactor.CurrentInteractable as MapTaskPointCollider);
				}

				InputListener_OnInputSchemeChanged(mapController.inputListener.CurrentInputScheme);
			}
		}
		#endregion
	}
}
