// Stand-in for the Unity engine, written for this project: renderers, meshes, shaders, materials,
// textures, sprites, PNG size reading and particle systems. Nothing is drawn; the data is kept.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        private Material[] m_Materials = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material sharedMaterial
        {
            get { return m_Materials.Length == 0 ? null : m_Materials[0]; }
            set { m_Materials = new[] { value }; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class LODGroup : Component
    {
        public bool enabled = true;
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector2[] m_Uv = new Vector2[0];
        private int[] m_Triangles = new int[0];
        public Bounds bounds;

        /// <summary>Setting the vertices recomputes the bounds.</summary>
        public Vector3[] vertices { get { return m_Vertices; } set { m_Vertices = value; RecalculateBounds(); } }
        /// <summary>
        /// These getters hand out the stored arrays, so writing into them changes the mesh, where
        /// Unity's mesh getters return copies.
        /// </summary>
        public Vector3[] normals { get { return m_Normals; } set { m_Normals = value; } }
        public Vector2[] uv { get { return m_Uv; } set { m_Uv = value; } }

        public int[] triangles
        {
            get { return m_Triangles; }
            set
            {
                // An index outside the vertex range throws here, where Unity logs an error and
                // does not take the triangles.
                foreach (int i in value)
                    if (i < 0 || i >= m_Vertices.Length) throw new ArgumentException("A triangle index is out of the vertex range.");
                m_Triangles = value;
            }
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>
        /// This is empty here, where Unity computes the mesh's tangents from its normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }
    }

    public class Shader : Object
    {
        private readonly HashSet<string> properties;

        /// <summary>A shader that declares the given properties.</summary>
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
        }

        internal bool Declares(string property) { return properties.Contains(property); }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values;
        private readonly HashSet<string> keywords;
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
            values = new Dictionary<string, object>();
            keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public bool HasProperty(string property) { return (object)shader != null && shader.Declares(property); }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }

        public void SetTexture(string property, Texture value) { values[property] = value; }
        public Texture GetTexture(string property) { object v; return values.TryGetValue(property, out v) ? v as Texture : null; }
        public void SetFloat(string property, float value) { values[property] = value; }
        public void SetColor(string property, Color value) { values[property] = value; }
        public Color GetColor(string property) { return values.ContainsKey(property) ? (Color)values[property] : Color.white; }
        public void SetTextureScale(string property, Vector2 value) { values[property + "_ST.scale"] = value; }
        public void SetTextureOffset(string property, Vector2 value) { values[property + "_ST.offset"] = value; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        public int anisoLevel = 1;
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        private readonly TextureFormat format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored and no mip levels are kept, where Unity builds them when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.format = format;
            Resize(width, height);
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("The pixel count does not match the texture's size.");
            pixels = (Color[])colors.Clone();
            // The 8-bit formats hold each channel between 0 and 1; the half-float format keeps it as given.
            if (format == TextureFormat.RGBAHalf) return;
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color(Mathf.Clamp01(pixels[i].r), Mathf.Clamp01(pixels[i].g), Mathf.Clamp01(pixels[i].b), Mathf.Clamp01(pixels[i].a));
        }

        public Color[] GetPixels() { return (Color[])pixels.Clone(); }

        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // The stub drops rect, pivot and pixelsPerUnit, which Unity's sprite keeps and reports
            // back.
            return new Sprite { texture = texture };
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>
        /// Takes the PNG's size from its header (the pixels stay blank); false for anything that
        /// is not a PNG.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Unity also decodes JPG data and fills the pixels; markNonReadable has no effect
            // here.
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < PngSignature.Length; i++)
                if (data[i] != PngSignature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }
    }

    public class ParticleSystem : Component
    {
        private MinMaxCurve m_StartDelay;
        private ParticleSystemScalingMode m_ScalingMode = ParticleSystemScalingMode.Local;

        public MainModule main { get { return new MainModule(this); } }

        /// <summary>Writing the module's fields changes the system.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) { this.system = system; }

            public MinMaxCurve startDelay { get { return system.m_StartDelay; } set { system.m_StartDelay = value; } }
            public ParticleSystemScalingMode scalingMode { get { return system.m_ScalingMode; } set { system.m_ScalingMode = value; } }
        }

        public struct MinMaxCurve
        {
            private ParticleSystemCurveMode m_Mode;
            private float m_ConstantMin;
            private float m_ConstantMax;

            public MinMaxCurve(float constant)
            {
                m_Mode = ParticleSystemCurveMode.Constant;
                m_ConstantMin = 0f;
                m_ConstantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                m_Mode = ParticleSystemCurveMode.TwoConstants;
                m_ConstantMin = min;
                m_ConstantMax = max;
            }

            public ParticleSystemCurveMode mode { get { return m_Mode; } }
            public float constant { get { return m_ConstantMax; } }
            public float constantMin { get { return m_ConstantMin; } }
            public float constantMax { get { return m_ConstantMax; } }

            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }
    }

    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17 }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}
