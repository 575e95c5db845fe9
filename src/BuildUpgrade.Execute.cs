using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Architect
{
    internal static partial class BuildUpgrade
    {
        /// <summary>
        /// A piece the plan keeps as an addition: it stands in the area or beside it and the plan
        /// neither takes it out nor matches it, so it is not spent as a material pile.
        /// </summary>
        private static bool IsPlan(Piece p)
        {
            return p != null && current != null && (current.Origin.Contains(p) || current.Extras.Contains(p));
        }

        /// <summary>
        /// A chest the upgrade takes down that can be stood again, with what it holds, inside the
        /// new house.
        /// </summary>
        private static bool BoxCanMove(Box c)
        {
            var p = c.Real != null ? c.Real.GetComponent<Piece>() : null;
            return p != null && current.TakeOut.Contains(p) && ChestCanRecycle(p);
        }

        /// <summary>
        /// Keeps the way into the new house clear: no leftover chest within 3 m of one of its doors,
        /// measured horizontally.
        /// </summary>
        private static bool AwayFromDoors(Vector3 spot)
        {
            foreach (var p in current.Destination.Pieces)
                if (p.Prefab != null && p.Prefab.GetComponentInChildren<Door>() != null
                    && new Vector2(p.Pos.x - spot.x, p.Pos.z - spot.z).sqrMagnitude < 9f) return false;
            return true;
        }

        /// <summary>
        /// The player may build at the spot: no ward of someone else covers it.
        /// </summary>
        private static bool Authorized(Vector3 spot) { return Owner.Access(spot, 0f, false, false); }

        /// <summary>
        /// Applies the confirmed plan: pays from the chests, takes down what leaves, places what is
        /// new and stores the balance. The journal is written before every step that changes the
        /// world, so Revert, or Recover after a crash, can put everything back as it was.
        /// </summary>
        private static IEnumerator Execute()
        {
            executing = true;
            label = "Checking";
            doneItems = total = 0;
            if (!Net.Released() || !Net.Assemble || !Net.Dismantle)
                throw new InvalidOperationException("The server did not authorize the update.");
            IntactSource();
            // This time the chests are taken over, and the plan is made again on what they hold
            // now, with places for the leftover chests.
            CollectBoxes(true);
            yield return null;
            var recycling = PlanRecycling();
            while (recycling.MoveNext()) yield return recycling.Current;
            foreach (var c in boxes)
                if (Changed(c)) { LogChanged(); throw new InvalidOperationException("A chest changed during the check. Nothing was consumed."); }

            // What leaves: the pieces the plan takes out and the chests recycled to pay.
            var removal = new List<Piece>(current.TakeOut);
            foreach (var c in boxes.Where(b => b.Recycle))
            {
                var p = c.Real.GetComponent<Piece>();
                if (p != null && !removal.Contains(p)) removal.Add(p);
            }
            foreach (var p in removal) ValidatePiece(p);

            // The server sees every piece that goes in or out before anything is consumed.
            var authorized = AuthorizedPieces();
            string gateToken = Gate.Pedir(authorized, removal);
            float until = Time.time + 8f;
            while (!Gate.Respondeu(gateToken) && Time.time < until) yield return null;
            IntactSource();
            foreach (var c in boxes)
                if (Changed(c)) { LogChanged(); throw new InvalidOperationException("A chest changed during the check. Nothing was consumed."); }
            if (!Gate.Consumir(gateToken, authorized, removal, out string refused))
                throw new InvalidOperationException(refused);

            record = new Record
            {
                world = Net.WorldId(),
                player = Player.m_localPlayer.GetPlayerID().ToString(),
                bench = Uid(current.Workbench),
                token = Guid.NewGuid().ToString("N"),
                phase = "pay",
                file = current.Destination.File,
                hash = current.Hash,
                center = current.Anchor,
                oldItems = removal.Select(Persist).ToList(),
                originalBoxes = boxes.Select(c => new SavedInventory { uid = c.Uid, data = Convert.ToBase64String(c.Before) }).ToList(),
                stockBefore = Lines(Count(boxes.Select(c => c.Real.GetInventory()))),
                newCost = Lines(planChests.Cost),
                recoveredCredit = Lines(planChests.Credit),
                removal = Lines(Sum(removal, true, models)),
                recycledStock = Lines(Count(boxes.Where(c => c.Recycle).Select(c => c.Paid))),
                finalBalance = Lines(Count(boxes.Where(c => !c.Recycle).Select(c => c.Final)
                    .Concat(planChests.MovedItems).Concat(planChests.Outputs)))
            };
            // Paid is written before the chests change, so an interruption from here on is always
            // undone from the original contents.
            record.paid = true;
            Save();

            label = "Paying";
            foreach (var c in boxes)
            {
                // Someone else's chests are never drained.
                if (c.Foreign) continue;
                Apply(c.Paid, c.Real.GetInventory());
                c.After = Bytes(c.Real.GetInventory());
            }

            record.phase = "remove";
            Save();
            label = "Dismantling";
            total = removal.Count + current.Add.Count;
            foreach (var p in removal)
            {
                if (!Net.Released() || !Net.Assemble || !Net.Dismantle)
                    throw new InvalidOperationException("Update interrupted by the server.");
                if (p == null) { doneItems++; continue; }
                var box = boxes.FirstOrDefault(c => c.Real != null && c.Real.GetComponent<Piece>() == p);
                if (box != null)
                {
                    // Its content is already in the plan: moved with it, or stored elsewhere.
                    box.Real.GetInventory().RemoveAll();
                    box.Removed = true;
                    box.Recycle = true;
                }
                var nv = p.GetComponent<ZNetView>();
                var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                var wear = p.GetComponent<WearNTear>();
                if (wear != null) OperationWithoutEffects.Remove(wear);
                else if (nv != null && nv.IsValid())
                {
                    nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(p.gameObject);
                }
                float gone = Time.time + 5f;
                while (!Build.RemovalConfirmed(p, nv, zdo) && Time.time < gone) yield return null;
                if (!Build.RemovalConfirmed(p, nv, zdo))
                    throw new InvalidOperationException("A piece could not be removed.");
                doneItems++;
                while (BuildPace.Removal.Wait(BuildPace.TakeOut)) yield return null;
            }

            KeptSource();
            record.phase = "build";
            Save();
            label = "Building";
            foreach (var part in current.Add)
            {
                if (!Net.Released() || !Net.Assemble)
                    throw new InvalidOperationException("Update interrupted by the server.");
                while (Budget.Finished() || BuildPace.Placement.Wait(BuildPace.Place)) yield return null;
                // Pieces already at the spot are noted, so the new one is told apart from them.
                var ids = new HashSet<string>();
                var nearby = new List<Piece>();
                Piece.GetAllPiecesInRadius(part.Pos, 0.1f, nearby);
                foreach (var old in nearby) ids.Add(Uid(old));
                OperationWithoutEffects.Place(Player.m_localPlayer, part.Piece, part.Pos, part.Rot);
                nearby.Clear();
                Piece.GetAllPiecesInRadius(part.Pos, 0.1f, nearby);
                var made = nearby.FirstOrDefault(p => p != null && !ids.Contains(Uid(p)) && Uid(p) != ""
                    && Utils.GetPrefabName(p.gameObject) == part.Name);
                if (made == null) throw new InvalidOperationException("Could not place " + Build.Name(part.Piece.m_name) + ".");
                // The token tags the piece as this job's, so Revert finds it even if the journal
                // was not saved after it.
                made.GetComponent<ZNetView>().GetZDO().Set("architect_upgrade_tx", record.token);
                record.newOnes.Add(Uid(made));
                newOnes.Add(made.gameObject);
                if (++doneItems % 8 == 0) Save();
            }

            // The kept chests are rewritten with their final balance, so nobody may have touched
            // them since they paid.
            foreach (var c in boxes.Where(b => !b.Recycle))
                if (Changed(c)) { LogChanged(); throw new InvalidOperationException("Do not interact with the chests during the update."); }
            record.phase = "store";
            Save();
            label = "Storing";
            var storing = StoreBalance();
            while (storing.MoveNext()) yield return storing.Current;

            // What was put off waits at the bench for furnishing.
            if (current.PendingItems.Count > 0)
                PendingComfort.Save(current.Destination.Name, current.Anchor, DestinationRadius(),
                    current.Destination.Pieces.Where(Structural).ToList(), current.PendingItems,
                    current.Destination.Pieces.Where(pc => !Structural(pc) && !current.PendingItems.Contains(pc)).ToList());
            record.phase = "done";
            try { File.Delete(daily); }
            catch (Exception e) { Plugin.Log.LogWarning("Update journal: " + e.Message); }
            Net.Register("upgrade " + current.Destination.Name + ": removed " + removal.Count + ", placed " + current.Add.Count
                + ", chests " + planChests.Outputs.Count + " new and " + planChests.Mover.Count + " moved");
            Plugin.Avisar(current.Repair ? Text.T("Repair done.") : Text.T("Update done."));
            ForgetTerrainUp();
            PlanUpgrade.EndFromBench(current.Workbench);
            BenchRequest.CancelAssemblyLink();
            record = null;
            lastBudget = null;
            Release();
        }

        /// <summary>
        /// An update cut off by a crash or a logout is undone from its journal once the player is
        /// back near it and its area has loaded.
        /// </summary>
        private static IEnumerator Recover(Vector3 c)
        {
            float until = Time.time + 10f;
            while (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(c) && Time.time < until) yield return null;
            // Pieces arrive a little after their zone.
            yield return new WaitForSeconds(2f);
            Plugin.Log.LogInfo("Update journal: interrupted in phase " + record.phase + "; undoing it.");
            // Nothing was changed before the journal said paid, so such a journal is only dropped.
            if (record.paid) yield return Revert();
            else
            {
                File.Delete(daily);
                record = null;
                pending = null;
            }
            recovering = false;
            Release();
        }

        /// <summary>
        /// Puts the world back as the journal found it: the job's new pieces out, the old pieces
        /// back with their saved data, the chests with their contents from before paying.
        /// </summary>
        private static IEnumerator Revert()
        {
            var r = record;
            label = "Undoing";
            var news = new HashSet<string>(r.newOnes);
            var near = new List<Piece>();
            // The same reach Holding keeps standing around a pending journal.
            Piece.GetAllPiecesInRadius(r.center, 90f, near);
            foreach (var p in near)
            {
                if (Budget.Finished()) yield return null;
                var nv = p != null ? p.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid()) continue;
                if (!news.Contains(Uid(p)) && nv.GetZDO().GetString("architect_upgrade_tx", "") != r.token) continue;
                // A new chest holds only what the plan moved into it; the originals come back below.
                var inside = p.GetComponentInChildren<Container>();
                if (inside != null) inside.GetInventory().RemoveAll();
                var wear = p.GetComponent<WearNTear>();
                if (wear != null) OperationWithoutEffects.Remove(wear);
                else { nv.ClaimOwnership(); ZNetScene.instance.Destroy(p.gameObject); }
            }
            yield return new WaitForSeconds(0.5f);

            var restored = new Dictionary<string, Piece>();
            foreach (var s in r.oldItems)
            {
                if (Budget.Finished()) yield return null;
                var here = new List<Piece>();
                Piece.GetAllPiecesInRadius(s.pos, 0.1f, here);
                // Two pieces may share a spot, so it is complete only with as many as were saved.
                if (here.Count(x => InPlace(x, s.name, s.pos)) >= Math.Max(1, s.samePlace)) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(s.name);
                if (prefab == null) { Plugin.Log.LogWarning("Undo update: no model for " + s.name); continue; }
                GameObject made = Object.Instantiate(prefab, s.pos, s.rot);
                var nv = made.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && !string.IsNullOrEmpty(s.data))
                {
                    nv.GetZDO().Deserialize(new ZPackage(Convert.FromBase64String(s.data)));
                    nv.GetZDO().SetPosition(s.pos);
                    nv.GetZDO().SetRotation(s.rot);
                    // The live Piece keeps its own creator, so it is read back from the restored data.
                    var piece = made.GetComponent<Piece>();
                    if (piece != null) AccessTools.Field(typeof(Piece), "m_creator").SetValue(piece, nv.GetZDO().GetLong(ZDOVars.s_creator, 0L));
                }
                var back = made.GetComponent<Piece>();
                if (back != null) restored[s.uid] = back;
            }

            near.Clear();
            Piece.GetAllPiecesInRadius(r.center, 90f, near);
            foreach (var saved in r.originalBoxes)
            {
                Piece p;
                if (!restored.TryGetValue(saved.uid, out p)) p = near.FirstOrDefault(x => x != null && Uid(x) == saved.uid);
                var c = p != null ? p.GetComponentInChildren<Container>() : null;
                if (c == null) { Plugin.Log.LogWarning("Undo update: chest " + saved.uid + " not found"); continue; }
                var nv = BauDaObra.Rede(c);
                if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
                var iv = c.GetInventory();
                Apply(ByteCopy(Convert.FromBase64String(saved.data), iv.GetWidth(), iv.GetHeight()), iv);
            }

            File.Delete(daily);
            record = null;
            pending = null;
            Net.Register("upgrade undone: " + r.oldItems.Count + " pieces back, " + r.newOnes.Count + " removed");
            Plugin.Avisar(Text.T("The update was undone."));
        }
    }
}
