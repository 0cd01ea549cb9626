/*
 * Console command that checks a reward generation ID against the game, runs reward generation for
 * the player with only that ID, and prints what came out. Generation returns equipment, a
 * camaraderie card, a unit and resources through out parameters, and each absent object prints as
 * a dash.
 */
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW
{
    public class GenerateReward : SRConsoleCommand
    {
        public GenerateReward() : base(true, true, false, "genreward rewardGenerationID", "genreward")
        {
        }

        protected override bool Process(out string result)
        {
            string rewardGenerationID;
            if (!GetParameter(1, out rewardGenerationID))
            {
                result = "Missing reward generation ID.";
                return false;
            }

            if (!game.HasRewardGenerationID(rewardGenerationID))
            {
                result = string.Format("Unknown reward generation: {0}", rewardGenerationID);
                return false;
            }

            Equipment equipment;
            Engine.Camaraderie.CamaraderieCard card;
            Unit unit;
            ResourceCollection resources;
            game.GenerateRewardForPlayer(new string[] { rewardGenerationID }, out equipment, out card, out unit, out resources);

            // The card's name is read through the ICard interface, and resources are formatted by
            // their own string conversion.
            result = string.Format("Equipment: {0}\nCard: {1}\nUnit: {2}\nResources: {3}",
                equipment != null ? equipment.Name : "-",
                card != null ? ((Engine.Camaraderie.ICard)card).Name : "-",
                unit != null ? unit.FullName : "-",
                resources);
            return true;
        }
    }
}
