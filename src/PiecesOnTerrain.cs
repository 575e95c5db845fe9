/*
 * Finds terrain grid vertices that lie beside built pieces, in two ways. Read keeps the input
 * heights of vertices within 1.5 units of a player-placed piece collider that reaches within one
 * unit of the terrain surface. IslandsNature groups vertices under natural objects (trees, logs,
 * rocks, destructibles, pickables) whose colliders touch built pieces, one group per object. Each
 * outer method drives its matching InParts iterator to the end through BuildWork.Finish and
 * returns the value the iterator hands to its finish callback. The iterators yield whenever
 * Budget.Finished reports true, and Vector2Int.y stands for world z throughout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Architect
{
    internal static class PiecesOnTerrain
    {
        /// <summary>
        /// Pieces that ReadInParts skips; null means none are skipped. IslandsNatureInParts does
        /// not read it.
        /// </summary>
        internal static HashSet<Piece> Ignore;

        /// <summary>
        /// Returns whatever list IslandsNatureInParts passes to its finish callback; result stays
        /// null unless that callback runs.
        /// </summary>
        internal static List<HashSet<Vector2Int>> IslandsNature(IEnumerable<Vector2Int> vertices)
        {
            List<HashSet<Vector2Int>> result = null;
            BuildWork.Finish(IslandsNatureInParts(vertices, r => result = r));
            return result;

        }

        /// <summary>
        /// True when the point is within 2 units, in the XZ plane, of any box's footprint. dx and
        /// dz are zero inside the box's span on that axis. Example: box x in [0,1] and z spanning
        /// pz, px = 3 gives dx = 2, dz = 0, and 4 &lt;= 4, so true.
        /// </summary>
        static bool NearContact(List<Bounds> contacts, int px, int pz)
        {
            foreach (var contact in contacts)
            {
                float dx = Mathf.Max(
                    0f, Mathf.Max(contact.min.x - px, px - contact.max.x));
                float dz = Mathf.Max(
                    0f, Mathf.Max(contact.min.z - pz, pz - contact.max.z));
                if (dx * dx + dz * dz <= 4f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns whatever dictionary ReadInParts passes to its finish callback; result stays null
        /// unless that callback runs.
        /// </summary>
        internal static Dictionary<Vector2Int, float> Read
            (Dictionary<Vector2Int, float> heights)
        {
            Dictionary<Vector2Int, float> result = null;
            BuildWork.Finish(ReadInParts(heights, r => result = r));
            return result;
        }

        /// <summary>
        /// Yields during the scan and ends by passing the islands to finish, which also runs with
        /// an empty list on both early exits. Structure boxes are gathered first, so each natural
        /// object can be tested against them.
        /// </summary>
        internal static IEnumerator IslandsNatureInParts
            (IEnumerable<Vector2Int> vertices
            , Action<List<HashSet<Vector2Int>>> finish)
        {
            // Duplicate input vertices collapse here, and the set serves the Contains checks in
            // the grid loop.
            var remaining = new HashSet<Vector2Int>(vertices);
            var islands = new List<HashSet<Vector2Int>>();
            if (remaining.Count == 0)
            {
                finish(islands);
                yield break;
            }
            // Integer-cornered rectangle enclosing every vertex, used to drop colliders and
            // objects that are far from the input.
            float searchMinX = float.MaxValue;
            float searchMaxX = float.MinValue;
            float searchMinZ = float.MaxValue;
            float searchMaxZ = float.MinValue;
            foreach (var vertex in remaining)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                searchMinX = Math.Min(searchMinX, vertex.x);
                searchMaxX = Math.Max(searchMaxX, vertex.x);
                searchMinZ = Math.Min(searchMinZ, vertex.y);
                searchMaxZ = Math.Max(searchMaxZ, vertex.y);
            }

            // Footprints of solid colliders on networked pieces. A box more than 2 units outside
            // the rectangle cannot come within NearContact's 2-unit radius of any vertex, so it is
            // skipped.
            var structures = new List<Bounds>();
            var pieces = UnityEngine.Object.FindObjectsOfType<Piece>();
            for (var piecesIndex = 0; piecesIndex < pieces.Length; piecesIndex ++)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                var piece = pieces[piecesIndex];
                if (piece == null)
                {
                    continue;
                }
                var view = piece.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                var colliders = piece.GetComponentsInChildren<Collider>();
                for (var index = 0; index < colliders.Length; index ++)
                {
                    if (Budget.Finished())
                    {
                        yield return null;
                    }
                    var collider = colliders[index];
                    if (collider == null || !collider.enabled
                        || collider.isTrigger)
                    {
                        continue;
                    }
                    var bounds = collider.bounds;
                    if (bounds.max.x + 2.0f < searchMinX
                        || bounds.min.x - 2.0f > searchMaxX
                        || bounds.max.z + 2.0f < searchMinZ
                        || bounds.min.z - 2.0f > searchMaxZ)
                    {
                        continue;
                    }
                    structures.Add(bounds);
                }
            }
            // With no structures, no natural object can have a contact, so the scene scan is
            // skipped.
            if (structures.Count == 0)
            {
                finish(islands);
                yield break;
            }
            // Spatial lookup over the structure boxes, queried below for each natural collider.
            var structureNear = new SupportGrid(structures, 0.3f);

            // Every networked object is a candidate. The filter keeps only objects within 20 units
            // of the rectangle that carry at least one of the natural components and have no Piece
            // above or below them.
            var naturalStructures = UnityEngine.Object
                .FindObjectsOfType<ZNetView>();
            for (var naturalIndex = 0;
                naturalIndex < naturalStructures.Length; naturalIndex ++)
            {
            if (Budget.Finished())
            {
                yield return null;
            }
            var view = naturalStructures[naturalIndex];
            if (view == null || !view.IsValid())
            {
                continue;
            }
            var point = view.transform.position;
            if (point.x < searchMinX - 20 || point.x > searchMaxX + 20
                || point.z < searchMinZ - 20 || point.z > searchMaxZ + 20
                || (view.GetComponent<TreeBase>() == null
                    && view.GetComponent<TreeLog>() == null
                    && view.GetComponent<MineRock>() == null
                    && view.GetComponent<MineRock5>() == null
                    && view.GetComponent<Destructible>() == null
                    && view.GetComponent<Pickable>() == null)
                || view.GetComponentInParent<Piece>() != null
                || view.GetComponentInChildren<Piece>() != null)
            {
                continue;
            }
            // Solid collider boxes of this natural object, with the same 2-unit cut as the
            // structures.
            var natural = new List<Bounds>();
            var naturalColliders = view.GetComponentsInChildren<Collider>();
            for (var index = 0; index < naturalColliders.Length; index ++)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                var collider = naturalColliders[index];
                if (collider == null || !collider.enabled || collider.isTrigger)
                {
                    continue;
                }
                var bounds = collider.bounds;
                if (bounds.max.x + 2.0f < searchMinX
                    || bounds.min.x - 2.0f > searchMaxX
                    || bounds.max.z + 2.0f < searchMinZ
                    || bounds.min.z - 2.0f > searchMaxZ)
                {
                    continue;
                }
                natural.Add(bounds);
            }
            if (natural.Count == 0)
            {
                continue;
            }
            // Structures near any of the object's boxes. A structure near two boxes is added
            // twice, which only repeats work in NearContact.
            var contacts = new List<Bounds>();
            foreach (var mass in natural)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                foreach (var structure in structureNear.Near(mass, 0.09f))
                {
                    if (Budget.Finished())
                    {
                        yield return null;
                    }
                    contacts.Add(structure);
                }
            }
            if (contacts.Count == 0)
            {
                continue;
            }
            // Vertices for this object alone: input vertices inside its boxes widened by 0.3 that
            // are also within 2 units of a contact.
            var snapped = new HashSet<Vector2Int>();
            foreach (var mass in natural)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                // Skips boxes with non-finite extents, whose integer ranges below would be
                // meaningless.
                if (float.IsInfinity(mass.min.x)
                    || float.IsInfinity(mass.max.x)
                    || float.IsInfinity(mass.min.z)
                    || float.IsInfinity(mass.max.z)
                    || float.IsNaN(mass.min.x))
                {
                    continue;
                }
                // Grid range is the widened box clamped to the search rectangle. Example:
                // searchMinX 10, mass.min.x 12.5 gives CeilToInt(12.2) = 13, so qMinX = 13;
                // searchMaxX 20, mass.max.x 14.9 gives FloorToInt(15.2) = 15, so qMaxX = 15.
                int qMinX = Math.Max((int)Math.Floor(searchMinX)
                    , Mathf.CeilToInt(mass.min.x - 0.3f));
                int qMaxX = Math.Min((int)Math.Ceiling(searchMaxX)
                    , Mathf.FloorToInt(mass.max.x + 0.3f));
                int qMinZ = Math.Max((int)Math.Floor(searchMinZ)
                    , Mathf.CeilToInt(mass.min.z - 0.3f));
                int qMaxZ = Math.Min((int)Math.Ceiling(searchMaxZ)
                    , Mathf.FloorToInt(mass.max.z + 0.3f));
                for (var gx = qMinX; gx <= qMaxX; gx ++)
                {
                    if (Budget.Finished())
                    {
                        yield return null;
                    }
                    for (var gz = qMinZ; gz <= qMaxZ; gz ++)
                    {
                        if (Budget.Finished())
                        {
                            yield return null;
                        }
                        var vertex = new Vector2Int(gx, gz);
                        // remaining is only read, never reduced, so one vertex can end up in the
                        // islands of several objects.
                        if (remaining.Contains(vertex)
                            && NearContact(contacts, gx, gz))
                        {
                            snapped.Add(vertex);
                        }
                    }
                }
            }
            // An object whose boxes cover no qualifying vertex adds no island.
            if (snapped.Count > 0)
            {
                islands.Add(snapped);
            }
            }
            finish(islands);
        }

        /// <summary>
        /// Returns, through finish, the subset of heights whose vertices lie near a qualifying
        /// piece collider, with values copied unchanged. An empty input yields an empty dictionary
        /// at once.
        /// </summary>
        internal static IEnumerator ReadInParts
            (Dictionary<Vector2Int, float> heights
            , Action<Dictionary<Vector2Int, float>> finish)
        {
            var result = new Dictionary<Vector2Int, float>();
            if (heights.Count == 0)
            {
                finish(result);
                yield break;
            }
            // Integer-cornered rectangle around the input vertices, for the 1.5-unit margin tests
            // below.
            float minX = float.MaxValue, maxX = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (var vertex in heights.Keys)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                minX = Math.Min(minX, vertex.x);
                maxX = Math.Max(maxX, vertex.x);
                minZ = Math.Min(minZ, vertex.y);
                maxZ = Math.Max(maxZ, vertex.y);
            }
            var pieces = UnityEngine.Object.FindObjectsOfType<Piece>();
            for (var piecesIndex = 0; piecesIndex < pieces.Length; piecesIndex ++)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                var piece = pieces[piecesIndex];
                if (piece == null)
                {
                    continue;
                }
                var view = piece.GetComponent<ZNetView>();
                // Keeps only valid, player-placed pieces that are not excluded by BuildBench.Eh,
                // not listed in Ignore and not carrying an ItemDrop.
                if (view == null || !view.IsValid() || BuildBench.Eh(piece)
                    || (Ignore != null && Ignore.Contains(piece))
                    || piece.GetComponent<ItemDrop>() != null
                    || !piece.IsPlacedByPlayer())
                {
                    continue;
                }
                var colliders = piece.GetComponentsInChildren<Collider>();
                for (var index = 0; index < colliders.Length; index ++)
                {
                    if (Budget.Finished())
                    {
                        yield return null;
                    }
                    var collider = colliders[index];
                    // The parent check drops colliders whose nearest Piece is some other piece
                    // nested under this one, so each collider is judged with its own piece.
                    if (collider == null || !collider.enabled || collider.isTrigger
                        || collider.GetComponentInParent<Piece>() != piece)
                    {
                        continue;
                    }
                    var bounds = collider.bounds;
                    // A box more than 1.5 units outside the rectangle cannot reach any vertex in
                    // the strict 1.5-unit test below.
                    if (bounds.max.x + 1.5f < minX
                        || bounds.min.x - 1.5f > maxX
                        || bounds.max.z + 1.5f < minZ
                        || bounds.min.z - 1.5f > maxZ)
                    {
                        continue;
                    }
                    // Samples the terrain under a 3 by 3 grid of points over the box footprint
                    // (corners, edge midpoints, centre). The box blends if its vertical span meets
                    // the band from one unit below to one unit above any sampled height. Points
                    // with no heightmap are skipped.
                    bool blends = false;
                    foreach (float x
                        in new[] { bounds.min.x, bounds.center.x, bounds.max.x })
                    {
                        if (Budget.Finished())
                        {
                            yield return null;
                        }
                        foreach (float z
                            in new[] { bounds.min.z, bounds.center.z, bounds.max.z })
                        {
                            if (Budget.Finished())
                            {
                                yield return null;
                            }
                            var point = new Vector3(x, 0f, z);
                            var owner = Heightmap.FindHeightmap(point);
                            if (owner == null)
                            {
                                continue;
                            }
                            owner.WorldToVertex(point, out int cx, out int cz);
                            float actual = owner.GetHeight(cx, cz);
                            // Example: box y in [5,7], terrain height 7.8 gives 5 <= 8.8 and 7 >=
                            // 6.8, so it blends; a box in [10,12] over the same point does not.
                            if (bounds.min.y <= actual + 1.0f
                                && bounds.max.y >= actual - 1.0f)
                            {
                                blends = true;
                            }
                        }
                    }
                    if (!blends)
                    {
                        continue;
                    }
                    // Integer range of the box widened by 1.5 and clamped to the rectangle,
                    // computed as in IslandsNatureInParts.
                    int qMinX = Math.Max((int)Math.Floor(minX)
                        , Mathf.CeilToInt(bounds.min.x - 1.5f));
                    int qMaxX = Math.Min((int)Math.Ceiling(maxX)
                        , Mathf.FloorToInt(bounds.max.x + 1.5f));
                    int qMinZ = Math.Max((int)Math.Floor(minZ)
                        , Mathf.CeilToInt(bounds.min.z - 1.5f));
                    int qMaxZ = Math.Min((int)Math.Ceiling(maxZ)
                        , Mathf.FloorToInt(bounds.max.z + 1.5f));
                    for (var gx = qMinX; gx <= qMaxX; gx ++)
                    {
                        if (Budget.Finished())
                        {
                            yield return null;
                        }
                        for (var gz = qMinZ; gz <= qMaxZ; gz ++)
                        {
                            if (Budget.Finished())
                            {
                                yield return null;
                            }
                            // Strict test: the squared horizontal distance from the vertex to the
                            // footprint must be under 2.25. Example: footprint x in [0,2], gx = 3
                            // and gz one past the z edge gives 1 + 1 = 2, so kept; gx = 3 and gz
                            // two past gives 1 + 4 = 5, so dropped.
                            float qdx = Mathf.Max(
                                0f, Mathf.Max(bounds.min.x - gx, gx - bounds.max.x));
                            float qdz = Mathf.Max(
                                0f, Mathf.Max(bounds.min.z - gz, gz - bounds.max.z));
                            if (qdx * qdx + qdz * qdz >= (1.5f * 1.5f))
                            {
                                continue;
                            }
                            var vertex = new Vector2Int(gx, gz);
                            // Only vertices present in the input are returned. A vertex near
                            // several colliders is simply written again with the same value.
                            if (heights.TryGetValue(vertex
                                , out float value))
                            {
                                result[vertex] = value;
                            }
                        }
                    }
                }
            }
            // Hands over the collected heights; this point is reached once the scan of all pieces
            // is complete.
            finish(result);
        }
    }
}
