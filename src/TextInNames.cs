using HarmonyLib;

namespace Architect
{
  /// <summary>
  /// Every localized string, whatever its key, passes through Text.Name.
  /// </summary>
  [HarmonyPatch(typeof(Localization), nameof(Localization.Localize), new[] { typeof(string) })]
  internal static class TextInNames
  {
    private static void Postfix(ref string __result) => __result = Text.Name(__result);
  }
}
