/*
 * Runs two rebel base screens: buying squad perks with a hold-to-confirm input, and choosing the
 * squad before a mission. The perk state turns the time the purchase input has been held into the
 * fill of the highlighted cell's unlock bar, triggers the unlock at half a second, and turns map
 * input off while the unlock animation plays. The squad select state enters through an intro
 * coroutine that builds the unit rosters, fills the view and only then subscribes to input and
 * view events. It leaves through DoReturnToRebelBase or DoSquadSelectOutro, which both unsubscribe
 * first. Hero perk and difficulty flags gate which handlers react, and OnInputSchemeChanged is
 * rerun after most changes to rebuild the button hint bar.
 */
using static Peltetix.SRRW.UI.ControllerSupport;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.Tilemaps;

namespace Peltetix.SRRW.UI
{
	public partial class MapController : GameMonoBehaviour
	{
		public partial class RebelBasePurchaseSquadPerkState : MapState
		{
			/// <summary>
			/// Measures how long the purchase input has been held and shows it as the highlighted
			/// cell's unlock fill. Once the hold reaches the threshold it selects the cell's unlock
			/// button and sets requirePurchaseButtonPress, so a single long hold buys at most once.
			/// </summary>
			void OnPurchaseButtonHeld()
			{
				// After a completed purchase the hold is ignored until requirePurchaseButtonPress
				// is reset, even if the input stays down.
				if (requirePurchaseButtonPress)
					return;

				NavigableButton selectedButton = mapController.squadPerkPurchasePanel.ButtonGroup.HighlightedButton;
				if (selectedButton == null)
					return;

				if (selectedButton is SquadPerkPurchasePanelCell)
				{
					SquadPerkPurchasePanelCell squadPerkPurchasePanelCell = selectedButton as SquadPerkPurchasePanelCell;
					// Cells whose unlock button is disabled never fill, so holding on a perk that
					// can't be bought shows no progress.
					if (!squadPerkPurchasePanelCell.IsUnlockButtonEnabled)
						return;

					// Example: a press starting at 10.00s and now at 10.25s gives 0.25s held and a
					// fill of 0.5. At 10.50s the fill reaches 1 and the unlock fires.
					float buttonHeldTime = Time.time - purchaseButtonPressedStartTime;
					float requiredHoldTime = 0.5f;
					squadPerkPurchasePanelCell.SetUnlockFillAmount(buttonHeldTime / requiredHoldTime);

					if (buttonHeldTime >= requiredHoldTime)
					{
						// The bar is cleared right after the unlock is triggered so the cell does
						// not stay full.
						squadPerkPurchasePanelCell.SelectUnlockButton(true);
						squadPerkPurchasePanelCell.SetUnlockFillAmount(0f);
						requirePurchaseButtonPress = true;
					}
				}
			}

			/// <summary>
			/// Clears the bars of every cell, not only the highlighted one, so no partial fill is
			/// left anywhere when the input is released.
			/// </summary>
			void OnPurchaseButtonUp()
			{
				mapController.squadPerkPurchasePanel.SetAllCellUnlockButtonFills(0f);
			}

			void OnCellUnlockButtonSelected(SquadPerkPurchasePanelCell cell)
			{
				// A purchase is only attempted when the cell carries unlock data. The animation
				// only plays when PurchaseMetaUnlock returns true, so a refused purchase leaves
				// the panel as it was.
				if (cell.MetaPurchasedUnlockData != null && mapController.Game.PurchaseMetaUnlock(cell.MetaPurchasedUnlockData))
				{
					mapController.StartCoroutine(PlayUnlockAnimation(cell));
				}
			}

			/// <summary>
			/// Map input and the UI input flag stay off for the whole cell animation, so no
			/// navigation or second purchase can start mid-animation. Afterwards the panel is
			/// rebuilt for its current tab so the new unlock state is shown.
			/// </summary>
			IEnumerator PlayUnlockAnimation(SquadPerkPurchasePanelCell cell)
			{
				mapController.GameController.ToggleMapInputListener(false);
				mapController.inputListener.IsUIActive = false;
				yield return cell.DoPlayUnlockAnimation();
				mapController.GameController.ToggleMapInputListener(true);
				mapController.inputListener.IsUIActive = true;
				mapController.squadPerkPurchasePanel.UpdateViewForType(mapController.squadPerkPurchasePanel.Type);
			}

			/// <summary>
			/// A tab change rebuilds the panel for the chosen view type; PlayUnlockAnimation later
			/// rebuilds for whichever type is current.
			/// </summary>
			void OnTabSelected(string viewType)
			{
				mapController.squadPerkPurchasePanel.UpdateViewForType(viewType);
			}

