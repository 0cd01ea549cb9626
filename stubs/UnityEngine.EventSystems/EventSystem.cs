// Stand-in for Unity's UnityEngine.EventSystems: UIBehaviour (the UI components' base), the EventSystem (current while
// enabled), event data and the pointer handler interfaces. Nothing is ray-cast here: the host calls the handlers of the
// object it clicks.
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public InputButton button { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> enabledSystems = new List<EventSystem>();

        public static EventSystem current { get { enabledSystems.RemoveAll(e => !e); return enabledSystems.Count > 0 ? enabledSystems[0] : null; } }   // (a reset engine leaves destroyed ones)

        protected virtual void OnEnable() => enabledSystems.Add(this);
        protected virtual void OnDisable() => enabledSystems.Remove(this);

        // No pointer is over anything and ray casts find nothing: nothing is drawn to hit.
        public bool IsPointerOverGameObject() => false;
        public void RaycastAll(PointerEventData eventDataCurrentPosition, List<RaycastResult> raycastResults) { }
    }
}
