using System;
using System.Collections.Generic;

namespace Architect;

/// <summary>
/// Each mask is the set of up to 64 footprint cells one device covers; the search looks for the
/// fewest devices covering every goal bit.
/// </summary>
internal sealed class HoeCoverage
{
	private const int NodeLimit = 50000;

	private readonly List<ulong> masks;
	private readonly ulong goal;
	private List<int>? best;
	private int nodes;
	private readonly Dictionary<ulong, int> visitedItems = new Dictionary<ulong, int>();

	private HoeCoverage(List<ulong> m, ulong o)
	{
		masks = m;
		goal = o;
	}

	private static int Count(ulong x)
	{
		int c = 0;

		while (x != 0)
		{
			// Clearing the lowest set bit each turn: 0b1011 takes 3 turns.
			x &= x - 1;
			++c;
		}

		return c;
	}

	// The returned plan is a list of device indices, possibly empty when only the terrain is missing. Null means no plan
	// was found for an unreachable cell.
	internal static List<int>? Resolver(List<ulong> masks, ulong goal)
	{
		var o = new HoeCoverage(masks, goal);
		ulong covered = 0;
		var greedy = new List<int>();

		// The greedy plan takes the device adding the most cells, lower index on ties. An empty
		// goal gives an empty plan.
		while ((covered & goal) != goal)
		{
			int pick = -1, gain = 0;

			for (int i = 0; i < masks.Count; i++)
			{
				int g = Count(masks[i] & goal & ~covered);

				if (g > gain)
				{
					pick = i;
					gain = g;
				}
			}

			// No device adds a missing cell, so no plan covers the goal.
			if (pick < 0) return null;
			greedy.Add(pick);
			covered |= masks[pick];
		}

		o.best = greedy;

		// Very large footprints also prune against the greedy count and are bounded by the node limit.
		o.Search(0, new List<int>());
		return o.best;
	}

	private void Search(ulong covered, List<int> current)
	{
		// Past the limit the best plan so far stands, at worst the greedy one.
		if (++nodes > NodeLimit) return;
		ulong missing = goal & ~covered;

		if (missing == 0)
		{
			if (current.Count < best!.Count) best = new List<int>(current);
			return;
		}

		// A branch needs at least one more device, so reaching best's count cannot improve on it.
		if (current.Count + 1 >= best!.Count) return;
		// The same covered set already reached with no more devices is not searched again.
		if (visitedItems.TryGetValue(covered, out int seen) && seen <= current.Count) return;
		visitedItems[covered] = current.Count;

		int most = 0;

		foreach (var m in masks) most = Math.Max(most, Count(m & missing));
		// Lower bound: 10 missing cells with at most 4 per device need (10 + 3) / 4 = 3 more.
		if (most == 0 || current.Count + (Count(missing) + most - 1) / most >= best!.Count) return;

		// The missing cell with the fewest possible devices: every complete answer hits it, so branching there is a cover.
		ulong target = 0;
		int options = int.MaxValue;

		for (ulong b = missing; b != 0; b &= b - 1)
		{
			// Isolates the lowest set bit: 0b1100 gives 0b0100.
			ulong one = b & (~b + 1);
			int n = 0;

			foreach (var m in masks)
				if ((m & one) != 0) n++;
			if (n < options)
			{
				options = n;
				target = one;
			}
		}

		var list = new List<int>();

		for (int i = 0; i < masks.Count; i++)
			if ((masks[i] & target) != 0) list.Add(i);

		// Devices covering the most missing cells are tried first, so short plans come early and
		// prune more.
		list.Sort((a, b) =>
		{
			int order = Count(masks[b] & missing).CompareTo(Count(masks[a] & missing));
			return order == 0 ? a.CompareTo(b) : order;
		});

		foreach (var i in list)
		{
			current.Add(i);
			Search(covered | masks[i], current);
			current.RemoveAt(current.Count - 1);

			if (nodes > NodeLimit) return;
		}
	}
}
