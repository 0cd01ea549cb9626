/*
 * Displays one resource entry in a HUD cell. UpdateView records the resource type and amount, then
 * fills the name label, the icon sprite and tint, and the value text. SetTextColour recolours only
 * the value text.
 */
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	public class HudViewPlayerResourceCell : AnimatingPanel
	{
		[Header("Resource Cell")] 
		[SerializeField] 
		private TextMeshProUGUI nameText = default;
		
		[SerializeField] 
		private Image iconImage = default;
		
		[SerializeField] 
		private TextMeshProUGUI valueText = default;

		public ResourceType ResourceType { get; private set; }
		public int Value { get; private set; }

		public void UpdateView(ResourceType resourceType, int value)
		{
			ResourceType = resourceType;
			Value = value;

			// The name label is optional and is the only reference checked for null, so the icon
			// and value fields must be assigned.
			if (nameText != null)
			{
				nameText.text = resourceType.GetLocalizedName(Game);
			}

			iconImage.sprite = GameController.UIAtlasController.GetResourceSprite(resourceType.Icon);
			iconImage.color = resourceType.Colour;

			valueText.text = Tools.GetPooledStringFromInt(value);
		}

		public void SetTextColour(Color colour)
		{
			valueText.color = colour;
		} 
	}
}
