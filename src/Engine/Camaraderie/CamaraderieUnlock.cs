using System.Collections.Generic;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine.Camaraderie
{
	/// <summary>
	/// Represents a camaraderie unlock result between two units.
	/// </summary>
	public class CamaraderieUnlock : GameElement, ICamaraderieUnlock
	{
		private Unit firstUnit;
		private Unit secondUnit;
		private List<Trait> firstUnitTraits;
		private List<Trait> secondUnitTraits;
		private List<UnitData> units;
		private GameElementCollection<Combo> combos;
		private GameElementCollection<DialogueText> dialogues;

		/// <summary>
		/// The first unit.
		/// </summary>
		Unit ICamaraderieUnlock.FirstUnit
		{
			get { return firstUnit; }
		}

		/// <summary>
		/// The second unit.
		/// </summary>
		Unit ICamaraderieUnlock.SecondUnit
		{
			get { return secondUnit; }
		}

		/// <summary>
		/// The traits of the first unit.
		/// </summary>
		IReadOnlyList<Trait> ICamaraderieUnlock.FirstUnitTraits
		{
			// AsReadOnly wraps the stored list, so callers see later changes to it but cannot
			// modify it.
			get { return firstUnitTraits.AsReadOnly(); }
		}

		/// <summary>
		/// The traits of the second unit.
		/// </summary>
		IReadOnlyList<Trait> ICamaraderieUnlock.SecondUnitTraits
		{
			get { return secondUnitTraits.AsReadOnly(); }
		}

		/// <summary>
		/// The available units.
		/// </summary>
		IReadOnlyList<UnitData> ICamaraderieUnlock.Units
		{
			get { return units.AsReadOnly(); }
		}

		/// <summary>
		/// The available combos.
		/// </summary>
		IReadOnlyList<Combo> ICamaraderieUnlock.Combos
		{
			get { return combos.ReadOnly; }
		}

		/// <summary>
		/// The available dialogues.
		/// </summary>
		IReadOnlyList<DialogueText> ICamaraderieUnlock.Dialogues
		{
			get { return dialogues.ReadOnly; }
		}

		/// <summary>
		/// Constructs the unlock.
		/// </summary>
		public CamaraderieUnlock(IGameContext context, Unit firstUnit, Unit secondUnit, List<Trait> firstUnitTraits, List<Trait> secondUnitTraits, List<UnitData> units, GameElementCollection<Combo> combos, GameElementCollection<DialogueText> dialogues)
			: base(context)
		{
			this.firstUnit = firstUnit;
			this.secondUnit = secondUnit;
			this.firstUnitTraits = firstUnitTraits;
			this.secondUnitTraits = secondUnitTraits;
			this.units = units;
			this.combos = combos;
			this.dialogues = dialogues;
		}

		/// <summary>
		/// Constructs a new unlock.
		/// </summary>
		public CamaraderieUnlock(IGameContext context) : base(context)
		{
		}

		/// <summary>
		/// Loads from a save.
		/// </summary>
		public override void Load(SRRWGameSave.GameElementSave save)
		{
			// Restores every field the full constructor sets; an unlock built with the
			// context-only constructor has null fields until this runs.
			base.Load(save);
			var unlockSave = save as SRRWGameSave.CamaraderieUnlockSave;
			firstUnit = unlockSave.LoadFirstUnit();
			secondUnit = unlockSave.LoadSecondUnit();
			firstUnitTraits = unlockSave.LoadFirstUnitTraits();
			secondUnitTraits = unlockSave.LoadSecondUnitTraits();
			units = unlockSave.LoadUnits();
			combos = unlockSave.LoadCombos();
			dialogues = unlockSave.LoadDialogues();
		}

		/// <summary>
		/// Saves to a save.
		/// </summary>
		public override void Save(SRRWGameSave.GameElementSave save)
		{
			// Writes the same seven fields Load reads back, so a field added to one must be added
			// to the other.
			base.Save(save);
			(save as SRRWGameSave.CamaraderieUnlockSave).SaveFirstUnit(this.firstUnit);
			(save as SRRWGameSave.CamaraderieUnlockSave).SaveSecondUnit(this.secondUnit);
			(save as SRRWGameSave.CamaraderieUnlockSave).SaveFirstUnitTraits(this.firstUnitTraits);
			(save as SRRWGameSave.CamaraderieUnlockSave).SaveSecondUnitTraits(this.secondUnitTraits);
			(save as SRRWGameSave.CamaraderieUnlockSave).SaveUnits(this.units);
			(save as SRRWGameSave.CamaraderieUnlockSave).SaveCombos(this.combos);
			(save as SRRWGameSave.CamaraderieUnlockSave).SaveDialogues(this.dialogues);
		}

		/// <summary>
		/// Selects a combo.
		/// </summary>
		public bool SelectCombo(Combo combo)
		{
			// Only combos offered by this unlock can be chosen; any other combo returns false and
			// changes neither unit.
			if (combos.Contains(combo))
			{
				// Both units of the pair receive the combo.
				firstUnit.UnlockCombo(combo);
				secondUnit.UnlockCombo(combo);
				return true;
			}
			return false;
		}
	}
}
