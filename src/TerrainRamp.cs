/*
 * Plans terrain heights on a grid of cells so that ground around a fixed nucleus of cells forms
 * ramps no steeper than a chosen slope. Every height map is a dictionary keyed by cell, and
 * naturals must hold every cell the other maps are looked up for. Envelope, shared by Cone and
 * Calculate, is a shortest-path pass that turns anchor heights into the lowest ceiling or highest
 * floor the slope permits. Cone, reached through Plan, restores old heights within those limits;
 * Free blends toward references with no slope check; Calculate returns false when the limits
 * conflict.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Architect
{
    internal static class TerrainRamp
    {
        internal const float GrassSlope = 0.4f;
        internal const float HillSlope = 3f;

        /// <summary>
        /// Spreads out from the pinned cells for up to three steps. It pins, at its old height, any
        /// neighbour whose old height differs from the pinned cell's by more than the slope
        /// allowance, adding it to fixedValues in place. Only newly pinned cells spread further.
        /// Every pinned cell needs entries in before and naturals.
        /// </summary>
        internal static void PreserveOldEdges(Dictionary<Vector2Int, float> before, Dictionary<Vector2Int, float> naturals, Dictionary<Vector2Int, float> fixedValues)
        {

            Dictionary<Vector2Int, int> distances = new Dictionary<Vector2Int, int>();
            foreach (Vector2Int k in fixedValues.Keys) {
                distances[k] = 0;
            }
            Queue<Vector2Int> pending = new Queue<Vector2Int>(fixedValues.Keys);
            while (pending.Count > 0) {
                Vector2Int k = pending.Dequeue();
                // Cells three steps out do not expand, which bounds the spread.
                if (distances[k] >= 3) continue;
                foreach (Vector2Int step in steps) {
                    Vector2Int n = k + step;
                    if (fixedValues.ContainsKey(n)) continue;
                    if (!before.TryGetValue(n, out float o)) continue;
                    distances[n] = distances[k] + 1;
                    float diagonal = step.x != 0 && step.y != 0 ? 1.4142135f : 1f;
                    // At Slope 0.4 with level naturals, orthogonal old heights 10 and 10.3 leave
                    // the neighbour free, while 10 and 11 pin it at 11; a diagonal step allows 0.4
                    // × 1.414.
                    if (Math.Abs(before[k] - o) <= Math.Max(Slope * diagonal, Math.Abs(naturals[k] - naturals[n])) + 0.0001f) continue;
                    fixedValues[n] = o;
                    pending.Enqueue(n);
                }
            }
        }

        /// <summary>
        /// Read by every overload that takes no inclination, so changing it changes all later plans
        /// made through them.
        /// </summary>
        internal static float Slope = GrassSlope;

        private static readonly Vector2Int[] steps = new[]
        {
            new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1),
            new Vector2Int(1, 1), new Vector2Int(1, -1), new Vector2Int(-1, 1), new Vector2Int(-1, -1)
        };
        /// <summary>
        /// Queue item for Envelope: a cell, the height it was queued with, and an insertion number.
        /// </summary>
        private sealed class Entry
        {
            internal Vector2Int K;
            internal float H;
            internal long Id;
        }
        /// <summary>
        /// Orders by height, then by insertion number. Without the tie-break, the SortedSet would
        /// treat two entries of equal height as one and drop one of them.
        /// </summary>
        private sealed class Order : IComparer<Entry>
        {
            public int Compare(Entry a, Entry b)
            {
                int c = a.H.CompareTo(b.H);
                return c != 0 ? c : a.Id.CompareTo(b.Id);
            }
        }

        private static Dictionary<Vector2Int, float> Envelope(Dictionary<Vector2Int, float> seeds, Dictionary<Vector2Int, float> naturals, Dictionary<Vector2Int, float> fixedValues, bool superior)
        {

            return Envelope(seeds, naturals, fixedValues, superior, Slope);

        }

        /// <summary>
        /// For superior, each cell ends at the minimum over all seeds of the seed height plus the
        /// step allowances summed along a path: a ceiling that rises no faster than the slope.
        /// Otherwise heights are negated on the way in and out, which gives the highest floor
        /// instead. Only seed keys are reached, so callers seed unconstrained cells with
        /// float.MaxValue or float.MinValue.
        /// </summary>
        private static Dictionary<Vector2Int, float> Envelope(Dictionary<Vector2Int, float> seeds, Dictionary<Vector2Int, float> naturals, Dictionary<Vector2Int, float> fixedValues, bool superior, float inclination)
        {

            Dictionary<Vector2Int, float> heights = new Dictionary<Vector2Int, float>();
            SortedSet<Entry> pending = new SortedSet<Entry>(new Order());
            long id = 0;
            foreach (KeyValuePair<Vector2Int, float> pair in seeds) {
                // Negation turns the floor search into the same minimum search; float.MinValue
                // becomes float.MaxValue.
                float h = superior ? pair.Value : -pair.Value;
                heights[pair.Key] = h;
                pending.Add(new Entry { K = pair.Key, H = h, Id = id++ });
            }
            while (pending.Count > 0) {
                Entry current = pending.Min;
                pending.Remove(current);
                // Heights only fall, so an entry that no longer matches its cell was replaced by a
                // lower one and is skipped.
                if (current.H != heights[current.K]) continue;
                foreach (Vector2Int step in steps) {
                    Vector2Int n = current.K + step;
                    if (!heights.TryGetValue(n, out float o)) continue;
                    float diagonal = step.x != 0 && step.y != 0 ? 1.4142135f : 1f;
                    float d = Math.Max(inclination * diagonal, Math.Abs(naturals[current.K] - naturals[n]));
                    // Between two pinned cells the allowance also covers their own gap, so the
                    // envelope never cuts into either fixed height.
                    if (fixedValues.TryGetValue(current.K, out float a) && fixedValues.TryGetValue(n, out float b)) d = Math.Max(d, Math.Abs(a - b));
                    float calculated = current.H + d;
                    // For superior, with level naturals and inclination 0.4, a seed at 10 gives an
                    // orthogonal neighbour seeded float.MaxValue 10.4 and a diagonal one about
                    // 10.566.
                    if (calculated >= o - 0.000001f) continue;
                    heights[n] = calculated;
                    pending.Add(new Entry { K = n, H = calculated, Id = id++ });
                }
            }

            if (!superior) {
                foreach (Vector2Int k in new List<Vector2Int>(heights.Keys)) heights[k] = -heights[k];
            }
            return heights;
        }

        internal static Dictionary<Vector2Int, float> Cone(Dictionary<Vector2Int, float> nucleus, Dictionary<Vector2Int, float> before, Dictionary<Vector2Int, float> naturals, Dictionary<Vector2Int, float> origins, Dictionary<Vector2Int, float> distances, Dictionary<Vector2Int, float> references, Dictionary<Vector2Int, float> fixedValues)
        {

            return Cone(nucleus, before, naturals, origins, distances, references, fixedValues, Slope);

        }

        /// <summary>
        /// Restores old heights in three stages. First each old height is limited to a band around
        /// its reference. Then envelopes from the nucleus and from unchanged landscape bound it.
        /// Finally the changeable cells are relaxed against their neighbours. Distances are
        /// squared. Origins must cover every cell with a distance, and references every such cell
        /// that also has an old height.
        /// </summary>
        internal static Dictionary<Vector2Int, float> Cone(Dictionary<Vector2Int, float> nucleus, Dictionary<Vector2Int, float> before, Dictionary<Vector2Int, float> naturals, Dictionary<Vector2Int, float> origins, Dictionary<Vector2Int, float> distances, Dictionary<Vector2Int, float> references, Dictionary<Vector2Int, float> fixedValues, float inclination)
        {

            Dictionary<Vector2Int, float> bounded = new Dictionary<Vector2Int, float>();
            foreach (KeyValuePair<Vector2Int, float> pair in naturals) {
                Vector2Int k = pair.Key;
                float natural = pair.Value;
                if (nucleus.TryGetValue(k, out float nucleusValue)) {
                    bounded[k] = nucleusValue;
                } else if (fixedValues.TryGetValue(k, out float fixedValue)) {
                    bounded[k] = fixedValue;
                } else if (!distances.TryGetValue(k, out float distance) || !before.TryGetValue(k, out float old)) {
                    // Cells without a distance keep their old height; a cell with a distance but
                    // no old height starts at its natural height.
                    bounded[k] = before.ContainsKey(k) ? before[k] : natural;
                } else {
                    float d = (float)Math.Sqrt(distance);
                    float target = references[k];
                    // The band around the reference widens with distance, and the result is then
                    // kept within 8 of both the natural and origin heights. At inclination 0.4,
                    // squared distance 4 around reference 12 gives 11.2 to 12.8, so an old height
                    // of 10 becomes 11.2.
                    float restored = Math.Max(target - inclination * d, Math.Min(target + inclination * d, old));
                    float origin = origins[k];
                    bounded[k] = Math.Max(Math.Max(natural - 8f, origin - 8f), Math.Min(Math.Min(natural + 8f, origin + 8f), restored));

                }
            }

            // Old cells are those that no later step changes.
            Func<Vector2Int, bool> isOld = k => nucleus.ContainsKey(k) || fixedValues.ContainsKey(k) || !distances.ContainsKey(k);
            Dictionary<Vector2Int, float> belowNuclei = new Dictionary<Vector2Int, float>();
            Dictionary<Vector2Int, float> aboveNuclei = new Dictionary<Vector2Int, float>();
            Dictionary<Vector2Int, float> belowLandscape = new Dictionary<Vector2Int, float>();
            Dictionary<Vector2Int, float> aboveLandscape = new Dictionary<Vector2Int, float>();
            foreach (Vector2Int k in bounded.Keys) {
                bool nucleusValue = nucleus.TryGetValue(k, out float nucleusAnchor);
                belowNuclei[k] = nucleusValue ? nucleusAnchor : float.MinValue;
                aboveNuclei[k] = nucleusValue ? nucleusAnchor : float.MaxValue;
                float anchor = 0f;
                // Landscape anchors are pinned cells plus the old heights of cells outside the
                // ramp. The nucleus is kept separate so the two sets of limits can be compared.
                bool landscapeValue = !nucleusValue && (fixedValues.TryGetValue(k, out anchor) || (!distances.ContainsKey(k) && before.TryGetValue(k, out anchor)));
                belowLandscape[k] = landscapeValue ? anchor : float.MinValue;
                aboveLandscape[k] = landscapeValue ? anchor : float.MaxValue;
            }
            Dictionary<Vector2Int, float> floors = Envelope(belowNuclei, naturals, fixedValues, false, inclination);
            Dictionary<Vector2Int, float> ceilings = Envelope(aboveNuclei, naturals, fixedValues, true, inclination);
            Dictionary<Vector2Int, float> belowOld = Envelope(belowLandscape, naturals, fixedValues, false, inclination);
            Dictionary<Vector2Int, float> aboveOld = Envelope(aboveLandscape, naturals, fixedValues, true, inclination);

            HashSet<Vector2Int> held = new HashSet<Vector2Int>();
            foreach (Vector2Int k in new List<Vector2Int>(bounded.Keys)) {
                // A cell is held when the nucleus limits can be met but do not overlap the
                // landscape limits. It then takes its old height clamped into the nucleus limits
                // and the ±8 band, and the relaxation leaves it alone.
                if (isOld(k) || !before.TryGetValue(k, out float oldHeight) || floors[k] > ceilings[k] + 0.001f || Math.Max(floors[k], belowOld[k]) <= Math.Min(ceilings[k], aboveOld[k]) + 0.001f) continue;
                float n = naturals[k];
                float o = origins[k];
                bounded[k] = Math.Max(Math.Max(n - 8f, o - 8f), Math.Min(Math.Min(n + 8f, o + 8f), Math.Max(floors[k], Math.Min(ceilings[k], oldHeight))));
                held.Add(k);
            }
            List<Vector2Int> revisable = new List<Vector2Int>();
            foreach (Vector2Int k in bounded.Keys) if (!isOld(k) && !held.Contains(k)) revisable.Add(k);
            // Each pass pulls every changeable cell into the range its current neighbours allow.
            // Passes stop once no cell moves more than 0.00001, or after 600 passes with whatever
            // values hold then.
            for (int pass = 0; pass < 600; pass++) {
                bool changed = false;
                foreach (Vector2Int k in revisable) {
                    float x = bounded[k];
                    float floor = float.MinValue, ceiling = float.MaxValue;
                    float lowerFloor = float.MinValue, higherCeiling = float.MaxValue;
                    foreach (Vector2Int step in steps) {
                        Vector2Int n = k + step;
                        if (!bounded.TryGetValue(n, out float c)) continue;
                        float diagonal = step.x != 0 && step.y != 0 ? 1.4142135f : 1f;
                        float d = Math.Max(inclination * diagonal, Math.Abs(naturals[k] - naturals[n]));
                        floor = Math.Max(floor, c - d);
                        ceiling = Math.Min(ceiling, c + d);
                        // The wider limits also accept the old height gap to a non-nucleus old
                        // neighbour; they decide only whether a conflicted cell may keep its old
                        // height.
                        if (!nucleus.ContainsKey(n) && isOld(n) && before.TryGetValue(n, out float a) && before.TryGetValue(k, out float b)) d = Math.Max(d, Math.Abs(b - a));
                        lowerFloor = Math.Max(lowerFloor, c - d);
                        higherCeiling = Math.Min(higherCeiling, c + d);
                    }
                    float adjusted = x;
                    // When neighbours demand a floor above the ceiling, the old height wins if it
                    // fits the wider limits; otherwise the midpoint is used, so floor 6 and
                    // ceiling 5 give 5.5.
                    if (floor > ceiling && before.TryGetValue(k, out float old) && old >= lowerFloor - 0.00001f && old <= higherCeiling + 0.00001f) adjusted = old;
                    else if (floor > ceiling) adjusted = (floor + ceiling) * .5f;
                    else if (x > ceiling) adjusted = ceiling;
                    else if (x < floor) adjusted = floor;
                    float n2 = naturals[k];
                    float o2 = origins[k];
                    adjusted = Math.Max(Math.Max(n2 - 8f, o2 - 8f), Math.Min(Math.Min(n2 + 8f, o2 + 8f), adjusted));
                    if (Math.Abs(adjusted - x) <= .00001f) continue;
                    bounded[k] = adjusted;
                    changed = true;
                }
                if (!changed) break;
            }
            return bounded;

        }

        /// <summary>
        /// Blends each ramp cell from its natural height toward its reference by
        /// EarthworkRule.Weight of distance and width, with no limit between neighbours. Nucleus
        /// and pinned cells keep their values, and cells without a distance keep their natural
        /// height.
        /// </summary>
        internal static Dictionary<Vector2Int, float> Free(Dictionary<Vector2Int, float> nucleus, Dictionary<Vector2Int, float> naturals, Dictionary<Vector2Int, float> origins, Dictionary<Vector2Int, float> distances, Dictionary<Vector2Int, float> references, float width, Dictionary<Vector2Int, float> fixedValues)
        {

            Dictionary<Vector2Int, float> bounded = new Dictionary<Vector2Int, float>();
            foreach (KeyValuePair<Vector2Int, float> pair in naturals) {
                Vector2Int k = pair.Key;
                float natural = pair.Value;
                if (nucleus.TryGetValue(k, out float nucleusValue)) {
                    bounded[k] = nucleusValue;
                } else if (fixedValues.TryGetValue(k, out float fixedValue)) {
                    bounded[k] = fixedValue;
                } else if (!distances.TryGetValue(k, out float distance)) {
                    bounded[k] = natural;
                } else {
                    float d = (float)Math.Sqrt(distance);
                    // With natural 4 and reference 10 the result is 4 plus 6 times the weight,
                    // then kept within 8 of the natural and origin heights.
                    float desired = natural + (references[k] - natural) * EarthworkRule.Weight(d, width);
                    float origin = origins[k];
                    bounded[k] = Math.Max(Math.Max(natural - 8f, origin - 8f), Math.Min(Math.Min(natural + 8f, origin + 8f), desired));
                }
            }
            return bounded;

        }

        /// <summary>
        /// The ramp around the nucleus at the active slope: Cone, with each reference cell's squared
        /// distance taken to the nearest edge cell of the nucleus, the cells that seeded the
        /// references (a cell missing one of its four neighbours).
        /// </summary>
        internal static Dictionary<Vector2Int, float> Plan(Dictionary<Vector2Int, float> nucleus, Dictionary<Vector2Int, float> before, Dictionary<Vector2Int, float> naturals, Dictionary<Vector2Int, float> origins, Dictionary<Vector2Int, float> references, Dictionary<Vector2Int, float> fixedValues)
        {

            List<Vector2Int> edge = new List<Vector2Int>();
            foreach (Vector2Int k in nucleus.Keys) {
                if (!nucleus.ContainsKey(k + Vector2Int.left) || !nucleus.ContainsKey(k + Vector2Int.right) || !nucleus.ContainsKey(k + Vector2Int.up) || !nucleus.ContainsKey(k + Vector2Int.down)) edge.Add(k);
            }
            Dictionary<Vector2Int, float> distances = new Dictionary<Vector2Int, float>();
            // Takes the minimum over all edge cells. A reference at (5,0) with edges at (2,0) and
            // (3,1) gets 5; with an empty nucleus the distance stays float.MaxValue.
            foreach (Vector2Int k in references.Keys) {
                float best = float.MaxValue;
                foreach (Vector2Int e in edge) {
                    float dx = k.x - e.x, dz = k.y - e.y;
                    best = Math.Min(best, dx * dx + dz * dz);
                }
                distances[k] = best;
            }
            return Cone(nucleus, before, naturals, origins, distances, references, fixedValues);

        }

        internal static bool Calculate(Dictionary<Vector2Int, float> nucleus, Dictionary<Vector2Int, float> naturals, Dictionary<Vector2Int, float> origins, Dictionary<Vector2Int, float> distances, Dictionary<Vector2Int, float> references, float width, out Dictionary<Vector2Int, float> targets)
        {

            return Calculate(nucleus, naturals, origins, distances, references, width, new Dictionary<Vector2Int, float>(), out targets);

        }

        /// <summary>
        /// Gives each free cell a hard range and a preferred height. Envelopes tighten the ranges,
        /// the preferred heights are clamped into them, and a floor envelope raises the result
        /// before a final range check. Returns false when a pinned cell disagrees with the nucleus,
        /// a range is empty, or the envelopes or the final check fail. Free cells need distances,
        /// references and origins.
        /// </summary>
        internal static bool Calculate(Dictionary<Vector2Int, float> nucleus, Dictionary<Vector2Int, float> naturals, Dictionary<Vector2Int, float> origins, Dictionary<Vector2Int, float> distances, Dictionary<Vector2Int, float> references, float width, Dictionary<Vector2Int, float> fixedValues, out Dictionary<Vector2Int, float> targets)
        {

            targets = new Dictionary<Vector2Int, float>();
            Dictionary<Vector2Int, float> low = new Dictionary<Vector2Int, float>();
            Dictionary<Vector2Int, float> high = new Dictionary<Vector2Int, float>();
            Dictionary<Vector2Int, float> soft = new Dictionary<Vector2Int, float>();
            float floor = float.MaxValue;
            float ceiling = float.MinValue;
            // With neither nucleus nor pinned heights, floor stays float.MaxValue and ceiling
            // float.MinValue, so every free range collapses to the natural height.
            foreach (float n in nucleus.Values) { float h = (float)n; floor = Math.Min(floor, h); ceiling = Math.Max(ceiling, h); }
            foreach (float n in fixedValues.Values) { float h = (float)n; floor = Math.Min(floor, h); ceiling = Math.Max(ceiling, h); }
            foreach (KeyValuePair<Vector2Int, float> pair in naturals) {
                Vector2Int k = pair.Key;
                float natural = pair.Value;
                if (fixedValues.TryGetValue(k, out float fixedValue)) {
                    if (nucleus.TryGetValue(k, out float nn) && Math.Abs(nn - fixedValue) > .001f) return false;
                    low[k] = high[k] = soft[k] = fixedValue;
                    continue;
                }
                if (nucleus.TryGetValue(k, out float nucleusValue)) {
                    low[k] = high[k] = soft[k] = nucleusValue;
                    continue;
                }
                // A cell at or beyond width, or one with any of its eight neighbours missing from
                // naturals, is pinned to its natural height so the ramp meets untouched ground.
                bool boundary = distances[k] >= width * width - .0001f;
                foreach (Vector2Int step in steps) if (!naturals.ContainsKey(k + step)) { boundary = true; break; }
                float reference = references[k];
                // A free cell may move only toward the span of nucleus and pinned heights, and at
                // most 8 from its natural and origin heights. With natural and origin both 5 and a
                // span of 7 to 9, the range is 5 to 9.
                float currentFloor = Math.Max(Math.Min(natural, floor), Math.Max(natural - 8f, origins[k] - 8f));
                float currentCeiling = Math.Min(Math.Max(natural, ceiling), Math.Min(natural + 8f, origins[k] + 8f));
                if (boundary) currentFloor = currentCeiling = natural;
                if (currentFloor > currentCeiling + .0001f) return false;
                low[k] = currentFloor;
                high[k] = currentCeiling;
                soft[k] = Math.Max(currentFloor, Math.Min(currentCeiling, natural + (reference - natural) * EarthworkRule.Weight((float)Math.Sqrt(distances[k]), width)));

            }

            Dictionary<Vector2Int, float> floors = Envelope(low, naturals, fixedValues, false);
            Dictionary<Vector2Int, float> ceilings = Envelope(high, naturals, fixedValues, true);
            foreach (Vector2Int k in naturals.Keys) {
                // Crossing envelopes mean no set of heights meets both the ranges and the slope.
                if (floors[k] > ceilings[k] + .0001f) return false;
                soft[k] = Math.Max(floors[k], Math.Min(ceilings[k], soft[k]));
            }
            // Raising each cell to the floor envelope removes any drop steeper than the allowance;
            // this can push a cell out of its range, which the check below catches.
            targets = Envelope(soft, naturals, fixedValues, false);
            foreach (Vector2Int k in naturals.Keys) {
                if (targets[k] < low[k] - .0001f || targets[k] > high[k] + .0001f) return false;
                // Nucleus cells get their exact heights back.
                if (nucleus.ContainsKey(k)) targets[k] = nucleus[k];
            }
            return true;
        }
    }
}
