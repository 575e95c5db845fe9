using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Architect.Tests
{
    public class AssembleTests
    {
        const string Plans = "BepInEx/config/PlanBuild/blueprints/";
        // Flat ground at 35 around (0, 8), a construction bench and a chest beside it.
        const string Site = "level 0 8 9 35\nplace Construction bench -4 35 3\nplace Chest -6 35 3\n";
        // The first blueprint of the list aimed at (0, 35, 9) and fixed with a click.
        const string Pin = "goto 2 35 2\nselect Architect: Build\nframes 30\nbutton Preview\naim 0 35 9\nframes 20\nclick left\nframes 40\n";
        // The bench's actions: prepare the ground without a ramp.
        const string Prepare = "goto -3 35 1\nuse -4 35 3\nuntil Prepare the ground to unlock the build.\nbutton Prepare | terrain\nframes 5\nbutton No ramp\nuntil Ground ready, checking the build.\n";
        // Stone for the preparation into the chest (the chest must be open).
        const string Stone = "give Stone 100\nput Stone 150\n";
        const string Cabana = "#Name:Cabana\n#Pieces\nwood_floor;Building;0;0;0;0;0;0;1\nwood_floor;Building;2;0;0;0;0;0;1\n"
            + "woodwall;Building;0;0.2;-1;0;0;0;1\nwoodwall;Building;2;0.2;-1;0;0;0;1\n";

        static void Write(HostRun h, string rel, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(h.File_(rel)));
            File.WriteAllText(h.File_(rel), text);
        }

        static string Floor(string name) => "#Name:" + name + "\n#Pieces\nwood_floor;Building;0;0;0;0;0;0;1\n";

        // A floor and 60 beams: 61 wood.
        static string Pillar() => "#Name:Pilar\n#Pieces\nwood_floor;Building;0;0;0;0;0;0;1\n"
            + string.Concat(Enumerable.Range(1, 60).Select(i => "wood_beam;Building;0;" + (0.2f * i).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ";0;0;0;0;1\n"));

        static string After(string o, string cmd) => o.Substring(o.IndexOf("> " + cmd, StringComparison.Ordinal));

        static string Repeat(string cmd, int n) => string.Concat(Enumerable.Repeat(cmd, n));

        // The list holds the save folder's and the state folder's blueprints; it scrolls, Esc collapses then
        // closes it, Cancel closes it, Backspace brings it back; the chosen one's ghost follows the aim over the
        // terrain marks; [ switches, . turns, PageUp raises.
        [Fact]
        public void ChooseAndAim_ListScrollsAndTheGhostFollowsTheAim()
        {
            using var host = new HostRun();
            foreach (string n in new[] { "Alpha", "Bravo", "Charlie", "Delta", "Echo" }) Write(host, Plans + n + ".blueprint", Floor(n));
            Write(host, "Architect/Zulu.blueprint", "#Name:Cabana\n#Pieces\nwood_floor;Building;0;0;0;0;0;0;1\nwoodwall;Building;0;0.2;-1;0;0;0;1;;1;1;1\n");
            string o = host.Run("level 0 8 9 35\nplace Construction bench -4 35 3\ngoto 2 35 2\nselect Architect: Build\nframes 30\n"
                + "button Zulu\nscreen\nwheel -1\nscreen\nkey Escape\nscreen\nkey Escape\nscreen\nkey Backspace\nframes 3\nbutton Cancel\n"
                + "screen\nkey Backspace\nframes 3\nbutton Zulu\nwheel -1\nbutton Echo\nbutton Preview\naim 0 35 9\nwait 1\nscreen\n"
                + "aim 2 35 12\nwait 1\nscreen\nkey RightBracket\nkey Period\nkey PageUp\nwait 1\nscreen\n");
            string[] s = o.Split("> screen");
            Assert.Contains("text: Builds", s[1]);
            Assert.Contains("button [Delta]", s[1]);
            Assert.DoesNotContain("button [Echo]", s[1]);         // five rows: Zulu, Alpha … Delta
            Assert.Contains("button [Echo]", s[2]);               // scrolled one row
            Assert.Contains("text: Builds", s[3]);                // Esc collapses
            Assert.DoesNotContain("button [Echo]", s[3]);
            Assert.DoesNotContain("text: Builds", s[4]);          // Esc closes
            Assert.DoesNotContain("text: Builds", s[5]);          // Cancel closes
            Assert.Contains("Echo: 1 pieces", o);
            Assert.Contains("shown Architect_Fantasma at (0, 34.82, 9) yaw 0: 1 models", s[6]);
            Assert.Contains("shown Architect_Outline", s[6]);
            Assert.Contains("shown Architect_Fantasma at (2, 34.82, 12) yaw 0: 1 models", s[7]);
            Assert.Contains("Cabana: 2 pieces", After(o, "key RightBracket"));
            Assert.Contains("shown Architect_Fantasma at (2, 35.07, 12) yaw 22.5: 2 models", s[8]);
            Assert.DoesNotContain("architect_pedido", o);
        }

        // N finds no spot for a blueprint wider than the loaded ground and says why; on a mound it fixes the
        // blueprint on the flattest spot beside it.
        [Fact]
        public void AutoPlace_FixesTheFlattestSpotOrSaysWhyNot()
        {
            using var host = new HostRun();
            Write(host, Plans + "Casa.blueprint", "#Name:Casa\n#Pieces\nwood_floor;Building;0;0;0;0;0;0;1\nwood_floor;Building;2;0;0;0;0;0;1\n");
            Write(host, Plans + "Ponte.blueprint", "#Name:Ponte\n#Pieces\nwood_floor;Building;-66;0;0;0;0;0;1\nwood_floor;Building;66;0;0;0;0;0;1\n");
            string o = host.Run("level 0 20 4 40\nplace Construction bench 0 34.3 12\ngoto 0 34 14\nselect Architect: Build\nframes 30\n"
                + "button Casa\nbutton Ponte\nbutton Preview\naim 0 34.17 17\nframes 20\nkey N\nuntil Could not find a spot\nworld 0 12 1\nkey Backspace\n"
                + "frames 3\nbutton Preview\naim 0 34.17 17\nframes 20\nkey N\nuntil flattest spot\nworld 0 12 1\n");
            string failed = After(o, "key N");
            Assert.Contains("message: Could not find a spot within 24 m that works with just a hoe and stone without burying the floor", failed);
            Assert.DoesNotContain("architect_pedido_tipo", failed.Substring(0, failed.IndexOf("> key Backspace")));
            string found = After(After(o, "key Backspace"), "key N");
            Match m = Regex.Match(found, @"flattest spot: \((-?\d+); (-?\d+)\), locked");
            Assert.True(m.Success, found);
            Assert.True(new Vector2(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value) - 20).magnitude > 5f);   // off the mound
            Assert.Contains("architect_pedido_tipo=\"montar\" architect_pedido_nome=\"Casa\"", After(found, "world"));
        }

        // Enter fixes the place: the bench's ZDO holds the request and lugar.txt is written; after a relog the
        // place comes back; at a later login with no bench there the saved place is dropped.
        [Fact]
        public void Fix_LinksTheBenchSavesThePlaceAndResumesAfterRelog()
        {
            using var host = new HostRun();
            Write(host, Plans + "Cabana.blueprint", Cabana);
            string o = host.Run("level 0 8 9 35\nplace Construction bench -4 35 3\ngoto 2 35 2\nselect Architect: Build\nframes 30\n"
                + "button Preview\naim 0 35 9\nframes 20\nkey Return\nframes 30\nworld -4 3 1\nrelog\nframes 60\nworld -4 3 1\nscreen\n");
            string request = "architect_pedido_centro=(0, 34.82, 9) architect_pedido_tipo=\"montar\" architect_pedido_nome=\"Cabana\"";
            Assert.Contains(request, After(o, "world"));
            string again = After(o, "relog");
            Assert.Contains("saved area of Cabana restored", again);
            Assert.Contains(request, again);
            Assert.Contains("map pin Architect: Construction at (-4, 35, 3)", again);
            Assert.DoesNotContain("RESET GROUND", o);
            string[] place = File.ReadAllText(host.File_("Architect/lugar.txt")).Split('|');
            Assert.Equal(Path.GetFullPath(host.File_(Plans + "Cabana.blueprint")), place[1]);
            Assert.Equal(new[] { "0", "34.82", "9", "0", "build" }, place.Skip(2).Select(x => float.TryParse(x, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float f) ? Math.Round(f, 2).ToString(System.Globalization.CultureInfo.InvariantCulture) : x));
            // A new session of the same world without the bench.
            string later = host.Run("frames 60\n");
            Assert.Contains("Planning without a bench discarded", later);
            Assert.False(File.Exists(host.File_("Architect/lugar.txt")));
        }

        // A workbench used from inside the area shows the block (ground not prepared, then short material);
        // far away the list says to come closer; with all met it asks "Build 4 pieces?", counts down and builds
        // from the chest.
        [Fact]
        public void Build_ShowsEachBlockThenAsksCountsDownAndBuilds()
        {
            using var host = new HostRun();
            Write(host, Plans + "Cabana.blueprint", Cabana);
            string o = host.Run(Site + "use -6 35 3\nput Wood 2\n" + Stone + "key Tab\nplace Workbench 8 35 15\n" + Pin
                + "goto 0 35 9\nuse 8 35 15\nkey Tab\n" + Prepare.Replace("Ground ready, checking the build.", "not possible yet: missing materials: Wood 2/6") + "goto 0 35 9\nuse 8 35 15\nkey Tab\n"
                + "goto -5 35 1\nuse -6 35 3\nput Wood 10\nkey Tab\ngoto -4 35 -62\nuntil get closer (within 60 m\nscreen\n"
                + "goto 0 35 9\nwait 4\nuse 8 35 15\nframes 3\nscreen\nbutton Yes\nframes 30\nscreen\nuntil Build completed\nworld 0 8 3\ninventory -6 35 3\n");
            Assert.Contains("message: Ground needs preparing.", After(o, "use 8 35 15"));
            Assert.Contains("message: Missing materials: Wood 2/6", After(After(o, "button No ramp"), "use 8 35 15"));
            string[] s = o.Split("> screen");
            Assert.Contains("gui label: get closer (within 60 m of the center)", s[1]);
            Assert.Contains("text: Build 4 pieces?", s[2]);
            Assert.Contains("text: 2", s[3]);                     // the countdown
            string done = After(o, "until Build completed");
            Assert.Contains("Build completed", done);
            Assert.Equal(2, Regex.Matches(done, @"wood_floor \(\d, 34\.82, 9\) yaw 0\.02 creator 5001").Count);
            Assert.Equal(2, Regex.Matches(done, @"woodwall \(\d, 35\.02, 8\)").Count);
            Assert.Contains("Wood x6 [Wood]", done);              // 12 − 6
        }

        // The chest's wood and the wood stack beside the bench pay; stopping the build (Backspace) gives every
        // unplaced piece's wood back to the chest, the stack's included; the player's own wood is not touched.
        [Fact]
        public void Pay_ChestAndPileGiveTheMaterialAndUnplacedPiecesAreRefunded()
        {
            using var host = new HostRun();
            Write(host, Plans + "Pilar.blueprint", Pillar());
            string o = host.Run(Site + "place Wood stack -6 35 6\nuse -6 35 3\nput Wood 55\n" + Stone + "key Tab\n" + Pin + Prepare
                + "use -4 35 3\nuntil Ground ready. Build available.\nbutton Build\nframes 5\nbutton Yes\nuntil label: 0 / 61 pieces\nkey Backspace\n"
                + "wait 3\nworld\ninventory -6 35 3\ninventory\n");
            string end = After(o, "world");
            Assert.Contains("stopping the build; the material of the missing pieces goes back to the chest", o);
            // The stop lands as the build starts, paid and before its first piece: all 61 pieces are refunded.
            Assert.Empty(Regex.Matches(end, @"  (wood_floor|wood_beam) \(0, "));
            Assert.DoesNotContain("wood_stack", end);             // the pile was taken
            string chest = After(end, "inventory -6 35 3");
            int wood = Regex.Matches(chest.Substring(0, chest.IndexOf("> inventory\n")), @"Wood x(\d+) \[Wood\]").Sum(m => int.Parse(m.Groups[1].Value));
            Assert.Equal(55 + 10, wood);
            Assert.Contains("Wood x15 [Wood]", After(end, "inventory\n"));   // 100 − bench, chest, stack, 55
        }

        // The material list shows the stone the pinned build's ground lacks; Ctrl+I hides it, which the state folder
        // remembers across a relog and into the next session, where Ctrl+I shows it again; while building, the progress
        // panel counts the pieces.
        [Fact]
        public void Hud_MaterialListTogglesAndProgressCountsPieces()
        {
            using var host = new HostRun();
            Write(host, Plans + "Pilar.blueprint", Pillar());
            string toggle = "hold LeftControl\nkey I\nrelease LeftControl\n";
            string o = host.Run(Site + "use -6 35 3\nput Wood 70\nkey Tab\n" + Pin + "until label: Stone\nscreen\n" + toggle + "screen\nrelog\nframes 60\nscreen\n"
                + "goto -5 35 1\nuse -6 35 3\n" + Stone + "key Tab\n" + Prepare + "use -4 35 3\nuntil Ground ready. Build available.\nbutton Build\n"
                + "frames 5\nbutton Yes\nuntil 1 / 61 pieces\nscreen\nuntil Build completed\n");
            string[] s = o.Split("> screen");
            Assert.Contains("gui label: Build: Pilar", s[1]);
            Assert.Matches(@"gui label: Stone\n(.*\n)*gui label: × \d+", s[1]);
            Assert.DoesNotContain("gui label", s[2]);
            Assert.Contains("saved area of Pilar restored", s[2]);   // after the relog the build is pinned again, its list hidden
            Assert.DoesNotContain("gui label: Build: Pilar", s[3]);
            Assert.Contains("Build completed", o);
            string progress = string.Join("", s.Skip(4));
            Assert.Contains("gui label: Building", progress);
            Assert.Matches(@"gui label: [1-9]\d* / 61 pieces", progress);
            Assert.True(File.Exists(host.File_("Architect/lista-oculta.txt")));
            string next = host.Run(Site + Pin + "screen\n" + toggle + "screen\n");
            string[] n = next.Split("> screen");
            Assert.DoesNotContain("gui label: Build: Pilar", n[1]);
            Assert.Contains("gui label: Build: Pilar", n[2]);
            Assert.False(File.Exists(host.File_("Architect/lista-oculta.txt")));
        }

        // The blueprint reader: each malformed file is refused with its reason when the list loads it ([ steps),
        // a good one with decimal commas and the 13-column form loads under its #Name.
        [Fact]
        public void BlueprintReader_RefusesMalformedFilesWithTheirReason()
        {
            using var host = new HostRun();
            string P(string rows) => "#Name:x\n#Pieces\n" + rows;
            Write(host, Plans + "A.blueprint", P("wood_floor;Building;0;0;0;0;0;1\n"));
            Write(host, Plans + "B.blueprint", P("wood_floor;Building;0;0;0;0;0;0;1;;1\n"));
            Write(host, Plans + "C.blueprint", P("wood_floor;Building;0;0;0;0;0;0;1;;1;2;1\n"));
            Write(host, Plans + "D.blueprint", P("wood_floor;Building;0;0;0;0;0;0;0.98\n"));
            Write(host, Plans + "E.blueprint", P("wood_floor;Building;0;0;0;0;0;0;1\nnopiece;Misc;0;0;0;0;0;0;1\n"));
            Write(host, Plans + "F.blueprint", "#Name:x\nwood_floor;Building;0;0;0;0;0;0;1\n#Pieces\n");
            Write(host, Plans + "G.blueprint", P("wood_floor;Building;x;0;0;0;0;0;1\n"));
            Write(host, Plans + "H.blueprint", P(Repeat("wood_beam;Building;0;0;0;0;0;0;1\n", 20001)));
            Write(host, Plans + "I.blueprint", "#Name:Bom\n#Pieces\nwood_floor;Building;0,5;0;0;0;0;0;1\nwood_beam;Building;0;0,2;0;0;0;0;0,99;;1;1;1\n");
            string o = host.Run("place Construction bench 3 34.74 3\nselect Architect: Build\nframes 30\nbutton Preview\n"
                + Repeat("key RightBracket\n", 8));
            Assert.Contains("Could not read A.blueprint: incomplete piece line", o);
            Assert.Contains("Could not read B.blueprint: unsupported metadata/chest contents", o);
            Assert.Contains("Could not read C.blueprint: embedded content or altered scale not allowed", o);
            Assert.Contains("Could not read D.blueprint: invalid transform", o);
            Assert.Contains("Could not read E.blueprint: unknown piece: nopiece", o);
            Assert.Contains("Could not read F.blueprint: invalid piece count", o);
            Assert.Contains("Could not read G.blueprint: invalid position/rotation: wood_floor", o);
            Assert.Contains("Could not read H.blueprint: invalid piece count", o);
            Assert.Contains("Bom: 2 pieces", o);
        }

        // Ground rule of the blueprint: which pieces are floors, how deep a sunken floor digs, a stair's slope, and
        // the 0.5-per-cell cap between sunken cells.
        [Fact]
        public void BlueprintGroundRule_FloorsQuotaStairAndLinkedLows()
        {
            Assert.True(BlueprintGroundRule.Floor("stone_floor_2x2"));
            Assert.True(BlueprintGroundRule.Floor("wood_stair"));
            Assert.True(BlueprintGroundRule.Floor("piece_stepladder"));
            Assert.False(BlueprintGroundRule.Floor("Wood_Floor"));              // case-sensitive
            Assert.False(BlueprintGroundRule.Floor("woodwall"));
            Assert.Equal(-1f, BlueprintGroundRule.Quota("wood_floor", -1f));
            Assert.Equal(0f, BlueprintGroundRule.Quota("wood_floor", -0.1f, -0.05f, 1f));   // top not below −0.05
            Assert.Equal(0f, BlueprintGroundRule.Quota("wood_floor", -1f, -0.5f, 0.9f));    // tilted
            Assert.Equal(0f, BlueprintGroundRule.Quota("wood_floor", -1f, float.NaN, 1f));
            Assert.Equal(0f, BlueprintGroundRule.Quota("woodwall", -1f));
            Assert.Equal(-1f, BlueprintGroundRule.Stair(-2f, 1.3f, 1f, 1.5f), 4);          // 1.3 → 1.5, progress 2/3
            Assert.Equal(-2f, BlueprintGroundRule.Stair(-2f, 1.25f, 0f, 1f));          // 1.25 → 1.0 (banker's), no progress
            Assert.Equal(0f, BlueprintGroundRule.Stair(-1f, 2f, 5f, 0.2f));            // progress clamps to 1; never above 0
            var cells = new Dictionary<Vector2Int, float> { [new Vector2Int(0, 0)] = -2f, [new Vector2Int(2, 0)] = 0f,
                [new Vector2Int(0, 1)] = -2.2f, [new Vector2Int(5, 0)] = -0.1f, [new Vector2Int(1, 0)] = -1.9f };
            BlueprintGroundRule.LinkFloors(cells);
            Assert.Equal(-1.4f, cells[new Vector2Int(2, 0)], 4);   // the nearest low caps it: −1.9 + 0.5
            Assert.Equal(-2.2f, cells[new Vector2Int(0, 1)]);      // nothing lower
            Assert.Equal(-1.9f, cells[new Vector2Int(1, 0)]);      // lows nearby cap no lower than itself
            Assert.Equal(-0.1f, cells[new Vector2Int(5, 0)]);
        }
    }
}
