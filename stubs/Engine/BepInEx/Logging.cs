// Stand-in for BepInEx.Logging: named log sources writing "[Level: Source] text" lines to the console.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to the console, while BepInEx passes each entry to its registered log
        /// listeners.
        /// </summary>
        void Write(string level, object data) { System.Console.WriteLine("[" + level + ": " + SourceName + "] " + data); }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
    }

    public static partial class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }
    }
}
