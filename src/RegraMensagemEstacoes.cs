/*
 * Builds the Portuguese "required stations" message. Blank names are skipped and the rest are
 * trimmed and capitalised with pt-BR rules. Duplicates are dropped ignoring case, and the names
 * are sorted and joined; with no names the result is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Architect {
  internal static class RegraMensagemEstacoes {
    internal static string Criar(string acao, IEnumerable<string> chaves, Func<string, string> nome) {
      List<string> nomes = new List<string>(); HashSet<string> vistos = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
      foreach (string chave in chaves) {
        string texto = nome(chave);
        if (string.IsNullOrWhiteSpace(texto)) continue;
        texto = texto.Trim();
        texto = char.ToUpper(texto[0], CultureInfo.GetCultureInfo("pt-BR")) + texto.Substring(1);
        if (vistos.Add(texto)) nomes.Add(texto);
      }
      if (nomes.Count == 0) return null;
      nomes.Sort(StringComparer.CurrentCulture);
      // Three names A, B, C become "A, B e C", and the plural prefix is used.
      string lista = nomes.Count == 1 ? nomes[0] : string.Join(", ", nomes.GetRange(0, nomes.Count - 1).ToArray()) + " e " + nomes[nomes.Count - 1];
      return (nomes.Count == 1 ? "Estação necessária para " : "Estações necessárias para ") + acao + ": " + lista + ".";
    }
  }
}
