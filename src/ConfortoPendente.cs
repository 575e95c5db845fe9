/*
 * Tracks, per world, recorded builds whose pending pieces still wait for materials, and places
 * those pieces from nearby chests when asked. Each record (centre, radius, structure, done and
 * pending items) lives in a text file under Planta.PastaEstado; Ler reloads the files for the
 * current world, and GravarEmPartes and SalvarEmPartes write them. CapturarIndice builds a grid
 * index of scene pieces around a record, and the placement and HUD paths use it to tell which
 * items already stand. OnGUI periodically starts PrepararLista, which computes shortages for the
 * nearest record into static fields that the HUD draws. Mobiliar and MobiliarAposConstrucao start
 * Mobiliando, which checks the area, withdraws materials, asks Gate for approval, places pieces,
 * verifies them and refunds whatever was paid but not used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Architect
{
    // Mantém as peças do conforto que ficaram de fora por falta de matéria-prima, para montar quando ela
    // aparecer.
    internal static class ConfortoPendente
    {
        /// <summary>
        /// File names are Prefixo + world id + "-" + a GUID in "N" form + ".txt", and Ler matches
        /// files with the same prefix, world id and "-*.txt" pattern.
        /// </summary>
        private const string Prefixo = "pendentes-";
        /// <summary>
        /// Horizontal reach beyond a record's radius: a record with radius 10 whose centre is 65
        /// away horizontally gives 65 - 10 = 55, which is under 60 and still counts as near.
        /// </summary>
        private const float Perto = 60f;
        /// <summary>
        /// Maximum angle in degrees, as returned by Quaternion.Angle, between a piece's rotation
        /// and the saved rotation for the piece to count as in place.
        /// </summary>
        private const float Folga = 0.75f;

        /// <summary>
        /// One saved piece: prefab name plus exact position and rotation, compared against scene
        /// pieces by name, distance and angle.
        /// </summary>
        private sealed class Item
        {
            internal string Nome;
            internal Vector3 Pos;
            internal Quaternion Rot;
            internal float TentarEm;
        }

        /// <summary>
        /// Spatial hash of scene pieces in cells of 0.2 units per axis, so the in-place checks look
        /// at a few cells instead of querying physics per item.
        /// </summary>
        private sealed class Indice
        {
            /// <summary>
            /// Cell key to the pieces whose position fell in that cell when they were added; a
            /// piece that moves later stays in its old cell.
            /// </summary>
            readonly Dictionary<Vector3Int, List<EntradaCena>> grade = new Dictionary<Vector3Int, List<EntradaCena>>();
            /// <summary>
            /// Pieces already indexed; IndexarColocada re-adds the pieces around each placed item,
            /// and this set keeps each of them in the grid only once.
            /// </summary>
            readonly HashSet<Piece> vistas = new HashSet<Piece>();

            /// <summary>
            /// Scales by 5 and floors, so p = (1.23, -0.05, 0) gives (6, -1, 0); flooring sends
            /// negative coordinates to the lower cell instead of toward zero.
            /// </summary>
            static Vector3Int Chave(Vector3 p)
            {
                return new Vector3Int(Mathf.FloorToInt(p.x * 5f), Mathf.FloorToInt(p.y * 5f), Mathf.FloorToInt(p.z * 5f));
            }

            /// <summary>
            /// Null pieces and pieces already seen are ignored; the prefab name is computed once
            /// here and cached in the entry for later comparisons.
            /// </summary>
            internal void Adicionar(Piece p)
            {
                if (p == null || !vistas.Add(p))
                    return;
                Vector3Int k = Chave(p.transform.position);
                List<EntradaCena> l;
                if (!grade.TryGetValue(k, out l))
                    grade[k] = l = new List<EntradaCena>();
                l.Add(new EntradaCena { P = p, Nome = Utils.GetPrefabName(p.gameObject) });
            }

            /// <summary>
            /// Scans the 3x3x3 cells around the item's cell; the 0.04 distance tolerance is far
            /// smaller than a 0.2 cell, so a match can only sit in an adjacent cell. A criador of 0
            /// accepts any creator.
            /// </summary>
            internal bool NoLugar(Item i, long criador)
            {
                Vector3Int k = Chave(i.Pos);
                for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                for (int z = -1; z <= 1; z++)
                {
                    List<EntradaCena> l;
                    if (!grade.TryGetValue(new Vector3Int(k.x + x, k.y + y, k.z + z), out l))
                        continue;
                    foreach (EntradaCena e in l)
                    {
                        Piece p = e.P;
                        // Destroyed Unity objects compare equal to null, so pieces removed since
                        // indexing are skipped here.
                        if (p == null || e.Nome != i.Nome)
                            continue;
                        if (criador != 0 && p.GetCreator() != criador)
                            continue;
                        // A match needs the same prefab name, a position within 0.04 and a
                        // rotation within Folga degrees.
                        if ((p.transform.position - i.Pos).sqrMagnitude <= 0.04f * 0.04f
                            && Quaternion.Angle(p.transform.rotation, i.Rot) <= Folga)
                            return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Looser test used by ObraExiste: same prefab name within 0.6 units, with no rotation
            /// or creator check; 3 cells of 0.2 on each side of the item's cell cover that 0.6
            /// reach.
            /// </summary>
            internal bool Perto(Item i)
            {
                Vector3Int k = Chave(i.Pos);
                for (int x = -3; x <= 3; x++)
                for (int y = -3; y <= 3; y++)
                for (int z = -3; z <= 3; z++)
                {
                    List<EntradaCena> l;
                    if (!grade.TryGetValue(new Vector3Int(k.x + x, k.y + y, k.z + z), out l))
                        continue;
                    foreach (EntradaCena e in l)
                        if (e.P != null && e.Nome == i.Nome
                            && (e.P.transform.position - i.Pos).sqrMagnitude <= 0.6f * 0.6f)
                            return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Scene piece with its prefab name cached at indexing time.
        /// </summary>
        private sealed class EntradaCena
        {
            internal Piece P;
            internal string Nome;
        }

        /// <summary>
        /// One recorded build: the file it lives in, the plan name, the horizontal centre and
        /// radius, its three item lists and the state of its scene index.
        /// </summary>
        private sealed class Registro
        {
            internal string Arquivo;
            internal string Planta;
            internal string Assinatura;
            internal Vector3 Centro;
            internal float Raio;
            /// <summary>
            /// Pieces classed as structural; they are also used to judge whether the build is still
            /// standing.
            /// </summary>
            internal readonly List<Item> Estrutura = new List<Item>();
            /// <summary>
            /// Pieces not yet placed; a record with none is neither written by GravarEmPartes nor
            /// loaded by Ler.
            /// </summary>
            internal readonly List<Item> Pendentes = new List<Item>();
            internal readonly List<Item> Feitas = new List<Item>();
            internal float Varrer;
            internal float EstruturaEm = -1000f;
            /// <summary>
            /// Generation counter bumped by each CapturarIndice run; a run only publishes its index
            /// while it is still the latest.
            /// </summary>
            internal int Captura;
            /// <summary>
            /// True while a capture runs; ObraExiste will not start another while this is set.
            /// </summary>
            internal bool Capturando;
            /// <summary>
            /// Starts far in the past so the first ObraExiste call treats the missing index as
            /// stale.
            /// </summary>
            internal float CenaEm = -1000f;
            internal Indice Cena;
            /// <summary>
            /// Time of the last ReporEmPartes check, used to throttle it to once every 4 seconds.
            /// </summary>
            internal float ConferidaEm = -1000f;
            /// <summary>
            /// Radius used by the last successful capture, reused by BausEmPartes and by
            /// ConsertoObra in Concluir.
            /// </summary>
            internal float RaioBusca;
        }

        /// <summary>
        /// Records of the current world loaded from disk; Ler rebuilds it when the world id
        /// changes.
        /// </summary>
        private static readonly List<Registro> registros = new List<Registro>();
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;
        /// <summary>
        /// ObraExiste results per record as (time computed, result), reused for 5 seconds and
        /// dropped when a new index is published or the record is deleted.
        /// </summary>
        private static readonly Dictionary<Registro, KeyValuePair<float, bool>> existe =
            new Dictionary<Registro, KeyValuePair<float, bool>>();
        /// <summary>
        /// World id of the last Ler; a different id clears the records and the cache.
        /// </summary>
        private static string mundoLido;
        /// <summary>
        /// Unscaled time before which a non-forced Ler does nothing.
        /// </summary>
        private static float proximaLeitura;

        /// <summary>
        /// Uses the creator reported by Dono.CriadorDe when it is non-zero, otherwise the caller's
        /// value; checks through the record's index when one exists, else through a physics query.
        /// </summary>
        static bool Conferida(Item i, long criador, Registro r)
        {
            long real = Dono.CriadorDe(i.Nome, i.Pos);
            if (real != 0)
                criador = real;
            return r.Cena == null ? NoLugar(i, criador) : r.Cena.NoLugar(i, criador);
        }

        /// <summary>
        /// Only raises the cancel flag when the given bench is the one running the current
        /// placement; Mobiliando reads the flag between steps.
        /// </summary>
        internal static void CancelarPelaBancada(Piece mesa)
        {
            if (mesaOperacao == mesa)
                cancelar = true;
        }

        /// <summary>
        /// "R" with the invariant culture writes a round-trip form that L parses back to the same
        /// float.
        /// </summary>
        static string F(float v)
        {
            return v.ToString("R", C);
        }

        /// <summary>
        /// Throws on malformed text; Ler catches that per file and skips the whole file.
        /// </summary>
        static float L(string s)
        {
            return float.Parse(s, C);
        }

        /// <summary>
        /// Hands the stepwise save to TrabalhoObra.Terminar so callers get a plain call.
        /// </summary>
        internal static void Gravar(string planta, Vector3 centro, float raio,
            IEnumerable<Peca> estrutura, IEnumerable<Peca> pendentes, IEnumerable<Peca> feitas = null)
        {
            TrabalhoObra.Terminar(GravarEmPartes(planta, centro, raio, estrutura, pendentes, feitas));
        }

        /// <summary>
        /// Forces a reload, then deletes every record whose centre lies horizontally closer than
        /// the larger of the two radii; new radius 8, old radius 12 and centres 10 apart gives 10
        /// &lt; 12, so the old record is deleted.
        /// </summary>
        internal static void Esquecer(Vector3 centro, float raio)
        {
            Ler(true);
            // Iterates a copy because Apagar removes entries from registros.
            foreach (Registro r in new List<Registro>(registros))
            {
                Vector3 d = r.Centro - centro;
                d.y = 0;
                if (d.magnitude < Mathf.Max(raio, r.Raio))
                    Apagar(r);
            }
        }

        /// <summary>
        /// Removes the record from memory, the existence cache and the HUD before deleting its
        /// file; a failed delete is only logged, and leftovers in the agenda are collected
        /// afterwards.
        /// </summary>
        static void Apagar(Registro r)
        {
            registros.Remove(r);
            existe.Remove(r);
            if (mostrado == r)
                mostrado = null;
            try
            {
                if (File.Exists(r.Arquivo))
                    File.Delete(r.Arquivo);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Pendências: " + e.Message);
            }
            RecolherDaAgenda(r);
        }

        /// <summary>
        /// Produces nine '|'-separated fields: type letter, prefab name, position x y z and
        /// rotation x y z w; Ler discards any line that does not split into exactly nine fields.
        /// </summary>
        static string Linha(string tipo, Item i)
        {
            return string.Join("|", new[] {
                tipo, i.Nome, F(i.Pos.x), F(i.Pos.y), F(i.Pos.z),
                F(i.Rot.x), F(i.Rot.y), F(i.Rot.z), F(i.Rot.w)
            });
        }

        /// <summary>
        /// Synchronous form of SalvarEmPartes.
        /// </summary>
        static void Salvar(Registro r)
        {
            TrabalhoObra.Terminar(SalvarEmPartes(r));
        }

        /// <summary>
        /// File layout: "v1", the world id, the plan name, then "x|y|z|radius" for the centre, then
        /// one Linha per item. Unless agora is true, a rescan happens at most every 15 seconds for
        /// the same world.
        /// </summary>
        static void Ler(bool agora)
        {
            // No world means a null id, which empties the records below and stops before touching
            // the disk.
            string mundo = ZNet.World != null ? Rede.IdMundo() : null;
            if (!agora && mundo == mundoLido && Time.unscaledTime < proximaLeitura)
                return;
            proximaLeitura = Time.unscaledTime + 15f;
            // A world change drops every in-memory record so records from another world never mix
            // with this one.
            if (mundo != mundoLido)
            {
                registros.Clear();
                existe.Clear();
                mundoLido = mundo;
            }
            if (mundo == null || !Directory.Exists(Planta.PastaEstado))
                return;
            // Files already loaded are skipped, so later changes to a loaded file on disk are not
            // read again; only new files are parsed.
            var vistos = new HashSet<string>();
            foreach (Registro r in registros)
                vistos.Add(r.Arquivo);
            foreach (string arq in Directory.GetFiles(Planta.PastaEstado, Prefixo + mundo + "-*.txt"))
            {
                if (vistos.Contains(arq))
                    continue;
                try
                {
                    string[] linhas = File.ReadAllLines(arq);
                    // Files that are too short, have another version header or belong to another
                    // world are skipped without a warning.
                    if (linhas.Length < 4 || linhas[0] != "v1" || linhas[1] != mundo)
                        continue;
                    string[] c = linhas[3].Split('|');
                    Registro r = new Registro {
                        Arquivo = arq,
                        Planta = linhas[2],
                        Centro = new Vector3(L(c[0]), L(c[1]), L(c[2])),
                        Raio = L(c[3])
                    };
                    for (int n = 4; n < linhas.Length; n++)
                    {
                        string[] f = linhas[n].Split('|');
                        if (f.Length != 9)
                            continue;
                        Item i = new Item {
                            Nome = f[1],
                            Pos = new Vector3(L(f[2]), L(f[3]), L(f[4])),
                            Rot = new Quaternion(L(f[5]), L(f[6]), L(f[7]), L(f[8]))
                        };
                        (f[0] == "E" ? r.Estrutura : f[0] == "F" ? r.Feitas : r.Pendentes).Add(i);
                    }
                    // Records with nothing pending are not kept in memory.
                    if (r.Pendentes.Count != 0)
                        registros.Add(r);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Pendências: " + arq + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Returns null when the scene is not up, no prefab has that name, or the prefab has no
        /// Piece.
        /// </summary>
        static Piece Modelo(string nome)
        {
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(nome) : null;
            return p != null ? p.GetComponent<Piece>() : null;
        }

        /// <summary>
        /// Fallback used when a record has no index: a physics query of radius 0.08 around the
        /// item, then the same name, 0.04 distance and Folga angle tests as Indice.NoLugar.
        /// </summary>
        static bool NoLugar(Item i, long criador = 0)
        {
            var ps = new List<Piece>();
            Piece.GetAllPiecesInRadius(i.Pos, 0.08f, ps);
            foreach (Piece p in ps)
            {
                if (p == null || (criador != 0 && p.GetCreator() != criador))
                    continue;
                if (Utils.GetPrefabName(p.gameObject) == i.Nome
                    && Vector3.Distance(p.transform.position, i.Pos) <= 0.04f
                    && Quaternion.Angle(p.transform.rotation, i.Rot) <= Folga)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes every record whose centre is within its own radius plus the configured RaioBau
        /// of the given point, measured horizontally; unlike Esquecer it does not reload first.
        /// </summary>
        internal static void EsquecerPerto(Vector3 pos)
        {
            foreach (Registro r in new List<Registro>(registros))
            {
                Vector3 d = r.Centro - pos;
                d.y = 0;
                if (d.magnitude <= r.Raio + Plugin.RaioBau.Value)
                {
                    Plugin.Log.LogInfo("Pendências: lista de " + r.Planta + " encerrada com a bancada");
                    Apagar(r);
                }
            }
        }

        /// <summary>
        /// Picks the record whose edge is horizontally closest: a point 5 from the centre of a
        /// radius-10 record gives -5, so being inside a build ranks ahead of being outside one.
        /// </summary>
        static Registro MaisPerto(Vector3 pos)
        {
            Registro melhor = null;
            float d0 = 1e9f;
            foreach (Registro r in registros)
            {
                Vector3 d = r.Centro - pos;
                d.y = 0;
                float d1 = d.magnitude - r.Raio;
                // Distance is checked before ObraExiste so records that cannot win never trigger
                // its index work.
                if (d1 >= Perto || d1 >= d0)
                    continue;
                if (!ObraExiste(r))
                    continue;
                d0 = d1;
                melhor = r;
            }
            return melhor;
        }

        /// <summary>
        /// Starts a background index refresh when the index is missing or older than 5 seconds.
        /// Without an index it can only answer from the cache, and answers false when nothing is
        /// cached.
        /// </summary>
        static bool ObraExiste(Registro r)
        {
            KeyValuePair<float, bool> cache;
            bool tem = existe.TryGetValue(r, out cache);
            if (r.Cena == null || Time.unscaledTime - r.CenaEm > 5f)
            {
                if (!r.Capturando)
                    Plugin.Instancia.StartCoroutine(AtualizarIndice(r));
            }
            if (r.Cena == null)
                return tem && cache.Value;
            // With an index, a cached answer younger than 5 seconds is reused.
            if (tem && Time.unscaledTime - cache.Key < 5f)
                return cache.Value;
            int amostras = 0, presentes = 0;
            // Samples about 20 structure items: 45 items gives step 2, samples 0, 2, ... 44 (23
            // samples), and at least 12 must be found near for the build to count as present.
            int passo = Mathf.Max(1, r.Estrutura.Count / 20);
            for (int i = 0; i < r.Estrutura.Count; i += passo)
            {
                amostras++;
                if (r.Cena.Perto(r.Estrutura[i]))
                    presentes++;
            }
            // A record with no structure at all always counts as present.
            bool ok = amostras == 0 || presentes * 2 >= amostras;
            existe[r] = new KeyValuePair<float, bool>(Time.unscaledTime, ok);
            return ok;
        }

        /// <summary>
        /// Waits up to 5 seconds for a running capture, then claims a new generation regardless; an
        /// overtaken run neither publishes its index nor clears Capturando, which the newer run
        /// handles.
        /// </summary>
        static IEnumerator CapturarIndice(Registro r)
        {
            float limite = Time.unscaledTime + 5f;
            while (r.Capturando && Time.unscaledTime < limite)
                yield return null;
            int prova = ++r.Captura;
            r.Capturando = true;
            try
            {
                // No index is built while the centre's area is not loaded, since the query would
                // miss unloaded pieces.
                if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(r.Centro))
                    yield break;
                // The search radius starts at Raio + 3 and grows to reach every saved item plus 1,
                // so items saved outside the nominal radius are still indexed.
                float raio = r.Raio + 3f;
                foreach (List<Item> l in new[] { r.Estrutura, r.Feitas, r.Pendentes })
                    foreach (Item i in l)
                    {
                        // Whenever Orcamento.Acabou() reports true the work pauses for a frame and
                        // resumes from the same point.
                        if (Orcamento.Acabou())
                            yield return null;
                        raio = Mathf.Max(raio, Vector3.Distance(r.Centro, i.Pos) + 1f);
                    }
                var lista = new List<Piece>();
                Piece.GetAllPiecesInRadius(r.Centro, raio, lista);
                var indice = new Indice();
                foreach (Piece p in lista)
                {
                    if (Orcamento.Acabou())
                        yield return null;
                    indice.Adicionar(p);
                }
                // Results are dropped if a newer capture started meanwhile or the area unloaded
                // during the pauses.
                if (prova != r.Captura || ZNetScene.instance == null
                    || !ZNetScene.instance.IsAreaReady(r.Centro))
                    yield break;
                r.Cena = indice;
                r.RaioBusca = raio;
                r.CenaEm = Time.unscaledTime;
                // Dropping the cached existence result makes the next ObraExiste recompute it from
                // the fresh index.
                existe.Remove(r);
            }
            finally
            {
                // Only the run that still owns the latest generation clears the flag, so an older
                // run cannot mark a newer one as finished.
                if (prova == r.Captura)
                    r.Capturando = false;
            }
        }

        /// <summary>
        /// Steps the capture by hand so an exception is logged and ends the coroutine instead of
        /// escaping; disposing the inner enumerator runs CapturarIndice's finally block even when
        /// this coroutine is stopped.
        /// </summary>
        static IEnumerator AtualizarIndice(Registro r)
        {
            IEnumerator e = TrabalhoObra.Percorrer(CapturarIndice(r));
            try
            {
                while (true)
                {
                    bool mais;
                    try
                    {
                        mais = e.MoveNext();
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("Índice da obra: " + ex.Message);
                        mais = false;
                    }
                    if (!mais)
                        yield break;
                    yield return e.Current;
                }
            }
            finally
            {
                ((IDisposable)e).Dispose();
            }
        }

        /// <summary>
        /// Deletes every record overlapping the new centre and radius before building the new one,
        /// so a spot keeps at most one list.
        /// </summary>
        internal static IEnumerator GravarEmPartes(string planta, Vector3 centro, float raio,
            IEnumerable<Peca> estrutura, IEnumerable<Peca> pendentes, IEnumerable<Peca> feitas = null)
        {
            Esquecer(centro, raio);
            var r = new Registro { Planta = planta, Centro = centro, Raio = raio };
            foreach (Peca p in estrutura)
            {
                if (Orcamento.Acabou())
                    yield return null;
                r.Estrutura.Add(new Item { Nome = p.Nome, Pos = p.Pos, Rot = p.Rot });
            }
            if (feitas != null)
                foreach (Peca p in feitas)
                {
                    if (Orcamento.Acabou())
                        yield return null;
                    r.Feitas.Add(new Item { Nome = p.Nome, Pos = p.Pos, Rot = p.Rot });
                }
            foreach (Peca p in pendentes)
            {
                if (Orcamento.Acabou())
                    yield return null;
                r.Pendentes.Add(new Item { Nome = p.Nome, Pos = p.Pos, Rot = p.Rot });
            }
            // A build with nothing pending leaves no file and no record.
            if (r.Pendentes.Count == 0)
                yield break;
            // A fresh GUID per save gives every record its own file under the current world's
            // prefix.
            r.Arquivo = Path.Combine(Planta.PastaEstado, Prefixo + Rede.IdMundo() + "-" + Guid.NewGuid().ToString("N") + ".txt");
            // The record joins registros only after its save step, so the list and the HUD never
            // see a record that has not been written.
            yield return SalvarEmPartes(r);
            registros.Add(r);
        }

        /// <summary>
        /// Collects every line first, then writes a .tmp file and moves it over the old one, so a
        /// failure during writing leaves the previous file in place; any error is logged and the
        /// in-memory record is kept.
        /// </summary>
        private static IEnumerator SalvarEmPartes(Registro r)
        {
            var l = new List<string> { "v1", Rede.IdMundo(), r.Planta,
                string.Join("|", new[] { F(r.Centro.x), F(r.Centro.y), F(r.Centro.z), F(r.Raio) }) };
            foreach (Item i in r.Estrutura)
            {
                if (Orcamento.Acabou())
                    yield return null;
                l.Add(Linha("E", i));
            }
            foreach (Item i in r.Feitas)
            {
                if (Orcamento.Acabou())
                    yield return null;
                l.Add(Linha("F", i));
            }
            foreach (Item i in r.Pendentes)
            {
                if (Orcamento.Acabou())
                    yield return null;
                l.Add(Linha("P", i));
            }
            try
            {
                Directory.CreateDirectory(Planta.PastaEstado);
                string tmp = r.Arquivo + ".tmp";
                File.WriteAllLines(tmp, l.ToArray());
                if (File.Exists(r.Arquivo))
                    File.Delete(r.Arquivo);
                File.Move(tmp, r.Arquivo);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Pendências: " + e.Message);
            }
        }

        /// <summary>
        /// Synchronous form of BausEmPartes; returns whatever the callback stored, which stays null
        /// if the callback never ran.
        /// </summary>
        static List<Container> Baus(Registro r)
        {
            List<Container> resultado = null;
            TrabalhoObra.Terminar(BausEmPartes(r, delegate(List<Container> lista) { resultado = lista; }));
            return resultado;
        }

        /// <summary>
        /// Collects usable chests for a record; with no local player it reports an empty list at
        /// once. An index is captured first if the record has none, which also sets RaioBusca.
        /// </summary>
        static IEnumerator BausEmPartes(Registro r, Action<List<Container>> concluir)
        {
            var baus = new List<Container>();
            Player jogador = Player.m_localPlayer;
            if (jogador == null)
            {
                concluir(baus);
                yield break;
            }
            if (r.Cena == null)
                yield return CapturarIndice(r);
            var ps = new List<Piece>();
            // Queries a sphere large enough for the last capture, then trims to a vertical
            // cylinder of radius Raio around the centre.
            Piece.GetAllPiecesInRadius(r.Centro, Mathf.Max(r.Raio, r.RaioBusca), ps);
            // Null entries are kept here and dropped in the container loop below.
            ps.RemoveAll(delegate(Piece p)
            {
                return p != null
                    && new Vector2(p.transform.position.x - r.Centro.x,
                        p.transform.position.z - r.Centro.z).sqrMagnitude > r.Raio * r.Raio;
            });
            // Vector3.zero stands for no origin: the bench of the current placement is preferred,
            // then the active bench.
            Vector3 origem = mesaBaus != Vector3.zero ? mesaBaus
                : BancadaObra.Ativa != null ? BancadaObra.Ativa.transform.position : Vector3.zero;
            if (origem != Vector3.zero)
            {
                var perto = new List<Piece>();
                Piece.GetAllPiecesInRadius(origem, Plugin.RaioBau.Value, perto);
                // The set keeps chests found by both queries from being added twice.
                var junto = new HashSet<Piece>(ps);
                foreach (Piece p in perto)
                {
                    if (Orcamento.Acabou())
                        yield return null;
                    if (junto.Add(p))
                        ps.Add(p);
                }
            }
            foreach (Piece p in ps)
            {
                if (Orcamento.Acabou())
                    yield return null;
                Container c = p != null ? p.GetComponentInChildren<Container>() : null;
                // Skips chests that are open, not accepted by Dono.Bau, without an inventory or
                // not accessible through Dono.Acesso.
                if (c == null || c.IsInUse() || !Dono.Bau(p) || c.GetInventory() == null
                    || !Dono.Acesso(p.transform.position, 0, false, false))
                    continue;
                baus.Add(c);
            }
            // Nearest to the centre first, so Retirar drains the closest chests before the farther
            // ones.
            baus.Sort(delegate(Container a, Container b) {
                return Vector3.Distance(a.transform.position, r.Centro)
                    .CompareTo(Vector3.Distance(b.transform.position, r.Centro));
            });
            concluir(baus);
        }

        /// <summary>
        /// Ready only when the centre and the position of each pending item lie in loaded areas;
        /// the first unloaded one reports false.
        /// </summary>
        static IEnumerator AreaProntaEmPartes(Registro r, Action<bool> concluir)
        {
            if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(r.Centro))
            {
                concluir(false);
                yield break;
            }
            foreach (Item i in r.Pendentes)
            {
                if (Orcamento.Acabou())
                    yield return null;
                if (!ZNetScene.instance.IsAreaReady(i.Pos))
                {
                    concluir(false);
                    yield break;
                }
            }
            concluir(true);
        }

        /// <summary>
        /// Adds stack sizes per shared item name over every chest; two chests with 3 and 4 of one
        /// item give 7.
        /// </summary>
        static Dictionary<string, int> Estoque(List<Container> baus)
        {
            var t = new Dictionary<string, int>();
            foreach (Container c in baus)
                foreach (ItemDrop.ItemData i in c.GetInventory().GetAllItems())
                {
                    int n;
                    t.TryGetValue(i.m_shared.m_name, out n);
                    t[i.m_shared.m_name] = n + i.m_stack;
                }
            return t;
        }

        /// <summary>
        /// Sums requirement amounts per resource name, skipping entries with no item or a
        /// non-positive amount; two wood entries of 2 and 3 give wood 5.
        /// </summary>
        static Dictionary<string, int> Receita(Piece p)
        {
            var r = new Dictionary<string, int>();
            if (p == null || p.m_resources == null)
                return r;
            foreach (Piece.Requirement q in p.m_resources)
            {
                if (q.m_resItem == null || q.m_amount <= 0)
                    continue;
                string nome = q.m_resItem.m_itemData.m_shared.m_name;
                int t;
                r.TryGetValue(nome, out t);
                r[nome] = t + q.m_amount;
            }
            return r;
        }

        static bool EstacaoPerto(Piece p, Vector3 pos)
        {
            return EstacoesObra.Perto(p, pos);
        }

        /// <summary>
        /// Samples structure items with step count/200 (minimum 1), so 450 items gives step 2 and
        /// 225 checks; an empty structure counts as whole, and the threshold is decided by
        /// RegraConfortoPendente.EstruturaInteira.
        /// </summary>
        static bool EstruturaInteira(Registro r)
        {
            if (r.Estrutura.Count == 0)
                return true;
            int passo = Math.Max(1, r.Estrutura.Count / 200), presentes = 0, checadas = 0;
            for (int i = 0; i < r.Estrutura.Count; i += passo)
            {
                checadas++;
                if (Conferida(r.Estrutura[i], 0, r))
                    presentes++;
            }
            return RegraConfortoPendente.EstruturaInteira(presentes, checadas);
        }

        /// <summary>
        /// Builds "name=count" pairs sorted ordinally and joined with commas, so two equal stocks
        /// give the same string whatever the dictionary order.
        /// </summary>
        static string Assinatura(Dictionary<string, int> estoque)
        {
            var l = new List<string>();
            foreach (KeyValuePair<string, int> kv in estoque)
                l.Add(kv.Key + "=" + kv.Value);
            l.Sort(StringComparer.Ordinal);
            return string.Join(",", l.ToArray());
        }

        /// <summary>
        /// Synchronous form of AreaProntaEmPartes; false when the callback never ran.
        /// </summary>
        static bool AreaPronta(Registro r)
        {
            bool resultado = false;
            TrabalhoObra.Terminar(AreaProntaEmPartes(r, delegate(bool ok) { resultado = ok; }));
            return resultado;
        }

        static void Repor(Registro r)
        {
            TrabalhoObra.Terminar(ReporEmPartes(r));
        }

        /// <summary>
        /// Moves structure and done items that no longer stand back to pending. It runs at most
        /// once every 4 seconds and only with the area loaded, and it stamps the time before the
        /// capture so calls during the capture are throttled too.
        /// </summary>
        private static IEnumerator ReporEmPartes(Registro r)
        {
            if (Time.unscaledTime - r.ConferidaEm < 4f)
                yield break;
            bool pronta = false;
            yield return AreaProntaEmPartes(r, delegate (bool ok) { pronta = ok; });
            if (!pronta)
                yield break;
            r.ConferidaEm = Time.unscaledTime;
            yield return CapturarIndice(r);
            var se = new List<Item>();
            var sf = new List<Item>();
            // Iterates snapshots since the lists are edited further down.
            foreach (Item i in r.Estrutura.ToArray())
            {
                if (Orcamento.Acabou())
                    yield return null;
                if (!r.Cena.NoLugar(i, 0))
                    se.Add(i);
            }
            foreach (Item i in r.Feitas.ToArray())
            {
                if (Orcamento.Acabou())
                    yield return null;
                if (!r.Cena.NoLugar(i, 0))
                    sf.Add(i);
            }
            // Nothing changes when everything still stands, or when so much structure is gone that
            // the build no longer passes RegraConfortoPendente.EstruturaInteira.
            if (se.Count + sf.Count == 0 || !RegraConfortoPendente.EstruturaInteira(
                r.Estrutura.Count - se.Count, r.Estrutura.Count))
                yield break;
            var il = new HashSet<Item>(se);
            var fg = new HashSet<Item>(sf);
            r.Estrutura.RemoveAll(i => il.Contains(i));
            r.Feitas.RemoveAll(i => fg.Contains(i));
            // Missing structure goes to the front of pending and missing done items to the end, so
            // structure comes first in list order.
            r.Pendentes.InsertRange(0, se);
            r.Pendentes.AddRange(sf);
            // The change is saved before being logged.
            yield return SalvarEmPartes(r);
            Plugin.Log.LogInfo("Lista da obra " + r.Planta + ": " + (se.Count + sf.Count)
                + " peça(s) que estavam de pé voltaram para a lista.");
        }

        /// <summary>
        /// Files a placed item under structure when RegraUpgradeDiferencial.Estrutural accepts its
        /// prefab category and name, else under done; an unknown prefab goes to done.
        /// </summary>
        static void Feita(Registro r, Item i)
        {
            Piece p = Modelo(i.Nome);
            if (p != null && RegraUpgradeDiferencial.Estrutural(p.m_category.ToString(), i.Nome))
                r.Estrutura.Add(i);
            else
                r.Feitas.Add(i);
        }

        /// <summary>
        /// Per-frame hook that only keeps the records in step with the disk once a player, world
        /// and scene exist.
        /// </summary>
        internal static void Update()
        {
            Player jogador = Player.m_localPlayer;
            if (jogador == null || ZNet.World == null || ZNetScene.instance == null)
                return;
            Ler(false);
        }

        /// <summary>
        /// The nearest record that passes ObraExiste; failing that, a record still on its first
        /// capture with no index yet, taken nearest first in 3D and accepted when its horizontal
        /// edge distance is under Perto.
        /// </summary>
        static Registro DaBancada(Piece mesa)
        {
            if (mesa == null)
                return null;
            Ler(false);
            Registro r = MaisPerto(mesa.transform.position);
            if (r != null)
                return r;
            return registros.Where(x => x.Cena == null && x.Capturando)
                .OrderBy(x => (x.Centro - mesa.transform.position).sqrMagnitude)
                .FirstOrDefault(x => new Vector2(x.Centro.x - mesa.transform.position.x,
                    x.Centro.z - mesa.transform.position.z).magnitude - x.Raio < Perto);
        }

        internal static bool TemPendencia(Piece mesa)
        {
            return DaBancada(mesa) != null;
        }

        /// <summary>
        /// True while a placement run is in progress.
        /// </summary>
        internal static bool Ocupada { get { return trabalhando; } }

        /// <summary>
        /// Matches a record by horizontal centre within 0.05 that still has pending items.
        /// </summary>
        internal static bool TemPendenciaEm(Vector3 centro)
        {
            Ler(false);
            return registros.Any(r => r.Pendentes.Count > 0
                && new Vector2(r.Centro.x - centro.x, r.Centro.z - centro.z).sqrMagnitude < 0.05f * 0.05f);
        }

        /// <summary>
        /// For agenda tasks marked "feita" or "montada" whose point is within 0.05 of the record's
        /// centre horizontally, hands them to RotinaObra.RecolherSobra.
        /// </summary>
        static void RecolherDaAgenda(Registro r)
        {
            foreach (AgendaObra.Tarefa t in AgendaObra.Ler())
            {
                if (t.Situacao != "feita" && t.Situacao != "montada")
                    continue;
                if (new Vector2(t.Ponto.x - r.Centro.x, t.Ponto.z - r.Centro.z).sqrMagnitude < 0.05f * 0.05f)
                    RotinaObra.RecolherSobra(t);
            }
        }

        /// <summary>
        /// Deletes the record before repairing the area at radius + 2 with the build's owner and
        /// the last search radius, then logs and notifies.
        /// </summary>
        static void Concluir(Registro r)
        {
            Apagar(r);
            ConsertoObra.Consertar(r.Centro, r.Raio + 2f, Dono.DaObra(), r.RaioBusca);
            Rede.Registrar("pendências de " + r.Planta + " concluídas");
            Plugin.Avisar("Construção concluída");
        }

        /// <summary>
        /// Returns false only when the bench has no record; a refusal still returns true after
        /// showing its message, so the caller treats the request as handled.
        /// </summary>
        internal static bool Mobiliar(Piece mesa)
        {
            Registro r = DaBancada(mesa);
            if (r == null)
                return false;
            if (trabalhando || Obra.Fase != Obra.Estado.Nenhuma || Obra.Ocupada || Desmontar.Ativo
                || Desmontar.Ocupada || AtualizacaoObra.Ocupada || CopiarBlueprint.Ativo)
            {
                Plugin.Avisar("Aguarde a operação atual terminar.");
                return true;
            }
            if (!Rede.Liberado() || !Rede.Montar)
            {
                Plugin.Avisar("Você não pode fazer isso");
                Rede.Pedir();
                return true;
            }
            Plugin.Instancia.StartCoroutine(IniciarMobilia(r, mesa, false));
            return true;
        }

        /// <summary>
        /// trabalhando is set for the whole placement run and read by the HUD and other operations;
        /// cancelar is raised by CancelarPelaBancada.
        /// </summary>
        static volatile bool trabalhando, cancelar;
        static Piece mesaOperacao;
        /// <summary>
        /// Progress counters shown by Progresso; reset whenever a run ends.
        /// </summary>
        static int feitas, total;
        /// <summary>
        /// Bench position used by BausEmPartes as a second chest search origin; it keeps the last
        /// bench's position after the run ends.
        /// </summary>
        static Vector3 mesaBaus;
        /// <summary>
        /// Record whose list the HUD is showing; Apagar clears it when that record is deleted.
        /// </summary>
        static Registro mostrado;

        /// <summary>
        /// Sets the shared run state before the first step so other callers see the run at once;
        /// automatica suppresses the shortage message for runs started after a build.
        /// </summary>
        static IEnumerator IniciarMobilia(Registro r, Piece mesa, bool automatica)
        {
            trabalhando = true;
            cancelar = false;
            mesaOperacao = mesa;
            Dono.Usar(mesa);
            mesaBaus = mesa.transform.position;
            yield return Protegido(TrabalhoObra.Percorrer(
                Mobiliando(r, mesa.transform.position, automatica)));
        }

        /// <summary>
        /// C# forbids yield return inside a try block that has a catch clause, so MoveNext runs in
        /// the inner try and the yield happens outside it. An exception is logged and shown, then
        /// the run state is reset as on a normal end.
        /// </summary>
        static IEnumerator Protegido(IEnumerator e)
        {
            try
            {
                while (true)
                {
                    bool mais = false;
                    object atual = null;
                    try
                    {
                        mais = e.MoveNext();
                        if (mais)
                            atual = e.Current;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogError("Mobiliar: " + ex);
                        Plugin.Avisar("Construção interrompida; confira a bancada.");
                        mais = false;
                    }
                    if (!mais)
                    {
                        trabalhando = false;
                        feitas = total = 0;
                        Dono.Usar(null);
                        yield break;
                    }
                    yield return atual;
                }
            }
            finally
            {
                ((IDisposable)e).Dispose();
                trabalhando = false;
                feitas = total = 0;
                mesaOperacao = null;
                Dono.Usar(null);
            }
        }

        /// <summary>
        /// Finds the record by exact centre in 3D within 0.05; quietly does nothing with no match,
        /// no bench, a run already going or placement not allowed.
        /// </summary>
        internal static IEnumerator MobiliarAposConstrucao(Piece mesa, Vector3 centro)
        {
            Registro r = registros.Find(x => (x.Centro - centro).sqrMagnitude < 0.05f * 0.05f);
            if (r == null || mesa == null || trabalhando || !Rede.Liberado() || !Rede.Montar)
                yield break;
            yield return IniciarMobilia(r, mesa, true);
        }

        /// <summary>
        /// Adds the pieces around a just-placed item to the index so later in-place checks through
        /// the index can find them; the index's seen set ignores pieces already there. Needs r.Cena
        /// to be set.
        /// </summary>
        static void IndexarColocada(Registro r, Item i)
        {
            var ps = new List<Piece>();
            Piece.GetAllPiecesInRadius(i.Pos, 0.08f, ps);
            foreach (Piece p in ps)
                r.Cena.Adicionar(p);
        }

        /// <summary>
        /// Draws progress only during a run with something to place.
        /// </summary>
        internal static void Progresso()
        {
            if (trabalhando && total > 0)
                ProgressoObraUI.Desenhar(feitas, total, "Mobiliando");
        }

        /// <summary>
        /// Takes n of one item from the chests in order, editing stacks directly; needing 7 with
        /// stacks of 5 and 4 takes 5 then 2 and leaves 2. Each chunk is reported through retirou at
        /// once, so the caller's paid tally stays right if a later step throws.
        /// </summary>
        static void Retirar(List<Container> baus, string nome, int n, Action<int> retirou)
        {
            foreach (Container c in baus)
            {
                Inventory inv = c.GetInventory();
                // Iterates a copy because emptied stacks are removed from the inventory during the
                // loop.
                foreach (ItemDrop.ItemData i in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    if (n == 0)
                        break;
                    if (i.m_shared.m_name != nome)
                        continue;
                    int t = Mathf.Min(n, i.m_stack);
                    i.m_stack -= t;
                    n -= t;
                    retirou(t);
                    if (i.m_stack == 0)
                        inv.RemoveItem(i);
                }
                // Each chest visited is reported through PilhaPegarTudo.Mudou, even if nothing was
                // taken from it.
                PilhaPegarTudo.Mudou(inv);
                if (n == 0)
                    break;
            }
            // Throws when the chests held less than requested; the caller's finally refunds what
            // was already taken.
            if (n != 0)
                throw new Exception("saldo mudou durante retirada de " + nome);
        }

        static string plantaDesenhada;
        static int quadroDesenhado = -1;
        /// <summary>
        /// Gives the plan name only during the frame in which OnGUI drew the list, and null
        /// otherwise.
        /// </summary>
        internal static string PlantaVisivel { get { return quadroDesenhado == Time.frameCount ? plantaDesenhada : null; } }

        /// <summary>
        /// Does nothing without a player or records, or while another build screen or a game menu,
        /// inventory or map is open.
        /// </summary>
        internal static void OnGUI()
        {
            Player jogador = Player.m_localPlayer;
            if (jogador == null || registros.Count == 0)
                return;
            if (Obra.Fase != Obra.Estado.Nenhuma || PainelObra.Aberto || AtualizacaoObra.Ocupada || Desmontar.Ativo
                || PlanejarUpgrade.Listando || Seletor.Aberto || ConfirmacaoVanilla.Modal
                || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen())
                return;
            // Starts a new list preparation at most every 2 seconds, never overlapping another one
            // or a placement run.
            if (Time.unscaledTime - lida > 2f && !montandoLista && !trabalhando)
            {
                lida = Time.unscaledTime;
                Plugin.Instancia.StartCoroutine(PrepararLista(jogador));
            }
            // Draws only when a record is chosen and it has material or station lines to show.
            if (mostrado == null || (pedidos.Count == 0 && estacoesEstrutura.Count == 0 && estacoesMobilia.Count == 0))
                return;
            quadroDesenhado = Time.frameCount;
            plantaDesenhada = mostrado.Planta;
            ListaMateriaisHUD.Desenhar(mostrado.Planta, semEstrutura, semDesconto, estacoes,
                PainelObra.IconeItem, PainelObra.IconeEstacao, Obra.Nome, null, faltaMobilia, null,
                estacoesEstrutura, estacoesMobilia);
        }

        /// <summary>
        /// Start time of the last list preparation.
        /// </summary>
        static float lida = -100f;
        /// <summary>
        /// HUD data below is written only by MontarEmPartes and read by OnGUI.
        /// </summary>
        static readonly List<KeyValuePair<string, int>> pedidos = new List<KeyValuePair<string, int>>();
        static readonly Dictionary<string, int> tem = new Dictionary<string, int>();
        static readonly Dictionary<string, bool> estacoes = new Dictionary<string, bool>();
        static readonly Dictionary<string, int> semDesconto = new Dictionary<string, int>();
        static readonly List<KeyValuePair<string, int>> semEstrutura = new List<KeyValuePair<string, int>>();
        static readonly List<KeyValuePair<string, int>> faltaMobilia = new List<KeyValuePair<string, int>>();
        static List<EstacoesObra.Exigencia> estacoesEstrutura = new List<EstacoesObra.Exigencia>();
        static List<EstacoesObra.Exigencia> estacoesMobilia = new List<EstacoesObra.Exigencia>();

        /// <summary>
        /// Measures stations from the active bench when that bench's nearest record is this one,
        /// otherwise from the record's centre.
        /// </summary>
        static Vector3 Origem(Registro r)
        {
            Piece m = BancadaObra.Ativa;
            return m != null && MaisPerto(m.transform.position) == r ? m.transform.position : r.Centro;
        }

        /// <summary>
        /// Synchronous form of MontarEmPartes.
        /// </summary>
        static void Montar(Registro r)
        {
            IEnumerator e = MontarEmPartes(r);
            TrabalhoObra.Terminar(e);
        }

        /// <summary>
        /// Places as many pending pieces as the chests can pay for: check the area, refresh the
        /// index, verify the structure, move finished items out of pending, pick affordable pieces,
        /// get approval, withdraw, place, verify and refund.
        /// </summary>
        private static IEnumerator Mobiliando(Registro r, Vector3 mesa, bool automatica)
        {
            bool pronta = false;
            List<Container> baus = null;
            Action<bool> concluir = delegate(bool ok) { pronta = ok; };
            Player jogador = Player.m_localPlayer;
            long criador = Dono.DaObra();
            // Retries area readiness every frame for up to 10 seconds before telling the player to
            // come closer.
            float limite = Time.unscaledTime + 10f;
            do
            {
                yield return AreaProntaEmPartes(r, concluir);
                if (pronta)
                    break;
                yield return null;
            }
            while (Time.unscaledTime < limite);
            if (!pronta)
            {
                Plugin.Avisar("chegue mais perto (até 60 m do centro)");
                yield break;
            }
            // The run continues only if the capture produced an index, a new generation actually
            // ran and the index is under a second old; otherwise it ends without a message.
            int prova = r.Captura;
            yield return CapturarIndice(r);
            if (r.Cena == null || r.Captura == prova || Time.unscaledTime - r.CenaEm > 1f)
                yield break;
            // A build whose structure is mostly gone loses its record instead of getting
            // furniture.
            if (!EstruturaInteira(r))
            {
                Rede.Registrar("pendências descartadas: estrutura de " + r.Planta
                    + " não está mais no lugar");
                Apagar(r);
                yield break;
            }
            // Clearing the stamp makes ReporEmPartes run now despite its 4-second throttle.
            r.ConferidaEm = -1000f;
            yield return ReporEmPartes(r);
            // Pending items already standing, with the build owner as creator, are filed as done;
            // i-- keeps the loop on the element that slid into the removed slot.
            for (int i = 0; i < r.Pendentes.Count; i++)
            {
                if (Orcamento.Acabou())
                    yield return null;
                if (Conferida(r.Pendentes[i], criador, r))
                {
                    Feita(r, r.Pendentes[i]);
                    r.Pendentes.RemoveAt(i);
                    i--;
                }
            }
            if (r.Pendentes.Count == 0)
            {
                Concluir(r);
                yield break;
            }
            baus = null;
            yield return BausEmPartes(r, delegate(List<Container> achados) { baus = achados; });
            // Claims network ownership of each chest, then waits a frame and keeps only chests
            // that are owned and not in use.
            foreach (Container c in baus)
            {
                if (Orcamento.Acabou())
                    yield return null;
                ZNetView nv = BauDaObra.Rede(c);
                if (nv != null && nv.IsValid())
                    nv.ClaimOwnership();
            }
            yield return null;
            baus = baus.FindAll(delegate(Container c) {
                return c != null && !c.IsInUse() && BauDaObra.Rede(c) != null && BauDaObra.Rede(c).IsOwner();
            });
            // Working copy of the stock that is decreased for each chosen piece, so two pieces
            // cannot count the same material.
            var estoque = Estoque(baus);
            var lista = new List<Item>();
            var destino = new Dictionary<Item, Piece>();
            string faltou = null;
            var pecasMobilia = new List<Peca>();
            var mapaPeca = new Dictionary<Peca, Item>();
            // Pending items with an unknown prefab are skipped and stay pending; the map leads
            // each Peca back to its item.
            foreach (Item i in r.Pendentes)
            {
                if (Orcamento.Acabou())
                    yield return null;
                Piece ps = Modelo(i.Nome);
                if (ps == null)
                    continue;
                pecasMobilia.Add(new Peca { Nome = i.Nome, Piece = ps, Prefab = ps.gameObject, Pos = i.Pos,
                    Rot = i.Rot });
                mapaPeca[pecasMobilia[pecasMobilia.Count - 1]] = i;
            }
            var usadas = new List<Peca>();
            // Goes through EstacoesObra.Ordenar's order and keeps a piece only if its station is
            // available with the pieces already chosen, Gate allows it and its recipe fits the
            // remaining stock.
            foreach (Peca pc in EstacoesObra.Ordenar(pecasMobilia, mesa))
            {
                if (Orcamento.Acabou())
                    yield return null;
                Item i = mapaPeca[pc];
                Piece ps = pc.Piece;
                string motivo;
                if (!EstacoesObra.Disponivel(ps, mesa, usadas)
                    || !Gate.PermitirPeca(ps, out motivo))
                    continue;
                Dictionary<string, int> receita = Receita(ps);
                if (!RegraConfortoPendente.Cabe(receita, estoque))
                {
                    // Only the first missing resource of the first unaffordable piece is kept for
                    // the message.
                    if (faltou == null)
                        foreach (KeyValuePair<string, int> kv in receita)
                        {
                            if (Orcamento.Acabou())
                                yield return null;
                            int t;
                            estoque.TryGetValue(kv.Key, out t);
                            if (t < kv.Value)
                            {
                                faltou = kv.Key;
                                break;
                            }
                        }
                    continue;
                }
                foreach (KeyValuePair<string, int> kv in receita)
                {
                    if (Orcamento.Acabou())
                        yield return null;
                    int t = estoque[kv.Key];
                    estoque[kv.Key] = t - kv.Value;
                }
                lista.Add(i);
                destino[i] = ps;
                usadas.Add(pc);
            }
            // When nothing can be placed the record is still saved so items moved between lists
            // above persist; automatic runs stay silent.
            if (lista.Count == 0)
            {
                yield return SalvarEmPartes(r);
                if (!automatica)
                    Plugin.Avisar(faltou != null
                        ? "Materiais insuficientes: " + Obra.Nome(faltou) + "."
                        : "Você não pode fazer isso");
                yield break;
            }
            // This local list shadows the static HUD field of the same name, which the HUD code
            // reaches as ConfortoPendente.pedidos.
            var pedidos = new List<Peca>();
            foreach (Item i in lista)
            {
                if (Orcamento.Acabou())
                    yield return null;
                Piece p = destino[i];
                pedidos.Add(new Peca { Nome = i.Nome, Prefab = p.gameObject, Piece = p, Pos = i.Pos, Rot = i.Rot });
            }
            var resultado = new List<Piece>();
            string aprovacao = Gate.Pedir(pedidos, resultado);
            // Waits up to 8 seconds for Gate's answer and then goes on either way; Gate.Consumir
            // decides whether the request stands.
            float limiteResposta = Time.unscaledTime + 8f;
            while (!Gate.Respondeu(aprovacao) && Time.unscaledTime < limiteResposta)
            {
                if (Orcamento.Acabou())
                    yield return null;
                yield return null;
            }
            // Nothing has been withdrawn yet, so ending here needs no refund.
            if (cancelar || mesaOperacao == null || !BancadaObra.PodeUsar(mesaOperacao)
                || Player.m_localPlayer != jogador || jogador == null || jogador.IsDead())
                yield break;
            string motivoRecusa;
            if (!Gate.Consumir(aprovacao, pedidos, resultado, out motivoRecusa))
            {
                Plugin.Dizer("obra recusada: " + motivoRecusa);
                Plugin.Avisar("Você não pode fazer isso");
                yield break;
            }
            // Any chest that changed hands or was opened during approval aborts the run before
            // withdrawal.
            foreach (Container c in baus)
            {
                if (Orcamento.Acabou())
                    yield return null;
                if (c == null || c.IsInUse() || BauDaObra.Rede(c).IsOwner() == false)
                {
                    Plugin.Avisar("Não interaja com os baús durante a construção.");
                    yield break;
                }
            }
            // pago holds what was actually withdrawn, faltaAnterior the total the chosen pieces
            // need, and nomePorRecurso the item object used for refunds.
            var pago = new Dictionary<string, int>();
            var faltaAnterior = new Dictionary<string, int>();
            var nomePorRecurso = new Dictionary<string, GameObject>();
            foreach (Item i in lista)
            {
                if (Orcamento.Acabou())
                    yield return null;
                Piece.Requirement[] rs = destino[i].m_resources;
                for (int n = 0; n < rs.Length; n++)
                {
                    if (Orcamento.Acabou())
                        yield return null;
                    Piece.Requirement q = rs[n];
                    if (q.m_resItem == null || q.m_amount <= 0)
                        continue;
                    string nome = q.m_resItem.m_itemData.m_shared.m_name;
                    int t;
                    faltaAnterior.TryGetValue(nome, out t);
                    faltaAnterior[nome] = t + q.m_amount;
                    nomePorRecurso[nome] = q.m_resItem.gameObject;
                }
            }
            // The real chests are re-counted because their contents may have changed while waiting
            // for approval.
            if (!RegraConfortoPendente.Cabe(faltaAnterior, Estoque(baus)))
            {
                Plugin.Avisar("material mudou durante autorizacao");
                yield break;
            }
            Item coladaEm = null;
            var naoColocadas = new List<Item>();
            try
            {
                // All material is withdrawn before anything is placed, and the finally below
                // refunds whatever is not matched by a standing piece.
                foreach (KeyValuePair<string, int> kv in faltaAnterior)
                {
                    Retirar(baus, kv.Key, kv.Value, delegate(int n) {
                        int t;
                        pago.TryGetValue(kv.Key, out t);
                        pago[kv.Key] = t + n;
                    });
                }
                feitas = 0;
                total = lista.Count;
                foreach (Item i in lista)
                {
                    // Waits on the frame budget and on placement pacing before each piece.
                    while (Orcamento.Acabou() || RitmoObra.Colocacao.Espera(RitmoObra.Colocar))
                        yield return null;
                    // Cancellation, losing the bench, a player change or death, or losing
                    // permission stops placement; the interrupted item is marked as not placed.
                    if (cancelar || mesaOperacao == null || Player.m_localPlayer != jogador || jogador == null
                        || jogador.IsDead() || !Rede.Liberado() || !Rede.Montar)
                    {
                        naoColocadas.Add(i);
                        break;
                    }
                    // A piece whose station is not near the bench is skipped; it stays pending
                    // after verification and its material is refunded.
                    if (!EstacaoPerto(destino[i], mesa))
                        continue;
                    try
                    {
                        // A failed placement is logged and the loop goes on; verification below
                        // decides whether the piece counts.
                        OperacaoSemEfeitos.Colocar(jogador, destino[i], i.Pos, i.Rot);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Mobiliar " + i.Nome + ": " + e.Message);
                    }
                    // Marks an item placed but not yet indexed, so the finally indexes it if the
                    // coroutine is stopped at the following yield.
                    coladaEm = i;
                    if (Orcamento.Acabou())
                        yield return null;
                    IndexarColocada(r, i);
                    coladaEm = null;
                }
                // Gives the placed pieces half a second to appear before checking them with the
                // build owner as creator.
                yield return new WaitForSeconds(0.5f);
                foreach (Item i in lista)
                {
                    if (Conferida(i, criador, r))
                    {
                        r.Pendentes.Remove(i);
                        Feita(r, i);
                        feitas++;
                    }
                    else if (!naoColocadas.Contains(i))
                        naoColocadas.Add(i);
                }
                // If cancelled or the record was deleted meanwhile, the record is saved only if it
                // still exists; the finally still refunds.
                if (cancelar || registros.Contains(r) == false)
                {
                    if (registros.Contains(r))
                        yield return SalvarEmPartes(r);
                    yield break;
                }
                Rede.Registrar("mobiliar " + r.Planta + ": " + feitas + "/" + total
                    + " colocadas; restam " + r.Pendentes.Count);
                // Everything placed completes the build; otherwise the remaining pending list is
                // saved.
                if (r.Pendentes.Count == 0)
                    Concluir(r);
                else
                {
                    yield return SalvarEmPartes(r);
                    if (naoColocadas.Count > 0)
                        Plugin.Avisar("colocadas " + feitas + "/" + total
                            + "; material do resto devolvido");
                }
            }
            finally
            {
                // Refund is what was paid minus the recipe of each piece found standing, floored
                // at 0: 10 wood paid for two pieces of 4 wood with one standing returns 6.
                if (coladaEm != null)
                    IndexarColocada(r, coladaEm);
                foreach (Item i in lista)
                {
                    if (!Conferida(i, criador, r))
                        continue;
                    foreach (KeyValuePair<string, int> kv in Receita(destino[i]))
                    {
                        int dado;
                        if (pago.TryGetValue(kv.Key, out dado))
                            pago[kv.Key] = Math.Max(0, dado - kv.Value);
                    }
                }
                // Refunds go into the first remaining chest, or to the bench position when none is
                // left.
                Container devolver = baus.FirstOrDefault(c => c != null);
                foreach (KeyValuePair<string, int> kv in pago)
                    if (kv.Value > 0)
                        Obra.Devolver(devolver != null ? devolver.GetInventory() : null,
                            devolver != null ? devolver.transform.position : mesa,
                            nomePorRecurso[kv.Key], kv.Value);
            }
        }

        /// <summary>
        /// True while a PrepararLista coroutine runs, so OnGUI does not start a second one.
        /// </summary>
        static bool montandoLista;

        /// <summary>
        /// Steps CalcularLista only while no placement runs, the same player is present and Obra is
        /// idle; otherwise it stops early and leaves the last published list in place.
        /// </summary>
        static IEnumerator PrepararLista(Player jogador)
        {
            montandoLista = true;
            IEnumerator e = TrabalhoObra.Percorrer(CalcularLista(jogador));
            try
            {
                while (!trabalhando && Player.m_localPlayer == jogador && Obra.Fase == Obra.Estado.Nenhuma)
                {
                    bool mais;
                    try
                    {
                        mais = e.MoveNext();
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("Lista da obra: " + ex.Message);
                        mais = false;
                    }
                    if (!mais)
                        yield break;
                    yield return e.Current;
                }
            }
            finally
            {
                ((IDisposable)e).Dispose();
                montandoLista = false;
            }
        }

        /// <summary>
        /// Refreshes the index of each record whose edge lies within Perto of the player, then
        /// picks the nearest existing record and computes its list, or clears the shown record when
        /// none qualifies.
        /// </summary>
        private static IEnumerator CalcularLista(Player jogador)
        {
            foreach (Registro r in registros.ToArray())
            {
                Vector3 d = r.Centro - jogador.transform.position;
                d.y = 0;
                if (d.magnitude - r.Raio < Perto)
                    yield return CapturarIndice(r);
            }
            Registro mais = MaisPerto(jogador.transform.position);
            if (mais == null)
            {
                mostrado = null;
                yield break;
            }
            yield return MontarEmPartes(mais);
        }

        /// <summary>
        /// Computes what the pending pieces need, split into structure and furniture by
        /// EstacoesObra.Estrutura, compares it with chest stock and publishes the result for the
        /// HUD.
        /// </summary>
        private static IEnumerator MontarEmPartes(Registro r)
        {
            List<Container> baus = null;
            var estabilidade = new Dictionary<string, bool>();
            var faltas = new List<KeyValuePair<string, int>>();
            var tem = new Dictionary<string, int>();
            var estruturaFalta = new List<KeyValuePair<string, int>>();
            var mobiliaFalta = new List<KeyValuePair<string, int>>();
            // Items that fell since the last check are put back into pending first, so their cost
            // is included.
            yield return ReporEmPartes(r);
            var mobilia = new Dictionary<string, int>();
            var estrutura = new Dictionary<string, int>();
            estabilidade.Clear();
            Vector3 origem = Origem(r);
            var pecas = new List<Peca>();
            foreach (Item i in r.Pendentes)
            {
                if (Orcamento.Acabou())
                    yield return null;
                Piece p = Modelo(i.Nome);
                if (p != null)
                    pecas.Add(new Peca { Nome = i.Nome, Piece = p, Pos = i.Pos, Rot = i.Rot });
            }
            var grupo = EstacoesObra.Estrutura(pecas, origem);
            List<EstacoesObra.Exigencia> estEstrutura = EstacoesObra.Exigencias(
                pecas.FindAll(p => grupo.Contains(p)), origem);
            List<EstacoesObra.Exigencia> estMobilia = EstacoesObra.Exigencias(
                pecas.FindAll(p => !grupo.Contains(p)), origem);
            foreach (Peca pc in pecas)
            {
                if (Orcamento.Acabou())
                    yield return null;
                Piece p = pc.Piece;
                bool estrutural = grupo.Contains(pc);
                foreach (KeyValuePair<string, int> kv in Receita(p))
                {
                    if (Orcamento.Acabou())
                        yield return null;
                    Dictionary<string, int> alvo = estrutural ? estrutura : mobilia;
                    int t;
                    alvo.TryGetValue(kv.Key, out t);
                    alvo[kv.Key] = t + kv.Value;
                }
                CraftingStation estacao = p.m_craftingStation;
                // Each station is noted once, as false, when it is not near the origin for a piece
                // that needs it.
                if (estacao != null && !estabilidade.ContainsKey(estacao.m_name) && !EstacaoPerto(p, origem))
                    estabilidade[estacao.m_name] = false;
            }
            // Sorts by display name via Obra.Nome in the current culture, so the HUD order follows
            // the player's language.
            Comparison<KeyValuePair<string, int>> ordem = delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b) {
                return String.Compare(Obra.Nome(a.Key), Obra.Nome(b.Key), StringComparison.CurrentCulture);
            };
            faltas.Clear();
            foreach (KeyValuePair<string, int> kv in estrutura)
            {
                if (Orcamento.Acabou())
                    yield return null;
                faltas.Add(kv);
            }
            foreach (KeyValuePair<string, int> kv in mobilia)
            {
                if (Orcamento.Acabou())
                    yield return null;
                faltas.Add(kv);
            }
            baus = null;
            yield return BausEmPartes(r, delegate(List<Container> lista) { baus = lista; });
            tem.Clear();
            foreach (KeyValuePair<string, int> kv in Estoque(baus))
            {
                if (Orcamento.Acabou())
                    yield return null;
                tem[kv.Key] = kv.Value;
            }
            var restante = new Dictionary<string, int>(tem);
            estruturaFalta.Clear();
            mobiliaFalta.Clear();
            // Structure is served from stock first and only what is left covers furniture: 10 wood
            // with structure needing 6 and furniture needing 8 gives no structure shortage, 4
            // left, and a furniture shortage of 4.
            foreach (KeyValuePair<string, int> kv in estrutura)
            {
                if (Orcamento.Acabou())
                    yield return null;
                int naBanca;
                restante.TryGetValue(kv.Key, out naBanca);
                int usa = Math.Min(naBanca, kv.Value);
                restante[kv.Key] = naBanca - usa;
                if (kv.Value - usa > 0)
                    estruturaFalta.Add(new KeyValuePair<string, int>(kv.Key, kv.Value - usa));
            }
            foreach (KeyValuePair<string, int> kv in mobilia)
            {
                if (Orcamento.Acabou())
                    yield return null;
                int naBanca;
                restante.TryGetValue(kv.Key, out naBanca);
                // Furniture gets a line for every resource, with 0 when fully covered, whereas
                // structure lines appear only with a real shortage.
                mobiliaFalta.Add(new KeyValuePair<string, int>(kv.Key, Math.Max(0, kv.Value - naBanca)));
            }
            estruturaFalta.Sort(ordem);
            mobiliaFalta.Sort(ordem);
            // Results are published only if the record still exists and no placement started
            // meanwhile, so the HUD does not show lists for a deleted record or during a run.
            if (registros.Contains(r) && !trabalhando)
            {
                estacoesEstrutura = estEstrutura;
                estacoesMobilia = estMobilia;
                estacoes.Clear();
                foreach (KeyValuePair<string, bool> kv in estabilidade)
                    estacoes[kv.Key] = kv.Value;
                ConfortoPendente.pedidos.Clear();
                ConfortoPendente.pedidos.AddRange(faltas);
                // The local tem shadows the static field, so the static HUD fields are named with
                // the class here.
                ConfortoPendente.tem.Clear();
                foreach (KeyValuePair<string, int> kv in tem)
                    ConfortoPendente.tem[kv.Key] = kv.Value;
                ConfortoPendente.semEstrutura.Clear();
                ConfortoPendente.semEstrutura.AddRange(estruturaFalta);
                ConfortoPendente.faltaMobilia.Clear();
                ConfortoPendente.faltaMobilia.AddRange(mobiliaFalta);
                mostrado = r;
            }
        }
    }
}
