/*
 * Yields origem, then alternating 0.05 steps below and above it out to ±1.0, for 41 values. NaN or
 * infinite input yields nothing.
 */
using System.Collections.Generic;

namespace Architect {
  internal static class RegraEncaixe {
    internal static IEnumerable<float> Alturas(float origem) {
      if (!float.IsNaN(origem) && !float.IsInfinity(origem)) {
        yield return origem;
        for (int passo = 1; passo <= 20; passo++) {
          yield return origem - passo * 0.05f;
          yield return origem + passo * 0.05f;
        }
      }
    }
  }
}
