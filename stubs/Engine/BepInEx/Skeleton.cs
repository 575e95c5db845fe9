// Stand-in for BepInEx (plug-in loader): base plug-in class, plug-in attributes, paths and the chain loader's
// registry of loaded plug-ins (filled by the host).
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        ManualLogSource logger;
        ConfigFile config;
        BepInPlugin Meta => GetType().GetCustomAttribute<BepInPlugin>();
        /// <summary>
        /// Without [BepInPlugin] this stub falls back to the type's name, while BepInEx's
        /// BaseUnityPlugin constructor throws InvalidOperationException.
        /// </summary>
        public ManualLogSource Logger => logger ??= BepInEx.Logging.Logger.CreateLogSource(Meta?.Name ?? GetType().Name);
        // <ConfigPath>/<guid>.cfg, created on first use.
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, (Meta?.GUID ?? GetType().FullName) + ".cfg"), false);
    }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public partial class BepInPlugin : System.Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid; Name = name;
            Version = System.Version.TryParse(version, out var v) ? v : new System.Version(0, 0);
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInIncompatibility : System.Attribute
    {
        /// <summary>
        /// The GUID is dropped here, while BepInEx keeps it and will not load this plug-in beside
        /// the named one.
        /// </summary>
        public BepInIncompatibility(string guid) { }
    }

    public static partial class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        static Paths() { HostSetRoot(Directory.GetCurrentDirectory()); }

        // Called by the host to place the game folder.
        public static void HostSetRoot(string root)
        {
            GameRootPath = root;
            BepInExRootPath = Path.Combine(root, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }

    public partial class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Called by the host for each plug-in it loads.
        public static void HostRegister(BaseUnityPlugin plugin)
        {
            BepInPlugin meta = plugin.GetType().GetCustomAttribute<BepInPlugin>();
            if (meta == null) throw new System.ArgumentException(plugin.GetType() + " has no [BepInPlugin]");
            PluginInfos[meta.GUID] = new PluginInfo { Instance = plugin };
        }
    }
}
