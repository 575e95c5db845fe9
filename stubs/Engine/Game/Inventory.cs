// Stand-in for the Valheim game (assembly_valheim): items (ItemDrop, ItemData, SharedData), the item database
// (ObjectDB), the slot grid of an inventory (Inventory) and its widgets (InventoryGrid, InventoryGui).
// Written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    [System.Serializable]
    public partial class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public Sprite[] m_icons = new Sprite[0];
        // Set on tools that build (hammer, hoe).
        public PieceTable m_buildPieces;
    }

    [System.Serializable]
    public partial class ItemData
    {
        // Shared by every copy of the same item kind.
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public ItemData Clone() { return (ItemData)MemberwiseClone(); }
    }

    public ItemData m_itemData = new ItemData();

    void Awake()
    {
        // Each dropped object owns its item; the prefab's copy stays untouched.
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid())
        {
            ZDO zdo = nview.GetZDO();
            if (zdo.GetInt("stack", 0) > 0) m_itemData.m_stack = zdo.GetInt("stack", 0);
            else if (nview.IsOwner()) zdo.Set("stack", m_itemData.m_stack);
        }
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsOwner()) nview.GetZDO().Set("stack", m_itemData.m_stack);
    }

    // Spawns the item's drop prefab on the ground carrying `amount` of it.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.SetStack(amount);
        return drop;
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    // Item prefabs (each with an ItemDrop).
    public List<GameObject> m_items = new List<GameObject>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject go in m_items) if (go != null && go.name == name) return go;
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject go in m_items) if (go != null && go.name.GetStableHashCode() == hash) return go;
        return null;
    }
}

// A width x height grid of item stacks.
public partial class Inventory
{
    string m_name;
    int m_width;
    int m_height;
    List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    // Called after every change (the owning container saves itself here).
    internal System.Action m_onChanged;

    /// <summary>
    /// The background sprite is ignored in this stub, unlike Valheim's Inventory, which keeps it
    /// and returns it from GetBkg.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name; m_width = w; m_height = h;
    }

    public string GetName() { return m_name; }
    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public int NrOfItems() { return m_inventory.Count; }
    public int GetEmptySlots() { return m_width * m_height - m_inventory.Count; }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData i in m_inventory) if (i.m_gridPos.x == x && i.m_gridPos.y == y) return i;
        return null;
    }

    static bool Matches(ItemDrop.ItemData i, string name, int quality, int worldLevel)
    {
        return i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality) && (worldLevel < 0 || i.m_worldLevel == worldLevel);
    }

    // Counts stacks of every world level.
    public int CountItems(string name, int quality = -1, bool worldLevelBased = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory) if (Matches(i, name, quality, -1)) n += i.m_stack;
        return n;
    }

    bool FindEmptySlot(out Vector2i pos)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; }
        pos = new Vector2i(-1, -1);
        return false;
    }

    // Room left for this kind of item: free space on matching stacks plus whole empty slots.
    int Room(ItemDrop.ItemData item)
    {
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        if (max > 1)
            foreach (ItemDrop.ItemData i in m_inventory)
                if (Matches(i, item.m_shared.m_name, item.m_quality, item.m_worldLevel)) room += Mathf.Max(0, max - i.m_stack);
        return room;
    }

    // All or nothing: tops up matching stacks, then fills empty slots.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0 || Room(item) < item.m_stack) return false;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        if (max > 1)
            foreach (ItemDrop.ItemData i in m_inventory)
            {
                if (left == 0) break;
                if (!Matches(i, item.m_shared.m_name, item.m_quality, item.m_worldLevel) || i.m_stack >= max) continue;
                int put = Mathf.Min(left, max - i.m_stack);
                i.m_stack += put; left -= put;
            }
        while (left > 0 && FindEmptySlot(out Vector2i pos))
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = Mathf.Min(left, max);
            part.m_gridPos = pos;
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return true;
    }

    // `amount` of the item prefab (a GameObject with ItemDrop).
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    // One stack of the item prefab with this name hash put at `pos` (or the first empty slot when `pos` is
    // taken or off the grid), cut to the item's stack size. Arguments this stand-in does not keep
    // (durability, equipped, variant, crafter, custom data, picked-up) are accepted as given.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool AddItem(int prefabHash, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant,
        long crafterID, string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp,
        bool notify, bool loading)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabHash) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || stack <= 0) return false;
        if ((pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null)
            && !FindEmptySlot(out pos)) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, Mathf.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality;
        item.m_worldLevel = worldLevel;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        if (notify) Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    // Takes `amount` of the named item, smallest stacks first.
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        var stacks = m_inventory.FindAll(i => Matches(i, name, itemQuality, -1));
        stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData i in stacks)
        {
            if (amount <= 0) break;
            int take = Mathf.Min(amount, i.m_stack);
            i.m_stack -= take; amount -= take;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    // Layout: version, count, then per item prefab-name hash, stack, x, y, quality, world level.
    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        var kept = m_inventory.FindAll(i => i.m_dropPrefab != null);
        pkg.Write(kept.Count);
        foreach (ItemDrop.ItemData i in kept)
        {
            pkg.Write(i.m_dropPrefab.name.GetStableHashCode());
            pkg.Write(i.m_stack);
            pkg.Write(i.m_gridPos.x); pkg.Write(i.m_gridPos.y);
            pkg.Write(i.m_quality);
            pkg.Write(i.m_worldLevel);
        }
    }

    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        if (version != 1) throw new System.IO.InvalidDataException("unknown inventory version " + version);
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            int hash = pkg.ReadInt(), stack = pkg.ReadInt(), x = pkg.ReadInt(), y = pkg.ReadInt();
            int quality = pkg.ReadInt(), worldLevel = pkg.ReadInt();
            AddItem(hash, stack, 100f, new Vector2i(x, y), false, quality, 0, 0L, "", null, worldLevel, false, false, true);
        }
        Changed();
    }

    void Changed() { m_onChanged?.Invoke(); }
}

