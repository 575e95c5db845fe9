using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Architect
{
    // Ultima camada, aplicada sempre que o inventario redesenha: pinta de
    // verde os itens que somados chegam ao que a obra pede.
    // Como e por cima do desenho vanilla, pega tudo: barra rapida, todas as
    // abas e todos os baus do inventario.
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class Verde
    {
        /// <summary>
        /// Each reflected member may be null if the game's field names change; Postfix then returns
        /// before touching any slot.
        /// </summary>
        private static readonly FieldInfo fInv = AccessTools.Field(typeof(InventoryGrid), "m_inventory");
        private static readonly FieldInfo fElementos = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        private static readonly Type tEl = AccessTools.Inner(typeof(InventoryGrid), "Element");
        private static readonly FieldInfo fGo = tEl != null ? AccessTools.Field(tEl, "m_go") : null;
        private static readonly FieldInfo fPos = tEl != null ? AccessTools.Field(tEl, "m_pos") : null;
        private static readonly FieldInfo fQtd = tEl != null ? AccessTools.Field(tEl, "m_amount") : null;

        /// <summary>
        /// Keeps each graphic's first seen color, so a slot that stops qualifying returns to that
        /// color instead of staying green.
        /// </summary>
        private static readonly Dictionary<Graphic, Color> original = new Dictionary<Graphic, Color>();
        private static readonly Color fundoVerde = new Color(0.15f, 0.65f, 0.2f, 0.85f);
        private static readonly Color numeroVerde = new Color(0.45f, 1f, 0.45f, 1f);

        private static void Pintar(Graphic g, bool verde, Color cor)
        {
            if (g == null) return;
            if (!original.TryGetValue(g, out Color orig))
            {
                orig = g.color;
                original[g] = orig;
            }
            // Repainting always starts from the stored original, so repeated redraws never stack
            // tints.
            g.color = verde ? cor : orig;
        }

        private static void Postfix(InventoryGrid __instance)
        {
            if (fInv == null || fElementos == null || fGo == null || fPos == null) return;
            var inv = fInv.GetValue(__instance) as Inventory;
            var elementos = fElementos.GetValue(__instance) as IList;
            if (elementos == null) return;

            // Pintar aqui garante que a grade fique no estado atual a cada
            // redesenho, inclusive ao virar entre as abas do inventario.
            bool eBau = Pilhas.EhBau(inv);

            // Set only when the grid has an inventory to read slots from; otherwise every slot
            // is painted with its original color.
            bool vinculado = inv != null;
            foreach (var el in elementos)
            {
                var go = fGo.GetValue(el) as GameObject;
                if (go == null) continue;

                bool v = false;
                if (vinculado)
                {
                    Vector2i p = (Vector2i)fPos.GetValue(el);
                    ItemDrop.ItemData slot = inv.GetItemAt(p.x, p.y);
                    if (slot != null)
                    {
                        int pede = Obra.Pede(slot.m_shared.m_name);
                        // A slot counts only when the project asks for at least one of that item
                        // and the displayed total reaches the amount asked, for example 10 asked
                        // and 12 shown.
                        v = pede > 0 && Obra.TotalExibido(slot.m_shared.m_name) >= pede;
                    }
                }

                Pintar(go.GetComponent<Image>(), v, fundoVerde);
                // The amount field is optional; without it only the background is painted.
                var qtd = fQtd != null ? fQtd.GetValue(el) as Graphic : null;
                Pintar(qtd, v, numeroVerde);

                // Num bau, item empilhavel mostra o numero puro da pilha.
                // Unico numero a tocar, somente no bau.
                if (eBau && qtd != null)
                {
                    Vector2i p = (Vector2i)fPos.GetValue(el);
                    ItemDrop.ItemData slot = inv.GetItemAt(p.x, p.y);
                    // Only stackable items get their text replaced, so single items keep whatever
                    // the vanilla grid wrote.
                    if (slot != null && slot.m_shared.m_maxStackSize > 1)
                    {
                        // The text property is looked up by reflection so any Graphic subtype that
                        // exposes text works.
                        var tp = qtd.GetType().GetProperty("text");
                        if (tp != null) tp.SetValue(qtd, slot.m_stack.ToString(), null);
                    }
                }
            }
        }
    }
}
