/*
 * Support decays linearly with distance at the horizontal rate. Par averages two weighted
 * supports, and Suficiente is an inclusive minimum check.
 */
using System;
namespace Architect {
  internal static class RegraSuporte {
    internal static float Coeficiente(float horizontal, float vertical, float distancia, float dy, bool abaixo) {
      float coef = 1f - horizontal * distancia;
      if (abaixo && dy < 0) {
        // Maps |dy| to an angle fraction: dy = -1 gives acos(0)/(π/2) ≈ 1, which is the pure
        // vertical rate, and dy near 0 gives the horizontal rate. The better of the two
        // coefficients is kept.
        double eixo = System.Math.Acos(1 - System.Math.Abs(System.Math.Max(-1f, System.Math.Min(1f, dy)))) / 1.570796;
        double eficiencia = horizontal + (vertical - horizontal) * System.Math.Max(0, System.Math.Min(1, eixo));
        coef = System.Math.Max(coef, 1 - (float)eficiencia * distancia);
      }
      return coef;
    }
    internal static float Par(float suporteA, float coefA, float suporteB, float coefB) { return (suporteA * coefA + suporteB * coefB) * 0.5f; }
    internal static bool Suficiente(float suporte, float minimo) { return suporte >= minimo; }
  }
}
