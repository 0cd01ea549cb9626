/*
 * Bundles a played card with its source unit, its reaction data and a list of per-target results.
 */
namespace Peltetix.SRRW.Engine.Camaraderie
{
  public interface ICardResults
  {
    Unit Source { get; }
    ICard Card { get; }
    Data.CamaraderieCardReactionData ReactionData { get; }
    System.Collections.Generic.IReadOnlyList<ITargetedResult> Results { get; }
  }
}
