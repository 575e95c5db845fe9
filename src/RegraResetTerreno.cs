/*
 * Validates terrain-reset circles. A center and radius must be finite, the radius must lie between
 * 1 and 30, and the circle plus a margin must stay within 11000 of zero. NaIlha and
 * CoberturaCarregada both delegate to Cobrir. Cobrir walks a grid of 8-unit squares around an
 * enlarged circle and asks the callback about every square whose nearest edge falls inside it; a
 * single refusal fails the whole check. Solo checks that its heights are finite and then defers to
 * ArchitectServidor.RegraSoloBancada.
 */
using System;
using UnityEngine;

namespace Architect
{
    internal static class RegraResetTerreno
    {
        internal const float RaioMinimo = 1f;
        internal const float RaioMaximo = 30f;
        internal const float DistanciaMaxima = 60f;

        internal const string Pedido = "Architect_ValidarResetTerreno_v1";
        internal const string Resposta = "Architect_ResetTerrenoValidado_v1";

        internal const float Passo = 8f;

        internal const float AlcanceLegadoMaximo = 128f;

        internal static bool Finito(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        internal static bool Valido(float x, float z, float raio)
        {
            // Example of the margin rule: x 10980 with radius 30 gives 10980 + 30 + 1 = 11011,
            // which exceeds 11000 and fails.
            return Finito(x) && Finito(z) && Finito(raio) && raio >= RaioMinimo && raio <= RaioMaximo && Math.Abs(x) + raio + 1f <= 11000f && Math.Abs(z) + raio + 1f <= 11000f;
        }

        internal static bool Dentro(float x, float z, float cx, float cz, float raio)
        {
            double dx = (double)x - cx;
            double dz = (double)z - cz;
            return dx * dx + dz * dz <= (double)raio * raio;
        }

        internal static bool ContemModificador(float x, float z, float alcance, float cx, float cz, float raio)
        {
            // True when a circle of radius alcance around (x, z) lies entirely inside the reset
            // circle; the distance is computed in double.
            return Finito(alcance) && alcance >= 0f && Math.Sqrt(((double)x - cx) * (x - cx) + ((double)z - cz) * (z - cz)) + alcance <= raio;
        }

        // Falha fechada: sem confirmação explícita da ilha não há conserto.
        internal static bool NaIlha(float cx, float cz, float raio, float origemX, float origemZ, Func<int, int, bool> aceita)
        {
            if (!Valido(cx, cz, raio) || !Finito(origemX) || !Finito(origemZ) || Math.Abs(origemX) > 11000f || Math.Abs(origemZ) > 11000f || aceita == null)
            {
                return false;
            }
            // The radius grows by 1 so squares just past the edge are checked too.
            return Cobrir(cx, cz, raio + 1f, origemX, origemZ, aceita);
        }

        internal static bool CoberturaCarregada(float cx, float cz, float raio, float alcanceLegado, Func<int, int, bool> pronta)
        {
            if (!Valido(cx, cz, raio) || !Finito(alcanceLegado) || alcanceLegado < 0f || alcanceLegado > AlcanceLegadoMaximo || pronta == null)
            {
                return false;
            }
            // The grid is anchored at 0,0 here. The radius widens by the legacy range, which is
            // capped at 128, so squares that range could reach are also tested.
            return Cobrir(cx, cz, raio + alcanceLegado + 1f, 0f, 0f, pronta);
        }

        private static bool Cobrir(float cx, float cz, double r, float origemX, float origemZ, Func<int, int, bool> aceita)
        {
            // The index range is padded by half a cell so edge squares are visited. Example: cx 0,
            // r 9, origin 0 gives minI floor(-1.125 - 0.5) = -2 and maxI ceil(1.625) = 2.
            int minI = (int)Math.Floor((cx - r - origemX) / Passo - 0.5);
            int maxI = (int)Math.Ceiling((cx + r - origemX) / Passo + 0.5);
            int minJ = (int)Math.Floor((cz - r - origemZ) / Passo - 0.5);
            int maxJ = (int)Math.Ceiling((cz + r - origemZ) / Passo + 0.5);
            for (int i = minI; i <= maxI; i++)
            {
                for (int j = minJ; j <= maxJ; j++)
                {
                    // A distância é medida desde a borda do quadrado.
                    double bx = Math.Max(0.0, Math.Abs(origemX + i * Passo - cx) - Passo / 2.0);
                    double bz = Math.Max(0.0, Math.Abs(origemZ + j * Passo - cz) - Passo / 2.0);
                    // The callback is only called for squares in range, and checking stops at the
                    // first refusal.
                    if (bx * bx + bz * bz <= r * r && !aceita(i, j))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        internal static bool Solo(bool naMalha, float natural, float agua, Func<int, bool> perto)
        {
            return Finito(natural) && Finito(agua) && ArchitectServidor.RegraSoloBancada.Aceita(naMalha, natural, agua, agua + 1f, perto);
        }
    }
}
