/*
 * Spatial hash of bounding boxes over 8-unit cells in the XZ plane, used to find boxes within a
 * distance of a query box. Add registers each box in every cell its XZ footprint, widened by
 * slack, covers. Near scans only the cells under the query box and filters by exact gap distance.
 * Total counts every box added.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Architect
{
    internal sealed class SupportGrid
    {
        private const float Side = 8;
        private readonly Dictionary<Vector2Int, List<Bounds>> cellList =
            new Dictionary<Vector2Int, List<Bounds>>();
        private readonly float slack;
        internal int Total;

        internal SupportGrid(IEnumerable<Bounds> boxes, float maxSlack)
        {
            slack = maxSlack;
            foreach (var bound in boxes)
                Add(bound);
        }

        /// <summary>
        /// Flooring keeps negative coordinates in the right cell: -0.5 maps to cell -1, not 0.
        /// </summary>
        private static int C(float v) => Mathf.FloorToInt(v / Side);

        internal void Add(Bounds b)
        {
            Total++;
            // Widening by slack at insert time lets queries scan only their own footprint, so a
            // box farther than slack away in X or Z is not found even when d2 would allow it.
            for (var x = C(b.min.x - slack); x <= C(b.max.x + slack); x++)
                for (var z = C(b.min.z - slack); z <= C(b.max.z + slack); z++)
                {
                    var key = new Vector2Int(x, z);
                    if (!cellList.TryGetValue(key, out var l)) cellList[key] = l = new List<Bounds>();
                    l.Add(b);
                }
        }

        /// <summary>
        /// d2 is a squared distance; the search stops at the first match.
        /// </summary>
        internal bool Touches(Bounds y, float d2) { foreach (var b in Near(y, d2)) return true; return false; }

        internal IEnumerable<Bounds> Near(Bounds y, float d2)
        {
            var seen = new HashSet<Bounds>();
            for (var x = C(y.min.x); x <= C(y.max.x); x++)
                for (var z = C(y.min.z); z <= C(y.max.z); z++)
                    if (cellList.TryGetValue(new Vector2Int(x, z), out var l))
                        foreach (var b in l)
                        {
                            // Per-axis gap is zero when the ranges overlap: box x [0, 2] against
                            // query x [5, 6] gives 3.
                            var gx = Mathf.Max(0, Mathf.Max(b.min.x - y.max.x, y.min.x - b.max.x));
                            var gy = Mathf.Max(0, Mathf.Max(b.min.y - y.max.y, y.min.y - b.max.y));
                            var gz = Mathf.Max(0, Mathf.Max(b.min.z - y.max.z, y.min.z - b.max.z));
                            // seen drops boxes stored in several cells so each is yielded once.
                            if (gx * gx + gy * gy + gz * gz > d2 || !seen.Add(b)) continue;
                            yield return b;
                        }
        }
    }
}
