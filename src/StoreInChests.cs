/*
 * Moves an item stack into a list of inventories, filling each in order and returning whatever did
 * not fit. It works on a clone, so the caller's item is not changed. After each AddItem it counts
 * the amount actually added, from total stack counts before and after, instead of trusting its own
 * space estimate.
 */
using System.Collections.Generic;

namespace Architect
{
    internal static class StoreInChests
    {
        /// <summary>
        /// Sums stack sizes as long so large totals cannot overflow.
        /// </summary>
        private static long Quantity(Inventory iv)
        {
            long n = 0;
            foreach (var item in iv.GetAllItems())
                n += item.m_stack;
            return n;
        }

        /// <summary>Moves as much of the item as fits into the destinations in order;
        /// returns the remainder, or null when all of it was stored.</summary>
        internal static ItemDrop.ItemData Transfer(List<Inventory> destinations,
            ItemDrop.ItemData origin)
        {
            var left = origin.Clone();
            foreach (var destination in destinations)
            {
                if (destination == null) continue;
                while (left.m_stack > 0)
                {
                    var perSlot = System.Math.Max(1, left.m_shared.m_maxStackSize);
                    // Estimates room as empty slots times the per-slot maximum plus the gap in
                    // each matching partial stack: 2 empty slots, maximum 50 and one matching
                    // stack of 30 give 120.
                    long space = (long)destination.GetEmptySlots() * perSlot;
                    foreach (var old in destination.GetAllItems())
                        if (old.m_shared.m_name == left.m_shared.m_name &&
                            old.m_quality == left.m_quality &&
                            old.m_worldLevel == left.m_worldLevel)
                            space += System.Math.Max(0, perSlot - old.m_stack);
                    if (space <= 0) break;
                    var part = left.Clone();
                    // Adds at most one slot's worth per pass: with 120 left, a per-slot maximum of
                    // 50 and space 120, this part is 50.
                    part.m_stack = (int)System.Math.Min(
                        System.Math.Min(left.m_stack, perSlot), space);
                    var before = Quantity(destination);
                    destination.AddItem(part);
                    var added = Quantity(destination) - before;
                    // A count below zero, above one stack or above what is left means the
                    // before/after measurement cannot be trusted, so the transfer stops with an
                    // exception.
                    if (added < 0 || added > part.m_shared.m_maxStackSize ||
                        added > left.m_stack)
                        throw new System.InvalidOperationException("Invalid transfer count.");
                    // No progress moves on to the next destination instead of looping forever.
                    if (added == 0) break;
                    left.m_stack -= (int)added;
                }
                // Returns as soon as everything is stored, leaving later destinations untouched.
                if (left.m_stack == 0) return null;
            }
            return left;
        }
    }
}
