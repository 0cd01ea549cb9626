/*
 * Groups maneuvers into one entry: it holds the list of maneuvers and one CompletedManeuver, and
 * repeats the condition members of a maneuver. It leaves out the concrete unit and power
 * references (EnemyUnit, EnemyPower, PlayerUnit1, PlayerPower1, PlayerUnit2, PlayerPower2), so a
 * consolidation describes conditions rather than specific units.
 */
namespace Peltetix.SRRW.Engine.Camaraderie
{
  public interface ICamaraderieManeuverConsolidation
  {
    System.Collections.Generic.IReadOnlyList<ICamaraderieManeuver> Maneuvers { get; }
    /// <summary>
    /// A single maneuver, typed the same as the entries in Maneuvers.
    /// </summary>
    ICamaraderieManeuver CompletedManeuver { get; }

    bool IsRevealed { get; }
    System.Collections.Generic.IReadOnlyList<string> UITagsStartingConditions { get; }
    System.Collections.Generic.IReadOnlyList<string> UITagsEndingConditions { get; }
    Peltetix.SRRW.Data.PowerCategoryData EnemyPowerCategory { get; }
    System.Collections.Generic.IReadOnlyList<string> EnemyPowerTags { get; }
    System.Collections.Generic.IReadOnlyList<string> EnemyEffectTagsAtStart { get; }
    System.Collections.Generic.IReadOnlyList<string> EnemyEffectTagsAtEnd { get; }
    float EnemyMaximumHealthAtStart { get; }
    float EnemyMaximumHealthAtEnd { get; }
    float EnemyHealthPercentAtStart { get; }
    float EnemyHealthPercentAtEnd { get; }
    float EnemyHealthPercentDelta { get; }
    float EnemyMaximumShieldAtStart { get; }
    float EnemyMaximumShieldAtEnd { get; }
    float EnemyShieldPercentAtStart { get; }
    float EnemyShieldPercentAtEnd { get; }
    float EnemyShieldPercentDelta { get; }
    bool EnemyInterrupted { get; }
    Peltetix.SRRW.Data.PowerCategoryData PlayerPower1Category { get; }
    System.Collections.Generic.IReadOnlyList<string> PlayerPower1Tags { get; }
    Peltetix.SRRW.Data.PowerCategoryData PlayerPower2Category { get; }
    System.Collections.Generic.IReadOnlyList<string> PlayerPower2Tags { get; }
    bool PlayerPowersInSequence { get; }
    bool PreventedPlayerDeath { get; }
    int EnemiesKilled { get; }
  }
}
