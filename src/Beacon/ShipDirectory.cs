/*
 * Keeps a case-insensitive set of the names carried by marked galleons, shared from the server to
 * every client. On the server, Tick rescans the world at most every 2 seconds. When the set
 * changes, it swaps in the new set, raises Revision and pushes a full snapshot to every subscribed
 * peer. A client subscribes when it connects and replaces its whole set with each snapshot from
 * the server. Register must run for each session because it resets all of this state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalneTix.Beacon;

static class ShipDirectory
{
    private const string SubscribeRpc = "GRShipBeacon.SubscribeNames";
    private const string SnapshotRpc = "GRShipBeacon.Names";

    internal static int Revision { get; private set; }

    private static readonly HashSet<long> Subscribers = new();
    private static Dictionary<string, string> names = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reusable buffer for ScanWorld; it trades places with names after each changed scan, so no
    /// new dictionary is allocated.
    /// </summary>
    private static Dictionary<string, string> scan = new(StringComparer.OrdinalIgnoreCase);
    private static float nextScan;

    internal static void Register(ZRoutedRpc rpc)
    {
        // Revision rises even on reset, so anything cached against the previous session's names is
        // seen as stale.
        names.Clear(); scan.Clear(); Subscribers.Clear(); nextScan = 0f; Revision++;
        rpc.Register(SubscribeRpc, Subscribe);
        rpc.Register<ZPackage>(SnapshotRpc, ReceiveSnapshot);
        rpc.m_onNewPeer += RequestNames;
    }

    internal static string? Match(string tag)
    {
        // The key is trimmed and compared without case, and the stored spelling is returned; " sea
        // wolf " finds an entry "Sea Wolf" and yields "Sea Wolf".
        return names.Count != 0 && names.TryGetValue(tag.Trim(), out string? name) ? name : null;
    }

    private static void RequestNames(long server)
    {
        // Only clients subscribe; the host already holds the authoritative set.
        if (!ZNet.instance.IsServer())
            ZRoutedRpc.instance.InvokeRoutedRPC(server, SubscribeRpc);
    }

    private static void Subscribe(long sender)
    {
        // Unknown peers and repeated subscriptions are dropped, so a peer gets one snapshot here
        // however often it asks.
        if (!ZNet.instance.IsServer() || ZNet.instance.GetPeer(sender) is null || !Subscribers.Add(sender)) return;
        // Tick does not scan while nobody subscribes and no local player exists, so the set may be
        // stale when the first subscriber arrives.
        if (Subscribers.Count == 1) ScanWorld();
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, SnapshotRpc, MakeSnapshot());
    }

    internal static void Tick()
    {
        if (!ZNet.instance.IsServer() || ((Subscribers.Count == 0) && !Player.m_localPlayer) ||
            Time.unscaledTime < nextScan) return;
        nextScan = Time.unscaledTime + 2f;
        Subscribers.RemoveWhere(IsDisconnected);
        // A host with a local player keeps scanning with no subscribers, since it reads names
        // itself; a snapshot goes out only when the scan changed something and subscribers remain.
        if ((Subscribers.Count == 0 && !Player.m_localPlayer) || !ScanWorld() || Subscribers.Count == 0) return;

        ZPackage snapshot = MakeSnapshot();
        foreach (long peer in Subscribers)
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, SnapshotRpc, snapshot);
    }

    private static bool IsDisconnected(long peer)
    {
        return ZNet.instance.GetPeer(peer) is null;
    }

    private static bool ScanWorld()
    {
        bool changed = false;
        scan.Clear();
        foreach (ZDOID id in ShipNames.NamedShips())
        {
            ZDO? zdo = ZDOMan.instance.GetZDO(id);
            if (!ShipNames.HasMark(zdo)) continue;
            string name = ShipNames.Name(zdo!);
            if (name.Length == 0) continue;
            // Two ships with the same name collapse into one entry.
            scan[name] = name;
            // A name counts as changed when it is new or its spelling differs only in case from
            // the known entry.
            changed |= !names.TryGetValue(name, out string? known) || known != name;
        }
        // With no new or respelled names, an equal count means the same set; for example names
        // {A,B} against scan {A} gives 1 ≠ 2, so the set is swapped.
        if (!changed && scan.Count == names.Count) return false;

        (names, scan) = (scan, names);
        Revision++;
        return true;
    }

    private static ZPackage MakeSnapshot()
    {
        // Layout is a count followed by that many strings, the order ReceiveSnapshot reads back.
        ZPackage package = new();
        package.Write(names.Count);
        foreach (string name in names.Values)
            package.Write(name);
        return package;
    }

    private static void ReceiveSnapshot(long sender, ZPackage snapshot)
    {
        // Snapshots from anyone but the server are ignored.
        if (ZNet.instance.IsServer() || !BeaconModule.FromServer(sender)) return;
        // Each snapshot replaces the whole set; names missing from it disappear.
        names.Clear();
        int count = snapshot.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = snapshot.ReadString();
            names[name] = name;
        }
        Revision++;
    }
}
