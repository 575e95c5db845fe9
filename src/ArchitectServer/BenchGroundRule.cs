/*
 * Accepts or refuses a spot for a bench using mesh membership and heights against the water level.
 * Lower ground is asked to pass the caller's neighbour test with a wider margin.
 */
using System;

namespace ArchitectServer
{
    internal static class BenchGroundRule
    {
        internal const float HoeRange = 8.5f;
        internal const int DirtMargin = 2;
        internal const int FillMargin = 7;

        internal static bool Accepted(bool inMesh, float height, float water, float y, Func<int, bool> near)
        {
            if (inMesh && height > water) return true;
            if (y <= water) return false;
            if (height > water) return near(DirtMargin);
            return height > water - HoeRange && near(FillMargin);
        }
    }
}
