/*
 * The top-level mission selection screen. It holds the planet selection, mission selection, boss
 * arrival and rebel influence panels, the background, and the shared resource panel and button
 * info bar, and exposes each through a read-only property. It can report whether a main panel is
 * animating and can reset the screen to a hidden starting state, initializing itself first if
 * needed.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class MissionSelectionView : AnimatingPanel
    {
        [Header("View")]

        [SerializeField]
        private PlanetSelectionPanel planetSelectionPanel;

        [SerializeField]
        private MissionSelectionPanel missionSelectionPanel;

        [SerializeField]
        private BossArrivalPanel bossArrivalPanel;

        [SerializeField]
        private RebelInfluencePanel rebelInfluencePanel;

        [SerializeField]
        private AnimatingPanel rebelInfluenceBlackoutPanel;

        [SerializeField]
        private AnimatingPanel missionSelectBG;


        [Header("Shared Panels")]
        [SerializeField]
        private PlayerResourcesPanel resourcePanel;

        [SerializeField]
        private ButtonInfoBar buttonInfoBar;


        public PlanetSelectionPanel PlanetSelectionPanel { get => this.planetSelectionPanel; }

        public MissionSelectionPanel MissionSelectionPanel { get => this.missionSelectionPanel; }

        public BossArrivalPanel BossArrivalPanel { get => this.bossArrivalPanel; }

        public RebelInfluencePanel RebelInfluencePanel { get => this.rebelInfluencePanel; }

        public AnimatingPanel RebelInfluenceBlackoutPanel { get => this.rebelInfluenceBlackoutPanel; }

        public AnimatingPanel MissionSelectBG { get => this.missionSelectBG; }


        public PlayerResourcesPanel ResourcePanel { get => this.resourcePanel; }

        public ButtonInfoBar ButtonInfoBar { get => this.buttonInfoBar; }


        /// <summary>
        /// Only the planet selection, mission selection and boss arrival panels are checked. The
        /// rebel influence panels, the background and the resource panel are not.
        /// </summary>
        public bool IsAPanelAnimating()
        {
            if (this.isInitialized == false) this.Init();

            if (this.planetSelectionPanel.IsAnimatingInOrOut == true) return true;
            if (this.missionSelectionPanel.IsAnimatingInOrOut == true) return true;
            if (this.bossArrivalPanel.IsAnimatingInOrOut == true) return true;

            return false;
        }

        /// <summary>
        /// Hides seven panels, passing 0.0f as the second SetVisible argument; the button info bar
        /// is left as it is.
        /// </summary>
        public void SetStartingState()
        {
            if (this.isInitialized == false) this.Init();

            this.planetSelectionPanel.SetVisible(false, 0.0f);
            this.missionSelectionPanel.SetVisible(false, 0.0f);
            this.bossArrivalPanel.SetVisible(false, 0.0f);
            this.resourcePanel.SetVisible(false, 0.0f);
            this.rebelInfluencePanel.SetVisible(false, 0.0f);
            this.rebelInfluenceBlackoutPanel.SetVisible(false, 0.0f);
            this.missionSelectBG.SetVisible(false, 0.0f);
        }
    }
}
