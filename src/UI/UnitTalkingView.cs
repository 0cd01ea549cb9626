/*
 * Fills a speech panel. It sets the message text and loads the speaking unit's portrait with the
 * unit's default palette. It shows a context image from the general atlas when an image name is
 * given, and hides that image otherwise.
 */
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	public class UnitTalkingView : FadeRotateAndFallPanel
	{
		[Header("Unit Talking View")]
		[SerializeField]
		private TextMeshProUGUI text = default;

		[SerializeField]
		private UnitPortrait unitPortrait = default;

		[SerializeField] 
		private Image contextImage = default;

		public void UpdateView(string text, string image, Unit unit)
		{
			if (!isInitialized)
			{
				Init();
			}

			this.text.text = text;

			unitPortrait.SetPortrait(unit, null);

			if (!string.IsNullOrEmpty(image))
			{
				contextImage.sprite = GameController.UIAtlasController.GetGeneralAtlasSprite(image);
				contextImage.gameObject.SetActive(true);
			}
			else
			{
				contextImage.gameObject.SetActive(false);
			}
		}
	}
}
