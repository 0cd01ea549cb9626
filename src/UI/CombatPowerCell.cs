/*
 * Fills a selectable combat button for one unit power with its name, category colour and icon,
 * remaining cooldown, energy cost, combo partner portrait and execution-time graph. UpdateView
 * initialises the cell if needed, stores the power, then runs each part's updater in turn. Every
 * updater returns early when the power is null, and most also return early when their serialized
 * references are unassigned, so those parts can be left out of a prefab. Highlight and Select pass
 * the event on to an optional controller set through SetController.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class CombatPowerCell : NavigableButton
    {
        [Header("Power Cell")]
        [SerializeField] private TextMeshProUGUI powerNameText;
        [SerializeField] private Image powerCategoryImage;
        [SerializeField] private Image powerCategoryImageBG;
        
        [Header("Cooldown")]
        [SerializeField] private GameObject cooldownRoot;
        [SerializeField] private TextMeshProUGUI cooldownValue;
        
        [Header("Energy")]
        [SerializeField] private GameObject energyRoot;
        [SerializeField] private Image energyImage;
        [SerializeField] private TextMeshProUGUI energyValue;
        
        [Header("Combo")]
        [SerializeField] private GameObject comboPowerRoot;
        [SerializeField] private UnitPortrait comboOtherUnitPortrait;
        [SerializeField] private AnimatingPanel comboHighlight;
        
        [Header("Timeline Placement Graph")]
        [SerializeField] private CombatPowerExecutionTimeDisplay executionTimeDisplay;

        /// <summary>
        /// For updating UI state elsewhere
        /// </summary>
        private ICombatPowerCellController controller;
        /// <summary>
        /// This is set only by UpdateView. A null value disables the button and leaves the other
        /// parts showing what they last showed.
        /// </summary>
        public CombatUnitPower CombatUnitPower { get; private set; }

        public void SetController(ICombatPowerCellController controller)
        {
            this.controller = controller;
        }

        public void UpdateView(CombatUnitPower combatUnitPower)
        {
            if (!isInitialized)
            {
                Init();
            }

            CombatUnitPower = combatUnitPower;

            // This step runs even when the power is null, so an empty cell is always disabled.
            UpdateEnabledState();
            UpdatePowerName();
            UpdatePowerCategoryIcon();
            UpdateCooldown();
            UpdateEnergy();
            UpdateCombo();
            UpdateExecutionTime();
        }

        private void UpdateEnabledState()
        {
            SetEnabled(CombatUnitPower != null && CombatUnitPower.IsUsable());
        }

        private void UpdatePowerName()
        {
            if (CombatUnitPower == null || powerNameText == null)
            {
                return;
            }
            
            powerNameText.text = CombatUnitPower.Power.Power.Name;
        }
        
        private void UpdatePowerCategoryIcon()
        {
            if (CombatUnitPower == null || powerCategoryImage == null || powerCategoryImageBG == null)
            {
                return;
            }
            
            PowerCategoryData category = CombatUnitPower.Power.Power.Category;
            // The category colour is parsed as an HTML-style colour string, and black is used when
            // it cannot be parsed.
            if (ColorUtility.TryParseHtmlString(category.colour, out Color colour))
            {
                powerCategoryImageBG.color = colour;
            }
            else
            {
                powerCategoryImageBG.color = Color.black;
            }

            Sprite sprite = GameController.UIAtlasController.GetPowerCategorySprite(category.sprite);
            if (sprite != null)
            {
                powerCategoryImage.sprite = sprite;
                powerCategoryImage.enabled = true;
            }
            else
            {
                // When no sprite is found, the image is hidden so it does not keep the previous
                // category's icon.
                powerCategoryImage.enabled = false;
            }
        }
        
        private void UpdateCooldown()
        {
            if (CombatUnitPower == null || cooldownRoot == null || cooldownValue == null)
            {
                return;
            }
            
            CombatTime cooldownTime = CombatUnitPower.GetRemainingCooldownTime();
            // Only whole rounds are compared, so a cooldown with zero rounds left hides the
            // counter.
            if (cooldownTime.Rounds > 0)
            {
                cooldownRoot.SetActive(true);
                cooldownValue.text = Tools.GetPooledStringFromInt(cooldownTime.Rounds);
            }
            else
            {
                cooldownRoot.SetActive(false);
            }
        }
        
        private void UpdateEnergy()
        {
            if (CombatUnitPower == null || energyRoot == null || energyImage == null || energyValue == null)
            {
                return;
            }
            
            // Energy is shown only when the power uses some and has zero cooldown rounds left. The
            // cooldown counter needs more than zero rounds, so the two are never shown together.
            bool showEnergy = CombatUnitPower.Power.EnergyUse != 0f && 
                              CombatUnitPower.GetRemainingCooldownTime().Rounds == 0;
                              
            energyRoot.SetActive(showEnergy);
            
            if (showEnergy)
            {
                Color colour = Color.white;
                // White is used when the energy type's colour string cannot be parsed.
                if (!ColorUtility.TryParseHtmlString(CombatUnitPower.Power.EnergyType.colour, out colour)) colour = Color.white;
                // Only gains get an explicit "+", while costs print their own minus sign. The cast
                // truncates toward zero, so 2.7 shows "+2" and -3.5 shows "-3".
                string sign = CombatUnitPower.Power.EnergyUse > 0f ? "+" : string.Empty;
                energyValue.text = string.Format("{0}{1}", sign, (int)CombatUnitPower.Power.EnergyUse);
                // Only the number turns red when energy is insufficient, and the icon keeps the
                // energy type's colour.
                energyValue.color = CombatUnitPower.HasSufficientEnergy() ? colour : Color.red;
                energyImage.color = colour;
                energyImage.sprite = GameController.UIAtlasController.GetEnergySprite(CombatUnitPower.Power.EnergyType.icon);
            }
        }
        
        private void UpdateCombo()
        {
            if (CombatUnitPower == null || comboPowerRoot == null || comboOtherUnitPortrait == null)
            {
                return;
            }
            
            comboPowerRoot.SetActive(CombatUnitPower.Power.IsComboPower);
            comboHighlight.SetVisible(CombatUnitPower.Power.IsComboPower);
            
            if (CombatUnitPower.Power.IsComboPower)
            {
                // When no partner is found, the portrait keeps whichever unit it showed before.
                CombatUnit comboUnit = CombatUnitPower.GetComboPartner();
                if (comboUnit != null)
                {
                    comboOtherUnitPortrait.SetPortrait(comboUnit.Unit, null);
                }
            }
        }

        private void UpdateExecutionTime()
        {
            if (CombatUnitPower == null)
            {
                return;
            }
            
            if (executionTimeDisplay != null)
            {
                executionTimeDisplay.SetPower(CombatUnitPower.Power);
                executionTimeDisplay.UpdateView();
            }
        }
        
        public override void Highlight(bool doHighlight)
        {
            // The base behaviour runs before the controller is told, and it runs even when no
            // controller is set.
            base.Highlight(doHighlight);
            
            if (controller != null)
            {
                controller.HighlightAction(this, doHighlight);
            }
        }

        public override void Select(bool doSelect)
        {
            // The controller receives this cell, so it can read CombatUnitPower to find the chosen
            // power.
            base.Select(doSelect);
            
            if (controller != null)
            {
                controller.SelectAction(this, doSelect);
            }
        }
    }
}
