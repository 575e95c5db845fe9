/*
 * Finds spots on a 2.2 m grid and appends them to a shared list until it holds n entries. Each
 * coroutine walks the cells from RegraBuscaBaus.Candidatos and drops points near the given
 * volumes, near spots already taken, in unloaded zones or on ground below sea level plus 1 m. Each
 * survivor gets a yaw facing away from the centre, and the avaliar callback decides it. Both
 * coroutines yield after every 8 candidates or 1.5 ms and stop when cancelar returns true. The
 * lugares list and the Resultado counters are only ever added to, so successive calls share and
 * extend them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Architect
{
    internal static class BuscaLocaisBaus
    {
        /// <summary>
        /// Passo is the grid spacing in metres, and Folga is the default XZ clearance kept from
        /// every volume.
        /// </summary>
        const float Passo = 2.2f;
        const float Folga = 16f;

        /// <summary>
        /// Takes the XZ distance from p to each box's rectangle, which is zero inside it, and fails
        /// if any is under folga. With a box spanning x 0..10, p.x = 12 and z inside, dx = 2 and dz
        /// = 0, and 4 &lt; 256 rejects the point.
        /// </summary>
        internal static bool Fora(Vector3 p, List<Bounds> volumes, float folga = Folga)
        {
            foreach (Bounds b in volumes)
            {
                float dx = Mathf.Max(b.min.x - p.x, 0f, p.x - b.max.x);
                float dz = Mathf.Max(b.min.z - p.z, 0f, p.z - b.max.z);
                if (dx * dx + dz * dz < folga * folga) return false;
            }
            return true;
        }

        static bool Separado(Vector3 p, List<Vector3> reservados)
        {
            foreach (Vector3 r in reservados)
            {
                float dx = p.x - r.x, dz = p.z - r.z;
                // Rejects points closer than 2.15 m in XZ (4.6225 = 2.15²) to any spot already
                // taken.
                if (dx * dx + dz * dz < 4.6225004f) return false;
            }
            return true;
        }

        /// Quantos anéis de 2,2 m são precisos para cobrir todo o terreno carregado,
        /// medido ao longo da direção e da lateral a partir da origem.
        internal static int AneisCarregados(Vector3 origem, Vector3 direcao, Vector3 lateral)
        {
            // extremo becomes the largest absolute projection of any heightmap corner onto either
            // axis, measured from origem.
            float extremo = 0f;
            foreach (Heightmap chao in Heightmap.GetAllHeightmaps())
            {
                if (chao == null) continue;
                // Half the heightmap's side in world units, so the four corners sit at the centre
                // ±reticula on X and Z.
                float reticula = chao.m_width * chao.m_scale * 0.5f;
                for (int x = -1; x <= 1; x += 2)
                    for (int z = -1; z <= 1; z += 2)
                    {
                        Vector3 quina = chao.transform.position + new Vector3(x * reticula, 0f, z * reticula) - origem;
                        extremo = Mathf.Max(extremo,
                            Mathf.Abs(Vector3.Dot(quina, direcao)),
                            Mathf.Abs(Vector3.Dot(quina, lateral)));
                    }
            }
            // With extremo = 10, ceil(10 / 2.2) = 5, and one more ring gives 6.
            return Mathf.CeilToInt(extremo / Passo) + 1;
        }

        /// <summary>
        /// Callers count a true result as acceptance and store nivel, not ponto, as the spot.
        /// </summary>
        internal delegate bool Avaliar(Piece modelo, Vector3 ponto, Quaternion rot, Transform ignorar, out Vector3 nivel);

        /// <summary>
        /// Counters that the search methods only add to, so they carry over from call to call.
        /// </summary>
        internal sealed class Resultado
        {
            internal int Candidatos;
            internal int Avaliados;
            internal float Distancia;
        }

        internal static IEnumerator PertoDaMesa(Piece modelo, Vector3 mesa, Vector3 centro,
            List<Bounds> volumes, float mar, int n, List<Vector3> lugares, Func<bool> cancelar, Avaliar avaliar, Resultado resultado)
        {
            // Does nothing if the list already holds n spots.
            if (n <= lugares.Count || modelo == null || ZoneSystem.instance == null) yield break;
            int aneis = AneisCarregados(mesa, Vector3.forward, Vector3.right);
            int vistos = 0;
            System.Diagnostics.Stopwatch tempo = System.Diagnostics.Stopwatch.StartNew();

            foreach (var celula in RegraBuscaBaus.Candidatos(aneis))
            {
                if (cancelar()) yield break;
                // Hands control back to the caller after 8 candidates or 1.5 ms, whichever comes
                // first, so a big grid is spread over many frames.
                if (++vistos >= 8 || tempo.Elapsed.TotalMilliseconds >= 1.5) { yield return null; vistos = 0; tempo.Restart(); }

                Vector3 ponto = mesa + new Vector3(celula.Lado * Passo, 0f, celula.Frente * Passo);
                resultado.Candidatos++;
                // The cell is counted before this 3 m exclusion around the table, so Candidatos
                // includes skipped cells.
                if (new Vector2(ponto.x - mesa.x, ponto.z - mesa.z).magnitude < 3f) continue;
                // The cheap distance tests come first, and the zone and ground height lookups run
                // only for points that pass them. This variant keeps just 1.5 m from the volumes.
                if (!Fora(ponto, volumes, 1.5f) || !Separado(ponto, lugares) || !ZoneSystem.instance.IsZoneLoaded(ponto)
                    || !ZoneSystem.instance.GetGroundHeight(ponto, out float terreno) || terreno < mar + 1f) continue;

                Vector3 olhar = ponto - centro; olhar.y = 0f;
                // The forward axis points from centro to the spot, and the yaw is snapped to 22.5°
                // steps. Yaw 100° gives 100 / 22.5 = 4.44, which rounds to 4 and so 90°. Within
                // 0.1 m of centro the yaw is 0.
                Quaternion rot = Quaternion.Euler(0f, Mathf.Round((olhar.sqrMagnitude > 0.01f
                    ? Quaternion.LookRotation(olhar).eulerAngles.y : 0f) / 22.5f) * 22.5f, 0f);
                resultado.Avaliados++;
                // The returned position is tested again because it may differ from the candidate.
                if (avaliar(modelo, ponto, rot, null, out Vector3 nivel)
                    && Fora(nivel, volumes, 1.5f) && Separado(nivel, lugares))
                {
                    lugares.Add(nivel);
                    // Distancia keeps the farthest accepted spot, measured from the table.
                    resultado.Distancia = Mathf.Max(resultado.Distancia,
                        new Vector2(nivel.x - mesa.x, nivel.z - mesa.z).magnitude);
                    if (lugares.Count >= n) yield break;
                }
            }
        }

        internal static IEnumerator Procurar(Piece modelo, Vector3 centro, Vector3 direcao, float limite,
            List<Bounds> volumes, float mar, int n, List<Vector3> lugares, Func<bool> cancelar, Avaliar avaliar, Resultado resultado)
        {
            if (n <= lugares.Count || modelo == null || ZoneSystem.instance == null) yield break;
            direcao.y = 0f;
            // A vertical or zero direction falls back to world forward.
            if (direcao.sqrMagnitude < 0.01f) direcao = Vector3.forward;
            direcao.Normalize();
            // The horizontal perpendicular: direcao (0,0,1) gives lateral (1,0,0).
            var lateral = new Vector3(direcao.z, 0f, -direcao.x);
            // The grid is centred past the limit plus the clearance, out along direcao.
            var origem = centro + direcao * (limite + Folga);
            int aneis = AneisCarregados(origem, direcao, lateral);
            int vistos = 0;
            var tempo = System.Diagnostics.Stopwatch.StartNew();

            foreach (var celula in RegraBuscaBaus.Candidatos(aneis))
            {
                if (cancelar()) yield break;
                if (++vistos >= 8 || tempo.Elapsed.TotalMilliseconds >= 1.5)
                {
                    yield return null;
                    vistos = 0;
                    tempo.Restart();
                    // Checks again after resuming, since cancellation may have been requested
                    // while suspended.
                    if (cancelar()) yield break;
                }
                resultado.Candidatos++;
                Vector3 ponto = origem + direcao * (celula.Frente * Passo) + lateral * (celula.Lado * Passo);
                // Here the full 16 m clearance applies, unlike PertoDaMesa.
                if (!Fora(ponto, volumes)
                    || !Separado(ponto, lugares) || !ZoneSystem.instance.IsZoneLoaded(ponto)
                    || !ZoneSystem.instance.GetGroundHeight(ponto, out float terreno) || terreno < mar + 1f) continue;
                Vector3 olha = ponto - centro; olha.y = 0f;
                Quaternion rot = Quaternion.Euler(0f, Mathf.Round((olha.sqrMagnitude > 0.01f
                    ? Quaternion.LookRotation(olha).eulerAngles.y : 0f) / 22.5f) * 22.5f, 0f);
                resultado.Avaliados++;
                if (avaliar(modelo, ponto, rot, null, out Vector3 nivel)
                    && Fora(nivel, volumes) && Separado(nivel, lugares))
                {
                    lugares.Add(nivel);
                    // Here the distance is measured from centro.
                    resultado.Distancia = Mathf.Max(
                        resultado.Distancia, new Vector2(nivel.x - centro.x, nivel.z - centro.z).magnitude);
                    if (lugares.Count >= n) yield break;
                }
            }
        }
    }
}
