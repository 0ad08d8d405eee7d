// Stand-in for the engine's rendering objects. Nothing is drawn: shaders are named placeholders
// that take any property, materials and property blocks keep the values written to them, textures
// keep their pixels, renderers keep their settings and report bounds from their mesh and transform,
// and the immediate-mode calls (Graphics, GL) only check that they are used in pairs.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public struct Color32
    {
        public byte r, g, b, a;
        public static implicit operator Color32(Color c) => new() { r = Byte(c.r), g = Byte(c.g), b = Byte(c.b), a = Byte(c.a) };
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        private static byte Byte(float f) => (byte)Mathf.RoundToInt(Mathf.Clamp01(f) * 255f);
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new();
        private static readonly Dictionary<string, int> Ids = new();

        /// <summary>A placeholder shader of that name; the same one for every call.</summary>
        public static Shader Find(string name)
        {
            // Unity returns null for a shader it cannot find, but this stub never does: it makes
            // and keeps a placeholder for any unknown name, so later calls with that name give the
            // same object.
            if (!Known.TryGetValue(name, out Shader s)) Known[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> _values = new();
        private readonly HashSet<string> _keywords = new();
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int MainTexStId = Shader.PropertyToID("_MainTex_ST");

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            _values = new Dictionary<int, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => _values.TryGetValue(MainTexId, out object v) ? v as Texture : null; set => SetTexture(MainTexId, value); }
        /// <summary>Tiling and offset of the main texture, kept as _MainTex_ST (scale xy, offset zw).</summary>
        public Vector2 mainTextureScale
        {
            get { Vector4 st = MainTexSt; return new Vector2(st.x, st.y); }
            set { Vector4 st = MainTexSt; _values[MainTexStId] = new Vector4(value.x, value.y, st.z, st.w); }
        }
        public Vector2 mainTextureOffset
        {
            get { Vector4 st = MainTexSt; return new Vector2(st.z, st.w); }
            set { Vector4 st = MainTexSt; _values[MainTexStId] = new Vector4(st.x, st.y, value.x, value.y); }
        }
        private Vector4 MainTexSt => _values.TryGetValue(MainTexStId, out object v) && v is Vector4 st ? st : new Vector4(1f, 1f, 0f, 0f);

        /// <summary>The placeholder shaders take every property.</summary>
        public bool HasProperty(int id) => shader != null;
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetColor(int id, Color c) => _values[id] = c;
        public void SetColor(string name, Color c) => SetColor(Shader.PropertyToID(name), c);
        public Color GetColor(int id) => _values.TryGetValue(id, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(int id, float f) => _values[id] = f;
        public void SetFloat(string name, float f) => SetFloat(Shader.PropertyToID(name), f);
        /// <summary>Integers are kept as floats, as the engine stores them.</summary>
        public void SetInt(string name, int i) => SetFloat(name, i);
        public void SetTexture(int id, Texture t) => _values[id] = t;
        public void SetTexture(string name, Texture t) => SetTexture(Shader.PropertyToID(name), t);
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        /// <summary>Nothing is drawn, so every pass is ready.</summary>
        public bool SetPass(int pass) => true;
    }

    /// <summary>Per-renderer overrides of material values.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> Values = new();
        public void SetVector(string name, Vector4 value) => Values[Shader.PropertyToID(name)] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    /// <summary>Keeps its pixels as 8-bit RGBA; new pixels are transparent black.</summary>
    public class Texture2D : Texture
    {
        private static Texture2D _white;
        private readonly Color32[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// Unity builds the texture in the given format, with mipmaps when mipChain is set, but
        /// this stub ignores both arguments and always keeps 8-bit RGBA pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4) { name = "white" };
                for (int i = 0; i < _white._pixels.Length; i++) _white._pixels[i] = Color.white;
                return _white;
            }
        }

        /// <summary>Coordinates outside the texture are clamped or repeated by the wrap mode.</summary>
        public void SetPixel(int x, int y, Color color) => _pixels[Index(x, y)] = color;
        public Color GetPixel(int x, int y) => _pixels[Index(x, y)];
        /// <summary>Uploads to the GPU in the engine; the pixels are already kept here.</summary>
        public void Apply() { }

        private int Index(int x, int y) => Wrap(y, height) * width + Wrap(x, width);
        private int Wrap(int i, int n) =>
            wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(i, 0, n - 1) : ((i % n) + n) % n;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new() { texture = texture, rect = rect, name = texture != null ? texture.name : "" };
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private readonly HashSet<Material> _instances = new();
        private readonly MaterialPropertyBlock _block = new();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])(value ?? new Material[0]).Clone(); }

        /// <summary>This renderer's own copies of its materials: made on first use, then reused.</summary>
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _materials.Length; i++)
                {
                    Material m = _materials[i];
                    if (m == null || _instances.Contains(m)) continue;
                    _materials[i] = new Material(m) { name = m.name + " (Instance)" };
                    _instances.Add(_materials[i]);
                }
                return (Material[])_materials.Clone();
            }
        }

        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(transform.position, transform.rotation, transform.lossyScale);

        /// <summary>World box around the drawn mesh's box; a point at the object when there is no mesh.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = DrawnMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Vector3 lo = local.min, hi = local.max;
                Vector3 min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = transform.TransformPoint(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
                    min = new Vector3(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y), Mathf.Min(min.z, p.z));
                    max = new Vector3(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y), Mathf.Max(max.z, p.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        internal virtual Mesh DrawnMesh => null;

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block.Values.Clear();
            if (properties != null) foreach (KeyValuePair<int, object> kv in properties.Values) _block.Values[kv.Key] = kv.Value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Values.Clear();
            foreach (KeyValuePair<int, object> kv in _block.Values) dest.Values[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh DrawnMesh
        {
            get { MeshFilter f = GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Mesh DrawnMesh => sharedMesh;

        /// <summary>There are no bones to pose, so the bake is the shared mesh in the renderer's
        /// space, scaled by the object's world scale when useScale is set.</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (sharedMesh == null) { mesh.Clear(); return; }
            sharedMesh.CopyTo(mesh);
            if (useScale) mesh.Scale(transform.lossyScale);
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[2];
        public int positionCount
        {
            get => _positions.Length;
            set => System.Array.Resize(ref _positions, Mathf.Max(0, value));
        }
        /// <summary>Takes as many points as positionCount allows.</summary>
        public void SetPositions(Vector3[] positions) =>
            System.Array.Copy(positions, _positions, Mathf.Min(positions.Length, _positions.Length));
    }

    public class LODGroup : Component
    {
        /// <summary>The level shown whatever the distance; -1 lets distance choose.</summary>
        internal int forcedLevel = -1;
        public void ForceLOD(int index) => forcedLevel = index;
    }

    public class Font : Object { }

    /// <summary>
    /// Unity's GetBuiltinResource loads the engine's own asset at that path. This stub makes a new
    /// blank object of type T on every call, so two calls never return the same object.
    /// </summary>
    public static class Resources
    {
        /// <summary>Built-in resources are blank placeholders of the asked type.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    /// <summary>Draw calls: nothing is drawn.</summary>
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder,
            int topBorder, int bottomBorder, Color color, Material mat) { }
    }

    /// <summary>Immediate-mode drawing: nothing is drawn, but matrix pushes and pops, and Begin
    /// and End, must pair up as in the engine, which reports the mismatch.</summary>
    public static class GL
    {
        public const int QUADS = 7;
        private static int _pushed;
        private static bool _begun;

        public static void PushMatrix() => _pushed++;
        public static void PopMatrix()
        {
            if (_pushed == 0) { Debug.LogError("GL.PopMatrix: matrix stack underflow"); return; }
            _pushed--;
        }
        public static void LoadOrtho() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }

        public static void Begin(int mode)
        {
            if (_begun) Debug.LogError("GL.Begin called again before GL.End");
            _begun = true;
        }
        public static void End()
        {
            if (!_begun) Debug.LogError("GL.End called without GL.Begin");
            _begun = false;
        }
        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex3(float x, float y, float z) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CompareFunction { LessEqual = 4, Always = 8 }
}
