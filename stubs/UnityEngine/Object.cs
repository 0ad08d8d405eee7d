// Stand-in for the engine's object model: Object (with the engine's "destroyed equals null"),
// ScriptableObject, GameObject with its components and active state, Component, Behaviour and
// MonoBehaviour. Lifecycle messages (Awake, OnEnable, Start, Update, ...) are found by name, as
// the engine does, and run by Engine (Engine.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private string _name = "";
        internal bool destroyed;
        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) =>
            IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        private static bool IsNull(Object o) => o is null || o.destroyed;
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>Destroys at the end of the frame, or once the delay (seconds) has passed.</summary>
        public static void Destroy(Object o, float delay = 0f)
        {
            if (IsNull(o)) return;
            Engine.DestroyLater(o, Time.time + delay);
        }

        public static void DestroyImmediate(Object o)
        {
            if (IsNull(o)) return;
            o.DestroyNow();
        }

        internal virtual void DestroyNow() => destroyed = true;

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }

        /// <summary>
        /// The sort mode is ignored, so results come in the order of Engine.Live and of each
        /// object's components, while Unity sorts by instance ID when asked for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object =>
            Engine.Live.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject o = Instantiate(original, (Transform)null);
            o.transform.SetPositionAndRotation(position, rotation);
            return o;
        }

        /// <summary>
        /// Copies a whole hierarchy the way the engine does: every component's fields are copied,
        /// references into the copied hierarchy point at the copies, lists and arrays are copied,
        /// [NonSerialized] fields and events keep the copy's own value, and the copies wake once the whole
        /// hierarchy stands (only if they are active).
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = Copy(original, parent, map);
            root.name = original.name + "(Clone)";
            // Unity copies only public and [SerializeField] fields on Instantiate. Here every
            // instance field not marked [NonSerialized] is copied, private ones included, so a
            // private field set at run time carries over to the clone.
            foreach (var (from, to) in map)
                if (to is Component c && c is not Transform)
                    for (Type type = c.GetType(); type != typeof(Object); type = type.BaseType)
                        foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if ((f.Attributes & FieldAttributes.NotSerialized) == 0 && f.DeclaringType != typeof(Component) && f.DeclaringType != typeof(MonoBehaviour) &&
                                !typeof(Delegate).IsAssignableFrom(f.FieldType) && Copied(f.GetValue(from), map, out object v))
                                f.SetValue(c, v);
            foreach (MonoBehaviour b in map.Values.OfType<MonoBehaviour>()) Engine.Added(b);
            return root;
        }

        private static GameObject Copy(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject o = new(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            o.SetActive(src.activeSelf);
            if (src.transform is RectTransform) o.UseRect();
            o.transform.SetParent(parent, false);
            o.transform.localPosition = src.transform.localPosition;
            o.transform.localRotation = src.transform.localRotation;
            o.transform.localScale = src.transform.localScale;
            map[src] = o;
            map[src.transform] = o.transform;
            foreach (Component c in src.Components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                o.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.transform.Children) Copy(child.gameObject, o.transform, map);
            return o;
        }

        /// <summary>Gives the value for the copy; false leaves the copy's own (fresh) value.</summary>
        private static bool Copied(object value, Dictionary<Object, Object> map, out object copy)
        {
            copy = value;
            // Listeners added while running belong to the object they were added to.
            if (value is Events.UnityEvent) return false;
            if (value is Object o) { if (map.TryGetValue(o, out Object to)) copy = to; return true; }
            if (value is Array a)
            {
                var n = (Array)a.Clone();
                for (int i = 0; i < n.Length; i++) if (n.GetValue(i) is Object e && map.TryGetValue(e, out Object to)) n.SetValue(to, i);
                copy = n;
                return true;
            }
            if (value is IList l && value.GetType().IsGenericType)
            {
                var n = (IList)Activator.CreateInstance(value.GetType());
                foreach (object e in l) n.Add(e is Object eo && map.TryGetValue(eo, out Object to) ? to : e);
                copy = n;
                return true;
            }
            // Any other reference value, such as an instance of a plain class, is handed over as
            // is, so the clone shares it with the original, where Unity gives the clone its own
            // copy of a [Serializable] class. Dictionaries and other non-list collections keep the
            // clone's fresh value.
            return value is not IEnumerable || value is string;
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity's CreateInstance also sends Awake and OnEnable to the new object; this one only
        /// runs the constructor.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;
        internal bool keepOnLoad;
        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Engine.Live.Add(this);
        }

        /// <summary>Objects in the running world are in the one scene; loaded assets are in none.</summary>
        public SceneManagement.Scene scene => new() { handle = Engine.Live.Contains(this) ? 1 : 0 };
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) Engine.ActiveChanged(this, !was);
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// Unity also adds the components named by RequireComponent on the type; this AddComponent
        /// does not read that attribute.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            if (c is RectTransform rt) return UseRect(rt);
            Attach(c);
            if (c is MonoBehaviour mb) Engine.Added(mb);
            return c;
        }

        /// <summary>UI components live on a RectTransform, which takes the plain Transform's place.</summary>
        internal RectTransform UseRect(RectTransform rt = null)
        {
            if (transform is RectTransform have) return have;
            rt ??= new RectTransform();
            Transform old = transform;
            rt.gameObject = this;
            rt.TakeOver(old);
            Components[Components.IndexOf(old)] = rt;
            transform = rt;
            return rt;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.GetComponentInParent<T>(includeInactive);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject o = new(type.ToString());
            // The mesh has no vertices, only the bounds of the engine's primitive of that shape.
            Vector3 size = type switch
            {
                PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
                PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                _ => Vector3.one,
            };
            o.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            o.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: o.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: o.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: o.AddComponent<BoxCollider>(); break;
                // Unity gives Plane and Quad a MeshCollider; here any shape not listed above gets
                // a plain Collider.
                default: o.AddComponent<Collider>(); break;
            }
            return o;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in Components.ToArray()) c.DestroyNow();
            transform.SetParent(null, false);
            destroyed = true;
            Engine.Live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name ?? ""; set { if (gameObject != null) gameObject.name = value; } }
        /// <summary>
        /// Unity's Component.tag can also be set; here it is read-only.
        /// </summary>
        public string tag => gameObject.tag;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.SelfAndBelow(includeInactive).SelectMany(t => t.gameObject.Components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is MonoBehaviour mb) Engine.Removed(mb);
            destroyed = true;
            gameObject?.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy) Engine.EnabledChanged(mb, value);
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopAllCoroutines() => Engine.StopCoroutines(this);

        /// <summary>Calls the named method (no arguments) once the delay in seconds has passed.</summary>
        public void Invoke(string methodName, float time) => StartCoroutine(Later(methodName, time));

        /// <summary>
        /// Invoke runs through this coroutine, and this stub has no CancelInvoke. In Unity, Invoke
        /// is scheduled apart from coroutines, StopAllCoroutines leaves it pending, and
        /// CancelInvoke stops it.
        /// </summary>
        private System.Collections.IEnumerator Later(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            Engine.Send(this, methodName);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) => m_Type1 = requiredComponent2;
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
            : this(requiredComponent, requiredComponent2) => m_Type2 = requiredComponent3;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;
        public int order { get; }
    }
}
