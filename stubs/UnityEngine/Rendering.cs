// Stand-in for the engine's rendering objects. Nothing is drawn: shaders are named placeholders
// that take any property, materials keep the values written to them, textures and meshes are blank.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new();
        private static readonly Dictionary<string, int> Ids = new();

        /// <summary>A placeholder shader of that name; the same one for every call.</summary>
        public static Shader Find(string name)
        {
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

        /// <summary>The placeholder shaders take every property.</summary>
        public bool HasProperty(int id) => shader != null;
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetColor(int id, Color c) => _values[id] = c;
        public void SetColor(string name, Color c) => SetColor(Shader.PropertyToID(name), c);
        public Color GetColor(int id) => _values.TryGetValue(id, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(int id, float f) => _values[id] = f;
        public void SetTexture(int id, Texture t) => _values[id] = t;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture => _white ??= new Texture2D(4, 4) { name = "white" };
    }

    public class Mesh : Object { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
    }

    public class MeshRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider { }
    public class SphereCollider : Collider { }
    public class CapsuleCollider : Collider { }

    public class Font : Object { }

    public static class Resources
    {
        /// <summary>Built-in resources are blank placeholders of the asked type.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
