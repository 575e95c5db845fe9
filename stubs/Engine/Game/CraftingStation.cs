// Stand-in for the Valheim game (assembly_valheim): CraftingStation (work benches: build range, level from the
// extensions around them, the live list searched by distance), StationExtension and PrivateArea (wards that
// keep other players from building in their radius). Written from the mod's callers and patches.
using System.Collections.Generic;
using UnityEngine;

public partial class CraftingStation : MonoBehaviour
{
    // Every live, networked (or offline but non-ghost) station.
    static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    const float AreaMarkerTime = 0.5f;

    public string m_name = "";
    public float m_rangeBuild = 10f;
    public bool m_craftRequireRoof = true;
    public GameObject m_areaMarker;
    float m_hideMarkerAt;

    void Awake()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null ? !nview.IsValid() : ZNetView.m_forceDisableInit) return;
        m_allStations.Add(this);
        if (m_areaMarker != null) m_areaMarker.SetActive(false);
    }

    void OnDestroy() { m_allStations.Remove(this); }

    void Update()
    {
        if (m_areaMarker != null && m_areaMarker.activeSelf && Time.time >= m_hideMarkerAt) m_areaMarker.SetActive(false);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public float GetStationBuildRange() { return m_rangeBuild; }

    // The nearest station of that name whose build range covers the point, or null.
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        CraftingStation best = null;
        float bestDistance = float.MaxValue;
        foreach (CraftingStation s in m_allStations)
        {
            if (s == null || s.m_name != name) continue;
            float d = Vector3.Distance(s.transform.position, point);
            if (d < s.GetStationBuildRange() && d < bestDistance) { best = s; bestDistance = d; }
        }
        return best;
    }

    // Shows the build-range marker for a moment.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ShowAreaMarker()
    {
        if (m_areaMarker == null) return;
        m_areaMarker.SetActive(true);
        m_hideMarkerAt = Time.time + AreaMarkerTime;
    }

    // 1, plus one per extension of this station within its reach.
    public int GetLevel(bool checkExtensions = true)
    {
        int level = 1;
        if (checkExtensions)
            foreach (StationExtension e in StationExtension.s_all)
                if (e != null && e.m_craftingStation != null && e.m_craftingStation.m_name == m_name
                    && Vector3.Distance(e.transform.position, transform.position) <= e.m_maxStationDistance) level++;
        return level;
    }

    // Opens the inventory window at the station for the local player.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || user == null || user != Player.m_localPlayer || InventoryGui.instance == null) return false;
        ShowAreaMarker();
        InventoryGui.instance.Show(null);
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    }
}

// needed by CraftingStation.GetLevel: an add-on piece that raises the level of stations of its kind nearby.
public partial class StationExtension : MonoBehaviour
{
    internal static readonly List<StationExtension> s_all = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    void Awake()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null ? !nview.IsValid() : ZNetView.m_forceDisableInit) return;
        s_all.Add(this);
    }

    void OnDestroy() { s_all.Remove(this); }
}

public partial class PrivateArea : MonoBehaviour
{
    // Every live, networked (or offline but non-ghost) ward.
    static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    const float FlashTime = 1f;

    public float m_radius = 32f;
    public CircleProjector m_areaMarker;
    ZNetView m_nview;
    Piece m_piece;
    float m_hideMarkerAt;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_areaMarker != null) m_areaMarker.m_radius = m_radius;
        if (m_nview != null ? !m_nview.IsValid() : ZNetView.m_forceDisableInit) return;
        m_allAreas.Add(this);
    }

    void OnDestroy() { m_allAreas.Remove(this); }

    void Update()
    {
        if (m_areaMarker != null && m_areaMarker.gameObject.activeSelf && Time.time >= m_hideMarkerAt)
            m_areaMarker.gameObject.SetActive(false);
    }

    // A ward is on unless its ZDO says "enabled" = false; its creator may always build in it.
    bool IsEnabled() { return m_nview == null || !m_nview.IsValid() || m_nview.GetZDO().GetBool("enabled", true); }
    bool IsPermitted(long playerID) { return m_piece != null && playerID != 0L && m_piece.GetCreator() == playerID; }

    void Flash()
    {
        if (m_areaMarker == null) return;
        m_areaMarker.gameObject.SetActive(true);
        m_hideMarkerAt = Time.time + FlashTime;
    }

    // False when a circle of `radius` around the point reaches into an enabled ward the local player is not
    // permitted in (measured on the ground plane); `flash` shows those wards. Owned wards never block, also
    // for a ward check.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        bool ok = true;
        foreach (PrivateArea a in m_allAreas)
        {
            if (a == null || !a.IsEnabled() || a.IsPermitted(me)) continue;
            Vector3 d = a.transform.position - point;
            d.y = 0f;
            if (d.magnitude >= a.m_radius + radius) continue;
            ok = false;
            if (flash) a.Flash();
        }
        return ok;
    }
}
