/*
 * Contexts for placing units: Combat is the zero default, followed by CombatInterstitial and
 * Camping.
 */
namespace Peltetix.SRRW.UI
{
  public enum PositionContext
  {
    Combat = 0,
    CombatInterstitial = 1,
    Camping = 2
  }
}
