/*
 * Read-only record: hand, card, points consumed, card results and reaction results.
 */
namespace Peltetix.SRRW.Engine.Camaraderie
{
  public interface IAutoplayedCard
  {
    IHand Hand { get; }
    ICard Card { get; }
    int PointsConsumed { get; }
    ICardResults Results { get; }
    System.Collections.Generic.IReadOnlyList<ICardResults> Reactions { get; }
  }
}
