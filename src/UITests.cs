/*
 * Implements the "ui" console command, which changes debug display settings: the whole UI,
 * post-processing, shadows, DebugEnableUIController blend modes and combat targeting lines. It
 * first reads every argument into local flags. It then applies each group of changes whose flag
 * was set and reports the new values line by line.
 */
using Peltetix.SRRW.UI;

namespace Peltetix.SRRW
{
    /*
        Usage example code:
        ui state
            This command accepts "on" and "off" to set the UI as enabled or disabled.

        ui ppon / ui ppoff
            Turn post processing on or off.

        ui shadowson / ui shadowsoff
            Turn shadows on or off.

        ui blur / ui ugrab / ui fbuffer / ui optimized
            Set blur mode for blend controller.

        ui noblends
            Disable blending effects

        ui lineson / ui linesoff
            Toggle combat targeting lines

        Several options can be combined in one command.
    */

    public class UITests : SRConsoleCommand
    {
        /// <summary>
        /// Requires no game, squad or mission, so it works in any scene that has a GameController;
        /// the usage text is given explicitly.
        /// </summary>
        public UITests() : base(false, false, false, "ui enabledState optionalSettings", "ui", "UI")
        {
        }

        /// <summary>
        /// Always returns true, so usage is never appended and unknown words are skipped silently;
        /// with no arguments, nothing changes and the result is empty.
        /// </summary>
        protected override bool Process(out string result)
        {
            result = "";

            bool hasParameters = false;
            int parameterIndex = 1;
            bool EnableUI = true;
            bool changeUIState = false;
            DebugEnableUIController.BlendModeOptions blend = DebugEnableUIController.BlendModeOptions.None;
            bool changeBlendModes = false;
            bool NoBlends = false;
            bool HideLines = false;
            bool changeHideLines = false;
            bool TogglePP = false;
            bool UsePP = false;
            bool ToggleShadows = false;
            bool UseShadows = false;

            // Reads tokens from index 1 until GetParameter runs past the end. For on/off pairs the
            // last word wins, while blend words add flags. Example: "ui off blur fbuffer linesoff
            // lineson" ends with EnableUI false, blend Blur|FrameBuffer and HideLines false.
            do
            {
                string value;
                if (GetParameter(parameterIndex, out value))
                {
                    hasParameters = true;
                    parameterIndex++;

                    switch (value)
                    {
                        case "on":
                            EnableUI = true;
                            changeUIState = true;
                            break;
                        case "off":
                            EnableUI = false;
                            changeUIState = true;
                            break;
                        case "ppon":
                            // UsePP holds the inverse of the wanted setting and is inverted again
                            // when stored, so "ppon" stores true.
                            UsePP = false;
                            TogglePP = true;
                            break;
                        case "ppoff":
                            UsePP = true;
                            TogglePP = true;
                            break;
                        case "shadowson":
                            // Same inverted convention as post-processing: "shadowson" stores
                            // true.
                            UseShadows = false;
                            ToggleShadows = true;
                            break;
                        case "shadowsoff":
                            UseShadows = true;
                            ToggleShadows = true;
                            break;
                        case "blur":
                            blend |= DebugEnableUIController.BlendModeOptions.Blur;
                            changeBlendModes = true;
                            break;
                        case "ugrab":
                            blend |= DebugEnableUIController.BlendModeOptions.UnifiedGrab;
                            changeBlendModes = true;
                            break;
                        case "fbuffer":
                            blend |= DebugEnableUIController.BlendModeOptions.FrameBuffer;
                            changeBlendModes = true;
                            break;
                        case "optimized":
                            // "optimized" sets the FrameBuffer and UnifiedGrab flags together.
                            blend |= DebugEnableUIController.BlendModeOptions.FrameBuffer;
                            blend |= DebugEnableUIController.BlendModeOptions.UnifiedGrab;
                            changeBlendModes = true;
                            break;
                        case "noblends":
                            // Passed inverted as the first argument of SetAllBlendModes, alongside
                            // any blend flags also given.
                            NoBlends = true;
                            changeBlendModes = true;
                            break;
                        case "linesoff":
                            HideLines = true;
                            changeHideLines = true;
                            break;
                        case "lineson":
                            HideLines = false;
                            changeHideLines = true;
                            break;
                        // Unrecognised words, including empty tokens from double spaces, change
                        // nothing.
                        default:
                            break;
                    }
                }
                else
                {
                    hasParameters = false;
                }
            }
            while (hasParameters);

            if (changeHideLines)
            {
                // A static flag, so it applies without looking up any scene object.
                GameController.DEBUG_UI_COMBAT_LINES_DISABLED = HideLines;

                result += "Combat Targeting Lines Enabled: " + !HideLines + "\n";
            }

            if (TogglePP)
            {
                // The setting is saved first, then each controller found in the scene gets
                // TogglePostProcessing; controllers that are missing are skipped.
                PlayerProfile.SetTogglePostProcessing(!UsePP);

                MapController mc = UnityEngine.Object.FindObjectOfType<MapController>();
                if (mc != null)
                {
                    mc.TogglePostProcessing();
                }

                WorldController wc = UnityEngine.Object.FindObjectOfType<WorldController>();
                if (wc != null)
                {
                    wc.TogglePostProcessing();
                }

                LevelTester tester = UnityEngine.Object.FindObjectOfType<LevelTester>();
                if (tester != null)
                {
                    tester.TogglePostProcessing();
                }

                // Reports the value read back from the profile rather than the local flag.
                result += "Post Processing Enabled: " + PlayerProfile.GetTogglePostProcessing() + "\n";
            }

            if (ToggleShadows)
            {
                PlayerProfile.SetToggleShadows(!UseShadows);

                result += "Shadows Enabled: " + PlayerProfile.GetToggleShadows() + "\n";
            }

            // UI state and blend modes both need the scene's DebugEnableUIController. Without one,
            // neither is applied and a note is added instead, while the line, post-processing and
            // shadow changes above still apply.
            if (changeUIState || changeBlendModes)
            {
                var ec = UnityEngine.Object.FindObjectOfType<DebugEnableUIController>();
                if (ec == null)
                {
                    result += "Scene needs DebugEnableUIController present to enable or disable UI, or adjust blend mode options.\n";
                }
                else
                {
                    if(changeUIState)
                    { 
                        ec.SetState(EnableUI ? DebugEnableUIController.State.On : DebugEnableUIController.State.Off);

                        result += string.Format("UI enabled: {0}\n", EnableUI);
                    }

                    if(changeBlendModes)
                    {
                        // Blend flags start at None, so "noblends" alone calls this with false and
                        // None.
                        ec.SetAllBlendModes(!NoBlends, blend);
                    }
                }

            }

            return true;                       
        }
    }
}
