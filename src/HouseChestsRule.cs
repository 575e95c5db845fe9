/*
 * Decides where chests sit and how many existing chests must stay. Supported checks that a point
 * lies over a footprint and on the same story. Keep takes chests in list order and finds the
 * fewest that must be kept so that the material balance, including the recipes of the chests that
 * are not kept, has no shortfall and fits into the available stack spaces.
 */
using System;
using System.Collections.Generic;

namespace Architect
{
    internal static class HouseChestsRule
    {
        internal const float FireDistance = 3f;
        internal const float SameStory = 1.2f;
        internal static bool Supported(float x, float y, float z, float x0, float x1, float z0, float z1, float top)
        {
            // The footprint is widened by 0.3 on each side. The top may be up to 0.3 above y and
            // up to SameStory below it.
            return x >= x0 - 0.3f && x <= x1 + 0.3f && z >= z0 - 0.3f && z <= z1 + 0.3f
                && top <= y + 0.3f && top >= y - SameStory;
        }
    }

    /// <summary>
    /// Stack spaces a chest provides, and the materials its recipe returns if it is not kept.
    /// </summary>
    internal sealed class ChestTally
    {
        internal int Spaces;
        internal Dictionary<string, int> Recipe = new Dictionary<string, int>();
    }

    internal static class PayingChestsRule
    {
        private static int Missing(Dictionary<string, int> balance)
        {
            int missing = 0;
            // Sums the shortfall over every negative entry. Zero means nothing is missing.
            foreach (KeyValuePair<string, int> item in balance) if (item.Value < 0) missing -= item.Value;
            return missing;
        }
        private static Dictionary<string, int> Balance(
            Dictionary<string, int> stored, Dictionary<string, int> debt, List<ChestTally> chests, int keptItems)
        {
            var balance = new Dictionary<string, int>(stored);
            // Chests from index keptItems onward are the ones not kept, so their recipe materials
            // are added back.
            for (int k = keptItems; k < chests.Count; k++)
                foreach (KeyValuePair<string, int> part in chests[k].Recipe)
                {
                    int have; balance.TryGetValue(part.Key, out have);
                    balance[part.Key] = have + part.Value;
                }
            foreach (KeyValuePair<string, int> old in debt)
            {
                int have; balance.TryGetValue(old.Key, out have);
                balance[old.Key] = have - old.Value;
            }
            return balance;
        }
        private static int Spaces(Dictionary<string, int> balance, Func<string, int> pile)
        {
            int spaces = 0;
            foreach (KeyValuePair<string, int> item in balance)
            {
                if (item.Value <= 0) continue;
                int size = Math.Max(1, pile(item.Key));
                // Ceiling division. Example: 120 items with a pile size of 50 need 3 spaces. A
                // pile size of 0 or less is treated as 1.
                spaces += (item.Value + size - 1) / size;
            }
            return spaces;
        }
        internal static int Keep(Dictionary<string, int> stored, Dictionary<string, int> debt, List<ChestTally> chests,
            Func<string, int> pile, int fixedSpaces, out Dictionary<string, int> balance, out bool outside)
        {
            outside = false;
            int space = fixedSpaces;
            // Tries keeping 0, 1, … chests in list order, adding each kept chest's spaces, and
            // returns the first count that works. Example: 30 wood in store, a pile size of 50, no
            // fixed spaces, and one chest with 10 spaces and a 10-wood recipe. Keeping none leaves
            // 40 wood that needs one space but has none; keeping one leaves 30 wood that fits, so
            // the result is 1.
            for (int keptItems = 0; keptItems <= chests.Count; keptItems++)
            {
                if (keptItems > 0) space += chests[keptItems - 1].Spaces;
                balance = Balance(stored, debt, chests, keptItems);
                if (Missing(balance) == 0 && Spaces(balance, pile) <= space) return keptItems;
            }
            // When no count works, it reports the zero-kept balance and sets outside.
            balance = Balance(stored, debt, chests, 0);
            outside = true;
            return 0;
        }
    }
}
