/*
 * Pairs a hand with a card; targeted results list these under SpawnCards.
 */
namespace Peltetix.SRRW.Engine.Camaraderie
{
  public interface ISpawnCard
  {
    IHand Hand { get; }
    ICard Card { get; }
  }
}
