/*
 * Adds a Harmony postfix to another mod's door bridge check, found by type name at runtime, so
 * that check returns true for a ship's anchor lever. Patch returns false and applies nothing when
 * that method is absent or does not return bool.
 */
using HarmonyLib;
using UnityEngine;

namespace JalneTix.Crate
{
    // Path of Valheiman's automatic doors would also move the Galleon's anchor lever;
    // its bridge check is made to pass over the lever.
    internal static class AnchorLever
    {
        private const string LeverName = "AnchorToggle", AnchorName = "Anchor";

        internal static bool Patch(Harmony harmony)
        {
            var bridge = AccessTools.Method(AccessTools.TypeByName("PassiveTree.Conveniences+Player_Update_Doors"), "Bridge", new[] { typeof(Door) });
            if (bridge == null || bridge.ReturnType != typeof(bool)) return false;

            harmony.Patch(bridge, postfix: new(typeof(AnchorLever), nameof(LeverIsNoDoor)));
            return true;
        }

        // A true result makes the automatic doors leave this door alone.
        private static void LeverIsNoDoor(Door d, ref bool __result)
        {
            // Only a false result is raised; a true one from the original is never lowered.
            if (!__result && IsLever(d)) __result = true;
        }

        private static bool IsLever(Door door)
        {
            if (door == null) return false;
            Transform self = door.transform, anchor = self.parent;
            return self.name == LeverName && anchor != null && anchor.name == AnchorName
                && door.GetComponentInParent<Ship>() != null;
        }
    }
}
