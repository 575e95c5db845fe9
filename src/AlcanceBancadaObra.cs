/*
 * Harmony postfix on the crafting station's build-range query that returns BancadaObra.Alcance
 * instead for workbenches flagged by BancadaObra.Eh.
 */
using HarmonyLib;
using UnityEngine;

namespace Architect
{
    [HarmonyPatch(typeof(CraftingStation), "GetStationBuildRange")]
    internal static class AlcanceBancadaObra
    {
        private static void Postfix(CraftingStation __instance, ref float __result)
        {
            if (BancadaObra.Eh(__instance.GetComponent<Piece>()))
                __result = BancadaObra.Alcance;
        }
    }
}
