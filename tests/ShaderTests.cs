/*
 * Checks how shader names resolve to shaders from bundles or the engine, and how tunable shader
 * properties reach materials through the shader config. ShaderManager.ScanForBundles reads bundles
 * from the config directory. Bundles a test writes are deleted in a finally block, and config
 * values it edits are set back, because the registry and the config are shared between tests.
 */
using System.IO;
using System.Text.RegularExpressions;
using Plugin;
using UnityEngine;
using Xunit;

public class ShaderTests : GameTest
{
    [Fact]
    public void TheShippedBundle_ResolvesTheDefaultShader_AndRegistersItsTunables()
    {
        // Surrounding spaces and a different case still resolve to the shader, so lookup trims the
        // name and ignores case.
        Shader shader = ShaderManager.GetShader(" afterimage/default ");
        Assert.Equal("Afterimage/Default", shader.name);

        string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "modauthor.bradanor.cfg"));
        // Takes the section from its header up to the next '['.
        string section = Regex.Match(cfg, @"\[Shader: Afterimage/Default\][^\[]*").Value;
        Assert.Contains("Tint = 1, 1, 1, 1", section);
        Assert.Contains("Opacity = 0.6", section);
        // Plugin-driven and hidden properties get no entry.
        Assert.DoesNotContain("Fade", section);
    }

    [Fact]
    public void ASecondBundleWithTheSameShaderName_Warns_AndTheFirstWins()
    {
        Shader first = ShaderManager.GetShader("Afterimage/Default");
        string path = TestGame.WriteBundle("zz-duplicate.shaderbundle", "Afterimage/Default", "");
        try
        {
            // The duplicate is reported against the bundle that registered the name first, and the
            // same Shader instance is still returned afterwards.
            string log = TestGame.Capture(ShaderManager.ScanForBundles);
            Assert.Contains("Shader name 'Afterimage/Default' in 'zz-duplicate.shaderbundle' is already provided by 'Afterimages.shaderbundle'", log);
            Assert.Same(first, ShaderManager.GetShader("Afterimage/Default"));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ABrokenBundle_IsLoggedOnce_AndSkippedOnTheRescan()
    {
        string path = Path.Combine(Config.ConfigDirectory, "broken.shaderbundle");
        File.WriteAllText(path, "not a bundle");
        try
        {
            string log = TestGame.Capture(() =>
            {
                ShaderManager.ScanForBundles();
                // An unknown name rescans too.
                Assert.Null(ShaderManager.GetShader("Nope/Missing"));
            });
            // Two scans run, the explicit one and the one the unknown name triggers, yet the
            // broken bundle must be reported only once.
            Assert.Single(Regex.Matches(log, "Failed to load bundle '.*broken.shaderbundle'"));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void AnUnknownShaderName_GivesNoAfterimages_AndABuiltInIsFound()
    {
        try
        {
            // No bundle provides this name, yet it resolves to a shader built into the engine.
            CFG.boost.ShaderName.Value = "Unlit/Texture";
            Host.Play("boost", 0.1f);
            Assert.Equal("Unlit/Texture", Example.GameHost.Materials(Example.GameHost.Afterimages()[0])[0].shader.name);

            CFG.boost.ShaderName.Value = "Nope/Missing";
            Assert.Equal(0, Host.Play("boost", 0.3f));
        }
        finally
        {
            CFG.boost.ShaderName.Value = "Afterimage/Default";
        }
    }

    [Fact]
    public void SavedColours_ReachNewMaterials_EditsTakeEffect_AndAMalformedValueKeepsThePreviousOne()
    {
        Shader shader = ShaderManager.GetShader("Test/Colours");
        var material = new Material(shader);
        ShaderSettings.Apply(shader, material);
        Assert.Equal("FF000080", ColorUtility.ToHtmlStringRGBA(material.GetColor("_Hex")));
        Assert.Equal(new Vector3(2f, 0.5f, 0f), (Vector3)material.GetVector("_Glow"));

        var hex = TestGame.ShaderConfig.Bind("Shader: Test/Colours", "Hex", "");
        var glow = TestGame.ShaderConfig.Bind("Shader: Test/Colours", "Glow", "");
        var opacity = TestGame.ShaderConfig.Bind("Shader: Afterimage/Default", "Opacity", 0f);
        try
        {
            hex.Value = "#00FF00";
            // "3, x" does not parse, so the material keeps the value saved before the edit.
            glow.Value = "3, x";
            opacity.Value = 0.25f;
            material = new Material(shader);
            ShaderSettings.Apply(shader, material);
            Assert.Equal("00FF00FF", ColorUtility.ToHtmlStringRGBA(material.GetColor("_Hex")));
            Assert.Equal(new Vector3(2f, 0.5f, 0f), (Vector3)material.GetVector("_Glow"));

            Host.Play("boost", 0.05f);
            // Every material made for the spawned afterimages carries the edited opacity.
            Assert.Equal(new[] { 0.25f }, TestGame.Floats("_Opacity"));
        }
        finally
        {
            // The values are restored in their stored forms, which carry no '#'.
            hex.Value = "FF000080";
            glow.Value = "2, 0.5, 0, 1";
            opacity.Value = 0.6f;
        }
    }
}
