/*
 * Pile arithmetic: Utilize takes what is missing from one pile and reports what is left. Quantity
 * counts whole piles after holding back a reserve. Negative inputs and non-positive sizes throw.
 */
using System;

namespace Architect
{
    internal static class PilesRule
    {
        internal static int Utilize(int missing, int pile, out int leftover)
        {
            if (missing < 0 || pile <= 0) throw new ArgumentOutOfRangeException();
            int taken = Math.Min(missing, pile);
            leftover = pile - taken;
            return taken;
        }

        internal static int Quantity(int material, int size, int doReserve)
        {
            if (material < 0 || size <= 0 || doReserve < 0) throw new ArgumentOutOfRangeException();
            // Example: 25 material with a reserve of 5 and a size of 8 gives 20 / 8 = 2 whole
            // piles.
            return Math.Max(0, material - doReserve) / size;
        }
    }
}
