// The tests' game: one game folder and one plugin, loaded through the example's host before the
// first test, since the plugin's state is static as it is in the game. Tests run one at a time.
using System;
using System.IO;
using System.IO.Compression;
using BepInEx.Configuration;
using Example;
using Plugin;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class TestGame
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "afterimage-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly GameHost Host = new GameHost(Folder);

    public static Plugin.Plugin Plugin { get; private set; }

    /// <summary>ShaderSettings keeps the config file of the first load, as Initialize says.</summary>
    public static ConfigFile ShaderConfig { get; }

    static TestGame()
    {
        // A user's bundle in the config folder, with saved values for its shader's colours.
        Directory.CreateDirectory(Config.ConfigDirectory);
        WriteBundle("colours.shaderbundle", "Test/Colours",
            "_Hex (\"Hex\", Color) = (1, 1, 1, 1) [HDR] _Glow (\"Glow\", Color) = (1, 1, 1, 1)");
        File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, "modauthor.bradanor.cfg"),
            "[Shader: Test/Colours]\nHex = FF000080\nGlow = 2, 0.5, 0, 1\n");
        Load();
        ShaderConfig = Plugin.Config;
        Host.BuildWorld();
    }

    public static void Load() => Plugin = Host.LoadPlugin();

    /// <summary>Ends every trail and afterimage, and stands the player still.</summary>
    public static void Reset()
    {
        if (Plugin == null)
            Load();
        Host.Player.characterVisual.gameObject.SetActive(true);
        AfterimageManager.Clear();
        Host.Frame("none");
    }

    /// <summary>What the plugin, the engine and the mod loader log while the action runs.</summary>
    public static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    /// <summary>A bundle in the config folder holding one shader with the given properties.</summary>
    public static string WriteBundle(string fileName, string shaderName, string properties)
    {
        string path = Path.Combine(Config.ConfigDirectory, fileName);
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("Shaders/Test.shader").Open()))
            writer.Write($"Shader \"{shaderName}\" {{ Properties {{ {properties} }} SubShader {{ Pass {{ }} }} }}");
        return path;
    }

    /// <summary>Each afterimage material's value of a float, oldest first.</summary>
    public static float[] Floats(string property)
        => Array.ConvertAll(Array.ConvertAll(GameHost.Afterimages(), o => GameHost.Materials(o)[0]), m => m.GetFloat(property));
}

/// <summary>Every test starts from a still player with no afterimages.</summary>
public abstract class GameTest
{
    protected static GameHost Host => TestGame.Host;
    protected static Config CFG => Plugin.Plugin.CFG;

    protected GameTest() => TestGame.Reset();
}
