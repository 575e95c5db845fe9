using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Architect
{
    /// <summary>
    /// Finished crafting bench placed with the build hammer. Build and dismantle
    /// requests are bound to it and limited to its reach.
    /// </summary>
    internal static class BuildBench
    {
        /// <summary>
        /// Reach is measured on X and Z only: every caller passes just those coordinates to
        /// BenchReachRule, so height never counts.
        /// </summary>
        internal const float Range = 50f;
        internal const float ChestRange = 20f;
        internal const string Name = "Construction bench";
        // Flag on the bench's ZDO that marks it as the mod's bench.
        internal const string Key = "architect_mesa_obra";

        /// <summary>
        /// The template lives under this inactive root, kept across scene loads, so the clone never
        /// acts as a live workbench in the world.
        /// </summary>
        private static GameObject root;
        private static GameObject model;
        // The bench whose menu was last opened or selected.
        internal static Piece Active;
        /// <summary>
        /// Earliest unscaled time at which Refresh runs again.
        /// </summary>
        private static float next;

        /// <summary>Any bench menu is open.</summary>
        internal static bool OpenMenu => BuildBenchMenu.IsOpen || BuildActionsPanel.IsOpen;

        /// <summary>True when the piece carries the bench flag.</summary>
        internal static bool Eh(Piece p)
        {
            // A null piece, or one without a valid view, yields false rather than throwing.
            ZNetView n = p != null ? p.GetComponent<ZNetView>() : null;
            return n != null && n.IsValid() && n.GetZDO().GetBool(Key, false);
        }

        /// <summary>
        /// The template is recognised only by this object name, so it must match the name set in
        /// Ensure and the one matched when clearing stale copies.
        /// </summary>
        internal static bool Model(Piece p) => p != null && p.gameObject.name == "Architect_BancadaObra_Modelo";

        /// <summary>True when building or dismantling is allowed.</summary>
        internal static bool Allowed => Net.Released() && (Net.Assemble || Net.Dismantle);

        /// <summary>True when the bench is allowed and shown in the menu.</summary>
        internal static bool InMenu => Allowed && LocalBenchPermission.InMenu;

        /// <summary>The piece of the vanilla workbench prefab.</summary>
        internal static Piece Base
        {
            get
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
                return prefab != null ? prefab.GetComponent<Piece>() : null;
            }
        }

        /// <summary>
        /// Builds the hammer template once and puts it in the table. Returns null while the vanilla
        /// workbench prefab is not registered. Expects ObjectDB.instance to exist, as the wood
        /// lookup dereferences it.
        /// </summary>
        internal static GameObject Ensure(PieceTable table, Player pl)
        {
            if (Base == null)
            {
                return null; // Without the vanilla prefab there is nothing to clone.
            }

            if (model == null)
            {
                root = new GameObject("Architect_ModeloMesa");
                // The root is made inactive before cloning so the copy starts under an inactive
                // parent and its components do not wake as a placed workbench.
                root.SetActive(false);
                Object.DontDestroyOnLoad(root);
                model = Object.Instantiate(Base.gameObject, root.transform, false);
                model.name = "Architect_BancadaObra_Modelo";
                Piece stub = model.GetComponent<Piece>();
                stub.m_name = Name;
                stub.m_icon = ToolIcons.Bench();
                stub.m_description = "";
                stub.m_category = Piece.PieceCategory.All;
                // No crafting station is needed to place the bench.
                stub.m_craftingStation = null;
                ItemDrop wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>();
                // Costs 10 wood, which is refunded when the bench is dismantled.
                stub.m_resources = new[]
                {
                    new Piece.Requirement { m_resItem = wood, m_amount = 10, m_recover = true }
                };
                BuildBenchModel.Apply(stub);
            }

            // Copies left in the hammer by a previous load are removed.
            if (table.m_pieces.RemoveAll(g => g != null && g != model && g.name == "Architect_BancadaObra_Modelo") > 0)
            {
                Plugin.Log.LogInfo("Construction bench: copy from a previous load removed from the hammer");
            }

            // This check makes repeated calls harmless: the piece is not inserted twice and the
            // recipe is not added twice.
            if (!table.m_pieces.Contains(model))
            {
                // Goes second in the hammer list. An empty list would throw here, so the table
                // must already hold at least one piece.
                table.m_pieces.Insert(1, model);
                // The known-recipe set is private. Adding the name lets the piece show without
                // being discovered, and the list rebuild makes it visible at once.
                System.Collections.Generic.HashSet<string> known =
                    HarmonyLib.AccessTools.Field(typeof(Player), "m_knownRecipes").GetValue(pl)
                        as System.Collections.Generic.HashSet<string>;
                known?.Add(Name);
                HarmonyLib.AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList").Invoke(pl, null);
            }

            return model;
        }

        /// <summary>
        /// Takes the template out of the hammer and destroys it, so the next Ensure builds a new
        /// one.
        /// </summary>
        internal static void Remove()
        {
            GameObject hammerGo = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            ItemDrop hammer = hammerGo != null ? hammerGo.GetComponent<ItemDrop>() : null;
            PieceTable table = hammer != null ? hammer.m_itemData.m_shared.m_buildPieces : null;
            if (table != null && model != null)
            {
                // The template leaves the table before its root is destroyed, so the table keeps
                // no destroyed entry.
                table.m_pieces.Remove(model);
            }
            if (root != null)
            {
                Object.Destroy(root);
            }
            // Cleared at once because Destroy only takes effect at the end of the frame, and
            // Ensure checks these fields.
            root = null;
            model = null;
        }

        /// <summary>Piece of the hammer model, or null.</summary>
        internal static Piece PieceTemplate => model != null ? model.GetComponent<Piece>() : null;

        /// <summary>Forces the nearby-bench search to run again.</summary>
        internal static void UpdateProximity() { searchUntil = -1f; nearbyBench = null; }

        /// <summary>The bench lies within 50 m of the player on the X and Z axes.</summary>
        private static bool NearPlayer(Piece p)
        {
            Player pl = Player.m_localPlayer;
            if (pl == null || p == null)
            {
                return false;
            }
            // Only pieces with a CraftingStation can count as near.
            CraftingStation st = p.GetComponent<CraftingStation>();
            return st != null && BenchReachRule.Contains(
                p.transform.position.x, p.transform.position.z,
                pl.transform.position.x, pl.transform.position.z, Range);
        }

        /// <summary>
        /// -1 lets the first read scan at once.
        /// </summary>
        private static float searchUntil = -1f;
        private static Piece nearbyBench;

        /// <summary>True if there is at least one usable bench within 50 m of the player.</summary>
        internal static bool HasNearby
        {
            get
            {
                Player pl = Player.m_localPlayer;
                if (pl == null || !Allowed)
                {
                    return false;
                }
                // The station scan runs at most every 0.5 s. Between scans the cached bench is
                // reused.
                if (Time.unscaledTime >= searchUntil)
                {
                    searchUntil = Time.unscaledTime + 0.5f;
                    nearbyBench = null;
                    float best = float.PositiveInfinity;
                    // The station list is private and read by reflection. If it is null, no bench
                    // is found.
                    List<CraftingStation> all =
                        AccessTools.Field(typeof(CraftingStation), "m_allStations").GetValue(null) as List<CraftingStation>;
                    if (all != null)
                    {
                        foreach (CraftingStation st in all)
                        {
                            if (st == null)
                            {
                                continue;
                            }
                            Piece bench = st.GetComponent<Piece>();
                            if (Eh(bench) && Owner.Bench(bench) && NearPlayer(bench) && Owner.Access(bench.transform.position, 0f, false, false))
                            {
                                // Squared distance keeps the same order without a root. For
                                // benches 10 m and 20 m away it compares 100 with 400. It is a 3D
                                // distance, while the reach test is flat.
                                float d = (bench.transform.position - pl.transform.position).sqrMagnitude;
                                if (d < best)
                                {
                                    best = d;
                                    nearbyBench = bench;
                                }
                            }
                        }
                    }
                }
                // Checked again on each read, since between scans the cached bench can lose its
                // flag or the player can walk out of reach.
                return nearbyBench != null && Eh(nearbyBench) && NearPlayer(nearbyBench);
            }
        }

        /// <summary>
        /// Active bench that still carries the flag, belongs to the player's benches
        /// and is accessible.
        /// </summary>
        internal static bool Available()
        {
            Player pl = Player.m_localPlayer;
            return Allowed && pl != null
                && Active != null && Eh(Active) && Owner.Bench(Active)
                && Owner.Access(Active.transform.position, 0f, false, false);
        }

        internal static float Radius => Range;

        /// <summary>True when the point lies within the active bench's reach on X and Z.</summary>
        internal static bool Contains(Vector3 p)
        {
            if (!Available())
            {
                return false;
            }
            Vector3 c = Active.transform.position;
            return BenchReachRule.Contains(c.x, c.z, p.x, p.z, Radius);
        }

        /// <summary>True when the box lies within the active bench's reach on X and Z.</summary>
        internal static bool Contains(Bounds b)
        {
            if (!Available())
            {
                return false;
            }
            Vector3 c = Active.transform.position;
            return BenchReachRule.Rectangle(c.x, c.z,
                b.min.x, b.min.z, b.max.x, b.max.z, Radius);
        }

        /// <summary>True when every piece of the blueprint lies within the active bench's reach.</summary>
        internal static bool Contains(BlueprintData p)
        {
            // A blueprint with no pieces passes, because the loop never runs.
            if (!Available() || p == null)
            {
                return false;
            }
            Vector3 c = Active.transform.position;
            float reach = Radius;
            foreach (BlueprintPart part in p.Pieces)
            {
                Bounds b = part.World;
                // Each piece's whole world box must fit, not just its position.
                if (!BenchReachRule.Rectangle(c.x, c.z,
                    b.min.x, b.min.z, b.max.x, b.max.z, reach))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>A copy may be started when at least one piece is within reach.</summary>
        internal static bool ReachesStart(BlueprintData p)
        {
            if (!Available() || p == null)
            {
                return false;
            }
            Vector3 c = Active.transform.position;
            foreach (BlueprintPart part in p.Pieces)
            {
                // Only piece positions are tested here. An empty blueprint never starts.
                if (BenchReachRule.Contains(c.x, c.z, part.Pos.x, part.Pos.z, Radius))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Request type stored on the bench; a build request only counts while the build
        /// is pinned or being constructed.
        /// </summary>
        internal static string Request(Piece p)
        {
            ZNetView n = p != null ? p.GetComponent<ZNetView>() : null;
            string tipo = n != null && n.IsValid() ? n.GetZDO().GetString("architect_pedido_tipo", "") : "";
            // A "montar" request counts only while the local build is pinned or being constructed.
            // Otherwise it reads as empty, so a leftover one does not block the bench.
            if (tipo != "montar" || Build.Phase == Phase.Pinned || Build.Phase == Phase.Constructing)
            {
                return tipo;
            }
            return "";
        }

        /// <summary>True when the bench holds no request that is still running.</summary>
        private static bool Free(Piece p)
        {
            string tipo = Request(p);
            // A "desmontar" or "copiar" request leaves the bench free when no job of that kind is
            // active locally.
            return tipo == "" || (tipo == "desmontar" && !Dismantle.IsActive) ||
                (tipo == "copiar" && !CopyBlueprint.IsActive);
        }

        /// <summary>Clears a stale request on the bench so this player can take it over.</summary>
        private static void Assume(Piece p)
        {
            if (Request(p) == "")
            {
                return;
            }
            ZNetView n = p.GetComponent<ZNetView>();
            // Ownership is taken before the write, as the ZDO is written by its owner.
            n.ClaimOwnership();
            n.GetZDO().Set("architect_pedido_tipo", "");
        }

        /// <summary>The active bench can be linked by this player.</summary>
        internal static bool CanLink() { return Available() && Free(Active); }

        /// <summary>
        /// Prepares a bench for a selection: the active one if it is free and near,
        /// otherwise the nearest free usable bench in reach. True when one was found.
        /// </summary>
        internal static bool PrepareSelection()
        {
            // The active bench wins when it is free and near the player. Otherwise the nearest
            // qualifying bench is used.
            if (CanLink() && NearPlayer(Active))
            {
                Assume(Active);
                return true;
            }
            Player pl = Player.m_localPlayer;
            if (pl == null || !Allowed)
            {
                return false;
            }
            List<CraftingStation> all =
                AccessTools.Field(typeof(CraftingStation), "m_allStations").GetValue(null) as List<CraftingStation>;
            Piece best = null;
            float bestD = float.PositiveInfinity;
            if (all != null)
            {
                foreach (CraftingStation st in all)
                {
                    if (st == null)
                    {
                        continue;
                    }
                    Piece bench = st.GetComponent<Piece>();
                    // Same filter as HasNearby, plus the bench must be free.
                    if (Eh(bench) && Owner.Bench(bench) && NearPlayer(bench) && Free(bench)
                        && Owner.Access(bench.transform.position, 0f, false, false))
                    {
                        float d = (bench.transform.position - pl.transform.position).sqrMagnitude;
                        if (d < bestD)
                        {
                            bestD = d;
                            best = bench;
                        }
                    }
                }
            }
            if (best != null)
            {
                Active = best;
                Assume(best);
                return true;
            }
            // The hint is shown only when no usable active bench exists either.
            if (!Available())
            {
                Plugin.Avisar("Place a construction bench to link the selection.");
            }
            return false;
        }

        /// <summary>Use key on a bench: opens its menu.</summary>
        internal static void Interact(Piece p)
        {
            Player pl = Player.m_localPlayer;
            if (pl == null || p == null || !Owner.Bench(p) || !Allowed || !Owner.Access(p.transform.position, 0f, false, false))
            {
                return;
            }
            string tipo = Request(p);
            // While a build or dismantle is busy, the use key does nothing.
            if (Build.Busy || Dismantle.Busy)
            {
                return;
            }
            // A bench holding a dismantle request becomes the active one before its menu opens.
            if (tipo == "desmontar")
            {
                Active = p;
            }
            BuildBenchMenu.Open(p);
        }

        /// <summary>Hover text of the bench.</summary>
        internal static string Text(Piece p)
        {
            if (p == null)
            {
                return Name;
            }
            ZNetView n = p.GetComponent<ZNetView>();
            string upgrade = n != null && n.IsValid() && Request(p) == "" ? PlanUpgrade.UpgradeText(p) : null; // A pending upgrade takes priority.
            if (upgrade != null)
            {
                return upgrade;
            }
            // Read raw, unlike Request, so a "montar" request shows even outside the pinned or
            // constructing phases.
            string tipo = n != null && n.IsValid() ? n.GetZDO().GetString("architect_pedido_tipo", "") : "";
            if (tipo == "montar")
            {
                string value = n.GetZDO().GetString("architect_pedido_nome", "");
                // With no stored label, the local label is used only if the local build request
                // sits at the stored center.
                if (value.Length == 0 && Build.RequestAtPoint(n.GetZDO().GetVec3("architect_pedido_centro", Vector3.zero)))
                {
                    value = Build.BlueprintLabel();
                }
                // Line breaks are flattened so the label stays on one hover line.
                string clean = value.Replace("\n", " ").Replace("\r", " ");
                string read = "Selected build: " + clean + " — " + (BuildPanel.Ready ? "Ready" : "Being prepared");
                return read + "\n[<color=yellow><b>$KEY_Use</b></color>] Open build actions";
            }
            return tipo == "desmontar"
                ? "Construction bench\n[<color=yellow><b>$KEY_Use</b></color>] Check dismantling"
                : "Construction bench\n[<color=yellow><b>$KEY_Use</b></color>] Open build actions";
        }

        internal static bool CanUse(Piece p)
        {
            Player pl = Player.m_localPlayer;
            return pl != null && p != null && Eh(p)
                && Owner.Bench(p) && Allowed
                && Owner.Access(p.transform.position, 0f, false, false);
        }

        internal static string FurnitureText(Piece p)
        {
            if (!CanUse(p))
            {
                return Name;
            }
            // Pending comfort items switch the action to furnishing.
            string value = PendingComfort.HasPending(p) ? "Furnish" : "Check build";
            return "Construction bench\n[<color=yellow><b>$KEY_Use</b></color>] " + value;
        }

        internal static void InteractFurniture(Piece p)
        {
            if (!CanUse(p))
            {
                return;
            }
            // The house check runs only when Furnish returns false.
            if (!PendingComfort.Furnish(p))
            {
                BuildUpgrade.CheckHouse(p);
            }
        }

        internal static void OnGUI()
        {
        }

        internal static void CloseMenu()
        {
            BuildBenchMenu.Close();
        }

        /// <summary>Reapplies the bench model and clears copy requests this player left behind.</summary>
        internal static void Refresh()
        {
            // Runs at most every 2 s and needs the local player, whose ID is compared with each
            // bench's creator.
            if (Time.unscaledTime < next || Player.m_localPlayer == null)
            {
                return;
            }
            next = Time.unscaledTime + 2f;
            List<CraftingStation> all =
                AccessTools.Field(typeof(CraftingStation), "m_allStations").GetValue(null) as List<CraftingStation>;
            if (all == null)
            {
                return;
            }
            foreach (CraftingStation st in all)
            {
                if (st == null)
                {
                    continue;
                }
                Piece p = st.GetComponent<Piece>();
                if (!Eh(p))
                {
                    continue;
                }
                // Reapplied on every pass so benches that load later also get the model.
                BuildBenchModel.Apply(p);
                ZNetView nv = p.GetComponent<ZNetView>();
                // Only this client's own "copiar" requests on ZDOs it owns are cleared, and only
                // while no copy is running.
                if (!CopyBlueprint.IsActive && p.GetCreator() == Player.m_localPlayer.GetPlayerID() && nv.IsOwner()
                    && nv.GetZDO().GetString("architect_pedido_tipo", "") == "copiar")
                {
                    // Orphaned copy request of this client.
                    nv.GetZDO().Set("architect_pedido_tipo", "");
                }
            }
        }

        /// <summary>Bench removed: cancels the work bound to it.</summary>
        internal static void OnRemove(Piece p)
        {
            // Work bound to any flagged bench is cancelled, active or not. The closing steps below
            // apply only to the active bench.
            if (Eh(p))
            {
                PlanUpgrade.EndFromBench(p);
                BuildUpgrade.CancelFromBench(p);
                Transit.CancelFromBench(p);
                CopyBlueprint.CancelFromBench(p);
                PendingComfort.CancelFromBench(p);
            }
            UpdateProximity(); // The nearby bench may be gone: do not wait for the throttle.
            if (p == null || !Eh(p) || p != Active)
            {
                return;
            }
            Active = null;
            CloseMenu();
            VanillaConfirmation.Close();
            Build.CancelViaBench();
            Dismantle.CancelRequest();
            CopyBlueprint.Close();
            Tools.CancelSelection();
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class PlaceManualBench
    {
        // Swaps the hammer model for the vanilla workbench and records the pieces already
        // at the spot, so the postfix can find the new one.
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Player __instance, ref Piece piece, Vector3 pos, ref HashSet<ZDOID> __state)
        {
            if (__instance != Player.m_localPlayer || !BuildBench.Model(piece))
            {
                return; // Other pieces are left untouched.
            }
            // A non-null state is the signal for the postfix to act.
            __state = new HashSet<ZDOID>();
            List<Piece> existing = new List<Piece>();
            // The IDs of pieces already within 0.3 m are recorded so the postfix skips them.
            Piece.GetAllPiecesInRadius(pos, 0.3f, existing);
            foreach (Piece old in existing)
            {
                ZNetView oldView = old.GetComponent<ZNetView>();
                if (oldView != null && oldView.IsValid())
                {
                    __state.Add(oldView.GetZDO().m_uid);
                }
            }
            // Swapping the ref makes the game place the vanilla workbench. The hammer template
            // itself is never placed.
            piece = BuildBench.Base;
        }

        // Flags the newly placed workbench as the mod's bench. __state is null when the prefix
        // did not run its body.
        private static void Postfix(Player __instance, Vector3 pos, HashSet<ZDOID> __state)
        {
            if (__state == null)
            {
                return;
            }
            List<Piece> around = new List<Piece>();
            Piece.GetAllPiecesInRadius(pos, 0.3f, around);
            foreach (Piece bench in around)
            {
                ZNetView n = bench.GetComponent<ZNetView>();
                // The new piece must be one not recorded before, created by this player, and the
                // vanilla workbench prefab.
                if (n == null || !n.IsValid() || __state.Contains(n.GetZDO().m_uid) || bench.GetCreator() != __instance.GetPlayerID()
                    || Utils.GetPrefabName(bench.gameObject) != "piece_workbench")
                {
                    continue;
                }
                // Key is the flag that Eh reads.
                n.GetZDO().Set(BuildBench.Key, true);
                n.GetZDO().Set("architect_obra", true);
                BuildBenchModel.Apply(bench);
                BuildBench.Active = bench; // The new bench becomes the active one.
                BuildBench.UpdateProximity();
                Build.PinToSavedPlace();
                // Only the first match is flagged.
                break;
            }
        }
    }
}
