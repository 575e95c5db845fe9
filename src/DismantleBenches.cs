using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
    /// <summary>
    /// Finds the crafting stations required by a set of pieces that are not in reach
    /// and builds the warning shown before dismantling.
    /// </summary>
    internal static class DismantleBenches
    {
        /// <summary>The warning was dismissed and is not shown again.</summary>
        internal static bool Dismiss;

        /// <summary>
        /// Names of the required stations that no piece has in reach, sorted.
        /// </summary>
        internal static List<string> Absent(IEnumerable<Piece> pieces, System.Func<string, Vector3, bool> reach)
        {
            // A station already found in reach is not checked again.
            Dictionary<string, bool> seen = new Dictionary<string, bool>();
            // Null pieces and pieces needing no station are skipped.
            foreach (Piece p in pieces)
            {
                if (p == null || p.m_craftingStation == null)
                {
                    continue;
                }
                string key = p.m_craftingStation.m_name;
                // A station found out of reach is tested again for later pieces. If pieces A and B
                // both need it and only B is in reach, it ends as true and is not listed.
                seen.TryGetValue(key, out bool done);
                if (!done)
                {
                    seen[key] = reach(key, p.transform.position);
                }
            }
            List<string> absent = new List<string>();
            foreach (var kv in seen)
            {
                if (!kv.Value)
                {
                    absent.Add(kv.Key);
                }
            }
            // An ordinal sort keeps the order independent of culture.
            absent.Sort(System.StringComparer.Ordinal);
            return absent;
        }

        /// <summary>Text of the warning, or null if none.</summary>
        internal static string Message(IEnumerable<Piece> pieces, System.Func<string, string> name)
        {
            if (Dismiss)
            {
                return null;
            }
            List<string> absent = Absent(pieces, (key, pos) =>
                CraftingStation.HaveBuildStationInRange(key, BuildBench.Available() ? BuildBench.Active.transform.position : pos) != null);
            return StationsMessageRule.Create(Texto.T("desconstruir"), absent, name);
        }
    }
}
