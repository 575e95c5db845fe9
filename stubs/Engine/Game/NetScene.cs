// Stand-in for Valheim's scene of networked objects: ZNetScene (prefabs by name hash, and the live instance
// of each ZDO), ZNetView (binds its GameObject to a ZDO of ZDOMan) and ZSyncTransform (copies the transform
// to/from the ZDO).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    const float ZoneSize = 64f;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    // Keeps one instance per ZDO: spawns the missing ones and drops those whose ZDO is gone.
    void Update()
    {
        if (ZDOMan.instance == null) return;
        foreach (var e in m_instances.Where(e => !e.Key.IsValid()).ToList())
        {
            m_instances.Remove(e.Key);
            if (e.Value != null) Object.Destroy(e.Value.gameObject);
        }
        foreach (ZDO z in ZDOMan.instance.All.ToList())
            if (!m_instances.ContainsKey(z) && GetPrefab(z.GetPrefab()) != null) CreateObject(z);
    }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }
    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null; }

    public ZNetView FindInstance(ZDO zdo) { return zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.s_initZDO = zdo;
        try { return Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.s_initZDO = null; }
    }

    // Removes a networked object for everyone: its ZDO (when owned here) and the GameObject.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            view.ResetZDO();
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    // True when every ZDO of the zone around the point that can be spawned has its instance.
    public bool IsAreaReady(Vector3 point)
    {
        if (ZDOMan.instance == null) return false;
        int zx = Mathf.FloorToInt(point.x / ZoneSize), zz = Mathf.FloorToInt(point.z / ZoneSize);
        foreach (ZDO z in ZDOMan.instance.All)
        {
            Vector3 p = z.GetPosition();
            if (Mathf.FloorToInt(p.x / ZoneSize) == zx && Mathf.FloorToInt(p.z / ZoneSize) == zz &&
                FindInstance(z) == null && GetPrefab(z.GetPrefab()) != null) return false;
        }
        return true;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo] = view; }
    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView v) && v == view) m_instances.Remove(zdo);
    }
}

public partial class ZNetView : MonoBehaviour
{
    // While true, new views stay offline (no ZDO): used for ghosts and previews.
    public static bool m_forceDisableInit;
    // The ZDO a view created by ZNetScene.CreateObject binds to.
    internal static ZDO s_initZDO;
    [System.NonSerialized] ZDO m_zdo;

    void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = s_initZDO;
        s_initZDO = null;
        if (m_zdo == null)
        {
            string n = gameObject.name;
            int cut = n.IndexOf('(');
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, (cut >= 0 ? n.Substring(0, cut) : n).Trim().GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() { return m_zdo; }
    internal void ResetZDO() { m_zdo = null; }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }
    public void ClaimOwnership()
    {
        if (IsValid() && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }
}

public partial class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    public bool m_syncBodyVelocity;

    // The owner writes its transform into the ZDO.
    public void SyncNow()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsOwner()) return;
        ZDO zdo = view.GetZDO();
        if (m_syncPosition) zdo.SetPosition(transform.position);
        if (m_syncRotation) zdo.SetRotation(transform.rotation);
        if (m_syncScale) zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
    }

    // Owner: publish the transform; others: follow the ZDO.
    void LateUpdate()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        if (view.IsOwner()) { SyncNow(); return; }
        ZDO zdo = view.GetZDO();
        if (m_syncPosition) transform.position = zdo.GetPosition();
        if (m_syncRotation) transform.rotation = zdo.GetRotation();
        if (m_syncScale) transform.localScale = zdo.GetVec3(ZDOVars.s_scaleHash, transform.localScale);
    }
}
