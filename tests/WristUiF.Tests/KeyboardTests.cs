/*
 * Job 6: typing into the wrist copy's text fields with the wrist keyboard.
 */
using System.IO;
using MelonLoader;
using UnityEngine;
using WristUiF.Example;
using Xunit;

namespace WristUiF.Tests;

/// <summary>
/// Opens a text field of the wrist copy through Host.Edit, types keys on the wrist keyboard with
/// Session.Type, and checks the field's text and focus and the keyboard flag. Enter, Cancel or a
/// press elsewhere ends editing, and Save writes the value out.
/// </summary>
public class KeyboardTests
{
    [Fact]
    public void TypedTextIsSubmittedByEnterAndSaved()
    {
        var session = new Session();
        var field = Host.Edit(session, "FaceUpDegrees");
        Assert.True(field.isFocused);
        session.Type("7", "0", "Enter");
        Assert.False(session.Status.GetProperty("keyboard").GetBoolean());
        Assert.False(field.isFocused);
        Assert.Equal("70", field.text);
        // Save then writes the submitted 70 to the preference and to the projection file.
        session.AimAt(session.WristWindow.Find("Save"));
        session.Click();
        Assert.Equal(70f, Host.Preference("FaceUpDegrees").BoxedValue);
        Assert.Contains("FaceUpDegrees = 70", File.ReadAllText(Path.Combine(MelonHost.UserDataDirectory, "WristUiF_Projection.cfg")));
    }

    [Fact]
    public void ShiftArrowsDelAndBackEditAtTheCaret()
    {
        var session = new Session();
        var field = Host.Edit(session, "FaceUpDegrees");
        session.Type("1", "Shift", "2");
        Assert.Equal("1@", field.text);
        // The expected 13 only comes out if Shift latches: the first Shift turns 2 into @, and the
        // second turns Shift off. After ◀ and Del remove the @, the 3 stays 3. ▶ at the end moves
        // nothing, 4 is added, and Back removes it.
        session.Type("◀", "Del", "Shift", "3", "▶", "4", "Back");
        Assert.Equal("13", field.text);
        Assert.True(session.Status.GetProperty("keyboard").GetBoolean());
    }

    [Fact]
    public void CancelRestoresTheTextTheFieldHad()
    {
        var session = new Session();
        var field = Host.Edit(session, "RaySmoothingMs");
        session.Type("9", "Cancel");
        Assert.Equal("6", field.text);
        Assert.False(session.Status.GetProperty("keyboard").GetBoolean());
        session.AimAt(session.WristWindow.Find("Save"));
        session.Click();
        Assert.Equal(6f, Host.Preference("RaySmoothingMs").BoxedValue);
    }

    [Fact]
    public void APressOffAnyFieldEndsEditing()
    {
        var session = new Session();
        var field = Host.Edit(session, "FaceUpDegrees");
        session.Type("3");
        // A press on a category button, not on a field, closes the keyboard and drops focus
        // without Enter or Cancel.
        session.AimAt(session.WristWindow.Find("Body/CatRegistry/Viewport/CatRegCont/WristUiF_Projection"));
        session.Press(session.Scene.Right, "triggerPressed", true);
        session.Tick(3);
        Assert.False(session.Status.GetProperty("keyboard").GetBoolean());
        Assert.False(field.isFocused);
    }
}
