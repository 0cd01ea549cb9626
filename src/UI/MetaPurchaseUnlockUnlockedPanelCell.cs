/*
 * Shows one equipment item together with the resource cost paid for it. SetEquipment and SetCost
 * store the values, then UpdateView pushes them to the shared equipment cell and the name and cost
 * widgets.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI {
    public class MetaPurchaseUnlockUnlockedPanelCell : AnimatingPanel {
        [Header("Meta Purchase Unlocked Panel Cell")]
        [SerializeField] private EquipmentCell equipmentCell;
        [SerializeField] private TextMeshProUGUI equipmentNameText;
        [SerializeField] private TextMeshProUGUI costText;
        [SerializeField] private Image costIcon;

        public Equipment Equipment { get; private set; }
        public ResourceType ResourceType { get; private set; }
        public int Cost { get; private set; }

        protected override void Init() {
            base.Init();
        }

        public void SetEquipment(string equipmentID) {
            if (!isInitialized) { Init(); }

            // Builds a fresh Equipment from the data found for the ID; any earlier one is
            // replaced.
            Equipment = new Equipment(Game, Game.GetEquipmentData(equipmentID));
        }

        public void SetCost(ResourceType resourceType, int cost) {
            if (!isInitialized) { Init(); }

            ResourceType = resourceType;
            Cost = cost;
        }

        public void UpdateView() {
            if (!isInitialized) { Init(); }

            // The equipment cell is updated even when Equipment is null. The early return then
            // leaves name and cost as they were, and ResourceType must be set before this runs
            // when Equipment is not null.
            equipmentCell.ShowEquipment(Equipment);

            if (Equipment == null) {
                return;
            }

            equipmentNameText.text = Equipment.Name;
            costIcon.sprite = GameController.UIAtlasController.GetResourceSprite(ResourceType.Icon);
            costIcon.color = ResourceType.Colour;
            costText.text = Tools.GetPooledStringFromInt(Cost);
        }
    }
}
