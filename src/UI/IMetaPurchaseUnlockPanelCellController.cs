/*
 * One callback for the unlock button of a MetaPurchaseUnlockPanelCell.
 */
namespace Peltetix.SRRW.UI
{
  public interface IMetaPurchaseUnlockPanelCellController
  {
    void TriggerCellUnlockButtonSelected(MetaPurchaseUnlockPanelCell cell);
  }
}
