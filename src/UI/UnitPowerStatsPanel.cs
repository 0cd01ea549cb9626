/*
 * Shows a unit's damage, armor damage and time damage powers. It can also preview a change to them
 * as signed, coloured delta texts next to each value. SetUnit stores the unit, and UpdateView
 * writes the three values truncated to int. EnablePreview shows or hides the deltas. Init hides
 * all three delta texts, so they appear only after EnablePreview(true).
 */
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class UnitPowerStatsPanel : AnimatingPanel
    {
        #region PROPERTIES
        public Peltetix.SRRW.Engine.Unit Unit { get; private set; }
        #endregion


        #region FIELDS
        [Header("Unit Power Stats")]
        [SerializeField] private TextMeshProUGUI damageText;
        [SerializeField] private TextMeshProUGUI damageDeltaText;
        [SerializeField] private TextMeshProUGUI armorDamagePowerText;
        [SerializeField] private TextMeshProUGUI armorDamageDeltaText;
        [SerializeField] private TextMeshProUGUI timeDamageText;
        [SerializeField] private TextMeshProUGUI timeDamageDeltaText;
        #endregion


        #region ABSTRACT && OVERRIDES
        protected override void Init()
        {
            damageDeltaText.gameObject.SetActive(false);
            armorDamageDeltaText.gameObject.SetActive(false);
            timeDamageDeltaText.gameObject.SetActive(false);

            base.Init();
        }
        #endregion


        #region API
        public void SetUnit(Peltetix.SRRW.Engine.Unit unit)
        {
            if(!isInitialized) Init();

            Unit = unit;
        }

        public void UpdateView()
        {
            if(!isInitialized) Init();

            // With no unit, the texts keep their previous values.
            if(Unit == null) return;

            // The int casts drop any fractional part; for example, 12.9 is shown as 12.
            damageText.text = Tools.GetPooledStringFromInt((int)Unit.DamagePower);
            armorDamagePowerText.text = Tools.GetPooledStringFromInt((int)Unit.ArmorDamagePower);
            // The localized UI string is used as the format string, with the truncated time damage
            // as its only argument.
            timeDamageText.text = string.Format(Game.GetUIString("combatPowerDescriptionPanelTimeDamage"), (int)Unit.TimeDamagePower) ;
        }

        public void EnablePreview(bool doEnable, Engine.Unit.UnitStatValues statChange)
        {
            if(!isInitialized) Init();

            // Both guards run before any change, so with no unit the delta texts keep their state
            // even when doEnable is false.
            if(Unit == null) return;

            if(doEnable)
            {
                Color improvedColour = UIColours.STAT_INCREASE_COLOUR;
                Color declineColour = UIColours.STAT_DECREASE_COLOUR;

                // Each delta text is active only for a non-zero change. Positive values get an
                // explicit plus sign and the increase colour; others are written as the plain
                // number in the decrease colour. For example, 3 shows "+3" in the increase colour.
                // Zero goes through the else branch, but its text stays hidden.
                damageDeltaText.gameObject.SetActive(statChange.damagePower != 0);
                if(statChange.damagePower > 0)
                {
                    damageDeltaText.text = string.Format("{0}{1}", "+", statChange.damagePower);
                    damageDeltaText.color = improvedColour;
                }
                else
                {
                    damageDeltaText.text = Tools.GetPooledStringFromInt(statChange.damagePower);
                    damageDeltaText.color = declineColour;
                }

                armorDamageDeltaText.gameObject.SetActive(statChange.armorDamagePower != 0);
                if(statChange.armorDamagePower > 0)
                {
                    armorDamageDeltaText.text = string.Format("{0}{1}", "+", statChange.armorDamagePower);
                    armorDamageDeltaText.color = improvedColour;
                }
                else
                {
                    armorDamageDeltaText.text = Tools.GetPooledStringFromInt(statChange.armorDamagePower);
                    armorDamageDeltaText.color = declineColour;
                }

                timeDamageDeltaText.gameObject.SetActive(statChange.timeDamagePower != 0);
                if(statChange.timeDamagePower > 0)
                {
                    timeDamageDeltaText.text = string.Format("{0}{1}", "+", statChange.timeDamagePower);
                    timeDamageDeltaText.color = improvedColour;
                }
                else
                {
                    timeDamageDeltaText.text = Tools.GetPooledStringFromInt(statChange.timeDamagePower);
                    timeDamageDeltaText.color = declineColour;
                }
            }
            else
            {
                // Turning the preview off hides all three deltas together.
                damageDeltaText.gameObject.SetActive(false);
                armorDamageDeltaText.gameObject.SetActive(false);
                timeDamageDeltaText.gameObject.SetActive(false);
            }
        }
        #endregion
    }
}
