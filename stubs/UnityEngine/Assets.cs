// Stand-in for the Unity engine's assets (UnityEngine): Mesh as a data holder with bounds and normals
// computed from its vertices, the built-in primitive meshes, Material property storage, Shader lookup
// by name, Texture2D pixels with real PNG encoding and decoding (ImageConversion), RenderTexture,
// Resources, AssetBundle and AudioClip.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's asset classes with plain in-memory data. Mesh keeps its own arrays,
    /// recomputes bounds from its vertices and builds one shared mesh per primitive type. Shader
    /// and Material store names and property values. Texture2D keeps byte pixels and writes and
    /// reads PNG files through ImageConversion. RenderTexture, Resources, AssetBundle and AudioClip
    /// hold only a few fields. Nothing is ever uploaded to or drawn by a GPU.
    /// </summary>
    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector2[][] m_UVs = new Vector2[8][];
        private Color[] m_Colors = new Color[0];
        private BoneWeight[] m_BoneWeights = new BoneWeight[0];
        private Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        private Bounds m_Bounds;

        public Mesh() { }

        /// <summary>
        /// Always true here. Unity gives false for a mesh imported without read/write access, and
        /// scripts then cannot read its data.
        /// </summary>
        public bool isReadable => true;
        public IndexFormat indexFormat { get; set; }
        public int vertexCount => m_Vertices.Length;
        public Bounds bounds => m_Bounds;

        /// <summary>Every array comes back as a fresh copy, as the engine's does.</summary>
        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set
            {
                var v = value ?? new Vector3[0];
                if (v.Length != m_Vertices.Length)
                {
                    m_Normals = Fit(m_Normals, v.Length);
                    m_Colors = Fit(m_Colors, v.Length);
                    m_BoneWeights = Fit(m_BoneWeights, v.Length);
                    for (int i = 0; i < m_UVs.Length; i++) m_UVs[i] = Fit(m_UVs[i], v.Length);
                }
                m_Vertices = (Vector3[])v.Clone();
                RecalculateBounds();
            }
        }
        private static T[] Fit<T>(T[] a, int n)
        {
            if (a == null || a.Length == 0) return a;
            Array.Resize(ref a, n);
            return a;
        }
        /// <summary>A per-vertex array must be empty or match the vertex count; otherwise the engine refuses it.</summary>
        private T[] Channel<T>(T[] value, T[] old, string what)
        {
            value = value ?? new T[0];
            if (value.Length == 0 || value.Length == m_Vertices.Length) return (T[])value.Clone();
            Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return old;
        }

        public Vector3[] normals { get { return (Vector3[])m_Normals.Clone(); } set { m_Normals = Channel(value, m_Normals, "normals"); } }
        public Vector2[] uv { get { return (Vector2[])(m_UVs[0] ?? new Vector2[0]).Clone(); } set { m_UVs[0] = Channel(value, m_UVs[0], "uv"); } }
        public Color[] colors { get { return (Color[])m_Colors.Clone(); } set { m_Colors = Channel(value, m_Colors, "colors"); } }
        public Color32[] colors32
        {
            get { return m_Colors.Select(c => (Color32)c).ToArray(); }
            set { colors = value?.Select(c => (Color)c).ToArray(); }
        }
        public BoneWeight[] boneWeights { get { return (BoneWeight[])m_BoneWeights.Clone(); } set { m_BoneWeights = Channel(value, m_BoneWeights, "boneWeights"); } }
        public Matrix4x4[] bindposes { get { return (Matrix4x4[])m_Bindposes.Clone(); } set { m_Bindposes = (Matrix4x4[])(value ?? new Matrix4x4[0]).Clone(); } }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        public void SetNormals(List<Vector3> inNormals) { normals = inNormals.ToArray(); }
        public void SetColors(List<Color> inColors) { colors = inColors.ToArray(); }
        public void SetUVs(int channel, List<Vector2> uvs) { m_UVs[channel] = Channel(uvs.ToArray(), m_UVs[channel], "uv"); }

        // ---- index buffers ----
        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
            set
            {
                if (value < m_SubMeshes.Count) m_SubMeshes.RemoveRange(Math.Max(0, value), m_SubMeshes.Count - Math.Max(0, value));
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
            }
        }
        /// <summary>Reading gives the triangles of every submesh; writing leaves one submesh.</summary>
        public int[] triangles
        {
            get { return m_SubMeshes.SelectMany(t => t).ToArray(); }
            set { subMeshCount = 1; SetTriangles(value ?? new int[0], 0); }
        }
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();
        public void SetTriangles(List<int> triangles, int submesh) { SetTriangles(triangles.ToArray(), submesh); }
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            if (triangles.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
            if (triangles.Any(i => i < 0 || i >= m_Vertices.Length))
            {
                Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + triangles.Length + ", VertexCount: " + m_Vertices.Length);
                return;
            }
            m_SubMeshes[submesh] = (int[])triangles.Clone();
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 lo = m_Vertices[0], hi = m_Vertices[0];
            foreach (var v in m_Vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            m_Bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        /// <summary>Each vertex gets the area-weighted average of the faces that index it.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] t in m_SubMeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = m_Vertices[t[i]];
                    Vector3 f = Vector3.Cross(m_Vertices[t[i + 1]] - a, m_Vertices[t[i + 2]] - a);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        /// <summary>BakeMesh's result: the source's topology and uvs with new positions and normals.</summary>
        internal void Bake(Mesh src, Vector3[] v, Vector3[] n)
        {
            m_Vertices = v;
            m_Normals = n.Length == v.Length ? n : new Vector3[0];
            m_UVs = src.m_UVs.Select(a => (Vector2[])a?.Clone()).ToArray();
            m_Colors = (Color[])src.m_Colors.Clone();
            m_BoneWeights = new BoneWeight[0];
            m_Bindposes = new Matrix4x4[0];
            m_SubMeshes = src.m_SubMeshes.Select(t => (int[])t.Clone()).ToList();
            RecalculateBounds();
        }

        // ---- built-in primitives ----
        private static readonly Dictionary<PrimitiveType, Mesh> Builtin = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>The engine's primitive meshes, one shared mesh per type: unit cube, sphere of radius 0.5,
        /// capsule of height 2, cylinder of height 2 (radius 0.5), a 10x10 plane on XZ facing up and a 1x1 quad
        /// on XY facing -Z.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            Mesh m;
            if (!Builtin.TryGetValue(type, out m) || m == null) Builtin[type] = m = Build(type);
            return m;
        }
        private static Mesh Build(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var nr = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            var profile = new List<Vector2>();
            const int rings = 16;
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                        Grid(v, nr, uv, t, n * 0.5f, Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up, n, 0.5f, 1);
                    break;
                case PrimitiveType.Plane: Grid(v, nr, uv, t, Vector3.zero, Vector3.right, Vector3.up, 5f, 10); break;
                case PrimitiveType.Quad: Grid(v, nr, uv, t, Vector3.zero, Vector3.right, Vector3.back, 0.5f, 1); break;
                case PrimitiveType.Sphere:
                    for (int k = 0; k <= rings; k++) profile.Add(Arc(k, rings, 0f));
                    break;
                case PrimitiveType.Capsule:
                    for (int k = 0; k <= rings / 2; k++) profile.Add(Arc(k, rings, -0.5f));
                    for (int k = rings / 2; k <= rings; k++) profile.Add(Arc(k, rings, 0.5f));
                    break;
                case PrimitiveType.Cylinder:
                    profile.AddRange(new[] { new Vector2(0f, -1f), new Vector2(0.5f, -1f), new Vector2(0.5f, -1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, 1f) });
                    break;
            }
            if (profile.Count > 0) Lathe(v, nr, uv, t, profile, 24);
            var m = new Mesh { name = type.ToString() };
            m.vertices = v.ToArray();
            m.uv = uv.ToArray();
            m.normals = nr.ToArray();
            m.triangles = t.ToArray();
            return m;
        }
        private static Vector2 Arc(int k, int rings, float dy)
        {
            float th = Mathf.PI * k / rings;
            return new Vector2(0.5f * Mathf.Sin(th), -0.5f * Mathf.Cos(th) + dy);
        }
        /// <summary>A flat square of half size h around c, facing n, split into seg x seg cells (clockwise from the front).</summary>
        private static void Grid(List<Vector3> v, List<Vector3> nr, List<Vector2> uv, List<int> t, Vector3 c, Vector3 u, Vector3 n, float h, int seg)
        {
            Vector3 w = Vector3.Cross(u, n);
            int b = v.Count;
            for (int j = 0; j <= seg; j++)
                for (int i = 0; i <= seg; i++)
                {
                    float x = (float)i / seg, y = (float)j / seg;
                    v.Add(c + (u * (2f * x - 1f) + w * (2f * y - 1f)) * h);
                    nr.Add(n);
                    uv.Add(new Vector2(x, y));
                }
            for (int j = 0; j < seg; j++)
                for (int i = 0; i < seg; i++)
                {
                    int p = b + j * (seg + 1) + i, q = p + seg + 1;
                    t.AddRange(new[] { p, q + 1, p + 1, q + 1, p, q });
                }
        }
        /// <summary>A surface of revolution about Y through the profile points (x = radius), bottom to top; a
        /// repeated point is a hard edge. Normals come from the profile's slope.</summary>
        private static void Lathe(List<Vector3> v, List<Vector3> nr, List<Vector2> uv, List<int> t, List<Vector2> profile, int segs)
        {
            int b = v.Count, ring = segs + 1;
            for (int k = 0; k < profile.Count; k++)
            {
                Vector2 lo = k > 0 && profile[k - 1] != profile[k] ? profile[k - 1] : profile[k];
                Vector2 hi = k + 1 < profile.Count && profile[k + 1] != profile[k] ? profile[k + 1] : profile[k];
                Vector2 d = (hi - lo).normalized;
                for (int s = 0; s <= segs; s++)
                {
                    float a = 2f * Mathf.PI * s / segs, cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                    v.Add(new Vector3(profile[k].x * cos, profile[k].y, profile[k].x * sin));
                    nr.Add(new Vector3(d.y * cos, -d.x, d.y * sin));
                    uv.Add(new Vector2((float)s / segs, (float)k / (profile.Count - 1)));
                }
            }
            for (int k = 0; k + 1 < profile.Count; k++)
            {
                if (profile[k] == profile[k + 1]) continue;
                for (int s = 0; s < segs; s++)
                {
                    int p = b + k * ring + s, q = p + ring;
                    t.AddRange(new[] { p, q, p + 1, p + 1, q, q + 1 });
                }
            }
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> ByName = new Dictionary<string, Shader>();
        private string[] m_Properties = new string[0];

        private Shader() { }

        /// <summary>One shared shader object per name. The built-in shaders' art is not here, so the
        /// object only carries the name and the properties that shader declares.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            Shader s;
            // Unity's Shader.Find gives null for a name that matches no shader. Here any name
            // other than null gets a shader object, so a misspelt name is never caught.
            if (!ByName.TryGetValue(name, out s) || s == null)
                ByName[name] = s = new Shader { name = name, m_Properties = Declared(name) };
            return s;
        }
        private static string[] Declared(string n)
        {
            if (n.StartsWith("Legacy Shaders/Particles/")) return new[] { "_TintColor", "_MainTex" };
            if (n == "Unlit/Texture") return new[] { "_MainTex" };
            if (n == "Standard") return new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor", "_EmissionMap" };
            return n.Contains("Cutout") ? new[] { "_Color", "_MainTex", "_Cutoff" } : new[] { "_Color", "_MainTex" };
        }
        internal bool Declares(string property) => Array.IndexOf(m_Properties, property) >= 0;
        /// <summary>
        /// Guessed from the name here, whereas Unity takes the queue from the shader's own Queue
        /// tag. So a shader whose name holds none of these words gets 2000.
        /// </summary>
        internal int Queue => name.Contains("Cutout") ? 2450 : (name.Contains("Transparent") || name.Contains("Particles") || name.StartsWith("Sprites/") ? 3000 : 2000);
    }

    public class Material : Object
    {
        private struct Prop { public string Name; public Color Color; public float Value; public Texture Tex; }

        private Shader m_Shader;
        private List<Prop> m_Props = new List<Prop>();
        private int m_CustomRenderQueue = -1;
        private string[] m_Keywords = new string[0];

        private Material() { }
        public Material(Shader shader) { m_Shader = shader; }
        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            m_Props = new List<Prop>(source.m_Props);
            m_CustomRenderQueue = source.m_CustomRenderQueue;
            m_Keywords = (string[])source.m_Keywords.Clone();
            name = source.name;
        }

        public Shader shader { get { return m_Shader; } set { m_Shader = value; } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        /// <summary>The shader's queue until one is set.</summary>
        public int renderQueue
        {
            get { return m_CustomRenderQueue >= 0 ? m_CustomRenderQueue : (m_Shader != null ? m_Shader.Queue : 2000); }
            set { m_CustomRenderQueue = value; }
        }
        public string[] shaderKeywords { get { return (string[])m_Keywords.Clone(); } set { m_Keywords = (string[])(value ?? new string[0]).Clone(); } }

        /// <summary>
        /// Unity asks only the shader. This also answers true for any name already set through
        /// SetColor, SetFloat or SetTexture, even one the shader does not declare.
        /// </summary>
        public bool HasProperty(string name) => (m_Shader != null && m_Shader.Declares(name)) || m_Props.Any(p => p.Name == name);

        /// <summary>A property not set yet has the shader's default.</summary>
        private Prop Get(string n)
        {
            int i = m_Props.FindIndex(p => p.Name == n);
            if (i >= 0) return m_Props[i];
            Color c = n == "_TintColor" ? new Color(0.5f, 0.5f, 0.5f, 0.5f) : (n == "_EmissionColor" ? Color.black : Color.white);
            return new Prop { Name = n, Color = c, Value = n == "_Cutoff" || n == "_Glossiness" ? 0.5f : 0f };
        }
        private void Put(Prop p)
        {
            int i = m_Props.FindIndex(x => x.Name == p.Name);
            if (i >= 0) m_Props[i] = p; else m_Props.Add(p);
        }
        public Color GetColor(string name) => Get(name).Color;
        public void SetColor(string name, Color value) { var p = Get(name); p.Color = value; Put(p); }
        public float GetFloat(string name) => Get(name).Value;
        public void SetFloat(string name, float value) { var p = Get(name); p.Value = value; Put(p); }
        public Texture GetTexture(string name) => Get(name).Tex;
        public void SetTexture(string name, Texture value) { var p = Get(name); p.Tex = value; Put(p); }
    }

    // ---- textures ----
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        public int width => m_Width;
        public int height => m_Height;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>Pixels are kept as bytes (row 0 at the bottom), so values are clamped and rounded as in an RGBA32 texture.</summary>
    public sealed class Texture2D : Texture
    {
        internal Color32[] m_Pixels = new Color32[0];

        private Texture2D() { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The mipChain argument is ignored, so the texture never has mip levels, where Unity would
        /// build them when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height, new Color32[width * height]);
        }

        public TextureFormat format { get; internal set; }
        internal void Resize(int w, int h, Color32[] pixels) { m_Width = w; m_Height = h; m_Pixels = pixels; }
        private Color32 Store(Color32 c) { if (format == TextureFormat.RGB24) c.a = 255; return c; }

        public Color[] GetPixels() => m_Pixels.Select(c => (Color)c).ToArray();
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < m_Pixels.Length) { Debug.LogError("Texture2D.SetPixels: size of data to be filled was smaller than the texture."); return; }
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = Store(colors[i]);
        }
        /// <summary>The pixels live on this side already; there is no GPU copy to update.</summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }

        /// <summary>Copies a block of the active render target. Nothing is ever drawn into one here, so the
        /// block is blank.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int dx = destX + x, dy = destY + y;
                    if (dx >= 0 && dy >= 0 && dx < m_Width && dy < m_Height) m_Pixels[dy * m_Width + dx] = Store(RenderTexture.Blank);
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        internal static readonly Color32 Blank = new Color32(0, 0, 0, 0);

        private RenderTexture() { }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width; m_Height = height; this.depth = depth; this.format = format;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public static RenderTexture active { get; set; }
        public void Release() { }

        /// <summary>
        /// Makes a new texture on every call. Unity keeps a pool and may hand back one released
        /// earlier. Release likewise frees nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) Destroy(temp); }
    }

    /// <summary>PNG files for Texture2D: 8-bit RGBA out; 8-bit RGB or RGBA, non-interlaced, in.</summary>
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height, stride = w * 4 + 1;
            var raw = new byte[stride * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = tex.m_Pixels[(h - 1 - y) * w + x];  // PNG rows run top to bottom
                    int o = y * stride + 1 + x * 4;
                    raw[o] = c.r; raw[o + 1] = c.g; raw[o + 2] = c.b; raw[o + 3] = c.a;
                }
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var d = new DeflateStream(z, CompressionLevel.Optimal, true)) d.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            foreach (byte x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; }
            WriteBE(z, (b << 16) | a);

            var png = new MemoryStream();
            png.Write(Signature, 0, 8);
            var ihdr = new MemoryStream();
            WriteBE(ihdr, (uint)w); WriteBE(ihdr, (uint)h);
            ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteBE(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        private static int ReadBE(byte[] d, int o) => (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];
        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] head = Encoding.ASCII.GetBytes(type);
            WriteBE(s, (uint)data.Length);
            s.Write(head, 0, 4);
            s.Write(data, 0, data.Length);
            uint c = 0xFFFFFFFFu;
            foreach (byte x in head.Concat(data)) c = CrcTable[(c ^ x) & 0xFF] ^ (c >> 8);
            WriteBE(s, c ^ 0xFFFFFFFFu);
        }

        /// <summary>Decodes a PNG into the texture, which takes the image's size; false when the data is not a PNG it can read.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Reads PNG only. Unity's LoadImage also takes JPG. Here palette, grayscale, 16-bit
            // and interlaced PNGs give false, and they leave the texture unchanged.
            if (tex == null || data == null || data.Length < 8 || !data.Take(8).SequenceEqual(Signature)) return false;
            int w = 0, h = 0, bpp = 0, pos = 8;
            var idat = new MemoryStream();
            while (pos + 12 <= data.Length)
            {
                int len = ReadBE(data, pos);
                string type = Encoding.ASCII.GetString(data, pos + 4, 4);
                if (len < 0 || pos + 12 + len > data.Length) return false;
                if (type == "IHDR")
                {
                    w = ReadBE(data, pos + 8); h = ReadBE(data, pos + 12);
                    if (data[pos + 16] != 8 || data[pos + 20] != 0) return false;
                    bpp = data[pos + 17] == 6 ? 4 : (data[pos + 17] == 2 ? 3 : 0);
                }
                else if (type == "IDAT") idat.Write(data, pos + 8, len);
                else if (type == "IEND") break;
                pos += 12 + len;
            }
            if (w <= 0 || h <= 0 || bpp == 0 || idat.Length < 2) return false;
            byte[] raw;
            try
            {
                using (var d = new DeflateStream(new MemoryStream(idat.ToArray(), 2, (int)idat.Length - 2), CompressionMode.Decompress))
                {
                    var o = new MemoryStream();
                    d.CopyTo(o);
                    raw = o.ToArray();
                }
            }
            catch (InvalidDataException) { return false; }
            int stride = w * bpp;
            if (raw.Length < (stride + 1) * h) return false;
            var px = new Color32[w * h];
            byte[] prev = new byte[stride], cur = new byte[stride];
            for (int y = 0; y < h; y++)
            {
                int f = raw[y * (stride + 1)];
                if (f > 4) return false;
                Buffer.BlockCopy(raw, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    int add = f == 1 ? a : f == 2 ? b : f == 3 ? (a + b) / 2 : f == 4 ? (pa <= pb && pa <= pc ? a : (pb <= pc ? b : c)) : 0;
                    cur[i] = (byte)(cur[i] + add);
                }
                for (int x = 0; x < w; x++)
                    px[(h - 1 - y) * w + x] = new Color32(cur[x * bpp], cur[x * bpp + 1], cur[x * bpp + 2], bpp == 4 ? cur[x * bpp + 3] : (byte)255);
                var t = prev; prev = cur; cur = t;
            }
            tex.format = TextureFormat.ARGB32;
            tex.Resize(w, h, px);
            return true;
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: scene objects, inactive ones and assets alike.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveOf<T>().OrderBy(o => o.m_id).ToArray();
    }

    public sealed class AssetBundle : Object
    {
        private AssetBundle() { }

        /// <summary>No bundle files come with the stand-in, so loading fails as the engine's does for a missing file.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            Debug.LogError("Unable to open archive file: " + path);
            return null;
        }
        public T LoadAsset<T>(string name) where T : Object => null;
    }

    public sealed class AudioClip : Object
    {
        private float[] m_Data = new float[0];
        private int m_Channels;

        private AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, m_Channels = channels, m_Data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * m_Channels;
            if (data == null || at < 0 || at > m_Data.Length) return false;
            Array.Copy(data, 0, m_Data, at, Math.Min(data.Length, m_Data.Length - at));
            return true;
        }
    }
}
