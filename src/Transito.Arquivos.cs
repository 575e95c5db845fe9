/*
 * Keeps the on-disk state for moving a built structure, and checks and writes the terrain around
 * it. A move is a set of sibling files that share the blueprint path and differ only by extension
 * (.dados, .estado, .tirada, .lugares), kept in one folder per loaded world. LerEstado and
 * GravarEstado read and write the versioned state, while Listar and Estados scan the folder.
 * Pieces carrying a move token are tracked in the shared sumidas and protegidas sets: Sumir adds
 * them, Voltar restores them, Esquecer only drops protection, and Varrer re-adds marked pieces
 * once per second. Guardar validates a selection and asks for confirmation; Comecar and Iniciar
 * then start the saving coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
    // Mover uma construção inteira de lugar, preservando os deltas de terreno
    internal static partial class Transito
    {
        // Ajusta a altura da âncora para que os deltas gravados caibam no limite do chão
        internal static bool AlturaNoLimiteGravado(string arquivo, Vector3 ancora, float giro, out float ajustada)
        {
            // Only the anchor's y may change; x and z stay fixed because they decide which vertex
            // each recorded offset lands on.
            float atual = ancora.y;
            ajustada = atual;
            // Each usable line narrows this band: the anchor must stay within 8 units of both the
            // current ground and the origin once the recorded delta is taken away.
            float teto = float.MaxValue;
            float piso = float.MinValue;
            int lidos = 0;
            Quaternion rot = Quaternion.Euler(0f, giro, 0f);
            try
            {
                foreach (string l in File.ReadAllLines(ArqTerreno(arquivo)))
                {
                    // Lines are either "x|z|delta" or carry a leading tag; with a tag, only "h"
                    // lines are read, so "h|1|2|0.5" gives o = 1 and a two-field line is skipped.
                    string[] t = l.Split('|');
                    int o = t.Length == 3 ? 0 : 1;
                    if (t.Length < o + 3)
                    {
                        continue;
                    }
                    if (o == 1 && t[0] != "h")
                    {
                        continue;
                    }
                    // The recorded x/z offset is rotated by giro about the vertical axis and added
                    // to the anchor; height plays no part because only the vertex column matters.
                    Vector3 p = ancora + rot * new Vector3(float.Parse(t[o], C), 0f, float.Parse(t[o + 1], C));
                    Vector2Int v = new Vector2Int(RegraTerraplenagem.Vertice(p.x), RegraTerraplenagem.Vertice(p.z));
                    float delta = float.Parse(t[o + 2], C);
                    float chao, alturaChao, origem;
                    // Vertices whose ground or origin can't be read are skipped and don't count in
                    // lidos.
                    if (!LerChao(v, out chao, out alturaChao) || !LerOrigemChao(v, chao, out origem))
                    {
                        continue;
                    }
                    lidos++;
                    // Example: alturaChao 10, origem 11, delta 3 gives a ceiling of 10-3+8 = 15
                    // and a floor of 11-3-8 = 0, so this vertex accepts anchors from 0 to 15.
                    teto = Mathf.Min(teto, Mathf.Min(alturaChao, origem) - delta + 8f);
                    piso = Mathf.Max(piso, Mathf.Max(alturaChao, origem) - delta - 8f);
                }
            }
            catch (Exception err)
            {
                // Any read or parse failure aborts the whole check with false and leaves ajustada
                // at the original height.
                Plugin.Log.LogWarning("Limite do chão gravado: " + err.Message);
                return false;
            }
            // With no usable vertex, or with bands that don't overlap, no single anchor height
            // fits, so nothing is adjusted.
            if (lidos == 0 || piso > teto)
            {
                return false;
            }
            if (atual > teto)
            {
                // Rounds down to hundredths after a 0.01 margin so the result lands strictly below
                // the ceiling: teto 12.347 gives 12.337, then 1233.7, floored to 12.33.
                ajustada = (float)Math.Floor((teto - 0.01f) * 100f) / 100f;
            }
            else if (atual < piso)
            {
                // Mirror of the ceiling case: piso 4.321 gives 4.331, then 433.1, raised to 4.34.
                ajustada = (float)Math.Ceiling((piso + 0.01f) * 100f) / 100f;
            }
            // True only when the height moved; a height already inside the band returns false even
            // though ajustada is valid.
            return ajustada != atual;
        }

        /// <summary>
        /// Drives PlanejarChaoEmPartes through TrabalhoObra.Terminar and returns the plan its
        /// callback delivered, or null if the callback had not run by the time Terminar returned.
        /// </summary>
        internal static PlanoChao PlanejarChao(string arquivo, Vector3 ancora, float giro, bool nivelar)
        {
            PlanoChao resultado = null;
            TrabalhoObra.Terminar(PlanejarChaoEmPartes(arquivo, ancora, giro, nivelar, (PlanoChao pronto) => resultado = pronto));
            return resultado;
        }

        /// <summary>
        /// Same pattern as PlanejarChao, with the hoe tool passed on to CriarPlanoChaoEmPartes.
        /// </summary>
        static PlanoChao CriarPlanoChao(string arquivo, Vector3 ancora, float giro, bool nivelar, CustoEnxada.Ferramenta enxada)
        {
            PlanoChao resultado = null;
            TrabalhoObra.Terminar(CriarPlanoChaoEmPartes(arquivo, ancora, giro, nivelar, enxada, (PlanoChao pronto) => resultado = pronto));
            return resultado;
        }

        /// <summary>
        /// Runs AcertarGiradaEmPartes through TrabalhoObra.Terminar; nothing is returned to the
        /// caller.
        /// </summary>
        internal static void AcertarGirada(Dictionary<Vector2Int, float> alvos, Vector3 ancora, float giro, bool registrar)
        {
            IEnumerator partes = AcertarGiradaEmPartes(alvos, ancora, giro, registrar);
            TrabalhoObra.Terminar(partes);
        }

        /// <summary>
        /// Runs TirarRampaEmPartes through TrabalhoObra.Terminar with the six maps passed
        /// unchanged.
        /// </summary>
        static void TirarRampa(Dictionary<Vector2Int, float> rampa, Dictionary<Vector2Int, float> alvos, Dictionary<Vector2Int, float> antes, Dictionary<Vector2Int, float> naturais, Dictionary<Vector2Int, float> distancias, Dictionary<Vector2Int, float> fixos)
        {
            IEnumerator partes = TirarRampaEmPartes(rampa, alvos, antes, naturais, distancias, fixos);
            TrabalhoObra.Terminar(partes);
        }

        /// <summary>
        /// Protected areas are queried around the midpoint of the targets' bounding box, with the
        /// radius reaching the farthest target: keys spanning x 0..10 and z 0..4 give centre (5,2),
        /// and corner (0,0) gives a radius of about 5.39.
        /// </summary>
        static List<Vector3> AreasDoPlano(PlanoChao plano)
        {
            if (plano.Alvos.Count == 0)
            {
                return new List<Vector3>();
            }
            float x = (plano.Alvos.Keys.Min((Vector2Int k) => k.x) + plano.Alvos.Keys.Max((Vector2Int k) => k.x)) * 0.5f;
            float z = (plano.Alvos.Keys.Min((Vector2Int k) => k.y) + plano.Alvos.Keys.Max((Vector2Int k) => k.y)) * 0.5f;
            float raio = plano.Alvos.Keys.Max((Vector2Int k) => new Vector2(k.x - x, k.y - z).magnitude);
            return AreaProtegida.Areas(new Vector3(x, 0f, z), raio);
        }

        /// <summary>
        /// Drives PlanejarAlvosEmPartes to the end and returns the plan from its callback, or null
        /// if none arrived.
        /// </summary>
        static PlanoChao PlanejarAlvos(Dictionary<Vector2Int, float> alvos, Dictionary<Vector2Int, float> limites, CustoEnxada.Ferramenta enxada, bool chaoGravado = false)
        {
            PlanoChao resultado = null;
            TrabalhoObra.Terminar(PlanejarAlvosEmPartes(alvos, limites, enxada, chaoGravado, (PlanoChao pronto) => resultado = pronto));
            return resultado;
        }

        static void ValidarProtecao(PlanoChao plano)
        {
            IEnumerator partes = ValidarProtecaoEmPartes(plano);
            TrabalhoObra.Terminar(partes);
        }

        /// <summary>
        /// Stays false unless ConferirChaoEmPartes reports true through its callback.
        /// </summary>
        internal static bool ConferirChao(PlanoChao plano)
        {
            bool resultado = false;
            IEnumerator partes = ConferirChaoEmPartes(plano, (bool r) => resultado = r);
            TrabalhoObra.Terminar(partes);
            return resultado;
        }

        // Grava os deltas do plano; qualquer falha devolve os vértices ao que eram
        internal static void AplicarChao(PlanoChao plano)
        {
            Rastro.Marca("aplicar: inicio");
            // The plan is rechecked right before writing, so terrain that changed since planning
            // stops the apply before any vertex is touched.
            if (!ConferirChao(plano))
            {
                throw new InvalidOperationException("Terreno mudou, está indisponível ou excede os limites do heightmap.");
            }
            // anteriores holds each vertex's previous flag, level and smoothing in write order,
            // and tocados holds the terrain components to save; the rollback below uses both.
            List<EstadoChao> anteriores = new List<EstadoChao>();
            HashSet<TerrainComp> tocados = new HashSet<TerrainComp>();
            try
            {
                foreach (KeyValuePair<Vector2Int, float> alvo in plano.Alvos)
                {
                    // Targets whose height the plan doesn't change are skipped, so their vertices
                    // keep their current deltas.
                    if (!plano.Muda(alvo.Key))
                    {
                        continue;
                    }
                    Vector3 pos = new Vector3(alvo.Key.x, 0f, alvo.Key.y);
                    foreach (Vertice v in Vertices(pos, false, false))
                    {
                        // The modified flag, level delta and smoothing delta arrays are private
                        // fields read by reflection; writes go straight into those arrays at index
                        // v.i.
                        bool[] mod = (bool[])fModAlt.GetValue(v.tc);
                        float[] nivel = (float[])fNivel.GetValue(v.tc);
                        float[] suave = (float[])fSuave.GetValue(v.tc);
                        float natural;
                        // A vertex without a natural height, or whose target is outside the
                        // heightmap limit relative to it, throws; the catch below then undoes the
                        // vertices already written.
                        if (!AlturaBase(v.hm, pos, out natural) || !RegraTerraplenagem.DentroDoLimite(alvo.Value, natural))
                        {
                            throw new Exception("Altura natural indisponível ou limite do heightmap excedido.");
                        }
                        float origem, novoNivel, novoSuave;
                        // DeltasFinais turns natural height, current origin, target and the plan's
                        // post-change base into the new level and smoothing deltas; failing to
                        // read the origin or to compute them also ends in the rollback.
                        if (!LerOrigemComp(v, pos, out origem) || !DeltasFinais(natural, origem, alvo.Value, plano.BaseDepois[alvo.Key], out novoNivel, out novoSuave))
                        {
                            throw new InvalidOperationException("Os deltas de terreno não podem ser gravados com segurança.");
                        }
                        // Old values are stored before the three writes, so a throw on a later
                        // vertex still restores this one.
                        anteriores.Add(new EstadoChao { V = v, Mod = mod[v.i], Nivel = nivel[v.i], Suave = suave[v.i] });
                        nivel[v.i] = novoNivel;
                        suave[v.i] = novoSuave;
                        mod[v.i] = true;
                        tocados.Add(v.tc);
                    }
                }
                // Saving sits inside the try, so a failed save also triggers the rollback.
                Salvar(tocados);
            }
            catch (Exception err)
            {
                // Recorded values are written back in the order they were taken.
                foreach (EstadoChao s in anteriores)
                {
                    ((bool[])fModAlt.GetValue(s.V.tc))[s.V.i] = s.Mod;
                    ((float[])fNivel.GetValue(s.V.tc))[s.V.i] = s.Nivel;
                    ((float[])fSuave.GetValue(s.V.tc))[s.V.i] = s.Suave;
                }
                try
                {
                    // The restored values are saved as well; if that save also fails, both errors
                    // are thrown together, otherwise the original exception is rethrown unchanged.
                    Salvar(tocados);
                }
                catch (Exception err2)
                {
                    throw new AggregateException("Falha ao salvar e ao persistir a restauração do terreno.", new Exception[] { err, err2 });
                }
                throw;
            }
            try
            {
                // Grass is reset only after the terrain write succeeded, around the average of the
                // target keys with two extra units of radius; a failure here only logs, since the
                // terrain change already stands.
                if (ClutterSystem.instance != null && plano.Alvos.Count > 0)
                {
                    float x = (float)plano.Alvos.Keys.Average((Vector2Int k) => k.x);
                    float z = (float)plano.Alvos.Keys.Average((Vector2Int k) => k.y);
                    float raio = plano.Alvos.Keys.Max((Vector2Int k) => new Vector2(k.x - x, k.y - z).magnitude);
                    ClutterSystem.instance.ResetGrass(new Vector3(x, 0f, z), raio + 2f);
                }
            }
            catch (Exception err)
            {
                Plugin.Log.LogWarning("Terreno preparado, mas não foi possível atualizar a grama: " + err.Message);
            }
        }

        // Essa pasta pertence ao mundo carregado: outro mundo não deve ver nem agir sobre a mudança criada aqui
        internal static string Pasta
        {
            // The path is state folder, then "transito", then the world id; Eh below checks only
            // the "transito" prefix, not the world part.
            get { return Path.Combine(Path.Combine(Planta.PastaEstado, "transito"), Rede.IdMundo()); }
        }

        /// <summary>
        /// The prefix match is case-insensitive and ignores the world subfolder, so a file from any
        /// world's move folder counts.
        /// </summary>
        internal static bool Eh(string arquivo)
        {
            // Uma lista salva fora da mudança, com outro nome, não participa da retomada
            return !string.IsNullOrEmpty(arquivo) && arquivo.StartsWith(Path.Combine(Planta.PastaEstado, "transito"), StringComparison.OrdinalIgnoreCase);
        }

        static string F(float f)
        {
            // "R" with culture C writes a round-trip form, so the state file reads back the exact
            // float that was written.
            return f.ToString("R", C);
        }

        /// <summary>
        /// Every companion file sits beside the blueprint under the same name; only the extension
        /// changes.
        /// </summary>
        static string Dados(string arquivo)
        {
            return Path.ChangeExtension(arquivo, ".dados");
        }

        static string ArqEstado(string arquivo)
        {
            return Path.ChangeExtension(arquivo, ".estado");
        }

        static string ArqTirada(string arquivo)
        {
            return Path.ChangeExtension(arquivo, ".tirada");
        }

        // Originais tiradas não contam como obras aqui (viram terreno)
        internal static bool OriginalTirada(string arquivo)
        {
            // Only the marker's existence counts; the timestamp MarcarTirada writes into it is
            // never read here.
            return File.Exists(ArqTirada(arquivo));
        }

        // A guardada cai sobre a original? Nesse caso selecioná-la sem Shift é enganar
        internal static bool CaiSobreOriginal(string arquivo, IEnumerable<Vector3> pontos)
        {
            // A missing or unreadable state, any phase other than "guardada", or null points all
            // give false.
            Estado e = File.Exists(ArqEstado(arquivo)) ? LerEstado(ArqEstado(arquivo)) : null;
            if (e == null || e.Fase != "guardada" || pontos == null)
            {
                return false;
            }
            FormaSelecao forma = e.Forma;
            // True as soon as any one point lies inside the saved selection shape.
            return pontos.Any((Vector3 p) => forma.Contem(p.x, p.z));
        }

        static void MarcarTirada(string arquivo)
        {
            try
            {
                // The marker holds local time in round-trip format; a failed write only logs, so
                // the original still counts as a build afterwards.
                File.WriteAllText(ArqTirada(arquivo), DateTime.Now.ToString("o", C));
            }
            catch (Exception err)
            {
                Plugin.Log.LogWarning("Trânsito: " + err.Message);
            }
        }

        static string ArqLugares(string arquivo)
        {
            return Path.ChangeExtension(arquivo, ".lugares");
        }

        internal static List<string> Listar()
        {
            try
            {
                // With no loaded world or no folder the result is an empty list, not an error.
                if (ZNet.World == null || !Directory.Exists(Pasta))
                {
                    return new List<string>();
                }
                // A move is listed only if its .dados file exists and its state reads back with
                // phase "guardada" or "montando"; results are ordered by path.
                return Directory.GetFiles(Pasta, "*.blueprint")
                    .Where((string a) => File.Exists(Dados(a)))
                    .Where((string a) =>
                {
                    Estado e = LerEstado(ArqEstado(a));
                    return e != null && (e.Fase == "guardada" || e.Fase == "montando");
                })
                    .OrderBy((string a) => a)
                    .ToList();
            }
            catch (Exception err)
            {
                // Any failure while scanning is logged and yields an empty list.
                Plugin.Log.LogWarning("Trânsito: " + err.Message);
                return new List<string>();
            }
        }

        // O grade de escolha do reset estar mostrado prende o mouse e a câmera
        // Peça destruída à força, troca de cena ou desconexão: as duas coisas precisam soltar o clique na hora
        internal static void CancelarPelaBancada(Piece p)
        {
            // A null piece cancels unconditionally; a non-null piece cancels only when it is the
            // bench whose choice is open.
            if (p != null && p != mesaDaEscolha)
            {
                return;
            }
            // NomeDaMudanca carries the version it was created with, so bumping it here lets a
            // pending name request be told apart from the current choice.
            versaoEscolha++;
            escolhendoReset = false;
            Anel.Esconder();
            // The text box is hidden only when a bench choice was open, so unrelated text input
            // stays on screen.
            if (mesaDaEscolha != null && TextInput.instance != null && TextInput.IsVisible())
            {
                TextInput.instance.Hide();
            }
            mesaDaEscolha = null;
        }

        internal static bool Origem(string arquivo, out float x, out float z, out float raio)
        {
            // All outputs are zeroed first, so a false return still leaves defined values.
            x = z = raio = 0f;
            Estado e = File.Exists(ArqEstado(arquivo)) ? LerEstado(ArqEstado(arquivo)) : null;
            if (e == null)
            {
                return false;
            }
            // x and z come from the selection's position, while raio is the reset radius; a state
            // line without reset fields yields 0 here.
            x = e.X;
            z = e.Z;
            raio = e.ResetRaio;
            return true;
        }

        static Dictionary<int, Dado> LerDados(string arquivo)
        {
            // Lines are "number|zdo|inventory"; short lines and non-numeric numbers are skipped, a
            // repeated number keeps its last line, and extra fields are ignored. A missing file
            // gives an empty map.
            Dictionary<int, Dado> m = new Dictionary<int, Dado>();
            if (!File.Exists(Dados(arquivo)))
            {
                return m;
            }
            foreach (string l in File.ReadAllLines(Dados(arquivo)))
            {
                string[] t = l.Split('|');
                if (t.Length < 3)
                {
                    continue;
                }
                int nr;
                if (!int.TryParse(t[0], out nr))
                {
                    continue;
                }
                m[nr] = new Dado { zdo = t[1], inv = t[2] };
            }
            return m;
        }

        static Estado LerEstado(string arqEstado)
        {
            try
            {
                // Layout: "v1", token, phase, then one pipe-separated line of numbers in the order
                // GravarEstado writes them.
                string[] L = File.ReadAllLines(arqEstado);
                if (L.Length < 4 || L[0] != "v1")
                {
                    return null;
                }
                // The three reset values are read only when the line has at least 11 fields and
                // stay 0 otherwise; fewer than 8 fields throws and ends in the catch, returning
                // null.
                string[] t = L[3].Split('|');
                return new Estado
                {
                    Arquivo = Path.ChangeExtension(arqEstado, ".blueprint"),
                    Token = L[1],
                    Fase = L[2],
                    X = float.Parse(t[0], C),
                    Z = float.Parse(t[1], C),
                    Lx = float.Parse(t[2], C),
                    Lz = float.Parse(t[3], C),
                    Pecas = int.Parse(t[4], C),
                    Ret = t[5] == "1",
                    Raio = float.Parse(t[6], C),
                    Angulo = float.Parse(t[7], C),
                    ResetX = t.Length > 10 ? float.Parse(t[8], C) : 0f,
                    ResetZ = t.Length > 10 ? float.Parse(t[9], C) : 0f,
                    ResetRaio = t.Length > 10 ? float.Parse(t[10], C) : 0f
                };
            }
            catch (Exception err)
            {
                // Any read or parse error is logged with the path and treated as no state.
                Plugin.Log.LogWarning("Trânsito: " + arqEstado + ": " + err.Message);
                return null;
            }
        }

        static void GravarEstado(Estado e)
        {
            // All eleven fields are written every time, so a state saved here always reads back
            // with its reset values.
            GravarAtomico(ArqEstado(e.Arquivo), new[] { "v1", e.Token, e.Fase,
                string.Join("|", F(e.X), F(e.Z), F(e.Lx), F(e.Lz), e.Pecas.ToString(C), e.Ret ? "1" : "0", F(e.Raio), F(e.Angulo), F(e.ResetX), F(e.ResetZ), F(e.ResetRaio)) });
        }

        static List<Estado> Estados()
        {
            // Collects every readable state in the current world's folder; unreadable files are
            // dropped, and a scan error logs and keeps whatever was already gathered.
            List<Estado> lista = new List<Estado>();
            try
            {
                if (ZNet.World != null && Directory.Exists(Pasta))
                {
                    foreach (string a in Directory.GetFiles(Pasta, "*.estado"))
                    {
                        Estado e = LerEstado(a);
                        if (e != null)
                        {
                            lista.Add(e);
                        }
                    }
                }
            }
            catch (Exception err)
            {
                Plugin.Log.LogWarning("Trânsito: " + err.Message);
            }
            return lista;
        }

        // Grava num temporário e troca só depois: nunca sobra um arquivo meio escrito
        static void GravarAtomico(string arquivo, IEnumerable<string> linhas)
        {
            string[] l = linhas.ToArray();
            // An empty list gives empty content; otherwise every line, the last one included, ends
            // with a newline.
            string conteudo = l.Length == 0 ? "" : string.Join(Environment.NewLine, l) + Environment.NewLine;
            string b = arquivo + ".bak";
            // A leftover .bak is removed only when the target exists too, so a backup whose target
            // is gone is left for RegraAcoesArquivo.Gravar.
            if (File.Exists(arquivo) && File.Exists(b))
            {
                File.Delete(b);
            }
            RegraAcoesArquivo.Gravar(arquivo, conteudo, b);
        }

        static void Arquivar(string a)
        {
            try
            {
                if (File.Exists(a))
                {
                    // Finished files are renamed with a local timestamp suffix instead of being
                    // deleted; a failed rename, such as a name already taken in the same second,
                    // only logs.
                    File.Move(a, a + ".concluida-" + DateTime.Now.ToString("yyyyMMddHHmmss", C));
                }
            }
            catch (Exception err)
            {
                Plugin.Log.LogWarning("Trânsito: " + err.Message);
            }
        }

        static byte[] Bytes(Inventory iv)
        {
            // Serialises the inventory through the game's ZPackage and returns its raw bytes.
            ZPackage z = new ZPackage();
            iv.Save(z);
            return z.GetArray();
        }

        internal static string MarcaDe(ZDO z)
        {
            // A null ZDO and a ZDO without the mark both give "", which callers treat as unmarked.
            return z == null ? "" : z.GetString(Marca, "");
        }

        internal static bool Protegida(GameObject go)
        {
            // The Count check skips the hash lookup while nothing is protected.
            return go != null && protegidas.Count > 0 && protegidas.Contains(go);
        }

        // Peça marcada para a mudança: fica protegida até a operação terminar
        internal static void Sumir(GameObject go, string token)
        {
            if (go == null || string.IsNullOrEmpty(token))
            {
                return;
            }
            HashSet<GameObject> g;
            if (!sumidas.TryGetValue(token, out g))
            {
                // Pieces are grouped per token so Voltar and Esquecer can release one move without
                // touching another.
                sumidas[token] = g = new HashSet<GameObject>();
            }
            g.Add(go);
            protegidas.Add(go);
            // Only pieces with a Container anywhere below them, inactive children included, are
            // deactivated; other marked pieces stay visible but protected.
            if (go.activeSelf && go.GetComponentInChildren<Container>(true) != null)
            {
                go.SetActive(false);
            }
        }

        static void Voltar(string token)
        {
            HashSet<GameObject> g;
            if (!sumidas.TryGetValue(token, out g))
            {
                return;
            }
            // Destroyed objects are skipped; each live one loses protection and is reactivated,
            // then the token's group is dropped.
            foreach (GameObject o in g)
            {
                if (o == null)
                {
                    continue;
                }
                protegidas.Remove(o);
                if (!o.activeSelf)
                {
                    o.SetActive(true);
                }
            }
            sumidas.Remove(token);
        }

        // A operação acabou: as peças deixam de ser protegidas
        static void Esquecer(string token)
        {
            HashSet<GameObject> g;
            if (sumidas.TryGetValue(token, out g))
            {
                // Unlike Voltar, nothing is reactivated here, so hidden containers stay hidden.
                foreach (GameObject o in g)
                {
                    protegidas.Remove(o);
                }
            }
            sumidas.Remove(token);
        }

        static List<GameObject> Carregadas(string token)
        {
            HashSet<GameObject> g;
            if (!sumidas.TryGetValue(token, out g))
            {
                return new List<GameObject>();
            }
            // Destroyed entries are pruned from the stored set before a copy is returned.
            g.RemoveWhere((GameObject o) => o == null);
            return g.ToList();
        }

        // A cada segundo, peças carregadas com a marca de mudança voltam a ser protegidas
        static void Varrer()
        {
            // Throttling uses unscaled time, so the sweep keeps its one-second rhythm while game
            // time is paused or scaled.
            if (Time.unscaledTime < varrida)
            {
                return;
            }
            varrida = Time.unscaledTime + 1f;
            // The game's list of all pieces is private and read by reflection; if it is missing or
            // of another type, the sweep does nothing.
            object lista = AccessTools.Field(typeof(Piece), "s_allPieces").GetValue(null);
            List<Piece> todas = lista as List<Piece>;
            if (todas == null)
            {
                return;
            }
            // A copy is iterated in case the live list changes while pieces are handled.
            foreach (Piece p in todas.ToList())
            {
                // Inactive, already protected or unnetworked pieces are skipped; marked ones go
                // through Sumir, which hides their containers again.
                if (p == null || !p.gameObject.activeSelf || protegidas.Contains(p.gameObject))
                {
                    continue;
                }
                ZNetView z = p.GetComponent<ZNetView>();
                if (z == null || !z.IsValid())
                {
                    continue;
                }
                string tk = MarcaDe(z.GetZDO());
                if (tk != "")
                {
                    Sumir(p.gameObject, tk);
                }
            }
        }

        // Casco e carga ficam no lugar
        static bool Dentro(Piece p, FormaSelecao forma)
        {
            // Only x and z are tested against the shape, so height never excludes a piece.
            return p != null
                && p.IsPlacedByPlayer()
                && p.GetComponentInParent<Rigidbody>() == null  // Bote, carro ou peça presa no animado
                && p.GetComponent<Ship>() == null
                && p.GetComponent<Vagon>() == null
                && forma.Contem(p.transform.position.x, p.transform.position.z);
        }

        static bool Pode(Piece p)
        {
            // A piece may move only if it isn't the bench, can be removed, Dono.Remover allows it,
            // and it has a valid network view.
            if (BancadaObra.Eh(p) || !p.m_canBeRemoved || !Dono.Remover(p))
            {
                return false;
            }
            ZNetView z = p.GetComponent<ZNetView>();
            return z != null && z.IsValid();
        }

        // "Presas" são as peças do jogador nessa forma que nenhum de nós remove, reportadas no aviso de conflito
        static bool Separar(Vector3 c, FormaSelecao forma, out List<Piece> pecas, out List<Piece> presas)
        {
            List<Piece> todas = new List<Piece>();
            // A float.MaxValue radius gathers every piece the game lists; the shape test comes
            // later.
            Piece.GetAllPiecesInRadius(new Vector3(c.x, 0, c.z), float.MaxValue, todas);
            HashSet<string> tokensGuardados = new HashSet<string>(Estados().Select((Estado e) => e.Token));
            int misturadas = 0;
            // Protected pieces inside the shape, not yet collected, whose mark belongs to no move
            // still on disk are treated as ordinary pieces; marks of listed moves are left alone.
            foreach (GameObject g in protegidas.ToList())
            {
                if (g == null || !forma.Contem(g.transform.position.x, g.transform.position.z))
                {
                    continue;
                }
                Piece p = g.GetComponent<Piece>();
                ZNetView z = g.GetComponent<ZNetView>();
                if (p == null || z == null || !z.IsValid() || todas.Contains(p))
                {
                    continue;
                }
                string tk = MarcaDe(z.GetZDO());
                if (tk == "" || tokensGuardados.Contains(tk))
                {
                    continue;
                }
                todas.Add(p);
                misturadas++;
            }
            if (misturadas > 0)
            {
                Plugin.Log.LogInfo("Mover obra: " + misturadas + " peça(s) com marca de mudança antiga entram como peças normais");
            }
            // Ownership checks are scoped to this shape while the filters run; the finally clears
            // the scope even if a filter throws.
            Dono.UsarArea(forma);
            try
            {
                // Benches and material stacks are dropped before the split, so they are neither
                // moved nor reported as stuck.
                List<Piece> dele = todas.Where((Piece p) => Dentro(p, forma) && !BancadaObra.Eh(p) && !PilhasMateriais.EhPilha(p)).ToList();
                pecas = dele.Where(Pode).ToList();
                presas = dele.Where((Piece p) => !Pode(p)).ToList();
            }
            finally
            {
                Dono.UsarArea(null);
            }
            // True only when nothing in the area is stuck; pecas is filled even when false.
            return presas.Count == 0;
        }

        internal static void Guardar(FormaSelecao forma)
        {
            if (!BancadaObra.Disponivel())
            {
                return;
            }
            // The bench is remembered before the busy and permission checks, so
            // CancelarPelaBancada can match it even when this call stops early.
            mesaDaEscolha = BancadaObra.Ativa;
            Vector3 c = new Vector3(forma.x, 0, forma.z);
            // Any build, dismantle, update or comfort operation in progress blocks a new move.
            if (Ocupado || Obra.Ocupada || Desmontar.Ocupada || AtualizacaoObra.Ocupada || ConfortoPendente.Ocupada)
            {
                Plugin.Avisar("Aguarde a operação atual terminar.");
                return;
            }
            // Network clearance plus both build and dismantle rights are needed; otherwise they
            // are requested.
            if (!Rede.Liberado() || !Rede.Montar || !Rede.Desmontar)
            {
                Plugin.Avisar("Você não pode fazer isso");
                Rede.Pedir();
                return;
            }
            // A saved move whose shape covers the selection's centre takes priority, and the
            // player is offered to give it up instead of starting another.
            Estado esta = Estados().FirstOrDefault((Estado e) => e.Forma.Contem(c.x, c.z));
            if (esta != null)
            {
                ConfirmacaoVanilla.Abrir("Desistir de mover a obra?", () => Concluir(esta), Cancelar);
                return;
            }
            bool separou = Separar(c, forma, out List<Piece> a, out List<Piece> b);
            if (a.Count == 0)
            {
                Plugin.Avisar("Nenhuma peça sua dentro da área.");
                return;
            }
            // Selections with more than 20000 movable pieces are refused outright.
            if (a.Count > 20000)
            {
                Plugin.Avisar("Reduza a área de seleção.");
                return;
            }
            if (!separou)
            {
                // Stuck pieces are logged grouped by name with counts, for example three walls as
                // "name x3".
                Plugin.Log.LogInfo("Mover obra: peças que não podem ir junto: " + string.Join(", ", b.GroupBy((Piece p) => p.name).Select((System.Linq.IGrouping<string, Piece> g) => g.Key + " x" + g.Count()).ToArray()));
                Plugin.Avisar("A área tem " + b.Count + " peça(s) que não podem ir junto (de outro jogador ou a bancada de obra). Ajuste a área.");
                return;
            }
            // Only after confirmation does the reset choice open; saving itself starts later
            // through Comecar.
            ConfirmacaoVanilla.Abrir("Mover a obra?", () => EscolherReset(c, forma), Cancelar);
        }

        static void Comecar(Vector3 c, FormaSelecao forma, float rx, float rz, float raio)
        {
            // The reset centre and radius are kept in statics for the saving step to use.
            resetX = rx;
            resetZ = rz;
            resetRaio = raio;
            // Without a text input the move starts at once with no name; otherwise the request
            // carries centre, shape, bench and version, and the name is capped at 80 characters.
            if (TextInput.instance == null)
            {
                nomeMover = null;
                Iniciar(c, forma);
                return;
            }
            TextInput.instance.RequestText(new NomeDaMudanca { c = c, forma = forma, mesa = mesaDaEscolha, versao = versaoEscolha }, Texto.T("Nome da blueprint"), 80);
        }

        static void Iniciar(Vector3 c, FormaSelecao forma)
        {
            // Ocupado is set before the coroutine starts, so Guardar refuses a second move even
            // before the first yield; Protegido wraps the Guardando routine.
            Ocupado = true;
            Plugin.Instancia.StartCoroutine(Protegido(Guardando(c, forma)));
        }
    }
}
