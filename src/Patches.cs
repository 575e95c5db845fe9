/*
 * Harmony patches that reroute game behaviour through Texto and Transito. Every localized string
 * is passed through Texto.Nome. Each newly created network object whose ZDO yields a non-empty
 * mark is handed to Transito.Sumir. Objects for which Transito.Protegida returns true skip wear,
 * damage and removal, cannot be dismantled, and are left out of radius piece searches.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
    [HarmonyPatch(typeof(Localization), "Localize", new[] { typeof(string) })]
    internal static class TextoNosNomes
    {
        private static void Postfix(ref string __result) => __result = Texto.Nome(__result);
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    internal static class TransitoAoCriar
    {
        private static void Postfix(ZDO zdo, GameObject __result)
        {
            if (__result == null || zdo == null) return;
            // A blank mark means nothing to apply, so only a marked object reaches Sumir.
            string marca = Transito.MarcaDe(zdo);
            if (marca != "") Transito.Sumir(__result, marca);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
    internal static class TransitoSemDesgaste
    {
        /// <summary>
        /// Returning false skips the original UpdateWear: inactive or protected objects take no
        /// wear, while a null instance lets the original run.
        /// </summary>
        private static bool Prefix(WearNTear __instance) =>
            __instance == null
            || (__instance.gameObject.activeInHierarchy && !Transito.Protegida(__instance.gameObject));
    }

    [HarmonyPatch(typeof(WearNTear), "Damage")]
    internal static class TransitoSemDano
    {
        private static bool Prefix(WearNTear __instance) => !Transito.Protegida(__instance.gameObject);
    }

    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    internal static class TransitoSemDanoRede
    {
        /// <summary>
        /// Patching RPC_Damage as well as Damage covers damage that arrives over the network, not
        /// just locally applied damage.
        /// </summary>
        private static bool Prefix(WearNTear __instance) => !Transito.Protegida(__instance.gameObject);
    }

    [HarmonyPatch(typeof(WearNTear), "Remove")]
    internal static class TransitoSemRemover
    {
        private static bool Prefix(WearNTear __instance) => !Transito.Protegida(__instance.gameObject);
    }

    [HarmonyPatch(typeof(Piece), "CanBeRemoved")]
    internal static class TransitoNaoDesmonta
    {
        private static void Postfix(Piece __instance, ref bool __result)
        {
            // This only turns a true result into false, so it never makes a piece removable that
            // the game refused.
            if (__result && Transito.Protegida(__instance.gameObject)) __result = false;
        }
    }

    [HarmonyPatch(typeof(Piece), "GetAllPiecesInRadius")]
    internal static class TransitoForaDasBuscas
    {
        /// <summary>
        /// Drops inactive or protected pieces from the caller's list in place; null entries are
        /// kept.
        /// </summary>
        private static void Postfix(List<Piece> pieces) => pieces.RemoveAll(p =>
            p != null && (!p.gameObject.activeInHierarchy || Transito.Protegida(p.gameObject)));
    }

    [HarmonyPatch(typeof(Piece), "GetAllComfortPiecesInRadius")]
    internal static class TransitoForaDoConforto
    {
        /// <summary>
        /// Unlike the general search, protected pieces that are active still count here; only
        /// inactive ones are dropped.
        /// </summary>
        private static void Postfix(List<Piece> pieces) => pieces.RemoveAll(p =>
            p != null && !p.gameObject.activeInHierarchy);
    }
}
