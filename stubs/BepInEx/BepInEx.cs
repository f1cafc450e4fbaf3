// Stand-in for the BepInEx 5 mod loader (BepInEx.dll): only the members this plugin and its host call. Not BepInEx's code.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    // Marks a class as a plugin and names it.
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    // Limits a plugin to the named game executable. Ignored here.
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
        }
    }

    // Folder locations; the host sets them before creating plugins.
    public static class Paths
    {
        public static string ConfigPath { get; set; }
        public static string PluginPath { get; set; }
    }

    // What the loader knows about a plugin: its DLL's path.
    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    // Base class of every plugin. The constructor sets up its info, logger and config file.
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var attr = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(attr.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, attr.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
    }
}
