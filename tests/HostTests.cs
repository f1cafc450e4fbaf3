/*
 * Drives the plugin through the test host and checks several behaviours: loading and unloading,
 * the afterimage cap, off-screen culling, and afterimages left behind when the visual is
 * deactivated. It also checks the player values passed to fading materials and which meshes an
 * afterimage copies. Host.Play runs frames of a move and returns how many afterimages it spawned,
 * and GameHost.Afterimages lists the live ones. Config entries, the camera and
 * WorldHandler.instance are shared by all tests, so any test that changes one puts it back in a
 * finally block.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using Plugin;
using Reptile;
using UnityEngine;
using Xunit;

public class HostTests : GameTest
{
    [Fact]
    public void Load_Boost_Unload_LeavesNothingAlive()
    {
        string log = TestGame.Capture(() =>
        {
            // Unloading before loading makes the captured log hold both the unload message and the
            // fresh load message.
            Host.UnloadPlugin();
            TestGame.Load();
        });
        Assert.Contains("Plugin unloaded", log);
        Assert.Contains("v1.0.0 loaded :3", log);
        string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "modauthor.bradanor.cfg"));
        // Multiline lets ^ match at every line start, so this counts the section headers that
        // begin "[Afterimage: ".
        Assert.Equal(15, Regex.Matches(cfg, @"^\[Afterimage: ", RegexOptions.Multiline).Count);
        Assert.Contains("MaxAfterimages = 500", cfg);

        Assert.True(Host.Play("boost", 0.3f) > 0);
        // The texture is taken while the plugin is loaded, so that after the unload the test can
        // check it was destroyed too.
        Texture2D gradient = CFG.boost.CurrentData.GradientTexture;
        Host.UnloadPlugin();
        try
        {
            Assert.Empty(GameHost.Afterimages());
            Assert.Empty(Object.FindObjectsOfType<AssetBundle>());
            // This uses == rather than Assert.Null, because the local reference still points at
            // the object and the engine's equality treats a destroyed object as null.
            Assert.True(gradient == null);
        }
        finally
        {
            // Reloads even when an assertion fails, so later tests still find the plugin loaded.
            TestGame.Load();
        }
    }

    [Fact]
    public void MaxAfterimages_EvictsTheOldest()
    {
        CFG.MaxAfterimages.Value = 3;
        try
        {
            Assert.Equal(3, Host.Play("boost", 0.2f));
            GameObject[] first = GameHost.Afterimages();
            // With the cap at 3, the one new spawn pushes out the oldest. The two survivors keep
            // their order at the front, so the list runs oldest first.
            Assert.Equal(1, Host.Play("boost", 0.1f));
            GameObject[] alive = GameHost.Afterimages();
            Assert.Equal(new[] { first[1], first[2] }, alive.Take(2));
            Assert.DoesNotContain(first[0], alive);
        }
        finally
        {
            CFG.MaxAfterimages.Value = 500;
        }
    }

    [Fact]
    public void CullOffscreenAfterimages_SkipsSpawnsBehindTheCamera()
    {
        CFG.CullOffscreenAfterimages.Value = true;
        Transform camera = Host.Camera.transform;
        Quaternion facing = camera.rotation;
        try
        {
            Assert.True(Host.Play("boost", 0.2f) > 0);
            // Turning the camera 90 degrees about the vertical axis puts the spawn points outside
            // its frustum, so nothing spawns.
            camera.rotation = Quaternion.Euler(0f, 90f, 0f);
            Assert.Equal(0, Host.Play("boost", 0.3f));
        }
        finally
        {
            camera.rotation = facing;
            CFG.CullOffscreenAfterimages.Value = false;
        }
    }

    [Fact]
    public void WithoutFixPersistentAfterimages_DeactivatingTheVisualEndsItsFades_WithItTheyStillExpire()
    {
        GameObject visual = Host.Player.characterVisual.gameObject;
        CFG.FixPersistentAfterimages.Value = false;
        try
        {
            Host.Play("boost", 0.1f);
            visual.SetActive(false);
            // Runs a second of frames with no move. With the fix off, the fades stop once the
            // visual is inactive, so the copies remain.
            Host.Play("none", 1f);
            Assert.NotEmpty(GameHost.Afterimages());
        }
        finally
        {
            CFG.FixPersistentAfterimages.Value = true;
        }

        TestGame.Reset();
        Host.Play("boost", 0.1f);
        visual.SetActive(false);
        Host.Play("none", 1f);
        Assert.Empty(GameHost.Afterimages());
    }

    [Fact]
    public void AFadingAfterimage_GetsThePlayersPositionAndSegment()
    {
        Host.Play("boost", 0.05f);
        Material material = GameHost.Materials(GameHost.Afterimages()[0])[0];
        Vector3 position = Host.Player.transform.position;
        Assert.Equal(position, (Vector3)material.GetVector("_PlayerWorldPos"));
        Assert.Equal(position, (Vector3)material.GetVector("_PlayerSegA"));
        // Segment A sits at the player's position, and segment B sits 1.8 above it.
        Assert.Equal(position + new Vector3(0f, 1.8f, 0f), (Vector3)material.GetVector("_PlayerSegB"));

        // Without a world handler there is no local player, and the values stay where they were.
        WorldHandler world = WorldHandler.instance;
        WorldHandler.instance = null;
        try
        {
            Host.Frame("grind");
            Assert.NotEqual(Host.Player.transform.position, (Vector3)material.GetVector("_PlayerWorldPos"));
        }
        finally
        {
            WorldHandler.instance = world;
        }
    }

    [Fact]
    public void AnAfterimage_CopiesTheBodyWithItsTexture_NotTheBoostPack_AndPropsOnlyWhenAskedFor()
    {
        Host.Play("boost", 0.05f);
        // Passing true also finds inactive children. A single renderer means the boost pack's mesh
        // was not copied.
        MeshRenderer[] copies = GameHost.Afterimages()[0].GetComponentsInChildren<MeshRenderer>(true);
        Assert.Single(copies);
        Assert.Equal("body texture", copies[0].sharedMaterials[0].GetTexture("_CharacterTex").name);

        TestGame.Reset();
        CFG.CaptureMoveStyleMeshes.Value = true;
        try
        {
            Host.Play("boost", 0.05f);
            Assert.Equal(2, GameHost.Afterimages()[0].GetComponentsInChildren<MeshRenderer>(true).Length);
        }
        finally
        {
            CFG.CaptureMoveStyleMeshes.Value = false;
        }
    }
}
