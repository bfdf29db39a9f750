/*
 * Turns one tick of hand input into Unity UI pointer events on the live EventSystem, with handlers
 * limited to objects under the view's canvas root. Tick first raycasts the view and keeps the
 * topmost hit the view owns, then sends hover enter and exit events. After that it either drags a
 * grabbed ScrollRect while the grip is held, or runs press, drag, release, click and scroll. A
 * single PointerEventData, rebuilt only when the EventSystem changes, carries press and drag state
 * from tick to tick together with wasDown, hasPixel and the grabbed list. Cancel puts all of it
 * back to idle.
 */
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Il2CppTMPro;

namespace WristUiF;

// A mouse-like pointer for the wrist menu, driving the live Unity EventSystem from the VR hand.
// It hovers over the view through its raycaster, presses and releases with the given button, and
// drags a scroll list while the grip is held. A click into an editable field is reported back so
// the caller can open a keyboard for it.
internal sealed class WristPointer
{
    // A pointer id of its own, far from any hardware mouse or touch id.
    internal const int Id = LiveWindow.PointerId;

    // Reused every tick; miss is the empty result the pointer falls back to when nothing is hit.
    private readonly Il2CppSystem.Collections.Generic.List<RaycastResult> hits = new Il2CppSystem.Collections.Generic.List<RaycastResult>();
    private readonly RaycastResult miss = new RaycastResult();
    /// <summary>
    /// Null until the first Tick that finds an EventSystem; after that it keeps press, drag and
    /// hover state between ticks.
    /// </summary>
    private PointerEventData data;
    private EventSystem system;
    private Transform root;
    /// <summary>
    /// wasDown is the button state from the previous tick, so comparing it with down finds press
    /// and release edges; hasPixel records whether the previous tick had a position on the plane.
    /// </summary>
    private bool wasDown, hasPixel;
    private ScrollRect grabbedList;
    /// <summary>
    /// Used by CountPress to decide whether a press continues a multi-press on the same handler.
    /// </summary>
    private GameObject lastClicked;
    private float clickTime;

    internal bool GripHeld { get; private set; }

    // The name of the list the grip holds, or null.
    internal string GrabbedListName => grabbedList ? grabbedList.name : null;
    /// <summary>
    /// Goes up by one for every click sent through SendClick and never goes down.
    /// </summary>
    internal int Clicks { get; private set; }

    // The object under the pointer after the last Tick, or null when nothing is hit.
    internal GameObject Target => data?.pointerCurrentRaycast.gameObject;
    /// <summary>
    /// True while the grip holds a list, or while a press or drag has not yet been released.
    /// </summary>
    internal bool Captured => grabbedList || data?.pointerDrag || data?.pointerPress;

    // True when the selected object lies on a canvas outside this view.
    internal static bool OtherMenuFocused(LiveWindow view)
    {
        var selected = EventSystem.current?.currentSelectedGameObject;
        // A selection with no Canvas above it does not count, because the final operand converts
        // to false.
        return selected && !view.Owns(selected.transform) && selected.GetComponentInParent<Canvas>();
    }

    // The editable input field a click in this tick landed in, or null.
    internal TMP_InputField OpenField { get; private set; }

