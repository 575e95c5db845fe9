using System.IO;
using Xunit;

namespace Architect.Tests
{
    // The live layer's bench, site chests, hover/Use routing, input guards and language, run in the host as a player.
    public class LiveTests
    {
        static HostRun Blueprint(HostRun host)
        {
            string file = host.File_("BepInEx/config/PlanBuild/blueprints/Cabana.blueprint");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "#Name:Cabana\n#Pieces\nwood_floor;Building;0;0;0;0;0;0;1\nwood_floor;Building;2;0;0;0;0;0;1\n");
            return host;
        }

        // The hammer's "Construction bench" places a vanilla workbench flagged as the mod's, with the desk look,
        // for 10 wood; a vanilla workbench stays plain.
        [Fact]
        public void ConstructionBenchIsAFlaggedWorkbenchWithTheDeskLook()
        {
            using var host = new HostRun();
            string o = host.Run("place Construction bench 3 34 3\nplace Workbench 9 34 3\nworld\ninventory\nhover 3.75 35 3\nquit\n");
            Assert.Contains("placed Construction bench at (3, 34, 3)", o);
            Assert.Contains("piece_workbench (3, 34, 3) yaw 0 creator 5001 architect_obra=1 architect_mesa_obra=1 shows Architect_MesaOficina", o);
            Assert.Contains("piece_workbench (9, 34, 3) yaw 0 creator 5001 shows model", o);
            Assert.Contains("Wood x30", o);   // 100 - 10 - 10, in stacks of 50
            Assert.Contains("hover Architect_AnexoMobilia (FurnitureAnnex) at (3.75, 34.98, 2.99): Construction bench | [E] Open build actions", o);
        }

        // A wood chest placed within reach of a site workbench is marked as a site chest (a new one stays of
        // the common size); one placed farther away is not.
        [Fact]
        public void ChestPlacedBySiteBenchIsMarked()
        {
            using var host = new HostRun();
            string o = host.Run("place Construction bench 3 34 3\nplace Chest 5 34 3\nplace Chest 3 34 14\nworld\ninventory 5 34 3\nquit\n");
            Assert.Contains("piece_chest_wood (5, 34, 3) yaw 0 creator 5001 items 0 architect_obra=1 architect_bau_comum=1", o);
            Assert.Contains("piece_chest_wood (3, 34, 14) yaw 0 creator 5001 items 0 shows model", o);
            Assert.Contains("Chest at (5, 34, 3) (5x2, 0 stacks)", o);
        }

        // The bench's hover text, with the pinned build's name once one is fixed; Use on the bench or on a site
        // workbench opens the bench's actions; a plain workbench keeps the game's Use.
        [Fact]
        public void BenchHoverAndUseRouting()
        {
            using var host = Blueprint(new HostRun());
            string o = host.Run("level 4 6 14 34\nplace Construction bench 3 34 3\nplace Chest 5 34 3\nplace Workbench -8 34 3\n"
                + "place Workbench 6 34 5\nhover 3 34 3\nuse 6 34 5\nscreen\nkey Escape\nuse -8 34 3\nscreen\nkey Tab\n"
                + "select Architect: Build\nbutton Preview\ngoto 3 34 6\naim 3 34 10\nclick left\nframes 5\nhover 3 34 3\nquit\n");
            Assert.Contains("hover piece_workbench (CraftingStation) at (3, 34, 3): Construction bench | [E] Open build actions", o);
            string[] uses = o.Split("> use ");
            Assert.Matches(@"^6 34 5\n.*: True\n> screen\n.*\n.*\nwindow Menu:\n  text: Construction bench\n", uses[1]);
            Assert.Contains("inventory window open", uses[2]);
            Assert.DoesNotContain("text: Construction bench", uses[2]);
            Assert.Contains("hover piece_workbench (CraftingStation) at (3, 34, 3): Selected build: Cabana — ", o);
        }

