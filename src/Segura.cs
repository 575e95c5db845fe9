using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Architect {
    // Garante que o ghost de colocação do jogo não apareça enquanto uma ferramenta
    // da Architect estiver ativa. Isso resolve os casos em que o ghost de
    // colocação do jogo reapareceria na mira mesmo com a ferramenta selecionada.
    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    static class Segura {
        /// <summary>
        /// Resolved once by name; if the field is missing, fGhost stays null and the prefix still
        /// blocks placement without hiding anything.
        /// </summary>
        static readonly FieldInfo fGhost = AccessTools.Field(typeof(Player), "m_placementGhost");

        static bool Prefix(Player __instance) {
            bool ativa = Tools.AnySelected() || Build.Aiming || Build.Phase == Phase.Constructing;
            // With no tool, aim or build phase active, the game's own placement update runs
            // unchanged.
            if (!ativa) return true;

            // Mata o ghost nativo a cada frame enquanto uma ferramenta nossa estiver ativa
            GameObject g = fGhost != null ? fGhost.GetValue(__instance) as GameObject : null;
            // Hidden every frame because something else may reactivate it.
            if (g != null) g.SetActive(false);

            return false; // bloqueia o UpdatePlacement nativo (ele recriaria o ghost)
        }
    }
}
