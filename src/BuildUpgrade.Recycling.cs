/*
 * Plans how a building upgrade is paid for from nearby chests and material piles, and where the
 * leftover items go. The coroutine tallies the cost of added pieces, absent stations and relocated
 * chests against the credit from removed pieces. It then simulates drawing the shortfall from
 * chest contents, bringing in more sources or more new chests until everything fits. The result is
 * kept in the shared planChests and in each Box's Paid, Final and Recycle fields. Only after a
 * fitting plan is found does it check for lacking materials and permission, and choose world
 * positions for moved and new chests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Architect
{
    internal static partial class BuildUpgrade
    {
        /// <summary>
        /// Throws InvalidOperationException on failure. With budgetOnly set it stops right after
        /// the budget is reported, so the lacking-material check, the permission check and all
        /// placement are skipped.
        /// </summary>
        private static IEnumerator PlanRecycling(bool budgetOnly = false)
        {
            planChests = new ChestPlan();
            planChests.Model = BauDaObra.PecaComum();
            if (planChests.Model == null)
            {
                throw new InvalidOperationException("Simple chest unavailable.");
            }
            models.Clear();
            HashSet<Piece> goingOut = new HashSet<Piece>(current.TakeOut);
            HashSet<Piece> keptOnes = new HashSet<Piece>(current.KeptItems);
            // These chests are recycled from the start: their piece is being removed or kept, and
            // their real inventory is already empty.
            HashSet<Box> chosenItems = new HashSet<Box>(boxes.Where(delegate (Box c) { return (goingOut.Contains(c.Real.GetComponent<Piece>()) || keptOnes.Contains(c.Real.GetComponent<Piece>())) && c.Real.GetInventory().NrOfItems() == 0; }));
            // The cost side is the requirements of every added piece, merged with those of each
            // absent crafting station.
            Dictionary<string, int> cost = Sum(current.Add.Select(delegate (BlueprintPart pc) { return pc.Piece; }), false, models);
            Dictionary<string, int> crafts = Sum(AbsentStations().Select(delegate (CraftingStation st) { return st.GetComponent<Piece>(); }).Where(delegate (Piece p) { return p != null; }), false, models);
            More(cost, crafts, 1);
            // Requirements are also kept per station name for the budget report; stations without
            // a Piece are skipped, as they are in the merged cost.
            planChests.Stations = new Dictionary<string, Dictionary<string, int>>();
            foreach (CraftingStation st in AbsentStations())
            {
                Piece pe = st.GetComponent<Piece>();
                if (pe != null)
                {
                    planChests.Stations[st.m_name] = Sum(new Piece[] { pe }, false, models);
                }
            }
            // The credit side starts with what removed pieces give back; every credit sum passes
            // true as its second argument.
            Dictionary<string, int> removed = Sum(current.TakeOut, true, models);
            Dictionary<string, int> chestMade = Sum(new Piece[] { planChests.Model }, false, models);
            // Candidate piles are those within the configured radius of the workbench, excluding
            // removed, kept and plan pieces and anything carrying a DungeonDB.
            List<Piece> Piles = MaterialPiles.Near(current.Workbench.transform.position, Plugin.RaioBau.Value).Where(delegate (Piece p) { return !goingOut.Contains(p) && !keptOnes.Contains(p) && !IsPlan(p) && !(p.GetComponent<DungeonDB>() != null); }).ToList();
            HashSet<Box> inside = new HashSet<Box>(boxes.Where(delegate (Box c) { return InsideHouse(c.Real.GetComponent<Piece>()); }));
            // Mover, MoveModels and MoveRotations are filled in the same order, so index i in all
            // three refers to one chest.
            planChests.Mover.AddRange(boxes.Where(delegate (Box c) { return BoxCanMove(c) && !chosenItems.Contains(c); }));
            foreach (Box c in planChests.Mover)
            {
                Piece p = ModelOf(c);
                if (p == null)
                {
                    throw new InvalidOperationException("Simple chest unavailable.");
                }
                planChests.MoveModels.Add(p);
                planChests.MoveRotations.Add(c.Real.transform.rotation);
            }
            Dictionary<string, int> joins = Sum(from c in planChests.Mover select c.Real.GetComponent<Piece>(), false, models);
            Container box = planChests.Model.GetComponent<Container>();
            int keptTotal = boxes.Sum(delegate (Box c) { return c.Paid.GetAllItems().Count; });
            // This is an upper bound on the new chests needed: existing stacks, the stacks that
            // removed materials form, every pile and chest, plus 4. For example, 250 of a material
            // whose max stack is 50 counts as 5; a max stack of 0 counts as 1.
            int outputs = keptTotal + removed.Sum((KeyValuePair<string, int> k) => Mathf.CeilToInt((float)k.Value / Math.Max(1, Material(k.Key, 1).m_shared.m_maxStackSize))) + Piles.Count + boxes.Count + 4;
            int chestCount = 0;
            bool stored = false;
            var materials = Build.BuildMaterials(current.Add);
            // Each attempt either adds one source (a pile or a chest to recycle) and retries, or
            // tries to store everything in chestCount new chests and adds a chest on failure. If
            // either bound ends the loop, stored stays false.
            for (int attempt = 0; attempt <= outputs * 4 && chestCount <= outputs; attempt++)
            {
                // Every attempt restarts from the chests' original contents, so withdrawals are
                // never carried over, while chosenItems and planChests.Piles only grow across
                // attempts.
                foreach (Box c in boxes)
                {
                    c.Recycle = chosenItems.Contains(c);
                    c.Paid = ByteCopy(c.Before, c.Real.GetInventory().GetWidth(), c.Real.GetInventory().GetHeight());
                }
                // A descending sort puts true first, so chests inside the house are drawn from
                // first.
                List<Box> fewOnes = boxes.OrderByDescending(delegate (Box c) { return inside.Contains(c); }).ToList();
                Dictionary<string, int> total = CopyTally(cost);
                More(total, chestMade, chestCount);
                More(total, joins, 1);
                // Recycled chests whose piece is already among the removed pieces are skipped, so
                // no chest is credited twice.
                Dictionary<string, int> credit = CopyTally(removed);
                foreach (Piece p in planChests.Piles)
                {
                    More(credit, Sum(new Piece[] { p }, true, models), 1);
                }
                foreach (Box c in chosenItems)
                {
                    Piece p = c.Real.GetComponent<Piece>();
                    if (!goingOut.Contains(p))
                    {
                        More(credit, Sum(new Piece[] { p }, true, models), 1);
                    }
                }
                // Demand is, per material, what the cost still needs after the credit is applied.
                Dictionary<string, int> demand = DifferentialUpgradeRule.Difference(total, credit);
                Dictionary<string, int> lacking = new Dictionary<string, int>();
                bool addedChest = false;
                foreach (KeyValuePair<string, int> pair in demand)
                {
                    int left = pair.Value;
                    // Foreign chests are never drawn from; the others give up what they hold until
                    // the need is met.
                    foreach (Box c in fewOnes)
                    {
                        if (!c.Foreign)
                        {
                            int tk = Math.Min(Has(c.Paid, pair.Key), left);
                            if (tk > 0)
                            {
                                TakeOut(c.Paid, pair.Key, tk);
                            }
                            left -= tk;
                        }
                    }
                    if (left > 0)
                    {
                        // A shortfall is first met by claiming an unused nearby pile of the same
                        // prefab as the simple chest that still has a free slot; its credit counts
                        // from the next attempt.
                        Piece freeChest = Piles.FirstOrDefault((Piece p) => !planChests.Piles.Contains(p) && Utils.GetPrefabName(p.gameObject) == Utils.GetPrefabName(planChests.Model.gameObject) && p.GetComponentInChildren<Container>()?.GetInventory() != null && p.GetComponentInChildren<Container>().GetInventory().GetEmptySlots() > 0);
                        if (freeChest != null)
                        {
                            planChests.Piles.Add(freeChest);
                            addedChest = true;
                            // Leaving the demand loop restarts the whole draw with the new source
                            // included.
                            break;
                        }
                        // Failing that, the unlocked chest not yet recycled that holds the fewest
                        // stacks is recycled, which credits its piece.
                        Box roomy = boxes.Where(delegate (Box c) { return !chosenItems.Contains(c) && !c.Locked; }).OrderBy(delegate (Box c) { return c.Paid.GetAllItems().Count; }).FirstOrDefault();
                        if (roomy != null)
                        {
                            chosenItems.Add(roomy);
                            addedChest = true;
                            break;
                        }
                        // With no source left, the remainder is recorded as lacking and planning
                        // goes on.
                        lacking[pair.Key] = left;
                    }
                }
                if (addedChest)
                {
                    // Only every eighth attempt that adds a source yields a frame.
                    if (attempt % 8 == 0)
                    {
                        yield return null;
                    }
                    continue;
                }
                List<Inventory> outputInventories = new List<Inventory>();
                for (int v = 0; v < chestCount; v++)
                {
                    outputInventories.Add(new Inventory("Build leftovers", null, box.m_width, box.m_height));
                }
                foreach (Box c in boxes)
                {
                    c.Final = CloneOf(c.Paid);
                }
                List<Inventory> movedInventories = planChests.Mover.Select(delegate (Box c) { return CloneOf(c.Paid); }).ToList();
                // Storage is filled in order: moved chests, then staying chests with those inside
                // the house first, then the new chests.
                List<Inventory> storageInventories = movedInventories.Concat(boxes.Where(delegate (Box c) { return !c.Recycle; }).OrderByDescending(delegate (Box c) { return inside.Contains(c); }).Select(delegate (Box c) { return c.Final; })).Concat(outputInventories).ToList();
                bool fits = true;
                // Items from recycled chests that are not moved must fit elsewhere; a non-null
                // Transfer result counts as not fitting.
                foreach (Box leaving in boxes.Where(delegate (Box c) { return c.Recycle && !planChests.Mover.Contains(c); }))
                {
                    foreach (ItemDrop.ItemData item in leaving.Paid.GetAllItems())
                    {
                        if (StoreInChests.Transfer(storageInventories, item) != null)
                        {
                            fits = false;
                        }
                    }
                }
                // Surplus credit beyond the cost must be stored as well.
                Dictionary<string, int> leftover = DifferentialUpgradeRule.Difference(credit, total);
                foreach (KeyValuePair<string, int> pair in leftover)
                {
                    if (StoreInChests.Transfer(storageInventories, Material(pair.Key, pair.Value)) != null)
                    {
                        fits = false;
                    }
                }
                // The first attempt where everything fits commits its tallies and inventories to
                // the plan.
                if (fits)
                {
                    planChests.Lacking = lacking;
                    planChests.Cost = total;
                    planChests.Credit = credit;
                    planChests.Demand = demand;
                    planChests.Leftover = leftover;
                    planChests.Outputs.AddRange(outputInventories);
                    planChests.MovedItems.Clear();
                    planChests.MovedItems.AddRange(movedInventories);
                    stored = true;
                    break;
                }
                // If something did not fit, one more new chest is added and the next attempt runs
                // a frame later.
                chestCount++;
                yield return null;
            }
            if (!stored)
            {
                throw new InvalidOperationException("Could not store all leftovers in simple chests.");
            }
            // The budget is reported even when materials are lacking.
            PlanUpgrade.FullBudget(planChests.Cost, planChests.Credit, planChests.Lacking, StructureCost(), planChests.Stations);
            if (budgetOnly)
            {
                yield break;
            }
            if (planChests.Lacking.Count > 0)
            {
                // Only the first lacking material is named in the error.
                KeyValuePair<string, int> missing = planChests.Lacking.First();
                throw new InvalidOperationException("Missing materials: " + Build.Name(Material(missing.Key, 1).m_shared.m_name) + " " + missing.Value + ".");
            }
            // Permission for the chest model is checked only when new chests will be built.
            if (planChests.Outputs.Count > 0)
            {
                if (!Gate.PermitirPeca(planChests.Model, out string why))
                {
                    throw new InvalidOperationException(why);
                }
            }
            // Each moved chest needs a spot inside the house from its current position, or the
            // plan fails.
            for (int i = 0; i < planChests.Mover.Count; i++)
            {
                if (!PlaceInside(planChests.MoveModels[i].gameObject, planChests.MoveRotations[i], planChests.Mover[i].Real.transform.position, out Vector3 there))
                {
                    throw new InvalidOperationException("No safe ground loaded for all leftover chests. Nothing was consumed.");
                }
                planChests.LocationsInside.Add(there);
            }
            // New chests are placed inside from the workbench until the first failure;
            // OutputsInside counts these, and the rest are left to the search below.
            for (int i = 0; i < planChests.Outputs.Count; i++)
            {
                if (!PlaceInside(planChests.Model.gameObject, Quaternion.identity, current.Workbench.transform.position, out Vector3 there))
                {
                    break;
                }
                planChests.Locations.Add(there);
                planChests.OutputsInside++;
            }
            List<Bounds> piecesNear = current.Destination.Pieces.Select(delegate (BlueprintPart pc) { return pc.World; }).ToList();
            ChestLocationSearch.Result found = new ChestLocationSearch.Result();
            // The search gets the output count and planChests.Locations, and treats the
            // destination's piece bounds as obstacles. It is cancelled when the network or the
            // bench stops being available. A spot is accepted only if it is away from doors,
            // authorized, and passes PostoDaObra.Bom, which sets the final position.
            IEnumerator search = ChestLocationSearch.NearBench(planChests.Model, current.Workbench.transform.position, current.Anchor, piecesNear, Build.Mar, planChests.Outputs.Count, planChests.Locations, delegate { return !Net.Released() || !BuildBench.Available(); }, delegate (Piece model, Vector3 spot, Quaternion rot, Transform ignore, out Vector3 level) { level = spot; return !(AwayFromDoors(spot) && Authorized(spot)) ? false : PostoDaObra.Bom(model, spot, rot, ignore, out level); }, found);
            // The search is stepped by hand so its yields pass through this coroutine.
            while (search.MoveNext())
            {
                yield return search.Current;
            }
            // Every new chest must have a location, counting both inside and outdoor spots.
            if (planChests.Locations.Count != planChests.Outputs.Count)
            {
                throw new InvalidOperationException("No safe ground loaded for all leftover chests. Nothing was consumed.");
            }
            Plugin.Log.LogInfo("Upgrade: " + boxes.Count(delegate (Box c) { return c.Recycle; }) + " chests leave; " + planChests.Piles.Count + " stacks used; " + planChests.Outputs.Count + " new chests for leftovers (" + planChests.OutputsInside + " inside the house); " + planChests.Mover.Count + " chests inside the house change place.");
        }
    }
}
