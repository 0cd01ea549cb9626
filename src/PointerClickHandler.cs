/*
 * Relays pointer clicks to a serializable UnityEvent, but only for the configured mouse button and
 * only while the cursor is visible.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace Peltetix.SRRW {
    public class PointerClickHandler : MonoBehaviour, IPointerClickHandler {
        /// <summary>
        /// This non-generic subclass lets Unity serialize the event for the inspector.
        /// </summary>
        [System.Serializable]
        public class PointerEvent : UnityEvent<PointerEventData> { }

        public PointerEventData.InputButton button;
        public PointerEvent onPointerClick;

        public void OnPointerClick(PointerEventData eventData) {
            if (Cursor.visible && onPointerClick != null && eventData.button == button) {
                onPointerClick.Invoke(eventData);
            }
        }
    }
}
