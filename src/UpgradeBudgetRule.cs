/*
 * Computes, per wanted item, how much neither recoverable materials nor stock can cover. Items
 * that appear only in recoverable or stock are ignored.
 */
using System;
using System.Collections.Generic;

namespace Architect
{
    internal static class UpgradeBudgetRule
    {
        internal static Dictionary<string, int> Missing(
            IDictionary<string, int> destination,
            IDictionary<string, int> recoverable,
            IDictionary<string, int> stock)
        {
            var missing = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> wanted in destination)
            {
                int reusable = 0, wallet = 0;
                recoverable.TryGetValue(wanted.Key, out reusable);
                stock.TryGetValue(wanted.Key, out wallet);
                // Negative counts are treated as zero. The sum is taken in long so large values
                // cannot overflow. Example: wanting 10 with 3 reusable and 4 in stock leaves 3
                // short.
                long shortage = (long)Math.Max(0, wanted.Value) - Math.Max(0, reusable) - Math.Max(0, wallet);
                // Only real shortfalls are listed, capped at int.MaxValue.
                if (shortage > 0L) missing[wanted.Key] = (int)Math.Min(int.MaxValue, shortage);
            }
            return missing;
        }
    }
}
