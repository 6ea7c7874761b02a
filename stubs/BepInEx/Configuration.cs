// Stand-in for BepInEx 5's configuration: ConfigFile writes and reads the .cfg text format
// ([Section], "## description", "# Setting type", "# Default value", "# Acceptable value range",
// "Key = value"), keeps values of settings not bound yet, saves on Bind and on a set value while
// SaveOnConfigSet is true, and re-reads on Reload.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        /// <summary>
        /// Section and key are stored without any character check in this stub, unlike BepInEx,
        /// which throws an ArgumentException for characters such as '=', '[', ']' or a line break
        /// that its file format cannot hold.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object o)
        {
            var d = o as ConfigDefinition;
            return d != null && d.Section == Section && d.Key == Key;
        }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() { return ConfigFile.Write(BoxedValue); }
        public void SetSerializedValue(string value)
        {
            // A value that fails to parse is dropped silently here, so the setting keeps its
            // current value; BepInEx also keeps the value but logs a warning naming the setting,
            // the reason and the rejected text.
            try { BoxedValue = ConfigFile.Read(value, SettingType); }
            catch (Exception) { }
        }

        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                sb.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(ConfigFile.Write(DefaultValue)).Append('\n');
            if (Description.AcceptableValues != null)
                sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum)
                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            m_value = ClampValue(defaultValue);
        }

        public T Value
        {
            get { return m_value; }
            set
            {
                value = ClampValue(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class ConfigFile
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose setting is not bound (yet); they are written back as read.
        readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin m_owner;
        bool m_reading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// This stub binds any T without checking that it can be converted, unlike BepInEx, which
        /// throws an ArgumentException for a type its converter does not support. An unsupported
        /// type here fails only later, when Read or Write meets it.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            ConfigEntryBase found;
            if (m_entries.TryGetValue(def, out found)) return (ConfigEntry<T>)found;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            m_entries[def] = entry;
            string text;
            if (m_orphans.TryGetValue(def, out text))
            {
                m_reading = true;
                try { entry.SetSerializedValue(text); }
                finally { m_reading = false; }
                m_orphans.Remove(def);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged()
        {
            if (!m_reading && SaveOnConfigSet) Save();
        }

        public void Reload()
        {
            m_reading = true;
            try
            {
                m_orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    ConfigEntryBase entry;
                    if (m_entries.TryGetValue(def, out entry)) entry.SetSerializedValue(value);
                    else m_orphans[def] = value;
                }
            }
            finally { m_reading = false; }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (m_owner != null)
                sb.Append("## Settings file was created by plugin ").Append(m_owner.Name).Append(" v").Append(m_owner.Version)
                  .Append("\n## Plugin GUID: ").Append(m_owner.GUID).Append("\n\n");
            var sections = m_entries.Keys.Select(d => d.Section).Concat(m_orphans.Keys.Select(d => d.Section))
                                   .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var e in m_entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    e.WriteDescription(sb);
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
                foreach (var o in m_orphans.Where(o => o.Key.Section == section).OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                    sb.Append(o.Key.Key).Append(" = ").Append(o.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        internal static string Write(object value)
        {
            if (value == null) return "";
            if (value is bool) return (bool)value ? "true" : "false";
            if (value is IFormattable) return ((IFormattable)value).ToString(null, Inv);
            return value.ToString();
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, Inv);
        }
    }
}
