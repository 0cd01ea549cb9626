using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Display a trait in CombatInteractionDetailsController.
    /// </summary>
    public class CombatInteractionDetailsTraitCell : GameMonoBehaviour, IPooledObject
    {
        #region Inspector Variables

        /// <summary>
        /// Configure overwrites this text, so every reuse must call Configure.
        /// </summary>
        [SerializeField]
        private TextMeshProUGUI nameText;

        #endregion Inspector Variables

        #region Public Interface

        /// <summary>
        /// Configure this cell to display the trait.
        /// </summary>
        /// <param name="trait"></param>
        public void Configure(UnitTrait trait)
        {
            // Put together the trait name.
            nameText.text = trait.Trait.Name;
        }

        #region IPooledObject

        /// <summary>
        /// Set visibility for this trait cell
        /// </summary>
        /// <param name="visible"></param>
        public void SetVisible(bool visible)
        {
            // Hiding only deactivates the GameObject. A hidden cell keeps its last trait name
            // until Configure runs again.
            gameObject.SetActive(visible);
        }

        #endregion IPooledObject

        #endregion Public Interface
    }
}
