/*
 * Writes text files by swapping in a fully written temporary copy, and counts how many pieces each
 * build action may touch. Count builds one tally; HowMany reads one of its counters and Reason
 * turns a zero count into a message.
 */
using System;
using System.IO;

namespace Architect
{
    internal static class FileActionsRule
    {
        internal static void Save(string file, string content, string backup = null)
        {
            // The target is touched only after the whole content is on disk; File.Replace swaps
            // the temporary file in and keeps the previous copy at backup when one is given.
            string temporary = file + ".tmp";
            File.WriteAllText(temporary, content);
            if (File.Exists(file)) File.Replace(temporary, file, backup, true);
            else File.Move(temporary, file);
        }
    }

    internal static class BuildActionsRule
    {
        internal const string NoPieces = "No pieces in the area";

        internal static ActionsCountdown Count(System.Collections.Generic.IList<PieceInfo> pieces, bool admin)
        {
            ActionsCountdown c = new ActionsCountdown();
            if (pieces == null) return c;
            foreach (PieceInfo p in pieces) {
                c.Total++;
                if (p.Your) c.Yours++;
                // Benches add to Total and Yours but to no action count.
                if (p.Bench) continue;
                bool allowed = p.Your || admin;
                // Vehicles never count for Dismantle and piles never count for Copy, so a vehicle
                // you own adds one to Copy and Refresh only.
                if (allowed && !p.Vehicle) c.Dismantle++;
                if (allowed && !p.Pile) c.Copy++;
                if (allowed) c.Refresh++;
            }
            return c;
        }

        internal static int HowMany(BuildAction a, ActionsCountdown c)
        {
            // Any action other than Refresh or Copy reads the Dismantle count.
            return a == BuildAction.Refresh ? c.Refresh : a == BuildAction.Copy ? c.Copy : c.Dismantle;
        }

        internal static string Reason(BuildAction a, ActionsCountdown c)
        {
            return HowMany(a, c) <= 0 ? NoPieces : null;
        }
    }
}
