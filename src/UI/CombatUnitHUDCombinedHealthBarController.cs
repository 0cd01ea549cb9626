/*
 * Drives a unit's health, armor and shield bars, sizes them against each other within one
 * container, and can alternate them with a predicted result. On first use, Init clones three bars
 * from a hidden template. SetCombatUnit or SetUnit stores the source and calls RefreshView, which
 * sizes the bars with SetMaxBarLengths and fills them from the unit's current values.
 * EnableDamagePreview runs a coroutine that switches every half second between
 * RefreshViewForPreview, which uses current values plus the estimated deltas, and RefreshView. A
 * preview needs a CombatUnit.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;

namespace Peltetix.SRRW.UI
{    
    public class CombatUnitHUDCombinedHealthBarController : GameMonoBehaviour 
    {
        [SerializeField] private CombatUnitHUDCombinedHealthBar barTemplate;
        [SerializeField] private RectTransform barContainer;
        [SerializeField] private AnimatingPanel finalHealthPoint;

        /// <summary>
        /// Weights applied to each maximum before the container width is split; with the defaults,
        /// each point of armor counts three times as much as a point of health or shield.
        /// </summary>
        [SerializeField] private float healthBarScale = 1;
        [SerializeField] private float armorBarScale = 3;
        [SerializeField] private float shieldBarScale = 1;
        [SerializeField] private float maxBarLength = 105;

        [Header("Energy")]
        [SerializeField] private GameObject energyRoot;
        [SerializeField] private Image energyIcon;

        [SerializeField] private GameObject energyBarRoot;
        [SerializeField] private CombatUnitHUDCombinedHealthBar energyBar;
        
        [SerializeField] private GameObject energyBlipsRoot;
        [SerializeField] private CombatInterruptDamagePanelCell energyCellTemplate;

        private bool isInitialized;

        public CombatUnit CombatUnit { get; private set; }
        public Unit Unit { get; private set; }

        private CombatUnitHUDCombinedHealthBar healthBar;
        private CombatUnitHUDCombinedHealthBar armorBar;
        private CombatUnitHUDCombinedHealthBar shieldBar;

        private List<CombatInterruptDamagePanelCell> energyCells = new List<CombatInterruptDamagePanelCell>();
        
        private void Init()
        {
            // The template is kept hidden and is only used for cloning; the clones go under its
            // parent and so share its layout.
            barTemplate.gameObject.SetActive(false);
            if (energyCellTemplate != null)
            {
                energyCellTemplate.gameObject.SetActive(false);
            }

            healthBar = Instantiate(barTemplate, barTemplate.transform.parent);
            armorBar = Instantiate(barTemplate, barTemplate.transform.parent);
            shieldBar = Instantiate(barTemplate, barTemplate.transform.parent);

            healthBar.name = "HealthBar";
            armorBar.name = "ArmorBar";
            shieldBar.name = "ShieldBar";

            healthBar.SetVisible(false, 0);
            armorBar.SetVisible(false, 0);
            shieldBar.SetVisible(false, 0);

            healthBar.SetColour(UIColours.HEALTH_COLOUR);
            armorBar.SetColour(UIColours.ARMOR_COLOUR);
            shieldBar.SetColour(UIColours.SHIELD_COLOUR);

            isInitialized = true;
        }

        public void SetCombatUnit(CombatUnit combatUnit, bool doMirrorText = false)
        {
            if (!isInitialized) Init();

            CombatUnit = combatUnit;
            // Unit is read through combatUnit, so the argument must not be null.
            Unit = CombatUnit.Unit;

            healthBar.MirrorText(doMirrorText);
            armorBar.MirrorText(doMirrorText);
            shieldBar.MirrorText(doMirrorText);
            if (energyBar != null)
            {
                energyBar.MirrorText(doMirrorText);
            }
            
            healthBar.SetVisible(true);
            armorBar.SetVisible(true);
            shieldBar.SetVisible(true);

            RefreshView();
        }

        public void SetUnit(Unit unit)
        {
            if (!isInitialized) Init();
            
            Unit = unit;
            // With CombatUnit cleared, RefreshView reads the stored armor value instead of the
            // combat calculation, and EnableDamagePreview only stops coroutines.
            CombatUnit = null;

            healthBar.SetVisible(true);
            armorBar.SetVisible(true);
            shieldBar.SetVisible(true);

            RefreshView();
        }

        public void RefreshView()
        {
            if (!isInitialized) Init();
            // The flags are set again on every call because RefreshViewForPreview changes them.
            if (Unit == null) return;

            healthBar.ShowEmptyFill = false;
            armorBar.ShowEmptyFill = false;
            // The shield bar keeps its full-length background and stays visible at zero, while the
            // health and armor bars disappear when empty.
            shieldBar.ShowEmptyFill = true;

            healthBar.HideIfCurrentValueIsZero = true;
            armorBar.HideIfCurrentValueIsZero = true;
            shieldBar.HideIfCurrentValueIsZero = false;

            float armorAmount = CombatUnit != null ? CombatUnit.CalculateCurrentArmorValue() : Unit.CurrentArmor; 

            // Lengths are recomputed before filling because SetFill scales against MaxBarLength;
            // this also undoes the shortened lengths left by a preview.
            SetMaxBarLengths(Unit.MaximumHealth, Unit.ArmorMax, Unit.ShieldCap);
            
            healthBar.SetFill(Unit.CurrentHealth, Unit.MaximumHealth);
            armorBar.SetFill(armorAmount, Unit.ArmorMax);
            shieldBar.SetFill(Unit.CurrentShield, Unit.ShieldCap);

            finalHealthPoint.SetVisible(Unit.CurrentHealth > 0);

            RefreshEnergy((int)Unit.CurrentEnergy, (int)Unit.MaximumEnergy);
        }

        public void EnableDamagePreview(bool doEnable, CombatUnitPower.EstimatedResults estimatedResults)
        {
            if (CombatUnit == null) 
            {
                // The preview uses the combat armor calculation, so without a CombatUnit any
                // running preview is stopped and no new one starts.
                StopAllCoroutines();
                return;
            }

            if (doEnable) 
            {
                StartCoroutine(DoDamagePreview(estimatedResults));
            } 
            else 
            {
                // Stopping the loop can leave the preview frame on screen, so the real values are
                // drawn again.
                StopAllCoroutines();
                RefreshView();
            }
        }

        private IEnumerator DoDamagePreview(CombatUnitPower.EstimatedResults estimatedResults)
        {
            while (true)
            {
                RefreshViewForPreview(estimatedResults);

                // The RefreshView phase restores the bar lengths, so each preview frame starts
                // from the real fill and not from the previous prediction.
                yield return Tools.GetPooledWaitForSeconds(0.5f);

                RefreshView();

                yield return Tools.GetPooledWaitForSeconds(0.5f);
            }
        }

        private void RefreshViewForPreview(CombatUnitPower.EstimatedResults estimatedResults)
        {
            // A prediction that reaches zero still shows its bar, with only the empty background
            // where ShowEmptyFill is set.
            healthBar.HideIfCurrentValueIsZero = false;
            armorBar.HideIfCurrentValueIsZero = false;
            shieldBar.HideIfCurrentValueIsZero = false;

            float currentHealth = CombatUnit.Unit.CurrentHealth;
            float previewHealth = currentHealth + estimatedResults.healthDelta;
            bool isHealthGaining = previewHealth > currentHealth;
            // If health drops, the bar's full length becomes its current fill, so the prediction
            // is drawn as a share of what the unit has now. Example: with a max length of 80, 40
            // of 100 health fills 32 pixels; a delta of -10 sets the length to 32 and fills
            // 30/40*32 = 24 pixels. If health rises, the gained total is used as the maximum, so
            // the bar is drawn full.
            float healthDivideNumber = isHealthGaining ? previewHealth : currentHealth;
            healthBar.ShowEmptyFill = !isHealthGaining;
            if (!isHealthGaining)
            {
                healthBar.SetMaxBarLength(healthBar.CurrentFillLength);
            }
            
            float currentAmor = CombatUnit.CalculateCurrentArmorValue();
            float previewArmor = currentAmor + estimatedResults.armorDelta;
            bool isArmorGaining = previewArmor > currentAmor;
            // Armor follows the same rule as health, starting from the combat-calculated armor.
            float armorDivideNumber = isArmorGaining ? previewArmor : currentAmor;
            armorBar.ShowEmptyFill = !isArmorGaining;
            if (!isArmorGaining)
            {
                armorBar.SetMaxBarLength(armorBar.CurrentFillLength);
            }

            float previewShield = CombatUnit.Unit.CurrentShield + estimatedResults.shieldDelta;
            float previewShieldCap = CombatUnit.Unit.ShieldCap + estimatedResults.shieldCapDelta;
            // Only a larger shield cap changes the layout: the shield length is recomputed from
            // the new cap, while health and armor keep their current lengths.
            bool isShieldCapGaining = previewShieldCap > CombatUnit.Unit.ShieldCap;
            shieldBar.ShowEmptyFill = true;
            if (isShieldCapGaining)
            {
                SetMaxBarLengths(CombatUnit.Unit.MaximumHealth, CombatUnit.Unit.ArmorMax, previewShieldCap, true);
            }
            
            healthBar.SetFill(previewHealth, healthDivideNumber);
            armorBar.SetFill(previewArmor, armorDivideNumber);
            shieldBar.SetFill(previewShield, previewShieldCap);

            finalHealthPoint.SetVisible(previewHealth > 0);

            RefreshEnergy(
                (int)(CombatUnit.Unit.CurrentEnergy + estimatedResults.energyDelta),
                (int)CombatUnit.Unit.MaximumEnergy
            );
        }

        private void RefreshEnergy(int currentEnergy, int maxEnergy)
        {
        }

        private void EnableAllEnergyCells(bool doEnable)
        {
            for (int i = 0, count = energyCells.Count; i < count; i++)
            {                    
                energyCells[i].SetVisible(doEnable, 0);
            }
        }
        
        private CombatInterruptDamagePanelCell GetPooledEnergyCell()
        {
            for (int i = 0, count = energyCells.Count; i < count; i++)
            {                    
                if (!energyCells[i].IsVisible) 
                {
                    return energyCells[i];
                }
            }

            var newCell = Instantiate(energyCellTemplate, energyCellTemplate.transform.parent);
            newCell.SetVisible(false, 0);
            energyCells.Add(newCell);

            return newCell;
        }

        /// <summary>
        /// Splits the container width among the bars in proportion to their weighted maximums and
        /// caps each at maxBarLength. Example: maximums of 100, 10 and 20 give weights of 100, 30
        /// and 20, for a total of 150; a 300-pixel container yields 200, 60 and 40, and health is
        /// capped at 105. With the flag set, only the shield bar is updated, still as a share of
        /// the combined total.
        /// </summary>
        private void SetMaxBarLengths(float maxHealthAmount, float maxArmorAmount, float maxShieldAmount, bool updateOnlyShieldBarLength = false)
        {            
            float healthBarWidth = maxHealthAmount * healthBarScale;
            float armorBarWidth = maxArmorAmount * armorBarScale;
            float shieldBarWidth = maxShieldAmount * shieldBarScale;

            float combinedValues = healthBarWidth + armorBarWidth + shieldBarWidth;

            float availableSpaceForBars = (barContainer.sizeDelta.x);

            float healthBarLength = healthBarWidth / combinedValues * availableSpaceForBars;
            healthBarLength = healthBarLength > maxBarLength ? maxBarLength : healthBarLength;

            float armorBarLength = armorBarWidth / combinedValues * availableSpaceForBars;
            armorBarLength = armorBarLength > maxBarLength ? maxBarLength : armorBarLength;

            float shieldBarLength = shieldBarWidth / combinedValues * availableSpaceForBars;
            shieldBarLength = shieldBarLength > maxBarLength ? maxBarLength : shieldBarLength;

            if (!updateOnlyShieldBarLength)
            {
                healthBar.SetMaxBarLength(healthBarLength);
            }
            if (!updateOnlyShieldBarLength)
            {
                armorBar.SetMaxBarLength(armorBarLength);
            }
            shieldBar.SetMaxBarLength(shieldBarLength);
        }
    }
}
