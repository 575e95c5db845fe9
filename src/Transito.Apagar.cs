/*
 * Records a construction at a point into an Estado and later removes the original from the world.
 * Guardando finds the anchor piece near a point and gathers its name, category, bounds, garage
 * link and special pieces. Constructions with sculptures are handed to migration; all others run
 * the trail join through Protegido before Marca registers the state under a new token.
 * ApagarOriginalAntes and Apagando take a recorded state and collect its still-loaded pieces by
 * token. They then ask Gate for permission to dismantle and destroy the pieces in batches of 20
 * per frame. PrepararRestauracao fills a shared cache under key -1, and TirarEResetar chains
 * removal with an optional terrain reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Architect
{
    internal static partial class Transito
    {
            /// <summary>
            /// Steps the wrapped enumerator by hand so an exception from MoveNext is logged and
            /// shown to the player instead of escaping the coroutine. A throw ends the loop the
            /// same way as normal completion, and in both cases Ocupado is set to false before
            /// stopping.
            /// </summary>
            static IEnumerator Protegido(IEnumerator e)
            {
                for (;;)
                {
                    // Starts false so that when MoveNext throws, the catch leaves it false and the
                    // loop ends.
                    bool passo = false;
                    try { passo = e.MoveNext(); }
                    catch (Exception ex) { Plugin.Log.LogError("Mover obra: " + ex); Plugin.Avisar(ex.GetBaseException().Message); passo = false; }
                    if (!passo) { Ocupado = false; yield break; }
                    // Each value the inner enumerator produces is passed on unchanged to whatever
                    // drives this one.
                    yield return e.Current;
                }
            }

            /// <summary>
            /// Takes the first piece within 9 units of c as the anchor, resolves the construction's
            /// project and category, and builds an Estado for it. A construction with any shipalign
            /// piece ends after registering for migration. Every other construction runs the trail
            /// join before Marca stores the state.
            /// </summary>
            static IEnumerator Guardando(Vector3 c, FormaSelecao forma)
            {
                Piece centro = null;
                // Only the first match in Pecas() order is used, not the nearest: with pieces at 3
                // and 8 units, whichever is enumerated first becomes the anchor.
                foreach (Piece p in Pecas())
                    if (Vector3.Distance(p.transform.position, c) < 9f) { centro = p; break; }
                if (centro == null)
                {
                    Plugin.Log.LogInfo("Mover obra: não achei a obra para gravar perto de " + F(c.x) + "," + F(c.z));
                    Plugin.Avisar("Não gravei a obra: ela não está onde estou olhando.");
                    yield break;
                }
                // IdMin later reads this ZNetView, so a piece without one ends the method here,
                // with no message.
                if (centro.GetComponent<ZNetView>() == null) { yield break; }
                Player eu = Player.m_localPlayer;
                ObraSalva.Cenario(centro.m_creator, centro.m_name, eu.GetPlayerName(), out string categoria, out string project);
                // The name falls back from the scenario's project, to ProjetoAtual(), to the
                // literal "Sem nome", so project is never empty after the next line.
                if (string.IsNullOrEmpty(project)) { project = ProjetoAtual() ?? ""; }
                if (string.IsNullOrEmpty(project)) { project = "Sem nome"; }
                // The category fallback depends on the final project name, which is why it comes
                // after the name fallbacks.
                if (string.IsNullOrEmpty(categoria)) { categoria = IconesDeFlag.CategoriaDoLugar(eu.GetFlags(), project); }
                // Gallery photo pieces whose project matches the creator's gallery, and any
                // project starting with GaleriaBotao.Prefixo, get category "_foto". Their project
                // name is extended with the creator and the normalized piece name, with spaces
                // turned into underscores.
                if ((centro.GetComponent<GaleriaBotaoPeca>() != null && project == GaleriaBotao.DaObra(centro.m_creator)) || project.StartsWith(GaleriaBotao.Prefixo)) { categoria = "_foto"; project += "_foto_" + centro.m_creator + "_" + Campo.Norma(centro.m_name).Replace(' ', '_'); }
                categoria = AndarJunto.CategoriaParaAndar(centro.m_creator, project, categoria);
                // flag stays null when the player has no flag under this key.
                eu.GetFlags().TryGetValue(IconesDeFlag.ChaveDaFlag(categoria, project), out string flag);
                // quinas[0] and quinas[2] serve below as opposite corners for area queries, while
                // the stored bounds take the min and max over every corner.
                Vector3[] quinas = ObraSalva.Pontos(centro.transform, forma);
                string arquivo = NomeDoArquivo(project, centro.m_creator, categoria);
                // The hex tick count plus the current agenda size form the token that Carregadas
                // and Esquecer later use to find this construction's pieces.
                string token = "xfer_" + Environment.TickCount.ToString("x") + "_" + agenda.Count;
                int volume = 0;
                int decoracao = 0;
                bool terminada = true;
                // Fills volume, decoracao and terminada through ref. The returned strings are read
                // at indexes 0–2 for Lampada, Caixa and Scriptum, and at 3–4 for Esculturas and
                // Eventos in the sculpture branch.
                string[] v = ValoresDaObra(forma, centro.m_creator, ref volume, ref decoracao, ref terminada);
                // An unfinished construction is refused, and Marca receives a null state for the
                // token.
                if (!terminada)
                {
                    Plugin.Log.LogInfo("Mover obra: obra de " + centro.m_creator + " perto de " + F(c.x) + "," + F(c.z) + " não está terminada no lapiseiro");
                    Plugin.Avisar(Textos.Texto.ObraNaoTerminadaMexer);
                    Marca(token, null);
                    yield break;
                }
                green.LogDaObra.Anotar("movida " + categoria + " " + project, centro.m_creator, quinas.Min(q => q.x), quinas.Min(q => q.z), quinas.Max(q => q.x), quinas.Max(q => q.z), "pelo construtor no mundo");
                // The guild fields stay empty when the player is not a guild member, and Pecas
                // starts at 0.
                Estado estado = new Estado
                {
                    Token = token,
                    Fase = "guardada",
                    Criador = centro.m_creator,
                    GuildId = GuildPlugin.GuildHandler.IsMember() ? GuildPlugin.API.PublicGuildID : "",
                    GuildNome = GuildPlugin.GuildHandler.IsMember() ? GuildPlugin.API.GetInvitedGuildName() : "",
                    GuildPatente = GuildPlugin.GuildHandler.IsMember() ? GuildPlugin.GuildHandler.GetCharacterRank() : "",
                    NomeOriginal = centro.m_name,
                    Obra = project,
                    Categoria = categoria,
                    Flag = flag,
                    Forma = forma,
                    X = c.x,
                    Z = c.z,
                    MinX = quinas.Min(q => q.x),
                    MaxX = quinas.Max(q => q.x),
                    MinZ = quinas.Min(q => q.z),
                    MaxZ = quinas.Max(q => q.z),
                    Pecas = 0,
                    Criada = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                    Arquivo = arquivo,
                    Lampada = v[0],
                    Caixa = v[1],
                    Scriptum = v[2],
                    Volume = volume,
                    Decoracao = decoracao,
                    Prefixo = IdMin(centro.GetComponent<ZNetView>())
                };
                // The currently selected garage save is tried first; the garage tied to the flag
                // is used only if that returns an empty name.
                estado.ArqGaragem = AndarJunto.SalvarGaragemSelecionada();
                if (estado.ArqGaragem.Length == 0) { estado.ArqGaragem = AndarJunto.ArqGaragemDaFlag(estado.Flag); }
                if (estado.ArqGaragem.Length > 0)
                {
                    string arqDaGaragem = Path.Combine(AndarJunto.PastaDasCasas, estado.ArqGaragem);
                    // When the garage file reads, its positions are kept and ArqGaragemLigada
                    // looks for a linked garage relative to the centre, filling DxGaragem and
                    // DzGaragem. Otherwise ArqGaragem is cleared, so the construction is recorded
                    // without a garage.
                    if (File.Exists(arqDaGaragem) && GarageSave.Ler(Serializar.LerArquivo(arqDaGaragem), out Vector3 th, out Vector3 ph))
                    { estado.GaragemThing = th; estado.GaragemPiece = ph; estado.ArqGaragemJunto = AndarJunto.ArqGaragemLigada(new Vector3(estado.X, 0f, estado.Z), EscanearPecas(), out estado.DxGaragem, out estado.DzGaragem); }
                    else { Plugin.Log.LogInfo("Mover obra: garagem " + estado.ArqGaragem + " não foi encontrada nem lida: a obra vai sozinha, vai ter que trazer a garagem no Buscar Casa"); estado.ArqGaragem = ""; }
                }
                // Any shipalign piece inside the corner rectangle sends the construction down the
                // migration path, which ends the method without the trail join.
                List<Piece> escultoras = Architect.Dados.Em(centro.m_creator, quinas[0], quinas[2]).Where(p => p.GetComponent<shipalign>() != null).ToList();
                if (escultoras.Count > 0)
                {
                    System.Text.StringBuilder obj = new System.Text.StringBuilder();
                    foreach (Piece p in escultoras) { Campo.Junta(obj, p.GetComponent<shipalign>().LocalObjToAlign); }
                    List<Piece> nao_escultoras = Architect.Dados.Em(centro.m_creator, quinas[0], quinas[2]).Where(p => p.GetComponent<shipalign>() == null).ToList();
                    Operador.MarcarOperador(nao_escultoras);
                    // Other statues with OBJ data anywhere in the loaded world count only if they
                    // are not this construction's sculptures and lie inside the future terrain.
                    // These, the matching gates and the non-sculpture pieces all get invisible
                    // ownership.
                    List<Piece> outras_estatuas = Architect.Dados.Pecas().Where(p => (p.m_name == "piece_sculpture" || p.m_name == "VH_Dataslate" || p.m_name == "piece_RuneCarvingBound") && TemOBJ(Architect.Dados.DoCampo(p)) && p.GetComponent<shipalign>() == null && !escultoras.Contains(p) && Paisagismo.DentroDoTerreno(p.transform.position, futuro: true)).ToList();
                    List<Piece> portoes = Architect.Dados.Pecas().Where(p => p.name.StartsWith("VH_Modern_Fence_gate") && AndarJunto.DentroDaOriginal(p.transform.position, estado.X, estado.Z, agenda)).ToList();
                    PosseInvisivel.Marcar(nao_escultoras.Concat(outras_estatuas).Concat(portoes));
                    string tag = Estrutura.IdDaObra(eu);
                    if (tag.Length > 0)
                    {
                        // Searches the corner rectangle widened by 80 units on each side. A
                        // structure piece matches only if its anchor tag equals the stable hash of
                        // the flag key plus "/" plus LadoL, XORed with the anchor piece's
                        // m_lastDataRevision.
                        List<Piece> das_estruturas = Architect.Dados.Em(centro.m_creator, new Vector3(quinas[0].x - 80f, 0f, quinas[0].z - 80f), new Vector3(quinas[2].x + 80f, 0f, quinas[2].z + 80f)).Where(p => Estrutura.IdPeca(p.m_name) != Estrutura.Nenhuma && AncoraDaTag(p) == ((IconesDeFlag.ChaveDaFlag(categoria, project) + "/" + forma.LadoL).GetStableHashCode() ^ centro.m_lastDataRevision)).ToList();
                        PosseInvisivel.Marcar(das_estruturas);
                        List<Piece> todas_estruturas = DaCategoria(AndarJunto.PecasDaCategoria(Estrutura.Categoria)).Concat(DaCategoria(AndarJunto.PecasDaCategoria("passal"))).ToList();
                        // The waiting mark joins the tag with the counts of matching and of all
                        // structure pieces, and is skipped while Estrutura.Aplicando is set.
                        if (!Estrutura.Aplicando) { Estrutura.MarcarEsperando(eu, tag + Estrutura.Campo(das_estruturas.Count) + Estrutura.Campo(todas_estruturas.Count)); }
                        PosseInvisivel.Marcar(todas_estruturas);
                    }
                    if (Nomes.TemNome(project)) { PosseInvisivel.MarcarSePerto(Architect.Dados.Pecas().Where(p => p.m_name == "VH_Nameplate" && Paisagismo.DentroDoTerreno(p.transform.position, futuro: true))); }
                    estado.Esculturas = v[3];
                    estado.Eventos = v[4];
                    // All three offsets are 0 only for a single sculpture that EUnica accepts;
                    // otherwise each is 0.1.
                    estado.DxOBJ = estado.DyOBJ = estado.DzOBJ = escultoras.Count == 1 && EUnica(escultoras[0], null) ? 0f : 0.1f;
                    estado.Poco = RodarPoco(centro.transform).rotation.ToRotationVector().y;
                    // The joined alignment text is kept only if Campo.Limpa accepts it with a
                    // limit of 200000; otherwise Escultura is empty.
                    estado.Escultura = Campo.Limpa(obj, 200000) ? Campo.Norma(obj.ToString()) : "";
                    bool preparou = false;
                    // A throw from PrepararMigracao is logged and treated as a failure.
                    try { preparou = shipalign.PrepararMigracao(escultoras); } catch (Exception ex) { Plugin.Log.LogError("Mover obra: migrar uma estátua da obra: " + ex); }
                    // On failure the player is warned and no state is registered under the token.
                    if (!preparou) { Plugin.Avisar("Não gravei a obra: não consegui prender uma das estátuas dela - ninguém sabe o desenho dela sem a estátua."); }
                    else
                    {
                        Marca(token, estado);
                        Plugin.Log.LogInfo("Mover obra: migrando " + project + " com " + escultoras.Count + " estátua(s) de " + centro.m_creator);
                    }
                    yield break;
                }
                // Only the first xmas_present piece is read; Presentes stays -1 when there is
                // none.
                Piece xmas = Architect.Dados.Em(centro.m_creator, quinas[0], quinas[2]).FirstOrDefault(p => p.name.StartsWith("xmas_present"));
                estado.Presentes = xmas != null ? xmas.GetComponent<PrefabMorph>().WaistEquipment : -1;
                List<Piece> seguindo = SelePecasSeguministasQueTiramPecas(EscanearPecas(), centro.m_creator);
                if (seguindo.Count > 0)
                {
                    // Stores the stable hash, in hex, of the smallest follower creator name by
                    // string comparison, so the result does not depend on scan order.
                    estado.Seguindo = seguindo.Min(p => p.GetComponent<Follow>().criador.name).GetStableHashCode().ToString("x");
                    PosseInvisivel.Marcar(seguindo);
                }
                List<Piece> penduradas = Architect.Dados.Em(centro.m_creator, quinas[0], quinas[2]).Where(p => p.GetComponent<bmxsign>() != null).ToList();
                if (penduradas.Count > 0)
                {
                    System.Text.StringBuilder prints = new System.Text.StringBuilder();
                    foreach (Piece p in penduradas) { Campo.Junta(prints, p.GetComponent<bmxsign>().Texto); }
                    List<Piece> pecas_pintadas = Architect.Dados.Em(centro.m_creator, quinas[0], quinas[2]).Where(p => p.GetComponent<bmxsign>() == null).ToList();
                    Operador.MarcarOperador(pecas_pintadas);
                    // Sign text is kept only if Campo.Limpa accepts it with a limit of 300000;
                    // otherwise Prints is empty.
                    estado.Prints = Campo.Limpa(prints, 300000) ? Campo.Norma(prints.ToString()) : "";
                }
                // The trail join is wrapped in Protegido, so an exception inside it is logged and
                // shown instead of propagating.
                yield return Protegido(Senda.JuntarRastro(estado, centro.transform.rotation.ToRotationVector(), eu));
                try
                {
                    // If Marca throws, the player is warned and the token is registered again with
                    // a null state.
                    Marca(token, estado);
                }
                catch (Exception ex) { Plugin.Log.LogError("Mover obra: " + ex); Plugin.Avisar("Não gravei a obra: " + ex.GetBaseException().Message); Marca(token, null); }
            }

        /// <summary>
        /// Parses the data file once per cache, storing the dictionary under key -1 so a later call
        /// with the same cache returns at once. Lines read as "hash|zdo|inv". Lines with fewer than
        /// three fields or a non-integer first field are skipped, and a repeated hash keeps its
        /// last line. For example, "-42|a|b" gives d[-42] with zdo "a" and inv "b". A missing file
        /// still stores an empty dictionary.
        /// </summary>
        internal static IEnumerator PrepararRestauracao(string arquivo, Dictionary<int, object> cache)
        {
            if (cache.ContainsKey(-1)) { yield break; }
            Dictionary<int, Dado> d = new Dictionary<int, Dado>();
            if (File.Exists(Dados(arquivo)))
                foreach (string linha in File.ReadAllLines(Dados(arquivo)))
                {
                    // Yields a frame whenever the budget runs out, spreading a long file over
                    // several frames.
                    if (Orcamento.Acabou()) { yield return null; }
                    string[] f = linha.Split('|');
                    if (f.Length < 3 || !int.TryParse(f[0], out int h)) { continue; }
                    d[h] = new Dado { zdo = f[1], inv = f[2] };
                }
            cache[-1] = d;
        }

        /// <summary>
        /// Removes the standing original before the new copy is built, but only when the saved
        /// state is in phase "guardada". The state file is left in place afterwards.
        /// </summary>
        internal static IEnumerator ApagarOriginalAntes(string arquivo)
        {
            Estado e = File.Exists(ArqEstado(arquivo)) ? LerEstado(ArqEstado(arquivo)) : null;
            if (e == null || e.Fase != "guardada") { yield break; }
            List<Piece> mine = Carregadas(e.Token).Select(g => g.GetComponent<Piece>()).Where(p => p != null && p.GetComponent<ZNetView>() != null && p.GetComponent<ZNetView>().IsValid()).ToList();
            if (mine.Count == 0)
            {
                // With no loaded pieces, the original is declared gone only if the area is ready
                // and the player is within 45 units of the recorded centre. This keeps pieces that
                // are merely unloaded far away from being marked as removed.
                if (ZNetScene.instance.IsAreaReady(new Vector3(e.X, 0f, e.Z)) && Vector3.Distance(Player.m_localPlayer.transform.position, new Vector3(e.X, 0f, e.Z)) < 45f) { MarcarTirada(e.Arquivo); Plugin.Log.LogInfo("Mover obra: a original de " + Path.GetFileNameWithoutExtension(e.Arquivo) + " já não está no mundo"); }
                yield break;
            }
            // Ownership is claimed on every piece, and one frame passes before the permission
            // request.
            foreach (Piece p in mine) { p.GetComponent<ZNetView>().ClaimOwnership(); }
            yield return null;
            FormaSelecao forma = e.Forma;
            // Dispensar and the area override are set only around each Gate call, and finally
            // restores them even if the call throws.
            BancadasDesmonte.Dispensar = true;
            string pedido;
            Dono.UsarArea(forma);
            try { pedido = Gate.PedirDesmonte(new Vector3(e.X, 0f, e.Z), forma.Cerco, mine); }
            finally { Dono.UsarArea(null); BancadasDesmonte.Dispensar = false; }
            // Waits up to 8 real-time seconds for an answer; after the deadline ConsumirDesmonte
            // is called anyway and gives the verdict.
            float aguarda = Time.realtimeSinceStartup + 8f;
            while (!Gate.RespondeuDesmonte(pedido) && Time.realtimeSinceStartup < aguarda) { yield return null; }
            bool pode;
            string por;
            BancadasDesmonte.Dispensar = true;
            Dono.UsarArea(forma);
            try { pode = Gate.ConsumirDesmonte(pedido, new Vector3(e.X, 0f, e.Z), forma.Cerco, mine, out por); }
            finally { Dono.UsarArea(null); BancadasDesmonte.Dispensar = false; }
            if (!pode)
            {
                Plugin.Log.LogInfo("Mover obra: tirar a original antes recusado: " + por);
                Plugin.Avisar("Não deu para tirar a original: " + por);
                yield break;
            }
            int apagadas = 0;
            using (var e2 = mine.GetEnumerator())
            {
                while (e2.MoveNext())
                {
                    Piece p = e2.Current;
                    if (p == null) { continue; }
                    ZNetView zn = p.GetComponent<ZNetView>(); if (zn == null || !zn.IsValid()) { continue; }
                    // Ownership is checked again per piece, since it may have changed during the
                    // waits.
                    if (!zn.IsOwner()) { zn.ClaimOwnership(); }
                    // The container, including any in inactive children, is emptied before the
                    // piece is destroyed.
                    Container ct = p.GetComponentInChildren<Container>(true); if (ct != null && ct.GetInventory() != null) { ct.GetInventory().RemoveAll(); }
                    ZNetScene.instance.Destroy(p.gameObject);
                    apagadas++;
                    // Yields one frame every 20 pieces: 45 pieces yield after the 20th and the
                    // 40th.
                    if (apagadas % 20 == 0) { yield return null; }
                }
            }
            Esquecer(e.Token);
            int arv = ApagarNatureza(e.Arquivo);
            MarcarTirada(e.Arquivo);
            Plugin.Log.LogInfo("Mover obra: original de " + Path.GetFileNameWithoutExtension(e.Arquivo) + " tirada antes de montar (" + apagadas + " peças, " + arv + " árvores/pedras); o registro continua guardado");
            // A one-second pause before the caller resumes.
            yield return new WaitForSeconds(1f);
        }

        internal static IEnumerator TirarEResetar(string arquivo, float raio)
        {
            // Runs ApagarOriginalAntes to completion as a coroutine on Plugin.Instancia before
            // checking whether the original still stands.
            yield return Plugin.Instancia.StartCoroutine(ApagarOriginalAntes(arquivo));
            if (!Transito.OriginalDePe(arquivo))
            {
                Estado e = File.Exists(ArqEstado(arquivo)) ? LerEstado(ArqEstado(arquivo)) : null;
                // The terrain is reset only with a readable state, a positive radius and an admin,
                // and ResetarTerreno receives the destination points from LerDestino.
                if (e != null && raio > 0f && Dono.Admin)
                {
                    int v = ResetarTerreno(e.X, e.Z, raio, LerDestino(arquivo));
                    Plugin.Log.LogInfo("Agenda de obra: terreno de " + Path.GetFileNameWithoutExtension(arquivo) + " de volta ao do mundo num raio de " + F(raio) + " m (" + v + " pontos)");
                }
            }
        }

        static IEnumerator Apagando(Estado e)
        {
            // Unlike ApagarOriginalAntes, this ends the record with Encerrar once everything is
            // gone, and saves the remaining count after a partial pass.
            yield return new WaitForSeconds(2f);
            List<Piece> antigas = Carregadas(e.Token).Select(g => g.GetComponent<Piece>()).Where(p => p != null && p.GetComponent<ZNetView>() != null && p.GetComponent<ZNetView>().IsValid()).ToList();
            if (antigas.Count == 0)
            {
                // If the area is not loaded yet, nothing changes and the record stays for a later
                // attempt.
                if (!ZNetScene.instance.IsAreaReady(new Vector3(e.X, 0f, e.Z))) { yield break; }
                ApagarNatureza(e.Arquivo);
                Encerrar(e);
                Plugin.Log.LogInfo("Mover obra: a original de " + Path.GetFileNameWithoutExtension(e.Arquivo) + " já não está no mundo");
                yield break;
            }
            foreach (Piece p in antigas) { p.GetComponent<ZNetView>().ClaimOwnership(); }
            yield return null;
            FormaSelecao forma = e.Forma;
            BancadasDesmonte.Dispensar = true;
            string pedido;
            Dono.UsarArea(forma);
            try { pedido = Gate.PedirDesmonte(new Vector3(e.X, 0f, e.Z), forma.Cerco, antigas); }
            finally { Dono.UsarArea(null); BancadasDesmonte.Dispensar = false; }
            float aguarda = Time.realtimeSinceStartup + 8f;
            while (!Gate.RespondeuDesmonte(pedido) && Time.realtimeSinceStartup < aguarda) { yield return null; }
            bool pode;
            string por;
            BancadasDesmonte.Dispensar = true;
            Dono.UsarArea(forma);
            try { pode = Gate.ConsumirDesmonte(pedido, new Vector3(e.X, 0f, e.Z), forma.Cerco, antigas, out por); }
            finally { Dono.UsarArea(null); BancadasDesmonte.Dispensar = false; }
            if (!pode)
            {
                Plugin.Log.LogInfo("Mover obra: apagar a original recusado: " + por);
                // A refusal moves proxima 60 unscaled seconds ahead and leaves the record
                // unchanged.
                proxima = Time.unscaledTime + 60f;
                yield break;
            }
            int apagadas = 0;
            using (var e2 = antigas.GetEnumerator())
            {
                while (e2.MoveNext())
                {
                    Piece p = e2.Current;
                    if (p == null) { continue; }
                    ZNetView zn = p.GetComponent<ZNetView>();
                    if (zn == null || !zn.IsValid()) { continue; }
                    if (!zn.IsOwner()) { zn.ClaimOwnership(); }
                    Container ct = p.GetComponentInChildren<Container>(true);
                    if (ct != null && ct.GetInventory() != null) { ct.GetInventory().RemoveAll(); }
                    ZNetScene.instance.Destroy(p.gameObject);
                    apagadas++;
                    if (apagadas % 20 == 0) { yield return null; }
                }
            }
            Esquecer(e.Token);
            int natureza = ApagarNatureza(e.Arquivo);
            if (natureza > 0) { Plugin.Log.LogInfo("Mover obra: " + natureza + " árvores/pedras da original apagadas"); }
            // The terrain reset uses the stored ResetX, ResetZ and ResetRaio rather than the
            // recorded centre.
            if (e.ResetRaio > 0f)
            {
                HashSet<Vector2Int> destino = LerDestino(e.Arquivo);
                int pintados = ResetarTerreno(e.ResetX, e.ResetZ, e.ResetRaio, destino);
                Plugin.Log.LogInfo("Mover obra: terreno da original de volta ao do mundo num raio de " + F(e.ResetRaio) + " m (" + pintados + " pontos" + (destino.Count > 0 ? ", " + destino.Count + " do lugar novo mantidos" : "") + ")");
            }
            Plugin.Log.LogInfo("Mover obra: " + apagadas + " peças da original de " + Path.GetFileNameWithoutExtension(e.Arquivo) + " apagadas" + (apagadas < e.Pecas ? " (" + (e.Pecas - apagadas) + " não estavam carregadas)" : ""));
            // With Pecas 120 and 80 destroyed, Pecas becomes 40 and is saved with GravarEstado;
            // 120 or more destroyed ends the record.
            if (apagadas >= e.Pecas) { Encerrar(e); }
            else { e.Pecas -= apagadas; GravarEstado(e); }
        }
    }
}
