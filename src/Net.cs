/*
 * Decides whether this client may use building features and under which limits. In local play
 * everything is granted; otherwise the client asks the server over routed RPC. EnsureRecord,
 * called from Ask, Ping and Update, switches between local and remote state and registers the
 * state handler again whenever the RPC instance changes. RPC_State copies the reply into the
 * static flags and plugin settings and stamps When. AwaitingResponse and Released treat a reply as
 * valid for six seconds after When.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
    internal static class Net
    {
        internal static bool Local
        {
            get
            {
                return SessionRule.Autonomous(ZNet.instance != null,
                    ZNet.instance != null && ZNet.instance.IsServer(),
                    ZNet.instance != null && ZNet.instance.IsDedicated(),
                    Player.m_localPlayer != null,
                    ZNet.World != null);
            }
        }

        private static bool stateWasLocal;

        private static void LocalState()
        {
            // Settings are reset to these values only on entering local mode, so later calls keep
            // any changes. When is refreshed on every call so the freshness checks pass.
            if (!stateWasLocal) {
                Plugin.IncluirPlanBuild.Value = false;
                Plugin.Tolerancia.Value = 0.3f;
                Plugin.AlturaMaxima.Value = 8f;
                Plugin.RaioBau.Value = 20f;
                Plugin.FantasmaMax.Value = 2500;
                Plugin.PecasPorQuadro.Value = 20;
                Plugin.VelocidadeObra.Value = 30f;
            }
            stateWasLocal = true;
            IsActive = Responded = Assemble = Dismantle = Admin = true;
            Skip = false;
            When = Time.time;
        }

        internal static void Unregister()
        {
            ZRoutedRpc r = ZRoutedRpc.instance;
            // Reads the routed RPC's private handler table by reflection and removes the state
            // handler, keyed by the stable hash of its name. Clearing recordedAt makes the next
            // EnsureRecord register again.
            IDictionary functions = r != null && fFunctions != null ? fFunctions.GetValue(r) as IDictionary : null;
            if (functions != null) functions.Remove(StringExtensionMethods.GetStableHashCode(RpcState));
            recordedAt = null;
        }

        private static ZRoutedRpc recordedAt;

        internal static void EnsureRecord()
        {
            if (Local) {
                LocalState();
            } else if (stateWasLocal) {
                stateWasLocal = false;
                IsActive = Responded = Assemble = Dismantle = Admin = false;
                When = -999f;
            }
            ZRoutedRpc current = ZRoutedRpc.instance;
            // Registration happens once per RPC instance. A new instance first drops any handler
            // under the same name, and its reset throttle lets the first request go out at once.
            if (current == null || current == recordedAt) return;

            Unregister();
            recordedAt = current;
            nextRenewal = -999f;
            Responded = false;
            IslandRule = -1;

            if (Local) LocalState();
            current.Register<ZPackage>(RpcState, RPC_State);
        }

        /// <summary>
        /// RPC_State reads the rest of a state message only when its leading integer equals this
        /// value.
        /// </summary>
        private const int Protocol = 3;
        private const string RpcAsks = "Architect_Pede_v3";
        private const string RpcState = "Architect_Estado_v3";
        private const string RpcRecord = "Architect_Registro_v3";

        private static readonly FieldInfo fFunctions = AccessTools.Field(typeof(ZRoutedRpc), "m_functions");

        internal static bool Responded;
        internal static bool IsActive;
        internal static bool Assemble;
        internal static bool Dismantle;
        internal static bool Admin;
        internal static bool Skip;
        private static float nextRenewal = -999f;
        internal static float When = -999f;
        internal static int IslandRule = -1;

        internal static long ServerId()
        {
            if (ZNet.instance == null) return 0L;
            // A server targets its own session id; with no network or no server peer the id is 0.
            if (ZNet.instance.IsServer()) return ZDOMan.GetSessionID();
            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server == null ? 0L : server.m_uid;
        }

        internal static string WorldId()
        {
            World w = ZNet.World;
            // Empty without a world; otherwise the first 16 characters of the hash of the prefixed
            // seed name.
            return w == null ? "" : Plugin.Hash("architect|" + w.m_seedName).Substring(0, 16);
        }

        internal static void Ask()
        {
            EnsureRecord();
            if (Local) { LocalState(); return; }
            if (ZRoutedRpc.instance == null) return;

            // A reply older than six seconds stops counting, so AwaitingResponse reports a wait
            // until a new reply arrives.
            if (Time.time - When >= 6f) Responded = false;
            Ping();
        }

        internal static void Ping()
        {
            EnsureRecord();
            if (Local) { LocalState(); return; }
            if (ZRoutedRpc.instance == null || Time.time < nextRenewal) return;

            // Requests go out at most once every two seconds; calls in between return without
            // sending.
            nextRenewal = Time.time + 2f;
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RpcAsks);
        }

        internal static void Update()
        {
            EnsureRecord();
            if (Local || Player.m_localPlayer == null) return;
            // Remote clients refresh only while some building activity or the Plugin.ComMartelo
            // condition holds.
            if (Build.Phase != Phase.Idle || RotinaObra.Ativa || BuildUpgrade.Busy || Architect.Dismantle.IsActive || Architect.Dismantle.Busy || CopyBlueprint.IsActive || Plugin.ComMartelo()) Ping();
        }

        internal static bool AwaitingResponse()
        {
            if (Local) return false;
            // A reply at time 10 counts until just before 16; at 16 this asks again and returns
            // true.
            if (Responded && Time.time - When < 6f) return false;
            Ask();
            return true;
        }

        internal static bool Released()
        {
            if (Local) { LocalState(); return true; }
            // A remote release needs a fresh, active reply and requires EnsureRecord to have
            // already cleared local mode.
            return !stateWasLocal && Responded && IsActive && Time.time - When < 6f;
        }

        internal static void Register(string o)
        {
            Plugin.Log.LogInfo(o);
            if (!Local && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RpcRecord, o);
        }

        private static void RPC_State(long sender, ZPackage p)
        {
            if (Local) return;
            if (ZRoutedRpc.instance == null || sender != ServerId()) return;

            try {
                int protocol = p.ReadInt();
                if (protocol != Protocol) {
                    // Reject an incompatible state message wholly, otherwise
                    // a stale/mismatched field would misconfigure this client
                    // while the UI still permits an intended action.
                    IsActive = Assemble = Dismantle = Admin = false;
                    IslandRule = -1;
                    Plugin.Log.LogWarning("ArchitectServer with protocol " + protocol + "; this Architect speaks " + Protocol);
                } else {
                    // Fields are read in a fixed order that the sender must match. The last three
                    // are optional: a message that ends after PecasPorQuadro gives speed 30, no
                    // admin and IslandRule -1.
                    IsActive = p.ReadBool();
                    Assemble = p.ReadBool();
                    Dismantle = p.ReadBool();
                    Plugin.IncluirPlanBuild.Value = p.ReadBool();
                    Plugin.Tolerancia.Value = p.ReadSingle();
                    Plugin.AlturaMaxima.Value = p.ReadSingle();
                    // The chest radius is capped at 20, whatever the server sends.
                    Plugin.RaioBau.Value = Mathf.Min(p.ReadSingle(), 20f);
                    Plugin.FantasmaMax.Value = p.ReadInt();
                    Plugin.PecasPorQuadro.Value = p.ReadInt();
                    Plugin.VelocidadeObra.Value = p.GetPos() < p.Size() ? Mathf.Clamp(p.ReadSingle(), 1f, 100f) : 30f;
                    bool isAdmin = p.GetPos() < p.Size() && p.ReadBool();
                    // Admin is granted only while the feature is active.
                    Admin = IsActive ? isAdmin : false;
                    IslandRule = p.GetPos() < p.Size() ? (p.ReadBool() ? 1 : 0) : -1;
                }
            } catch (Exception ex) {
                IsActive = Assemble = Dismantle = Admin = false;
                IslandRule = -1;
                Plugin.Log.LogWarning("server state: " + ex.Message);
            }
            // A rejected or failed message still counts as a fresh reply, so Released returns
            // false because IsActive is false, not because it is still waiting.
            Skip = false;
            Responded = true;
            When = Time.time;

            // Watch is told to turn off whatever this reply disabled.
            if (!IsActive) Watch.TurnOff();
        else {
            if (!Assemble) Watch.TurnOffAssemble();
            if (!Dismantle) Watch.TurnOffDismantle();
        }
        }
    }
}
