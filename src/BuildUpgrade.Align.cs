/*
 * Finds where, and at what yaw, a saved blueprint lines up with pieces already built, and runs
 * these long jobs as guarded coroutines. Align scores up to 64 piece-to-part pairings against a
 * thinned sample of the blueprint. AlignByDoor instead pairs matching doors and breaks ties by
 * fireplace and exit distance. Recognize runs Align over every stored blueprint to pick the best
 * match. The searches yield now and then so the work spreads over frames, and they write their
 * result into the Alignment passed in. IsProtected steps another coroutine, stops it on a newer
 * operation or on cancellation, and on failure reports the error and runs Revert for a paid
 * record.
 */
using BepInEx;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using Object = UnityEngine.Object;

namespace Architect
{
    internal static partial class BuildUpgrade
    {
        private sealed partial class ChestPlan
        {
            /// <summary>
            /// Working lists for a chest plan. Each is a fixed instance filled in place, except
            /// Piles, which can be replaced as a whole.
            /// </summary>
            internal readonly List<Inventory> Outputs = new List<Inventory>();
            internal readonly List<Vector3> Locations = new List<Vector3>();
            internal List<Piece> Piles = new List<Piece>();
            internal readonly List<Box> Mover = new List<Box>();
            internal readonly List<Inventory> MovedItems = new List<Inventory>();
            internal readonly List<Vector3> LocationsInside = new List<Vector3>();
            internal readonly List<Piece> MoveModels = new List<Piece>();
            internal readonly List<Quaternion> MoveRotations = new List<Quaternion>();
            internal readonly List<Bounds> Reserved = new List<Bounds>();
        }

        /// <summary>
        /// Each candidate pose comes from matching one built piece to one blueprint part of the
        /// same prefab name, which fixes an anchor and yaw. The pose is scored by how many built
        /// points the blueprint keeps, and the best pose is written into r.
        /// </summary>
        private static IEnumerator Align(List<Piece> origin, Alignment r)
        {
            var blueprintData = r.BlueprintData;
            var points = Points(origin);
            // Groups the built pieces by prefab name so that a blueprint name can be checked and
            // paired in one lookup.
            var groups = origin.GroupBy(p => Utils.GetPrefabName(p.gameObject))
                                 .ToDictionary(g => g.Key, g => g.ToList());
            var sample = new List<KeyValuePair<Piece, BlueprintPart>>();
            // Names with the smallest product of blueprint count and built count come first, so
            // names with few possible pairings are tried before common ones. The long cast keeps
            // that product from overflowing, and ThenBy fixes the order between equal products.
            foreach (var g in blueprintData.Pieces.GroupBy(pc => pc.Name)
                                                  .Where(g => groups.ContainsKey(g.Key))
                                                  .OrderBy(g => (long)g.Count() * groups[g.Key].Count)
                                                  .ThenBy(g => g.Key))
            {
                // Only the first built piece of each name serves as reference, and pairs stop once
                // 64 are collected.
                var reference = groups[g.Key][0];
                foreach (var part in g.Take(64 - sample.Count))
                    sample.Add(new KeyValuePair<Piece, BlueprintPart>(reference, part));
                if (sample.Count >= 64) break;
            }
            // Keeps every k-th blueprint part, with k = max(1, count/256), so scoring stays near
            // 256 parts. For example, 1000 parts gives k = 3 and keeps 334 parts.
            var subset = blueprintData.Pieces
                                      .Where((pc, i) => i % Math.Max(1, blueprintData.Pieces.Count / 256) == 0)
                                      .ToList();
            var tested = new HashSet<string>();
            int completed = 0, bestCompared = -1;
            foreach (var pair in sample)
            {
                var deltaRotation = pair.Key.transform.rotation * Quaternion.Inverse(pair.Value.LocationRot);
                // Skips pairings whose rotation tilts the up axis by more than 0.1 degrees,
                // because the pose can only turn around the vertical axis.
                if (Vector3.Angle(deltaRotation * Vector3.up, Vector3.up) > 0.1f) continue;
                var rotation = deltaRotation.eulerAngles.y;
                // Chooses the anchor so that the part's local offset, turned by the yaw, lands
                // exactly on the built piece's position.
                var anchor = pair.Key.transform.position - Quaternion.Euler(0, rotation, 0) * pair.Value.Local;
                // Rounds the anchor to 0.05 units and the yaw to 0.1 degrees, so near-identical
                // poses from different pairs are scored only once.
                if (!tested.Add(Mathf.RoundToInt(anchor.x * 20) + "|" + Mathf.RoundToInt(anchor.y * 20) + "|" +
                                Mathf.RoundToInt(anchor.z * 20) + "|" + Mathf.RoundToInt(rotation * 10)))
                    continue;
                // Scores against the thinned subset. The strict comparison keeps the earliest pose
                // when scores tie.
                int compared = DifferentialUpgradeRule.Compare(points, Points(subset, anchor, rotation)).Keep.Count;
                if (compared > bestCompared)
                {
                    bestCompared = compared;
                    r.Anchor = anchor;
                    r.Rotation = rotation;
                }
                // Hands control back after every 8 scored poses.
                if (++completed % 8 == 0) yield return null;
            }
            // Rescores the winning pose against the full blueprint to get the final Note. If no
            // pairing passed the checks, r is left as it was.
            if (bestCompared >= 0)
                r.Note = DifferentialUpgradeRule.Compare(points, Points(blueprintData.Pieces, r.Anchor, r.Rotation)).Keep.Count;
        }

