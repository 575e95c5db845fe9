using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

namespace Architect.Tests
{
    // Build upgrade, furnish, repair of a recorded build; the presence and record-reading rules under them.
    public class UpgradeTests
    {
        static string Floor(int x, int z) => $"wood_floor;Building;{x};0;{z};0;0;0;1\n";
        static string Wall(int x, int z, bool turned = false) => $"woodwall;Building;{x};0.2;{z};" + (turned ? "0;0.7071068;0;0.7071068\n" : "0;0;0;1\n");

        // House A (casaA): four floors and eight walls; A below lacks the east wall at z 1. House B (casaB): A plus a
        // room to the east and a bed, so less the wall between.
        static readonly string A = Floor(-1, -1) + Floor(1, -1) + Floor(-1, 1) + Floor(1, 1)
            + Wall(-1, -2) + Wall(1, -2) + Wall(-1, 2) + Wall(1, 2) + Wall(-2, -1, true) + Wall(-2, 1, true) + Wall(2, -1, true);
        static readonly string B = A + Floor(3, -1) + Floor(3, 1) + Wall(3, -2) + Wall(3, 2) + Wall(4, -1, true) + Wall(4, 1, true)
            + "bed;Furniture;-1;0.2;0.8;0;0;0;1\n";

        // The blueprints, then house A built from its blueprint by the player at (0, -8), paid from a site chest.
        static string Setup(HostRun host, int wood)
        {
            string dir = host.File_("BepInEx/config/PlanBuild/blueprints");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "casaA.blueprint"), "#Name:casaA\n#Pieces\n" + A + Wall(2, 1, true));
            File.WriteAllText(Path.Combine(dir, "casaB.blueprint"), "#Name:casaB\n#Pieces\n" + B);
            return "level 2 -8 9 34\nplace Construction bench 7 34 -8\nplace Chest 10 34 -8 0\nuse 10 34 -8\nput Wood " + wood
                + "\ngive Stone 150\nput Stone 200\nkey Tab\nselect Architect: Build\nbutton Preview\naim 0 34 -8\nclick left\nframes 30\n"
                + "use 7 34 -8\nuntil Prepare the ground to unlock the build.\nbutton Prepare | terrain\nbutton No ramp\nuntil Ground ready, checking the build.\n"
                + "use 7 34 -8\nuntil Ground ready. Build available.\nbutton Build\nbutton Yes\nuntil conserto no fim da obra\n";
        }

        // The eyedropper picks house A and plans casaB; at the bench the ground is prepared and the upgrade confirmed.
        const string Plan = "select Architect: Select build\naim 0 35 -10\nclick left\nbutton Update build | 12 pieces\n"
            + "button casaA\nbutton casaB\nbutton Calculate\nuntil Upgrade planned\n";
        const string Upgrade = Plan + "use 7 34 -8\nbutton Prepare | terrain\nframes 30\nuse 7 34 -8\nuntil Prepare the ground to unlock the build.\n"
            + "button Prepare | terrain\nbutton No ramp\nuntil Upgrade: ground prepared\nuse 7 34 -8\nuntil Build upgrade selected.\nbutton Upgrade | build\n"
            + "until Update to casaB?\nbutton Yes\n";

        static string After(string o, string marker) => o.Substring(o.LastIndexOf(marker));
        static int Wood(string o) => System.Text.RegularExpressions.Regex.Matches(o, @"Wood x(\d+)").Sum(m => int.Parse(m.Groups[1].Value));

        [Fact]
        public void UpgradeTouchesOnlyTheDifferenceAndItsJournalIsUndoneAfterRelog()
        {
            using var host = new HostRun();
            string o = host.Run(Setup(host, 60) + Upgrade + "relog\nuntil The update was undone.\nworld 2 -8 8\ninventory 10 34 -8\nuntil Architect: Select build\n" + Plan
                + "use 7 34 -8\nbutton Upgrade | build\nuntil Update to casaB?\nbutton Yes\nuntil Update done.\nworld 2 -8 8\ninventory 10 34 -8\nquit\n");
            Assert.Contains("Build completed", o);
            Assert.Contains("Upgrade: current build casaA; rectangle 6×6 m; 12 pieces in the area; keep 11; remove 1; place 7", o);
            // Logged out mid-upgrade: back in the world, the journal puts house A and the chest back as they were.
            string back = o.Substring(o.IndexOf("> relog"), o.IndexOf("> select Architect: Select build", o.IndexOf("> relog")) - o.IndexOf("> relog"));
            Assert.Contains("Update journal: interrupted in phase", back);
            Assert.Contains("The update was undone.", back);
            Assert.Contains("woodwall (2, 34.02, -7) yaw 90.02", back);
            Assert.DoesNotContain("architect_upgrade_tx", back);
            Assert.Equal(40, Wood(back));
            Assert.Empty(Directory.GetFiles(host.File_("Architect"), "atualizacao-*.json"));
            // The second run ends: the wall between goes, the room and the bed come, the eleven others stay as they were.
            string done = After(o, "> button Yes");
            string[] built = done.Split('\n').Where(l => l.StartsWith("  wood")).ToArray();
            Assert.Contains("upgrade casaB: removed 1, placed 7", done);
            Assert.Contains("Update done.", done);
            Assert.DoesNotContain("architect_pedido_tipo=\"montar\"", done);   // the bench's request ends with the upgrade
            Assert.DoesNotContain("woodwall (2, 34.02, -7)", done);
            Assert.Equal(6, built.Count(l => l.Contains("architect_upgrade_tx")));
            Assert.Equal(11, built.Count(l => !l.Contains("architect_upgrade_tx")));
            Assert.Contains("woodwall (4, 34.02, -9)", done);
            Assert.Contains("bed (-1, 34.02, -7.2)", done);
            Assert.Equal(24, Wood(done));   // 40 - 2 floors (1 each) - 4 walls (2) - the bed (8) + the wall taken down (2)
        }

        [Fact]
        public void FurnishPlacesTheBedTheUpgradeLeftForLater()
        {
            using var host = new HostRun();
            string o = host.Run(Setup(host, 30) + Upgrade + "until Update done.\nuse 10 34 -8\nput Wood 20\nkey Tab\nuse 7 34 -8\n"
                + "button Furnish\nuntil Furnishing\nscreen\nuntil conserto no fim da obra\nworld 2 -8 8\ninventory 10 34 -8\nquit\n");
            // Ten wood left after house A pay the room's structure; the bed waits.
            Assert.Contains("Upgrade: structure now; 0 comfort pieces now and 1 pending.", o);
            Assert.Contains("upgrade casaB: removed 1, placed 6", o);
            string furnish = After(o, "> button Furnish");
            Assert.Contains("gui label: Furnishing", furnish);
            Assert.Contains("mobiliar casaB: 1/1 placed; remaining 0", furnish);
            Assert.Contains("bed (-1, 34.02, -7.2)", furnish);
            Assert.Equal(14, Wood(After(furnish, "> inventory")));   // 2 + 20 - the bed's 8
            Assert.Empty(Directory.GetFiles(host.File_("Architect"), "pendentes-*"));
        }

        [Fact]
        public void DestroyedWallIsPlacedAgainAndDamagedWallRepaired()
        {
            using var host = new HostRun();
            string o = host.Run(Setup(host, 40) + "destroy -2 34.5 -9\nframes 30\nuse 7 34 -8\nbutton Furnish\nuntil Conferir obra casaA\n"
                + "use 7 34 -8\nbutton Furnish\nuntil conserto no fim da obra\nworld 2 -8 8\ninventory 10 34 -8\n"
                + "destroy 1 35 -10 40\nuse 7 34 -8\nbutton Repair | build\nbutton Yes\nframes 30\ndestroy 1 35 -10 1\nquit\n");
            Assert.Contains("destroyed woodwall at (-2, 34.02, -9)", o);
            // The bench checks the build against its blueprint, records it and lists the missing wall, then places it.
            Assert.Contains("Conferir obra casaA: 11 de 12 no lugar; faltam 1 de estrutura", o);
            Assert.Single(Directory.GetFiles(host.File_("Architect"), "manutencao-*.json"));
            Assert.Contains("mobiliar casaA: 1/1 placed", o);
            Assert.Matches(@"woodwall \(-2, 34.02, -9\) yaw 90.\d+ creator 5001", o);
            Assert.Equal(18, Wood(After(o, "> inventory")));   // 40 - house A's 20 - the wall's 2
            // "Repair build" restores a damaged wall of the recorded build.
            Assert.Contains("still standing: woodwall at (1, 34.02, -10), health 60%", o);
            Assert.Contains("reparo pela bancada: 1 peças de casaA", o);
            Assert.Contains("still standing: woodwall at (1, 34.02, -10), health 99%", o);
        }

        // Refused: casaC lays stone where house A has its floor at (1, 1), lacks its east wall at z 1 and adds a
        // floor outside; a chest of wood stands on the replaced floor with no safe ground for it; Yes at the bench is refused with a notice, nothing consumed, and the
        // bench's actions open again.
        [Fact]
        public void RefusedUpgradeNotifiesAndReleasesTheBench()
        {
            using var host = new HostRun();
            string setup = Setup(host, 60);
            File.WriteAllText(host.File_("BepInEx/config/PlanBuild/blueprints/casaC.blueprint"), "#Name:casaC\n#Pieces\n"
                + A.Replace("wood_floor;Building;1;0;1;", "stone_floor_2x2;Building;1;0;1;") + Floor(1, -3));
            string o = host.Run(setup + "place Chest 1 34.02 -6.6 0\nuse 1 34.02 -6.6\nput Wood 5\nkey Tab\ngoto 5 34 -8\n"
                + Upgrade.Replace("casaB", "casaC").Replace("12 pieces", "13 pieces") + "until Nothing was consumed.\nuse 7 34 -8\nframes 5\nscreen\nquit\n");
            string refused = After(o, "> button Yes");
            Assert.Contains("message: No safe ground loaded for all leftover chests. Nothing was consumed.", refused);
            Assert.Contains("text: Construction bench", After(refused, "> screen"));
        }

        static Piece At(string name, float x)
        {
            var p = new GameObject(name).AddComponent<Piece>();
            p.transform.position = new Vector3(x, 0f, 0f);
            return p;
        }

        static BlueprintPart Part(string name, float x) => new BlueprintPart { Name = name, Pos = new Vector3(x, 0f, 0f) };

        [Fact]
        public void PresenceRule_ClosestPairsFirstOneToOneByName()
        {
            BlueprintPart p0 = Part("woodwall", 0f), p1 = Part("woodwall", 1f), floor = Part("wood_floor", 0f);
            Piece a = At("woodwall", 0.9f), b = At("woodwall (Clone)", 2f), other = At("wood_floor", 5f);
            // p1–a is the closest pair, so p0 loses a and b (exactly 1 m from p1) stays unused.
            var m = PresenceRule.Match(new[] { p0, p1, floor }, new[] { a, b, null, other }, 1f);
            Assert.Single(m);
            Assert.Same(a, m[p1]);
            Assert.Same(b, PresenceRule.Match(new[] { p1 }, new[] { b }, 1f)[p1]);   // the radius is inclusive
            Assert.Empty(PresenceRule.Match(new[] { p1 }, new[] { b }, 0.99f));
            Assert.Equal(new[] { p0, floor }, PresenceRule.MissingItems(new[] { p0, p1, floor }, new[] { a, b, other }));
        }

        class Old { public string name; public int samePlace; }
        class Journal { public string phase; public bool paid; public Vector3 center; public List<Old> oldItems; public List<string> newOnes; }

        [Fact]
        public void UpgradeRecordJson_LegacyKeysFieldsOnlyAndDepthLimit()
        {
            var j = UpgradeRecordJson.Read<Journal>("{\"fase\":\"build\",\"pago\":true,\"centro\":{\"x\":1,\"y\":2,\"z\":3},"
                + "\"antigas\":[{\"nome\":\"woodwall\",\"mesmoLugar\":2}],\"novas\":[\"5001:7\"]}");
            Assert.Equal("build", j.phase);
            Assert.True(j.paid);
            Assert.Equal(new Vector3(1f, 2f, 3f), j.center);
            Assert.Equal("woodwall", j.oldItems[0].name);
            Assert.Equal(2, j.oldItems[0].samePlace);
            Assert.Equal("5001:7", j.newOnes.Single());
            // A legacy key beside its new name is left alone: the new one binds.
            Assert.Equal("store", UpgradeRecordJson.Read<Journal>("{\"fase\":\"build\",\"phase\":\"store\"}").phase);
            // Fields only: a Vector3 is its x, y, z (its normalized property would loop), and the text reads back.
            string saved = UpgradeRecordJson.Save(j);
            Assert.DoesNotContain("magnitude", saved);
            Assert.Equal(j.center, UpgradeRecordJson.Read<Journal>(saved).center);
            // Nesting past 32 levels is refused.
            string deep = string.Concat(Enumerable.Repeat("{\"a\":", 40)) + "1" + new string('}', 40);
            Assert.ThrowsAny<JsonException>(() => UpgradeRecordJson.Read<Journal>("{\"oldItems\":[" + deep + "]}"));
            Assert.Null(UpgradeRecordJson.Read<Journal>("{\"oldItems\":[" + string.Concat(Enumerable.Repeat("{\"a\":", 20)) + "1" + new string('}', 20) + "]}").phase);
        }
    }
}
