/*
 * Unit cell in the healing popup. UpdateView binds a unit to the portrait and stat bars, and the
 * other methods show, preview, animate or clear a heal on the stat bar that matches the healing
 * context. Unit must be set by UpdateView before any preview runs, since the preview math reads
 * it.
 */
using System.Collections;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class HealingSelectionEventUnit : NavigableButton
    {
        #region Public Properties

        /// <summary>
        /// Set by UpdateView; the popup uses it to match cells to units and to report the chosen
        /// unit.
        /// </summary>
        public Unit Unit { get; private set; }

        #endregion // Public Properties

		#region Serialized Variables

        [Header("Healing Selection Unit")]
        [SerializeField] private UnitPortrait portraitImage;
        [SerializeField] private UnitStatBars unitStats;

        #endregion // Serialized Variables

        #region Public Methods
        public void UpdateView(Unit unit)
        {
            Unit = unit;

            portraitImage.SetPortrait(unit);

            unitStats.SetUnit(unit);
            unitStats.UpdateView();
            unitStats.ShowText(UnitStatsList.TextMode.RemainingAndMax);

            // Activating here is what marks the cell as in use for the popup's pool lookup.
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Shows the heal amount as a delta on the one bar for the context; an unlisted context
        /// shows nothing.
        /// </summary>
        public void SetHealText(int healAmount, EventStage.HealingContext context)
        {
            switch (context)
            {
                case EventStage.HealingContext.Health:
                    unitStats.ShowHealthDelta(true, healAmount);
                    break;
                case EventStage.HealingContext.Shields:
                    unitStats.ShowShieldDelta(true, healAmount);
                    break;
                case EventStage.HealingContext.Armor:
                    unitStats.ShowArmorDelta(true, healAmount);
                    break;
            }
        }

        /// <summary>
        /// Previews the current value plus the heal against that bar's cap; for example,
        /// CurrentHealth 6, heal 3 and MaximumHealth 10 give a preview of 9 of 10 on the health
        /// bar.
        /// </summary>
        public void EnableHealPreview(int healAmount, EventStage.HealingContext context)
        {
            switch (context)
            {
                case EventStage.HealingContext.Health:
                    unitStats.EnablePreview(
                        true,
                        Unit.CurrentHealth + healAmount,
                        Unit.MaximumHealth,
                        UnitStatBars.StatBar.Health);
                    break;
                case EventStage.HealingContext.Shields:
                    unitStats.EnablePreview(
                        true,
                        Unit.CurrentShield + healAmount,
                        Unit.ShieldCap,
                        UnitStatBars.StatBar.Shield);
                    break;
                case EventStage.HealingContext.Armor:
                    unitStats.EnablePreview(
                        true,
                        Unit.CurrentArmor + healAmount,
                        Unit.ArmorMax,
                        UnitStatBars.StatBar.Armor);
                    break;
            }
        }

        /// <summary>
        /// Yields the stat bar animation for the context so the caller waits for it; an unlisted
        /// context ends at once.
        /// </summary>
        public IEnumerator AnimateCurrentToPreview(float time, EventStage.HealingContext context)
        {
            switch (context)
            {
                case EventStage.HealingContext.Health:
                    yield return unitStats.AnimateCurrentToPreview(time, UnitStatBars.StatBar.Health);
                    break;
                case EventStage.HealingContext.Shields:
                    yield return unitStats.AnimateCurrentToPreview(time, UnitStatBars.StatBar.Shield);
                    break;
                case EventStage.HealingContext.Armor:
                    yield return unitStats.AnimateCurrentToPreview(time, UnitStatBars.StatBar.Armor);
                    break;
            }
        }

        /// <summary>
        /// All three deltas are hidden, so callers needn't know which context was shown.
        /// </summary>
        public void ClearHealText()
        {
            unitStats.ShowHealthDelta(false, 0);
            unitStats.ShowShieldDelta(false, 0);
            unitStats.ShowArmorDelta(false, 0);
        }

        public void DisableAllPreviews()
        {
            unitStats.DisableAllPreviews();
        }
        #endregion // Public Methods
    }
}
