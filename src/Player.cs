/*
 * Controls where the local player may place a construction bench. A local rule from Net.IslandRule
 * and LocalIsland is tried first; when it can't decide, the client sends the server a routed RPC
 * carrying a request id and a position, then caches the reply together with the time it arrived.
 * Update re-registers the reply handler whenever the RPC instance or server id changes, and it
 * sends throttled queries for the player's position and for the placement ghost. Two Harmony
 * patches then read those cached answers: one marks the ghost invalid, the other blocks
 * TryPlacePiece. The same file also adjusts stack counts in one named chest, picks resource piles
 * to build from, and keeps minimap pins on marked workbenches.
 */
using System;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;

namespace Architect
{
    /// <summary>
    /// O servidor autoriza a bancada de construção neste lugar?
    /// </summary>
    internal static class LocalBenchPermission
    {
        /// <summary>
        /// Both kinds of query, for the player and for the ghost, go out under the same Req name
        /// and come back under Resp. Receive therefore tells them apart only by the request id and
        /// the echoed position.
        /// </summary>
        const string Req   = "Architect_AreaBancada_v1";
        const string Resp  = "Architect_AreaBancadaOk_v1";

        /// <summary>
        /// The RPC instance and server peer that the Resp handler was registered on. While server
        /// is 0, no query is sent.
        /// </summary>
        static ZRoutedRpc net;
        /// <summary>
        /// State for the ghost query: the pending id, the position that was asked about, the
        /// answer, the time it was sent, and the time and position of the answer.
        /// </summary>
        static string request;
        static UnityEngine.Vector3 point;
        static int result;
        static long server;
        /// <summary>
        /// Every timestamp starts at -100 so that elapsed-time checks treat it as long past when
        /// the game starts.
        /// </summary>
        static float sent = -100f;
        static float receivedItem = -100f;
        static UnityEngine.Vector3 answeredPoint;
        /// <summary>
        /// The latest answer that did not match the player query, even if its id is stale, with its
        /// arrival time. Ghost uses this through BenchQueryRule.
        /// </summary>
        static int lastArea;
        static float lastAt = -100f;
        /// <summary>
        /// State for the query about the player's own position, which feeds InMenu.
        /// </summary>
        static string playerRequest;
        static UnityEngine.Vector3 playerPoint;
        static float sentPlayer = -100f;
        static int playerResult;
        static float playerReceived = -100f;
        /// <summary>
        /// A throttle shared by both kinds of query: after any send, nothing else goes out for 0.25
        /// s.
        /// </summary>
        static float lastSend = -100f;
        static int menuAnswer;
        /// <summary>
        /// True when the island rule can be settled on the client: either rule All, or rule Spawn
        /// once LocalIsland is ready.
        /// </summary>
        static bool LocalReady
        {
            get
            {
                return Net.IslandRule == (int)Islands.Rule.All ||
                    Net.IslandRule == (int)Islands.Rule.Spawn && LocalIsland.Ready;
            }
        }
        /// <summary>
        /// Returns 1 if allowed, 0 if refused, or -1 if the answer must come from the server. Under
        /// rule All every position gets 1. Under Spawn with a ready LocalIsland, the result is 0 or
        /// 1 from BenchAllowed.
        /// </summary>
        static int LocalAnswer(UnityEngine.Vector3 pos)
        {
            if (Net.IslandRule == (int)Islands.Rule.All)
                return 1;
            if (Net.IslandRule == (int)Islands.Rule.Spawn && LocalIsland.Ready)
            {
                if (!LocalIsland.BenchAllowed(pos))
                    return 0;
                return 1;
            }
            return -1;
        }

        /// <summary>
        /// In a local session this is always true. With a local rule, the answer for the player's
        /// position is recomputed at most every 0.25 s, or whenever the clock reads earlier than
        /// menuAt. Otherwise BenchQueryRule.Menu judges the last server reply about the player and
        /// its age.
        /// </summary>
        internal static bool InMenu
        {
            get
            {
                if (Net.Local) return true;
                Player player = Player.m_localPlayer;
                if (player != null && LocalReady)
                {
                    if (UnityEngine.Time.unscaledTime - menuAt > 0.25f ||
                        UnityEngine.Time.unscaledTime < menuAt)
                    {
                        menuAnswer = LocalAnswer(player.transform.position);
                        menuAt = UnityEngine.Time.unscaledTime;
                    }
                    return menuAnswer == 1;
                }
                return BenchQueryRule.Menu(playerResult, UnityEngine.Time.unscaledTime,
                    playerReceived);
            }
        }
        /// <summary>
        /// Starting at -100 makes the first InMenu read compute an answer at once.
        /// </summary>
        static float menuAt = -100f;

