/*
 * Runs the end-of-mission screen. Configure sets the success or fail title and frame, and three
 * coroutines reveal in turn the mission rewards, the player squad's status and a demo-complete
 * panel. Each reveal records in state which sub-view it opened, so ClearCurrentDisplay knows which
 * one to fade out. A blackout panel is faded in by FadeToBlack and switched off by
 * ResetFadeToBlackPanel. Presses of the next button are forwarded through OnNextButtonSelected.
 */
using System;
using UnityEngine;
using TMPro;

using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class MissionCompleteView : FadeAndScalePanel
    {
        /// <summary>
        /// Tracks which sub-view is currently on screen. Empty means nothing needs hiding.
        /// </summary>
        public enum State
        {
            Empty,
            MissionRewards,
            SquadState,
            DemoComplete
        }

        [Header("Mission Complete View")]

        [SerializeField]
        private TextMeshProUGUI successFailTitle = null;

        [SerializeField]
        private GameObject successFrame = null;

        [SerializeField]
        private GameObject failFrame = null;

        [SerializeField]
        private MissionCompleteRewardsView rewardsView = null;

        [SerializeField]
        private MissionCompleteSquadView squadView = null;

        [SerializeField]
        private AnimatingPanel demoCompleteView = null;

        [SerializeField]
        private FadePanel blackout = null;

        [SerializeField]
        private NavigableButton nextButton = null;

        [SerializeField]
        private NavigableButtonGroupCollection buttonCollection = null;

        private Mission mission;

        private State state;

        public MissionCompleteRewardsView RewardsView
        {
            get { return rewardsView; }
        }

        public MissionCompleteSquadView SquadView
        {
            get { return squadView; }
        }

        public AnimatingPanel DemoCompleteView
        {
            get { return demoCompleteView; }
        }

        public NavigableButtonGroupCollection ButtonCollection
        {
            get { return buttonCollection; }
        }

        protected override void Init()
        {
            // Configure(null) hides the rewards view's cells and creates its primary cell ahead of
            // the first reveal.
            nextButton.OnSelected += NextButtonSelected;

            rewardsView.Configure(null);

            ResetFadeToBlackPanel();

            base.Init();
        }

        public void Configure(Mission mission)
        {
            if(!isInitialized)
            {
                Init();
            }

            // The mission is stored even when null, and each reveal coroutine then ends at once.
            this.mission = mission;

            if(mission == null)
            {
                return;
            }

            // Only these four states set the title, and any other state leaves the title and
            // frames as they were. Planet and game success both use the success frame.
            switch(mission.State)
            {
                case Mission.MissionState.MissionSuccess:
                    successFailTitle.text = Game.GetUIString("missionCompleteTitleSuccess");

                    successFrame.SetActive(true);

                    failFrame.SetActive(false);

                    break;
                case Mission.MissionState.MissionFail:
                    successFailTitle.text = Game.GetUIString("missionCompleteTitleFailed");

                    successFrame.SetActive(false);

                    failFrame.SetActive(true);

                    break;
                case Mission.MissionState.PlanetSuccess:
                    successFailTitle.text = Game.GetUIString("missionCompleteTitlePlanetSuccess");

                    successFrame.SetActive(true);

                    failFrame.SetActive(false);

                    break;
                case Mission.MissionState.GameSuccess:
                    successFailTitle.text = Game.GetUIString("missionCompleteTitleGameSuccess");

                    successFrame.SetActive(true);

                    failFrame.SetActive(false);

                    break;
            }
        }

        //Reveal the primary and secondary missions along with what rewards each contained.
        public System.Collections.IEnumerator PlayMissionRewardReveal()
        {
            if(mission == null)
            {
                yield break;
            }

            state = State.MissionRewards;

            // Every step uses 0.3 seconds. With 2 secondary objectives there are three waits
            // before the loop, two inside it and one after the bonus title, six waits or about 1.8
            // seconds.
            float time = 0.3f;

            rewardsView.Configure(mission);

            rewardsView.SetVisible(true, time);

            // A time of 0 gives the primary title no transition while the panel fades in.
            rewardsView.ShowPrimaryObjectiveTitle(0f);

            yield return Tools.GetPooledWaitForSeconds(time);

            rewardsView.ShowPrimaryObjective(time);

            yield return Tools.GetPooledWaitForSeconds(time);

            rewardsView.ShowSecondaryObjectiveTitle(time);

            yield return Tools.GetPooledWaitForSeconds(time);

            //This will return true when a Secondary Objective is available to show.
            while(rewardsView.ShowNextSecondaryObjective(time))
            {
                yield return Tools.GetPooledWaitForSeconds(time);
            }

            rewardsView.ShowBonusRewardsTitle(time);

            yield return Tools.GetPooledWaitForSeconds(time);
        }

        //Show the player's status after combat.
        public System.Collections.IEnumerator PlaySquadStateReveal()
        {
            if(mission == null)
            {
                yield break;
            }

            state = State.SquadState;

            float time = 0.3f;

            // The squad shown is the game's player squad; the mission only decides whether the
            // reveal runs.
            squadView.Configure(Game.PlayerSquad);

            squadView.SetVisible(true, time);

            yield return Tools.GetPooledWaitForSeconds(time);

            //This will return true while more units are available to show.
            while (squadView.ShowNextUnit(time))
            {
                yield return Tools.GetPooledWaitForSeconds(time);
            }

            yield return null;
        }

        public System.Collections.IEnumerator PlayDemoCompleteView()
        {
            if(mission == null)
            {
                yield break;
            }

            state = State.DemoComplete;

            demoCompleteView.SetVisible(true, 0.3f);

            yield return Tools.GetPooledWaitForSeconds(0.3f);

            yield return null;
        }

        public System.Collections.IEnumerator ClearCurrentDisplay(float transitionTime = 1f)
        {
            // Only the sub-view named by state is hidden, yet the full transition time is still
            // waited when nothing was shown.
            if(state == State.MissionRewards)
            {
                rewardsView.SetVisible(false, transitionTime);
            }
            else if(state == State.SquadState)
            {
                squadView.SetVisible(false, transitionTime);
            }
            else if(state == State.DemoComplete)
            {
                demoCompleteView.SetVisible(false, transitionTime);
            }

            // Reset before waiting, so a second call during the fade finds Empty and hides nothing
            // again.
            state = State.Empty;

            yield return Tools.GetPooledWaitForSeconds(transitionTime);
        }

        public System.Collections.IEnumerator FadeToBlack(float transitionTime = 1f)
        {
            blackout.SetVisible(true, transitionTime);

            yield return Tools.GetPooledWaitForSeconds(transitionTime);
        }

        public void ResetFadeToBlackPanel()
        {
            // Deactivates the GameObject directly instead of fading, so the blackout disappears at
            // once.
            blackout.gameObject.SetActive(false);
        }

        /// <summary>
        /// Starting with an empty delegate lets it be invoked without a null check when nothing has
        /// subscribed.
        /// </summary>
        public event System.Action OnNextButtonSelected = delegate {  };

        private void NextButtonSelected(NavigableButton button, bool isSelected)
        {
            // Raised only when the callback reports selection and the button itself reads as
            // selected, so deselection callbacks are ignored.
            if(isSelected && nextButton.IsSelected)
            {
                OnNextButtonSelected();
            }
        }
    }
}
