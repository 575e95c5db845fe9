// Stand-in for the Valheim game (assembly_valheim): Container, a chest whose inventory lives in its ZDO
// (ZDOVars.s_items, the base64 of Inventory.Save) and whose "open" flag is ZDOVars.s_inUse. Written from the
// mod's callers and patches.
using UnityEngine;

public partial class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 3;
    public int m_height = 2;
    // The view of the object the chest belongs to when it is not on this GameObject (e.g. a cart).
    public ZNetView m_rootObjectOverride;
    ZNetView m_nview;
    Inventory m_inventory;
    string m_loadedItems;
    bool m_loading;
    bool m_inUse;

    // The inventory is made here with the current m_width/m_height/m_name (a prefix may change them).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        Load();
    }

    // Follows items written to the ZDO by another peer.
    void Update() { Load(); }

    void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        string items = m_nview.GetZDO().GetString(ZDOVars.s_items, "");
        if (items == m_loadedItems) return;
        m_loadedItems = items;
        m_loading = true;
        try
        {
            if (items.Length == 0) m_inventory.RemoveAll();
            else m_inventory.Load(new ZPackage(items));
        }
        finally { m_loading = false; }
    }

    // Only the owner writes the ZDO.
    void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsOwner()) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_loadedItems = pkg.GetBase64();
        m_nview.GetZDO().Set(ZDOVars.s_items, m_loadedItems);
    }

    public Inventory GetInventory() { return m_inventory; }

    public bool IsInUse()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0 : m_inUse;
    }

    internal void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    // Opens the chest in the inventory window, unless a ward forbids it or someone else has it open.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || InventoryGui.instance == null || character != Player.m_localPlayer) return false;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        if (IsInUse())
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return true;
        }
        InventoryGui.instance.Show(this);
        return true;
    }
}
