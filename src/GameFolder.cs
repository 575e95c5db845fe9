using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Architect
{
    /// <summary>
    /// The mod's own state lives in a folder of its own at the game root;
    /// older versions kept it under the config folder, and Migrate copies
    /// what was there.
    /// </summary>
    static class GameFolder
    {
        /// <summary>
        /// Written last, so a migration interrupted midway runs again later and skips files already
        /// copied.
        /// </summary>
        const string Tag = "migrado-para-pasta-do-jogo.txt";

        static readonly HashSet<string> LogOnly = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "architect-rastro.txt", "architect-presos.txt"
        };

        internal static string State(string gameRoot)
            => Path.Combine(gameRoot, "Architect");

        internal static string Old(string config) => Path.Combine(config, "Architect");

        /// <summary>
        /// Copies what is missing and never erases the old folder. The log-only
        /// files are not copied, and text files get the old folder's path
        /// rewritten to the new one. A tag file marks the old folder as done.
        /// </summary>
        internal static int Migrate(string config, string gameRoot)
        {
            string old = Old(config);
            string state = State(gameRoot);
            if (string.IsNullOrEmpty(config) || string.IsNullOrEmpty(gameRoot)
                || !Directory.Exists(old)) return 0;
            // Both paths are compared in full without trailing separators, so a folder is never
            // migrated onto itself.
            string a = Path.GetFullPath(old).TrimEnd('\\', '/');
            if (string.Equals(a, Path.GetFullPath(state).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase)) return 0;
            if (File.Exists(Path.Combine(old, Tag))) return 0;

            Directory.CreateDirectory(state);
            int copied = 0;
            foreach (string f in Directory.GetFiles(old, "*", SearchOption.AllDirectories))
            {
                // The path relative to the old folder. GetFiles returns paths that start with it.
                string rel = f.Substring(old.Length).TrimStart('\\', '/');
                if (LogOnly.Contains(Path.GetFileName(f))
                    || string.Equals(Path.GetFileName(f), Tag,
                        StringComparison.OrdinalIgnoreCase)) continue;
                string to = Path.Combine(state, rel);
                // An existing file is never overwritten.
                if (File.Exists(to)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(to));

                string ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext == ".txt" || ext == ".json" || ext == ".bak")
                {
                    string text = File.ReadAllText(f);
                    string patched = SwapPaths(text, old, state);
                    // Only text that changed is rewritten, as UTF-8 without a BOM. Anything else
                    // is copied byte for byte.
                    if (patched != text)
                    {
                        File.WriteAllText(to, patched, new UTF8Encoding(false));
                        copied++;
                        continue;
                    }
                }
                File.Copy(f, to, false);
                copied++;
            }
            File.WriteAllText(Path.Combine(old, Tag),
                "Architect state copied to " + state + " at "
                + DateTime.Now.ToString("dd/MM/yyyy HH:mm")
                + ". This folder is no longer used.\n");
            return copied;
        }

        /// <summary>
        /// Every representation the older folder takes in writing: the path
        /// itself, with doubled backslashes, and percent-encoded.
        /// </summary>
        internal static string SwapPaths(string text, string oldOne, string newOne)
        {
            // For example, C:\a becomes C:\\a in escaped strings and C%3A%5Ca when
            // percent-encoded.
            foreach (string[] pair in new[]
            {
                new[] { oldOne, newOne },
                new[] { oldOne.Replace("\\", "\\\\"), newOne.Replace("\\", "\\\\") },
                new[] { Uri.EscapeDataString(oldOne), Uri.EscapeDataString(newOne) },
            })
            {
                // An empty search would match at every position without advancing, so Replace
                // would never end.
                if (pair[0].Length > 0) text = Replace(text, pair[0], pair[1]);
            }
            return text;
        }

        static string Replace(string s, string de, string to)
        {
            StringBuilder sb = new StringBuilder();
            int at = 0;
            // Case-insensitive matching. The search resumes after each match, so inserted text is
            // not scanned again.
            for (int i; (i = s.IndexOf(de, at, StringComparison.OrdinalIgnoreCase)) >= 0;
                    at = i + de.Length)
            {
                sb.Append(s, at, i - at).Append(to);
            }
            sb.Append(s, at, s.Length - at);
            return sb.ToString();
        }
    }
}
