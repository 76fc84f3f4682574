// Stand-in for uGUI's event data (UnityEngine.EventSystems): AbstractEventData, BaseEventData, PointerEventData, RaycastResult.
namespace UnityEngine.EventSystems
{
    public abstract class AbstractEventData
    {
        protected bool m_Used;

        public virtual void Reset()
        {
            m_Used = false;
        }

        public virtual void Use()
        {
            m_Used = true;
        }
    }

    public class BaseEventData : AbstractEventData
    {
        /// <summary>
        /// The event system argument is dropped here, whereas uGUI's BaseEventData keeps it for
        /// currentInputModule and selectedObject.
        /// </summary>
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public InputButton button { get; set; }

        public Vector2 position { get; set; }

        public Vector2 scrollDelta { get; set; }

        public int clickCount { get; set; }

        /// <summary>True when the pointer has left the object and all its children.</summary>
        public bool fullyExited { get; set; }

        public bool IsScrolling()
        {
            return scrollDelta.sqrMagnitude > 0.0f;
        }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }
}
