using DG.Tweening;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    using CombatUnitPower = Engine.Combat.CombatUnitPower;

    /// <summary>
    /// Presentation of a power activation. Played during combat when a power is emitted.
    /// </summary>
    public class CombatInteractionPowerActivationCell : GameMonoBehaviour, IPooledObject
    {
        #region Inspector Variables

        /// <summary>
        /// These fields are public, not private serialized, so other components can read and drive
        /// these texts and rects directly.
        /// </summary>
        [Header("CombatInteractionPowerActivationCell")]
        public TextMeshProUGUI labelText;

        public TextMeshProUGUI nameText;

        public RectTransform cellRect;

        public RectTransform nameRect;

        /// <summary>
        /// Reference transforms for the expanded and collapsed layouts of the cell and name rects.
        /// </summary>
        [Header("Transforms")]
        public RectTransform expandedCell;

        public RectTransform collapsedCell;

        public RectTransform expandedName;

        public RectTransform collapsedName;

        #endregion Inspector Variables

        #region Public Interface

        /// <summary>
        /// Initialize power activation with the power
        /// </summary>
        /// <param name="power"></param>
        public void Configure(Power power)
        {
            // Assign name.
            nameText.text = power.Name;
        }

        #region IPooledObject

        /// <summary>
        /// Set visibility for this combat item cell
        /// </summary>
        /// <param name="visible"></param>
        public void SetVisible(bool visible)
        {
            // Hiding deactivates the GameObject. Configure sets only the name, so labelText keeps
            // whatever was last assigned.
            gameObject.SetActive(visible);
        }

        #endregion IPooledObject

        #endregion Public Interface
    }
}
