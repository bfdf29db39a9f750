/*
 * Keeps the floating panel's pose and width and builds its bevelled border mesh. Position runs
 * every frame. On the first call it fixes an anchor 0.7 m ahead of the head, then applies the
 * saved offset and yaw. While the panel is held, it follows one hand's contact point or the
 * midpoint of both hands. SetHands must be called whenever the set of holding hands changes, so
 * that the grab-start pose, handle and width are captured again. Release and Close end a grab and
 * restore the start state on cancel, and Fit rewrites the border vertices around the document
 * rectangle.
 */
using UnityEngine;

namespace WristUiF;

// The bevelled border of the panel, extruded in local Z. The local XY plane is the document plane; the inner
// rectangle of the border is the document boundary passed to Fit.
internal sealed class PanelFrame
{
    /// <summary>
    /// Border width in metres; it equals the largest inset in Profile, so the rim hit test in OnRim
    /// matches the drawn border.
    /// </summary>
    internal const float Rim = 0.018f;

    internal const float MinWidth = 0.22f, MaxWidth = 1.2f;

    // inset, z
    private static readonly Vector2[] Profile = {
        new(0.000f,  0.005f), new(0.000f, -0.001f), new(0.003f, -0.005f), new(0.0150f, -0.005f),
        new(0.0180f, -0.002f), new(0.0180f, 0.006f), new(0.0150f, 0.009f), new(0.003f, 0.009f)
    };

    internal readonly Mesh Mesh = new() { name = "UiF beveled frame" };

    /// <summary>
    /// handleAtGrab, panelAtGrab and widthAtGrab are the reference for the current grab; the
    /// contacts are stored relative to their grips.
    /// </summary>
    private Pose anchor, handleAtGrab, panelAtGrab, initialPose, leftContact, rightContact;
    private float initialWidth, widthAtGrab, spanAtGrab;
    private Quaternion pairRotation;
    private PanelPlacement lastPlacement;
    /// <summary>
    /// Four corners for each profile ring, 32 in all, reused by every Fit.
    /// </summary>
    private readonly Vector3[] vertices = new Vector3[Profile.Length * 4];

    internal Pose Pose { get; private set; }

    internal float Width { get; private set; }

    internal bool Placed { get; private set; }

    internal FrameHands Hands { get; private set; }

    internal bool Grabbed => Hands != FrameHands.None;

    /// <summary>
    /// spanAtGrab stays zero until the hands are far enough apart to measure, so two hands alone
    /// don't yet mean a resize.
    /// </summary>
    internal bool Resizing => Hands == FrameHands.Both && spanAtGrab > 0f;

    internal FrameHands RimGrips { get; private set; }

    internal bool WidthChanged => Mathf.Abs(Width - initialWidth) >= 0.0001f;

