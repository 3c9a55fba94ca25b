/*
 * Holds "ZDOData" RPC packets that arrive on a new connection before ZDOMan registers the peer,
 * and replays them afterwards. OnNewConnection creates a Pending entry keyed by the peer's ZRpc.
 * While that entry exists, the HandlePackage prefix queues ZDOData packets instead of handling
 * them. The AddPeer postfix removes the entry and re-dispatches the queue through HandlePackage,
 * which now passes the packets through. Dispose drops the entry, and every patch applies only if
 * Enabled when it is patched.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace JalneTix.Network;

internal static class EarlyZdo
{
    private sealed class Pending
    {
        internal List<ZPackage> Packets;
        internal int Bytes;
        internal bool Overflow;
    }

    /// <summary>
    /// Per connection, at most 32 packets and 1 MiB in total are held.
    /// </summary>
    private const int MaxPackets = 32;
    private const int MaxBytes = 1024 * 1024;
    private static readonly int ZdoData = "ZDOData".GetStableHashCode();
    /// <summary>
    /// The weak table keeps no ZRpc alive once the connection is gone.
    /// </summary>
    private static readonly ConditionalWeakTable<ZRpc, Pending> PendingPeers = new();
    private static bool Enabled => NetworkModule.Active && NetworkModule.EarlyZDO.Value;

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    private static class WatchHandshake
    {
        private static bool Prepare() => Enabled;

        private static void Prefix(ZNetPeer peer)
        {
            PendingPeers.GetValue(peer.m_rpc, _ => new Pending());
        }
    }

    [HarmonyPatch(typeof(ZRpc), "HandlePackage")]
    private static class HoldEarlyPacket
    {
        private static bool Prepare() => Enabled;

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ZRpc __instance, ZPackage package)
        {
            if (!PendingPeers.TryGetValue(__instance, out Pending pending)) return true;
            int start = package.GetPos();
            int length = package.Size();
            // Fewer than four readable bytes means no method hash can be read, so the packet is
            // left alone.
            if (length - start < sizeof(int)) return true;
            int kind = package.ReadInt();
            package.SetPos(start);
            if (kind != ZdoData) return true;
            // After an overflow, later early ZDOData packets are discarded rather than handled.
            if (pending.Overflow) return false;
            // Subtraction avoids integer overflow. Example: with 1,000,000 B held, a 50,000 B
            // packet exceeds the 48,576 B left and is refused.
            if ((pending.Packets?.Count ?? 0) >= MaxPackets || length > MaxBytes - pending.Bytes)
            {
                pending.Overflow = true;
                NetworkModule.Log.LogWarning("Early ZDOData queue exceeded its handshake limit; dropping further early packets for one connection.");
                return false;
            }

            (pending.Packets ??= new()).Add(package);
            pending.Bytes += length;
            return false;
        }
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.AddPeer))]
    private static class ReplayAfterRegistration
    {
        private static bool Prepare() => Enabled;

        private static Action<ZRpc, ZPackage> dispatch;

        private static void Postfix(ZNetPeer netPeer)
        {
            ZRpc rpc = netPeer.m_rpc;
            if (!PendingPeers.TryGetValue(rpc, out Pending pending)) return;
            // Removed before replay so the HandlePackage prefix lets these packets through instead
            // of queuing them again.
            PendingPeers.Remove(rpc);
            if (pending.Packets is null) return;
            dispatch ??= AccessTools.MethodDelegate<Action<ZRpc, ZPackage>>(
                AccessTools.Method(typeof(ZRpc), "HandlePackage"));

            int handled = 0;
            foreach (ZPackage package in pending.Packets)
            {
                // A failing packet is logged and skipped; the remaining ones are still replayed.
                try
                {
                    dispatch(rpc, package);
                    handled++;
                }
                catch (Exception exception)
                {
                    NetworkModule.Log.LogWarning($"Could not replay early ZDOData for {netPeer.m_uid}: {exception.Message}");
                }
            }
            NetworkModule.Log.LogInfo($"Replayed {handled}/{pending.Packets.Count} early ZDOData packets ({pending.Bytes} B) for peer {netPeer.m_uid}.");
        }
    }

    [HarmonyPatch(typeof(ZRpc), nameof(ZRpc.Dispose))]
    private static class DropPendingOnDisconnect
    {
        private static bool Prepare() => Enabled;

        private static void Prefix(ZRpc __instance)
        {
            PendingPeers.Remove(__instance);
        }
    }
}
