using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Architect
{
  internal static partial class BuildUpgrade
  {
    internal static bool Busy;
    static bool executing, silent;
    static int doneItems, total;
    static PlanData current, lastBudget;
    static Record record;
    static string daily;
    static Vector3? pending;
    static bool cancel;
    static Piece benchOperation;
    static int operationVersion;
    static TerrainUp terrainUp;
    static string terrainUpWorld;
    static bool recovering;
    static float nextRecovery, nextRenewal;
    static bool verifying;
    static ChestPlan planChests;
    // Converts a local piece into a comparable point for differential classification.
    static List<DifferentialUpgradeRule.Point> Points(IEnumerable<Piece> pieces)
    {
      return pieces.Select(p => Point(Utils.GetPrefabName(p.gameObject), p.transform.position, p.transform.rotation)).ToList();
    }
    // Converts a stored piece into a comparable point for differential classification.
    static List<DifferentialUpgradeRule.Point> Points(IEnumerable<BlueprintPart> pieces, Vector3 anchor, float rotation)
    {
      var q = Quaternion.Euler(0f, rotation, 0f);
      // Blueprint parts turn only about the vertical axis before they are compared.
      return pieces.Select(pc => Point(pc.Name, anchor + q * pc.Local, q * pc.LocationRot)).ToList();
    }
    // Indicates whether an alternative belongs to a different rotation of the area.
    static bool SameSquare(BlueprintData a, BlueprintData b)
    {
      if (ReferenceEquals(a, b)) return true;
      var result = DifferentialUpgradeRule.Compare(
        Points(a.Pieces, Vector3.zero, 0f), Points(b.Pieces, Vector3.zero, 0f));
      // Both sides are compared at the origin with no rotation, so five or more matching pieces
      // mean the same layout.
      return result.Keep.Count >= 5;
    }
    // Indicates whether a piece only provides a resource and does not sustain the structure.
    static bool IsResource(Piece p)
    {
      return p.GetComponentInChildren<Container>() != null || MaterialPiles.Recipe(p) != null;
    }
    // Decides whether a current piece should remain even if it is not part of the selected blueprint.
    static bool CanStay(Piece p)
    {
      var name = Utils.GetPrefabName(p.gameObject);
      return IsResource(p) || !DifferentialUpgradeRule.Structural(p.m_category.ToString(), name);
    }
    // Only includes player structures that can be changed. Ships and carts may carry their base floor.
    static bool EntersArea(Piece p)
    {
      // Pieces under a Rigidbody move with it, so they stay out of the area.
      if (p == null || !p.IsPlacedByPlayer() || !p.m_canBeRemoved ||
          !Owner.BlueprintPart(p) || BuildBench.Eh(p) ||
          p.GetComponentInParent<Rigidbody>() != null ||
          p.GetComponent<Ship>() != null || p.GetComponent<Vagon>() != null ||
          Uid(p) == "") return false;
      return Owner.Access(p.transform.position, 0f, false, false);
    }
    // Collects the buildings in a region using the same piece identifiers used in the blueprint.
    internal static List<Piece> AreaPieces(SelectionShape shape)
    {
      var found = new List<Piece>();
      // An unlimited radius collects every loaded piece, and the filters below narrow them.
      Piece.GetAllPiecesInRadius(new Vector3(shape.x, 0f, shape.z), float.MaxValue, found);
      // When the shape comes from a blueprint, the exact identifiers decide
      // what belongs to the project. Geometry alone would also capture nearby
      // structures outside the polygon.
      if (shape.build != null && shape.build.Count > 0)
      {
        var uids = new HashSet<string>(shape.build);
        return found.Where(p =>
        {
          if (p == null || !EntersArea(p)) return false;
          var n = p.GetComponent<ZNetView>();
          return n != null && n.IsValid() && uids.Contains(n.GetZDO().m_uid.ToString());
        }).ToList();
      }
      return found.Where(p => p != null && shape.Contains(p.transform.position.x, p.transform.position.z) && EntersArea(p)).ToList();
    }
    // Collects buildings that border the destination to evaluate supports in both directions.
    static List<Piece> NeighborPieces(BlueprintData destination, IEnumerable<Piece> origin)
    {
      // When checking the destination side, the pieces evaluated are only those
      // that would remain from the origin. The current selection could contain
      // isolated resource piles sitting on the ground outside the blueprint.
      var inside = new HashSet<Piece>(origin);
      // Pieces[0] requires a destination with at least one piece.
      var area = destination.Pieces[0].World;
      foreach (var pc in destination.Pieces) area.Encapsulate(pc.World);
      area.Expand(1f);
      var found = new List<Piece>();
      // Adding 1 to the half-diagonal keeps the corners of the expanded box inside the search
      // sphere.
      Piece.GetAllPiecesInRadius(area.center, area.extents.magnitude + 1f, found);
      return found.Where(p => p != null && !inside.Contains(p) && area.Contains(p.transform.position) && EntersArea(p)).ToList();
    }
    static Bounds BoxOf(Piece p)
    {
      return BlueprintData.Transform(BlueprintData.LocalBox(p.gameObject), p.transform.position, p.transform.rotation);
    }
    // Determines whether an upper level remains sustained by the lower level being analyzed.
    static bool SupportsFromBelow(Bounds a, Bounds b)
    {
      // The top of b must lie between 0.35 below and 0.3 above the bottom of a, and the two must
      // overlap horizontally within 0.05. With the bottom of a at 10, a top at 9.7 counts and a
      // top at 9.6 does not.
      return b.max.y <= a.min.y + 0.3f && b.max.y >= a.min.y - 0.35f &&
        b.max.x >= a.min.x - 0.05f && b.min.x <= a.max.x + 0.05f &&
        b.max.z >= a.min.z - 0.05f && b.min.z <= a.max.z + 0.05f;
    }
    // Checks whether a point is on a floor removing only its resources.
    static bool OnFloor(Vector3 q, List<Bounds> floors)
    {
      foreach (var f in floors)
      {
        // The footprint gets 0.1 of slack, and the height runs from 0.6 below the floor to 3 above
        // its top, so items standing on the floor still count.
        if (q.x >= f.min.x - 0.1f && q.x <= f.max.x + 0.1f &&
            q.z >= f.min.z - 0.1f && q.z <= f.max.z + 0.1f &&
            q.y >= f.min.y - 0.6f && q.y <= f.max.y + 3f) return true;
      }
      return false;
    }
    // Decides whether the current piece can keep neighboring structures supported.
    static bool Sustains(Piece p)
    {
      if (p == null || p.GetComponentInChildren<Container>() != null) return false;
      var w = p.GetComponent<WearNTear>();
      return w == null || w.m_supports;
    }
    // Evaluates remaining pieces while the areas of both blueprints are loaded, preserving chains that hang between them.
    static IEnumerator EvaluateExtras(List<Piece> addedExtras, HashSet<Piece> takeOut, List<BlueprintPart> add, List<Piece> all)
    {
      // ToDictionary throws on a repeated piece, so all must hold distinct pieces and must include
      // every piece in addedExtras, since the loop below reads box[p].
      var box = all.ToDictionary(p => p, BoxOf);
      var pendingItems = new List<Piece>();
      int done = 0;
      // A case-sensitive name match decides which added parts are floors.
      var newFloors = add.Where(pc => pc.Name.Contains("floor")).Select(pc => pc.World).ToList();
      foreach (var p in addedExtras)
      {
        bool overlaps = Build.InterferesWith(p, add);
        bool crate = p.GetComponentInChildren<Container>() != null;
        // A crate that does not rest on a new floor is discarded, but remains
        // eligible as a support so that materials and pieces below it are not
        // mistaken for isolated.
        if (overlaps || crate && !OnFloor(p.transform.position, newFloors)) takeOut.Add(p);
        else pendingItems.Add(p);
        // Every 8 pieces the loop yields, which spreads the work over several frames.
        if (++done % 8 == 0) yield return null;
      }
      // This repeats until nothing changes, because taking one piece out can leave the pieces that
      // rested on it unsupported. The copy made by ToList lets the loop remove items from
      // pendingItems while it iterates.
      bool hasChanged = true;
      while (hasChanged)
      {
        hasChanged = false;
        foreach (var p in pendingItems.ToList())
        {
          var c = box[p];
          // Resources count only pieces directly beneath them as support. Other pieces count any
          // piece they touch.
          bool fromBelow = IsResource(p);
          // Expand grows the size, so each face moves out by 0.12.
          var slack = c; slack.Expand(0.24f);
          int supports = 0, goingOut = 0;
          foreach (var o in box)
          {
            if (o.Key == p || !Sustains(o.Key)) continue;
            bool touches = fromBelow ? SupportsFromBelow(c, o.Value) : slack.Intersects(o.Value);
            if (!touches) continue;
            supports++;
            if (takeOut.Contains(o.Key)) goingOut++;
          }
          // Items on existing structures may also be supported by pieces
          // that will be added. Otherwise, the tool hides materials that
          // are perfectly usable in the blueprint.
          if (!fromBelow) foreach (var o in add) if (slack.Intersects(o.World)) { supports++; break; }
          // A bottom less than 0.3 above the ground counts as grounded, and so does a bottom
          // buried below it.
          bool onTheGround = c.min.y - ZoneSystem.instance.GetGroundHeight(p.transform.position) < 0.3f;
          if (DifferentialUpgradeRule.LosesSupport(onTheGround, supports, goingOut)) { takeOut.Add(p); pendingItems.Remove(p); hasChanged = true; }
          if (++done % 8 == 0) yield return null;
        }
      }
    }
    internal static bool Holding(WearNTear w)
    {
      if (HoldingTerrain(w)) return true;
      if (pending.HasValue)
      {
        var d = w.transform.position - pending.Value;
        d.y = 0f;
        // Squared distances avoid a square root. Every piece within 90 horizontally of the pending
        // point is held.
        if (d.sqrMagnitude < 90f * 90f) return true;
      }
      return executing && current != null && current.Holds.Contains(w.transform.position);
    }
    // Stops any plan or transfer still pending at the selected bench.
    internal static void CancelFromBench(Piece workbench)
    {
      // A null bench cancels whatever is running. Otherwise only the bench of the transfer or of
      // the current plan cancels.
      if (workbench != null && benchOperation != workbench &&
          (current == null || current.Workbench != workbench)) return;
      cancel = true;
      // While executing, only the flag is set. Releasing happens here just when nothing is
      // running.
      if (!executing) Release();
    }
    static string Uid(Piece p)
    {
      var n = p != null ? p.GetComponent<ZNetView>() : null;
      // An empty uid marks a piece with no valid network view. EntersArea and ValidatePiece reject
      // it.
      return n != null && n.IsValid() ? n.GetZDO().m_uid.ToString() : "";
    }
    /// <summary>
    /// Hashing the world uid with the player id keeps one record per world and player.
    /// </summary>
    static string Key() { return Plugin.Hash(ZNet.World.m_uid + "|" + Player.m_localPlayer.GetPlayerID()); }
    static void Save()
    {
      Directory.CreateDirectory(BlueprintData.StateFolder);
      FileActionsRule.Save(daily, UpgradeRecordJson.Save(record), null);
    }
    static DifferentialUpgradeRule.Point Point(string name, Vector3 p, Quaternion q)
    {
      return new DifferentialUpgradeRule.Point
      {Name = name, X = p.x, Y = p.y, Z = p.z, Qx = q.x, Qy = q.y, Qz = q.z, Qw = q.w};
    }
    static bool Intact(Saved s, Piece p)
    {
      return p != null && Uid(p) == s.uid && Utils.GetPrefabName(p.gameObject) == s.name &&
        (p.transform.position - s.pos).sqrMagnitude < .0016f && Quaternion.Angle(p.transform.rotation, s.rot) < .3f;
    }
    // Checks whether a pre-existing piece was already in the intended position before this job altered it.
    static bool InPlace(Piece p, string name, Vector3 pos)
    {
      return p != null && Utils.GetPrefabName(p.gameObject) == name &&
        (p.transform.position - pos).sqrMagnitude < .0016f;
    }
    static Saved Persist(Piece p)
    {
      var n = p.GetComponent<ZNetView>(); var z = new ZPackage(); n.GetZDO().Serialize(z);
      var ex = new List<Piece>(); Piece.GetAllPiecesInRadius(p.transform.position, .1f, ex);
      string name = Utils.GetPrefabName(p.gameObject);
      // A local position and an uid are not necessarily unique: two objects
      // begin at the same point before the server has finished its fall.
      return new Saved {uid = Uid(p), name = name, pos = p.transform.position, rot = p.transform.rotation, samePlace = ex.Count(x => InPlace(x, name, p.transform.position)), data = Convert.ToBase64String(z.GetArray())};
    }
    static void ValidatePiece(Piece p)
    {
      if (p == null || !p.m_canBeRemoved || !p.IsPlacedByPlayer() ||
          !Owner.Remove(p) || Uid(p) == "" ||
          BuildBench.Eh(p) || !Owner.Access(p.transform.position, 0f, false, false))
        throw new InvalidOperationException(
          "The selection changed or contains pieces without permission.");
    }
    // Avoids altering a container that may contain unsaved data.
    static string Content(Piece p)
    {
      var c = p.GetComponentInChildren<Container>();
      if (c != null && (c.IsInUse() || c.GetInventory() == null))
        return "Close the container before continuing, or keep it in the blueprint.";
      var st = p.GetComponent<ItemStand>();
      // Either an item stand with an attachment or an armor stand holding items blocks the change.
      if (st != null && st.HaveAttachment() ||
          p.GetComponent<ArmorStand>() != null &&
          p.GetComponent<ArmorStand>().GetNrOfAttachedItems() > 0)
        return "Remove the stands from the pieces to be replaced to keep their items.";
      return null;
    }
    // Difference adjustment: the floor the blueprint rises from weighs more than the ground it rests on, because it is the structure that matters.
    static float FloorHeight(List<Piece> origin, Vector3 point)
    {
      float floor = float.MaxValue;
      foreach (var p in origin)
        if (p != null && Utils.GetPrefabName(p.gameObject).Contains("floor"))
          floor = Mathf.Min(floor, p.transform.position.y);
      // The lowest floor piece of the origin wins. Without any, the ground height is used, then
      // the point's own height.
      if (floor < float.MaxValue) return floor;
      return ZoneSystem.instance != null &&
        ZoneSystem.instance.GetGroundHeight(point, out float ground) ? ground : point.y;
    }
    internal static bool Executing { get { return executing; } }

    static string TerrainFileUp() { return Path.Combine(BlueprintData.StateFolder, "upgrade-terreno-" + Net.WorldId() + ".txt"); }

    // reads the terrain file kept alive through a pending order.
    static TerrainUp ReadTerrainUp()
    {
      string world = Net.WorldId();
      // The result is cached per world, including a null one, so the file is read once per world.
      if (terrainUpWorld == world) return terrainUp;
      terrainUpWorld = world; terrainUp = null;
      try
      {
        string file = TerrainFileUp();
        if (File.Exists(file))
        {
          var t = File.ReadAllLines(file);
          var inv = CultureInfo.InvariantCulture;
          // Layout is file, key, then anchor x|y|z|rotation, then center x|z|radius. With fewer
          // lines, or on a parse error, terrainUp stays null.
          if (t.Length >= 4)
          {
            var a = t[2].Split('|'); var c = t[3].Split('|');
            terrainUp = new TerrainUp { file = t[0], key = t[1],
              anchor = new Vector3(float.Parse(a[0], inv), float.Parse(a[1], inv), float.Parse(a[2], inv)),
              rotation = float.Parse(a[3], inv),
              center = new Vector3(float.Parse(c[0], inv), 0f, float.Parse(c[1], inv)),
              radius = float.Parse(c[2], inv) };
          }
        }
      }
      catch (Exception e) { Plugin.Log.LogWarning("Upgrade ground: " + e.Message); }
      return terrainUp;
    }
    // registers an imported terrain in the upgrade's file. The search radius comes from the blueprint of the order pursued.
    internal static void PreparedTerrain(string file, Vector3 a, float yaw, string key)
    {
      var plan = lastBudget;
      var shape = plan != null ? plan.Shape : null;
      var t = new TerrainUp {
        file = file, key = key, anchor = a, rotation = yaw,
        center = shape != null ? new Vector3(shape.x, 0f, shape.z) : a,
        radius = shape != null ? shape.Reach + 3f : 25f };
      var inv = CultureInfo.InvariantCulture;
      try
      {
        Directory.CreateDirectory(BlueprintData.StateFolder);
        // Round-trip "R" with the invariant culture lets ReadTerrainUp parse the exact same floats
        // in any locale.
        File.WriteAllLines(TerrainFileUp(), new[] { t.file, t.key,
          t.anchor.x.ToString("R", inv) + "|" + t.anchor.y.ToString("R", inv) + "|" + t.anchor.z.ToString("R", inv) + "|" + t.rotation.ToString("R", inv),
          t.center.x.ToString("R", inv) + "|" + t.center.z.ToString("R", inv) + "|" + t.radius.ToString("R", inv) });
      }
      catch (Exception e) { Plugin.Log.LogWarning("Upgrade ground: " + e.Message); }
      // The cache is updated even when writing the file failed.
      terrainUp = t; terrainUpWorld = Net.WorldId();
      PiecesOnTerrain.Ignore = null;
    }
  }
}
