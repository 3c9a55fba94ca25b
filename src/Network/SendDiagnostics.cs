/*
 * Collects per-peer send statistics while diagnostics are on and logs them about every ten
 * seconds. CountPass wraps each non-flush SendZDOs call, counting passes, passes that sent a
 * packet, and the growth of the peer's m_sentData across them. ReportWindow runs after each
 * ZDOMan.Update and, once its window reaches ten seconds, logs one line per peer using the true
 * elapsed time, then zeroes those counters. Both tables hold weak keys, so entries go away with
 * their peer or manager.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JalneTix.Network
{
    internal static class SendDiagnostics
    {
        private sealed class Counter
        {
            internal int Passes, Packets;
            internal long Bytes;
        }

        /// <summary>
        /// Start is taken when the window is first looked up, so the first report comes ten seconds
        /// after the first Update.
        /// </summary>
        private sealed class Window { internal double Start = Time.realtimeSinceStartupAsDouble; }

        private static bool Enabled => NetworkModule.Active && NetworkModule.Diagnostics.Value;

        private static readonly ConditionalWeakTable<ZDOMan.ZDOPeer, Counter> Counters = new();
        private static readonly ConditionalWeakTable<ZDOMan, Window> Windows = new();

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.SendZDOs))]
        private static class CountPass
        {
            private static bool Prepare() => Enabled;
            private static readonly AccessTools.FieldRef<ZRpc, int> SentData = AccessTools.FieldRefAccess<ZRpc, int>("m_sentData");

            // Measure the growth of the peer's sent RPC data.
            private static void Prefix(ZDOMan.ZDOPeer peer, bool flush, out int __state)
                => __state = flush ? 0 : SentData(peer.m_peer.m_rpc);

            private static void Postfix(ZDOMan.ZDOPeer peer, bool flush, bool __result, int __state)
            {
                if (flush) return;
                var counter = Counters.GetValue(peer, _ => new Counter());
                counter.Passes++;
                if (__result)
                {
                    counter.Packets++;
                    // Unchecked int subtraction followed by the uint cast keeps the growth right
                    // across a wrap of m_sentData: from int.MaxValue - 9 to int.MinValue + 10 it
                    // still yields 20.
                    counter.Bytes += (uint)(SentData(peer.m_peer.m_rpc) - __state);
                }
            }
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Update))]
        private static class ReportWindow
        {
            private static bool Prepare() => Enabled;

            private static void Postfix(ZDOMan __instance, List<ZDOMan.ZDOPeer> ___m_peers, HashSet<ZDOID> ___m_clientChangeQueue)
            {
                var window = Windows.GetValue(__instance, _ => new Window());
                double now = Time.realtimeSinceStartupAsDouble, seconds = now - window.Start;
                if (seconds < 10.0) return;
                window.Start = now;

                // Peer IDs and counts only, with no ZDOIDs.
                foreach (var peer in ___m_peers)
                {
                    var counter = Counters.GetValue(peer, _ => new Counter());
                    int queued = peer.m_peer.m_socket.GetSendQueueSize();
                    // Packets is a count for the whole window, while passes and bytes are divided
                    // by the elapsed seconds, so 25 passes over 12.5 s gives 2.0.
                    NetworkModule.Log.LogInfo(FormattableString.Invariant($"ZDO peer={peer.m_peer.m_uid} peers={___m_peers.Count} passes/s={counter.Passes / seconds:F1} packets={counter.Packets} bytes/s={counter.Bytes / seconds:F0} socketQueue={queued}B forced={peer.m_forceSend.Count} invalid={peer.m_invalidSector.Count} clientChanges={___m_clientChangeQueue.Count}"));
                    counter.Passes = counter.Packets = 0;
                    counter.Bytes = 0;
                }
            }
        }
    }
}
