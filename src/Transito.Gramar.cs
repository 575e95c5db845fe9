/*
 * Walks the grid around a road's points and resets the terrain paint of each cell nearby to its
 * natural state, spread across frames. PontosRentes supplies the road cells, a bounding box plus a
 * margin gives the area to scan, and each cell that is not road and not cultivated or paved gets a
 * reset operation. The work pauses whenever the per-frame budget in Orcamento runs out. Grass is
 * then redrawn over the area, and UltimaContagem is set to the number of cells reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
    internal static partial class Transito
    {
        // devolve, aos poucos, o terreno em volta da faixa da rua ao estado natural
        internal static System.Collections.IEnumerator GramarEmVoltaAosPoucos(List<Peca> pecas, float terreo)
        {
            // Cleared first, so an early exit or a run that is still going reports 0.
            UltimaContagem = 0;
            HashSet<Vector2Int> faixa = PontosRentes(pecas, terreo);
            if (faixa.Count == 0)
            {
                yield break;
            }
            // Bounding box in grid cells; one cell is half a world unit (see the x / 2f conversion
            // below).
            int xMin = int.MaxValue, xMax = int.MinValue, zMin = int.MaxValue, zMax = int.MinValue;
            foreach (Vector2Int p in faixa)
            {
                xMin = Math.Min(xMin, p.x); xMax = Math.Max(xMax, p.x);
                zMin = Math.Min(zMin, p.y); zMax = Math.Max(zMax, p.y);
            }
            // A margin of 7 cells is 3.5 world units on each side of the box.
            int margem = Mathf.CeilToInt(7f);
            MethodInfo metodo = AccessTools.Method(typeof(TerrainComp), "DoOperation");
            if (metodo == null) yield break;
            int aplicadas = 0;
            TerrainModifier.PaintType limpar = (TerrainModifier.PaintType)Enum.Parse(typeof(TerrainModifier.PaintType), "Reset");
            for (int x = xMin - margem; x <= xMax + margem; x++)
            {
                for (int z = zMin - margem; z <= zMax + margem; z++)
                {
                    // When the frame's 2 ms budget is spent, the loop waits a frame, and the
                    // budget clock restarts there.
                    if (Orcamento.Acabou()) yield return null;
                    Vector2Int bloco = new Vector2Int(x, z);
                    if (faixa.Contains(bloco)) continue;
                    // Converts the cell to world coordinates, e.g. cell (10, -4) becomes (5, 0,
                    // -2).
                    Vector3 meio = new Vector3(x / 2f, 0f, z / 2f);
                    if (Transito.CultivadoOuPavimentado(meio)) continue;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(meio, out float baixo)) meio.y = baixo;
                    TerrainComp mudador = TerrainComp.FindTerrainCompiler(meio);
                    if (mudador == null) continue;
                    // dono ANTES de limpar: o DoOperation de terreno sem dono nao e transmitido
                    ZNetView visao = mudador.GetComponent<ZNetView>();
                    if (visao != null && visao.IsValid() && !visao.IsOwner()) visao.ClaimOwnership();
                    TerrainOp.Settings opcao = new TerrainOp.Settings
                    {
                        m_level = false,
                        m_raise = false,
                        m_smooth = false,
                        m_square = true,
                        m_paintCleared = true,
                        m_paintType = limpar,
                        m_paintRadius = 0.3f,
                        m_paintHeightCheck = false
                    };
                    // Invoked by reflection with the position, a zero vector and the settings.
                    metodo.Invoke(mudador, new object[] { meio, Vector3.zero, opcao });
                    aplicadas++;
                }
            }
            // refaz a grama por cima do que se gramou de volta
            if (aplicadas > 0 && ClutterSystem.instance != null)
            {
                // Dividing grid sums by 4 gives the world centre, e.g. x 0..20 and z 0..8 give
                // centre (5, 0, 2) and a base radius of 5.
                ClutterSystem.instance.ResetGrass(
                    new Vector3((xMin + xMax) / 4f, 0f, (zMin + zMax) / 4f),
                    Mathf.Max(xMax - xMin, zMax - zMin) / 4f + MargemGrama + 4f);
            }
            // Set only when the scan completes.
            UltimaContagem = aplicadas;
        }
    }
}
