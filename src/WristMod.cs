/*
 * Shows the settings window as a wrist panel and drives it once per late update. Each tick reads a
 * controller snapshot from WristInput and opens the panel while Y is held with the watch face up.
 * It then places the Projector and keyboard and routes the right-hand ray's trigger, A, grip and
 * scroll to the keyboard, the pointer or a two-hand frame grab. Edge detection and ignore flags
 * carry state from one frame to the next. Any exception is logged, the projector is torn down and
 * updates pause for two seconds. Status reports the last snapshot as JSON.
 */
using System;
using Il2CppTMPro;
using MelonLoader;
using System.Text.Json;
using UIFramework.UiExtensions;
using UnityEngine;

[assembly: MelonInfo(typeof(WristUiF.WristMod), "WristUiF", "1.0.0", "WristUiF")]

namespace WristUiF;

/// <summary>The visible frame can be pinched and resized by both hands.</summary>
public sealed class WristMod : MelonMod
{
    /// <summary>
    /// Set in OnInitializeMelon and cleared in OnDeinitializeMelon. IsProjectionOpen and Status
    /// read it and give false or "{}" while it is null.
    /// </summary>
    internal static WristMod Instance;
    internal readonly LiveWindow Window = new();
    private readonly WristInput input = new();
    /// <summary>
    /// Created on the first opening and set to null by ReleaseProjector, so it is null before any
    /// opening and after a scene unload or an error.
    /// </summary>
    internal Projector Projection { get; private set; }
    /// <summary>
    /// Created and cleared together with Projection.
    /// </summary>
    internal WristPointer Pointer { get; private set; }
    internal readonly WristKeyboard Keyboard = new();
    private MelonPreferences_Entry<float> faceAngle, rayMs, width, horizontal, vertical, yaw;
    private MelonPreferences_Category placement;
    private MelonPreferences_Entry<bool> showInRecordings, debugging;
    /// <summary>
    /// previousDown is the trigger state handled last frame, used for press and release edges.
    /// keyboardPress records that the current press began on a key. ignoreTrigger and ignoreGrip
    /// swallow a trigger or grip already held at opening or after an input reset. recovering marks
    /// tracking loss. dismissedUntilRelease keeps the panel shut until Y is let go.
    /// </summary>
    private bool previousDown, keyboardPress, ignoreTrigger, ignoreGrip, recovering, dismissedUntilRelease,
        enabledBackground;
    /// <summary>
    /// Unscaled time before which UpdateProjection does nothing after an exception.
    /// </summary>
    private float retryAt;
    /// <summary>
    /// The previous input snapshot, used for edge detection and read by Status.
    /// </summary>
    private WristFrame lastFrame;
    private bool lastFaceUp;
    private int openings;
    private string lastError = "";

    /// <summary>Whether the projection is open.</summary>
    public static bool IsProjectionOpen => Instance?.Window.Active == true;

    public override void OnInitializeMelon()
    {
        Instance = this;
        // Remembers whether the mod turned runInBackground on, so that OnDeinitializeMelon only
        // turns it off in that case.
        enabledBackground = !Application.runInBackground;
        if (enabledBackground) Application.runInBackground = true;
        input.Start();
        MelonPreferences_Category main = MelonPreferences.CreateCategory("WristUiF_Projection", "Projection");
        faceAngle = main.CreateEntry("FaceUpDegrees", 50f, "Face-up angle (degrees)",
            "Opening angle from world up while left Y is held.",
            validator: new SliderDescriptor { Min = 5, Max = 85, DecimalPlaces = 0 });
        rayMs = main.CreateEntry("RaySmoothingMs", 6f, "Pointer smoothing (ms)",
            "Fine angular smoothing for the right-hand aim ray.",
            validator: new SliderDescriptor { Min = 0, Max = 35, DecimalPlaces = 0 });
        debugging = main.CreateEntry("Debugging", false, "Debugging", "Log projection openings and releases.");
        showInRecordings = main.CreateEntry("ShowInRecordings", false, "Show in recordings",
            "Include the frame, menu, keyboard, pointer and watch light in Rock Cam and the legacy recording camera.");
        placement = MelonPreferences.CreateCategory("WristUiF_Placement", "Placement");
        width = placement.CreateEntry("PinnedWidthMetres", .6f, "Frame width (metres)",
            "Width at the original UiF window size. Hold the panel with both hands and spread or bring them together to resize.",
            validator: new SliderDescriptor { Min = PanelFrame.MinWidth, Max = PanelFrame.MaxWidth, DecimalPlaces = 2 });
        horizontal = placement.CreateEntry("PinnedHorizontalOffsetCm", 0f, "Horizontal offset (cm)",
            "Positive moves right as you face the frame at opening.",
            validator: new SliderDescriptor { Min = -50, Max = 50, DecimalPlaces = 0 });
        vertical = placement.CreateEntry("PinnedVerticalOffsetCm", 0f, "Vertical offset (cm)",
            "Positive moves the opening position up.",
            validator: new SliderDescriptor { Min = -50, Max = 50, DecimalPlaces = 0 });
        yaw = placement.CreateEntry("PinnedHorizontalAngleDegrees", 0f, "Horizontal angle (degrees)",
            "Turn the frame around its upright axis at opening.",
            validator: new SliderDescriptor { Min = -180, Max = 180, DecimalPlaces = 0 });
        UIFramework.UI.RegisterMelon(this, main, placement);
        MelonEvents.OnLateUpdate.Subscribe(UpdateProjection, -1);
        Log("Initialized.");
    }

