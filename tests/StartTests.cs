using System.IO;
using Xunit;

namespace Architect.Tests
{
    public class StartTests
    {
        // The plug-in loads; once an own construction bench stands near the player, the hammer offers the
        // Architect tools; quitting removes them.
        [Fact]
        public void PluginLoadsAndToolsShowInTheHammerNearAnOwnBench()
        {
            using var host = new HostRun();
            string o = host.Run("frames 5\nscreen\nplace Construction bench 3 0 3\nframes 60\nscreen\nquit\n");
            Assert.Contains("Architect 0.23.34 carregado; blueprints em", o);
            Assert.True(Directory.Exists(host.File_("Architect")));
            string[] parts = o.Split("> place");
            Assert.DoesNotContain("Architect: Build", parts[0].Substring(parts[0].IndexOf("> screen")));
            Assert.Contains("placed Construction bench", parts[1]);
            Assert.Matches(@"build menu Building.*Architect: Build.*Construction bench", parts[1]);
            Assert.Contains("Architect: Select build", parts[1]);
        }
    }
}
