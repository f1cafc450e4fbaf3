// Stand-in for the BepInEx 5 mod loader (BepInEx.dll), the .cfg settings file: only the members this plugin and its host call. Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    // A plain text settings file: "[Section]" lines, "# comment" lines and "key = value" lines.
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        // Bound entries by definition, and in bind order for saving.
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigEntryBase> _bindOrder = new List<ConfigEntryBase>();

        // Values read from the file that no entry has claimed yet; written back on Save.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        // Set while Reload applies values, so the file is saved once at the end, not per change.
        private bool _reloading;
        private bool _changedWhileReloading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (configPath == null)
            {
                throw new ArgumentNullException(nameof(configPath));
            }
            ConfigFilePath = Path.GetFullPath(configPath);

            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        // When true, each Bind and each changed value rewrites the file.
        public bool SaveOnConfigSet { get; set; } = true;

        // Raised with this file as sender whenever a bound value changes.
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // Returns the existing entry if this section and key are already bound. A new entry takes
        // the file's saved value, if there is one that parses.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ValueText.IsSupported(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T).Name + " is not supported by this config stand-in (bool, int, float, string only).");
            }

            var definition = new ConfigDefinition(section, key);
            ConfigEntryBase existing;
            if (_entries.TryGetValue(definition, out existing))
            {
                var typed = existing as ConfigEntry<T>;
                if (typed == null)
                {
                    throw new InvalidOperationException("Setting " + definition + " is already bound as " + existing.SettingType.Name + ", not " + typeof(T).Name + ".");
                }
                return typed;
            }

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            string saved;
            if (_orphans.TryGetValue(definition, out saved))
            {
                entry.LoadSerializedValue(saved);
                _orphans.Remove(definition);
            }

            _entries.Add(definition, entry);
            _bindOrder.Add(entry);

            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        // Writes every bound entry and every orphaned value, sections in ordinal order.
        public void Save()
        {
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var sections = new SortedSet<string>(StringComparer.Ordinal);
            foreach (ConfigEntryBase entry in _bindOrder)
            {
                sections.Add(entry.Definition.Section);
            }
            foreach (ConfigDefinition definition in _orphans.Keys)
            {
                sections.Add(definition.Section);
            }

            var text = new StringBuilder();
            text.Append("## Settings file was created by plugin\n");
            foreach (string section in sections)
            {
                text.Append('\n');
                text.Append('[').Append(section).Append("]\n");

                foreach (ConfigEntryBase entry in _bindOrder)
                {
                    if (entry.Definition.Section != section)
                    {
                        continue;
                    }
                    text.Append('\n');
                    string description = entry.Description.Description;
                    if (!string.IsNullOrEmpty(description))
                    {
                        text.Append("## ").Append(description.Replace("\r", "").Replace("\n", "\n## ")).Append('\n');
                    }
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(ValueText.ToText(entry.DefaultValue, entry.SettingType)).Append('\n');
                    AcceptableValueBase range = entry.Description.AcceptableValues;
                    if (range != null)
                    {
                        string rangeText = range.ToDescriptionString();
                        if (!string.IsNullOrEmpty(rangeText))
                        {
                            text.Append(rangeText).Append('\n');
                        }
                    }
                    text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
                }

                // Orphans after the bound entries, by key so the output is stable.
                IEnumerable<ConfigDefinition> orphans = _orphans.Keys
                    .Where(d => d.Section == section)
                    .OrderBy(d => d.Key, StringComparer.Ordinal);
                bool first = true;
                foreach (ConfigDefinition definition in orphans)
                {
                    if (first)
                    {
                        text.Append('\n');
                        first = false;
                    }
                    text.Append(definition.Key).Append(" = ").Append(_orphans[definition]).Append('\n');
                }
            }

            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        // Re-reads the file. Bound entries take their stored values through Value (raising
        // SettingChanged for those that change); the rest are kept as orphans. If anything
        // changed, the file is saved once at the end (when SaveOnConfigSet).
        public void Reload()
        {
            Dictionary<ConfigDefinition, string> values = Read(ConfigFilePath);
            _orphans.Clear();
            _reloading = true;
            _changedWhileReloading = false;
            try
            {
                foreach (KeyValuePair<ConfigDefinition, string> pair in values)
                {
                    ConfigEntryBase entry;
                    if (_entries.TryGetValue(pair.Key, out entry))
                    {
                        entry.SetSerializedValue(pair.Value);
                    }
                    else
                    {
                        _orphans[pair.Key] = pair.Value;
                    }
                }
            }
            finally
            {
                _reloading = false;
            }

            // Values clamped or changed on the way in are written back, once.
            if (_changedWhileReloading && SaveOnConfigSet)
            {
                Save();
            }
        }

        // Called by ConfigEntry<T> after its value changed.
        internal void OnSettingChanged(ConfigEntryBase changedSetting)
        {
            EventHandler<SettingChangedEventArgs> handlers = SettingChanged;
            if (handlers != null)
            {
                var args = new SettingChangedEventArgs(changedSetting);
                // Like BepInEx, a failing handler is logged and does not stop the others.
                foreach (EventHandler<SettingChangedEventArgs> handler in handlers.GetInvocationList())
                {
                    try
                    {
                        handler(this, args);
                    }
                    catch (Exception e)
                    {
                        Log.LogError(e);
                    }
                }
            }

            if (_reloading)
            {
                _changedWhileReloading = true;
            }
            else if (SaveOnConfigSet)
            {
                Save();
            }
        }

        // Raw "key = value" strings by (section, key); later duplicates win.
        private static Dictionary<ConfigDefinition, string> Read(string path)
        {
            var values = new Dictionary<ConfigDefinition, string>();
            string section = "";
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }
                string key = line.Substring(0, equals).Trim();
                string value = line.Substring(equals + 1).Trim();
                if (key.Length == 0)
                {
                    continue;
                }
                values[new ConfigDefinition(section, key)] = value;
            }
            return values;
        }
    }
}
