/*
 * Computes, for each target material, how much must still be obtained after subtracting what is
 * recovered and what is already in stock. Negative inputs count as zero, and only positive
 * shortfalls are returned.
 */
using System;
using System.Collections.Generic;

namespace Architect
{
    internal static class RegraOrcamentoUpgrade
    {
        internal static Dictionary<string, int> Falta(IDictionary<string, int> destino, IDictionary<string, int> recuperavel, IDictionary<string, int> estoque)
        {
            Dictionary<string, int> falta = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> par in destino)
            {
                int retorna = 0;
                int atual = 0;
                recuperavel.TryGetValue(par.Key, out retorna);
                estoque.TryGetValue(par.Key, out atual);
                // Long arithmetic avoids overflow before clamping to int.MaxValue. Example: target
                // 10, recovered 3, stock 4 gives 3.
                long quant = (long)Math.Max(0, par.Value) - Math.Max(0, retorna) - Math.Max(0, atual);
                if (quant > 0)
                {
                    falta[par.Key] = (int)Math.Min(int.MaxValue, quant);
                }
            }
            return falta;
        }
    }
}
