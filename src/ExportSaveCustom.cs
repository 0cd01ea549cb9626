/*
 * Console command that turns its first parameter into a save path through GameController and
 * writes game.Save() there using JsonUtility's pretty-print flag. It then reports the path; a
 * missing filename returns false with a message instead.
 */
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.UI;
using UnityEngine;

namespace Peltetix.SRRW
{
    // Writes the current game as readable (indented) save data.
    public class ExportSaveCustom : SRConsoleCommand
    {
        public ExportSaveCustom() : base(true, false, false, "export filename", "export")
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

            var path = GameController.GetSavePath(filename, true);
            PlatformFileSystem.WriteAllText(path, JsonUtility.ToJson(game.Save(), true));
            result = "Exported to " + path;
            return true;
        }
    }
}
