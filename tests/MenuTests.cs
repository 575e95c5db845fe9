using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Architect.Tests
{
    /// <summary>Bench actions menu, terrain preparation, the build schedule and its routine.</summary>
    public class MenuTests
    {
        // A bench at (3, 3) on the host's sloping ground, a chest with stones and wood beside it.
        const string Base = "frames 5\ngoto 3 34.76 0\nplace Construction bench 3 34.74 3\nplace Chest 6 35.39 3\nframes 30\n"
            + "give Stone 50\ngive Wood 50\nuse 6 35.39 3\nput Stone 100\nput Wood 100\nkey Tab\n";
        // Fixes the open blueprint at the aim from where the player stands, then back to the bench and into the schedule.
        static string FixAndAdd(string name, string from, string aim) => "goto " + from + "\naim " + aim + "\nframes 30\nclick left\n"
            + "frames 150\ngoto 3 34.76 0\nuse 3 34.74 3\nbutton Build | schedule\nbutton Add marked build: " + name + "\n"
            + "use 3 34.74 3\nbutton Cancel | all\nbutton Yes\nframes 5\n";
        // Both blueprints fixed 37 and 44 m from the bench and added to the schedule.
        const string TwoInSchedule = Base + "select Architect: Build\nframes 10\nbutton Preview\nframes 60\n";
        static readonly string Schedule = TwoInSchedule + FixAndAdd("Casa", "18 34.58 16", "30 35.32 28")
            + "select Wood floor 2x2\nselect Architect: Build\nframes 30\nbutton Casa\nbutton Torre\nbutton Preview\nframes 60\n"
            + FixAndAdd("Torre", "-22 33.94 -22", "-28 33.09 -28");

        static void Blueprints(HostRun host)
        {
            string dir = host.File_("BepInEx/config/PlanBuild/blueprints");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "Casa.blueprint"), "#Name:Casa\n#Pieces\nwood_floor;Building;0;0;0;0;0;0;1\n"
                + "wood_floor;Building;2;0;0;0;0;0;1\nwoodwall;Building;-1;0.2;0;0;0.7071068;0;0.7071068\nwoodwall;Building;3;0.2;0;0;0.7071068;0;0.7071068\n");
            File.WriteAllText(Path.Combine(dir, "Torre.blueprint"), "#Name:Torre\n#Pieces\nwood_floor;Building;0;0;0;0;0;0;1\n"
                + "woodwall;Building;0;0.2;-1;0;0;0;1\nwoodwall;Building;0;0.2;1;0;0;0;1\n");
        }

        // What each command printed, by its position among the commands that start with `verb`.
        static string After(string o, string verb, int n) => o.Split("\n> ").Where(s => s.StartsWith(verb)).ElementAt(n);

        // Use on the bench opens the six actions; Close and Esc close it; each button reaches its job.
        [Fact]
        public void BenchMenu_OpensOnUseClosesAndEachButtonReachesItsJob()
        {
            using var host = new HostRun();
            string o = host.Run("frames 5\ngoto 3 34.76 0\nplace Construction bench 3 34.74 3\nframes 30\nuse 3 34.74 3\nscreen\n"
                + "button Close\nscreen\nuse 3 34.74 3\nkey Escape\nframes 2\nscreen\nuse 3 34.74 3\nbutton Furnish\n"
                + "use 3 34.74 3\nbutton Build | schedule\nscreen\nbutton Close\nuse 3 34.74 3\nbutton Cancel | all\nbutton Yes\n"
                + "use 3 34.74 3\nbutton Select | build\nquit\n");
            string menu = After(o, "screen", 0);
            Assert.Contains("text: Select a build with the hammer.", menu);
            Assert.Contains("button [Prepare | terrain] (disabled)", menu);
            foreach (string b in new[] { "Furnish]", "Select | build]", "Cancel | all]", "Build | schedule]" }) Assert.Contains("[" + b, menu);
            Assert.DoesNotContain("text: Construction bench", After(o, "screen", 1));
            Assert.DoesNotContain("text: Construction bench", After(o, "screen", 2));
            Assert.DoesNotContain("menu open", After(o, "screen", 2));   // the same Esc does not open the game menu
            Assert.Contains("None of your pieces are in the area.", After(o, "button Furnish", 0));
            Assert.Contains("Work schedule is empty.", After(o, "screen", 3));
            Assert.Contains("All cancelled.", After(o, "button Yes", 0));
            Assert.Contains("Click a piece of the build.", After(o, "button Select | build", 0));
        }

        // A blueprint fixed on sloping ground; the menu's "Prepare terrain" levels it and the build then goes up.
        [Fact]
        public void PrepareTerrain_LevelsTheGroundUnderAFixedBlueprintAndUnblocksTheBuild()
        {
            using var host = new HostRun();
            Blueprints(host);
            string o = host.Run(Base + "select Architect: Build\nframes 10\nbutton Preview\nframes 60\naim 12 35.17 12\nframes 30\n"
                + "click left\nframes 60\nuse 3 34.74 3\nuntil Prepare the ground to unlock the build.\nscreen\nground 10 12\nground 14 12\nbutton Prepare | terrain\n"
                + "frames 5\nbutton With ramp\nuntil Ground ready, checking the build.\nground 10 12\nground 14 12\nuse 3 34.74 3\n"
                + "until Ground ready. Build available.\nscreen\nbutton Build\nbutton Yes\nuntil Build completed\nworld\ninventory 6 35.39 3\nquit\n");
            Assert.Contains("Prepare the ground to unlock the build.", After(o, "screen", 0));
            Assert.Contains("button [Build] (disabled)", After(o, "screen", 0));
            Assert.NotEqual(After(o, "ground 10", 0).Split(':')[1], After(o, "ground 14", 0).Split(':')[1]);
            Assert.Equal(After(o, "ground 10", 1).Split(':')[1], After(o, "ground 14", 1).Split(':')[1]);
            Assert.Contains("Ground ready. Build available.", After(o, "screen", 1));
            Assert.Contains("button [Build]\n", After(o, "screen", 1));
            Assert.Contains("Build completed", o);
            Assert.Equal(2, After(o, "world", 0).Split('\n').Count(l => l.Contains("wood_floor (")));
            Assert.Equal(2, After(o, "world", 0).Split('\n').Count(l => l.Contains("woodwall (")));
            int stones = After(o, "inventory", 0).Split('\n').Where(l => l.Contains("Stone x")).Sum(l => int.Parse(l.Split('x')[1].Split(' ')[0]));
            Assert.Equal(85, stones);   // 100 less the 15 that the ground took
        }

        // Fixed builds are added from the bench, listed with their state, marked, kept across a relog; Run and Stop.
        [Fact]
        public void Schedule_ListsMarksKeepsAcrossRelogAndStops()
        {
            using var host = new HostRun();
            Blueprints(host);
            string o = host.Run(Schedule + "relog\nselect Wood floor 2x2\nframes 10\nuse 3 34.74 3\nbutton Build | schedule\nscreen\n"
                + "button [  ]  Build Torre (-28, -28)\nscreen\nbutton Run (1)\nframes 40\nuse 3 34.74 3\nbutton Build | schedule\n"
                + "button Stop automatic schedule\nquit\n");
            Assert.Contains("Casa: added to the work schedule (1).", o);
            Assert.Contains("Torre: added to the work schedule (2).", o);
            string list = After(o, "screen", 0);
            Assert.Contains("button [[  ]  Build Casa (30, 28)]", list);
            Assert.Contains("button [[  ]  Build Torre (-28, -28)]", list);
            Assert.Contains("button [Run (0)] (disabled)", list);
            Assert.Contains("gui label: Build schedule: Build Torre", list);   // the steps of the chosen build
            Assert.Contains("button [[x]  Build Torre (-28, -28)]", After(o, "screen", 1));
            Assert.Contains("button [Run (1)]\n", After(o, "screen", 1));
            Assert.Contains("executar marcadas: Torre", After(o, "button Run", 0));
            Assert.Contains("Automatic schedule stopped.", After(o, "button Stop", 0));
            string file = Directory.GetFiles(host.File_("Architect"), "agenda-*.txt").First(f => !f.Contains("escolhida"));
            Assert.Equal(2, File.ReadAllLines(file).Length);
            // A line with a bad number is skipped: the tasks after it stay when the schedule is saved again.
            string[] lines = File.ReadAllLines(file), fields = lines[0].Split('|');
            fields[4] = "bad";
            lines[0] = string.Join("|", fields);
            File.WriteAllLines(file, lines);
            o = host.Run(TwoInSchedule + FixAndAdd("Casa", "18 34.58 16", "30 35.32 28") + "quit\n");
            Assert.Contains("Casa: added to the work schedule (2).", o);
            Assert.Contains("|Torre|", File.ReadAllText(file));
        }

        // Run builds the queue in order, a bench and chests at each site, resumes after a relog, and removes its helpers.
        // The relog falls while Torre's ground is checked; once the central bench is used again, a helper bench still in
        // use is taken down at the routine's next try, 45 s of game time on.
        [Fact]
        public void Routine_BuildsTheQueueWithHelpersResumesAfterRelogAndCleansUp()
        {
            using var host = new HostRun();
            Blueprints(host);
            string o = host.Run(Schedule + "use 3 34.74 3\nbutton Build | schedule\nbutton [  ]  Build Casa (30, 28)\n"
                + "button [  ]  Build Torre (-28, -28)\nbutton Run (2)\nselect Wood floor 2x2\nuntil Torre: preparing the ground\n"
                + "until Ground ready, checking the build.\nrelog\nuntil conserto no fim da obra: 0 de 3\nuse 3 34.74 3\nbutton Close\nwait 50\nworld\nquit\n");
            string before = o.Substring(0, o.IndexOf("\n> relog")), after = o.Substring(o.IndexOf("\n> relog"));
            Assert.Contains("bancada de obra posta em (24.27", before);
            Assert.Contains("Casa: finished. Next: Torre (-28, -28).", before);
            Assert.Contains("Torre: preparing the ground", before);
            Assert.DoesNotContain("Torre: finished", before);
            Assert.Contains("Torre: finished. Build schedule finished.", after);
            string world = After(o, "world", 0);
            Assert.Equal(3, world.Split('\n').Count(l => l.Contains("wood_floor (")));
            Assert.Contains("wood_floor (-28.01,", world);
            Assert.DoesNotContain("architect_agenda_auxiliar", world);
            Assert.Equal(1, world.Split('\n').Count(l => l.Contains("piece_chest_wood")));
            Assert.StartsWith("v1|parada", File.ReadAllText(Directory.GetFiles(host.File_("Architect"), "rotina-*.txt").Single()));
            // Casa near the base gets its helper chest beside the central bench, and keeps what it holds: another task
            // neither counts it as base stock when it starts nor takes it back with its own leftover.
            using var near = new HostRun();
            Blueprints(near);
            o = near.Run(Schedule.Replace("put Stone 100", "put Stone 40")
                    .Replace(FixAndAdd("Casa", "18 34.58 16", "30 35.32 28"), FixAndAdd("Casa", "8 34.66 14", "18 33.7 22"))
                + "use 3 34.74 3\nbutton Build | schedule\nbutton [  ]  Build Casa (18, 22)\nbutton Run (1)\nuntil material de Casa\n"
                + "use 3 34.74 3\nbutton Build | schedule\nbutton Stop automatic schedule\nuse 3 34.74 3\nbutton Cancel | all\nbutton Yes\n"
                + "frames 5\nuse 3 34.74 3\nbutton Build | schedule\nbutton [  ]  Build Torre (-28, -28)\nbutton Run (1)\nframes 5\n"
                + "give Stone 10\nuse 6 35.39 3\nput Stone 10\nkey Tab\nuntil Torre: finished\nwait 10\ninventory 0.6 34.15 1.61\nquit\n");
            Assert.Contains("falta material: Stone 15/23", o);
            Assert.Contains("Stone x25", After(o, "inventory", 0));
        }

        // The routine's overlap test: separating axes on the XZ plane, touching counts, the turn of the build counts.
        [Fact]
        public void RegraAgenda_OverlapBySeparatingAxes()
        {
            var box = new Bounds(Vector3.zero, new Vector3(4f, 2f, 2f));
            AgendaObra.Tarefa At(float x, float ang = 0f) => new AgendaObra.Tarefa { Ox = x, Oz = 0f, Olx = 2f, Olz = 1f, Oang = ang };
            Assert.False(RegraAgenda.Sobrepoe(box, Vector3.zero, 0f, At(4.01f)));
            Assert.True(RegraAgenda.Sobrepoe(box, Vector3.zero, 0f, At(4f)));
            Assert.True(RegraAgenda.Sobrepoe(box, Vector3.zero, 0f, At(3.5f)));
            Assert.False(RegraAgenda.Sobrepoe(box, Vector3.zero, 90f, At(3.5f)));
            Assert.False(RegraAgenda.Sobrepoe(box, Vector3.zero, 0f, At(3.5f, 90f)));
            Assert.False(RegraAgenda.Sobrepoe(box, new Vector3(0f, 50f, 10f), 0f, At(0f)));
        }

        // The ramp around a raised nucleus: nucleus and fixed cells kept, steps within the slope, down to natural.
        [Fact]
        public void TerrainRamp_PlanKeepsNucleusAndFixedAndLimitsTheSlope()
        {
            TerrainRamp.Slope = TerrainRamp.GrassSlope;
            var nucleus = new Dictionary<Vector2Int, float>();
            var flat = new Dictionary<Vector2Int, float>();
            var references = new Dictionary<Vector2Int, float>();
            var fixedValues = new Dictionary<Vector2Int, float>();
            for (int x = -8; x <= 8; x++)
                for (int z = -8; z <= 8; z++)
                {
                    var k = new Vector2Int(x, z);
                    flat[k] = 0f;
                    if (Math.Abs(x) <= 1 && Math.Abs(z) <= 1) nucleus[k] = 2f;
                    else references[k] = 2f;
                    if (Math.Abs(x) == 8 || Math.Abs(z) == 8) fixedValues[k] = 0f;
                }
            fixedValues[new Vector2Int(0, 4)] = 0.1f;
            var r = TerrainRamp.Plan(nucleus, flat, flat, flat, references, fixedValues);
            Assert.Equal(2f, r[new Vector2Int(1, 1)]);
            Assert.Equal(0.1f, r[new Vector2Int(0, 4)]);
            Assert.Equal(1.6f, r[new Vector2Int(2, 0)], 3);
            Assert.Equal(0.8f, r[new Vector2Int(4, 0)], 3);
            Assert.Equal(0f, r[new Vector2Int(6, 0)], 3);
            foreach (var k in r.Keys)
                foreach (var n in new[] { new Vector2Int(1, 0), new Vector2Int(0, 1), new Vector2Int(1, 1) })
                    if (r.ContainsKey(k + n) && !fixedValues.ContainsKey(k) && !fixedValues.ContainsKey(k + n))
                        Assert.True(Math.Abs(r[k] - r[k + n]) <= 0.4f * (n.x != 0 && n.y != 0 ? 1.4143f : 1f) + 0.001f, k + " " + n);
        }

        // One hoe strike: raise and smoothing limits; unsupported tools are refused; the cover search keeps the fewest strikes.
        [Fact]
        public void HoeCost_StrikeLimitsAndCoverage()
        {
            var tool = new HoeCost.Tool { Radius = 2f, Delta = 1f, Power = 1f, SmoothRadius = 2f, SmoothPower = 3f };
            var p = new HoeCost.Point { Natural = 3f, Base = 3f, Height = 3.2f };
            HoeCost.Elevate(p, 3f, 1f, tool);
            Assert.Equal(3.5f, p.Base, 4); Assert.Equal(3.5f, p.Height, 4);
            HoeCost.Elevate(p, 2f, 1f, tool);                 // a raise never lowers
            HoeCost.Elevate(p, 9f, 2.5f, tool);               // out of reach
            Assert.Equal(3.5f, p.Height, 4);
            var q = new HoeCost.Point { Natural = 0f, Base = 7.8f, Height = 7.8f };
            HoeCost.Elevate(q, 8f, 0f, tool);                 // base stays within 8 of natural
            Assert.Equal(8f, q.Base, 4);
            var s = new HoeCost.Point { Base = 2f, Height = 2f };
            HoeCost.Smooth(s, 4f, 1f, tool);                  // 3.75, held within 1 of the base
            Assert.Equal(3f, s.Height, 4);
            Assert.Throws<InvalidOperationException>(() => HoeCost.Calculate(new List<HoeCost.Point>(),
                new HoeCost.Tool { Radius = 9f, Delta = 1f, SmoothRadius = 2f, SmoothPower = 3f }));
            Assert.Throws<InvalidOperationException>(() => HoeCost.Calculate(new List<HoeCost.Point> { new HoeCost.Point { Target = 20f } }, tool));

            var cover = HoeCoverage.Resolver(new List<ulong> { 0b0011, 0b0110, 0b1100, 0b1000, 0b0001 }, 0b1111);
            Assert.Equal(2, cover.Count);
            Assert.Equal(0b1111UL, cover.Aggregate(0UL, (m, i) => m | new ulong[] { 0b0011, 0b0110, 0b1100, 0b1000, 0b0001 }[i]));
            Assert.Null(HoeCoverage.Resolver(new List<ulong> { 0b0011 }, 0b0111));
            Assert.Empty(HoeCoverage.Resolver(new List<ulong> { 0b0011 }, 0));
        }

        // The prepared-ground mark: its file lines, the key and the 0.02 tolerance on each recorded height.
        [Fact]
        public void PrepareState_ReadsItsLinesAndChecksKeyAndHeights()
        {
            string key = new string('a', 64);
            var s = PrepareState.Read(new[] { "v1", key, "1|2|10", "-3|4|7.25", "1|2|10.5" });
            Assert.Equal(2, s.Targets.Count);
            Assert.Equal(s.Targets, PrepareState.Read(s.Lines()).Targets);
            Func<int, int, float?> ground = (x, z) => x == 1 ? 10.515f : 7.25f;
            Assert.True(s.Checks(key, ground));
            Assert.False(s.Checks(key, (x, z) => x == 1 ? 10.53f : 7.25f));
            Assert.False(s.Checks(key, (x, z) => x == 1 ? null : 7.25f));
            Assert.False(s.Checks(new string('b', 64), ground));
            Assert.Null(PrepareState.Read(new[] { "v1", key.Substring(1), "1|2|10" }));
            Assert.Null(PrepareState.Read(new[] { "v1", key, "1|2|NaN" }));
            Assert.Null(PrepareState.Read(new[] { "v1", key }));
        }
    }
}
