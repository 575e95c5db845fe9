using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Architect;

// Finds free spots for a chest model on the game's grid, either around a workbench or outward from a building,
// keeping clear of no-build volumes and of spots already taken, and spreading the work over several frames.

internal static class ChestLocationSearch
{
	/// <summary>
	/// Spacing in world units between neighbouring candidate cells; a cell's offset is its grid
	/// index times this.
	/// </summary>
	private const float Step = 2.2f;
	private const float Slack = 16f;

	internal static bool Outside(Vector3 p, List<Bounds> volumes, float slack = Slack)
	{
		// The whole footprint, slack included, stays outside every no-build zone volume.
		foreach (var volume in volumes)
		{
			// Distance from the point to the volume's rectangle in the XZ plane: zero inside on
			// each axis, so any positive slack rejects a point inside. With x from 0 to 10 and p.x
			// = 13, dx = 3.
			float dx = Mathf.Max(volume.min.x - p.x, 0f, p.x - volume.max.x);
			float dz = Mathf.Max(volume.min.z - p.z, 0f, p.z - volume.max.z);
			if (dx * dx + dz * dz < slack * slack) return false;
		}

		return true;
	}

	private static bool Separate(Vector3 p, List<Vector3> reservedItems)
	{
		// The footprints of this whole spiral do not overlap each other.
		foreach (var reserved in reservedItems)
		{
			float dx = p.x - reserved.x, dz = p.z - reserved.z;
			// Neighbouring cells are 2.2 apart (4.84 squared against 4.6225), so two adjacent
			// cells can both be kept.
			if (dx * dx + dz * dz < 2.15f * 2.15f) return false;
		}

		return true;
	}

	// How far the loaded heightmaps reach from the given point along both axes, counted in grid steps.
	internal static int LoadedRings(Vector3 origin, Vector3 direction, Vector3 lateral)
	{
		float reach = 0f;
		foreach (var heightmap in Heightmap.GetAllHeightmaps())
		{
			if (heightmap == null) continue;
			float half = heightmap.m_width * heightmap.m_scale * 0.5f;
			for (int sx = -1; sx <= 1; sx += 2)
				for (int sz = -1; sz <= 1; sz += 2)
				{
					// The corners of each heightmap, projected on both axes; the largest
					// projection is the reach.
					var d = heightmap.transform.position + new Vector3(sx * half, 0f, sz * half) - origin;
					reach = Mathf.Max(reach, Mathf.Abs(Vector3.Dot(d, direction)), Mathf.Abs(Vector3.Dot(d, lateral)));
				}
		}

		// One extra ring beyond the farthest corner. A reach of 10 gives ceil(10 / 2.2) = 5, plus
		// 1 = 6 rings; with no heightmaps the result is 1.
		return Mathf.CeilToInt(reach / Step) + 1;
	}

	// Counters of a search.
	internal sealed class Result
	{
		/// <summary>
		/// Candidates counts every cell visited, Evaluated only those that passed the cheap checks,
		/// Distance the farthest accepted place.
		/// </summary>
		internal int Candidates, Evaluated;
		internal float Distance;
	}

