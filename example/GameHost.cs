// The host's part, which the mod loader and the game would play around the plugin: the loader's
// folders, the plugin's GameObject, a world with one player and a camera on it, and the frame loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Reptile;
using UnityEngine;

namespace Example
{
    public sealed class GameHost
    {
        public const float FrameTime = 1f / 60f;

        public static readonly string[] States =
        {
            "none", "static", "speed", "boost", "trick", "trickboost", "airtrick", "airtrickboost", "slide",
            "slideslope", "slidesuper", "airdash", "grind", "grindtrick", "grindtrickboost", "grindcorner"
        };

        /// <summary>Sets the mod loader's folders under the game folder.</summary>
        public GameHost(string gameFolder)
        {
            Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
            Paths.PluginPath = Path.Combine(gameFolder, "BepInEx", "plugins");
        }

        public GameObject PluginObject { get; private set; }
        public Player Player { get; private set; }
        public Camera Camera { get; private set; }

        /// <summary>Creates the plugin as the mod loader does, so its Awake runs.</summary>
        public Plugin.Plugin LoadPlugin()
        {
            PluginObject = new GameObject("BepInEx_Manager");
            return PluginObject.AddComponent<Plugin.Plugin>();
        }

        /// <summary>Destroying the plugin's GameObject runs its OnDestroy.</summary>
        public void UnloadPlugin() => UnityEngine.Object.Destroy(PluginObject);

        /// <summary>
        /// A world handler whose current player wears a character visual, and a main camera beside
        /// the player, following it and looking at it from ten units off.
        /// </summary>
        public void BuildWorld()
        {
            new GameObject("WorldHandler").AddComponent<WorldHandler>();
            var playerObject = new GameObject("Player");
            Player = playerObject.AddComponent<Player>();
            Player.characterVisual = MakeVisual(playerObject.transform);
            WorldHandler.instance.SetCurrentPlayer(Player);

            GameObject cameraObject = Child(playerObject.transform, "Main Camera");
            cameraObject.tag = "MainCamera";
            cameraObject.transform.SetPositionAndRotation(new Vector3(10f, 1f, 0f), Quaternion.Euler(0f, -90f, 0f));
            Camera = cameraObject.AddComponent<Camera>();
        }

        /// <summary>
        /// The character's skinned body with a textured material, a boost pack under
        /// jetpackPos/jetpack/boostPos/boost, and a skateboard prop.
        /// </summary>
        public static CharacterVisual MakeVisual(Transform player)
        {
            GameObject visualObject = Child(player, "CharacterVisual");
            var visual = visualObject.AddComponent<CharacterVisual>();
            visual.root = Child(visualObject.transform, "root").transform;
            visual.mainRenderer = AddRenderer<SkinnedMeshRenderer>(Child(visual.root, "body"));
            Transform boostPack = visual.root;
            foreach (string name in new[] { "jetpackPos", "jetpack", "boostPos", "boost" })
                boostPack = Child(boostPack, name).transform;
            AddRenderer<SkinnedMeshRenderer>(boostPack.gameObject);
            visual.moveStyle = MoveStyle.SKATEBOARD;
            visual.moveStyleProps = new PlayerMoveStyleProps { skateboard = Child(visualObject.transform, "skateboard") };
            AddRenderer<MeshRenderer>(visual.moveStyleProps.skateboard);
            return visual;
        }

        private static GameObject Child(Transform parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            return child;
        }

        private static T AddRenderer<T>(GameObject gameObject) where T : Renderer, new()
        {
            var mesh = new Mesh { name = gameObject.name };
            mesh.vertices = new[] { new Vector3(-0.3f, 0f, -0.3f), new Vector3(0.3f, 1.8f, 0.3f) };
            T renderer = gameObject.AddComponent<T>();
            if (renderer is SkinnedMeshRenderer skinned)
                skinned.sharedMesh = mesh;
            else
                gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var material = new Material(Shader.Find("Standard")) { name = gameObject.name };
            material.mainTexture = new Texture2D(64, 64) { name = gameObject.name + " texture" };
            renderer.sharedMaterials = new[] { material };
            return renderer;
        }

        /// <summary>Plays a state for a time and gives how many afterimages were spawned in it.</summary>
        public int Play(string state, float seconds)
        {
            var seen = new HashSet<GameObject>(Afterimages());
            int spawned = 0;
            double frames = Math.Round(seconds / FrameTime);
            for (int frame = 0; frame < frames; frame++)
            {
                Frame(state);
                spawned += Afterimages().Count(seen.Add);
            }
            return spawned;
        }

        /// <summary>
        /// One frame: the player's game fields are set for the state, it moves at the state's
        /// speed, the game updates it, then the engine runs the frame's coroutines.
        /// </summary>
        public void Frame(string state)
        {
            if (!States.Contains(state))
                throw new ArgumentException($"unknown state '{state}'");

            bool boosted = state.EndsWith("boost");
            Player.boosting = boosted;
            Player.ability =
                state.StartsWith("trick") ? new GroundTrickAbility { boostTrick = boosted } :
                state.StartsWith("airtrick") ? new AirTrickAbility { trickType = boosted ? AirTrickAbility.TrickType.BOOST_TRICK : AirTrickAbility.TrickType.REGULAR_TRICK } :
                state.StartsWith("slide") ? new SlideAbility { slopeSlide = state == "slideslope", superSlide = state == "slidesuper" } :
                state == "airdash" ? new AirDashAbility() :
                state.StartsWith("grind") ? new GrindAbility { trickTimer = state.StartsWith("grindtrick") ? 0.5f : 0f, curTrickBoost = boosted, cornering = state == "grindcorner" } :
                (Ability)null;

            float speed = state == "none" || state == "static" ? 0f : state == "speed" || boosted ? 40f : 12f;
            Player.transform.position += Vector3.forward * (speed * FrameTime);
            Player.UpdatePlayer();
            MonoBehaviour.Step(FrameTime);
        }

        /// <summary>The afterimages alive now, read off the live objects.</summary>
        public static GameObject[] Afterimages()
            => UnityEngine.Object.FindObjectsOfType<GameObject>().Where(o => o.name == "afterimage").ToArray();

        /// <summary>The materials of one afterimage's copies.</summary>
        public static Material[] Materials(GameObject afterimage)
            => afterimage.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).ToArray();
    }
}
