/*
 * Receives button selection changes from an ArmoryUnlockCell for purchase, activate, promote,
 * demote and cancelling a promote or demote. Each method passes the cell and an isSelected flag,
 * so one method handles both selecting and deselecting.
 */
namespace Peltetix.SRRW.UI
{
  public interface IArmoryUnlockCellController
  {
    void TriggerCellPurchaseButtonSelected(ArmoryUnlockCell cell, bool isSelected);
    void TriggerCellActivateButtonSelected(ArmoryUnlockCell cell, bool isSelected);
    void TriggerCellPromoteButtonSelected(ArmoryUnlockCell cell, bool isSelected);
    void TriggerCellDemoteButtonSelected(ArmoryUnlockCell cell, bool isSelected);
    void TriggerCellCancelPromoteAndDemoteButtonSelected(ArmoryUnlockCell cell, bool isSelected);
  }
}
