/*
 * Decides on the server who owns each ship's ZDO and keeps peers from overriding that choice.
 * Update is throttled to one decision pass per period. Each pass reads every owned player
 * character into Riders, which records the ship it is attached to. It then runs Choose for every
 * tracked ship and moves ownership where needed. Accept, spliced into the ZDO receiver by
 * ReceiveFence, filters incoming claims against the same choice. ReleaseScope and
 * LetShipsKeepTheirLease stop ships from changing owner during releases and queue those ships for
 * the next pass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace JalneTix.Sync
{
    /// <summary>
    /// Server-side ownership of ship ZDOs. The server moves a ship to its helm
    /// user or a passenger, falling back to the nearest peer in range or itself.
    /// A client may only claim a ship for itself while it is near it.
    /// </summary>
    static class Authority
    {
        /// <summary>
        /// Decision passes run at most every 0.2 seconds of unscaled time.
        /// </summary>
        const float DecisionPeriod = .2f;
        /// <summary>
        /// A rider whose attachment lapses keeps its deck for 0.65 seconds after it was last seen
        /// on board, which is about three decision passes.
        /// </summary>
        const float OnboardGrace = 0.65f;
        /// <summary>
        /// NearDeck tests a horizontal radius of 70 and a vertical band of 24. For example, a delta
        /// of (60, 20, 30) passes: 20 ≤ 24 and 3600 + 900 = 4500 ≤ 4900.
        /// </summary>
        const float MaxDeckLinkDistance = 70f;
        const float MaxDeckLinkHeight = 24f;
        /// <summary>
        /// These are the ships Reconcile examines each pass. Removals are buffered in ForgetShips
        /// because the set cannot change while it is being enumerated.
        /// </summary>
        static readonly HashSet<ZDOID> Ships = new HashSet<ZDOID>();
        static readonly List<ZDOID> ForgetShips = new List<ZDOID>();
        /// <summary>
        /// Riders are keyed by peer session uid. Stale entries are removed in two steps through
        /// ForgetRiders.
        /// </summary>
        static readonly Dictionary<long, Rider> Riders = new Dictionary<long, Rider>();
        static readonly List<long> ForgetRiders = new List<long>();
        sealed class Rider
        {
            public ZDOID Character, Deck;
            public long PlayerId;
            public Vector3 Position;
            public float LastOnboard;
            /// <summary>
            /// Holds the decision counter of the last pass that read this rider. Entries without
            /// the current value are dropped at the end of ReadRiders.
            /// </summary>
            public int Seen;
        }

        static float nextDecision;
        static int decision;
        /// <summary>
        /// Set only while ReleaseNearbyZDOS runs, so that the SetOwner prefix can tell a release
        /// from an ordinary ownership change.
        /// </summary>
        [System.ThreadStatic] static bool inRelease;
        /// <summary>
        /// Starts false in every Transpiler run and becomes true only after Accept has been
        /// inserted.
        /// </summary>
        internal static bool ReceiverReady;

        internal static void Reset()
        {
            Ships.Clear();
            ForgetShips.Clear();
            Riders.Clear();
            ForgetRiders.Clear();
            // A zero deadline makes the next ZDOMan.Update run a decision pass at once.
            nextDecision = 0f;
            decision = 0;
        }

        internal static void Watch(ZDO zdo)
        {
            if (SyncModule.ServerLeaseEnabled) Ships.Add(zdo.m_uid);
        }

        /// <summary>
        /// True when lease mode is on and this instance owns the ZDO.
        /// </summary>
        internal static bool IsParked(ZDO zdo) => SyncModule.ServerLeaseEnabled && zdo.IsOwner();

        /// <summary>
        /// The ship a peer's character is attached to, while the character is
        /// still near its deck. Only known on the server.
        /// </summary>
        internal static bool TryGetDeck(long peerUid, out ZDOID ship)
        {
            if (ZNet.instance && ZNet.instance.IsServer() &&
                Riders.TryGetValue(peerUid, out Rider rider) && !rider.Deck.IsNone())
            {
                ZDO zdo = ZDOMan.instance.GetZDO(rider.Deck);
                // The deck can outlive the attachment by the grace period, so the latest position
                // is checked against it again here.
                if (zdo != null && NearDeck(zdo, rider.Position))
                {
                    ship = rider.Deck;
                    return true;
                }
            }

            ship = ZDOID.None;
            return false;
        }

        /// <summary>The peer's character position when the peer owns its
        /// character, otherwise its reference position.</summary>
        static Vector3 PeerPosition(ZDOMan man, ZNetPeer peer)
        {
            ZDO character = man.GetZDO(peer.m_characterID);
            // The character position is used only when the peer owns its character. Otherwise it
            // falls back to the reference position.
            return character != null && character.GetOwner() == peer.m_uid ?
                character.GetPosition() : peer.GetRefPos();
        }

        static bool NearDeck(ZDO zdo, Vector3 character)
        {
            Vector3 delta = zdo.GetPosition() - character;
            return Mathf.Abs(delta.y) <= MaxDeckLinkHeight &&
                delta.x * delta.x + delta.z * delta.z <= MaxDeckLinkDistance * MaxDeckLinkDistance;
        }

        static void ReadRiders(ZDOMan man, float now, bool manageShips)
        {
            // Incremented first, so every rider read in this pass carries a Seen value no earlier
            // pass had.
            decision++;
            ZNet net = ZNet.instance;
            // A dedicated server has no local character.
            if (!net.LocalPlayerCharacterID.IsNone())
                ReadRider(man, ZDOMan.GetSessionID(), net.LocalPlayerCharacterID, now, manageShips);
            // Peers that are not ready or not connected are never stamped, so their riders are
            // forgotten in this pass.
            foreach (ZNetPeer peer in net.GetPeers())
                if (peer.IsReady() && peer.m_socket.IsConnected())
                    ReadRider(man, peer.m_uid, peer.m_characterID, now, manageShips);
            // Any rider not stamped in this pass is forgotten, including one whose character was
            // missing or owned by someone else.
            foreach (KeyValuePair<long, Rider> pair in Riders)
                if (pair.Value.Seen != decision) ForgetRiders.Add(pair.Key);
            foreach (long uid in ForgetRiders) Riders.Remove(uid);
            ForgetRiders.Clear();
        }

        static void ReadRider(ZDOMan man, long uid, ZDOID characterId, float now, bool manageShips)
        {
            ZDO character = man.GetZDO(characterId);
            // An unowned or missing character leaves the rider unstamped, so it is removed this
            // pass.
            if (character == null || character.GetOwner() != uid) return;
            if (!Riders.TryGetValue(uid, out Rider rider)) Riders.Add(uid, rider = new Rider());
            rider.Seen = decision;
            // A different character ID, for example after a respawn, drops the old deck link.
            if (rider.Character != characterId) rider.Deck = ZDOID.None;
            rider.Character = characterId;
            rider.Position = character.GetPosition();
            rider.PlayerId = character.GetLong(ZDOVars.s_playerID, 0L);
            ZDOID link = character.GetConnectionZDOID(ZDOExtraData.ConnectionType.Attached);
            ZDO deck = man.GetZDO(link);
            // A ship attachment within range refreshes LastOnboard. Otherwise the deck is kept
            // until OnboardGrace has passed since the last refresh.
            if (ShipRegistry.IsShip(deck) && NearDeck(deck, rider.Position))
            {
                rider.Deck = link;
                rider.LastOnboard = now;
                // Boarding a ship queues it for Reconcile even if nothing else had queued it.
                if (manageShips) Ships.Add(link);
            }
            else if (now - rider.LastOnboard > OnboardGrace)
                rider.Deck = ZDOID.None;
        }

        /// <summary>The helm user first, then a passenger (preferring the
        /// current owner), then a peer in active range (again preferring the
        /// current owner, else the nearest), and otherwise the server.</summary>
        static (long owner, string reason) Choose(ZDO ship, long server)
        {
            // Remembered so the current owner can win each tier and ownership does not bounce
            // between players.
            long currentOwner = ship.GetOwner();
            // The helm value is compared with each rider's player ID, not with its session uid.
            long helm = ship.GetLong(ZDOVars.s_user, 0L);
            long player = 0, peer = 0;
            float nearest = float.PositiveInfinity;
            bool ownerAboard = false, ownerNearby = false;
            Vector3 deck = ship.GetPosition();
            foreach (KeyValuePair<long, Rider> pair in Riders)
            {
                long uid = pair.Key;
                Rider rider = pair.Value;
                // The deck is checked for range again because it survives the grace period. A
                // rider on deck also counts in the active-area test below.
                if (rider.Deck == ship.m_uid && NearDeck(ship, rider.Position))
                {
                    if (helm != 0L && helm == rider.PlayerId) return (uid, "helm");
                    if (uid == currentOwner) ownerAboard = true;
                    // Among passengers, the lowest uid wins. For example, if uids 7 and 3 are
                    // aboard and owner 9 is not, the result is 3.
                    if (player == 0L || uid < player) player = uid;
                }
                if (ZNetScene.InActiveArea(deck, rider.Position))
                {
                    if (uid == currentOwner) ownerNearby = true;
                    // Squared distance is enough for comparison. Equal ranges go to the smaller
                    // uid.
                    float range = (deck - rider.Position).sqrMagnitude;
                    if (range < nearest || (range == nearest && uid < peer))
                    {
                        nearest = range;
                        peer = uid;
                    }
                }
            }
            if (ownerAboard) return (currentOwner, "same passenger");
            if (player != 0L) return (player, "passenger");
            if (ownerNearby) return (currentOwner, "same nearby peer");
            // If no rider is in the active area, the server keeps the ship.
            if (peer == 0L) return (server, "parked");
            return (peer, "nearby peer");
        }

        static void ClearVelocity(ZDO ship, int key)
        {
            // The value is written only when it is nonzero, so an already still ship gets no new
            // write.
            if (!ship.GetVec3(key, Vector3.zero).Equals(Vector3.zero))
                ship.Set(key, Vector3.zero);
        }

        /// <summary>
        /// Filters received ship data on the server. The current owner's
        /// updates pass unless outdated or giving the ship away against the
        /// server's choice; another peer may only claim the ship for itself
        /// while it is near it. Returns false to skip the received data.
        /// </summary>
        static bool Accept(ZDO ship, ZDOMan.ZDOPeer peer, ushort revision,
            uint dataRevision, long proposedOwner)
        {
            // Everything passes when the ZDO is unknown or the lease setting is off.
            if (ship == null || !SyncModule.Lease.Value) return true;
            if (peer.m_peer.m_server)
            {
                // An ownership change from the server with older data: lower
                // the local data revision so the change still applies.
                if (revision > ship.OwnerRevision && dataRevision != 0u &&
                    dataRevision <= ship.DataRevision &&
                    proposedOwner != ship.GetOwner() &&
                    ShipRegistry.IsShip(ship) &&
                    Jotunn.Utils.ModCompatibility.IsModuleOnServer(Plugin.Guid))
                    ship.DataRevision = dataRevision - 1u;
                return true;
            }
            // Non-ship ZDOs, or data arriving while server leasing is off, pass unchanged.
            if (!SyncModule.ServerLeaseEnabled || !ShipRegistry.IsShip(ship))
                return true;
            long sender = peer.m_peer.m_uid, owner = ship.GetOwner();
            ushort current = ship.OwnerRevision;
            if (sender == owner)
            {
                // The owner's own updates keep the ship tracked so Reconcile reviews it.
                Ships.Add(ship.m_uid);
                if (revision < current) return false;
                // If the owner hands the ship away while the server would still pick that owner,
                // the data is refused and the server's copy is sent back.
                if (proposedOwner != sender && Choose(ship, ZDOMan.GetSessionID()).owner == sender)
                {
                    ReassertOwner(ship, peer, revision);
                    return false;
                }
                return true;
            }
            // Another peer may only claim the ship for itself while near it.
            if (proposedOwner != sender || revision < current ||
                !ZNetScene.InActiveArea(ship.GetPosition(), PeerPosition(ZDOMan.instance, peer.m_peer)))
                return false;
            // A claim at a newer revision is accepted and re-examined on the next pass. A claim at
            // the same revision is refused and overridden.
            if (revision > current)
            {
                Ships.Add(ship.m_uid);
                return true;
            }
            ReassertOwner(ship, peer, revision);
            return false;
        }

        /// <summary>Moves the owner revision past the refused one, dirties the
        /// sector, and sends the server's copy back to the peer.</summary>
        static void ReassertOwner(ZDO ship, ZDOMan.ZDOPeer peer, ushort proposedRevision)
        {
            // A refused revision of 41 becomes 42, so the peer treats the server's copy as newer.
            ship.OwnerRevision = (ushort)(proposedRevision + 1);
            ZDOMan.instance.SetDirtySector(ship);
            peer.ForceSendZDO(ship.m_uid);
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Update))]
        static class Reconcile
        {
            static void Prefix(ZDOMan __instance)
            {
                // Only the server decides.
                if (!ZNet.instance || !ZNet.instance.IsServer()) return;
                float now = Time.unscaledTime;
                if (now < nextDecision) return;
                nextDecision = now + DecisionPeriod;
                bool manage = SyncModule.ServerLeaseEnabled;
                ReadRiders(__instance, now, manage);
                // Riders are still read so TryGetDeck works, but no ship is managed.
                if (!manage)
                {
                    Ships.Clear();
                    return;
                }
                long server = ZDOMan.GetSessionID();
                foreach (ZDOID uid in Ships)
                {
                    ZDO ship = __instance.GetZDO(uid);
                    if (ship == null) { ForgetShips.Add(uid); continue; }
                    (long target, string reason) = Choose(ship, server);
                    long previous = ship.GetOwner();
                    if (previous != target)
                    {
                        ship.SetOwner(target);
                        // The new owner is sent the ZDO right away instead of waiting for the
                        // normal sync.
                        if (target != server) __instance.ForceSendZDO(target, uid);
                        // Tell the previous owner as well.
                        if (previous != 0L && previous != server)
                            __instance.ForceSendZDO(previous, uid);
                        if (SyncModule.TraceLeases.Value)
                            Plugin.Log.LogInfo($"Ship {uid}: {previous} -> {target} ({reason}) at r{ship.OwnerRevision}.");
                    }
                    // A parked ship is reset and untracked. It returns when a rider boards, its
                    // owner sends data, or a release queues it.
                    if (target == server)
                    {
                        // A parked ship has no helm user and no motion.
                        if (ship.GetLong(ZDOVars.s_user, 0L) != 0L) ship.Set(ZDOVars.s_user, 0L);
                        if (ship.GetInt(ZDOVars.s_forward, 0) != 0) ship.Set(ZDOVars.s_forward, 0);
                        if (ship.GetFloat(ZDOVars.s_rudder, 0f) != 0f) ship.Set(ZDOVars.s_rudder, 0f);
                        ClearVelocity(ship, ZDOVars.s_velHash);
                        ClearVelocity(ship, ZDOVars.s_bodyVelHash);
                        ClearVelocity(ship, ZDOVars.s_bodyAVelHash);
                        ForgetShips.Add(uid);
                    }
                }
                foreach (ZDOID uid in ForgetShips) Ships.Remove(uid);
                ForgetShips.Clear();
            }
        }

        /// <summary>While ZDOs near a peer are released, ships keep their owner
        /// and are tracked so Reconcile decides who gets them.</summary>
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
        static class ReleaseScope
        {
            /// <summary>
            /// Runs before other prefixes. The previous value is saved so nested calls restore it
            /// correctly.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Prefix(out bool __state)
            {
                __state = inRelease;
                inRelease = SyncModule.ServerLeaseEnabled;
            }

            static void Postfix(long uid, List<ZDO> ___m_tempNearObjects)
            {
                if (!inRelease) return;
                // When releasing for the server's own session, ships it already owns need no
                // review.
                bool excludeOwned = uid == ZDOMan.GetSessionID();
                foreach (ZDO zdo in ___m_tempNearObjects)
                    if (zdo.Persistent && (!excludeOwned || !zdo.IsOwner()) && ShipRegistry.IsShip(zdo))
                        Ships.Add(zdo.m_uid);
            }

            /// <summary>
            /// Runs even if the release throws, so the flag cannot stay set.
            /// </summary>
            static void Finalizer(bool __state)
            {
                inRelease = __state;
            }
        }

        /// <summary>Skips SetOwner on ships during ReleaseNearbyZDOS.</summary>
        [HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwner))]
        static class LetShipsKeepTheirLease
        {
            /// <summary>
            /// Returning false skips SetOwner for ships only while a release is in progress.
            /// </summary>
            static bool Prefix(ZDO __instance) => !inRelease || !ShipRegistry.IsShip(__instance);
        }

        /// <summary>
        /// Inserts a call to Accept after the receiver looks up the ZDO, jumping
        /// to the next entry when it refuses. If the method's shape is not
        /// recognized, it is left unchanged and ReceiverReady stays false.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData))]
        static class ReceiveFence
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                ReceiverReady = false;
                List<CodeInstruction> code = new List<CodeInstruction>(instructions);
                // Each ZDOID read has to be last, and each header read first, because the ordering
                // checks below require FindPeer, ReadZDOID, ReadUShort, ReadUInt, ReadLong, GetZDO
                // in that order.
                int uid = LastCall(code, typeof(ZPackage), nameof(ZPackage.ReadZDOID));
                int flags = FirstCall(code, typeof(ZPackage), nameof(ZPackage.ReadUShort));
                int revision = FirstCall(code, typeof(ZPackage), nameof(ZPackage.ReadUInt));
                int proposed = FirstCall(code, typeof(ZPackage), nameof(ZPackage.ReadLong));
                MethodInfo findPeer = AccessTools.Method(typeof(ZDOMan), "FindPeer",
                    new[] { typeof(ZRpc) });
                int peer = code.FindIndex(instruction => instruction.Calls(findPeer));
                int zdo = LastCall(code, typeof(ZDOMan), nameof(ZDOMan.GetZDO));
                // A missing call gives -1, which breaks the ordering, so unexpected code leaves
                // the method untouched.
                if (peer < 0 || uid <= peer || flags <= uid || revision <= flags ||
                    proposed <= revision || zdo <= proposed || zdo + 2 >= code.Count ||
                    code[uid - 1].opcode != OpCodes.Ldarg_2 ||
                    code[uid - 1].labels.Count == 0 ||
                    !code[peer + 1].IsStloc(null) || !code[flags + 1].IsStloc(null) ||
                    !code[revision + 1].IsStloc(null) || !code[proposed + 1].IsStloc(null) ||
                    !code[zdo + 1].IsStloc(null))
                {
                    Plugin.Log.LogWarning("Unrecognized ZDO receiver; dedicated ship ownership is disabled. Local smoothing is unaffected.");
                    return code;
                }
                // The call goes right after the ZDO result is stored. The first ushort read is
                // passed as Accept's revision, the uint as the data revision and the long as the
                // proposed owner.
                code.InsertRange(zdo + 2, new[]
                {
                    Load(code[zdo + 1]), Load(code[peer + 1]), Load(code[flags + 1]),
                    Load(code[revision + 1]), Load(code[proposed + 1]),
                    new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Authority), nameof(Accept))),
                    new CodeInstruction(OpCodes.Brfalse, code[uid - 1].labels[0])
                });
                ReceiverReady = true;
                return code;
            }

            /// <summary>
            /// Returns -1 when the method never calls the target.
            /// </summary>
            static int FirstCall(List<CodeInstruction> code, Type type, string name)
            {
                MethodInfo method = AccessTools.Method(type, name);
                return code.FindIndex(instruction => instruction.Calls(method));
            }

            static int LastCall(List<CodeInstruction> code, Type type, string name)
            {
                MethodInfo method = AccessTools.Method(type, name);
                return code.FindLastIndex(instruction => instruction.Calls(method));
            }

            /// <summary>
            /// Builds the load that matches a store instruction. The short forms map directly, and
            /// any other store reuses its operand with the long-form load.
            /// </summary>
            static CodeInstruction Load(CodeInstruction store)
            {
                if (store.opcode == OpCodes.Stloc_0) return new CodeInstruction(OpCodes.Ldloc_0);
                if (store.opcode == OpCodes.Stloc_1) return new CodeInstruction(OpCodes.Ldloc_1);
                if (store.opcode == OpCodes.Stloc_2) return new CodeInstruction(OpCodes.Ldloc_2);
                if (store.opcode == OpCodes.Stloc_3) return new CodeInstruction(OpCodes.Ldloc_3);
                return new CodeInstruction(OpCodes.Ldloc, store.operand);
            }
        }
    }
}
