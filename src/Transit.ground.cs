/*
 * Plans an earthwork as a coroutine. It takes wanted heights per grid cell and checks them against
 * the height limits. It then builds a strip of surrounding ground for a ramp, pins the cells that
 * must not move, asks TerrainRamp for ramp heights and HoeCost for the price, and hands a
 * GroundPlan to the finish callback. Work is spread over frames: whenever Budget.Finished() is
 * true the coroutine yields, and the heavy ramp and cost steps run as BuildWork.Tally tasks that
 * are polled each frame. Each error path stores a message in plan.Error and calls finish before
 * stopping; only rethrown exceptions leave without calling it.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;


namespace Architect
{
	static partial class Transit
	{
		/// <summary>
		/// Keys are grid cells (x and z), values are wanted heights. The targets dictionary itself
		/// is rewritten when savedGround is set, so callers see the adjusted heights afterwards.
		/// </summary>
		static IEnumerator PlanTargetsInParts(Dictionary<Vector2Int, float> targets, Dictionary<Vector2Int, float> limits, HoeCost.Tool hoeItem, bool savedGround, Action<GroundPlan> finish)
		{
			Trail.Tag("plan: start " + targets.Count);

			var plan = new GroundPlan();
			plan.Hoe = hoeItem;

			// The ramp strip width starts at the larger of 3 and the hoe's radii and only grows
			// from here.
			var width = Mathf.Max(3f, Mathf.Max(hoeItem.Radius, hoeItem.SmoothRadius));
			foreach(var target in targets)
			{
				// This budget check recurs in every loop: once the frame's budget is spent the
				// coroutine yields one frame and then carries on where it was.
				if(Budget.Finished()) yield return null;

				float value, natural;
				// Planning stops at the first target that fails any check below; plan.Core then
				// holds only the targets accepted before it.
				if(!ReadGround(target.Key, out value, out natural))
				{
					plan.Error = "Ground not loaded yet.";
					finish(plan);
					yield break;
				}
				float limit;
				if(!ReadGroundOrigin(target.Key, value, out limit))
				{
					plan.Error = "Wait for the ground base to load.";
					finish(plan);
					yield break;
				}
				if(!EarthworkRule.WithinLimit(target.Value, natural))
				{
					plan.Error = "Ground exceeds the 8 m limit above or below natural.";
					finish(plan);
					yield break;
				}
				if(!EarthworkRule.WithinLimit(target.Value, limit))
				{
					plan.Error = "Ground exceeds the 8 m limit from the hoe's effective base.";
					finish(plan);
					yield break;
				}
				// Larger height changes need a wider strip, so the width is raised to fit the
				// biggest difference from natural ground.
				width = Mathf.Max(width, EarthworkRule.Width(target.Value - natural));
				plan.Core[target.Key] = target.Value;
			}

			var stable = false;
			var islandCovered = new HashSet<Vector2Int>();
			Dictionary<Vector2Int, float> repairTargets = null, repairBefore = null, repairNaturals = null,
				repairReferences = null;
			List<HashSet<Vector2Int>> repairIslands = null;
			var repairWidth = width;
			// TerrainRamp.Slope is shared static state and must be set before TerrainRamp.Plan
			// runs below. Saved ground gets slope 3 with a strip of at least 6; otherwise slope
			// 0.4 with at least 28.
			TerrainRamp.Slope = savedGround ? 3f : 0.4f;
			width = savedGround ? Mathf.Max(width, 6f) : Mathf.Max(width, 28f);
			// Repair mode snapshots the current and natural heights of the targets. The ReadGround
			// result can be ignored because every target already passed ReadGround in the first
			// loop.
			if(RepairMode)
			{
				repairTargets = new Dictionary<Vector2Int, float>(targets);
				repairBefore = new Dictionary<Vector2Int, float>();
				repairNaturals = new Dictionary<Vector2Int, float>();
				repairReferences = new Dictionary<Vector2Int, float>();
				repairIslands = new List<HashSet<Vector2Int>>();
				repairWidth = width;
				foreach(var key in targets.Keys)
				{
					float value, natural;
					ReadGround(key, out value, out natural);
					repairBefore[key] = value;
					repairNaturals[key] = natural;
				}
			}

			// In repair mode the bound is 0, so the loop never runs, stable stays false and the
			// repair branch further down builds the plan; otherwise there is exactly one attempt.
			for(var attempt = 0; attempt < (Transit.RepairMode ? 0 : 1) && !stable; attempt++)
			{
				if(Budget.Finished()) yield return null;

				var distances = new Dictionary<Vector2Int, float>();
				var references = new Dictionary<Vector2Int, float>();
				var round = Mathf.CeilToInt(width);
				foreach(var target in targets)
				{
					if(Budget.Finished()) yield return null;

					var key = target.Key;
					// Targets whose four neighbours are all targets are interior cells, so only
					// edge targets seed the strip.
					if(targets.ContainsKey(key + Vector2Int.left) && targets.ContainsKey(key + Vector2Int.right) && targets.ContainsKey(key + Vector2Int.up) && targets.ContainsKey(key + Vector2Int.down))
					{
						continue;
					}
					// Scans a square of side 2·round+1 and keeps the disc inside it. With width
					// 3.5, round is 4; offset (3,1) gives 10 ≤ 12.25 and is kept, while (3,2)
					// gives 13 and is dropped.
					for(var dx = -round; dx <= round; dx++)
					{
						if(Budget.Finished()) yield return null;

						for(var dz = -round; dz <= round; dz++)
						{
							if(Budget.Finished()) yield return null;

							float distanceSquared = dx * dx + dz * dz;
							if(distanceSquared > width * width)
							{
								continue;
							}
							Vector2Int point = new Vector2Int(key.x + dx, key.y + dz);
							if(targets.ContainsKey(point))
							{
								continue;
							}
							// Each strip cell remembers the nearest seeding target and uses its
							// height as the reference; on equal distance the lower height wins.
							if(!distances.TryGetValue(point, out var oldDistance) || distanceSquared < oldDistance)
							{
								distances[point] = distanceSquared;
								references[point] = target.Value;
							}
							else if(distanceSquared == oldDistance)
							{
								references[point] = Mathf.Min(references[point], target.Value);
							}
						}
					}
				}

				var naturals = new Dictionary<Vector2Int, float>();
				var origins = new Dictionary<Vector2Int, float>();
				var before = new Dictionary<Vector2Int, float>();
				// Strip cells never include targets, so this list holds no duplicates.
				var candidates = new List<Vector2Int>(targets.Keys);
				candidates.AddRange(distances.Keys);
				foreach(var point in candidates)
				{
					if(Budget.Finished()) yield return null;

					// Unlike the first pass, this also requires every strip cell to be loaded.
					if(!ReadGround(point, out var value, out var natural))
					{
						plan.Error = "Also load the ground on the sides of the build.";
						finish(plan);
						yield break;
					}
					if(!ReadGroundOrigin(point, value, out var origin))
					{
						plan.Error = "Wait for the ground base to load.";
						finish(plan);
						yield break;
					}
					naturals[point] = natural;
					origins[point] = origin;
					before[point] = value;
				}
				Trail.Tag("plan: strip " + before.Count + " width " + width);

				Dictionary<Vector2Int, float> fixedValues = null;
				// ReadInParts yields the cells held by building pieces with their heights, which
				// start as the pinned set; architecturePoints keeps that original set so later
				// steps can tell piece cells from other pinned cells.
				yield return PiecesOnTerrain.ReadInParts(before, delegate (Dictionary<Vector2Int, float> result) { fixedValues = result; });

				Trail.Tag("plan: fixed " + fixedValues.Count);
				var architecturePoints = new HashSet<Vector2Int>(fixedValues.Keys);

				List<HashSet<Vector2Int>> islands = null;
				yield return PiecesOnTerrain.IslandsNatureInParts(before.Keys, delegate (List<HashSet<Vector2Int>> result) { islands = result; });

				Trail.Tag("plan: islands " + islands.Count);
				// Every island cell is pinned at its current height.
				foreach(var island in islands)
				{
					if(Budget.Finished()) yield return null;

					foreach(var pos in island)
					{
						if(Budget.Finished()) yield return null;

						if(before.TryGetValue(pos, out var keepValue))
						{
							fixedValues[pos] = keepValue;
						}
					}
				}

				// Target cells pinned only through an island are released so the target can still
				// be applied; cells under pieces stay pinned and feed the blocked check below.
				foreach(var key in targets.Keys)
				{
					if(Budget.Finished()) yield return null;

					if(fixedValues.ContainsKey(key) && !architecturePoints.Contains(key))
					{
						fixedValues.Remove(key);
					}
				}

				// With targets removed, the islands hold only strip cells, which is what the later
				// ramp-cover check uses.
				foreach(var island in islands)
				{
					if(Budget.Finished()) yield return null;

					island.ExceptWith(targets.Keys);
				}

				// A cell with any of its eight neighbours outside the read area lies on the outer
				// rim and is pinned, so the ramp meets untouched ground at its current height.
				foreach(var point in before.Keys)
				{
					if(Budget.Finished()) yield return null;

					foreach(var offset in new[] { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1), new Vector2Int(1, 1), new Vector2Int(1, -1), new Vector2Int(-1, 1), new Vector2Int(-1, -1) })
					{
						if(Budget.Finished()) yield return null;

						if(!before.ContainsKey(point + offset))
						{
							fixedValues[point] = before[point];
							break;
						}
					}
				}

				// The centroid and largest distance from it bound the targets; adding width to the
				// search radius makes the protected-area query reach the whole strip.
				float centerX = 0f, centerZ = 0f;
				foreach(var key in targets.Keys)
				{
					if(Budget.Finished()) yield return null;

					centerX += key.x;
					centerZ += key.y;
				}
				centerX /= Mathf.Max(1, targets.Count);
				centerZ /= Mathf.Max(1, targets.Count);
				var radius = 0f;
				foreach(var key in targets.Keys)
				{
					if(Budget.Finished()) yield return null;

					radius = Mathf.Max(radius, new Vector2(key.x - centerX, key.y - centerZ).magnitude);
				}
				var areas = ProtectedArea.Areas(new Vector3(centerX, 0f, centerZ), radius + width);
				var warded = 0;
				foreach(var point in before.Keys)
				{
					if(Budget.Finished()) yield return null;

					// Free strip cells inside a protected area, or without owner access, are
					// pinned at their current height and counted.
					if(!targets.ContainsKey(point) && !fixedValues.ContainsKey(point))
					{
						var position = new Vector3(point.x, 0f, point.y);
						if(areas.Any(area => ProtectedArea.Covers(area, position)) || !Owner.Access(position, 0f, false, false))
						{
							fixedValues[point] = before[point];
							warded++;
						}
					}
				}
				if(warded > 0)
				{
					Trail.Tag("plan: " + warded + " strip points in a warded area stay as they are");
				}

				Trail.Tag("plan: ramp attempt " + attempt + " fixed " + fixedValues.Count);
				// The debug dump is written only when a trail file is set, next to that file,
				// labelling each pinned cell as piece, island or other. Any IO failure is
				// swallowed so the dump never affects planning.
				if(Trail.File != null)
				{
					try
					{
						var sb = new StringBuilder();
						var islandPoints = new HashSet<Vector2Int>();
						foreach(var island in islands) islandPoints.UnionWith(island);
						foreach(var fixedPoint in fixedValues)
						{
							var kind = !architecturePoints.Contains(fixedPoint.Key) ? (!islandPoints.Contains(fixedPoint.Key) ? "borda" : "ilha") : "peca";
							sb.Append(fixedPoint.Key.x).Append(' ').Append(fixedPoint.Key.y).Append(' ').Append(kind).Append(Environment.NewLine);
						}
						System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Trail.File), "architect-presos.txt"), sb.ToString());
					}
					catch { }
				}

				// With saved ground, targets give way to pinned heights in both targets and
				// plan.Core, so the blocked check below cannot trigger for those cells.
				if(savedGround)
				{
					var kept = 0;
					foreach(var fixedPoint in fixedValues)
					{
						if(Budget.Finished()) yield return null;

						if(targets.TryGetValue(fixedPoint.Key, out var target) && Mathf.Abs(target - fixedPoint.Value) > 0.001f)
						{
							targets[fixedPoint.Key] = fixedPoint.Value;
							plan.Core[fixedPoint.Key] = fixedPoint.Value;
							kept++;
						}
					}
					if(kept > 0)
					{
						Plugin.Log.LogInfo("Saved ground: " + kept + " points next to an existing building stay as they are");
					}
				}

				var blocked = false;
				// Any target differing from its pinned height by more than 0.001 means building
				// pieces sit under the build; the error is flagged as delayed.
				foreach(var fixedPoint in fixedValues)
				{
					if(Budget.Finished()) yield return null;

					if(targets.TryGetValue(fixedPoint.Key, out var target) && Mathf.Abs(target - fixedPoint.Value) > 0.001f)
					{
						blocked = true;
						break;
					}
				}
				if(blocked)
				{
					plan.DelayedError = true;
					plan.Error = "There is an existing construction under the build; remove it before preparing.";
					finish(plan);
					yield break;
				}

				// The ramp is computed through BuildWork.Tally and polled once or twice a frame; a
				// faulted task rethrows its base exception, which leaves without calling finish.
				var rampTask = BuildWork.Tally(() => TerrainRamp.Plan(targets, before, naturals, origins, references, fixedValues));
				while(!rampTask.IsCompleted)
				{
					if(Budget.Finished()) yield return null;
					yield return null;
				}
				if(rampTask.IsFaulted)
				{
					throw rampTask.Exception.GetBaseException();
				}
				var ramp = rampTask.Result;
				// A non-empty RampSides string hands the ramp to TakeRampInParts before it is
				// used.
				if(!string.IsNullOrEmpty(RampSides))
				{
					yield return TakeRampInParts(ramp, targets, before, naturals, distances, fixedValues);
				}

				// Island cells that the ramp changes are taken out of CleanupArea and recorded, so
				// the final cleanup pass leaves them out too.
				foreach(var island in islands)
				{
					if(Budget.Finished()) yield return null;

					foreach(var pos in island)
					{
						if(Budget.Finished()) yield return null;

						if(ramp.ContainsKey(pos))
						{
							plan.CleanupArea.Remove(pos);
							islandCovered.Add(pos);
						}
					}
				}

				// plan.Before and plan.Natural are read from the dictionaries filled above, so
				// every ramp key must be a target or strip cell.
				foreach(var kv in ramp)
				{
					if(Budget.Finished()) yield return null;

					plan.Targets[kv.Key] = kv.Value;
					plan.Before[kv.Key] = before[kv.Key];
					plan.Natural[kv.Key] = naturals[kv.Key];
					if(references.ContainsKey(kv.Key))
					{
						plan.References[kv.Key] = references[kv.Key];
					}
				}
				plan.Width = width;
				stable = true;
			}

			// The repair branch uses the targets as given, with the snapshot taken earlier and the
			// width as it stood then.
			if(!stable && repairTargets != null)
			{
				foreach(var island in repairIslands)
				{
					if(Budget.Finished()) yield return null;

					foreach(var pos in island)
					{
						if(Budget.Finished()) yield return null;

						if(repairTargets.ContainsKey(pos))
						{
							plan.CleanupArea.Remove(pos);
						}
					}
				}

				foreach(var kv in repairTargets)
				{
					if(Budget.Finished()) yield return null;

					plan.Targets[kv.Key] = kv.Value;
					plan.Before[kv.Key] = repairBefore[kv.Key];
					plan.Natural[kv.Key] = repairNaturals[kv.Key];
					if(repairReferences.ContainsKey(kv.Key))
					{
						plan.References[kv.Key] = repairReferences[kv.Key];
					}
				}
				plan.Width = repairWidth;
				stable = true;
			}

			if(!stable)
			{
				plan.Error = "No room for the ramp without changing the support of buildings or exceeding the ground limit.";
				finish(plan);
				yield break;
			}

			// Every planned cell, ramp cells included, is checked again against both limits. Its
			// origin and level base are stored and turned into a HoeCost point.
			var points = new List<HoeCost.Point>();
			foreach(var target in plan.Targets)
			{
				if(Budget.Finished()) yield return null;

				float value, natural;
				ReadGround(target.Key, out value, out natural);
				if(!EarthworkRule.WithinLimit(target.Value, natural))
				{
					plan.Error = "The ground exceeds the 8 m limit above or below natural.";
					finish(plan);
					yield break;
				}
				float origin;
				if(!ReadGroundOrigin(target.Key, value, out origin))
				{
					plan.Error = "Wait for the ground base to load.";
					finish(plan);
					yield break;
				}
				if(!EarthworkRule.WithinLimit(target.Value, origin))
				{
					plan.Error = "The ground or its side exceeds the 8 m limit from the hoe's effective base.";
					finish(plan);
					yield break;
				}
				plan.Origins[target.Key] = origin;
				float levelBase;
				if(!ReadLevelBase(target.Key, value, out levelBase))
				{
					plan.Error = "Wait for the ground record to load.";
					finish(plan);
					yield break;
				}
				plan.BaseBefore[target.Key] = levelBase;
				var point = new HoeCost.Point
				{
					Key = target.Key,
					Natural = origin,
					Base = levelBase,
					Height = value,
					Target = target.Value,
					Principal = plan.Changes(target.Key)
				};
				points.Add(point);
			}

			Trail.Tag("plan: protection and cost, points " + points.Count);
			// ValidateProtectionInParts reports problems through plan.Error, which is checked
			// right after.
			yield return ValidateProtectionInParts(plan);
			if(plan.Error != null)
			{
				finish(plan);
				yield break;
			}

			var cost = points.Select(point => HoeCost.Prepare(point, hoeItem)).ToList();
			// An InvalidOperationException from the cost step becomes a plan error shown to the
			// user; any other exception is rethrown.
			var costTask = BuildWork.Tally(() => HoeCost.Calculate(cost, hoeItem));
			while(!costTask.IsCompleted)
			{
				if(Budget.Finished()) yield return null;
				yield return null;
			}
			if(costTask.IsFaulted)
			{
				var error = costTask.Exception.GetBaseException();
				if(!(error is InvalidOperationException))
				{
					throw error;
				}
				plan.Error = error.Message;
				finish(plan);
				yield break;
			}
			var costResult = costTask.Result;
			Trail.Tag("plan: end, stones " + costResult.Stones + " uses " + costResult.Uses);
			plan.Stones = costResult.Stones;
			plan.RaiseUses = costResult.Uses;

			foreach(var point in points)
			{
				if(Budget.Finished()) yield return null;

				// Keeps the base within 8 of origin and within 1 of the target. With origin 10,
				// target 12 and base 9, the bounds are max(2, 11) = 11 and min(18, 13) = 13, so
				// the base becomes 11.
				plan.BaseAfter[point.Key] = Mathf.Clamp(point.Base, Mathf.Max(point.Natural - 8f, point.Target - 1f), Mathf.Min(point.Natural + 8f, point.Target + 1f));
			}

			foreach(var target in plan.Targets)
			{
				if(Budget.Finished()) yield return null;

				// Cleanup covers core points, changed points and any point left off natural by
				// more than 0.001, except island points the ramp covers.
				if(!islandCovered.Contains(target.Key) && (plan.Core.ContainsKey(target.Key) || plan.Changes(target.Key) || Mathf.Abs(target.Value - plan.Natural[target.Key]) > 0.001f))
				{
					plan.CleanupArea.Add(target.Key);
				}
			}

			// Reached only when every check passed, so the plan carries targets, cost and cleanup
			// area with no error.
			finish(plan);
		}
	}
}
