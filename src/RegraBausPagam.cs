/*
 * Finds how many leading BauConta entries can stay untouched. The remaining entries' Receita is
 * added to the stored amounts and the debt is subtracted. The result must have no negative amount
 * and must fit in the fixed slots plus the slots of the kept entries. Manter tries counts from
 * zero upward and returns the first that works.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Architect
{
    internal static class RegraBausPagam
    {
        private static int Falta(Dictionary<string, int> saldo)
        {
            int total = 0;
            foreach (KeyValuePair<string, int> kv in saldo)
            {
                // Sum of all shortfalls; 0 means the debt is covered.
                if (kv.Value < 0) total -= kv.Value;
            }
            return total;
        }

        private static Dictionary<string, int> Saldo(
            Dictionary<string, int> guardado, Dictionary<string, int> divida,
            List<BauConta> baus, int mantidos)
        {
            Dictionary<string, int> saldo = new Dictionary<string, int>(guardado);
            int v;
            for (int i = mantidos; i < baus.Count; i++)
            {
                foreach (KeyValuePair<string, int> kv in baus[i].Receita)
                {
                    saldo.TryGetValue(kv.Key, out v);
                    saldo[kv.Key] = v + kv.Value;
                }
            }
            foreach (KeyValuePair<string, int> kv in divida)
            {
                saldo.TryGetValue(kv.Key, out v);
                saldo[kv.Key] = v - kv.Value;
            }
            return saldo;
        }

        private static int Espacos(Dictionary<string, int> saldo, Func<string, int> pilha)
        {
            int total = 0;
            foreach (KeyValuePair<string, int> kv in saldo)
            {
                if (kv.Value <= 0) continue;
                int ic = Math.Max(1, pilha(kv.Key));
                // Slots by ceiling division: 25 items in stacks of 10 take 3 slots. A stack size
                // below 1 counts as 1.
                total += (kv.Value + ic - 1) / ic;
            }
            return total;
        }

        // Quantos baus, na ordem dada, podem ficar intactos de modo que o resto
        // pague a divida e o saldo caiba nos espacos.
        internal static int Manter(Dictionary<string, int> guardado, Dictionary<string, int> divida, List<BauConta> baus, Func<string, int> pilha,
            int espacosFixos, out Dictionary<string, int> saldo, out bool fora)
        {
            fora = false;
            int espaco = espacosFixos;
            for (int m = 0; m <= baus.Count; m++)
            {
                if (m > 0) espaco += baus[m - 1].Espacos;
                saldo = Saldo(guardado, divida, baus, m);
                // A larger m consumes fewer entries but gains their slots, so several counts can
                // pass; the smallest wins.
                if (Falta(saldo) == 0 && Espacos(saldo, pilha) <= espaco) return m;
            }
            // When no count works, every entry is treated as consumed and fora is set.
            saldo = Saldo(guardado, divida, baus, 0);
            fora = true;
            return 0;
        }
    }
}