    /// <summary>
    /// Clamps again to the slider ranges, so a stored width of 2 becomes 1.2. Offsets convert from
    /// centimetres to metres: a horizontal value of 30 becomes 0.3.
    /// </summary>
    private PanelPlacement ReadPlacement() => new(Mathf.Clamp(width.Value, PanelFrame.MinWidth, PanelFrame.MaxWidth),
        new Vector2(Mathf.Clamp(horizontal.Value, -50, 50), Mathf.Clamp(vertical.Value, -50, 50)) * .01f,
        Mathf.Clamp(yaw.Value, -180, 180));

    /// <summary>
    /// Ends the grab; the width is saved only for a non-cancelled grab that changed the width by at
    /// least 0.0001.
    /// </summary>
    private void EndFrameGrab(bool cancel)
    {
        PanelFrame frame = Projection.Frame;
        frame.Release(cancel);
        if (cancel || !frame.WidthChanged || Mathf.Abs(frame.Width - width.Value) < .0001f) return;
        width.Value = frame.Width;
        placement.SaveToFile(false);
    }

    private void UpdateProjection()
    {
        // Throttle after a failure: nothing runs until retryAt.
        if (Time.unscaledTime < retryAt) return;
        try
        {
            Tick(input.Read());
            // Re-check the field every frame so a change made by the mod is shown even while it has focus.
            if (Window.Active) Window.Sync.MirrorText(Keyboard.EditingField);
        }
        catch (Exception error)
        {
            lastError = error.ToString();
            Melon<WristMod>.Logger.Error(lastError);
            retryAt = Time.unscaledTime + 2f;
            // Closing and disposing here means the next attempt rebuilds the projector, pointer
            // and window from scratch.
            ReleaseProjector();
        }
    }

