/*
 * Callbacks from a GameMenuUnitLevelUpCell for highlight and select, and for its level-up, revive,
 * view-upgrade and view-skill-tree buttons. Every method takes the cell plus a doHighlight or
 * doSelect flag, so each callback handles both turning on and turning off.
 */
namespace Peltetix.SRRW.UI
{
  public interface IUnitLevelUpCellController
  {
    void UnitSelectCellHighlighted(GameMenuUnitLevelUpCell cell, bool doHighlight);
    void UnitSelectCellSelected(GameMenuUnitLevelUpCell cell, bool doSelect);
    void UnitSelectCellLevelUpButtonSelected(GameMenuUnitLevelUpCell cell, bool doSelect);
    void UnitSelectCellReviveButtonSelected(GameMenuUnitLevelUpCell cell, bool doSelect);
    void UnitSelectCellViewUpgradeButtonSelected(GameMenuUnitLevelUpCell cell, bool doSelect);
    void UnitSelectCellViewSkillTreeButtonSelected(GameMenuUnitLevelUpCell cell, bool doSelect);
  }
}
