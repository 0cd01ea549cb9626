/*
 * Console command that gives a camaraderie card to a unit in the player's squad. It needs a card
 * ID and a slot index. It fails with a message if either is missing, if the card data is unknown
 * or if the slot is empty. Otherwise it builds a new card from the data and adds it to the unit.
 */
namespace Peltetix.SRRW
{
    public class GiveCard : SRConsoleCommand
    {
        public GiveCard() : base(true, true, false, "card cardID squadSlotIndex", "card")
        {
        }

        protected override bool Process(out string result)
        {
            string cardID;
            int slotIndex;
            if (!GetParameter(1, out cardID) || !GetParameter(2, out slotIndex))
            {
                result = "Missing parameters.";
                return false;
            }

            var cardData = game.GetCamaraderieCardData(cardID);
            if (cardData == null)
            {
                result = string.Format("Unknown card: {0}", cardID);
                return false;
            }

            var unit = playerSquad.GetUnitAtIndex(slotIndex);
            if (unit == null)
            {
                result = string.Format("No unit in squad slot {0}.", slotIndex);
                return false;
            }

            unit.AddCamaraderieCard(new Engine.Camaraderie.CamaraderieCard(game, cardData));
            result = string.Format("Gave {0} to {1}.", cardID, unit.FullName);
            return true;
        }
    }
}
