/*
 * Coroutines that prepare and verify terrain edits described by a GroundPlan, yielding a frame
 * whenever Budget.Finished() reports true. PrepareGround gathers the heightmaps around each
 * changing target, ensures each has a TerrainComp and claims its network view. CheckGroundInParts
 * re-reads every target and compares heights, bases and origins with those recorded in the plan,
 * reporting the first disagreement. ValidateProtectionInParts repeats only the protection test and
 * marks the plan instead of calling back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Architect
{
    internal static partial class Transit
    {
        /// <summary>
        /// Stops at the first changing target that Owner.Access rejects or that lies inside a plan
        /// area widened by 0.25.
        /// </summary>
        private static IEnumerator ValidateProtectionInParts(GroundPlan plan)
        {
            List<Vector3> areas = PlanAreas(plan);
            foreach (Vector2Int key in plan.Targets.Keys)
            {
                if (Budget.Finished()) yield return null;
                if (!plan.Changes(key)) continue;
                Vector3 point = new Vector3(key.x, 0f, key.y);
                if (!Owner.Access(point, 0f, false, false) || areas.Any(delegate(Vector3 a)
                    {
                        // Each area holds its centre in x and z and its radius in y. For area (5,
                        // 3, 7) and target (7, 8) the distance is about 2.24, below 3.25, so the
                        // target is warded.
                        return new Vector2(point.x - a.x, point.z - a.z).magnitude < a.y + 0.25f;
                    }))
                {
                    plan.Error = "The ground or its side is warded.";
                    // With no callback, the caller learns of the failure only through these two
                    // plan fields.
                    plan.DelayedError = true;
                    yield break;
                }
            }
        }

        internal static IEnumerator PrepareGround(GroundPlan plan)
        {
            // A set, so a heightmap found from several neighbouring targets is handled once.
            HashSet<Heightmap> hms = new HashSet<Heightmap>();
            List<Heightmap> nearby = new List<Heightmap>();
            bool opened = false;
            foreach (Vector2Int key in plan.Targets.Keys)
            {
                if (Budget.Finished()) yield return null;
                if (!plan.Changes(key)) continue;
                nearby.Clear();
                Heightmap.FindHeightmap(new Vector3(key.x, 0f, key.y), 1f, nearby);
                foreach (Heightmap hm in nearby)
                {
                    if (Budget.Finished()) yield return null;
                    hms.Add(hm);
                }
            }

            foreach (Heightmap hm in hms)
            {
                if (Budget.Finished()) yield return null;
                TerrainComp comp = TerrainComp.FindTerrainCompiler(hm.transform.position);
                if (comp == null)
                {
                    // Creating a compiler sets opened, which adds two frames and half a second of
                    // waiting at the end.
                    comp = hm.GetAndCreateTerrainCompiler();
                    opened = true;
                }
                ZNetView nv = comp.GetComponent<ZNetView>();
                // Ownership is claimed only on a valid view owned elsewhere; CheckGroundInParts
                // fails with "terrain piece of another owner" if it is still not held.
                if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
            }
            yield return null;
            if (opened)
            {
                yield return null;
                yield return null;
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Every path that returns calls finish once: false at the first failed check, with the
        /// reason in LastMismatch or given to Mismatch, and true only when all targets pass.
        /// </summary>
        internal static IEnumerator CheckGroundInParts(GroundPlan plan, Action<bool> finish)
        {
            Trail.Tag("check: start " + (plan != null ? plan.Targets.Count : 0));
            LastMismatch = null;
            if (plan == null || plan.Error != null)
            {
                LastMismatch = "no plan";
                finish(false);
                yield break;
            }
            try
            {
                // The hoe read now must equal the one stored in the plan; a read that throws
                // counts as a mismatch instead of ending the coroutine with an exception.
                if (!GameHoe.Read().Equal(plan.Hoe))
                {
                    LastMismatch = "hoe changed";
                    finish(false);
                    yield break;
                }
            }
            catch
            {
                LastMismatch = "hoe unreadable";
                finish(false);
                yield break;
            }
            List<Vector3> areas = PlanAreas(plan);
            foreach (KeyValuePair<Vector2Int, float> pair in plan.Targets)
            {
                if (Budget.Finished()) yield return null;
                float height;
                float surface;
                float baseHeight;
                float origin;
                // Checks run in order and the first failure names the reason. Heights and origins
                // allow 0.001, so 10.0004 against a recorded 10.0000 passes and 10.002 fails, but
                // the base must equal its recorded value exactly. Null means all passed.
                string miss =
                    !ReadGround(pair.Key, out height, out surface) ? "no ground" :
                    !EarthworkRule.WithinLimit(pair.Value, surface) ? "beyond the 8 m limit" :
                    Mathf.Abs(height - plan.Before[pair.Key]) > 0.001f ?
                        "height " + height.ToString("F3") + " was " + plan.Before[pair.Key].ToString("F3") :
                    !ReadLevelBase(pair.Key, height, out baseHeight) ? "no base" :
                    baseHeight != plan.BaseBefore[pair.Key] ?
                        "base " + baseHeight.ToString("F3") + " was " + plan.BaseBefore[pair.Key].ToString("F3") :
                    !ReadGroundOrigin(pair.Key, height, out origin) ? "no origin" :
                    !EarthworkRule.WithinLimit(pair.Value, origin) ? "origin beyond the limit" :
                    Mathf.Abs(origin - plan.Origins[pair.Key]) <= 0.001f ? null :
                        "origin " + origin.ToString("F3") + " was " + plan.Origins[pair.Key].ToString("F3");
                if (miss != null)
                {
                    Mismatch(pair.Key, miss);
                    finish(false);
                    yield break;
                }
                // Unchanged targets are only checked for drift, not for protection or terrain
                // copies.
                if (!plan.Changes(pair.Key)) continue;
                Vector3 point = new Vector3(pair.Key.x, 0f, pair.Key.y);
                if (!Owner.Access(point, 0f, false, false) || areas.Any(delegate(Vector3 a)
                    {
                        return new Vector2(point.x - a.x, point.z - a.z).magnitude < a.y + 0.25f;
                    }))
                {
                    Mismatch(pair.Key, "protected area");
                    finish(false);
                    yield break;
                }
                List<Vertex> vertices = Vertices(new Vector3(pair.Key.x, 0f, pair.Key.y), false, false);
                if (vertices.Count == 0)
                {
                    Mismatch(pair.Key, "no terrain vertices");
                    finish(false);
                    yield break;
                }
                foreach (Vertex vertex in vertices)
                {
                    if (Budget.Finished()) yield return null;
                    // Per-vertex arrays are read from the TerrainComp by reflection; a wrong type
                    // yields null and fails the check below.
                    bool[] modified = fModAlt.GetValue(vertex.tc) as bool[];
                    float[] levels = fLevel.GetValue(vertex.tc) as float[];
                    float[] smooths = fSmooth.GetValue(vertex.tc) as float[];
                    ZNetView view = vertex.tc.GetComponent<ZNetView>();
                    int x;
                    int y;
                    vertex.hm.WorldToVertex(point, out x, out y);
                    float current = vertex.hm.GetHeight(x, y);
                    // A copy whose height or base differs from the plan is reported through
                    // CopyDisagrees but does not fail the check by itself.
                    if (ReadLevelBase(vertex.hm, vertex.tc, point, current, out baseHeight) &&
                        (Mathf.Abs(current - plan.Before[pair.Key]) > 0.001f ||
                         Mathf.Abs(baseHeight - plan.BaseBefore[pair.Key]) > 0.001f))
                    {
                        CopyDisagrees(pair.Key, current, plan.Before[pair.Key]);
                    }
                    // height and baseHeight are overwritten here; baseHeight ends as the planned
                    // BaseAfter value passed to FinalDeltas. Any failed read, short array or view
                    // not owned locally stops the check.
                    if (!ReadLevelBase(vertex.hm, vertex.tc, point, current, out baseHeight) ||
                        !BaseHeight(vertex.hm, point, out height) || !ReadCompOrigin(vertex, point, out origin) ||
                        !plan.BaseAfter.TryGetValue(pair.Key, out baseHeight) ||
                        !FinalDeltas(height, origin, pair.Value, baseHeight, out float hd, out float ds) ||
                        modified == null || levels == null || smooths == null || vertex.i >= modified.Length ||
                        vertex.i >= levels.Length || vertex.i >= smooths.Length || view == null || !view.IsValid() ||
                        !view.IsOwner())
                    {
                        // View problems are named first, then ownership, and otherwise unreadable
                        // data.
                        Mismatch(pair.Key, view == null || !view.IsValid() ? "terrain piece unavailable" :
                            !view.IsOwner() ? "terrain piece of another owner" : "terrain copy unreadable");
                        finish(false);
                        yield break;
                    }
                }
            }
            finish(true);
        }
    }
}
