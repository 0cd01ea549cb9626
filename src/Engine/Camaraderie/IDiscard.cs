/*
 * Pairs a hand with a card; targeted results list these under Discards.
 */
namespace Peltetix.SRRW.Engine.Camaraderie
{
  public interface IDiscard
  {
    IHand Hand { get; }
    ICard Card { get; }
  }
}
