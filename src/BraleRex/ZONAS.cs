using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BraleRex
{
    // The map made of areas marked by players and the text format that stores it.
    //
    // A world is an 8 m grid horizontally; each grid position is a cell and it is
    // on or off. An area has a *layer* — build, limit or fire — and a name, and is
    // saved only with the cells that are on, by row: "r <z> <from>-<to> ...".
    //
    // This file uses no Unity types.
    internal sealed class Area
    {
        /// <summary>
        /// The layer is stored in its normalised form. The cells are packed with AreaMap.Key.
        /// </summary>
        internal string Layer;
        internal string Name;
        internal readonly HashSet<long> Cells = new HashSet<long>();
    }

    /// <summary>
    /// Every area, plus a per-layer union of their cells for fast point lookups.
    /// </summary>
    internal sealed class AreaMap
    {
        internal const float CellSize = 8f;
        /// <summary>
        /// 1500 cells × 8 m = 12 km.
        /// </summary>
        internal const int MaxCell = 1500;       // 12 km out from the centre
        internal const int MaxCells = 2000000;   // safety limit when reading a file
        const string Header = "bralerex 1";

        internal const string Build = "build";
        internal const string Limit = "limit";
        internal const string Fire = "fire";
        /// <summary>
        /// x goes in the high 32 bits and z, as uint, in the low 32 bits. Key(-1, -2) gives
        /// 0xFFFFFFFFFFFFFFFE, and KeyZ's cast back to int recovers -2.
        /// </summary>
        internal static long Key(int x, int z) { return ((long)x << 32) | (uint)z; }
        internal static int KeyX(long k) { return (int)(k >> 32); }
        internal static int KeyZ(long k) { return (int)k; }
        /// <summary>
        /// Floor, so -0.5 → -1, 7.9 → 0 and 8 → 1.
        /// </summary>
        internal static int CellOf(float v) { return (int)Math.Floor(v / CellSize); }

        // The old spellings "obra", "limite" and "fogo" are turned into the
        // identifiers above. The layer makes up part of an area's identity: the
        // same name may exist in two different layers.
        internal static string LayerId(string layer)
        {
            switch (layer)
            {
                case "obra": return Build;
                case "limite": return Limit;
                case "fogo": return Fire;
                default: return layer;
            }
        }

        internal readonly List<Area> Areas = new List<Area>();
        readonly Dictionary<string, HashSet<long>> byLayer =
            new Dictionary<string, HashSet<long>>(StringComparer.Ordinal);

        // Does the area cover a given point in a given layer?
        internal bool Contains(string layer, float x, float z)
        {
            HashSet<long> c; return byLayer.TryGetValue(LayerId(layer), out c) && c.Contains(Key(CellOf(x), CellOf(z)));
        }

        // Is there at least one area in this layer (otherwise the layer does not apply)?
        internal bool HasLayer(string layer)
        {
            HashSet<long> c; return byLayer.TryGetValue(LayerId(layer), out c) && c.Count > 0;
        }
        internal int Count(string layer)
        {
            HashSet<long> c; return byLayer.TryGetValue(LayerId(layer), out c) ? c.Count : 0;
        }
        /// <summary>
        /// A layer whose areas all have no cells is never stored, so it does not appear here.
        /// </summary>
        internal List<string> Layers() { return new List<string>(byLayer.Keys); }
        internal HashSet<long> Cells(string layer)
        {
            // Returns a copy, so changing it leaves the index untouched.
            HashSet<long> c; return byLayer.TryGetValue(LayerId(layer), out c) ? new HashSet<long>(c) : new HashSet<long>();
        }

        /// <summary>
        /// Must run after Areas changes, or lookups see stale cells. Overlapping areas in the same
        /// layer count each shared cell once.
        /// </summary>
        internal void Rebuild()
        {
            byLayer.Clear();
            foreach (Area a in Areas)
            {
                HashSet<long> set;
                // Keys use a.Layer as stored. Parse has already normalised it.
                if (!byLayer.TryGetValue(a.Layer, out set)) byLayer[a.Layer] = set = new HashSet<long>();
                set.UnionWith(a.Cells);
            }
        }

        static bool ValidLayer(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > 24) return false;
            foreach (char c in s)
                if (!(c >= 'a' && c <= 'z') && !(c >= '0' && c <= '9') && c != '-') return false;
            return true;
        }

        internal static AreaMap Parse(TextReader reader)
        {
            AreaMap map = new AreaMap();
            string line = reader.ReadLine();
            if (line == null || line.Trim() != Header) throw new InvalidDataException("Not an area file.");
            Area atual = null;
            int total = 0;
            int n = 1;
            while ((line = reader.ReadLine()) != null)
            {
                n++;
                line = line.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line.StartsWith("area ", StringComparison.Ordinal))
                {
                    if (atual != null) throw new InvalidDataException("Line " + n + ": area without end.");
                    string rest = line.Substring(5).Trim(); int sp = rest.IndexOf(' ');
                    string layer = LayerId(sp < 0 ? rest : rest.Substring(0, sp));
                    if (!ValidLayer(layer)) throw new InvalidDataException("Line " + n + ": invalid layer.");
                    atual = new Area { Layer = layer, Name = sp < 0 ? "" : rest.Substring(sp + 1).Trim() };
                    // Names longer than 60 characters are truncated, not refused.
                    if (atual.Name.Length > 60) atual.Name = atual.Name.Substring(0, 60);
                }
                else if (line == "end")
                {
                    if (atual == null) throw new InvalidDataException("Line " + n + ": end without area.");
                    // An area with no cells is dropped.
                    if (atual.Cells.Count > 0) map.Areas.Add(atual);
                    atual = null;
                }
                else if (line.StartsWith("r ", StringComparison.Ordinal) && atual != null)
                {
                    string[] parts = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    int z = ParseInt(parts[1], n);
                    for (int i = 2; i < parts.Length; i++)
                    {
                        // The search starts at index 1 so a leading minus is taken as a sign.
                        // "-3--1" gives a = -3 and b = -1.
                        int sep = parts[i].IndexOf('-', 1);
                        int a = ParseInt(sep < 0 ? parts[i] : parts[i].Substring(0, sep), n);
                        int b = sep < 0 ? a : ParseInt(parts[i].Substring(sep + 1), n);
                        if (b < a || Math.Abs(z) > MaxCell || Math.Abs(a) > MaxCell || Math.Abs(b) > MaxCell)
                            throw new InvalidDataException("Line " + n + ": cell outside the world.");
                        // With every value within ±1500, b - a + 1 is at most 3001, so the running
                        // total cannot overflow before the limit check.
                        total += b - a + 1;
                        if (total > MaxCells) throw new InvalidDataException("Too many cells.");
                        for (int x = a; x <= b; x++) atual.Cells.Add(Key(x, z));
                    }
                }
                else throw new InvalidDataException("Line " + n + ": not understood.");
            }
            if (atual != null) throw new InvalidDataException("The last area has no end.");
            map.Rebuild();
            return map;
        }

        static int ParseInt(string s, int line)
        {
            int v;
            if (!int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out v))
                throw new InvalidDataException("Line " + line + ": bad number.");
            return v;
        }

        // Canonical form: areas in list order, cells by row and grouped in
        // ranges. Two copies of the same map give the same text.
        internal string Write()
        {
            // Written with '\n' line endings and invariant digits, so the output is the same on
            // any platform or locale.
            StringBuilder sb = new StringBuilder();
            sb.Append(Header).Append('\n');
            foreach (Area a in Areas)
            {
                if (a.Cells.Count == 0) continue;
                sb.Append("area ").Append(a.Layer);
                // Line breaks in a name would start a new line in the file, so they become spaces.
                string nome = (a.Name ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim();
                if (nome.Length > 0) sb.Append(' ').Append(nome);
                sb.Append('\n');
                SortedDictionary<int, List<int>> linhas = new SortedDictionary<int, List<int>>();
                foreach (long k in a.Cells)
                {
                    List<int> lista;
                    if (!linhas.TryGetValue(KeyZ(k), out lista)) linhas[KeyZ(k)] = lista = new List<int>();
                    lista.Add(KeyX(k));
                }
                foreach (KeyValuePair<int, List<int>> linha in linhas)
                {
                    linha.Value.Sort();
                    sb.Append("r ").Append(linha.Key.ToString(CultureInfo.InvariantCulture));
                    int ini = linha.Value[0], fim = ini;
                    // The loop runs one step past the end to flush the last range. For example, x
                    // = 1, 2, 3, 7 in row 4 gives "r 4 1-3 7".
                    for (int i = 1; i <= linha.Value.Count; i++)
                    {
                        if (i < linha.Value.Count && linha.Value[i] == fim + 1) fim = linha.Value[i];
                        else
                        {
                            sb.Append(' ').Append(ini.ToString(CultureInfo.InvariantCulture));
                            if (fim != ini) sb.Append('-').Append(fim.ToString(CultureInfo.InvariantCulture));
                            if (i < linha.Value.Count) ini = fim = linha.Value[i];
                        }
                    }
                    sb.Append('\n');
                }
                sb.Append("end\n");
            }
            return sb.ToString();
        }

        // Write to a temporary file and only then swap it in: a possible power cut
        // must not leave an empty file replacing the map people marked.
        internal void Save(string path)
        {
            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, Write(), new UTF8Encoding(false));
            // The old map is kept as ".previous". Any earlier backup is deleted first, because
            // File.Move fails when the target already exists.
            if (File.Exists(path)) { string bak = path + ".previous"; if (File.Exists(bak)) File.Delete(bak); File.Move(path, bak); }
            File.Move(tmp, path);
        }

        internal static AreaMap Load(string path)
        {
            // A UTF-8 byte order mark, if present, is consumed by the reader.
            using (StreamReader r = new StreamReader(path, Encoding.UTF8)) return Parse(r);
        }
    }
}
