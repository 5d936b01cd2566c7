// Stand-in for MelonLoader: the mod base class with its hooks, the logger printing as
// "[JaldeMex] TEXT", and preferences kept in a plain file that the next start reads back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }

        /// <summary>
        /// This stub drops the version and author, while MelonLoader keeps both in the mod's Info.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name;
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }

        /// <summary>MelonLoader's part: makes the mod an assembly names in its MelonInfo.</summary>
        public static MelonMod Load(System.Reflection.Assembly assembly)
        {
            var info = (MelonInfoAttribute)Attribute.GetCustomAttribute(assembly, typeof(MelonInfoAttribute));
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            return mod;
        }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string text) => Stubs.Output.Line($"[{_name}] {text}");
            public void Warning(string text) => Stubs.Output.Line($"[{_name}] Warning: {text}");
            public void Error(string text) => Stubs.Output.Line($"[{_name}] Error: {text}");
        }
    }

    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> Categories = new Dictionary<string, MelonPreferences_Category>();
        internal static readonly Dictionary<string, string> Saved = new Dictionary<string, string>();
        private static string _path;

        /// <summary>Starts over with the file at path: what an earlier run saved there is read back.</summary>
        public static void Load(string path)
        {
            _path = path;
            Categories.Clear();
            Saved.Clear();
            if (!File.Exists(path)) return;
            string cat = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { cat = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf(" = ", StringComparison.Ordinal);
                if (eq > 0) Saved[cat + "." + line.Substring(0, eq)] = line.Substring(eq + 3);
            }
        }

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            if (!Categories.TryGetValue(identifier, out var c)) Categories[identifier] = c = new MelonPreferences_Category(identifier);
            return c;
        }

        public static void Save()
        {
            if (_path == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            var lines = new List<string>();
            foreach (var c in Categories.Values)
            {
                lines.Add("[" + c.Identifier + "]");
                lines.AddRange(c.Entries.Select(e => e.Identifier + " = " + e.Text));
            }
            File.WriteAllLines(_path, lines);
        }
    }

    public class MelonPreferences_Category
    {
        public string Identifier { get; }
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();
        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            var e = new MelonPreferences_Entry<T>(identifier, default_value);
            if (MelonPreferences.Saved.TryGetValue(Identifier + "." + identifier, out var text))
            {
                if (text.Length >= 2 && text[0] == '"') text = text.Substring(1, text.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
                e.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            Entries.RemoveAll(x => x.Identifier == identifier);
            Entries.Add(e);
            return e;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        internal abstract string Text { get; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        internal MelonPreferences_Entry(string identifier, T value) { Identifier = identifier; Value = value; }

        internal override string Text => Value is string s
            ? "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""
            : Convert.ToString(Value, CultureInfo.InvariantCulture).ToLowerInvariant();
    }
}
