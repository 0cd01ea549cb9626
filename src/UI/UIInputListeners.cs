using System;
using Peltetix.SRRW.Engine;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// An abstract implementation of a mouse input listener.
    /// Extend this abstract class and tweak it to fit the needs
    /// of your Actionable, Selectable, or Clickable GameObjects.
    /// </summary>
    public abstract class BasicUIInputListener : GameInputListener
    {
        // Rewired action names.
        /// <summary> The name of the Rewired action to listen for "UIHorizontal". </summary>
        public const string ACTION_UI_HORIZONTAL = "UIHorizontal";
        /// <summary> The name of the Rewired action to listen for "UIVertical". </summary>
        public const string ACTION_UI_VERTICAL = "UIVertical";
        /// <summary> The name of the Rewired action to listen for "UIAltHorizontal". </summary>
        public const string ACTION_UI_ALT_HORIZONTAL = "UIAltHorizontal";
        /// <summary> The name of the Rewired action to listen for "UIAltVertical". </summary>
        public const string ACTION_UI_ALT_VERTICAL = "UIAltVertical";
        /// <summary> The name of the Rewired action to listen for "UIConfirm". </summary>
        public const string ACTION_UI_CONFIRM = "UIConfirm";
        /// <summary> The name of the Rewired action to listen for "UIBack" </summary>
        public const string ACTION_UI_BACK = "UIBack";
        /// <summary> The name of the Rewired action to listen for "UIExit" </summary>
        public const string ACTION_UI_EXIT = "UIExit";
        /// <summary> The name of the Rewired action to listen for "UIMenu" </summary>
        public const string ACTION_UI_MENU = "UIMenu";
        /// <summary> The name of the Rewired action to listen for "UICycleNext" </summary>
        public const string ACTION_UI_CYCLE_NEXT = "UICycleNext";
        /// <summary> The name of the Rewired action to listen for "UICyclePrevious" </summary>
        public const string ACTION_UI_CYCLE_PREVIOUS = "UICyclePrevious";
        /// <summary> The name of the Rewired action to listen for "UICycleNextMouse" </summary>
        public const string ACTION_UI_CYCLE_NEXT_MOUSE = "UICycleNextMouse";
        /// <summary> The name of the Rewired action to listen for "UICyclePreviousMouse" </summary>
        public const string ACTION_UI_CYCLE_PREVIOUS_MOUSE = "UICyclePreviousMouse";
        /// <summary> The name of the Rewired action to listen for "UIAltCycleNext" </summary>
        public const string ACTION_UI_ALT_CYCLE_NEXT = "UIAltCycleNext";
        /// <summary> The name of the Rewired action to listen for "UIAltCyclePrevious" </summary>
        public const string ACTION_UI_ALT_CYCLE_PREVIOUS = "UIAltCyclePrevious";

        public const float HOLD_ACTION_DEFAULT_TIMER_LENGTH = 0.5f;

        // Directional Input Delays.
        /// <summary> Delay length for directional input. </summary>
        protected float directionalInputFirstDelay = 0.3f;
        /// <summary> Delay length for subsequent directional inputs. </summary>
        protected float directionalInputDelay = 0.1f;
        /// <summary> Dead zone distance for directional input. </summary>
        protected float directionalInputDeadZone = 0.2f;
        /// <summary> Delay length for alt directional input. </summary>
        protected float altDirectionalInputFirstDelay = 0f;
        /// <summary> Delay length for subsequent alt directional inputs. </summary>
        protected float altDirectionalInputDelay = 0f;

        /// <summary> Boolean flag for whether or not this GameObject is listening to directional input. </summary>
        private bool listenForDirectionalInput = true;
        /// <summary> Last time since a directional input was detected by Unity. </summary>
        private float lastDirectionalInputTime = 0f;
        /// <summary> Number of consecutive directional inputs. </summary>
        private int consecutiveDirectionalInputs = 0;
        /// <summary> If true, try lockdown directional input so only one direction can be down at once. </summary>
        private bool oneDirectionalInputAtATime;
        /// <summary> If true, try lockdown directional input so only one direction can be down at once. </summary>
        public bool OneDirectionalInputAtATime { get { return oneDirectionalInputAtATime; } set { oneDirectionalInputAtATime = value; if(value) listenForDirectionalInput = false; } }
        /// <summary> Boolean flag for whether or not this GameObject is listening to alt directional input. </summary>
        private bool listenForAltDirectionalInput = true;
        /// <summary> Last time since a directional input was detected by Unity. </summary>
        private float lastAltDirectionalInputTime = 0f;
        /// <summary> Number of consecutive directional inputs. </summary>
        private int consecutiveAltDirectionalInputs = 0;
        /// <summary> If true, try lockdown Alt directional input so only one direction can be down at once. </summary>
        private bool oneAltDirectionalInputAtATime;
        /// <summary> If true, try lockdown Alt directional input so only one direction can be down at once. </summary>
        public bool OneAltDirectionalInputAtATime { get { return oneAltDirectionalInputAtATime; } set { oneAltDirectionalInputAtATime = value; if (value) listenForAltDirectionalInput = false; } }

        /// <summary>
        /// If true, remove the delays that occur between consecutive directional inputs.
        /// Helps listen for rapid mouse inputs.
        /// </summary>
        public bool DisableDirectionalInputDelays { get; set; } = false;

        /// <summary>
        /// If true, disable directional input mouse actions and axes.
        /// </summary>
        public bool DisableMouseCycleActions { get; set; }

        /// <summary>
        /// Occurs when UIHorizontal or UIVertical are used, giving a vector containing both of their values.
        /// </summary>
        public event Action<Vector2> OnDirectionalInput = (a) => { };
        /// <summary>
        /// Occurs when UIAltHorizontal or UIAltVertical are used, giving a vector containing both of their values.
        /// </summary>
        public event Action<Vector2> OnAltDirectionalInput = (a) => { };
        /// <summary>
        /// Occurs when the UIConfirm action is active.
        /// </summary>
        public event Action OnConfirm = () => { };
        /// <summary>
        /// Occurs when the UIBack action is active.
        /// </summary>
        public event Action OnBack = () => { };
        /// <summary>
        /// Occurs when the UIExit action is active.
        /// </summary>
        public event Action OnExit = () => { };
        /// <summary>
        /// Occurs when the UIMenu action is active.
        /// </summary>
        public event Action OnShowMenu = () => { };
        /// <summary>
        /// Occurs when the UICycleNext action is active.
        /// </summary>
        public event Action OnCycleNext = () => { };
        /// <summary>
        /// Occurs when the UICyclePrevious action is active.
        /// </summary>
        public event Action OnCyclePrevious = () => { };
        /// <summary>
        /// Occurs when the UIAltCycleNext action is active.
        /// </summary>
        public event Action OnAltCycleNext = () => { };
        /// <summary>
        /// Occurs when the UIAltCyclePrevious action is active.
        /// </summary>
        public event Action OnAltCyclePrevious = () => { };

        /// <summary>
        /// Updates the listener.
        /// </summary>
        /// <param name="player">The Rewired player to take input data from.</param>
        protected override void UpdateInput(Player player)
        {
            // Directional events are raised before any button event in the same frame, and the
            // main directional input is read before the alt one.
            UpdateDirectionalInput(player);
            UpdateAltDirectionalInput(player);
            UpdateConfirmButton(player);
            UpdateBackButton(player);
            UpdateExitButton(player);
            UpdateShowMenuButton(player);
            UpdateCycleNextButton(player);
            UpdateCyclePreviousButton(player);
            // The mouse cycle actions raise the same OnCycleNext and OnCyclePrevious events as the
            // regular cycle actions. A frame where both bindings go down raises the event twice.
            if (!DisableMouseCycleActions)
            {
                UpdateCycleNextMouseButton(player);
            }
            if (!DisableMouseCycleActions)
            {
                UpdateCyclePreviousMouseButton(player);
            }
            UpdateAltCycleNextButton(player);
            UpdateAltCyclePreviousButton(player);
        }

        /// <summary>
        /// Updates all inputs related to directional inputs.
        /// </summary>
        /// <param name="player">The Rewired player to take input data from.</param>
        protected void UpdateDirectionalInput(Player player)
        {
            Vector2 directionalInput = player.GetAxis2DRaw(ACTION_UI_HORIZONTAL, ACTION_UI_VERTICAL);
            if (DisableDirectionalInputDelays)
            {
                // With delays disabled the event fires every frame, including zero vectors when
                // nothing is held. The dead zone and the one-at-a-time setting are ignored in this
                // mode. Every event starts as a no-op delegate, so it is invoked without a null
                // check.
                OnDirectionalInput(directionalInput);
            }
            else if (OneDirectionalInputAtATime)
            {
                if (listenForDirectionalInput && directionalInput != Vector2.zero)
                {
                    OnDirectionalInput(directionalInput);
                    // In one-at-a-time mode each press raises exactly one event, and listening
                    // resumes only after the input returns to zero. The OneDirectionalInputAtATime
                    // setter also clears the flag, so a direction already held when the mode is
                    // switched on does not fire until it is released.
                    listenForDirectionalInput = false;
                }
            }
            else if (listenForDirectionalInput)
            {
                bool input = false;
                // With the default delays, holding a direction fires at once, again 0.3 s later,
                // then every 0.1 s after that (t = 0, 0.3, 0.4, 0.5...). Each interval is measured
                // from the last fired event, not from the press.
                if (consecutiveDirectionalInputs == 0)
                {
                    input = true;
                }
                else if (consecutiveDirectionalInputs == 1 && Time.unscaledTime - lastDirectionalInputTime >= directionalInputFirstDelay)
                {
                    input = true;
                }
                else if (consecutiveDirectionalInputs > 1 && Time.unscaledTime - lastDirectionalInputTime >= directionalInputDelay)
                {
                    input = true;
                }
                // The dead zone is tested against the squared length, so 0.2 rejects any input
                // shorter than about 0.447. A raw diagonal of (0.3, 0.3) has a squared length of
                // 0.18 and is dropped. This check runs after the timing checks and overrides them,
                // and it applies only in the delayed mode.
                if (directionalInput.sqrMagnitude < directionalInputDeadZone)
                {
                    input = false;
                }

                if (input)
                {
                    OnDirectionalInput(directionalInput);
                    consecutiveDirectionalInputs++;
                    lastDirectionalInputTime = Time.unscaledTime;
                }
            }
            // The reset happens only on an exact zero vector, not on input inside the dead zone. A
            // stick resting at a small nonzero value keeps its repeat count and keeps
            // one-at-a-time mode locked. This reset runs after every mode, including when delays
            // are disabled.
            if (directionalInput == Vector2.zero)
            {
                listenForDirectionalInput = true;
                consecutiveDirectionalInputs = 0;
            }
        }

        /// <summary>
        /// Updates all inputs related to alt Directional inputs.
        /// </summary>
        /// <param name="player">The Rewired player to take input data from.</param>
        protected void UpdateAltDirectionalInput(Player player)
        {
            Vector2 altDirectionalInput = player.GetAxis2DRaw(ACTION_UI_ALT_HORIZONTAL, ACTION_UI_ALT_VERTICAL);
            if (OneAltDirectionalInputAtATime)
            {
                if (listenForAltDirectionalInput && altDirectionalInput != Vector2.zero)
                {
                    OnAltDirectionalInput(altDirectionalInput);
                    // The OneAltDirectionalInputAtATime setter clears this flag too, so an alt
                    // direction held at that moment waits for a return to zero.
                    listenForAltDirectionalInput = false;
                }
            }
            else if (listenForAltDirectionalInput)
            {
                bool input = false;
                // Both alt delays are 0, so the alt input fires on every frame while it is held.
                // Unlike the main directional input, there is no dead zone check and no
                // DisableDirectionalInputDelays branch here.
                if (consecutiveAltDirectionalInputs == 0)
                {
                    input = true;
                }
                else if (consecutiveAltDirectionalInputs == 1 && Time.unscaledTime - lastAltDirectionalInputTime >= altDirectionalInputFirstDelay)
                {
                    input = true;
                }
                else if (consecutiveAltDirectionalInputs > 1 && Time.unscaledTime - lastAltDirectionalInputTime >= altDirectionalInputDelay)
                {
                    input = true;
                }

                if (input)
                {
                    OnAltDirectionalInput(altDirectionalInput);
                    consecutiveAltDirectionalInputs++;
                    lastAltDirectionalInputTime = Time.unscaledTime;
                }
            }
            if (altDirectionalInput == Vector2.zero)
            {
                listenForAltDirectionalInput = true;
                consecutiveAltDirectionalInputs = 0;
            }
        }

        /// <summary>
        /// Updates all inputs related to Confirm buttons.
        /// </summary>
        /// <param name="player">The Rewired player to take input data from.</param>
        protected void UpdateConfirmButton(Player player)
        {
            // GetButtonDown is true only on the frame the button goes down, so holding a button
            // raises its event once per press.
            if (player.GetButtonDown(ACTION_UI_CONFIRM))
            {
                OnConfirm();

            }
        }

        /// <summary>
        /// Updates all inputs related to Back buttons.
        /// </summary>
        /// <param name="player">The Rewired player to take input data from.</param>
        protected void UpdateBackButton(Player player)
        {
            if (player.GetButtonDown(ACTION_UI_BACK))
            {
                OnBack();

            }
        }

        /// <summary>
        /// Updates all inputs related to Exit buttons.
        /// </summary>
        /// <param name="player">The Rewired player to take input data from.</param>
        protected void UpdateExitButton(Player player)
        {
            if (player.GetButtonDown(ACTION_UI_EXIT))
            {
                OnExit();

            }
        }

        /// <summary>
        /// Updates all inputs related to Menu buttons.
        /// </summary>
        /// <param name="player">The Rewired player to take input data from.</param>
        protected void UpdateShowMenuButton(Player player)
        {
            if (player.GetButtonDown(ACTION_UI_MENU))
            {
                OnShowMenu();

            }
        }

        /// <summary>
        /// Updates all inputs related to information cycling.
        /// </summary>
        /// <param name="player">The Rewired player to take input data from.</param>
        protected void UpdateCycleNextButton(Player player)
        {
            if (player.GetButtonDown(ACTION_UI_CYCLE_NEXT))
            {
                OnCycleNext();

            }
        }

        /// <summary>
        /// Updates all inputs related to information cycling.
        /// </summary>
        /// <param name="player">The Rewired player to take input data from.</param>
        protected void UpdateCyclePreviousButton(Player player)
        {
            if (player.GetButtonDown(ACTION_UI_CYCLE_PREVIOUS))
            {
                OnCyclePrevious();

            }
        }

        /// <summary>
        /// Updates all inputs related to information cycling.
        /// </summary>
        /// <param name="player">The Rewired player to take input data from.</param>
        protected void UpdateCycleNextMouseButton(Player player)
        {
            // This shares OnCycleNext with UICycleNext, so subscribers cannot tell a mouse cycle
            // from a button cycle.
            if (player.GetButtonDown(ACTION_UI_CYCLE_NEXT_MOUSE))
            {
                OnCycleNext();

            }
        }

        /// <summary>
        /// Updates all inputs related to information cycling.
        /// </summary>
        /// <param name="player">The Rewired player to take input data from.</param>
        protected void UpdateCyclePreviousMouseButton(Player player)
        {
            if (player.GetButtonDown(ACTION_UI_CYCLE_PREVIOUS_MOUSE))
            {
                OnCyclePrevious();

            }
        }

        /// <summary>
        /// Updates all inputs related to information cycling.
        /// </summary>
        /// <param name="player">The Rewired player to take input data from.</param>
        protected void UpdateAltCycleNextButton(Player player)
        {
            if (player.GetButtonDown(ACTION_UI_ALT_CYCLE_NEXT))
            {
                OnAltCycleNext();

            }
        }

        /// <summary>
        /// Updates all inputs related to information cycling.
        /// </summary>
        /// <param name="player">The Rewired player to take input data from.</param>
        protected void UpdateAltCyclePreviousButton(Player player)
        {
            if (player.GetButtonDown(ACTION_UI_ALT_CYCLE_PREVIOUS))
            {
                OnAltCyclePrevious();

            }
        }
    }
}
