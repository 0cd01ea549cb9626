/*
 * Any is 0, so an unassigned field of this type reads as Any; the other values name the units in a
 * maneuver.
 */
namespace Peltetix.SRRW.Engine.Camaraderie
{
  public enum ManeuverTargetType
  {
    Any = 0,
    PlayerUnit1,
    PlayerUnit2,
    EnemyUnit,
    EnemyTarget
  }
}