    // One tick of input: route the pointer into the live EventSystem, where pixel is the position
    // on the view's texture. A held grip drags the scroll list under it instead of pressing.
    internal void Tick(LiveWindow view, bool hasPlane, Vector2 pixel, bool down, Vector2 scroll, bool grip = false, bool clickOnly = false)
    {
        // Cleared every tick, so it only reports a click made during this tick.
        OpenField = null;
        // Refreshed every tick because Owns, and every handler lookup, checks against this root.
        root = view.CanvasTransform;

        // Without an EventSystem there is nothing to drive; a new one gets fresh pointer data.
        var system = EventSystem.current;
        if (!system)
        {
            Cancel();
            return;
        }

        if (this.system != system || data == null)
        {
            // Releases any press and hover held on the old data before new data replaces it.
            Cancel();
            this.system = system;
            data = new PointerEventData(system) { pointerId = Id, button = PointerEventData.InputButton.Left };
        }

        // A selection on another canvas keeps the focus, so the pointer stands down.
        if (OtherMenuFocused(view))
        {
            // Passing the live button state means a press that is still held when focus comes back
            // sees down equal to wasDown, so no new press fires.
            Cancel(down);
            return;
        }

        // A grip beginning while the button is held cancels the press.
        if (grip && !GripHeld && wasDown)
            Cancel(down);

        // Clears the used flag, so handlers in this tick receive an unused event.
        data.Reset();
        // When there is no plane, position keeps its last value.
        var from = data.position;
        if (hasPlane)
            data.position = new Vector2(
                Mathf.Clamp(pixel.x, 0f, view.Texture.width - 1),
                Mathf.Clamp(pixel.y, 0f, view.Texture.height - 1));
        // Delta is the movement since the last frame on the view; the first frame of contact moves
        // nothing.
        data.delta = hasPixel && hasPlane ? data.position - from : Vector2.zero;
        hasPixel = hasPlane;

        // Start from the empty result and keep the topmost hit that belongs to this view.
        data.pointerCurrentRaycast = miss;
        // The bounds test uses the unclamped pixel, so aiming off the view hits nothing while the
        // position stays clamped to the edge, e.g. x 530 on a 512-wide texture is stored as 511.
        if (hasPlane && view.Bounds.Contains(pixel))
        {
            view.Raycast(data, hits);
            for (var i = 0; i < hits.Count; i++)
            {
                var hit = hits[i];
                if (!hit.gameObject || !view.Owns(hit.gameObject.transform))
                    continue;
                var current = data.pointerCurrentRaycast;
                // A higher sortingOrder wins, and depth breaks ties, e.g. a hit at order 0, depth
                // 5 replaces one at order 0, depth 3; && binds tighter than ||.
                if (!current.gameObject || hit.sortingOrder > current.sortingOrder ||
                    hit.sortingOrder == current.sortingOrder && hit.depth > current.depth)
                    data.pointerCurrentRaycast = hit;
            }
        }

        var target = Target;
        // Hover runs before the grip and button branches, so enter and exit events are current
        // whichever branch follows.
        Hover(target);

        if (grip)
        {
            if (!GripHeld)
                BeginGrip(target);
            GripHeld = true;
            // If BeginGrip found no overflowing list, grabbedList stays null and the grip only
            // hovers. The early return also skips the press, scroll and wasDown steps.
            if (grabbedList && hasPlane && data.delta.sqrMagnitude > 0f)
                grabbedList.OnDrag(data);
            return;
        }
        // Runs on the first tick after the grip is let go.
        if (GripHeld)
            EndGrip();

        // A click-only tick presses and releases in one step while the button is not held.
        if (clickOnly && !wasDown && !down && target)
        {
            var onlyClick = Handler<IPointerClickHandler>(target);
            if (onlyClick)
            {
                data.pressPosition = data.position;
                data.pointerPressRaycast = data.pointerCurrentRaycast;
                data.pointerClick = onlyClick;
                CountPress(onlyClick);
                SendClick(target, onlyClick);
                data.pointerClick = null;
            }
        }

        // The down and wasDown edges are exclusive, so Press and Release never both run in one
        // tick.
        if (down && !wasDown)
            Press(target, view.TitleHandle);
        // Drag events need a plane position, so nothing is dragged while aiming off the plane.
        if (down && hasPlane && data.pointerDrag)
            Drag();
        if (!down && wasDown)
            Release(target);

        // Scrolling only needs a target under the pointer.
        if (target && scroll.sqrMagnitude > 0.05f)
        {
            // Scaled by frame time, e.g. scroll (0,1) over a 0.011 s frame gives 0.352. The 0.05
            // squared threshold means a stick deflection of about 0.224.
            data.scrollDelta = scroll * (Time.unscaledDeltaTime * 32f);
            var wheel = Handler<IScrollHandler>(target);
            if (wheel)
                ExecuteEvents.Execute(wheel, data, ExecuteEvents.scrollHandler);
        }

        wasDown = down;
    }

