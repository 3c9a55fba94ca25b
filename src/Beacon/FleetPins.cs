/*
 * Shares the positions of marked galleons with every player. On the server, Tick runs Scan, which
 * walks the galleon ZDOs a chunk per frame and remembers the marked ones. When a pass completes,
 * Scan broadcasts a snapshot of ids, names and positions. On each receiver, Receive replaces the
 * Ships table and flags it, and Tick applies it to the current Minimap once that map has
 * generated, adding, moving or replacing pins. A host does both halves in the same Tick. Register
 * must run before snapshots arrive, and Reset wipes all state on disconnect or when ZNet or
 * ZNetScene is destroyed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace JalneTix.Beacon
{
    // Every marked beacon galleon appears on the map of every player in the world.
    // The server scans all galleon hulls for ours (recognised by their mark) every
    // couple of seconds and pushes the list to all clients. Each client keeps its own
    // pin objects on its map.
    internal static class FleetPins
    {
        /// <summary>
        /// Route name under which Register installs Receive and Scan sends the snapshot.
        /// </summary>
        private const string SnapshotRpc = "GRShipBeacon.FleetPins";

        // Known galleons are read by id at every scan. The prefab scan resumes where it
        // stopped, so a pass is spread over several frames.
        private const string GalleonPrefab = "ShipGalleon_DO";
        private const float ScanInterval = 2f;

        /// <summary>
        /// Reused buffer that each scan chunk fills and that is emptied right after.
        /// </summary>
        private static readonly List<ZDO> SectorBatch = new List<ZDO>();
        /// <summary>
        /// Server-side set of marked galleons. Ids stay across passes and are dropped only when a
        /// completed pass finds their ZDO no longer marked.
        /// </summary>
        private static readonly HashSet<ZDOID> KnownShips = new HashSet<ZDOID>();
        /// <summary>
        /// Scratch list for removals, because neither KnownShips nor Pins can be changed while
        /// being enumerated. Scan and UpdatePins both use it and leave it empty.
        /// </summary>
        private static readonly List<ZDOID> Removed = new List<ZDOID>();
        private static readonly ZPackage Snapshot = new ZPackage();

        /// <summary>
        /// Receiver-side copy of the last snapshot, keyed by ship id.
        /// </summary>
        private static readonly Dictionary<ZDOID, (string Name, Vector3 Position)> Ships = new Dictionary<ZDOID, (string, Vector3)>();
        /// <summary>
        /// Pins this class created on the current map, so they can be moved, replaced or removed
        /// later.
        /// </summary>
        private static readonly Dictionary<ZDOID, Minimap.PinData> Pins = new Dictionary<ZDOID, Minimap.PinData>();

        private static readonly AccessTools.FieldRef<Minimap, bool> MapReady = AccessTools.FieldRefAccess<Minimap, bool>("m_hasGenerated");
        private static readonly AccessTools.FieldRef<Minimap, bool> PinsDirty = AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");
        private static readonly Func<Minimap, Minimap.PinType, Sprite> VanillaIcon = AccessTools.MethodDelegate<Func<Minimap, Minimap.PinType, Sprite>>(AccessTools.DeclaredMethod(typeof(Minimap), "GetSprite"));

        private static Minimap map;
        private static float nextScan;
        private static int sectorIndex;
        /// <summary>
        /// Set when Ships or the map instance changes; only UpdatePins clears it.
        /// </summary>
        private static bool snapshotChanged;

        internal static void Register(ZRoutedRpc rpc)
        {
            Reset();
            rpc.Register<ZPackage>(SnapshotRpc, Receive);
        }

        internal static void Tick()
        {
            ZNet net = ZNet.instance;

            // A host scans and then falls through to the pin code, since it may have a map of its
            // own. A client that is no longer connected drops everything and stops.
            if (net.IsServer())
                Scan(net);
            else if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected)
            {
                if (map || Ships.Count != 0)
                    Reset();

                return;
            }

            Minimap current = Minimap.instance;

            // A different Minimap instance means the old pins belong to a discarded map. They are
            // removed, and the whole snapshot is applied again.
            if (current != map)
            {
                ClearPins();
                map = current;
                snapshotChanged = true;
            }

            // A new snapshot followed by a map rebuild must not get lost, so the
            // snapshot only counts as applied once the map is ready for pins.
            if (snapshotChanged && map && MapReady(map))
                UpdatePins();
        }

        private static void Scan(ZNet net)
        {
            // Nobody to show the pins to.
            if (!Player.m_localPlayer && net.GetPeers().Count == 0)
                return;

            float now = Time.unscaledTime;

            // A new pass waits for the interval; a pass under way goes on every frame.
            if (sectorIndex == 0)
            {
                if (now < nextScan)
                    return;

                nextScan = now + ScanInterval;
            }

            ZDOMan zdos = ZDOMan.instance;
            // Puts the next chunk of galleons into SectorBatch and advances sectorIndex. It
            // returns true once the pass has covered them all, and sectorIndex is then set back to
            // 0 to start the next timed pass.
            bool complete = zdos.GetAllZDOsWithPrefabIterative(GalleonPrefab, SectorBatch, ref sectorIndex);

            foreach (ZDO zdo in SectorBatch)
            {
                // Only galleons carrying the mark are ours.
                if (ShipNames.HasMark(zdo))
                    KnownShips.Add(zdo.m_uid);
            }

            SectorBatch.Clear();

            if (!complete)
                return;

            sectorIndex = 0;
            Snapshot.Clear();
            // Placeholder count, overwritten after the loop once the number of live entries is
            // known.
            Snapshot.Write(0);

            foreach (ZDOID id in KnownShips)
            {
                ZDO zdo = zdos.GetZDO(id);

                if (!ShipNames.HasMark(zdo))
                {
                    Removed.Add(id);
                    continue;
                }

                Snapshot.Write(id);
                Snapshot.Write(ShipNames.Name(zdo));
                Snapshot.Write(zdo.GetPosition());
            }

            foreach (ZDOID id in Removed)
                KnownShips.Remove(id);

            Removed.Clear();
            Snapshot.SetPos(0);
            // Rewinds to the start to write the real count. Unmarked ids were already removed, so
            // this equals the entries written. For example, 3 known with 1 unmarked gives 2
            // entries and a count of 2.
            Snapshot.Write(KnownShips.Count);

            // Target 0 is ZRoutedRpc's broadcast id, so every peer and the host itself get the
            // snapshot; Receive filters the host.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, SnapshotRpc, Snapshot);
        }

        private static void Receive(long sender, ZPackage snapshot)
        {
            // Snapshots from anyone but the server are ignored.
            if (!BeaconModule.FromServer(sender))
                return;

            // A server without a local player has no map to show.
            if (ZNet.instance.IsServer() && !Player.m_localPlayer)
                return;

            // Full replacement: a ship missing from the snapshot leaves Ships, and the next
            // UpdatePins removes its pin.
            Ships.Clear();

            // Reads in the order Scan wrote: the count, then id, name and position for each ship.
            // C# evaluates the indexer key before the tuple, left to right, which keeps that
            // order.
            for (int i = snapshot.ReadInt(); i > 0; i--)
                Ships[snapshot.ReadZDOID()] = (snapshot.ReadString(), snapshot.ReadVector3());

            snapshotChanged = true;
        }

        private static void UpdatePins()
        {
            snapshotChanged = false;

            // The name is part of the pin identity: a renamed ship gets a new pin.
            foreach (KeyValuePair<ZDOID, Minimap.PinData> pinPair in Pins)
            {
                if (Ships.TryGetValue(pinPair.Key, out var ship) && pinPair.Value.m_name == ship.Name)
                    continue;

                // Pins whose ship is gone or renamed are removed here. The loop below then adds
                // renamed ships again under their new name.
                map.RemovePin(pinPair.Value);
                Removed.Add(pinPair.Key);
            }

            foreach (ZDOID id in Removed)
                Pins.Remove(id);

            Removed.Clear();

            foreach (KeyValuePair<ZDOID, (string Name, Vector3 Position)> shipPair in Ships)
            {
                (string name, Vector3 position) = shipPair.Value;

                if (!Pins.TryGetValue(shipPair.Key, out Minimap.PinData pin))
                {
                    // The pin is added as unsaved and unchecked; its double size and icon are set
                    // after creation.
                    pin = map.AddPin(position, Minimap.PinType.None, name, false, false, 0L, default(PlatformUserID));
                    pin.m_doubleSize = true;
                    // A sprite registered under that key is used if it exists and is not null;
                    // otherwise the map's own Icon3 sprite.
                    pin.m_icon = Artisan_Mastery.Artisan_MasteryPlugin.PinSprites.TryGetValue("PinNavigationMark_DO", out Sprite mark) && mark ? mark : VanillaIcon(map, Minimap.PinType.Icon3);
                    Pins.Add(shipPair.Key, pin);
                }
                else if (pin.m_pos != position)
                {
                    pin.m_pos = position;
                    // Moving the pin edits m_pos directly, without any Minimap call, so the map's
                    // private pin-update flag is raised by hand.
                    PinsDirty(map) = true;
                }
            }
        }

        private static void ClearPins()
        {
            // Pins are removed from the map only while it exists; the dictionary is cleared either
            // way.
            if (map)
            {
                foreach (Minimap.PinData pin in Pins.Values)
                    map.RemovePin(pin);
            }

            Pins.Clear();
        }

        private static void Reset()
        {
            ClearPins();
            map = null;
            Ships.Clear();
            KnownShips.Clear();
            SectorBatch.Clear();
            sectorIndex = 0;
            nextScan = 0;
            snapshotChanged = false;
        }

        /// <summary>
        /// Clears all state just before either ZNetScene or ZNet is destroyed, so nothing carries
        /// over into the next world.
        /// </summary>
        [HarmonyPatch]
        private static class WorldExit
        {
            /// <summary>
            /// Harmony applies this patch only if BeaconModule.Enabled is true when patching runs.
            /// </summary>
            private static bool Prepare() => BeaconModule.Enabled;

            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.DeclaredMethod(typeof(ZNetScene), "OnDestroy");
                yield return AccessTools.DeclaredMethod(typeof(ZNet), "OnDestroy");
            }

            private static void Prefix() => FleetPins.Reset();
        }
    }
}
