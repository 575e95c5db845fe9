/*
 * Runs a whole construction schedule from one central bench and keeps its state per world in a
 * small text file. Ler loads that state once, and Gravar rewrites all of it after every change.
 * Comecar plans the unfinished tasks against the chests and material piles around the bench, moves
 * the needed material into an in-memory reserve and marks the schedule active. Update, ticking
 * every two seconds, pays for the current task, walks it through moving, storing, site delivery,
 * terrain preparation and building, and afterwards collects leftovers, dismantles helper pieces
 * and returns the reserve to the base. The flags iniciando, entregando, aquecendo and
 * limpandoAuxiliares keep these coroutines from overlapping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Architect;
using UnityEngine;

namespace Architect
{
    /// <summary>
    /// A agenda inteira, começando na bancada central que o jogador botar.
    /// Em vez de pedir obra por obra, ele coloca a bancada e escolhe «Começar
    /// a agenda». A ferramenta separa da base o material da sequência e
    /// conduz cada obra: no lugar dela põe a bancada, as estações e os baús
    /// com o material. Quando a obra termina, a sobra volta à reserva, os
    /// auxiliares são desmontados e a reserva que não foi usada volta aos baús
    /// da base. Fica ativa enquanto houver obras da fila por terminar.
    /// </summary>
    internal static class RotinaObra
    {
        /// <summary>
        /// Marker key stored among a task's delivered amounts once its site has been fully cleaned.
        /// LimparAuxiliaresEmPartes sets it, and a new start removes it so the site gets cleaned
        /// again. Like every key beginning with "@", it is skipped when leftovers are counted.
        /// </summary>
        private const string LimpezaFeita = "@limpa-v2";
        /// <summary>
        /// Boolean ZDO key on helper benches and chests, written by MarcarAuxiliar and read by
        /// EhAuxiliar and by the CreateObject postfix.
        /// </summary>
        private const string Auxiliar = "architect_agenda_auxiliar";
        /// <summary>
        /// Boolean ZDO key on crafting stations the schedule placed. Cleanup reads it with Marca
        /// and clears it before destroying the station, then credits the station's recipe back to
        /// the reserve.
        /// </summary>
        private const string EstacaoAuxiliar = "architect_agenda_estacao";

        /// <summary>
        /// Every number written to or read from the state file goes through the invariant culture,
        /// so the decimal separator does not depend on the player's locale.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;
        // Uma ordenada por casa da agenda, na mesma ordem de AgendaObra.Ler().
        // A outra guarda quais foram pagas.
        private static List<string> fila = new List<string>();   // chaves de AgendaObra.Chave
        /// <summary>
        /// Queue keys whose material has already left the base for the reserve; Update does not
        /// drive a task until its key is here.
        /// </summary>
        private static HashSet<string> pagas = new HashSet<string>();
        private static Dictionary<string, Dictionary<string, int>> entregues = new Dictionary<string, Dictionary<string, int>>();
        /// <summary>
        /// Keyed by blueprint path, ignoring case; an entry is replaced as a whole by
        /// ReceitaDoArquivo whenever its signature no longer matches.
        /// </summary>
        private static readonly Dictionary<string, ReceitaCache> receitas =
            new Dictionary<string, ReceitaCache>(StringComparer.OrdinalIgnoreCase);

        // Receitas dos arquivos pedidos pela agenda; valem enquanto o arquivo
        // e a cena forem os mesmos.
        private sealed class ReceitaCache
        {
            /// <summary>
            /// Last-write ticks and byte length of the blueprint file; together with Cena they form
            /// the signature that ReceitaDoArquivo compares.
            /// </summary>
            internal long Data, Tamanho;
            internal ZNetScene Cena;
            /// <summary>
            /// Both start null and are filled lazily by MaterialDaPlanta and Estacoes; when the
            /// signature changes the whole entry is replaced, so both are computed again.
            /// </summary>
            internal Dictionary<string, int> Material;
            internal List<CraftingStation> Estacoes;
        }
        // Casas à espera de material e, para o aviso, o que falta em cada uma.
        private static List<string> faltaTarefas = new List<string>();
        /// <summary>
        /// Rebuilt by every Planejar call: for each blocked task, its name and "item have/need"
        /// strings, which feed the missing-material notice.
        /// </summary>
        internal static readonly List<KeyValuePair<string, List<string>>> Falta = new List<KeyValuePair<string, List<string>>>();

        // Lugares de obra onde ainda há auxiliares a desmontar.
        private static readonly Dictionary<string, Vector3> limpar = new Dictionary<string, Vector3>();
        // Instante de nova tentativa quando algo impede a limpeza de um lugar.
        private static readonly Dictionary<string, float> tentarLimpeza = new Dictionary<string, float>();

        // Uma peça auxiliar recriada pela cena volta sem custo, como quando a
        // agenda a pôs: desmontá-la não devolve material.
        [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "CreateObject")]
        internal static class RestaurarAuxiliar
        {
            /// <summary>
            /// Reflection looks up GetBool(string, bool) on the ZDO and reads the Auxiliar flag
            /// with a default of false. The flag lives in the ZDO, but the emptied resource array
            /// that MarcarAuxiliar sets lives only on the GameObject, so every re-created instance
            /// is emptied again here.
            /// </summary>
            internal static void Postfix(object zdo, GameObject __result)
            {
                if (zdo == null || __result == null) return;
                var m = zdo.GetType().GetMethod("GetBool",
                    new[] { typeof(string), typeof(bool) });
                if (m != null && (bool)m.Invoke(zdo, new object[] { Auxiliar, false }))
                {
                    var p = __result.GetComponent<Piece>();
                    if (p != null) p.m_resources = new Piece.Requirement[0];
                }
            }
        }

        private static string Arquivo()
        {
            // One state file per world id inside the plugin's state folder, so each world keeps
            // its own schedule.
            return Path.Combine(BlueprintData.StateFolder, "rotina-" + Net.WorldId() + ".txt");
        }

        /// <summary>
        /// Unscaled-time deadlines that throttle Update and AtualizarFalta to every two seconds and
        /// DevolverReserva to every five.
        /// </summary>
        private static float proxima, proximaFalta, proximaDevolucao;
        /// <summary>
        /// Per action key, the earliest unscaled time at which Pode allows the action again. It is
        /// cleared on start and stop, and the "preparar" entry is removed to retry at once after
        /// obstructions are broken.
        /// </summary>
        private static readonly Dictionary<string, float> tentativa = new Dictionary<string, float>();

        // Arquivos cuja receita já foi carregada antes da montagem.
        private static readonly HashSet<string> receitasAquecidas = new HashSet<string>();
        /// <summary>
        /// Goes through Ler, so callers outside the class see the persisted value even before the
        /// first Update.
        /// </summary>
        internal static bool Ativa { get { Ler(); return ativa; } }
        /// <summary>
        /// lida makes Ler load only once. iniciando, aquecendo and entregando are raised while
        /// their coroutines run and are lowered in finally blocks.
        /// </summary>
        private static bool ativa, lida, iniciando, aquecendo, entregando;
        /// <summary>
        /// Keys of tasks whose leftover collection coroutine is running: RecolherSobra adds a key
        /// and RecolherProtegido removes it when it ends.
        /// </summary>
        private static readonly HashSet<string> recolhendo = new HashSet<string>();
        /// <summary>
        /// Raised while a cleanup coroutine runs, so LimparAuxiliares starts at most one at a time.
        /// </summary>
        private static bool limpandoAuxiliares;
        // O lugar da bancada central da agenda.
        private static Vector3? central;
        /// <summary>
        /// Set only when a start covers every unfinished task; ProximaNaFila answers only in that
        /// case.
        /// </summary>
        private static bool agendaToda; // a agenda tocada é toda aquela casa

        /// <summary>
        /// Material taken from the base but not yet placed at a site. Entries may drop to zero
        /// after delivery, and Gravar writes only positive ones.
        /// </summary>
        private static Dictionary<string, int> reserva; // prefab -> sobrando
        /// <summary>
        /// Aviso is the hint text for the current step and Tarefa the current task name; Update and
        /// Andar set them, and Parar clears both.
        /// </summary>
        internal static string Aviso, Tarefa;

        /// <summary>
        /// Returns at once after the first call. Otherwise it first resets every field, so a
        /// missing or unreadable file leaves an empty, stopped schedule. The file holds, in order:
        /// a header, the reserve, the central bench position, the queue, the paid keys, the
        /// whole-or-partial flag, and then one line per task with its delivered amounts.
        /// </summary>
        private static void Ler()
        {
            if (lida) return;
            lida = true;
            ativa = false;
            central = null;
            reserva = new Dictionary<string, int>();
            fila = new List<string>();
            pagas = new HashSet<string>();
            entregues = new Dictionary<string, Dictionary<string, int>>();
            agendaToda = false;
            faltaTarefas.Clear();
            try
            {
                string arquivo = Arquivo();
                if (!File.Exists(arquivo)) return;
                string[] l = File.ReadAllLines(arquivo);
                // && binds tighter than ||, so the test means "no lines, or a header that is none
                // of the three known ones"; either case keeps the defaults.
                if (l.Length < 1 || l[0] != "v1|ativa" && l[0] != "v1|espera" && l[0] != "v1|parada") return;
                // Only the "ativa" header makes the schedule active; "espera" restores the waiting
                // list further down.
                ativa = l[0] == "v1|ativa";
                if (l.Length > 1)
                    foreach (string s in l[1].Split(';'))
                    {
                        string[] kv = s.Split('=');
                        int n;
                        // Entries that fail to parse or have a count of zero or less are dropped.
                        // For example, "Wood=20;Stone=0;x" yields only Wood 20.
                        if (kv.Length == 2 && int.TryParse(kv[1], out n) && n > 0) reserva[kv[0]] = n;
                    }
                if (l.Length > 2)
                {
                    string[] p = l[2].Split('|');
                    if (p.Length == 3)
                        central = new Vector3(float.Parse(p[0], C), float.Parse(p[1], C), float.Parse(p[2], C));
                }
                if (l.Length > 3)
                    fila = l[3].Split(new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (l.Length > 4)
                    pagas = new HashSet<string>(l[4].Split(new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries));
                // A file with no queue line rebuilds the queue from every unfinished task in the
                // agenda and treats all of them as already paid.
                if (l.Length <= 3)
                {
                    fila = AgendaObra.Ler().Where(t => t.Situacao != "feita").Select(AgendaObra.Chave).ToList();
                    pagas = new HashSet<string>(fila);
                }
                // Without the flag line, a queue of more than one key counts as the whole
                // schedule.
                agendaToda = l.Length > 5 ? l[5] == "toda" : fila.Count > 1;
                // From the seventh line on, each line is a URI-escaped task key, a tab, and a
                // semicolon list. The escaping keeps a key from breaking the tab split, and lines
                // without exactly two parts are ignored.
                for (int i = 6; i < l.Length; i++)
                {
                    string[] h = l[i].Split('\t');
                    if (h.Length != 2) continue;
                    var d = new Dictionary<string, int>();
                    foreach (string s in h[1].Split(';'))
                    {
                        string[] kv = s.Split('=');
                        int n;
                        if (kv.Length == 2 && int.TryParse(kv[1], out n) && n > 0) d[kv[0]] = n;
                    }
                    entregues[Uri.UnescapeDataString(h[0])] = d;
                }
                // In the waiting state, Gravar wrote the waiting list into the queue line, so it
                // is read back from there.
                if (l[0] == "v1|espera") faltaTarefas = new List<string>(fila);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Agenda automática: " + e.Message); }
        }

        /// <summary>
        /// Rewrites the whole state file in the same order that Ler reads it. Failures only log a
        /// warning, so in-memory state can then run ahead of the file.
        /// </summary>
        private static void Gravar()
        {
            try
            {
                Directory.CreateDirectory(BlueprintData.StateFolder);
                var l = new List<string>();
                // Active takes precedence; otherwise a non-empty waiting list writes "espera" and
                // anything else writes "parada".
                l.Add(ativa ? "v1|ativa" : faltaTarefas.Count > 0 ? "v1|espera" : "v1|parada");
                l.Add(string.Join(";", reserva.Where(kv => kv.Value > 0)
                    .Select(kv => kv.Key + "=" + kv.Value.ToString(C)).ToArray()));
                // The "R" format round-trips the floats, so the central bench is restored exactly
                // and the 1.5 m comparisons against it keep matching.
                l.Add(central.HasValue
                    ? central.Value.x.ToString("R", C) + "|" + central.Value.y.ToString("R", C) + "|" + central.Value.z.ToString("R", C)
                    : "");
                // When not active, the waiting list takes the queue's place; this is what Ler
                // reads back under the "espera" header.
                l.Add(string.Join("\t", (ativa ? fila : faltaTarefas).ToArray()));
                l.Add(string.Join("\t", pagas.ToArray()));
                l.Add(agendaToda ? "toda" : "parcial");
                // Markers such as "@recolhida" are written with the material amounts. Only the key
                // is escaped, because the values use "=" and ";" that Ler splits on.
                l.AddRange(entregues.Select(kv => Uri.EscapeDataString(kv.Key) + "\t"
                    + string.Join(";", kv.Value.Select(p => p.Key + "=" + p.Value.ToString(C)).ToArray())));
                File.WriteAllLines(Arquivo(), l.ToArray());
            }
            catch (Exception e) { Plugin.Log.LogWarning("Agenda automática: " + e.Message); }
        }

        // As pedras do preparo levam uma folga.
        private static int PedrasComFolga(int p)
        {
            // The padding is twenty percent rounded up plus five, and zero stays zero. For
            // example, 7 stones become ceil(8.4) + 5 = 14.
            return p > 0 ? Mathf.CeilToInt(p * 1.2f) + 5 : 0;
        }

        // O custo de uma peça, por prefab do material.
        private static Dictionary<string, int> Receita(Piece p)
        {
            var r = new Dictionary<string, int>();
            // A null piece or one with no requirement array costs nothing.
            if (p == null || p.m_resources == null) return r;
            foreach (var rec in p.m_resources)
            {
                // Empty entries and non-positive amounts are skipped; repeated prefabs are added
                // together.
                if (rec == null || rec.m_resItem == null || rec.m_amount <= 0) continue;
                string k = Utils.GetPrefabName(rec.m_resItem.gameObject);
                int x; r.TryGetValue(k, out x);
                r[k] = x + rec.m_amount;
            }
            return r;
        }

        // A assinatura do arquivo e a cena desta leitura evitam servir a
        // receita de uma versão anterior do arquivo ou de uma sessão já morta.
        private static ReceitaCache ReceitaDoArquivo(string arquivo)
        {
            // Compares last-write ticks, length (zero for a missing file) and the scene instance.
            // Any mismatch installs a fresh entry whose Material and Estacoes are null, forcing
            // both to be recomputed.
            var info = new FileInfo(arquivo);
            ReceitaCache c;
            if (!receitas.TryGetValue(arquivo, out c)
                || c.Data != info.LastWriteTimeUtc.Ticks
                || c.Tamanho != (info.Exists ? info.Length : 0L)
                || c.Cena != ZNetScene.instance)
            {
                c = new ReceitaCache {
                    Data = info.LastWriteTimeUtc.Ticks,
                    Tamanho = info.Exists ? info.Length : 0L,
                    Cena = ZNetScene.instance
                };
                receitas[arquivo] = c;
            }
            return c;
        }

        // As estações exigidas pelas peças da planta, sem repetir; a agenda
        // fornece somente a estação básica de cada uma.
        private static List<CraftingStation> Estacoes(AgendaObra.Tarefa t)
        {
            // Only "montar" tasks need stations. The cached list is returned as the same instance
            // every time, so callers share it and must not change it.
            var r = new List<CraftingStation>();
            if (t.Tipo != "montar") return r;
            var c = ReceitaDoArquivo(t.Arquivo);
            if (c.Estacoes != null) return c.Estacoes;
            BlueprintData p;
            try { p = BlueprintData.Reference(t.Arquivo); }
            catch { return r; }
            foreach (var pc in p.Pieces)
            {
                Piece pp = pc.Piece;
                if (pp == null || pp.m_craftingStation == null) continue;
                CraftingStation st = pp.m_craftingStation;
                // Stations are deduplicated by m_name, so several pieces needing the same
                // workbench ask for it once.
                if (!r.Any(x => x.m_name == st.m_name)) r.Add(st);
                var fi = pp.GetType().GetField("m_minStationLevel");
                // The minimum station level is read by reflection and defaults to 1 when the field
                // does not exist. The warning is throttled by Pode to once per 300 seconds for
                // each file and station.
                int n = fi != null ? Convert.ToInt32(fi.GetValue(pp)) : 1;
                if (n > 1 && Pode("nivel-estacao" + t.Arquivo + st.m_name, 300f))
                    Plugin.Log.LogWarning("Agenda automática: " + t.Nome + " exige nível maior que 1 de "
                        + st.m_name + "; a agenda fornece somente a estação básica, sem extensões.");
            }
            c.Estacoes = r;
            return r;
        }
        private static string ChaveEstacao(CraftingStation st)
        {
            // The "@" prefix keeps station markers apart from prefab names in entregues, so
            // leftover collection skips them.
            return "@estacao/" + st.m_name;
        }
        // O material das estações da tarefa que ainda não foram entregues.
        private static Dictionary<string, int> EstacoesPorEntregar(AgendaObra.Tarefa t)
        {
            // Adds up the recipes of the task's stations that have no "@estacao/" marker yet.
            // Delivery holds this much material back in the reserve for the stations themselves.
            var p = new Dictionary<string, int>();
            Dictionary<string, int> e;
            entregues.TryGetValue(AgendaObra.Chave(t), out e);
            foreach (CraftingStation st in Estacoes(t))
            {
                if (e != null && e.ContainsKey(ChaveEstacao(st))) continue;
                foreach (var kv in Receita(st.GetComponent<Piece>()))
                {
                    int x; p.TryGetValue(kv.Key, out x);
                    p[kv.Key] = x + kv.Value;
                }
            }
            return p;
        }
        /// <summary>
        /// Totals the requirements of every piece in the blueprint and caches them like Estacoes. A
        /// load failure returns an empty result without caching it.
        /// </summary>
        private static Dictionary<string, int> MaterialDaPlanta(string arquivo)
        {
            var c = ReceitaDoArquivo(arquivo);
            if (c.Material != null) return c.Material;
            var r = new Dictionary<string, int>();
            BlueprintData p;
            try { p = BlueprintData.Reference(arquivo); }
            catch { return r; }
            foreach (BlueprintPart pc in p.Pieces)
            {
                if (pc.Piece == null || pc.Piece.m_resources == null) continue;
                foreach (Piece.Requirement rec in pc.Piece.m_resources)
                {
                    if (rec == null || rec.m_resItem == null || rec.m_amount <= 0) continue;
                    string k = Utils.GetPrefabName(rec.m_resItem.gameObject);
                    int x; r.TryGetValue(k, out x);
                    r[k] = x + rec.m_amount;
                }
            }
            c.Material = r;
            return r;
        }

        // O que uma tarefa pede: as pedras do preparo com folga, o material da
        // planta e o das estações.
        private static Dictionary<string, int> Pede(AgendaObra.Tarefa t, out string erro)
        {
            // Storing tasks and tasks already built need nothing. A task without a stone count
            // sets erro and returns an empty request, which makes a start abort.
            erro = null;
            var p = new Dictionary<string, int>();
            if (t.Tipo == "guardar" || t.Situacao == "montada")
                return p;
            if (t.Pedras <= 0)
            {
                erro = t.Nome + ": " + Texto.T("falta a conta de pedras do preparo"); return p;
            }

            // For example, Pedras 7, a blueprint needing Wood 30 and Stone 10, and one station
            // costing Wood 10 give Stone 14 + 10 = 24 and Wood 40. A "mover" task gets only the
            // stones, since Estacoes is empty for it.
            p["Stone"] = PedrasComFolga(t.Pedras);
            if (t.Tipo == "montar")
                foreach (var kv in MaterialDaPlanta(t.Arquivo))
                {
                    int x; p.TryGetValue(kv.Key, out x);
                    p[kv.Key] = x + kv.Value;
                }
            foreach (CraftingStation st in Estacoes(t))
                foreach (var kv in Receita(st.GetComponent<Piece>()))
                {
                    int x; p.TryGetValue(kv.Key, out x);
                    p[kv.Key] = x + kv.Value;
                }
            return p;
        }

        private static string NomeItem(string prefab)
        {
            // Turns a prefab name into the shared item name that inventories count by. It returns
            // null when ObjectDB is not ready or the prefab is not an item.
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var d = go != null ? go.GetComponent<ItemDrop>() : null;
            return d != null ? d.m_itemData.m_shared.m_name : null;
        }

        // Os baús montados dentro do raio da base, a que o jogador tem acesso.
        private static List<Container> Baus(Vector3 c)
        {
            var r = new List<Container>();
            foreach (var d in UnityEngine.Object.FindObjectsOfType<Container>())
            {
                // Chests in use, chests belonging to a work bench, the helper chests of the sites,
                // and chests without the player's rights are left out. Distance is horizontal only.
                if (d == null || d.GetInventory() == null || d.IsInUse()) continue;
                var p = d.GetComponentInParent<Piece>();
                if (p == null || BuildBench.Eh(p) || EhAuxiliar(p)) continue;
                if (!(Owner.Chest(p) || Owner.Admin)) continue;
                Vector3 q = d.transform.position;
                if (new Vector2(q.x - c.x, q.z - c.z).magnitude > Plugin.RaioBau.Value) continue;
                if (Owner.Access(q, 0f, false, false)) r.Add(d);
            }
            return r;
        }

        // O que há nos baús e nas pilhas de material da base, por nome do item.
        private static Dictionary<string, int> EstoqueBase(Vector3 c)
        {
            // Keyed by the shared item name rather than the prefab, so Planejar translates through
            // NomeItem. Each material pile counts as the amount in its recipe.
            var r = new Dictionary<string, int>();
            foreach (Container d in Baus(c))
            {
                foreach (ItemDrop.ItemData it in d.GetInventory().GetAllItems())
                {
                    int k; r.TryGetValue(it.m_shared.m_name, out k);
                    r[it.m_shared.m_name] = k + it.m_stack;
                }
            }
            foreach (Piece p in PilhasMateriais.Perto(c, Plugin.RaioBau.Value))
            {
                Piece.Requirement rec = PilhasMateriais.Receita(p);
                if (rec == null || rec.m_resItem == null) continue;
                string nome = rec.m_resItem.m_itemData.m_shared.m_name;
                int k; r.TryGetValue(nome, out k);
                r[nome] = k + rec.m_amount;
            }
            return r;
        }

        /// <summary>
        /// Same count as EstoqueBase, but for one prefab; Pagar uses it to check each requirement
        /// against the base.
        /// </summary>
        private static int NaBase(Vector3 c, string prefab)
        {
            string nome = NomeItem(prefab); if (nome == null) return 0;
            int n = 0;
            foreach (Container d in Baus(c)) n += d.GetInventory().CountItems(nome, -1, true);
            foreach (Piece p in PilhasMateriais.Perto(c, Plugin.RaioBau.Value))
            {
                Piece.Requirement rec = PilhasMateriais.Receita(p);
                if (rec != null && rec.m_resItem != null
                    && rec.m_resItem.m_itemData.m_shared.m_name == nome) n += rec.m_amount;
            }
            return n;
        }

        // Tira da base — baús e pilhas de material — e devolve quanto tirou,
        // para a quantidade a mais virar reserva, em vez de desaparecer.
        private static int Tirar(Vector3 c, string prefab, int n)
        {
            // Chests are drained first, then whole piles are destroyed. A pile is never split, so
            // more than n can come out. For example, needing 10 with 4 in chests and one pile of
            // 50 returns 54; the caller adds all of it to the reserve.
            string nome = NomeItem(prefab); if (nome == null) return 0;
            int tirado = 0;
            foreach (Container d in Baus(c))
            {
                if (n <= 0) break;
                Inventory inv = d.GetInventory();
                // Loops over a copy because RemoveItem changes the inventory's list.
                foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    if (n <= 0) break;
                    if (it.m_shared.m_name != nome) continue;
                    int q = Mathf.Min(n, it.m_stack);
                    it.m_stack -= q; n -= q; tirado += q;
                    if (it.m_stack == 0) inv.RemoveItem(it);
                }
                // Each chest visited is reported once, whether or not anything was taken from it.
                PileTakeAll.Changed(inv);
            }
            foreach (Piece p in PilhasMateriais.Perto(c, Plugin.RaioBau.Value))
            {
                if (n <= 0) break;
                Piece.Requirement rec = PilhasMateriais.Receita(p);
                if (rec == null || rec.m_resItem == null
                    || rec.m_resItem.m_itemData.m_shared.m_name != nome) continue;
                ZNetView v = p.GetComponent<ZNetView>();
                if (v == null || !v.IsValid()) continue;
                v.ClaimOwnership();
                int q = rec.m_amount;
                ZNetScene.instance.Destroy(p.gameObject);
                n -= q; tirado += q;
            }
            return tirado;
        }

        // O mesmo que Tirar, em partes, avisando cada retirada.
        private static IEnumerator TirarEmPartes(Vector3 c, string prefab, int n, Action<int> retirou)
        {
            // Reports every stack or pile taken through retirou, so the caller can update the
            // reserve and save after each step and an interruption loses nothing already moved.
            string nome = NomeItem(prefab);
            if (nome == null) yield break;
            foreach (Container d in Baus(c))
            {
                if (Budget.Finished()) yield return null;
                if (n <= 0) break;
                Inventory inv = d.GetInventory();
                foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    if (Budget.Finished()) yield return null;
                    if (n <= 0) break;
                    // Stops mid-chest if the chest was destroyed or someone opened it.
                    if (d == null || d.IsInUse() || !ativa && reserva == null) yield break;
                    if (it.m_shared.m_name != nome) continue;
                    int q = Mathf.Min(n, it.m_stack);
                    it.m_stack -= q; n -= q;
                    if (it.m_stack == 0) inv.RemoveItem(it);
                    PileTakeAll.Changed(inv);
                    retirou(q);
                }
            }
            foreach (Piece p in PilhasMateriais.Perto(c, Plugin.RaioBau.Value))
            {
                if (Budget.Finished()) yield return null;
                if (n <= 0) break;
                Piece.Requirement rec = PilhasMateriais.Receita(p);
                if (rec == null || rec.m_resItem == null
                    || rec.m_resItem.m_itemData.m_shared.m_name != nome) continue;
                ZNetView v = p.GetComponent<ZNetView>();
                if (v == null || !v.IsValid()) continue;
                v.ClaimOwnership();
                int q = rec.m_amount;
                ZNetScene.instance.Destroy(p.gameObject);
                n -= q;
                retirou(q);
            }
        }

        // Começar é pesado; corre em partes, e o jogo segue entre elas.
        internal static void Comecar(Piece mesa, List<AgendaObra.Tarefa> so = null)
        {
            // A second call while a start is still running is ignored. The flag is lowered in
            // ComecarProtegido's finally block, and Update and cleanup wait while it is raised.
            if (iniciando) return;
            iniciando = true;
            Plugin.Instancia.StartCoroutine(ComecarProtegido(mesa, so));
        }
        private static IEnumerator ComecarProtegido(Piece mesa, List<AgendaObra.Tarefa> so)
        {
            // The finally block also runs when the coroutine is stopped and disposed, so the flag
            // cannot stay raised.
            try { yield return BuildWork.Traverse(ComecarEmPartes(mesa, so)); }
            finally { iniciando = false; }
        }
        private static IEnumerator ComecarEmPartes(Piece mesa, List<AgendaObra.Tarefa> so)
        {
            // Loads state, preloads blueprints, validates stone counts, resets markers for re-run
            // tasks, plans, moves material into the reserve, then decides which tasks start paid
            // or sets the waiting state.
            Ler();
            if (ativa) { Plugin.Avisar(Texto.T("A agenda automática já está em andamento.")); yield break; }
            if (mesa == null) yield break;
            Vector3 pos = mesa.transform.position;
            // The central bench is recorded before the checks, so even a start that ends up
            // waiting remembers where to look.
            central = pos;
            // `so` restringe a agenda às casas escolhidas, na ordem da lista.
            var tarefas = AgendaObra.Ler().Where(t => t.Situacao != "feita").ToList();
            var chaves = so != null ? new HashSet<string>(so.Select(AgendaObra.Chave)) : null;
            var pendentes = tarefas.Where(t => chaves == null || chaves.Contains(AgendaObra.Chave(t))).ToList();
            // Nothing chosen is unfinished; the completion notice appears only when the whole
            // agenda is done.
            if (pendentes.Count == 0)
            {
                if (tarefas.Count == 0) Plugin.Avisar(Texto.T("Agenda de obra concluída."));
                yield break;
            }
            // As plantas a montar vão à memória antes da conferência.
            foreach (AgendaObra.Tarefa t in pendentes)
            {
                if (Budget.Finished()) yield return null;
                if (t.Tipo == "montar")
                    yield return BlueprintData.Preload(t.Arquivo);
            }
            // A single task without a stone count aborts the whole start with its message.
            foreach (AgendaObra.Tarefa t in pendentes)
            {
                if (Budget.Finished()) yield return null;
                string erro; Pede(t, out erro);
                if (erro != null)
                {
                    Plugin.Avisar(erro); yield break;
                }
            }
            foreach (AgendaObra.Tarefa t in pendentes)
            {
                string chave = AgendaObra.Chave(t);
                if (!fila.Contains(chave))
                {
                    // A mesma casa numa sequência nova volta a pedir o lote completo.
                    entregues.Remove(chave); pagas.Remove(chave);
                }
            }
            // Clears the cleanup and collection markers, so a site that is being worked again is
            // collected from and cleaned once more.
            foreach (AgendaObra.Tarefa t in pendentes)
            {
                Dictionary<string, int> e;
                if (!entregues.TryGetValue(AgendaObra.Chave(t), out e)) continue;
                e.Remove(LimpezaFeita); e.Remove("@recolhida");
            }
            // True only when no unfinished task was left out of this start.
            agendaToda = pendentes.Count == tarefas.Count;
            Dictionary<string, int> levar; HashSet<string> novas;
            Planejar(pos, pendentes, out levar, out novas);
            if (novas.Count == 0)
            {
                // Falta material para a primeira da fila: a agenda espera, e
                // quando o material chega aos baús ela começa.
                faltaTarefas = pendentes.Select(AgendaObra.Chave).ToList();
                Gravar();
                var e = Falta.SelectMany(f => f.Value).ToArray();
                Plugin.Log.LogInfo("Agenda automática: falta material: " + string.Join(", ", e));
                Plugin.Avisar(Texto.T("Falta material para a agenda") + ": " + string.Join(", ", e));
                yield break;
            }
            // Only the part the reserve does not already cover leaves the base. For example, Wood
            // 40 to carry with 15 already in the reserve takes 25.
            foreach (var kv in levar)
            {
                if (Budget.Finished()) yield return null;
                int q = Math.Max(0, kv.Value - Reserva(kv.Key));
                string chave = kv.Key;
                yield return TirarEmPartes(pos, chave, q, k =>
                {
                    reserva[chave] = Reserva(chave) + k;
                    Gravar();
                });
            }
            // Só as tarefas que a reserva de fato cobre, em ordem, começam pagas.
            var saldo = new Dictionary<string, int>(reserva);
            novas.Clear();
            // Takes may come up short, for instance when a chest was opened meanwhile, so coverage
            // is checked again against the actual reserve. With Stone 30 in the reserve, a first
            // task needing 24 leaves 6, and a second needing 10 stops the loop; only the first is
            // paid.
            foreach (AgendaObra.Tarefa t in pendentes)
            {
                if (Budget.Finished()) yield return null;
                string erro;
                Dictionary<string, int> d = PendenteDeEntrega(t, out erro);
                if (d.Any(kv => kv.Value > 0 && (!saldo.ContainsKey(kv.Key)
                    || saldo[kv.Key] < kv.Value))) break;
                foreach (var kv in d)
                {
                    if (Budget.Finished()) yield return null;
                    if (kv.Value > 0) saldo[kv.Key] -= kv.Value;
                }
                novas.Add(AgendaObra.Chave(t));
            }
            // Nothing is actually covered: the schedule switches to waiting, and Planejar runs
            // again to refresh Falta for the notice.
            if (novas.Count == 0)
            {
                faltaTarefas = pendentes.Select(AgendaObra.Chave).ToList();
                Planejar(pos, pendentes, out levar, out novas);
                Gravar();
            }
            else
            {
            // Every chosen task enters the queue, but only the covered ones are paid; the rest are
            // paid later by Pagar near the central bench.
            fila = pendentes.Select(AgendaObra.Chave).ToList(); pagas = novas;
            Falta.Clear(); faltaTarefas.Clear();
            ativa = true; Gravar();
            tentativa.Clear();
            Plugin.Log.LogInfo("Agenda automática: começou com " + novas.Count + " de " + fila.Count + " obra(s); "
                + string.Join(", ", reserva.Select(kv => kv.Key + " " + kv.Value).ToArray()));
            // A single task chosen explicitly gets a shorter notice naming it.
            if (so != null && pendentes.Count == 1)
                Plugin.Avisar(pendentes[0].Nome + ": " + Texto.T("os passos ficam à direita da tela."));
            else
                Plugin.Avisar(Texto.T("Agenda automática começou; o material saiu da base. Siga o aviso à direita."));
            }
        }

        // A casa seguinte da fila, depois da que está agora.
        internal static AgendaObra.Tarefa ProximaNaFila(List<AgendaObra.Tarefa> l, AgendaObra.Tarefa t)
        {
            // Answers only for an active schedule that covers the whole agenda and has at least
            // two keys. Keys that are no longer in l, or are finished, are skipped.
            Ler();
            if (!ativa || !agendaToda || fila.Count < 2) return null;
            int i = fila.IndexOf(AgendaObra.Chave(t));
            if (i < 0) return null;
            for (int k = i + 1; k < fila.Count; k++)
            {
                AgendaObra.Tarefa mesma = l.FirstOrDefault(a => AgendaObra.Chave(a) == fila[k]);
                if (mesma == null || mesma.Situacao == "feita") continue;
                return mesma;
            }
            return null;
        }

        // Se um aviso da agenda deve ir para a tela.
        internal static bool AvisoNaTela(string s)
        {
            // The stop notice always shows. The completion notice shows only when nothing is
            // unfinished, and a per-task completion notice only when its name prefix, ignoring
            // case, belongs to a queued task.
            if (s == Texto.T("Agenda automática parada.")) return true;
            if (s == Texto.T("Agenda de obra concluída."))
                return !AgendaObra.Ler().Any(t => t.Situacao != "feita");
            if (!s.Contains(": " + Texto.T("concluída."))) return false;
            var l = AgendaObra.Ler();
            return fila.Any(k => l.Any(t => AgendaObra.Chave(t) == k
                && s.StartsWith(t.Nome + ": ", StringComparison.OrdinalIgnoreCase)));
        }

        // O que ainda falta entregar de uma tarefa: quanto ela pede menos o
        // que já foi entregue.
        private static Dictionary<string, int> PendenteDeEntrega(AgendaObra.Tarefa t, out string erro)
        {
            // Subtracts per key and never goes below zero. For example, Pede Wood 40 with Wood 25
            // delivered leaves 15; delivering 50 leaves 0. Marker keys are never in Pede, so they
            // are ignored.
            Dictionary<string, int> p = Pede(t, out erro), e;
            if (!entregues.TryGetValue(AgendaObra.Chave(t), out e)) return p;
            foreach (string k in p.Keys.ToList())
            {
                int ent; e.TryGetValue(k, out ent);
                p[k] = Math.Max(0, p[k] - ent);
            }
            return p;
        }

        // Testa as tarefas na ordem contra a conta acumulada do estoque da
        // base e da reserva. A primeira que não couber trava as seguintes; o
        // que falta de cada uma entra no aviso.
        private static void Planejar(Vector3 c, List<AgendaObra.Tarefa> tarefas,
            out Dictionary<string, int> levar, out HashSet<string> novas)
        {
            // Each prefab's running total starts as base stock plus reserve and is reduced by
            // every task's need, so tasks compete in order. With Stone 30 and an empty reserve,
            // task A needing 24 fits and leaves 6. Task B needing 14 then shows "Stone 6/14" and
            // is blocked, and so is every later task, even one that fits.
            Dictionary<string, int> estoque = EstoqueBase(c);
            Dictionary<string, int> total = new Dictionary<string, int>();
            levar = new Dictionary<string, int>(); novas = new HashSet<string>();
            Falta.Clear();
            bool falhou = false;
            foreach (AgendaObra.Tarefa t in tarefas)
            {
                string erro;
                Dictionary<string, int> pendente = PendenteDeEntrega(t, out erro);
                List<string> faltando = new List<string>();
                foreach (var kv in pendente)
                {
                    // The stock is looked up by item name through NomeItem; a prefab that is not
                    // an item counts as reserve only.
                    if (!total.ContainsKey(kv.Key))
                        total[kv.Key] = (NomeItem(kv.Key) != null && estoque.ContainsKey(NomeItem(kv.Key))
                            ? estoque[NomeItem(kv.Key)] : 0) + Reserva(kv.Key);
                    int cabe = Mathf.Min(total[kv.Key], kv.Value);
                    if (cabe < kv.Value) faltando.Add(NomeLegivel(kv.Key) + " " + cabe + "/" + kv.Value);
                    // The total is lowered even for a task that did not fit, so what follows sees
                    // the stock as claimed in order.
                    total[kv.Key] = Math.Max(0, total[kv.Key] - kv.Value);
                }
                // falhou latches at the first blocked task, so nothing after it is added to levar
                // or novas.
                if (!falhou && faltando.Count == 0)
                {
                    foreach (var kv in pendente)
                    { int x; levar.TryGetValue(kv.Key, out x); levar[kv.Key] = x + kv.Value; }
                    novas.Add(AgendaObra.Chave(t));
                }
                else
                {
                    falhou = true;
                    // A later task that fits on its own is blocked silently and does not appear in
                    // Falta.
                    if (faltando.Count > 0) Falta.Add(new KeyValuePair<string, List<string>>(t.Nome, faltando));
                }
            }
        }

        // Enquanto a agenda espera material, confere de tempos em tempos se ele
        // chegou e, se chegou, começa pela bancada central.
        private static void AtualizarFalta()
        {
            // Runs only while waiting with a known central bench, at most every two seconds, and
            // only when the bench area is loaded.
            if (faltaTarefas.Count == 0 || central == null || Time.unscaledTime < proximaFalta) return;
            proximaFalta = Time.unscaledTime + 2f;
            if (!Carregado(central.Value)) return;
            var l = AgendaObra.Ler();
            var pendentes = faltaTarefas.Select(k => l.FirstOrDefault(a => AgendaObra.Chave(a) == k))
                .Where(a => a != null && a.Situacao != "feita").ToList();
            // Every waiting task was finished some other way, so the waiting state is dropped and
            // saved.
            if (pendentes.Count == 0) { Falta.Clear(); faltaTarefas.Clear(); Gravar(); return; }
            Dictionary<string, int> levar; HashSet<string> novas;
            Planejar(central.Value, pendentes, out levar, out novas);
            if (novas.Count == 0) return;
            var L = new List<Piece>();
            // The start needs a work bench within 1.5 m of the recorded spot; if it is gone,
            // waiting simply goes on.
            Piece.GetAllPiecesInRadius(central.Value, 1.5f, L);
            Piece mesa = L.FirstOrDefault(BuildBench.Eh);
            if (mesa == null) return;
            Plugin.Log.LogInfo("Agenda automática: o material chegou; começando "
                + string.Join(", ", pendentes.Select(t => t.Nome).ToArray()));
            // Restarts with only the still-unfinished waiting tasks, in their waiting order.
            Comecar(mesa, pendentes);
        }

        // O material da tarefa sai da base para a reserva, perto da bancada
        // central, e só então ela começa.
        private static bool Pagar(AgendaObra.Tarefa t, Vector3 pl)
        {
            // Needs the player within the chest radius of the central bench and the area loaded;
            // each task name tries at most every five seconds.
            if (central == null || Dist(pl, central.Value.x, central.Value.z) > Plugin.RaioBau.Value || !Carregado(central.Value)) return false;
            if (!Pode("pagar" + t.Nome, 5f)) return false;
            string erro;
            Dictionary<string, int> p = PendenteDeEntrega(t, out erro);
            if (erro != null) return false;
            // All-or-nothing: if any requirement cannot be met by the base plus the reserve,
            // nothing is taken.
            foreach (var kv in p)
                if (NaBase(central.Value, kv.Key) + Reserva(kv.Key) < kv.Value) return false;
            foreach (var kv in p)
                // Só o que a reserva ainda não cobre sai da base.
                reserva[kv.Key] = Reserva(kv.Key) + Tirar(central.Value, kv.Key,
                    Math.Max(0, kv.Value - Reserva(kv.Key)));
            // Chests can change between count and take; if the reserve is still short, what was
            // taken is kept and saved, but the task stays unpaid.
            if (p.Any(kv => Reserva(kv.Key) < kv.Value)) { Gravar(); return false; }
            pagas.Add(AgendaObra.Chave(t)); Gravar();
            Plugin.Log.LogInfo("Agenda automática: material de " + t.Nome + " separado na bancada central");
            Plugin.Avisar(Texto.T("Agenda automática começou; o material saiu da base. Siga o aviso à direita."));
            return true;
        }

        /// <summary>
        /// Drops the waiting state; the saved header becomes "parada" unless the schedule is
        /// active.
        /// </summary>
        internal static void EsconderFalta()
        {
            Ler(); Falta.Clear(); faltaTarefas.Clear();
            Gravar();
        }
        internal static void BancadaSaiu(Vector3 pos)
        {
            Ler();
            // Only a bench within 1.5 m of the recorded central spot counts as the central bench.
            if (central == null || Vector3.Distance(central.Value, pos) > 1.5f) return;
            Falta.Clear(); faltaTarefas.Clear();
            // The active state is read before the reserve is stored, so a running schedule is
            // stopped afterwards and an idle one is only saved.
            bool era = ativa;
            // O material que ficou na reserva não pode sumir ao sair a bancada;
            // volta aos baús da base.
            if (reserva.Any(kv => kv.Value > 0) && Carregado(central.Value))
                GuardarReserva(central.Value);
            central = null;
            if (era) { Plugin.Log.LogInfo("Agenda automática: a bancada central foi quebrada"); Parar(); }
            else Gravar();
        }

        /// <summary>
        /// Keeps the reserve and the central spot, so DevolverReserva can still return the reserve
        /// once the player is near the bench. The notice appears only if the schedule was active or
        /// waiting.
        /// </summary>
        internal static void Parar()
        {
            Ler();
            bool era = ativa || faltaTarefas.Count > 0;
            ativa = false; Falta.Clear(); faltaTarefas.Clear();
            Aviso = null; Tarefa = null;
            tentativa.Clear();
            Gravar();
            if (!era) return;
            Plugin.Log.LogInfo("Agenda automática parada; reserva que sobrou: "
                + string.Join(", ", reserva.Select(kv => kv.Key + " " + kv.Value).ToArray()));
            Plugin.Avisar(Texto.T("Agenda automática parada."));
        }

        private static string NomeLegivel(string prefab)
        {
            string nome = NomeItem(prefab);
            // Falls back to the prefab name when it is not an item or localization is not loaded.
            return nome == null || Localization.instance == null ? prefab : Localization.instance.Localize(nome);
        }

        // Um intervalo mínimo entre tentativas da mesma ação.
        private static bool Pode(string chave, float espera)
        {
            // A deadline is set only when the answer is yes. For example, Pode("pagarX", 5) at
            // time 100 returns true and sets 105; at 103 it returns false, and at 106 it returns
            // true again.
            float n;
            if (tentativa.TryGetValue(chave, out n) && Time.unscaledTime < n) return false;
            tentativa[chave] = Time.unscaledTime + espera;
            return true;
        }

        // A cada dois segundos: limpa os auxiliares, espera o material ou
        // conduz a tarefa atual da fila.
        internal static void Update()
        {
            // Ticks at most every two seconds and only with a local player in a loaded world.
            // Helper cleanup runs first, then either the waiting and return logic or the current
            // task.
            if (Time.unscaledTime < proxima || Player.m_localPlayer == null || ZNet.World == null) return;
            proxima = Time.unscaledTime + 2f;
            Ler();
            if (iniciando || entregando) return;
            LimparAuxiliares(Player.m_localPlayer.transform.position);
            if (!ativa)
            {
                Aviso = null;
                AtualizarFalta();
                DevolverReserva(Player.m_localPlayer.transform.position);
                return;
            }
            var l = AgendaObra.Ler();
            // The current task is the first queued key whose task still exists and is unfinished.
            var t = fila.Select(k => l.FirstOrDefault(a => AgendaObra.Chave(a) == k))
                .FirstOrDefault(a => a != null && a.Situacao != "feita");
            if (t == null)
            {
                // The queue is done: the schedule stops quietly, keeping the reserve for
                // DevolverReserva.
                Aviso = null; Tarefa = null; ativa = false; fila.Clear(); pagas.Clear();
                Gravar();
                Plugin.Log.LogInfo("Agenda automática concluída; sobra na reserva: "
                    + string.Join(", ", reserva.Where(kv => kv.Value > 0).Select(kv => kv.Key + " " + kv.Value).ToArray()));
                return;
            }
            // Any running build, transit or preparation postpones the step to a later tick.
            if (iniciando || entregando || Build.Busy || Transit.IsBusy || Build.Preparing) return;
            Vector3 pl = Player.m_localPlayer.transform.position;
            Tarefa = t.Nome;
            // Obra já montada e casa a guardar não pedem material.
            if (t.Situacao == "montada" || t.Tipo == "guardar")
            { if (pagas.Add(AgendaObra.Chave(t))) Gravar(); }
            if (!pagas.Contains(AgendaObra.Chave(t)))
            {
                // Payment failed: the hint asks the player to go back to the central bench and
                // shows the distance when above 3 m.
                if (!Pagar(t, pl)) Aviso = Texto.T("Falta material para") + " " + t.Nome + ": "
                    + Texto.T("volte à bancada central") + (central != null ? Longe(pl, central.Value.x, central.Value.z) : "");
                return;
            }
            // A receita de uma obra é carregada inteira antes da montagem.
            if (t.Tipo == "montar" && !receitasAquecidas.Contains(t.Arquivo))
            {
                // Only one warm-up coroutine runs at a time; a second file waits for a later tick.
                // The second check covers a warm-up that has already finished.
                if (!aquecendo) Plugin.Instancia.StartCoroutine(AquecerReceita(t.Arquivo));
                if (!receitasAquecidas.Contains(t.Arquivo)) return;
            }
            // Exceptions are logged so the next tick can try again.
            try { Andar(t, pl); }
            catch (Exception e) { Plugin.Log.LogError("Agenda automática: " + e); }
        }

        /// <summary>
        /// The file is marked warm only after both the preload and the material count finish; the
        /// finally block lowers the flag even if the coroutine is stopped.
        /// </summary>
        private static IEnumerator AquecerReceita(string arquivo)
        {
            aquecendo = true;
            try
            {
                yield return BlueprintData.Preload(arquivo);
                MaterialDaPlanta(arquivo);
                receitasAquecidas.Add(arquivo);
            }
            finally { aquecendo = false; }
        }

        // A distância até o destino, para o aviso.
        private static string Longe(Vector3 pl, float x, float z)
        {
            // Distances up to 3 m add nothing; otherwise the value is rounded, so 12.6 gives " ·
            // 13 m".
            float m = Dist(pl, x, z);
            return m > 3 ? " · " + Mathf.RoundToInt(m) + " m" : "";
        }

        private static float Dist(Vector3 a, float x, float z) { return new Vector2(a.x - x, a.z - z).magnitude; }
        /// <summary>
        /// Loaded means the scene reports the area ready and a heightmap exists there.
        /// </summary>
        private static bool Carregado(Vector3 p) { return ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(p) && Heightmap.FindHeightmap(p) != null; }

        /// <summary>
        /// Chooses the next step by task type and situation: storing or taking the original
        /// building near its origin, then, at the destination, checking for overlap, delivering the
        /// bench and material, preparing the terrain and building. Every action is throttled by
        /// Pode and needs the player close by with the area loaded.
        /// </summary>
        private static void Andar(AgendaObra.Tarefa t, Vector3 pl)
        {
            // Um envio pendente mantém o estado local até o servidor responder.
            if (Net.AwaitingResponse()) { Aviso = Texto.T("Aguarde a operação atual terminar."); return; }
            // "original" means a moving or storing task whose blueprint file already exists.
            bool original = (t.Tipo == "mover" || t.Tipo == "guardar") && File.Exists(t.Arquivo);

            if (t.Tipo == "mover" || t.Tipo == "guardar")
            {
                if (!original && t.Situacao == "")
                {
                    Aviso = Texto.T(t.Tipo == "mover" ? "Vá até a obra a ser movida" : "Vá até a casa original para guardar") + Longe(pl, t.Ox, t.Oz);
                    Vector3 origem = new Vector3(t.Ox, 0, t.Oz);
                    // Storing needs the player within 45 m of the origin and is tried at most
                    // every ten seconds. The reset delay passed on is at least AgendaObra.Meia(t)
                    // + 2 when Reset is positive; otherwise it is zero.
                    if (Dist(pl, t.Ox, t.Oz) > 45f || !Carregado(origem) || !Pode("guardar" + t.Nome, 10f)) return;
                    string avisoRetorno = Transit.StoreBySchedule(t.Origem, t.Nome,
                        t.Reset > 0 ? Mathf.Max(t.Reset, AgendaObra.Meia(t) + 2f) : 0f, t.ComTerreno);
                    if (avisoRetorno != null)
                    {
                        Plugin.Log.LogInfo("Agenda automática: guardar " + t.Nome + ": " + avisoRetorno);
                        Plugin.Avisar(avisoRetorno);
                        return;
                    }
                    Plugin.Log.LogInfo("Agenda automática: guardando " + t.Nome);
                    return;
                }
            }

            if (t.Tipo == "mover")
            {
                // The original is taken only while its file exists and Transit does not report it
                // taken yet.
                if (original && t.Situacao == "" && !Transit.OriginalTaken(t.Arquivo))
                {
                    Aviso = Texto.T("Vá até a obra a ser movida") + Longe(pl, t.Ox, t.Oz);
                    if (!t.TemOrigem) return;
                    // A casa só sai do lugar quando o jogador chega perto dela.
                    if (Dist(pl, t.Ox, t.Oz) > 45f
                        || !Carregado(new Vector3(t.Ox, 0, t.Oz))) return;
                    Aviso = Texto.T("Tirando do lugar");
                    // Taking the original runs as a coroutine and is retried at most every fifteen
                    // seconds.
                    if (!Pode("tirar" + t.Nome, 15f)) return;
                    Plugin.Log.LogInfo("Agenda automática: tirando a original de " + t.Nome + " antes de ir ao destino");
                    Plugin.Instancia.StartCoroutine(Transit.TakeAndReset(t.Arquivo,
                        t.Reset > 0 ? Mathf.Max(t.Reset, AgendaObra.Meia(t) + 2f) : 0));
                    return;
                }
            }
            if (t.Tipo == "guardar")
            {
                Aviso = Texto.T("Vá até a casa original para guardar") + Longe(pl, t.Ox, t.Oz);
                if (Dist(pl, t.Ox, t.Oz) > 45f || !Carregado(new Vector3(t.Ox, 0, t.Oz))) return;
                Aviso = Texto.T("Tirando do lugar");
                if (!Pode("tirar" + t.Nome, 15f)) return;
                // A storing task with its file present is taken right away once the player is
                // within 45 m.
                AgendaObra.TirarAgora(t);
                return;
            }

            // Moving is done and the task waits at its origin, so the only hint is to go back
            // there.
            if (t.Situacao == "montada")
            {
                Aviso = Texto.T("Volte à obra a ser movida") + Longe(pl, t.Ox, t.Oz);
                return;
            }

            Aviso = Texto.T(t.Tipo == "mover" ? "Vá até o lugar de destino da obra" : "Vá até o lugar da obra") + Longe(pl, t.Ponto.x, t.Ponto.z);
            // The destination needs the player within 60 m and the area loaded before anything is
            // placed.
            if (Dist(pl, t.Ponto.x, t.Ponto.z) > 60f || !Carregado(t.Ponto)) return;
            BlueprintData destino; try { destino = BlueprintData.Reference(t.Arquivo); } catch { return; }
            // Uma casa da agenda ainda por tirar embaixo da obra impede o preparo.
            foreach (AgendaObra.Tarefa mesma in AgendaObra.Ler())
                if (AgendaObra.Chave(mesma) != AgendaObra.Chave(t) && mesma.Situacao != "feita" && mesma.TemOrigem
                    && (mesma.Tipo == "mover" || mesma.Tipo == "guardar")
                    && !Transit.OriginalTaken(mesma.Arquivo)
                    && RegraAgenda.Sobrepoe(destino.Total, t.Ponto, t.Giro, mesma))
                {
                    Aviso = Texto.T("Há construção existente embaixo da obra; tire-a antes de preparar.");
                    return;
                }
            // Enquanto a obra atual não for esta, põe a bancada e o material no
            // lugar e fixa a obra.
            AgendaObra.Tarefa mesmaT = AgendaObra.DaObraAtual();
            // Preparation is needed while the build currently pinned is another task or none.
            bool preparar = mesmaT == null || AgendaObra.Chave(mesmaT) != AgendaObra.Chave(t);
            if (preparar)
            {
                // A pinned phase for another build blocks delivery until it clears.
                if (Build.Phase == Phase.Pinned) return;
                if (!Pode("marcar" + t.Nome, 8f)) return;
                Aviso = Texto.T("Pondo a bancada e o material");
                // One delivery coroutine at a time, tried at most every eight seconds.
                if (!entregando) Plugin.Instancia.StartCoroutine(EntregarNoLocal(t, pl));
                return;
            }
            // Terrain preparation runs at most every six seconds and shows its error text as the
            // hint.
            if (!Build.PreparedTerrain)
            {
                Aviso = Texto.T("Aplainando");
                if (!Pode("preparar" + t.Nome, 6f)) return;
                string erroPreparo = Build.ExecuteBySchedule(t);
                if (erroPreparo != null)
                {
                    Aviso = erroPreparo;
                    Plugin.Log.LogInfo("Agenda automática: preparar " + t.Nome + ": " + erroPreparo);
                    // O que atrapalha embaixo da obra é quebrado, e o preparo
                    // é tentado de novo sem esperar.
                    if (erroPreparo.Contains("construção existente embaixo da obra"))
                    {
                        int n = Build.BreakObstructing();
                        if (n > 0)
                        {
                            Aviso = Texto.T("Aplainando");
                            // Removing the throttle entry lets the next tick retry the preparation
                            // instead of waiting the full six seconds.
                            tentativa.Remove("preparar" + t.Nome);
                        }
                    }
                }
                return;
            }
            if (t.Tipo == "mover")
            {
                Aviso = Texto.T("Montando a casa");
                if (!Pode("montar" + t.Nome, 15f)) return;
                // Building starts only when ReadyToBuild agrees; otherwise the visible block
                // reason, if any, becomes the hint.
                if (Build.ReadyToBuild())
                {
                    Plugin.Log.LogInfo("Agenda automática: retomando a montagem de " + t.Nome);
                    Build.ConstructFromPanel();
                }
                else
                {
                    // A razão do bloqueio vai para a tela.
                    string bloqueio = Build.VisibleBlock();
                    if (bloqueio != null) Aviso = bloqueio;
                }
                return;
            }
            if (t.Tipo == "montar")
            {
                Aviso = Texto.T("Construindo");
                if (!Pode("construir" + t.Nome, 10f)) return;
                if (Build.ReadyToBuild())
                {
                    Plugin.Log.LogInfo("Agenda automática: construindo " + t.Nome);
                    Build.ConstructFromPanel();
                }
                else
                {
                    string bloqueio = Build.VisibleBlock();
                    if (bloqueio != null) Aviso = bloqueio;
                }
            }
        }

        // Põe a bancada, os baús com o material e as estações no lugar da
        // obra e fixa a obra quando tudo foi entregue.
        private static IEnumerator EntregarNoLocal(AgendaObra.Tarefa t, Vector3 pl)
        {
            // Steps through the delivery by hand so it can stop as soon as the schedule stops or
            // the player is gone. Disposing the enumerator runs the inner finally blocks. The
            // build is pinned only when a bench comes back, which means nothing is left to
            // deliver; otherwise a later tick tries again.
            entregando = true;
            try
            {
                Piece mesa = null;
                IEnumerator passos = BuildWork.Traverse(BancadaNoLocalEmPartes(t, pl, p => mesa = p));
                try
                {
                    while (ativa && Player.m_localPlayer != null && passos.MoveNext())
                        yield return passos.Current;
                }
                finally { ((IDisposable)passos).Dispose(); }
                if (!ativa || mesa == null) yield break;
                BuildBench.Active = mesa;
                Build.PinToSchedule(t);
            }
            finally { entregando = false; }
        }

        // A bancada fica ao lado da obra, pelo lado de onde o jogador vem; os
        // baús com o material e as estações ficam junto dela. Devolve a
        // bancada só quando nada mais falta entregar.
        private static Piece BancadaNoLocal(AgendaObra.Tarefa t, Vector3 pl)
        {
            BlueprintData p;
            try { p = BlueprintData.Reference(t.Arquivo); }
            catch { return null; }
            Bounds b = p.Total;
            // The radius is the horizontal length of the largest extents. For example, x from -6
            // to 4 and z from -3 to 8 give (6, 8), so the radius is 10 and the bench goes min(15,
            // 47) = 15 m from the site, toward the player.
            float raio = new Vector2(
                Mathf.Max(Mathf.Abs(b.min.x), Mathf.Abs(b.max.x)),
                Mathf.Max(Mathf.Abs(b.min.z), Mathf.Abs(b.max.z))).magnitude;
            Vector3 rumo = new Vector3(pl.x - t.Ponto.x, 0, pl.z - t.Ponto.z);
            if (rumo.sqrMagnitude < 0.01f) rumo = Vector3.back;   // encostou exatamente no centro
            rumo.Normalize();
            float dist = Mathf.Min(raio + 5f, 47f);
            Vector3 pos = t.Ponto + rumo * dist;
            pos.y = Build.Ground(pos);
            var L = new List<Piece>();
            Piece.GetAllPiecesInRadius(t.Ponto, 50f, L);
            // Reutiliza uma bancada de obra do jogador que já esteja perto.
            Piece bancada = L.Where(a => BuildBench.Eh(a)
                    && a.GetCreator() == Game.instance.GetPlayerProfile().GetPlayerID()
                    && Vector3.Distance(a.transform.position, pos) <= 20f)
                .OrderBy(a => Vector3.Distance(a.transform.position, pos)).FirstOrDefault();
            if (bancada != null)
            {
                pos = bancada.transform.position;
                Plugin.Log.LogInfo("Agenda automática: usando a bancada de obra que já está em " + pos);
            }
            else
            {
                Piece modelo = BuildBench.PieceTemplate;
                if (modelo == null) return null;
                // The new bench faces back toward the site.
                Quaternion rot = Quaternion.LookRotation(-rumo);
                var anteriores = new HashSet<Piece>(L);
                OperationWithoutEffects.Place(Player.m_localPlayer, modelo, pos, rot);
                L.Clear();
                Piece.GetAllPiecesInRadius(pos, 1f, L);
                // The new bench is found as the bench piece within 1 m that was not in the earlier
                // list.
                bancada = L.FirstOrDefault(a => !anteriores.Contains(a) && BuildBench.Eh(a));
                if (bancada == null)
                {
                    Plugin.Log.LogInfo("Agenda automática: não deu para pôr a bancada em " + pos);
                    return null;
                }
                MarcarAuxiliar(bancada);
                Plugin.Log.LogInfo("Agenda automática: bancada de obra posta em " + pos);
            }
            string erro;
            Dictionary<string, int> pendente = PendenteDeEntrega(t, out erro);
            Vector3 lado = Vector3.Cross(Vector3.up, rumo);
            int linha = 0; Container bau = null;
            var perto = new List<Piece>();
            Piece.GetAllPiecesInRadius(pos, 19.2f, perto);
            // Helper chests already within 19.2 m of the bench are counted, so new chests take the
            // next free slot; the last one found with room is reused.
            foreach (Piece a in perto)
            {
                if (a == null || !EhAuxiliar(a) || BuildBench.Eh(a)) continue;
                Container q = a.GetComponentInChildren<Container>();
                if (q == null) continue;
                linha++;
                if (Cabe(q)) bau = q;
            }
            int novos = 0; bool parou = false;
            string chave = AgendaObra.Chave(t);
            Dictionary<string, int> dados;
            if (!entregues.TryGetValue(chave, out dados))
            {
                dados = new Dictionary<string, int>();
                entregues[chave] = dados;
            }
            Dictionary<string, int> faltaEstacao = EstacoesPorEntregar(t);
            foreach (var req in pendente)
            {
                // O material das estações fica na reserva para elas.
                int ja; faltaEstacao.TryGetValue(req.Key, out ja);
                int nece = Math.Max(0, req.Value - ja);
                int levar = Mathf.Min(nece, Reserva(req.Key));
                // For a task without stations that is the last paid task, all the stone left in
                // the reserve goes to the site instead of just the amount needed.
                if (req.Key == "Stone" && nece > 0 && Estacoes(t).Count == 0)
                {
                    AgendaObra.Tarefa ultima = Ultima();
                    levar = Reserva(req.Key) > 0 && ultima != null && AgendaObra.Chave(ultima) == chave
                        ? Reserva(req.Key) : levar;
                }
                GameObject prefab = ObjectDB.instance.GetItemPrefab(req.Key);
                if (prefab == null || levar <= 0) continue;
                int falta = levar;
                if (parou) break;
                while (falta > 0)
                {
                    if (bau == null || !Cabe(bau))
                    {
                        // No máximo um baú novo por entrega.
                        if (novos >= 1) { parou = true; break; }
                        novos++;
                        // Slots sit 2.5 m in front of the bench and alternate sides, stepping out
                        // every second slot: slot 0 at +1.2 m sideways, 1 at -1.2, 2 at +2.6, 3 at
                        // -2.6.
                        bau = Bau(pos + rumo * 2.5f + lado * (linha % 2 == 0 ? 1 : -1) * (1.2f + 1.4f * (linha / 2)));
                        linha++;
                        if (bau == null) break;
                    }
                    int cada = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
                    int q = Mathf.Min(falta, cada);
                    ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    item.m_dropPrefab = prefab;
                    item.m_stack = q;
                    // A failed add drops this chest and leaves the loop; the next requirement can
                    // still open a new chest if none has been opened yet.
                    if (!bau.GetInventory().AddItem(item)) { bau = null; break; }
                    falta -= q;
                    reserva[req.Key] = Reserva(req.Key) - q;
                    int dado; dados.TryGetValue(req.Key, out dado);
                    dados[req.Key] = dado + q;
                    Gravar();
                }
            }
            // Stopped for lack of chest space: what was delivered is saved, and returning null
            // makes the caller retry on a later tick.
            if (parou) { Gravar(); return null; }
            Gravar();
            Plugin.Log.LogInfo("Agenda automática: " + linha + " baú(s) com o material de " + t.Nome + "; reserva agora "
                + string.Join(", ", reserva.Where(kv => kv.Value > 0).Select(kv => kv.Key + " " + kv.Value).ToArray()));
            int postas = 0;
            foreach (CraftingStation st in Estacoes(t))
            {
                Dictionary<string, int> receita = Receita(st.GetComponent<Piece>());
                // A station of the same name already in range of the bench counts as local and is
                // not placed again.
                bool local = CraftingStation.HaveBuildStationInRange(st.m_name, pos) != null;
                if (dados.ContainsKey(ChaveEstacao(st)))
                {
                    if (local) continue;
                    // Marked delivered but no longer in range: the delivery ends without a bench.
                    return null;
                }
                if (!local)
                {
                    if (receita.Any(kv => Reserva(kv.Key) < kv.Value)) return null;
                    Piece modelo = st.GetComponent<Piece>();
                    if (modelo == null) return null;
                    // Stations go 4 m in front of the bench, alternating 2.5 m to each side, with
                    // each pair 3 m further out than the last.
                    Vector3 ponto = pos + rumo * (4f + 3f * (postas / 2)) + lado * (postas % 2 == 0 ? 2.5f : -2.5f);
                    postas++;
                    ponto.y = Build.Ground(ponto);
                    var antes = new List<Piece>();
                    Piece.GetAllPiecesInRadius(ponto, 1f, antes);
                    OperationWithoutEffects.Place(Player.m_localPlayer, modelo, ponto, Quaternion.LookRotation(-rumo));
                    var depois = new List<Piece>();
                    Piece.GetAllPiecesInRadius(ponto, 1f, depois);
                    Piece nova = depois.FirstOrDefault(a => !antes.Contains(a)
                        && Utils.GetPrefabName(a.gameObject) == Utils.GetPrefabName(modelo.gameObject));
                    if (nova == null || !MarcarEstacao(nova)) return null;
                    foreach (var kv in receita) reserva[kv.Key] = Reserva(kv.Key) - kv.Value;
                }
                foreach (var kv in receita)
                {
                    int dado; dados.TryGetValue(kv.Key, out dado);
                    dados[kv.Key] = dado + kv.Value;
                }
                dados[ChaveEstacao(st)] = 1;
                Gravar();
                if (CraftingStation.HaveBuildStationInRange(st.m_name, pos) == null) return null;
            }
            // The bench is returned only when nothing remains to deliver, which is what lets
            // EntregarNoLocal pin the build.
            return PendenteDeEntrega(t, out erro).Any(kv => kv.Value > 0) ? null : bancada;
        }

        // O mesmo que BancadaNoLocal, em partes; o resultado vai a `concluir`.
        private static IEnumerator BancadaNoLocalEmPartes(AgendaObra.Tarefa t, Vector3 pl,
            Action<Piece> concluir)
        {
            // Every exit goes through concluir, with null for each failure, so EntregarNoLocal
            // sees a result even when the walk stops early. Budget.Finished() only decides where
            // to yield a frame between steps.
            BlueprintData p;
            try { p = BlueprintData.Reference(t.Arquivo); }
            catch { concluir(null); yield break; }
            Bounds b = p.Total;
            float raio = new Vector2(
                Mathf.Max(Mathf.Abs(b.min.x), Mathf.Abs(b.max.x)),
                Mathf.Max(Mathf.Abs(b.min.z), Mathf.Abs(b.max.z))).magnitude;

            Vector3 rumo = new Vector3(pl.x - t.Ponto.x, 0, pl.z - t.Ponto.z);
            // The fallback direction avoids normalising a near-zero vector.
            if (rumo.sqrMagnitude < 0.01f) rumo = Vector3.back;   // encostou exatamente no centro
            rumo.Normalize();
            float dist = Mathf.Min(raio + 5f, 47f);
            Vector3 pos = t.Ponto + rumo * dist;
            pos.y = Build.Ground(pos);
            var L = new List<Piece>();
            Piece.GetAllPiecesInRadius(t.Ponto, 50f, L);
            // Reuses the closest bench made by this player within 20 m of the chosen spot; the
            // bench then defines pos for the chests and stations.
            Piece bancada = L.Where(a => BuildBench.Eh(a)
                    && a.GetCreator() == Game.instance.GetPlayerProfile().GetPlayerID()
                    && Vector3.Distance(a.transform.position, pos) <= 20f)
                .OrderBy(a => Vector3.Distance(a.transform.position, pos)).FirstOrDefault();
            if (bancada != null)
            {
                pos = bancada.transform.position;
                Plugin.Log.LogInfo("Agenda automática: usando a bancada de obra que já está em " + pos);
            }
            else
            {
                Piece modelo = BuildBench.PieceTemplate;
                if (modelo == null) { concluir(null); yield break; }
                Quaternion rot = Quaternion.LookRotation(-rumo);
                var anteriores = new HashSet<Piece>(L);
                OperationWithoutEffects.Place(Player.m_localPlayer, modelo, pos, rot);
                L.Clear();
                Piece.GetAllPiecesInRadius(pos, 1f, L);
                bancada = L.FirstOrDefault(a => !anteriores.Contains(a) && BuildBench.Eh(a));
                if (bancada == null)
                {
                    Plugin.Log.LogInfo("Agenda automática: não deu para pôr a bancada em " + pos);
                    concluir(null);
                    yield break;
                }
                // A bench placed here is marked as a helper, so it returns no material and can be
                // dismantled later.
                MarcarAuxiliar(bancada);
                Plugin.Log.LogInfo("Agenda automática: bancada de obra posta em " + pos);
            }
            string erro;
            Dictionary<string, int> pendente = PendenteDeEntrega(t, out erro);
            Vector3 lado = Vector3.Cross(Vector3.up, rumo);
            int linha = 0; Container bau = null;
            var perto = new List<Piece>();
            Piece.GetAllPiecesInRadius(pos, 19.2f, perto);
            foreach (Piece a in perto)
            {
                if (Budget.Finished()) yield return null;
                if (a == null || !EhAuxiliar(a) || BuildBench.Eh(a)) continue;
                Container q = a.GetComponentInChildren<Container>();
                if (q == null) continue;
                linha++;
                if (Cabe(q)) bau = q;
            }
            int novos = 0; bool parou = false;
            string chave = AgendaObra.Chave(t);
            Dictionary<string, int> dados;
            if (!entregues.TryGetValue(chave, out dados))
            {
                dados = new Dictionary<string, int>();
                entregues[chave] = dados;
            }
            // Material the stations will need is held back from the chests, so the reserve keeps
            // it for them.
            Dictionary<string, int> faltaEstacao = EstacoesPorEntregar(t);
            foreach (var req in pendente)
            {
                if (Budget.Finished()) yield return null;
                int ja; faltaEstacao.TryGetValue(req.Key, out ja);
                int nece = Math.Max(0, req.Value - ja);
                // What goes into chests is the need minus the station share, capped by what the
                // reserve holds.
                int levar = Mathf.Min(nece, Reserva(req.Key));
                if (req.Key == "Stone" && nece > 0 && Estacoes(t).Count == 0)
                {
                    AgendaObra.Tarefa ultima = Ultima();
                    levar = Reserva(req.Key) > 0 && ultima != null && AgendaObra.Chave(ultima) == chave
                        ? Reserva(req.Key) : levar;
                }
                GameObject prefab = ObjectDB.instance.GetItemPrefab(req.Key);
                if (prefab == null || levar <= 0) continue;
                int falta = levar;
                // parou is checked only after a requirement is already chosen, so once no new
                // chest can be opened no further requirement is started.
                if (parou) break;
                while (falta > 0)
                {
                    if (Budget.Finished()) yield return null;
                    if (bau == null || !Cabe(bau))
                    {
                        // At most one new chest is opened per delivery; a second need stops the
                        // walk, and the next tick continues from there.
                        if (novos >= 1) { parou = true; break; }
                        novos++;
                        bau = Bau(pos + rumo * 2.5f + lado * (linha % 2 == 0 ? 1 : -1) * (1.2f + 1.4f * (linha / 2)));
                        linha++;
                        if (bau == null) break;
                    }
                    // Items are added one full stack at a time. For example, 120 wood with a stack
                    // size of 50 goes in as 50, 50 and 20.
                    int cada = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
                    int q = Mathf.Min(falta, cada);
                    ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    item.m_dropPrefab = prefab;
                    item.m_stack = q;
                    if (!bau.GetInventory().AddItem(item)) { bau = null; break; }
                    falta -= q;
                    // Reserve and delivered amounts change together and are saved after every
                    // stack, so the reserve cannot be counted twice after an interruption.
                    reserva[req.Key] = Reserva(req.Key) - q;
                    int dado; dados.TryGetValue(req.Key, out dado);
                    dados[req.Key] = dado + q;
                    Gravar();
                }
            }
            if (parou) { Gravar(); concluir(null); yield break; }
            Gravar();
            Plugin.Log.LogInfo("Agenda automática: " + linha + " baú(s) com o material de " + t.Nome + "; reserva agora "
                + string.Join(", ", reserva.Where(kv => kv.Value > 0).Select(kv => kv.Key + " " + kv.Value).ToArray()));
            int postas = 0;
            foreach (CraftingStation st in Estacoes(t))
            {
                if (Budget.Finished()) yield return null;
                Dictionary<string, int> receita = Receita(st.GetComponent<Piece>());
                bool local = CraftingStation.HaveBuildStationInRange(st.m_name, pos) != null;
                if (dados.ContainsKey(ChaveEstacao(st)))
                {
                    if (local) continue;
                    concluir(null); yield break;
                }
                if (!local)
                {
                    // A station is placed only if the reserve covers its whole recipe.
                    if (receita.Any(kv => Reserva(kv.Key) < kv.Value)) { concluir(null); yield break; }
                    Piece modelo = st.GetComponent<Piece>();
                    if (modelo == null) { concluir(null); yield break; }
                    Vector3 ponto = pos + rumo * (4f + 3f * (postas / 2)) + lado * (postas % 2 == 0 ? 2.5f : -2.5f);
                    postas++;
                    ponto.y = Build.Ground(ponto);
                    var antes = new List<Piece>();
                    Piece.GetAllPiecesInRadius(ponto, 1f, antes);
                    OperationWithoutEffects.Place(Player.m_localPlayer, modelo, ponto, Quaternion.LookRotation(-rumo));
                    var depois = new List<Piece>();
                    Piece.GetAllPiecesInRadius(ponto, 1f, depois);
                    Piece nova = depois.FirstOrDefault(a => !antes.Contains(a)
                        && Utils.GetPrefabName(a.gameObject) == Utils.GetPrefabName(modelo.gameObject));
                    // A station that could not be found or flagged ends the walk without a bench.
                    if (nova == null || !MarcarEstacao(nova)) { concluir(null); yield break; }
                    // Only a station placed here costs reserve; one already in range is recorded
                    // as delivered for free.
                    foreach (var kv in receita) reserva[kv.Key] = Reserva(kv.Key) - kv.Value;
                }
                foreach (var kv in receita)
                {
                    int dado; dados.TryGetValue(kv.Key, out dado);
                    dados[kv.Key] = dado + kv.Value;
                }
                // The marker makes later deliveries and EstacoesPorEntregar treat this station as
                // done.
                dados[ChaveEstacao(st)] = 1;
                Gravar();
                if (CraftingStation.HaveBuildStationInRange(st.m_name, pos) == null) { concluir(null); yield break; }
            }
            concluir(PendenteDeEntrega(t, out erro).Any(kv => kv.Value > 0) ? null : bancada);
        }

        private static int Reserva(string k)
        {
            int n;
            // Missing prefabs count as zero.
            return reserva.TryGetValue(k, out n) ? n : 0;
        }

        private static bool EhAuxiliar(Piece p)
        {
            // Reads the ZDO through reflection and checks the Auxiliar flag; a piece without a
            // ZNetView or ZDO is not a helper.
            ZNetView v = p.GetComponent<ZNetView>();
            if (v == null) return false;
            var m = v.GetType().GetMethod("GetZDO");
            object zdo = m != null ? m.Invoke(v, null) : null;
            if (zdo == null) return false;
            var g = zdo.GetType().GetMethod("GetBool", new[] { typeof(string), typeof(bool) });
            return g != null && (bool)g.Invoke(zdo, new object[] { Auxiliar, false });
        }

        // A sobra entregue a uma obra volta à reserva, uma vez por obra.
        internal static void RecolherSobra(AgendaObra.Tarefa t)
        {
            // Nothing happens while PendingComfort has something pending at the site, or when the
            // task has no deliveries, is already collected, or is already being collected.
            if (t == null || PendingComfort.HasPendingAt(t.Ponto)) return;
            Ler();
            Dictionary<string, int> e;
            string chave = AgendaObra.Chave(t);
            if (!entregues.TryGetValue(chave, out e) || e.ContainsKey("@recolhida") || !recolhendo.Add(chave)) return;
            Plugin.Instancia.StartCoroutine(RecolherProtegido(t, chave));
        }

        private static IEnumerator RecolherProtegido(AgendaObra.Tarefa t, string chave)
        {
            IEnumerator passos = BuildWork.Traverse(RecolherSobraEmPartes(t));
            try
            {
                while (true)
                {
                    // Espera enquanto a agenda começa ou entrega.
                    if (iniciando || entregando) { yield return null; continue; }
                    bool mais;
                    try { mais = passos.MoveNext(); }
                    catch (Exception e)
                    {
                        // An exception ends the walk with a warning; the finally block frees the
                        // key so a later cleanup can start it again.
                        Plugin.Log.LogWarning("Sobra da agenda: " + e.Message);
                        mais = false;
                    }
                    if (!mais) yield break;
                    yield return passos.Current;
                }
            }
            finally
            {
                ((IDisposable)passos).Dispose();
                recolhendo.Remove(chave);
            }
        }

        private static IEnumerator RecolherSobraEmPartes(AgendaObra.Tarefa t)
        {
            Ler();
            Dictionary<string, int> dados;
            // A task with no delivery record, or one already collected, has nothing to return.
            if (!entregues.TryGetValue(AgendaObra.Chave(t), out dados) || dados.Count == 0
                || dados.ContainsKey("@recolhida")) yield break;
            // O que foi entregue menos o que já voltou.
            var falta = new Dictionary<string, int>();
            foreach (var kv in dados)
            {
                if (kv.Key.StartsWith("@", StringComparison.Ordinal)) continue;
                int ja; dados.TryGetValue("@recolhido/" + kv.Key, out ja);
                // For example, Wood 40 delivered with 15 already collected leaves 25 to look for.
                falta[kv.Key] = Math.Max(0, kv.Value - ja);
            }
            int recolhido = 0;
            bool ocupado = false;
            // Unfinished sites that already got material keep the helper chests within 50 m of them.
            List<AgendaObra.Tarefa> outras = AgendaObra.Ler().Where(a => a.Situacao != "feita"
                && AgendaObra.Chave(a) != AgendaObra.Chave(t) && entregues.ContainsKey(AgendaObra.Chave(a))).ToList();
            foreach (Container bau in UnityEngine.Object.FindObjectsOfType<Container>())
            {
                if (Budget.Finished()) yield return null;
                if (bau == null || bau.GetInventory() == null) continue;
                Piece p = bau.GetComponentInParent<Piece>();
                if (p == null || !EhAuxiliar(p)) continue;
                Vector3 q = bau.transform.position;
                // Helper chests farther than 55 m from the site are ignored.
                if (new Vector2(q.x - t.Ponto.x, q.z - t.Ponto.z).magnitude > 55f) continue;
                // A chest in use, or kept for another site, is tried again later.
                if (bau.IsInUse() || outras.Any(a => Dist(q, a.Ponto.x, a.Ponto.z) <= 50f)) { ocupado = true; continue; }
                ZNetView v = p.GetComponent<ZNetView>();
                // Ownership is claimed before the inventory is changed.
                if (v != null) v.ClaimOwnership();
                Inventory inv = bau.GetInventory();
                foreach (var kv in falta.ToList())
                {
                    if (Budget.Finished()) yield return null;
                    if (bau == null || bau.IsInUse()) { ocupado = true; break; }
                    // A pending item at the site aborts everything: no "@recolhida" marker is set
                    // and the site is not queued for cleanup.
                    if (PendingComfort.HasPendingAt(t.Ponto)) yield break;
                    int resta = kv.Value;
                    string nome = NomeItem(kv.Key);
                    if (resta <= 0 || nome == null) continue;
                    foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                    {
                        if (Budget.Finished()) yield return null;
                        if (bau == null || bau.IsInUse()) { ocupado = true; break; }
                        if (resta <= 0) break;
                        if (it.m_shared.m_name != nome) continue;
                        int n = Mathf.Min(resta, it.m_stack);
                        it.m_stack -= n; resta -= n; recolhido += n;
                        // The reserve and the "@recolhido/" count grow together and are saved per
                        // stack, so partial progress survives an interruption.
                        reserva[kv.Key] = Reserva(kv.Key) + n;
                        int ja; dados.TryGetValue("@recolhido/" + kv.Key, out ja);
                        dados["@recolhido/" + kv.Key] = ja + n;
                        if (it.m_stack == 0) inv.RemoveItem(it);
                        PileTakeAll.Changed(inv);
                        Gravar();
                    }
                    falta[kv.Key] = resta;
                }
                PileTakeAll.Changed(inv);
            }
            // The site is queued for cleanup even when collection could not finish.
            limpar[AgendaObra.Chave(t)] = t.Ponto;
            // An open chest, or one kept for another site, leaves the task without "@recolhida",
            // so collection is tried again later.
            if (!ocupado) dados["@recolhida"] = 1;
            Gravar();
            if (recolhido > 0)
                Plugin.Log.LogInfo("Agenda automática: sobra de " + t.Nome + " de volta à reserva; reserva agora "
                    + string.Join(", ", reserva.Where(kv => kv.Value > 0).Select(kv => kv.Key + " " + kv.Value).ToArray()));
        }

        private static void LimparAuxiliares(Vector3 pl)
        {
            // Cleanup is skipped while a start, delivery, build, transit or preparation is
            // running, and only one cleanup runs at a time.
            if (limpandoAuxiliares || iniciando || entregando || Build.Busy || Transit.IsBusy || Build.Preparing) return;
            limpandoAuxiliares = true;
            Plugin.Instancia.StartCoroutine(LimparAuxiliaresProtegido(pl));
        }

        private static IEnumerator LimparAuxiliaresProtegido(Vector3 pl)
        {
            // Exceptions end the walk with a warning, and the finally block always lowers the
            // flag.
            IEnumerator passos = BuildWork.Traverse(LimparAuxiliaresEmPartes(pl));
            try
            {
                while (true)
                {
                    bool mais;
                    try { mais = passos.MoveNext(); }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Limpeza da agenda: " + e.Message);
                        mais = false;
                    }
                    if (!mais) yield break;
                    yield return passos.Current;
                }
            }
            finally
            {
                ((IDisposable)passos).Dispose();
                limpandoAuxiliares = false;
            }
        }

        // Nos lugares de obras feitas ou montadas, desmonta os baús auxiliares
        // vazios, as bancadas auxiliares sem uso e as estações postas pela
        // agenda, cujo material volta à reserva. O que estiver perto de outra
        // obra ainda por fazer fica.
        private static IEnumerator LimparAuxiliaresEmPartes(Vector3 pl)
        {
            // The same busy checks are made again inside the coroutine, since it starts on a later
            // frame.
            if (iniciando || entregando || Build.Busy || Transit.IsBusy || Build.Preparing) yield break;
            foreach (AgendaObra.Tarefa t in AgendaObra.Ler().Where(a => a.Situacao == "feita" || a.Situacao == "montada"))
            {
                if (Budget.Finished()) yield return null;
                string k = AgendaObra.Chave(t);
                // Finished or built tasks that received deliveries but lack the cleanup marker are
                // added to the sites to clean.
                if (entregues.ContainsKey(k) && !entregues[k].ContainsKey(LimpezaFeita)) limpar[k] = t.Ponto;
            }
            foreach (var kv in limpar.ToList())
            {
                if (Budget.Finished()) yield return null;
                float quando;
                // A site held back waits until its retry time.
                if (tentarLimpeza.TryGetValue(kv.Key, out quando) && Time.unscaledTime < quando) continue;
                Vector3 lugar = kv.Value;
                if (Dist(pl, lugar.x, lugar.z) > 60f || !Carregado(lugar)) continue;
                if (PendingComfort.HasPendingAt(lugar))
                {
                    // Sites with pending items wait 45 seconds.
                    tentarLimpeza[kv.Key] = Time.unscaledTime + 45f;
                    continue;
                }
                AgendaObra.Tarefa dona = AgendaObra.Ler().FirstOrDefault(a => AgendaObra.Chave(a) == kv.Key);
                // Collection starts first; while it runs for this site, dismantling waits for a
                // later tick.
                if (dona != null) RecolherSobra(dona);
                if (recolhendo.Contains(kv.Key)) continue;
                List<AgendaObra.Tarefa> outras = AgendaObra.Ler()
                    .Where(a => a.Situacao != "feita" && AgendaObra.Chave(a) != kv.Key).ToList();
                int baus = 0, bancadas = 0, presos = 0;
                var L = new List<Piece>();
                Piece.GetAllPiecesInRadius(lugar, 55f, L);
                foreach (Piece p in L)
                {
                    if (Budget.Finished()) yield return null;
                    if (iniciando || entregando || Build.Busy || Transit.IsBusy || Build.Preparing) yield break;
                    if (p == null) continue;
                    Vector3 q = p.transform.position;
                    if (Dist(q, lugar.x, lugar.z) > 55f) continue;
                    if (Marca(p, EstacaoAuxiliar))
                    {
                        // Stations near another unfinished site are left standing.
                        if (outras.Any(a => Dist(q, a.Ponto.x, a.Ponto.z) <= 50f)) { presos++; continue; }
                        ZNetView v = p.GetComponent<ZNetView>();
                        if (v == null || !v.IsValid()) { presos++; continue; }
                        v.ClaimOwnership();
                        Dictionary<string, int> receita = Receita(p);
                        // If the flag cannot be cleared the station counts as held; otherwise it
                        // is destroyed and its full recipe is credited to the reserve.
                        if (!DefinirMarca(p, EstacaoAuxiliar, false)) { presos++; continue; }
                        ZNetScene.instance.Destroy(p.gameObject);
                        foreach (var r in receita) reserva[r.Key] = Reserva(r.Key) + r.Value;
                        Gravar();
                        continue;
                    }
                    if (!EhAuxiliar(p)) continue;
                    Container bau = p.GetComponentInChildren<Container>();
                    bool desmontar;
                    if (bau != null)
                        desmontar = !bau.IsInUse() && bau.GetInventory() != null && bau.GetInventory().GetAllItems().Count <= 0;
                    else
                        desmontar = BuildBench.Eh(p) && BuildBench.Active != p && !ComPedido(p) && !PendingComfort.HasPending(p)
                            && (!central.HasValue || !(Vector3.Distance(central.Value, q) < 1.5f))
                            && !outras.Any(a => Dist(q, a.Ponto.x, a.Ponto.z) <= 50f);
                    if (!desmontar) { presos++; continue; }
                    ZNetView w = p.GetComponent<ZNetView>();
                    if (w == null || !w.IsValid()) { presos++; continue; }
                    w.ClaimOwnership();
                    ZNetScene.instance.Destroy(p.gameObject);
                    if (bau != null) baus++; else bancadas++;
                }
                // Anything held back makes the site retry after 45 seconds. A clean pass sets the
                // cleanup marker, when the task has a delivery record, and drops the site from the
                // list.
                if (presos > 0)
                    tentarLimpeza[kv.Key] = Time.unscaledTime + 45f;
                else
                {
                    tentarLimpeza.Remove(kv.Key);
                    Dictionary<string, int> d;
                    if (entregues.TryGetValue(kv.Key, out d))
                    {
                        d[LimpezaFeita] = 1;
                        Gravar();
                    }
                    limpar.Remove(kv.Key);
                    if (baus + bancadas > 0)
                        Plugin.Log.LogInfo("Agenda automática: " + baus + " baú(s) e " + bancadas
                            + " bancada(s) auxiliares desmontados no lugar da obra");
                }
            }
        }

        // Com a agenda parada e o jogador perto da bancada central, a reserva
        // volta aos baús da base.
        private static void DevolverReserva(Vector3 pl)
        {
            // Returns the reserve only when the schedule is stopped and not waiting, a central
            // bench is known and the reserve is non-empty, checking at most every five seconds.
            if (iniciando || entregando || ativa || faltaTarefas.Count > 0 || !central.HasValue
                || !reserva.Any(kv => kv.Value > 0) || Time.unscaledTime < proximaDevolucao) return;
            proximaDevolucao = Time.unscaledTime + 5f;
            // The player must be within the chest radius of the central bench and the area loaded.
            if (Dist(pl, central.Value.x, central.Value.z) > Plugin.RaioBau.Value || !Carregado(central.Value)) return;
            GuardarReserva(central.Value);
        }

        private static void GuardarReserva(Vector3 c)
        {
            // Fills chests in the order Baus returns them, one full stack at a time, and moves to
            // the next chest when an add fails. What does not fit stays in the reserve.
            List<Container> baus = Baus(c);
            var guardado = new List<string>();
            foreach (var kv in reserva.ToList())
            {
                if (kv.Value <= 0) continue;
                GameObject go = ObjectDB.instance.GetItemPrefab(kv.Key);
                ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
                if (d == null) continue;
                int resto = kv.Value;
                // A stack size of at least 1 makes every successful add lower resto, so the loop
                // always ends.
                int pilha = Mathf.Max(1, d.m_itemData.m_shared.m_maxStackSize);
                foreach (Container bau in baus)
                {
                    Inventory inv = bau.GetInventory();
                    while (resto > 0)
                    {
                        int q = Mathf.Min(resto, pilha);
                        ItemDrop.ItemData it = d.m_itemData.Clone();
                        it.m_dropPrefab = go;
                        it.m_stack = q;
                        if (!inv.AddItem(it)) break;
                        resto -= q;
                    }
                    PileTakeAll.Changed(inv);
                    if (resto <= 0) break;
                }
                // Only prefabs that actually moved appear in the log; the leftover amount is
                // written back to the reserve even when nothing fit.
                if (resto < kv.Value) guardado.Add(kv.Key + " " + (kv.Value - resto));
                reserva[kv.Key] = resto;
            }
            Gravar();
            if (guardado.Count > 0)
                Plugin.Log.LogInfo("Agenda automática: sobra da reserva de volta aos baús da base: "
                    + string.Join(", ", guardado.ToArray())
                    + (reserva.Any(kv => kv.Value > 0)
                        ? "; não coube: " + string.Join(", ", reserva.Where(kv => kv.Value > 0)
                            .Select(kv => kv.Key + " " + kv.Value).ToArray())
                        : ""));
        }

        // A última tarefa paga da fila que ainda está por fazer.
        private static AgendaObra.Tarefa Ultima()
        {
            var l = AgendaObra.Ler();
            // Walks the queue in order and keeps the last paid key whose task is unfinished and
            // not a storing task.
            return fila.Where(pagas.Contains)
                .Select(k => l.FirstOrDefault(a => AgendaObra.Chave(a) == k))
                .LastOrDefault(a => a != null && a.Situacao != "feita" && a.Tipo != "guardar");
        }

        private static bool Cabe(Container c)
        {
            Inventory inv = c.GetInventory();
            // Room means fewer stacks than slots, so a chest whose every slot holds a partial
            // stack counts as full.
            return inv.GetAllItems().Count < inv.GetWidth() * inv.GetHeight();
        }

        // Põe um baú de madeira auxiliar no lugar.
        private static Container Bau(Vector3 pos)
        {
            // Places a wooden chest on the ground and finds it as the new chest piece within 0.8
            // m; it is marked as a helper before its container is returned.
            GameObject go = ZNetScene.instance.GetPrefab("piece_chest_wood");
            Piece modelo = go != null ? go.GetComponent<Piece>() : null;
            if (modelo == null) return null;
            pos.y = Build.Ground(pos);
            var antes = new List<Piece>();
            Piece.GetAllPiecesInRadius(pos, 0.8f, antes);
            OperationWithoutEffects.Place(Player.m_localPlayer, modelo, pos, Quaternion.identity);
            var depois = new List<Piece>();
            Piece.GetAllPiecesInRadius(pos, 0.8f, depois);
            Piece p = depois.FirstOrDefault(x => !antes.Contains(x)
                && Utils.GetPrefabName(x.gameObject) == "piece_chest_wood");
            if (p == null) return null;
            MarcarAuxiliar(p);
            return p.GetComponentInChildren<Container>();
        }

        private static bool ComPedido(Piece p)
        {
            ZNetView v = p.GetComponent<ZNetView>();
            if (v == null || !v.IsValid()) return false;
            var m = v.GetType().GetMethod("GetZDO");
            object zdo = m != null ? m.Invoke(v, null) : null;
            if (zdo == null) return false;
            var g = zdo.GetType().GetMethod("GetString", new[] { typeof(string), typeof(string) });
            // A piece counts as having a request when its ZDO string "architect_pedido_tipo" is
            // not empty.
            return g != null && !string.IsNullOrEmpty(g.Invoke(zdo, new object[] { "architect_pedido_tipo", "" }) as string);
        }

        private static bool Marca(Piece p, string chave)
        {
            ZNetView v = p.GetComponent<ZNetView>();
            if (v == null || !v.IsValid()) return false;
            var m = v.GetType().GetMethod("GetZDO");
            object zdo = m != null ? m.Invoke(v, null) : null;
            if (zdo == null) return false;
            var g = zdo.GetType().GetMethod("GetBool", new[] { typeof(string), typeof(bool) });
            // Reads a boolean ZDO flag through reflection, defaulting to false; an invalid view or
            // a missing method gives false.
            return g != null && (bool)g.Invoke(zdo, new object[] { chave, false });
        }

        private static bool DefinirMarca(Piece p, string chave, bool valor)
        {
            ZNetView v = p.GetComponent<ZNetView>();
            if (v == null || !v.IsValid()) return false;
            // Ownership is claimed before the write; a missing ZDO or setter returns false without
            // writing anything.
            v.ClaimOwnership();
            var m = v.GetType().GetMethod("GetZDO");
            object zdo = m != null ? m.Invoke(v, null) : null;
            if (zdo == null) return false;
            var s = zdo.GetType().GetMethod("Set", new[] { typeof(string), typeof(bool) });
            if (s == null) return false;
            s.Invoke(zdo, new object[] { chave, valor });
            return true;
        }

        private static bool MarcarEstacao(Piece p)
        {
            return DefinirMarca(p, EstacaoAuxiliar, true);
        }

        // Auxiliar não devolve material ao ser desmontado.
        private static void MarcarAuxiliar(Piece p)
        {
            // Clears the instance's resources and records the flag in the ZDO, so the CreateObject
            // postfix clears them again whenever the scene re-creates the piece.
            p.m_resources = new Piece.Requirement[0];
            ZNetView v = p.GetComponent<ZNetView>();
            if (v == null) return;
            var m = v.GetType().GetMethod("GetZDO");
            if (m == null) return;
            object zdo = m.Invoke(v, null);
            if (zdo == null) return;
            var s = zdo.GetType().GetMethod("Set", new[] { typeof(string), typeof(bool) });
            if (s != null) s.Invoke(zdo, new object[] { Auxiliar, true });
        }
    }
}
