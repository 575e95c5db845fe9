/*
 * Plans, as a coroutine, how chest contents and removed pieces pay for a building upgrade and
 * where the leftovers go. It totals the cost of added pieces, missing stations and relocated
 * chests, credits removed pieces, then repeatedly resets every chest inventory from its saved
 * bytes and draws unpaid materials from chests. When something is short, it widens the pool with a
 * nearby stack or another chest and retries. Once a pass adds nothing, it packs leftovers into
 * existing and new chests, adding one new chest per failed pass. The outcome lives in the shared
 * planoBaus, and locations are then found for relocated and new chests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Architect {
    internal static partial class AtualizacaoObra {
        /// <summary>
        /// With somenteOrcamento true, the coroutine stops right after the budget is reported, so
        /// no shortage check, permission gate or location search runs.
        /// </summary>
        private static IEnumerator PlanejarReciclagem(bool somenteOrcamento = false) {
            planoBaus = new PlanoBaus();
            planoBaus.Modelo = BauDaObra.PecaComum();
            if (planoBaus.Modelo == null) throw new InvalidOperationException("Baú simples indisponível.");
            modelos.Clear();
            // Sets for fast lookups inside the loop; escolhidos starts with chests already in
            // place or marked for recycling, minus any piece the upgrade keeps, and grows as extra
            // chests are opened.
            HashSet<Piece> saem = new HashSet<Piece>(atual.Retirar);
            HashSet<Piece> mantidas = new HashSet<Piece>(atual.Mantidas);
            HashSet<Caixa> escolhidos = new HashSet<Caixa>(caixas.Where(c => !c.Alheia && (MesmoNoLugar(c) || c.Reciclar) && !mantidas.Contains(c.Real.GetComponent<Piece>())));
            Dictionary<string, int> despeja = Somar(atual.Adicionar.Select(pc => pc.Piece), false, modelos);
            Dictionary<string, int> sobe = Somar(EstacoesAusentes().Select(st => st.GetComponent<Piece>()).Where(p => p != null), false, modelos);
            // Station costs are folded into the piece cost once, so every pass pays for them.
            Mais(despeja, sobe, 1);
            planoBaus.Estacoes = new Dictionary<string, Dictionary<string, int>>();
            foreach (CraftingStation st in EstacoesAusentes()) {
                Piece p = st.GetComponent<Piece>();
                if (p != null) planoBaus.Estacoes[st.m_name] = Somar(new[] { p }, false, modelos);
            }
            // The true flag credits what removed pieces return, as opposed to what building them
            // costs.
            Dictionary<string, int> credita = Somar(atual.Retirar, true, modelos);
            Dictionary<string, int> baus = Somar(new[] { planoBaus.Modelo }, false, modelos);
            List<Piece> pilhas = PilhasMateriais.Perto(atual.Mesa.transform.position, Plugin.RaioBau.Value).Where(p => p.m_comfortGroup == ComfortGroup.None).ToList();
            HashSet<Caixa> dentro = new HashSet<Caixa>(caixas.Where(c => DentroDaCasa(c.Real.GetComponent<Piece>())));
            // Mover reads Reciclar as it stands on entry, before the loop resets it from
            // escolhidos.
            planoBaus.Mover.AddRange(caixas.Where(c => !c.Alheia && (MesmoNoLugar(c) || c.Reciclar) && !dentro.Contains(c)));
            foreach (Caixa c in planoBaus.Mover) {
                Piece modelo = ModeloDe(c);
                if (modelo == null) throw new InvalidOperationException("Baú simples indisponível.");
                planoBaus.ModelosMover.Add(modelo);
                planoBaus.GirosMover.Add(c.Real.transform.rotation);
            }
            Dictionary<string, int> recebe = Somar(planoBaus.Mover.Select(c => c.Real.GetComponent<Piece>()), false, modelos);
            Container containerModelo = planoBaus.Modelo.GetComponent<Container>();
            // Bounds the search for how many new chests are needed. Example: chests holding 5 and
            // 3 item stacks, 120 wood credited at max stack 50 (ceil 2.4 = 3), 1 nearby pile and 2
            // chests give 5+3+3+1+2+4 = 18, so at most 73 passes and 18 new chests.
            int orcamento = caixas.Sum(c => c.Pago.GetAllItems().Count) + credita.Sum(k => Mathf.CeilToInt((float)k.Value / Math.Max(1, Material(k.Key, 1).m_shared.m_maxStackSize))) + pilhas.Count + caixas.Count + 4;
            int novos = 0;
            bool pronto = false;
            var materiais = Obra.MateriaisDaObra(atual.Adicionar);
            // Each pass starts from scratch, so a pass that widens the pool or adds a chest simply
            // recomputes everything.
            for (int i = 0; i <= (orcamento * 4) && novos <= orcamento; i++) {
                foreach (Caixa c in caixas) {
                    c.Reciclar = escolhidos.Contains(c);
                    // Restores each chest from its saved bytes so withdrawals from an earlier pass
                    // don't accumulate.
                    c.Pago = CopiaDeBytes(c.Antes, c.Real.GetInventory().GetWidth(), c.Real.GetInventory().GetHeight());
                }
                // Chests with leftovers per TemSobra are drained first.
                List<Caixa> ordem = caixas.OrderByDescending(ResultadoReciclagem.TemSobra).ToList();
                Dictionary<string, int> faltaPagar = CopiarConta(despeja);
                // Every new chest planned for leftovers adds one chest's cost, so adding chests
                // also raises the bill.
                Mais(faltaPagar, baus, novos);
                Mais(faltaPagar, recebe, 1);
                Dictionary<string, int> ganho = CopiarConta(credita);
                foreach (Piece pilha in planoBaus.Pilhas) Mais(ganho, Somar(new[] { pilha }, true, modelos), 1);
                foreach (Caixa ini in escolhidos) {
                    Piece p = ini.Real.GetComponent<Piece>();
                    // A chosen chest already among removed pieces is credited once, through
                    // credita.
                    if (!saem.Contains(p)) Mais(ganho, Somar(new[] { p }, true, modelos), 1);
                }
                // demanda is the part of the bill left after credit; it is withdrawn material by
                // material from non-foreign chests in order.
                Dictionary<string, int> demanda = RegraUpgradeDiferencial.Diferenca(faltaPagar, ganho);
                Dictionary<string, int> falta = new Dictionary<string, int>();
                bool mudou = false;
                foreach (KeyValuePair<string, int> kv in demanda) {
                    int restante = kv.Value;
                    foreach (Caixa c in ordem.Where(c => !c.Alheia)) {
                        Inventory inv = c.Pago;
                        int pego = Math.Min(Tem(inv, kv.Key), restante);
                        if (pego > 0) Retirar(inv, kv.Key, pego);
                        restante -= pego;
                    }
                    if (restante > 0) {
                        // A stack is added only if unused so far, named as the missing material,
                        // and accepted by Cabe for this build's materials.
                        Piece pilha = pilhas.FirstOrDefault(p => !planoBaus.Pilhas.Contains(p) && p.m_sharedName == kv.Key && Cabe(materiais, Material(kv.Key, p.m_chestStatus)));
                        if (pilha != null) {
                            planoBaus.Pilhas.Add(pilha);
                            mudou = true;
                            // Breaking out after one addition keeps the pool growing by a single
                            // source per pass.
                            break;
                        }
                        // Among eligible unchosen chests, the one with the fewest items is opened
                        // next.
                        Caixa aberta = caixas.Where(c => !c.Alheia && !escolhidos.Contains(c) && (c.Reciclar || c.Abrir) && Cabe(materiais, Material(kv.Key, c.Real.GetComponent<Piece>().m_chestStatus))).OrderBy(c => c.Pago.GetAllItems().Count).FirstOrDefault();
                        if (aberta != null) {
                            escolhidos.Add(aberta);
                            mudou = true;
                            break;
                        }
                        // Only reached when no stack or chest can supply this material; it is kept
                        // as a shortage rather than blocking the plan.
                        falta[kv.Key] = restante;
                    }
                }
                if (mudou) {
                    // Yields on every eighth restart to spread work over frames; novos stays
                    // unchanged because only the pool changed.
                    if (i % 8 == 0) yield return null;
                    continue;
                }
                List<Inventory> sai = new List<Inventory>();
                for (int v = 0; v < novos; v++) sai.Add(new Inventory("Sobras da obra", null, containerModelo.m_width, containerModelo.m_height));
                foreach (Caixa c in caixas) c.Final = Copia(c.Pago);
                List<Inventory> movidos = planoBaus.Mover.Select(c => Copia(c.Pago)).ToList();
                // Leftovers go first into relocated chests, then non-recycled chests, fullest
                // first, then the new empty ones.
                List<Inventory> todos = movidos.Concat(caixas.Where(c => !c.Reciclar).OrderByDescending(c => Boxes.Cheia(c.Final)).Select(c => c.Final)).Concat(sai).ToList();
                bool cabeu = true;
                // Any item Transferir can't place marks the pass as not fitting.
                foreach (Caixa c in caixas.Where(c => c.Reciclar && !planoBaus.Mover.Contains(c))) foreach (ItemDrop.ItemData item in c.Pago.GetAllItems()) if (GuardarEmBaus.Transferir(todos, item) != null) cabeu = false;
                // Credit exceeding the bill becomes material to store as well.
                Dictionary<string, int> fica = RegraUpgradeDiferencial.Diferenca(ganho, faltaPagar);
                foreach (var sobra in fica) if (GuardarEmBaus.Transferir(todos, Material(sobra.Key, sobra.Value)) != null) cabeu = false;
                if (cabeu) {
                    planoBaus.Faltam = falta;
                    planoBaus.Custo = faltaPagar;
                    planoBaus.Credito = ganho;
                    planoBaus.Demanda = demanda;
                    planoBaus.Sobra = fica;
                    planoBaus.Saidas.AddRange(sai);
                    planoBaus.Movidas.Clear();
                    planoBaus.Movidas.AddRange(movidos);
                    pronto = true;
                    break;
                }
                // Items didn't fit, so the next pass tries one more new chest, which also adds its
                // cost.
                novos++;
                yield return null;
            }
            // Reached when the pass limit or novos cap ends the loop without any layout fitting.
            if (!pronto) throw new InvalidOperationException("Não foi possível guardar todas as sobras em baús simples.");
            // The budget is reported even when materials are missing, before somenteOrcamento can
            // end the coroutine.
            PlanejarUpgrade.OrcamentoCompleto(planoBaus.Custo, planoBaus.Credito, planoBaus.Faltam, CustoEstrutura(), planoBaus.Estacoes);
            if (somenteOrcamento) yield break;
            // Only the first missing material appears in the message.
            if (planoBaus.Faltam.Count > 0) {
                KeyValuePair<string, int> faltante = planoBaus.Faltam.First();
                throw new InvalidOperationException($"Faltam materiais: {Obra.Nome(Material(faltante.Key, 1).m_shared.m_name)} {faltante.Value}.");
            }
            // Permission is checked only when new chests will be built.
            if (planoBaus.Saidas.Count > 0 && !Gate.PermitirPeca(planoBaus.Modelo, out string encerrado)) throw new InvalidOperationException(encerrado);
            for (int i = 0; i < planoBaus.Mover.Count; i++) {
                // Every relocated chest must fit near its current position with its own rotation;
                // one failure aborts the whole plan.
                if (!LugarDentro(planoBaus.ModelosMover[i].gameObject, planoBaus.GirosMover[i], planoBaus.Mover[i].Real.transform.position, out Vector3 lugar)) throw new InvalidOperationException("Não há terreno seguro carregado para todos os baús das sobras. Nada foi consumido.");
                planoBaus.LocaisDentro.Add(lugar);
            }
            for (int i = 0; i < planoBaus.Saidas.Count; i++) {
                // New chests are placed near the table while room lasts; the rest are left for the
                // outside search.
                if (!LugarDentro(planoBaus.Modelo.gameObject, Quaternion.identity, atual.Mesa.transform.position, out Vector3 lugar)) break;
                planoBaus.Locais.Add(lugar);
                planoBaus.SaidasDentro++;
            }
            List<Bounds> ocupados = atual.Destino.Pecas.Select(pc => pc.Mundo).ToList();
            BuscaLocaisBaus.Resultado resultado = new BuscaLocaisBaus.Resultado();
            // The search fills planoBaus.Locais up to the number of new chests and stops early
            // when the network isn't free or the bench is unavailable.
            IEnumerator busca = BuscaLocaisBaus.PertoDaMesa(planoBaus.Modelo, atual.Mesa.transform.position, atual.Ancora, ocupados, Obra.Mar, planoBaus.Saidas.Count, planoBaus.Locais, () => !Rede.Liberado() || !BancadaObra.Disponivel(), (p, lugar, giro, consumidos) => LocalBau.Seguro(p.m_comfortGroup == ComfortGroup.None, p, lugar, giro, atual.Ancora, ocupados, consumidos), resultado);
            while (busca.MoveNext()) yield return busca.Current;
            // A short list means the search ran out of loaded safe ground or was cancelled.
            if (planoBaus.Locais.Count != planoBaus.Saidas.Count) throw new InvalidOperationException("Não há terreno seguro carregado para todos os baús das sobras. Nada foi consumido.");
            Plugin.Log.LogInfo($"Upgrade: {caixas.Count(c => c.Reciclar)} baús saem; {planoBaus.Pilhas.Count} pilhas usadas; {planoBaus.Saidas.Count} baús novos para as sobras ({planoBaus.SaidasDentro} dentro da casa); {planoBaus.Mover.Count} baús de dentro da casa mudam de lugar.");
        }

    }
}
