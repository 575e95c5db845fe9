/*
 * Builds the vertex heights for a ground plan as coroutines that yield a frame whenever
 * Budget.Finished() reports the slice used up, so large plans spread over several frames.
 * CreateGroundPlanInParts takes its heights from one source: a repair comparison, a saved terrain
 * file placed at an anchor and rotation, or leveling under the current terrain cells. It passes
 * those heights and the finish callback on to PlanTargetsInParts, but errors and empty repairs
 * call finish directly. The anchor and rotation go into planAnchor and planRotation, which
 * TakeRampInParts reads, so a plan must be started before ramps are taken.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
    internal static partial class Transit
    {
        // Ground plans are heavy, so the plan is computed in bounded parts
        // and handed over as soon as it is there.
        private static IEnumerator CreateGroundPlanInParts(string file, Vector3 anchor, float rotation, bool levelOut, HoeCost.Tool hoeItem, Action<GroundPlan> finish)
        {
            // These are stored in static fields so TakeRampInParts can map vertex keys back into
            // the plan's frame; they are set even when the plan then ends in an error.
            planAnchor = anchor;
            planRotation = rotation;

            if(file != null && RepairMode)
            {
                Dictionary<Vector2Int, float> wantedHeights = RepairTargets(file, out string problem);
                // A non-null problem ends the plan with only that error, and nothing is planned.
                if(problem != null)
                {
                    finish(new GroundPlan { Error = problem });
                    yield break;
                }
                if(wantedHeights.Count == 0)
                {
                    // Nothing differs from the copy, so the plan carries only the tool and no
                    // heights.
                    finish(new GroundPlan { Hoe = hoeItem });
                    yield break;
                }
                Plugin.Log.LogInfo($"Repair: {wantedHeights.Count} ground points differ from the copy");
                // Repair heights go in as the required set with an empty target set, and they pass
                // the same true flag as file plans.
                yield return PlanTargetsInParts(wantedHeights, new Dictionary<Vector2Int, float>(), hoeItem, true, finish);
                yield break;
            }

            // Keys are snapped vertex coordinates; for file records a later write to a key
            // replaces the earlier one, while leveling keeps the minimum.
            var required = new Dictionary<Vector2Int, float>();     // world-aligned vertex -> height
            var targets = new Dictionary<Vector2Int, float>();

            if(file != null)
            {
                Quaternion rot = Quaternion.Euler(0, rotation, 0);
                string[] records = File.ReadAllLines(TerrainFile(file));
                for(int i = 0; i < records.Length; i++)
                {
                    string record = records[i];
                    // The file is read in one go, but its records are parsed across frames.
                    if(Budget.Finished()) yield return null;
                    string[] part = record.Split('|');
                    // A record with exactly three fields is x|z|height; any other length must
                    // start with "h" and have at least four fields, so "h|1.5|2|0.3" gives x 1.5,
                    // z 2 and height anchor.y + 0.3. Other records are skipped.
                    int first = part.Length == 3 ? 0 : 1;
                    if(part.Length >= first + 3 && (first != 1 || part[0] == "h"))
                    {
                        // The saved x and z are plan-local: they are rotated about Y by the
                        // placement rotation and offset by the anchor before snapping, while the
                        // height stays relative to anchor.y.
                        Vector3 world = anchor + rot * new Vector3(float.Parse(part[first], C), 0, float.Parse(part[first + 1], C));
                        required[new Vector2Int(EarthworkRule.Vertex(world.x), EarthworkRule.Vertex(world.z))] = anchor.y + float.Parse(part[first + 2], C);
                    }
                }
            }
            else if(levelOut)
            {
                foreach(Terrain.Cell c in Terrain.Cells)
                {
                    if(Budget.Finished()) yield return null;
                    if(c.Type != Terrain.OK) continue;
                    // One unread cell aborts the whole plan, so no plan is built on unknown
                    // ground.
                    if(!c.WasRead)
                    {
                        finish(new GroundPlan { Error = "Ground not loaded yet." });
                        yield break;
                    }
                    // Rock more than 0.1 above the height this cell would be leveled to stops the
                    // plan with an error.
                    if(c.Rock && c.RockTop > anchor.y + c.Base + 0.1f)
                    {
                        finish(new GroundPlan { Error = "Remove the rock before leveling." });
                        yield break;
                    }
                    var key = new Vector2Int(EarthworkRule.Vertex(c.W.x), EarthworkRule.Vertex(c.W.z));
                    float value = anchor.y + c.Base;
                    // Several cells can snap to one vertex, and the lowest wanted height wins.
                    if(required.TryGetValue(key, out float other)) value = Mathf.Min(value, other);
                    required[key] = value;
                }
            }

            if(file == null && levelOut)
            {
                // Only leveling gets the rotation pass; file heights are kept as recorded.
                yield return AdjustRotationInParts(required, anchor, rotation, true);
            }
            // The flag is true only when the heights came from a file.
            yield return PlanTargetsInParts(required, targets, hoeItem, file != null, finish);
        }

        internal static IEnumerator AdjustRotationInParts(Dictionary<Vector2Int, float> targets, Vector3 anchor, float rotation, bool register)
        {
            if(targets.Count == 0) yield break;

            // toGrid applies the inverse of the Y rotation to the anchor-relative world offset and
            // rounds it; at 90 degrees, for example, the offset (2, 0) becomes (0, 2).
            double a = rotation * Math.PI / 180;
            double cg = Math.Cos(a);
            double sg = Math.Sin(a);
            Func<double, double, Vector2Int> toGrid = (x, z) =>
            {
                var ox = x - anchor.x;
                var oz = z - anchor.z;
                return new Vector2Int((int) Math.Round(ox * cg - oz * sg), (int) Math.Round(ox * sg + oz * cg));
            };

            // The lowest base height of each cell, by its local position.
            var protectedHeights = new Dictionary<Vector2Int, float>();
            foreach(Terrain.Cell c in Terrain.Cells)
            {
                if(Budget.Finished()) yield return null;
                if(c.Type != Terrain.OK) continue;
                // Cells are keyed by their rounded L so that toGrid results can find them, and
                // where two cells round to one key the lower base is kept.
                Vector2Int k = new Vector2Int((int) Math.Round(c.L.x), (int) Math.Round(c.L.y));
                protectedHeights[k] = protectedHeights.TryGetValue(k, out float kept) ? Math.Min(kept, c.Base) : c.Base;
            }

            // This is the bounding box of the target vertices. Every integer vertex inside it is
            // tested, including ones that no target names yet.
            int left = int.MaxValue, right = int.MinValue, bottom = int.MaxValue, top = int.MinValue;
            foreach(Vector2Int k in targets.Keys)
            {
                if(Budget.Finished()) yield return null;
                left = Math.Min(left, k.x);
                right = Math.Max(right, k.x);
                bottom = Math.Min(bottom, k.y);
                top = Math.Max(top, k.y);
            }

            // Every vertex within the bounds that falls into a cell is set to the height of that cell.
            var rotated = new Dictionary<Vector2Int, float>();
            for(int wx = left; wx <= right; wx++)
            {
                if(Budget.Finished()) yield return null;
                for(int wz = bottom; wz <= top; wz++)
                {
                    if(Budget.Finished()) yield return null;
                    var v = new Vector2Int(wx, wz);
                    if(!protectedHeights.TryGetValue(toGrid(wx, wz), out float kept)) continue;
                    // Vertices already within 0.001 of the cell height are left out, so they are
                    // neither changed nor counted in the log.
                    if(targets.TryGetValue(v, out float wanted) && Mathf.Abs(wanted - (anchor.y + kept)) <= 0.001f) continue;
                    rotated[v] = anchor.y + kept;
                }
            }
            foreach(var entry in rotated)
            {
                if(Budget.Finished()) yield return null;
                targets[entry.Key] = entry.Value;   // The heights in the ground win!
            }
            // register only controls this log line.
            if(register && rotated.Count > 0) Plugin.Log.LogInfo($"Prepare ground: {rotated.Count} vertex(es) of the rotated build adjusted to the cell they fall in");
        }

        private static IEnumerator TakeRampInParts(Dictionary<Vector2Int, float> ramp, Dictionary<Vector2Int, float> targets, Dictionary<Vector2Int, float> before, Dictionary<Vector2Int, float> naturals, Dictionary<Vector2Int, float> distances, Dictionary<Vector2Int, float> fixedValues)
        {
            // The inverse rotation about the stored anchor brings vertex keys into the plan's own
            // frame.
            Quaternion inv = Quaternion.Euler(0, -planRotation, 0);
            Func<Vector2Int, Vector3> localCenter = k => inv * new Vector3(k.x - planAnchor.x, 0, k.y - planAnchor.z);
            // These are the local bounds of the targets; each ramp vertex is classed by side
            // against them with a 0.5 margin.
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach(Vector2Int k in targets.Keys)
            {
                if(Budget.Finished()) yield return null;
                Vector3 c = localCenter(k);
                minX = Mathf.Min(minX, c.x); maxX = Mathf.Max(maxX, c.x);
                minZ = Mathf.Min(minZ, c.z); maxZ = Mathf.Max(maxZ, c.z);
            }
            string sides = RampSides;

            // The loop iterates a copy of the keys because it writes into ramp.
            foreach(Vector2Int r in new List<Vector2Int>(ramp.Keys))
            {
                if(Budget.Finished()) yield return null;
                // A vertex that is itself a target is left to the targets.
                if(targets.ContainsKey(r)) continue;
                Vector3 c = localCenter(r);
                // A sides value of "-" drops the ramp everywhere. Otherwise each side the vertex
                // lies past must have its letter in sides (F beyond maxZ, T below minZ, D beyond
                // maxX, E below minX), so a corner vertex needs both letters, and a vertex within
                // all margins keeps its ramp.
                bool keepsRamp = sides != "-";
                if(keepsRamp && c.z > maxZ + 0.5f) keepsRamp = sides.IndexOf('F') >= 0;
                if(keepsRamp && c.z < minZ - 0.5f) keepsRamp = sides.IndexOf('T') >= 0;
                if(keepsRamp && c.x > maxX + 0.5f) keepsRamp = sides.IndexOf('D') >= 0;
                if(keepsRamp && c.x < minX - 0.5f) keepsRamp = sides.IndexOf('E') >= 0;

                if(keepsRamp) continue;
                // When the ramp is dropped, the height falls back in order: a fixed value, then
                // the ramp height if the vertex is within LandingWithoutRamp, then the before
                // height, then the natural one. With none of these the ramp height stays.
                if(fixedValues.TryGetValue(r, out float height)) { ramp[r] = height; continue; }
                if(distances.TryGetValue(r, out float distance) && distance <= LandingWithoutRamp) continue;
                if(before.TryGetValue(r, out height)) { ramp[r] = height; continue; }
                if(naturals.TryGetValue(r, out height)) ramp[r] = height;
            }
        }
    }
}
