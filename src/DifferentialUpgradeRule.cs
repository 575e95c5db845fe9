using System;
using System.Collections.Generic;

namespace Architect {
  /// Reconciles, piece by piece, an existing structure with the blueprint. The
  /// same matching decides what to keep, what to take away and what to add.
  static class DifferentialUpgradeRule {
    /// Angular slack, in degrees, for two rotations to count as the same.
    internal const double DegreesOfSlack = 0.75;
    /// A house is swapped for the blueprint's only when fewer than this share
    /// of the pieces match.
    internal const double HouseMatches = 0.8;
    /// <summary>
    /// Piece name, position and rotation as a quaternion.
    /// </summary>
    internal sealed class Point {
      internal string Name;
      internal double X, Y, Z;
      internal double Qx, Qy, Qz, Qw;
    }
    /// <summary>
    /// Keep and TakeOut index the old list, and Add indexes the new list.
    /// </summary>
    internal sealed class Result {
      internal readonly List<int> Keep = new List<int>();
      internal readonly List<int> TakeOut = new List<int>();
      internal readonly List<int> Add = new List<int>();
    }
    struct Cell : IEquatable<Cell> { internal int X, Y, Z; public bool Equals(Cell c) { return X == c.X && Y == c.Y && Z == c.Z; } public override bool Equals(object o) { return o is Cell && Equals((Cell)o); } public override int GetHashCode() { return (X * 73856093) ^ (Y * 19349663) ^ (Z * 83492791); } }
    /// <summary>
    /// With 10 cm cells and a 4 cm tolerance, any match lies in the same cell or a neighbouring
    /// one. That is why Compare searches 3×3×3 cells.
    /// </summary>
    static Cell Key(Point p) { return new Cell { X = (int)Math.Floor(p.X / 0.1), Y = (int)Math.Floor(p.Y / 0.1), Z = (int)Math.Floor(p.Z / 0.1) }; }
    static bool SameAs(Point a, Point b) {
      // 4 cm position tolerance.
      double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
      // 0.0016 is 0.04 squared.
      if (dx * dx + dy * dy + dz * dz > 0.0016) return false;
      double pa = a.Qx * a.Qx + a.Qy * a.Qy + a.Qz * a.Qz + a.Qw * a.Qw, pb = b.Qx * b.Qx + b.Qy * b.Qy + b.Qz * b.Qz + b.Qw * b.Qw;
      // Non-unit quaternions never match, including all-zero ones.
      if (pa < 0.99 || pa > 1.01 || pb < 0.99 || pb > 1.01) return false;
      // Unit quaternions: q and -q are the same rotation.
      double a2 = Math.Abs(a.Qx * b.Qx + a.Qy * b.Qy + a.Qz * b.Qz + a.Qw * b.Qw) / Math.Sqrt(pa * pb);
      // The angle between two rotations is 2·acos(|dot|), so the slack is halved before the
      // cosine.
      return a2 >= Math.Cos(DegreesOfSlack / 2.0 / 180.0 * Math.PI);
    }
    internal static Result Compare(IList<Point> oldItems, IList<Point> newOnes) {
      var hash = new Dictionary<string, Dictionary<Cell, List<int>>>();
      for (int i = 0; i < oldItems.Count; i++) { var p = oldItems[i]; Dictionary<Cell, List<int>> byName; if (!hash.TryGetValue(p.Name, out byName)) hash[p.Name] = byName = new Dictionary<Cell, List<int>>();
        Cell k = Key(p); List<int> list; if (!byName.TryGetValue(k, out list)) byName[k] = list = new List<int>(); list.Add(i); }
      var r = new Result(); var used = new bool[oldItems.Count];
      for (int i = 0; i < newOnes.Count; i++) {
        Point p = newOnes[i]; Dictionary<Cell, List<int>> byName; int found = -1;
        if (hash.TryGetValue(p.Name, out byName)) { Cell o = Key(p);
          for (int dx = -1; dx <= 1 && found < 0; dx++) for (int dy = -1; dy <= 1 && found < 0; dy++) for (int dz = -1; dz <= 1 && found < 0; dz++) {
            List<int> l; if (!byName.TryGetValue(new Cell { X = o.X + dx, Y = o.Y + dy, Z = o.Z + dz }, out l)) continue;
            // Matching is greedy, taking the first unused old piece in search order. Each old
            // piece is matched at most once.
            foreach (int j in l) if (!used[j] && SameAs(oldItems[j], p)) { found = j; break; } } }
        if (found < 0) r.Add.Add(i); else { used[found] = true; r.Keep.Add(found); }
      }
      for (int j = 0; j < oldItems.Count; j++) if (!used[j]) r.TakeOut.Add(j);
      return r;
    }
    /// Pieces in the area that both the new blueprint and the original would take out.
    internal static List<int> Extras(Result toNew, Result toOriginal, int inArea) {
      var result = new List<int>();
      if (toOriginal == null) return result;
      var original = new HashSet<int>(toOriginal.TakeOut);
      // Indices at or above inArea are never returned.
      foreach (var j in toNew.TakeOut) if (j < inArea && original.Contains(j)) result.Add(j);
      return result;
    }
    /// A single blueprint swaps the building only when too few parts already fit:
    /// this separates extending or repairing what exists from replacing it.
    internal static bool DifferentHouse(int equal, int inArea, int inBlueprint) {
      // Example: 50 in the area and 40 in the blueprint give a threshold of 32, so 31 matches
      // means a different house.
      return equal < HouseMatches * Math.Min(inArea, inBlueprint);
    }
    /// A stray degree of rotation, not a deliberate one (snap angles move in 22.5 degree steps).
    internal static float ExactRotation(float rotation) {
      double snapped = Math.Round(rotation / 22.5) * 22.5;
      // 45.8 becomes 45, and 359.5 becomes 0 through the modulo. Angles more than 1° off a snap
      // are returned unchanged.
      return Math.Abs(snapped - rotation) <= 1.0 ? (float)(snapped % 360.0) : rotation;
    }
    /// Pieces treated as structural: workbench and stonecutter categories,
    /// fences and stake walls, and DeepNorth pieces other than piece_ and rug_ ones.
    internal static bool Structural(string category, string name) {
      if (category == "BuildingWorkbench" || category == "BuildingStonecutter") return true;
      return name.Contains("fence") || name.Contains("stake_wall") || name.Contains("stakewall") ||
        (category == "DeepNorth" && !name.StartsWith("piece_") && !name.StartsWith("rug_"));
    }
    /// A dependant off the ground loses support when all of its supports are removed.
    internal static bool LosesSupport(bool onTheGround, int supports, int removedSupports) {
      // A dependant with no recorded supports never loses support here.
      return !onTheGround && supports > 0 && removedSupports >= supports;
    }
    internal static Dictionary<string, int> Difference(IDictionary<string, int> cost, IDictionary<string, int> creditTotal) {
      var result = new Dictionary<string, int>();
      foreach (var kv in cost) { int credit; creditTotal.TryGetValue(kv.Key, out credit);
        // Computed in long so the subtraction cannot overflow. Negative inputs throw. Only amounts
        // still owed are kept: cost 10 with credit 4 gives 6, and credit 12 omits the entry.
        long value = (long)kv.Value - credit;
        if (value > int.MaxValue || kv.Value < 0 || credit < 0) throw new InvalidOperationException("Invalid materials balance");
        if (value > 0) result[kv.Key] = (int)value; }
      return result;
    }
  }
}
