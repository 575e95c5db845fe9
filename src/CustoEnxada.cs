/*
 * Plans a sequence of terrain strokes that lift the Principal grid points up to their targets, and
 * prices the plan by its number of lifting strokes. Calcular checks the tool settings and point
 * heights, then CalcularAntigo runs CalcularUma on copies: once picking the highest candidate,
 * then up to twice with a scoring choice, the second also seeded from a set-cover plan built by
 * PlanejarCobertura. CalcularUma alternates smoothing passes, which cost nothing, with single
 * lifts until no candidate remains. DepoisDeElevar is the one side-effect-free simulation of a
 * lift, used for planning, scoring and applying. Only the winning copy's Base and Altura are
 * written back to the caller's points.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Architect
{
    internal static class CustoEnxada
    {
        /// <summary>
        /// Neighbour-list entry: the index into the point list and the planar distance from the
        /// point that owns the list.
        /// </summary>
        private struct Vizinho
        {
            internal int Indice;
            internal float Distancia;
        }
        private static float Limitar(float h, float min, float max)
            {
                return Mathf.Clamp(h, min, max);
            }

        /// <summary>
        /// Tool settings: lift radius, height step and falloff exponent, smoothing radius and
        /// exponent, and stones charged per lift. Igual compares every field exactly, so a NaN
        /// field never compares equal.
        /// </summary>
        internal sealed class Ferramenta
        {
            internal float Raio, Delta, Potencia;
            internal float RaioAlisar, PotenciaAlisar;
            internal int Pedras;
            internal bool Igual(Ferramenta b)
            {
                return b != null && Raio == b.Raio && Delta == b.Delta && Potencia == b.Potencia && RaioAlisar == b.RaioAlisar && PotenciaAlisar == b.PotenciaAlisar && Pedras == b.Pedras;
            }
        }

        /// <summary>
        /// Rounds to the nearest grid cell via floor(v + 0.5), so halves go up: x 2.5 gives 3 and x
        /// -1.5 gives -1. The y component is ignored.
        /// </summary>
        internal static Vector2Int CentroDoGolpe(Vector3 posicao)
        {
            return new Vector2Int(Mathf.FloorToInt(posicao.x + 0.5f), Mathf.FloorToInt(posicao.z + 0.5f));
        }
        /// <summary>
        /// Measures from the point's grid key to the rounded stroke centre, not to the raw
        /// position.
        /// </summary>
        private static float DistanciaDoGolpe(Ponto p, Vector3 posicao)
        {
            Vector2Int c = CentroDoGolpe(posicao);
            float x = p.Chave.x - c.x;
            float z = p.Chave.y - c.y;
            return Mathf.Sqrt(x * x + z * z);
        }

        /// <summary>
        /// Uses the position's y as the reference height and the distance to the rounded centre.
        /// </summary>
        internal static void Elevar(Ponto p, Vector3 posicao, Ferramenta f)
        {
            Elevar(p, posicao.y, DistanciaDoGolpe(p, posicao), f);
        }
        internal static void Alisar(Ponto p, Vector3 posicao, Ferramenta f)
        {
            Alisar(p, posicao.y, DistanciaDoGolpe(p, posicao), f);
        }

        /// <summary>
        /// Simulates a lift on one point without changing it. The outputs stay at the current Base
        /// and Altura when the point lies beyond Raio or the target would be below its height. With
        /// Potencia 0, every point in range gets the full Delta; otherwise influence is (1 -
        /// d/Raio)^Potencia. Example: Raio 4, Delta 1, Potencia 1, d 2, reference 10, Altura 9.8
        /// gives influence 0.5 and target 10.5, capped to 9.8 + 0.5 = 10.3.
        /// </summary>
        private static void DepoisDeElevar(Ponto p, float referencia, float distancia, Ferramenta f, out float baseFinal, out float alturaFinal)
        {
            baseFinal = p.Base;
            alturaFinal = p.Altura;
            if (distancia > f.Raio) return;
            float influencia = 1f;
            if (f.Potencia > 0f)
            {
                influencia = 1f - distancia / f.Raio;
                if (f.Potencia != 1f) influencia = Mathf.Pow(influencia, f.Potencia);
            }
            float desejado = f.Delta * influencia;
            float alvoElevar = referencia + desejado;
            if (alvoElevar < p.Altura) return; // a enxada não rebaixa
            // Caps the rise per stroke at the local step, so a reference far above the point
            // cannot pull it up by more than desejado.
            if (alvoElevar > p.Altura + desejado) alvoElevar = p.Altura + desejado;
            // Simplifies to alvoElevar - Base, the rise measured from the current Base.
            float altura = alvoElevar - p.Altura + (p.Altura - p.Base);
            // Amounts to clamping alvoElevar to Natural ± 8. The lifted surface is flat, so Altura
            // becomes equal to Base.
            baseFinal = p.Natural + Limitar(p.Base - p.Natural + altura, -8f, 8f);
            alturaFinal = baseFinal;
        }

        /// <summary>
        /// Commits the simulated result, so planning and applying share one formula and cannot
        /// disagree.
        /// </summary>
        internal static void Elevar(Ponto p, float referencia, float distancia, Ferramenta f)
        {
            DepoisDeElevar(p, referencia, distancia, f, out float baseFinal, out float alturaFinal);
            p.Base = baseFinal;
            p.Altura = alturaFinal;
        }

        /// <summary>
        /// Pulls Altura toward the reference without touching Base, strongest at the centre: t =
        /// (d/RaioAlisar)^PotenciaAlisar, with an exact cube when the exponent is 3. Points above
        /// the reference are pulled down. The result is clamped to Base ± 1, so smoothing alone
        /// never lifts a point more than one unit over its base. Example: Base 10, Altura 10,
        /// reference 12, d 0 gives a target of 12, clamped to 11.
        /// </summary>
        internal static void Alisar(Ponto p, float referencia, float distancia, Ferramenta f)
        {
            if (distancia > f.RaioAlisar) return;
            float t = distancia / f.RaioAlisar;
            t = f.PotenciaAlisar == 3f ? t * t * t : Mathf.Pow(t, f.PotenciaAlisar);
            float alvo = Mathf.Lerp(p.Altura, referencia, 1f - t);
            p.Altura = p.Base + Limitar(p.Altura - p.Base + (alvo - p.Altura), -1f, 1f);
        }

        /// <summary>
        /// A recorded stroke: its grid centre, its reference height, and whether it was a lift
        /// (true) or a smoothing pass (false).
        /// </summary>
        internal sealed class Acao
        {
            internal Vector2Int Centro;
            internal float Referencia;
            internal bool Elevar;
        }
        /// <summary>
        /// Grid sample. Lifted bases stay within 8 of Natural, Alvo is the target height, and
        /// points marked Principal must reach Alvo for the plan to succeed.
        /// </summary>
        internal sealed class Ponto
        {
            internal Vector2Int Chave;
            internal float Natural, Base, Altura, Alvo;
            internal bool Principal;
        }
        /// <summary>
        /// Plan output: the actions in order, Usos counting only lifts, and Pedras equal to Usos
        /// times the per-lift cost.
        /// </summary>
        internal sealed class Resultado
        {
            internal readonly List<Acao> Acoes = new List<Acao>();
            internal int Usos;
            internal int Pedras;
        }

        /// <summary>
        /// For each point, collects the existing cells within raio, itself included at distance 0,
        /// by scanning a square of half-width ceil(raio). Example: raio 1.5 scans -2..2 but keeps
        /// only the 9 offsets with |x| and |z| at most 1, since (2,0) lies at distance 2.
        /// </summary>
        private static List<Vizinho>[] Vizinhos(List<Ponto> pontos, Dictionary<Vector2Int, int> indices, float raio)
        {
            int r = Mathf.CeilToInt(raio);
            List<Vizinho>[] resultado = new List<Vizinho>[pontos.Count];
            for (int i = 0; i < pontos.Count; i++)
            {
                resultado[i] = new List<Vizinho>();
                Vector2Int c = pontos[i].Chave;
                for (int x = -r; x <= r; x++) for (int z = -r; z <= r; z++)
                {
                    float d = Mathf.Sqrt(x * x + z * z);
                    if (d > raio || !indices.TryGetValue(new Vector2Int(c.x + x, c.y + z), out int j)) continue;
                    resultado[i].Add(new Vizinho { Indice = j, Distancia = d });
                }
            }
            return resultado;
        }

        /// <summary>
        /// Copies each field so a trial plan can mutate its points without touching the caller's
        /// objects.
        /// </summary>
        private static List<Ponto> Copiar(List<Ponto> pontos) {
            List<Ponto> c = new List<Ponto>();
            foreach (Ponto p in pontos) c.Add(new Ponto { Chave = p.Chave, Natural = p.Natural, Base = p.Base, Altura = p.Altura, Alvo = p.Alvo, Principal = p.Principal });
            return c;
        }

        /// <summary>
        /// Picks a small set of lift centres, among Principal points, that brings every lagging
        /// Principal point within smoothing reach. Each centre is scored using its current Altura
        /// as the reference. Returns null when there are over 64 Principal points, nothing needs
        /// lifting, or some needy point is covered by no single centre. It also returns null when
        /// the solver finds nothing or the set is not smaller than half the needy points.
        /// </summary>
        private static Queue<int> PlanejarCobertura(List<Ponto> pontos, List<int> principais, List<Vizinho>[] vizinhos, Ferramenta f)
        {
            if (principais.Count > 64) return null;
            Dictionary<int, int> devem = new Dictionary<int, int>();
            foreach (int i in principais)
                if (pontos[i].Altura < pontos[i].Alvo && pontos[i].Base + 1f < pontos[i].Alvo) devem.Add(i, devem.Count);
            if (devem.Count == 0) return null;
            List<ulong> cobre = new List<ulong>();
            ulong unidos = 0;
            foreach (int i in principais)
            {
                ulong bits = 0;
                foreach (Vizinho v in vizinhos[i])
                {
                    if (!devem.TryGetValue(v.Indice, out int bit)) continue;
                    DepoisDeElevar(pontos[v.Indice], pontos[i].Altura, v.Distancia, f, out float final, out _);
                    // A centre covers a needy point when the simulated base plus the one-unit
                    // smoothing allowance reaches Alvo.
                    if (final + 1f >= pontos[v.Indice].Alvo) bits |= 1UL << bit;
                }
                cobre.Add(bits);
                unidos |= bits;
            }
            // Mask of all needy bits. The case of 64 is handled separately because 1UL << 64
            // shifts by 0 in C#, and subtracting one would then give an empty mask.
            ulong todos = devem.Count == 64 ? ulong.MaxValue : (1UL << devem.Count) - 1;
            if (unidos != todos) return null;
            // Resolver receives one mask per Principal point in sorted order, so the numbers it
            // returns are positions in principais and are mapped back below.
            List<int> sobra = CoberturaEnxada.Resolver(cobre, todos);
            // Example: 6 needy points allow at most 2 centres, because 3 would make 3 * 2 >= 6.
            if (sobra == null || sobra.Count * 2 >= devem.Count) return null;
            Queue<int> fila = new Queue<int>();
            foreach (int p in sobra) fila.Enqueue(principais[p]);
            return fila;
        }

        /// <summary>
        /// Rejects unsupported settings and non-finite heights before planning, throwing
        /// InvalidOperationException. Negated tests such as !(Raio &gt; 0) also reject NaN.
        /// </summary>
        internal static Resultado Calcular(List<Ponto> pontos, Ferramenta f) {
            if (f == null || !(f.Raio > 0f) || f.Raio > 8f || !(f.Delta > 0f) || f.Delta > 8f || !(f.RaioAlisar > 0f) || f.RaioAlisar > 8f || !(f.Potencia >= 0f) || !(f.PotenciaAlisar > 0f) || float.IsInfinity(f.Potencia) || float.IsInfinity(f.PotenciaAlisar) || f.Pedras < 0) throw new System.InvalidOperationException("Parâmetros da enxada não suportados.");
            foreach (Ponto p in pontos) if (float.IsNaN(p.Altura) || float.IsInfinity(p.Altura) || float.IsNaN(p.Base) || float.IsInfinity(p.Base) || float.IsNaN(p.Natural) || float.IsInfinity(p.Natural) || !RegraTerraplenagem.DentroDoLimite(p.Alvo, p.Natural)) throw new System.InvalidOperationException("Altura do terreno indisponível ou fora do limite do heightmap.");
            return CalcularAntigo(pontos, f);
        }
        /// <summary>
        /// Runs the greedy plan first on a copy; at one lift or fewer nothing can beat it, so it is
        /// kept. Otherwise it tries scoring mode, then scoring with the cover plan, the latter only
        /// with at most 64 Principal points. A failing attempt is skipped, but an exception from
        /// the greedy run reaches the caller.
        /// </summary>
        internal static Resultado CalcularAntigo(List<Ponto> pontos, Ferramenta f) {
            int nPrin = 0;
            foreach (Ponto m in pontos) if (m.Principal) nPrin++;
            Rastro.Marca("custo: inicio pontos " + pontos.Count + " principais " + nPrin);
            List<Ponto> backup = Copiar(pontos);
            Resultado r = CalcularUma(backup, f, false);
            if (r.Usos <= 1)
            {
                for (int i = 0; i < pontos.Count; i++) { pontos[i].Base = backup[i].Base; pontos[i].Altura = backup[i].Altura; }
                return r;
            }
            // Tenta também o planejamento por cobertura e fica com o de menos usos.
            List<Ponto> melhorPontos = backup;
            Resultado melhor = r;
            // A strictly lower use count is required, so on a tie the earlier plan is kept.
            for (int tentativa = 1; tentativa <= 2; tentativa++)
            {
                if (tentativa == 2 && nPrin > 64) break;
                List<Ponto> copia = Copiar(pontos);
                Resultado outro;
                try { outro = CalcularUma(copia, f, true, tentativa == 2); }
                catch (System.InvalidOperationException) { continue; }
                if (outro.Usos < melhor.Usos) { melhor = outro; melhorPontos = copia; }
            }
            // Only Base and Altura are copied back; the caller's other fields stay as they were.
            for (int i = 0; i < pontos.Count; i++) { pontos[i].Base = melhorPontos[i].Base; pontos[i].Altura = melhorPontos[i].Altura; }
            return melhor;
        }

        /// <summary>
        /// Mutates the given points while planning. Each round repeats smoothing passes until none
        /// applies, then makes one lift and loops. It stops when no lift candidate remains and
        /// throws if a Principal point is still short of its target. The checks repeat Calcular's
        /// because CalcularAntigo is also callable directly.
        /// </summary>
        private static Resultado CalcularUma(List<Ponto> pontos, Ferramenta f, bool cobertura, bool buscar = false)
        {
            if (f == null || !(f.Raio > 0f) || f.Raio > 8f || !(f.Delta > 0f) || f.Delta > 8f || !(f.RaioAlisar > 0f) || f.RaioAlisar > 8f || !(f.Potencia >= 0f) || !(f.PotenciaAlisar > 0f) || float.IsInfinity(f.Potencia) || float.IsInfinity(f.PotenciaAlisar) || f.Pedras < 0) throw new System.InvalidOperationException("Parâmetros da enxada não suportados.");
            Resultado r = new Resultado();
            Dictionary<Vector2Int, int> indices = new Dictionary<Vector2Int, int>();
            List<int> principais = new List<int>();
            for (int i = 0; i < pontos.Count; i++)
            {
                Ponto p = pontos[i];
                if (float.IsNaN(p.Altura) || float.IsInfinity(p.Altura) || float.IsNaN(p.Base) || float.IsInfinity(p.Base) || float.IsNaN(p.Natural) || float.IsInfinity(p.Natural) || !RegraTerraplenagem.DentroDoLimite(p.Alvo, p.Natural)) throw new System.InvalidOperationException("Altura do terreno indisponível ou fora do limite do heightmap.");
                // Dictionary.Add throws on a repeated key, so every Chave must be unique.
                indices.Add(p.Chave, i);
                if (p.Principal) principais.Add(i);
            }
            // Sorts Principal points by descending Altura, ties by x then y, so passes and
            // tie-breaks are deterministic. Example: 7 at (3,3), 5 at (1,2) and 5 at (0,9) come
            // out as (3,3), (0,9), (1,2).
            principais.Sort((a, b) => { int c = pontos[b].Altura.CompareTo(pontos[a].Altura); return c != 0 ? c : pontos[a].Chave.x.CompareTo(pontos[b].Chave.x) == 0 ? pontos[a].Chave.y.CompareTo(pontos[b].Chave.y) : pontos[a].Chave.x.CompareTo(pontos[b].Chave.x); });
            List<Vizinho>[] vizinhos = Vizinhos(pontos, indices, f.Raio);
            List<Vizinho>[] vizinhosAlisar = Vizinhos(pontos, indices, f.RaioAlisar);
            // Snapshot of each starting Altura, not p.Natural. Ceilings for non-Principal
            // neighbours are measured from it.
            float[] natural = new float[pontos.Count];
            for (int i = 0; i < pontos.Count; i++) natural[i] = pontos[i].Altura;
            Queue<int> planejado = null;
            // Caps the total number of actions at 1000 or 128 per point, whichever is larger.
            // checked makes an oversized count throw instead of wrapping.
            int limite = System.Math.Max(1000, checked(pontos.Count * 128)), usos = 0;
            while (true)
            {
                bool avancou = false;
                foreach (int i in principais)
                {
                    Ponto p = pontos[i];
                    if (p.Altura >= p.Alvo) continue;
                    float referencia = p.Altura;
                    // The reference is the highest current height within RaioAlisar, the point
                    // itself included, but never above the point's own target.
                    foreach (Vizinho v in vizinhosAlisar[i]) referencia = Mathf.Max(referencia, pontos[v.Indice].Altura);
                    referencia = Mathf.Min(referencia, p.Alvo);
                    // Alisar cannot lift past Base + 1, so if neither that nor the reference is
                    // above Altura the pass would achieve nothing.
                    if (Mathf.Min(referencia, p.Base + 1f) <= p.Altura) continue;
                    bool geraDegrau = false;
                    // Dry run on copies. This centre is skipped if any neighbour would rise over
                    // its ceiling: Alvo + 0.15 for Principal points, and one unit above the higher
                    // of Alvo and the starting height for the others.
                    foreach (Vizinho v in vizinhosAlisar[i])
                    {
                        Ponto original = pontos[v.Indice];
                        Ponto teste = new Ponto { Chave = original.Chave, Natural = original.Natural, Base = original.Base, Altura = original.Altura, Alvo = original.Alvo };
                        Alisar(teste, referencia, v.Distancia, f);
                        if (teste.Altura <= original.Altura + 0.0001f) continue;
                        float teto = original.Principal ? original.Alvo + 0.15f : System.Math.Max(original.Alvo, natural[v.Indice]) + 1f;
                        if (teste.Altura > teto) { geraDegrau = true; break; }
                    }
                    if (geraDegrau) continue;
                    foreach (Vizinho v in vizinhosAlisar[i]) Alisar(pontos[v.Indice], referencia, v.Distancia, f);
                    // Smoothing counts toward limite but not toward Usos, so it adds no cost.
                    r.Acoes.Add(new Acao { Centro = p.Chave, Referencia = referencia });
                    avancou = true;
                    if (++usos > limite) throw new System.InvalidOperationException("Planejamento da enxada excedeu o limite de ações; nenhuma pedra foi cobrada.");
                }
                // One smoothing pass can enable another, so passes repeat before any lift is
                // chosen.
                if (avancou) continue;

                int melhor = -1;
                int melhorBorda = -1;
                float melhorAltura = float.NegativeInfinity;
                double melhorQueda = -1.0;
                // With search enabled, a new cover plan is computed only once the queue is empty.
                // Queued centres are dropped when no neighbour within Raio is an unfinished
                // Principal point.
                if (buscar && (planejado == null || planejado.Count == 0)) planejado = PlanejarCobertura(pontos, principais, vizinhos, f);
                if (planejado != null)
                    while (planejado.Count > 0 && melhor < 0)
                    {
                        int candidato = planejado.Dequeue();
                        foreach (Vizinho v in vizinhos[candidato])
                            if (pontos[v.Indice].Principal && pontos[v.Indice].Altura < pontos[v.Indice].Alvo) { melhor = candidato; break; }
                    }
                // Lift candidates: every point within Raio of an unfinished Principal point, each
                // taken once, in first-seen order.
                System.Collections.Generic.List<int> apoios = new System.Collections.Generic.List<int>();
                System.Collections.Generic.HashSet<int> apoiosUnicos = new System.Collections.Generic.HashSet<int>();
                foreach (int principal in principais)
                {
                    if (pontos[principal].Altura >= pontos[principal].Alvo) continue;
                    foreach (Vizinho v in vizinhos[principal])
                        if (apoiosUnicos.Add(v.Indice)) apoios.Add(v.Indice);
                }
                // Three passes with growing overshoot tolerance: 0.15, then 1, then unlimited. A
                // later pass runs only if the earlier ones found no centre, and the last pass
                // skips the overshoot check.
                for (int modo = 0; modo < 3 && melhor < 0; modo++)
                {
                    float tolerancia = modo == 0 ? 0.15f : modo == 1 ? 1f : float.MaxValue;
                    foreach (int i in apoios)
                    {
                    // Greedy mode takes the highest candidate still below its own Alvo; the
                    // tolerance passes make no difference here.
                    if (!cobertura)
                    {
                        if (pontos[i].Altura < pontos[i].Alvo && pontos[i].Altura > melhorAltura)
                        {
                            melhor = i;
                            melhorAltura = pontos[i].Altura;
                        }
                        continue;
                    }
                    int encerra = 0;
                    double queda = 0;
                    float referencia = pontos[i].Altura;
                    // Rejects a centre whose lift would push a neighbour above its ceiling plus
                    // the tolerance. The ceiling is Alvo for Principal points and the higher of
                    // Alvo and the starting height for others.
                    if (modo < 2)
                    {
                    bool geraDegrau = false;
                    foreach (Vizinho v in vizinhos[i])
                    {
                        Ponto fonte = pontos[v.Indice];
                        DepoisDeElevar(fonte, referencia, v.Distancia, f, out _, out float alturaDestino);
                        if (alturaDestino <= fonte.Altura + 0.0001f) continue;
                        float teto = (fonte.Principal ? fonte.Alvo : System.Math.Max(fonte.Alvo, natural[v.Indice])) + tolerancia;
                        if (alturaDestino > teto + 0.0001f) { geraDegrau = true; break; }
                    }
                    if (geraDegrau) continue;
                    }
                    // Scores a lift at this centre's height over unfinished Principal neighbours.
                    // queda adds the gain in reach min(Alvo, Base + 1) plus the gain in Altura
                    // capped at Alvo; encerra counts points whose Base + 1 newly reaches Alvo.
                    // Example: Alvo 12, Base 10, Altura 10.5, new base 11.2 gives reach 11 to 12
                    // (+1) and height +0.7, so queda is 1.7 and encerra is 1.
                    foreach (Vizinho v in vizinhos[i])
                    {
                        Ponto principal = pontos[v.Indice];
                        if (!principal.Principal || principal.Altura >= principal.Alvo) continue;
                        DepoisDeElevar(principal, referencia, v.Distancia, f, out float baseNova, out float alturaNova);
                        float antes = Mathf.Min(principal.Alvo, principal.Base + 1f);
                        float depois = Mathf.Min(principal.Alvo, baseNova + 1f);
                        if (depois > antes) queda += (double)depois - antes;
                        if (principal.Base + 1f < principal.Alvo && baseNova + 1f >= principal.Alvo) encerra++;
                        if (alturaNova > principal.Altura) queda += System.Math.Max(0d, (double)Mathf.Min(alturaNova, principal.Alvo) - principal.Altura);
                    }
                    if (queda <= 0) continue;
                    // Ranks candidates by most points finished, then largest queda, then highest
                    // reference. Because melhorBorda starts at -1, the first positive score always
                    // wins.
                    if (encerra > melhorBorda || encerra == melhorBorda && (queda > melhorQueda || queda == melhorQueda && referencia > melhorAltura))
                    {
                        melhor = i;
                        melhorBorda = encerra;
                        melhorAltura = referencia;
                        melhorQueda = queda;
                    }
                }
                }
                // No candidate is left, so the loop stops and the final check decides success.
                if (melhor < 0) break;
                Ponto alvo = pontos[melhor];
                float altura = alvo.Altura;
                bool deslocou = false;
                // Detects beforehand whether the lift changes any neighbour. The lift is still
                // applied, but a stroke that moves nothing throws, since the same state would
                // select it again.
                foreach (Vizinho v in vizinhos[melhor])
                {
                    Ponto antes = pontos[v.Indice];
                    DepoisDeElevar(antes, altura, v.Distancia, f, out float baseAntes, out float alturaAntes);
                    if (baseAntes != antes.Base || alturaAntes != antes.Altura) deslocou = true;
                }
                foreach (Vizinho v in vizinhos[melhor]) Elevar(pontos[v.Indice], altura, v.Distancia, f);
                if (!deslocou) throw new System.InvalidOperationException("Não é possível elevar este terreno com a enxada.");
                r.Acoes.Add(new Acao { Centro = alvo.Chave, Referencia = altura, Elevar = true });
                r.Usos++;
                if (++usos > limite) throw new System.InvalidOperationException("Planejamento da enxada excedeu o limite de ações; nenhuma pedra foi cobrada.");
            }
            // Any Principal point left below Alvo means the sequence failed.
            foreach (Ponto p in pontos) if (p.Principal && p.Altura < p.Alvo) throw new System.InvalidOperationException("A sequência da enxada não alcançou a altura da obra.");
            // Example: 5 lifts at 3 stones each give 15; overflow throws instead of wrapping.
            r.Pedras = checked(r.Usos * f.Pedras);
            return r;
        }
    }
}
