/*
 * Shows a name and description in two text fields: either a card reaction's card, or a localized
 * message that a stronger relationship is needed. Reaction records the card reaction shown, or
 * null for the message.
 */
using Peltetix.SRRW.Engine.Camaraderie;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class CamaraderieUnitReactionPanel : AnimatingPanel
    {
        #region Properties

        public ICardResults Reaction { get; private set; }

        #endregion

        [HeaderAttribute("Reaction Panel")]
        [SerializeField] private TextMeshProUGUI reactionNameText;
        [SerializeField] private TextMeshProUGUI reactionDescriptionText;

        public void ConfigureForCardReaction(ICardResults reaction)
        {
            this.Reaction = reaction;
            // A null reaction is stored, but the texts keep whatever they showed before.
            if(reaction == null)
            {
                return;
            }
            reactionNameText.text = reaction.Card.Name;
            reactionDescriptionText.text = reaction.Card.Description;
        }

        public void ConfigureForNeedsStrongerRelationship(float affectionNeeded, float maxAffection)
        {
            this.Reaction = null;

            reactionNameText.text = GameController.GetUIString("camaraderieNeedStrongerRelationshipTitle");
            // The message template is filled with the relationship status for affectionNeeded.
            // maxAffection does not affect the text.
            reactionDescriptionText.text = string.Format(GameController.GetUIString("camaraderieNeedStrongerRelationshipMessage"), UIStrings.GetRelationshipStatus(Game, affectionNeeded));
        }
    }
}