    // Runs every frame. The anchor is fixed in front of the head on first placement; the saved offset and yaw
    // are applied on top of it, and a grab moves the panel with the holding hand or hands.
    internal void Position(WristFrame f, PanelPlacement settings)
    {
        if (!Placed)
        {
            // Looking straight up or down leaves almost no level forward, so the head's right
            // crossed with up gives a level forward instead.
            var forward = Vector3.ProjectOnPlane(f.Head.forward, Vector3.up);
            if (forward.sqrMagnitude < 1e-4f) forward = Vector3.Cross(f.Head.right, Vector3.up);
            anchor.rotation = Quaternion.LookRotation(forward, Vector3.up);
            anchor.position = f.Head.position + anchor.rotation * Vector3.forward * Projector.PinnedDistance;
        }
        // Otherwise the pose is left alone, so a panel moved by hand stays where it was dropped
        // until the offset or yaw setting changes.
        if (!Placed || settings.OffsetMetres != lastPlacement.OffsetMetres || settings.YawDegrees != lastPlacement.YawDegrees)
            Pose = new(anchor.position + anchor.rotation * settings.OffsetMetres,
                       anchor.rotation * Quaternion.AngleAxis(settings.YawDegrees, Vector3.up));
        Placed = true;
        lastPlacement = settings;
        if (!Grabbed)
        {
            Width = settings.WidthMetres;
            return;
        }

        Pose handle;
        if (Hands == FrameHands.Both)
        {
            // Hands closer than 1 cm give no axis, so the panel keeps its last pose this frame.
            if (!TryPair(f, out handle, out var span)) return;
            // The first frame with a measurable span becomes the resize reference.
            if (spanAtGrab == 0f)
            {
                handleAtGrab = handle;
                spanAtGrab = span;
            }
            // Example: width 0.5 at grab with span growing from 0.3 to 0.45 gives 0.75, clamped to
            // 0.22 to 1.2.
            Width = Mathf.Clamp(widthAtGrab * span / spanAtGrab, MinWidth, MaxWidth);
        }
        else
        {
            handle = HandPose(f, Hands);
        }
        // The handle's turn since grab start; the panel's offset from the handle is turned and
        // scaled by the width ratio, so the held rim point stays under the hands.
        var rotation = handle.rotation * Quaternion.Inverse(handleAtGrab.rotation);
        Pose = new(
            handle.position + rotation * (panelAtGrab.position - handleAtGrab.position) * (Width / widthAtGrab),
            rotation * panelAtGrab.rotation
        );
    }

    // Where the holding hand's own contact point is right now.
    private Pose HandPose(WristFrame f, FrameHands side)
    {
        var grip = side == FrameHands.Left ? f.LeftHand : f.RightHand;
        var contact = side == FrameHands.Left ? leftContact : rightContact;
        return new(grip.position + grip.rotation * contact.position, grip.rotation * contact.rotation);
    }

    // The contact relative to the grip: the player's hand transform when it holds the frame, otherwise the grip itself.
    private static Pose GripToContact(Pose grip, Transform playerHand, bool usePlayerHand)
    {
        // An identity contact makes the grip itself the contact point.
        if (!usePlayerHand) return Pose.identity;
        var inverse = Quaternion.Inverse(grip.rotation);
        return new(inverse * (playerHand.position - grip.position), inverse * playerHand.rotation);
    }

    // The midpoint between both contacts, its up taken from the hands' average rotation; when that up lies along
    // the axis between the hands, the previous pair rotation is turned onto the new axis instead.
    private bool TryPair(WristFrame f, out Pose handle, out float span)
    {
        var left = HandPose(f, FrameHands.Left);
        var right = HandPose(f, FrameHands.Right);
        var delta = right.position - left.position;
        span = delta.magnitude;
        handle = default;
        if (span < 0.01f) return false;
        var axis = delta / span;
        var up = Vector3.ProjectOnPlane(Quaternion.Slerp(left.rotation, right.rotation, .5f) * Vector3.up, axis);
        // Forward is axis crossed with up, which makes the pair's right axis run from the left
        // hand to the right hand.
        pairRotation = up.sqrMagnitude > 1e-4f
            ? Quaternion.LookRotation(Vector3.Cross(axis, up), up)
            : Quaternion.FromToRotation(pairRotation * Vector3.right, axis) * pairRotation;
        handle = new((left.position + right.position) * .5f, pairRotation);
        return true;
    }

