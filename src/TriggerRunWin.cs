/*
 * Console command without parameters that tells the active mission to trigger game success; its
 * Process always returns true.
 */
namespace Peltetix.SRRW
{
    public class TriggerRunWin : SRConsoleCommand
    {
        public TriggerRunWin() : base(true, true, true, "runwin", "runwin", "rw")
        {
        }

        protected override bool Process(out string result)
        {
            mission.TriggerGameSuccess();
            result = "Run won.";
            return true;
        }
    }
}
