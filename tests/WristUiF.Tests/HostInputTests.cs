/*
 * Jobs 10 and 12: downward stick pushes held back from turning while the panel is open, and the
 * wrist controllers kept running while the game is in the background.
 */
using Il2CppRUMBLE.Players.Subsystems;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.XR;
using WristUiF.Example;
using Xunit;

namespace WristUiF.Tests;

/// <summary>
/// Turns the local rig with the right stick and toggles window focus through the input manager,
/// then reads the rig's yaw and the controllers' enabled flags. A downward push that starts while
/// the panel is open is held back until the stick rests, even if the panel closes in the meantime.
/// Sideways pushes, and other players' rigs, are not held back. Losing focus disables other XR
/// controllers but leaves the wrist controllers enabled, whether focus is lost before or after
/// loading.
/// </summary>
public class HostInputTests
{
    // How far the rig has turned from facing +z, in whole degrees either way.
    private static float Yaw(Transform rig) => System.MathF.Abs(System.MathF.Round(System.MathF.Atan2(rig.forward.x, rig.forward.z) * Mathf.Rad2Deg));

    [Fact]
    public void ADownPushIsHeldBackWhileOpenUntilTheStickRests()
    {
        var session = new Session();
        Assert.True(session.Open());
        session.Scene.Right.Set("thumbstick", new Vector2(.3f, -.9f));
        session.Tick(3);
        session.Press(session.Scene.Left, "secondaryButton", false);
        session.Tick(3);
        // Letting go of Y has shut the panel, yet the push that began while it was open still does
        // not turn.
        Assert.False(WristMod.IsProjectionOpen);
        Assert.Equal(0, Yaw(session.Scene.Origin));
        session.Scene.Right.Set("thumbstick", Vector2.zero);
        session.Tick();
        session.Scene.Right.Set("thumbstick", new Vector2(0, -1));
        session.Tick();
        Assert.Equal(180, Yaw(session.Scene.Origin));
    }

    [Fact]
    public void OnlyTheLocalPlayersDownPushIsHeldBack()
    {
        var session = new Session();
        var other = new GameObject("Other player");
        var rig = new GameObject("Other rig").transform;
        other.AddComponent<PlayerMovement>().Rig = rig;
        Assert.True(session.Open());
        session.Scene.Right.Set("thumbstick", new Vector2(0, -1));
        session.Tick();
        Assert.Equal(0, Yaw(session.Scene.Origin));
        Assert.Equal(180, Yaw(rig));
        session.Scene.Right.Set("thumbstick", Vector2.zero);
        session.Tick();
        session.Scene.Right.Set("thumbstick", new Vector2(1, 0));
        session.Tick();
        Assert.Equal(45, Yaw(session.Scene.Origin));
    }

    [Fact]
    public void WristControllersKeepRunningWhenFocusIsLost()
    {
        var session = new Session();
        var tracker = new XRController("XRController");
        InputSystem.AddDevice(tracker);
        InputSystem.s_Manager.OnFocusChanged(false);
        Assert.False(tracker.enabled);
        Assert.True(session.Scene.Left.enabled && session.Scene.Right.enabled);
        Assert.True(session.Open());
    }

    [Fact]
    public void WristControllersParkedBeforeLoadingAreBroughtBack()
    {
        var session = new Session(load: false);
        InputSystem.s_Manager.OnFocusChanged(false);
        Assert.False(session.Scene.Left.enabled);
        session.Load();
        Assert.True(session.Open());
        Assert.True(session.Scene.Left.enabled && session.Scene.Right.enabled);
    }
}
