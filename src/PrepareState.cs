/*
 * Holds target terrain elevations per integer grid point, together with the plan key they were
 * recorded for. Checks and ChecksInParts apply the same rule, and ChecksInParts spreads the work
 * across frames by yielding whenever Budget reports that the frame's time is used up. Lines and
 * Read convert to and from the text form, and Persist writes that text through a temporary file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Architect
{
    // Terrain elevations recorded when the ground was prepared, with the key of the
    // plan they belong to.
    internal sealed class PrepareState
    {
        /// <summary>
        /// Compared as an exact string; Read only accepts a key of 64 characters.
        /// </summary>
        internal string Key;
        /// <summary>
        /// Holds one elevation per point; a point repeated in Read keeps its last value.
        /// </summary>
        internal readonly Dictionary<Point, float> Targets = new Dictionary<Point, float>();

        internal struct Point : IEquatable<Point>
        {
            internal int X;
            internal int Z;

            internal Point(int x, int z) { X = x; Z = z; }

            public bool Equals(Point p) { return X == p.X && Z == p.Z; }
            public override bool Equals(object p) { return p is Point && Equals((Point)p); }
            /// <summary>
            /// unchecked lets the multiplication wrap instead of throwing inside a checked context.
            /// </summary>
            public override int GetHashCode() { return unchecked(X * 397 ^ Z); }
        }

        // Whether the key matches and every recorded point still has its elevation,
        // within 0.02.
        internal bool Checks(string key, Func<int, int, float?> ler)
        {
            // A null or empty key, a different key, or no points all fail, so an empty record
            // never passes.
            if (string.IsNullOrEmpty(Key) || Key != key || Targets.Count == 0) { return false; }
            foreach (var t in Targets) {
                float? v = ler(t.Key.X, t.Key.Z);
                // A missing, NaN or infinite reading fails. A difference of 0.015 passes, and a
                // difference of 0.03 fails.
                if (v == null || float.IsNaN(v.Value) || float.IsInfinity(v.Value)
                    || Math.Abs(v.Value - t.Value) > 0.02f) { return false; }
            }
            return true;
        }

        // The same check, yielding whenever the frame budget runs out; the result goes
        // to `finish`.
        internal IEnumerator ChecksInParts(string key, Func<int, int, float?> ler, Action<bool> finish)
        {
            // finish is called once on each path that runs to the end.
            if (string.IsNullOrEmpty(Key) || Key != key || Targets.Count == 0) { finish(false); yield break; }
            foreach (var t in Targets) {
                // The yield comes before the read, so the same point is read on the next frame.
                if (Budget.Finished()) { yield return null; }
                float? v = ler(t.Key.X, t.Key.Z);
                if (v == null || float.IsNaN(v.Value) || float.IsInfinity(v.Value)
                    || Math.Abs(v.Value - t.Value) > 0.02f) { finish(false); yield break; }
            }
            finish(true);
        }

        // Line format:
        //   v1 / key / x|z|elevation
        internal string[] Lines()
        {
            var lines = new List<string> { "v1", Key };
            foreach (var t in Targets) {
                // The "R" format with the invariant culture lets Read parse the same float back on
                // any locale.
                lines.Add(t.Key.X + "|" + t.Key.Z + "|" + t.Value.ToString("R", CultureInfo.InvariantCulture));
            }
            return lines.ToArray();
        }

        internal static PrepareState Read(string[] lines)
        {
            // A file with no points, more than 100000 points, another version tag or a key that is
            // not 64 characters is rejected.
            if (lines.Length < 3 || lines.Length > 100002 || lines[0] != "v1" || lines[1].Length != 64) { return null; }
            var s = new PrepareState { Key = lines[1] };
            for (int i = 2; i < lines.Length; i++) {
                var a = lines[i].Split('|');
                int x, z; float e;
                // A single bad line rejects the whole file rather than being skipped.
                if (a.Length != 3 || !int.TryParse(a[0], out x) || !int.TryParse(a[1], out z)
                    || !float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out e)
                    || float.IsNaN(e) || float.IsInfinity(e)) { return null; }
                s.Targets[new Point(x, z)] = e;
            }
            return s;
        }

        // Writes through a temporary file; the `.bak` keeps the previous version.
        internal void Persist(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string t = file + ".tmp";
            File.WriteAllLines(t, Lines());
            // File.Replace swaps in the new file and moves the old one to .bak; when there is no
            // old file, the temporary file is simply renamed.
            if (File.Exists(file)) { File.Replace(t, file, file + ".bak"); }
            else { File.Move(t, file); }
        }
    }
}
