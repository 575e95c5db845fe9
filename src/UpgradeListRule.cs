/*
 * Works out which upgrade materials are still missing and whom they are charged to. Covered
 * material pays station needs first, then structure, then furniture. Split applies this to each
 * item and spreads the station shortfall over the stations in list order.
 */
using System;
using System.Collections.Generic;

namespace Architect
{
    internal static class UpgradeListRule
    {
        internal static bool CanCheck(float x, float z, float benchX, float benchZ)
        {
            float dx = x - benchX, dz = z - benchZ;
            // 2500 is a radius of 50, compared squared and inclusive of the edge.
            return dx * dx + dz * dz <= 2500f;
        }
        /// <summary>
        /// Returns the uncovered part of the station, structure and furniture needs, in that order.
        /// </summary>
        internal static int[] Divide(int covered, int station, int structure, int furniture)
        {
            int remaining = Math.Max(0, covered);
            int much = Math.Max(0, station - remaining);
            // Example: covered 7, station 3, structure 5, furniture 2 gives 0 for the station,
            // leaving 4. That leaves 1 for structure, with nothing remaining, and 2 for furniture.
            remaining = Math.Max(0, remaining - station);
            int inStructure = Math.Max(0, structure - remaining);
            remaining = Math.Max(0, remaining - structure);
            int inFurniture = Math.Max(0, furniture - remaining);
            return new int[] { much, inStructure, inFurniture };
        }
        internal static void Split(
            IDictionary<string, int> covered,
            IDictionary<string, int> structure,
            IDictionary<string, int> furniture,
            IList<KeyValuePair<string, Dictionary<string, int>>> stations,
            out List<KeyValuePair<string, int>> missingStructure,
            out List<KeyValuePair<string, int>> missingFurniture,
            out List<KeyValuePair<string, List<KeyValuePair<string, int>>>> missingStations)
        {
            // The union of keys in first-seen order: structure, then furniture, then each station.
            var keys = new List<string>();
            Action<IDictionary<string, int>> collect = delegate(IDictionary<string, int> d)
            {
                if (d == null) return;
                foreach (string key in d.Keys)
                    if (!keys.Contains(key)) keys.Add(key);
            };
            collect(structure);
            collect(furniture);
            if (stations != null) foreach (KeyValuePair<string, Dictionary<string, int>> station in stations)
                collect(station.Value);
            missingStructure = new List<KeyValuePair<string, int>>();
            missingFurniture = new List<KeyValuePair<string, int>>();
            // One tally per station; a null station list gives none, so the station loops below do
            // nothing.
            var used = new Dictionary<string, int>[stations != null ? stations.Count : 0];
            for (int i = 0; i < used.Length; i++) used[i] = new Dictionary<string, int>();
            foreach (string key in keys)
            {
                int already;
                covered.TryGetValue(key, out already);
                int inStructure = 0;
                if (structure != null) structure.TryGetValue(key, out inStructure);
                int inFurniture = 0;
                if (furniture != null) furniture.TryGetValue(key, out inFurniture);
                int station = 0;
                // Station needs for an item are summed so that Divide sees the whole station
                // demand.
                for (int i = 0; i < used.Length; i++)
                {
                    int much;
                    if (stations[i].Value.TryGetValue(key, out much)) station += much;
                }
                int[] part = Divide(already, station, inStructure, inFurniture);
                int stationNeed = part[0], structureNeed = part[1], furnitureNeed = part[2];
                // An entry is added whenever the category uses the item, even when its need is
                // fully covered and comes out as 0.
                if (inStructure > 0) missingStructure.Add(new KeyValuePair<string, int>(key, structureNeed));
                if (inFurniture > 0) missingFurniture.Add(new KeyValuePair<string, int>(key, furnitureNeed));
                int left = stationNeed;
                // Earlier stations take their full need first. Example: a shortfall of 5 across
                // station needs of 3 and 4 charges 3 to the first station and 2 to the second.
                for (int i = 0; i < used.Length && left > 0; i++)
                {
                    int much;
                    if (!stations[i].Value.TryGetValue(key, out much)) continue;
                    int take = Math.Min(much, left);
                    used[i][key] = take;
                    left -= take;
                }
            }
            missingStations = new List<KeyValuePair<string, List<KeyValuePair<string, int>>>>();
            // One entry per station in input order, listing only the items that still have a
            // positive shortfall.
            for (int i = 0; i < used.Length; i++)
            {
                var items = new List<KeyValuePair<string, int>>();
                foreach (KeyValuePair<string, int> part in used[i])
                    if (part.Value > 0) items.Add(part);
                missingStations.Add(new KeyValuePair<string, List<KeyValuePair<string, int>>>(stations[i].Key, items));
            }
        }
    }
}
