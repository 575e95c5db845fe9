/*
 * Keeps lists of blueprint pieces that could not all be placed, on disk and in memory, and later
 * finishes them from nearby chests. SaveInParts turns the parts into a Record with three item
 * groups (structure, done, pending) and writes it as a versioned text file per world. Read loads
 * the current world's files into the shared records list, and Forget, ForgetNearby, Erase and
 * Conclude remove lists from it. Lookups near a bench or player go through Nearest, which depends
 * on a per-record grid Index built by CaptureIndex and on a 5 s answer cache in exists. Furnishing
 * validates the list, plans against chest stock, gets Gate approval, withdraws materials, places
 * pieces and returns what was not used, while OnGUI periodically runs AssembleInParts and draws
 * its published shortages.
 */
namespace Architect;

using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

// Pending-items: unfinished lists saved when the limit on piece count was exceeded.
// A .txt list is saved with its origin and the items that failed; the bench shows a button to finish them.
internal static class PendingComfort
{
    /// <summary>
    /// Start of every list file name; Read finds a world's files by this prefix followed by the
    /// world id.
    /// </summary>
    private const string Prefix = "pendentes-";
    /// <summary>
    /// Greatest horizontal distance, in metres, from a list's edge (center distance minus radius)
    /// at which a bench or player still counts as near that list.
    /// </summary>
    private const float Near = 60f;
    /// <summary>
    /// Rotation tolerance in degrees, compared with Quaternion.Angle by both exact-placement
    /// searches.
    /// </summary>
    private const float Slack = .75f;

    /// <summary>
    /// Lists loaded for the current world: Read fills it, Erase removes from it, and SaveInParts
    /// adds a new record only after attempting to write its file.
    /// </summary>
    private static readonly List<Record> records = [];
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;
    /// <summary>
    /// Per-list cache for BuildExists: the pair's key is the time of the check and its value the
    /// answer; CaptureIndex and Erase drop entries so the answer is recomputed.
    /// </summary>
    private static readonly Dictionary<Record, KeyValuePair<float, bool>> exists = new();
    /// <summary>
    /// World id whose files are loaded; a different id clears records. nextRead holds the earliest
    /// time for the next unforced Read.
    /// </summary>
    private static string worldRead;
    private static float nextRead;
    internal static bool Busy => working;
    /// <summary>
    /// True from StartFurniture until IsProtected ends; it blocks a new furnishing and the panel's
    /// recalculation.
    /// </summary>
    private static bool working;
    /// <summary>
    /// Progress counters shown by Progress; they are reset to zero whenever a furnishing ends.
    /// </summary>
    private static int doneItems;
    private static int total;
    /// <summary>
    /// Position of the bench that last started a furnishing; ChestsInParts treats Vector3.zero as
    /// no bench and then falls back to the active bench.
    /// </summary>
    private static Vector3 benchChests;

    // Material panel state.
    private static Record shown;
    /// <summary>
    /// Blueprint name and frame number of the last panel draw, read by VisibleBlueprint.
    /// </summary>
    private static string drawnBlueprint;
    /// <summary>
    /// Prevents a second BuildPrepareList while one runs; read holds the start time of the last
    /// one, and its initial -100 lets the first OnGUI call calculate at once.
    /// </summary>
    private static bool assemblingList;
    private static float read = -100f;
    private static int drawnFrame = -1;
    /// <summary>
    /// Published results of AssembleInParts, replaced only when a calculation finishes, so the
    /// panel never draws a half-built result.
    /// </summary>
    private static readonly List<KeyValuePair<string, int>> requests = new();
    private static readonly Dictionary<string, int> tem = new();
    private static readonly Dictionary<string, bool> stations = new();
    private static readonly Dictionary<string, int> noDiscount = new();
    private static readonly List<KeyValuePair<string, int>> noStructure = new();
    private static readonly List<KeyValuePair<string, int>> missingFurniture = new();
    private static List<BuildStations.Requirement> structureStations = new();
    private static List<BuildStations.Requirement> furnitureStations = new();

    // Cancellation by destroying the bench: only if this list's furnishing runs in it.
    private static Piece benchOperation;
    /// <summary>
    /// Set by CancelFromBench and checked between placements; StartFurniture clears it and records
    /// in benchOperation the bench that may set it.
    /// </summary>
    private static bool cancel;
    internal static void CancelFromBench(Piece workbench)
    { if (benchOperation == workbench) cancel = true; }

    /// <summary>
    /// One piece of a list: prefab name plus saved position and rotation.
    /// </summary>
    private sealed class Item
    {
        internal string Name;
        internal Vector3 Pos;
        internal Quaternion Rot;
        internal float TryAt;
    }

    /// <summary>
    /// In-memory form of one list file. Capture counts index captures so that a stale capture can
    /// tell it was overtaken, and Capturing marks one in progress. Scene is the last published
    /// Index, SceneAt its time and SearchRadius the sphere it covered. CheckedAt throttles
    /// RestockInParts.
    /// </summary>
    private sealed class Record
    {
        internal string File;
        internal string BlueprintData;
        internal string Signature;
        internal Vector3 Center;
        internal float Radius;
        internal float Sweep;
        internal int Capture;
        internal bool Capturing;
        internal Index Scene;
        internal float SearchRadius;
        internal readonly List<Item> Structure = new();
        internal readonly List<Item> PendingItems = new();
        internal readonly List<Item> DoneItems = new();
        internal float SceneAt = -1000f;
        internal float CheckedAt = -1000f;
    }

    // A creator saved for the piece takes precedence; the captured scene index is used when there is one.
    private static bool Checked(Item i, long creator, Record r)
    {
        // A result of 0 means no saved creator, so the caller's creator (0 meaning anyone) stays
        // in effect.
        var saved = Owner.CreatorOf(i.Name, i.Pos);
        if (saved != 0) creator = saved;
        // Without a captured index the check falls back to a physics search of the world.
        return r.Scene == null
            ? InPlace(i, creator)
            : r.Scene.InPlace(i, creator);
    }

    /// <summary>
    /// The round-trip format with the invariant culture lets L parse back exactly the same float,
    /// whatever decimal separator the system uses.
    /// </summary>
    private static string F(float v) => v.ToString("R", C);
    private static float L(string s) => float.Parse(s, C);

    // Saves the leftovers of a list when the limit on piece count was exceeded.
    internal static void Save(string blueprintData, Vector3 center, float radius,
        IEnumerable<BlueprintPart> structure, IEnumerable<BlueprintPart> pendingItems,
        IEnumerable<BlueprintPart> doneItems = null) => BuildWork.Finish(SaveInParts(blueprintData,
        center, radius, structure, pendingItems, doneItems));

