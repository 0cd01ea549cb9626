using System;
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// One cell per unit class. Cycling runs through unlocked units, then locked ones. Hidden units
	/// are never cycled to, but one can be the default active unit.
	/// </summary>
	public class SquadUnitSelectorCell : NavigableButton, IPointerEnterHandler, IPointerExitHandler
	{
		public Unit ActiveUnit { get; private set; }
		public List<Unit> UnlockedUnits { get; private set; }
		public List<Unit> LockedUnits { get; private set; }
		public List<Unit> HiddenUnits { get; private set; }
		public string UnitClassID { get; private set; }
		public bool IsLocked { get; private set; }
		public bool IsHidden { get; private set; }

		[Header("Squad Unit Selector Cell")]
		[SerializeField]
		private UnitPortrait unitPortrait;
		[SerializeField]
		private GameObject lockedPanel;
		[SerializeField]
		private GameObject hiddenPanel;
		[SerializeField]
		private GameObject multipleUnitsIndicator;
		[SerializeField]
		private GameObject newUnitIndicator;
		[SerializeField]
		private NavigableButton cyclePreviousButton;
		[SerializeField]
		private NavigableButton cycleNextButton;

		private SquadUnitSelector controller;

		public NavigableButton CyclePreviousButton { get { return cyclePreviousButton; } }
		public NavigableButton CycleNextButton { get { return cycleNextButton; } }

		/// <summary>
		/// Hidden units are not counted. The cycle buttons show only when this count is above 1.
		/// </summary>
		public int VisibleUnitsCount
		{
			get
			{
				int count = 0;

				if (UnlockedUnits != null)
				{
					count += UnlockedUnits.Count;
				}
				if (LockedUnits != null)
				{
					count += LockedUnits.Count;
				}

				return count;
			}
		}

		// List containing all units (locked and unlocked), used for cycling through units
		private List<Unit> combinedUnitLists = new List<Unit>();

		protected override void Init()
		{
			cyclePreviousButton.OnSelected += CyclePreviousButton_OnSelected;
			cycleNextButton.OnSelected += CycleNextButton_OnSelected;
			base.Init();
		}

		public void SetController(SquadUnitSelector controller)
		{
			if (!isInitialized)
			{
				Init();
			}

			this.controller = controller;
		}

		public void SetInputListener(GameInputListener inputListener)
		{
			if (!isInitialized)
			{
				Init();
			}

            cyclePreviousButton.ConfigureInputIcon(inputListener, "UICyclePrevious");
            cycleNextButton.ConfigureInputIcon(inputListener, "UICycleNext");
        }

		/// <summary>
		/// Sets all units
		/// </summary>
		public void SetUnits(string unitClassID, List<Unit> unlockedUnits, List<Unit> lockedUnits, List<Unit> hiddenUnits)
		{
			if (!isInitialized)
			{
				Init();
			}

			UnitClassID = unitClassID;
			UnlockedUnits = unlockedUnits;
			LockedUnits = lockedUnits;
			HiddenUnits = hiddenUnits;

			// Rebuilt on every SetUnits call, with unlocked units before locked ones. For example,
			// with 2 unlocked and 1 locked, next from the locked unit wraps back to the first
			// unlocked unit.
			combinedUnitLists.Clear();
			if (UnlockedUnits != null)
			{
				combinedUnitLists.AddRange(UnlockedUnits);
			}
			if (LockedUnits != null)
			{
				combinedUnitLists.AddRange(LockedUnits);
			}

			// A cell with only hidden units, or no units, is hidden. ActiveUnit is not changed
			// here, so SetDefaultActiveUnit must run to match the new lists.
			IsHidden = (UnlockedUnits == null || UnlockedUnits.Count == 0) &&
					   (LockedUnits == null || LockedUnits.Count == 0);
		}

		/// <summary>
		/// Sets the very first unit that this cell should display (when first created, not cycling)
		/// </summary>
		public void SetDefaultActiveUnit()
		{
			if (!isInitialized)
			{
				Init();
			}

			// We default to the last unit the player had selected
			// in this class
			if (UnlockedUnits != null && UnlockedUnits.Count > 0)
			{
				// See if the player had a unit from this class selected most recently
				if (!string.IsNullOrEmpty(UnitClassID))
				{
					// The remembered unit is matched by UnitData.id among unlocked units only. If
					// it is not found there, the first unlocked unit is used.
					string lastUnitSelected = Game.GetLastSelectedUnitForClass(UnitClassID);
					if (lastUnitSelected != null)
					{
						// If the player has selected a unit from this class before,
						// try and select that unit as the default unit to display
						// for the cell
						foreach (var unit in UnlockedUnits)
						{
							if (unit.UnitData.id.Equals(lastUnitSelected))
							{
								ActiveUnit = unit;
								return;
							}
						}
					}
				}

				// If this is the first time in this squad selection screen, or we couldn't find the unit that the player
				// selected last time, use the first item on the list
				ActiveUnit = UnlockedUnits[0];
			}
			else if (LockedUnits != null && LockedUnits.Count > 0)
			{
				// A locked unit is the default only when no unlocked unit exists, and a hidden
				// unit only when both lists are empty.
				ActiveUnit = LockedUnits[0];
			}
			else if (HiddenUnits != null && HiddenUnits.Count > 0)
			{
				ActiveUnit = HiddenUnits[0];
			}
			else
			{
				ActiveUnit = null;
			}
		}

		public void SetNextUnitAsActive()
		{
			if (!isInitialized)
			{
				Init();
			}

			// This cell doesn't need to cycle, if it's hidden, because
			// you can't select a unit in a hidden cell.
			if (IsHidden)
			{
				return;
			}

			// With no active unit, the default is picked instead of cycling.
			if (ActiveUnit == null)
			{
				SetDefaultActiveUnit();
				return;
			}

			// An active unit missing from the list gives -1. Next then picks index 0, and previous
			// picks the last unit.
			int indexOfCurrentUnit = combinedUnitLists.IndexOf(ActiveUnit);

			if (indexOfCurrentUnit + 1 < combinedUnitLists.Count)
			{
				ActiveUnit = combinedUnitLists[indexOfCurrentUnit + 1];
			}
			else
			{
				ActiveUnit = combinedUnitLists[0];
			}
		}

		public void SetPreviousUnitAsActive()
		{
			if (!isInitialized)
			{
				Init();
			}

			// This cell doesn't need to cycle, if it's hidden, because
			// you can't select a unit in a hidden cell.
			if (IsHidden)
			{
				return;
			}

			if (ActiveUnit == null)
			{
				SetDefaultActiveUnit();
				return;
			}

			int indexOfCurrentUnit = combinedUnitLists.IndexOf(ActiveUnit);

			// Moving back from index 0 wraps to the last unit.
			if (indexOfCurrentUnit - 1 >= 0)
			{
				ActiveUnit = combinedUnitLists[indexOfCurrentUnit - 1];
			}
			else
			{
				ActiveUnit = combinedUnitLists[combinedUnitLists.Count - 1];
			}
		}

		public void UpdateViewForActiveUnit()
		{
			if (!isInitialized)
			{
				Init();
			}

			if (ActiveUnit != null)
			{
				// The new flag is cleared before the scan below, so a unit already on display
				// never lights the new-unit indicator.
				Game.ClearNewHeroFlag(ActiveUnit.UnitData.id);

				IsLocked = LockedUnits != null && LockedUnits.Contains(ActiveUnit);
				lockedPanel.SetActive(IsLocked);

				// Only show the unit image if it's not hidden
				if (!IsHidden)
				{					
					// Hidden cells keep their old portrait, but its graphic is disabled below.
					unitPortrait.SetPortrait(ActiveUnit, null);
				}
			}
			else
			{
				lockedPanel.SetActive(false);
			}

			hiddenPanel.SetActive(IsHidden);
			unitPortrait.TargetGraphic.enabled = !IsHidden;

			// Determine whether to show multiple units indicator or not
			multipleUnitsIndicator.SetActive(UnlockedUnits != null && UnlockedUnits.Count > 1);

			// Determine whether a new unit indicator should be shown
			bool hasNewUnit = false;
			if (UnlockedUnits != null)
			{
				foreach (var unit in UnlockedUnits)
				{
					if (Game.IsNewHero(unit.UnitData.id))
					{
						hasNewUnit = true;
						break;
					}
				}
			}
			if (LockedUnits != null)
			{
				foreach (var unit in LockedUnits)
				{
					if (Game.IsNewHero(unit.UnitData.id))
					{
						hasNewUnit = true;
						break;
					}
				}
			}
			newUnitIndicator.SetActive(hasNewUnit);

			UpdateCycleButtonVisibility();

			// Disable "button" when unit is not playable
			SetEnabled(!IsLocked && !IsHidden);
		}

		public bool HasUnit(Unit unit)
		{
			if (!isInitialized)
			{
				Init();
			}

			return ((LockedUnits != null && LockedUnits.Contains(unit)) ||
					(UnlockedUnits != null && UnlockedUnits.Contains(unit)) ||
					(HiddenUnits != null && HiddenUnits.Contains(unit)));
		}

		public void ForceCycleNext()
		{
			// Passing true runs the handler as if the button had been pressed, with a null sender.
			CycleNextButton_OnSelected(null, true);
		}
		public void ForceCyclePrevious()
		{
			CyclePreviousButton_OnSelected(null, true);
		}

		public override void Highlight(bool doHighlight)
		{
			// Cycle button visibility depends on IsHighlighted, so it is refreshed after the base
			// call updates that.
			base.Highlight(doHighlight);

			UpdateCycleButtonVisibility();
		}

		private void UpdateCycleButtonVisibility()
		{
			// show cycle buttons only if the cell is highlighted and has more than one unit to choose from
			cycleNextButton.SetVisible(IsHighlighted && VisibleUnitsCount > 1);
			cyclePreviousButton.SetVisible(IsHighlighted && VisibleUnitsCount > 1);
		}

		private void CycleNextButton_OnSelected(NavigableButton button, bool isSelected)
		{
			// Only selection reacts. Deselection is ignored.
			if (!isSelected)
				return;

			// Store the unit before we cycle,
			// so that we can pass it into the
			// controller's event, so that
			// other classes can make use of it
			Unit oldUnit = ActiveUnit;

			SetNextUnitAsActive();
			UpdateViewForActiveUnit();

			// Before SetController runs, cycling still updates the view but raises no event.
			if (controller != null)
			{
				controller.CycleActiveUnitForward(this, oldUnit, ActiveUnit);
			}			
		}

		private void CyclePreviousButton_OnSelected(NavigableButton button, bool isSelected)
		{
			if (!isSelected)
				return;

			// Store the unit before we cycle,
			// so that we can pass it into the
			// controller's event, so that
			// other classes can make use of it
			Unit oldUnit = ActiveUnit;

			SetPreviousUnitAsActive();
			UpdateViewForActiveUnit();

			if (controller != null)
			{
				controller.CycleActiveUnitBackward(this, oldUnit, ActiveUnit);
			}			
		}
	}
}