        // While the blueprint list is open the wheel does not zoom, W does not walk and the cursor is free; once
        // aiming, zoom, walking and the locked cursor come back; the bench's dialog stops walking again.
        [Fact]
        public void DialogsHoldCameraPlayerAndCursor()
        {
            using var host = Blueprint(new HostRun());
            string o = host.Run("place Construction bench 3 34 3\nselect Architect: Build\nwheel 2\nhold W\nframes 15\nrelease W\nscreen\n"
                + "button Preview\nwheel 2\nhold W\nframes 15\nrelease W\nscreen\nuse 3 34 3\nhold W\nframes 15\nrelease W\nscreen\nquit\n");
            string[] s = o.Split("> screen\n");
            Assert.StartsWith("player Builder at (3, 34, 0) yaw 0, holding Hammer, place mode\ncamera distance 4, cursor free\nwindow Menu:", s[1]);
            Assert.StartsWith("player Builder at (3, 34, 2.13) yaw 0, holding Hammer, place mode\ncamera distance 2, cursor locked\n", s[2]);
            Assert.StartsWith("player Builder at (3, 34, 2.13) yaw 0, holding Hammer, place mode\ncamera distance 2, cursor free\nwindow Menu:", s[3]);
        }

        // On a Portuguese game the mod's names and texts are Portuguese, back to English on an English game.
        [Fact]
        public void TextsFollowTheGameLanguage()
        {
            using var host = new HostRun();
            string o = host.Run("lang Portuguese\nframes 70\nplace Bancada de obra 3 34 3\nhover 3 34 3\nscreen\n"
                + "lang English\nframes 70\nhover 3 34 3\nscreen\nquit\n");
            string[] parts = o.Split("> lang English");
            Assert.Contains("placed Bancada de obra", parts[0]);
            Assert.Contains("hover piece_workbench (CraftingStation) at (3, 34, 3): Bancada de obra | [E] Abrir ações da obra", parts[0]);
            Assert.Matches(@"build menu Furniture: Reparar, Architect: Montar, .*Bancada de obra, Baú", parts[0]);
            Assert.Contains("hover piece_workbench (CraftingStation) at (3, 34, 3): Construction bench | [E] Open build actions", parts[1]);
            Assert.Matches(@"build menu Furniture: Repair, Architect: Build, .*Construction bench, Chest", parts[1]);
        }

    }

    // The language is forced process-wide: these run alone, after the parallel tests.
    [CollectionDefinition("Language", DisableParallelization = true)]
    public class LanguageCollection { }

    [Collection("Language")]
    public class LanguageTests
    {
        // The translation the hover texts and names rest on (Text en→pt, Texto pt→en, TextInNames = both).
        [Fact]
        public void Text_TranslatesLinesWithUnlocalizedKeysAndNamesOnlyWhole()
        {
            try
            {
                Text.Force = Texto.Forcar = "pt";
                const string use = "[<color=yellow><b>$KEY_Use</b></color>] ";
                Assert.Equal("Bancada de obra\n" + use + "Abrir ações da obra", Text.T("Construction bench\n" + use + "Open build actions"));
                Assert.Equal("Bancada de obra\n" + use + "Conferir desmontagem", Text.T("Construction bench\n" + use + "Check dismantling"));
                Assert.Equal("Mesa de desconstrução\n" + use + "Conferir pedido de desconstrução",
                    Text.T("Deconstruction bench\n" + use + "Check deconstruction request"));
                Assert.Equal("Obra selecionada: Casa — Pronta", Text.T("Selected build: Casa — Ready"));
                Assert.Equal("Bancada de obra", Text.Name("Construction bench"));
                Assert.Equal("Construction bench here", Text.Name("Construction bench here"));   // names: whole only
                Assert.Equal("Bancada de obra", Text.Name(Texto.Nome("Bancada de obra")));        // a Portuguese game keeps pt
                Text.Force = Texto.Forcar = "PT";                                                  // only "pt" is Portuguese
                Assert.Equal("Construction bench", Text.T("Construction bench"));
                Assert.Equal("Construction bench", Text.Name(Texto.Nome("Bancada de obra")));     // others get English
                Assert.Equal("Casa norte", Texto.Nome("Casa norte"));
            }
            finally { Text.Force = Texto.Forcar = null; }
        }
    }
}
