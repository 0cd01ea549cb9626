/*
 * Game state while a card executes, exposing points consumed, the card's results, reaction results
 * and a Finish call.
 */
namespace Peltetix.SRRW.Engine.Camaraderie
{
  public interface IExecutingCardState : ICamaraderieGameState
  {
    int PointsConsumed { get; }
    
    ICardResults Results { get; }
    System.Collections.Generic.IReadOnlyList<ICardResults> Reactions { get; }

    void Finish();
  }
}
