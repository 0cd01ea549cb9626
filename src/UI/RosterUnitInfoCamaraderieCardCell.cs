using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	public class RosterUnitInfoCamaraderieCardCell : NavigableButton
	{
		#region Public Methods

		/// <summary>
		/// The camaraderie card represented by this cell.
		/// </summary>
		public Engine.Camaraderie.ICard Card
		{
			get;
			private set;
		}

		/// <summary>
		/// Sets the camaraderie card represented by this cell.
		/// </summary>
		/// <param name="card">The camaraderie card that this cell should represent.</param>
		public void SetCard(Engine.Camaraderie.ICard card)
		{
			if(!isInitialized)
			{
				Init();
			}

			// Only stores the card; the image and name change only when UpdateView is called.
			Card = card;
		}

		/// <summary>
		/// Updates the image and name of this cell.
		/// </summary>
		public void UpdateView()
		{
			if(!isInitialized)
			{
				Init();
			}

			UpdateImage();
			UpdateName();
		}

		#endregion Public Methods

		#region Private Methods

		private void UpdateImage()
		{
			// With no card or no image assigned, the current sprite is left as it was.
			if(Card == null || image == null)
			{
				return;
			}

			// If no sprite exists at this Resources path, Load returns null and the image is left
			// without a sprite.
			image.sprite = Resources.Load<Sprite>(Path.Combine(UIResourcePaths.CAMARADERIE_CARD_IMAGES, Card.Image));
		}

		private void UpdateName()
		{
			if(Card == null || cardName == null)
			{
				return;
			}

			cardName.text = Card.Name;
		}

		#endregion Private Methods

		/// <summary>
		/// The image for this cell.
		/// </summary>
		[Header("Unit Info Camaraderie Card Cell")]
		[SerializeField]
		private Image image = null;

		/// <summary>
		/// Text to populate with the name of the camaraderie card.
		/// </summary>
		[SerializeField]
		private TextMeshProUGUI cardName = null;
	}
}
