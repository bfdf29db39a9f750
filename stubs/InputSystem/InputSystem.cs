/*
 * Plain stand-in for Unity's Input System package (com.unity.inputsystem), written from the mod's
 * calls: the device list and onDeviceChange, XR controllers whose named controls the host sets,
 * usages, and the manager that parks devices while the player is in the background. There is no
 * real device: the host writes control values with InputDevice.Set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange { Added, Removed, Disabled, Enabled }

    public static class InputSystem
    {
        internal static readonly List<InputDevice> Devices = new();
        private static int nextDeviceId;

        public static Il2CppSystem.Action<InputDevice, InputDeviceChange> onDeviceChange { get; set; }
        public static ReadOnlyArray<InputDevice> devices => new(Devices.ToArray());
        public static InputManager s_Manager { get; internal set; } = new();

        public static void AddDevice(InputDevice device)
        {
            // There is no duplicate check here, so a device added twice gets a new id and a second
            // place in the list, while the package refuses a device that is already added.
            device.deviceId = ++nextDeviceId;
            device.added = device.enabled = true;
            Devices.Add(device);
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
        }

        internal static void Reset()
        {
            Devices.Clear();
            onDeviceChange = null;
            s_Manager = new();
        }
    }

    public class InputManager
    {
        public enum DeviceDisableScope { Everywhere, InFrontendOnly, TemporaryWhilePlayerIsInBackground }

        public void EnableOrDisableDevice(InputDevice device, bool enable, DeviceDisableScope scope)
        {
            if (scope == DeviceDisableScope.TemporaryWhilePlayerIsInBackground) device.disabledWhileInBackground = !enable;
            else device.disabledInFrontend = !enable;
            device.enabled = !device.disabledWhileInBackground && !device.disabledInFrontend;
            InputSystem.onDeviceChange?.Invoke(device, enable ? InputDeviceChange.Enabled : InputDeviceChange.Disabled);
        }

        /// <summary>XR controllers report no background support of their own.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ShouldRunDeviceInBackground(InputDevice device) => Application.runInBackground && device.canRunInBackground;

        /// <summary>
        /// Losing focus parks every enabled device that should not run in the background; regaining it
        /// brings them back.
        /// </summary>
        public void OnFocusChanged(bool focus)
        {
            foreach (var device in InputSystem.Devices.ToList())
                if (focus ? device.disabledWhileInBackground : device.enabled && !ShouldRunDeviceInBackground(device))
                    EnableOrDisableDevice(device, focus, DeviceDisableScope.TemporaryWhilePlayerIsInBackground);
        }
    }

    public class InputControl : Il2CppObjectBase
    {
        private readonly Dictionary<string, InputControl> children = new();
        internal object State;

        public string path { get; private set; }
        public string layout { get; private protected set; }
        /// <summary>
        /// Only a direct child's exact, case-sensitive name matches here, while the package also
        /// takes nested paths and wildcards and ignores case.
        /// </summary>
        public InputControl TryGetChildControl(string path) => children.GetValueOrDefault(path);

        private protected void Add(string name, InputControl control)
        {
            // Paths are built from the layout, so both hands here share paths such as
            // /XRController/trigger, while the package names each device uniquely.
            control.path = $"/{layout}/{name}";
            children[name] = control;
        }
    }

    public class InputDevice : InputControl
    {
        public bool canRunInBackground { get; internal set; }
        public int deviceId { get; internal set; }
        public bool added { get; internal set; }
        public bool enabled { get; internal set; }
        public bool disabledWhileInBackground { get; internal set; }
        public bool disabledInFrontend { get; internal set; }
        public ReadOnlyArray<InternedString> usages { get; private protected set; }

        /// <summary>The host's way to move a control: a float for buttons and axes, else the control's value type.</summary>
        public void Set(string control, object value) => TryGetChildControl(control).State = value;
    }

    public class TrackedDevice : InputDevice
    {
        public ButtonControl isTracked => (ButtonControl)TryGetChildControl("isTracked");
        public IntegerControl trackingState => (IntegerControl)TryGetChildControl("trackingState");
        public Vector3Control devicePosition => (Vector3Control)TryGetChildControl("devicePosition");
        public QuaternionControl deviceRotation => (QuaternionControl)TryGetChildControl("deviceRotation");
    }

    public static class CommonUsages
    {
        public static InternedString LeftHand => new("LeftHand");
        public static InternedString RightHand => new("RightHand");
    }
}

namespace UnityEngine.InputSystem.XR
{
    public class XRController : TrackedDevice
    {
        /// <summary>A hand controller with the controls of a typical XR controller layout.</summary>
        public XRController(string layout, params InternedString[] usages)
        {
            this.layout = layout;
            this.usages = new(usages);
            foreach (var name in new[] { "isTracked", "primaryButton", "secondaryButton", "triggerPressed", "gripPressed" })
                Add(name, new ButtonControl());
            Add("trigger", new AxisControl());
            Add("grip", new AxisControl());
            Add("trackingState", new IntegerControl());
            Add("thumbstick", new Vector2Control());
            foreach (var name in new[] { "devicePosition", "pointerPosition" }) Add(name, new Vector3Control());
            foreach (var name in new[] { "deviceRotation", "pointerRotation" }) Add(name, new QuaternionControl());
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl
    {
        public float ReadValue() => State is float value ? value : 0;
    }

    public class ButtonControl : AxisControl
    {
        public bool isPressed => ReadValue() >= .5f;
    }

    public class IntegerControl : InputControl
    {
        public int ReadValue() => State is int value ? value : 0;
    }

    public class Vector2Control : InputControl
    {
        public Vector2 ReadValue() => State is Vector2 value ? value : default;
    }

    public class Vector3Control : InputControl
    {
        public Vector3 ReadValue() => State is Vector3 value ? value : default;
    }

    public class QuaternionControl : InputControl
    {
        public Quaternion ReadValue() => State is Quaternion value ? value : default;
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>
    /// This array cannot be enumerated in this stub, unlike the package's IReadOnlyList, so only
    /// Count and the indexer reach its items.
    /// </summary>
    public readonly struct ReadOnlyArray<TValue>
    {
        private readonly TValue[] items;
        public ReadOnlyArray(TValue[] items) => this.items = items;
        public int Count => items?.Length ?? 0;
        public TValue this[int index] => items[index];
    }

    /// <summary>Compares without regard to case, as the Input System's interned names do.</summary>
    public readonly struct InternedString
    {
        private readonly string text;
        public InternedString(string text) => this.text = text?.ToLowerInvariant();
        public static bool operator ==(InternedString a, InternedString b) => a.text == b.text;
        public static bool operator !=(InternedString a, InternedString b) => !(a == b);
        /// <summary>
        /// This returns the lower-cased text, so LeftHand prints as lefthand, while the package's
        /// InternedString keeps and returns the original casing.
        /// </summary>
        public override string ToString() => text;
    }
}

namespace UnityEngine.InputSystem.UI
{
    public sealed class InputSystemUIInputModule : EventSystems.BaseInputModule
    {
        public Transform xrTrackingOrigin { get; set; }
        public InputActionReference trackedDevicePosition { get; set; }
        public InputActionReference trackedDeviceOrientation { get; set; }
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class InputActionReference
    {
        public InputAction action { get; set; }
    }

    public sealed class InputAction
    {
        /// <summary>
        /// This is settable here so the host can bind it straight to a control, while the package's
        /// is read-only and set by the action's bindings.
        /// </summary>
        public InputControl activeControl { get; set; }
    }
}
