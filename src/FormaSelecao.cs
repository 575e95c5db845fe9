/*
 * Describes the painted selection area: either a disc of radius raio, or a box centred on (x, z)
 * with half-extents largura and profundidade, turned by angulo degrees. Nova builds a shape from a
 * kind index. Contem tests a world point by rotating its offset into the box's own axes. Contorno
 * samples border points, each with its unit direction along the edge. Descrever gives a short text
 * of the full size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Architect
{
    /// <summary>
    /// Forma da pintura de seleção: disco (legado) ou retângulo com ângulo.
    /// </summary>
    [Serializable]
    internal sealed class FormaSelecao
    {
        /// <summary>
        /// Tipos is the number of kinds and the modulus used by Seguinte.
        /// </summary>
        internal const int Circulo = 0, Quadrado = 1, Retangulo = 2, Tipos = 3;
        public float x, z;
        public float angulo, raio, largura, profundidade;
        public bool retangular;
        public bool virar;
        public float giroExtra;
        public float deslocX, deslocZ;
        public bool posFixa;
        public float ancX, ancZ;
        public float ancGiro;

        /// <summary>
        /// Because Circulo is 0, this is (tipo + 1) % 3, so Retangulo (2) cycles back to Circulo
        /// (0).
        /// </summary>
        internal static int Seguinte(int tipo) { return (tipo + Circulo + 1) % Tipos; }

        /// <summary>Raio do círculo que cobre a forma inteira.</summary>
        internal float Cerco
        {
            // Because largura and profundidade are half-extents, this is the half-diagonal:
            // half-extents 3 and 4 give a radius of 5.
            get { return retangular ? (float)Math.Sqrt(largura * largura + profundidade * profundidade) : raio; }
        }

        internal static FormaSelecao Nova(int tipo, float x, float z, float tamanho, float fundo, float angulo)
        {
            var f = new FormaSelecao { x = x, z = z };
            if (tipo == Circulo) { f.raio = tamanho; return f; }
            f.retangular = true;
            f.angulo = angulo;
            f.largura = tamanho;
            // A square reuses tamanho for both sides, and fundo is ignored.
            f.profundidade = tipo == Quadrado ? tamanho : fundo;
            return f;
        }

        private void Eixos(out double c, out double s)
        {
            // The angle is negated and turned into radians. Contem and Lado both use these same c
            // and s, so points drawn on the border also pass the containment test.
            double a = -angulo * Math.PI / 180.0;
            c = Math.Cos(a); s = Math.Sin(a);
        }

        /// <summary>Contém (x, z), no sistema do mundo: a caixa gira em torno do centro.</summary>
        internal bool Contem(float px, float pz)
        {
            float dx = px - x, dz = pz - z;
            if (!retangular) return dx * dx + dz * dz <= raio * raio;
            double c, s;
            Eixos(out c, out s);
            // Projects the offset onto the box's two axes and compares each with its half-extent.
            // Points on the edge count as inside.
            return Math.Abs(dx * c + dz * s) <= largura
                && Math.Abs(dz * c - dx * s) <= profundidade;
        }

        private void Volta(List<float[]> r, float raioVolta, float passo)
        {
            // Uses at least 8 points. With radius 5 and step 1, 2π·5 ≈ 31.4 gives 32 points, each
            // with the counter-clockwise tangent (-sin, cos).
            int n = Math.Max(8, (int)Math.Ceiling(2 * Math.PI * raioVolta / passo));
            for (int i = 0; i < n; i++)
            {
                double a = 2.0 * Math.PI * i / n;
                r.Add(new float[] { x + (float)(Math.Cos(a) * raioVolta), z + (float)(Math.Sin(a) * raioVolta),
                    -(float)Math.Sin(a), (float)Math.Cos(a) });
            }
        }

        private void Lado(List<float[]> r, double ux, double uz, double vx, double vz, float passo)
        {
            double dx = vx - ux, dz = vz - uz, tam = Math.Sqrt(dx * dx + dz * dz);
            // Splits a side into at least one segment and samples each segment's midpoint, (i +
            // 0.5) / n, so corners are never emitted twice.
            int n = Math.Max(1, (int)Math.Ceiling(tam / passo));
            double c, s;
            Eixos(out c, out s);
            for (int i = 0; i < n; i++)
            {
                double lx = ux + dx * (i + 0.5) / n, lz = uz + dz * (i + 0.5) / n;
                // Rotates the local point and the side's unit direction into world axes, then
                // shifts the point by the centre.
                r.Add(new float[] { x + (float)(lx * c - lz * s), z + (float)(lx * s + lz * c),
                    (float)((dx * c - dz * s) / tam), (float)((dx * s + dz * c) / tam) });
            }
        }

        private void Caixa(List<float[]> r, float l, float p, float passo)
        {
            // The corners run (-l,-p) → (l,-p) → (l,p) → (-l,p) → back, so the directions circle
            // the box in one consistent sense.
            Lado(r, -l, -p, l, -p, passo); Lado(r, l, -p, l, p, passo);
            Lado(r, l, p, -l, p, passo); Lado(r, -l, p, -l, -p, passo);
        }

        /// <summary>Pontos de borda com o sentido da linha: x, z e a direção (dx, dz).</summary>
        internal List<float[]> Contorno(float passo)
        {
            var r = new List<float[]>();
            if (!retangular) Volta(r, raio, passo);
            else Caixa(r, largura, profundidade, passo);
            return r;
        }

        internal string Descrever()
        {
            if (!retangular) return "círculo raio " + Numero(raio) + " m";
            // Sizes are doubled from half-extents: largura 2.5 prints as "5".
            return "retângulo " + Numero(largura * 2f) + "×" + Numero(profundidade * 2f) + " m";
        }

        private static string Numero(float v)
        {
            // Keeps at most one decimal with a dot separator, so 3.14 becomes "3.1".
            return v.ToString("0.#", CultureInfo.InvariantCulture);
        }
    }
}
