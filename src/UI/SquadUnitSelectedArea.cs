/*
 * Manages the squad slots of a selection screen, where each slot pairs a UI cell with a world unit
 * actor. ConfigureSlots builds the slots once. Units are then placed with AddUnitToSlot or
 * AddUnitToEmptySlot, marked as chosen with SelectAddedUnit, and dropped with the
 * RemoveUnitFromSlot overloads. addedUnits holds every placed unit and selectedUnits holds the
 * chosen subset, and removing a unit clears it from both lists. CleanUp destroys everything
 * ConfigureSlots made, after which ConfigureSlots can run again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Graphics;

namespace Peltetix.SRRW.UI
{
	public class SquadUnitSelectedArea : AnimatingPanel
	{
		/// <summary>
		/// These are parallel lists: index i of unitSlots and index i of unitActors belong to the
		/// same slot.
		/// </summary>
		private List<SquadUnitSelectedAreaCell> unitSlots = new List<SquadUnitSelectedAreaCell>();
		private List<UnitActor> unitActors = new List<UnitActor>();
		private List<Unit> addedUnits = new List<Unit>();
		private List<Unit> selectedUnits = new List<Unit>();

		[Header("Squad Select World Controller")]
		[SerializeField]
		private Transform[] slotPositions;
		[SerializeField]
		private Transform slotPositionsUIContainer;
		[SerializeField]
		private SquadUnitSelectedAreaCell unitSlotTemplate;
		[SerializeField]
		private UnitActor unitActorTemplate;

		private bool areSlotsConfigured;
		private Transform[] slotPositionsUI;

		public int NumberOfSlots { get; private set; }

		protected override void Init()
		{
			unitSlotTemplate.SetVisible(false);        
            base.Init();
		}

		public void ConfigureSlots(int numberOfSlots)
		{
			if (!isInitialized)
			{
				Init();
			}

			if (areSlotsConfigured)
			{
				return;
			}

			// need to use a number greater than zero
			NumberOfSlots = numberOfSlots;

			// One UI anchor is made for each world slot position and placed at that same world
			// position, so each cell sits over its actor. numberOfSlots must not exceed
			// slotPositions.Length, because both loops index these arrays by slot.
			slotPositionsUI = new Transform[slotPositions.Length];
			for (int i = 0, iLen = slotPositionsUI.Length; i < iLen; i++)
			{
				var go = new GameObject("UI Slot " + (i + 1));
				go.transform.SetParent(slotPositionsUIContainer);
				go.transform.position = slotPositions[i].position;
				slotPositionsUI[i] = go.transform;
			}

			for (int i = 0; i < numberOfSlots; i++)
			{
				var newCell = Instantiate(unitSlotTemplate, slotPositionsUI[i]);
				newCell.SetVisible(true);
				newCell.SetSlotNumber(i);
				unitSlots.Add(newCell);

				var newActor = Instantiate(unitActorTemplate, slotPositions[i]);
				newActor.ShowLoadingParticleSystems = true;
				newActor.ShowParticleSystemWhenInvisible = true;
				newActor.Visible = false;
				newActor.gameObject.name = "Unit Actor " + (i + 1);
				unitActors.Add(newActor);
			}

			areSlotsConfigured = true;
		}

		public int GetNumberOfSelectedUnits()
		{
			return selectedUnits.Count;
		}

		public bool IsUnitSelected(Unit unit)
		{
			if (unit == null)
			{
				return false;
			}

			return selectedUnits.Contains(unit);
		}

		public void SelectAddedUnit(Unit unit, bool doSelect)
		{
			if (unit == null ||
				!addedUnits.Contains(unit))
			{
				return;
			}

			// If no cell holds the unit, index 0 is used; the addedUnits check above means a match
			// is expected.
			int slotIndex = 0;
			for (int i = 0, iLen = unitSlots.Count; i < iLen; i++)
			{
				if (unitSlots[i].Unit == unit)
				{
					slotIndex = i;
					break;
				}
			}

			if (doSelect)
			{
				selectedUnits.Add(unit);
				unitActors[slotIndex].GoToExecutingIdleState();
			}
			else
			{
				selectedUnits.Remove(unit);
				unitActors[slotIndex].GoToFullIdleState();
			}
		}

		public void AddUnitToSlot(int slot, Unit unit)
		{
			// Out-of-range slots are ignored. This also covers the -1 that AddUnitToEmptySlot and
			// RemoveUnitFromSlot(Unit) pass when nothing matches.
			if (slot < 0 ||
				slot >= unitSlots.Count)
			{
				return;
			}

			unitSlots[slot].SetUnit(unit);

			// set colour palette for the unit based on custom palette preference
			var colourPalette = Game.GetColorPaletteForUnit(unit);

			// The actor is stopped and reconfigured with the unit's class, id and palette before
			// it is shown.
			unitActors[slot].StopAnimation();
			unitActors[slot].Configure(unit.UnitClassData, WorldController.UnitActorSorter, unit.UnitData.id, colourPalette);
			unitActors[slot].Visible = true;

			addedUnits.Add(unit);
		}

		public void AddUnitToEmptySlot(Unit unit)
		{
			// This stays -1 when every slot is filled, so the call below does nothing.
			int firstEmptySlot = -1;
			for (int i = 0, iLen = unitSlots.Count; i < iLen; i++)
			{
				if (unitSlots[i].Unit == null)
				{
					firstEmptySlot = i;
					break;
				}
			}

			AddUnitToSlot(firstEmptySlot, unit);
		}

		public void RemoveUnitFromSlot(int slot)
		{
			if (slot < 0 ||
				slot >= unitSlots.Count)
			{
				return;
			}

			// The unit is read before the cell is cleared, so that it can still be taken out of
			// addedUnits and selectedUnits.
			var unit = unitSlots[slot].Unit;

			unitSlots[slot].SetUnit(null);
			unitActors[slot].Visible = false;

			if (unit != null)
			{
				addedUnits.Remove(unit);
			}

			if (unit != null &&
				selectedUnits.Contains(unit))
			{
				selectedUnits.Remove(unit);
			}
		}

		public void RemoveUnitFromSlot(Unit unit)
		{
			RemoveUnitFromSlot(GetUnitSlot(unit));
		}

		/// <summary>
		/// Returns the first slot whose cell holds this unit, or -1 if none does; passing null
		/// finds the first empty slot.
		/// </summary>
		public int GetUnitSlot(Unit unit)
		{
			for (int i = 0, iLen = unitSlots.Count; i < iLen; i++)
			{
				if (unitSlots[i].Unit == unit)
				{
					return i;
				}
			}

			return -1;
		}

		public void RemoveAllUnselectedUnits()
		{
			// Empty slots also count as unselected, so they are cleared too and simply stay empty.
			for (int i = 0, iLen = unitSlots.Count; i < iLen; i++)
			{
				if (!IsUnitSelected(unitSlots[i].Unit))
				{
					RemoveUnitFromSlot(i);
				}
			}
		}

		/// <summary>
		/// Must follow ConfigureSlots, since slotPositionsUI is read here. It destroys the actors,
		/// cells and UI anchors, then empties both unit lists.
		/// </summary>
		public void CleanUp()
		{			
			for (int i = unitActors.Count - 1; i >= 0; i--)
			{
				Destroy(unitActors[i].gameObject);
			}
			unitActors.Clear();

			for (int i = unitSlots.Count - 1; i >= 0; i--)
			{
				Destroy(unitSlots[i].gameObject);
			}
			unitSlots.Clear();

			for (int i = 0, iLen = slotPositionsUI.Length; i < iLen; i++)
			{
				Destroy(slotPositionsUI[i].gameObject);
			}

			addedUnits.Clear();
			selectedUnits.Clear();
			areSlotsConfigured = false;
		}

		/// <summary>
		/// Builds a new list of the selected units' data, skipping any null entries.
		/// </summary>
		public List<UnitData> GetSelectedUnitDataList()
		{
			var selectedUnitDataList = new List<UnitData>();
			for (int i = 0, iLen = selectedUnits.Count; i < iLen; i++)
			{
				if (selectedUnits[i] != null)
				{
					selectedUnitDataList.Add(selectedUnits[i].UnitData);
				}
			}
			return selectedUnitDataList;
		}

		/// <summary>
		/// Returns the live selectedUnits list itself, so any change the caller makes alters this
		/// area's selection.
		/// </summary>
		public List<Unit> GetSelectedUnitList()
		{
			return selectedUnits;
		}

		public void UpdateUnitSlotNames()
		{
			foreach(var cell in unitSlots)
			{
				cell.UpdateUnitName();
			}
		}

		/// <summary>
		/// Updates the colour palette of a unit slot, when the unit's colour
		/// has changed.  Accepts a preview state indicator, which
		/// will tell the unit slot whether the new colour should be temporary or not.
		/// If the preview mode indicator is false, then the changes will persist
		/// after the squad selection window is closed.  If the mode indicator is true, the
		/// colours will only be applied while the squad select window is open, and will revert to the
		/// saved theme as soon as the window closes.
		/// </summary>
		/// <param name="unit">The unit whose slot should be updated</param>
		/// <param name="newColourUnit">The unit whose colour palette should be applied</param>
		/// <param name="isPreview">True to preview or false to save the new colour</param>
		public void UpdateUnitColourPalette(Unit unit, Unit newColourUnit, bool isPreview)
		{
			if (unit != null && newColourUnit != null)
			{
				var newPalette = Game.GetColorPaletteForUnit(newColourUnit);
				int slotNumber = GetUnitSlot(unit);
				if (slotNumber >= 0)
				{
					UnitActor actorToUpdate = unitActors[slotNumber];
					if (isPreview)
					{
						if (actorToUpdate != null)
						{
							actorToUpdate.SetPreviewColorPalette(newPalette);
						}
					}
					else
					{
						// Saving clears any preview palette on the actor and then sets the new
						// palette as the actor's own.
						actorToUpdate?.SetPreviewColorPalette(null);
						actorToUpdate?.SetColorPalette(newPalette);
					}
				}
			}			
		}

		public void RemovePreviewUnitColourPalette(Unit unit)
		{
			if (unit != null)
			{
				var slotNumber = GetUnitSlot(unit);
				if (slotNumber >= 0)
				{
					UnitActor actorToReset = unitActors[slotNumber];
					if (actorToReset != null)
					{
						actorToReset.SetPreviewColorPalette(null);
					}
				}
			}
		}

		/// <summary>
		/// Runs over every actor, shown or hidden, clearing its preview and reloading the palette
		/// stored for its UnitID.
		/// </summary>
		public void ResetAllUnitActorColourPalettes()
		{
			foreach (var actor in unitActors)
			{
				actor.SetPreviewColorPalette(null);
				actor.SetColorPalette(Game.GetColorPaletteForUnit(actor.UnitID));
			}
		}
	}
}
