// Stand-in for UnityEngine's rendering types. Nothing is drawn: renderers, materials, meshes,
// textures, cameras and lights keep what they are given, so the host can show it. Camera.Render
// is a plain renderer stand-in that leaves its target blank. Images are decoded and encoded
// through the StbImageSharp and StbImageWriteSharp packages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        /// <summary>
        /// Only these shader names are found, and each lists only these properties. So HasProperty
        /// is false for anything else, such as the Standard shader's _Glossiness, unlike Unity.
        /// </summary>
        private static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex" },
            ["Unlit/Texture"] = new[] { "_MainTex" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
            ["UI/Default"] = new[] { "_MainTex", "_Color" },
            ["Hidden/Internal-Colored"] = new[] { "_Color" },
            ["Universal Render Pipeline/Lit"] = new[] { "_BaseMap", "_Color" },
        };
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        internal string[] Properties = Array.Empty<string>();

        public static Shader Find(string name)
        {
            if (!BuiltIn.TryGetValue(name, out var props)) return null;
            if (!Loaded.TryGetValue(name, out var s)) Loaded[name] = s = new Shader { name = name, Properties = props };
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Vector2> _scales = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, int> _ints = new Dictionary<string, int>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? "Material"; }

        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
            foreach (var kv in source._scales) _scales[kv.Key] = kv.Value;
            foreach (var kv in source._ints) _ints[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;

        private string MainTexName => HasProperty("_MainTex") || !HasProperty("_BaseMap") ? "_MainTex" : "_BaseMap";

        public Color color
        {
            get => _colors.TryGetValue("_Color", out var c) ? c : Color.white;
            set => _colors["_Color"] = value;
        }

        public Texture mainTexture { get => GetTexture(MainTexName); set => SetTexture(MainTexName, value); }

        public bool HasProperty(string name) => shader != null && shader.Properties.Contains(name);
        public void SetInt(string name, int value) => _ints[name] = value;
        public void SetTexture(string name, Texture t) => _textures[name] = t;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var t) ? t : null;
        public void SetTextureScale(string name, Vector2 s) => _scales[name] = s;
        public Vector2 GetTextureScale(string name) => _scales.TryGetValue(name, out var s) ? s : new Vector2(1, 1);
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[1];
        private readonly HashSet<Material> _own = new HashSet<Material>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial { get => _materials[0]; set => _materials[0] = value; }

        /// <summary>This renderer's own copy, made on first use, as in Unity.</summary>
        public Material material
        {
            get => Own(0);
            set { _materials[0] = value; _own.Add(value); }
        }

        public Il2CppReferenceArray<Material> materials
        {
            get { for (int i = 0; i < _materials.Length; i++) Own(i); return new Il2CppReferenceArray<Material>(_materials.ToArray()); }
        }

        private Material Own(int i)
        {
            var m = _materials[i];
            if (m != null && !_own.Contains(m)) { m = new Material(m) { name = m.name + " (Instance)" }; _materials[i] = m; _own.Add(m); }
            return m;
        }

        public virtual Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var b = new Bounds(transform.position, Vector3.zero);
                if (mesh == null || mesh.Vertices.Length == 0) return b;
                var lb = mesh.bounds;
                b = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(lb.center + new Vector3((i & 1) == 0 ? -lb.extents.x : lb.extents.x,
                        (i & 2) == 0 ? -lb.extents.y : lb.extents.y, (i & 4) == 0 ? -lb.extents.z : lb.extents.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _points = Array.Empty<Vector3>();
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => _points.Length;
            set => Array.Resize(ref _points, value);
        }

        public void SetPosition(int index, Vector3 p) => _points[index] = p;
        public Vector3 GetPosition(int index) => _points[index];

        public override Bounds bounds
        {
            get
            {
                if (_points.Length == 0) return new Bounds(transform.position, Vector3.zero);
                var pts = _points.Select(p => useWorldSpace ? p : transform.TransformPoint(p)).ToArray();
                var b = new Bounds(pts[0], Vector3.zero);
                foreach (var p in pts) b.Encapsulate(p);
                return b;
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        internal Vector3[] Vertices = Array.Empty<Vector3>();
        internal Color[] Colors = Array.Empty<Color>();
        internal int[] Triangles = Array.Empty<int>();

        public Il2CppStructArray<Vector3> vertices { get => Vertices; set => Vertices = value.ToArray(); }
        public Il2CppStructArray<Color> colors { get => Colors; set => Colors = value.ToArray(); }
        /// <summary>
        /// Assigning triangles here leaves bounds unchanged, while Unity recalculates the bounds
        /// when a triangle array is assigned. Here bounds change only through RecalculateBounds or
        /// the bounds setter.
        /// </summary>
        public Il2CppStructArray<int> triangles { get => Triangles; set => Triangles = value.ToArray(); }
        public int vertexCount => Vertices.Length;
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (Vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(Vertices[0], Vector3.zero);
            foreach (var v in Vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>The corners of a built-in primitive's shape.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            // Unity's primitives are full meshes with triangles. Here the mesh holds only the
            // distinct corners of the shape's box and no triangles: 8 for most types, and 4 for a
            // Quad, whose zero depth makes corners coincide. A Sphere gets a cube's corners.
            Vector3 e = type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule ? new Vector3(0.5f, 1f, 0.5f)
                : type == PrimitiveType.Quad ? new Vector3(0.5f, 0.5f, 0f) : new Vector3(0.5f, 0.5f, 0.5f);
            var verts = new List<Vector3>();
            for (int i = 0; i < 8; i++)
            {
                var v = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                if (!verts.Contains(v)) verts.Add(v);
            }
            var m = new Mesh { name = type.ToString(), Vertices = verts.ToArray() };
            m.RecalculateBounds();
            return m;
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;
        private static Texture2D _white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// format and mipChain are ignored. Pixels are kept as float Colors, so values read back
        /// are not rounded to the 8 bits per channel that an RGBA32 texture stores in Unity.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            _pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null) { _white = new Texture2D(4, 4) { name = "UnityWhite" }; _white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); }
                return _white;
            }
        }

        public void SetPixels(Il2CppStructArray<Color> colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("SetPixels: wrong number of pixels");
            _pixels = colors.ToArray();
        }

        public Color[] GetPixels() => _pixels.ToArray();
        /// <summary>
        /// Empty because pixels live only in this array, so there is nothing to upload; Unity's
        /// Apply copies the changes to the GPU.
        /// </summary>
        public void Apply() { }

        internal void Resize(int w, int h, Color[] pixels) { width = w; height = h; _pixels = pixels; }

        /// <summary>Copies from the active render target into this texture at (x, y).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            for (int x = 0; x < (int)source.width; x++)
            {
                int dx = destX + x, dy = destY + y;
                if (dx >= width || dy >= height) continue;
                // With no active render target, Unity reads from the screen; this stub writes
                // black.
                _pixels[dy * width + dx] = rt == null ? Color.black : rt.Pixels[((int)source.y + y) * rt.width + (int)source.x + x];
            }
        }
    }

    public class RenderTexture : Texture
    {
        internal Color[] Pixels;
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width; this.height = height;
            Pixels = Enumerable.Repeat(new Color(0, 0, 0, 1), width * height).ToArray();
        }

        public void Release() { }
        /// <summary>
        /// Unity reuses pooled render textures here. This stub allocates a fresh one on each call,
        /// and ReleaseTemporary destroys it instead of returning it to a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth) => new RenderTexture(width, height, depth) { name = "TempBuffer" };
        public static void ReleaseTemporary(RenderTexture rt) => Destroy(rt);
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPG into the texture, which takes the picture's size.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data.ToArray(), StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            var px = new Color[img.Width * img.Height];
            for (int y = 0; y < img.Height; y++)
            for (int x = 0; x < img.Width; x++)
            {
                // Unity's rows run bottom-up.
                int i = ((img.Height - 1 - y) * img.Width + x) * 4;
                px[y * img.Width + x] = new Color(img.Data[i] / 255f, img.Data[i + 1] / 255f, img.Data[i + 2] / 255f, img.Data[i + 3] / 255f);
            }
            tex.Resize(img.Width, img.Height, px);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var px = tex.GetPixels();
            var data = new byte[tex.width * tex.height * 4];
            for (int y = 0; y < tex.height; y++)
            for (int x = 0; x < tex.width; x++)
            {
                var c = px[(tex.height - 1 - y) * tex.width + x];
                int i = (y * tex.width + x) * 4;
                data[i] = (byte)(Mathf.Clamp01(c.r) * 255); data[i + 1] = (byte)(Mathf.Clamp01(c.g) * 255);
                data[i + 2] = (byte)(Mathf.Clamp01(c.b) * 255); data[i + 3] = (byte)(Mathf.Clamp01(c.a) * 255);
            }
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(data, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// A plain settable property, null until assigned. Unity's Camera.main is read-only and
        /// finds the enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public float nearClipPlane { get; set; } = 0.3f;
        public float fieldOfView { get; set; } = 60f;
        public RenderTexture targetTexture { get; set; }

        public void CopyFrom(Camera other)
        {
            nearClipPlane = other.nearClipPlane; fieldOfView = other.fieldOfView;
            stereoTargetEye = other.stereoTargetEye; targetTexture = other.targetTexture;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
        }

        /// <summary>Draws nothing: the target stays blank.</summary>
        public void Render() { }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }
}