        /// <summary>
        /// Sends only after 0.25 s since any query and 1.5 s since the last player query. The id is
        /// a fresh GUID written as 32 hex digits. The package holds the id, then the position, and
        /// Receive expects the server to echo both.
        /// </summary>
        static void QueryPlayer(UnityEngine.Vector3 pos)
        {
            if (net == null || server == 0) return;
            if (UnityEngine.Time.unscaledTime - lastSend < 0.25f) return;
            if (UnityEngine.Time.unscaledTime - sentPlayer < 1.5f) return;
            playerPoint = pos;
            playerRequest = Guid.NewGuid().ToString("N");
            sentPlayer = lastSend = UnityEngine.Time.unscaledTime;
            ZPackage package = new ZPackage();
            package.Write(playerRequest);
            package.Write(pos);
            net.InvokeRoutedRPC(server, Req, new object[] { package });
        }

        /// <summary>
        /// Private Player members are resolved once by reflection. If the status field or the
        /// ghost-marking method is missing, Ghost does nothing; if UpdatePlacementGhost is missing,
        /// Can refuses.
        /// </summary>
        static readonly FieldInfo ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
        static readonly MethodInfo updateGhost = AccessTools.Method(typeof(Player),
            "UpdatePlacementGhost", new Type[] { typeof(bool) });
        static readonly FieldInfo situation = AccessTools.Field(typeof(Player), "m_placementStatus");
        static readonly MethodInfo markGhost = AccessTools.Method(typeof(Player),
            "SetPlacementGhostValid", new Type[] { typeof(bool) });
        /// <summary>
        /// Valid and Invalid are boxed values of whatever enum type m_placementStatus has, parsed
        /// by name, so Equals and SetValue work on that type.
        /// </summary>
        static readonly object Valid = situation == null ? null :
            Enum.Parse(situation.FieldType, "Valid");
        static readonly object Invalid = situation == null ? null :
            Enum.Parse(situation.FieldType, "Invalid");

        /// <summary>
        /// Gives the current ghost object's position, or null while there is no ghost.
        /// </summary>
        static UnityEngine.Vector3? Pose(Player p)
        {
            UnityEngine.GameObject g = ghost.GetValue(p) as UnityEngine.GameObject;
            if (g == null) return null;
            return g.transform.position;
        }

        /// <summary>
        /// Only turns a Valid status into Invalid and never the reverse. When the rule is local and
        /// gives 1, or there is no ghost position, the status is left alone. Otherwise, with a
        /// local rule, reaching the marking step means the answer was 0. Without a local rule,
        /// BenchQueryRule.Ghost decides from the last reply and its age.
        /// </summary>
        internal static void Ghost(Player pl)
        {
            if (Net.Local)
                return;
            if (situation == null || markGhost == null || ghost.GetValue(pl) == null ||
                !BuildBench.Model(pl.GetSelectedPiece()))
                return;
            if (LocalReady)
            {
                UnityEngine.Vector3? local = Pose(pl);
                if (!local.HasValue || LocalAnswer(local.Value) == 1)
                    return;
            }
            else if (BenchQueryRule.Ghost(lastArea, UnityEngine.Time.unscaledTime, lastAt))
                return;
            // Statuses the game already set to something other than Valid are kept as they are.
            if (!Valid.Equals(situation.GetValue(pl))) return;
            situation.SetValue(pl, Invalid);
            markGhost.Invoke(pl, new object[] { false });
        }

