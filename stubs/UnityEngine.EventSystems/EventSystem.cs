// Stand-in for Unity's UnityEngine.EventSystems: UIBehaviour (the UI components' base), the EventSystem (current while
// enabled, with its selected object), event data and the pointer and selection handler interfaces. Nothing is ray-cast here: the host calls the handlers of the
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
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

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

        // The selected object (an input field takes the typing): the old one hears OnDeselect, the new one OnSelect.
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == currentSelectedGameObject) return;
            var old = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            if (old) foreach (var h in old.GetComponents<IDeselectHandler>()) h.OnDeselect(new BaseEventData(this));
            if (selected) foreach (var h in selected.GetComponents<ISelectHandler>()) h.OnSelect(new BaseEventData(this));
        }

        // No pointer is over anything and ray casts find nothing: nothing is drawn to hit.
        public bool IsPointerOverGameObject() => false;
        public void RaycastAll(PointerEventData eventDataCurrentPosition, List<RaycastResult> raycastResults) { }
    }
}
