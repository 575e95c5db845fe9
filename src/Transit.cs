/*
 * Resets player-made terrain inside a circle and reads ground heights for leveling checks.
 * CaptureReset snapshots the heightmaps' compilers, the old modifiers, and each vertex's height
 * and paint data. RequestResetOwnership claims those objects, and HasReset reports when all of
 * them are owned. ApplyReset runs CheckReset first, so it proceeds only if ownership is held and
 * nothing differs from the snapshot. It then writes a backup file, clears the vertices, persists
 * them and destroys the old modifiers, restoring the snapshot if persisting fails. The rest reads
 * current, base and origin heights per vertex and derives repair targets and height limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using static Architect.Plugin;

namespace Architect
{
    internal static partial class Transit
    {
        // What can be climbed without a ramp.
        internal const float LandingWithoutRamp = 1.5f;
        internal const string Tag = "architect_mudanca";
        internal const string NewItem = "architect_movida";
        internal static bool RepairMode;
        internal const string ResetQuestion = "Reset the terrain to the original?";
        internal const string TerrainQuestion = "Move with the terrain?";
        private const float StripWidth = 3f;
        internal const float GrassMargin = 3.5f;
        internal static string RampSides;
        private static string rampCache;
        private static Vector3 planAnchor;
        private static float planRotation;
        /// <summary>
        /// Cached plan that ForgetPlan drops; ApplyReset calls ForgetPlan after a successful reset
        /// so the cache is rebuilt from the new ground.
        /// </summary>
        private static GroundPlan planCache;
        private static string fileCache;
        private static Vector3 anchorCache;
        private static float rotationCache;
        private static bool levelCache;
        private static int signatureCache;
        private static DateTime dataCache;
        private static DateTime cacheWhen;
        internal static bool ConeInBackground;
        internal static string LastMismatch;
        private static int copyLogs;
        internal static bool IsBusy;
        private static Piece choiceBench;
        private static int choiceVersion;
        private static float sweep;
        private static bool withTerrain;
        private static string moveName;
        private static bool bySchedule;
        private static float resetX;
        private static float resetZ;
        private static float resetRadius;
        private static bool choosingReset;
        private static Vector3 resetCenter;
        private static SelectionShape resetShape;
        private static float resetOpened;
        private static float resetChoice;
        private static float next;
        private static GroundPlan boxOf;
        private static int boxN;
        private static int ax;
        private static int bx;
        private static int az;
        private static int bz;
        private static GroundPlan natureOf;
        private static List<ZNetView> natureList;
        internal static int LastCount;
        /// <summary>
        /// Example: a square modifier of radius 2 gives 2 × 1.414 + 1 ≈ 3.83, and a round one of
        /// radius 2 gives 3.
        /// </summary>
        private static float ModifierRadius(TerrainModifier tm)
        {
            // The reset covers the whole square; stopping at the large diagonal would solve only part of it.
            return tm.GetRadius() * (tm.m_square ? Mathf.Sqrt(2f) : 1f) + 1f;
        }

        /// <summary>
        /// Scans both the prefab list and the live modifiers, counting only player modifiers that
        /// carry a ZNetView. The result starts at 1, so it is never below 1. It is NaN when there
        /// is no scene, when any radius is non-finite or negative, or when the largest exceeds 128.
        /// </summary>
        internal static float LargestLegacyRadiusReset()
        {
            if (ZNetScene.instance == null) return float.NaN;
            float max = 1f;
            foreach (GameObject o in ZNetScene.instance.m_prefabs)
            {
                if (o == null) continue;
                TerrainModifier tm = o.GetComponent<TerrainModifier>();
                if (tm == null || !tm.m_playerModifiction || o.GetComponent<ZNetView>() == null) continue;
                float r = ModifierRadius(tm);
                if (!TerrainResetRule.IsFinite(r) || r < 0f) return float.NaN;
                max = Mathf.Max(max, r);
            }
            foreach (TerrainModifier tm in UnityEngine.Object.FindObjectsOfType<TerrainModifier>())
            {
                if (tm == null || !tm.m_playerModifiction || tm.GetComponent<ZNetView>() == null) continue;
                float r = ModifierRadius(tm);
                if (!TerrainResetRule.IsFinite(r) || r < 0f) return float.NaN;
                max = Mathf.Max(max, r);
            }
            // An arbitrary value could make this action too slow; when in doubt, it blocks.
            return max <= 128f ? max : float.NaN;
        }

        /// <summary>
        /// Builds the snapshot that CheckReset later compares against exactly, so every value
        /// recorded here becomes a precondition of ApplyReset. It throws rather than returning a
        /// partial plan.
        /// </summary>
        internal static ResetPlan CaptureReset(Vector3 center, float radius)
        {
            if (!TerrainResetRule.Valid(center.x, center.z, radius))
                throw new InvalidOperationException("Invalid reset area.");
            ResetPlan p = new ResetPlan { Center = center, Radius = radius };
            List<Heightmap> maps = new List<Heightmap>();
            // The extra metre also catches heightmaps that only touch the circle's edge.
            Heightmap.FindHeightmap(center, radius + 1f, maps);
            foreach (Heightmap hm in maps)
                p.Maps[hm] = TerrainComp.FindTerrainCompiler(hm.transform.position);
            foreach (TerrainModifier tm in UnityEngine.Object.FindObjectsOfType<TerrainModifier>())
            {
                // Modifiers that belong to a Piece are left alone; only standalone player
                // modifiers are removed by the reset.
                if (tm == null || tm.GetComponent<Piece>() != null || !tm.m_playerModifiction) continue;
                ZNetView nview = tm.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) continue;
                Vector3 pos = tm.transform.position;
                float mr = ModifierRadius(tm);
                float d = new Vector2(pos.x - center.x, pos.z - center.z).magnitude;
                // A modifier whose reach cannot touch the circle is ignored. One that touches it
                // must lie wholly inside, or the whole capture fails.
                if (d > radius + mr) continue;
                if (!TerrainResetRule.ContainsModifier(pos.x, pos.z, mr, center.x, center.z, radius))
                    throw new InvalidOperationException("An old modifier extends past the circle. Adjust the selection to include it entirely.");
                p.OldOnes.Add(new ModReset { Mod = tm, Pos = pos, Radius = mr });
            }
            // Walks the integer bounding box of the circle. Example: centre x 10.3 with radius 2
            // covers x from 8 to 13. Whole coordinates collect height vertices, and the
            // half-offset points collect paint vertices.
            for (int x = Mathf.FloorToInt(center.x - radius); x <= Mathf.CeilToInt(center.x + radius); x++)
                for (int z = Mathf.FloorToInt(center.z - radius); z <= Mathf.CeilToInt(center.z + radius); z++)
                {
                    if (TerrainResetRule.Inside(x, z, center.x, center.z, radius))
                    {
                        Vector3 p0 = new Vector3(x, 0f, z);
                        // Every sampled point must have a heightmap, so an area that is only
                        // partly loaded aborts instead of being reset partially.
                        if (Heightmap.FindHeightmap(p0) == null) throw new InvalidOperationException("Load the whole area before resetting.");
                        foreach (Vertex v in Vertices(p0, false, false))
                        {
                            bool[] m = fModAlt.GetValue(v.tc) as bool[];
                            float[] t = fLevel.GetValue(v.tc) as float[];
                            float[] s = fSmooth.GetValue(v.tc) as float[];
                            // Bounds are checked here so that CheckReset and ApplyReset can index
                            // these arrays without rechecking.
                            if (m == null || t == null || s == null || v.i >= m.Length || v.i >= t.Length || v.i >= s.Length)
                                throw new InvalidOperationException("Height data unavailable.");
                            p.Heights.Add(new ResetHeight { V = new VertexReset { TC = v.tc, HM = v.hm, I = v.i }, Mod = m[v.i], Level = t[v.i], Smooth = s[v.i] });
                            p.Compilers.Add(v.tc);
                        }
                    }
                    float mx = x + 0.5f, mz = z + 0.5f;
                    if (TerrainResetRule.Inside(mx, mz, center.x, center.z, radius))
                    {
                        Vector3 p1 = new Vector3(mx, 0f, mz);
                        if (Heightmap.FindHeightmap(p1) == null) throw new InvalidOperationException("Load the whole area before resetting.");
                        foreach (Vertex v in Vertices(p1, true, false))
                        {
                            bool[] m = fModPaint.GetValue(v.tc) as bool[];
                            Color[] c = fPaint.GetValue(v.tc) as Color[];
                            if (m == null || c == null || v.i >= m.Length || v.i >= c.Length) throw new InvalidOperationException("Paint unavailable.");
                            p.Paintings.Add(new ResetPainting { V = new VertexReset { TC = v.tc, HM = v.hm, I = v.i }, Mod = m[v.i], Color = c[v.i] });
                            p.Compilers.Add(v.tc);
                        }
                    }
                }
            return p;
        }

        /// <summary>
        /// Only requests ownership and does not wait for it. Callers poll HasReset until it turns
        /// true before calling ApplyReset.
        /// </summary>
        internal static void RequestResetOwnership(ResetPlan p)
        {
            foreach (var tc in p.Compilers)
            {
                ZNetView nview = tc.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid()) nview.ClaimOwnership();
            }
            foreach (var m in p.OldOnes)
                if (m.Mod != null) m.Mod.GetComponent<ZNetView>().ClaimOwnership();
        }

        /// <summary>
        /// A null object, an invalid view or another owner all give false.
        /// </summary>
        private static bool ResetOwnership(GameObject go)
        {
            ZNetView nview = go != null ? go.GetComponent<ZNetView>() : null;
            return nview != null && nview.IsValid() && nview.IsOwner();
        }

        /// <summary>
        /// A destroyed compiler or modifier compares equal to null and fails the check.
        /// </summary>
        internal static bool HasReset(ResetPlan p)
        {
            foreach (var tc in p.Compilers)
                if (tc == null || !ResetOwnership(tc.gameObject)) return false;
            foreach (var m in p.OldOnes)
                if (m.Mod == null || !ResetOwnership(m.Mod.gameObject)) return false;
            return true;
        }

        /// <summary>
        /// Any drift from the snapshot returns false: a different compiler, lost ownership, changed
        /// vertex data, or a moved or resized modifier.
        /// </summary>
        internal static bool CheckReset(ResetPlan p)
        {
            // A heightmap that has since been unloaded or remapped to another compiler invalidates
            // the plan.
            foreach (var kv in p.Maps)
                if (kv.Key == null || TerrainComp.FindTerrainCompiler(kv.Key.transform.position) != kv.Value)
                    return false;
            if (!HasReset(p)) return false;
            foreach (ResetHeight h in p.Heights)
            {
                if (h.V.HM == null) return false;
                bool[] m = (bool[])fModAlt.GetValue(h.V.TC);
                float[] t = (float[])fLevel.GetValue(h.V.TC);
                float[] s = (float[])fSmooth.GetValue(h.V.TC);
                // Exact float equality is deliberate, because any change at all since capture must
                // block the reset.
                if (m[h.V.I] != h.Mod || t[h.V.I] != h.Level || s[h.V.I] != h.Smooth) return false;
            }
            foreach (ResetPainting p2 in p.Paintings)
            {
                if (p2.V.HM == null) return false;
                bool[] m = (bool[])fModPaint.GetValue(p2.V.TC);
                Color[] c = (Color[])fPaint.GetValue(p2.V.TC);
                if (m[p2.V.I] != p2.Mod || c[p2.V.I] != p2.Color) return false;
            }
            foreach (ModReset m in p.OldOnes)
                if (m.Mod == null || !m.Mod.m_playerModifiction || !ResetOwnership(m.Mod.gameObject) || m.Mod.transform.position != m.Pos || ModifierRadius(m.Mod) != m.Radius)
                    return false;
            // Also rejects the plan when a new player modifier has appeared within reach of the
            // circle since capture.
            foreach (TerrainModifier tm in UnityEngine.Object.FindObjectsOfType<TerrainModifier>())
            {
                if (tm == null || !tm.m_playerModifiction || tm.GetComponent<Piece>() != null) continue;
                ZNetView nview = tm.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) continue;
                Vector3 pos = tm.transform.position;
                if (new Vector2(pos.x - p.Center.x, pos.z - p.Center.z).magnitude > p.Radius + ModifierRadius(tm)) continue;
                if (!p.OldOnes.Any(m => m.Mod == tm)) return false;
            }
            return true;
        }

        /// <summary>
        /// Serializes the full state needed to undo the reset. The format is a version string, the
        /// world id, the circle, the compiler and modifier ZDOs with their uids, and then the
        /// height and paint values per vertex index.
        /// </summary>
        private static string BackupReset(ResetPlan p)
        {
            ZPackage z = new ZPackage();
            z.Write("ArchitectReset-v1");
            z.Write(Net.WorldId());
            z.Write(p.Center);
            z.Write(p.Radius);
            // This count must match the loop below, which writes all compilers first and then all
            // old modifiers.
            z.Write(p.Compilers.Count + p.OldOnes.Count);
            foreach (ZNetView n in p.Compilers.Select(tc => tc.GetComponent<ZNetView>()).Concat(p.OldOnes.Select(m => m.Mod.GetComponent<ZNetView>())))
            {
                ZDO zdo = n.GetZDO();
                z.Write(zdo.m_uid.ToString());
                ZPackage z2 = new ZPackage();
                zdo.Serialize(z2);
                z.Write(z2.GetArray());
            }
            z.Write(p.Heights.Count);
            foreach (ResetHeight h in p.Heights)
            {
                z.Write(h.V.TC.GetComponent<ZNetView>().GetZDO().m_uid.ToString());
                z.Write(h.V.I);
                z.Write(h.Mod);
                z.Write(h.Level);
                z.Write(h.Smooth);
            }
            z.Write(p.Paintings.Count);
            foreach (ResetPainting pt in p.Paintings)
            {
                z.Write(pt.V.TC.GetComponent<ZNetView>().GetZDO().m_uid.ToString());
                z.Write(pt.V.I);
                z.Write(pt.Mod);
                z.Write(pt.Color.r); z.Write(pt.Color.g); z.Write(pt.Color.b); z.Write(pt.Color.a);
            }
            string folder = Path.Combine(BlueprintData.StateFolder, "backups-terreno");
            Directory.CreateDirectory(folder);
            // A UTC timestamp plus a GUID keeps two backups taken in the same second from
            // overwriting each other.
            string file = Path.Combine(folder, "reset-" + Net.WorldId() + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + System.Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(file, z.GetArray()); return file;
        }

        /// <summary>
        /// The order matters. The check comes first, then the backup before any write, so a backup
        /// failure leaves the ground untouched. Vertices are cleared and persisted next. Modifiers
        /// are destroyed only after the persist succeeds. Example return: 50 heights + 30 paints +
        /// 2 modifiers = 82.
        /// </summary>
        internal static int ApplyReset(ResetPlan p)
        {
            if (!CheckReset(p)) throw new InvalidOperationException("The ground changed during authorization.");
            BackupReset(p);
            try
            {
                foreach (ResetHeight h in p.Heights)
                {
                    ((bool[])fModAlt.GetValue(h.V.TC))[h.V.I] = false;
                    ((float[])fLevel.GetValue(h.V.TC))[h.V.I] = 0f;
                    ((float[])fSmooth.GetValue(h.V.TC))[h.V.I] = 0f;
                }
                foreach (ResetPainting pt in p.Paintings)
                {
                    ((bool[])fModPaint.GetValue(pt.V.TC))[pt.V.I] = false;
                    ((Color[])fPaint.GetValue(pt.V.TC))[pt.V.I] = Color.clear;
                }
                Persist(p.Compilers);
            }
            catch (Exception e)
            {
                // On failure every vertex is set back to its snapshot values and persisted again.
                // If that second persist also fails, both errors are raised together and the
                // backup file remains.
                foreach (ResetHeight h in p.Heights)
                {
                    ((bool[])fModAlt.GetValue(h.V.TC))[h.V.I] = h.Mod;
                    ((float[])fLevel.GetValue(h.V.TC))[h.V.I] = h.Level;
                    ((float[])fSmooth.GetValue(h.V.TC))[h.V.I] = h.Smooth;
                }
                foreach (ResetPainting pt in p.Paintings)
                {
                    ((bool[])fModPaint.GetValue(pt.V.TC))[pt.V.I] = pt.Mod;
                    ((Color[])fPaint.GetValue(pt.V.TC))[pt.V.I] = pt.Color;
                }
                try { Persist(p.Compilers); }
                catch (Exception e2) { throw new AggregateException("Reset failed and persisting the restore failed; backup preserved.", e, e2); }
                throw;
            }
            // Done only after a successful persist, so a failed reset still has its old modifiers
            // in place.
            foreach (ModReset m in p.OldOnes) ZNetScene.instance.Destroy(m.Mod.gameObject);
            try
            {
                // A grass refresh failure only logs a warning, because the ground has already been
                // restored by then.
                if (ClutterSystem.instance != null)
                    ClutterSystem.instance.ResetGrass(p.Center, p.Radius + 2f);
            }
            catch (Exception e) { Log.LogWarning("Ground restored, but the grass could not be updated: " + e.Message); }
            Terrain.NewPlace();
            ForgetPlan();
            return p.Heights.Count + p.Paintings.Count + p.OldOnes.Count;
        }

        /// <summary>
        /// Example: "dir/plan.txt" becomes "dir/plan.reparo".
        /// </summary>
        private static string RepairFile(string f) { return Path.ChangeExtension(f, ".reparo"); }

        /// <summary>
        /// Reads lines of the form x|z|height in culture C. Lines with fewer than three fields are
        /// skipped, and malformed numbers or a missing file throw. It returns only cells whose
        /// current height is more than 0.05 away from the target. Example: target 12.00 with
        /// current 12.04 is omitted, while current 12.10 is included.
        /// </summary>
        internal static Dictionary<Vector2Int, float> RepairTargets(string file, out string error)
        {
            Dictionary<Vector2Int, float> t = new Dictionary<Vector2Int, float>();
            error = null;
            foreach (string line in File.ReadAllLines(RepairFile(file)))
            {
                string[] f = line.Split('|');
                if (f.Length < 3) continue;
                Vector2Int k = new Vector2Int(int.Parse(f[0], C), int.Parse(f[1], C));
                float want = float.Parse(f[2], C);
                float current, baseWorld;
                // A skipped null cell would turn an incomplete verification into a successful one.
                if (!ReadGround(k, out current, out baseWorld)) { error = "Ground not loaded yet."; return t; }
                if (Mathf.Abs(current - want) > 0.05f) t[k] = want;
            }
            return t;
        }

        internal static void ForgetPlan()
        {
            planCache = null;
        }

        /// <summary>
        /// The level base is the current height minus the smooth offset, but only where the vertex is
        /// marked modified. Without a compiler the current height is returned as the base and
        /// counts as success.
        /// </summary>
        private static bool ReadLevelBase(Heightmap hm, TerrainComp tc, Vector3 p, float current, out float level)
        {
            level = current;
            if (hm == null) return false;
            if (tc == null) return true;
            int x, z;
            // Vertex (x, z) indexes a row of width + 1 entries. Example: with width 64, vertex (3,
            // 2) is at index 2 × 65 + 3 = 133.
            hm.WorldToVertex(p, out x, out z);
            int w = (int)fWidth.GetValue(tc) + 1;
            int i = z * w + x;
            float[] smooths = fSmooth.GetValue(tc) as float[];
            bool[] mod = fModAlt.GetValue(tc) as bool[];
            if (smooths == null || mod == null || x < 0 || z < 0 || x >= w || z >= w || i >= smooths.Length || i >= mod.Length) return false;
            if (mod[i]) level = current - smooths[i];
            // Unmodified vertices keep the current height as their base. A NaN or infinite result
            // counts as failure.
            return !float.IsNaN(level) && !float.IsInfinity(level);
        }

        /// <summary>
        /// Converts a whole-metre cell key to a world point and uses the compiler found at that
        /// heightmap's position.
        /// </summary>
        private static bool ReadLevelBase(Vector2Int k, float current, out float level)
        {
            Vector3 wp = new Vector3(k.x, 0f, k.y);
            Heightmap hm = Heightmap.FindHeightmap(wp);
            return ReadLevelBase(hm, hm != null ? TerrainComp.FindTerrainCompiler(hm.transform.position) : null, wp, current, out level);
        }

        /// <summary>
        /// Works like ReadLevelBase: no heightmap is a failure, and no compiler returns the current
        /// height as the origin with success.
        /// </summary>
        private static bool ReadGroundOrigin(Vector2Int k, float current, out float origin)
        {
            origin = current; Vector3 p = new Vector3(k.x, 0f, k.y);
            Heightmap hm = Heightmap.FindHeightmap(p); if (hm == null) return false;
            TerrainComp tc = TerrainComp.FindTerrainCompiler(hm.transform.position);
            if (tc == null) return true;
            int x, z; hm.WorldToVertex(p, out x, out z);
            int w = (int)fWidth.GetValue(tc) + 1;
            if (x < 0 || z < 0 || x >= w || z >= w) return false;
            return ReadCompOrigin(new Vertex { hm = hm, tc = tc, i = z * w + x }, p, out origin);
        }

        /// <summary>
        /// The origin is first set to the heightmap's height at the vertex, and the compiler arrays
        /// are validated. TerrainCompOrigin.Read then supplies the final value. If validation
        /// fails, false is returned with the heightmap height left in origin.
        /// </summary>
        private static bool ReadCompOrigin(Vertex v, Vector3 p, out float origin)
        {
            int x, z; v.hm.WorldToVertex(p, out x, out z);
            origin = v.hm.GetHeight(x, z);
            bool[] mod = fModAlt.GetValue(v.tc) as bool[];
            float[] levels = fLevel.GetValue(v.tc) as float[];
            float[] smooths = fSmooth.GetValue(v.tc) as float[];
            if (mod == null || levels == null || smooths == null || v.i < 0 || v.i >= mod.Length || v.i >= levels.Length || v.i >= smooths.Length) return false;
            return TerrainCompOrigin.Read(v.hm, p, out origin);
        }

        /// <summary>
        /// The level offset is limited to ±8 and the smooth offset to ±1. Example: origin 10,
        /// desired base 20 gives level 8 and base 18. A target of 18.5 gives smooth 0.5 and
        /// matches. A target of 20 gives smooth 1, ends at 19 and fails.
        /// </summary>
        private static bool FinalDeltas(float natural, float origin, float target, float desiredBase, out float level, out float smooth)
        {
            // Besides the exact match, the target must also be within EarthworkRule's limit of
            // both the natural and origin heights, so a reachable target can still be rejected.
            level = Mathf.Clamp(desiredBase - origin, -8f, 8f);
            float atBase = origin + level;
            smooth = Mathf.Clamp(target - atBase, -1f, 1f);
            return EarthworkRule.WithinLimit(target, natural) && EarthworkRule.WithinLimit(target, origin) &&
                Mathf.Abs((atBase + smooth) - target) <= 0.001f;
        }

        /// <summary>
        /// Fails without a heightmap or when BaseHeight fails; in that case current stays 0.
        /// Otherwise current is the heightmap height at the nearest vertex.
        /// </summary>
        private static bool ReadGround(Vector2Int k, out float current, out float baseWorld)
        {
            Vector3 wp = new Vector3(k.x, 0f, k.y);
            Heightmap hm = Heightmap.FindHeightmap(wp);
            current = baseWorld = 0f;
            if (hm == null || !BaseHeight(hm, wp, out baseWorld)) return false;
            int x, z;
            hm.WorldToVertex(wp, out x, out z);
            current = hm.GetHeight(x, z);
            return true;
        }

        /// <summary>
        /// Intersects the allowed band for y over every read cell whose ground, base and origin can
        /// be read. It returns false when no cell is loaded, when the band is empty, or when y
        /// already lies inside it.
        /// </summary>
        internal static bool HeightAtLimit(float y, out float adjusted)
        {
            adjusted = y;
            float upper = float.MaxValue, lower = float.MinValue;
            int loaded = 0;
            foreach (Terrain.Cell c in Terrain.Cells)
            {
                if (!c.WasRead) continue;
                Vector2Int k = new Vector2Int(EarthworkRule.Vertex(c.W.x), EarthworkRule.Vertex(c.W.z));
                float current, baseAbsolute, origin;
                if (!ReadGround(k, out current, out baseAbsolute) ||
                    !ReadGroundOrigin(k, current, out origin)) continue;
                loaded++;
                // Only OK cells cap y from above, using the lower of base and origin plus 8. Every
                // loaded cell bounds y from below, using the higher of the two minus 8.
                if (c.Type == Terrain.OK) upper = Mathf.Min(upper, Mathf.Min(baseAbsolute, origin) - c.Base + 8f);
                lower = Mathf.Max(lower, Mathf.Max(baseAbsolute, origin) - c.Base - 8f);
            }
            if (loaded == 0 || lower > upper) return false;
            // Moves y 0.01 inside the limit and then rounds inward to hundredths. Example: an
            // upper limit of 3.456 gives floor(344.6) / 100 = 3.44, and a lower limit of −2.3
            // gives ceil(−229) / 100 = −2.29.
            if (y > upper) adjusted = (float)Math.Floor((upper - 0.01f) * 100f) / 100f;
            else if (y < lower) adjusted = (float)Math.Ceiling((lower + 0.01f) * 100f) / 100f;
            else return false;
            return adjusted != y;
        }
    }
}
