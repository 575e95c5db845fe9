using HarmonyLib;
using UnityEngine;

namespace Architect;

// The bench model costs what the real workbench costs, and only while the menu is open; tool pieces follow their
// visibility setting.
[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new System.Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
internal static class KnownTool
{
	// Runs after RecipeGate's postfix, so this result replaces its answer.
	[HarmonyPriority(Priority.Last)]
	[HarmonyAfter("aldarix.recipegate")]
	private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
	{
		if (BuildBench.Model(piece))
		{
			// Outside the menu the model is never affordable; inside, it answers as the real
			// workbench would.
			__result = BuildBench.InMenu && __instance.HaveRequirements(BuildBench.Base, mode);
		}
		else if (piece != null && Tools.IsTool(piece.m_name))
		{
			// For tool pieces only the visibility setting counts.
			__result = Tools.Visible(piece.m_name);
		}
	}
}

// The same rule for the piece table's availability check.
[HarmonyPatch(typeof(PieceTable), nameof(PieceTable.IsPieceAvailable))]
internal static class AvailableTool
{
	[HarmonyAfter("aldarix.recipegate")]
	[HarmonyPriority(Priority.Last)]
	private static void Postfix(Piece piece, ref bool __result)
	{
		if (BuildBench.Model(piece))
		{
			// Only the open menu decides here; cost is not checked.
			__result = BuildBench.InMenu;
		}
		else if (piece != null && Tools.IsTool(piece.m_name))
		{
			__result = Tools.Visible(piece.m_name);
		}
	}
}
