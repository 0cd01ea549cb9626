/*
 * Console command that runs one mission logic entry, named by its first parameter, against the
 * player's squad.
 */
namespace Peltetix.SRRW
{
    public class TriggerMissionLogic : SRConsoleCommand
    {
        public TriggerMissionLogic() : base(true, true, true, "logic missionLogicID", "logic")
        {
        }

        protected override bool Process(out string result)
        {
            string missionLogicID;
            if (!GetParameter(1, out missionLogicID))
            {
                result = "Missing mission logic ID.";
                return false;
            }

            // Unknown IDs are rejected here, before the mission ever sees them.
            if (!game.HasMissionLogic(missionLogicID))
            {
                result = string.Format("Unknown mission logic: {0}", missionLogicID);
                return false;
            }

            // The single ID is wrapped in a one-element array for ProcessMissionLogic.
            mission.ProcessMissionLogic(new string[] { missionLogicID }, playerSquad);
            result = string.Format("Triggered {0}.", missionLogicID);
            return true;
        }
    }
}