    /// <summary>
    /// Copies the three part sequences into a new Record and writes its file before adding it to
    /// records. doneItems may be null. Nothing is saved when no pending parts remain, although any
    /// overlapping list has already been forgotten by then.
    /// </summary>
    internal static System.Collections.IEnumerator SaveInParts(string blueprintData,
        Vector3 center, float radius, IEnumerable<BlueprintPart> structure,
        IEnumerable<BlueprintPart> pendingItems, IEnumerable<BlueprintPart> doneItems = null)
    {
        // A new snapshot of the same place replaces the previous list instead of coexisting with it.
        Forget(center, radius);
        var r = new Record { BlueprintData = blueprintData, Center = center, Radius = radius };
        foreach (var pc in structure)
        {
            // Yields whenever Budget.Finished reports true, which spreads long lists over several
            // steps.
            if (Budget.Finished()) yield return null;
            r.Structure.Add(new Item { Name = pc.Name, Pos = pc.Pos, Rot = pc.Rot });
        }

        if (doneItems != null) foreach (var pc in doneItems)
        {
            if (Budget.Finished()) yield return null;
            r.DoneItems.Add(new Item { Name = pc.Name, Pos = pc.Pos, Rot = pc.Rot });
        }

        foreach (var pc in pendingItems)
        {
            if (Budget.Finished()) yield return null;
            r.PendingItems.Add(new Item { Name = pc.Name, Pos = pc.Pos, Rot = pc.Rot });
        }

        // A list with nothing pending is not written and no record is kept.
        if (r.PendingItems.Count == 0) yield break;
        // A fresh GUID gives each save its own file name, so two lists of the same world never
        // collide.
        r.File = Path.Combine(BlueprintData.StateFolder, Prefix + Net.WorldId() + "-" +
            System.Guid.NewGuid().ToString("N") + ".txt");
        yield return StoreInParts(r);
        records.Add(r);
    }

    /// <summary>
    /// Forces a reload so that lists saved but not yet read are checked too. Two lists overlap when
    /// the horizontal distance between their centers is below the larger radius: centers 20 m apart
    /// with radii 10 and 25 overlap, since 20 &lt; 25.
    /// </summary>
    internal static void Forget(Vector3 center, float radius)
    {
        Read(true);
        // Iterates over a copy because Erase removes from records.
        foreach (var r in new List<Record>(records))
        {
            var d = r.Center - center; d.y = 0f;
            if (d.magnitude < Mathf.Max(radius, r.Radius)) Erase(r);
        }
    }

    // Forgets everything within the area (the bench was destroyed).
    internal static void ForgetNearby(Vector3 pos)
    {
        foreach (var r in new List<Record>(records))
        {
            var d = r.Center - pos; d.y = 0f;
            // Reach is the list's own radius plus Plugin.RaioBau.Value, and the boundary itself
            // counts (<=).
            if (d.magnitude <= r.Radius + Plugin.RaioBau.Value)
            {
                Plugin.Log.LogInfo($"Pending: list of {r.BlueprintData} closed with the bench");
                Erase(r);
            }
        }
    }

    /// <summary>
    /// Removes the list from memory, from the cache and from the panel, then deletes its file. A
    /// failed delete is only logged, and the scheduled containers are still collected.
    /// </summary>
    private static void Erase(Record r)
    {
        records.Remove(r);
        exists.Remove(r);
        if (shown == r) shown = null;
        try { if (File.Exists(r.File)) File.Delete(r.File); }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Pending: {e.Message}"); }
        CollectFromSchedule(r);
    }

    // The list is gone, excluded or completed: containers scheduled for it leave the bench schedule with it.
    private static void CollectFromSchedule(Record r)
    {
        // Only schedule entries whose Situacao is feita or montada and whose point lies within 5
        // cm of the list's center, measured horizontally, go to RotinaObra.RecolherSobra.
        foreach (var t in AgendaObra.Ler())
            if (t.Situacao == "feita" || t.Situacao == "montada")
            {
                var d = t.Ponto - r.Center; d.y = 0f;
                if (new Vector2(d.x, d.z).sqrMagnitude < .05f * .05f)
                    RotinaObra.RecolherSobra(t);
            }
    }

    /// <summary>
    /// One item line has nine |-separated fields: type letter, name, three position values and four
    /// rotation values, the exact count Read requires.
    /// </summary>
    private static string Line(string type, Item i) => string.Join("|", new[]
    {
        type, i.Name, F(i.Pos.x), F(i.Pos.y), F(i.Pos.z),
        F(i.Rot.x), F(i.Rot.y), F(i.Rot.z), F(i.Rot.w)
    });

    /// <summary>
    /// Synchronous form that hands the stepwise writer to BuildWork.Finish.
    /// </summary>
    private static void Persist(Record r) => BuildWork.Finish(StoreInParts(r));

