/*
 * Holds target terrain heights for integer grid points, tagged with a key string. Confere compares
 * them against current heights read through a callback, and ConfereEmPartes does the same spread
 * over several frames. Linhas and Ler turn the state into text lines and back: "v1", the key, then
 * one "x|z|height" line per point. Salvar writes those lines through a temporary file so the
 * previous file is replaced in one step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Architect
{
    /// <summary>
    /// Alturas-alvo da seleção antes de aplicar a enxada do jogo.
    /// </summary>
    internal sealed class EstadoPreparo
    {
        internal string Chave;
        internal struct Ponto : IEquatable<Ponto>
        {
            internal int X;
            internal int Z;
            internal Ponto(int x, int z) { X = x; Z = z; }
            public bool Equals(Ponto p) { return X == p.X && Z == p.Z; }
            public override bool Equals(object p) { return p is Ponto && Equals((Ponto)p); }
            /// <summary>
            /// Multiplication binds tighter than XOR, so (1, 2) hashes to 397 ^ 2 = 399.
            /// </summary>
            public override int GetHashCode() { return X * 397 ^ Z; }
        }
        internal readonly Dictionary<Ponto, float> Alvos = new Dictionary<Ponto, float>();

        internal bool Confere(string chave, Func<int, int, float?> ler)
        {
            // A missing key, a different key or an empty target set never confirms, so an empty
            // state can't pass as already prepared.
            if (string.IsNullOrEmpty(Chave) || Chave != chave || Alvos.Count == 0) return false;
            foreach (var a in Alvos)
            {
                var h = ler(a.Key.X, a.Key.Z);
                // The tolerance is 0.02 either way: a target of 10.0 accepts 10.015 but rejects
                // 10.03. A missing reading, NaN or infinity fails at once.
                if (!h.HasValue || float.IsNaN(h.Value) || float.IsInfinity(h.Value) || Math.Abs(h.Value - a.Value) > 0.02f) return false;
            }
            return true;
        }

        internal string[] Linhas()
        {
            var linhas = new List<string> { "v1", Chave };
            foreach (var a in Alvos)
                linhas.Add(a.Key.X + "|" + a.Key.Z + "|" + a.Value.ToString("R", CultureInfo.InvariantCulture));
            return linhas.ToArray();
        }

        internal static EstadoPreparo Ler(string[] linhas)
        {
            // The file must have the version tag, a 64-character key and between 1 and 100000
            // point lines.
            if (linhas.Length < 3 || linhas.Length > 100002 || linhas[0] != "v1" || linhas[1].Length != 64)
                return null;
            var r = new EstadoPreparo { Chave = linhas[1] };
            for (int i = 2; i < linhas.Length; i++)
            {
                var p = linhas[i].Split('|');
                float h;
                // A single bad line rejects the whole file rather than loading part of the
                // targets.
                if (p.Length != 3
                    || !int.TryParse(p[0], out int x)
                    || !int.TryParse(p[1], out int z)
                    || !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out h)
                    || float.IsNaN(h) || float.IsInfinity(h))
                    return null;
                // If a coordinate repeats, its last height wins.
                r.Alvos[new Ponto(x, z)] = h;
            }
            return r;
        }

        internal void Salvar(string arquivo)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
            string tmp = arquivo + ".tmp";
            // Writing to the temp file first leaves the current file untouched if the write fails.
            // File.Replace then swaps it in and keeps the old copy as ".bak".
            File.WriteAllLines(tmp, Linhas());
            if (File.Exists(arquivo)) File.Replace(tmp, arquivo, arquivo + ".bak");
            else File.Move(tmp, arquivo);
        }


        internal System.Collections.IEnumerator ConfereEmPartes(string chave,
            Func<int, int, float?> ler, Action<bool> concluir)
        {
            if (string.IsNullOrEmpty(Chave) || Chave != chave || Alvos.Count == 0)
            { concluir(false); yield break; }
            foreach (var a in Alvos)
            {
                // Pauses until the next frame whenever the shared time budget is spent. The loop
                // resumes where it stopped, and concluir is called once, when the check ends.
                if (Orcamento.Acabou()) yield return null;
                var h = ler(a.Key.X, a.Key.Z);
                if (!h.HasValue || float.IsNaN(h.Value) || float.IsInfinity(h.Value)
                    || Math.Abs(h.Value - a.Value) > 0.02f)
                { concluir(false); yield break; }
            }
            concluir(true);
        }
    }
}
