// Stand-in for the Valheim game (assembly_valheim): the terrain. Heightmap is a real square height field
// (local heights per vertex), TerrainComp keeps the per-vertex edits (level/smooth deltas, paint) and
// folds them into the heightmap, TerrainOp/TerrainModifier are the operations. Written from the mod's callers.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
    static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 32;          // cells per side; vertices per side = m_width + 1
    public float m_scale = 1f;        // metres per cell
    public List<float> m_heights = new List<float>();   // current local heights, row-major (z rows)
    Func<float, float, float> m_generator;
    List<float> m_baseHeights = new List<float>();      // generated heights, local
    List<float> m_unmodified = new List<float>();       // generated + legacy modifiers, before the compiler
    bool m_dirty;

    // Host: makes a heightmap centred at `center` whose generated world height is height(x, z).
    public static Heightmap HostCreate(Vector3 center, int width, float scale, Func<float, float, float> height)
    {
        if (WorldGenerator.instance == null) WorldGenerator.HostInit(height);
        var go = new GameObject("Terrain");
        go.transform.position = center;
        int layer = LayerMask.NameToLayer("terrain");
        if (layer >= 0) go.layer = layer;
        var hm = go.AddComponent<Heightmap>();
        hm.m_width = width;
        hm.m_scale = scale;
        hm.m_generator = height;
        if (!s_heightmaps.Contains(hm)) s_heightmaps.Add(hm);
        hm.Build();
        // Valheim gives each heightmap a MeshCollider built from its mesh; this stub answers
        // Physics raycasts through HeightmapCollider by ray marching instead.
        go.AddComponent<HeightmapCollider>().m_heightmap = hm;
        return hm;
    }

    void Awake() { if (!s_heightmaps.Contains(this)) s_heightmaps.Add(this); }
    void OnDestroy() { s_heightmaps.Remove(this); }
    void Update() { if (m_dirty) Regenerate(); }

    void Build()
    {
        int n = m_width + 1;
        m_baseHeights = new List<float>(n * n);
        float y0 = transform.position.y;
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
            {
                Vector3 w = VertexToWorld(x, z);
                float h = m_generator != null ? m_generator(w.x, w.z) : WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(w.x, w.z) : y0;
                m_baseHeights.Add(h - y0);
            }
        Regenerate();
    }

    public static List<Heightmap> GetAllHeightmaps() { return s_heightmaps; }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (var hm in s_heightmaps)
            if (hm != null && hm.IsPointInside(point)) return hm;
        return null;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (var hm in s_heightmaps)
            if (hm != null && hm.IsPointInside(point, radius)) heightmaps.Add(hm);
    }

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        return point.x >= c.x - half - radius && point.x <= c.x + half + radius
            && point.z >= c.z - half - radius && point.z <= c.z + half + radius;
    }

    // Nearest vertex (halves round up).
    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 d = worldPos - transform.position;
        x = Mathf.FloorToInt(d.x / m_scale + 0.5f) + m_width / 2;
        y = Mathf.FloorToInt(d.z / m_scale + 0.5f) + m_width / 2;
    }

    // Paint mask vertices sit at cell centres: the cell holding the point.
    public void WorldToVertexMask(Vector3 worldPos, out int x, out int y)
    {
        Vector3 d = worldPos - transform.position;
        x = Mathf.FloorToInt(d.x / m_scale) + m_width / 2;
        y = Mathf.FloorToInt(d.z / m_scale) + m_width / 2;
    }

    internal Vector3 VertexToWorld(int x, int y)
    {
        Vector3 c = transform.position;
        return new Vector3(c.x + (x - m_width / 2) * m_scale, c.y, c.z + (y - m_width / 2) * m_scale);
    }

    internal Vector3 MaskVertexToWorld(int x, int y)
    {
        return VertexToWorld(x, y) + new Vector3(m_scale * 0.5f, 0f, m_scale * 0.5f);
    }

    // World height of a vertex (edits included).
    public float GetHeight(int x, int y)
    {
        int n = m_width + 1;
        x = Mathf.Clamp(x, 0, m_width);
        y = Mathf.Clamp(y, 0, m_width);
        return m_heights[y * n + x] + transform.position.y;
    }

    internal float GetUnmodifiedHeight(int x, int y)
    {
        int n = m_width + 1;
        return m_unmodified[Mathf.Clamp(y, 0, m_width) * n + Mathf.Clamp(x, 0, m_width)] + transform.position.y;
    }

    public bool GetWorldHeight(Vector3 worldPos, out float height) { return Sample(m_heights, worldPos, out height); }

    // Generated height, without any terrain edit.
    public bool GetWorldBaseHeight(Vector3 worldPos, out float height) { return Sample(m_baseHeights, worldPos, out height); }

    // Bilinear interpolation inside the cell that holds the point.
    bool Sample(List<float> heights, Vector3 p, out float height)
    {
        height = 0f;
        int n = m_width + 1;
        if (!IsPointInside(p) || heights.Count != n * n) return false;
        Vector3 d = p - transform.position;
        float fx = Mathf.Clamp(d.x / m_scale + m_width / 2, 0f, m_width);
        float fz = Mathf.Clamp(d.z / m_scale + m_width / 2, 0f, m_width);
        int x0 = Mathf.Min(Mathf.FloorToInt(fx), m_width - 1), z0 = Mathf.Min(Mathf.FloorToInt(fz), m_width - 1);
        float tx = fx - x0, tz = fz - z0;
        float a = Mathf.Lerp(heights[z0 * n + x0], heights[z0 * n + x0 + 1], tx);
        float b = Mathf.Lerp(heights[(z0 + 1) * n + x0], heights[(z0 + 1) * n + x0 + 1], tx);
        height = Mathf.Lerp(a, b, tz) + transform.position.y;
        return true;
    }

    // Rebuilds the heights now (delay 0) or on the next Update.
    public void Poke(int delay = 0, bool keepCollider = false)
    {
        if (delay > 0) m_dirty = true;
        else Regenerate();
    }

    public void Regenerate()
    {
        m_dirty = false;
        int n = m_width + 1;
        var heights = new List<float>(m_baseHeights);
        foreach (var tm in TerrainModifier.GetAllInstances())
            if (tm != null && IsPointInside(tm.transform.position, tm.GetRadius())) tm.ApplyTo(this, heights);
        m_unmodified = new List<float>(heights);
        // The paint mask the compiler fills is thrown away here, so painting never shows on the
        // terrain, unlike Valheim, which writes it into the terrain mesh colours.
        var cleared = new Color[n * n];
        var baseHeights = heights.ToArray();
        var levelOnly = heights.ToArray();
        TerrainComp tc = TerrainComp.FindTerrainCompiler(transform.position);
        if (tc != null) tc.ApplyToHeightmap(cleared, heights, baseHeights, levelOnly, this);
        m_heights = heights;
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp tc = TerrainComp.FindTerrainCompiler(transform.position);
        if (tc != null) return tc;
        var go = new GameObject("_TerrainCompiler");
        go.transform.position = transform.position;
        go.AddComponent<ZNetView>();
        tc = go.AddComponent<TerrainComp>();
        tc.Initialize(this);
        return tc;
    }
}

