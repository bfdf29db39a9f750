/*
 * Plain stand-in for Unity's uGUI components (UnityEngine.UI), written from the mod's calls and the
 * window the UIFramework stand-in builds: graphics as raycast targets, the GraphicRaycaster that
 * hit-tests them by their pixel rects, selectables and buttons, and a ScrollRect that moves its
 * content within bounds by drag and scroll.
 */
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>A rectangle the raycaster can hit; nothing is drawn.</summary>
    public class Image : MonoBehaviour
    {
        public bool raycastTarget { get; set; } = true;
    }

    public class GraphicRaycaster : MonoBehaviour
    {
        private static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> corners = new(4);

        /// <summary>
        /// Appends every active graphic under this canvas whose pixel rect holds the pointer,
        /// drawn-last (deepest) first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Raycast(PointerEventData eventData, Il2CppSystem.Collections.Generic.List<RaycastResult> resultAppendList)
        {
            var canvas = GetComponent<Canvas>();
            var cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            var graphics = canvas.GetComponentsInChildren<Image>(false);
            for (int depth = graphics.Length - 1; depth >= 0; depth--)
            {
                var graphic = graphics[depth];
                if (!graphic.isActiveAndEnabled || !graphic.raycastTarget || graphic.transform is not RectTransform rect) continue;
                rect.GetWorldCorners(corners);
                var min = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                var max = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                if (Rect.MinMaxRect(min.x, min.y, max.x, max.y).Contains(eventData.position))
                    resultAppendList.Add(new RaycastResult { gameObject = graphic.gameObject, depth = depth });
            }
        }
    }

    /// <summary>Hover, press-to-select and the interactable switch.</summary>
    public class Selectable : MonoBehaviour, IEventHandler<IPointerEnterHandler>, IEventHandler<IPointerExitHandler>,
        IEventHandler<IPointerDownHandler>
    {
        public bool interactable { get; set; } = true;
        public bool isPointerInside { get; private set; }
        public bool IsInteractable() => interactable;
        void IEventHandler<IPointerEnterHandler>.Handle(BaseEventData data) => isPointerInside = true;
        void IEventHandler<IPointerExitHandler>.Handle(BaseEventData data) => isPointerInside = false;

        void IEventHandler<IPointerDownHandler>.Handle(BaseEventData data)
        {
            if (IsInteractable()) EventSystem.current?.SetSelectedGameObject(gameObject, data);
        }
    }

    /// <summary>
    /// Its click calls a method on a target object, as a persistent listener does, so Instantiate
    /// points a copied button at the copied target.
    /// </summary>
    public class Button : Selectable, IEventHandler<IPointerClickHandler>
    {
        internal Object Target;
        internal string Method;
        internal object Argument;

        void IEventHandler<IPointerClickHandler>.Handle(BaseEventData data)
        {
            if (!IsInteractable() || !Target) return;
            Target.GetType().GetMethod(Method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(Target, Argument == null ? null : new[] { Argument });
        }
    }

    public class ScrollRect : MonoBehaviour, IEventHandler<IDragHandler>, IEventHandler<IScrollHandler>
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; }
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 20;

        // Drags are followed by their deltas alone, so their start and end hold no state.
        public void OnInitializePotentialDrag(PointerEventData eventData) { }
        public void OnBeginDrag(PointerEventData eventData) { }
        public void OnEndDrag(PointerEventData eventData) { }
        /// <summary>Content follows the pointer, with no elasticity or inertia.</summary>
        public void OnDrag(PointerEventData eventData) => Move(eventData.delta);
        /// <summary>There is no inertia to stop.</summary>
        public void StopMovement() { }

        // A positive scroll (stick up) shows what lies above, so it moves the content down.
        private void OnScroll(PointerEventData eventData) =>
            Move(new Vector2(eventData.scrollDelta.x, -eventData.scrollDelta.y) * scrollSensitivity);

        /// <summary>Keeps the content's top-left within the overflow of the viewport.</summary>
        private void Move(Vector2 delta)
        {
            var view = (viewport ? viewport : (RectTransform)transform).rect;
            var area = content.rect;
            var at = content.anchoredPosition;
            content.anchoredPosition = new(
                horizontal ? Mathf.Clamp(at.x + delta.x, -Mathf.Max(0, area.width - view.width), 0) : at.x,
                vertical ? Mathf.Clamp(at.y + delta.y, 0, Mathf.Max(0, area.height - view.height)) : at.y);
        }

        void IEventHandler<IDragHandler>.Handle(BaseEventData data) => OnDrag((PointerEventData)data);
        void IEventHandler<IScrollHandler>.Handle(BaseEventData data) => OnScroll((PointerEventData)data);
    }
}
