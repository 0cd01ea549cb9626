using System;
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// Grid of unit class cells, filled in the order of Game.Rules.playerUnitClasses. The cells are
	/// created once, in Init.
	/// </summary>
	public class SquadUnitSelector : AnimatingPanel
	{
		/// <summary>
		/// Fires whenever the active unit is changed.
		/// The arguments are:
		/// cell:SquadUnitSelectorCell = The cell where the change happened
		/// oldUnit:Unit = The unit that was previously selected
		/// newUnit:Unit = The unit that is now selected
		/// </summary>
		public event Action<SquadUnitSelectorCell, Unit, Unit> OnActiveUnitCycledForward = (a, b, c) => { };
		public event Action<SquadUnitSelectorCell, Unit, Unit> OnActiveUnitCycledBackward = (a, b, c) => { };

		[SerializeField]
		private SquadUnitSelectorCell cellTemplate;
		[SerializeField]
		private NavigableButtonGroup buttonGroup;

		public List<Unit> Units { get; private set; }
		public List<Unit> LockedUnits { get; private set; }
		public List<Unit> HiddenUnits { get; private set; }
		public NavigableButtonGroup ButtonGroup { get { return buttonGroup; } }

		private List<SquadUnitSelectorCell> cells = new List<SquadUnitSelectorCell>();
		/// <summary>
		/// Exactly 14 cells exist. SetUnits stops at cells.Count, so classes past the 14th get no
		/// cell.
		/// </summary>
		protected override void Init()
		{
			// Turn off the cell template
			cellTemplate.SetVisible(false);

			// Create all cells
			for (int i = 0; i < 14; i++)
			{
				// Create a new cell object (as a child of the cell template's parent)
				var newCell = Instantiate(cellTemplate, cellTemplate.transform.parent);
				newCell.SetVisible(true);
				newCell.SetController(this);

				cells.Add(newCell);
			}

			// This runs after the cells are instantiated so the group includes them in navigation.
			buttonGroup.RefreshButtonList();
			
			base.Init();
		}

		public void SetUnits(List<Unit> units, List<Unit> lockedUnits, List<Unit> hiddenUnits)
		{
			if (!isInitialized)
			{
				Init();
			}

			Units = units;
			LockedUnits = lockedUnits;
			HiddenUnits = hiddenUnits;

			// First, reset the cells to a default state
			for (int i = 0, iLen = cells.Count; i < iLen; i++)
			{
				// Cells that receive no class below keep null lists, which marks them hidden.
				cells[i].SetUnits(null, null, null, null);
				cells[i].UpdateViewForActiveUnit();
			}

			int cellIndex = 0;
			// Now, go through the list of unit classes, and assign them to their cells
			// One thing of note is the unit class order on this list defines the overall order the cells will appear on the screen.
			foreach (var unitClassID in Game.Rules.playerUnitClasses)
			{
				if (cellIndex >= cells.Count)
				{
					break;
				}

				var newUnits = new List<Unit>();
				var newLockedUnits = new List<Unit>();
				var newHiddenUnits = new List<Unit>();

				// Filter units into one of the 3 categories:
				foreach (var unit in Units)
				{
					// Units, LockedUnits and HiddenUnits must not be null. A unit whose class is
					// not listed in playerUnitClasses appears in no cell.
					if (unit.UnitClassData.id.Equals(unitClassID))
					{
						newUnits.Add(unit);
					}
				}

				foreach (var unit in LockedUnits)
				{
					if (unit.UnitClassData.id.Equals(unitClassID))
					{
						newLockedUnits.Add(unit);
					}
				}

				foreach (var unit in HiddenUnits)
				{
					if (unit.UnitClassData.id.Equals(unitClassID))
					{
						newHiddenUnits.Add(unit);
					}
				}

				var currentCell = cells[cellIndex];
				currentCell.SetUnits(unitClassID, newUnits, newLockedUnits, newHiddenUnits);
				currentCell.SetDefaultActiveUnit();
				currentCell.UpdateViewForActiveUnit();
				cellIndex++;

				// This can fire once for each class that has two or more unlocked units within a
				// single SetUnits call.
				if (newUnits.Count >= 2)
				{
					Game.TriggerTutorial(Game.Rules.tutorialProgenySquadSelect);
				}
			}
		}

		/// <summary>
		/// Highlights the next cell that is selectable, starting with the cell right after referenceCell.
		/// If referenceCell is null, then the first selectable cell will be highlighted.
		/// </summary>
		/// <param name="referenceCell">The cell that was previously being highlighted</param>
		public void HighlightNextSelectableCell(SquadUnitSelectorCell referenceCell = null)
		{
			if (!isInitialized)
			{
				Init();
			}

			if (referenceCell != null)
			{
				// This is used when mouse hover has changed highlighted cell, and then
				// the controller highlights the cell after that one.  Unless that cell isn't
				// selectable, in which case it'll skip that cell and check the next cell down,
				// until one is found
				int cellIndex = cells.IndexOf(referenceCell) + 1;
				// The search starts at the cell after referenceCell and wraps to 0. It runs
				// cells.Count times, so each cell is checked once and referenceCell last. A cell
				// not in the list gives IndexOf -1, so the search starts at 0. If no cell
				// qualifies, nothing is highlighted.
				for (int i = 0, iLen = cells.Count; i < iLen; i++)
				{
					if (cellIndex >= cells.Count)
					{
						cellIndex = 0;
					}
					if (!cells[cellIndex].IsSelected && cells[cellIndex].IsSelectable && cells[cellIndex].IsHighlightable)
					{
						cells[cellIndex].Highlight(true);
						break;
					}
					cellIndex++;
				}
			}
			else
			{
				// This happens when the default highlight indicator is set
				// to be disabled.  It is used to set initial highlight indicator
				// for all cells
				for (int i = 0, iLen = cells.Count; i < iLen; i++)
				{
					if (!cells[i].IsSelected && cells[i].IsSelectable && cells[i].IsHighlightable)
					{
						cells[i].Highlight(true);
						break;
					}
				}
			}
		}

		public void SetInputListener(GameInputListener inputListener)
		{
			if (!isInitialized)
			{
				Init();
			}

			buttonGroup.SetInputListener(inputListener);
			foreach(var cell in cells)
			{
				cell.SetInputListener(inputListener);
			}
		}

		/// <summary>
		/// Invokes the active unit cycled event
		/// </summary>
		public void CycleActiveUnitForward(SquadUnitSelectorCell cell, Unit oldUnit, Unit newUnit)
		{
			// Both events start with an empty handler, so Invoke needs no null check.
			OnActiveUnitCycledForward.Invoke(cell, oldUnit, newUnit);
		}
		public void CycleActiveUnitBackward(SquadUnitSelectorCell cell, Unit oldUnit, Unit newUnit)
		{
			OnActiveUnitCycledBackward.Invoke(cell, oldUnit, newUnit);
		}

		public bool IsACellHoveredByMouse()
		{
			return buttonGroup.IsAButtonHoveredByMouse();
		}

		public SquadUnitSelectorCell GetCellForUnit(Unit unit)
		{
			if (!isInitialized)
			{
				Init();
			}

			foreach(var cell in cells)
			{
				// Only cells with IsVisible true are searched. Returns null when none holds the
				// unit.
				if (cell.IsVisible)
				{
					if (cell.HasUnit(unit))
					{
						return cell;
					}
				}
			}

			return null;
		}
	}
}
