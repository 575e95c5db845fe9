using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace Architect;

// When RecipeGate is installed, its lock check is asked about the real workbench piece instead of the bench model.
// Both known spellings of that check are supported.
[HarmonyPatch]
internal static class BenchInRecipeGate
{
	/// <summary>
	/// The patch is skipped when the plugin or both methods are absent.
	/// </summary>
	private static bool Prepare() => Target() != null;

	private static MethodBase? Target()
	{
		if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("aldarix.recipegate", out var info) ||
			info.Instance == null) return null;

		var assembly = info.Instance.GetType().Assembly;

		var gate = assembly.GetType("RecipeGate.Gate", false);
		var method = gate == null
			? null
			: AccessTools.Method(gate, "IsPieceLocked", new[] { typeof(Piece) });
		// The first spelling is used when present; the second is tried only otherwise.
		if (method != null) return method;

		var trava = assembly.GetType("RecipeGate.Trava", false);
		return trava == null
			? null
			: AccessTools.Method(trava, "TrancadaPeca", new[] { typeof(Piece) });
	}

	private static void Prefix(ref Piece __0)
	{
		// The argument is taken by position since the two spellings may name it differently.
		// Without a base piece the model passes unchanged.
		if (BuildBench.Model(__0) && BuildBench.Base != null) __0 = BuildBench.Base;
	}

	private static IEnumerable<MethodBase> TargetMethods()
	{
		var target = Target();

		// Yields at most one method.
		if (target != null) yield return target;
	}
}
