/*
 * Appends lines to the file named by Arquivo, each stamped with clock time and the elapsed
 * milliseconds of a stopwatch started at type initialization; a null Arquivo turns it off and
 * write failures are ignored.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Architect
{
    internal static class Rastro
    {
        internal static string Arquivo;
        private static readonly Stopwatch relogio = Stopwatch.StartNew();
        internal static void Marca(string s)
        {
            if (Arquivo == null) { return; }
            try { File.AppendAllText(Arquivo, DateTime.Now.ToString("HH:mm:ss.fff") + " [" + relogio.ElapsedMilliseconds + "] " + s + Environment.NewLine); } catch { }
        }
    }
}
