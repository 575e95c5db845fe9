/*
 * Derives ground depths for blueprint pieces. Floor-like pieces sunk below ground yield a negative
 * quota, and stair depth ramps along the stair's length. A grid of elevations is also eased so
 * that cells near a deep cell are pulled down by half a unit per unit of distance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Architect
{
    internal static class BlueprintGroundRule
    {
        internal static bool Floor(string name)
        {
            // A plain substring test, so it is case-sensitive and any name containing these words
            // matches.
            return name.Contains("floor") || name.Contains("foundation") || name.Contains("stair")
                || name.Contains("stepladder");
        }
        internal static float Quota(string name, float depth)
        {
            // This overload uses a top of depth + 0.1, so only depths below -0.15 produce a quota.
            // For example, -0.3 returns -0.3, while -0.1 returns 0.
            return Quota(name, depth, depth + 0.1f, 1f);
        }
        internal static float Quota(string name, float depth, float top, float vertical)
        {
            if (!Floor(name) || !(vertical > 0.95f) || !(top < -0.05f)) return 0f;
            return Math.Min(0f, depth);
        }
        internal static float Stair(float depth, float height, float distance, float length)
        {
            // Rounds height to the nearest half unit. Example: depth -2 and height 1.3 give a rise
            // of 1.5; distance 1 over length 2 gives progress 0.5, and the result is -1.25.
            float rise = (float)Math.Round(height * 2f) / 2f;
            float progress = Math.Max(0f, Math.Min(1f, distance / Math.Max(0.5f, length)));
            return Math.Min(0f, depth + progress * rise);
        }
        internal static void LinkFloors(Dictionary<Vector2Int, float> elevations)
        {
            BuildWork.Finish(LinkFloorsInParts(elevations));
        }
        internal static IEnumerator LinkFloorsInParts(Dictionary<Vector2Int, float> elevations)
        {
            // Only negative cells can pull others down. They are sorted deepest first so the inner
            // loop can stop early.
            var lows = new List<KeyValuePair<Vector2Int, float>>();
            foreach (var kv in elevations)
            {
                // Yields whenever the budget is spent, so the work spreads across several
                // resumptions instead of running at once.
                if (Budget.Finished()) yield return null;
                if (kv.Value < 0f) lows.Add(kv);
            }
            lows.Sort(delegate(KeyValuePair<Vector2Int, float> a, KeyValuePair<Vector2Int, float> b)
            {
                return a.Value.CompareTo(b.Value);
            });
            // Iterates over a copy of the keys because elevations is written inside the loop.
            foreach (Vector2Int k in new List<Vector2Int>(elevations.Keys))
            {
                if (Budget.Finished()) yield return null;
                float h = elevations[k];
                foreach (var low in lows)
                {
                    if (Budget.Finished()) yield return null;
                    // The lows are sorted ascending and the added slope is never negative, so once
                    // a low is not below h, no later low can lower h.
                    if (low.Value >= h) break;
                    float dx = k.x - low.Key.x, dz = k.y - low.Key.y;
                    // Example: a low of -2 at (0,0) lowers a cell at (0,2) to -1 but leaves a cell
                    // at (3,4) at 0, because -2 + 2.5 is higher.
                    h = Math.Min(h, low.Value + 0.5f * (float)Math.Sqrt(dx * dx + dz * dz));
                }
                elevations[k] = h;
            }
        }
    }
}
