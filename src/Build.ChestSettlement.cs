/*
 * Settles a build against the contents of a set of chests, as a coroutine that waits a frame
 * whenever Budget.Finished reports true. It splits the chests into those with a non-empty
 * RecoverableRecipe and the others, claims network ownership of each one, snapshots their
 * inventories and lets PayingChestsRule decide how many recoverable chests stay. The rest pay:
 * their items are trimmed or topped up to the balance, then refilled into the staying chests. The
 * result is written only after a snapshot check, then confirmed through Gate; a refusal restores
 * the snapshots and success removes the paying pieces. A Harmony postfix also overrides a crafting
 * station's build range.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Architect;

/// <summary>Spending through the chests.</summary>
internal static partial class Build
{
    /// <summary>Claims the selected chests, pays the build from their contents and hands what is left back to the
    /// chests that stay, or to the player.</summary>
    internal static IEnumerator AdjustChests(List<Container> chests, List<BlueprintPart> target,
        Dictionary<string, int> debt, ICollection<string> materials)
    {
        var player = Player.m_localPlayer;
        // Without a local player there is neither anyone to hand leftovers to nor a position to
        // drop them at, so the settlement does not start.
        if (player == null) yield break;

        // Null chests are dropped first, so every later list and dictionary keyed by chest holds
        // only live containers.
        chests = chests.FindAll(c => c != null);
        emptiedByBuild.Clear();

        // One prefab per kind of item.
        var prefabs = new Dictionary<string, GameObject>();

        // The composition of each chest: those with one can pay for the build.
        var recipes = new Dictionary<Container, Dictionary<string, int>>();
        var recoverable = new List<Container>();
        var unrecoverable = new List<Container>();
        foreach (var chest in chests)
        {
            if (Budget.Finished()) yield return null;
            // RecoverableRecipe also fills the shared prefab map. Recoverable chests keep their
            // order from the input list, which decides which ones stay at the split below.
            var recipe = RecoverableRecipe(chest, prefabs);
            recipes[chest] = recipe;
            (recipe.Count > 0 ? recoverable : unrecoverable).Add(chest);
        }

        foreach (var chest in chests)
        {
            if (Budget.Finished()) yield return null;
            var net = BauDaObra.Rede(chest);
            // A single chest that is in use or lacks a valid network object stops the whole
            // settlement before anything has been read or changed.
            if (chest.IsInUse() || net == null || !net.IsValid())
            {
                Plugin.Log.LogWarning("Chest settlement postponed: chest in use.");
                yield break;
            }

            net.ClaimOwnership();
        }

        yield return null;

        var saved = new Dictionary<Container, byte[]>();
        var removed = new Dictionary<string, int>();
        var maximums = new Dictionary<string, int>();
        var chestItems = new List<ItemDrop.ItemData>();
        foreach (var chest in chests)
        {
            if (Budget.Finished()) yield return null;
            // Ownership is checked again after the frame yielded above, and losing it on any chest
            // ends the settlement with nothing written.
            if (chest == null || !BauDaObra.Rede(chest).IsOwner()) yield break;
            // This byte snapshot feeds both the intact check before writing and the rollback on
            // refusal.
            saved[chest] = SaveInventory(chest.GetInventory());
            foreach (var item in chest.GetInventory().GetAllItems())
            {
                if (Budget.Finished()) yield return null;

                // Clones are used so that cutting stacks below never touches the real inventories
                // before the write.
                chestItems.Add(item.Clone());
                removed.TryGetValue(Key(item), out int total);
                // Stacks of one kind are summed: stacks of 20 and 10 under the same key give 30.
                removed[Key(item)] = total + item.m_stack;
                maximums[Key(item)] = item.m_shared.m_maxStackSize;
            }
        }

        foreach (var prefab in prefabs)
        {
            if (Budget.Finished()) yield return null;
            // A prefab's own maximum stack size replaces any value read from the chest items for
            // that kind.
            maximums[prefab.Key] = prefab.Value.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
        }

        // Capacity met from the debt, and what each chest loses with the change discounted.
        var sizes = new List<ChestTally>();
        foreach (var chest in recoverable)
        {
            if (Budget.Finished()) yield return null;
            sizes.Add(new ChestTally
            {
                Spaces = chest.GetInventory().GetWidth() * chest.GetInventory().GetHeight(), Recipe = recipes[chest]
            });
        }

        // Slots of the unrecoverable chests count as room that is always available: a 5x4 chest
        // and an 8x4 chest give 52.
        int capacity = 0;
        foreach (var chest in unrecoverable)
        {
            if (Budget.Finished()) yield return null;
            capacity += chest.GetInventory().GetWidth() * chest.GetInventory().GetHeight();
        }

        // By stack size.
        int keep = PayingChestsRule.Keep(removed, debt, sizes, name => maximums.GetValueOrDefault(name), capacity,
            out var balance, out bool leftover);

        // Recoverable chests from index keep onward pay for the build, while the first keep of
        // them stay alongside all unrecoverable chests.
        var payer = recoverable.GetRange(keep, recoverable.Count - keep);
        var stayers = new List<Container>(unrecoverable);
        stayers.AddRange(recoverable.GetRange(0, keep));

        // With no paying chest, no debt and no empty staying chest, there is nothing to change.
        if (payer.Count == 0 && debt.Count == 0 && stayers.TrueForAll(chest => chest.GetInventory().NrOfItems() > 0))
            yield break;

        // What each kind loses beyond the amount kept.
        var missed = new Dictionary<string, int>();
        foreach (var excess in balance)
        {
            if (Budget.Finished()) yield return null;

            removed.TryGetValue(excess.Key, out int total);
            // The kind is cut to the amount in "balance": 30 in the chests with 12 kept removes 18.
            // With 40 kept, nothing is removed here and a new stack of 10 is added below.
            if (excess.Value >= total)
                continue;

            // A negative balance is clamped to zero, so the whole amount of that kind is removed,
            // and the shortfall is logged further down.
            missed[excess.Key] = total - Math.Max(0, excess.Value);
        }

        var build = new List<ItemDrop.ItemData>();
        // An ordinal sort by name makes the order in which stacks are cut the same on every run.
        chestItems.Sort((a, b) => string.Compare(Name(a.m_shared.m_name), Name(b.m_shared.m_name),
            StringComparison.Ordinal));
        foreach (var item in chestItems)
        {
            if (Budget.Finished()) yield return null;

            if (missed.TryGetValue(Key(item), out int yieldsHere) && yieldsHere > 0)
            {
                // For 18 missed across stacks of 10 and 20, the first stack drops to 0 and is left
                // out, and the second keeps 12.
                int use = Mathf.Min(yieldsHere, item.m_stack);
                item.m_stack -= use;
                missed[Key(item)] = yieldsHere - use;
            }

            if (item.m_stack > 0) build.Add(item);
        }

        // Whatever goes above what each kind had in the chests.
        foreach (var excess in balance)
        {
            if (Budget.Finished()) yield return null;

            removed.TryGetValue(excess.Key, out int total);
            if (excess.Value <= total) continue;

            // The new stack is a clone of the prefab's item data with its drop prefab set, so any
            // part that does not fit can still be given to the player.
            var prefab = prefabs[excess.Key].GetComponent<ItemDrop>().m_itemData.Clone();
            prefab.m_dropPrefab = prefabs[excess.Key];
            prefab.m_stack = excess.Value - total;
            build.Add(prefab);
        }

        // What each one of them has after the change.
        var standing = new Dictionary<Container, Inventory>();
        var standings = new List<Inventory>();
        foreach (var chest in stayers)
        {
            if (Budget.Finished()) yield return null;

            // The staying chests' copies start empty, because all of their former items are
            // already in the build list and are refilled from it.
            var stand = CopyInventory(chest.GetInventory());
            stand.RemoveAll();
            standing[chest] = stand;
            standings.Add(stand);
        }

        // Returned through the chests that stay; what does not fit goes to the player.
        var leftovers = new List<ItemDrop.ItemData>();
        foreach (var item in build)
        {
            if (Budget.Finished()) yield return null;

            // Transfer returns the part of the item that no staying chest could hold.
            var unfitted = StoreInChests.Transfer(standings, item);
            if (unfitted != null) leftovers.Add(unfitted);
        }

        foreach (var cost in balance)
        {
            if (Budget.Finished()) yield return null;

            if (cost.Value < 0)
                Plugin.Log.LogWarning("Chest settlement: missing " + -cost.Value + " of " + cost.Key);
        }

        // If any chest changed since its snapshot, the settlement stops before anything is
        // written.
        if (!IntactChests(saved)) yield break;

        foreach (var chest in stayers)
            ApplyInventory(standing[chest], chest.GetInventory());
        foreach (var chest in payer)
        {
            chest.GetInventory().RemoveAll();
            PileTakeAll.Changed(chest.GetInventory());
        }

        var settled = new Dictionary<Container, byte[]>();
        foreach (var chest in chests)
            settled[chest] = SaveInventory(chest.GetInventory());

        // Without a paying chest nothing is removed, so no authorization is requested.
        bool paid = payer.Count == 0;

        // The pieces of the paying chests, removed once the build is paid.
        var building = new List<Piece>();
        foreach (var chest in payer)
            building.Add(chest.GetComponentInParent<Piece>());

        // There are up to three attempts on a server; a local game stops after the first.
        for (int tries = 0; tries < 3 && !paid; tries++)
        {
            if (!IntactChests(settled) || !Net.Released()) break;

            // On a server the chests' state just written goes out before asking for the verdict.
            if (!Net.Local) foreach (var chest in chests)
                ZDOMan.instance.ForceSendZDO(Net.ServerId(), BauDaObra.Rede(chest).GetZDO().m_uid);

            if (!Net.Local)
            {
                // A fixed real-time pause of 1.25 seconds lets the forced updates reach the server
                // before the request.
                float waited = Time.realtimeSinceStartup + 1.25f;
                while (Time.realtimeSinceStartup < waited) yield return null;
            }

            string quote = Gate.Pedir(target, building);
            // The reply is awaited for up to 8 seconds, and consuming it fails if the chests
            // changed in the meantime.
            float expiry = Time.realtimeSinceStartup + 8f;
            while (!Gate.Respondeu(quote) && Time.realtimeSinceStartup < expiry) yield return null;

            paid = IntactChests(settled) && Gate.Consumir(quote, target, building, out _);
            if (Net.Local) break;
        }

        // Refused or timed out: every chest gets back its contents from before the settlement, less what was
        // taken out of the chests since the settled state.
        if (!paid)
        {
            // Taken is the settled amount minus the current amount per name: 30 settled and 25 now
            // means 5 taken.
            var taken = new Dictionary<string, int>();
            foreach (var settlement in settled)
                if (settlement.Key != null)
                {
                    var before = CopyInventory(settlement.Key.GetInventory());
                    before.Load(new ZPackage(settlement.Value));
                    foreach (var item in before.GetAllItems())
                        taken[item.m_shared.m_name] = taken.GetValueOrDefault(item.m_shared.m_name) + item.m_stack;
                    foreach (var item in settlement.Key.GetInventory().GetAllItems())
                        taken[item.m_shared.m_name] = taken.GetValueOrDefault(item.m_shared.m_name) - item.m_stack;
                }
            foreach (var settlement in saved)
                if (settlement.Key != null)
                {
                    var inventory = settlement.Key.GetInventory();
                    inventory.Load(new ZPackage(settlement.Value));
                    foreach (var kind in taken.Keys.ToList())
                    {
                        // Each restored chest gives up at most what it holds, and the rest of the
                        // taken amount carries over to the next chest.
                        int off = Mathf.Min(taken[kind], inventory.CountItems(kind));
                        if (off > 0) { inventory.RemoveItem(kind, off); taken[kind] -= off; }
                    }
                    PileTakeAll.Changed(inventory);
                }

            Plugin.Avisar("The server did not authorize reusing the chests.");
            yield break;
        }

        // Paying chests are removed only after payment is confirmed, and a failed removal is only
        // logged.
        foreach (var piece in building)
            if (!RemovePieceForResources(piece)) Plugin.Log.LogWarning("Chest settlement: chest did not leave.");
        foreach (var item in leftovers)
        {
            var left = item.m_stack;
            var prefab = item.m_dropPrefab;
            // GiveBack receives the player's inventory and position along with the prefab and the
            // count that did not fit in the chests.
            if (prefab != null) GiveBack(player.GetInventory(), player.transform.position, prefab, left);
        }

        Plugin.Log.LogInfo("Chest settlement: " + payer.Count + " paid for the build, " + stayers.Count +
                           " stayed" + (leftover ? "; leftover handed to the player" : ""));
    }
}

/// <summary>Spending by the bench's range.</summary>
[HarmonyLib.HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetStationBuildRange))]
internal static class BuildBenchRange
{
    /// <summary>
    /// Harmony postfix: when BuildBench.Eh returns true for the station's Piece, the computed range
    /// is replaced by BuildBench.Range.
    /// </summary>
    private static void Postfix(CraftingStation __instance, ref float __result)
    {
        if (BuildBench.Eh(__instance.GetComponent<Piece>())) __result = BuildBench.Range;
    }
}
