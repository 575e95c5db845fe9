/*
 * Lists cells to search around an origin, ring by ring, as (front, side) offsets on a square grid.
 * Ring r adds 8r cells: the front row first, spreading outward from the centre, then both side
 * columns walking backward, then the back row. Asking for R rings yields (2R+1)² cells in total.
 */
using System;
using System.Collections.Generic;

namespace Architect
{
    internal struct ChestSearchCell
    {
        internal int Front;
        internal int Side;
        internal ChestSearchCell(int front, int side) { Front = front; Side = side; }
    }

    internal static class ChestSearchRule
    {
        internal static IEnumerable<ChestSearchCell> Candidates(int rings)
        {
            // A negative count throws; a count of zero yields only the origin.
            if (rings < 0) throw new ArgumentOutOfRangeException("rings");
            yield return new ChestSearchCell(0, 0);
            for (int ring = 1; ring <= rings; ring++)
            {
                yield return new ChestSearchCell(ring, 0);
                for (int side = 1; side <= ring; side++)
                {
                    yield return new ChestSearchCell(ring, side);
                    yield return new ChestSearchCell(ring, -side);
                }
                // Starts at ring - 1 because the front corners were already yielded above.
                for (int front = ring - 1; front >= -ring; front--)
                {
                    yield return new ChestSearchCell(front, ring);
                    yield return new ChestSearchCell(front, -ring);
                }
                // Stops short of ±ring because the back corners came from the side-column loop.
                for (int side = -ring + 1; side < ring; side++) yield return new ChestSearchCell(-ring, side);
            }
        }
    }
}
