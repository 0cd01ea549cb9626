namespace Peltetix.SRRW.Engine.Camaraderie
{
  // Represents a hand of cards for a unit.
  public interface IHand
  {
    Unit Unit { get; }

    /// <summary>
    /// Read-only here; ISpawnCard and IDiscard name cards added to or removed from a hand.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<ICard> Cards { get; }
  }
}
