/*
 * Animates a UI Image from a sprite animation asset and recolours it with a colour map and palette
 * through a per-instance material. SetSpriteAnimation stores the clip and palette, resets time and
 * shows frame 0. Update then picks each frame from elapsed time and fps. SetFrame swaps the sprite
 * and its matching colour map and marks the image's material dirty, so GetModifiedMaterial
 * rebuilds the copy with the new coordinates and textures. Disabling the component destroys the
 * copy.
 */
using Peltetix.SRRW.Data;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	public class UnitUISpriteAnimation : GameMonoBehaviour, IMaterialModifier
	{
		private const string MAIN_TEX_COORDS = "_MainTex_Coords";
		private const string COLOR_MAP_TEX = "_ColorMapTex";
		private const string COLOR_MAP_TEX_COORDS = "_ColorMapTex_Coords";
		private const string COLOR_PALETTE_TEX = "_ColorPaletteTex";
		private const string COLOR_PALETTE_SIZE = "_ColorPaletteSize";

		[SerializeField]
		private Image image = default;

		[SerializeField] 
		private Sprite colorMap;
		
		[SerializeField] 
		private Texture2D colorPalette;

		private Material materialInstance = default;

		private SpriteAnimationAsset spriteAnimation = default;

		private float currentAnimationTime = default;
		/// <summary>
		/// Set when a clip is assigned. Update skips clips with zero frames, so it never takes a
		/// modulo by zero.
		/// </summary>
		private int currentAnimationFrameCount = default;

		public void SetSpriteAnimation(SpriteAnimationAsset spriteAnimation, Texture2D colorPalette)
		{
			this.spriteAnimation = spriteAnimation;
			this.colorPalette = colorPalette;

			if (this.spriteAnimation != null)
			{
				currentAnimationFrameCount = this.spriteAnimation.frames.Count;
				currentAnimationTime = 0;
			}

			RefreshSpriteRenderer();		
		}

		/// <summary>
		/// Also drops the palette and blanks the image. The frame count is left as it was, but
		/// Update stops because the clip is null.
		/// </summary>
		public void ClearSpriteAnimation()
		{
			spriteAnimation = null;
			colorPalette = null;

			RefreshSpriteRenderer();
		}
        
		
        /// <summary>
        /// Runs each time the image's material is dirtied. The previous copy is destroyed first,
        /// and a disabled component gets the base material back.
        /// </summary>
        public Material GetModifiedMaterial(Material baseMaterial)
        {
	        ClearCachedMaterial();

	        if (!isActiveAndEnabled)
	        {
		        return baseMaterial;
	        }

	        // create new material based on source UI Atlas material
	        materialInstance = new Material(baseMaterial)
	        {
		        name = $"UnitPortrait ({baseMaterial.name})",
		        hideFlags = HideFlags.DontSave | HideFlags.HideInHierarchy,
	        };

	        SetMaterialProperty(baseMaterial, MAIN_TEX_COORDS, image.sprite.Coords());
	        // A missing colour map or palette is replaced by the black texture, and the palette
	        // size is fixed at 16.
	        SetMaterialProperty(baseMaterial, COLOR_MAP_TEX, colorMap != null ? colorMap.texture : Texture2D.blackTexture);
	        SetMaterialProperty(baseMaterial, COLOR_MAP_TEX_COORDS, colorMap.Coords());
	        SetMaterialProperty(baseMaterial, COLOR_PALETTE_TEX, colorPalette != null ? colorPalette : Texture2D.blackTexture);
	        SetMaterialProperty(baseMaterial, COLOR_PALETTE_SIZE, 16);
			

	        return materialInstance;
        }
        
        private void SetMaterialProperty(Material baseMaterial, string property, Texture2D value)
        {
	        if (materialInstance.HasProperty(property))
	        {
		        materialInstance.SetTexture(property, value);
	        }
	        else
	        {
		        Debug.LogWarning(
			        "Material " + baseMaterial + " doesn't have " + property + " property!"
			        , baseMaterial);
	        }
        }

        private void SetMaterialProperty(Material baseMaterial, string property, float value)
        {
	        if (materialInstance.HasProperty(property))
	        {
		        materialInstance.SetFloat(property, value);
	        }
	        else
	        {
		        Debug.LogWarning(
			        "Material " + baseMaterial + " doesn't have " + property + " property!"
			        , baseMaterial);
	        }
        }

        private void SetMaterialProperty(Material baseMaterial, string property, Vector4 value)
        {
	        if (materialInstance.HasProperty(property))
	        {
		        materialInstance.SetVector(property, value);
	        }
	        else
	        {
		        Debug.LogWarning(
			        "Material " + baseMaterial + " doesn't have " + property + " property!"
			        , baseMaterial);
	        }
        }

        private void ClearCachedMaterial()
        {
	        if (materialInstance != null)
	        {
		        if (Application.isEditor)
		        {
			        DestroyImmediate(materialInstance);
		        }
		        else
		        {
			        Destroy(materialInstance);
		        }
	        }
	        materialInstance = null;
        }

        /// <summary>
        /// Shows frame 0 of a clip that has frames, and clears the sprite otherwise.
        /// </summary>
        private void RefreshSpriteRenderer()
		{
			if (spriteAnimation != null && spriteAnimation.frames.Count > 0)
			{
				SetFrame(0);
			}
			else
			{
				image.sprite = null;
			}
		}

		private void SetFrame(int frame)
		{
			image.sprite = spriteAnimation.frames[frame];

			// The colour map is used only when a palette exists and the clip has a map for this
			// frame. For example, with 4 frames but 2 colour maps, frames 2 and 3 get none.
			if (colorPalette != null && frame < spriteAnimation.colorMaps.Count)
			{
				colorMap = spriteAnimation.colorMaps[frame];
			}
			else
			{
				colorMap = null;
			}

			SetDirty();
		}

		private void SetDirty()
        {
	        image.SetMaterialDirty();
		}

		private void OnEnable()
		{
			SetDirty();
		}

		private void OnDisable()
		{
			// After the copy is destroyed, dirtying the image lets it fall back to its base
			// material.
			ClearCachedMaterial();
			SetDirty();
		}

		private void Update()
		{
			if (spriteAnimation != null && currentAnimationFrameCount > 0)
			{
				// Example: 1.25 s at 8 fps over 6 frames gives (int)(10 % 6) = 4.
				int currentIndex = (int)((currentAnimationTime * spriteAnimation.fps) % currentAnimationFrameCount);
				SetFrame(currentIndex);

				currentAnimationTime += Time.deltaTime;
			}
		}

		/// <summary>
		/// Runs in the editor when serialized values change. It finds a child Image if none is
		/// assigned and previews frame 0 of the current clip.
		/// </summary>
		private void OnValidate()
		{
			if (image == null)
			{
				image = GetComponentInChildren<Image>();
			}

			RefreshSpriteRenderer();
		}
	}
}
