/*
 * Postfix on Player.HaveRequirements that runs last. For pieces that BancadaObra.Modelo accepts,
 * the result requires BancadaObra.Permitida and the same requirement check on BancadaObra.Base.
 * For names that Ferramentas recognises, Ferramentas.Visivel decides.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
        new System.Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class FerramentaConhecida
    {
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("aldarix.recipegate")]
        static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            if (BancadaObra.Modelo(piece)) { __result = BancadaObra.Permitida && __instance.HaveRequirements(BancadaObra.Base, mode); return; }
            if (piece != null && Ferramentas.EhFerramenta(piece.m_name)) __result = Ferramentas.Visivel(piece.m_name);
        }
    }
}
