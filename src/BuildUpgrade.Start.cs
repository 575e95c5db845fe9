/*
 * Plans and runs a house upgrade at a workbench. The last computed plan is kept in lastBudget and
 * the running one in current. Ground preparation is allowed only once a saved ground record
 * matches that plan's file, anchor and rotation. Start records the bench and operation state, sets
 * Busy, then hands control to the Prepare coroutine. The helpers price pieces by summing their
 * resources and place chests inside the new house using oriented-box overlap tests. They also
 * report crafting stations that are out of range and check that origin pieces and chests are
 * unchanged by comparing serialized state.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Architect
{
    /// Upgrades instead of rebuilding. What is already there and sits the same spot stays
    /// as it is; only what differs is built, taken down or redone. So only the change is
    /// paid, and nothing stops standing while the job is running.
    internal static partial class BuildUpgrade
    {
        /// <summary>
        /// drops the cached ground record, stamps the world it now belongs to, and moves the ground
        /// file aside so it no longer sits under its usual name; a failure only logs a warning and
        /// never throws.
        /// </summary>
        private static void ForgetTerrainUp()
        {
            terrainUp = null;
            terrainUpWorld = Net.WorldId();
            try
            {
                var file = TerrainFileUp();
                // the file is renamed rather than deleted, gaining a suffix with the local time as
                // yyyyMMddHHmmss, so several finished records can coexist.
                if (File.Exists(file)) File.Move(file, file + ".concluido-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Upgrade ground: " + e.Message); }
        }
        /// <summary>
        /// a piece holds ground when it lies inside the selection shape of the last upgrade plan,
        /// or within the horizontal radius of the saved ground record; height is ignored.
        /// </summary>
        private static bool HoldingTerrain(WearNTear w)
        {
            if (Build.ForUpgrade && lastBudget != null && lastBudget.Shape != null
                && lastBudget.Shape.Contains(w.transform.position.x, w.transform.position.z))
                return true;
            // the ground record is read only while a world is loaded, otherwise nothing counts as
            // held.
            var p = ZNet.World != null ? ReadTerrainUp() : null;
            if (p == null) return false;
            var d = w.transform.position - p.center;
            d.y = 0;
            // strict comparison, so a piece exactly on the rim is outside: center (0,0,0), radius
            // 10, piece at (6,50,8) gives 36+64=100, not under 100.
            return d.sqrMagnitude < p.radius * p.radius;
        }
        internal static bool Repairing { get { return lastBudget != null && lastBudget.Repair; } }
        /// forgets the last plan, so the next one is made afresh
        internal static void ForgetBudget()
        {
            // while an operation runs the plan is still in use, so the call is ignored.
            if (Busy) return;
            lastBudget = null;
            // also clears the set of planned pieces that PrepareTerrain told PiecesOnTerrain to
            // ignore.
            PiecesOnTerrain.Ignore = null;
        }
        /// ready if no ground is required, if the last plan repairs at this bench, or if the
        /// prepared ground was made for the planned file, anchor and rotation at this bench.
        internal static bool ReadyTerrain(Piece workbench)
        {
            if (!RequireTerrain) return true;
            var o = lastBudget;
            // a repair plan at this same bench needs no prepared ground.
            if (o != null && o.Repair && o.Workbench == workbench) return true;
            var p = ReadTerrainUp();
            // the anchor may differ by under 0.05 m horizontally, its height is not compared, and
            // the file name match ignores case.
            if (o != null && p != null && o.Destination != null && o.Workbench == workbench
                && string.Equals(o.Destination.File, p.file, StringComparison.OrdinalIgnoreCase)
                && new UnityEngine.Vector2(o.Anchor.x - p.anchor.x, o.Anchor.z - p.anchor.z).magnitude < 0.05f
                && Math.Abs(UnityEngine.Mathf.DeltaAngle(o.Rotation, p.rotation)) < 0.01f)
                return Build.PrepMatches(p.key);
            return false;
        }

        /// the house goes down where it now stands, so its surroundings are shaped and
        /// planted to that site without moving it. only what still differs is sent.
        internal static void PrepareTerrain(Piece workbench)
        {
            // when the upgrade is already pinned, this call goes straight on to shaping the ground
            // with this bench active.
            if (Build.ForUpgrade && Build.Phase == Phase.Pinned && !Busy)
            {
                BuildBench.Active = workbench;
                Build.PrepareTerrain();
                return;
            }
            var o = lastBudget;
            if (o == null || o.Workbench != workbench || o.Destination == null)
            {
                Plugin.Avisar(Text.T("Plan the upgrade first."));
                return;
            }
            // ground is only pinned from an idle build phase with no operation running.
            if (Busy || Build.Phase != Phase.TurnedOff) { Plugin.Avisar(Text.T("Waiting for the current operation.")); return; }
            // every piece the plan keeps, removes, or adds around is collected so the ground logic
            // leaves them alone; null entries are skipped.
            var planned = new System.Collections.Generic.HashSet<Piece>();
            foreach (var pcs in new[] { o.Origin, o.TakeOut, o.KeptItems, o.Extras })
                if (pcs != null) foreach (var pc in pcs) if (pc != null) planned.Add(pc);
            PiecesOnTerrain.Ignore = planned;
            BuildBench.Active = workbench;
            // on failure the ignore set is cleared again, so it does not outlast the attempt.
            if (!Build.PinForUpgrade(o.Destination.File, o.Anchor, o.Rotation))
            { PiecesOnTerrain.Ignore = null; Plugin.Avisar(Text.T("Could not mark the new house for the upgrade.")); return; }
            Plugin.Avisar(Text.T("Checking the new house..."));
        }

        /// The budgeted plan matches the given file, so it can be placed again without
        /// recalculating it.
        internal static bool BudgetedPlace(string file, out BlueprintData p, out Vector3 a, out float g)
        {
            var o = lastBudget;
            // the outputs are reset first so they hold defined values when false is returned.
            p = null; a = Vector3.zero; g = 0;
            // unlike ReadyTerrain, the file name must match exactly, case included, and a plan
            // without a bench never qualifies.
            if (o == null || o.Destination == null || o.Workbench == null || file == null || o.Destination.File != file) return false;
            p = o.Destination; a = o.Anchor; g = o.Rotation;
            return true;
        }

        /// <summary>
        /// starts checking or budgeting an upgrade at a bench; budgetOnly drops the progress notice
        /// and muted also silences the interrupted-record notice.
        /// </summary>
        internal static void Start(Piece workbench, string file, SelectionShape shape,
            bool budgetOnly = false, bool muted = false)
        {
            if (Busy) return;
            cancel = false;
            // the bench, the operation counter and the owner area are recorded before the phase
            // check below, so they are set even when that check refuses the start.
            benchOperation = workbench; operationVersion++; Owner.Use(workbench); Owner.UseArea(shape);
            silent = muted;
            if (Build.Phase != Phase.TurnedOff || Dismantle.IsActive || CopyBlueprint.IsActive)
            { Plugin.Avisar("Finish or cancel the current operation."); return; }
            // the recovery record path depends on Key(); if that file exists, a previous update
            // did not finish.
            daily = Path.Combine(BlueprintData.StateFolder, "atualizacao-" + Key() + ".json");
            // Busy is not yet set here, so this refusal leaves the system idle.
            if (File.Exists(daily)) { if (!muted) Plugin.Avisar("There is an interrupted update. Keep the recovery record before continuing."); return; }
            if (!budgetOnly) Plugin.Avisar("Checking update...");
            // Busy goes up before the coroutine starts, so a second Start returns at once; the
            // coroutine is wrapped by IsProtected.
            Busy = true;
            Plugin.Instancia.StartCoroutine(IsProtected(Prepare(workbench, file, shape, budgetOnly)));
        }

        private static List<BlueprintPart> MissingItems(List<BlueprintPart> add, List<Piece> frees)
        { return PresenceRule.MissingItems(add, frees); }

        /// <summary>
        /// in a repair plan every part is structural; otherwise the category name and part name
        /// decide.
        /// </summary>
        private static bool Structural(BlueprintPart pc)
        {
            return (current != null && current.Repair)
                || DifferentialUpgradeRule.Structural(pc.Piece.m_category.ToString(), pc.Name);
        }

        /// the structural cost: what the walls, roof and their trim still need.
        private static Dictionary<string, int> StructureCost()
        {
            // full cost, not only the recoverable part, and each resource prefab seen is recorded
            // in models.
            return Sum(current.Add.Where(Structural).Select(pc => pc.Piece), false, models);
        }

        /// <summary>
        /// plain case-sensitive substring tests on prefab names, so any name containing "floor"
        /// counts as a floor.
        /// </summary>
        private static bool IsFloor(string name) { return name.Contains("floor"); }
        private static bool IsFire(string name) { return name.Contains("fire_pit") || name.Contains("hearth") || name.Contains("bonfire") || name.Contains("brazier"); }

        /// yes when the chest stands on a floor of the current build.
        private static bool InsideHouse(Piece chest) { return InsideHouse(chest, current); }

        /// <summary>
        /// a chest counts as inside when one of the plan's origin floors, other than itself,
        /// supports its position according to HouseChestsRule, using that floor's x/z extent and
        /// top height.
        /// </summary>
        private static bool InsideHouse(Piece chest, PlanData o)
        {
            if (chest == null || o == null) return false;
            var c = chest.transform.position;
            foreach (var f in o.Origin)
            {
                if (f == null || f == chest || !IsFloor(Utils.GetPrefabName(f.gameObject))) continue;
                var b = BoxOf(f);
                if (HouseChestsRule.Supported(c.x, c.y, c.z,
                    b.min.x, b.max.x, b.min.z, b.max.z, b.max.y)) return true;
            }
            return false;
        }

        /// The bed of the new plan, the one nearest the custom spawn point if there is one.
        private static bool Bed(out Vector3 bed)
        {
            // without a custom spawn every distance is 0, and since 0 < 0 is false, the first bed
            // listed wins; a spawn point exactly at the world origin is treated as none.
            bed = Vector3.zero;
            bool found = false;
            float near = float.MaxValue;
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            var custom = profile != null && profile.HaveCustomSpawnPoint()
                ? profile.GetCustomSpawnPoint() : Vector3.zero;
            foreach (var p in current.Destination.Pieces)
                if (p.Name.Contains("bed"))
                {
                    float d = custom == Vector3.zero ? 0f : (p.Pos - custom).sqrMagnitude;
                    if (!found || d < near) { found = true; near = d; bed = p.Pos; }
                }
            return found;
        }

        /// <summary>
        /// an oriented box: world center, the three rotated unit axes, and half extents measured
        /// along those axes.
        /// </summary>
        private struct Rotated
        {
            public Vector3 Center, X, Y, Z, Half;
            public string Name;
        }

        /// <summary>
        /// only the center and axes are rotated; the half extents stay those of the local bounds.
        /// </summary>
        private static Rotated Rotate(Bounds local, Vector3 pos, Quaternion rot, string name)
        {
            var g = new Rotated();
            g.Center = pos + rot * local.center;
            g.X = rot * Vector3.right; g.Y = rot * Vector3.up; g.Z = rot * Vector3.forward;
            g.Half = local.extents;
            g.Name = name;
            return g;
        }

        /// <summary>
        /// half length of the box's shadow on an axis; a box with half size (1,2,3) rotated 90
        /// degrees about Y projects 3 on world right, because its Z axis now lies along right.
        /// </summary>
        private static float Radius(Rotated g, Vector3 axis)
        {
            return Mathf.Abs(Vector3.Dot(g.X, axis)) * g.Half.x
                 + Mathf.Abs(Vector3.Dot(g.Y, axis)) * g.Half.y
                 + Mathf.Abs(Vector3.Dot(g.Z, axis)) * g.Half.z;
        }

        /// Separating axes over the object's own frame and the target's: if one fits between
        /// them, they do not touch. Projected boxes lose that, as soon as they turn.
        private static bool Touch(Rotated a, Rotated b)
        {
            var d = b.Center - a.Center;
            // up to 15 candidate axes: three face normals from each box plus the cross products of
            // their edges.
            var axes = new List<Vector3> { a.X, a.Y, a.Z, b.X, b.Y, b.Z };
            foreach (var x in new[] { a.X, a.Y, a.Z })
                foreach (var y in new[] { b.X, b.Y, b.Z })
                {
                    var c = Vector3.Cross(x, y);
                    // nearly parallel edge pairs give a near-zero cross product that cannot be
                    // normalized, so they are skipped.
                    if (c.sqrMagnitude > 1e-6f) axes.Add(c.normalized);
                }
            foreach (var axis in axes)
                if (Mathf.Abs(Vector3.Dot(d, axis)) > Radius(a, axis) + Radius(b, axis)) return false;
            return true;
        }

        /// A point under the roof where the chest fits free, away from fires and standing on
        /// a floor of the new house, preferring one near the bed or else near the old spot.
        private static bool PlaceInside(GameObject model, Quaternion rot, Vector3 near, out Vector3 point)
        {
            // a found spot is also reserved in planChests, so later calls in the same run keep
            // clear of it.
            point = Vector3.zero;
            if (model == null) return false;
            var local = BlueprintData.LocalBox(model);
            var floors = new List<Bounds>();
            var obstacles = new List<Rotated>();
            var fires = new List<Vector3>();
            var roofs = new List<Bounds>();
            foreach (var p in current.Destination.Pieces)
            {
                // floors are kept as axis-aligned world bounds; every other piece becomes an
                // oriented obstacle, and a fire or roof also lands in its own list.
                if (IsFloor(p.Name)) floors.Add(p.World);
                else obstacles.Add(Rotate(p.Box, p.Pos, p.Rot, p.Name));
                if (IsFire(p.Name)) fires.Add(p.Pos);
                if (p.Name.Contains("roof")) roofs.Add(p.World);
            }
            foreach (var pc in current.KeptItems)
            {
                if (pc == null) continue;
                var name = Utils.GetPrefabName(pc.gameObject);
                // kept pieces block the chest unless they are floors, while their fires still
                // count for the fire distance.
                if (!IsFloor(name)) obstacles.Add(Rotate(BlueprintData.LocalBox(pc.gameObject), pc.transform.position, pc.transform.rotation, name + " (kept)"));
                if (IsFire(name)) fires.Add(pc.transform.position);
            }
            // additions only block when they are not being taken out.
            foreach (var pc in current.Extras)
                if (pc != null && !current.TakeOut.Contains(pc))
                    obstacles.Add(Rotate(BlueprintData.LocalBox(pc.gameObject), pc.transform.position, pc.transform.rotation,
                        Utils.GetPrefabName(pc.gameObject) + " (addition)"));
            // earlier reserved chest boxes are treated as unrotated obstacles.
            foreach (var r in planChests.Reserved)
                obstacles.Add(Rotate(new Bounds(Vector3.zero, r.size), r.center, Quaternion.identity, "reserved chest"));
            int blockedTouch = 0, blockedFire = 0, blockedFloor = 0, blockedRoof = 0;
            var touchNames = new Dictionary<string, int>();
            bool hasBed = Bed(out var bed);
            // distances are measured to the bed when the new plan has one, else to the given spot.
            var target = hasBed ? bed : near;
            // candidate spots: a 3x3 grid over every floor of the plan
            var candidates = new List<Vector3>();
            // each floor yields nine points at its center and halfway out toward each edge, with
            // the model's local bottom resting on the floor top: a floor top at 0.2 with model
            // bottom -0.5 gives y 0.7.
            foreach (var fb in floors)
                for (int ix = -1; ix <= 1; ix++)
                    for (int iz = -1; iz <= 1; iz++)
                        candidates.Add(new Vector3(fb.center.x + ix * fb.extents.x * 0.5f, fb.max.y - local.min.y,
                            fb.center.z + iz * fb.extents.z * 0.5f));
            // candidates whose bottom sits within 1.2 m of the bed's height come first, then the
            // rest by squared distance to the target.
            candidates.Sort((x, y) =>
            {
                // spots at the bed's height come first
                int bx = hasBed && Mathf.Abs(x.y + local.min.y - bed.y) < 1.2f ? 0 : 1;
                int by = hasBed && Mathf.Abs(y.y + local.min.y - bed.y) < 1.2f ? 0 : 1;
                if (bx != by) return bx.CompareTo(by);
                var dx = x - target; var dy = y - target;
                return dx.sqrMagnitude.CompareTo(dy.sqrMagnitude);
            });
            foreach (var spot in candidates)
            {
                var box = BlueprintData.Transform(local, spot, rot);
                bool supported = false;
                // a roof covers the spot when the spot's x/z lies within the roof bounds and the
                // roof's lowest point is above the chest box.
                foreach (var r in roofs)
                    if (spot.x >= r.min.x && spot.x <= r.max.x && spot.z >= r.min.z && spot.z <= r.max.z && r.min.y > box.max.y)
                    { supported = true; break; }
                if (!supported) { blockedRoof++; continue; }
                var cand = Rotate(local, spot, rot, "chest");
                // shrinking each half extent by 0.06 lets a chest sit flush against walls without
                // counting as a collision.
                cand.Half -= Vector3.one * 0.06f;
                bool free = true;
                foreach (var o in obstacles)
                    if (Touch(cand, o))
                    {
                        free = false;
                        // only collisions within 4 m of the target are tallied by obstacle name,
                        // and only for the log line.
                        if ((spot - target).sqrMagnitude < 16f)
                        { int c; touchNames.TryGetValue(o.Name, out c); touchNames[o.Name] = c + 1; }
                        break;
                    }
                if (!free) { blockedTouch++; continue; }
                bool nearFire = false;
                foreach (var f in fires)
                {
                    float dx = f.x - spot.x, dz = f.z - spot.z;
                    // fires within 3 m horizontally rule the spot out; 9 is that distance squared.
                    if (dx * dx + dz * dz < 9f) { nearFire = true; break; }
                }
                if (nearFire) { blockedFire++; continue; }
                float bottom = box.min.y;
                bool onFloor = true;
                // all four bottom corners must lie over some floor, with a 0.02 margin, whose top
                // is within 0.06 of the box bottom.
                foreach (var c in new[] { new Vector3(box.min.x, 0, box.min.z), new Vector3(box.min.x, 0, box.max.z),
                                          new Vector3(box.max.x, 0, box.min.z), new Vector3(box.max.x, 0, box.max.z) })
                {
                    bool inside = false;
                    foreach (var fb in floors)
                        if (c.x >= fb.min.x - 0.02f && c.x <= fb.max.x + 0.02f && c.z >= fb.min.z - 0.02f && c.z <= fb.max.z + 0.02f
                            && Mathf.Abs(fb.max.y - bottom) < 0.06f) { inside = true; break; }
                    if (!inside) { onFloor = false; break; }
                }
                if (!onFloor) { blockedFloor++; continue; }
                Plugin.Log.LogInfo("Chest inside the house at " + Vector3.Distance(spot, target).ToString("F1")
                    + " m " + (hasBed ? "from the bed" : "from the old spot")
                    + "; refused: " + blockedRoof + " no roof, " + blockedTouch + " collide, " + blockedFire
                    + " near fire, " + blockedFloor + " no floor; near the bed blocked by: "
                    + string.Join(", ", System.Linq.Enumerable.ToArray(
                        System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(
                            System.Linq.Enumerable.OrderByDescending(touchNames, kv => kv.Value), 4),
                            kv => kv.Key + "=" + kv.Value))));
                point = spot; planChests.Reserved.Add(box); return true;
            }
            // no spot passed every test, which includes a plan with no floors.
            return false;
        }

        /// <summary>
        /// the farthest horizontal distance from the anchor to any planned piece, plus 1 m; with no
        /// pieces it is 1.
        /// </summary>
        private static float DestinationRadius()
        {
            float r = 0;
            foreach (var p in current.Destination.Pieces)
            {
                var d = p.Pos - current.Anchor; d.y = 0;
                r = Mathf.Max(r, d.magnitude);
            }
            return r + 1f;
        }

        /// Sets aside the non-structural planned pieces that need a station that is no
        /// longer there.
        private static void DeferWithoutStation()
        {
            // structural parts stay in Add even when their station is missing; only the other
            // parts are moved to PendingItems.
            var missing = new HashSet<string>(AbsentStations().Select(st => st.m_name));
            if (missing.Count == 0) return;
            var outside = current.Add.Where(pc => !Structural(pc) && pc.Piece.m_craftingStation != null && missing.Contains(pc.Piece.m_craftingStation.m_name)).ToList();
            if (outside.Count == 0) return;
            current.PendingItems.AddRange(outside);
            var set = new HashSet<BlueprintPart>(outside);
            current.Add = current.Add.Where(pc => !set.Contains(pc)).ToList();
        }

        /// <summary>
        /// throws when the bench is gone or any origin piece no longer matches its recorded state;
        /// State and Origin are read in parallel by index.
        /// </summary>
        private static void IntactSource()
        {
            if (current == null || current.Workbench == null || !BuildBench.Eh(current.Workbench))
                throw new InvalidOperationException("The bench was removed.");
            for (int i = 0; i < current.Origin.Count; i++)
            {
                ValidatePiece(current.Origin[i]);
                if (!Intact(current.State[i], current.Origin[i])) throw new InvalidOperationException("The build changed. Redo the planning.");
            }
        }

        /// <summary>
        /// same check, but skips pieces whose uid is listed in the record's old items.
        /// </summary>
        private static void KeptSource()
        {
            if (current == null || current.Workbench == null || !BuildBench.Eh(current.Workbench))
                throw new InvalidOperationException("The bench was removed.");
            var kept = new HashSet<string>(record.oldItems.Select(x => x.uid));
            for (int i = 0; i < current.State.Count; i++)
            {
                if (kept.Contains(current.State[i].uid)) continue;
                ValidatePiece(current.Origin[i]);
                if (!Intact(current.State[i], current.Origin[i])) throw new InvalidOperationException("A kept piece was changed during the update.");
            }
        }

        /// <summary>
        /// for each distinct station name that planned parts need, looks for a station of that
        /// name, not being taken out, whose build range reaches the bench horizontally; a range of
        /// 20 with a station 15 m away keeps it.
        /// </summary>
        private static List<CraftingStation> AbsentStations()
        {
            var missing = new List<CraftingStation>();
            // stations that are being taken out do not count as present
            var taken = new HashSet<Piece>(current.TakeOut);
            var bench = current.Workbench.transform.position;
            // the station list is a private static field read by reflection; if that yields null,
            // every needed station is reported absent.
            var all = AccessTools.Field(typeof(CraftingStation), "m_allStations").GetValue(null) as List<CraftingStation>;
            foreach (var station in current.Add.Where(pc => pc.Piece.m_craftingStation != null).Select(pc => pc.Piece.m_craftingStation)
                .GroupBy(st => st.m_name).Select(g => g.First()))
            {
                bool kept = false;
                if (all != null) foreach (var st in all)
                    {
                        if (st == null || st.m_name != station.m_name || taken.Contains(st.GetComponent<Piece>())) continue;
                        float range = st.GetStationBuildRange(); var d = bench - st.transform.position; d.y = 0;
                        if (d.sqrMagnitude < range * range) { kept = true; break; }
                    }
                if (!kept) missing.Add(station);
            }
            return missing;
        }

        private static string MissingStations() { return StationsMessageRule.Create("atualizar", AbsentStations().Select(st => st.m_name).ToList(), Build.Name); }

        /// the resources the pieces cost, per item name; with creditTotal only what is recovered
        private static Dictionary<string, int> Sum(IEnumerable<Piece> pcs, bool creditTotal, Dictionary<string, GameObject> models)
        {
            var total = new Dictionary<string, int>();
            foreach (var p in pcs)
                foreach (var req in p.m_resources)
                {
                    // entries with no item or a non-positive amount add nothing.
                    if (req.m_resItem == null || req.m_amount <= 0) continue;
                    if (creditTotal && !req.m_recover) continue;
                    var name = req.m_resItem.gameObject.name;
                    int n; total.TryGetValue(name, out n);
                    // checked arithmetic, so an overflowing total throws OverflowException instead
                    // of wrapping.
                    total[name] = checked(n + req.m_amount);
                    // the last prefab seen under a name is the one recorded.
                    models[name] = req.m_resItem.gameObject;
                }
            return total;
        }

        /// <summary>
        /// copies an inventory by saving it and loading the bytes into a new inventory of the same
        /// size, so the copy can be changed without touching the original.
        /// </summary>
        private static Inventory CloneOf(Inventory iv)
        {
            var copy = new Inventory("Upgrade", null, iv.GetWidth(), iv.GetHeight());
            copy.Load(new ZPackage(Bytes(iv)));
            return copy;
        }

        private static byte[] Bytes(Inventory iv)
        {
            var pkg = new ZPackage();
            iv.Save(pkg);
            return pkg.GetArray();
        }

        private static bool Equal(byte[] a, byte[] b) { return a.SequenceEqual(b); }

        /// <summary>
        /// overwrites the target with the source's serialized contents, then tells PileTakeAll the
        /// target changed.
        /// </summary>
        private static void Apply(Inventory from, Inventory to)
        {
            to.Load(new ZPackage(Bytes(from)));
            PileTakeAll.Changed(to);
        }

        /// <summary>
        /// removes quantity items carrying the token, stack by stack in list order: stacks of 5 and
        /// 7 with quantity 8 leave the first removed and the second at 4.
        /// </summary>
        private static void TakeOut(Inventory iv, string token, int quantity)
        {
            // iterates over a copy because RemoveItem changes the inventory's own list.
            foreach (var item in new List<ItemDrop.ItemData>(iv.GetAllItems()))
            {
                if (UpgradeMaterial.Token(item) != token) continue;
                int n = Math.Min(item.m_stack, quantity);
                item.m_stack -= n;
                quantity -= n;
                if (item.m_stack == 0) iv.RemoveItem(item);
                if (quantity == 0) return;
            }
            // if the matching stacks run out, this throws, and the stacks already reduced stay
            // reduced.
            if (quantity != 0) throw new InvalidOperationException("Balance changed during the check.");
        }

        /// <summary>
        /// gives the reason Changed would report a chest as changed, in the same order of checks,
        /// or null when it would not; used only for logging.
        /// </summary>
        private static string WhyChanged(Box c)
        {
            if (c.Removed) return null;
            var nv = c.Real != null ? BauDaObra.Rede(c.Real) : null;
            if (c.Real == null) return "gone";
            if (c.Real.IsInUse()) return "in use";
            if (nv == null || !nv.IsValid()) return "no network";
            if (!Resume(nv)) return "no local owner";
            // compares against the state after this update's own edits when there are any, else
            // against the state recorded at planning.
            if (!Equal(c.After ?? c.Before, Bytes(c.Real.GetInventory()))) return "inventory differs";
            return null;
        }

        private static void LogChanged()
        {
            foreach (var box in boxes)
            {
                var why = WhyChanged(box);
                if (why != null)
                    Plugin.Log.LogWarning("Chest " + box.Uid + " recycle=" + box.Recycle + " removed=" + box.Removed + ": " + why);
            }
        }

        /// takes the chest over when nobody else holds it
        private static bool Resume(ZNetView nv)
        {
            if (nv.IsOwner()) return true;
            long owner = nv.GetZDO().GetOwner();
            // only a chest with no owner, owned by the server, or owned by this session is
            // claimed; another peer's chest is left alone.
            if (owner != 0L && owner != Net.ServerId() && owner != ZDOMan.GetSessionID()) return false;
            nv.ClaimOwnership();
            return nv.IsOwner();
        }

        /// <summary>
        /// a chest counts as unchanged only when it still exists, is not in use, has a valid view,
        /// can be owned here, and has identical inventory bytes; removed chests never count as
        /// changed.
        /// </summary>
        private static bool Changed(Box c)
        {
            if (c.Removed) return false;
            var nv = c.Real != null ? BauDaObra.Rede(c.Real) : null;
            if (c.Real != null && !c.Real.IsInUse() && nv != null && nv.IsValid() && Resume(nv))
                return !Equal(c.After ?? c.Before, Bytes(c.Real.GetInventory()));
            return true;
        }

        private static bool PaysRepair(Piece p) { return PaysRepair(p, current); }

        internal static bool PaysBudgetedRepair(Piece p) { return PaysRepair(p, lastBudget); }

        /// a piece outside the new house, and near the bench unless it is a material pile
        private static bool PaysRepair(Piece p, PlanData o)
        {
            if (p == null || o == null || o.Workbench == null) return false;
            // kept pieces and chests standing on the house's floors are never paid to repair.
            if (o.KeptItems.Contains(p) || InsideHouse(p, o)) return false;
            var pos = p.transform.position;
            // pieces other than material piles must lie within 5 m of the bench.
            if (MaterialPiles.Recipe(p) == null && (pos - o.Workbench.transform.position).magnitude > 5f) return false;
            // the new house's footprint is the union of its pieces' world bounds; the piece pays
            // only when its x/z lies outside it.
            var area = o.Destination.Pieces[0].World;
            foreach (var part in o.Destination.Pieces) area.Encapsulate(part.World);
            return !(pos.x >= area.min.x && pos.x <= area.max.x && pos.z >= area.min.z && pos.z <= area.max.z);
        }
    }
}
