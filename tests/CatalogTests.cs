/*
 * Checks CatalogoBlueprints, which picks a blueprint folder from a config file, derives a key from
 * a file name, lists files across several folders keeping the first one per key, and finds a
 * file's index in that list by path or by key. Each test builds its files under a fresh temp root
 * through File_ and removes the whole root in finally. Full-path assertions therefore compare
 * against paths built from that root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Architect.Tests
{
    public class CatalogTests
    {
        /// <summary>
        /// Creates any missing parent folders before writing, so nested test files need no setup,
        /// and returns the path so calls can fill an expected list directly.
        /// </summary>
        static string File_(string path, string text = "")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void CatalogoBlueprints_SaveFolderFromPlanBuildConfig()
        {
            string root = Path.Combine(Path.GetTempPath(), "architect-tests-" + Guid.NewGuid().ToString("N"));
            string config = Path.Combine(root, "config"), game = Path.Combine(root, "game"), cfg = Path.Combine(config, "marcopogo.PlanBuild.cfg");
            try
            {
                // With no config file present, Pasta falls back to PlanBuild/blueprints under the
                // config folder.
                Assert.Equal(Path.Combine(config, "PlanBuild", "blueprints"), CatalogoBlueprints.Pasta(config, game));
                // Only the Save directory key inside the directories section counts, with case
                // ignored for both. Keys before any section, keys in other sections, lines after #
                // or ;, and lines without = are ignored. The value is trimmed and unquoted, and a
                // relative path is resolved against the game folder, so bp/../plans becomes
                // game/plans.
                File_(cfg, "; note\nSave directory = top\n[Other]\nSave directory = other\n[directories]\n# Save directory = hash\n"
                    + "Other key = x\nnot a key\n  save DIRECTORY = \"bp/../plans\"  \n");
                Assert.Equal(Path.Combine(game, "plans"), CatalogoBlueprints.Pasta(config, game));
                // An absolute value is used as given.
                File_(cfg, "[Directories]\nSave directory = " + Path.Combine(root, "abs") + "\n");
                Assert.Equal(Path.Combine(root, "abs"), CatalogoBlueprints.Pasta(config, game));
                // An empty quoted value falls back to the default instead of taking the later
                // section's value.
                File_(cfg, "[Directories]\nSave directory = \"\"\n[Other]\nSave directory = x\n");
                Assert.Equal(Path.Combine(config, "PlanBuild", "blueprints"), CatalogoBlueprints.Pasta(config, game));
            }
            finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
        }

        [Fact]
        public void CatalogoBlueprints_ListsUniqueKeysAndFindsThePrevious()
        {
            // Keys drop the folder and the extension in any case, turn underscores into spaces,
            // trim, lowercase and strip accents. The 11 and 13 prefixes are removed, but 16 stays
            // as a word.
            Assert.Equal("prado", CatalogoBlueprints.Chave("/x/11_Prado.blueprint"));
            Assert.Equal("pantano", CatalogoBlueprints.Chave("13 Pântano.blueprint"));
            Assert.Equal("casa nova", CatalogoBlueprints.Chave("_Casa_Nova_.BLUEPRINT"));
            Assert.Equal("16 cinzas", CatalogoBlueprints.Chave("16_Cinzas.blueprint"));

            string root = Path.Combine(Path.GetTempPath(), "architect-tests-" + Guid.NewGuid().ToString("N"));
            string a = Path.Combine(root, "a"), b = Path.Combine(root, "b"), c = Path.Combine(root, "c");
            try
            {
                var expected = new List<string> {
                    File_(Path.Combine(a, "Casa.blueprint")), File_(Path.Combine(a, "Prado.blueprint")),
                    File_(Path.Combine(a, "sub", "Torre.blueprint")), File_(Path.Combine(b, "a", "moinho.blueprint")),
                    File_(Path.Combine(b, "Ponte.BLUEPRINT")) };
                File_(Path.Combine(a, "notes.txt"));
                File_(Path.Combine(b, "casa.blueprint"));          // key taken by the earlier folder
                File_(Path.Combine(b, "11_Prado.blueprint"));      // same key as a/Prado
                File_(Path.Combine(b, "Moinho.blueprint"));        // loses to b/a/moinho in sorted order
                File_(Path.Combine(c, "Escondida.blueprint"));
                Directory.CreateSymbolicLink(Path.Combine(a, "link"), c);   // links are not followed
                var notices = new List<string>();
                // Folders are read in the given order. The missing folder is skipped and the
                // repeated one is read once, both without notices. Subfolders are included, the
                // extension matches in any case, and paths within a folder sort so that a/moinho
                // comes before Moinho.
                var list = CatalogoBlueprints.Listar(new[] { a, Path.Combine(root, "missing"), b, a }, notices.Add);
                Assert.Equal(expected, list);
                Assert.Empty(notices);

                // An exact path match ignores case. Failing that, a file with the same key is
                // found.
                Assert.Equal(1, CatalogoBlueprints.Localizar(list, Path.Combine(a, "PRADO.blueprint")));
                Assert.Equal(1, CatalogoBlueprints.Localizar(list, "/old/11_prado.blueprint"));   // by key
                Assert.Equal(-1, CatalogoBlueprints.Localizar(list, Path.Combine(a, "Castelo.blueprint")));
                // When two files share a key, the exact path wins over the earlier key match, so
                // the result is 1 rather than 0.
                Assert.Equal(1, CatalogoBlueprints.Localizar(new List<string> { "/x/Casa.blueprint", "/y/Casa.blueprint" }, "/y/casa.blueprint"));
            }
            finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
        }
    }
}
