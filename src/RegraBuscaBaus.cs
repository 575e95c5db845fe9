/*
 * Lazily lists grid cells outward from (0,0), ring by ring. Ring camada is the square perimeter of
 * 8·camada cells: front edge centre-out, then the sides front to back, then the back edge. For
 * aneis = 1 it yields (0,0),(1,0),(1,1),(1,-1),(0,1),(0,-1),(-1,1),(-1,-1),(-1,0).
 */
using System;
using System.Collections.Generic;

namespace Architect {
  internal struct CelulaBuscaBaus {
    internal int Frente, Lado;
    internal CelulaBuscaBaus(int frente, int lado) { Frente = frente; Lado = lado; }
  }

  internal static class RegraBuscaBaus {
    internal static IEnumerable<CelulaBuscaBaus> Candidatos(int aneis) {
      // Because this is an iterator, the exception surfaces on the first MoveNext, not at the
      // call.
      if (aneis < 0) throw new ArgumentOutOfRangeException("aneis");
      yield return new CelulaBuscaBaus(0, 0);
      for (int camada = 1; camada <= aneis; camada++) {
        yield return new CelulaBuscaBaus(camada, 0);
        for (int lado = 1; lado <= camada; lado++) {
          yield return new CelulaBuscaBaus(camada, lado);
          yield return new CelulaBuscaBaus(camada, -lado);
        }
        for (int frente = camada - 1; frente >= -camada; frente--) {
          yield return new CelulaBuscaBaus(frente, camada);
          yield return new CelulaBuscaBaus(frente, -camada);
        }
        for (int lado = -camada + 1; lado < camada; lado++) yield return new CelulaBuscaBaus(-camada, lado);
      }
    }
  }
}
