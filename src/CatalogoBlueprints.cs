/*
 * Builds the list of blueprint files to offer. Pasta reads the save directory from a config file
 * or falls back to a default path. Listar walks the given folders recursively and keeps one file
 * per normalised name from Chave. Localizar finds a previous choice in that list by exact path or,
 * failing that, by the same key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Architect
{
    internal static class CatalogoBlueprints
    {
        // Lê a pasta de salvamento configurada pelo PlanBuild; sem ela, usa a pasta padrão.
        internal static string Pasta(string config, string jogo)
        {
            // Reads the file line by line as an INI-like format, skipping blanks and lines
            // starting with # or ;.
            string arquivo = Path.Combine(config, "marcopogo.PlanBuild.cfg");
            if (File.Exists(arquivo))
            {
                bool secao = false;
                foreach (string linha in File.ReadAllLines(arquivo))
                {
                    string l = linha.Trim();
                    if (l.StartsWith("#") || l.StartsWith(";") || l.Length == 0) continue;
                    if (l.StartsWith("["))
                    {
                        // A section header decides whether the following keys count; only
                        // [Directories] does.
                        secao = l.Equals("[Directories]", StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    int igual = l.IndexOf('=');
                    if (!secao || igual < 0
                        || !l.Substring(0, igual).Trim().Equals("Save directory", StringComparison.OrdinalIgnoreCase)) continue;
                    // Strips surrounding quotes and expands environment variables. A relative
                    // value is resolved against jogo, and the first non-empty match wins.
                    string valor = Environment.ExpandEnvironmentVariables(l.Substring(igual + 1).Trim().Trim('"'));
                    if (valor.Length > 0)
                        return Path.GetFullPath(Path.IsPathRooted(valor) ? valor : Path.Combine(jogo, valor));
                }
            }
            return Path.Combine(config, "PlanBuild", "blueprints");
        }

        // Nome sem acentos, em minúsculas e sem o prefixo numérico dos biomas.
        internal static string Chave(string arquivo)
        {
            // FormD splits each accented letter into a base letter plus combining marks, and the
            // marks are dropped, so "Pântano" becomes "pantano".
            string nome = Path.GetFileNameWithoutExtension(arquivo).Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (char c in nome)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToLowerInvariant(c));
            // "11_Prado" becomes "11 prado" here, and the switch then maps it to "prado".
            nome = sb.ToString().Replace('_', ' ').Trim();
            switch (nome)
            {
                case "11 prado": return "prado";
                case "12 floresta negra": return "floresta negra";
                case "13 pantano": return "pantano";
                case "14 planicies": return "planicies";
                case "15 montanha": return "montanha";
                default: return nome;
            }
        }

        /// <summary>
        /// When two files share a key, the one from the earlier folder wins. Within a folder, the
        /// first path in case-insensitive order wins. The merged list is then sorted again.
        /// </summary>
        internal static List<string> Listar(IEnumerable<string> pastas, Action<string> aviso)
        {
            var lista = new List<string>();
            var chaves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Shared across all folders, so a folder reached twice, directly or as a subfolder, is
            // scanned only once.
            var locais = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pasta in pastas)
            {
                if (!Directory.Exists(pasta)) continue;
                var achados = new List<string>();
                Varrer(pasta, achados, locais, aviso);
                achados.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string arquivo in achados)
                    if (chaves.Add(Chave(arquivo))) lista.Add(arquivo);
            }
            lista.Sort(StringComparer.OrdinalIgnoreCase);
            return lista;
        }

        static void Varrer(string pasta, List<string> arquivos, HashSet<string> locais, Action<string> aviso)
        {
            try
            {
                string cheio = Path.GetFullPath(pasta);
                if (!locais.Add(cheio)) return;
                foreach (string arquivo in Directory.GetFiles(cheio))
                    if (Path.GetExtension(arquivo).Equals(".blueprint", StringComparison.OrdinalIgnoreCase))
                        arquivos.Add(arquivo);
                foreach (string sub in Directory.GetDirectories(cheio))
                    if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) == 0)
                        Varrer(sub, arquivos, locais, aviso);
            }
            catch (Exception e)
            {
                // A failure in one folder is reported and that folder is abandoned. Files already
                // collected stay, and sibling folders are still scanned.
                aviso?.Invoke("pasta " + pasta + ": " + e.Message);
            }
        }

        /// <summary>
        /// Returns -1 when neither the exact path nor the key matches.
        /// </summary>
        internal static int Localizar(List<string> arquivos, string anterior)
        {
            int i = arquivos.FindIndex(f => f.Equals(anterior, StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? i : arquivos.FindIndex(f => Chave(f) == Chave(anterior));
        }
    }
}
