// Stand-in for the BepInEx 5 mod loader (BepInEx.dll), config part: only the members this plugin and its host call. Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
    }

    // A setting's comment and optional value limit.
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

    // Limits the values a setting accepts.
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    // Accepts values from min to max inclusive.
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        /// <summary>
        /// Min and max are kept here without any check, while BepInEx's AcceptableValueRange throws
        /// an ArgumentException unless min is below max.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value)
        {
            return _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
        }

        public override string ToDescriptionString()
        {
            return string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", _min, _max);
        }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; internal set; }
    }

    // One bound setting, without its value type.
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public Type SettingType { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    // One bound setting of type T.
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        // Clamped; a real change raises SettingChanged (and may save).
        public T Value
        {
            get { return _value; }
            set
            {
                T old = _value;
                Load(value);
                if (!Equals(old, _value))
                {
                    ConfigFile.OnSettingChanged(this);
                }
            }
        }

        public override object BoxedValue
        {
            get { return _value; }
            set { Value = (T)value; }
        }

        // Sets the value, clamped, raising nothing.
        internal void Load(object value)
        {
            _value = (T)(Description.AcceptableValues?.Clamp(value) ?? value);
        }
    }

    // A .cfg file: "[Section]", "# comment" and "key = value" lines.
    public class ConfigFile
    {
        private readonly string _path;

        // Bound entries; only ever added to, so they list in bind order.
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();

        // Values read but not yet bound; written back on Save.
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = Path.GetFullPath(configPath);
            if (saveOnInit && !File.Exists(_path))
            {
                Save();
            }
            string section = "";
            foreach (string raw in File.Exists(_path) ? File.ReadAllLines(_path) : new string[0])
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith('#') && equals > 0)
                {
                    _orphans[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        // When true, each Bind and each changed value rewrites the file.
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // Same section and key, same entry. A new one takes the saved value if it parses.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out var existing))
            {
                return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T>
            {
                ConfigFile = this,
                Definition = new ConfigDefinition { Section = section, Key = key },
                Description = configDescription ?? new ConfigDescription(""),
                SettingType = typeof(T),
                DefaultValue = defaultValue
            };
            entry.Load(defaultValue);
            // This stub accepts any T and converts it with TypeDescriptor, so a saved value that
            // does not parse just leaves the default. BepInEx converts through its own TOML type
            // converter and throws an ArgumentException on Bind for a type that converter cannot
            // handle.
            var converter = TypeDescriptor.GetConverter(typeof(T));
            if (_orphans.Remove((section, key), out string saved) && converter.IsValid(saved))
            {
                entry.Load(converter.ConvertFromInvariantString(saved));
            }
            _entries.Add((section, key), entry);
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        // Sections in ordinal order; in each, the entries, then unbound values by key.
        public void Save()
        {
            // The header here names no plugin, while BepInEx also writes the owning plugin's name,
            // version and GUID when it knows them.
            var text = new StringBuilder("## Settings file was created by plugin\n");
            foreach (string section in _entries.Keys.Concat(_orphans.Keys).Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                text.Append("\n[" + section + "]\n");
                foreach (ConfigEntryBase entry in _entries.Values.Where(e => e.Definition.Section == section))
                {
                    string description = entry.Description.Description.Replace("\r", "").Replace("\n", "\n## ");
                    AcceptableValueBase range = entry.Description.AcceptableValues;
                    text.Append(description == "" ? "\n" : "\n## " + description + "\n")
                        .Append("# Setting type: " + entry.SettingType.Name + "\n# Default value: " + ToText(entry.DefaultValue) + "\n")
                        .Append(range == null ? "" : range.ToDescriptionString() + "\n")
                        .Append(entry.Definition.Key + " = " + ToText(entry.BoxedValue) + "\n");
                }
                string rest = string.Concat(_orphans.Where(o => o.Key.Item1 == section)
                    .OrderBy(o => o.Key.Item2, StringComparer.Ordinal).Select(o => o.Key.Item2 + " = " + o.Value + "\n"));
                text.Append(rest == "" ? "" : "\n" + rest);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase changedSetting)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs { ChangedSetting = changedSetting });
            if (SaveOnConfigSet)
            {
                Save();
            }
        }

        // Invariant text of a bool, int, float or string.
        private static string ToText(object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return value is bool ? text.ToLowerInvariant() : text;
        }
    }
}
