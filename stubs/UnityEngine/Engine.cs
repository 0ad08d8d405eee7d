// Stand-in for the engine's player loop, which the host drives: Engine.Tick runs one frame
// (FixedUpdate and physics steps, Start, Update, coroutines, LateUpdate, camera renders, then the
// destroys that are due);
// Engine.LoadScene unloads what was not kept with DontDestroyOnLoad. Also Time and Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go only to standard output, with a bracketed prefix for warnings, errors and
        /// exceptions, unlike Unity, which writes them to its own log and console.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
        public static void LogException(Exception e) => Console.WriteLine("[Exception] " + e);
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal float resumeAt;
        internal int lastFrame;
        internal bool fixedStep, done;
        internal Coroutine waitingOn;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }

    public static class Engine
    {
        internal static readonly List<GameObject> Live = new();
        private static readonly List<MonoBehaviour> Behaviours = new();
        private static readonly List<Coroutine> Routines = new();
        private static readonly List<(Object o, float at)> Doomed = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
        private static float _fixedClock;

        /// <summary>Runs one frame of the given length in seconds.</summary>
        public static void Tick(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            _fixedClock += dt;
            float fdt = Time.fixedDeltaTime;
            // The catch-up loop runs as many fixed steps as the frame length needs, without the
            // cap that Unity puts on them through Time.maximumDeltaTime.
            while (_fixedClock >= fdt)
            {
                _fixedClock -= fdt;
                float dtWas = Time.deltaTime;
                Time.deltaTime = fdt;
                ForEach("FixedUpdate");
                Physics.Simulate(fdt);
                Resume(c => c.fixedStep);
                Time.deltaTime = dtWas;
            }
            Time.time += dt;
            foreach (MonoBehaviour b in Ordered()) if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            ForEach("Update");
            Resume(c => !c.fixedStep && c.waitingOn == null && c.lastFrame < Time.frameCount && Time.time >= c.resumeAt);
            ForEach("LateUpdate");
            Camera.RenderAll();
            foreach (var (o, at) in Doomed.ToArray())
                if (at <= Time.time) { Doomed.Remove((o, at)); Object.DestroyImmediate(o); }
        }

        /// <summary>Loads a new scene: every object not kept with DontDestroyOnLoad is destroyed.</summary>
        public static void LoadScene()
        {
            // No scene is loaded, and the unkept root objects are destroyed at once, unlike
            // Unity's SceneManager.LoadScene, which takes a scene to load and finishes in the next
            // frame.
            foreach (GameObject g in Live.ToArray())
                if (g.transform.parent == null && !g.keepOnLoad) Object.DestroyImmediate(g);
        }

        /// <summary>Destroys everything and starts the clock again (between tests).</summary>
        public static void Reset()
        {
            foreach (GameObject g in Live.ToArray()) if (g.transform.parent == null) Object.DestroyImmediate(g);
            Routines.Clear();
            Doomed.Clear();
            Time.time = 0f;
            Time.frameCount = 0;
            _fixedClock = 0f;
        }

        private static readonly Dictionary<Type, int> Order = new();

        private static IEnumerable<MonoBehaviour> Ordered() => Behaviours.ToArray().OrderBy(b =>
        {
            Type t = b.GetType();
            if (!Order.TryGetValue(t, out int order)) Order[t] = order = t.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        });

        private static void ForEach(string message)
        {
            foreach (MonoBehaviour b in Ordered()) if (b.started && b.isActiveAndEnabled) Send(b, message);
        }

        /// <summary>Calls the named message (taking as many parameters as args holds), if the behaviour has one.</summary>
        internal static void Send(MonoBehaviour b, string message, params object[] args)
        {
            Type type = b.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == message && x.GetParameters().Length == args.Length);
                Messages[(type, message)] = m;
            }
            if (m == null || b.destroyed) return;
            try
            {
                object r = m.Invoke(b, args);
                if (r is IEnumerator e) StartCoroutine(b, e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
        }

        internal static void Added(MonoBehaviour b)
        {
            Behaviours.Add(b);
            if (!b.gameObject.activeInHierarchy) return;
            b.awoken = true;
            Send(b, "Awake");
            if (b.isActiveAndEnabled) Send(b, "OnEnable");
        }

        internal static void Removed(MonoBehaviour b)
        {
            if (b.isActiveAndEnabled) Send(b, "OnDisable");
            if (b.awoken) Send(b, "OnDestroy");
            Behaviours.Remove(b);
            StopCoroutines(b);
        }

        internal static void EnabledChanged(MonoBehaviour b, bool on)
        {
            if (on && !b.awoken) { b.awoken = true; Send(b, "Awake"); }
            Send(b, on ? "OnEnable" : "OnDisable");
        }

        internal static void ActiveChanged(GameObject g, bool on)
        {
            foreach (MonoBehaviour b in g.transform.SelfAndBelow(true).Where(t => t.gameObject.activeSelf)
                         .SelectMany(t => t.gameObject.Components.OfType<MonoBehaviour>()).ToArray())
            {
                if (on && !b.awoken) { b.awoken = true; Send(b, "Awake"); }
                if (b.enabled) Send(b, on ? "OnEnable" : "OnDisable");
                if (!on) StopCoroutines(b);
            }
        }

        internal static void DestroyLater(Object o, float at) => Doomed.Add((o, at));

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new(owner, routine);
            Routines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in Routines.Where(c => c.owner == (object)owner).ToArray()) { c.done = true; Routines.Remove(c); }
        }

        private static void Resume(Func<Coroutine, bool> due)
        {
            foreach (Coroutine c in Routines.ToArray())
            {
                if (c.waitingOn != null && c.waitingOn.done) c.waitingOn = null;
                if (!c.done && due(c)) Step(c);
            }
        }

        private static void Step(Coroutine c)
        {
            c.fixedStep = false;
            c.resumeAt = 0f;
            c.lastFrame = Time.frameCount;
            while (c.stack.Count > 0)
            {
                if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy) break;
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); break; }
                if (!more) { c.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    case WaitForSeconds w: c.resumeAt = Time.time + w.seconds; return;
                    case WaitForFixedUpdate: c.fixedStep = true; return;
                    case Coroutine other when !other.done: c.waitingOn = other; return;
                    case Coroutine: continue;
                    default: return;
                }
            }
            c.done = true;
            Routines.Remove(c);
        }
    }
}
