/*
 * Pairs blueprint parts with existing pieces that share the same prefab name and stand within a
 * radius. The closest pairs are taken first, and each part and each piece is used at most once.
 * MissingItems uses this matching to list the parts that no piece accounts for.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Architect
{
    internal static class PresenceRule
    {
        internal const float RepairRadius = 1f;
        internal static Dictionary<BlueprintPart, Piece> Match(IList<BlueprintPart> plan, IEnumerable<Piece> existingItems, float radius)
        {
            // Groups pieces by prefab name so each part is compared only with pieces of its own
            // name.
            var existing = new Dictionary<string, List<Piece>>();
            foreach (Piece item in existingItems)
            {
                if (item == null) continue;
                string name = Utils.GetPrefabName(item.gameObject);
                List<Piece> list;
                if (!existing.TryGetValue(name, out list)) existing[name] = list = new List<Piece>();
                list.Add(item);
            }
            var pairs = new List<KeyValuePair<float, KeyValuePair<BlueprintPart, Piece>>>();
            // Distances stay squared; comparing against the squared radius gives the same order
            // and cutoff without square roots.
            float maximum = radius * radius;
            foreach (BlueprintPart part in plan)
            {
                if (part == null || !existing.TryGetValue(part.Name, out List<Piece> list)) continue;
                foreach (Piece item in list)
                {
                    float distance = (item.transform.position - part.Pos).sqrMagnitude;
                    if (distance <= maximum)
                        pairs.Add(new KeyValuePair<float, KeyValuePair<BlueprintPart, Piece>>(
                            distance,
                            new KeyValuePair<BlueprintPart, Piece>(part, item)));
                }
            }
            // Sorting by distance makes the assignment greedy, closest first. This is not a
            // globally optimal matching.
            pairs.Sort((a, b) => a.Key.CompareTo(b.Key));
            var result = new Dictionary<BlueprintPart, Piece>();
            var used = new HashSet<Piece>();
            foreach (KeyValuePair<float, KeyValuePair<BlueprintPart, Piece>> pair in pairs)
            {
                // Skips any pair whose part is already matched or whose piece has already been
                // claimed by a closer part.
                if (result.ContainsKey(pair.Value.Key) || used.Contains(pair.Value.Value)) continue;
                result[pair.Value.Key] = pair.Value.Value;
                used.Add(pair.Value.Value);
            }
            return result;
        }

        internal static List<BlueprintPart> MissingItems(IList<BlueprintPart> plan, IEnumerable<Piece> existingItems)
        {
            var pairs = Match(plan, existingItems, RepairRadius);
            // Keeps the plan's order. A duplicate piece left over at the same spot does not affect
            // the result.
            return plan.Where(pc => !pairs.ContainsKey(pc)).ToList();
        }
    }
}
