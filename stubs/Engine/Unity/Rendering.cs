// Stand-in for Unity's rendering objects: Renderer/MeshRenderer/MeshFilter, Mesh (stored geometry, computed bounds),
// Material/Shader (stored properties), Font, LOD/LODGroup, Camera (Render paints renderer boxes into its
// RenderTexture), QualitySettings, RenderSettings, Resources, UnityEngine.Rendering enums.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Renderers and cameras register themselves in static lists when constructed, and shaders are
    /// cached by name. Camera.Render walks the live renderers and projects the eight corners of
    /// each one's world bounds into the view. It then fills the covered pixel rectangle with the
    /// material colour wherever that box's nearest depth beats the depth already stored.
    /// </summary>
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public partial class Renderer : Component
    {
        static readonly List<Renderer> s_renderers = new List<Renderer>();
        public Renderer() { s_renderers.Add(this); }
        internal static List<Renderer> Live() { s_renderers.RemoveAll(r => r.m_destroyed); return new List<Renderer>(s_renderers); }

        Material[] m_materials = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new[] { value }; else m_materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }
        // World bounds; a renderer without geometry is a point at its transform.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public partial class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh == null ? base.bounds : Mesh.TransformBounds(mesh.bounds, transform.localToWorldMatrix);
            }
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Mesh : Object
    {
        Vector3[] m_vertices = Array.Empty<Vector3>();
        Vector2[] m_uv = Array.Empty<Vector2>();
        int[] m_triangles = Array.Empty<int>();
        Bounds m_bounds;

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }
        // Assigning vertices or triangles recomputes the bounds, as Unity does.
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = (Vector2[])value.Clone(); }
        public int[] triangles
        {
            get => (int[])m_triangles.Clone();
            set
            {
                foreach (var i in value) if (i < 0 || i >= m_vertices.Length) throw new ArgumentException("Mesh.triangles: index out of the vertex range");
                m_triangles = (int[])value.Clone(); RecalculateBounds();
            }
        }
        public void Clear() { m_vertices = Array.Empty<Vector3>(); m_uv = Array.Empty<Vector2>(); m_triangles = Array.Empty<int>(); m_bounds = default; }
        public void SetVertices(List<Vector3> v) { m_vertices = v.ToArray(); RecalculateBounds(); }
        /// <summary>
        /// Unity stores UV channels 0 to 7. Here only channel 0 is kept, and the lists for other
        /// channels are dropped.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_uv = uvs.ToArray(); }
        /// <summary>
        /// Vertex colours are discarded here, whereas Unity stores them on the mesh.
        /// </summary>
        public void SetColors(List<Color> c) { }
        /// <summary>
        /// The submesh argument is ignored, so each call replaces the mesh's single triangle list.
        /// Unity sets only that submesh's triangles.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (var v in m_vertices) b.Encapsulate(v);
            m_bounds = b;
        }
        /// <summary>
        /// No normals are computed or stored here, unlike Unity, which derives them from the
        /// triangles.
        /// </summary>
        public void RecalculateNormals() { }
        // Tangents only feed normal mapping on a GPU; this stand-in draws no shading.
        public void RecalculateTangents() { }

        internal static Bounds TransformBounds(Bounds local, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(local.center), e = local.extents;
            var w = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, w * 2f);
        }

        // Geometry for GameObject.CreatePrimitive: a unit cube and a cylinder of radius 0.5 and height 2.
        internal static Mesh HostCube()
        {
            var m = new Mesh { name = "Cube" };
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
            m.SetVertices(v);
            m.SetTriangles(new List<int> { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            m.RecalculateNormals();
            return m;
        }
        internal static Mesh HostCylinder()
        {
            const int n = 16;
            var m = new Mesh { name = "Cylinder" };
            var v = new List<Vector3>(); var t = new List<int>();
            for (int i = 0; i < n; i++)
            {
                float a = i * 2f * Mathf.PI / n;
                v.Add(new Vector3(0.5f * Mathf.Cos(a), -1f, 0.5f * Mathf.Sin(a)));
                v.Add(new Vector3(0.5f * Mathf.Cos(a), 1f, 0.5f * Mathf.Sin(a)));
            }
            v.Add(new Vector3(0, -1f, 0)); v.Add(new Vector3(0, 1f, 0));
            for (int i = 0; i < n; i++)
            {
                int a0 = 2 * i, a1 = 2 * i + 1, b0 = 2 * ((i + 1) % n), b1 = b0 + 1;
                t.AddRange(new[] { a0, a1, b0, b0, a1, b1, 2 * n, a0, b0, 2 * n + 1, b1, a1 });
            }
            m.SetVertices(v); m.SetTriangles(t, 0); m.RecalculateNormals();
            return m;
        }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        // Properties each built-in shader declares; other shaders get colour and main texture.
        static readonly Dictionary<string, string[]> s_known = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_EmissionColor" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Hidden/Internal-Colored"] = new[] { "_Color" },
        };
        internal readonly HashSet<string> m_properties = new HashSet<string>();

        public static Shader Find(string name)
        {
            // Unity's Shader.Find returns null for a name it does not know. This stub creates and
            // caches a shader for any name, so callers never see null.
            if (!s_shaders.TryGetValue(name, out var s))
            {
                s = new Shader { name = name };
                s.m_properties.UnionWith(s_known.TryGetValue(name, out var p) ? p : new[] { "_Color", "_MainTex" });
                s_shaders[name] = s;
            }
            return s;
        }
    }

    public partial class Material : Object
    {
        readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            mainTextureOffset = source.mainTextureOffset; mainTextureScale = source.mainTextureScale;
            foreach (var kv in source.m_colors) m_colors[kv.Key] = kv.Value;
            foreach (var kv in source.m_textures) m_textures[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Color color { get => m_colors.TryGetValue("_Color", out var c) ? c : Color.white; set => m_colors["_Color"] = value; }
        public Texture mainTexture { get => m_textures.TryGetValue("_MainTex", out var t) ? t : null; set => m_textures["_MainTex"] = value; }
        public bool HasProperty(string name) => (shader != null && shader.m_properties.Contains(name)) || m_colors.ContainsKey(name) || m_textures.ContainsKey(name);
        public void SetColor(string name, Color value) => m_colors[name] = value;
        /// <summary>
        /// The keyword is ignored and nothing is recorded, unlike Unity, which enables it on the
        /// material.
        /// </summary>
        public void EnableKeyword(string keyword) { }
    }

    public partial class Font : Object
    {
    }

    public partial struct LOD
    {
        public Renderer[] renderers;
    }

    public partial class LODGroup : Component
    {
        LOD[] m_lods = Array.Empty<LOD>();
        public bool enabled { get; set; } = true;
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
    }

    public static partial class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
    }

    public static partial class RenderSettings
    {
        public static bool fog { get; set; }
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Collect<T>(typeof(T), true).ToArray();
    }

    public partial class Camera : Behaviour
    {
        static readonly List<Camera> s_cameras = new List<Camera>();
        public Camera() { s_cameras.Add(this); }

        // The first enabled camera on an active object that draws to the screen.
        public static Camera main
        {
            get
            {
                s_cameras.RemoveAll(c => c.m_destroyed);
                // No tag is checked here. Unity's Camera.main returns only a camera tagged
                // MainCamera.
                foreach (var c in s_cameras) if (c.isActiveAndEnabled && c.targetTexture == null) return c;
                return null;
            }
        }

        float m_aspect = -1f;
        public float aspect { get => m_aspect > 0f ? m_aspect : Screen.width / (float)Math.Max(1, Screen.height); set => m_aspect = value; }
        public int cullingMask { get; set; } = -1;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }
        public float[] layerCullDistances { get; set; } = new float[32];
        public bool layerCullSpherical { get; set; }
        public bool useOcclusionCulling { get; set; } = true;

        public void CopyFrom(Camera other)
        {
            m_aspect = other.m_aspect; cullingMask = other.cullingMask; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            fieldOfView = other.fieldOfView; orthographic = other.orthographic; orthographicSize = other.orthographicSize;
            targetTexture = other.targetTexture; layerCullDistances = (float[])other.layerCullDistances.Clone();
            layerCullSpherical = other.layerCullSpherical; useOcclusionCulling = other.useOcclusionCulling;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
        }

        // Draws each visible renderer's world box, in its material colour, nearest first, into the target texture.
        public void Render()
        {
            var rt = targetTexture;
            if (rt == null) return;
            rt.Create();
            int w = rt.width, h = rt.height;
            var px = rt.m_pixels;
            Array.Clear(px, 0, px.Length);
            var depth = new float[w * h];
            Array.Fill(depth, float.PositiveInfinity);
            var view = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            float tanHalf = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), asp = aspect;
            foreach (var r in Renderer.Live())
            {
                if (!r.enabled || r.m_gameObject == null || !r.m_gameObject.activeInHierarchy || (cullingMask & (1 << r.m_gameObject.layer)) == 0) continue;
                var b = r.bounds;
                float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue, zMin = float.MaxValue, zMax = float.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                    var v = view.MultiplyPoint3x4(corner);
                    zMin = Math.Min(zMin, v.z); zMax = Math.Max(zMax, v.z);
                    float sx, sy;
                    if (orthographic) { sx = v.x / (orthographicSize * asp); sy = v.y / orthographicSize; }
                    else { float z = Math.Max(v.z, nearClipPlane); sx = v.x / (z * tanHalf * asp); sy = v.y / (z * tanHalf); }
                    x0 = Math.Min(x0, sx); x1 = Math.Max(x1, sx); y0 = Math.Min(y0, sy); y1 = Math.Max(y1, sy);
                }
                if (zMax < nearClipPlane || zMin > farClipPlane) continue;
                int px0 = Math.Max(0, (int)((x0 + 1f) * 0.5f * w)), px1 = Math.Min(w - 1, (int)((x1 + 1f) * 0.5f * w));
                int py0 = Math.Max(0, (int)((y0 + 1f) * 0.5f * h)), py1 = Math.Min(h - 1, (int)((y1 + 1f) * 0.5f * h));
                Color32 col = r.sharedMaterial != null ? r.sharedMaterial.color : Color.white;
                float d = Math.Max(zMin, nearClipPlane);
                for (int y = py0; y <= py1; y++)
                    for (int x = px0; x <= px1; x++)
                    {
                        int k = y * w + x;
                        if (d < depth[k]) { depth[k] = d; px[k] = col; }
                    }
            }
        }
    }
}
