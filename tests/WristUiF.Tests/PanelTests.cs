/*
 * Jobs 2, 3, 9 and 14: opening and closing the wrist panel, its recording layer, and the pause
 * after an error.
 */
using System.Linq;
using Il2CppRUMBLE;
using MelonLoader;
using UnityEngine;
using WristUiF.Example;
using Xunit;

namespace WristUiF.Tests;

/// <summary>
/// Opens the wrist panel by holding Y with the left wrist face up. Checks where the panel is
/// placed, what keeps it shut, how it closes and what it frees, which layer its rig uses, and how
/// an error pauses further attempts. The placement preferences set before opening decide the
/// panel's width, side offset and facing. Closing deactivates the projector, while unloading a
/// built scene destroys it.
/// </summary>
public class PanelTests
{
    [Fact]
    public void OpensAheadOfTheHeadWithThePlacementPreferences()
    {
        var session = new Session();
        Host.Preference("PinnedWidthMetres").BoxedValue = .83f;
        Host.Preference("PinnedHorizontalOffsetCm").BoxedValue = 30f;
        Host.Preference("PinnedHorizontalAngleDegrees").BoxedValue = 90f;
        Assert.True(session.Open());

        var status = session.Status;
        Assert.Equal(1, status.GetProperty("openings").GetInt32());
        Assert.True(status.GetProperty("pinned").GetBoolean());
        Assert.True(status.GetProperty("watchCalibratedFromSocket").GetBoolean());
        Assert.Equal(.83f, status.GetProperty("frameWidth").GetSingle(), 3);
        var panel = Host.Object("Wrist UiF stabilized panel").transform;
        // A 30 cm horizontal offset moves the panel 0.3 m along x, and a 90-degree horizontal
        // angle turns it to face +x.
        Assert.Equal(new Vector3(.3f, 1.6f, .7f).ToString(), panel.position.ToString());
        Assert.Equal(Vector3.right.ToString(), panel.forward.ToString());
        // The wrist copy shares the desktop's model and is measured at one canvas unit a pixel:
        // Bounds 223..1057 wide at 0.001 m a pixel, plus the 18 mm rim on each side.
        Assert.Same(session.DesktopWindow.GetComponent<UIFramework.Adapters.WindowCoordinator>().Model,
            session.WristWindow.GetComponent<UIFramework.Adapters.WindowCoordinator>().Model);
        var frame = Host.Object("Wrist UiF frame").GetComponent<MeshFilter>().sharedMesh.bounds;
        // The same sum for the height gives 0.604 + 0.036 = 0.640 m. The frame therefore follows
        // the window's own bounds, not the 0.83 m width preference.
        Assert.Equal(.834f + .036f, frame.size.x, 3);
        Assert.Equal(.604f + .036f, frame.size.y, 3);
    }

    [Theory]
    [InlineData("face down")]
    [InlineData("no head")]
    [InlineData("no desktop window")]
    public void StaysShut(string why)
    {
        // Each case removes one thing that opening needs; only the face-down case also reports
        // faceUp as false.
        var session = new Session(settingsWindow: why != "no desktop window");
        if (why == "face down") GameScene.Track(session.Scene.Left, new(-.2f, 1.2f, .3f), Session.FaceDown);
        if (why == "no head") session.Scene.PlayerVR.headset.Transform = null;
        Assert.False(session.Open());
        Assert.Equal(why != "face down", session.Status.GetProperty("faceUp").GetBoolean());
        Assert.Equal(0, session.Status.GetProperty("openings").GetInt32());
    }

    [Fact]
    public void LettingGoOfYClosesAndFreesTheTexture()
    {
        var session = new Session();
        Assert.True(session.Open());
        Assert.Single(Resources.FindObjectsOfTypeAll<RenderTexture>());
        session.Press(session.Scene.Left, "secondaryButton", false);
        session.Tick();
        Assert.False(session.Status.GetProperty("open").GetBoolean());
        Assert.Empty(Resources.FindObjectsOfTypeAll<RenderTexture>());
        Assert.False(Host.Object("Wrist UiF projector").activeSelf);
    }

    [Fact]
    public void TheWindowsCloseButtonDismissesThePanelUntilYIsLetGo()
    {
        var session = new Session();
        Assert.True(session.Open());
        session.AimAt(session.WristWindow.Find("Ribbon/Close"));
        session.Click();
        Assert.False(WristMod.IsProjectionOpen);
        // Holding Y for 120 more ticks does not reopen the panel; only a release and a new hold
        // does, and that counts as a second opening.
        session.Tick(120);
        Assert.False(WristMod.IsProjectionOpen);
        session.Press(session.Scene.Left, "secondaryButton", false);
        session.Tick();
        Assert.True(session.Open());
        Assert.Equal(2, session.Status.GetProperty("openings").GetInt32());
    }

    [Fact]
    public void OnlyAnUnloadOfABuiltSceneReleasesThePanel()
    {
        var session = new Session();
        Assert.True(session.Open());
        // An unload with build index -1 leaves the panel open, while index 1 closes it and
        // destroys the projector and controls objects.
        MelonHost.SceneUnloaded(-1, "preview");
        Assert.True(WristMod.IsProjectionOpen);
        MelonHost.SceneUnloaded(1, "Gym");
        Assert.False(WristMod.IsProjectionOpen);
        Assert.Null(Host.Object("Wrist UiF projector"));
        Assert.Null(Host.Object("Wrist UiF controls"));
    }

    [Fact]
    public void ShowInRecordingsPutsTheRigOnThePublicLayerElseOnScreenFade()
    {
        var session = new Session();
        Assert.True(session.Open());
        var rig = Host.Object("Wrist UiF projector");
        Assert.Equal(LayerMask.NameToLayer("ScreenFade"), rig.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject.layer).Distinct().Single());
        Host.Preference("ShowInRecordings").BoxedValue = true;
        session.Tick();
        // Setting the preference takes effect on the next tick without a Save, moving every object
        // under the rig to layer 2.
        Assert.Equal(2, rig.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject.layer).Distinct().Single());
    }

    [Fact]
    public void AnErrorIsLoggedAndTicksPauseTwoSecondsBeforeRecovering()
    {
        var session = new Session();
        Object.Destroy(Shader.Find("Universal Render Pipeline/Unlit"));
        Assert.False(session.Open());
        Assert.Contains("URP unlit shader", session.Status.GetProperty("lastError").GetString());
        Assert.Null(Host.Object("Wrist UiF projector"));
        GameScene.LoadShaders();
        // Open held Y for 93 frames after the failing first one; 2 s is 180 frames.
        session.Tick(80);
        // The failure came on the first opening frame and Open held Y for 93 more; 93 + 80 = 173
        // frames is short of the 180 that make 2 s, so the panel stays shut.
        Assert.False(WristMod.IsProjectionOpen);
        session.Tick(10);
        // Ten more ticks reach 183 frames, past the pause, so the Y still held opens the panel.
        Assert.True(WristMod.IsProjectionOpen);
    }
}
