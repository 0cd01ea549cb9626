/*
 * Extends the animating panel with a close button and a navigable button group, both assigned in
 * the inspector and reachable from outside only through read-only properties.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class CombatRetreatController : AnimatingPanel
    {
        #region Data
        
        [Header("Retreat Controller")]
        [SerializeField] private NavigableButton closeButton = default;
        [SerializeField] private NavigableButtonGroup buttonGroup = default;

        public NavigableButton CloseButton => closeButton;

        public NavigableButtonGroup ButtonGroup => buttonGroup;
        
        #endregion
    }
}
