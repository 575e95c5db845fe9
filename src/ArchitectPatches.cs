/*
 * Harmony patches that hook game methods to add the mod's workbench behaviour and to guard its
 * tools. Workbenches that are build benches, or that come from a build, get new hover text. Using
 * them opens the mod's menus instead of the crafting station. Tool pieces are refused by both
 * placement paths, pieces tied to a build or dismantle stay supported, and attack inputs are
 * cleared while a build mode is active. Each prefix returns true to let the game's method run and
 * false to skip it, setting __result where the caller reads one.
 */
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Architect
{
    [HarmonyPatch(typeof(CraftingStation), "GetHoverText")]
    internal static class BuildBenchText
    {
        private static void Postfix(CraftingStation __instance, ref string __result)
        {
            // Build benches are checked first, so their text wins over every workbench rule below.
            // The text goes through Text.T and is then localised.
            if (BuildBench.Eh(__instance.GetComponent<Piece>()))
            {
                __result = Localization.instance.Localize(Text.T(
                    BuildBench.Text(__instance.GetComponent<Piece>())));
                return;
            }
            // Only workbenches that came from a build.
            if (__instance.m_name != "$piece_workbench" || !BauDaObra.DaObra(__instance)) return;

            if (BenchRequest.IsDismantle(__instance.GetComponent<Piece>()))
            {
                __result = Localization.instance.Localize(Text.T(
                    "Deconstruction bench\n[<color=yellow><b>$KEY_Use</b></color>] Check deconstruction request"));
                return;
            }

            string line = Build.BenchText();
            // Text from Build.BenchText, when not null, replaces the whole hover text and takes
            // priority over the planning-table rename.
            if (line != null) { __result = Localization.instance.Localize(Text.T(line)); return; }

            // Only the localised workbench name inside the game's text is swapped, so the rest of
            // the hover prompt is kept.
            if (__instance.GetComponent<VisualDaObra>() != null)
                __result = __result.Replace(
                    Localization.instance.Localize("$piece_workbench"), Text.T("Planning table"));
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "Interact")]
    internal static class BenchQuestion
    {
        private static bool Prefix(CraftingStation __instance, Humanoid user, bool repeat, ref bool __result)
        {
            // Null users and other players fall through to the game's normal interaction.
            if (user == null || user != Player.m_localPlayer) return true;
            // Other crafting stations are left to the game, so neither the build-bench nor the
            // build-area handling below applies to them.
            if (__instance.m_name != "$piece_workbench") return true;

            if (BuildBench.Eh(__instance.GetComponent<Piece>()))
            {
                if (!repeat) BuildBench.Interact(__instance.GetComponent<Piece>());
                // A held-down repeat does nothing and reports false; only the first press reports
                // the interaction as handled.
                __result = !repeat;
                return false;
            }

            if (BauDaObra.DaObra(__instance))
            {
                if (!repeat)
                {
                    Piece self = __instance.GetComponent<Piece>();
                    if (BenchRequest.IsDismantle(self))
                    {
                        // A dismantle bench opens the menu on itself and becomes
                        // BuildBench.Active. Other built benches need an available build bench and
                        // open the menu on the current active one.
                        BuildBench.Active = self;
                        BuildBenchMenu.Open(self);
                    }
                    else if (BuildBench.Available())
                    {
                        BuildBenchMenu.Open(BuildBench.Active);
                    }
                    else
                    {
                        Plugin.Avisar("Use the construction bench to open the actions.");
                    }
                }
                __result = !repeat;
                return false;
            }

            // Any other workbench inside the pinned build's area also asks to build.
            if (!repeat && Build.Bench(false))
            {
                // Build.Bench(false) took the interaction, so it is reported handled and the
                // crafting menu never opens. On a repeat, or a false result, the game's Interact
                // runs.
                __result = true;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class RegisterChest
    {
        // Inert: its twin RegistrarBau (Plugin.cs) registers the built chest copy, BauDaObra.
        private static bool Prepare() => false;

        private static void Postfix()
        {
            BauDaObra.Modelo();
        }
    }

    // The mod's tool entries are never placed as pieces.
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class DoNotPlaceTool
    {
        private static bool Prefix(Piece piece, ref bool __result)
        {
            // Setting __result to false makes the placement attempt report failure to its caller.
            if (piece == null || !Tools.IsTool(piece.m_name)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class NeverPlaces
    {
        private static bool Prefix(Piece piece)
        {
            // Returning false skips PlacePiece for tools, while every other piece places normally.
            return piece == null || !Tools.IsTool(piece.m_name);
        }
    }

    // Pieces held by an upgrade, or inside an active build area or
    // dismantle circle, count as supported.
    [HarmonyPatch(typeof(WearNTear), "HaveSupport")]
    internal static class HoldBuild
    {
        private static void Postfix(WearNTear __instance, ref bool __result)
        {
            // The postfix can only turn unsupported into supported, never the reverse.
            if (__result || __instance == null) return;
            if (BuildUpgrade.Holding(__instance)) { __result = true; return; }
            Vector3 where = __instance.transform.position;
            // The build area and the dismantle circle only count while their Holding flag is set.
            if ((Build.Holding && Build.InArea(where)) || (Dismantle.Holding && Dismantle.InCircle(where))) __result = true;
        }
    }

    // Primary and secondary attacks are blocked while aiming a build,
    // copying a blueprint, or selecting an upgrade.
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class BlocksAttack
    {
        private static void Prefix(ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            // Clearing the ref arguments before SetControls runs drops all four attack inputs for
            // that call.
            if (!Build.Aiming && !CopyBlueprint.IsActive && !Tools.CopyInHand() && !PlanUpgrade.Selecting) return;
            attack = false; attackHold = false;
            secondaryAttack = false; secondaryAttackHold = false;
        }
    }
}
