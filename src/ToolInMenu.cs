/*
 * After PieceTable.UpdateAvailable runs, this postfix edits the table's available-piece set and
 * per-category lists through reflection. Pieces from Tools.TablePieces with false are removed
 * everywhere. Pieces from the call with true are added to the set and placed in each category list
 * right after that list's first repair piece, keeping their order.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

// This patch works on the piece set, not on a piece. Architect puts its own tools right after the repair piece
// without replacing the native list.

namespace Architect;

[HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
internal static class ToolInMenu
{
  private static readonly FieldInfo fAvail = AccessTools.Field(typeof(PieceTable), "m_availablePieces");
  private static readonly FieldInfo fPerTab = AccessTools.Field(typeof(PieceTable), "m_availablePiecesByCategory");

  /// <summary>
  /// Runs last and after the named patch, so its removals and insertions apply on top of what those
  /// postfixes left.
  /// </summary>
  [HarmonyPriority(Priority.Last)]
  [HarmonyAfter("aldarix.recipegate")]
  private static void Postfix(PieceTable __instance)
  {
    List<Piece> ours = Tools.TablePieces(__instance, true);
    List<Piece> theirs = Tools.TablePieces(__instance, false);

    HashSet<Piece>? total = fAvail != null ? fAvail.GetValue(__instance) as HashSet<Piece>
                                               : null;
    List<List<Piece>>? perTab = fPerTab != null
        ? fPerTab.GetValue(__instance) as List<List<Piece>>
        : null;

    if (total != null)
    {
      foreach (Piece t in theirs)
      {
        total.Remove(t);
      }
    }

    if (perTab != null)
    {
      foreach (List<Piece>? tab in perTab)
      {
        if (tab != null)
        {
          foreach (Piece t in theirs)
          {
            tab.Remove(t);
          }
        }
      }
    }

    // Removal comes before this check, so the false-list pieces are stripped even when there is
    // nothing to add.
    if (ours.Count == 0)
    {
      return;
    }

    if (total != null)
    {
      foreach (Piece t in ours)
      {
        total.Add(t);
      }
    }

    if (perTab == null) return;

    foreach (List<Piece> tab in perTab)
    {
      if (tab == null) continue;

      // Tabs without a repair piece get no tools.
      int pos = -1;
      for (int i = 0; i < tab.Count; i++)
      {
        if (tab[i] != null && tab[i].m_repairPiece)
        {
          pos = i + 1;
          break;
        }
      }

      if (pos < 0) continue;

      foreach (Piece t in ours)
      {
        // A tool already in the tab, for example from an earlier UpdateAvailable, moves pos past
        // itself and is not inserted again. With tab [R, A] and tools [X, Y], the first run gives
        // [R, X, Y, A]. A second run finds X at 1 and Y at 2, so nothing is duplicated.
        int already = tab.IndexOf(t);
        if (already >= 0)
        {
          pos = already + 1;
          continue;
        }

        tab.Insert(Mathf.Min(pos, tab.Count), t);
        pos++;
      }
    }
  }
}
