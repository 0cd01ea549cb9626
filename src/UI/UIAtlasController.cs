/*
 * Looks up UI sprites by name in serialized sprite atlases. Most getters read the general atlas,
 * planet and map sprites come from the mission select atlas, equipment sprites from the equipment
 * atlas, and damage vignettes from the combat atlas. Input prompt sprites come from the keyboard
 * atlas, from the platform input atlas whose tag matches the requested name, or otherwise from the
 * XInput atlas, and keyboard key names are rewritten first. Damage ratios map to a severity
 * through per-type thresholds, and power targeting and execution time map to fixed sprite names.
 */
using System.Collections.Generic;
using System.Text;
using Peltetix.SRRW.Engine;
using UnityEngine;
using UnityEngine.U2D;

namespace Peltetix.SRRW.UI
{
	public class UIAtlasController : MonoBehaviour
	{
		/// <summary>
		/// This shared atlas backs most of the getters below, which differ only in name.
		/// </summary>
		[SerializeField] private SpriteAtlas general = null;
		[SerializeField] private SpriteAtlas combat = null;
		[SerializeField] private SpriteAtlas equipment = null;
		[SerializeField] private SpriteAtlas missionSelect = null;

		/// <summary>
		/// These atlases are searched by comparing each atlas's tag to the requested atlas name.
		/// </summary>
		[SerializeField] private List<SpriteAtlas> platformInputAtlases = new List<SpriteAtlas>();
		[SerializeField] private SpriteAtlas keyboardInputAtlas = null;
		/// <summary>
		/// Used when no platform atlas tag matches the requested atlas name.
		/// </summary>
		[SerializeField] private SpriteAtlas xInputAtlas = null;

		//Damage Severity Threshold Values (based on % of total value)
		public const float HIGH_HEALTH_DAMAGE_THRESHOLD = 0.50f;
		public const float MED_HEALTH_DAMAGE_THRESHOLD = 0.15f;
		public const float LOW_HEALTH_DAMAGE_THRESHOLD = 0.01f;

		public const float HIGH_SHIELD_DAMAGE_THRESHOLD = 0.50f;
		public const float MED_SHIELD_DAMAGE_THRESHOLD = 0.15f;
		public const float LOW_SHIELD_DAMAGE_THRESHOLD = 0.01f;

		public const float HIGH_ARMOR_DAMAGE_THRESHOLD = 0.50f;
		public const float MED_ARMOR_DAMAGE_THRESHOLD = 0.15f;
		public const float LOW_ARMOR_DAMAGE_THRESHOLD = 0.01f;

		public const float HIGH_ENERGY_DAMAGE_THRESHOLD = 0.50f;
		public const float MED_ENERGY_DAMAGE_THRESHOLD = 0.15f;
		public const float LOW_ENERGY_DAMAGE_THRESHOLD = 0.01f;

		public enum DamageType
		{
			Shield,
			Health,
			Armor,
			Energy
		}
		public enum DamageSeverity
		{
			Zero,
			Low,
			Med,
			High
		}


		public Sprite GetPowerCategorySprite(string spriteName)
		{
			return general.GetSprite(spriteName);
		}

		public Sprite GetEffectCategorySprite(string spriteName)
		{
			return general.GetSprite(spriteName);
		}

		public Sprite GetEffectPropertySprite(string spriteName)
		{
			return general.GetSprite(spriteName);
		}

		public Sprite GetVulnerabilitySprite(string spriteName)
		{
			return general.GetSprite(spriteName);
		}

		public Sprite GetHeroPerkSprite(string spriteName)
		{
			return general.GetSprite(spriteName);
		}

		public Sprite GetHeroPerkDescriptiveSprite(string spriteName)
		{
			return general.GetSprite(spriteName);
		}

		public Sprite GetElementalSprite(string spriteName)
		{
			return general.GetSprite(spriteName);
		}

		public Sprite GetUnitModifierSprite(string spriteName)
		{
			return general.GetSprite(spriteName);
		}

		public Sprite GetEquipmentSlotSprite(string spriteName)
		{
			return general.GetSprite(spriteName);
		}

		public Sprite GetEquipmentSlotHighlightSprite(string equipmentSlotSpriteID)
		{
			// The highlight sprite name is the slot sprite ID with "_glow" appended, so "X" looks
			// up "X_glow".
			return general.GetSprite(equipmentSlotSpriteID + "_glow");
		}

		public Sprite GetResourceSprite(string spriteName)
		{
			return general.GetSprite(spriteName);
		}

		public Sprite GetTraitSprite(string spriteName)
		{
			return general.GetSprite(spriteName);
		}

		public Sprite GetEnergySprite(string spriteName)
		{
			return general.GetSprite(spriteName);
		}

