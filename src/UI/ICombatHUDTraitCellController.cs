/*
 * One callback taking a CombatHUDTraitCell and whether it is highlighted.
 */
namespace Peltetix.SRRW.UI
{
  public interface ICombatHUDTraitCellController
  {
    void HighlightTraitCell(CombatHUDTraitCell cell, bool isHighlighted);
  }
}
