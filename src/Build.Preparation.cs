using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace Architect
{
    internal static partial class Build
    {
        /// <summary>
        /// Reports through finish instead of a return value, and sets CheckReason only when the
        /// result is false for a stated reason.
        /// </summary>
        private static IEnumerator CheckPreparationInParts(Action<bool> finish)
        {
            CheckReason = null;
            // In repair mode, a blueprint with no heights left to repair counts as prepared
            // without reading any record.
            if (RepairMode && blueprintData != null)
            {
                string repairError;
                var repairHeights = Transit.RepairTargets(blueprintData.File, out repairError);
                if (repairError == null && repairHeights.Count == 0)
                {
                    finish(true);
                    yield break;
                }
            }
            var key = PreparationKey();
            var path = PreparationFile(key);
            if (path == null) { finish(false); yield break; }
            // The record is read again only when the key points to another file; a read error is
            // logged and leaves preparation null, which then fails below.
            if (preparationFile != path)
            {
                preparationFile = path;
                preparation = null;
                try
                {
                    if (File.Exists(path)) preparation = PrepareState.Read(File.ReadAllLines(path));
                }
                catch (Exception ex) { Plugin.Log.LogWarning("Ground preparation: " + ex.Message); }
            }
            if (preparation == null)
            {
                // Without the record of the ground that was left under the work, there is no longer a way to tell which zones were emptied. The heights stored in the piece would be accepted as if all the extra earth of the past sessions were the work itself, with no clue that would allow clearing it. The only consequence is to confirm the preparation once with the help of the bench.
                CheckReason = "no preparation record";
                finish(false);
                yield break;
            }
            if (!HasMark(key))
            {
                CheckReason = "the bench does not have the mark of this preparation";
                finish(false);
                yield break;
            }
            var checks = false;
            // The saved heights must still match the ground before the mark or bench height is
            // trusted.
            yield return preparation.ChecksInParts(key, ReadPrepareHeight, v => checks = v);
            if (!checks) { CheckReason = "the ground heights do not match the preparation"; finish(false); yield break; }
            // A mold and a repair do not use the bench height.
            if (Mold || RepairMode) { finish(true); yield break; }
            // The game only allows interpolating between the corners where it can determine the height, and the preparation can cover zones that are not exactly at that place. The comparison is made, in turn, at the corners actually used.
            var corners = new Dictionary<Vector2Int, float>();
            foreach (var cell in Terrain.Cells)
            {
                // Hands the rest of the frame back to the game whenever the budget runs out.
                if (Budget.Finished()) yield return null;
                if (cell.Type != TerrainOp.Type.Level || !cell.WasRead) continue;
                var vertex = new Vector2Int(EarthworkRule.Vertex(cell.W.x), EarthworkRule.Vertex(cell.W.z));
                var h = anchor.y + cell.Base;
                // Several level cells can share one vertex; the lowest base wins, so one higher
                // cell cannot hide a dip.
                corners[vertex] = corners.TryGetValue(vertex, out var old) ? Mathf.Min(old, h) : h;
            }
            yield return Transit.AdjustRotationInParts(corners, anchor, rotation, false);
            foreach (var c in corners)
            {
                if (Budget.Finished()) yield return null;
                var h = ReadPrepareHeight(c.Key.x, c.Key.y);
                // Vertices whose height cannot be read are skipped; the others must be within 0.05
                // of the target.
                if (h != null && Mathf.Abs(h.Value - c.Value) > 0.05f)
                {
                    CheckReason = "the ground under the build is not at the build height";
                    finish(false);
                    yield break;
                }
            }
            finish(true);
        }

        /// <summary>
        /// Throws on failure so the caller can tell a ground change that was never recorded.
        /// </summary>
        private static IEnumerator SavePrepareInParts(Transit.GroundPlan plan)
        {
            var prep = new PrepareState { Key = PreparationKey() };
            foreach (var c in plan.Targets)
            {
                if (Budget.Finished()) yield return null;
                prep.Targets[new PrepareState.Point(c.Key.x, c.Key.y)] = c.Value;
            }
            // With no plan targets, the current height of every cell vertex becomes the record.
            if (prep.Targets.Count == 0)
            {
                foreach (var c in Terrain.Cells)
                {
                    if (Budget.Finished()) yield return null;
                    int x = EarthworkRule.Vertex(c.W.x), z = EarthworkRule.Vertex(c.W.z);
                    var h = ReadPrepareHeight(x, z);
                    // Saving part of the area would leave a record that later checks could never
                    // confirm.
                    if (h == null) throw new Exception("Terrain unloaded.");
                    prep.Targets[new PrepareState.Point(x, z)] = h.Value;
                }
            }
            if (prep.Targets.Count == 0) throw new Exception("The build has no loaded terrain.");
            var checks = false;
            // The file is written only after the game reports the heights, so it never records
            // ground that is not there yet.
            yield return prep.ChecksInParts(prep.Key, ReadPrepareHeight, v => checks = v);
            if (!checks) throw new Exception("The game has not confirmed the prepared heights yet. Check the zone borders and try again.");

            var path = PreparationFile(prep.Key);
            if (path == null) throw new Exception("Bench unavailable.");
            prep.Persist(path);
            // The assembly area receives its mark too, because the build can be closed and opened there without moving the bench.
            foreach (var p in new[] { BuildBench.Active, BenchRequest.Assembly })
            {
                if (Budget.Finished()) yield return null;
                if (p == null) continue;
                var nv = p.GetComponent<ZNetView>();
                if (nv == null || nv.IsValid() == false) continue;
                // The mark is written only after ownership is claimed.
                nv.ClaimOwnership();
                nv.GetZDO().Set(PrepareMark, prep.Key);
            }
            // Memory state changes only after the file and marks are written, so an exception
            // above leaves the previous record in use.
            preparation = prep;
            preparationFile = path;
            lockedPlace = true;
            SavePlace();
            readyTerrain = true;
        }

        private static IEnumerator DismantleBelowAndPrepare(List<Piece> pieces)
        {
            // Guard against running twice; the finally block always clears it.
            if (dismantlingBelow) yield break;
            dismantlingBelow = true;
            try
            {
                // Chests used by the assembly area are not destroyed with the work. The source material is moved to the chest that already has room, and if it doesn't fit, it is dropped among the destroyed pieces, never on something that isn't going to be removed.
                var outside = new HashSet<Piece>(pieces);
                // Chests that belong to pieces in the list are left out, so nothing is moved into
                // a chest that is about to be destroyed.
                var chests = LinkedChests().Where(c => c != null && outside.Contains(c.GetComponentInParent<Piece>()) == false).ToList();
                var done = 0;
                foreach (var piece in pieces)
                {
                    if (piece == null) continue;
                    var nv = piece.GetComponent<ZNetView>();
                    if (nv == null || nv.IsValid() == false) continue;
                    nv.ClaimOwnership();
                    var position = piece.transform.position;
                    // The material stays with the work; it does not disappear, but does not block the confirmation of the preparation.
                    var inventory = piece.GetComponentInChildren<Container>();
                    if (inventory != null && inventory.GetInventory() != null)
                    {
                        // The items are copied to a list first because the inventory is emptied
                        // afterwards.
                        foreach (var record in inventory.GetInventory().GetAllItems().ToList())
                        {
                            var moved = false;
                            // The first chest that accepts the item takes it; the rest are not
                            // tried.
                            foreach (var chest in chests) if (chest.GetInventory().AddItem(record.Clone())) { moved = true; break; }
                            if (moved == false) ItemDrop.DropItem(record, record.m_stack, position + Vector3.up, Quaternion.identity);
                        }
                        inventory.GetInventory().RemoveAll();
                    }
                    // The recoverable part of the cost is returned to the chests or dropped at the destruction site. Materials not recoverable, such as a sacrificial resource, stay with the game.
                    foreach (var req in piece.m_resources)
                    {
                        if (req.m_resItem == null || req.m_recover == false || req.m_amount <= 0) continue;
                        // All returned costs go to the first remaining chest, or to the piece's
                        // own position when there is none.
                        GiveBack(chests.Count > 0 ? chests[0].GetInventory() : null, chests.Count > 0 ? chests[0].transform.position : position, req.m_resItem.gameObject, req.m_amount);
                    }
                    Plugin.Log.LogInfo("Build: dismantling " + Utils.GetPrefabName(piece.gameObject) + " at " + position.ToString("F1") + " (under the build; owner " + piece.GetCreator() + ")");
                    ZNetScene.instance.Destroy(piece.gameObject);
                    // After every fifth destroy, one frame passes.
                    if (++done % 5 != 0) continue;
                    // Groups of five with a frame between them: calling the Destroy RPC for all the obstructions in only one frame loses most of the requests.
                    yield return null;
                }
                Terrain.NewPlace();
                Transit.ForgetPlan();
                // The ghost of the emptied zones disappears: the plan on the screen already describes the level, and it will be recalculated when the game has erased the old pieces.
                planGround = null;
                // The flatten order waits for these erases to be confirmed.
                yield return new WaitForSeconds(1.5f);
                Analyze();
                Verify();
                // Analysis is repeated once per second for at most 60 seconds while the plan is
                // missing, still calculating, or the blueprint support is not ready.
                var deadline = Time.unscaledTime + 60f;
                while (Time.unscaledTime < deadline && (planGround == null || (planGround.Error != null && planGround.Error.StartsWith("Calculating")) || (!RepairMode && !SuporteDaPlanta.Pronto)))
                {
                    yield return new WaitForSeconds(1f);
                    Analyze();
                    Verify();
                }
            }
            finally
            {
                dismantlingBelow = false;
            }
            // This runs only after the flag is cleared and only if the loop above finished without
            // throwing.
            PrepareTerrain();
        }

        // The confirmation of the zones is sent to the single-threaded work of the preparation; the frames stay with the game while the answers arrive.
        private static IEnumerator SaveProtectedPrep(Transit.GroundPlan plan)
        {
            var work = BuildWork.Traverse(SavePrepareInParts(plan));
            try
            {
                for (; ; )
                {
                    bool next;
                    // Any exception stops the work, and the loop ends instead of passing the
                    // exception on.
                    try { next = work.MoveNext(); }
                    catch (Exception ex)
                    {
                        // The file records only what the level of the zones considered confirms. If the order was interrupted, the terrain may already have been changed; the bench keeps the hold but does not leave the use of the piece available.
                        readyTerrain = false;
                        Plugin.Log.LogError("Confirmation of already applied ground: " + ex);
                        Plugin.Avisar("The ground was changed, but the preparation could not be confirmed. Check the bench and try again.");
                        break;
                    }
                    if (next == false) break;
                    yield return work.Current;
                }
            }
            finally
            {
                ((IDisposable)work).Dispose();
            }
        }

        // The check of the blueprint and the removal of the competing pieces are then done without blocking the frames. If any of this fails, the bench remains with an explanation instead of opening an excavation based on the old plan.
        private static IEnumerator PrepareAfterRead(string key)
        {
            // Large blueprints are checked across frames; smaller ones are analysed in this frame.
            if (blueprintData != null && blueprintData.Pieces.Count > 64)
            {
                var check = BuildWork.Traverse(CheckInParts());
                var completed = true;
                try
                {
                    for (; ; )
                    {
                        bool next;
                        try { next = check.MoveNext(); }
                        catch (InvalidOperationException) { completed = false; break; }
                        if (next == false) break;
                        yield return check.Current;
                    }
                }
                finally
                {
                    ((IDisposable)check).Dispose();
                }
                if (completed == false)
                {
                    if (!RetryGround(key)) Plugin.Avisar("The ground or the build changed; check the bench.");
                    yield break;
                }
            }
            else
            {
                Analyze();
                Verify();
            }
            // If the place or bench changed while the check ran, nothing is started for the old
            // key.
            if (key == PreparationKey())
            {
                // A plan blocked only by existing construction goes to the dismantling path,
                // unless dismantling is already running.
                if (dismantlingBelow == false && planGround != null && planGround.Error != null && planGround.Error.Contains("existing construction under") && ObstructingPieces().Count > 0)
                {
                    PrepareTerrain();
                }
                else
                {
                    var failure = PrepareBlock();
                    if (failure != null) Plugin.Avisar(failure);
                    else Plugin.Instancia.StartCoroutine(ProtectedPreparation());
                }
            }
        }

        private static IEnumerator ProtectedPreparation()
        {
            if (preparing) yield break;
            preparing = true;
            // Snapshots taken here; any change to them before a step stops the preparation.
            var version = actionVersion;
            var holder = BuildBench.Active;
            var key = PreparationKey();
            var work = BuildWork.Traverse(PrepareTerrainFlow());
            try
            {
                for (; ; )
                {
                    if (version != actionVersion || Player.m_localPlayer == null || Player.m_localPlayer.IsDead() || Phase != Phase.Pinned || holder != BuildBench.Active || key != PreparationKey())
                    {
                        break;
                    }
                    object current = null;
                    bool next;
                    // Current is read inside the try so an exception from it is also caught.
                    try { next = work.MoveNext(); if (next) current = work.Current; }
                    catch (Exception ex) { Plugin.Log.LogError("Prepare ground: " + ex); Plugin.Avisar("Preparation interrupted; check the ground and the bench material."); break; }
                    if (next == false) break;
                    yield return current;
                }
            }
            finally
            {
                ((IDisposable)work).Dispose();
                // These are reset however the loop ended, including when the flow was stopped
                // early.
                preparing = false;
                nextAnalysis = 0f;
            }
        }
    }
}
