/*
 * Splits a material shortfall among stations, structure and furniture. Separar collects the
 * material keys in order of first appearance across structure, furniture and each station. For
 * each key it sums the station needs and passes the covered amount to Dividir. Dividir spends the
 * coverage on stations first, then structure, then furniture, and returns what each group still
 * lacks. The station part is then charged to the stations in list order, each up to its own need.
 * PodeConferir is a separate horizontal distance check.
 */
using System;
using System.Collections.Generic;

namespace Architect
{
    internal static class RegraListaUpgrade
    {
        // O servidor confere a mesa quando o cliente cita uma: confiar no nome
        // e na distancia que o proprio cliente informa deixaria qualquer um
        // mandar imprimir de qualquer lugar do mundo.
        internal static bool PodeConferir(float x, float z, float mesaX, float mesaZ)
        {
            float dx = x - mesaX;
            float dz = z - mesaZ;
            // 2500 is 50 squared, so the point must lie within 50 units of the table; only X and Z
            // are compared, and height is ignored.
            return dx * dx + dz * dz <= 2500f;
        }

        // Ordem do desconto: estacoes primeiro, depois estrutura, depois moveis.
        internal static int[] Dividir(int coberto, int estacao, int estrutura, int mobilia)
        {
            // Negative coverage counts as zero. Example: coberto 10, estacao 4, estrutura 5,
            // mobilia 6 gives station 0 (leaving 6), structure 0 (leaving 1) and furniture 5, so
            // the result is {0, 0, 5}.
            int sobra = Math.Max(0, coberto);
            int quantEstacao = Math.Max(0, estacao - sobra);
            sobra = Math.Max(0, sobra - estacao);
            int quantEstrutura = Math.Max(0, estrutura - sobra);
            sobra = Math.Max(0, sobra - estrutura);
            int quantMobilia = Math.Max(0, mobilia - sobra);
            return new int[] { quantEstacao, quantEstrutura, quantMobilia };
        }

        internal static void Separar(IDictionary<string, int> coberto, IDictionary<string, int> estrutura, IDictionary<string, int> mobilia, IList<KeyValuePair<string, Dictionary<string, int>>> estacoes, out List<KeyValuePair<string, int>> faltaEstrutura, out List<KeyValuePair<string, int>> faltaMobilia, out List<KeyValuePair<string, List<KeyValuePair<string, int>>>> faltaEstacoes)
        {
            // An ordered list rather than a set, so the output keeps first-appearance order:
            // structure keys, then furniture keys, then station keys.
            List<string> chaves = new List<string>();
            Action<IDictionary<string, int>> juntar = delegate(IDictionary<string, int> d)
            {
                if (d == null) { return; }
                foreach (string chave in d.Keys)
                {
                    if (!chaves.Contains(chave)) { chaves.Add(chave); }
                }
            };
            juntar(estrutura);
            juntar(mobilia);
            if (estacoes != null)
            {
                foreach (KeyValuePair<string, Dictionary<string, int>> estacao in estacoes)
                {
                    juntar(estacao.Value);
                }
            }

            faltaEstrutura = new List<KeyValuePair<string, int>>();
            faltaMobilia = new List<KeyValuePair<string, int>>();
            // One map per station, filled below with the part of the station shortfall charged to
            // that station for each key.
            Dictionary<string, int>[] cobertoPor = new Dictionary<string, int>[estacoes != null ? estacoes.Count : 0];
            for (int i = 0; i < cobertoPor.Length; i++) { cobertoPor[i] = new Dictionary<string, int>(); }

            foreach (string chave in chaves)
            {
                int c;
                // Keys missing from coberto count as zero coverage; coberto itself, unlike the
                // other maps, is not checked for null.
                coberto.TryGetValue(chave, out c);
                int e = 0;
                int quantEstrutura;
                // Null structure or furniture maps are treated as empty.
                if (estrutura == null || !estrutura.TryGetValue(chave, out quantEstrutura)) { quantEstrutura = 0; }
                int quantMobilia;
                if (mobilia == null || !mobilia.TryGetValue(chave, out quantMobilia)) { quantMobilia = 0; }
                for (int i = 0; i < cobertoPor.Length; i++)
                {
                    int quant;
                    if (estacoes[i].Value.TryGetValue(chave, out quant)) { e += quant; }
                }

                int[] partes = Dividir(c, e, quantEstrutura, quantMobilia);
                // Only keys that the group actually needs are listed, but a listed entry can be 0
                // when coverage met it completely.
                if (quantEstrutura > 0) { faltaEstrutura.Add(new KeyValuePair<string, int>(chave, partes[1])); }
                if (quantMobilia > 0) { faltaMobilia.Add(new KeyValuePair<string, int>(chave, partes[2])); }
                int sobra = partes[0];
                // Example: stations needing 3 and 4 of a key with 5 missing; the first is charged
                // 3 and the second 2.
                for (int i = 0; i < cobertoPor.Length && sobra > 0; i++)
                {
                    int quant;
                    if (estacoes[i].Value.TryGetValue(chave, out quant))
                    {
                        int tomado = Math.Min(quant, sobra);
                        cobertoPor[i][chave] = tomado;
                        sobra -= tomado;
                    }
                }
            }

            faltaEstacoes = new List<KeyValuePair<string, List<KeyValuePair<string, int>>>>();
            for (int i = 0; i < cobertoPor.Length; i++)
            {
                List<KeyValuePair<string, int>> lista = new List<KeyValuePair<string, int>>();
                foreach (KeyValuePair<string, int> par in cobertoPor[i])
                {
                    // Zero entries are dropped, yet every station still appears in faltaEstacoes,
                    // possibly with an empty list.
                    if (par.Value > 0) { lista.Add(par); }
                }
                faltaEstacoes.Add(new KeyValuePair<string, List<KeyValuePair<string, int>>>(estacoes[i].Key, lista));
            }
        }
    }
}
