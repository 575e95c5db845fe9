using System.Diagnostics;
using UnityEngine;

namespace Architect
{
    // o tempo que cada quadro pode gastar com obra na maquina que a executa
    internal static class Orcamento
    {
        private const double Limite = 2d;

        private static readonly Stopwatch relogio = new Stopwatch();
        private static int quadro = -1;

        // o orcamento e PARA O QUADRO INTEIRO: o relogio so recomeca quando o quadro muda
        internal static bool Acabou()
        {
            if (Time.frameCount != quadro)
            {
                quadro = Time.frameCount;
                relogio.Reset();
                relogio.Start();
            }
            // The 2 ms budget is counted from the first call in each frame and is shared by every
            // caller. Work done earlier in that frame is not counted.
            return relogio.Elapsed.TotalMilliseconds > Limite;
        }
    }
}
