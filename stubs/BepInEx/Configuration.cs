/*
 * Stand-in for BepInEx's configuration (BepInEx.Configuration): a .cfg file of [Section] headers
 * and "Key = Value" lines, typed entries bound on it, value ranges, the string converter and
 * keyboard shortcuts. Values read from disk stay raw strings ("orphaned") until code binds them;
 * a bound entry takes its orphan's value. Saving writes every bound entry and every orphan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Only null is rejected here; BepInEx also throws for a section or key with leading or
        /// trailing whitespace or with characters such as =, [, ], quotes or line breaks.
        /// </summary>
        public ConfigDefinition(string section, string key) =>
            (Section, Key) = (section ?? throw new ArgumentNullException(nameof(section)), key ?? throw new ArgumentNullException(nameof(key)));

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a?.Equals(b) ?? b is null;
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) =>
            (Description, AcceptableValues, Tags) = (description ?? "", acceptableValues, tags ?? Array.Empty<object>());

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The comment line written above the entry in the .cfg file.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds are allowed here; BepInEx throws unless minValue is strictly below
            // maxValue.
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must not be above maxValue.");
            (MinValue, MaxValue) = (minValue, maxValue);
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() => "# Acceptable value range: From " +
            Convert.ToString(MinValue, CultureInfo.InvariantCulture) + " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            (ConfigFile, Definition, SettingType, DefaultValue) = (configFile, definition, settingType, defaultValue);
            Description = description ?? new ConfigDescription("");
            if (Description.AcceptableValues is { } limits && !settingType.IsAssignableFrom(limits.ValueType))
                throw new ArgumentException("Acceptable values of " + limits.ValueType.Name + " do not fit a " + settingType.Name + " setting.");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Sets the value from its file form; a string that does not convert is reported and ignored.</summary>
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
            {
                Chainloader.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored ({e.Message}): {value}");
            }
        }

        internal void Write(List<string> lines)
        {
            if (Description.Description.Length > 0)
                lines.Add("## " + Description.Description.Replace("\r", "").Replace("\n", "\n## "));
            lines.Add("# Setting type: " + SettingType.Name);
            lines.Add("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            // Enum settings get no list of their names here, while BepInEx writes an
            // acceptable-values line naming every member.
            if (Description.AcceptableValues != null) lines.Add(Description.AcceptableValues.ToDescriptionString());
            lines.Add(Definition.Key + " = " + GetSerializedValue() + "\n");
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) => value = Clamp(defaultValue);

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T candidate) =>
            Description.AcceptableValues is { } limits ? (T)limits.Clamp(candidate) : candidate;
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        /// <summary>Whether changing a bound value (or binding a new one) writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Values read from disk that nothing has bound yet, as raw strings.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Settings of type " + typeof(T).Name + " are not supported.");
            if (entries.TryGetValue(configDefinition, out ConfigEntryBase bound))
                return bound as ConfigEntry<T> ?? throw new InvalidOperationException(
                    $"\"{configDefinition}\" is already bound as {bound.SettingType.Name}.");

            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            if (OrphanedEntries.TryGetValue(configDefinition, out string raw))
            {
                OrphanedEntries.Remove(configDefinition);
                Quietly(() => entry.SetSerializedValue(raw));
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again: bound entries take their values, the rest become orphans.</summary>
        public void Reload() => Quietly(() =>
        {
            OrphanedEntries.Clear();
            string section = null;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                // Lines before the first section header are dropped here; BepInEx reads them under
                // an empty section name.
                if (section == null || split <= 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else OrphanedEntries[definition] = value;
            }
        });

        /// <summary>Writes every bound entry and every orphan, grouped by section in sorted order.</summary>
        public void Save()
        {
            var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            List<string> Lines(string section) =>
                sections.TryGetValue(section, out List<string> lines) ? lines : sections[section] = new List<string>();
            foreach (ConfigEntryBase entry in entries.Values) entry.Write(Lines(entry.Definition.Section));
            foreach (KeyValuePair<ConfigDefinition, string> orphan in OrphanedEntries)
                Lines(orphan.Key.Section).Add(orphan.Key.Key + " = " + orphan.Value + "\n");

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
            // The header text differs from BepInEx, which writes the plugin's name and version on
            // one line and its GUID on another.
            if (owner != null) writer.WriteLine($"## Settings of {owner.Name} {owner.Version} ({owner.GUID})\n");
            foreach (KeyValuePair<string, List<string>> section in sections)
            {
                writer.WriteLine("[" + section.Key + "]\n");
                foreach (string line in section.Value) writer.WriteLine(line);
            }
        }

        internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }

        /// <summary>Sets values without a save per value.</summary>
        private void Quietly(Action action)
        {
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try { action(); }
            finally { SaveOnConfigSet = save; }
        }
    }

    /// <summary>Converts setting values to and from their .cfg text.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only these types and enums convert here; BepInEx's converter also covers the other
        /// integer widths, decimal and Unity types such as Color and Vector3.
        /// </summary>
        private static readonly HashSet<Type> Supported = new HashSet<Type>
        {
            typeof(string), typeof(bool), typeof(int), typeof(long), typeof(float), typeof(double), typeof(KeyboardShortcut)
        };

        internal static bool CanConvert(Type type) => type.IsEnum || Supported.Contains(type);

        public static string ConvertToString(object value, Type type)
        {
            if (!CanConvert(type)) throw new ArgumentException("No converter for " + type.Name + ".");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        public static object ConvertToValue(string value, Type type)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            // Strings pass through unchanged in both directions here; BepInEx escapes backslashes,
            // quotes and control characters such as line breaks when writing and unescapes them
            // when reading.
            if (type == typeof(string)) return value;
            if (type == typeof(bool)) return bool.Parse(value);
            if (type == typeof(int)) return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(long)) return long.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(double)) return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, value.Trim(), true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            throw new ArgumentException("No converter for " + type.Name + ".");
        }
    }

    /// <summary>A main key plus modifier keys that must be held with it, written "H + LeftShift".</summary>
    public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = (KeyCode[])modifiers?.Clone() ?? Array.Empty<KeyCode>();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

        /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public static KeyboardShortcut Deserialize(string str)
        {
            if (string.IsNullOrWhiteSpace(str)) return Empty;
            // An unknown key name throws here, so SetSerializedValue keeps the old value;
            // BepInEx's Deserialize logs the error and returns Empty instead.
            KeyCode[] keys = str.Split('+').Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => Serialize();
        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (hash, key) => hash * 31 + (int)key);
    }
}
