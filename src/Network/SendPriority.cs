/*
 * Changes the order in which the server sends object updates. Actors swaps the List.Sort call
 * inside ServerSortSendZDOS for Sort. That wrapper lowers each object's sort value by a per-prefab
 * bias: 90 for players, 60 for ships and 30 for other characters. It then runs the original
 * comparison. DeliveryOrder runs after each peer's sync list is built. It moves the receiver's
 * ship and the characters riding the same deck to the front, and every fourth pass it moves the
 * entry that has waited longest to the front.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JalneTix.Sync;
using HarmonyLib;
using UnityEngine;
using static JalneTix.Network.ZdoSending;

namespace JalneTix.Network;

static class SendPriority
{
    /// <summary>Static bias for actors, then a small fair sequence for replicated ships/riders.</summary>
    [HarmonyPatch(typeof(ZDOMan), "ServerSortSendZDOS")]
    private static class Actors
    {
        private static bool Prepare() { return NetworkModule.Active && NetworkModule.ActorPriority.Value; }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            // Sort takes the same list and comparison as arguments, so it can stand in for the
            // instance call.
            ReplaceCall(code, AccessTools.Method(typeof(List<ZDO>), nameof(List<ZDO>.Sort), new[] { typeof(Comparison<ZDO>) }),
                AccessTools.Method(typeof(Actors), nameof(Sort)), "server actor priority");
            return code;
        }

        private static readonly Dictionary<int, int> BiasByPrefab = new();
        private static ZNetScene? scene;
        private static void Sort(List<ZDO> objects, Comparison<ZDO> vanilla)
        {
            ZNetScene? currentScene = ZNetScene.instance;
            // Prefab lookups belong to one scene, so the cache is dropped whenever the scene
            // instance changes.
            if (scene != currentScene) { scene = currentScene; BiasByPrefab.Clear(); }
            if (currentScene != null && objects.Count > 1)
            {
                foreach (ZDO zdo in objects)
                {
                    int prefab = zdo.GetPrefab();
                    if (!BiasByPrefab.TryGetValue(prefab, out int bias))
                    {
                        GameObject? prototype = currentScene.GetPrefab(prefab);
                        // Higher wins. Unknown entries keep vanilla's effectively neutral bias.
                        if (prototype == null) continue;
                        bias = prototype.GetComponent<Player>() ? 90 :
                               ShipRegistry.IsShip(zdo) ? 60 :
                               prototype.GetComponent<Character>() ? 30 : 0;
                        BiasByPrefab.Add(prefab, bias);
                    }
                    // For example, a player's value drops by 90 and a ship's by 60, so the player
                    // moves 30 ahead relative to the ship.
                    zdo.m_tempSortValue -= bias;
                }
            }
            objects.Sort(vanilla);
        }
    }

    [HarmonyPatch(typeof(ZDOMan), "CreateSyncList")]
    private static class DeliveryOrder
    {
        private const int PassesPerOldest = 4;
        /// <summary>
        /// Keyed weakly, so a peer's backlog is released together with its peer object.
        /// </summary>
        private static readonly ConditionalWeakTable<ZDOMan.ZDOPeer, Backlog> Backlogs = new();
        private static readonly HashSet<ZDOID> RiderIds = new();
        private static readonly List<ZDO> Riders = new();
        private static readonly List<ZDOID> Expired = new();

        private sealed class Backlog
        {
            internal int Passes;
            internal int Round;
            internal long NextOrder;
            internal readonly Dictionary<ZDOID, Pending> Rows = new();
        }
        /// <summary>
        /// Order is a sequence number assigned when an entry appears or its sync time changes;
        /// Round marks the last pass that saw it.
        /// </summary>
        private struct Pending { internal long Order; internal int Round; internal float Synced; }

        private static bool Prepare()
        {
            return NetworkModule.Active && (NetworkModule.ActorPriority.Value || NetworkModule.ShipPriority.Value);
        }

        private static void Postfix(ZDOMan.ZDOPeer peer, List<ZDO> toSync)
        {
            ZNet net = ZNet.instance;
            if (!net.IsServer() || toSync.Count == 0) return;
            // Deck promotion applies only while the receiver is riding a ship.
            if (NetworkModule.ShipPriority.Value && ShipRegistry.TryGetDeck(peer.m_peer.m_uid, out ZDOID receiverDeck))
                PromoteDeck(net, peer.m_peer, receiverDeck, toSync);
            Backlog backlog = Backlogs.GetValue(peer, static _ => new Backlog());
            // The oldest entry is promoted only every PassesPerOldest calls per peer.
            if (++backlog.Passes != PassesPerOldest) return;
            backlog.Passes = 0;
            PromoteOldest(peer, toSync, backlog);
        }

        private static void PromoteDeck(ZNet net, ZNetPeer receiver, ZDOID deck, List<ZDO> list)
        {
            foreach (ZNetPeer other in net.GetPeers())
            {
                if (ReferenceEquals(other, receiver) || !other.IsReady() || other.m_characterID.IsNone()) continue;
                if (ShipRegistry.TryGetDeck(other.m_uid, out ZDOID otherDeck) && otherDeck == deck)
                    RiderIds.Add(other.m_characterID);
            }
            ZDOID localCharacter = net.LocalPlayerCharacterID;
            // The host's own character counts as a rider when the host's session stands on the
            // same deck.
            if (!localCharacter.IsNone() && ShipRegistry.TryGetDeck(ZDOMan.GetSessionID(), out ZDOID localDeck) &&
                localDeck == deck) RiderIds.Add(localCharacter);

            ZDO? shipZdo = null;
            int kept = 0;
            // Compacts in place, keeping the relative order of the entries that stay.
            for (int read = 0; read < list.Count; read++)
            {
                ZDO zdo = list[read];
                if (zdo.m_uid == deck && ShipRegistry.IsShip(zdo)) shipZdo = zdo;
                else if (RiderIds.Remove(zdo.m_uid)) Riders.Add(zdo);
                else { if (kept != read) list[kept] = zdo; kept++; }
            }
            list.RemoveRange(kept, list.Count - kept);
            list.InsertRange(0, Riders);
            // Final order is the ship, then the riders in their original order, then everything
            // else.
            if (shipZdo is not null) list.Insert(0, shipZdo);
            // These buffers are static and shared between calls, so they must end empty.
            RiderIds.Clear(); Riders.Clear();
        }

        private static void PromoteOldest(ZDOMan.ZDOPeer peer, List<ZDO> list, Backlog backlog)
        {
            int round = ++backlog.Round;
            long oldest = long.MaxValue;
            int oldestAt = 0;
            for (int i = 0; i < list.Count; i++)
            {
                ZDOID id = list[i].m_uid;
                // Entries never synced to this peer get negative infinity as their sync time.
                float synced = peer.m_zdos.TryGetValue(id, out ZDOMan.ZDOPeer.PeerZDOInfo info) ? info.m_syncTime : float.NegativeInfinity;
                // An unchanged sync time keeps the old, smaller Order; for example A keeps 3 while
                // a resynced B receives 10, so A counts as older.
                if (!backlog.Rows.TryGetValue(id, out Pending row) || row.Synced != synced)
                { row.Order = backlog.NextOrder++; row.Synced = synced; }
                row.Round = round; backlog.Rows[id] = row;
                if (row.Order < oldest) { oldest = row.Order; oldestAt = i; }
            }

            foreach (KeyValuePair<ZDOID, Pending> row in backlog.Rows)
                if (row.Value.Round != round) Expired.Add(row.Key);
            foreach (ZDOID removed in Expired) backlog.Rows.Remove(removed);
            Expired.Clear();

            // Runs after deck promotion, so the oldest entry can push the ship from index 0 to
            // index 1.
            if (oldestAt > 0)
            {
                ZDO oldestZdo = list[oldestAt];
                list.RemoveAt(oldestAt);
                list.Insert(0, oldestZdo);
            }
        }
    }
}
