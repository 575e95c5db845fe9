/*
 * Turns a user-supplied name into a Windows-safe file name and writes a text blueprint file: fixed
 * header lines followed by the supplied piece lines. Gravar calls NomeSeguro first, so a blank
 * name throws before any folder is created. It then claims the first free name among base, base
 * (1) and so on up to base (999), using exclusive creation. If writing fails, it deletes the
 * partial file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Architect
{
    internal static class ArquivoCopia
    {
        internal static string NomeSeguro(string nome)
        {
            string limpo = (nome ?? "").Trim();
            if (limpo.EndsWith(".blueprint", StringComparison.OrdinalIgnoreCase))
                limpo = limpo.Substring(0, limpo.Length - ".blueprint".Length);

            StringBuilder auxiliar = new StringBuilder();
            foreach (char c in limpo)
            {
                if (char.IsControl(c) || Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0)
                    auxiliar.Append('_');
                else
                    auxiliar.Append(c);
            }
            // Trims dots and spaces at both ends, so "  .casa. " becomes "casa". A name made only
            // of dots or invalid-then-trimmed characters ends up empty and is rejected below.
            limpo = auxiliar.ToString().Trim('.', ' ');
            // Cutting to 80 characters can leave a trailing dot or space, which is why it is
            // trimmed again.
            if (limpo.Length > 80)
                limpo = limpo.Substring(0, 80).TrimEnd('.', ' ');
            if (limpo.Length == 0)
                throw new ArgumentException("Dê um nome para a blueprint.");

            // Only the part before the first dot is checked. So "nul.txt" and "COM3" get the
            // "Blueprint " prefix, while "COM10" does not, because its length is 5.
            string reservado = limpo.Split('.')[0].ToUpperInvariant();
            if (reservado == "CON" || reservado == "PRN" || reservado == "AUX" || reservado == "NUL" ||
                ((reservado.StartsWith("COM") || reservado.StartsWith("LPT")) &&
                 reservado.Length == 4 && reservado[3] >= '1' && reservado[3] <= '9'))
                limpo = "Blueprint " + limpo;
            return limpo;
        }

        internal static string Gravar(string pasta, string nome, IList<string> linhas)
        {
            string baseArquivo = NomeSeguro(nome);
            Directory.CreateDirectory(pasta);
            string caminho = null;
            for (int numero = 0; numero < 1000; numero++)
            {
                string atual = baseArquivo + (numero == 0
                    ? ""
                    : " (" + numero.ToString(CultureInfo.InvariantCulture) + ")");
                caminho = Path.Combine(pasta, atual + ".blueprint");
                FileStream arquivo;
                try
                {
                    // CreateNew fails when the file already exists, so checking for the file and
                    // claiming the name happen in one step.
                    arquivo = new FileStream(caminho, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                }
                catch (IOException)
                {
                    // Only a clash with an existing file moves on to the next number; any other IO
                    // error propagates.
                    if (File.Exists(caminho))
                        continue;
                    throw;
                }

                try
                {
                    using (StreamWriter escritor = new StreamWriter(arquivo, new UTF8Encoding(false)))
                    {
                        // The header records the name actually used, including any " (n)" suffix.
                        escritor.WriteLine("#Name:" + atual);
                        escritor.WriteLine("#Creator:Architect");
                        escritor.WriteLine("#Description:Copia da construcao; sem inventarios ou estado de dano.");
                        escritor.WriteLine("#Category:Architect");
                        escritor.WriteLine("#Pieces");
                        foreach (string linha in linhas)
                            escritor.WriteLine(linha);
                    }
                }
                catch
                {
                    // The partial file is removed so a failed write does not leave a broken
                    // blueprint holding the name; the original exception is then rethrown.
                    try { File.Delete(caminho); }
                    catch { }
                    throw;
                }
                return caminho;
            }
            // Reached only when all numbers from 0 through 999 already exist.
            throw new IOException("Já existem muitas cópias com esse nome.");
        }
    }
}