			void MouseBackButton_OnSelected(NavigableButton button, bool isSelected)
			{
				// Only the selecting edge reacts. The button is deselected before OnBack runs so
				// it does not stay in a selected state.
				if (isSelected)
				{
					button.Select(false);
					OnBack();
				}
			}
		}

		public partial class RebelBaseSquadSelectState : MapState
		{
			/// <summary>
			/// Rosters built by GenerateUnits and handed to the view together: available, locked
			/// and hidden units. GenerateUnits appends to these lists.
			/// </summary>
			List<Unit> playerUnits = new List<Unit>();
			List<Unit> lockedPlayerUnits = new List<Unit>();
			List<Unit> hiddenPlayerUnits = new List<Unit>();

			/// <summary>
			/// Sub-step flags for the hero perk and difficulty steps that follow the unit picks.
			/// While either is set, cycling, the powers toggle and alternate navigation are
			/// ignored, and the hint bar shows the short navigation set.
			/// </summary>
			bool isSelectingHeroPerk;
			bool isSelectingDifficulty;
			bool isEditingUnitName;

			/// <summary>
			/// The difficulty passed to the game in DoSquadSelectOutro when the squad is committed.
			/// </summary>
			DifficultyData selectedDifficulty;

			/// <summary>
			/// True when either the power detail panels or the camaraderie card panel is open.
			/// OnConfirm ignores confirm then, and OnBack closes them by clearing the highlight.
			/// </summary>
			bool IsShowingPowerOrCardInfo
			{
				get
				{
					return mapController.squadSelectView.PowerInfoPanels.IsVisible ||
						   mapController.squadSelectView.CardInfoPanel.IsVisible;
				}
			}

			public RebelBaseSquadSelectState(MapController mapController) : base(mapController)
			{
			}

			/// <summary>
			/// Switches input to the squad select settings and starts the intro coroutine. Events
			/// are not connected here but at the end of the intro, so input during the transition
			/// is not handled by this state.
			/// </summary>
			public override void OnEnter()
			{
				mapController.GameController.ToggleMapInputListener(true);

				mapController.InputListener.RevertDirectionalInputSettings();
				mapController.InputListener.SetSquadSelectAltDirectionalInputSettings();
				// The squad select world gets three unit slots for the picked units.
				mapController.WorldController.SquadSelectWorldController.ConfigureSlots(3);

				mapController.worldParallaxEnabled = false;

				mapController.WorldController.ResetCameraFocalPoint();
				mapController.CursorController.SetState(CursorController.State.SystemDefault);
				mapController.squadSelectView.UnitInfoPanel.EnableUnitNameEditing(false);
				mapController.StartCoroutine(DoSquadSelectIntro());
			}

			/// <summary>
			/// Input settings are restored before the destroyed check, so the input listener is
			/// reset even while the controller is being torn down. View cleanup is skipped in that
			/// case. Event unsubscription is not done here but in the leaving coroutines.
			/// </summary>
			public override void OnExit()
			{
				mapController.GameController.ToggleMapInputListener(false);

				mapController.InputListener.SetMapMovementDirectionalInputSettings();
				mapController.InputListener.RevertAltDirectionalInputSettings();

				if (mapController.destroyed)
					return;

				mapController.squadSelectView.SetVisible(false);
				mapController.WorldController.SquadSelectWorldController.CleanUp();
				mapController.WorldController.SquadSelectWorldController.SetVisible(false);
				mapController.buttonInfoBar.SetVisible(false);
				mapController.squadSelectView.UnitInfoPanel.EnableUnitNameEditing(false);
			}

