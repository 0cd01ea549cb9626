/*
 * Shows one combat effect as a UI cell with its name, category, description, duration, one
 * headline per-round value and a list of property rows. Callers first pass either a plain Effect
 * or a CombatUnitEffect to SetEffect, which only stores state, and then call UpdateView, which
 * runs four refresh steps that read that stored state. When a CombatUnitEffect is given, the
 * duration shows the rounds it has left instead of the effect's base duration. Property rows are
 * pooled, so hidden cells are reused before new ones are cloned from the template.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using Peltetix.SRRW.Data;
using System.Collections.Generic;

namespace Peltetix.SRRW.UI
{
    public class CombatEffectDescriptionCell : AnimatingPanel
    {
        /// <summary>
        /// Picks which one of the four backgrounds, and which header, UpdateBGandHeader shows.
        /// </summary>
        public enum EffectType { Default, Critical, Ally, Source }
        public Effect Effect { get; private set; }
        public CombatUnitEffect CombatUnitEffect { get; private set; }
        public EffectType CurrentEffectType { get; private set; }
        public bool ShowHeader { get; private set; }
        /// <summary>
        /// Set by UpdateEffectProperties to whether at least one property row was shown. It stays
        /// false until an UpdateView call that has effect data.
        /// </summary>
        public bool ArePropertiesActive { get; private set; }

        [Header("Effect Description Cell")]
        [SerializeField] private TextMeshProUGUI nameText;
        [SerializeField] private TextMeshProUGUI categoryText;
        [SerializeField] private Image categoryIcon;
        [SerializeField] private GameObject descriptionRoot;
        [SerializeField] private TextMeshProUGUI descriptionText;
        [SerializeField] private GameObject durationRoot;
        [SerializeField] private TextMeshProUGUI durationText;
        [SerializeField] private GameObject mainPropertyRoot;
        [SerializeField] private Image mainPropertyIcon;
        [SerializeField] private TextMeshProUGUI mainPropertyAmountText;
        [SerializeField] private GameObject propertyCellContainer;
        [SerializeField] private CombatEffectPanelPropertyCell propertyCellTemplate;

        [Header("Effect Type Backgrounds")]
        [SerializeField] private AnimatingPanel normalBG;
        [SerializeField] private AnimatingPanel criticalHitBG;
        [SerializeField] private AnimatingPanel allyBG;
        [SerializeField] private AnimatingPanel sourceBG;
        [SerializeField] private GameObject normalHeader;
        [SerializeField] private GameObject criticalHitHeader;
        [SerializeField] private GameObject allyHeader;
        [SerializeField] private GameObject sourceHeader;

        /// <summary>
        /// Cells cloned from propertyCellTemplate. A cell counts as free for reuse whenever it is
        /// not visible, and cells are never removed, so the pool grows to the largest row count
        /// ever needed.
        /// </summary>
        private List<CombatEffectPanelPropertyCell> propertyCells = new List<CombatEffectPanelPropertyCell>();

        protected override void Init()
        {
            // Hides the template instantly, with a duration of 0, so the template itself never
            // appears as an extra row.
            propertyCellTemplate.SetVisible(false, 0f);

            base.Init();
        }

        /// <summary>
        /// Only stores state, and nothing on screen changes until UpdateView. Clearing
        /// CombatUnitEffect makes the duration fall back to Effect.CombatDuration.
        /// </summary>
        public void SetEffect(Effect effect, EffectType effectType = EffectType.Default, bool showHeader = true)
        {
            if (!isInitialized)
            {
                Init();
            }

            Effect = effect;
            CombatUnitEffect = null;
            CurrentEffectType = effectType;
            ShowHeader = showHeader;
        }

        /// <summary>
        /// Unlike the other overload, this leaves ShowHeader untouched, so it keeps the value from
        /// an earlier call. On a fresh cell that value is false, which hides every header.
        /// </summary>
        public void SetEffect(CombatUnitEffect combatUnitEffect, EffectType effectType = EffectType.Default)
        {
            if (!isInitialized)
            {
                Init();
            }

            CombatUnitEffect = combatUnitEffect;
            // The shown Effect is reached through the wrapper. A null combatUnitEffect throws a
            // NullReferenceException here.
            Effect = combatUnitEffect.Effect.Effect;
            CurrentEffectType = effectType;
        }

        /// <summary>
        /// Each step returns early when Effect is null, so the previous contents stay on screen.
        /// </summary>
        public void UpdateView()
        {
            if (!isInitialized)
            {
                Init();
            }

            UpdateBasicInfo();
            UpdateBGandHeader();
            UpdateMainProperty();
            UpdateEffectProperties();
        }

        private void UpdateBasicInfo()
        {
            if (Effect == null)
            {
                return;
            }

            nameText.text = Effect.Name;
            categoryText.text = Effect.CategoryName;
            categoryIcon.sprite = GameController.UIAtlasController.GetEffectCategorySprite(Effect.Category?.sprite);
            descriptionText.text = Effect.Description;

            // For example, a live effect with 2 rounds left shows "2" even if its base
            // CombatDuration is 5.
            int duration = CombatUnitEffect != null ? CombatUnitEffect.TimeUntilExpiry.Rounds : Effect.CombatDuration;
            durationText.text = Tools.GetPooledStringFromInt(duration);
        }

        private void UpdateBGandHeader()
        {
            if (Effect == null)
            {
                return;
            }

            // Each panel is compared with a different enum value, so exactly one background is
            // visible.
            normalBG.SetVisible(CurrentEffectType == EffectType.Default);
            criticalHitBG.SetVisible(CurrentEffectType == EffectType.Critical);
            allyBG.SetVisible(CurrentEffectType == EffectType.Ally);
            sourceBG.SetVisible(CurrentEffectType == EffectType.Source);

            // Headers also depend on ShowHeader. When it is false, all four headers are hidden
            // while the matching background still shows.
            normalHeader.SetActive(ShowHeader && CurrentEffectType == EffectType.Default);
            criticalHitHeader.SetActive(ShowHeader && CurrentEffectType == EffectType.Critical);
            allyHeader.SetActive(ShowHeader && CurrentEffectType == EffectType.Ally);
            sourceHeader.SetActive(ShowHeader && CurrentEffectType == EffectType.Source);
        }

        /// <summary>
        /// The checks run in a fixed order and the first positive field wins. For example,
        /// damagePerRound 3 with healPerRound 5 shows the health icon with "-3". Damage-type fields
        /// are negated for display, and gain-type fields are shown as they are.
        /// </summary>
        private void UpdateMainProperty()
        {
            // mainPropertyRoot is optional; without it this whole section is skipped.
            if (Effect == null || Effect.EffectData == null || mainPropertyRoot == null)
            {
                return;
            }

            EffectData data = Effect.EffectData;

            mainPropertyRoot.SetActive(true);
            // Resets the tint every time because an earlier call may have coloured the icon. The
            // elemental branch sets no colour, so it relies on this white.
            mainPropertyIcon.color = Color.white;

            if (data.damagePerRound > 0)
            {
                mainPropertyIcon.sprite = GameController.UIAtlasController.GetEffectPropertySprite("health");
                mainPropertyIcon.color = UIColours.HEALTH_COLOUR;
                // The (int) cast drops any fractional part toward zero before the number is
                // formatted.
                mainPropertyAmountText.text = Tools.GetPooledStringFromInt((int)-data.damagePerRound);
                return;
            }

            if (data.healPerRound > 0)
            {
                mainPropertyIcon.sprite = GameController.UIAtlasController.GetEffectPropertySprite("health");
                mainPropertyIcon.color = UIColours.HEALTH_COLOUR;
                mainPropertyAmountText.text = Tools.GetPooledStringFromInt((int)data.healPerRound);
                return;
            }

            if (data.armorGainPerRound > 0)
            {
                mainPropertyIcon.sprite = GameController.UIAtlasController.GetEffectPropertySprite("armor");
                mainPropertyIcon.color = UIColours.ARMOR_COLOUR;
                mainPropertyAmountText.text = Tools.GetPooledStringFromInt((int)data.armorGainPerRound);
                return;
            }

            if (data.armorDamagePerRound > 0)
            {
                mainPropertyIcon.sprite = GameController.UIAtlasController.GetEffectPropertySprite("armor");
                mainPropertyIcon.color = UIColours.ARMOR_COLOUR;
                mainPropertyAmountText.text = Tools.GetPooledStringFromInt((int)-data.armorDamagePerRound);
                return;
            }

            if (data.shieldGainPerRound > 0)
            {
                mainPropertyIcon.sprite = GameController.UIAtlasController.GetEffectPropertySprite("shield");
                mainPropertyIcon.color = UIColours.SHIELD_COLOUR;
                mainPropertyAmountText.text = Tools.GetPooledStringFromInt((int)data.shieldGainPerRound);
                return;
            }

            if (data.shieldDamagePerRound > 0)
            {
                mainPropertyIcon.sprite = GameController.UIAtlasController.GetEffectPropertySprite("shield");
                mainPropertyIcon.color = UIColours.SHIELD_COLOUR;
                mainPropertyAmountText.text = Tools.GetPooledStringFromInt((int)-data.shieldDamagePerRound);
                return;
            }

            // The array is read as a pair: element 0 is the key passed to Game.GetElementalType
            // and element 1 is the amount. The length check guarantees both exist, and the amount
            // is prefixed with "-" without conversion.
            if (data.elementalDamagePerRound.Length > 1)
            {
                ElementalType type = Game.GetElementalType(data.elementalDamagePerRound[0]);
                mainPropertyIcon.sprite = GameController.UIAtlasController.GetElementalSprite(type.ElementalTypeData.icon);
                mainPropertyAmountText.text = "-" + data.elementalDamagePerRound[1];
                return;
            }

            // No per-round value is positive, so the section is hidden.
            mainPropertyRoot.SetActive(false);
        }

        private void UpdateEffectProperties()
        {
            if (Effect == null || Effect.EffectData == null)
            {
                return;
            }

            // Hides every pooled row first so rows from a previously shown effect do not linger.
            // GetPooledPropertyCell then hands out the free cells.
            for (int i = 0, imax = propertyCells.Count; i < imax; i++)
            {
                propertyCells[i].SetVisible(false, 0f);
            }

            bool anyBonusesShown = false;
            EffectData data = Effect.EffectData;

            // Because of the else-if chain, at most one of these four rows appears, in priority
            // order: reflect, absorb, overwatch, then return fire.
            if (data.reflectDamage > 0)
            {
                GetPooledPropertyCell().ShowReflectDamage(data.reflectDamage);
                anyBonusesShown = true;
            }
            else if (data.reflectDamageReduction > 0)
            {
                GetPooledPropertyCell().ShowAbsorbDamage(data.reflectDamageReduction);
                anyBonusesShown = true;
            }
            else if (!string.IsNullOrEmpty(data.overwatchPower))
            {
                GetPooledPropertyCell().ShowOverwatch(data.overwatchPower);
                anyBonusesShown = true;
            }
            else if (!string.IsNullOrEmpty(data.returnFirePower))
            {
                GetPooledPropertyCell().ShowReturnFire(data.returnFirePower);
                anyBonusesShown = true;
            }

            // Each modifier whose data is not flagged hidden gets its own row.
            for (int i = 0, imax = Effect.UnitModifiers.Count; i < imax; i++)
            {
                if (!Effect.UnitModifiers[i].ModifierData.hidden)
                {
                    CombatEffectPanelPropertyCell cell = GetPooledPropertyCell();
                    cell.ShowUnitModifier(Effect.UnitModifiers[i]);
                    // Making the cell visible right away matters because GetPooledPropertyCell
                    // treats only non-visible cells as free, so the next call will not return this
                    // one.
                    cell.SetVisible(true);
                    anyBonusesShown = true;
                }
            }

            ArePropertiesActive = anyBonusesShown;
            // With no rows, the whole container is hidden rather than left empty.
            propertyCellContainer.SetActive(anyBonusesShown);
        }

        /// <summary>
        /// Returns the first cell that is not visible. If there is none, it clones the template
        /// under the container and adds the clone to the pool. The cell is returned without being
        /// shown, so callers must show it.
        /// </summary>
        private CombatEffectPanelPropertyCell GetPooledPropertyCell()
        {
            for (int i = 0, imax = propertyCells.Count; i < imax; i++)
            {
                if (!propertyCells[i].IsVisible)
                {
                    return propertyCells[i];
                }
            }

            CombatEffectPanelPropertyCell cell = Instantiate(propertyCellTemplate, propertyCellContainer.transform);
            propertyCells.Add(cell);

            return cell;
        }
    }
}
