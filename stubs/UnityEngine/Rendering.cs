// Stand-in for the Unity engine: shaders, materials, textures (with a real PNG encoder/decoder), sprites,
// meshes, renderers, cameras, lights and layers, all held as data.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CullMode { Off, Front, Back }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public sealed partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_found = new();
        static readonly Dictionary<string, int> s_ids = new();
        Shader(string name) { _name = name; }
        // Every name gives a shader of that name (the same one each time).
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Unity returns null for a name with no shader. Here a new shader of that name is made
            // and cached.
            lock (s_found) return s_found.TryGetValue(name, out var s) && s ? s : s_found[name] = new Shader(name);
        }
        public static int PropertyToID(string name)
        {
            lock (s_ids) return s_ids.TryGetValue(name, out int id) ? id : s_ids[name] = s_ids.Count + 1;
        }
    }

    // Property values by id, shared by Material and MaterialPropertyBlock.
    public partial class MaterialPropertyBlock
    {
        internal Dictionary<int, object> _values = new();
        public void Clear() => _values.Clear();
        public void SetColor(string name, Color value) => _values[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => _values[id] = value;
        public void SetFloat(string name, float value) => _values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => _values[id] = value;
        public void SetTexture(string name, Texture value) => _values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int id, Texture value) => _values[id] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => _values.TryGetValue(id, out var v) && v is Color c ? c : default;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => _values.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public Texture GetTexture(string name) => _values.TryGetValue(Shader.PropertyToID(name), out var v) ? v as Texture : null;
    }

    public partial class Material : Object
    {
        [NonSerialized] internal Dictionary<int, object> _values = new();
        [NonSerialized] readonly HashSet<string> _keywords = new();
        public Shader shader;
        public int renderQueue = 2000;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            _name = source._name;
            _values = new Dictionary<int, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }
        internal override Object CloneAsset() => new Material(this);

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        // The stand-in shader declares every property it is asked about.
        public bool HasProperty(string name) => shader != null || _values.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int id) => shader != null || _values.ContainsKey(id);
        public void SetColor(string name, Color value) => _values[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => _values[id] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => _values.TryGetValue(id, out var v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => _values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => _values[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => _values.TryGetValue(id, out var v) ? Convert.ToSingle(v) : 0f;
        public void SetInt(string name, int value) => _values[Shader.PropertyToID(name)] = (float)value;
        public void SetInt(int id, int value) => _values[id] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetTexture(string name, Texture value) => _values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int id, Texture value) => _values[id] = value;
        public Texture GetTexture(string name) => _values.TryGetValue(Shader.PropertyToID(name), out var v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }

    public partial class Texture : Object
    {
        [NonSerialized] internal int _width, _height;
        public virtual int width { get => _width; set => _width = value; }
        public virtual int height { get => _height; set => _height = value; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }

    public partial class Texture2D : Texture
    {
        [NonSerialized] Color[] _pixels;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            _width = width; _height = height; format = textureFormat;
            _pixels = new Color[width * height];
        }
        internal override Object CloneAsset() { var t = new Texture2D(_width, _height, format, false) { filterMode = filterMode, wrapMode = wrapMode }; Array.Copy(_pixels, t._pixels, _pixels.Length); return t; }

        static Texture2D s_white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white) return s_white;
                s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                Array.Fill(s_white._pixels, Color.white);
                return s_white;
            }
        }

        /// <summary>
        /// Out-of-range coordinates are always clamped here. Unity clamps or repeats them according
        /// to the texture's wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[Math.Clamp(y, 0, _height - 1) * _width + Math.Clamp(x, 0, _width - 1)];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < _width && y < _height) _pixels[y * _width + x] = Store(color); }
        public void SetPixels(Color[] colors) { for (int i = 0; i < _pixels.Length && i < colors.Length; i++) _pixels[i] = Store(colors[i]); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        /// <summary>
        /// Colours are kept as full floats, even for Alpha8. Unity stores RGBA32 and RGB24 at 8
        /// bits per channel and keeps only alpha for Alpha8, so a GetPixel right after SetPixel can
        /// give a different value than Unity would.
        /// </summary>
        Color Store(Color c) => format == TextureFormat.RGB24 ? new Color(c.r, c.g, c.b, 1f) : c;
        /// <summary>
        /// Unity's Apply uploads the pixels to the GPU and, with makeNoLongerReadable, frees the
        /// CPU copy. Here both overloads do nothing, and the pixels stay readable.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        // Reads from the active render target (or the screen); nothing is ever drawn, so it is blank black.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var target = RenderTexture.active;
            int w = target ? target.width : Screen.width, h = target ? target.height : Screen.height;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j;
                    if (sx >= 0 && sy >= 0 && sx < w && sy < h) SetPixel(destX + i, destY + j, Color.black);
                }
        }

        public byte[] EncodeToPNG() => ImageConversion.EncodeToPNG(this);

        internal byte[] Png()
        {
            bool alpha = format != TextureFormat.RGB24;
            int bpp = alpha ? 4 : 3, stride = _width * bpp + 1;
            var raw = new byte[stride * _height];
            for (int row = 0; row < _height; row++)
            {
                int y = _height - 1 - row, o = row * stride + 1;
                for (int x = 0; x < _width; x++)
                {
                    Color32 c = _pixels[y * _width + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b;
                    if (alpha) raw[o++] = c.a;
                }
            }
            var ms = new MemoryStream();
            ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BE(ihdr, 0, (uint)_width); BE(ihdr, 4, (uint)_height);
            ihdr[8] = 8; ihdr[9] = (byte)(alpha ? 6 : 2);
            Chunk(ms, "IHDR", ihdr);
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(raw);
            Chunk(ms, "IDAT", z.ToArray());
            Chunk(ms, "IEND", Array.Empty<byte>());
            return ms.ToArray();
        }

        /// <summary>
        /// Unity's LoadImage also reads JPG and may change the texture format to fit the image.
        /// This reads only 8-bit, non-interlaced PNG and leaves format as it was. On any other
        /// input, or on any exception, it returns false and leaves the texture unchanged.
        /// </summary>
        internal bool FromPng(byte[] data)
        {
            try
            {
                if (data == null || data.Length < 8 || data[0] != 137 || data[1] != 80) return false;
                int pos = 8, w = 0, h = 0, depth = 0, type = 0, interlace = 0;
                byte[] palette = null, trns = null;
                var idat = new MemoryStream();
                while (pos + 8 <= data.Length)
                {
                    int len = (int)RBE(data, pos);
                    string kind = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    int body = pos + 8;
                    if (kind == "IHDR") { w = (int)RBE(data, body); h = (int)RBE(data, body + 4); depth = data[body + 8]; type = data[body + 9]; interlace = data[body + 12]; }
                    else if (kind == "PLTE") palette = data[body..(body + len)];
                    else if (kind == "tRNS") trns = data[body..(body + len)];
                    else if (kind == "IDAT") idat.Write(data, body, len);
                    else if (kind == "IEND") break;
                    pos = body + len + 4;
                }
                int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
                if (w <= 0 || h <= 0 || depth != 8 || channels == 0 || interlace != 0) return false;
                idat.Position = 0;
                var raw = new MemoryStream();
                using (var zs = new ZLibStream(idat, CompressionMode.Decompress)) zs.CopyTo(raw);
                var buf = raw.ToArray();
                int bpp = channels, stride = w * bpp;
                var cur = new byte[stride]; var prev = new byte[stride];
                var pixels = new Color[w * h];
                for (int row = 0; row < h; row++)
                {
                    int o = row * (stride + 1), filter = buf[o];
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0, x = buf[o + 1 + i];
                        cur[i] = (byte)(filter switch { 1 => x + a, 2 => x + b, 3 => x + (a + b) / 2, 4 => x + Paeth(a, b, c), _ => x });
                    }
                    for (int i = 0; i < w; i++)
                    {
                        int p = i * bpp;
                        Color32 col = type switch
                        {
                            0 => new Color32(cur[p], cur[p], cur[p], 255),
                            2 => new Color32(cur[p], cur[p + 1], cur[p + 2], 255),
                            3 => new Color32(palette[cur[p] * 3], palette[cur[p] * 3 + 1], palette[cur[p] * 3 + 2], trns != null && cur[p] < trns.Length ? trns[cur[p]] : (byte)255),
                            4 => new Color32(cur[p], cur[p], cur[p], cur[p + 1]),
                            _ => new Color32(cur[p], cur[p + 1], cur[p + 2], cur[p + 3]),
                        };
                        pixels[(h - 1 - row) * w + i] = col;
                    }
                    (prev, cur) = (cur, prev);
                }
                _width = w; _height = h; _pixels = pixels;
                return true;
            }
            catch (Exception) { return false; }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
        static void BE(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        static uint RBE(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);
        static uint[] s_crc;
        static uint Crc(byte[] data)
        {
            if (s_crc == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
                s_crc = t;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (var b in data) crc = s_crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }
        static void Chunk(Stream s, string kind, byte[] body)
        {
            var head = new byte[8];
            BE(head, 0, (uint)body.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)kind[i];
            var crcData = new byte[4 + body.Length];
            Array.Copy(head, 4, crcData, 0, 4); Array.Copy(body, 0, crcData, 4, body.Length);
            var tail = new byte[4];
            BE(tail, 0, Crc(crcData));
            s.Write(head); s.Write(body); s.Write(tail);
        }
    }

    public static partial class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.Png();
        /// <summary>
        /// markNonReadable is ignored, and the pixels stay readable.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.FromPng(data);
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.FromPng(data);
    }

    public partial class RenderTexture : Texture
    {
        public int depth;
        public RenderTextureFormat format;
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { _width = width; _height = height; this.depth = depth; this.format = format; }
        /// <summary>
        /// Unity pools temporary textures, and ReleaseTemporary returns them to the pool. Here
        /// every call makes a new texture, and releasing one does nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        /// <summary>
        /// These bounds are centred at the origin whatever the pivot. Unity shifts a sprite's
        /// bounds by its pivot, so the two agree only for a centre pivot.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));
    }

    public sealed partial class Mesh : Object
    {
        Vector3[] m_Vertices = Array.Empty<Vector3>(), m_Normals = Array.Empty<Vector3>();
        Vector2[] m_UV = Array.Empty<Vector2>();
        int[] m_Triangles = Array.Empty<int>();
        public Bounds bounds;
        public Mesh() { }
        internal override Object CloneAsset()
            => new Mesh { m_Vertices = (Vector3[])m_Vertices.Clone(), m_Normals = (Vector3[])m_Normals.Clone(), m_UV = (Vector2[])m_UV.Clone(), m_Triangles = (int[])m_Triangles.Clone(), bounds = bounds };
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); RecalculateBounds(); } }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone(); }
        public int[] triangles { get => (int[])m_Triangles.Clone(); set => m_Triangles = (int[])(value ?? Array.Empty<int>()).Clone(); }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        /// <summary>
        /// The submesh index is ignored and the whole triangle list is replaced. Unity sets only
        /// that submesh's triangles.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) => this.triangles = triangles;
        /// <summary>
        /// This is always true here. In Unity it depends on whether the mesh keeps its data
        /// readable on the CPU.
        /// </summary>
        public bool isReadable => true;
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
                var f = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
    }

    public partial class MeshFilter : Component
    {
        Mesh m_Mesh;
        [NonSerialized] bool _own;
        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; _own = false; } }
        public Mesh mesh
        {
            // With no mesh assigned, this returns null. Unity's getter creates a new empty mesh
            // and assigns it.
            get { if (m_Mesh && !_own) { m_Mesh = (Mesh)Instantiate(m_Mesh); _own = true; } return m_Mesh; }
            set { m_Mesh = value; _own = true; }
        }
    }

    public partial class Renderer : Component
    {
        bool m_Enabled = true;
        Material[] m_Materials = Array.Empty<Material>();
        [NonSerialized] MaterialPropertyBlock _block;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public int sortingOrder;

        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
        // The first access gives this renderer its own copies of its materials.

        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block = properties == null ? null : new MaterialPropertyBlock { _values = new Dictionary<int, object>(properties._values) };
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest._values.Clear(); if (_block != null) foreach (var kv in _block._values) dest._values[kv.Key] = kv.Value; }
        public bool HasPropertyBlock() => _block != null && _block._values.Count > 0;

        internal Bounds? _localBounds;
        internal virtual Bounds LocalBoundsCore() => _localBounds ?? new Bounds(Vector3.zero, Vector3.zero);
        public Bounds localBounds { get => LocalBoundsCore(); set => _localBounds = value; }
        // The world box around the local bounds.
        public Bounds bounds
        {
            get
            {
                var lb = LocalBoundsCore();
                var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds LocalBoundsCore()
        {
            if (_localBounds.HasValue) return _localBounds.Value;
            var mf = GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        internal override Bounds LocalBoundsCore() => _localBounds ?? (sharedMesh ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero));
    }

    public partial class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        internal override Bounds LocalBoundsCore() => _localBounds ?? (sprite ? sprite.bounds : new Bounds(Vector3.zero, Vector3.zero));
    }

    public enum LineAlignment { View, TransformZ }

    public partial class LineRenderer : Renderer
    {
        Vector3[] m_Positions = Array.Empty<Vector3>();
        public bool useWorldSpace = true;
        public float startWidth = 1f, endWidth = 1f;
        public Color startColor = Color.white;
        public int numCapVertices;
        public LineAlignment alignment;
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
        internal override Bounds LocalBoundsCore()
        {
            if (m_Positions.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var b = new Bounds(useWorldSpace ? transform.InverseTransformPoint(m_Positions[0]) : m_Positions[0], Vector3.zero);
            foreach (var p in m_Positions) b.Encapsulate(useWorldSpace ? transform.InverseTransformPoint(p) : p);
            return b;
        }
    }

    public partial class TrailRenderer : Renderer
    {
        public float time = 5f;
        public Color startColor = Color.white;
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public partial class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture;
        // The main camera: the first enabled camera tagged "MainCamera" in the scene.
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>()) if (c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        /// <summary>
        /// This draws nothing, while Unity renders the camera's view into its target. Reads of that
        /// target afterwards therefore stay black.
        /// </summary>
        public void Render() { }
        // Perspective projection to pixels (x, y) with the depth along the view (z).
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = transform.InverseTransformDirection(position - transform.position);
            float w = targetTexture ? targetTexture.width : Screen.width, h = targetTexture ? targetTexture.height : Screen.height;
            float f = 1f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f), z = Mathf.Abs(local.z) < 1E-06f ? 1E-06f : local.z;
            return new Vector3(w / 2f + local.x / z * f * h / 2f, h / 2f + local.y / z * f * h / 2f, local.z);
        }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public partial class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightShadows shadows;
    }

    public partial struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
        // Layer names by number; the builtin ones and those the plug-in names. The host may add more.
        public static readonly string[] Names = MakeNames();
        static string[] MakeNames()
        {
            var n = new string[32];
            n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[4] = "Water"; n[5] = "UI";
            n[8] = "character"; n[9] = "piece"; n[10] = "terrain"; n[11] = "item"; n[12] = "static_solid";
            return n;
        }
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }
}
