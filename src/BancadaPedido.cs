/*
 * Stores build (montar) and dismantle (desmontar) requests on a workbench's ZDO, using string keys
 * for type, centre, radius and plan name, so a request can be read back and resumed later. The
 * montagem and desmonte fields remember the pieces bound in this session. The Vincular methods
 * write the keys and register a map pin; ConcluirDesmonte and the Cancelar methods clear the type
 * and give flagged workbenches their pin back. Retirada handles a removed workbench by unbinding
 * it and cancelling the matching local flow.
 */
using UnityEngine;

namespace Architect
{
    internal static class BancadaPedido
    {
        private const string Tipo = "architect_pedido_tipo";
        private const string Ponto = "architect_pedido_centro";
        private const string Raio = "architect_pedido_raio";
        private const string NomePedido = "architect_pedido_nome";
        private static Piece montagem;
        private static Piece desmonte;
        internal static bool TemDesmonte { get { return desmonte != null; } }

        /// <summary>
        /// Resumes a dismantle stored on Ativa. It falls back to the workbench position and radius
        /// 8 when those keys are missing.
        /// </summary>
        internal static bool RetomarDesmonte()
        {
            Piece peca = BancadaObra.Ativa;
            if (peca == null || !EhDesmonte(peca))
                return false;
            desmonte = peca;
            ZNetView nv = peca.GetComponent<ZNetView>();
            Desmontar.TravarPedido(nv.GetZDO().GetVec3(Ponto, peca.transform.position),
                nv.GetZDO().GetFloat(Raio, 8f));
            return true;
        }
        internal static void VincularDesmonte(Piece p, Vector3 centro, float raio)
        {
            desmonte = p;
            ZNetView nv = p.GetComponent<ZNetView>();
            // This client claims ownership before writing the request keys.
            nv.ClaimOwnership();
            nv.GetZDO().Set(Tipo, "desmontar");
            nv.GetZDO().Set(Ponto, centro);
            nv.GetZDO().Set(Raio, raio);
            PinsDaObra.Registrar(p);
        }
        /// <summary>
        /// Matches when the stored centre is within 0.1 (squared distance below 0.01) and the
        /// stored radius is within 0.01 of the given values.
        /// </summary>
        internal static bool DesmonteEm(Vector3 centro, float raio)
        {
            if (desmonte == null)
                return false;
            ZNetView nv = desmonte.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()
                && (nv.GetZDO().GetVec3(Ponto, Vector3.zero) - centro).sqrMagnitude < 0.01f)
                return Mathf.Abs(nv.GetZDO().GetFloat(Raio, 0f) - raio) < 0.01f;
            return false;
        }
        internal static bool EhDesmonte(Piece p)
        {
            ZNetView nv = p != null ? p.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() && nv.GetZDO().GetString(Tipo, "") == "desmontar";
        }

