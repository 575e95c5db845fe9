/*
 * Two coroutines repaint the terrain around the cells that FlushPoints returns, on a grid of half
 * units. WeedCloseGradually paints dirt on those cells. GrassAroundGradually paints the Reset type
 * over a box around them, skipping the cells themselves and cultivated or paved ground. Both share
 * Budget's 2 ms per frame and call TerrainComp.DoOperation through reflection. Each then resets
 * grass in a circle over the area. LastCount is zeroed at the start and set only when a run
 * completes, so it reads 0 mid-run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Architect;

internal static partial class Transit
{
	/// <summary>
	/// Paints dirt over each point from FlushPoints, then refreshes grass over them; LastCount
	/// holds the count only after the whole run.
	/// </summary>
	internal static IEnumerator WeedCloseGradually(List<BlueprintPart> pieces, float groundFloor)
	{
		LastCount = 0;
		// The cells are copied to a list because they are walked twice: once to paint and once to
		// find the grass radius.
		List<Vector2Int> fringe = new List<Vector2Int>(FlushPoints(pieces, groundFloor));
		// If DoOperation is not found by name, nothing is painted and LastCount stays 0.
		MethodInfo mi_DoOp = AccessTools.Method(typeof(TerrainComp), "DoOperation");
		if (mi_DoOp != null)
		{
			int modifiedCount = 0;
			float modifiedX = 0;
			float modifiedZ = 0;
			float maxLevelDist = 0;
			foreach (Vector2Int pos in fringe)
			{
			    // Yielding null resumes on the next frame, when Budget's stopwatch restarts.
			    if (Budget.Finished())
				    yield return null;

				// Grid cells are half a unit apart, so cell (3, -4) sits at world x 1.5, z -2.
				Vector3 worldPos = new Vector3((float)pos.x / 2, 0, (float)pos.y / 2);
				// If no ground height is found, y stays 0.
				if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(worldPos, out float height))
					worldPos.y = height;

				TerrainComp comp = TerrainComp.FindTerrainCompiler(worldPos);
				if (comp == null)
					continue;

				// terrain differs for clients and host,
				// that's why it's necessary to call TerrainOp on the owner terrain
				ZNetView net = comp.GetComponent<ZNetView>();
				if (net != null && net.IsValid() && !net.IsOwner())
					net.ClaimOwnership();

				TerrainOp.Settings op = new TerrainOp.Settings();
				op.m_level = false;
				op.m_raise = false;
				op.m_smooth = false;
				op.m_square = true;
				op.m_paintCleared = true;
				op.m_paintType = TerrainModifier.PaintType.Dirt;
				op.m_paintRadius = 0.3f;
				op.m_paintHeightCheck = false;

				mi_DoOp.Invoke(comp, new object[] { worldPos, Vector3.zero, op });
				// These running sums give the centre of the cells that were actually painted.
				++modifiedCount;
				modifiedX += worldPos.x;
				modifiedZ += worldPos.z;
			}
			if (modifiedCount > 0 && ClutterSystem.instance != null)
			{
				// Painting at x 1 and x 3 gives a centre x of 2.
				modifiedX /= modifiedCount;
				modifiedZ /= modifiedCount;
				foreach (Vector2Int pos in fringe)
					maxLevelDist = Mathf.Max(maxLevelDist, new Vector2(pos.x / 2f - modifiedX, pos.y / 2f - modifiedZ).magnitude);
				ClutterSystem.instance.ResetGrass(new Vector3(modifiedX, 0, modifiedZ), maxLevelDist + 4);
			}
			LastCount = modifiedCount;
		}
	}

	internal static IEnumerator GrassAroundGradually(List<BlueprintPart> pieces, float groundFloor)
	{
		LastCount = 0;
		HashSet<Vector2Int> fringe = FlushPoints(pieces, groundFloor);
		if (fringe.Count > 0)
		{
			int minX = int.MaxValue, maxX = int.MinValue, minZ = int.MaxValue, maxZ = int.MinValue;
			foreach (Vector2Int pos in fringe)
			{
				minX = Math.Min(minX, pos.x);
				maxX = Math.Max(maxX, pos.x);
				minZ = Math.Min(minZ, pos.y);
				maxZ = Math.Max(maxZ, pos.y);
			}

			// A margin of 7 cells is 3.5 world units on each side.
			int margin = Mathf.CeilToInt(7f);
			MethodInfo mi_DoOp = AccessTools.Method(typeof(TerrainComp), "DoOperation");
			if (mi_DoOp != null)
			{
				#pragma warning disable CS0618 // Type or member is obsolete
				int modifiedCount = 0;
				// The Reset paint type is looked up by name; Enum.Parse throws if that name is
				// absent.
				TerrainModifier.PaintType paintType = (TerrainModifier.PaintType)System.Enum.Parse(typeof(TerrainModifier.PaintType), "Reset");
				#pragma warning restore CS0618 // Type or member is obsolete
				// With cells spanning x 0 to 4, this visits x -7 to 11, which is 19 columns.
				for (int i = minX - margin; i <= maxX + margin; ++i)
				{
					for (int j = minZ - margin; j <= maxZ + margin; ++j)
					{
						if (Budget.Finished())
							yield return null;

						Vector2Int pos = new Vector2Int(i, j);
						// Fringe cells are skipped so the dirt painted on them is kept.
						if (fringe.Contains(pos))
							continue;

						Vector3 worldPos = new Vector3((float)i / 2, 0, (float)j / 2);
						if (Transit.CultivatedOrPaved(worldPos))
							continue;

						if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(worldPos, out float height))
							worldPos.y = height;

						TerrainComp comp = TerrainComp.FindTerrainCompiler(worldPos);
						if (comp == null)
							continue;

						ZNetView net = comp.GetComponent<ZNetView>();
						if (net != null && net.IsValid() && !net.IsOwner())
							net.ClaimOwnership();

						TerrainOp.Settings op = new TerrainOp.Settings();
						op.m_level = false;
						op.m_raise = false;
						op.m_smooth = false;
						op.m_square = true;
						op.m_paintCleared = true;
						op.m_paintType = paintType;
						op.m_paintRadius = 0.3f;
						op.m_paintHeightCheck = false;

						mi_DoOp.Invoke(comp, new object[] { worldPos, Vector3.zero, op });
						++modifiedCount;
					}
				}
				if (modifiedCount > 0 && ClutterSystem.instance != null)
				{
					// Halving converts cells to world units and halving again averages: minX 0 and
					// maxX 8 give x 2.
					float x = (minX + maxX) / 4f;
					float z = (minZ + maxZ) / 4f;
					// Half the larger span of the box in world units, plus GrassMargin; the call
					// below adds a further 4.
					float radius = Mathf.Max(maxX - minX, maxZ - minZ) / 4f + GrassMargin;
					ClutterSystem.instance.ResetGrass(new Vector3(x, 0, z), radius + 4);
				}
				LastCount = modifiedCount;
			}
		}
	}
}
