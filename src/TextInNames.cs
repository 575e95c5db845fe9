using HarmonyLib;

namespace Architect
{
  /// <summary>
  /// Every localized string, whatever its key, passes through Text.Name.
  /// </summary>
  [HarmonyPatch(typeof(Localization), nameof(Localization.Localize), new[] { typeof(string) })]
  internal static class TextInNames
  {
    // Texto.Nome (pt -> en, off a Portuguese game) stands for the twin TextoNosNomes, which stays
    // out of the build: the Portuguese-named built copies (BauDaObra, MobiliaDaObra...) keep their
    // names in the game's language too.
    private static void Postfix(ref string __result) => __result = Text.Name(Texto.Nome(__result));
  }
}