		public Sprite GetCombatTargetSprite(UnitPower power)
		{
			// Area powers (AOE or OtherAOE) are checked first, so an ally area power gets the
			// group icon, not the single ally icon.
			if (power.Hostility == Power.PowerHostility.Ally && (power.Target == Power.PowerTarget.AOE || power.Target == Power.PowerTarget.OtherAOE))
			{
				return GetGeneralAtlasSprite("group_ally");
			}
			if (power.Hostility == Power.PowerHostility.Enemy && (power.Target == Power.PowerTarget.AOE || power.Target == Power.PowerTarget.OtherAOE))
			{
				return GetGeneralAtlasSprite("group_enemy");
			}

			// Any remaining ally power gets the single ally icon, and so does any self-targeted
			// power, even an enemy one.
			if (power.Hostility == Power.PowerHostility.Ally || power.Target == Power.PowerTarget.Self)
			{
				return GetGeneralAtlasSprite("single_ally");
			}
			// Enemy powers with Any range get the range icon. Everything else, including a
			// hostility that is neither ally nor enemy and is not self-targeted, falls through to
			// single enemy.
			if (power.Hostility == Power.PowerHostility.Enemy && power.Range == Power.PowerRange.Any)
			{
				return GetGeneralAtlasSprite("range_target");
			}
			return GetGeneralAtlasSprite("single_enemy");
		}

		public Sprite GetPowerExecutionTimeSprite(string spriteName)
		{
			return general.GetSprite(spriteName);
		}

		public Sprite GetPowerExecutionTimeSprite(int time)
		{
			// Each band is an inclusive upper bound: 1 or less is Instant, 2-10 VeryFast, 11-20
			// Fast, 21-35 Normal, 36-49 Slow, and 50 or more VerySlow; for example, 20 gives Fast
			// and 21 gives Normal.
			if (time <= 1) { return GetPowerExecutionTimeSprite("Instant"); }
			if (time <= 10) { return GetPowerExecutionTimeSprite("VeryFast"); }
			else if (time <= 20) { return GetPowerExecutionTimeSprite("Fast"); }
			else if (time <= 35) { return GetPowerExecutionTimeSprite("Normal"); }
			else if (time <= 49) { return GetPowerExecutionTimeSprite("Slow"); }
			else { return GetPowerExecutionTimeSprite("VerySlow"); }
		}

		public Sprite GetPowerSprite(string spriteName)
		{
			return general.GetSprite(spriteName);
		}

		public Sprite GetPlanetSprite(string spriteName)
		{
			return missionSelect.GetSprite(spriteName);
		}

		public Sprite GetMapSprite(string spriteName)
		{
			return missionSelect.GetSprite(spriteName);
		}

		public Sprite GetEquipmentSprite(string spriteName)
		{
			return equipment.GetSprite(spriteName);
		}

		public Sprite GetMetaUnlockSprite(string spriteName)
		{
			return general.GetSprite(spriteName);
		}

		public Sprite GetGeneralAtlasSprite(string spriteName)
		{
			return general.GetSprite(spriteName);
		}

		public Sprite GetInputSprite(string atlasName, string spriteName)
		{

			// Keyboard names are rewritten before the lookup: single symbol characters become word
			// names, and the command keys may get a Mac suffix.
			if (atlasName.Equals("Keyboard"))
			{
				if (IsSpriteNameProhibitedFileName(spriteName)) { FixSpriteNameForKeyboard(ref spriteName); }

				if (IsSpriteNamePlatformDependent(spriteName)) { FixSpriteNameForPlatform(ref spriteName); }

				return keyboardInputAtlas.GetSprite(spriteName);
			}

			// The first platform atlas whose tag equals the atlas name is returned, even if it
			// lacks the requested sprite.
			for (int index = 0, count = platformInputAtlases.Count; index < count; index++)
			{
				if (platformInputAtlases[index].tag.Equals(atlasName))
				{
					return platformInputAtlases[index].GetSprite(spriteName);
				}
			}

			// If we've reached this point, we don't have an atlas for current input device
			return xInputAtlas.GetSprite(spriteName);
		}

