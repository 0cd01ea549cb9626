/*
 * Displays one combat effect: name, category, description, duration, a single headline per-round
 * amount and a list of extra property rows. Either UpdateView overload sets Effect, sets or clears
 * CombatUnitEffect, then runs UpdateBasicInfo, UpdateMainProperty and UpdateEffectProperties in
 * that order. The last two record IsMainPropertyActive and ArePropertiesActive, which
 * ShowMinimized reads, so ShowMinimized should follow an UpdateView. Property rows are clones of a
 * template cell, kept in a pool that only grows.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;

namespace Peltetix.SRRW.UI
{
	public class CombatEffectPanelCell : AnimatingPanel
	{
		[SerializeField] private TextMeshProUGUI nameText = null;
		[SerializeField] private TextMeshProUGUI categoryText = null;
		[SerializeField] private Image categoryIcon = null;
		[SerializeField] private GameObject descriptionRoot = null;
		[SerializeField] private TextMeshProUGUI descriptionText = null;
		[SerializeField] private GameObject durationRoot = null;
		[SerializeField] private TextMeshProUGUI durationText = null;
		[SerializeField] private GameObject mainPropertyRoot = null;
		[SerializeField] private Image mainPropertyIcon = null;
		[SerializeField] private TextMeshProUGUI mainPropertyAmountText = null;
		[SerializeField] private GameObject propertyCellContainer = null;
		[SerializeField] private CombatEffectPanelPropertyCell propertyCellTemplate = null;

		public Effect Effect { get; private set; }
		/// <summary>
		/// Null when the view was built from a bare Effect. When it is set, the duration shown is
		/// its remaining rounds instead of the effect's base combat duration.
		/// </summary>
		public CombatUnitEffect CombatUnitEffect { get; private set; }
		public bool IsMinimized { get; private set; }
		public bool IsMainPropertyActive { get; private set; }
		public bool ArePropertiesActive { get; private set; }
		/// <summary>
		/// Pool of instantiated property rows. It never shrinks, and a row counts as free while its
		/// IsVisible is false.
		/// </summary>
		List<CombatEffectPanelPropertyCell> propertyCells = new List<CombatEffectPanelPropertyCell>();

		protected override void Init()
		{
			// The template is hidden before base initialization so it never shows up as a row of
			// its own.
			propertyCellTemplate.SetVisible(false);
			base.Init();
		}

		public void UpdateView(Effect effect)
		{
			if (!isInitialized) Init();

			this.Effect = effect;
			this.CombatUnitEffect = null;

			UpdateBasicInfo();
			UpdateMainProperty();
			UpdateEffectProperties();
		}

		public void UpdateView(CombatUnitEffect combatUnitEffect)
		{
			if (!isInitialized) Init();

			this.CombatUnitEffect = combatUnitEffect;
			this.Effect = combatUnitEffect.Effect.Effect;

			UpdateBasicInfo();
			UpdateMainProperty();
			UpdateEffectProperties();
		}

		public void ShowMinimized(bool isMinimized)
		{
			if (!isInitialized) Init();

			IsMinimized = isMinimized;
			descriptionRoot.SetActive(!isMinimized);
			durationRoot.SetActive(!isMinimized);
			// Property rows and the main property reappear only if the last update found something
			// for them to show.
			propertyCellContainer.SetActive(!isMinimized && ArePropertiesActive);
			mainPropertyRoot.SetActive(!isMinimized && IsMainPropertyActive);
		}

		void UpdateBasicInfo()
		{
			if (Effect == null) return;

			nameText.text = Effect.Name;
			categoryText.text = Effect.CategoryName;
			categoryIcon.sprite = GameController.UIAtlasController.GetEffectCategorySprite(Effect.Category?.sprite);

			descriptionText.text = Effect.Description;

			// A live unit effect shows its remaining rounds, and a bare effect shows
			// CombatDuration. A value of 0 or less hides the duration row.
			int duration = CombatUnitEffect != null ? CombatUnitEffect.TimeUntilExpiry.Rounds : Effect.CombatDuration;
			durationText.text = Tools.GetPooledStringFromInt(duration);
			durationRoot.SetActive(duration > 0);
		}

		void UpdateMainProperty()
		{
			// With no EffectData the method returns early, so the root and IsMainPropertyActive
			// keep whatever the previous effect left them.
			if (Effect == null || Effect.EffectData == null) return;

			EffectData effectData = Effect.EffectData;

			mainPropertyRoot.SetActive(true);
			mainPropertyIcon.color = Color.white;
			IsMainPropertyActive = true;

			// Only the first positive field in this order is shown. Damage values are negated
			// before the int cast, which truncates toward zero: damagePerRound 5.7 becomes -5.7,
			// then -5.
			if (effectData.damagePerRound > 0f)
			{
				mainPropertyIcon.sprite = GameController.UIAtlasController.GetEffectPropertySprite("health");
				mainPropertyIcon.color = UIColours.HEALTH_COLOUR;
				mainPropertyAmountText.text = Tools.GetPooledStringFromInt((int)-effectData.damagePerRound);
			}
			else if (effectData.healPerRound > 0f)
			{
				mainPropertyIcon.sprite = GameController.UIAtlasController.GetEffectPropertySprite("health");
				mainPropertyIcon.color = UIColours.HEALTH_COLOUR;
				mainPropertyAmountText.text = Tools.GetPooledStringFromInt((int)effectData.healPerRound);
			}
			else if (effectData.armorGainPerRound > 0f)
			{
				mainPropertyIcon.sprite = GameController.UIAtlasController.GetEffectPropertySprite("armor");
				mainPropertyIcon.color = UIColours.ARMOR_COLOUR;
				mainPropertyAmountText.text = Tools.GetPooledStringFromInt((int)effectData.armorGainPerRound);
			}
			else if (effectData.armorDamagePerRound > 0f)
			{
				mainPropertyIcon.sprite = GameController.UIAtlasController.GetEffectPropertySprite("armor");
				mainPropertyIcon.color = UIColours.ARMOR_COLOUR;
				mainPropertyAmountText.text = Tools.GetPooledStringFromInt((int)-effectData.armorDamagePerRound);
			}
			else if (effectData.shieldGainPerRound > 0f)
			{
				mainPropertyIcon.sprite = GameController.UIAtlasController.GetEffectPropertySprite("shield");
				mainPropertyIcon.color = UIColours.SHIELD_COLOUR;
				mainPropertyAmountText.text = Tools.GetPooledStringFromInt((int)effectData.shieldGainPerRound);
			}
			else if (effectData.shieldDamagePerRound > 0f)
			{
				mainPropertyIcon.sprite = GameController.UIAtlasController.GetEffectPropertySprite("shield");
				mainPropertyIcon.color = UIColours.SHIELD_COLOUR;
				mainPropertyAmountText.text = Tools.GetPooledStringFromInt((int)-effectData.shieldDamagePerRound);
			}
			else if (effectData.elementalDamagePerRound.Length > 1)
			{
				// The array is read as a pair. Entry 0 goes to Game.GetElementalType to pick the
				// icon, and entry 1 is shown after a minus sign. The icon keeps the white colour
				// set above.
				ElementalType elementalType = Game.GetElementalType(effectData.elementalDamagePerRound[0]);
				mainPropertyIcon.sprite = GameController.UIAtlasController.GetElementalSprite(elementalType.ElementalTypeData.icon);
				mainPropertyAmountText.text = "-" + effectData.elementalDamagePerRound[1];
			}
			else
			{
				// No per-round amount was found, so the main property is hidden and flagged
				// inactive for ShowMinimized.
				mainPropertyRoot.SetActive(false);
				IsMainPropertyActive = false;
			}
		}

		void UpdateEffectProperties()
		{
			if (Effect == null || Effect.EffectData == null) return;

			// Hide all cells.
			for (int i = 0, count = propertyCells.Count; i < count; i++) propertyCells[i].SetVisible(false);

			bool isActive = false;

			// Reflect Damage.
			EffectData effectData = Effect.EffectData;
			// At most one of reflect, absorb, overwatch or return fire gets a row. The first one
			// that is set, in this order, wins.
			if (effectData.reflectDamage > 0f)
			{
				GetPooledPropertyCell().ShowReflectDamage(effectData.reflectDamage);
				isActive = true;
			}
			else if (effectData.reflectDamageReduction > 0f)
			{
				GetPooledPropertyCell().ShowAbsorbDamage(effectData.reflectDamageReduction);
				isActive = true;
			}
			else if (!string.IsNullOrEmpty(effectData.overwatchPower))
			{
				GetPooledPropertyCell().ShowOverwatch(effectData.overwatchPower);
				isActive = true;
			}
			else if (!string.IsNullOrEmpty(effectData.returnFirePower))
			{
				GetPooledPropertyCell().ShowReturnFire(effectData.returnFirePower);
				isActive = true;
			}

			// Unit Modifiers.
			for (int i = 0, count = Effect.UnitModifiers.Count; i < count; i++)
			{
				// Hidden modifiers get no row. Each row that is shown is made visible at once, so
				// the next GetPooledPropertyCell call skips it and hands out a different cell.
				if (!Effect.UnitModifiers[i].ModifierData.hidden)
				{
					CombatEffectPanelPropertyCell propertyCell = GetPooledPropertyCell();
					propertyCell.ShowUnitModifier(Effect.UnitModifiers[i]);
					propertyCell.SetVisible(true);
					isActive = true;
				}
			}

			ArePropertiesActive = isActive;
			propertyCellContainer.SetActive(isActive);
		}

		/// <summary>
		/// Returns the first pooled row whose IsVisible is false. Only when none is free does it
		/// clone the template under the container and add the clone to the pool.
		/// </summary>
		CombatEffectPanelPropertyCell GetPooledPropertyCell()
		{
			for (int i = 0, count = propertyCells.Count; i < count; i++)
			{
				if (!propertyCells[i].IsVisible) return propertyCells[i];
			}

			CombatEffectPanelPropertyCell propertyCell = Instantiate(propertyCellTemplate, propertyCellContainer.transform);
			propertyCells.Add(propertyCell);
			return propertyCell;
		}
	}
}
