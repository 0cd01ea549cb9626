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
    /// Display a combat power in CombatInteractionDetailsController.
    /// </summary>
    public class CombatInteractionDetailsPowerCell : GameMonoBehaviour, IPooledObject
    {
        #region Inspector Variables

        [Header("CombatInteractionDetailsPowerCell")]
        [SerializeField]
        private Image iconImage;

        [SerializeField]
        private Image powerCategoryBackgroundImage;

        [SerializeField]
        private TextMeshProUGUI nameText;

        [SerializeField]
        private Image highlight;

        [SerializeField]
        private ObjectPool comboPool;

        #endregion Inspector Variables

        #region Public Interface

        /// <summary>
        /// Configure this cell to display the power
        /// </summary>
        /// <param name="power"></param>
        public void Configure(CombatUnitPower power)
        {
            // Update the background color by the power category.
            if (ColorUtility.TryParseHtmlString(power.Power.Power.Category.colour, out Color categoryColor))
                powerCategoryBackgroundImage.color = categoryColor;
            else
                powerCategoryBackgroundImage.color = Color.black;

            // Fetch the category icon from the atlas and assign it.
            Sprite categorySprite = GameController.UIAtlasController.GetPowerCategorySprite(power.Power.Power.Category.sprite);
            if (categorySprite != null)
            {
                iconImage.sprite = categorySprite;
                // Re-enable the icon because a pooled cell may have had it disabled by an earlier
                // power with no sprite.
                iconImage.enabled = true;
            }
            else
                iconImage.enabled = false;

            // Assign name and cleanup combos.
            nameText.text = power.Power.Power.Name;
            // Combos from a previous use of this cell are cleared, so AddCombo must be called
            // after Configure, which also resets the name that a highlighted combo replaces.
            comboPool.Clear<CombatInteractionDetailsPowerComboCell>();
        }

        /// <summary>
        /// Set highlighted if we're the target of the power.
        /// </summary>
        /// <param name="highlighted"></param>
        public void SetHighlighted(bool highlighted)
        {
            // Stop any running yoyo fade first; otherwise it would keep overwriting the alpha
            // reset below.
            highlight.DOKill();
            highlight.color = new Color(1f, 1f, 1f, 0f);
            if (highlighted)
            {
                // With -1 loops and Yoyo, the alpha cycles 0 to 1 to 0 every 1 second until the
                // next SetHighlighted call kills it.
                highlight.DOFade(1f, 0.5f)
                    .SetEase(Ease.Linear)
                    .SetLoops(-1, LoopType.Yoyo);
            }
        }

        /// <summary>
        /// Add combo to display
        /// </summary>
        /// <param name="combo"></param>
        public void AddCombo(CombatUnitPower combo, bool highlighted)
        {
            CombatInteractionDetailsPowerComboCell comboCell = comboPool.Obtain<CombatInteractionDetailsPowerComboCell>();
            comboCell.Configure(combo);
            comboCell.SetHighlighted(highlighted);

            // If highlighted, assign the label to the combo name.
            if (highlighted)
            {
                // If several combos are highlighted, the last one added sets the label.
                nameText.text = combo.Power.Power.Name;
            }
        }

        #region IPooledObject

        /// <summary>
        /// Set visibility for this combat item cell
        /// </summary>
        /// <param name="visible"></param>
        public void SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }

        #endregion IPooledObject

        #endregion Public Interface
    }
}
