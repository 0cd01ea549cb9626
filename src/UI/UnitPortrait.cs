/*
 * Shows a unit's portrait on a UI Graphic and recolours it through a per-instance material built
 * in the IMaterialModifier hook. The SetPortrait overloads for adversaries, unit IDs, units and
 * results info resolve a palette into pendingColourPalette, hide the graphic and request the unit
 * asset. OnUnitAssetLoaded then picks the portrait sprite that best fits the graphic's width,
 * stores its colour map and palette, and shows the graphic again. Level-up portraits are loaded
 * straight from Resources instead. Every change marks the material dirty, so GetModifiedMaterial
 * replaces its previous copy with one carrying the current sprite, colour map and palette.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Adversary;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	public class UnitPortrait : GameMonoBehaviour, IMaterialModifier
	{
		private const string MAIN_TEX_COORDS = "_MainTex_Coords";
		private const string COLOR_MAP_TEX = "_ColorMapTex";
		private const string COLOR_MAP_TEX_COORDS = "_ColorMapTex_Coords";
		private const string COLOR_PALETTE_TEX = "_ColorPaletteTex";
		private const string COLOR_PALETTE_SIZE = "_ColorPaletteSize";

		private const string UNIT_PORTRAIT_MATERIAL = "Assets/_StarRenegadesRebelWars/Graphics/Materials/UnitPortrait.mat";

		[SerializeField]
		private Sprite colorMap = default;

		[SerializeField]
		private Texture2D colorPalette = default;

		private Graphic targetGraphic = default;

		private Material materialInstance = default;

		private Image targetImage = default;

		/// <summary>
		/// Palette chosen by a load request and held until OnUnitAssetLoaded applies it. A later
		/// request overwrites it.
		/// </summary>
		private Texture2D pendingColourPalette = default;
		/// <summary>
		/// Cached from this GameObject on first use. It is null when the object has no Graphic.
		/// </summary>
		public Graphic TargetGraphic
		{
			get
			{
				if (targetGraphic == null)
				{
					targetGraphic = GetComponent<Graphic>();
				}
				return targetGraphic;
			}
		}
		public Image TargetImage
		{
			get
			{
				if (targetImage == null)
				{
					targetImage = GetComponent<Image>();
				}
				return targetImage;
			}
		}
		public bool IsLevelUpPortraitSet { get; private set; }

		public bool IsPortraitSet { get; private set; }

		/// <summary>
		/// Uses the squad's adversary unit when there is one. Otherwise it builds the portrait from
		/// the adversary data's unit class and palette.
		/// </summary>
		public void SetPortrait(IAdversary adversary, Squad adversarySquad = null)
		{
			if (adversarySquad == null)
			{
				adversarySquad = adversary.GetCurrentSquad(false);
			}
			if (adversarySquad?.AdversaryUnit != null)
			{
				SetPortrait(adversarySquad.AdversaryUnit, null);
			}
			else
			{
				UnitClassData unitClassData = Game.GetUnitClassData(adversary.AdversaryData.unitClass);
				pendingColourPalette = Game.GetColorPalette(adversary.AdversaryData.colorPalette);

				// Kept hidden until OnUnitAssetLoaded sets the new sprite and enables it again.
				TargetGraphic.enabled = false;

				UnitAssetLoader.Load(gameObject, unitClassData.sprite, OnUnitAssetLoaded, default(UnitAssetLoader.SubAsset));
			}
		}

		public void SetPortrait(string unitID, string colorPaletteID = null)
		{
			var unitClassData = Game.GetUnitClassDataForUnit(unitID);
			// A null or empty colorPaletteID falls back to the unit's own palette.
			pendingColourPalette = string.IsNullOrEmpty(colorPaletteID) ? Game.GetColorPaletteForUnit(unitID) : Game.GetColorPalette(colorPaletteID);

			TargetGraphic.enabled = false;

			UnitAssetLoader.Load(gameObject, unitClassData.sprite, OnUnitAssetLoaded, default(UnitAssetLoader.SubAsset));
		}

		public void SetPortrait(Unit unit, string colorPaletteID = null)
		{
			pendingColourPalette = string.IsNullOrEmpty(colorPaletteID) ? Game.GetColorPaletteForUnit(unit) : Game.GetColorPalette(colorPaletteID);

			TargetGraphic.enabled = false;

			UnitAssetLoader.Load(gameObject, unit.UnitClassData.sprite, OnUnitAssetLoaded, default(UnitAssetLoader.SubAsset));
		}

		public void SetPortrait(UnitAsset unitAsset, Texture2D colorPalette)
		{
			if (unitAsset == null)
			{
				return;
			}

			// Width stays 0 when there is no Graphic, and GetBestMatchPortrait receives that as
			// the target size.
			float width = 0;
			if (TargetGraphic != null)
			{
				width = TargetGraphic.rectTransform.rect.width;
			}
			unitAsset.GetBestMatchPortrait(width, out var bestPortraitMatch, out Sprite cachedColorMap);

			if (TargetImage != null)
			{
				TargetImage.sprite = bestPortraitMatch;
			}
			IsPortraitSet = bestPortraitMatch != null;

			this.colorMap = cachedColorMap;
			this.colorPalette = colorPalette;

			RefreshGraphic();
		}
		public void SetPortrait(GameResults.UnitInfo unitInfo)
		{
			SetPortrait(unitInfo.unitID, unitInfo.colorPalette);
		}
		
		public void SetPortrait(GameResults.AdversaryInfo adversaryInfo)
		{
			SetPortrait(adversaryInfo.unitID, adversaryInfo.colorPalette);

		}

		public void SetLevelUpPortrait(string unitID)
		{
			var unitClassData = Game.GetUnitClassDataForUnit(unitID);
			var colorPalette = Game.GetColorPaletteForUnit(unitID);

			SetLevelUpPortrait(unitClassData.sprite, colorPalette);
		}

		public void SetLevelUpPortrait(Unit unit)
		{
			var colorPalette = Game.GetColorPaletteForUnit(unit);

			SetLevelUpPortrait(unit.UnitClassData.sprite, colorPalette);
		}

		/// <summary>
		/// Loads the sprite and a sibling sprite whose name ends in "_ColorMap" from the level-up
		/// Resources folder. The colour map is loaded even when there is no Image to show the
		/// sprite.
		/// </summary>
		public void SetLevelUpPortrait(string name, Texture2D colorPalette)
		{
			if (TargetImage != null)
			{
				Sprite directBasegame = Resources.Load<Sprite>(Path.Combine(UIResourcePaths.PORTRAIT_LEVELUP, name));
				TargetImage.sprite = directBasegame;
				IsLevelUpPortraitSet = directBasegame != null;
			}

			var cachedColorMap = Resources.Load<Sprite>(Path.Combine(UIResourcePaths.PORTRAIT_LEVELUP, name + "_ColorMap"));
			colorMap = cachedColorMap;
			this.colorPalette = colorPalette;

			RefreshGraphic();
		}

		/// <summary>
		/// Clears only the sprite and the flags. The colour map, palette and material instance stay
		/// as they are.
		/// </summary>
		public void ClearPortrait()
		{
			if (TargetImage != null)
			{
				TargetImage.sprite = null;
				IsPortraitSet = false;
				IsLevelUpPortraitSet = false;
			}
		}

		/// <summary>
		/// Runs when the Graphic rebuilds its material. The previous copy is destroyed first, so
		/// this component holds at most one copy. An inactive or disabled component returns the
		/// base material unchanged.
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

			// Properties the base material lacks are skipped with a warning instead of being set.
			SetMaterialProperty(baseMaterial, MAIN_TEX_COORDS, TargetImage.sprite.Coords());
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

		/// <summary>
		/// In the editor the copy is destroyed immediately, and in a player it is destroyed with
		/// Destroy. The field is cleared in both cases.
		/// </summary>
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
		/// Dirtying the material makes the Graphic call GetModifiedMaterial again with the current
		/// sprite and textures.
		/// </summary>
		private void RefreshGraphic()
		{
			if (TargetGraphic != null)
			{
				TargetGraphic.SetMaterialDirty();
			}
		}

		private void OnUnitAssetLoaded(UnitAsset unitAsset)
		{
			SetPortrait(unitAsset, pendingColourPalette);
			TargetGraphic.enabled = true;
		}

		private void OnEnable()
		{
			RefreshGraphic();
		}

		/// <summary>
		/// After the copy is destroyed, dirtying the graphic lets it fall back to the base
		/// material, which GetModifiedMaterial returns while disabled.
		/// </summary>
		private void OnDisable()
		{
			ClearCachedMaterial();
			RefreshGraphic();
		}
	}
}
