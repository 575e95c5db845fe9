/*
 * Computes target heights for grid cells in terrain shaping. The height change between
 * neighbouring cells stays within a slope limit per step, where a diagonal step counts as
 * 1.4142135, unless the natural terrain or two fixed heights already differ by more. Calcular
 * builds a floor, a ceiling and a preferred height per cell, then uses Envelope to force them into
 * a consistent band, and returns false when no band exists. Cone and Livre build heights from the
 * same kinds of dictionaries and always return a result. PreservarArestasAntigas can add cells to
 * the fixed set. Every overload without an explicit slope reads the shared static Inclinacao.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Architect
{
    // Rampas de terreno: cotas de cada celula da grade limitadas por uma
    // inclinacao maxima por passo (um passo diagonal vale 1.4142135).
    internal static class RampaTerreno
    {
        internal const float InclinacaoGrama = 0.4f;
        internal const float InclinacaoMorro = 3f;

        /// <summary>
        /// Mutable shared state: every overload that takes no slope argument reads this value at
        /// call time, so set it before calling.
        /// </summary>
        internal static float Inclinacao = InclinacaoGrama;

        /// <summary>
        /// The last four entries are diagonals; every loop spots them by both components being
        /// nonzero and scales the slope by 1.4142135.
        /// </summary>
        private static readonly Vector2Int[] passos =
        {
            new Vector2Int(1, 0), new Vector2Int(-1, 0),
            new Vector2Int(0, 1), new Vector2Int(0, -1),
            new Vector2Int(1, 1), new Vector2Int(1, -1),
            new Vector2Int(-1, 1), new Vector2Int(-1, -1)
        };

        // A partir das cotas fixas, ate tres passos de distancia, cada vizinho
        // cujo passo antigo seria ingreme demais volta a sua cota antiga e passa
        // a ser fixo.
        internal static void PreservarArestasAntigas(Dictionary<Vector2Int, float> antes,
            Dictionary<Vector2Int, float> naturais, Dictionary<Vector2Int, float> fixos)
        {
            // Breadth-first step count from the nearest fixed cell. Cells at count 3 are not
            // expanded, so pinning reaches at most three steps out.
            Dictionary<Vector2Int, int> distancia = new Dictionary<Vector2Int, int>();
            foreach (Vector2Int k in fixos.Keys)
            {
                distancia[k] = 0;
            }
            Queue<Vector2Int> fila = new Queue<Vector2Int>(fixos.Keys);
            while (fila.Count > 0)
            {
                Vector2Int k = fila.Dequeue();
                if (distancia[k] >= 3) continue;
                foreach (Vector2Int d in passos)
                {
                    Vector2Int v = k + d;
                    // A cell joins fixos before it is enqueued, so this check also keeps pinned
                    // cells from being visited twice. Fixed cells must have an old height, because
                    // antes[k] is read below.
                    if (fixos.ContainsKey(v) || !antes.TryGetValue(v, out float cota)) continue;
                    distancia[v] = distancia[k] + 1;
                    float h = d.x != 0 && d.y != 0 ? 1.4142135f : 1f;
                    // Old step passes when it is within the slope limit or the natural height
                    // difference, plus a tolerance. Example: Inclinacao 0.4, diagonal, natural
                    // difference 0.2 gives a limit of max(0.566, 0.2) + 0.0001; an old difference
                    // of 1.0 fails, so v is pinned at its old height.
                    bool aresta = Math.Abs(antes[k] - cota)
                        <= Math.Max(Inclinacao * h, Math.Abs(naturais[k] - naturais[v])) + 0.0001f;
                    // Cells whose old step passes are neither pinned nor expanded, so pinning
                    // spreads only along chains of steep old steps.
                    if (aresta) continue;
                    fixos[v] = cota;
                    fila.Enqueue(v);
                }
            }
        }

        // Entrada da fila de prioridade: cota e sequencia de chegada para o
        // desempate entre cotas iguais.
        private sealed class Entrada
        {
            internal Vector2Int K;
            internal float H;
            /// <summary>
            /// SortedSet treats items its comparer calls equal as duplicates. The unique counter
            /// keeps two entries with the same height from both being stored as one.
            /// </summary>
            internal long Id;
        }

        private sealed class Ordem : IComparer<Entrada>
        {
            public int Compare(Entrada a, Entrada b)
            {
                int c = a.H.CompareTo(b.H);
                return c != 0 ? c : a.Id.CompareTo(b.Id);
            }
        }

        /// <summary>
        /// Envelope using the current Inclinacao.
        /// </summary>
        private static Dictionary<Vector2Int, float> Envelope(
            Dictionary<Vector2Int, float> sementes, Dictionary<Vector2Int, float> naturais,
            Dictionary<Vector2Int, float> fixos, bool superior)
        {
            return Envelope(sementes, naturais, fixos, superior, Inclinacao);
        }

        // Envelope das sementes com inclinacao limitada por passo, no estilo
        // Dijkstra. Superior: menor cota que respeita as sementes por cima;
        // inferior: maior cota que respeita as sementes por baixo.
        private static Dictionary<Vector2Int, float> Envelope(
            Dictionary<Vector2Int, float> sementes, Dictionary<Vector2Int, float> naturais,
            Dictionary<Vector2Int, float> fixos, bool superior, float inclinacao)
        {
            // Only seed keys ever enter h, and neighbours missing from h are skipped. The result
            // therefore has exactly the seed keys. Seeds at float.MaxValue (or MinValue when
            // negated) act as unset and take the value reached from real seeds.
            Dictionary<Vector2Int, float> h = new Dictionary<Vector2Int, float>();
            SortedSet<Entrada> entrada = new SortedSet<Entrada>(new Ordem());
            long seq = 0;
            foreach (KeyValuePair<Vector2Int, float> kv in sementes)
            {
                // O envelope inferior e calculado com o sinal trocado.
                float cota = superior ? kv.Value : -kv.Value;
                h[kv.Key] = cota;
                entrada.Add(new Entrada { K = kv.Key, H = cota, Id = seq++ });
            }
            while (entrada.Count > 0)
            {
                // Dijkstra order: the smallest pending value is settled first. On the lower
                // envelope values are negated, so this is the highest real height.
                Entrada x = entrada.Min;
                entrada.Remove(x);
                Vector2Int k = x.K;
                // Skips stale entries left behind after their cell was improved.
                if (x.H != h[k]) continue;
                foreach (Vector2Int d in passos)
                {
                    Vector2Int v = k + d;
                    if (!h.TryGetValue(v, out float ruim)) continue;
                    float h2 = d.x != 0 && d.y != 0 ? 1.4142135f : 1f;
                    float w = Math.Max(inclinacao * h2, Math.Abs(naturais[k] - naturais[v]));
                    // When both ends are fixed, their own difference is also allowed, so two fixed
                    // cells never force each other to move.
                    if (fixos.TryGetValue(k, out float ca) && fixos.TryGetValue(v, out float cb))
                    {
                        w = Math.Max(w, Math.Abs(ca - cb));
                    }
                    // Each cell ends at the minimum over seeds of the seed value plus path cost.
                    // Example: seed 2.0 with a flat orthogonal neighbour seeded MaxValue and slope
                    // 0.4 gives the neighbour 2.4. In the lower case seed -2.0 gives -1.6, which
                    // is restored to 1.6.
                    float novo = x.H + w;
                    // So troca quando o novo valor e estritamente melhor.
                    if (novo >= ruim - 1e-6f) continue;
                    h[v] = novo;
                    entrada.Add(new Entrada { K = v, H = novo, Id = seq++ });
                }
            }
            // Undoes the sign flip, so the lower result is the maximum over seeds of the seed
            // minus path cost.
            if (!superior)
            {
                foreach (Vector2Int k in new List<Vector2Int>(h.Keys))
                {
                    h[k] = -h[k];
                }
            }
            return h;
        }

        /// <summary>
        /// Cone using the current Inclinacao.
        /// </summary>
        internal static Dictionary<Vector2Int, float> Cone(Dictionary<Vector2Int, float> nucleo,
            Dictionary<Vector2Int, float> antes, Dictionary<Vector2Int, float> naturais,
            Dictionary<Vector2Int, float> origens, Dictionary<Vector2Int, float> distancias,
            Dictionary<Vector2Int, float> referencias, Dictionary<Vector2Int, float> fixos)
        {
            return Cone(nucleo, antes, naturais, origens, distancias, referencias, fixos, Inclinacao);
        }

        // Rampa em cone em volta da referencia, depois ajustada por iteracoes
        // ate respeitar a inclinacao entre vizinhos.
        internal static Dictionary<Vector2Int, float> Cone(Dictionary<Vector2Int, float> nucleo,
            Dictionary<Vector2Int, float> antes, Dictionary<Vector2Int, float> naturais,
            Dictionary<Vector2Int, float> origens, Dictionary<Vector2Int, float> distancias,
            Dictionary<Vector2Int, float> referencias, Dictionary<Vector2Int, float> fixos,
            float inclinacao)
        {
            Dictionary<Vector2Int, float> r = new Dictionary<Vector2Int, float>();
            foreach (KeyValuePair<Vector2Int, float> kv in naturais)
            {
                Vector2Int k = kv.Key;
                float n = kv.Value;
                // Core and fixed cells keep their given heights. Cells with no distance or no old
                // height keep the old height, or the natural one when there is none.
                if (nucleo.TryGetValue(k, out float a))
                {
                    r[k] = a;
                    continue;
                }
                if (fixos.TryGetValue(k, out a))
                {
                    r[k] = a;
                    continue;
                }
                if (!distancias.TryGetValue(k, out float d) || !antes.TryGetValue(k, out float ant))
                {
                    r[k] = antes.ContainsKey(k) ? antes[k] : n;
                    continue;
                }
                // A cota antiga fica dentro do cone da referencia e a no maximo
                // oito da cota natural e da origem.
                float dist = (float)Math.Sqrt(d);
                float rf = referencias[k];
                float req = Math.Max(rf - inclinacao * dist, Math.Min(rf + inclinacao * dist, ant));
                float og = origens[k];
                r[k] = Math.Max(Math.Max(n - 8f, og - 8f),
                    Math.Min(Math.Min(n + 8f, og + 8f), req));
            }

            // Core cells, fixed cells and cells outside the distance map are never changed by the
            // passes below.
            bool Barreira(Vector2Int k) => nucleo.ContainsKey(k) || fixos.ContainsKey(k) || !distancias.ContainsKey(k);
            Dictionary<Vector2Int, float> B = new Dictionary<Vector2Int, float>();
            Dictionary<Vector2Int, float> T = new Dictionary<Vector2Int, float>();
            Dictionary<Vector2Int, float> M = new Dictionary<Vector2Int, float>();
            Dictionary<Vector2Int, float> R = new Dictionary<Vector2Int, float>();
            foreach (Vector2Int k in r.Keys)
            {
                // B and T seed core heights as lower and upper limits. M and R do the same for
                // measured heights: fixed cells, or old heights of cells outside the distance map.
                // All other cells are unset extremes.
                bool barreira = nucleo.TryGetValue(k, out float nv);
                B[k] = barreira ? nv : float.MinValue;
                T[k] = barreira ? nv : float.MaxValue;
                float uu = 0f;
                bool medida = !barreira && (fixos.TryGetValue(k, out uu)
                    || (!distancias.ContainsKey(k) && antes.TryGetValue(k, out uu)));
                M[k] = medida ? uu : float.MinValue;
                R[k] = medida ? uu : float.MaxValue;
            }

            // baixo and alto give the band the core forces on each cell; baixoMed and altoMed give
            // the band the measured cells force.
            Dictionary<Vector2Int, float> baixo = Envelope(B, naturais, fixos, false, inclinacao);
            Dictionary<Vector2Int, float> alto = Envelope(T, naturais, fixos, true, inclinacao);
            Dictionary<Vector2Int, float> baixoMed = Envelope(M, naturais, fixos, false, inclinacao);
            Dictionary<Vector2Int, float> altoMed = Envelope(R, naturais, fixos, true, inclinacao);

            // Onde o nucleo cabe mas as cotas medidas entram em conflito com ele,
            // a celula fica presa entre os envelopes do nucleo e nao e mais ajustada.
            HashSet<Vector2Int> afixado = new HashSet<Vector2Int>();
            foreach (Vector2Int k in new List<Vector2Int>(r.Keys))
            {
                if (Barreira(k)) continue;
                if (!antes.TryGetValue(k, out float futuro)) continue;
                // Skipped when the core band itself is empty.
                if (baixo[k] > alto[k] + 0.001f) continue;
                // Skipped when the core and measured bands overlap. Only a real conflict pins the
                // cell.
                if (Math.Max(baixo[k], baixoMed[k]) <= Math.Min(alto[k], altoMed[k]) + 0.001f) continue;
                float og = origens[k];
                float nat = naturais[k];
                // Old height is clamped into the core band, then kept within 8 of the natural and
                // origin heights.
                r[k] = Math.Max(Math.Max(nat - 8f, og - 8f),
                    Math.Min(Math.Min(nat + 8f, og + 8f),
                        Math.Max(baixo[k], Math.Min(alto[k], futuro))));
                afixado.Add(k);
            }

            // As demais celulas sao relaxadas ate nada mudar, com um teto de
            // iteracoes por seguranca.
            List<Vector2Int> Suja = new List<Vector2Int>();
            // All remaining cells are relaxed.
            foreach (Vector2Int k in r.Keys)
            {
                if (Barreira(k) || afixado.Contains(k)) continue;
                Suja.Add(k);
            }
            // In-place sweeps: a change is seen by later cells in the same sweep. Stops after a
            // sweep with no change, or after 600 sweeps.
            for (int mais = 0; mais < 600; mais++)
            {
                bool mudou = false;
                foreach (Vector2Int k in Suja)
                {
                    float anterior = r[k];
                    float poLim = float.MinValue;
                    float poTeto = float.MaxValue;
                    float poLimB = float.MinValue;
                    float poTetoB = float.MaxValue;
                    foreach (Vector2Int d in passos)
                    {
                        Vector2Int v = k + d;
                        // Neighbours outside naturais are ignored, since r has exactly naturais'
                        // keys.
                        if (!r.TryGetValue(v, out float outro)) continue;
                        float h = d.x != 0 && d.y != 0 ? 1.4142135f : 1f;
                        float w = Math.Max(inclinacao * h, Math.Abs(naturais[k] - naturais[v]));
                        poLim = Math.Max(poLim, outro - w);
                        poTeto = Math.Min(poTeto, outro + w);
                        // The B bounds widen the step toward a non-core barrier neighbour to the
                        // old height difference. This lets a cell keep a steep old step next to
                        // fixed or outside cells.
                        if (!nucleo.ContainsKey(v) && Barreira(v)
                            && antes.TryGetValue(v, out float valorVizinho) && antes.TryGetValue(k, out float valorAqui))
                        {
                            w = Math.Max(w, Math.Abs(valorAqui - valorVizinho));
                        }
                        poLimB = Math.Max(poLimB, outro - w);
                        poTetoB = Math.Min(poTetoB, outro + w);
                    }
                    float novo = anterior;
                    // With an empty band, the old height is kept if it fits the widened band.
                    // Otherwise the midpoint is used. Example: flat orthogonal neighbours at 1 and
                    // 3 with slope 0.4 give floor 2.6 and ceiling 1.4, so the cell takes 2.0.
                    if (poLim > poTeto && antes.TryGetValue(k, out float parada)
                        && parada >= poLimB - 0.00001f && parada <= poTetoB + 0.00001f)
                    {
                        novo = parada;
                    }
                    else if (poLim > poTeto)
                    {
                        novo = (poLim + poTeto) / 2f;
                    }
                    else if (anterior > poTeto) novo = poTeto;
                    else if (anterior < poLim) novo = poLim;
                    float og = origens[k];
                    float lp = naturais[k];
                    // Every result stays within 8 of both the natural and the origin height.
                    novo = Math.Max(Math.Max(lp - 8f, og - 8f),
                        Math.Min(Math.Min(lp + 8f, og + 8f), novo));
                    // Changes below 0.00001 are ignored so the loop can settle.
                    if (Math.Abs(novo - anterior) > 0.00001f)
                    {
                        r[k] = novo;
                        mudou = true;
                    }
                }
                if (!mudou) break;
            }
            return r;
        }

        internal static Dictionary<Vector2Int, float> Livre(Dictionary<Vector2Int, float> nucleo, Dictionary<Vector2Int, float> naturais,
            Dictionary<Vector2Int, float> origens, Dictionary<Vector2Int, float> distancias,
            Dictionary<Vector2Int, float> referencias, float largura, Dictionary<Vector2Int, float> fixos)
        {
            Dictionary<Vector2Int, float> r = new Dictionary<Vector2Int, float>();
            foreach (KeyValuePair<Vector2Int, float> kv in naturais)
            {
                Vector2Int k = kv.Key;
                float n = kv.Value;
                if (nucleo.TryGetValue(k, out float a))
                {
                    r[k] = a;
                    continue;
                }
                if (fixos.TryGetValue(k, out a))
                {
                    r[k] = a;
                    continue;
                }
                if (!distancias.TryGetValue(k, out float d))
                {
                    r[k] = n;
                    continue;
                }
                // Blends the natural height toward the reference by the Peso weight: 0 keeps
                // natural, 1 gives the reference. The result is then limited to within 8 of the
                // natural and origin heights. No slope is applied between neighbours.
                float req = n + (referencias[k] - n) * RegraTerraplenagem.Peso((float)Math.Sqrt(d), largura);
                float origem = origens[k];
                r[k] = Math.Max(Math.Max(n - 8f, origem - 8f),
                    Math.Min(Math.Min(n + 8f, origem + 8f), req));
            }
            return r;
        }

        internal static bool Calcular(Dictionary<Vector2Int, float> nucleo, Dictionary<Vector2Int, float> naturais,
            Dictionary<Vector2Int, float> origens, Dictionary<Vector2Int, float> distancias,
            Dictionary<Vector2Int, float> referencias, float largura,
            out Dictionary<Vector2Int, float> alvos)
        {
            // Calcular with no fixed cells.
            return Calcular(nucleo, naturais, origens, distancias, referencias, largura,
                new Dictionary<Vector2Int, float>(), out alvos);
        }

        internal static bool Calcular(Dictionary<Vector2Int, float> nucleo, Dictionary<Vector2Int, float> naturais,
            Dictionary<Vector2Int, float> origens, Dictionary<Vector2Int, float> distancias,
            Dictionary<Vector2Int, float> referencias, float largura, Dictionary<Vector2Int, float> fixos,
            out Dictionary<Vector2Int, float> alvos)
        {
            // c holds floors, d ceilings and e preferred heights. All three are equal on core and
            // fixed cells.
            alvos = new Dictionary<Vector2Int, float>();
            Dictionary<Vector2Int, float> c = new Dictionary<Vector2Int, float>();
            Dictionary<Vector2Int, float> d = new Dictionary<Vector2Int, float>();
            Dictionary<Vector2Int, float> e = new Dictionary<Vector2Int, float>();
            // Range of all core and fixed heights. With none, low stays MaxValue and high stays
            // MinValue, so floor and ceiling both collapse to n.
            float low = float.MaxValue;
            float high = float.MinValue;
            foreach (float cotaNucleo in nucleo.Values)
            {
                low = Math.Min(low, cotaNucleo);
                high = Math.Max(high, cotaNucleo);
            }
            foreach (float cotaFixa in fixos.Values)
            {
                low = Math.Min(low, cotaFixa);
                high = Math.Max(high, cotaFixa);
            }
            foreach (KeyValuePair<Vector2Int, float> kv in naturais)
            {
                Vector2Int k = kv.Key;
                float n = kv.Value;
                if (fixos.TryGetValue(k, out float fixo))
                {
                    // A core cell whose fixed height differs by more than 0.001 cannot be met.
                    if (nucleo.TryGetValue(k, out float x) && Math.Abs(x - fixo) > 0.001f)
                    {
                        return false;
                    }
                    c[k] = d[k] = e[k] = fixo;
                    continue;
                }
                if (nucleo.TryGetValue(k, out float t)) { c[k] = d[k] = e[k] = t; continue; }
                // Cells at or beyond largura, compared in squared distance, or with a neighbour
                // missing from naturais are edges pinned to natural height. Other non-core,
                // non-fixed cells must have an entry in distancias and referencias.
                bool edge = distancias[k] >= largura * largura - 0.0001f;
                foreach (Vector2Int v in passos)
                {
                    if (!naturais.ContainsKey(k + v)) { edge = true; break; }
                }
                float referencia = referencias[k];
                // Example: n 10, low 4, high 6, origin 9 gives a floor of max(4, max(2, 1)) = 4
                // and a ceiling of min(10, min(18, 17)) = 10.
                float pisoAtual = Math.Max(Math.Min(n, low), Math.Max(n - 8f, origens[k] - 8f));
                float tetoAtual = Math.Min(Math.Max(n, high), Math.Min(n + 8f, origens[k] + 8f));
                if (edge) { pisoAtual = tetoAtual = n; }
                if (pisoAtual > tetoAtual + 0.0001f) return false;
                c[k] = pisoAtual; d[k] = tetoAtual;
                e[k] = Math.Max(pisoAtual, Math.Min(tetoAtual, n + (referencia - n) * RegraTerraplenagem.Peso((float)Math.Sqrt(distancias[k]), largura)));
            }
            // at lifts floors and bt lowers ceilings so both respect the slope. A cell whose
            // lifted floor passes its lowered ceiling makes the whole call fail.
            Dictionary<Vector2Int, float> at = Envelope(c, naturais, fixos, false);
            Dictionary<Vector2Int, float> bt = Envelope(d, naturais, fixos, true);
            foreach (Vector2Int k in naturais.Keys)
            {
                if (at[k] > bt[k] + 0.0001f) return false;
                e[k] = Math.Max(at[k], Math.Min(bt[k], e[k]));
            }
            // Raises preferred heights so none falls more than one step below a neighbour. Each
            // result must still lie within its own floor and ceiling, and core cells get their
            // exact height back.
            alvos = Envelope(e, naturais, fixos, false);
            foreach (Vector2Int k in naturais.Keys)
            {
                if (alvos[k] < c[k] - 0.0001f || alvos[k] > d[k] + 0.0001f) return false;
                if (nucleo.ContainsKey(k)) alvos[k] = nucleo[k];
            }
            return true;
        }
    }
}
