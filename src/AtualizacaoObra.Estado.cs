/*
 * Keeps the shared state and helpers for an operation that replaces the pieces in a marked area
 * with those of a saved plan file, and that accounts for the materials and chest contents
 * involved. Area queries always set the table and area with Dono first and clear them in a finally
 * block. While Ocupada is false, Update keeps polling for a saved JSON journal to resume. Once an
 * operation is running, Liberar resets every shared list and flag so the next operation starts
 * clean. Dictionary helpers add up material counts keyed by token and turn them into serializable
 * Item lines. PecasAutorizadas adds the moved and new chests to the plan's piece list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Architect
{
    internal static partial class AtualizacaoObra
    {
        /// <summary>
        /// Label passed to the progress bar that OnGUI draws while executando is set.
        /// </summary>
        private static string rotulo = "Desmontando";

        internal static bool ExigirTerreno = true;

        /// <summary>
        /// One plan file with its loaded Planta, anchor position and rotation; Nota starts at -1
        /// until assigned.
        /// </summary>
        private sealed class Alinhamento
        {
            internal string Arquivo;
            internal Planta Planta;
            internal Vector3 Ancora;
            internal float Giro;
            internal int Nota = -1;
        }

        /// <summary>
        /// Prepared operation kept in ultimoOrcamento and atual; RecalcularOrcamento reuses it only
        /// while Mesa, Destino.Arquivo, Hash and the Estado count still match the table, file and
        /// area.
        /// </summary>
        private sealed class Plano
        {
            internal Piece Mesa;
            internal Planta Destino;
            internal List<Piece> Origem, Retirar, Acrescimos, Mantidas;
            internal List<Peca> Adicionar;
            internal List<Peca> Pendentes = new List<Peca>();
            internal Vector3 Ancora;
            internal float Giro;
            internal int Manter;
            internal string Hash, Original, FaltaEstacao;
            internal List<Salva> Estado;
            internal FormaSelecao Forma;
            internal Bounds Segura;
        }

        /// <summary>
        /// Serializable prefab and quantity pair, built from count dictionaries by Linhas and
        /// stored in the lists of Registro.
        /// </summary>
        [Serializable]
        private sealed class Item
        {
            public string prefab;
            public int quantidade;
        }

        /// <summary>
        /// Serializable snapshot of one piece: uid, name, data string, position and rotation.
        /// </summary>
        [Serializable]
        private sealed class Salva
        {
            public string uid, nome, dados;
            public Vector3 pos;
            public Quaternion rot;
            public int mesmoLugar;
        }

        /// <summary>
        /// Journal written as JSON and read back by TalvezRecuperar; centro is where recovery is
        /// checked, falling back to the first entry of antigas when centro is zero.
        /// </summary>
        [Serializable]
        private sealed class Registro
        {
            public string mundo, jogador, bancada, token, fase, arquivo, hash;
            public Vector3 centro;
            public bool pago;
            public List<Salva> antigas = new List<Salva>();
            public List<string> novas = new List<string>();
            public List<Item> retirada = new List<Item>(), sobras = new List<Item>();
            public List<InventarioSalvo> caixasOriginais = new List<InventarioSalvo>();
            public List<Item> estoqueAntes = new List<Item>(), custoNovo = new List<Item>();
            public List<Item> creditoRecuperado = new List<Item>(), estoqueReciclado = new List<Item>();
            public List<Item> saldoFinal = new List<Item>();
        }

        /// <summary>
        /// One real container, with byte snapshots of its inventory taken before and after, plus
        /// the related inventories and flags.
        /// </summary>
        private sealed class Caixa
        {
            internal Container Real;
            internal byte[] Antes, Depois;
            internal Inventory Pago, Final;
            internal bool Reciclar, Removida, Alheia;
            internal string Uid;
        }

        private sealed class TerrenoUp
        {
            internal string arquivo;
            internal string chave;
            internal Vector3 ancora, centro;
            internal float giro, raio;
        }

        [Serializable]
        private sealed class InventarioSalvo
        {
            public string uid;
            public string dados;
        }

        /// <summary>
        /// Chest plan for one operation; Mover, ModelosMover, GirosMover and LocaisDentro are read
        /// together by index, as are Saidas and Locais, so each pair of lists must stay the same
        /// length.
        /// </summary>
        private sealed class PlanoBaus
        {
            internal Dictionary<string, int> Custo, Credito, Demanda, Sobra, Faltam;
            internal List<Inventory> Saidas = new List<Inventory>();
            internal List<Vector3> Locais = new List<Vector3>();
            internal Piece Modelo;
            internal Dictionary<string, Dictionary<string, int>> Estacoes;
            internal List<Piece> Pilhas = new List<Piece>();
            internal List<Caixa> Mover = new List<Caixa>();
            internal List<Inventory> Movidas = new List<Inventory>();
            internal int SaidasDentro;
            internal List<Vector3> LocaisDentro = new List<Vector3>();
            internal List<Piece> ModelosMover = new List<Piece>();
            internal List<Quaternion> GirosMover = new List<Quaternion>();
            internal List<Bounds> Reservados = new List<Bounds>();
        }

        /// <summary>
        /// Sums what the area's pieces would give back through Somar, leaving out the table, any
        /// BancadaObra piece and any piece with a Container in its children.
        /// </summary>
        internal static Dictionary<string, int> CreditoDaArea(Piece mesa, FormaSelecao forma)
        {
            Dono.Usar(mesa);
            Dono.UsarArea(forma);
            try
            {
                // Fresh map handed to Somar; it is not read here, only the returned totals are
                // used.
                var mapa = new Dictionary<string, GameObject>();
                var pilhas = PecasDaArea(forma).Where(p => p != mesa && !BancadaObra.Eh(p) && p.GetComponentInChildren<Container>() == null);
                return Somar(pilhas, true, mapa);
            }
            finally
            {
                // Cleared even when Somar throws, so later area queries do not keep this table and
                // area.
                Dono.Usar(null);
                Dono.UsarArea(null);
            }
        }

        [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", Justification = "Locale atual é o da instalação.")]
        [SuppressMessage("Microsoft.Globalization", "CA1306:SetLocaleForDataTypes", Justification = "Locale atual é o da instalação.")]
        [SuppressMessage("Microsoft.Globalization", "CA1307:SpecifyStringComparison", Justification = "Comparação exata de prefab original.")]
        internal static int ContarComoNaObra(Piece mesa, FormaSelecao forma)
        {
            Dono.Usar(mesa);
            Dono.UsarArea(forma);
            try { return PecasDaArea(forma).Count; }
            finally { Dono.Usar(null); Dono.UsarArea(null); }
        }

        [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", Justification = "Locale atual é o da instalação.")]
        [SuppressMessage("Microsoft.Globalization", "CA1306:SetLocaleForDataTypes", Justification = "Locale atual é o da instalação.")]
        [SuppressMessage("Microsoft.Globalization", "CA1307:SpecifyStringComparison", Justification = "Comparação exata de prefab original.")]
        internal static bool RecalcularOrcamento(Piece mesa, string arquivo, FormaSelecao forma)
        {
            if (Ocupada || ultimoOrcamento == null || ultimoOrcamento.Mesa != mesa ||
                ultimoOrcamento.Destino.Arquivo != arquivo ||
                ultimoOrcamento.Hash != Plugin.Hash(File.ReadAllText(arquivo)) ||
                ContarComoNaObra(mesa, forma) != ultimoOrcamento.Estado.Count)
                return false;
            // atual is assigned before FonteIntacta runs and cleared again if it throws
            // InvalidOperationException, so a rejected check leaves no operation selected.
            atual = ultimoOrcamento;
            try { FonteIntacta(); }
            catch (InvalidOperationException) { atual = null; return false; }
            cancelar = false;
            mesaOperacao = mesa;
            ++versaoOperacao;
            // Recalculation runs quietly; recovery in TalvezRecuperar sets this to false.
            silencioso = true;
            // Ocupada is set before the coroutine starts, so Update stops polling for recovery
            // from the next frame on.
            Ocupada = true;
            Plugin.Instancia.StartCoroutine(Protegido(Reorcar()));
            return true;
        }

        /// <summary>
        /// Collects chests with false, steps through PlanejarReciclagem(true) and forwards each
        /// yielded value, then releases all shared state.
        /// </summary>
        private static System.Collections.IEnumerator Reorcar()
        {
            ColetarCaixas(false);
            var fluxo = PlanejarReciclagem(true);
            while (fluxo.MoveNext()) yield return fluxo.Current;
            Liberar();
        }

        [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", Justification = "Locale atual é o da instalação.")]
        [SuppressMessage("Microsoft.Globalization", "CA1306:SetLocaleForDataTypes", Justification = "Locale atual é o da instalação.")]
        [SuppressMessage("Microsoft.Globalization", "CA1307:SpecifyStringComparison", Justification = "Comparação exata de prefab original.")]
        private static void TalvezRecuperar()
        {
            var j = Player.m_localPlayer;
            if (j == null || ZNet.World == null || ZNetScene.instance == null ||
                Time.unscaledTime < proximaRecuperacao) return;
            // The timer is pushed forward before the file checks, so a missing or unreadable
            // journal is also retried only 5 seconds later.
            proximaRecuperacao = Time.unscaledTime + 5f;
            string found = Path.Combine(Planta.PastaEstado, "atualizacao-" + Chave() + ".json");
            // With no journal there is nothing pending, so pendente is cleared.
            if (!File.Exists(found)) { pendente = null; return; }
            Registro r;
            try { r = UpgradeRegistroJson.Ler<Registro>(File.ReadAllText(found)); }
            catch (Exception x) { Plugin.Log.LogWarning("Diário da atualização: " + x.Message); return; }
            if (r == null || r.antigas == null) return;
            // Example: centro (0,0,0) and antigas[0].pos (10,0,20) give perto (10,0,20); with
            // centro zero and antigas empty, perto stays zero.
            var perto = r.centro == Vector3.zero
                ? r.antigas.Count > 0 ? r.antigas[0].pos : Vector3.zero : r.centro;
            // Set before the distance check, so a journal far from the player is still recorded as
            // pending.
            pendente = perto;
            // Only the x and z coordinates are compared; height is ignored.
            if (!RegraListaUpgrade.PodeConferir(j.transform.position.x, j.transform.position.z,
                perto.x, perto.z)) return;
            // diario and registro hold the journal for Recuperar to use.
            diario = found;
            registro = r;
            cancelar = false;
            ++versaoOperacao;
            recuperando = true;
            silencioso = false;
            Ocupada = true;
            Plugin.Instancia.StartCoroutine(Protegido(Recuperar(perto)));
        }

        /// <summary>
        /// Resets every shared flag and list after any operation.
        /// </summary>
        private static void Liberar()
        {
            Dono.Usar(null);
            Dono.UsarArea(null);
            ConfirmacaoVanilla.Fechar();
            // executando is read here before it is cleared below; a Construindo phase goes back to
            // Desligado only when this class was executing.
            if (executando && Obra.Fase == Fase.Construindo) Obra.Fase = Fase.Desligado;
            Ocupada = false; executando = false; mesaOperacao = null; atual = null;
            caixas.Clear(); modelos.Clear(); novas.Clear(); planoBaus = null; SuporteDaPlanta.Esquecer();
        }

        /// <summary>
        /// When idle, only polls for recovery. When busy and not Rede.Local, calls Rede.Pedir at
        /// most every 2 seconds.
        /// </summary>
        internal static void Update()
        {
            if (!Ocupada) { TalvezRecuperar(); return; }
            if (Rede.Local || Time.unscaledTime < proximaRenovacao) return;
            proximaRenovacao = Time.unscaledTime + 2f;
            Rede.Pedir();
        }

        /// <summary>
        /// Progress is hidden while the vanilla confirmation dialog is open.
        /// </summary>
        internal static void OnGUI()
        {
            if (executando && !ConfirmacaoVanilla.Aberta)
                ProgressoObraUI.Desenhar(feitas, total, rotulo);
        }

        internal static bool Conferindo { get { return conferindo; } }

        /// <summary>
        /// Starts the check coroutine for a table, but only when no other building, dismantling or
        /// copying operation is active.
        /// </summary>
        internal static void ConferirCasa(Piece mesa)
        {
            // A second call during a check returns silently; other active operations get a warning
            // instead.
            if (conferindo) return;
            if (Ocupada || ConfortoPendente.Ocupada || Obra.Fase != Fase.Desligado || Obra.Ocupada ||
                Desmontar.Ativo || Desmontar.Ocupada || CopiarBlueprint.Ativo)
            {
                Plugin.Avisar("Aguarde a operação atual terminar.");
                return;
            }
            conferindo = true;
            Dono.Usar(mesa);
            Plugin.Instancia.StartCoroutine(ConferirProtegido(mesa));
        }

        /// <summary>
        /// Containers collected for the current operation; Liberar empties this and the next two
        /// collections.
        /// </summary>
        private static readonly List<Caixa> caixas = new List<Caixa>();
        /// <summary>
        /// Prefab name to item object, used by Material to build item stacks.
        /// </summary>
        private static readonly Dictionary<string, GameObject> modelos = new Dictionary<string, GameObject>();
        private static readonly List<GameObject> novas = new List<GameObject>();

        [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", Justification = "Locale atual é o da instalação.")]
        [SuppressMessage("Microsoft.Globalization", "CA1306:SetLocaleForDataTypes", Justification = "Locale atual é o da instalação.")]
        [SuppressMessage("Microsoft.Globalization", "CA1307:SpecifyStringComparison", Justification = "Comparação exata de prefab original.")]
        private static bool BauPodeReciclar(Piece p)
        {
            return p != null && p.m_canBeRemoved && p.GetComponentInChildren<Container>() != null &&
                   p.GetComponentInParent<Rigidbody>() == null;
        }

        /// <summary>
        /// Copy so callers can change counts without touching the source dictionary.
        /// </summary>
        private static Dictionary<string, int> CopiarConta(Dictionary<string, int> a)
        {
            return new Dictionary<string, int>(a);
        }

        [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", Justification = "Locale atual é o da instalação.")]
        [SuppressMessage("Microsoft.Globalization", "CA1306:SetLocaleForDataTypes", Justification = "Locale atual é o da instalação.")]
        [SuppressMessage("Microsoft.Globalization", "CA1307:SpecifyStringComparison", Justification = "Comparação exata de prefab original.")]
        private static void Mais(Dictionary<string, int> a, Dictionary<string, int> b, int vezes)
        {
            int v;
            foreach (var kv in b)
            {
                a.TryGetValue(kv.Key, out v);
                a[kv.Key] = checked(v + kv.Value * vezes);
            }
        }

        /// <summary>
        /// Keeps only positive counts, so the zero and negative results from Mais are dropped.
        /// </summary>
        private static List<Item> Linhas(Dictionary<string, int> a)
        {
            return a.Where(k => k.Value > 0).Select(k => new Item { prefab = k.Key, quantidade = k.Value }).ToList();
        }

        [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", Justification = "Locale atual é o da instalação.")]
        [SuppressMessage("Microsoft.Globalization", "CA1306:SetLocaleForDataTypes", Justification = "Locale atual é o da instalação.")]
        [SuppressMessage("Microsoft.Globalization", "CA1307:SpecifyStringComparison", Justification = "Comparação exata de prefab original.")]
        private static ItemDrop.ItemData Material(string n, int quantidade)
        {
            GameObject go;
            if (!modelos.TryGetValue(n, out go) || go == null) throw new InvalidOperationException("Material desconhecido: " + n);
            var it = go.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = go; it.m_stack = quantidade;
            return it;
        }

        [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", Justification = "Locale atual é o da instalação.")]
        [SuppressMessage("Microsoft.Globalization", "CA1306:SetLocaleForDataTypes", Justification = "Locale atual é o da instalação.")]
        [SuppressMessage("Microsoft.Globalization", "CA1307:SpecifyStringComparison", Justification = "Comparação exata de prefab original.")]
        private static Dictionary<string, int> Contar(IEnumerable<Inventory> inventarios)
        {
            var mapa = new Dictionary<string, int>();
            foreach (var iv in inventarios) foreach (var it in iv.GetAllItems())
            {
                var n = MaterialUpgrade.Token(it);
                if (n == null) continue;
                int antes; mapa.TryGetValue(n, out antes);
                mapa[n] = checked(antes + it.m_stack);
            }
            return mapa;
        }

        [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", Justification = "Locale atual é o da instalação.")]
        [SuppressMessage("Microsoft.Globalization", "CA1306:SetLocaleForDataTypes", Justification = "Locale atual é o da instalação.")]
        [SuppressMessage("Microsoft.Globalization", "CA1307:SpecifyStringComparison", Justification = "Comparação exata de prefab original.")]
        private static int Tem(Inventory iv, string token)
        {
            return iv.GetAllItems().Where(it => MaterialUpgrade.Token(it) == token).Sum(it => it.m_stack);
        }

        [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", Justification = "Locale atual é o da instalação.")]
        [SuppressMessage("Microsoft.Globalization", "CA1306:SetLocaleForDataTypes", Justification = "Locale atual é o da instalação.")]
        [SuppressMessage("Microsoft.Globalization", "CA1307:SpecifyStringComparison", Justification = "Comparação exata de prefab original.")]
        private static bool Fornece(Piece p, string token)
        {
            return p.m_resources.Any(r => r.m_resItem != null && r.m_recover && r.m_amount > 0 &&
                r.m_resItem.gameObject.name == token);
        }

        /// <summary>
        /// Builds a detached inventory of the given size and loads the serialized bytes into it,
        /// leaving the real container untouched.
        /// </summary>
        private static Inventory CopiaDeBytes(byte[] dados, int largura, int altura)
        {
            var iv = new Inventory("Reserva", null, largura, altura);
            iv.Load(new ZPackage(dados));
            return iv;
        }

        [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", Justification = "Locale atual é o da instalação.")]
        [SuppressMessage("Microsoft.Globalization", "CA1306:SetLocaleForDataTypes", Justification = "Locale atual é o da instalação.")]
        [SuppressMessage("Microsoft.Globalization", "CA1307:SpecifyStringComparison", Justification = "Comparação exata de prefab original.")]
        private static Piece ModeloDe(Caixa c)
        {
            var go = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(c.Real.GetComponent<Piece>().gameObject));
            return go != null ? go.GetComponent<Piece>() : null;
        }

        /// <summary>
        /// Full list of pieces the operation may place: the plan's pieces, then each moved chest at
        /// its inner location, then one chest per output inventory. Example: 40 plan pieces, 2
        /// moved chests and 3 outputs give 45 entries. Needs atual and planoBaus to be set.
        /// </summary>
        private static List<Peca> PecasAutorizadas()
        {
            // Copied so that appending does not change atual.Destino.Pecas.
            var pecas = new List<Peca>(atual.Destino.Pecas);
            for (int i = 0; i < planoBaus.Mover.Count; i++)
            {
                // The model, rotation and location for one moved chest are read at the same index.
                var p = planoBaus.ModelosMover[i]; var rot = planoBaus.GirosMover[i];
                pecas.Add(new Peca
                {
                    Nome = Utils.GetPrefabName(p.gameObject), Piece = p,
                    Prefab = p.gameObject, Pos = planoBaus.LocaisDentro[i], Rot = rot,
                    Mundo = Planta.Transformar(Planta.CaixaLocal(p.gameObject), planoBaus.LocaisDentro[i], rot)
                });
            }
            // Every output chest uses planoBaus.Modelo with no rotation, at the matching position
            // in Locais.
            for (int i = 0; i < planoBaus.Saidas.Count; i++)
            {
                var pos = planoBaus.Locais[i];
                pecas.Add(new Peca
                {
                    Nome = "piece_chest_wood", Piece = planoBaus.Modelo, Prefab = planoBaus.Modelo.gameObject,
                    Pos = pos, Rot = Quaternion.identity,
                    Mundo = Planta.Transformar(Planta.CaixaLocal(planoBaus.Modelo.gameObject), pos, Quaternion.identity)
                });
            }
            return pecas;
        }
    }
}
