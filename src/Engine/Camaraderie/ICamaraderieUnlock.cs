/*
 * Pairs two units, each with its own list of traits, and adds lists of unit data, combos and
 * dialogue texts. All members are read-only lists or unit references.
 */
namespace Peltetix.SRRW.Engine.Camaraderie
{
  public interface ICamaraderieUnlock
  {
    Unit FirstUnit { get; }
    Unit SecondUnit { get; }
    System.Collections.Generic.IReadOnlyList<Trait> FirstUnitTraits { get; }
    System.Collections.Generic.IReadOnlyList<Trait> SecondUnitTraits { get; }
    System.Collections.Generic.IReadOnlyList<Data.UnitData> Units { get; }
    System.Collections.Generic.IReadOnlyList<Combo> Combos { get; }
    System.Collections.Generic.IReadOnlyList<DialogueText> Dialogues { get; }
  }
}
