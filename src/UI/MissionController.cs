/*
 * Shows or hides the mission HUD through a small state machine. Toggle(true) enters a visible
 * state that shows the HUD for the active mission, and Toggle(false) enters a hidden state. The
 * HUDState setter calls OnExit on the old state before OnEnter on the new one, so leaving the
 * visible state hides the HUD. Game handlers connect in Awake and disconnect in OnDestroy, and a
 * game already in combat when connected starts with the HUD hidden.
 */
using UnityEngine;

using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    // This class ties together and manages the hud UI for a given mission.
    public class MissionController : GameMonoBehaviour
    {
        [SerializeField]
        private MissionHUDController missionHUDController = null;

        public MissionHUDController MissionHUDController
        {
            get { return missionHUDController; }
        }

        public void Toggle(bool enable)
        {
            if(enable)
            {
                // With no active mission the state is left unchanged, though isEnabled is still
                // set below.
                if (Game?.ActiveMission != null)
                {
                    // Toggling on while already visible creates a new state object, so the HUD is
                    // hidden and shown again for the current active mission.
                    HUDState = new MissionHUDVisible(this);
                }
            }
            else
            {
                HUDState = new MissionHUDHidden(this);
            }

            isEnabled = enable;
        }

        private void Awake()
        {
            ConnectGameHandlers();
        }

        private void OnDestroy()
        {
            // Clearing the state first runs OnExit, hiding the HUD if it was visible, before the
            // handlers are removed.
            HUDState = null;
            DisconnectGameHandlers();
        }

        protected override void OnGameConnected(SRRWGame game)
        {
            game.OnMissionConnected += OnMissionConnected;
            game.OnMissionDisconnected += OnMissionDisconnected;

            // A game that is already mid-mission when it connects gets the same handling as a
            // mission connecting later.
            if(game.IsOnMission())
            {
                OnMissionConnected(game.ActiveMission);
            }

            if(game.IsInCombat())
            {
                Toggle(false);
            }
        }

        protected override void OnGameDisconnected(SRRWGame game)
        {
            game.OnMissionConnected -= OnMissionConnected;
            game.OnMissionDisconnected -= OnMissionDisconnected;
        }

        private void OnMissionConnected(Mission mission)
        {
        }

        private void OnMissionDisconnected(Mission mission)
        {
        }

        private MissionHUDState state;
        private bool isEnabled;

        private MissionHUDState HUDState
        {
            get { return state; }
            set
            {
                if (state != null)
                {
                    state.OnExit();
                }

                state = value;

                if (state != null)
                {
                    state.OnEnter();
                }
            }
        }

        /// <summary>
        /// States hold a back-reference to the controller, and being nested they can reach its
        /// private HUD field.
        /// </summary>
        private abstract class MissionHUDState
        {
            protected MissionController missionController;

            public MissionHUDState(MissionController missionController)
            {
                this.missionController = missionController;
            }

            public virtual void OnEnter()
            {
            }

            public virtual void OnExit()
            {

            }
        }

        private class MissionHUDVisible : MissionHUDState
        {
            public MissionHUDVisible(MissionController missionController) : base(missionController)
            {
            }

            public override void OnEnter()
            {
                base.OnEnter();

                missionController.missionHUDController.Show(missionController.Game.ActiveMission);
            }

            public override void OnExit()
            {
                base.OnExit();

                missionController.missionHUDController.Hide();
            }
        }

        private class MissionHUDHidden : MissionHUDState
        {
            public MissionHUDHidden(MissionController missionController) : base(missionController)
            {
            }
        }
    }
}
