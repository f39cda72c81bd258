// Stand-in for the BepInEx mod loader (namespace BepInEx.Configuration): a plug-in's config file.
// Binds settings, keeps them, saves them to a plain-text .cfg file ("[Section]" headers,
// "## description" comments, "Key = Value" lines) and reads the saved values back when a
// setting is bound again (in this run or a later one).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly object fileLock = new object();
        // Bound settings in bind order, by (section, key); the start changes a setting through it.
        internal readonly Dictionary<(string Section, string Key), ConfigEntryBase> entries =
            new Dictionary<(string Section, string Key), ConfigEntryBase>();
        // Values read from the file for settings not bound (yet); kept so saving does not lose them.
        private readonly Dictionary<(string Section, string Key), string> orphanedEntries =
            new Dictionary<(string Section, string Key), string>();
        private bool loading;

        internal ConfigFile(string configPath, bool saveOnInit)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
                Load();
            else if (saveOnInit)
                Save();
        }

        internal string ConfigFilePath { get; }

        /// <summary>When true (always, here), every change of a setting's value saves the file.</summary>
        internal bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Binds a setting: returns the one already bound under this section and key, or
        /// makes it, starting from the value saved in the file if there is one, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigValueText.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");

            lock (fileLock)
            {
                var definition = new ConfigDefinition(section, key);
                var id = (definition.Section, definition.Key);

                if (entries.TryGetValue(id, out ConfigEntryBase existing))
                {
                    if (existing is ConfigEntry<T> typed)
                        return typed;
                    throw new InvalidOperationException("The setting [" + definition.Section + "] " + definition.Key +
                                                        " is already bound with type " + existing.SettingType);
                }

                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                entries[id] = entry;

                if (orphanedEntries.TryGetValue(id, out string savedText))
                {
                    orphanedEntries.Remove(id);
                    loading = true;
                    try { entry.SetTextValue(savedText); }
                    finally { loading = false; }
                }

                if (SaveOnConfigSet)
                    Save();

                return entry;
            }
        }

        /// <summary>Writes every setting (and any value read from the file but not bound) to the file.</summary>
        public void Save()
        {
            lock (fileLock)
            {
                var lines = new Dictionary<string, List<(string Key, ConfigEntryBase Entry, string Text)>>(StringComparer.Ordinal);
                foreach (var pair in entries)
                    AddLine(lines, pair.Key.Section, (pair.Key.Key, pair.Value, pair.Value.GetTextValue()));
                foreach (var pair in orphanedEntries)
                    AddLine(lines, pair.Key.Section, (pair.Key.Key, null, pair.Value));

                var text = new StringBuilder();
                foreach (string section in lines.Keys.OrderBy(s => s, StringComparer.Ordinal))
                {
                    text.Append('[').Append(section).Append(']').Append('\n');
                    foreach (var line in lines[section].OrderBy(l => l.Key, StringComparer.Ordinal))
                    {
                        text.Append('\n');
                        if (line.Entry != null)
                            AppendComments(text, line.Entry);
                        text.Append(line.Key).Append(" = ").Append(line.Text).Append('\n');
                    }
                    text.Append('\n');
                }

                string folder = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        /// <summary>Reads the file: bound settings take the saved values, the others are kept aside.</summary>
        private void Load()
        {
            lock (fileLock)
            {
                string section = string.Empty;
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                        continue;
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int equals = line.IndexOf('=');
                    if (equals <= 0)
                        continue;
                    string key = line.Substring(0, equals).Trim();
                    string value = line.Substring(equals + 1).Trim();
                    if (key.Length == 0 || section.Length == 0)
                        continue;

                    var id = (section, key);
                    if (entries.TryGetValue(id, out ConfigEntryBase entry))
                    {
                        loading = true;
                        try { entry.SetTextValue(value); }
                        finally { loading = false; }
                    }
                    else
                    {
                        orphanedEntries[id] = value;
                    }
                }
            }
        }

        /// <summary>Called by an entry after its value changed.</summary>
        internal void OnEntryChanged(ConfigEntryBase entry)
        {
            if (loading)
                return;
            if (SaveOnConfigSet)
                Save();
            entry.RaiseSettingChanged();
        }

        private static void AddLine(Dictionary<string, List<(string Key, ConfigEntryBase Entry, string Text)>> lines,
                                    string section, (string Key, ConfigEntryBase Entry, string Text) line)
        {
            if (!lines.TryGetValue(section, out var list))
            {
                list = new List<(string Key, ConfigEntryBase Entry, string Text)>();
                lines[section] = list;
            }
            list.Add(line);
        }

        private static void AppendComments(StringBuilder text, ConfigEntryBase entry)
        {
            string description = entry.Description.DescriptionText;
            if (!string.IsNullOrEmpty(description))
            {
                foreach (string part in description.Replace("\r\n", "\n").Split('\n'))
                    text.Append("## ").Append(part).Append('\n');
            }
            text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
            text.Append("# Default value: ").Append(ConfigValueText.ToText(entry.DefaultValue, entry.SettingType)).Append('\n');
            if (entry.Description.AcceptableValues != null)
                text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (entry.SettingType.IsEnum)
                text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
        }
    }
}
