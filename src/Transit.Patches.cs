/*
 * Harmony patches that keep Transit-protected objects out of the game's normal handling. A newly
 * created object whose ZDO carries a Transit mark is handed to Transit.Vanish. Protected pieces
 * skip wear, local and networked damage, and removal; they also report that they cannot be
 * dismantled and are dropped from radius searches. Each Prefix returning false skips the original
 * method.
 */
using HarmonyLib;
using UnityEngine;

namespace Architect
{
  [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
  internal static class TransitOnCreate
  {
    private static void Postfix(ZDO zdo, GameObject __result)
    {
      if (__result == null || zdo == null) return;
      var pile = Transit.MarkOf(zdo);
      if (pile != "") Transit.Vanish(__result, pile);
    }
  }

  [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
  internal static class TransitNoWear
  {
    /// <summary>
    /// A null instance still runs the original, while an inactive or protected one skips wear.
    /// </summary>
    private static bool Prefix(WearNTear __instance) =>
      __instance == null ||
      (__instance.gameObject.activeInHierarchy && !Transit.Protected(__instance.gameObject));
  }

  [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
  internal static class TransitNoDamage
  {
    private static bool Prefix(WearNTear __instance) =>
      !Transit.Protected(__instance.gameObject);
  }

  [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
  internal static class TransitNoDamageNet
  {
    private static bool Prefix(WearNTear __instance) =>
      !Transit.Protected(__instance.gameObject);
  }

  [HarmonyPatch(typeof(WearNTear), "Remove")]
  internal static class TransitNoRemove
  {
    private static bool Prefix(WearNTear __instance) =>
      !Transit.Protected(__instance.gameObject);
  }

  [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
  internal static class TransitNoDismantle
  {
    private static void Postfix(Piece __instance, ref bool __result)
    {
      // Only turns a true result into false, so pieces the game already refuses stay refused.
      if (__result && Transit.Protected(__instance.gameObject)) __result = false;
    }
  }

  [HarmonyPatch(typeof(Piece), nameof(Piece.GetAllPiecesInRadius))]
  internal static class TransitOutsideSearches
  {
    private static void Postfix(System.Collections.Generic.List<Piece> pieces) =>
      pieces.RemoveAll(p => p != null &&
        (!p.gameObject.activeInHierarchy || Transit.Protected(p.gameObject)));
  }

  [HarmonyPatch(typeof(Piece), nameof(Piece.GetAllComfortPiecesInRadius))]
  internal static class TransitOutsideComfort
  {
    /// <summary>
    /// Unlike the general search, comfort lists drop only inactive pieces, so protected but active
    /// pieces still count; null entries are kept in both lists.
    /// </summary>
    private static void Postfix(System.Collections.Generic.List<Piece> pieces) =>
      pieces.RemoveAll(p => p != null && !p.gameObject.activeInHierarchy);
  }
}
