using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Display an effect in CombatInteractionDetailsController.
    /// </summary>
    public class CombatInteractionDetailsEffectCell : GameMonoBehaviour, IPooledObject
    {
        #region Inspector Variables

        [SerializeField]
        private TextMeshProUGUI nameText;

        [SerializeField]
        private TextMeshProUGUI descriptionText;

        [SerializeField]
        private GameObject stackedNumberRoot;

        [SerializeField]
        private TextMeshProUGUI stackedNumberText;

        #endregion Inspector Variables

        #region Public Interface

        /// <summary>
        /// Configure this cell to display the effect.
        /// </summary>
        /// <param name="effect"></param>
        public void Configure(Effect effect, int stackedNumber = 1)
        {
            // Put together the effect name and description.
            nameText.text = effect.Name;
            descriptionText.text = effect.Description;

            // Do we display the stack number?
            stackedNumberRoot.SetActive(stackedNumber > 1);
            // The count text is written even when its root is hidden, so a default stack of 1
            // shows no number and only counts above 1 appear.
            stackedNumberText.text = Tools.GetPooledStringFromInt(stackedNumber);
        }

        #region IPooledObject

        /// <summary>
        /// Set visibility for this effect cell
        /// </summary>
        /// <param name="visible"></param>
        public void SetVisible(bool visible)
        {
            // The pool shows and hides cells through the GameObject's active state, so a hidden
            // cell stops rendering but keeps its last configured text.
            gameObject.SetActive(visible);
        }

        #endregion IPooledObject

        #endregion Public Interface
    }
}
