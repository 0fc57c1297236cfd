// Stands in for BepInEx.Configuration: a settings file of sections and "Key = value" lines that
// a person can edit, bound entries that take their values from it, and keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// There is no check that minValue is below maxValue; BepInEx's constructor throws an
        /// ArgumentException in that case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        internal string GetSerializedValue() => TomlText.Write(BoxedValue);

        /// <summary>Takes the value from the file's text; false when the text does not read as
        /// this entry's type.</summary>
        internal bool SetSerializedValue(string text)
        {
            try { BoxedValue = TomlText.Read(text, SettingType); return true; }
            catch (Exception) { return false; }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                // Every change rewrites the file; BepInEx saves only while SaveOnConfigSet is on,
                // and it also raises SettingChanged, an event this stub does not have.
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T value) =>
            Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values in the file that no entry has been bound to yet.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private bool _loading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphans.TryGetValue(definition, out string text))
            {
                _loading = true;
                try { entry.SetSerializedValue(text); }
                finally { _loading = false; }
                _orphans.Remove(definition);
            }
            Save();
            return entry;
        }

        /// <summary>Reads every value back from the file on disk.</summary>
        public void Reload()
        {
            // BepInEx also raises ConfigReloaded after a reload; this stub has no such event.
            _loading = true;
            try
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("#") || eq < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (!_entries.TryGetValue(definition, out ConfigEntryBase entry)) _orphans[definition] = value;
                    else entry.SetSerializedValue(value);
                }
            }
            finally { _loading = false; }
        }

        public void Save()
        {
            if (_loading) return;
            var text = new StringBuilder();
            var values = _entries.Values.Select(e => (e.Definition, Text: e.GetSerializedValue(), Entry: e))
                .Concat(_orphans.Select(o => (Definition: o.Key, Text: o.Value, Entry: (ConfigEntryBase)null)));
            foreach (var section in values.GroupBy(v => v.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var v in section.OrderBy(v => v.Definition.Key, StringComparer.Ordinal))
                {
                    if (v.Entry != null)
                    {
                        text.Append("## ").Append(v.Entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                        text.Append("# Setting type: ").Append(v.Entry.SettingType.Name).Append('\n');
                        // BepInEx also writes an acceptable-values line for entries that have a
                        // range; this stub does not.
                        text.Append("# Default value: ").Append(TomlText.Write(v.Entry.DefaultValue)).Append('\n');
                    }
                    text.Append(v.Definition.Key).Append(" = ").Append(v.Text).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    // How values are written in the file and read back.
    internal static class TomlText
    {
        internal static string Write(object value) =>
            value is bool b ? (b ? "true" : "false")
            : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture)
            : value?.ToString() ?? "";

        /// <summary>
        /// Enums and other types that Convert.ChangeType cannot make from a string fail here, so
        /// SetSerializedValue returns false and the entry keeps its value; BepInEx's converters
        /// read enums.
        /// </summary>
        internal static object Read(string text, Type type) =>
            type == typeof(string) ? text
            : type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() =>
            MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()).ToArray());

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
