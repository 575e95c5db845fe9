/*
 * Decides whether each blueprint piece's crafting-station need is met, either by a built station
 * the game tracks or by a station piece planned earlier in the same blueprint. Built stations come
 * from the game's private station list, read by reflection. Sort and Structure follow the link
 * from each piece to the planned station that serves it, so that station is ordered before the
 * piece or included with it. Requirements folds the pieces into one entry per station, and Lines
 * turns the unmet stations plus positive material counts into checklist rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Architect
{
    // Crafting station level requirements are checked before the game’s placement.
    // A blueprint piece can serve as the station for a later piece.
    internal static class BuildStations
    {
        /// <summary>
        /// The flags accept a public or non-public static field; if it is not found, Near fails for
        /// every piece that needs a station.
        /// </summary>
        static readonly FieldInfo all = typeof(CraftingStation).GetField("m_allStations",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// If this field is not found, Level returns 1 for every piece.
        /// </summary>
        static readonly FieldInfo minimumLevel = typeof(Piece).GetField("m_minStationLevel",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// One per station name: Level is the highest level any piece needs, and Fulfilled stays
        /// true only if every such piece is near a qualifying built station.
        /// </summary>
        internal sealed class Requirement
        {
            internal string Name;
            internal int Level;
            internal bool Fulfilled;
        }

        /// <summary>
        /// A checklist row; for a station row, Quantity holds the required level, not a count.
        /// </summary>
        internal sealed class Line
        {
            internal string Name;
            internal int Quantity;
            internal bool Station;
        }

        internal static int Level(Piece p)
        {
            // The value is clamped to at least 1, so a stored 0 gives 1 and a stored 3 gives 3.
            return minimumLevel != null ? Math.Max(1, (int)minimumLevel.GetValue(p)) : 1;
        }

        internal static bool Near(Piece p, Vector3 origin)
        {
            var station = p.m_craftingStation;
            if (station == null) { return true; }
            var stations = all != null
                ? all.GetValue(null) as IEnumerable<CraftingStation> : null;
            if (stations == null) { return false; }
            foreach (var c in stations) {
                // Stations match by m_name rather than by reference; the distance must be strictly
                // below the range, and the built level must reach the piece's level.
                if (c != null && c.m_name == station.m_name
                    && Vector3.Distance(c.transform.position, origin) < c.GetStationBuildRange()
                    && c.GetLevel() >= Level(p)) { return true; }
            }
            return false;
        }

        // A planned station only serves pieces that need its first level.
        static bool Provides(BlueprintPart pc, Piece p, Vector3 origin)
        {
            var c = pc.Piece.GetComponent<CraftingStation>();
            // Distance is measured from the planned position using the prefab's m_rangeBuild
            // field, not from a built station.
            return c != null && p.m_craftingStation != null
                && c.m_name == p.m_craftingStation.m_name
                && Level(p) <= 1 && Vector3.Distance(pc.Pos, origin) < c.m_rangeBuild;
        }

        internal static bool Available(Piece p, Vector3 origin, IList<BlueprintPart> before)
        {
            // A null list means no planned pieces, so only built stations count.
            return Near(p, origin) || (before != null && Array.Exists(before.ToArray(),
                c => Provides(c, p, origin)));
        }

        static BlueprintPart Provider(BlueprintPart pc, IList<BlueprintPart> pieces, Vector3 origin)
        {
            // Returning null when a built station already serves the piece ends the dependency
            // chain there.
            if (Near(pc.Piece, origin)) { return null; }
            // The first match in list order wins, and a piece never counts as its own provider.
            return Array.Find(pieces.ToArray(), c => !ReferenceEquals(c, pc)
                && Provides(c, pc.Piece, origin));
        }

        static void Visit(BlueprintPart pc, IList<BlueprintPart> pieces, Vector3 origin,
                          HashSet<BlueprintPart> seen, List<BlueprintPart> order)
        {
            // Visited parts return at once, which also stops two stations that serve each other
            // from recursing forever.
            if (!seen.Add(pc)) { return; }
            var p = Provider(pc, pieces, origin);
            // The provider is added before pc, giving a post-order where a station precedes its
            // dependents.
            if (p != null) { Visit(p, pieces, origin, seen, order); }
            order.Add(pc);
        }

        // Stations come first, and each piece follows the planned station it needs.
        internal static List<BlueprintPart> Sort(IList<BlueprintPart> pieces, Vector3 origin)
        {
            var order = new List<BlueprintPart>();
            var seen = new HashSet<BlueprintPart>();
            foreach (var pc in pieces) {
                // The first pass places station pieces early; each still follows its own provider.
                if (pc.Piece.GetComponent<CraftingStation>() != null) {
                    Visit(pc, pieces, origin, seen, order);
                }
            }
            // The rest are added here, and parts already visited are skipped. For example, [wall,
            // bench], where the wall needs the planned bench, becomes [bench, wall].
            foreach (var pc in pieces) { Visit(pc, pieces, origin, seen, order); }
            return order;
        }

        // Adds the piece and the planned stations it depends on.
        static void Include(BlueprintPart pc, IList<BlueprintPart> pieces, Vector3 origin,
                            HashSet<BlueprintPart> group)
        {
            // Adding an already-present part stops the recursion, so shared or circular providers
            // are added only once.
            if (!group.Add(pc)) { return; }
            var p = Provider(pc, pieces, origin);
            if (p != null) { Include(p, pieces, origin, group); }
        }

        internal static HashSet<BlueprintPart> Structure(IList<BlueprintPart> pieces, Vector3 origin)
        {
            var group = new HashSet<BlueprintPart>();
            foreach (var pc in pieces) {
                // Each structural piece pulls in the planned stations it depends on.
                if (DifferentialUpgradeRule.Structural(pc.Piece.m_category.ToString(), pc.Name)) {
                    Include(pc, pieces, origin, group);
                }
            }
            return group;
        }

        // The highest level needed per station, and whether a built one is in range.
        internal static List<Requirement> Requirements(IEnumerable<BlueprintPart> pieces, Vector3 origin)
        {
            var stations = new List<Requirement>();
            foreach (var pc in pieces) {
                var station = pc.Piece.m_craftingStation;
                if (station == null) { continue; }
                var req = stations.Find(x => x.Name == station.m_name);
                if (req == null) {
                    // The entry starts fulfilled and at level 0. For pieces needing levels 1 and
                    // 3, where only the first is near a built station, the result is Level 3 and
                    // Fulfilled false.
                    req = new Requirement { Name = station.m_name, Fulfilled = true };
                    stations.Add(req);
                }
                req.Level = Math.Max(req.Level, Level(pc.Piece));
                req.Fulfilled &= Near(pc.Piece, origin);
            }
            return stations;
        }

        // The checklist uses quantities instead of one marker per piece.
        internal static List<Line> Lines(IList<KeyValuePair<string, int>> materials,
                                         IList<Requirement> stations)
        {
            var lines = new List<Line>();
            if (stations != null) {
                foreach (var s in stations) {
                    // Only unmet stations get a row, and they come before the materials.
                    if (!s.Fulfilled) {
                        lines.Add(new Line { Name = s.Name, Quantity = s.Level, Station = true });
                    }
                }
            }
            if (materials != null) {
                foreach (var kv in materials) {
                    // Zero or negative amounts are left out.
                    if (kv.Value > 0) { lines.Add(new Line { Name = kv.Key, Quantity = kv.Value }); }
                }
            }
            return lines;
        }
    }
}