        /// <summary>
        /// Tries only same-named door pairs, each at its exact yaw and turned 180 degrees. The
        /// score decides first; ties go to the closer fireplace centroid, then the smaller exit
        /// distance, then the unreversed yaw.
        /// </summary>
        private static IEnumerator AlignByDoor(List<Piece> origin, Alignment r, Vector3 target)
        {
            var blueprintData = r.BlueprintData;
            var points = Points(origin);
            var originDoors = origin.Where(p => p.GetComponentInChildren<Door>() != null).ToList();
            var blueprintDoors = blueprintData.Pieces.Where(pc => pc.Prefab.GetComponentInChildren<Door>() != null)
                                                      .ToList();
            int completed = 0, bestCompared = -1;
            float bestExit = float.MaxValue, bestFront = float.MaxValue;
            // Starts above both real phases, 0 and 1.
            int bestPhase = 2;
            var originFires = origin.Where(p => IsFire(Utils.GetPrefabName(p.gameObject)))
                                    .Select(p => p.transform.position).ToList();
            var blueprintFires = blueprintData.Pieces.Where(pc => IsFire(pc.Name)).ToList();
            // The centroid of built fire pieces, or the zero vector when there are none.
            var originFront = Vector3.zero;
            foreach (var v in originFires) originFront += v;
            if (originFires.Count > 0) originFront /= originFires.Count;
            var blueprintFront = target;
            var blueprintOrigin = Vector3.zero;
            // The average local offset of all blueprint parts, later placed by each candidate
            // pose.
            foreach (var part in blueprintData.Pieces) blueprintOrigin += part.Local;
            if (blueprintData.Pieces.Count > 0) blueprintOrigin /= blueprintData.Pieces.Count;
            foreach (var doorPiece in originDoors)
            foreach (var doorPart in blueprintDoors)
            {
                if (doorPart.Name != Utils.GetPrefabName(doorPiece.gameObject)) continue;
                var deltaRotation = doorPiece.transform.rotation * Quaternion.Inverse(doorPart.LocationRot);
                if (Vector3.Angle(deltaRotation * Vector3.up, Vector3.up) > 0.1f) continue;
                float exact = DifferentialUpgradeRule.ExactRotation(deltaRotation.eulerAngles.y);
                // Both the matched yaw and its opposite are tried, since a door fits its frame
                // either way round.
                foreach (float rotation in new[] { exact, Mathf.Repeat(exact + 180, 360) })
                {
                    bool reversed = rotation != exact;
                    var anchor = doorPiece.transform.position - Quaternion.Euler(0, rotation, 0) * doorPart.Local;
                    int compared = DifferentialUpgradeRule.Compare(points, Points(blueprintData.Pieces, anchor, rotation)).Keep.Count;
                    // The placed centroid of all blueprint parts under this pose.
                    var blueprintDoor = anchor + Quaternion.Euler(0, rotation, 0) * blueprintOrigin;
                    // The horizontal distance to target is floored to whole units, so small
                    // differences tie and fall through to the next rule.
                    float exit = Mathf.Floor(new Vector2(blueprintDoor.x - blueprintFront.x,
                                                         blueprintDoor.z - blueprintFront.z).magnitude);
                    int phase = reversed ? 1 : 0;
                    float front = 0;
                    // Without fires on both sides, front stays 0 for every pose and never decides
                    // a tie.
                    if (originFires.Count > 0 && blueprintFires.Count > 0)
                    {
                        var blueprintFire = Vector3.zero;
                        foreach (BlueprintPart part in blueprintFires) blueprintFire += anchor + Quaternion.Euler(0, rotation, 0) * part.Local;
                        blueprintFire /= blueprintFires.Count;
                        // Halving before flooring buckets distances into 2-unit steps; for
                        // example, 3.9 becomes 1.
                        front = Mathf.Floor(new Vector2(blueprintFire.x - originFront.x, blueprintFire.z - originFront.z).magnitude / 2f);
                    }
                    if (compared > bestCompared ||
                        (compared == bestCompared && (front < bestFront || (front == bestFront && (exit < bestExit || (exit == bestExit && phase < bestPhase))))))
                    {
                        bestCompared = compared;
                        bestFront = front;
                        bestExit = exit;
                        bestPhase = phase;
                        r.Anchor = anchor; r.Rotation = rotation; r.Note = compared;
                    }
                    // Yields after every 4 poses. Unlike Align, Note is updated with each new best
                    // pose.
                    if (++completed % 4 == 0) yield return null;
                }
            }
        }

