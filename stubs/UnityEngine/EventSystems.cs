/*
 * Plain stand-in for Unity's uGUI event system (UnityEngine.EventSystems), written from the mod's
 * calls: the EventSystem list and current, selection with select and deselect, pointer event data,
 * and ExecuteEvents dispatching an event to the components on an object that handle it.
 * Il2CppInterop wraps the handler interfaces as classes, so a component declares the events it
 * takes through IEventHandler of that class.
 */
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        /// <summary>Enabled event systems in the order they were enabled; the first is current.</summary>
        public static Il2CppSystem.Collections.Generic.List<EventSystem> m_EventSystems = new();
        public static EventSystem current => m_EventSystems.Count > 0 ? m_EventSystems[0] : null;

        public GameObject m_CurrentSelected;
        public bool m_SelectionGuard;
        public bool sendNavigationEvents { get; set; } = true;
        public int pixelDragThreshold { get; set; } = 10;
        public GameObject currentSelectedGameObject => m_CurrentSelected;
        public bool alreadySelecting => m_SelectionGuard;
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();

        internal override void OnEnable() => m_EventSystems.Add(this);
        internal override void OnDisable() => m_EventSystems.Remove(this);

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        /// <summary>Deselects the old object and selects the new one; ignored while already selecting.</summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard || selected == m_CurrentSelected) return;
            m_SelectionGuard = true;
            try
            {
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
                m_CurrentSelected = selected;
                ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
            }
            finally { m_SelectionGuard = false; }
        }
    }

    public class BaseInputModule : MonoBehaviour { }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
        public bool used { get; private set; }
        public void Reset() => used = false;
    }

    public sealed class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public int pointerId { get; set; }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; } = new();
        public RaycastResult pointerPressRaycast { get; set; } = new();
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerClick { get; set; }
        public bool eligibleForClick { get; set; }
        public bool dragging { get; set; }
        public bool useDragThreshold { get; set; }
        public int clickCount { get; set; }
        public float clickTime { get; set; }
        public Il2CppSystem.Collections.Generic.List<GameObject> hovered { get; } = new();
    }

    /// <summary>A hit of a raycaster; a class because Il2CppInterop wraps non-blittable structs so.</summary>
    public sealed class RaycastResult
    {
        public GameObject gameObject { get; set; }
        public int depth { get; set; }
        public int sortingOrder { get; set; }
    }

    // The handler interfaces, as Il2CppInterop wraps them.
    public sealed class IPointerEnterHandler : Il2CppObjectBase { }
    public sealed class IPointerExitHandler : Il2CppObjectBase { }
    public sealed class IPointerDownHandler : Il2CppObjectBase { }
    public sealed class IPointerUpHandler : Il2CppObjectBase { }
    public sealed class IPointerClickHandler : Il2CppObjectBase { }
    public sealed class IInitializePotentialDragHandler : Il2CppObjectBase { }
    public sealed class IBeginDragHandler : Il2CppObjectBase { }
    public sealed class IDragHandler : Il2CppObjectBase { }
    public sealed class IEndDragHandler : Il2CppObjectBase { }
    public sealed class IDropHandler : Il2CppObjectBase { }
    public sealed class IScrollHandler : Il2CppObjectBase { }
    public sealed class ISelectHandler : Il2CppObjectBase { }
    public sealed class IDeselectHandler : Il2CppObjectBase { }

    /// <summary>Implemented by a component that takes the event named by T.</summary>
    internal interface IEventHandler<T> where T : Il2CppObjectBase
    {
        void Handle(BaseEventData data);
    }

    public static class ExecuteEvents
    {
        /// <summary>Names the event; the handling component does the work.</summary>
        public sealed class EventFunction<T1> { }

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = new();
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = new();
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = new();
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = new();
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = new();
        public static EventFunction<IInitializePotentialDragHandler> initializePotentialDrag { get; } = new();
        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = new();
        public static EventFunction<IDragHandler> dragHandler { get; } = new();
        public static EventFunction<IEndDragHandler> endDragHandler { get; } = new();
        public static EventFunction<IDropHandler> dropHandler { get; } = new();
        public static EventFunction<IScrollHandler> scrollHandler { get; } = new();
        public static EventFunction<ISelectHandler> selectHandler { get; } = new();
        public static EventFunction<IDeselectHandler> deselectHandler { get; } = new();

        /// <summary>Sends the event to every active, enabled handler on target; false if none took it.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData data, EventFunction<T> functor) where T : Il2CppObjectBase
        {
            var handlers = Handlers<T>(target);
            foreach (var handler in handlers) handler.Handle(data);
            return handlers.Length > 0;
        }

        /// <summary>The first object at or above root with a handler for T.</summary>
        public static GameObject GetEventHandler<T>(GameObject root) where T : Il2CppObjectBase
        {
            for (var t = root ? root.transform : null; t; t = t.parent)
                if (Handlers<T>(t.gameObject).Length > 0) return t.gameObject;
            return null;
        }

        private static IEventHandler<T>[] Handlers<T>(GameObject target) where T : Il2CppObjectBase =>
            target ? target.Components.Where(c => c is not Behaviour b || b.isActiveAndEnabled).OfType<IEventHandler<T>>().ToArray() : new IEventHandler<T>[0];
    }
}
