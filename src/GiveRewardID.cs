/*
 * Console command that grants the player one reward by ID. A missing or unknown ID returns false
 * with a message; otherwise RewardPlayer receives a one-element array holding the ID.
 */
namespace Peltetix.SRRW
{
    public class GiveRewardID : SRConsoleCommand
    {
        public GiveRewardID() : base(true, true, false, "reward rewardID", "reward")
        {
        }

        protected override bool Process(out string result)
        {
            string rewardID;
            if (!GetParameter(1, out rewardID))
            {
                result = "Missing reward ID.";
                return false;
            }

            if (!game.HasReward(rewardID))
            {
                result = string.Format("Unknown reward: {0}", rewardID);
                return false;
            }

            game.RewardPlayer(new string[] { rewardID });
            result = string.Format("Rewarded {0}.", rewardID);
            return true;
        }
    }
}
