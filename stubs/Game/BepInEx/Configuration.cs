// Stand-in for the mod loader's settings: ConfigFile binds entries from and saves them to
// config/GUID.cfg in the loader's text format; setting an entry's value saves the file.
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
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        internal override object Clamp(object value)
        {
            var item = (T)value;
            return item.CompareTo(MinValue) < 0 ? MinValue : item.CompareTo(MaxValue) > 0 ? MaxValue : item;
        }

        internal override string Describe() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        internal abstract object Boxed { get; set; }
        internal abstract object DefaultBoxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;
        public T DefaultValue { get; }

        internal ConfigEntry(ConfigFile file, T defaultValue)
        {
            this.file = file;
            DefaultValue = value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                var next = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                if (Equals(this.value, next)) return;
                this.value = next;
                // No SettingChanged event is raised when the value changes. BepInEx raises one on
                // the entry and one on the ConfigFile before saving.
                if (file.SaveOnConfigSet) file.Save();
            }
        }

        internal override object Boxed { get => value; set => this.value = (T)value; }
        internal override object DefaultBoxed => DefaultValue;
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly object gate = new object();
        /// <summary>Values read from the file when it was opened, by "section\nkey".</summary>
        private readonly Dictionary<string, string> stored;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            stored = Read();
            if (saveOnInit && !File.Exists(configPath)) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // A second Bind of the same section and key adds a second entry here, so Save writes
            // the key twice. BepInEx instead returns the entry already bound.
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description };
            if (stored.TryGetValue(section + "\n" + key, out string text))
            {
                try
                {
                    object parsed = typeof(T) == typeof(bool) ? bool.Parse(text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                    entry.Boxed = description.AcceptableValues == null ? parsed : description.AcceptableValues.Clamp(parsed);
                }
                catch (FormatException) { }
            }
            lock (gate) entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Keys are "section\nkey"; lines are "key = value" under "[section]".</summary>
        private Dictionary<string, string> Read()
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return values;
        }

        public void Save()
        {
            lock (gate)
            {
                var text = new StringBuilder();
                // Only bound entries are written, so a key read from the file but never bound is
                // dropped on the next save. BepInEx keeps such orphaned entries and writes them
                // back.
                foreach (var section in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                    foreach (ConfigEntryBase entry in section)
                    {
                        text.Append("## ").AppendLine(entry.Description.Description);
                        text.Append("# Setting type: ").AppendLine(entry.Boxed.GetType().Name);
                        text.Append("# Default value: ").AppendLine(Format(entry.DefaultBoxed));
                        if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.Describe());
                        text.Append(entry.Key).Append(" = ").AppendLine(Format(entry.Boxed)).AppendLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        private static string Format(object value) => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
