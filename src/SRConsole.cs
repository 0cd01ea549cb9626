/*
 * Runs an in-game developer console as a single instance that survives scene loads. Pressing the
 * back-quote key five times while the console is closed shows the panel and disables all of player
 * 0's Rewired input maps; Escape hides it and re-enables them. Text submitted with Enter is stored
 * in a newest-first history and run through SRConsoleProcessor, and the processor's whole
 * accumulated output is shown. A cheat-code event can instead open the platform touch keyboard,
 * whose text is run as a command once that keyboard stops being visible.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

using TMPro;

using Rewired;
using Peltetix.SRRW.UI;

namespace Peltetix.SRRW
{
    public class SRConsole : MonoBehaviour
    {
        /// <summary>
        /// Back-quote presses needed to open the console; the count carries over between presses
        /// and is reset only when it reaches this value.
        /// </summary>
        private const int REQUIRED_TOGGLE_COUNT = 5;

        /// <summary>
        /// Set by the first instance to wake; any later instance passes its own GameObject to
        /// Tools.SafeDestroy in Awake.
        /// </summary>
        private static SRConsole instance;

        [SerializeField] private GameObject container;
        [SerializeField] private ScrollRect scrollRect;
        [SerializeField] private TextMeshProUGUI outputText;
        [SerializeField] private TMP_InputField inputField;
        [SerializeField] private CheatCodeController cheatCodeController;

        private SRConsoleProcessor console;
        private bool toggled;
        private int toggleCount;
        private TouchScreenKeyboard nativeKeyboard;
        private bool nativeKeyboardToggled;

        /// <summary>
        /// Newest command sits at index 0; a historyIndex of -1 means no entry is selected and the
        /// field is blank.
        /// </summary>
        private List<string> history;
        private int historyIndex;

        // Called by UI events
        public void OnInputSubmit()
        {
            if (!string.IsNullOrEmpty(inputField.text))
            {
                // Runs the command only when Return or keypad Enter went down this frame; any
                // other trigger of this callback is ignored.
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                {
                    history.Insert(0, inputField.text);
                    historyIndex = -1;

                    console.ProcessCommand(inputField.text);
                    // Replaces the text with the processor's entire log, not just this command's
                    // result.
                    outputText.text = console.Output;
                    // A zero normalized position scrolls to the bottom, where the newest output
                    // is.
                    scrollRect.normalizedPosition = Vector2.zero;
                    inputField.text = "";

                    // Refocuses the field so the next command can be typed straight away.
                    inputField.ActivateInputField();
                }
            }
        }

        private void Awake()
        {
            if (instance == null)
            {
                instance = this;

                // Keeps the console, with its history and output, alive across scene loads.
                DontDestroyOnLoad(gameObject);

                Initialize();
            }
            else
            {
                Tools.SafeDestroy(gameObject);
            }
        }

        private void Update()
        {
            if (toggled)
            {
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    Toggle(false);
                }

                if (Input.GetKeyDown(KeyCode.UpArrow))
                {
                    ScrollHistory(1);
                }

                if (Input.GetKeyDown(KeyCode.DownArrow))
                {
                    ScrollHistory(-1);
                }
            }
            else if (Input.GetKeyDown(KeyCode.BackQuote))
            {
                // Presses need not be consecutive; any five presses made while the console is
                // closed open it.
                toggleCount++;

                if (toggleCount >= REQUIRED_TOGGLE_COUNT)
                {
                    toggleCount = 0;

                    Toggle(true);
                }
            }

            // Polled every frame because the touch keyboard is read by its status.
            if (nativeKeyboardToggled)
            {
                CheckNativeKeyboardInput();
            }
        }

        private void Initialize()
        {
            console = new SRConsoleProcessor();
            history = new List<string>();

            // Subscribed once by the surviving instance; OnSceneLoaded refocuses the input after a
            // scene change while the console is open.
            SceneManager.sceneLoaded += OnSceneLoaded;
            cheatCodeController.OnShowDebugMenu += CheatCodeController_OnShowDebugMenu;
        }

        private void CheatCodeController_OnShowDebugMenu()
        {
            if (!nativeKeyboardToggled)
            {
                ToggleNativeKeyboard(true);
            }
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (toggled)
            {
                inputField.ActivateInputField();
            }
        }

        // We always go in the invert direction since we add inputs to the beginning of our command history
        private void ScrollHistory(int direction)
        {
            // Example with history ["c","b","a"] and index -1: Up gives 0 ("c"), Up gives 1 ("b"),
            // Down gives 0, and Down again gives -1, which clears the field; the clamp stops at -1
            // and at the oldest entry.
            historyIndex = MathExtensions.Clamp(historyIndex + direction, -1, history.Count - 1);

            if (historyIndex < 0)
            {
                inputField.text = "";
            }
            else
            {
                inputField.text = history[historyIndex];
                // Puts the caret after the recalled text so typing continues at its end.
                inputField.caretPosition = inputField.text.Length;
            }
        }

        private void Toggle(bool toggle)
        {
            toggled = toggle;

            if (toggle)
            {
                var player = ReInput.players.GetPlayer(0);
                // Disabling every map stops gameplay from reacting to typing; closing re-enables
                // all maps, whichever were enabled before.
                player.controllers.maps.SetAllMapsEnabled(false);

                container.SetActive(true);
                inputField.ActivateInputField();
            }
            else
            {
                inputField.DeactivateInputField();

                container.SetActive(false);

                var player = ReInput.players.GetPlayer(0);
                player.controllers.maps.SetAllMapsEnabled(true);
            }
        }

        private void ToggleNativeKeyboard(bool toggle)
        {
            nativeKeyboardToggled = toggle;

            if (toggle)
            {
                var player = ReInput.players.GetPlayer(0);
                player.controllers.maps.SetAllMapsEnabled(false);

                // Opens with empty text; CheckNativeKeyboardInput collects the entered text later.
                nativeKeyboard = TouchScreenKeyboard.Open("");
            }
            else
            {
                var player = ReInput.players.GetPlayer(0);
                player.controllers.maps.SetAllMapsEnabled(true);

                if (nativeKeyboard != null)
                {
                    nativeKeyboard.active = false;
                }
            }
        }

        private void CheckNativeKeyboardInput()
        {
            // Any status other than Visible, including a cancelled keyboard, submits the current
            // text, then closes the keyboard and restores the input maps. The result is appended
            // only to the processor's output.
            if (nativeKeyboard != null && nativeKeyboard.status != TouchScreenKeyboard.Status.Visible)
            {
                console.ProcessCommand(nativeKeyboard.text);
                ToggleNativeKeyboard(false);
            }
        }
    }
}
