/*
 * Recolors inventory slots after each InventoryGrid.UpdateGui. A slot whose item name has a
 * positive Build.Asks count, and a Build.TotalShown of at least that count, gets a green
 * background and green amount text. Every other slot gets back the colors it had before. The
 * grid's private inventory, element list and per-element fields are reached by reflection, and the
 * postfix quits if a required one was not found. In inventories that Piles.IsChest accepts,
 * stackable items also show their raw stack count as the amount text.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Architect
{
  [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
  internal static class Green
  {
    private static readonly FieldInfo fInv =
      AccessTools.Field(typeof(InventoryGrid), "m_inventory");
    private static readonly FieldInfo fElements =
      AccessTools.Field(typeof(InventoryGrid), "m_elements");
    private static readonly System.Type tEl =
      AccessTools.Inner(typeof(InventoryGrid), "Element");
    private static readonly FieldInfo fGo =
      tEl != null ? AccessTools.Field(tEl, "m_go") : null;
    private static readonly FieldInfo fPos =
      tEl != null ? AccessTools.Field(tEl, "m_pos") : null;
    private static readonly FieldInfo fQty =
      tEl != null ? AccessTools.Field(tEl, "m_amount") : null;

    /// <summary>
    /// Color each Graphic had the first time Paint saw it; later calls restore this value rather
    /// than any green applied since.
    /// </summary>
    private static readonly Dictionary<Graphic, Color> original =
      new Dictionary<Graphic, Color>();

    private static readonly Color greenDepth = new Color(0.15f, 0.65f, 0.2f, 0.85f);
    private static readonly Color greenNumber = new Color(0.45f, 1f, 0.45f, 1f);

    private static void Paint(Graphic g, bool green, Color cor)
    {
      if (g == null) return;
      Color o;
      if (!original.TryGetValue(g, out o))
      {
        o = g.color;
        original[g] = o;
      }
      g.color = green ? cor : o;
    }

    private static void Postfix(InventoryGrid __instance)
    {
      if (fInv == null || fElements == null || fGo == null || fPos == null)
        return;
      var inv = fInv.GetValue(__instance) as Inventory;
      var lista = fElements.GetValue(__instance) as IList;
      if (lista == null) return;

      var chest = Piles.IsChest(inv);
      foreach (var e in lista)
      {
        var go = fGo.GetValue(e) as GameObject;
        if (go == null) continue;
        var verdePai = false;
        if (inv != null)
        {
          var at = (Vector2i)fPos.GetValue(e);
          var slot = inv.GetItemAt(at.x, at.y);
          if (slot != null)
          {
            int asks = Build.Asks(slot.m_shared.m_name);
            // Example: Asks 10 with 12 shown turns the slot green, while Asks 0 never does,
            // whatever is shown.
            verdePai = asks > 0 && Build.TotalShown(slot.m_shared.m_name) >= asks;
          }
        }
        Paint(go.GetComponent<Image>(), verdePai, greenDepth);
        // The amount field is optional: without it only the background is painted.
        var qty = fQty != null ? fQty.GetValue(e) as Graphic : null;
        Paint(qty, verdePai, greenNumber);

        if (chest && qty != null)
        {
          var pos = (Vector2i)fPos.GetValue(e);
          var meu = inv.GetItemAt(pos.x, pos.y);
          if (meu != null && meu.m_shared.m_maxStackSize > 1)
          {
            var p = qty.GetType().GetProperty("text");
            if (p != null) p.SetValue(qty, meu.m_stack.ToString(), null);
          }
        }
      }
    }
  }
}
