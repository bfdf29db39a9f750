/*
 * Job 1 (load and unload through the stand-in loader) and job 13 (Status).
 */
using System.Linq;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using WristUiF.Example;
using Xunit;

// The stand-in host is global state (time, devices, event systems, patches): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WristUiF.Tests;

/// <summary>
/// Loads the mod through the session, then checks what loading registers and what unloading undoes:
/// the mod entry and its preference order, the runInBackground flag, the Harmony patches and the
/// late-update hooks. Status returns the empty JSON object both before loading and after unloading.
/// </summary>
public class LoadTests
{
    [Fact]
    public void LoadingRegistersPreferencesAndTicksUntilUnloaded()
    {
        var session = new Session();
        var mod = UIFramework.UI.Root.Mods.Single();
        Assert.Equal("WristUiF", mod.Name);
        Assert.Equal(new[] { "WristUiF_Projection", "WristUiF_Placement" }, mod.Categories.Select(c => c.Category.Identifier));
        // Entries are flattened across both categories, so this order lists the projection entries
        // first and then the placement ones.
        Assert.Equal(new[] { "FaceUpDegrees", "RaySmoothingMs", "Debugging", "ShowInRecordings", "PinnedWidthMetres",
                "PinnedHorizontalOffsetCm", "PinnedVerticalOffsetCm", "PinnedHorizontalAngleDegrees" },
            mod.Categories.SelectMany(c => c.Entries).Select(e => e.Entry.Identifier));
        Assert.True(Application.runInBackground);
        Assert.True(Harmony.HasAnyPatches(session.Mod.HarmonyInstance.Id));
        // Y is pressed and one tick is run so that yHeld in Status shows the per-frame update is
        // live before unloading.
        session.Press(session.Scene.Left, "secondaryButton", true);
        session.Tick();
        Assert.True(session.Status.GetProperty("yHeld").GetBoolean());

        MelonHost.Unload(session.Mod);
        // Unloading leaves no late-update handlers, so the mod stops ticking.
        Assert.Equal(0, MelonEvents.OnLateUpdate.Count);
        Assert.False(Application.runInBackground);
        Assert.False(Harmony.HasAnyPatches(session.Mod.HarmonyInstance.Id));
        Assert.Equal("{}", WristMod.Status());
    }

    [Fact]
    public void RunInBackgroundAlreadyOnStaysOnAfterUnload()
    {
        // With runInBackground already on before loading, unloading leaves it on rather than
        // clearing it.
        var session = new Session(load: false);
        Application.runInBackground = true;
        session.Load();
        MelonHost.Unload(session.Mod);
        Assert.True(Application.runInBackground);
    }

    [Fact]
    public void StatusIsEmptyBeforeLoadingThenReportsVersionAndShutPanel()
    {
        var session = new Session(load: false);
        Assert.Equal("{}", WristMod.Status());
        session.Load();
        session.Tick();
        Assert.Equal("1.0.0", session.Status.GetProperty("version").GetString());
        Assert.False(session.Status.GetProperty("open").GetBoolean());
        Assert.False(WristMod.IsProjectionOpen);
    }
}