    private void Tick(WristFrame inputFrame)
    {
        // Captured before this frame's opening and recovery handling, so a frame grab can only
        // start once the panel was already open and tracked on an earlier frame.
        bool wasOpenAndTracked = Window.Active && !recovering;
        WristFrame previous = lastFrame;
        bool clickPress = Window.Active && inputFrame.A && !lastFrame.A && lastFrame.AimTracked && !recovering
            && !inputFrame.RightChanged;
        // A changed right-hand device, watch device or tracking space invalidates every held
        // state, so pointer and keyboard state are cleared and the buttons re-armed below.
        bool inputReset = inputFrame.RightChanged || inputFrame.WatchDeviceId != lastFrame.WatchDeviceId ||
                          inputFrame.TrackingSpace != lastFrame.TrackingSpace;
        // Must read lastFrame before it is overwritten on the next line.
        bool stableTriggerClick = lastFrame.Trigger && lastFrame.AimTracked && !inputFrame.RightChanged;
        lastFrame = inputFrame;
        // The watch's up axis must lie within the face-up angle of world up. At 50 degrees the
        // threshold is cos 50 ≈ 0.643, so a dot product of 0.7 passes and 0.6 does not.
        lastFaceUp = inputFrame.WatchTracked &&
                     Vector3.Dot(inputFrame.Watch.rotation * Vector3.up, Vector3.up) >=
                     Mathf.Cos(Mathf.Clamp(faceAngle.Value, 5f, 85f) * Mathf.Deg2Rad);
        // Letting go of Y always closes the panel and ends any dismissal.
        if (!inputFrame.Y)
        {
            dismissedUntilRelease = false;
            if (Window.Active) Close();
            return;
        }
        if (dismissedUntilRelease) return;
        // The window is active but no longer showing, so close it and stay closed until Y is
        // released; otherwise it would reopen on the next frame.
        if (Window.Active && !Window.Showing)
        {
            dismissedUntilRelease = true;
            Close();
            return;
        }
        if (!Window.Active)
        {
            // Opening needs the watch face up, a tracking space and a tracked head.
            if (!lastFaceUp || inputFrame.TrackingSpace == null || !inputFrame.Head) return;
            // A projector without render assets is discarded so a fresh one is built.
            if (Projection != null && !Projection.HasRenderAssets) ReleaseProjector();
            if (!Window.FindDesktop()) return;
            Projection ??= new Projector();
            Pointer ??= new WristPointer();
            Window.Open();
            // Arming makes a trigger or grip held at the moment of opening not count as a press.
            ignoreTrigger = WristTrigger.Arm(inputFrame.Trigger, stableTriggerClick);
            ignoreGrip = inputFrame.Grip;
            openings++;
            Log("Projection open.");
        }
        using LiveWindow.InputScope inputScope = Window.UseInput();
        Window.Refresh();
        // Tracking loss is re-checked every frame.
        if (inputFrame.TrackingSpace == null || (!inputFrame.Head && !Projection.HasPinnedAnchor))
        {
            if (!recovering)
            {
                Pointer.Cancel();
                Projection.Frame.Release(true);
                Projection.ResetTracking();
                Keyboard.Point(-1, false, true);
            }
            Projection?.ShowRay(false);
            recovering = true;
            return;
        }
        // On the first good frame after a loss or a reset, stale pointer and keyboard state is
        // cleared and held buttons are re-armed.
        if (recovering || inputReset)
        {
            Pointer.Cancel();
            Keyboard.Point(-1, false, true);
            previousDown = keyboardPress = false;
            ignoreTrigger = WristTrigger.Arm(inputFrame.Trigger, stableTriggerClick);
            ignoreGrip = inputFrame.Grip;
        }
        recovering = false;
        PanelFrame frame = Projection.Frame;
        bool grabbingExisting = frame.Grabbed;
        if (grabbingExisting)
        {
            // True on an input reset or when a holding hand loses tracking; the grab is then
            // cancelled and the width is not saved.
            bool cancelGrab = inputReset ||
                              (frame.Hands & FrameHands.Left) != 0 && !inputFrame.WatchTracked ||
                              (frame.Hands & FrameHands.Right) != 0 && !inputFrame.RightHandTracked;
            // Each hand keeps holding with the control it grabbed with: the grip button for a rim
            // grip, the grab for a hand grab.
            bool leftHolds = (frame.RimGrips & FrameHands.Left) != 0 ? inputFrame.LeftGrip : inputFrame.LeftGrab;
            bool rightHolds =
                (frame.RimGrips & FrameHands.Right) != 0 ? inputFrame.Grip : inputFrame.RightGrab;
            FrameHands holding = (leftHolds ? FrameHands.Left : 0) | (rightHolds ? FrameHands.Right : 0);
            FrameHands stillHeld = frame.Hands & holding;
            // If two hands hold and the right lets go, stillHeld is Left and the grab continues
            // one-handed. If no hand still holds, the grab ends and the width may be saved.
            bool releaseAll = cancelGrab || stillHeld == 0;
            if (releaseAll) EndFrameGrab(cancelGrab);
            else frame.SetHands(stillHeld, inputFrame, 0, 0);
        }
        Projection.SetRecordingVisibility(showInRecordings.Value);
        Projection.Position(inputFrame, Window, ReadPlacement(), Mathf.Clamp(rayMs.Value, 0, 35));
        Keyboard.Position(Projection, Window);
        // A key hit takes priority over the rim. overCanvas requires the hit point to lie inside
        // the window bounds.
        bool hitPanel = Projection.Intersect(Window, out Vector2 point, out Vector3 ray);
        int key = -1;
        bool hitKey = hitPanel && Keyboard.Hit(ray, out key);
        bool overCanvas = hitPanel && Window.Bounds.Contains(point);
        bool rayOnRim = hitPanel && !hitKey && PanelFrame.OnRim(Window.Bounds, point, Projection.MetersPerPixel);
        Projection.ShowRay(overCanvas || hitKey || rayOnRim, ray);
        // A grip held at opening must be released once before it can scroll or grab.
        if (!inputFrame.Grip) ignoreGrip = false;
        bool gripReady = inputFrame.Grip && !ignoreGrip;
        // A new grab takes the ray away from the pointer and the keyboard.
        if (wasOpenAndTracked && !inputReset && TryGrabFrame(inputFrame, previous, gripReady && rayOnRim &&
                !Pointer.GripHeld))
        {
            Pointer.Cancel();
            Keyboard.Point(-1, false, true);
        }
        // Without aim, any trigger or grip still held is marked ignored, so a fresh press is
        // needed once aim returns.
        if (!inputFrame.AimTracked)
        {
            Pointer.Cancel();
            Keyboard.Point(-1, false, true);
            previousDown = keyboardPress = false;
            ignoreTrigger = inputFrame.Trigger;
            ignoreGrip = inputFrame.Grip;
            return;
        }
        // The press state after WristTrigger has applied and updated ignoreTrigger.
        bool pressed = WristTrigger.Read(inputFrame.Trigger, stableTriggerClick, ref ignoreTrigger);
        // While the frame is held, or was just grabbed, UI input is suppressed and the trigger is
        // re-armed.
        if (grabbingExisting || frame.Grabbed)
        {
            previousDown = keyboardPress = false;
            ignoreTrigger = WristTrigger.Arm(inputFrame.Trigger, stableTriggerClick);
            ignoreGrip = inputFrame.Grip;
            return;
        }
        if (gripReady || Pointer.GripHeld)
        {
            // Grip/scroll mode wins while held. Drop a latched keyboard pressed state first.
            if (keyboardPress) Keyboard.Point(-1, false, true);
            // A residual trigger held during the grip must not fire on release; require a fresh click afterwards.
            if (inputFrame.Trigger) ignoreTrigger = true;
            previousDown = keyboardPress = false;
            // Drives grip or scroll with no trigger press.
            Pointer.Tick(Window, hitPanel, point, false, default, gripReady);
            return;
        }
        // Edges come from comparing with previousDown, which is stored at the end of Tick.
        bool pressedNow = pressed && !previousDown;
        bool releasedNow = !pressed && previousDown;
        // An A click counts only when the trigger is up, no trigger press is in progress and the
        // ray is over the canvas or a key.
        clickPress = clickPress && !inputFrame.Trigger && !previousDown && (overCanvas || hitKey);
        // The press target is fixed on the press edge, so dragging off a key still releases on the
        // keyboard.
        if (pressedNow) keyboardPress = hitKey;
        // The keyboard handles the ray while a press that began on a key is held, or while a key
        // is hovered with no press in progress.
        if (keyboardPress || hitKey && !previousDown)
        {
            // The ray has left the visible panel. Clear any UI-F highlight instead of freezing it.
            Pointer.Tick(Window, false, default, false, default);
            // An A click sends press and release in the same frame.
            Keyboard.Point(key, pressedNow || clickPress, releasedNow || clickPress);
        }
        else
        {
            // Otherwise the keyboard only highlights the hovered key and the pointer gets the
            // press and the scroll.
            Keyboard.Point(hitKey ? key : -1, false);
            Pointer.Tick(Window, hitPanel, point, pressed, inputFrame.Scroll, false, clickPress);
            // If the press landed off any text field, stop editing.
            if ((pressedNow | clickPress) && Keyboard.Visible &&
                !Pointer.Target?.GetComponentInParent<TMP_InputField>()) Keyboard.EndEditing();
            // The pointer asked for a field to be edited, so the keyboard opens and is placed at
            // once instead of waiting for the next frame.
            if (Pointer.OpenField)
            {
                Keyboard.Open(Pointer.OpenField, Projection);
                Keyboard.Position(Projection, Window);
            }
        }
        if (releasedNow || clickPress)
        {
            keyboardPress = false;
            // A release or a click forces a window refresh so the result shows.
            Window.Refresh(true);
        }
        previousDown = pressed;
    }