	// Walks outward from the workbench looking for free spots for the chest model.
	internal static IEnumerator NearBench(Piece model, Vector3 workbench, Vector3 center,
		List<Bounds> volumes, float mar, int n, List<Vector3> places, System.Func<bool> cancel,
		Evaluate evaluate, Result result)
	{
		// Nothing is done when the list already holds n places.
		if (n <= places.Count || model == null || ZoneSystem.instance == null) yield break;
		int rings = LoadedRings(workbench, Vector3.forward, Vector3.right);
		var watch = Stopwatch.StartNew();
		int worked = 0;
		foreach (var cell in ChestSearchRule.Candidates(rings))
		{
			if (cancel()) yield break;
			// Hands the frame back after 8 candidates or 1.5 ms, whichever comes first.
			if (++worked >= 8 || watch.Elapsed.TotalMilliseconds >= 1.5)
			{
				yield return null;
				worked = 0;
				watch.Restart();
			}

			var point = workbench + new Vector3(cell.Side * Step, 0f, cell.Front * Step);
			++result.Candidates;
			// Cells closer than 3 units to the workbench are never used.
			if (new Vector2(point.x - workbench.x, point.z - workbench.z).magnitude < 3f) continue;
			if (!Outside(point, volumes, 1.5f) || !Separate(point, places)) continue;
			// Unloaded zones are skipped, as is ground lower than mar + 1.
			if (!ZoneSystem.instance.IsZoneLoaded(point) || !ZoneSystem.instance.GetGroundHeight(point, out float g) || g < mar + 1f) continue;
			var inward = point - center;
			inward.y = 0f;
			// Yaw of the direction from center to the point, snapped to 22.5 degrees: 100 becomes
			// 4.44 steps, rounded to 4, so 90. A point on the center gets 0.
			var rot = Quaternion.Euler(0f, Mathf.Round((inward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(inward).eulerAngles.y : 0f) / 22.5f) * 22.5f, 0f);
			++result.Evaluated;
			if (!evaluate(model, point, rot, null, out var level)) continue;
			// The checks are repeated on the position evaluate returns, since it can differ from
			// the candidate.
			if (!Outside(level, volumes, 1.5f) || !Separate(level, places)) continue;
			places.Add(level);
			result.Distance = Mathf.Max(result.Distance, new Vector2(level.x - workbench.x, level.z - workbench.z).magnitude);
			if (places.Count >= n) yield break;
		}
	}

	internal static IEnumerator LookUp(Piece model, Vector3 center, Vector3 direction, float limit,
		List<Bounds> volumes, float mar, int n, List<Vector3> places, System.Func<bool> cancel,
		Evaluate evaluate, Result result)
	{
		// The place is where the footprint comes to rest: outside every declared no-build zone volume and with
		// a piece of the kind anchoring on the ground there. The search starts beyond the building in the given
		// direction, turns each piece towards the building on the game's 22.5 degree grid and stops once enough
		// places pass.
		if (n <= places.Count || model == null || ZoneSystem.instance == null) yield break;
		// A direction that is vertical or zero falls back to forward once flattened.
		direction.y = 0f;
		if (direction.sqrMagnitude < 0.01f) direction = Vector3.forward;
		direction.Normalize();
		// Perpendicular to direction in the XZ plane: forward (0,0,1) gives side (1,0,0).
		var side = new Vector3(direction.z, 0f, -direction.x);
		// The search starts limit + 16 beyond the center along direction.
		var origin = center + direction * (limit + Slack);
		int rings = LoadedRings(origin, direction, side);
		var watch = Stopwatch.StartNew();
		int worked = 0;
		foreach (var cell in ChestSearchRule.Candidates(rings))
		{
			if (cancel()) yield break;
			if (++worked >= 8 || watch.Elapsed.TotalMilliseconds >= 1.5)
			{
				yield return null;
				worked = 0;
				watch.Restart();
				// A cancel requested while waiting for the next frame stops the search before more
				// work is done.
				if (cancel()) yield break;
			}

			++result.Candidates;
			var point = origin + direction * (cell.Front * Step) + side * (cell.Side * Step);
			// Far from the bench, places keep the full 16-unit slack from volumes.
			if (!Outside(point, volumes, Slack) || !Separate(point, places)) continue;
			if (!ZoneSystem.instance.IsZoneLoaded(point) || !ZoneSystem.instance.GetGroundHeight(point, out float g) || g < mar + 1f) continue;
			var inward = point - center;
			inward.y = 0f;
			var rot = Quaternion.Euler(0f, Mathf.Round((inward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(inward).eulerAngles.y : 0f) / 22.5f) * 22.5f, 0f);
			++result.Evaluated;
			if (!evaluate(model, point, rot, null, out var level)) continue;
			if (!Outside(level, volumes, Slack) || !Separate(level, places)) continue;
			places.Add(level);
			// Here the distance is measured from the building's center, not from the origin.
			result.Distance = Mathf.Max(result.Distance, new Vector2(level.x - center.x, level.z - center.z).magnitude);
			if (places.Count >= n) yield break;
		}
	}

	// Evaluates one candidate point.
	internal delegate bool Evaluate(Piece model, Vector3 point, Quaternion rot, Transform? ignore, out Vector3 level);
}
