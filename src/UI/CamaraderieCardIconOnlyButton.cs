/*
 * Binds a card to an icon button: it keeps the card and, when the card is not null, loads the
 * card's sprite from Resources under the card image folder.
 */
using Peltetix.SRRW.Engine.Camaraderie;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{

    /// <summary>
    /// For now, just gives the camaraderie card a reference.
    /// </summary>
    public class CamaraderieCardIconOnlyButton : NavigableButton
    {

        [Header("Card Cell")]
        [SerializeField]
        private Image icon;

        public ICard Card { get; private set; }

        public void SetView(ICard card)
        {
            if (!isInitialized)
            {
                Init();
            }

            Card = card;

            // A null card clears the reference but keeps whatever sprite was shown before.
            if (Card != null)
            {
                icon.sprite = Resources.Load<Sprite>(Path.Combine(UIResourcePaths.CAMARADERIE_CARD_IMAGES, Card.Image));
            }
        }
    }
}
