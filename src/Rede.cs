/*
 * Decides whether the Architect features are allowed and with which settings. On a non-dedicated
 * server that has a local player and a world, it enables everything itself. On first entry into
 * that mode it writes fixed config defaults. Otherwise it asks the server through routed RPCs and
 * applies the state package the server returns. GarantirRegistro keeps the reply handler
 * registered on the current ZRoutedRpc instance. Liberado passes a remote session only for a reply
 * less than 6 seconds old with Ativo set.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Architect {
  internal static class Rede {
    /// <summary>
    /// The first int of every state package must equal this value, or all features are switched
    /// off.
    /// </summary>
    const int Protocolo = 3;
    /// <summary>
    /// Handlers are keyed by the stable hash of these names, which is why Desregistrar removes by
    /// GetStableHashCode. Only RpcEstado is received here; the other two are sent to the server.
    /// </summary>
    const string RpcPede = "Architect_Pede_v3", RpcEstado = "Architect_Estado_v3", RpcRegistro = "Architect_Registro_v3";
    /// <summary>
    /// Reads the private m_functions dictionary by reflection so the handler can be removed. If the
    /// field is not found, the removal is skipped.
    /// </summary>
    static readonly FieldInfo fFuncoes = AccessTools.Field(typeof(ZRoutedRpc), "m_functions");
    static bool estadoEraLocal;
    internal static bool Respondeu, Ativo, Montar, Desmontar, Pular;
    /// <summary>
    /// -999 makes the 6-second freshness check fail until a real reply arrives.
    /// </summary>
    internal static float Quando = -999f;
    internal static bool Local => RegraSessao.Autonomo(ZNet.instance != null, ZNet.instance != null && ZNet.instance.IsServer(), ZNet.instance != null && ZNet.instance.IsDedicated(), Player.m_localPlayer != null, ZNet.World != null);

    static void EstadoLocal() {
      // Config defaults are written only on entry into local mode. The flags and Quando are
      // refreshed on every call.
      if (!estadoEraLocal) {
        Plugin.IncluirPlanBuild.Value = false;
        Plugin.Tolerancia.Value = 0.30f; Plugin.AlturaMaxima.Value = 8f; Plugin.RaioBau.Value = 50f;
        Plugin.FantasmaMax.Value = 2500; Plugin.PecasPorQuadro.Value = 20;
      }
      estadoEraLocal = true;
      Desmontar = Montar = Ativo = Respondeu = true; Pular = false; Quando = Time.time;
    }

    internal static void Desregistrar() {
      ZRoutedRpc r = ZRoutedRpc.instance;
      IDictionary funcoes = r != null && fFuncoes != null ? fFuncoes.GetValue(r) as IDictionary : null;
      funcoes?.Remove(RpcEstado.GetStableHashCode());
      registradoEm = null;
    }

    static ZRoutedRpc registradoEm;
    internal static void GarantirRegistro() {
      bool local = Local;
      if (local) EstadoLocal();
      else if (estadoEraLocal) {
        estadoEraLocal = false;
        Desmontar = Montar = Ativo = Respondeu = false;
        Quando = -999f;
      }
      ZRoutedRpc r = ZRoutedRpc.instance;
      // Registration happens once per ZRoutedRpc instance. Any handler under the same hash is
      // removed first, and Respondeu is reset so a reply from the previous session does not count.
      if (r == null || r == registradoEm) return;
      Desregistrar();
      registradoEm = r; Respondeu = false;
      if (local) EstadoLocal();
      r.Register<ZPackage>(RpcEstado, RPC_Estado);
    }

    internal static long ServidorId() {
      if (ZNet.instance == null) return 0;
      // A server uses its own session id and a client uses the server peer's uid. RPC_Estado
      // accepts packages only from this id.
      if (ZNet.instance.IsServer()) return ZDOMan.GetSessionID();
      ZNetPeer peer = ZNet.instance.GetServerPeer();
      return peer == null ? 0 : peer.m_uid;
    }

    internal static string IdMundo() {
      World w = ZNet.World;
      return w == null ? "" : Plugin.Hash("architect|" + w.m_seedName).Substring(0, 16);
    }

    internal static void Pedir() {
      GarantirRegistro();
      if (Local) { EstadoLocal(); return; }
      if (ZRoutedRpc.instance == null) return;
      // Unlike Ping, Pedir also drops a reply that is 6 or more seconds old, so Liberado fails
      // until a new one arrives.
      if (Time.time - Quando >= 6f) Respondeu = false;
      ZRoutedRpc.instance.InvokeRoutedRPC(ServidorId(), RpcPede);
    }

    internal static void Ping() {
      GarantirRegistro();
      if (Local) { EstadoLocal(); return; }
      if (ZRoutedRpc.instance == null) return;
      ZRoutedRpc.instance.InvokeRoutedRPC(ServidorId(), RpcPede);
    }

    internal static bool Liberado() {
      if (Local) { EstadoLocal(); return true; }
      // estadoEraLocal is still true if the session stopped being local before GarantirRegistro
      // ran again, and that blocks access.
      return !estadoEraLocal && Respondeu && Ativo && Time.time - Quando < 6f;
    }

    internal static void Registrar(string o) {
      Plugin.Log.LogInfo(o);
      if (!Local && ZRoutedRpc.instance != null)
        ZRoutedRpc.instance.InvokeRoutedRPC(ServidorId(), RpcRegistro, o);
    }

    static void RPC_Estado(long sender, ZPackage p) {
      if (Local) return;
      // Only the current server may change the state.
      if (ZRoutedRpc.instance == null || sender != ServidorId()) return;
      try {
        // The read order must match the sender: protocol int, Ativo/Montar/Desmontar bools, a
        // plan-build bool, three floats, then two ints. A read failure disables everything.
        int protocolo = p.ReadInt();
        if (protocolo != Protocolo) {
          Desmontar = Montar = Ativo = false;
          Plugin.Log.LogWarning("ArchitectServidor com protocolo " + protocolo + "; este Architect fala o " + Protocolo);
        } else {
          Ativo = p.ReadBool(); Montar = p.ReadBool(); Desmontar = p.ReadBool();
          Plugin.IncluirPlanBuild.Value = p.ReadBool();
          Plugin.Tolerancia.Value = p.ReadSingle(); Plugin.AlturaMaxima.Value = p.ReadSingle();
          Plugin.RaioBau.Value = p.ReadSingle(); Plugin.FantasmaMax.Value = p.ReadInt();
          Plugin.PecasPorQuadro.Value = p.ReadInt();
        }
      } catch (System.Exception e) { Desmontar = Montar = Ativo = false; Plugin.Log.LogWarning("estado do servidor: " + e.Message); }
      // Set even after a protocol mismatch or read failure, so the Ativo flag alone decides and no
      // new request is forced.
      Pular = false; Respondeu = true; Quando = Time.time;
      if (!Ativo) { Vigia.Desligar(); return; }
      if (!Montar) Vigia.DesligarMontar();
      if (!Desmontar) Vigia.DesligarDesmontar();
    }
  }
}
