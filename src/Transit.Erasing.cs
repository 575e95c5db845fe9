using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace Architect
{
    internal static partial class Transit
    {
        /// <summary>
        /// Removes the original of a moved build: asks for the dismantle, waits a few
        /// seconds for an answer, then destroys the loaded pieces, the trees and rocks
        /// that were taken along and, if asked for, puts the old ground back.
        /// Pieces that are not loaded yet are kept for a later run.
        /// </summary>
        private static IEnumerator Erasing(State e)
        {
            yield return new WaitForSeconds(2f);

            List<GameObject> all = LoadedAll(e.Token);
            List<Piece> pieces = all.Select(g => g.GetComponent<Piece>()).Where(p => p != null && p.GetComponent<ZNetView>() != null && p.GetComponent<ZNetView>().IsValid()).ToList();

            // Without loaded pieces, the trees and rocks are still erased, but the old ground is
            // not reset.
            if (pieces.Count == 0)
            {
                if (!ZNetScene.instance.IsAreaReady(new Vector3(e.X, 0f, e.Z))) yield break;
                // The original is already gone: drop the job instead of insisting forever.
                EraseNature(e.File);
                End(e);
                Plugin.Log.LogInfo("Move build: the original of " + Path.GetFileNameWithoutExtension(e.File)
                    + " is no longer in the world");
                yield break;
            }

            foreach (Piece p in pieces)
            {
                p.GetComponent<ZNetView>().ClaimOwnership();
            }
            yield return null;

            SelectionShape shape = e.Shape;
            string request;
            DismantleBenches.Dismiss = true;
            Owner.UseArea(shape);
            // The flag and the area are set only around the call and are reset in finally, so an
            // exception cannot leave them in place.
            try
            {
                request = Gate.PedirDesmonte(new Vector3(e.X, 0f, e.Z), shape.Reach, pieces);
            }
            finally
            {
                Owner.UseArea(null);
                DismantleBenches.Dismiss = false;
            }

            // Waits at most 8 seconds of real time, unaffected by time scale; the consume step
            // runs even when no answer came.
            float deadline = Time.realtimeSinceStartup + 8f;
            while (!Gate.RespondeuDesmonte(request) && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }

            DismantleBenches.Dismiss = true;
            Owner.UseArea(shape);
            bool consumed;
            string why;
            try
            {
                consumed = Gate.ConsumirDesmonte(request, new Vector3(e.X, 0f, e.Z), shape.Reach, pieces, out why);
            }
            finally
            {
                Owner.UseArea(null);
                DismantleBenches.Dismiss = false;
            }
            if (!consumed)
            {
                Plugin.Log.LogInfo("Move build: erasing the original was refused: " + why);
                // When refused, the job is kept and the next try is held off for 60 seconds of
                // unscaled time.
                next = Time.unscaledTime + 60f;
                yield break;
            }

            int erased = 0;
            foreach (Piece piece in pieces)
            {
                // During the waits a piece can already have been destroyed or have lost its
                // network view.
                if (piece == null)
                    continue;
                ZNetView nview = piece.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid())
                    continue;

                // Ownership may have passed to another peer during the wait.
                if (!nview.IsOwner())
                    nview.ClaimOwnership();
                Container container = piece.GetComponentInChildren<Container>(true);
                // Stored items are emptied first, so they are removed together with the piece.
                if (container != null && container.GetInventory() != null)
                    container.GetInventory().RemoveAll();

                ZNetScene.instance.Destroy(piece.gameObject);
                erased++;
                // Yields once every 20 destroys: with 45 pieces, after the 20th and the 40th.
                if (erased % 20 == 0)
                    yield return null;
            }

            Transit.Forget(e.Token);

            // The trees and rocks go with the build, like with a cut-and-paste. The
            // ground of the original is put back within the reset radius.
            int natureErased = EraseNature(e.File);
            if (natureErased > 0)
                Plugin.Log.LogInfo("Move build: " + natureErased + " trees/rocks of the original erased");
            if (e.ResetRadius > 0f)
            {
                // Where the build now stands: that ground is its own, and is kept even if
                // it lies inside the circle.
                HashSet<Vector2Int> keep = ReadDestination(e.File);
                // Destination points inside the circle are left as they are.
                int reset = ResetTerrain(e.ResetX, e.ResetZ, e.ResetRadius, keep);
                Plugin.Log.LogInfo("Move build: ground of the original back to the world's ground within a radius of "
                    + F(e.ResetRadius) + " m (" + reset + " pontos"
                    + (keep.Count > 0 ? ", " + keep.Count + " from the new place kept" : "") + ")");
            }

            Plugin.Log.LogInfo("Move build: " + erased + " pieces of the original of " + Path.GetFileNameWithoutExtension(e.File) + " deleted"
                + (erased < e.Pieces ? " (" + (e.Pieces - erased) + " were not loaded)" : ""));

            if (erased >= e.Pieces)
            {
                End(e);
                yield break;
            }

            // Some pieces were not loaded yet: keep the rest for later, or for the next login.
            e.Pieces -= erased;
            SaveState(e);
        }

        /// <summary>
        /// Rebuilds, where the moved build is, the ground the build had: the height
        /// where it had been changed and the painting where it had been painted, read
        /// from the terrain file next to the build file. Then recreates the trees and
        /// rocks from the nature file at the same offsets.
        /// </summary>
        internal static IEnumerator Mold(string file, Vector3 anchor, float rotation, GroundPlan isReady,
            Action<string> recreated = null)
        {
            Quaternion turn = Quaternion.Euler(0f, rotation, 0f);
            int painted = 0;
            int shaped = 0;
            int skipped = 0;
            var changed = new HashSet<TerrainComp>();
            // Vertex position (world) -> required height.
            var heights = new Dictionary<Vector2Int, float>();

            string terrainFile = TerrainFile(file);
            if (File.Exists(terrainFile))
            {
                string[] lines = File.ReadAllLines(terrainFile);
                for (int n = 0; n < lines.Length; n++)
                {
                    string[] cells = lines[n].Split('|');
                    // A line with only three cells has no type and holds a height.
                    bool legacy = cells.Length == 3;
                    string type = legacy ? "h" : cells[0];
                    int o = legacy ? 0 : 1;
                    if (cells.Length < o + 3)
                        continue;

                    Vector3 point = anchor + turn * new Vector3(
                        float.Parse(cells[o], C),
                        0f,
                        float.Parse(cells[o + 1], C));

                    if (type == "h")
                    {
                        // Height points snap to the vertex grid, paint points to the centre of
                        // their one-metre cell: 12.7 becomes 12.5.
                        point.x = EarthworkRule.Vertex(point.x);
                        point.z = EarthworkRule.Vertex(point.z);
                    }
                    else
                    {
                        point.x = Mathf.Floor(point.x) + 0.5f;
                        point.z = Mathf.Floor(point.z) + 0.5f;
                    }

                    if (type == "h")
                    {
                        // The cell is stored relative to the anchor's height.
                        float height = float.Parse(cells[o + 2], C)
                            + anchor.y;
                        // A vertex with no terrain loaded has nothing to write into.
                        if (Transit.Vertices(point, false, true).Count == 0)
                        {
                            skipped++;
                            continue;
                        }

                        // Keyed by vertex, so a later line for the same vertex overwrites an
                        // earlier one.
                        heights[new Vector2Int(EarthworkRule.Vertex(point.x), EarthworkRule.Vertex(point.z))] = height;
                        shaped++;
                    }
                    else if (type == "p" && cells.Length >= o + 7)
                    {
                        // "1" marks a painted cell; otherwise only the flag is cleared and the
                        // stored color is left as it was.
                        bool modified = cells[o + 2] == "1";
                        Color color = new Color(
                            float.Parse(cells[o + 3], C),
                            float.Parse(cells[o + 4], C),
                            float.Parse(cells[o + 5], C),
                            float.Parse(cells[o + 6], C));

                        foreach (Vertex vertex in Transit.Vertices(point, true, true))
                        {
                            var mod = (bool[])fModPaint.GetValue(vertex.tc);
                            var pt = (Color[])fPaint.GetValue(vertex.tc);
                            // Vertices whose paint arrays are missing or too short for the index
                            // are skipped.
                            if (mod == null || pt == null || vertex.i >= pt.Length)
                                continue;
                            mod[vertex.i] = modified;
                            if (modified)
                                pt[vertex.i] = color;
                            changed.Add(vertex.tc);
                        }
                        painted++;
                    }

                    // Only shaped and painted lines count, so while the sum sits on a multiple of
                    // 200 (including 0 at the start), every line yields a frame.
                    if ((shaped + painted) % 200 == 0)
                        yield return null;
                }
            }

            // Targets of the plan that the file did not cover.
            int transition = isReady.Targets.Count - heights.Count;

            Persist(changed);

            // The grass is rebuilt over the reshaped area.
            if (ClutterSystem.instance != null && heights.Count > 0)
            {
                float radius = 0f;
                foreach (Vector2Int point in heights.Keys)
                {
                    // The radius is the farthest height point from the anchor on the ground plane;
                    // with a farthest point at 12 m, grass is reset within 17 m.
                    radius = Mathf.Max(radius, (new Vector2(point.x - anchor.x, point.y - anchor.z)).magnitude);
                }
                ClutterSystem.instance.ResetGrass(new Vector3(anchor.x, 0f, anchor.z), radius + 3f + 2f);
            }

            // The erase step reads a destination for the same file and keeps that ground when it
            // resets the old place.
            SaveDestination(file, isReady);

            // The trees and rocks the builder had around, recreated at the same offsets.
            // Asset names no longer in the game are left out.
            int natureCreated = 0;
            string natureFile = NatureFile(file);
            if (File.Exists(natureFile))
            {
                string[] lines = File.ReadAllLines(natureFile);
                for (int n = 0; n < lines.Length; n++)
                {
                    string[] cells = lines[n].Split('|');
                    // Name, three position cells, four rotation cells (x, y, z, w); cell 11 holds
                    // the base64 ZDO data.
                    if (cells.Length < 12)
                        continue;

                    GameObject prefab = ZNetScene.instance.GetPrefab(cells[0]);
                    if (prefab == null)
                        continue;

                    Vector3 position = anchor + turn * new Vector3(
                        float.Parse(cells[1], C),
                        float.Parse(cells[2], C),
                        float.Parse(cells[3], C));
                    // The yaw is applied on the left, so it adds to the rotation stored in the
                    // file.
                    Quaternion rotate = turn * new Quaternion(
                        float.Parse(cells[4], C),
                        float.Parse(cells[5], C),
                        float.Parse(cells[6], C),
                        float.Parse(cells[7], C));

                    GameObject created = UnityEngine.Object.Instantiate(prefab, position, rotate);
                    // Called for every instance, including those without a valid network view.
                    recreated?.Invoke(cells[0]);
                    ZNetView nview = created.GetComponent<ZNetView>();
                    if (nview != null && nview.IsValid())
                    {
                        // The persistent part comes from the file, position and rotation
                        // from the new place.
                        nview.GetZDO().Deserialize(new ZPackage(Convert.FromBase64String(cells[11])));
                        nview.GetZDO().SetPosition(position);
                        nview.GetZDO().SetRotation(rotate);
                        // A zero vector means no scale is stored; then a positive scalar is used,
                        // and with neither the prefab's scale stays.
                        Vector3 scale = nview.GetZDO().GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
                        if (scale != Vector3.zero)
                        {
                            created.transform.localScale = scale;
                        }
                        else
                        {
                            float scalar = nview.GetZDO().GetFloat(ZDOVars.s_scaleScalarHash, 0f);
                            if (scalar > 0f)
                                created.transform.localScale = Vector3.one * scalar;
                        }
                    }

                    natureCreated++;
                    if (natureCreated % 10 == 0)
                        yield return null;
                }
            }

            Plugin.Log.LogInfo("Move build (admin): same ground in " + shaped + " points, transition in "
                + transition + ", painting in " + painted
                + (skipped > 0 ? " (" + skipped + " without ground loaded)" : "")
                + "; " + natureCreated + " trees/rocks recreated");

            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// Looks, a little per frame, for the trees and rocks that touch the cleanup
        /// band of a plan and hold up no piece, and keeps them as the nature list.
        /// </summary>
        internal static IEnumerator SearchNatureGradually(GroundPlan plan)
        {
            // Returning here leaves the previous nature list in place.
            if (plan == null || plan.CleanupArea.Count == 0)
                yield break;

            Trail.Tag("nature gradually: start area " + plan.CleanupArea.Count);

            var seen = Instances();
            if (seen == null)
                yield break;

            // Solid bounds of the pieces near the area.
            float minX = plan.CleanupArea.Min(p => p.x) - 64;
            float maxX = plan.CleanupArea.Max(p => p.x) + 64;
            float minZ = plan.CleanupArea.Min(p => p.y) - 64;
            float maxZ = plan.CleanupArea.Max(p => p.y) + 64;
            var boxes = new List<Bounds>();
            // Copied first, because the loop yields and the scene can change in between.
            foreach (Piece piece in new List<Piece>(UnityEngine.Object.FindObjectsOfType<Piece>()))
            {
                if (Budget.Finished())
                    yield return null;
                if (piece == null)
                    continue;
                Vector3 p = piece.transform.position;
                if (p.x < minX - 20f || p.x > maxX + 20f || p.z < minZ - 20f || p.z > maxZ + 20f)
                    continue;
                ZNetView blueprint = piece.GetComponent<ZNetView>();
                if (blueprint == null || !blueprint.IsValid() || Build.IsBlueprintPiece(piece))
                    continue;
                foreach (Collider collider in piece.GetComponentsInChildren<Collider>())
                {
                    if (collider != null && collider.enabled && !collider.isTrigger)
                        boxes.Add(collider.bounds);
                }
            }

            SupportGrid grid = new SupportGrid(boxes, 0.3f);

            var found = new List<ZNetView>();
            // The values are copied so the dictionary can change while the loop is paused.
            foreach (ZNetView view in new List<ZNetView>(seen.Values))
            {
                if (Budget.Finished())
                    yield return null;
                if (view == null || !view.IsValid())
                    continue;
                Vector3 p = view.transform.position;
                if (p.x < minX || p.x > maxX || p.z < minZ || p.z > maxZ)
                    continue;
                // Anything with a Piece on itself, a parent or a child is treated as part of a
                // build.
                if (view.GetComponentInParent<Piece>() != null || view.GetComponentInChildren<Piece>() != null)
                    continue;
                if (!Natural(view) && !Harvestable(view))
                    continue;
                bool touches = false;
                if (view.GetComponent<TreeBase>() != null)
                {
                    // A tree is judged by a narrow box around its trunk.
                    touches = TouchesBand(plan, new Bounds(p + Vector3.up * 5f,
                        new Vector3(1.6f, 10f, 1.6f)));
                }
                else
                {
                    Collider[] colliders = view.GetComponentsInChildren<Collider>();
                    foreach (Collider collider in colliders)
                    {
                        if (collider != null && collider.enabled && !collider.isTrigger && TouchesBand(plan, collider.bounds))
                        {
                            touches = true;
                            break;
                        }
                    }
                    // With no colliders at all, a half-metre box at the position stands in for the
                    // object.
                    if (colliders.Length == 0)
                        touches = TouchesBand(plan, new Bounds(p, Vector3.one * 0.5f));
                }
                if (touches && !NatureSupportsPiece(view, grid))
                    found.Add(view);
            }
            Trail.Tag("nature gradually: end, " + found.Count + " objects");
            // The results are assigned only at the end, so an interrupted search leaves the old
            // list.
            natureOf = plan;
            natureWhen = Time.time;
            natureList = found;
        }
    }
}
