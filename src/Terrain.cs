/*
 * Works out how the ground must be shaped before a blueprint can be placed. AssembleInParts turns
 * the blueprint's pieces into one-metre squares with target heights relative to the placement.
 * ReadInParts samples the heightmap and its edit deltas under each square for a given anchor and
 * rotation, and Classify, CostInParts and BestInParts judge each square and pick a level.
 * AnalyzeInParts chains these in that order, fills the static counters and flags that Summary,
 * Infeasible and MissingFlatten report, and can call DrawInParts to lay an outline mesh with a red
 * X on the ground. All state is static and shared: ofWhom caches which blueprint was assembled,
 * each fresh read replaces Cells with copies, and Forget clears the caches so the next call
 * rebuilds everything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
    /// <summary>
    /// Every member is static, so only one placement analysis exists at a time.
    /// </summary>
    internal static class Terrain
    {
        /// <summary>
        /// Codes Classify returns and Cell.K holds. OK needs nothing. HOE is a hoe stroke either
        /// way. STONE is a raise more than 1 m over the smoothed ground, and PICKAXE a dig more
        /// than 1 m under it. LIMIT is past the ground limit, ROCK a fixed rock above the target,
        /// and WATER an area target under the sea margin.
        /// </summary>
        internal const int OK = 0;
        internal const int HOE = 1;
        internal const int STONE = 2;
        internal const int PICKAXE = 3;
        internal const int LIMIT = 4;
        internal const int ROCK = 5;
        internal const int WATER = 6;

        /// <summary>
        /// Placement-relative levels. GroundLevel is the level Assemble settled on from floors and
        /// walls. LowestFloor is the lowest Base among area squares, or 0 when there are none.
        /// </summary>
        internal static float GroundLevel;
        internal static float LowestFloor;
        /// <summary>
        /// The blueprint Cells was assembled for. AssembleInParts returns early when asked for it
        /// again, and Forget sets it back to null.
        /// </summary>
        private static BlueprintData ofWhom;

        /// <summary>
        /// Per-class square counts from the last AnalyzeInParts, reset at its start. NNoReading is
        /// set by ReadInParts and counts squares with no heightmap under them.
        /// </summary>
        internal static int NOk, NHoeRaise, NHoeLower, NStone, NPickaxe, NRock, NWater, NLimit, NNoReading, NCoveredFloor;
        /// <summary>
        /// Largest raise and largest lowering in metres among squares that need work, both kept
        /// non-negative.
        /// </summary>
        internal static float MaxRaise, MaxLower;

        // for the display: what to do after raising to the chosen level
        internal static float RaiseTarget;
        /// <summary>
        /// World x/z box around the squares to be raised, with the .y component holding z. It is
        /// reset to ±1e9 before each analysis.
        /// </summary>
        internal static Vector2 RaiseMin, RaiseMax;
        /// <summary>
        /// Set in AnalyzeInParts from SuporteDaPlanta. When true, every read square counts as OK.
        /// </summary>
        internal static bool AllAtLevel;
        /// <summary>
        /// Also true when AllAtLevel is false, as long as no work item is pending,
        /// SuporteDaPlanta.ComAviso holds and Confere agrees.
        /// </summary>
        internal static bool Released;
        /// <summary>
        /// Cleared to null in each analysis. Summary returns it whenever it is set.
        /// </summary>
        internal static string Obstruction;

        /// <summary>
        /// Level picked by BestInParts in the last analysis, or anchor.y when nothing was read.
        /// BestViable says whether no square is left unfixable at that level.
        /// </summary>
        internal static float BestY;
        internal static bool BestViable;

        /// <summary>
        /// Set by DrawInParts: whether a reference square is marked, its world point on the ground,
        /// and its change D.
        /// </summary>
        internal static bool HasX;
        internal static Vector3 PointX;
        internal static float DX;

        private static int PendingItems()
        {
            // Squares with outstanding work. OK and unread squares are not counted.
            return NHoeRaise + NHoeLower + NStone + NPickaxe + NRock + NWater + NLimit;
        }

        // the cells only exist for your own blueprint
        internal static List<Cell> CellsOf(BlueprintData p)
        {
            // Returns null rather than an empty list, and also when Cells belongs to another
            // blueprint, so callers need only one null check.
            return ofWhom == p && Cells.Count > 0 ? Cells : null;
        }

        /// <summary>
        /// Private TerrainComp arrays reached through HarmonyLib reflection. ReadVertex reads one
        /// vertex from each.
        /// </summary>
        private static readonly FieldInfo fSmooth = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
        private static readonly FieldInfo fLevel = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
        private static readonly FieldInfo fWidth = AccessTools.Field(typeof(TerrainComp), "m_width");
        /// <summary>
        /// Layers the downward raycasts in TakeRocksInParts and RockAt test against.
        /// </summary>
        private static readonly int obstacleMask =
            LayerMask.GetMask("static_solid", "Default", "Default_small");

        private static float Mar
        {
            // Sea height from ZoneSystem, with 30 used when no ZoneSystem exists yet.
            get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
        }

        private static float Tol
        {
            // Height tolerance from the plugin configuration. It is the band inside which a square
            // counts as level everywhere below.
            get { return Plugin.Tolerancia.Value; }
        }

        private static bool IsFloor(BlueprintPart p)
        {
            // Plain case-sensitive substring test on the piece name.
            return p.Name.Contains("floor");
        }

        private static bool IsDoor(BlueprintPart p)
        {
            return p.Name.Contains("door") || p.Name.Contains("gate");
        }

        /// <summary>An edit of the ground, recalculated from the original on every placement:
        /// deciding from the result would erase the edit itself.</summary>
        internal class Cell
        {
            /// <summary>
            /// Square position in the blueprint's own frame, in metres. It is on a whole-metre grid
            /// except for door squares, which keep their exact offset.
            /// </summary>
            public Vector2 L;
            public float Base;        // level to reach, relative to the placement
            public int Type;          // 0 = the area, 1 = the edge around it, 2 = in front of a door
            /// <summary>
            /// False when no heightmap was found at W. Such a square keeps K at -1 and is skipped
            /// by every classifying loop.
            /// </summary>
            public bool WasRead;
            public float Current;     // generated terrain + edit so far, at the picked spot
            public float Generated;   // untouched generated terrain
            public float SmoothBase;  // height without the smoothing edit (smoothDelta)
            /// <summary>
            /// World point of the square after rotation and snapping to a terrain vertex in
            /// ReadInParts.
            /// </summary>
            public Vector3 W;
            public bool Support;      // a foundation comes to meet it
            public bool Rock;         // a rock is in the way
            public float RockTop;     // top of the rock
            public float D;           // change needed
            public float FloorTop = float.NaN; // top of the lowest floor over it
            public int K = -1;        // classification, -1 when not read

            internal Cell Copy()
            {
                // A shallow copy is enough, since every field is a value type.
                return (Cell)MemberwiseClone();
            }
        }

        private sealed class LowFloor
        {
            /// <summary>
            /// An upright floor or stair piece whose box starts below the placement point, kept
            /// with its box and inverse rotation.
            /// </summary>
            internal BlueprintPart P;
            internal Bounds B;
            internal Quaternion Inv;
            internal bool Stairs;
        }

        // the low floors found while assembling
        private static List<LowFloor> lowFloors = new List<LowFloor>();

        // ==================================================================
        // What needs flattening: one square per metre under the floors and
        // walls, and the ground around them.
        // ==================================================================

        internal static List<Cell> Cells = new List<Cell>();
        /// <summary>
        /// Time.frameCount of the last real read. The value -1 forces the next ReadInParts to read
        /// again.
        /// </summary>
        private static int frameRead = -1;

        internal static void Assemble(BlueprintData p)
        {
            // Synchronous form: the whole enumerator is handed to BuildWork.Finish.
            BuildWork.Finish(AssembleInParts(p));
        }

        internal static IEnumerator AssembleInParts(BlueprintData p)
        {
            // Cells already belong to this blueprint, so nothing is rebuilt until Forget clears
            // ofWhom.
            if (ofWhom == p)
            {
                yield break;
            }
            List<Cell> cells = new List<Cell>();
            List<LowFloor> lows = new List<LowFloor>();
            // inGnd becomes GroundLevel and inLow becomes LowestFloor. Both are published only at
            // the end, so an unfinished run leaves the old values in place.
            float inGnd = 0f, inLow = 0f;

            // The placement point is not the floor: in vanilla it is the bottom
            // of the footprint, and in a blueprint it lands wherever it lands.
            // The level of the ground comes from the floors the blueprint really
            // has — the part that is alone at the bottom is not the floor yet,
            // but a leg of a pole.
            List<Bounds> boxes = new List<Bounds>();
            // The bottom of the whole blueprint. It is the fallback level when no floor layer
            // qualifies.
            float lowest = 1e9f;
            foreach (BlueprintPart q in p.Pieces)
            {
                if (Budget.Finished())
                {
                    // Yields whenever Budget.Finished() reports true, so whoever drives the
                    // enumerator can pause the work there. Every loop below repeats this pattern.
                    yield return null;
                }
                // Boxes are turned into blueprint space once and reused by index in every later
                // pass, so boxes[i] always matches p.Pieces[i].
                Bounds box = BlueprintData.Transform(q.Box, q.Local, q.LocationRot);
                boxes.Add(box);
                lowest = Mathf.Min(lowest, box.min.y);
            }

            float ground = lowest;
            bool groundFound = false;
            Dictionary<int, int> bins = new Dictionary<int, int>();
            int floors = 0;
            for (int i = 0; i < p.Pieces.Count; i++)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                if (!IsFloor(p.Pieces[i]))
                {
                    continue;
                }
                // Floor bottoms are binned by decimetre. Example: min.y of -0.04 and of 0.04 both
                // round to key 0.
                int key = Mathf.RoundToInt(boxes[i].min.y * 10f);
                int old;
                bins.TryGetValue(key, out old);
                bins[key] = old + 1;
                floors++;
            }

            // the floor that is alone at the bottom is not the floor: it is a leg of a pole in the middle
            List<int> keys = new List<int>(bins.Keys);
            keys.Sort();
            int most = 0;
            foreach (int key in keys)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                most = Mathf.Max(most, bins[key]);
            }
            foreach (int key in keys)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                // Picks the lowest layer holding at least 4 floors and at least a quarter of the
                // largest layer. Example: 20 floors at 0 and one at -1 give most 20 and a
                // threshold of 5, so key -10 is skipped and ground becomes 0.
                if (bins[key] >= Mathf.Max(4f, most * 0.25f))
                {
                    // The max with lowest keeps ground from going under the blueprint's bottom.
                    ground = Mathf.Max(lowest, key / 10f);
                    groundFound = true;
                    break;
                }
            }

            // the wall reaches the floor it knows: above it, the level comes from that one
            Dictionary<int, int> wallBins = new Dictionary<int, int>();
            int wallPieces = 0;
            for (int i = 0; i < p.Pieces.Count; i++)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                if (!p.Pieces[i].Name.Contains("wall"))
                {
                    continue;
                }
                int key = Mathf.RoundToInt(boxes[i].min.y * 10f);
                int old;
                wallBins.TryGetValue(key, out old);
                wallBins[key] = old + 1;
                // wallPieces tracks the largest wall layer rather than the total, so the threshold
                // below mirrors the one used for floors.
                wallPieces = Mathf.Max(wallPieces, old + 1);
            }
            List<int> wallKeys = new List<int>(wallBins.Keys);
            wallKeys.Sort();
            inGnd = ground;
            foreach (int key in wallKeys)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                if (wallBins[key] >= Mathf.Max(4f, wallPieces * 0.25f))
                {
                    float height = key / 10f;
                    // walls that start a little below the floors still stand on them;
                    // otherwise the level follows the lower of both
                    inGnd = groundFound && height < ground && height >= ground - 0.6f
                        ? ground
                        : Mathf.Min(ground, height);
                    break;
                }
            }

            // floors and walls turn into squares
            Dictionary<Vector2Int, Cell> byKey = new Dictionary<Vector2Int, Cell>();
            for (int i = 0; i < p.Pieces.Count; i++)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                Bounds box = boxes[i];
                bool isFloor = IsFloor(p.Pieces[i]);
                BlueprintPart fs = p.Pieces[i];
                bool stairs = fs.Name.Contains("stair") || fs.Name.Contains("stepladder");
                // This floor test uses BlueprintGroundRule.Floor and an upright rotation
                // (up-vector dot over 0.95), not IsFloor.
                if (BlueprintGroundRule.Floor(fs.Name) && Vector3.Dot(fs.LocationRot * Vector3.up, Vector3.up) > 0.95f && box.min.y < 0f)
                {
                    // a low floor: either its side is underground on its own, or it is
                    // a stair leading down
                    if (stairs || box.max.y < -0.05f)
                    {
                        lows.Add(new LowFloor { P = fs, B = box, Inv = Quaternion.Inverse(fs.LocationRot), Stairs = stairs });
                    }
                }
                // Non-floor pieces are kept only when they start less than 0.6 m above the ground
                // level. Floors go on to the height test below.
                bool nearCeiling = box.min.y < ground + 0.6f;
                if (!nearCeiling && !isFloor)
                {
                    continue;
                }
                // a floor high above the ground is left out
                if (isFloor && box.min.y > ground + 2.5f)
                {
                    continue;
                }

                BlueprintPart cp = p.Pieces[i];
                // Walls and non-stair floors starting no more than 1.5 m above inGnd widen their
                // footprint by 0.75 m, so the ground around them is flattened too. Other pieces
                // widen by only 0.01 m.
                bool wallUp = (cp.Name.Contains("wall") || (BlueprintGroundRule.Floor(cp.Name) && !cp.Name.Contains("stair") && !cp.Name.Contains("ladder"))) && box.min.y <= inGnd + 1.5f;
                float reach = wallUp ? 0.75f : 0.01f;
                // Squares are the whole-metre points inside the widened box. Example: a box from x
                // -1 to 1 with reach 0.75 gives ceil(-1.75) = -1 to floor(1.75) = 1, three
                // columns.
                for (int x = Mathf.CeilToInt(box.min.x - reach); x <= Mathf.FloorToInt(box.max.x + reach); x++)
                {
                    if (Budget.Finished())
                    {
                        yield return null;
                    }
                    for (int z = Mathf.CeilToInt(box.min.z - reach); z <= Mathf.FloorToInt(box.max.z + reach); z++)
                    {
                        if (Budget.Finished())
                        {
                            yield return null;
                        }
                        Vector2Int k = new Vector2Int(x, z);
                        Cell c;
                        if (!byKey.TryGetValue(k, out c))
                        {
                            c = new Cell { L = new Vector2(x, z), Base = 0f };
                            byKey[k] = c;
                        }
                        BlueprintPart pt = p.Pieces[i];
                        float align = Vector3.Dot(pt.LocationRot * Vector3.up, Vector3.up);
                        BlueprintGroundRule.Quota(pt.Name, box.min.y, box.max.y, align);
                        if (pt.Name.Contains("stair") || pt.Name.Contains("stepladder"))
                        {
                            if (align > 0.95f)
                            {
                                // For upright stairs, the square is taken into the stair's own
                                // frame. The half-metre rounded front edge and length are then
                                // passed with it to BlueprintGroundRule.Stair.
                                Vector3 s = Quaternion.Inverse(pt.LocationRot) * (new Vector3(x, 0f, z) - pt.Local);
                                float fr = Mathf.Round(pt.Box.max.z * 2f) / 2f;
                                float len = Mathf.Round(pt.Box.size.z * 2f) / 2f;
                                BlueprintGroundRule.Stair(pt.Local.y + pt.Box.min.y, pt.Box.size.y, fr - s.z, len);
                            }
                        }
                        // a wall or a floor near the level holds the ground: the lowest
                        // of them gives the level of the square
                        bool supports = (pt.Name.Contains("wall") ||
                            (BlueprintGroundRule.Floor(pt.Name) && !pt.Name.Contains("stair") && !pt.Name.Contains("ladder"))) && box.min.y <= inGnd + 1.5f;
                        float topHere = box.min.y;
                        // Walls, and floors reaching up to the ground level, are clamped so their
                        // bottom never sets the square more than 5 cm under inGnd.
                        if (pt.Name.Contains("wall") || (isFloor && !pt.Name.Contains("stair") && box.max.y >= inGnd - 0.1f))
                        {
                            // never below the level of the ground
                            if (topHere < inGnd - 0.05f) topHere = inGnd - 0.05f;
                        }
                        if (supports)
                        {
                            // The lowest supporting bottom wins. Example: a wall at 0 and a floor
                            // at 0.3 over the same square leave Base at 0.
                            c.Base = c.Support ? Mathf.Min(c.Base, topHere) : topHere;
                            c.Support = true;
                        }
                        else if (!c.Support)
                        {
                            // Unsupported squares sit at inGnd unless something already supported
                            // them. A later support overwrites this value.
                            c.Base = inGnd;
                        }
                        // the top of the lowest floor over the square
                        if (isFloor)
                        {
                            // FloorTop keeps the lowest floor top over the square, and stays NaN
                            // when no floor covers it.
                            c.FloorTop = float.IsNaN(c.FloorTop)
                                ? box.max.y : Mathf.Min(c.FloorTop, box.max.y);
                        }
                    }
                }
            }

            // the foot of an upright pole or pillar raises the squares under it
            for (int i = 0; i < p.Pieces.Count; i++)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                if (!(p.Pieces[i].Name.Contains("pole") || p.Pieces[i].Name.Contains("pillar")))
                {
                    continue;
                }
                // Only upright poles and pillars whose foot lies between 0.1 m below and 0.6 m
                // above inGnd lift squares.
                if (Vector3.Dot(p.Pieces[i].LocationRot * Vector3.up, Vector3.up) < 0.95f)
                {
                    continue;
                }
                Bounds box = boxes[i];
                float bottom = box.min.y;
                if (bottom < inGnd - 0.1f || bottom > inGnd + 0.6f)
                {
                    continue;
                }
                // The range is rounded from the box edges widened by half a metre. The test below
                // then drops points more than half a metre outside the box.
                for (int x = Mathf.RoundToInt(box.min.x - 0.5f); x <= Mathf.RoundToInt(box.max.x + 0.5f); x++)
                {
                    if (Budget.Finished())
                    {
                        yield return null;
                    }
                    for (int z = Mathf.RoundToInt(box.min.z - 0.5f); z <= Mathf.RoundToInt(box.max.z + 0.5f); z++)
                    {
                        if (Budget.Finished())
                        {
                            yield return null;
                        }
                        if (Mathf.Abs(x - box.center.x) > box.extents.x + 0.5f || Mathf.Abs(z - box.center.z) > box.extents.z + 0.5f)
                        {
                            continue;
                        }
                        Cell c;
                        // Only squares that already exist are changed, and only upward: Base never
                        // drops here.
                        if (byKey.TryGetValue(new Vector2Int(x, z), out c) && c.Base < bottom)
                        {
                            c.Base = bottom;
                            c.Support = true;
                        }
                    }
                }
            }

            // the levels of the floors are linked to one another
            Dictionary<Vector2Int, float> prior = new Dictionary<Vector2Int, float>();
            // Bases are copied into prior, keyed by square. LinkFloorsInParts is handed prior and
            // the values are read back from it, so whatever it leaves there becomes the new Base.
            foreach (KeyValuePair<Vector2Int, Cell> kv in byKey)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                prior[kv.Key] = kv.Value.Base;
            }
            // A nested enumerator, handed to whoever drives this one.
            yield return BlueprintGroundRule.LinkFloorsInParts(prior);
            foreach (KeyValuePair<Vector2Int, Cell> kv in byKey)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                kv.Value.Base = prior[kv.Key];
            }

            // the holes where there are no pieces — a blueprint often has no floor —
            // enclosed on both axes: the ground comes up to the level there
            Dictionary<int, int[]> spanX = new Dictionary<int, int[]>();
            Dictionary<int, int[]> spanZ = new Dictionary<int, int[]>();
            // Records, for each row (z), the x extent of the existing squares, and for each column
            // (x), their z extent.
            foreach (Vector2Int k in byKey.Keys)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                int[] a;
                if (!spanX.TryGetValue(k.y, out a))
                {
                    spanX[k.y] = new int[] { k.x, k.x };
                }
                else
                {
                    a[0] = Mathf.Min(a[0], k.x);
                    a[1] = Mathf.Max(a[1], k.x);
                }
                int[] b;
                if (!spanZ.TryGetValue(k.x, out b))
                {
                    spanZ[k.x] = new int[] { k.y, k.y };
                }
                else
                {
                    b[0] = Mathf.Min(b[0], k.y);
                    b[1] = Mathf.Max(b[1], k.y);
                }
            }
            List<Vector2Int> fill = new List<Vector2Int>();
            foreach (KeyValuePair<int, int[]> kv in spanX)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                for (int x = kv.Value[0] + 1; x < kv.Value[1]; x++)
                {
                    if (Budget.Finished())
                    {
                        yield return null;
                    }
                    Vector2Int k = new Vector2Int(x, kv.Key);
                    // A gap is filled only if it lies strictly inside both its row span and its
                    // column span. Example: squares at x -1 and 1 in row 0, and at z -1 and 1 in
                    // column 0, enclose (0,0), which is added at inGnd.
                    if (byKey.ContainsKey(k))
                    {
                        continue;
                    }
                    int[] b;
                    if (!spanZ.TryGetValue(x, out b) || k.y <= b[0] || k.y >= b[1])
                    {
                        continue;
                    }
                    fill.Add(k);
                }
            }
            foreach (Vector2Int k in fill)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                // Filled squares join byKey only after the scan, so they do not alter the spans
                // being tested.
                Cell c = new Cell();
                c.Type = 0;
                c.L = new Vector2(k.x, k.y);
                c.Base = inGnd;
                byKey[k] = c;
            }

            // the outer terrain: the edge of the area whose back touches the ground
            Dictionary<Vector2Int, Cell> edge = new Dictionary<Vector2Int, Cell>();
            Dictionary<Vector2Int, float> onEdge = new Dictionary<Vector2Int, float>();
            // Each of the eight neighbours missing from byKey becomes an edge square of Type 1.
            foreach (KeyValuePair<Vector2Int, Cell> kv in byKey)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                for (int dx = -1; dx <= 1; dx++)
                {
                    if (Budget.Finished())
                    {
                        yield return null;
                    }
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (Budget.Finished())
                        {
                            yield return null;
                        }
                        Vector2Int e = new Vector2Int(kv.Key.x + dx, kv.Key.y + dz);
                        if (byKey.ContainsKey(e))
                        {
                            continue;
                        }
                        // Edge target is 2 cm under the neighbour's lowest floor top, or half a
                        // metre over its Base when no floor covers it. With several neighbours,
                        // the lowest target is kept.
                        float target = !float.IsNaN(kv.Value.FloorTop)
                            ? kv.Value.FloorTop - 0.02f : kv.Value.Base + 0.5f;
                        Cell c;
                        if (!edge.TryGetValue(e, out c))
                        {
                            c = new Cell();
                            c.Type = 1;
                            c.L = new Vector2(e.x, e.y);
                            c.Base = target;
                            edge[e] = c;
                        }
                        else
                        {
                            c.Base = Mathf.Min(c.Base, target);
                        }
                        // onEdge collects, for each edge square, the lowest Base among its
                        // supported neighbours.
                        if (!kv.Value.Support)
                        {
                            continue;
                        }
                        float low;
                        if (!onEdge.TryGetValue(e, out low))
                        {
                            onEdge[e] = kv.Value.Base;
                        }
                        else
                        {
                            onEdge[e] = Mathf.Min(low, kv.Value.Base);
                        }
                    }
                }
            }
            foreach (KeyValuePair<Vector2Int, float> kv in onEdge)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                Cell c;
                if (edge.TryGetValue(kv.Key, out c))
                {
                    // An edge square next to a supported square joins the area: it becomes Type 0
                    // at that neighbour's level, with Support set.
                    c.Type = 0;
                    c.Base = kv.Value;
                    c.Support = true;
                }
            }

            foreach (Cell cell in byKey.Values)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                cells.Add(cell);
            }
            foreach (Cell cell in edge.Values)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                cells.Add(cell);
            }

            // in front of a door near the ground, on both sides, the ground must not
            // rise above its sill
            for (int i = 0; i < p.Pieces.Count; i++)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                BlueprintPart pt = p.Pieces[i];
                Bounds box = boxes[i];
                // Doors whose bottom is no more than 0.8 m above the ground level get squares both
                // in front and behind.
                if (!(IsDoor(pt) && box.min.y <= ground + 0.8f))
                {
                    continue;
                }
                Vector3 axis = pt.LocationRot * Vector3.forward;
                axis.y = 0f;
                axis.Normalize();
                // side is the horizontal perpendicular of the door's forward axis.
                Vector3 side = new Vector3(axis.z, 0f, -axis.x);
                for (int sgn = -1; sgn <= 1; sgn += 2)
                {
                    if (Budget.Finished())
                    {
                        yield return null;
                    }
                    for (float outward = 1f; outward <= 2f; outward += 1f)
                    {
                        if (Budget.Finished())
                        {
                            yield return null;
                        }
                        // Gives eight points per door: one and two metres out on each side, half a
                        // metre either side of the centre line. Points whose rounded key is
                        // already in byKey are skipped.
                        for (float along = -0.5f; along <= 0.5f; along += 1f)
                        {
                            if (Budget.Finished())
                            {
                                yield return null;
                            }
                            Vector3 w = box.center + axis * outward * sgn + side * along;
                            Vector2Int k = new Vector2Int(Mathf.RoundToInt(w.x), Mathf.RoundToInt(w.z));
                            if (byKey.ContainsKey(k))
                            {
                                continue;
                            }
                            Cell c = new Cell();
                            c.Type = 2;
                            // Door squares keep the unrounded point, so they need not sit on the
                            // metre grid.
                            c.L = new Vector2(w.x, w.z);
                            // Sill level is 5 cm over the door bottom, never below the placement
                            // point.
                            c.Base = Mathf.Max(0f, box.min.y + 0.05f);
                            cells.Add(c);
                        }
                    }
                }
            }

            // 1e9 marks "no area square", in which case inLow falls back to 0.
            inLow = 1e9f;
            foreach (Cell c in cells)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                if (c.Type == 0)
                {
                    inLow = Mathf.Min(inLow, c.Base);
                }
            }
            if (inLow > 1e8f)
            {
                inLow = 0f;
            }
            // Results are published together. hasRef false makes DrawInParts pick a new reference
            // square.
            Cells = cells;
            lowFloors = lows;
            GroundLevel = inGnd;
            LowestFloor = inLow;
            hasRef = false;
            ofWhom = p;
        }

        /// <summary>Anything that is obviously not a rock.</summary>
        private static bool Ignore(Collider col)
        {
            // True for built pieces, trees, logs, pickables, items, characters, plants, and
            // anything on the ghost layer.
            return col.GetComponentInParent<Piece>() != null ||
                col.GetComponentInParent<TreeBase>() != null ||
                col.GetComponentInParent<TreeLog>() != null ||
                col.GetComponentInParent<Pickable>() != null ||
                col.GetComponentInParent<ItemDrop>() != null ||
                col.GetComponentInParent<Character>() != null ||
                col.GetComponentInParent<Plant>() != null ||
                col.gameObject.layer == LayerMask.NameToLayer("ghost");
        }

        /// <summary>A rock that can be taken out: a mine rock, or something destructible
        /// that an axe cannot touch and a pickaxe can — and a single object of the
        /// world, never one that belongs to a built piece.</summary>
        private static ZNetView RemovableRock(Collider col)
        {
            // Mine rocks count directly. Other destructibles count only when immune to chopping
            // but not to the pickaxe.
            bool rock = col.GetComponentInParent<MineRock>() != null ||
                col.GetComponentInParent<MineRock5>() != null;
            Destructible destr = col.GetComponentInParent<Destructible>();
            if (rock == false && destr != null)
            {
                rock = destr.m_damages.m_chop == HitData.DamageModifier.Immune &&
                    destr.m_damages.m_pickaxe != HitData.DamageModifier.Immune;
            }
            if (rock == false)
            {
                return null;
            }
            ZNetView z = col.GetComponentInParent<ZNetView>();
            // A valid network view is needed so the rock can be destroyed. One with a Piece above
            // or below it is refused.
            if (z == null || z.IsValid() == false)
            {
                return null;
            }
            if (z.GetComponentInParent<Piece>() != null)
            {
                return null;
            }
            if (z.gameObject.GetComponentInChildren<Piece>() != null)
            {
                return null;
            }
            return z;
        }

        // ==================================================================
        // Mark it, read it and lay it out
        // ==================================================================

        /// <summary>Takes out the removable rocks that stand above the lower of the
        /// current ground and the target level of each square read.</summary>
        internal static IEnumerator TakeRocksInParts(float anchorY, Action<int> finish)
        {
            // A HashSet, so a rock hit from several squares is destroyed only once.
            HashSet<ZNetView> pending = new HashSet<ZNetView>();
            foreach (Cell c in Cells)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                if (!c.WasRead)
                {
                    continue;
                }
                // Absolute target height of the square.
                float target = anchorY + c.Base;
                // The ray starts 15 m above the current ground and travels 14.7 m down, so it
                // stops 0.3 m above the ground.
                foreach (RaycastHit h in Physics.RaycastAll(new Vector3(c.W.x, c.Current + 15f, c.W.z),
                    Vector3.down, 14.7f, obstacleMask, QueryTriggerInteraction.Ignore))
                {
                    if (Budget.Finished())
                    {
                        yield return null;
                    }
                    // Hits lower than the lower of the current ground and the target, plus Tol,
                    // are not in the way.
                    if (h.point.y < Mathf.Min(c.Current, target) + Tol || Ignore(h.collider))
                    {
                        continue;
                    }
                    ZNetView rock = RemovableRock(h.collider);
                    if (rock != null)
                    {
                        pending.Add(rock);
                    }
                }
            }
            int taken = 0;
            foreach (ZNetView z in pending)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                // A rock may have gone since it was collected.
                if (z == null || !z.IsValid())
                {
                    continue;
                }
                if (!z.IsOwner())
                {
                    // Ownership is claimed when another peer holds it, and ZNetScene then destroys
                    // the object.
                    z.ClaimOwnership();
                }
                ZNetScene.instance.Destroy(z.gameObject);
                taken++;
            }
            // finish receives the number of rocks destroyed.
            finish(taken);
        }

        private static void Read(Vector3 anchor, Quaternion q, out float gMin, out float gMax)
        {
            // lo and hi stay 0 unless the callback ran.
            float lo = 0f;
            float hi = 0f;
            BuildWork.Finish(ReadInParts(anchor, q, delegate (float a, float b) { lo = a; hi = b; }));
            gMin = lo;
            gMax = hi;
        }

        private static IEnumerator ReadInParts(Vector3 anchor, Quaternion q, Action<float, float> finish)
        {
            // the original is copied: what is written below is the edit, and
            // reading it again at the next frame would add the same to it
            List<Cell> fresh = new List<Cell>();
            foreach (Cell c in Cells)
            {
                // Work is done on copies: on a cache hit Cells is left as it is, otherwise fresh
                // replaces it.
                fresh.Add(c.Copy());
            }
            float gMin = 0f, gMax = 0f;

            // Same frame, same blueprint, same x/z within a millimetre and same rotation: the
            // cached min and max are handed back and no square is read again. anchor.y is not
            // compared.
            if (frameRead == Time.frameCount && blueprintReading == ofWhom && Mathf.Abs(anchor.x - readingPos.x) < 0.001f && Mathf.Abs(anchor.z - readingPos.z) < 0.001f && Quaternion.Angle(q, readingRot) < 0.001f)
            {
                finish(readingMin, readingMax);
                yield break;
            }

            // These stay at ±1e9 when no square is read, which is why callers test gMin against
            // 1e8.
            gMin = 1e9f;
            gMax = -1e9f;
            NNoReading = 0;
            // Only the anchor's x/z matter here; heights come from the terrain.
            Vector3 origin = new Vector3(anchor.x, 0f, anchor.z);
            foreach (Cell c in fresh)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                // The local square is rotated by q about the anchor, then snapped by
                // EarthworkRule.Vertex.
                c.W = origin + q * new Vector3(c.L.x, 0f, c.L.y);
                c.W.x = EarthworkRule.Vertex(c.W.x);
                c.W.z = EarthworkRule.Vertex(c.W.z);
                float v, lv, sm;
                c.WasRead = ReadVertex(c.W, out v, out lv, out sm);
                if (!c.WasRead)
                {
                    NNoReading++;
                    continue;
                }
                c.Current = v;
                // Example: height 32 with level delta 1.5 and smooth delta 0.5 gives Generated 30
                // and SmoothBase 31.5.
                c.Generated = v - lv - sm;
                c.SmoothBase = v - sm;
                c.Rock = RockAt(c.W, v, out c.RockTop);
                gMin = Mathf.Min(gMin, v);
                gMax = Mathf.Max(gMax, v);
            }
            // the lowest level of the area
            LowestFloor = GroundLevel;
            foreach (Cell c in fresh)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                if (c.Type == 0)
                {
                    LowestFloor = Mathf.Min(LowestFloor, c.Base);
                }
            }
            // The cache key for the next call is stored together with the result.
            frameRead = Time.frameCount;
            readingMin = gMin;
            readingMax = gMax;
            readingPos = anchor;
            readingRot = q;
            blueprintReading = ofWhom;
            Cells = fresh;
            finish(gMin, gMax);
        }

        private static bool ReadVertex(Vector3 v, out float current, out float level, out float smooth)
        {
            // Outputs start at 0, so a spot without terrain edits reads as untouched.
            current = 0f;
            level = 0f;
            smooth = 0f;
            Heightmap hmap = Heightmap.FindHeightmap(v);
            if (hmap == null)
            {
                return false;
            }
            int x;
            int z;
            hmap.WorldToVertex(v, out x, out z);
            // WorldToVertex gives the vertex coordinates, and the height is read at that vertex.
            current = hmap.GetHeight(x, z);

            TerrainComp comp = TerrainComp.FindTerrainCompiler(v);
            if (comp != null)
            {
                float[] smoothDelta = (float[])fSmooth.GetValue(comp);
                float[] levelDelta = (float[])fLevel.GetValue(comp);
                // Vertex rows are m_width + 1 long, so vertex (x, z) sits at z * width + x.
                // Example: m_width 64 gives rows of 65, and vertex (3, 2) is index 133.
                int width = ((int)fWidth.GetValue(comp)) + 1;
                int i = z * width + x;
                // An index out of range leaves that delta at 0.
                if (smoothDelta != null && i >= 0 && i < smoothDelta.Length)
                {
                    smooth = smoothDelta[i];
                }
                if (levelDelta != null && i >= 0 && i < levelDelta.Length)
                {
                    level = levelDelta[i];
                }
            }
            // True once a heightmap exists, even without a TerrainComp.
            return true;
        }

        /// <summary>A fixed rock (static solid that cannot be taken out) standing
        /// above the ground at this point, and its top.</summary>
        private static bool RockAt(Vector3 w, float ground, out float top)
        {
            // top starts at the ground, so only hits can raise it.
            top = ground;
            // The ray ends 0.3 m above the ground, the same margin the result uses.
            RaycastHit[] hits = Physics.RaycastAll(new Vector3(w.x, ground + 15f, w.z), Vector3.down,
                14.7f, obstacleMask, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit h in hits)
            {
                if (h.point.y < ground + 0.3f || Ignore(h.collider))
                {
                    continue;
                }
                // Only static_solid colliders that are neither a removable rock nor destructible
                // count as fixed rock.
                if (RemovableRock(h.collider) == null &&
                    h.collider.GetComponentInParent<Destructible>() == null &&
                    h.collider.gameObject.layer == LayerMask.NameToLayer("static_solid"))
                {
                    top = Mathf.Max(top, h.point.y);
                }
            }
            return top > ground + 0.3f;
        }

        /// <summary>What a square needs to reach level y, and the change d.</summary>
        private static int Classify(Cell c, float y, out float d)
        {
            // f is the absolute target and d the change: positive raises, negative lowers.
            float f = y + c.Base;
            d = f - c.Current;
            // A fixed rock above the target outranks every other class.
            if (c.Rock && c.RockTop > f + Tol)
            {
                return ROCK;
            }
            // Edge and door squares may stay below their level, so only lowering is judged, and d
            // is zeroed when none is needed.
            if (c.Type != 0)
            {
                if (d >= -Tol)
                {
                    d = 0f;
                    return OK;
                }
                // Lowering more than 8 m under the generated terrain is past the limit.
                if (f < c.Generated - 8f)
                {
                    return LIMIT;
                }
                if (f < c.SmoothBase - 1f - 0.001f)
                {
                    return PICKAXE;
                }
                return HOE;
            }
            // Area squares are checked against the sea first, then EarthworkRule's limit, then the
            // tolerance band.
            if (f < Mar + 0.25f)
            {
                return WATER;
            }
            if (EarthworkRule.WithinLimit(f, c.Generated) == false)
            {
                return LIMIT;
            }
            if (Mathf.Abs(d) <= Tol)
            {
                return OK;
            }
            // Raising to within 1 m over the smoothed ground is a hoe job; above that it needs
            // stone. Example: SmoothBase 31, Current 31 and Tol 0.1 make a target of 31.8 HOE and
            // a target of 32.5 STONE.
            if (d > 0f)
            {
                if (f > c.SmoothBase + 1f + 0.001f)
                {
                    return STONE;
                }
                return HOE;
            }
            // Lowering more than 1 m under the smoothed ground needs the pickaxe.
            if (f < c.SmoothBase - 1f - 0.001f)
            {
                return PICKAXE;
            }
            return HOE;
        }

        /// <summary>Cost of the ground work at level y; badOnes counts the squares
        /// that cannot be fixed at it.</summary>
        private static float Cost(float y, out int badOnes)
        {
            float cost = 0f;
            int n = 0;
            BuildWork.Finish(CostInParts(y, delegate (float c, int r) { cost = c; n = r; }));
            badOnes = n;
            return cost;
        }

        private static IEnumerator CostInParts(float y, Action<float, int> finish)
        {
            // Every unread square costs 1000 and counts as bad up front; the loop then skips them.
            float cost = NNoReading * 1000f;
            int n = NNoReading;
            foreach (Cell c in Cells)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                if (!c.WasRead)
                {
                    continue;
                }
                float d;
                int k = Classify(c, y, out d);
                float a = Mathf.Abs(d);
                // Weights are: HOE costs |d|; STONE costs 50 + 10|d|; PICKAXE costs 200 + 20|d|
                // and counts as bad; ROCK, WATER and LIMIT cost 1000 and count as bad. Example:
                // three hoe squares of 0.2 and one stone square of 1.5 cost 0.6 + 65 = 65.6, with
                // no bad squares.
                if (k == HOE)
                {
                    cost += a;
                }
                else if (k == STONE)
                {
                    cost += 50f + a * 10f;
                }
                else if (k == PICKAXE)
                {
                    cost += 200f + a * 20f;
                    n++;
                }
                else if (k != OK)
                {
                    cost += 1000f;
                    n++;
                }
            }
            finish(cost, n);
        }

        /// <summary>The chosen level, and whether it leaves no square that cannot be fixed.</summary>
        private static float Best(float gMin, float gMax, out bool viable)
        {
            // y stays 0 and v stays false unless the callback ran.
            float y = 0f;
            bool v = false;
            BuildWork.Finish(BestInParts(gMin, gMax, delegate (float yy, bool vv) { y = yy; v = vv; }));
            viable = v;
            return y;
        }

        internal static IEnumerator AnalyzeInParts(BlueprintData p, Vector3 anchor, float rotation, bool draw)
        {
            // The order matters: the squares must exist before the read, and the read must set
            // Current before any level is chosen.
            yield return AssembleInParts(p);
            Quaternion q = Quaternion.Euler(0f, rotation, 0f);
            float gMin = 0f, gMax = 0f;
            yield return ReadInParts(anchor, q, delegate (float a, float b) { gMin = a; gMax = b; });
            // Defaults to the anchor height, and is replaced only when something was read.
            BestY = anchor.y;
            if (gMin < 1e8f)
            {
                yield return BestInParts(gMin, gMax, delegate (float a, bool v)
                {
                    BestY = a;
                    BestViable = v;
                });
            }

            // with the level chosen, what each one of the area needs
            NOk = NHoeRaise = NHoeLower = NStone = NPickaxe = NRock = NWater = NLimit = NCoveredFloor = 0;
            MaxRaise = MaxLower = 0f;
            Dictionary<int, int> raiseBins = new Dictionary<int, int>();
            RaiseMin = new Vector2(1e9f, 1e9f);
            RaiseMax = new Vector2(-1e9f, -1e9f);
            foreach (Cell c in Cells)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                if (!c.WasRead)
                {
                    c.K = -1;
                    continue;
                }
                float change;
                int k = Classify(c, anchor.y, out change);
                c.K = k;
                c.D = change;
                // A floor counts as covered when the ground already stands above a point 2 cm
                // under its top.
                if (c.Type == 0 && !float.IsNaN(c.FloorTop) && c.Current > anchor.y + c.FloorTop - 0.02f)
                {
                    NCoveredFloor++;
                }
                if (k == OK)
                {
                    NOk++;
                }
                else if (k == HOE)
                {
                    if (change > 0f)
                    {
                        NHoeRaise++;
                    }
                    else
                    {
                        NHoeLower++;
                    }
                }
                else if (k == STONE)
                {
                    NStone++;
                }
                else if (k == PICKAXE)
                {
                    NPickaxe++;
                }
                else if (k == ROCK)
                {
                    NRock++;
                }
                else if (k == WATER)
                {
                    NWater++;
                }
                else
                {
                    NLimit++;
                }
                // the squares to raise: how high, to which level, and where
                if (k != OK && change > 0f)
                {
                    MaxRaise = Mathf.Max(MaxRaise, change);
                    // Bins the absolute target, Current + change, by decimetre.
                    int bin = Mathf.RoundToInt((c.Current + change) * 10f);
                    int old;
                    raiseBins.TryGetValue(bin, out old);
                    raiseBins[bin] = old + 1;
                    RaiseMin = Vector2.Min(RaiseMin, new Vector2(c.W.x, c.W.z));
                    RaiseMax = Vector2.Max(RaiseMax, new Vector2(c.W.x, c.W.z));
                }
                else if (k != OK)
                {
                    // Squares needing work that is not a raise feed MaxLower as a positive number.
                    MaxLower = Mathf.Max(MaxLower, -change);
                }
            }
            // the level the raising reaches is the most frequent one among the squares
            int topCount = -1;
            // Falls back to the lowest floor height when nothing needs raising.
            RaiseTarget = anchor.y + LowestFloor;
            foreach (KeyValuePair<int, int> kv in raiseBins)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                // The strict comparison keeps the first bin met among equal counts, in dictionary
                // order.
                if (kv.Value > topCount)
                {
                    topCount = kv.Value;
                    RaiseTarget = kv.Key / 10f;
                }
            }
            // a fingerprint of the ground read, so the request follows its changes
            int edits = 17;
            foreach (Cell c in Cells)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                // Hashes every square's height and rock top in millimetres, with unread squares
                // contributing -99999, so a change anywhere under the site changes edits.
                edits = edits * 31 + (c.WasRead ? Mathf.RoundToInt(c.Current * 1000f) : -99999);
                edits = edits * 31 + (c.Rock ? Mathf.RoundToInt(c.RockTop * 1000f) : 0);
            }
            Obstruction = null;

            // ask for the support check of the build at this site
            SuporteDaPlanta.Solicitar(p, anchor, rotation, edits);
            AllAtLevel = SuporteDaPlanta.Pronto && SuporteDaPlanta.Aprovado &&
                SuporteDaPlanta.Confere(p, anchor, rotation);
            // PendingItems here still reflects the classification above.
            Released = AllAtLevel || (PendingItems() == 0 && SuporteDaPlanta.ComAviso &&
                SuporteDaPlanta.Confere(p, anchor, rotation));

            // enough already: nothing will be done to the ground, so there is nothing
            // that stops placing the frame on it — and nothing to display
            if (AllAtLevel)
            {
                // All read squares count as OK and every other counter is zeroed, so nothing is
                // painted or reported as pending.
                NOk = CountRead();
                NCoveredFloor = NLimit = NWater = NRock = NPickaxe = NStone = NHoeLower = NHoeRaise = 0;
                foreach (Cell c in Cells)
                {
                    if (Budget.Finished())
                    {
                        yield return null;
                    }
                    if (c.WasRead)
                    {
                        c.K = OK;
                    }
                }
            }

            // With draw false, the outline is only hidden, not rebuilt.
            if (draw)
            {
                yield return DrawInParts(anchor, q);
            }
            else
            {
                Hide();
            }
        }

        private static int CountRead()
        {
            int n = 0;
            foreach (Cell c in Cells)
            {
                if (c.WasRead)
                {
                    n++;
                }
            }
            return n;
        }

        // ==================================================================
        // What makes the site infeasible, with the reasons
        // ==================================================================
        internal static bool Infeasible(out string because)
        {
            because = null;
            // A site that passes the support check is never reported infeasible.
            if (AllAtLevel || Released)
            {
                return false;
            }
            List<string> why = new List<string>();
            // Only water, limit, rock and unread points make a site infeasible; squares needing a
            // pickaxe or stone do not.
            if (NWater > 0) why.Add("floor below sea level (" + NWater + " m²)");
            if (NLimit > 0) why.Add("exceeds the 8 m ground limit (" + NLimit + " m²)");
            if (NRock > 0) why.Add("rock in the way (" + NRock + " m²)");
            if (NNoReading > 0) why.Add("ground not loaded (" + NNoReading + " points), move closer");
            if (why.Count == 0)
            {
                return false;
            }
            because = string.Join("; ", why.ToArray());
            return true;
        }

        // ==================================================================
        // What to tell the player
        // ==================================================================

        internal static string Summary(float floorY)
        {
            // Priority is: enough support; then SuporteDaPlanta's warning, or its summary while
            // not ready or in error; then Obstruction; then the list of jobs.
            if (AllAtLevel)
            {
                return "enough support";
            }
            if (Released)
            {
                return SuporteDaPlanta.Aviso;
            }
            if (!SuporteDaPlanta.Pronto || SuporteDaPlanta.Erro != null)
            {
                return SuporteDaPlanta.Resumo;
            }
            if (Obstruction != null)
            {
                return Obstruction;
            }
            List<string> txt = new List<string>();
            // The raise line counts hoe raises and stone squares together, shown at RaiseTarget
            // with the box from RaiseMin and RaiseMax.
            if (NHoeRaise + NStone > 0)
            {
                txt.Add(string.Format(CultureInfo.InvariantCulture,
                    "raise to y = {0:0.0} (up to {1:0.0} m) in {2} m² in the area x {3:0}…{4:0}, z {5:0}…{6:0}{7}",
                    RaiseTarget, MaxRaise, NHoeRaise + NStone, RaiseMin.x, RaiseMax.x, RaiseMin.y, RaiseMax.y,
                    NStone > 0 ? " — " + NStone + " m² need stone (raise)" : ""));
            }
            if (NHoeLower > 0)
            {
                txt.Add(string.Format(CultureInfo.InvariantCulture,
                    "lower {0} m² with the hoe (up to {1:0.0} m)", NHoeLower, MaxLower));
            }
            if (NCoveredFloor > 0)
            {
                txt.Add(NCoveredFloor + " m² of ground covering the floor");
            }
            if (HasX)
            {
                // A DX beyond Tol tells whether the X square must be raised or lowered first.
                txt.Add(Mathf.Abs(DX) > Tol
                    ? string.Format(CultureInfo.InvariantCulture, "first hit the X ({0} {1:0.00} m), then stay on it and level around it",
                        DX > 0f ? "raise" : "lower", Mathf.Abs(DX))
                    : "stay on the red X and level around with the hoe");
            }
            string why;
            if (Infeasible(out why))
            {
                txt.Add("INFEASIBLE: " + why);
            }
            if (SuporteDaPlanta.Pronto && SuporteDaPlanta.Erro == null && !SuporteDaPlanta.AprovadoAplainando && SuporteDaPlanta.CaemMesmoAssim > 0)
            {
                // Names at most the first three entries of SuporteDaPlanta.ListaQueda.
                txt.Add("even leveled, " + SuporteDaPlanta.CaemMesmoAssim + " pieces may fall (the build is made anyway): " +
                    string.Join(", ", SuporteDaPlanta.ListaQueda.GetRange(0, Mathf.Min(3, SuporteDaPlanta.ListaQueda.Count)).ToArray()));
            }
            // One job per line.
            return string.Join("\n", txt.ToArray());
        }

        // ==================================================================
        // To paint the ground: squares in the air were confusing
        // ==================================================================

        private static Material mat;

        private static Material Mat()
        {
            // The material is made once and reused.
            if (mat != null)
            {
                return mat;
            }
            // Falls back to another built-in shader when Sprites/Default is not found.
            Shader sh = Shader.Find("Sprites/Default");
            if (sh == null)
            {
                sh = Shader.Find("Hidden/Internal-Colored");
            }
            mat = new Material(sh);
            // Queue 3200 draws after Unity's transparent queue at 3000, so the lines appear over
            // the ground.
            mat.renderQueue = 3200;
            return mat;
        }

        private static float Ground(Vector3 w)
        {
            float gy;
            // Without a ground height from ZoneSystem, the input height is returned unchanged.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(w, out gy))
            {
                return gy;
            }
            return w.y;
        }

        private static void Quad(List<Vector3> v, List<Color> col, List<int> tri, Vector3 a, Vector3 b, float width, Color c)
        {
            // The segment's direction on the horizontal plane. A segment shorter than 1 mm
            // horizontally adds nothing.
            Vector3 perp = b - a;
            perp.y = 0f;
            if (perp.sqrMagnitude < 0.000001f)
            {
                return;
            }
            // A half-width offset perpendicular to the segment, added to and taken from each end.
            Vector3 across = new Vector3(-perp.z, 0f, perp.x).normalized * (width * 0.5f);
            int i = v.Count;
            v.Add(a - across);
            v.Add(a + across);
            v.Add(b + across);
            v.Add(b - across);
            col.Add(c);
            col.Add(c);
            col.Add(c);
            col.Add(c);
            // Two triangles over the four corners, using the same index pattern as Tile.
            tri.Add(i);
            tri.Add(i + 1);
            tri.Add(i + 2);
            tri.Add(i);
            tri.Add(i + 2);
            tri.Add(i + 3);
        }

        private static void Dash(List<Vector3> v, List<Color> col, List<int> tri, Vector3 anchor, Quaternion q, Vector2 la, Vector2 lb, float width, Color c)
        {
            // a segment is laid in two parts, so that it follows the ground
            Vector3 prev = Vector3.zero;
            // Samples three points, at the start, the middle and the end, each set 6 cm over the
            // ground, and lays two quads between them.
            for (int i = 0; i <= 2; i++)
            {
                Vector2 l = Vector2.Lerp(la, lb, i / 2f);
                Vector3 w = new Vector3(anchor.x, 0f, anchor.z) + q * new Vector3(l.x, 0f, l.y);
                w.y = Ground(w) + 0.06f;
                if (i > 0)
                {
                    Quad(v, col, tri, prev, w, width, c);
                }
                prev = w;
            }
        }

        private static void Tile(List<Vector3> v, List<Color> col, List<int> tri, Vector3 anchor, Quaternion q, Vector2 l, float middle, Color c, float yFixed)
        {
            int start = v.Count;
            // Four corners at ±middle around the square's centre. Example: middle 0.45 gives a 0.9
            // m tile with 0.1 m gaps between neighbours.
            Vector2[] dc = new Vector2[] { new Vector2(-middle, -middle), new Vector2(-middle, middle), new Vector2(middle, middle), new Vector2(middle, -middle) };
            foreach (Vector2 d in dc)
            {
                Vector3 w = new Vector3(anchor.x, 0f, anchor.z) + q * new Vector3(l.x + d.x, 0f, l.y + d.y);
                // A NaN yFixed puts each corner 5 cm over the ground; otherwise all four sit at
                // yFixed.
                w.y = float.IsNaN(yFixed) ? (Ground(w) + 0.05f) : yFixed;
                v.Add(w);
                col.Add(c);
            }
            tri.Add(start);
            tri.Add(start + 1);
            tri.Add(start + 2);
            tri.Add(start);
            tri.Add(start + 2);
            tri.Add(start + 3);
        }

        private static int Level(Cell c, float refY)
        {
            // Returns -1 below, 1 above, and 0 within Tol of refY.
            if (c.Current < refY - Tol)
            {
                return -1;
            }
            if (c.Current > refY + Tol)
            {
                return 1;
            }
            return 0;
        }

        // the mesh with the outline of the area, the red X and the squares to work on
        private static GameObject outline;
        /// <summary>
        /// Created together with outline, then cleared and refilled on each draw.
        /// </summary>
        private static Mesh mesh;
        /// <summary>
        /// paintRaise and outlineOnly are set only inside Show, around its Draw call.
        /// </summary>
        private static bool paintRaise;
        private static bool outlineOnly;

        // The red X marks the reference square, kept from one frame to the next.
        private static bool hasRef;
        /// <summary>
        /// Rounded blueprint-local key of the X square. hasRef says whether it is set;
        /// AssembleInParts, Forget and NewPlace clear hasRef.
        /// </summary>
        private static Vector2Int keyRef;

        internal static void Analyze(BlueprintData p, Vector3 anchor, float rotation, bool draw)
        {
            // Synchronous form of AnalyzeInParts through BuildWork.Finish.
            BuildWork.Finish(AnalyzeInParts(p, anchor, rotation, draw));
        }

        /// <summary>Whether the floors stand clear of ground and rock at level y and
        /// above the sea, with no ground blocking a door.</summary>
        internal static bool FreeHeight(float y, out string reason)
        {
            // Checks run in order, and the first failing check sets reason and returns.
            reason = null;
            foreach (Cell c in Cells)
            {
                // Any unread square fails at once.
                if (!c.WasRead)
                {
                    reason = "ground not loaded yet";
                    return false;
                }
                if (!float.IsNaN(c.FloorTop))
                {
                    // Ground more than Tol above the floor top fails.
                    if (c.Current > y + c.FloorTop + Tol)
                    {
                        reason = "terra atravessando o piso";
                        return false;
                    }
                    // A floor top under the sea height fails.
                    if (y + c.FloorTop < Mar)
                    {
                        reason = "floor below sea level";
                        return false;
                    }
                    if (c.Rock && c.RockTop > y + c.FloorTop + Tol)
                    {
                        reason = "rocha atravessando o piso";
                        return false;
                    }
                }
                // Door squares fail when the ground stands more than half a metre over the sill.
                if (c.Type == 2 && c.Current > y + c.Base + 0.5f)
                {
                    reason = "terra bloqueando a entrada";
                    return false;
                }
            }
            // An empty Cells list fails with reason left null.
            return Cells.Count > 0;
        }

        internal static bool Evaluate(BlueprintData p, Vector3 pos, float rotation, out float y, out float cost)
        {
            // Assemble does nothing when Cells already belong to p.
            Assemble(p);
            y = 0f;
            cost = float.PositiveInfinity;
            float gMin, gMax;
            Read(pos, Quaternion.Euler(0f, rotation, 0f), out gMin, out gMax);
            // No verdict: y stays 0 and cost stays infinite.
            if (gMin > 1e8f || NNoReading > 0)
            {
                return false; // ground not loaded yet: no verdict
            }
            bool viable;
            y = Best(gMin, gMax, out viable);
            int badOnes;
            // Cost at the chosen level, plus 100 for each floor square the ground covers. The
            // result is true only when the level is viable, nothing is unfixable and no floor is
            // covered.
            cost = Cost(y, out badOnes);
            int covered = 0;
            foreach (Cell c in Cells)
            {
                if (c.WasRead && c.Type == 0 && !float.IsNaN(c.FloorTop) && c.Current > y + c.FloorTop - 0.02f)
                {
                    covered++;
                }
            }
            cost += covered * 100f;
            return viable && badOnes == 0 && covered == 0;
        }

        /// <summary>The level the ground needs at this site, read afresh.</summary>
        internal static bool GroundHeight(BlueprintData p, Vector3 anchor, float rotation, out float y)
        {
            Assemble(p);
            // Preferred always assigns y, so this anchor height does not survive the call.
            y = anchor.y;
            float gMin, gMax;
            Read(anchor, Quaternion.Euler(0f, rotation, 0f), out gMin, out gMax);
            return Preferred(out y);
        }

        /// <summary>The preferred level: one that keeps every floor above the ground,
        /// the sea and the rock, and keeps the ground in front of the doors low. When no
        /// square lies under a floor, the middle of the ground of the area is taken.</summary>
        internal static bool Preferred(out float y)
        {
            // y is a running lower bound, starting at negative infinity.
            y = float.NegativeInfinity;
            bool done = false;
            List<float> stays = new List<float>();
            foreach (Cell c in Cells)
            {
                if (!c.WasRead)
                {
                    // Any unread square means no level can be given.
                    return false;
                }
                if (c.Type == 0)
                {
                    // Current - Base is the level at which this area square needs no work.
                    stays.Add(c.Current - c.Base);
                }
                if (float.IsNaN(c.FloorTop))
                {
                    continue;
                }
                done = true;
                // Keeps the floor top 2 cm over the ground, the sea 0.15 m under the floor top,
                // and the floor top 2 cm over any rock. Example: Current 31 and FloorTop 0.3 give
                // y ≥ 30.72; a sea at 30 gives y ≥ 29.85.
                y = Mathf.Max(y, c.Current - c.FloorTop + 0.02f);
                y = Mathf.Max(y, Mar + 0.15f - c.FloorTop);
                if (c.Rock)
                {
                    y = Mathf.Max(y, c.RockTop - c.FloorTop + 0.02f);
                }
            }
            foreach (Cell c in Cells)
            {
                if (c.Type == 2)
                {
                    // Door squares allow the ground at most 0.23 m above the sill.
                    y = Mathf.Max(y, c.Current - c.Base - 0.23f);
                }
            }
            if (!done)
            {
                if (stays.Count == 0)
                {
                    return false;
                }
                stays.Sort();
                // With no floor square, takes the upper median of the no-work levels, still kept
                // at or above any door bound.
                y = Mathf.Max(y, stays[stays.Count / 2]);
            }
            // Returns false when y stayed infinite.
            return !float.IsNaN(y) && !float.IsInfinity(y);
        }

        internal static bool ReadHeight(BlueprintData p, Vector3 pos, float rotation, out float y)
        {
            y = pos.y;
            // Uses only the last reading of the same blueprint, with site x/z within 1 cm and the
            // same rotation. Nothing is read again; Preferred runs on the current Cells.
            return blueprintReading == p &&
                Mathf.Abs(pos.x - readingPos.x) < 0.01f && Mathf.Abs(pos.z - readingPos.z) < 0.01f &&
                Quaternion.Angle(Quaternion.Euler(0f, rotation, 0f), readingRot) < 0.01f &&
                Preferred(out y);
        }

        /// <summary>
        /// Cache of the last real read in ReadInParts, also checked by ReadHeight.
        /// </summary>
        private static float readingMin, readingMax;
        private static BlueprintData blueprintReading;
        private static Vector3 readingPos;
        private static Quaternion readingRot;

        internal static void Show(BlueprintData p, Vector3 anchor, float rotation)
        {
            // Analyzes without drawing, then calls Draw below with the paint flags set.
            Analyze(p, anchor, rotation, false);
            // Tiles are painted only before unscaled time SquaresUpTo and only while work is
            // pending; otherwise just the outline is drawn.
            bool range = Time.unscaledTime < SquaresUpTo && PendingItems() > 0;
            paintRaise = range;
            outlineOnly = !range;
            try
            {
                Draw(anchor, Quaternion.Euler(0f, rotation, 0f));
            }
            finally
            {
                // Resets both flags even when Draw throws, so any other draw paints the outline
                // only.
                paintRaise = false;
                outlineOnly = false;
            }
        }

        private static void Draw(Vector3 anchor, Quaternion q)
        {
            BuildWork.Finish(DrawInParts(anchor, q));
        }

        private static IEnumerator DrawInParts(Vector3 anchor, Quaternion q)
        {
            // pe holds the rounded keys of the area squares, and sum later gives their centroid.
            HashSet<Vector2Int> pe = new HashSet<Vector2Int>();
            Dictionary<Vector2Int, Cell> byKey = new Dictionary<Vector2Int, Cell>();
            Vector2 sum = Vector2.zero;
            Cell refC = null;
            foreach (Cell c in Cells)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                if (c.Type == 0)
                {
                    Vector2Int k = new Vector2Int(Mathf.RoundToInt(c.L.x), Mathf.RoundToInt(c.L.y));
                    pe.Add(k);
                    byKey[k] = c;
                    sum += c.L;
                    // the reference square of the earlier frames is kept
                    if (c.WasRead && hasRef && k == keyRef)
                    {
                        refC = c;
                    }
                }
            }
            List<Vector3> v = new List<Vector3>();
            List<Color> col = new List<Color>();
            List<int> tri = new List<int>();
            // a reference that needs a stroke gives way when some square needs none
            if (refC != null && Mathf.Abs(refC.D) > Tol && Cells.Exists(delegate (Cell other)
            {
                return other.Type == 0 && other.WasRead && !other.Rock && Mathf.Abs(other.D) <= Tol;
            }))
            {
                refC = null;
            }
            // otherwise the square that needs the least stroke, closest to the centre
            if (refC == null && pe.Count > 0)
            {
                Vector2 ctr = sum / pe.Count;
                float bd = float.MaxValue;
                foreach (Cell c in Cells)
                {
                    if (Budget.Finished())
                    {
                        yield return null;
                    }
                    if (c.Type == 0 && c.WasRead && !c.Rock)
                    {
                        // Scores level squares 0 and others 1000 + 20|D|, plus 0.1 per metre from
                        // the centroid. Example: a level square 3 m off centre scores 0.3 and
                        // beats a central square needing 0.2 m, which scores 1004.
                        float sc = (Mathf.Abs(c.D) <= Tol ? 0f : 1000f + Mathf.Abs(c.D) * 20f) + (c.L - ctr).magnitude * 0.1f;
                        if (sc < bd)
                        {
                            bd = sc;
                            refC = c;
                        }
                    }
                }
                if (refC != null)
                {
                    // The choice is stored, so following frames keep it.
                    hasRef = true;
                    keyRef = new Vector2Int(Mathf.RoundToInt(refC.L.x), Mathf.RoundToInt(refC.L.y));
                }
            }
            HasX = refC != null;
            if (HasX)
            {
                DX = refC.D;
            }
            Color red = new Color(0.55f, 0f, 0f, 1f);
            if (HasX)
            {
                // Two 1.2 m diagonals across the square, each 0.25 m wide.
                Dash(v, col, tri, anchor, q, new Vector2(refC.L.x - 0.6f, refC.L.y - 0.6f), new Vector2(refC.L.x + 0.6f, refC.L.y + 0.6f), 0.25f, red);
                Dash(v, col, tri, anchor, q, new Vector2(refC.L.x - 0.6f, refC.L.y + 0.6f), new Vector2(refC.L.x + 0.6f, refC.L.y - 0.6f), 0.25f, red);
                PointX = new Vector3(anchor.x, 0f, anchor.z) + q * new Vector3(refC.L.x, 0f, refC.L.y);
                PointX.y = Ground(PointX);
            }
            // Outline colours compare each square with the X square's height, or with the lowest
            // floor height when there is no X.
            float refY = (refC != null ? refC.Current : anchor.y + LowestFloor);
            Color white = new Color(1f, 1f, 1f, 0.95f);
            Color blue = new Color(0.05f, 0.3f, 1f, 1f);
            Color green = new Color(0f, 1f, 0f, 1f);
            foreach (Vector2Int k in pe)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                float x = k.x, z = k.y;
                Cell ck;
                byKey.TryGetValue(k, out ck);
                // Unread squares are drawn as not level.
                int lv = (ck != null && ck.WasRead) ? Level(ck, refY) : +1;
                Color ec = AllAtLevel ? green : (lv == 0 ? blue : white);
                // An edge is drawn only where the neighbour in that direction is not an area
                // square, which traces the outline of the area.
                if (!pe.Contains(new Vector2Int(k.x + 1, k.y)))
                {
                    Dash(v, col, tri, anchor, q, new Vector2(x + 0.5f, z - 0.5f), new Vector2(x + 0.5f, z + 0.5f), 0.14f, ec);
                }
                if (!pe.Contains(new Vector2Int(k.x - 1, k.y)))
                {
                    Dash(v, col, tri, anchor, q, new Vector2(x - 0.5f, z - 0.5f), new Vector2(x - 0.5f, z + 0.5f), 0.14f, ec);
                }
                if (!pe.Contains(new Vector2Int(k.x, k.y + 1)))
                {
                    Dash(v, col, tri, anchor, q, new Vector2(x - 0.5f, z + 0.5f), new Vector2(x + 0.5f, z + 0.5f), 0.14f, ec);
                }
                if (!pe.Contains(new Vector2Int(k.x, k.y - 1)))
                {
                    Dash(v, col, tri, anchor, q, new Vector2(x - 0.5f, z - 0.5f), new Vector2(x + 0.5f, z - 0.5f), 0.14f, ec);
                }
            }
            foreach (Cell c in Cells)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                // Tiles are painted only while Show has set paintRaise.
                if (outlineOnly || !paintRaise)
                {
                    break;
                }
                // Skips unread, OK and unclassified squares.
                if (!c.WasRead || c.K == OK || c.K < 0)
                {
                    continue;
                }
                if (!paintRaise && (c.K == STONE || (c.K == HOE && c.D > 0f)))
                {
                    continue;
                }
                Color cor;
                if (c.K == HOE)
                {
                    cor = c.D > 0f ? new Color(1f, 0.15f, 0.1f, 0.5f) : new Color(1f, 0.85f, 0.1f, 0.5f);
                }
                else if (c.K == STONE)
                {
                    cor = new Color(1f, 0.15f, 0.1f, 0.5f);
                }
                else if (c.K == PICKAXE)
                {
                    cor = new Color(0.65f, 0.2f, 0.9f, 0.55f);
                }
                else if (c.K == ROCK)
                {
                    cor = new Color(0.45f, 0.45f, 0.45f, 0.6f);
                }
                else if (c.K == WATER)
                {
                    cor = new Color(0.2f, 0.85f, 1f, 0.55f);
                }
                else
                {
                    cor = new Color(1f, 0.2f, 0.8f, 0.55f);
                }
                // Squares to be raised float 3 cm above their target height; all others lie on the
                // ground.
                Tile(v, col, tri, anchor, q, c.L, 0.45f, cor, c.D > 0f ? anchor.y + c.Base + 0.03f : float.NaN);
            }

            if (outline == null)
            {
                // Created once on the ghost layer. UInt32 indices allow more than 65535 vertices.
                outline = new GameObject("Architect_Outline");
                outline.layer = LayerMask.NameToLayer("ghost");
                mesh = new Mesh();
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                outline.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = outline.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = Mat();
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            mesh.Clear();
            mesh.SetVertices(v);
            mesh.SetColors(col);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateBounds();
            // The outline is hidden when nothing was laid.
            outline.SetActive(v.Count > 0);
        }

        internal static bool MissingFlatten
        {
            // True only when squares are assembled and work is still outstanding.
            get { return Cells.Count > 0 && PendingItems() > 0; }
        }

        /// <summary>
        /// Unscaled time until which Show paints tiles.
        /// </summary>
        internal static float SquaresUpTo;

        internal static void Hide()
        {
            if (outline != null)
            {
                outline.SetActive(false);
            }
        }

        internal static void Forget()
        {
            // Calls Transit.ForgetPlan, then clears every cache here, so the next call assembles,
            // reads and picks the X anew.
            Transit.ForgetPlan();
            if (outline != null)
            {
                UnityEngine.Object.Destroy(outline);
            }
            outline = null;
            mesh = null;
            ofWhom = null;
            frameRead = -1;
            blueprintReading = null;
            hasRef = false;
            HasX = false;
            Cells.Clear();
        }

        /// <summary>Start of a new placement: the reference square is picked again.</summary>
        internal static void NewPlace()
        {
            // DrawInParts will choose a new X.
            hasRef = false;
        }

        /// <summary>The placement level: the middle of the ground of the squares,
        /// kept within what no square forbids, and viable when no square is left that
        /// cannot be fixed. When no such level exists, the cheapest level around the
        /// ground read, not viable.</summary>
        private static IEnumerator BestInParts(float gMin, float gMax, Action<float, bool> finish)
        {
            // best is the lowest allowed level and fb the highest. stays gathers the levels at
            // which each square needs no change.
            int badOnes = 0;
            float best = float.NegativeInfinity;
            float fb = float.PositiveInfinity;
            int k = 0;
            bool haveRead = NNoReading == 0;
            List<float> stays = new List<float>();
            foreach (Cell c in Cells)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                if (!c.WasRead)
                {
                    haveRead = false;
                    continue;
                }
                if (c.Rock)
                {
                    if (c.Type == 0)
                    {
                        // A fixed rock inside the area forces the fallback search.
                        haveRead = false; // a fixed rock in the area: no single level works
                    }
                    else
                    {
                        // Outside the area, a rock raises the lower bound to 2 cm above it.
                        best = Mathf.Max(best, c.RockTop - c.Base + 0.02f);
                    }
                }
                // These lower bounds keep any square from needing a dig more than 1 m under the
                // smoothed ground or 8 m under the generated terrain.
                best = Mathf.Max(best, c.SmoothBase - 1f - c.Base);
                best = Mathf.Max(best, c.Generated - 8f - c.Base);
                if (c.Type == 0)
                {
                    // Area squares also keep the sea margin, and cap the level at 8 m over the
                    // generated terrain.
                    best = Mathf.Max(best, Mar + 0.25f - c.Base);
                    fb = Mathf.Min(fb, c.Generated + 8f - c.Base);
                    // Area squares are added twice, so they weigh double in the median.
                    stays.Add(c.Current - c.Base);
                    stays.Add(c.Current - c.Base);
                    k++;
                }
                else
                {
                    stays.Add(c.Current - c.Base);
                }
            }
            badOnes = 0;
            // The direct pick needs every square read, no rock in the area, at least one area
            // square, and a non-empty range.
            if (haveRead && k > 0 && best <= fb)
            {
                stays.Sort();
                // the level the ground already has at the site is a good representative:
                // untouched ground needs no stroke at all
                float y = Mathf.Clamp(stays[Mathf.Clamp(stays.Count / 2, 0, stays.Count - 1)], best, fb);
                yield return CostInParts(y, delegate (float total, int n) { badOnes = n; });
                // Viable only when CostInParts finds no bad square at that level.
                finish(y, badOnes == 0);
                yield break;
            }
            // no level suits every square: the cheapest one around the ground read
            float lo = gMin - LowestFloor - 1f;
            float hi = gMax - LowestFloor + 1f;
            float local = (lo + hi) * 0.5f;
            float costLocal = float.PositiveInfinity;
            // Example: gMin 30, gMax 33 and LowestFloor 0 give 29 to 34 in 0.05 steps, 101 levels.
            float step = Mathf.Max(0.05f, (hi - lo) / 100f);
            for (float cy = lo; cy <= hi + 0.001f; cy += step)
            {
                if (Budget.Finished())
                {
                    yield return null;
                }
                float cost = 0f;
                yield return CostInParts(cy, delegate (float total, int n) { cost = total; badOnes = n; });
                // The strict comparison keeps the lowest level among equal costs.
                if (cost < costLocal)
                {
                    costLocal = cost;
                    local = cy;
                }
            }
            // The fallback result is never viable.
            finish(local, false);
        }
    }
}
