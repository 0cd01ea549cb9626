/*
 * A SquadMapActor that stands for a merchant and that the player can interact with at the Merchant
 * priority. Configure stores the merchant, then calls the base Configure with the sprite,
 * largeMode and null for the other two arguments.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.UI;
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    public class MerchantActor : SquadMapActor, IPlayerInteractable
    {
        protected Merchant merchant;

        public Merchant Merchant { get { return merchant; } }

        int IPlayerInteractable.Priority
        {
            get { return (int)MapInteractorPriority.Merchant; }
        }

        public void Configure(Merchant merchant, string unitClassDataSprite, bool largeMode)
        {
            this.merchant = merchant;
            Configure(unitClassDataSprite, null, largeMode, null);
        }
    }
}
