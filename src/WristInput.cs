/*
 * Turns the local player's XR controller state into one WristFrame per call, holding poses for the
 * left hand, the watch, the right hand and the right-hand aim, plus squeeze and button states.
 * Read gets the current hands from WristControllers, converts each accepted device pose from its
 * tracking origin into world space, and fits the watch offset against the left shiftstone socket.
 * Fields carry state between calls: previous squeeze flags for hysteresis, the fitted offset, and
 * the player and device it belongs to. A change of player or device resets that state. Start and
 * Stop pass straight through to WristControllers.
 */
using Il2Cpp;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRUMBLE.Input;
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.Players;
using Il2CppRUMBLE.Players.Subsystems;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;
using UnityEngine.InputSystem.XR;
using InputManager = Il2CppRUMBLE.Input.InputManager;

namespace WristUiF;

internal sealed class WristInput
{
    /// <summary>
    /// Shared controller source; Read refreshes it before reading either hand.
    /// </summary>
    private readonly WristControllers controllers = new();
    /// <summary>
    /// Player that the cached socket and offset belong to; a different player clears both.
    /// </summary>
    private PlayerController owner;
    private Transform socket;
    private WristControllers.LeftHand left;
    private WristControllers.RightHand right;
    private QuaternionControl resolvedAim;
    /// <summary>
    /// Previous-frame squeeze results, fed back into Squeezed and Grabbed so that releasing needs
    /// a lower value than pressing.
    /// </summary>
    private bool triggerDown;
    private bool gripDown;
    private bool leftGripDown;
    private bool leftGrab;
    private bool rightGrab;
    /// <summary>
    /// Y flag from the previous Read, so calibration can still run on the first frame Y is held.
    /// </summary>
    private bool wasHeld;
    private bool calibrated;
    /// <summary>
    /// Device id the current watchOffset was measured for; -1 means none, which forces the reset
    /// branch in Read.
    /// </summary>
    private int offsetDevice = -1;

    private Vector3 watchOffset = DefaultWatchOffset;
    /// <summary>
    /// Rolls the watch 90 degrees about the controller's forward axis.
    /// </summary>
    private static readonly Quaternion WatchRoll = Quaternion.AngleAxis(90f, Vector3.forward);
    private static readonly Vector3 DefaultWatchOffset = new(-0.025f, -0.045f, -0.035f);

    /// <summary>
    /// These getters report control paths and return an empty string while a hand is unresolved.
    /// </summary>
    internal string Anchor => this.left?.Device.devicePosition?.path ?? "";
    internal bool Calibrated => this.calibrated;
    internal Vector3 WatchOffset => this.watchOffset;
    internal string YSource => this.left?.Y.path ?? "";
    internal string AimSource => this.resolvedAim?.path ?? "";
    internal string TriggerSource => this.right?.AnalogTrigger?.path ?? this.right?.Trigger?.path ?? "";
    internal string ASource => this.right?.A?.path ?? "";

    internal void Start() => this.controllers.Start();
    internal void Stop() => this.controllers.Stop();

