/*
 * Shows a Unit's health, shield, armor and energy, with a delta label for each, taking its values
 * from either a CombatUnit or a plain Unit. UpdateView runs the four Refresh steps in order. Each
 * step returns when no Unit is set and skips an unassigned widget. For shield and armor, a step
 * also hides the widget when the unit's cap is 0. The energy display is rebound to the current
 * Unit on every refresh rather than in SetUnit.
 */
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// A panel that contains the stats bars for a unit's health, shields, armor, and energy.
    /// </summary>
    public class UnitStatsList : AnimatingPanel
    {
        public enum TextMode
        {
            HideAll,
            RemainingOnly,
            RemainingAndMax,
        };

        [Header("Health, Shields, Armor, Energy")]
        [SerializeField]
        private CombatUnitHUDHealthBarController healthBar;
        [SerializeField]
        private CombatUnitHUDHealthBarController shieldBar;
        [SerializeField]
        private CombatUnitHUDHealthBoxMeter armorBar;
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
        private TextMeshProUGUI energyBarDelta;
        [SerializeField]
        private TextMeshProUGUI energyBlipsDelta;

        public Unit Unit { get; private set; }
        public CombatUnit CombatUnit { get; private set; }

        /// <summary>
        /// Every delta label must be assigned, since Init reaches each of them through the Show
        /// methods, which use them directly.
        /// </summary>
        protected override void Init()
        {
            ShowHealthDelta(false);
            ShowShieldDelta(false);
            ShowArmorDelta(false);
            ShowEnergyDelta(false);
            base.Init();
        }

        /// <summary>
        /// Unit is taken from the combat unit, or is null when the combat unit is null.
        /// </summary>
        public void SetUnit(CombatUnit unit)
        {
            if (!isInitialized)
            {
                Init();
            }
            this.CombatUnit = unit;
            this.Unit = CombatUnit?.Unit;
        }

        public void SetUnit(Unit unit)
        {
            if (!isInitialized)
            {
                Init();
            }
            // Clearing CombatUnit makes armor come from the stored CurrentArmor instead of the
            // combat calculation.
            this.Unit = unit;
            this.CombatUnit = null;
        }

        public void UpdateView()
        {
            if (!isInitialized)
            {
                Init();
            }
            RefreshHealth();
            RefreshShield();
            RefreshArmor();
            RefreshEnergy();
        }

        /// <summary>
        /// Unlike UnitStatBars, the armor meter here also receives the text mode.
        /// </summary>
        public void ShowText(TextMode mode)
        {
            if (!isInitialized)
            {
                Init();
            }
            if (healthBar != null)
            {
                healthBar.ShowText(mode);
            }
            if (armorBar != null)
            {
                armorBar.ShowText(mode);
            }
            if (shieldBar != null)
            {
                shieldBar.ShowText(mode);
            }
            if (energyDisplay != null)
            {
                energyDisplay.ShowText(mode);
            }
        }

        /// <summary>
        /// Positive amounts get a leading "+"; a zero amount or a false doShow hides the label, and
        /// hiding leaves the old text in place.
        /// </summary>
        public void ShowHealthDelta(bool doShow, int amount = 0)
        {
            healthDelta.gameObject.SetActive(doShow && amount != 0);
            if (doShow)
            {
                healthDelta.text = amount > 0 ? "+" + Tools.GetPooledStringFromInt(amount) : Tools.GetPooledStringFromInt(amount);
            }
        }

        public void ShowShieldDelta(bool doShow, int amount = 0)
        {
            shieldDelta.gameObject.SetActive(doShow && amount != 0);
            if (doShow)
            {
                shieldDelta.text = amount > 0 ? "+" + Tools.GetPooledStringFromInt(amount) : Tools.GetPooledStringFromInt(amount);
            }
        }

        public void ShowArmorDelta(bool doShow, int amount = 0)
        {
            armorDelta.gameObject.SetActive(doShow && amount != 0);
            if (doShow)
            {
                armorDelta.text = amount > 0 ? "+" + Tools.GetPooledStringFromInt(amount) : Tools.GetPooledStringFromInt(amount);
            }
        }

        /// <summary>
        /// One amount feeds both energy labels, so the bar and blip labels always show and hide
        /// together with the same text.
        /// </summary>
        public void ShowEnergyDelta(bool doShow, int amount = 0)
        {
            energyBarDelta.gameObject.SetActive(doShow && amount != 0);
            if (doShow)
            {
                energyBarDelta.text = amount > 0 ? "+" + Tools.GetPooledStringFromInt(amount) : Tools.GetPooledStringFromInt(amount);
            }
            energyBlipsDelta.gameObject.SetActive(doShow && amount != 0);
            if (doShow)
            {
                energyBlipsDelta.text = amount > 0 ? "+" + Tools.GetPooledStringFromInt(amount) : Tools.GetPooledStringFromInt(amount);
            }
        }

        private void RefreshHealth()
        {
            if (Unit == null)
                return;

            if (healthBar != null)
            {
                healthBar.UpdateView(Unit.CurrentHealth, Unit.MaximumHealth);
            }
        }

        private void RefreshShield()
        {
            if (Unit == null)
                return;

            if (shieldBar != null)
            {
                // With ShieldCap 0 the bar is hidden and not updated, so it keeps its previous
                // values until the unit gets a shield.
                bool shouldBeActive = Unit.ShieldCap > 0;
                shieldBar.SetVisible(shouldBeActive);
                if (shouldBeActive)
                {
                    shieldBar.UpdateView(Unit.CurrentShield, Unit.ShieldCap);
                }
            }
        }

        private void RefreshArmor()
        {
            if (Unit == null)
                return;

            if (armorBar != null)
            {
                bool shouldBeActive = Unit.ArmorMax > 0;
                armorBar.SetVisible(shouldBeActive);
                // The armor value is computed even when the bar is hidden; CombatUnit supplies the
                // combat value, otherwise the stored CurrentArmor is used.
                float armor = CombatUnit != null ? CombatUnit.CalculateCurrentArmorValue() : Unit.CurrentArmor;
                if (shouldBeActive)
                {
                    armorBar.UpdateView(armor, Unit.ArmorMax);
                }
            }
        }

        private void RefreshEnergy()
        {
            if (Unit == null)
                return;

            if (energyDisplay != null)
            {
                // Rebinding here keeps the display on the current Unit, since SetUnit never passes
                // the unit to it.
                energyDisplay.SetUnit(Unit);
                energyDisplay.UpdateView();
            }
        }
    }
}
