/*
 * Console command that changes one player resource by a given amount, after checking that the
 * resource type exists. It then reports the resulting total, read back from the player's resources
 * under that type.
 */
namespace Peltetix.SRRW
{
    public class GiveResource : SRConsoleCommand
    {
        public GiveResource() : base(true, false, false, "resource resourceTypeID amount", "resource", "res")
        {
        }

        protected override bool Process(out string result)
        {
            string resourceTypeID;
            int amount;
            if (!GetParameter(1, out resourceTypeID) || !GetParameter(2, out amount))
            {
                result = "Missing parameters.";
                return false;
            }

            if (!game.HasResourceType(resourceTypeID))
            {
                result = string.Format("Unknown resource type: {0}", resourceTypeID);
                return false;
            }

            game.ChangePlayerResources(resourceTypeID, amount);
            // The total is read after the change, so the message shows the new value rather than
            // the amount added.
            result = string.Format("{0}: {1}", resourceTypeID, game.PlayerResources[game.GetResourceType(resourceTypeID)]);
            return true;
        }
    }
}
