/*
 * Plays a unit's emotion animation through a UnitUISpriteAnimation. SetAnimation stores the unit,
 * palette and emotion, activates the object, and requests the unit asset. It clears the old
 * animation only when the unit class sprite changes. OnUnitAssetLoaded plays the emotion's clip
 * with the palette and offsets the component by the clip anchor. If the emotion is missing or has
 * no frames, it logs a warning and deactivates the object.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	public class UnitPortraitAnimationController : GameMonoBehaviour
	{
		[SerializeField]
		private UnitUISpriteAnimation spriteAnimationComponent;

		private string unitAssetName;
		private Texture2D colorPalette;

		private string emotion;

		public string UnitID { get; private set; }

		public void SetAnimation(Unit unit, string emotion)
		{
			SetAnimation(unit.UnitData.id, Game.GetColorPaletteForUnit(unit), emotion);
		}

		public void SetAnimation(string unitID, string emotion)
		{
			SetAnimation(unitID, Game.GetColorPaletteForUnit(unitID), emotion);
		}

		private void SetAnimation(string unitID, Texture2D colorPalette, string emotion)
		{
			this.UnitID = unitID;
			this.colorPalette = colorPalette;
			this.emotion = emotion;

			gameObject.SetActive(true);

			var unitClassData = Game.GetUnitClassDataForUnit(unitID);
			// With the same sprite name the current animation stays visible while the asset loads
			// again.
			if (unitAssetName != unitClassData.sprite)
			{
				unitAssetName = unitClassData.sprite;

				spriteAnimationComponent.ClearSpriteAnimation();
			}

			UnitAssetLoader.Load(spriteAnimationComponent.gameObject, unitAssetName, OnUnitAssetLoaded, default(UnitAssetLoader.SubAsset));
		}

		private void OnUnitAssetLoaded(UnitAsset unitAsset)
		{
			if (!string.IsNullOrEmpty(emotion) && unitAsset.emotionAnimationMapping.ContainsKey(emotion) && unitAsset.emotionAnimationMapping[emotion].spriteAnimation.frames.Count > 0)
			{
				var animation = unitAsset.emotionAnimationMapping[emotion].spriteAnimation;
				spriteAnimationComponent.SetSpriteAnimation(animation, colorPalette);

				Rect frameRect = animation.frames[0].rect;
				// For example, a 100x80 first frame with anchor (1, 0) places the component at
				// (-50, 0, 0).
				spriteAnimationComponent.transform.localPosition = new Vector3(frameRect.width * -animation.anchor.x * .5f, frameRect.height * -animation.anchor.y * .5f, 0);
			}
			else
			{
				Debug.LogWarning(emotion + " not found in " + unitAsset.name + "'s emotion animations!");
				gameObject.SetActive(false);
			}
		}
	}
}
