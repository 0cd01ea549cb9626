/*
 * Drives a unit's health, shield and armor bars, an armor display, an energy display and signed
 * delta labels from one of three sources. The SetUnit overloads choose the source (a CombatUnit,
 * which also sets Unit, a Unit, or a results UnitInfo) and clear the others. UpdateView then reads
 * current and maximum values from whichever source is set and pushes them to each assigned widget.
 * EnablePreview, DisableAllPreviews and AnimateCurrentToPreview route a StatBar selector to the
 * matching widgets to preview and animate a pending change. Most public methods initialize the
 * panel on first use, and unassigned widgets are skipped.
 */
using System.Collections;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// A panel that contains the bars for a unit's health, shields, and armor.
    /// </summary>
    public class UnitStatBars : AnimatingPanel
    {
        /// <summary>
        /// Chooses which widget a preview or animation call acts on; Armor drives both the armor
        /// bar and the armor display.
        /// </summary>
        public enum StatBar
        {
            Health,
            Shield,
            Armor,
            Energy
        }

        [Header("Unit Stat Bars")]
        [SerializeField]
        private CombatUnitHUDHealthBarController healthBar;
        [SerializeField]
        private CombatUnitHUDHealthBarController shieldBar;
        [SerializeField]
        private CombatUnitHUDHealthBarController armorBar;
        [SerializeField]
        private CombatUnitHUDArmorController armorDisplay;
        [SerializeField]
        private EnergyDisplayController energyDisplay;

        [Header("Stat Deltas")]
        [SerializeField]
        private TextMeshProUGUI healthDelta;
        [SerializeField]
        private TextMeshProUGUI shieldDelta;
        [SerializeField]
        private TextMeshProUGUI armorDelta;
        [SerializeField]
        private TextMeshProUGUI energyDelta;

        /// <summary>
        /// Only one source is active at a time: UnitInfo is non-null only after the UnitInfo
        /// overload, which clears Unit and CombatUnit.
        /// </summary>
        public Unit Unit { get; private set; }
        public CombatUnit CombatUnit { get; private set; }
        public GameResults.UnitInfo UnitInfo { get; private set; }

        /// <summary>
        /// Hides all four delta labels before base initialization; ShowArmorDelta also sets the
        /// armor bar's visibility from its current value here.
        /// </summary>
        protected override void Init()
        {
            ShowHealthDelta(false);
            ShowShieldDelta(false);
            ShowArmorDelta(false);
            ShowEnergyDelta(false);
            base.Init();
        }

        public void SetUnit(CombatUnit combatUnit)
        {
            if (!isInitialized)
            {
                Init();
            }
            CombatUnit = combatUnit;
            // Unit follows the combat unit, and is null when combatUnit is null.
            Unit = combatUnit?.Unit;
            UnitInfo = null;
            energyDisplay?.SetUnit(Unit);
        }

        public void SetUnit(Unit unit)
        {
            if (!isInitialized)
            {
                Init();
            }
            CombatUnit = null;
            Unit = unit;
            UnitInfo = null;
            energyDisplay?.SetUnit(Unit);
        }

        public void SetUnit(GameResults.UnitInfo unitInfo)
        {
            if (!isInitialized)
            {
                Init();
            }
            CombatUnit = null;
            Unit = null;
            UnitInfo = unitInfo;
            // A results record carries no Unit for the energy display, so the display is hidden
            // instead of rebound.
            energyDisplay?.SetVisible(false);
        }

        public void UpdateView()
        {
            if (!isInitialized)
            {
                Init();
            }
            // With no source set, the widgets keep whatever they last showed.
            if (Unit == null && UnitInfo == null)
                return;

            float currentHealth = 0, healthMax = 0, currentShield = 0, shieldMax = 0, currentArmor = 0, armorMax = 0;
            bool showsShield = true, showsArmor = true;
            if (Unit != null)
            {
                currentHealth = Unit.CurrentHealth;
                healthMax = Unit.MaximumHealth;
                currentShield = Unit.CurrentShield;
                shieldMax = Unit.ShieldCap;
                // In combat the armor value comes from CombatUnit.CalculateCurrentArmorValue
                // rather than the stored CurrentArmor.
                currentArmor = CombatUnit != null ? CombatUnit.CalculateCurrentArmorValue() : Unit.CurrentArmor;
                armorMax = Unit.ArmorMax;
                // A zero cap hides its bar: with ShieldCap 0 the shield bar is hidden, though it
                // is still updated with 0 of 0.
                showsShield = Unit.ShieldCap > 0;
                showsArmor = Unit.ArmorMax > 0;
            }
            else if (UnitInfo != null)
            {
                currentHealth = UnitInfo.currentHealth;
                healthMax = UnitInfo.maximumHealth;
                currentShield = UnitInfo.currentShield;
                shieldMax = UnitInfo.maximumShield;
                currentArmor = UnitInfo.currentArmor;
                armorMax = UnitInfo.maximumArmor;
                showsShield = UnitInfo.maximumShield > 0;
                showsArmor = UnitInfo.maximumArmor > 0;
            }

            if (healthBar != null)
            {
                healthBar.UpdateView(currentHealth, healthMax);
            }
            if (shieldBar != null)
            {
                shieldBar.SetVisible(showsShield);
                shieldBar.UpdateView(currentShield, shieldMax);
            }
            if (armorBar != null)
            {
                armorBar.SetVisible(showsArmor);
                armorBar.UpdateView(currentArmor, armorMax);
            }
            if (armorDisplay != null)
            {
                armorDisplay.SetVisible(showsArmor);
                armorDisplay.UpdateView(currentArmor);
            }
            if (energyDisplay != null)
            {
                energyDisplay.UpdateView();
            }
        }

        /// <summary>
        /// Works only when a Unit is set, so a UnitInfo source leaves previews untouched. For
        /// Armor, the bar is shown while the preview value is above 0. When the preview is turned
        /// off, the bar's visibility is again set by whether its current value is above 0. A
        /// preview of 0 armor therefore hides the bar.
        /// </summary>
        public void EnablePreview(bool doEnable, float previewCurrent, float previewMax, StatBar context)
        {
            if (!isInitialized)
            {
                Init();
            }
            if (Unit == null)
                return;

            if (context == StatBar.Health && healthBar != null)
            {
                healthBar.EnablePreview(doEnable, previewCurrent, previewMax);
            }
            if (context == StatBar.Shield && shieldBar != null)
            {
                shieldBar.EnablePreview(doEnable, previewCurrent, previewMax);
            }
            if (context == StatBar.Armor && armorBar != null)
            {
                if (doEnable)
                {
                    armorBar.SetVisible(previewCurrent > 0);
                }
                else
                {
                    armorBar.SetVisible(armorBar.CurrentHealth > 0);
                }
                armorBar.EnablePreview(doEnable, previewCurrent, previewMax);
            }
            if (context == StatBar.Armor && armorDisplay != null)
            {
                armorDisplay.EnablePreview(doEnable, previewCurrent);
            }
            if (context == StatBar.Energy && energyDisplay != null)
            {
                energyDisplay.EnablePreview(doEnable, previewCurrent, previewMax);
            }
        }

        /// <summary>
        /// Turns off previews on every assigned widget whatever source is set; unlike EnablePreview
        /// it needs no Unit.
        /// </summary>
        public void DisableAllPreviews()
        {
            if (!isInitialized)
            {
                Init();
            }
            if (healthBar != null)
            {
                healthBar.EnablePreview(false, 0, 100);
            }
            if (shieldBar != null)
            {
                shieldBar.EnablePreview(false, 0, 100);
            }
            if (armorBar != null)
            {
                armorBar.EnablePreview(false, 0, 100);
            }
            if (armorDisplay != null)
            {
                armorDisplay.EnablePreview(false, 100);
            }
            if (energyDisplay != null)
            {
                energyDisplay.EnablePreview(false, 50, 100);
            }
        }

        /// <summary>
        /// Yields each matching widget's animation in turn, so for Armor the bar finishes before
        /// the display starts; Energy has no branch and the coroutine ends at once.
        /// </summary>
        public IEnumerator AnimateCurrentToPreview(float time, StatBar context)
        {
            if (!isInitialized)
            {
                Init();
            }
            if (context == StatBar.Health && healthBar != null)
            {
                yield return healthBar.AnimateCurrentHealthToPreviewHealth(time);
            }
            if (context == StatBar.Shield && shieldBar != null)
            {
                yield return shieldBar.AnimateCurrentHealthToPreviewHealth(time);
            }
            if (context == StatBar.Armor && armorBar != null)
            {
                yield return armorBar.AnimateCurrentHealthToPreviewHealth(time);
            }
            if (context == StatBar.Armor && armorDisplay != null)
            {
                yield return armorDisplay.AnimateCurrentHealthToPreviewHealth(time);
            }
        }

        /// <summary>
        /// The text mode goes to the health, shield and energy widgets only; the armor widgets are
        /// not given it.
        /// </summary>
        public void ShowText(UnitStatsList.TextMode textMode)
        {
            if (!isInitialized)
            {
                Init();
            }
            healthBar?.ShowText(textMode);
            shieldBar?.ShowText(textMode);
            energyDisplay?.ShowText(textMode);
        }

        /// <summary>
        /// The label shows only when doShow is true and amount is non-zero; positive amounts get a
        /// leading "+", so 5 becomes "+5". Text is written only when showing, so hiding keeps the
        /// old text.
        /// </summary>
        public void ShowHealthDelta(bool doShow, int amount = 0)
        {
            if (healthDelta == null)
                return;

            healthDelta.gameObject.SetActive(doShow && amount != 0);
            if (doShow)
            {
                healthDelta.text = amount > 0 ? "+" + Tools.GetPooledStringFromInt(amount) : Tools.GetPooledStringFromInt(amount);
            }
        }

        public void ShowShieldDelta(bool doShow, int amount = 0)
        {
            if (shieldDelta == null)
                return;

            shieldDelta.gameObject.SetActive(doShow && amount != 0);
            if (doShow)
            {
                shieldDelta.text = amount > 0 ? "+" + Tools.GetPooledStringFromInt(amount) : Tools.GetPooledStringFromInt(amount);
            }
        }

        /// <summary>
        /// A non-zero shown delta forces the armor bar visible even at 0 armor; otherwise the bar's
        /// visibility is set by whether its current value is above 0. Unlike the other delta
        /// methods, the text is written even when hiding.
        /// </summary>
        public void ShowArmorDelta(bool doShow, int amount = 0)
        {
            if (armorDelta == null)
                return;

            if (armorBar != null && doShow && amount != 0)
            {
                armorBar.SetVisible(true);
            }
            else if (armorBar != null)
            {
                armorBar.SetVisible(armorBar.CurrentHealth > 0);
            }
            armorDelta.gameObject.SetActive(doShow && amount != 0);
            armorDelta.text = amount > 0 ? "+" + Tools.GetPooledStringFromInt(amount) : Tools.GetPooledStringFromInt(amount);
        }

        public void ShowEnergyDelta(bool doShow, int amount = 0)
        {
            if (energyDelta == null)
                return;

            energyDelta.gameObject.SetActive(doShow && amount != 0);
            if (doShow)
            {
                energyDelta.text = amount > 0 ? "+" + Tools.GetPooledStringFromInt(amount) : Tools.GetPooledStringFromInt(amount);
            }
        }
    }
}
