/*
 * Opens a blueprint for placement and works out what it needs. Open is a coroutine: it checks that
 * nothing else is busy, asks the network for permission, waits up to five seconds, then gathers
 * the file list and hands it to a selector. Choosing an entry runs Load, which resets the
 * per-blueprint state, starts a ghost and reports piece counts; TakeAim then moves the anchor and
 * ghost along the camera ray, and Pin binds the bench and saves the place. Material, SumSeeds and
 * GroundMaterial add requirements into shared dictionaries, while LinkedChests, TotalStored and
 * RemoveExact read and drain the linked chests and piles. Static fields such as blueprintData,
 * files, index, anchor and Phase carry state between these calls, so a successful Load must come
 * before aiming, pinning or counting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using System.Reflection.Emit;

namespace Architect
{
    internal static partial class Build
    {
        /// <summary>
        /// Yields one frame at a time while waiting for the reply, so it must be started as a
        /// coroutine. On success Phase moves from Opening to Aiming; on any failure after the first
        /// check it ends as TurnedOff.
        /// </summary>
        internal static System.Collections.IEnumerator Open()
        {
            // Any busy subsystem or a failed bench selection stops here, before Phase or the
            // credit dictionary are touched.
            if (Busy || Dismantle.Busy || Transit.IsBusy || PendingComfort.Busy || !BuildBench.PrepareSelection()) yield break;

            shownChestsCredit.Clear();
            Phase = Phase.Opening;
            Net.Ask();

            // Waits at most five seconds of game time. For example, a request at time 100 gives up
            // at 105 and falls through with Net.Responded still false.
            float deadline = Time.time + 5f;
            while (!Net.Responded && Time.time < deadline)
                yield return null;

            // Phase can be changed elsewhere during the wait, so it is reset only if it is still
            // Opening; a newer phase set by other code is left alone.
            if (Phase != Phase.Opening || Player.m_localPlayer == null || !Tools.AssembleInHand())
            {
                if (Phase == Phase.Opening) Phase = Phase.TurnedOff;
                yield break;
            }
            // A timeout also lands here, because Responded is false, and it shows the same refusal
            // message as a denial.
            if (!Net.Responded || !Net.IsActive || !Net.Assemble)
            {
                Phase = Phase.TurnedOff;
                Plugin.Avisar("You can't do that");
                yield break;
            }
            // Transit entries come first and blueprint files follow, so index positions in files
            // follow that order.
            files = Transit.Enumerate();
            files.AddRange(BlueprintData.Enumerate());
            if (files.Count == 0)
            {
                Phase = Phase.TurnedOff;
                Plugin.Avisar("no .blueprint in " + BlueprintData.Folder);
                yield break;
            }
            Phase = Phase.Aiming;
            OpenList();
        }

        /// <summary>
        /// Collects every flag that marks work in progress; Busy also counts a running terrain
        /// reset, and Open refuses to start while either is set.
        /// </summary>
        internal static bool BusyWithoutReset { get { return Phase == Phase.Constructing || counting || buildingNow || preparing || movingChests || BuildUpgrade.Busy || ConsertoObra.Ocupada; } }
        internal static bool Busy { get { return BusyWithoutReset || TerrainResetAdmin.Busy; } }

        internal static void UpdateList()
        {
            files = Transit.Enumerate();
            files.AddRange(BlueprintData.Enumerate());
        }
        /// <summary>
        /// True only when a blueprint is loaded and Transit recognises its file; this switches
        /// ToBuild and SumSeeds into their move-build behaviour.
        /// </summary>
        private static bool InTransit { get { return blueprintData != null && Transit.Eh(blueprintData.File); } }
        private static bool Mold { get { return blueprintData != null && Transit.HasTerrain(blueprintData.File); } }
        internal static void HideForCopy()
        {
            if (ghost != null) ghost.SetActive(false);
            Terrain.Hide();
        }

        /// <summary>
        /// Refreshes the list before showing it, so new or removed files appear. The selector
        /// callback runs Load, and only a successful load, with blueprintData non-null, takes the
        /// tool into use and restores the saved place.
        /// </summary>
        private static void OpenList()
        {
            files = Transit.Enumerate();
            files.AddRange(BlueprintData.Enumerate());
            // Without the tool in hand, the list is still refreshed but no selector opens.
            if (!Tools.AssembleInHand()) return;
            Selector.Open(files, delegate(int i)
            {
                index = i;
                Load();
                if (blueprintData != null)
                {
                    Tools.UseAssemble();
                    PinToSavedPlace();
                }
            });
        }
        /// <summary>
        /// Wraps around in both directions. With 5 files, index 0 and d = -1 gives (0 - 1 + 5) % 5
        /// = 4. Adding Count keeps the result non-negative for any d down to -Count.
        /// </summary>
        private static void Swap(int d)
        {
            if (files.Count == 0) return;
            index = (index + d + files.Count) % files.Count;
            Load();
        }
        /// <summary>
        /// The finally block resets suppressGhost even if Load throws, so later loads still create
        /// a ghost.
        /// </summary>
        private static void LoadWithoutPreview()
        {
            suppressGhost = true;
            try { Load(); }
            finally { suppressGhost = false; }
        }
        /// <summary>
        /// Clears the previous blueprint's ghost, lock, repair key and terrain data first. A failed
        /// read therefore leaves blueprintData null instead of the old blueprint.
        /// </summary>
        private static void Load()
        {
            DestroyGhost();
            shownChestsCredit.Clear();
            blueprintData = null;
            lockedPlace = false;
            RepairMode = false;
            repairKey = null;
            Terrain.Forget();
            // A read error is reported with the file name and leaves blueprintData null, so later
            // callers see nothing loaded.
            try { blueprintData = BlueprintData.Load(files[index]); }
            catch (Exception e) { Plugin.Avisar("could not read " + Path.GetFileName(files[index]) + ": " + e.Message); return; }
            // A blueprint whose pieces are all unknown is dropped, because there would be nothing
            // to place.
            if (blueprintData.Pieces.Count == 0) { Plugin.Avisar(blueprintData.Name + ": no piece the game knows"); blueprintData = null; return; }
            if (!suppressGhost) CreateGhost();
            string msg = blueprintData.Name + ": " + blueprintData.Pieces.Count + " pieces";
            if (blueprintData.Unknown.Count > 0) msg += "\npieces the game does not know (left out): " + string.Join(", ", blueprintData.Unknown.ToArray());
            Plugin.Dizer(msg);
        }

        /// <summary>
        /// Returns without moving anything when there is no camera or the ray hits nothing within
        /// 120 m on the listed layers.
        /// </summary>
        private static void TakeAim()
        {
            if (GameCamera.instance == null) return;
            Transform cam = GameCamera.instance.transform;
            RaycastHit hit;
            if (!Physics.Raycast(cam.position, cam.forward, out hit, 120f, LayerMask.GetMask("terrain", "static_solid", "Default", "piece"))) return;
            // Blueprints with more than 64 pieces need terrain cells first. Until those exist, a
            // preview is requested and this frame's aim is skipped.
            if (blueprintData.Pieces.Count > 64 && Terrain.CellsOf(blueprintData) == null)
            {
                SolicitPreview();
                return;
            }
            Terrain.Assemble(blueprintData);
            Vector3 p = hit.point;
            // 0.0064 is 0.08 squared, so a horizontal shift under 8 cm keeps the previous x and z,
            // and small raycast wobble does not move the ghost.
            if (new Vector2(p.x - anchor.x, p.z - anchor.z).sqrMagnitude < 0.0064f) { p.x = anchor.x; p.z = anchor.z; }
            float suggested;
            // Prefers the height suggested by Terrain.ReadHeight; otherwise uses the ground height
            // minus Terrain.LowestFloor. The user offset adjustY is added in both cases. Example:
            // ground 30, LowestFloor 0.5, adjustY 1 gives y = 30.5.
            p.y = (Terrain.ReadHeight(blueprintData, p, rotation, out suggested) ? suggested : Ground(p) - Terrain.LowestFloor) + adjustY;
            float surface;
            // A successful Encaixe replaces the whole height, including the adjustY offset.
            if (SuporteDaPlanta.Encaixe(blueprintData, p, rotation, out surface)) p.y = surface;
            // 0.0025 is 0.05 squared, so any move of more than 5 cm in 3D tells Terrain the place
            // has changed.
            if ((p - anchor).sqrMagnitude > 0.0025f) Terrain.NewPlace();
            anchor = p;
            if (ghost != null) { ghost.transform.position = anchor; ghost.transform.rotation = Q; }
        }

        /// <summary>
        /// Needs a loaded blueprint and a bench that can link. Analyze runs before the availability
        /// check so the bench can be judged against fresh results.
        /// </summary>
        private static void Pin()
        {
            if (blueprintData == null || !BuildBench.CanLink()) return;
            Analyze();
            if (!BuildBench.Available()) return;
            Phase = Phase.Pinned;
            BenchRequest.BindAssembly(BuildBench.Active, anchor);
            SavePlace();
            Verify();
            // Delays the next analysis by one second after pinning.
            nextAnalysis = Time.time + 1f;
        }

        /// <summary>
        /// Falls back to the point's own y when there is no zone system or no ground height is
        /// found.
        /// </summary>
        internal static float Ground(Vector3 p)
        {
            float h;
            return (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out h)) ? h : p.y;
        }

        /// <summary>
        /// Large blueprints, with more than 64 pieces, go through the preview path and re-request
        /// only when the preview is stale or the timer has passed. Smaller ones hand the
        /// AnalyzeInParts enumerator to BuildWork.Finish.
        /// </summary>
        private static void Analyze()
        {
            if (blueprintData != null && blueprintData.Pieces.Count > 64)
            {
                if (!CurrentPreview || Time.time >= nextAnalysis) SolicitPreview();
                return;
            }
            BuildWork.Finish(AnalyzeInParts());
        }

        private static bool Infeasible(out string because)
        {
            return Terrain.Infeasible(out because);
        }
        private static string TerrainSummary()
        {
            return Terrain.Summary(anchor.y);
        }
        /// <summary>
        /// Adds the stone needed for terrain work under the item's shared name token, the same key
        /// that Material uses, so the totals merge. Example: need holds 10 under that name and
        /// planGround.Stones is 25, so it becomes 35. Nothing is added once the terrain is ready or
        /// no stone is planned.
        /// </summary>
        private static void GroundMaterial(Dictionary<string, int> need, Dictionary<string, GameObject> prefabs)
        {
            if (readyTerrain || planGround == null || planGround.Stones == 0) return;
            GameObject stone = ZNetScene.instance.GetPrefab("Stone");
            // A missing Stone prefab is raised as an exception rather than leaving the need
            // undercounted.
            if (stone == null)
                throw new Exception("Stone unavailable.");
            string name = stone.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            int old; need.TryGetValue(name, out old);
            need[name] = old + planGround.Stones;
            if (prefabs != null) prefabs[name] = stone;
        }
        private static bool IsStructure(BlueprintPart pc)
        {
            return DifferentialUpgradeRule.Structural(pc.Piece.m_category.ToString(), pc.Name);
        }

        /// <summary>
        /// Returns 0 when no blueprint is loaded, when Phase is TurnedOff, or when the name is not
        /// in needs.
        /// </summary>
        internal static int Asks(string name)
        {
            int n;
            return blueprintData != null && Phase != Phase.TurnedOff && needs.TryGetValue(name, out n) ? n : 0;
        }

        /// <summary>
        /// On the first call, builds a set of prefab names from the piece table of every item in
        /// ObjectDB, then reuses that set for every later lookup.
        /// </summary>
        private static bool OnHammer(GameObject prefab)
        {
            if (onHammer == null)
            {
                onHammer = new HashSet<string>();
                if (ObjectDB.instance != null)
                    foreach (GameObject go in ObjectDB.instance.m_items)
                    {
                        ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
                        if (d == null || d.m_itemData.m_shared.m_buildPieces == null) continue;
                        foreach (GameObject pr in d.m_itemData.m_shared.m_buildPieces.m_pieces)
                            if (pr != null) onHammer.Add(pr.name);
                    }
            }
            return onHammer.Contains(prefab.name);
        }

        /// <summary>
        /// Returns null when the piece can be built, otherwise a reason. Results, including null,
        /// are cached per piece name, so repeated pieces are checked once. Gate is checked first;
        /// the enabled and known-recipe checks are skipped when Net.Local is set, but the hammer
        /// check always applies.
        /// </summary>
        private static string Locked(BlueprintPart pc, Player pl, Dictionary<string, string> cache)
        {
            string reason;
            if (cache.TryGetValue(pc.Name, out reason)) return reason;
            string blocked;
            if (!Gate.PermitirPeca(pc.Piece, out blocked))
            {
                cache[pc.Name] = blocked;
                return blocked;
            }
            reason = null;
            if (!Net.Local && !pc.Piece.m_enabled) reason = "desativada";
            else if (!OnHammer(pc.Prefab)) reason = "not on the hammer";
            else if (!Net.Local && !pl.HaveRequirements(pc.Piece, Player.RequirementMode.IsKnown)) reason = "locked (biome/material/bench not yet unlocked)";
            cache[pc.Name] = reason;
            return reason;
        }
        internal static string Name(string token)
        {
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        /// <summary>
        /// Undoes the Q rotation around the anchor to get blueprint-local coordinates, then tests
        /// them against the Total bounds, padded by 0.5 m horizontally and 2 m vertically.
        /// </summary>
        private static bool InZone(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(Q) * (p - anchor);
            Bounds t = blueprintData.Total;
            return q.x > t.min.x - 0.5f && q.x < t.max.x + 0.5f && q.z > t.min.z - 0.5f && q.z < t.max.z + 0.5f && q.y > t.min.y - 2f && q.y < t.max.y + 2f;
        }

        /// <summary>
        /// Takes the farthest horizontal extent on each axis, then adds 1 m. Example: x from -3 to
        /// 5 and z from -4 to 2 gives (5, 4), with magnitude 6.40, so the radius is 7.40.
        /// </summary>
        private static float BlueprintRadius()
        {
            Bounds b = blueprintData.Total;
            return new Vector2(Mathf.Max(Mathf.Abs(b.min.x), Mathf.Abs(b.max.x)), Mathf.Max(Mathf.Abs(b.min.z), Mathf.Abs(b.max.z))).magnitude + 1f;
        }
        private static float BlueprintHeight()
        {
            return Mathf.Max(Mathf.Abs(blueprintData.Total.min.y), Mathf.Abs(blueprintData.Total.max.y)) + 2f;
        }
        /// <summary>
        /// The sphere must reach the corners of the cylinder. Example: radius 7.4 and height 4 give
        /// sqrt(54.76 + 16), about 8.41.
        /// </summary>
        private static float SearchRadius(float radius)
        {
            float height = BlueprintHeight();
            return Mathf.Sqrt(radius * radius + height * height);
        }
        /// <summary>
        /// Searches a sphere, then trims the result to a vertical cylinder of the given radius
        /// around the anchor. Null entries are not removed here.
        /// </summary>
        private static List<Piece> NearbyPieces(float radius)
        {
            List<Piece> list = new List<Piece>();
            Piece.GetAllPiecesInRadius(anchor, SearchRadius(radius), list);
            list.RemoveAll(delegate(Piece p)
            {
                return p != null && new Vector2(p.transform.position.x - anchor.x, p.transform.position.z - anchor.z).sqrMagnitude > radius * radius;
            });
            return list;
        }

        private static List<BlueprintPart> ToBuild(Player pl, out Dictionary<string, string> lockedItems)
        {
            // Large blueprints with a valid preview reuse the checked results. Copies are returned
            // so callers cannot change the cached lists.
            if (previewValid && blueprintData != null && blueprintData.Pieces.Count > 64 && checkedPieces != null)
            {
                lockedItems = new Dictionary<string, string>(lockedChecked);
                return new List<BlueprintPart>(checkedPieces);
            }
            lockedItems = new Dictionary<string, string>();
            Dictionary<string, string> cache = new Dictionary<string, string>();
            List<BlueprintPart> list = new List<BlueprintPart>();
            foreach (BlueprintPart pc in blueprintData.Pieces)
            {
                // Move builds skip the lock check entirely, so no locked reasons are recorded for
                // them.
                string lk = InTransit ? null : Locked(pc, pl, cache);
                if (lk != null) lockedItems[pc.Name] = lk;
                // Kept chests are still checked for locks, but are never queued to be built.
                if (keptChests.ContainsKey(pc)) continue;
                list.Add(pc);
            }
            // In a move build, pieces already placed by the move are matched by rounded key.
            // Otherwise each piece is searched for physically at its blueprint spot.
            if (InTransit)
            {
                HashSet<string> placed = PlacedByChange();
                if (placed.Count > 0)
                {
                    int before = list.Count;
                    list.RemoveAll(delegate(BlueprintPart pc) { return placed.Contains(PieceKey(Utils.GetPrefabName(pc.Prefab), pc.Pos)); });
                    // Logs only when pieces were removed and the remaining count differs from the
                    // last one logged, so a repeated count does not spam the log.
                    if (list.Count < before && list.Count != lastRemaining)
                    {
                        lastRemaining = list.Count;
                        Plugin.Log.LogInfo("Move build: " + (before - list.Count) + " pieces were already in place; building the " + list.Count + " that are missing");
                    }
                }
            }
            else
                list.RemoveAll(delegate(BlueprintPart pc) { return CheckPlaced(pc); });
            return list;
        }

        /// <summary>
        /// Positions are rounded to 0.1 m, so near-equal positions share a key. Example: name at
        /// (1.234, 0, -2.06) gives "name|12|0|-21".
        /// </summary>
        private static string PieceKey(string name, Vector3 p)
        {
            return name + "|" + Mathf.RoundToInt(p.x * 10f) + "|" + Mathf.RoundToInt(p.y * 10f) + "|" + Mathf.RoundToInt(p.z * 10f);
        }
        /// <summary>
        /// Scans 2 m beyond the blueprint radius and keeps only pieces whose ZDO has the
        /// architect_movida flag set.
        /// </summary>
        private static HashSet<string> PlacedByChange()
        {
            HashSet<string> set = new HashSet<string>();
            foreach (Piece p in NearbyPieces(BlueprintRadius() + 2f))
            {
                if (p == null) continue;
                ZNetView nv = p.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !nv.GetZDO().GetBool("architect_movida", false)) continue;
                set.Add(PieceKey(Utils.GetPrefabName(p.gameObject), p.transform.position));
            }
            return set;
        }

        /// <summary>
        /// Applies only to a terrain blueprint that is not in transit and has a sidecar with the
        /// same name and the .natureza extension.
        /// </summary>
        private static void SumSeeds(Dictionary<string, int> need, Dictionary<string, GameObject> prefabs)
        {
            if (blueprintData == null || InTransit || !Mold) return;
            string sidecar = Path.ChangeExtension(blueprintData.File, ".natureza");
            if (!File.Exists(sidecar)) return;
            // Built once: each grown prefab name maps to the resources of the plant piece that
            // grows it. When two plants grow the same prefab, the first one found is kept.
            if (seeds == null)
            {
                seeds = new Dictionary<string, Piece.Requirement[]>();
                if (ObjectDB.instance != null)
                    foreach (GameObject item in ObjectDB.instance.m_items)
                    {
                        ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                        if (drop == null || drop.m_itemData.m_shared.m_buildPieces == null) continue;
                        foreach (GameObject go in drop.m_itemData.m_shared.m_buildPieces.m_pieces)
                        {
                            Plant pl = go != null ? go.GetComponent<Plant>() : null;
                            Piece pc = go != null ? go.GetComponent<Piece>() : null;
                            if (pl == null || pc == null || pl.m_grownPrefabs == null) continue;
                            foreach (GameObject crop in pl.m_grownPrefabs)
                                if (crop != null && !seeds.ContainsKey(crop.name))
                                    seeds[crop.name] = pc.m_resources;
                        }
                    }
            }
            // The text before the first '|' names a grown prefab. Its recipe is added once per
            // line, so each listed plant is charged separately.
            foreach (string linha in File.ReadAllLines(sidecar))
            {
                string nomeP = linha.Split('|')[0];
                Piece.Requirement[] recipe;
                if (!seeds.TryGetValue(nomeP, out recipe) || recipe == null) continue;
                foreach (Piece.Requirement req in recipe)
                {
                    if (req.m_resItem == null || req.m_amount <= 0) continue;
                    string name = req.m_resItem.m_itemData.m_shared.m_name;
                    int old; need.TryGetValue(name, out old);
                    need[name] = old + req.m_amount;
                    if (prefabs != null) prefabs[name] = req.m_resItem.gameObject;
                }
            }
        }

        /// <summary>
        /// Sums every positive requirement across the pieces. Example: two pieces each needing 2 of
        /// one item give 4. When prefabs is given, it records the item prefab for each name.
        /// </summary>
        private static Dictionary<string, int> Material(List<BlueprintPart> pieces, Dictionary<string, GameObject> prefabs)
        {
            Dictionary<string, int> d = new Dictionary<string, int>();
            foreach (BlueprintPart pc in pieces)
                foreach (Piece.Requirement r in pc.Piece.m_resources)
                {
                    if (r.m_resItem == null || r.m_amount <= 0) continue;
                    string n = r.m_resItem.m_itemData.m_shared.m_name;
                    int o; d.TryGetValue(n, out o); d[n] = o + r.m_amount;
                    if (prefabs != null) prefabs[n] = r.m_resItem.gameObject;
                }
            return d;
        }

        /// <summary>
        /// Uses the same preview-or-enumerator split as Analyze, but with VerifyInParts.
        /// </summary>
        private static void Verify()
        {
            if (blueprintData != null && blueprintData.Pieces.Count > 64)
            {
                if (!CurrentPreview || Time.time >= nextAnalysis) SolicitPreview();
                return;
            }
            BuildWork.Finish(VerifyInParts());
        }

        internal static void TurnedOffByServer()
        {
            // A build already under construction is left intact; any other phase is cleared.
            if (Phase != Architect.Phase.Constructing) Clear();
        }

        /// <summary>
        /// Splits n into stacks no larger than the item's maximum stack size, never below 1.
        /// Example: 120 with a maximum of 50 gives 50, 50 and 20. Each stack goes into the
        /// inventory, or is dropped about 1 m above whereAt if there is no inventory or it is full.
        /// </summary>
        internal static void GiveBack(Inventory iv, Vector3 whereAt, GameObject prefab, int n)
        {
            if (prefab == null || n <= 0) return;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) return;
            int stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            while (n > 0)
            {
                int take = Mathf.Min(n, stack);
                if (iv == null || !iv.AddItem(prefab, take))
                {
                    GameObject go = UnityEngine.Object.Instantiate(prefab, whereAt + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity);
                    ItemDrop d = go.GetComponent<ItemDrop>();
                    if (d != null) d.SetStack(take);
                }
                n -= take;
            }
        }

        /// <summary>
        /// Looks for pieces around the active bench, or around the anchor if there is none, within
        /// RaioBau. Suitable chests are marked first, then every marked, owned and accessible chest
        /// is returned.
        /// </summary>
        private static List<Container> LinkedChests()
        {
            List<Container> list = new List<Container>();
            if (blueprintData == null || Player.m_localPlayer == null) return list;
            List<Piece> pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(BuildBench.Active != null ? BuildBench.Active.transform.position : anchor, Plugin.RaioBau.Value, pieces);
            foreach (Piece p in pieces)
            {
                Container c = p != null ? p.GetComponentInChildren<Container>() : null;
                // During repairs, chests inside the blueprint zone, or more than 5 m from the
                // bench, or found when there is no bench, are skipped, so they are neither marked
                // nor used.
                if (c != null && (RepairMode || (ForUpgrade && BuildUpgrade.Repairing)) && (InZone(p.transform.position) || BuildBench.Active == null || Vector3.Distance(p.transform.position, BuildBench.Active.transform.position) > 5f)) continue;
                // Marks only owned, unused, not-kept chests within RaioBau of an active bench.
                if (c != null && !BauDaObra.Eh(c) && !c.IsInUse() && BuildBench.Active != null && Owner.Chest(p) && !keptContainers.Contains(p) && Vector3.Distance(p.transform.position, BuildBench.Active.transform.position) <= Plugin.RaioBau.Value)
                    BauDaObra.Marcar(c);
                if (c != null && BauDaObra.Eh(c) && Owner.Chest(p) && !keptContainers.Contains(p) && Owner.Access(p.transform.position, 0f, false, false))
                    list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// Rebuilds the displayed stock from chest contents plus one recipe amount per build pile,
        /// and stamps the time so TotalShown can throttle refreshes.
        /// </summary>
        private static void UpdateDisplayedStock()
        {
            shownStock.Clear();
            readStock = Time.time;
            shownChestsCredit.Clear();
            foreach (Container c in LinkedChests())
                foreach (ItemDrop.ItemData item in c.GetInventory().GetAllItems())
                {
                    int have; shownStock.TryGetValue(item.m_shared.m_name, out have);
                    shownStock[item.m_shared.m_name] = have + item.m_stack;
                }
            foreach (Piece pile in BuildPiles())
            {
                Piece.Requirement recipe = MaterialPiles.Recipe(pile);
                if (recipe == null || recipe.m_resItem == null) continue;
                string n = recipe.m_resItem.m_itemData.m_shared.m_name;
                int k; shownStock.TryGetValue(n, out k);
                shownStock[n] = k + recipe.m_amount;
            }
        }
        internal static int TotalShown(string name)
        {
            // Refreshes at most every 0.5 s. The chest credit is added on top of the cached stock.
            if (Time.time - readStock > 0.5f) UpdateDisplayedStock();
            int v;
            int chestsCredit; shownChestsCredit.TryGetValue(name, out chestsCredit);
            return (shownStock.TryGetValue(name, out v) ? v : 0) + chestsCredit;
        }

        /// <summary>
        /// Unlike TotalShown, this counts chests and piles live on every call, with no caching.
        /// </summary>
        internal static int TotalStored(string name)
        {
            int n = 0;
            foreach (Container c in LinkedChests())
                n += c.GetInventory().CountItems(name);
            foreach (Piece pile in BuildPiles())
            {
                Piece.Requirement recipe = MaterialPiles.Recipe(pile);
                if (recipe == null || recipe.m_resItem == null) continue;
                if (recipe.m_resItem.m_itemData.m_shared.m_name == name) n += recipe.m_amount;
            }
            return n;
        }

        /// <summary>
        /// Takes exactly n of the named item, first from the chests in list order, then from piles.
        /// It throws if any amount is left over. tookOut is told about each partial take.
        /// </summary>
        private static void RemoveExact(List<Container> list, string name, int n, Action<int> tookOut = null)
        {
            foreach (Container c in list)
            {
                Inventory iv = c.GetInventory();
                int before = iv.NrOfItems();
                // Iterates over a copy, because RemoveItem changes the inventory's own list.
                foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(iv.GetAllItems()))
                {
                    // This break leaves only the item loop, so every container still gets its
                    // emptied check and its PileTakeAll.Changed call.
                    if (n == 0) break;
                    if (it.m_shared.m_name != name) continue;
                    int take = Mathf.Min(n, it.m_stack);
                    it.m_stack -= take;
                    n -= take;
                    if (tookOut != null) tookOut(take);
                    if (it.m_stack == 0) iv.RemoveItem(it);
                }
                // Records chests that this removal took from holding something to being empty.
                if (before > 0 && iv.NrOfItems() == 0) emptiedByBuild.Add(c);
                PileTakeAll.Changed(iv);
            }
            if (n > 0) n = RemoveFromPiles(list, name, n, tookOut);
            if (n != 0) throw new Exception("balance changed while taking out " + name);
        }

        /// <summary>
        /// Repair mode matches on name and position only. Otherwise the piece must also belong to
        /// the blueprint and be within 0.3 degrees of its rotation. Both modes allow a 4 cm
        /// position tolerance.
        /// </summary>
        private static bool AtBlueprintPlace(BlueprintPart pc, Piece p)
        {
            if (RepairMode)
                return p != null && Utils.GetPrefabName(p.gameObject) == pc.Name && Vector3.Distance(p.transform.position, pc.Pos) < 0.04f;
            return p != null && Owner.BlueprintPart(p) && Utils.GetPrefabName(p.gameObject) == pc.Name
                && Vector3.Distance(p.transform.position, pc.Pos) < 0.04f
                && Quaternion.Angle(p.transform.rotation, pc.Rot) < 0.3f;
        }

        private static bool CheckPlaced(BlueprintPart pc)
        {
            List<Piece> hits = new List<Piece>();
            // The search radius of 0.08 is twice the 4 cm match tolerance, so near matches are
            // still found.
            Piece.GetAllPiecesInRadius(pc.Pos, 0.08f, hits);
            foreach (Piece p in hits)
                if (AtBlueprintPlace(pc, p)) return true;
            return false;
        }

        /// <summary>
        /// Reduces each paid balance by the recipe amount, floored at zero. Items that have never
        /// been paid are ignored.
        /// </summary>
        private static void ConsumePaid(Dictionary<string, int> paid, Dictionary<string, int> recipe)
        {
            foreach (KeyValuePair<string, int> req in recipe)
            {
                int balance;
                if (paid.TryGetValue(req.Key, out balance)) paid[req.Key] = Math.Max(0, balance - req.Value);
            }
        }

        /// <summary>
        /// Does nothing when the seed map has not been built or the prefab is unknown. Otherwise it
        /// merges the recipe into one total per material before deducting.
        /// </summary>
        private static void ConsumePaidSeed(Dictionary<string, int> paid, string name)
        {
            Piece.Requirement[] recipe;
            if (seeds == null || !seeds.TryGetValue(name, out recipe) || recipe == null) return;
            Dictionary<string, int> seed = new Dictionary<string, int>();
            foreach (Piece.Requirement r in recipe)
            {
                if (r.m_resItem == null || r.m_amount <= 0) continue;
                string material = r.m_resItem.m_itemData.m_shared.m_name;
                int old; seed.TryGetValue(material, out old);
                seed[material] = old + r.m_amount;
            }
            ConsumePaid(paid, seed);
        }

        /// <summary>
        /// True when the piece is gone, the view is invalid, or the scene has no instance for the
        /// ZDO. With no view and a live piece, it returns false.
        /// </summary>
        internal static bool RemovalConfirmed(Piece p, ZNetView nv, ZDO zdo)
        {
            return p == null || (nv != null && (!nv.IsValid() || (zdo != null && ZNetScene.instance != null && ZNetScene.instance.FindInstance(zdo) == null)));
        }

        /// <summary>
        /// Tries Sprites/Default, then Unlit/Color, and finally Standard.
        /// </summary>
        private static Material Mat(Color c)
        {
            Shader s = Shader.Find("Sprites/Default");
            if (s == null) s = Shader.Find("Unlit/Color");
            Material m = s != null ? new Material(s) : new Material(Shader.Find("Standard"));
            m.color = c;
            return m;
        }

        internal static void EnsureMats()
        {
            // Only matRaise is tested, because all three materials are created together.
            if (matRaise == null)
            {
                matRaise = Mat(new Color(1f, 0.15f, 0.1f, 0.6f));
                matLower = Mat(new Color(1f, 0.6f, 0.1f, 0.6f));
                matChest = Mat(new Color(0.2f, 0.8f, 1f, 0.8f));
            }
        }

        /// <summary>
        /// A null material falls back to the chest colour. New marks are ignored once more than
        /// 3000 exist.
        /// </summary>
        internal static void Tag(Vector3 p, Quaternion q, Material m, float esp)
        {
            EnsureMats();
            if (m == null) m = matChest;
            if (marks.Count > 3000) return;
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider is removed so the marker cube has no physics presence.
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.layer = LayerMask.NameToLayer("ghost");
            go.transform.position = p; go.transform.rotation = q;
            // Widths of 0.5 or more give a column four times as tall as it is wide; smaller values
            // give a flat 0.92 m tile that thick. Example: 0.1 gives (0.92, 0.1, 0.92).
            go.transform.localScale = esp >= 0.5f ? new Vector3(esp, esp * 4f, esp) : new Vector3(0.92f, esp, 0.92f);
            go.GetComponent<Renderer>().sharedMaterial = m;
            marks.Add(go);
        }

        internal static void ClearMarks()
        {
            foreach (GameObject go in marks) if (go != null) UnityEngine.Object.Destroy(go);
            marks.Clear();
        }

        /// <summary>
        /// The ghost root appears at once; its parts are filled in by a coroutine that receives the
        /// ghostVersion current at start.
        /// </summary>
        private static void CreateGhost()
        {
            DestroyGhost();
            if (blueprintData == null) return;
            ghost = new GameObject("Architect_Fantasma");
            ghost.transform.position = anchor; ghost.transform.rotation = Q;
            Plugin.Instancia.StartCoroutine(CreateGhostInParts(blueprintData, ghost, ghostVersion));
        }
        private static void DestroyGhost()
        {
            // Bumping the version before destroying gives each ghost a distinct number from the
            // one a previous coroutine was started with.
            ghostVersion++;
            if (ghost != null) UnityEngine.Object.Destroy(ghost);
            ghost = null;
        }
        /// <summary>
        /// The saved place is stored inside the blueprint state folder.
        /// </summary>
        private static string PlaceFile { get { return Path.Combine(BlueprintData.StateFolder, "lugar.txt"); } }
    }
}
