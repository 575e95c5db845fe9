/*
 * Checks whether the current blueprint can be built at its anchor and what it needs, as a
 * coroutine that hands control back whenever Budget.Finished() reports the frame's share is used
 * up. Work runs in a fixed order: ground preparation and the ground plan, distance and ward
 * checks, indexing parts and existing pieces into cells, chests, locked and still-missing parts,
 * demolition candidates, station availability, and finally material totals against stock. Every
 * finding goes into locals first. Only the last block copies them into the shared static state
 * (problems, info, demolish, chest, stations, PerStation, planGround, needs, needsStructure,
 * readyTerrain), while blueprintIndex and existingIndex are rebuilt during the run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Architect
{
    internal static partial class Build
    {
        // The check runs in frame-sized parts, via the budget; what it finds is kept apart and replaces
        // the shown state only at the end.
        private static IEnumerator VerifyInParts()
        {
            // Set only through the CheckPreparationInParts callback. It decides whether a ground
            // plan is computed and whether stone is added to the material needs.
            bool newTerrainReady = false;
            Transit.GroundPlan newGroundPlan = null;
            var foundProblems = new List<string>();
            var foundInfo = new List<string>();
            var toDemolish = new List<Piece>();
            Container nearestChest = null;
            var stationReady = new Dictionary<string, bool>();
            var perStation = new List<KeyValuePair<string, Dictionary<string, int>>>();
            EnsureMats();
            UpdateRepair();
            foundProblems.Clear();
            foundInfo.Clear();
            toDemolish.Clear();
            nearestChest = null;
            Player player = Player.m_localPlayer;
            // Without a player or blueprint the run ends here. The published fields keep their
            // earlier values, because the copy at the end is never reached.
            if (player == null
                || blueprintData == null)
            {
                foundProblems.Add("no player or no blueprint");
                yield break;
            }
            // An unreleased build is recorded and Net.Ask is called, but the check goes on, so the
            // rest of the report is still built.
            if (!Net.Released() || !Net.Assemble)
            {
                foundProblems.Add("server has not released it");
                Net.Ask();
            }
            // An IEnumerator cannot return a value, so the nested coroutine hands its result back
            // through this lambda.
            yield return CheckPreparationInParts(delegate (bool ready) { newTerrainReady = ready; });
            // When the terrain is ready, an empty plan stands in so that the later reads of Error
            // and Stones have an object.
            newGroundPlan = newTerrainReady
                ? new Transit.GroundPlan()             // the terrain is ready; nothing to prepare
                : null;
            if (!newTerrainReady)
            {
                // The blueprint file is passed only in Mold or RepairMode; a normal build passes
                // null.
                yield return Transit.PlanGroundInParts(Mold || RepairMode ? blueprintData.File : null, anchor, rotation,
                    true, delegate (Transit.GroundPlan plan) { newGroundPlan = plan; });
            }
            if (!newTerrainReady) foundProblems.Add("Ground needs preparing.");
            if (newGroundPlan.Error != null) foundProblems.Add("ground: " + newGroundPlan.Error);
            else if (!Mold && !RepairMode)
            {
                // Feasibility and terrain summaries apply only to a normal build, not to Mold or
                // RepairMode.
                if (Infeasible(out string cannot)) foundProblems.Add("unfeasible ground: " + cannot);
                else if (!Terrain.Released && (!SuporteDaPlanta.Pronto || SuporteDaPlanta.Erro != null))
                {
                    foundProblems.Add("ground: " + TerrainSummary());
                }
                else
                {
                    // A level warning from SuporteDaPlanta is only informational here, never a
                    // blocking problem.
                    if (!Terrain.AllAtLevel && SuporteDaPlanta.Aviso != null) foundInfo.Add(SuporteDaPlanta.Aviso);
                }
            }
            // Distance is measured from the anchor, so a player more than 60 m away fails
            // regardless of blueprint size.
            if (Vector3.Distance(player.transform.position, anchor) > 60) foundProblems.Add("get closer (within 60 m of the center)");

            // Ward at the center and at the corners: building where there is someone else's ward has no permission.
            Bounds total = blueprintData.Total;
            // Offsets in the blueprint's own frame: the center plus the four corners of its bounds
            // on the ground plane. Each is rotated by Q and moved to the anchor before the ward
            // check.
            Vector3[] samples =
            {
                Vector3.zero,
                new Vector3(total.min.x, 0, total.min.z), new Vector3(total.min.x, 0, total.max.z),
                new Vector3(total.max.x, 0, total.min.z), new Vector3(total.max.x, 0, total.max.z),
            };
            foreach (Vector3 sample in samples)
            {
                // Each sample may yield first; the first denied sample adds one problem and stops
                // the loop.
                if (Budget.Finished()) yield return null;
                if (!Owner.Access(anchor + Q * sample, 0f, false, false))
                {
                    foundProblems.Add("the area has a ward that is not yours");
                    break;
                }
            }

            // The blueprint's parts and the pieces already there are placed in cells, once.
            var pieces = NearbyPieces(BlueprintRadius() + 5f);
            // Both indexes are cleared first, so cells from an earlier run do not survive. Entries
            // whose IndexKey matches share one list.
            blueprintIndex.Clear();
            existingIndex.Clear();
            foreach (var p in blueprintData.Pieces)
            {
                if (Budget.Finished()) yield return null;
                var key = IndexKey(p.Pos);
                if (!blueprintIndex.TryGetValue(key, out var list)) blueprintIndex[key] = list = new List<BlueprintPart>();
                list.Add(p);
            }
            foreach (var piece in pieces)
            {
                if (Budget.Finished()) yield return null;
                // A destroyed Unity object compares equal to null, so pieces removed since
                // NearbyPieces are skipped.
                if (piece == null) continue;
                var key = IndexKey(piece.transform.position);
                if (!existingIndex.TryGetValue(key, out var list)) existingIndex[key] = list = new List<Piece>();
                list.Add(piece);
            }

            yield return CatalogChestsInParts(pieces);
            // Only in repair are blueprint parts paired with existing pieces. Otherwise the map
            // stays empty and presence comes from keptChests and PlacedInIndex.
            var present = RepairMode
                ? PresenceRule.Match(blueprintData.Pieces, pieces, 1f)
                : new Dictionary<BlueprintPart, Piece>();
            var structureParts = new List<BlueprintPart>();
            var locked = new Dictionary<string, string>();
            var lockedCache = new Dictionary<string, string>();
            foreach (var part in blueprintData.Pieces)
            {
                if (Budget.Finished()) yield return null;
                if (Budget.Finished()) yield return null;
                // Lock reasons are not gathered in transit. locked is keyed by part name, so parts
                // sharing a name keep only the last reason.
                var why = InTransit ? null : Locked(part, player, lockedCache);
                if (why != null) locked[part.Name] = why;
                // A part still needs building when, in repair, it has no matched piece, or
                // otherwise when it is neither a kept chest nor found placed.
                if (RepairMode ? !present.ContainsKey(part)
                    : !keptChests.ContainsKey(part) && !PlacedInIndex(part)) structureParts.Add(part);
            }
            var benchPosition = BuildBench.Active != null ? BuildBench.Active.transform.position : anchor;
            // In repair every missing part counts toward stations. Otherwise
            // BuildStations.Structure picks a subset relative to the bench, and stationList keeps
            // that subset sorted by BuildStations.Sort.
            HashSet<BlueprintPart> structureGroup = RepairMode
                ? new HashSet<BlueprintPart>(structureParts)
                : BuildStations.Structure(structureParts, benchPosition);
            List<BlueprintPart> stationList = BuildStations.Sort(structureParts.FindAll(delegate (BlueprintPart p) { return structureGroup.Contains(p); }), benchPosition);
            if (locked.Count > 0)
            {
                var list = new List<string>();
                foreach (var entry in locked)
                {
                    if (Budget.Finished()) yield return null;
                    list.Add(entry.Key + " — " + entry.Value);
                }
                // Joined as, for example, "Door — reason; Gate — reason".
                string bloqueios = String.Join("; ", list.ToArray());
                foundProblems.Add("pecas travadas: " + bloqueios);
            }
            BlueprintRadius();
            // In repair nothing in the area is demolished.
            foreach (var piece in pieces)
            {
                if (Budget.Finished()) yield return null;
                // The check sits after the budget check, so in repair the loop may yield once
                // before leaving without demolishing anything.
                if (RepairMode) break;
                if (piece == null || BuildBench.Eh(piece) || !piece.IsPlacedByPlayer()) continue;
                // Outside transit, a piece that belongs to the blueprint and matches it is left
                // standing.
                if (!InTransit && Owner.BlueprintPart(piece) && BlueprintPiece(piece)) continue;
                if (InTransit)
                {
                    var nv = piece.GetComponent<ZNetView>();
                    // In transit, pieces whose ZDO carries the architect_movida flag are skipped.
                    if (nv != null && nv.IsValid() && nv.GetZDO().GetBool("architect_movida", false)) continue;
                }
                // Containers are never put on the demolish list. They only raise a problem when
                // they are not kept, touch the build and cannot be moved.
                var boxInside = piece.GetComponentInChildren<Container>();
                if (boxInside != null)
                {
                    if (!keptContainers.Contains(piece) && InterferesWithBuild(piece) && !CanMoveChest(piece, boxInside))
                    {
                        foundProblems.Add("A container touching the build is in use or not allowed to be moved.");
                    }
                }
                else if (InZone(piece.transform.position))
                {
                    if (Owner.BlueprintPart(piece) || InterferesWithBuild(piece))
                    {
                        toDemolish.Add(piece);
                    }
                }
            }

            int otherPlayers = 0;
            player.GetPlayerID();
            foreach (var piece in toDemolish)
            {
                if (Budget.Finished()) yield return null;
                // A piece destroyed between yields reads as null and asks for a new check.
                if (piece == null)
                {
                    foundProblems.Add("The build changed; check the build again.");
                    continue;
                }
                // Counts pieces that are neither blueprint parts nor removable as admin. With 5 to
                // demolish and 3 such pieces, the info reads "demolir: 5 pieces (3 from other
                // players)".
                if (!Owner.BlueprintPart(piece) && !Owner.DemolishAsAdmin(piece)) otherPlayers++;
                if (!piece.m_canBeRemoved) foundProblems.Add("cannot remove " + Name(piece.m_name) + " that is in the area");
            }
            if (otherPlayers > 0) foundProblems.Add(otherPlayers + " piece(s) from other players in the area; other players' builds are not demolished");
            if (toDemolish.Count > 0) foundInfo.Add("demolir: " + toDemolish.Count + " pieces" + (otherPlayers > 0 ? " (" + otherPlayers + " from other players)" : ""));
            if (!BuildBench.Available()) foundProblems.Add("Use a construction bench of yours.");

            // Availability of each station the structure's parts need.
            var structure = new Dictionary<string, int>();
            stationReady.Clear();
            var built = new List<BlueprintPart>();
            foreach (var part in stationList)
            {
                if (Budget.Finished()) yield return null;
                CraftingStation station = part.Piece.m_craftingStation;
                // built grows in stationList order and is passed to Available, so each check sees
                // the parts already judged ready before it.
                bool ready = InTransit || BuildStations.Available(part.Piece, benchPosition, built);
                if (ready) built.Add(part);
                if (station != null)
                {
                    bool before;
                    // A station's first sighting defaults to true, then each of its parts is ANDed
                    // in. Ready, ready, not ready gives false.
                    if (!stationReady.TryGetValue(station.m_name, out before)) before = true;
                    stationReady[station.m_name] = before && ready;
                    // Only the keys of structure are used later; the 0 just marks a station with
                    // an unready part.
                    if (!ready) structure[station.m_name] = 0;
                }
            }
            // A null message means nothing is missing; in transit the message is dropped.
            string stationsMessage = StationsMessageRule.Create(Texto.T("construir"),
                                                                structure.Keys,
                                                                Name);
            if (stationsMessage != null && !InTransit) foundProblems.Add(stationsMessage);
            // Starting at 1e9 lets the first linked chest always become the nearest; later ones
            // replace it only when strictly closer to the anchor.
            float best = 1e9f;
            foreach (var box in LinkedChests())
            {
                if (Budget.Finished()) yield return null;
                float d = Vector3.Distance(box.transform.position, anchor);
                if (d < best) { best = d; nearestChest = box; }
            }

            var seeds = new Dictionary<string, GameObject>();
            // need covers every missing part and collects item prefabs in seeds; needStructure
            // covers only the station-sorted parts.
            var need = Material(structureParts, seeds);
            var needStructure = Material(stationList, null);
            perStation.Clear();
            SumSeeds(need, seeds);
            SumSeeds(needStructure, null);

            var stationParts = new HashSet<string>();
            foreach (var part in structureParts)
            {
                if (Budget.Finished()) yield return null;
                var cs = part.Piece.m_craftingStation;
                // stationParts.Add returns false on a repeat, so each station with an unready part
                // adds its own cost once. For example, 10 wood is added once to need,
                // needStructure and its per-station counts.
                if (cs == null || !structure.ContainsKey(cs.m_name) || !stationParts.Add(cs.m_name)) continue;
                var station = cs.GetComponent<Piece>();
                if (station == null) continue;
                var counts = new Dictionary<string, int>();
                perStation.Add(new KeyValuePair<string, Dictionary<string, int>>(cs.m_name, counts));
                foreach (var r in station.m_resources)
                {
                    if (Budget.Finished()) yield return null;
                    if (r.m_resItem == null || r.m_amount <= 0) continue;
                    string item = r.m_resItem.m_itemData.m_shared.m_name;
                    int x;
                    need.TryGetValue(item, out x); need[item] = x + r.m_amount;
                    needStructure.TryGetValue(item, out x); needStructure[item] = x + r.m_amount;
                    counts.TryGetValue(item, out x); counts[item] = x + r.m_amount;
                    seeds[item] = r.m_resItem.gameObject;
                }
            }

            // In transit no material is asked for.
            if (InTransit) { need.Clear(); needStructure.Clear(); perStation.Clear(); }

            // The stone the ground needs is counted with the other materials.
            if (!newTerrainReady && newGroundPlan != null && newGroundPlan.Stones > 0)
            {
                // A missing Stone prefab throws and ends the coroutine before anything is
                // published.
                var prefab = ZNetScene.instance.GetPrefab("Stone");
                if (prefab == null) throw new Exception("Stone unavailable.");
                string item = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                int x;
                // With 5 Stone already needed and a plan of 12 stones, the need becomes 17.
                need.TryGetValue(item, out x); need[item] = x + newGroundPlan.Stones;
                needStructure.TryGetValue(item, out x); needStructure[item] = x + newGroundPlan.Stones;
                seeds[item] = prefab;
            }

            // The chest problem is raised only when nothing is linked, something is needed and
            // BuildPiles() is empty. Otherwise needStructure, not need, is compared with the
            // refreshed stock.
            if (nearestChest == null && needStructure.Count > 0 && BuildPiles().Count == 0)
            {
                // The radius is formatted with InvariantCulture and no decimals.
                foundProblems.Add(String.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "no material chest within {0:0} m of the bench", Plugin.RaioBau.Value));
            }
            else
            {
                UpdateDisplayedStock();
                var falta = new List<string>();
                foreach (var entry in needStructure)
                {
                    if (Budget.Finished()) yield return null;
                    int available = TotalShown(entry.Key);
                    // A shortage reads as, for example, "Wood 8/20": available first, then
                    // required.
                    if (available < entry.Value) falta.Add(Name(entry.Key) + " " + available + "/" + entry.Value);
                }
                if (falta.Count > 0) foundProblems.Add("missing materials: " + String.Join(", ", falta.ToArray()));
                else foundInfo.Add("materials available in chests and stacks");
            }

            // Publishing happens only here, after all yields. Lists are cleared and refilled in
            // place, while checkedPieces, lockedChecked, needs and needsStructure take the new
            // objects themselves.
            checkedPieces = structureParts;
            lockedChecked = locked;
            problems.Clear();
            problems.AddRange(foundProblems);
            info.Clear();
            info.AddRange(foundInfo);
            demolish.Clear();
            demolish.AddRange(toDemolish);
            chest = nearestChest;
            stations.Clear();
            foreach (var entry in stationReady) stations[entry.Key] = entry.Value;
            PerStation.Clear();
            PerStation.AddRange(perStation);
            planGround = newGroundPlan;
            needs = need;
            needsStructure = needStructure;
            readyTerrain = newTerrainReady;
        }
    }
}
