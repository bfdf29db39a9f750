/*
 * A scripted VR session on the stand-in host: lays a fresh game scene, loads WristUiF the way
 * MelonLoader does, and moves the stand-in controllers frame by frame. The example's script and
 * the tests both play through it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Il2CppRUMBLE;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem.XR;

namespace WristUiF.Example;

public sealed class Session
{
    // Rolled so the watch on the left wrist faces up (the mod rolls the controller 90 degrees more).
    public static readonly Quaternion FaceUp = Quaternion.AngleAxis(-90, Vector3.forward);
    public static readonly Quaternion FaceDown = Quaternion.AngleAxis(90, Vector3.forward);
    // The right hand rests low and to the side, well out of reach of the panel's frame.
    public static readonly Vector3 RightHandRest = new(.15f, 1.25f, .1f);

    public readonly GameScene Scene;
    public MelonBase Mod { get; private set; }

    public Session(bool settingsWindow = true, bool load = true)
    {
        Scene = GameScene.Load(settingsWindow);
        MelonHost.UserDataDirectory = Path.Combine(Path.GetTempPath(), "WristUiF-" + Guid.NewGuid().ToString("N"));
        GameScene.Track(Scene.Left, new(-.2f, 1.2f, .3f), FaceUp);
        GameScene.Track(Scene.Right, RightHandRest, Quaternion.identity);
        if (load) Load();
    }

    public void Load() => Mod = MelonHost.Load(typeof(WristMod).Assembly);

    public JsonElement Status => JsonDocument.Parse(WristMod.Status()).RootElement;

    public void Tick(int frames = 1)
    {
        for (int i = 0; i < frames; i++) MelonHost.Frame();
    }

    public void Press(XRController hand, string control, bool down) => hand.Set(control, down ? 1f : 0f);

    /// <summary>Holds Y with the watch face up until the panel opens; false if it does not within a second.</summary>
    public bool Open()
    {
        Press(Scene.Left, "secondaryButton", true);
        for (int i = 0; i < 90 && !WristMod.IsProjectionOpen; i++) Tick();
        Tick(3);
        return WristMod.IsProjectionOpen;
    }

    /// <summary>The wrist copy of the settings window.</summary>
    public Transform WristWindow => Find("Wrist UiF MainWindow");
    public Transform DesktopWindow => Find("MainWindow");

    public static Transform Find(string name) =>
        Resources.FindObjectsOfTypeAll<Transform>().FirstOrDefault(t => t.name == name && t.gameObject.activeInHierarchy);

    /// <summary>Where a control of the wrist copy shows on the panel, in world space.</summary>
    public static Vector3 PanelPoint(Transform control)
    {
        var camera = Resources.FindObjectsOfTypeAll<Camera>().Single(c => c.name == "Wrist UiF controls");
        Vector2 Pixel(RectTransform rect, Vector2 at)
        {
            var r = rect.rect;
            return RectTransformUtility.WorldToScreenPoint(camera, rect.TransformPoint(new(r.xMin + r.width * at.x, r.yMin + r.height * at.y)));
        }
        var window = (RectTransform)Find("Wrist UiF MainWindow");
        // The panel shows the window's 830 pixels across the frame's width.
        float metresPerPixel = JsonDocument.Parse(WristMod.Status()).RootElement.GetProperty("frameWidth").GetSingle() / 830;
        var local = (Pixel((RectTransform)control, new(.5f, .5f)) - Pixel(window, new(.5f, .5f))) * metresPerPixel;
        return Find("Wrist UiF reading face").TransformPoint(local);
    }

    /// <summary>Points the right hand's aim from its rest at a world point and lets the smoothed ray settle.</summary>
    public void Aim(Vector3 target, Vector3? from = null)
    {
        var origin = from ?? Scene.Origin.TransformPoint(RightHandRest);
        var rotation = Quaternion.Inverse(Scene.Origin.rotation) * Quaternion.LookRotation(target - origin, Vector3.up);
        GameScene.Track(Scene.Right, Scene.Origin.InverseTransformPoint(origin), rotation);
        Tick(8);
    }

    public void AimAt(Transform control) => Aim(PanelPoint(control));

    /// <summary>Where a key of the wrist keyboard is, in world space.</summary>
    public static Vector3 KeyPoint(string label)
    {
        var key = KeyboardLayout.Keys.Single(k => k.Plain == label);
        return Find("Wrist UiF keyboard").TransformPoint(new((key.Left + key.Right) / 2f, (key.Bottom + key.Top) / 2f));
    }

    /// <summary>Clicks the keys of the wrist keyboard one after another.</summary>
    public void Type(params string[] labels)
    {
        foreach (var label in labels)
        {
            Aim(KeyPoint(label));
            Click();
        }
    }

    /// <summary>A full trigger press and release, each held long enough to pass the one-frame delay.</summary>
    public void Click(XRController hand = null, string control = "triggerPressed")
    {
        Press(hand ?? Scene.Right, control, true);
        Tick(3);
        Press(hand ?? Scene.Right, control, false);
        Tick(3);
    }
}