			/// <summary>
			/// Every subscription here has a matching removal in DisconnectFromEvents. Keep the two
			/// lists paired, since a C# event handler added twice also runs twice.
			/// </summary>
			void ConnectToEvents()
			{
				mapController.InputListener.OnInputSchemeChanged += OnInputSchemeChanged;
				mapController.InputListener.OnDirectionalInput += InputListener_OnDirectionalInput;
				mapController.InputListener.OnAltDirectionalInput += OnAltDirectionalInput;
				mapController.InputListener.OnBack += OnBack;
				mapController.InputListener.OnCycleNext += OnCycleNext;
				mapController.InputListener.OnCyclePrevious += OnCyclePrevious;
				mapController.InputListener.OnConfirm += OnConfirm;
				mapController.InputListener.OnToggleShowBio += InputListener_OnToggleShowBio;
				mapController.InputListener.OnToggleShowPowers += InputListener_OnToggleShowPowers;

				mapController.squadSelectView.UnitSelector.OnActiveUnitCycledBackward += OnCellUnitCycled;
				mapController.squadSelectView.UnitSelector.OnActiveUnitCycledForward += OnCellUnitCycled;
				mapController.squadSelectView.UnitSelector.ButtonGroup.OnHighlightedButtonChanged += OnUnitHighlighted;
				mapController.squadSelectView.UnitSelector.ButtonGroup.OnSelectedButtonsChanged += OnUnitSelected;
				mapController.squadSelectView.UnitSelector.ButtonGroup.OnSelectionRejectedBecauseMaxSelectionsReached += OnSelectionRejected;
				mapController.squadSelectView.BackButton.OnSelected += OnBackButtonSelected;
				mapController.squadSelectView.UnitInfoPanel.ToggleShowPowersButton.OnSelected += ToggleShowPowersButton_OnSelected;
				mapController.squadSelectView.UnitInfoPanel.PowersAndCardsButtonGroup.OnHighlightedButtonChanged += PowersAndCardsButtonGroup_OnHighlightedButtonChanged;
				mapController.squadSelectView.UnitInfoPanel.UnitNameInputField.onSelect.AddListener(OnStartEditUnitName);
				mapController.squadSelectView.UnitInfoPanel.CycleNextButton.OnSelected += UnitInfoPanel_CycleNextButton_OnSelected;
				mapController.squadSelectView.UnitInfoPanel.CyclePreviousButton.OnSelected += UnitInfoPanel_CyclePreviousButton_OnSelected;
			}

			void DisconnectFromEvents()
			{
				mapController.InputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
				mapController.InputListener.OnDirectionalInput -= InputListener_OnDirectionalInput;
				mapController.InputListener.OnAltDirectionalInput -= OnAltDirectionalInput;
				mapController.InputListener.OnBack -= OnBack;
				mapController.InputListener.OnCycleNext -= OnCycleNext;
				mapController.InputListener.OnCyclePrevious -= OnCyclePrevious;
				mapController.InputListener.OnConfirm -= OnConfirm;
				mapController.InputListener.OnToggleShowBio -= InputListener_OnToggleShowBio;
				mapController.InputListener.OnToggleShowPowers -= InputListener_OnToggleShowPowers;

				mapController.squadSelectView.UnitSelector.OnActiveUnitCycledBackward -= OnCellUnitCycled;
				mapController.squadSelectView.UnitSelector.OnActiveUnitCycledForward -= OnCellUnitCycled;
				mapController.squadSelectView.UnitSelector.ButtonGroup.OnHighlightedButtonChanged -= OnUnitHighlighted;
				mapController.squadSelectView.UnitSelector.ButtonGroup.OnSelectedButtonsChanged -= OnUnitSelected;
				mapController.squadSelectView.UnitSelector.ButtonGroup.OnSelectionRejectedBecauseMaxSelectionsReached -= OnSelectionRejected;
				mapController.squadSelectView.BackButton.OnSelected -= OnBackButtonSelected;
				mapController.squadSelectView.UnitInfoPanel.ToggleShowPowersButton.OnSelected -= ToggleShowPowersButton_OnSelected;
				mapController.squadSelectView.UnitInfoPanel.PowersAndCardsButtonGroup.OnHighlightedButtonChanged -= PowersAndCardsButtonGroup_OnHighlightedButtonChanged;
				mapController.squadSelectView.UnitInfoPanel.UnitNameInputField.onSelect.RemoveListener(OnStartEditUnitName);
				mapController.squadSelectView.UnitInfoPanel.CycleNextButton.OnSelected -= UnitInfoPanel_CycleNextButton_OnSelected;
				mapController.squadSelectView.UnitInfoPanel.CyclePreviousButton.OnSelected -= UnitInfoPanel_CyclePreviousButton_OnSelected;
			}

