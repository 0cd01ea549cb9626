/*
 * Callbacks from an EquipmentCell: highlight and select take an on/off flag, while alternate
 * select, buy, sell, equip and unequip take only the cell.
 */
namespace Peltetix.SRRW.UI
{
  public interface IEquipmentCellController
  {
    void EquipmentCellHighlighted(EquipmentCell cell, bool doHighlight);
    void EquipmentCellSelected(EquipmentCell cell, bool doSelect);
    void EquipmentCellAlternateSelected(EquipmentCell cell);
    void BuyFromEquipmentCell(EquipmentCell cell);
    void SellFromEquipmentCell(EquipmentCell cell);
    void EquipFromEquipmentCell(EquipmentCell cell);
    void UnequipFromEquipmentCell(EquipmentCell cell);
  }
}
