// Stand-in for the Valheim game (assembly_valheim): Player, the local character with its build mode: the
// hammer's piece table, the selection, the placement ghost in front of the player, placing (a networked
// instance of the piece, paid from the inventory) and removing pieces. Written from the mod's callers and patches.
using System.Collections.Generic;
using UnityEngine;

public partial class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    enum PlacementStatus { Valid, Invalid, PrivateZone, MissingStation }

    const float PlaceDistance = 3f;
    const float RemoveReach = 1f;

    public static Player m_localPlayer;

    [System.NonSerialized] HashSet<string> m_knownRecipes = new HashSet<string>();
    [System.NonSerialized] PieceTable m_buildPieces;
    [System.NonSerialized] GameObject m_placementGhost;
    [System.NonSerialized] Piece m_ghostSource;
    PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    bool m_placementGhostValid;
    bool m_noPlacementCost;
    ZNetView m_nview;
    // Input of the current frame, from SetControls.
    Vector3 m_moveDir;
    bool m_attack, m_secondaryAttack, m_run;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
        DestroyGhost();
    }

    void Update()
    {
        if (this != m_localPlayer || IsDead()) return;
        // Moves the transform directly at a fixed 7 or 4 units per second, while Valheim's
        // Character moves through its Rigidbody.
        transform.position += m_moveDir * (m_run ? 7f : 4f) * Time.deltaTime;
        if (m_rightItem != null && !GetInventory().GetAllItems().Contains(m_rightItem)) m_rightItem = null;
        PieceTable table = m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
        if (table != m_buildPieces)
        {
            m_buildPieces = table;
            UpdateAvailablePiecesList();
        }
        UpdatePlacement(TakeInput(), Time.deltaTime);
        m_attack = m_secondaryAttack = false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    bool TakeInput() { return !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen(); }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool run)
    {
        m_moveDir = movedir;
        m_attack |= attack;
        m_secondaryAttack |= secondaryAttack;
        m_run = run;
    }

    public long GetPlayerID()
    {
        if (m_nview == null || !m_nview.IsValid()) return 0L;
        long id = m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L);
        // The local character takes its id from the profile the first time it is asked.
        if (id == 0L && this == m_localPlayer && m_nview.IsOwner() && Game.instance != null && Game.instance.GetPlayerProfile() != null)
        {
            id = Game.instance.GetPlayerProfile().GetPlayerID();
            m_nview.GetZDO().Set(ZDOVars.s_playerID, id);
        }
        return id;
    }

    public string GetPlayerName()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", "") : "";
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // A message for any other player is dropped here, while Valheim sends it by RPC to that
        // player.
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public bool InPlaceMode() { return m_buildPieces != null; }

    protected override void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        UpdateAvailablePiecesList();
    }

    void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null) m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
    }

    public Piece GetSelectedPiece() { return m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null; }

    public void SetSelectedPiece(Piece p)
    {
        if (m_buildPieces != null && m_buildPieces.SetSelected(p)) DestroyGhost();
    }

    // IsKnown: the recipe is known; CanAlmostBuild: one of each material is carried; CanBuild: every material
    // in full, and the piece's station is in range.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        if (mode == RequirementMode.IsKnown) return m_noPlacementCost || m_knownRecipes.Contains(piece.m_name);
        if (m_noPlacementCost) return true;
        if (mode == RequirementMode.CanBuild && piece.m_craftingStation != null
            && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null) return false;
        foreach (Piece.Requirement r in piece.m_resources)
        {
            if (r == null || r.m_resItem == null) continue;
            int have = GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name);
            if (have < (mode == RequirementMode.CanAlmostBuild ? 1 : r.GetAmount(1))) return false;
        }
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode()) { DestroyGhost(); return; }
        UpdatePlacementGhost(false);
        if (!takeInput) return;
        Piece selected = GetSelectedPiece();
        // The repair tool places nothing.
        if (m_attack && selected != null && !selected.m_repairPiece) TryPlacePiece(selected);
        if (m_secondaryAttack && m_placementGhost != null) RemovePiece(m_placementGhost.transform.position);
    }

    // The ghost is an offline copy of the selected piece, PlaceDistance in front of the player.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = GetSelectedPiece();
        if (selected == null || selected.m_repairPiece) { DestroyGhost(); return; }
        if (m_placementGhost == null || m_ghostSource != selected)
        {
            DestroyGhost();
            ZNetView.m_forceDisableInit = true;
            try { m_placementGhost = Object.Instantiate(selected.gameObject); }
            finally { ZNetView.m_forceDisableInit = false; }
            m_placementGhost.name = selected.gameObject.name;
            m_ghostSource = selected;
        }
        // The ghost sits PlaceDistance straight ahead at the player's own height, while Valheim
        // puts it where the camera ray hits the ground or a piece.
        Vector3 point = transform.position + transform.forward * PlaceDistance;
        m_placementGhost.transform.SetPositionAndRotation(point, Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f));
        m_placementGhost.SetActive(true);
        CraftingStation station = selected.m_craftingStation != null
            ? CraftingStation.HaveBuildStationInRange(selected.m_craftingStation.m_name, point) : null;
        if (station != null) station.ShowAreaMarker();
        if (!PrivateArea.CheckAccess(point, 0f, flashGuardStone, false)) m_placementStatus = PlacementStatus.PrivateZone;
        else if (selected.m_craftingStation != null && station == null) m_placementStatus = PlacementStatus.MissingStation;
        else m_placementStatus = PlacementStatus.Valid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    /// <summary>
    /// Only stores the flag, while Valheim also tints the ghost to mark an invalid spot.
    /// </summary>
    void SetPlacementGhostValid(bool valid) { m_placementGhostValid = valid; }

    void DestroyGhost()
    {
        if (m_placementGhost != null) Object.Destroy(m_placementGhost);
        m_placementGhost = null;
        m_ghostSource = null;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    bool TryPlacePiece(Piece piece)
    {
        if (m_placementGhost == null || m_placementStatus != PlacementStatus.Valid || !m_placementGhostValid)
        {
            Message(MessageHud.MessageType.Center, m_placementStatus == PlacementStatus.PrivateZone ? "$msg_privatezone"
                : m_placementStatus == PlacementStatus.MissingStation ? "$msg_missingstation" : "$msg_invalidplacement");
            return false;
        }
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, false, false);
        // The player's own placement pays the cost; PlacePiece itself (also called by mods) pays nothing.
        if (!m_noPlacementCost)
            foreach (Piece.Requirement r in piece.m_resources)
                if (r != null && r.m_resItem != null)
                    GetInventory().RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(1));
        return true;
    }

    // Spawns the networked piece (its ZNetView makes the ZDO) and sets this player as creator.
    // A fake placement only plays the place effect. This stand-in has no eitr, so noEitrCost changes nothing.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool fake, bool noEitrCost)
    {
        if (piece == null) return;
        if (!fake)
        {
            GameObject go = Object.Instantiate(piece.gameObject, pos, rot);
            Piece placed = go.GetComponent<Piece>();
            if (placed != null) placed.SetCreator(GetPlayerID());
        }
        if (piece.m_placeEffect != null) piece.m_placeEffect.Create(pos, rot);
    }

    // Tears down the nearest removable piece within RemoveReach of the point.
    void RemovePiece(Vector3 point)
    {
        var near = new List<Piece>();
        // The piece is found here as the nearest one within RemoveReach of the ghost's point,
        // while Valheim takes the piece under the crosshair ray.
        Piece.GetAllPiecesInRadius(point, RemoveReach, near);
        Piece best = null;
        foreach (Piece p in near)
            if (best == null || Vector3.Distance(p.transform.position, point) < Vector3.Distance(best.transform.position, point)) best = p;
        if (best == null || !best.CanBeRemoved() || !PrivateArea.CheckAccess(best.transform.position, 0f, true, false)) return;
        WearNTear wear = best.GetComponent<WearNTear>();
        if (wear != null) wear.Remove(false);
        else ZNetScene.instance?.Destroy(best.gameObject);
    }
}
