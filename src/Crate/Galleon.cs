/*
 * Carries a Galleon through the Open Shipyard's crate. Bind finds the shipyard's pack and build
 * methods by type name at runtime and reports the first one missing. Patch wraps them: packing a
 * Galleon stores its saved ZDO data (upgrades and the cargo of its chests) and its name on the
 * crate item, and building a Galleon from such a crate puts that data on the new ship's ZDO. The
 * name goes into the restore marker, so the server checks it before it is applied.
 */
using JalneTix.Beacon;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace JalneTix.Crate
{
    // The Open Shipyard packs a ship into a crate item and builds it again from one;
    // for a Galleon, the crate also carries what the ship held.
    internal static class Galleon
    {
        private const string Shipyard = "PassiveTree.Conveniences+OpenShipyard";
        private const string DataKey = "gr.crate.zdo", NameKey = "gr.crate.name";

        private static MethodInfo pack, build;

        internal static string Bind()
        {
            var shipyard = AccessTools.TypeByName(Shipyard);
            pack = AccessTools.Method(shipyard, "Pack", new[] { typeof(Ship) });
            build = AccessTools.Method(shipyard, "Build", new[] { typeof(ItemDrop.ItemData), typeof(Vector3), typeof(Quaternion) });
            return pack == null ? Shipyard + ".Pack" : build == null ? Shipyard + ".Build" : null;
        }

        internal static void Patch(Harmony harmony)
        {
            harmony.Patch(pack, prefix: new(typeof(Galleon), nameof(Save)), postfix: new(typeof(Galleon), nameof(Store)));
            harmony.Patch(build, postfix: new(typeof(Galleon), nameof(Restore)));
        }

        // Read before packing, while the ship's ZDO still exists; any other ship leaves the state empty.
        private static void Save(Ship ship, out (string Data, string Name) __state)
        {
            __state = default;
            ZDO zdo = ship ? ship.GetComponent<ZNetView>().GetZDO() : null;
            if (!ShipNames.IsGalleon(zdo)) return;
            var data = new ZPackage();
            zdo.Save(data);
            __state = (data.GetBase64(), ShipNames.Name(zdo));
        }

        private static void Store(ItemDrop.ItemData __result, (string Data, string Name) __state)
        {
            if (__state.Data == null || __result == null) return;
            __result.m_customData[DataKey] = __state.Data;
            __result.m_customData[NameKey] = __state.Name;
        }

        // The new ship keeps the place it was built at. Its name is only a request to the server,
        // which refuses one another ship took meanwhile.
        private static void Restore(ItemDrop.ItemData crate, Ship __result)
        {
            ZDO zdo = __result ? __result.GetComponent<ZNetView>().GetZDO() : null;
            if (crate == null || !crate.m_customData.TryGetValue(DataKey, out string data) || !ShipNames.IsGalleon(zdo)) return;

            Vector3 position = zdo.GetPosition();
            Quaternion rotation = zdo.GetRotation();
            zdo.Load(new ZPackage(data));
            zdo.SetPosition(position);
            zdo.SetRotation(rotation);
            zdo.Set(ShipNames.NameKey, "");
            zdo.Set(ShipNames.RestoreKey, crate.m_customData.TryGetValue(NameKey, out string name) ? name : "");
        }
    }
}
