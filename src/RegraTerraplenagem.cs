/*
 * Helpers for terrain levelling. They round a coordinate to a vertex, limit a target height to 8
 * units from the natural height, and give a smooth falloff whose width is 4 times the height
 * difference, with a minimum of 3.
 */
using System;

namespace Architect
{
    internal static class RegraTerraplenagem
    {
        internal const float Limite = 8f;

        internal static int Vertice(float coordenada)
        {
            return (int)Math.Floor(coordenada + 0.5001);
        }

        internal static bool DentroDoLimite(float alvo, float natural)
        {
            return !float.IsNaN(alvo) && !float.IsInfinity(alvo) && !float.IsNaN(natural) && !float.IsInfinity(natural) && Math.Abs(alvo - natural) <= Limite;
        }

        internal static float Largura(float desnivel)
        {
            return Math.Max(3f, Math.Abs(desnivel) * 4f);
        }

        internal static float Peso(float distancia, float largura)
        {
            float t = Math.Max(0f, Math.Min(1f, distancia / largura));
            // This is a smoothstep: the weight is 1 at distance 0 and 0 at or beyond the width.
            // For example, distance 1.5 with width 3 gives t 0.5 and weight 0.5.
            return 1f - t * t * (3f - 2f * t);
        }
    }
}
