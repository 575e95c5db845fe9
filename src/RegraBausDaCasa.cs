/*
 * Tests whether a point sits over a rectangle whose top is near its height, and declares BauConta,
 * the slot count and per-name amounts that RegraBausPagam adds up.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Architect
{
    internal static class RegraBausDaCasa
    {
        internal const float DistanciaFogo = 3f;
        internal const float MesmoAndar = 1.2f;

        internal static bool Apoiado(float x, float y, float z, float x0, float x1, float z0, float z1, float topo)
        {
            // Margins of 0.3 on every side; the top may be at most 0.3 above y and MesmoAndar
            // below it.
            return x >= x0 - 0.3f && x <= x1 + 0.3f && z >= z0 - 0.3f && z <= z1 + 0.3f
                && topo <= y + 0.3f && topo >= y - MesmoAndar;
        }
    }

    internal sealed class BauConta
    {
        internal int Espacos;
        internal Dictionary<string, int> Receita = new Dictionary<string, int>();
    }
}
