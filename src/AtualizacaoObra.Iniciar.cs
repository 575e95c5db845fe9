/*
 * Starts and checks a structure upgrade planned at a workbench, then gathers the data that later
 * steps rely on. Iniciar refuses to run while another operation is busy or a recovery journal
 * exists; otherwise it marks the work as busy and runs Preparar as a coroutine. The terrain
 * helpers compare the last budget (ultimoOrcamento) with the stored terrain marker. The placement
 * helpers test oriented boxes of the destination, kept and added pieces, and record each accepted
 * chest box in planoBaus.Reservados. ColetarCaixas snapshots chest inventories into caixas as
 * bytes, and Mudou and PorQueMudou later compare those bytes against the live inventories.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace Architect
{
    internal static partial class AtualizacaoObra
    {
        /// <summary>
        /// Inside an upgrade, a piece is held if the plan's selection shape contains its x/z
        /// position. Otherwise the test is a horizontal circle around the stored terrain centre,
        /// using squared lengths with y zeroed. Example: centre at the origin, raio 10, piece at
        /// (6, 50, 7) gives 36+49=85 &lt; 100, so the piece is held.
        /// </summary>
        private static bool SegurandoTerreno(WearNTear w)
        {
            if (Obra.ParaUpgrade && ultimoOrcamento != null && ultimoOrcamento.Forma != null && ultimoOrcamento.Forma.Contem(w.transform.position.x, w.transform.position.z))
                return true;
            // The stored marker is read only when a world is loaded; with no world or no marker,
            // nothing is held.
            TerrenoUp t = ZNet.World != null ? LerTerrenoUp() : null;
            if (t == null) return false;
            Vector3 d = w.transform.position - t.centro; d.y = 0f;
            return d.sqrMagnitude < t.raio * t.raio;
        }
        internal static bool TerrenoPronto(Piece mesa)
        {
            if (!ExigirTerreno) return true;
            Plano p = ultimoOrcamento; TerrenoUp t = LerTerrenoUp();
            // Every condition must match: the same bench, the same destination file ignoring case,
            // an anchor within 5 cm horizontally, and a rotation within 0.01 degrees. DeltaAngle
            // handles wraparound, so 359.995 and 0 differ by 0.005 and pass. Obra.PreparoConfere
            // must also accept the stored key.
            return p != null && t != null && p.Destino != null && p.Mesa == mesa &&
                string.Equals(p.Destino.Arquivo, t.arquivo, StringComparison.OrdinalIgnoreCase) &&
                new Vector2(p.Ancora.x - t.ancora.x, p.Ancora.z - t.ancora.z).magnitude < 0.05f &&
                Mathf.Abs(Mathf.DeltaAngle(p.Giro, t.giro)) < 0.01f && Obra.PreparoConfere(t.chave);
        }
        internal static void PrepararTerreno(Piece mesa)
        {
            Plano p = ultimoOrcamento;
            if (p == null || p.Mesa != mesa || p.Destino == null) { Plugin.Avisar(Texto.T("Planeje o upgrade nesta bancada antes de preparar o terreno.")); return; }
            if (Ocupada || Obra.Fase != Obra.Estado.Ocioso) { Plugin.Avisar(Texto.T("Aguarde a operação atual terminar.")); return; }
            var ignorar = new HashSet<Piece>();
            // Pieces from the old, removed, kept and added lists are gathered into one set,
            // skipping null lists and destroyed entries, so PecasSobreTerreno does not count the
            // structure's own pieces.
            foreach (var l in new[] { p.Origem, p.Retirar, p.Mantidas, p.Acrescimos }) if (l != null) foreach (var q in l) if (q != null) ignorar.Add(q);
            PecasSobreTerreno.Ignorar = ignorar;
            BancadaObra.Ativa = mesa;
            // If the marking fails, the ignore set is cleared so it does not affect later checks.
            if (!Obra.FixarParaUpgrade(p.Destino.Arquivo, p.Ancora, p.Giro)) { PecasSobreTerreno.Ignorar = null; Plugin.Avisar(Texto.T("Não deu para marcar a casa nova do upgrade.")); return; }
            Plugin.Avisar(Texto.T("Casa nova do upgrade marcada. Quando a conferência terminar, escolha Preparar terreno."));
        }
        internal static bool LugarOrcado(string arquivo, out Planta p, out Vector3 a, out float g)
        {
            // The out values are reset first, so a false result always leaves null, zero and 0.
            Plano x = ultimoOrcamento; p = null; a = Vector3.zero; g = 0f;
            // The file name comparison here is exact and case-sensitive, unlike the one in
            // TerrenoPronto.
            if (x == null || x.Destino == null || x.Mesa == null || arquivo == null || x.Destino.Arquivo != arquivo) return false;
            p = x.Destino; a = x.Ancora; g = x.Giro; return true;
        }
        internal static void Iniciar(Piece mesa, string arquivo, FormaSelecao forma, bool somenteOrcamento = false, bool calado = false)
        {
            if (Ocupada) return;
            // The bench, owner area and operation version are recorded before the other-operation
            // check below, so a refused call still increments versaoOperacao.
            cancelar = false; mesaOperacao = mesa; versaoOperacao++; Dono.Usar(mesa); Dono.UsarArea(forma);
            silencioso = calado;
            if (Obra.Fase != Obra.Estado.Ocioso || Desmontar.Ativo || CopiarBlueprint.Ativo)
            { Plugin.Avisar("Conclua ou cancele a operação atual."); return; }
            // The journal path is keyed by Chave(). If the file exists, an interrupted update is
            // assumed and the start is refused; calado only suppresses the message.
            diario = System.IO.Path.Combine(Planta.PastaEstado, "atualizacao-" + Chave() + ".json");
            if (System.IO.File.Exists(diario)) { if (!calado) Plugin.Avisar("Existe uma atualização interrompida. Preserve o registro de recuperação antes de continuar."); return; }
            if (!somenteOrcamento) Plugin.Avisar("Conferindo atualização...");
            // The busy flag is set before the coroutine starts, so a second call returns at the
            // first line.
            Ocupada = true;
            Plugin.Instancia.StartCoroutine(Protegido(Preparar(mesa, arquivo, forma, somenteOrcamento)));
        }
        private static bool Estrutural(Peca pc) { return RegraUpgradeDiferencial.Estrutural(pc.Piece.m_category.ToString(), pc.Nome); }
        /// <summary>
        /// Sums the cost of only the structural pieces being added. With credito false,
        /// non-recoverable requirements count too, and modelos is filled as a side effect.
        /// </summary>
        private static Dictionary<string, int> CustoEstrutura() { return Somar(atual.Adicionar.Where(Estrutural).Select(pc => pc.Piece), false, modelos); }
        private static bool EhPiso(string nome) { return nome.Contains("floor"); }
        private static bool EhFogo(string nome) { return nome.Contains("fire_pit") || nome.Contains("hearth") || nome.Contains("bonfire") || nome.Contains("brazier"); }
        /// <summary>
        /// A chest counts as inside when RegraBausDaCasa.Apoiado accepts it against the horizontal
        /// box and top height of any floor in the original structure. The chest's own piece is
        /// skipped.
        /// </summary>
        private static bool DentroDaCasa(Piece bau)
        {
            if (bau == null || atual == null) return false;
            Vector3 p = bau.transform.position;
            foreach (Piece b in atual.Origem)
            {
                if (b == null || b == bau || !EhPiso(Utils.GetPrefabName(b.gameObject))) continue;
                Bounds c = CaixaDe(b);
                if (RegraBausDaCasa.Apoiado(p.x, p.y, p.z, c.min.x, c.max.x, c.min.z, c.max.z, c.max.y)) return true;
            }
            return false;
        }
        /// <summary>
        /// Picks the destination bed closest to the player's custom spawn point. With no spawn
        /// point, every distance is 0, and the strict comparison keeps the first bed found.
        /// </summary>
        private static bool Cama(out Vector3 cama)
        {
            cama = Vector3.zero; bool t = false; float melhor = float.MaxValue;
            PlayerProfile perfil = Game.instance ? Game.instance.GetPlayerProfile() : null;
            Vector3 ponto = perfil != null && perfil.HaveCustomSpawnPoint() ? perfil.GetCustomSpawnPoint() : Vector3.zero;
            foreach (Peca pc in atual.Destino.Pecas)
            {
                if (!pc.Nome.Contains("bed")) continue;
                float d = ponto == Vector3.zero ? 0f : (pc.Pos - ponto).sqrMagnitude;
                if (!t || d < melhor) { t = true; melhor = d; cama = pc.Pos; }
            }
            return t;
        }
        private static Girada Girar(Bounds local, Vector3 pos, Quaternion rot, string nome)
        {
            // Builds an oriented box. The centre is the local centre rotated and offset by pos,
            // the axes are the rotated unit vectors, and the half extents stay unrotated.
            return new Girada { Centro = pos + rot * local.center, X = rot * Vector3.right, Y = rot * Vector3.up, Z = rot * Vector3.forward, Meia = local.extents, Nome = nome };
        }
        /// <summary>
        /// Projected half-width of an oriented box on an axis: the sum of |axis·e| times each half
        /// extent. Example: an unrotated box with half extents (1,2,3) projected on (1,0,0) gives
        /// 1.
        /// </summary>
        private static float Raio(Girada g, Vector3 eixo) { return Mathf.Abs(Vector3.Dot(g.X, eixo)) * g.Meia.x + Mathf.Abs(Vector3.Dot(g.Y, eixo)) * g.Meia.y + Mathf.Abs(Vector3.Dot(g.Z, eixo)) * g.Meia.z; }
        /// <summary>
        /// Separating-axis test over the 6 face axes plus up to 9 edge cross products. Nearly
        /// parallel pairs are skipped because their cross product is about zero. Boxes count as
        /// touching unless some axis separates the projected centre distance by more than the two
        /// radii, so exact contact counts as overlap.
        /// </summary>
        private static bool Encostam(Girada a, Girada b)
        {
            Vector3 d = b.Centro - a.Centro;
            Vector3[] A = { a.X, a.Y, a.Z }, B = { b.X, b.Y, b.Z };
            var eixos = new List<Vector3>(A); eixos.AddRange(B);
            foreach (Vector3 x in A) foreach (Vector3 y in B) { Vector3 c = Vector3.Cross(x, y); if (c.sqrMagnitude > 1e-6f) eixos.Add(c.normalized); }
            foreach (Vector3 e in eixos) if (Mathf.Abs(Vector3.Dot(d, e)) > Raio(a, e) + Raio(b, e)) return false;
            return true;
        }
        // Confere o baú inteiro contra paredes, outros baús e fogo, não só o centro.
        private static bool LugarDentro(GameObject modelo, Quaternion rot, Vector3 perto, out Vector3 ponto)
        {
            ponto = Vector3.zero;
            if (modelo == null) return false;
            Bounds local = Planta.CaixaLocal(modelo);
            List<Bounds> pisos = new List<Bounds>(); List<Girada> solidos = new List<Girada>(); List<Vector3> fogos = new List<Vector3>(); List<Bounds> coberta = new List<Bounds>();
            foreach (Peca pc in atual.Destino.Pecas)
            {
                // Floors are kept only as supports, not obstacles, so a chest can rest on them.
                // Every other destination piece, fires included, becomes a solid.
                if (EhPiso(pc.Nome)) pisos.Add(pc.Mundo);
                else solidos.Add(Girar(pc.Caixa, pc.Pos, pc.Rot, pc.Nome));
                if (EhFogo(pc.Nome)) fogos.Add(pc.Pos);
                if (pc.Nome.Contains("roof")) coberta.Add(pc.Mundo);
            }
            foreach (Piece fixa in atual.Mantidas)
            {
                if (fixa == null) continue;
                string nome = Utils.GetPrefabName(fixa.gameObject);
                // Kept pieces other than floors also block. The name suffix only labels them in
                // the log.
                if (!EhPiso(nome)) solidos.Add(Girar(Planta.CaixaLocal(fixa.gameObject), fixa.transform.position, fixa.transform.rotation, nome + " (mantida)"));
                if (EhFogo(nome)) fogos.Add(fixa.transform.position);
            }
            // Added pieces block only if they are not also scheduled for removal.
            foreach (Piece novo in atual.Acrescimos)
                if (novo != null && !atual.Retirar.Contains(novo))
                    solidos.Add(Girar(Planta.CaixaLocal(novo.gameObject), novo.transform.position, novo.transform.rotation, Utils.GetPrefabName(novo.gameObject) + " (acréscimo)"));
            // Chest boxes reserved by earlier calls are axis-aligned world bounds. They become
            // unrotated solids so that chests placed earlier in the same plan are not overlapped.
            foreach (Bounds r in planoBaus.Reservados) solidos.Add(Girar(new Bounds(Vector3.zero, r.size), r.center, Quaternion.identity, "baú reservado"));
            // These counters and the batidas map only feed the log message.
            int folga = 0, fogo = 0, porPiso = 0, semCobertura = 0;
            Dictionary<string, int> batidas = new Dictionary<string, int>();
            Vector3 cama; bool temCama = Cama(out cama);
            Vector3 alvo = temCama ? cama : perto;
            // Pontos no chão da casa, com a base do baú sobre o piso.
            List<Vector3> centros = new List<Vector3>();
            // Each floor gives 9 candidates: its centre plus offsets of half its extents in x and
            // z, with y raising the chest base onto the floor top. Example: centre (10,0,10),
            // extents (2,0.1,2) and local.min.y 0 give x and z in {9,10,11} at y 0.1.
            foreach (Bounds pb in pisos)
                for (int x = -1; x <= 1; x++) for (int z = -1; z <= 1; z++)
                    centros.Add(new Vector3(pb.center.x + x * pb.extents.x * 0.5f, pb.max.y - local.min.y, pb.center.z + z * pb.extents.z * 0.5f));
            // Candidates whose chest base lies within 1.2 m vertically of the bed come first; ties
            // are then ordered by squared distance to the target.
            centros.Sort((a, b) =>
            {
                int ca = temCama && Mathf.Abs(a.y + local.min.y - cama.y) < 1.2f ? 0 : 1;
                int cb = temCama && Mathf.Abs(b.y + local.min.y - cama.y) < 1.2f ? 0 : 1;
                if (ca != cb) return ca.CompareTo(cb);
                return (a - alvo).sqrMagnitude.CompareTo((b - alvo).sqrMagnitude);
            });
            foreach (Vector3 p in centros)
            {
                Bounds caixa = Planta.Transformar(local, p, rot);
                bool coberto = false;
                foreach (Bounds t in coberta)
                    if (p.x >= t.min.x && p.x <= t.max.x && p.z >= t.min.z && p.z <= t.max.z && t.min.y > caixa.max.y) { coberto = true; break; }
                if (!coberto) { semCobertura++; continue; }
                // Margem pequena para peças encostadas justo na borda.
                Girada meu = Girar(local, p, rot, "baú"); meu.Meia -= Vector3.one * 0.06f;
                bool ok = true;
                foreach (Girada f in solidos)
                    if (Encostam(meu, f)) { ok = false; if ((p - alvo).sqrMagnitude < 16f) { int n; batidas.TryGetValue(f.Nome, out n); batidas[f.Nome] = n + 1; } break; }
                if (!ok) { folga++; continue; }
                bool quente = true;
                foreach (Vector3 f in fogos)
                {
                    float dx = f.x - p.x, dz = f.z - p.z;
                    // A candidate is rejected if any fire lies within 3 m horizontally (9 = 3²).
                    if (dx * dx + dz * dz < 9f) { quente = false; break; }
                }
                if (!quente) { fogo++; continue; }
                // Os quatro cantos do baú têm de estar sobre piso na altura da base.
                float b0 = caixa.min.y; bool apoio = true;
                foreach (Vector3 q in new[] {
                    new Vector3(caixa.min.x, 0f, caixa.min.z), new Vector3(caixa.min.x, 0f, caixa.max.z),
                    new Vector3(caixa.max.x, 0f, caixa.min.z), new Vector3(caixa.max.x, 0f, caixa.max.z) })
                {
                    bool sobre = false;
                    foreach (Bounds pb in pisos)
                        if (q.x >= pb.min.x - 0.02f && q.x <= pb.max.x + 0.02f && q.z >= pb.min.z - 0.02f && q.z <= pb.max.z + 0.02f && Mathf.Abs(pb.max.y - b0) < 0.06f) { sobre = true; break; }
                    if (!sobre) { apoio = false; break; }
                }
                if (!apoio) { porPiso++; continue; }
                Plugin.Log.LogInfo("Baú dentro da casa a " + Vector3.Distance(p, alvo).ToString("F1") + " m " + (temCama ? "da cama" : "do lugar antigo") +
                    "; recusados: " + semCobertura + " sem telhado, " + folga + " colidem, " + fogo + " perto do fogo, " + porPiso + " sem piso; perto da cama barrado por: " +
                    string.Join(", ", batidas.OrderByDescending(kv => kv.Value).Take(4).Select(kv => kv.Key + "=" + kv.Value).ToArray()));
                // The first candidate in sorted order that passes every test wins, and its box is
                // reserved for later calls. With no floors there are no candidates, and the method
                // returns false.
                ponto = p; planoBaus.Reservados.Add(caixa); return true;
            }
            return false;
        }
        private static float RaioDestino()
        {
            float m = 0f;
            // The largest horizontal distance of any destination piece from the anchor, plus 1 m.
            // Example: a farthest offset of (3, y, 4) gives 5+1=6; an empty destination gives 1.
            foreach (Peca pc in atual.Destino.Pecas) { Vector3 d = pc.Pos - atual.Ancora; d.y = 0f; m = Mathf.Max(m, d.magnitude); }
            return m + 1f;
        }
        // Peças não estruturais que dependem de uma estação ausente ficam pendentes.
        private static void AdiarSemEstacao()
        {
            HashSet<string> faltam = new HashSet<string>(EstacoesAusentes().Select(st => st.m_name));
            if (faltam.Count == 0) return;
            // Structural pieces are never deferred, even when their station is missing; only the
            // other additions are moved.
            List<Peca> adiar = atual.Adicionar.Where(pc => !Estrutural(pc) && pc.Piece.m_craftingStation != null && faltam.Contains(pc.Piece.m_craftingStation.m_name)).ToList();
            if (adiar.Count == 0) return;
            atual.Pendentes.AddRange(adiar);
            HashSet<Peca> fora = new HashSet<Peca>(adiar);
            atual.Adicionar = atual.Adicionar.Where(pc => !fora.Contains(pc)).ToList();
        }
        private static void FonteIntacta() // A obra anotada ficou velha se alguém mexeu nela enquanto a conferência corria.
        {
            if (atual == null || atual.Mesa == null || !BancadaObra.Eh(atual.Mesa)) throw new InvalidOperationException("A bancada foi removida.");
            // Estado and Origem are treated as parallel lists by index. Any invalid or changed
            // piece aborts with an exception.
            for (int i = 0; i < atual.Origem.Count; i++) { ValidarPeca(atual.Origem[i]); if (!Intacta(atual.Estado[i], atual.Origem[i])) throw new InvalidOperationException("A obra mudou. Refaça o planejamento."); }
        }
        private static void FonteMantida()
        {
            if (atual == null || atual.Mesa == null || !BancadaObra.Eh(atual.Mesa)) throw new InvalidOperationException("A bancada foi removida.");
            HashSet<string> marcadas = new HashSet<string>(registro.antigas.Select(x => x.uid));
            // Only pieces whose uid is absent from registro.antigas are checked; the ones listed
            // there are skipped.
            for (int i = 0; i < atual.Estado.Count; i++)
                if (!marcadas.Contains(atual.Estado[i].uid))
                {
                    ValidarPeca(atual.Origem[i]);
                    if (!Intacta(atual.Estado[i], atual.Origem[i])) throw new InvalidOperationException("Uma peça mantida foi alterada durante a atualização.");
                }
        }
        // Estações que faltariam se a cabana fosse começada agora, contar o que sai de lá e não conta o que entra.
        private static List<CraftingStation> EstacoesAusentes()
        {
            List<CraftingStation> faltam = new List<CraftingStation>();
            HashSet<Piece> saem = new HashSet<Piece>(atual.Retirar);
            Vector3 mesaPos = atual.Mesa.transform.position;
            // The private static station list is read through AccessTools reflection. If it is
            // null, every required station counts as missing.
            var lista = AccessTools.Field(typeof(CraftingStation), "m_allStations").GetValue(null) as List<CraftingStation>;
            // Each distinct station name required by the additions is checked once. A match needs
            // a station with that name that is not being removed and whose build range covers the
            // bench horizontally.
            foreach (CraftingStation st in atual.Adicionar.Where(pc => pc.Piece.m_craftingStation != null).Select(pc => pc.Piece.m_craftingStation).GroupBy(st => st.m_name).Select(g => g.First()))
            {
                bool tem = false;
                if (lista != null) foreach (CraftingStation outra in lista)
                {
                    if (outra == null || outra.m_name != st.m_name || saem.Contains(outra.GetComponent<Piece>())) continue;
                    float raio = outra.GetStationBuildRange(); Vector3 d = mesaPos - outra.transform.position; d.y = 0f;
                    if (d.sqrMagnitude < raio * raio) { tem = true; break; }
                }
                if (!tem) faltam.Add(st);
            }
            return faltam;
        }
        private static string EstacoesFaltando() {
            return RegraMensagemEstacoes.Criar("atualizar", EstacoesAusentes().Select(st => st.m_name).ToList(), Obra.Nome); }
        /// <summary>
        /// Totals the requirements per resource prefab name, skipping null items and amounts of
        /// zero or less. With credito set, only recoverable requirements count. Example: two pieces
        /// each needing 2 of one item give 4. checked throws OverflowException on overflow.
        /// </summary>
        private static Dictionary<string, int> Somar(IEnumerable<Piece> pcs, bool credito, Dictionary<string, GameObject> modelos)
        {
            Dictionary<string, int> r = new Dictionary<string, int>();
            foreach (Piece p in pcs)
                foreach (Piece.Requirement q in p.m_resources)
                {
                    if (q.m_resItem == null || q.m_amount <= 0 || credito && !q.m_recover) continue;
                    string n = q.m_resItem.gameObject.name;
                    int t; r.TryGetValue(n, out t);
                    r[n] = checked(t + q.m_amount);
                    modelos[n] = q.m_resItem.gameObject;
                }
            return r;
        }
        /// <summary>
        /// Serializes the inventory into a ZPackage and loads it into a new inventory of the same
        /// size, giving a separate copy.
        /// </summary>
        private static Inventory Copia(Inventory iv) { Inventory r = new Inventory("Atualização", null, iv.GetWidth(), iv.GetHeight()); r.Load(new ZPackage(Bytes(iv))); return r; }
        private static byte[] Bytes(Inventory iv) { ZPackage z = new ZPackage(); iv.Save(z); return z.GetArray(); }
        /// <summary>
        /// Inventories are compared as serialized bytes, so any byte difference counts as a change.
        /// </summary>
        private static bool Igual(byte[] a, byte[] b) { return a.SequenceEqual(b); }
        /// <summary>
        /// Overwrites b with a's serialized content, then notifies PilhaPegarTudo that b changed.
        /// </summary>
        private static void Aplicar(Inventory a, Inventory b) { b.Load(new ZPackage(Bytes(a))); PilhaPegarTudo.Mudou(b); }
        private static void Retirar(Inventory iv, string token, int quantidade)
        {
            // The loop runs over a copy of the item list, so RemoveItem does not disturb the
            // enumeration. Matching stacks are drained in list order. Example: stacks of 30 and 20
            // with 40 requested leave the first removed and the second at 10. A shortfall throws.
            foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(iv.GetAllItems()))
            {
                if (MaterialUpgrade.Token(it) != token) continue;
                int tira = Math.Min(it.m_stack, quantidade); it.m_stack -= tira; quantidade -= tira;
                if (it.m_stack == 0) iv.RemoveItem(it);
                if (quantidade == 0) return;
            }
            if (quantidade != 0) throw new InvalidOperationException("Saldo mudou durante a conferência.");
        }
        /// <summary>
        /// Mirrors Mudou but returns the first reason found. Retomar may claim ownership as a side
        /// effect even when the result is used only for logging.
        /// </summary>
        private static string PorQueMudou(Caixa c)
        {
            if (c.Removida) return null;
            ZNetView nv = c.Real != null ? BauDaObra.Rede(c.Real) : null;
            if (c.Real == null) return "sumiu";
            if (c.Real.IsInUse()) return "em uso";
            if (nv == null || !nv.IsValid()) return "sem rede";
            if (!Retomar(nv)) return "sem dono local";
            // A recorded Depois snapshot takes priority over the original Antes bytes.
            if (!Igual(c.Depois ?? c.Antes, Bytes(c.Real.GetInventory()))) return "inventario diferente";
            return null;
        }
        private static void LogMudou()
        {
            foreach (Caixa c in caixas)
            {
                string m = PorQueMudou(c);
                if (m != null) Plugin.Log.LogWarning("Baú " + c.Uid + " reciclar=" + c.Reciclar + " removido=" + c.Removida + ": " + m);
            }
        }
        private static bool Retomar(ZNetView nv)
        {
            // Ownership is claimed only when the object has no owner, or is owned by the server or
            // this session. Success is then confirmed with IsOwner.
            if (nv.IsOwner()) return true;
            long dono = nv.GetZDO().GetOwner();
            if (dono != 0L && dono != Rede.ServidorId() && dono != ZDOMan.GetSessionID()) return false;
            nv.ClaimOwnership(); return nv.IsOwner();
        }
        private static bool Mudou(Caixa c)
        {
            if (c.Removida) return false;
            ZNetView nv = c.Real != null ? BauDaObra.Rede(c.Real) : null;
            // Any missing, busy, offline or unowned chest counts as changed; chests already marked
            // removed never do.
            if (c.Real == null || c.Real.IsInUse() || nv == null || !nv.IsValid() || !Retomar(nv)) return true;
            return !Igual(c.Depois ?? c.Antes, Bytes(c.Real.GetInventory()));
        }
        private static void ColetarCaixas(bool assumir)
        {
            HashSet<Piece> saem = new HashSet<Piece>(atual.Retirar);
            List<Piece> perto = new List<Piece>();
            Piece.GetAllPiecesInRadius(atual.Mesa.transform.position, Plugin.RaioBau.Value, perto);
            // Candidates are the pieces within RaioBau of the bench plus the original, removed and
            // added pieces, without nulls or duplicates.
            var todos = perto.Concat(atual.Origem).Concat(atual.Retirar).Concat(atual.Acrescimos).Where(p => p != null).Distinct().ToList();
            caixas.Clear();
            foreach (Piece pc in todos)
            {
                Container cont = pc ? pc.GetComponentInChildren<Container>() : null;
                // admin is true for a chest that Dono.Bau rejects but that lies where
                // Dono.NaAreaAdmin accepts; such chests are marked Alheia.
                bool admin = !Dono.Bau(pc) && Dono.NaAreaAdmin(pc);
                // A chest is skipped if it has no container, is in use, belongs to neither case
                // above, is being removed but cannot be recycled, or fails the access check.
                if (cont == null || cont.IsInUse() || (!Dono.Bau(pc) && !admin) || (saem.Contains(pc) && !BauPodeReciclar(pc)) || !Dono.Acesso(pc.transform.position, 0f, false, false)) continue;
                ZNetView nv = BauDaObra.Rede(cont);
                if (nv == null || !nv.IsValid()) continue;
                if (assumir) nv.ClaimOwnership();
                // Each kept chest stores its original bytes in Antes and a separate inventory copy
                // in Pago.
                caixas.Add(new Caixa { Real = cont, Alheia = admin, Uid = Uid(pc), Antes = Bytes(cont.GetInventory()), Pago = Copia(cont.GetInventory()) });
            }
        }
    }
}
