using System.Diagnostics;
using UnityEngine;

namespace Architect
{
    // Compasso da obra: limita quantas pecas aparecem ou somem por segundo, conforme
    // Plugin.VelocidadeObra.
    //    - O saldo SOBE com o tempo de jogo ate teto de 0,25s de rajada e a peca
    //      so sai com saldo >= 0;
    //    - cada quadro tem ainda um teto de tempo gasto, alem do saldo.
    internal static class RitmoObra
    {
        internal const float Padrao = 30f;

        private const double LimiteQuadro = 3d;

        internal static readonly Compasso Colocacao = new Compasso();
        internal static readonly Compasso Retirada = new Compasso();

        /// <summary>
        /// At a speed of 1, placing costs 0.4 s, about 2.5 pieces per second, and removing costs
        /// 0.25 s, 4 pieces per second.
        /// </summary>
        internal static float Colocar => 0.4f / Plugin.VelocidadeObra.Value;
        internal static float Retirar => 0.25f / Plugin.VelocidadeObra.Value;

        internal sealed class Compasso
        {
            private int quadro = -1;
            private readonly Stopwatch gasto = new Stopwatch();
            private float saldo;
            private bool pendente;

            internal bool Espera(float passo)
            {
                if (Time.frameCount != quadro)
                {
                    quadro = Time.frameCount;
                    // The burst cap is 0.25 s, so a long pause never banks more than that.
                    saldo = Mathf.Min(saldo + Time.deltaTime, 0.25f);
                    gasto.Reset();
                    gasto.Start();
                }
                else if (gasto.Elapsed.TotalMilliseconds > LimiteQuadro)
                {
                    // o tempo deste quadro ja se esgotou: espera o proximo
                    return true;
                }
                // The cost is charged only once per piece, even though Espera is polled every
                // frame while waiting. For example, a balance of 0.1 minus a cost of 0.4 gives
                // -0.3, so the piece waits about 0.3 s of game time.
                if (!pendente)
                {
                    saldo -= passo;
                    pendente = true;
                }
                if (saldo >= 0f)
                {
                    pendente = false;
                    return false;
                }
                return true;
            }
        }
    }
}
