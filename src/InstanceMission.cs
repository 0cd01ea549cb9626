/*
 * Console command "mission missionID": it checks the ID against the game's mission data before
 * calling TriggerInstanceMission.
 */
namespace Peltetix.SRRW
{
    public class InstanceMission : SRConsoleCommand
    {
        public InstanceMission() : base(true, true, true, "mission missionID", "mission")
        {
        }

        protected override bool Process(out string result)
        {
            string missionID;
            if (!GetParameter(1, out missionID))
            {
                result = "Missing mission ID.";
                return false;
            }

            // An unknown ID is reported back and never passed on to the mission trigger.
            if (!game.HasMissionData(missionID))
            {
                result = string.Format("Unknown mission: {0}", missionID);
                return false;
            }

            mission.TriggerInstanceMission(missionID);
            result = string.Format("Instanced {0}.", missionID);
            return true;
        }
    }
}
