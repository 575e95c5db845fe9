// Stand-in for BepInEx.Configuration: settings bound to a real .cfg text file ("[Section]", "## description",
// "Key = Value"), values converted per type with the invariant culture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Any section and key are accepted here, while BepInEx's ConfigDefinition throws an
        /// ArgumentException for characters such as '=', '[' or ']' in either one.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description becomes an empty string in this stub, whereas BepInEx's
            // ConfigDescription throws ArgumentNullException.
            Description = description ?? ""; AcceptableValues = acceptableValues;
        }
    }

    public abstract partial class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue > maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            T v = (T)value;
            return MaxValue.CompareTo(v) < 0 ? MaxValue : MinValue.CompareTo(v) > 0 ? MinValue : v;
        }
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigConvert.ToText(MinValue) + " to " + ConfigConvert.ToText(MaxValue);
    }

    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        /// <summary>
        /// The def argument is dropped here, while BepInEx keeps it on the entry as its Definition.
        /// </summary>
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; SettingType = type; DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }
        public string GetSerializedValue() => ConfigConvert.ToText(BoxedValue);
        /// <summary>
        /// Text that cannot be converted throws out of this method here, so Bind and Reload catch
        /// it themselves; BepInEx catches it inside SetSerializedValue, logs a warning and keeps
        /// the old value.
        /// </summary>
        public void SetSerializedValue(string value) { BoxedValue = ConfigConvert.FromText(value, SettingType); }
        internal object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription description)
            : base(file, def, typeof(T), defaultValue, description) { value = (T)ClampValue(defaultValue); }
        public T Value
        {
            get => value;
            set
            {
                T v = (T)ClampValue(value);
                if (Equals(this.value, v)) return;
                this.value = v;
                if (ConfigFile.SaveOnConfigSet && !ConfigFile.Loading) ConfigFile.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public partial class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Lines of the file that no Bind has claimed yet (reached by reflection in src).
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        internal bool Loading;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (entries) return entries[key]; } }
        public bool ContainsKey(ConfigDefinition key) { lock (entries) return entries.ContainsKey(key); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Any T is bound here and converted by Convert.ChangeType, while BepInEx's Bind throws an
        /// ArgumentException at once for a type its TomlTypeConverter cannot convert.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            lock (entries)
            {
                if (entries.TryGetValue(def, out var old)) return (ConfigEntry<T>)old;
                var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
                entries[def] = entry;
                if (OrphanedEntries.TryGetValue(def, out string text))
                {
                    OrphanedEntries.Remove(def);
                    Loading = true;
                    try { entry.SetSerializedValue(text); } catch (Exception) { } finally { Loading = false; }
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        // Re-reads the file: known keys take the file's value, unknown ones are kept as orphans.
        public void Reload()
        {
            lock (entries)
            {
                OrphanedEntries.Clear();
                string section = "";
                Loading = true;
                try
                {
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                        string value = line.Substring(eq + 1).Trim();
                        if (entries.TryGetValue(def, out var entry))
                        {
                            try { entry.SetSerializedValue(value); }
                            catch (Exception e) { System.Console.WriteLine("[Warning: BepInEx] " + def + ": " + e.Message); }
                        }
                        else OrphanedEntries[def] = value;
                    }
                }
                finally { Loading = false; }
            }
        }

        public void Save()
        {
            lock (entries)
            {
                var sb = new StringBuilder();
                var all = entries.Keys.Concat(OrphanedEntries.Keys).OrderBy(d => d.Section, StringComparer.Ordinal).ThenBy(d => d.Key, StringComparer.Ordinal);
                string section = null;
                foreach (ConfigDefinition def in all)
                {
                    if (def.Section != section)
                    {
                        if (section != null) sb.AppendLine();
                        section = def.Section;
                        sb.AppendLine("[" + section + "]");
                    }
                    sb.AppendLine();
                    if (entries.TryGetValue(def, out var e))
                    {
                        foreach (string d in e.Description.Description.Split('\n'))
                            if (d.Trim().Length > 0) sb.AppendLine("## " + d.Trim());
                        sb.AppendLine("# Setting type: " + e.SettingType.Name);
                        sb.AppendLine("# Default value: " + ConfigConvert.ToText(e.DefaultValue));
                        if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                        sb.AppendLine(def.Key + " = " + e.GetSerializedValue());
                    }
                    else sb.AppendLine(def.Key + " = " + OrphanedEntries[def]);
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }
    }

    // Text form of setting values.
    static class ConfigConvert
    {
        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        internal static string ToText(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                case float f: return f.ToString("R", C);
                case double d: return d.ToString("R", C);
                case IFormattable x: return x.ToString(null, C);
                default: return value.ToString();
            }
        }

        internal static object FromText(string text, Type type)
        {
            text = (text ?? "").Trim();
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, C);
        }

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
