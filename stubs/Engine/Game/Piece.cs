// Stand-in for the Valheim game (assembly_valheim): Piece (a buildable object, its cost, its creator kept in
// the ZDO, and the static list of every live piece) and PieceTable (a tool's buildable pieces, by category
// tab, with the player's selection). Written from the mod's callers and patches.
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, All = 100 }

    [System.Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        // Given back when the piece is torn down.
        public bool m_recover = true;

        // Level 1 costs m_amount; each upgrade level after it costs m_amountPerLevel.
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    // Every live, networked (or offline but non-ghost) piece.
    static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true;
    public bool m_repairPiece;
    public bool m_canBeRemoved = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Requirement[] m_resources = new Requirement[0];
    public int m_comfort;
    public EffectList m_placeEffect = new EffectList();
    public long m_creator;
    int m_creatorPlatformUserIDIndex = -1;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // Ghosts and previews (made with ZNetView.m_forceDisableInit) and prefabs are not placed pieces.
        if (m_nview != null && !m_nview.IsValid()) return;
        if (m_nview == null && ZNetView.m_forceDisableInit) return;
        s_allPieces.Add(this);
        if (m_nview != null)
        {
            m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
            m_creatorPlatformUserIDIndex = m_nview.GetZDO().GetInt(ZDOVars.s_creatorIndex, -1);
        }
    }

    void OnDestroy() { s_allPieces.Remove(this); }

    public long GetCreator() { return m_creator; }
    public bool IsPlacedByPlayer() { return GetCreator() != 0L; }
    public int GetCreatorPlatformUserIdIndex() { return m_creatorPlatformUserIDIndex; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    // A piece holding a chest that is open or not empty stays.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool CanBeRemoved()
    {
        if (!m_canBeRemoved) return false;
        Container c = GetComponentInChildren<Container>();
        return c == null || (!c.IsInUse() && (c.GetInventory() == null || c.GetInventory().NrOfItems() == 0));
    }

    // Drops the recoverable resources at the piece as items on the ground.
    internal void DropResources(HitData hitData = null)
    {
        foreach (Requirement r in m_resources)
        {
            if (r == null || !r.m_recover || r.m_resItem == null || r.m_amount <= 0) continue;
            ItemDrop.ItemData item = r.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = r.m_resItem.gameObject;
            int left = r.m_amount, max = Mathf.Max(1, item.m_shared.m_maxStackSize);
            while (left > 0)
            {
                int n = Mathf.Min(left, max);
                ItemDrop.DropItem(item, n, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                left -= n;
            }
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && piece.m_comfort > 0 && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }
}

// The pieces a building tool offers, grouped in category tabs laid out in rows of TabColumns; the
// selection is one grid position per tab.
public partial class PieceTable : MonoBehaviour
{
    const int TabColumns = 13;
    static readonly int TabCount = System.Enum.GetValues(typeof(Piece.PieceCategory)).Length - 1;

    public List<GameObject> m_pieces = new List<GameObject>();
    public Piece.PieceCategory m_selectedCategory;
    public Vector2Int[] m_selectedPiece = new Vector2Int[TabCount];
    [System.NonSerialized] HashSet<Piece> m_availablePieces = new HashSet<Piece>();
    [System.NonSerialized] List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool IsPieceAvailable(Piece piece) { return piece != null && piece.m_enabled; }

    // Rebuilds the tabs: a piece shows when it is available and the player knows it (or building is free).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        m_availablePiecesByCategory.Clear();
        for (int i = 0; i < TabCount; i++) m_availablePiecesByCategory.Add(new List<Piece>());
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null || !IsPieceAvailable(piece)) continue;
            if (!noPlacementCost && !knownRecipies.Contains(piece.m_name)) continue;
            if (hideUnavailable && !noPlacementCost && player != null && !player.HaveRequirements(piece, Player.RequirementMode.CanAlmostBuild)) continue;
            m_availablePieces.Add(piece);
            if (piece.m_category == Piece.PieceCategory.All)
                foreach (List<Piece> tab in m_availablePiecesByCategory) tab.Add(piece);
            else if ((int)piece.m_category < TabCount) m_availablePiecesByCategory[(int)piece.m_category].Add(piece);
        }
    }

    List<Piece> Tab(int category)
    {
        return category >= 0 && category < m_availablePiecesByCategory.Count ? m_availablePiecesByCategory[category] : null;
    }

    public Piece GetSelectedPiece()
    {
        int c = (int)m_selectedCategory;
        List<Piece> tab = Tab(c);
        if (tab == null || c >= m_selectedPiece.Length) return null;
        int index = m_selectedPiece[c].y * TabColumns + m_selectedPiece[c].x;
        return index >= 0 && index < tab.Count ? tab[index] : null;
    }

    // Selects the piece in the current tab, else in the first tab that shows it; false when no tab does.
    internal bool SetSelected(Piece piece)
    {
        for (int pass = 0; pass < 2; pass++)
            for (int c = 0; c < m_availablePiecesByCategory.Count; c++)
            {
                if (pass == 0 && c != (int)m_selectedCategory) continue;
                int index = m_availablePiecesByCategory[c].IndexOf(piece);
                if (index < 0) continue;
                m_selectedCategory = (Piece.PieceCategory)c;
                m_selectedPiece[c] = new Vector2Int(index % TabColumns, index / TabColumns);
                return true;
            }
        return false;
    }
}
