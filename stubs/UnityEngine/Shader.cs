// Stand-in for the Unity engine's shaders and asset bundles (UnityEngine.CoreModule,
// AssetBundleModule). A shader is read from its ShaderLab text, Properties block only; a bundle is
// a zip whose entry paths, lower-cased, are the asset names. Nothing is compiled. Only the members
// that the plugin, its host and the other stand-ins call. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }

    /// <summary>
    /// Only two of Unity's property flags are defined here, with the same values Unity gives them.
    /// </summary>
    [Flags]
    public enum ShaderPropertyFlags { None = 0, HideInInspector = 1, HDR = 16 }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        private sealed class Property
        {
            public string Name, Description;
            public ShaderPropertyType Type;
            public ShaderPropertyFlags Flags;
            public string[] Attributes;
            public Vector4 Default;
            public Vector2 Limits;
        }

        // Shaders that every build has; made on the first Find that names one.
        private static readonly Dictionary<string, string> BuiltIn = new Dictionary<string, string>
        {
            ["Standard"] = "Shader \"Standard\" { Properties { _Color (\"Color\", Color) = (1,1,1,1) _MainTex (\"Albedo\", 2D) = \"white\" {} } }",
            ["Unlit/Texture"] = "Shader \"Unlit/Texture\" { Properties { _MainTex (\"Base (RGB)\", 2D) = \"white\" {} } }",
            ["Unlit/Color"] = "Shader \"Unlit/Color\" { Properties { _Color (\"Main Color\", Color) = (1,1,1,1) } }",
        };

        // [attributes] _Name ("Description", Type or Range(min, max)) = default
        private static readonly Regex PropertyLine = new Regex(
            @"((?:\[[^\]]*\]\s*)*)(\w+)\s*\(\s*""([^""]*)""\s*,\s*(\w+)\s*(?:\(([^)]*)\))?\s*\)\s*=\s*(\([^)]*\)|""[^""]*""\s*\{[^}]*\}|[-+.\w]+)");

        private readonly List<Property> properties = new List<Property>();

        /// <summary>
        /// Always true here, while Unity gives false for a shader that the graphics device cannot
        /// run.
        /// </summary>
        public bool isSupported => true;

        /// <summary>Null when the text declares no shader name.</summary>
        internal static Shader Parse(string shaderLab)
        {
            Match header = Regex.Match(shaderLab, @"Shader\s+""([^""]+)""");
            if (!header.Success)
                return null;

            var shader = new Shader { name = header.Groups[1].Value };
            Match block = Regex.Match(shaderLab, @"\bProperties\s*\{");
            if (!block.Success)
                return shader;

            // The block ends at the brace that balances its opening one.
            int start = block.Index + block.Length - 1;
            int depth = 0, end = start;
            do
                depth += shaderLab[end] == '{' ? 1 : shaderLab[end] == '}' ? -1 : 0;
            while (depth > 0 && ++end < shaderLab.Length);

            foreach (Match m in PropertyLine.Matches(shaderLab.Substring(start + 1, end - start - 1)))
                shader.properties.Add(ReadProperty(m));
            return shader;
        }

        private static Property ReadProperty(Match m)
        {
            var property = new Property { Name = m.Groups[2].Value, Description = m.Groups[3].Value };
            var attributes = new List<string>();
            foreach (Match a in Regex.Matches(m.Groups[1].Value, @"\[([^\]]*)\]"))
            {
                string attribute = a.Groups[1].Value.Trim();
                // Only these two attributes become flags here. Unity also reports others, such as
                // NoScaleOffset and PerRendererData, as flags, and this code files those as plain
                // attributes.
                if (attribute == "HideInInspector")
                    property.Flags |= ShaderPropertyFlags.HideInInspector;
                else if (attribute == "HDR")
                    property.Flags |= ShaderPropertyFlags.HDR;
                else
                    attributes.Add(attribute);
            }
            property.Attributes = attributes.ToArray();

            switch (m.Groups[4].Value)
            {
                case "Float": case "Int": case "Integer":
                    property.Type = ShaderPropertyType.Float;
                    break;
                case "Range":
                    property.Type = ShaderPropertyType.Range;
                    float[] limits = Numbers(m.Groups[5].Value);
                    property.Limits = new Vector2(limits[0], limits[1]);
                    break;
                case "Color":
                    property.Type = ShaderPropertyType.Color;
                    break;
                case "Vector":
                    property.Type = ShaderPropertyType.Vector;
                    break;
                default:
                    property.Type = ShaderPropertyType.Texture;
                    return property;
            }

            float[] values = Numbers(m.Groups[6].Value.Trim('(', ')'));
            Array.Resize(ref values, 4);
            property.Default = new Vector4(values[0], values[1], values[2], values[3]);
            return property;
        }

        private static float[] Numbers(string text) => text.Split(',')
            .Where(part => part.Trim().Length > 0)
            .Select(part => float.Parse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture))
            .ToArray();

        public static Shader Find(string name)
        {
            Shader live = FindObjectsOfType<Shader>().FirstOrDefault(shader => shader.name == name);
            if (live != null || !BuiltIn.TryGetValue(name, out string shaderLab))
                return live;
            return Parse(shaderLab);
        }

        internal int FindPropertyIndex(string propertyName) => properties.FindIndex(p => p.Name == propertyName);

        public int GetPropertyCount() => properties.Count;
        public string GetPropertyName(int propertyIndex) => properties[propertyIndex].Name;
        public string GetPropertyDescription(int propertyIndex) => properties[propertyIndex].Description;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].Type;
        public ShaderPropertyFlags GetPropertyFlags(int propertyIndex) => properties[propertyIndex].Flags;
        public string[] GetPropertyAttributes(int propertyIndex) => properties[propertyIndex].Attributes;
        public float GetPropertyDefaultFloatValue(int propertyIndex) => properties[propertyIndex].Default.x;
        public Vector4 GetPropertyDefaultVectorValue(int propertyIndex) => properties[propertyIndex].Default;
        public Vector2 GetPropertyRangeLimits(int propertyIndex) => properties[propertyIndex].Limits;
    }

    public class AssetBundle : Object
    {
        private readonly Dictionary<string, byte[]> assets;
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        private AssetBundle(Dictionary<string, byte[]> assets) { this.assets = assets; }

        /// <summary>Null, as in Unity, for a missing file or one that is not a bundle.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            // Loading the same file twice gives a second bundle here. Unity refuses a bundle whose
            // contents are already loaded, logging an error and returning null.
            try
            {
                var assets = new Dictionary<string, byte[]>();
                using (ZipArchive zip = ZipFile.OpenRead(path))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries.Where(e => e.Name.Length > 0))
                    {
                        using (var content = new MemoryStream())
                        {
                            entry.Open().CopyTo(content);
                            assets[entry.FullName.Replace('\\', '/').ToLowerInvariant()] = content.ToArray();
                        }
                    }
                }
                return new AssetBundle(assets) { name = Path.GetFileName(path) };
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
            {
                Debug.LogError($"Unable to read header from archive file: {path}");
                return null;
            }
        }

        public string[] GetAllAssetNames() => assets.Keys.ToArray();

        /// <summary>Only shaders (*.shader) can be loaded here; the same asset loads once.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            name = name.ToLowerInvariant();
            if (!loaded.TryGetValue(name, out Object asset) && assets.TryGetValue(name, out byte[] data)
                && typeof(T).IsAssignableFrom(typeof(Shader)) && name.EndsWith(".shader"))
            {
                asset = Shader.Parse(Encoding.UTF8.GetString(data));
                loaded[name] = asset;
            }
            return asset as T;
        }

        /// <summary>With unloadAllLoadedObjects, the assets loaded from it are destroyed too.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (Object asset in loaded.Values)
                    Destroy(asset);
            assets.Clear();
            loaded.Clear();
            Destroy(this);
        }
    }
}
