/*
 * Plain stand-in for the game's own types (Il2CppRUMBLE, Il2Cpp), written from the mod's calls: the
 * player manager and its local VR player, whose controllers follow the XR devices' poses, the
 * shiftstone sockets, and the movement that turns the rig from the right stick every frame.
 */
using System.Runtime.CompilerServices;
using Il2Cpp;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRUMBLE.Players.Subsystems;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.InputSystem.XR;

namespace Il2CppRUMBLE.Utilities
{
    public class Singleton<T> : MonoBehaviour where T : class
    {
        public static T instance;
        internal override void Awake() => instance = this as T;
    }
}

namespace Il2CppRUMBLE.Managers
{
    public sealed class PlayerManager : Utilities.Singleton<PlayerManager>
    {
        public Players.Player LocalPlayer;
    }
}

namespace Il2CppRUMBLE.Input
{
    public sealed class InputManager
    {
        public enum Hand { Left, Right }
    }
}

namespace Il2CppRUMBLE.Players
{
    public sealed class Player
    {
        public PlayerController Controller;
    }

    public sealed class PlayerController : MonoBehaviour
    {
        public PlayerVR PlayerVR;
        public PlayerShiftstones PlayerShiftstones;
        public PlayerMovement PlayerMovement;
    }

    /// <summary>One tracked part of the VR rig.</summary>
    public sealed class PlayerTracker
    {
        public Transform Transform;
    }

    public sealed class PlayerVR : MonoBehaviour
    {
        public PlayerTracker leftController, rightController, headset;
        public Transform origin;

        /// <summary>Each hand follows the pose, in tracking space, of the controller with its usage.</summary>
        internal override void Update()
        {
            Follow(leftController, CommonUsages.LeftHand);
            Follow(rightController, CommonUsages.RightHand);
        }

        private static void Follow(PlayerTracker tracker, InternedString usage)
        {
            var device = Hand(usage);
            if (tracker?.Transform is not { } hand || device == null || !device.isTracked.isPressed) return;
            hand.localPosition = device.devicePosition.ReadValue();
            hand.localRotation = device.deviceRotation.ReadValue();
        }

        internal static XRController Hand(InternedString usage)
        {
            foreach (var device in InputSystem.Devices)
                if (device is XRController controller && controller.enabled)
                    for (int i = 0; i < controller.usages.Count; i++)
                        if (controller.usages[i] == usage) return controller;
            return null;
        }
    }
}

namespace Il2CppRUMBLE.Players.Subsystems
{
    public sealed class PlayerShiftstones : MonoBehaviour
    {
        public Il2CppReferenceArray<ShiftstoneSocket> shiftStoneSockets;
    }

    public sealed class PlayerMovement : MonoBehaviour
    {
        public Vector2 CurrentRawTurnInput;
        /// <summary>Degrees of the up and down slices of the stick; the rest turns sideways.</summary>
        public float topBotAngleSlice = 60;
        internal Transform Rig;
        private bool turned;

        internal override void Update()
        {
            CurrentRawTurnInput = Players.PlayerVR.Hand(CommonUsages.RightHand)?.TryGetChildControl("thumbstick") is UnityEngine.InputSystem.Controls.Vector2Control stick
                ? stick.ReadValue() : Vector2.zero;
            ProcessTurnInput();
        }

        /// <summary>
        /// Snap turns once per push: down turns the rig around, sideways turns it 45 degrees that
        /// way, up does nothing. The stick must come back under 0.2 before the next turn.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessTurnInput()
        {
            var input = CurrentRawTurnInput;
            if (input.sqrMagnitude < .04f) { turned = false; return; }
            if (turned) return;
            turned = true;
            float degrees = Vector2.Angle(Vector2.down, input) <= topBotAngleSlice / 2 ? 180
                : Vector2.Angle(new Vector2(0, 1), input) <= topBotAngleSlice / 2 ? 0 : input.x > 0 ? 45 : -45;
            Rig.rotation = Quaternion.AngleAxis(degrees, Vector3.up) * Rig.rotation;
        }
    }
}

namespace Il2Cpp
{
    public sealed class ShiftstoneSocket : MonoBehaviour
    {
        public Il2CppRUMBLE.Input.InputManager.Hand hand;
        public Transform shiftstonePlacementTransform;
    }
}
