// Stand-in for Unity's player loop: Engine.Step runs one frame (Start, FixedUpdate, Update,
// coroutines, LateUpdate, OnGUI, then the objects destroyed that frame), with Time advancing. Also the
// yield instructions, Time, Debug, Input (keys fed by the host), Application and Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        static readonly List<Behaviour> live = new();
        static readonly HashSet<Component> awoken = new(), started = new();
        static readonly List<(Object what, float at)> doomed = new();
        /// <summary>What the log of Debug.Log and of uncaught errors in messages goes to.</summary>
        public static Action<string> Print = Console.WriteLine;

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Step(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            foreach (Behaviour b in Running()) if (started.Add(b)) Call(b, "Start");
            Physics2D.Simulate(dt);
            // FixedUpdate runs exactly once per Step, and physics is simulated with the frame's
            // dt, whatever fixedDeltaTime is set to. Unity instead runs FixedUpdate in
            // fixedDeltaTime steps, zero or several times per frame.
            foreach (Behaviour b in Running()) if (started.Contains(b)) Call(b, "FixedUpdate");
            foreach (Behaviour b in Running()) if (started.Contains(b)) Call(b, "Update");
            foreach (MonoBehaviour m in Running().OfType<MonoBehaviour>())
                foreach (Coroutine c in m.routines.ToList()) if (m.isActiveAndEnabled || c.Persist) c.Step();
            foreach (Behaviour b in Running()) if (started.Contains(b)) Call(b, "LateUpdate");
            GUI.LastLabel = null;
            foreach (Behaviour b in Running()) if (started.Contains(b)) Call(b, "OnGUI");
            foreach (var d in doomed.ToList()) if (d.at <= Time.time) { doomed.Remove(d); DestroyNow(d.what); }
        }

        /// <summary>Runs frames until the given seconds of game time have passed.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0; t < seconds; t += dt) Step(dt);
        }

        static List<Behaviour> Running() => live.Where(b => b != null && b.isActiveAndEnabled).ToList();

        static object Call(Component c, string message)
        {
            Type t = c.GetType();
            if (!messages.TryGetValue((t, message), out MethodInfo m))
            {
                for (Type k = t; k != null && m == null && k != typeof(Component); k = k.BaseType)
                    m = k.GetMethod(message, Any | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(t, message)] = m;
            }
            if (m == null) return null;
            try
            {
                object r = m.Invoke(c, null);
                if (r is IEnumerator e && c is MonoBehaviour mb && mb.isActiveAndEnabled) mb.StartCoroutine(e);
                return r;
            }
            catch (TargetInvocationException e) { Print($"[Error] {t.Name}.{message} on {c.name}: {e.InnerException}"); return null; }
        }

        internal static void Added(Component c)
        {
            if (c is Behaviour b) live.Add(b);
            if (SceneManager.Building == null && c.gameObject.activeInHierarchy) Wake(c);
        }

        static void Wake(Component c)
        {
            if (awoken.Add(c)) Call(c, "Awake");
            if (c is Behaviour b && b.enabled && c != null && c.gameObject.activeInHierarchy) Call(c, "OnEnable");
        }

        internal static void ActiveChanged(GameObject g, bool nowActive)
        {
            if (SceneManager.Building != null) return;
            foreach (Transform t in g.transform.Walk())
                if (t.gameObject.activeSelf || t.gameObject == g)
                    foreach (Component c in t.gameObject.components.ToList())
                        if (nowActive) Wake(c);
                        else if (c is Behaviour b && b.enabled)
                        {
                            Call(c, "OnDisable");
                            if (c is MonoBehaviour m) m.StopAllCoroutines();
                        }
        }

        internal static void EnabledChanged(Behaviour b, bool on)
        {
            if (on && !awoken.Contains(b)) { Wake(b); return; }
            Call(b, on ? "OnEnable" : "OnDisable");
        }

        /// <summary>Wakes every object of a scene that has just been built.</summary>
        internal static void WakeScene(SceneData scene)
        {
            foreach (GameObject root in scene.roots.ToList())
                foreach (Transform t in root.transform.Walk())
                    if (t.gameObject.activeInHierarchy)
                        foreach (Component c in t.gameObject.components.ToList()) Wake(c);
        }

        internal static void DestroyLater(Object o, float delay) => doomed.Add((o, Time.time + delay));

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (Transform t in g.transform.Walk().Reverse())
                    foreach (Component c in t.gameObject.components.ToList()) Remove(c);
                foreach (Transform t in g.transform.Walk()) t.gameObject.destroyed = true;
                if (g.transform.parent != null) g.transform.parent.children.Remove(g.transform);
                g.home?.roots.Remove(g);
            }
            else if (o is Transform t) DestroyNow(t.gameObject);
            else if (o is Component c) { Remove(c); c.gameObject.components.Remove(c); }
            else o.destroyed = true;
        }

        static void Remove(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b && awoken.Contains(c) && b.isActiveAndEnabled) Call(c, "OnDisable");
            if (awoken.Contains(c)) Call(c, "OnDestroy");
            if (c is MonoBehaviour m) m.StopAllCoroutines();
            c.destroyed = true;
            if (c is Behaviour be) live.Remove(be);
            awoken.Remove(c); started.Remove(c);
        }

        internal static IEnumerable<GameObject> SceneRoots() => SceneManager.Loaded.SelectMany(s => s.roots).ToList();
        internal static IEnumerable<GameObject> SceneObjects() => SceneRoots().SelectMany(r => r.transform.Walk()).Select(t => t.gameObject).ToList();

        // — Instantiate: a deep copy whose references into the copied tree point at the copies —

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) { Object o = (Object)Copier.Shallow(original); o.name = original.name; return o; }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            SceneData saved = SceneManager.Building;
            SceneManager.Building = parent != null ? parent.gameObject.home : SceneManager.Active;
            GameObject copy;
            try
            {
                copy = CopyTree(source, map);
                foreach (var pair in map.ToList()) if (pair.Key is Component) Copier.Fill(pair.Key, pair.Value, map);
            }
            finally { SceneManager.Building = saved; }
            copy.name = source.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
            if (SceneManager.Building == null && copy.activeInHierarchy)
                foreach (Transform t in copy.transform.Walk())
                    if (t.gameObject.activeInHierarchy) foreach (Component c in t.gameObject.components.ToList()) Wake(c);
            return original is Component oc ? (Object)map[oc] : copy;
        }

        static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            GameObject g = new GameObject(source.name) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            g.SetActive(source.activeSelf);
            map[source] = g;
            map[source.transform] = g.transform;
            g.transform.localPosition = source.transform.localPosition;
            g.transform.localRotation = source.transform.localRotation;
            g.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components.Skip(1))
            {
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.gameObject = g;
                g.components.Add(n);
                if (n is Behaviour nb) live.Add(nb);
                map[c] = n;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject kid = CopyTree(child.gameObject, map);
                g.home.roots.Remove(kid);
                kid.transform.SetParentRaw(g.transform);
            }
            return g;
        }

        internal static bool Awoken(Component c) => awoken.Contains(c);
    }

    /// <summary>Field-by-field copies: Unity objects outside the copied tree stay shared, everything else is copied deeply.</summary>
    internal static class Copier
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static object Shallow(object o)
        {
            object n = Activator.CreateInstance(o.GetType(), true);
            for (Type t = o.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Fields)) if (f.Name != "destroyed" && f.Name != "id") f.SetValue(n, f.GetValue(o));
            return n;
        }

        internal static void Fill(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Fields))
                    if (!f.IsInitOnly || t != typeof(MonoBehaviour)) f.SetValue(to, Deep(f.GetValue(from), map));
        }

        static object Deep(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum || v is Delegate || v is Type || v is MemberInfo) return v;
            if (map.TryGetValue(v, out object done)) return done;
            if (v is Object) return v;
            Type t = v.GetType();
            if (t.IsValueType && !HasReferences(t)) return v;
            if (v is Array a)
            {
                Array n = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = n;
                for (int i = 0; i < a.Length; i++) n.SetValue(Deep(a.GetValue(i), map), i);
                return n;
            }
            if (v is IList list && t.IsGenericType)
            {
                IList n = (IList)Activator.CreateInstance(t);
                map[v] = n;
                foreach (object e in list) n.Add(Deep(e, map));
                return n;
            }
            if (v is IDictionary || v is IEnumerator || t.Namespace?.StartsWith("System") == true) return v;
            object copy = t.IsValueType ? v : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            if (!t.IsValueType) map[v] = copy;
            for (Type k = t; k != null && k != typeof(object); k = k.BaseType)
                foreach (FieldInfo f in k.GetFields(Fields)) f.SetValue(copy, Deep(f.GetValue(v), map));
            return copy;
        }

        static bool HasReferences(Type t) => t.GetFields(Fields).Any(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && (!f.FieldType.IsValueType || HasReferences(f.FieldType)));
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) => this.seconds = seconds; }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float seconds; public WaitForSecondsRealtime(float seconds) => this.seconds = seconds; }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> p; public WaitUntil(Func<bool> p) => this.p = p; public override bool keepWaiting => !p(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> p; public WaitWhile(Func<bool> p) => this.p = p; public override bool keepWaiting => p(); }

    /// <summary>A running routine: a stack of enumerators and what the top one waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new();
        Func<bool> waiting;
        internal bool done;
        internal bool Persist => false;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
        internal bool Runs(IEnumerator e) => stack.Contains(e);

        internal void Step()
        {
            if (done) return;
            if (waiting != null && waiting()) return;
            waiting = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Engine.Print($"[Error] coroutine on {owner.name}: {e}"); Finish(); return; }
                if (done) return;
                if (!more) { stack.Pop(); continue; }
                object y = top.Current;
                switch (y)
                {
                    case null: waiting = NextFrame(); return;
                    case WaitForSeconds w: { float until = Time.time + w.seconds; waiting = () => Time.time < until; return; }
                    case WaitForSecondsRealtime w: { float until = Time.realtimeSinceStartup + w.seconds; waiting = () => Time.realtimeSinceStartup < until; return; }
                    case Coroutine c: waiting = () => !c.done; return;
                    case AsyncOperation a: waiting = () => !a.isDone; return;
                    case IEnumerator e: stack.Push(e); continue;
                    // WaitForEndOfFrame and WaitForFixedUpdate land in this case and resume on the
                    // next frame after Update. In Unity, WaitForEndOfFrame resumes late in the
                    // same frame, and WaitForFixedUpdate resumes after the next physics step.
                    default: waiting = NextFrame(); return;
                }
            }
            Finish();
        }

        static Func<bool> NextFrame() { int frame = Time.frameCount; return () => Time.frameCount == frame; }
        void Finish() { done = true; owner.routines.Remove(this); }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// Real time here is the sum of the dt values passed to Step, so it matches unscaledTime
        /// exactly. Unity measures wall-clock time since startup, which moves independently of
        /// frames.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static double timeAsDouble => time;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }

    public static class Debug
    {
        public static void Log(object o) => Engine.Print(o?.ToString());
        public static void LogWarning(object o) => Engine.Print("[Warning] " + o);
        public static void LogError(object o) => Engine.Print("[Error] " + o);
    }

    public enum KeyCode { None = 0, Escape = 27, Space = 32, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    /// <summary>Keys pressed this frame, fed in by the host with Press.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> down = new();
        static int frame = -1;
        public static void Press(KeyCode key) { if (frame != Time.frameCount + 1) { down.Clear(); frame = Time.frameCount + 1; } down.Add(key); }
        public static bool GetKeyDown(KeyCode key) => frame == Time.frameCount && down.Contains(key);
        /// <summary>
        /// Held keys are not tracked, so GetKey is true only on the frame a key was pressed. Unity
        /// returns true on every frame while the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => GetKeyDown(key);
    }

    public static class Application
    {
        /// <summary>
        /// This is the folder of the running assembly, unlike Unity, whose dataPath is the
        /// project's Assets folder in the editor and the game's data folder in a player build.
        /// </summary>
        public static string dataPath => AppContext.BaseDirectory;
        /// <summary>
        /// This always returns true, whereas Unity returns false in edit mode.
        /// </summary>
        public static bool isPlaying => true;
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type kind) => Object.Live().Where(kind.IsInstanceOfType).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live().OfType<T>().ToArray();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) => this.order = order; public int order { get; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public RequireComponent(Type t) { } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
