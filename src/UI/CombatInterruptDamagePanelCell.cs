/*
 * Marks one interrupt cell as filled or empty by switching its fill image's GameObject, leaving
 * the rest of the cell shown.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// A single cell in a CombatInterruptDamagePanel
    /// </summary>
    public class CombatInterruptDamagePanelCell : AnimatingPanel
    {
        [Header("Interrupt Cell")]
        [SerializeField] private Image fillImage = null;

        /// <summary>
        /// Initialises lazily, so it may be called before the cell is first shown.
        /// </summary>
        public void SetFill(bool isFilled)
        {
            if (!isInitialized)
            {
                Init();
            }

            fillImage?.gameObject.SetActive(isFilled);
        }
    }
}
