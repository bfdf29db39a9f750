/*
 * Plain stand-in for the UIFramework mod, written from the wrist mod's calls: one model per
 * registered melon, category and preference; a settings window built from a hidden template
 * (the on-screen MainWindow is a copy of it) whose coordinator rebuilds its lists on the update
 * after a refresh request; entries that validate and hold edits until Save writes them to the
 * preferences and their file, or Discard drops them. Members it keeps private are reached by
 * reflection, as the wrist mod does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppTMPro;
using MelonLoader;
using MelonLoader.Preferences;
using UIFramework.Adapters;
using UIFramework.Models;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UIFramework
{
    public static class UI
    {
        internal static RootModel Root = new();
        internal static WindowCoordinator MainWindow;

        public static bool IsVisible => MainWindow && MainWindow.gameObject.activeInHierarchy;

        public static void RegisterMelon(MelonBase melon, params MelonPreferences_Category[] categories)
        {
            var mod = new ModModelBase { Name = melon.Info.Name };
            foreach (var category in categories)
            {
                var model = new CategoryModelBase { Category = category };
                model.Entries.AddRange(category.Entries.Select(entry => new DataEntryModelBase(entry, model)));
                mod.Categories.Add(model);
            }
            Root.Mods.Add(mod);
            if (MainWindow) MainWindow.RequestRefresh();
        }

        /// <summary>
        /// Builds the overlay canvas with the shown MainWindow and, beside the canvas, the inactive
        /// HiddenStorage/Root template it is copied from.
        /// </summary>
        internal static void Create()
        {
            var ui = new GameObject("UIFramework");
            var canvas = Part("Canvas", ui.transform, Vector2.zero, Vector2.zero, false);
            canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.AddComponent<GraphicRaycaster>();
            var storage = new GameObject("HiddenStorage");
            storage.transform.SetParent(ui.transform, false);
            storage.SetActive(false);

            var root = Part("Root", storage.transform, Vector2.zero, new(830, 600));
            var coordinator = root.AddComponent<WindowCoordinator>();
            var ribbon = Part("Ribbon", root.transform, new(0, 285), new(830, 30));
            Part("DragHandle", ribbon.transform, new(-30, 0), new(770, 30)).AddComponent<DragHandle>().Window = (RectTransform)root.transform;
            Click(Part("Close", ribbon.transform, new(400, 0), new(30, 30)), root, nameof(GameObject.SetActive), false);
            coordinator.ModList = List("ModList", root.transform, new(-310, -15), new(190, 550));
            var body = Part("Body", root.transform, Vector2.zero, new(830, 600), false);
            coordinator.Categories = List("CatRegistry", body.transform, new(-95, 120), new(220, 280), "CatRegCont").gameObject.AddComponent<CategoryListAdapter>();
            coordinator.Preferences = List("PrefRegistry", body.transform, new(205, 20), new(400, 260), "PrefRegCont").gameObject.AddComponent<PrefListAdapter>();
            Click(Part("Save", root.transform, new(250, -275), new(100, 30)), coordinator, "SaveButtonClick");
            Click(Part("Discard", root.transform, new(370, -275), new(100, 30)), coordinator, "DiscardButtonClick");
            Part("ScaleHandle", root.transform, new(405, -290), new(20, 20)).AddComponent<ScaleHandle>();
            Part("StretchHandle", root.transform, new(-405, -290), new(20, 20)).AddComponent<StretchHandle>();

            MainWindow = UnityEngine.Object.Instantiate(coordinator, canvas.transform, false);
            MainWindow.name = "MainWindow";
            MainWindow.SetModel(Root);
        }

        /// <summary>A rect centred at a point of its parent, hit by the pointer unless graphic is false.</summary>
        internal static GameObject Part(string name, Transform parent, Vector2 at, Vector2 size, bool graphic = true)
        {
            var part = new GameObject(name, Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>());
            var rect = (RectTransform)part.transform;
            rect.SetParent(parent, false);
            rect.sizeDelta = size;
            rect.anchoredPosition = at;
            if (graphic) part.AddComponent<Image>();
            return part;
        }

        internal static Button Click(GameObject part, UnityEngine.Object target, string method, object argument = null)
        {
            var button = part.AddComponent<Button>();
            (button.Target, button.Method, button.Argument) = (target, method, argument);
            return button;
        }

        // A scroll list: the ScrollRect, a Viewport filling it and the content anchored to its top.
        private static RectTransform List(string name, Transform parent, Vector2 at, Vector2 size, string content = "Content")
        {
            var scroll = Part(name, parent, at, size).AddComponent<ScrollRect>();
            var viewport = (RectTransform)Part("Viewport", scroll.transform, Vector2.zero, Vector2.zero, false).transform;
            (viewport.anchorMin, viewport.anchorMax) = (Vector2.zero, new(1, 1));
            var items = (RectTransform)Part(content, viewport, Vector2.zero, Vector2.zero, false).transform;
            (items.anchorMin, items.anchorMax, items.pivot) = (new(0, 1), new(1, 1), new(.5f, 1));
            (scroll.viewport, scroll.content) = (viewport, items);
            return items;
        }

        /// <summary>Replaces a list's items with one row per model, top down.</summary>
        internal static void Fill<T>(RectTransform list, IEnumerable<T> models, Func<T, string> name, Action<GameObject, T> build)
        {
            foreach (var item in list.Children.ToList()) UnityEngine.Object.Destroy(item.gameObject);
            const float row = 70;
            int index = 0;
            foreach (var model in models)
            {
                var item = (RectTransform)Part(name(model), list, Vector2.zero, new(-8, row - 4)).transform;
                (item.anchorMin, item.anchorMax, item.pivot) = (new(0, 1), new(1, 1), new(.5f, 1));
                item.anchoredPosition = new(0, -2 - row * index++);
                build(item.gameObject, model);
            }
            list.sizeDelta = new(0, row * index);
        }
    }
}

namespace UIFramework.Models
{
    public interface IModelable { }

    public sealed class RootModel : IModelable
    {
        internal readonly List<ModModelBase> Mods = new();
    }

    public class ModModelBase : IModelable
    {
        internal string Name;
        internal readonly List<CategoryModelBase> Categories = new();
    }

    public class CategoryModelBase : IModelable
    {
        internal MelonPreferences_Category Category;
        internal readonly List<DataEntryModelBase> Entries = new();
    }

    public sealed class RefreshInhibitor
    {
        public bool InhibitRefreshOnEdit;
    }

    /// <summary>An enum entry's choices, shared by every window that shows the entry.</summary>
    public sealed class DropdownContents
    {
        public Action OnDropdownItemsUpdated;
        public readonly List<string> Items;
        internal DropdownContents(IEnumerable<string> items) => Items = items.ToList();
    }

    public class DataEntryModelBase : IModelable
    {
        internal readonly MelonPreferences_Entry Entry;
        internal readonly DropdownContents Dropdown;
        /// <summary>The applied value that Save writes, or null.</summary>
        internal object Edit;

        internal DataEntryModelBase(MelonPreferences_Entry entry, CategoryModelBase parent)
        {
            Entry = entry;
            ParentCategory = parent;
            if (entry.BoxedValue is Enum) Dropdown = new(Enum.GetNames(entry.BoxedValue.GetType()));
            // A text field must not be rebuilt under the typing hand.
            else if (entry.BoxedValue is not bool) RefreshInhibitor = new() { InhibitRefreshOnEdit = true };
        }

        public CategoryModelBase ParentCategory { get; }
        public RefreshInhibitor RefreshInhibitor { get; }
        internal object Shown => Edit ?? Entry.BoxedValue;

        /// <summary>Parses text to the entry's type, then validates; false when it does not parse.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryApply(object value)
        {
            if (!Parse(ref value)) return false;
            Edit = Entry.Validator?.EnsureValid(value) ?? value;
            return true;
        }

        private bool Parse(ref object value)
        {
            var type = Entry.BoxedValue.GetType();
            try
            {
                if (value is string text && type != typeof(string))
                    value = type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception error) when (error is FormatException or ArgumentException or OverflowException)
            {
                return false;
            }
        }
    }
}

namespace UIFramework.Adapters
{
    public sealed class WindowCoordinator : MonoBehaviour
    {
        // Set on the template; a copy's point at its own lists.
        internal RectTransform ModList;
        internal CategoryListAdapter Categories;
        internal PrefListAdapter Preferences;
        private bool _refreshPending;

        public IModelable Model { get; private set; }

        public void SetModel(RootModel model)
        {
            Model = model;
            RequestRefresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestRefresh() => _refreshPending = true;

        private void SetSelectedMod(ModModelBase mod)
        {
            Categories.Model = mod;
            SetSelectedCategory(mod?.Categories.FirstOrDefault());
        }

        private void SetSelectedCategory(CategoryModelBase category)
        {
            Preferences.Model = category;
            RequestRefresh();
        }

        private IEnumerable<DataEntryModelBase> Entries() =>
            ((RootModel)Model).Mods.SelectMany(mod => mod.Categories).SelectMany(category => category.Entries);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SaveButtonClick()
        {
            var edited = Entries().Where(entry => entry.Edit != null).ToList();
            foreach (var entry in edited) (entry.Entry.BoxedValue, entry.Edit) = (entry.Edit, null);
            foreach (var category in edited.Select(entry => entry.ParentCategory.Category).Distinct()) category.SaveToFile(false);
            RequestRefresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DiscardButtonClick()
        {
            foreach (var entry in Entries()) entry.Edit = null;
            RequestRefresh();
        }

        internal override void Update()
        {
            if (!_refreshPending) return;
            _refreshPending = false;
            var root = (RootModel)Model;
            // With nothing chosen yet, the first mod and its first category are shown.
            if (Categories.Model == null && root.Mods.FirstOrDefault() is { } first)
                (Categories.Model, Preferences.Model) = (first, first.Categories.FirstOrDefault());
            UI.Fill(ModList, root.Mods, mod => mod.Name, (item, mod) => UI.Click(item, this, nameof(SetSelectedMod), mod));
            UI.Fill((RectTransform)Categories.transform, (Categories.Model as ModModelBase)?.Categories ?? new(),
                category => category.Category.Identifier, (item, category) => UI.Click(item, this, nameof(SetSelectedCategory), category));
            UI.Fill((RectTransform)Preferences.transform, (Preferences.Model as CategoryModelBase)?.Entries ?? new(),
                entry => entry.Entry.Identifier, (item, entry) => item.AddComponent<SubModelAdapter>().Show(entry));
        }
    }

    public sealed class CategoryListAdapter : MonoBehaviour
    {
        public IModelable Model { get; internal set; }
    }

    public sealed class PrefListAdapter : MonoBehaviour
    {
        public IModelable Model { get; internal set; }
    }

    /// <summary>One entry's row: a toggle for a bool, a dropdown for an enum, else a text field.</summary>
    public sealed class SubModelAdapter : MonoBehaviour
    {
        public IModelable Model { get; private set; }
        private DataEntryModelBase Entry => (DataEntryModelBase)Model;

        internal void Show(DataEntryModelBase entry)
        {
            Model = entry;
            var control = UI.Part(entry.Dropdown != null ? "Dropdown" : entry.Shown is bool ? "Toggle" : "InputField",
                transform, new(100, 0), new(180, 50));
            if (entry.Dropdown != null) gameObject.AddComponent<DynamicDopdownAdapter>().GetDropdownData();
            else if (entry.Shown is bool) UI.Click(control, this, nameof(Toggle));
            else
            {
                var field = control.AddComponent<TMP_InputField>();
                field.text = Convert.ToString(entry.Shown, CultureInfo.InvariantCulture);
                field.onEndEdit.AddListener(text => Apply(text));
            }
        }

        private void Toggle() => Apply(!(bool)Entry.Shown);

        /// <summary>An applied edit shows in the window at once unless the entry inhibits that.</summary>
        private void Apply(object value)
        {
            if (Entry.TryApply(value) && Entry.RefreshInhibitor?.InhibitRefreshOnEdit != true)
                GetComponentInParent<WindowCoordinator>(true).RequestRefresh();
        }
    }

    public sealed class DynamicDopdownAdapter : MonoBehaviour
    {
        public DropdownContents DropdownContents => ((DataEntryModelBase)GetComponent<SubModelAdapter>().Model).Dropdown;
        public IReadOnlyList<string> Options { get; private set; }

        /// <summary>Shows the current choices and subscribes this adapter, alone, to their updates.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetDropdownData()
        {
            DropdownContents.OnDropdownItemsUpdated = ItemsUpdated;
            ItemsUpdated();
        }

        private void ItemsUpdated() => Options = DropdownContents.Items.ToArray();
    }

    /// <summary>Moves its window with a drag.</summary>
    public sealed class DragHandle : MonoBehaviour, IEventHandler<IDragHandler>
    {
        internal RectTransform Window;
        void IEventHandler<IDragHandler>.Handle(BaseEventData data) => Window.anchoredPosition += ((PointerEventData)data).delta;
    }

    /// <summary>Resizing the desktop window is not modelled.</summary>
    public sealed class ScaleHandle : MonoBehaviour { }

    /// <summary>Resizing the desktop window is not modelled.</summary>
    public sealed class StretchHandle : MonoBehaviour { }
}

namespace UIFramework.UiExtensions
{
    /// <summary>A slider's range and precision, enforced as the entry's validator.</summary>
    public sealed class SliderDescriptor : ValueValidator
    {
        public float Min { get; init; }
        public float Max { get; init; }
        public int DecimalPlaces { get; init; }
        public override object EnsureValid(object value) =>
            (float)Math.Round(Math.Clamp(Convert.ToSingle(value, CultureInfo.InvariantCulture), Min, Max), DecimalPlaces);
    }
}
