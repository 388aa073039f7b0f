// Stand-in for UnityEngine (the Unity engine's scripting API), written for this project: only what the
// plug-in uses. Objects, GameObjects, components and behaviours live in this process; EngineLoop
// (stand-in only) drives the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        internal readonly int id = System.Threading.Interlocked.Increment(ref nextId);
        internal bool destroyed, pendingDestroy, dontDestroyOnLoad;
        string objName;

        public virtual string name { get => objName ?? ""; set => objName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        public override int GetHashCode() => id;

        static bool IsAlive(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (a is null) return b is null || b.destroyed;
            if (b is null) return a.destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => IsAlive(o);

        // Destroy takes effect at the end of the current frame (or of the next EngineLoop.Frame when
        // called between frames), as in Unity.
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            EngineLoop.QueueDestroy(obj, t);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            if (!IsAlive(target)) return;
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // An object below a root marks that root as kept in this stub, unlike Unity, which
            // only warns when the object is not a root.
            if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
            else target.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static Object Instantiate(Object original) => Instantiate(original, null);
        public static Object Instantiate(Object original, Transform parent)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, null);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone;
            EngineLoop.cloning = true;
            try
            {
                clone = GameObject.CloneTree(srcGo, map);
                foreach (var pair in map)
                    if (pair.Key is Component c) CopyFields(c, pair.Value, map);
                clone.name = srcGo.name + "(Clone)";
                clone.transform.SetParent(parent, false);
                clone.transform.localPosition = srcGo.transform.localPosition;
                clone.transform.localRotation = srcGo.transform.localRotation;
                clone.transform.localScale = srcGo.transform.localScale;
            }
            finally { EngineLoop.cloning = false; }
            foreach (var pair in map)
                if (pair.Value is MonoBehaviour mb) EngineLoop.Refresh(mb);
            return original is GameObject ? clone : map[original];
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                if (t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform)) continue;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, Remap(f.GetValue(from), map));
            }
        }

        // References into the copied hierarchy point to the copies, as in Unity.
        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (map == null) return v;
            if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : v;
            if (v is Object[] arr)
            {
                var copy = (Object[])arr.Clone();
                for (int i = 0; i < copy.Length; i++) if (copy[i] is not null && map.TryGetValue(copy[i], out var m)) copy[i] = m;
                return copy;
            }
            return v;
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type, false).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var result = new List<Object>();
            foreach (var go in GameObject.all)
            {
                if (go.destroyed || !includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) { result.Add(go); continue; }
                foreach (var c in go.components)
                    if (!c.destroyed && type.IsInstanceOfType(c)) result.Add(c);
            }
            return result.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfValue = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var t in components) if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }

        public Transform transform { get; internal set; }
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted in this stub, unlike Unity, which throws when the tag is not
        /// defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            foreach (var mb in GetComponentsInChildren<MonoBehaviour>(true)) EngineLoop.Refresh(mb);
        }

        internal void Attach(Component c)
        {
            c.gameObjectRef = this;
            if (c is Transform t) { transform = t; components.Insert(0, t); }
            else components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
            {
                Debug.LogWarning("AddComponent: cannot add " + componentType);
                return null;
            }
            if (typeof(IRectComponent).IsAssignableFrom(componentType) && !(transform is RectTransform)) UseRectTransform();
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb) { EngineLoop.Register(mb); EngineLoop.Refresh(mb); }
            return c;
        }

        void UseRectTransform()
        {
            var old = transform;
            var rt = new RectTransform { localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            rt.gameObjectRef = this;
            rt.parentRef = old.parentRef;
            if (old.parentRef != null) old.parentRef.children[old.parentRef.children.IndexOf(old)] = rt;
            rt.children.AddRange(old.children);
            foreach (var ch in rt.children) ch.parentRef = rt;
            components[components.IndexOf(old)] = rt;
            transform = rt;
            old.destroyed = true;
        }

        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { tag = src.tag, hideFlags = src.hideFlags };
            go.activeSelfValue = src.activeSelfValue;
            if (src.transform is RectTransform) go.UseRectTransform();
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                if (copy is MonoBehaviour mb) { mb.enabledValue = ((MonoBehaviour)c).enabledValue; EngineLoop.Register(mb); }
                map[c] = copy;
            }
            foreach (var child in src.transform.children.ToArray())
            {
                var cc = CloneTree(child.gameObject, map);
                cc.transform.SetParent(go.transform, false);
                cc.transform.localPosition = child.localPosition;
                cc.transform.localRotation = child.localRotation;
                cc.transform.localScale = child.localScale;
            }
            return go;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => components.FirstOrDefault(c => !c.destroyed && c.GetType().Name == type);
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => Walk(includeInactive).Where(type.IsInstanceOfType).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk(includeInactive).OfType<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T));
        public Component GetComponentInParent(Type type)
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy)
                {
                    var c = t.gameObject.GetComponent(type);
                    if (c != null) return c;
                }
            return null;
        }

        IEnumerable<Component> Walk(bool includeInactive)
        {
            if (destroyed || !includeInactive && !activeInHierarchy) yield break;
            foreach (var c in components.ToArray()) if (!c.destroyed) yield return c;
            foreach (var ch in transform.children.ToArray())
                foreach (var c in ch.gameObject.Walk(includeInactive)) yield return c;
        }

        public static GameObject Find(string name)
        {
            foreach (var go in all)
                if (!go.destroyed && go.activeInHierarchy && (go.name == name || go.transform.Path() == name.TrimStart('/'))) return go;
            return null;
        }
    }

    internal interface IRectComponent { }

    public class Component : Object
    {
        internal GameObject gameObjectRef;
        public GameObject gameObject => Alive().gameObjectRef;
        public Transform transform => Alive().gameObjectRef.transform;
        public override string name { get => gameObjectRef?.name ?? ""; set { if (gameObjectRef != null) gameObjectRef.name = value; } }

        // A destroyed component throws like Unity's MissingReferenceException.
        internal Component Alive()
        {
            if (destroyed) throw new NullReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
            return this;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => gameObject.GetComponentInChildren(type);
        public Component GetComponentInChildren(Type type, bool includeInactive) => gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public Component GetComponentInParent(Type type) => gameObject.GetComponentInParent(type);
    }

    public class Behaviour : Component
    {
        internal bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set { if (enabledValue == value) return; enabledValue = value; if (this is MonoBehaviour mb) EngineLoop.Refresh(mb); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, onEnabled, started, destroyCalled;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (destroyed || !gameObjectRef.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; coroutines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in coroutines.ToArray()) if (co.root == routine) StopCoroutine(co);
        }
        public void StopAllCoroutines() { foreach (var co in coroutines.ToArray()) co.done = true; coroutines.Clear(); }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        long readyFrame;
        double readyTime, readyRealtime;
        Coroutine waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; root = routine; stack.Push(routine); }

        internal void Step()
        {
            if (done) return;
            if (Time.frameCount < readyFrame || Time.timeD < readyTime - 1e-5 || Time.realtimeD < readyRealtime - 1e-5) return;
            if (waitFor != null && !waitFor.done) return;
            waitFor = null;
            while (true)
            {
                var top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(); return; }
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0) { Finish(); return; }
                    continue;
                }
                long nextFrame = Time.frameCount + (EngineLoop.InFrame ? 1 : 0);
                switch (top.Current)
                {
                    case WaitForSeconds w: readyFrame = nextFrame; readyTime = Time.timeD + w.seconds; return;
                    case WaitForSecondsRealtime w: readyFrame = nextFrame; readyRealtime = Time.realtimeD + w.seconds; return;
                    case Coroutine c: if (c.done) continue; waitFor = c; return;
                    case IEnumerator inner: stack.Push(inner); continue;
                    default: readyFrame = nextFrame; return;
                }
            }
        }

        void Finish() { done = true; owner.coroutines.Remove(this); }
    }

    public static class Time
    {
        internal const float FixedDelta = 1f / 60f;
        internal static long ticks;
        /// <summary>
        /// Game time and real time both step exactly one sixtieth of a second per frame from the
        /// tick count in this stub, unlike Unity, where they follow the clock.
        /// </summary>
        internal static double timeD => ticks / 60.0;
        internal static double realtimeD => ticks / 60.0;
        public static float time => (float)timeD;
        public static float unscaledTime => (float)timeD;
        public static float realtimeSinceStartup => (float)realtimeD;
        /// <summary>
        /// Always one sixtieth in this stub, unlike Unity, where it is the measured length of the
        /// last frame.
        /// </summary>
        public static float deltaTime => FixedDelta;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        static void Write(string level, object message) => Console.WriteLine("[" + level + ": Unity Log] " + message);
        public static void Log(object message) => Write("Info   ", message);
        /// <summary>
        /// The context object is ignored in this stub, unlike Unity, which uses it to link the
        /// message to that object in the editor.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write("Error  ", message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Write("Error  ", exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => EngineLoop.keysNow.Contains(key);
        /// <summary>
        /// True only in the frame the key was pressed in this stub, like GetKeyDown, unlike Unity,
        /// where GetKey stays true for every frame the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => EngineLoop.keysNow.Contains(key);
    }

    public static class Screen
    {
        /// <summary>
        /// Settable in this stub and starting at 1920 by 1080, unlike Unity, where width and height
        /// are read-only and report the actual window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    // Stand-in only: the frame loop that the host and the tests drive.
    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<(Object obj, double at)> toDestroy = new List<(Object, double)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static List<KeyCode> keysNext = new List<KeyCode>();
        internal static List<KeyCode> keysNow = new List<KeyCode>();
        static List<string> clicksNext = new List<string>(), textsNext = new List<string>();
        internal static List<string> clicksNow = new List<string>(), textsNow = new List<string>();
        static List<string> drawn = new List<string>();
        internal static List<string> drawing;
        internal static bool InFrame, cloning;

        public static IReadOnlyList<string> Drawn => drawn;

        public static void PressKey(KeyCode key) => keysNext.Add(key);
        public static void Click(string text) => clicksNext.Add(text);
        public static void TypeText(string text) => textsNext.Add(text);

        public static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

        public static void Frame()
        {
            (keysNow, keysNext) = (keysNext, new List<KeyCode>());
            (clicksNow, clicksNext) = (clicksNext, new List<string>());
            (textsNow, textsNext) = (textsNext, new List<string>());
            InFrame = true;
            try
            {
                foreach (var mb in Live()) if (!mb.started && mb.enabledValue) { mb.started = true; Call(mb, "Start"); }
                foreach (var mb in Live()) if (mb.started && mb.enabledValue) Call(mb, "Update");
                foreach (var mb in behaviours.ToArray())
                    if (!mb.destroyed && mb.gameObjectRef.activeInHierarchy)
                        foreach (var co in mb.coroutines.ToArray()) co.Step();
                foreach (var mb in Live()) if (mb.started && mb.enabledValue) Call(mb, "LateUpdate");
                var gui = Live().Where(mb => mb.enabledValue && Method(mb.GetType(), "OnGUI") != null).ToArray();
                foreach (var key in keysNow)
                {
                    drawing = null;
                    var e = Event.Key(key);
                    foreach (var mb in gui) if (IsLive(mb)) { Event.current = e; GUI.BeginPass(); Call(mb, "OnGUI"); }
                }
                drawing = new List<string>();
                var repaint = new Event { type = EventType.Repaint, rawType = EventType.Repaint };
                foreach (var mb in gui) if (IsLive(mb)) { Event.current = repaint; GUI.BeginPass(); Call(mb, "OnGUI"); }
                drawn = drawing;
                drawing = null;
                Event.current = null;
                RunDestroys(false);
            }
            finally
            {
                InFrame = false;
                keysNow.Clear(); clicksNow.Clear(); textsNow.Clear();
                Time.frameCount++;
                Time.ticks++;
            }
        }

        public static void Reset()
        {
            foreach (var go in GameObject.all.ToArray()) if (!go.destroyed) Kill(go);
            GameObject.all.Clear();
            behaviours.Clear();
            toDestroy.Clear();
            keysNext.Clear(); clicksNext.Clear(); textsNext.Clear();
            keysNow.Clear(); clicksNow.Clear(); textsNow.Clear();
            drawn = new List<string>();
            GUI.ResetState();
        }

        static bool IsLive(MonoBehaviour mb) => !mb.destroyed && mb.gameObjectRef.activeInHierarchy;
        static IEnumerable<MonoBehaviour> Live() => behaviours.ToArray().Where(IsLive);

        internal static void Register(MonoBehaviour mb) => behaviours.Add(mb);

        // Brings a behaviour's Awake/OnEnable/OnDisable state in line with its object's state.
        internal static void Refresh(MonoBehaviour mb)
        {
            if (cloning) return;
            bool active = !mb.destroyed && mb.gameObjectRef.activeInHierarchy;
            if (active && !mb.awoken) { mb.awoken = true; Call(mb, "Awake"); }
            bool on = active && mb.enabledValue && !mb.destroyed;
            if (on && !mb.onEnabled) { mb.onEnabled = true; Call(mb, "OnEnable"); }
            else if (!on && mb.onEnabled) { mb.onEnabled = false; Call(mb, "OnDisable"); }
            if (!mb.destroyed && !mb.gameObjectRef.activeInHierarchy) mb.StopAllCoroutines();
        }

        static MethodInfo Method(Type type, string name)
        {
            lock (methods)
            {
                if (methods.TryGetValue((type, name), out var m)) return m;
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return methods[(type, name)] = m;
            }
        }

        internal static void Call(MonoBehaviour mb, string name)
        {
            var m = Method(mb.GetType(), name);
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (obj.pendingDestroy && delay <= 0f) return;
            if (delay <= 0f) obj.pendingDestroy = true;
            toDestroy.Add((obj, Time.timeD + delay));
        }

        static void RunDestroys(bool all)
        {
            for (int guard = 0; guard < 100; guard++)
            {
                var due = toDestroy.Where(d => all || d.at <= Time.timeD + 1e-9).ToList();
                if (due.Count == 0) break;
                foreach (var d in due) toDestroy.Remove(d);
                foreach (var d in due) if (!d.obj.destroyed) Kill(d.obj);
            }
            behaviours.RemoveAll(mb => mb.destroyed);
            GameObject.all.RemoveAll(go => go.destroyed);
        }

        // Destroys an object now: OnDisable/OnDestroy on its behaviours, children first for a GameObject.
        internal static void Kill(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var ch in go.transform.children.ToArray()) Kill(ch.gameObject);
                foreach (var c in go.components.ToArray()) if (!(c is Transform)) Kill(c);
                go.transform.SetParent(null, false);
                go.transform.destroyed = true;
                go.destroyed = true;
                return;
            }
            if (obj is Transform t) { Kill(t.gameObject); return; }
            if (obj is MonoBehaviour mb)
            {
                if (mb.onEnabled) { mb.onEnabled = false; Call(mb, "OnDisable"); }
                mb.StopAllCoroutines();
                mb.destroyed = true;
                if (mb.awoken && !mb.destroyCalled) { mb.destroyCalled = true; Call(mb, "OnDestroy"); }
                return;
            }
            obj.destroyed = true;
        }

        // Scene change (SceneManager.LoadScene in Single mode): destroys what is not kept by DontDestroyOnLoad.
        internal static void UnloadScene()
        {
            foreach (var go in GameObject.all.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.dontDestroyOnLoad) Kill(go);
            behaviours.RemoveAll(mb => mb.destroyed);
            GameObject.all.RemoveAll(g => g.destroyed);
        }
    }
}
