using System;
using System.Diagnostics;
using System.IO;

namespace Architect {
  // Local persistent trail; nothing is written while File is null.
  static class Trail {
    internal static string File;
    static readonly Stopwatch clock = Stopwatch.StartNew();
    internal static void Tag(string s) {
      if (File == null) return;
      // Write errors are swallowed, so the trail never breaks the caller. The bracketed value is
      // milliseconds since the class was first used.
      try { System.IO.File.AppendAllText(File, DateTime.Now.ToString("HH:mm:ss.fff") + " [" + clock.ElapsedMilliseconds + "] " + s + Environment.NewLine); } catch (Exception) {}
    }
  }
}
