/*
 * Console command without parameters that tells the active mission to trigger planet success; its
 * Process always returns true.
 */
namespace Peltetix.SRRW
{
    public class TriggerPlanetWin : SRConsoleCommand
    {
        public TriggerPlanetWin() : base(true, true, true, "planetwin", "planetwin", "pw")
        {
        }

        protected override bool Process(out string result)
        {
            mission.TriggerPlanetSuccess();
            result = "Planet won.";
            return true;
        }
    }
}
