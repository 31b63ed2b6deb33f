// Stand-in for BepInEx, the loader that the game runs the plug-in under, which can't be had here: only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub; BepInEx's attribute also keeps it, as a
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is ignored in this stub, so nothing is checked; the BepInEx loader checks a
        /// plug-in's declared dependencies before it loads the plug-in.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"), false);
            Logger = new ManualLogSource(info.Name);
        }

        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        // One "Key = value" line of the file, bound to an entry or (if only read from the file) not yet.
        sealed class Slot
        {
            public string Section, Key, Raw, Description, TypeName, DefaultText;
            public object Entry;
            public Func<string> Current;
        }

        readonly List<string> _sections = new List<string>();
        readonly List<Slot> _slots = new List<Slot>();

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path)) Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var slot = _slots.Find(s => s.Section == section && s.Key == key);
            if (slot?.Entry != null)
                return slot.Entry as ConfigEntry<T>
                    ?? throw new InvalidOperationException($"[{section}] {key} is already bound as {slot.TypeName}.");
            var entry = new ConfigEntry<T>(slot == null ? defaultValue : Parse(slot.Raw, defaultValue));
            bool added = slot == null;
            if (added)
            {
                slot = new Slot { Section = section, Key = key };
                if (!_sections.Contains(section)) _sections.Add(section);
                _slots.Add(slot);
            }
            slot.Entry = entry;
            slot.Description = description;
            slot.TypeName = typeof(T).Name;
            slot.DefaultText = Format(defaultValue);
            slot.Current = () => Format(entry.Value);
            if (added) Save();
            return entry;
        }

        internal void Save()
        {
            var lines = new List<string>();
            foreach (var section in _sections)
            {
                var slots = _slots.FindAll(s => s.Section == section);
                if (slots.Count == 0) continue;
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (var s in slots)
                {
                    if (s.Entry != null)
                    {
                        foreach (var d in (s.Description ?? "").Split('\n')) lines.Add("## " + d.TrimEnd('\r'));
                        lines.Add("# Setting type: " + s.TypeName);
                        lines.Add("# Default value: " + s.DefaultText);
                        s.Raw = s.Current();
                    }
                    lines.Add(s.Key + " = " + s.Raw);
                    lines.Add("");
                }
            }
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, string.Join(Environment.NewLine, lines));
        }

        void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                var slot = _slots.Find(s => s.Section == section && s.Key == key);
                if (slot != null) { slot.Raw = value; continue; }
                if (!_sections.Contains(section)) _sections.Add(section);
                _slots.Add(new Slot { Section = section, Key = key, Raw = value });
            }
        }

        static T Parse<T>(string text, T fallback)
        {
            try
            {
                var type = typeof(T);
                if (type == typeof(bool)) return (T)(object)bool.Parse(text.Trim());
                if (type.IsEnum) return (T)Enum.Parse(type, text.Trim(), true);
                return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception) { return fallback; }
        }

        static string Format(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            return value is Enum ? value.ToString() : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }

        /// <summary>
        /// Read-only in this stub; in BepInEx, Value can also be set, which raises SettingChanged
        /// and can save the file.
        /// </summary>
        public T Value { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        /// <summary>
        /// Writes straight to standard output; BepInEx instead hands log events to its registered
        /// listeners, such as the console and the log file.
        /// </summary>
        void Write(string level, object data)
        {
            System.Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
            System.Console.Out.Flush();
        }
    }
}