        /// <summary>
        /// Runs Align for every stored blueprint, passing its yields through, and copies the
        /// highest-scoring candidate into best. Ties keep the earlier blueprint.
        /// </summary>
        private static IEnumerator Recognize(List<Piece> origin, string file, BlueprintData destination,
                                             Alignment best)
        {
            foreach (var option in BlueprintData.Enumerate())
            {
                string value = option;
                BlueprintData candidateData = null;
                // The blueprint named like file is taken from destination rather than loaded
                // again. A load that throws is logged and skipped.
                bool self = string.Equals(value, file, StringComparison.OrdinalIgnoreCase);
                if (self) candidateData = destination;
                else try { candidateData = BlueprintData.Load(value); }
                     catch (Exception e) { Plugin.Log.LogWarning("Blueprint ignored during recognition: " + e.Message); }
                if (candidateData == null) continue;
                var candidate = new Alignment { File = value, BlueprintData = candidateData };
                var alignment = Align(origin, candidate);
                while (alignment.MoveNext()) yield return alignment.Current;
                Plugin.Log.LogInfo("Recognize " + candidateData.Name + ": " + candidate.Note +
                                   " of " + origin.Count + " pieces; spot " + candidate.Anchor + " rotation " +
                                   candidate.Rotation);
                if (candidate.Note > best.Note)
                { best.Note = candidate.Note; best.File = value; best.BlueprintData = candidateData;
                  best.Anchor = candidate.Anchor; best.Rotation = candidate.Rotation; }
            }
            // Rejects a weak match below max(5, ceil(25% of the smaller piece count)). For
            // example, 40 built pieces against a 100-piece blueprint need a Note of at least 10.
            if (best.BlueprintData != null &&
                best.Note < Math.Max(5, Mathf.CeilToInt(Mathf.Min(origin.Count, best.BlueprintData.Pieces.Count) * 0.25f)))
                best.BlueprintData = null;
        }

        /// <summary>
        /// Steps flow one value at a time and stops it when operationVersion moves on, when cancel
        /// is set, or when the local player is gone or dead.
        /// </summary>
        private static IEnumerator IsProtected(IEnumerator flow)
        {
            Exception error = null;
            bool cancelled = false;
            // A newer operation changes operationVersion. This run then ends quietly, without
            // reporting, reverting or Release.
            int token = operationVersion;
            try
            {
                while (true)
                {
                    if (token != operationVersion) yield break;
                    if (cancel || Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
                    {
                        cancelled = true;
                        break;
                    }
                    object value = null;
                    bool hasValue = false;
                    // MoveNext runs in its own try/catch because C# does not allow yield return
                    // inside a try block that has a catch clause.
                    try
                    {
                        hasValue = flow.MoveNext();
                        if (hasValue) value = flow.Current;
                    }
                    catch (Exception e) { error = e; }
                    if (error != null || !hasValue) break;
                    yield return value;
                }
                // A normal finish leaves here. Only an error or a cancellation reaches the
                // handling below.
                if (error == null && !cancelled) yield break;
                if (error != null)
                {
                    // In silent mode the failure counts as a budget failure. Otherwise it is
                    // logged in full and shown to the player.
                    if (silent) { Plugin.Log.LogInfo("Upgrade budget: " + error.GetBaseException().Message);
                                  PlanUpgrade.BudgetFailed(); }
                    else { Plugin.Log.LogError("Update: " + error);
                           Plugin.Avisar(error.GetBaseException().Message); }
                }
                // If the failing run was a recovery, its record is dropped and the recovery flag
                // cleared, so Revert is not run on it.
                if (recovering)
                {
                    if (error != null) Plugin.Log.LogError("Pending recovery: " + error);
                    record = null; recovering = false;
                }
                // A logout leaves the journal for Recover, once the player is back and the area loaded.
                else if (record != null && record.paid && Player.m_localPlayer != null)
                {
                    // Revert is stepped the same guarded way. If it throws, stepping stops and the
                    // player is told to keep the recovery record.
                    var revert = Revert();
                    try
                    {
                        while (true)
                        {
                            object revertValue = null;
                            bool hasRevertValue = false;
                            try { hasRevertValue = revert.MoveNext(); if (hasRevertValue) revertValue = revert.Current; }
                            catch (Exception e) { Plugin.Log.LogError("Pending recovery: " + e);
                                Plugin.Avisar("Update interrupted; keep the recovery record."); break; }
                            if (!hasRevertValue) break;
                            yield return revertValue;
                        }
                    }
                    finally { ((IDisposable)revert).Dispose(); }
                }
                // Reached after an error or cancellation, once any revert has finished or stopped.
                // The outer finally still disposes flow.
                Release();
            }
            finally { ((IDisposable)flow).Dispose(); }
        }
    }
}
