/*
 * Runs the later steps of rebel-base squad selection and a separate wait-action map state.
 * Highlighting a unit cell previews that unit in the info panel and in an empty world slot. When
 * the unit is not selected, moving the highlight away takes it back out of the slot. The hero perk
 * step and the difficulty step each have a Show/Hide pair that sets its flag, swaps panel
 * visibility and adds or removes its event handlers. The Show methods call the other step's Hide,
 * so only one step is active at a time. Leaving the perk step goes to difficulty selection when
 * more than one difficulty is unlocked, and otherwise straight to the outro coroutine. The
 * wait-action state hands control to the wait action controller and returns to the opened map
 * state; the mission clock advances one step only when the wait completes.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Map;
using static Peltetix.SRRW.Engine.Squad;
using Rewired;
using SuperTiled2Unity;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
namespace Peltetix.SRRW.UI {
    public partial class MapController : GameMonoBehaviour {
        public partial class RebelBaseSquadSelectState : MapState {
            /// <summary>
            /// Browsing cells previews each unit in the world without committing it: the outgoing
            /// unit's slot is cleared only if it was never selected, and the incoming unit takes an
            /// empty slot only if it is not already selected.
            /// </summary>
            private void OnUnitHighlighted(NavigableButtonGroup buttonGroup, NavigableButton oldHighlight, NavigableButton newHighlight) {
                if (oldHighlight != null && oldHighlight is SquadUnitSelectorCell) {
                    SquadUnitSelectorCell squadUnitSelectorCell = oldHighlight as SquadUnitSelectorCell;
                    // Cells with no unit or that are hidden are ignored, so an empty or hidden
                    // cell never removes anything from a slot.
                    if (squadUnitSelectorCell != null && squadUnitSelectorCell.ActiveUnit != null && !squadUnitSelectorCell.IsHidden && !mapController.WorldController.SquadSelectWorldController.IsUnitSelected(squadUnitSelectorCell.ActiveUnit)) {
                        mapController.WorldController.SquadSelectWorldController.RemoveUnitFromSlot(squadUnitSelectorCell.ActiveUnit);
                    }
                }

                if (newHighlight != null && newHighlight is SquadUnitSelectorCell) {
                    SquadUnitSelectorCell squadUnitSelectorCell2 = newHighlight as SquadUnitSelectorCell;
                    if (squadUnitSelectorCell2 != null && squadUnitSelectorCell2.ActiveUnit != null && !squadUnitSelectorCell2.IsHidden) {
                        mapController.squadSelectView.UnitInfoPanel.SetUnit(squadUnitSelectorCell2.ActiveUnit);
                        mapController.squadSelectView.UnitInfoPanel.SetVisible(true);
                        mapController.squadSelectView.UnitInfoPanel.UpdateView();
                        mapController.squadSelectView.SetBioText(squadUnitSelectorCell2.ActiveUnit.Bio);
                        // Selected units are skipped here, so the preview only ever adds
                        // unselected units.
                        if (!mapController.WorldController.SquadSelectWorldController.IsUnitSelected(squadUnitSelectorCell2.ActiveUnit)) {
                            mapController.WorldController.SquadSelectWorldController.AddUnitToEmptySlot(squadUnitSelectorCell2.ActiveUnit);
                        }
                    }
                }
            }
            /// <summary>
            /// The cycle buttons need all of these: neither the perk nor the difficulty step is
            /// active, the panel is showing powers, the shown unit's cell has at least two visible
            /// units, and input is keyboard/mouse. A cell with VisibleUnitsCount 1, or a unit with
            /// no cell in the selector, hides them.
            /// </summary>
            private void UpdateUnitInfoPanelCycleButtons() {
                bool flag = !isSelectingHeroPerk && !isSelectingDifficulty && mapController.squadSelectView.UnitInfoPanel.IsShowingPowers;
                SquadUnitSelectorCell cellForUnit = mapController.squadSelectView.UnitSelector.GetCellForUnit(mapController.squadSelectView.UnitInfoPanel.Unit);
                mapController.squadSelectView.UnitInfoPanel.ShowCycleUnitsButtons(flag && cellForUnit != null && cellForUnit.VisibleUnitsCount > 1 && mapController.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse);
            }
            /// <summary>
            /// The button group reports a rejected selection; the max-selections error appears only
            /// when the rejected button is a unit cell that actually holds a unit, so other
            /// rejected buttons stay silent.
            /// </summary>
            private void OnSelectionRejected(NavigableButtonGroup buttonGroup, NavigableButton rejectedButton) {
                if (rejectedButton is SquadUnitSelectorCell && (rejectedButton as SquadUnitSelectorCell).ActiveUnit != null) {
                    mapController.squadSelectView.ErrorPopup.UpdateView(true, mapController.Game.GetUIString("squadSelectErrorMaxSelectionsReached"));
                }
            }
            /// <summary>
            /// The state's event handlers are detached for the whole edit, and the onDeselect
            /// listener added here is what ends the edit and reattaches them.
            /// </summary>
            private void OnStartEditUnitName(string text) {
                isEditingUnitName = true;
                DisconnectFromEvents();
                mapController.squadSelectView.UnitInfoPanel.UnitNameInputField.onDeselect.AddListener(OnFinishEditUnitName);
            }
            /// <summary>
            /// The listener removes itself so that the next edit, which adds it again, still gets a
            /// single callback. The input field is then reset from the unit's name and the world
            /// slot labels are refreshed to match.
            /// </summary>
            private void OnFinishEditUnitName(string text) {
                isEditingUnitName = false;
                ConnectToEvents();
                mapController.squadSelectView.UnitInfoPanel.UnitNameInputField.onDeselect.RemoveListener(OnFinishEditUnitName);
                mapController.squadSelectView.UnitInfoPanel.SetInputNameToUnitName();
                mapController.WorldController.SquadSelectWorldController.UpdateUnitSlotNames();
            }
            /// <summary>
            /// Opens the perk step for the units currently selected, so it depends on the squad
            /// already being chosen. The difficulty step is hidden first so the two never overlap.
            /// </summary>
            private void ShowHeroPerkSelection() {
                HideDifficultySelection();
                isSelectingHeroPerk = true;
                mapController.squadSelectView.UnitInfoPanel.ShowPowers(true);
                mapController.squadSelectView.UnitInfoPanel.EnableUnitNameEditing(false);
                mapController.squadSelectView.PowerInfoPanels.SetVisible(false);
                mapController.squadSelectView.CardInfoPanel.SetVisible(false);
                mapController.squadSelectView.HeroPerkSelectPanel.SetVisible(true);
                mapController.squadSelectView.HeroPerkSelectPanel.SetUnits(mapController.WorldController.SquadSelectWorldController.GetSelectedUnitList());
                mapController.squadSelectView.HeroPerkSelectPanel.UpdateView();
                mapController.squadSelectView.UnitSelector.SetVisible(false);
                // The navigation group list is rebuilt after the visibility changes above, so
                // controller navigation only reaches the panels now shown.
                mapController.squadSelectView.ButtonCollection.RefreshGroupList();
                mapController.squadSelectView.HeroPerkSelectPanel.OnPerkSelected += HeroPerkSelectPanel_OnPerkSelected;
                mapController.squadSelectView.HeroPerkSelectPanel.OnPerkHighlighted += HeroPerkSelectPanel_OnPerkHighlighted;
                mapController.squadSelectView.HeroPerkSelectPanel.ContinueButton.OnSelected += HeroPerkContinueButton_OnSelected;
                // Reapplies the current input scheme so the prompts suit the newly shown panel.
                OnInputSchemeChanged(mapController.inputListener.CurrentInputScheme);
            }

            /// <summary>
            /// The stat deltas are switched off with zero values so that deltas left by a perk
            /// highlight do not stay on screen after the step ends. The handlers removed here are
            /// the ones added in ShowHeroPerkSelection.
            /// </summary>
            private void HideHeroPerkSelection() {
                isSelectingHeroPerk = false;
                mapController.squadSelectView.UnitInfoPanel.ShowPowers(false);
                mapController.squadSelectView.UnitInfoPanel.UnitStatBars.ShowHealthDelta(false, 0);
                mapController.squadSelectView.UnitInfoPanel.UnitStatBars.ShowShieldDelta(false, 0);
                mapController.squadSelectView.UnitInfoPanel.UnitStatBars.ShowArmorDelta(false, 0);
                mapController.squadSelectView.HeroPerkSelectPanel.SetVisible(false);
                mapController.squadSelectView.HeroPerkSelectPanel.OnPerkSelected -= HeroPerkSelectPanel_OnPerkSelected;
                mapController.squadSelectView.HeroPerkSelectPanel.OnPerkHighlighted -= HeroPerkSelectPanel_OnPerkHighlighted;
                mapController.squadSelectView.HeroPerkSelectPanel.ContinueButton.OnSelected -= HeroPerkContinueButton_OnSelected;
            }

            /// <summary>
            /// Commits a perk visually. A fresh unit is built from the same UnitData, given the
            /// perk and the original names, then used for the portrait and the world palette. The
            /// false flag marks the palette update as final rather than a preview.
            /// </summary>
            private void HeroPerkSelectPanel_OnPerkSelected(HeroPerkSelectHeroCellPerk cell) {
                if (cell != null && cell.HeroPerkData != null) {
                    Unit unitForPerk = mapController.squadSelectView.HeroPerkSelectPanel.GetUnitForPerk(cell.HeroPerkData);
                    if (unitForPerk != null) {
                        Unit unit = mapController.Game.GenerateUnit(unitForPerk.UnitData, true);
                        unit.SetHeroPerk(cell.HeroPerkData);
                        unit.FirstName = unitForPerk.FirstName;
                        unit.LastName = unitForPerk.LastName;
                        mapController.squadSelectView.HeroPerkSelectPanel.SetAndUpdateUnitPortrait(unitForPerk.UnitData.id, unit);
                        mapController.WorldController.SquadSelectWorldController.UpdateUnitColourPalette(unitForPerk, unit, false);
                    }
                }
            }

            /// <summary>
            /// The old highlight's portrait goes back to its cell's PortraitUnit and its preview
            /// palette is dropped. The new highlight builds a throwaway unit with the perk and
            /// shows each stat as the difference from the original unit, then a preview palette.
            /// </summary>
            private void HeroPerkSelectPanel_OnPerkHighlighted(HeroPerkSelectHeroCellPerk oldHighlight, HeroPerkSelectHeroCellPerk newHighlight) {
                if (oldHighlight != null && oldHighlight.HeroPerkData != null) {
                    HeroPerkSelectHeroCell heroCellForPerk = mapController.squadSelectView.HeroPerkSelectPanel.GetHeroCellForPerk(oldHighlight.HeroPerkData);
                    if (heroCellForPerk != null) {
                        if (heroCellForPerk.Unit != null) {
                            mapController.squadSelectView.HeroPerkSelectPanel.UpdateUnitPortrait(heroCellForPerk.Unit.UnitData.id, heroCellForPerk.PortraitUnit);
                            mapController.WorldController.SquadSelectWorldController.RemovePreviewUnitColourPalette(heroCellForPerk.Unit);
                        }
                    }
                }
                if (newHighlight != null && newHighlight.HeroPerkData != null) {
                    Unit unitForPerk = mapController.squadSelectView.HeroPerkSelectPanel.GetUnitForPerk(newHighlight.HeroPerkData);
                    if (unitForPerk != null) {
                        Unit unit = mapController.Game.GenerateUnit(unitForPerk.UnitData, true);
                        unit.FirstName = unitForPerk.FirstName;
                        unit.LastName = unitForPerk.LastName;
                        unit.SetHeroPerk(newHighlight.HeroPerkData);
                        // The deltas are perk unit minus original, cast to int. For example,
                        // maximum health 10 becoming 12 shows +2, and armor 3 becoming 1 shows -2.
                        mapController.squadSelectView.UnitInfoPanel.UnitStatBars.ShowHealthDelta(true, (int)(unit.MaximumHealth - unitForPerk.MaximumHealth));
                        mapController.squadSelectView.UnitInfoPanel.UnitStatBars.ShowShieldDelta(true, (int)(unit.ShieldCap - unitForPerk.ShieldCap));
                        mapController.squadSelectView.UnitInfoPanel.UnitStatBars.ShowArmorDelta(true, (int)(unit.ArmorMax - unitForPerk.ArmorMax));
                        // The info panel now shows the preview unit rather than the original,
                        // which is why leaving the step clears the deltas.
                        mapController.squadSelectView.UnitInfoPanel.SetUnit(unit);
                        mapController.squadSelectView.UnitInfoPanel.SetVisible(true);
                        mapController.squadSelectView.UnitInfoPanel.UpdateView();
                        mapController.squadSelectView.HeroPerkSelectPanel.UpdateUnitPortrait(unitForPerk.UnitData.id, unit);
                        mapController.WorldController.SquadSelectWorldController.UpdateUnitColourPalette(unitForPerk, unit, true);
                        mapController.squadSelectView.SetBioText(unit.Bio);
                    }
                }
            }

            /// <summary>
            /// With more than one unlocked difficulty this opens the difficulty step, which hides
            /// the perk step itself. With only one, the current difficulty is used and the outro
            /// starts at once; for example, a count of 1 skips the difficulty panel entirely.
            /// </summary>
            private void HeroPerkContinueButton_OnSelected(NavigableButton button, bool isSeleted) {
                if (isSeleted) {
                    if (mapController.Game.GetUnlockedDifficultyCount() > 1) {
                        ShowDifficultySelection();
                        return;
                    }
                    selectedDifficulty = mapController.Game.GetCurrentDifficulty();
                    HideHeroPerkSelection();
                    mapController.StartCoroutine(DoSquadSelectOutro());
                }
            }

            /// <summary>
            /// Swaps the perk step and the unit panels for the difficulty panel, which gets the
            /// input listener, every difficulty and a starting state chosen by input scheme.
            /// Difficulty achievements are checked when the panel opens.
            /// </summary>
            private void ShowDifficultySelection() {
                HideHeroPerkSelection();
                isSelectingDifficulty = true;
                mapController.squadSelectView.UnitInfoPanel.SetVisible(false);
                mapController.squadSelectView.UnitInfoPanel.EnableUnitNameEditing(false);
                mapController.squadSelectView.PowerInfoPanels.SetVisible(false);
                mapController.squadSelectView.CardInfoPanel.SetVisible(false);
                mapController.squadSelectView.UnitSelector.SetVisible(false);
                mapController.squadSelectView.DifficultySelectPanel.ButtonGroup.SetInputListener(mapController.InputListener);
                mapController.squadSelectView.DifficultySelectPanel.SetVisible(true);
                mapController.squadSelectView.DifficultySelectPanel.SetDifficulties(mapController.Game.GetAllDifficulties());
                mapController.squadSelectView.DifficultySelectPanel.SetStartingState(mapController.inputListener.CurrentInputScheme);
                mapController.Game.CheckForDifficultyAchievements();
                // With keyboard/mouse the confirm button can be clicked straight away, so the
                // difficulty displayed at the start counts as selected. With other schemes
                // selectedDifficulty only changes when a difficulty is picked.
                if (mapController.inputListener.CurrentInputScheme == ControllerSupport.GameInputScheme.KeyboardMouse) {
                    selectedDifficulty = mapController.squadSelectView.DifficultySelectPanel.CurrentDisplayedDifficultyInfo;
                }
                // Rebuilds the navigation groups after the visibility changes, as in the perk
                // step.
                mapController.squadSelectView.ButtonCollection.RefreshGroupList();
                mapController.squadSelectView.DifficultySelectPanel.OnDifficultySelected += DifficultySelectPanel_OnDifficultySelected;
                mapController.squadSelectView.DifficultySelectPanel.OnDifficultyHighlighted += DifficultySelectPanel_OnDifficultyHighlighted;
                mapController.squadSelectView.DifficultySelectPanel.ConfirmButton.OnSelected += DifficultySelectPanel_OnConfirmButtonSelected;
                OnInputSchemeChanged(mapController.inputListener.CurrentInputScheme);
            }
            /// <summary>
            /// Removes the handlers that ShowDifficultySelection added, so calling Show again does
            /// not attach them twice.
            /// </summary>
            private void HideDifficultySelection() {
                isSelectingDifficulty = false;
                mapController.squadSelectView.DifficultySelectPanel.SetVisible(false);
                mapController.squadSelectView.DifficultySelectPanel.OnDifficultySelected -= DifficultySelectPanel_OnDifficultySelected;
                mapController.squadSelectView.DifficultySelectPanel.OnDifficultyHighlighted -= DifficultySelectPanel_OnDifficultyHighlighted;
                mapController.squadSelectView.DifficultySelectPanel.ConfirmButton.OnSelected -= DifficultySelectPanel_OnConfirmButtonSelected;
            }
            /// <summary>
            /// Highlighting a difficulty previews it. On a non-keyboard scheme this also takes the
            /// highlight off the confirm button, which OnDifficultySelected had set. A null
            /// highlight falls back to showing the chosen difficulty, if there is one.
            /// </summary>
            private void DifficultySelectPanel_OnDifficultyHighlighted(DifficultyData difficulty) {
                if (difficulty != null) {
                    mapController.squadSelectView.DifficultySelectPanel.UpdateViewForDifficulty(difficulty);
                    if (mapController.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse) {
                        mapController.squadSelectView.DifficultySelectPanel.ConfirmButton.Highlight(false);
                        return;
                    }
                }
                else if (selectedDifficulty != null) {
                    mapController.squadSelectView.DifficultySelectPanel.UpdateViewForDifficulty(selectedDifficulty);
                }
            }
            /// <summary>
            /// Records the choice; null is ignored. On a non-keyboard scheme focus moves to the
            /// confirm button and the difficulty rows lose their highlight, so the next press
            /// confirms.
            /// </summary>
            private void DifficultySelectPanel_OnDifficultySelected(DifficultyData difficulty) {
                if (difficulty != null) {
                    selectedDifficulty = difficulty;
                    if (mapController.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse) {
                        mapController.squadSelectView.DifficultySelectPanel.ConfirmButton.Highlight(true);
                        mapController.squadSelectView.DifficultySelectPanel.ButtonGroup.UnhighlightAllButtons(false);
                    }
                }
            }
            /// <summary>
            /// The button is reset with Select(false). The outro only starts once a difficulty is
            /// chosen; with none, pressing confirm does nothing.
            /// </summary>
            private void DifficultySelectPanel_OnConfirmButtonSelected(NavigableButton button, bool isSelected) {
                if (isSelected) {
                    button.Select(false);
                    if (selectedDifficulty != null) {
                        mapController.StartCoroutine(DoSquadSelectOutro());
                    }
                }
            }
        }

        /// <summary>
        /// Map state active while a wait action runs; map input stays enabled only between OnEnter
        /// and OnExit.
        /// </summary>
        public class WaitActionState : MapState {
            public WaitActionState(MapController mapController) : base(mapController) {
            }
            public override void OnEnter() {
                mapController.GameController.ToggleMapInputListener(true);
                mapController.inputListener.OnEndWaitAction += OnEndWaitAction;
                // OnWaitActionCompleted is passed as the completion callback, while the end-wait
                // input handles early exit.
                mapController.waitActionController.Activate(OnWaitActionCompleted);
            }
            public override void OnExit() {
                mapController.GameController.ToggleMapInputListener(false);
                mapController.inputListener.OnEndWaitAction -= OnEndWaitAction;
            }
            /// <summary>
            /// The early-exit path deactivates the controller and changes state without advancing
            /// the clock.
            /// </summary>
            private void OnEndWaitAction() {
                mapController.waitActionController.Deactivate();
                mapController.GoToAppropriateOpenedMapState(false);
            }
            /// <summary>
            /// Only a completed wait advances the mission clock, by one step, after the state
            /// change.
            /// </summary>
            private void OnWaitActionCompleted() {
                mapController.GoToAppropriateOpenedMapState(false);
                mapController.Game.ActiveMission.Clock.ProcessIncrementClock(1);
            }
        }
    }
}
