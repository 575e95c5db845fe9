/*
 * Decides whether a terrain reset is allowed near the start island, using a land grid that is
 * built a little each frame and kept until the world changes. It saves and reads a blueprint's
 * fixed placement in a sidecar file tied to the world seed, and maps items to prefab names through
 * a cached lookup table. It builds a six-button workbench window from the game's logout dialog; a
 * Harmony prefix on Menu.Update drives that window and holds back the game menu while it is open.
 * It also runs background work with an in-flight counter and flattens nested coroutines. Pieces
 * can be placed and removed without effects, and the heights that reach
 * TerrainComp.ApplyToHeightmap are copied so base ground height can be read later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace Architect
{
    /// <summary>
    /// Builds the start-island grid around the start temple, a few steps per frame, and answers
    /// reset requests from it; the grid is discarded and rebuilt when ZNet.World changes.
    /// </summary>
    static class IlhaResetLocal
    {
        /// <summary>
        /// The world the grid belongs to, compared by reference to detect a world switch.
        /// </summary>
        static World mundo;
        /// <summary>
        /// The grid under construction or finished; null means not started or discarded.
        /// </summary>
        static ArchitectServidor.MalhaIlha malha;
        /// <summary>
        /// Grid origin: the start temple position snapped to the nearest multiple of 8 on x and z,
        /// so cell (x,z) lies at origem plus 8 times (x,z).
        /// </summary>
        static Vector3 origem;
        internal static void Update()
        {
            // A new world drops the grid; origem is overwritten when the next grid starts.
            if (mundo != ZNet.World)
            {
                mundo = ZNet.World;
                malha = null;
            }
            // Construction only advances while Rede.Local holds, the reset tool is in hand and
            // both the world generator and zone system exist.
            if (!Rede.Local || !Ferramentas.ResetNaMao() || WorldGenerator.instance == null || ZoneSystem.instance == null)
                return;
            if (malha == null)
            {
                Vector3 ilha;
                // If the StartTemple icon is not known yet, the next frame tries again.
                if (!ZoneSystem.instance.GetLocationIcon("StartTemple", out ilha))
                    return;
                // Example: a temple at x 1003.7, z -45.1 gives origem (1000, 0, -48), because
                // 1003.7/8 rounds to 125 and -45.1/8 rounds to -6.
                origem = new Vector3(Mathf.Round(ilha.x / 8f) * 8f, 0f, Mathf.Round(ilha.z / 8f) * 8f);
                // The grid starts at cell (0,0), the snapped temple point, and uses Terra as its
                // per-cell land test.
                malha = new ArchitectServidor.MalhaIlha(0, 0, 512, 250000, Terra);
            }
            // Steps run until the grid is ready, has failed or 1.5 ms have passed, so the work is
            // spread across frames instead of stalling one.
            var tempo = Stopwatch.StartNew();
            while (!malha.Pronta && !malha.Falhou && tempo.Elapsed.TotalMilliseconds < 1.5)
                malha.Passo();
        }
        /// <summary>
        /// A cell is land when the generated height at its world position is above water level;
        /// this reads the world generator, so player terrain edits do not count.
        /// </summary>
        static bool Terra(int x, int z)
        {
            Color cor;
            var h = WorldGenerator.instance.GetHeight(origem.x + x * 8f, origem.z + z * 8f, out cor);
            return h > ZoneSystem.instance.m_waterLevel;
        }
        /// <summary>
        /// Checks the square of side 2*margem+1 centred on the cell: margem 0 tests the cell alone,
        /// margem 1 tests nine cells.
        /// </summary>
        static bool Perto(int x, int z, int margem)
        {
            for (var dx = -margem; dx <= margem; dx++)
                for (var dz = -margem; dz <= margem; dz++)
                    if (malha.Contem(x + dx, z + dz))
                        return true;
            return false;
        }
        /// <summary>
        /// Refuses while the grid is missing, unfinished or failed, and outside Rede.Local, so no
        /// reset is allowed during construction or right after a world change.
        /// </summary>
        internal static bool Permite(Vector3 c, float r)
        {
            if (!Rede.Local || malha == null || !malha.Pronta || malha.Falhou)
                return false;
            // RegraResetTerreno.NaIlha handles the area geometry; the lambda judges each cell from
            // grid membership, generated height against water level and a neighbourhood test at
            // whatever margin RegraResetTerreno.Solo requests.
            return RegraResetTerreno.NaIlha(c.x, c.z, r, origem.x, origem.z, (x, z) =>
            {
                Color info;
                var h = WorldGenerator.instance.GetHeight(origem.x + x * 8f, origem.z + z * 8f, out info);
                return RegraResetTerreno.Solo(malha.Contem(x, z), h, ZoneSystem.instance.m_waterLevel, m => Perto(x, z, m));
            });
        }
    }
    /// <summary>
    /// Stores a blueprint's fixed position and rotation in a file beside it with the same name and
    /// the .lugar extension; the file only matches the world seed it was saved under.
    /// </summary>
    static class LocalFixo
    {
        /// <summary>
        /// Invariant culture keeps the decimal separator fixed, so files parse the same regardless
        /// of system locale.
        /// </summary>
        static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;
        static string Arquivo(string blueprint)
        {
            // For example "casa.blueprint" becomes "casa.lugar".
            return Path.ChangeExtension(blueprint, ".lugar");
        }
        static string Semente()
        {
            // Without a loaded world the seed field is written and compared as an empty string.
            return ZNet.World != null ? ZNet.World.m_seedName : "";
        }
        internal static void Gravar(string blueprint, Vector3 origem, float giro)
        {
            try
            {
                // Layout is v1|seed|x|y|z|rotation; the "R" round-trip format makes each float
                // parse back to the same value.
                var conteudo = string.Join("|", new[] { "v1", Semente(), origem.x.ToString("R", C), origem.y.ToString("R", C), origem.z.ToString("R", C), giro.ToString("R", C) });
                File.WriteAllText(Arquivo(blueprint), conteudo);
            }
            catch (Exception ex)
            {
                // A failed write is only logged, and the placement is then not remembered.
                Plugin.Log.LogWarning("Lugar da blueprint: " + ex.Message);
            }
        }
        /// <summary>
        /// Parsed contents of a .lugar file plus the path of its matching blueprint.
        /// </summary>
        sealed class Lugar
        {
            internal string Blueprint;
            internal Vector3 Ponto;
            internal float Giro;
        }
        /// <summary>
        /// Returns null when there are fewer than six fields, the version is not v1, the seed
        /// differs, no .blueprint sits beside the file, or reading or parsing throws (logged).
        /// </summary>
        static Lugar Ler(string arq)
        {
            try
            {
                var partes = File.ReadAllText(arq).Trim().Split('|');
                if (partes.Length < 6 || partes[0] != "v1" || partes[1] != Semente()) return null;
                // The blueprint path is derived back from the .lugar path, so both files must
                // share folder and base name.
                var bp = Path.ChangeExtension(arq, ".blueprint");
                if (!File.Exists(bp)) return null;
                return new Lugar
                {
                    Blueprint = bp,
                    Ponto = new Vector3(float.Parse(partes[2], C), float.Parse(partes[3], C), float.Parse(partes[4], C)),
                    Giro = float.Parse(partes[5], C)
                };
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Lugar da blueprint: " + arq + ": " + ex.Message); return null; }
        }
        /// <summary>
        /// Out values stay zero whenever the result is false.
        /// </summary>
        internal static bool LugarDe(string blueprint, out Vector3 ponto, out float giro)
        {
            ponto = Vector3.zero;
            giro = 0;
            var arq = Arquivo(blueprint);
            // Checking existence first avoids a logged warning for blueprints that were never
            // fixed.
            if (!File.Exists(arq)) return false;
            var lugar = Ler(arq);
            if (lugar == null) return false;
            ponto = lugar.Ponto;
            giro = lugar.Giro;
            return true;
        }
    }
    /// <summary>
    /// Finds an item's prefab name, falling back to a table keyed by shared display name that is
    /// built once per ObjectDB instance.
    /// </summary>
    static class MaterialUpgrade
    {
        /// <summary>
        /// The ObjectDB the table was built from; a different instance triggers a rebuild.
        /// </summary>
        static ObjectDB banco;
        /// <summary>
        /// Display name to prefab name; a null value marks a name used by two different prefabs,
        /// which is then treated as unknown.
        /// </summary>
        static Dictionary<string, string> nomes;
        internal static string Token(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            // An item that carries its drop prefab is answered directly, without the table.
            if (item.m_dropPrefab != null) return Utils.GetPrefabName(item.m_dropPrefab);
            if (item.m_shared == null || ObjectDB.instance == null) return null;
            // The cached table is reused only while ObjectDB.instance is the same object it was
            // built from.
            if (ReferenceEquals(banco, ObjectDB.instance) && nomes != null) return nomes.TryGetValue(item.m_shared.m_name, out var conhecido) ? conhecido : null;
            banco = ObjectDB.instance;
            nomes = new Dictionary<string, string>();
            foreach (var objeto in banco.m_items)
            {
                if (objeto == null) continue;
                var drop = objeto.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                var nome = drop.m_itemData.m_shared.m_name;
                var prefab = Utils.GetPrefabName(objeto);
                // The first prefab claims a name; a different prefab with the same name turns the
                // entry to null, and a repeat of the same prefab changes nothing.
                if (!nomes.TryGetValue(nome, out var atual))
                    nomes[nome] = prefab;
                else if (atual != prefab)
                    nomes[nome] = null;
            }
            return nomes.TryGetValue(item.m_shared.m_name, out var encontrado) ? encontrado : null;
        }
    }
    /// <summary>
    /// A six-button workbench window that is built once, refreshed every half second while open,
    /// and closed on distance, busy operations, Escape or Tab.
    /// </summary>
    static class MenuBancadaObra
    {
        static GameObject janela;
        /// <summary>
        /// Index to action: 0 prepare terrain, 1 build or update, 2 furnish, 3 repair, 4 dismantle,
        /// 5 schedule.
        /// </summary>
        static readonly Button[] botoes = new Button[6];
        static Piece mesa;
        static Button fechar;
        static TMP_Text titulo, estado;
        /// <summary>
        /// Unscaled time of the next refresh.
        /// </summary>
        static float proxima;
        /// <summary>
        /// Frame on which the window last closed; the Menu.Update prefix skips that frame so the
        /// key that closed it does not also reach the game menu.
        /// </summary>
        internal static int FechouNoQuadro = -1;
        internal static bool Aberto { get { return janela != null && janela.activeInHierarchy; } }
        /// <summary>
        /// Centred anchors and pivot make x,y an offset from the parent's centre and w,h the size.
        /// </summary>
        static void Pos(RectTransform r, float x, float y, float w, float h)
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = new Vector2(x, y);
            r.sizeDelta = new Vector2(w, h);
        }
        /// <summary>
        /// The label sits in the lower half of the button, below the icon at y 32.
        /// </summary>
        static void Rotulo(Button b, string texto)
        {
            var r = b.GetComponentInChildren<TMP_Text>(true);
            r.text = Texto.T(texto);
            r.enableAutoSizing = true;
            r.fontSizeMin = 13; r.fontSizeMax = 22; r.richText = false;
            Pos(r.rectTransform, 0, -25f, 146, 64);
        }
        /// <summary>
        /// First icon of the named item prefab, or null when ObjectDB or the item is missing.
        /// </summary>
        static Sprite Item(string nome)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(nome) : null;
            var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return item != null && item.m_itemData.m_shared.m_icons.Length > 0 ? item.m_itemData.m_shared.m_icons[0] : null;
        }
        /// <summary>
        /// Runs once; later calls return at once. It throws when no Menu exists, and Abrir then
        /// destroys any partial window.
        /// </summary>
        static void Preparar()
        {
            if (janela != null) return;
            var menu = UnityEngine.Object.FindFirstObjectByType<Menu>();
            if (menu == null) throw new InvalidOperationException("Menu nativo indisponível.");
            // The logout dialog is a private field read by reflection; its "dialog" child is
            // cloned into the same canvas.
            var nativa = ((Transform)AccessTools.Field(typeof(Menu), "m_logoutDialog").GetValue(menu)).gameObject;
            var canvas = nativa.GetComponentInParent<Canvas>(true);
            janela = UnityEngine.Object.Instantiate(nativa.transform.Find("dialog").gameObject, canvas.transform, false);
            janela.transform.localScale = Vector3.one * 0.75f;
            janela.name = "Architect_QuatroAcoes";
            janela.SetActive(false);
            Pos(janela.GetComponent<RectTransform>(), 0, 0, 1100, 310);
            var yes = janela.transform.Find("Button_yes").GetComponent<Button>();
            fechar = janela.transform.Find("Button_no").GetComponent<Button>();
            // New event objects drop the listeners copied from the native buttons, so the clones
            // do not trigger the logout actions.
            yes.onClick = new Button.ButtonClickedEvent();
            fechar.onClick = new Button.ButtonClickedEvent();
            fechar.onClick.AddListener(Fechar);
            Pos((RectTransform)fechar.transform, 0, -124f, 132, 32);
            fechar.GetComponentInChildren<TMP_Text>(true).text = Texto.T("Fechar");
            // The title is the first text that is inside neither button.
            foreach (var r in janela.GetComponentsInChildren<TMP_Text>(true))
                if (!r.transform.IsChildOf(yes.transform) && !r.transform.IsChildOf(fechar.transform)) { titulo = r; break; }
            Pos(titulo.rectTransform, 0, 123f, 860, 38);
            titulo.text = Texto.T("Bancada de obra");
            titulo.fontSize = 26;
            titulo.enableAutoSizing = false;
            // The status line is cloned from the title so it keeps the same font and style.
            estado = UnityEngine.Object.Instantiate(titulo, janela.transform, false);
            Pos(estado.rectTransform, 0, 88f, 860, 30);
            estado.fontSize = 15;
            estado.enableAutoSizing = true;
            estado.fontSizeMin = 12;
            estado.fontSizeMax = 16;
            // Icons in button order; the last falls back to the feathers icon when no cartography
            // table icon is found, and any entry may be null.
            var icones = new[] { Item("Hoe"), IconesFerramentas.Montar(), PainelObra.IconeEstacao("$piece_workbench"), Item("Hammer"), IconesFerramentas.Desmontar(), PainelObra.IconeEstacao("$piece_cartographytable") ?? Item("Feathers") };
            for (var i = 0; i < 6; i++)
            {
                // Copying i into a per-iteration local gives each listener its own index;
                // capturing i itself would make every button see 6.
                var acao = i;
                var b = UnityEngine.Object.Instantiate(yes, janela.transform, false);
                botoes[i] = b;
                b.name = "Acao_" + i;
                b.onClick = new Button.ButtonClickedEvent();
                b.onClick.AddListener(() => Executar(acao));
                // x runs from -445 in steps of 178 (-445, -267, -89, 89, 267, 445), symmetric
                // about the centre.
                Pos((RectTransform)b.transform, -445 + i * 178, -5f, 166, 140);
                var icone = new GameObject("Icone", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                icone.transform.SetParent(b.transform, false);
                var imagem = icone.GetComponent<Image>();
                imagem.sprite = icones[i]; imagem.preserveAspect = true; imagem.raycastTarget = false;
                Pos(icone.GetComponent<RectTransform>(), 0, 32, 58, 58);
            }
            // The template button is hidden once every clone has been made.
            yes.gameObject.SetActive(false);
        }
        internal static void Abrir(Piece p)
        {
            // Nothing opens while the table is unusable or any obra, dismantle or comfort
            // operation is busy.
            if (!BancadaObra.PodeUsar(p) || Obra.Ocupada || Desmontar.Ocupada || ConfortoPendente.Ocupada) return;
            try
            {
                Preparar();
                mesa = p;
                // A fixed obra outside assembly mode moves to this table; the active table is set
                // only when nothing is running or in assembly mode.
                if (Obra.Fase == Fase.Fixado && !Montagem)
                    Obra.TrocarMesa(p);
                if (Obra.Fase == Fase.Desligado || Montagem)
                    BancadaObra.Ativa = p;
                janela.transform.SetAsLastSibling();
                janela.SetActive(true);
                Ler();
                // The first periodic refresh comes half a second after opening.
                proxima = Time.unscaledTime + 0.5f;
            }
            catch (Exception ex)
            {
                Fechar();
                // On failure the window is destroyed so the next Abrir rebuilds it from scratch.
                if (janela != null) UnityEngine.Object.Destroy(janela);
                janela = null;
                Plugin.Log.LogError("Menu da bancada: " + ex);
                Plugin.Avisar("Não foi possível abrir as ações da bancada.");
            }
        }
        internal static void Fechar()
        {
            // FechouNoQuadro is set and the cursor hidden only when the window was actually open.
            var estava = Aberto;
            if (estava)
                FechouNoQuadro = Time.frameCount;
            if (janela != null)
                janela.SetActive(false);
            mesa = null;
            if (estava && Player.m_localPlayer != null)
                ZCursor.Hide();
        }
        /// <summary>
        /// True when this table holds a "montar" request whose stored centre Obra.PedidoNoPonto
        /// accepts; it is recomputed on every read because the ZDO can change.
        /// </summary>
        static bool Montagem
        {
            get
            {
                var z = mesa != null ? mesa.GetComponent<ZNetView>() : null;
                return z != null && z.IsValid() && BancadaObra.Pedido(mesa) == "montar"
                    && Obra.PedidoNoPonto(z.GetZDO().GetVec3("architect_pedido_centro", Vector3.zero));
            }
        }
        /// <summary>
        /// Recomputes every button's state and label and the status text; each button needs all
        /// four busy flags to be clear.
        /// </summary>
        static void Ler()
        {
            if (Montagem)
                Obra.AtualizarPainelLeve();
            var livre = !Obra.Ocupada && !Desmontar.Ocupada && !ConfortoPendente.Ocupada && !AtualizacaoObra.Ocupada;
            var terreno = Montagem && Obra.TerrenoPreparado;
            var atualizacao = mesa != null && PlanejarUpgrade.TextoAtualizacao(mesa) != null;
            var bloqueio = Montagem ? Obra.BloqueioPreparar() : "Selecione uma blueprint pelo martelo.";
            var preparo = atualizacao && !Montagem && AtualizacaoObra.TerrenoPronto(mesa);
            // Button 0 in assembly mode needs unprepared terrain and no block; otherwise it needs
            // a pending update whose terrain is not ready and an idle obra.
            botoes[0].interactable = livre && ((Montagem && !terreno && bloqueio == null) || (!Montagem && atualizacao && !preparo && Obra.Fase == Fase.Desligado));
            Rotulo(botoes[0], terreno || preparo ? "Terreno\npreparado" : "Preparar\nterreno");
            // Button 1 builds when the obra is ready, or applies an update once that update's
            // terrain is prepared.
            botoes[1].interactable = livre && ((Montagem && Obra.ProntaParaConstruir()) || (!Montagem && atualizacao && preparo && Obra.Fase == Fase.Desligado));
            Rotulo(botoes[1], atualizacao && !Montagem ? "Atualizar\nobra" : "Construir\nobra");
            botoes[2].interactable = livre && Obra.Fase == Fase.Desligado && !CopiarBlueprint.Ativo && !Desmontar.Ativo;
            Rotulo(botoes[2], "Mobiliar");
            botoes[3].interactable = livre && Obra.Fase == Fase.Desligado && ConsertoObra.TemRegistro(mesa);
            Rotulo(botoes[3], "Reparar\nobra");
            botoes[5].interactable = livre;
            Rotulo(botoes[5], "Agenda\nde obra");
            botoes[4].interactable = livre && Obra.Fase == Fase.Desligado && !CopiarBlueprint.Ativo;
            Rotulo(botoes[4], "Desmontar");
            // Status by priority: outside assembly mode, the update state or a hint; in assembly
            // mode, the preparation block or hint, then the build block, then the ready message.
            estado.text = Texto.T(!Montagem
                ? (atualizacao ? (preparo ? "Atualização de obra selecionada." : "Prepare o terreno para liberar a atualização.") : "Selecione uma blueprint pelo martelo ou use a obra registrada nesta bancada.")
                : (!terreno ? (bloqueio ?? "Prepare o terreno para liberar a construção.")
                : (!Obra.ProntaParaConstruir() ? (Obra.BloqueioVisivel() ?? "Confira os materiais e as estações.") : "Terreno pronto. Construir obra disponível.")));
        }
        static void Executar(int acao)
        {
            // Table and assembly mode are read before Fechar clears mesa, because Montagem depends
            // on mesa.
            var onde = mesa;
            if (!BancadaObra.PodeUsar(onde)) return;
            var montagem = Montagem;
            Fechar();
            // The active table is set again after closing so the chosen action targets it.
            BancadaObra.Ativa = onde;
            if (acao == 0)
            {
                if (!montagem && PlanejarUpgrade.TextoAtualizacao(onde) != null)
                    AtualizacaoObra.PrepararTerreno(onde);
                else
                    Obra.PrepararTerreno();
                return;
            }
            if (acao == 1)
            {
                if (Obra.Fase == Fase.Fixado && BancadaObra.Pedido(onde) == "montar")
                    Obra.InteragirMesa();
                else
                    PlanejarUpgrade.InteragirAtualizacao(onde);
                return;
            }
            if (acao == 2)
            {
                BancadaObra.InteragirMobilia(onde);
                return;
            }
            if (acao == 3)
            {
                ConsertoObra.Interagir(onde);
                return;
            }
            if (acao == 5)
            {
                AgendaObra.Abrir(onde);
                return;
            }
            // Only action 4 reaches here: an existing dismantle request on this table is
            // continued, otherwise the dismantle tool is equipped.
            if (BancadaPedido.EhDesmonte(onde))
            {
                BancadaPedido.Interagir(onde);
                return;
            }
            if (Ferramentas.Escolher("Architect: Desmontar"))
                Plugin.Avisar("Marque a área a desmontar com o martelo; depois confirme aqui na bancada.");
            else
                Plugin.Avisar("Pegue o martelo para marcar a área a desmontar.");
        }
        internal static void Update()
        {
            // If something else hid the window, Fechar still clears the stale table reference.
            if (!Aberto)
            {
                if (mesa != null) Fechar();
                return;
            }
            // Closes when the player is gone, the table becomes unusable, another operation turns
            // busy or the player is more than 5 m from the table.
            if (Player.m_localPlayer == null || mesa == null || !BancadaObra.PodeUsar(mesa) || Obra.Ocupada || Desmontar.Ocupada || ConfortoPendente.Ocupada || Vector3.Distance(Player.m_localPlayer.transform.position, mesa.transform.position) > 5f)
            {
                Fechar();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab))
            {
                Fechar();
                return;
            }
            // Unscaled time keeps the half-second refresh running even when game time is paused.
            if (Time.unscaledTime >= proxima)
            {
                proxima = Time.unscaledTime + 0.5f;
                Ler();
            }
        }
    }
    /// <summary>
    /// Returning false from this prefix skips the game menu's own Update for that frame.
    /// </summary>
    [HarmonyPatch(typeof(Menu), "Update")]
    static class EntradaQuatroAcoes
    {
        static bool Prefix()
        {
            // On the closing frame the game menu is skipped; while the window is open it is driven
            // instead of the game menu; otherwise the game menu runs normally.
            if (MenuBancadaObra.FechouNoQuadro == Time.frameCount)
                return false;
            if (!MenuBancadaObra.Aberto)
                return true;
            MenuBancadaObra.Update();
            return false;
        }
    }
    /// <summary>
    /// Destroys the runtime mesh it holds together with its GameObject, since Unity does not free
    /// such meshes with the object.
    /// </summary>
    sealed class MalhaDaPele : MonoBehaviour
    {
        internal Mesh Malha;
        void OnDestroy()
        {
            if (Malha != null) UnityEngine.Object.Destroy(Malha);
        }
    }
    /// <summary>
    /// Sits on a child object of a workbench and forwards hover text and interaction to the nearest
    /// Piece among its parents.
    /// </summary>
    sealed class AnexoMobilia : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Looked up on every call, so it follows the current parent hierarchy.
        /// </summary>
        Piece Mesa { get { return GetComponentInParent<Piece>(); } }
        public string GetHoverText() { return Texto.T(Localization.instance.Localize(BancadaObra.Texto(Mesa))); }
        public string GetHoverName() { return Texto.T("Bancada de obra"); }
        public float GetHoverOffset() { return 0; }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a fresh press by the local player counts; held repeats and other users are
            // refused.
            if (hold || user == null || user != Player.m_localPlayer) return false;
            BancadaObra.Interagir(Mesa); return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
    /// <summary>
    /// Thin forwards to PecasSobreTerreno for fixed heights and nature islands.
    /// </summary>
    static class NaturezaApoiada
    {
        internal static Dictionary<Vector2Int, float> Fixos(Dictionary<Vector2Int, float> alturas)
        {
            return PecasSobreTerreno.Ler(alturas);
        }
        internal static List<HashSet<Vector2Int>> Ilhas(IEnumerable<Vector2Int> vertices)
        {
            return PecasSobreTerreno.IlhasNatureza(vertices);
        }
    }
    /// <summary>
    /// Counts background computations in flight and runs nested coroutines either at once or spread
    /// across frames.
    /// </summary>
    static class TrabalhoObra
    {
        static int contas;
        /// <summary>
        /// CompareExchange with 0 and 0 is an atomic read of the counter.
        /// </summary>
        internal static bool Calculando { get { return Interlocked.CompareExchange(ref contas, 0, 0) > 0; } }
        internal static Task<T> Conta<T>(Func<T> calcular)
        {
            // The increment happens before the task starts, so Calculando is already true when
            // Conta returns; the decrement in finally runs even when calcular throws, and the
            // exception stays in the Task.
            Interlocked.Increment(ref contas);
            return Task.Factory.StartNew(() =>
            {
                try { return calcular(); }
                finally { Interlocked.Decrement(ref contas); }
            });
        }
        internal static Task Conta(Action calcular)
        {
            // An Action is wrapped as a Func returning 0 to reuse the counted path.
            return Conta(() => { calcular(); return 0; });
        }
        /// <summary>
        /// Runs an enumerator and every IEnumerator it yields depth-first, synchronously; other
        /// yielded values are ignored, so no frame is waited for, and each enumerator is disposed
        /// even on exception.
        /// </summary>
        internal static void Terminar(IEnumerator fluxo)
        {
            try
            {
                while (fluxo.MoveNext())
                    if (fluxo.Current is IEnumerator filho) Terminar(filho);
            }
            finally
            {
                (fluxo as IDisposable)?.Dispose();
            }
        }
        /// <summary>
        /// The same depth-first walk with an explicit stack, but it pauses a frame when Orcamento
        /// reports the budget spent and passes non-enumerator values out to the caller.
        /// </summary>
        internal static IEnumerator Percorrer(IEnumerator fluxo)
        {
            var pilha = new Stack<IEnumerator>();
            pilha.Push(fluxo);
            try
            {
                while (pilha.Count > 0)
                {
                    // Yielding null waits one frame inside a Unity coroutine before the next step.
                    if (Orcamento.Acabou()) yield return null;
                    var atual = pilha.Peek();
                    // A finished child is disposed and popped, and its parent resumes on the next
                    // pass.
                    if (!atual.MoveNext())
                    {
                        (atual as IDisposable)?.Dispose();
                        pilha.Pop();
                    }
                    else if (atual.Current is IEnumerator filho)
                        pilha.Push(filho);
                    else
                        yield return atual.Current;
                }
            }
            finally
            {
                while (pilha.Count > 0) (pilha.Pop() as IDisposable)?.Dispose();
            }
        }
    }
    /// <summary>
    /// Places and removes pieces without their effects, placing through Dono either as the recorded
    /// creator or through its default path.
    /// </summary>
    static class OperacaoSemEfeitos
    {
        /// <summary>
        /// Pieces marked for silent removal; the RPC_Remove prefix takes the mark out.
        /// </summary>
        internal static readonly HashSet<WearNTear> Remocoes = new HashSet<WearNTear>();
        /// <summary>
        /// Yaw in degrees added to every rotation passed to PlacePiece.
        /// </summary>
        const float FolgaDoSave = 0.02f;
        internal static void Colocar(Player player, Piece piece, Vector3 pos, Quaternion rot)
        {
            // The yaw is premultiplied, so it turns about world Y after the given rotation.
            rot = Quaternion.Euler(0, FolgaDoSave, 0) * rot;
            var sonsOriginais = piece.m_placeEffect;
            // A nonzero creator for this prefab name and position places the piece as that creator
            // with its account; zero uses Dono.ColocarComo.
            var planta = Dono.CriadorDe(Utils.GetPrefabName(piece.gameObject), pos);
            try
            {
                // The place effects are emptied only for this call and restored in finally, even
                // if placing throws.
                piece.m_placeEffect = new EffectList();
                if (planta != 0)
                {
                    var quem = planta;
                    var conta = Dono.ContaDe(Utils.GetPrefabName(piece.gameObject), pos);
                    Dono.ColocarComoCriador(quem, conta, () =>
                    {
                        player.PlacePiece(piece, pos, rot, false, false);
                    });
                }
                else
                    Dono.ColocarComo(() =>
                {
                    player.PlacePiece(piece, pos, rot, false, false);
                });
            }
            finally
            {
                piece.m_placeEffect = sonsOriginais;
            }
        }
        internal static void Remover(WearNTear p)
        {
            // The mark must exist before Remove so the RPC_Remove prefix can find it.
            Remocoes.Add(p);
            p.Remove(true);
        }
    }
    [HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
    static class RemocaoArchitectSemEfeitos
    {
        /// <summary>
        /// Only marked instances are handled; removing the mark means a later ordinary removal
        /// keeps its effects. Destroy effects and fragments are saved, then blanked.
        /// </summary>
        static void Prefix(WearNTear __instance, ref Estado __state)
        {
            if (!OperacaoSemEfeitos.Remocoes.Remove(__instance)) return;
            __state = new Estado { efeito = __instance.m_destroyedEffect, fragmentos = __instance.m_autoCreateFragments };
            __instance.m_destroyedEffect = new EffectList();
            __instance.m_autoCreateFragments = false;
        }
        /// <summary>
        /// A finalizer runs even if RPC_Remove throws, so the saved values always come back;
        /// __state stays null for unmarked pieces.
        /// </summary>
        static void Finalizer(WearNTear __instance, Estado __state)
        {
            if (__state == null || __instance == null) return;
            __instance.m_destroyedEffect = __state.efeito;
            __instance.m_autoCreateFragments = __state.fragmentos;
        }
        internal sealed class Estado
        {
            internal EffectList efeito;
            internal bool fragmentos;
        }
    }
    /// <summary>
    /// Keeps, per heightmap, a copy of the height list passed to TerrainComp.ApplyToHeightmap and
    /// reads the ground height at a world point from it.
    /// </summary>
    static class OrigemTerrainComp
    {
        sealed class Leitura
        {
            internal float[] Alturas;
            internal int Passo;
            internal bool TentouCapturar;
        }
        /// <summary>
        /// m_width is read by reflection whatever its visibility; the vertex grid has width+1
        /// points per side.
        /// </summary>
        static readonly FieldInfo largura = typeof(Heightmap).GetField("m_width", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// A weak table, so entries vanish together with their heightmaps.
        /// </summary>
        static readonly ConditionalWeakTable<Heightmap, Leitura> leituras = new ConditionalWeakTable<Heightmap, Leitura>();
        internal static int RegeneracoesForcadas;
        internal static void Capturar(Heightmap mapa, List<float> alturas)
        {
            if (mapa == null) return;
            var leitura = leituras.GetValue(mapa, h => new Leitura());
            // Example: width 64 gives passo 65, which expects 4225 heights; any other count clears
            // the copy.
            var passo = largura == null ? 0 : (int)largura.GetValue(mapa) + 1;
            if (alturas == null || passo <= 0 || passo * passo != alturas.Count)
            {
                leitura.Alturas = null;
                return;
            }
            // Cópia imutável: nunca referencia o array vivo do jogo.
            leitura.Alturas = alturas.ToArray();
            leitura.Passo = passo;
        }
        internal static bool Ler(Heightmap mapa, Vector3 ponto, out float origem)
        {
            origem = 0;
            if (mapa == null) return false;
            var leitura = leituras.GetValue(mapa, h => new Leitura());
            // The first read with no copy asks the heightmap to regenerate via Poke, which leads
            // back through the capture prefix; TentouCapturar keeps this to once per heightmap.
            if (leitura.Alturas == null && !leitura.TentouCapturar)
            {
                leitura.TentouCapturar = true;
                RegeneracoesForcadas++;
                Plugin.Log.LogInfo("Base do terreno: primeira captura forçada na zona " + mapa.transform.position + "; total " + RegeneracoesForcadas);
                mapa.Poke(0, false);
            }
            // If the copy is still missing, this read fails.
            if (leitura.Alturas == null) return false;
            mapa.WorldToVertex(ponto, out var x, out var z);
            // Vertices outside the grid fail instead of indexing out of range.
            if (x < 0 || z < 0 || x >= leitura.Passo || z >= leitura.Passo) return false;
            // Row-major index z*passo+x; stored heights are relative to the heightmap, so its
            // world y is added.
            origem = leitura.Alturas[z * leitura.Passo + x] + mapa.transform.position.y;
            return !float.IsNaN(origem) && !float.IsInfinity(origem);
        }
    }
    /// <summary>
    /// The prefix runs before ApplyToHeightmap; __1 and __4 are its second and fifth parameters,
    /// the height list and the heightmap.
    /// </summary>
    [HarmonyPatch(typeof(TerrainComp), "ApplyToHeightmap")]
    static class CapturarOrigemTerrainComp
    {
        static void Prefix(List<float> __1, Heightmap __4)
        {
            OrigemTerrainComp.Capturar(__4, __1);
        }
    }
}