// The slot widgets of one inventory: one element per grid cell, showing the stack size.
public partial class InventoryGrid : MonoBehaviour
{
    class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public TMPro.TMP_Text m_amount;
    }

    Inventory m_inventory;
    [System.NonSerialized] readonly List<Element> m_elements = new List<Element>();

    internal void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        if (m_elements.Count != w * h)
        {
            foreach (Element e in m_elements) Object.Destroy(e.m_go);
            m_elements.Clear();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var go = new GameObject("slot " + x + "," + y);
                    go.transform.SetParent(transform, false);
                    go.AddComponent<UnityEngine.UI.Image>();
                    var amount = new GameObject("amount");
                    amount.transform.SetParent(go.transform, false);
                    m_elements.Add(new Element { m_pos = new Vector2i(x, y), m_go = go, m_amount = amount.AddComponent<TMPro.TMP_Text>() });
                }
        }
        foreach (Element e in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(e.m_pos.x, e.m_pos.y);
            // The dragged item's slot shows empty.
            e.m_amount.text = item == null || item == dragItem || item.m_shared.m_maxStackSize <= 1
                ? "" : item.m_stack + "/" + item.m_shared.m_maxStackSize;
        }
    }
}

// The inventory window: the player's grid and, when a container is open, the container's.
public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    Container m_currentContainer;
    bool m_visible;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    internal void Show(Container container)
    {
        if (m_currentContainer != null && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
        m_visible = true;
    }

    internal void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_visible = false;
    }

    void Update()
    {
        if (!m_visible) return;
        // The inventory key closes the window (host: `key Tab`).
        if (Input.GetKeyDown(KeyCode.Tab)) { Hide(); return; }
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead()) { Hide(); return; }
        if (m_playerGrid != null) m_playerGrid.UpdateInventory(player.GetInventory(), player, null);
        if (m_currentContainer != null && m_containerGrid != null)
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player, null);
    }
}
