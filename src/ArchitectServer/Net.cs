/*
 * Server-side gate for the Architect commands. EnsureRecord, run every tick by Plugin.Update,
 * hooks the handlers onto the current routed RPC instance. Incoming calls identify the sender with
 * Who. Can combines the Allowed list, the Admins list and the parsed Areas from Rules into a yes
 * or no with a reason. State packs that verdict together with the client settings. Rules.Read
 * rebuilds the shared List and WithError from the Areas setting, and Fits and Area.Inside check
 * build points against them.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using System.Collections.Generic;

namespace ArchitectServer
{
    // Communication protocol: one version for all, over routed RPC.
    internal static class Net
    {
        /// <summary>
        /// Written first in every state package so the client can compare versions before reading
        /// the remaining fields.
        /// </summary>
        internal const int Protocol = 3;
        const string RpcAsks = "Architect_Pede_v3";            // client -> server
        const string RpcState = "Architect_Estado_v3";          // server -> client (state+capabilities)
        const string RpcRecord = "Architect_Registro_v3";       // client -> server (log of planned/executed)
        const string RpcBuild = "Architect_ValidarObra_v2";     // client -> server: validate a build
        const string RpcBuildOk = "Architect_ObraValidada_v2";  // server -> client: answer
        const string RpcDismantle = "Architect_ValidarDesmonte_v1";
        const string RpcDismantleOk = "Architect_DesmonteValidado_v1";

        /// <summary>
        /// Every name EnsureRecord registers. Unregister removes only these, so a handler
        /// registered without being listed here would survive an instance change.
        /// </summary>
        static readonly string[] names = {
            RpcAsks, RpcRecord, RpcBuild, RpcDismantle,
            "Architect_ValidarResetTerreno_v1", BenchArea.RpcArea
        };

        /// <summary>
        /// Last Time.time at which a refusal was logged for each sender id. This keeps the warning
        /// to one per sender every 300 seconds.
        /// </summary>
        static readonly Dictionary<long, float> loggedRefusal = new Dictionary<long, float>();

        // ZRoutedRpc has no Unregister: the registrations are removed manually from
        // m_functions whenever the instance changes (one per server run).
        static ZRoutedRpc recordedAt;
        /// <summary>
        /// Reflection handle to the routed RPC's private handler table. If it cannot be found,
        /// Unregister removes nothing but still resets recordedAt.
        /// </summary>
        static readonly FieldInfo fFunctions = AccessTools.Field(typeof(ZRoutedRpc), "m_functions");

        /// <summary>
        /// Works on whatever instance is current, not on recordedAt. This clears these names before
        /// EnsureRecord registers them again, and forgets the terrain-reset throttle.
        /// </summary>
        internal static void Unregister()
        {
            var old = ZRoutedRpc.instance;
            var d = old != null && fFunctions != null ? fFunctions.GetValue(old) as System.Collections.IDictionary : null;
            // The table is keyed by each name's stable hash, so the same hash is computed here to
            // remove the entry.
            if (d != null) foreach (var n in names) d.Remove(n.GetStableHashCode());
            recordedAt = null;
            TerrainResetRequest.Clear();
        }

        /// <summary>
        /// Called every tick; it returns at once while the instance is unchanged. It only registers
        /// on a server, and once per new instance.
        /// </summary>
        internal static void EnsureRecord()
        {
            var current = ZRoutedRpc.instance;
            if (current == null || current == recordedAt)
                return;
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            // Unregister sets recordedAt to null, so recordedAt must be assigned after it.
            Unregister();
            recordedAt = current;
            current.Register(RpcAsks, new Action<long>(RPC_Asks));
            current.Register<string>(RpcRecord, new Action<long, string>(RPC_Record));
            current.Register<ZPackage>(RpcBuild, new Action<long, ZPackage>(Validation.Build));
            current.Register<ZPackage>(RpcDismantle, new Action<long, ZPackage>(Validation.DismantleJob));
            current.Register<ZPackage>("Architect_ValidarResetTerreno_v1", new Action<long, ZPackage>(TerrainResetRequest.Receive));
            current.Register<ZPackage>(BenchArea.RpcArea, new Action<long, ZPackage>(BenchArea.Receive));
        }

        // Who sent it: name + stable id (Steam64 or Steam_xxx) + whether it is the host
        // of a local game (the sender is then the own session id).
        internal static void Who(long sender, out string name, out string id, out bool host)
        {
            name = ""; id = "";
            // The host of a non-dedicated game is recognised when the sender equals its own
            // session id.
            host = ZNet.instance != null && !ZNet.instance.IsDedicated() && sender == ZDOMan.GetSessionID();
            if (host)
            {
                // The host's id stays empty. Enabled and FromPlayer short-circuit on host, but
                // Admin can only match the host by character name.
                name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
                return;
            }
            var peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            if (peer == null) return;
            name = peer.m_playerName ?? "";
            // GetHostName may throw; a failure is treated as having no id.
            try { id = peer.m_socket != null ? peer.m_socket.GetHostName() ?? "" : ""; }
            catch { id = ""; }
            // Only remote peers with a known connection reach the registry.
            PlayerRegistry.Observe(name, id);
        }

        // This player's blueprint permission: the enable, the areas where they may
        // act, and, if none, the reason why.
        internal static bool Can(long sender, out string reason, out List<Area> areas)
        {
            string name, id; bool host;
            Who(sender, out name, out id, out host);
            // Areas are computed before any refusal, so the out list is always filled even when
            // the result is false.
            areas = Rules.FromPlayer(host, name, id);
            reason = "";
            // Checks run in this order: the global switch, the Allowed list, area config errors,
            // then area membership. The first failing check supplies the reason.
            if (!Plugin.IsActive.Value) { reason = "turned off on the server"; return false; }
            if (!Rules.Enabled(host, name, id))
            {
                reason = "you are not on the server's enabled list";
                float last;
                // Example: refused at 100 s and again at 250 s logs only the first time; a retry
                // at 401 s logs again.
                if (!loggedRefusal.TryGetValue(sender, out last) || Time.time - last > 300f)
                {
                    loggedRefusal[sender] = Time.time;
                    Plugin.Log.LogWarning("refused (not on the Habilitados list): " + name + (id.Length > 0 ? " (" + id + ")" : ""));
                }
                return false;
            }
            // A single bad Areas item blocks even allowed players, because Rules.Read keeps the
            // remaining items but sets WithError.
            if (Rules.WithError) { reason = "Areas with error in the server cfg"; return false; }
            // An empty area list means no limit; with a list, the player needs at least one
            if (Rules.List.Count > 0 && areas.Count == 0) { reason = "no area allowed for you"; return false; }
            return true;
        }

        // Sends the server settings and what this player may do.
        static ZPackage State(long sender)
        {
            string reason;
            List<Area> areas;
            var on = Can(sender, out reason, out areas);
            var p = new ZPackage();
            p.Write(Protocol);
            p.Write(on);
            // Build, Dismantle and admin are sent as false whenever the player is refused,
            // whatever the settings say.
            p.Write(on && Plugin.Assemble.Value);
            p.Write(on && Plugin.Dismantle.Value);
            p.Write(Plugin.IncludeLegacyFolders.Value);
            p.Write(Plugin.Tolerance.Value);
            p.Write(Plugin.MaxHeight.Value);
            p.Write(Plugin.ChestRadius.Value);
            p.Write(Plugin.GhostMax.Value);
            p.Write(Plugin.PiecesPerFrame.Value);
            p.Write(Plugin.BuildSpeed.Value);
            p.Write(on && IsAdmin(sender));
            // Last field: sent only if the client knows it
            // (an old client stops reading before it)
            if (BenchArea.ClientKnowsArea())
                p.Write(Plugin.BenchOnlySpawnIsland.Value);
            return p;
        }

        /// <summary>
        /// Checks only the Admins list. Callers that need an enabled admin must also call Can, as
        /// TerrainResetRequest does.
        /// </summary>
        internal static bool IsAdmin(long sender)
        {
            string name, id; bool host;
            Who(sender, out name, out id, out host);
            return Rules.Admin(name, id);
        }

        /// <summary>
        /// Answers only the asking peer, with the state computed for that peer.
        /// </summary>
        static void RPC_Asks(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcState, State(sender));
        }

        // Client log: who planned what and who placed what, for server auditing.
        static void RPC_Record(long sender, string o)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string name, id; bool host;
            Who(sender, out name, out id, out host);
            // The text is cut to 500 characters and a null message logs as empty. The line is
            // prefixed with the sender's name and, if known, the id.
            Plugin.Log.LogInfo("[" + name + (id.Length > 0 ? " " + id : "") + "] " + (o == null ? "" : o.Length > 500 ? o.Substring(0, 500) : o));
        }

        /// <summary>
        /// Sends the verdict to the build or dismantle reply name. Nothing is sent if the routed
        /// RPC instance is gone.
        /// </summary>
        internal static void Responder(long sender, bool build, ZPackage p)
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, build ? RpcBuildOk : RpcDismantleOk, p);
        }
    }

    internal static class DismantleRadiusRule
    {
        static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Also demands that the circle's edges stay finite. For example, x = 3e38 with radius =
        /// 1e38 gives x + radius = infinity, so the request is rejected.
        /// </summary>
        internal static bool Valid(float x, float z, float radius)
        {
            return IsFinite(x) && IsFinite(z) && IsFinite(radius) &&
                radius > 0f && IsFinite(x + radius) && IsFinite(x - radius) &&
                IsFinite(z + radius) && IsFinite(z - radius);
        }
    }

    // One area: a circle on the horizontal plane (ignores height).
    internal class Area
    {
        internal string Name;
        internal float X, Z, Radius;
        // If empty, anyone with permission can use it; otherwise, only the listed ones.
        internal List<string> Players = new List<string>();

        /// <summary>
        /// The margin shrinks the usable radius. With centre (0,0) and radius 10, the point (6,?,8)
        /// is at distance 10: it fits with margin 0 and fails with margin 1, since 11 &gt; 10.
        /// </summary>
        internal bool Inside(Vector3 p, float margin)
        {
            float dx = p.x - X, dz = p.z - Z;
            return Mathf.Sqrt(dx * dx + dz * dz) + margin <= Radius;
        }
    }

    // Parses and decides what is allowed: who, and where.
    internal static class Rules
    {
        // item = "Name@x,z,radius" (write those from the world map); ';' separates several.
        internal static List<Area> List = new List<Area>();
        // item with error: then nobody can build or dismantle
        internal static bool WithError;

        /// <summary>
        /// Builds a fresh list and assigns it only at the end. A bad item is logged and skipped,
        /// while the good items are still kept.
        /// </summary>
        internal static void Read()
        {
            var list = new List<Area>();
            bool erro = false;
            var raw = Plugin.Areas.Value ?? "";
            // Items may be separated by ';' or by line breaks.
            foreach (var item in raw.Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = item.Trim();
                if (t.Length == 0) continue;
                try
                {
                    // Name@x,z,radius[:player1,player2]
                    int at = t.IndexOf('@');
                    // Without '@', or with '@' first, the whole text is the value. The name then
                    // becomes "area N", counted among the items parsed so far.
                    string nome = at > 0 ? t.Substring(0, at).Trim() : "area " + (list.Count + 1);
                    string val = at > 0 ? t.Substring(at + 1) : t;
                    // the player list after ':' is split off before reading x,z,radius
                    string lista = "";
                    int dois = val.IndexOf(':');
                    // Anything after the first ':' is the player list, so it cannot disturb the
                    // three numbers.
                    if (dois >= 0) { lista = val.Substring(dois + 1); val = val.Substring(0, dois); }
                    var p = val.Split(',');
                    // Example: "Vila@120,5,-340,60" splits into 4 parts and gets the decimal-dot
                    // hint.
                    if (p.Length != 3) throw new Exception(p.Length < 3 ? "missing x, z and radius" : "too many numbers (use a dot as decimal: 120.5)");
                    var a = new Area();
                    a.Name = nome;
                    // Invariant culture makes '.' the decimal mark on every locale. A parse
                    // failure throws and lands in the catch below.
                    a.X = float.Parse(p[0].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                    a.Z = float.Parse(p[1].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                    a.Radius = float.Parse(p[2].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                    // radius zero or negative is treated as a typo and blocks everything
                    if (a.Radius <= 0f || float.IsNaN(a.Radius) || float.IsInfinity(a.Radius))
                        throw new Exception("radius must be greater than zero");
                    if (float.IsNaN(a.X) || float.IsNaN(a.Z) || float.IsInfinity(a.X) || float.IsInfinity(a.Z))
                        throw new Exception("invalid coordinate");
                    foreach (var n in lista.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        if (n.Trim().Length > 0) a.Players.Add(n.Trim());
                    list.Add(a);
                }
                catch (Exception e)
                {
                    erro = true;
                    Plugin.Log.LogError("Areas with error (\"" + t + "\"): " + e.Message + ", nobody builds or dismantles until fixed");
                }
            }
            List = list;
            WithError = erro;
        }

        /// <summary>
        /// One-line text used in the startup and reload logs.
        /// </summary>
        internal static string Summary()
        {
            string perm = !Plugin.IsActive.Value ? "OFF" :
                "on" + (Plugin.Assemble.Value ? "" : ", without Build") + (Plugin.Dismantle.Value ? "" : ", without Dismantle");
            return perm + "; " + (WithError ? "AREAS WITH ERROR: everything blocked" : List.Count == 0 ? "no area limit" : List.Count + " area(s)");
        }

        /// <summary>
        /// Lets "Steam_76561198..." and "76561198..." match each other in either position.
        /// </summary>
        static string NoPrefix(string s)
        {
            return s.StartsWith("Steam_", StringComparison.OrdinalIgnoreCase) ? s.Substring(6) : s;
        }

        // Does this players-list entry match the character or the Steam id? '*' matches everyone.
        static bool Bate(string entry, string name, string id)
        {
            string a = NoPrefix(entry.Trim());
            if (a == "*") return true;
            if (a.Length == 0) return false;
            if (id.Length > 0 && string.Equals(a, NoPrefix(id), StringComparison.OrdinalIgnoreCase)) return true;
            return name.Length > 0 && string.Equals(a, name, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool Admin(string name, string id)
        {
            foreach (var item in (Plugin.Admins.Value ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // '*' is skipped here, so a wildcard can grant use through Allowed but never admin
                // rights.
                if (NoPrefix(item.Trim()) == "*") continue;
                if (Bate(item, name, id)) return true;
            }
            return false;
        }

        internal static bool Enabled(bool host, string name, string id)
        {
            if (host) return true;
            foreach (var item in (Plugin.Allowed.Value ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                if (Bate(item, name, id)) return true;
            return false;
        }

        // The player's areas: those without a list, plus those that list him.
        internal static List<Area> FromPlayer(bool host, string name, string id)
        {
            var ok = new List<Area>();
            foreach (var a in List)
            {
                if (a.Players.Count == 0 || host) { ok.Add(a); continue; }
                foreach (var p in a.Players)
                    if (Bate(p, name, id)) { ok.Add(a); break; }
            }
            return ok;
        }

        // All points inside one of the player's areas, keeping the given margin.
        internal static bool Fits(List<Area> ofPlayer, List<Vector3> points, float margin, out string reason)
        {
            reason = null;
            if (WithError) { reason = "Areas with error in the server cfg"; return false; }
            if (List.Count == 0) return true;
            if (ofPlayer.Count == 0) { reason = "no area allowed for you"; return false; }
            foreach (var a in ofPlayer)
            {
                bool ok = true;
                foreach (var p in points) if (!a.Inside(p, margin)) { ok = false; break; }
                if (ok) return true;
            }
            reason = "outside the areas allowed by the server";
            return false;
        }
    }

}
