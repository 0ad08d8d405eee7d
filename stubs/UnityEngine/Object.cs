// Stand-in for the engine's object model: Object (with the engine's "destroyed equals null"),
// ScriptableObject, GameObject with its components and active state, Component, Behaviour and
// MonoBehaviour. Lifecycle messages (Awake, OnEnable, Start, Update, ...) are found by name, as
// the engine does, and run by Engine (Engine.cs).
using System;
using System.Collections.Generic;
using System.Linq;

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

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public class ScriptableObject : Object
    {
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

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) Engine.ActiveChanged(this, !was);
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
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
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject o = new(type.ToString());
            o.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            o.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: o.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: o.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: o.AddComponent<BoxCollider>(); break;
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
        public string tag => gameObject.tag;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.SelfAndBelow(includeInactive).SelectMany(t => t.gameObject.Components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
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
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;
        public int order { get; }
    }
}
