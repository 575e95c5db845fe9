using System;

namespace Architect {
  /// Pure geometry of terrain modification.
  static class EarthworkRule {
    internal const float Limit = 8f;
    /// <summary>
    /// Rounds to the nearest vertex. Halves, and values a hair below them, round up.
    /// </summary>
    internal static int Vertex(float coordinate) { return (int)Math.Floor(coordinate + 0.5001); }
    internal static bool WithinLimit(float target, float natural) {
      return !float.IsNaN(target) && !float.IsInfinity(target) && !float.IsNaN(natural) && !float.IsInfinity(natural)
        && Math.Abs(target - natural) <= Limit;
    }
    /// Field of influence of a terraformation: four times the height difference, at least three.
    internal static float Width(float heightDiff) { return Math.Max(3f, Math.Abs(heightDiff) * 4f); }
    internal static float Weight(float distance, float width) {
      // Inverse smoothstep: 1 at the centre and 0 at width and beyond. Distance 1.5 with width 3
      // gives 0.5.
      float t = Math.Max(0f, Math.Min(1f, distance / width)); return 1f - t * t * (3f - 2f * t);
    }
  }
}
