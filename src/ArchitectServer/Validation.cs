/*
 * Checks build and dismantle requests from clients on the server and answers each one with an
 * allow or refuse reply. Build and DismantleJob both start with Common, which limits size, hashes
 * the raw package, reads the identifier, checks area permission and rate-limits the sender through
 * the shared lastItems queues. Each then reads the rest of the package in a fixed order and
 * refuses it if any bytes remain. Build also checks piece names against the hammer catalog and
 * against RecipeGate through Prepare and AllowPiece. Both check demolition targets with Owner and
 * Confirmed, then test every collected point against the areas with Rules.Fits. Any exception's
 * message becomes the refusal reason passed to Responder.
 */
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections.Generic;
using BraleRex;

namespace ArchitectServer
{
    static class Validation
    {
        /// <summary>
        /// Upper bound for both the placed-piece count and the demolition count in one request.
        /// </summary>
        const int MaxPieces = 20000;
        /// <summary>
        /// Reflection handles into RecipeGate, cached together with the assembly they came from and
        /// resolved again only when that assembly changes.
        /// </summary>
        static System.Reflection.MethodInfo lockPiece;
        static System.Reflection.MethodInfo enabled;
        static System.Reflection.FieldInfo isReady;
        static System.Reflection.Assembly assembly;
        /// <summary>
        /// Per sender, the Time.time of each counted validation attempt; Common drops entries older
        /// than 3 seconds.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<long, System.Collections.Generic.Queue<float>> lastItems =
            new System.Collections.Generic.Dictionary<long, System.Collections.Generic.Queue<float>>();
        /// <summary>
        /// True only when no component is NaN or positive or negative infinity.
        /// </summary>
        static bool Finite(Vector3 v) { return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z); }
        /// <summary>
        /// Hashes the whole package before anything is read, so the reply can carry a fingerprint
        /// of the exact request.
        /// </summary>
        static string Hash(ZPackage p) { return Plugin.Hash(Convert.ToBase64String(p.GetArray())); }