// Lets Physics raycasts hit the height field: marches along the ray, then bisects the crossing.
public partial class HeightmapCollider : Collider
{
    public Heightmap m_heightmap;

    public override Bounds bounds
    {
        get
        {
            var hm = m_heightmap;
            if (hm == null || hm.m_heights.Count == 0) return base.bounds;
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (float h in hm.m_heights) { lo = Mathf.Min(lo, h); hi = Mathf.Max(hi, h); }
            Vector3 c = hm.transform.position;
            float half = hm.m_width * hm.m_scale * 0.5f;
            var b = new Bounds();
            b.SetMinMax(new Vector3(c.x - half, c.y + lo, c.z - half), new Vector3(c.x + half, c.y + hi, c.z + half));
            return b;
        }
    }

    // Height of the ray point above the ground (+inf outside the field).
    float Above(Vector3 p) { return m_heightmap.GetWorldHeight(p, out float h) ? p.y - h : float.PositiveInfinity; }

    public override bool HostRaycast(Ray ray, float maxDistance, out RaycastHit hit)
    {
        hit = default;
        if (m_heightmap == null) return false;
        Bounds b = bounds;
        b.Expand(0.02f);
        if (!Clip(ray, b, maxDistance, out float t0, out float t1)) return false;
        float step = Mathf.Max(m_heightmap.m_scale * 0.25f, 0.01f);
        float prevT = t0, prev = Above(ray.GetPoint(t0));
        if (prev <= 0f) return false;   // starts under the ground: the surface is one-sided
        for (float t = Mathf.Min(t0 + step, t1); ; t = Mathf.Min(t + step, t1))
        {
            float cur = Above(ray.GetPoint(t));
            if (cur <= 0f)
            {
                float a = prevT, z = t;
                for (int i = 0; i < 24; i++) { float m = (a + z) * 0.5f; if (Above(ray.GetPoint(m)) > 0f) a = m; else z = m; }
                Vector3 p = ray.GetPoint(z);
                m_heightmap.GetWorldHeight(p, out float y);
                p.y = y;
                hit.point = p;
                hit.distance = z;
                hit.collider = this;
                return true;
            }
            prevT = t; prev = cur;
            if (t >= t1) return false;
        }
    }

