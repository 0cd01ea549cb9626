/*
 * Console command that saves the game under the name given as its first parameter.
 */
namespace Peltetix.SRRW
{
    public class SaveGameCustom : SRConsoleCommand
    {
        public SaveGameCustom() : base(true, false, false, "save filename", "save")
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

            // A failed save still returns true; only the result text reports the failure.
            result = gameController.CustomSave(filename) ? "Saved " + filename : "Save failed.";
            return true;
        }
    }
}
