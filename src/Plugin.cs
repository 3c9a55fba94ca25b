/*
 * Serves as the BepInEx entry point. Awake binds every module's settings, starts networking and
 * applies the Harmony patches, in that order. Update then drives the beacon and wreck modules each
 * frame. SupportsPov and SupportsArtisan turn a feature off unless the companion plugin is loaded
 * at the exact version listed here.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using JalneTix.Beacon;
using JalneTix.Cannons;
using JalneTix.Crate;
using JalneTix.Network;
using JalneTix.Sync;
using JalneTix.Wrecks;
using HarmonyLib;
using Jotunn.Utils;

namespace JalneTix;

[BepInPlugin(Guid, "JalneTix", PluginVersion)]
[BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(PovGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(ArtisanGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("org.bepinex.plugins.network", BepInDependency.DependencyFlags.SoftDependency)]
[BepInIncompatibility("calvetro.talverixshipbeacon")]
[BepInIncompatibility("calvetro.talverixcannons")]
[BepInIncompatibility("calvetro.povgalleoncrate")]
[BepInIncompatibility("calvetro.shipsserversynchronization")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "calvetro.jalnetix";
    public const string PluginVersion = "1.1.0";
    internal const string PovGuid = "treextr.pathofvalheiman";
    internal const string ArtisanGuid = "Dreanegade.Artisan_Mastery";

    private static readonly Version PovVersion = new(7, 5, 1);
    private static readonly Version ArtisanVersion = new(1, 1, 2);

    internal static ManualLogSource Log = null!;

    private void Awake()
    {
        // Log has to be set before binding. WreckModule.Bind calls SupportsArtisan, which can
        // write a warning through it, and LegacyConfig also logs through it.
        Log = Logger;
        BeaconModule.Bind();
        CrateModule.Bind();

        // Each module binds its own ConfigFile section. One save per bound entry would
        // rewrite the shared .cfg that many times, so suspend that until all are bound.
        var save = Config.SaveOnConfigSet;
        Config.SaveOnConfigSet = false;
        try
        {
            CannonModule.Bind(Config);
            SyncModule.Bind(Config);
            WreckModule.Bind(Config);
        }
        finally
        {
            // Restoring in finally keeps saving switched back on even if a module's Bind throws.
            Config.SaveOnConfigSet = save;
        }
        // When saving was on, a single Save writes out every entry bound above. When it was off,
        // nothing is written.
        if (save)
        {
            Config.Save();
        }

        NetworkModule.Init(Config);

        var harmony = new Harmony(Guid);
        // PatchAll applies every HarmonyPatch class in the assembly, including DraughtDrops. Its
        // Prepare reads WreckModule.Supported, so this must come after WreckModule.Bind has set
        // that flag.
        harmony.PatchAll(typeof(Plugin).Assembly);
        BeaconModule.Patch(harmony);
        CrateModule.Patch(harmony);
    }

    internal static bool SupportsPov(string feature) => Supports(PovGuid, PovVersion, feature);

    internal static bool SupportsArtisan(string feature) => Supports(ArtisanGuid, ArtisanVersion, feature);

    /// <summary>
    /// The version must match exactly. With 1.1.2 expected, 1.1.3 or 1.2.0 both disable the
    /// feature. When the plugin is absent, dependency is null and the warning reports "none".
    /// </summary>
    private static bool Supports(string guid, Version expected, string feature)
    {
        if (Chainloader.PluginInfos.TryGetValue(guid, out var dependency) && dependency.Metadata.Version == expected)
        {
            return true;
        }

        Log.LogWarning($"{feature} disabled: requires {guid} {expected}, found {dependency?.Metadata.Version?.ToString() ?? "none"}.");
        return false;
    }

    /// <summary>
    /// Runs every frame. WreckModule.Tick does its own host check and limits its work to once per
    /// second.
    /// </summary>
    private void Update()
    {
        BeaconModule.Update();
        WreckModule.Tick();
    }
}