        /// <summary>
        /// Accepted only from the registered server when it still matches Net.ServerId. A reply is
        /// an id, a position and an int from 0 to 2; trailing bytes or a value out of range drop
        /// it. A player reply must match the id and lie within 0.001 m of the position asked about
        /// (1e-6 squared). Any other reply updates lastArea, but only the current ghost id fills
        /// result. A read error sets receivedItem back to -100 so the cached ghost answer counts as
        /// old.
        /// </summary>
        static void Receive(long sender, ZPackage p)
        {
            if (sender != server || sender != Net.ServerId() || Net.Local) return;
            try
            {
                string id = p.ReadString();
                UnityEngine.Vector3 pos = p.ReadVector3();
                int answer = p.ReadInt();
                if (p.GetPos() != p.Size() || answer < 0 || answer > 2) return;
                if (id == playerRequest && (pos - playerPoint).sqrMagnitude < 0.000001f)
                {
                    playerResult = answer;
                    playerReceived = UnityEngine.Time.unscaledTime;
                    return;
                }
                lastArea = answer;
                lastAt = UnityEngine.Time.unscaledTime;
                if (id != request) return;
                answeredPoint = pos;
                result = answer;
                receivedItem = UnityEngine.Time.unscaledTime;
            }
            catch { receivedItem = -100f; }
        }

        /// <summary>
        /// A ghost query waits 0.3 s after the previous ghost query and 0.25 s after any query. If
        /// the ghost is within 0.02 m of the last point (0.0004 squared), it waits 1 s. So a ghost
        /// held still is asked about once a second, and a moving one up to about three times a
        /// second.
        /// </summary>
        static void RunQuery(UnityEngine.Vector3 pos)
        {
            if (net == null || server == 0 || UnityEngine.Time.unscaledTime - sent < 0.3f)
                return;
            if (UnityEngine.Time.unscaledTime - lastSend < 0.25f) return;
            bool same = request != null && (point - pos).sqrMagnitude < 0.0004f;
            if (same && UnityEngine.Time.unscaledTime - sent < 1f) return;
            point = pos;
            request = Guid.NewGuid().ToString("N");
            sent = lastSend = UnityEngine.Time.unscaledTime;
            ZPackage package = new ZPackage();
            package.Write(request);
            package.Write(pos);
            net.InvokeRoutedRPC(server, Req, new object[] { package });
        }

        /// <summary>
        /// The change check runs first so that caches tied to an old server are cleared before
        /// anything is sent. Registering again is what routes Resp to Receive on the new instance.
        /// </summary>
        internal static void Update()
        {
            if (Net.Local)
                return;
            if (ZRoutedRpc.instance == null || Player.m_localPlayer == null) return;
            if (net != ZRoutedRpc.instance || server != Net.ServerId())
            {
                net = ZRoutedRpc.instance;
                server = Net.ServerId();
                request = null;
                receivedItem = -100f;
                lastAt = -100f;
                playerRequest = null;
                playerReceived = -100f;
                playerResult = 0;
                net.Register<ZPackage>(Resp, Receive);
            }
            // When the rule is local, no query is needed.
            if (LocalReady) return;
            Player player = Player.m_localPlayer;
            // The player's own position is queried whenever ComMartelo and Released hold, even if
            // no bench is selected; the ghost is queried only when a bench model is selected.
            if (Plugin.ComMartelo() && Net.Released())
                QueryPlayer(player.transform.position);
            Piece piece = player.GetSelectedPiece();
            if (!Plugin.ComMartelo() || !BuildBench.Model(piece) || !Net.Released()) return;
            UnityEngine.Vector3? pos = Pose(player);
            if (pos.HasValue) RunQuery(pos.Value);
        }

