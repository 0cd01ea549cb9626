/*
 * Console command "load filename": it hands the name to the game controller's CustomLoad and
 * reports the outcome.
 */
namespace Peltetix.SRRW
{
    public class LoadGameCustom : SRConsoleCommand
    {
        public LoadGameCustom() : base(false, false, false, "load filename", "load")
        {
        }

        protected override bool Process(out string result)
        {
            string filename;
            if (!GetParameter(1, out filename))
            {
                result = "Missing filename.";
                return false;
            }

            // A failed load still returns true; only the result text tells success and failure
            // apart.
            result = gameController.CustomLoad(filename) ? "Loaded " + filename : "Load failed.";
            return true;
        }
    }
}
