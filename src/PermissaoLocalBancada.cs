/*
 * Restricts, on a client, where one kind of piece (the one BancadaObra.Modelo recognises) may be
 * placed, by asking the server which area a position lies in over a routed RPC. Update sends two
 * kinds of query: one for the player's own position, which feeds NoMenu, and one for the placement
 * ghost's position, which feeds Pode. Both kinds share one request name, one reply handler and a
 * 0.25 s gap between any two sends. A Harmony postfix marks the ghost invalid using the latest
 * reply, and a prefix on TryPlacePiece cancels placement when Pode refuses. In local mode
 * (Rede.Local) placement goes through and the ghost is left alone.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace Architect
{
    internal static class PermissaoLocalBancada
    {
        private const string Req = "Architect_AreaBancada_v1";
        private const string Resp = "Architect_AreaBancadaOk_v1";
        private static readonly FieldInfo ghost =
            AccessTools.Field(typeof(Player), "m_placementGhost");
        private static readonly MethodInfo atualizarGhost =
            AccessTools.Method(typeof(Player), "UpdatePlacementGhost", new[] { typeof(bool) });
        private static readonly FieldInfo situacao =
            AccessTools.Field(typeof(Player), "m_placementStatus");
        private static readonly MethodInfo marcarFantasma =
            AccessTools.Method(typeof(Player), "SetPlacementGhostValid", new[] { typeof(bool) });
        /// <summary>
        /// Both values are parsed by name from the field's own enum type and stay null if the field
        /// is not found, so Fantasma checks situacao before it compares with them.
        /// </summary>
        private static readonly object Valido =
            situacao == null ? null : Enum.Parse(situacao.FieldType, "Valid");
        private static readonly object Invalido =
            situacao == null ? null : Enum.Parse(situacao.FieldType, "Invalid");

        private static ZRoutedRpc rede;
        private static string pedido;
        private static Vector3 ponto;
        private static int resultado;
        private static long servidor;
        /// <summary>
        /// The -100 values mean "never". At start, unscaledTime minus -100 is more than every gap
        /// checked below, and Pode tells a real reply from none by testing recebido &gt; -1.
        /// </summary>
        private static float enviado = -100f, recebido = -100f;
        private static float ultimaEm = -100f;
        /// <summary>
        /// This holds the area from any ghost-side reply, even a stale one, and is used only to
        /// mark the ghost.
        /// </summary>
        private static int ultimaArea;
        private static float enviadoJogador = -100f, recebidoJogador = -100f, ultimoEnvio = -100f;
        private static string pedidoJogador;
        private static Vector3 pontoJogador;
        private static int resultadoJogador;
        internal static bool NoMenu => Rede.Local ||
            RegraConsultaBancada.Menu(resultadoJogador, Time.unscaledTime, recebidoJogador);

        private static void ConsultarJogador(Vector3 pos)
        {
            // There must be 0.25 s since any send and 1.5 s since the last player query. For
            // example, after a send at t=10, a call at t=11 returns and a call at t=11.5 sends.
            if (rede == null || servidor == 0 || Time.unscaledTime - ultimoEnvio < 0.25f ||
                Time.unscaledTime - enviadoJogador < 1.5f) return;
            pontoJogador = pos;
            pedidoJogador = Guid.NewGuid().ToString("N");
            enviadoJogador = ultimoEnvio = Time.unscaledTime;
            ZPackage p = new ZPackage();
            p.Write(pedidoJogador);
            p.Write(pos);
            rede.InvokeRoutedRPC(servidor, Req, p);
        }
        private static Vector3? Posicao(Player p)
        {
            GameObject g = ghost.GetValue(p) as GameObject;
            return g == null ? (Vector3?)null : g.transform.position;
        }
        internal static void Fantasma(Player pl)
        {
            if (Rede.Local || situacao == null || marcarFantasma == null ||
                ghost.GetValue(pl) == null || !BancadaObra.Modelo(pl.GetSelectedPiece()) ||
                RegraConsultaBancada.Fantasma(ultimaArea, Time.unscaledTime, ultimaEm) ||
                !Valido.Equals(situacao.GetValue(pl))) return;
            situacao.SetValue(pl, Invalido);
            marcarFantasma.Invoke(pl, new object[] { false });
        }
        internal static void Update()
        {
            if (Rede.Local) return;
            if (ZRoutedRpc.instance == null || Player.m_localPlayer == null) return;
            // A new RPC instance or server id starts a fresh session, so state is cleared before
            // the reply handler is registered on it. Otherwise replies from the old session could
            // match.
            if (rede != ZRoutedRpc.instance || servidor != Rede.ServidorId())
            {
                rede = ZRoutedRpc.instance;
                servidor = Rede.ServidorId();
                pedido = null; recebido = ultimaEm = -100;
                pedidoJogador = null; recebidoJogador = -100; resultadoJogador = 0;
                rede.Register<ZPackage>(Resp, Receber);
            }
            Player pl = Player.m_localPlayer;
            // The player query runs first. Its send sets ultimoEnvio, so a ghost query in the same
            // frame is held back by the 0.25 s gap.
            if (Plugin.ComMartelo() && Rede.Liberado()) ConsultarJogador(pl.transform.position);
            Piece peca = pl.GetSelectedPiece();
            if (!Plugin.ComMartelo() || !BancadaObra.Modelo(peca) || !Rede.Liberado()) return;
            Vector3? pos = Posicao(pl);
            if (pos != null) Consultar(pos.Value);
        }
        private static void Consultar(Vector3 pos)
        {
            if (rede == null || servidor == 0 || Time.unscaledTime - enviado < 0.3f ||
                Time.unscaledTime - ultimoEnvio < 0.25f) return;
            // The limit 0.0004 is 0.02 squared, so a point within 0.02 units counts as the same
            // point. The same point is only queried again after 1 s.
            bool mesma = pedido != null && (ponto - pos).sqrMagnitude < 0.0004f;
            if (mesma && Time.unscaledTime - enviado < 1) return;
            ponto = pos; pedido = Guid.NewGuid().ToString("N");
            enviado = ultimoEnvio = Time.unscaledTime;
            // Moving to a new point clears the old result, so Pode can never accept a reply for an
            // earlier spot.
            if (!mesma) { recebido = -100; resultado = 0; }
            ZPackage p = new ZPackage();
            p.Write(pedido); p.Write(pos);
            rede.InvokeRoutedRPC(servidor, Req, p);
        }
        private static void Receber(long sender, ZPackage p)
        {
            // Replies count only from the current server. A package that fails to read resets
            // recebido in the catch, so Pode keeps waiting.
            if (sender != servidor || sender != Rede.ServidorId() || Rede.Local) return;
            try
            {
                string id = p.ReadString();
                Vector3 pos = p.ReadVector3();
                int area = p.ReadInt();
                // The whole package must be read, and the area must be 0, 1 or 2.
                if (p.GetPos() != p.Size() || area < 0 || area > 2) return;
                // A reply to the player query must echo its id and a point within 0.001 units
                // (0.000001 is 0.001 squared).
                if (id == pedidoJogador && (pos - pontoJogador).sqrMagnitude < 0.000001f)
                {
                    resultadoJogador = area;
                    recebidoJogador = Time.unscaledTime;
                    return;
                }
                // The ghost marking takes this area before the id is checked. Placement takes it
                // only if it matches the current ghost query.
                ultimaArea = area;
                ultimaEm = Time.unscaledTime;
                if (id != pedido || (pos - ponto).sqrMagnitude > 0.000001f) return;
                resultado = area; recebido = Time.unscaledTime;
            }
            catch { recebido = -100; }
        }
        internal static bool Pode(Player pl)
        {
            if (Rede.Local) return true;
            if (atualizarGhost == null) return false;
            // Refreshing the ghost first makes the position that Aceita compares with ponto the
            // current one.
            atualizarGhost.Invoke(pl, new object[] { false });
            Vector3? pos = Posicao(pl);
            if (pos == null || !Rede.Liberado() || !BancadaObra.Permitida) return false;
            bool aceito = RegraConsultaBancada.Aceita(
                resultado, Time.unscaledTime, recebido, (pos.Value - ponto).sqrMagnitude);
            if (aceito) return true;
            Consultar(pos.Value);
            // With resultado 0 and a reply received, the shown message says the area was refused.
            // Otherwise it says confirmation is still awaited.
            Plugin.Avisar(resultado == 0 && recebido > -1f
                ? "Bancada de obra permitida somente na ilha de spawn."
                : "Aguardando confirmação da área pelo servidor.");
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost", new[] { typeof(bool) })]
    internal static class FantasmaAreaBancada
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) PermissaoLocalBancada.Fantasma(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece", new[] { typeof(Piece) })]
    internal static class ConferirAreaBancada
    {
        // Priority.First makes this run before other prefixes. Returning false skips
        // TryPlacePiece, and __result stays false.
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || !BancadaObra.Modelo(piece)) return true;
            if (PermissaoLocalBancada.Pode(__instance)) return true;
            __result = false; return false;
        }
    }
}
