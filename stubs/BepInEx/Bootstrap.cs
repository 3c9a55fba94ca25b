/*
 * Stand-in for BepInEx's plugin side (BepInEx, BepInEx.Bootstrap): the folder layout, the plugin
 * attributes, the plugin base class and the chainloader, which finds plugin classes, orders them
 * so dependencies come first, skips those whose needs are not met and adds each of the rest as a
 * component of one manager object. The host sets the game root and calls Chainloader.Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>
        /// The game root defaults to the current directory here, while BepInEx works it out from
        /// where the game's executable lives.
        /// </summary>
        static Paths() => SetGameRoot(Directory.GetCurrentDirectory());

        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        /// <summary>Stand-in hook: the host names the game folder that holds BepInEx.</summary>
        public static void SetGameRoot(string gameRoot)
        {
            BepInExRootPath = Path.Combine(Path.GetFullPath(gameRoot), "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// A version string that does not parse throws here, while BepInEx's own BepInPlugin stores
        /// a null Version instead.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) =>
            (this.GUID, this.Name, this.Version) = (GUID, Name, System.Version.Parse(Version));

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>Without a hard dependency the plugin is not loaded; a soft one is only loaded first when present.</summary>
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) =>
            (this.DependencyGUID, this.Flags) = (DependencyGUID, Flags);

        /// <summary>A hard dependency that must be at least this version.</summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) =>
            MinimumVersion = Version.Parse(MinimumDependencyVersion);

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; } = new Version(0, 0);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID;

        public string IncompatibilityGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public IEnumerable<BepInIncompatibility> Incompatibilities { get; internal set; }
        /// <summary>Path of the assembly that holds the plugin.</summary>
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        internal static PluginInfo Of(Type type) => new PluginInfo
        {
            Metadata = type.GetCustomAttribute<BepInPlugin>(),
            Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(),
            Incompatibilities = type.GetCustomAttributes<BepInIncompatibility>().ToArray(),
            Location = type.Assembly.Location
        };

        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>() ??
                throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute.");
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) ? info : PluginInfo.Of(GetType());
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");
        private static ConsoleLogListener console;
        private static DiskLogListener disk;

        /// <summary>Loaded plugins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        /// <summary>The object every plugin is a component of.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every assembly under the plugin folder and starts the plugins in them.</summary>
        public static void Start()
        {
            var assemblies = new List<Assembly>();
            if (Directory.Exists(Paths.PluginPath))
                foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
                    try { assemblies.Add(Assembly.LoadFrom(file)); }
                    catch (BadImageFormatException e) { Log.LogError("Could not load " + file + ": " + e.Message); }
            Start(assemblies);
        }

        /// <summary>Starts the plugins in assemblies the host already has.</summary>
        public static void Start(IEnumerable<Assembly> assemblies)
        {
            lock (Logging.Logger.Listeners)
            {
                if (console == null) Logging.Logger.Listeners.Add(console = new ConsoleLogListener());
                if (disk != null) { Logging.Logger.Listeners.Remove(disk); disk.Dispose(); }
                string logPath = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                if (File.Exists(logPath)) File.Delete(logPath);
                Logging.Logger.Listeners.Add(disk = new DiskLogListener(logPath));
            }
            if (!ManagerObject) UnityEngine.Object.DontDestroyOnLoad(ManagerObject = new GameObject("BepInEx_Manager"));

            var found = new Dictionary<string, (Type Type, PluginInfo Info)>();
            foreach (Type type in assemblies.SelectMany(PluginTypes))
            {
                PluginInfo info = PluginInfo.Of(type);
                // The first plugin found with a GUID is kept and any later one is skipped,
                // whatever its version; BepInEx instead keeps the copy with the highest version
                // among duplicate GUIDs.
                if (found.ContainsKey(info.Metadata.GUID) || PluginInfos.ContainsKey(info.Metadata.GUID))
                    Log.LogError($"Skipping [{info}]: a plugin with GUID {info.Metadata.GUID} is already present.");
                else found[info.Metadata.GUID] = (type, info);
            }

            foreach ((Type type, PluginInfo info) in Order(found))
            {
                string missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 &&
                        (!PluginInfos.TryGetValue(d.DependencyGUID, out PluginInfo loaded) || loaded.Metadata.Version < d.MinimumVersion))
                    .Select(d => d.DependencyGUID + (d.MinimumVersion > new Version(0, 0) ? " " + d.MinimumVersion + " or later" : ""))
                    .FirstOrDefault();
                string clash = info.Incompatibilities.Select(i => i.IncompatibilityGUID)
                    .FirstOrDefault(guid => PluginInfos.ContainsKey(guid) || found.ContainsKey(guid));
                if (missing != null || clash != null)
                {
                    Log.LogError(missing != null
                        ? $"Could not load [{info}] because it needs {missing}, which is not loaded."
                        : $"Could not load [{info}] because the incompatible plugin {clash} is present.");
                    continue;
                }

                PluginInfos[info.Metadata.GUID] = info;
                Log.LogInfo($"Loading [{info}]");
                try { info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type); }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError($"Error loading [{info}]: {(e as TargetInvocationException)?.InnerException ?? e}");
                }
            }
        }

        private static IEnumerable<Type> PluginTypes(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin)));
        }

        /// <summary>Each plugin after the found plugins it depends on (hard or soft); a cycle is cut where it closes.</summary>
        private static List<(Type, PluginInfo)> Order(Dictionary<string, (Type Type, PluginInfo Info)> found)
        {
            var ordered = new List<(Type, PluginInfo)>();
            var seen = new HashSet<string>();
            void Visit(string guid)
            {
                if (!found.TryGetValue(guid, out var plugin) || !seen.Add(guid)) return;
                foreach (BepInDependency dependency in plugin.Info.Dependencies) Visit(dependency.DependencyGUID);
                ordered.Add(plugin);
            }
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);
            return ordered;
        }
    }
}
