/*
 * Highlight and select callbacks for a CombatPowerCell, each with an on/off flag.
 */
namespace Peltetix.SRRW.UI
{
  public interface ICombatPowerCellController
  {
    void HighlightAction(CombatPowerCell cell, bool isHighlighted);
    void SelectAction(CombatPowerCell cell, bool isSelected);
  }
}
