/*
 * Shows one hero perk reward. SetHeroPerk stores the data, and UpdateView fills the name, verbose
 * description, icon and unit class from it.
 */
using Peltetix.SRRW.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class RebelInfluencePanelHeroPerkRewardCell : AnimatingPanel
    {
        #region Public Properties

        public HeroPerkData HeroPerkData
        {
            get;
            private set;
        }

        #endregion

        #region Inspector Variables

        [Header("Rebel Influence Panel Hero Perk Reward Cell")]

        [SerializeField]
        private TextMeshProUGUI nameText;

        [SerializeField]
        private TextMeshProUGUI unitClassText;

        [SerializeField]
        private TextMeshProUGUI verboseDescriptionText;

        [SerializeField]
        private Image icon;

        #endregion
        #region Public Methods

        public void SetHeroPerk(HeroPerkData heroPerk)
        {
            if (!isInitialized)
            {
                Init();
            }

            HeroPerkData = heroPerk;
        }

        public void UpdateView()
        {
            if (!isInitialized)
            {
                Init();
            }

            // With no perk set, the view keeps whatever it showed before.
            if (HeroPerkData == null)
            {
                return;
            }

            // The name text comes from the perk's group string, not a per-perk name field.
            nameText.text = Game.GetHeroPerkString(HeroPerkData.group);
            verboseDescriptionText.text = Game.GetHeroPerkString(HeroPerkData.verboseDescription);

            icon.sprite = GameController.UIAtlasController.GetHeroPerkSprite(HeroPerkData.icon);

            UnitClassData unitClassData = Game.GetUnitClassData(HeroPerkData.unitClass);

            // When the unit class lookup fails, the class text is left unchanged.
            if (unitClassData != null)
            {
                unitClassText.text = unitClassData.GetLocalizedName(Game);
            }
        }

        #endregion
    }
}
