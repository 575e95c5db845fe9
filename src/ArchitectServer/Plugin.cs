/*
 * Starts and runs the server side. Tick is called repeatedly and starts it only once a server ZNet
 * exists. The start is abandoned for the process if the separate server mod is loaded. Start opens
 * the config file, copies an older file when none exists, then binds every setting. After that it
 * moves values from the old Portuguese keys, parses the areas and begins watching the file. Each
 * later Tick re-hooks the RPCs, updates BenchArea and PlayerRegistry, and reloads the config when
 * the watcher has flagged a change.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace ArchitectServer
{
    // Server side embedded in the Architect DLL. It only starts in ZNet.IsServer()
    // mode: in local play it stays idle.
    //
    // Command flow over routed RPC:
    //
    // client                                      server
    //  Pede_v3                              -->   Estado_v3  (capabilities+settings)
    //  planned/executed                     -->   Registro_v3 (for the log)
    //  build / dismantle                    -->   validated by the server, answered to the client
    internal static class Plugin
    {
        internal const string ConfigGuid = "renritix.architect.servidor";
        internal const string OldModGuid = "renritix.architect.servidor";
        internal static ManualLogSource Log;
        internal static ConfigFile Config;

        /// <summary>
        /// Once true, Tick returns at the top for the rest of the process. It is set when the
        /// separate mod is present or when Start returns without setting Running.
        /// </summary>
        static bool skipped;

        internal static ConfigEntry<bool> IsActive;
        internal static ConfigEntry<bool> Assemble;
        internal static ConfigEntry<bool> Dismantle;
        internal static ConfigEntry<bool> BenchOnlySpawnIsland;
        internal static ConfigEntry<string> Allowed;
        internal static ConfigEntry<string> Admins;
        internal static ConfigEntry<string> Areas;
        internal static ConfigEntry<string> Known;
        internal static ConfigEntry<string> NicksToCopy;
        internal static ConfigEntry<bool> IncludeLegacyFolders;
        internal static ConfigEntry<float> Tolerance;
        internal static ConfigEntry<float> MaxHeight;
        internal static ConfigEntry<float> ChestRadius;
        internal static ConfigEntry<float> BuildSpeed;
        internal static ConfigEntry<int> GhostMax;
        internal static ConfigEntry<int> PiecesPerFrame;

        internal static string Version => "1.1.1";

        // server active this session (server startup is retried every frame)
        internal static bool Running { get; private set; }

        /// <summary>
        /// Retried on every call until the server exists. After that, each call goes straight to
        /// Update.
        /// </summary>
        internal static void Tick(ManualLogSource log)
        {
            if (!Running)
            {
                // Until Running, local play (not the server) returns.
                if (skipped || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                // If the separate mod is still installed, this DLL gives up the server side:
                // two servers with different cfg would be the opposite of what is wanted here.
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(OldModGuid))
                {
                    skipped = true;
                    log.LogWarning("The separate ArchitectServidor mod is installed: Architect leaves the server side to it. Remove it to use the one inside Architect.");
                    return;
                }
                Start(log);
                if (!Running) { skipped = true; return; }
            }
            Update();
        }

        /// <summary>
        /// Watches only the cfg file itself; it is disposed in Stop.
        /// </summary>
        static FileSystemWatcher eye;
        /// <summary>
        /// Written from the watcher's thread and read in Update, so it is volatile. The reload
        /// itself always happens on the Tick thread.
        /// </summary>
        static volatile bool reload;

        /// <summary>
        /// The order matters. The raw file is read before binding, migration needs the new entries
        /// to be bound already, and Rules.Read needs Areas.
        /// </summary>
        static void Start(ManualLogSource log)
        {
            Log = log;
            // saveOnInit is false, so the file is not written merely by opening it.
            Config = new ConfigFile(Path.Combine(BepInEx.Paths.ConfigPath, ConfigGuid + ".cfg"), false);
            // Migration: the old cfg is copied when there is no new one yet;
            // the old cfg remains as it was.
            try
            {
                var old = Path.Combine(BepInEx.Paths.ConfigPath, "bridator.architect.servidor.cfg");
                // Copies only when the new file is missing, so an existing new cfg is never
                // overwritten.
                if (!File.Exists(Config.ConfigFilePath) && File.Exists(old))
                {
                    File.Copy(old, Config.ConfigFilePath);
                    Config.Reload();
                    Log.LogInfo("Previous configuration migrated to renritix.");
                }
            }
            catch (Exception e) { Log.LogWarning("configuration migration: " + e.Message); }
            // Reads the file as text, because the old keys are not bound and ConfigFile would
            // treat them as orphans.
            var legacyValues = ReadLegacyConfig(Config.ConfigFilePath);

            IsActive = Config.Bind("1 - General", "Enabled", true, "false turns Architect off for everyone immediately (a build in progress stops and returns the material).");
            Assemble = Config.Bind("1 - General", "Build", true, "false turns off only Select/Build (building a blueprint). Dismantle keeps working if enabled.");
            Dismantle = Config.Bind("1 - General", "Dismantle", true, "false turns off only Dismantle.");
            Allowed = Config.Bind("2 - Players", "Allowed", "",
                "Who can use it, comma separated: character name or Steam id (76561198... or Steam_76561198...). * = everyone. Empty = nobody. Anyone not on the list is refused and recorded in the server log. The host of the local game can always use it.");
            Admins = Config.Bind("2 - Players", "Admins", "",
                "Who can modify other people's houses (build, update, furnish, dismantle and copy), comma separated: character name or Steam id, as in Allowed. Must also be in Allowed. Empty = nobody. New pieces are placed under the name of the owner of the construction bench used.");
            Known = Config.Bind("2 - Players", "KnownPlayers", "",
                "Automatic list of nicknames associated with the IDs seen by the server. Lookup only: it does not allow anyone. To allow someone, copy a nickname or ID from this list into Allowed (comma separated). The ID keeps the permission even if the character changes name.");
            NicksToCopy = Config.Bind("2 - Players", "NicknamesToCopy", "",
                "Known character names, comma separated, ready to copy into Allowed. Automatic lookup list: does not grant permissions.");
            PlayerRegistry.Start();
            BenchOnlySpawnIsland = Config.Bind("3 - Areas", "BenchOnlySpawnIsland", true,
                "Construction benches only inside the Fire area, the same one Hearth and Home uses (marked in its area editor on the server). A world without a Fire area starts with the natural island of the initial altar. The areas stay on the server; no seed or map is sent to the players. Local play is independent.");
            Areas = Config.Bind("3 - Areas", "Areas", "",
                "Where building and dismantling are allowed. Empty = anywhere. " +
                "Each area: Name@x,z,radius, and, optionally, :player1,player2 so that only they can use it (without this, it applies to all Allowed). Separate areas with a semicolon. E.g.: Vila@120,-340,60; Porto@500,200,40:Bjorn,Astrid. The whole build (and the dismantle circle) must fit inside an area of the player. x and z are world coordinates (the ones on the map).");
            IncludeLegacyFolders = Config.Bind("4 - Clients", "IncludeLegacyBlueprintFolders", false,
                "Also searches the blueprint folders of older building mods. The old Architect folder is always read.");
            Tolerance = Config.Bind("4 - Clients", "GroundTolerance", 0.3f, "How much the ground under the foundation can be above or below the floor (m).");
            MaxHeight = Config.Bind("4 - Clients", "MaxHeightDifference", 8f, "Above this the place is infeasible (the hoe only raises/lowers up to 8 m from the original ground).");
            ChestRadius = Config.Bind("4 - Clients", "ChestRadius", 50f, "Reach for materials in chests and stacks around the construction bench (m).");
            GhostMax = Config.Bind("4 - Clients", "GhostPieces", 2500, "Maximum pieces drawn in the ghost (costs FPS).");
            PiecesPerFrame = Config.Bind("4 - Clients", "PiecesPerFrame", 20, "How many pieces the build places per frame.");
            // The range restricts BuildSpeed to 1 through 100.
            BuildSpeed = Config.Bind("4 - Clients", "BuildSpeed", 60f,
                new ConfigDescription("How many times faster than the game's hammer the build places and removes pieces (build, dismantle, update and furnish). 1 = game pace.",
                    new AcceptableValueRange<float>(1f, 100f)));

            // Overwrites the freshly bound entries with any old values found, then saves.
            MigrateLegacyConfig(legacyValues);
            Rules.Read();
            try
            {   // reloads the settings when the cfg file changes
                eye = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath), Path.GetFileName(Config.ConfigFilePath));
                eye.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size;
                // The handler only raises the flag; reading the file happens later in Update.
                eye.Changed += (a, b) => reload = true;
                eye.EnableRaisingEvents = true;
            }
            catch (Exception e) { Log.LogWarning("no automatic cfg reload: " + e.Message); }
            Running = true;
            Log.LogInfo("Architect server side " + Version + " started (" + Rules.Summary() + ")");
        }

        /// <summary>
        /// Unregistering only while Running avoids touching the RPC table when nothing was
        /// registered. Clearing Running lets a later Tick start again unless skipped is set.
        /// </summary>
        internal static void Stop()
        {
            if (eye != null) eye.Dispose();
            eye = null;
            if (Running) Net.Unregister();
            Running = false;
        }

        static void Update()
        {
            Net.EnsureRecord();
            BenchArea.Update();
            PlayerRegistry.Update();
            if (!reload) return;
            // Cleared before reloading, so a change that arrives during the reload raises it again
            // for the next tick.
            reload = false;
            try
            {
                // If Reload throws, Rules.Read is skipped and the previous area list stays in
                // force.
                Config.Reload();
                Rules.Read();
            }
            catch (Exception e) { Log.LogWarning("cfg: " + e.Message); }
            Log.LogInfo("cfg reloaded (" + Rules.Summary() + ")");
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 text as 64 lowercase hex characters. Null is hashed as
        /// the empty string.
        /// </summary>
        internal static string Hash(string s)
        {
            using (var h = System.Security.Cryptography.SHA256.Create())
            {
                var b = h.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s ?? ""));
                var sb = new System.Text.StringBuilder();
                foreach (var x in b) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Example: a "[1 - Geral]" header followed by "Ativo = false" stores "1 - Geral|Ativo" →
        /// "false". Keys not in legacyKeys are ignored, and a read failure returns whatever was
        /// collected so far.
        /// </summary>
        static Dictionary<string, string> ReadLegacyConfig(string path)
        {
            var values = new Dictionary<string, string>();
            try
            {
                if (!File.Exists(path)) return values;
                string section = "";
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (line.Length != 0 && !line.StartsWith("#"))
                    {
                        var equals = line.IndexOf('=');
                        // Skips lines with no '=' or with nothing before it.
                        if (equals <= 0) continue;
                        var key = section + "|" + line.Substring(0, equals).Trim();
                        if (legacyKeys.ContainsKey(key)) values[key] = line.Substring(equals + 1).Trim();
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("reading old configuration: " + e.Message); }
            return values;
        }

        /// <summary>
        /// Maps each old "section|key" to its new "section|key". Both ReadLegacyConfig and the
        /// orphan cleanup use this table.
        /// </summary>
        static readonly Dictionary<string, string> legacyKeys = new Dictionary<string, string>
        {
            { "1 - Geral|Ativo", "1 - General|Enabled" },
            { "1 - Geral|Montar", "1 - General|Build" },
            { "1 - Geral|Desmontar", "1 - General|Dismantle" },
            { "2 - Jogadores|Habilitados", "2 - Players|Allowed" },
            { "2 - Jogadores|Administradores", "2 - Players|Admins" },
            { "2 - Jogadores|JogadoresConhecidos", "2 - Players|KnownPlayers" },
            { "2 - Jogadores|NicksParaCopiar", "2 - Players|NicknamesToCopy" },
            { "3 - Areas|BancadaSomenteIlhaSpawn", "3 - Areas|BenchOnlySpawnIsland" },
            { "4 - Clientes|IncluirPastaPlanBuild", "4 - Clients|IncludeLegacyBlueprintFolders" },
            { "4 - Clientes|ToleranciaTerreno", "4 - Clients|GroundTolerance" },
            { "4 - Clientes|DesnivelMaximo", "4 - Clients|MaxHeightDifference" },
            { "4 - Clientes|RaioDoBau", "4 - Clients|ChestRadius" },
            { "4 - Clientes|PecasNoFantasma", "4 - Clients|GhostPieces" },
            { "4 - Clientes|PecasPorQuadro", "4 - Clients|PiecesPerFrame" },
            { "4 - Clientes|VelocidadeObra", "4 - Clients|BuildSpeed" }
        };

        static void MigrateLegacyConfig(Dictionary<string, string> values)
        {
            // With no old values found, nothing is written. After the Save below the old keys are
            // gone from the file, so later starts return here.
            if (values.Count == 0) return;
            int moved = 0;
            foreach (var item in values)
            {
                // Splitting on '|' works because no section or key name here contains '|'.
                var parts = legacyKeys[item.Key].Split('|');
                var def = new ConfigDefinition(parts[0], parts[1]);
                // Skips old keys whose new entry is not bound, such as a key dropped from Bind.
                if (!Config.ContainsKey(def)) continue;
                var entry = Config[def];
                // A value that does not convert is logged and skipped without stopping the others.
                try { entry.SetSerializedValue(item.Value); moved++; }
                catch (Exception e) { Log.LogWarning("old setting " + item.Key + ": " + e.Message); }
            }
            try
            {
                // Removes the old keys from ConfigFile's orphan store through reflection, so that
                // Save does not write them back.
                var orphanProperty = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var orphans = orphanProperty != null ? orphanProperty.GetValue(Config, null) as System.Collections.IDictionary : null;
                if (orphans != null)
                    foreach (var key in new List<object>(orphans.Keys.Cast<object>()))
                    {
                        var definition = key as ConfigDefinition;
                        if (definition != null && legacyKeys.ContainsKey(definition.Section + "|" + definition.Key)) orphans.Remove(key);
                    }
            }
            catch (Exception e) { Log.LogWarning("cleaning old configuration: " + e.Message); }
            Config.Save();
            Log.LogInfo("Configuration: " + moved + " setting(s) moved from the old Portuguese keys.");
        }
    }
}