        /// <summary>
        /// Calls UpdatePlacementGhost(false) first, so Pose reads the ghost at its current spot. A
        /// local 1 allows and a local 0 refuses with a message. A -1 defers to
        /// BenchQueryRule.Accepted, which gets the last ghost answer, its arrival time and the
        /// squared distance to the position it answered for.
        /// </summary>
        internal static bool Can(Player pl)
        {
            if (Net.Local) return true;
            if (updateGhost == null) return false;
            updateGhost.Invoke(pl, new object[] { false });
            UnityEngine.Vector3? pos = Pose(pl);
            if (!pos.HasValue || !Net.Released() || !BuildBench.Allowed)
                return false;
            int local = LocalAnswer(pos.Value);
            if (local == 1) return true;
            if (local == 0)
            {
                Plugin.Avisar("The construction bench is only allowed on the spawn island.");
                return false;
            }
            // This is a squared distance. The log below takes its square root to show metres.
            float distance = (pos.Value - answeredPoint).sqrMagnitude;
            float age = UnityEngine.Time.unscaledTime - receivedItem;
            if (BenchQueryRule.Accepted(result, UnityEngine.Time.unscaledTime,
                receivedItem, distance))
                return true;
            // On refusal a fresh query is sent, subject to the throttles in RunQuery, so a later
            // try can succeed. BenchQueryRule.Refused picks between the refusal message and the
            // waiting message.
            RunQuery(pos.Value);
            Plugin.Log.LogInfo("Bench check: answer " + result + ", age " +
                age.ToString("0.00") + " s, distance " +
                UnityEngine.Mathf.Sqrt(distance).ToString("0.00") + " m");
            Plugin.Avisar(BenchQueryRule.Refused(result, UnityEngine.Time.unscaledTime,
                receivedItem, distance)
                ? "The construction bench is only allowed on the spawn island."
                : "Waiting for the server to confirm the area.");
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost", new Type[] { typeof(bool) })]
    static class GhostBenchArea
    {
        // Runs after the game's own ghost update has set the status, so marking it invalid
        // overrides that update for the local player only.
        static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
                LocalBenchPermission.Ghost(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece", new Type[] { typeof(Piece) })]
    static class CheckBenchArea
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            if (__instance != Player.m_localPlayer ||
                !BuildBench.Model(piece) || LocalBenchPermission.Can(__instance))
                return true;
            __result = false;
            return false;
        }
    }

    internal static class Piles
    {
        internal static bool IsChest(Inventory iv)
        {
            // A null inventory is never the chest. Otherwise the match is on the exact inventory
            // name.
            return iv != null && iv.GetName() == BauDaObra.Nome;
        }
    }

    [HarmonyPatch]
    static class LoadPile
    {
        /// <summary>
        /// Finds an Inventory.AddItem overload that returns bool, takes int prefabHash first, and
        /// also has an int stack and a Vector2i pos. The parameter names must match because the
        /// Postfix binds to them by name.
        /// </summary>
        static System.Reflection.MethodBase Target()
        {
            foreach (System.Reflection.MethodInfo m in typeof(Inventory).GetMethods(
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic))
            {
                if (m.Name != "AddItem" || m.ReturnType != typeof(bool)) continue;
                System.Reflection.ParameterInfo[] pr = m.GetParameters();
                if (pr.Length == 0 || pr[0].ParameterType != typeof(int) ||
                    pr[0].Name != "prefabHash") continue;
                bool stack = false, pos = false;
                foreach (System.Reflection.ParameterInfo p in pr)
                {
                    if (p.Name == "stack" && p.ParameterType == typeof(int)) stack = true;
                    if (p.Name == "pos" && p.ParameterType == typeof(Vector2i)) pos = true;
                }
                if (stack && pos) return m;
            }
            return null;
        }
        /// <summary>
        /// When no overload matches, Prepare returns false and Harmony skips this patch instead of
        /// failing.
        /// </summary>
        static bool Prepare() { return Target() != null; }
        static System.Reflection.MethodBase TargetMethod() { return Target(); }
        /// <summary>
        /// Only after a successful add to the named chest: a stackable item at pos is raised to at
        /// least the requested stack. For example, a requested stack of 50 lifts 30 to 50 but
        /// leaves 60 as it is.
        /// </summary>
        static void Postfix(Inventory __instance, int stack, Vector2i pos, bool __result)
        {
            if (!__result ||
                __instance.GetName() != BauDaObra.Nome)
                return;
            ItemDrop.ItemData it = __instance.GetItemAt(pos.x, pos.y);
            if (it == null || it.m_shared.m_maxStackSize <= 1) return;
            if (it.m_stack < stack) it.m_stack = stack;
        }
    }

    internal static class PileTakeAll
    {
        /// <summary>
        /// Looked up by name alone, so whichever Changed overload AccessTools finds is the one that
        /// gets invoked.
        /// </summary>
        static readonly System.Reflection.MethodInfo mChanged = AccessTools.Method(
            typeof(Inventory), "Changed", null, null);
        internal static void Changed(Inventory iv)
        {
            if (mChanged == null) return;
            System.Reflection.ParameterInfo[] prs = mChanged.GetParameters();
            // Each argument is built from the signature: an optional parameter gets its default, a
            // bool gets true, and anything else gets null.
            object[] arg = new object[prs.Length];
            for (int i = 0; i < prs.Length; i++)
                arg[i] = prs[i].IsOptional ? prs[i].DefaultValue :
                    prs[i].ParameterType == typeof(bool) ? true : null;
            mChanged.Invoke(iv, arg);
        }
    }

    // =====================================================================
    //  MATERIAIS: qualquer pilha de uma receita do jogo, em pedido.
    // =====================================================================
    internal static class MaterialPiles
    {
        /// <summary>
        /// Prefab names of the pile pieces. Membership is checked on Utils.GetPrefabName of the
        /// piece's object.
        /// </summary>
        static readonly HashSet<string> names = new HashSet<string>(new string[]
        {
            "bar_ancientmetal_stack", "bar_blackmetal_stack", "bar_bronze_stack",
            "bar_copper_stack", "bar_flametal_stack", "bar_gold_stack", "bar_iron_stack",
            "bar_silver_stack", "bar_tin_stack", "blackmarble_pile", "blackwood_stack",
            "bone_stack", "coal_pile", "flint_pile", "grausten_pile", "obsidian_pile",
            "skull_pile", "stone_pile", "treasure_pile", "treasure_stack",
            "wood_core_stack", "wood_fine_stack", "wood_frost_stack", "wood_stack",
            "wood_yggdrasil_stack"
        });
        internal static bool IsPile(Piece p)
        {
            return p != null && names.Contains(Utils.GetPrefabName(p.gameObject));
        }
        /// <summary>
        /// A pile counts only if it has exactly one requirement, that requirement is recoverable,
        /// it names an item, and it needs more than one unit. Anything else returns null, and Near
        /// and Model skip it.
        /// </summary>
        internal static Piece.Requirement Recipe(Piece p)
        {
            if (p == null || !names.Contains(Utils.GetPrefabName(p.gameObject))) return null;
            if (p.m_resources == null || p.m_resources.Length != 1) return null;
            Piece.Requirement need = p.m_resources[0];
            if (need == null || !need.m_recover || need.m_resItem == null ||
                need.m_amount <= 1)
                return null;
            return need;
        }
        /// <summary>
        /// Keeps piles that have a recipe, were placed by a player, pass Owner.Chest and
        /// Owner.Access, can be removed, sit under no Rigidbody, and have a valid ZNetView. Results
        /// are sorted nearest first. With no local player the list is empty.
        /// </summary>
        internal static List<Piece> Near(UnityEngine.Vector3 center, float radius)
        {
            List<Piece> all = new List<Piece>();
            List<Piece> list = new List<Piece>();
            Player local = Player.m_localPlayer;
            if (local == null) return list;
            Piece.GetAllPiecesInRadius(center, radius, all);
            foreach (Piece p in all)
            {
                if (Recipe(p) == null || !p.IsPlacedByPlayer() || !Owner.Chest(p) ||
                    !p.m_canBeRemoved ||
                    p.GetComponentInParent<UnityEngine.Rigidbody>() != null ||
                    !Owner.Access(p.transform.position, 0f, false, false))
                    continue;
                ZNetView nv = p.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) list.Add(p);
            }
            list.Sort(delegate(Piece a, Piece b)
            {
                float da = (a.transform.position - center).sqrMagnitude;
                return da.CompareTo((b.transform.position -
                    center).sqrMagnitude);
            });
            return list;
        }

        /// <summary>
        /// A peça da receita original cuja pilha cabia, com o requisito deste
        /// mundo pelo nome estável do item.
        /// </summary>
        internal static Piece Model(string resource, int maximum = int.MaxValue)
        {
            // Among the pile prefabs, keeps those whose requirement item has the shared name
            // resource, needs no more than maximum units, passes Gate.PermitirPeca, and is known
            // to the local player. The largest amount wins. For example, candidates needing 20 and
            // 50 with maximum 30 return the 20 pile. On equal amounts, the first one in set
            // enumeration stays.
            if (ZNetScene.instance == null) return null;
            Piece best = null;
            foreach (string name in names)
            {
                UnityEngine.GameObject go = ZNetScene.instance.GetPrefab(name);
                Piece p = go != null ? go.GetComponent<Piece>() : null;
                Piece.Requirement need = Recipe(p);
                string why;
                if (need == null || need.m_amount > maximum ||
                    need.m_resItem.m_itemData.m_shared.m_name != resource ||
                    !Gate.PermitirPeca(p, out why) ||
                    Player.m_localPlayer == null ||
                    !Player.m_localPlayer.HaveRequirements(p,
                        Player.RequirementMode.IsKnown))
                    continue;
                if (best == null || need.m_amount > Recipe(best).m_amount)
                    best = p;
            }
            return best;
        }
    }