			/// <summary>
			/// Also serves as the general refresh of the hint bar. For gamepad schemes the bar is
			/// cleared and rebuilt from scratch, and with keyboard and mouse it is hidden. The
			/// hints depend on the step: the sub-steps get navigate, select and back. Unit picking
			/// gets cycle, bio and powers hints, and the back hint reads as removing the last unit
			/// once any unit is selected, matching what OnBack does then.
			/// </summary>
			void OnInputSchemeChanged(GameInputScheme inputScheme)
			{
				mapController.buttonInfoBar.SetVisible(inputScheme != GameInputScheme.KeyboardMouse);
				if (inputScheme != GameInputScheme.KeyboardMouse)
				{
					mapController.buttonInfoBar.Configure(mapController.InputListener);
					mapController.buttonInfoBar.RemoveAllCells();

					if (isSelectingHeroPerk || isSelectingDifficulty)
					{
						mapController.buttonInfoBar.AddGenericNavigationCell(mapController.GameController.GetUIString("bibGenericNavigation"), ButtonInfoBar.AnchorPosition.Left);
						mapController.buttonInfoBar.AddCell("UIConfirm", mapController.Game.GetUIString("bibSelect"), ButtonInfoBar.AnchorPosition.Left);
						mapController.buttonInfoBar.AddCell("UIBack", mapController.Game.GetUIString("bibBack"), ButtonInfoBar.AnchorPosition.Right);
					}
					else
					{
						mapController.buttonInfoBar.AddCell("UIConfirm", mapController.Game.GetUIString("bibSelect"), ButtonInfoBar.AnchorPosition.Left);
						// The previous-cycle cell has no text of its own; the next-cycle cell
						// carries the shared cycle label.
						mapController.buttonInfoBar.AddCell("UICyclePrevious", null, ButtonInfoBar.AnchorPosition.Left);
						mapController.buttonInfoBar.AddCell("UICycleNext", mapController.Game.GetUIString("squadSelectBibCycleAltUnits"), ButtonInfoBar.AnchorPosition.Left);
						mapController.buttonInfoBar.AddCell("ToggleShowBio", mapController.Game.GetUIString("squadSelectBibToggleBio"), ButtonInfoBar.AnchorPosition.Left);
						mapController.buttonInfoBar.AddCell("ToggleShowPowers", mapController.Game.GetUIString("squadSelectBibTogglePowersAndCards"), ButtonInfoBar.AnchorPosition.Left);

						if (mapController.squadSelectView.UnitInfoPanel.IsShowingPowers)
						{
							mapController.buttonInfoBar.AddAlternateNavigationCell(mapController.GameController.GetUIString("squadSelectBibNavigatePowersAndCards"), ButtonInfoBar.AnchorPosition.Left);
							mapController.buttonInfoBar.AddCell("UIBack", mapController.Game.GetUIString("bibBack"), ButtonInfoBar.AnchorPosition.Right);
						}
						else if (mapController.squadSelectView.UnitSelector.ButtonGroup.SelectedButtons.Count > 0)
						{
							mapController.buttonInfoBar.AddCell("UIBack", mapController.Game.GetUIString("squadSelectBibRemoveLastUnit"), ButtonInfoBar.AnchorPosition.Left);
						}
						else
						{
							mapController.buttonInfoBar.AddCell("UIBack", mapController.Game.GetUIString("bibBack"), ButtonInfoBar.AnchorPosition.Right);
						}
					}
				}

				// The mouse background for power and card info shows only with keyboard and mouse
				// while the powers view is open; every other combination hides it.
				if (inputScheme == GameInputScheme.KeyboardMouse && mapController.squadSelectView.UnitInfoPanel.IsShowingPowers)
				{
					mapController.squadSelectView.MousePowerAndCardInfoBG.SetVisible(true);
				}
				else
				{
					mapController.squadSelectView.MousePowerAndCardInfoBG.SetVisible(false);
				}

				// In the hero perk step an empty perk panel leaves only the continue button to
				// highlight. Otherwise focus moves to the panel's default button. This runs again
				// on every refresh.
				if (isSelectingHeroPerk)
				{
					if (mapController.squadSelectView.HeroPerkSelectPanel.IsEmpty)
						mapController.squadSelectView.HeroPerkSelectPanel.ContinueButton.Highlight(true);
					else
						mapController.squadSelectView.HeroPerkSelectPanel.NavigateToDefaultButton();
				}
			}

			protected override void InputListener_OnDirectionalInput(Vector2 input)
			{
				mapController.squadSelectView.ButtonCollection.NavigateTowards(input);
			}

			void OnAltDirectionalInput(Vector2 input)
			{
				// The alternate stick browses the powers and cards group, and is disabled during
				// the hero perk and difficulty steps.
				if (isSelectingHeroPerk || isSelectingDifficulty)
					return;

				mapController.squadSelectView.UnitInfoPanel.PowersAndCardsButtonGroup.NavigateTowards(input);
			}

