using System;
using System.Diagnostics;
using System.IO;

namespace Architect.Tests
{
    /// <summary>Runs the host example (stubs/Host) on a script in a fresh root folder, as the README's start command does.</summary>
    internal sealed class HostRun : IDisposable
    {
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "architect-test-" + Guid.NewGuid().ToString("N"));

        internal HostRun() { Directory.CreateDirectory(Root); }

        /// <summary>Runs the script and returns all the host printed.</summary>
        internal string Run(string script)
        {
            string bin = AppContext.BaseDirectory.TrimEnd('/', '\\');
            string config = Path.GetFileName(Path.GetDirectoryName(bin));
            string repo = Path.GetFullPath(Path.Combine(bin, "..", "..", "..", ".."));
            string host = Path.Combine(repo, "stubs", "Host", "bin", config, Path.GetFileName(bin), "Host.dll");
            string file = Path.Combine(Root, "script.txt");
            File.WriteAllText(file, script);
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (string a in new[] { host, "--root", Path.Combine(Root, "game"), file }) info.ArgumentList.Add(a);
            using Process p = Process.Start(info);
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(240000)) { p.Kill(true); throw new TimeoutException("host did not finish"); }
            return Seen(output + err.Result);
        }

        /// <summary>The output, unless an `until` of the script never saw its text.</summary>
        internal static string Seen(string output)
            => output.Contains("until: not seen") ? throw new TimeoutException(output) : output;

        internal string File_(string relative) => Path.Combine(Root, "game", relative);

        public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
    }
}
