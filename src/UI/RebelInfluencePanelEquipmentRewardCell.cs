/*
 * Shows one equipment reward: its icon through an EquipmentCell, its name and quality text tinted
 * with the quality colour, and a list of its traits. SetEquipment either builds an Equipment from
 * an ID or takes an existing one, and UpdateView redraws from whichever was stored last.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class RebelInfluencePanelEquipmentRewardCell : AnimatingPanel
    {
        #region Public Properties

        public Equipment Equipment
        {
            get;
            private set;
        }

        #endregion

        #region Inspector Variables

        [Header("Rebel Influence Panel Equipment Reward Cell")]

        [SerializeField]
        private EquipmentCell equipmentCell;

        [SerializeField]
        private TextMeshProUGUI equipmentNameText;

        [SerializeField]
        private TextMeshProUGUI equipmentQualityText;

        [SerializeField]
        private ObjectPool traitPool;

        #endregion

        #region Initialization

        protected override void Init()
        {
            base.Init();
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Builds a fresh Equipment from the game's data for the ID; the view is not redrawn until
        /// UpdateView.
        /// </summary>
        public void SetEquipment(string equipmentID)
        {
            if (!isInitialized)
            {
                Init();
            }

            Equipment = new Equipment(Game, Game.GetEquipmentData(equipmentID));
        }

        public void SetEquipment(Equipment equipment)
        {
            if (!isInitialized)
            {
                Init();
            }

            Equipment = equipment;
        }

        /// <summary>
        /// Call after SetEquipment. With no equipment set, the name and quality texts are hidden
        /// and the trait list is left empty.
        /// </summary>
        public void UpdateView()
        {
            if (!isInitialized)
            {
                Init();
            }

            equipmentCell.ShowEquipment(Equipment);

            UpdateEquipmentText();
            UpdateTraits();
        }

        #endregion
        #region Private Methods

        private void UpdateEquipmentText()
        {
            if (Equipment == null)
            {
                equipmentNameText.enabled = false;
                equipmentQualityText.enabled = false;
                return;
            }

            // Name and quality share the same quality colour.
            equipmentNameText.text = Equipment.Name;
            equipmentNameText.color = Equipment.QualityColor;
            equipmentQualityText.text = Equipment.QualityName;
            equipmentQualityText.color = Equipment.QualityColor;

            equipmentNameText.enabled = true;
            equipmentQualityText.enabled = true;
        }

        private void UpdateTraits()
        {
            // Cleared first, so a redraw or a null equipment leaves no traits from an earlier
            // call.
            traitPool.Clear<BasicInfoCell>();

            if (Equipment != null)
            {
                foreach (Trait trait in Equipment.Traits)
                {
                    // Traits with neither a name nor a description get no row.
                    if (!string.IsNullOrEmpty(trait.Name) ||
                        !string.IsNullOrEmpty(trait.Description))
                    {
                        BasicInfoCell traitCell = traitPool.Obtain<BasicInfoCell>();
                        traitCell.SetVisible(true);

                        // The category may be missing; the null-conditional accesses then pass
                        // null for both the icon key and the colour.
                        TraitCategoryData traitCategory = Game.GetTraitCategoryData(trait.TraitData.category);

                        traitCell.SetView(trait.Name, trait.Description,
                            GameController.UIAtlasController.GetTraitSprite(traitCategory?.icon),
                            traitCategory?.colour);
                    }
                }
            }
        }

        #endregion
    }
}
