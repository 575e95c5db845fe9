using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Architect
{
    /// <summary>
    /// Leitura do jogo para estações de obra: estações exigidas pelas peças,
    /// estações já construídas por perto e a ordem de construção.
    /// </summary>
    internal static class EstacoesObra
    {
        /// <summary>
        /// If this field cannot be found, Perto returns false for every piece that needs a station.
        /// </summary>
        static readonly FieldInfo todas = typeof(CraftingStation)
            .GetField("m_allStations", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        static readonly FieldInfo nivelMinimo = typeof(Piece)
            .GetField("m_minStationLevel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        internal sealed class Exigencia
        {
            internal string Nome;
            internal int Nivel;
            internal bool Cumprida;
        }

        internal sealed class Linha
        {
            internal string Nome;
            internal int Quantidade;
            internal bool Estacao;
        }

        internal static int Nivel(Piece p)
        {
            // The level is never below 1, and it counts as 1 when the field is missing.
            return nivelMinimo == null ? 1 : Math.Max(1, (int)nivelMinimo.GetValue(p));
        }

        /// <summary>Há estação compatível já construída no raio de construção dela.</summary>
        internal static bool Perto(Piece p, Vector3 origem)
        {
            var station = p.m_craftingStation;
            if (station == null) return true;
            var lista = todas == null ? null : todas.GetValue(null) as IEnumerable<CraftingStation>;
            if (lista == null) return false;
            // A built station counts only if its name matches, the origin is strictly inside its
            // build range and its level is at least the piece's level.
            foreach (var outra in lista)
                if (outra != null && outra.m_name == station.m_name
                    && Vector3.Distance(outra.transform.position, origem) < outra.GetStationBuildRange()
                    && outra.GetLevel(true) >= Nivel(p)) return true;
            return false;
        }

        /// <summary>True se <paramref name="pc"/> oferece esta estação até <paramref name="origem"/>.</summary>
        private static bool Fornece(Peca pc, Piece p, Vector3 origem)
        {
            var station = pc.Piece.GetComponent<CraftingStation>();
            // A station from the selection only meets requirements of level 1 or lower. Distance
            // is measured from its planned position against m_rangeBuild.
            return station != null && p.m_craftingStation != null
                && station.m_name == p.m_craftingStation.m_name && Nivel(p) <= 1
                && Vector3.Distance(pc.Pos, origem) < station.m_rangeBuild;
        }

        /// <summary>Há estação compatível já construída OU há outra peça desta seleção
        /// que a oferece (caso sem inventário: ela entra antes na ordem).</summary>
        internal static bool Disponivel(Piece p, Vector3 origem, IList<Peca> antes)
        {
            if (Perto(p, origem)) return true;
            if (antes != null)
                foreach (var pc in antes)
                    if (Fornece(pc, p, origem)) return true;
            return false;
        }

        /// <summary>Se nenhuma estação construída atende <paramref name="pc"/>, a peça
        /// da seleção que oferece essa estação entra antes — caso contrário os robôs
        /// esperariam uma estação que eles mesmos deveriam construir.
        /// Dependências em cadeia entram antes (<see cref="Ordenar"/>).</summary>
        private static Peca Provedora(Peca pc, IList<Peca> pecas, Vector3 origem)
        {
            // Only the first providing piece in list order is used.
            if (Perto(pc.Piece, origem)) return null;
            foreach (var a in pecas)
                if (a != pc && Fornece(a, pc.Piece, origem)) return a;
            return null;
        }

        private static void Visitar(Peca pc, IList<Peca> pecas, Vector3 origem,
            HashSet<Peca> vistas, List<Peca> ordem)
        {
            // The vistas set stops cycles and repeats. A piece is appended only after its
            // provider, so the provider is placed earlier.
            if (!vistas.Add(pc)) return;
            var antes = Provedora(pc, pecas, origem);
            if (antes != null) Visitar(antes, pecas, origem, vistas, ordem);
            ordem.Add(pc);
        }

        /// <summary>Ordem topológica: estações vêm antes de quem nelas se constrói
        /// (upgrade de pedra no banco de pedreiro da própria seleção, por exemplo).</summary>
        internal static List<Peca> Ordenar(IList<Peca> pecas, Vector3 origem)
        {
            var ordem = new List<Peca>();
            var vistas = new HashSet<Peca>();
            // Primeiro as estações da própria seleção, cada uma precedida
            // das estações de que ela depende.
            foreach (var pc in pecas)
                if (pc.Piece.GetComponent<CraftingStation>() != null)
                    Visitar(pc, pecas, origem, vistas, ordem);
            // Then all pieces in order. Those already placed are skipped, so each piece appears
            // once.
            foreach (var pc in pecas)
                Visitar(pc, pecas, origem, vistas, ordem);
            return ordem;
        }

        /// <summary>Como <see cref="Provedora"/>, mas fechando cadeias: quem oferece a
        /// estação de um item do grupo passa a fazer parte do grupo também.</summary>
        private static void Incluir(Peca pc, IList<Peca> pecas, Vector3 origem, HashSet<Peca> grupo)
        {
            if (!grupo.Add(pc)) return;
            var antes = Provedora(pc, pecas, origem);
            if (antes != null) Incluir(antes, pecas, origem, grupo);
        }

        internal static HashSet<Peca> Estrutura(IList<Peca> pecas, Vector3 origem)
        {
            var grupo = new HashSet<Peca>();
            // The group is the structural pieces plus the chain of stations they need from this
            // selection.
            foreach (var pc in pecas)
                if (RegraUpgradeDiferencial.Estrutural(pc.Piece.m_category.ToString(), pc.Nome))
                    Incluir(pc, pecas, origem, grupo);
            return grupo;
        }

        internal static List<Exigencia> Exigencias(IEnumerable<Peca> pecas, Vector3 origem)
        {
            var lista = new List<Exigencia>();
            foreach (var pc in pecas)
            {
                var station = pc.Piece.m_craftingStation;
                if (station == null) continue;
                // There is one entry per station name. Its level is the highest required, and it
                // is met only if every piece using it is near a built station.
                var ex = lista.Find(x => x.Nome == station.m_name);
                if (ex == null)
                {
                    // This starts as true so that the &= below keeps it true only when every piece
                    // agrees.
                    ex = new Exigencia { Nome = station.m_name, Cumprida = true };
                    lista.Add(ex);
                }
                ex.Nivel = Math.Max(ex.Nivel, Nivel(pc.Piece));
                ex.Cumprida &= Perto(pc.Piece, origem);
            }
            return lista;
        }

        internal static List<Linha> Linhas(IList<KeyValuePair<string, int>> materiais,
            IList<Exigencia> estacoes)
        {
            var r = new List<Linha>();
            if (estacoes != null)
                foreach (var s in estacoes)
                    if (!s.Cumprida) r.Add(new Linha { Nome = s.Nome, Quantidade = s.Nivel, Estacao = true });
            if (materiais != null)
                foreach (var m in materiais)
                    if (m.Value > 0) r.Add(new Linha { Nome = m.Key, Quantidade = m.Value });
            return r;
        }
    }
}
