/*
 * Mirrors the desktop settings window onto a wrist panel in VR and gives it its own input.
 * LiveWindow first finds the on-screen window and its inactive template, then builds a hidden rig
 * far off the origin. The rig's camera renders a clone of the template into a render texture, and
 * the clone shares the desktop's RootModel. The call order is FindDesktop, then Open, then Refresh
 * while open, then Close, with Dispose tearing everything down. While the wrist is open, the
 * Raycast patch keeps other pointers off the clone, and MenuTurn holds back downward stick turns.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.Players.Subsystems;
using Il2CppRUMBLE.Utilities;
using Il2CppTMPro;
using UIFramework;
using UIFramework.Adapters;
using UIFramework.Models;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Vec3Array = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Vector3>;

// Richer wrist controls using the modern UI Framework.
//
// The live controls are a copy of the desktop window kept on an off-screen rig.
// Its camera renders them to a texture, and the wrist reads that finished image
// as its material.

namespace WristUiF;

internal static class KeyboardLayout
{
    /// <summary>
    /// Layout units that the keys tile exactly, with y running upward, so row 0 sits at the top.
    /// </summary>
    public const int Width = 540;
    public const int Height = 182;

    /// <summary>
    /// A key's cell in layout units. Neighbouring cells share edges, and hits are tested against
    /// the inset face instead.
    /// </summary>
    internal sealed record Key(string Plain, string Shifted,
        int Left, int Bottom, int Right, int Top)
    {
        /// <summary>
        /// The face is inset 2 units on every side, leaving a 4-unit gap between neighbours.
        /// Contains is half-open, so a point exactly on FaceRight or FaceTop misses.
        /// </summary>
        public int FaceLeft => Left + 2;
        public int FaceRight => Right - 2;
        public int FaceBottom => Bottom + 2;
        public int FaceTop => Top - 2;
        public bool Contains(float x, float y) =>
            x >= FaceLeft && x < FaceRight && y >= FaceBottom && y < FaceTop;
    }

    /// <summary>
    /// Four character rows and one function row, each split evenly across Width. For row 0 (12
    /// keys), key 0 spans x 0 to 45 and y 145 to 182. On the function row (8 keys), widths
    /// alternate between 67 and 68 from integer division.
    /// </summary>
    private static Key[] Build()
    {
        // Each plain row and its shifted row must have equal length, because they are indexed
        // together.
        var rows = new[] { "1234567890-=", "qwertyuiop[]", "asdfghjkl;'\\", "zxcvbnm,./`" };
        var shifted = new[] { "!@#$%^&*()_+", "QWERTYUIOP{}", "ASDFGHJKL:\"|", "ZXCVBNM<>?~" };
        var functions = new[] { "Shift", "◀", "▶", "Space", "Back", "Del", "Cancel", "Enter" };
        var keys = new List<Key>();
        for (int row = 0; row < 5; row++)
        {
            bool bottom = row == 4;
            int count = bottom ? functions.Length : rows[row].Length;
            for (int index = 0; index < count; index++)
            {
                // Function keys use the same label whether shifted or not.
                string plain = bottom ? functions[index] : rows[row][index].ToString();
                string cased = bottom ? functions[index] : shifted[row][index].ToString();
                // A key's Right and the next key's Left come from the same expression, so integer
                // rounding never leaves a gap or an overlap.
                keys.Add(new Key(plain, cased, Width * index / count,
                    Height * (4 - row) / 5, Width * (index + 1) / count,
                    Height * (5 - row) / 5));
            }
        }
        return keys.ToArray();
    }

    public static readonly Key[] Keys = Build();
}

[HarmonyPatch(typeof(GraphicRaycaster), nameof(GraphicRaycaster.Raycast),
    new Type[] { typeof(PointerEventData), typeof(Il2CppSystem.Collections.Generic.List<RaycastResult>) })]
internal static class WristRaycasts
{
    // While the wrist is open, only the wrist's own pointer raycasts into the
    // wrist copy; every other pointer skips its raycasters.
    private static bool Prefix(GraphicRaycaster __instance, PointerEventData __0)
    {
        // Returning true runs the original raycast. The raycast is skipped only when the wrist is
        // active, the pointer isn't the wrist's, and the raycaster belongs to the wrist canvas.
        var window = WristMod.Instance?.Window;
        return window == null || !window.Active ||
            __0.pointerId == LiveWindow.PointerId ||
            !window.Owns(__instance.transform);
    }
}

/// <summary>
/// Owns the hidden rig, its render texture and the cloned window. It also keeps the pixel areas
/// that the wrist reads from the texture.
/// </summary>
internal sealed class LiveWindow : IDisposable
{
    // A negative pointer id clear of the ids the mouse uses.
    internal const int PointerId = -9371;

    internal UnityEngine.RenderTexture Texture { get; private set; }

    internal UnityEngine.Rect WindowRect { get; private set; }

    // The window's pixel rectangle joined with any open dropdown lists.
    internal UnityEngine.Rect Bounds { get; private set; }

    /// <summary>
    /// Texture is null whenever the window is closed, and Unity's object truth test makes a
    /// destroyed texture count as inactive too.
    /// </summary>
    internal bool Active => Texture;
    /// <summary>
    /// Counts calls to Refresh, including the forced one inside Open.
    /// </summary>
    internal int CapturedFrames { get; private set; }

    internal bool DesktopVisible => desktop && desktop.gameObject.activeInHierarchy;
    internal bool Showing => Coordinator && Coordinator.gameObject.activeInHierarchy;
    internal Transform CanvasTransform => canvas ? canvas.transform : null;

    internal WindowCoordinator Coordinator { get; private set; }

    internal WindowSync Sync { get; private set; }
    internal EventSystem EventSystem { get; private set; }
    internal GameObject TitleHandle { get; private set; }

    /// <summary>
    /// True for the wrist canvas and everything under it. False before Build or after Dispose.
    /// </summary>
    internal bool Owns(Transform target) =>
        canvas && target &&
        (target == canvas.transform || target.IsChildOf(canvas.transform));

    /// <summary>
    /// Returns at once once both objects are cached. Otherwise it scans all loaded canvases,
    /// including inactive ones, at most once per second of unscaled time.
    /// </summary>
    internal bool FindDesktop()
    {
        if (desktop && template) return true;
        if (Time.unscaledTime < nextFind) return false;
        nextFind = Time.unscaledTime + 1f;
        foreach (Canvas overlay in Resources.FindObjectsOfTypeAll<Canvas>())
        {
            // Skips canvases without a valid scene, such as prefab assets, and any that aren't
            // screen-space overlays.
            if (!overlay || !overlay.gameObject.scene.IsValid() ||
                overlay.renderMode != RenderMode.ScreenSpaceOverlay) continue;
            var found = overlay.transform.Find("MainWindow")
                ?.GetComponent<WindowCoordinator>();
            // Build casts the model to RootModel, so only a root window is accepted.
            if (found == null || found.Model is not RootModel) continue;

            // The inactive copy in hidden storage is the template for the wrist.
            var storage = overlay.transform.parent?.Find("HiddenStorage/Root");
            // The template must itself carry a WindowCoordinator, because Build takes one from the
            // clone.
            if (!storage || !storage.GetComponent<WindowCoordinator>()) continue;

            desktop = found;
            template = storage.gameObject;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Needs FindDesktop to have succeeded. The rig stays inactive until Open and survives scene
    /// loads.
    /// </summary>
    private void Build()
    {
        rig = new GameObject("Wrist UiF controls");
        rig.SetActive(false);
        Object.DontDestroyOnLoad(rig);
        rig.transform.position = new Vector3(0f, 0f, -30000f);
        camera = rig.AddComponent<Camera>();
        camera.stereoTargetEye = StereoTargetEyeMask.None;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = Color.clear;
        camera.orthographic = true;
        camera.nearClipPlane = 0.1f;
        // The near and far planes bracket the canvas, which sits at planeDistance 1.
        camera.farClipPlane = 2f;
        // Keep exactly the UI layer.
        camera.cullingMask = 1 << template.layer;
        camera.allowMSAA = camera.useOcclusionCulling =
            camera.allowHDR = false;
        camera.depth = -50f;
        var additionalData = rig.AddComponent<UniversalAdditionalCameraData>();
        // Rendered as a flat camera, without XR stereo, shadows or post-processing.
        additionalData.renderPostProcessing = additionalData.renderShadows =
            additionalData.allowXRRendering = false;

        // Stays disabled except inside an InputScope, so it never competes with the game's own
        // EventSystem the rest of the time.
        EventSystem = rig.AddComponent<EventSystem>();
        EventSystem.sendNavigationEvents = false;
        EventSystem.enabled = false;

        var canvasObject = new GameObject("Wrist UiF canvas",
            Il2CppType.Of<RectTransform>()) { layer = template.layer };
        canvasObject.transform.SetParent(rig.transform, false);
        canvas = canvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceCamera;
        canvas.worldCamera = camera;
        canvas.planeDistance = 1f;
        // Copies the desktop canvas's shader channels so text and graphics get the same vertex
        // data.
        canvas.additionalShaderChannels = desktop
            .GetComponentInParent<Canvas>(true).additionalShaderChannels;
        canvasObject.AddComponent<GraphicRaycaster>();

        var instance = Object.Instantiate(template, canvasObject.transform, false);
        instance.name = "Wrist UiF MainWindow";
        // The clone's drag, scale and stretch handles are switched off so its layout stays fixed.
        instance.GetComponentInChildren<DragHandle>(true).enabled = false;
        instance.GetComponentInChildren<ScaleHandle>(true).enabled = false;
        instance.GetComponentInChildren<StretchHandle>(true).enabled = false;

        window = instance.GetComponent<RectTransform>();
        // Centres the clone at a fixed 830 by 600 size within the canvas.
        window.anchorMin = window.anchorMax = window.pivot = new Vector2(.5f, .5f);
        window.anchoredPosition = Vector2.zero;
        window.localScale = Vector3.one;
        window.sizeDelta = new Vector2(830, 600);
        TitleHandle = instance.transform.Find("Ribbon/DragHandle").gameObject;

        Coordinator = instance.GetComponent<WindowCoordinator>();
        // The clone is given the desktop's model instance, and WindowSync is built over the two
        // coordinators.
        Coordinator.SetModel((RootModel)desktop.Model);
        Sync = new WindowSync(desktop, Coordinator);
    }

    internal void Open()
    {
        if (!rig) Build();
        // Each Open makes a fresh 1280 by 960 texture with a 24-bit depth buffer, and Close
        // destroys it.
        Texture = new UnityEngine.RenderTexture(1280, 960, 24, RenderTextureFormat.ARGB32)
        {
            name = "Wrist UiF controls RGBA", filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp, useMipMap = false, antiAliasing = 1
        };
        if (!Texture.Create()) throw new InvalidOperationException("Could not create the wrist render texture.");
        camera.targetTexture = Texture;
        camera.aspect = (float)Texture.width / Texture.height;
        // The orthographic size is half the texture height and the aspect matches the texture, so
        // the camera frames exactly one texture's worth of canvas.
        camera.orthographicSize = Texture.height * .5f;
        Coordinator.gameObject.SetActive(true);
        rig.SetActive(true);
        Sync.RefreshFromDesktop();

        // Lay out the full hierarchy before the first capture.
        Canvas.ForceUpdateCanvases(); Refresh(true);
    }

    /// <summary>
    /// Meant for a using block around work that should see the wrist as EventSystem.current.
    /// </summary>
    internal InputScope UseInput() => new InputScope(EventSystem);

    private WindowCoordinator desktop;
    private GameObject template;
    private GameObject rig;
    private Camera camera;
    private Canvas canvas;
    private RectTransform window;
    private float nextFind;
    private float nextPopupScan;

    // Puts the wrist's EventSystem first while input is routed to it.
    internal readonly struct InputScope : System.IDisposable
    {
        private readonly EventSystem wrist;
        private readonly EventSystem previous;
        internal InputScope(EventSystem wrist)
        {
            this.wrist = wrist;
            previous = EventSystem.current;
            // For a missing or inactive wrist nothing is changed, but Dispose still runs.
            if (!wrist || !wrist.gameObject.activeInHierarchy) return;

            wrist.enabled = true;
            var all = EventSystem.m_EventSystems;
            // EventSystem.current reads the first entry of this list, so moving the wrist to index
            // 0 makes it current.
            int index = all.IndexOf(wrist);
            if (index > 0)
            {
                all.RemoveAt(index);
                all.Insert(0, wrist);
            }
        }

        public void Dispose()
        {
            if (!wrist) return;
            try
            {
                var selected = wrist.currentSelectedGameObject;
                var field = selected ? selected.GetComponent<TMP_InputField>() : null;
                // An input field flagged to activate on its next update is activated now, while
                // the wrist is still current and enabled.
                if (field && field.m_ShouldActivateNextUpdate &&
                    EventSystem.current == wrist)
                {
                    field.m_ShouldActivateNextUpdate = false;
                    if (!field.isFocused) field.ActivateInputFieldInternal();
                }
            }
            finally
            {
                // If the wrist was already current when the scope opened, an outer scope owns it
                // and it stays enabled.
                if (previous != wrist) wrist.enabled = false;
            }
        }
    }

    // Screen corners of wrist rects use the wrist camera; others use none.
    private readonly Vec3Array corners = new(4);
    /// <summary>
    /// Both lists are filled by Refresh and emptied by Close.
    /// </summary>
    private readonly List<RectTransform> popups = new();
    private readonly List<GraphicRaycaster> raycasters = new();

    /// <summary>
    /// Clears hits, then appends results from each cached, live raycaster in scan order.
    /// </summary>
    internal void Raycast(PointerEventData data, Il2CppSystem.Collections.Generic.List<RaycastResult> hits)
    {
        hits.Clear();
        foreach (var raycaster in raycasters)
        {
            if (!raycaster || !raycaster.isActiveAndEnabled) continue;
            raycaster.Raycast(data, hits);
        }
    }

    /// <summary>
    /// Acts only while the wrist is current and not already selecting. The target must be null,
    /// which clears the selection, or lie on the wrist canvas, and must differ from the current
    /// selection.
    /// </summary>
    internal static void Select(GameObject target, BaseEventData data = null)
    {
        var mod = WristMod.Instance;
        var wrist = mod?.Window?.EventSystem;
        var current = EventSystem.current;
        if (!wrist || current != wrist || wrist.alreadySelecting ||
            (target && !mod.Window.Owns(target.transform)) ||
            wrist.currentSelectedGameObject == target) return;
        data ??= new BaseEventData(wrist);
        wrist.SetSelectedGameObject(target, data);
        // If the normal call left the selection unchanged, the swap is done by hand. The guard is
        // held so handlers can't start a nested selection.
        if (wrist.currentSelectedGameObject == target) return;

        wrist.m_SelectionGuard = true;
        try
        {
            var previous = wrist.currentSelectedGameObject;
            if (previous) ExecuteEvents.Execute(previous, data, ExecuteEvents.deselectHandler);
            wrist.m_CurrentSelected = target;
            if (target) ExecuteEvents.Execute(target, data, ExecuteEvents.selectHandler);
        }
        finally
        {
            wrist.m_SelectionGuard = false;
        }
    }

    // Measures the window and any open dropdown lists; the raycasters and
    // dropdowns are rescanned at most every 0.15 seconds unless forced.
    internal void Refresh(bool force = false)
    {
        // WindowRect is remeasured on every call, while the lists are rescanned only when forced
        // or due. Texture must exist, so Open has to run first.
        WindowRect = PixelRect(window);
        if (force || Time.unscaledTime >= nextPopupScan)
        {
            raycasters.Clear();
            foreach (GraphicRaycaster raycaster in canvas.GetComponentsInChildren<GraphicRaycaster>(false))
                raycasters.Add(raycaster);
            popups.Clear();
            foreach (Canvas child in canvas.GetComponentsInChildren<Canvas>(false))
            {
                // Open dropdown lists are recognised by name alone.
                if (child.name == "Dropdown List")
                    popups.Add(child.GetComponent<RectTransform>());
            }
            nextPopupScan = Time.unscaledTime + 0.15f;
        }

        var area = WindowRect;
        foreach (var popup in popups)
        {
            if (!popup || !popup.gameObject.activeInHierarchy) continue;
            var rect = PixelRect(popup);
            // Grows the area to cover each active dropdown list.
            area = UnityEngine.Rect.MinMaxRect(Mathf.Min(area.xMin, rect.xMin), Mathf.Min(area.yMin, rect.yMin),
                Mathf.Max(area.xMax, rect.xMax), Mathf.Max(area.yMax, rect.yMax));
        }
        // Pads by 2 pixels and clamps to the texture. If the canvas maps one unit to one pixel,
        // the 830 by 600 window spans x 225 to 1055 and y 180 to 780, giving Bounds 223, 178,
        // 1057, 782.
        Bounds = UnityEngine.Rect.MinMaxRect(
            Mathf.Clamp(area.xMin - 2f, 0f, Texture.width),
            Mathf.Clamp(area.yMin - 2f, 0f, Texture.height),
            Mathf.Clamp(area.xMax + 2f, 0f, Texture.width),
            Mathf.Clamp(area.yMax + 2f, 0f, Texture.height));
        CapturedFrames++;
    }

    /// <summary>
    /// Takes the min and max of all four projected corners, so rotated rects still give an
    /// enclosing box. Wrist rects come out in texture pixels, and others in screen pixels.
    /// </summary>
    internal UnityEngine.Rect PixelRect(RectTransform rect)
    {
        rect.GetWorldCorners(corners);
        var view = Owns(rect) ? camera : null;
        var min = RectTransformUtility.WorldToScreenPoint(view, corners[0]);
        var max = min;
        for (int index = 1; index < 4; index++)
        {
            var point = RectTransformUtility.WorldToScreenPoint(view, corners[index]);
            min = Vector2.Min(min, point);
            max = Vector2.Max(max, point);
        }
        return UnityEngine.Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    /// <summary>
    /// Frees the texture but keeps the rig and clone, so the next Open reuses them.
    /// </summary>
    internal void Close()
    {
        Sync?.EndPreviews();
        if (rig) rig.SetActive(false);
        if (camera) camera.targetTexture = null;
        if (Texture)
        {
            Texture.Release();
            Object.Destroy(Texture);
            Texture = null;
        }
        popups.Clear();
        raycasters.Clear();
    }

    public void Dispose()
    {
        Close();
        Sync = null;
        if (rig) Object.Destroy(rig);
        TitleHandle = null;
        rig = template = null;
        desktop = Coordinator = null;
        camera = null;
        canvas = null;
        window = null;
        EventSystem = null;
        // Resetting the throttle lets the next FindDesktop scan immediately.
        nextFind = 0f;
    }
}

[HarmonyPatch(typeof(PlayerMovement), "ProcessTurnInput")]
internal static class MenuTurn
{
    /// <summary>
    /// The player whose downward push is being suppressed. Suppression outlives the projection
    /// until the stick returns to rest.
    /// </summary>
    private static PlayerMovement held;

    internal static void Reset() => held = null;

    // While the projection is open, a downward turn push belongs to the menu;
    // it stays suppressed until the stick returns to rest.
    private static bool Prefix(PlayerMovement __instance)
    {
        if (!WristMod.IsProjectionOpen && held != __instance) return true;
        // Only the local player's movement is ever suppressed.
        if (Singleton<PlayerManager>.instance?.LocalPlayer?.Controller?.PlayerMovement != __instance)
            return true;
        var input = __instance.CurrentRawTurnInput;
        // A squared magnitude under 0.04 means a stick deflection under 0.2, which counts as rest
        // and ends the hold.
        if (input.sqrMagnitude < 0.04f)
        {
            held = null;
            return true;
        }
        // Suppresses only pushes with negative y within half the slice angle of straight down.
        // With a 60-degree slice, input (0.3, -0.9) is about 18 degrees off and is suppressed.
        if (input.y >= 0f || Vector2.Angle(Vector2.down, input) > __instance.topBotAngleSlice * 0.5f)
            return true;
        held = __instance;
        return false;
    }
}

internal readonly record struct PanelPlacement(float WidthMetres, Vector2 OffsetMetres, float YawDegrees);
