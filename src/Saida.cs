using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
    [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.IsPieceAvailable))]
    internal static class FerramentaDisponivel
    {
        /// <summary>
        /// Runs after RecipeGate, with the lowest priority, so this visibility decision is the
        /// final one.
        /// </summary>
        [HarmonyAfter("aldarix.recipegate")]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Piece piece, ref bool __result)
        {
            if (BancadaObra.Modelo(piece)) { __result = BancadaObra.Permitida; return; }
            if (piece != null && Ferramentas.EhFerramenta(piece.m_name)) __result = Ferramentas.Visivel(piece.m_name);
        }
    }

    // Depois de UpdateAvailable, tira do cache da tabela as ferramentas ocultas e
    // põe as visíveis logo após a peça de reparo de cada aba.
    [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
    internal static class FerramentaNoMenu
    {
        static readonly System.Reflection.FieldInfo fDisp = AccessTools.Field(typeof(PieceTable), "m_availablePieces");
        static readonly System.Reflection.FieldInfo fPorAba = AccessTools.Field(typeof(PieceTable), "m_availablePiecesByCategory");

        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("aldarix.recipegate")]
        static void Postfix(PieceTable __instance)
        {
            var visiveis = Ferramentas.PecasNaTabela(__instance, true);
            var ocultas = Ferramentas.PecasNaTabela(__instance, false);
            var disp = fDisp != null ? fDisp.GetValue(__instance) as System.Collections.Generic.HashSet<Piece> : null;
            var porAba = fPorAba != null ? fPorAba.GetValue(__instance) as System.Collections.Generic.List<System.Collections.Generic.List<Piece>> : null;

            // Limpa as duas camadas primeiro, inclusive fora da bancada. Assim uma
            // ferramenta que já entrou em cache não reaparece quando outro plugin a
            // torna disponível por vanilla, Build Everywhere ou No Cost.
            if (disp != null) foreach (Piece peca in ocultas) disp.Remove(peca);
            if (porAba != null)
                foreach (var aba in porAba)
                    if (aba != null) foreach (Piece peca in ocultas) aba.Remove(peca);
            // With nothing visible, the hidden pieces have been cleared and nothing more is
            // needed.
            if (visiveis.Count == 0) return;
            if (disp != null) foreach (Piece peca in visiveis) disp.Add(peca);
            if (porAba == null) return;
            foreach (var aba in porAba)
            {
                if (aba == null) continue;
                int laco = -1;
                for (int i = 0; i < aba.Count; i++)
                {
                    if (aba[i] != null && aba[i].m_repairPiece) { laco = i + 1; break; }
                }
                // A tab that has no repair piece gets no tools.
                if (laco < 0) continue;

                foreach (Piece peca in visiveis)
                {
                    int atual = aba.IndexOf(peca);
                    // A tool already in the tab keeps its place, and the next tool goes right
                    // after it, so tools keep their order without duplicates.
                    if (atual >= 0) laco = atual + 1;
                    else { aba.Insert(Mathf.Min(laco, aba.Count), peca); laco++; }
                }
            }
        }
    }
}
