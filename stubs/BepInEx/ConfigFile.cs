// Stand-in for the BepInEx mod loader: the plug-in's config file. It reads "[Section]" headers and
// "Key = Value" lines ('#' starts a comment line), hands each bound setting its value from the file
// (parsed for the setting's type, clamped to its acceptable values) and writes the file back with
// every setting, so a missing file is created with the defaults.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file that no setting has bound yet, kept so a save does not drop
        // them. Keyed by section and key.
        private readonly Dictionary<KeyValuePair<string, string>, string> unbound =
            new Dictionary<KeyValuePair<string, string>, string>();

        public string ConfigFilePath { get; private set; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Read();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            KeyValuePair<string, string> id = new KeyValuePair<string, string>(section, key);
            string text;
            if (unbound.TryGetValue(id, out text))
            {
                entry.SetSerializedValue(text);
                unbound.Remove(id);
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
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
                int split = line.IndexOf('=');
                if (split <= 0)
                {
                    continue;
                }
                unbound[new KeyValuePair<string, string>(section, line.Substring(0, split).Trim())] =
                    line.Substring(split + 1).Trim();
            }
        }

        /// <summary>Writes every bound setting, section by section, then the unbound values.</summary>
        public void Save()
        {
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase entry in entries)
            {
                if (!sections.Contains(entry.Section)) sections.Add(entry.Section);
            }
            foreach (KeyValuePair<string, string> id in unbound.Keys)
            {
                if (!sections.Contains(id.Key)) sections.Add(id.Key);
            }
            StringBuilder text = new StringBuilder();
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase entry in entries)
                {
                    if (entry.Section != section) continue;
                    if (!string.IsNullOrEmpty(entry.Description.Description))
                    {
                        text.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    }
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(entry.DefaultText).Append('\n');
                    if (entry.Description.AcceptableValues != null)
                    {
                        text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    text.Append(entry.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
                foreach (KeyValuePair<KeyValuePair<string, string>, string> value in unbound)
                {
                    if (value.Key.Key == section) text.Append(value.Key.Value).Append(" = ").Append(value.Value).Append("\n\n");
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