    // A pose is accepted only from a fully tracked device with a finite, non-degenerate rotation.
    internal WristFrame Read()
    {
        // Without a local VR player, an empty frame is returned, with every tracked flag false.
        PlayerController player = PlayerManager.instance?.LocalPlayer?.Controller;
        if (!player || !player.PlayerVR)
            return default;
        // Clearing offsetDevice makes the device check below reset the offset and calibration as
        // well.
        if (this.owner != player)
        {
            this.owner = player;
            this.socket = null;
            this.offsetDevice = -1;
        }
        this.controllers.Refresh();
        this.left = this.controllers.ReadLeft(out bool yHeld);
        WristControllers.RightHand currentRight = this.controllers.ReadRight(this.left);
        // A change between null and a device also counts, because the ids then differ.
        bool rightChanged = this.right?.Device.deviceId != currentRight?.Device.deviceId;
        if (rightChanged)
            this.triggerDown = this.gripDown = this.rightGrab = false; // edges must not leak across devices
        this.right = currentRight;
        PlayerVR vr = player.PlayerVR;
        // Each hand's pose is relative to its player controller's parent, with the rig origin as
        // the fallback.
        Transform origin = vr.leftController?.Transform?.parent;
        if (!origin)
            origin = vr.origin;
        Transform rightOrigin = vr.rightController?.Transform?.parent;
        if (!rightOrigin)
            rightOrigin = vr.origin;
        int wristDevice = this.left?.Device.deviceId ?? -1;
        if (wristDevice != this.offsetDevice)
        {
            this.offsetDevice = wristDevice;
            this.watchOffset = DefaultWatchOffset;
            this.calibrated = this.wasHeld = this.leftGripDown = this.leftGrab = false; // startup squeeze
        }
        WristFrame frame = new()
        {
            TrackingSpace = origin,
            Head = vr.headset?.Transform,
            Y = yHeld,
            LeftPlayerHand = vr.leftController?.Transform,
            RightPlayerHand = vr.rightController?.Transform,
            WatchDeviceId = wristDevice,
            RightChanged = rightChanged,
        };
        if (origin && TryReadPose(this.left?.Device, this.left?.Device.devicePosition, this.left?.Device.deviceRotation, out Pose leftPose))
        {
            // Calibration runs only until it succeeds, only while Y is up or on its first held
            // frame, and only once a socket is found; the socket is cached after the first
            // successful lookup.
            if (!this.calibrated && (!yHeld || !this.wasHeld) &&
                (this.socket || (this.socket = FindWatch(player))))
            {
                // Takes the socket position in tracking space, subtracts the controller position
                // and rotates the difference into the controller's own frame, so the offset moves
                // with the hand. An offset longer than 0.12 (0.0144 is its square) is rejected and
                // the current offset kept.
                Vector3 offset = Quaternion.Inverse(leftPose.rotation) *
                    (origin.InverseTransformPoint(this.socket.position) - leftPose.position);
                if (offset.sqrMagnitude <= 0.0144f)
                {
                    this.watchOffset = offset;
                    this.calibrated = true;
                }
            }
            frame.LeftHand = new Pose(origin.TransformPoint(leftPose.position), origin.rotation * leftPose.rotation);
            // The watch point applies the offset in controller space and is then carried into
            // world space by the tracking origin.
            Vector3 watchPoint = leftPose.position + leftPose.rotation * this.watchOffset;
            frame.Watch = new Pose(origin.TransformPoint(watchPoint), origin.rotation * leftPose.rotation * WatchRoll);
            frame.WatchTracked = true;
        }
        // Updated after the calibration check so that the check sees the previous frame's value.
        this.wasHeld = yHeld;
        this.resolvedAim = this.right?.AimRotation;
        // Rotation alone could be attached to another controller while its position
        // is absent, producing a believable-looking tail from the wrong coordinate frame.
        if (TryReadPose(
            this.right?.Device,
            this.right?.AimPosition,
            this.resolvedAim,
            out Pose aimPose))
        {
            // Defaults to the right controller's parent, or the rig origin.
            Transform aimOrigin = rightOrigin;
            EventSystem current = EventSystem.current;
            // The UI module's tracking origin is used when it reads the same aim controls,
            // so rays and hover tests share one coordinate frame.
            if (frame.Y && current)
            {
                var module = current.currentInputModule?.TryCast<InputSystemUIInputModule>();
                // Pointer equality confirms that the module's active controls are the same native
                // controls as this hand's aim controls.
                if (module && module.xrTrackingOrigin &&
                    module.trackedDevicePosition?.action?.activeControl?.Pointer == this.right.AimPosition.Pointer &&
                    module.trackedDeviceOrientation?.action?.activeControl?.Pointer == this.resolvedAim.Pointer)
                    aimOrigin = module.xrTrackingOrigin;
            }
            // With no usable origin, AimTracked stays false even though the pose was read.
            if (aimOrigin)
            {
                frame.Aim = new Pose(aimOrigin.TransformPoint(aimPose.position),
                    aimOrigin.rotation * aimPose.rotation);
                frame.AimTracked = true;
            }
        }
        if (rightOrigin && TryReadPose(
            this.right?.Device,
            this.right?.Device.devicePosition,
            this.right?.Device.deviceRotation,
            out Pose rightPose))
        {
            frame.RightHand = new Pose(rightOrigin.TransformPoint(rightPose.position),
                rightOrigin.rotation * rightPose.rotation);
            frame.RightHandTracked = true;
        }
        // Squeezed treats a pressed button as down outright; otherwise the axis must reach 0.57 to
        // press and stays down until it falls below 0.42, so a value of 0.5 keeps the previous
        // frame's state.
        this.leftGripDown = Squeezed(this.left?.Grip, this.left?.AnalogGrip, this.leftGripDown);
        frame.LeftGrip = this.leftGripDown;
        this.triggerDown = Squeezed(this.right?.Trigger, this.right?.AnalogTrigger, this.triggerDown);
        this.gripDown = Squeezed(this.right?.Grip, this.right?.AnalogGrip, this.gripDown);
        this.leftGrab = Grabbed(this.left?.AnalogTrigger, this.left?.Trigger, this.left?.AnalogGrip, this.left?.Grip, this.leftGrab);
        this.rightGrab = Grabbed(this.right?.AnalogTrigger, this.right?.Trigger, this.right?.AnalogGrip, this.right?.Grip, this.rightGrab);
        frame.LeftGrab = this.leftGrab;
        frame.RightGrab = this.rightGrab;
        frame.A = this.right?.A?.isPressed == true;
        frame.Trigger = this.triggerDown;
        frame.Grip = this.gripDown;
        // Zero when the right hand or its stick is missing.
        frame.Scroll = this.right?.Stick?.ReadValue() ?? Vector2.zero;
        return frame;
    }

