// Stand-in for BepInEx's ConfigFile: a .cfg file of [Section] and "Key = value" lines, read when created, written on Save.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// The bound entries, enumerated in bind order. Keys read from the file that nothing has bound yet wait in
    /// OrphanedEntries (definition to text) until a Bind takes them; Save writes them back too.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>When on, every Bind and every changed value writes the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public int Count => entries.Count;

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>A key bound again gets the same entry; the value in the file, if any, replaces the default.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue(definition, out ConfigEntryBase had))
            {
                if (had is ConfigEntry<T> same) return same;
                throw new ArgumentException("[" + definition.Section + "] " + definition.Key + " is already bound as " + had.SettingType.Name + ".");
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (OrphanedEntries.TryGetValue(definition, out string text))
            {
                // A hand-edited value that doesn't parse leaves the default and is dropped from the file.
                try { entry.SetSerializedValue(text); }
                catch (Exception e) { Log.LogWarning("Config value of [" + definition.Section + "] " + definition.Key + " ignored: " + e.Message); }
                OrphanedEntries.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Sections in name order; in each, the bound entries in bind order with their descriptions as comments, then the orphans.</summary>
        public void Save()
        {
            var all = entries.Keys.Concat(OrphanedEntries.Keys.Where(d => !entries.ContainsKey(d)))
                .OrderBy(d => d.Section, StringComparer.Ordinal);
            var sb = new StringBuilder();
            string section = null;
            foreach (ConfigDefinition d in all)
            {
                if (d.Section != section)
                {
                    section = d.Section;
                    sb.Append('[').Append(section).AppendLine("]").AppendLine();
                }
                if (entries.TryGetValue(d, out ConfigEntryBase e))
                {
                    foreach (string line in e.Description.Description.Split('\n'))
                        if (line.Trim().Length > 0) sb.Append("## ").AppendLine(line.TrimEnd('\r'));
                    sb.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                    sb.Append("# Default value: ").AppendLine(TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType));
                    if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    sb.Append(d.Key).Append(" = ").AppendLine(e.GetSerializedValue());
                }
                else sb.Append(d.Key).Append(" = ").AppendLine(OrphanedEntries[d]);
                sb.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet) Save();
        }

        // Everything read waits as an orphan: nothing is bound yet while the constructor runs.
        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
