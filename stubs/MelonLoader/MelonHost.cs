/*
 * Plain stand-in for MelonLoader's loader and the Unity player loop it hooks: loads one melon
 * assembly as MelonLoader does, passes scene unloads on, and steps host frames (time, Update on
 * active MonoBehaviours, then the late-update event). Unloading a melon undoes its Harmony
 * patches, so loading again does not stack them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MelonLoader
{
    public static class MelonHost
    {
        internal static readonly List<MelonBase> Loaded = new();

        /// <summary>Where preference files go; the host sets it.</summary>
        public static string UserDataDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "WristUiF-UserData");

        /// <summary>Reads MelonInfo, creates the melon, patches the assembly, then initialises the melon.</summary>
        public static MelonBase Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>() ?? throw new InvalidOperationException($"{assembly.GetName().Name} has no MelonInfo.");
            var melon = (MelonBase)Activator.CreateInstance(info.SystemType);
            melon.Info = info;
            melon.HarmonyInstance = new HarmonyLib.Harmony(assembly.FullName);
            melon.HarmonyInstance.PatchAll(assembly);
            Loaded.Add(melon);
            melon.OnInitializeMelon();
            return melon;
        }

        public static void Unload(MelonBase melon)
        {
            Loaded.Remove(melon);
            melon.OnDeinitializeMelon();
            melon.HarmonyInstance.UnpatchAll(melon.HarmonyInstance.Id);
        }

        public static void SceneUnloaded(int buildIndex, string sceneName)
        {
            foreach (var mod in Loaded.OfType<MelonMod>().ToList()) mod.OnSceneWasUnloaded(buildIndex, sceneName);
        }

        /// <summary>One frame of delta seconds; the default is a 90 Hz headset's.</summary>
        public static void Frame(float delta = 1 / 90f)
        {
            Time.Advance(delta);
            Canvas.ForceUpdateCanvases();
            foreach (var behaviour in UnityEngine.Object.Live.OfType<MonoBehaviour>().ToList())
                if (behaviour.isActiveAndEnabled) behaviour.Update();
            MelonEvents.OnLateUpdate.Invoke();
        }
    }
}
