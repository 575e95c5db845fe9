using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Architect;

// While a radius is adjusted, a selection is made or the selector is open, the wheel belongs to the tool, so the
// camera reads zero instead of zooming.
[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
internal static class BuildRadiusCamera
{
	/// <summary>
	/// Any of these states hides the wheel from the camera; otherwise the real reading passes
	/// through.
	/// </summary>
	private static float RotateCamera()
	{
		return Dismantle.AdjustingRadius || CopyBlueprint.AdjustingRadius || PlanUpgrade.Selecting || Selector.IsOpen
			? 0f
			: ZInput.GetMouseScrollWheel();
	}

	private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
	{
		// The substitute sits on the reading itself.
		var scroll = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel));
		var stop = AccessTools.Method(typeof(BuildRadiusCamera), nameof(RotateCamera));

		foreach (var i in code)
		{
			if (i.Calls(scroll))
			{
				// The replacement takes no arguments and returns a float, so it must match the
				// stack use of the call it replaces.
				i.opcode = OpCodes.Call;
				i.operand = stop;
			}

			yield return i;
		}
	}
}
