/*
 * Runs the whole life of placing one blueprint as a static state machine over Fase. Abrir asks the
 * server for permission and opens the file list. While aiming, a ghost copy of the pieces follows
 * the camera ray. Fixar locks the spot beside a workbench and saves it to disk. Construir takes
 * the materials from linked chests, demolishes the player's own pieces inside the footprint and
 * places each piece in turn. Verificar rebuilds the shared problemas list, the material totals in
 * precisa and the station map that the panel, chest text and confirmation all read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Architect
{
    /// <summary>
    /// Every member is static, so there is only ever one blueprint being aimed, fixed or built at a
    /// time. Limpar is the common reset that the cancel paths use.
    /// </summary>
    internal static class Obra
    {
        /// <summary>
        /// Delay in seconds between placed pieces, and after every tenth demolished piece. At 0.1,
        /// a 200-piece blueprint needs at least 20 s of waiting to place.
        /// </summary>
        private const float Ritmo = 0.1f;
        /// <summary>
        /// Position in arquivos of the selected file. Trocar wraps it, and Retomar restores it from
        /// the saved path (0 when that path is no longer listed).
        /// </summary>
        private static int indice;
        private static Planta planta;
        /// <summary>
        /// World position of the blueprint origin. The ghost, NaZona, the distance checks and the
        /// saved spot file all use it.
        /// </summary>
        private static Vector3 ancora;
        /// <summary>
        /// Yaw in degrees around the vertical axis. Every change goes through Mathf.Repeat, so it
        /// stays in [0, 360).
        /// </summary>
        private static float giro;
        /// <summary>
        /// Manual height offset added to the computed ground height while aiming. The TeclaSoSubir
        /// key and Procurar reset it to 0.
        /// </summary>
        private static float ajusteY;
        private static bool automatico;
        private static GameObject fantasma;
        /// <summary>
        /// Time.time after which the next analysis may run: 0.25 s apart while aiming, 1 s apart
        /// once fixed, and 0 after Retomar to force an immediate review.
        /// </summary>
        private static float proximaAnalise;
        /// <summary>
        /// Linked chest closest to the anchor, chosen by Verificar. Refunds, leftovers and
        /// failed-withdrawal returns go into this chest's inventory.
        /// </summary>
        private static Container bau;
        private static UnityEngine.Material matSubir;
        private static UnityEngine.Material matBaixar;
        internal static UnityEngine.Material matBau;
        private static GUIStyle estilo;
        /// <summary>
        /// Guards against overlapping ReverPrevia coroutines. The coroutine's own finally block
        /// clears it.
        /// </summary>
        private static bool previaEmCurso;
        /// <summary>
        /// True while Contagem runs, covering both the 3 s countdown and the wait for the player to
        /// leave the area.
        /// </summary>
        private static bool contando;
        /// <summary>
        /// Pieces placed so far in the current build. OnGUI and Linha show it against total.
        /// </summary>
        private static int feitasAgora;
        private static int total;
        /// <summary>
        /// Seconds left in the countdown. Contagem_ exposes it, and it stays 0 while Contagem waits
        /// for the player to leave.
        /// </summary>
        private static int segundos;
        /// <summary>
        /// Set just before the placement loop and cleared one second after it ends.
        /// </summary>
        internal static bool Segurando;
        /// <summary>
        /// Lazily built set of every prefab name that appears in any item's build-piece table. It
        /// is built once on first use and then reused.
        /// </summary>
        private static HashSet<string> noMartelo;
        private static GUIStyle sombra;
        /// <summary>
        /// True while Procurar scans for a flat spot. While it is set, Update ignores aiming input.
        /// </summary>
        private static bool buscando;
        /// <summary>
        /// True while a chest-credit planning run is in progress. While set, MateriaisParaConfirmar
        /// refuses to confirm.
        /// </summary>
        private static bool analisandoCreditoBaus;
        /// <summary>
        /// Raised on every reset, load and new credit run. A ConferirCreditoBausEmEtapas run
        /// publishes its result only if the number it took is still current.
        /// </summary>
        private static int versaoCreditoBaus;
        /// <summary>
        /// Result of the last AproveitarBausNucleo run. Construir stops when it is false.
        /// </summary>
        private static bool pagamentoBausPronto;
        /// <summary>
        /// True while the chest-reuse coroutine runs. Update and Reescolher return at once, and
        /// Ocupada reports busy.
        /// </summary>
        private static bool pagandoBaus;

        /// <summary>
        /// Current phase. Other classes read and set it directly.
        /// </summary>
        internal static Fase Fase = Fase.Desligado;
        private static List<string> arquivos = new List<string>();
        /// <summary>
        /// Messages from the last Verificar. Their leading words ("terreno", "falta no baú:",
        /// "pecas travadas", "Estação necessária") are matched with StartsWith elsewhere, so
        /// changing any wording changes how the panel filters and maps them.
        /// </summary>
        private static readonly List<string> problemas = new List<string>();
        private static readonly List<string> info = new List<string>();
        /// <summary>
        /// Pieces placed by players inside the footprint, found by Verificar. Construir removes
        /// them and refunds their recoverable resources.
        /// </summary>
        private static readonly List<Piece> demolir = new List<Piece>();
        /// <summary>
        /// Marker cubes made by Marca. Marca stops adding once more than 3000 exist.
        /// </summary>
        private static readonly List<GameObject> marcas = new List<GameObject>();
        /// <summary>
        /// Total of each material (by item name token) needed by all blueprint pieces. Each
        /// Verificar replaces it.
        /// </summary>
        private static Dictionary<string, int> precisa = new Dictionary<string, int>();
        /// <summary>
        /// Maps each crafting station name the pieces need to whether at least one piece has that
        /// station in build range.
        /// </summary>
        private static readonly Dictionary<string, bool> estacoes = new Dictionary<string, bool>();
        /// <summary>
        /// Cached stock per item name, made of chest contents plus nearby material stacks.
        /// TotalExibido refreshes it when older than 0.5 s.
        /// </summary>
        private static readonly Dictionary<string, int> estoqueExibido = new Dictionary<string, int>();
        /// <summary>
        /// Starts at -100 so the first TotalExibido call always refreshes. AproveitarBausNucleo
        /// sets it back to -100 to force a reread.
        /// </summary>
        private static float estoqueLido = -100f;
        /// <summary>
        /// Matches any rich-text tag, so Desenhar can strip tags from the shadow text.
        /// </summary>
        private static readonly Regex tags = new Regex("<[^>]+>");
        /// <summary>
        /// Materials that planned chest dismantling would yield. TotalExibido adds them to the
        /// displayed stock.
        /// </summary>
        private static readonly Dictionary<string, int> creditoBausExibido = new Dictionary<string, int>();
        /// <summary>
        /// Material stacks that ComPilhasAutorizadas set aside for the current build.
        /// RetirarDePilhas consumes them.
        /// </summary>
        private static readonly List<Piece> pilhasReservadas = new List<Piece>();

        /// <summary>
        /// Working data of one chest-reuse plan. Fontes holds the usable linked chests, and Antes
        /// their serialized contents at planning time. Etapa holds copies of their inventories
        /// after the simulated moves. Retirar holds the chests whose items all fit elsewhere and
        /// that will be dismantled. Credito holds what those chests yield, and Prefabs the item
        /// prefabs used to create it.
        /// </summary>
        private sealed class PlanoBausRecursos
        {
            internal readonly List<Container> Fontes = new List<Container>();
            internal readonly List<Container> Retirar = new List<Container>();
            internal readonly Dictionary<Container, Inventory> Etapa = new Dictionary<Container, Inventory>();
            internal readonly Dictionary<Container, byte[]> Antes = new Dictionary<Container, byte[]>();
            internal readonly Dictionary<string, int> Credito = new Dictionary<string, int>();
            internal readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        }

        /// <summary>
        /// True in Mirando or Fixado with the Montar tool in hand, or whenever Desmontar is active.
        /// Because &amp;&amp; binds tighter than ||, Desmontar.Ativo alone is enough.
        /// </summary>
        internal static bool Mirando
        {
            get
            {
                return (Fase == Fase.Mirando || Fase == Fase.Fixado) && Ferramentas.MontarNaMao() || Desmontar.Ativo;
            }
        }

        /// <summary>
        /// Sea level from ZoneSystem, or 30 when no ZoneSystem exists yet.
        /// </summary>
        internal static float Mar
        {
            get
            {
                if (ZoneSystem.instance == null)
                    return 30f;
                return ZoneSystem.instance.m_waterLevel;
            }
        }

        /// <summary>
        /// Rotation by giro around the world Y axis. It turns blueprint-local offsets into world
        /// space.
        /// </summary>
        private static Quaternion Q
        {
            get { return Quaternion.Euler(0f, giro, 0f); }
        }

        /// <summary>
        /// True while building, counting down or reusing chests. Any of the three makes the whole
        /// workflow busy.
        /// </summary>
        internal static bool Ocupada
        {
            get { return Fase == Fase.Construindo || contando || pagandoBaus; }
        }

        /// <summary>
        /// Input and refresh step that reads keys with GetKeyDown. It bails out during chest reuse,
        /// resets everything when the local player is gone and hides the ghost when the hammer is
        /// not held. In Mirando it handles aiming keys, moves the ghost and analyzes every 0.25 s.
        /// In Fixado it starts a ReverPrevia at most once per second.
        /// </summary>
        internal static void Update()
        {
            if (pagandoBaus)
                return;
            if (Player.m_localPlayer == null)
            {
                if (Fase != Fase.Desligado)
                    Limpar();
                return;
            }
            if (Fase == Fase.Desligado || Fase == Fase.Abrindo)
                return;
            if (!Plugin.ComMartelo())
            {
                if (fantasma != null)
                    fantasma.SetActive(false);
                return;
            }
            // Fixed but with the Montar tool put away. The ghost is hidden and no input is read.
            bool guardada = Fase == Fase.Fixado && !Ferramentas.MontarNaMao();
            if (fantasma != null)
                fantasma.SetActive(!guardada);
            if (guardada)
                return;
            if (!Plugin.UiLivre())
                return;
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // During construction only the back key is read here, and all this branch does is
            // print the message.
            if (Fase == Fase.Construindo)
            {
                if (Input.GetKeyDown(Plugin.TeclaVoltar.Value))
                    Plugin.Dizer("parando a obra; o material das peças que faltam volta para o baú");
                return;
            }
            bool clique = Input.GetMouseButtonDown(0);
            float roda = Plugin.Roda();
            if (Fase == Fase.Mirando)
            {
                // While Procurar is scanning, every aiming key is ignored until it finishes.
                if (buscando)
                    return;
                if (Input.GetKeyDown(Plugin.TeclaVoltar.Value))
                {
                    AbrirLista();
                    return;
                }
                if (planta != null && Input.GetKeyDown(Plugin.TeclaAuto.Value))
                {
                    Plugin.Instancia.StartCoroutine(Procurar());
                    return;
                }
                if (Input.GetKeyDown(Plugin.TeclaProxima.Value))
                    Trocar(1);
                if (Input.GetKeyDown(Plugin.TeclaAnterior.Value))
                    Trocar(-1);
                // Each wheel unit turns 22.5 degrees. For example, giro 350 with roda 1 gives
                // Mathf.Repeat(372.5, 360) = 12.5.
                if (roda != 0f && !shift)
                    giro = Mathf.Repeat(giro + roda * 22.5f, 360f);
                // Shift plus the wheel nudges the height by 0.25 m per wheel unit instead of
                // turning.
                if (roda != 0f && shift)
                    ajusteY += roda * 0.25f;
                // Shift makes the rotate keys turn a quarter turn (90) instead of 22.5 degrees.
                if (Input.GetKeyDown(Plugin.TeclaGirarEsq.Value))
                    giro = Mathf.Repeat(giro - (shift ? 90f : 22.5f), 360f);
                if (Input.GetKeyDown(Plugin.TeclaGirarDir.Value))
                    giro = Mathf.Repeat(giro + (shift ? 90f : 22.5f), 360f);
                // Height keys step 0.25 m, or 1 m with Shift.
                if (Input.GetKeyDown(Plugin.TeclaSubir.Value))
                    ajusteY += shift ? 1f : 0.25f;
                if (Input.GetKeyDown(Plugin.TeclaDescer.Value))
                    ajusteY -= shift ? 1f : 0.25f;
                if (Input.GetKeyDown(Plugin.TeclaSoSubir.Value))
                {
                    automatico = !automatico;
                    ajusteY = 0f;
                }
                // The keys above work without a loaded blueprint, but aiming, analysis and fixing
                // need one.
                if (planta == null)
                    return;
                Mirar();
                if (Time.time >= proximaAnalise)
                {
                    proximaAnalise = Time.time + 0.25f;
                    Analisar();
                }
                // A left click or the confirm key tries to lock the spot. Fixar can still refuse.
                if (clique || Input.GetKeyDown(Plugin.TeclaConfirmar.Value))
                    Fixar();
                return;
            }
            // Fixado branch: a background review, throttled to one per second and never
            // overlapping.
            if (Time.time >= proximaAnalise)
            {
                proximaAnalise = Time.time + 1f;
                if (!previaEmCurso)
                    Plugin.Instancia.StartCoroutine(ReverPrevia());
            }
        }

        /// <summary>
        /// Snapshots the blueprint, anchor and rotation, analyzes, then waits one frame. It runs
        /// Verificar only if the phase is still Fixado at that same place and turn, so a review
        /// started before a move never fills problemas for the old spot.
        /// </summary>
        private static IEnumerator ReverPrevia()
        {
            previaEmCurso = true;
            Planta alvo = planta;
            Vector3 lugar = ancora;
            float rot = giro;
            try
            {
                Analisar();
                yield return null;
                if (Fase == Fase.Fixado && planta == alvo && ancora == lugar && giro == rot)
                    Verificar();
            }
            finally
            {
                // Cleared in finally, so a throw from Analisar or Verificar does not block later
                // reviews.
                previaEmCurso = false;
            }
        }

        /// <summary>
        /// True only with a player and a blueprint, and the player standing inside the padded
        /// footprint that NaZona checks.
        /// </summary>
        private static bool Dentro()
        {
            Player jogador = Player.m_localPlayer;
            return jogador != null && planta != null && NaZona(jogador.transform.position);
        }

        /// <summary>
        /// Hover text for the planning table. Null means nothing to show. During the countdown it
        /// tells the player to leave the area.
        /// </summary>
        internal static string TextoBancada()
        {
            if (Fase != Fase.Fixado || planta == null)
                return null;
            if (contando)
                return "Obra confirmada — saia da area";
            return "Mesa de planejamento\n[<color=yellow><b>$KEY_Use</b></color>] Abrir obra " + planta.Nome;
        }

        /// <summary>
        /// Refreshes and opens the panel. If everything is ready it also shows a confirmation whose
        /// accept path goes through ConstruirPeloPainel, which checks again. It does nothing while
        /// a countdown or another popup is showing.
        /// </summary>
        internal static void InteragirMesa()
        {
            if (Fase != Fase.Fixado || planta == null)
            {
                Plugin.Avisar("selecione uma blueprint e confirme a area em Montar antes de usar a mesa");
                return;
            }
            if (contando || UnifiedPopup.IsVisible() || ConfirmacaoVanilla.Aberta)
                return;
            AtualizarPainel();
            PainelObra.Abrir();
            if (ProntaParaConstruir())
            {
                ConfirmacaoVanilla.Abrir("Construir " + planta.Pecas.Count + " peças?",
                    () => { ConstruirPeloPainel(); },
                    () => { });
            }
        }

        /// <summary>
        /// Returns true only when the confirmation dialog was opened. With daObra false the player
        /// must stand inside the footprint. Only the first problem is reported, and terrain
        /// problems are replaced by the support summary, the obstruction text or a square-metre
        /// count.
        /// </summary>
        internal static bool Bancada(bool daObra)
        {
            if (Fase != Fase.Fixado || planta == null || contando || UnifiedPopup.IsVisible())
                return false;
            if (!daObra && !Dentro())
                return false;
            Analisar();
            Verificar();
            if (problemas.Count > 0)
            {
                string motivo = problemas[0];
                if (motivo.StartsWith("terreno") && !SuporteDaPlanta.Pronto)
                    motivo = SuporteDaPlanta.Resumo;
                else if (motivo.StartsWith("terreno") && SuporteDaPlanta.Pronto && !SuporteDaPlanta.Aprovado)
                    motivo = SuporteDaPlanta.Resumo;
                else if (motivo.StartsWith("terreno") && Terreno.Obstrucao != null)
                    motivo = Terreno.Obstrucao;
                else if (motivo.StartsWith("terreno"))
                {
                    // Adds up every kind of terrain work still open. For example, 3 raise, 2 lower
                    // and nothing else gives "terreno: faltam 5 m²".
                    int faltam = Terreno.NEnxadaSubir + Terreno.NEnxadaBaixar + Terreno.NPedra + Terreno.NPicareta + Terreno.NRocha + Terreno.NAgua + Terreno.NLimite;
                    motivo = "terreno: faltam " + faltam + " m²";
                }
                Plugin.Dizer("ainda não dá: " + motivo);
                Plugin.Avisar(motivo);
                return false;
            }
            ConfirmacaoVanilla.Abrir("Construir " + planta.Pecas.Count + " peças?",
                () => { Plugin.Instancia.StartCoroutine(Contagem()); },
                () => { });
            return true;
        }

        internal static void AtualizarPainel()
        {
            if (Fase == Fase.Fixado && planta != null)
            {
                Analisar();
                Verificar();
            }
        }

        /// <summary>
        /// Returns a short blocking reason for the panel, or null. Missing chest material is
        /// skipped because it is shown separately. Only the first remaining problem is used, mapped
        /// to a fixed text where a prefix matches. Others longer than 95 characters are cut to 92
        /// plus an ellipsis, so a 120-character message becomes 93.
        /// </summary>
        internal static string BloqueioVisivel()
        {
            foreach (string motivo in problemas)
            {
                if (motivo.StartsWith("falta no baú:"))
                    continue;
                if (motivo.StartsWith("terreno"))
                {
                    if (!SuporteDaPlanta.Pronto)
                        return "Verificação do suporte ainda não concluída";
                    if (!SuporteDaPlanta.Aprovado)
                        return SuporteDaPlanta.Resumo;
                    if (Terreno.Obstrucao != null)
                        return Terreno.Obstrucao;
                    return "Confira o apoio das peças no terreno";
                }
                if (motivo.StartsWith("pecas travadas:"))
                    return "Há peças indisponíveis para este personagem ou servidor";
                if (motivo.StartsWith("Estação necessária") || motivo.StartsWith("Estações necessárias"))
                    return motivo;
                if (motivo.Length > 95)
                    return motivo.Substring(0, 92) + "…";
                return motivo;
            }
            return null;
        }

        internal static string NomePlanta()
        {
            if (planta == null)
                return "";
            return planta.Nome;
        }

        internal static string Motivos()
        {
            return string.Join(" | ", problemas.ToArray());
        }

        /// <summary>
        /// Ready means fixed, not counting down and MateriaisParaConfirmar passes. That last check
        /// accepts a "falta no baú:" problem as long as stock plus chest credit covers every
        /// material.
        /// </summary>
        internal static bool ProntaParaConstruir()
        {
            return Fase == Fase.Fixado && planta != null && !contando && MateriaisParaConfirmar();
        }

        /// <summary>
        /// Copy of precisa sorted by localized name, so callers cannot change the live totals.
        /// </summary>
        internal static List<KeyValuePair<string, int>> Pedidos()
        {
            var lista = new List<KeyValuePair<string, int>>(precisa);
            lista.Sort((a, b) => string.Compare(Nome(a.Key), Nome(b.Key), StringComparison.CurrentCulture));
            return lista;
        }

        internal static Dictionary<string, bool> EstacoesDaObra()
        {
            return new Dictionary<string, bool>(estacoes);
        }

        /// <summary>
        /// Problems for the panel's general list. Stations, missing chest material, "falta … perto
        /// da área" lines and locked pieces are left out because they are shown elsewhere. Terrain
        /// lines are expanded the same way as in Bancada, and a demolition notice is appended when
        /// pieces would be removed.
        /// </summary>
        internal static List<string> OutrosMotivos()
        {
            var lista = new List<string>();
            foreach (string motivo in problemas)
            {
                if (motivo.StartsWith("Estação necessária") || motivo.StartsWith("Estações necessárias") || motivo.StartsWith("falta no baú"))
                    continue;
                if (motivo.StartsWith("falta ") && motivo.EndsWith("perto da área"))
                    continue;
                if (motivo.StartsWith("pecas travadas"))
                    continue;
                string texto = motivo;
                if (texto.StartsWith("terreno") && !SuporteDaPlanta.Pronto)
                    texto = SuporteDaPlanta.Resumo;
                else if (texto.StartsWith("terreno") && SuporteDaPlanta.Pronto && !SuporteDaPlanta.Aprovado)
                    texto = SuporteDaPlanta.Resumo;
                else if (texto.StartsWith("terreno") && Terreno.Obstrucao != null)
                    texto = Terreno.Obstrucao;
                else if (texto.StartsWith("terreno"))
                {
                    int faltam = Terreno.NEnxadaSubir + Terreno.NEnxadaBaixar + Terreno.NPedra + Terreno.NPicareta + Terreno.NRocha + Terreno.NAgua + Terreno.NLimite;
                    texto = "terreno: faltam " + faltam + " m²";
                }
                lista.Add(texto);
            }
            if (demolir.Count > 0)
                lista.Add("vai demolir " + demolir.Count + " peças suas que estão na área");
            return lista;
        }

        /// <summary>
        /// Runs a full check again before starting. On refusal, the stations with no piece in range
        /// are passed to RegraMensagemEstacoes, falling back to a generic text when it returns
        /// null.
        /// </summary>
        internal static void ConstruirPeloPainel()
        {
            Analisar();
            Verificar();
            if (!ProntaParaConstruir())
            {
                var faltam = new List<string>();
                foreach (KeyValuePair<string, bool> estacao in estacoes)
                    if (!estacao.Value)
                        faltam.Add(estacao.Key);
                Plugin.Avisar(RegraMensagemEstacoes.Criar("construir", faltam, Nome) ?? "Você não pode fazer isso");
                return;
            }
            Plugin.Instancia.StartCoroutine(Contagem());
        }

        /// <summary>
        /// Counts 3, 2, 1 one second apart, then waits frame by frame until the player is outside
        /// the footprint before starting Construir. Leaving Fixado at any point ends the coroutine
        /// with contando cleared.
        /// </summary>
        private static IEnumerator Contagem()
        {
            contando = true;
            segundos = 3;
            while (segundos >= 1)
            {
                if (Fase != Fase.Fixado)
                {
                    contando = false;
                    yield break;
                }
                yield return new WaitForSeconds(1f);
                segundos--;
            }
            segundos = 0;
            while (Dentro())
            {
                if (Fase != Fase.Fixado)
                {
                    contando = false;
                    yield break;
                }
                yield return null;
            }
            contando = false;
            if (Fase == Fase.Fixado)
                Plugin.Instancia.StartCoroutine(Construir());
        }

        /// <summary>
        /// Bumps the credit version so older credit runs are discarded. It then asks the server and
        /// waits up to 5 s for a reply. It stops silently if the phase changed, the player is gone
        /// or the Montar tool was put away meanwhile. A missing reply, an inactive server side or
        /// no Montar permission turns the workflow off.
        /// </summary>
        internal static IEnumerator Abrir()
        {
            if (!BancadaObra.PrepararSelecao())
                yield break;
            versaoCreditoBaus++;
            analisandoCreditoBaus = false;
            creditoBausExibido.Clear();
            Fase = Fase.Abrindo;
            Rede.Pedir();
            float ate = Time.time + 5f;
            while (!Rede.Respondeu && Time.time < ate)
                yield return null;
            if (Fase != Fase.Abrindo || Player.m_localPlayer == null || !Ferramentas.MontarNaMao())
                yield break;
            if (!Rede.Respondeu || !Rede.Ativo || !Rede.Montar)
            {
                Fase = Fase.Desligado;
                Plugin.Avisar("Você não pode fazer isso");
                yield break;
            }
            arquivos = Planta.Listar();
            if (arquivos.Count == 0)
            {
                Fase = Fase.Desligado;
                Plugin.Avisar("nenhuma .blueprint em " + Planta.Pasta);
            }
            else
            {
                Fase = Fase.Mirando;
                AbrirLista();
            }
        }

        /// <summary>
        /// Goes back to the file list from Mirando or Fixado. A fixed spot first releases its table
        /// and workbench links and deletes the saved spot file, then the ghost, markers, terrain
        /// and support data are dropped.
        /// </summary>
        internal static void Reescolher()
        {
            if (pagandoBaus)
                return;
            versaoCreditoBaus++;
            analisandoCreditoBaus = false;
            creditoBausExibido.Clear();
            if (Fase != Fase.Fixado && Fase != Fase.Mirando)
                return;
            if (Fase == Fase.Fixado)
            {
                PostoDaObra.Cancelar(ancora);
                BancadaPedido.CancelarVinculoMontagem();
                ApagarLugar();
            }
            PainelObra.Fechar();
            DestruirFantasma();
            LimparMarcas();
            Terreno.Esquecer();
            SuporteDaPlanta.Esquecer();
            planta = null;
            problemas.Clear();
            info.Clear();
            Fase = Fase.Mirando;
            AbrirLista();
        }

        internal static void AtualizarLista()
        {
            arquivos = Planta.Listar();
        }

        /// <summary>
        /// Hides the ghost and terrain markers without changing any state. Update reactivates the
        /// ghost on its next pass.
        /// </summary>
        internal static void OcultarParaCopiar()
        {
            if (fantasma != null)
                fantasma.SetActive(false);
            Terreno.Esconder();
        }

        /// <summary>
        /// Reloads the file list, then opens the selector only when the Montar tool is in hand.
        /// Picking entry i loads it, and the tool is switched to Montar only if the load produced a
        /// blueprint.
        /// </summary>
        private static void AbrirLista()
        {
            arquivos = Planta.Listar();
            if (!Ferramentas.MontarNaMao())
                return;
            Seletor.Abrir(arquivos, i =>
            {
                indice = i;
                Carregar();
                if (planta != null)
                    Ferramentas.UsarMontar();
            });
        }

        /// <summary>
        /// Cycles through the files in either direction. For example, with 3 files, index 0 and d =
        /// -1 gives (0 - 1 + 3) % 3 = 2. The formula assumes d is at least -Count.
        /// </summary>
        private static void Trocar(int d)
        {
            if (arquivos.Count == 0)
                return;
            indice = (indice + d + arquivos.Count) % arquivos.Count;
            Carregar();
        }

        /// <summary>
        /// Invalidates any pending credit run and clears planta before loading, so a failed or
        /// empty load leaves no blueprint selected. A read error or a blueprint with no known
        /// pieces is reported and dropped. Otherwise the ghost is rebuilt and the unknown prefab
        /// names are listed.
        /// </summary>
        private static void Carregar()
        {
            DestruirFantasma();
            versaoCreditoBaus++;
            analisandoCreditoBaus = false;
            creditoBausExibido.Clear();
            planta = null;
            Terreno.Esquecer();
            try
            {
                planta = Planta.Carregar(arquivos[indice]);
            }
            catch (Exception e)
            {
                Plugin.Avisar("não consegui ler " + Path.GetFileName(arquivos[indice]) + ": " + e.Message);
                return;
            }
            if (planta.Pecas.Count == 0)
            {
                Plugin.Avisar(planta.Nome + ": nenhuma peça que o jogo conheça");
                planta = null;
                return;
            }
            CriarFantasma();
            string texto = string.Format("{0}: {1} peças", planta.Nome, planta.Pecas.Count);
            if (planta.Desconhecidas.Count > 0)
                texto = texto + "\npeças que o jogo não conhece (ficam de fora): " + string.Join(", ", planta.Desconhecidas.ToArray());
            Plugin.Dizer(texto);
        }

        /// <summary>
        /// Casts a 120 m ray from the camera against terrain, static, default and piece layers.
        /// With no hit the anchor stays put.
        /// </summary>
        private static void Mirar()
        {
            if (GameCamera.instance == null)
                return;
            Transform camera = GameCamera.instance.transform;
            RaycastHit acerto;
            if (!Physics.Raycast(camera.position, camera.forward, out acerto, 120f, LayerMask.GetMask("terrain", "static_solid", "Default", "piece")))
                return;
            Terreno.Montar(planta);
            Vector3 ponto = acerto.point;
            // A hit within 8 cm horizontally of the current anchor (0.08² = 0.0064) keeps the old
            // x and z, so tiny ray wobble does not shift the blueprint.
            if (new Vector2(ponto.x - ancora.x, ponto.z - ancora.z).sqrMagnitude < 0.0064f)
            {
                ponto.x = ancora.x;
                ponto.z = ancora.z;
            }
            float lida;
            // Height comes from Terreno's reading for this footprint, or else from ground height
            // minus the lowest floor offset, with ajusteY added. A support snap from
            // SuporteDaPlanta then overrides it.
            ponto.y = (Terreno.AlturaLida(planta, ponto, giro, out lida) ? lida : Chao(ponto) - Terreno.PisoMaisBaixo) + ajusteY;
            float encaixe;
            if (SuporteDaPlanta.Encaixe(planta, ponto, giro, out encaixe))
                ponto.y = encaixe;
            // Moves of more than 5 cm (0.05² = 0.0025) tell Terreno that the spot is new.
            if ((ponto - ancora).sqrMagnitude > 0.0025f)
                Terreno.NovoLugar();
            ancora = ponto;
            if (fantasma != null)
            {
                fantasma.transform.position = ancora;
                fantasma.transform.rotation = Q;
            }
        }

        /// <summary>
        /// Needs a blueprint and a workbench that can be linked, and Disponivel is checked again
        /// after the analysis. Only then does it enter Fixado, link the workbench, save the spot,
        /// verify and start the chest-credit run. The next review is set 1 s ahead.
        /// </summary>
        private static void Fixar()
        {
            if (planta == null || !BancadaObra.PodeVincular())
                return;
            Analisar();
            if (!BancadaObra.Disponivel())
                return;
            Fase = Fase.Fixado;
            BancadaPedido.VincularMontagem(BancadaObra.Ativa, ancora);
            GravarLugar();
            Verificar();
            ConferirCreditoBaus();
            proximaAnalise = Time.time + 1f;
        }

        /// <summary>
        /// Terrain height under p from ZoneSystem. Without it, or with no ground found, p.y is
        /// returned unchanged.
        /// </summary>
        internal static float Chao(Vector3 p)
        {
            float altura;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out altura))
                return altura;
            return p.y;
        }

        /// <summary>
        /// Updates the anchor height and lays the blueprint pieces and terrain analysis out at the
        /// anchor. While aiming, y is recomputed from Terreno's ground height plus ajusteY, then
        /// snapped to support if any. Once fixed, y only moves when the support height differs by
        /// more than 1 cm.
        /// </summary>
        private static void Analisar()
        {
            if (planta == null)
                return;
            GarantirMats();
            float altura;
            if (Fase == Fase.Mirando && Terreno.AlturaDoChao(planta, ancora, giro, out altura))
            {
                Vector3 base_ = new Vector3(ancora.x, altura + ajusteY, ancora.z);
                float encaixe;
                ancora.y = SuporteDaPlanta.Encaixe(planta, base_, giro, out encaixe) ? encaixe : base_.y;
                if (fantasma != null)
                    fantasma.transform.position = ancora;
            }
            else if (Fase == Fase.Fixado && SuporteDaPlanta.Encaixe(planta, ancora, giro, out altura) && Mathf.Abs(altura - ancora.y) > 0.01f)
            {
                ancora.y = altura;
                if (fantasma != null)
                    fantasma.transform.position = ancora;
            }
            planta.Posicionar(ancora, giro);
            Terreno.Analisar(planta, ancora, giro, true);
        }

        private static bool Inviavel(out string porque)
        {
            return Terreno.Inviavel(out porque);
        }

        private static string ResumoTerreno()
        {
            return Terreno.Resumo(ancora.y);
        }

        /// <summary>
        /// Amount of one material the current blueprint needs. It is 0 when nothing is selected,
        /// the workflow is off or the item is not needed.
        /// </summary>
        internal static int Pede(string nome)
        {
            int n;
            if (planta == null || Fase == Fase.Desligado || !precisa.TryGetValue(nome, out n))
                return 0;
            return n;
        }

        /// <summary>
        /// Rich-text block for the chest UI: station status first, then each missing material as
        /// "name have/need", two per line. For example, three missing materials give one line with
        /// two entries and one line with one. When nothing is missing, the complete-count line is
        /// followed by "material completo".
        /// </summary>
        internal static string ListaDoBau(Inventory iv)
        {
            if (planta == null || Fase == Fase.Desligado || precisa.Count == 0)
                return "\n<size=13>(sem obra marcada)</size>";
            var texto = new StringBuilder();
            if (estacoes.Count > 0)
            {
                var linhas = new List<string>();
                foreach (KeyValuePair<string, bool> estacao in estacoes)
                    linhas.Add(estacao.Value ? "<color=#7CFF6B>" + Nome(estacao.Key) + " ok</color>" : "<color=red>" + Nome(estacao.Key) + " falta</color>");
                texto.Append("\n" + string.Join("  ·  ", linhas.ToArray()));
            }
            var nomes = new List<string>(precisa.Keys);
            nomes.Sort((a, b) => string.Compare(Nome(a), Nome(b), StringComparison.CurrentCulture));
            var faltando = new List<string>();
            int completos = 0;
            foreach (string nome in nomes)
            {
                int tem = TotalExibido(nome);
                int pede = precisa[nome];
                if (tem >= pede)
                    completos++;
                else
                    faltando.Add(Nome(nome) + " " + tem + "/" + pede);
            }
            if (faltando.Count > 0)
            {
                texto.Append("\n<color=orange>falta nos baús:</color>");
                for (int i = 0; i < faltando.Count; i += 2)
                    texto.Append("\n" + faltando[i] + (i + 1 < faltando.Count ? "     " + faltando[i + 1] : ""));
            }
            if (completos > 0)
                texto.Append("\n<color=#7CFF6B>+ " + completos + (completos == 1 ? " material completo" : " materiais completos") + "</color>");
            if (faltando.Count == 0)
                texto.Append("\n<color=#7CFF6B>material completo</color>");
            return texto.ToString();
        }

        /// <summary>
        /// The first call builds the set from every ObjectDB item that carries a build-piece table.
        /// Later calls only look up the prefab name.
        /// </summary>
        private static bool NoMartelo(GameObject prefab)
        {
            if (noMartelo == null)
            {
                noMartelo = new HashSet<string>();
                if (ObjectDB.instance != null)
                {
                    foreach (GameObject item in ObjectDB.instance.m_items)
                    {
                        ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                        if (drop == null || drop.m_itemData.m_shared.m_buildPieces == null)
                            continue;
                        foreach (GameObject peca in drop.m_itemData.m_shared.m_buildPieces.m_pieces)
                            if (peca != null)
                                noMartelo.Add(peca.name);
                    }
                }
            }
            return noMartelo.Contains(prefab.name);
        }

        /// <summary>
        /// Returns null when the piece may be built, otherwise a reason. Results are cached per
        /// prefab name for the caller's run. A Gate refusal comes first. In a local game the
        /// enabled and known-recipe checks are skipped, but the hammer-table check still applies.
        /// </summary>
        private static string Travada(Peca pc, Player pl, Dictionary<string, string> cache)
        {
            string motivo;
            if (cache.TryGetValue(pc.Nome, out motivo))
                return motivo;
            string recusa;
            if (!Gate.PermitirPeca(pc.Piece, out recusa))
            {
                cache[pc.Nome] = recusa;
                return recusa;
            }
            motivo = null;
            if (!Rede.Local && !pc.Piece.m_enabled)
                motivo = "desativada";
            else if (!NoMartelo(pc.Prefab))
                motivo = "fora do martelo";
            else if (!Rede.Local && !pl.HaveRequirements(pc.Piece, Player.RequirementMode.IsKnown))
                motivo = "travada (bioma/material/bancada ainda não liberados)";
            cache[pc.Nome] = motivo;
            return motivo;
        }

        internal static string Nome(string token)
        {
            if (Localization.instance == null)
                return token;
            return Localization.instance.Localize(token);
        }

        /// <summary>
        /// Turns p into blueprint-local space by undoing the rotation around the anchor, then tests
        /// it against the blueprint bounds padded 0.5 m sideways and 2 m up and down. For example,
        /// with bounds x from -5 to 5, local x 5.4 is inside and 5.6 is outside.
        /// </summary>
        private static bool NaZona(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(Q) * (p - ancora);
            Bounds limites = planta.Total;
            return local.x > limites.min.x - 0.5f && local.x < limites.max.x + 0.5f
                && local.z > limites.min.z - 0.5f && local.z < limites.max.z + 0.5f
                && local.y > limites.min.y - 2f && local.y < limites.max.y + 2f;
        }

        /// <summary>
        /// Horizontal radius that covers the farthest corner of the bounds, plus 1 m. For example,
        /// x from -3 to 4 and z from -2 to 3 give the vector (4, 3), magnitude 5, radius 6.
        /// </summary>
        private static float RaioPlanta()
        {
            Bounds limites = planta.Total;
            return new Vector2(
                Mathf.Max(Mathf.Abs(limites.min.x), Mathf.Abs(limites.max.x)),
                Mathf.Max(Mathf.Abs(limites.min.z), Mathf.Abs(limites.max.z))).magnitude + 1f;
        }

        private static List<Piece> PecasPerto(float raio)
        {
            var lista = new List<Piece>();
            Piece.GetAllPiecesInRadius(ancora, raio, lista);
            return lista;
        }

        /// <summary>
        /// Returns every blueprint piece. Locked ones are not removed from the list; they are only
        /// recorded in travadas with their reason, which Verificar turns into a blocking problem.
        /// </summary>
        private static List<Peca> AConstruir(Player pl, out Dictionary<string, string> travadas)
        {
            travadas = new Dictionary<string, string>();
            var cache = new Dictionary<string, string>();
            var lista = new List<Peca>();
            foreach (Peca pc in planta.Pecas)
            {
                string motivo = Travada(pc, pl, cache);
                if (motivo != null)
                    travadas[pc.Nome] = motivo;
                lista.Add(pc);
            }
            return lista;
        }

        /// <summary>
        /// Adds up each piece's resource requirements by item name, skipping empty or zero entries.
        /// For example, two pieces needing 2 wood each give wood 4. When prefabs is given, it also
        /// records the item prefab for each name so Devolver can create those items later.
        /// </summary>
        private static Dictionary<string, int> Material(List<Peca> pecas, Dictionary<string, GameObject> prefabs)
        {
            var total_ = new Dictionary<string, int>();
            foreach (Peca pc in pecas)
            {
                foreach (Piece.Requirement req in pc.Piece.m_resources)
                {
                    if (req.m_resItem == null || req.m_amount <= 0)
                        continue;
                    string nome = req.m_resItem.m_itemData.m_shared.m_name;
                    int n;
                    total_.TryGetValue(nome, out n);
                    total_[nome] = n + req.m_amount;
                    if (prefabs != null)
                        prefabs[nome] = req.m_resItem.gameObject;
                }
            }
            return total_;
        }

        private static void Verificar()
        {
            GarantirMats();
            problemas.Clear();
            info.Clear();
            demolir.Clear();
            bau = null;
            Player jogador = Player.m_localPlayer;
            if (jogador == null || planta == null)
            {
                problemas.Add("sem jogador ou sem blueprint");
                return;
            }
            if (!Rede.Liberado() || !Rede.Montar)
            {
                problemas.Add("servidor não liberou");
                // Asks the server again so a later check can see an updated answer.
                Rede.Pedir();
            }
            string porque;
            // An impossible terrain and a merely unlevelled terrain are reported with different
            // texts.
            if (Inviavel(out porque))
                problemas.Add("terreno inviável: " + porque);
            else if (!Terreno.TudoNoNivel)
                problemas.Add("terreno: " + ResumoTerreno());
            if (Vector3.Distance(jogador.transform.position, ancora) > 60f)
                problemas.Add("chegue mais perto (até 60 m do centro)");
            Bounds limites = planta.Total;
            // The blueprint origin and the four corners of its bounds at local height 0. Each
            // point is rotated into place and tested for ward access.
            Vector3[] cantos = new Vector3[]
            {
                Vector3.zero,
                new Vector3(limites.min.x, 0f, limites.min.z),
                new Vector3(limites.min.x, 0f, limites.max.z),
                new Vector3(limites.max.x, 0f, limites.min.z),
                new Vector3(limites.max.x, 0f, limites.max.z)
            };
            foreach (Vector3 canto in cantos)
            {
                if (!PrivateArea.CheckAccess(ancora + Q * canto, 0f, false, false))
                {
                    problemas.Add("a área tem proteção (ward) que não é sua");
                    break;
                }
            }
            Dictionary<string, string> travadas;
            List<Peca> pecas = AConstruir(jogador, out travadas);
            if (travadas.Count > 0)
            {
                var linhas = new List<string>();
                foreach (KeyValuePair<string, string> par in travadas)
                    linhas.Add(par.Key + " — " + par.Value);
                problemas.Add("pecas travadas: " + string.Join("; ", linhas.ToArray()));
            }
            float raio = RaioPlanta();
            // Searches 3 m beyond the blueprint radius, then keeps only pieces that are placed by
            // a player, inside the padded footprint and not the workbench.
            foreach (Piece peca in PecasPerto(raio + 3f))
            {
                if (peca != null && !BancadaObra.Eh(peca) && peca.IsPlacedByPlayer() && NaZona(peca.transform.position))
                    demolir.Add(peca);
            }
            int alheias = 0;
            int cheios = 0;
            long id = jogador.GetPlayerID();
            foreach (Piece peca in demolir)
            {
                // A piece destroyed since the search shows up as null and means the scene changed
                // under the check.
                if (peca == null)
                {
                    problemas.Add("A obra mudou; confira a construção novamente.");
                    continue;
                }
                if (peca.GetCreator() != id)
                    alheias++;
                Container guardado = peca.GetComponentInChildren<Container>();
                if (guardado != null && guardado.GetInventory() != null && guardado.GetInventory().NrOfItems() > 0)
                    cheios++;
                if (!peca.m_canBeRemoved)
                    problemas.Add("não dá para remover " + Nome(peca.m_name) + " que está na área");
            }
            if (cheios > 0)
                problemas.Add(cheios + " baú(s) com itens dentro da área — esvazie antes");
            if (alheias > 0)
                problemas.Add(alheias + " peça(s) de outros jogadores na área — construção alheia não é demolida");
            if (demolir.Count > 0)
                info.Add("demolir: " + demolir.Count + " peças" + (alheias > 0 ? " (" + alheias + " de outros jogadores)" : ""));
            if (!BancadaObra.Disponivel())
                problemas.Add("Use uma bancada de obra sua.");
            var semEstacao = new Dictionary<string, int>();
            estacoes.Clear();
            foreach (Peca pc in pecas)
            {
                CraftingStation estacao = pc.Piece.m_craftingStation;
                if (estacao == null)
                    continue;
                if (!estacoes.ContainsKey(estacao.m_name))
                {
                    estacoes[estacao.m_name] = false;
                    semEstacao[estacao.m_name] = 0;
                }
                // A station counts as present once any single piece needing it finds one in build
                // range of that piece's position. The remaining entries in semEstacao are the
                // stations no piece reached.
                if (!estacoes[estacao.m_name] && CraftingStation.HaveBuildStationInRange(estacao.m_name, pc.Pos) != null)
                {
                    estacoes[estacao.m_name] = true;
                    semEstacao.Remove(estacao.m_name);
                }
            }
            string mensagem = RegraMensagemEstacoes.Criar("construir", semEstacao.Keys, Nome);
            if (mensagem != null)
                problemas.Add(mensagem);
            // Starts far above any real distance, so the first linked chest always becomes the
            // candidate.
            float menor = 1e+09f;
            foreach (Container vinculado in BausVinculados())
            {
                float distancia = Vector3.Distance(vinculado.transform.position, ancora);
                if (distancia < menor)
                {
                    menor = distancia;
                    bau = vinculado;
                }
            }
            var prefabs = new Dictionary<string, GameObject>();
            Dictionary<string, int> material = Material(pecas, prefabs);
            // precisa is set before the chest check, so the panel still lists needs when no chest
            // is linked.
            precisa = material;
            if (bau == null)
            {
                problemas.Add(string.Format(CultureInfo.InvariantCulture, "ponha um baú fora da planta, a até {0:0} m dela, com o material", Plugin.RaioBau.Value));
                return;
            }
            AtualizarEstoqueExibido();
            var faltando = new List<string>();
            bau.GetInventory();
            foreach (KeyValuePair<string, int> par in material)
            {
                int tem = TotalExibido(par.Key);
                if (tem < par.Value)
                    faltando.Add(Nome(par.Key) + " " + tem + "/" + par.Value);
            }
            if (faltando.Count > 0)
            {
                problemas.Add("falta no baú: " + string.Join(", ", faltando.ToArray()));
                return;
            }
            info.Add("baú com todo o material");
        }

        internal static void DesligadoPeloServidor()
        {
            if (Fase != Fase.Construindo)
                Limpar();
        }

        /// <summary>
        /// Adds n items of prefab to iv in parts no larger than the item's max stack. For example,
        /// 130 with a stack size of 50 gives 50, 50 and 30. Any part that does not fit, or all of
        /// them when iv is null, is spawned as a loose drop about 1 m above onde with up to 0.5 m
        /// of random offset.
        /// </summary>
        internal static void Devolver(Inventory iv, Vector3 onde, GameObject prefab, int n)
        {
            if (prefab == null || n <= 0)
                return;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null)
                return;
            int pilha = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            while (n > 0)
            {
                int parte = Mathf.Min(n, pilha);
                if (iv == null || !iv.AddItem(prefab, parte))
                {
                    GameObject solto = UnityEngine.Object.Instantiate(prefab, onde + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity);
                    ItemDrop soltoDrop = solto.GetComponent<ItemDrop>();
                    if (soltoDrop != null)
                        soltoDrop.SetStack(parte);
                }
                n -= parte;
            }
        }

        /// <summary>
        /// Linked chests are searched around the active workbench, or the anchor when there is
        /// none, within RaioBau. A chest must be marked by BauDaObra, built by the local player,
        /// outside the footprint and in an area the player may access.
        /// </summary>
        private static List<Container> BausVinculados()
        {
            var lista = new List<Container>();
            if (planta == null || Player.m_localPlayer == null)
                return lista;
            var pecas = new List<Piece>();
            Piece.GetAllPiecesInRadius(BancadaObra.Ativa != null ? BancadaObra.Ativa.transform.position : ancora, Plugin.RaioBau.Value, pecas);
            foreach (Piece peca in pecas)
            {
                Container guardado = peca != null ? peca.GetComponentInChildren<Container>() : null;
                if (guardado != null && BauDaObra.Eh(guardado)
                    && peca.GetCreator() == Player.m_localPlayer.GetPlayerID()
                    && !NaZona(peca.transform.position)
                    && PrivateArea.CheckAccess(peca.transform.position, 0f, false, false))
                    lista.Add(guardado);
            }
            return lista;
        }

        internal static bool InventarioDaObra(Inventory iv)
        {
            if (iv == null || planta == null)
                return false;
            foreach (Container vinculado in BausVinculados())
                if (vinculado.GetInventory() == iv)
                    return true;
            return false;
        }

        /// <summary>
        /// Sums every stack in the linked chests by item name, then adds each nearby material stack
        /// outside the footprint as one recipe amount of its material.
        /// </summary>
        private static void AtualizarEstoqueExibido()
        {
            estoqueExibido.Clear();
            estoqueLido = Time.time;
            foreach (Container vinculado in BausVinculados())
            {
                foreach (ItemDrop.ItemData item in vinculado.GetInventory().GetAllItems())
                {
                    int n;
                    estoqueExibido.TryGetValue(item.m_shared.m_name, out n);
                    estoqueExibido[item.m_shared.m_name] = n + item.m_stack;
                }
            }
            foreach (Piece pilha in PilhasDaObra())
            {
                Piece.Requirement receita = PilhasMateriais.Receita(pilha);
                if (receita == null || receita.m_resItem == null)
                    continue;
                string nome = receita.m_resItem.m_itemData.m_shared.m_name;
                int n;
                estoqueExibido.TryGetValue(nome, out n);
                estoqueExibido[nome] = n + receita.m_amount;
            }
        }

        /// <summary>
        /// Stock shown to the player. The cache is reread when older than 0.5 s, and planned chest
        /// credit is added. For example, 20 in chests, 10 in a stack and a credit of 8 gives 38.
        /// </summary>
        internal static int TotalExibido(string nome)
        {
            if (Time.time - estoqueLido > 0.5f)
                AtualizarEstoqueExibido();
            int exibido, credito;
            creditoBausExibido.TryGetValue(nome, out credito);
            return (estoqueExibido.TryGetValue(nome, out exibido) ? exibido : 0) + credito;
        }

        /// <summary>
        /// Counts real stored material without cache or credit: the chest item counts plus each
        /// matching nearby stack's recipe amount. Construir uses it for its hard checks.
        /// </summary>
        internal static int TotalGuardado(string nome)
        {
            int n = 0;
            foreach (Container vinculado in BausVinculados())
                n += vinculado.GetInventory().CountItems(nome, -1, true);
            foreach (Piece pilha in PilhasDaObra())
            {
                Piece.Requirement receita = PilhasMateriais.Receita(pilha);
                if (receita == null || receita.m_resItem == null)
                    continue;
                if (receita.m_resItem.m_itemData.m_shared.m_name == nome)
                    n += receita.m_amount;
            }
            return n;
        }

        /// <summary>
        /// Takes exactly n of one material: first from chests in list order, then from the reserved
        /// stacks. It throws when anything is left over. For example, needing 60 with chest A at 50
        /// and chest B at 30 empties A and leaves 20 in B. Items are read from a copy of the list
        /// because RemoveItem changes it while stacks empty.
        /// </summary>
        private static void RetirarExato(List<Container> lista, string nome, int n)
        {
            foreach (Container vinculado in lista)
            {
                Inventory iv = vinculado.GetInventory();
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(iv.GetAllItems()))
                {
                    if (n == 0)
                        break;
                    if (item.m_shared.m_name != nome)
                        continue;
                    int tirar = Mathf.Min(n, item.m_stack);
                    item.m_stack -= tirar;
                    n -= tirar;
                    if (item.m_stack == 0)
                        iv.RemoveItem(item);
                }
                // Notified after each chest, since that chest's contents may have changed.
                PilhaPegarTudo.Mudou(iv);
            }
            if (n > 0)
                n = RetirarDePilhas(lista, nome, n);
            if (n != 0)
                throw new Exception("saldo mudou durante retirada de " + nome);
        }

        /// <summary>
        /// Counts the piece as placed if a piece with the same prefab name sits within 4 cm of the
        /// target position and within 0.3 degrees of the target rotation.
        /// </summary>
        private static bool ConferirColocada(Peca pc)
        {
            var perto = new List<Piece>();
            Piece.GetAllPiecesInRadius(pc.Pos, 0.08f, perto);
            foreach (Piece peca in perto)
            {
                if (peca != null && Utils.GetPrefabName(peca.gameObject) == pc.Nome
                    && Vector3.Distance(peca.transform.position, pc.Pos) < 0.04f
                    && Quaternion.Angle(peca.transform.rotation, pc.Rot) < 0.3f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Full build sequence. It checks again after each wait, since chests, permission or the
        /// area may change while the coroutine is suspended. The phase becomes Construindo only
        /// after materials and demolition are authorized. From then on, failures return materials
        /// and the coroutine ends with the workflow off.
        /// </summary>
        private static IEnumerator Construir()
        {
            Player jogador = Player.m_localPlayer;
            // Waits up to 5 s for a fresh server answer before the first check.
            Rede.Pedir();
            float ate = Time.time + 5f;
            while (!Rede.Respondeu && Time.time < ate)
                yield return null;
            Analisar();
            Verificar();
            if (problemas.Count > 0)
            {
                Plugin.Avisar("cancelado: " + problemas[0]);
                yield break;
            }
            List<Container> baus = BausVinculados();
            // Every linked chest must be closed and networked. Ownership of each is claimed so no
            // other client can change it during the build.
            foreach (Container vinculado in baus)
            {
                ZNetView rede = BauDaObra.Rede(vinculado);
                if (vinculado.IsInUse() || rede == null || !rede.IsValid())
                {
                    Plugin.Avisar("Não interaja com os baús durante a construção.");
                    yield break;
                }
                rede.ClaimOwnership();
            }
            // One frame for the ownership claims to take effect before they are confirmed.
            yield return null;
            foreach (Container vinculado in baus)
            {
                if (!BauDaObra.Rede(vinculado).IsOwner() || vinculado.IsInUse())
                {
                    Plugin.Avisar("nao consegui acesso exclusivo aos baus");
                    yield break;
                }
            }
            Analisar();
            Verificar();
            if (problemas.Count > 0 || !Rede.Liberado())
            {
                Plugin.Avisar("a obra mudou; confira novamente a bancada");
                yield break;
            }
            Dictionary<string, string> travadas;
            List<Peca> pecas = AConstruir(jogador, out travadas);
            var prefabs = new Dictionary<string, GameObject>();
            Dictionary<string, int> material = Material(pecas, prefabs);
            // May dismantle chests to turn them into material. The chest list is read again
            // afterwards because some chests may no longer exist.
            yield return AproveitarRecursosDosBaus(pecas, material);
            if (!pagamentoBausPronto)
                yield break;
            baus = BausVinculados();
            // Uses real stored amounts: the displayed credit has either been turned into items by
            // now or never happened.
            foreach (KeyValuePair<string, int> par in material)
            {
                if (TotalGuardado(par.Key) < par.Value)
                {
                    Plugin.Avisar("Materiais insuficientes: " + Nome(par.Key) + ".");
                    yield break;
                }
            }
            // Nearby material stacks needed to cover what the chests lack are added to the removal
            // list, so the Gate request covers removing them too.
            List<Piece> remover = ComPilhasAutorizadas(demolir, material);
            string pedido = Gate.Pedir(pecas, remover);
            // Waits up to 8 s for the Gate's answer. A missing answer still falls through to
            // Consumir, which decides.
            float prazo = Time.time + 8f;
            while (!Gate.Respondeu(pedido) && Time.time < prazo)
                yield return null;
            Analisar();
            Verificar();
            if (problemas.Count > 0 || !Rede.Liberado())
            {
                Plugin.Avisar("a obra mudou durante a autorizacao");
                yield break;
            }
            foreach (Container vinculado in baus)
            {
                if (vinculado == null || vinculado.IsInUse() || !BauDaObra.Rede(vinculado).IsOwner())
                {
                    Plugin.Avisar("baus mudaram durante autorizacao");
                    yield break;
                }
            }
            foreach (KeyValuePair<string, int> par in material)
            {
                if (TotalGuardado(par.Key) < par.Value)
                {
                    Plugin.Avisar("material mudou durante autorizacao");
                    yield break;
                }
            }
            string recusa;
            if (!Gate.Consumir(pedido, pecas, remover, out recusa))
            {
                Plugin.Dizer("obra recusada: " + recusa);
                Plugin.Avisar("Você não pode fazer isso");
                yield break;
            }
            // From here the build is committed. The ghost and markers go away and Update stops
            // taking aiming input.
            feitasAgora = 0;
            total = pecas.Count;
            Fase = Fase.Construindo;
            DestruirFantasma();
            LimparMarcas();
            Terreno.Esconder();
            var retirado = new Dictionary<string, int>();
            string falhaRetirada = null;
            // Withdraws each material in turn. When one withdrawal throws, the amount actually
            // taken for it is measured as the stored total before minus after, floored at 0, and
            // the loop stops.
            foreach (KeyValuePair<string, int> par in material)
            {
                int antes = TotalGuardado(par.Key);
                try
                {
                    RetirarExato(baus, par.Key, par.Value);
                    retirado[par.Key] = par.Value;
                }
                catch (Exception e)
                {
                    retirado[par.Key] = Mathf.Max(0, antes - TotalGuardado(par.Key));
                    falhaRetirada = e.Message;
                    break;
                }
            }
            // Everything already withdrawn goes back to the closest chest and the phase returns to
            // Fixado with a fresh ghost.
            if (falhaRetirada != null)
            {
                foreach (KeyValuePair<string, int> par in retirado)
                    Devolver(bau.GetInventory(), bau.transform.position, prefabs[par.Key], par.Value);
                Plugin.Avisar("cancelado: " + falhaRetirada);
                Fase = Fase.Fixado;
                CriarFantasma();
                yield break;
            }
            Inventory destino = bau.GetInventory();
            int removidas = 0;
            // Before removing each piece, its recoverable resources go into the chest. Pieces with
            // WearNTear go through its Remove. Others are destroyed through ZNetScene after
            // claiming ownership.
            foreach (Piece peca in demolir)
            {
                if (peca == null)
                    continue;
                foreach (Piece.Requirement req in peca.m_resources)
                    if (req.m_resItem != null && req.m_recover && req.m_amount > 0)
                        Devolver(destino, bau.transform.position, req.m_resItem.gameObject, req.m_amount);
                WearNTear desgaste = peca.GetComponent<WearNTear>();
                if (desgaste != null)
                    desgaste.Remove(true);
                else
                {
                    ZNetView rede = peca.GetComponent<ZNetView>();
                    if (rede != null && rede.IsValid())
                    {
                        rede.ClaimOwnership();
                        ZNetScene.instance.Destroy(peca.gameObject);
                    }
                }
                if (++removidas % 10 == 0)
                    yield return new WaitForSeconds(Ritmo);
            }
            // Gives the demolished pieces 1.5 s to disappear before placement starts.
            if (demolir.Count > 0)
                yield return new WaitForSeconds(1.5f);
            int feitas = 0;
            total = pecas.Count;
            var falhas = new List<Peca>();
            Segurando = true;
            for (int i = 0; i < pecas.Count; i++)
            {
                // Pauses placement while the player is more than 80 m from the anchor and
                // permission still holds.
                while (Player.m_localPlayer != null && Rede.Liberado() && Rede.Montar && Vector3.Distance(Player.m_localPlayer.transform.position, ancora) > 80f)
                    yield return new WaitForSeconds(1f);
                // Losing the player or server permission ends the loop, and every piece not yet
                // tried counts as failed.
                if (Player.m_localPlayer == null || !Rede.Liberado() || !Rede.Montar)
                {
                    falhas.AddRange(pecas.GetRange(i, pecas.Count - i));
                    break;
                }
                Peca pc = pecas[i];
                bool colocada = false;
                try
                {
                    jogador.PlacePiece(pc.Piece, pc.Pos, pc.Rot, false, false);
                    // PlacePiece is not taken at its word: a piece counts only if ConferirColocada
                    // finds it at the target position and rotation.
                    colocada = ConferirColocada(pc);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("colocacao " + pc.Nome + ": " + e.Message);
                }
                if (colocada)
                    feitas++;
                else
                    falhas.Add(pc);
                feitasAgora = feitas;
                yield return new WaitForSeconds(Ritmo);
            }
            yield return new WaitForSeconds(1f);
            Segurando = false;
            // Materials for the failed pieces are summed again and returned to the chest, so a
            // partial build only uses what it placed.
            Dictionary<string, int> sobra = Material(falhas, prefabs);
            if (bau != null)
            {
                foreach (KeyValuePair<string, int> par in sobra)
                    Devolver(bau.GetInventory(), bau.transform.position, prefabs[par.Key], par.Value);
            }
            Rede.Registrar("obra aos poucos: " + feitas + "/" + total + " pecas; falhas " + falhas.Count);
            Plugin.Avisar(falhas.Count == 0 ? "Construção concluída" : "colocadas " + feitas + "/" + total + "; material do resto devolvido");
            PostoDaObra.LimparMesas(ancora);
            ApagarLugar();
            Fase = Fase.Desligado;
            planta = null;
        }

        /// <summary>
        /// Tries the Sprites/Default shader, then Unlit/Color, then Standard, and tints the
        /// material with c. The colours used all have alpha below 1 for see-through markers.
        /// </summary>
        private static UnityEngine.Material Mat(Color c)
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
                shader = Shader.Find("Unlit/Color");
            UnityEngine.Material m = shader != null ? new UnityEngine.Material(shader) : new UnityEngine.Material(Shader.Find("Standard"));
            m.color = c;
            return m;
        }

        /// <summary>
        /// The three marker materials are created together on first use. Only matSubir is tested,
        /// because all three are always set at once.
        /// </summary>
        internal static void GarantirMats()
        {
            if (matSubir == null)
            {
                matSubir = Mat(new Color(1f, 0.15f, 0.1f, 0.6f));
                matBaixar = Mat(new Color(1f, 0.6f, 0.1f, 0.6f));
                matBau = Mat(new Color(0.2f, 0.8f, 1f, 0.8f));
            }
        }

        /// <summary>
        /// Places one collider-free cube on the ghost layer. A thickness of 0.5 or more makes a
        /// post (esp by 4·esp by esp). A smaller one makes a flat 0.92 m tile, so esp 0.1 gives
        /// 0.92 × 0.1 × 0.92. A null material means the chest colour.
        /// </summary>
        internal static void Marca(Vector3 p, Quaternion q, UnityEngine.Material m, float esp)
        {
            GarantirMats();
            if (m == null)
                m = matBau;
            if (marcas.Count > 3000)
                return;
            GameObject marca = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.Destroy(marca.GetComponent<Collider>());
            marca.layer = LayerMask.NameToLayer("ghost");
            marca.transform.position = p;
            marca.transform.rotation = q;
            marca.transform.localScale = esp >= 0.5f ? new Vector3(esp, esp * 4f, esp) : new Vector3(0.92f, esp, 0.92f);
            marca.GetComponent<Renderer>().sharedMaterial = m;
            marcas.Add(marca);
        }

        internal static void LimparMarcas()
        {
            foreach (GameObject marca in marcas)
                if (marca != null)
                    UnityEngine.Object.Destroy(marca);
            marcas.Clear();
        }

        /// <summary>
        /// Builds the ghost from at most FantasmaMax pieces, with a negative setting treated as 0.
        /// Each copy is instantiated with the ZNetView and TerrainOp force-disable flags set, and
        /// finally restores them even if Instantiate throws. Joints, rigidbodies, terrain modifiers
        /// and scripts are stripped, colliders are turned off and every part moves to the ghost
        /// layer.
        /// </summary>
        private static void CriarFantasma()
        {
            DestruirFantasma();
            fantasma = new GameObject("Architect_Fantasma");
            int camada = LayerMask.NameToLayer("ghost");
            int limite = Mathf.Min(planta.Pecas.Count, Mathf.Max(0, Plugin.FantasmaMax.Value));
            for (int i = 0; i < limite; i++)
            {
                Peca pc = planta.Pecas[i];
                TerrainOp.m_forceDisableTerrainOps = true;
                ZNetView.m_forceDisableInit = true;
                GameObject copia;
                try
                {
                    copia = UnityEngine.Object.Instantiate(pc.Prefab, fantasma.transform, false);
                }
                finally
                {
                    ZNetView.m_forceDisableInit = false;
                    TerrainOp.m_forceDisableTerrainOps = false;
                }
                copia.transform.localPosition = pc.Local;
                copia.transform.localRotation = pc.LocalRot;
                foreach (Joint junta in copia.GetComponentsInChildren<Joint>())
                    UnityEngine.Object.Destroy(junta);
                foreach (Rigidbody corpo in copia.GetComponentsInChildren<Rigidbody>())
                    UnityEngine.Object.Destroy(corpo);
                foreach (Collider colisor in copia.GetComponentsInChildren<Collider>())
                    colisor.enabled = false;
                foreach (TerrainModifier modificador in copia.GetComponentsInChildren<TerrainModifier>())
                    UnityEngine.Object.Destroy(modificador);
                foreach (MonoBehaviour comportamento in copia.GetComponentsInChildren<MonoBehaviour>())
                    comportamento.enabled = false;
                foreach (Transform parte in copia.GetComponentsInChildren<Transform>())
                    parte.gameObject.layer = camada;
            }
            fantasma.transform.position = ancora;
            fantasma.transform.rotation = Q;
        }

        private static void DestruirFantasma()
        {
            if (fantasma != null)
                UnityEngine.Object.Destroy(fantasma);
            fantasma = null;
        }

        private static string ArquivoLugar
        {
            get { return Path.Combine(Planta.PastaEstado, "lugar.txt"); }
        }

        /// <summary>
        /// Saves the spot as world id | blueprint path | x | y | z | yaw | "build". Numbers use the
        /// round-trip format in invariant culture, so Retomar reads back the same values. Errors
        /// are only logged.
        /// </summary>
        private static void GravarLugar()
        {
            try
            {
                if (planta == null)
                    return;
                Directory.CreateDirectory(Planta.PastaEstado);
                File.WriteAllText(ArquivoLugar, string.Join("|", new string[]
                {
                    Rede.IdMundo(),
                    planta.Arquivo,
                    ancora.x.ToString("R", CultureInfo.InvariantCulture),
                    ancora.y.ToString("R", CultureInfo.InvariantCulture),
                    ancora.z.ToString("R", CultureInfo.InvariantCulture),
                    giro.ToString("R", CultureInfo.InvariantCulture),
                    "build"
                }));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("lugar: " + e.Message);
            }
        }

        /// <summary>
        /// Deletes the saved spot. Any file error is ignored.
        /// </summary>
        private static void ApagarLugar()
        {
            try
            {
                if (File.Exists(ArquivoLugar))
                    File.Delete(ArquivoLugar);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Restores a saved fixed spot when the workflow is off and the server allows it. The file
        /// is ignored when it has fewer than 6 fields, belongs to another world, names a blueprint
        /// file that no longer exists, or has "update" as its seventh field. If the workbench link
        /// cannot be restored, the spot is discarded. A parse or load error only logs and resets.
        /// </summary>
        internal static IEnumerator Retomar()
        {
            if (Fase != Fase.Desligado || !File.Exists(ArquivoLugar))
                yield break;
            Rede.Pedir();
            float ate = Time.time + 5f;
            while (!Rede.Respondeu && Time.time < ate)
                yield return null;
            if (!Rede.Liberado() || Fase != Fase.Desligado)
                yield break;
            try
            {
                string[] partes = File.ReadAllText(ArquivoLugar).Split('|');
                if (partes.Length < 6 || partes[0] != Rede.IdMundo() || !File.Exists(partes[1]))
                    yield break;
                if (partes.Length > 6 && partes[6] == "update")
                    yield break;
                Planta lida = Planta.Carregar(partes[1]);
                if (lida == null || lida.Pecas.Count == 0)
                    yield break;
                planta = lida;
                arquivos = Planta.Listar();
                indice = Mathf.Max(0, arquivos.IndexOf(partes[1]));
                ancora = new Vector3(
                    float.Parse(partes[2], CultureInfo.InvariantCulture),
                    float.Parse(partes[3], CultureInfo.InvariantCulture),
                    float.Parse(partes[4], CultureInfo.InvariantCulture));
                giro = float.Parse(partes[5], CultureInfo.InvariantCulture);
                CriarFantasma();
                if (fantasma != null)
                {
                    fantasma.transform.position = ancora;
                    fantasma.transform.rotation = Q;
                }
                Terreno.NovoLugar();
                Fase = Fase.Fixado;
                if (!BancadaPedido.RetomarMontagem(ancora))
                {
                    ApagarLugar();
                    Limpar();
                    Plugin.Dizer("Planejamento sem bancada descartado; use o martelo para selecionar novamente.");
                    yield break;
                }
                // 0 makes the very next Update run a review at the restored spot.
                proximaAnalise = 0f;
                Plugin.Dizer("área guardada de " + planta.Nome + " de volta");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("lugar: " + e.Message);
                Fase = Fase.Desligado;
                planta = null;
            }
        }

        /// <summary>
        /// Tells whether a station placed at ponto would serve the blueprint. Non-stations, and
        /// calls with no blueprint, pass. Otherwise some piece needing a station of that name must
        /// lie within the station's build range, with heights ignored because each piece's y is set
        /// to ponto.y.
        /// </summary>
        internal static bool EstacaoAlcancaPlanta(Piece modelo, Vector3 ponto)
        {
            CraftingStation estacao = modelo != null ? modelo.GetComponent<CraftingStation>() : null;
            if (estacao == null || planta == null)
                return true;
            float alcance = estacao.GetStationBuildRange();
            foreach (Peca pc in planta.Pecas)
            {
                CraftingStation pede = pc.Piece != null ? pc.Piece.m_craftingStation : null;
                if (pede == null || pede.m_name != estacao.m_name)
                    continue;
                Vector3 pos = pc.Pos;
                pos.y = ponto.y;
                if (Vector3.Distance(pos, ponto) < alcance)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Matches only a fixed anchor within 10 cm of ponto (0.1² = 0.01).
        /// </summary>
        internal static bool PedidoNoPonto(Vector3 ponto)
        {
            if (Fase == Fase.Fixado)
                return (ancora - ponto).sqrMagnitude < 0.01f;
            return false;
        }

        /// <summary>
        /// Ends a fixed or aiming session from the table, but never during construction. It also
        /// deletes the saved spot and cancels the tool selection.
        /// </summary>
        internal static void CancelarPelaMesa()
        {
            if (Fase == Fase.Construindo)
                return;
            PainelObra.Fechar();
            ApagarLugar();
            Limpar();
            Ferramentas.CancelarSelecao();
        }

        /// <summary>
        /// Same as a table cancel, but a fixed spot also releases its table and workbench links
        /// first.
        /// </summary>
        internal static void CancelarAoTrocarFuncao()
        {
            if (Fase == Fase.Construindo)
                return;
            if (Fase == Fase.Fixado)
            {
                PostoDaObra.Cancelar(ancora);
                BancadaPedido.CancelarVinculoMontagem();
            }
            PainelObra.Fechar();
            ApagarLugar();
            Limpar();
        }

        /// <summary>
        /// Common reset. It invalidates credit runs, stops the table, closes the selector and drops
        /// the ghost, markers, terrain and support data. During construction the phase is left
        /// unchanged, so the running Construir coroutine keeps control.
        /// </summary>
        internal static void Limpar()
        {
            versaoCreditoBaus++;
            analisandoCreditoBaus = false;
            creditoBausExibido.Clear();
            PostoDaObra.Interromper();
            Seletor.Fechar();
            DestruirFantasma();
            LimparMarcas();
            Terreno.Esquecer();
            SuporteDaPlanta.Esquecer();
            planta = null;
            if (Fase != Fase.Construindo)
                Fase = Fase.Desligado;
            problemas.Clear();
            info.Clear();
        }

        /// <summary>
        /// During construction only the progress bar is drawn. Otherwise the hint text is drawn
        /// under Plugin's scaling, and GUI.matrix is restored afterwards.
        /// </summary>
        internal static void OnGUI()
        {
            if (Player.m_localPlayer == null)
                return;
            if (!Desmontar.Ativo && (Fase == Fase.Desligado || Fase == Fase.Abrindo))
                return;
            if (!Desmontar.Ativo && Fase == Fase.Construindo)
            {
                ProgressoObraUI.Desenhar(feitasAgora, total, "Construindo");
                return;
            }
            Matrix4x4 matriz = GUI.matrix;
            Plugin.Ampliar();
            Desenhar();
            GUI.matrix = matriz;
        }

        /// <summary>
        /// Draws the hint in a strip 150 px above the bottom across the middle 80% of the screen.
        /// The shadow copy is drawn 1 px down-right with tags stripped, because its style has rich
        /// text off and would otherwise print the tags.
        /// </summary>
        private static void Desenhar()
        {
            if (estilo == null)
            {
                estilo = new GUIStyle(GUI.skin.label);
                estilo.alignment = TextAnchor.LowerCenter;
                estilo.wordWrap = true;
                estilo.fontSize = 14;
                estilo.richText = true;
                estilo.normal.textColor = Color.white;
                sombra = new GUIStyle(estilo);
                sombra.richText = false;
                sombra.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
            }
            string texto = Desmontar.Ativo ? Desmontar.Linha() : Linha();
            if (string.IsNullOrEmpty(texto))
                return;
            float largura = Plugin.LarguraTela();
            float altura = Plugin.AlturaTela();
            Rect area = new Rect(largura * 0.1f, altura - 150f, largura * 0.8f, 70f);
            string semTags = tags.Replace(texto, "");
            GUI.Label(new Rect(area.x + 1f, area.y + 1f, area.width, area.height), semTags, sombra);
            GUI.Label(area, texto, estilo);
        }

        /// <summary>
        /// Workbench prefab first, then each distinct station piece the blueprint pieces require.
        /// </summary>
        private static List<Piece> Estacoes()
        {
            var lista = new List<Piece>();
            if (planta == null)
                return lista;
            GameObject bancada = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
            Piece pecaBancada = bancada != null ? bancada.GetComponent<Piece>() : null;
            if (pecaBancada != null)
                lista.Add(pecaBancada);
            foreach (Peca pc in planta.Pecas)
            {
                CraftingStation estacao = pc.Piece.m_craftingStation;
                Piece peca = estacao != null ? estacao.GetComponent<Piece>() : null;
                if (peca != null && !lista.Contains(peca))
                    lista.Add(peca);
            }
            return lista;
        }

        internal static bool NaArea(Vector3 p)
        {
            return planta != null && NaZona(p);
        }

        private static string Juntar(string a, string b)
        {
            if (b.Length <= 0)
                return a;
            return a + " · " + b;
        }

        /// <summary>
        /// Seconds left in the countdown, or -1 when no countdown is running.
        /// </summary>
        internal static int Contagem_()
        {
            if (!contando)
                return -1;
            return segundos;
        }

        /// <summary>
        /// Only construction progress produces text. Every other state returns an empty string,
        /// which Desenhar skips.
        /// </summary>
        private static string Linha()
        {
            if (Fase == Fase.Construindo)
                return "construindo " + feitasAgora + "/" + total;
            if (buscando || planta == null)
                return "";
            if (contando)
                return "";
            return "";
        }

        /// <summary>
        /// Scans a 2 m grid inside a 24 m circle around the anchor, at most 625 points, nearest
        /// first. Each spot Terreno accepts is scored by its cost plus 0.5 per metre from the
        /// start. For example, a spot 10 m away with cost 3 scores 8. It yields every third point
        /// and stops if aiming ends, then fixes at the best spot.
        /// </summary>
        private static IEnumerator Procurar()
        {
            buscando = true;
            Vector3 origem = ancora;
            float raio = 24f;
            float passo = 2f;
            float melhor = float.PositiveInfinity;
            Vector3 achado = origem;
            bool achou = false;
            var pontos = new List<Vector2>();
            for (float x = -raio; x <= raio; x += passo)
                for (float z = -raio; z <= raio; z += passo)
                    if (x * x + z * z <= raio * raio)
                        pontos.Add(new Vector2(x, z));
            pontos.Sort((a, b) => a.sqrMagnitude.CompareTo(b.sqrMagnitude));
            int vistos = 0;
            foreach (Vector2 desvio in pontos)
            {
                if (Fase != Fase.Mirando || planta == null)
                {
                    buscando = false;
                    yield break;
                }
                Vector3 ponto = new Vector3(origem.x + desvio.x, 0f, origem.z + desvio.y);
                float altura, custo;
                if (Terreno.Avaliar(planta, ponto, giro, out altura, out custo))
                {
                    custo += desvio.magnitude * 0.5f;
                    if (custo < melhor)
                    {
                        melhor = custo;
                        achado = new Vector3(ponto.x, altura, ponto.z);
                        achou = true;
                    }
                }
                if (++vistos % 3 == 0)
                    yield return null;
            }
            buscando = false;
            if (!achou)
            {
                Plugin.Avisar("não achei lugar em 24 m que dê só com enxada e pedra sem enterrar o piso — tente outro ponto ou giro");
                yield break;
            }
            automatico = false;
            ajusteY = 0f;
            ancora = achado;
            if (fantasma != null)
            {
                fantasma.transform.position = ancora;
                fantasma.transform.rotation = Q;
            }
            Terreno.NovoLugar();
            Fixar();
            Plugin.Dizer(string.Format(CultureInfo.InvariantCulture, "lugar mais plano: ({0:0}; {1:0}), travado — Backspace solta", achado.x, achado.z));
        }

        /// <summary>
        /// A null piece counts as removed. Otherwise it needs a valid, owned network view. Success
        /// means the instance can no longer be found, or the view or object is gone. Exceptions are
        /// logged and count as failure.
        /// </summary>
        private static bool RemoverPecaParaRecursos(Piece p)
        {
            if (p == null)
                return true;
            ZNetView rede = p.GetComponent<ZNetView>();
            if (rede == null || !rede.IsValid() || !rede.IsOwner())
                return false;
            try
            {
                ZDO zdo = rede.GetZDO();
                WearNTear desgaste = p.GetComponent<WearNTear>();
                if (desgaste != null)
                    desgaste.Remove(true);
                else
                    ZNetScene.instance.Destroy(p.gameObject);
                return ZNetScene.instance.FindInstance(zdo) == null || !rede.IsValid() || p == null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Recuperação de recursos: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Detached copy made by serializing iv into a package and loading it into a new inventory
        /// of the same size.
        /// </summary>
        private static Inventory CopiarInventario(Inventory iv)
        {
            var copia = new Inventory("Conferência", null, iv.GetWidth(), iv.GetHeight());
            var pacote = new ZPackage();
            iv.Save(pacote);
            copia.Load(new ZPackage(pacote.GetArray()));
            return copia;
        }

        private static byte[] SalvarInventario(Inventory iv)
        {
            var pacote = new ZPackage();
            iv.Save(pacote);
            return pacote.GetArray();
        }

        private static void AplicarInventario(Inventory origem, Inventory destino)
        {
            destino.Load(new ZPackage(SalvarInventario(origem)));
            PilhaPegarTudo.Mudou(destino);
        }

        /// <summary>
        /// Byte-for-byte comparison. AproveitarBausNucleo uses it to tell whether a chest's
        /// serialized contents changed since planning.
        /// </summary>
        private static bool Iguais(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }

        /// <summary>
        /// Recoverable resources of a chest's piece. The chest must be removable, built by the
        /// local player, have a prefab name starting with "piece_chest" and not sit under a
        /// Rigidbody; otherwise the result is empty. When prefabs is given, it also records each
        /// item prefab.
        /// </summary>
        private static Dictionary<string, int> ReceitaRecuperavel(Container c, Dictionary<string, GameObject> prefabs)
        {
            var receita = new Dictionary<string, int>();
            Piece peca = c != null ? c.GetComponentInParent<Piece>() : null;
            if (peca == null || !peca.m_canBeRemoved || peca.GetCreator() != Player.m_localPlayer.GetPlayerID() || peca.GetComponentInParent<Rigidbody>() != null)
                return receita;
            string nomePrefab = Utils.GetPrefabName(peca.gameObject);
            if (!nomePrefab.StartsWith("piece_chest"))
                return receita;
            foreach (Piece.Requirement req in peca.m_resources)
            {
                if (!req.m_recover || req.m_resItem == null || req.m_amount <= 0)
                    continue;
                string nome = req.m_resItem.m_itemData.m_shared.m_name;
                int n;
                receita.TryGetValue(nome, out n);
                receita[nome] = n + req.m_amount;
                if (prefabs != null)
                    prefabs[nome] = req.m_resItem.gameObject;
            }
            return receita;
        }

        /// <summary>
        /// Creates a stack of each credited material from its prefab and puts it into the
        /// inventories. It returns false as soon as Transferir reports items left over.
        /// </summary>
        private static bool InserirCredito(List<Inventory> ivs, Dictionary<string, int> credito, Dictionary<string, GameObject> prefabs)
        {
            foreach (KeyValuePair<string, int> par in credito)
            {
                ItemDrop.ItemData item = prefabs[par.Key].GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefabs[par.Key];
                item.m_stack = par.Value;
                if (GuardarEmBaus.Transferir(ivs, item) != null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Simulates dismantling chests on copies only. First it snapshots every usable linked
        /// chest, yielding whenever more than 1.5 ms have passed. The main chest (the closest one,
        /// or else the first) is never dismantled. Each other chest is tried in turn, and it is
        /// accepted only if its items fit into the remaining chests and the new credit fits too.
        /// </summary>
        private static IEnumerator PlanejarRecursosDosBaus(Dictionary<string, int> necessidade, PlanoBausRecursos plano)
        {
            if (necessidade == null || necessidade.Count == 0)
                yield break;
            System.Diagnostics.Stopwatch relogio = System.Diagnostics.Stopwatch.StartNew();
            foreach (Container fonte in BausVinculados())
            {
                if (relogio.Elapsed.TotalMilliseconds > 1.5)
                {
                    yield return null;
                    relogio.Restart();
                }
                ZNetView rede = BauDaObra.Rede(fonte);
                if (fonte != null && !fonte.IsInUse() && rede != null && rede.IsValid())
                {
                    plano.Fontes.Add(fonte);
                    plano.Antes[fonte] = SalvarInventario(fonte.GetInventory());
                    plano.Etapa[fonte] = CopiarInventario(fonte.GetInventory());
                }
            }
            Container principal = bau != null && plano.Fontes.Contains(bau) ? bau : plano.Fontes.Count > 0 ? plano.Fontes[0] : null;
            foreach (Container candidato in plano.Fontes)
            {
                yield return null;
                relogio.Restart();
                if (Player.m_localPlayer == null)
                    yield break;
                if (candidato == principal)
                    continue;
                Dictionary<string, int> receita = ReceitaRecuperavel(candidato, plano.Prefabs);
                bool util = false;
                foreach (KeyValuePair<string, int> par in receita)
                {
                    int falta, credito;
                    necessidade.TryGetValue(par.Key, out falta);
                    // A chest is useful when some material it yields is still short beyond the
                    // credit planned so far. For example, needing 40 wood with 25 stored and
                    // credit 10 gives a shortfall of 15, which exceeds 10.
                    falta -= TotalGuardado(par.Key);
                    plano.Credito.TryGetValue(par.Key, out credito);
                    if (falta > credito)
                        util = true;
                }
                if (!util)
                    continue;
                // The move is tried on fresh copies, so a candidate that does not fit leaves the
                // staged plan untouched.
                var copia = new Dictionary<Container, Inventory>();
                foreach (KeyValuePair<Container, Inventory> etapa in plano.Etapa)
                {
                    copia[etapa.Key] = CopiarInventario(etapa.Value);
                    if (relogio.Elapsed.TotalMilliseconds > 1.5)
                    {
                        yield return null;
                        relogio.Restart();
                    }
                }
                var destinos = new List<Inventory>();
                foreach (Container fonte in plano.Fontes)
                    if (fonte != candidato && !plano.Retirar.Contains(fonte))
                        destinos.Add(copia[fonte]);
                bool coube = true;
                foreach (ItemDrop.ItemData item in copia[candidato].GetAllItems())
                {
                    if (GuardarEmBaus.Transferir(destinos, item) != null)
                    {
                        coube = false;
                        break;
                    }
                }
                if (!coube)
                    continue;
                copia[candidato].RemoveAll();
                var novoCredito = new Dictionary<string, int>(plano.Credito);
                foreach (KeyValuePair<string, int> par in receita)
                {
                    int n;
                    novoCredito.TryGetValue(par.Key, out n);
                    novoCredito[par.Key] = n + par.Value;
                }
                // Credit is inserted into further copies purely as a fit test. Etapa keeps the
                // item-moved copies without the credit, which AproveitarBausNucleo adds for real
                // later.
                var provas = new List<Inventory>();
                foreach (Inventory iv in destinos)
                    provas.Add(CopiarInventario(iv));
                if (InserirCredito(provas, novoCredito, plano.Prefabs))
                {
                    plano.Etapa.Clear();
                    foreach (KeyValuePair<Container, Inventory> par in copia)
                        plano.Etapa[par.Key] = par.Value;
                    plano.Credito.Clear();
                    foreach (KeyValuePair<string, int> par in novoCredito)
                        plano.Credito[par.Key] = par.Value;
                    plano.Retirar.Add(candidato);
                }
            }
        }

        /// <summary>
        /// Starts a credit run only when none is running, a blueprint is selected and the phase is
        /// Fixado.
        /// </summary>
        internal static void ConferirCreditoBaus()
        {
            if (analisandoCreditoBaus || planta == null || Fase != Fase.Fixado)
                return;
            Plugin.Instancia.StartCoroutine(ConferirCreditoBausEmEtapas());
        }

        /// <summary>
        /// Plans on a snapshot of precisa. The credit is published only if the version, blueprint
        /// and phase are unchanged and the needs still match. Changed needs start one more run
        /// after this one ends. finally clears the running flag only for the current version, so a
        /// newer run's flag is not cleared by an older run ending.
        /// </summary>
        private static IEnumerator ConferirCreditoBausEmEtapas()
        {
            analisandoCreditoBaus = true;
            int versao = ++versaoCreditoBaus;
            Planta alvo = planta;
            var plano = new PlanoBausRecursos();
            var necessidade = new Dictionary<string, int>(precisa);
            creditoBausExibido.Clear();
            bool repetir = false;
            try
            {
                yield return PlanejarRecursosDosBaus(necessidade, plano);
                bool mesma = necessidade.Count == precisa.Count;
                foreach (KeyValuePair<string, int> par in necessidade)
                {
                    int atual;
                    if (!precisa.TryGetValue(par.Key, out atual) || atual != par.Value)
                        mesma = false;
                }
                if (versao == versaoCreditoBaus && planta == alvo && Fase == Fase.Fixado)
                {
                    if (mesma)
                    {
                        foreach (KeyValuePair<string, int> par in plano.Credito)
                            creditoBausExibido[par.Key] = par.Value;
                    }
                    else
                        repetir = true;
                }
            }
            finally
            {
                if (versao == versaoCreditoBaus)
                    analisandoCreditoBaus = false;
            }
            if (repetir)
                ConferirCreditoBaus();
        }

        /// <summary>
        /// False while a credit run is in progress. Otherwise displayed stock plus credit must
        /// cover every material, and the only problems allowed are missing chest material.
        /// </summary>
        private static bool MateriaisParaConfirmar()
        {
            if (analisandoCreditoBaus)
                return false;
            foreach (KeyValuePair<string, int> par in precisa)
                if (TotalExibido(par.Key) < par.Value)
                    return false;
            foreach (string motivo in problemas)
                if (!motivo.StartsWith("falta no baú:"))
                    return false;
            return true;
        }

        /// <summary>
        /// True only if every chest still exists, is closed, is owned by this client and has
        /// exactly the serialized contents recorded in estado.
        /// </summary>
        private static bool BausIntactos(Dictionary<Container, byte[]> estado)
        {
            foreach (KeyValuePair<Container, byte[]> par in estado)
            {
                Container guardado = par.Key;
                ZNetView rede = guardado != null ? BauDaObra.Rede(guardado) : null;
                if (guardado == null || guardado.IsInUse() || rede == null || !rede.IsValid() || !rede.IsOwner()
                    || !Iguais(par.Value, SalvarInventario(guardado.GetInventory())))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Keeps pagandoBaus set for the whole reuse, and finally clears it even when the inner
        /// coroutine stops early.
        /// </summary>
        private static IEnumerator AproveitarRecursosDosBaus(List<Peca> alvo, Dictionary<string, int> necessidade)
        {
            pagandoBaus = true;
            try
            {
                yield return AproveitarBausNucleo(alvo, necessidade);
            }
            finally
            {
                pagandoBaus = false;
            }
        }

        /// <summary>
        /// Turns planned chest dismantling into real material. It claims the chests, confirms they
        /// still match the plan, applies the staged contents and asks the Gate to remove the
        /// emptied chests. Then it removes them and adds what they yield to the remaining chests.
        /// If authorization never completes, finally restores the original contents, as long as the
        /// chests still hold exactly what was applied.
        /// </summary>
        private static IEnumerator AproveitarBausNucleo(List<Peca> alvo, Dictionary<string, int> necessidade)
        {
            pagamentoBausPronto = false;
            var plano = new PlanoBausRecursos();
            yield return PlanejarRecursosDosBaus(necessidade, plano);
            // Nothing to dismantle counts as ready, so Construir goes on with ordinary stock.
            if (plano.Retirar.Count == 0)
            {
                pagamentoBausPronto = true;
                yield break;
            }
            foreach (Container fonte in plano.Fontes)
            {
                ZNetView rede = BauDaObra.Rede(fonte);
                if (fonte.IsInUse() || rede == null || !rede.IsValid())
                    yield break;
                rede.ClaimOwnership();
            }
            yield return null;
            // After a frame, each chest must be owned, closed and unchanged since planning before
            // any item is moved.
            foreach (Container fonte in plano.Fontes)
            {
                if (fonte == null || fonte.IsInUse() || !BauDaObra.Rede(fonte).IsOwner()
                    || !Iguais(plano.Antes[fonte], SalvarInventario(fonte.GetInventory())))
                {
                    Plugin.Avisar("Os baús mudaram; confira a obra novamente.");
                    yield break;
                }
            }
            foreach (Container fonte in plano.Fontes)
                AplicarInventario(plano.Etapa[fonte], fonte.GetInventory());
            bool concluido = false;
            var estado = new Dictionary<Container, byte[]>();
            foreach (Container fonte in plano.Fontes)
                estado[fonte] = SalvarInventario(fonte.GetInventory());
            try
            {
                var retirar = new List<Piece>();
                foreach (Container fonte in plano.Retirar)
                    retirar.Add(fonte.GetComponentInParent<Piece>());
                bool autorizado = false;
                int tentativa = 0;
                // Up to 3 requests on a server; a local game makes exactly one. Before each server
                // request, the chest ZDOs are pushed to the server, then the loop waits 1.25 s,
                // aborting if a chest changes.
                while (tentativa < 3 && !autorizado)
                {
                    if (!BausIntactos(estado) || !Rede.Liberado())
                    {
                        Plugin.Avisar("Os baús mudaram ou a autorização expirou; reaproveitamento cancelado.");
                        yield break;
                    }
                    if (!Rede.Local)
                    {
                        foreach (Container fonte in plano.Fontes)
                            ZDOMan.instance.ForceSendZDO(Rede.ServidorId(), BauDaObra.Rede(fonte).GetZDO().m_uid);
                        float espera = Time.realtimeSinceStartup + 1.25f;
                        while (Time.realtimeSinceStartup < espera)
                        {
                            if (!BausIntactos(estado) || !Rede.Liberado())
                                yield break;
                            yield return null;
                        }
                    }
                    string pedido = Gate.Pedir(alvo, retirar);
                    float prazo = Time.realtimeSinceStartup + 8f;
                    while (!Gate.Respondeu(pedido) && Time.realtimeSinceStartup < prazo)
                    {
                        if (!BausIntactos(estado) || !Rede.Liberado())
                            yield break;
                        yield return null;
                    }
                    if (!BausIntactos(estado))
                    {
                        Plugin.Avisar("Os baús mudaram; reaproveitamento cancelado.");
                        yield break;
                    }
                    string recusa;
                    autorizado = Gate.Consumir(pedido, alvo, retirar, out recusa);
                    if (Rede.Local)
                        break;
                    tentativa++;
                }
                if (!autorizado)
                {
                    Plugin.Avisar("O servidor não autorizou reaproveitar os baús.");
                    yield break;
                }
                // Set as soon as authorization is granted. From this point finally no longer
                // restores the snapshots, even if dismantling stops partway.
                concluido = true;
                var recuperado = new Dictionary<string, int>();
                bool tudo = true;
                foreach (Container fonte in plano.Retirar)
                {
                    Piece peca = fonte.GetComponentInParent<Piece>();
                    Dictionary<string, int> receita = ReceitaRecuperavel(fonte, plano.Prefabs);
                    // A chest that is not empty, or cannot be removed, stops the dismantling. The
                    // material already recovered is still added below.
                    if (fonte.GetInventory().NrOfItems() != 0 || !RemoverPecaParaRecursos(peca))
                    {
                        tudo = false;
                        break;
                    }
                    foreach (KeyValuePair<string, int> par in receita)
                    {
                        int n;
                        recuperado.TryGetValue(par.Key, out n);
                        recuperado[par.Key] = n + par.Value;
                    }
                }
                var destinos = new List<Inventory>();
                foreach (Container fonte in plano.Fontes)
                {
                    if (fonte != null && fonte.GetComponentInParent<ZNetView>() != null && BauDaObra.Rede(fonte).IsValid())
                        destinos.Add(fonte.GetInventory());
                }
                if (!InserirCredito(destinos, recuperado, plano.Prefabs))
                    throw new InvalidOperationException("Capacidade dos baús mudou após conferência.");
                // The real items replace the planned credit, and estoqueLido forces the next
                // TotalExibido to reread.
                creditoBausExibido.Clear();
                estoqueLido = -100f;
                pagamentoBausPronto = tudo;
                if (!tudo)
                    Plugin.Avisar("Reaproveitamento interrompido; materiais recuperados ficaram nos baús.");
            }
            finally
            {
                if (!concluido)
                {
                    if (BausIntactos(estado))
                    {
                        foreach (Container fonte in plano.Fontes)
                        {
                            fonte.GetInventory().Load(new ZPackage(plano.Antes[fonte]));
                            PilhaPegarTudo.Mudou(fonte.GetInventory());
                        }
                    }
                    else
                        Plugin.Avisar("Reaproveitamento cancelado; confira os itens reorganizados nos baús.");
                }
            }
        }

        /// <summary>
        /// Centre for finding material stacks: the active workbench if available, else the
        /// temporary table nearest the anchor within reach, else the anchor itself.
        /// </summary>
        private static Vector3 CentroDosMateriais()
        {
            if (BancadaObra.Disponivel())
                return BancadaObra.Ativa.transform.position;
            Piece mesa = null;
            foreach (Piece peca in PecasPerto(RaioPlanta() + Plugin.RaioBau.Value + 10f))
            {
                if (!PostoDaObra.MesaTemporaria(peca))
                    continue;
                if (mesa != null && !((peca.transform.position - ancora).sqrMagnitude < (mesa.transform.position - ancora).sqrMagnitude))
                    continue;
                mesa = peca;
            }
            if (mesa == null)
                return ancora;
            return mesa.transform.position;
        }

        /// <summary>
        /// Material stacks within RaioBau of that centre, minus any inside the footprint, since
        /// those would be built over.
        /// </summary>
        private static List<Piece> PilhasDaObra()
        {
            List<Piece> pilhas = PilhasMateriais.Perto(CentroDosMateriais(), Plugin.RaioBau.Value);
            pilhas.RemoveAll(p => NaZona(p.transform.position));
            return pilhas;
        }

        private static int TotalNosBaus(string nome)
        {
            int n = 0;
            foreach (Container vinculado in BausVinculados())
                n += vinculado.GetInventory().CountItems(nome, -1, true);
            return n;
        }

        /// <summary>
        /// Reserves only the stacks needed for what the chests lack, and claims their ownership.
        /// For example, needing 50 stone with 30 in the chests leaves 20 short. Stacks of 15 each
        /// reserve two (20 to 5, then 5 to 0), and a third is skipped. The reserved stacks are
        /// appended to the removal list without duplicates.
        /// </summary>
        private static List<Piece> ComPilhasAutorizadas(List<Piece> remover, Dictionary<string, int> need)
        {
            pilhasReservadas.Clear();
            var falta = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> par in need)
                falta[par.Key] = Mathf.Max(0, par.Value - TotalNosBaus(par.Key));
            foreach (Piece pilha in PilhasDaObra())
            {
                Piece.Requirement receita = PilhasMateriais.Receita(pilha);
                string nome = receita.m_resItem.m_itemData.m_shared.m_name;
                int resta;
                if (!falta.TryGetValue(nome, out resta) || resta <= 0)
                    continue;
                pilhasReservadas.Add(pilha);
                falta[nome] = Mathf.Max(0, resta - receita.m_amount);
                ZNetView rede = pilha.GetComponent<ZNetView>();
                if (rede != null && rede.IsValid())
                    rede.ClaimOwnership();
            }
            var lista = new List<Piece>(remover);
            foreach (Piece pilha in pilhasReservadas)
                if (!lista.Contains(pilha))
                    lista.Add(pilha);
            return lista;
        }

        /// <summary>
        /// Takes material from reserved stacks until n is covered and returns what is still
        /// missing. A stack that became warded, or cannot be removed, throws. RegraPilhas.Utilizar
        /// splits each stack's amount into used and leftover. The leftover goes to the first chest,
        /// or drops at the anchor when there is no chest.
        /// </summary>
        private static int RetirarDePilhas(List<Container> baus, string nome, int n)
        {
            foreach (Piece pilha in pilhasReservadas)
            {
                if (n <= 0)
                    break;
                if (pilha == null)
                    continue;
                Piece.Requirement receita = PilhasMateriais.Receita(pilha);
                if (receita == null || receita.m_resItem.m_itemData.m_shared.m_name != nome)
                    continue;
                if (!PrivateArea.CheckAccess(pilha.transform.position, 0f, false, false))
                    throw new Exception("A pilha passou a estar protegida.");
                if (!RemoverPecaParaRecursos(pilha))
                    throw new Exception("Não foi possível retirar a pilha autorizada.");
                int sobra;
                int usado = RegraPilhas.Utilizar(n, receita.m_amount, out sobra);
                n -= usado;
                if (sobra > 0)
                    Devolver(baus.Count > 0 ? baus[0].GetInventory() : null, baus.Count > 0 ? baus[0].transform.position : ancora, receita.m_resItem.gameObject, sobra);
            }
            return n;
        }
    }
}
