/*
 * Runs a circle-based removal tool for the local player's own placed pieces, from picking the area
 * through to storing what comes back. Update moves the center with the camera ray and the radius
 * with the wheel, and every 0.25 s Analisar rebuilds the shared selection, problem list and count
 * of fresh chests needed. A click locks the circle and links it to the bench; AbrirPedido or
 * TravarPedido restore a locked area later, and the confirmation's yes-callback starts Contagem.
 * Contagem waits three seconds and for the player to leave the circle, then starts Executar.
 * Executar checks again with the server, places supply chests, rehearses the whole transfer on
 * inventory copies, removes pieces top-down and stores materials and chest contents. The static
 * flags trabalhando, contando, criandoPedido and travado gate each stage, and Executar's finally
 * block clears trabalhando and calls Fechar on its way out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
    // Desmontar: the hammer becomes a circle over the world. The sight moves the center, the wheel
    // changes the radius, and a click marks the area and links it to the bench. After confirmation
    // and a short countdown, the player's own pieces inside it are taken down, topmost first, once
    // the server agrees. Their material and the content of any chests among them go into wood
    // chests placed near the bench; what does not fit falls to the ground.
    internal static class Desmontar
    {
        /// <summary>
        /// Ativo means the tool is open. Confirmando means the confirmation opened by Perguntar is
        /// believed open; SincronizarConfirmacao drops it once the vanilla window is gone.
        /// </summary>
        internal static bool Ativo, Confirmando;
        /// <summary>
        /// True for the whole run of Executar. While it is set, Update does nothing,
        /// DesligadoPeloServidor only raises abortar instead of closing, and OnGUI draws the
        /// progress line.
        /// </summary>
        private static bool trabalhando;
        /// <summary>
        /// The selection from the last Analisar pass. Fechar clears it, so Executar copies it into
        /// its own lists before anything can close the tool.
        /// </summary>
        private static readonly List<Piece> pecas = new List<Piece>();
        /// <summary>
        /// Reasons the current circle cannot go ahead, in the order Analisar found them. Update,
        /// Executar and Linha only show the first one.
        /// </summary>
        private static readonly List<string> problemas = new List<string>();
        /// <summary>
        /// Summary text built by Analisar and shown by Hud.
        /// </summary>
        private static string resumo = "";
        /// <summary>
        /// Set by Analisar when the available wood does not cover the chests needed; otherwise
        /// empty.
        /// </summary>
        private static string avisoChao = "";
        /// <summary>
        /// The player's existing chests near the bench, found by the last Analisar. Their free
        /// slots lower the number of fresh chests needed.
        /// </summary>
        private static List<Container> vazios = new List<Container>();
        /// <summary>
        /// Comma-joined list of the materials that come back, sorted by display name.
        /// </summary>
        private static string volta = "";

        /// <summary>
        /// raioAlvo is what the wheel and keys change; raio eases toward it in Update and is what
        /// every distance check uses. Both start at 3 m.
        /// </summary>
        private static float raio = 3f, raioAlvo = 3f;
        /// <summary>
        /// progresso counts the pieces already handed to removal; totalProgresso is the size of the
        /// selection when Executar starts.
        /// </summary>
        private static int progresso, totalProgresso;
        /// <summary>
        /// Bottom-screen message set by Avisar.
        /// </summary>
        private static string avisoInferior;
        /// <summary>
        /// The message stays until this unscaled time, so the countdown keeps running even when the
        /// time scale changes.
        /// </summary>
        private static float avisoAte;
        /// <summary>
        /// Built lazily on first draw, because GUI.skin can only be read inside OnGUI.
        /// </summary>
        private static GUIStyle estiloAviso;
        /// <summary>
        /// Raised by server shutdown or cancellation. Executar checks it between its stages, the
        /// removal loop breaks on it, and the chest search stops on it through its stop callback.
        /// </summary>
        private static bool abortar;

        /// <summary>
        /// Center of the circle. Every distance test against it drops the height and compares only
        /// x and z.
        /// </summary>
        private static Vector3 centro;
        private static float limiteBaus;
        private static Vector3 direcaoBaus = Vector3.forward;
        private static Bounds areaBaus;
        /// <summary>
        /// Solid collider bounds of the selected pieces. Candidate chests and new chest spots must
        /// stay outside these volumes.
        /// </summary>
        private static readonly List<Bounds> volumesBaus = new List<Bounds>();
        /// <summary>
        /// True only while the circle may still move: the tool is open, unlocked, and nothing is
        /// pending or running.
        /// </summary>
        internal static bool AjustandoRaio => Ativo && !travado && !Confirmando && !trabalhando && !contando && !criandoPedido;
        /// <summary>
        /// Time of the next throttled Analisar pass in Update.
        /// </summary>
        private static float proxima;
        /// <summary>
        /// Locks the circle. Update then stops moving the center and radius, Linha goes quiet, and
        /// OnGUI offers the cancel button.
        /// </summary>
        private static bool travado;
        /// <summary>
        /// Fresh chests needed, set by Analisar. Executar later narrows it to the spots actually
        /// reserved and the wood actually available.
        /// </summary>
        private static int bausPrecisa;
        /// <summary>
        /// Guards CriarPedido against running twice.
        /// </summary>
        private static bool criandoPedido;
        /// <summary>
        /// Raised just before the removal loop and cleared in Executar's finally block.
        /// </summary>
        internal static bool Segurando;

        private static string ResumoVolta()
        {
            return volta.Length > 0 ? "Volta: " + volta : "Nada para recuperar.";
        }

        /// <summary>
        /// Prefab name used to recognise supply chests, both among the player's existing chests and
        /// when finding a newly placed chest.
        /// </summary>
        private static string PrefabBau => "piece_chest_wood";

        /// <summary>
        /// Coroutine that opens the tool. It needs a bench selection first, and leaves any other
        /// build phase besides Construindo. It then asks the server and waits up to 5 s for a
        /// reply. If no reply arrives, the mode is off, or removal is not allowed, it refuses. If
        /// an earlier removal can be resumed, that takes over instead. Only when none of this stops
        /// it does a fresh, unlocked 3 m circle open.
        /// </summary>
        internal static IEnumerator Abrir()
        {
            if (!BancadaObra.PrepararSelecao()) yield break;
            if (Obra.Fase != Fase.Inativa && Obra.Fase != Fase.Construindo) Obra.CancelarAoTrocarFuncao();
            Rede.Pedir();
            // The wait uses game time, so the 5 s deadline follows the time scale.
            float ate = Time.time + 5f;
            while (!Rede.Respondeu && Time.time < ate) yield return null;
            // The tool is checked again after the wait, since the wait may span many frames.
            if (!Ferramentas.DesmontarNaMao()) yield break;
            if (!Rede.Respondeu || !Rede.Ativo || !Rede.Desmontar)
            {
                Avisar("Você não pode fazer isso");
                yield break;
            }
            // When RetomarDesmonte returns true, opening stops here and the area is left to that
            // path.
            if (BancadaPedido.RetomarDesmonte()) yield break;

            // Radius and target are reset together, so the new ring does not ease from an old
            // size.
            raio = raioAlvo = 3f;
            Ativo = true;
            travado = false;
            Plugin.Dizer("DESMONTAR: mire o centro, roda muda o raio, clique marca a área");
        }
        // When the server turns the mode off, drawing stops right away; the area is closed once the
        // removals already in progress finish, so nothing is left suspended.
        internal static void DesligadoPeloServidor()
        {
            if (trabalhando) abortar = true;
            else if (Ativo) Fechar();
        }
        // Whatever the player was doing, the area goes away as soon as there is nothing left in flight.
        internal static void FecharSeParado()
        {
            // contando is checked here as well, so an area in its countdown is not closed from
            // under Contagem.
            if (!trabalhando && !contando && Ativo) Fechar();
        }
        /// <summary>
        /// Closes any confirmation first, then drops the lock, hides the ring, clears marks and
        /// empties the selection. It does not touch trabalhando or contando. A running Contagem
        /// notices Ativo is false and stops by itself.
        /// </summary>
        internal static void Fechar()
        {
            if (Confirmando) FecharConfirmacao();
            Ativo = false;
            travado = false;
            Anel.Esconder();
            Obra.LimparMarcas();
            pecas.Clear();
        }

        // Enquanto o servidor examina o pedido, a area que o jogador ja viu continua na tela. Assim a tentativa nao parece cancelada.
        internal static bool Ocupada => trabalhando || contando || criandoPedido;

        /// <summary>
        /// Written as a coroutine but finishes in the frame it starts. The flag blocks re-entry,
        /// and finally clears it even if linking throws. Update has already set travado before
        /// starting it.
        /// </summary>
        private static IEnumerator CriarPedido()
        {
            if (criandoPedido || !BancadaObra.PodeVincular()) yield break;
            criandoPedido = true;
            try
            {
                BancadaPedido.VincularDesmonte(BancadaObra.Ativa, centro, raio);
                travado = true;
                Plugin.Avisar("Área de desconstrução vinculada.");
            }
            finally
            {
                criandoPedido = false;
            }
        }

        /// <summary>
        /// Restores a locked area without asking anything. Analisar then fills the selection and
        /// problem list for it.
        /// </summary>
        internal static void TravarPedido(Vector3 ponto, float tamanho)
        {
            centro = ponto;
            raio = raioAlvo = tamanho;
            travado = true;
            Ativo = true;
            Analisar();
        }

        /// <summary>
        /// Refused while a run or countdown is under way. Otherwise it restores a locked area,
        /// analyses it and opens the confirmation.
        /// </summary>
        internal static void AbrirPedido(Vector3 ponto, float tamanho)
        {
            if (trabalhando || contando) return;
            if (!Rede.Liberado() || !Rede.Desmontar) { Avisar("Você não pode fazer isso"); return; }
            // Clears a stale Confirmando first, so Perguntar is not blocked by a window that is
            // already gone.
            SincronizarConfirmacao();
            centro = ponto;
            raio = raioAlvo = tamanho;
            travado = true;
            Ativo = true;
            Analisar();
            Perguntar();
        }

        /// <summary>
        /// abortar stops Executar at its next check. Clearing contando and closing, which drops
        /// Ativo, ends a countdown in progress.
        /// </summary>
        internal static void CancelarPedido()
        {
            abortar = true;
            contando = false;
            Fechar();
        }

        /// <summary>
        /// Same as CancelarPedido, but it also drops the bench link to the removal area.
        /// </summary>
        internal static void CancelarAoTrocarFuncao()
        {
            abortar = true;
            contando = false;
            BancadaPedido.CancelarVinculoDesmonte();
            Fechar();
        }

        /// <summary>
        /// Horizontal test with a 2 m margin beyond the radius. Squared distances avoid a square
        /// root. Example: radius 3 and a point 4.5 m away gives 20.25 &lt;= 25, so the point
        /// counts.
        /// </summary>
        internal static bool NoCirculo(Vector3 p)
        {
            float dx = p.x - centro.x, dz = p.z - centro.z;
            return dx * dx + dz * dz <= (raio + 2f) * (raio + 2f);
        }

        internal static void Update()
        {
            // Runs every frame, even with the tool closed, so the flag follows the vanilla window.
            SincronizarConfirmacao();
            // During a run or while linking, nothing here moves, and the ring keeps its last drawn
            // state.
            if (!Ativo || trabalhando || criandoPedido) return;
            if (Player.m_localPlayer == null) { Fechar(); return; }
            // Without the hammer the ring hides, but the area and its state are kept.
            if (!Plugin.ComMartelo()) { Anel.Esconder(); return; }

            // The change eases toward the target: nudges are small, timed holds are not a jump.
            raio = Mathf.MoveTowards(raio, raioAlvo, Time.deltaTime * Mathf.Max(20f, Mathf.Abs(raioAlvo - raio) * 12f));

            // The ring uses the eased radius. The easing speed is at least 20 m/s, or 12 times the
            // remaining gap: a 10 m gap moves at 120 m/s.
            Anel.Mostrar(centro, raio);
            // During the countdown the ring is still drawn, but nothing can change.
            if (contando) return;

            // Mark locked: the zone is frozen — clicking again places nothing new; only the cancel
            // button gives the mark up and opens it to changes again.
            if (travado) return;
            // Keys aren't read with the mouse free: clicks and wheel belong to the game there.
            if (!Plugin.UiLivre()) return;

            // On the workbench the wheel zooms the camera, so here it changes the radius.
            bool rapido = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // Only the sign of the wheel value matters. One notch or key press moves the target
            // one step.
            float roda = Plugin.Roda();
            // Step is 0.5 m, or 2 m while Shift is held.
            float passo = rapido ? 2f : 0.5f;
            if (roda > 0 || Input.GetKeyDown(Plugin.TeclaSubir.Value)) raioAlvo += passo;
            // The target never drops below 1 m; growing has no cap here. Example: target 1.5 with
            // Shift down gives max(1, -0.5) = 1.
            if (roda < 0 || Input.GetKeyDown(Plugin.TeclaDescer.Value)) raioAlvo = Mathf.Max(1f, raioAlvo - passo);

            // The center follows the sight while the mark isn't locked.
            if (!travado && GameCamera.instance != null)
            {
                Transform cam = GameCamera.instance.transform;
                // Casts 120 m from the camera against terrain, pieces, default and static layers.
                // On a miss the center stays where it was.
                if (Physics.Raycast(cam.position, cam.forward, out RaycastHit olho, 120f,
                    LayerMask.GetMask("terrain", "piece", "Default", "static_solid")))
                    centro = olho.point;
            }

            if (Time.time >= proxima)
            {
                // A full analysis walks every loaded piece, so it runs at most four times per
                // second.
                proxima = Time.time + 0.25f;
                Analisar();
            }

            // One click or [E] freezes the current circle and links it to the bench.
            if (Input.GetMouseButtonDown(0) || Input.GetKeyDown(Plugin.TeclaConfirmar.Value))
            {
                // The target is snapped so the final analysis and the link use the chosen size
                // rather than an eased value.
                raio = raioAlvo;
                Analisar();
                // Only these four conditions block the lock. Other problems, such as distance or
                // missing wood, are left to Executar, which runs Analisar again and refuses on any
                // problem.
                if (pecas.Count == 0 || !Rede.Liberado() || !Rede.Desmontar || !PrivateArea.CheckAccess(centro, raio, false, false))
                {
                    if (problemas.Count > 0) Avisar(problemas[0]);
                    return;
                }
                // The lock is set before the coroutine starts, so the next Update returns early
                // even if linking has not finished.
                travado = true;
                Plugin.Instancia.StartCoroutine(CriarPedido());
            }
        }

        // The manager can take the confirmation away from underneath. That window is vanilla, so
        // the flag is checked against it rather than being kept in sync by hand from inside it.
        private static void SincronizarConfirmacao()
        {
            if (Confirmando && !ConfirmacaoVanilla.Aberta) Confirmando = false;
        }

        /// <summary>
        /// No second window opens if one is already pending or another popup is visible. Yes starts
        /// the countdown; no only clears the flag, so the area stays locked.
        /// </summary>
        private static void Perguntar()
        {
            SincronizarConfirmacao();
            if (Confirmando || UnifiedPopup.IsVisible()) return;
            Confirmando = true;
            ConfirmacaoVanilla.Abrir("Desmontar as " + pecas.Count + " peças selecionadas?",
                () =>
                {
                    Confirmando = false;
                    Plugin.Instancia.StartCoroutine(Contagem());
                },
                () => { Confirmando = false; });
        }

        private static void FecharConfirmacao()
        {
            Confirmando = false;
            ConfirmacaoVanilla.Fechar();
        }

        /// <summary>
        /// Shows the text for 7 s of unscaled time at the bottom of the screen and also sends it
        /// through Plugin.Dizer.
        /// </summary>
        private static void Avisar(string texto)
        {
            avisoInferior = texto;
            avisoAte = Time.unscaledTime + 7f;
            Plugin.Dizer(texto);
        }

        internal static void OnGUI()
        {
            // A live warning takes priority over the progress line; the two are never drawn
            // together.
            if (Time.unscaledTime < avisoAte && !string.IsNullOrEmpty(avisoInferior)) DesenharAvisoPequeno(avisoInferior);
            else if (trabalhando) DesenharProgressoPequeno();
            // The cancel button appears only for a locked area with nothing pending or running and
            // the mouse free. It unlinks the bench, closes the tool and clears the tool selection.
            if (Ativo && travado && !Confirmando && !contando && !trabalhando && Plugin.UiLivre() &&
                GUI.Button(new Rect(16, Screen.height - 96, 280, 36), "Cancelar área de desconstrução"))
            {
                BancadaPedido.CancelarVinculoDesmonte();
                Fechar();
                Ferramentas.CancelarSelecao();
                Avisar("Área de desconstrução cancelada.");
            }
            if (!Confirmando) return;
            // A confirmation left open after the tool closed or the player vanished is closed
            // here.
            if (!Ativo || Player.m_localPlayer == null) { FecharConfirmacao(); return; }
        }

        private static void DesenharProgressoPequeno()
        {
            DesenharAvisoPequeno("Desmontando · " + progresso + " / " + totalProgresso + " peças");
        }

        private static void DesenharAvisoPequeno(string texto)
        {
            if (estiloAviso == null)
            {
                estiloAviso = new GUIStyle(GUI.skin.label);
                estiloAviso.fontSize = 14;
                estiloAviso.alignment = TextAnchor.MiddleCenter;
                estiloAviso.wordWrap = true;
                estiloAviso.normal.textColor = new Color(0.96f, 0.93f, 0.83f);
            }
            Matrix4x4 anterior = GUI.matrix;
            // Scales up only on screens taller than 1080: 2160 gives 2, while 720 stays at 1 and
            // is not shrunk.
            float escala = Mathf.Max(1f, Screen.height / 1080f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(escala, escala, 1f));
            try
            {
                float largura = Screen.width / escala, altura = Screen.height / escala;
                // Layout is in scaled units. The box is at most 500 wide and keeps 16 on each
                // side.
                float caixa = Mathf.Min(500f, largura - 32f);
                float calculada = estiloAviso.CalcHeight(new GUIContent(texto), caixa);
                // The label height follows the wrapped text but is clamped to 32–120, and the box
                // sits 60 above the bottom edge, centred.
                float altura2 = Mathf.Clamp(calculada, 32f, 120f);
                GUI.Label(new Rect((largura - caixa) / 2f, altura - 60f - altura2, caixa, altura2), texto, estiloAviso);
            }
            finally
            {
                // Restored in finally, so later GUI drawing is never left scaled.
                GUI.matrix = anterior;
            }
        }

        private static string BancadaAusente(List<Piece> selecionadas)
        {
            return BancadasDesmonte.Mensagem(selecionadas, Obra.Nome);
        }

        /// <summary>
        /// A piece qualifies only if it is not a bench, was placed by a player, can be removed, is
        /// neither ship nor cart, was created by the local player, and lies within the radius.
        /// </summary>
        private static bool Removivel(Piece p)
        {
            // Bench pieces are never candidates: taking one down would hand the whole stock back.
            if (BancadaObra.Eh(p) || BancadaPedido.EhDesmonte(p)) return false;
            if (p == null || !p.IsPlacedByPlayer() || !p.m_canBeRemoved) return false;
            // Ships and carts carry pieces of their own; taking them down one at a time would
            // leave the vehicle behind.
            if (p.GetComponent<Ship>() != null || p.GetComponent<Vagon>() != null) return false;
            if (Player.m_localPlayer == null || p.GetCreator() != Player.m_localPlayer.GetPlayerID()) return false;
            // Horizontal distance with no margin, tighter than the 2 m margin of NoCirculo.
            Vector3 d = p.transform.position - centro; d.y = 0;
            return d.magnitude <= raio;
        }

        // Everything the selection holds, folded by item. The items the chests were carrying are
        // listed separately when asked for.
        private static void Somar(List<Piece> l, Dictionary<string, int> mat, Dictionary<string, GameObject> prefabs, List<ItemDrop.ItemData> itens)
        {
            // Adds the recoverable requirement amounts by shared item name, keeping the latest
            // prefab seen for each name. Example: two pieces needing 2 wood each give wood 4.
            // Chest contents are collected by reference, and only when a list is passed.
            foreach (Piece p in l)
            {
                foreach (Piece.Requirement r in p.m_resources)
                {
                    if (r.m_resItem == null || !r.m_recover || r.m_amount <= 0) continue;
                    string nome = r.m_resItem.m_itemData.m_shared.m_name;
                    mat.TryGetValue(nome, out int atual);
                    mat[nome] = atual + r.m_amount;
                    prefabs[nome] = r.m_resItem.gameObject;
                }
                Container container = p.GetComponentInChildren<Container>();
                if (container != null && container.GetInventory() != null && itens != null)
                    foreach (ItemDrop.ItemData it in container.GetInventory().GetAllItems()) itens.Add(it);
            }
        }

        // Each pile of one item comes back as as many stacks as it needs: 2000 arrows, 50 per
        // stack, are forty slots, not one.
        private static int Pilhas(Dictionary<string, int> mat, Dictionary<string, GameObject> prefabs, int itens)
        {
            // Each chest item takes one slot. Each material needs ceil(amount / stack size) slots,
            // counting 50 per stack when the prefab has no ItemDrop. Example: 101 wood at 50 per
            // stack is (101 + 49) / 50 = 3 slots. A negative starting count lowers the total.
            int vagas = itens;
            foreach (KeyValuePair<string, int> kv in mat)
            {
                ItemDrop outro = prefabs[kv.Key].GetComponent<ItemDrop>();
                int maximo = outro != null ? Mathf.Max(1, outro.m_itemData.m_shared.m_maxStackSize) : 50;
                vagas += (kv.Value + maximo - 1) / maximo;
            }
            return vagas;
        }

        // The chest piece that will be put down to hold what comes back.
        private static Piece PecaBau()
        {
            // The chest piece comes from BauDaObra. Null here makes Analisar report the chest as
            // missing.
            Piece comum = BauDaObra.PecaComum();
            GameObject bau = comum != null ? comum.gameObject : null;
            return bau != null ? bau.GetComponent<Piece>() : null;
        }

        // A fresh chest costs what its prefab asks for. The cost is read off the prefab that will
        // really be placed, never typed out here, so the coverage below cannot drift from it.
        private static int MadeiraPorBau(Piece bau, out string nomeMadeira)
        {
            // The first requirement with a positive amount is taken as the wood and its amount as
            // the price. With no such requirement the cost is 0, and callers divide by at least 1.
            foreach (Piece.Requirement r in bau.m_resources)
            {
                if (r.m_resItem != null && r.m_amount > 0)
                {
                    nomeMadeira = r.m_resItem.m_itemData.m_shared.m_name;
                    return r.m_amount;
                }
            }
            nomeMadeira = "$item_wood";
            return 0;
        }

        private static void Analisar()
        {
            // Both lists are cleared first. An early return therefore leaves an empty selection,
            // but resumo keeps its previous text.
            problemas.Clear(); pecas.Clear();
            Player pl = Player.m_localPlayer;
            // Without a usable bench nothing else is checked, so the bench message is the only
            // problem.
            if (!BancadaObra.Disponivel()) { problemas.Add("Use uma bancada de obra sua."); return; }
            // Each pass walks every loaded piece; the tool redoes that every 0.25 s.
            var tudo = new List<Piece>();
            // The radius is unbounded, so every loaded piece is fetched and Removivel does the
            // filtering.
            Piece.GetAllPiecesInRadius(centro, float.MaxValue, tudo);
            foreach (Piece p in tudo) if (Removivel(p)) pecas.Add(p);
            // Done before the other checks, so volumesBaus matches this selection when VaziosPerto
            // runs below.
            PrepararDestinoBaus(pl);
            // Each refusal also asks the server again, so the answer can change on a later pass.
            if (!Rede.Liberado() || !Rede.Desmontar) { problemas.Add("servidor não liberou"); Rede.Pedir(); }
            if (Vector3.Distance(pl.transform.position, centro) > 60f) problemas.Add("chegue mais perto (até 60 m)");
            if (!PrivateArea.CheckAccess(centro, raio, false, false)) problemas.Add("a área tem proteção (ward) que não é sua");
            if (pecas.Count == 0) problemas.Add("nenhuma construção de jogador no círculo");
            string bancada = BancadaAusente(pecas);
            if (bancada != null) problemas.Add(bancada);
            Piece bauPeca = PecaBau();
            if (bauPeca == null) { problemas.Add("o jogo não tem " + PrefabBau); return; }
            var mat = new Dictionary<string, int>();
            var prefabs = new Dictionary<string, GameObject>();
            var itens = new List<ItemDrop.ItemData>();
            Somar(pecas, mat, prefabs, itens);
            int custo = MadeiraPorBau(bauPeca, out string nomeMadeira);
            // Each fresh chest is counted as 10 slots.
            int vagasPorBau = 10;
            mat.TryGetValue(nomeMadeira, out int madeiraVolta);
            vazios = VaziosPerto(pl);
            // Free slots in existing chests absorb chest items first. Example: 12 items and 15
            // free slots pass -3, which leaves room for three more material stacks.
            bausPrecisa = Baus(mat, prefabs, itens.Count - Vagas(vazios), nomeMadeira, custo, vagasPorBau);
            avisoChao = "";
            // Coverage counts the wood that comes back plus the wood carried. Example: 30 back and
            // 10 carried at a price of 10 cover 4 chests.
            int cobertura = (madeiraVolta + pl.GetInventory().CountItems(nomeMadeira)) / Mathf.Max(1, custo);
            if (cobertura < bausPrecisa)
            {
                avisoChao = cobertura == 0 ? "sem madeira para baú: tudo fica no chão"
                                           : "madeira só para " + cobertura + " baú(s): o resto fica no chão";
                problemas.Add("Pegue madeira suficiente para os baús antes de desconstruir.");
            }
            var sb = new StringBuilder();
            // Invariant culture, with the radius printed as a whole number of metres.
            sb.Append(string.Format(CultureInfo.InvariantCulture, "raio {0:0} m — {1} peças, {2} itens de baús → {3} baú(s) novos\n",
                raio, pecas.Count, itens.Count, bausPrecisa));
            var lista = new List<string>();
            foreach (KeyValuePair<string, int> kv in mat) lista.Add(Obra.Nome(kv.Key) + " " + kv.Value);
            // Sorted by display name under the current culture, so the order matches what the
            // player reads.
            lista.Sort((a, b) => System.StringComparer.CurrentCulture.Compare(a, b));
            volta = string.Join(", ", lista.ToArray());
            sb.Append("volta: " + volta);
            if (avisoChao.Length > 0) sb.Append("\n<color=orange>" + avisoChao + "</color>");
            resumo = sb.ToString();
        }

        // The player's own chests near the active bench, free to use and clear of the pieces being
        // taken down, nearest to the bench first.
        private static List<Container> VaziosPerto(Player pl)
        {
            // Keeps only the player's own idle chests of the supply prefab, outside the selection
            // volumes with a 1.5 m margin, within RaioBau of the bench and accepted by BauDaObra.
            // With no active bench the list is empty.
            var lista = new List<Container>();
            if (pl == null) return lista;
            var tudo = new List<Piece>();
            Piece.GetAllPiecesInRadius(centro, float.MaxValue, tudo);
            foreach (Piece p in tudo)
            {
                if (p == null || !p.IsPlacedByPlayer() || p.GetCreator() != pl.GetPlayerID()) continue;
                Container c = p.GetComponentInChildren<Container>();
                if (c == null || c.GetInventory() == null || c.IsInUse()) continue;
                if (Utils.GetPrefabName(p.gameObject) != PrefabBau) continue;
                if (!BuscaLocaisBaus.Fora(p.transform.position, volumesBaus, 1.5f)) continue;
                if (BancadaObra.Ativa == null ||
                    Vector3.Distance(c.transform.position, BancadaObra.Ativa.transform.position) > Plugin.RaioBau.Value)
                    continue;
                if (BauDaObra.Eh(c)) lista.Add(c);
            }
            // Sorted by squared distance from the bench, or from the player if no bench is set, so
            // nearer chests fill first.
            Vector3 origem = BancadaObra.Ativa != null ? BancadaObra.Ativa.transform.position : pl.transform.position;
            lista.Sort((a, b) =>
            {
                Vector3 da = a.transform.position - origem, db = b.transform.position - origem;
                return da.sqrMagnitude.CompareTo(db.sqrMagnitude);
            });
            return lista;
        }

        // Free slots across the given chests.
        private static int Vagas(List<Container> l)
        {
            int n = 0;
            // Counts empty slots only; partly filled stacks add nothing.
            foreach (Container c in l) n += c.GetInventory().GetEmptySlots();
            return n;
        }

        // How many fresh chests are needed. The wood the chests consume leaves the pile, which can
        // spare a chest.
        private static int Baus(Dictionary<string, int> mat, Dictionary<string, GameObject> prefabs, int itens, string nomeMadeira, int custo, int vagas)
        {
            // Tries n = 0 to 99, taking n × price off the returned wood each time, and returns the
            // first n whose slots hold every stack. Example: stone 120 and wood 30, 50 per stack,
            // price 10. At n = 0 that is 4 stacks in 0 slots. At n = 1 wood drops to 20, still 4
            // stacks, and 10 slots are enough, so the answer is 1. Returns 100 if no n fits.
            mat.TryGetValue(nomeMadeira, out int acumulado);
            for (int n = 0; n < 100; n++)
            {
                var futuro = new Dictionary<string, int>(mat);
                // Only wood that actually comes back is reduced. If no wood returns, the pile
                // stays as it is.
                if (acumulado > 0) futuro[nomeMadeira] = Mathf.Max(0, acumulado - n * custo);
                if (futuro.ContainsKey(nomeMadeira) && futuro[nomeMadeira] == 0) futuro.Remove(nomeMadeira);
                if (n * vagas >= Pilhas(futuro, prefabs, itens)) return n;
            }
            return 100;
        }

        /// <summary>
        /// Asks PostoDaObra whether the chest piece fits at p and hands back the landing height in
        /// y.
        /// </summary>
        internal static bool BomLugar(Vector3 p, out float y)
        {
            Piece bau = PecaBau();
            bool bom = PostoDaObra.Bom(bau, p, Quaternion.identity, null, out Vector3 pouso);
            y = pouso.y;
            return bom;
        }
        // The first supply slot runs along the chosen side, with a small gap from the zone. The
        // rest continue beyond it, so the chests remain accessible and outside the selected pieces.
        private static void PrepararDestinoBaus(Player pl)
        {
            // The side facing the player is only chosen while unlocked, so a locked area keeps its
            // last direction. When the player stands within 0.1 m of the center, forward is used.
            if (!travado && pl != null)
            {
                direcaoBaus = pl.transform.position - centro;
                direcaoBaus.y = 0f;
                if (direcaoBaus.sqrMagnitude < .01f) direcaoBaus = Vector3.forward;
                direcaoBaus.Normalize();
            }

            limiteBaus = 0f;
            bool primeira = true;
            // The volumes are rebuilt on every pass from the current selection.
            volumesBaus.Clear();
            foreach (Piece p in pecas)
            {
                if (p == null) continue;
                if (primeira)
                {
                    areaBaus = new Bounds(p.transform.position, Vector3.zero);
                    primeira = false;
                }
                else areaBaus.Encapsulate(p.transform.position);
                limiteBaus = Mathf.Max(limiteBaus, Vector3.Dot(p.transform.position - centro, direcaoBaus));
                foreach (Collider col in p.GetComponentsInChildren<Collider>())
                {
                    // Trigger colliders are skipped; only solid shapes keep chests away.
                    if (col.isTrigger) continue;
                    Bounds b = col.bounds;
                    volumesBaus.Add(b);
                    areaBaus.Encapsulate(b);
                    float projetado = Vector3.Dot(b.center - centro, direcaoBaus) +
                        Mathf.Abs(direcaoBaus.x) * b.extents.x + Mathf.Abs(direcaoBaus.z) * b.extents.z;
                    limiteBaus = Mathf.Max(limiteBaus, projetado);
                }
            }
            // With no selected pieces, the area defaults to a square box twice the radius wide
            // around the center.
            if (primeira) areaBaus = new Bounds(centro, new Vector3(raio * 2, 1, raio * 2));
        }

        private static IEnumerator Lugares(int n, List<Vector3> lugares)
        {
            Player pl = Player.m_localPlayer;
            var usados = new BuscaLocaisBaus.Resultado();
            // Searches near the bench, or the center if there is none, avoiding the selection
            // volumes. The callback stops the search on abort, a different player, a lost bench or
            // a server refusal. Spots found are added to lugares.
            yield return BuscaLocaisBaus.PertoDaMesa(
                PecaBau(), BancadaObra.Ativa != null ? BancadaObra.Ativa.transform.position : centro, centro, volumesBaus, Obra.Mar,
                n, lugares, () => abortar || Player.m_localPlayer != pl || !BancadaObra.Disponivel() || !Rede.Desmontar,
                PostoDaObra.Bom, usados);
            Plugin.Dizer("Busca de baus: " + lugares.Count + "/" + n + " reservados; " +
                usados.Candidatos + " locais, ate " + usados.Distancia.ToString("0.0", CultureInfo.InvariantCulture) +
                " m do centro.");
        }

        private static IEnumerator Executar()
        {
            // Set before the try, so the finally block always has a matching flag to clear.
            trabalhando = true;
            progresso = 0;
            totalProgresso = pecas.Count;
            abortar = false;
            // Chests placed during this run. If the run stops before finalizado is set, the
            // finally block removes the ones that are still empty.
            var bausReservados = new List<Container>();
            bool finalizado = false;
            try
            {
            // The player is captured once; the chest search stops if the local player changes.
            Player pl = Player.m_localPlayer;
            Rede.Pedir();
            float ate = Time.time + 5f;
            while (!Rede.Respondeu && Time.time < ate) yield return null;
            // The selection, chest count and problems are rebuilt after the server reply. Any
            // problem, including missing wood, stops the run, and server refusals are shown as the
            // generic message.
            Analisar();
            if (problemas.Count > 0) { Avisar(problemas[0].StartsWith("servidor") ? "Você não pode fazer isso" : problemas[0]); yield break; }
            // Chests someone has open would change contents mid-run, so the run stops before
            // anything is placed.
            foreach (Piece p in pecas)
            {
                Container cheio = p.GetComponentInChildren<Container>();
                if (cheio != null && cheio.IsInUse())
                {
                    Avisar("Não interaja com os baús durante a desconstrução. Feche-os e confirme novamente.");
                    yield break;
                }
            }
            if (abortar || !Rede.Liberado() || !Rede.Desmontar)
            { Avisar("Você não pode fazer isso"); yield break; }

            // The exact selection shown to the player is asked about again.
            var fixadas = new List<Piece>(pecas);
            // The fixed list is what the server approves. The request id ties the reply to this
            // exact call.
            string pedido = Gate.PedirDesmonte(centro, raio, fixadas);
            // Waits up to 8 s. ConsumirDesmonte then decides, whether or not the reply came in
            // time.
            float esperarResposta = Time.time + 8f;
            while (!Gate.RespondeuDesmonte(pedido) && Time.time < esperarResposta) yield return null;
            if (!Gate.ConsumirDesmonte(pedido, centro, raio, fixadas, out string erroDesmonte))
            {
                Plugin.Dizer("desmonte recusado: " + erroDesmonte);
                Avisar("Você não pode fazer isso");
                yield break;
            }

            // The bench check runs on the approved list, not on a later analysis.
            string bancada = BancadaAusente(fixadas);
            if (bancada != null) { Avisar(bancada); yield break; }

            Piece bauPeca = PecaBau();
            int custo = MadeiraPorBau(bauPeca, out string nomeMadeira);
            var todas = new List<Piece>(pecas);
            // The supply chests are only placed once the server has accepted the removal.
            Obra.LimparMarcas();
            var lugares = new List<Vector3>();
            // Either every needed spot is found or nothing is placed, so the build stays intact on
            // a shortfall.
            yield return Lugares(bausPrecisa, lugares);
            if (lugares.Count < bausPrecisa)
            {
                Avisar("Não encontrei espaço seco e apoiado suficiente na área carregada. A construção foi preservada.");
                yield break;
            }
            if (abortar || !Rede.Liberado() || !Rede.Desmontar) yield break;
            foreach (Vector3 lugar in lugares)
            {
                Quaternion giro = PostoDaObra.Olhar(centro, lugar);
                // One frame passes after placing, then the new chest is found within 0.6 m. It
                // must belong to the player, be of the supply prefab, be empty, and not be
                // reserved already.
                pl.PlacePiece(bauPeca, lugar, giro, false, false);
                yield return null;
                var nova = new List<Piece>();
                Piece.GetAllPiecesInRadius(lugar, .6f, nova);
                Container destino = null;
                foreach (Piece q in nova)
                {
                    if (q != null && q.GetCreator() == pl.GetPlayerID() && Utils.GetPrefabName(q.gameObject) == PrefabBau)
                    {
                        Container conteudo = q.GetComponentInChildren<Container>();
                        if (conteudo != null && conteudo.GetInventory().NrOfItems() == 0 && !bausReservados.Contains(conteudo)) { destino = conteudo; break; }
                    }
                }
                if (destino == null)
                {
                    Avisar("Não foi possível preparar todos os baús; a construção foi preservada.");
                    yield break;
                }
                BauDaObra.Marcar(destino);
                bausReservados.Add(destino);
            }

            // Everything is first tried on copies of the chests; if it would not all fit, nothing
            // is taken down.
            var simulacao = new List<Inventory>();
            // The rehearsal covers the nearby chests plus the reserved ones. Each inventory is
            // copied by saving it and loading the bytes into a new Inventory, so the real ones are
            // untouched.
            var conferir = VaziosPerto(pl);
            foreach (Container c in bausReservados) if (!conferir.Contains(c)) conferir.Add(c);
            foreach (Container c in conferir)
            {
                Inventory real = c.GetInventory();
                var copia = new Inventory("Conferência", null, real.GetWidth(), real.GetHeight());
                var pacote = new ZPackage();
                real.Save(pacote);
                copia.Load(new ZPackage(pacote.GetArray()));
                simulacao.Add(copia);
            }
            var matPrevisto = new Dictionary<string, int>();
            var prefabsPrevistos = new Dictionary<string, GameObject>();
            var itensPrevistos = new List<ItemDrop.ItemData>();
            Somar(todas, matPrevisto, prefabsPrevistos, itensPrevistos);
            matPrevisto.TryGetValue(nomeMadeira, out int madeiraVolta);
            // The reserved chests' price comes off the returned wood, as in the real pass, before
            // anything is rehearsed.
            matPrevisto[nomeMadeira] = Mathf.Max(0, madeiraVolta - bausReservados.Count * custo);
            foreach (KeyValuePair<string, int> kv in matPrevisto)
            {
                if (kv.Value <= 0) continue;
                ItemDrop.ItemData previsto = prefabsPrevistos[kv.Key].GetComponent<ItemDrop>().m_itemData.Clone();
                previsto.m_stack = kv.Value;
                // A non-null result from Transferir is a leftover that did not fit, so the run
                // stops with the build intact.
                if (GuardarEmBaus.Transferir(simulacao, previsto) != null)
                {
                    Avisar("Não há capacidade suficiente nos baús; a construção foi preservada.");
                    yield break;
                }
            }
            foreach (ItemDrop.ItemData item in itensPrevistos)
            {
                if (GuardarEmBaus.Transferir(simulacao, item) != null)
                {
                    Avisar("Não há capacidade para os itens dos baús; a construção foi preservada.");
                    yield break;
                }
            }
            if (abortar || !Rede.Liberado() || !Rede.Desmontar) yield break;
            // Every piece is checked again, since time has passed since the server approved it. A
            // missing piece or a chest now in use stops the run.
            foreach (Piece q in todas)
            {
                if (q == null || !Removivel(q))
                {
                    Avisar("A seleção mudou; confirme a desmontagem novamente.");
                    yield break;
                }
                Container cheio = q.GetComponentInChildren<Container>();
                if (cheio != null && cheio.IsInUse())
                {
                    Avisar("Feche os baús antes de desconstruir.");
                    yield break;
                }
            }
            // From here on the reserved chests stay, whatever happens next.
            finalizado = true;
            // extras collects clones of the chest contents, so the items survive RemoveAll below.
            var extras = new List<ItemDrop.ItemData>();
            foreach (Piece p in todas)
            {
                Container c = p.GetComponentInChildren<Container>();
                if (c == null || c.GetInventory() == null || c.GetInventory().NrOfItems() == 0) continue;
                // Ownership is claimed for non-empty chests and checked one frame later.
                // finalizado is already true, so stopping here keeps the placed chests.
                ZNetView zn = c.GetComponentInParent<ZNetView>();
                if (zn != null) zn.ClaimOwnership();
            }
            yield return null;
            foreach (Piece p in todas)
            {
                Container c = p.GetComponentInChildren<Container>();
                if (c == null || c.GetInventory() == null || c.GetInventory().NrOfItems() == 0) continue;
                ZNetView dono = c.GetComponentInParent<ZNetView>();
                if (dono == null || !dono.IsOwner())
                {
                    Avisar("outro jogador está com um baú do círculo — tente de novo");
                    yield break;
                }
            }
            foreach (Piece p in todas)
            {
                Container c = p.GetComponentInChildren<Container>();
                if (c == null || c.GetInventory() == null || c.GetInventory().NrOfItems() == 0) continue;
                foreach (ItemDrop.ItemData it in c.GetInventory().GetAllItems()) extras.Add(it.Clone());
                c.GetInventory().RemoveAll();
            }

            var mat = new Dictionary<string, int>();
            var prefabs = new Dictionary<string, GameObject>();
            Plugin.Dizer("desmontando " + todas.Count + " peças...");
            // Highest first by position y, with a destroyed piece sorting as height 0, so upper
            // pieces go before the ones holding them up.
            todas.Sort((a, b) => (b != null ? b.transform.position.y : 0f).CompareTo(a != null ? a.transform.position.y : 0f));
            Desmontar.Segurando = true;
            int contado = 0;
            var takenDown = new List<Piece>();
            foreach (Piece p in todas)
            {
                if (abortar) break;
                if (p == null) continue;
                takenDown.Add(p);
                progresso = takenDown.Count;
                // Material is summed one piece at a time, so after an abort only the pieces
                // actually removed count.
                var dono = new List<Piece> { p };
                Somar(dono, mat, prefabs, null);
                WearNTear wnt = p.GetComponent<WearNTear>();
                // Pieces with WearNTear use its removal. Others are destroyed through ZNetScene
                // after claiming ownership, and only if their net view is valid.
                if (wnt != null) wnt.Remove(true);
                else
                {
                    ZNetView zn = p.GetComponent<ZNetView>();
                    if (zn != null && zn.IsValid()) { zn.ClaimOwnership(); ZNetScene.instance.Destroy(p.gameObject); }
                }
                // Hundreds of pieces in one burst are a lot for the game to absorb at once; a
                // pause every twenty keeps the frame time normal.
                if (++contado % 20 == 0) yield return null;
            }
            // A one-second pause before the storing stage.
            yield return new WaitForSeconds(1f);
            // After an abort no chest price is charged, since bausPrecisa becomes 0. Support
            // chests are skipped, and only the reserved chests receive what came back.
            if (abortar)
            {
                bausPrecisa = 0;
                Plugin.Dizer("desmonte parado em " + takenDown.Count + "/" + todas.Count + " peças; o que já saiu ficou no chão");
                Avisar("Você não pode fazer isso");
            }

            var inventariosSuporte = new List<Inventory>();
            if (!abortar)
            {
                // Nearby chests are found again, excluding the reserved ones. Ownership is
                // claimed, and one frame later only chests that are owned, idle and accepted by
                // BauDaObra are kept.
                var proximos = VaziosPerto(pl);
                proximos.RemoveAll(c => bausReservados.Contains(c));
                foreach (Container c in proximos)
                {
                    ZNetView zn = c.GetComponentInParent<ZNetView>();
                    if (zn != null && zn.IsValid()) zn.ClaimOwnership();
                }
                yield return null;
                foreach (Container c in proximos)
                {
                    ZNetView dono = c.GetComponentInParent<ZNetView>();
                    if (dono != null && dono.IsValid() && dono.IsOwner() && !c.IsInUse() && BauDaObra.Eh(c))
                        inventariosSuporte.Add(c.GetInventory());
                }
                bausPrecisa = bausReservados.Count;
            }

            var lugaresUsados = new List<Vector3>(lugares);
            if (lugaresUsados.Count < bausPrecisa)
            {
                Avisar("só achei lugar seco para " + lugaresUsados.Count + " de " + bausPrecisa + " baú(s); o resto fica no chão");
                bausPrecisa = lugaresUsados.Count;
            }
            // The wood the chests cost comes off what came back first, then off the player.
            mat.TryGetValue(nomeMadeira, out int acumulado);
            // Example: 2 chests at price 10 cost 20. With 15 wood back, all 15 are used. If the
            // backpack holds 3, that is short of 5, so bausPrecisa becomes (15 + 3) / 10 = 1.
            // Min(3, 10 − 15) clamps to 0, so nothing is taken from the backpack, and the 5
            // surplus wood goes back to the pile.
            int coberto = bausPrecisa * custo;
            int usado = Mathf.Min(acumulado, coberto);
            mat[nomeMadeira] = acumulado - usado;
            if (mat[nomeMadeira] <= 0) mat.Remove(nomeMadeira);
            if (coberto > usado)
            {
                int naMochila = pl.GetInventory().CountItems(nomeMadeira);
                if (naMochila < coberto - usado) bausPrecisa = (usado + naMochila) / Mathf.Max(1, custo);
                pl.GetInventory().RemoveItem(nomeMadeira, Mathf.Max(0, Mathf.Min(naMochila, bausPrecisa * custo - usado)), -1, true);
                if (usado > bausPrecisa * custo)
                    mat[nomeMadeira] = (mat.ContainsKey(nomeMadeira) ? mat[nomeMadeira] : 0) + usado - bausPrecisa * custo;
            }

            // Support chests come first and the reserved chests after, with no inventory listed
            // twice.
            var destinos = new List<Inventory>(inventariosSuporte);
            foreach (Container c in bausReservados)
                if (c != null && !destinos.Contains(c.GetInventory())) destinos.Add(c.GetInventory());

            // Materials are stored in display-name order, then chest contents in the same order.
            var porItemOrdenado = new List<string>(mat.Keys);
            porItemOrdenado.Sort((a, b) => System.StringComparer.CurrentCulture.Compare(Obra.Nome(a), Obra.Nome(b)));
            extras.Sort((a, b) => System.StringComparer.CurrentCulture.Compare(Obra.Nome(a.m_shared.m_name), Obra.Nome(b.m_shared.m_name)));
            var aindaNaoCouberam = new List<ItemDrop.ItemData>();
            int naoCouberam = 0;
            // Leftovers fall at the first chest spot, or at the player when no spot was used.
            Vector3 queda = lugaresUsados.Count > 0 ? lugaresUsados[0] : pl.transform.position;
            foreach (string item in porItemOrdenado)
            {
                // Each material becomes one item with its full amount as the stack. Transferir
                // spreads it over the destinations and returns the part that did not fit.
                var novo = prefabs[item].GetComponent<ItemDrop>().m_itemData.Clone();
                novo.m_dropPrefab = prefabs[item];
                novo.m_stack = mat[item];
                ItemDrop.ItemData sobra = GuardarEmBaus.Transferir(destinos, novo);
                if (sobra != null) aindaNaoCouberam.Add(sobra);
            }
            foreach (ItemDrop.ItemData item in extras)
            {
                ItemDrop.ItemData sobra = GuardarEmBaus.Transferir(destinos, item);
                if (sobra != null) aindaNaoCouberam.Add(sobra);
            }
            // What still doesn't fit gets extra chests while wood lasts; the rest drops at the
            // first chest spot.
            if (aindaNaoCouberam.Count > 0 && !abortar)
                yield return GuardarEmBausExtras(aindaNaoCouberam, destinos, pl, bauPeca, nomeMadeira, custo);
            // Whatever is still left is dropped 1 m above the drop point. naoCouberam counts
            // stacks, not items.
            foreach (ItemDrop.ItemData sobra in aindaNaoCouberam)
            {
                ItemDrop.DropItem(sobra, sobra.m_stack, queda + Vector3.up, Quaternion.identity);
                naoCouberam++;
            }
            BancadaPedido.ConcluirDesmonte();
            Rede.Registrar(string.Format("desmontado em ({0:0.0}; {1:0.0}) raio {2:0}: {3} peças, {4} baús",
                centro.x, centro.z, raio, takenDown.Count, destinos.Count));
            Avisar("Desconstrução concluída: " + takenDown.Count + " peças. " +
                destinos.Count + " baús" + (naoCouberam > 0 ? "; " + naoCouberam + " pilhas de itens ficaram no chão." : "."));
            }
            finally
            {
                // Runs however the round ends — finished, stopped, window closed. Chests placed for
                // a round that never got going are taken away again while still empty.
                if (!finalizado)
                {
                    // Only chests that are still empty and owned here are destroyed. Anything
                    // already filled stays.
                    foreach (Container c in bausReservados)
                    {
                        if (c == null || c.GetInventory().NrOfItems() != 0) continue;
                        ZNetView zn = c.GetComponentInParent<ZNetView>();
                        if (zn != null && zn.IsValid() && zn.IsOwner()) ZNetScene.instance.Destroy(zn.gameObject);
                    }
                }
                // Cleared before Fechar, so the tool reopens in an idle state.
                Desmontar.Segurando = false;
                trabalhando = false;
                Fechar();
            }
        }

        /// <summary>
        /// Up to 100 rounds, one new chest per round, while anything is pending. Available wood is
        /// counted in the backpack, the destinations and the pending items; below the price, the
        /// round stops with a warning.
        /// </summary>
        private static IEnumerator GuardarEmBausExtras(List<ItemDrop.ItemData> pendentes, List<Inventory> destinos, Player pl,
            Piece modelo, string madeira, int custo)
        {
            for (int tentativa = 0; tentativa < 100 && pendentes.Count > 0; tentativa++)
            {
                int suprimento = pl.GetInventory().CountItems(madeira);
                foreach (Inventory inv in destinos) suprimento += inv.CountItems(madeira);
                foreach (ItemDrop.ItemData p in pendentes) if (p.m_shared.m_name == madeira) suprimento += p.m_stack;
                if (suprimento < custo) { Avisar("Falta madeira para guardar a sobra em outro baú."); yield break; }
                var lugares = new List<Vector3>();
                yield return Lugares(1, lugares);
                if (lugares.Count == 0)
                {
                    Avisar("Não encontrei chão seco e apoiado para o baú adicional na área carregada.");
                    yield break;
                }
                if (abortar || !Rede.Liberado() || !Rede.Desmontar) yield break;
                Vector3 posicao = lugares[0];
                // Placed facing the center, and then looked for within 0.6 m among the player's
                // supply chests that are not yet destinations.
                pl.PlacePiece(modelo, posicao, PostoDaObra.Olhar(centro, posicao), false, false);
                var nova = new List<Piece>();
                Piece.GetAllPiecesInRadius(posicao, .6f, nova);
                Container destino = null;
                foreach (Piece q in nova)
                {
                    if (q != null && q.GetCreator() == pl.GetPlayerID() && Utils.GetPrefabName(q.gameObject) == PrefabBau)
                    {
                        Container conteudo = q.GetComponentInChildren<Container>();
                        if (conteudo != null && !destinos.Contains(conteudo.GetInventory())) { destino = conteudo; break; }
                    }
                }
                if (destino == null) { Avisar("Não foi possível criar o baú adicional."); yield break; }
                // The price is paid first from pending wood, then from wood in destinations, then
                // from the backpack. Example: price 10 with 4 pending, 3 in chests and 20 carried
                // takes 4, then 3, then 3.
                int coberto = custo;
                foreach (ItemDrop.ItemData p in pendentes)
                {
                    if (p.m_shared.m_name == madeira && coberto > 0)
                    {
                        int pago = Mathf.Min(coberto, p.m_stack);
                        p.m_stack -= pago;
                        coberto -= pago;
                    }
                }
                // Wood used up as payment drops out of the pending list.
                pendentes.RemoveAll(p => p.m_stack <= 0);
                foreach (Inventory inv in destinos)
                {
                    if (coberto <= 0) break;
                    int gasto = Mathf.Min(coberto, inv.CountItems(madeira));
                    inv.RemoveItem(madeira, gasto, -1, true); coberto -= gasto;
                }
                if (coberto > 0) pl.GetInventory().RemoveItem(madeira, coberto, -1, true);
                BauDaObra.Marcar(destino);
                destinos.Add(destino.GetInventory());
                var resto = new List<ItemDrop.ItemData>();
                // With the new chest added, every pending item is tried again across all
                // destinations. Only the leftovers remain pending for the next round.
                foreach (ItemDrop.ItemData p in pendentes)
                {
                    ItemDrop.ItemData sobra = GuardarEmBaus.Transferir(destinos, p);
                    if (sobra != null) resto.Add(sobra);
                }
                pendentes.Clear();
                pendentes.AddRange(resto);
                yield return null;
            }
        }

        private static bool DentroDoCirculo()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            Vector3 d = p.transform.position - centro; d.y = 0;
            // Horizontal test with a 1 m margin, so the player has to step clearly outside the
            // ring.
            return d.magnitude <= raio + 1f;
        }

        private static int segundos;
        private static bool contando;

        /// <summary>
        /// Counts 3, 2, 1 at one second each, while Contagem_ exposes the current number. It then
        /// waits for the player to leave the circle and starts Executar if the tool is still open.
        /// Closing the tool at any point stops it.
        /// </summary>
        private static IEnumerator Contagem()
        {
            contando = true;
            Plugin.Dizer("Desmonte confirmado: " + pecas.Count + " peças; contagem de 3 segundos iniciada.");
            for (segundos = 3; segundos >= 1; segundos--)
            {
                if (!Ativo) { contando = false; yield break; }
                yield return new WaitForSeconds(1f);
            }
            segundos = 0;
            while (DentroDoCirculo())
            {
                if (!Ativo) { contando = false; yield break; }
                yield return null;
            }
            contando = false;
            if (Ativo) Plugin.Instancia.StartCoroutine(Executar());
        }

        internal static int Contagem_()
        {
            // Returns -1 when no countdown is running; otherwise the seconds left, or 0 while
            // waiting for the player to step out.
            return contando ? segundos : -1;
        }

        internal static string Linha()
        {
            // Stays empty while a warning, run, countdown or lock is showing, so the line does not
            // compete with those.
            if (Time.unscaledTime < avisoAte && !string.IsNullOrEmpty(avisoInferior)) return "";
            if (trabalhando) return "";
            if (contando) return "";
            if (travado) return "";
            // Shows the first problem only when pieces are selected; an empty circle stays quiet
            // here.
            if (problemas.Count > 0 && pecas.Count > 0) return "<color=orange>" + problemas[0] + "</color>";
            return "";
        }

        internal static string Hud()
        {
            var sb = new StringBuilder("<b>Architect — DESMONTAR</b>\n");
            // During a run only the title and a short busy line are shown.
            if (trabalhando) { sb.Append("desmontando..."); return sb.ToString(); }
            sb.Append(resumo).Append('\n');
            foreach (string p in problemas) sb.Append("<color=red>• " + p + "</color>\n");
            // The bottom hint depends on the lock: a confirmation prompt when locked, a click hint
            // when not.
            sb.Append(travado ? "área marcada — confirme na janela\n" : "<color=lime>clique para marcar e confirmar</color>\n");
            sb.Append("roda: raio (Shift: mais rápido)");
            return sb.ToString();
        }
    }
}
