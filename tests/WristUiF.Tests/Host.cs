/*
 * Small reads of the stand-in host's state that several tests share.
 */
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace WristUiF.Tests;

internal static class Host
{
    public static MelonPreferences_Entry Preference(string identifier) =>
        MelonPreferences.Categories.SelectMany(c => c.Entries).Single(e => e.Identifier == identifier);

    public static GameObject Object(string name) =>
        Resources.FindObjectsOfTypeAll<Transform>().FirstOrDefault(t => t.name == name)?.gameObject;
}