		public DamageSeverity GetDamageSeverity(float damageRatio, DamageType damageType)
		{
			// A type outside the four cases below stays Zero.
			DamageSeverity severity = DamageSeverity.Zero;

			switch (damageType)
			{
				case DamageType.Health:
					// Thresholds are checked from the highest down with >=, so a ratio of 0.5 is
					// High, 0.15 is Med, 0.01 is Low and 0.005 is Zero.
					severity =	damageRatio >= HIGH_HEALTH_DAMAGE_THRESHOLD ? DamageSeverity.High :
								damageRatio >= MED_HEALTH_DAMAGE_THRESHOLD ? DamageSeverity.Med :
								damageRatio >= LOW_HEALTH_DAMAGE_THRESHOLD ? DamageSeverity.Low :
								DamageSeverity.Zero;
					break;
				case DamageType.Shield:
					severity =	damageRatio >= HIGH_SHIELD_DAMAGE_THRESHOLD ? DamageSeverity.High :
								damageRatio >= MED_SHIELD_DAMAGE_THRESHOLD ? DamageSeverity.Med :
								damageRatio >= LOW_SHIELD_DAMAGE_THRESHOLD ? DamageSeverity.Low :
								DamageSeverity.Zero;
					break;
				case DamageType.Armor:
					severity =	damageRatio >= HIGH_ARMOR_DAMAGE_THRESHOLD ? DamageSeverity.High :
								damageRatio >= MED_ARMOR_DAMAGE_THRESHOLD ? DamageSeverity.Med :
								damageRatio >= LOW_ARMOR_DAMAGE_THRESHOLD ? DamageSeverity.Low :
								DamageSeverity.Zero;
					break;
				case DamageType.Energy:
					severity =	damageRatio >= HIGH_ENERGY_DAMAGE_THRESHOLD ? DamageSeverity.High :
								damageRatio >= MED_ENERGY_DAMAGE_THRESHOLD ? DamageSeverity.Med :
								damageRatio >= LOW_ENERGY_DAMAGE_THRESHOLD ? DamageSeverity.Low :
								DamageSeverity.Zero;
					break;
			}

			return severity;
		}

		public Sprite GetDamageVignetteSprite(bool isLeftSide, DamageType type, DamageSeverity severity, bool isInterstitial)
		{
			// Zero severity has no vignette sprite, so this returns null.
			if (severity == DamageSeverity.Zero) { return null; }

			var fullSpriteName = new StringBuilder();
			fullSpriteName.Append(isLeftSide ? "Left" : "Right");
			// Enum values append their names, so left side, Health, High and interstitial build
			// "LeftHealthHighInterstitial".
			fullSpriteName.Append(type);
			fullSpriteName.Append(severity);
			if (isInterstitial) { fullSpriteName.Append("Interstitial"); }
			return combat.GetSprite(fullSpriteName.ToString());
		}

		private bool IsSpriteNameProhibitedFileName(string spriteName)
		{
			// Only these nine exact single-character names are sent to FixSpriteNameForKeyboard.
			if (spriteName.Equals("/") ||
				spriteName.Equals(@"\") ||
				spriteName.Equals("?") ||
				spriteName.Equals("<") ||
				spriteName.Equals(">") ||
				spriteName.Equals("*") ||
				spriteName.Equals("|") ||
				spriteName.Equals(":") ||
				spriteName.Equals("\""))
			{
				return true;
			}
			return false;
		}

		private bool IsSpriteNamePlatformDependent(string spriteName)
		{
			if (spriteName.Equals("Command Right") || spriteName.Equals("Command Left")) { return true; }

			return false;
		}

		/// <summary>
		/// Every name that reaches this method matches one of the nine listed characters, so the
		/// closing fallback runs only if this list and IsSpriteNameProhibitedFileName differ.
		/// </summary>
		private void FixSpriteNameForKeyboard(ref string spriteName)
		{
			if (spriteName.Equals("/"))
			{
				spriteName = "Slash";
				return;
			}

			if (spriteName.Equals(@"\"))
			{
				spriteName = "Back Slash";
				return;
			}

			if (spriteName.Equals("?"))
			{
				spriteName = "Question";
				return;
			}

			if (spriteName.Equals("<"))
			{
				spriteName = "Mark Left";
				return;
			}

			if (spriteName.Equals(">"))
			{
				spriteName = "Mark Right";
				return;
			}

			if (spriteName.Equals("*"))
			{
				spriteName = "Asterisk";
				return;
			}

			if (spriteName.Equals("|"))
			{
				spriteName = "Pipe";
				return;
			}

			if (spriteName.Equals(":"))
			{
				spriteName = "Colon";
				return;
			}

			if (spriteName.Equals("\""))
			{
				spriteName = "Quote";
				return;
			}

			//Default for rest of the prohibited file names is Question mark which can be confused with other characters, e.g. Dash
			spriteName = "Question";
		}

		private void FixSpriteNameForPlatform(ref string spriteName)
		{
			if (spriteName.Equals("Command Right") || spriteName.Equals("Command Left"))
			{
				// On the macOS player, "Command Left" becomes "Command Left Mac"; other platforms
				// keep the name unchanged.
				spriteName = Application.platform == RuntimePlatform.OSXPlayer ? spriteName + " Mac" : spriteName;
			}
		}
	}
}
