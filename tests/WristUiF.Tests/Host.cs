/*
 * Small reads of the stand-in host's state that several tests share.
 */
using System.Linq;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using WristUiF.Example;
using Xunit;

namespace WristUiF.Tests;

internal static class Host
{
    public static MelonPreferences_Entry Preference(string identifier) =>
        MelonPreferences.Categories.SelectMany(c => c.Entries).Single(e => e.Identifier == identifier);

    /// <summary>Opens the panel and clicks an entry's text field of the wrist copy, which opens the keyboard.</summary>
    public static TMP_InputField Edit(Session session, string entry)
    {
        Assert.True(session.Open());
        var field = session.WristWindow.Find("Body/PrefRegistry/Viewport/PrefRegCont/" + entry + "/InputField");
        session.AimAt(field);
        session.Click();
        Assert.True(session.Status.GetProperty("keyboard").GetBoolean());
        return field.GetComponent<TMP_InputField>();
    }

    public static GameObject Object(string name) =>
        Resources.FindObjectsOfTypeAll<Transform>().FirstOrDefault(t => t.name == name)?.gameObject;
}
