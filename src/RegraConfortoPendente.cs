/*
 * Chooses which recipes can be built now from a shared material balance. Agora first takes every
 * structural recipe without checking and debits its materials from a copy of the balance, which
 * may go negative. It then admits each non-structural recipe in index order, but only if its
 * station is ready and Cabe finds enough material left. Each admitted recipe is debited in turn,
 * so earlier recipes take priority over later ones. EstruturaInteira separately tests whether at
 * least 90% of the pieces are in place.
 */
using System.Collections.Generic;

namespace Architect
{
    internal static class RegraConfortoPendente
    {
        internal const double EstruturaMinima = 0.9;
        internal const int AmostraEstrutura = 200;
        internal const float Revisao = 30f;

        internal static bool EstruturaInteira(int noLugar, int total)
        {
            // A zero or negative total counts as complete; for example, 180 of 200 passes because
            // 180 >= 0.9 * 200.
            return total <= 0 || noLugar >= EstruturaMinima * total;
        }

        internal static bool Cabe(IDictionary<string, int> receita, IDictionary<string, int> estoque)
        {
            foreach (KeyValuePair<string, int> par in receita)
            {
                int disponivel;
                // A missing material leaves disponivel at 0, so any positive need for it fails.
                estoque.TryGetValue(par.Key, out disponivel);
                if (disponivel < par.Value)
                {
                    return false;
                }
            }
            return true;
        }

        internal static List<int> Agora(IList<bool> estrutural, IList<IDictionary<string, int>> receitas, IList<bool> estacaoOk, IDictionary<string, int> saldo)
        {
            // Works on a copy so the caller's balance is left unchanged while both passes debit
            // it.
            Dictionary<string, int> sobra = new Dictionary<string, int>(saldo);
            List<int> ordem = new List<int>();
            for (int i = 0; i < receitas.Count; i++)
            {
                if (estrutural[i])
                {
                    ordem.Add(i);
                    foreach (KeyValuePair<string, int> par in receitas[i])
                    {
                        int disponivel;
                        sobra.TryGetValue(par.Key, out disponivel);
                        sobra[par.Key] = disponivel - par.Value;
                    }
                }
            }
            for (int i = 0; i < receitas.Count; i++)
            {
                if (!estrutural[i] && estacaoOk[i] && Cabe(receitas[i], sobra))
                {
                    ordem.Add(i);
                    foreach (KeyValuePair<string, int> par in receitas[i])
                    {
                        sobra[par.Key] -= par.Value;
                    }
                }
            }
            // Structural indices were appended first, so sorting restores plain recipe order.
            ordem.Sort();
            return ordem;
        }
    }
}