			/// <summary>
			/// Steps back one layer, checking in a fixed order where the first match wins. In the
			/// difficulty step on a gamepad, a highlighted confirm button returns the highlight to
			/// the chosen difficulty; otherwise the hero perk step reopens. From the hero perk step
			/// it returns to unit picking. Next it closes open info, toggles powers for a
			/// mouse-hovered cell, and drops the last picked unit. With nothing left, it returns to
			/// the base.
			/// </summary>
			void OnBack()
			{
				mapController.AudioController.Play(mapController.AudioController.DefaultBackOrCancelClip, 1f, false, AudioController.MixerGroup.UI);

				if (isSelectingDifficulty && mapController.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse && mapController.squadSelectView.DifficultySelectPanel.ConfirmButton.IsHighlighted)
				{
					mapController.squadSelectView.DifficultySelectPanel.ConfirmButton.Highlight(false);
					mapController.squadSelectView.DifficultySelectPanel.HighlightSelectedDifficultyButton();
				}
				else if (isSelectingDifficulty)
				{
					ShowHeroPerkSelection();
				}
				else if (isSelectingHeroPerk)
				{
					HideHeroPerkSelection();
					mapController.WorldController.SquadSelectWorldController.ResetAllUnitActorColourPalettes();
					mapController.squadSelectView.UnitSelector.SetVisible(true);

					// The last entry of SelectedButtons is treated as the most recent pick.
					// Highlighting it then deselecting it undoes the pick that completed the
					// squad.
					IList<NavigableButton> selectedButtons = mapController.squadSelectView.UnitSelector.ButtonGroup.SelectedButtons;
					selectedButtons[selectedButtons.Count - 1].Highlight(true);
					selectedButtons[selectedButtons.Count - 1].Select(false);
				}
				else if (mapController.squadSelectView.MousePowerAndCardInfoBG.IsVisible)
				{
					InputListener_OnToggleShowPowers();
				}
				else if (IsShowingPowerOrCardInfo)
				{
					mapController.squadSelectView.UnitInfoPanel.PowersAndCardsButtonGroup.UnhighlightAllButtons(false);
				}
				else if (mapController.inputListener.CurrentInputScheme == GameInputScheme.KeyboardMouse && mapController.squadSelectView.UnitSelector.IsACellHoveredByMouse())
				{
					InputListener_OnToggleShowPowers();
				}
				else if (!isSelectingHeroPerk && mapController.WorldController.SquadSelectWorldController.GetNumberOfSelectedUnits() > 0)
				{
					// Same removal as above but during normal picking: each back press drops the
					// most recently picked unit until none remain.
					IList<NavigableButton> selectedButtons = mapController.squadSelectView.UnitSelector.ButtonGroup.SelectedButtons;
					selectedButtons[selectedButtons.Count - 1].Highlight(true);
					selectedButtons[selectedButtons.Count - 1].Select(false);
				}
				else
				{
					mapController.StartCoroutine(DoReturnToRebelBase());
				}
			}

			/// <summary>
			/// Confirm also follows a fixed order. An empty perk panel presses continue directly,
			/// and open info panels swallow the input. A highlighted difficulty confirm button is
			/// pressed. Anything else selects the highlighted button in the view's collection.
			/// </summary>
			void OnConfirm()
			{
				if (isSelectingHeroPerk && mapController.squadSelectView.HeroPerkSelectPanel.IsEmpty)
				{
					mapController.squadSelectView.HeroPerkSelectPanel.ContinueButton.Select(true);
				}
				else if (IsShowingPowerOrCardInfo)
				{
					return;
				}
				else if (isSelectingDifficulty && mapController.squadSelectView.DifficultySelectPanel.ConfirmButton.IsHighlighted)
				{
					mapController.squadSelectView.DifficultySelectPanel.ConfirmButton.Select(true);
				}
				else
				{
					mapController.squadSelectView.ButtonCollection.SelectHighlightedButton();
				}
			}

			/// <summary>
			/// Cycling presses the highlighted cell's own previous button, so input from the cycle
			/// keys goes through the same path as using the cell's arrow. Nothing happens when the
			/// highlight is not a unit cell or a sub-step is open.
			/// </summary>
			void OnCyclePrevious()
			{
				if (!isSelectingHeroPerk && !isSelectingDifficulty)
				{
					NavigableButton highlightedButton = mapController.squadSelectView.UnitSelector.ButtonGroup.HighlightedButton;
					if (highlightedButton is SquadUnitSelectorCell)
						(highlightedButton as SquadUnitSelectorCell).CyclePreviousButton.Select(true);
				}
			}

			void OnCycleNext()
			{
				if (!isSelectingHeroPerk && !isSelectingDifficulty)
				{
					NavigableButton highlightedButton = mapController.squadSelectView.UnitSelector.ButtonGroup.HighlightedButton;
					if (highlightedButton is SquadUnitSelectorCell)
						(highlightedButton as SquadUnitSelectorCell).CycleNextButton.Select(true);
				}
			}

