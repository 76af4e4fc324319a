// Stand-in for Unity's assets and built-in components (Texture2D, Sprite, Mesh, Material, Shader,
// renderers, ParticleSystem, Light, colliders, AudioSource, LODGroup): they hold their state and
// check their inputs as Unity does; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each class keeps its settings in plain fields or dictionaries. The particle modules are
    /// structs that write straight back to their system, and materials key every value by property
    /// name.
    /// </summary>
    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class Texture2D : Object
    {
        private byte[] data;
        private bool readable = true;
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            // The format and mipChain arguments are ignored, and storage is always four bytes per
            // pixel with no mip levels. Unity allocates a mip chain when mipChain is true, so raw
            // data sized for mips is rejected here.
            data = new byte[width * height * 4];
        }

        public void LoadRawTextureData(byte[] raw)
        {
            if (raw.Length != data.Length) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            Buffer.BlockCopy(raw, 0, data, 0, raw.Length);
        }

        public void SetPixels(Color[] colors)
        {
            if (!readable) throw new UnityException("Texture '" + name + "' is not readable.");
            // Any length other than width*height throws here, including a longer array, while
            // Unity only requires at least width*height.
            if (colors.Length != width * height) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++)
            {
                data[i * 4] = (byte)(Mathf.Clamp01(colors[i].r) * 255f);
                data[i * 4 + 1] = (byte)(Mathf.Clamp01(colors[i].g) * 255f);
                data[i * 4 + 2] = (byte)(Mathf.Clamp01(colors[i].b) * 255f);
                data[i * 4 + 3] = (byte)(Mathf.Clamp01(colors[i].a) * 255f);
            }
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (!readable) throw new UnityException("Texture '" + name + "' is not readable.");
            readable = !makeNoLongerReadable;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>Nothing is drawn, so only the texture is kept.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private int[] tris = new int[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; private set; }
        /// <summary>
        /// These arrays are stored and returned as given, unlike Unity, whose getters return
        /// copies. The vertex count is not checked against indexFormat, though Unity refuses a
        /// vertex count beyond the 16-bit range under UInt16.
        /// </summary>
        public Vector3[] vertices { get { return verts; } set { verts = value; } }

        public int[] triangles
        {
            get { return tris; }
            set
            {
                if (value.Length % 3 != 0 || Array.Exists(value, i => i < 0 || i >= verts.Length))
                    throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                tris = value;
            }
        }

        /// <summary>Each vertex gets the normalized sum of its triangles' face normals.</summary>
        public void RecalculateNormals()
        {
            Vector3[] sum = new Vector3[verts.Length];
            for (int i = 0; i < tris.Length; i += 3)
            {
                Vector3 face = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                for (int k = 0; k < 3; k++) sum[tris[i + k]] = sum[tris[i + k]] + face;
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            normals = sum;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (Vector3 v in verts)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) / 2f, max - min);
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> BuiltIn = new Dictionary<string, Shader>
        {
            { "Standard", new Shader("Standard", "_Color _MainTex _Cutoff _Glossiness _Metallic _BumpScale _BumpMap _Mode _SrcBlend _DstBlend _ZWrite") },
            { "Legacy Shaders/Diffuse", new Shader("Legacy Shaders/Diffuse", "_Color _MainTex") },
            { "Particles/Standard Unlit", new Shader("Particles/Standard Unlit", "_Color _MainTex _Mode _SrcBlend _DstBlend _ZWrite _Cull") },
        };
        internal readonly HashSet<string> properties;
        private Shader(string name, string properties) { this.name = name; this.properties = new HashSet<string>(properties.Split(' ')); }

        /// <summary>Only Unity's built-in names are known; any other name gives null.</summary>
        public static Shader Find(string name) => BuiltIn.TryGetValue(name, out Shader s) ? s : null;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        public Shader shader { get; }
        /// <summary>
        /// This reads back -1 until it is set, while Unity's getter returns the shader's own queue.
        /// </summary>
        public int renderQueue { get; set; } = -1;

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            values["_Color"] = Color.white;
        }

        public Color color { get { return (Color)values["_Color"]; } set { values["_Color"] = value; } }
        public Texture2D mainTexture { get { return GetTexture("_MainTex"); } set { values["_MainTex"] = value; } }
        public bool HasProperty(string property) => shader.properties.Contains(property);
        public void SetTexture(string property, Texture2D texture) => values[property] = texture;
        public Texture2D GetTexture(string property) => values.TryGetValue(property, out object t) ? t as Texture2D : null;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetInt(string property, int value) => values[property] = (float)value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get { return materials.Length > 0 ? materials[0] : null; } set { materials = new[] { value }; } }
        public Material[] sharedMaterials { get { return (Material[])materials.Clone(); } set { materials = (Material[])value.Clone(); } }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    /// <summary>
    /// The main and emission modules are views that write through to the system; Play and Stop
    /// set whether it plays. No particles are simulated, so Clear has nothing to remove.
    /// </summary>
    public sealed class ParticleSystem : Component
    {
        private bool loop = true, playOnAwake = true, emitting = true;
        private float rate = 10f;
        private ParticleSystemScalingMode scaling = ParticleSystemScalingMode.Local;
        /// <summary>
        /// Only Play and Stop change this. playOnAwake is stored but never starts the system,
        /// unlike Unity.
        /// </summary>
        public bool isPlaying { get; private set; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public struct MinMaxCurve
        {
            public float constantMax;
            public MinMaxCurve(float constant) { constantMax = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public bool loop { get { return s.loop; } set { s.loop = value; } }
            public bool playOnAwake { get { return s.playOnAwake; } set { s.playOnAwake = value; } }
            public ParticleSystemScalingMode scalingMode { get { return s.scaling; } set { s.scaling = value; } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get { return s.emitting; } set { s.emitting = value; } }
            public MinMaxCurve rateOverTime { get { return s.rate; } set { s.rate = value.constantMax; } }
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren = true) { foreach (ParticleSystem ps in Systems(withChildren)) ps.isPlaying = true; }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps.isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear(withChildren);
        }

        public void Clear(bool withChildren = true) { }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class AudioSource : Behaviour { }

    public sealed class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
