/*
 * Builds a ground-levelling plan as coroutines that pause whenever Orcamento.Acabou reports the
 * time budget spent, so large terrains are processed across several frames. The entry coroutine
 * compares the request with the cached plan and returns that plan when every input still matches;
 * otherwise it builds a new plan and replaces all cache fields together. Target heights per
 * snapped vertex come either from a terrain file (local coordinates rotated and offset by the
 * anchor) or from the natural ground under the work. Anchor and rotation are also kept in static
 * fields, which the inverse-rotation helper later reads when trimming ramps. Results are passed
 * back through callbacks rather than return values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Architect
{
    internal static partial class Transito
    {
        /// <summary>
        /// Hands the plan to concluir exactly once on every path, including the early error paths,
        /// so callers can wait on the coroutine and then read what the callback stored.
        /// </summary>
        internal static IEnumerator PlanejarChaoEmPartes(string arquivo, Vector3 ancora, float giro, bool nivelar, Action<PlanoChao> concluir)
        {
            // Starts false, so with no cached plan the reuse test below always fails and a new
            // plan is built.
            bool mesmaLeitura = false;
            if (cachePlano != null)
            {
                // Only runs when a cached plan exists; its answer is one of the reuse conditions
                // checked below.
                yield return MesmaLeituraEmPartes(cachePlano, r => mesmaLeitura = r);
            }

            CustoEnxada.Ferramenta enxada;
            // A failure to read the tool becomes a plan carrying the error message, not an
            // exception thrown out of the coroutine.
            try
            {
                enxada = EnxadaDoJogo.Ler();
            }
            catch (InvalidOperationException e)
            {
                concluir(new PlanoChao { Erro = e.Message });
                yield break;
            }

            // Hash of every cell's position, base, type, read flag and rock data, seeded with 17
            // and combined by multiplying by 31. It detects terrain changes between calls; when
            // nivelar is false it stays 17.
            int assinatura = 17;
            if (nivelar)
            {
                foreach (Terreno.Celula c in Terreno.Celulas)
                {
                    if (Orcamento.Acabou()) yield return null;
                    assinatura = assinatura * 31 + c.W.x.GetHashCode();
                    assinatura = assinatura * 31 + c.W.z.GetHashCode();
                    assinatura = assinatura * 31 + c.Base.GetHashCode();
                    assinatura = assinatura * 31 + c.Tipo;
                    assinatura = assinatura * 31 + c.Lida.GetHashCode();
                    assinatura = assinatura * 31 + c.Rocha.GetHashCode();
                    assinatura = assinatura * 31 + c.TopoRocha.GetHashCode();
                }
            }
            // The terrain file's write time is part of the cache key, so editing the file forces a
            // rebuild even when its name is unchanged.
            DateTime data = arquivo != null ? File.GetLastWriteTimeUtc(ArqTerreno(arquivo)) : DateTime.MinValue;
            // A cached error plan is reused only when flagged ErroDemorado and younger than five
            // seconds; any other cached error is rebuilt. Anchor components and rotation are
            // compared exactly, with no tolerance.
            if (cachePlano != null
                && cacheRampa == RampaLados
                && (cachePlano.Erro == null || (cachePlano.ErroDemorado && (DateTime.UtcNow - cacheQuando).TotalSeconds < 5))
                && enxada.Igual(cachePlano.Enxada) && arquivo == cacheArquivo && data == cacheData && nivelar == cacheNivelar
                && assinatura == cacheAssinatura
                && ancora.x == cacheAncora.x && ancora.y == cacheAncora.y && ancora.z == cacheAncora.z
                && giro == cacheGiro && mesmaLeitura)
            {
                if (cachePlano.Erro != null)
                {
                    concluir(cachePlano);
                    yield break;
                }
                // A reused valid plan is still checked by ValidarProtecaoEmPartes before being
                // returned, since that state is not part of the cache key.
                yield return ValidarProtecaoEmPartes(cachePlano);
                concluir(cachePlano);
                yield break;
            }

            PlanoChao pronto = null;
            yield return CriarPlanoChaoEmPartes(arquivo, ancora, giro, nivelar, enxada, r => pronto = r);
            // Every cache field is overwritten together, even when the new plan holds an error, so
            // the next call compares against this exact request.
            cachePlano = pronto;
            cacheQuando = DateTime.UtcNow;
            cacheRampa = RampaLados;
            cacheArquivo = arquivo;
            cacheData = data;
            cacheNivelar = nivelar;
            cacheAssinatura = assinatura;
            cacheAncora = ancora;
            cacheGiro = giro;
            concluir(cachePlano);
        }

        private static IEnumerator CriarPlanoChaoEmPartes(string arquivo, Vector3 ancora, float giro, bool nivelar, CustoEnxada.Ferramenta enxada, Action<PlanoChao> concluir)
        {
            var alvos = new Dictionary<Vector2Int, float>();
            var continuas = new Dictionary<Vector2Int, float>();
            // Kept in static fields because GiroInverso.ParaLocal reads planoAncora, and
            // TirarRampaEmPartes reads planoGiro, after this method returns.
            planoAncora = ancora;
            planoGiro = giro;
            if (arquivo != null)
            {
                Quaternion rot = Quaternion.Euler(0f, giro, 0f);
                string[] linhas = File.ReadAllLines(ArqTerreno(arquivo));
                for (int i = 0; i < linhas.Length; i++)
                {
                    if (Orcamento.Acabou()) yield return null;
                    string[] p = linhas[i].Split('|');
                    // A line with exactly three fields is read as x|z|height; with more fields the
                    // first one is a tag, and only lines tagged "h" are used. Malformed lines are
                    // skipped silently.
                    int off = p.Length == 3 ? 0 : 1;
                    if (p.Length >= off + 3 && !(off == 1 && p[0] != "h"))
                    {
                        // The local (x, z) is rotated about Y by giro, offset by the anchor and
                        // snapped with RegraTerraplenagem.Vertice; the height is relative to the
                        // anchor's Y. A later line with the same snapped vertex overwrites an
                        // earlier one.
                        Vector3 wa = ancora + rot * new Vector3(float.Parse(p[off], C), 0f, float.Parse(p[off + 1], C));
                        alvos[new Vector2Int(RegraTerraplenagem.Vertice(wa.x), RegraTerraplenagem.Vertice(wa.z))] =
                            ancora.y + float.Parse(p[off + 2], C);
                    }
                }
            }
            else if (nivelar)
            {
                foreach (Terreno.Celula c in Terreno.Celulas)
                {
                    if (Orcamento.Acabou()) yield return null;
                    // Only type-0 cells count. A single unread cell or a rock sticking more than
                    // 0.1 above its target aborts the whole plan with an error.
                    if (c.Tipo != 0) continue;
                    if (!c.Lida)
                    {
                        concluir(new PlanoChao { Erro = "Terreno ainda não carregado." });
                        yield break;
                    }
                    if (c.Rocha && c.TopoRocha > ancora.y + c.Base + 0.1f)
                    {
                        concluir(new PlanoChao { Erro = "Remova a rocha antes de aplainar." });
                        yield break;
                    }
                    Vector2Int w = new Vector2Int(RegraTerraplenagem.Vertice(c.W.x), RegraTerraplenagem.Vertice(c.W.z));
                    float b = ancora.y + c.Base;
                    // When several cells snap to one vertex, the lowest target wins.
                    if (alvos.TryGetValue(w, out float atual)) b = Mathf.Min(b, atual);
                    alvos[w] = b;
                }
                yield return AcertarGiradaEmPartes(alvos, ancora, giro, true);
            }
            // With no file and nivelar false, alvos is still empty at this point and is passed on
            // as is.
            yield return PlanejarAlvosEmPartes(alvos, continuas, enxada, arquivo != null, concluir);
        }

        private sealed class GiroAncorado
        {
            public double cg;
            public double sg;
            public Vector3 ancora;

            public Vector2Int ParaLocal(double wx, double wz)
            {
                double dx = wx - ancora.x, dz = wz - ancora.z;
                // Rotates the offset from the anchor. For example, with giro 90 (cg 0, sg 1), dx 2
                // and dz 0 give (0, 2).
                return new Vector2Int((int)Math.Round(dx * cg - dz * sg), (int)Math.Round(dx * sg + dz * cg));
            }
        }

        internal static IEnumerator AcertarGiradaEmPartes(Dictionary<Vector2Int, float> alvos, Vector3 ancora, float giro, bool registrar)
        {
            var conversor = new GiroAncorado();
            conversor.ancora = ancora;
            // The anchor is set before the empty check, but nothing else happens when there are no
            // targets.
            if (alvos.Count == 0) yield break;

            double rad = giro * Math.PI / 180.0;
            conversor.cg = Math.Cos(rad);
            conversor.sg = Math.Sin(rad);
            Func<double, double, Vector2Int> paraLocal = conversor.ParaLocal;

            var natural = new Dictionary<Vector2Int, float>();
            foreach (Terreno.Celula c in Terreno.Celulas)
            {
                if (Orcamento.Acabou()) yield return null;
                if (c.Tipo != 0) continue;
                // Natural base heights are keyed by each cell's rounded local coordinates L;
                // duplicates keep the minimum.
                var k = new Vector2Int(Mathf.RoundToInt(c.L.x), Mathf.RoundToInt(c.L.y));
                natural[k] = natural.TryGetValue(k, out float prev) ? Math.Min(prev, c.Base) : c.Base;
            }

            int minX = int.MaxValue, maxX = int.MinValue, minZ = int.MaxValue, maxZ = int.MinValue;
            foreach (Vector2Int k in alvos.Keys)
            {
                if (Orcamento.Acabou()) yield return null;
                minX = Math.Min(minX, k.x);
                maxX = Math.Max(maxX, k.x);
                minZ = Math.Min(minZ, k.y);
                maxZ = Math.Max(maxZ, k.y);
            }

            var novos = new Dictionary<Vector2Int, float>();
            // Every integer vertex inside the bounding box of the targets is checked, so vertices
            // missing from alvos can be added too, wherever the rotated position lands on a known
            // cell.
            for (int lx = minX; lx <= maxX; lx++)
            {
                if (Orcamento.Acabou()) yield return null;
                for (int lz = minZ; lz <= maxZ; lz++)
                {
                    if (Orcamento.Acabou()) yield return null;
                    var key = new Vector2Int(lx, lz);
                    if (!natural.TryGetValue(paraLocal(lx, lz), out float ali)) continue;
                    float novo = ancora.y + ali;
                    // Changes under 0.001 are ignored, so the logged count only includes real
                    // changes.
                    if (!alvos.TryGetValue(key, out float ant) || Mathf.Abs(ant - novo) > 0.001f)
                        novos[key] = novo;
                }
            }
            // Changes are gathered in novos first and applied afterwards, which also gives the
            // count for the log line.
            foreach (KeyValuePair<Vector2Int, float> kv in novos)
            {
                if (Orcamento.Acabou()) yield return null;
                alvos[kv.Key] = kv.Value;
            }
            if (registrar && novos.Count > 0)
                Plugin.Log.LogInfo("Preparar terreno: " + novos.Count + " vértice(s) da obra girada acertados pela célula onde caem");
        }

        private sealed class GiroInverso
        {
            public Quaternion inv;

            public Vector3 ParaLocal(Vector2Int k)
            {
                // Depends on planoAncora set by CriarPlanoChaoEmPartes; rotating by -planoGiro
                // undoes the work's rotation.
                return inv * new Vector3(k.x - planoAncora.x, 0f, k.y - planoAncora.z);
            }
        }

        private static IEnumerator TirarRampaEmPartes(Dictionary<Vector2Int, float> rampa, Dictionary<Vector2Int, float> alvos,
            Dictionary<Vector2Int, float> antes, Dictionary<Vector2Int, float> naturais,
            Dictionary<Vector2Int, float> distancias, Dictionary<Vector2Int, float> fixos)
        {
            var giroInverso = new GiroInverso();
            giroInverso.inv = Quaternion.Euler(0f, -planoGiro, 0f);
            Func<Vector2Int, Vector3> paraLocal = giroInverso.ParaLocal;

            // The work's bounding box is measured in local, unrotated coordinates, so each side
            // can be tested against the letters in RampaLados.
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (Vector2Int k in alvos.Keys)
            {
                if (Orcamento.Acabou()) yield return null;
                Vector3 c = paraLocal(k);
                minX = Mathf.Min(minX, c.x);
                maxX = Mathf.Max(maxX, c.x);
                minZ = Mathf.Min(minZ, c.z);
                maxZ = Mathf.Max(maxZ, c.z);
            }

            string lados = RampaLados;
            // Loops over a copy of the keys because rampa is written inside the loop.
            foreach (Vector2Int k in new List<Vector2Int>(rampa.Keys))
            {
                if (Orcamento.Acabou()) yield return null;
                if (alvos.ContainsKey(k)) continue;
                Vector3 c = paraLocal(k);
                // "-" forbids ramps on every side. Otherwise each side beyond the box by more than
                // 0.5 needs its letter, F front, T back, D right, E left; a corner needs both
                // letters. For example, with "FD" a point left of the box is refused.
                bool pode = lados != "-";
                if (pode && c.z > maxZ + 0.5f) pode = lados.IndexOf('F') >= 0;
                if (pode && c.z < minZ - 0.5f) pode = lados.IndexOf('T') >= 0;
                if (pode && c.x > maxX + 0.5f) pode = lados.IndexOf('D') >= 0;
                if (pode && c.x < minX - 0.5f) pode = lados.IndexOf('E') >= 0;
                if (pode) continue;
                // A refused point takes, in order: its fixed height, no change if it lies within
                // PatamarSemRampa, its previous height, or its natural height.
                if (fixos.TryGetValue(k, out float altura)) { rampa[k] = altura; continue; }
                if (distancias.TryGetValue(k, out float distancia) && distancia <= PatamarSemRampa) continue;
                if (antes.TryGetValue(k, out altura)) { rampa[k] = altura; continue; }
                if (naturais.TryGetValue(k, out altura)) rampa[k] = altura;
            }
        }

        private sealed partial class ContextoTerreno
        {
            public ContextoPlano contexto;
            public Dictionary<Vector2Int, float> distancias;
            public Dictionary<Vector2Int, float> referencias;
            public Dictionary<Vector2Int, float> naturais;
            public Dictionary<Vector2Int, float> origens;
            public Dictionary<Vector2Int, float> antes;
            public Dictionary<Vector2Int, float> fixos;
            public List<HashSet<Vector2Int>> ilhas;

            /// <summary>
            /// Setter used as a coroutine callback to store a result in this shared context.
            /// </summary>
            public void GuardarFixos(Dictionary<Vector2Int, float> r) { fixos = r; }
            public void GuardarIlhas(List<HashSet<Vector2Int>> r) { ilhas = r; }
        }

        private sealed class ContextoPlano
        {
            public PlanoChao plano;
            public List<CustoEnxada.Ponto> custo;
            public Dictionary<Vector2Int, float> alvos;
            public CustoEnxada.Ferramenta enxada;
            public bool chaoGravado;

            public CustoEnxada.Ponto MarcarForaDoNucleo(CustoEnxada.Ponto p)
            {
                // Points outside the plan's Nucleo are copied with Principal set to false; points
                // inside it are returned unchanged.
                if (!plano.Nucleo.ContainsKey(p.Chave))
                    return new CustoEnxada.Ponto { Chave = p.Chave, Natural = p.Natural, Base = p.Base, Altura = p.Altura, Alvo = p.Alvo, Principal = false };
                return p;
            }

            public CustoEnxada.Resultado CalcularCusto()
            {
                // Prices the collected points with the tool stored in this context.
                return CustoEnxada.Calcular(custo, enxada);
            }
        }
    }
}
