using System.Reflection;
using HarmonyLib;

namespace Architect;

/// <summary>
/// Esconde areaMarker das bancadas enquanto uma ferramenta do Architect está selecionada.
/// </summary>
[HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.ShowAreaMarker))]
internal static class SemCirculoDaBancada
{
    private static bool Prefix(CraftingStation __instance)
    {
        var ferramenta = Tools.Selected();
        var ferramentaArchitect = ferramenta == Tools.PlanName ||
                                  ferramenta == Tools.DismantleName ||
                                  ferramenta == Tools.CopyName;

        if (ferramentaArchitect && __instance.m_areaMarker != null && __instance.m_areaMarker.activeSelf)
            __instance.m_areaMarker.SetActive(false);

        // Returning false skips the original ShowAreaMarker, so the circle never reappears while
        // one of these three tools is selected.
        return !ferramentaArchitect;
    }
}

/// <summary>
/// Bloqueia a entrada do jogador enquanto a vista de cima está bloqueando.
/// </summary>
[HarmonyPatch]
internal static class SemMarteloNoMapa
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(Player), "TakeInput");
    }

    /// <summary>
    /// Skips the patch when TakeInput cannot be found, so patching does not fail.
    /// </summary>
    private static bool Prepare()
    {
        return AccessTools.Method(typeof(Player), "TakeInput") is not null;
    }

    private static void Postfix(ref bool __result)
    {
        // Only ever forces false; input is never enabled here.
        if (VistaCima.Bloqueando)
            __result = false;
    }
}
