/*
 * Turns the editable properties of each loaded shader into BepInEx config entries under a "Shader:
 * <name>" section, and copies the current values onto materials on request. Initialize must get
 * the config file first. Register then walks a shader's property list once, binds an entry of the
 * fitting kind for each property and keeps a parsed copy in a Setting. One SettingChanged handler
 * for the whole file finds the edited entry's Setting and parses it again. Apply writes every
 * parsed value for that shader onto a material.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace Plugin
{
    /// <summary>
    /// Exposes a shader's own variables as editable config entries.
    ///
    /// Properties flagged [HideInInspector] and those set by the plugin itself are skipped.
    /// HDR colour properties are stored as r, g, b, a numbers so values above 1 are kept;
    /// other colours are stored as RRGGBBAA hex.
    /// </summary>
    public static class ShaderSettings
    {
        /// <summary>
        /// Null until Initialize. Register returns early while it is null, so shaders loaded before
        /// then get no entries.
        /// </summary>
        private static ConfigFile configFile;

        // Set by the plugin on every afterimage, so a config entry bound to any of
        // these would have no effect.
        private static readonly HashSet<string> PluginDriven = new HashSet<string>(StringComparer.Ordinal)
        {
            "_MainTex", "_FadeProgress", "_Age", "_Lifetime", "_FadeSpeed", "_AfterimageTime",
            "_Seed", "_Index", "_PlayerWorldPos", "_PlayerSegA", "_PlayerSegB"
        };

        // Every entry bound for a given shader, written onto materials by Apply.
        private static readonly Dictionary<Shader, List<Setting>> Registered = new Dictionary<Shader, List<Setting>>();

        // Maps an entry back to its setting so SettingChanged can refresh it in O(1).
        private static readonly Dictionary<ConfigEntryBase, Setting> ByEntry = new Dictionary<ConfigEntryBase, Setting>();

        /// <summary>
        /// Float and Toggle both reach the material as a float. ColorHex and Vector are both stored
        /// as text and parsed.
        /// </summary>
        private enum Kind { Float, Toggle, ColorHex, Vector }

        /// <summary>
        /// Pairs one shader property with its config entry. Only the entry field that matches Kind
        /// is set, and the matching value field holds the last value that parsed.
        /// </summary>
        private sealed class Setting
        {
            public string PropertyName = "";
            public Kind Kind;
            public ConfigEntry<float> FloatEntry;
            public ConfigEntry<bool> ToggleEntry;
            public ConfigEntry<string> TextEntry;

            // Parsed values, so Apply can read them without going through .Value.
            public float FloatValue;
            public Color ColorValue;
            public Vector4 VectorValue;

            /// <summary>
            /// Reads the entry into the value field Apply uses. Called once at registration and
            /// again from the SettingChanged handler.
            /// </summary>
            public void Refresh()
            {
                switch (Kind)
                {
                    case Kind.Float:
                        if (FloatEntry != null) { FloatValue = FloatEntry.Value; }
                        break;
                    case Kind.Toggle:
                        // A toggle maps to the 1 or 0 that a [Toggle] shader property expects.
                        if (ToggleEntry != null) { FloatValue = ToggleEntry.Value ? 1f : 0f; }
                        break;
                    case Kind.ColorHex:
                        // Spaces are trimmed, and the leading '#' is removed and then added back,
                        // so both 4DA6FFCC and #4DA6FFCC parse.
                        if (TextEntry != null && ColorUtility.TryParseHtmlString("#" + TextEntry.Value.Trim().TrimStart('#'), out var c))
                        {
                            ColorValue = c;
                        }
                        else
                        {
                            // On failure ColorValue stays as it was: the default parsed at
                            // registration, or the last good edit.
                            Debug.LogWarning($"[ShaderSettings] '{PropertyName}': expected a colour like 4DA6FFCC, keeping the previous value.");
                        }
                        break;
                    case Kind.Vector:
                        // Serves both plain vectors and HDR colours. A failed parse leaves
                        // VectorValue as it was.
                        if (TextEntry != null && TryParseVector(TextEntry.Value, out var v))
                        {
                            VectorValue = v;
                        }
                        else
                        {
                            Debug.LogWarning($"[ShaderSettings] '{PropertyName}': expected up to four numbers like 1, 0.5, 0, 1, keeping the previous value.");
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Hooks the config file so edited shader settings are picked up. Only the first call takes effect.
        /// </summary>
        public static void Initialize(ConfigFile config)
        {
            // A second call, even with a different file, is ignored, so the handler is attached
            // only once.
            if (configFile != null) { return; }
            configFile = config;
            configFile.SettingChanged += (_, e) =>
            {
                // Entries not created here, such as the afterimage state entries, are not in
                // ByEntry and are ignored.
                if (e.ChangedSetting != null && ByEntry.TryGetValue(e.ChangedSetting, out var setting))
                {
                    setting.Refresh();
                }
            };
        }

        /// <summary>
        /// Creates entries in the configuration file for the shader's settings.
        /// </summary>
        public static void Register(Shader shader)
        {
            if (configFile == null || shader == null || Registered.ContainsKey(shader))
            {
                return;
            }

            var bound = new List<Setting>();
            // Stored before the loop, so the shader counts as handled even if a property throws
            // partway through.
            Registered[shader] = bound;

            string section = $"Shader: {shader.name}";
            // Case-insensitive, so labels that differ only in case are treated as duplicate keys.
            var usedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Keep the file from being rewritten once per entry. Everything is saved together below.
            bool previousSave = configFile.SaveOnConfigSet;
            configFile.SaveOnConfigSet = false;

            try
            {
                int count = shader.GetPropertyCount();
                for (int i = 0; i < count; i++)
                {
                    string propertyName = shader.GetPropertyName(i);
                    if (PluginDriven.Contains(propertyName))
                    {
                        continue;
                    }

                    var flags = shader.GetPropertyFlags(i);
                    if ((flags & ShaderPropertyFlags.HideInInspector) != 0)
                    {
                        continue;
                    }

                    // The inspector label becomes the key when usable, with the property name as
                    // the fallback. The description keeps the property name visible in the file.
                    string key = MakeKey(shader.GetPropertyDescription(i), propertyName, usedKeys);
                    string desc = "Shader property " + propertyName;

                    var setting = new Setting { PropertyName = propertyName };
                    switch (shader.GetPropertyType(i))
                    {
                        case ShaderPropertyType.Float:
                        {
                            // A Float property becomes a true/false entry only when it has a
                            // Toggle attribute. A default of 1 gives true and a default of 0 gives
                            // false.
                            float def = shader.GetPropertyDefaultFloatValue(i);
                            if (HasToggleAttribute(shader, i))
                            {
                                setting.Kind = Kind.Toggle;
                                setting.ToggleEntry = configFile.Bind(section, key, def != 0f, desc);
                                ByEntry[setting.ToggleEntry] = setting;
                            }
                            else
                            {
                                setting.Kind = Kind.Float;
                                setting.FloatEntry = configFile.Bind(section, key, def, desc);
                                ByEntry[setting.FloatEntry] = setting;
                            }
                            break;
                        }
                        case ShaderPropertyType.Range:
                        {
                            // The default is clamped into the range before binding. For example, a
                            // default of 5 with Range(0, 1) binds as 1, and BepInEx holds later
                            // values within the same limits.
                            var limits = shader.GetPropertyRangeLimits(i);
                            setting.Kind = Kind.Float;
                            setting.FloatEntry = configFile.Bind(section, key,
                                Mathf.Clamp(shader.GetPropertyDefaultFloatValue(i), limits.x, limits.y),
                                new ConfigDescription(desc, new AcceptableValueRange<float>(limits.x, limits.y)));
                            ByEntry[setting.FloatEntry] = setting;
                            break;
                        }
                        case ShaderPropertyType.Color:
                        {
                            var def = shader.GetPropertyDefaultVectorValue(i);
                            if ((flags & ShaderPropertyFlags.HDR) != 0)
                            {
                                // A hex colour is limited to 0-1, so HDR colours keep their full range here.
                                setting.Kind = Kind.Vector;
                                setting.TextEntry = configFile.Bind(section, key, FormatVector(def),
                                    desc + " (HDR colour as r, g, b, a: values above 1 are allowed)");
                            }
                            else
                            {
                                setting.Kind = Kind.ColorHex;
                                // Non-HDR colours go through Color so ToHtmlStringRGBA can write
                                // eight hex digits. For example, (1, 0, 0, 1) becomes FF0000FF.
                                var color = new Color(def.x, def.y, def.z, def.w);
                                setting.TextEntry = configFile.Bind(section, key, ColorUtility.ToHtmlStringRGBA(color),
                                    desc + " (colour as RRGGBBAA hex)");
                            }
                            ByEntry[setting.TextEntry] = setting;
                            break;
                        }
                        case ShaderPropertyType.Vector:
                        {
                            setting.Kind = Kind.Vector;
                            setting.TextEntry = configFile.Bind(section, key,
                                FormatVector(shader.GetPropertyDefaultVectorValue(i)),
                                desc + " (x, y, z, w)");
                            ByEntry[setting.TextEntry] = setting;
                            break;
                        }
                        // Texture properties and any other type skip the Refresh and Add below, so
                        // they never reach Apply.
                        default:
                            continue; // Textures are not exposed
                    }

                    // Parses the value now held by the entry. This can differ from the shader
                    // default if the file already held an edited value.
                    setting.Refresh();
                    bound.Add(setting);
                }
            }
            finally
            {
                // Restored in finally so an exception during binding can't leave autosave off. The
                // single Save writes all new entries at once and is skipped when autosave was
                // already off.
                configFile.SaveOnConfigSet = previousSave;
                if (previousSave) { configFile.Save(); }
            }
        }

        /// <summary>Writes every registered setting for the shader onto a material, overriding what's baked into it.</summary>
        public static void Apply(Shader shader, Material material)
        {
            // A shader that was never registered leaves the material untouched.
            if (shader == null || material == null || !Registered.TryGetValue(shader, out var bound))
            {
                return;
            }

            foreach (var setting in bound)
            {
                switch (setting.Kind)
                {
                    case Kind.Float:
                        // Float and Toggle share the same write, since Refresh has already turned
                        // the toggle into 1 or 0.
                        material.SetFloat(setting.PropertyName, setting.FloatValue);
                        break;
                    case Kind.Toggle:
                        material.SetFloat(setting.PropertyName, setting.FloatValue);
                        break;
                    case Kind.ColorHex:
                        material.SetColor(setting.PropertyName, setting.ColorValue);
                        break;
                    case Kind.Vector:
                        // HDR colours are written with SetVector from their parsed r, g, b, a
                        // numbers.
                        material.SetVector(setting.PropertyName, setting.VectorValue);
                        break;
                }
            }
        }

        private static bool HasToggleAttribute(Shader shader, int propertyIndex)
        {
            foreach (string attribute in shader.GetPropertyAttributes(propertyIndex))
            {
                // Matches the bare attribute and forms with a space or parenthesis after it, such
                // as "Toggle(_FEATURE_ON)". Names that only begin with Toggle, like ToggleOff,
                // don't match.
                if (attribute == "Toggle" || attribute.StartsWith("Toggle ", StringComparison.Ordinal) || attribute.StartsWith("Toggle(", StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        private static string MakeKey(string description, string propertyName, HashSet<string> used)
        {
            string key = Sanitize(description);
            if (key.Length == 0)
            {
                key = propertyName;
            }

            // On a clash the property name is appended, so two properties labelled Tint become
            // Tint and Tint (_Color2).
            if (!used.Add(key))
            {
                key = key + " (" + propertyName + ")";
                used.Add(key);
            }

            return key;
        }

        private static string Sanitize(string text)
        {
            // A blank label returns empty, which makes MakeKey fall back to the property name.
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            var chars = new List<char>(text.Length);
            foreach (char c in text)
            {
                // Drops characters that would clash with the config file's key = value and
                // [section] syntax, or with quoting and escapes. For example, "Glow [HDR]" becomes
                // "Glow HDR".
                if (c != '=' && c != '\n' && c != '\r' && c != '\t' && c != '\\' && c != '"' && c != '\'' && c != '[' && c != ']')
                {
                    chars.Add(c);
                }
            }

            // Trimmed after filtering, so a label made only of removed characters and spaces also
            // ends up empty.
            return new string(chars.ToArray()).Trim();
        }

        private static string FormatVector(Vector4 v)
        {
            var inv = CultureInfo.InvariantCulture;
            // Invariant culture keeps a dot as the decimal point in any locale, and 0.### keeps at
            // most three decimals. For example, (1, 0.12345, 0, 2) becomes "1, 0.123, 0, 2".
            return $"{v.x.ToString("0.###", inv)}, {v.y.ToString("0.###", inv)}, {v.z.ToString("0.###", inv)}, {v.w.ToString("0.###", inv)}";
        }

        private static bool TryParseVector(string text, out Vector4 result)
        {
            result = default;
            string[] parts = text.Split(',');
            // Split always returns at least one part, so only more than four parts fails here. An
            // empty string gives one empty part, which then fails to parse.
            if (parts.Length == 0 || parts.Length > 4)
            {
                return false;
            }

            // Components that aren't given stay 0, so "1, 0.5" parses as (1, 0.5, 0, 0).
            var values = new float[4];
            for (int i = 0; i < parts.Length; i++)
            {
                // One bad component rejects the whole text, so a partly valid edit never changes
                // the stored vector.
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    return false;
                }
            }

            result = new Vector4(values[0], values[1], values[2], values[3]);
            return true;
        }
    }
}
