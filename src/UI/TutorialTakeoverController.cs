/*
 * Runs the tutorial takeover as a state machine of nested states: Hidden, Opening, Active and
 * Closing. A pending tutorial from the connected game makes Toggle enter Opening. Opening shows
 * the view at the tutorial's starting address and moves to Active after the animate-in time.
 * Active handles page cycling, and closing on the last page marks the tutorial finished and enters
 * Closing. Closing hides the view, returns to Hidden and reopens if another tutorial is pending.
 * Transitions run as coroutines that finish the old state's Exit before entering the new state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class TutorialTakeoverController : GameMonoBehaviour
    {
        /// <summary>
        /// Raised with true when opening is started and with false when closing is started, right
        /// after the transition is requested and before any animation wait finishes.
        /// </summary>
        public event Action<bool> OnToggled = (a) => { };

        [SerializeField] TutorialTakeoverInputListener inputListener = null;
        [SerializeField] TutorialTakeoverView view = null;

        TutorialTakeoverState state = null;

        public TutorialTakeoverInputListener InputListener { get { return inputListener; } }
        public TutorialTakeoverView View { get { return view; } }
        /// <summary>
        /// Opening and Active count as on, and Hidden and Closing count as off. The field is
        /// replaced only after the previous state's Exit has run.
        /// </summary>
        public bool IsToggledOn { get { return !(state is TutorialTakeoverHiddenState) && !(state is TutorialTakeoverClosingState); } }

        /// <summary>
        /// The view and its info bar are given this controller's input listener. Hidden is entered
        /// before game handlers are connected.
        /// </summary>
        private void Awake()
        {
            view.Controller = this;
            view.ButtonInfoBar.Configure(inputListener);
            view.TutorialTakeoverPanel.SetInputIcons(inputListener, "UICyclePrevious", "UICycleNext", "UIBack");
            GoToState(new TutorialTakeoverHiddenState(this));
            ConnectGameHandlers();
        }

        /// <summary>
        /// Transitioning to null runs the current state's Exit, which for Active unsubscribes its
        /// input handlers. GoToState drops the request if the object is already inactive.
        /// </summary>
        private void OnDestroy()
        {
            GoToState(null);
            DisconnectGameHandlers();
        }

        /// <summary>
        /// Subscribes for future tutorials and also opens one that was already pending at
        /// connection time.
        /// </summary>
        protected override void OnGameConnected(SRRWGame game)
        {
            game.OnTutorialPending += OnTutorialPending;
            if (game.HasPendingTutorial())
            {
                OnTutorialPending(game.GetPendingTutorial());
            }
        }

        protected override void OnGameDisconnected(SRRWGame game)
        {
            game.OnTutorialPending -= OnTutorialPending;
        }

        private void OnTutorialPending(string address)
        {
            Toggle(true, address);
        }

        /// <summary>
        /// Does nothing when the request matches IsToggledOn, so a pending-tutorial notification
        /// while the takeover is open is ignored. startingAddress is used only when opening.
        /// </summary>
        public void Toggle(bool enable, string startingAddress = "")
        {
            if (enable && !IsToggledOn)
            {
                GoToState(new TutorialTakeoverOpeningState(this, startingAddress));

                OnToggled.Invoke(true);
            }
            else if (!enable && IsToggledOn)
            {
                GoToState(new TutorialTakeoverClosingState(this));

                OnToggled.Invoke(false);
            }
        }

        /// <summary>
        /// Transitions run as coroutines, so on an inactive object the request is dropped and the
        /// current state stays.
        /// </summary>
        private void GoToState(TutorialTakeoverState next)
        {
            if (this.gameObject != null && gameObject.activeInHierarchy)
            {
                StartCoroutine(DoGoToState(next));
            }
        }

        /// <summary>
        /// The old state's Exit, including any waits it yields, completes before the field changes
        /// and the new state's Enter begins. A null next leaves no state.
        /// </summary>
        private IEnumerator DoGoToState(TutorialTakeoverState next)
        {
            if (state != null)
            {
                yield return state.Exit();
            }
            state = next;
            if (state != null)
            {
                yield return state.Enter();
            }
        }

        /// <summary>
        /// Base state. Enter and Exit are no-op coroutines, and every input handler is a virtual
        /// no-op for subclasses to override. Connect and Disconnect of the standard navigation
        /// events must be called in pairs so that handlers are not left subscribed.
        /// </summary>
        private abstract class TutorialTakeoverState
        {
            protected TutorialTakeoverController controller;

            public TutorialTakeoverState(TutorialTakeoverController controller)
            {
                this.controller = controller;
            }
            public virtual IEnumerator Enter()
            {
                yield break;
            }
            public virtual IEnumerator Exit()
            {
                yield break;
            }
            public virtual string GetStateDebugInfo()
            {
                return GetType().Name;
            }
            protected void ConnectToStandardNavigationEvents()
            {
                controller.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                controller.inputListener.OnConfirm += OnConfirm;
                controller.inputListener.OnBack += OnBack;
                controller.inputListener.OnDirectionalInput += OnDirectionalInput;
                controller.inputListener.OnCycleNext += OnCycleNext;
                controller.inputListener.OnCyclePrevious += OnCyclePrevious;
                controller.inputListener.OnAltCycleNext += OnAltCycleNext;
                controller.inputListener.OnAltCyclePrevious += OnAltCyclePrevious;
                // Runs once with the current scheme so the button bar is configured at once, not
                // only after the next scheme change.
                OnInputSchemeChanged(controller.inputListener.CurrentInputScheme);
            }
            protected void DisconnectFromStandardNavigationEvents()
            {
                controller.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
                controller.inputListener.OnConfirm -= OnConfirm;
                controller.inputListener.OnBack -= OnBack;
                controller.inputListener.OnDirectionalInput -= OnDirectionalInput;
                controller.inputListener.OnCycleNext -= OnCycleNext;
                controller.inputListener.OnCyclePrevious -= OnCyclePrevious;
                controller.inputListener.OnAltCycleNext -= OnAltCycleNext;
                controller.inputListener.OnAltCyclePrevious -= OnAltCyclePrevious;
            }
            private void OnInputSchemeChanged(ControllerSupport.GameInputScheme currentScheme)
            {
                ConfigureButtonInfoBar();
            }
            private void OnExit()
            {
            }
            protected virtual void OnConfirm()
            {
            }
            protected virtual void OnBack()
            {
            }
            protected virtual void OnDirectionalInput(Vector2 input)
            {
            }
            protected virtual void OnCycleNext()
            {
            }
            protected virtual void OnCyclePrevious()
            {
            }
            protected virtual void OnAltCycleNext()
            {
            }
            protected virtual void OnAltCyclePrevious()
            {
            }
            protected virtual void ConfigureButtonInfoBar()
            {
            }
        }

        private class TutorialTakeoverActiveState : TutorialTakeoverState
        {
            public TutorialTakeoverActiveState(TutorialTakeoverController controller)
                : base(controller)
            {
            }

            public override IEnumerator Enter()
            {
                ConnectToStandardNavigationEvents();
                
                controller.view.TutorialTakeoverPanel.OnCloseButtonSelected += TutorialTakeoverPanel_OnCloseButtonSelected;
                
                ConfigureButtonInfoBar();

                yield break;
            }

            public override IEnumerator Exit()
            {
                DisconnectFromStandardNavigationEvents();

                controller.view.TutorialTakeoverPanel.OnCloseButtonSelected -= TutorialTakeoverPanel_OnCloseButtonSelected;

                yield break;
            }

            protected override void OnBack()
            {
                // With a non-keyboard-mouse scheme, back acts as the close button. With keyboard
                // and mouse, back is ignored and closing is left to the panel's close button.
                if(controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse)
                {
                    TutorialTakeoverPanel_OnCloseButtonSelected();
                }
            }

            protected override void OnDirectionalInput(Vector2 input)
            {
                // Right now we don't have any need to nav with this 'menu' but also we explicitly don't want to swallow directional input on purpose
                // so that directional input still gets passed to units blocked by the screen.
            }

            protected override void OnConfirm()
            {
                // See comment in OnDirectionalInput
            }

            protected override void OnCycleNext()
            {
                controller.view.TutorialTakeoverPanel.GoToNextPage();
                // The bar is rebuilt after paging because the exit hint depends on IsLastPage.
                ConfigureButtonInfoBar();
            }

            protected override void OnCyclePrevious()
            {
                controller.view.TutorialTakeoverPanel.GoToPreviousPage();
                ConfigureButtonInfoBar();
            }

            protected override void ConfigureButtonInfoBar()
            {
                // The bar is shown only for non-keyboard-mouse schemes. It is cleared and rebuilt
                // on each call, and the exit hint appears only on the last page, which is where
                // closing is allowed.
                controller.view.ButtonInfoBar.SetVisible(controller.inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
                controller.view.ButtonInfoBar.RemoveAllCells();
                controller.view.ButtonInfoBar.AddCell("UICyclePrevious", null, ButtonInfoBar.AnchorPosition.Left);
                controller.view.ButtonInfoBar.AddCell("UICycleNext", controller.Game.GetUIString("bibTutorialTakeoverCyclePages"), ButtonInfoBar.AnchorPosition.Left);
                if (controller.view.TutorialTakeoverPanel.IsLastPage)
                {
                    controller.view.ButtonInfoBar.AddCell("UIBack", controller.Game.GetUIString("bibExit"), ButtonInfoBar.AnchorPosition.Right);
                }
            }

            private void TutorialTakeoverPanel_OnCloseButtonSelected()
            {
                // Closing is allowed only from the last page; requests on earlier pages are
                // ignored.
                if(controller.view.TutorialTakeoverPanel.IsLastPage)
                {
                    // Marked finished before Toggle(false) starts Closing, whose own
                    // pending-tutorial check runs later, after the animate-out wait.
                    controller.Game.FinishPendingTutorial();
                    controller.Toggle(false);
                }
            }
        }

        private class TutorialTakeoverClosingState : TutorialTakeoverState
        {
            public TutorialTakeoverClosingState(TutorialTakeoverController controller)
                : base(controller)
            {
            }

            public override IEnumerator Enter()
            {
                // UI input stays off for the whole animate-out and is turned back on in Exit.
                controller.inputListener.IsUIActive = false;
                controller.view.SetVisible(false);

                yield return Tools.GetPooledWaitForSeconds(controller.view.DefaultAnimateOutTime);

                controller.GoToState(new TutorialTakeoverHiddenState(controller));
                // If another tutorial is pending, Toggle treats Closing and Hidden alike as off
                // and starts Opening, so tutorials chain one after another.
                if (controller.Game.HasPendingTutorial())
                {
                    controller.OnTutorialPending(controller.Game.GetPendingTutorial());
                }
            }

            public override IEnumerator Exit()
            {
                controller.inputListener.IsUIActive = true;
                yield break;
            }
        }

        private class TutorialTakeoverHiddenState : TutorialTakeoverState
        {
            public TutorialTakeoverHiddenState(TutorialTakeoverController controller)
                : base(controller)
            {
            }

            public override IEnumerator Enter()
            {
                // While hidden, the game controller's takeover listener is off and the pages are
                // cleared. Exit turns the listener back on as opening begins.
                controller.GameController.ToggleTutorialTakeoverInputListener(false);
                controller.view.TutorialTakeoverPanel.ClearAllPages();

                yield break;
            }

            public override IEnumerator Exit()
            {
                controller.GameController.ToggleTutorialTakeoverInputListener(true);
                yield break;
            }
        }

        private class TutorialTakeoverOpeningState : TutorialTakeoverState
        {
            private string startingAddress;

            public TutorialTakeoverOpeningState(TutorialTakeoverController controller, string startingAddress)
                : base(controller)
            {
                this.startingAddress = startingAddress;
            }

            public override IEnumerator Enter()
            {
                controller.view.SetStartingState();
                controller.view.SetVisible(true);
                controller.view.TutorialTakeoverPanel.SetVisible(true);
                controller.view.TutorialTakeoverPanel.Configure(startingAddress);

                // Waits the view's animate-in time before handing over to Active, so navigation
                // input is connected only after the animation.
                yield return Tools.GetPooledWaitForSeconds(controller.view.DefaultAnimateInTime);

                controller.GoToState(new TutorialTakeoverActiveState(controller));
            }
        }
    }
}
