/*
 * Binds the plugin's general options and one group of settings for each of fifteen movement states
 * to the BepInEx config file. Each state also keeps a ready-built afterimage style. The
 * constructor first makes sure the plugin's config subfolder exists, then binds the global
 * entries, then builds each MovementStateConfig. Each MovementStateConfig resolves its shader and
 * gradient texture straight away, and again whenever one of its own entries changes. Plugin.Awake
 * initializes ShaderManager before constructing this, so shader names can resolve against loaded
 * bundles.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace Plugin
{
    public class Config
    {
        public ConfigEntry<float> SpeedThreshold { get; }
        public ConfigEntry<bool> FixPersistentAfterimages { get; }
        public ConfigEntry<bool> CaptureMoveStyleMeshes { get; }
        public ConfigEntry<bool> CullOffscreenAfterimages { get; }
        public ConfigEntry<int> MaxAfterimages { get; }

        /// <summary>
        /// One entry group per movement state. The last constructor argument is the state's default
        /// Priority, and only the four boost variants are enabled by default.
        /// </summary>
        public MovementStateConfig staticaf, speed, boost, trick, boosttrick,
            airtrick, airboosttrick, slidenormal, slideslope, slidesuper,
            airDash, grindnormal, grindtrick, grindboosttrick, grindcorner;

        /// <summary>
        /// A fixed subfolder under BepInEx's config path. ShaderManager scans it first for shader
        /// bundles.
        /// </summary>
        public static string ConfigDirectory => Path.Combine(Paths.ConfigPath, "modauthor.bradanor");

        public Config(ConfigFile config)
        {
            // Runs before anything else so the folder exists for later bundle scans. ShaderManager
            // skips folders that don't exist, so a scan made before this call passes over it.
            EnsureConfigDirectory();

            const string AfterimagesSection = "Afterimages";
            const string OptimizationSection  = "Optimization";

            // This section string is the same one MovementStateConfig builds for the "Speed"
            // state, so this key sits among that state's entries in the file.
            SpeedThreshold = config.Bind(
                "Afterimage: Speed",
                "ActivationSpeed",
                32f,
                "Minimum speed (world units/s) for the Speed state");

            FixPersistentAfterimages = config.Bind(
                AfterimagesSection,
                "FixPersistentAfterimages",
                true,
                "Keep afterimages expiring when their source character visual is destroyed");

            CaptureMoveStyleMeshes = config.Bind(
                AfterimagesSection,
                "CaptureMoveStyleMeshes",
                false,
                "Include enabled movestyle prop renderers in afterimages");

            CullOffscreenAfterimages = config.Bind(
                OptimizationSection,
                "CullOffscreenAfterimages",
                false,
                "Destroy afterimages outside the main camera view");

            // The AcceptableValueRange makes BepInEx hold the value between 1 and 10000.
            MaxAfterimages = config.Bind(
                OptimizationSection,
                "MaxAfterimages",
                500,
                new ConfigDescription(
                    "Maximum number of active afterimages; the oldest are removed first.",
                    new AcceptableValueRange<int>(1, 10000)));

            // The arguments after the name are: enabled, shader name, interval, lifetime, fade
            // speed and priority. For example, Speed spawns every 0.045 s against 0.07 s for most
            // states, and boost states last 0.65 to 0.7 s instead of 0.55 s.
            staticaf = new MovementStateConfig(config, "Static", false, "Afterimage/Default", 0.07f, 0.55f, 1.0f, 0);
            speed = new MovementStateConfig(config, "Speed", false, "Afterimage/Default", 0.045f, 0.55f, 1.0f, 1);
            boost = new MovementStateConfig(config, "Boost", true, "Afterimage/Default", 0.07f, 0.7f, 1.0f, 1);
            trick = new MovementStateConfig(config, "Trick", false, "Afterimage/Default", 0.07f, 0.55f, 1.0f, 3);
            boosttrick = new MovementStateConfig(config, "Trick (Boost)", true, "Afterimage/Default", 0.07f, 0.65f, 1.0f, 4);
            airtrick = new MovementStateConfig(config, "Air Trick", false, "Afterimage/Default", 0.07f, 0.55f, 1.0f, 3);
            airboosttrick = new MovementStateConfig(config, "Air Trick (Boost)", true, "Afterimage/Default", 0.07f, 0.65f, 1.0f, 4);
            slidenormal = new MovementStateConfig(config, "Slide (Normal)", false, "Afterimage/Default", 0.07f, 0.55f, 1.0f, 2);
            slideslope = new MovementStateConfig(config, "Slide (Slope)", false, "Afterimage/Default", 0.07f, 0.55f, 1.0f, 2);
            slidesuper = new MovementStateConfig(config, "Slide (Super)", false, "Afterimage/Default", 0.07f, 0.55f, 1.0f, 2);
            airDash = new MovementStateConfig(config, "Air Dash", false, "Afterimage/Default", 0.07f, 0.55f, 1.0f, 5);
            grindnormal = new MovementStateConfig(config, "Grind (Normal)", false, "Afterimage/Default", 0.07f, 0.55f, 1.0f, 6);
            grindtrick = new MovementStateConfig(config, "Grind Trick", false, "Afterimage/Default", 0.07f, 0.55f, 1.0f, 7);
            grindboosttrick = new MovementStateConfig(config, "Grind Trick (Boost)", true, "Afterimage/Default", 0.07f, 0.65f, 1.0f, 8);
            grindcorner = new MovementStateConfig(config, "Grind Corner", false, "Afterimage/Default", 0.07f, 0.55f, 1.0f, 9);
        }
        private static void EnsureConfigDirectory()
        {
            Directory.CreateDirectory(ConfigDirectory);
        }

        /// <summary>
        /// Binds the seven entries of one "Afterimage: &lt;name&gt;" section and caches an
        /// AfterimageStyle built from them. Readers use CurrentData instead of resolving shaders
        /// and textures each time.
        /// </summary>
        public class MovementStateConfig
        {
            public ConfigEntry<bool> Enabled { get; }
            public ConfigEntry<string> ShaderName { get; }
            public ConfigEntry<string> GradientTextureFile { get; }
            public ConfigEntry<float> FadeSpeed { get; }
            public ConfigEntry<float> Interval { get; }
            public ConfigEntry<float> Lifetime { get; }
            public ConfigEntry<int> Priority { get; }
            /// <summary>
            /// Replaced as a whole on each refresh rather than changed in place.
            /// </summary>
            public AfterimageManager.AfterimageStyle CurrentData { get; private set; }
            public MovementStateConfig(
                ConfigFile config,
                string name,
                bool enabled,
                string shaderName,
                float interval,
                float lifetime,
                float fadeSpeed,
                int priority)
            {
                string sectionName = $"Afterimage: {name}";

                Enabled = config.Bind(sectionName, "Enabled", enabled,
                    "Enable this state");
                ShaderName = config.Bind(sectionName, "ShaderName", shaderName,
                    "ShaderLab name from a .shaderbundle, or a built-in Unity shader. No afterimages appear if it isn't found.");
                GradientTextureFile = config.Bind(sectionName, "GradientTextureFile", "Default.png",
                    "Texture file for the shader. Searches the config folder, then the plugin's gradients folder. Leave blank for none.");
                FadeSpeed = config.Bind(sectionName, "FadeSpeed", fadeSpeed,
                    "Fade curve exponent. Former presets: Linear = 1, Smooth = 2, FastStart = 4, SlowStart = 0.5. Higher values fade faster at first; lower values fade slower.");
                Interval = config.Bind(sectionName, "Interval", interval,
                    "Time between afterimages");
                Lifetime = config.Bind(sectionName, "Lifetime", lifetime,
                    "Afterimage lifetime");
                Priority = config.Bind(sectionName, "Priority", priority,
                    "Higher values take precedence");

                // Built once up front so CurrentData is set from construction on. If the shader
                // name can't be resolved, the style carries a null shader.
                UpdateCurrentData();

                ConfigEntryBase[] entries = new ConfigEntryBase[] { Enabled, ShaderName, GradientTextureFile, FadeSpeed, Interval, Lifetime, Priority };
                foreach (ConfigEntryBase entry in entries)
                {
                    // The handler hangs on the whole config file, so it fires for every setting
                    // change. The equality test limits refreshes to this state's own entries, and
                    // each lambda captures its own loop variable.
                    entry.ConfigFile.SettingChanged += (_, e) =>
                    {
                        if (e.ChangedSetting == entry)
                        {
                            UpdateCurrentData();
                        }
                    };
                }
            }

            internal void UpdateCurrentData()
            {
                // Both lookups run on every refresh, so editing any entry, even Priority, resolves
                // the shader again. A bundle added since startup can then be found, because
                // GetShader rescans on a miss.
                var shader = ShaderManager.GetShader(ShaderName.Value);
                var gradient = TextureManager.GetTexture(GradientTextureFile.Value);

                // FadeSpeed has a floor of 0.01, so a configured 0 or a negative exponent becomes
                // 0.01.
                CurrentData = new AfterimageManager.AfterimageStyle(
                    shader,
                    gradient,
                    Interval.Value,
                    Lifetime.Value,
                    Math.Max(.01f, FadeSpeed.Value),
                    Priority.Value,
                    0L);
            }
        }
    }
}
