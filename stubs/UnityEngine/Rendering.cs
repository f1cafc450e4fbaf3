// Stand-in for the Unity engine's rendering side (UnityEngine.CoreModule, ImageConversionModule):
// meshes, renderers, materials, textures, the camera and its frustum, and the log. Nothing is
// drawn. Only the members that the plugin, its host and the other stand-ins call. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] points = new Vector3[0];

        public int subMeshCount { get; set; } = 1;
        public Bounds bounds { get; private set; }

        /// <summary>Setting the vertices recalculates the bounds.</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])points.Clone();
            set
            {
                points = (Vector3[])value.Clone();
                var box = new Bounds();
                for (int i = 0; i < points.Length; i++)
                {
                    if (i == 0)
                        box = new Bounds(points[0], Vector3.zero);
                    box.Encapsulate(new Bounds(points[i], Vector3.zero));
                }
                bounds = box;
            }
        }

        public void Clear()
        {
            vertices = new Vector3[0];
        }

        protected override Object Clone() => new Mesh { vertices = vertices, subMeshCount = subMeshCount };
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];

        /// <summary>The mesh's bounds, scaled and moved by the transform (rotation is left out).</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = Mesh;
                if (mesh == null)
                    return new Bounds(transform.position, Vector3.zero);
                Vector3 scale = transform.lossyScale;
                Vector3 size = Vector3.Scale(mesh.bounds.size, new Vector3(Math.Abs(scale.x), Math.Abs(scale.y), Math.Abs(scale.z)));
                return new Bounds(transform.position + Vector3.Scale(mesh.bounds.center, scale), size);
            }
        }

        protected virtual Mesh Mesh => null;
    }

    public class MeshRenderer : Renderer
    {
        protected override Mesh Mesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        protected override Mesh Mesh => sharedMesh;

        /// <summary>There is no skinning here, so the baked pose is the shared mesh itself.</summary>
        public void BakeMesh(Mesh mesh)
        {
            mesh.vertices = sharedMesh.vertices;
            mesh.subMeshCount = sharedMesh.subMeshCount;
        }
    }

    /// <summary>A property store. Colours and vectors share one store, as they do in Unity.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Vector4> scaleOffsets = new Dictionary<string, Vector4>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }

        public Shader shader { get; }

        public bool HasProperty(string name) => shader != null && shader.FindPropertyIndex(name) >= 0;

        public void SetFloat(string name, float value) => floats[name] = value;
        /// <summary>
        /// An unset name reads as 0, and GetVector and GetTexture likewise give default and null,
        /// because this material never takes its shader's defaults. A new Unity material starts
        /// with every shader property at its declared default value.
        /// </summary>
        public float GetFloat(string name) => floats.TryGetValue(name, out float value) ? value : 0f;
        public void SetColor(string name, Color value) => vectors[name] = value;
        public Color GetColor(string name) => GetVector(name);
        public void SetVector(string name, Vector4 value) => vectors[name] = value;
        public Vector4 GetVector(string name) => vectors.TryGetValue(name, out Vector4 value) ? value : default;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture value) ? value : null;

        public void SetTextureScale(string name, Vector2 value)
        {
            Vector4 st = GetScaleOffset(name);
            scaleOffsets[name] = new Vector4(value.x, value.y, st.z, st.w);
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            Vector4 st = GetScaleOffset(name);
            scaleOffsets[name] = new Vector4(st.x, st.y, value.x, value.y);
        }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale => new Vector2(GetScaleOffset("_MainTex").x, GetScaleOffset("_MainTex").y);
        public Vector2 mainTextureOffset => new Vector2(GetScaleOffset("_MainTex").z, GetScaleOffset("_MainTex").w);

        private Vector4 GetScaleOffset(string name)
            => scaleOffsets.TryGetValue(name, out Vector4 st) ? st : new Vector4(1f, 1f, 0f, 0f);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Takes the size from a PNG's header; any other bytes give false.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Unity's LoadImage also decodes JPG data, which gives false here. On success only the
            // width and height change, since this texture keeps no pixels.
            if (data == null || data.Length < 24)
                return false;
            for (int i = 0; i < PngSignature.Length; i++)
                if (data[i] != PngSignature[i])
                    return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
                return false;

            tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
            return true;
        }

        private static int BigEndian(byte[] data, int at)
            => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
    }

    public static class ColorUtility
    {
        /// <summary>Reads #RGB, #RGBA, #RRGGBB and #RRGGBBAA; alpha defaults to 1.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            // A string without '#' gives false here, while Unity also accepts a fixed set of
            // colour names such as "red".
            if (htmlString == null || !htmlString.StartsWith("#"))
                return false;

            string hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                var doubled = new char[hex.Length * 2];
                for (int i = 0; i < hex.Length; i++)
                    doubled[2 * i] = doubled[2 * i + 1] = hex[i];
                hex = new string(doubled);
            }
            if (hex.Length == 6)
                hex += "FF";
            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgba))
                return false;

            color = new Color((rgba >> 24) / 255f, (rgba >> 16 & 0xFF) / 255f, (rgba >> 8 & 0xFF) / 255f, (rgba & 0xFF) / 255f);
            return true;
        }

        public static string ToHtmlStringRGBA(Color color)
            => $"{Channel(color.r):X2}{Channel(color.g):X2}{Channel(color.b):X2}{Channel(color.a):X2}";

        private static int Channel(float value) => (int)Math.Round(Mathf.Clamp01(value) * 255f);
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// The aspect stays a fixed 16:9 until set, whereas Unity's camera derives it from the
        /// screen or its target texture unless it is set.
        /// </summary>
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

        /// <summary>The first enabled, active camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsOfType<Camera>())
                    if (camera.enabled && camera.gameObject.activeInHierarchy && camera.gameObject.tag == "MainCamera")
                        return camera;
                return null;
            }
        }
    }

    public static class GeometryUtility
    {
        /// <summary>Left, right, bottom, top, near and far, with normals pointing inward.</summary>
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Transform t = camera.transform;
            Vector3 position = t.position;
            Vector3 forward = t.rotation * Vector3.forward;
            Vector3 up = t.rotation * Vector3.up;
            Vector3 right = t.rotation * Vector3.right;
            double halfV = camera.fieldOfView * Mathf.Deg2Rad / 2.0;
            double halfH = Math.Atan(Math.Tan(halfV) * camera.aspect);
            float cosH = (float)Math.Cos(halfH), sinH = (float)Math.Sin(halfH);
            float cosV = (float)Math.Cos(halfV), sinV = (float)Math.Sin(halfV);

            planes[0] = new Plane(right * cosH + forward * sinH, position);
            planes[1] = new Plane(-right * cosH + forward * sinH, position);
            planes[2] = new Plane(up * cosV + forward * sinV, position);
            planes[3] = new Plane(-up * cosV + forward * sinV, position);
            planes[4] = new Plane(forward, position + forward * camera.nearClipPlane);
            planes[5] = new Plane(-forward, position + forward * camera.farClipPlane);
        }
    }

    /// <summary>Writes to standard output.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }
}
