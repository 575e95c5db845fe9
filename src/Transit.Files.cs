/*
 * Plans, checks and writes ground changes for a moved build, and keeps the per-world files that
 * track each move. The ground routines hand a stepwise worker to BuildWork.Finish and take its
 * result from a callback. ApplyGround checks the plan first, writes level and smooth values vertex
 * by vertex, and puts back every written value if a step fails. Each move is a .blueprint file
 * whose sibling files share its base name; its state file holds the token and phase that
 * Enumerate, FallsOnOriginal and Split read. Pieces carrying a move mark are hidden or guarded
 * under that token by Sweep and Vanish, and released by GoBack or Forget.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Groups = System.Collections.Generic.List<System.Collections.Generic.List<UnityEngine.Vector2Int>>;

namespace Architect
{
    internal static partial class Transit
    {
        /// <summary>
        /// Keeps the anchor height inside the band where, for every saved point, anchor height plus
        /// saved height lies within 8 of both the current and the origin ground. When the height is
        /// already inside, or no band exists, adjusted stays equal to anchor.y. Returns true only
        /// when the height had to be moved.
        /// </summary>
        internal static bool HeightAtSavedLimit(string file, Vector3 anchor, float rotation,
            out float adjusted)
        {
            float p = anchor.y;
            adjusted = p;

            // low starts at MaxValue and high at MinValue so the first usable point sets both.
            float low = float.MaxValue, high = float.MinValue;
            int count = 0;

            Quaternion turn = Quaternion.Euler(0f, rotation, 0f);
            try
            {
                foreach (string l in File.ReadAllLines(TerrainFile(file)))
                {
                    string[] d = l.Split('|');
                    // A line has either three fields "x|z|height" or a leading "h" field before
                    // them; lines of any other shape are skipped.
                    int off = d.Length == 3 ? 0 : 1;
                    if (d.Length < off + 3 || (off == 1 && d[0] != "h"))
                    {
                        continue;
                    }

                    // The saved offset is turned by the rotation about the anchor and snapped to a
                    // ground vertex before it is looked up.
                    Vector3 w = anchor + turn * new Vector3(
                        float.Parse(d[off], C), 0f,
                        float.Parse(d[off + 1], C));
                    Vector2Int key = new Vector2Int(EarthworkRule.Vertex(w.x), EarthworkRule.Vertex(w.z));
                    float saved = float.Parse(d[off + 2], C);

                    // Points whose current or origin ground cannot be read add nothing to the
                    // band.
                    if (!ReadGround(key, out float stored, out float current) ||
                        !ReadGroundOrigin(key, stored, out float ground))
                    {
                        continue;
                    }

                    count++;
                    // Example: current 10, origin 12, saved 3 gives low at most 15 and high at
                    // least 1, so the anchor must stay in 1..15.
                    low = Mathf.Min(low, Mathf.Min(current, ground) - saved + 8f);
                    high = Mathf.Max(high, Mathf.Max(current, ground) - saved - 8f);
                }
            }
            catch (Exception ex)
            {
                // Any unreadable file or number ends the check with a warning and leaves the
                // height unchanged.
                Plugin.Log.LogWarning("Saved ground limit: " + ex.Message);
                return false;
            }

            // An empty file, or points whose bands do not overlap (high above low), leave no
            // height that fits.
            if (count == 0 || high > low)
            {
                return false;
            }
            if (p > low)
            {
                // Rounds down to hundredths strictly under low: low 12.345 gives floor(1233.5) /
                // 100 = 12.33.
                adjusted = (float)Math.Floor((low - 0.01f) * 100f) / 100f;
            }
            else if (p < high)
            {
                // Rounds up to hundredths strictly over high: high 3.204 gives ceil(321.4) / 100 =
                // 3.22.
                adjusted = (float)Math.Ceiling((high + 0.01f) * 100f) / 100f;
            }
            return adjusted != p;
        }

        // How much the ground will change, and whether it can be done at all.
        internal static GroundPlan PlanGround(string file, Vector3 anchor, float rotation, bool levelOut)
        {
            // result stays null unless the worker calls back with a plan.
            GroundPlan result = null;
            BuildWork.Finish(PlanGroundInParts(file, anchor, rotation, levelOut, plan => result = plan));
            return result;
        }

        /// <summary>
        /// Same as PlanGround, but with the hoe tool passed through to the stepwise planner.
        /// </summary>
        private static GroundPlan CreateGroundPlan(string file, Vector3 anchor, float rotation,
            bool levelOut, HoeCost.Tool hoeItem)
        {
            GroundPlan result = null;
            BuildWork.Finish(CreateGroundPlanInParts(file, anchor, rotation, levelOut, hoeItem,
                plan => result = plan));
            return result;
        }

        // Turns the planned targets about the anchor by the given rotation.
        internal static void AdjustRotation(Dictionary<Vector2Int, float> targets, Vector3 anchor,
            float rotation, bool register) =>
            BuildWork.Finish(AdjustRotationInParts(targets, anchor, rotation, register));

        // The protected circles around the planned ground; see ProtectedArea.
        private static List<Vector3> PlanAreas(GroundPlan plan)
        {
            // With no targets there is nothing to protect, and Min and Max would throw on an empty
            // key set.
            if (plan.Targets.Count == 0)
            {
                return new List<Vector3>();
            }
            // The centre is the middle of the bounding box of the target vertices, not their
            // average.
            float cx = (plan.Targets.Keys.Min(k => k.x) + plan.Targets.Keys.Max(k => k.x)) * 0.5f;
            float cz = (plan.Targets.Keys.Min(k => k.y) + plan.Targets.Keys.Max(k => k.y)) * 0.5f;
            // The radius is the distance from that centre to the farthest target. Example: x from
            // 0 to 10 and z from 0 to 4 give centre (5, 2) and radius about 5.39.
            float hx = plan.Targets.Keys.Max(k => new Vector2(k.x - cx, k.y - cz).magnitude);
            return ProtectedArea.Areas(new Vector3(cx, 0f, cz), hx);
        }

        private static GroundPlan PlanTargets(Dictionary<Vector2Int, float> targets,
            Dictionary<Vector2Int, float> limits, HoeCost.Tool hoeItem,
            bool savedGround = false)
        {
            // result stays null unless the planner calls back; savedGround defaults to false.
            GroundPlan result = null;
            BuildWork.Finish(PlanTargetsInParts(targets, limits, hoeItem, savedGround,
                plan => result = plan));
            return result;
        }

        private static void Mismatch(Vector2Int k, string why)
        {
            // Keeps only the most recent reason, with the vertex that caused it.
            LastMismatch = why + " at (" + k.x + ", " + k.y + ")";
        }

        // The terrain holds several copies of the ground data; if they
        // disagree, the main one wins.
        private static void CopyDisagrees(Vector2Int k, float copy, float main)
        {
            // Post-increment: only the first three disagreements counted in copyLogs are logged.
            if (copyLogs++ < 3)
            {
                Plugin.Log.LogInfo("Ground: terrain copies disagree at (" + k.x + ", " + k.y + "): "
                    + copy.ToString("F3") + " and " + main.ToString("F3") + "; using the main one");
            }
        }

        // True while the ground under the plan still matches what it was planned against.
        internal static bool CheckGround(GroundPlan plan)
        {
            // Reports false unless the check calls back with true.
            bool result = false;
            BuildWork.Finish(CheckGroundInParts(plan, r => result = r));
            return result;
        }

        // Writes the planned ground into the terrain.
        internal static void ApplyGround(GroundPlan plan)
        {
            Trail.Tag("apply: start");
            // The ground is checked again at apply time, because it can differ from when the plan
            // was made.
            if (!CheckGround(plan))
            {
                throw new InvalidOperationException(
                    "Ground changed, is unavailable, or exceeds the heightmap limits.");
            }

            // saved holds each vertex's old values, in write order, for the rollback below;
            // persist gathers every terrain component touched so each is persisted once.
            List<GroundState> saved = new List<GroundState>();
            HashSet<TerrainComp> persist = new HashSet<TerrainComp>();

            try
            {
                foreach (KeyValuePair<Vector2Int, float> kv in plan.Targets)
                {
                    // Targets the plan leaves unchanged are not written.
                    if (!plan.Changes(kv.Key))
                    {
                        continue;
                    }
                    Vector3 center = new Vector3(kv.Key.x, 0f, kv.Key.y);

                    // One ground point can belong to several terrain components, and each copy is
                    // written.
                    foreach (Vertex v in Vertices(center, false, false))
                    {
                        // The modified flag, level and smoothing arrays are read by reflection
                        // from the terrain component and written in place.
                        bool[] mod = (bool[])fModAlt.GetValue(v.tc);
                        float[] levels = (float[])fLevel.GetValue(v.tc);
                        float[] smooths = (float[])fSmooth.GetValue(v.tc);

                        // Throwing here, before anything is recorded, sends control to the
                        // rollback of every vertex already written.
                        if (!BaseHeight(v.hm, center, out float current) ||
                            !EarthworkRule.WithinLimit(kv.Value, current))
                        {
                            throw new Exception("Natural height unavailable or heightmap limit exceeded.");
                        }

                        // The stored height and smoothing are worked out from the natural height,
                        // the component's origin, the target and the planned base height; if they
                        // cannot be worked out the whole apply is undone.
                        if (!ReadCompOrigin(v, center, out float origin) ||
                            !FinalDeltas(current, origin, kv.Value,
                                plan.BaseAfter[kv.Key], out float storedHeight,
                                out float storedSmooth))
                        {
                            throw new InvalidOperationException(
                                "The ground deltas cannot be saved safely.");
                        }

                        // The old values are recorded before the arrays change, so the rollback
                        // restores exactly what was there.
                        GroundState state = new GroundState();
                        state.V = v;
                        state.Mod = mod[v.i];
                        state.Level = levels[v.i];
                        state.Smooth = smooths[v.i];
                        saved.Add(state);

                        levels[v.i] = storedHeight;
                        smooths[v.i] = storedSmooth;
                        mod[v.i] = true;
                        persist.Add(v.tc);
                    }
                }

                // Persisting happens only after every vertex is written, so a failure part way
                // leaves nothing half-saved.
                Persist(persist);
            }
            catch (Exception ex)
            {
                // Puts back the recorded values, then persists them so the restored ground is what
                // gets saved.
                foreach (GroundState state in saved)
                {
                    ((bool[])fModAlt.GetValue(state.V.tc))[state.V.i] = state.Mod;
                    ((float[])fLevel.GetValue(state.V.tc))[state.V.i] = state.Level;
                    ((float[])fSmooth.GetValue(state.V.tc))[state.V.i] = state.Smooth;
                }

                try
                {
                    Persist(persist);
                }
                catch (Exception restoreEx)
                {
                    // When the restore cannot be persisted either, both failures are reported
                    // together.
                    throw new AggregateException(
                        "Failed to save and to persist the ground restoration.",
                        ex, restoreEx);
                }
                // After a successful restore the original failure is rethrown unchanged.
                throw;
            }

            // The grass sits on the ground it was planted on, so ask the game
            // to grow fresh grass across the whole area.
            try
            {
                // The grass refresh runs only after the ground is persisted; its failure is only
                // logged and does not undo the ground.
                if (ClutterSystem.instance != null && plan.Targets.Count > 0)
                {
                    // Here the centre is the average of the targets, and the radius reaches the
                    // farthest target plus 2.
                    float cx = (float)plan.Targets.Keys.Average(k => k.x);
                    float cz = (float)plan.Targets.Keys.Average(k => k.y);
                    float r = plan.Targets.Keys.Max(k =>
                        new Vector2(k.x - cx, k.y - cz).magnitude);
                    ClutterSystem.instance.ResetGrass(new Vector3(cx, 0f, cz), r + 2f);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Ground prepared, but the grass could not be updated: " + ex.Message);
            }
        }

        /// <summary>
        /// The "R" round-trip format writes a float so that parsing it back gives the same value.
        /// </summary>
        private static string F(float f) => f.ToString("R", C);

        internal static string Folder
        {
            get
            {
                // Each world keeps its own folder of moves under the shared state folder.
                return Path.Combine(Path.Combine(BlueprintData.StateFolder, "transito"), Net.WorldId());
            }
        }

        internal static bool Eh(string file)
        {
            // True for any path under the moves folder of any world, compared without regard to
            // case.
            return !string.IsNullOrEmpty(file) && file.StartsWith(Path.Combine(
                BlueprintData.StateFolder, "transito"), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The data and state files sit beside the blueprint, with the same name and another
        /// extension.
        /// </summary>
        private static string Data(string file) => Path.ChangeExtension(file, ".dados");
        private static string StateFile(string file) => Path.ChangeExtension(file, ".estado");

        // Set once the original pieces are taken.
        private static string TakenFile(string file) => Path.ChangeExtension(file, ".tirada");
        /// <summary>
        /// Only the taken file's presence counts; its contents are not read here.
        /// </summary>
        internal static bool OriginalTaken(string file) => File.Exists(TakenFile(file));

        internal static bool FallsOnOriginal(string file, IEnumerable<Vector3> points)
        {
            // A missing or unreadable state file counts as not falling on the original.
            State e = File.Exists(StateFile(file)) ? ReadState(StateFile(file)) : null;
            // Only a move in the "guardada" phase has an original area to fall on.
            if (e == null || e.Phase != "guardada" || points == null)
            {
                return false;
            }
            SelectionShape shape = e.Shape;
            // Only x and z are tested against the shape; height is ignored.
            return points.Any(p => shape.Contains(p.x, p.z));
        }

        private static void MarkTaken(string file)
        {
            try
            {
                // The file holds the local time it was made; a failure to write it is only logged.
                File.WriteAllText(TakenFile(file), DateTime.Now.ToString("o", C));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Transit: {e.Message}");
            }
        }
        private static string PlacesFile(string file) => Path.ChangeExtension(file, ".lugares");

        internal static List<string> Enumerate()
        {
            try
            {
                // Without a loaded world the folder cannot be named, so nothing is listed.
                if (ZNet.World == null || !Directory.Exists(Folder))
                {
                    return new List<string>();
                }
                // A blueprint is listed only if its data file exists and its state is readable and
                // in the "guardada" or "montando" phase, sorted by path.
                return Directory.GetFiles(Folder, "*.blueprint")
                    .Where(a => File.Exists(Data(a)))
                    .Where(a =>
                    {
                        // A blueprint with no state file is dropped, with a warning logged by
                        // ReadState.
                        State e = ReadState(StateFile(a));
                        return e != null && (e.Phase == "guardada" || e.Phase == "montando");
                    })
                    .OrderBy(a => a)
                    .ToList();
            }
            catch (Exception e)
            {
                // Any folder error yields an empty list instead of throwing.
                Plugin.Log.LogWarning($"Transit: {e.Message}");
                return new List<string>();
            }
        }

        // Whoever cancels from the bench while one of these is open cancels it
        // the same way.
        internal static void CancelFromBench(Piece p)
        {
            // A null piece cancels whatever choice is open; a real piece cancels only the bench
            // the choice was opened from.
            if (p != null && p != choiceBench)
            {
                return;
            }
            // Raising choiceVersion makes it differ from the version given to any name request
            // already opened in Kickoff.
            choiceVersion++;
            choosingReset = false;
            Ring.Hide();
            // The text input is closed only while a bench choice is open, so input opened for
            // anything else stays up.
            if (choiceBench != null && TextInput.instance != null && TextInput.IsVisible())
            {
                TextInput.instance.Hide();
            }
            choiceBench = null;
        }

        /// <summary>
        /// Gives the reset centre X, Z and the reset radius, not the Radius field, of a move's
        /// state; all three are zero when it returns false.
        /// </summary>
        internal static bool Origin(string file, out float x, out float z, out float radius)
        {
            x = z = radius = 0f;
            State e = File.Exists(StateFile(file)) ? ReadState(StateFile(file)) : null;
            if (e == null)
            {
                return false;
            }
            x = e.X;
            z = e.Z;
            radius = e.ResetRadius;
            return true;
        }

        private static Dictionary<int, Datum> ReadData(string file)
        {
            Dictionary<int, Datum> result = new Dictionary<int, Datum>();
            if (!File.Exists(Data(file)))
            {
                return result;
            }
            // Each line is "index|zdo|inventory"; further fields are ignored, lines with a
            // non-numeric index are skipped, and a repeated index keeps the last line.
            foreach (string line in File.ReadAllLines(Data(file)))
            {
                string[] f = line.Split('|');
                if (f.Length >= 3 && int.TryParse(f[0], out int i))
                {
                    result[i] = new Datum { zdo = f[1], inv = f[2] };
                }
            }
            return result;
        }

        private static State ReadState(string fileState)
        {
            try
            {
                string[] state = File.ReadAllLines(fileState);
                // Layout: "v1", then the token, then the phase, then one line of values split by
                // "|". Any other first line or fewer than four lines reads as no state.
                if (state.Length < 4 || state[0] != "v1")
                {
                    return null;
                }
                // Eight values are needed; fewer throw on indexing and fall to the catch, which
                // returns null.
                string[] d = state[3].Split('|');
                State e = new State
                {
                    File = Path.ChangeExtension(fileState, ".blueprint"),
                    Token = state[1],
                    Phase = state[2],
                    X = float.Parse(d[0], C),
                    Z = float.Parse(d[1], C),
                    Lx = float.Parse(d[2], C),
                    Lz = float.Parse(d[3], C),
                    Pieces = int.Parse(d[4], C),
                    Ret = d[5] == "1",
                    Radius = float.Parse(d[6], C),
                    Angle = float.Parse(d[7], C),
                    ResetX = d.Length > 10 ? float.Parse(d[8], C) : 0f,
                    ResetZ = d.Length > 10 ? float.Parse(d[9], C) : 0f,
                    ResetRadius = d.Length > 10 ? float.Parse(d[10], C) : 0f
                };
                return e;
            }
            catch (Exception e)
            {
                // Every read failure is logged with the file path and returns null, so callers
                // treat the move as having no state.
                Plugin.Log.LogWarning($"Transit: {fileState}: {e.Message}");
                return null;
            }
        }

        private static void SaveState(State e)
        {
            // Always writes all eleven fields, so a saved state reads back with its reset values.
            SaveAtomic(StateFile(e.File), new[]
            {
                "v1",
                e.Token,
                e.Phase,
                string.Join("|", new[]
                {
                    F(e.X), F(e.Z), F(e.Lx), F(e.Lz), e.Pieces.ToString(C),
                    e.Ret ? "1" : "0", F(e.Radius), F(e.Angle), F(e.ResetX), F(e.ResetZ),
                    F(e.ResetRadius)
                })
            });
        }

        private static List<State> States()
        {
            List<State> l = new List<State>();
            try
            {
                // States that cannot be read are left out; their warnings come from ReadState.
                if (ZNet.World != null && Directory.Exists(Folder))
                {
                    foreach (string a in Directory.GetFiles(Folder, "*.estado"))
                    {
                        State e = ReadState(a);
                        if (e != null)
                        {
                            l.Add(e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Transit: {e.Message}");
            }
            return l;
        }

        private static void SaveAtomic(string file, IEnumerable<string> lines)
        {
            string[] a = lines.ToArray();
            // Every line ends in a newline; no lines give an empty file.
            string text = a.Length == 0 ? "" : string.Join(Environment.NewLine, a) + Environment.NewLine;
            string bak = file + ".bak";
            // An old backup is removed only when the main file also exists, so a backup with no
            // main file beside it is kept.
            if (File.Exists(file) && File.Exists(bak))
            {
                File.Delete(bak);
            }
            FileActionsRule.Save(file, text, bak);
        }

        private static void Archive(string a)
        {
            try
            {
                if (File.Exists(a))
                {
                    // The finished file is renamed with a local timestamp to the second; a missing
                    // file does nothing, and a rename that fails is only logged.
                    File.Move(a, a + ".concluida-" + DateTime.Now.ToString("yyyyMMddHHmmss", C));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Transit: {e.Message}");
            }
        }

        private static byte[] Bytes(Inventory iv)
        {
            // Serializes the inventory into a fresh package and returns its bytes.
            ZPackage p = new ZPackage();
            iv.Save(p);
            return p.GetArray();
        }

        /// <summary>
        /// A null ZDO or a ZDO with no mark both give "".
        /// </summary>
        internal static string MarkOf(ZDO z) => z == null ? "" : z.GetString(Tag, "");

        internal static bool Protected(GameObject go) =>
            go != null && guarded.Count > 0 && guarded.Contains(go);

        /// <summary>
        /// Records the object under its move token and guards it. Only objects with a Container
        /// anywhere below them are deactivated; other marked pieces stay visible but guarded.
        /// </summary>
        internal static void Vanish(GameObject go, string token)
        {
            if (go == null || string.IsNullOrEmpty(token))
            {
                return;
            }
            if (!vanished.TryGetValue(token, out HashSet<GameObject> rec))
            {
                // The set for a token is made on first use.
                vanished[token] = rec = new HashSet<GameObject>();
            }
            rec.Add(go);
            guarded.Add(go);
            if (go.activeSelf && go.GetComponentInChildren<Container>(true) != null)
            {
                go.SetActive(false);
            }
        }

        /// <summary>
        /// Reactivates and unguards every recorded object that still exists, then drops the token's
        /// record.
        /// </summary>
        private static void GoBack(string token)
        {
            if (!vanished.TryGetValue(token, out HashSet<GameObject> rec))
            {
                return;
            }
            foreach (GameObject go in rec)
            {
                if (go == null)
                {
                    continue;
                }
                guarded.Remove(go);
                if (!go.activeSelf)
                {
                    go.SetActive(true);
                }
            }
            vanished.Remove(token);
        }

        /// <summary>
        /// Unlike GoBack, only unguards and drops the record; objects stay as they are.
        /// </summary>
        private static void Forget(string token)
        {
            if (vanished.TryGetValue(token, out HashSet<GameObject> rec))
            {
                foreach (GameObject go in rec)
                {
                    guarded.Remove(go);
                }
            }
            vanished.Remove(token);
        }

        private static List<GameObject> LoadedAll(string token)
        {
            if (!vanished.TryGetValue(token, out HashSet<GameObject> rec))
            {
                return new List<GameObject>();
            }
            // Destroyed objects are pruned from the record before a copy is returned.
            rec.RemoveWhere(g => g == null);
            return rec.ToList();
        }

        private static void Sweep()
        {
            // Throttled to at most one pass per second of unscaled time.
            if (Time.unscaledTime < sweep)
            {
                return;
            }
            sweep = Time.unscaledTime + 1f;
            // Reads Piece's static s_allPieces list by reflection; if it is not a List<Piece>, the
            // pass is skipped.
            object list = AccessTools.Field(typeof(Piece), "s_allPieces").GetValue(null);
            if (!(list is List<Piece> all))
            {
                return;
            }
            // Walks a copy of the list while marked pieces are handed to Vanish.
            foreach (Piece p in all.ToList())
            {
                // Inactive or already guarded pieces are not looked at again.
                if (p == null || !p.gameObject.activeSelf || guarded.Contains(p.gameObject))
                {
                    continue;
                }
                ZNetView view = p.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                // Any active piece still carrying a move mark is hidden or guarded under that
                // mark.
                string token = MarkOf(view.GetZDO());
                if (token != "")
                {
                    Vanish(p.gameObject, token);
                }
            }
        }

        private static bool Inside(Piece p, SelectionShape shape)
        {
            // Only player-placed pieces count, not those under a Rigidbody, not ships or carts,
            // and only if their x and z fall in the shape.
            return p != null && p.IsPlacedByPlayer()
                && p.GetComponentInParent<Rigidbody>() == null
                && p.GetComponent<Ship>() == null
                && p.GetComponent<Vagon>() == null
                && shape.Contains(p.transform.position.x, p.transform.position.z);
        }

        private static bool Can(Piece p)
        {
            // A piece may go along only if it is not the build bench, can be removed, passes
            // Owner.Remove and has a valid network view.
            if (BuildBench.Eh(p) || !p.m_canBeRemoved || !Owner.Remove(p))
            {
                return false;
            }
            ZNetView z = p.GetComponent<ZNetView>();
            return z != null && z.IsValid();
        }

        private static bool Split(Vector3 c, SelectionShape shape,
            out List<Piece> pieces, out List<Piece> stuck)
        {
            List<Piece> all = new List<Piece>();
            // The y is zeroed and the radius is unlimited, so every piece the call can find is
            // gathered, and the shape filters them later.
            Piece.GetAllPiecesInRadius(new Vector3(c.x, 0f, c.z), float.MaxValue, all);

            // Hidden pieces whose mark no saved move owns any longer are taken
            // in as ordinary pieces.
            HashSet<string> live = new HashSet<string>(
                States().Select(e => e.Token));
            // Guarded objects inside the shape are added only when they have a valid view and a
            // mark that no current state file carries.
            int recovered = 0;
            foreach (GameObject go in guarded.ToList())
            {
                if (go == null || !shape.Contains(go.transform.position.x, go.transform.position.z))
                {
                    continue;
                }
                Piece piece = go.GetComponent<Piece>();
                ZNetView view = go.GetComponent<ZNetView>();
                if (piece == null || view == null || !view.IsValid() || all.Contains(piece))
                {
                    continue;
                }
                string token = MarkOf(view.GetZDO());
                if (token == "" || live.Contains(token))
                {
                    continue;
                }
                all.Add(piece);
                recovered++;
            }
            if (recovered > 0)
            {
                Plugin.Log.LogInfo("Move build: " + recovered + " piece(s) with an old move mark become normal pieces");
            }

            // Owner.Remove in Can runs with this area set; finally clears it again even if
            // filtering throws.
            Owner.UseArea(shape);
            List<Piece> chosen;
            try
            {
                // Build benches and material piles are left out entirely, so they are neither
                // moved nor counted as stuck.
                chosen = all.Where(p => Inside(p, shape) && !BuildBench.Eh(p) && !MaterialPiles.IsPile(p)).ToList();
                pieces = chosen.Where(Can).ToList();
                stuck = chosen.Where(p => !Can(p)).ToList();
            }
            finally
            {
                Owner.UseArea(null);
            }
            // True when every chosen piece can go along.
            return stuck.Count == 0;
        }

        internal static void Store(SelectionShape shape)
        {
            if (!BuildBench.Available())
            {
                return;
            }

            // The bench is recorded before any check, so a cancel from that bench can reach this
            // choice.
            choiceBench = BuildBench.Active;
            Vector3 c = new Vector3(shape.x, 0f, shape.z);

            // A move waits while any other build operation is running.
            if (IsBusy || Build.Busy || Dismantle.Busy || BuildUpgrade.Busy
                || PendingComfort.Busy)
            {
                Plugin.Avisar("Waiting for the current operation.");
                return;
            }
            // Without the release and both the assemble and dismantle rights, the rights are asked
            // for again and nothing starts.
            if (!Net.Released() || !Net.Assemble || !Net.Dismantle)
            {
                Plugin.Avisar("You can't do that");
                Net.Ask();
                return;
            }

            // If the recalled blueprint already has a state, the choice offered is to cancel that
            // move, not to start one.
            State thisOne = States().FirstOrDefault(e => e.File == RecalledFile);
            if (thisOne != null)
            {
                VanillaConfirmation.Open("Cancel moving the build?",
                    () => GiveUp(thisOne), VAbort);
                return;
            }

            List<Piece> pieces, stuck;
            bool had = Split(c, shape, out pieces, out stuck);

            if (pieces.Count == 0)
            {
                Plugin.Avisar("None of your pieces are inside the area.");
                return;
            }
            // Selections of more than 20000 movable pieces are refused.
            if (pieces.Count > 20000)
            {
                Plugin.Avisar("Reduce the selection area.");
                return;
            }
            if (!had)
            {
                // The log groups the stuck pieces by BuildSalvage.Key with a count for each.
                Plugin.Log.LogInfo(
                    "Move build: pieces that cannot go along: " +
                    string.Join(", ", stuck.GroupBy(BuildSalvage.Key).Select(g => $"{g.Key} x{g.Count()}")
                        .ToArray()));
                Plugin.Avisar("The area has " + stuck.Count
                    + " piece(s) that cannot go along (from another player or the construction bench). Adjust the area.");
                return;
            }

            // The move only goes ahead after the player confirms.
            VanillaConfirmation.Open("Move the build?", () => Ask(c, shape), VAbort);
        }

        private static void Kickoff(Vector3 c, SelectionShape shape, float rx, float rz, float radius)
        {
            // The reset centre and radius are kept in fields so the later steps can read them.
            resetX = rx;
            resetZ = rz;
            resetRadius = radius;
            // Without a text input the move starts at once, with no name.
            if (TextInput.instance == null)
            {
                moveName = null;
                Start(c, shape);
                return;
            }
            // The request carries the position, shape, bench and current choice version; names are
            // limited to 80 characters.
            TextInput.instance.RequestText(
                new ChangeName { c = c, shape = shape, workbench = choiceBench, version = choiceVersion },
                Text.T("Blueprint name"), 80);
        }

        private static void Start(Vector3 c, SelectionShape shape)
        {
            // IsBusy is set before the coroutine starts, so Store refuses a second move while this
            // one runs.
            IsBusy = true;
            Plugin.Instancia.StartCoroutine(IsProtected(Storing(c, shape)));
        }
    }
}
