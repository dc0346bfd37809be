// Stand-in for the Unity engine's rendering types (Mesh, MeshFilter, the renderers, Material, Shader, Texture2D,
// ImageConversion, MaterialPropertyBlock, Light, Animator, Gradient, AnimationCurve, primitives and
// UnityEngine.Rendering enums), written for this project from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGBAHalf = 17, RFloat = 18, RGBAFloat = 20, R8 = 63 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum LightType { Spot, Directional, Point, Area, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment, Static }
    public enum LineAlignment { View, TransformZ }
    public enum GradientMode { Blend, Fixed, PerceptualBlend }

    /// Property values keyed by Shader.PropertyToID ids; lists (not dictionaries) so Instantiate deep-copies them.
    internal sealed class PropertyTable
    {
        private List<int> _ids = new List<int>();
        private List<object> _values = new List<object>();

        public int Count => _ids.Count;
        public bool TryGet(int id, out object value)
        {
            int i = _ids.IndexOf(id);
            value = i >= 0 ? _values[i] : null;
            return i >= 0;
        }
        public void Set(int id, object value)
        {
            int i = _ids.IndexOf(id);
            if (i >= 0) _values[i] = value; else { _ids.Add(id); _values.Add(value); }
        }
        public void Clear() { _ids.Clear(); _values.Clear(); }
        public void CopyFrom(PropertyTable other)
        {
            Clear();
            if (other == null) return;
            _ids.AddRange(other._ids);
            _values.AddRange(other._values);
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Shader> s_found = new Dictionary<string, Shader>(StringComparer.Ordinal);

        private const string StandardProps = "_Color _MainTex _Cutoff _Glossiness _GlossMapScale _SmoothnessTextureChannel _Metallic _MetallicGlossMap _SpecularHighlights _GlossyReflections _BumpScale _BumpMap _Parallax _ParallaxMap _OcclusionStrength _OcclusionMap _EmissionColor _EmissionMap _DetailMask _DetailAlbedoMap _DetailNormalMapScale _DetailNormalMap _UVSec _Mode _SrcBlend _DstBlend _ZWrite";
        private const string ParticleStandardProps = "_MainTex _Color _Cutoff _BumpScale _BumpMap _EmissionColor _EmissionMap _DistortionStrength _DistortionBlend _SoftParticlesNearFadeDistance _SoftParticlesFarFadeDistance _CameraNearFadeDistance _CameraFarFadeDistance _Mode _ColorMode _FlipbookMode _LightingEnabled _DistortionEnabled _EmissionEnabled _BlendOp _SrcBlend _DstBlend _ZWrite _Cull _SoftParticlesEnabled _CameraFadingEnabled _SoftParticleFadeParams _CameraFadeParams _ColorAddSubDiff _DistortionStrengthScaled";
        private const string LegacyParticleProps = "_TintColor _MainTex _InvFade";

        // Built-in shaders of Unity's built-in render pipeline: name -> (declared properties, render queue).
        // Scriptable-pipeline shaders (e.g. "Universal Render Pipeline/Lit") are not built in, so Find returns null for them.
        private static readonly Dictionary<string, (string props, int queue)> s_builtIn = new Dictionary<string, (string, int)>(StringComparer.Ordinal)
        {
            ["Standard"] = (StandardProps, 2000),
            ["Standard (Specular setup)"] = (StandardProps.Replace("_Metallic _MetallicGlossMap", "_SpecColor _SpecGlossMap"), 2000),
            ["Unlit/Color"] = ("_Color", 2000),
            ["Unlit/Texture"] = ("_MainTex", 2000),
            ["Unlit/Transparent"] = ("_MainTex", 3000),
            ["Unlit/Transparent Cutout"] = ("_MainTex _Cutoff", 2450),
            ["Sprites/Default"] = ("_MainTex _Color PixelSnap _RendererColor _Flip _AlphaTex _EnableExternalAlpha", 3000),
            ["UI/Default"] = ("_MainTex _Color _StencilComp _Stencil _StencilOp _StencilWriteMask _StencilReadMask _ColorMask _UseUIAlphaClip", 3000),
            ["GUI/Text Shader"] = ("_MainTex _Color", 3000),
            ["Particles/Standard Unlit"] = (ParticleStandardProps, 2000),
            ["Particles/Standard Surface"] = (ParticleStandardProps + " _Glossiness _Metallic", 2000),
            ["Legacy Shaders/Particles/Alpha Blended"] = (LegacyParticleProps, 3000),
            ["Legacy Shaders/Particles/Additive"] = (LegacyParticleProps, 3000),
            ["Legacy Shaders/Particles/Additive (Soft)"] = ("_MainTex _InvFade", 3000),
            ["Legacy Shaders/Particles/Alpha Blended Premultiply"] = ("_MainTex _InvFade", 3000),
            ["Legacy Shaders/Particles/Multiply"] = ("_MainTex _InvFade", 3000),
            ["Legacy Shaders/Diffuse"] = ("_Color _MainTex", 2000),
            ["Legacy Shaders/Transparent/Diffuse"] = ("_Color _MainTex", 3000),
            ["Mobile/Diffuse"] = ("_MainTex", 2000),
            ["Mobile/Particles/Additive"] = ("_MainTex", 3000),
            ["Mobile/Particles/Alpha Blended"] = ("_MainTex", 3000),
            ["Hidden/Internal-Colored"] = ("_Color _SrcBlend _DstBlend _Cull _ZWrite _ZTest _ZBias", 2000),
        };

        private int[] _propertyIds = new int[0];
        private int _queue = 2000;

        private Shader() { }

        public int renderQueue => _queue;
        /// <summary>
        /// Always true in this stub. Unity reports whether the shader can run on the current
        /// graphics device.
        /// </summary>
        public bool isSupported => true;
        internal bool Declares(int id) => Array.IndexOf(_propertyIds, id) >= 0;

        public static Shader Find(string name)
        {
            // Only the names in the table resolve here. Unity's Shader.Find also finds any other
            // shader included in the build, such as shaders from the project.
            if (name == null || !s_builtIn.TryGetValue(name, out var info)) return null;
            lock (s_found)
            {
                if (s_found.TryGetValue(name, out Shader cached) && Alive(cached)) return cached;
                var shader = new Shader { name = name, _queue = info.queue, hideFlags = HideFlags.DontUnloadUnusedAsset };
                shader._propertyIds = info.props.Split(' ').Select(PropertyToID).ToArray();
                s_found[name] = shader;
                return shader;
            }
        }

        /// A stable id per property name (the same for the life of the process).
        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id)) { id = 1000 + s_ids.Count; s_ids[name] = id; }
                return id;
            }
        }

        internal static string NameOf(int id)
        {
            lock (s_ids) return s_ids.FirstOrDefault(p => p.Value == id).Key ?? "";
        }

        // Unity's defaults for properties a shader declares but nobody set.
        internal static object DefaultValue(int id)
        {
            string n = NameOf(id);
            switch (n)
            {
                case "_EmissionColor": return new Color(0f, 0f, 0f, 1f);
                case "_TintColor": return new Color(0.5f, 0.5f, 0.5f, 0.5f);
                case "_Cutoff": case "_Glossiness": return 0.5f;
                case "_BumpScale": case "_OcclusionStrength": case "_GlossMapScale": case "_SrcBlend": case "_ZWrite":
                case "_InvFade": case "_DetailNormalMapScale": case "_SpecularHighlights": case "_GlossyReflections": return 1f;
                case "_Parallax": return 0.02f;
            }
            if (n.EndsWith("Color", StringComparison.Ordinal)) return Color.white;
            return null;
        }
    }

    public class Material : Object
    {
        private Shader _shader;
        private PropertyTable _props = new PropertyTable();
        private List<string> _keywords = new List<string>();
        private int _renderQueue = -1;

        private Material() { }
        public Material(Shader shader)
        {
            if (ReferenceEquals(shader, null)) throw new ArgumentNullException(nameof(shader));
            _shader = shader;
        }
        public Material(Material source)
        {
            if (ReferenceEquals(source, null)) throw new ArgumentNullException(nameof(source));
            _shader = source._shader;
            _props.CopyFrom(source._props);
            _keywords.AddRange(source._keywords);
            _renderQueue = source._renderQueue;
            name = source.name;
            hideFlags = source.hideFlags;
        }

        public Shader shader { get => _shader; set => _shader = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : _shader != null ? _shader.renderQueue : 2000;
            set => _renderQueue = value < 0 ? -1 : Math.Min(value, 5000);
        }
        public string[] shaderKeywords { get => _keywords.ToArray(); set { _keywords.Clear(); if (value != null) _keywords.AddRange(value.Distinct()); } }

        /// True only for properties the shader declares, as in Unity.
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => _shader != null && _shader.Declares(nameID);

        private object Get(int id) => _props.TryGet(id, out object v) ? v : HasProperty(id) ? Shader.DefaultValue(id) : null;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _props.Set(nameID, value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Get(nameID) is Color c ? c : Get(nameID) is Vector4 v ? new Color(v.x, v.y, v.z, v.w) : new Color(0f, 0f, 0f, 0f);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => _props.Set(nameID, value);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => Get(nameID) is Vector4 v ? v : Get(nameID) is Color c ? new Vector4(c.r, c.g, c.b, c.a) : Vector4.zero;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _props.Set(nameID, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Get(nameID) is float f ? f : 0f;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _props.Set(nameID, value);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Get(nameID) as Texture;

        public void EnableKeyword(string keyword) { if (!_keywords.Contains(keyword)) _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            _props.CopyFrom(mat._props);
            _keywords = new List<string>(mat._keywords);
            _renderQueue = mat._renderQueue;
        }

        private static Material s_default;
        /// Unity's "Default-Material" (Standard shader) that primitives are created with.
        internal static Material Default
        {
            get
            {
                if (!Alive(s_default)) s_default = new Material(Shader.Find("Standard")) { name = "Default-Material", hideFlags = HideFlags.DontUnloadUnusedAsset };
                return s_default;
            }
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyTable Values = new PropertyTable();

        public bool isEmpty => Values.Count == 0;
        public void Clear() => Values.Clear();
        public bool HasProperty(string name) => Values.TryGet(Shader.PropertyToID(name), out _);
        public bool HasProperty(int nameID) => Values.TryGet(nameID, out _);
        public void SetColor(string name, Color value) => Values.Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Values.Set(nameID, value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Values.TryGet(nameID, out object v) && v is Color c ? c : new Color(0f, 0f, 0f, 0f);
        public void SetVector(string name, Vector4 value) => Values.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Values.Set(nameID, value);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => Values.TryGet(nameID, out object v) && v is Vector4 x ? x : Vector4.zero;
        public void SetFloat(string name, float value) => Values.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Values.Set(nameID, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Values.TryGet(nameID, out object v) && v is float f ? f : 0f;
        public void SetTexture(string name, Texture value) => Values.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Values.Set(nameID, value);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Values.TryGet(nameID, out object v) ? v as Texture : null;
    }

    public class Texture : Object
    {
        internal int _width, _height;
        public virtual int width => _width;
        public virtual int height => _height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public int mipmapCount { get; internal set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;
        private TextureFormat _format;
        private bool _readable = true;

        private Texture2D() { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D dimensions must be positive: " + width + "x" + height);
            _format = textureFormat;
            // Only the count is recorded and no mip levels are stored, so every read and write
            // uses level 0. Unity keeps the pixels of each level.
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1;
            // A new texture's memory shows as Unity's light grey (205, 205, 205, 205).
            Resize(width, height, new Color(205f / 255f, 205f / 255f, 205f / 255f, 205f / 255f));
        }

        public TextureFormat format => _format;
        public bool isReadable => _readable;

        internal void Resize(int w, int h, Color fill)
        {
            _width = w; _height = h;
            _pixels = new Color[w * h];
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = fill;
        }

        private void CheckReadable()
        {
            if (!_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % _width) + _width) % _width; y = ((y % _height) + _height) % _height; }
            else { x = Math.Max(0, Math.Min(_width - 1, x)); y = Math.Max(0, Math.Min(_height - 1, y)); }
            return y * _width + x;
        }

        // 8-bit-per-channel formats keep colours as bytes, as the GPU copy would.
        private Color Store(Color c)
        {
            switch (_format)
            {
                case TextureFormat.RGBA32: case TextureFormat.ARGB32: case TextureFormat.BGRA32:
                    return new Color(Q(c.r), Q(c.g), Q(c.b), Q(c.a));
                case TextureFormat.RGB24:
                    return new Color(Q(c.r), Q(c.g), Q(c.b), 1f);
                // Every other format keeps the full float colour in this stub, so GetPixel returns
                // exactly what was set. Unity stores each format at its own precision: RGB565
                // loses low bits, and half formats round to 16-bit floats.
                default: return c;
            }
        }
        private static float Q(float v) => (float)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f) / 255f;

        public void SetPixel(int x, int y, Color color) { CheckReadable(); _pixels[Index(x, y)] = Store(color); }
        public Color GetPixel(int x, int y) { CheckReadable(); return _pixels[Index(x, y)]; }
        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != _pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) _pixels[i] = Store(colors[i]);
        }
        public Color[] GetPixels() { CheckReadable(); return (Color[])_pixels.Clone(); }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// In this stub Apply uploads nothing and ignores updateMipmaps; only the readable flag
        /// changes. Unity copies the pixels to the GPU and, when asked, regenerates the mip levels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable) _readable = false;
        }

        internal void LoadDecoded(int w, int h, bool markNonReadable)
        {
            CheckReadable();
            Resize(w, h, Color.white);
            _format = TextureFormat.ARGB32;
            if (mipmapCount > 1) mipmapCount = 1 + (int)Math.Floor(Math.Log(Math.Max(w, h), 2));
            if (markNonReadable) _readable = false;
        }
    }

    public static class ImageConversion
    {
        /// Accepts PNG only: width and height come from the IHDR chunk, the pixels are filled white.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (ReferenceEquals(tex, null)) throw new NullReferenceException("The texture is null");
            if (data == null || data.Length < 24) return false;
            // JPG data returns false here, whereas Unity decodes JPG as well as PNG.
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            for (int i = 0; i < sig.Length; i++) if (data[i] != sig[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0 || w > 16384 || h > 16384) return false;
            tex.LoadDecoded(w, h, markNonReadable);
            return true;
        }
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private Color[] _colors = new Color[0];
        private int[][] _subMeshes = { new int[0] };
        private IndexFormat _indexFormat = IndexFormat.UInt16;
        private Bounds _bounds;
        private bool _readable = true;

        public Mesh() { }

        public int vertexCount => _vertices.Length;
        public bool isReadable => _readable;
        public IndexFormat indexFormat { get => _indexFormat; set => _indexFormat = value; }
        public Bounds bounds { get => _bounds; set => _bounds = value; }
        public int subMeshCount
        {
            get => _subMeshes.Length;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                var resized = new int[value][];
                for (int i = 0; i < value; i++) resized[i] = i < _subMeshes.Length ? _subMeshes[i] : new int[0];
                _subMeshes = resized;
            }
        }

        /// Setting a different vertex count resizes the other vertex channels, as Unity does.
        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => SetVertexArray(value ?? new Vector3[0]);
        }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = Channel(value, "normals") ?? _normals; }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = Channel(value, "uv") ?? _uv; }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = Channel(value, "colors") ?? _colors; }
        public int[] triangles
        {
            get => _subMeshes.SelectMany(s => s).ToArray();
            set
            {
                int[] t = value ?? new int[0];
                if (!ValidTriangles(t)) return;
                _subMeshes = new[] { (int[])t.Clone() };
                RecalculateBounds();
            }
        }

        private void SetVertexArray(Vector3[] v)
        {
            int maxIndex = _subMeshes.SelectMany(s => s).DefaultIfEmpty(-1).Max();
            if (maxIndex >= v.Length)
            {
                Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                return;
            }
            if (v.Length != _vertices.Length)
            {
                if (_normals.Length > 0) Array.Resize(ref _normals, v.Length);
                if (_uv.Length > 0) Array.Resize(ref _uv, v.Length);
                if (_colors.Length > 0) Array.Resize(ref _colors, v.Length);
            }
            _vertices = (Vector3[])v.Clone();
        }

        private T[] Channel<T>(T[] value, string channel)
        {
            if (value == null || value.Length == 0) return new T[0];
            if (value.Length != _vertices.Length)
            {
                Debug.LogError("Mesh." + channel + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return null;
            }
            return (T[])value.Clone();
        }

        private bool ValidTriangles(IList<int> t)
        {
            if (t.Count % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return false; }
            foreach (int i in t)
            {
                if (i < 0 || i >= _vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + t.Count + ", VertexCount: " + _vertices.Length);
                    return false;
                }
                if (i > 65535 && _indexFormat == IndexFormat.UInt16)
                {
                    Debug.LogError("Failed setting triangles. Index " + i + " does not fit the 16-bit index format (set Mesh.indexFormat to UInt32).");
                    return false;
                }
            }
            return true;
        }

        public void SetVertices(List<Vector3> inVertices) => SetVertexArray(inVertices?.ToArray() ?? new Vector3[0]);
        public void SetVertices(Vector3[] inVertices) => SetVertexArray(inVertices ?? new Vector3[0]);
        public void GetVertices(List<Vector3> result) { result.Clear(); result.AddRange(_vertices); }
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void GetNormals(List<Vector3> result) { result.Clear(); result.AddRange(_normals); }
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // In this stub, channels other than 0 are dropped without an error. Unity stores them
            // as the extra UV sets, uv2 and up.
            if (channel == 0) uv = uvs?.ToArray();
        }
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= _subMeshes.Length) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            int[] t = triangles ?? new int[0];
            if (!ValidTriangles(t)) return;
            _subMeshes[submesh] = (int[])t.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= _subMeshes.Length) { Debug.LogError("Failed getting triangles. Submesh index is out of bounds."); return new int[0]; }
            return (int[])_subMeshes[submesh].Clone();
        }
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(GetTriangles(submesh)); }

        /// The axis-aligned box of all vertices (zero box at the origin when there are none).
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { _bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds();
            b.SetMinMax(min, max);
            _bounds = b;
        }

        /// Area-weighted face normals summed per vertex (split vertices are not merged, as in Unity).
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (int[] tris in _subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].sqrMagnitude > 0f ? n[i].normalized : Vector3.zero;
            _normals = n;
        }

        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) _readable = false; }
        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _uv = new Vector2[0]; _colors = new Color[0];
            _subMeshes = new[] { new int[0] };
            _bounds = new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh _mesh;
        private readonly Mesh[] _owned = new Mesh[1]; // readonly: a copied filter does not own the original's instance

        public Mesh sharedMesh { get => _mesh; set => _mesh = value; }
        /// Like Unity: the first read makes a copy ("<name> Instance") that this filter owns from then on.
        public Mesh mesh
        {
            get
            {
                if (!Alive(_mesh)) return null;
                if (!ReferenceEquals(_mesh, _owned[0]))
                {
                    string n = _mesh.name;
                    _owned[0] = Instantiate(_mesh);
                    _owned[0].name = n + " Instance";
                    _mesh = _owned[0];
                }
                return _mesh;
            }
            set => _mesh = value;
        }
    }

    public class Renderer : Component
    {
        private bool _enabled = true;
        private Material[] _materials = new Material[0];
        private readonly List<Material> _instances = new List<Material>(); // readonly: a copy does not own the original's instances
        private PropertyTable _block;
        private List<PropertyTable> _slotBlocks = new List<PropertyTable>();
        private Bounds? _localBoundsOverride;

        public bool enabled { get => _enabled; set => _enabled = value; }
        /// <summary>
        /// In this stub, visible means enabled and active in the hierarchy. Unity's isVisible is
        /// true only while some camera, the scene view included, actually renders the object.
        /// </summary>
        public bool isVisible => _enabled && gameObject != null && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value != null ? (Material[])value.Clone() : new Material[0];
        }
        /// Like Unity: a per-renderer copy ("<name> (Instance)") made once per slot, then reused.
        public Material material
        {
            get => _materials.Length > 0 ? InstanceAt(0) : null;
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { for (int i = 0; i < _materials.Length; i++) InstanceAt(i); return (Material[])_materials.Clone(); }
            set => sharedMaterials = value;
        }

        private Material InstanceAt(int i)
        {
            Material m = _materials[i];
            if (!Alive(m)) return null;
            if (_instances.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            _instances.Add(copy);
            _materials[i] = copy;
            return copy;
        }

        public bool HasPropertyBlock() => _block != null || _slotBlocks.Any(b => b != null);
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { _block = null; return; }
            _block = new PropertyTable();
            _block.CopyFrom(properties.Values);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            while (_slotBlocks.Count <= materialIndex) _slotBlocks.Add(null);
            if (properties == null) { _slotBlocks[materialIndex] = null; return; }
            var t = new PropertyTable();
            t.CopyFrom(properties.Values);
            _slotBlocks[materialIndex] = t;
        }
        /// Overwrites the block with this renderer's stored values (empty when none were set).
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.Values.CopyFrom(_block);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
            => dest.Values.CopyFrom(materialIndex >= 0 && materialIndex < _slotBlocks.Count ? _slotBlocks[materialIndex] : null);

        // The drawn geometry's box in the space of the returned transform (null: world space); false when there is none.
        internal virtual bool TryGetLocalBounds(out Bounds local, out Transform space)
        {
            local = default; space = transform;
            return false;
        }

        public Bounds localBounds
        {
            get
            {
                if (_localBoundsOverride.HasValue) return _localBoundsOverride.Value;
                return TryGetLocalBounds(out Bounds b, out _) ? b : new Bounds(Vector3.zero, Vector3.zero);
            }
            set => _localBoundsOverride = value;
        }
        public void ResetLocalBounds() => _localBoundsOverride = null;

        /// World axis-aligned box of the local bounds through the transform hierarchy; valid on inactive objects.
        public Bounds bounds
        {
            get
            {
                if (!TryGetLocalBounds(out Bounds local, out Transform space))
                    return new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);
                if (_localBoundsOverride.HasValue) local = _localBoundsOverride.Value;
                return space == null ? local : TransformBounds(local, space.localToWorldMatrix);
            }
        }

        internal static Bounds TransformBounds(Bounds local, Matrix4x4 m)
        {
            Vector3 c = local.center, e = local.extents;
            Vector3 min = default, max = default;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(c.x + ((i & 1) != 0 ? e.x : -e.x), c.y + ((i & 2) != 0 ? e.y : -e.y), c.z + ((i & 4) != 0 ? e.z : -e.z));
                Vector3 w = m.MultiplyPoint3x4(corner);
                if (i == 0) { min = w; max = w; } else { min = Vector3.Min(min, w); max = Vector3.Max(max, w); }
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            return b;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override bool TryGetLocalBounds(out Bounds local, out Transform space)
        {
            space = transform;
            MeshFilter filter = gameObject != null ? gameObject.GetComponent<MeshFilter>() : null;
            Mesh m = filter != null ? filter.sharedMesh : null;
            local = Alive(m) ? m.bounds : default;
            return Alive(m);
        }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class SkinnedMeshRenderer : Renderer
    {
        private Mesh _mesh;
        private Transform _rootBone;
        private Transform[] _bones = new Transform[0];

        public Mesh sharedMesh { get => _mesh; set => _mesh = value; }
        public Transform rootBone { get => _rootBone; set => _rootBone = value; }
        public Transform[] bones { get => (Transform[])_bones.Clone(); set => _bones = value != null ? (Transform[])value.Clone() : new Transform[0]; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }

        /// The box is relative to rootBone when one is set, as in Unity.
        internal override bool TryGetLocalBounds(out Bounds local, out Transform space)
        {
            space = _rootBone != null ? _rootBone : transform;
            local = Alive(_mesh) ? _mesh.bounds : default;
            return Alive(_mesh);
        }

        /// Copies the mesh as it is (this stand-in does no skinning).
        public void BakeMesh(Mesh mesh)
        {
            if (!Alive(_mesh) || mesh == null) return;
            mesh.Clear();
            mesh.indexFormat = _mesh.indexFormat;
            mesh.vertices = _mesh.vertices;
            mesh.normals = _mesh.normals;
            mesh.uv = _mesh.uv;
            mesh.subMeshCount = _mesh.subMeshCount;
            for (int i = 0; i < _mesh.subMeshCount; i++) mesh.SetTriangles(_mesh.GetTriangles(i), i, false);
            mesh.RecalculateBounds();
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        private Gradient _gradient = new Gradient();

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            _positions[index] = position;
        }
        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= _positions.Length) { Debug.LogError("LineRenderer.GetPosition index out of bounds!"); return Vector3.zero; }
            return _positions[index];
        }
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < Math.Min(positions.Length, _positions.Length); i++) _positions[i] = positions[i]; }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, _positions.Length); Array.Copy(_positions, positions, n); return n; }

        public Gradient colorGradient { get => _gradient.Copy(); set => _gradient = value != null ? value.Copy() : new Gradient(); }
        public Color startColor { get => _gradient.Evaluate(0f); set => _gradient.SetEnd(value, true); }
        public Color endColor { get => _gradient.Evaluate(1f); set => _gradient.SetEnd(value, false); }

        internal override bool TryGetLocalBounds(out Bounds local, out Transform space)
        {
            space = transform;
            local = default;
            if (_positions.Length == 0) return false;
            Vector3 min = _positions[0], max = _positions[0];
            foreach (Vector3 p in _positions) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            Vector3 half = Vector3.one * (0.5f * widthMultiplier * Math.Max(startWidth, endWidth));
            local.SetMinMax(min - half, max + half);
            if (useWorldSpace) space = null;
            return true;
        }
    }

    public sealed class TrailRenderer : Renderer
    {
        private Gradient _gradient = new Gradient();

        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public float minVertexDistance { get; set; } = 0.1f;
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Gradient colorGradient { get => _gradient.Copy(); set => _gradient = value != null ? value.Copy() : new Gradient(); }
        public Color startColor { get => _gradient.Evaluate(0f); set => _gradient.SetEnd(value, true); }
        public Color endColor { get => _gradient.Evaluate(1f); set => _gradient.SetEnd(value, false); }
        /// <summary>
        /// This stub records no trail points, so Clear has nothing to remove. Because
        /// TryGetLocalBounds is not overridden, bounds is a zero-size box at the transform position
        /// rather than the trail's extent as in Unity.
        /// </summary>
        public void Clear() { }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
    }

    public sealed class Animator : Behaviour
    {
        /// <summary>
        /// Only these two settings are held and no animation is evaluated, so nothing moves the
        /// transforms the way Unity's Animator does.
        /// </summary>
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }
        /// Both getters return copies, as in Unity.
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])_colorKeys.Clone(); set => _colorKeys = Sorted(value, k => k.time); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])_alphaKeys.Clone(); set => _alphaKeys = Sorted(value, k => k.time); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        private static T[] Sorted<T>(T[] keys, Func<T, float> time) => keys == null ? new T[0] : keys.Take(8).OrderBy(time).ToArray();

        public Color Evaluate(float time)
        {
            float t = Math.Max(0f, Math.Min(1f, time));
            Color c = _colorKeys.Length == 0 ? Color.white : Sample(_colorKeys, t, k => k.time, k => k.color, Color.Lerp);
            float a = _alphaKeys.Length == 0 ? 1f : Sample(_alphaKeys, t, k => k.time, k => k.alpha, (x, y, f) => x + (y - x) * f);
            return new Color(c.r, c.g, c.b, a);
        }

        private T Sample<K, T>(K[] keys, float t, Func<K, float> time, Func<K, T> value, Func<T, T, float, T> lerp)
        {
            if (t <= time(keys[0])) return value(keys[0]);
            for (int i = 1; i < keys.Length; i++)
            {
                if (t > time(keys[i])) continue;
                // In this stub PerceptualBlend interpolates linearly, the same as Blend. Unity
                // blends that mode in a perceptual colour space, so mid-gradient colours differ.
                if (mode == GradientMode.Fixed) return value(keys[i]);
                float span = time(keys[i]) - time(keys[i - 1]);
                return lerp(value(keys[i - 1]), value(keys[i]), span > 0f ? (t - time(keys[i - 1])) / span : 1f);
            }
            return value(keys[keys.Length - 1]);
        }

        internal Gradient Copy() => new Gradient { _colorKeys = colorKeys, _alphaKeys = alphaKeys, mode = mode };

        // startColor/endColor of lines and trails are shorthands for the first/last keys.
        internal void SetEnd(Color c, bool start)
        {
            if (_colorKeys.Length == 0) _colorKeys = new[] { new GradientColorKey(c, start ? 0f : 1f) };
            if (_alphaKeys.Length == 0) _alphaKeys = new[] { new GradientAlphaKey(c.a, start ? 0f : 1f) };
            int ci = start ? 0 : _colorKeys.Length - 1, ai = start ? 0 : _alphaKeys.Length - 1;
            _colorKeys[ci].color = new Color(c.r, c.g, c.b, 1f);
            _alphaKeys[ai].alpha = c.a;
        }
    }

    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        private Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys) { _keys = keys == null ? new Keyframe[0] : keys.OrderBy(k => k.time).ToArray(); }
        public AnimationCurve() : this(new Keyframe[0]) { }

        public Keyframe[] keys { get => (Keyframe[])_keys.Clone(); set => _keys = value == null ? new Keyframe[0] : value.OrderBy(k => k.time).ToArray(); }
        public int length => _keys.Length;
        public Keyframe this[int index] => _keys[index];

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe key)
        {
            if (_keys.Any(k => k.time == key.time)) return -1;
            _keys = _keys.Concat(new[] { key }).OrderBy(k => k.time).ToArray();
            return Array.FindIndex(_keys, k => k.time == key.time);
        }

        /// Hermite interpolation between keys with their tangents, clamped outside the key range.
        public float Evaluate(float time)
        {
            if (_keys.Length == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            Keyframe last = _keys[_keys.Length - 1];
            if (time >= last.time) return last.value;
            int i = 1;
            while (_keys[i].time < time) i++;
            Keyframe a = _keys[i - 1], b = _keys[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            // Each segment is an unweighted Hermite curve. Keyframe here carries no tangent
            // weights, so curves that rely on Unity's weighted tangents evaluate differently.
            float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * a.outTangent * dt
                 + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * b.inTangent * dt;
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float s = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, s), new Keyframe(timeEnd, valueEnd, s, 0f));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    /// Unity's built-in primitive meshes (shared, like Unity's) in their standard sizes.
    internal static class PrimitiveMeshes
    {
        private static readonly Dictionary<PrimitiveType, Mesh> s_meshes = new Dictionary<PrimitiveType, Mesh>();

        internal static Mesh Get(PrimitiveType type)
        {
            lock (s_meshes)
            {
                if (s_meshes.TryGetValue(type, out Mesh m) && Object.Alive(m)) return m;
                m = Build(type);
                m.name = type.ToString();
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                s_meshes[type] = m;
                return m;
            }
        }

        private static Mesh Build(PrimitiveType type)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                    foreach (Vector3 normal in axes)
                    {
                        Vector3 u = Math.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, normal);
                        Vector3 w = Vector3.Cross(normal, u);
                        Quad(v, n, uv, t, normal * 0.5f, u * 0.5f, w * 0.5f, normal);
                    }
                    break;
                case PrimitiveType.Quad:
                    Quad(v, n, uv, t, Vector3.zero, new Vector3(-0.5f, 0f, 0f), new Vector3(0f, 0.5f, 0f), Vector3.back);
                    break;
                case PrimitiveType.Plane:
                    for (int z = 0; z <= 10; z++)
                        for (int x = 0; x <= 10; x++)
                        {
                            v.Add(new Vector3(5f - x, 0f, 5f - z)); n.Add(Vector3.up); uv.Add(new Vector2(x / 10f, z / 10f));
                            if (x < 10 && z < 10)
                            {
                                int i = z * 11 + x;
                                t.AddRange(new[] { i, i + 11, i + 1, i + 1, i + 11, i + 12 });
                            }
                        }
                    break;
                // The sphere, capsule and cylinder here use 24 segments and do not match the
                // vertex count or vertex order of Unity's built-in meshes, although their sizes
                // agree. Code that depends on exact vertex indices of those primitives will see
                // different values.
                case PrimitiveType.Sphere:
                    Revolve(v, n, uv, t, 24, Enumerable.Range(0, 17).Select(r => (Math.PI * r / 16, 0f)));
                    break;
                case PrimitiveType.Capsule:
                    // Lower hemisphere centred at y = -0.5, upper at +0.5 (radius 0.5, height 2); the equator ring is doubled.
                    Revolve(v, n, uv, t, 24, Enumerable.Range(0, 9).Select(r => (Math.PI * r / 16, -0.5f))
                        .Concat(Enumerable.Range(8, 9).Select(r => (Math.PI * r / 16, 0.5f))));
                    break;
                case PrimitiveType.Cylinder:
                    const int seg = 24;
                    for (int ring = 0; ring < 2; ring++)
                        for (int i = 0; i <= seg; i++)
                        {
                            double a = 2 * Math.PI * i / seg;
                            var dir = new Vector3((float)Math.Cos(a), 0f, (float)Math.Sin(a));
                            v.Add(dir * 0.5f + Vector3.up * (ring == 0 ? -1f : 1f)); n.Add(dir); uv.Add(new Vector2((float)i / seg, ring));
                        }
                    for (int i = 0; i < seg; i++) t.AddRange(new[] { i, i + seg + 1, i + 1, i + 1, i + seg + 1, i + seg + 2 });
                    foreach (float y in new[] { -1f, 1f })
                    {
                        int centre = v.Count;
                        v.Add(new Vector3(0f, y, 0f)); n.Add(new Vector3(0f, y, 0f)); uv.Add(new Vector2(0.5f, 0.5f));
                        for (int i = 0; i <= seg; i++)
                        {
                            double a = 2 * Math.PI * i / seg;
                            v.Add(new Vector3(0.5f * (float)Math.Cos(a), y, 0.5f * (float)Math.Sin(a))); n.Add(new Vector3(0f, y, 0f));
                            uv.Add(new Vector2(0.5f + 0.5f * (float)Math.Cos(a), 0.5f + 0.5f * (float)Math.Sin(a)));
                        }
                        for (int i = 0; i < seg; i++)
                            t.AddRange(y > 0 ? new[] { centre, centre + i + 2, centre + i + 1 } : new[] { centre, centre + i + 1, centre + i + 2 });
                    }
                    break;
            }
            var mesh = new Mesh();
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0, true);
            return mesh;
        }

        private static void Quad(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, Vector3 centre, Vector3 u, Vector3 w, Vector3 normal)
        {
            int b = v.Count;
            v.Add(centre - u - w); v.Add(centre + u - w); v.Add(centre - u + w); v.Add(centre + u + w);
            for (int i = 0; i < 4; i++) n.Add(normal);
            uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(1f, 0f)); uv.Add(new Vector2(0f, 1f)); uv.Add(new Vector2(1f, 1f));
            t.AddRange(new[] { b, b + 2, b + 1, b + 2, b + 3, b + 1 });
        }

        // A surface of revolution around Y: rings of a radius-0.5 sphere at the polar angle a (0 = bottom), shifted by dy.
        private static void Revolve(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, int segments, IEnumerable<(double a, float dy)> ringList)
        {
            var ringArray = ringList.ToArray();
            int rings = ringArray.Length - 1;
            for (int r = 0; r <= rings; r++)
            {
                double a = ringArray[r].a;
                var pn = new Vector2((float)Math.Sin(a), -(float)Math.Cos(a));
                var p = new Vector2(0.5f * pn.x, 0.5f * pn.y + ringArray[r].dy);
                for (int s = 0; s <= segments; s++)
                {
                    double phi = 2 * Math.PI * s / segments;
                    float cx = (float)Math.Cos(phi), cz = (float)Math.Sin(phi);
                    v.Add(new Vector3(p.x * cx, p.y, p.x * cz));
                    n.Add(new Vector3(pn.x * cx, pn.y, pn.x * cz));
                    uv.Add(new Vector2((float)s / segments, (float)r / rings));
                }
            }
            int row = segments + 1;
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segments; s++)
                {
                    int i = r * row + s;
                    t.AddRange(new[] { i, i + row, i + 1, i + 1, i + row, i + row + 1 });
                }
        }
    }

    public sealed partial class GameObject
    {
        /// A GameObject named after the type with a MeshFilter (Unity's shared built-in mesh), a MeshRenderer
        /// with the default material and the matching collider.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = PrimitiveMeshes.Get(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = PrimitiveMeshes.Get(type); break;
            }
            return go;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum BlendOp { Add, Subtract, ReverseSubtract, Min, Max }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}
