using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ArchitectServer;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using Xunit;
using ServerPlugin = ArchitectServer.Plugin;

namespace Architect.Tests
{
    public class ServerTests
    {
        // ---- the embedded server in this process: a dedicated server whose replies are caught where they leave ----
        static readonly List<bool> replies = new List<bool>();
        static bool started;

        static void StartServer()
        {
            if (started) return;
            started = true;
            Paths.HostSetRoot(Path.Combine(Path.GetTempPath(), "architect-server-" + Guid.NewGuid().ToString("N")));
            new GameObject("_ZNet").AddComponent<ZNet>().HostSetRole(true, true);
            ZRoutedRpc.HostForward = (peer, method, args) =>
            {
                var p = new ZPackage(((ZPackage)args[0]).GetArray());
                p.ReadString();
                p.ReadString();
                replies.Add(p.ReadBool());
            };
            ServerPlugin.Tick(new ManualLogSource("server"));
            Assert.True(ServerPlugin.Running);
        }

        // A dismantle request of the circle (x, 0, r) from the peer, as a client sends it; the server's yes or no.
        static bool Dismantle(long peer, float x, float r, bool extra = false)
        {
            var p = new ZPackage();
            p.Write(Guid.NewGuid().ToString("N"));
            p.Write(new Vector3(x, 0f, 0f));
            p.Write(r);
            p.Write(0);
            if (extra) p.Write(1);
            replies.Clear();
            ZRoutedRpc.instance.HostDeliver(peer, "Architect_ValidarDesmonte_v1", new object[] { p });
            return replies.Single();
        }

        [Fact]
        public void Rules_WhoIsAllowedAndWhereTheyMayBuild()
        {
            StartServer();
            ServerPlugin.EnabledItems.Value = "Bjorn, steam_76561190000000001";
            Assert.True(Rules.Enabled(false, "bjorn", ""));
            Assert.True(Rules.Enabled(false, "Other", "Steam_76561190000000001"));
            Assert.True(Rules.Enabled(false, "Other", "76561190000000001"));
            Assert.False(Rules.Enabled(false, "Astrid", "76561190000000002"));
            Assert.True(Rules.Enabled(true, "Astrid", ""));          // the host of a local game
            ServerPlugin.EnabledItems.Value = "";
            Assert.False(Rules.Enabled(false, "Bjorn", ""));
            ServerPlugin.EnabledItems.Value = "*";
            Assert.True(Rules.Enabled(false, "Anyone", ""));
            ServerPlugin.Admins.Value = "*, Astrid";
            Assert.False(Rules.Admin("Bjorn", ""));                 // '*' makes nobody an admin
            Assert.True(Rules.Admin("astrid", ""));

            ServerPlugin.Areas.Value = "Vila@120,-340,60; Porto@500,200,40:Bjorn,Astrid";
            Rules.Read();
            Assert.False(Rules.WithError);
            Assert.Equal(new[] { "Vila" }, Rules.FromPlayer(false, "Eirik", "").Select(a => a.Name));
            Assert.Equal(new[] { "Vila", "Porto" }, Rules.FromPlayer(false, "astrid", "").Select(a => a.Name));
            Assert.Equal(2, Rules.FromPlayer(true, "Eirik", "").Count);
            var vila = Rules.FromPlayer(false, "Eirik", "");
            Assert.True(Rules.Fits(vila, new List<Vector3> { new Vector3(120f, 9f, -340f), new Vector3(170f, 0f, -340f) }, 0f, out _));
            Assert.False(Rules.Fits(vila, new List<Vector3> { new Vector3(170f, 0f, -340f) }, 11f, out string why));
            Assert.Equal("outside the areas allowed by the server", why);
            Assert.False(Rules.Fits(vila, new List<Vector3> { new Vector3(500f, 0f, 200f) }, 0f, out _));
            Assert.False(Rules.Fits(new List<Area>(), new List<Vector3> { Vector3.zero }, 0f, out why));
            Assert.Equal("no area allowed for you", why);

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
            StartServer();
            ServerPlugin.Areas.Value = "";
            Rules.Read();
            ServerPlugin.EnabledItems.Value = "";
            Assert.False(Dismantle(11, 0f, 5f));                    // not on the Allowed list
            ServerPlugin.EnabledItems.Value = "*";
            for (int i = 0; i < 4; i++) Assert.True(Dismantle(12, 0f, 5f));
            Assert.False(Dismantle(12, 0f, 5f));                    // a fifth request within 3 s
            Assert.True(Dismantle(13, 0f, 5f));                     // counted per peer
            HostLoop.Frame(3f);
            Assert.True(Dismantle(12, 0f, 5f));

            Assert.False(Dismantle(14, 0f, 0f));                    // no circle
            Assert.False(Dismantle(15, 0f, 5f, extra: true));       // bytes after the piece list
            ServerPlugin.Areas.Value = "Vila@0,0,10";
            Rules.Read();
            Assert.True(Dismantle(16, 0f, 9f));
            Assert.False(Dismantle(17, 2f, 9f));                    // the circle's edge leaves the area
            ServerPlugin.Dismantle.Value = false;
            Assert.False(Dismantle(18, 0f, 5f));
            ServerPlugin.Dismantle.Value = true;
            ServerPlugin.IsActive.Value = false;
            Assert.False(Dismantle(19, 0f, 5f));
            ServerPlugin.IsActive.Value = true;
            ServerPlugin.Areas.Value = "";
            Rules.Read();

            Assert.True(DismantleRadiusRule.Valid(1f, -2f, 0.5f));
            Assert.False(DismantleRadiusRule.Valid(0f, 0f, 0f));
            Assert.False(DismantleRadiusRule.Valid(0f, 0f, -1f));
            Assert.False(DismantleRadiusRule.Valid(float.NaN, 0f, 1f));
            Assert.False(DismantleRadiusRule.Valid(0f, float.NegativeInfinity, 1f));
            Assert.False(DismantleRadiusRule.Valid(float.MaxValue, 0f, float.MaxValue));   // x + radius overflows
        }
    }
}
