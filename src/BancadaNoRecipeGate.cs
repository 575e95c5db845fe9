/*
 * Harmony patch that, only when the type RecipeGate.Trava and its TrancadaPeca(Piece) method can
 * be found, prefixes that method and replaces the piece argument with BancadaObra.Base whenever
 * BancadaObra.Modelo accepts the piece and Base is set.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Architect
{
    [HarmonyPatch]
    internal static class BancadaNoRecipeGate
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            var tipo = AccessTools.TypeByName("RecipeGate.Trava");
            var metodo = tipo == null ? null : AccessTools.Method(
                tipo, "TrancadaPeca", new System.Type[] { typeof(Piece) });
            if (metodo != null) yield return metodo;
        }

        static void Prefix(ref Piece peca)
        {
            if (BancadaObra.Modelo(peca) && BancadaObra.Base != null) peca = BancadaObra.Base;
        }
    }
}
