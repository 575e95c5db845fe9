// Stand-in for Unity's player loop: messages (Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy)
// sent by reflection, coroutines, deferred Destroy. The console host drives it with HostLoop.Frame(deltaTime).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed partial class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        internal int m_resumeFrame;
        internal float m_resumeTime;
        internal Coroutine m_waitFor;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_stack.Push(routine); }
    }

    public sealed partial class WaitForSeconds
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public static partial class HostLoop
    {
        /// <summary>
        /// Only the messages named here are ever sent. Unity also sends others, such as FixedUpdate
        /// and OnApplicationQuit, and none of them run under this loop.
        /// </summary>
        enum Msg { Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy }
        static readonly string[] s_msgNames = Enum.GetNames(typeof(Msg));
        static readonly Dictionary<Type, MethodInfo[]> s_messages = new Dictionary<Type, MethodInfo[]>();
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_routines = new List<Coroutine>();
        static readonly List<Object> s_pendingDestroy = new List<Object>();
        static MethodInfo s_guiBegin, s_guiEnd;
        static bool s_guiLooked;

        // One frame: Start, Update, coroutines, LateUpdate, OnGUI, deferred Destroy, then input moves to the next frame.
        public static void Frame(float deltaTime)
        {
            Time.HostAdvance(deltaTime);
            s_behaviours.RemoveAll(b => b.m_destroyed);
            var list = s_behaviours.ToArray();
            foreach (var b in list)
            {
                if (b.m_started || !b.m_awoken || !b.isActiveAndEnabled) continue;
                b.m_started = true;
                if (Send(b, Msg.Start) is IEnumerator e) b.StartCoroutine(e);
            }
            foreach (var b in list) if (b.m_started && b.isActiveAndEnabled) Send(b, Msg.Update);
            StepRoutines();
            foreach (var b in list) if (b.m_started && b.isActiveAndEnabled) Send(b, Msg.LateUpdate);

            if (!s_guiLooked)
            {
                s_guiLooked = true;
                const BindingFlags f = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                s_guiBegin = typeof(GUI).GetMethod("HostBeginFrame", f, null, Type.EmptyTypes, null);
                s_guiEnd = typeof(GUI).GetMethod("HostEndFrame", f, null, Type.EmptyTypes, null);
            }
            s_guiBegin?.Invoke(null, null);
            // Each behaviour gets OnGUI once per frame, with a single event. Unity calls OnGUI
            // several times per frame: a Layout and a Repaint pass, plus one call for each input
            // event.
            foreach (var b in list) if (b.m_awoken && b.isActiveAndEnabled) Send(b, Msg.OnGUI);
            s_guiEnd?.Invoke(null, null);

            FlushDestroy();
            Input.HostEndFrame();
        }

        // Host-facing: a scene change (leaving a world): every root GameObject not kept by DontDestroyOnLoad is destroyed now.
        public static void UnloadScene()
        {
            foreach (var go in GameObject.Live())
                if (go.m_transform.m_parent == null && !go.m_dontDestroyOnLoad) DestroyNow(go);
        }

        internal static void Register(MonoBehaviour b) => s_behaviours.Add(b);

        static MethodInfo Find(Type type, Msg msg)
        {
            if (!s_messages.TryGetValue(type, out var ms))
            {
                ms = new MethodInfo[s_msgNames.Length];
                for (int i = 0; i < ms.Length; i++)
                    for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    {
                        var m = t.GetMethod(s_msgNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (m != null) { ms[i] = m; break; }
                    }
                s_messages[type] = ms;
            }
            return ms[(int)msg];
        }

        static object Send(MonoBehaviour b, Msg msg)
        {
            var m = Find(b.GetType(), msg);
            if (m == null) return null;
            try { return m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        // Awake then OnEnable, for a component whose GameObject is (now) active.
        internal static void Awaken(Component c)
        {
            if (c.m_awoken || c.m_destroyed) return;
            c.m_awoken = true;
            if (c is MonoBehaviour mb) Send(mb, Msg.Awake);
            if (c is Behaviour b && b.enabled && !c.m_destroyed && c.m_gameObject.activeInHierarchy) SendEnable(b, true);
        }

        internal static void SendEnable(Behaviour b, bool on)
        {
            if (b is MonoBehaviour mb) Send(mb, on ? Msg.OnEnable : Msg.OnDisable);
        }

        // A subtree became active (Awake/OnEnable) or inactive (OnDisable, coroutines stop).
        internal static void HierarchyActivationChanged(GameObject go, bool nowActive)
        {
            foreach (var c in go.m_components.ToArray())
            {
                if (c.m_destroyed) continue;
                if (nowActive)
                {
                    if (!c.m_awoken) Awaken(c);
                    else if (c is Behaviour b && b.enabled) SendEnable(b, true);
                }
                else if (c.m_awoken)
                {
                    if (c is Behaviour b && b.enabled) SendEnable(b, false);
                    if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
            foreach (var child in go.m_transform.m_children.ToArray())
                if (child.m_gameObject.m_activeSelf) HierarchyActivationChanged(child.m_gameObject, nowActive);
        }

        // ---- coroutines ----
        internal static void StartRoutine(Coroutine co)
        {
            Advance(co);
            if (!co.m_done) s_routines.Add(co);
        }

        internal static void StopRoutine(Coroutine co)
        {
            co.m_done = true;
            co.m_owner.m_coroutines.Remove(co);
        }

        static void StepRoutines()
        {
            s_routines.RemoveAll(c => c.m_done);
            foreach (var co in s_routines.ToArray())
            {
                if (co.m_done) continue;
                if (co.m_owner.m_destroyed || !co.m_owner.m_gameObject.activeInHierarchy) { StopRoutine(co); continue; }
                if (co.m_waitFor != null && !co.m_waitFor.m_done) continue;
                if (Time.frameCount < co.m_resumeFrame || Time.time < co.m_resumeTime) continue;
                co.m_waitFor = null;
                Advance(co);
            }
        }

        // Runs the routine until it yields something to wait for, or ends. A yielded IEnumerator runs nested.
        static void Advance(Coroutine co)
        {
            while (!co.m_done)
            {
                if (co.m_stack.Count == 0) { StopRoutine(co); return; }
                var top = co.m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); StopRoutine(co); return; }
                if (co.m_done) return;
                if (!moved) { co.m_stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator inner) { co.m_stack.Push(inner); continue; }
                co.m_resumeFrame = Time.frameCount + 1;
                co.m_resumeTime = 0f;
                if (y is Coroutine other) { if (other.m_done) continue; co.m_waitFor = other; }
                else if (y is WaitForSeconds w) co.m_resumeTime = Time.time + w.m_seconds;
                return;
            }
        }

        // ---- destruction ----
        internal static void QueueDestroy(Object o) { if (!s_pendingDestroy.Contains(o)) s_pendingDestroy.Add(o); }

        static void FlushDestroy()
        {
            while (s_pendingDestroy.Count > 0)
            {
                var batch = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o.m_destroyed) return;
            switch (o)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    go.m_transform.m_parent?.m_children.Remove(go.m_transform);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    bool active = c.m_gameObject != null && c.m_gameObject.activeInHierarchy;
                    Teardown(c, active);
                    c.m_gameObject?.m_components.Remove(c);
                    break;
                default:
                    o.m_destroyed = true;
                    break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.m_destroyed) return;
            bool active = go.activeInHierarchy;
            foreach (var c in go.m_components.ToArray()) if (!(c is Transform)) Teardown(c, active);
            foreach (var child in go.m_transform.m_children.ToArray()) DestroyGameObject(child.m_gameObject);
            go.m_destroyed = true;
            go.m_transform.m_destroyed = true;
            GameObject.NoteDestroyed();
        }

        static void Teardown(Component c, bool active)
        {
            if (c.m_destroyed) return;
            if (c is Behaviour b && active && b.enabled && c.m_awoken) SendEnable(b, false);
            if (c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                if (c.m_awoken) Send(mb, Msg.OnDestroy);
            }
            c.m_destroyed = true;
        }
    }
}
