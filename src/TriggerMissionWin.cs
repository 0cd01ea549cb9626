/*
 * Console command without parameters that tells the active mission to succeed; its Process always
 * returns true.
 */
namespace Peltetix.SRRW
{
    public class TriggerMissionWin : SRConsoleCommand
    {
        public TriggerMissionWin() : base(true, true, true, "missionwin", "missionwin", "mw")
        {
        }

        protected override bool Process(out string result)
        {
            mission.TriggerMissionSuccess();
            result = "Mission won.";
            return true;
        }
    }
}
