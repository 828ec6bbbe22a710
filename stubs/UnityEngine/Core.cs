// Stands in for the engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, Time and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public struct Scene { internal bool valid; public bool IsValid() => valid; }

    public class Object
    {
        static int nextId = 1000;
        int id = ++nextId;
        internal bool dead;
        string n = "";
        /// <summary>A component's name is its game object's.</summary>
        public string name
        {
            get => this is Component c && c.go != null ? c.go.name : n;
            set { if (this is Component c && c.go != null) c.go.name = value; else n = value; }
        }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static implicit operator bool(Object o) => o is object && !o.dead;
        public static bool operator ==(Object a, Object b) => a is null || a.dead ? b is null || b.dead : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object x ? this == x : o is null && dead;
        public override int GetHashCode() => id;

        /// <summary>A copy of the fields; as the engine does, the copy gets lists of its own with the same items.</summary>
        internal Object Raw()
        {
            var o = (Object)MemberwiseClone(); o.id = ++nextId;
            // Every instance field is copied by reference whether serialized or not, and only List
            // fields get lists of their own; Unity copies only serialized fields, giving arrays
            // and nested serializable objects fresh copies too, and leaves other fields as a new
            // instance has them.
            for (var t = GetType(); t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>) && f.GetValue(this) is object items)
                        f.SetValue(o, Activator.CreateInstance(f.FieldType, items));
            return o;
        }
        internal virtual Object CloneObject() => Raw();
        internal virtual void Kill() => dead = true;

        public static T Instantiate<T>(T original) where T : Object { var o = (T)original.CloneObject(); o.name = original.name + "(Clone)"; return o; }
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var o = Instantiate(original);
            (o as GameObject ?? (o as Component)?.gameObject)?.transform.SetParent(parent, false);
            return o;
        }
        /// <summary>Removed at the end of the frame.</summary>
        public static void Destroy(Object o) { if (o) StandInLoop.doomed.Add(o); }
        public static void DestroyImmediate(Object o) { if (o) o.Kill(); }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
            => FindObjectsByType(typeof(T), inactive, sort).Cast<T>().ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sort) => FindObjectsByType(type, FindObjectsInactive.Exclude, sort);
        /// <summary>
        /// The sort argument is ignored, so results follow the order in which game objects were
        /// created and then component order; Unity sorts by instance ID when given InstanceID. Only
        /// components are searched, so asking for GameObject gives an empty array here, where Unity
        /// returns the game objects.
        /// </summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive inactive, FindObjectsSortMode sort)
        {
            var r = new List<Object>();
            foreach (var g in StandInLoop.objects)
                if (!g.dead && (inactive == FindObjectsInactive.Include || g.activeInHierarchy))
                    foreach (var c in g.comps) if (type.IsInstanceOfType(c)) r.Add(c);
            return r.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal List<Component> comps = new List<Component>();
        bool active = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform => (Transform)comps[0];
        public GameObject gameObject => this;
        public Scene scene => new Scene { valid = !dead };

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            var tt = types.FirstOrDefault(typeof(Transform).IsAssignableFrom); // a RectTransform takes the Transform's place
            Attach(tt != null ? (Transform)Activator.CreateInstance(tt) : new Transform());
            StandInLoop.objects.Add(this);
            foreach (var t in types) if (t != tt) AddComponent(t);
        }

        void Attach(Component c) { c.go = this; comps.Add(c); }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !dead && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (active == value) return;
            var was = Behaviours().Where(b => b.isActiveAndEnabled).ToList();
            active = value;
            foreach (var b in Behaviours()) b.Activated(was.Contains(b));
        }
        IEnumerable<MonoBehaviour> Behaviours() => GetComponentsInChildren<MonoBehaviour>(true);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            if (c is MonoBehaviour m) { StandInLoop.behaviours.Add(m); if (activeInHierarchy) m.Activated(false); }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => comps.FirstOrDefault(c => t.IsInstanceOfType(c) && !c.dead);
        public bool TryGetComponent<T>(out T c) => (c = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => comps.Where(c => c is T && !c.dead).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var r = new List<T>();
            Collect(r, includeInactive);
            return r.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> r) { r.Clear(); Collect(r, includeInactive); }
        void Collect<T>(List<T> r, bool inactive)
        {
            if (!inactive && !activeInHierarchy) return;
            foreach (var c in comps) if (c is T x && !c.dead) r.Add(x);
            foreach (var ch in transform.children) ch.gameObject.Collect(r, inactive);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public static GameObject Find(string name) => StandInLoop.objects.FirstOrDefault(g => !g.dead && g.name == name && g.activeInHierarchy);

        internal override Object CloneObject()
        {
            var g = new GameObject(name) { layer = layer, tag = tag, active = active };
            var t = g.transform;
            t.localPosition = transform.localPosition; t.localRotation = transform.localRotation; t.localScale = transform.localScale;
            foreach (var c in comps.Skip(1))
            {
                // Fields of each cloned component still point at what the original's pointed at,
                // even objects inside the copied hierarchy; Unity redirects such references to the
                // matching objects of the clone.
                var k = (Component)c.Raw();
                g.Attach(k);
                if (k is MonoBehaviour m) { m.ResetState(); StandInLoop.behaviours.Add(m); if (g.activeInHierarchy) m.Activated(false); }
            }
            foreach (var ch in transform.children.ToList()) ((GameObject)ch.gameObject.CloneObject()).transform.SetParent(t, false);
            return g;
        }
        internal override void Kill()
        {
            if (dead) return;
            foreach (var ch in transform.children.ToList()) ch.gameObject.Kill();
            foreach (var c in comps.ToList()) if (!(c is Transform)) c.Kill();
            dead = transform.dead = true;
            transform.SetParent(null, false);
            StandInLoop.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.tag == t;
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type t) => go.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => go.TryGetComponent(out c);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> r) => go.GetComponentsInChildren(includeInactive, r);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        internal override Object CloneObject()
        {
            if (go == null) return Raw();
            var g = (GameObject)go.CloneObject();
            return g.comps[go.comps.IndexOf(this)];
        }
        internal override void Kill()
        {
            if (dead) return;
            // Destroying a Transform takes its whole game object here, unlike Unity, which refuses
            // to destroy a Transform and logs an error.
            if (this is Transform) { go?.Kill(); return; }
            dead = true;
            go?.comps.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set { if (on == value) return; bool was = isActiveAndEnabled; on = value; Changed(was); }
        }
        public bool isActiveAndEnabled => on && !dead && go != null && go.activeInHierarchy;
        internal virtual void Changed(bool was) { }
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("Warning: " + m);
        public static void LogError(object m) => Console.WriteLine("Error: " + m);
        public static void LogException(Exception e) => Console.WriteLine("Exception: " + e);
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float s; public WaitForSeconds(float seconds) => s = seconds; }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    /// <summary>A running coroutine: a stack of enumerators, stepped by the frame loop.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal bool done, endOfFrame;
        internal float until = -1f;
        int stepped = -1;
        internal Coroutine wait;

        /// <summary>Runs the top enumerator until it yields something to wait on (once a frame); done once finished.</summary>
        internal void Step(bool atEndOfFrame)
        {
            if (done) return;
            if (endOfFrame != atEndOfFrame || !atEndOfFrame && stepped == Time.frameCount) return;
            if (until >= 0f && Time.time < until) return;
            if (wait != null && !wait.done) return;
            endOfFrame = false; until = -1f; wait = null; stepped = Time.frameCount;
            while (stack.Count > 0)
            {
                var e = stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception x) { Debug.LogException(x); done = true; return; }
                if (!more) { stack.Pop(); continue; }
                switch (e.Current)
                {
                    case null: return;
                    case WaitForSeconds w: until = Time.time + w.s; return;
                    case WaitForEndOfFrame _: endOfFrame = true; return;
                    case Coroutine c: wait = c; return;
                    case IEnumerator n: stack.Push(n); continue;
                    // Any other yielded value resumes the coroutine next frame; Unity waits until
                    // an AsyncOperation it is given has finished.
                    default: return;
                }
            }
            done = true;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal List<Coroutine> routines = new List<Coroutine>();

        internal void ResetState() { awoken = started = false; routines = new List<Coroutine>(); }
        internal void Call(int which)
        {
            var m = StandInLoop.Methods(GetType())[which];
            if (m == null) return;
            try
            {
                var r = m.Invoke(this, null);
                if (which == StandInLoop.START && r is IEnumerator e) StartCoroutine(e);
            }
            catch (TargetInvocationException x) { Debug.LogException(x.InnerException); }
        }
        /// <summary>The game object became active or inactive, or the component was just added.</summary>
        internal void Activated(bool was)
        {
            bool now = isActiveAndEnabled;
            if (!awoken && go.activeInHierarchy) { awoken = true; Call(StandInLoop.AWAKE); now = isActiveAndEnabled; }
            if (now && !was) Call(StandInLoop.ONENABLE);
            else if (!now && was) { Call(StandInLoop.ONDISABLE); if (!go.activeInHierarchy) routines.Clear(); }
        }
        internal override void Changed(bool was) => Activated(was);
        internal override void Kill()
        {
            if (dead) return;
            if (isActiveAndEnabled) Call(StandInLoop.ONDISABLE);
            if (awoken) Call(StandInLoop.ONDESTROY);
            routines.Clear();
            base.Kill();
            StandInLoop.behaviours.Remove(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The coroutine starts even when the game object is inactive; Unity refuses to start
            // one there, logs an error and returns null.
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            c.Step(false);
            if (!c.done) routines.Add(c);
            return c;
        }
        public void StopCoroutine(Coroutine c) { if (c != null) { c.done = true; routines.Remove(c); } }
        public void StopAllCoroutines() { foreach (var c in routines) c.done = true; routines.Clear(); }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform up_;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => up_; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == up_) return;
            Vector3 pos = position, sc = lossyScale; Quaternion rot = rotation;
            up_?.children.Remove(this);
            up_ = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos; rotation = rot;
            if (p != null) { var s = p.lossyScale; sc = new Vector3(sc.x / s.x, sc.y / s.y, sc.z / s.z); }
            localScale = sc;
        }
        public Transform root { get { var t = this; while (t.up_ != null) t = t.up_; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.up_) if (t == p) return true; return false; }

        public Vector3 position
        {
            get => up_ == null ? localPosition : up_.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = up_ == null ? value : up_.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => up_ == null ? localRotation : up_.rotation * localRotation;
            set => localRotation = up_ == null ? value : Quaternion.Inverse(up_.rotation) * value;
        }
        public Vector3 lossyScale => up_ == null ? localScale : Vector3.Scale(up_.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(localPosition, localRotation, localScale); return up_ == null ? m : up_.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static double unscaledTimeAsDouble { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static double timeAsDouble => time;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float smoothDeltaTime { get; internal set; }
    }

    /// <summary>The frame loop the host drives: one call to Frame is one rendered frame.</summary>
    public static class StandInLoop
    {
        internal const int AWAKE = 0, ONENABLE = 1, START = 2, FIXEDUPDATE = 3, UPDATE = 4, LATEUPDATE = 5, ONGUI = 6, ONDISABLE = 7, ONDESTROY = 8;
        static readonly string[] names = { "Awake", "OnEnable", "Start", "FixedUpdate", "Update", "LateUpdate", "OnGUI", "OnDisable", "OnDestroy" };
        static readonly Dictionary<Type, MethodInfo[]> cache = new Dictionary<Type, MethodInfo[]>();
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> doomed = new List<Object>();
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), pending = new HashSet<KeyCode>();

        /// <summary>Dedicated server: no graphics device, batch mode.</summary>
        public static bool Server;
        /// <summary>Texts drawn by GUI.Label/Box during the last OnGUI pass.</summary>
        public static readonly List<string> Drawn = new List<string>();

        internal static MethodInfo[] Methods(Type t)
        {
            if (cache.TryGetValue(t, out var r)) return r;
            r = new MethodInfo[names.Length];
            for (int i = 0; i < names.Length; i++)
                for (var b = t; b != null && b != typeof(MonoBehaviour) && r[i] == null; b = b.BaseType)
                    r[i] = b.GetMethod(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return cache[t] = r;
        }

        public static void Press(KeyCode key) => pending.Add(key);

        public static void Frame(float dt)
        {
            down.Clear(); held.Clear();
            foreach (var k in pending) { down.Add(k); held.Add(k); }
            pending.Clear();
            float scaled = Math.Min(dt, Time.maximumDeltaTime) * Time.timeScale;
            Time.frameCount++;
            // realtimeSinceStartup moves by the host's dt rather than by the wall clock Unity
            // reads, so it stands still between calls to Frame.
            Time.unscaledDeltaTime = dt; Time.unscaledTime += dt; Time.unscaledTimeAsDouble += dt; Time.realtimeSinceStartup += dt;
            // smoothDeltaTime is the plain scaled step and fixedTime simply equals time; Unity
            // smooths the former and advances the latter in steps of fixedDeltaTime.
            Time.deltaTime = scaled; Time.time += scaled; Time.fixedTime = Time.time; Time.smoothDeltaTime = scaled;

            foreach (var b in behaviours.Where(b => !b.started && b.isActiveAndEnabled).ToList()) { b.started = true; b.Call(START); }
            // FixedUpdate runs exactly once per frame whatever dt is; Unity runs it as many times
            // as fixedDeltaTime fits into the elapsed time, which can be none.
            foreach (var b in Live()) b.Call(FIXEDUPDATE);
            foreach (var b in Live()) b.Call(UPDATE);
            Step(false);
            foreach (var b in Live()) b.Call(LATEUPDATE);
            if (!Server) foreach (var c in Camera.all.ToList()) c.Render();
            Drawn.Clear();
            // OnGUI is called once per frame; Unity calls it once for each GUI event, usually a
            // layout and a repaint pass each frame.
            foreach (var b in Live()) b.Call(ONGUI);
            Step(true);
            // Objects given to Destroy are removed only after rendering, OnGUI and end-of-frame
            // coroutines; Unity removes them after the current Update loop, before rendering.
            var d = doomed.ToList(); doomed.Clear();
            foreach (var o in d) o.Kill();
        }

        static List<MonoBehaviour> Live() => behaviours.Where(b => b.started && b.isActiveAndEnabled).ToList();
        static void Step(bool endOfFrame)
        {
            foreach (var b in behaviours.ToList())
            {
                if (b.dead || !b.go.activeInHierarchy) continue;
                foreach (var c in b.routines.ToList()) c.Step(endOfFrame);
                b.routines.RemoveAll(c => c.done);
            }
        }

        /// <summary>Ends the last run: its objects are destroyed as on leaving a scene.</summary>
        public static void Reset()
        {
            foreach (var g in objects.ToList()) g.Kill();
            foreach (var b in behaviours) b.dead = true;
            objects.Clear(); behaviours.Clear(); doomed.Clear(); Drawn.Clear();
            held.Clear(); down.Clear(); pending.Clear();
            Texture.live.Clear(); Shader.globals.Clear();
            Camera.onPreCull = Camera.onPreRender = Camera.onPostRender = null;
            Time.deltaTime = Time.time = Time.unscaledDeltaTime = Time.unscaledTime = Time.realtimeSinceStartup = Time.fixedTime = Time.smoothDeltaTime = 0f;
            Time.unscaledTimeAsDouble = 0; Time.frameCount = 0; Time.timeScale = 1f; Time.maximumDeltaTime = 1f / 3f;
        }
    }
}
