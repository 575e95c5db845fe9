/*
 * Runs the server plugin end to end. Most tests start a dedicated server and a scripted player as
 * two host processes over loopback, edit the server's cfg and areas files while they run, and then
 * match both logs. The last two tests host the server inside the test process, send it dismantle
 * requests directly and catch each yes or no as it leaves. A Pair owns a temp directory, both
 * processes and their captured output. The static replies list is filled by InProcess's hook and
 * cleared and read by Dismantle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ArchitectServer;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using Xunit;
using ServerPlugin = ArchitectServer.Plugin;

namespace Architect.Tests
{
    /// <summary>
    /// The in-process tests share static plugin settings and the replies list. xUnit runs the tests
    /// of one class one after another, which keeps them from interleaving.
    /// </summary>
    public class ServerTests
    {
        // ---- a dedicated server and a player on it, each a host process started as the README says ----
        sealed class Pair : IDisposable
        {
            /// <summary>
            /// Temp root holding the server tree, the client tree and the script. Dispose removes
            /// it only after both processes are killed.
            /// </summary>
            readonly HostRun dir = new HostRun();
            /// <summary>
            /// A free loopback port chosen once in the constructor; the server listens on it and
            /// the client connects to it.
            /// </summary>
            readonly int port;
            /// <summary>
            /// Stay null until StartServer and StartClient run, which is why Dispose checks for
            /// null.
            /// </summary>
            Process server, client;
            /// <summary>
            /// Filled from the processes' reader threads, so every append and every read locks on
            /// the builder itself.
            /// </summary>
            readonly StringBuilder serverOut = new StringBuilder(), clientOut = new StringBuilder();

            // The server's Fire area (BraleRex): x and z from -16 to 16, where the bench may stand.
            internal const string Fire = "bralerex 1\narea fire Spawn\nr -2 -2-1\nr -1 -2-1\nr 0 -2-1\nr 1 -2-1\nend\n";

            /// <summary>
            /// The first line of cfg is the file name it is saved under in the server's config
            /// folder, and the rest is its body. A blueprint, when given, goes into the client's
            /// PlanBuild folder. With fire false no areas file is written, so the server has to
            /// create its own.
            /// </summary>
            internal Pair(string cfg, string blueprint = null, bool fire = true)
            {
                // Binding port 0 lets the OS pick a free port, which is read before the listener
                // stops so the server can bind it.
                var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                l.Start();
                port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                if (fire) Write(Areas, Fire);
                // The cfg must contain a newline; without one IndexOf returns -1 and Substring
                // throws.
                Write("server/BepInEx/config/" + cfg.Substring(0, cfg.IndexOf('\n')), cfg.Substring(cfg.IndexOf('\n') + 1));
                if (blueprint != null) Write("client/BepInEx/config/PlanBuild/blueprints/Casinha.blueprint", blueprint);
            }

            /// <summary>
            /// Current cfg file name, which the server writes even when the test started it from
            /// the old name.
            /// </summary>
            internal string Cfg => Path.Combine(dir.Root, "server/BepInEx/config/renritix.architect.servidor.cfg");
            internal string Areas => Path.Combine(dir.Root, "server/BepInEx/config/BraleRex/HostWorld-424242.areas");
            /// <summary>
            /// Snapshots are taken under the same lock the reader threads use, so a test never sees
            /// a half-appended line.
            /// </summary>
            internal string ServerLog { get { lock (serverOut) return serverOut.ToString(); } }
            internal string ClientLog { get { lock (clientOut) return clientOut.ToString(); } }

            void Write(string rel, string text)
            {
                string path = Path.Combine(dir.Root, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text);
            }

            Process Start(StringBuilder output, params string[] args)
            {
                // Finds Host.dll in the stubs project by climbing four folders from the test's
                // output folder and reusing its last two folder names. In the usual bin layout
                // these are the build configuration and the target framework, so both builds must
                // match.
                string bin = AppContext.BaseDirectory.TrimEnd('/', '\\');
                string host = Path.GetFullPath(Path.Combine(bin, "..", "..", "..", "..", "stubs", "Host", "bin",
                    Path.GetFileName(Path.GetDirectoryName(bin)), Path.GetFileName(bin), "Host.dll"));
                // Stdin is redirected so StopServer can send quit; redirection requires
                // UseShellExecute to be false.
                var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false };
                // ArgumentList passes each argument as it is, so paths with spaces need no
                // quoting.
                foreach (string a in new[] { host }.Concat(args)) info.ArgumentList.Add(a);
                Process p = Process.Start(info);
                // A null Data marks the end of a stream and is skipped. Stdout and stderr land in
                // the same buffer in arrival order.
                DataReceivedEventHandler add = (o, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.OutputDataReceived += add;
                p.ErrorDataReceived += add;
                // Reading starts only after the handlers are attached, so no early line is lost
                // and full pipes cannot stall the host.
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                return p;
            }

            internal void StartServer()
            {
                server = Start(serverOut, "--root", Path.Combine(dir.Root, "server"), "--server", port.ToString());
                // Blocks until the server reports it is listening, so a client started afterwards
                // never connects too early.
                WaitFor(() => ServerLog, "server: listening");
            }

            internal void StartClient(string script)
            {
                // The script sits in the run root, outside both trees, and is passed as the last
                // host argument; StartClient does not wait for anything.
                Write("script.txt", script);
                client = Start(clientOut, "--root", Path.Combine(dir.Root, "client"), "--connect", port.ToString(), Path.Combine(dir.Root, "script.txt"));
            }

            /// <summary>
            /// Polls the log every 100 ms for a substring. After 120 s it throws with the whole
            /// log, so a failed run shows what the process printed.
            /// </summary>
            internal static void WaitFor(Func<string> log, string text)
            {
                var clock = Stopwatch.StartNew();
                while (!log().Contains(text))
                {
                    if (clock.Elapsed.TotalSeconds > 120) throw new TimeoutException("no \"" + text + "\" in:\n" + log());
                    System.Threading.Thread.Sleep(100);
                }
            }

            internal void WaitClient(string text) => WaitFor(() => ClientLog, text);

            internal void StopServer()
            {
                // Sending quit and closing stdin asks the host to stop itself; the server then has
                // 60 s before the test fails.
                server.StandardInput.WriteLine("quit");
                server.StandardInput.Close();
                if (!server.WaitForExit(60000)) throw new TimeoutException("the server did not stop:\n" + ServerLog);
                // The untimed WaitForExit also waits until redirected output has been fully read,
                // which the timed overload does not promise, so the logs are complete before they
                // are checked.
                server.WaitForExit();
            }

            // Waits for the player's script to end, then stops the server.
            internal void Finish()
            {
                // The client gets four minutes. The untimed wait again drains its output before
                // the log is used.
                if (!client.WaitForExit(240000)) throw new TimeoutException("the client did not finish:\n" + ClientLog);
                client.WaitForExit();
                HostRun.Seen(ClientLog);
                // A test may already have stopped the server, as the tool-closing test does, so it
                // is stopped here only if it is still running.
                if (!server.HasExited) StopServer();
            }

            public void Dispose()
            {
                // Runs on every exit, failed asserts included. It kills each started process
                // together with its child processes, so the directory is never removed under a
                // running process.
                foreach (Process p in new[] { client, server })
                    if (p != null && !p.HasExited) p.Kill(true);
                dir.Dispose();
            }
        }

        /// <summary>
        /// Smallest cfg under the current file name that lets the script's player in; its first
        /// line is the file name, as Pair expects.
        /// </summary>
        const string Allowed = "renritix.architect.servidor.cfg\n[2 - Players]\nAllowed = Builder\n";
        // The player stands a construction bench in the server's Fire area (the first try goes before the server's
        // answer).
        const string Bench = "frames 30\nplace Construction bench 3 34.74 3\nwait 1\nplace Construction bench 3 34.74 3\n";

        // The server takes the old Portuguese cfg over, refuses a player not on its Allowed list and lets him in
        // once the list, changed while it runs, names him; it answers the state with its flags (Dismantle off) and
        // validates an admin's terrain reset.
        [Fact]
        public void ServerConfigMigratedRefusesThenAllowsAfterAChangeWhileRunning()
        {
            // Written under the old file name with Portuguese sections and keys, and the player is
            // named only among the admins. The server therefore has to migrate the file and still
            // refuse the connection.
            using var run = new Pair("bridator.architect.servidor.cfg\n[1 - Geral]\nDesmontar = false\n[2 - Jogadores]\nHabilitados = Astrid\nAdministradores = Builder\n");
            run.StartServer();
            // Screens once while refused and once after the list change, then picks the reset
            // tool, aims at the patch raised by level, confirms, waits for the restore message and
            // reads the ground height.
            run.StartClient("frames 60\nlevel 3 3 3 36\nwait 3\nscreen\nwait 8\nscreen\nselect Architect: Reset terrain\nframes 5\n"
                + "aim 3 36 3\nframes 5\nclick left\nframes 5\nbutton Yes\nuntil Ground restored to natural.\nground 3 3\nquit\n");
            // Once the client reaches wait 8, its first screen, taken while refused, is already in
            // the log before the cfg changes.
            run.WaitClient("> wait 8");
            string cfg = File.ReadAllText(run.Cfg);
            // The migrated cfg has English sections and keys with the values carried over, and it
            // records the connecting player with the platform id under KnownPlayers.
            Assert.Matches(@"(?s)\[1 - General\].*Dismantle = false.*\[2 - Players\].*Admins = Builder\n.*Allowed = Astrid\n.*KnownPlayers = Builder \(Steam_76561197960270729\).*\[3 - Areas\].*\[4 - Clients\]", cfg);
            // The client's wait 8 gives the running server time to notice the edited file before
            // the next screen.
            File.WriteAllText(run.Cfg, cfg.Replace("Allowed = Astrid", "Allowed = Astrid, Builder"));
            run.Finish();
            string s = run.ServerLog, c = run.ClientLog;
            Assert.Contains("Previous configuration migrated to renritix.", s);
            Assert.Contains("Configuration: 3 setting(s) moved from the old Portuguese keys.", s);
            Assert.Contains("refused (not on the Habilitados list): Builder (Steam_76561197960270729)", s);
            Assert.Contains("cfg reloaded (on, without Dismantle; no area limit)", s);
            // Splitting at the wait marker separates the client log into before and after the list
            // change.
            string[] parts = c.Split("> wait 8");
            // Before the change nothing after the first screen mentions Architect, so a refused
            // player is offered none of the tools.
            Assert.DoesNotContain("Architect", parts[0].Substring(parts[0].IndexOf("> screen")));
            Assert.Matches("build menu Misc.*Architect: Reset terrain, Construction bench", parts[1]);
            // The admin check passes for the player who was an admin only in the old cfg, which
            // shows the Admins value survived the migration.
            Assert.Contains("terrain reset authorized for admin at 0.9,0.9, radius 3.0", s);
            // After the reset the ground at (3,3) is back to 34.74, the height the bench tests
            // place at, although the script raised it at the start.
            Assert.Contains("ground at (3, 3): 34.74", parts[1]);
        }

        // The hammer's tools follow the server's flags (Build off, then on), and an open tool closes once the
        // server stops answering.
        [Fact]
        public void ToolsFollowTheServerFlagsAndCloseWhenItStops()
        {
            // Build starts off and the client holds a one-piece blueprint, so the first screen
            // must not offer Architect: Build.
            using var run = new Pair("renritix.architect.servidor.cfg\n[1 - General]\nBuild = false\n[2 - Players]\nAllowed = Builder\n",
                "#Name:Casinha\n#Pieces\nwood_floor;Building;0;0;0;0;0;0;1\n");
            run.StartServer();
            // The bench goes down first, then screens follow: at 3 s with Build off, after
            // selecting Build once the server has enabled it, and once more after the server has
            // stopped.
            run.StartClient(Bench + "wait 3\nscreen\nwait 6\nselect Architect: Build\nframes 10\nscreen\nwait 14\nscreen\nquit\n");
            run.WaitClient("> wait 6");
            // Edited while the client sits in wait 6, so the second screen reflects the reloaded
            // flag.
            File.WriteAllText(run.Cfg, File.ReadAllText(run.Cfg).Replace("Build = false", "Build = true"));
            run.WaitClient("> wait 14");
            // Stopped while the client is in wait 14, so the last screen shows the client after
            // the server stopped answering.
            run.StopServer();
            run.Finish();
            string[] parts = run.ClientLog.Split("> screen");
            // While Build is off, Select build is offered but Build is not.
            Assert.Contains("build menu Misc (open): Repair, Architect: Select build, *Construction bench", parts[1]);
            Assert.Contains("button [Casinha]", parts[2]);
            Assert.Contains("build menu Misc (open): Repair, *Architect: Build, Architect: Select build", parts[2]);
            Assert.Contains("message: You can't do that", parts[2]);
            // Once the server is gone, neither the blueprint button nor any Architect entry
            // remains.
            Assert.DoesNotContain("Casinha", parts[3]);
            Assert.DoesNotContain("Architect:", parts[3]);
        }

        // Off the host: the bench stands only once the server allowed its place (and is not offered
        // outside the Fire area); a build and a dismantle go through the server's validation, their ends are in its log.
        [Fact]
        public void ClientBuildsAndDismantlesThroughTheServer()
        {
            // Blueprint with two floors and two walls, four pieces in all, which the build and
            // dismantle counts below must match.
            using var run = new Pair(Allowed, "#Name:Cabana\n#Pieces\nwood_floor;Building;0;0;0;0;0;0;1\nwood_floor;Building;2;0;0;0;0;0;1\n"
                + "woodwall;Building;0;0.2;-1;0;0;0;1\nwoodwall;Building;2;0.2;-1;0;0;0;1\n");
            run.StartServer();
            // The bench is placed twice, first asking the server and then landing once it is
            // confirmed. A chest is stocked with wood and stone, and the player then previews,
            // prepares the ground without a ramp, builds, and dismantles by selecting around the
            // result.
            run.StartClient("frames 30\nlevel 0 8 9 35\nplace Construction bench -4 35 3\nwait 1\nplace Construction bench -4 35 3\n"
                + "place Chest -6 35 3\nuse -6 35 3\nput Wood 20\ngive Stone 100\nput Stone 150\nkey Tab\n"
                + "goto 2 35 2\nselect Architect: Build\nframes 30\nbutton Preview\naim 0 35 9\nframes 20\nclick left\nframes 40\n"
                + "goto -3 35 1\nuse -4 35 3\nuntil Prepare the ground to unlock the build.\nbutton Prepare | terrain\nframes 5\nbutton No ramp\n"
                + "until Ground ready, checking the build.\nuse -4 35 3\nuntil Ground ready. Build available.\nbutton Build\nframes 5\nbutton Yes\n"
                + "until Build completed\nworld 0 8 6\nselect Architect: Select build\nkey Q\naim 1 35 8.5\nwheel 1\nwheel 1\nkey Return\nframes 3\n"
                + "button Dismantle | 4 pieces\nbutton Yes\nuntil Dismantling complete\n"
                + "world 0 8 6\ngoto 60 36 60\nwait 2\nscreen\nquit\n");
            run.Finish();
            string s = run.ServerLog, c = run.ClientLog;
            Assert.Contains("message: Waiting for the server to confirm the area.", c);
            Assert.Contains("placed Construction bench at (-4, 35, 3)", c);
            Assert.Contains("obra of Builder: allowed — server authorized all pieces", s);
            // All 4 blueprint pieces were placed with no failures.
            Assert.Contains("[Builder Steam_76561197960270729] build in stages: 4/4 pecas; falhas 0", s);
            Assert.Contains("dismantle of Builder: allowed — server authorized the dismantle", s);
            Assert.Contains("[Builder Steam_76561197960270729] dismantled at (1.0; 8.5) radius 2: 4 pieces, 1 chests", s);
            // The two world checks split the log: 4 objects within 6 m after building and none
            // after dismantling.
            string[] worlds = c.Split("> world 0 8 6");
            Assert.Contains("4 objects within 6 m", worlds[1]);
            Assert.Contains("0 objects within 6 m", worlds[2]);
            // After the player moves to (60, 60), away from the Fire area, the bench is no longer
            // offered.
            Assert.DoesNotContain("Construction bench", worlds[2].Substring(worlds[2].IndexOf("> screen")));
        }

        // Through the server's bench check: with no areas file the server seeds its Fire area with the spawn
        // island, where the client places a bench by itself at (40, 0); once the file is edited to the Fire area
        // around the origin, the bench is offered only inside it, and placed there once the server confirmed the spot.
        [Fact]
        public void BenchCheckFollowsTheFireAreaOfTheAreasFile()
        {
            // No areas file is written, so the server must create one seeded with the spawn
            // island.
            using var run = new Pair(Allowed, fire: false);
            run.StartServer();
            // The first bench at x = 40 relies on the seeded spawn-island area. The screens then
            // compare what the menu offers at (40, 5) and near the origin after the area is
            // edited.
            run.StartClient("frames 30\nlevel 40 0 3 36\nplace Construction bench 40 36 0\nwait 8\ngoto 40 36 5\nwait 3\nscreen\n"
                + "goto 3 34.74 0\nwait 3\nscreen\nplace Construction bench 3 34.74 3\nwait 1\nplace Construction bench 3 34.74 3\nquit\n");
            run.WaitClient("> wait 8");
            // By wait 8 the server has written its seeded file, which the test then overwrites
            // with the origin Fire area while the client still waits.
            Assert.StartsWith("bralerex 1\narea fire Spawn island\n", File.ReadAllText(run.Areas));
            File.WriteAllText(run.Areas, Pair.Fire);
            run.Finish();
            string c = run.ClientLog;
            Assert.Contains("Areas: started layer fire with Spawn island (528 cells).", run.ServerLog);
            Assert.Contains("Areas loaded: 1 fire", run.ServerLog);
            Assert.Contains("placed Construction bench at (40, 36, 0)", c);
            string[] screens = c.Split("> screen");
            // At (40, 5), now outside the edited area, the bench is not offered; near the origin
            // it is, and the second place leaves it standing.
            Assert.DoesNotMatch("build menu Misc.*Construction bench", screens[1]);
            Assert.Matches("build menu Misc.*Construction bench", screens[2]);
            Assert.Contains("placed Construction bench at (3, 34.74, 3)", screens[2]);
        }

        // ---- the embedded server in this process: a dedicated server whose replies are caught where they leave ----
        static readonly List<bool> replies = new List<bool>();

        sealed class InProcess : IDisposable
        {
            /// <summary>
            /// Holds the ZNet component; destroying the object in Dispose removes it.
            /// </summary>
            readonly GameObject net = new GameObject("_ZNet");

            internal InProcess()
            {
                // Paths get a fresh temp root only while the plugin has no Config yet. Later
                // instances reuse the same settings, so each test sets every value it depends on.
                if (ServerPlugin.Config == null) Paths.HostSetRoot(Path.Combine(Path.GetTempPath(), "architect-server-" + Guid.NewGuid().ToString("N")));
                net.AddComponent<ZNet>().HostSetRole(true, true);
                // Replaces routed delivery with a reader of the reply: two strings are skipped and
                // the next bool, the server's answer, is recorded.
                ZRoutedRpc.HostForward = (peer, method, args) =>
                {
                    var p = new ZPackage(((ZPackage)args[0]).GetArray());
                    p.ReadString();
                    p.ReadString();
                    replies.Add(p.ReadBool());
                };
                // A single tick with a new logger starts the plugin; the assert fails at once if
                // it is not running.
                ServerPlugin.Tick(new ManualLogSource("server"));
                Assert.True(ServerPlugin.Running);
            }

            public void Dispose()
            {
                // Clearing the hook stops later code from adding to replies through this instance.
                ZRoutedRpc.HostForward = null;
                UnityEngine.Object.DestroyImmediate(net);
            }
        }

        // A dismantle request of the circle (x, 0, r) from the peer, as a client sends it; the server's yes or no.
        static bool Dismantle(long peer, float x, float r, bool extra = false)
        {
            // The request holds a new id, the centre, the radius and a zero that ends the piece
            // list; extra appends one more int after it.
            var p = new ZPackage();
            p.Write(Guid.NewGuid().ToString("N"));
            p.Write(new Vector3(x, 0f, 0f));
            p.Write(r);
            p.Write(0);
            if (extra) p.Write(1);
            // Cleared first so that Single fails if the server answered twice or not at all,
            // instead of reading an earlier answer.
            replies.Clear();
            ZRoutedRpc.instance.HostDeliver(peer, "Architect_ValidarDesmonte_v1", new object[] { p });
            return replies.Single();
        }

        [Fact]
        public void Rules_WhoIsAllowedAndWhereTheyMayBuild()
        {
            using var server = new InProcess();
            // Ids match with or without the Steam_ prefix and in any letter case, and names match
            // regardless of case.
            ServerPlugin.Allowed.Value = "Bjorn, steam_76561190000000001";
            Assert.True(Rules.Enabled(false, "bjorn", ""));
            Assert.True(Rules.Enabled(false, "Other", "Steam_76561190000000001"));
            Assert.True(Rules.Enabled(false, "Other", "76561190000000001"));
            Assert.False(Rules.Enabled(false, "Astrid", "76561190000000002"));
            Assert.True(Rules.Enabled(true, "Astrid", ""));          // the host of a local game
            ServerPlugin.Allowed.Value = "";
            // An empty list admits no one, while '*' admits everyone.
            Assert.False(Rules.Enabled(false, "Bjorn", ""));
            ServerPlugin.Allowed.Value = "*";
            Assert.True(Rules.Enabled(false, "Anyone", ""));
            ServerPlugin.Admins.Value = "*, Astrid";
            Assert.False(Rules.Admin("Bjorn", ""));                 // '*' makes nobody an admin
            Assert.True(Rules.Admin("astrid", ""));

            // Each area is name@x,z,radius, separated by ';'. A ':' suffix limits it to the
            // players listed, so an unlisted player gets only the open area and the host gets
            // both.
            ServerPlugin.Areas.Value = "Vila@120,-340,60; Porto@500,200,40:Bjorn,Astrid";
            Rules.Read();
            Assert.False(Rules.WithError);
            Assert.Equal(new[] { "Vila" }, Rules.FromPlayer(false, "Eirik", "").Select(a => a.Name));
            Assert.Equal(new[] { "Vila", "Porto" }, Rules.FromPlayer(false, "astrid", "").Select(a => a.Name));
            Assert.Equal(2, Rules.FromPlayer(true, "Eirik", "").Count);
            var vila = Rules.FromPlayer(false, "Eirik", "");
            // Height is ignored, and 170 lies 50 from the centre, inside radius 60. With margin 11
            // the same point reaches 61 and fails.
            Assert.True(Rules.Fits(vila, new List<Vector3> { new Vector3(120f, 9f, -340f), new Vector3(170f, 0f, -340f) }, 0f, out _));
            Assert.False(Rules.Fits(vila, new List<Vector3> { new Vector3(170f, 0f, -340f) }, 11f, out string why));
            Assert.Equal("outside the areas allowed by the server", why);
            Assert.False(Rules.Fits(vila, new List<Vector3> { new Vector3(500f, 0f, 200f) }, 0f, out _));
            // With areas configured, an empty list means no area is allowed for the player. With
            // no areas configured at all, as at the end of this test, any point fits.
            Assert.False(Rules.Fits(new List<Area>(), new List<Vector3> { Vector3.zero }, 0f, out why));
            Assert.Equal("no area allowed for you", why);

            // A missing field, a zero radius, an extra field or a non-numeric field each set
            // WithError, and then even the valid area refuses its own centre, so one bad entry
            // blocks all building.
            foreach (string bad in new[] { "Vila@120,-340", "Vila@1,2,0", "Vila@1,2,3,4", "Vila@x,2,3" })
            {
                ServerPlugin.Areas.Value = "Porto@500,200,40; " + bad;
                Rules.Read();
                Assert.True(Rules.WithError, bad);
                Assert.False(Rules.Fits(Rules.List, new List<Vector3> { new Vector3(500f, 0f, 200f) }, 0f, out why));
            }
            ServerPlugin.Areas.Value = "";
            Rules.Read();
            Assert.True(Rules.Fits(new List<Area>(), new List<Vector3> { new Vector3(9000f, 0f, 9000f) }, 0f, out _));
        }

        [Fact]
        public void Validation_DismantleChecksAndTheRateLimit()
        {
            using var server = new InProcess();
            // Static settings carry over from other in-process tests, so this test sets each value
            // it relies on.
            ServerPlugin.Areas.Value = "";
            Rules.Read();
            ServerPlugin.Allowed.Value = "";
            Assert.False(Dismantle(11, 0f, 5f));                    // not on the Allowed list
            ServerPlugin.Allowed.Value = "*";
            for (int i = 0; i < 4; i++) Assert.True(Dismantle(12, 0f, 5f));
            Assert.False(Dismantle(12, 0f, 5f));                    // a fifth request within 3 s
            Assert.True(Dismantle(13, 0f, 5f));                     // counted per peer
            // Advancing the host loop by 3 s opens peer 12's window again.
            HostLoop.Frame(3f);
            Assert.True(Dismantle(12, 0f, 5f));

            // From here each case uses a new peer id, so the rate limit never decides the answer.
            Assert.False(Dismantle(14, 0f, 0f));                    // no circle
            Assert.False(Dismantle(15, 0f, 5f, extra: true));       // bytes after the piece list
            ServerPlugin.Areas.Value = "Vila@0,0,10";
            Rules.Read();
            // Radius 9 at the centre of a radius-10 area fits; moving the centre to x = 2 makes
            // the edge reach 11.
            Assert.True(Dismantle(16, 0f, 9f));
            Assert.False(Dismantle(17, 2f, 9f));                    // the circle's edge leaves the area
            // Turning Dismantle off or the plugin inactive refuses a request that would otherwise
            // pass. Both flags are restored so that later tests start enabled.
            ServerPlugin.Dismantle.Value = false;
            Assert.False(Dismantle(18, 0f, 5f));
            ServerPlugin.Dismantle.Value = true;
            ServerPlugin.IsActive.Value = false;
            Assert.False(Dismantle(19, 0f, 5f));
            ServerPlugin.IsActive.Value = true;
            ServerPlugin.Areas.Value = "";
            Rules.Read();

            // Valid needs a finite centre and a positive, finite radius; half a metre passes.
            Assert.True(DismantleRadiusRule.Valid(1f, -2f, 0.5f));
            Assert.False(DismantleRadiusRule.Valid(0f, 0f, 0f));
            Assert.False(DismantleRadiusRule.Valid(0f, 0f, -1f));
            Assert.False(DismantleRadiusRule.Valid(float.NaN, 0f, 1f));
            Assert.False(DismantleRadiusRule.Valid(0f, float.NegativeInfinity, 1f));
            Assert.False(DismantleRadiusRule.Valid(float.MaxValue, 0f, float.MaxValue));   // x + radius overflows
        }
    }
}
