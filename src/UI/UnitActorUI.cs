/*
 * Plays a unit's sprite animations on a UI Image through its own copy of the material, so colour
 * map and palette textures can differ per instance. A load call records the target animation and
 * palette and pauses playback, and UnitAssetLoader hands the asset to SetUnitAsset. SetUnitAsset
 * picks the idle, map idle or map travel clip, resets timing and raises OnDataLoaded. Update then
 * advances time each frame and picks the frame as time times fps modulo the frame count. It swaps
 * in the matching colour map only when a palette is set, and pushes the sprite and texture
 * coordinates to the material copy.
 */
using DG.Tweening;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	public partial class UnitActorUI : AnimatingPanel
	{
		[Header("Unit Actor UI")]
		[SerializeField]
		private Transform cachedSpriteTransform = default;
		
		[SerializeField]
		private Image image = default;
		
		[SerializeField]
		private RectTransformAntiCanvasScaler antiCanvasScaler = default;
		
		[Space(8)]
		[SerializeField]
		private Sprite colorMap = default;
		
		[SerializeField]
		private Texture2D colorPalette = default;
		
		private UnitAsset unitAsset = default;
		private string unitID = default;

		private Material materialCopy = default;

		private SpriteAnimationAsset currentAnimation = default;
		private SpriteAnimationAsset idleAnimation = default;
		private SpriteAnimationAsset mapIdleAnimation = default;
		private SpriteAnimationAsset mapTravelAnimation = default;

		private Vector2 currentPivot = default;
		private int currentAnimationFrameCount = default;
		private float currentAnimationTime = default;
		private float currentAnimationFPS = default;

		private bool doPause = default;

		public UnitAsset UnitAsset => unitAsset;
		public string UnitID => unitID;
		public Unit Unit { get; private set; }

		public TargetAnimation CurrentTargetAnimation { get; private set; }

		/// <summary>
		/// Starts with an empty handler so it can be invoked without a null check. SetUnitAsset
		/// raises it with true even when the asset passed in is null.
		/// </summary>
		public event Action<bool> OnDataLoaded = (success) =>
		{
			// Default Empty
		};

		protected override void Init()
		{
			// Make a copy of the material because we want to use our own textures after
			materialCopy = Instantiate(image.material);
			image.material = materialCopy;

			base.Init();
		}

		/// <summary>
		/// Loading by sprite name alone clears Unit and the palette, so frames render without any
		/// colour map until a unit-based load supplies a palette.
		/// </summary>
		public void LoadUnitAsset(string unitClassDataSprite, TargetAnimation startingAnimation = TargetAnimation.Idle, UnitAssetLoader.SubAsset subAsset = UnitAssetLoader.SubAsset.Map)
		{
			if (!isInitialized)
			{
				Init();
			}

			if (string.IsNullOrEmpty(unitClassDataSprite))
			{
				return;
			}

			Unit = null;

			// Pausing stops Update from stepping the old clip until SetUnitAsset applies the
			// chosen starting animation.
			PauseCurrentAnimation();
			CurrentTargetAnimation = startingAnimation;

			colorPalette = null;

			UnitAssetLoader.Load(gameObject, unitClassDataSprite, SetUnitAsset, subAsset);
		}

		public void LoadUnitAsset(Unit unit, TargetAnimation startingAnimation = TargetAnimation.Idle, UnitAssetLoader.SubAsset subAsset = UnitAssetLoader.SubAsset.Map)
		{
			if (!isInitialized)
			{
				Init();
			}

			// A null unit returns after initialization without touching Unit, the palette or
			// playback.
			if (unit == null) 
			{ 
				return; 
			} 
			Unit = unit;

			PauseCurrentAnimation();
			CurrentTargetAnimation = startingAnimation;

			colorPalette = Game.GetColorPaletteForUnit(Unit);

			UnitAssetLoader.Load(gameObject, unit.UnitClassData.sprite, SetUnitAsset, subAsset);
		}

		public void SetUnitAsset(UnitAsset asset)
		{
			if (!isInitialized)
			{
				Init();
			}

			PauseCurrentAnimation();

			unitAsset = asset;

			// A null asset keeps the previous clips and the pause, and Update returns early
			// because unitAsset is null.
			if (unitAsset != null)
			{
				idleAnimation = unitAsset.idleSpriteAnimation;
				mapIdleAnimation = unitAsset.mapIdleSpriteAnimation;
				mapTravelAnimation = unitAsset.mapTravelSpriteAnimation;

				ResetStateForCurrentAnimation();
			}

			OnDataLoaded(true);
		}

		public void PlayAnimation(TargetAnimation animation)
		{
			CurrentTargetAnimation = animation;

			ResetStateForCurrentAnimation();
		}

		/// <summary>
		/// Custom keeps the asset passed here, because the default branch of
		/// ResetStateForCurrentAnimation leaves currentAnimation unchanged.
		/// </summary>
		public void PlayAnimation(SpriteAnimationAsset animation)
		{
			currentAnimation = animation;

			CurrentTargetAnimation = TargetAnimation.Custom;

			ResetStateForCurrentAnimation();
		}

		public void PauseCurrentAnimation()
		{
			doPause = true;
		}

		public void SetColour(Color colour)
		{
			image.color = colour;
		}

		/// <summary>
		/// Maps the target to a clip and hides the image when there is none. Otherwise it shows the
		/// first frame at native size, passes that size to the anti canvas scaler, restarts time
		/// and unpauses. For example, None disables the image and leaves doPause as it was.
		/// </summary>
		private void ResetStateForCurrentAnimation()
		{
			switch (CurrentTargetAnimation)
			{
				case TargetAnimation.Idle:
					currentAnimation = idleAnimation;
					break;

				case TargetAnimation.MapIdle:
					currentAnimation = mapIdleAnimation;
					break;

				case TargetAnimation.MapTravel:
					currentAnimation = mapTravelAnimation;
					break;

				case TargetAnimation.None:
					currentAnimation = null;
					break;

				default:
					break;
			}

			image.enabled = (currentAnimation != null);
			if (currentAnimation != null)
			{
				currentAnimationFrameCount = currentAnimation.frames.Count;
				currentAnimationFPS = currentAnimation.fps;
				currentAnimationTime = 0;

				image.sprite = currentAnimation.frames[0];
				image.SetNativeSize();

				if (antiCanvasScaler != null)
				{
					antiCanvasScaler.SetNewBaseSizeDelta(new Vector2(image.sprite.rect.size.x, image.sprite.rect.size.y));
				}

				doPause = false;
			}
		}

		/// <summary>
		/// Offsets the sprite transform by half the sprite size scaled by the pivot. For example, a
		/// 64x32 sprite with pivot (1, 0) moves to (-32, 0, 0).
		/// </summary>
		private void SetPivot(Vector2 pivot)
		{
			currentPivot = pivot;

			if (image.sprite != null)
			{
				var rect = image.sprite.rect;
				cachedSpriteTransform.localPosition = -new Vector3(rect.width * currentPivot.x * .5f, rect.height * currentPivot.y * .5f, 0);
			}
		}

		/// <summary>
		/// Writes the current frame's atlas coordinates, the colour map and the palette to the
		/// material copy, with the black texture standing in for a missing map or palette. The
		/// palette size is fixed at 16.
		/// </summary>
		private void UpdateMaterialProperties()
		{
			materialCopy.SetVector("_MainTex_Coords", image.sprite.Coords());

			materialCopy.SetTexture("_ColorMapTex", colorMap != null ? colorMap.texture : Texture2D.blackTexture);
			materialCopy.SetVector("_ColorMapTex_Coords", colorMap.Coords());

			materialCopy.SetTexture("_ColorPaletteTex", colorPalette != null ? colorPalette : Texture2D.blackTexture);
			materialCopy.SetFloat("_ColorPaletteSize", 16);
		}

		private void Update()
		{
			if (!isInitialized)
			{
				Init();
			}

			if (unitAsset == null)
			{
				return;
			}

			if (!doPause && currentAnimation != null)
			{
				// Example: 0.5 s at 12 fps over 4 frames gives (int)(6 % 4) = 2.
				int currentIndex = (int)((currentAnimationTime * currentAnimationFPS) % currentAnimationFrameCount);
				image.sprite = currentAnimation.frames[currentIndex];

				// A colour map is used only when a palette exists and the clip has a map for this
				// index. Otherwise the map is cleared, so the material receives the black texture.
				if (colorPalette != null
					&& (currentIndex >= 0) && (currentIndex < currentAnimation.colorMaps.Count))
				{
					colorMap = currentAnimation.colorMaps[currentIndex];
				}
				else
				{
					colorMap = null;
				}

				UpdateMaterialProperties();

				// Time is added after drawing, so the first update after a reset shows frame 0.
				currentAnimationTime += Time.deltaTime;
			}
		}


		private void OnDestroy()
		{
			if (materialCopy != null)
			{ 
				// If we made a copy of the material, destroy it to help prevent
				// memory leaks with and memory management consoles (WiiU, 3DS)
				Destroy(materialCopy);
			}
		}

		public enum TargetAnimation
		{
			None,
			Idle,
			MapIdle,
			MapTravel,
			/// <summary>
			/// Marks a clip set directly through PlayAnimation(SpriteAnimationAsset).
			/// </summary>
			Custom
		}
	}
}
