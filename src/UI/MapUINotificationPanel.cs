/*
 * Keeps four map notifications in step with game state: level-up, camp, mission complete and reset
 * player position. Init hides them, binds their input icons, and subscribes to game events and
 * input-scheme changes. Every one of those events funnels into UpdateNotificationVisibility, which
 * recomputes all four from game queries. Init runs from OnEnable or from
 * UpdateNotificationVisibility, whichever comes first, and isInitialized keeps it to one run.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class MapUINotificationPanel : AnimatingPanel
    {
        [Header("Map UI Notification Panel")]
        [SerializeField] private NavigableButton levelUpButton = null;
        [SerializeField] private NavigableButton campButton = null;
        [SerializeField] private AnimatingPanel missionCompletePanel = null;
        [SerializeField] private NavigableButton missionCompleteButton = null;
        [SerializeField] private NavigableButton resetPlayerPositionButton = null;

        public NavigableButton CampButton => campButton;
        public NavigableButton MissionCompleteButton => missionCompleteButton;
        public NavigableButton ResetPlayerPositionButton => resetPlayerPositionButton;

        protected override void Init()
        {
            levelUpButton.SetVisible(false);
            levelUpButton.ConfigureInputIcon(MapController.InputListener, "ShowRoster");

            campButton.SetVisible(false);
            campButton.ConfigureInputIcon(MapController.InputListener, "ShowNodeDetails");
            CampButton.FillToSelectTime = 0.5f;

            // The mission-complete panel is hidden with a time of zero, unlike the buttons.
            missionCompletePanel.SetVisible(false, 0f);
            missionCompleteButton.ConfigureInputIcon(MapController.InputListener, "ShowNodeDetails");
            missionCompleteButton.FillToSelectTime = 0.5f;

            resetPlayerPositionButton.SetVisible(false);
            resetPlayerPositionButton.ConfigureInputIcon(MapController.InputListener, "ResetPlayerPosition");
            resetPlayerPositionButton.FillToSelectTime = 0.5f;

            // Handlers are connected only after every button is configured, so an early event
            // finds them ready.
            ConnectGameHandlers();
            MapController.InputListener.OnInputSchemeChanged += OnInputSchemeChanged;
            // The base initialisation runs last, after this panel's own setup.
            base.Init();
        }

        protected override void OnGameConnected(Engine.SRRWGame game)
        {
            // Any change in player resources re-runs the visibility check.
            Game.OnPlayerResourcesChanged += OnPlayerResourcesChanged;
            Game.OnCamaraderieGameAllowed += UpdateNotificationVisibility;
            Game.OnMissionSuccessAllowed += UpdateNotificationVisibility;
        }

        protected override void OnGameDisconnected(Engine.SRRWGame game)
        {
            Game.OnPlayerResourcesChanged -= OnPlayerResourcesChanged;
            Game.OnCamaraderieGameAllowed -= UpdateNotificationVisibility;
            Game.OnMissionSuccessAllowed -= UpdateNotificationVisibility;
        }

        private void OnEnable()
        {
            if (!isInitialized)
            {
                Init();
            }

            UpdateNotificationVisibility();
        }

        private void OnDestroy()
        {
            DisconnectGameHandlers();
        }

        public void UpdateNotificationVisibility()
        {
            if (!isInitialized)
            {
                Init();
            }

            // The level-up button stays hidden under keyboard and mouse even when a level-up is
            // pending, which is why input-scheme changes also trigger an update.
            levelUpButton.SetVisible(Game.IsUnitLevelUpPending() && MapController.InputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
            campButton.SetVisible(Game.CanStartCamaraderieGame());
            missionCompletePanel.SetVisible(Game.IsMissionSuccessAllowed());
            // The reset button shows only when neither camp nor mission completion is available.
            // For example, when camp is allowed the camp button shows and reset hides.
            resetPlayerPositionButton.SetVisible(!Game.CanStartCamaraderieGame() && !Game.IsMissionSuccessAllowed());
        }

        private void OnPlayerResourcesChanged(Engine.ResourceCollection.ReadOnlyCollection delta, Engine.ResourceCollection.ReadOnlyCollection currentTotal)
        {
            UpdateNotificationVisibility();
        }

        private void OnInputSchemeChanged(ControllerSupport.GameInputScheme inputScheme)
        {
            UpdateNotificationVisibility();
        }
    }
}
