// Stand-in for BepInEx's configuration: a .cfg file of sections and keys, read back on Bind and
// written on every Bind and change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string line in File.ReadAllLines(path))
            {
                string text = line.Trim();
                int equals = text.IndexOf('=');
                if (text.StartsWith("[") && text.EndsWith("]"))
                    section = text.Substring(1, text.Length - 2);
                else if (equals > 0 && !text.StartsWith("#"))
                    stored[section + "." + text.Substring(0, equals).Trim()] = text.Substring(equals + 1).Trim();
            }
        }

        /// <summary>
        /// Returns the entry already bound under the section and key, or a new one holding the
        /// file's value when it has one, else the default; a new entry saves the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (ConfigEntryBase bound in entries)
                if (bound.section == section && bound.key == key)
                    return (ConfigEntry<T>)bound;
            string text;
            T value = defaultValue;
            if (stored.TryGetValue(section + "." + key, out text))
                value = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), text)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, description, value);
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Keys read from the file but never bound are not written back, so the next save drops
        /// them; BepInEx keeps such orphaned entries in the file.
        /// </summary>
        internal void Save()
        {
            // Each entry gets only its description line and value; BepInEx's file also carries a
            // plugin header and lines for the setting type and default value.
            StringBuilder text = new StringBuilder();
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase entry in entries)
                if (!sections.Contains(entry.section))
                    sections.Add(entry.section);
            foreach (string section in sections)
            {
                text.Append("[" + section + "]\n\n");
                foreach (ConfigEntryBase entry in entries)
                    if (entry.section == section)
                        text.Append("## " + entry.description + "\n" + entry.key + " = " +
                                    Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture) + "\n\n");
            }
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string section;
        internal string key;
        internal string description;
        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T value)
        {
            this.file = file;
            this.section = section;
            this.key = key;
            this.description = description;
            this.value = value;
        }

        public event EventHandler SettingChanged;

        internal override object BoxedValue
        {
            get { return value; }
        }

        /// <summary>
        /// Setting a different value saves the file and raises SettingChanged.
        /// </summary>
        public T Value
        {
            get { return value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                    return;
                this.value = value;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
