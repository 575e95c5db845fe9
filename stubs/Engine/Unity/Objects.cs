// Stand-in for Unity's object model: Object (destroyed objects compare equal to null), GameObject, Component,
// Behaviour and MonoBehaviour, kept in a real in-memory scene. Messages are sent by HostLoop (HostLoop.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum PrimitiveType { Cube = 3, Cylinder = 2 }

    public partial class Object
    {
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] internal bool m_dontDestroyOnLoad;
        string m_name = "";
        // Objects that are neither GameObjects nor components ("assets"), for Resources.FindObjectsOfTypeAll.
        static readonly List<WeakReference<Object>> s_assets = new List<WeakReference<Object>>();

        static int s_pruneAt = 1024;

        public Object()
        {
            if (this is GameObject || this is Component) return;
            lock (s_assets)
            {
                if (s_assets.Count >= s_pruneAt)
                {
                    s_assets.RemoveAll(w => !w.TryGetTarget(out var o) || o.m_destroyed);
                    s_pruneAt = Math.Max(1024, s_assets.Count * 2);
                }
                s_assets.Add(new WeakReference<Object>(this));
            }
        }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object x ? this == x : o == null && IsNull(this);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) { if (!IsNull(obj)) HostLoop.QueueDestroy(obj); }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) HostLoop.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // A GameObject or component below the root marks its root here. Unity instead logs a
            // warning that DontDestroyOnLoad only works for root GameObjects, and it does not keep
            // the object.
            if (go != null) go.transform.root.gameObject.m_dontDestroyOnLoad = true;
            else if (target != null) target.m_dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, false, (position, rotation));

        // Scene queries: only objects in active GameObjects, as Unity does; Resources.FindObjectsOfTypeAll sees everything.
        public static T[] FindObjectsOfType<T>() where T : Object => Collect<T>(typeof(T), false).ToArray();
        public static Object[] FindObjectsOfType(Type type) => Collect<Object>(type, false).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object { var l = Collect<T>(typeof(T), false); return l.Count > 0 ? l[0] : null; }

        internal static List<T> Collect<T>(Type type, bool includeInactive) where T : Object
        {
            var result = new List<T>();
            if (typeof(Component).IsAssignableFrom(type) || typeof(GameObject) == type || type.IsInterface || type == typeof(Object))
            {
                foreach (var go in GameObject.Live())
                {
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    if (type.IsInstanceOfType(go)) result.Add((T)(Object)go);
                    foreach (var c in go.m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) result.Add((T)(Object)c);
                }
            }
            if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
            {
                lock (s_assets)
                {
                    s_assets.RemoveAll(w => !w.TryGetTarget(out var o) || o.m_destroyed);
                    foreach (var w in s_assets) if (w.TryGetTarget(out var o) && type.IsInstanceOfType(o)) result.Add((T)o);
                }
            }
            return result;
        }
    }

    public partial class GameObject : Object
    {
        // Every live GameObject in creation order; destroyed ones are dropped lazily.
        static readonly List<GameObject> s_all = new List<GameObject>();
        static int s_deadCount;

        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal Transform m_transform;
        [NonSerialized] internal bool m_activeSelf = true;
        int m_layer;

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            s_all.Add(this);
            foreach (var t in components) AddComponent(t);
        }

        internal static List<GameObject> Live()
        {
            if (s_deadCount > 64 && s_deadCount > s_all.Count / 4) { s_all.RemoveAll(g => g.m_destroyed); s_deadCount = 0; }
            var l = new List<GameObject>(s_all.Count);
            foreach (var g in s_all) if (!g.m_destroyed) l.Add(g);
            return l;
        }
        internal static void NoteDestroyed() => s_deadCount++;

        public Transform transform => m_transform;
        public int layer { get => m_layer; set => m_layer = value; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = m_transform; t != null; t = t.m_parent) if (!t.m_gameObject.m_activeSelf) return false;
                return !m_destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            bool before = activeInHierarchy;
            m_activeSelf = value;
            if (before != activeInHierarchy) HostLoop.HierarchyActivationChanged(this, !before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            if (c is Transform nt) { m_transform.ReplaceWith(nt); return nt; }
            m_components.Add(c);
            if (activeInHierarchy) HostLoop.Awaken(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_components) if (c is T t) return t;
            return default;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var t = GetComponent<T>();
            if (t != null) return t;
            foreach (var child in m_transform.m_children)
            {
                var r = child.m_gameObject.GetComponentInChildren<T>(includeInactive);
                if (r != null) return r;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            CollectChildren(l, includeInactive);
            return l.ToArray();
        }
        void CollectChildren<T>(List<T> l, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in m_components) if (c is T t) l.Add(t);
            foreach (var child in m_transform.m_children) child.m_gameObject.CollectChildren(l, includeInactive);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.m_parent)
            {
                var go = t.m_gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                var r = go.GetComponent<T>();
                if (r != null) return r;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Any type other than Cube gets the cylinder mesh and a capsule collider of height 2
            // and radius 0.5 here. Unity instead builds a distinct mesh and collider for each
            // primitive type.
            var mesh = type == PrimitiveType.Cube ? Mesh.HostCube() : Mesh.HostCylinder();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else { var cc = go.AddComponent<CapsuleCollider>(); cc.height = 2f; cc.radius = 0.5f; }
            return go;
        }
    }

    public partial class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;
        [NonSerialized] internal bool m_awoken;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_awoken && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy)
                    HostLoop.SendEnable(this, value);
            }
        }
        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_started;
        [NonSerialized] internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        public MonoBehaviour() { HostLoop.Register(this); }

        // Runs the routine now up to its first yield, then from HostLoop.Frame. Not possible on an inactive object.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (m_gameObject == null || !m_gameObject.activeInHierarchy || m_destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            HostLoop.StartRoutine(co);
            return co;
        }
        public void StopAllCoroutines() { foreach (var c in m_coroutines.ToArray()) HostLoop.StopRoutine(c); }
    }
}
