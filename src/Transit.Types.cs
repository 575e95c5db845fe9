/*
 * Holds shared static state and helper types for the Transit operations: reflection handles into
 * private terrain members, the plan classes that describe terrain and paint resets, and the
 * selection state. GrassAround resets the paint of ground cells around a blueprint's flush
 * footprint and refreshes the grass there. EraseNature deletes the objects listed in a nature
 * file, and PlanGroundInParts builds a GroundPlan or reuses the previous one. The coroutines
 * spread their work over frames by yielding whenever Budget reports the frame's share is used, and
 * they hand results to a callback instead of returning them. PlanGroundInParts keeps its last plan
 * and inputs in cache fields and reuses that plan only when every input and the live terrain
 * reading still match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
  internal static partial class Transit
  {
    /// <summary>
    /// Invariant culture, so the numbers in the nature file parse the same whatever the player's
    /// locale.
    /// </summary>
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    private static readonly Dictionary<string, HashSet<GameObject>> vanished = new Dictionary<string, HashSet<GameObject>>();
    private static readonly HashSet<GameObject> guarded = new HashSet<GameObject>();

    /// <summary>
    /// Private members of TerrainComp and Heightmap, looked up once by name through Harmony's
    /// AccessTools.
    /// </summary>
    private static readonly FieldInfo fWidth = AccessTools.Field(typeof(TerrainComp), "m_width");
    private static readonly FieldInfo fModAlt = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
    private static readonly FieldInfo fLevel = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
    private static readonly FieldInfo fSmooth = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
    private static readonly FieldInfo fModPaint = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
    private static readonly FieldInfo fPaint = AccessTools.Field(typeof(TerrainComp), "m_paintMask");
    private static readonly FieldInfo fMap = AccessTools.Field(typeof(TerrainComp), "m_hmap");
    private static readonly MethodInfo mBase = AccessTools.Method(typeof(Heightmap), "GetWorldBaseHeight");
    private static float natureWhen = -99f;

    private static readonly FieldInfo fWidthG = AccessTools.Field(typeof(TerrainComp), "m_width");
    private static readonly FieldInfo fPainted = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
    private static readonly FieldInfo fPaintG = AccessTools.Field(typeof(TerrainComp), "m_paintMask");

    /// <summary>
    /// FlushPoints gives half-metre grid indices (world coordinate times two), so x 7 is world x
    /// 3.5. Every cell in the footprint's bounding box, widened by the margin, gets a reset-paint
    /// terrain operation, except footprint cells and cultivated or paved ground. Returns how many
    /// operations were issued, or 0 when the footprint is empty or DoOperation cannot be found.
    /// </summary>
    internal static int GrassAround(List<BlueprintPart> pieces, float groundFloor)
    {
      var flush = FlushPoints(pieces, groundFloor);
      if (flush.Count == 0)
        return 0;
      int minX = int.MaxValue, maxX = int.MinValue;
      int minZ = int.MaxValue, maxZ = int.MinValue;
      foreach (var p in flush)
      {
        minX = Math.Min(minX, p.x);
        maxX = Math.Max(maxX, p.x);
        minZ = Math.Min(minZ, p.y);
        maxZ = Math.Max(maxZ, p.y);
      }
      // GrassMargin is in metres, and doubling it gives half-metre cells, e.g. 1.5 becomes 3 cells
      // on each side.
      var margin = Mathf.CeilToInt(GrassMargin * 2f);
      var doOperation = AccessTools.Method(typeof(TerrainComp), "DoOperation");
      if (doOperation == null)
        return 0;
      var cleared = 0;
      var reset = (TerrainModifier.PaintType)Enum.Parse(typeof(TerrainModifier.PaintType), "Reset");
      for (var x = minX - margin; x <= maxX + margin; x++)
        for (var z = minZ - margin; z <= maxZ + margin; z++)
        {
          if (flush.Contains(new Vector2Int(x, z)))
            continue;
          var pos = new Vector3(x / 2f, 0f, z / 2f);
          if (CultivatedOrPaved(pos))
            continue;
          // Without a ground height the operation runs at y 0.
          float height;
          if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out height))
            pos.y = height;
          var tc = TerrainComp.FindTerrainCompiler(pos);
          if (tc == null)
            continue;
          // Ownership of the compiler's network object is claimed before its terrain data is
          // changed.
          var nv = tc.GetComponent<ZNetView>();
          if (nv != null && nv.IsValid() && !nv.IsOwner())
            nv.ClaimOwnership();
          var settings = new TerrainOp.Settings
          {
            m_level = false,
            m_raise = false,
            m_smooth = false,
            m_square = true,
            m_paintCleared = true,
            m_paintType = reset,
            m_paintRadius = 0.3f,
            m_paintHeightCheck = false
          };
          // DoOperation is private, so it is invoked by reflection with the position, a zero
          // vector and the settings.
          doOperation.Invoke(tc, new object[] { pos, Vector3.zero, settings });
          cleared++;
        }
      // Grass is refreshed once, around the centre of the box. Summed cell indices divided by four
      // give the midpoint in metres, e.g. minX 0 and maxX 20 give x 5. The radius is half the
      // larger span in metres (20 cells give 5), plus the margin, plus 4 m.
      if (cleared > 0 && ClutterSystem.instance != null)
        ClutterSystem.instance.ResetGrass(
          new Vector3((minX + maxX) / 4f, 0f, (minZ + maxZ) / 4f),
          Mathf.Max(maxX - minX, maxZ - minZ) / 4f + GrassMargin + 4f);
      return cleared;
    }

    /// <summary>
    /// True only for a valid, active pickable object that is not also a building piece, a creature
    /// or an item drop.
    /// </summary>
    private static bool Harvestable(ZNetView nv)
    {
      if (nv == null || !nv.IsValid() || !nv.gameObject.activeInHierarchy)
        return false;
      var go = nv.gameObject;
      return go.GetComponent<Pickable>() != null && go.GetComponent<Piece>() == null
        && go.GetComponent<Character>() == null && go.GetComponent<ItemDrop>() == null;
    }

    /// <summary>
    /// Returns the world-axis-aligned box that encloses lb after it is rotated by q and moved by
    /// anchor, so it can be larger than lb. Corner indices 0 to 7 pick the sign of each extent from
    /// bit 0 (x), bit 1 (y) and bit 2 (z).
    /// </summary>
    private static Bounds Rotate(Bounds lb, Quaternion q, Vector3 anchor)
    {
      var rotated = new Bounds(anchor + q * lb.center, Vector3.zero);
      var e = lb.extents;
      for (var corner = 0; corner < 8; corner++)
        rotated.Encapsulate(anchor + q * (lb.center + new Vector3(
          (corner & 1) == 0 ? -e.x : e.x,
          (corner & 2) == 0 ? -e.y : e.y,
          (corner & 4) == 0 ? -e.z : e.z)));
      return rotated;
    }

    /// <summary>
    /// Returns 0 when there is no nature file. Each line needs at least 12 '|' separated fields,
    /// with the prefab name in field 0, and shorter lines are skipped. A non-numeric position field
    /// makes float.Parse throw.
    /// </summary>
    private static int EraseNature(string file)
    {
      if (!File.Exists(NatureFile(file)))
        return 0;
      // The live views are captured once. A destroyed match is removed from the list, so two lines
      // that describe the same object cannot both count it.
      var views = Instances().Values.Where(v => v != null && v.IsValid()).ToList();
      var erased = 0;
      foreach (var line in File.ReadAllLines(NatureFile(file)))
      {
        var entry = new NatureLine();
        entry.Fields = line.Split('|');
        if (entry.Fields.Length < 12)
          continue;
        entry.Position = new Vector3(float.Parse(entry.Fields[8], C), float.Parse(entry.Fields[9], C),
          float.Parse(entry.Fields[10], C));
        var found = views.FirstOrDefault(entry.StandsAt);
        if (found == null)
          continue;
        if (!found.IsOwner())
          found.ClaimOwnership();
        ZNetScene.instance.Destroy(found.gameObject);
        views.Remove(found);
        erased++;
      }
      return erased;
    }

    internal sealed class ResetHeight
    {
      internal VertexReset V; internal bool Mod;
      internal float Level, Smooth;
    }
    internal sealed class ResetPainting
    {
      internal VertexReset V; internal bool Mod;
      internal Color Color;
    }
    internal sealed class VertexReset
    {
      internal TerrainComp TC;
      internal Heightmap HM;
      internal int I;
    }
    internal sealed class ModReset
    {
      internal TerrainModifier Mod;
      internal Vector3 Pos;
      internal float Radius;
    }
    internal sealed class ResetPlan
    {
      internal Vector3 Center;
      internal float Radius;
      internal readonly List<ResetHeight> Heights = new List<ResetHeight>();
      internal readonly List<ResetPainting> Paintings = new List<ResetPainting>();
      internal readonly List<ModReset> OldOnes = new List<ModReset>();
      internal readonly HashSet<TerrainComp> Compilers = new HashSet<TerrainComp>();
      internal readonly Dictionary<Heightmap, TerrainComp> Maps = new Dictionary<Heightmap, TerrainComp>();
    }
    internal sealed class GroundPlan
    {
      internal readonly Dictionary<Vector2Int, float> Targets = new Dictionary<Vector2Int, float>();
      internal readonly Dictionary<Vector2Int, float> Before = new Dictionary<Vector2Int, float>();
      internal readonly Dictionary<Vector2Int, float> BaseBefore = new Dictionary<Vector2Int, float>();
      internal readonly Dictionary<Vector2Int, float> BaseAfter = new Dictionary<Vector2Int, float>();
      internal readonly Dictionary<Vector2Int, float> Origins = new Dictionary<Vector2Int, float>();
      internal readonly Dictionary<Vector2Int, float> Core = new Dictionary<Vector2Int, float>();
      internal readonly Dictionary<Vector2Int, float> Natural = new Dictionary<Vector2Int, float>();
      internal readonly Dictionary<Vector2Int, float> References = new Dictionary<Vector2Int, float>();
      internal readonly HashSet<Vector2Int> CleanupArea = new HashSet<Vector2Int>();
      internal float Width;
      internal HoeCost.Tool Hoe;
      internal int RaiseUses;
      internal int Stones;
      internal string Error;
      internal bool DelayedError;
      /// <summary>
      /// Differences of 0.001 or less count as unchanged. Throws KeyNotFoundException when k is
      /// missing from Targets or Before.
      /// </summary>
      internal bool Changes(Vector2Int k)
      {
        return Mathf.Abs(Targets[k] - Before[k]) > 0.001f;
      }
    }

    private sealed class GroundState
    {
      internal Vertex V;
      internal bool Mod;
      internal float Level, Smooth;
    }
    private sealed class CopyGround
    {
      internal bool[] Mod, NewMod;
      internal float[] Level, NewLevel, Smooth, NewSmooth;
    }
    private sealed class Datum
    {
      internal string zdo;
      internal string inv;
    }
    /// <summary>
    /// One line of the nature file while EraseNature runs: its fields, and in Position the world position
    /// the object had when it was saved (fields 8 to 10).
    /// </summary>
    private sealed class NatureLine
    {
      internal string[] Fields;
      internal Vector3 Position;
      // The object still standing where the line was saved: the same prefab, within 0.1 m.
      internal bool StandsAt(ZNetView v) =>
        Utils.GetPrefabName(v.gameObject) == Fields[0] && Vector3.Distance(v.transform.position, Position) < 0.1f;
    }
    private sealed class State
    {
      internal string File;
      internal string Token;
      internal string Phase;
      internal float X, Z;
      internal float Lx, Lz;
      internal float Radius;
      internal float Angle;
      internal float ResetX, ResetZ, ResetRadius;
      internal bool Ret;
      internal int Pieces;
      /// <summary>
      /// A circle of Radius when Ret is false, otherwise a rectangle of Lx by Lz turned by Angle.
      /// </summary>
      internal SelectionShape Shape
      {
        get
        {
          if (!Ret)
            return SelectionShape.NewItem(SelectionShape.Circle, X, Z, Radius, 0f, 0f);
          return SelectionShape.NewItem(SelectionShape.Rectangle, X, Z, Lx, Lz, Angle);
        }
      }
      /// <summary>
      /// Radius for a circle, otherwise the length of (Lx, Lz), e.g. 3 and 4 give 5.
      /// </summary>
      internal float Range
      {
        get
        {
          if (!Ret)
            return Radius;
          return new Vector2(Lx, Lz).magnitude;
        }
      }
    }
    private sealed class ChangeName : TextReceiver
    {
      internal Vector3 c;
      internal SelectionShape shape;
      internal Piece workbench;
      internal int version;
      /// <summary>
      /// Returns empty text, so the input starts blank.
      /// </summary>
      public string GetText()
      {
        return "";
      }
      public void SetText(string amount)
      {
        // Input is ignored if it comes from an outdated prompt (version no longer equals
        // choiceVersion). It is also ignored when the workbench is gone or cannot be used, or
        // while this, Build, Dismantle or PendingComfort work is busy.
        if (version != choiceVersion || workbench == null || !BuildBench.CanUse(workbench)
          || IsBusy || Build.Busy || Dismantle.Busy || PendingComfort.Busy)
          return;
        string name;
        // On an invalid name, the exception message is shown and nothing starts.
        try { name = CopyFile.SafeName(amount); }
        catch (Exception e)
        {
          Plugin.Avisar(e.Message);
          return;
        }
        moveName = name;
        bySchedule = false;
        Start(c, shape);
      }
    }
    private sealed class Vertex
    {
      internal TerrainComp tc;
      internal Heightmap hm;
      internal int i;
    }

    /// <summary>
    /// Reports true only if every recorded vertex still has the same height (within 0.001) and
    /// exactly the same level base and ground origin as when the plan was made. A missing heightmap
    /// or any failed read reports false and stops at once, and an empty Before reports true.
    /// </summary>
    private static IEnumerator SameReadingInParts(GroundPlan plan, Action<bool> finish)
    {
      foreach (var kv in plan.Before)
      {
        if (Budget.Finished())
          yield return null;
        // Keys are used directly as world x and z here.
        var at = new Vector3(kv.Key.x, 0f, kv.Key.y);
        var hm = Heightmap.FindHeightmap(at);
        if (hm == null)
        {
          finish(false);
          yield break;
        }
        int x, y;
        hm.WorldToVertex(at, out x, out y);
        var height = hm.GetHeight(x, y);
        float levelBase, origin;
        if (Mathf.Abs(height - kv.Value) > 0.001f
          || !ReadLevelBase(kv.Key, height, out levelBase) || levelBase != plan.BaseBefore[kv.Key]
          || !ReadGroundOrigin(kv.Key, height, out origin) || origin != plan.Origins[kv.Key])
        {
          finish(false);
          yield break;
        }
      }
      finish(true);
    }

    /// <summary>
    /// The plan goes to finish. When the hoe cannot be read, finish gets a plan holding only Error,
    /// and that plan is not cached.
    /// </summary>
    internal static IEnumerator PlanGroundInParts(string file, Vector3 anchor,
      float rotation, bool levelOut, Action<GroundPlan> finish)
    {
      // Stays false when nothing is cached, so the first call always builds a new plan.
      var sameReading = false;
      if (planCache != null)
        yield return SameReadingInParts(planCache, r => sameReading = r);

      HoeCost.Tool hoe;
      try { hoe = GameHoe.Read(); }
      catch (InvalidOperationException e)
      {
        finish(new GroundPlan { Error = e.Message });
        yield break;
      }

      // Signature of the terrain cells used for levelling, hashed with seed 17 and multiplier 31,
      // so a change to any listed cell value or to the cell order normally changes it. Without
      // levelOut it stays 17.
      var sig = 17;
      if (levelOut)
        foreach (var c in Terrain.Cells)
        {
          if (Budget.Finished())
            yield return null;
          sig = sig * 31 + c.W.x.GetHashCode();
          sig = sig * 31 + c.W.z.GetHashCode();
          sig = sig * 31 + c.Base.GetHashCode();
          sig = sig * 31 + c.Type;
          sig = sig * 31 + c.WasRead.GetHashCode();
          sig = sig * 31 + c.Rock.GetHashCode();
          sig = sig * 31 + c.RockTop.GetHashCode();
        }
      // A newer write to the saved terrain file makes the cached plan stale.
      var dataWhen = file == null ? DateTime.MinValue
        : File.GetLastWriteTimeUtc(TerrainFile(file));

      // Reuse needs every input to equal its cached value, and a plan with a delayed error is
      // reused only within 5 seconds, after which it is rebuilt. The anchor is compared component
      // by component because Unity's Vector3 == is approximate and would let a small move reuse
      // the old plan.
      if (planCache != null && rampCache == RampSides
        && (planCache.Error == null
          || (planCache.DelayedError && (DateTime.UtcNow - cacheWhen).TotalSeconds < 5))
        && hoe.Equal(planCache.Hoe) && file == fileCache && dataWhen == dataCache
        && levelOut == levelCache && sig == signatureCache && anchor.x == anchorCache.x
        && anchor.y == anchorCache.y && anchor.z == anchorCache.z
        && rotation == rotationCache && sameReading)
      {
        // Protection is checked again on every reuse of a valid plan, while a cached error plan is
        // returned as it is.
        if (planCache.Error == null)
          yield return ValidateProtectionInParts(planCache);
        finish(planCache);
        yield break;
      }

      GroundPlan isReady = null;
      yield return CreateGroundPlanInParts(file, anchor, rotation, levelOut, hoe,
        r => isReady = r);
      // All cache keys are stored together with the new plan, even when that plan carries an
      // error.
      planCache = isReady;
      cacheWhen = DateTime.UtcNow;
      rampCache = RampSides;
      fileCache = file;
      dataCache = dataWhen;
      levelCache = levelOut;
      signatureCache = sig;
      anchorCache = anchor;
      rotationCache = rotation;
      finish(planCache);
    }
  }
}
