using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace BraleRex
{
    // --------------------------------------------------------------
    //  AreaService
    //  Reads the file the areas plugin writes and keeps it updated
    //  in memory. It does not know what the areas mean. "Is this
    //  point in layer X" is all it answers.
    // --------------------------------------------------------------
    internal static class AreaService
    {
        internal static AreaMap Current { get; private set; }

        static BepInEx.Logging.ManualLogSource log;
        static string mod;
        static World world;
        static string folder;
        static string areasPath;
        static DateTime stamp;
        static float nextPoll;

        static readonly List<Seed> seeds = new List<Seed>();

        /// <summary>
        /// A layer to create at world load. Done means it is settled for this world.
        /// </summary>
        sealed class Seed
        {
            internal string Layer;
            internal string Name;
            internal Func<HashSet<long>> Cells;
            internal bool Done;
            internal bool Restore;
        }

        // --- Called by the mod that owns the AREA key ----------------

        internal static void Init(string modName, BepInEx.Logging.ManualLogSource logSource)
        {
            mod = modName;
            log = logSource;
            folder = Path.Combine(BepInEx.Paths.ConfigPath, "BraleRex");
        }

        // A layer that appears when the world loads and never again,
        // because the player may have edited it by then. Runs again if
        // the player deleted the layer, so deleting is never final.
        internal static void AddSeed(string layer, string name, Func<HashSet<long>> cells)
        { AddSeed(layer, name, cells, false); }

        // restore: run again at every load while the layer is missing.
        // Use it for areas that must always exist, like a spawn ban, so
        // a cache written without them is repaired.
        internal static void AddSeed(string layer, string name, Func<HashSet<long>> cells,
            bool restore)
        {
            // Normalized with LayerId so HasLayer checks against the map match.
            layer = AreaMap.LayerId(layer);
            seeds.Add(new Seed { Layer = layer, Name = name, Cells = cells, Restore = restore });
        }

        // --- Called by anything that reads areas ---------------------

        internal static bool Inside(string layer, Vector3 p)
        {
            AreaMap map = Current;
            // Only x and z are tested, so height never matters.
            return map != null && map.Contains(layer, p.x, p.z);
        }

        internal static bool HasLayer(string layer)
        {
            AreaMap map = Current;
            return map != null && map.HasLayer(layer);
        }

        // --- The loop driver calls this every frame ------------------

        internal static void Update()
        {
            // Init has not run yet.
            if (log == null) return;

            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNet.World == null)
            {
                // Dropping the world makes the next server world reopen from scratch.
                if (world != null) { world = null; Current = null; }
                return;
            }
            // Compared by reference, so a freshly loaded world reopens even with the same name.
            if (!ReferenceEquals(world, ZNet.World)) OpenWorld(ZNet.World);

            if (Time.unscaledTime >= nextPoll)
            {
                // Unscaled time keeps the 2-second polling going while game time is paused or
                // scaled.
                nextPoll = Time.unscaledTime + 2f;
                Poll();
            }
            RunSeeds();
        }

        static string Sanitize(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s ?? "")
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            // A null or empty name becomes "world"; "My World!" becomes "My_World_".
            return sb.Length == 0 ? "world" : sb.ToString();
        }

        static void OpenWorld(World w)
        {
            world = w;
            // The uid keeps worlds whose names sanitize alike in separate files.
            string name = Sanitize(w.m_name)
                + "-" + w.m_uid.ToString(System.Globalization.CultureInfo.InvariantCulture);

            areasPath = Path.Combine(folder, name + ".areas");
            // MinValue makes the first poll load any existing file.
            stamp = DateTime.MinValue;
            Current = null;

            // Seeds are re-armed for each world.
            foreach (Seed s in seeds) s.Done = false;
            nextPoll = 0f;
            Poll();
        }

        // Pick up whatever the areas plugin saved. If the file does not
        // exist yet, start with no protected area until it does.
        static void Poll()
        {
            try
            {
                if (File.Exists(areasPath))
                {
                    DateTime t = File.GetLastWriteTimeUtc(areasPath);
                    // Any change in write time reloads, even an older one.
                    if (t != stamp)
                    {
                        stamp = t;
                        Current = AreaMap.Load(areasPath);
                        log.LogInfo("Areas loaded: " + Summary(Current));
                    }
                }
                else if (Current == null) Current = new AreaMap();
            }
            catch (Exception e)
            {
                // If the first read fails, Current stays null, Inside answers false and seeds
                // wait.
                log.LogWarning("Area file not read (" + e.Message
                    + "); keeping the previous areas.");
            }
        }

        static string Summary(AreaMap map)
        {
            SortedDictionary<string, int> by = new SortedDictionary<string, int>();
            foreach (Area a in map.Areas)
            {
                int n;
                by.TryGetValue(a.Layer, out n);
                by[a.Layer] = n + 1;
            }
            List<string> parts = new List<string>();
            // Sorted by layer, e.g. "3 spawn, 1 walls".
            foreach (KeyValuePair<string, int> kv in by) parts.Add(kv.Value + " " + kv.Key);
            return parts.Count == 0 ? "none" : string.Join(", ", parts.ToArray());
        }

        static void RunSeeds()
        {
            AreaMap map = Current;
            if (map == null) return;

            bool created = false;
            foreach (Seed s in seeds)
            {
                bool present = map.HasLayer(s.Layer);
                // Restore seeds rerun while their layer is missing. A restore seed with no cells
                // is asked again every frame.
                if (s.Done && !(s.Restore && !present)) continue;
                // An existing layer is never overwritten.
                if (present) { s.Done = true; continue; }

                HashSet<long> cells;
                try { cells = s.Cells(); }
                catch (Exception e)
                {
                    log.LogWarning("Area seed " + s.Layer + ": " + e.Message);
                    // A failing seed is not retried for this world.
                    s.Done = true;
                    continue;
                }
                if (cells == null) continue;   // data not loaded yet, try again next pass

                s.Done = true;
                if (cells.Count == 0) continue;

                Area a = new Area { Layer = s.Layer, Name = s.Name };
                a.Cells.UnionWith(cells);
                map.Areas.Add(a);
                created = true;
                log.LogInfo("Areas: started layer " + s.Layer
                    + " with " + s.Name + " (" + cells.Count + " cells).");
            }
            if (!created) return;

            // Rebuilt once for all areas added in this pass.
            map.Rebuild();
            // Recording our own write time keeps the next poll from reloading it.
            try { map.Save(areasPath); stamp = File.GetLastWriteTimeUtc(areasPath); }
            catch (Exception e) { log.LogWarning("Area file not saved: " + e.Message); }
        }

        internal static void Stop()
        {
        }
    }
}
