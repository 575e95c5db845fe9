using System;

namespace Architect {
  /// Support coefficients. A dependant averages the weighted support of two
  /// suppliers.
  static class SupportRule {
    internal static float Coefficient(float horizontal, float vertical, float distance, float dy, bool below) {
      // Support falls off linearly with distance.
      float result = 1f - horizontal * distance;
      if (below && dy < 0f) {
        // Below the supplier: interpolate between the horizontal and vertical
        // coefficients by the slope angle.
        double angle = Math.Acos(1f - Math.Abs(Math.Max(-1f, Math.Min(1f, dy)))) / 1.570796;
        double coefficient = horizontal + (vertical - horizontal) * Math.Max(0.0, Math.Min(1.0, angle));
        result = Math.Max(result, 1f - (float)coefficient * distance);
      }
      return result;
    }
    internal static float Par(float supportA, float coefA, float supportB, float coefB) {
      // Example: (1 × 0.8 + 0.5 × 0.6) × 0.5 = 0.55.
      return (supportA * coefA + supportB * coefB) * 0.5f;
    }
    internal static bool Sufficient(float supportItem, float minimum) { return supportItem >= minimum; }
  }
}
