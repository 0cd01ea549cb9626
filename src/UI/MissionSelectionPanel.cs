/*
 * Groups the mission list, the mission info panel and the start button for one planet.
 * SetPlanetData stores the planet. UpdateView passes it to the list and shows the planet's first
 * mission in the info panel. Init gives the start button the icon of the shared listener's
 * UIConfirm action.
 */
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class MissionSelectionPanel : AnimatingPanel
    {
        [Header("Mission Selection Panel")]

        [SerializeField]
        private MissionSelectionList missionListPanel;

        [SerializeField]
        private MissionSelectionInfoPanel missionInfoPanel;

        [SerializeField]
        private NavigableButton startMissionButton;


        public MissionSelectionList MissionListPanel { get => this.missionListPanel; }

        public MissionSelectionInfoPanel MissionInfoPanel { get => this.missionInfoPanel; }

        public NavigableButton StartMissionButton { get => this.startMissionButton; }


        public Planet Planet { get; private set; }


        protected override void Init()
        {
            this.startMissionButton.ConfigureInputIcon(MissionSelectionController.InputListener, "UIConfirm");

            base.Init();
        }

        public void SetPlanetData(Planet planet)
        {
            if (this.isInitialized == false) this.Init();

            this.Planet = planet;
        }

        public void UpdateView()
        {
            if (this.isInitialized == false) this.Init();

            if (this.Planet == null) return;

            this.missionListPanel.SetPlanet(this.Planet);
            this.missionListPanel.UpdateView();

            // The info panel starts on the planet's first mission; with no missions it keeps its
            // earlier contents.
            if (this.Planet.Missions.Count > 0)
            {
                this.missionInfoPanel.SetMissionData(this.Planet.Missions[0]);
                this.missionInfoPanel.UpdateView();
            }
        }
    }
}
