/*
 * Binds every setting of the network module and decides whether the module runs. Entries new to
 * the settings file take their values from an older plugin's file or an older ship-sync file.
 * Saving is held off while binding and done once at the end. Until Init finishes, Active is false,
 * so any patch whose Prepare runs earlier is skipped. A postfix on ZNet.Awake then warns when
 * other Harmony owners touch the same game methods.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace JalneTix.Network
{
    internal static class NetworkModule
    {
        /// <summary>
        /// Harmony owner id of this plugin, excluded from conflict warnings.
        /// </summary>
        private const string PluginGuid = Plugin.Guid;
        /// <summary>
        /// If a plugin with this id is loaded, the module stands down; its settings file is also
        /// the main migration source.
        /// </summary>
        private const string LegacyGuid = "org.bepinex.plugins.network";

        internal static readonly ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource("JalneTix.Network");

        private static bool active;
        internal static ConfigEntry<bool> Enabled, ReportConflicts, EarlyZDO, Scheduler, LargerBatches, LiveInterest, ActorPriority, ShipPriority,
            RemoveSteamLimit, ImprovedSteam, SmoothMarkers, Diagnostics;
        internal static ConfigEntry<float> Interval, SteamTimeout, MarkerInterval, TeleportDistance;
        internal static ConfigEntry<int> MaxPeers, BatchSize, RateMax, RateMin, SendBuffer;
        internal static bool Active => active && Enabled.Value;

        internal static void Init(ConfigFile config)
        {
            // Built before any Bind, so it reads the file as it is on disk; Bind relies on this to
            // tell new entries from existing ones.
            Migration bind = new Migration(config);
            // Without this, each Bind and each migrated value would rewrite the file. The finally
            // block restores the setting and saves once if any entry was new.
            bool autoSave = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                Enabled = bind.Bind("General", "Enable Networking Improvements", true,
                    "Master switch for this installation.");
                ReportConflicts = bind.Bind("General", "Report Patch Conflicts", true,
                    "Warn when another Harmony owner patches the same game method.");
                EarlyZDO = bind.Bind("General", "Guard Early ZDOData", true,
                    "Hold world updates received during the handshake until Valheim registers the peer.");

                Scheduler = bind.Bind("ZDO Sending", "Adaptive ZDO Scheduler", true,
                    "Give each connection an evenly paced send turn.");
                Interval = bind.Bind("ZDO Sending", "Send Interval", 0.05f,
                    "Full-lap duration in seconds at 15 or more peers. Smaller sessions get up to 50% more turns.",
                    new AcceptableValueRange<float>(0.01f, 0.2f));
                MaxPeers = bind.Bind("ZDO Sending", "Max Peers Per Frame", 0,
                    "Maximum send turns each frame. Zero means no extra cap.",
                    new AcceptableValueRange<int>(0, 128));
                LargerBatches = bind.Bind("ZDO Sending", "Increase Batch Size", true,
                    "Use the configured batch size instead of vanilla's 10240 bytes.");
                BatchSize = bind.Bind("ZDO Sending", "Batch Size", 20480,
                    "Target bytes per ZDO send pass, including the existing socket backlog.",
                    new AcceptableValueRange<int>(10240, 262144));
                LiveInterest = bind.Bind("ZDO Sending", "Refresh Peer Interest Position", true,
                    "On the server, choose nearby objects around the peer's current character position.");
                ActorPriority = bind.Bind("Send Priority", "Prioritize Players And Creatures", true,
                    "On the server, favor players, ships and creatures in that order within vanilla tiers.");
                ShipPriority = bind.Bind("Send Priority", "Ship passengers first", true,
                    "On the server, send changes to the rider's hull and fellow passengers ahead of ordinary candidates.");
                RemoveSteamLimit = bind.Bind("Steam", "Remove Steam Send Limit", true,
                    "Unpin Steam's send rate from vanilla's 153600 bytes per second.");
                ImprovedSteam = bind.Bind("Steam", "Use Improved Steam Settings", true,
                    "Configure Steam's timeout and buffer, and the rate bounds when rate-limit removal is enabled.");
                SteamTimeout = bind.Bind("Steam", "Connection Timeout", 120000f,
                    "Milliseconds before Steam times out an established connection.",
                    new AcceptableValueRange<float>(30000f, 600000f));
                // The ceiling and floor are bounded separately; SteamTuning raises the ceiling to
                // the floor when the floor is higher.
                RateMax = bind.Bind("Steam", "Send Rate Ceiling", 50000000,
                    "Maximum bytes per second that Steam may choose. At least the configured floor.",
                    new AcceptableValueRange<int>(153600, 50000000));
                RateMin = bind.Bind("Steam", "Send Rate Floor", 153600,
                    "Minimum bytes per second that Steam may choose.",
                    new AcceptableValueRange<int>(16384, 50000000));
                SendBuffer = bind.Bind("Steam", "Send Buffer Size", 4194304,
                    "Maximum pending bytes per Steam connection.",
                    new AcceptableValueRange<int>(524288, 16777216));

                SmoothMarkers = bind.Bind("Map Markers", "Smooth Player Markers", true,
                    "Broadcast and interpolate public player markers where both ends support it.");
                MarkerInterval = bind.Bind("Map Markers", "Position Send Interval", 0.5f,
                    "Seconds between server broadcasts.", new AcceptableValueRange<float>(0.1f, 2f));
                TeleportDistance = bind.Bind("Map Markers", "Teleport Threshold", 50f,
                    "Snap markers when a sample moves more than this many metres.",
                    new AcceptableValueRange<float>(10f, 500f));
                Diagnostics = bind.Bind("Diagnostics", "Enable Diagnostics", false,
                    "Report ZDO send rates and socket backlog per peer every ten seconds.");
            }
            finally
            {
                config.SaveOnConfigSet = autoSave;
                if (autoSave && bind.Changed) config.Save();
            }

            // This check comes after binding, so every entry is still written to the file when the
            // module stands down.
            active = !Chainloader.PluginInfos.ContainsKey(LegacyGuid);
            if (!active)
            {
                Log.LogWarning("Network module disabled because " + LegacyGuid + " is loaded.");
                return;
            }
            if (Active)
            {
                // With larger batches off, the log shows the vanilla 10240.
                Log.LogInfo("Enabled: adaptive ZDO=" + Scheduler.Value +
                    ", batch=" + (LargerBatches.Value ? BatchSize.Value : 10240) +
                    " B, live interest=" + LiveInterest.Value +
                    ", actor priority=" + ActorPriority.Value +
                    ", ship priority=" + ShipPriority.Value +
                    ", early ZDO guard=" + EarlyZDO.Value +
                    ", map markers=" + SmoothMarkers.Value +
                    ", diagnostics=" + Diagnostics.Value + ".");
            }
            else Log.LogInfo("Network module disabled by configuration.");
        }

        /// <summary>
        /// Wraps ConfigFile.Bind so that an entry appearing for the first time can take its value
        /// from an older settings file.
        /// </summary>
        private sealed class Migration
        {
            private readonly ConfigFile target;
            /// <summary>
            /// Each file is parsed once into section/key maps of raw strings, and a missing file
            /// gives an empty map.
            /// </summary>
            private readonly Dictionary<ConfigDefinition, string> existing;
            private readonly Dictionary<ConfigDefinition, string> legacy;
            private readonly Dictionary<ConfigDefinition, string> oldSync;
            /// <summary>
            /// True once any entry was new, which tells Init to save the file.
            /// </summary>
            internal bool Changed { get; private set; }

            internal Migration(ConfigFile target)
            {
                this.target = target;
                existing = ReadIni(target.ConfigFilePath);
                legacy = ReadIni(System.IO.Path.Combine(Paths.ConfigPath, LegacyGuid + ".cfg"));
                oldSync = ReadIni(System.IO.Path.Combine(Paths.ConfigPath, "calvetro.shipsserversynchronization.cfg"));
            }

            internal ConfigEntry<T> Bind<T>(string section, string key, T value,
                string description, AcceptableValueBase range = null)
            {
                // For example, section "Steam" becomes "Network - Steam".
                ConfigDefinition definition = new ConfigDefinition("Network - " + section, key);
                // An entry is fresh only if it is neither bound yet nor present in the file on
                // disk; existing entries keep the user's value.
                bool fresh = !target.ContainsKey(definition) && !existing.ContainsKey(definition);
                ConfigEntry<T> entry = target.Bind(definition, value,
                    new ConfigDescription(description + " Changes to feature switches require a restart.", range));
                if (!fresh) return entry;
                // Set before looking for an old value, so a new entry triggers a save even when
                // nothing migrates.
                Changed = true;

                string source = LegacyGuid;
                string legacySection;
                // Old files used numbered sections; for example, Steam / Connection Timeout is
                // looked up as "4 - Steam" / "Connection Timeout". Unmapped sections such as
                // Diagnostics keep their default.
                switch (section)
                {
                    case "General": legacySection = "1 - General"; break;
                    case "ZDO Sending": legacySection = "2 - ZDO Sending"; break;
                    case "Send Priority": legacySection = "3 - Send Priority"; break;
                    case "Steam": legacySection = "4 - Steam"; break;
                    case "Map Markers": legacySection = "5 - Map Markers"; break;
                    default: return entry;
                }
                string raw;
                // This one setting comes from the ship-sync file under a different section and
                // key.
                if (key == "Ship passengers first")
                {
                    source = "calvetro.shipsserversynchronization";
                    oldSync.TryGetValue(new ConfigDefinition("Server", "Ship delivery priority"), out raw);
                }
                else legacy.TryGetValue(new ConfigDefinition(legacySection, key), out raw);

                // A missing or unparseable old value leaves the default in place.
                if (raw is not null && TryParse(raw, out T migrated))
                {
                    entry.Value = migrated;
                    NetworkModule.Log.LogInfo("Migrated " + definition.Section + " / " + key +
                        " = " + entry.Value + " from " + source + ".cfg.");
                }
                return entry;
            }

            private static bool TryParse<T>(string raw, out T value)
            {
                if (typeof(T) == typeof(bool))
                {
                    // Besides what bool.TryParse accepts, On and Off in any case also count.
                    if (raw.Equals("On", StringComparison.OrdinalIgnoreCase)) raw = "true";
                    else if (raw.Equals("Off", StringComparison.OrdinalIgnoreCase)) raw = "false";
                    if (bool.TryParse(raw, out bool parsed))
                    {
                        value = (T)(object)parsed;
                        return true;
                    }
                }
                else if (typeof(T) == typeof(int))
                {
                    // Invariant culture makes values such as "20480" or "0.05" parse the same
                    // under any system locale.
                    if (int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int parsed))
                    {
                        value = (T)(object)parsed;
                        return true;
                    }
                }
                else if (typeof(T) == typeof(float) && float.TryParse(raw, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float parsed) &&
                    !float.IsNaN(parsed) && !float.IsInfinity(parsed))
                {
                    value = (T)(object)parsed;
                    return true;
                }
                value = default;
                return false;
            }

            /// <summary>
            /// Minimal INI reader that trims lines, skips blanks and lines starting with # or ;,
            /// reads [name] as a section and splits the rest at the first '='. Lines before any
            /// header or starting with '=' are ignored, and a repeated key keeps its last value.
            /// For example, "Send Interval = 0.05" under [2 - ZDO Sending] stores "0.05".
            /// </summary>
            private static Dictionary<ConfigDefinition, string> ReadIni(string path)
            {
                Dictionary<ConfigDefinition, string> values = new Dictionary<ConfigDefinition, string>();
                if (!System.IO.File.Exists(path)) return values;
                try
                {
                    string section = null;
                    foreach (string raw in System.IO.File.ReadLines(path))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                        if (line[0] == '[' && line[line.Length - 1] == ']')
                        {
                            section = line.Substring(1, line.Length - 2).Trim();
                            continue;
                        }
                        int split = line.IndexOf('=');
                        if (section is not null && split > 0)
                        {
                            values[new ConfigDefinition(section, line.Substring(0, split).Trim())] =
                                line.Substring(split + 1).Trim();
                        }
                    }
                }
                catch (System.Exception exception) when (exception is System.IO.IOException or
                    System.UnauthorizedAccessException)
                {
                    NetworkModule.Log.LogWarning("Could not read settings from " +
                        System.IO.Path.GetFileName(path) + ": " + exception.Message);
                }
                return values;
            }
        }

        /// <summary>
        /// Runs after every ZNet.Awake, so patches added later by other plugins are checked as
        /// well.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        private static class PatchConflictReport
        {
            /// <summary>
            /// Pairs already warned about are not repeated on a later ZNet.Awake.
            /// </summary>
            private static readonly HashSet<(MethodBase method, string owner)> Reported = new HashSet<(MethodBase method, string owner)>();

            private static bool Prepare() => NetworkModule.Active && NetworkModule.ReportConflicts.Value;

            private static void Postfix()
            {
                foreach (MethodBase method in Harmony.GetAllPatchedMethods())
                {
                    Patches patches = Harmony.GetPatchInfo(method);
                    // A shared target counts only when this module patches the method and there is
                    // more than one owner.
                    bool patcherConflict = patches.Owners.Count > 1 && (
                        Ours(patches.Prefixes) || Ours(patches.Postfixes) ||
                        Ours(patches.Transpilers) || Ours(patches.Finalizers));
                    // With the adaptive scheduler on, any transpiler on ZDOMan.Update is reported,
                    // whether or not this module patches it.
                    bool transpilerConflict = NetworkModule.Scheduler.Value &&
                        method.DeclaringType == typeof(ZDOMan) && method.Name == "Update" &&
                        patches.Transpilers.Count > 0;
                    if (!patcherConflict && !transpilerConflict) continue;
                    string kind = patcherConflict ? "Shared Harmony target" : "Upstream Harmony transpiler";
                    // For a shared target, all owners are listed; otherwise only the transpiler
                    // owners are.
                    foreach (string owner in patcherConflict ? patches.Owners : TranspilerOwners(patches))
                    {
                        // HashSet.Add returns false for a pair already reported, so this skips
                        // both the own id and repeats.
                        if (owner == PluginGuid || !Reported.Add((method, owner))) continue;
                        NetworkModule.Log.LogWarning(kind + ": " + method.DeclaringType?.Name + "." +
                            method.Name + ", other owner: " + owner + ".");
                    }
                }
            }

            private static IEnumerable<string> TranspilerOwners(Patches patches)
            {
                foreach (Patch patch in patches.Transpilers) yield return patch.owner;
            }

            private static bool Ours(IEnumerable<Patch> patches)
            {
                // A patch counts as ours only if it matches both this owner id and this namespace,
                // so the same owner's patches from other namespaces don't count.
                foreach (Patch patch in patches)
                {
                    if (patch.owner == PluginGuid &&
                        patch.PatchMethod.DeclaringType?.Namespace == typeof(NetworkModule).Namespace)
                        return true;
                }
                return false;
            }
        }
    }
}
