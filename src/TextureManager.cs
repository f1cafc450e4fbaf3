using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Plugin
{
    /// <summary>
    /// Loads gradient textures by file name. Names compare case-insensitively, like ShaderManager.
    /// </summary>
    public static class TextureManager
    {
        private static readonly Dictionary<string, Texture2D> TextureCache = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A blank name returns null. The config folder is searched before the plugin's gradients
        /// folder, and the first file found is used. A missing or unreadable file logs one warning
        /// and returns null.
        /// </summary>
        public static Texture2D GetTexture(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            fileName = fileName.Trim();
            Texture2D texture;
            if (TextureCache.TryGetValue(fileName, out texture) && texture != null)
            {
                return texture;
            }

            string path = Path.Combine(Config.ConfigDirectory, fileName);
            if (!File.Exists(path))
            {
                path = Path.Combine(Plugin.PluginDirectory, "gradients", fileName);
            }

            if (!File.Exists(path))
            {
                Debug.LogWarning($"[TextureManager] Texture '{fileName}' was not found in '{Config.ConfigDirectory}' or the plugin's gradients folder.");
                return null;
            }

            texture = new Texture2D(2, 2) { name = fileName };
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
            {
                UnityEngine.Object.Destroy(texture);
                Debug.LogWarning($"[TextureManager] Could not read '{path}' as an image.");
                return null;
            }

            TextureCache[fileName] = texture;
            return texture;
        }

        /// <summary>
        /// Destroys every cached texture, so the next lookup loads the file again.
        /// </summary>
        public static void ClearCache()
        {
            foreach (Texture2D texture in TextureCache.Values)
            {
                UnityEngine.Object.Destroy(texture);
            }

            TextureCache.Clear();
        }
    }
}
