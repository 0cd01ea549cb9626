/*
 * Console command "quickcodes on|off": it sets enableQuickCodes on the scene's
 * CheatCodeController.
 */
using Peltetix.SRRW.UI;

namespace Peltetix.SRRW
{
    public class QuickJoystickCheatCodes : SRConsoleCommand
    {
        public QuickJoystickCheatCodes() : base(false, false, false, "quickcodes on|off", "quickcodes")
        {
        }

        protected override bool Process(out string result)
        {
            string value;
            // Only the exact words "on" and "off" are accepted.
            if (!GetParameter(1, out value) || (value != "on" && value != "off"))
            {
                result = "Expected on or off.";
                return false;
            }

            // The first controller found is used; if the loaded scenes have none, the command
            // fails with a message.
            var cheatCodeController = UnityEngine.Object.FindObjectOfType<CheatCodeController>();
            if (cheatCodeController == null)
            {
                result = "Scene needs a CheatCodeController.";
                return false;
            }

            // The flag is set straight from the parsed word, so "off" writes false.
            cheatCodeController.enableQuickCodes = value == "on";
            result = "Quick joystick cheat codes " + value + ".";
            return true;
        }
    }
}
