/*
 * Console command that finds the scene's LevelTesterPostProcessController and switches one named
 * post-processing effect on or off.
 */
using Peltetix.SRRW.UI;

namespace Peltetix.SRRW
{
    // Turns the level tester's post-processing effects on or off: pp ao|dof|cg|vignette|bloom on|off
    public class PostProcessTests : SRConsoleCommand
    {
        public PostProcessTests() : base(false, false, false, "pp ao|dof|cg|vignette|bloom on|off", "pp")
        {
        }

        protected override bool Process(out string result)
        {
            string effect;
            string value;
            // The value must be exactly "on" or "off"; anything else, "ON" included, is reported
            // as missing parameters.
            if (!GetParameter(1, out effect) || !GetParameter(2, out value) || (value != "on" && value != "off"))
            {
                result = "Missing parameters.";
                return false;
            }

            // This searches the loaded scenes each time, so the command fails wherever no level
            // tester controller is active.
            var tester = UnityEngine.Object.FindObjectOfType<LevelTesterPostProcessController>();
            if (tester == null)
            {
                result = "Requires the level tester.";
                return false;
            }

            bool doEnable = value == "on";
            // Effect names are matched exactly and are case-sensitive.
            switch (effect)
            {
                case "ao": tester.EnableAmbientOcclusion(doEnable); break;
                case "dof": tester.EnableDepthOfField(doEnable); break;
                case "cg": tester.EnableColourGrading(doEnable); break;
                case "vignette": tester.EnableVignette(doEnable); break;
                case "bloom": tester.EnableBloom(doEnable); break;
                // An unknown effect returns before anything is switched or the success text is
                // built.
                default:
                    result = "Unknown effect: " + effect;
                    return false;
            }

            result = effect + " " + value + ".";
            return true;
        }
    }
}
