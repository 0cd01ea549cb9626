/*
 * Drives the end-of-mission screen through a nested state machine. It listens to the game's
 * mission connect events and to each mission's four ending events. Each ending either opens the
 * screen with Toggle or, when the mission data or Game.ShowGameResults calls for skipping it, runs
 * a coroutine that waits out cascades and events and then changes scene or restarts. The screen
 * path is Hidden, Opening, ScoreCard, ExitPlanet, with Closing returning to Hidden. GoToState is
 * the only writer of the shared state field, and the nested states run their coroutines on the
 * controller and reach into its private fields.
 */
using System;
using System.Collections;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class MissionCompleteController : GameMonoBehaviour
    {
        #region Show/Hide Control

        /// <summary>
        /// Listener whose IsUIActive flag the closing state clears and restores, and whose
        /// OnConfirm event the states subscribe to in order to advance.
        /// </summary>
        [SerializeField] MissionCompleteInputListener inputListener;
        /// <summary>
        /// Panel that the closing, demo, rewards, squad and transition states use for hide
        /// animations, reveals and the next button.
        /// </summary>
        [SerializeField] MissionCompleteView oldView;
        /// <summary>
        /// Results panel that the opening state fills and shows and that the score card state hides
        /// before moving on.
        /// </summary>
        [SerializeField] MissionEndView view;

        /// <summary>
        /// Current screen state; it is null before Awake and after OnDestroy.
        /// </summary>
        MissionCompleteScreenState state;

        /// <summary>
        /// Starts with an empty handler so it is never null. It is raised with true when the screen
        /// starts opening and with false when it starts closing.
        /// </summary>
        public event Action<bool> OnToggled = a => { };
        
        public MissionCompleteInputListener InputListener => inputListener;
        /// <summary>
        /// Mission whose State picks the results source in the opening state and the next scene in
        /// the exit state. It is set on connect and again before each Toggle(true).
        /// </summary>
        public Mission CurrentMission { get; private set; }
        /// <summary>
        /// Any state other than Hidden or Closing counts as on, so a null state also counts as on,
        /// and a screen that is still animating closed can be opened again.
        /// </summary>
        public bool IsToggledOn => 
            !(state is MissionCompleteScreenHiddenState) &&
            !(state is MissionCompleteScreenClosingState);

        void Awake()
        {
            // The hidden state is set before handlers connect. A mission that is already ending at
            // connect time then finds a non-null state, which IsToggledOn would otherwise read as
            // on, refusing to open the screen.
            GoToState(new MissionCompleteScreenHiddenState(this));
            ConnectGameHandlers();
        }

        void OnDestroy()
        {
            // Passing null runs the current state's Exit, which drops its event subscriptions,
            // without entering another state.
            GoToState(null);
            DisconnectGameHandlers();
        }

        protected override void OnGameConnected(SRRWGame game)
        {
            game.OnMissionConnected += OnMissionConnected;
            game.OnMissionDisconnected += OnMissionDisconnected;

            // A mission that is already running when the game connects is hooked up at once,
            // because its connect event has already fired.
            if (game.IsOnMission())
            {
                OnMissionConnected(game.ActiveMission);
            }
        }

        protected override void OnGameDisconnected(SRRWGame game)
        {
            game.OnMissionConnected -= OnMissionConnected;
            game.OnMissionDisconnected -= OnMissionDisconnected;
            
            if (game.IsOnMission())
            {
                // Mirrors the connect path so that the active mission's events are released as
                // well.
                OnMissionDisconnected(game.ActiveMission);
            }
        }

        void OnMissionConnected(Mission mission)
        {
            mission.OnMissionSuccess += OnMissionSuccess;
            mission.OnMissionFail += OnMissionFail;
            mission.OnPlanetSuccess += OnPlanetSuccess;
            mission.OnGameSuccess += OnGameSuccess;
            CurrentMission = mission;

            // Replays an ending the mission reached before it was connected, so its screen or skip
            // sequence still runs. Ongoing and any other state do nothing here.
            switch (mission.State)
            {
                case Mission.MissionState.MissionSuccess:
                    OnMissionSuccess(mission);
                    break;
                case Mission.MissionState.MissionFail:
                    OnMissionFail(mission);
                    break;
                case Mission.MissionState.PlanetSuccess:
                    OnPlanetSuccess(mission);
                    break;
                case Mission.MissionState.GameSuccess:
                    OnGameSuccess(mission);
                    break;
                default:
                    break;
            }
        }

        void OnMissionDisconnected(Mission mission)
        {
            mission.OnMissionSuccess -= OnMissionSuccess;
            mission.OnMissionFail -= OnMissionFail;
            mission.OnPlanetSuccess -= OnPlanetSuccess;
            mission.OnGameSuccess -= OnGameSuccess;
        }

        void OnMissionSuccess(Mission mission)
        {
            // Success and planet success read the per-mission skip flag, while fail and game
            // success read Game.ShowGameResults instead.
            if (mission.MissionData.skipMissionCompletionSequence)
            {
                StartCoroutine(SkippedMissionSuccessSequence());
            }
            else
            {
                CurrentMission = mission;
                Toggle(true);
            }
        }

        /// <summary>
        /// Used when the success screen is skipped. The shared end sequence may end the mission;
        /// after it, a null ActiveMission sends the player to mission selection and any other value
        /// reloads the game scene.
        /// </summary>
        IEnumerator SkippedMissionSuccessSequence()
        {
            yield return SkippedEndSequence();
            
            if (Game.ActiveMission == null)
            {
                GameController.TransitionToMissionSelectionScene();
            }
            else
            {
                GameController.TransitionToGameScene();
            }
        }

        /// <summary>
        /// The fail screen shows only when Game.ShowGameResults is set. Otherwise the shared wait
        /// runs and the rebellion restarts without showing results.
        /// </summary>
        void OnMissionFail(Mission mission)
        {
            if (Game.ShowGameResults)
            {
                CurrentMission = mission;
                Toggle(true);
            }
            else
            {
                StartCoroutine(SkippedMissionFailSequence());
            }
        }

        IEnumerator SkippedMissionFailSequence()
        {
            yield return SkippedEndSequence();
            
            GameController.RestartRebellion();
        }

        void OnPlanetSuccess(Mission mission)
        {
            if (mission.MissionData.skipMissionCompletionSequence)
            {
                StartCoroutine(SkippedExitPlanetSequence());
            }
            else
            {
                CurrentMission = mission;
                Toggle(true);
            }
        }

        /// <summary>
        /// Routing here matches SkippedMissionSuccessSequence but is reached from planet success.
        /// </summary>
        IEnumerator SkippedExitPlanetSequence()
        {
            yield return SkippedEndSequence();
            
            if (Game.ActiveMission == null)
            {
                GameController.TransitionToMissionSelectionScene();
            }
            else
            {
                GameController.TransitionToGameScene();
            }
        }

        void OnGameSuccess(Mission mission)
        {
            if (Game.ShowGameResults)
            {
                CurrentMission = mission;
                Toggle(true);
            }
            else
            {
                StartCoroutine(SkippedGameSuccessSequence());
            }
        }

        IEnumerator SkippedGameSuccessSequence()
        {
            yield return SkippedEndSequence();
            
            GameController.RestartRebellion();
        }

        /// <summary>
        /// Shared wait used by every skipped ending. A pending cascade other than None or Victory
        /// is shown first, and the mission is ended only if the game allows it. The loop then
        /// yields one frame at a time until the event director has no active event, cinematic or
        /// pending event and the event controller is idle.
        /// </summary>
        IEnumerator SkippedEndSequence()
        {
            if (Game.AdversaryHierarchy.PendingCascade != Engine.Adversary.CascadeType.None &&
                Game.AdversaryHierarchy.PendingCascade != Engine.Adversary.CascadeType.Victory)
            {
                yield return MapController.ShowHierarchyCascade(true);
            }
            
            if (Game.CanEndMission())
            {
                Game.EndMission();    
            }
            
            // The hidden state already keeps the input listener off. It is therefore switched off
            // here, and back on after the wait, only when the screen is in some other state.
            if (state is not MissionCompleteScreenHiddenState)
            {
                GameController.ToggleMissionCompleteInputListener(false);
            }
            
            while (Game.EventDirector.HasActiveEvent ||
                   Game.EventDirector.HasActiveCinematic ||
                   Game.EventDirector.HasPendingEvents ||
                   !EventController.IsIdle)
            {
                yield return null;
            }

            if (state is not MissionCompleteScreenHiddenState)
            {
                GameController.ToggleMissionCompleteInputListener(true);
            }
        }

        /// <summary>
        /// Returns at once; the change happens later in DoToggle. The delay starts counting only
        /// after the busy wait ends.
        /// </summary>
        public void Toggle(bool enable, float delay = 0f)
        {
            StartCoroutine(DoToggle(enable, delay));
        }

        IEnumerator DoToggle(bool enable, float delay = 0f)
        {
            // Waits frame by frame while an event, combat or the map is busy, so the screen does
            // not open or close on top of them.
            while (Game.EventDirector.HasActiveEvent || Game.IsInCombat() ||
                   MapController.IsBusy)
            {
                yield return null;
            }

            // The on/off check runs after the wait. Once an earlier call has switched the state,
            // later calls with the same value do nothing. Example: Toggle(false) while Hidden
            // finds IsToggledOn false and skips both branches.
            if (enable && !IsToggledOn)
            {
                if (delay > 0)
                {
                    yield return Tools.GetPooledWaitForSeconds(delay);
                }

                // OnToggled(true) fires as soon as Opening has entered, before its show animation
                // completes.
                GoToState(new MissionCompleteScreenOpeningState(this));
                OnToggled?.Invoke(true);
            }
            else if (!enable && IsToggledOn)
            {
                if (delay > 0)
                {
                    yield return Tools.GetPooledWaitForSeconds(delay);
                }

                // Closing already counts as off, so OnToggled(false) fires now, before the hide
                // animation ends.
                GoToState(new MissionCompleteScreenClosingState(this));
                OnToggled?.Invoke(false);
            }

            yield return null;
        }

        #endregion

        #region State Management

        /// <summary>
        /// The old state exits before the field changes, so its unsubscriptions run first. Process
        /// is called on whatever state the field holds after Enter returns, which differs from next
        /// if Enter moved the machine on synchronously.
        /// </summary>
        void GoToState(MissionCompleteScreenState next)
        {
            if (state != null)
            {
                state.Exit();
            }

            state = next;

            if (state != null)
            {
                state.Enter();
                state.Process();
            }
        }

        /// <summary>
        /// Hides the old panel over half a second, then falls back to Hidden when that panel
        /// reports its hide animation complete.
        /// </summary>
        private class MissionCompleteScreenClosingState : MissionCompleteScreenState
        {
            public MissionCompleteScreenClosingState(MissionCompleteController controller) : base(controller)
            {
            }

            public override void Enter()
            {
                base.Enter();

                // Input UI stays inactive during the hide and is made active again in Exit.
                controller.inputListener.IsUIActive = false;
                controller.oldView.OnHideAnimationComplete += OnCloseAnimationComplete;
                
                controller.oldView.SetVisible(false, 0.5f);
            }

            public override void Exit()
            {
                base.Exit();
                controller.inputListener.IsUIActive = true;
                // Unsubscribing here means a hide animation that finishes after the machine has
                // left this state, for example because the screen was reopened, no longer forces
                // it back to Hidden.
                controller.oldView.OnHideAnimationComplete -= OnCloseAnimationComplete;
            }

            void OnCloseAnimationComplete()
            {
                controller.GoToState(new MissionCompleteScreenHiddenState(controller));
            }
        }

        /// <summary>
        /// Plays the demo-complete reveal on the old panel; the next button or confirm then sends
        /// the game to the title scene.
        /// </summary>
        private class MissionCompleteScreenDemoCompleteState : MissionCompleteScreenState
        {
            public MissionCompleteScreenDemoCompleteState(MissionCompleteController controller) : base(controller)
            {
            }

            public override void Enter()
            {
                base.Enter();
                // The handler is subscribed before the reveal starts, because StartCoroutine runs
                // the coroutine up to its first yield immediately.
                controller.oldView.DemoCompleteView.OnShowAnimationComplete += OnShowAnimationComplete;

                controller.StartCoroutine(controller.oldView.PlayDemoCompleteView());
            }

            void OnShowAnimationComplete()
            {
                // Confirm and the next button are hooked up only after the reveal finishes, so
                // input during the animation is ignored.
                ConnectToNavigationEvents();
                controller.oldView.OnNextButtonSelected += OnNextButtonSelected;
            }

            public override void Exit()
            {
                base.Exit();
                controller.oldView.DemoCompleteView.OnShowAnimationComplete -= OnShowAnimationComplete;

                DisconnectFromNavigationEvents();
                controller.oldView.OnNextButtonSelected -= OnNextButtonSelected;
            }

            protected override void OnConfirmButtonPressed()
            {
                OnNextButtonSelected();
            }

            void OnNextButtonSelected()
            {
                controller.GameController.TransitionToTitleScene();
            }
        }

        /// <summary>
        /// Runs the wind-down after the results: cascade, mission end, event wait, and then a scene
        /// change chosen by the current mission's state.
        /// </summary>
        private class MissionCompleteScreenExitPlanetState : MissionCompleteScreenState
        {
            public MissionCompleteScreenExitPlanetState(MissionCompleteController controller) : base(controller)
            {
            }

            public override void Enter()
            {
                base.Enter();

                // The coroutine runs on the controller, so it keeps going after this state is
                // exited.
                controller.StartCoroutine(ExitPlanetSequence());
            }

            public override void Exit()
            {
                base.Exit();
            }

            IEnumerator ExitPlanetSequence()
            {
                if (controller.Game.AdversaryHierarchy.PendingCascade != Engine.Adversary.CascadeType.None &&
                    controller.Game.AdversaryHierarchy.PendingCascade != Engine.Adversary.CascadeType.Victory)
                {
                    // The screen starts closing before the cascade plays.
                    controller.Toggle(false);
                    yield return controller.MapController.ShowHierarchyCascade(true);
                }
                
                if (controller.Game.CanEndMission())
                {
                    controller.Game.EndMission();    
                }
                
                // Input is held off while events finish and restored before the scene change.
                controller.GameController.ToggleMissionCompleteInputListener(false);
                
                while (controller.Game.EventDirector.HasActiveEvent ||
                       controller.Game.EventDirector.HasActiveCinematic ||
                       controller.Game.EventDirector.HasPendingEvents ||
                       !controller.EventController.IsIdle)
                {
                    yield return null;
                }

                controller.GameController.ToggleMissionCompleteInputListener(true);
                // A mission state not listed here leaves the screen where it is, with no scene
                // change.
                switch (controller.CurrentMission.State)
                {
                    // stay in mission - reset to map
                    case Mission.MissionState.Ongoing:
                        controller.GameController.TransitionToGameScene();
                        break;
                    // if Mission Success, reload Mission Selection
                    case Mission.MissionState.MissionSuccess:
                        controller.GameController.TransitionToMissionSelectionScene();
                        break;
                    // if Mission Fail, trigger Rebellion Restart Sequence
                    case Mission.MissionState.MissionFail:
                        controller.GameController.RestartRebellion();
                        controller.Toggle(false);
                        break;
                    // if Planet Success, return to Planet Select if there is no remaining Mission
                    // otherwise reload Game
                    case Mission.MissionState.PlanetSuccess:
                        if (controller.Game.ActiveMission == null)
                        {
                            controller.GameController.TransitionToMissionSelectionScene();
                        }
                        else
                        {
                            controller.GameController.TransitionToGameScene();
                        }
                        break;
                    // if Game Success, Trigger Rebellion Restart sequence
                    case Mission.MissionState.GameSuccess:
                        controller.GameController.RestartRebellion();
                        controller.Toggle(false);
                        break;
                }
            }
        }

        /// <summary>
        /// The input listener is off only while the screen is hidden, so every other state runs
        /// with it on.
        /// </summary>
        private class MissionCompleteScreenHiddenState : MissionCompleteScreenState
        {
            public MissionCompleteScreenHiddenState(MissionCompleteController controller) : base(controller)
            {
            }

            public override void Enter()
            {
                base.Enter();

                controller.GameController.ToggleMissionCompleteInputListener(false);
            }

            public override void Exit()
            {
                base.Exit();

                controller.GameController.ToggleMissionCompleteInputListener(true);
            }
        }

        /// <summary>
        /// Reveals mission rewards on the old panel, then moves to the squad state through a faded
        /// transition.
        /// </summary>
        private class MissionCompleteScreenMissionRewardsState : MissionCompleteScreenState
        {
            public MissionCompleteScreenMissionRewardsState(MissionCompleteController controller) : base(controller)
            {
            }

            public override void Enter()
            {
                base.Enter();
                controller.oldView.RewardsView.OnShowAnimationComplete += OnShowAnimationComplete;

                controller.StartCoroutine(controller.oldView.PlayMissionRewardReveal());
            }

            void OnShowAnimationComplete()
            {
                ConnectToNavigationEvents();
                controller.oldView.OnNextButtonSelected += OnNextButtonSelected;
            }

            public override void Exit()
            {
                base.Exit();
                controller.oldView.RewardsView.OnShowAnimationComplete -= OnShowAnimationComplete;

                DisconnectFromNavigationEvents();
                controller.oldView.OnNextButtonSelected -= OnNextButtonSelected;
            }

            protected override void OnConfirmButtonPressed()
            {
                OnNextButtonSelected();
            }

            void OnNextButtonSelected()
            {
                TransitionTo(new MissionCompleteScreenSquadState(controller));
            }
        }

        /// <summary>
        /// Fills and shows the results panel, then hands off to the score card when the panel's
        /// show animation completes.
        /// </summary>
        private class MissionCompleteScreenOpeningState : MissionCompleteScreenState
        {
            public MissionCompleteScreenOpeningState(MissionCompleteController controller) : base(controller)
            {
            }

            public override void Enter()
            {
                base.Enter();
                
                controller.view.OnShowAnimationComplete += OnOpenAnimationComplete;
                
                // The resource panel is hidden, and the continue button is given the icon for the
                // UIConfirm input, before the panel becomes visible.
                controller.MapController.PlayerResourcePanel.SetVisible(false);
                controller.view.ContinueButton.ConfigureInputIcon(controller.inputListener, "UIConfirm");
                
                // Success and planet success build fresh results and mark them as the current run,
                // which shows the current-run panel group. Fail and game success show the most
                // recently stored results as a victory or a defeat. Any other state passes no
                // results, so the view keeps whatever it held before.
                switch (controller.CurrentMission.State)
                {
                    case Mission.MissionState.MissionSuccess:
                    case Mission.MissionState.PlanetSuccess:
                        var results = controller.Game.GenerateGameResults(false, false);
                        controller.view.SetGameResults(results, true);
                        break;
                    case Mission.MissionState.MissionFail:
                    case Mission.MissionState.GameSuccess:
                        controller.view.SetGameResults(controller.Game.MostRecentGameResults);
                        break;
                }
                
                controller.view.UpdateView();
                controller.view.SetVisible(true);
            }

            public override void Exit()
            {
                base.Exit();
                
                controller.view.OnShowAnimationComplete -= OnOpenAnimationComplete;
            }

            void OnOpenAnimationComplete()
            {
                controller.GoToState(new MissionCompleteScreenScoreCardState(controller));
            }
        }

        /// <summary>
        /// Waits on the visible results for confirm or the continue button, then fades the panel
        /// out and moves to the exit state.
        /// </summary>
        private class MissionCompleteScreenScoreCardState : MissionCompleteScreenState
        {
            /// <summary>
            /// Guards both subscribing and unsubscribing, since DoExit disconnects early and Exit
            /// disconnects again.
            /// </summary>
            private bool isConnectedToEvents;
            
            public MissionCompleteScreenScoreCardState(MissionCompleteController controller) : base(controller)
            {
            }

            public override void Enter()
            {
                ConnectToEvents();
                
                controller.MapController.ToggleMouseActionBar(false);
                controller.MapController.SquadHUDController.HideAll();
            }

            public override void Exit()
            {
                DisconnectFromEvents();
            }

            void ConnectToEvents()
            {
                if (isConnectedToEvents)
                {
                    return;
                }

                controller.inputListener.OnConfirm += InputListener_OnConfirm;
                controller.view.ContinueButton.OnSelected += ContinueButton_OnSelected;
                isConnectedToEvents = true;
            }

            void DisconnectFromEvents()
            {
                if (isConnectedToEvents == false)
                {
                    return;
                }

                controller.inputListener.OnConfirm -= InputListener_OnConfirm;
                controller.view.ContinueButton.OnSelected -= ContinueButton_OnSelected;
                isConnectedToEvents = false;
            }
            
            /// <summary>
            /// Selecting the continue button counts as confirm, and the button is deselected first.
            /// Deselection events, where isSelected is false, are ignored.
            /// </summary>
            void ContinueButton_OnSelected(NavigableButton button, bool isSelected)
            {
                if (isSelected)
                {
                    button.Select(false);
                    InputListener_OnConfirm();
                }
            }
            
            void InputListener_OnConfirm()
            {
                controller.StartCoroutine(DoExit());
            }

            /// <summary>
            /// Disconnecting first stops a second confirm during the fade-out from starting another
            /// exit. The wait matches the view's own animate-out time.
            /// </summary>
            IEnumerator DoExit()
            {
                DisconnectFromEvents();
                controller.view.SetVisible(false);
                yield return Tools.GetPooledWaitForSeconds(controller.view.DefaultAnimateOutTime);
                controller.GoToState(new MissionCompleteScreenExitPlanetState(controller));
            }
        }

        /// <summary>
        /// Reveals squad status on the old panel; next goes straight to the exit state with no
        /// fade.
        /// </summary>
        private class MissionCompleteScreenSquadState : MissionCompleteScreenState
        {
            public MissionCompleteScreenSquadState(MissionCompleteController controller) : base(controller)
            {
            }

            public override void Enter()
            {
                base.Enter();
                controller.oldView.SquadView.OnShowAnimationComplete += OnShowAnimationComplete;
                
                controller.StartCoroutine(controller.oldView.PlaySquadStateReveal());
            }

            void OnShowAnimationComplete()
            {
                ConnectToNavigationEvents();
                controller.oldView.OnNextButtonSelected += OnNextButtonSelected;
            }

            public override void Exit()
            {
                base.Exit();
                controller.oldView.SquadView.OnShowAnimationComplete -= OnShowAnimationComplete;
                
                DisconnectFromNavigationEvents();
                controller.oldView.OnNextButtonSelected -= OnNextButtonSelected;
            }

            protected override void OnConfirmButtonPressed()
            {
                OnNextButtonSelected();
            }

            void OnNextButtonSelected()
            {
                controller.GoToState(new MissionCompleteScreenExitPlanetState(controller));
            }
        }
        
        /// <summary>
        /// Base class for every screen state; it holds the controller and provides empty hooks.
        /// GoToState calls Enter, Process and Exit, while nothing in this class calls Suspend or
        /// Resume.
        /// </summary>
        private abstract class MissionCompleteScreenState
        {
            protected MissionCompleteController controller;
            
            public MissionCompleteScreenState(MissionCompleteController controller)
            {
                this.controller = controller;
            }
            
            public virtual void Enter() { }
            public virtual void Exit() { }
            public virtual void Suspend() { }
            public virtual void Resume() { }
            public virtual void Process() { }

            public virtual string GetStateDebugInfo()
            {
                return GetType().Name;
            }

            /// <summary>
            /// Wraps the target in a transition state that clears the old panel over the given
            /// duration, 0.3 seconds by default, before entering the target.
            /// </summary>
            protected void TransitionTo(MissionCompleteScreenState nextState, float transitionDuration = 0.3f)
            {
                controller.GoToState(new MissionCompleteScreenTransitionViewState(controller, nextState, transitionDuration));
            }

            /// <summary>
            /// Confirm calls the state's OnConfirmButtonPressed override. For any input scheme
            /// other than keyboard and mouse, focus is also placed on the default button group.
            /// </summary>
            protected void ConnectToNavigationEvents()
            {
                controller.inputListener.OnConfirm += OnConfirmButtonPressed;

                if (controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    controller.oldView.ButtonCollection.NavigateToDefaultGroup();
                }
            }
            
            /// <summary>
            /// Removes only the confirm handler; button focus is left as it is.
            /// </summary>
            protected void DisconnectFromNavigationEvents()
            {
                controller.inputListener.OnConfirm -= OnConfirmButtonPressed;

            }

            protected virtual void OnConfirmButtonPressed() { }
        }
        
        /// <summary>
        /// Holds the next state, already constructed, whose Enter runs only when the transition
        /// finishes.
        /// </summary>
        private class MissionCompleteScreenTransitionViewState : MissionCompleteScreenState
        {
            private MissionCompleteScreenState nextState;
            private float transitionDuration;

            public MissionCompleteScreenTransitionViewState(MissionCompleteController controller, MissionCompleteScreenState nextState, float transitionDuration) : base(controller)
            {
                this.nextState = nextState;
                this.transitionDuration = transitionDuration;
            }

            public override void Enter()
            {
                base.Enter();
                controller.StartCoroutine(DoTransition());
            }

            public override void Exit()
            {
                base.Exit();
            }

            IEnumerator DoTransition()
            {
                // Clearing runs as its own coroutine for the same duration that this coroutine
                // waits, and then the next state is entered.
                controller.StartCoroutine(controller.oldView.ClearCurrentDisplay(transitionDuration));
                yield return Tools.GetPooledWaitForSeconds(transitionDuration);
                
                controller.GoToState(nextState);
            }
        }

        #endregion
    }
}
