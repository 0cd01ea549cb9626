/*
 * Shows one selectable combat power as a navigable button and passes the player's highlight and
 * select actions, for the power and for each attached combo, to the owning
 * CombatInteractionController. Configure must run first: it stores the controller and power that
 * the later methods use, fills in the category, timing and energy visuals, enables the button only
 * if the power is usable, and clears combos left from earlier use. AddCombo then attaches combo
 * buttons, which report back through OnComboHighlighted and OnComboSelected.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    using CombatUnitPower = Engine.Combat.CombatUnitPower;

    /// <summary>
    /// UI button for representing a power selectable by the player during CombatInteractionController.
    /// </summary>
    public class CombatInteractionPowerSelectionButton : NavigableButton
    {
        #region Inspector Variables

        [Header("CombatInteractionPowerSelectionButton")]
        [SerializeField]
        private Image powerCategoryImage;

        [SerializeField]
        private Image powerCategoryBackgroundImage;

        [SerializeField]
        private TextMeshProUGUI powerNameText;

        [SerializeField]
        private Image powerExecutionTimeImage;

        [SerializeField]
        private GameObject warmupSection;

        [SerializeField]
        private TextMeshProUGUI warmupText;

        [SerializeField]
        private GameObject cooldownSection;

        [SerializeField]
        private TextMeshProUGUI cooldownText;

        [SerializeField]
        private ObjectPool comboButtonPool;

        [SerializeField]
        private GameObject energyRoot;

        [SerializeField]
        private Image energyIcon;

        [SerializeField]
        private TextMeshProUGUI energyText;

        #endregion Inspector Variables

        /// <summary>
        /// Set by Configure; receives the highlight and selection events passed on by this button
        /// and its combo buttons.
        /// </summary>
        private CombatInteractionController controller;

        private CombatUnitPower power;

        #region Public Interface

        /// <summary>
        /// Initialize power button with combat power
        /// </summary>
        /// <param name="controller"></param>
        /// <param name="power"></param>
        public void Configure(CombatInteractionController controller, CombatUnitPower power)
        {
            this.controller = controller;
            this.power = power;

            // Update the category icon and name
            PowerCategoryData powerCategory = power.Power.Power.Category;
            // If the category colour string doesn't parse, the background falls back to black
            // instead of keeping a colour from an earlier Configure.
            if (ColorUtility.TryParseHtmlString(powerCategory.colour, out Color categoryColor))
                powerCategoryBackgroundImage.color = categoryColor;
            else
                powerCategoryBackgroundImage.color = Color.black;
            Sprite categorySprite = GameController.UIAtlasController.GetPowerCategorySprite(powerCategory.sprite);
            if (categorySprite != null)
            {
                powerCategoryImage.sprite = categorySprite;
                powerCategoryImage.enabled = true;
            }
            else
                powerCategoryImage.enabled = false;
            powerNameText.text = power.Power.Power.Name;

            // Configure combat timing and cooldown interface (if any)
            warmupSection.SetActive(false);
            // All three timing visuals start hidden so at most one shows: warmup wins over
            // cooldown, and the execution-time icon appears only when neither is pending.
            cooldownSection.SetActive(false);
            powerExecutionTimeImage.gameObject.SetActive(false);
            CombatTime remainingWarmupTime = power.GetRemainingWarmupTime();
            CombatTime remainingCooldownTime = power.GetRemainingCooldownTime();
            if (!remainingWarmupTime.IsLessThanOrEqualToZero())
            {
                warmupSection.SetActive(true);
                // Remaining time is rounded up to whole rounds, so any fraction of a round left
                // still counts as a full round.
                warmupText.text = Tools.GetPooledStringFromInt(remainingWarmupTime.CeilToRounds());
            }
            else if (!remainingCooldownTime.IsLessThanOrEqualToZero())
            {
                cooldownSection.SetActive(true);
                cooldownText.text = Tools.GetPooledStringFromInt(remainingCooldownTime.CeilToRounds());
            }
            else
            {
                powerExecutionTimeImage.gameObject.SetActive(true);
                // Execution time is sorted into icon names: 0 is Instant, 1 VeryFast, up to 10
                // Fast, up to 20 Normal, up to 28 Slow, and anything above is VerySlow. For
                // example, 15 fails the first three tests and gets Normal.
                if (power.Power.ExecutionTime == 0)
                    powerExecutionTimeImage.sprite = GameController.UIAtlasController.GetPowerExecutionTimeSprite("Instant");
                else if (power.Power.ExecutionTime == 1)
                    powerExecutionTimeImage.sprite = GameController.UIAtlasController.GetPowerExecutionTimeSprite("VeryFast");
                else if (power.Power.ExecutionTime <= 10)
                    powerExecutionTimeImage.sprite = GameController.UIAtlasController.GetPowerExecutionTimeSprite("Fast");
                else if (power.Power.ExecutionTime <= 20)
                    powerExecutionTimeImage.sprite = GameController.UIAtlasController.GetPowerExecutionTimeSprite("Normal");
                else if (power.Power.ExecutionTime <= 28)
                    powerExecutionTimeImage.sprite = GameController.UIAtlasController.GetPowerExecutionTimeSprite("Slow");
                else
                    powerExecutionTimeImage.sprite = GameController.UIAtlasController.GetPowerExecutionTimeSprite("VerySlow");
            }

            // Configure energy cost interface.
            bool displayEnergyCost = power.Power.EnergyUse != 0f && !cooldownSection.activeSelf && !warmupSection.activeSelf;
            // The cost shows only when it is nonzero and no warmup or cooldown section was turned
            // on above, so this check must run after the timing block.
            energyRoot.SetActive(displayEnergyCost);
            if (displayEnergyCost)
            {
                // Grab the color for the energy type
                if (!ColorUtility.TryParseHtmlString(power.Power.EnergyType.colour, out Color energyColor))
                    energyColor = Color.white;

                // Set text color & value
                string displayEnergyUsePrefix = power.Power.EnergyUse > 0f ? "+" : string.Empty;
                // Positive values get an explicit plus sign, and negative ones keep their own
                // minus. The cast truncates toward zero, so 3.9 shows as +3 and -2.7 as -2.
                energyText.text = $"{displayEnergyUsePrefix}{(int) power.Power.EnergyUse}";
                // The cost text turns red when energy is insufficient, while the icon keeps the
                // energy type colour (white if the string doesn't parse).
                energyText.color = power.HasSufficientEnergy() ? energyColor : Color.red;

                // Set color & icon
                energyIcon.color = energyColor;
                energyIcon.sprite = UIAtlasController.GetEnergySprite(power.Power.EnergyType.icon);
            }

            // Disable button if unusable
            SetEnabled(power.IsUsable());

            // Cleanup our combo pool
            comboButtonPool.Clear<CombatInteractionComboSelectionButton>();
            // Clearing both the pool and the list keeps GetComboButton and GetAllCombos in step
            // when a pooled button is reconfigured for another power.
            combos.Clear();
        }

        /// <summary>
        /// Add combo to display
        /// </summary>
        /// <param name="combo"></param>
        public void AddCombo(CombatUnitPower combo)
        {
            // Keying the pooled button by combo ID is what lets GetComboButton find it later.
            CombatInteractionComboSelectionButton comboButton = comboButtonPool.Obtain<CombatInteractionComboSelectionButton>(combo.ID);
            comboButton.Configure(this, combo);
            combos.Add(combo);
        }

        public CombatInteractionComboSelectionButton GetComboButton(CombatUnitPower combo)
        {
            if (!comboButtonPool.Contains(combo.ID))
                return null;
            return comboButtonPool.Get<CombatInteractionComboSelectionButton>(combo.ID);
        }

        public List<CombatUnitPower> GetAllCombos()
        {
            // Returns the live list, not a copy, so it reflects later AddCombo calls and is
            // emptied by the next Configure.
            return combos;
        }

        public void OnComboHighlighted(CombatUnitPower combo, bool highlighted)
        {
            // The controller receives the combo's power here, not this button's base power.
            controller.TriggerPowerHighlighted(combo, highlighted);
        }

        public void OnComboSelected(CombatUnitPower combo, bool selected)
        {
            controller.TriggerPowerSelected(combo, selected);
        }

        #region IScreenSpaceCell

        public override void Highlight(bool doHighlight)
        {
            base.Highlight(doHighlight);
            // Unhighlighting is always passed on, but a highlight on a button that isn't
            // highlightable is not reported to the controller.
            if (!IsHighlightable && doHighlight)
                return;
            controller.TriggerPowerHighlighted(power, doHighlight);
        }

        public override void Select(bool doSelect)
        {
            base.Select(doSelect);
            // Deselection is always passed on, but a selection on a button that isn't selectable
            // is not reported to the controller.
            if (!IsSelectable && doSelect)
                return;
            controller.TriggerPowerSelected(power, doSelect);
        }

        #endregion IScreenSpaceCell

        /// <summary>
        /// Assign the power label, scale it up, and tween it down to it's normal size.
        /// </summary>
        /// <param name="combo"></param>
        public void SetComboLabel(CombatUnitPower combo)
        {
            // Killing with completion snaps any running scale tween to its end before the scale is
            // doubled and tweened back to 1 over 0.2 seconds.
            powerNameText.DOKill(true);
            powerNameText.text = combo.Power.Power.Name;
            powerNameText.transform.localScale = Vector3.one * 2f;
            powerNameText.DOScale(1f, 0.2f);
        }

        /// <summary>
        /// Set the power label back to its normal name and size.
        /// </summary>
        public void SetNormalLabel()
        {
            // Completing the tween leaves the label at its final scale instead of partway through
            // the combo enlargement.
            powerNameText.DOKill(true);
            powerNameText.text = power.Power.Power.Name;
        }

        #endregion Public Interface

        #region Utility

        /// <summary>
        /// Combos added since the last Configure, in the order AddCombo received them.
        /// </summary>
        private List<CombatUnitPower> combos = new List<CombatUnitPower>();
        #endregion Utility
    }
}
