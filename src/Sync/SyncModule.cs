/*
 * Binds the ship sync settings and derives the switches that ShipMotion reads on every step. Bind
 * must run before any patch reads the entries.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace JalneTix.Sync;

internal static class SyncModule
{
    internal static ConfigEntry<bool> Lease;
    internal static ConfigEntry<bool> Smoothing;
    internal static ConfigEntry<bool> DeckCarry;
    internal static ConfigEntry<bool> TraceLeases;
    internal static bool RecognizePovAnchor;
    internal static bool RecognizeArtisanAnchor;

    /// <summary>
    /// True only on a server instance that is dedicated or runs in batch mode.
    /// </summary>
    internal static bool Dedicated => ZNet.instance && ZNet.instance.IsServer() &&
        (ZNet.instance.IsDedicated() || Application.isBatchMode);

    /// <summary>
    /// Server leasing needs the option, a ready Authority receiver and a dedicated server, all at
    /// once.
    /// </summary>
    internal static bool ServerLeaseEnabled => Lease.Value && Authority.ReceiverReady && Dedicated;

    internal static void Bind(ConfigFile config)
    {
        LegacyConfig legacy = new(config, "calvetro.shipsserversynchronization", "Sync");
        // Admin-only, so clients cannot change ownership behaviour.
        Lease = legacy.Bind("Server", "Ship ownership", true, new ConfigDescription(
            "Prefer the helmsman, retain an onboard owner and park empty ships out of range.",
            null,
            new ConfigurationManagerAttributes { IsAdminOnly = true }));
        Smoothing = legacy.Bind("Client", "Smooth remote hulls", true,
            "Buffer and predict the motion of hulls simulated by another peer.");
        DeckCarry = legacy.Bind("Client", "Carry grounded passengers", true,
            "Move your grounded character with the smoothed deck while retaining normal walking, jumping and seating.");
        TraceLeases = legacy.Bind("Diagnostics", "Log ship handoffs", false,
            "Record authority changes and their reasons on the dedicated server.");
        // Each flag is resolved once here and stays fixed afterwards.
        RecognizePovAnchor = Plugin.SupportsPov("Sync Path of Valheiman anchor recognition");
        RecognizeArtisanAnchor = Plugin.SupportsArtisan("Sync Artisan Mastery anchor recognition");
    }
}
