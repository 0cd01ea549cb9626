/*
 * Shows one unit reward from a unit ID: a portrait, the localised full name and the unit class
 * name. SetUnit stores the ID, and UpdateView looks up the unit data and draws it.
 */
using Peltetix.SRRW.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class RebelInfluencePanelUnitRewardCell : AnimatingPanel
    {
        #region Public Properties

        public string UnitID
        {
            get;
            private set;
        }

        #endregion

        #region Inspector Variables

        [Header("Rebel Influence Panel Unit Reward Cell")]

        [SerializeField]
        private UnitPortrait unitPortrait;

        [SerializeField]
        private TextMeshProUGUI unitNameText;

        [SerializeField]
        private TextMeshProUGUI unitClassText;

        #endregion
        #region Public Methods

        public void SetUnit(string unitID)
        {
            if (!isInitialized)
            {
                Init();
            }

            UnitID = unitID;
        }

        public void UpdateView()
        {
            if (!isInitialized)
            {
                Init();
            }

            // A null or empty ID leaves the view as it was.
            if (string.IsNullOrEmpty(UnitID))
            {
                return;
            }

            unitPortrait.SetPortrait(UnitID, null);

            UnitData unitData = Game.GetUnitData(UnitID);

            // First and last names are passed as the two arguments of the localised name format
            // string.
            unitNameText.text = string.Format(Game.GetUIString("unitLocalizedNameFormat"), unitData.GetLocalizedFirstName(Game), unitData.GetLocalizedLastName(Game));

            // The class name comes from the unit's class ID through a second lookup.
            UnitClassData unitClassData = Game.GetUnitClassData(unitData.unitClass);

            unitClassText.text = unitClassData.GetLocalizedName(Game);
        }

        #endregion
    }
}
