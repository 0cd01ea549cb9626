using System.Collections.Generic;
using BlendModes;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Mediator that can turn off/on UI elements on command for trailer footage.
    /// </summary>
    public class DebugEnableUIController : MonoBehaviour
    {
        #region Public Types

        /// <summary>
        /// Each value is a separate bit so several options can be OR-ed into one mask. None is bit
        /// 0, not zero, and no check below reads it.
        /// </summary>
        public enum BlendModeOptions
        {
            None        = 1 << 0,
            UnifiedGrab = 1 << 1,
            FrameBuffer = 1 << 2,
            Blur        = 1 << 3
        }

        public enum State
        {
            On,
            Off,
            MapWorldUIOn
        }

        #endregion Public Types

        #region Inspector Variables

        public List<Camera> screenUICameras;

        public List<Camera> mapWorldUICameras;

        public List<Canvas> canvases;

        public List<GameObject> otherObjects;

        public List<AnimatingPanel> animatingPanels;

        #endregion Inspector Variables

        #region Public Interface

        /// <summary>
        /// Current state of the debug UI off/on enabler.
        /// </summary>
        public State CurrentState { get; private set; }

        /// <summary>
        /// Set the on/off/specific state for this debug enable toggler.
        /// </summary>
        /// <param name="state"></param>
        public void SetState(State state)
        {
            CurrentState = state;
            switch (CurrentState)
            {
                case State.On:
                    EnableAll(true);
                    break;
                case State.Off:
                    EnableAll(false);
                    break;
                // Order matters here: EnableAll(false) also deactivates the map world UI cameras,
                // so they are reactivated only afterwards.
                case State.MapWorldUIOn:
                    EnableAll(false);
                    EnableOne(mapWorldUICameras, true);
                    break;
            }
        }

        /// <summary>
        /// Helper function for enabling/disabling components.
        /// </summary>
        /// <param name="enabled"></param>
        /// <param name="options"></param>
        public void SetAllBlendModes(bool enabled, params BlendModeOptions[] options)
        {
            // Only effects that exist and are active when this is called are affected; effects
            // created later keep their own settings.
            BlendModeEffect[] blendModeEffects = FindObjectsOfType<BlendModeEffect>();
            foreach (BlendModeEffect blendModeEffect in blendModeEffects)
                blendModeEffect.enabled = enabled;
            // Disabling only clears enabled and leaves each effect's option flags as they were.
            if (enabled)
            {
                // Starting from None sets only bit 0, so passing no options turns all three flags
                // off. For example, UnifiedGrab | Blur gives 0b1011: Blur and UnifiedGrab on,
                // FrameBuffer off.
                BlendModeOptions blendModeOptions = BlendModeOptions.None;
                foreach (BlendModeOptions option in options)
                    blendModeOptions |= option;
                foreach (BlendModeEffect blendModeEffect in blendModeEffects)
                {
                    blendModeEffect.Blur = (blendModeOptions & BlendModeOptions.Blur) != 0;
                    blendModeEffect.UnifiedGrabEnabled = (blendModeOptions & BlendModeOptions.UnifiedGrab) != 0;
                    blendModeEffect.FramebufferEnabled = (blendModeOptions & BlendModeOptions.FrameBuffer) != 0;
                }
            }
        }

        #endregion Public Interface

        #region MonoBehaviour

        void Update()
        {
            // Ignores all keys unless GameController.DEBUG_UI_COMMANDS_ENABLED is set.
            if (!GameController.DEBUG_UI_COMMANDS_ENABLED)
                return;

            // Toggle state.
            if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.U))
            {
                // Ctrl+U cycles Off → On → MapWorldUIOn → Off. The trailer timing multiplier is 1
                // only in On and 0 in the other two states. CurrentState starts at On, so the
                // first press goes to MapWorldUIOn.
                if (CurrentState == State.Off)
                {
                    SetState(State.On);
                    CombatController.DEBUG_TRAILER_TIMING_MULTIPLIER = 1f;
                }
                else if (CurrentState == State.On)
                {
                    SetState(State.MapWorldUIOn);
                    CombatController.DEBUG_TRAILER_TIMING_MULTIPLIER = 0f;
                }
                else
                {
                    SetState(State.Off);
                    CombatController.DEBUG_TRAILER_TIMING_MULTIPLIER = 0f;
                }
            }
        }

        #endregion MonoBehaviour

        #region Utility

        /// <summary>
        /// Enable or disable one group of UI cameras.
        /// </summary>
        /// <param name="group"></param>
        /// <param name="doEnable"></param>
        private void EnableOne(List<Camera> group, bool doEnable)
        {
            foreach (Camera uiCamera in group)
                uiCamera.gameObject.SetActive(doEnable);
        }

        /// <summary>
        /// Enable or disable all the in-game UI to be displayed.
        /// </summary>
        /// <param name="doEnable"></param>
        private void EnableAll(bool doEnable)
        {
            // Enable or disable the screen UI cameras.
            foreach (Camera uiCamera in screenUICameras)
                uiCamera.gameObject.SetActive(doEnable);
            // Enable or disable the map world UI cameras.
            foreach (Camera uiCamera in mapWorldUICameras)
                uiCamera.gameObject.SetActive(doEnable);
            // Enable or disable the UI Canvases.
            foreach (Canvas canvas in canvases)
                canvas.enabled = doEnable;
            // Enable or disable the other (non-canvas) UI objects.
            foreach (GameObject otherObject in otherObjects)
                otherObject.gameObject.SetActive(doEnable);
            // Enable or disable the other animating panels.
            foreach (AnimatingPanel animatingPanel in animatingPanels)
                animatingPanel.SetVisible(doEnable, 0f);
        }
        #endregion Utility
    }
}