    // Stores one item at a time and leaves only a complete file in the final name.
    private static System.Collections.IEnumerator StoreInParts(Record r)
    {
        // The four-line header is version tag, world id, blueprint name and center|radius. Read
        // rejects a file whose first two lines differ from v1 and the current world.
        var lines = new List<string> { "v1", Net.WorldId(), r.BlueprintData,
            string.Join("|", F(r.Center.x), F(r.Center.y), F(r.Center.z), F(r.Radius)) };
        // Groups are written as E (structure), F (done) and P (pending); Read sorts each line by
        // its letter, not by where it appears.
        foreach (var i in r.Structure) { if (Budget.Finished()) yield return null; lines.Add(Line("E", i)); }
        foreach (var i in r.DoneItems) { if (Budget.Finished()) yield return null; lines.Add(Line("F", i)); }
        foreach (var i in r.PendingItems) { if (Budget.Finished()) yield return null; lines.Add(Line("P", i)); }

        try
        {
            Directory.CreateDirectory(BlueprintData.StateFolder);
            // The complete text is written under a .tmp name before it replaces the final file, so
            // an interrupted write never leaves a truncated .txt for Read. Any IO error is only
            // logged, and the record stays in memory unsaved.
            var temporary = r.File + ".tmp";
            File.WriteAllLines(temporary, lines.ToArray());
            if (File.Exists(r.File)) File.Delete(r.File);
            File.Move(temporary, r.File);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Pending: {e.Message}"); }
    }

    /// <summary>
    /// Rescans the state folder at most every 15 s unless now is true. Files already held in
    /// records are skipped, so a list changed in memory is not overwritten by its own file. Any
    /// change of world, including leaving one (world null), first clears every loaded list.
    /// </summary>
    private static void Read(bool now)
    {
        // Net.WorldId is consulted only while a world is loaded.
        var world = ZNet.World == null ? null : Net.WorldId();
        if (!now && world == worldRead && Time.unscaledTime < nextRead) return;
        nextRead = Time.unscaledTime + 15f;
        if (world != worldRead) { records.Clear(); exists.Clear(); worldRead = world; }
        if (world == null || !Directory.Exists(BlueprintData.StateFolder)) return;
        var known = new HashSet<string>();
        foreach (var r in records) known.Add(r.File);
        foreach (var file in Directory.GetFiles(BlueprintData.StateFolder, Prefix + world + "-*.txt"))
        {
            if (known.Contains(file)) continue;
            try
            {
                var lines = File.ReadAllLines(file);
                // v1, world id, name, origin, then one item per line: structure, already furnished, or pending.
                if (lines.Length < 4 || lines[0] != "v1" || lines[1] != world) continue;
                // A malformed header makes L or the indexing throw, and the whole file is then
                // skipped with a warning.
                var header = lines[3].Split('|');
                var rec = new Record
                {
                    File = file, BlueprintData = lines[2],
                    Center = new Vector3(L(header[0]), L(header[1]), L(header[2])), Radius = L(header[3])
                };
                for (int i = 4; i < lines.Length; i++)
                {
                    var f = lines[i].Split('|');
                    // Lines without exactly nine fields are ignored one at a time.
                    if (f.Length != 9) continue;
                    // Type E goes to structure and F to done; any other letter goes to pending.
                    var it = new Item
                    {
                        Name = f[1], Pos = new Vector3(L(f[2]), L(f[3]), L(f[4])),
                        Rot = new Quaternion(L(f[5]), L(f[6]), L(f[7]), L(f[8]))
                    };
                    (f[0] == "E" ? rec.Structure : f[0] == "F" ? rec.DoneItems : rec.PendingItems).Add(it);
                }
                // A list with all items already placed is of no use.
                if (rec.PendingItems.Count > 0) records.Add(rec);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Pending: {file}: {e.Message}"); }
        }
    }

    /// <summary>
    /// Returns the Piece of the registered prefab with this name, or null when the scene is not
    /// loaded, the name is unknown or the prefab has no Piece.
    /// </summary>
    private static Piece Model(string name)
    {
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        return prefab != null ? prefab.GetComponent<Piece>() : null;
    }

    // Exact world search: same prefab within 4 cm, rotation within Slack and, when given, the same creator.
    private static bool InPlace(Item i, long creator = 0)
    {
        // Candidates come from an 8 cm sphere, then a stricter 4 cm distance applies; creator 0
        // skips the creator test.
        var found = new List<Piece>();
        Piece.GetAllPiecesInRadius(i.Pos, 0.08f, found);
        foreach (var p in found)
        {
            // A piece counts only if it passes every test: creator, prefab name, distance and
            // angle.
            if (p == null || creator != 0 && p.GetCreator() != creator) continue;
            if (Utils.GetPrefabName(p.gameObject) != i.Name) continue;
            if (Vector3.Distance(p.transform.position, i.Pos) > 0.04f) continue;
            if (Quaternion.Angle(p.transform.rotation, i.Rot) > Slack) continue;
            return true;
        }
        return false;
    }

    // Nearest list within reach whose structure is still standing.
    private static Record Nearest(Vector3 pos)
    {
        // Lists are ranked by distance to their edge, not their center: a center 80 m away with
        // radius 30 gives 50, which is below Near. Lists rejected by BuildExists are never chosen,
        // and the result is null when none is in range.
        Record best = null;
        float bestDistance = 1e9f;
        foreach (var r in records)
        {
            var d = r.Center - pos; d.y = 0f;
            var distance = d.magnitude - r.Radius;
            if (distance < Near && distance < bestDistance && BuildExists(r))
            {
                bestDistance = distance;
                best = r;
            }
        }
        return best;
    }

    // At least half of a sample of the structure must be near its saved place; the answer is kept for 5 s.
    private static bool BuildExists(Record r)
    {
        // Starts a background capture when there is no index, or it is more than 5 s old, and none
        // is running; the check below still uses whatever index exists now.
        bool known = exists.TryGetValue(r, out var cached);
        if (r.Scene == null || Time.unscaledTime - r.SceneAt > 5f)
            if (!r.Capturing) Plugin.Instancia.StartCoroutine(UpdateIndex(r));
        // Until a first capture completes, only a cached answer can be given; a list never checked
        // counts as absent.
        if (r.Scene == null) return known && cached.Value;
        if (known && Time.unscaledTime - cached.Key < 5f) return cached.Value;
        var checked_ = 0; var near = 0;
        // About 20 structure items are sampled. With 45 items the step is 2, so items 0, 2, …, 44
        // give 23 checks and at least 12 must be near (12 * 2 >= 23). An empty structure counts as
        // standing.
        var step = Mathf.Max(1, r.Structure.Count / 20);
        for (int i = 0; i < r.Structure.Count; i += step)
        {
            checked_++;
            if (r.Scene.Near(r.Structure[i])) near++;
        }
        bool result = checked_ == 0 || near * 2 >= checked_;
        exists[r] = new KeyValuePair<float, bool>(Time.unscaledTime, result);
        return result;
    }

    // Grid of 0.2 m buckets over the pieces around a list, captured once and reused for every lookup.
    private sealed class SceneEntry { internal Piece P; internal string Name; }

    /// <summary>
    /// Piece lookup grid keyed by each coordinate times 5, rounded down. It is filled once per
    /// capture, plus pieces added by IndexPlaced. Entries keep the prefab name read at insertion,
    /// and lookups skip pieces whose Unity object is now null.
    /// </summary>
    private sealed class Index
    {
        private readonly Dictionary<Vector3Int, List<SceneEntry>> grade = new();
        /// <summary>
        /// Stops the same piece from being added twice when IndexPlaced rescans around a placement.
        /// </summary>
        private readonly HashSet<Piece> seen = new();

        /// <summary>
        /// Example: x = 1.37 gives cell 6 and x = -0.1 gives cell -1, since FloorToInt rounds
        /// toward negative infinity.
        /// </summary>
        private static Vector3Int Key(Vector3 p) => new(Mathf.FloorToInt(p.x * 5f),
            Mathf.FloorToInt(p.y * 5f), Mathf.FloorToInt(p.z * 5f));

        internal void Add(Piece p)
        {
            if (p == null || !seen.Add(p)) return;
            var key = Key(p.transform.position);
            if (!grade.TryGetValue(key, out var items))
            {
                items = [];
                grade[key] = items;
            }

            items.Add(new SceneEntry { P = p, Name = Utils.GetPrefabName(p.gameObject) });
        }

        // Same search as the direct world scan; creator 0 accepts anyone.
        internal bool InPlace(Item i, long creator)
        {
            var key = Key(i.Pos);
            // A 3x3x3 block of cells reaches 0.2 m on every side, more than the 4 cm tolerance, so
            // a piece just across a cell border is still found.
            for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++) for (int z = -1; z <= 1; z++)
            {
                if (!grade.TryGetValue(new Vector3Int(key.x + x, key.y + y, key.z + z), out var items))
                    continue;
                foreach (var item in items)
                {
                    var p = item.P; if (p == null || item.Name != i.Name) continue;
                    if (creator != 0 && p.GetCreator() != creator) continue;
                    // Comparing squared distances avoids a square root; 0.04 * 0.04 matches the 4
                    // cm used by the world search.
                    if ((p.transform.position - i.Pos).sqrMagnitude > 0.04f * 0.04f) continue;
                    if (Quaternion.Angle(p.transform.rotation, i.Rot) <= Slack) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looser test used by BuildExists: the same prefab within 0.6 m (0.36 is 0.6 squared),
        /// ignoring rotation and creator. A 7x7x7 block of cells (±0.6 m) covers that radius.
        /// </summary>
        internal bool Near(Item i)
        {
            var key = Key(i.Pos);
            for (int x = -3; x <= 3; x++) for (int y = -3; y <= 3; y++) for (int z = -3; z <= 3; z++)
            {
                if (!grade.TryGetValue(new Vector3Int(key.x + x, key.y + y, key.z + z), out var items))
                    continue;
                foreach (var item in items)
                    if (item.P != null && item.Name == i.Name &&
                        (item.P.transform.position - i.Pos).sqrMagnitude <= .36f) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Builds a new Index of every piece within a sphere around the list and publishes it on the
    /// record. The token copy of Capture identifies this run. The finally block clears Capturing
    /// only for the newest run, so an older run that ends late cannot unmark a newer one.
    /// </summary>
    private static System.Collections.IEnumerator CaptureIndex(Record r)
    {
        // Waits briefly for a capture of the same list that is still running.
        var deadline = Time.unscaledTime + 5f;
        while (r.Capturing && Time.unscaledTime < deadline) yield return null;
        int token = ++r.Capture;
        r.Capturing = true;
        try
        {
            if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(r.Center)) yield break;
            // The sphere starts 3 m beyond the list radius and grows to reach every saved item
            // plus 1 m, so items outside the nominal radius are still indexed.
            float radius = r.Radius + 3f;
            var groups = new[] { r.Structure, r.DoneItems, r.PendingItems };
            foreach (var list in groups) foreach (var i in list)
            {
                if (Budget.Finished()) yield return null;
                radius = Mathf.Max(radius, Vector3.Distance(r.Center, i.Pos) + 1f);
            }

            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(r.Center, radius, pieces);
            var index = new Index();
            foreach (var piece in pieces)
            {
                if (Budget.Finished()) yield return null;
                index.Add(piece);
            }

            // A newer capture or an unloaded area makes this one stale: never publish a partial index.
            if (token != r.Capture || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(r.Center)) yield break;
            r.Scene = index;
            r.SearchRadius = radius;
            r.SceneAt = Time.unscaledTime;
            // Drops the cached existence answer so BuildExists recomputes it from the new index.
            exists.Remove(r);
        }
        finally { if (token == r.Capture) r.Capturing = false; }
    }

    /// <summary>
    /// Runs a capture as a started coroutine. An exception from any step is logged and ends the run
    /// instead of escaping, and the enumerator is disposed on every exit.
    /// </summary>
    private static System.Collections.IEnumerator UpdateIndex(Record r)
    {
        var enumerator = BuildWork.Traverse(CaptureIndex(r));
        try
        {
            while (true)
            {
                bool more;
                try { more = enumerator.MoveNext(); }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"Build index: {e.Message}");
                    yield break;
                }

                if (!more) yield break;
                yield return enumerator.Current;
            }
        }
        finally { ((System.IDisposable)enumerator).Dispose(); }
    }

    /// <summary>
    /// Synchronous form of ChestsInParts; it returns whatever list is passed to the callback.
    /// </summary>
    private static List<Container> Chests(Record r)
    {
        List<Container> result = null;
        BuildWork.Finish(ChestsInParts(r, list => result = list));
        return result;
    }

    /// <summary>
    /// Hands finish the usable containers for a list, nearest to its center first. The list is
    /// empty when there is no local player.
    /// </summary>
    private static System.Collections.IEnumerator ChestsInParts(Record r, System.Action<List<Container>> finish)
    {
        var chests = new List<Container>();
        var player = Player.m_localPlayer;
        if (player == null) { finish(chests); yield break; }
        // Captures an index first if none exists, which also sets the SearchRadius used below.
        if (r.Scene == null) yield return CaptureIndex(r);

        var pieces = new List<Piece>();
        // The physics query covers a sphere. Pieces outside the list radius horizontally are then
        // dropped, while null entries survive here and are skipped in the loop below.
        Piece.GetAllPiecesInRadius(r.Center, Mathf.Max(r.Radius, r.SearchRadius), pieces);
        pieces.RemoveAll(p => p != null && new Vector2(p.transform.position.x - r.Center.x,
            p.transform.position.z - r.Center.z).sqrMagnitude > r.Radius * r.Radius);
        // Always include the chests next to the bench.
        var benchPos = benchChests != Vector3.zero ? benchChests
            : BuildBench.Active != null ? BuildBench.Active.transform.position : Vector3.zero;
        if (benchPos != Vector3.zero)
        {
            var fromBench = new List<Piece>();
            Piece.GetAllPiecesInRadius(benchPos, Plugin.RaioBau.Value, fromBench);
            // A set of the pieces already gathered keeps bench chests inside the area from being
            // added twice.
            var seen = new HashSet<Piece>(pieces);
            foreach (var p in fromBench)
            {
                if (Budget.Finished()) yield return null;
                if (seen.Add(p)) pieces.Add(p);
            }
        }

        foreach (var piece in pieces)
        {
            if (Budget.Finished()) yield return null;
            var c = piece != null ? piece.GetComponentInChildren<Container>() : null;
            // A container must be free, accepted by Owner.Chest, have an inventory and pass
            // Owner.Access at its position.
            if (c == null || c.IsInUse()) continue;
            if (!Owner.Chest(piece)) continue;
            if (c.GetInventory() == null) continue;
            if (!Owner.Access(piece.transform.position, 0f, false, false)) continue;
            chests.Add(c);
        }
        // Chests nearest to the list's center come first: TakeOut drains them in this order, and
        // Furnishing returns leftovers to the first one.
        chests.Sort((a, b) => Vector3.Distance(a.transform.position, r.Center)
            .CompareTo(Vector3.Distance(b.transform.position, r.Center)));
        finish(chests);
    }

    /// <summary>
    /// Totals stacks across all chests by shared item name; for example, stacks of 20 and 15 of one
    /// item give 35.
    /// </summary>
    private static Dictionary<string, int> Stock(List<Container> chests)
    {
        var stock = new Dictionary<string, int>();
        foreach (var c in chests)
            foreach (var item in c.GetInventory().GetAllItems())
            {
                stock.TryGetValue(item.m_shared.m_name, out var n);
                stock[item.m_shared.m_name] = n + item.m_stack;
            }
        return stock;
    }

    /// <summary>
    /// Sums the piece's resource amounts by item name and skips entries with no item or a
    /// non-positive amount; a null piece gives an empty recipe.
    /// </summary>
    private static Dictionary<string, int> Recipe(Piece p)
    {
        var recipe = new Dictionary<string, int>();
        if (p == null || p.m_resources == null) return recipe;
        foreach (var resource in p.m_resources)
        {
            if (resource.m_resItem == null || resource.m_amount <= 0) continue;
            var name = resource.m_resItem.m_itemData.m_shared.m_name;
            recipe.TryGetValue(name, out var n);
            recipe[name] = n + resource.m_amount;
        }
        return recipe;
    }

    private static bool NearbyStation(Piece p, Vector3 pos) => BuildStations.Near(p, pos);

    /// <summary>
    /// Checks a sample of about 200 structure items against their saved spots, accepting any
    /// creator unless Checked finds a saved one, and lets PendingComfortRule.WholeStructure judge
    /// the count. With 1000 items the step is 5 and 200 are checked. An empty structure passes.
    /// </summary>
    private static bool WholeStructure(Record r)
    {
        if (r.Structure.Count == 0) return true;
        var step = System.Math.Max(1, r.Structure.Count / 200);
        var checked_ = 0; var placed = 0;
        for (int i = 0; i < r.Structure.Count; i += step)
        {
            checked_++;
            if (Checked(r.Structure[i], 0, r)) placed++;
        }
        return PendingComfortRule.WholeStructure(placed, checked_);
    }

    // Stable text form of a stock: name=amount pairs in ordinal order.
    private static string Signature(Dictionary<string, int> stock)
    {
        // Example: a stock of b=2 and a=5 gives "a=5,b=2", whatever the dictionary order.
        var items = new List<string>();
        foreach (var pair in stock) items.Add(pair.Key + "=" + pair.Value);
        items.Sort(System.StringComparer.Ordinal);
        return string.Join(",", items.ToArray());
    }

    /// <summary>
    /// Synchronous form of ReadyAreaInParts.
    /// </summary>
    private static bool ReadyArea(Record r)
    {
        bool result = false;
        BuildWork.Finish(ReadyAreaInParts(r, ok => result = ok));
        return result;
    }

    /// <summary>
    /// Reports true only when the list's center and every pending item's position lie in loaded
    /// areas; the first unloaded one ends the check with false.
    /// </summary>
    private static System.Collections.IEnumerator ReadyAreaInParts(Record r, System.Action<bool> finish)
    {
        if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(r.Center))
        { finish(false); yield break; }
        foreach (var i in r.PendingItems)
        {
            if (Budget.Finished()) yield return null;
            if (!ZNetScene.instance.IsAreaReady(i.Pos))
            { finish(false); yield break; }
        }

        finish(true);
    }

    // Revalidates already placed pieces (at most every 4 s); those removed meanwhile go back to the pending list.
    private static System.Collections.IEnumerator RestockInParts(Record r)
    {
        // CheckedAt is set only after the area proves ready, so an unready area is retried on the
        // next call instead of after 4 s.
        if (Time.unscaledTime - r.CheckedAt < 4f) yield break;
        bool ready = false;
        yield return ReadyAreaInParts(r, ok => ready = ok);
        if (!ready) yield break;
        r.CheckedAt = Time.unscaledTime;
        // A fresh index backs the checks below, where placed items are matched with any creator.
        yield return CaptureIndex(r);

        var missingStructure = new List<Item>();
        var missingItems = new List<Item>();
        foreach (var item in r.Structure.ToArray())
        {
            if (Budget.Finished()) yield return null;
            if (!r.Scene.InPlace(item, 0)) missingStructure.Add(item);
        }

        foreach (var item in r.DoneItems.ToArray())
        {
            if (Budget.Finished()) yield return null;
            if (!r.Scene.InPlace(item, 0)) missingItems.Add(item);
        }

        // Nothing changes when every placed item still stands, or when so much structure is gone
        // that PendingComfortRule.WholeStructure rejects what remains; in both cases the record is
        // kept as it was.
        if (missingStructure.Count + missingItems.Count == 0 || !PendingComfortRule.WholeStructure(
            r.Structure.Count - missingStructure.Count, r.Structure.Count)) yield break;

        var toStructure = new HashSet<Item>(missingStructure);
        var toItems = new HashSet<Item>(missingItems);
        r.Structure.RemoveAll(toStructure.Contains);
        r.DoneItems.RemoveAll(toItems.Contains);
        // Missing structure goes to the front of PendingItems and missing furniture to the end;
        // the changed list is then saved.
        r.PendingItems.InsertRange(0, missingStructure);
        r.PendingItems.AddRange(missingItems);
        yield return StoreInParts(r);
        Plugin.Log.LogInfo($"Build list {r.BlueprintData}: " +
            $"{missingStructure.Count + missingItems.Count} piece(s) that were standing returned to the list.");
    }

    /// <summary>
    /// Files a finished item under structure when DifferentialUpgradeRule.Structural accepts its
    /// category and name, otherwise under done; an item with an unknown prefab goes to done.
    /// </summary>
    private static void IsDone(Record r, Item i)
    {
        var pc = Model(i.Name);
        if (pc != null && DifferentialUpgradeRule.Structural(pc.m_category.ToString(), i.Name))
            r.Structure.Add(i);
        else r.DoneItems.Add(i);
    }

    /// <summary>
    /// Runs only when a player, world and scene exist; Read itself limits rescans to one every 15
    /// s.
    /// </summary>
    internal static void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null || ZNet.World == null || ZNetScene.instance == null) return;
        Read(false);
    }

    // Nearest list for the bench in use: closest to the bench, never by the first file found.
    private static Record FromBench(Piece workbench)
    {
        if (workbench == null) return null;
        Read(false);
        // Nearest accepts a list only after BuildExists confirms its structure. Failing that, a
        // list still being captured for the first time within Near of the bench is taken, the
        // closest one first.
        var exact = Nearest(workbench.transform.position);
        if (exact != null) return exact;
        // A list whose index is still being captured counts too.
        return records.Where(r => r.Scene == null && r.Capturing)
            .OrderBy(r => (r.Center - workbench.transform.position).sqrMagnitude)
            .FirstOrDefault(r => new Vector2(r.Center.x - workbench.transform.position.x,
                r.Center.z - workbench.transform.position.z).magnitude - r.Radius < Near);
    }

    /// <summary>
    /// True when FromBench finds a list for this bench. The lookup may also start a background
    /// index capture through BuildExists.
    /// </summary>
    internal static bool HasPending(Piece workbench) => FromBench(workbench) != null;

    /// <summary>
    /// Matches a list whose center lies within 5 cm of the point horizontally, after a throttled
    /// Read.
    /// </summary>
    internal static bool HasPendingAt(Vector3 center)
    {
        Read(false);
        return records.Any(r => r.PendingItems.Count > 0 &&
            new Vector2(r.Center.x - center.x, r.Center.z - center.z).sqrMagnitude < .05f * .05f);
    }

    // The list was entirely done: remove the file and repair the area.
    private static void Conclude(Record r)
    {
        // Erase runs first, so the file and record are gone before the repair, which covers 2 m
        // beyond the list radius.
        Erase(r);
        ConsertoObra.Consertar(r.Center, r.Radius + 2f, Owner.FromBuild(), r.SearchRadius);
        Net.Register($"pending items of {r.BlueprintData} completed");
        Plugin.Avisar("Build completed");
    }

    // ---------- furnishing ----------

    // Button on the Blueprint panel, next to Select chests.
    internal static bool Furnish(Piece workbench)
    {
        // Returns false only when the bench has no list; every other outcome, including a refusal
        // shown to the player, returns true.
        var r = FromBench(workbench);
        if (r == null) return false;
        // Only one heavy operation runs at a time: a furnishing, a Build phase other than Idle,
        // Build.Busy, dismantling, an upgrade or a blueprint copy blocks this one.
        if (working || Build.Phase != Phase.Idle || Build.Busy || Dismantle.IsActive ||
            Dismantle.Busy || BuildUpgrade.Busy || CopyBlueprint.IsActive)
        { Plugin.Avisar("Waiting for the current operation."); return true; }
        if (!Net.Released() || !Net.Assemble)
        { Plugin.Avisar("You can't do that"); Net.Ask(); return true; }
        Plugin.Instancia.StartCoroutine(StartFurniture(r, workbench, false));
        return true;
    }

    // Automatic furnishing: called when the bench is built while there are pending items in the area.
    internal static System.Collections.IEnumerator FurnishAfterConstruction(Piece workbench, Vector3 center)
    {
        // Finds the list by its exact center (within 5 cm in 3D) among lists already loaded,
        // without calling Read. It does nothing if a furnishing runs or the Net checks fail.
        var r = records.Find(x => (x.Center - center).sqrMagnitude < 0.05f * 0.05f);
        if (r == null || workbench == null || working || !Net.Released() || !Net.Assemble) yield break;
        yield return StartFurniture(r, workbench, true);
    }

    private static System.Collections.IEnumerator StartFurniture(Record r, Piece workbench, bool automatic)
    {
        // Fresh state for this run: a cancel left by an earlier run is cleared, and the bench is
        // recorded for CancelFromBench and for the chest search.
        working = true; cancel = false; benchOperation = workbench;
        Owner.Use(workbench);
        benchChests = workbench.transform.position;
        yield return IsProtected(BuildWork.Traverse(Furnishing(r, workbench.transform.position, automatic)));
    }

    // Runs the furnishing and always releases its state, whether it ends, fails or is stopped.
    private static System.Collections.IEnumerator IsProtected(System.Collections.IEnumerator e)
    {
        // Steps the furnishing by hand so an exception can be caught; it is logged, the player is
        // warned and the state is reset as on a normal end. The finally block also runs when the
        // outer coroutine is stopped or disposed, and it disposes the inner enumerator.
        try
        {
            while (true)
            {
                bool more = false;
                object current = null;
                try
                {
                    more = e.MoveNext();
                    if (more) current = e.Current;
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogError("Mobiliar: " + ex);
                    Plugin.Avisar("Build interrupted; check the bench.");
                    more = false;
                }

                if (!more)
                {
                    working = false; doneItems = total = 0;
                    Owner.Use(null);
                    yield break;
                }

                yield return current;
            }
        }
        finally
        {
            ((System.IDisposable)e).Dispose();
            working = false; doneItems = total = 0;
            benchOperation = null;
            Owner.Use(null);
        }
    }

    /// <summary>
    /// Adds the pieces now within 8 cm of the item to the list's index, so later checks see them
    /// without a new capture; the index ignores pieces it already holds.
    /// </summary>
    private static void IndexPlaced(Record r, Item i)
    {
        var found = new List<Piece>();
        Piece.GetAllPiecesInRadius(i.Pos, 0.08f, found);
        foreach (var p in found) r.Scene.Add(p);
    }

    /// <summary>
    /// Draws done/total only while a furnishing runs and has set a total.
    /// </summary>
    internal static void Progress()
    {
        if (working && total > 0) ProgressoObraUI.Desenhar(doneItems, total, "Furnishing");
    }

    /// <summary>
    /// Withdraws n units of one item from the chests in order, lowering stacks in place and
    /// removing emptied ones. Each withdrawal is reported to tookOut, so the caller knows what was
    /// taken even if this throws. Example: for 10 units with stacks of 4 and 3 in the first chest
    /// and 5 in the second, it takes 4, 3, then 3. If the chests run short, it throws after taking
    /// what it could.
    /// </summary>
    private static void TakeOut(List<Container> chests, string name, int n, System.Action<int> tookOut)
    {
        foreach (var c in chests)
        {
            var inv = c.GetInventory();
            // Iterates over a copy because RemoveItem changes the inventory's list.
            foreach (var item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                if (n == 0) break;
                if (item.m_shared.m_name != name) continue;
                int take = Mathf.Min(n, item.m_stack);
                item.m_stack -= take; n -= take;
                tookOut(take);
                if (item.m_stack == 0) inv.RemoveItem(item);
            }

            // PileTakeAll.Changed is called for every chest visited.
            PileTakeAll.Changed(inv);
            if (n == 0) break;
        }
        if (n != 0) throw new System.Exception("balance changed while taking out " + name);
    }

    /// <summary>
    /// Completes as many pending items as the chests can pay for. The order is: wait for the area,
    /// capture a fresh index, discard the list if its structure is gone, return vanished pieces to
    /// pending, file items already standing, plan against stock, get Gate approval, withdraw,
    /// place, verify and save. An early exit before the withdrawal leaves chest contents untouched;
    /// after it, the finally block refunds what was paid for items not found in place.
    /// </summary>
    private static System.Collections.IEnumerator Furnishing(Record r, Vector3 workbench, bool automatic)
    {
        var player = Player.m_localPlayer;
        // Creator id used to recognise the player's own placements when verifying pending items.
        var userId = Owner.FromBuild();
        var deadline = Time.unscaledTime + 10f; // a far bench never completes loading near the list
        bool ready = false;
        System.Action<bool> onReady = ok => ready = ok;
        // Polls readiness until the 10 s deadline, with one ReadyAreaInParts pass per loop.
        do
        {
            yield return ReadyAreaInParts(r, onReady);
            if (ready) break;
            yield return null;
        } while (Time.unscaledTime < deadline);
        if (!ready) { Plugin.Avisar("get closer (within 60 m of the center)"); yield break; }

        int token = r.Capture; // a new capture, not an older cache, must back the checks below
        yield return CaptureIndex(r);
        // Continues only if a capture has run since the token was taken (Capture changed) and its
        // index was published less than 1 s ago.
        if (r.Scene == null || r.Capture == token || Time.unscaledTime - r.SceneAt > 1f) yield break;

        // A list whose sampled structure fails the rule is deleted, file included.
        if (!WholeStructure(r))
        {
            Net.Register($"pending items discarded: structure of {r.BlueprintData} is no longer in place");
            Erase(r);
            yield break;
        }
        // Resetting CheckedAt bypasses the 4 s throttle in RestockInParts, so this run always
        // revalidates.
        r.CheckedAt = -1000f;
        yield return RestockInParts(r);

        // Pending items already standing with the player's creator are filed as finished. The i--
        // after RemoveAt stops the loop from skipping the next item.
        for (int i = 0; i < r.PendingItems.Count; i++)
        {
            if (Budget.Finished()) yield return null;
            if (!Checked(r.PendingItems[i], userId, r)) continue;
            IsDone(r, r.PendingItems[i]);
            r.PendingItems.RemoveAt(i); i--;
        }

        if (r.PendingItems.Count == 0) { Conclude(r); yield break; }

        // Takes ownership of the chests and lets the confirmation land before counting stock.
        List<Container> chests = null;
        yield return ChestsInParts(r, list => chests = list);
        foreach (var c in chests)
        {
            if (Budget.Finished()) yield return null;
            var net = BauDaObra.Rede(c);
            if (net != null && net.IsValid()) net.ClaimOwnership();
        }
        yield return null;
        // Keeps only chests that are not in use and for which this client now reports IsOwner; any
        // other chest is left out of this run.
        chests = chests.FindAll(c => c != null && !c.IsInUse() && BauDaObra.Rede(c) != null && BauDaObra.Rede(c).IsOwner());

        // Validate every plan before taking the first stack.
        var stock = Stock(chests);
        var todo = new List<Item>();
        var planned = new Dictionary<Item, Piece>();
        string need = null;
        var parts = new List<BlueprintPart>();
        var pendingPart = new Dictionary<BlueprintPart, Item>();
        foreach (var i in r.PendingItems)
        {
            if (Budget.Finished()) yield return null;
            var pc = Model(i.Name);
            // Items with an unknown prefab are never planned and remain pending.
            if (pc == null) continue;
            var part = new BlueprintPart { Name = i.Name, Piece = pc, Prefab = pc.gameObject, Pos = i.Pos, Rot = i.Rot };
            parts.Add(part);
            pendingPart[part] = i;
        }

        var lists = new List<BlueprintPart>();
        // Parts are visited in the order BuildStations.Sort gives for this bench. lists collects
        // the parts planned so far and is passed to BuildStations.Available.
        foreach (var part in BuildStations.Sort(parts, workbench))
        {
            if (Budget.Finished()) yield return null;
            var item = pendingPart[part];
            var pc = part.Piece;
            // Skipped parts stay pending and use no simulated stock.
            if (!BuildStations.Available(pc, workbench, lists) || !Gate.PermitirPeca(pc, out _)) continue;
            var recipe = Recipe(pc);
            // stock is a running simulation, because planning a part subtracts its recipe. With 10
            // of one material and two parts needing 6 each, the first is planned (4 left), the
            // second fails and that material becomes need.
            if (!PendingComfortRule.Fits(recipe, stock))
            {
                // need keeps only the first missing material found, for the message below.
                if (need != null) continue;
                foreach (var pair in recipe)
                {
                    if (Budget.Finished()) yield return null;
                    stock.TryGetValue(pair.Key, out var have);
                    if (have < pair.Value) { need = pair.Key; break; }
                }
                continue;
            }
            foreach (var pair in recipe)
            {
                if (Budget.Finished()) yield return null;
                stock[pair.Key] = stock[pair.Key] - pair.Value;
            }
            todo.Add(item);
            planned[item] = pc;
            lists.Add(part);
        }

        // Nothing is affordable: the list is saved with the items filed above, and the player is
        // told the first missing material unless the run is automatic.
        if (todo.Count == 0)
        {
            yield return StoreInParts(r);
            if (!automatic)
                Plugin.Avisar(need != null ? $"Not enough materials: {Build.Name(need)}." : "You can't do that");
            yield break;
        }

        var automaticItems = new List<BlueprintPart>();
        foreach (var i in todo)
        {
            if (Budget.Finished()) yield return null;
            var pc = planned[i];
            automaticItems.Add(new BlueprintPart { Name = i.Name, Prefab = pc.gameObject, Piece = pc, Pos = i.Pos, Rot = i.Rot });
        }

        var automaticTypes = new List<Piece>();
        // Asks Gate to authorise the planned pieces and waits up to 8 s for an answer, then
        // continues either way and leaves the decision to Gate.Consumir.
        var requestId = Gate.Pedir(automaticItems, automaticTypes);
        float requestAt = Time.unscaledTime + 8f;
        while (!Gate.Respondeu(requestId) && Time.unscaledTime < requestAt)
        {
            if (Budget.Finished()) yield return null;
            yield return null;
        }
        // The context must still be the bench where this furnishing started.
        if (cancel || benchOperation == null || !BuildBench.CanUse(benchOperation) ||
            Player.m_localPlayer != player || player == null || player.IsDead())
            yield break;

        // A refusal stops the run before any material is taken.
        if (!Gate.Consumir(requestId, automaticItems, automaticTypes, out var gateReason))
        {
            Plugin.Dizer($"build refused: {gateReason}"); Plugin.Avisar("You can't do that");
            yield break;
        }

        // Any chest that changed state since the claim aborts the run, still before a withdrawal.
        foreach (var c in chests)
        {
            if (Budget.Finished()) yield return null;
            if (c == null || c.IsInUse() || !BauDaObra.Rede(c).IsOwner())
            { Plugin.Avisar("Do not interact with the chests during the build."); yield break; }
        }

        // Totals every material over all planned items; lackingMaterial keeps one item prefab per
        // name for returning leftovers.
        var lacking = new Dictionary<string, int>();
        var lackingMaterial = new Dictionary<string, GameObject>();
        foreach (var i in todo)
        {
            if (Budget.Finished()) yield return null;
            foreach (var resource in planned[i].m_resources)
            {
                if (Budget.Finished()) yield return null;
                if (resource.m_resItem == null || resource.m_amount <= 0) continue;
                var name = resource.m_resItem.m_itemData.m_shared.m_name;
                lacking.TryGetValue(name, out var previous);
                lacking[name] = previous + resource.m_amount;
                lackingMaterial[name] = resource.m_resItem.gameObject;
            }
        }

        // Revalidate the exact total before the first chest withdrawal.
        if (!PendingComfortRule.Fits(lacking, Stock(chests)))
        { Plugin.Avisar("Material changed during authorization"); yield break; }

        // paid counts the units actually withdrawn per material through TakeOut's callback, so the
        // refund never exceeds what left the chests.
        var paid = new Dictionary<string, int>();
        // last marks an item placed but not yet indexed, so the finally block can index it if the
        // run stops at the yield in between.
        Item last = null;
        try
        {
            foreach (var pair in lacking)
            {
                var name = pair.Key;
                TakeOut(chests, name, pair.Value, n =>
                {
                    paid.TryGetValue(name, out var got);
                    paid[name] = got + n;
                });
            }

            doneItems = 0; total = todo.Count;
            var unplaced = new List<Item>();
            foreach (var i in todo)
            {
                // Yields when Budget.Finished reports true or the placement pace asks for a wait,
                // which spreads placements over steps.
                if (Budget.Finished() || BuildPace.Placement.Wait(BuildPace.Place)) yield return null;
                // A cancel, a lost bench, a changed or dead player, or a failed Net check stops
                // placing. The remaining items stay pending, and their material is refunded.
                if (cancel || benchOperation == null || Player.m_localPlayer != player ||
                    player == null || player.IsDead() || !Net.Released() || !Net.Assemble)
                { unplaced.Add(i); break; }
                // Items whose crafting station is not near the bench are skipped, and their
                // material is refunded later.
                if (!NearbyStation(planned[i], workbench)) continue;
                // A failed placement is only logged; the check after the wait decides whether the
                // piece counts.
                try { OperationWithoutEffects.Place(player, planned[i], i.Pos, i.Rot); }
                catch (System.Exception e) { Plugin.Log.LogWarning($"Mobiliar {i.Name}: {e.Message}"); }
                last = i;
                if (Budget.Finished()) yield return null;
                // Light indexing: keeps the area map without a second scan.
                IndexPlaced(r, i);
                last = null;
            }

            // Verification starts half a second after the last placement.
            yield return new WaitForSeconds(0.5f);

            // Each planned item found in place moves from pending to structure or done and adds to
            // doneItems; every other item joins unplaced.
            foreach (var i in todo)
            {
                if (Checked(i, userId, r))
                {
                    r.PendingItems.Remove(i);
                    IsDone(r, i);
                    doneItems++;
                }
                else if (!unplaced.Contains(i)) unplaced.Add(i);
            }

            // If the run was cancelled or the list was erased meanwhile (for example by
            // ForgetNearby), the list is saved only if it still exists, then the run stops; the
            // refund still happens.
            if (cancel || !records.Contains(r))
            {
                if (records.Contains(r)) yield return StoreInParts(r);
                yield break;
            }

            Net.Register($"mobiliar {r.BlueprintData}: {doneItems}/{total} placed; remaining {r.PendingItems.Count}");

            // If everything is placed the list is concluded; otherwise the shorter list is saved.
            if (r.PendingItems.Count == 0) Conclude(r);
            else
            {
                yield return StoreInParts(r);
                if (unplaced.Count > 0) Plugin.Avisar($"placed {doneItems}/{total}; material for the rest returned");
            }
        }
        finally
        {
            // Indexes a piece placed just before the run was stopped.
            if (last != null) IndexPlaced(r, last);
            // Returns what was not placed to the nearest chest; only the real withdrawals are given back.
            foreach (var i in todo)
                if (Checked(i, userId, r))
                    foreach (var pair in Recipe(planned[i]))
                        if (paid.TryGetValue(pair.Key, out var got))
                            paid[pair.Key] = System.Math.Max(0, got - pair.Value);
            // Refund example: 12 of one material paid for two items needing 6 each, with one found
            // in place, leaves 12 - 6 = 6 to return. Leftovers go to the nearest remaining chest;
            // with none, Build.GiveBack gets no inventory and the bench position.
            var chest = chests.FirstOrDefault(c => c != null);
            foreach (var pair in paid)
                if (pair.Value > 0)
                    Build.GiveBack(chest != null ? chest.GetInventory() : null,
                        chest != null ? chest.transform.position : workbench,
                        lackingMaterial[pair.Key], pair.Value);
        }
    }

    // ---------- material panel ----------

    internal static string VisibleBlueprint
    {
        // Non-null only during the frame in which OnGUI drew the panel.
        get => drawnFrame == Time.frameCount ? drawnBlueprint : null;
    }

    /// <summary>
    /// Draws the pending-materials panel for the list near the player. Its data come from
    /// BuildPrepareList, which starts at most every 2 s and not while a calculation or furnishing
    /// runs, so a frame may show the previous result.
    /// </summary>
    internal static void OnGUI()
    {
        var player = Player.m_localPlayer;
        if (player == null || records.Count == 0) return;
        // Only outside menus, building, upgrading or dismantling.
        if (Build.Phase != Phase.Idle || BuildPanel.IsOpen || BuildUpgrade.Busy ||
            Dismantle.IsActive || PlanUpgrade.Listing || Selector.IsOpen || VanillaConfirmation.Modal ||
            InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()) return;
        // One calculation at most every 2 s, never per frame.
        if (Time.unscaledTime - read > 2f && !assemblingList && !working)
        { read = Time.unscaledTime; Plugin.Instancia.StartCoroutine(BuildPrepareList(player)); }
        // Nothing is drawn without a published list, or when it needs no materials and no
        // stations.
        if (shown == null || requests.Count == 0 && structureStations.Count == 0 && furnitureStations.Count == 0) return;
        drawnFrame = Time.frameCount; drawnBlueprint = shown.BlueprintData;
        MaterialListHUD.Draw(shown.BlueprintData, noStructure, noDiscount, stations, BuildPanel.ItemIcon,
            BuildPanel.StationIcon, Build.Name, null, missingFurniture,
            null, structureStations, furnitureStations);
    }

    // Where to measure the fetch radius: the active bench when it belongs to this list, else the list's center.
    private static Vector3 Origin(Record r)
    {
        // Uses the active bench's position only when Nearest from that bench returns this same
        // list; otherwise the list's center is used for the station checks and grouping.
        var bench = BuildBench.Active;
        return bench != null && Nearest(bench.transform.position) == r ? bench.transform.position : r.Center;
    }

    /// <summary>
    /// Synchronous form of AssembleInParts.
    /// </summary>
    private static void Assemble(Record r)
    {
        BuildWork.Finish(AssembleInParts(r));
    }

    /// <summary>
    /// Steps CalculateList only while no furnishing runs, the same player exists and the build
    /// phase is idle; any change ends it before publishing. Exceptions are logged and end the run,
    /// and assemblingList is cleared on every exit.
    /// </summary>
    private static System.Collections.IEnumerator BuildPrepareList(Player player)
    {
        assemblingList = true;
        var enumerator = BuildWork.Traverse(CalculateList(player));
        try
        {
            while (!working && Player.m_localPlayer == player && Build.Phase == Phase.Idle)
            {
                bool more;
                try { more = enumerator.MoveNext(); }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"Build list: {e.Message}");
                    yield break;
                }

                if (!more) yield break;
                yield return enumerator.Current;
            }
        }
        finally
        {
            ((System.IDisposable)enumerator).Dispose();
            assemblingList = false;
        }
    }

    /// <summary>
    /// Refreshes the index of every list whose edge lies within Near of the player, then shows the
    /// nearest standing list; with none, the panel is cleared.
    /// </summary>
    private static System.Collections.IEnumerator CalculateList(Player player)
    {
        foreach (var sameWorld in records.ToArray())
        {
            var c = sameWorld.Center - player.transform.position; c.y = 0f;
            if (c.magnitude - sameWorld.Radius < Near) yield return CaptureIndex(sameWorld);
        }

        var r = Nearest(player.transform.position);
        if (r == null) { shown = null; yield break; }
        yield return AssembleInParts(r);
    }

    // Computes what the pending items still need: materials per structure/furniture, missing stations
    // and what the nearby chests cannot cover. Published only while the list exists and nothing is running.
    private static System.Collections.IEnumerator AssembleInParts(Record r)
    {
        // Results are built in locals and copied to the shared fields only at the end.
        var stationsFound = new Dictionary<string, bool>();
        var allRequests = new List<KeyValuePair<string, int>>();
        var have = new Dictionary<string, int>();
        var lackStructure = new List<KeyValuePair<string, int>>();
        var lackFurniture = new List<KeyValuePair<string, int>>();
        // Restocks first, so pieces that vanished count as pending again.
        yield return RestockInParts(r);

        var furniture = new Dictionary<string, int>();
        var structure = new Dictionary<string, int>();
        stationsFound.Clear();
        var origin = Origin(r);
        var parts = new List<BlueprintPart>();
        foreach (var i in r.PendingItems)
        {
            if (Budget.Finished()) yield return null;
            var pc = Model(i.Name);
            if (pc != null) parts.Add(new BlueprintPart { Name = i.Name, Piece = pc, Pos = i.Pos, Rot = i.Rot });
        }

        // BuildStations.Structure decides which parts count as structure; station requirements for
        // the two groups are computed separately from the same origin.
        var group = BuildStations.Structure(parts, origin);
        var structureRequirements = BuildStations.Requirements(parts.FindAll(pc => group.Contains(pc)), origin);
        var furnitureRequirements = BuildStations.Requirements(parts.FindAll(pc => !group.Contains(pc)), origin);
        foreach (var part in parts)
        {
            if (Budget.Finished()) yield return null;
            var pc = part.Piece;
            var structural = group.Contains(part);
            foreach (var pair in Recipe(pc))
            {
                if (Budget.Finished()) yield return null;
                var target = structural ? structure : furniture;
                target.TryGetValue(pair.Key, out var n);
                target[pair.Key] = n + pair.Value;
            }

            var station = pc.m_craftingStation;
            // A station is listed once, as missing (false), when the first part needing it has no
            // such station near the origin.
            if (station != null && !stationsFound.ContainsKey(station.m_name) && !NearbyStation(pc, origin))
                stationsFound[station.m_name] = false;
        }

        // Orders lines by display name in the current culture.
        System.Comparison<KeyValuePair<string, int>> byName = (a, b) =>
            string.Compare(Build.Name(a.Key), Build.Name(b.Key), System.StringComparison.CurrentCulture);

        allRequests.Clear();
        foreach (var pair in structure) { if (Budget.Finished()) yield return null; allRequests.Add(pair); }
        foreach (var pair in furniture) { if (Budget.Finished()) yield return null; allRequests.Add(pair); }

        List<Container> chests = null;
        yield return ChestsInParts(r, list => chests = list);
        have.Clear();
        foreach (var pair in Stock(chests))
        {
            if (Budget.Finished()) yield return null;
            have[pair.Key] = pair.Value;
        }

        // The structure is served first; the furniture gets what is left.
        var left = new Dictionary<string, int>(have);
        // Example: with 20 in stock, structure needing 15 and furniture needing 10, the structure
        // lacks nothing and leaves 5, so the furniture lacks 5. Structure lines appear only when
        // short; furniture lines appear even at 0.
        lackStructure.Clear();
        lackFurniture.Clear();
        foreach (var pair in structure)
        {
            if (Budget.Finished()) yield return null;
            left.TryGetValue(pair.Key, out var n);
            var used = System.Math.Min(n, pair.Value);
            left[pair.Key] = n - used;
            if (pair.Value - used > 0)
                lackStructure.Add(new KeyValuePair<string, int>(pair.Key, pair.Value - used));
        }

        foreach (var pair in furniture)
        {
            if (Budget.Finished()) yield return null;
            left.TryGetValue(pair.Key, out var n);
            lackFurniture.Add(new KeyValuePair<string, int>(pair.Key, System.Math.Max(0, pair.Value - n)));
        }

        lackStructure.Sort(byName);
        lackFurniture.Sort(byName);

        // Publishes only if the list was not erased meanwhile and no furnishing started; tem
        // receives the full chest stock.
        if (records.Contains(r) && !working)
        {
            structureStations = structureRequirements;
            furnitureStations = furnitureRequirements;
            stations.Clear();
            foreach (var pair in stationsFound) stations[pair.Key] = pair.Value;
            requests.Clear();
            requests.AddRange(allRequests);
            tem.Clear();
            foreach (var pair in have) tem[pair.Key] = pair.Value;
            noStructure.Clear();
            noStructure.AddRange(lackStructure);
            missingFurniture.Clear();
            missingFurniture.AddRange(lackFurniture);
            shown = r;
        }
    }
}
