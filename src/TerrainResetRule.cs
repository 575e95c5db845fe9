/*
 * Validates a ground reset's center and radius and checks that every 8 m grid cell touched by a
 * widened circle passes a caller's test, which serves both the spawn-island and the loaded-area
 * checks.
 */
using System;

namespace Architect {
  static class TerrainResetRule {
    internal const float MinRadius = 1f, MaxRadius = 30f;
    internal const float MaxDistance = 60f, Step = 8f;
    internal const float MaxLegacyRange = 128f;
    internal const string Request = "Architect_ValidarResetTerreno_v1";
    internal const string Response = "Architect_ResetTerrenoValidado_v1";
    internal static bool IsFinite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    /// <summary>
    /// The circle plus a 1 m margin must stay within ±11000 on each axis: x 10980 with radius 20
    /// gives 11001 and fails.
    /// </summary>
    internal static bool Valid(float x, float z, float radius) {
      return IsFinite(x) && IsFinite(z) && IsFinite(radius)
        && radius >= MinRadius && radius <= MaxRadius && Math.Abs(x) + radius + 1f <= 11000f && Math.Abs(z) + radius + 1f <= 11000f;
    }
    internal static bool Inside(float x, float z, float cx, float cz, float radius) {
      double a = (double)x - cx, b = (double)z - cz; return a * a + b * b <= (double)radius * radius;
    }
    /// <summary>
    /// True only when the whole modifier disc, its distance plus its reach, fits inside the circle.
    /// </summary>
    internal static bool ContainsModifier(float x, float z, float reach, float cx, float cz, float radius) {
      return IsFinite(reach) && reach >= 0f && Math.Sqrt(((double)x - cx) * (x - cx) + ((double)z - cz) * (z - cz)) + reach <= radius;
    }
    internal static bool OnIsland(float cx, float cz, float radius, float originX, float originZ, Func<int, int, bool> accepts) {
      if (!Valid(cx, cz, radius) || !IsFinite(originX) || !IsFinite(originZ) || Math.Abs(originX) > 11000f || Math.Abs(originZ) > 11000f || accepts == null) return false;
      return Cover(cx, cz, radius + 1f, originX, originZ, accepts);
    }
    /// <summary>
    /// The loaded check uses a grid at the world origin and widens the radius by legacyReach (0 to
    /// 128) plus 1 m.
    /// </summary>
    internal static bool LoadedCoverage(float cx, float cz, float radius, float legacyReach, Func<int, int, bool> ready) {
      if (!Valid(cx, cz, radius) || !IsFinite(legacyReach) || legacyReach < 0f || legacyReach > MaxLegacyRange || ready == null) return false;
      return Cover(cx, cz, radius + legacyReach + 1f, 0f, 0f, ready);
    }
    private static bool Cover(float cx, float cz, double r, float originX, float originZ, Func<int, int, bool> accepts) {
      // The index bounds add half a cell on each side: cx 0, r 4 and origin 0 give cells -1 to 1.
      int o = (int)Math.Floor(((cx - r - originX) / Step) - 0.5), e = (int)Math.Ceiling(((cx + r - originX) / Step) + 0.5);
      int n = (int)Math.Floor(((cz - r - originZ) / Step) - 0.5), s = (int)Math.Ceiling(((cz + r - originZ) / Step) + 0.5);
      for (int x = o; x <= e; x++) for (int z = n; z <= s; z++) {
        // dx and dz measure from the center to the nearest point of the 8 m cell centred on
        // originX + x·8; cell x 1, z 0 with center 0 and r 4 gives 4² ≤ 16, so that cell is
        // touched.
        double dx = Math.Max(0d, Math.Abs(originX + x * Step - cx) - Step * 0.5), dz = Math.Max(0d, Math.Abs(originZ + z * Step - cz) - Step * 0.5);
        // Every cell the circle touches must be accepted.
        if (dx * dx + dz * dz <= r * r && !accepts(x, z)) return false;
      }
      return true;
    }
    internal static bool Solo(bool inMesh, float natural, float water, Func<int, bool> near) {
      return IsFinite(natural) && IsFinite(water)
        && ArchitectServer.BenchGroundRule.Accepted(inMesh, natural, water, water + 1f, near);
    }
  }
}
