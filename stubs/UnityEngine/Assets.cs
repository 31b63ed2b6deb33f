// Stand-in for the engine's assets (UnityEngine): meshes, shaders, materials, textures, render textures and sprites, holding real data; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        // Arrays are only ever replaced, never changed in place, so a copy handed out or kept elsewhere never changes under anyone.
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private int[] _triangles = new int[0];

        public int vertexCount => _vertices.Length;
        public Bounds bounds { get; set; }

        /// <summary>A new vertex count resizes the other vertex channels.</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                if (_normals.Length > 0) _normals = Resized(_normals, value.Length);
                if (_uv.Length > 0) _uv = Resized(_uv, value.Length);
                _vertices = (Vector3[])value.Clone();
            }
        }

        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value.Clone(); }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();

        /// <summary>The stand-in keeps one submesh; the bounds are recalculated, as the engine does by default.</summary>
        public void SetTriangles(List<int> triangles, int submesh)
        {
            _triangles = triangles.ToArray();
            RecalculateBounds();
        }

        /// <summary>
        /// Each vertex gets the normalised sum of the face normals of the triangles that use it, each weighted by the
        /// triangle's area. A face of (a, b, c) points along (b - a) × (c - a): the engine is left-handed with clockwise
        /// fronts, so (0,0,0), (0,1,0), (1,0,0) faces -z. Vertices are not merged by position, and an unused vertex gets zero.
        /// </summary>
        public void RecalculateNormals()
        {
            var sum = new double[_vertices.Length, 3];
            for (int t = 0; t + 2 < _triangles.Length; t += 3)
            {
                Vector3 a = _vertices[_triangles[t]], b = _vertices[_triangles[t + 1]], c = _vertices[_triangles[t + 2]];
                // The cross product's length is twice the area, which is the weight.
                Vector3 face = Vector3.Cross(b - a, c - a);
                for (int k = 0; k < 3; k++)
                {
                    int v = _triangles[t + k];
                    sum[v, 0] += face.x; sum[v, 1] += face.y; sum[v, 2] += face.z;
                }
            }
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i < n.Length; i++)
            {
                double len = Math.Sqrt(sum[i, 0] * sum[i, 0] + sum[i, 1] * sum[i, 1] + sum[i, 2] * sum[i, 2]);
                n[i] = len > 0 ? new Vector3((float)(sum[i, 0] / len), (float)(sum[i, 1] / len), (float)(sum[i, 2] / len)) : Vector3.zero;
            }
            _normals = n;
        }

        /// <summary>The box around every vertex, used or not; an empty mesh gets a zero box.</summary>
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            for (int i = 1; i < _vertices.Length; i++) b.Encapsulate(_vertices[i]);
            bounds = b;
        }

        /// <summary>Only a hint to the engine about frequent updates.</summary>
        public void MarkDynamic() { }

        private static T[] Resized<T>(T[] a, int length) { var r = new T[length]; Array.Copy(a, r, Math.Min(a.Length, length)); return r; }
    }

    public sealed class Shader : Object
    {
        private static readonly string[] StandardProperties =
        {
            "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_SmoothnessTextureChannel", "_Metallic", "_MetallicGlossMap",
            "_SpecularHighlights", "_GlossyReflections", "_BumpScale", "_BumpMap", "_Parallax", "_ParallaxMap", "_OcclusionStrength", "_OcclusionMap",
            "_EmissionColor", "_EmissionMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMapScale", "_DetailNormalMap", "_UVSec", "_Mode",
            "_SrcBlend", "_DstBlend", "_ZWrite",
        };
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["Standard"] = StandardProperties,
            ["Standard TwoSided"] = StandardProperties,
        };
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();

        private readonly HashSet<string> _properties;

        private Shader(string shaderName, IEnumerable<string> properties) { name = shaderName; _properties = new HashSet<string>(properties); }

        /// <summary>The one shader of that name, made on first use; null for a name the stand-in does not know.</summary>
        public static Shader Find(string name)
        {
            if (!Known.TryGetValue(name, out string[] properties)) return null;
            if (Found.TryGetValue(name, out Shader s) && s) return s;
            return Found[name] = new Shader(name, properties);
        }

        internal bool HasProperty(string propertyName) => _properties.Contains(propertyName);
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0 }

    public class Material : Object
    {
        private string[] _keywords = new string[0];
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();

        public Material(Shader shader) => this.shader = shader;

        /// <summary>A copy of the shader, name, keywords, every kept property and the GI flags.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _keywords = (string[])source._keywords.Clone();
            _floats = new Dictionary<string, float>(source._floats);
            _colors = new Dictionary<string, Color>(source._colors);
            _textures = new Dictionary<string, Texture>(source._textures);
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.None;

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public bool HasProperty(string name) => shader && shader.HasProperty(name);

        public string[] shaderKeywords => (string[])_keywords.Clone();
        public void EnableKeyword(string keyword) { if (!IsKeywordEnabled(keyword)) _keywords = _keywords.Append(keyword).ToArray(); }
        public bool IsKeywordEnabled(string keyword) => Array.IndexOf(_keywords, keyword) >= 0;

        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out float f) ? f : 0f;
        public void SetColor(string name, Color value) => _colors[name] = value;
        /// <summary>An unset _Color is white, any other unset colour black.</summary>
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : name == "_Color" ? Color.white : Color.black;
        /// <summary>Null clears the slot.</summary>
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out Texture t) && t ? t : null;
        /// <summary>Tiling only matters when drawing, which this stand-in does not do.</summary>
        public void SetTextureScale(string name, Vector2 value) { }
        public void SetTextureOffset(string name, Vector2 value) { }
    }

    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB = 2 }

    public class Texture : Object
    {
        /// <summary>Row 0 is the bottom row; pixel (x, y) is at y * width + x.</summary>
        internal Color32[] pixels = new Color32[0];

        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
        public TextureWrapMode wrapModeU { get; set; } = TextureWrapMode.Repeat;
        public TextureWrapMode wrapModeV { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;

        internal void Allocate(int w, int h)
        {
            width = w; height = h;
            pixels = new Color32[w * h];
        }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_white;

        public Texture2D(int width, int height) => Allocate(width, height);
        /// <summary>The format and mip chain are not kept.</summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Allocate(width, height);

        /// <summary>One shared 4x4 white texture.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white) return s_white;
                s_white = new Texture2D(4, 4) { name = "UnityWhite" };
                for (int i = 0; i < s_white.pixels.Length; i++) s_white.pixels[i] = new Color32(255, 255, 255, 255);
                return s_white;
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException($"SetPixels32 needs {pixels.Length} pixels for {width}x{height}; {colors.Length} were given.");
            pixels = (Color32[])colors.Clone();
        }

        public Color[] GetPixels() => pixels.Select(c => (Color)c).ToArray();

        /// <summary>
        /// Copies the source rectangle (pixel units, from the bottom left) of the active render texture to (destX, destY)
        /// here; whatever falls outside either texture is skipped.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            int sx = (int)Math.Round(source.x), sy = (int)Math.Round(source.y);
            int w = (int)Math.Round(source.width), h = (int)Math.Round(source.height);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= rt.width || fy >= rt.height || tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    pixels[ty * width + tx] = rt.pixels[fy * rt.width + fx];
                }
        }

        /// <summary>There is nothing to upload; the pixels stay.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        /// <summary>The render target that ReadPixels reads from; Graphics.Blit makes its destination active.</summary>
        public static RenderTexture active { get; set; }

        /// <summary>The depth buffer is not kept.</summary>
        public RenderTexture(int width, int height, int depth) => Allocate(width, height);

        /// <summary>The depth buffer, format and colour space are not kept.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height, depthBuffer) { name = "TempBuffer" };

        /// <summary>The stand-in keeps no pool: the texture is destroyed.</summary>
        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into dest, nearest-neighbour when the sizes differ, and leaves dest active as the engine does.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            RenderTexture.active = dest;
            var p = new Color32[dest.width * dest.height];
            for (int y = 0; y < dest.height; y++)
            {
                int sy = Math.Min(source.height - 1, (int)((y + 0.5) * source.height / dest.height));
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = Math.Min(source.width - 1, (int)((x + 0.5) * source.width / dest.width));
                    p[y * dest.width + x] = source.pixels[sy * source.width + sx];
                }
            }
            dest.pixels = p;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>As in the engine, in pixels from the rect's bottom left corner (Create takes it normalised).</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        private Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }
}
