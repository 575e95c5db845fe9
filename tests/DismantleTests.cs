using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Architect.Tests
{
    public class DismantleTests
    {
        // A construction bench and two stone floors (6 stone each); the eyedropper in area mode (Q: circle) aimed
        // at the floors.
        const string Site = "frames 5\nplace Construction bench 3 34.74 3\nplace Stone floor 2x2 8 35.39 8\n"
            + "place Stone floor 2x2 10 35.6 8\nframes 60\nselect Architect: Select build\nkey Q\naim 9 35.5 8\n";
        // Enter marks the circle, the actions window offers Dismantle, Yes links it to the bench and counts down.
        const string Linked = Site + "key Return\nbutton Dismantle | 2 pieces\nbutton Yes\n";

        static string After(string o, string cmd) => o.Substring(o.IndexOf("> " + cmd, StringComparison.Ordinal));

        // The ring follows the aim and the wheel widens it; Enter, Dismantle, Yes link it to the bench; after the
        // countdown the floors are gone and their stone lies in a new wood chest.
        [Fact]
        public void Dismantle_MarkedCircleGoesIntoANewWoodChest()
        {
            using var host = new HostRun();
            string o = host.Run(Site + "screen\nwheel 1\nwheel 1\nscreen\nkey Return\nbutton Dismantle | 2 pieces\n"
                + "button Yes\nworld\nuntil Dismantling complete\nworld 9 8 12\ninventory 9 35 9\ninventory\n");
            string[] screens = o.Split("> screen");
            Assert.Matches(@"shown Architect_Anel at \(9\.\d+, 36\.\d+, 7\) yaw 0: 21 models", screens[1]);   // radius 4
            Assert.Contains("shown Architect_Anel at (9.33, 36.07, 7) yaw 0: 26 models", screens[2]);       // radius 5
            Assert.Contains("Dismantle area linked.", o);
            Assert.Contains("architect_pedido_tipo=\"desmontar\"", After(o, "world"));
            string done = After(o, "until Dismantling complete");
            Assert.Contains("Dismantling complete: 2 pieces. 1 chests.", done);
            Assert.DoesNotContain("stone_floor_2x2", done);
            Assert.Matches("piece_chest_wood .* items 1", done);
            Assert.Contains("Stone x12 [Stone]", done);
            Assert.Contains("Wood x30 [Wood]", After(o, "inventory\n"));   // 100 less the bench and the chest
        }

        // After a dismantle: the terrain reset offered at the end of a dismantle is accepted, the Reset tool never in hand.
        [Fact]
        public void Dismantle_OfferedTerrainResetRestoresTheGround()
        {
            using var host = new HostRun();
            string o = host.Run("level 9 8 4 37\n" + Linked + "until Reset the area's terrain\nscreen\nbutton Yes\nuntil Ground restored to natural.\nground 9 8\n");
            Assert.Contains("text: Reset the area's terrain (2 m) too?", After(o, "screen"));
            string reset = o.Substring(o.LastIndexOf("> button Yes"));
            Assert.Contains("Ground restored to natural.", reset);
            Assert.Contains("ground at (9, 8): 35.51", reset);   // the host's natural ground there, not the raised 37
        }

        // The eyedropper picks a build, Copy blueprint asks for a name; the same name twice gives a second,
        // numbered file; the blueprint list offers both and loads the copy.
        [Fact]
        public void Copy_PickedBuildSavesNumberedBlueprintsThatTheListLoads()
        {
            using var host = new HostRun();
            string o = host.Run("frames 5\nplace Construction bench 3 34.74 3\nplace Stone floor 2x2 8 35.39 8\n"
                + "place Wood wall 8 35.59 9\nframes 60\nselect Architect: Select build\naim 8 35.5 8\nclick left\n"
                + "button Copy blueprint | 2 pieces\nscreen\ntype Casa\nclick left\nbutton Copy blueprint | 2 pieces\ntype Casa\n"
                + "select Architect: Build\nframes 5\nbutton Casa (1)\nscreen\nbutton Casa\nbutton Preview\n");
            Assert.Contains("text input: Blueprint name", o);
            Assert.Contains("Saved: Casa.blueprint — 2 pieces", o);
            Assert.Contains("Saved: Casa (1).blueprint — 2 pieces", o);
            string dir = host.File_("BepInEx/config/PlanBuild/blueprints");
            Assert.Equal("#Name:Casa", File.ReadLines(Path.Combine(dir, "Casa.blueprint")).First());
            string[] copy = File.ReadAllLines(Path.Combine(dir, "Casa (1).blueprint"));
            Assert.Equal("#Name:Casa (1)", copy[0]);
            Assert.Equal(new[] { "stone_floor_2x2", "woodwall" }, copy.SkipWhile(l => l != "#Pieces").Skip(1).Select(l => l.Split(';')[0]));
            Assert.Contains("button [Casa]", After(o, "button Casa (1)"));
            Assert.Contains("Casa: 2 pieces", After(o, "button Preview"));
        }

        // A linked dismantle puts its pin on the bench; a relog ends the countdown, the pin comes back from the
        // bench's request (whose eyedropper selection is gone); "Cancel all" at the bench takes it away.
        [Fact]
        public void Pins_FollowTheBenchRequestAcrossRelogUntilCancelled()
        {
            using var host = new HostRun();
            string o = host.Run(Linked + "screen\nrelog\nwait 3\nscreen\ngoto 3 34.74 1\nuse 3 34.74 3\nbutton Dismantle\n"
                + "use 3 34.74 3\nbutton Cancel | all\nbutton Yes\nscreen\n");
            const string Pin = "map pin Architect: Dismantling at (3, 34.74, 3)";
            string[] screens = o.Split("> screen");
            Assert.Contains(Pin, screens[1]);
            Assert.DoesNotContain("map pin", After(o, "relog").Split("> wait")[0]);
            Assert.DoesNotContain("Exception", o);
            Assert.Contains(Pin, screens[2]);
            Assert.Contains("Select the build again with the pipette.", After(o, "button Dismantle"));
            Assert.Contains("All cancelled.", screens[3]);
            Assert.DoesNotContain("map pin", screens[3]);
        }

        // Destroying the bench during the countdown cancels the dismantle and its pin; the floors stay.
        [Fact]
        public void DestroyedBench_CancelsItsDismantleAndPin()
        {
            using var host = new HostRun();
            string o = host.Run(Linked + "screen\ndestroy 3 34.74 3\nscreen\nwait 6\nworld\n");
            Assert.Contains("map pin Architect: Dismantling", After(o, "screen"));
            Assert.Contains("destroyed piece_workbench", o);
            string after = After(o, "destroy");
            Assert.DoesNotContain("map pin", after);
            Assert.DoesNotContain("Dismantling complete", after);
            Assert.Equal(2, after.Split("stone_floor_2x2").Length - 1);
            Assert.DoesNotContain("piece_chest_wood", after);
        }

        // Unloading the plug-in closes the actions window, hides the ring and takes every Architect piece,
        // the construction bench included, out of the hammer.
        [Fact]
        public void Quit_ClosesWindowsAndEmptiesTheHammerOfArchitect()
        {
            using var host = new HostRun();
            string o = host.Run(Site + "key Return\nscreen\nquit\n");
            string before = After(o, "screen").Split("> quit")[0], after = After(o, "quit");
            Assert.Contains("text: Build: 2 pieces (2 yours)", before);
            Assert.Contains("shown Architect_Anel", before);
            Assert.Matches("build menu Misc.*Architect: Select build.*Construction bench", before);
            Assert.Contains("build menu Misc", after);
            Assert.DoesNotContain("Architect", after);
            Assert.DoesNotContain("Construction bench", after);
            Assert.DoesNotContain("window ", after);
        }

        // CopyFile: names cleaned for every file system, never an overwrite, the header names the number.
        [Fact]
        public void CopyFile_SafeNamesAndNumberedCopies()
        {
            Assert.Equal("Casa", CopyFile.SafeName("  Casa.BLUEPRINT "));
            Assert.Equal("a_b_c", CopyFile.SafeName("a/b\tc"));
            Assert.Equal("Casa", CopyFile.SafeName(" ..Casa.. "));
            Assert.Equal("Blueprint con.txt", CopyFile.SafeName("con.txt"));
            Assert.Equal("Blueprint COM1", CopyFile.SafeName("COM1"));
            Assert.Equal("COM0", CopyFile.SafeName("COM0"));
            Assert.Equal("COMX1", CopyFile.SafeName("COMX1"));
            Assert.Equal(new string('x', 79), CopyFile.SafeName(new string('x', 79) + ". " + new string('y', 30)));   // cut at 80
            Assert.Throws<ArgumentException>(() => CopyFile.SafeName(" . .blueprint"));
            string dir = Path.Combine(Path.GetTempPath(), "architect-tests-" + Guid.NewGuid().ToString("N"));
            try
            {
                Assert.Equal(Path.Combine(dir, "Casa.blueprint"), CopyFile.Save(dir, "Casa", new[] { "a" }));
                File.WriteAllText(Path.Combine(dir, "Casa (2).blueprint"), "mine");
                Assert.Equal(Path.Combine(dir, "Casa (1).blueprint"), CopyFile.Save(dir, "Casa.blueprint", new[] { "b" }));
                Assert.Equal(Path.Combine(dir, "Casa (3).blueprint"), CopyFile.Save(dir, "Casa", new[] { "c" }));
                Assert.Equal("mine", File.ReadAllText(Path.Combine(dir, "Casa (2).blueprint")));
                string[] first = File.ReadAllLines(Path.Combine(dir, "Casa.blueprint")), third = File.ReadAllLines(Path.Combine(dir, "Casa (3).blueprint"));
                Assert.Equal(new[] { "#Name:Casa", "a" }, new[] { first[0], first[^1] });
                Assert.Equal(new[] { "#Name:Casa (3)", "#Pieces", "c" }, new[] { third[0], third[^2], third[^1] });
            }
            finally { Directory.Delete(dir, true); }
        }

        static ItemDrop.ItemData Item(string name, int n, int quality = 1)
        {
            var i = new ItemDrop.ItemData { m_stack = n, m_quality = quality };
            i.m_shared.m_name = name;
            i.m_shared.m_maxStackSize = 50;
            return i;
        }

        // StoreInChests/ChestLocationSearch: what came out fills matching stacks, then empty slots, chest after
        // chest, and hands back the rest; new chests keep a margin off the dismantled volume.
        [Fact]
        public void Chests_TransferInOrderAndSpotsOutsideTheArea()
        {
            var a = new Inventory("a", null, 1, 1);
            a.AddItem(Item("stone", 40));
            var b = new Inventory("b", null, 2, 1);
            var dest = new List<Inventory> { null, a, b };
            Assert.Null(StoreInChests.Transfer(dest, Item("stone", 60)));
            Assert.Equal(50, a.CountItems("stone"));
            Assert.Equal(50, b.CountItems("stone"));
            var rest = StoreInChests.Transfer(dest, Item("stone", 70));
            Assert.Equal(20, rest.m_stack);
            Assert.Equal(100, b.CountItems("stone"));
            Assert.Equal(70, StoreInChests.Transfer(new List<Inventory> { a }, Item("stone", 70, quality: 2)).m_stack);   // other quality: no room
            var area = new List<Bounds> { new Bounds(new Vector3(5, 0, 5), new Vector3(10, 2, 10)) };
            Assert.True(ChestLocationSearch.Outside(new Vector3(11.6f, 0, 5), area, 1.5f));
            Assert.False(ChestLocationSearch.Outside(new Vector3(11.4f, 0, 5), area, 1.5f));
            Assert.False(ChestLocationSearch.Outside(new Vector3(11, 0, 11), area, 1.5f));     // corner: 1.41 m off
            Assert.False(ChestLocationSearch.Outside(new Vector3(5, 0, 5), area, 0.01f));
            Assert.True(ChestLocationSearch.Outside(new Vector3(5, 0, 5), new List<Bounds>(), 16f));
        }

        // BuildActionsRule (the actions window): benches never count for an action, vehicles are not dismantled,
        // piles not copied, others' pieces only by an admin; an action with nothing to do gives its reason.
        [Fact]
        public void BuildActionsRule_CountsPerActionAndReason()
        {
            var pieces = new List<PieceInfo> {
                new PieceInfo { Your = true }, new PieceInfo { Your = true, Bench = true }, new PieceInfo { Your = true, Vehicle = true },
                new PieceInfo { Your = true, Pile = true }, new PieceInfo { Your = false } };
            var c = BuildActionsRule.Count(pieces, false);
            Assert.Equal((5, 4, 2, 2, 3), (c.Total, c.Yours, c.Dismantle, c.Copy, c.Refresh));
            c = BuildActionsRule.Count(pieces, true);
            Assert.Equal((3, 3, 4), (c.Dismantle, c.Copy, c.Refresh));
            Assert.Equal(3, BuildActionsRule.HowMany(BuildAction.Copy, c));
            Assert.Null(BuildActionsRule.Reason(BuildAction.Dismantle, c));
            var none = BuildActionsRule.Count(new List<PieceInfo> { new PieceInfo { Your = false } }, false);
            Assert.Equal(BuildActionsRule.NoPieces, BuildActionsRule.Reason(BuildAction.Refresh, none));
            Assert.Equal(0, BuildActionsRule.Count(null, true).Total);
        }
    }
}
