// Stand-in for the MelonLoader mod loader, not the real thing: only what the mod, its example and tests
// call. The log goes to standard output; MelonPreferences.Set stands for editing the loader's settings file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public readonly Type SystemType;
        public readonly string Name, Version, Author;

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
    }

    public abstract class MelonMod
    {
        MelonLogger.Instance log;

        public MelonLogger.Instance LoggerInstance
        {
            get
            {
                if (log == null)
                {
                    MelonInfoAttribute info = GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>();
                    log = new MelonLogger.Instance(info != null ? info.Name : GetType().Name);
                }
                return log;
            }
        }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnPreferencesLoaded() { }
    }

    public class MelonLogger
    {
        public static void Msg(string s) { Console.WriteLine(s); }
        public static void Warning(string s) { Console.WriteLine("[Warning] " + s); }
        public static void Error(string s) { Console.WriteLine("[Error] " + s); }

        public class Instance
        {
            readonly string name;

            public Instance(string name) { this.name = name; }

            public void Msg(string s) { MelonLogger.Msg("[" + name + "] " + s); }
            public void Warning(string s) { MelonLogger.Warning("[" + name + "] " + s); }
            public void Error(string s) { MelonLogger.Error("[" + name + "] " + s); }
        }
    }

    public static class MelonPreferences
    {
        static readonly List<MelonPreferences_Category> cats = new List<MelonPreferences_Category>();

        public static MelonPreferences_Category CreateCategory(string id, string displayName)
        {
            cats.RemoveAll(c => c.id == id);
            MelonPreferences_Category cat = new MelonPreferences_Category(id);
            cats.Add(cat);
            return cat;
        }

        // Ustawia wpis o danym id z tekstu; false, gdy takiego wpisu nie ma.
        public static bool Set(string entryId, string text)
        {
            foreach (MelonPreferences_Category c in cats)
                if (c.entries.TryGetValue(entryId, out MelonPreferences_Entry e)) { e.Parse(text); return true; }
            return false;
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly string id;
        internal readonly Dictionary<string, MelonPreferences_Entry> entries = new Dictionary<string, MelonPreferences_Entry>();

        internal MelonPreferences_Category(string id) { this.id = id; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string id, T defaultValue, string displayName)
        {
            MelonPreferences_Entry<T> e = new MelonPreferences_Entry<T> { Value = defaultValue };
            entries[id] = e;
            return e;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        internal abstract void Parse(string text);
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }

        internal override void Parse(string text) { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
    }
}