        /// <summary>
        /// Returns true with a null reason when RecipeGate is not installed, and clears the cached
        /// handles. It returns false when the plugin is present but has no instance, lacks a
        /// member, is switched off or is not ready. The default reason covers the loading cases.
        /// </summary>
        static bool Prepare(out string reason)
        {
            reason = "RecipeGate unavailable or still loading";
            try
            {
                BepInEx.PluginInfo found;
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("aldarix.recipegate", out found))
                { assembly = null; lockPiece = null; enabled = null; isReady = null; reason = null; return true; }
                if (found.Instance == null) return false;
                System.Reflection.Assembly loaded = found.Instance.GetType().Assembly;
                // Resolves members only once per loaded assembly, trying the first set of names
                // and then the alternate names for any member still missing.
                if (assembly != loaded)
                {
                    assembly = loaded;
                    // Passing true makes GetType throw if the plugin type is absent; the catch
                    // below turns that into a "failed to query" reason.
                    Type p = loaded.GetType("RecipeGate.RecipeGatePlugin", true);
                    Type g = loaded.GetType("RecipeGate.Gate", false);
                    Type m = loaded.GetType("RecipeGate.PolicyMap", false);
                    lockPiece = g == null ? null : AccessTools.Method(g, "IsPieceLocked", new Type[] { typeof(Piece) });
                    enabled = AccessTools.Method(p, "IsOn");
                    isReady = m == null ? null : AccessTools.Field(m, "Ready");
                    if (lockPiece == null) { g = loaded.GetType("RecipeGate.Trava", false); if (g != null) lockPiece = AccessTools.Method(g, "TrancadaPeca", new Type[] { typeof(Piece) }); }
                    if (enabled == null) enabled = AccessTools.Method(p, "Ligado");
                    if (isReady == null) { m = loaded.GetType("RecipeGate.Mapa", false); if (m != null) isReady = AccessTools.Field(m, "Pronto"); }
                    // The warning fires only while members are being resolved, but the check below
                    // still refuses every later call.
                    if (lockPiece == null || enabled == null || isReady == null)
                        Plugin.Log.LogWarning("RecipeGate: expected members not found; builds stay blocked.");
                }
                if (lockPiece == null || enabled == null || isReady == null) return false;
                if (!(bool)enabled.Invoke(null, null)) { reason = "RecipeGate must be active to authorize the build"; return false; }
                if (!(bool)isReady.GetValue(null)) return false;
                reason = null; return true;
            }
            catch (Exception ex) { reason = "failed to query RecipeGate: " + ex.GetBaseException().Message; return false; }
        }
        /// <summary>
        /// Calls Prepare first, so lockPiece matches the current assembly. When RecipeGate is
        /// absent, lockPiece is null and only the enabled flag and the recipe are checked.
        /// </summary>
        static bool AllowPiece(Piece p, out string reason)
        {
            if (!Prepare(out reason)) return false;
            try
            {
                if (p == null || !p.m_enabled) { reason = "piece missing or disabled"; return false; }
                if (lockPiece != null && (bool)lockPiece.Invoke(null, new object[] { p }))
                { reason = "RecipeGate blocks " + p.gameObject.name; return false; }
                if (p.m_resources == null) { reason = "material recipe missing"; return false; }
                // A requirement with amount 0 may lack an item. A negative amount, or a positive
                // amount with no item, refuses the piece.
                foreach (Piece.Requirement c in p.m_resources)
                {
                    if (c.m_amount < 0) { reason = "invalid material cost"; return false; }
                    if (c.m_amount > 0 && c.m_resItem == null) { reason = "unknown material"; return false; }
                }
                reason = null; return true;
            }
            catch (Exception ex) { reason = "RecipeGate did not confirm permission: " + ex.GetBaseException().Message; return false; }
        }
        /// <summary>
        /// Collects the prefab names from the build-piece table of every item in ObjectDB, compared
        /// case-sensitively. It throws when the catalog is not loaded, which refuses the build.
        /// </summary>
        static System.Collections.Generic.HashSet<string> HammerPieces()
        {
            if (ObjectDB.instance == null) throw new Exception("recipe catalog not loaded");
            System.Collections.Generic.HashSet<string> set = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop d = item == null ? null : item.GetComponent<ItemDrop>();
                if (d == null || d.m_itemData.m_shared.m_buildPieces == null) continue;
                foreach (GameObject prefab in d.m_itemData.m_shared.m_buildPieces.m_pieces)
                    if (prefab != null) set.Add(prefab.name);
            }
            return set;
        }
        /// <summary>
        /// On a listen server, the host's own session maps to the local player. Other senders
        /// resolve through their peer's character ZDO. A result of 0 means unknown, and callers
        /// refuse on it.
        /// </summary>
        static long Owner(long sender)
        {
            if (ZNet.instance != null && !ZNet.instance.IsDedicated() && sender == ZDOMan.GetSessionID())
                return Player.m_localPlayer == null ? 0L : Player.m_localPlayer.GetPlayerID();
            ZNetPeer peer = ZNet.instance == null ? null : ZNet.instance.GetPeer(sender);
            if (peer == null || peer.m_characterID.IsNone()) return 0L;
            ZDO z = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            return z == null ? 0L : z.GetLong(ZDOVars.s_playerID, 0L);
        }
        /// <summary>
        /// Expects "user:id", for example "123456:42", which gives ZDOID(123456, 42). It returns
        /// null for a uid already seen in this request, bad syntax, an unknown ZDO, a prefab
        /// without Piece, or a piece that cannot be removed.
        /// </summary>
        static ZDO Confirmed(string uid, System.Collections.Generic.HashSet<string> seenItems, out Piece pc)
        {
            pc = null;
            string[] parts = uid.Split(':');
            long user;
            uint id;
            if (!seenItems.Add(uid) || parts.Length != 2 || !long.TryParse(parts[0], out user) || !uint.TryParse(parts[1], out id))
                return null;
            ZDO z = ZDOMan.instance.GetZDO(new ZDOID(user, id));
            GameObject prefab = z == null ? null : ZNetScene.instance.GetPrefab(z.GetPrefab());
            pc = prefab == null ? null : prefab.GetComponent<Piece>();
            return pc != null && pc.m_canBeRemoved ? z : null;
        }
        /// <summary>
        /// Pieces without a Container always pass. A non-zero in-use flag refuses. Otherwise the
        /// stored items are loaded into an inventory sized like the prefab's container, and the
        /// piece passes only if that inventory is empty.
        /// </summary>
        static bool EmptyChest(ZDO z, Piece model)
        {
            Container model_container = model.GetComponentInChildren<Container>();
            if (model_container == null) return true;
            if (z.GetInt(ZDOVars.s_inUse, 0) != 0) return false;
            string items = z.GetString(ZDOVars.s_items, "");
            if (items.Length == 0) return true;
            Inventory inv = new Inventory("", null, model_container.m_width, model_container.m_height);
            inv.Load(new ZPackage(items));
            return inv.NrOfItems() == 0;
        }
        /// <summary>
        /// Order matters: size limit (4 MiB), hash, 32-character id, area permission, then rate
        /// limit. Only requests that get past permission are enqueued. With attempts at 0, 1, 2 and
        /// 2.5 s, one at 2.9 s is refused, but one at 3.0 s passes because the first entry has
        /// expired.
        /// </summary>
        static void Common(long sender, ZPackage p, out string hash, out string id, out System.Collections.Generic.List<Area> areas)
        {
            if (p.GetArray().Length > 4194304) throw new Exception("request too large");
            hash = Hash(p); id = p.ReadString(); if (id.Length != 32) throw new Exception("invalid identifier");
            string why;
            if (!Net.Can(sender, out why, out areas)) throw new Exception(why);
            System.Collections.Generic.Queue<float> q;
            if (!lastItems.TryGetValue(sender, out q)) lastItems[sender] = q = new System.Collections.Generic.Queue<float>();
            while (q.Count > 0 && Time.time - q.Peek() >= 3f) q.Dequeue();
            if (q.Count >= 4) throw new Exception("wait before validating again");
            q.Enqueue(Time.time);
        }
        /// <summary>
        /// The reply package holds only id, hash and ok; the reason goes to the log alone.
        /// </summary>
        static void Responder(long sender, bool build, string id, string hash, bool ok, string reason)
        {
            ZPackage r = new ZPackage(); r.Write(id); r.Write(hash); r.Write(ok);
            Net.Responder(sender, build, r); string who; string server; bool admin; Net.Who(sender, out who, out server, out admin);
            Plugin.Log.LogInfo((build ? "obra" : "dismantle") + " of " + who + ": " + (ok ? "allowed" : "refused") + " — " + reason);
        }
        /// <summary>
        /// Layout after the id: int n, then n entries of name, position and rotation, then int m,
        /// then m demolition uids.
        /// </summary>
        internal static void Build(long sender, ZPackage p)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // The defaults let a failure inside Common still answer, with an empty id and hash.
            string id = ""; string hash = ""; string why = "invalid request"; bool ok = false;
            try
            {
                List<Area> areas; Common(sender, p, out hash, out id, out areas);
                if (!Plugin.Assemble.Value) throw new Exception("Build turned off on the server");
                if (!Prepare(out why)) throw new Exception(why);
                System.Collections.Generic.HashSet<string> allowed = HammerPieces();
                int n = p.ReadInt(); if (n < 1 || n > MaxPieces) throw new Exception("invalid number of pieces");
                System.Collections.Generic.HashSet<string> seen = new System.Collections.Generic.HashSet<string>();
                List<Vector3> points = new List<Vector3>();
                for (int i = 0; i < n; i++)
                {
                    string name = p.ReadString(); Vector3 pos = p.ReadVector3(); Quaternion rot = p.ReadQuaternion();
                    // The squared norm of a unit quaternion is 1. A tolerance of 0.02 accepts
                    // 1.015 and refuses 0.97.
                    float qn = rot.x * rot.x + rot.y * rot.y + rot.z * rot.z + rot.w * rot.w;
                    if (name.Length > 128 || !Finite(pos) || Mathf.Abs(pos.x) > 30000f || Mathf.Abs(pos.z) > 30000f || Mathf.Abs(pos.y) > 10000f || float.IsNaN(qn) || float.IsInfinity(qn) || Mathf.Abs(qn - 1f) > .02f) throw new Exception("invalid transform");
                    // Names starting with "Architect_" are refused even when the catalog contains
                    // them.
                    if (!allowed.Contains(name) || name.StartsWith("Architect_", StringComparison.OrdinalIgnoreCase)) throw new Exception("piece outside the catalog: " + name);
                    points.Add(pos);
                    // AllowPiece runs once per distinct name, and a request may contain at most
                    // 1024 distinct names.
                    if (seen.Add(name))
                    {
                        if (seen.Count > 1024) throw new Exception("catalog exceeded");
                        GameObject g = ZNetScene.instance.GetPrefab(name); Piece pc = g == null ? null : g.GetComponent<Piece>();
                        if (!AllowPiece(pc, out why)) throw new Exception(why);
                    }
                }
                int m = p.ReadInt();
                if (m < 0 || m > MaxPieces) throw new Exception("invalid demolition list");
                if (m > 0)
                {
                    System.Collections.Generic.HashSet<string> demolished = new System.Collections.Generic.HashSet<string>(); long owner = Owner(sender); if (owner == 0) throw new Exception("server did not identify the player: demolition refused"); bool admin = Net.IsAdmin(sender);
                    for (int i = 0; i < m; i++)
                    {
                        Piece pc; ZDO z = Confirmed(p.ReadString(), demolished, out pc);
                        if (z == null) throw new Exception("demolition not confirmed by the server");
                        // Allows the sender's own pieces, or any piece with a known creator for an
                        // admin. Creator 0 can match only owner 0, which was already refused.
                        if (!BuildAdmin(z.GetLong(ZDOVars.s_creator, 0L), owner, admin)) throw new Exception("piece from another player in the area: demolition refused");
                        if (!EmptyChest(z, pc)) throw new Exception("chest with contents or in use: demolition refused");
                        points.Add(z.GetPosition());
                    }
                }
                // Every byte must have been consumed by the reads above.
                if (p.GetPos() != p.Size()) throw new Exception("extra content not allowed in the request");
                // The points include both the new positions and the positions of demolished
                // pieces, checked with margin 0.
                if (!Rules.Fits(areas, points, 0f, out why)) throw new Exception(why);
                ok = true; why = "server authorized all pieces";
            }
            catch (Exception ex) { why = ex.GetBaseException().Message; }
            // Runs on both success and failure, so every server-side request gets an answer.
            Responder(sender, true, id, hash, ok, why);
        }
        static bool BuildAdmin(long creator, long owner, bool admin)
        {
            return creator == owner || admin && creator != 0;
        }
        /// <summary>
        /// Applies the same ownership rule as BuildAdmin.
        /// </summary>
        static bool FromHouse(long creator, long owner, bool admin, ref long target)
        {
            return creator == owner || admin && creator != 0;
        }
        /// <summary>
        /// Layout after the id: centre vector, radius, int n, then n uids.
        /// </summary>
        internal static void DismantleJob(long sender, ZPackage p)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string id = ""; string hash = ""; string why = "invalid request"; bool ok = false;
            try
            {
                List<Area> areas; Common(sender, p, out hash, out id, out areas);
                if (!Plugin.Dismantle.Value) throw new Exception("Dismantle turned off on the server");
                Vector3 center = p.ReadVector3(); float r = p.ReadSingle();
                if (!Finite(center) || !DismantleRadiusRule.Valid(center.x, center.z, r)) throw new Exception("invalid circle");
                int n = p.ReadInt(); if (n < 0 || n > MaxPieces) throw new Exception("invalid piece list");
                List<Vector3> points = new List<Vector3>();
                // Sixteen points on the circle, every 22.5 degrees, so the whole outline must fit
                // the areas. For example, i = 4 gives an angle of π/2 and the point centre + (0,
                // 0, r).
                for (int i = 0; i < 16; i++) { float a = i * Mathf.PI * 2f / 16f; points.Add(center + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r)); }
                if (n > 0)
                {
                    System.Collections.Generic.HashSet<string> demolished = new System.Collections.Generic.HashSet<string>(); long owner = Owner(sender); if (owner == 0) throw new Exception("server did not identify the player: dismantle refused"); bool admin = Net.IsAdmin(sender); long settlement = 0;
                    for (int i = 0; i < n; i++)
                    {
                        Piece pc; ZDO z = Confirmed(p.ReadString(), demolished, out pc);
                        if (z == null) throw new Exception("dismantle not confirmed by the server");
                        if (!FromHouse(z.GetLong(ZDOVars.s_creator, 0L), owner, admin, ref settlement)) throw new Exception("piece from another player in the circle: dismantle refused");
                        points.Add(z.GetPosition());
                    }
                }
                // As in Build, any trailing bytes refuse the request.
                if (p.GetPos() != p.Size()) throw new Exception("extra content not allowed in the request");
                if (!Rules.Fits(areas, points, 0f, out why)) throw new Exception(why);
                ok = true; why = "server authorized the dismantle";
            }
            catch (Exception ex) { why = ex.GetBaseException().Message; }
            Responder(sender, false, id, hash, ok, why);
        }
    }
}
