// Stand-in for the BepInEx mod loader's library, written for this project.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<string> sections = new List<string>();
        private readonly Dictionary<string, List<string>> keys = new Dictionary<string, List<string>>();
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly Dictionary<string, ConfigEntryBase> bound = new Dictionary<string, ConfigEntryBase>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path))
            {
                Save();
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                string key = line.Substring(0, eq).Trim();
                Remember(section, key);
                stored[section + "\n" + key] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; private set; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntryBase existing;
            // Binding a key again returns the first entry; with a different T, this stub's cast
            // throws InvalidCastException, where BepInEx throws an ArgumentException.
            if (bound.TryGetValue(section + "\n" + key, out existing))
            {
                return (ConfigEntry<T>)existing;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>();
            entry.Owner = this;
            entry.Section = section;
            entry.Key = key;
            entry.Description = description;
            entry.SettingType = typeof(T);
            entry.BoxedDefault = defaultValue;
            string text;
            object parsed = stored.TryGetValue(section + "\n" + key, out text) ? Parse(typeof(T), text) : null;
            entry.BoxedValue = parsed != null ? parsed : defaultValue;
            Remember(section, key);
            bound[section + "\n" + key] = entry;
            Save();
            return entry;
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            // Sections and keys are written in the order they were first seen; BepInEx sorts them
            // when saving.
            for (int i = 0; i < sections.Count; i++)
            {
                string section = sections[i];
                if (i > 0)
                {
                    sb.AppendLine();
                }
                sb.AppendLine("[" + section + "]");
                foreach (string key in keys[section])
                {
                    ConfigEntryBase entry;
                    if (bound.TryGetValue(section + "\n" + key, out entry))
                    {
                        sb.AppendLine();
                        sb.AppendLine("## " + entry.Description);
                        sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                        sb.AppendLine("# Default value: " + ToText(entry.BoxedDefault));
                        sb.AppendLine(key + " = " + ToText(entry.BoxedValue));
                    }
                    else
                    {
                        sb.AppendLine(key + " = " + stored[section + "\n" + key]);
                    }
                }
            }
            string dir = Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath));
            Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private void Remember(string section, string key)
        {
            if (!keys.ContainsKey(section))
            {
                sections.Add(section);
                keys[section] = new List<string>();
            }
            if (!keys[section].Contains(key))
            {
                keys[section].Add(key);
            }
        }

        private static object Parse(Type type, string text)
        {
            bool b;
            int i;
            float f;
            // Only string, bool, int and float are read back from the file; a value of any other
            // type keeps its default in this stub, where BepInEx also converts enums and further
            // types.
            if (type == typeof(string)) return text;
            if (type == typeof(bool) && bool.TryParse(text, out b)) return b;
            if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return i;
            if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return f;
            return null;
        }

        private static string ToText(object value)
        {
            if (value is bool)
            {
                return (bool)value ? "true" : "false";
            }
            if (value is IFormattable)
            {
                return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            }
            return value == null ? "" : value.ToString();
        }
    }
}
