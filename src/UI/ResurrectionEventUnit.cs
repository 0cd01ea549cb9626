/*
 * Cell for one fallen unit in the resurrection popup. It shows the unit's portrait and current/max
 * health, armor and shield, plus heal amounts set through SetHealText.
 */
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class ResurrectionEventUnit : NavigableButton
    {
        #region Public Properties

        /// <summary>
        /// Set by UpdateView to the unit this cell stands for.
        /// </summary>
        public Unit Unit { get; private set; }

        #endregion // Public Properties

		#region Serialized Variables

        [Header("Resurrection Unit")]
        [SerializeField] private UnitPortrait portraitImage;
        [SerializeField] private TextMeshProUGUI healthText;
		[SerializeField] private TextMeshProUGUI armorText;
		[SerializeField] private TextMeshProUGUI shieldText;
        [SerializeField] private TextMeshProUGUI healText;
		[SerializeField] private TextMeshProUGUI shieldHealText;

        #endregion // Serialized Variables

        #region Public Methods
        public void UpdateView(Unit unit)
        {
            Unit = unit;

            portraitImage.SetPortrait(unit);
            // Each value is cast to int before formatting, which drops any fraction; for example,
            // 0 of 12.5 health reads "0/12".
            healthText.text = string.Format("{0}/{1}", ((int)unit.CurrentHealth).ToString(), ((int)unit.MaximumHealth).ToString());
            armorText.text = string.Format("{0}/{1}", ((int)unit.CurrentArmor).ToString(), ((int)unit.ArmorMax).ToString());
			shieldText.text = string.Format("{0}/{1}", ((int)unit.CurrentShield).ToString(), ((int)unit.ShieldCap).ToString());
            // Heal texts start empty until SetHealText fills them.
            healText.text = "";
            shieldHealText.text = "";

			gameObject.SetActive(true);
        }

        public void SetHealText(int healAmount, int shieldAmount)
        {
            // Adds a plus sign, so 5 becomes "+5".
            healText.text = "+" + healAmount;
            shieldHealText.text = "+" + shieldAmount;
        }

        public void ClearHealText()
        {
            healText.text = "";
            shieldHealText.text = "";
        }
        #endregion // Public Methods
    }
}