			/// <summary>
			/// Flips the powers view, then hides both detail panels so no stale info stays open.
			/// Name editing is only enabled while powers are shown and isPC holds. Hints and the
			/// info panel cycle buttons are refreshed to match. With keyboard and mouse, unselected
			/// units are also removed from the world slots.
			/// </summary>
			void InputListener_OnToggleShowPowers()
			{
				if (isSelectingHeroPerk || isSelectingDifficulty)
					return;

				mapController.squadSelectView.UnitInfoPanel.ShowPowers(!mapController.squadSelectView.UnitInfoPanel.IsShowingPowers);
				mapController.squadSelectView.PowerInfoPanels.SetVisible(false);
				mapController.squadSelectView.CardInfoPanel.SetVisible(false);
				mapController.squadSelectView.UnitInfoPanel.EnableUnitNameEditing(mapController.squadSelectView.UnitInfoPanel.IsShowingPowers && isPC);
				OnInputSchemeChanged(mapController.inputListener.CurrentInputScheme);
				UpdateUnitInfoPanelCycleButtons();

				if(mapController.inputListener.CurrentInputScheme == GameInputScheme.KeyboardMouse)
				{
					mapController.WorldController.SquadSelectWorldController.RemoveAllUnselectedUnits();
				}
			}

			void InputListener_OnToggleShowBio()
			{
				mapController.squadSelectView.ShowBio(!mapController.squadSelectView.IsShowingBio);
			}

