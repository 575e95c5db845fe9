// Stand-in for the RecipeGate mod (plug-in id "aldarix.recipegate"): only the members that Architect reaches by
// reflection (Gate.cs, BenchInRecipeGate.cs, ArchitectServer/Validation.cs).
// Its own config decides: "Enabled" switches it on, "Locked pieces" lists the prefab names that stay locked.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace RecipeGate
{
    [BepInPlugin("aldarix.recipegate", "RecipeGate", "1.0.0")]
    public class RecipeGatePlugin : BaseUnityPlugin
    {
        private static ConfigEntry<bool> enabled;

        private void Awake()
        {
            enabled = Config.Bind("General", "Enabled", true, "Gate the recipes");
            ConfigEntry<string> locked = Config.Bind("General", "Locked pieces", "", "Prefab names kept locked, comma separated");
            Mapa.Carregar(locked.Value);
        }

        public static bool Ligado() { return enabled != null && enabled.Value; }
    }

    public static class Mapa
    {
        public static bool Pronto;
        internal static readonly HashSet<string> Trancadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal static void Carregar(string lista)
        {
            Trancadas.Clear();
            foreach (string nome in (lista ?? "").Split(','))
                if (nome.Trim().Length > 0) Trancadas.Add(nome.Trim());
            Pronto = true;
        }
    }

    public static class Trava
    {
        public static bool TrancadaPeca(Piece peca)
        {
            return peca != null && Mapa.Trancadas.Contains(peca.gameObject.name);
        }
    }
}
