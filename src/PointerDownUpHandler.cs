/*
 * Relays pointer-down and pointer-up events to separate serializable UnityEvents. Each is filtered
 * to one configured mouse button and skipped while the cursor is hidden.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace Peltetix.SRRW {
    public class PointerDownUpHandler : MonoBehaviour, IPointerDownHandler, IPointerUpHandler {
        [System.Serializable]
        public class PointerEvent : UnityEvent<PointerEventData> { }

        public PointerEventData.InputButton button;
        public PointerEvent onPointerDown;
        public PointerEvent onPointerUp;

        public void OnPointerDown(PointerEventData eventData) {
            if (Cursor.visible && onPointerDown != null && eventData.button == button) {
                onPointerDown.Invoke(eventData);
            }
        }

        /// <summary>
        /// Cursor visibility is checked again at release, so hiding the cursor mid-press leaves
        /// onPointerDown without a matching onPointerUp.
        /// </summary>
        public void OnPointerUp(PointerEventData eventData) {
            if (Cursor.visible && onPointerUp != null && eventData.button == button) {
                onPointerUp.Invoke(eventData);
            }
        }
    }
}
