/*
 * Job 8: grabbing the panel's frame with one hand to move it, or with both to resize it.
 */
using System.IO;
using Il2CppRUMBLE;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem.XR;
using WristUiF.Example;
using Xunit;

namespace WristUiF.Tests;

/// <summary>
/// Drives both tracked hands to grab the panel's frame, then checks the status report, the panel's
/// world position and the saved width. One hand on the frame moves the panel, and a second hand
/// turns the grab into a resize. A grab starts either with a trigger near the panel or with a grip
/// while the ray is on the rim. Every test builds a new Session and opens the panel before
/// grabbing.
/// </summary>
public class FrameTests
{
    // The panel opens 0.7 m ahead of the head.
    private static readonly Vector3 Panel = new(0, 1.6f, .7f);

    private static void Hold(Session session, XRController hand, Vector3 at, bool grab)
    {
        // The left hand keeps the face-up rotation the panel needs to open (a face-down left hand
        // keeps it shut, as PanelTests shows), so posing it here never turns the wrist over; the
        // right hand gets no rotation.
        GameScene.Track(hand, at, hand == session.Scene.Left ? Session.FaceUp : Quaternion.identity);
        hand.Set("trigger", grab ? 1f : 0f);
    }

    // Both hands level with the panel's centre, half apart either side of it.
    private static void HoldBoth(Session session, float half, float up, bool grab)
    {
        Hold(session, session.Scene.Left, Panel + new Vector3(-half, up, -.02f), grab);
        Hold(session, session.Scene.Right, Panel + new Vector3(half, up, -.02f), grab);
        session.Tick(2);
    }

    private static Vector3 PanelPosition => Host.Object("Wrist UiF stabilized panel").transform.position;

    [Fact]
    public void OneHandMovesThePanelAndTheTriggerClicksNothingWhileHeld()
    {
        var session = new Session();
        Assert.True(session.Open());
        Hold(session, session.Scene.Right, Panel + new Vector3(.2f, 0, -.02f), true);
        session.Tick(2);
        Assert.True(session.Status.GetProperty("frameGrabbed").GetBoolean());
        Assert.Equal("Right", session.Status.GetProperty("frameHands").GetString());
        // Lifting the held hand by 0.1 m carries the panel by the same offset, so after release it
        // sits 0.1 m above where it opened.
        Hold(session, session.Scene.Right, Panel + new Vector3(.2f, .1f, -.02f), true);
        session.Tick(2);
        Hold(session, session.Scene.Right, Panel + new Vector3(.2f, .1f, -.02f), false);
        session.Tick(2);
        Assert.False(session.Status.GetProperty("frameGrabbed").GetBoolean());
        Assert.Equal((Panel + new Vector3(0, .1f, 0)).ToString(), PanelPosition.ToString());
        // The trigger that held the frame must not also count as a click on the window under it.
        Assert.Equal(0, session.Status.GetProperty("clicks").GetInt32());
    }

    [Fact]
    public void TheGripWithTheRayOnTheRimGrabsAndTheLeftGripJoins()
    {
        var session = new Session();
        Assert.True(session.Open());
        // 10 pixels right of the window's bounds (x 1057 of the 1280-wide texture, centre 640).
        session.Aim(Panel + new Vector3((1067 - 640) * .6f / 830, 0, 0));
        // The grip starts this grab, not the trigger, because the ray lies on the rim just outside
        // the window's bounds.
        session.Press(session.Scene.Right, "gripPressed", true);
        session.Tick(2);
        Assert.Equal("Right", session.Status.GetProperty("frameHands").GetString());
        session.Press(session.Scene.Left, "gripPressed", true);
        session.Tick(2);
        Assert.Equal("Both", session.Status.GetProperty("frameHands").GetString());
    }

    [Fact]
    public void TwoHandsSpreadingResizeThePanelAndTheWidthIsSaved()
    {
        var session = new Session();
        Assert.True(session.Open());
        HoldBoth(session, .15f, 0, true);
        // The hands spread from 0.3 m to 0.45 m apart, which is half again; the expected 0.9 is
        // the 0.6 m starting width times 1.5.
        HoldBoth(session, .225f, 0, true);
        Assert.True(session.Status.GetProperty("resizing").GetBoolean());
        Assert.Equal(.9f, session.Status.GetProperty("frameWidth").GetSingle(), 3);
        HoldBoth(session, .225f, 0, false);
        Assert.Equal(.9f, (float)Host.Preference("PinnedWidthMetres").BoxedValue, 3);
        Assert.Contains("PinnedWidthMetres = 0.9", File.ReadAllText(Path.Combine(MelonHost.UserDataDirectory, "WristUiF_Placement.cfg")));
    }

    [Fact]
    public void LosingAHoldingHandsTrackingCancelsAndRestores()
    {
        var session = new Session();
        Assert.True(session.Open());
        HoldBoth(session, .15f, 0, true);
        HoldBoth(session, .3f, .1f, true);
        session.Scene.Right.Set("isTracked", 0f);
        session.Tick(2);
        Assert.False(session.Status.GetProperty("frameGrabbed").GetBoolean());
        // Width and position return to their values from before the grab, and no placement file
        // was written, so a cancelled grab saves nothing.
        Assert.Equal(.6f, session.Status.GetProperty("frameWidth").GetSingle(), 3);
        Assert.Equal(Panel.ToString(), PanelPosition.ToString());
        Assert.False(File.Exists(Path.Combine(MelonHost.UserDataDirectory, "WristUiF_Placement.cfg")));
    }
}
