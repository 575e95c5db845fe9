/*
 * Yields candidate heights nearest first: origin, then alternately 0.05 lower and 0.05 higher, up
 * to one unit each way, 41 values in all. A NaN or infinite origin yields nothing.
 */
using System.Collections.Generic;

namespace Architect
{
    internal static class FitRule
    {
        internal static IEnumerable<float> Heights(float origin)
        {
            if (float.IsNaN(origin) || float.IsInfinity(origin)) yield break;
            yield return origin;
            for (int k = 1; k <= 20; k++)
            {
                yield return origin - k * 0.05f;
                yield return origin + k * 0.05f;
            }
        }
    }
}
