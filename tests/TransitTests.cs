using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Architect.Tests
{
    public class TransitTests
    {
        // A construction bench, a chest of stone for the ground beside it, and a small house (floor, four walls,
        // roof) on ground dug down to 35 at (10, 0), 19 m from the bench.
        const string House = "place Construction bench -9 32.06 1\nplace Chest -7 32.42 3\ngive Stone 100\nuse -7 32.42 3\n"
            + "put Stone 150\nkey Tab\nlevel 10 0 3 35\nplace Wood floor 2x2 10 35 0\nplace Wood wall 10 35.2 -1\n"
            + "place Wood wall 10 35.2 1\nplace Wood wall 9 35.2 0 90\nplace Wood wall 11 35.2 0 90\nplace Wood roof 10 37.2 0\n";
        // Ctrl+K opens the top view over the player; the drag marks (7, -3)–(13, 3) around the house.
        const string TopView = "select Repair\ngoto 10 36 -6\nhold LeftControl\nkey K\nrelease LeftControl\n"
            + "button Click here to select\ndrag 913 494 1007 401\n";
        // From the marked area: Move build, pieces only, the old place reset in the ring's circle, named.
        const string Store = TopView + "button Copy blueprint\nbutton Move build\nbutton Yes\nbutton Pieces only\nbutton Yes\n"
            + "frames 10\nclick left\ntype Casa movida\nuntil Build stored for moving\n";

        static string After(string o, string cmd) => o.Substring(o.IndexOf("> " + cmd, StringComparison.Ordinal));

        static string Moves(HostRun host) => Directory.GetDirectories(host.File_("Architect/transito")).Single();

        // The stored house keeps standing, guarded, with its chest hidden; chosen in Build, placed 40 m
        // away and its ground prepared at the bench, it is rebuilt there with the chest's wood, the original
        // leaves and the dug ground of the old place is natural again.
        [Fact]
        public void Move_StoredHouseIsRebuilt40mAwayAndTheOldGroundRestored()
        {
            using var host = new HostRun();
            string o = host.Run(House + "place Chest 10 35.2 0.5\nuse 10 35.2 0.5\nput Wood 7\nkey Tab\n" + Store
                + "world 10 0 5\ndestroy 10 35.2 -1\ngoto -20 35 -6\nselect Architect: Build\nframes 10\nbutton Preview\n"
                + "frames 5\naim -30 34.3 0\nframes 5\nclick left\nframes 30\ngoto -9 32.1 -1\nuse -9 32.06 1\nuntil Prepare the ground to unlock the build.\n"
                + "button Prepare | terrain\nframes 5\nbutton No ramp\nuntil of the original of Casa movida (a ser movida) deleted\nworld\ninventory -30 34.5 0.5\nground 10 0\n");
            Assert.Contains("Casa movida (a ser movida).blueprint stored (7 pieces", o);
            string stored = After(o, "world 10 0 5");
            Assert.Equal(6, stored.Split("architect_mudanca=\"mv").Length - 1);
            Assert.DoesNotContain("piece_chest_wood", stored.Substring(0, stored.IndexOf("> destroy")));
            Assert.Contains("still standing: woodwall", stored);
            string done = After(o, "button No ramp");
            Assert.Contains("Ground prepared. Installing the moved build.", done);
            Assert.Contains("7 pieces of the original of Casa movida (a ser movida) deleted", done);
            Assert.Matches(@"wood_roof \(-30\.0\d, 36\.49, 0\.0\d\)", done);
            Assert.Equal(4, done.Split("woodwall (-").Length - 1);
            Assert.DoesNotContain("(10, 35", done);
            Assert.Contains("Wood x7 [Wood]", done);
            Assert.Contains("ground at (10, 0): 36.06", done);
            Assert.Contains("Casa movida (a ser movida).estado.concluida-", string.Join("|", Directory.GetFiles(Moves(host))));
        }

        // From the schedule: the stored move, fixed 40 m west and added to the bench's schedule, is run; the
        // routine takes the original off its spot, then builds the house at the destination.
        [Fact]
        public void Move_RunFromTheScheduleTakesTheOriginalOffThenBuilds()
        {
            using var host = new HostRun();
            string o = host.Run(House + Store + "goto -20 35 -6\nselect Architect: Build\nframes 10\nbutton Preview\nframes 5\n"
                + "aim -30 34.3 0\nframes 5\nclick left\nframes 30\ngoto -9 32.1 -1\nuse -9 32.06 1\nbutton Build | schedule\n"
                + "button Add marked build: Casa movida\nuse -9 32.06 1\nbutton Build | schedule\n"
                + "button [  ]  Move Casa movida (-30, 0)\nbutton Run (1)\nuntil Casa movida: finished.\nworld\n");
            string run = After(o, "button Run (1)");
            Assert.Contains("original of Casa movida (a ser movida) removed before building", run);
            Assert.Contains("Casa movida: finished.", run);
            Assert.Matches(@"wood_roof \(-30\.0\d, 36\.49, 0\.0\d\)", run);
            Assert.DoesNotContain("(10, 35", After(run, "world"));
        }

        // Giving up: the same area sent to move again asks to cancel the stored move; the original is
        // unmarked and its files archived.
        [Fact]
        public void Move_GivenUpLeavesTheOriginalUnmarkedAndArchived()
        {
            using var host = new HostRun();
            string o = host.Run(House + Store + TopView + "button Copy blueprint\nbutton Move build\nscreen\nbutton Yes\n"
                + "world 10 0 5\ndestroy 10 35.2 -1\n");
            Assert.Contains("text: Cancel moving the build?", o);
            Assert.Contains("given up; the original is back", o);
            string after = After(o, "world 10 0 5");
            Assert.Equal(6, after.Split("architect_mudanca=\"\"").Length - 1);
            Assert.Contains("destroyed woodwall", after);
            string[] files = Directory.GetFiles(Moves(host)).Select(Path.GetFileName).ToArray();
            Assert.All(files, f => Assert.Contains(".concluida-", f));
            Assert.Equal(4, files.Length);   // blueprint, data, places, state
        }

        // An admin takes Reset terrain, widens the ring to 3.5 m over a dug pit, confirms; the server side
        // of the host validates the circle on the spawn island and the ground is natural again, with a backup.
        [Fact]
        public void ResetTerrain_AdminResetsADugCircleWithABackup()
        {
            using var host = new HostRun();
            string o = host.Run("level 5 5 3 33\ngoto 5 35.2 1\nselect Architect: Reset terrain\naim 5 33 5\nwheel 2\n"
                + "frames 10\nclick left\nscreen\nbutton Yes\nground 5 5\n");
            Assert.Contains("RESET GROUND (ADMIN)", o);
            Assert.Contains("text: Reset natural ground in a radius of 3.5 m?", o);
            Assert.Contains("Ground restored to natural.", o);
            Assert.Contains("ground at (5, 5): 35.12", o);
            Assert.Single(Directory.GetFiles(host.File_("Architect/backups-terreno"), "reset-*.bin"));
        }

        // Ctrl+K opens the top view; an area drawn on it offers the tools, and Copy blueprint names a copy of
        // the house, which the Build list then offers.
        [Fact]
        public void TopView_MarkedAreaIsSentToCopy()
        {
            using var host = new HostRun();
            string o = host.Run(House + TopView + "screen\nbutton Copy blueprint\nbutton Copy blueprint\ntype Casinha\n"
                + "select Architect: Build\nframes 5\nscreen\n");
            Assert.Contains("gui label: What to do with this area?", o);
            Assert.Contains("gui button: Dismantle", o);
            Assert.Contains("button [Casinha]", After(o, "select Architect: Build"));   // the Build list opens after it
            string[] lines = File.ReadAllLines(host.File_("BepInEx/config/PlanBuild/blueprints/Casinha.blueprint"));
            Assert.Equal(new[] { "wood_floor", "woodwall", "woodwall", "woodwall", "woodwall", "wood_roof" },
                lines.SkipWhile(l => l != "#Pieces").Skip(1).Select(l => l.Split(';')[0]));
        }

        // The eyedropper grabs the connected house and counts it; Copy blueprint names it; Q switches to a
        // circle, whose click counts the same pieces and offers Dismantle.
        [Fact]
        public void Picker_BuildAndAreaSelectionsReachCopyAndDismantle()
        {
            using var host = new HostRun();
            string o = host.Run(House + "select Architect: Select build\naim 10 37 -1\nclick left\nscreen\n"
                + "button Copy blueprint | 6 pieces\ntype Pipeta\nkey Q\naim 10 35 0\nwheel 2\nclick left\n"
                + "button Dismantle | 6 pieces\nscreen\n");
            Assert.Contains("Eyedropper: 6 pieces from woodwall", o);
            Assert.Contains("text: Build: 6 pieces (6 yours)", o);
            Assert.Contains("Saved: Pipeta.blueprint — 6 pieces", o);
            Assert.Contains("Selecting: circle", o);
            Assert.Contains("Eyedropper: area circle radius 4.5 m with 6 pieces", o);
            Assert.Contains("text: Dismantle 6 pieces?", After(o, "button Dismantle"));
        }

        // A blueprint with its .lugar beside it is pinned at the saved place when chosen in Build.
        [Fact]
        public void FixedLocation_BlueprintIsPinnedAtItsSavedPlace()
        {
            using var host = new HostRun();
            string dir = host.File_("BepInEx/config/PlanBuild/blueprints");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "Casa.blueprint"), "#Name:Casa\n#Pieces\nwood_floor;Building;0;0;0;0;0;0;1;;1;1;1\n");
            File.WriteAllText(Path.Combine(dir, "Casa.lugar"), "v1|hostseed|10|35|0|90");
            string o = host.Run("place Construction bench 3 34.74 3\nselect Architect: Build\nframes 10\nbutton Preview\nframes 5\n");
            Assert.Contains("Build pinned at the saved location of Casa at (10.00, 35.00, 0.00) rotation 90", o);
            Assert.Contains("Casa: at the saved location.", o);
        }

        // The saved place reads back exactly, only in the world whose seed saved it and only beside its blueprint.
        [Fact]
        public void FixedLocation_SavedPlaceReadBackOnlyInItsWorld()
        {
            string dir = Path.Combine(Path.GetTempPath(), "architect-lugar-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            World was = ZNet.World;
            try
            {
                string bp = Path.Combine(dir, "Casa.blueprint");
                File.WriteAllText(bp, "#Name:Casa\n#Pieces\n");
                ZNet.World = new World("A", "seedA", 1);
                FixedLocation.Save(bp, new UnityEngine.Vector3(10.1f, 35.333f, -0.7f), 22.5f);
                Assert.True(FixedLocation.PlaceOf(bp, out var at, out float turn));
                Assert.Equal((10.1f, 35.333f, -0.7f, 22.5f), (at.x, at.y, at.z, turn));
                ZNet.World = new World("B", "seedB", 2);
                Assert.False(FixedLocation.PlaceOf(bp, out at, out turn));
                Assert.Equal((0f, 0f), (at.x, turn));
                ZNet.World = new World("A", "seedA", 1);
                File.Delete(bp);
                Assert.False(FixedLocation.PlaceOf(bp, out _, out _));
            }
            finally { ZNet.World = was; Directory.Delete(dir, true); }
        }

        // The state file of a move: the shape it covers, the reset circle, and old states without reset fields.
        [Fact]
        public void TransitState_ShapeAndResetReadBack()
        {
            string dir = Path.Combine(Path.GetTempPath(), "architect-state-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string file = Path.Combine(dir, "Casa (a ser movida).blueprint");
                string state = Path.ChangeExtension(file, ".estado");
                // Rectangle 3 x 2 (half sides) at (10, 0), turned 90°, reset radius 4.5 at (10, 1).
                File.WriteAllLines(state, new[] { "v1", "mvtoken", "guardada", "10|0|3|2|7|1|0|90|10|1|4.5" });
                Assert.True(Transit.Origin(file, out float x, out float z, out float r));
                Assert.Equal((10f, 0f, 4.5f), (x, z, r));
                Assert.True(Transit.FallsOnOriginal(file, new[] { new UnityEngine.Vector3(11.9f, 0f, 2.9f) }));
                Assert.False(Transit.FallsOnOriginal(file, new[] { new UnityEngine.Vector3(12.9f, 0f, 0f) }));
                // A circle of radius 2 saved before the reset fields: no reset; a move being built covers nothing.
                File.WriteAllLines(state, new[] { "v1", "mvtoken", "guardada", "10|0|0|0|7|0|2|0" });
                Assert.True(Transit.Origin(file, out _, out _, out r));
                Assert.Equal(0f, r);
                Assert.True(Transit.FallsOnOriginal(file, new[] { new UnityEngine.Vector3(11.9f, 0f, 0f) }));
                File.WriteAllLines(state, new[] { "v1", "mvtoken", "montando", "10|0|0|0|7|0|2|0" });
                Assert.False(Transit.FallsOnOriginal(file, new[] { new UnityEngine.Vector3(10f, 0f, 0f) }));
                File.WriteAllLines(state, new[] { "v2", "mvtoken", "guardada", "10|0|0|0|7|0|2|0" });
                Assert.False(Transit.Origin(file, out _, out _, out _));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