    // =====================================================================
    //  PINOS: as obras do operário no mapa.
    // =====================================================================
    internal static class BuildPins
    {
        /// <summary>
        /// m_allStations is static, so it is read with a null instance. m_pins is the minimap's own
        /// pin list.
        /// </summary>
        static readonly FieldInfo stations = AccessTools.Field(typeof(CraftingStation),
            "m_allStations");
        static readonly FieldInfo pins = AccessTools.Field(typeof(Minimap), "m_pins");
        static float next;
        /// <summary>
        /// Only the ZDO values "montar" and "desmontar" produce a pin label. Any other value gives
        /// null, and then no pin is added or removed.
        /// </summary>
        static string Name(Piece p)
        {
            ZNetView nv = p != null ? p.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return null;
            string k = nv.GetZDO().GetString("architect_pedido_tipo", "");
            if (k == "montar") return "Architect: Construction";
            if (k == "desmontar") return "Architect: Dismantling";
            return null;
        }
        /// <summary>
        /// Only for active pieces created by the local player whose health is above zero. It
        /// returns true if a pin already exists or one is added. An existing pin counts when it has
        /// owner 0, the same label, and lies within 0.5 m (0.25 squared).
        /// </summary>
        internal static bool Register(Piece p)
        {
            Player me = Player.m_localPlayer;
            string name = Name(p);
            if (me == null || p == null || p.GetCreator() != me.GetPlayerID() ||
                name == null || Minimap.instance == null ||
                !p.gameObject.activeInHierarchy)
                return false;
            WearNTear wnt = p.GetComponent<WearNTear>();
            if (wnt != null && wnt.GetHealthPercentage() <= 0f) return false;
            List<Minimap.PinData> list = pins.GetValue(Minimap.instance) as
                List<Minimap.PinData>;
            if (list != null)
                foreach (Minimap.PinData pin in list)
                    if (pin.m_ownerID == 0 && pin.m_name == name &&
                        (pin.m_pos - p.transform.position).sqrMagnitude < 0.25f)
                        return true;
            Minimap.instance.AddPin(p.transform.position, Minimap.PinType.Icon3, name,
                true, false, 0L, default(Splatform.PlatformUserID));
            return true;
        }
        internal static void Remove(Piece p)
        {
            Player me = Player.m_localPlayer;
            string name = Name(p);
            if (me == null || p == null || p.GetCreator() != me.GetPlayerID() ||
                name == null || Minimap.instance == null)
                return;
            List<Minimap.PinData> list = pins.GetValue(Minimap.instance) as
                List<Minimap.PinData>;
            if (list == null) return;
            // Iterates over a copy because RemovePin changes the minimap's list during the loop.
            foreach (Minimap.PinData pin in new List<Minimap.PinData>(list))
                if (pin.m_ownerID == 0 && pin.m_name == name &&
                    (pin.m_pos - p.transform.position).sqrMagnitude < 0.25f)
                    Minimap.instance.RemovePin(pin);
        }
        /// <summary>
        /// Scans at most every 2 s and only registers pins for workbenches; pins are removed only
        /// through Remove.
        /// </summary>
        internal static void Update()
        {
            if (UnityEngine.Time.unscaledTime < next || Minimap.instance == null ||
                Player.m_localPlayer == null)
                return;
            next = UnityEngine.Time.unscaledTime + 2f;
            List<CraftingStation> all = stations.GetValue(null) as List<CraftingStation>;
            if (all == null) return;
            foreach (CraftingStation st in all)
                if (st != null && st.m_name == "$piece_workbench")
                    Register(st.GetComponent<Piece>());
        }
    }
}
