/*
 * Picks which pending pieces to place now, and judges whether enough of a structure stands.
 * Structural pieces are always chosen. Furniture is chosen only when its station requirement is
 * met and its recipe still fits the stock left after everything chosen before it.
 */
using System;
using System.Collections.Generic;

namespace Architect
{
    internal static class PendingComfortRule
    {
        internal const double MinimalStructure = 0.9;
        internal const int StructureSample = 200;
        internal const float Review = 30f;
        internal static bool WholeStructure(int inPlace, int total)
        {
            // An empty or invalid total counts as whole. Example: 180 of 200 passes, because 180 ≥
            // 0.9 × 200.
            return total <= 0 || inPlace >= MinimalStructure * total;
        }
        internal static bool Fits(IDictionary<string, int> recipe, IDictionary<string, int> stock)
        {
            foreach (KeyValuePair<string, int> part in recipe)
            {
                int have;
                stock.TryGetValue(part.Key, out have);
                if (have < part.Value) return false;
            }
            return true;
        }
        internal static List<int> Now(IList<bool> structural, IList<IDictionary<string, int>> recipes, IList<bool> stationOk, IDictionary<string, int> balance)
        {
            // Works on a copy, so the caller's balance is not changed.
            var work = new Dictionary<string, int>(balance);
            var result = new List<int>();
            for (int i = 0; i < recipes.Count; i++)
            {
                if (!structural[i]) continue;
                result.Add(i);
                foreach (KeyValuePair<string, int> part in recipes[i])
                {
                    int have;
                    work.TryGetValue(part.Key, out have);
                    // Structural costs are subtracted even when this drives the stock negative,
                    // which can block all furniture.
                    work[part.Key] = have - part.Value;
                }
            }
            // Furniture is taken greedily in index order, so an earlier piece can use up stock
            // that a later one needed.
            for (int i = 0; i < recipes.Count; i++)
            {
                if (structural[i] || !stationOk[i]) continue;
                if (!Fits(recipes[i], work)) continue;
                result.Add(i);
                foreach (KeyValuePair<string, int> part in recipes[i]) work[part.Key] = work.GetValueOrDefault(part.Key) - part.Value;
            }
            // Returned in index order, whichever pass chose each piece.
            result.Sort();
            return result;
        }
    }
}
