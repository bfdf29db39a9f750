/*
 * Jobs 4, 5 and 11: pointing, clicking and scrolling on the wrist copy, and keeping other pointers
 * out of it.
 */
using System.IO;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using WristUiF.Example;
using Xunit;

namespace WristUiF.Tests;

/// <summary>
/// Aims the right controller's ray at named parts of the wrist copy and presses its trigger, A
/// button, grip or stick. It then checks hover flags, the clicks count, saved preferences and
/// scroll offsets. A click needs the press and the release over the same control. The grip drags a
/// list, the stick scrolls it, and the title handle moves nothing. The wrist canvas's raycaster
/// hits for the wrist pointer's id but not for the mouse's.
/// </summary>
public class PointerTests
{
    private const string Entries = "Body/PrefRegistry/Viewport/PrefRegCont";

    [Fact]
    public void TheTriggerHoversAndClicksTheWristCopy()
    {
        var session = new Session();
        Assert.True(session.Open());
        var placement = session.WristWindow.Find("Body/CatRegistry/Viewport/CatRegCont/WristUiF_Placement");
        session.AimAt(placement);
        Assert.True(session.Status.GetProperty("rayOnPanel").GetBoolean());
        // Hover follows the ray: moving it to Save clears isPointerInside on the category button.
        Assert.True(placement.GetComponent<Button>().isPointerInside);
        session.AimAt(session.WristWindow.Find("Save"));
        Assert.False(placement.GetComponent<Button>().isPointerInside);
        session.AimAt(placement);
        session.Click();
        Assert.Equal(1, session.Status.GetProperty("clicks").GetInt32());
        session.Tick();
        // The click chose the placement category, so after one tick its PinnedWidthMetres row is
        // listed.
        Assert.NotNull(session.WristWindow.Find(Entries + "/PinnedWidthMetres"));
    }

    [Fact]
    public void AnAClickTogglesABoolAndSaveAppliesIt()
    {
        var session = new Session();
        Assert.True(session.Open());
        session.AimAt(session.WristWindow.Find(Entries + "/ShowInRecordings/Toggle"));
        // The A button clicks just as the trigger does, and the count has already risen before the
        // button is released.
        session.Press(session.Scene.Right, "primaryButton", true);
        session.Tick();
        Assert.Equal(1, session.Status.GetProperty("clicks").GetInt32());
        session.Press(session.Scene.Right, "primaryButton", false);
        session.AimAt(session.WristWindow.Find("Save"));
        session.Click();
        Assert.True(session.Status.GetProperty("showInRecordings").GetBoolean());
        // Save applies the toggled preference, which moves the projector to layer 2 as in
        // PanelTests.
        Assert.Equal(2, Host.Object("Wrist UiF projector").layer);
        Assert.Contains("ShowInRecordings = True", File.ReadAllText(Path.Combine(MelonHost.UserDataDirectory, "WristUiF_Projection.cfg")));
    }

    [Fact]
    public void ReleasingOffThePressedControlClicksNothing()
    {
        var session = new Session();
        Assert.True(session.Open());
        session.AimAt(session.WristWindow.Find(Entries + "/ShowInRecordings/Toggle"));
        session.Press(session.Scene.Right, "triggerPressed", true);
        session.Tick(3);
        // The ray leaves the toggle before release, so neither the toggle nor Save receives a
        // click.
        session.AimAt(session.WristWindow.Find("Save"));
        session.Press(session.Scene.Right, "triggerPressed", false);
        session.Tick(3);
        Assert.Equal(0, session.Status.GetProperty("clicks").GetInt32());
        Assert.False((bool)Host.Preference("ShowInRecordings").BoxedValue);
    }

    [Fact]
    public void APressOnTheTitleHandleDragsNothing()
    {
        var session = new Session();
        Assert.True(session.Open());
        var window = (RectTransform)session.WristWindow;
        var handle = window.Find("Ribbon/DragHandle");
        session.AimAt(handle);
        session.Press(session.Scene.Right, "triggerPressed", true);
        session.Tick(3);
        // Moving the ray 0.1 m right and down while pressed on the handle leaves the window's
        // anchored position at zero.
        session.Aim(Session.PanelPoint(handle) + new Vector3(.1f, -.1f, 0));
        session.Press(session.Scene.Right, "triggerPressed", false);
        session.Tick(3);
        Assert.Equal(Vector2.zero.ToString(), window.anchoredPosition.ToString());
    }

    [Fact]
    public void TheStickScrollsTheListUnderTheRay()
    {
        var session = new Session();
        Assert.True(session.Open());
        var list = (RectTransform)session.WristWindow.Find(Entries);
        session.AimAt(list.Find("RaySmoothingMs"));
        session.Scene.Right.Set("thumbstick", new Vector2(0, -1));
        // Ten ticks of full downward stick push past the end of the list, and the offset stops at
        // the overflow.
        session.Tick(10);
        // Four 70-unit rows overflow the 260-unit viewport by 20.
        Assert.Equal(20, list.anchoredPosition.y, 3);
    }

    [Fact]
    public void TheGripDragsAnOverflowingListUntilLetGo()
    {
        var session = new Session();
        Assert.True(session.Open());
        var list = (RectTransform)session.WristWindow.Find(Entries);
        var row = list.Find("RaySmoothingMs");
        session.AimAt(row);
        session.Press(session.Scene.Right, "gripPressed", true);
        session.Tick(2);
        Assert.Equal("PrefRegistry", session.Status.GetProperty("grabbedList").GetString());
        // Raising the ray 1 cm while the grip is held scrolls the list by that distance in canvas
        // units.
        session.Aim(Session.PanelPoint(row) + new Vector3(0, .01f, 0));
        // 1 cm on a 0.6 m panel is 13.8 of its 830 pixels.
        Assert.Equal(.01f * 830 / .6f, list.anchoredPosition.y, 1);
        session.Press(session.Scene.Right, "gripPressed", false);
        session.Tick(2);
        // Release clears grabbedList to JSON null, and the grip drag counts no click.
        Assert.Equal(System.Text.Json.JsonValueKind.Null, session.Status.GetProperty("grabbedList").ValueKind);
        Assert.Equal(0, session.Status.GetProperty("clicks").GetInt32());
    }

    [Fact]
    public void OnlyTheWristPointerRaycastsIntoTheWristCanvasWhileOpen()
    {
        var session = new Session();
        Assert.True(session.Open());
        var raycaster = Host.Object("Wrist UiF canvas").GetComponent<GraphicRaycaster>();
        int Hits(int pointerId)
        {
            var hits = new Il2CppSystem.Collections.Generic.List<RaycastResult>();
            // The same screen position is raycast under two pointer ids; -1 is the id Unity's
            // event system gives the left mouse button, and it hits nothing.
            raycaster.Raycast(new PointerEventData(EventSystem.current) { pointerId = pointerId, position = new(640, 480) }, hits);
            return hits.Count;
        }
        Assert.Equal(0, Hits(-1));
        // The wrist pointer's id (WristPointer.Id).
        Assert.NotEqual(0, Hits(-9371));
    }
}
