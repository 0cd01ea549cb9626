/*
 * Lists the equipment granted by a set of meta unlock IDs, one pooled cell per distinct equipment
 * name, each showing the cost of the unlock that granted it. SetMetaPurchasedUnlockData stores the
 * IDs and UpdateView rebuilds the cells from them.
 */
using System.Collections.Generic;
using UnityEngine;

using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.UI {
    public class MetaPurchaseUnlockUnlockedPanel : AnimatingPanel {
        [Header("Meta Purchase Unlocked Panel")]
        [SerializeField] private ObjectPool equipmentPool;
        [SerializeField] private NavigableButton closeButton;
        [SerializeField] private NavigableButtonGroup buttonGroup;
        [SerializeField] private AudioClip onShowAudio;


        public IEnumerable<string> MetaPurchasedUnlockDataIDs { get; private set; }

        public NavigableButton CloseButton { get { return closeButton; } }
        public NavigableButtonGroup ButtonGroup { get { return buttonGroup; } }


        /// <summary>
        /// Plays the show sound on the ducking UI group each time the panel is enabled, but only
        /// when an AudioController is available.
        /// </summary>
        private void OnEnable() {
            if (AudioController != null) {
                AudioController.Play(onShowAudio, 1f, false, AudioController.MixerGroup.UIDucking);
            }
        }

        public void SetMetaPurchasedUnlockData(IEnumerable<string> metaPurchasedUnlockDataIDs) {
            if (!isInitialized) { Init(); }

            MetaPurchasedUnlockDataIDs = metaPurchasedUnlockDataIDs;
        }

        /// <summary>
        /// Unlike the other setters, this does not call Init. Unknown unlock or equipment IDs are
        /// skipped.
        /// </summary>
        public void UpdateView() {
            if (MetaPurchasedUnlockDataIDs == null) { return; }


            equipmentPool.Clear<MetaPurchaseUnlockUnlockedPanelCell>();
            displayedEquipmentNames.Clear();
            foreach (string metaUnlockDataID in MetaPurchasedUnlockDataIDs) {
                MetaPurchasedUnlockData data = Game.GetMetaUnlockData(metaUnlockDataID);
                if (data != null) {
                    foreach (string equipmentID in data.unlockEquipment) {
                        EquipmentData equipmentData = Game.GetEquipmentData(equipmentID);
                        // Deduplicates by equipment name, not ID. If two IDs share a name, only
                        // the first one met gets a cell, with the cost of its own unlock.
                        if (equipmentData != null && !displayedEquipmentNames.Contains(equipmentData.name)) {
                            var cell = equipmentPool.Obtain<MetaPurchaseUnlockUnlockedPanelCell>();
                            cell.SetEquipment(equipmentID);
                            cell.SetCost(Game.GetResourceType(data.resourceType), data.resourceCost);
                            cell.UpdateView();
                            displayedEquipmentNames.Add(equipmentData.name);
                        }
                    }
                }
            }
        }

        HashSet<string> displayedEquipmentNames = new HashSet<string>();
    }
}
