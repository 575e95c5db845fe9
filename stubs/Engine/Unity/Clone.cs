// Stand-in for Unity's Object.Instantiate: clones a GameObject tree with its components by copying fields
// (not [NonSerialized] ones, nor delegates); references to the original's own objects point to the clone's.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? pose)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)New(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, map, 0);
                copy.name = original.name + "(Clone)";
                copy.hideFlags = original.hideFlags;
                return copy;
            }

            var pairs = new List<(Component src, Component dst)>();
            var root = CloneTree(srcGo, map, pairs);
            foreach (var (s, d) in pairs) CopyFields(s, d, map, 0);
            root.name = srcGo.name + "(Clone)";
            // Built inactive so that nothing wakes before the parent and pose are set.
            root.m_activeSelf = false;
            if (parent != null)
            {
                root.m_transform.SetParent(parent, false);
                if (worldStays && pose == null) { root.m_transform.position = srcGo.transform.position; root.m_transform.rotation = srcGo.transform.rotation; }
            }
            if (pose != null) { root.m_transform.position = pose.Value.pos; root.m_transform.rotation = pose.Value.rot; }
            root.m_activeSelf = srcGo.m_activeSelf;
            if (root.activeInHierarchy) HostLoop.HierarchyActivationChanged(root, true);
            return (Object)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name) { layer = src.layer, hideFlags = src.hideFlags };
            go.m_activeSelf = src.m_activeSelf;
            map[src] = go;
            if (src.m_transform.GetType() != typeof(Transform))
            {
                var nt = (Transform)Activator.CreateInstance(src.m_transform.GetType(), true);
                nt.m_gameObject = go;
                go.m_transform.ReplaceWith(nt);
            }
            map[src.m_transform] = go.m_transform;
            pairs.Add((src.m_transform, go.m_transform));
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var d = (Component)Activator.CreateInstance(c.GetType(), true);
                d.m_gameObject = go;
                go.m_components.Add(d);
                map[c] = d;
                pairs.Add((c, d));
            }
            foreach (var child in src.m_transform.m_children)
            {
                if (child.m_destroyed) continue;
                var cc = CloneTree(child.m_gameObject, map, pairs);
                cc.m_transform.m_parent = go.m_transform;
                go.m_transform.m_children.Add(cc.m_transform);
            }
            return go;
        }

        static object New(Type t)
        {
            if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(t, true);
            return RuntimeHelpers.GetUninitializedObject(t);
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
        {
            for (var t = src.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                {
                    // Private fields without [SerializeField] are copied as well, unlike Unity,
                    // whose Instantiate carries only serialized fields and leaves the rest at
                    // their initial values.
                    if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    f.SetValue(dst, Translate(f.GetValue(src), map, depth));
                }
        }

        static object Translate(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsValueType || v is string || v is Delegate || depth > 8) return v;
            // Each copy is recorded in map, so two fields sharing one list or [Serializable]
            // object still share a single copy in the clone, unlike Unity, which gives each field
            // its own copy.
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var copy = (Array)a.Clone();
                map[v] = copy;
                if (!t.GetElementType().IsValueType && a.Rank == 1)
                    for (int i = 0; i < a.Length; i++) copy.SetValue(Translate(a.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(t);
                map[v] = copy;
                foreach (var e in (IList)v) copy.Add(Translate(e, map, depth + 1));
                return copy;
            }
            // [Serializable] classes of the game/mod are copied deeply, like Unity's serializer does; others are shared.
            if (t.IsSerializable && !(t.Namespace ?? "").StartsWith("System"))
            {
                var copy = New(t);
                map[v] = copy;
                CopyFields(v, copy, map, depth + 1);
                return copy;
            }
            // Dictionaries and other System collections end here, so the clone shares the
            // original's instance; Unity does not serialize them, and its clone keeps the field's
            // initial value.
            return v;
        }
    }
}
