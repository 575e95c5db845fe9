/*
 * Utilizar takes min(falta, pilha) from one stack and returns the leftover. Quantidade counts
 * whole stacks after a reserve: 250, 100 and 30 give 2. Invalid arguments throw.
 */
using System;
namespace Architect {
  internal static class RegraPilhas {
    internal static int Utilizar(int falta, int pilha, out int sobra) { if (falta < 0 || pilha <= 0) throw new ArgumentOutOfRangeException(); int usado = System.Math.Min(falta, pilha); sobra = pilha - usado; return usado; }
    internal static int Quantidade(int material, int tamanho, int reservar) { if (material < 0 || tamanho <= 0 || reservar < 0) throw new ArgumentOutOfRangeException(); return System.Math.Max(0, material - reservar) / tamanho; }
  }
}
