// Stand-in for the Valheim game (assembly_valheim): WearNTear, the health and structural support of a built
// piece. Health lives in the ZDO (ZDOVars.s_health); damage, removal and repair are routed to the owner over
// ZRoutedRpc; support comes from the ground or from supporting neighbours, less a loss per step by material;
// an unsupported piece breaks. Written from the mod's callers and patches.
using System.Collections.Generic;
using UnityEngine;

public partial class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble }

    static readonly List<WearNTear> s_all = new List<WearNTear>();
    static ZRoutedRpc s_rpcOwner;
    const float UpdateInterval = 0.5f;
    const float NeighbourRange = 2.5f;
    const float GroundTolerance = 0.5f;
    const float HighlightTime = 0.2f;

    public float m_health = 100f;
    public MaterialType m_materialType;
    // Whether this piece can hold others up.
    public bool m_supports = true;
    // Pieces that never wear from a lack of support.
    public bool m_noSupportWear;
    public bool m_forceCorrectCOMCalculation;
    public Vector3 m_comOffset;
    // A piece that never moves tests the ground once.
    public bool m_staticPosition = true;
    // No physics here, so no fragments are made; the flag is kept as set.
    public bool m_autoCreateFragments = true;
    public EffectList m_destroyedEffect = new EffectList();
    // Looks by health: above 75 %, above 25 %, below.
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    ZNetView m_nview;
    Piece m_piece;
    float m_support;
    bool? m_grounded;
    float m_nextUpdate;
    float m_highlightUntil;
    [System.NonSerialized] readonly Dictionary<Renderer, Material> m_highlighted = new Dictionary<Renderer, Material>();

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview == null || !m_nview.IsValid()) return;
        s_all.Add(this);
        RegisterRpcs();
        GetMaterialProperties(out m_support, out _, out _, out _);
    }

    void OnDestroy() { s_all.Remove(this); }

    void Update()
    {
        if (m_highlighted.Count > 0 && Time.time >= m_highlightUntil) ResetHighlight();
        if (Time.time < m_nextUpdate) return;
        m_nextUpdate = Time.time + UpdateInterval;
        UpdateWear();
    }

    void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: maxSupport = 1000f; minSupport = 100f; horizontalLoss = 300f; verticalLoss = 50f; break;
            case MaterialType.Marble: maxSupport = 1500f; minSupport = 100f; horizontalLoss = 250f; verticalLoss = 40f; break;
            case MaterialType.Iron: maxSupport = 1500f; minSupport = 20f; horizontalLoss = 75f; verticalLoss = 10f; break;
            case MaterialType.HardWood: maxSupport = 150f; minSupport = 10f; horizontalLoss = 15f; verticalLoss = 5f; break;
            default: maxSupport = 100f; minSupport = 10f; horizontalLoss = 20f; verticalLoss = 10f; break;
        }
    }

    // Where no terrain is loaded the ground cannot be judged, and the piece counts as standing on it.
    bool OnGround()
    {
        if (m_staticPosition && m_grounded.HasValue) return m_grounded.Value;
        Vector3 p = transform.position;
        m_grounded = ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(p, out float h) || p.y - h <= GroundTolerance;
        return m_grounded.Value;
    }

    // Ground gives full support; otherwise the best supporting neighbour's, less the loss for going up or sideways.
    void UpdateSupport()
    {
        GetMaterialProperties(out float max, out _, out float horizontalLoss, out float verticalLoss);
        float best = 0f;
        if (OnGround()) best = max;
        else
            foreach (WearNTear n in s_all)
            {
                if (n == this || n == null || !n.m_supports) continue;
                Vector3 d = transform.position - n.transform.position;
                if (d.magnitude > NeighbourRange) continue;
                float loss = d.y > GroundTolerance ? verticalLoss : horizontalLoss;
                best = Mathf.Max(best, Mathf.Min(n.m_support, max) - loss);
            }
        m_support = Mathf.Max(0f, best);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    bool HaveSupport()
    {
        GetMaterialProperties(out _, out float min, out _, out _);
        return m_support >= min;
    }

    // The owner recomputes support and breaks the piece when it has none.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void UpdateWear()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        UpdateVisual();
        if (!m_nview.IsOwner()) return;
        UpdateSupport();
        if (!m_noSupportWear && !HaveSupport()) Destroy();
    }

    void UpdateVisual()
    {
        float f = GetHealthPercentage();
        if (m_new != null) m_new.SetActive(f > 0.75f);
        if (m_worn != null) m_worn.SetActive(f <= 0.75f && (f > 0.25f || m_broken == null));
        if (m_broken != null) m_broken.SetActive(f <= 0.25f);
    }

    public float GetHealthPercentage()
    {
        if (m_nview == null || !m_nview.IsValid()) return 1f;
        return Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health);
    }

    // Gives the piece's renderers a tinted copy of their material for a moment.
    public void Highlight()
    {
        if (m_highlighted.Count == 0)
            foreach (Renderer r in GetComponentsInChildren<Renderer>())
                if (r.sharedMaterial != null)
                {
                    m_highlighted[r] = r.sharedMaterial;
                    r.sharedMaterial = new Material(r.sharedMaterial) { color = new Color(0.6f, 0.8f, 1f, 1f) };
                }
        m_highlightUntil = Time.time + HighlightTime;
    }

    void ResetHighlight()
    {
        foreach (var e in m_highlighted) if (e.Key != null) e.Key.sharedMaterial = e.Value;
        m_highlighted.Clear();
    }

    // ---- routed to the owner ----

    static void RegisterRpcs()
    {
        if (ZRoutedRpc.instance == null || s_rpcOwner == ZRoutedRpc.instance) return;
        s_rpcOwner = ZRoutedRpc.instance;
        s_rpcOwner.Register<ZPackage>("WNTDamage", (sender, p) => Find(p.ReadZDOID())?.RPC_Damage(sender, HitData.Read(p)));
        s_rpcOwner.Register<ZPackage>("WNTRemove", (sender, p) => Find(p.ReadZDOID())?.RPC_Remove(sender, p.ReadBool()));
        s_rpcOwner.Register<ZPackage>("WNTRepair", (sender, p) => Find(p.ReadZDOID())?.RPC_Repair(sender));
    }

    static WearNTear Find(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        WearNTear w = view != null ? view.GetComponent<WearNTear>() : null;
        return w != null ? w : null;
    }

    // Sends the call to the ZDO's owner (run here when that is this peer).
    bool Route(string method, System.Action<ZPackage> write)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        RegisterRpcs();
        var pkg = new ZPackage();
        pkg.Write(m_nview.GetZDO().m_uid);
        write?.Invoke(pkg);
        if (ZRoutedRpc.instance == null) return false;
        ZRoutedRpc.instance.InvokeRoutedRPC(m_nview.GetZDO().GetOwner(), method, pkg);
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { Route("WNTDamage", hit.Write); }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hit);
    }

    // Tears the piece down; blockDrop keeps its resources from dropping.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Remove(bool blockDrop = false) { Route("WNTRemove", p => p.Write(blockDrop)); }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void RPC_Remove(long sender, bool blockDrop)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        Destroy(null, blockDrop);
    }

    // Back to full health; false when it already was.
    public bool Repair()
    {
        if (GetHealthPercentage() >= 1f) return false;
        return Route("WNTRepair", null);
    }

    void RPC_Repair(long sender)
    {
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        m_destroyedEffect?.Create(transform.position, transform.rotation);
        if (!blockDrop && m_piece != null) m_piece.DropResources(hitData);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}

public partial class HitData
{
    internal void Write(ZPackage pkg)
    {
        pkg.Write(m_damage.m_damage); pkg.Write(m_damage.m_chop); pkg.Write(m_damage.m_pickaxe);
    }

    internal static HitData Read(ZPackage pkg)
    {
        var hit = new HitData();
        hit.m_damage.m_damage = pkg.ReadSingle(); hit.m_damage.m_chop = pkg.ReadSingle(); hit.m_damage.m_pickaxe = pkg.ReadSingle();
        return hit;
    }
}
