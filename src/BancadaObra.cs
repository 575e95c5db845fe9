/*
 * Manages the construction workbench: a vanilla workbench marked by a boolean ZDO key, offered in
 * the build menu as a cloned template piece. When the template is placed, ColocarMesaManual places
 * the real workbench prefab instead and then flags the new workbench that appeared at that spot.
 * Ativa holds the workbench that the current selection or build is tied to, and Disponivel and the
 * Contem overloads test areas against a radius of Alcance around it. When needed, PrepararSelecao
 * picks the nearest workbench that is owned by the player, idle, accessible and in range. Texto
 * and Interagir read the request type stored on the workbench's ZDO to build prompts and to
 * dispatch to the build or dismantle flows.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace Architect
{
    internal static class BancadaObra
    {
        /// <summary>
        /// Serves both as the workbench's build range and as the area limit around Ativa.
        /// </summary>
        internal const float Alcance = 50f;

        internal const string Nome = "Bancada de obra";
        /// <summary>
        /// ZDO key whose true value marks a placed vanilla workbench as a construction workbench.
        /// </summary>
        internal const string Chave = "architect_mesa_obra";
        private static GameObject raiz;
        private static GameObject modelo;
        /// <summary>
        /// Cleared by AoRemover when this workbench is removed; PrepararSelecao, Interagir and
        /// placement can rebind it.
        /// </summary>
        internal static Piece Ativa;
        internal static bool MenuAberto;
        /// <summary>
        /// Next unscaled time at which Atualizar may scan again.
        /// </summary>
        private static float proxima;

        internal static bool Eh(Piece p)
        {
            ZNetView nv = p != null ? p.GetComponent<ZNetView>() : null;
            // Requires a valid network view, so a piece whose view is missing or invalid reads as
            // not flagged.
            return nv != null && nv.IsValid() && nv.GetZDO().GetBool(Chave, false);
        }
        internal static bool Modelo(Piece p)
        {
            // Recognises the build-menu template by the object name set in Garantir, not by the
            // ZDO flag.
            return p != null && p.gameObject.name == "Architect_BancadaObra_Modelo";
        }

        internal static bool Permitida
        {
            get { return Rede.Liberado() && (Rede.Montar || Rede.Desmontar); }
        }
        internal static Piece Base
        {
            get
            {
                GameObject p = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab("piece_workbench")
                    : null;
                return p != null ? p.GetComponent<Piece>() : null;
            }
        }

        /// <summary>
        /// Builds the template once per session under an inactive root that survives scene loads.
        /// It then inserts the template into the given table, adds the recipe name to the player's
        /// known set and refreshes the available list so the template shows up. Returns null while
        /// the vanilla workbench prefab is unavailable.
        /// </summary>
        internal static GameObject Garantir(PieceTable tabela, Player pl)
        {
            if (Base == null)
                return null;
            if (modelo == null)
            {
                raiz = new GameObject("Architect_ModeloMesa");
                raiz.SetActive(false);
                Object.DontDestroyOnLoad(raiz);
                // Instantiated under the inactive root, so the copy stays disabled and only serves
                // as a template.
                modelo = Object.Instantiate(Base.gameObject, raiz.transform, false);
                modelo.name = "Architect_BancadaObra_Modelo";
                Piece peca = modelo.GetComponent<Piece>();
                peca.m_name = Nome;
                peca.m_icon = IconesFerramentas.Bancada();
                peca.m_description = "";
                peca.m_category = Piece.PieceCategory.All;
                // No station is needed to place it, and the cost becomes 10 Wood, recovered on
                // deconstruction.
                peca.m_craftingStation = null;
                ItemDrop madeira = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>();
                peca.m_resources = new Piece.Requirement[]
                    { new Piece.Requirement { m_resItem = madeira, m_amount = 10, m_recover = true } };
                ModeloMesaObra.Aplicar(peca);
            }
            // The template is re-inserted whenever this table lacks it; index 1 puts it right
            // after the first entry.
            if (!tabela.m_pieces.Contains(modelo))
            {
                tabela.m_pieces.Insert(1, modelo);
                HashSet<string> conhecidas = AccessTools.Field(typeof(Player), "m_knownRecipes").GetValue(pl) as HashSet<string>;
                if (conhecidas != null)
                    conhecidas.Add(Nome);
                AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList").Invoke(pl, null);
            }
            return modelo;
        }

        internal static Piece PecaModelo
        {
            get { return modelo != null ? modelo.GetComponent<Piece>() : null; }
        }

        internal static void AtualizarProximidade()
        {
            // Expires the cached search so the next TemPorPerto read scans again.
            buscaAte = -1f;
            bancadaProxima = null;
        }

        /// <summary>
        /// True only for pieces that have a CraftingStation and whose x/z position is within
        /// Alcance of the local player, as judged by RegraAlcanceMesa.Contem.
        /// </summary>
        private static bool PertoDoJogador(Piece p)
        {
            Player pl = Player.m_localPlayer;
            if (pl == null || p == null)
                return false;
            // Alcance da estação de obra, não o do jogador.
            CraftingStation estacao = p.GetComponent<CraftingStation>();
            return estacao != null && RegraAlcanceMesa.Contem(
                p.transform.position.x, p.transform.position.z,
                pl.transform.position.x, pl.transform.position.z, Alcance);
        }

        /// <summary>
        /// Cache of the last scan: when it expires, and what it found.
        /// </summary>
        private static float buscaAte = -1f;
        private static Piece bancadaProxima;
        internal static bool TemPorPerto
        {
            get
            {
                Player pl = Player.m_localPlayer;
                if (pl == null || !Permitida)
                    return false;
                // Scans at most every 0.5 s of unscaled time. Between scans the cached workbench
                // is only rechecked below.
                if (Time.unscaledTime >= buscaAte)
                {
                    buscaAte = Time.unscaledTime + 0.5f;
                    bancadaProxima = null;
                    float melhor = float.PositiveInfinity;
                    // The static station list is read by reflection; the null check covers a
                    // failed cast.
                    List<CraftingStation> estacoes = AccessTools.Field(typeof(CraftingStation), "m_allStations")
                        .GetValue(null) as List<CraftingStation>;
                    if (estacoes != null)
                    {
                        foreach (CraftingStation estacao in estacoes)
                        {
                            if (estacao == null)
                                continue;
                            Piece candidata = estacao.GetComponent<Piece>();
                            // A candidate must be flagged, built by the local player, in range and
                            // not blocked by a ward. The one closest by squared distance wins.
                            if (Eh(candidata) && candidata.GetCreator() == pl.GetPlayerID()
                                && PertoDoJogador(candidata)
                                && PrivateArea.CheckAccess(candidata.transform.position, 0f, false, false))
                            {
                                float distancia = (candidata.transform.position - pl.transform.position).sqrMagnitude;
                                if (distancia < melhor)
                                {
                                    melhor = distancia;
                                    bancadaProxima = candidata;
                                }
                            }
                        }
                    }
                }
                // Rechecked on every read, so a workbench that lost its flag or fell out of range
                // returns false before the next scan.
                return bancadaProxima != null && Eh(bancadaProxima) && PertoDoJogador(bancadaProxima);
            }
        }

        /// <summary>
        /// True when Ativa still carries the flag, was built by the local player and is not inside
        /// a ward the player cannot access. Unlike TemPorPerto, it does not check distance to the
        /// player.
        /// </summary>
        internal static bool Disponivel()
        {
            Player pl = Player.m_localPlayer;
            return Permitida && pl != null && Ativa != null && Eh(Ativa)
                && Ativa.GetCreator() == pl.GetPlayerID()
                && PrivateArea.CheckAccess(Ativa.transform.position, 0f, false, false);
        }

        internal static float Raio
        {
            get
            {
                return Alcance;
            }
        }

        /// <summary>
        /// Every Contem overload returns false when Disponivel fails, so a missing or invalid Ativa
        /// rejects any area.
        /// </summary>
        internal static bool Contem(Vector3 p)
        {
            if (!Disponivel())
                return false;
            return RegraAlcanceMesa.Contem(Ativa.transform.position.x, Ativa.transform.position.z, p.x, p.z, Raio);
        }

        /// <summary>
        /// Bounds are tested on x and z only; height is ignored.
        /// </summary>
        internal static bool Contem(Bounds b)
        {
            if (!Disponivel())
                return false;
            Vector3 posicao = Ativa.transform.position;
            return RegraAlcanceMesa.Retangulo(posicao.x, posicao.z, b.min.x, b.min.z, b.max.x, b.max.z, Raio);
        }

        /// <summary>
        /// Every piece's world bounds must pass the test; an empty plan returns true.
        /// </summary>
        internal static bool Contem(Planta p)
        {
            if (!Disponivel() || p == null)
                return false;
            Vector3 c = Ativa.transform.position;
            float raio = Raio;
            foreach (Peca peca in p.Pecas)
            {
                Bounds b = peca.Mundo;
                if (!RegraAlcanceMesa.Retangulo(c.x, c.z, b.min.x, b.min.z, b.max.x, b.max.z, raio))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Skips the Disponivel checks and only needs Ativa to be non-null.
        /// </summary>
        internal static bool NoRaio(Vector3 p)
        {
            if (Ativa == null)
                return false;
            Vector3 c = Ativa.transform.position;
            return RegraAlcanceMesa.Contem(c.x, c.z, p.x, p.z, Raio);
        }

        /// <summary>
        /// Binding is allowed only while the request type is empty, so a workbench with any pending
        /// request cannot take a new one.
        /// </summary>
        internal static bool PodeVincular()
        {
            return Disponivel()
                && Ativa.GetComponent<ZNetView>().GetZDO().GetString("architect_pedido_tipo", "") == "";
        }

        /// <summary>
        /// Keeps Ativa if it can bind and is near the player. Otherwise it rebinds Ativa to the
        /// nearest flagged, own, idle and accessible workbench in range. The warning appears only
        /// when nothing is found and the old Ativa is not available either.
        /// </summary>
        internal static bool PrepararSelecao()
        {
            if (PodeVincular() && PertoDoJogador(Ativa))
                return true;
            Player pl = Player.m_localPlayer;
            if (pl == null || !Permitida)
                return false;
            List<CraftingStation> estacoes = AccessTools.Field(typeof(CraftingStation), "m_allStations")
                .GetValue(null) as List<CraftingStation>;
            Piece candidata = null;
            float melhor = float.PositiveInfinity;
            if (estacoes != null)
            {
                foreach (CraftingStation estacao in estacoes)
                {
                    if (estacao == null)
                        continue;
                    Piece peca = estacao.GetComponent<Piece>();
                    if (!Eh(peca) || peca.GetCreator() != pl.GetPlayerID() || !PertoDoJogador(peca))
                        continue;
                    if (peca.GetComponent<ZNetView>().GetZDO().GetString("architect_pedido_tipo", "") != ""
                        || !PrivateArea.CheckAccess(peca.transform.position, 0f, false, false))
                        continue;
                    float distancia = (peca.transform.position - pl.transform.position).sqrMagnitude;
                    if (distancia < melhor)
                    {
                        melhor = distancia;
                        candidata = peca;
                    }
                }
            }
            if (candidata != null)
            {
                Ativa = candidata;
                return true;
            }
            if (!Disponivel())
                Plugin.Avisar("Coloque uma bancada de obra para vincular a seleção.");
            return false;
        }

        internal static void Interagir(Piece p)
        {
            Player pl = Player.m_localPlayer;
            // Other players' workbenches, a disabled feature, or a ward the player cannot access
            // all make use do nothing.
            if (pl == null || p == null || p.GetCreator() != pl.GetPlayerID() || !Permitida
                || !PrivateArea.CheckAccess(p.transform.position, 0f, false, false))
                return;

            string tipo = p.GetComponent<ZNetView>().GetZDO().GetString("architect_pedido_tipo", "");
            // An idle workbench does nothing on use, and a running build or dismantle also blocks
            // it, so Ativa is not rebound mid-flow.
            if (tipo == "")
                return;
            if (Obra.Ocupada || Desmontar.Ocupada)
                return;

            // Rebound before dispatch, so the flows below act on the workbench just used.
            Ativa = p;
            if (tipo == "montar")
                Obra.InteragirMesa();
            else if (tipo == "desmontar")
                BancadaPedido.Interagir(p);
        }

        /// <summary>
        /// For montar, shows the plan name and readiness, adding the use prompt only when
        /// PainelObra.Pronta. For desmontar, offers the check prompt; otherwise it shows just the
        /// name.
        /// </summary>
        internal static string Texto(Piece p)
        {
            if (p == null)
                return Nome;
            ZNetView nv = p.GetComponent<ZNetView>();
            string tipo = nv != null && nv.IsValid()
                ? nv.GetZDO().GetString("architect_pedido_tipo", "") : "";
            if (tipo == "montar")
            {
                string nome = nv.GetZDO().GetString("architect_pedido_nome", "");
                // A blank stored name falls back to the local plan name only when
                // Obra.PedidoNoPonto accepts the stored centre.
                if (nome.Length == 0
                    && Obra.PedidoNoPonto(nv.GetZDO().GetVec3("architect_pedido_centro", Vector3.zero)))
                    nome = Obra.NomePlanta();
                // Line breaks are flattened so the name stays on one line of the prompt.
                string linha = "Obra selecionada: " + nome.Replace("\n", " ").Replace("\r", " ")
                    + " — " + (PainelObra.Pronta ? "Pronta" : "Em preparação");
                if (!PainelObra.Pronta)
                    return linha;
                return linha + "\n[<color=yellow><b>$KEY_Use</b></color>] Construir";
            }
            string ativo = tipo == "desmontar" ? "Conferir desmontagem" : null;
            if (ativo != null)
                return "Bancada de obra\n["
                    + "<color=yellow><b>$KEY_Use</b></color>] " + ativo;
            return Nome;
        }

        internal static void OnGUI()
        {
        }

        internal static void FecharMenu()
        {
            MenuAberto = false;
        }

        /// <summary>
        /// Every 2 s, re-applies the workbench look to each flagged workbench. It also clears a
        /// leftover copiar request on the local player's workbenches that this client owns, when no
        /// copy is active.
        /// </summary>
        internal static void Atualizar()
        {
            if (Time.unscaledTime < proxima || Player.m_localPlayer == null)
                return;
            proxima = Time.unscaledTime + 2f;
            List<CraftingStation> estacoes = AccessTools.Field(typeof(CraftingStation), "m_allStations")
                .GetValue(null) as List<CraftingStation>;
            if (estacoes == null)
                return;
            foreach (CraftingStation estacao in estacoes)
            {
                if (estacao == null)
                    continue;
                Piece peca = estacao.GetComponent<Piece>();
                if (Eh(peca))
                {
                    ModeloMesaObra.Aplicar(peca);
                    ZNetView nv = peca.GetComponent<ZNetView>();
                    if (!CopiarBlueprint.Ativo && peca.GetCreator() == Player.m_localPlayer.GetPlayerID()
                        && nv.IsOwner() && nv.GetZDO().GetString("architect_pedido_tipo", "") == "copiar")
                        nv.GetZDO().Set("architect_pedido_tipo", "");
                }
            }
        }

        /// <summary>
        /// Always expires the proximity cache. Only when the removed piece is Ativa does it unbind
        /// it and cancel build, dismantle, copy and selection.
        /// </summary>
        internal static void AoRemover(Piece p)
        {
            AtualizarProximidade();
            if (p == null || !Eh(p) || p != Ativa)
                return;
            Ativa = null;
            FecharMenu();
            Obra.CancelarPelaMesa();
            Desmontar.CancelarPedido();
            CopiarBlueprint.Fechar();
            Ferramentas.CancelarSelecao();
        }
    }

    /// <summary>
    /// Lets the template be placed: the game places the vanilla workbench prefab instead, and the
    /// new workbench is then flagged.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class ColocarMesaManual
    {
        /// <summary>
        /// Runs first among prefixes. It records the ZDO ids of pieces already within 0.3 of the
        /// spot so the postfix can tell which workbench is new.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Player __instance, ref Piece piece, Vector3 pos,
            ref HashSet<ZDOID> __state)
        {
            if (__instance != Player.m_localPlayer || !BancadaObra.Modelo(piece))
                return;
            __state = new HashSet<ZDOID>();
            var existentes = new List<Piece>();
            Piece.GetAllPiecesInRadius(pos, 0.3f, existentes);
            foreach (Piece p in existentes)
            {
                ZNetView nv = p.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                    __state.Add(nv.GetZDO().m_uid);
            }
            // The game then places the vanilla workbench prefab instead of the template.
            piece = BancadaObra.Base;
        }

        private static void Postfix(Player __instance, Vector3 pos, HashSet<ZDOID> __state)
        {
            // __state is null whenever the prefix returned early, so placements of other pieces
            // are left alone.
            if (__state == null)
                return;
            var novas = new List<Piece>();
            Piece.GetAllPiecesInRadius(pos, 0.3f, novas);
            foreach (Piece p in novas)
            {
                ZNetView nv = p.GetComponent<ZNetView>();
                // Skips pieces that were there before, belong to someone else or come from another
                // prefab. The first remaining piece is taken as the new workbench.
                if (nv == null || !nv.IsValid() || __state.Contains(nv.GetZDO().m_uid)
                    || p.GetCreator() != __instance.GetPlayerID()
                    || Utils.GetPrefabName(p.gameObject) != "piece_workbench")
                    continue;
                nv.GetZDO().Set(BancadaObra.Chave, true);
                nv.GetZDO().Set("architect_obra", true);
                ModeloMesaObra.Aplicar(p);
                BancadaObra.Ativa = p;
                // The new workbench becomes Ativa, and the proximity cache is expired so it is
                // found at once.
                BancadaObra.AtualizarProximidade();
                break;
            }
        }
    }
}
