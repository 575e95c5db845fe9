/*
 * Coroutines that check a ground-leveling plan (PlanoChao) against the live terrain and then write
 * it into terrain compiler arrays. Work is spread over frames by yielding one frame whenever
 * Orcamento.Acabou() reports true. ValidarProtecaoEmPartes marks the plan with an error if a
 * changed cell is denied by Dono.Acesso or lies inside a plan area. PrepararChao gives every
 * heightmap near a changed cell a compiler and claims its network ownership. ConferirChaoEmPartes
 * re-reads the ground and reports through a callback whether it still matches the plan.
 * AplicarChaoEmPartes runs that check, builds new arrays on copies, confirms the live arrays are
 * untouched, then swaps the copies in and saves, restoring the originals if this throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Architect
{
    internal static partial class Transito
    {
        private static System.Collections.IEnumerator ValidarProtecaoEmPartes(
            Transito.PlanoChao plano)
        {
            // Each area holds its centre in x and z and its radius in y. A cell is blocked when
            // its horizontal distance to the centre is under radius + 0.25. For centre (10, 10)
            // and radius 4, cell (13, 12) is 3.6 away and blocked, while cell (13, 14) is 5 away
            // and allowed.
            List<Vector3> areas = Transito.AreasDoPlano(plano);

            // Only cells for which plano.Muda is true are checked. The first blocked cell sets the
            // error and ends the coroutine, so later cells are not examined.
            foreach (Vector2Int i in plano.Alvos.Keys)
            {
                if (Orcamento.Acabou())
                {
                    yield return null;
                }

                if (!plano.Muda(i))
                {
                    continue;
                }

                Vector3 p = new Vector3(i.x, 0f, i.y);
                if (!Dono.Acesso(p, 0f, false, false)
                    || areas.Any(a =>
                        new Vector2(p.x - a.x, p.z - a.z).magnitude < a.y + 0.25f))
                {
                    plano.Erro = "O terreno ou sua lateral tem proteção.";
                    plano.ErroDemorado = true;
                    yield break;
                }
            }

            yield break;
        }

        internal static System.Collections.IEnumerator PrepararChao(
            Transito.PlanoChao plano)
        {
            // Records whether any compiler had to be created, which adds a longer wait at the end.
            bool criou = false;
            // A set is used so that a heightmap shared by neighbouring cells is handled once. The
            // list perto is reused and cleared for each cell's search within radius 1.
            HashSet<Heightmap> prontos = new HashSet<Heightmap>();
            List<Heightmap> perto = new List<Heightmap>();
            foreach (Vector2Int i in plano.Alvos.Keys)
            {
                if (Orcamento.Acabou())
                {
                    yield return null;
                }

                if (!plano.Muda(i))
                {
                    continue;
                }

                perto.Clear();
                Heightmap.FindHeightmap(
                    new Vector3(i.x, 0f, i.y), 1f, perto);
                foreach (Heightmap hm in perto)
                {
                    if (Orcamento.Acabou())
                    {
                        yield return null;
                    }

                    prontos.Add(hm);
                }
            }

            foreach (Heightmap hm in prontos)
            {
                if (Orcamento.Acabou())
                {
                    yield return null;
                }

                // An existing compiler found at the heightmap's position is reused; otherwise one
                // is created from the heightmap.
                TerrainComp comp = TerrainComp.FindTerrainCompiler(hm.transform.position);
                if (comp == null)
                {
                    comp = hm.GetAndCreateTerrainCompiler();
                    criou = true;
                }

                ZNetView view = comp.GetComponent<ZNetView>();
                // Ownership is claimed only for a valid view owned by someone else. The later
                // check in ConferirChaoEmPartes requires IsOwner for every touched compiler.
                if (view != null && view.IsValid() && !view.IsOwner())
                {
                    view.ClaimOwnership();
                }
            }

            // One frame always passes before returning. When a compiler was created, a further
            // frame and half a second of waiting follow.
            yield return null;
            if (criou)
            {
                yield return null;
                yield return new WaitForSeconds(0.5f);
            }

            yield break;
        }

        internal static System.Collections.IEnumerator ConferirChaoEmPartes(
            Transito.PlanoChao plano, Action<bool> concluir)
        {
            Rastro.Marca("conferir: inicio " + (plano == null ? 0 : plano.Alvos.Count));
            // A missing plan, or one already carrying an error, fails at once. Each failure path
            // here calls concluir(false) and stops, so the caller learns the result through the
            // callback, not through the enumerator.
            if (plano == null || plano.Erro != null)
            {
                concluir(false);
                yield break;
            }

            // Any exception while reading or comparing the current tool settings is treated as a
            // mismatch.
            try
            {
                if (!EnxadaDoJogo.Ler().Igual(plano.Enxada))
                {
                    concluir(false);
                    yield break;
                }
            }
            catch
            {
                concluir(false);
                yield break;
            }

            List<Vector3> areas = Transito.AreasDoPlano(plano);
            // Every target, changed or not, must still read the ground height and origin recorded
            // in Antes and Origens within 0.001. Its base level must equal BaseAntes exactly. Its
            // target value must stay within the limit for both the height and the origin.
            foreach (KeyValuePair<Vector2Int, float> a in plano.Alvos)
            {
                if (Orcamento.Acabou())
                {
                    yield return null;
                }

                float now;
                float altura;
                float origem;
                if (!Transito.LerChao(a.Key, out now, out altura)
                    || !RegraTerraplenagem.DentroDoLimite(a.Value, altura)
                    || Mathf.Abs(now - plano.Antes[a.Key]) > 0.001f
                    || !Transito.LerBaseNivel(a.Key, now, out float baseNow)
                    || baseNow != plano.BaseAntes[a.Key]
                    || !Transito.LerOrigemChao(a.Key, now, out origem)
                    || !RegraTerraplenagem.DentroDoLimite(a.Value, origem)
                    || Mathf.Abs(origem - plano.Origens[a.Key]) > 0.001f)
                {
                    concluir(false);
                    yield break;
                }

                // Only changed cells go on to the access, area and per-vertex checks below.
                if (!plano.Muda(a.Key))
                {
                    continue;
                }

                Vector3 p = new Vector3(a.Key.x, 0f, a.Key.y);
                if (!Dono.Acesso(p, 0f, false, false)
                    || areas.Any(z =>
                        new Vector2(p.x - z.x, p.z - z.z).magnitude < z.y + 0.25f))
                {
                    concluir(false);
                    yield break;
                }

                // A point that yields no vertices fails the check.
                List<Transito.Vertice> fatia = Transito.Vertices(p, false, false);
                if (fatia.Count == 0)
                {
                    concluir(false);
                    yield break;
                }

                foreach (Transito.Vertice v in fatia)
                {
                    if (Orcamento.Acabou())
                    {
                        yield return null;
                    }

                    // The three arrays are read by reflection from the compiler. Each vertex
                    // rechecks height and base level against the plan and dry-runs DeltasFinais
                    // with the planned base from BaseDepois. The vertex index must fit every
                    // array, and the compiler's view must be valid and owned. Nothing is written
                    // here.
                    bool[] mod = Transito.fModAlt.GetValue(v.tc) as bool[];
                    float[] niv = Transito.fNivel.GetValue(v.tc) as float[];
                    float[] sua = Transito.fSuave.GetValue(v.tc) as float[];
                    ZNetView view = v.tc.GetComponent<ZNetView>();
                    int x;
                    int z;
                    v.hm.WorldToVertex(p, out x, out z);
                    float afterH = v.hm.GetHeight(x, z);
                    if (!Transito.LerBaseNivel(v.hm, v.tc, p, afterH, out float baseNivel)
                        || Mathf.Abs(afterH - plano.Antes[a.Key]) > 0.001f
                        || Mathf.Abs(baseNivel - plano.BaseAntes[a.Key]) > 0.001f
                        || !Transito.AlturaBase(v.hm, p, out float alturaAtual)
                        || !Transito.LerOrigemComp(v, p, out float origemAtual)
                        || !plano.BaseDepois.TryGetValue(a.Key, out float alturaAlvo)
                        || !Transito.DeltasFinais(alturaAtual, origemAtual, a.Value, alturaAlvo, out float dif, out float sua_new)
                        || mod == null || niv == null || sua == null || v.i >= mod.Length || v.i >= niv.Length || v.i >= sua.Length
                        || view == null || !view.IsValid() || !view.IsOwner())
                    {
                        concluir(false);
                        yield break;
                    }
                }
            }

            // Reached only after every target and every vertex passed.
            concluir(true);
            yield break;
        }

        internal static System.Collections.IEnumerator AplicarChaoEmPartes(
            Transito.PlanoChao plano, Func<bool> continuar, Action cobrar = null)
        {
            bool confere = false;
            // Yielding the nested enumerator runs the check to completion first. Its result
            // arrives through the lambda that sets confere.
            yield return Transito.ConferirChaoEmPartes(plano, r => confere = r);
            if (!confere)
            {
                throw new InvalidOperationException(
                    "Terreno mudou, está indisponível ou excede os limites do heightmap.");
            }

            // One CopiaChao is kept per compiler. Mod, Nivel and Suave are snapshots of the live
            // arrays, and the Nova arrays are working copies that receive the new values. Several
            // vertices on the same compiler therefore accumulate into one set of arrays, while the
            // live ones stay untouched until commit.
            Dictionary<TerrainComp, Transito.CopiaChao> copias =
                new Dictionary<TerrainComp, Transito.CopiaChao>();
            foreach (KeyValuePair<Vector2Int, float> a in plano.Alvos)
            {
                if (Orcamento.Acabou())
                {
                    yield return null;
                }

                // Polled on each target; a false result aborts with nothing written.
                if (!continuar())
                {
                    throw new InvalidOperationException("A obra foi alterada.");
                }

                if (!plano.Muda(a.Key))
                {
                    continue;
                }

                Vector3 p = new Vector3(a.Key.x, 0f, a.Key.y);
                List<Transito.Vertice> fatia = Transito.Vertices(p, false, false);
                if (fatia.Count == 0)
                {
                    throw new InvalidOperationException("Terreno descarregado.");
                }

                foreach (Transito.Vertice v in fatia)
                {
                    ZNetView view = v.tc.GetComponent<ZNetView>();
                    // Unlike the check, a compiler with no network view is accepted here. One that
                    // has a view must still be valid and owned.
                    if (view != null && (!view.IsValid() || !view.IsOwner()))
                    {
                        throw new InvalidOperationException(
                            "O terreno mudou durante a autorização.");
                    }

                    Transito.CopiaChao c;
                    if (!copias.TryGetValue(v.tc, out c))
                    {
                        c = new Transito.CopiaChao()
                        {
                            Mod = (bool[])((bool[])Transito.fModAlt.GetValue(v.tc)).Clone(),
                            Nivel = (float[])((float[])Transito.fNivel.GetValue(v.tc)).Clone(),
                            Suave = (float[])((float[])Transito.fSuave.GetValue(v.tc)).Clone()
                        };
                        c.NovaMod = (bool[])c.Mod.Clone();
                        c.NovoNivel = (float[])c.Nivel.Clone();
                        c.NovoSuave = (float[])c.Suave.Clone();
                        copias[v.tc] = c;
                    }

                    // DeltasFinais turns the current base height, the origin, the target value and
                    // the planned base into the difference and smoothing values stored at the
                    // vertex index. Failure aborts before any write.
                    if (!Transito.AlturaBase(v.hm, p, out float alturaAtual)
                        || !Transito.LerOrigemComp(v, p, out float origemAtual)
                        || !Transito.DeltasFinais(
                            alturaAtual, origemAtual, a.Value, plano.BaseDepois[a.Key],
                            out float dif, out float sua))
                    {
                        throw new InvalidOperationException(
                            "Os deltas de terreno não podem ser gravados com segurança.");
                    }

                    c.NovoNivel[v.i] = dif;
                    c.NovoSuave[v.i] = sua;
                    c.NovaMod[v.i] = true;
                }
            }

            // After this point no further yields occur, so the final checks, cobrar and the writes
            // all run in one frame.
            if (Orcamento.Acabou())
            {
                yield return null;
            }

            if (!continuar())
            {
                throw new InvalidOperationException("A obra foi alterada.");
            }

            foreach (KeyValuePair<TerrainComp, Transito.CopiaChao> item in copias)
            {
                ZNetView view = item.Key.GetComponent<ZNetView>();
                if (view != null && (!view.IsValid() || !view.IsOwner()))
                {
                    throw new InvalidOperationException(
                        "O terreno mudou durante a autorização.");
                }

                // Each live array must still equal its snapshot element by element. A change made
                // by other code during the earlier yields aborts before anything is charged or
                // written.
                if (!item.Value.Mod.SequenceEqual(
                        (bool[])Transito.fModAlt.GetValue(item.Key))
                    || !item.Value.Nivel.SequenceEqual(
                        (float[])Transito.fNivel.GetValue(item.Key))
                    || !item.Value.Suave.SequenceEqual(
                        (float[])Transito.fSuave.GetValue(item.Key)))
                {
                    throw new InvalidOperationException(
                        "O terreno mudou durante a autorização.");
                }
            }

            // Runs after every check and before the writes, so if it throws, nothing is written.
            // If a later write fails, cobrar is not undone here.
            if (cobrar != null)
            {
                cobrar();
            }

            // Every compiler that gets new arrays is passed to Salvar, both on success and on
            // rollback.
            HashSet<TerrainComp> tocados = new HashSet<TerrainComp>(copias.Keys);
            try
            {
                foreach (KeyValuePair<TerrainComp, Transito.CopiaChao> item in copias)
                {
                    // The field references are replaced with the working arrays rather than edited
                    // in place. This keeps the snapshots intact for the rollback below.
                    Transito.fModAlt.SetValue(item.Key, item.Value.NovaMod);
                    Transito.fNivel.SetValue(item.Key, item.Value.NovoNivel);
                    Transito.fSuave.SetValue(item.Key, item.Value.NovoSuave);
                }

                Transito.Salvar(tocados);
            }
            catch
            {
                // On any failure the snapshot arrays are put back and saved again, and the
                // exception is rethrown to the caller.
                foreach (KeyValuePair<TerrainComp, Transito.CopiaChao> item in copias)
                {
                    Transito.fModAlt.SetValue(item.Key, item.Value.Mod);
                    Transito.fNivel.SetValue(item.Key, item.Value.Nivel);
                    Transito.fSuave.SetValue(item.Key, item.Value.Suave);
                }

                Transito.Salvar(tocados);
                throw;
            }

            yield break;
        }
    }
}
