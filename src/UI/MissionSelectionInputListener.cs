/*
 * Adds a view-adversary action to the base UI input polling, raising OnViewAdversary on the frame
 * its button goes down for the given player.
 */
using Rewired;

namespace Peltetix.SRRW.UI
{
    public class MissionSelectionInputListener : BasicUIInputListener
    {
        public const string VIEW_ADVERSARY_ACTION = "ViewAdversary";

        public event System.Action OnViewAdversary = () => { };


        protected override void UpdateInput(Player player)
        {
            base.UpdateInput(player);

            if (player.GetButtonDown(VIEW_ADVERSARY_ACTION))
            {
                this.OnViewAdversary();
            }
        }
    }
}
