using DG.Tweening;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    using CombatUnitPower = Engine.Combat.CombatUnitPower;

    /// <summary>
    /// Display a combat power combo recipe in CombatInteractionDetailsController.
    /// </summary>
    public class CombatInteractionDetailsPowerComboCell : GameMonoBehaviour, IPooledObject
    {
        #region Inspector Variables

        [Header("CombatInteractionDetailsPowerComboCell")]
        [SerializeField]
        private Image powerCategoryBackgroundImage;

        [SerializeField]
        private UnitPortrait unitPortrait;

        [SerializeField]
        private Image highlight;

        #endregion Inspector Variables

        #region Public Interface

        /// <summary>
        /// Configure this cell to display the power
        /// </summary>
        /// <param name="combo"></param>
        public void Configure(CombatUnitPower combo)
        {
            // Update the background color by the power category.
            if (ColorUtility.TryParseHtmlString(combo.Power.Power.Category.colour, out Color categoryColor))
                powerCategoryBackgroundImage.color = categoryColor;
            else
                powerCategoryBackgroundImage.color = Color.black;

            // Grab the unit portrait for the power
            CombatUnitPower comboLinkPower = combo.FindComboLink();
            // The portrait shows the unit that owns the power returned by FindComboLink, which is
            // not necessarily the unit that owns the combo passed in.
            unitPortrait.SetPortrait(comboLinkPower.Unit.Unit, null);
        }

        /// <summary>
        /// Set highlighted if we're the target of the power.
        /// </summary>
        /// <param name="highlighted"></param>
        public void SetHighlighted(bool highlighted)
        {
            // Kill any running tween first. Otherwise a previous endless yoyo fade keeps driving
            // alpha after the reset below, and turning the highlight off would leave it pulsing.
            highlight.DOKill();
            // Alpha always restarts at 0, so each highlight fades in from fully transparent. White
            // leaves the image's own colours untinted.
            highlight.color = new Color(1f, 1f, 1f, 0f);
            if (highlighted)
            {
                // Endless yoyo: alpha goes 0 to 1 over 0.5s and back again, so one pulse lasts 1s.
                // It only stops on the next DOKill.
                highlight.DOFade(1f, 0.5f)
                    .SetEase(Ease.Linear)
                    .SetLoops(-1, LoopType.Yoyo);
            }
        }

        #region IPooledObject

        /// <summary>
        /// Set visibility for this combat item cell
        /// </summary>
        /// <param name="visible"></param>
        public void SetVisible(bool visible)
        {
            // Pooled cells are hidden by deactivating the whole GameObject.
            gameObject.SetActive(visible);
        }

        #endregion IPooledObject

        #endregion Public Interface
    }
}
