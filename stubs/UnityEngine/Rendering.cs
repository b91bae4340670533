// Stand-in for the engine's (UnityEngine) rendering, kept as data: meshes, renderers, shaders,
// materials and textures hold what is set on them; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum GraphicsDeviceType { Null, Direct3D11, Vulkan, OpenGLCore }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public sealed class Mesh : Object
    {
        /// <summary>
        /// These arrays are public fields here, so a caller that reads one holds the same array
        /// that later edits change; Unity's mesh properties return copies, and changes take effect
        /// only once the array is assigned back.
        /// </summary>
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0], uv2 = new Vector2[0];
        public Color[] colors = new Color[0];
        private readonly List<int[]> subMeshes = new List<int[]> { new int[0] };
        public bool isReadable = true;
        /// <summary>
        /// bounds changes only through RecalculateBounds in this stub; Unity recalculates them when
        /// triangles are assigned.
        /// </summary>
        public Bounds bounds;
        public int vertexCount => vertices.Length;
        public int subMeshCount { get => subMeshes.Count; set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); if (subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value); } }
        public int[] triangles { get => subMeshes.SelectMany(s => s).ToArray(); set { subMeshCount = 1; subMeshes[0] = value.ToArray(); } }
        public void SetVertices(List<Vector3> values) => vertices = values.ToArray();
        public void SetNormals(List<Vector3> values) => normals = values.ToArray();
        public void SetColors(List<Color> values) => colors = values.ToArray();
        public void SetUVs(int channel, List<Vector2> values) { if (channel == 0) uv = values.ToArray(); else uv2 = values.ToArray(); }
        public void SetTriangles(List<int> values, int submesh) => subMeshes[submesh] = values.ToArray();
        public void SetTriangles(int[] values, int submesh) => subMeshes[submesh] = values.ToArray();
        public int[] GetTriangles(int submesh) => subMeshes[submesh].ToArray();
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            bounds = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) bounds.Encapsulate(v);
        }
        // Tangents only feed the renderer's normal mapping, which the stand-in does not draw.
        public void RecalculateTangents() { }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];
        public bool useWorldSpace = true, loop;
        public float startWidth, endWidth;
        public Color startColor, endColor;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, string[]> known = new Dictionary<string, string[]>
        {
            ["Custom/Piece"] = new[] { "_Color", "_MainTex", "_BumpMap", "_BumpScale", "_Glossiness", "_Metallic", "_MetallicTex", "_MetallicAlphaGloss", "_EmissionColor", "_EmissionMap", "_NoiseTex", "_MossAlpha", "_TriplanarMap", "_ValueNoiseVertex", "_Cull" },
            ["Standard"] = new[] { "_Color", "_MainTex", "_BumpMap", "_BumpScale", "_Glossiness", "_Metallic", "_EmissionColor", "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
            ["Hidden/Internal-Colored"] = new[] { "_Color", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite" },
        };
        internal string[] properties;
        /// <summary>
        /// Only the four names listed above resolve here; any other shader name gives null, even
        /// one that Unity ships.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!loaded.TryGetValue(name, out Shader shader) && known.TryGetValue(name, out string[] properties))
                loaded[name] = shader = new Shader { name = name, properties = properties };
            return shader;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public int renderQueue = -1;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; renderQueue = source.renderQueue; values = new Dictionary<string, object>(source.values); keywords = new HashSet<string>(source.keywords); }
        public bool HasProperty(string name) => shader && shader.properties.Contains(name);
        private T Get<T>(string key, T fallback) => values.TryGetValue(key, out object v) ? (T)v : fallback;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Vector2 GetTextureScale(string name) => Get(name + "_ST.scale", Vector2.one);
        public void SetTextureScale(string name, Vector2 value) => values[name + "_ST.scale"] = value;
        public Vector2 GetTextureOffset(string name) => Get(name + "_ST.offset", Vector2.zero);
        public void SetTextureOffset(string name, Vector2 value) => values[name + "_ST.offset"] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public enum TextureFormat { RGBA32, ARGB32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum ColorSpace { Gamma, Linear }

    public class Texture : Object
    {
        internal Color32[] pixels;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int anisoLevel;
    }

    /// <summary>Pixels are rows from the bottom up, as the engine keeps them.</summary>
    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// format, mipChain and linear are ignored; the pixels are always plain Color32 values,
        /// which Unity's constructor would not guarantee.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
        { this.width = width; this.height = height; pixels = new Color32[width * height]; }
        public void SetPixels32(Color32[] colors) => pixels = colors.ToArray();
        public Color32[] GetPixels32() => pixels.ToArray();
        // Mipmaps and the upload to the device are not modelled; the pixels are already the texture.
        public void Apply() { }
        /// <summary>Copies a block of the active render texture into this one.</summary>
        public void ReadPixels(Rect source, int x, int y)
        {
            // This stub throws when no render texture is active; Unity then reads from the screen.
            RenderTexture from = RenderTexture.active ?? throw new InvalidOperationException("No active render texture");
            for (int row = 0; row < (int)source.height; row++)
                for (int column = 0; column < (int)source.width; column++)
                    pixels[(y + row) * width + x + column] = from.pixels[((int)source.y + row) * from.width + (int)source.x + column];
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;
        private RenderTexture(int width, int height) { this.width = width; this.height = height; pixels = new Color32[width * height]; }
        /// <summary>
        /// Each call makes a new texture and ignores depth, format and readWrite; Unity may hand
        /// back a pooled one, and its release returns the texture to that pool rather than
        /// destroying it.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture texture) => DestroyImmediate(texture);
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture destination)
        {
            if (source.width != destination.width || source.height != destination.height) throw new NotSupportedException("The stand-in blits between equal sizes only");
            Array.Copy(source.pixels, destination.pixels, source.pixels.Length);
        }
    }

    public static class GL { public static bool sRGBWrite; }
    public static class QualitySettings { public static ColorSpace activeColorSpace = ColorSpace.Linear; }
    // A real device by default; set Null to run as a headless build does.
    public static class SystemInfo { public static GraphicsDeviceType graphicsDeviceType = GraphicsDeviceType.Vulkan; }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        // Drawing a sprite is the renderer's part; the stand-in keeps only the texture it shows.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, name = texture.name };
    }
}
