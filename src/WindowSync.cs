/*
 * Mirrors state between two instances of the settings window, one on the desktop and one on the
 * wrist. Harmony patches on the coordinator send refresh requests, save and discard clicks,
 * applied edits and dropdown rebuilds into the single WindowSync reached through
 * WristMod.Instance, so nothing happens while that has no Sync. Selections cross over by calling
 * the coordinator's private selection methods on the other window and setting its _refreshPending
 * flag. Typed text crosses over through two TextPreview trackers, one per direction, which each
 * MirrorText call advances. Save and discard first end every open edit and preview.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UIFramework.Adapters;
using UIFramework.Models;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppTMPro;
using UnityEngine;

using EventSystem = UnityEngine.EventSystems.EventSystem;

namespace WristUiF;

internal sealed class WindowSync
{
    /// <summary>
    /// Private coordinator methods are bound once as open-instance delegates, so each call passes
    /// the target window as its first argument.
    /// </summary>
    private static readonly Action<WindowCoordinator, ModModelBase> selectMod = AccessTools.Method(typeof(WindowCoordinator), "SetSelectedMod").CreateDelegate<Action<WindowCoordinator, ModModelBase>>();
    private static readonly Action<WindowCoordinator, CategoryModelBase> selectCategory = AccessTools.Method(typeof(WindowCoordinator), "SetSelectedCategory").CreateDelegate<Action<WindowCoordinator, CategoryModelBase>>();
    private static readonly FieldInfo refreshPending = AccessTools.Field(typeof(WindowCoordinator), "_refreshPending");

    private readonly Page desktop, wrist;
    /// <summary>
    /// Set while Changed pushes a selection into the other window, so a refresh that re-enters
    /// Changed through RefreshPeer during that push is dropped instead of bouncing back.
    /// </summary>
    private bool forwarding;
    /// <summary>
    /// fromWrist copies a wrist field into the desktop window and fromDesktop does the reverse;
    /// each tracks one field pair at a time.
    /// </summary>
    private readonly TextPreview fromWrist = new();
    private readonly TextPreview fromDesktop = new();

    internal WindowSync(WindowCoordinator desktop, WindowCoordinator wrist)
    {
        this.desktop = new Page(desktop);
        this.wrist = new Page(wrist);
    }

    internal void RefreshFromDesktop() => Changed(desktop.Window);

    private void Changed(WindowCoordinator source)
    {
        if (forwarding || desktop.Window == null || wrist.Window == null) return;
        // Only the two known windows count as sources; any other coordinator yields null and is
        // ignored.
        Page from = source == desktop.Window ? desktop : source == wrist.Window ? wrist : null;
        if (from == null) return;
        Page to = from == wrist ? desktop : wrist;
        forwarding = true;
        try
        {
            // Re-selecting is skipped when the target already holds the same model instance.
            if (from.Categories.Model is ModModelBase mod && mod != to.Categories.Model) selectMod(to.Window, mod);
            if (from.Preferences.Model is CategoryModelBase category && category != to.Preferences.Model) selectCategory(to.Window, category);
            // The target is marked through its private _refreshPending field rather than refreshed
            // directly here.
            refreshPending.SetValue(to.Window, true);
        }
        finally { forwarding = false; }
    }

    internal void MirrorText(TMP_InputField wristField)
    {
        // With either window hidden there is nothing to mirror into, so open previews are ended
        // and their mirrors restored.
        if (!desktop.Window.gameObject.activeInHierarchy || !wrist.Window.gameObject.activeInHierarchy)
        {
            EndPreviews();
            return;
        }
        GameObject selected = EventSystem.current?.currentSelectedGameObject;
        TMP_InputField desktopField = selected ? selected.GetComponent<TMP_InputField>() : null;
        fromWrist.Update(wristField, desktop);
        // A desktop field counts only when it is the focused selection of the current EventSystem
        // and lies under the desktop window; otherwise null ends that direction's preview.
        fromDesktop.Update(desktopField && desktopField.isFocused && desktopField.transform.IsChildOf(desktop.Window.transform) ? desktopField : null, wrist);
    }

    internal void EndPreviews()
    {
        fromDesktop.End();
        fromWrist.End();
    }

    private sealed class Page
    {
        internal readonly WindowCoordinator Window;
        internal readonly CategoryListAdapter Categories;
        internal readonly PrefListAdapter Preferences;

        internal Page(WindowCoordinator window)
        {
            Window = window;
            Categories = window.transform.Find("Body/CatRegistry/Viewport/CatRegCont").GetComponent<CategoryListAdapter>();
            Preferences = window.transform.Find("Body/PrefRegistry/Viewport/PrefRegCont").GetComponent<PrefListAdapter>();
            if (!Categories || !Preferences) throw new InvalidOperationException($"UiF registries are missing on {window.name}.");
        }
    }

    private sealed class TextPreview
    {
        private TMP_InputField source, mirror;
        private string preview;

        internal void Update(TMP_InputField field, Page peer)
        {
            if (!field)
            {
                End();
                return;
            }
            // Rebinds when the source field changes or its mirror was destroyed, ending the old
            // pair first so its mirror is restored.
            if (field != source || !mirror)
            {
                End();
                source = field;
                mirror = FindField(field, peer);
            }
            // Text is copied without firing change events, and never into a mirror that has focus,
            // so the preview cannot overwrite input being typed there.
            if (mirror && !mirror.isFocused)
            {
                preview = field.text;
                if (mirror.text != preview) mirror.SetTextWithoutNotify(preview);
            }
        }

        internal void End()
        {
            // The mirror gets the source's current text only if it still shows the last preview
            // untouched. Example: preview "12" left in the mirror while the source now reads "10"
            // puts "10" back. A focused or since-edited mirror is left alone.
            if (source && mirror && !mirror.isFocused && mirror.text == preview && mirror.text != source.text) mirror.SetTextWithoutNotify(source.text);
            source = mirror = null;
            preview = null;
        }

        /// <summary>
        /// Pairs fields by position. It takes the field's index among all input fields of its
        /// SubModelAdapter, inactive ones included, then the same index under the peer's active
        /// adapter for the same model, accepted only if the names match. A field missing from the
        /// list leaves index equal to Length and yields null.
        /// </summary>
        private static TMP_InputField FindField(TMP_InputField field, Page peer)
        {
            SubModelAdapter owner = field.GetComponentInParent<SubModelAdapter>();
            if (!owner || owner.Model == null) return null;
            Il2CppArrayBase<TMP_InputField> sourceFields = owner.GetComponentsInChildren<TMP_InputField>(true);
            int index = 0;
            while (index < sourceFields.Length && sourceFields[index] != field) index++;
            foreach (SubModelAdapter adapter in peer.Preferences.GetComponentsInChildren<SubModelAdapter>(false))
            {
                if (owner.Model != adapter.Model) continue;
                Il2CppArrayBase<TMP_InputField> peerFields = adapter.GetComponentsInChildren<TMP_InputField>(true);
                if (index < sourceFields.Length && index < peerFields.Length && peerFields[index].name == field.name) return peerFields[index];
            }
            return null;
        }
    }

    [HarmonyPatch(typeof(WindowCoordinator), nameof(WindowCoordinator.RequestRefresh), new Type[0])]
    private static class RefreshPeer
    {
        /// <summary>
        /// Every refresh of either window is forwarded to the other; a null WristMod.Instance or
        /// Sync makes it a no-op.
        /// </summary>
        private static void Postfix(WindowCoordinator __instance) => WristMod.Instance?.Window.Sync?.Changed(__instance);
    }

    [HarmonyPatch]
    private static class FinishEdits
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(WindowCoordinator), "SaveButtonClick");
            yield return AccessTools.Method(typeof(WindowCoordinator), "DiscardButtonClick");
        }

        private static void Prefix(WindowCoordinator __instance)
        {
            WristMod mod = WristMod.Instance;
            WindowSync sync = mod?.Window.Sync;
            // Acts only while the wrist window is active and the clicked window is one of the
            // synced pair.
            if (sync == null || !mod.Window.Active || (__instance != sync.wrist.Window && __instance != sync.desktop.Window)) return;
            Il2CppSystem.Collections.Generic.List<EventSystem>.Enumerator systems = EventSystem.m_EventSystems.GetEnumerator();
            while (systems.MoveNext())
            {
                EventSystem system = systems.Current;
                // Skips the wrist's own EventSystem and clears the selection in the others
                // wherever a desktop input field is selected, so no desktop field stays selected
                // when the click handler runs.
                if (!system || system == mod.Window.EventSystem) continue;
                GameObject selected = system.currentSelectedGameObject;
                if (selected && selected.transform.IsChildOf(sync.desktop.Window.transform) && selected.GetComponent<TMP_InputField>()) system.SetSelectedGameObject(null);
            }
            // The wrist keyboard's edit is ended inside UseInput's scope, and previews end last,
            // once both sides have left editing.
            if (mod.Keyboard.Visible) using (mod.Window.UseInput()) mod.Keyboard.EndEditing();
            sync.EndPreviews();
        }
    }

    [HarmonyPatch(typeof(DataEntryModelBase), nameof(DataEntryModelBase.TryApply))]
    private static class InhibitedEdit
    {
        private static void Postfix(DataEntryModelBase __instance, bool __result)
        {
            LiveWindow window = WristMod.Instance?.Window;
            WindowSync sync = window?.Sync;
            // Acts only on a successful apply for entries whose inhibitor suppresses refresh on
            // edit.
            if (sync == null || !__result || __instance.RefreshInhibitor?.InhibitRefreshOnEdit != true) return;
            // An edit made through the wrist's input system makes the desktop the window to mark,
            // and the reverse. It is flagged only if it currently shows the entry's parent
            // category.
            Page target = EventSystem.current == window.EventSystem ? sync.desktop : sync.wrist;
            if (target.Preferences.Model == __instance.ParentCategory) refreshPending.SetValue(target.Window, true);
        }
    }

    [HarmonyPatch(typeof(DynamicDopdownAdapter), nameof(DynamicDopdownAdapter.GetDropdownData))]
    private static class DropdownUpdates
    {
        /// <summary>
        /// Captures the subscriber list as it stood before the call; null when syncing is off.
        /// </summary>
        private static void Prefix(DynamicDopdownAdapter __instance, out Action __state) =>
            __state = WristMod.Instance?.Window.Sync != null ? __instance.DropdownContents.OnDropdownItemsUpdated : null;

        private static void Postfix(DynamicDopdownAdapter __instance, Action __state)
        {
            WindowSync sync = WristMod.Instance?.Window.Sync;
            if (__state == null || sync == null) return;
            WindowCoordinator owner = __instance.GetComponentInParent<WindowCoordinator>(true);
            WindowCoordinator peer = owner == sync.desktop.Window ? sync.wrist.Window : owner == sync.wrist.Window ? sync.desktop.Window : null;
            if (!peer) return;
            // Callbacks whose target is an adapter inside the peer window are appended to the
            // delegate as it stands after the call. This keeps the peer subscribed to this
            // adapter's item updates.
            foreach (Delegate callback in __state.GetInvocationList())
            {
                if (callback.Target is DynamicDopdownAdapter adapter && adapter && adapter.transform.IsChildOf(peer.transform))
                {
                    var contents = __instance.DropdownContents;
                    contents.OnDropdownItemsUpdated = (Action)Delegate.Combine(contents.OnDropdownItemsUpdated, callback);
                }
            }
        }
    }
}
