/*
 * Answers three questions about one enemy unit: its available maneuvers, its maneuvers grouped as
 * consolidations, and the reward card tied to it.
 */
namespace Peltetix.SRRW.Engine.Camaraderie
{
  public interface ICamaraderieManeuverManager
  {
    System.Collections.Generic.IReadOnlyList<ICamaraderieManeuver> GetAvailableManeuversForEnemyUnit(Unit enemyUnit);
    System.Collections.Generic.IReadOnlyList<ICamaraderieManeuverConsolidation> GetConsolidatedManeuversForEnemyUnit(Unit enemyUnit);
    ICard GetRewardCardForEnemyUnit(Unit enemyUnit);
  }
}
