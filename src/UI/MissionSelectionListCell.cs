/*
 * A selectable row for one mission. SetMissionData stores the mission and whether it is
 * restricted. UpdateView fills in the name, region, prestige reward and difficulty, and colours
 * the name and difficulty text by difficulty. It also shows restricted overlays, and the Highlight
 * override keeps those overlays in step with the highlight state.
 */
using System.Collections.Generic;

using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class MissionSelectionListCell : NavigableButton
    {
        [Header("Mission Selection List Cell")]
        [SerializeField]
        private TextMeshProUGUI nameText;

        [SerializeField]
        private TextMeshProUGUI regionText;

        [SerializeField]
        private TextMeshProUGUI prestigeText;

        [SerializeField]
        private TextMeshProUGUI difficultyText;


        [Header("Restricted")]

        [SerializeField]
        private GameObject restrictedUnhighlighted;

        [SerializeField]
        private GameObject restrictedHighlighted;

        [SerializeField]
        private GameObject restrictedText;


        public MissionData MissionData { get; private set; }

        public bool IsRestricted { get; private set; }


        public void SetMissionData(MissionData missionData, bool isRestricted)
        {
            if (this.isInitialized == false) this.Init();

            this.MissionData = missionData;
            this.IsRestricted = isRestricted;
        }

        public void UpdateView()
        {
            if (this.isInitialized == false) this.Init();
            if (this.MissionData == null) return;

            this.nameText.text = Game.GetMissionString(this.MissionData.name);

            // The region comes from the planet set's currently selected planet, not from a planet
            // given to the cell.
            MapAssemblyData mapAssembly = Game.CurrentPlanetSet.SelectedPlanet.GetMapForMission(this.MissionData);
            MapData mapData = Game.GetMapData(mapAssembly.map);
            this.regionText.text = Game.GetMapString(mapData.name);

            ResourceCollection rewardResources;
            List<UnitData> rewardUnits;
            List<EquipmentData> rewardEquipment;
            Dictionary<SRRWGame.UnlockType, List<string>> rewardUnlockData;
            Game.GetRewards(this.MissionData.rewards, out rewardResources, out rewardUnits, out rewardEquipment, out rewardUnlockData, false);

            int prestigeReward = rewardResources[Game.MetaPurchasedUnlockResourceType];
            this.prestigeText.text = Tools.GetPooledStringFromInt(prestigeReward);

            Color difficultyTextColour = Color.white;
            // Unknown difficulties stay white, and the chosen colour tints both the name and the
            // difficulty text.
            switch (this.MissionData.Difficulty)
            {
                case Mission.Difficulty.Easy: difficultyTextColour = UIColours.EASY_COLOUR; break;
                case Mission.Difficulty.Medium: difficultyTextColour = UIColours.MEDIUM_COLOUR; break;
                case Mission.Difficulty.Hard: difficultyTextColour = UIColours.HARD_COLOUR; break;
            }

            this.difficultyText.text = Game.GetMissionString(this.MissionData.difficulty);
            this.difficultyText.color = difficultyTextColour;
            this.nameText.color = difficultyTextColour;

            // At most one of the two restricted overlays is active, chosen by the current
            // highlight; the restricted text shows whenever the mission is restricted.
            this.restrictedUnhighlighted.SetActive(this.IsHighlighted == false && this.IsRestricted == true);
            this.restrictedHighlighted.SetActive(this.IsHighlighted == true && this.IsRestricted == true);
            this.restrictedText.SetActive(this.IsRestricted == true);
        }

        public override void Highlight(bool doHighlight)
        {
            // After the base highlight, the overlay choice is applied again so it follows
            // highlight changes between UpdateView calls. It uses IsRestricted from the last
            // SetMissionData.
            base.Highlight(doHighlight);

            this.restrictedUnhighlighted.SetActive(this.IsHighlighted == false && this.IsRestricted == true);
            this.restrictedHighlighted.SetActive(this.IsHighlighted == true && this.IsRestricted == true);
        }
    }
}
