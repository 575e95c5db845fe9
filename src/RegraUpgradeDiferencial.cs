/*
 * Compares an old and a new set of named pieces to decide which to keep, remove or add. Comparar
 * groups the old pieces by name and by 0.1-unit position cell. For each new piece it searches the
 * 27 surrounding cells for the first unmatched old piece with the same name that Mesmo accepts as
 * equal in position and rotation. Matched old indices go to Manter, unmatched new indices to
 * Adicionar, and leftover old indices to Retirar. The other helpers classify pieces, snap
 * rotations and net material costs.
 */
using System;
using System.Collections.Generic;

namespace Architect
{
    internal static class RegraUpgradeDiferencial
    {
        /// <summary>
        /// A piece: its name, its position, and its rotation as the quaternion Qx, Qy, Qz, Qw.
        /// </summary>
        internal sealed class Ponto
        {
            internal string Nome;
            internal double X;
            internal double Y;
            internal double Z;
            internal double Qx;
            internal double Qy;
            internal double Qz;
            internal double Qw;
        }

        /// <summary>
        /// Manter and Retirar hold indices into the old list, while Adicionar holds indices into
        /// the new list.
        /// </summary>
        internal sealed class Resultado
        {
            internal readonly List<int> Manter = new List<int>();
            internal readonly List<int> Retirar = new List<int>();
            internal readonly List<int> Adicionar = new List<int>();
        }

        internal const double GrausDeFolga = 0.75;
        internal const double CasaConfere = 0.8;

        /// <summary>
        /// Integer cell key; the hash multiplies each coordinate by a large constant and XORs the
        /// results.
        /// </summary>
        private struct Celula : IEquatable<Celula>
        {
            internal int X;
            internal int Y;
            internal int Z;
            public bool Equals(Celula c) { return X == c.X && Y == c.Y && Z == c.Z; }
            public override bool Equals(object o) { return o is Celula && Equals((Celula)o); }
            public override int GetHashCode() { return X * 73856093 ^ Y * 19349663 ^ Z * 83492791; }
        }

        private static Celula Chave(Ponto p)
        {
            // Cells are 0.1 units wide, and Floor puts negatives in the lower cell; for example,
            // -0.05 goes to -1.
            return new Celula { X = (int)Math.Floor(p.X / 0.1), Y = (int)Math.Floor(p.Y / 0.1), Z = (int)Math.Floor(p.Z / 0.1) };
        }

        private static bool Mesmo(Ponto a, Ponto b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            double dz = a.Z - b.Z;
            // 0.0016 is 0.04 squared, so positions must be within 0.04 units of each other.
            if (dx * dx + dy * dy + dz * dz > 0.0016)
            {
                return false;
            }
            double toleranciaQ = a.Qx * a.Qx + a.Qy * a.Qy + a.Qz * a.Qz + a.Qw * a.Qw;
            double outraQ = b.Qx * b.Qx + b.Qy * b.Qy + b.Qz * b.Qz + b.Qw * b.Qw;
            // Both quaternions must be close to unit length, or the pieces are never treated as
            // the same.
            if (toleranciaQ < 0.99 || toleranciaQ > 1.01 || outraQ < 0.99 || outraQ > 1.01)
            {
                return false;
            }
            // The absolute dot product treats q and -q as the same rotation. Since the rotation
            // angle is 2·acos(dot), comparing with cos(0.75°/2) allows up to 0.75 degrees of
            // difference.
            double co = Math.Abs(a.Qx * b.Qx + a.Qy * b.Qy + a.Qz * b.Qz + a.Qw * b.Qw) / Math.Sqrt(toleranciaQ * outraQ);
            return co >= Math.Cos(GrausDeFolga * Math.PI / 360.0);
        }

