using System.Diagnostics;
using UnityEngine;

namespace Architect;

internal static class BuildPace
{
	internal const float Default = 30;

	// Protect against 'long frame' situations
	private const double FrameLimit = 3;

	/// <summary>
	/// Seconds per placed part: BuildSpeed 2 gives 0.2.
	/// </summary>
	internal static float Place => 0.4f / Plugin.VelocidadeObra.Value;

	internal static float TakeOut => 0.25f / Plugin.VelocidadeObra.Value;

	// Dole out the bulldozer/hammer 'strikes'.
	// The idea of this structure is to time the clock according to pre-defined steps while
	// at the same time postponing some of the steps so not all happen close together.
	internal sealed class Compass
	{
		private float balance = 0;
		private int frame = -1;
		private bool pending = false;
		private readonly Stopwatch spent = new Stopwatch();

		// Respond with 'true' if we should delay
		internal bool Wait(float step)
		{
			// Postpone the effect in a FIFO way - this makes the effect more distributed in time
			if (Time.frameCount != frame)
			{
				frame = Time.frameCount;
				// Credit is capped at 0.25 s so a long stall can't release a burst of actions.
				balance = Mathf.Min(balance + Time.deltaTime, 0.25f);
				spent.Reset();
				spent.Start();
			}
			else if (spent.Elapsed.TotalMilliseconds > FrameLimit)
			{
				// Past 3 ms in one frame, delay the rest to the next.
				return true;
			}

			// When an action is pending, it's NOT allowed to grow onto what would be the next step
			// This helps avoiding more nuisance when we're low on FPS
			if (!pending)
			{
				// Charge each step once; later calls only wait until credit is back at zero or
				// above.
				balance -= step;
				pending = true;
			}

			// 'True' case is the 'delay' response
			if (balance >= 0)
			{
				pending = false;
				return false;
			}
			return true;
		}
	}

	internal static readonly Compass Placement = new Compass();
	internal static readonly Compass Removal = new Compass();
}
