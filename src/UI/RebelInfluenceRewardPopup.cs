/*
 * Fills a reward popup for one influence tier, grouping its rewards into squad perk, hero perk,
 * equipment and unit sections. UpdateView clears the four pools and obtains one cell per reward.
 * It then shows each section root only when its pool handed out at least one cell. An exchange
 * banner appears when the tier unlocks a rebel building whose ID is exchange, and equipment is
 * shown once per distinct equipment name. The close button and button group are exposed to
 * callers, and a sound plays each time the popup is enabled.
 */
using System.Collections.Generic;
using DG.Tweening;
using Peltetix.SRRW.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace Peltetix.SRRW.UI
{
    public class RebelInfluenceRewardPopup : AnimatingPanel
    {
        #region Public Properties

        public MetaProgressionUnlockData MetaProgressionUnlockData
        {
            get;
            private set;
        }

        public NavigableButton CloseButton
        {
            get
            {
                return closeButton;
            }
        }

        public NavigableButtonGroup ButtonGroup
        {
            get
            {
                return buttonGroup;
            }
        }

        #endregion

        #region Inspector Variables

        [Header("Rebel Influence Reward Popup")]

        [SerializeField]
        private GameObject squadPerkRoot;

        [SerializeField]
        private GameObject heroPerkRoot;

        [SerializeField]
        private GameObject equipmentRoot;

        [SerializeField]
        private GameObject unitRoot;

        [SerializeField]
        private ObjectPool squadPerkPool;

        [SerializeField]
        private ObjectPool heroPerkPool;

        [SerializeField]
        private ObjectPool equipmentPool;

        [SerializeField]
        private ObjectPool unitPool;

        [SerializeField]
        private GameObject exchangeRewardRoot;

        [SerializeField]
        private NavigableButton closeButton;

        [SerializeField]
        private NavigableButtonGroup buttonGroup;

        [SerializeField]
        private AudioClip onShowAudio;

        #endregion

        /// <summary>
        /// Equipment names already given a cell during the current UpdateView; cleared at the start
        /// of the equipment pass.
        /// </summary>
        private HashSet<string> displayedEquipmentNames = new HashSet<string>();

        /// <summary>
        /// Only stores the data; call UpdateView afterwards to rebuild the sections.
        /// </summary>
        public void SetMetaProgressionUnlockData(MetaProgressionUnlockData metaProgressionUnlockData)
        {
            if (!isInitialized)
            {
                Init();
            }

            MetaProgressionUnlockData = metaProgressionUnlockData;
        }

        public void UpdateView()
        {
            // With no data, the popup keeps its previous contents.
            if (MetaProgressionUnlockData == null)
            {
                return;
            }

            squadPerkPool.Clear<RebelInfluencePanelRewardCell>();
            heroPerkPool.Clear<RebelInfluencePanelHeroPerkRewardCell>();
            equipmentPool.Clear<RebelInfluencePanelEquipmentRewardCell>();
            unitPool.Clear<RebelInfluencePanelUnitRewardCell>();
            // Hidden on every rebuild; only the building loop below turns it on.
            exchangeRewardRoot.SetActive(false);

            foreach (string unlockRebelBuilding in MetaProgressionUnlockData.unlockRebelBuildings)
            {
                RebelBuildingData rebelBuildingData = Game.GetRebelBuildingData(unlockRebelBuilding);

                if (rebelBuildingData != null)
                {
                    // Only a building with the exact ID exchange affects the popup; other unlocked
                    // buildings show nothing.
                    if (rebelBuildingData.id.Equals("exchange"))
                    {
                        exchangeRewardRoot.SetActive(true);
                    }
                }
            }

            foreach (string unlockSquadPerk in MetaProgressionUnlockData.unlockSquadPerks)
            {
                SquadPerkData squadPerkData = Game.GetSquadPerkData(unlockSquadPerk);

                if (squadPerkData != null)
                {
                    RebelInfluencePanelRewardCell rewardCell = squadPerkPool.Obtain<RebelInfluencePanelRewardCell>();
                    // Squad perk rows reuse the plain text cell, with the name and an italic
                    // description on a second line.
                    rewardCell.SetText(Game.GetUIString("rebelInfluencePanelRewardTypeSquadPerk"), Game.GetEquipmentString(squadPerkData.name) + "\n<i>" + Game.GetElementalString(squadPerkData.description));
                    rewardCell.SetSprite(null);
                    rewardCell.SetVisible(true);
                }
            }

            // Section roots are set after each loop from the pool's obtained count, so a tier
            // whose IDs all fail lookup hides that section.
            squadPerkRoot.SetActive(squadPerkPool.ObtainedCount > 0);

            foreach (string unlockHeroPerk in MetaProgressionUnlockData.unlockHeroPerks)
            {
                HeroPerkData heroPerkData = Game.GetHeroPerkData(unlockHeroPerk);

                if (heroPerkData != null)
                {
                    RebelInfluencePanelHeroPerkRewardCell rewardCell = heroPerkPool.Obtain<RebelInfluencePanelHeroPerkRewardCell>();

                    rewardCell.SetHeroPerk(heroPerkData);
                    rewardCell.UpdateView();
                }
            }

            heroPerkRoot.SetActive(heroPerkPool.ObtainedCount > 0);

            displayedEquipmentNames.Clear();

            // Duplicates are detected by equipment name, not ID: if two IDs resolve to data with
            // the same name, only the first gets a cell.
            foreach (string unlockEquipment in MetaProgressionUnlockData.unlockEquipment)
            {
                EquipmentData equipmentData = Game.GetEquipmentData(unlockEquipment);

                if (equipmentData != null && !displayedEquipmentNames.Contains(equipmentData.name))
                {
                    RebelInfluencePanelEquipmentRewardCell rewardCell = equipmentPool.Obtain<RebelInfluencePanelEquipmentRewardCell>();

                    rewardCell.SetEquipment(unlockEquipment);
                    rewardCell.UpdateView();

                    displayedEquipmentNames.Add(equipmentData.name);
                }
            }

            equipmentRoot.SetActive(equipmentPool.ObtainedCount > 0);

            // Unit IDs whose data lookup returns null are skipped.
            foreach (string unlockUnit in MetaProgressionUnlockData.unlockUnits)
            {
                UnitData unitData = Game.GetUnitData(unlockUnit);

                if (unitData != null)
                {
                    RebelInfluencePanelUnitRewardCell unitCell = unitPool.Obtain<RebelInfluencePanelUnitRewardCell>();

                    unitCell.SetUnit(unlockUnit);
                    unitCell.UpdateView();
                }
            }

            // Purchased unlocks add their units to the same unit section, so unitRoot reflects
            // both sources.
            foreach (string unlockPurchasedUnlocks in MetaProgressionUnlockData.unlockMetaPurchasedUnlocks)
            {
                MetaPurchasedUnlockData metaPurchasedData = Game.GetMetaPurchasedUnlock(unlockPurchasedUnlocks);

                if (metaPurchasedData != null && metaPurchasedData.unlockUnits.Length > 0)
                {
                    foreach (string item in metaPurchasedData.unlockUnits)
                    {
                        RebelInfluencePanelUnitRewardCell unitCell = unitPool.Obtain<RebelInfluencePanelUnitRewardCell>();

                        unitCell.SetUnit(item);
                        unitCell.UpdateView();
                    }
                }
            }

            unitRoot.SetActive(unitPool.ObtainedCount > 0);
        }

        #region Private Methods

        /// <summary>
        /// Plays the show sound whenever the object becomes enabled, if an AudioController is
        /// available; nothing plays otherwise.
        /// </summary>
        private void OnEnable()
        {
            if (AudioController != null)
            {
                AudioController.Play(onShowAudio, 1, false, AudioController.MixerGroup.UIDucking);
            }
        }

        #endregion
    }
}