    /// <summary>Starts moving the whole frame from a new hand grab or rim grip.</summary>
    private bool TryGrabFrame(WristFrame current, WristFrame previous, bool rayOnRimWithGrip)
    {
        // A hand that is not already holding joins with a new grab within reach, or with a new
        // grip while the ray is on the rim. That grip counts for the right hand; the left hand may
        // join by grip only when the right holds or is just taking a rim grip. Returns false if no
        // hand joins, and otherwise passes the combined hands to SetHands.
        PanelFrame frame = Projection.Frame;
        FrameHands eligible = FrameHands.None;
        FrameHands playerHands = FrameHands.None;
        FrameHands rimGrips = FrameHands.None;
        if ((frame.Hands & FrameHands.Right) == 0 && current.RightHandTracked)
        {
            if (current.RightGrab && !previous.RightGrab && Projection.HandInReach(current, FrameHands.Right, out bool usePlayerHand))
            {
                eligible |= FrameHands.Right;
                if (usePlayerHand) playerHands |= FrameHands.Right;
            }
            else if (rayOnRimWithGrip && !previous.Grip) rimGrips |= FrameHands.Right;
        }
        if ((frame.Hands & FrameHands.Left) == 0 && current.WatchTracked)
        {
            if (current.LeftGrab && !previous.LeftGrab &&
                Projection.HandInReach(current, FrameHands.Left, out bool usePlayerHand))
            {
                eligible |= FrameHands.Left;
                if (usePlayerHand) playerHands |= FrameHands.Left;
            }
            else if (((frame.RimGrips | rimGrips) & FrameHands.Right) != 0 && current.LeftGrip && !previous.LeftGrip)
                rimGrips |= FrameHands.Left;
        }
        eligible |= rimGrips;
        if (eligible == FrameHands.None) return false;
        frame.SetHands(frame.Hands | eligible, current, playerHands, rimGrips);
        return true;
    }

