/*
 * Plugin entry point that sets up the managers in a fixed order on load and releases their caches
 * on unload.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Plugin
{
    [BepInPlugin("modauthor.bradanor", "[rw]Afterimages", "1.0.0")]
    [BepInProcess("Bomb Rush Cyberfunk.exe")]
    public class Plugin : BaseUnityPlugin
    {
        public static Harmony harmony { get; private set; }

        public static Config CFG { get; private set; }

        public static string PluginDirectory { get; private set; }

        private void Awake()
        {
            PluginDirectory = System.IO.Path.GetDirectoryName(Info.Location);

            // Must run before ShaderManager.Initialize, because loading a bundle calls
            // ShaderSettings.Register, which does nothing until it has the config file.
            ShaderSettings.Initialize(Config);

            ShaderManager.Initialize(PluginDirectory);
            CFG = new Config(Config);
            
            harmony = new Harmony("modauthor.bradanor");
            harmony.PatchAll();
            
            Logger.LogInfo("v1.0.0 loaded :3");
        }

        private void OnDestroy()
        {
            AfterimageManager.Clear();
            ShaderManager.ClearCache();
            TextureManager.ClearCache();
            Logger.LogInfo("Plugin unloaded");
        }
    }
}
