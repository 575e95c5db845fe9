/*
 * Classifies names as floor-like by substring and gives heights for floor pieces below ground. It
 * also caps a height grid so each cell is at most half a unit above every negative height per unit
 * of distance. LigarPisos runs the iterator to the end through TrabalhoObra.Terminar. The iterator
 * yields whenever Orcamento.Acabou is true, so the work can be resumed in parts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Architect
{
    internal static class RegraChaoDaPlanta
    {
        internal static bool Piso(string nome)
        {
            return nome.Contains("floor")
                || nome.Contains("foundation")
                || nome.Contains("stair")
                || nome.Contains("stepladder");
        }

        internal static float Cota(string nome, float fundo)
        {
            return Cota(nome, fundo, fundo + 0.1f, 1f);
        }

        internal static float Cota(string nome, float fundo, float topo, float vertical)
        {
            // The negated comparisons also reject NaN. Example: the short overload sets topo to
            // fundo + 0.1, so fundo -0.2 returns -0.2 and fundo -0.1 returns 0.
            if (!Piso(nome) || !(vertical > 0.95f) || !(topo < -0.05f)) return 0f;
            return Math.Min(0f, fundo);
        }

        // Altura arredondada a meio metro, distribuida ao longo do comprimento.
        internal static float Degrau(float fundo, float altura, float distancia, float comprimento)
        {
            // Example: height 1.3 rounds to 1.5; comprimento is floored at 0.5 to avoid dividing
            // by zero.
            float subida = (float)Math.Round(altura * 2f) / 2f;
            float progresso = Math.Max(0f, Math.Min(1f, distancia / Math.Max(0.5f, comprimento)));
            return Math.Min(0f, fundo + progresso * subida);
        }

        internal static void LigarPisos(Dictionary<Vector2Int, float> cotas)
        {
            IEnumerator partes = LigarPisosEmPartes(cotas);
            TrabalhoObra.Terminar(partes);
        }

        // Cada cota fica no maximo meia unidade acima de cada cota negativa por
        // unidade de distancia.
        internal static IEnumerator LigarPisosEmPartes(Dictionary<Vector2Int, float> cotas)
        {
            List<KeyValuePair<Vector2Int, float>> baixos = new List<KeyValuePair<Vector2Int, float>>();
            foreach (KeyValuePair<Vector2Int, float> kv in cotas)
            {
                if (Orcamento.Acabou()) yield return null;
                if (kv.Value < 0f) baixos.Add(kv);
            }
            // Ascending order lets the inner loop stop at the first negative height not below h.
            // The pairs are copies, so caps use the heights from before this pass.
            baixos.Sort((x, y) => x.Value.CompareTo(y.Value));
            foreach (Vector2Int k in new List<Vector2Int>(cotas.Keys))
            {
                if (Orcamento.Acabou()) yield return null;
                float h = cotas[k];
                foreach (KeyValuePair<Vector2Int, float> baixo in baixos)
                {
                    if (Orcamento.Acabou()) yield return null;
                    if (baixo.Value >= h) break;
                    float dx = k.x - baixo.Key.x;
                    float dz = k.y - baixo.Key.y;
                    // Example: a height of -2 at distance 2 caps the cell at -1.
                    h = Math.Min(h, baixo.Value + 0.5f * (float)Math.Sqrt(dx * dx + dz * dz));
                }
                cotas[k] = h;
            }
        }
    }
}