    private void Close()
    {
        // The finally block hides the panel and clears the flags even if cancelling or ending the
        // edit throws. dismissedUntilRelease is left as it is.
        try
        {
            using (LiveWindow.InputScope _ = Window.UseInput())
            {
                Pointer?.Cancel();
                Keyboard.EndEditing();
                LiveWindow.Select(null);
            }
        }
        finally
        {
            Keyboard.Hide();
            Projection?.Hide();
            Window.Close();
            recovering = ignoreTrigger = ignoreGrip = previousDown = keyboardPress = false;
        }
        Log("Projection dismissed.");
    }

    public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
    {
        // Only scenes with a non-negative build index reset the mod.
        if (buildIndex >= 0)
        {
            dismissedUntilRelease = false;
            MenuTurn.Reset();
            ReleaseProjector();
        }
    }

    private void ReleaseProjector()
    {
        // Disposal runs even if Close throws. Projection and Pointer are cleared so the next
        // opening recreates them.
        try
        {
            if (Window.Active) Close();
        }
        finally
        {
            Keyboard.Dispose();
            Window.Dispose();
            Projection?.Dispose();
            Projection = null;
            Pointer = null;
        }
    }

    public override void OnDeinitializeMelon()
    {
        // Unsubscribing first means no update runs during teardown.
        MelonEvents.OnLateUpdate.Unsubscribe(UpdateProjection);
        input.Stop();
        MenuTurn.Reset();
        ReleaseProjector();
        if (enabledBackground) Application.runInBackground = false;
        Instance = null;
    }

    private void Log(string message)
    {
        // Messages appear only while the Debugging preference is on.
        if (debugging?.Value == true) Melon<WristMod>.Logger.Msg(message);
    }

    public static string Status()
    {
        WristMod mod = Instance;
        // Gives an empty JSON object when the mod is not loaded. Otherwise every field describes
        // the most recent snapshot; projector fields are false or null when no projector exists.
        if (mod == null) return "{}";
        GameObject target = mod.Pointer?.Target;
        return JsonSerializer.Serialize(new
        {
            version = mod.Info.Version, open = mod.Window.Active, openings = mod.openings,
            anchor = mod.input.Anchor, watchCalibratedFromSocket = mod.input.Calibrated,
            watchOffsetMetres = new[] { mod.input.WatchOffset.x, mod.input.WatchOffset.y, mod.input.WatchOffset.z },
            watchTracked = mod.lastFrame.WatchTracked, faceUp = mod.lastFaceUp,
            yHeld = mod.lastFrame.Y, ySource = mod.input.YSource,
            aim = mod.input.AimSource, aimTracked = mod.lastFrame.AimTracked,
            triggerHeld = mod.lastFrame.Trigger, triggerSource = mod.input.TriggerSource,
            rightAHeld = mod.lastFrame.A, rightASource = mod.input.ASource,
            pinned = mod.Window.Active && mod.Projection?.HasPinnedAnchor == true,
            rayOnPanel = mod.Window.Active && mod.Projection?.HasHit == true,
            backFace = mod.Projection?.BackFacing == true,
            frameGrabbed = mod.Projection?.Frame.Grabbed == true,
            frameHands = mod.Projection?.Frame.Hands.ToString(),
            resizing = mod.Projection?.Frame.Resizing == true,
            frameWidth = mod.Projection?.Frame.Width,
            showInRecordings = mod.showInRecordings.Value, desktopVisible = UIFramework.UI.IsVisible,
            clicks = mod.Pointer?.Clicks ?? 0,
            gripHeld = mod.lastFrame.Grip, grabbedList = mod.Pointer?.GrabbedListName,
            target = target ? target.name : null, keyboard = mod.Keyboard.Visible,
            lastError = mod.lastError
        });
    }
}
