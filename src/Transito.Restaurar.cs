/*
 * Moves a player's build in stages. The pieces in a selected area are stored, and the original
 * stays hidden in the world under a token mark while the stored copy is placed. Once the copy is
 * placed, the original is removed on a later visit. Each move keeps its own side files next to the
 * build file (state, data, places, terrain, nature, destination, removal), and its state phase
 * runs "guardada", then "montando", then "montada". GuardarPelaAgenda checks and starts a move,
 * Restaurar writes saved data onto placed pieces, and Concluir settles the outcome. Update polls
 * nearby moves to re-hide originals and start the removal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
    internal static partial class Transito
    {
        // Guarda as peças do jogador na área; se houver peças que não podem ir junto, recusa.
        internal static string GuardarPelaAgenda(FormaSelecao forma, string nome, float reset, bool terreno = false)
        {
            // Only x and z matter for the selection, so the centre sits at height zero.
            Vector3 centro = new Vector3(forma.x, 0f, forma.z);
            // Any running transfer, build, dismantle, update or comfort operation blocks a new
            // one, because they would share the same pieces and files.
            if (Ocupado || Obra.Ocupada || Desmontar.Ocupada || AtualizacaoObra.Ocupada || ConfortoPendente.Ocupada)
                return "Aguarde a operação atual terminar.";
            // Missing network permission triggers a new request through Rede.Pedir before the
            // refusal is returned.
            if (!Rede.Liberado() || !Rede.Montar || !Rede.Desmontar) { Rede.Pedir(); return "Você não pode fazer isso"; }
            // A stored move whose centre falls inside this shape already holds these pieces, so
            // storing again is refused.
            if (Estados().Any(e => e.Fase == "guardada" && forma.Contem(e.X, e.Z)))
                return "Essa obra já está guardada para mover.";
            List<Piece> pecas, fora;
            // Separar fills pecas with the pieces that may move and fora with those that may not;
            // it returns false when fora is not allowed to be left behind.
            bool tudo = Separar(centro, forma, out pecas, out fora);
            {
                // This block only logs diagnostics and changes no result. It compares every Piece
                // in the scene inside the shape against the game's private s_allPieces list,
                // ghost-layer objects, player-placed pieces and a count per creator.
                var tudoNaArea = UnityEngine.Object.FindObjectsOfType<Piece>()
                    .Where(p => p != null && forma.Contem(p.transform.position.x, p.transform.position.z)).ToList();
                var todasDeJogo = AccessTools.Field(typeof(Piece), "s_allPieces").GetValue(null) as List<Piece>;
                int ghost = LayerMask.NameToLayer("ghost");
                Plugin.Log.LogInfo("Agenda de obra (diag): na área " + forma.Descrever() + " em (" + forma.x + ", " + forma.z + "): " +
                    "busca=" + pecas.Count + "+" + fora.Count + " objetos=" + tudoNaArea.Count +
                    " fora da lista=" + tudoNaArea.Count(p => todasDeJogo != null && !todasDeJogo.Contains(p)) +
                    " fantasma=" + tudoNaArea.Count(p => p.gameObject.layer == ghost) +
                    " colocadas=" + tudoNaArea.Count(p => p.IsPlacedByPlayer()) +
                    " donos=" + string.Join(",", tudoNaArea.GroupBy(p => p.GetCreator()).Select(g => g.Key + "x" + g.Count()).ToArray()));
            }
            // The checks run in a fixed order, so an empty area is reported before an oversized
            // one, and both before foreign pieces.
            if (pecas.Count == 0) return "Nenhuma peça sua na área da obra original.";
            if (pecas.Count > 20000) return "Reduza a área de seleção.";
            if (!tudo) return "A área tem " + fora.Count + " peça(s) que não podem ir junto " +
                "(de outro jogador ou a bancada de obra).";
            // Terrain copy and reset are granted only to admins; for anyone else the requested
            // values are silently dropped.
            comTerreno = terreno && Dono.Admin;
            bool reseta = reset > 0f && Dono.Admin;
            // A reset of zero or less, or a non-admin, zeroes all three reset fields. For example,
            // an admin with reset 12 gets resetX and resetZ from the shape centre and a resetRaio
            // of 12.
            resetX = reseta ? forma.x : 0f; resetZ = reseta ? forma.z : 0f; resetRaio = reseta ? reset : 0f;
            nomeMover = ArquivoCopia.NomeSeguro(nome);
            // The flag is set before Iniciar so the started transfer is known to come from the
            // agenda; a null return means it started.
            pelaAgenda = true;
            Iniciar(centro, forma);
            return null;
        }

        internal static bool EscolhendoReset { get { return escolhendoReset; } }

        /// <summary>
        /// Enters the reset-radius choice. The starting radius is the shape's Cerco, but never
        /// below 2, and the opening time drives the click delay in AtualizarReset.
        /// </summary>
        private static void EscolherReset(Vector3 c, FormaSelecao forma)
        {
            escolhendoReset = true;
            resetCentro = c;
            resetForma = forma;
            resetEscolha = Mathf.Max(2f, forma.Cerco);
            resetAbriu = Time.unscaledTime;
            Plugin.Avisar("clique para marcar e confirmar");
            Plugin.Avisar("roda: raio (Shift: mais rápido)");
        }

        /// <summary>
        /// Runs every frame and does nothing unless a reset choice is open.
        /// </summary>
        internal static void AtualizarReset()
        {
            if (!escolhendoReset) return;
            // Escape, the back key, a missing local player or a workbench that can no longer be
            // used all cancel the choice.
            if (Player.m_localPlayer == null || Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(Plugin.TeclaVoltar.Value) ||
                mesaDaEscolha == null || !BancadaObra.PodeUsar(mesaDaEscolha))
            {
                CancelarPelaBancada(null);
                return;
            }
            float d = Input.mouseScrollDelta.y;
            // Each scroll notch moves the radius by 1, or by 5 with Shift, within 2 to 100. For
            // example, 98 plus a Shift notch gives 103, which is clamped to 100.
            if (Mathf.Abs(d) > 0.01f)
                resetEscolha = Mathf.Clamp(resetEscolha + Mathf.Sign(d) * (Input.GetKey(KeyCode.LeftShift) ||
                    Input.GetKey(KeyCode.RightShift) ? 5f : 1f), 2f, 100f);
            Vector3 p = resetCentro;
            // The preview ring is drawn at ground height when the zone system knows it, otherwise
            // at the stored centre height.
            if (ZoneSystem.instance.GetGroundHeight(p, out float h)) p.y = h;
            Anel.Mostrar(p, resetEscolha, false);
            // Input is ignored for the first 0.25 s so the click that opened the choice does not
            // confirm it at once.
            if (Time.unscaledTime - resetAbriu <= 0.25f) return;
            if (Input.GetMouseButtonDown(0) || Input.GetKeyDown(Plugin.TeclaConfirmar.Value))
            {
                escolhendoReset = false;
                Anel.Esconder();
                // The stored centre serves as both the move centre and the reset centre, with the
                // chosen radius.
                Comecar(resetCentro, resetForma, resetCentro.x, resetCentro.z, resetEscolha);
            }
        }

        // Desiste da mudança: as marcas saem da ZDO (as peças reaparecem) e os arquivos da mudança são arquivados.
        internal static bool DesistirDe(string arquivo)
        {
            // A missing state file or any phase other than "guardada" means there is nothing to
            // give up.
            Estado e = File.Exists(ArqEstado(arquivo)) ? LerEstado(ArqEstado(arquivo)) : null;
            if (e == null || e.Fase != "guardada") return false;
            Desistir(e);
            // Desistir may stop early when too few pieces are loaded, so success is judged by
            // whether the state file was archived.
            return !File.Exists(ArqEstado(arquivo));
        }

        private static void Desistir(Estado e)
        {
            if (e == null || e.Fase != "guardada") return;
            // Na guardada as peças estão todas no chão; menos que isso, alguém está montando, e desistir agora arrancaria a obra no meio.
            if (Carregadas(e.Token).Count < e.Pecas) { Plugin.Avisar("chegue mais perto (até 60 m do centro)"); return; }
            // Clearing the mark on every loaded piece lets them show again. Ownership is claimed
            // first so this client writes the ZDO as its owner.
            foreach (var go in Carregadas(e.Token))
            {
                var nv = go.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                if (!nv.IsOwner()) nv.ClaimOwnership();
                nv.GetZDO().Set(Marca, "");
            }
            // After the token is released, the build file and its side files are archived; the
            // removal file is left alone, unlike in Encerrar.
            Voltar(e.Token);
            Arquivar(e.Arquivo);
            Arquivar(Dados(e.Arquivo));
            Arquivar(ArqLugares(e.Arquivo));
            Arquivar(ArqTerreno(e.Arquivo));
            Arquivar(ArqNatureza(e.Arquivo));
            Arquivar(ArqDestino(e.Arquivo));
            Arquivar(ArqEstado(e.Arquivo));
            Obra.AtualizarLista();
            Plugin.Log.LogInfo("Mover obra: desistência; a original voltou (" + Path.GetFileName(e.Arquivo) + ")");
        }

        /// <summary>
        /// Placement has begun, so a stored move becomes "montando"; any other phase is left as it
        /// is.
        /// </summary>
        internal static void Iniciou(string arquivo)
        {
            Estado e = LerEstado(ArqEstado(arquivo));
            if (e != null && e.Fase == "guardada") { e.Fase = "montando"; GravarEstado(e); }
        }

        // Troca o restaurador de pacote: em vez de criar uma peça, grava o que foi guardado em cima da que já está no chão.
        // O index do pacote é a ordem do arquivo da obra original; a correspondência é por nome + posição.
        internal static void Restaurar(string arquivo, Peca pc, Dictionary<int, object> cache)
        {
            object est;
            // Key -1 in the shared cache holds the parsed data file, so it is read once per
            // restore run rather than once per piece.
            if (!cache.TryGetValue(-1, out est)) { est = LerDados(arquivo); cache[-1] = est; }
            var lento = (Dictionary<int, Dado>)est;
            Dado dado;
            // Lines without saved data keep the piece exactly as the normal placement left it.
            if (!lento.TryGetValue(pc.Linha, out dado)) return;
            var achar = new List<Piece>();
            // The search uses a wide radius of 0.08, then requires the same prefab name within
            // 0.04 so a neighbouring piece is not picked.
            Piece.GetAllPiecesInRadius(pc.Pos, 0.08f, achar);
            var peca = achar.FirstOrDefault(q => q != null && Utils.GetPrefabName(q.gameObject) == pc.Nome &&
                Vector3.Distance(q.transform.position, pc.Pos) < 0.04f);
            if (peca == null) return;
            var nv = peca.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            var zdo = nv.GetZDO();
            // Position and rotation are read before deserializing because the saved ZDO carries
            // the old place.
            Vector3 pos = zdo.GetPosition(); Quaternion rot = zdo.GetRotation();
            if (!string.IsNullOrEmpty(dado.zdo))
            {
                // O deserialize troca a ZDO inteira (posição, rotação, dono, marca); a posição e a rotação da peça no chão são mantidas.
                zdo.Deserialize(new ZPackage(Convert.FromBase64String(dado.zdo)));
                zdo.SetPosition(pos); zdo.SetRotation(rot);
                // The mark is cleared so the restored piece is not hidden as part of the original.
                zdo.Set(Marca, "");
                // A peça tem que voltar a contar como colocada pelo jogador (criador não-zero).
                zdo.Set(Nova, true);
                // The Piece component keeps its own creator copy, which is set from the restored
                // ZDO creator so both agree.
                AccessTools.Field(typeof(Piece), "m_creator").SetValue(peca, zdo.GetLong(ZDOVars.s_creator, 0L));
            }
            // A saved inventory is loaded only when the piece has a container, and PilhaPegarTudo
            // is then told the inventory changed.
            var cont = peca.GetComponentInChildren<Container>();
            if (cont != null && !string.IsNullOrEmpty(dado.inv))
            {
                cont.GetInventory().Load(new ZPackage(Convert.FromBase64String(dado.inv)));
                PilhaPegarTudo.Mudou(cont.GetInventory());
            }
        }

        // Terminou de pôr todas as peças (menos as repetidas). Se alguma falhou, o que sobrou dela volta para a agenda como obra guardada.
        internal static void Concluir(string arquivo, IEnumerable<int> linhasFalharam)
        {
            // An empty failure set means every line was placed.
            var falhou = new HashSet<int>(linhasFalharam);
            if (falhou.Count == 0)
            {
                var estC = LerEstado(ArqEstado(arquivo));
                // OriginalTirada reports that the original was already removed, so the move is
                // closed now instead of waiting for a removal pass.
                if (estC != null && OriginalTirada(arquivo))
                {
                    // A original já havia saído; encerrar agora evita sofrer uma segunda retirada.
                    estC.Fase = "montada"; GravarEstado(estC);
                    AgendaObra.Montada(arquivo, estC.X, estC.Z, false);
                    Plugin.Log.LogInfo("Mover obra: " + Path.GetFileName(arquivo) + " montada inteira; a original já tinha saído");
                    Encerrar(estC); Obra.AtualizarLista(); return;
                }
                // Setting proxima to zero lets the next Update tick check nearby moves at once,
                // where the "montada" phase starts the removal.
                if (estC != null) { estC.Fase = "montada"; GravarEstado(estC); AgendaObra.Montada(arquivo, estC.X, estC.Z, true); }
                proxima = 0f;
                Plugin.Log.LogInfo("Mover obra: " + Path.GetFileName(arquivo) + " montada inteira; a original sai na próxima visita");
            }
            else
            {
                // Reescreve o pacote só com o que falhou (e os dados do mover, na mesma ordem).
                Reescrever(arquivo, i => falhou.Contains(i));
                Plugin.Log.LogInfo("Mover obra: " + falhou.Count + " peças continuam guardadas em " + Path.GetFileName(arquivo));
            }
            Obra.AtualizarLista();
        }

        private static void Reescrever(string arquivo, Func<int, bool> manter)
        {
            // The header is every line before "#Pieces". Blank lines after it are dropped, so
            // index i matches both the piece order and the data keys.
            var linhas = File.ReadAllLines(arquivo).ToList();
            var cab = linhas.TakeWhile(l => !l.StartsWith("#Pieces")).ToList();
            cab.Add("#Pieces");
            var pecas = linhas.SkipWhile(l => !l.StartsWith("#Pieces")).Skip(1).Where(l => l.Trim().Length > 0).ToList();
            var dados = LerDados(arquivo);
            var novo = new List<string>(cab);
            var novosDados = new List<string>();
            int gravado = 0;
            for (int i = 0; i < pecas.Count; i++)
            {
                if (!manter(i)) continue;
                novo.Add(pecas[i]);
                Dado d;
                if (dados.TryGetValue(i, out d)) novosDados.Add(gravado + "|" + d.zdo + "|" + d.inv);
                gravado++;
            }
            // The data file is written before the build file, and each write is atomic.
            GravarAtomico(Dados(arquivo), novosDados);
            GravarAtomico(arquivo, novo);
        }

        // De 3 em 3 segundos, perto de uma obra em trânsito com a área carregada: faz a original sumir de novo e, depois de montada, apaga a original.
        internal static void Update()
        {
            if (Player.m_localPlayer == null || ZNet.World == null || ZNetScene.instance == null) return;
            // Varrer runs every frame; the work below is limited to once every 3 s.
            Varrer();
            if (Ocupado || Time.unscaledTime < proxima) return;
            proxima = Time.unscaledTime + 3f;
            foreach (var estado in Estados())
            {
                var centro = new Vector3(estado.X, 0f, estado.Z);
                // A move is handled only when its area is loaded and the player is within 60 m of
                // its centre.
                if (!ZNetScene.instance.IsAreaReady(centro)) continue;
                if (Vector3.Distance(Player.m_localPlayer.transform.position, centro) > 60f) continue;
                // Originals are re-hidden for every nearby move in any phase.
                Refazer(estado);
                if (estado.Fase != "montada") continue;
                // Without dismantle permission, the rest of the tick is skipped rather than
                // removing pieces.
                if (!Rede.Liberado() || !Rede.Desmontar) return;
                // Ocupado is set before the coroutine starts so no other operation or tick
                // overlaps it; at most one removal starts per tick.
                Ocupado = true;
                Plugin.Instancia.StartCoroutine(Protegido(Apagando(estado)));
                return;
            }
        }

        // As peças da original que ficaram na área sem a marca (unload/cache recriaram uma cópia) voltam a sumir. As
        // que vieram da montagem trazem a marca "nova" e ficam.
        private static void Refazer(Estado e)
        {
            List<string> linhas;
            // A place file that cannot be read skips this pass; it is tried again on the next
            // tick.
            try { linhas = File.Exists(ArqLugares(e.Arquivo)) ? File.ReadAllLines(ArqLugares(e.Arquivo)).ToList() : null; } catch { return; }
            if (linhas == null) return;
            var forma = e.Forma;
            var noCaminho = new List<Piece>();
            // An unbounded radius gathers every known piece, and the selection shape then narrows
            // them.
            Piece.GetAllPiecesInRadius(new Vector3(e.X, 0f, e.Z), float.MaxValue, noCaminho);
            noCaminho = noCaminho.Where(p => p != null && forma.Contem(p.transform.position.x, p.transform.position.z)).ToList();
            if (noCaminho.Count == 0) return;
            int voltaram = 0;
            foreach (var ln in linhas)
            {
                var p = ln.Split('|');
                // Each place line is name|x|y|z|qx|qy|qz|qw, parsed with the culture C; shorter
                // lines are skipped.
                if (p.Length < 8) continue;
                Vector3 pos = new Vector3(float.Parse(p[1], C), float.Parse(p[2], C), float.Parse(p[3], C));
                Quaternion rot = new Quaternion(float.Parse(p[4], C), float.Parse(p[5], C), float.Parse(p[6], C), float.Parse(p[7], C));
                foreach (var q in noCaminho)
                {
                    // Inactive pieces are already hidden and are skipped.
                    if (q == null || !q.gameObject.activeSelf) continue;
                    if (Utils.GetPrefabName(q.gameObject) != p[0]) continue;
                    if (Vector3.Distance(q.transform.position, pos) > 0.04f) continue;
                    // A piece matches at most 4 cm and 0.75 degrees away from the saved place.
                    if (Quaternion.Angle(q.transform.rotation, rot) > 0.75f) continue;
                    var nv = q.GetComponent<ZNetView>();
                    // Pieces flagged Nova came from placing the copy and must stay visible.
                    if (nv == null || !nv.IsValid() || nv.GetZDO().GetBool(Nova, false)) continue;
                    if (!nv.IsOwner()) nv.ClaimOwnership();
                    nv.GetZDO().Set(Marca, e.Token);
                    Sumir(q.gameObject, e.Token);
                    voltaram++;
                    // Each saved place hides at most one piece.
                    break;
                }
            }
            if (voltaram > 0) Plugin.Log.LogInfo("Mover obra: " + voltaram + " peça(s) da original sem a marca sumiram de novo");
        }

        private static void Encerrar(Estado e)
        {
            // Unlike Desistir, closing the move also archives the removal file and forgets the
            // token.
            AgendaObra.OriginalSaiu(e.Arquivo);
            Arquivar(e.Arquivo);
            Arquivar(Dados(e.Arquivo));
            Arquivar(ArqLugares(e.Arquivo));
            Arquivar(ArqTerreno(e.Arquivo));
            Arquivar(ArqNatureza(e.Arquivo));
            Arquivar(ArqDestino(e.Arquivo));
            Arquivar(ArqEstado(e.Arquivo));
            Arquivar(ArqTirada(e.Arquivo));
            Esquecer(e.Token);
        }

        // A original ainda está guardada no chão (pode ser voltada).
        internal static bool OriginalDePe(string arquivo)
        {
            // The original can be brought back only while the move is stored and at least one of
            // its pieces is loaded.
            var e = File.Exists(ArqEstado(arquivo)) ? LerEstado(ArqEstado(arquivo)) : null;
            return e != null && e.Fase == "guardada" && Carregadas(e.Token).Count > 0;
        }

        private static string ArqTerreno(string a)
        {
            // The side files share the build file's path with only the extension changed, for
            // example "x.txt" becomes "x.terreno".
            return Path.ChangeExtension(a, ".terreno");
        }

        private static string ArqNatureza(string a)
        {
            return Path.ChangeExtension(a, ".natureza");
        }

        private static string ArqDestino(string a)
        {
            return Path.ChangeExtension(a, ".destino");
        }

        private static HashSet<Vector2Int> LerDestino(string arquivo)
        {
            // Lines are integer pairs "x|z" and other lines are ignored. On an error the warning
            // is logged and the cells read so far are returned.
            var d = new HashSet<Vector2Int>();
            try
            {
                if (File.Exists(ArqDestino(arquivo)))
                    foreach (var ln in File.ReadAllLines(ArqDestino(arquivo)))
                    {
                        var p = ln.Split('|');
                        if (p.Length == 2) d.Add(new Vector2Int(int.Parse(p[0], C), int.Parse(p[1], C)));
                    }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Trânsito: " + ex.Message); }
            return d;
        }

        internal static bool TemTerreno(string arquivo)
        {
            return !string.IsNullOrEmpty(arquivo) && File.Exists(ArqTerreno(arquivo));
        }

        private static Dictionary<ZDO, ZNetView> Instancias()
        {
            // The scene's private map from ZDO to its live view is read by reflection.
            return AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(ZNetScene.instance) as Dictionary<ZDO, ZNetView>;
        }

        private static bool Natural(ZNetView nv)
        {
            // Pieces, characters, dropped items and anything holding a container are excluded.
            // Only trees, logs, rocks and destructibles count as natural.
            if (nv == null || !nv.IsValid() || !nv.gameObject.activeInHierarchy) return false;
            var go = nv.gameObject;
            if (go.GetComponentInParent<Piece>() != null || go.GetComponentInChildren<Piece>() != null ||
                go.GetComponent<Character>() != null || go.GetComponent<ItemDrop>() != null ||
                go.GetComponentInChildren<Container>() != null) return false;
            return go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null ||
                   go.GetComponent<MineRock>() != null || go.GetComponent<MineRock5>() != null ||
                   go.GetComponent<Destructible>() != null;
        }

        private static List<Vertice> Vertices(Vector3 p, bool pintura, bool criar)
        {
            var lista = new List<Vertice>();
            var hms = new List<Heightmap>();
            // Paint lookups search a 0.6 radius and height lookups 0.1, so a point near a border
            // can return several heightmaps.
            Heightmap.FindHeightmap(p, pintura ? 0.6f : 0.1f, hms);
            foreach (var hm in hms)
            {
                // With criar set, a terrain compiler is created when missing; otherwise only an
                // existing one is found.
                TerrainComp tc = criar ? hm.GetAndCreateTerrainCompiler() : TerrainComp.FindTerrainCompiler(hm.transform.position);
                if (tc == null) continue;
                int i, j;
                if (pintura) hm.WorldToVertexMask(p, out i, out j); else hm.WorldToVertex(p, out i, out j);
                // The vertex grid is the compiler's width plus one on each side, and the flat
                // index is j times that size plus i.
                int larg = (int)fLargura.GetValue(tc) + 1;
                if (i < 0 || j < 0 || i >= larg || j >= larg) continue;
                lista.Add(new Vertice { tc = tc, hm = hm, i = j * larg + i });
            }
            return lista;
        }

        private static bool AlturaBase(Heightmap hm, Vector3 p, out float h)
        {
            h = 0f;
            if (mBase == null) return false;
            object[] args = new object[] { p, 0f };
            // The reflected base-height method may be static or an instance method, and its height
            // comes back through args[1].
            bool ok = (bool)mBase.Invoke(mBase.IsStatic ? null : (object)hm, args);
            h = (float)args[1];
            return ok;
        }

        // Empurra para o mundo o que os terraplenos fazem no mapa: os alvos ficam guardados e as malhas são remontadas.
        private static void Salvar(HashSet<TerrainComp> mexidos)
        {
            var m = AccessTools.Method(typeof(TerrainComp), "Save");
            var fOp = AccessTools.Field(typeof(TerrainComp), "m_operations");
            foreach (var t in mexidos)
            {
                var nv = t.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
                // The operation counter is raised before Save so the change is treated as new;
                // Save gets false when it takes one parameter.
                if (fOp != null) fOp.SetValue(t, (int)fOp.GetValue(t) + 1);
                m.Invoke(t, m.GetParameters().Length == 1 ? new object[] { false } : null);
                var hm = fMapa.GetValue(t) as Heightmap;
                // Poke on the heightmap rebuilds its mesh.
                if (hm != null) hm.Poke(0, false);
            }
        }

        internal static Func<float, float, bool> ChaoSobPecas(List<Piece> pecas, out Bounds area)
        {
            // This overload discards the ceiling map.
            return ChaoSobPecas(pecas, out area, out var _);
        }

        internal static Func<float, float, bool> ChaoSobPecas(List<Piece> pecas, out Bounds area,
            out Dictionary<Vector2Int, float> teto)
        {
            var pts = new HashSet<Vector2Int>();
            var pisos = new Dictionary<Vector2Int, float>();
            teto = pisos;
            float menorX = float.MaxValue, maiorX = float.MinValue, menorZ = float.MaxValue, maiorZ = float.MinValue;
            foreach (var pc in pecas)
            {
                if (pc == null) continue;
                bool temColis = false; Bounds b = default;
                foreach (var col in pc.GetComponentsInChildren<Collider>())
                {
                    if (col == null || !col.enabled || col.isTrigger) continue;
                    if (!temColis) { b = col.bounds; temColis = true; }
                    else b.Encapsulate(col.bounds);
                }
                if (!temColis || !ZoneSystem.instance.GetGroundHeight(new Vector3(b.center.x, 0f, b.center.z), out float ch)) continue;
                // Pieces whose collider bottom is more than 1 m above the ground under their
                // centre do not cover the ground.
                if (b.min.y > ch + 1f) continue;
                // Cells reach 0.5 past the collider box. For example, min.x 3.2 and max.x 4.7
                // cover i from 2 to 6.
                for (int i = Mathf.FloorToInt(b.min.x - 0.5f); i <= Mathf.CeilToInt(b.max.x + 0.5f); i++)
                    for (int j = Mathf.FloorToInt(b.min.z - 0.5f); j <= Mathf.CeilToInt(b.max.z + 0.5f); j++)
                    {
                        var k = new Vector2Int(i, j);
                        pts.Add(k);
                        // Each cell keeps the lowest bottom plus 0.1 among the pieces that cover
                        // it, and this becomes the terrain ceiling.
                        pisos[k] = pisos.TryGetValue(k, out float e) ? Mathf.Min(e, b.min.y + 0.1f) : b.min.y + 0.1f;
                        menorX = Mathf.Min(menorX, i); maiorX = Mathf.Max(maiorX, i);
                        menorZ = Mathf.Min(menorZ, j); maiorZ = Mathf.Max(maiorZ, j);
                    }
            }
            area = pts.Count == 0 ? new Bounds() : new Bounds(
                new Vector3((menorX + maiorX) / 2f, 0f, (menorZ + maiorZ) / 2f),
                new Vector3(maiorX - menorX + 1f, 1f, maiorZ - menorZ + 1f));
            // The 0.001 nudge keeps an integer coordinate computed as 3.9995 in cell 4.
            return (x, z) => pts.Contains(new Vector2Int(Mathf.FloorToInt(x + 0.001f), Mathf.FloorToInt(z + 0.001f)));
        }

        // Grava em arquivo o que ficou diferente do chão natural (h) e a cor da pintura (p), relativo ao lugar da obra. Devolve quantas anotações.
        // area/dentro restringem a gravação ao onde a obra está, porque a pintura tem alcance maior que a célula do terreno.
        internal static int GravarTerrenoCopia(string arquivo, Func<float, float, bool> dentro, Bounds area,
            Vector3 origem, Quaternion inv, Dictionary<Vector2Int, float> teto = null)
        {
            var linhas = new List<string>();
            int c = 0;
            // The loop walks integer cells across the area, and the predicate keeps only those
            // under the build.
            for (int i = Mathf.FloorToInt(area.min.x); i <= Mathf.CeilToInt(area.max.x); i++)
                for (int j = Mathf.FloorToInt(area.min.z); j <= Mathf.CeilToInt(area.max.z); j++)
                {
                    if (!dentro(i, j)) continue;
                    Vector3 p = new Vector3(i, 0f, j);
                    if (!ZoneSystem.instance.GetGroundHeight(p, out float atual)) continue;
                    if (teto != null && teto.TryGetValue(new Vector2Int(i, j), out float cap))
                        atual = Mathf.Min(atual, cap);
                    Heightmap hm = Heightmap.FindHeightmap(p);
                    float basico;
                    if (hm == null || !AlturaBase(hm, p, out basico)) basico = atual;
                    Vector3 rel = inv * (p - origem);
                    // An h line holds the rotated offset from the origin, the height above the
                    // origin and the difference from the base terrain; the base falls back to the
                    // current height, giving 0.
                    linhas.Add("h|" + F(rel.x) + "|" + F(rel.z) + "|" + F(atual - origem.y) + "|" + F(atual - basico));
                    c++;
                    // Ponto de dentro da célula, não a borda: a pintura cobre além dela.
                    Vector3 pp = new Vector3(i + 0.5f, 0f, j + 0.5f);
                    if (!dentro(pp.x, pp.z)) continue;
                    var v = Vertices(pp, true, false).FirstOrDefault();
                    bool nova = false; Color cor = Color.black;
                    if (v != null)
                    {
                        var m = (bool[])fModPint.GetValue(v.tc);
                        var cols = (Color[])fPintura.GetValue(v.tc);
                        // The colour counts as painted only when the compiler's modified-paint
                        // flag is set for that vertex; otherwise a 0 line with black is still
                        // written.
                        if (m != null && cols != null && v.i < m.Length && m[v.i]) { nova = true; cor = cols[v.i]; }
                    }
                    Vector3 rp = inv * (pp - origem);
                    linhas.Add("p|" + F(rp.x) + "|" + F(rp.z) + "|" + (nova ? "1" : "0") + "|" +
                        F(cor.r) + "|" + F(cor.g) + "|" + F(cor.b) + "|" + F(cor.a));
                }
            // Nothing is written when no height was sampled, and the returned count covers only h
            // lines.
            if (c > 0) GravarAtomico(ArqTerreno(arquivo), linhas);
            return c;
        }
    }
}