    // Start dragging the nearest enabled ScrollRect, from the target outward, whose content
    // overflows its viewport.
    private void BeginGrip(GameObject target)
    {
        // Walks from the target up to the canvas root; Owns stops the walk at the root or at a
        // null node.
        for (var node = target ? target.transform : null; Owns(node); node = node.parent)
        {
            var list = node.GetComponent<ScrollRect>();
            if (!list || !list.isActiveAndEnabled || !list.content)
                continue;
            var extent = list.viewport ? list.viewport : list.GetComponent<RectTransform>();
            var content = list.content.rect;
            // A list is skipped unless an enabled axis overflows by more than half a pixel, e.g.
            // content 301 tall in a 300 viewport is grabbed, 300.3 is not.
            if ((!list.horizontal || content.width <= extent.rect.width + 0.5f) &&
                (!list.vertical || content.height <= extent.rect.height + 0.5f))
                continue;

            grabbedList = list;
            data.pressPosition = data.position;
            data.pointerPressRaycast = data.pointerCurrentRaycast;
            // Marking the drag ineligible for click keeps a grip from ever producing a click.
            data.eligibleForClick = false;
            data.dragging = true;
            list.OnInitializePotentialDrag(data);
            list.OnBeginDrag(data);
            return;
        }
    }

    private bool Owns(Transform node) => root && node && (node == root || node.IsChildOf(root));

    /// <summary>
    /// GetEventHandler returns the first implementer at or above the target, and any implementer
    /// outside this view is treated as none.
    /// </summary>
    private GameObject Handler<T>(GameObject target) where T : Il2CppObjectBase
    {
        var handler = target ? ExecuteEvents.GetEventHandler<T>(target) : null;
        return handler && Owns(handler.transform) ? handler : null;
    }

    private void EndGrip()
    {
        if (grabbedList)
        {
            grabbedList.OnEndDrag(data);
            // Clears the list's momentum so it stops where the grip let go.
            grabbedList.StopMovement();
        }
        grabbedList = null;
        GripHeld = false;
        data.dragging = false;
    }

    // Exit and enter events along the changed part of the hierarchy, below the common ancestor.
    private void Hover(GameObject target)
    {
        var previous = data.pointerEnter;
        if (previous == target)
            return;

        // Finds the lowest ancestor of previous that also contains target, e.g. moving from
        // Button/Label to Button/Icon gives Button, so only Label exits and only Icon enters.
        Transform common = null;
        for (var node = previous ? previous.transform : null; Owns(node); node = node.parent)
            if (target && (target.transform == node || target.transform.IsChildOf(node)))
            {
                common = node;
                break;
            }

        // With no common ancestor, every owned node from previous up to the root gets an exit.
        for (var node = previous ? previous.transform : null; Owns(node) && node != common; node = node.parent)
        {
            ExecuteEvents.Execute(node.gameObject, data, ExecuteEvents.pointerExitHandler);
            data.hovered.Remove(node.gameObject);
        }

        data.pointerEnter = target;
        for (var node = target ? target.transform : null; Owns(node) && node != common; node = node.parent)
        {
            ExecuteEvents.Execute(node.gameObject, data, ExecuteEvents.pointerEnterHandler);
            data.hovered.Add(node.gameObject);
        }
    }