    // Slab clip of the ray against the bounds, within [0, maxDistance].
    static bool Clip(Ray ray, Bounds b, float maxDistance, out float t0, out float t1)
    {
        t0 = 0f; t1 = maxDistance;
        Vector3 mn = b.min, mx = b.max;
        for (int i = 0; i < 3; i++)
        {
            float o = ray.origin[i], d = ray.direction[i];
            if (Mathf.Abs(d) < 1e-9f) { if (o < mn[i] || o > mx[i]) return false; continue; }
            float a = (mn[i] - o) / d, c = (mx[i] - o) / d;
            if (a > c) { float s = a; a = c; c = s; }
            t0 = Mathf.Max(t0, a); t1 = Mathf.Min(t1, c);
            if (t0 > t1) return false;
        }
        return true;
    }
}

public partial class TerrainComp : MonoBehaviour
{
    static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    const string DataKey = "TCData";

    public int m_width;
    public int m_operations;
    public bool[] m_modifiedHeight;
    public float[] m_levelDelta;      // clamped to +-8 around the unmodified height
    public float[] m_smoothDelta;     // clamped to +-1 around the levelled height
    public bool[] m_modifiedPaint;
    public Color[] m_paintMask;       // r dirt, g cultivated, b paved
    public Heightmap m_hmap;
    public ZNetView m_nview;
    bool m_initialized;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!s_instances.Contains(this)) s_instances.Add(this);
        // A compiler spawned from its ZDO (e.g. after a reload) applies its saved edits to its heightmap at once.
        Heightmap hm = m_nview != null && m_nview.IsValid() ? Heightmap.FindHeightmap(transform.position) : null;
        if (hm != null) Initialize(hm);
    }

    void OnDestroy()
    {
        s_instances.Remove(this);
        if (m_hmap != null) m_hmap.Poke(1);
    }

    internal void Initialize(Heightmap hm)
    {
        if (m_initialized && m_hmap == hm) return;
        if (!s_instances.Contains(this)) s_instances.Add(this);
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        m_hmap = hm;
        m_width = hm.m_width;
        int n = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[n];
        m_levelDelta = new float[n];
        m_smoothDelta = new float[n];
        m_modifiedPaint = new bool[n];
        m_paintMask = new Color[n];
        m_initialized = true;
        Load();
        hm.Poke();
    }

    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        foreach (var tc in s_instances)
        {
            if (tc == null) continue;
            if (!tc.m_initialized)
            {
                var hm = Heightmap.FindHeightmap(tc.transform.position);
                if (hm == null) continue;
                tc.Initialize(hm);
            }
            if (tc.m_hmap != null && tc.m_hmap.IsPointInside(pos)) return tc;
        }
        return null;
    }

    // Folds the edits into `heights` (local, unmodified on entry); fills the two side outputs.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ApplyToHeightmap(Color[] clearedMask, List<float> heights, float[] baseHeights, float[] levelOnlyHeights, Heightmap hm)
    {
        if (!m_initialized) return;
        int n = Mathf.Min(heights.Count, m_modifiedHeight.Length);
        for (int i = 0; i < n; i++)
        {
            if (baseHeights != null && i < baseHeights.Length) baseHeights[i] = heights[i];
            float levelled = heights[i];
            if (m_modifiedHeight[i])
            {
                levelled += m_levelDelta[i];
                heights[i] = levelled + m_smoothDelta[i];
            }
            if (levelOnlyHeights != null && i < levelOnlyHeights.Length) levelOnlyHeights[i] = levelled;
            if (clearedMask != null && i < clearedMask.Length) clearedMask[i] = m_modifiedPaint[i] ? m_paintMask[i] : Color.clear;
        }
    }

    // One terrain operation on this compiler's vertices; `offset` shifts the operation point.
    internal void DoOperation(Vector3 pos, Vector3 offset, TerrainOp.Settings modifier)
    {
        if (m_hmap == null || !m_initialized) return;
        pos += offset;
        if (modifier.m_level) LevelTerrain(pos + Vector3.up * modifier.m_levelOffset, modifier.m_levelRadius, modifier.m_square);
        if (modifier.m_raise) RaiseTerrain(pos, modifier.m_raiseRadius, modifier.m_raiseDelta, modifier.m_raisePower, modifier.m_square);
        if (modifier.m_smooth) SmoothTerrain(pos + Vector3.up * modifier.m_levelOffset, modifier.m_smoothRadius, modifier.m_smoothPower, modifier.m_square);
        if (modifier.m_paintCleared) PaintCleared(pos, modifier.m_paintRadius, modifier.m_paintType, modifier.m_paintHeightCheck, modifier.m_square);
        m_operations++;
        Save();
        m_hmap.Poke();
    }

    bool InRange(Vector3 v, Vector3 pos, float radius, bool square, out float dist)
    {
        float dx = v.x - pos.x, dz = v.z - pos.z;
        dist = square ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) : Mathf.Sqrt(dx * dx + dz * dz);
        return dist <= radius;
    }

    void SetLevel(int i, float unmodified, float target)
    {
        m_levelDelta[i] = Mathf.Clamp(target - unmodified, -8f, 8f);
        m_smoothDelta[i] = 0f;
        m_modifiedHeight[i] = true;
    }

    void LevelTerrain(Vector3 pos, float radius, bool square)
    {
        for (int z = 0; z <= m_width; z++)
            for (int x = 0; x <= m_width; x++)
                if (InRange(m_hmap.VertexToWorld(x, z), pos, radius, square, out _))
                    SetLevel(z * (m_width + 1) + x, m_hmap.GetUnmodifiedHeight(x, z), pos.y);
    }

    // Lifts towards pos.y + delta (with falloff), never lowering and at most delta per strike.
    void RaiseTerrain(Vector3 pos, float radius, float delta, float power, bool square)
    {
        for (int z = 0; z <= m_width; z++)
            for (int x = 0; x <= m_width; x++)
            {
                if (!InRange(m_hmap.VertexToWorld(x, z), pos, radius, square, out float d)) continue;
                float falloff = power > 0f && radius > 0f ? Mathf.Pow(1f - d / radius, power) : 1f;
                float step = delta * falloff;
                float current = m_hmap.GetHeight(x, z);
                float best = Mathf.Min(pos.y + step, current + step);
                if (best < current) continue;
                SetLevel(z * (m_width + 1) + x, m_hmap.GetUnmodifiedHeight(x, z), best);
            }
    }

    // Blends the height towards pos.y, fully at the centre and less with distance.
    void SmoothTerrain(Vector3 pos, float radius, float power, bool square)
    {
        for (int z = 0; z <= m_width; z++)
            for (int x = 0; x <= m_width; x++)
            {
                if (!InRange(m_hmap.VertexToWorld(x, z), pos, radius, square, out float d)) continue;
                int i = z * (m_width + 1) + x;
                float fraction = radius > 0f ? Mathf.Pow(d / radius, power) : 0f;
                float current = m_hmap.GetHeight(x, z);
                float levelled = m_hmap.GetUnmodifiedHeight(x, z) + (m_modifiedHeight[i] ? m_levelDelta[i] : 0f);
                float target = Mathf.Lerp(current, pos.y, 1f - fraction);
                if (!m_modifiedHeight[i]) m_levelDelta[i] = 0f;
                m_smoothDelta[i] = Mathf.Clamp(target - levelled, -1f, 1f);
                m_modifiedHeight[i] = true;
            }
    }

    void PaintCleared(Vector3 pos, float radius, TerrainModifier.PaintType type, bool heightCheck, bool square)
    {
        for (int z = 0; z <= m_width; z++)
            for (int x = 0; x <= m_width; x++)
            {
                Vector3 w = m_hmap.MaskVertexToWorld(x, z);
                if (!InRange(w, pos, radius, square, out _)) continue;
                int i = z * (m_width + 1) + x;
                if (heightCheck && m_hmap.GetWorldHeight(w, out float h) && h > pos.y + 0.5f) continue;
                if (type == TerrainModifier.PaintType.Reset) { m_modifiedPaint[i] = false; m_paintMask[i] = Color.clear; continue; }
                m_modifiedPaint[i] = true;
                m_paintMask[i] = type == TerrainModifier.PaintType.Cultivate ? new Color(0f, 1f, 0f, 1f)
                    : type == TerrainModifier.PaintType.Paved ? new Color(0f, 0f, 1f, 1f) : new Color(1f, 0f, 0f, 1f);
            }
    }

    // Writes the edits to the ZDO (as a base64 ZPackage string).
    void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_initialized) return;
        var pkg = new ZPackage();
        pkg.Write(m_operations);
        pkg.Write(m_width);
        for (int i = 0; i < m_modifiedHeight.Length; i++)
        {
            pkg.Write(m_modifiedHeight[i]);
            if (m_modifiedHeight[i]) { pkg.Write(m_levelDelta[i]); pkg.Write(m_smoothDelta[i]); }
            pkg.Write(m_modifiedPaint[i]);
            if (m_modifiedPaint[i]) { pkg.Write(m_paintMask[i].r); pkg.Write(m_paintMask[i].g); pkg.Write(m_paintMask[i].b); pkg.Write(m_paintMask[i].a); }
        }
        m_nview.GetZDO().Set(DataKey, Convert.ToBase64String(pkg.GetArray()));
    }

    void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        string data = m_nview.GetZDO().GetString(DataKey, "");
        if (string.IsNullOrEmpty(data)) return;
        var pkg = new ZPackage(Convert.FromBase64String(data));
        m_operations = pkg.ReadInt();
        if (pkg.ReadInt() != m_width) return;
        for (int i = 0; i < m_modifiedHeight.Length; i++)
        {
            m_modifiedHeight[i] = pkg.ReadBool();
            m_levelDelta[i] = m_modifiedHeight[i] ? pkg.ReadSingle() : 0f;
            m_smoothDelta[i] = m_modifiedHeight[i] ? pkg.ReadSingle() : 0f;
            m_modifiedPaint[i] = pkg.ReadBool();
            m_paintMask[i] = m_modifiedPaint[i] ? new Color(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle()) : Color.clear;
        }
    }
}

