using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Architect;

// Blueprints are found by sweeping the given folders recursively instead of keeping a manual list.

internal static class BlueprintCatalog
{
	internal static string Folder(string config, string game)
	{
		return Path.Combine(Path.GetFullPath(game), "Blueprints");
	}

	// The chooser displays ASCII names, while users may have Unicode files. Comparing normalised stems makes exact
	// case-insensitive equality behave the same on Windows and Unix instead of inheriting file system accents.
	internal static string Key(string file)
	{
		// Decomposition splits accented letters into a base letter and marks, which the loop
		// drops: "Café_Plan.blueprint" gives "cafe plan".
		var base0 = Path.GetFileNameWithoutExtension(file).Normalize(NormalizationForm.FormD);
		var key = new StringBuilder();

		foreach (char c in base0)
			if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
				key.Append(char.ToLowerInvariant(c));

		return key.ToString().Replace('_', ' ').Trim();
	}

	internal static List<string> Enumerate(IEnumerable<string> folders, Action<string>? notice)
	{
		var all = new List<string>();
		// Names are compared by key across all folders: the first folder wins, and within a folder
		// the first file in sorted order.
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// Shared by all roots, so a folder reached from two roots is swept once.
		var local = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		foreach (var root in folders)
		{
			if (!Directory.Exists(root)) continue;
			var alternates = new List<string>();
			Sweep(root, alternates, local, notice);
			alternates.Sort(StringComparer.OrdinalIgnoreCase);

			foreach (var f in alternates)
				if (seen.Add(Key(f))) all.Add(f);
		}

		all.Sort(StringComparer.OrdinalIgnoreCase);
		return all;
	}

	private static void Sweep(string folder, List<string> files, HashSet<string> locals, Action<string>? notice)
	{
		try
		{
			// Reparse points are skipped: a relative .. link may point back to an ancestor and “recursive” would grow
			// without bound. Still, a real folder reached by two spellings must be listed once, so the deduplication
			// is by full path and not only by the symlink test.
			var root = Path.GetFullPath(folder);
			// A folder already swept is left, so it is listed once.
			if (!locals.Add(root)) return;

			foreach (var f in Directory.GetFiles(root))
				if (Path.GetExtension(f).Equals(".blueprint", StringComparison.OrdinalIgnoreCase))
					files.Add(f);

			foreach (var d in Directory.GetDirectories(root))
				if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0) Sweep(d, files, locals, notice);
		}
		catch (Exception e)
		{
			// No silent failure: a directory the catalog could not read must be visible to the player.
			notice?.Invoke("folder " + folder + ": " + e.Message);
		}
	}
}
