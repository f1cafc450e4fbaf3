// Stand-in for the BepInEx 5 mod loader (BepInEx.dll): only the members this plugin and its host call. Not BepInEx's code.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    // Marks a class as a plugin and names it.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // Like BepInEx, a version that does not parse becomes null.
            System.Version parsed;
            this.Version = System.Version.TryParse(Version, out parsed) ? parsed : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    // Limits a plugin to the named game executable. Only recorded here.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
            this.ProcessName = ProcessName;
        }

        public string ProcessName { get; }
    }

    // Folder locations; the host sets them before creating plugins.
    public static class Paths
    {
        public static string ConfigPath { get; set; }
        public static string PluginPath { get; set; }
    }

    // What the loader knows about one loaded plugin.
    public class PluginInfo
    {
        // Path of the plugin's DLL.
        public string Location { get; internal set; }
        public BepInPlugin Metadata { get; internal set; }
    }

    // Base class of every plugin. The constructor sets up its info, logger and config file.
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Type type = GetType();
            var attr = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            if (attr == null)
            {
                throw new InvalidOperationException("Plugin type " + type.FullName + " has no BepInPlugin attribute.");
            }
            if (Paths.ConfigPath == null)
            {
                throw new InvalidOperationException("Paths.ConfigPath must be set before a plugin is created.");
            }

            Info = new PluginInfo { Metadata = attr, Location = type.Assembly.Location };
            Logger = new ManualLogSource(attr.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, attr.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
    }
}
