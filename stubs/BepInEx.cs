// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): only the members the plug-in calls, doing their work plainly. Not BepInEx.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // As the mod loader does: the plug-in's identity comes from its [BepInPlugin] attribute.
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // The game folder is the current directory while plug-ins are being created.
            string path = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg");
            Config = new ConfigFile(path, true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// These write straight to Console.Out, unlike BepInEx, which hands each message to its
        /// registered log listeners.
        /// </summary>
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            // Console.Out is read at each call, so a redirected console is honoured.
            Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    internal interface IBoundEntry
    {
        string Section { get; }
        string Key { get; }
        ConfigDescription Description { get; }
        string ValueText { get; }
        string DefaultText { get; }
    }

    public class ConfigFile
    {
        // Values read from the file, by section then key.
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        // Bound entries in order of first binding.
        private readonly List<IBoundEntry> _entries = new List<IBoundEntry>();
        private readonly Dictionary<(string, string), IBoundEntry> _byKey = new Dictionary<(string, string), IBoundEntry>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            // An existing file is read and left as it is until the first save; a missing one is
            // created at once when saveOnInit is set.
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                _fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_byKey.TryGetValue((section, key), out IBoundEntry existing)) return (ConfigEntry<T>)existing;

            T value = defaultValue;
            if (_fileValues.TryGetValue((section, key), out string text) && Converter.TryParse(typeof(T), text, out object parsed))
                value = (T)parsed;

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            entry.SetWithoutSave(value);
            _entries.Add(entry);
            _byKey[(section, key)] = entry;
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written here, so a key read from the file but never bound is lost
        /// on save. BepInEx keeps such orphaned entries in the file.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (string section in _entries.Select(e => e.Section).Distinct())
            {
                sb.Append('[').Append(section).Append(']').AppendLine();
                foreach (IBoundEntry e in _entries.Where(e => e.Section == section))
                {
                    string desc = e.Description != null ? e.Description.Description : null;
                    if (!string.IsNullOrEmpty(desc))
                    {
                        foreach (string line in desc.Replace("\r\n", "\n").Split('\n'))
                            sb.Append("## ").Append(line).AppendLine();
                    }
                    sb.Append("# Default value: ").Append(e.DefaultText).AppendLine();
                    sb.Append(e.Key).Append(" = ").Append(e.ValueText).AppendLine();
                    sb.AppendLine();
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    internal static class Converter
    {
        public static string ToText(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        public static bool TryParse(Type t, string text, out object value)
        {
            value = null;
            if (t == typeof(string)) { value = text; return true; }
            if (t == typeof(bool))
            {
                if (!bool.TryParse(text, out bool b)) return false;
                value = b;
                return true;
            }
            if (t == typeof(int))
            {
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return false;
                value = i;
                return true;
            }
            if (t == typeof(float))
            {
                if (!float.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float f)) return false;
                value = f;
                return true;
            }
            if (t == typeof(KeyboardShortcut)) { value = KeyboardShortcut.Deserialize(text); return true; }
            // An unsupported type simply falls back to the default value here, whereas BepInEx
            // refuses to bind a setting whose type its converter cannot handle.
            return false;
        }
    }

    public sealed class ConfigEntry<T> : IBoundEntry
    {
        private readonly ConfigFile _file;
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            _default = defaultValue;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        public T Value
        {
            get { return _value; }
            set
            {
                // Every set saves here, even when the value is unchanged, and no change event is
                // raised. BepInEx ignores an equal value and raises SettingChanged before saving.
                SetWithoutSave(value);
                _file.Save();
            }
        }

        internal void SetWithoutSave(T value)
        {
            AcceptableValueBase acceptable = Description != null ? Description.AcceptableValues : null;
            _value = acceptable != null ? (T)acceptable.Clamp(value) : value;
        }

        string IBoundEntry.ValueText { get { return Converter.ToText(_value); } }
        string IBoundEntry.DefaultText { get { return Converter.ToText(_default); } }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T min, T max)
        {
            MinValue = min;
            MaxValue = max;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        public override object Clamp(object value)
        {
            if (value is T v && AcceptableValues.Any(x => x != null && x.Equals(v))) return v;
            return AcceptableValues[0];
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers != null ? (KeyCode[])modifiers.Clone() : new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get { return _modifiers ?? new KeyCode[0]; } }

        // True in the frame the main key goes down while every modifier is held.
        public bool IsDown()
        {
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey)) return false;
            foreach (KeyCode m in Modifiers)
            {
                if (!Input.GetKey(m)) return false;
            }
            return true;
        }

        public override string ToString()
        {
            var parts = new List<string> { MainKey.ToString() };
            parts.AddRange(Modifiers.Select(m => m.ToString()));
            return string.Join(" + ", parts);
        }

        // Parses the ToString form, e.g. "F9" or "F9 + LeftControl"; any unknown name gives an empty shortcut.
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = new List<KeyCode>();
            foreach (string part in (text ?? "").Split('+'))
            {
                string name = part.Trim();
                if (!Enum.TryParse(name, true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key))
                    return new KeyboardShortcut(KeyCode.None);
                keys.Add(key);
            }
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
