/*
 * Builds the message listing the stations required for an action. Keys are mapped through name;
 * blank labels are dropped; each label is trimmed, given a capital first letter, deduplicated
 * ignoring case, and sorted. Returns null when no label is left.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Architect
{
    internal static class StationsMessageRule
    {
        internal static string Create(string action, IEnumerable<string> keys, Func<string, string> name)
        {
            var names = new List<string>();
            var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            foreach (string key in keys)
            {
                string label = name(key);
                if (string.IsNullOrWhiteSpace(label)) continue;
                label = label.Trim();
                label = char.ToUpper(label[0], CultureInfo.GetCultureInfo("pt-BR")) + label.Substring(1);
                // Deduplication ignores case, so "forge" and "Forge" produce one entry; the
                // spelling seen first is kept.
                if (seen.Add(label)) names.Add(label);
            }
            if (names.Count == 0) return null;
            names.Sort(StringComparer.CurrentCulture);
            string list = names.Count == 1 ? names[0]
                : string.Join(", ", names.GetRange(0, names.Count - 1).ToArray()) + (Text.Portuguese ? " e " : " and ") + names[names.Count - 1];
            return (names.Count == 1 ? "Station required for " : "Stations required for ") + action + ": " + list + ".";
        }
    }
}
