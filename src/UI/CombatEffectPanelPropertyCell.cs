/*
 * Fills one property row of an effect panel. Each Show method picks an icon from the UI atlas and
 * hides the icon object when the lookup gives no sprite. It then writes a localised description
 * formatted with the amount or a power name.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
	public class CombatEffectPanelPropertyCell : AnimatingPanel
	{
		[Header("Property Cell")]
		[SerializeField] private Image propertyIcon = null;
		[SerializeField] private TextMeshProUGUI propertyDescription = null;

		public void ShowUnitModifier(UnitModifier unitModifier)
		{
			propertyIcon.sprite = GameController.UIAtlasController.GetUnitModifierSprite(unitModifier.ModifierData.icon);
			// Only the icon object is hidden here; the description still shows.
			propertyIcon.gameObject.SetActive(propertyIcon.sprite != null);
			propertyDescription.text = unitModifier.Description;
		}

		public void ShowReflectDamage(float amount)
		{
			propertyIcon.sprite = GameController.UIAtlasController.GetEffectPropertySprite("reflect-damage");
			propertyIcon.gameObject.SetActive(propertyIcon.sprite != null);
			// The amount is cast to int for the format slot, which drops any fraction: 12.9 shows
			// as 12.
			propertyDescription.text = string.Format(Game.GetUIString("effectPanelReflectDamage"), (int)amount);
		}

		public void ShowAbsorbDamage(float amount)
		{
			propertyIcon.sprite = GameController.UIAtlasController.GetEffectPropertySprite("absorb-damage");
			propertyIcon.gameObject.SetActive(propertyIcon.sprite != null);
			propertyDescription.text = string.Format(Game.GetUIString("effectPanelAbsorbDamage"), (int)amount);
		}

		public void ShowOverwatch(string powerID)
		{
			Power power = Game.GetPower(powerID);
			// An unknown power ID returns without touching the row, so the icon and text from its
			// last use stay in place.
			if (power == null) return;

			propertyIcon.sprite = GameController.UIAtlasController.GetEffectPropertySprite("overwatch");
			propertyIcon.gameObject.SetActive(propertyIcon.sprite != null);
			propertyDescription.text = string.Format(Game.GetUIString("effectPanelOverwatch"), power.Name);
		}

		public void ShowReturnFire(string powerID)
		{
			Power power = Game.GetPower(powerID);
			if (power == null) return;

			propertyIcon.sprite = GameController.UIAtlasController.GetEffectPropertySprite("return-fire");
			propertyIcon.gameObject.SetActive(propertyIcon.sprite != null);
			propertyDescription.text = string.Format(Game.GetUIString("effectPanelOverwatch"), power.Name);
		}
	}
}
