/*
 * Scans the Input System's devices for XR controllers tagged with left- or right-hand usages,
 * caches each hand's controls, and decides which left and right controller to read. Start
 * registers a device-change callback that only sets a dirty flag, so Refresh rebuilds the lists
 * once after any number of changes; Refresh must run before ReadLeft and ReadRight for them to see
 * current devices. While rebuilding, wrist controllers that are disabled only because the game is
 * in the background are re-enabled. A Harmony postfix also keeps them running in the background
 * while a WristMod instance exists.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.InputSystem.XR;

namespace WristUiF;

// Finds the wrist controllers and reads their buttons.
internal sealed class WristControllers
{
    // Each hand owns a copy of every control it can receive.
    internal sealed record LeftHand(
        XRController Device,
        ButtonControl Y,
        ButtonControl Trigger,
        AxisControl AnalogTrigger,
        ButtonControl Grip,
        AxisControl AnalogGrip);

    /// <summary>
    /// Unlike a left hand, a right hand is kept if it has either the digital or the analog trigger;
    /// the stick and aim controls each fall back to a second control path.
    /// </summary>
    internal sealed record RightHand(
        XRController Device, ButtonControl A,
        ButtonControl Trigger, AxisControl AnalogTrigger,
        ButtonControl Grip, AxisControl AnalogGrip,
        Vector2Control Stick, Vector3Control AimPosition, QuaternionControl AimRotation);

    // Both hands, keyed on wrist *usages* rather than layout names.
    private readonly List<LeftHand> leftHands = new();
    private readonly List<RightHand> rightHands = new();
    /// <summary>
    /// Starts true so the first Refresh builds the lists before any device change is reported.
    /// </summary>
    private bool dirty = true;
    /// <summary>
    /// Kept so Stop removes the same delegate that Start added.
    /// </summary>
    private Il2CppSystem.Action<InputDevice, InputDeviceChange>? deviceChanged;

    internal void Start()
    {
        // Converts the managed lambda to the Il2Cpp delegate type the event takes; it only marks
        // the lists stale and leaves the rebuild to Refresh.
        deviceChanged = (Il2CppSystem.Action<InputDevice, InputDeviceChange>)
            new System.Action<InputDevice, InputDeviceChange>((_, _) => dirty = true);
        InputSystem.onDeviceChange += deviceChanged;
    }

    internal void Stop()
    {
        // The null check makes Stop harmless before Start or when it is called twice.
        if (deviceChanged != null) InputSystem.onDeviceChange -= deviceChanged;
        deviceChanged = null;
    }

    internal void Refresh()
    {
        if (!dirty) return;
        dirty = false;
        leftHands.Clear();
        rightHands.Clear();
        ReadOnlyArray<InputDevice> devices = InputSystem.devices;
        // Walking backwards fills both lists in reverse device order, so the index-0 fallbacks in
        // ReadLeft and ReadRight pick the last matching device.
        for (int i = devices.Count - 1; i >= 0; i--)
        {
            XRController? c = devices[i].TryCast<XRController>();
            if (c == null || !c.added) continue;
            // A wrist controller parked in the background reads nothing; bring it back.
            if (c.disabledWhileInBackground && !c.disabledInFrontend && IsWristController(c))
                InputSystem.s_Manager.EnableOrDisableDevice(c, true,
                    InputManager.DeviceDisableScope.TemporaryWhilePlayerIsInBackground);
            if (!c.enabled) continue;
            // The two usage checks are independent, so a device carrying both usages lands in both
            // lists.
            if (HasUsage(c, CommonUsages.LeftHand))
            {
                // The digital press is "triggerPressed"; "trigger" is the analog axis.
                ButtonControl? y = c.TryGetChildControl("secondaryButton")?.TryCast<ButtonControl>();
                // Y is required because ReadLeft reads Y.isPressed on every entry; the trigger and
                // grip controls may still be null.
                if (y != null)
                leftHands.Add(new LeftHand(c,
                    y,
                    c.TryGetChildControl("triggerPressed")?.TryCast<ButtonControl>(),
                    c.TryGetChildControl("trigger")?.TryCast<AxisControl>(),
                    GripButton(c),
                    c.TryGetChildControl("grip")?.TryCast<AxisControl>()));
            }

            if (HasUsage(c, CommonUsages.RightHand))
            {
                ButtonControl? trigger = c.TryGetChildControl("triggerPressed")?.TryCast<ButtonControl>();
                AxisControl? analog = c.TryGetChildControl("trigger")?.TryCast<AxisControl>();
                // This block ends the loop body, so continue only skips this device.
                if (trigger == null && analog == null) continue;
                rightHands.Add(new RightHand(c,
                    c.TryGetChildControl("primaryButton")?.TryCast<ButtonControl>(),
                    trigger,
                    analog,
                    GripButton(c),
                    c.TryGetChildControl("grip")?.TryCast<AxisControl>(),
                    c.TryGetChildControl("thumbstick")?.TryCast<Vector2Control>()
                        ?? c.TryGetChildControl("primary2DAxis")?.TryCast<Vector2Control>(),
                    c.TryGetChildControl("pointerPosition")?.TryCast<Vector3Control>()
                        ?? c.TryGetChildControl("pointer/position")?.TryCast<Vector3Control>(),
                    c.TryGetChildControl("pointerRotation")?.TryCast<QuaternionControl>()
                        ?? c.TryGetChildControl("pointer/rotation")?.TryCast<QuaternionControl>()));
            }
        }
    }

    // The named press wins where it exists; else "gripButton".
    private static ButtonControl? GripButton(InputDevice device) =>
        device.TryGetChildControl("gripPressed")?.TryCast<ButtonControl>()
            ?? device.TryGetChildControl("gripButton")?.TryCast<ButtonControl>();

    private static bool HasUsage(InputDevice device, InternedString required)
    {
        ReadOnlyArray<InternedString> usages = device.usages;
        for (int i = 0; i < usages.Count; i++)
            if (usages[i] == required) return true;
        return false;
    }

    /// <summary>
    /// Returns false for a null device or a non-XR device, and otherwise checks only that the
    /// needed controls exist, not their types.
    /// </summary>
    private static bool IsWristController(InputDevice device) =>
        device?.TryCast<XRController>() != null
        && ((HasUsage(device, CommonUsages.LeftHand)
             && device.TryGetChildControl("secondaryButton") != null)
            || (HasUsage(device, CommonUsages.RightHand)
             && (device.TryGetChildControl("trigger") != null
                 || device.TryGetChildControl("triggerPressed") != null)));

    // The hand in use is chosen by button activity first: the hand whose Y button is
    // pressed owns activation until its own Y button is released (by device id).
    // Otherwise the tracked hand, else the first.
    private int activationOwner = -1;

    internal LeftHand? ReadLeft(out bool held)
    {
        held = false;
        // While an owner is recorded, only that device is considered, even if another left hand's
        // Y is pressed.
        if (activationOwner >= 0)
        {
            foreach (LeftHand hand in leftHands)
                if (hand.Device.deviceId == activationOwner)
                {
                    held = hand.Y.isPressed;
                    // On release the hand is still returned for this call with held false, and the
                    // next call searches again.
                    if (!held) activationOwner = -1;
                    return hand;
                }

            // The owner is no longer listed, for example after a rebuild, so this call returns
            // null.
            activationOwner = -1;
            return null;
        }

        LeftHand? tracked = null;
        foreach (LeftHand hand in leftHands)
        {
            if (hand.Y.isPressed)
            {
                held = true;
                activationOwner = hand.Device.deviceId;
                return hand;
            }

            // Keeps only the first tracked hand but goes on scanning, because a Y press later in
            // the list wins. For hands [A tracked, B with Y pressed], B is returned with held
            // true.
            tracked ??= hand.Device.isTracked?.isPressed == true ? hand : null;
        }

        return tracked ?? (leftHands.Count > 0 ? leftHands[0] : null);
    }

    // The right controller to read: with several connected, one sharing the left's
    // layout (a tracked one first), else whichever is tracked, else the first.
    internal RightHand? ReadRight(LeftHand? left)
    {
        // A lone right controller is returned without checking its layout or tracking.
        if (rightHands.Count == 1) return rightHands[0];
        RightHand? kin = null, firstTracked = null;
        foreach (RightHand hand in rightHands)
        {
            bool tracked = hand.Device.isTracked?.isPressed == true;
            // With no left hand, left?.Device.layout is null and never equals a device's layout,
            // so only the tracking and first-entry rules apply.
            if (hand.Device.layout == left?.Device.layout)
            {
                if (tracked) return hand;
                kin ??= hand;
            }

            firstTracked ??= tracked ? hand : null;
        }

        // For [R1 with another layout and tracked, R2 with the same layout and untracked], R2 is
        // returned because a layout match outranks tracking.
        return kin ?? firstTracked ?? (rightHands.Count > 0 ? rightHands[0] : null);
    }

    // Keeps wrist controllers running while the game is in the background.
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.ShouldRunDeviceInBackground))]
    private static class BackgroundHands
    {
        private static void Postfix(InputDevice device, ref bool __result)
        {
            // Only ever turns false into true, so devices that already run in the background are
            // unchanged, and nothing is forced while WristMod.Instance is null.
            if (!__result && WristMod.Instance != null && WristControllers.IsWristController(device))
                __result = true;
        }
    }
}
