/*
 * Sends public player positions from the server to subscribed clients on a fixed interval, and has
 * each end draw minimap pins by interpolating between the last two samples. A client subscribes
 * when it attaches to the server and reports its position-privacy choice, and the server records
 * that choice per connection. The server's periodic-data postfix builds one shared package of ID
 * and position rows for all subscribers. Each receiving end keeps a Session that turns consecutive
 * packets into From/To pairs. The minimap transpiler swaps in FillPositions and MovePin so that
 * pins follow those pairs.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace JalneTix.Network
{
    internal static class MapMarkers
    {
        private const string SubscribeRpc = "JalneTix_MapSubscribe1";
        private const string PositionsRpc = "JalneTix_MapPositions1";
        /// <summary>
        /// Session.Receive drops any packet whose unread length is not a whole multiple of this row
        /// size.
        /// </summary>
        private const int PositionRowSize = 24;

        /// <summary>
        /// Every Prepare reads this when patches are applied, so toggling it later neither adds nor
        /// removes patches.
        /// </summary>
        private static bool Enabled =>
            NetworkModule.Active && NetworkModule.SmoothMarkers.Value;

        /// <summary>
        /// Server-side record of a subscribed connection; Public is the privacy flag the client
        /// last sent.
        /// </summary>
        private sealed class Viewer
        {
            internal bool Public;
        }

        /// <summary>
        /// Since Vector3.Lerp clamps its factor, a progress past 1 holds the pin at To.
        /// </summary>
        private struct Sample
        {
            internal Vector3 From;
            internal Vector3 To;

            internal Vector3 At(float progress)
            {
                return Vector3.Lerp(From, To, progress);
            }
        }

        /// <summary>
        /// Clients fill this from server packets, and a server feeds its own broadcast into it for
        /// its local map.
        /// </summary>
        private sealed class Session
        {
            /// <summary>
            /// NegativeInfinity means no packet has arrived yet, and FillPositions leaves the
            /// game's positions alone until one does.
            /// </summary>
            internal double LastRead = double.NegativeInfinity;
            /// <summary>
            /// Time a marker takes to travel From to To; it stays 0.5 s until the gap between two
            /// packets has been measured.
            /// </summary>
            internal float Duration = 0.5f;
            internal double NextSend;
            /// <summary>
            /// Pins draw from Current; Incoming is a spare map that the next packet fills before
            /// the two are swapped.
            /// </summary>
            internal Dictionary<ZDOID, Sample> Current = new Dictionary<ZDOID, Sample>();
            internal Dictionary<ZDOID, Sample> Incoming = new Dictionary<ZDOID, Sample>();

            internal void Receive(ZPackage packet, double now)
            {
                int size = packet.Size();
                int remaining = size - packet.GetPos();
                // A negative remainder or a partial row means a malformed packet, so nothing is
                // read and the previous samples stay.
                if (remaining < 0 || remaining % PositionRowSize != 0) return;

                // Before the first packet, elapsed is infinite, so the continuity test below fails
                // and every marker starts at its new position.
                float elapsed = (float)(now - LastRead);
                float progress = elapsed / Duration;
                float threshold = NetworkModule.TeleportDistance.Value;
                // The distance is compared squared; with the default 50 m, thresholdSq is 2500, so
                // a 60 m jump (3600) snaps.
                float thresholdSq = threshold * threshold;

                while (packet.GetPos() < size)
                {
                    ZDOID id = packet.ReadZDOID();
                    Vector3 to = packet.ReadVector3();
                    Vector3 from = to;
                    // A marker continues from where it is drawn right now only if the last packet
                    // is recent, the ID was known and the jump is small. For example, Duration 0.5
                    // and elapsed 0.25 give progress 0.5, so the new From is the old midpoint.
                    if (elapsed < Mathf.Max(3f, Duration * 3f) &&
                        Current.TryGetValue(id, out Sample old) &&
                        (to - old.To).sqrMagnitude <= thresholdSq)
                    {
                        from = old.At(progress);
                    }
                    Incoming[id] = new Sample { From = from, To = to };
                }

                // Swapping reuses both dictionaries, and IDs missing from this packet are not
                // carried over, so their pins are dropped.
                (Current, Incoming) = (Incoming, Current);
                Incoming.Clear();

                // After the first packet, Duration follows the observed spacing; for example,
                // packets 0.5 s apart give 0.5, and a 10 s stall is capped at 2.5.
                if (!double.IsNegativeInfinity(LastRead))
                {
                    Duration = Mathf.Clamp(elapsed, 0.05f, 2.5f);
                }
                LastRead = now;
            }
        }

        /// <summary>
        /// Weak keys let entries vanish together with their ZRpc or ZNet, so closed connections
        /// need no unsubscribe.
        /// </summary>
        private static readonly ConditionalWeakTable<ZRpc, Viewer> Subscribers =
            new ConditionalWeakTable<ZRpc, Viewer>();
        private static readonly ConditionalWeakTable<ZNet, Session> Sessions =
            new ConditionalWeakTable<ZNet, Session>();
        /// <summary>
        /// These buffers are reused by every broadcast; Broadcast fills and sends them in one call
        /// and then clears Recipients.
        /// </summary>
        private static readonly ZPackage Positions = new ZPackage();
        private static readonly object[] PositionsArguments = { Positions };
        private static readonly List<ZRpc> Recipients = new List<ZRpc>();
        /// <summary>
        /// FillPositions sets this and MovePin reads it within the same UpdatePlayerPins call.
        /// </summary>
        private static bool renderCustom;

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        private static class AcceptSubscriptions
        {
            private static bool Prepare() => Enabled;

            private static void Prefix(ZNet __instance, ZNetPeer peer)
            {
                // The handler ignores subscriptions from peers that are not yet ready.
                if (!__instance.IsServer()) return;
                peer.m_rpc.Register<bool>(SubscribeRpc, (rpc, isPublic) =>
                {
                    if (peer.IsReady())
                    {
                        Subscribers.GetValue(rpc, _ => new Viewer()).Public = isPublic;
                    }
                });
            }
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.AddPeer))]
        private static class Subscribe
        {
            private static bool Prepare() => Enabled;

            private static void Postfix(ZNetPeer netPeer)
            {
                ZNet net = ZNet.instance;
                // Runs only on a client and only for the server's connection; dropping the old
                // Session keeps a previous server's samples from blending in.
                if (net.IsServer() || !netPeer.m_server) return;

                Sessions.Remove(net);
                netPeer.m_rpc.Register<ZPackage>(PositionsRpc, Receive);
                netPeer.m_rpc.Invoke(SubscribeRpc, net.IsReferencePositionPublic());
            }

            private static void Receive(ZRpc rpc, ZPackage packet)
            {
                ZNet net = ZNet.instance;
                // Packets arriving on anything other than the current server connection are
                // ignored.
                if (net == null || net.IsServer() || !ReferenceEquals(net.GetServerRPC(), rpc)) return;
                Sessions.GetValue(net, _ => new Session())
                    .Receive(packet, Time.realtimeSinceStartupAsDouble);
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.SetPublicReferencePosition))]
        private static class PublishPrivacyChange
        {
            private static bool Prepare() => Enabled;

            private static void Prefix(ZNet __instance, bool pub)
            {
                // As a prefix, this still sees the old value, so the server is told only when the
                // choice actually changes.
                if (!__instance.IsServer() && pub != __instance.IsReferencePositionPublic())
                {
                    __instance.GetServerRPC()?.Invoke(SubscribeRpc, pub);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "SendPeriodicData")]
        private static class Broadcast
        {
            private static bool Prepare() => Enabled;

            private static void Postfix(ZNet __instance)
            {
                if (!__instance.IsServer()) return;

                Session local = Sessions.GetValue(__instance, _ => new Session());
                double now = Time.realtimeSinceStartupAsDouble;
                if (now < local.NextSend) return;
                float interval = NetworkModule.MarkerInterval.Value;
                // Normally this advances by one interval to keep a steady cadence; if sending fell
                // over an interval behind, it restarts from now. For example, with 0.5 s, NextSend
                // 10.0 at now 10.02 becomes 10.5, but at now 12.0 it becomes 12.5.
                local.NextSend = local.NextSend > now - interval
                    ? local.NextSend + interval
                    : now + interval;

                // On a host, which is not a dedicated server, the host's own row is sent and its
                // Session fed, even with no subscribers.
                bool host = !__instance.IsDedicated();
                List<ZNetPeer> peers = __instance.GetPeers();
                foreach (ZNetPeer peer in peers)
                {
                    if (peer.IsReady() && Subscribers.TryGetValue(peer.m_rpc, out _))
                    {
                        Recipients.Add(peer.m_rpc);
                    }
                }
                if (!host && Recipients.Count == 0) return;

                Positions.Clear();
                ZDOMan zdoMan = ZDOMan.instance;
                ZDOID localId = __instance.LocalPlayerCharacterID;
                if (host && !localId.IsNone() && __instance.IsReferencePositionPublic())
                {
                    Positions.Write(localId);
                    ZDO zdo = zdoMan.GetZDO(localId);
                    // Without a ZDO, the reference position is used instead.
                    Positions.Write(zdo is not null
                        ? zdo.GetPosition()
                        : __instance.GetReferencePosition());
                }

                foreach (ZNetPeer peer in peers)
                {
                    if (!peer.IsReady() || !peer.m_publicRefPos || peer.m_characterID.IsNone())
                        continue;
                    // A subscribed peer's own privacy flag overrides m_publicRefPos, and its
                    // position comes from ZdoSending.PeerPosition.
                    bool subscribed = Subscribers.TryGetValue(peer.m_rpc, out Viewer viewer);
                    if (subscribed && !viewer.Public) continue;

                    Positions.Write(peer.m_characterID);
                    Positions.Write(subscribed
                        ? ZdoSending.PeerPosition(peer, zdoMan)
                        : peer.GetRefPos());
                }

                // Every subscriber gets the same rows, including its own; FillPositions keeps only
                // players the game lists as others.
                foreach (ZRpc recipient in Recipients)
                {
                    recipient.Invoke(PositionsRpc, PositionsArguments);
                }
                Recipients.Clear();

                if (host)
                {
                    // Rewinds the package so the host's Session reads it from the start.
                    Positions.SetPos(0);
                    local.Receive(Positions, now);
                }
            }
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePlayerPins))]
        private static class Render
        {
            private static bool Prepare() => Enabled;

            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> vanilla = new List<CodeInstruction>(instructions);
                // Edits a copy, and both replacements must succeed, because MovePin relies on
                // renderCustom being set by FillPositions; otherwise the untouched instructions
                // are returned.
                List<CodeInstruction> code = vanilla.ConvertAll(i => new CodeInstruction(i));

                MethodInfo gather = AccessTools.Method(typeof(ZNet), nameof(ZNet.GetOtherPublicPlayers));
                MethodInfo fill = AccessTools.Method(typeof(Render), nameof(FillPositions));
                if (ZdoSending.ReplaceCall(code, gather, fill, "public marker interpolation"))
                {
                    MethodInfo move = AccessTools.Method(typeof(Vector3), nameof(Vector3.MoveTowards));
                    MethodInfo custom = AccessTools.Method(typeof(Render), nameof(MovePin));
                    if (ZdoSending.ReplaceCall(code, move, custom, "marker teleport snapping"))
                    {
                        return code;
                    }
                }

                return vanilla;
            }

            private static void FillPositions(ZNet net, List<ZNet.PlayerInfo> list)
            {
                // Takes the place of net.GetOtherPublicPlayers(list), so the game's list is built
                // first and then adjusted.
                net.GetOtherPublicPlayers(list);
                renderCustom = false;
                if (!Sessions.TryGetValue(net, out Session session) ||
                    double.IsNegativeInfinity(session.LastRead))
                {
                    return;
                }

                float elapsed = (float)(Time.realtimeSinceStartupAsDouble - session.LastRead);
                // Samples older than 3 s or three intervals are not interpolated. For example,
                // Duration 0.5 and elapsed 0.2 give progress 0.4.
                renderCustom = elapsed <= Mathf.Max(3f, session.Duration * 3f);
                float progress = elapsed / session.Duration;
                // Compacts the list in place; players without a sample in the latest packet are
                // removed even when renderCustom is false.
                int kept = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    ZNet.PlayerInfo info = list[i];
                    if (!session.Current.TryGetValue(info.m_characterID, out Sample sample))
                        continue;
                    if (renderCustom) info.m_position = sample.At(progress);
                    list[kept++] = info;
                }
                list.RemoveRange(kept, list.Count - kept);
            }

            private static Vector3 MovePin(Vector3 position, Vector3 target, float distance)
            {
                // Interpolated pins jump straight to their target, since the smoothing already
                // happened in FillPositions.
                return renderCustom ? target : Vector3.MoveTowards(position, target, distance);
            }
        }
    }
}