			/// <summary>
			/// Ordered so that everything changes while the screen is covered. The transition in
			/// runs first, then the map is hidden and the world switched to squad select. Units are
			/// generated and the view is filled and reset, and the transition out reveals it. Only
			/// then are events connected, the gamepad default button highlighted and the hint bar
			/// built.
			/// </summary>
			IEnumerator DoSquadSelectIntro()
			{
				yield return mapController.GameController.ScreenTransitionController.TransitionFromMapToSquadSelectIn(1f);

				mapController.ToggleMap(false);
				mapController.WorldController.SetupForSquadSelect(true);

				GenerateUnits();
				
				// The info panel stays hidden with powers closed until a unit is shown.
				mapController.squadSelectView.UnitInfoPanel.SetVisible(false);
				mapController.squadSelectView.UnitInfoPanel.ShowPowers(false);
				mapController.squadSelectView.UnitInfoPanel.ToggleShowPowersButton.ConfigureInputIcon(mapController.InputListener, "ToggleShowPowers");

				// Make sure all unit cells are deselected so that we can reselect the squad before returning to the base, specifically in case the player backed out of a previous squad selection session
				mapController.squadSelectView.UnitSelector.ButtonGroup.DeselectAllButtons(false);
				mapController.squadSelectView.UnitSelector.ButtonGroup.UnhighlightAllButtons(false);

				mapController.squadSelectView.SetInputListener(mapController.InputListener);
				mapController.squadSelectView.SetVisible(true);
				mapController.squadSelectView.SetUnits(playerUnits, lockedPlayerUnits, hiddenPlayerUnits);
				// Bio starts hidden and empty; OnCellUnitCycled fills it when a unit is shown.
				mapController.squadSelectView.ShowBio(false);
				mapController.squadSelectView.SetBioText(string.Empty);
				mapController.WorldController.SquadSelectWorldController.SetVisible(true);

				yield return mapController.GameController.ScreenTransitionController.TransitionFromMapToSquadSelectOut(0.5f);

				// Connecting only after the reveal keeps input during the transition from reaching
				// these handlers.
				ConnectToEvents();

				if (mapController.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
				{
					mapController.squadSelectView.UnitSelector.ButtonGroup.NavigateToDefaultButton();
				}

				OnInputSchemeChanged(mapController.inputListener.CurrentInputScheme);
			}

			/// <summary>
			/// Unsubscribes before the transition so no input acts while the screen is covered. The
			/// map is restored and the state swapped to RebelBaseMapState while still covered, then
			/// the transition out reveals the base.
			/// </summary>
			IEnumerator DoReturnToRebelBase()
			{
				DisconnectFromEvents();
				yield return mapController.GameController.ScreenTransitionController.TransitionFromSquadSelectToMapIn(1f);

				mapController.ToggleMap(true);
				mapController.worldParallaxEnabled = true;

				mapController.WorldController.SetupForSquadSelect(false);
				mapController.State = new RebelBaseMapState(mapController, false, false);
				yield return mapController.GameController.ScreenTransitionController.TransitionFromSquadSelectToMapOut(0.5f);
			}

			/// <summary>
			/// Commits the squad and leaves the base. Loading starts and a short wait runs, then
			/// the difficulty and the selected unit data become the player squad. Hero perks chosen
			/// per unit class are applied, and edited names are copied across. After
			/// LeaveRebelBase, an active mission loads its map in this scene; without one the game
			/// moves to the mission selection scene.
			/// </summary>
			IEnumerator DoSquadSelectOutro()
			{
				mapController.GameController.BeginLoading();

				yield return Tools.GetPooledWaitForSeconds(0.6f);

				mapController.Game.SetDifficulty(selectedDifficulty);
				mapController.Game.SetPlayerSquad(mapController.WorldController.SquadSelectWorldController.GetSelectedUnitDataList());

				foreach (Unit unit in mapController.Game.PlayerSquad.GetAvailableUnits())
				{
					// Perks are looked up by unit class, so units of the same class get the same
					// chosen perk; a null result leaves the unit without one.
					HeroPerkData selectedHeroPerkData = mapController.squadSelectView.HeroPerkSelectPanel.GetSelectedHeroPerkForUnit(unit.UnitData.unitClass);
					if (selectedHeroPerkData != null)
					{
						unit.SetHeroPerk(selectedHeroPerkData);
					}
				}

				List<Unit> newUnitInfo = mapController.WorldController.SquadSelectWorldController.GetSelectedUnitList();
				foreach (Unit unit in mapController.Game.PlayerSquad.GetAvailableUnits())
				{
					foreach (Unit newUnitData in newUnitInfo)
					{
						// Units are matched by their data id. Names are copied only when the
						// edited full name is not blank after trimming; for example, a name of
						// only spaces keeps the squad unit's own name. The first match ends the
						// inner loop.
						if (unit.UnitData.id.Equals(newUnitData.UnitData.id) && !string.IsNullOrEmpty(newUnitData.FullName.Trim()))
						{
							unit.FirstName = newUnitData.FirstName;
							unit.LastName = newUnitData.LastName;
							break;
						}
					}
				}

				mapController.Game.LeaveRebelBase();

				if (mapController.Game.ActiveMission != null)
				{
					DisconnectFromEvents();
					// When the game already reports loading, both transitions are skipped and the
					// map swap happens without them.
					bool doScreenTransition = !mapController.Game.IsLoading;
					if (doScreenTransition)
					{
						yield return mapController.GameController.ScreenTransitionController.TransitionFromSquadSelectToMapIn(1f);
					}
					mapController.ToggleMap(true);
					mapController.WorldController.SetupForSquadSelect(false);
					mapController.GoToAppropriateOpenedMapState(false);
					mapController.UnloadMap();
					// The squad's current map is preferred; the mission's map is used only when
					// the squad has none.
					yield return mapController.LoadMap(mapController.Game.PlayerSquad.CurrentMap ?? mapController.Game.ActiveMission.Map);
					mapController.SetCameraFocalPoint(mapController.playerMapActor.Position);
					mapController.rebelBaseMapActor.UpdateMovement(Vector2.zero);
					mapController.rebelBaseMapActor.ToggleVisible(false);
					UnloadRebelBaseMapActor();
					if (doScreenTransition)
					{
						yield return mapController.GameController.ScreenTransitionController.TransitionFromSquadSelectToMapOut(0.5f);
					}
				}
				else
				{
					mapController.GameController.TransitionToMissionSelectionScene();
				}

				yield return null;
			}

			/// <summary>
			/// Creates one Unit per data entry for each of the three rosters through GenerateUnit
			/// with true, appending to the matching field. An empty data list adds nothing to that
			/// roster.
			/// </summary>
			void GenerateUnits()
			{
				List<UnitData> unitDataList = mapController.Game.GetPlayerUnitList();
				for (int i = 0, count = unitDataList.Count; i < count; i++)
				{
					Unit newUnit = mapController.Game.GenerateUnit(unitDataList[i], true);
					playerUnits.Add(newUnit);
				}

				unitDataList = mapController.Game.GetLockedPlayerUnitList();
				for (int i = 0, count = unitDataList.Count; i < count; i++)
				{
					Unit newUnit = mapController.Game.GenerateUnit(unitDataList[i], true);
					lockedPlayerUnits.Add(newUnit);
				}

				unitDataList = mapController.Game.GetHiddenPlayerUnitList();
				for (int i = 0, count = unitDataList.Count; i < count; i++)
				{
					Unit newUnit = mapController.Game.GenerateUnit(unitDataList[i], true);
					hiddenPlayerUnits.Add(newUnit);
				}
			}

			void OnBackButtonSelected(NavigableButton button, bool isSelected)
			{
				// Only the selecting edge runs OnBack; the deselect call also comes through here
				// and is ignored.
				if (isSelected)
				{
					OnBack();
				}
			}

			void ToggleShowPowersButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					InputListener_OnToggleShowPowers();
				}
			}

