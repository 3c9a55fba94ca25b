/*
 * Sets up the fleet beacon feature. Bind finds the supporting plugin's navigation mark patches by
 * reflection and enables the module only when every hook resolves. Patch then removes those
 * patches and rewrites the mark's description. Each Update advances ship names, the ship
 * directory, fleet pins and the portal probe in that order, and the RPCs are registered whenever
 * ZNet wakes. Helpers resolve the server peer, a sender's character ZDO and localized text.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace JalneTix.Beacon;

/// <summary>
///     Replaces Artisan Mastery's navigation mark tracking with fleet pins,
///     ship names and portal travel to the deck of a named ship.
/// </summary>
static class BeaconModule
{
    static MethodInfo markSetup, markSync, applyUpgrades;

    internal static bool Enabled { get; private set; }

    internal static void Bind()
    {
        if(!Plugin.SupportsArtisan("Beacon") || !Plugin.SupportsPov("Beacon"))
            return;

        // Exact runtime assembly, taken from the loaded plugin instance.
        Assembly artisan = Chainloader.PluginInfos[Plugin.ArtisanGuid].Instance.GetType().Assembly;
        // A missing type yields null through ?., which leaves the module disabled instead of
        // throwing.
        markSetup = artisan.GetType("Artisan_Mastery.NavigationMarkPatch")?.GetMethod("Postfix", AccessTools.allDeclared);
        markSync = artisan.GetType("Artisan_Mastery.NavigationMarkShipUpgradeSyncPatch")?.GetMethod("Postfix", AccessTools.allDeclared);
        Type table = artisan.GetType("Artisan_Mastery.ShipUpgradeTable");
        applyUpgrades = table is null ? null : AccessTools.DeclaredMethod(table, "ApplyAllUpgrades");

        // Because || short-circuits, BindOreRules runs only when all three methods were found.
        if(markSetup is null || markSync is null || applyUpgrades is null || !PortalTravel.BindOreRules())
        {
            Plugin.Log.LogWarning("Beacon disabled: the navigation mark or ore portal hooks are missing.");
            return;
        }
        Enabled = true;
    }

    internal static void Patch(Harmony harmony)
    {
        if(!Enabled)
            return;
        // Remove Artisan Mastery's own navigation mark patches.
        harmony.Unpatch(AccessTools.DeclaredMethod(typeof(ZNetScene), nameof(ZNetScene.Awake)), markSetup);
        harmony.Unpatch(applyUpgrades, markSync);

        // Refresh the mark description for the current language.
        MarkDescription.Apply(Localization.instance, Localization.instance.GetSelectedLanguage());
        Plugin.Log.LogInfo("Artisan Mastery's map tracking was replaced by fleet pins and named ship destinations for unpaired portals.");
    }

    internal static void Update()
    {
        // Nothing ticks until a ZNet instance exists.
        if(!Enabled || !ZNet.instance)
            return;
        ShipNames.Tick();
        ShipDirectory.Tick();
        FleetPins.Tick();
        PortalTravel.TickProbe();
    }

    /// <summary>The session id of the server peer, or 0 when it is not known.</summary>
    internal static long ServerPeer()
    {
        // The server is its own peer and returns its own session id. A client without a known
        // server peer gets 0.
        if(ZNet.instance.IsServer())
            return ZDOMan.GetSessionID();
        return ZNet.instance.GetServerPeer()?.m_uid ?? 0;
    }

    /// <summary>
    /// A sender of 0 never counts as the server, and when the server peer is unknown every sender
    /// is rejected.
    /// </summary>
    internal static bool FromServer(long sender) => sender != 0 && sender == ServerPeer();

    /// <summary>A player's current character ZDO, when known.</summary>
    internal static ZDO CharacterOf(long sender)
    {
        ZNet net = ZNet.instance;
        // The local sender reads its own character id. Any other sender reads its peer's id, or
        // None when the peer is unknown.
        ZDOID character = sender == ZDOMan.GetSessionID() ? net.LocalPlayerCharacterID : net.GetPeer(sender)?.m_characterID ?? ZDOID.None;
        return ZDOMan.instance.GetZDO(character);
    }

    internal static string Text(string ukrainian, string russian, string english, string language = null)
    {
        // A null or unmatched language, including one where no Localization exists, falls back to
        // English.
        language ??= Localization.instance?.GetSelectedLanguage();
        return language switch
        {
            "Ukrainian" => ukrainian,
            "Russian" => russian,
            _ => english
        };
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
    static class NetAwake
    {
        static bool Prepare() => BeaconModule.Enabled;

        /// <summary>
        /// Registration follows every ZNet.Awake and uses the routed RPC instance current at that
        /// point.
        /// </summary>
        static void Postfix()
        {
            ShipNames.Register(ZRoutedRpc.instance);
            PortalTravel.Register(ZRoutedRpc.instance);
            ShipDirectory.Register(ZRoutedRpc.instance);
            FleetPins.Register(ZRoutedRpc.instance);
        }
    }

    [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
    static class MarkDescription
    {
        static readonly AccessTools.FieldRef<Localization, Dictionary<string, string>> Translations =
            AccessTools.FieldRefAccess<Localization, Dictionary<string, string>>("m_translations");

        static bool Prepare() => BeaconModule.Enabled;

        /// <summary>
        /// Re-applies the description after every language setup. Patch calls Apply directly for
        /// the language already loaded.
        /// </summary>
        static void Postfix(Localization __instance, string language) => Apply(__instance, language);

        /// <summary>
        /// Writes straight into the private translation table through a field reference, replacing
        /// any text the key already had.
        /// </summary>
        internal static void Apply(Localization localization, string language)
        {
            // Replace the mark's description with the fleet pin and named portal behaviour.
            Translations(localization)["item_upgrade_ship_galleon_mark_description_DO"] = BeaconModule.Text(
                "Позначає галеон на мапі всіх гравців. Назвіть корабель, щоб потрапляти на його палубу через непарний портал із таким самим тегом.",
                "Отмечает галеон на карте всех игроков. Назовите корабль, чтобы попадать на его палубу через непарный портал с таким же тегом.",
                "Marks the galleon on every player's map. Name it to reach its deck through an unpaired portal with the same tag.", language);
        }
    }
}
