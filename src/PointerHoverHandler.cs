/*
 * Relays pointer enter and exit events to serializable UnityEvents while the cursor is visible. No
 * button is checked.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace Peltetix.SRRW {
    public class PointerHoverHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
        [System.Serializable]
        public class PointerEvent : UnityEvent<PointerEventData> { }

        public PointerEvent onPointerEnter;
        public PointerEvent onPointerExit;

        public void OnPointerEnter(PointerEventData eventData) {
            if (Cursor.visible && onPointerEnter != null) {
                onPointerEnter.Invoke(eventData);
            }
        }

        /// <summary>
        /// An exit that happens while the cursor is hidden is dropped, so listeners can miss the
        /// exit that matches an earlier enter.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData) {
            if (Cursor.visible && onPointerExit != null) {
                onPointerExit.Invoke(eventData);
            }
        }
    }
}
