/*
 * Panel that shows rewarded resources and one info cell per rewarded equipment item, and exposes
 * its close button and button group to the code that drives its navigation.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class CombatVictoryController : AnimatingPanel
    {
        [Header("Combat Victory Controller")]
        [SerializeField] private NavigableButton closeButton = null;
        [SerializeField] private NavigableButtonGroup buttonGroup = null;
        [SerializeField] private ResourcesRewardCell resourcesRewardCell = null;
        [SerializeField] private ObjectPool equipmentCellPool = null;

        public NavigableButton CloseButton => closeButton;
        public NavigableButtonGroup ButtonGroup => buttonGroup;

        /// <summary>
        /// Safe to call before the panel is initialized, since it initializes itself first. Calling
        /// it again replaces the equipment cells rather than appending to them.
        /// </summary>
        public void Configure(ResourceCollection rewardedResources, List<Equipment> rewardedEquipment)
        {
            if (!isInitialized)
            {
                Init();
            }

            resourcesRewardCell.UpdateView(rewardedResources);

            // Every earlier equipment cell is returned to the pool before the new list is built.
            equipmentCellPool.Clear<BasicInfoCell>();

            // A null equipment list leaves the equipment area empty while resources still update.
            if (rewardedEquipment != null)
            {
                foreach (var equipment in rewardedEquipment)
                {
                    equipmentCellPool.Obtain<BasicInfoCell>().SetView(equipment.Name, equipment.Description);
                }
            }
        }
    }
}
