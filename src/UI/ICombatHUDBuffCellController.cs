/*
 * One callback taking a CombatHUDBuffCell and whether it is highlighted.
 */
namespace Peltetix.SRRW.UI
{
  public interface ICombatHUDBuffCellController
  {
    void HighlightBuffCell(CombatHUDBuffCell cell, bool isHighlighted);
  }
}
