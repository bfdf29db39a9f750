/*
 * Job 7: the desktop window and the wrist copy kept in sync.
 */
using System.Linq;
using Il2CppTMPro;
using MelonLoader;
using UIFramework.Adapters;
using UnityEngine;
using UnityEngine.EventSystems;
using WristUiF.Example;
using WristUiF.Tests;
using Xunit;

[assembly: MelonInfo(typeof(EnumMelon), "EnumMelon", "1.0.0", "tests")]

namespace WristUiF.Tests;

/// <summary>A second melon with an enum preference, shown as a dropdown.</summary>
public sealed class EnumMelon : MelonMod
{
    /// <summary>
    /// Clicks the desktop window with pointer events through the game's event system and drives the
    /// wrist copy through the session. Checks that category choices, typed text, Save, Discard and
    /// dropdown items reach both windows. EnumMelon is a second mod, loaded during a test, so that
    /// an enum preference appears as a dropdown in each window. Fields are looked up again after
    /// each step, since either window may rebuild its rows and destroy the old ones.
    /// </summary>
    public enum Side { Left, Right }

    public override void OnInitializeMelon()
    {
        var category = MelonPreferences.CreateCategory("EnumMelon_Main", "Main");
        category.CreateEntry("Hand", Side.Left, "Hand", "Which hand.");
        UIFramework.UI.RegisterMelon(this, category);
    }
}

public class SyncTests
{
    private const string Categories = "Body/CatRegistry/Viewport/CatRegCont/", Entries = "Body/PrefRegistry/Viewport/PrefRegCont/";

    // The desktop window is clicked with the mouse, through the game's own event system.
    private static void DesktopClick(Transform control) =>
        ExecuteEvents.Execute(control.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);

    /// <summary>
    /// Returns null when the row or its InputField is absent, for example after the other category
    /// was chosen.
    /// </summary>
    private static TMP_InputField Field(Transform window, string entry) => window.Find(Entries + entry + "/InputField")?.GetComponent<TMP_InputField>();

    [Fact]
    public void ACategoryChosenInEitherWindowIsChosenInTheOther()
    {
        var session = new Session();
        Assert.True(session.Open());
        session.AimAt(session.WristWindow.Find(Categories + "WristUiF_Placement"));
        session.Click();
        Assert.NotNull(Field(session.DesktopWindow, "PinnedWidthMetres"));

        DesktopClick(session.DesktopWindow.Find(Categories + "WristUiF_Projection"));
        session.Tick(2);
        var wristField = Field(session.WristWindow, "FaceUpDegrees");
        Assert.NotNull(wristField);
        // Settled: neither window keeps rebuilding the other.
        session.Tick(3);
        // Unity objects test false once destroyed, so this checks that the field found two ticks
        // earlier survived three more.
        Assert.True(wristField);
    }

    [Fact]
    public void TextTypedInOneWindowPreviewsInTheOther()
    {
        var session = new Session();
        Host.Edit(session, "FaceUpDegrees");
        session.Type("7");
        Assert.Equal("7", Field(session.DesktopWindow, "FaceUpDegrees").text);
        session.Type("Cancel");
        Assert.Equal("50", Field(session.DesktopWindow, "FaceUpDegrees").text);

        var desktop = Field(session.DesktopWindow, "RaySmoothingMs");
        // This edit runs the other way: new text in a selected desktop field appears in the wrist
        // copy after one tick.
        EventSystem.current.SetSelectedGameObject(desktop.gameObject);
        session.Tick();
        desktop.text = "12";
        session.Tick();
        Assert.Equal("12", Field(session.WristWindow, "RaySmoothingMs").text);
    }

    [Fact]
    public void SaveInEitherWindowFirstEndsTheWristEdit()
    {
        var session = new Session();
        Host.Edit(session, "FaceUpDegrees");
        session.Type("7");
        DesktopClick(session.DesktopWindow.Find("Save"));
        Assert.False(session.Status.GetProperty("keyboard").GetBoolean());
        // Save clicked on the desktop still takes the 7 being typed in the wrist and ends that
        // edit first.
        Assert.Equal(7f, Host.Preference("FaceUpDegrees").BoxedValue);
    }

    [Fact]
    public void DiscardDropsAppliedEditsInBothWindows()
    {
        var session = new Session();
        Host.Edit(session, "FaceUpDegrees");
        session.Type("7", "Enter");
        session.AimAt(session.WristWindow.Find("Discard"));
        session.Click();
        Assert.Equal("50", Field(session.WristWindow, "FaceUpDegrees").text);
        Assert.Equal("50", Field(session.DesktopWindow, "FaceUpDegrees").text);
        // Enter had applied 7; Discard resets both windows' fields and the preference to 50.
        Assert.Equal(50f, Host.Preference("FaceUpDegrees").BoxedValue);
    }

    [Fact]
    public void AnEditAppliedInTheWristRefreshesTheDesktop()
    {
        var session = new Session();
        Host.Edit(session, "FaceUpDegrees");
        var desktop = Field(session.DesktopWindow, "FaceUpDegrees");
        session.Type("7", "Enter");
        // Enter in the wrist rebuilt the desktop rows: the old field object is destroyed and the
        // new one holds 7.
        Assert.False(desktop);
        Assert.Equal("7", Field(session.DesktopWindow, "FaceUpDegrees").text);
    }

    [Fact]
    public void BothWindowsDropdownsHearTheirItemsUpdate()
    {
        var session = new Session();
        Assert.True(session.Open());
        MelonHost.Load(typeof(EnumMelon).Assembly);
        session.Tick(2);
        session.AimAt(session.WristWindow.Find("ModList/Viewport/Content/EnumMelon"));
        session.Click();
        var adapters = Resources.FindObjectsOfTypeAll<DynamicDopdownAdapter>();
        // There is one dropdown adapter per window, and an update raised through the first
        // adapter's contents must reach both.
        Assert.Equal(2, adapters.Length);
        adapters[0].DropdownContents.Items.Add("Both");
        adapters[0].DropdownContents.OnDropdownItemsUpdated();
        Assert.All(adapters, adapter => Assert.Equal(new[] { "Left", "Right", "Both" }, adapter.Options));
    }
}
