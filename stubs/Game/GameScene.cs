/*
 * Plain stand-in for the game's start-up, the host's part rather than a package's API: resets
 * every stand-in, then lays out what the game has loaded when the mod runs (layers and URP shaders,
 * the desktop EventSystem with its UI input module, two XR hand controllers, the local VR player
 * and, when asked, the UIFramework settings window).
 */
using System.Linq;
using Il2Cpp;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.Players;
using Il2CppRUMBLE.Players.Subsystems;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.InputSystem.XR;
using Hand = Il2CppRUMBLE.Input.InputManager.Hand;

namespace Il2CppRUMBLE
{
    public sealed class GameScene
    {
        public XRController Left { get; private set; }
        public XRController Right { get; private set; }
        public PlayerVR PlayerVR { get; private set; }
        public PlayerMovement Movement { get; private set; }
        public Transform Origin => PlayerVR.origin;
        public Transform Head => PlayerVR.headset.Transform;

        public static GameScene Load(bool settingsWindow = true)
        {
            foreach (var melon in MelonHost.Loaded.ToList()) MelonHost.Unload(melon);
            foreach (var o in Object.Live.OfType<GameObject>().Where(go => !go.transform.parent).ToList()) Object.Destroy(o);
            Object.Live.Clear();
            EventSystem.m_EventSystems.Clear();
            InputSystem.Reset();
            Time.Reset();
            Application.runInBackground = false;
            MelonPreferences.Categories.Clear();
            MelonEvents.OnLateUpdate = new();
            (UIFramework.UI.Root, UIFramework.UI.MainWindow) = (new(), null);
            PlayerManager.instance = null;
            LayerMask.Names.Clear();
            foreach (var (layer, name) in new[] { (0, "Default"), (5, "UI"), (27, "ScreenFade") }) LayerMask.Names[name] = layer;
            LoadShaders();

            var scene = new GameScene
            {
                Left = new XRController("XRController", CommonUsages.LeftHand),
                Right = new XRController("XRController", CommonUsages.RightHand),
            };
            InputSystem.AddDevice(scene.Left);
            InputSystem.AddDevice(scene.Right);
            var player = new GameObject("Player");
            var origin = Child("Origin", player.transform, Vector3.zero);
            var vr = scene.PlayerVR = player.AddComponent<PlayerVR>();
            vr.origin = origin;
            vr.headset = new() { Transform = Child("Headset", origin, new(0, 1.6f, 0)) };
            vr.leftController = new() { Transform = Child("LeftController", origin, new(-.2f, 1.2f, .3f)) };
            vr.rightController = new() { Transform = Child("RightController", origin, new(.2f, 1.2f, .3f)) };
            var controller = player.AddComponent<PlayerController>();
            controller.PlayerVR = vr;
            controller.PlayerMovement = scene.Movement = player.AddComponent<PlayerMovement>();
            scene.Movement.Rig = origin;
            controller.PlayerShiftstones = player.AddComponent<PlayerShiftstones>();
            controller.PlayerShiftstones.shiftStoneSockets = new(new[] { Socket(vr.rightController, Hand.Right), Socket(vr.leftController, Hand.Left) });
            new GameObject("Managers").AddComponent<PlayerManager>().LocalPlayer = new() { Controller = controller };

            var events = new GameObject("EventSystem");
            events.AddComponent<EventSystem>();
            var module = events.AddComponent<InputSystemUIInputModule>();
            module.xrTrackingOrigin = origin;
            module.trackedDevicePosition = new() { action = new() { activeControl = scene.Right.TryGetChildControl("pointerPosition") } };
            module.trackedDeviceOrientation = new() { action = new() { activeControl = scene.Right.TryGetChildControl("pointerRotation") } };
            if (settingsWindow) UIFramework.UI.Create();
            return scene;
        }

        /// <summary>Loads whichever of the game's URP shaders are not loaded.</summary>
        public static void LoadShaders()
        {
            foreach (var name in new[] { "Universal Render Pipeline/Unlit", "Universal Render Pipeline/Lit", "UI/Default" })
                if (!Shader.Find(name)) _ = new Shader(name);
        }

        /// <summary>Tracks a controller at a pose in tracking space, its aim pointing the same way.</summary>
        public static void Track(XRController hand, Vector3 position, Quaternion rotation)
        {
            hand.Set("isTracked", 1f);
            hand.Set("trackingState", 3);
            hand.Set("devicePosition", position);
            hand.Set("pointerPosition", position);
            hand.Set("deviceRotation", rotation);
            hand.Set("pointerRotation", rotation);
        }

        private static Transform Child(string name, Transform parent, Vector3 at)
        {
            var child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = at;
            return child;
        }

        // A shiftstone socket on a hand, its placement just behind the controller's grip.
        private static ShiftstoneSocket Socket(PlayerTracker hand, Hand side)
        {
            var socket = Child($"{side}ShiftstoneSocket", hand.Transform, Vector3.zero).gameObject.AddComponent<ShiftstoneSocket>();
            socket.hand = side;
            socket.shiftstonePlacementTransform = Child("Placement", socket.transform, new(-.02f, -.04f, -.03f));
            return socket;
        }
    }
}
