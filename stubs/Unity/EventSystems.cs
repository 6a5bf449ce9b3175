// Stand-in for UnityEngine.EventSystems: the event system, event data, handler interfaces and
// ExecuteEvents, through which the host clicks UI widgets the way a pointer would.
using System;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        static EventSystem() { EngineLoop.Resetting += () => current = null; }

        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// This stub only stores the object. Unity's SetSelectedGameObject also sends deselect and
        /// select events to the previous and the new object.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        protected virtual void OnEnable() { if (!current) current = this; }
        protected virtual void OnDisable() { if (current == this) current = null; }
    }

    public class BaseEventData
    {
        internal readonly EventSystem eventSystem;
        public BaseEventData(EventSystem eventSystem) { this.eventSystem = eventSystem; }
    }

    public class PointerEventData : BaseEventData
    {
        /// <summary>
        /// Only Left exists in this stub. Unity's InputButton also has Right and Middle.
        /// </summary>
        public enum InputButton { Left }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; } = InputButton.Left;
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } =
            (handler, data) => handler.OnPointerClick(ValidateEventData<PointerEventData>(data));

        public static T ValidateEventData<T>(BaseEventData data) where T : class
        {
            if (!(data is T result)) throw new ArgumentException("Invalid type: " + data?.GetType() + " passed to event expecting " + typeof(T));
            return result;
        }

        /// <summary>Sends the event to every active, enabled handler on the target; false if there was none.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (!target) return false;
            var handlers = target.GetComponents<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToArray();
            foreach (var handler in handlers)
            {
                try { functor(handler, eventData); }
                catch (Exception error) { Debug.LogException(error); }
            }
            return handlers.Length > 0;
        }
    }
}
