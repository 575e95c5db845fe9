/*
 * Coroutine that turns a set of target ground heights per grid cell into a PlanoChao and pauses
 * for a frame whenever Orcamento.Acabou() reports the frame budget spent. It first checks each
 * target against natural and origin ground, then builds a circular band of neighbouring cells and
 * pins cells that must keep their current height: those under pieces, in nature islands, on the
 * band's outer rim, in protected areas or without access. RampaTerrenoNativa.Nativa then computes
 * ramp heights on a worker task, and the result is checked again, priced by CustoEnxada.Calcular
 * and given a clearing area. Error messages go into plano.Erro and reach concluir, but exceptions
 * from the two worker tasks are rethrown, except an InvalidOperationException from the cost step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Architect
{
    internal static partial class Transito
    {
        /// <summary>
        /// When chaoGravado is true, the caller's alvos dictionary is rewritten in place for cells
        /// that conflict with pinned heights, so callers should not rely on it staying unchanged.
        /// </summary>
        private static IEnumerator PlanejarAlvosEmPartes(
            Dictionary<Vector2Int, float> alvos, Dictionary<Vector2Int, float> limites,
            CustoEnxada.Ferramenta enxada, bool chaoGravado, Action<PlanoChao> concluir)
        {
            Rastro.Marca("plano: inicio " + alvos.Count);
            var plano = new PlanoChao { Enxada = enxada };
            // Starting band half-width is the larger tool radius, but never below 3; for example,
            // Raio 2 and RaioAlisar 4 give 4.
            float folga = Mathf.Max(3f, Mathf.Max(enxada.Raio, enxada.RaioAlisar));
            foreach (var par in alvos)
            {
                // The same budget check recurs inside every loop below so that long plans are
                // spread over several frames.
                if (Orcamento.Acabou()) yield return null;
                // The first cell whose ground cannot be read ends the whole plan with an error; no
                // partial plan is produced.
                if (!LerChao(par.Key, out float altura, out float nat))
                {
                    plano.Erro = "Terreno ainda não carregado.";
                    concluir(plano);
                    yield break;
                }
                if (!LerOrigemChao(par.Key, altura, out float origem))
                {
                    plano.Erro = "Aguarde a base do terreno carregar.";
                    concluir(plano);
                    yield break;
                }
                if (!RegraTerraplenagem.DentroDoLimite(par.Value, nat))
                {
                    plano.Erro = "Terreno ultrapassa o limite de 8 m acima ou abaixo do natural.";
                    concluir(plano);
                    yield break;
                }
                if (!RegraTerraplenagem.DentroDoLimite(par.Value, origem))
                {
                    plano.Erro = "Terreno ultrapassa o limite de 8 m da base efetiva da enxada.";
                    concluir(plano);
                    yield break;
                }
                // The band widens to fit the width RegraTerraplenagem.Largura reports for the
                // largest cut or fill among the targets.
                folga = Mathf.Max(folga, RegraTerraplenagem.Largura(par.Value - nat));
                plano.Nucleo[par.Key] = par.Value;
            }
            bool pronto = false;
            var ilhasPreservadas = new HashSet<Vector2Int>();
            // RampaTerreno.Inclinacao is static, so this choice also affects any other code that
            // reads it.
            RampaTerreno.Inclinacao = chaoGravado ? 3f : 0.4f;
            // Minimum band width is 6 for recorded ground and 28 otherwise, on top of the widths
            // gathered above.
            folga = chaoGravado ? Mathf.Max(folga, 6f) : Mathf.Max(folga, 28f);
            for (int tentativa = 0; tentativa < 1 && !pronto; tentativa++)
            {
                if (Orcamento.Acabou()) yield return null;
                var distancias = new Dictionary<Vector2Int, float>();
                var referencias = new Dictionary<Vector2Int, float>();
                // Integer scan radius rounds up, so a folga of 6.5 scans from -7 to 7.
                int raio = Mathf.CeilToInt(folga);
                foreach (var par in alvos)
                {
                    if (Orcamento.Acabou()) yield return null;
                    Vector2Int celula = par.Key;
                    // Interior targets, whose four side neighbours are all targets, are skipped:
                    // only border targets can be nearest to a cell outside the set.
                    if (alvos.ContainsKey(celula + Vector2Int.left)
                        && alvos.ContainsKey(celula + Vector2Int.right)
                        && alvos.ContainsKey(celula + Vector2Int.up)
                        && alvos.ContainsKey(celula + Vector2Int.down)) continue;
                    for (int dx = -raio; dx <= raio; dx++)
                    {
                        if (Orcamento.Acabou()) yield return null;
                        for (int dy = -raio; dy <= raio; dy++)
                        {
                            if (Orcamento.Acabou()) yield return null;
                            // Squared distances are compared, so the band is a disc: with folga 6,
                            // offset (4,4) gives 32 ≤ 36 and is kept, while (5,4) gives 41 and is
                            // dropped.
                            float distancia = dx * dx + dy * dy;
                            if (distancia > folga * folga) continue;
                            Vector2Int vizinho = new Vector2Int(celula.x + dx, celula.y + dy);
                            if (alvos.ContainsKey(vizinho)) continue;
                            // Each band cell keeps the target height of its nearest border target;
                            // on a tie in distance, the lower height wins.
                            if (!distancias.TryGetValue(vizinho, out float anterior) || distancia < anterior)
                            {
                                distancias[vizinho] = distancia;
                                referencias[vizinho] = par.Value;
                            }
                            else if (distancia == anterior)
                                referencias[vizinho] = Mathf.Min(referencias[vizinho], par.Value);
                        }
                    }
                }
                var naturais = new Dictionary<Vector2Int, float>();
                var origens = new Dictionary<Vector2Int, float>();
                var antes = new Dictionary<Vector2Int, float>();
                // Every target and band cell must be readable before the ramp can be computed, so
                // a missing neighbour aborts with its own message.
                List<Vector2Int> todos = new List<Vector2Int>(alvos.Keys);
                todos.AddRange(distancias.Keys);
                foreach (Vector2Int celula in todos)
                {
                    if (Orcamento.Acabou()) yield return null;
                    if (!LerChao(celula, out float altura, out float naturalAntigo))
                    {
                        plano.Erro = "Carregue também o terreno nas laterais da obra.";
                        concluir(plano);
                        yield break;
                    }
                    if (!LerOrigemChao(celula, altura, out float origemAntiga))
                    {
                        plano.Erro = "Aguarde a base do terreno carregar.";
                        concluir(plano);
                        yield break;
                    }
                    naturais[celula] = naturalAntigo;
                    origens[celula] = origemAntiga;
                    antes[celula] = altura;
                }
                Rastro.Marca("plano: faixa " + antes.Count + " largura " + folga);
                Dictionary<Vector2Int, float> fixos = null;
                // The nested enumerator is awaited, and its callback is expected to set fixos
                // before the lines below read it.
                yield return PecasSobreTerreno.LerEmPartes(antes, r => fixos = r);
                Rastro.Marca("plano: fixos " + fixos.Count);
                // Snapshot of the cells pinned by pieces, taken before islands and the rim are
                // added, so those two cases can be told apart later.
                var fixosPreservados = new HashSet<Vector2Int>(fixos.Keys);
                List<HashSet<Vector2Int>> ilhas = null;
                yield return PecasSobreTerreno.IlhasNaturezaEmPartes(antes.Keys,
                    r => ilhas = r);
                Rastro.Marca("plano: ilhas " + ilhas.Count);
                // Nature island cells that are in the band are pinned at their current height.
                foreach (var ilha in ilhas)
                {
                    if (Orcamento.Acabou()) yield return null;
                    foreach (Vector2Int celula in ilha)
                    {
                        if (Orcamento.Acabou()) yield return null;
                        if (antes.TryGetValue(celula, out float alturaFixa)) fixos[celula] = alturaFixa;
                    }
                }
                // Target cells that were pinned only by an island are released, while targets
                // under pieces stay pinned and are checked for conflicts below.
                foreach (Vector2Int celula in alvos.Keys)
                {
                    if (Orcamento.Acabou()) yield return null;
                    if (fixos.ContainsKey(celula) && !fixosPreservados.Contains(celula)) fixos.Remove(celula);
                }
                foreach (var ilha in ilhas)
                {
                    if (Orcamento.Acabou()) yield return null;
                    // Islands are trimmed in place to non-target cells, and these trimmed sets are
                    // what the ramp and the clearing step see.
                    ilha.ExceptWith(alvos.Keys);
                }
                // Any cell missing at least one of its eight neighbours from antes lies on the
                // outer rim and is pinned, so the ramp meets unchanged ground at the band edge.
                foreach (Vector2Int celula in antes.Keys)
                {
                    if (Orcamento.Acabou()) yield return null;
                    foreach (Vector2Int direcao in new[] {
                        new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1),
                        new Vector2Int(1, 1), new Vector2Int(1, -1), new Vector2Int(-1, 1), new Vector2Int(-1, -1) })
                    {
                        if (Orcamento.Acabou()) yield return null;
                        if (!antes.ContainsKey(celula + direcao))
                        {
                            fixos[celula] = antes[celula];
                            break;
                        }
                    }
                }
                // The centroid of the targets; the Max(1, …) divisor avoids dividing by zero when
                // alvos is empty.
                float centroX = 0f, centroZ = 0f;
                foreach (Vector2Int centro in alvos.Keys)
                {
                    if (Orcamento.Acabou()) yield return null;
                    centroX += centro.x; centroZ += centro.y;
                }
                centroX /= Mathf.Max(1, alvos.Count);
                centroZ /= Mathf.Max(1, alvos.Count);
                // Largest distance from the centroid to a target: targets at (0,0) and (4,0) give
                // centre (2,0) and radius 2, and adding folga extends the area query over the
                // band.
                float raioArea = 0f;
                foreach (Vector2Int centro in alvos.Keys)
                {
                    if (Orcamento.Acabou()) yield return null;
                    raioArea = Mathf.Max(raioArea, new Vector2(centro.x - centroX, centro.y - centroZ).magnitude);
                }
                List<Vector3> areas = AreaProtegida.Areas(new Vector3(centroX, 0f, centroZ), raioArea + folga);
                int protegidos = 0;
                foreach (Vector2Int celula in antes.Keys)
                {
                    if (Orcamento.Acabou()) yield return null;
                    // Free band cells inside a protected area, or where Dono.Acesso denies access,
                    // are pinned at their current height and counted.
                    if (!alvos.ContainsKey(celula) && !fixos.ContainsKey(celula))
                    {
                        Vector3 ponto = new Vector3(celula.x, 0f, celula.y);
                        if (areas.Any(area => AreaProtegida.Contem(area, ponto)) || !Dono.Acesso(ponto, 0f, false, false))
                        {
                            fixos[celula] = antes[celula];
                            protegidos++;
                        }
                    }
                }
                if (protegidos > 0)
                    Rastro.Marca("plano: " + protegidos + " pontos da faixa em área protegida ficam como estão");
                Rastro.Marca("plano: rampa tentativa " + tentativa + " fixos " + fixos.Count);
                // Debug dump of every pinned cell next to the trace file; cells pinned as rim,
                // protected or without access are all labelled "borda". Write failures are
                // swallowed.
                if (Rastro.Arquivo != null)
                    try
                    {
                        var texto = new System.Text.StringBuilder();
                        var ilhaPreservada = new HashSet<Vector2Int>();
                        foreach (var ilha in ilhas) ilhaPreservada.UnionWith(ilha);
                        foreach (var fixo in fixos)
                        {
                            string tipo = fixosPreservados.Contains(fixo.Key) ? "peca"
                                : ilhaPreservada.Contains(fixo.Key) ? "ilha" : "borda";
                            texto.Append(fixo.Key.x).Append(' ').Append(fixo.Key.y).Append(' ').Append(tipo).Append(Environment.NewLine);
                        }
                        File.WriteAllText(Path.Combine(Path.GetDirectoryName(Rastro.Arquivo), "architect-presos.txt"),
                            texto.ToString());
                    }
                    catch { /* rastro: nunca interfere */ }
                // With recorded ground, a target whose pinned height differs by more than 0.001
                // adopts that height in both alvos and Nucleo, so the conflict check below cannot
                // trip for those cells.
                if (chaoGravado)
                {
                    int inalterados = 0;
                    foreach (var fixo in fixos)
                    {
                        if (Orcamento.Acabou()) yield return null;
                        if (alvos.TryGetValue(fixo.Key, out float referencia) && Mathf.Abs(referencia - fixo.Value) > 0.001f)
                        {
                            alvos[fixo.Key] = fixo.Value;
                            plano.Nucleo[fixo.Key] = fixo.Value;
                            inalterados++;
                        }
                    }
                    if (inalterados > 0)
                        Plugin.Log.LogInfo("Chão gravado: " + inalterados + " pontos junto de construção existente ficam como estão");
                }
                // Any remaining target whose pinned height differs from its requested height means
                // existing construction underneath, and the plan stops with ErroDemorado set.
                bool existente = false;
                foreach (var fixo in fixos)
                {
                    if (Orcamento.Acabou()) yield return null;
                    if (alvos.TryGetValue(fixo.Key, out float referencia) && Mathf.Abs(referencia - fixo.Value) > 0.001f)
                    {
                        existente = true;
                        break;
                    }
                }
                if (existente)
                {
                    plano.ErroDemorado = true;
                    plano.Erro = "Há construção existente embaixo da obra; tire-a antes de preparar.";
                    concluir(plano);
                    yield break;
                }
                // The dictionaries are handed to a worker task while the coroutine keeps yielding
                // until it completes; none of them are touched meanwhile, and a fault is rethrown
                // as its base exception.
                var rampa = TrabalhoObra.Conta(() => RampaTerrenoNativa.Nativa(antes, naturais, alvos,
                    distancias, ilhas, fixos, origens));
                while (!rampa.IsCompleted) { if (Orcamento.Acabou()) yield return null; yield return null; }
                if (rampa.IsFaulted) throw rampa.Exception.GetBaseException();
                Dictionary<Vector2Int, float> alvosNativos = rampa.Result;
                // When RampaLados is set, the ramp result goes through TirarRampaEmPartes before
                // it is used.
                if (!string.IsNullOrEmpty(RampaLados))
                    yield return Transito.TirarRampaEmPartes(alvosNativos, alvos, antes, naturais,
                        distancias, fixos);
                // Island cells that ended up in the ramp result are taken out of the clearing area
                // and recorded so the final clearing pass skips them.
                foreach (var ilha in ilhas)
                {
                    if (Orcamento.Acabou()) yield return null;
                    foreach (Vector2Int ponto in ilha)
                    {
                        if (Orcamento.Acabou()) yield return null;
                        if (alvosNativos.ContainsKey(ponto)) { plano.AreaLimpeza.Remove(ponto); ilhasPreservadas.Add(ponto); }
                    }
                }
                // Copies the ramp result into the plan; every result key must be in antes and
                // naturais or the indexers throw.
                foreach (var alvo in alvosNativos)
                {
                    if (Orcamento.Acabou()) yield return null;
                    plano.Alvos[alvo.Key] = alvo.Value;
                    plano.Antes[alvo.Key] = antes[alvo.Key];
                    plano.Naturais[alvo.Key] = naturais[alvo.Key];
                    if (referencias.ContainsKey(alvo.Key)) plano.Referencias[alvo.Key] = referencias[alvo.Key];
                }
                // Records the band width actually used for this plan.
                plano.Largura = folga;
                pronto = true;
            }
            if (!pronto)
            {
                plano.Erro = "Não há espaço para a rampa sem alterar o apoio de construções ou exceder o limite do terreno.";
                concluir(plano);
                yield break;
            }
            // Second validation, now over every cell of the ramp result including band cells,
            // before any cost is computed.
            var pontos = new List<CustoEnxada.Ponto>();
            foreach (var alvo in plano.Alvos)
            {
                if (Orcamento.Acabou()) yield return null;
                LerChao(alvo.Key, out float altura, out float natural);
                if (!RegraTerraplenagem.DentroDoLimite(alvo.Value, natural))
                {
                    plano.Erro = "O terreno ultrapassa o limite de 8 m acima ou abaixo do natural.";
                    concluir(plano);
                    yield break;
                }
                if (!LerOrigemChao(alvo.Key, altura, out float origem))
                {
                    plano.Erro = "Aguarde a base do terreno carregar.";
                    concluir(plano);
                    yield break;
                }
                if (!RegraTerraplenagem.DentroDoLimite(alvo.Value, origem))
                {
                    plano.Erro = "O terreno ou sua lateral ultrapassa o limite de 8 m da base efetiva da enxada.";
                    concluir(plano);
                    yield break;
                }
                plano.Origens[alvo.Key] = origem;
                // A base level that cannot be read ends the plan rather than pricing a point with
                // a missing value.
                if (!LerBaseNivel(alvo.Key, altura, out float baseNivel))
                {
                    plano.Erro = "Aguarde o registro do terreno carregar.";
                    concluir(plano);
                    yield break;
                }
                plano.BaseAntes[alvo.Key] = baseNivel;
                pontos.Add(new CustoEnxada.Ponto
                {
                    Chave = alvo.Key,
                    Natural = origem,
                    Base = baseNivel,
                    Altura = altura,
                    Alvo = alvo.Value,
                    Principal = plano.Muda(alvo.Key)
                });
            }
            Rastro.Marca("plano: protecao e custo, pontos " + pontos.Count);
            // The protection pass can set plano.Erro, which ends the plan here before any cost
            // work starts.
            yield return ValidarProtecaoEmPartes(plano);
            if (plano.Erro != null)
            {
                concluir(plano);
                yield break;
            }
            // Principal is read from plano.Muda again after the protection pass instead of reusing
            // the value set when the point was built.
            var custo = pontos.Select(ponto => { ponto.Principal = plano.Muda(ponto.Chave); return ponto; }).ToList();
            var calculo = TrabalhoObra.Conta(() => CustoEnxada.Calcular(custo, enxada));
            while (!calculo.IsCompleted) { if (Orcamento.Acabou()) yield return null; yield return null; }
            // An InvalidOperationException from the cost calculation becomes a user-facing error
            // message; any other fault is rethrown.
            if (calculo.IsFaulted)
            {
                Exception erro = calculo.Exception.GetBaseException();
                if (!(erro is InvalidOperationException)) throw erro;
                plano.Erro = erro.Message;
                concluir(plano);
                yield break;
            }
            CustoEnxada.Resultado resultado = calculo.Result;
            Rastro.Marca("plano: fim, pedras " + resultado.Pedras + " usos " + resultado.Usos);
            plano.Pedras = resultado.Pedras; plano.UsosElevar = resultado.Usos;
            foreach (var ponto in pontos)
            {
                if (Orcamento.Acabou()) yield return null;
                // The base is clamped into the overlap of origin ±8 and target ±1: origin 10,
                // target 12 and base 5 give bounds 11 and 13, so 11 is stored.
                plano.BaseDepois[ponto.Chave] = Mathf.Clamp(ponto.Base,
                    Mathf.Max(ponto.Natural - 8f, ponto.Alvo - 1f),
                    Mathf.Min(ponto.Natural + 8f, ponto.Alvo + 1f));
            }
            foreach (var alvo in plano.Alvos)
            {
                if (Orcamento.Acabou()) yield return null;
                // Unless it belongs to a preserved nature island, a cell needs clearing if it is in
                // the core, if plano.Muda reports it, or if its target differs from natural ground
                // by more than 0.001.
                if (!ilhasPreservadas.Contains(alvo.Key) && (plano.Nucleo.ContainsKey(alvo.Key)
                    || plano.Muda(alvo.Key) || Mathf.Abs(alvo.Value - plano.Naturais[alvo.Key]) > 0.001f))
                    plano.AreaLimpeza.Add(alvo.Key);
            }
            // Success path: the finished plan, with costs, bases and clearing area filled, goes to
            // the caller.
            concluir(plano);
        }
    }
}
