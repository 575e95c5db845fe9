/*
 * When Owner.Admin is true, forces PrivateArea.CheckAccess to return true and skips the original
 * method.
 */
using HarmonyLib;

namespace Architect
{
    [HarmonyPatch(typeof(PrivateArea), "CheckAccess")]
    internal static class AdminPassaPeloWard
    {
        private static bool Prefix(ref bool __result)
        {
            if (!Owner.Admin) return true;
            __result = true; return false;
        }
    }
}
