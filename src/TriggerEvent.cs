/*
 * Console command that triggers the event named by its first parameter, rejecting IDs the game
 * does not have.
 */
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW
{
    public class TriggerEvent : SRConsoleCommand
    {
        public TriggerEvent() : base(true, true, false, "event eventID", "event")
        {
        }

        protected override bool Process(out string result)
        {
            string eventID;
            if (!GetParameter(1, out eventID))
            {
                result = "Missing event ID.";
                return false;
            }

            if (!game.HasEvent(eventID))
            {
                result = string.Format("Unknown event: {0}", eventID);
                return false;
            }

            // The event is generated with the MissionTrigger priority and handed straight to the
            // event director.
            game.EventDirector.TriggerEvent(game.GenerateEvent(eventID, EventStage.EventPriority.MissionTrigger));
            result = string.Format("Triggered {0}.", eventID);
            return true;
        }
    }
}
