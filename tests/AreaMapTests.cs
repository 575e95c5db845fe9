/*
 * Exercises the area-map text format end to end: parsing with old layer names, comments and blank
 * lines, point lookups that floor world coordinates into 8-unit cells, canonical rewriting, the
 * lookup index that only Rebuild refreshes, parse limits and rejected inputs, and saving with a
 * rollover copy. Maps are built by Parse over a StringReader, so only the save test touches disk.
 * That test works inside a fresh temp folder and deletes it in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BraleRex;
using Xunit;

namespace Architect.Tests
{
    public class AreaMapTests
    {
        /// <summary>
        /// Expected Write output: header first, rows in ascending order and the ranges within each
        /// row sorted, so the shuffled input below must come back in exactly this form.
        /// </summary>
        const string Canonical = "bralerex 1\narea build Casa grande\nr -2 -3--1 5\nr 4 1-3 7\nend\narea limit Casa grande\nr 0 0\nend\n";

        static AreaMap Parse(string text) => AreaMap.Parse(new StringReader(text));

        [Fact]
        public void AreaMap_ParsesLooksUpAndWritesCanonicalText()
        {
            var map = Parse("bralerex 1\n# comment\n\n  area obra Casa grande\nr 4 7 1-3\nr -2 5 -3--1\nend\n"
                + "area limite Casa grande\nr 0 0\nend\narea fogo vazia\nend\n");
            Assert.Equal(new[] { "build", "limit" }, map.Areas.Select(a => a.Layer));   // old names normalised, empty area dropped
            Assert.True(map.Contains("obra", -0.5f, -9f));      // floor: -0.5 is cell -1, -9 is row -2
            Assert.False(map.Contains("build", 0f, -9f));
            // Cells are 8 units wide: 56/8 = 7 and 39.9/8 floors to row 4, which holds column 7,
            // while 64/8 = 8 lies outside it.
            Assert.True(map.Contains("build", 56f, 39.9f));
            Assert.False(map.Contains("build", 64f, 39.9f));
            Assert.True(map.Contains("limit", 7.9f, 0f));
            Assert.False(map.Contains("limite", 8f, 0f));
            Assert.False(map.Contains("fire", 0f, 0f));
            Assert.False(map.HasLayer("fire"));
            Assert.True(map.HasLayer("obra"));
            // Row -2 holds -3, -2, -1 and 5, and row 4 holds 1, 2, 3 and 7, which makes eight
            // cells.
            Assert.Equal(8, map.Count("build"));
            Assert.Equal(new[] { "build", "limit" }, map.Layers().OrderBy(l => l));
            map.Cells("build").Clear();
            Assert.Equal(8, map.Count("build"));               // Cells is a copy
            Assert.Equal(Canonical, map.Write());
            Assert.Equal(Canonical, Parse(Canonical).Write());

            // The name's newline is written as a space. Key(-1, -2) lands in row -2, column -1, a
            // cell the layer already has. The empty fire area is left out of the output.
            map.Areas.Add(new Area { Layer = "build", Name = "x\ny", Cells = { AreaMap.Key(-1, -2), AreaMap.Key(100, 100) } });
            map.Areas.Add(new Area { Layer = "fire", Name = "none" });
            Assert.False(map.Contains("build", 800f, 800f));    // stale until Rebuild
            map.Rebuild();
            Assert.Equal(9, map.Count("build"));                // shared cell counted once
            Assert.True(map.Contains("build", 800f, 800f));
            Assert.EndsWith("end\narea build x y\nr -2 -1\nr 100 100\nend\n", map.Write());
            // Key puts its first argument in the high 32 bits and the second, as unsigned, in the
            // low 32: -1 fills the top half and -2 fills the bottom.
            Assert.Equal(unchecked((long)0xFFFFFFFFFFFFFFFE), AreaMap.Key(-1, -2));

            // Names longer than 60 characters are cut to 60, and a missing name parses as empty.
            Assert.Equal(60, Parse("bralerex 1\narea build " + new string('n', 70) + "\nr 0 0\nend\n").Areas[0].Name.Length);
            Assert.Equal("", Parse("bralerex 1\narea build\nr 0 0\nend\n").Areas[0].Name);
            // Each row spans 3001 cells. 666 copies still count each cell once, but 667 copies are
            // rejected, so the cap applies to input as read rather than to distinct cells.
            string rows(int n) => "bralerex 1\narea build\n" + string.Concat(Enumerable.Repeat("r 0 -1500-1500\n", n)) + "end\n";
            Assert.Equal(3001, Parse(rows(666)).Count("build"));
            // Rejected inputs: empty text, another version, an area opened before the last one
            // ends, an end with no area, text ending inside an area, a layer with capitals,
            // underscores or 25 characters, coordinates past ±1500, reversed or non-numeric
            // ranges, a row outside any area, and unknown lines.
            foreach (string bad in new[] {
                "", "bralerex 2\n", "bralerex 1\narea build\narea fire\n", "bralerex 1\nend\n", "bralerex 1\narea build\nr 0 0\n",
                "bralerex 1\narea Build\n", "bralerex 1\narea a_b\n", "bralerex 1\narea " + new string('a', 25) + "\n",
                "bralerex 1\narea build\nr 1501 0\n", "bralerex 1\narea build\nr 0 -1501\n", "bralerex 1\narea build\nr 0 2-1\n",
                "bralerex 1\narea build\nr 0 x\n", "bralerex 1\nr 0 0\n", "bralerex 1\nfoo\n", rows(667) })
                Assert.Throws<InvalidDataException>(() => Parse(bad));
        }

        [Fact]
        public void AreaMap_SaveKeepsPreviousAndLoadSkipsBom()
        {
            string dir = Path.Combine(Path.GetTempPath(), "architect-tests-" + Guid.NewGuid().ToString("N"));
            try
            {
                string path = Path.Combine(dir, "sub", "world-1.areas");
                Parse(Canonical).Save(path);                       // creates the folder
                var second = Parse(Canonical);
                second.Areas.RemoveAt(1);
                second.Save(path);
                // The second save moves the first file to .previous and the third replaces it, so
                // both files end up holding the trimmed map.
                second.Save(path);                                 // an older .previous is replaced
                Assert.Equal(second.Write(), File.ReadAllText(path));
                Assert.Equal(second.Write(), File.ReadAllText(path + ".previous"));
                Assert.False(File.Exists(path + ".tmp"));
                Assert.Equal((byte)'b', File.ReadAllBytes(path)[0]);   // no BOM written
                // The file is written with a UTF-8 byte-order mark to check that Load reads past
                // it and gives the same canonical text.
                File.WriteAllText(path, Canonical, new UTF8Encoding(true));
                Assert.Equal(Canonical, AreaMap.Load(path).Write());
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }
    }
}
