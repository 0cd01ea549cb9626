/*
 * Exposes remaining points, zero-cost card count, units and current state; EndGame returns
 * autoplayed card records.
 */
namespace Peltetix.SRRW.Engine.Camaraderie
{
  public interface ICamaraderieGame
  {
    int PointsRemaining { get; }
    int ZeroCostCardsCount { get; }
    System.Collections.Generic.IReadOnlyList<Unit> Units { get; }
    ICamaraderieGameState CurrentState { get; }

    System.Collections.Generic.IReadOnlyList<IAutoplayedCard> EndGame();
  }
}
