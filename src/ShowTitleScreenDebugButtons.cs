/*
 * Console command that shows or hides the title screen's debug buttons, taking exactly "on" or
 * "off" as its first parameter.
 */
namespace Peltetix.SRRW
{
    public class ShowTitleScreenDebugButtons : SRConsoleCommand
    {
        public ShowTitleScreenDebugButtons() : base(false, false, false, "titledebug on|off", "titledebug")
        {
        }

        protected override bool Process(out string result)
        {
            string value;
            // The comparison is case-sensitive, so "ON" or "Off" is rejected just like a missing
            // value.
            if (!GetParameter(1, out value) || (value != "on" && value != "off"))
            {
                result = "Expected on or off.";
                return false;
            }

            // A null TitleController fails the command before any button state changes.
            if (gameController.TitleController == null)
            {
                result = "Requires the title screen.";
                return false;
            }

            gameController.TitleController.ShowDebugButtons(value == "on");
            result = "Title screen debug buttons " + value + ".";
            return true;
        }
    }
}