    private void Press(GameObject target, GameObject titleHandle)
    {
        if (!target)
            return;

        data.eligibleForClick = true;
        data.dragging = false;
        data.useDragThreshold = true;
        data.pressPosition = data.position;
        data.pointerPressRaycast = data.pointerCurrentRaycast;

        // Passes null to LiveWindow.Select when the selectable under the press differs from the
        // current selection.
        if (Handler<ISelectHandler>(target) != system.currentSelectedGameObject)
            LiveWindow.Select(null, data);

        var down = Handler<IPointerDownHandler>(target);
        if (down)
            ExecuteEvents.Execute(down, data, ExecuteEvents.pointerDownHandler);
        var click = Handler<IPointerClickHandler>(target);
        // With no down handler, the click handler becomes the pressed object, so Release still
        // sends pointer up to it.
        data.pointerPress = down ? down : click;
        data.pointerClick = click;
        data.rawPointerPress = target;
        CountPress(click);

        data.pointerDrag = Handler<IDragHandler>(target);
        // A press on the title handle starts no drag here.
        if (data.pointerDrag == titleHandle)
            data.pointerDrag = null;
        if (data.pointerDrag)
            ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.initializePotentialDrag);
    }

    // Presses on the same handler within 0.3 seconds count up, so a handler can read a double press.
    private void CountPress(GameObject click)
    {
        // e.g. presses on the same handler at 10.00 and 10.25 give 2; a third at 10.60 gives 1
        // again, because clickTime moves with each press.
        data.clickCount = lastClicked == click && Time.unscaledTime - clickTime < 0.3f ? data.clickCount + 1 : 1;
        data.clickTime = Time.unscaledTime;
        clickTime = data.clickTime;
        lastClicked = click;
    }

    private void SendClick(GameObject target, GameObject click)
    {
        // The field is looked up from the clicked object upward, and only an interactable field
        // that is not read-only is reported.
        var field = target.GetComponentInParent<TMP_InputField>();
        ExecuteEvents.Execute(click, data, ExecuteEvents.pointerClickHandler);
        Clicks++;
        if (field && field.IsInteractable() && !field.readOnly)
            OpenField = field;
    }

    // Dragging begins once the pointer moves past the event system's drag threshold; a press on
    // another object is released at that point.
    private void Drag()
    {
        if (!data.dragging)
        {
            var threshold = system.pixelDragThreshold;
            // e.g. with a threshold of 10, the squared distance must reach 100; a handler can turn
            // the check off by clearing useDragThreshold during initializePotentialDrag.
            if (data.useDragThreshold && (data.position - data.pressPosition).sqrMagnitude < threshold * threshold)
                return;

            ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
            data.dragging = true;
            // A press on a different object than the drag gets pointer up here and can no longer
            // produce a click.
            if (data.pointerPress != data.pointerDrag)
            {
                if (data.pointerPress)
                    ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                data.pointerPress = null;
                data.rawPointerPress = null;
                data.eligibleForClick = false;
            }
        }
        if (data.delta.sqrMagnitude > 0f)
            ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
    }

    private void Release(GameObject target)
    {
        if (data.pointerPress)
            ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);

        var click = Handler<IPointerClickHandler>(target);
        // A click needs the same handler that was pressed, and a press that has not become a drag;
        // otherwise a dragged release is offered as a drop.
        if (click && click == data.pointerClick && data.eligibleForClick)
            SendClick(target, click);
        else if (target && data.dragging)
        {
            var drop = Handler<IDropHandler>(target);
            if (drop)
                ExecuteEvents.Execute(drop, data, ExecuteEvents.dropHandler);
        }

        EndDrag();
    }

    private void EndDrag()
    {
        if (data.dragging && data.pointerDrag)
            ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
        data.rawPointerPress = data.pointerPress = data.pointerDrag = data.pointerClick = null;
        data.eligibleForClick = data.dragging = false;
    }

    // Drops any grip, press and hover; down is taken as the button's current state so a press
    // still held does not fire when the pointer comes back.
    internal void Cancel(bool down = false)
    {
        // data is null until a Tick has found an EventSystem, and in that case only the flags are
        // reset.
        if (data != null)
        {
            if (GripHeld)
                EndGrip();
            if (data.pointerPress)
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
            EndDrag();
            // Sends exit events up the whole hovered chain.
            Hover(null);
            data.pointerCurrentRaycast = miss;
        }
        wasDown = down;
        hasPixel = false;
        OpenField = null;
    }
}
