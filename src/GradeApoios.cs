/*
 * Spatial index of Bounds boxes over 8 m cells on the XZ plane. Add registers a box in every cell
 * its footprint touches, once the footprint is widened by folga. Perto scans only the cells under
 * the query box and filters by squared gap distance, and Encosta just asks whether any box
 * matches. Query cells are not widened, so results are complete only while the searched distance,
 * √d2, stays within folgaMax.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Architect
{
    /// <summary>
    /// Índice por células de 8 m de caixas: consulta só as células que a caixa
    /// procurada toca, em vez de comparar com todas as caixas.
    /// </summary>
    internal sealed class GradeApoios
    {
        private const float Lado = 8f;
        private readonly float folga;
        /// <summary>
        /// Counts every box added, including equal ones added twice.
        /// </summary>
        internal int Total;
        private readonly Dictionary<Vector2Int, List<Bounds>> celulas = new Dictionary<Vector2Int, List<Bounds>>();

        internal GradeApoios(IEnumerable<Bounds> caixas, float folgaMax)
        {
            folga = folgaMax;
            foreach (var b in caixas) Add(b);
        }

        /// <summary>
        /// Floors, so negative coordinates land in negative cells: -0.5 → -1, 7.9 → 0, 8 → 1.
        /// </summary>
        private static int C(float v) { return Mathf.FloorToInt(v / Lado); }

        internal void Add(Bounds b)
        {
            Total++;
            for (int x = C(b.min.x - folga); x <= C(b.max.x + folga); x++)
                for (int z = C(b.min.z - folga); z <= C(b.max.z + folga); z++)
                {
                    var k = new Vector2Int(x, z);
                    List<Bounds> l;
                    if (!celulas.TryGetValue(k, out l)) celulas[k] = l = new List<Bounds>();
                    l.Add(b);
                }
        }

        internal bool Encosta(Bounds y, float d2)
        {
            // Stops at the first match, so the lazy search in Perto ends early.
            foreach (var _ in Perto(y, d2)) return true;
            return false;
        }

        /// <summary>Caixas cuja distância ao quadrado até <paramref name="y"/> não passa
        /// de <paramref name="d2"/>, sem repetição.</summary>
        internal IEnumerable<Bounds> Perto(Bounds y, float d2)
        {
            // A box can sit in several cells, so this set stops it being returned twice. Bounds
            // compares by value, so two equal boxes are yielded once.
            var vistas = new HashSet<Bounds>();
            for (int x = C(y.min.x); x <= C(y.max.x); x++)
                for (int z = C(y.min.z); z <= C(y.max.z); z++)
                {
                    List<Bounds> l;
                    if (!celulas.TryGetValue(new Vector2Int(x, z), out l)) continue;
                    foreach (var b in l)
                    {
                        // The gap on each axis is zero when the boxes overlap. With b.min.x = 10
                        // and y.max.x = 7, dx = 3.
                        float dx = Mathf.Max(0f, Mathf.Max(b.min.x - y.max.x, y.min.x - b.max.x));
                        float dy = Mathf.Max(0f, Mathf.Max(b.min.y - y.max.y, y.min.y - b.max.y));
                        float dz = Mathf.Max(0f, Mathf.Max(b.min.z - y.max.z, y.min.z - b.max.z));
                        // Height enters the distance even though the cells only split X and Z.
                        if (dx * dx + dy * dy + dz * dz <= d2 && vistas.Add(b)) yield return b;
                    }
                }
        }
    }
}
