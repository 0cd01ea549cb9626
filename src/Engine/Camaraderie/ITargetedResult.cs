/*
 * Effects of a card on one target unit: float amounts for health, armor, shields and energy,
 * traits to add, one affection change, and hand changes given as card spawns and discards.
 */
namespace Peltetix.SRRW.Engine.Camaraderie
{
  public interface ITargetedResult
  {
    Unit Target { get; }
    float HealHealth { get; }
    float RepairArmor { get; }
    float GainShields { get; }
    float EnergyDamage { get; }
    float EnergyGain { get; }

    System.Collections.Generic.IReadOnlyList<Trait> AddTraits { get; }

    IAffectionChange AffectionChange { get; }
    System.Collections.Generic.IReadOnlyList<ISpawnCard> SpawnCards { get; }
    System.Collections.Generic.IReadOnlyList<IDiscard> Discards { get; }
  }
}