        internal static void VincularMontagem(Piece p, Vector3 centro)
        {
            montagem = p;
            // Ativa is updated only for flagged workbenches; the request keys are still written on
            // any piece with a valid view.
            if (BancadaObra.Eh(p))
                BancadaObra.Ativa = p;
            ZNetView nv = p.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                nv.ClaimOwnership();
                nv.GetZDO().Set(Tipo, "montar");
                nv.GetZDO().Set(NomePedido, Obra.NomePlanta());
                nv.GetZDO().Set(Ponto, centro);
                PinsDaObra.Registrar(p);
            }
        }

        /// <summary>
        /// Searches within 80 of the centre for the local player's flagged temporary workbench
        /// whose montar request matches the current build, and rebinds the closest one.
        /// </summary>
        internal static bool RetomarMontagem(Vector3 centro)
        {
            Player pl = Player.m_localPlayer;
            if (pl == null)
                return false;
            var pecas = new System.Collections.Generic.List<Piece>();
            Piece.GetAllPiecesInRadius(centro, 80f, pecas);
            Piece melhor = null;
            foreach (Piece p in pecas)
            {
                if (p == null || p.GetCreator() != pl.GetPlayerID() || !BancadaObra.Eh(p)
                    || !PostoDaObra.MesaTemporaria(p) || EhDesmonte(p) || !MontagemAtual(p))
                    continue;
                if (melhor == null || (p.transform.position - centro).sqrMagnitude
                    < (melhor.transform.position - centro).sqrMagnitude)
                    melhor = p;
            }
            if (melhor != null)
            {
                VincularMontagem(melhor, centro);
                return true;
            }
            return false;
        }

        internal static void ConcluirDesmonte()
        {
            // The field is cleared first, so the dismantle is unbound even when the piece is
            // already gone.
            Piece pedido = desmonte;
            desmonte = null;
            if (pedido == null)
                return;
            PinsDaObra.Remover(pedido);
            ZNetView nv = pedido.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid())
                return;
            nv.ClaimOwnership();
            nv.GetZDO().Set(Tipo, "");
            // A flagged workbench stays and gets its ordinary pin back; any other piece holding
            // the request is removed through WearNTear.
            if (BancadaObra.Eh(pedido))
            {
                PinsDaObra.Registrar(pedido);
                return;
            }
            WearNTear wear = pedido.GetComponent<WearNTear>();
            if (wear != null)
                wear.Remove(false);
        }

        internal static void CancelarVinculoDesmonte()
        {
            // Falls back to Ativa when the session field is empty. Only a desmontar type is
            // cleared.
            Piece pedido = desmonte != null ? desmonte : BancadaObra.Ativa;
            desmonte = null;
            if (pedido == null)
                return;
            ZNetView nv = pedido.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || nv.GetZDO().GetString(Tipo, "") != "desmontar")
                return;
            nv.ClaimOwnership();
            nv.GetZDO().Set(Tipo, "");
            PinsDaObra.Remover(pedido);
            if (BancadaObra.Eh(pedido))
                PinsDaObra.Registrar(pedido);
        }

        internal static void CancelarVinculoMontagem()
        {
            // Falls back to Ativa when the session field is empty. Only a montar type is cleared,
            // along with the stored plan name.
            Piece pedido = montagem != null ? montagem : BancadaObra.Ativa;
            montagem = null;
            if (pedido == null)
                return;
            ZNetView nv = pedido.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || nv.GetZDO().GetString(Tipo, "") != "montar")
                return;
            nv.ClaimOwnership();
            nv.GetZDO().Set(Tipo, "");
            nv.GetZDO().Set(NomePedido, "");
            PinsDaObra.Remover(pedido);
            if (BancadaObra.Eh(pedido))
                PinsDaObra.Registrar(pedido);
        }
        internal static void Interagir(Piece p)
        {
            Player pl = Player.m_localPlayer;
            ZNetView nv = p != null ? p.GetComponent<ZNetView>() : null;
            // Only the creator, with ward access, can open the stored dismantle; the defaults are
            // the workbench position and radius 8.
            if (pl == null || p.GetCreator() != pl.GetPlayerID() || nv == null
                || !nv.IsValid() || !PrivateArea.CheckAccess(p.transform.position, 0f, false, false))
                return;
            desmonte = p;
            Desmontar.AbrirPedido(nv.GetZDO().GetVec3(Ponto, p.transform.position),
                nv.GetZDO().GetFloat(Raio, 8f));
        }
        private static bool MontagemAtual(Piece p)
        {
            ZNetView nv = p.GetComponent<ZNetView>();
            return nv != null && nv.IsValid()
                && nv.GetZDO().GetString(Tipo, "") == "montar"
                && Obra.PedidoNoPonto(nv.GetZDO().GetVec3(Ponto, Vector3.zero));
        }
        /// <summary>
        /// Ativa and pin cleanup run for every removal. Flows are cancelled only for the local
        /// player's own workbench, and not while PostoDaObra.Retirando is true.
        /// </summary>
        internal static void Retirada(Piece p)
        {
            BancadaObra.AoRemover(p);
            PinsDaObra.Remover(p);
            if (p == null || PostoDaObra.Retirando(p))
                return;
            Player pl = Player.m_localPlayer;
            if (pl == null || p.GetCreator() != pl.GetPlayerID())
                return;
            if (EhDesmonte(p) && p == desmonte)
            {
                desmonte = null;
                Desmontar.CancelarPedido();
                Ferramentas.CancelarSelecao();
                return;
            }
            // The build is cancelled when the removed workbench holds the current montar request,
            // or when it was the bound workbench while the build is in the Fixado phase.
            if (MontagemAtual(p) || (p == montagem && Obra.Fase == Fase.Fixado))
            {
                montagem = null;
                Obra.CancelarPelaMesa();
            }
        }
    }
}
