/*
 * Shows the leader of a planet's boss squad as a full name and a level-and-class line. Configure
 * looks up both the unit data and its class data by the squad's leaderID, and Init hooks the left
 * and right arrow buttons' selection events after the base panel has initialized.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;

using TMPro;

using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class MissionSelectionBossPanel : AnimatingPanel
    {
        [Header("MissionSelectionBossPanel")]

        [SerializeField]
        private TextMeshProUGUI bossNameText;

        [SerializeField]
        private TextMeshProUGUI bossClassText;

        [SerializeField]
        private NavigableButton leftArrowButton;

        [SerializeField]
        private NavigableButton rightArrowButton;


        public void Configure(Planet planet)
        {
            UnitData unitData = Game.GetUnitData(planet.BossSquad.leaderID);
            UnitClassData unitClassData = Game.GetUnitClassDataForUnit(planet.BossSquad.leaderID);

            this.bossNameText.text = unitData.GetLocalizedFirstName(Game) + " " + unitData.GetLocalizedLastName(Game);
            // The level comes from the unit's initialLevel, so a leader with initialLevel 7 shows
            // "Level 7 " followed by the localized class name.
            this.bossClassText.text = "Level " + unitData.initialLevel.ToString() + " " + unitClassData.GetLocalizedName(Game);
        }

        protected override void Init()
        {
            base.Init();

            this.leftArrowButton.OnSelected += this.OnSelectLeft;
            this.rightArrowButton.OnSelected += this.OnSelectRight;
        }

        private void OnSelectLeft(NavigableButton button, bool selected)
        {
        }

        private void OnSelectRight(NavigableButton button, bool selected)
        {
        }
    }
}
