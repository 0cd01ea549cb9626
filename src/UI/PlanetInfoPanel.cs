/*
 * Updates a planet info view from plain values. A null or empty name hides the whole panel and
 * skips everything else; otherwise the name, type, terrain text, atlas sprite and rebel presence
 * are shown.
 */
using UnityEngine;
using TMPro;

namespace Peltetix.SRRW.UI
{
	public class PlanetInfoPanel : GameMonoBehaviour
	{
		[SerializeField]
		private TextMeshProUGUI planetName = null;
		[SerializeField]
		private TextMeshProUGUI planetType = null;
		[SerializeField]
		private TextMeshProUGUI planetTerrainDescription = null;
		[SerializeField]
		private TextMeshProUGUI rebelPresenceText = null;
		[SerializeField]
		private UnityEngine.UI.Image rebelPresenceFillBar = null;
		[SerializeField]
		private UnityEngine.UI.Image planetImage = null;

		public void UpdateView(string planetName, string planetType = null, string planetTerrainDescription = null, 
			string planetSprite = null, int rebelPresence = 0, string rebelPresenceTextAmount = null)
		{
			if (string.IsNullOrEmpty(planetName))
			{
				gameObject.SetActive(false);
				return;
			}

			gameObject.SetActive(true);
			this.planetName.text = planetName;
			this.planetType.text = planetType;
			this.planetTerrainDescription.text = planetTerrainDescription;
			planetImage.sprite = GameController.UIAtlasController.GetPlanetSprite(planetSprite);
			rebelPresenceText.text = rebelPresence.ToString() + " - " + rebelPresenceTextAmount;
			// rebelPresence is read as a percentage: 45 gives a fill of 0.45 and the text "45 - "
			// followed by rebelPresenceTextAmount.
			rebelPresenceFillBar.fillAmount = (float)rebelPresence / 100f;
		}
	}
}
