/*
 * Caps work per frame: Finished restarts a stopwatch on each frame's first call and reports true
 * past 2 ms.
 */
using System.Diagnostics;
using UnityEngine;

namespace Architect;

internal static class Budget
{
	private static readonly Stopwatch clock = new Stopwatch();
	private static int frame = -1;

	private const double Limit = 2;

	internal static bool Finished()
	{
		if (Time.frameCount != frame)
		{
			frame = Time.frameCount;
			clock.Reset();
			clock.Start();
		}

		return clock.Elapsed.TotalMilliseconds > Limit;
	}
}
