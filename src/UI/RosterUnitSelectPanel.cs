/*
 * Drives a panel of roster cells that shows either a six-slot squad formation or a plain list of
 * units, and turns cell clicks and hovers into events for its owner. Callers pick the data source
 * and flags through the Configure overloads, then call UpdateView. UpdateView fills the cells,
 * enables or disables them by the current Mode and sets whether disabled cells can still be
 * highlighted. In reposition mode the panel keeps the index of the picked cell between two
 * selections and reports the requested move through OnChangeUnitPosition. Most public entry points
 * run Init lazily, so the cells are wired to the panel before first use whatever the call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class RosterUnitSelectPanel : AnimatingPanel
    {
        /// <summary>
        /// Chooses which cells UpdateEnabledCells enables and how hovering and selecting behave;
        /// the caller passes the mode on each UpdateView.
        /// </summary>
        public enum Mode
        {
            Disabled,
            RosterSelect,
            EquipmentSelected,
            RepositionUnits,
            RecruitUnit,
            /// <summary>
            /// Enables the same cells as RosterSelect (occupied on, empty off), so only existing
            /// units can be picked.
            /// </summary>
            RecruitUnitSquadFull,
            /// <summary>
            /// Enables every cell, occupied or empty, and still shows the pending recruit preview
            /// when an empty cell is hovered.
            /// </summary>
            RecruitUnitEnableAllCells
        }

        #region Event Handlers
        // Listen to this to determine which panel has been clicked on
        public event System.Action<RosterUnitSelectPanelCell, bool> OnCellSelected = delegate { };
        // Listen to this to determine which panel has been hovered over
        public event System.Action<RosterUnitSelectPanelCell, bool> OnCellHovered = delegate { };

        /// <summary>
        /// Raised in reposition mode with the unit being moved and the index of the cell it should
        /// move to; the panel itself does not move anything.
        /// </summary>
        public event System.Action<Unit, int> OnChangeUnitPosition = delegate { };

        /// <summary>
        /// Both cell button events are always raised with true, and only for a non-null cell.
        /// </summary>
        public event System.Action<RosterUnitSelectPanelCell, bool> OnRosterCellRecruitButtonSelected = delegate { };
        public event System.Action<RosterUnitSelectPanelCell, bool> OnRosterCellDismissButtonSelected = delegate { };

        public event System.Action OnRepositionUnitsButtonClicked = delegate { };
        #endregion

        #region Serialized Inspector Variables
        [Header("Unit Select Panel")]
        [SerializeField] private List<RosterUnitSelectPanelCell> cells;
        [SerializeField] private RectTransform root;

        [SerializeField] private Image resourceImage;

        [SerializeField] private NavigableButtonGroup buttonGroup;

        [SerializeField] private NavigableButton repositionUnitsButton;
        /// <summary>
        /// Shows the on or off label chosen by ChangeRepositionUnitsButtonText.
        /// </summary>
        [SerializeField] private TMPro.TextMeshProUGUI respositionButtonText;
        #endregion

        #region Class Variables
        // Assign this to show a squad
        private Squad squad;
        /// <summary>
        /// Squad and units are exclusive: each Configure overload that sets one clears the other,
        /// and UpdateUnitCells checks squad first.
        /// </summary>
        public Squad Squad => squad;
        // Assign this to display an arbitrary collection of units
        private GameElementCollection<Unit>.ReadOnlyCollection units;
        public GameElementCollection<Unit>.ReadOnlyCollection Units => units;
        // Index of the cell whose unit is being moved in reposition mode, -1 if none
        private int moveIndex = -1;

        // Assign this to show which unit has been recruited but not yet added to the collection
        private Unit pendingRecruit;
        public Unit PendingRecruit => pendingRecruit;
        // Assign this to show which equipment slot type has been selected when choosing replacements
        private EquipmentSlotData highlightedEquipmentSlot;
        public EquipmentSlotData HighlightedEquipmentSlot => highlightedEquipmentSlot;
        // Only use this in specific situations
        private EquipmentSlotData secondHighlightedEquipmentSlot;
        public EquipmentSlotData SecondHighlightedEquipmentSlot => secondHighlightedEquipmentSlot;

        // Assign the cell mode
        private Mode mode = Mode.RosterSelect;
        public Mode CurrentMode => mode;
        // Assign the price flag mode
        private RosterUnitSelectPanelCell.PriceFlag priceFlag = RosterUnitSelectPanelCell.PriceFlag.None;
        public RosterUnitSelectPanelCell.PriceFlag CurrentPriceFlag => priceFlag;

        // Determine this before configure
        private bool configureForRightSideOfScreen = false;

        // Determine this before configure
        private bool configureForLevelUp = false;

        // Assign before calling Configure
        private GameInputListener inputListener;
        #endregion

        public NavigableButtonGroup ButtonGroup => buttonGroup;

        #region Initialisation
        /// <summary>
        /// Each cell learns its owner and index before the button group refreshes, so the group's
        /// list includes the configured cells; cell 0 becomes the default button. The reposition
        /// button and resource image start hidden, and base.Init runs last.
        /// </summary>
        protected override void Init()
        {
            for (int i = 0, count = cells.Count; i < count; i++)
            {
                cells[i].Configure(this, i);
                if (i == 0)
                {
                    cells[i].isDefaultButton = true;
                }
            }

            buttonGroup.RefreshButtonList();

            repositionUnitsButton.OnSelected += RepositionUnitsButtonSelected;

            ShowRepositionUnitsButton(false);

            resourceImage?.gameObject.SetActive(false);

            base.Init();
        }

        /// <summary>
        /// Switches the panel to squad layout; nothing is redrawn until UpdateView runs.
        /// </summary>
        public void Configure(Squad squad)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.squad = squad;
            units = null;
        }

        /// <summary>
        /// Switches the panel to list layout, clearing any squad so UpdateUnitCells uses this
        /// collection.
        /// </summary>
        public void Configure(GameElementCollection<Unit>.ReadOnlyCollection units)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.squad = null;
            this.units = units;
        }

        /// <summary>
        /// Unlike the data source, the price flag is pushed to every cell at once, so no UpdateView
        /// is needed for it to take effect.
        /// </summary>
        public void Configure(RosterUnitSelectPanelCell.PriceFlag priceFlag = RosterUnitSelectPanelCell.PriceFlag.None)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.priceFlag = priceFlag;
            ConfigurePriceFlags();
        }

        /// <summary>
        /// The listener is only stored for the cells, but the reposition button's input icon is set
        /// right away from the given action name.
        /// </summary>
        public void Configure(GameInputListener inputListener, string actionName)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.inputListener = inputListener;

            repositionUnitsButton.ConfigureInputIcon(inputListener, actionName);
        }

        public void ConfigureForRightSideOfScreen(bool doConfigure)
        {
            if (!isInitialized)
            {
                Init();
            }

            configureForRightSideOfScreen = doConfigure;
        }

        /// <summary>
        /// Pushed to every cell immediately, like the price flag.
        /// </summary>
        public void ConfigureForLevelUp(bool configureForLevelUp)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.configureForLevelUp = configureForLevelUp;
            ConfigureLevelUpFlags();
        }
        #endregion

        #region View Updaters
        /// <summary>
        /// The mode, pending recruit and highlighted slots are stored even when hiding, so a later
        /// refresh uses them. Cell units are filled before enabling because UpdateEnabledCells
        /// decides by each cell's Unit.
        /// </summary>
        public void UpdateView(bool doShow, Mode mode = Mode.RosterSelect, Unit pendingRecruit = null, EquipmentSlotData highlightedEquipmentSlot = null, EquipmentSlotData secondHighlightedEquipmentSlot = null)
        {
            if (!isInitialized)
            {
                Init();
            }

            // Unity's overloaded equality makes a destroyed component compare equal to null, so a
            // panel destroyed before this call returns here without touching its cells.
            if (this == null) { return; }

            this.mode = mode;
            this.pendingRecruit = pendingRecruit;
            this.highlightedEquipmentSlot = highlightedEquipmentSlot;
            this.secondHighlightedEquipmentSlot = secondHighlightedEquipmentSlot;

            if (!doShow)
            {
                gameObject.SetActive(false);
            }
            else
            {
                gameObject.SetActive(true);
                UpdateUnitCells();
                UpdateEnabledCells();
                UpdateButtonsCanBeHighlighted();
            }
        }

        /// <summary>
        /// Same as the other overload but never changes visibility, so on a hidden panel it
        /// refreshes cells that stay out of view.
        /// </summary>
        public void UpdateView(Mode mode = Mode.RosterSelect, Unit pendingRecruit = null, EquipmentSlotData highlightedEquipmentSlot = null, EquipmentSlotData secondHighlightedEquipmentSlot = null)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (this == null) { return; }

            this.mode = mode;
            this.pendingRecruit = pendingRecruit;
            this.highlightedEquipmentSlot = highlightedEquipmentSlot;
            this.secondHighlightedEquipmentSlot = secondHighlightedEquipmentSlot;

            UpdateUnitCells();
            UpdateEnabledCells();
            UpdateButtonsCanBeHighlighted();
        }

        public void UpdatePosition(Vector3 position)
        {
            if (!isInitialized)
            {
                Init();
            }

            root.position = position;
        }

        public void UpdatePosition(RectTransform target)
        {
            if (!isInitialized)
            {
                Init();
            }

            root.MatchPosition(target);
        }
        #endregion

        #region Selection Mechanisms
        /// <summary>
        /// Clearing moveIndex ends any half-finished reposition, so the next selection picks a new
        /// unit to move.
        /// </summary>
        public void DeselectAll()
        {
            if (!isInitialized)
            {
                Init();
            }

            moveIndex = -1;
            buttonGroup.DeselectAllButtons(false);
        }

        public void SelectUnit(Unit unit, bool doSelect)
        {
            // Does nothing when no cell holds the unit; passing null selects the first empty cell,
            // since GetRosterCellForUnit matches on Unit equality.
            RosterUnitSelectPanelCell cell = GetRosterCellForUnit(unit);
            if (cell != null)
            {
                cell.Select(doSelect);
            }
        }

        /// <summary>
        /// In reposition mode this runs a two-step pick. The first selection records an occupied
        /// cell or, on an empty one, deselects everything. The second reports the move when the
        /// target holds a different unit. For example, picking cell 1 and then cell 4 raises
        /// OnChangeUnitPosition(unit of cell 1, 4).
        /// </summary>
        public void SelectIndex(int index, bool doSelect)
        {
            if (!isInitialized)
            {
                Init();
            }

            // Check which units need to be swapped about in the event of reposition mode
            if (doSelect && CurrentMode == Mode.RepositionUnits)
            {
                if (moveIndex < 0)
                {
                    if (cells[index].Unit != null)
                    {
                        moveIndex = index;
                    }
                    else
                    {
                        DeselectAll();
                    }

                }
                else if (moveIndex >= 0)
                {
                    // Picking the same cell again compares equal units, so the pick is cancelled
                    // instead of reporting a move onto itself.
                    if (cells[index].Unit != cells[moveIndex].Unit)
                    {
                        OnChangeUnitPosition(cells[moveIndex].Unit, index);
                    }
                    else
                    {
                        DeselectAll();
                    }
                }
            }

            // Raised after the reposition logic for every call, including deselections and
            // cancelled picks.
            OnCellSelected(cells[index], doSelect);
        }

        /// <summary>
        /// In reposition mode, hovering while a unit is picked previews a swap on both cells;
        /// leaving redraws only the hovered cell. In the recruit modes only empty cells preview the
        /// pending recruit.
        /// </summary>
        public void HoverUnit(int index, bool isHovering)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (CurrentMode == Mode.RepositionUnits)
            {
                if (isHovering && moveIndex >= 0)
                {
                    // With cell 1 picked and cell 4 hovered, cell 4 shows its own unit against the
                    // unit from cell 1, and cell 1 shows its unit against the unit from cell 4.
                    cells[index].UpdateView(cells[index].Unit, cells[moveIndex].Unit);
                    cells[moveIndex].UpdateView(cells[moveIndex].Unit, cells[index].Unit);
                }
                else if (!isHovering)
                {
                    cells[index].UpdateView(cells[index].Unit);
                }
            }
            else if (CurrentMode == Mode.RecruitUnit || CurrentMode == Mode.RecruitUnitEnableAllCells)
            {
                if (cells[index].Unit == null)
                {
                    if (isHovering)
                    {
                        cells[index].UpdateView(null, pendingRecruit);
                    }
                    else if (!isHovering)
                    {
                        cells[index].UpdateView(null, null);
                    }
                }
            }

            OnCellHovered(cells[index], isHovering);
        }

        /// <summary>
        /// Forwards the cell's recruit button to listeners, ignoring a null cell.
        /// </summary>
        public void RecruitFromCell(RosterUnitSelectPanelCell cell)
        {
            if (cell != null)
            {
                OnRosterCellRecruitButtonSelected(cell, true);
            }
        }

        public void DismissFromCell(RosterUnitSelectPanelCell cell)
        {
            if (cell != null)
            {
                OnRosterCellDismissButtonSelected(cell, true);
            }
        }
        #endregion

        #region Accessors
        // Return the cell that contains a unit
        public RosterUnitSelectPanelCell GetRosterCellForUnit(Unit unit)
        {
            // Returns the first match only; a null unit matches the first empty cell.
            for (int i = 0, count = cells.Count; i < count; i++)
            {
                if (cells[i].Unit == unit)
                {
                    return cells[i];
                }
            }

            return null;
        }

        // Return the first index in the list that is EMPTY. Return -1 otherwise
        public int GetFirstEmptyCell()
        {
            // Tests Unit for null, while GetFirstOccupiedCell below uses the cell's IsEmpty
            // instead.
            for (int i = 0, count = cells.Count; i < count; i++)
            {
                if (cells[i].Unit == null)
                {
                    return i;
                }
            }

            return -1;
        }

        // Return the first cell in the list that is NOT EMPTY. Return null otherwise
        public RosterUnitSelectPanelCell GetFirstOccupiedCell()
        {
            for (int i = 0, count = cells.Count; i < count; i++)
            {
                if (!cells[i].IsEmpty)
                {
                    return cells[i];
                }
            }

            return null;
        }

        // Return the first NON-EMPTY cell in the list AFTER the cell that is selected. Return null otherwise.
        public RosterUnitSelectPanelCell GetNextOccupiedCellAfterSelection()
        {
            RosterUnitSelectPanelCell cell = null;
            if (buttonGroup.FirstSelectedButton != null)
            {
                // The selected button is read as a cell to get its index.
                int selectionIndex = (buttonGroup.FirstSelectedButton as RosterUnitSelectPanelCell).Index;
                // Loop through all cells after the index of the selected cell to find the next occupied cell

                selectionIndex++;

                // Runs cells.Count - 1 times and wraps to 0, so every cell except the selected one
                // is tried once. With six cells and cell 4 selected it checks 5, 0, 1, 2, 3 and
                // returns null when none of them is occupied.
                for (int i = 0, count = cells.Count - 1; i < count; i++)
                {
                    // Wraps past the last cell back to the first.
                    selectionIndex = selectionIndex < cells.Count ? selectionIndex : 0;

                    if (!cells[selectionIndex].IsEmpty)
                    {
                        cell = cells[selectionIndex];
                        break;
                    }
                    selectionIndex++;
                }
            }
            else
            {
                // With nothing selected, the search starts from the top of the list.
                cell = GetFirstOccupiedCell();
            }

            return cell;
        }

        // Return the first NON-EMPTY cell in the list BEFORE the cell that is selected. Return null otherwise.
        public RosterUnitSelectPanelCell GetPreviousOccupiedCellBeforeSelection()
        {
            RosterUnitSelectPanelCell cell = null;
            if (buttonGroup.FirstSelectedButton != null)
            {
                int selectionIndex = (buttonGroup.FirstSelectedButton as RosterUnitSelectPanelCell).Index;
                // Loop through all cells before the index of the selected cell to find the next occupied cell, go backwards

                selectionIndex--;

                // Mirror of the forward search: with six cells and cell 1 selected it checks 0, 5,
                // 4, 3, 2 and never the selected cell itself.
                for (int i = 0, count = cells.Count - 1; i < count; i++)
                {
                    selectionIndex = selectionIndex < 0 ? cells.Count - 1 : selectionIndex;

                    if (!cells[selectionIndex].IsEmpty)
                    {
                        cell = cells[selectionIndex];
                        break;
                    }

                    selectionIndex--;
                }
            }
            else
            {
                cell = GetFirstOccupiedCell();
            }

            return cell;
        }

        // Is a unit in this panel?
        public bool IsUnitInPanel(Unit unit)
        {
            // Passing null returns true whenever any cell is empty, because the lookup matches on
            // Unit equality.
            if (GetRosterCellForUnit(unit) != null) { return true; }

            return false;
        }

        // Return the unit currently selected
        public Unit GetSelectedUnit()
        {
            // Returns null both when nothing is selected and when the selected button is not a
            // roster cell.
            if (buttonGroup.FirstSelectedButton != null)
            {
                return (buttonGroup.FirstSelectedButton as RosterUnitSelectPanelCell)?.Unit;
            }
            return null;
        }
        #endregion

        #region UI Element Displays
        public void ShowResourceIcon(ResourceType resourceType)
        {
            if (resourceImage == null)
            {
                return;
            }

            // The sprite comes from the UI atlas by the resource type's icon, and the image stays
            // hidden when the atlas returns no sprite.
            resourceImage.sprite = GameController.UIAtlasController.GetResourceSprite(resourceType.Icon);
            resourceImage.color = resourceType.Colour;
            resourceImage.gameObject.SetActive(resourceImage.sprite != null);
        }

        public void ShowRepositionUnitsButton(bool doShow)
        {
            repositionUnitsButton.gameObject.SetActive(doShow);
        }

        public void ChangeRepositionUnitsButtonText(bool isRepositionMode = false)
        {
            // Picks the localised label key by mode, the on label while repositioning.
            respositionButtonText.text = isRepositionMode ? Game.GetUIString("rosterRepositionUnitsButtonOn") : Game.GetUIString("rosterRepositionUnitsButtonOff");
        }
        #endregion

        #region Refreshers
        // Only use this on post battle pickers
        public void RefreshCellsForRevival()
        {
            // Every cell refreshes its revival state; no mode or unit data is changed here.
            for (int i = 0, count = cells.Count; i < count; i++)
            {
                cells[i].RefreshForRevival();
            }
        }
        #endregion

        #region Updaters
        /// <summary>
        /// Mirroring and the input listener are reapplied to each cell on every refresh before the
        /// units are filled in.
        /// </summary>
        private void UpdateUnitCells()
        {
            for (int i = 0, count = cells.Count; i < count; i++)
            {
                cells[i].MirrorImage(configureForRightSideOfScreen);
                cells[i].Configure(inputListener);
            }

            // A squad needs at least six cells, because cells 0 to 5 are filled by fixed index.
            if (squad != null)
            {
                // On the right side the back column fills cells 0 to 2 and the front column cells
                // 3 to 5, the reverse of the left side.
                if (configureForRightSideOfScreen)
                {
                    cells[3].UpdateView(squad.FrontTopUnit, null, highlightedEquipmentSlot, secondHighlightedEquipmentSlot);
                    cells[4].UpdateView(squad.FrontMiddleUnit, null, highlightedEquipmentSlot, secondHighlightedEquipmentSlot);
                    cells[5].UpdateView(squad.FrontBottomUnit, null, highlightedEquipmentSlot, secondHighlightedEquipmentSlot);
                    cells[0].UpdateView(squad.BackTopUnit, null, highlightedEquipmentSlot, secondHighlightedEquipmentSlot);
                    cells[1].UpdateView(squad.BackMiddleUnit, null, highlightedEquipmentSlot, secondHighlightedEquipmentSlot);
                    cells[2].UpdateView(squad.BackBottomUnit, null, highlightedEquipmentSlot, secondHighlightedEquipmentSlot);
                }
                else
                {
                    cells[0].UpdateView(squad.FrontTopUnit, null, highlightedEquipmentSlot, secondHighlightedEquipmentSlot);
                    cells[1].UpdateView(squad.FrontMiddleUnit, null, highlightedEquipmentSlot, secondHighlightedEquipmentSlot);
                    cells[2].UpdateView(squad.FrontBottomUnit, null, highlightedEquipmentSlot, secondHighlightedEquipmentSlot);
                    cells[3].UpdateView(squad.BackTopUnit, null, highlightedEquipmentSlot, secondHighlightedEquipmentSlot);
                    cells[4].UpdateView(squad.BackMiddleUnit, null, highlightedEquipmentSlot, secondHighlightedEquipmentSlot);
                    cells[5].UpdateView(squad.BackBottomUnit, null, highlightedEquipmentSlot, secondHighlightedEquipmentSlot);
                }
            }
            else if (units != null)
            {
                // Each cell is cleared first, so cells past the end of the collection end up
                // empty. With four units and six cells, cells 0 to 3 show units and cells 4 and 5
                // stay empty; units beyond the cell count are not shown.
                for (int i = 0, count = cells.Count; i < count; i++)
                {
                    cells[i].UpdateView();

                    if (units.Count > i)
                    {
                        cells[i].UpdateView(units[i], null, highlightedEquipmentSlot, secondHighlightedEquipmentSlot);
                    }
                }
            }
            else
            {
                // With neither a squad nor a unit collection, every cell is cleared.
                for (int i = 0, count = cells.Count; i < count; i++)
                {
                    cells[i].UpdateView();
                }
            }
        }

        private void UpdateEnabledCells()
        {
            // RosterSelect and RecruitUnitSquadFull enable only occupied cells; RepositionUnits
            // and RecruitUnitEnableAllCells enable all cells; RecruitUnit enables only empty ones.
            // A mode not listed leaves each cell's enabled state as it was.
            if (mode == Mode.RosterSelect)
            {
                EnableOccupiedCells(true);
                EnableEmptyCells(false);
            }
            else if (mode == Mode.EquipmentSelected)
            {
                EnableAllCellsMatchingHighlightedEquipment(true);
            }
            else if (mode == Mode.RepositionUnits)
            {
                EnableOccupiedCells(true);
                EnableEmptyCells(true);
            }
            else if (mode == Mode.RecruitUnit)
            {
                EnableOccupiedCells(false);
                EnableEmptyCells(true);
            }
            else if (mode == Mode.RecruitUnitSquadFull)
            {
                EnableOccupiedCells(true);
                EnableEmptyCells(false);
            }
            else if (mode == Mode.RecruitUnitEnableAllCells)
            {
                EnableOccupiedCells(true);
                EnableEmptyCells(true);
            }
            else if (mode == Mode.Disabled)
            {
                EnableAllCells(false);
            }
        }

        private void UpdateButtonsCanBeHighlighted()
        {
            // In RecruitUnit and EquipmentSelected, disabled cells cannot be highlighted; every
            // other mode allows it.
            if (mode == Mode.RecruitUnit || mode == Mode.EquipmentSelected)
            {
                AllowHighlightingOfDisabledCells(false);
            }
            else
            {
                AllowHighlightingOfDisabledCells(true);
            }
        }

        /// <summary>
        /// Sends the stored price flag to every cell.
        /// </summary>
        private void ConfigurePriceFlags()
        {
            for (int i = 0, count = cells.Count; i < count; i++)
            {
                cells[i].Configure(priceFlag);
            }
        }

        private void ConfigureLevelUpFlags()
        {
            for (int i = 0, count = cells.Count; i < count; i++)
            {
                cells[i].ConfigureForLevelUp(configureForLevelUp);
            }
        }

        private void EnableAllCells(bool doEnable)
        {
            for (int i = 0, count = cells.Count; i < count; i++)
            {
                cells[i].SetEnabled(doEnable);
            }
        }

        /// <summary>
        /// Empty cells are left as they were, so callers pair this with EnableEmptyCells to set
        /// every cell.
        /// </summary>
        private void EnableOccupiedCells(bool doEnable)
        {
            for (int i = 0, count = cells.Count; i < count; i++)
            {
                if (cells[i].Unit != null)
                {
                    cells[i].SetEnabled(doEnable);
                }
            }
        }

        private void EnableEmptyCells(bool doEnable)
        {
            for (int i = 0, count = cells.Count; i < count; i++)
            {
                if (cells[i].Unit == null)
                {
                    cells[i].SetEnabled(doEnable);
                }
            }
        }

        /// <summary>
        /// With no highlighted slot, all cells get doEnable. Otherwise a cell gets doEnable only
        /// when it holds a unit whose EquipmentSlots contains the slot, and the opposite value
        /// otherwise, so empty cells end disabled when doEnable is true.
        /// </summary>
        private void EnableAllCellsMatchingHighlightedEquipment(bool doEnable)
        {
            if (highlightedEquipmentSlot == null)
            {
                EnableAllCells(doEnable);
                return;
            }

            for (int i = 0, count = cells.Count; i < count; i++)
            {
                if (cells[i].Unit != null && cells[i].Unit.EquipmentSlots.Contains(highlightedEquipmentSlot))
                {
                    cells[i].SetEnabled(doEnable);
                }
                else
                {
                    cells[i].SetEnabled(!doEnable);
                }
            }
        }

        private void AllowHighlightingOfDisabledCells(bool doAllow)
        {
            for (int i = 0, count = cells.Count; i < count; i++)
            {
                // Set on every cell, overriding the value left by the previous mode.
                cells[i].allowHighlightingWhenDisabled = doAllow;
            }
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Only a selection raises the click event; a deselection of the button is ignored.
        /// </summary>
        private void RepositionUnitsButtonSelected(NavigableButton button, bool selected)
        {
            if (selected)
            {
                OnRepositionUnitsButtonClicked();
            }
        }
        #endregion
    }
}