    // The watch is the shiftstone socket of the player's hand.
    private static Transform FindWatch(PlayerController player)
    {
        // The first left-hand socket with a placement transform wins; null means Read retries the
        // lookup on later frames.
        Il2CppReferenceArray<ShiftstoneSocket> sockets = player.PlayerShiftstones?.shiftStoneSockets;
        if (sockets != null)
            foreach (ShiftstoneSocket socket in sockets)
                if (socket && socket.hand == InputManager.Hand.Left &&
                    socket.shiftstonePlacementTransform)
                    return socket.shiftstonePlacementTransform;
        return null;
    }

    private static bool TryReadPose(XRController device, Vector3Control position,
        QuaternionControl rotation, out Pose pose)
    {
        pose = default;
        // Rejects unless the device reports tracked and both low tracking-state bits (mask 3) are
        // set, and both controls exist.
        if (device == null || device.isTracked?.isPressed != true ||
            (device.trackingState.ReadValue() & 3) != 3 || position == null || rotation == null)
            return false;
        Vector3 p = position.ReadValue();
        Quaternion q = rotation.ReadValue();
        // A squared length under 0.5 catches an all-zero or unpopulated rotation, which can't be
        // normalized into a real orientation.
        float lengthSquared = Quaternion.Dot(q, q);
        if (!float.IsFinite(p.x) || !float.IsFinite(p.y) || !float.IsFinite(p.z) ||
            !float.IsFinite(lengthSquared) || lengthSquared < 0.5f)
            return false;
        pose = new Pose(p, q.normalized);
        return true;
    }

    // A squeeze is captured above one threshold and released below a lower one.
    private static bool Squeezed(ButtonControl button, AxisControl axis, bool previouslyDown) =>
        button?.isPressed == true || (axis?.ReadValue() ?? 0f) >= (previouslyDown ? 0.42f : 0.57f);

    /// <summary>
    /// Grab uses the stronger of trigger and grip, each read from its axis when present or as 0 or
    /// 1 from its button. It starts above 0.6 and ends at 0.4 or below; for example, trigger 0.5
    /// with grip 0.3 keeps an existing grab but doesn't start one.
    /// </summary>
    private static bool Grabbed(AxisControl trigger, ButtonControl triggerButton,
        AxisControl grip, ButtonControl gripButton, bool held)
    {
        float Pressure(AxisControl axis, ButtonControl button)
        {
            if (axis != null)
                return axis.ReadValue();
            return button?.isPressed == true ? 1f : 0f;
        }
        float threshold = held ? 0.4f : 0.6f;
        return Mathf.Max(Pressure(trigger, triggerButton), Pressure(grip, gripButton)) > threshold;
    }
}
