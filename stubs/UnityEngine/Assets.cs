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
        private int[][] _submeshes = { new int[0] };
        private Bounds _bounds;

        public int vertexCount => _vertices.Length;
        public Bounds bounds { get => _bounds; set => _bounds = value; }

        /// <summary>A new vertex count resizes the other vertex channels; it may not drop vertices the triangles still use.</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                if (value.Length != _vertices.Length)
                {
                    int used = _submeshes.SelectMany(t => t).DefaultIfEmpty(-1).Max();
                    if (used >= value.Length) throw new ArgumentException($"Mesh.vertices is too small: the triangles use vertex {used}, but only {value.Length} were given.");
                    if (_normals.Length > 0) _normals = Resized(_normals, value.Length);
                    if (_uv.Length > 0) _uv = Resized(_uv, value.Length);
                }
                _vertices = (Vector3[])value.Clone();
            }
        }

        /// <summary>Empty, or one per vertex.</summary>
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = PerVertex(value, nameof(normals)); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = PerVertex(value, nameof(uv)); }

        public int subMeshCount
        {
            get => _submeshes.Length;
            set
            {
                if (value < 1) throw new ArgumentOutOfRangeException(nameof(value));
                int[][] s = new int[value][];
                for (int i = 0; i < value; i++) s[i] = i < _submeshes.Length ? _submeshes[i] : new int[0];
                _submeshes = s;
            }
        }

        /// <summary>All submeshes' triangles in order; setting it makes submesh 0 of them.</summary>
        public int[] triangles { get => _submeshes.SelectMany(t => t).ToArray(); set => SetTriangles(value, 0); }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel != 0) throw new NotSupportedException("The stand-in keeps UV channel 0 only.");
            uv = uvs.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);

        /// <summary>Indices must come in threes and name existing vertices; the bounds are recalculated unless told not to.</summary>
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (triangles == null) throw new ArgumentNullException(nameof(triangles));
            if (submesh < 0 || submesh >= _submeshes.Length) throw new ArgumentOutOfRangeException(nameof(submesh), $"Submesh {submesh} of {_submeshes.Length}.");
            if (triangles.Length % 3 != 0) throw new ArgumentException($"Triangle indices come in threes; {triangles.Length} were given.");
            foreach (int i in triangles)
                if (i < 0 || i >= _vertices.Length) throw new ArgumentException($"Triangle index {i} is out of range for {_vertices.Length} vertices.");
            int[][] s = (int[][])_submeshes.Clone();
            s[submesh] = (int[])triangles.Clone();
            _submeshes = s;
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= _submeshes.Length) throw new ArgumentOutOfRangeException(nameof(submesh));
            return (int[])_submeshes[submesh].Clone();
        }

        public void Clear()
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _uv = new Vector2[0];
            _submeshes = new int[_submeshes.Length][];
            for (int i = 0; i < _submeshes.Length; i++) _submeshes[i] = new int[0];
        }

        /// <summary>
        /// Each vertex gets the normalised sum of the face normals of the triangles that use it, each weighted by the
        /// triangle's area. A face of (a, b, c) points along (b - a) × (c - a): the engine is left-handed with clockwise
        /// fronts, so (0,0,0), (0,1,0), (1,0,0) faces -z. Vertices are not merged by position, and an unused vertex gets zero.
        /// </summary>
        public void RecalculateNormals()
        {
            var sum = new double[_vertices.Length, 3];
            foreach (int[] tris in _submeshes)
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    Vector3 a = _vertices[tris[t]], b = _vertices[tris[t + 1]], c = _vertices[tris[t + 2]];
                    // The cross product's length is twice the area, which is the weight.
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    for (int k = 0; k < 3; k++)
                    {
                        int v = tris[t + k];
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
            if (_vertices.Length == 0) { _bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            for (int i = 1; i < _vertices.Length; i++) b.Encapsulate(_vertices[i]);
            _bounds = b;
        }

        /// <summary>Only a hint to the engine about frequent updates.</summary>
        public void MarkDynamic() { }

        private T[] PerVertex<T>(T[] value, string channel)
        {
            if (value == null || value.Length == 0) return new T[0];
            if (value.Length != _vertices.Length) throw new ArgumentException($"Mesh.{channel} needs one entry per vertex: {value.Length} given for {_vertices.Length} vertices.");
            return (T[])value.Clone();
        }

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
            if (name == null || !Known.TryGetValue(name, out string[] properties)) return null;
            if (Found.TryGetValue(name, out Shader s) && s) return s;
            return Found[name] = new Shader(name, properties);
        }

        internal bool HasProperty(string propertyName) => propertyName != null && _properties.Contains(propertyName);
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }

    public class Material : Object
    {
        // The Standard shader's defaults, for properties never set on this material.
        private static readonly Dictionary<string, float> FloatDefaults = new Dictionary<string, float>
        {
            ["_Cutoff"] = 0.5f, ["_Glossiness"] = 0.5f, ["_GlossMapScale"] = 1f, ["_SpecularHighlights"] = 1f, ["_GlossyReflections"] = 1f,
            ["_BumpScale"] = 1f, ["_Parallax"] = 0.02f, ["_OcclusionStrength"] = 1f, ["_DetailNormalMapScale"] = 1f, ["_SrcBlend"] = 1f, ["_ZWrite"] = 1f,
        };
        private static readonly Dictionary<string, Color> ColorDefaults = new Dictionary<string, Color> { ["_Color"] = Color.white, ["_EmissionColor"] = Color.black };

        private Shader _shader;
        private string[] _keywords = new string[0];
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Vector2> _scales = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, Vector2> _offsets = new Dictionary<string, Vector2>();

        public Material(Shader shader)
        {
            if (!shader) throw new ArgumentNullException(nameof(shader));
            _shader = shader;
        }

        /// <summary>A copy of everything: shader, name, keywords, every property and the GI flags.</summary>
        public Material(Material source)
        {
            if (!source) throw new ArgumentNullException(nameof(source));
            _shader = source._shader;
            name = source.name;
            _keywords = (string[])source._keywords.Clone();
            _floats = new Dictionary<string, float>(source._floats);
            _colors = new Dictionary<string, Color>(source._colors);
            _textures = new Dictionary<string, Texture>(source._textures);
            _scales = new Dictionary<string, Vector2>(source._scales);
            _offsets = new Dictionary<string, Vector2>(source._offsets);
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get => _shader; set { if (value) _shader = value; } }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.None;

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

        public bool HasProperty(string name) => _shader && _shader.HasProperty(name);

        public string[] shaderKeywords
        {
            get => (string[])_keywords.Clone();
            set => _keywords = value == null ? new string[0] : value.Where(k => !string.IsNullOrEmpty(k)).Distinct().ToArray();
        }
        public void EnableKeyword(string keyword) { if (!IsKeywordEnabled(keyword)) _keywords = _keywords.Append(keyword).ToArray(); }
        public void DisableKeyword(string keyword) => _keywords = _keywords.Where(k => k != keyword).ToArray();
        public bool IsKeywordEnabled(string keyword) => Array.IndexOf(_keywords, keyword) >= 0;

        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out float f) ? f : FloatDefaults.TryGetValue(name, out f) ? f : 0f;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : ColorDefaults.TryGetValue(name, out c) ? c : Color.black;
        /// <summary>Null clears the slot.</summary>
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out Texture t) && t ? t : null;
        public void SetTextureScale(string name, Vector2 value) => _scales[name] = value;
        public Vector2 GetTextureScale(string name) => _scales.TryGetValue(name, out Vector2 v) ? v : Vector2.one;
        public void SetTextureOffset(string name, Vector2 value) => _offsets[name] = value;
        public Vector2 GetTextureOffset(string name) => _offsets.TryGetValue(name, out Vector2 v) ? v : Vector2.zero;
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32, Default }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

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
            if (w <= 0 || h <= 0) throw new ArgumentException($"A texture needs a positive size, not {w}x{h}.");
            width = w; height = h;
            pixels = new Color32[w * h];
        }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_white;

        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; }
        /// <summary>Turned off by Apply(makeNoLongerReadable: true); the stand-in still keeps the pixels, so Blit can copy them.</summary>
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Allocate(width, height);
            format = textureFormat;
            mipmapCount = mipChain ? (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) + 1 : 1;
        }

        /// <summary>One shared 4x4 white texture.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white) return s_white;
                s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                for (int i = 0; i < s_white.pixels.Length; i++) s_white.pixels[i] = new Color32(255, 255, 255, 255);
                return s_white;
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != pixels.Length) throw new ArgumentException($"SetPixels32 needs {pixels.Length} pixels for {width}x{height}; {colors.Length} were given.");
            var p = new Color32[colors.Length];
            for (int i = 0; i < p.Length; i++) p[i] = Stored(colors[i]);
            pixels = p;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            SetPixels32(colors.Select(c => (Color32)c).ToArray());
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public Color[] GetPixels() => pixels.Select(c => (Color)c).ToArray();

        /// <summary>Outside the texture nothing is written.</summary>
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = Stored(color);
        }

        /// <summary>Coordinates outside the texture follow the wrap modes.</summary>
        public Color GetPixel(int x, int y) => pixels[Wrap(y, height, wrapModeV) * width + Wrap(x, width, wrapModeU)];

        /// <summary>
        /// Copies the source rectangle (pixel units, from the bottom left) of the active render texture to (destX, destY)
        /// here; whatever falls outside either texture is skipped.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture rt = RenderTexture.active;
            if (!rt) throw new InvalidOperationException("ReadPixels needs an active RenderTexture; the stand-in has no screen to read.");
            int sx = (int)Math.Round(source.x), sy = (int)Math.Round(source.y);
            int w = (int)Math.Round(source.width), h = (int)Math.Round(source.height);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= rt.width || fy >= rt.height || tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    pixels[ty * width + tx] = Stored(rt.pixels[fy * rt.width + fx]);
                }
        }

        /// <summary>There is nothing to upload; the pixels stay.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }

        private Color32 Stored(Color32 c) => format == TextureFormat.RGB24 ? new Color32(c.r, c.g, c.b, 255) : c;

        private static int Wrap(int i, int size, TextureWrapMode mode)
        {
            if (i >= 0 && i < size) return i;
            switch (mode)
            {
                case TextureWrapMode.Repeat: return ((i % size) + size) % size;
                case TextureWrapMode.Mirror:
                    int m = ((i % (2 * size)) + 2 * size) % (2 * size);
                    return m < size ? m : 2 * size - 1 - m;
                case TextureWrapMode.MirrorOnce:
                    int once = i < 0 ? -i - 1 : i;
                    return Math.Min(once, size - 1);
                default: return Math.Max(0, Math.Min(i, size - 1));
            }
        }
    }

    public class RenderTexture : Texture
    {
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        /// <summary>The render target that ReadPixels reads from; Graphics.Blit makes its destination active.</summary>
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Allocate(width, height);
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
            => new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };

        /// <summary>The stand-in keeps no pool: the texture is destroyed.</summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp) DestroyImmediate(temp); }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies the source's pixels into dest, nearest-neighbour when the sizes differ, and leaves dest active as the
        /// engine does. A null dest means the screen, which the stand-in does not have.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (!source) throw new ArgumentNullException(nameof(source));
            RenderTexture.active = dest;
            if (!dest) return;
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

        /// <summary>The rect must lie inside the texture.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (!texture) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.width <= 0 || rect.height <= 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
                throw new ArgumentException($"Sprite rect ({rect.x}, {rect.y}, {rect.width}, {rect.height}) does not fit the {texture.width}x{texture.height} texture.");
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }
}
