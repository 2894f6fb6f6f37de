// Stand-in for UnityEngine's object model: Object (destroyed objects compare equal to null),
// GameObject (components and children, found by name, copied and destroyed), Component, Transform
// (a real parent/child hierarchy with world and local positions), Behaviour and MonoBehaviour
// (coroutines). The frame loop that calls their messages is Engine, in Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int nextId;
        internal static readonly List<WeakReference<Object>> All = new();
        readonly int id = ++nextId;
        internal bool destroyed;
        string ownName = "";

        public Object() { lock (All) All.Add(new WeakReference<Object>(this)); }

        public virtual string name { get => ownName; set => ownName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().Name})";

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object other ? this == other : o is null && destroyed;
        public override int GetHashCode() => id;

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = (T)Engine.Clone(original, parent, false);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float delay) { if (o != null) Engine.DestroyLater(o, delay); }
        public static void DestroyImmediate(Object o) { if (o != null) Engine.DestroyNow(o); }
        public static void DontDestroyOnLoad(Object o)
        {
            GameObject g = o as GameObject ?? (o as Component)?.gameObject;
            // The whole root of a child object is moved to the persistent scene here, whereas
            // Unity only honours this for root objects and warns otherwise.
            if (g != null) g.transform.root.gameObject.MoveTo(SceneManager.Persistent);
        }

        /// <summary>
        /// The sort argument is ignored, so InstanceID gives scene order here rather than the order
        /// of instance IDs that Unity gives.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object =>
            Engine.SceneObjects().SelectMany(g => g.GetComponents<T>()).Where(c => inactive == FindObjectsInactive.Include || (c as Component).gameObject.activeInHierarchy).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();

        internal static IEnumerable<Object> Live()
        {
            lock (All)
            {
                All.RemoveAll(w => !w.TryGetTarget(out Object o) || o.destroyed);
                return All.Select(w => w.TryGetTarget(out Object o) ? o : null).Where(o => o != null).ToList();
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal SceneData home;
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] kinds)
        {
            this.name = name;
            home = SceneManager.Building ?? SceneManager.Active;
            home.roots.Add(this);
            components.Add(new Transform { gameObject = this });
            foreach (Type k in kinds) AddComponent(k);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public Scene scene => new Scene(home);
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Engine.ActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type kind)
        {
            Component c = (Component)Activator.CreateInstance(kind, true);
            c.gameObject = this;
            components.Add(c);
            Engine.Added(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => (c as Object) != null);
        public Component GetComponent(Type kind) => components.FirstOrDefault(c => kind.IsInstanceOfType(c) && c != null);
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => components.OfType<T>().Where(c => (c as Object) != null).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched as well, whereas Unity's GetComponentInParent skips
            // inactive objects unless includeInactive is set.
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T c && (c as Object) != null) return c;
            return default;
        }

        /// <summary>An active object of that name (or path) in any loaded scene.</summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject root in Engine.SceneRoots())
                foreach (Transform t in root.transform.Walk())
                    if (t.gameObject.activeInHierarchy && (t.name == name || t.Path().EndsWith("/" + name.TrimStart('/'))))
                        return t.gameObject;
            return null;
        }

        internal void MoveTo(SceneData scene)
        {
            home?.roots.Remove(this);
            foreach (Transform t in transform.Walk()) t.gameObject.home = scene;
            if (transform.parent == null) scene.roots.Add(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type kind) => gameObject.GetComponent(kind);
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        Transform parentT;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        /// <summary>
        /// A root object always reports index 0 and SetAsLastSibling does nothing for it, whereas
        /// Unity orders root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => parentT != null ? parentT.children.IndexOf(this) : 0;
        public void SetAsLastSibling() { if (parentT != null) { parentT.children.Remove(this); parentT.children.Add(this); } }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parentT) if (t == p) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool was = gameObject.activeInHierarchy;
            if (parentT != null) parentT.children.Remove(this); else gameObject.home.roots.Remove(this.gameObject);
            parentT = p;
            if (p != null) { p.children.Add(this); gameObject.MoveTo(p.gameObject.home); }
            else gameObject.MoveTo(gameObject.home);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (was != gameObject.activeInHierarchy) Engine.ActiveChanged(gameObject, !was);
        }
        static float Div(float a, float b) => Math.Abs(b) > 1e-8f ? a / b : a;

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentT == null ? local : parentT.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parentT == null ? p : parentT.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        /// <summary>
        /// The offset is added in world space, whereas Unity's Translate moves along the object's
        /// own axes by default.
        /// </summary>
        public void Translate(Vector3 d) => position += d;
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));
        public void Rotate(float x, float y, float z) => localRotation = localRotation * Quaternion.Euler(x, y, z);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }

        /// <summary>A direct child by name, or a path of names joined by '/'.</summary>
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.children.FirstOrDefault(c => c.name == part);
                if (at == null) return null;
            }
            return at;
        }

        internal void SetParentRaw(Transform p) { parentT = p; p.children.Add(this); }

        internal IEnumerable<Transform> Walk()
        {
            yield return this;
            foreach (Transform c in children.ToList())
                foreach (Transform t in c.Walk()) yield return t;
        }
        internal string Path() => parentT == null ? "/" + name : parentT.Path() + "/" + name;
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set { if (on == value) return; on = value; if (gameObject != null && gameObject.activeInHierarchy) Engine.EnabledChanged(this, value); }
        }
        public bool isActiveAndEnabled => on && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> routines = new();
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Unity logs this message as an error and returns null; this stub throws instead.
            if (!gameObject.activeInHierarchy) throw new InvalidOperationException($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
            Coroutine c = new Coroutine(this, routine);
            routines.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine c) { if (c != null) { c.done = true; routines.Remove(c); } }
        public void StopCoroutine(IEnumerator e) { foreach (Coroutine c in routines.Where(r => r.Runs(e)).ToList()) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (Coroutine c in routines.ToList()) StopCoroutine(c); }
        public void Invoke(string method, float delay) => StartCoroutine(Later(method, delay));
        IEnumerator Later(string method, float delay)
        {
            yield return new WaitForSeconds(delay);
            GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(this, null);
        }
        /// <summary>
        /// Pending Invoke calls are coroutines here, so CancelInvoke stops every coroutine and
        /// StopAllCoroutines cancels every Invoke, unlike Unity, where the two are kept apart.
        /// </summary>
        public void CancelInvoke() => StopAllCoroutines();
        public static void print(object o) => Debug.Log(o);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs, whereas Unity's CreateInstance also calls Awake and OnEnable
        /// on the new object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