			/// <summary>
			/// Keeps at most the right detail panel open. The panel for the old cell's type is
			/// hidden, and the panel for the new cell's type is shown and filled. A null new
			/// highlight hides both, which is how OnBack closes the info.
			/// </summary>
			void PowersAndCardsButtonGroup_OnHighlightedButtonChanged(NavigableButtonGroup group, NavigableButton oldHighlight, NavigableButton newHighlight)
			{
				if (oldHighlight != null)
				{
					if (oldHighlight is RosterUnitInfoPowerCell)
					{
						mapController.squadSelectView.PowerInfoPanels.SetVisible(false);
					}
					else if (oldHighlight is RosterUnitInfoCamaraderieCardCell)
					{
						mapController.squadSelectView.CardInfoPanel.SetVisible(false);
					}
				}

				if (newHighlight != null)
				{
					if (newHighlight is RosterUnitInfoPowerCell)
					{
						RosterUnitInfoPowerCell powerCell = newHighlight as RosterUnitInfoPowerCell;
						mapController.squadSelectView.PowerInfoPanels.SetVisible(true);
						mapController.squadSelectView.PowerInfoPanels.SetPower(powerCell.UnitPower);
						mapController.squadSelectView.PowerInfoPanels.UpdateView();
					}
					else if (newHighlight is RosterUnitInfoCamaraderieCardCell)
					{
						RosterUnitInfoCamaraderieCardCell cardCell = newHighlight as RosterUnitInfoCamaraderieCardCell;
						mapController.squadSelectView.CardInfoPanel.SetVisible(true);
						mapController.squadSelectView.CardInfoPanel.Configure(cardCell.Card);
					}
				}
				else
				{
					mapController.squadSelectView.PowerInfoPanels.SetVisible(false);
					mapController.squadSelectView.CardInfoPanel.SetVisible(false);
				}
			}

			/// <summary>
			/// Finds the selector cell showing the info panel's unit and forces it to cycle forward
			/// there. Nothing happens if no cell holds that unit.
			/// </summary>
			void UnitInfoPanel_CycleNextButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					SquadUnitSelectorCell cell = mapController.squadSelectView.UnitSelector.GetCellForUnit(mapController.squadSelectView.UnitInfoPanel.Unit);
					if (cell != null)
					{
						cell.ForceCycleNext();
					}
				}
			}

			void UnitInfoPanel_CyclePreviousButton_OnSelected(NavigableButton button, bool isSelected)
			{
				if (isSelected)
				{
					SquadUnitSelectorCell cell = mapController.squadSelectView.UnitSelector.GetCellForUnit(mapController.squadSelectView.UnitInfoPanel.Unit);
					if (cell != null)
					{
						cell.ForceCyclePrevious();
					}
				}
			}

			/// <summary>
			/// Keeps the world slots in step with a cell's active unit. The old unit is deselected
			/// and removed from its slot. The new unit fills the info panel and bio and takes a
			/// free slot. If the cell was already picked, the new unit is marked selected as well.
			/// </summary>
			void OnCellUnitCycled(SquadUnitSelectorCell cell, Unit oldUnit, Unit newUnit)
			{
				if (oldUnit != null)
				{
					mapController.WorldController.SquadSelectWorldController.SelectAddedUnit(oldUnit, false);
					mapController.WorldController.SquadSelectWorldController.RemoveUnitFromSlot(oldUnit);
				}

				if (newUnit != null)
				{
					mapController.squadSelectView.UnitInfoPanel.SetUnit(newUnit);
					mapController.squadSelectView.UnitInfoPanel.UpdateView();
					mapController.squadSelectView.SetBioText(newUnit.Bio);
					mapController.WorldController.SquadSelectWorldController.AddUnitToEmptySlot(cell.ActiveUnit);
					if (cell.IsSelected)
					{
						mapController.WorldController.SquadSelectWorldController.SelectAddedUnit(newUnit, true);
					}
				}
			}

			/// <summary>
			/// Mirrors a pick or unpick in the world view. Reaching the maximum number of picks
			/// opens the hero perk step. On a gamepad, a pick moves the highlight to the next
			/// selectable cell, while an unpick keeps the highlight on that cell. Hints are always
			/// refreshed because the back label depends on whether any unit is picked.
			/// </summary>
			void OnUnitSelected(NavigableButtonGroup buttonGroup, NavigableButton button, bool isSelected, int concurrentSelections, bool isMaxSelectionCountReached)
			{
				SquadUnitSelectorCell cell = button as SquadUnitSelectorCell;
				if (cell != null)
				{
					mapController.WorldController.SquadSelectWorldController.SelectAddedUnit(cell.ActiveUnit, isSelected);
				}

				if (isMaxSelectionCountReached)
				{
					ShowHeroPerkSelection();
				}
				else if (isSelected && mapController.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
				{
					mapController.squadSelectView.UnitSelector.HighlightNextSelectableCell(cell);
				}
				else if (!isSelected && mapController.inputListener.CurrentInputScheme != GameInputScheme.KeyboardMouse)
				{
					button.Highlight(true);
				}

				OnInputSchemeChanged(mapController.InputListener.CurrentInputScheme);
			}
		}
	}
}
