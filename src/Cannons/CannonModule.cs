/*
 * Binds the cannon balance and auto-fire settings, then sets the Enabled flag that every cannon
 * patch's Prepare reads, so Bind must run before Harmony applies those patches.
 */
using BepInEx.Configuration;

namespace JalneTix.Cannons;

internal static class CannonModule
{
    internal static bool Enabled { get; private set; }

    /// <summary>
    ///     Binds the cannon settings under the legacy <c>calvetro.talverixcannons</c>
    ///     section and enables the module when both supporting mods are present.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        LegacyConfig section = new(config, "calvetro.talverixcannons", "Cannons");
        CannonBalance.Bind(section);
        AutoCannonSettings.Bind(section);
        Enabled = Plugin.SupportsPov("Cannons") && Plugin.SupportsArtisan("Cannons");
    }
}
