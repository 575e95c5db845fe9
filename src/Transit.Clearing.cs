/*
 * Clears ground for placing a blueprint. It saves the cells to keep around a plan's targets,
 * undoes terrain height and paint edits in a circle, removes natural or harvestable objects, and
 * paints dirt under floor parts. Objects to remove come either from a plan's cleanup band, found
 * by StripNature, or from the rotated bounds of the blueprint parts. StripNature caches its result
 * in natureOf, natureList and natureWhen. CleanupBlock only reads an existing scan for the plan.
 * ClearPath reuses the scan while it is under 20 seconds old, ClearStripInParts reuses it at any
 * age, and both clear it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Architect;

internal static partial class Transit
{
    /// <summary>
    /// Writes one "x|y" line for every cell within one step of a target key, so each target keeps a
    /// 3x3 block of cells.
    /// </summary>
    internal static void SaveDestination(string file, GroundPlan isReady)
    {
        // For example, target (4,7) adds cells x 3..5 and z 6..8, which is nine cells. The set
        // merges blocks that overlap between neighbouring targets.
        const int Margin = 1;
        var keep = new HashSet<Vector2Int>();
        foreach (var k in isReady.Targets.Keys)
            for (int dx = -Margin; dx <= Margin; dx++)
                for (int dz = -Margin; dz <= Margin; dz++)
                    keep.Add(new Vector2Int(k.x + dx, k.y + dz));

        // A failed write is only logged, so the caller carries on as if the save had worked.
        try
        {
            SaveAtomic(DestinationFile(file),
                keep.Select(k => k.x.ToString(C) + "|" + k.y.ToString(C)));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Transit: " + e.Message);
        }
    }

    /// <summary>
    /// Returns how many height vertices were reset. Destroyed modifiers and cleared paint flags are
    /// not counted.
    /// </summary>
    static int ResetTerrain(float cx, float cz, float radius, HashSet<Vector2Int> keep)
    {
        var modifiers = new HashSet<TerrainComp>();
        int removed = 0;

        // Prepared modifiers are removed and the neutral ground is redone over them.
        foreach (var modifier in UnityEngine.Object.FindObjectsOfType<TerrainModifier>())
        {
            // Modifiers that belong to build pieces are left alone.
            if (modifier == null || modifier.GetComponent<Piece>() != null)
                continue;
            var p = modifier.transform.position;
            // Modifiers get one extra unit of reach beyond the radius, so one standing just
            // outside the circle is still removed.
            if ((p.x - cx) * (p.x - cx) + (p.z - cz) * (p.z - cz) >
                (radius + 1f) * (radius + 1f)) continue;
            var nv = modifier.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid())
                continue;

            // Ownership is claimed before the destroy call is made.
            if (!nv.IsOwner())
                nv.ClaimOwnership();
            ZNetScene.instance.Destroy(modifier.gameObject);
        }

        // Walks the integer square that bounds the circle. For example, cx 10.3 with radius 2
        // gives x from 8 to 13.
        for (int x = Mathf.FloorToInt(cx - radius); x <= Mathf.CeilToInt(cx + radius); x++)
        {
            for (int z = Mathf.FloorToInt(cz - radius); z <= Mathf.CeilToInt(cz + radius); z++)
            {
                // A kept cell skips both the height reset and the paint reset.
                if (keep.Contains(new Vector2Int(x, z)))
                    continue;
                if ((x - cx) * (x - cx) + (z - cz) * (z - cz) <= radius * radius)
                    foreach (var vertex in Vertices(new Vector3(x, 0f, z), false, false))
                    {
                        var mod = (bool[])fModAlt.GetValue(vertex.tc);
                        var levels = (float[])fLevel.GetValue(vertex.tc);
                        var smooths = (float[])fSmooth.GetValue(vertex.tc);
                        // A vertex that is already unmodified is skipped, so a vertex reached from
                        // two grid points is counted only once.
                        if (mod == null || vertex.i >= mod.Length || !mod[vertex.i])
                            continue;

                        ++removed;
                        mod[vertex.i] = false;
                        levels[vertex.i] = smooths[vertex.i] = 0f;
                        modifiers.Add(vertex.tc);
                    }

                // Paint is tested at the cell centre, with its own circle test, and the vertices
                // come from the call with true as the second argument.
                float px = x + 0.5f, pz = z + 0.5f;
                if ((px - cx) * (px - cx) + (pz - cz) * (pz - cz) > radius * radius)
                    continue;
                foreach (var vertex in Vertices(new Vector3(px, 0f, pz), true, false))
                {
                    var map = (bool[])fModPaint.GetValue(vertex.tc);
                    if (map == null || vertex.i >= map.Length)
                        continue;
                    map[vertex.i] = false;
                    modifiers.Add(vertex.tc);
                }
            }
        }

        // Persist runs once, after all edits. The set holds each touched terrain component only
        // once.
        Persist(modifiers);
        if (ClutterSystem.instance != null)
        {
            ClutterSystem.instance.ResetGrass(new Vector3(cx, 0f, cz), radius);
        }
        return removed;
    }

    /// <summary>
    /// Same as the full overload with no simulation list and no plan, so it takes the bounds-based
    /// path.
    /// </summary>
    internal static int ClearPath(List<BlueprintPart> pieces,
        Vector3 anchor, float rotation)
    {
        return ClearPath(pieces, anchor, rotation, null);
    }

    /// <summary>Whether this object is a source in a border band of the plan.</summary>
    static bool TouchesBand(GroundPlan plan, Bounds b)
    {
        // An empty area, or bounds with infinite edges or a NaN min.x, gives false before the
        // cache is touched.
        if (plan.CleanupArea.Count == 0 ||
            float.IsNaN(b.min.x) || float.IsInfinity(b.min.x) ||
            float.IsInfinity(b.max.x) || float.IsInfinity(b.min.z) ||
            float.IsInfinity(b.max.z))
            return false;
        // The area's bounding rectangle is cached and rebuilt only when the plan reference or the
        // cell count changes.
        if (!ReferenceEquals(boxOf, plan) || boxN != plan.CleanupArea.Count)
        {
            boxOf = plan;
            boxN = plan.CleanupArea.Count;
            ax = az = int.MaxValue;
            bx = bz = int.MinValue;
            foreach (var k in plan.CleanupArea)
            {
                ax = Math.Min(ax, k.x); bx = Math.Max(bx, k.x);
                az = Math.Min(az, k.y); bz = Math.Max(bz, k.y);
            }
        }

        // Scans the cells that the bounds cover when widened by half a cell, clipped to the area
        // rectangle. For example, x from 3.2 to 4.1 scans cells 2 to 5.
        int x0 = Math.Max(ax, Mathf.FloorToInt(b.min.x - 0.5f));
        int x1 = Math.Min(bx, Mathf.CeilToInt(b.max.x + 0.5f));
        int z0 = Math.Max(az, Mathf.FloorToInt(b.min.z - 0.5f));
        int z1 = Math.Min(bz, Mathf.CeilToInt(b.max.z + 0.5f));
        for (int x = x0; x <= x1; x++)
            for (int z = z0; z <= z1; z++)
                if (plan.CleanupArea.Contains(new Vector2Int(x, z)))
                    return true;
        return false;
    }

    /// <summary>Does nature touch a place where the arrangement sets a piece on a slope?</summary>
    static bool NatureSupportsPiece(ZNetView nature, SupportGrid grade)
    {
        // Triggers and disabled colliders never count as support. The first solid collider that
        // the grid reports as touching decides the result.
        foreach (var collider in nature.GetComponentsInChildren<Collider>())
            if (collider != null && collider.enabled && !collider.isTrigger &&
                grade.Touches(collider.bounds, 0.09f))
                return true;
        return false;
    }

    /// <summary>
    /// Builds, or returns from cache, the list of natural or harvestable objects in the plan's band
    /// that do not hold up an existing piece. Passing newOne as true forces a rescan.
    /// </summary>
    static List<ZNetView> StripNature(GroundPlan plan, bool newOne = false)
    {
        // A cached list is only pruned of dead entries, never rescanned, so objects that entered
        // the band since the scan are not added.
        if (!newOne && plan != null && ReferenceEquals(plan, natureOf) &&
            natureList != null)
        {
            // Some of them get removed with unloaded sectors; remove them from the list.
            natureList.RemoveAll(nv => nv == null || !nv.IsValid());
            return natureList;
        }
        Trail.Tag("nature: start area " +
                  (plan != null ? plan.CleanupArea.Count : 0));
        var list = new List<ZNetView>();
        var pool = Instances();
        // These early returns leave the cache as it was.
        if (pool == null || plan == null || plan.CleanupArea.Count == 0)
            return list;

        // Structures examined for support; the area is widened a bit so that a
        // tree next to the limit is not removed.
        float minX = plan.CleanupArea.Min(k => k.x) - 64f,
              maxX = plan.CleanupArea.Max(k => k.x) + 64f;
        float minZ = plan.CleanupArea.Min(k => k.y) - 64f,
              maxZ = plan.CleanupArea.Max(k => k.y) + 64f;
        var studied = new List<Bounds>();
        foreach (var piece in UnityEngine.Object.FindObjectsOfType<Piece>())
        {
            if (piece == null)
                continue;
            var q = piece.transform.position;
            // Support pieces are gathered 20 units beyond the 64-unit margin, which is 84 units
            // around the area.
            if (q.x < minX - 20f || q.x > maxX + 20f ||
                q.z < minZ - 20f || q.z > maxZ + 20f) continue;
            var nv = piece.GetComponent<ZNetView>();
            // Blueprint pieces are not counted as support.
            if (nv == null || !nv.IsValid() || Build.IsBlueprintPiece(piece))
                continue;
            foreach (Collider c in piece.GetComponentsInChildren<Collider>())
                if (c != null && c.enabled && !c.isTrigger)
                    studied.Add(c.bounds);
        }

        // Every solid collider bound of the gathered pieces goes into the grid that
        // NatureSupportsPiece asks.
        var grade = new SupportGrid(studied, 0.3f);
        foreach (var nv in pool.Values)
        {
            if (nv == null || !nv.IsValid()) continue;
            Vector3 p = nv.transform.position;
            // Candidates are only taken within the 64-unit margin.
            if (p.x < minX || p.x > maxX || p.z < minZ || p.z > maxZ) continue;
            // Pieces added within the plan are not nature, even if they carry
            // yet no piece component (for example when still being placed).
            if (nv.GetComponentInParent<Piece>() != null ||
                nv.GetComponentInChildren<Piece>() != null) continue;
            // Natural things or something which can be picked and set in the
            // cleared band. Other works in the workshop are not removed.
            bool natural = Natural(nv);
            if (!natural && !Harvestable(nv)) continue;

            bool inBand = false;
            // A tree is tested with a fixed box 1.6 units wide, running from its position up to 10
            // units above it.
            if (nv.GetComponent<TreeBase>() != null)
                inBand = TouchesBand(plan,
                    new Bounds(p + Vector3.up * 5f, new Vector3(1.6f, 10f, 1.6f)));
            else
            {
                var colliders = nv.GetComponentsInChildren<Collider>();
                foreach (var c in colliders)
                    if (c != null && c.enabled && !c.isTrigger &&
                        TouchesBand(plan, c.bounds))
                    {
                        inBand = true;
                        break;
                    }
                // The fallback cube applies only when there are no colliders at all. An object
                // whose colliders are all disabled or triggers stays out of the band.
                if (colliders.Length == 0)
                    inBand = TouchesBand(plan,
                        new Bounds(p, Vector3.one * 0.5f));
            }
            if (inBand && !NatureSupportsPiece(nv, grade))
                list.Add(nv);
        }
        Trail.Tag("nature: end, " + list.Count + " objects, " +
                  studied.Count + " support colliders");
        // The timestamp is read by ClearPath, which rescans once the list is 20 seconds old or
        // more.
        natureOf = plan;
        natureWhen = Time.time;
        natureList = list;
        return list;
    }

    /// <summary>Why the Vacate cannot give the ramp floor right covered.</summary>
    internal static string CleanupBlock(GroundPlan plan)
    {
        // Never starts a scan. Null means either that no scan exists for this plan or that every
        // listed object is accessible.
        if (plan == null || !ReferenceEquals(plan, natureOf) || natureList == null)
            return null;
        // With a cache present, this returns the pruned cached list rather than scanning again.
        foreach (var nv in StripNature(plan))
            if (!Owner.Access(nv.transform.position, 0f, false, false))
                return "There is warded vegetation or stone in the blueprint or the ramp.";
        return null;
    }

    /// <summary>
    /// Forwards with no plan, so only the bounds of the blueprint parts decide what is removed.
    /// </summary>
    internal static int ClearPath(List<BlueprintPart> pieces, Vector3 anchor,
        float rotation, List<string> simulate)
    {
        return ClearPath(pieces, anchor, rotation, simulate, null);
    }

    /// <summary>
    /// With a plan, removes the cleanup-band objects. Without one, removes objects that overlap the
    /// rotated part bounds. With a simulation list, it records "prefab@position" entries and
    /// destroys nothing.
    /// </summary>
    internal static int ClearPath(List<BlueprintPart> pieces, Vector3 anchor,
        float rotation, List<string> simulate, GroundPlan plan)
    {
        if (plan != null)
        {
            // Rescans if the plan differs, if no list exists, or if the list is 20 seconds old or
            // more.
            var nv = StripNature(plan,
                !ReferenceEquals(plan, natureOf) || natureList == null ||
                Time.time - natureWhen >= 20f);
            var removed = nv.Where(x => x != null && x.IsValid()).ToList();
            // The cache is dropped before anything is destroyed, so any later call scans again.
            natureList = null;
            natureOf = null;
            foreach (var x in removed)
            {
                if (simulate != null)
                    simulate.Add(Utils.GetPrefabName(x.gameObject) + "@" +
                                 x.transform.position.ToString("F1"));
                else
                {
                    // The access check throws partway through the loop. Objects handled earlier
                    // are already destroyed and no count is returned.
                    if (!Owner.Access(x.transform.position, 0f, false, false))
                        throw new InvalidOperationException(
                            "The ramp's nature is now warded.");
                    if (!x.IsOwner()) x.ClaimOwnership();
                    ZNetScene.instance.Destroy(x.gameObject);
                }
            }
            return removed.Count;
        }
        if (pieces == null || pieces.Count == 0 || ZNetScene.instance == null)
            return 0;

        var rot = Quaternion.Euler(0f, rotation, 0f);
        var placed = new List<Bounds>();
        var owner = new List<BlueprintPart>();
        var floor = default(Bounds);
        bool first = true;
        foreach (var p in pieces)
        {
            if (p == null) continue;
            var b = Rotate(BlueprintData.Transform(p.Box, p.Local, p.LocationRot), rot, anchor);
            // Bounds.Expand grows the size by 0.2, which is 0.1 on each side.
            b.Expand(0.2f);
            placed.Add(b);
            owner.Add(p);
        }

        if (placed.Count == 0)
            return 0;
        // The lowest part stands on the ground itself, so nature can be cleared above
        // it; a part hovering on a feature higher up keeps that one.
        float lowest = float.MaxValue;
        foreach (var p in placed)
            lowest = Mathf.Min(lowest, p.min.y);
        // Parts within 1.4 of the lowest bottom reach 30 units down. For example, bottoms at 10,
        // 11.2 and 12 give lowest 10, so the first two are extended and the third is not.
        for (int part = 0; part < placed.Count; part++)
        {
            var pv = placed[part];
            if (pv.min.y <= lowest + 1.4f)
            {
                var m = pv.min;
                m.y -= 30f;
                pv.SetMinMax(m, pv.max);
                placed[part] = pv;
            }
            // The union of all part boxes gives a quick reject before each box is tested.
            if (first) { floor = placed[part]; first = false; }
            else floor.Encapsulate(placed[part]);
        }

        var pool = Instances();
        if (pool == null) return 0;
        var remove = new List<ZNetView>();
        foreach (ZNetView nv in pool.Values)
        {
            if (nv == null) continue;
            // Unlike StripNature, this path has no piece or validity filter while scanning.
            if (!Natural(nv) && !Harvestable(nv))
                continue;
            // A tree is given by the vertical axis of the trunk in the collider; it
            // does not lift the one of the trunk.
            var boxes = new List<Bounds>();
            if (nv.GetComponent<TreeBase>() != null)
                boxes.Add(new Bounds(nv.transform.position + Vector3.up * 5f,
                    new Vector3(1.6f, 10f, 1.6f)));
            else
            {
                foreach (var c in nv.GetComponentsInChildren<Collider>())
                    if (c != null && c.enabled && !c.isTrigger)
                        boxes.Add(c.bounds);
            }

            // Here the fallback cube also covers objects whose colliders are all disabled or
            // triggers.
            if (boxes.Count == 0)
                boxes.Add(new Bounds(nv.transform.position, Vector3.one * 0.5f));

            bool hit = false;
            string by = null;
            foreach (var b in boxes)
            {
                // A box is tested against the individual parts only after it meets the union.
                if (!b.Intersects(floor))
                    continue;
                for (int part = 0; part < placed.Count; part++)
                {
                    var pv = placed[part];
                    if (!pv.Intersects(b))
                        continue;
                    hit = true;
                    by = owner[part].Name + " " + placed[part].size.ToString("F1") +
                         " collider " + b.center.ToString("F1") + " " +
                         b.size.ToString("F1");
                    break;
                }
                if (hit) break;
            }

            if (!hit) continue;
            remove.Add(nv);
            if (simulate != null)
                simulate.Add(Utils.GetPrefabName(nv.gameObject) + "@" +
                             nv.transform.position.ToString("F1") + " by " + by);
        }

        // The simulation returns the same count that a real run would attempt to remove.
        if (simulate != null)
            return remove.Count;

        foreach (var nv in remove)
        {
            // Objects are checked again for validity, because they may have unloaded since the
            // scan.
            if (nv == null || !nv.IsValid())
                continue;
            if (!nv.IsOwner())
                nv.ClaimOwnership();
            ZNetScene.instance.Destroy(nv.gameObject);
        }
        return remove.Count;
    }

    /// <summary>The ClearPath cleanup done in parts.</summary>
    internal static System.Collections.IEnumerator ClearStripInParts(GroundPlan plan)
    {
        // Coroutine form of the plan path. It runs a gradual search only when no list is cached
        // for this plan.
        if (!ReferenceEquals(natureOf, plan) || natureList == null)
            yield return SearchNatureGradually(plan);
        // Works on a copy, so pruning or clearing of the cache during the pauses cannot disturb
        // the loop.
        var list = natureList != null ? new List<ZNetView>(natureList) : new List<ZNetView>();
        foreach (var nv in list)
        {
            // Pauses until a later step once the work budget for this step is used up.
            if (Budget.Finished())
                yield return null;
            if (nv == null || !nv.IsValid())
                continue;
            if (!Owner.Access(nv.transform.position, 0f, false, false))
                throw new InvalidOperationException(
                    "The ramp's nature is now warded.");
            // Ownership is claimed whether or not it is already held.
            nv.ClaimOwnership();
            ZNetScene.instance.Destroy(nv.gameObject);
        }
        // This is reached only if no object threw, so a thrown error leaves the cache in place.
        natureList = null;
        natureOf = null;
    }

    /// <summary>
    /// Paints dirt on the cells under the floor parts and returns how many paint operations ran.
    /// </summary>
    internal static int Weed(List<BlueprintPart> pieces, Vector3 anchor,
        float rotation)
    {
        if (pieces == null || pieces.Count == 0)
            return 0;

        var rot = Quaternion.Euler(0f, rotation, 0f);
        var boxes = new List<Bounds>();
        float lowest = float.MaxValue;
        foreach (var p in pieces)
        {
            if (p == null) continue;
            var b = Rotate(BlueprintData.Transform(p.Box, p.Local, p.LocationRot), rot, anchor);
            boxes.Add(b);
            lowest = Mathf.Min(lowest, b.min.y);
        }

        var keep = new HashSet<Vector2Int>();
        foreach (var b in boxes)
        {
            // Parts well above the floor, like the ramp, do not seal it.
            if (b.min.y > lowest + 1.2f) continue;
            // Include only those tiles whose centre is within the piece, not
            // touching it. Tiles on the edge would paint under nearby
            // buildings and knock out the material on the flooring.
            for (int tx = Mathf.FloorToInt(b.min.x); tx <= Mathf.FloorToInt(b.max.x); tx++)
            for (int tz = Mathf.FloorToInt(b.min.z); tz <= Mathf.FloorToInt(b.max.z); tz++)
            {
                // A cell counts only if its centre lies inside the box, edges included. For
                // example, x from 2.3 to 4.6 keeps cells 2, 3 and 4, while a min.x of 2.6 drops
                // cell 2.
                float cx = tx + 0.5f, cz = tz + 0.5f;
                if (cx < b.min.x || cx > b.max.x || cz < b.min.z || cz > b.max.z)
                    continue;
                keep.Add(new Vector2Int(tx, tz));
            }
        }

        // The paint call is made through reflection, and the method returns 0 if it cannot be
        // found.
        var op = AccessTools.Method(typeof(TerrainComp), "DoOperation");
        if (op == null) return 0;
        int total = 0;
        float sx = 0f, sz = 0f;
        float near = 0f;
        foreach (var k in keep)
        {
            var p = new Vector3(k.x + 0.5f, 0f, k.y + 0.5f);
            // Without a ground height the point stays at y 0.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out var gh))
                p.y = gh;
            var tc = TerrainComp.FindTerrainCompiler(p);
            if (tc == null)
                continue;
            var nv = tc.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && !nv.IsOwner())
                nv.ClaimOwnership();
            // A square dirt paint with radius 0.75 and no height change. The height check is
            // turned off.
            var s = new TerrainOp.Settings();
            s.m_level = false;
            s.m_raise = false; s.m_smooth = false;
            s.m_square = true;
            s.m_paintCleared = true;
            s.m_paintType = TerrainModifier.PaintType.Dirt;
            s.m_paintRadius = 0.75f;
            s.m_paintHeightCheck = false;
            op.Invoke(tc, new object[] { p, Vector3.zero, s });
            total++;
            sx += p.x;
            sz += p.z;
        }

        // Grass is reset around the mean cell centre, out to the farthest cell plus 4. For
        // example, cells (0,0) and (2,0) give centre 1.5 and radius 5.
        if (total > 0 && ClutterSystem.instance != null)
        {
            sx /= total;
            sz /= total;
            foreach (var k in keep)
                near = Mathf.Max(near, new Vector2(k.x + 0.5f - sx, k.y + 0.5f - sz).magnitude);
            ClutterSystem.instance.ResetGrass(new Vector3(sx, 0f, sz), near + 4f);
        }
        return total;
    }

    /// <summary>
    /// Returns half-unit grid keys, taken as rounded world coordinates times 2, under the parts
    /// whose bottom is within 0.6 of groundFloor, plus the holes those keys enclose.
    /// </summary>
    private static HashSet<Vector2Int> FlushPoints(List<BlueprintPart> pieces,
        float groundFloor)
    {
        var result = new HashSet<Vector2Int>();
        var rows = new Dictionary<int, Vector2>();
        var columns = new Dictionary<int, Vector2>();
        foreach (var p in pieces)
        {
            if (p == null || p.World.min.y > groundFloor + 0.6f) continue;
            var b = p.World;
            var inverseRoll = Quaternion.Inverse(p.Rot);
            // The extra 0.001 keeps the last sample in range despite rounding drift from adding
            // 0.5 repeatedly.
            for (float x = b.min.x - 0.4f; x <= b.max.x + 0.4f + 0.001f; x += 0.5f)
            for (float z = b.min.z - 0.4f; z <= b.max.z + 0.4f + 0.001f; z += 0.5f)
            {
                // The sole of a tilted deposit can also pass over points
                // that are not within the box. The virtual marker only counts when
                // the point is within the solid; the points above it remain
                // so that the collider is sized forwards.
                Vector3 local = inverseRoll * (new Vector3(x, groundFloor + 0.1f, z) - p.Pos);
                Bounds box = p.Box;
                Vector3 near = new(
                    Mathf.Clamp(local.x, box.min.x, box.max.x),
                    Mathf.Clamp(local.y, box.min.y, box.max.y),
                    Mathf.Clamp(local.z, box.min.z, box.max.z));
                // A sample counts if it is within 0.45 of the local box, measured from the nearest
                // point on the box.
                if ((near - local).magnitude > 0.45000002f) continue;
                // Sample positions are not aligned to the half-unit grid, so several samples can
                // round to the same key.
                var key = new Vector2Int(Mathf.RoundToInt(x * 2f), Mathf.RoundToInt(z * 2f));
                result.Add(key);
                rows[key.y] = rows.TryGetValue(key.y, out var rx)
                    ? new Vector2(Mathf.Min(rx.x, key.x), Mathf.Max(rx.y, key.x))
                    : new Vector2(key.x, key.x);
                columns[key.x] = columns.TryGetValue(key.x, out var cr)
                    ? new Vector2(Mathf.Min(cr.x, key.y), Mathf.Max(cr.y, key.y))
                    : new Vector2(key.y, key.y);
            }
        }

        // A cell is added when it lies strictly inside both its row span and its column span. For
        // example, row 4 spanning x 2..6 and column 3 spanning y 1..7 add (3,4).
        foreach (var row in rows)
            for (int x = (int)row.Value.x + 1; x < (int)row.Value.y; x++)
                if (columns.TryGetValue(x, out var c) && row.Key > c.x && row.Key < c.y)
                    result.Add(new Vector2Int(x, row.Key));
        return result;
    }

    /// <summary>
    /// Reports whether the paint vertex at a point is flagged as painted and has its green or blue
    /// channel above one half. A missing heightmap, terrain component or array, or an index out of
    /// range, gives false.
    /// </summary>
    static bool CultivatedOrPaved(Vector3 p)
    {
        var hm = Heightmap.FindHeightmap(p);
        if (hm == null)
            return false;
        var tc = TerrainComp.FindTerrainCompiler(hm.transform.position);
        if (tc == null)
            return false;
        // The vertex row holds one more entry than the stored grid width.
        int width = (int)fWidthG.GetValue(tc) + 1;
        hm.WorldToVertexMask(p, out int x, out int y);
        var painted = fPainted.GetValue(tc) as bool[];
        var paint = fPaintG.GetValue(tc) as Color[];
        if (painted == null || paint == null || x < 0 || y < 0 || x >= width || y >= width)
            return false;

        int i = y * width + x;
        return painted[i] && (paint[i].g > 0.5f || paint[i].b > 0.5f);
    }
}
