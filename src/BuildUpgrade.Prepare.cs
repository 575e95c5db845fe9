/*
 * Prepares an upgrade of the player's build to a blueprint file as a coroutine that throws
 * InvalidOperationException with a player-facing message on any failure. It checks server
 * authorization, gathers the area's pieces, aligns them to the blueprint, and applies the player's
 * chosen spot, turn and offset before positioning the blueprint. It then diffs existing pieces
 * against the positioned blueprint into keep, remove, extras and add lists, and stores the plan in
 * the shared current and lastBudget fields. Budget-only runs stop after costing and Release; real
 * runs also check stations, support and materials before a confirmation dialog starts Execute.
 * DeferComfort trims the add list to what the chests can pay for.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Architect
{
    internal static partial class BuildUpgrade
    {
        /// <summary>
        /// When budgetOnly is true, content checks, station deferral, the missing-station and
        /// support checks, and the confirmation dialog are all skipped, and the coroutine ends with
        /// Release.
        /// </summary>
        private static IEnumerator Prepare(Piece workbench, string file, SelectionShape shape, bool budgetOnly)
        {
            if (!Net.Released() || !Net.Assemble || !Net.Dismantle || !BuildBench.Eh(workbench) || !Owner.Bench(workbench) || !Owner.Access(workbench.transform.position, 0, false, false))
                throw new System.InvalidOperationException("The server did not authorize the update.");
            BuildBench.Active = workbench;
            // AreaPieces reads the selection shape; anything from 1 to 20000 pieces is accepted.
            List<Piece> pieces = AreaPieces(shape);
            if (pieces.Count == 0)
                throw new System.InvalidOperationException("None of your pieces are inside the area.");
            if (pieces.Count > 20000)
                throw new System.InvalidOperationException("Reduce the selection area.");
            BlueprintData destination = BlueprintData.Load(file);
            Alignment align = new Alignment();
            Alignment exact = new Alignment
            {
                File = file,
                BlueprintData = destination
            };
            // The requested blueprint is tried first; Note is the count of matching pieces, so a
            // 200-piece blueprint needs at least 180 matches to skip the wider Recognize search.
            yield return Align(pieces, exact);
            if (exact.Note < 0.9f * destination.Pieces.Count)
            {
                yield return Recognize(pieces, file, destination, align);
            }
            else
            {
                align.Note = exact.Note;
                align.File = file;
                align.BlueprintData = destination;
                align.Anchor = exact.Anchor;
                align.Rotation = exact.Rotation;
            }
            Alignment placed = align;
            // When no blueprint was recognized, or the recognized one does not share the
            // destination's footprint, the destination itself is aligned so its placement comes
            // from its own pieces.
            if (align.BlueprintData == null || !SameSquare(align.BlueprintData, destination))
            {
                Alignment square = new Alignment
                {
                    BlueprintData = destination
                };
                yield return Align(pieces, square);
                placed = square;
            }
            bool fitted = false;
            // For a different house, a door-based fit near the shape center is tried; a negative
            // Note means it found nothing and the earlier placement stands.
            if (DifferentialUpgradeRule.DifferentHouse(placed.Note, pieces.Count, (align.BlueprintData ?? destination).Pieces.Count))
            {
                Alignment doorFit = new Alignment
                {
                    BlueprintData = destination
                };
                yield return AlignByDoor(pieces, doorFit, new UnityEngine.Vector3(shape.x, 0, shape.z));
                if (doorFit.Note >= 0)
                {
                    placed = doorFit;
                    fitted = true;
                    Plugin.Log.LogInfo("Upgrade: spot by the door " + doorFit.Anchor + " rotation " + doorFit.Rotation + "; " + doorFit.Note + " pieces match.");
                }
            }
            // Fewer than 5 matching pieces is treated as ambiguous unless a door fit succeeded or
            // the player fixed the spot on the map.
            if (placed.Note < 5 && !fitted && !shape.fixedPos)
                throw new System.InvalidOperationException("Could not confirm a unique alignment with the existing build.");
            UnityEngine.Vector3 anchor = placed.Anchor;
            float rotation = placed.Rotation;
            if (shape.fixedPos)
            {
                // Height comes from the alignment only when that alignment is trusted; otherwise
                // the floor height under the map spot is used.
                float y = placed.Note >= 5 || fitted ? placed.Anchor.y : FloorHeight(pieces, new UnityEngine.Vector3(shape.anchorX, 0, shape.anchorZ));
                anchor = new UnityEngine.Vector3(shape.anchorX, y, shape.anchorZ);
                rotation = UnityEngine.Mathf.Repeat(shape.anchorRotation, 360);
                Plugin.Log.LogInfo("Upgrade: spot chosen on the map " + anchor + " rotation " + rotation);
                if ((placed.Note >= 5 || fitted) && placed.Note >= 0.9f * destination.Pieces.Count)
                {
                    UnityEngine.Vector2 was = new UnityEngine.Vector2(anchor.x - placed.Anchor.x, anchor.z - placed.Anchor.z);
                    // The map spot snaps to the aligned house only when it lies within 3 m and 1
                    // degree of it, no extra turn or offset was asked for, and at least 90% of the
                    // blueprint matched.
                    if (was.magnitude < 3f && UnityEngine.Mathf.Abs(UnityEngine.Mathf.DeltaAngle(rotation, placed.Rotation)) < 1f && UnityEngine.Mathf.Abs(shape.extraRotation) < 0.01f && !shape.turn && UnityEngine.Mathf.Abs(shape.offsetX) < 0.001f && UnityEngine.Mathf.Abs(shape.offsetZ) < 0.001f)
                    {
                        anchor = placed.Anchor;
                        rotation = placed.Rotation;
                        Plugin.Log.LogInfo("Upgrade: fitted to the existing house " + anchor + " rotation " + rotation);
                    }
                }
            }
            // Extra rotation plus an optional half turn, wrapped to [0, 360); for example 90 with
            // turn set gives 270.
            float turning = UnityEngine.Mathf.Repeat(shape.extraRotation + (shape.turn ? 180 : 0), 360);
            if (turning > 0.01f)
            {
                // The turn pivots on the horizontal center of the blueprint's local bounding box,
                // so the build turns in place instead of swinging around its anchor.
                UnityEngine.Vector3 min, max;
                min = destination.Pieces[0].Local;
                max = min;
                foreach (BlueprintPart pc in destination.Pieces)
                {
                    min = UnityEngine.Vector3.Min(min, pc.Local);
                    max = UnityEngine.Vector3.Max(max, pc.Local);
                }
                UnityEngine.Vector3 was = (min + max) * 0.5f;
                was.y = 0;
                // The center's world point under the old rotation is kept fixed: with center
                // (2,0,0), anchor (10,y,10) and rotation 0, the point is (12,y,10); after a 180
                // turn the anchor becomes (14,y,10).
                UnityEngine.Vector3 at = anchor + UnityEngine.Quaternion.Euler(0, rotation, 0) * was;
                rotation = UnityEngine.Mathf.Repeat(rotation + turning, 360);
                anchor = at - UnityEngine.Quaternion.Euler(0, rotation, 0) * was;
                Plugin.Log.LogInfo("Upgrade: girada " + turning.ToString("F1") + " degrees by the player; rotation " + rotation + " at " + anchor);
            }
            if (UnityEngine.Mathf.Abs(shape.offsetX) > 0.001f || UnityEngine.Mathf.Abs(shape.offsetZ) > 0.001f)
            {
                // The offset is applied after the turn and along world axes, not blueprint axes.
                anchor = anchor + new UnityEngine.Vector3(shape.offsetX, 0, shape.offsetZ);
                Plugin.Log.LogInfo("Upgrade: shifted by the player " + shape.offsetX.ToString("F2") + ", " + shape.offsetZ.ToString("F2") + " m to " + anchor);
            }
            // MoveAway may change anchor by reference; a negative result means no valid spot, a
            // positive one is the distance moved. It must run before Position so the final anchor
            // is used.
            float moved = ProtectedArea.MoveAway(destination, ref anchor, rotation);
            if (moved < 0)
                throw new System.InvalidOperationException("Protected area");
            if (moved > 0)
                Plugin.Log.LogInfo("Upgrade: build moved away " + moved.ToString("F2") + " m from the protected area to " + anchor);
            destination.Position(anchor, rotation);
            if (!BuildBench.ReachesStart(destination))
                throw new System.InvalidOperationException("The new build exceeds the bench's range.");
            // Area pieces come first in all, so any index below pieces.Count is an area piece;
            // higher indexes are neighbors, considered only for matching and never removed.
            List<Piece> all = new List<Piece>(pieces);
            all.AddRange(NeighborPieces(destination, pieces));
            DifferentialUpgradeRule.Result differential = DifferentialUpgradeRule.Compare(Points(all), destination.Pieces.Select(pc => Point(pc.Name, pc.Pos, pc.Rot)).ToList());
            // resolve compares the area to the recognized blueprint at its own alignment, and is
            // null when nothing was recognized.
            DifferentialUpgradeRule.Result resolve = align.BlueprintData != null ? DifferentialUpgradeRule.Compare(Points(pieces), Points(align.BlueprintData.Pieces, align.Anchor, align.Rotation)) : null;
            List<Piece> extras = new List<Piece>();
            HashSet<int> near = new HashSet<int>(DifferentialUpgradeRule.Extras(differential, resolve, pieces.Count));
            HashSet<Piece> takeOut = new HashSet<Piece>();
            foreach (int i in differential.TakeOut)
            {
                if (i >= pieces.Count)
                    continue;
                // A removal candidate stays as an extra when it is near and allowed to stay, or
                // when nothing was recognized and it is a resource; everything else is scheduled
                // for removal.
                if ((near.Contains(i) && CanStay(all[i])) || (resolve == null && IsResource(all[i])))
                    extras.Add(all[i]);
                else
                    takeOut.Add(all[i]);
            }
            // When at least 90% of the blueprint is already kept, the run becomes a repair:
            // nothing is removed and only items missing among the removal candidates are added.
            bool repair = differential.Keep.Count >= 0.9f * destination.Pieces.Count;
            List<BlueprintPart> add = differential.Add.Select(i => destination.Pieces[i]).ToList();
            if (repair)
            {
                takeOut.Clear();
                extras.Clear();
                add = MissingItems(add, differential.TakeOut.Where(i => i < pieces.Count).Select(i => all[i]).ToList());
                Plugin.Log.LogInfo("Upgrade: repair " + destination.Name + ", only what is missing: " + add.Count + " piece(s)");
            }
            // After this step an extra may also be in takeOut, which is why the later log counts
            // only extras outside it.
            yield return EvaluateExtras(extras, takeOut, add, all);
            foreach (BlueprintPart part in add)
            {
                // Every added piece must pass the gate, and the first blocked one aborts the whole
                // plan.
                if (!Gate.PermitirPeca(part.Piece, out string blocked))
                    throw new System.InvalidOperationException(blocked);
            }
            if (!budgetOnly)
            {
                foreach (Piece p in takeOut)
                {
                    // Content returns a message for a piece that cannot be removed; it is checked
                    // only for real runs.
                    string content = Content(p);
                    if (content != null)
                        throw new System.InvalidOperationException(content);
                }
            }
            // The bounds cover the new blueprint and every existing piece, then grow in size by 4
            // on each axis.
            UnityEngine.Bounds holds = destination.Pieces[0].World;
            foreach (BlueprintPart pc in destination.Pieces)
                holds.Encapsulate(pc.World);
            foreach (Piece piece in pieces)
                holds.Encapsulate(piece.transform.position);
            holds.Expand(4f);
            // current is shared with the other upgrade coroutines; State snapshots each origin
            // piece's uid, prefab, position and rotation, and Hash records the blueprint file's
            // text.
            current = new PlanData
            {
                Repair = repair,
                Workbench = workbench,
                Destination = destination,
                Origin = pieces,
                TakeOut = takeOut.ToList(),
                Extras = extras,
                KeptItems = differential.Keep.Select(i => all[i]).ToList(),
                Add = add,
                Anchor = anchor,
                Rotation = rotation,
                Keep = differential.Keep.Count,
                Hash = Plugin.Hash(File.ReadAllText(file)),
                Original = align.BlueprintData != null ? align.BlueprintData.Name : null,
                Shape = shape,
                Holds = holds,
                State = pieces.Select(p => new Saved
                {
                    uid = Uid(p),
                    name = Utils.GetPrefabName(p.gameObject),
                    pos = p.transform.position,
                    rot = p.transform.rotation
                }).ToList()
            };
            if (!budgetOnly)
                DeferWithoutStation();
            // Missing stations are computed after any deferral, and lastBudget keeps the plan even
            // on budget-only runs.
            current.MissingStation = MissingStations();
            lastBudget = current;
            int staying = extras.Count(p => !takeOut.Contains(p));
            Plugin.Log.LogInfo("Upgrade: current build " + (current.Original ?? "no blueprint") + "; " + shape.Describe() + "; " + pieces.Count + " pieces in the area; keep " + current.Keep + "; remove " + current.TakeOut.Count + "; place " + add.Count + "; additions " + extras.Count + " (" + staying + " stay).");
            PlanUpgrade.RegisterAnalysis(current.Original, extras.Select(p => Utils.GetPrefabName(p.gameObject) + "@" + Uid(p)).ToList());
            if (!budgetOnly)
            {
                if (current.MissingStation != null)
                    throw new System.InvalidOperationException(current.MissingStation);
                // The support check runs only for real runs; an error or an unfinished check
                // aborts, while a warning is shown and the run goes on.
                yield return SuporteDaPlanta.ConferirAtualizacao(destination, anchor, rotation);
                if (!SuporteDaPlanta.Pronto || SuporteDaPlanta.Erro != null)
                    throw new System.InvalidOperationException("Could not check the support of the new blueprint: " + SuporteDaPlanta.Resumo);
                if (SuporteDaPlanta.Aviso != null)
                {
                    Plugin.Avisar(SuporteDaPlanta.Aviso);
                    Plugin.Log.LogInfo("Upgrade cleared with " + SuporteDaPlanta.Aviso);
                }
            }
            // An empty diff releases the session and ends without costing materials.
            if (current.Add.Count == 0 && current.TakeOut.Count == 0)
            {
                Plugin.Avisar(current.Repair ? "Nothing to repair." : "The build already matches the blueprint.");
                Release();
                yield break;
            }
            CollectBoxes(false);
            // Costing runs over the full add list first; for real runs with shortages DeferComfort
            // tries a smaller list and recomputes planChests.
            yield return PlanRecycling(true);
            if (!budgetOnly && planChests.Lacking.Count > 0)
                yield return DeferComfort();
            if (budgetOnly || planChests.Lacking.Count > 0)
            {
                if (!budgetOnly)
                {
                    Plugin.Log.LogInfo("Upgrade: missing " + string.Join(", ", planChests.Lacking.Select(kv => kv.Key + " " + kv.Value).ToArray()) + "; chests that pay " + boxes.Count);
                    Plugin.Avisar("Missing materials.");
                }
                Release();
            }
            else
            {
                // The callback starts Execute only if the session was not cancelled, is still
                // busy, and current is still this plan rather than one from a newer Prepare;
                // Release is the other action.
                PlanData confirmed = current;
                VanillaConfirmation.Open(
                    current.Repair ? string.Format(Text.T("Repair {0}? {1} piece(s) go in; nothing comes out."), destination.Name, current.Add.Count) : string.Concat("Update to ", destination.Name, "?"),
                    delegate
                    {
                        if (cancel || !Busy || current != confirmed)
                            return;
                        Plugin.Instancia.StartCoroutine(IsProtected(Execute()));
                    },
                    Release);
            }
        }

        /// <summary>
        /// Splits the add list into structural and comfort pieces, keeps all structural ones, and
        /// keeps the largest prefix of comfort pieces the chests can pay for, leaving the rest
        /// pending.
        /// </summary>
        private static IEnumerator DeferComfort()
        {
            List<BlueprintPart> all = current.Add;
            List<BlueprintPart> comfort = all.Where(pc => !Structural(pc)).ToList();
            if (comfort.Count == 0)
                yield break;
            // keepFirst(k) keeps every structural piece plus the first k comfort pieces,
            // preserving the original order of the add list.
            System.Func<int, List<BlueprintPart>> keepFirst = k =>
            {
                HashSet<BlueprintPart> enters = new HashSet<BlueprintPart>(comfort.Take(k));
                return all.Where(pc => Structural(pc) || enters.Contains(pc)).ToList();
            };
            current.Add = keepFirst(0);
            yield return PlanRecycling(true);
            // If even the structure alone cannot be paid, the full list is restored and recosted
            // so Prepare still sees the shortage.
            if (planChests.Lacking.Count > 0)
            {
                current.Add = all;
                yield return PlanRecycling(true);
                yield break;
            }
            // Prepare calls this only after the full list came up short, so k = comfort.Count is
            // never tried; mid rounds up so the loop ends when low and high are adjacent.
            int low = 0, high = comfort.Count - 1;
            while (low < high)
            {
                // With 6 comfort pieces, high starts at 5: mid 3 pays so low = 3, mid 4 does not
                // so high = 3, and the loop ends with 3 kept and 3 pending.
                int mid = (low + high + 1) / 2;
                current.Add = keepFirst(mid);
                yield return PlanRecycling(true);
                if (planChests.Lacking.Count == 0)
                    low = mid;
                else
                    high = mid - 1;
            }
            // The final k is costed again because the last trial may have left planChests holding
            // another k's result.
            current.Add = keepFirst(low);
            yield return PlanRecycling(true);
            current.PendingItems.AddRange(comfort.Skip(low));
            Plugin.Log.LogInfo("Upgrade: structure now; " + low + " comfort pieces now and " + (comfort.Count - low) + " pending.");
        }
    }
}
