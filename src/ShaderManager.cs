/*
 * Finds shaders by their ShaderLab name, loading .shaderbundle asset bundles from three folders
 * and caching the shaders inside them. A lookup tries the cache, then Shader.Find. On a miss it
 * rescans every folder and tries again, so bundles added while the game runs can be found. Bundles
 * are tracked by file name, failed paths are remembered and not retried, and the first bundle or
 * shader under a name wins over later duplicates. Each loaded shader is also handed to
 * ShaderSettings so its properties become config entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace Plugin
{
    public static class ShaderManager
    {
        // ── Bundles ──────────────────────────────────────────────────────────────

        public const string BundlePattern = "*.shaderbundle";

        /// <summary>
        /// Case-insensitive, so "Afterimage/Default" and "afterimage/default" hit the same cached
        /// shader.
        /// </summary>
        private static readonly Dictionary<string, Shader> ShaderLookup = new Dictionary<string, Shader>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by bundle file name, not path, so two bundles with the same file name in different
        /// folders can't both load.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> LoadedBundles = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> LoadedBundlePaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> ShaderOrigin = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds both bundle paths and "shader|bundle" strings, so each duplicate warning is logged
        /// once until ClearCache.
        /// </summary>
        private static readonly HashSet<string> WarnedDuplicates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> FailedBundles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static string pluginDirectory;

        public static void Initialize(string pluginDir)
        {
            pluginDirectory = pluginDir;
            ScanForBundles();
        }

        public static Shader GetShader(string shaderName)
        {
            if (string.IsNullOrWhiteSpace(shaderName))
            {
                return null;
            }

            shaderName = shaderName.Trim();
            Shader shader;
            if (TryResolve(shaderName, out shader))
            {
                return shader;
            }

            // Every miss triggers a full rescan of all three folders. Loaded bundles are skipped
            // by file name and failed ones by path, so only new files actually load.
            ScanForBundles();

            if (TryResolve(shaderName, out shader))
            {
                return shader;
            }

            return null;
        }

        private static bool TryResolve(string name, out Shader shader)
        {
            Shader cached;
            // The null test uses Unity's overloaded comparison, so a cached shader that has since
            // been destroyed counts as a miss.
            if (ShaderLookup.TryGetValue(name, out cached) && cached != null)
            {
                shader = cached;
                return true;
            }

            // Fall back to any shader that is already resident (loaded bundles, wrappers, built-ins).
            Shader found = Shader.Find(name);
            if (found != null)
            {
                shader = found;
                return true;
            }

            shader = null;
            return false;
        }

        public static void ScanForBundles()
        {
            // The config folder first, then the plugin's own folder, then the rest of BepInEx/plugins;
            // the first shader registered under a name takes precedence over later duplicates.
            ScanDirectory(Config.ConfigDirectory);
            ScanDirectory(pluginDirectory);
            // When the plugin folder lies inside the plugins path, its bundles are met again here.
            // They are skipped quietly because the stored path is the same.
            ScanDirectory(Paths.PluginPath);
        }

        private static void ScanDirectory(string directory)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                return;
            }

            string[] bundles;
            try
            {
                bundles = Directory.GetFiles(directory, BundlePattern, SearchOption.AllDirectories);
            }
            catch (Exception e)
            {
                Debug.LogError($"[ShaderManager] Could not list '{directory}': {e.Message}");
                return;
            }

            // Sorting makes load order, and so which duplicate wins, follow path names rather than
            // file-system listing order. For example, a/x.shaderbundle loads and b/x.shaderbundle
            // is skipped.
            Array.Sort(bundles, StringComparer.OrdinalIgnoreCase);

            foreach (string bundlePath in bundles)
            {
                LoadBundle(bundlePath);
            }
        }

        private static void LoadBundle(string path)
        {
            string fileName = Path.GetFileName(path);

            // Never retry a bundle that failed, so a rescan doesn't repeat the same error.
            if (FailedBundles.Contains(path))
            {
                return;
            }

            string previousPath;
            if (LoadedBundlePaths.TryGetValue(fileName, out previousPath))
            {
                // The same file at the same path, as on a rescan, returns quietly. Only a
                // different path with the same file name warns, and only once per path.
                if (!string.Equals(previousPath, path, StringComparison.OrdinalIgnoreCase) &&
                    WarnedDuplicates.Add(path))
                {
                    Debug.LogWarning($"[ShaderManager] Skipping '{path}': a bundle named '{fileName}' is already loaded from '{previousPath}'. Rename one of them.");
                }

                return;
            }

            AssetBundle bundle;
            try
            {
                bundle = AssetBundle.LoadFromFile(path);
            }
            catch (Exception e)
            {
                FailedBundles.Add(path);
                Debug.LogError($"[ShaderManager] Exception while loading bundle '{path}': {e.Message}");
                return;
            }

            if (bundle == null)
            {
                FailedBundles.Add(path);
                Debug.LogError($"[ShaderManager] Failed to load bundle '{path}'. Check its Unity version and platform (StandaloneWindows64); a bundle with the same name may already be loaded.");
                return;
            }

            // Stored only after a successful load, so a failed path never claims the file name.
            LoadedBundles[fileName] = bundle;
            LoadedBundlePaths[fileName] = path;

            var found = new List<string>();
            foreach (string assetName in bundle.GetAllAssetNames())
            {
                // Bundle asset names keep their source file's extension, so only assets from
                // .shader files are tried.
                if (!assetName.EndsWith(".shader", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var shader = bundle.LoadAsset<Shader>(assetName);
                if (shader == null)
                {
                    continue;
                }

                // Keep the shader alive when unused assets are unloaded.
                shader.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                // The name is still listed in the load message below, even if RegisterShader
                // rejects it as a duplicate.
                RegisterShader(shader, fileName);
                found.Add(shader.name);

                // Called for every shader loaded here, including one that lost a name clash.
                ShaderSettings.Register(shader);

                if (!shader.isSupported)
                {
                    Debug.LogWarning($"[ShaderManager] Shader '{shader.name}' in '{fileName}' is not supported on this GPU/platform (or it failed to compile). It will render pink or not at all.");
                }
            }

            if (found.Count == 0)
            {
                Debug.LogWarning($"[ShaderManager] Bundle '{fileName}' loaded but contains no shaders.");
                return;
            }

            Debug.Log($"[ShaderManager] Loaded {found.Count} shader(s) from '{fileName}': {string.Join(", ", found)}");
        }

        private static void RegisterShader(Shader shader, string bundleName)
        {
            string shaderName = shader.name;

            Shader existing;
            // The existing != shader test lets the same shader object be registered again without
            // a warning.
            if (ShaderLookup.TryGetValue(shaderName, out existing) && existing != null && existing != shader)
            {
                if (WarnedDuplicates.Add(shaderName + "|" + bundleName))
                {
                    Debug.LogWarning($"[ShaderManager] Shader name '{shaderName}' in '{bundleName}' is already provided by '{ShaderOrigin[shaderName]}'; the first one is used. Rename the ShaderLab name to use both.");
                }

                return;
            }

            ShaderLookup[shaderName] = shader;
            ShaderOrigin[shaderName] = bundleName;
        }

        public static void ClearCache()
        {
            foreach (var bundle in LoadedBundles.Values)
            {
                // Unload(false) releases the bundle data but leaves shaders already loaded from it
                // in memory.
                bundle?.Unload(false);
            }

            LoadedBundles.Clear();
            LoadedBundlePaths.Clear();
            ShaderOrigin.Clear();
            WarnedDuplicates.Clear();
            // With the failure and warning sets cleared, a later scan retries every bundle and
            // logs its warnings again.
            FailedBundles.Clear();
            ShaderLookup.Clear();
        }
    }
}