        internal static Resultado Comparar(IList<Ponto> antigas, IList<Ponto> novas)
        {
            Dictionary<string, Dictionary<Celula, List<int>>> porNome = new Dictionary<string, Dictionary<Celula, List<int>>>();
            for (int i = 0; i < antigas.Count; i++)
            {
                Ponto p = antigas[i];
                Dictionary<Celula, List<int>> d;
                if (!porNome.TryGetValue(p.Nome, out d))
                {
                    d = new Dictionary<Celula, List<int>>();
                    porNome[p.Nome] = d;
                }
                Celula c = Chave(p);
                List<int> l;
                if (!d.TryGetValue(c, out l))
                {
                    l = new List<int>();
                    d[c] = l;
                }
                l.Add(i);
            }

            Resultado r = new Resultado();
            // Each old piece can be matched only once; the match is greedy, so the first candidate
            // accepted wins.
            bool[] casada = new bool[antigas.Count];
            for (int j = 0; j < novas.Count; j++)
            {
                Ponto np = novas[j];
                Dictionary<Celula, List<int>> d;
                int igual = -1;
                if (porNome.TryGetValue(np.Nome, out d))
                {
                    Celula c = Chave(np);
                    // The match distance of 0.04 is less than the 0.1 cell size, so any match lies
                    // in this 3×3×3 neighbourhood.
                    for (int dx = -1; dx <= 1 && igual < 0; dx++)
                    {
                        for (int dy = -1; dy <= 1 && igual < 0; dy++)
                        {
                            for (int dz = -1; dz <= 1 && igual < 0; dz++)
                            {
                                Celula nc = new Celula { X = c.X + dx, Y = c.Y + dy, Z = c.Z + dz };
                                List<int> idx;
                                if (!d.TryGetValue(nc, out idx))
                                {
                                    continue;
                                }
                                foreach (int at in idx)
                                {
                                    if (!casada[at] && Mesmo(antigas[at], np))
                                    {
                                        igual = at;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                if (igual < 0)
                {
                    r.Adicionar.Add(j);
                }
                else
                {
                    casada[igual] = true;
                    r.Manter.Add(igual);
                }
            }

            for (int i = 0; i < antigas.Count; i++)
            {
                if (!casada[i])
                {
                    r.Retirar.Add(i);
                }
            }
            return r;
        }

        /// <summary>
        /// Returns the old indices removed in both comparisons and below naArea, in the order of
        /// paraNova; a null paraOriginal gives an empty list.
        /// </summary>
        internal static List<int> Acrescimos(Resultado paraNova, Resultado paraOriginal, int naArea)
        {
            List<int> quais = new List<int>();
            if (paraOriginal == null)
            {
                return quais;
            }
            HashSet<int> originais = new HashSet<int>(paraOriginal.Retirar);
            foreach (int id in paraNova.Retirar)
            {
                if (id < naArea && originais.Contains(id))
                {
                    quais.Add(id);
                }
            }
            return quais;
        }

        internal static bool CasaDiferente(int iguais, int naArea, int naPlanta)
        {
            // Example: 7 matches with 10 in the area and 12 in the plan; 7 < 0.8 × 10 = 8, so the
            // result is different.
            return iguais < CasaConfere * Math.Min(naArea, naPlanta);
        }

        internal static float GiroExato(float giro)
        {
            // Snaps to the nearest multiple of 22.5 degrees when within 1 degree, for example 44.2
            // to 45. The remainder turns 360 into 0, but negative angles keep their sign.
            double snap = Math.Round(giro / 22.5) * 22.5;
            if (Math.Abs(snap - giro) <= 1.0)
            {
                return (float)(snap % 360.0);
            }
            return giro;
        }

        internal static bool Estrutural(string categoria, string nome)
        {
            // Workbench and stonecutter categories, names containing fence or stake-wall text, and
            // DeepNorth items not prefixed piece_ or rug_ count as structural.
            if (categoria == "BuildingWorkbench" || categoria == "BuildingStonecutter")
            {
                return true;
            }
            if (nome.Contains("fence") || nome.Contains("stake_wall") || nome.Contains("stakewall"))
            {
                return true;
            }
            return categoria == "DeepNorth" && !nome.StartsWith("piece_") && !nome.StartsWith("rug_");
        }

        internal static bool PerdeApoio(bool noChao, int apoios, int apoiosRetirados)
        {
            // Only an off-ground piece that has supports, and has lost at least as many supports
            // as it has, loses its support.
            return !noChao && apoios > 0 && apoiosRetirados >= apoios;
        }

        /// <summary>
        /// Net cost after credit; credit keys with no matching cost are ignored. Negative inputs or
        /// an overflow throw, and only positive remainders are kept; for example, cost 10 and
        /// credit 4 give 6.
        /// </summary>
        internal static Dictionary<string, int> Diferenca(IDictionary<string, int> custo, IDictionary<string, int> credito)
        {
            Dictionary<string, int> d = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> par in custo)
            {
                int c;
                credito.TryGetValue(par.Key, out c);
                long q = (long)par.Value - c;
                if (q > int.MaxValue || par.Value < 0 || c < 0)
                {
                    throw new InvalidOperationException("Saldo de materiais inválido");
                }
                if (q > 0)
                {
                    d[par.Key] = (int)q;
                }
            }
            return d;
        }
    }
}
