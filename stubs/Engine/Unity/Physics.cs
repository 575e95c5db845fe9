// Stand-in for Unity's physics queries: colliders of active GameObjects answer rays and box overlaps with their real
// shapes (oriented box, sphere, mesh triangles; others by world bounds). Other stand-ins (terrain) can override
// Collider.HostRaycast. Also LayerMask (a real name/index table), Rigidbody and Joint (plain markers).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each Collider adds itself to a static list when constructed, and every query prunes
    /// destroyed entries from that list and works on a copy. Candidates then keeps only colliders
    /// that are enabled, are on an active object, have a layer inside the mask, and are not
    /// triggers when triggers are ignored. Each survivor answers with its own shape test. Raycast
    /// keeps the smallest distance, RaycastAll sorts every hit by distance, and the overlap queries
    /// wrap their box in an Obb for the separating-axis test.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public partial struct LayerMask
    {
        // Unity's built-in layers, then the game's layers in the order callers name them.
        static readonly List<string> s_names = new List<string>
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "piece", "piece_nonsolid", "terrain", "static_solid", "Default_small", "vehicle", "character", "character_net", "ghost",
        };
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            int i = s_names.IndexOf(layerName);
            // Unity returns -1 for any layer name the project does not define. Here an unknown
            // name is instead appended and takes the next index while fewer than 32 names exist.
            // So GetMask("x") claims a fresh bit rather than giving 0.
            if (i < 0 && s_names.Count < 32) { s_names.Add(layerName); i = s_names.Count - 1; }
            return i;
        }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public partial struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            var ray = new Ray(origin, direction);
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (c.HostRaycast(ray, maxDistance, out var h) && (!found || h.distance < hitInfo.distance)) { hitInfo = h; found = true; }
            return found;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (c.HostRaycast(ray, maxDistance, out var h)) hits.Add(h);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Obb(center, halfExtents, orientation);
            var l = new List<Collider>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction)) if (c.HostOverlaps(box)) l.Add(c);
            return l.ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Obb(center, halfExtents, orientation);
            int n = 0;
            foreach (var c in Candidates(mask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (c.HostOverlaps(box)) results[n++] = c;
            }
            return n;
        }

        // Transforms are read live, so there is nothing to push to the physics scene.
        public static void SyncTransforms() { }

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            foreach (var c in Collider.Live())
            {
                // A collider with no GameObject is skipped here, so it never answers a query.
                if (!c.enabled || c.m_gameObject == null || (mask & (1 << c.m_gameObject.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                if (!c.m_gameObject.activeInHierarchy) continue;
                yield return c;
            }
        }
    }

    // Oriented box used by the overlap queries (separating-axis test).
    internal struct Obb
    {
        public Vector3 c, h; public Vector3 ax, ay, az;
        public Obb(Vector3 center, Vector3 half, Quaternion rot)
        {
            c = center; h = half; ax = rot * Vector3.right; ay = rot * Vector3.up; az = rot * Vector3.forward;
        }
        public static Obb FromBounds(Bounds b) => new Obb(b.center, b.extents, Quaternion.identity);
        Vector3 Axis(int i) => i == 0 ? ax : i == 1 ? ay : az;
        float Radius(Vector3 n) => h.x * Math.Abs(Vector3.Dot(ax, n)) + h.y * Math.Abs(Vector3.Dot(ay, n)) + h.z * Math.Abs(Vector3.Dot(az, n));
        public bool Intersects(Obb o)
        {
            var d = o.c - c;
            for (int i = 0; i < 3; i++)
            {
                if (Separated(Axis(i), o, d) || Separated(o.Axis(i), o, d)) return false;
                for (int j = 0; j < 3; j++)
                {
                    var n = Vector3.Cross(Axis(i), o.Axis(j));
                    if (n.sqrMagnitude > 1e-8f && Separated(n, o, d)) return false;
                }
            }
            return true;
        }
        bool Separated(Vector3 n, Obb o, Vector3 d) => Math.Abs(Vector3.Dot(d, n)) > Radius(n) + o.Radius(n) + 1e-5f;
        public Vector3 ClosestPoint(Vector3 p)
        {
            var d = p - c; var r = c;
            for (int i = 0; i < 3; i++) { var a = Axis(i); float e = h[i]; r += a * Mathf.Clamp(Vector3.Dot(d, a), -e, e); }
            return r;
        }
    }

    public partial class Collider : Component
    {
        static readonly List<Collider> s_colliders = new List<Collider>();
        public Collider() { s_colliders.Add(this); }
        internal static List<Collider> Live()
        {
            s_colliders.RemoveAll(c => c.m_destroyed);
            return new List<Collider>(s_colliders);
        }

        bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => m_gameObject?.GetComponentInParent<Rigidbody>(true);
        // World axis-aligned bounds; a bare collider is a point at its transform.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // Ray test used by Physics; the default tests the world bounds.
        public virtual bool HostRaycast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            var b = bounds;
            return HostBoxHit(ray, maxDistance, Matrix4x4.identity, b.min, b.max, out hit);
        }
        internal virtual bool HostOverlaps(Obb box) => box.Intersects(Obb.FromBounds(bounds));

        // Ray against the box [min,max] in the space given by localToWorld (slab test in local space).
        internal bool HostBoxHit(Ray ray, float maxDistance, Matrix4x4 localToWorld, Vector3 min, Vector3 max, out RaycastHit hit, bool insideHits = false)
        {
            hit = default;
            var inv = localToWorld.inverse;
            Vector3 o = inv.MultiplyPoint3x4(ray.origin), d = inv.MultiplyVector(ray.direction);
            float tmin = 0f, tmax = maxDistance; int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f) { if (o[i] < min[i] || o[i] > max[i]) return false; continue; }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                if (t1 > t2) { (t1, t2) = (t2, t1); }
                if (t1 > tmin) { tmin = t1; axis = i; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 && !insideHits) return false; // the ray starts inside: Unity reports no hit
            hit.point = ray.origin + ray.direction * tmin;
            hit.distance = tmin;
            hit.collider = this;
            return true;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => Mesh.TransformBounds(new Bounds(center, size), transform.localToWorldMatrix);
        public override bool HostRaycast(Ray ray, float maxDistance, out RaycastHit hit)
            => HostBoxHit(ray, maxDistance, transform.localToWorldMatrix, center - size * 0.5f, center + size * 0.5f, out hit);
        internal override bool HostOverlaps(Obb box)
        {
            var t = transform;
            var s = t.lossyScale;
            var half = Vector3.Scale(size * 0.5f, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            return box.Intersects(new Obb(t.TransformPoint(center), half, t.rotation));
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); } }
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));
        public override bool HostRaycast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 c = transform.TransformPoint(center), m = ray.origin - c;
            float r = WorldRadius, b = Vector3.Dot(m, ray.direction), cc = m.sqrMagnitude - r * r;
            if (cc <= 0f || b > 0f) return false; // starts inside, or points away
            float disc = b * b - cc;
            if (disc < 0f) return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t > maxDistance) return false;
            hit.point = ray.GetPoint(t); hit.distance = t; hit.collider = this;
            return true;
        }
        internal override bool HostOverlaps(Obb box)
        {
            var c = transform.TransformPoint(center);
            float r = WorldRadius;
            return (box.ClosestPoint(c) - c).sqrMagnitude <= r * r;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        public override Bounds bounds
        {
            get
            {
                var size = Vector3.one * (2f * radius);
                size[direction] = Math.Max(2f * radius, height);
                return Mesh.TransformBounds(new Bounds(center, size), transform.localToWorldMatrix);
            }
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds => sharedMesh == null ? base.bounds : Mesh.TransformBounds(sharedMesh.bounds, transform.localToWorldMatrix);
        // Exact test against the mesh triangles (Möller–Trumbore), in world space.
        public override bool HostRaycast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (sharedMesh == null) return false;
            var b = bounds;
            if (!HostBoxHit(ray, maxDistance, Matrix4x4.identity, b.min, b.max, out _, true)) return false;
            var m = transform.localToWorldMatrix;
            var v = sharedMesh.vertices; var tris = sharedMesh.triangles;
            float best = maxDistance; bool found = false;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = m.MultiplyPoint3x4(v[tris[i]]), e1 = m.MultiplyPoint3x4(v[tris[i + 1]]) - a, e2 = m.MultiplyPoint3x4(v[tris[i + 2]]) - a;
                var p = Vector3.Cross(ray.direction, e2);
                float det = Vector3.Dot(e1, p);
                if (det < 1e-9f) continue; // parallel or back face: mesh colliders are one-sided
                float inv = 1f / det; var s = ray.origin - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f) continue;
                var q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(ray.direction, q) * inv;
                if (w < 0f || u + w > 1f) continue;
                float t = Vector3.Dot(e2, q) * inv;
                if (t < 0f || t > best) continue;
                best = t; found = true;
            }
            if (!found) return false;
            hit.point = ray.GetPoint(best); hit.distance = best; hit.collider = this;
            return true;
        }
    }

    public partial class Rigidbody : Component { }
    public partial class Joint : Component { }
}
