/*
 * Stores a player's build for moving, then restores its pieces at the destination and finally
 * removes the original. StoreBySchedule checks the request and calls Start. A per-build state file
 * moves from phase "guardada" to "montando" (Started) and then "montada" (Conclude). Restore runs
 * once per rebuilt part and copies the saved network data onto it. Update polls the nearby states
 * every 3 s: Redo hides unmarked original pieces again, and a "montada" build starts the erasing
 * coroutine. End or GiveUp then archive the companion files, which share the blueprint's base
 * name. The last part samples ground height, smoothing and painting under the pieces into a
 * terrain file, relative to the build centre.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Architect
{
    /// <summary>
    /// Moving a build also moves its levelling of the ground: heights, smoothing and
    /// painting are copied over the area that lies under the pieces, relative to the
    /// centre of the build.
    /// </summary>
    static partial class Transit
    {
        /// <summary>
        /// Returns null when the move was started, or else a message for the player. The checks run
        /// in order: busy operations, network permissions, an already stored build, then piece
        /// counts.
        /// </summary>
        internal static string StoreBySchedule(SelectionShape shape, string name, float reset, bool terrain = false)
        {
            var center = new Vector3(shape.x, 0, shape.z);
            // Any running build, dismantle, upgrade or comfort operation blocks a new store, so
            // two operations never act on the same pieces.
            if (IsBusy || Build.Busy || Dismantle.Busy || BuildUpgrade.Busy || PendingComfort.Busy)
                return "Waiting for the current operation.";
            // Net.Ask is called before refusing, so the permission request goes out even though
            // this attempt fails.
            if (!Net.Released() || !Net.Assemble || !Net.Dismantle)
            {
                Net.Ask();
                return "You can't do that";
            }
            // A state still in phase "guardada" whose centre lies inside the shape means these
            // pieces are already marked for a move.
            if (States().Any(s => s.Phase == "guardada" && shape.Contains(s.X, s.Z)))
                return "This build is already stored for moving.";
            List<Piece> mine, others;
            // Split sorts the pieces in the shape into the player's own and others; canGo is false
            // when some of them cannot come along.
            var canGo = Split(center, shape, out mine, out others);
            // Diagnostic only: it compares the pieces found in the scene with the private
            // s_allPieces list, and counts ghost-layer, player-placed and per-creator pieces. None
            // of it changes the result.
            var found = UnityEngine.Object.FindObjectsOfType<Piece>()
                .Where(p => p != null && shape.Contains(p.transform.position.x, p.transform.position.z)).ToList();
            var all = AccessTools.Field(typeof(Piece), "s_allPieces").GetValue(null) as List<Piece>;
            int ghost = LayerMask.NameToLayer("ghost");
            Plugin.Log.LogInfo("Build schedule (diag): in the area " + shape.Describe() + " at (" + shape.x + ", " + shape.z + "): search="
                + mine.Count + "+" + others.Count
                + " objects=" + found.Count
                + " outside the list=" + found.Count(p => all != null && !all.Contains(p))
                + " ghost=" + found.Count(p => p.gameObject.layer == ghost)
                + " placed=" + found.Count(p => p.IsPlacedByPlayer())
                + " owners=" + string.Join(",", found.GroupBy(p => p.GetCreator()).Select(g => g.Key + "x" + g.Count()).ToArray()));
            if (mine.Count == 0)
                return "None of your pieces are in the original build area.";
            // Above 20000 own pieces the request is refused before anything is marked.
            if (mine.Count > 20000)
                return "Reduce the selection area.";
            if (!canGo)
                return "The area has " + others.Count + " piece(s) that cannot go along (from another player or the construction bench).";
            // Terrain copying and the ground reset both need Owner.Admin. Without it the reset
            // fields are zeroed, so no reset happens.
            withTerrain = terrain && Owner.Admin;
            var withReset = reset > 0 && Owner.Admin;
            // The reset circle is centred on the shape centre, with the requested value as its
            // radius.
            resetX = withReset ? shape.x : 0;
            resetZ = withReset ? shape.z : 0;
            resetRadius = withReset ? reset : 0;
            moveName = CopyFile.SafeName(name);
            // bySchedule is set before Start so that Start sees this as a scheduled move.
            bySchedule = true;
            Start(center, shape);
            return null;
        }

        internal static bool ChoosingReset { get { return choosingReset; } }

        /// <summary>
        /// Enters radius-picking mode, which UpdateReset drives each frame. The radius starts at
        /// shape.Reach but never below 2. resetOpened records the time so that the click that
        /// opened the mode does not confirm it.
        /// </summary>
        static void ChooseReset(Vector3 center, SelectionShape shape)
        {
            choosingReset = true;
            resetCenter = center;
            resetShape = shape;
            resetChoice = Mathf.Max(2f, shape.Reach);
            resetOpened = Time.unscaledTime;
            Plugin.Avisar("click to mark and confirm");
            Plugin.Avisar("scroll: radius (Shift: faster)");
        }

        /// <summary>
        /// Runs every frame while choosingReset is set. Escape, the back key, a missing player or a
        /// bench that can no longer be used cancels through CancelFromBench.
        /// </summary>
        internal static void UpdateReset()
        {
            if (!choosingReset) return;
            if (Player.m_localPlayer == null || Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(Plugin.TeclaVoltar.Value)
                || choiceBench == null || !BuildBench.CanUse(choiceBench))
            {
                CancelFromBench(null);
                return;
            }
            var scroll = Input.mouseScrollDelta.y;
            // Each scroll notch changes the radius by 1, or by 5 with Shift, clamped to 2..100;
            // for example 98 plus a Shift notch up gives 103, which is clamped to 100.
            if (Mathf.Abs(scroll) > 0.01f)
                resetChoice = Mathf.Clamp(resetChoice + Mathf.Sign(scroll) * (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 5f : 1f), 2f, 100f);
            var pos = resetCenter;
            float ground;
            // The ring sits on the ground at the centre when a ground height is known; otherwise
            // it keeps the y of resetCenter.
            if (ZoneSystem.instance.GetGroundHeight(pos, out ground)) pos.y = ground;
            Ring.Show(pos, resetChoice, false);
            // Input in the first 0.25 s is ignored, so the opening click cannot confirm at once.
            if (Time.unscaledTime - resetOpened > 0.25f
                && (Input.GetMouseButtonDown(0) || Input.GetKeyDown(Plugin.TeclaConfirmar.Value)))
            {
                choosingReset = false;
                Ring.Hide();
                // The choice ends before Kickoff runs, and the reset is centred on the build
                // centre with the chosen radius.
                Kickoff(resetCenter, resetShape, resetCenter.x, resetCenter.z, resetChoice);
            }
        }

        /// <summary>
        /// Returns true only when GiveUp really archived the state file. It returns false when
        /// there is no state, when the phase is not "guardada", or when not all marked pieces were
        /// loaded.
        /// </summary>
        internal static bool GiveUpOn(string file)
        {
            var s = File.Exists(StateFile(file)) ? ReadState(StateFile(file)) : null;
            if (s == null || s.Phase != "guardada") return false;
            GiveUp(s);
            return !File.Exists(StateFile(file));
        }

        static void GiveUp(State s)
        {
            if (s == null || s.Phase != "guardada") return;
            // Every marked piece must be loaded, so that each one has its mark cleared. If any is
            // missing, nothing changes and the player is asked to come closer.
            if (LoadedAll(s.Token).Count < s.Pieces)
            {
                Plugin.Avisar("get closer (within 60 m of the center)");
                return;
            }
            foreach (var go in LoadedAll(s.Token))
            {
                var nv = go.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                // Ownership is claimed before the ZDO write, and Tag is set to the empty string to
                // remove the move mark.
                if (!nv.IsOwner()) nv.ClaimOwnership();
                nv.GetZDO().Set(Tag, "");
            }
            // GoBack brings the original back, and the state file is archived last, after the
            // blueprint and its companion files.
            GoBack(s.Token);
            Archive(s.File);
            Archive(Data(s.File));
            Archive(PlacesFile(s.File));
            Archive(TerrainFile(s.File));
            Archive(NatureFile(s.File));
            Archive(DestinationFile(s.File));
            Archive(StateFile(s.File));
            Build.UpdateList();
            Plugin.Log.LogInfo("Move build: given up; the original is back (" + Path.GetFileName(s.File) + ")");
        }

        /// <summary>
        /// Moves a "guardada" state to "montando". A missing state or any other phase is left as it
        /// is.
        /// </summary>
        internal static void Started(string file)
        {
            var s = ReadState(StateFile(file));
            if (s != null && s.Phase == "guardada")
            {
                s.Phase = "montando";
                SaveState(s);
            }
        }

        /// <summary>
        /// Called for each rebuilt blueprint part with a cache that is shared across calls. Key -1
        /// holds the parsed data file, so the file is read only once per cache.
        /// </summary>
        internal static void Restore(string file, BlueprintPart pc, Dictionary<int, object> cache)
        {
            object cached;
            if (!cache.TryGetValue(-1, out cached))
            {
                cached = ReadData(file);
                cache[-1] = cached;
            }
            var data = (Dictionary<int, Datum>)cached;
            Datum datum;
            if (!data.TryGetValue(pc.Line, out datum)) return;
            var near = new List<Piece>();
            // The search radius is 0.08 m, but only a piece with the same prefab name within 0.04
            // m of the planned position is accepted.
            Piece.GetAllPiecesInRadius(pc.Pos, 0.08f, near);
            var piece = near.FirstOrDefault(q => q != null && Utils.GetPrefabName(q.gameObject) == pc.Name
                && Vector3.Distance(q.transform.position, pc.Pos) < 0.04f);
            if (piece == null) return;
            var nv = piece.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            var zdo = nv.GetZDO();
            // Position and rotation are read before Deserialize because the saved ZDO carries the
            // original's placement. Restoring them keeps the piece at its new spot.
            var pos = zdo.GetPosition();
            var rot = zdo.GetRotation();
            if (!string.IsNullOrEmpty(datum.zdo))
            {
                zdo.Deserialize(new ZPackage(Convert.FromBase64String(datum.zdo)));
                zdo.SetPosition(pos);
                zdo.SetRotation(rot);
                // The copied mark is cleared, and NewItem set to true makes Redo skip this piece,
                // so the restored copy is never hidden as if it were the original.
                zdo.Set(Tag, "");
                zdo.Set(NewItem, true);
                // The private m_creator field is set by reflection to the creator read from the
                // restored ZDO, so the Piece agrees with its network data.
                AccessTools.Field(typeof(Piece), "m_creator").SetValue(piece, zdo.GetLong(ZDOVars.s_creator, 0L));
            }
            var container = piece.GetComponentInChildren<Container>();
            if (container != null && !string.IsNullOrEmpty(datum.inv))
            {
                // Container contents are loaded only when both a container and saved inventory
                // data exist; PileTakeAll.Changed is then told about the new inventory.
                container.GetInventory().Load(new ZPackage(Convert.FromBase64String(datum.inv)));
                PileTakeAll.Changed(container.GetInventory());
            }
        }

        /// <summary>
        /// With no failed lines the state becomes "montada". With failures, the blueprint is
        /// rewritten to keep only the failed pieces for a later attempt.
        /// </summary>
        internal static void Conclude(string file, IEnumerable<int> failedLines)
        {
            var failed = new HashSet<int>(failedLines);
            if (failed.Count == 0)
            {
                var s = ReadState(StateFile(file));
                // If the original was already taken, the move is finished here through End.
                if (s != null && OriginalTaken(file))
                {
                    s.Phase = "montada";
                    SaveState(s);
                    AgendaObra.Montada(file, s.X, s.Z, false);
                    Plugin.Log.LogInfo("Move build: " + Path.GetFileName(file) + " fully built; the original had already left");
                    End(s);
                    Build.UpdateList();
                    return;
                }
                if (s != null)
                {
                    s.Phase = "montada";
                    SaveState(s);
                    AgendaObra.Montada(file, s.X, s.Z, true);
                }
                // Zeroing next lifts Update's 3 s wait, so the original can be erased on the next
                // frame that the area is near and ready.
                next = 0;
                Plugin.Log.LogInfo("Move build: " + Path.GetFileName(file) + " fully built; the original leaves on the next visit");
            }
            else
            {
                Rewrite(file, i => failed.Contains(i));
                Plugin.Log.LogInfo("Move build: " + failed.Count + " pieces remain stored in " + Path.GetFileName(file));
            }
            Build.UpdateList();
        }

        static void Rewrite(string file, Func<int, bool> keep)
        {
            var lines = File.ReadAllLines(file).ToList();
            var head = lines.TakeWhile(l => !l.StartsWith("#Pieces")).ToList();
            head.Add("#Pieces");
            // Blank lines are dropped before indexing, so the indices count only non-empty piece
            // lines, matching the line numbers the data file uses.
            var pieces = lines.SkipWhile(l => !l.StartsWith("#Pieces")).Skip(1).Where(l => l.Trim().Length > 0).ToList();
            var data = ReadData(file);
            var kept = new List<string>(head);
            var keptData = new List<string>();
            int n = 0;
            for (int i = 0; i < pieces.Count; i++)
            {
                if (!keep(i)) continue;
                kept.Add(pieces[i]);
                Datum d;
                if (data.TryGetValue(i, out d))
                    keptData.Add(n + "|" + d.zdo + "|" + d.inv);
                n++;
            }
            // The data file is saved before the blueprint, and both are saved through SaveAtomic.
            SaveAtomic(Data(file), keptData);
            SaveAtomic(file, kept);
        }

        /// <summary>
        /// Sweep runs on every call; the state scan runs at most once every 3 s and never while
        /// IsBusy is set.
        /// </summary>
        internal static void Update()
        {
            if (Player.m_localPlayer == null || ZNet.World == null || ZNetScene.instance == null) return;
            Sweep();
            if (IsBusy || Time.unscaledTime < next) return;
            next = Time.unscaledTime + 3f;
            foreach (var s in States())
            {
                var pos = new Vector3(s.X, 0, s.Z);
                // Only states whose area is loaded and within 60 m of the player are handled; this
                // matches the distance GiveUp asks for.
                if (!ZNetScene.instance.IsAreaReady(pos) || Vector3.Distance(Player.m_localPlayer.transform.position, pos) > 60f) continue;
                Redo(s);
                if (s.Phase != "montada") continue;
                // Without released network permission to dismantle, the scan stops and no other
                // state is tried this round.
                if (!Net.Released() || !Net.Dismantle) return;
                // IsBusy stays set while the erasing coroutine runs, so only one original is
                // erased at a time.
                IsBusy = true;
                Plugin.Instancia.StartCoroutine(IsProtected(Erasing(s)));
                return;
            }
        }

        /// <summary>Pieces of the original that stand again without the mark are marked and hidden once more.</summary>
        static void Redo(State s)
        {
            // Each places-file line reads prefab|x|y|z|qx|qy|qz|qw. A read error, like a missing
            // file, leaves the method without changes.
            List<string> lines;
            try
            {
                lines = File.Exists(PlacesFile(s.File)) ? File.ReadAllLines(PlacesFile(s.File)).ToList() : null;
            }
            catch { lines = null; }
            if (lines == null) return;
            var shape = s.Shape;
            var pieces = new List<Piece>();
            // A radius of float.MaxValue returns every piece; the shape filter then keeps those
            // over the build area.
            Piece.GetAllPiecesInRadius(new Vector3(s.X, 0, s.Z), float.MaxValue, pieces);
            pieces = pieces.Where(p => p != null && shape.Contains(p.transform.position.x, p.transform.position.z)).ToList();
            if (pieces.Count == 0) return;
            int n = 0;
            foreach (var line in lines)
            {
                var f = line.Split('|');
                if (f.Length < 8) continue;
                var pos = new Vector3(float.Parse(f[1], C), float.Parse(f[2], C), float.Parse(f[3], C));
                var rot = new Quaternion(float.Parse(f[4], C), float.Parse(f[5], C), float.Parse(f[6], C), float.Parse(f[7], C));
                foreach (var p in pieces)
                {
                    // A match needs an active piece with the same prefab name, within 0.04 m and
                    // 0.75 degrees of the saved placement.
                    if (p == null || !p.gameObject.activeSelf || Utils.GetPrefabName(p.gameObject) != f[0]
                        || Vector3.Distance(p.transform.position, pos) > 0.04f
                        || Quaternion.Angle(p.transform.rotation, rot) > 0.75f) continue;
                    var nv = p.GetComponent<ZNetView>();
                    // Pieces with NewItem set are restored copies and are never marked or hidden.
                    if (nv == null || !nv.IsValid() || nv.GetZDO().GetBool(NewItem, false)) continue;
                    if (!nv.IsOwner()) nv.ClaimOwnership();
                    nv.GetZDO().Set(Tag, s.Token);
                    Vanish(p.gameObject, s.Token);
                    n++;
                    // Each saved line marks at most one piece.
                    break;
                }
            }
            if (n > 0)
                Plugin.Log.LogInfo("Move build: " + n + " piece(s) of the original without the mark vanished again");
        }

        /// <summary>
        /// Tells AgendaObra that the original left, then archives every companion file, including
        /// the taken file, and forgets the token.
        /// </summary>
        static void End(State s)
        {
            AgendaObra.OriginalSaiu(s.File);
            Archive(s.File);
            Archive(Data(s.File));
            Archive(PlacesFile(s.File));
            Archive(TerrainFile(s.File));
            Archive(NatureFile(s.File));
            Archive(DestinationFile(s.File));
            Archive(StateFile(s.File));
            Archive(TakenFile(s.File));
            Forget(s.Token);
        }

        /// <summary>
        /// True only while the state is "guardada" and at least one marked piece is loaded.
        /// </summary>
        internal static bool StandingOriginal(string file)
        {
            var s = File.Exists(StateFile(file)) ? ReadState(StateFile(file)) : null;
            return s != null && s.Phase == "guardada" && LoadedAll(s.Token).Count > 0;
        }

        /// <summary>
        /// The companion files share the blueprint's path with the extension replaced, so each one
        /// follows from the blueprint path alone.
        /// </summary>
        static string TerrainFile(string file) { return Path.ChangeExtension(file, ".terreno"); }

        static string NatureFile(string file) { return Path.ChangeExtension(file, ".natureza"); }

        static string DestinationFile(string file) { return Path.ChangeExtension(file, ".destino"); }

        /// <summary>
        /// Each line holds two integers, x|z. Lines with another field count are skipped. A parse
        /// error logs a warning and returns the columns read up to that point.
        /// </summary>
        static HashSet<Vector2Int> ReadDestination(string file)
        {
            var r = new HashSet<Vector2Int>();
            try
            {
                if (File.Exists(DestinationFile(file)))
                    foreach (var line in File.ReadAllLines(DestinationFile(file)))
                    {
                        var p = line.Split('|');
                        if (p.Length == 2)
                            r.Add(new Vector2Int(int.Parse(p[0], C), int.Parse(p[1], C)));
                    }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Transit: " + e.Message); }
            return r;
        }

        internal static bool HasTerrain(string file) { return !string.IsNullOrEmpty(file) && File.Exists(TerrainFile(file)); }

        /// <summary>Whether ground repairs were saved for the file.</summary>
        internal static bool HasRepair(string file) { return !string.IsNullOrEmpty(file) && File.Exists(RepairFile(file)); }

        /// <summary>Saves the ground of a repair, one line per column inside the area,
        /// so the build brings back the levelling where the damage was.</summary>
        internal static int SaveGroundRepair(string file, Func<float, float, bool> inside, Bounds area)
        {
            // Scans every whole-number column of the bounds, with both ends included. Only columns
            // that are inside and for which ReadGround succeeds are written; the file is saved
            // only if some line exists, and 0 is returned on any exception.
            try
            {
                var lines = new List<string>();
                for (var x = Mathf.FloorToInt(area.min.x); x <= Mathf.CeilToInt(area.max.x); x++)
                for (var z = Mathf.FloorToInt(area.min.z); z <= Mathf.CeilToInt(area.max.z); z++)
                {
                    if (!inside(x, z)) continue;
                    float h, baseH;
                    if (!ReadGround(new Vector2Int(x, z), out h, out baseH)) continue;
                    lines.Add(x.ToString(C) + "|" + z.ToString(C) + "|" + F(h));
                }
                if (lines.Count > 0) SaveAtomic(RepairFile(file), lines);
                return lines.Count;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Repair ground: " + e.Message); return 0; }
        }

        // --- The natural objects of the place ---------------------------------

        static System.Collections.Generic.Dictionary<ZDO, ZNetView> Instances()
        {
            // Reads ZNetScene's private m_instances by reflection. The as cast yields null when
            // the value is not this dictionary type.
            return AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(ZNetScene.instance)
                as System.Collections.Generic.Dictionary<ZDO, ZNetView>;
        }

        /// <summary>Whether an object is part of the place, or the player left it there.
        /// Pieces, drops, characters and containers are not the place.</summary>
        static bool Natural(ZNetView nv)
        {
            // Exclusions are checked first: a tree that holds a Container or sits under a Piece is
            // not natural. Only then does one of the listed natural components make it count.
            if (nv == null || !nv.IsValid() || !nv.gameObject.activeInHierarchy) return false;
            GameObject go = nv.gameObject;
            if (go.GetComponentInParent<Piece>() != null
                || go.GetComponentInChildren<Piece>() != null
                || go.GetComponent<Character>() != null
                || go.GetComponent<ItemDrop>() != null
                || go.GetComponentInChildren<Container>() != null)
                return false;
            return go.GetComponent<TreeBase>() != null
                || go.GetComponent<TreeLog>() != null
                || go.GetComponent<MineRock>() != null
                || go.GetComponent<MineRock5>() != null
                || go.GetComponent<Destructible>() != null;
        }

        /// <summary>Indices of the vertex at a point, in the heightmaps that cover it.
        /// Without creating the levelling; with, to write.</summary>
        static List<Vertex> Vertices(Vector3 p, bool painting, bool create)
        {
            // Painting looks up heightmaps within 0.6 m and height within 0.1 m. With create
            // false, only existing terrain compilers are used. The index is row-major with size =
            // width + 1; for width 64, vertex (3, 2) gives 2 * 65 + 3 = 133.
            var r = new List<Vertex>();
            var hms = new List<Heightmap>();
            Heightmap.FindHeightmap(p, painting ? 0.6f : 0.1f, hms);
            foreach (var hm in hms)
            {
                var tc = create ? hm.GetAndCreateTerrainCompiler() : TerrainComp.FindTerrainCompiler(hm.transform.position);
                if (tc == null) continue;
                int vx, vz;
                if (painting) hm.WorldToVertexMask(p, out vx, out vz);
                else hm.WorldToVertex(p, out vx, out vz);
                int size = (int)fWidth.GetValue(tc) + 1;
                if (vx < 0 || vz < 0 || vx >= size || vz >= size) continue;
                r.Add(new Vertex { tc = tc, hm = hm, i = vz * size + vx });
            }
            return r;
        }

        /// <summary>What the terrain is without levelling.</summary>
        static bool BaseHeight(Heightmap hm, Vector3 p, out float h)
        {
            // mBase is a reflected method taking a position and an out height. It is invoked
            // statically or on hm, and the out value is read back from args[1]. It returns false
            // with h = 0 when mBase is null.
            h = 0;
            if (mBase == null) return false;
            var args = new object[] { p, 0f };
            bool r = (bool)mBase.Invoke(mBase.IsStatic ? null : hm, args);
            h = (float)args[1];
            return r;
        }

        /// <summary>Persists the changes: takes ownership of the levelling, counts one more
        /// operation, saves it and refreshes the heightmap.</summary>
        static void Persist(HashSet<TerrainComp> movedItems)
        {
            // Each terrain compiler gets ownership and one more operation in m_operations. Save is
            // invoked with false when it takes one parameter, or with none otherwise, and Poke
            // refreshes the heightmap.
            var save = AccessTools.Method(typeof(TerrainComp), "Save", null, null);
            var fOps = AccessTools.Field(typeof(TerrainComp), "m_operations");
            foreach (var tc in movedItems)
            {
                var nv = tc.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
                if (fOps != null) fOps.SetValue(tc, (int)fOps.GetValue(tc) + 1);
                save.Invoke(tc, save.GetParameters().Length == 1 ? new object[] { false } : null);
                var hm = fMap.GetValue(tc) as Heightmap;
                if (hm != null) hm.Poke();
            }
        }

        /// <summary>The columns covered by the pieces that rest on the ground, the area they
        /// span, and per column the lowest level a piece reaches over it.</summary>
        internal static Func<float, float, bool> GroundUnderPieces(List<Piece> pieces, out Bounds area)
        {
            Dictionary<Vector2Int, float> ceiling;
            return GroundUnderPieces(pieces, out area, out ceiling);
        }

        /// <summary>
        /// Uses the bounds of enabled, non-trigger colliders. A piece whose bottom is more than 1 m
        /// above the ground at its centre is skipped. Columns are padded by 0.5 m: bounds x from
        /// 2.3 to 4.6 give columns 1 to 6.
        /// </summary>
        internal static Func<float, float, bool> GroundUnderPieces(List<Piece> pieces, out Bounds area, out Dictionary<Vector2Int, float> ceiling)
        {
            var pts = new HashSet<Vector2Int>();
            var caps = new Dictionary<Vector2Int, float>();
            ceiling = caps;
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (var p in pieces)
            {
                if (p == null) continue;
                var any = false;
                var b = new Bounds();
                foreach (var c in p.GetComponentsInChildren<Collider>())
                {
                    if (c == null || !c.enabled || c.isTrigger) continue;
                    if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds);
                }
                if (!any) continue;
                float g;
                if (!ZoneSystem.instance.GetGroundHeight(new Vector3(b.center.x, 0, b.center.z), out g)) continue;
                if (b.min.y > g + 1f) continue; // hangs in the air: resting on the ground is what counts
                for (int x = Mathf.FloorToInt(b.min.x - 0.5f); x <= Mathf.CeilToInt(b.max.x + 0.5f); x++)
                    for (int z = Mathf.FloorToInt(b.min.z - 0.5f); z <= Mathf.CeilToInt(b.max.z + 0.5f); z++)
                    {
                        var c = new Vector2Int(x, z);
                        pts.Add(c);
                        // The lowest level the piece reaches over this column: any copy made there is
                        // capped at it, so the levelling taken here never rises above the piece.
                        caps[c] = caps.TryGetValue(c, out float cap) ? Mathf.Min(cap, b.min.y + 0.1f) : b.min.y + 0.1f;
                        minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x);
                        minZ = Mathf.Min(minZ, z); maxZ = Mathf.Max(maxZ, z);
                    }
            }
            // With no columns the bounds are empty at the origin. Otherwise the size adds 1 so
            // that the last column is included.
            area = pts.Count == 0 ? new Bounds() : new Bounds(new Vector3((minX + maxX) / 2, 0, (minZ + maxZ) / 2), new Vector3(maxX - minX + 1, 1, maxZ - minZ + 1));
            // Coordinates are floored with a 0.001 tolerance, so 4.9995 counts as column 5.
            return (x, z) => pts.Contains(new Vector2Int(Mathf.FloorToInt(x + 0.001f), Mathf.FloorToInt(z + 0.001f)));
        }

        /// <summary>Copy of the levelling in a region: heights relative to the centre of the
        /// build with the smoothing relative to the unlevelled terrain, and the painting at the
        /// centre of each square with its colour, both at positions relative to the centre.</summary>
        internal static int SaveTerrainCopy(string file, Func<float, float, bool> inside, Bounds area, Vector3 origin, Quaternion inv,
            Dictionary<Vector2Int, float> ceiling = null)
        {
            // Returns the number of height lines, and writes the file only if there is one. Each
            // height line holds the position relative to the centre, rotated by inv, then the
            // height above origin.y, then the height above the unlevelled terrain.
            var lines = new List<string>();
            int n = 0;
            for (int x = Mathf.FloorToInt(area.min.x); x <= Mathf.CeilToInt(area.max.x); x++)
            for (int z = Mathf.FloorToInt(area.min.z); z <= Mathf.CeilToInt(area.max.z); z++)
            {
                if (!inside(x, z)) continue;
                var p = new Vector3(x, 0, z);
                float h;
                if (!ZoneSystem.instance.GetGroundHeight(p, out h)) continue;
                // Capped at the pieces over this column.
                float cap;
                // The sampled height is lowered to the bottom of the pieces over this column plus
                // 0.1, so no raised ground is taken from under a piece.
                if (ceiling != null && ceiling.TryGetValue(new Vector2Int(x, z), out cap)) h = Mathf.Min(h, cap);
                Heightmap hm = Heightmap.FindHeightmap(p);
                float baseH = h; bool hasBase = hm != null && BaseHeight(hm, p, out baseH);
                // Without a known base height, the smoothing value written is zero.
                if (!hasBase) baseH = h;

                // Example: origin (100, 30, 200), column (103, 0, 198), h 31.5, base 30.5 and
                // identity inv give relative (3, -2), height 1.5 and smoothing 1.0.
                var rel = inv * (p - origin);
                lines.Add("h|" + F(rel.x) + "|" + F(rel.z) + "|" + F(h - origin.y) + "|" + F(h - baseH));
                n++;

                // Painting has a vertex at the centre of each square.
                var c2 = new Vector3(x + 0.5f, 0, z + 0.5f);
                if (!inside(c2.x, c2.z)) continue;
                // create is false here, so reading the paint never creates a terrain compiler.
                var v = Vertices(c2, true, false).FirstOrDefault();
                bool has = false;
                Color col = Color.black;
                if (v != null)
                {
                    var mask = (bool[])fModPaint.GetValue(v.tc);
                    var paint = (Color[])fPaint.GetValue(v.tc);
                    // A square counts as painted only where the paint mask is set. Otherwise the
                    // flag is 0 and the colour stays black.
                    if (mask != null && paint != null && v.i < mask.Length && mask[v.i]) { has = true; col = paint[v.i]; }
                }
                var rel2 = inv * (c2 - origin);
                lines.Add("p|" + F(rel2.x) + "|" + F(rel2.z) + "|" + (has ? "1" : "0") + "|" + F(col.r) + "|" + F(col.g) + "|" + F(col.b) + "|" + F(col.a));
            }
            if (n > 0) SaveAtomic(TerrainFile(file), lines);
            return n;
        }
    }
}