    // Changes the holding hands; the first grab remembers the pose and width to restore on cancel, and every change
    // re-captures the grab start so the panel does not jump.
    internal void SetHands(FrameHands next, WristFrame f, FrameHands newPlayerHands = FrameHands.None,
                           FrameHands newRimGrips = FrameHands.None)
    {
        // Repeating the same hands is a no-op, so the grab start is not reset mid-grab.
        if (Hands == next) return;
        if (!Grabbed)
        {
            initialPose = Pose;
            initialWidth = Width;
        }
        // Only hands that just joined capture a contact; a hand that stays keeps its contact.
        var newSides = next & ~Hands;
        if ((newSides & FrameHands.Left) != 0)
            leftContact = GripToContact(f.LeftHand, f.LeftPlayerHand, (newPlayerHands & FrameHands.Left) != 0);
        if ((newSides & FrameHands.Right) != 0)
            rightContact = GripToContact(f.RightHand, f.RightPlayerHand, (newPlayerHands & FrameHands.Right) != 0);
        // Keeps rim-grip flags for hands still holding and adds the new ones, since & binds
        // tighter than |.
        RimGrips = RimGrips & next | newRimGrips;
        Hands = next;
        panelAtGrab = Pose;
        widthAtGrab = Width;
        spanAtGrab = 0f;
        if (Hands == FrameHands.Both)
        {
            // Seeds the fallback in TryPair with the panel's own rotation.
            pairRotation = Pose.rotation;
            // If the hands are too close, spanAtGrab stays zero and Position captures the
            // reference later.
            if (TryPair(f, out handleAtGrab, out var span)) spanAtGrab = span;
        }
        else
        {
            handleAtGrab = HandPose(f, Hands);
        }
    }

    // Drop. A cancel restores the grab-start pose and width.
    internal void Release(bool cancel)
    {
        if (Grabbed && cancel)
        {
            Pose = initialPose;
            Width = initialWidth;
        }
        Hands = RimGrips = FrameHands.None;
    }

    internal void Close()
    {
        Release(true);
        // The next Position call re-anchors the panel in front of the head.
        Placed = false;
    }

    // Outside the bounds but within the rim's width of them.
    internal static bool OnRim(Rect bounds, Vector2 pixel, float metresPerPixel)
    {
        // Rim width in pixels; at 0.001 metres per pixel that is 18 pixels.
        var rim = Rim / metresPerPixel;
        return !bounds.Contains(pixel) && pixel.x >= bounds.xMin - rim && pixel.x <= bounds.xMax + rim &&
               pixel.y >= bounds.yMin - rim && pixel.y <= bounds.yMax + rim;
    }

    // Outer silhouette = the given rectangle + the profile's inset; inner rectangle = the document boundary.
    // 64 triangles once; a resize rewrites the vertices only.
    internal void Fit(Vector3 lo, Vector3 hi)
    {
        for (var i = 0; i < Profile.Length; i++)
        {
            var (inset, z) = (Profile[i].x, Profile[i].y);
            vertices[i * 4] = new(lo.x - inset, lo.y - inset, z);
            vertices[i * 4 + 1] = new(hi.x + inset, lo.y - inset, z);
            vertices[i * 4 + 2] = new(hi.x + inset, hi.y + inset, z);
            vertices[i * 4 + 3] = new(lo.x - inset, hi.y + inset, z);
        }
        // A mesh with no vertices has no triangles yet either.
        var first = Mesh.vertexCount == 0;
        Mesh.vertices = vertices;
        if (first)
        {
            // 32 vertices times 6 indices gives 192 indices, or 64 triangles: one quad from each
            // corner to the next ring.
            var triangles = new int[vertices.Length * 6];
            for (var i = 0; i < vertices.Length; i++)
            {
                // The next corner in the same ring, wrapping from corner 3 back to corner 0.
                var ring = i % 4 == 3 ? i - 3 : i + 1;
                // Wraps the last ring onto the first, closing the profile loop.
                var back = (i + 4) % vertices.Length;
                var backRing = (ring + 4) % vertices.Length;
                var t = i * 6;
                triangles[t] = i; triangles[t + 1] = ring; triangles[t + 2] = backRing;
                triangles[t + 3] = i; triangles[t + 4] = backRing; triangles[t + 5] = back;
            }
            Mesh.triangles = triangles;
        }
        // The vertices have moved, so the normals and bounds are recalculated.
        Mesh.RecalculateNormals();
        Mesh.RecalculateBounds();
    }
}
