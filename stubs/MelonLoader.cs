// Stand-in for MelonLoader, the game's mod loader, which can't be had here: what LitePerf uses, the
// loader's part (MelonHost) and the game's frames (MelonCoroutines.Frame). Preferences are TOML (Tomlet).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Tomlet;
using Tomlet.Models;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelonLoader
{
    public class MelonInfoAttribute : Attribute
    {
        public readonly Type SystemType;
        public readonly string Name;
        /// <summary>
        /// The version and author are dropped here; the real attribute keeps them as Version and
        /// Author.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author) => (SystemType, Name) = (type, name);
    }

    public static class MelonLogger
    {
        public class Instance
        {
            internal string Name;
            /// <summary>
            /// Only the bracketed name is printed before the text, with no timestamp, colour or log
            /// file as MelonLoader's logger adds.
            /// </summary>
            public void Msg(string txt) => Console.WriteLine($"[{Name}] {txt}");
            public void Warning(string txt) => Msg("[Warning] " + txt);
        }
    }

    public abstract class MelonTypeBase<T>
    {
        public static readonly List<T> RegisteredMelons = new();
        public MelonInfoAttribute Info { get; set; }
        public MelonLogger.Instance LoggerInstance { get; set; }
    }

    public class MelonMod : MelonTypeBase<MelonMod>
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
    }

    public static class MelonHost
    {
        public static void Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            (mod.Info, mod.LoggerInstance) = (info, new MelonLogger.Instance { Name = info.Name });
            MelonMod.RegisteredMelons.Add(mod);
            mod.OnInitializeMelon();
        }

        public static void SceneWasLoaded(Scene scene)
        {
            foreach (var mod in MelonMod.RegisteredMelons.ToList()) mod.OnSceneWasLoaded(scene.buildIndex, scene.name);
        }
    }

    public static class MelonCoroutines
    {
        static readonly Dictionary<IEnumerator, float> waits = new();

        // Runs the routine to its next yield; Frame goes on once its WaitForSeconds has passed.
        public static object Start(IEnumerator routine)
        {
            if (routine.MoveNext()) waits[routine] = (routine.Current as WaitForSeconds)?.seconds ?? 0;
            else waits.Remove(routine);
            return routine;
        }

        public static void Frame(float seconds)
        {
            foreach (var routine in waits.Keys.ToList())
                if ((waits[routine] -= seconds) <= 0) Start(routine);
        }
    }

    public class MelonPreferences_Entry<T> { public T Value; }

    public class MelonPreferences_Category
    {
        internal TomlTable Saved;
        internal readonly Dictionary<string, Func<TomlValue>> Entries = new();

        /// <summary>
        /// display_name is ignored here, while MelonLoader stores it as the entry's display name.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null)
        {
            var entry = new MelonPreferences_Entry<T> { Value = default_value };
            if (Saved?.TryGetValue(identifier, out var saved) == true) entry.Value = TomletMain.To<T>(saved);
            Entries[identifier] = () => TomletMain.ValueFrom(entry.Value);
            return entry;
        }
    }

    public static class MelonPreferences
    {
        // Relative to the folder the game runs in; a test may point it elsewhere.
        public static string FilePath = Path.Combine("UserData", "MelonPreferences.cfg");
        static readonly Dictionary<string, MelonPreferences_Category> categories = new();

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var file = File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();
            return categories[identifier] = new() { Saved = file.TryGetValue(identifier, out var saved) ? saved as TomlTable : null };
        }

        public static void Save()
        {
            var doc = TomlDocument.CreateEmpty();
            foreach (var (identifier, category) in categories)
            {
                var table = new TomlTable { ForceNoInline = true };
                foreach (var (key, value) in category.Entries) table.PutValue(key, value());
                doc.PutValue(identifier, table);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            File.WriteAllText(FilePath, doc.SerializedValue);
        }
    }
}
