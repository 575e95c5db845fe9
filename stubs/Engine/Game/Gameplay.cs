// Stand-in for the Valheim game (assembly_valheim): characters, hit data, effect lists, the Interactable and
// Hoverable interfaces and the world objects the mod only tells apart by type. Written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    // Hit points; a character at 0 is dead.
    protected float m_health = 100f;

    public bool IsDead() { return m_health <= 0f; }
}

public partial class Humanoid : Character
{
    // The item held in the right hand (a hammer gives the player its piece table).
    protected ItemDrop.ItemData m_rightItem;
    // Made on first use, so that a copy of the character never shares its prefab's inventory.
    [System.NonSerialized] Inventory m_inventory;

    public Inventory GetInventory() { return m_inventory ??= new Inventory("Inventory", null, 8, 4); }

    public bool IsItemEquiped(ItemDrop.ItemData item) { return item != null && m_rightItem == item; }

    // Takes an item of the inventory in hand.
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !GetInventory().GetAllItems().Contains(item)) return false;
        m_rightItem = item;
        // A building tool puts the character in place mode at once, as the game does.
        if (item.m_shared.m_buildPieces != null) SetPlaceMode(item.m_shared.m_buildPieces);
        return true;
    }

    protected virtual void SetPlaceMode(PieceTable buildPieces) { }
}

public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public partial interface Hoverable
{
    string GetHoverText();
}

public partial class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    // How an object takes each kind of damage.
    public partial struct DamageModifiers
    {
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
    }

    public partial struct DamageTypes
    {
        public float m_damage;
        public float m_chop;
        public float m_pickaxe;
    }

    public DamageTypes m_damage;

    public float GetTotalDamage() { return m_damage.m_damage + m_damage.m_chop + m_damage.m_pickaxe; }
}

// Prefabs spawned where something happens (placing, breaking); an empty list spawns nothing.
[System.Serializable]
public partial class EffectList
{
    [System.Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public List<GameObject> Create(Vector3 basePos, Quaternion baseRot)
    {
        var made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
            if (e != null && e.m_enabled && e.m_prefab != null) made.Add(Object.Instantiate(e.m_prefab, basePos, baseRot));
        return made;
    }
}

public partial class Destructible : MonoBehaviour
{
    public HitData.DamageModifiers m_damages;
}

public partial class Plant : MonoBehaviour
{
    // What the sapling grows into.
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

public partial class TreeBase : MonoBehaviour
{
    public GameObject m_trunk;
}

public partial class ArmorStand : MonoBehaviour
{
    // Slots are kept in the ZDO as "<slot>_item" = item prefab name ("" when empty).
    const int SlotCount = 8;

    public int GetNrOfAttachedItems()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) return 0;
        int n = 0;
        for (int i = 0; i < SlotCount; i++) if (nview.GetZDO().GetString(i + "_item", "") != "") n++;
        return n;
    }
}

public partial class Pickable : MonoBehaviour { }
public partial class Door : MonoBehaviour { }
public partial class ItemStand : MonoBehaviour
{
    // The shown item's prefab name is kept in the ZDO as "item" ("" when empty).
    public bool HaveAttachment()
    {
        ZNetView nview = GetComponent<ZNetView>();
        return nview != null && nview.IsValid() && nview.GetZDO().GetString("item", "") != "";
    }
}
public partial class Ship : MonoBehaviour { }
public partial class Vagon : MonoBehaviour { }
public partial class TreeLog : MonoBehaviour { }
public partial class MineRock : MonoBehaviour { }
public partial class MineRock5 : MonoBehaviour { }