// A terrain operation placed in the world (e.g. a hoe strike): applies itself to the compilers it
// reaches when it wakes, then goes away.
public partial class TerrainOp : MonoBehaviour
{
    public static bool m_forceDisableTerrainOps;
    public Settings m_settings = new Settings();

    // The mod's own square classification: the levelled area.
    public static class Type { public const int Level = 0; }

    [Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;

        public float GetRadius()
        {
            float r = 0f;
            if (m_level) r = Mathf.Max(r, m_levelRadius);
            if (m_raise) r = Mathf.Max(r, m_raiseRadius);
            if (m_smooth) r = Mathf.Max(r, m_smoothRadius);
            if (m_paintCleared) r = Mathf.Max(r, m_paintRadius);
            return r;
        }
    }

    void Awake()
    {
        if (m_forceDisableTerrainOps) return;
        var maps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, m_settings.GetRadius() + 1f, maps);
        foreach (var hm in maps)
            hm.GetAndCreateTerrainCompiler().DoOperation(transform.position, Vector3.zero, m_settings);
        // No on-placed effect plays and nothing is spawned here, unlike Valheim's TerrainOp, which
        // does both before it destroys itself.
        Destroy(gameObject);
    }
}

// Legacy terrain modifier: a persistent object that levels/smooths/paints the heightmaps around it.
public partial class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }

    static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();

    public bool m_playerModifiction;
    public bool m_square = true;
    public bool m_level;
    public float m_levelRadius = 2f;
    public float m_levelOffset;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public float m_smoothPower = 3f;
    public bool m_paintCleared = true;
    public float m_paintRadius = 2f;

    public static List<TerrainModifier> GetAllInstances() { return s_instances; }

    void Awake() { s_instances.Add(this); PokeHeightmaps(); }
    void OnDestroy() { s_instances.Remove(this); PokeHeightmaps(); }

    void PokeHeightmaps()
    {
        var maps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, GetRadius() + 1f, maps);
        foreach (var hm in maps) hm.Poke(1);
    }

    public float GetRadius()
    {
        float r = 0f;
        if (m_level) r = Mathf.Max(r, m_levelRadius);
        if (m_smooth) r = Mathf.Max(r, m_smoothRadius);
        if (m_paintCleared) r = Mathf.Max(r, m_paintRadius);
        return r;
    }

    // Applied to the local heights of a heightmap before the terrain compiler.
    internal void ApplyTo(Heightmap hm, List<float> heights)
    {
        Vector3 p = transform.position;
        float y0 = hm.transform.position.y;
        int n = hm.m_width + 1;
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
            {
                Vector3 v = hm.VertexToWorld(x, z);
                float dx = v.x - p.x, dz = v.z - p.z;
                float d = m_square ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) : Mathf.Sqrt(dx * dx + dz * dz);
                int i = z * n + x;
                float target = p.y + m_levelOffset - y0;
                if (m_level && d <= m_levelRadius) heights[i] = target;
                else if (m_smooth && d <= m_smoothRadius)
                    heights[i] = Mathf.Lerp(heights[i], target, 1f - Mathf.Pow(d / m_smoothRadius, m_smoothPower));
            }
    }
}
