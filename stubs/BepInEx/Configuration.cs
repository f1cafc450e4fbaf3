// Stand-in for the BepInEx 5 mod loader (BepInEx.dll), config entries and their descriptions: only the members this plugin and its host call. Not BepInEx's code.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    // Identifies a setting by section and key (compared ordinally).
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null
                && string.Equals(Section, other.Section, StringComparison.Ordinal)
                && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return StringComparer.Ordinal.GetHashCode(Section) * 397 ^ StringComparer.Ordinal.GetHashCode(Key);
            }
        }

        public static bool operator ==(ConfigDefinition a, ConfigDefinition b)
        {
            return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
        }

        public static bool operator !=(ConfigDefinition a, ConfigDefinition b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }

    // Text written above a setting, plus an optional limit on its values.
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        internal static readonly ConfigDescription Empty = new ConfigDescription("");
    }

    // Limits the values a setting accepts.
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    // Accepts values from MinValue to MaxValue inclusive.
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null)
            {
                throw new ArgumentNullException(nameof(minValue));
            }
            if (maxValue == null)
            {
                throw new ArgumentNullException(nameof(maxValue));
            }
            if (minValue.CompareTo(maxValue) > 0)
            {
                throw new ArgumentException("minValue must be lower than maxValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }
            return value;
        }

        public override bool IsValid(object value)
        {
            return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        }

        public override string ToDescriptionString()
        {
            return string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
        }
    }

    // Passed with ConfigFile.SettingChanged.
    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    // One bound setting, without its value type.
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;

            AcceptableValueBase range = Description.AcceptableValues;
            if (range != null && !SettingType.IsAssignableFrom(range.ValueType))
            {
                throw new ArgumentException("The acceptable values of " + definition + " are for " + range.ValueType.Name + ", not " + SettingType.Name + ".");
            }
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return ValueText.ToText(BoxedValue, SettingType);
        }

        // Parses the text and sets the value through BoxedValue; text that does not parse is
        // ignored with a warning.
        public void SetSerializedValue(string value)
        {
            object parsed;
            if (TryParse(value, out parsed))
            {
                BoxedValue = parsed;
            }
        }

        // Like SetSerializedValue, but raises no SettingChanged. Used by Bind.
        internal void LoadSerializedValue(string value)
        {
            object parsed;
            if (TryParse(value, out parsed))
            {
                SetSilently(parsed);
            }
        }

        internal abstract void SetSilently(object value);

        private bool TryParse(string value, out object parsed)
        {
            if (ValueText.TryParse(value, SettingType, out parsed))
            {
                return true;
            }
            ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Value: " + value);
            return false;
        }

        // Applies the acceptable values, if any.
        internal object ClampBoxed(object value)
        {
            AcceptableValueBase range = Description.AcceptableValues;
            return range == null ? value : range.Clamp(value);
        }
    }

    // One bound setting of type T.
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = (T)ClampBoxed(defaultValue);
        }

        // Setting clamps the value; a real change raises SettingChanged (and may save the file).
        public T Value
        {
            get { return _value; }
            set
            {
                T clamped = (T)ClampBoxed(value);
                if (Equals(_value, clamped))
                {
                    return;
                }
                _value = clamped;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return _value; }
            set { Value = (T)value; }
        }

        internal override void SetSilently(object value)
        {
            _value = (T)ClampBoxed(value);
        }
    }

    // Text form of the supported setting types: bool, int, float and string.
    internal static class ValueText
    {
        public static bool IsSupported(Type type)
        {
            return type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(string);
        }

        public static string ToText(object value, Type type)
        {
            if (value == null)
            {
                return "";
            }
            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (type == typeof(int))
            {
                return ((int)value).ToString(CultureInfo.InvariantCulture);
            }
            if (type == typeof(float))
            {
                return ((float)value).ToString(CultureInfo.InvariantCulture);
            }
            if (type == typeof(string))
            {
                return (string)value;
            }
            throw new ArgumentException("Unsupported setting type " + type.Name);
        }

        public static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (text == null)
            {
                return false;
            }
            text = text.Trim();
            if (type == typeof(bool))
            {
                bool b;
                if (bool.TryParse(text, out b))
                {
                    value = b;
                    return true;
                }
                return false;
            }
            if (type == typeof(int))
            {
                int i;
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                {
                    value = i;
                    return true;
                }
                return false;
            }
            if (type == typeof(float))
            {
                float f;
                if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                {
                    value = f;
                    return true;
                }
                return false;
            }
            if (type == typeof(string))
            {
                value = text;
                return true;
            }
            return false;
        }
    }
}
