/*
 * Gates the Crate feature in two steps: Bind requires both Plugin support checks to pass for Crate
 * and Galleon.Bind to report nothing missing, and only then does Patch apply the Galleon patches
 * and try the anchor-lever patch.
 */
using HarmonyLib;

namespace JalneTix.Crate
{
    // A Galleon packed by the Open Shipyard keeps its upgrades and the cargo of its chests.
    internal static class CrateModule
    {
        private static bool enabled;

        internal static void Bind()
        {
            if (!Plugin.SupportsPov("Crate") || !Plugin.SupportsArtisan("Crate")) return;

            var missing = Galleon.Bind();
            if (missing != null)
            {
                Plugin.Log.LogWarning("Crate disabled: missing " + missing + ".");
                return;
            }
            enabled = true;
        }

        internal static void Patch(Harmony harmony)
        {
            // Patch does nothing unless Bind succeeded earlier, so Bind must run first.
            if (!enabled) return;

            Galleon.Patch(harmony);
            Plugin.Log.LogInfo("A Galleon packed by the Open Shipyard keeps its upgrades and the cargo of every chest on board.");
            if (AnchorLever.Patch(harmony))
            {
                Plugin.Log.LogInfo("Path of Valheiman's automatic doors leave the Galleon's anchor lever alone.");
            }
            else
            {
                // A missing bridge check only warns; the Galleon patches already applied stay in
                // place.
                Plugin.Log.LogWarning(
                    "Path of Valheiman's automatic-door bridge check was not found: the anchor lever may still be moved by it.");
            }
        }
    }
}
