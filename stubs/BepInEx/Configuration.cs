// Stand-in for the mod loader's settings files: BepInEx/config/<GUID>.cfg with [Section] and "Key = value" lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue must be greater than or equal to minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Format(MinValue) + " to " + ConfigFile.Format(MaxValue);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? Array.Empty<object>();
        }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public event EventHandler SettingChanged;
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; SettingType = type; DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }
        public string GetSerializedValue() => ConfigFile.Format(BoxedValue);
        public void SetSerializedValue(string text)
        {
            try { BoxedValue = ConfigFile.Parse(text, SettingType); }
            catch (Exception e) when (e is FormatException or OverflowException or ArgumentException)
            {
                Console.WriteLine($"[Warning:BepInEx] {ConfigFile.ConfigFilePath}: [{Section}] {Key} = \"{text}\" is not a {SettingType.Name}; using {GetSerializedValue()}");
            }
        }
        protected object Checked(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        protected void OnChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description) => value = (T)Checked(defaultValue);
        public T Value
        {
            get => value;
            set
            {
                var next = (T)Checked(value);
                if (Equals(this.value, next)) return;
                // Every change is written to disk at once, except during a reload or a bind that
                // reads a stored value, while BepInEx saves here only while the file's
                // SaveOnConfigSet is on, which is its default.
                this.value = next; OnChanged(); ConfigFile.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> stored = new();
        private readonly List<(string Section, string Key)> storedOrder = new();
        private readonly List<ConfigEntryBase> entries = new();
        private readonly BepInPlugin owner;
        private bool loading;
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath); owner = ownerMetadata;
            Reload();
            if (saveOnInit && !File.Exists(ConfigFilePath)) Save();
        }

        public void Reload()
        {
            stored.Clear(); storedOrder.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var id = (section, line[..eq].Trim());
                if (!stored.ContainsKey(id)) storedOrder.Add(id);
                stored[id] = line[(eq + 1)..].Trim();
            }
            loading = true;
            try { foreach (var e in entries) if (stored.TryGetValue((e.Section, e.Key), out var text)) e.SetSerializedValue(text); }
            finally { loading = false; }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Any type that Convert.ChangeType or the enum and bool cases can parse is accepted, while
        /// BepInEx throws at Bind for a type its TOML converter does not support.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var known = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (known != null) return known as ConfigEntry<T> ?? throw new ArgumentException($"[{section}] {key} is already bound as {known.SettingType.Name}");
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            entries.Add(entry);
            if (stored.TryGetValue((section, key), out var text))
            {
                loading = true;
                try { entry.SetSerializedValue(text); } finally { loading = false; }
            }
            else Save();
            return entry;
        }

        public void Save()
        {
            if (loading) return;
            var sb = new StringBuilder();
            // The header is one "# Settings of" line, while BepInEx writes the plugin's name and
            // version and its GUID on two "##" lines.
            if (owner != null) sb.Append("# Settings of ").Append(owner.Name).Append(' ').Append(owner.Version).Append(" (").Append(owner.GUID).Append(")\n");
            // Sections come out in the order they were first bound or read, while BepInEx writes
            // them sorted by section name.
            var sections = entries.Select(e => e.Section).Concat(storedOrder.Select(s => s.Section)).Distinct();
            foreach (var section in sections)
            {
                sb.Append("\n[").Append(section).Append("]\n");
                foreach (var e in entries.Where(e => e.Section == section))
                {
                    sb.Append('\n');
                    if (e.Description.Description.Length > 0) sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Format(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append('\n');
                }
                foreach (var orphan in storedOrder.Where(s => s.Section == section && !entries.Any(e => e.Section == section && e.Key == s.Key)))
                    sb.Append('\n').Append(orphan.Key).Append(" = ").Append(stored[orphan]).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        public static string Format(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        public static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
