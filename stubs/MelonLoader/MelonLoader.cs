/*
 * Plain stand-in for MelonLoader, written from the mod's calls: melons with their info and Harmony
 * instance, preference categories and entries (a validator applies on every set; SaveToFile writes
 * the category to a plain text file under MelonHost.UserDataDirectory), the late-update event and
 * the per-melon logger.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MelonLoader.Preferences;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// Author and downloadLink are dropped here, so this attribute has no Author property,
        /// unlike MelonLoader's.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null) =>
            (SystemType, Name, Version) = (type, name, version);

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class MelonBase
    {
        public MelonInfoAttribute Info { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    }

    public delegate void LemonAction();

    public sealed class MelonEvent
    {
        private readonly List<(LemonAction action, int priority)> subscribers = new();

        /// <summary>Lower priorities run first; equal ones in the order they subscribed.</summary>
        public void Subscribe(LemonAction action, int priority = 0)
        {
            int at = subscribers.FindIndex(s => s.priority > priority);
            subscribers.Insert(at < 0 ? subscribers.Count : at, (action, priority));
        }

        public void Unsubscribe(LemonAction action) => subscribers.RemoveAll(s => s.action == action);
        internal int Count => subscribers.Count;

        internal void Invoke()
        {
            foreach (var (action, _) in subscribers.ToList()) action();
        }
    }

    public static class MelonEvents
    {
        public static MelonEvent OnLateUpdate { get; internal set; } = new();
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string name;
            internal Instance(string name) => this.name = name;
            public void Msg(string txt) => Console.WriteLine($"[{name}] {txt}");
            public void Error(string txt) => Console.Error.WriteLine($"[{name}] {txt}");
        }
    }

    public static class Melon<T> where T : MelonBase
    {
        /// <summary>
        /// The logger is named after the type here, while MelonLoader names a melon's logger from
        /// its MelonInfo name.
        /// </summary>
        public static MelonLogger.Instance Logger { get; } = new(typeof(T).Name);
    }

    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> Categories = new();

        /// <summary>An identifier already in use gives back its category.</summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            var category = Categories.FirstOrDefault(c => c.Identifier == identifier);
            if (category == null) Categories.Add(category = new(identifier));
            return category;
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();
        internal MelonPreferences_Category(string identifier) => Identifier = identifier;
        public string Identifier { get; }

        /// <summary>An identifier already in use gives back its entry, value kept.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
            string description = null, ValueValidator validator = null)
        {
            // Nothing is read back from a saved file here, so a new entry starts at default_value,
            // while MelonLoader loads a saved value.
            if (Entries.OfType<MelonPreferences_Entry<T>>().FirstOrDefault(e => e.Identifier == identifier) is { } known) return known;
            // Names and descriptions are only shown, and nothing is drawn here.
            var entry = new MelonPreferences_Entry<T> { Identifier = identifier, Validator = validator };
            entry.Value = default_value;
            Entries.Add(entry);
            return entry;
        }

        /// <summary>Writes "[Identifier]" and one "Entry = value" line per entry to Identifier.cfg.</summary>
        public void SaveToFile(bool printmsg = true)
        {
            Directory.CreateDirectory(MelonHost.UserDataDirectory);
            // Each category is written to its own Identifier.cfg as plain lines here, while
            // MelonLoader writes all categories to one shared TOML file unless a category is given
            // its own path.
            File.WriteAllLines(Path.Combine(MelonHost.UserDataDirectory, Identifier + ".cfg"), Entries
                .Select(e => $"{e.Identifier} = {Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)}").Prepend($"[{Identifier}]"));
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public ValueValidator Validator { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        private T value;
        public T Value { get => value; set => this.value = Validator == null ? value : (T)Validator.EnsureValid(value); }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}

namespace MelonLoader.Preferences
{
    public abstract class ValueValidator
    {
        public abstract object EnsureValid(object value);
    }
}
