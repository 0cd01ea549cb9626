/*
 * Game state exposing the hands; checks selectability with a reason, selects cards, views hands.
 */
namespace Peltetix.SRRW.Engine.Camaraderie
{
  public interface IAwaitingActionState : ICamaraderieGameState
  {
    IHand CurrentHand { get; }
    System.Collections.Generic.IReadOnlyList<IHand> Hands { get; }

    CanSelectCardReason CanSelectCard(ICard card);
    void SelectCard(ICard card);
    void ViewHand(IHand hand);
  }
}
