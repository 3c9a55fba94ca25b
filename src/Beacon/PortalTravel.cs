/*
 * Redirects the local player's step into a tagged, unlinked vanilla portal onto a named ship, with
 * the server as the only source of the destination. The Teleport prefix sends a probe with a fresh
 * token. The server checks the portal and how close the player stands, looks the tag up as a ship
 * name, and answers Found or NoShip, keeping a 45 s lease for that peer. On Found the client
 * re-checks the portal and starts the teleport. The UpdateTeleport prefix then follows the live
 * hull, refreshes every second, and holds the walk just before arrival until the server confirms
 * the deck. Probe and trip are single static slots matched by token, and a probe left unanswered
 * for 3 s falls back to the vanilla walk.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace JalneTix.Beacon;

/// <summary>Vanilla portals are personal exits over one shared boat. The walk is untouched; the landing
/// is the boat's confirmed live deck. Without the server module the vanilla walk applies.</summary>
internal static class PortalTravel
{
    /// <summary>
    /// These RPC names must match on server and client. Register binds all three in both roles, and
    /// each handler checks which side it runs on.
    /// </summary>
    private const string ProbeRpc = "GRShipBeacon.Probe";
    private const string RefreshRpc = "GRShipBeacon.Refresh";
    private const string ReplyRpc = "GRShipBeacon.Destination";
    /// <summary>
    /// Maximum distance between player and portal, compared squared: 8 m allows a sqrMagnitude of
    /// up to 64.
    /// </summary>
    private const float PortalRadius = 8f;
    /// <summary>
    /// Found answers a probe and NoShip makes the client replay the vanilla walk. Moving and
    /// Confirmed answer refreshes outside and during validation, and Gone fails the trip.
    /// </summary>
    private enum Reply { NoShip, Found, Moving, Confirmed, Gone }
    private delegate bool OreTravel(TeleportWorld portal, Func<bool> travel);

    /// <summary>
    /// Null unless BindOreRules succeeded. When set, Depart routes TeleportTo through it.
    /// </summary>
    private static OreTravel throughOrePortal;
    /// <summary>
    /// Server side. Holds one lease per peer id, replaced on each probe and removed on expiry or
    /// when the ship stops matching.
    /// </summary>
    private static readonly Dictionary<long, Lease> Leases = new Dictionary<long, Lease>();
    private static readonly List<long> ExpiredLeases = new List<long>();
    /// <summary>
    /// Incremented for each probe so every request carries a new token.
    /// </summary>
    private static int sequence;
    private static float nextLeaseSweep;
    /// <summary>
    /// True only while Replay calls Teleport, so the prefix lets the vanilla path run instead of
    /// probing again.
    /// </summary>
    private static bool replaying;
    /// <summary>
    /// Client side. Holds at most one pending probe; a newer probe replaces it, and the older reply
    /// then fails the token check.
    /// </summary>
    private static Probe probe;
    /// <summary>
    /// Client side. Holds at most one active redirected teleport, cleared by Land when the walk
    /// ends.
    /// </summary>
    private static Trip trip;

    /// <summary>Ore Rules is referenced only as text. When its own API is missing, the compatibility step simply does not apply.</summary>
    internal static bool BindOreRules()
    {
        var type = AccessTools.TypeByName("PassiveTree.Conveniences+PortalOre");
        var method = type == null ? null : AccessTools.DeclaredMethod(type, "Through", new[] { typeof(TeleportWorld), typeof(Func<bool>) });
        // The method must take a portal and a Func<bool> and return bool, matching OreTravel.
        // Otherwise no delegate is made and false is returned.
        if (method == null || method.ReturnType != typeof(bool))
        {
            return false;
        }
        throughOrePortal = (OreTravel)Delegate.CreateDelegate(typeof(OreTravel), method);
        return true;
    }

    /// <summary>
    /// Clears all client and server state before binding the handlers, so a new session starts with
    /// no pending probe, trip or lease.
    /// </summary>
    internal static void Register(ZRoutedRpc rpc)
    {
        probe = null;
        trip = null;
        Leases.Clear();
        ExpiredLeases.Clear();
        nextLeaseSweep = 0f;
        rpc.Register<int, ZDOID>(ProbeRpc, ReceiveProbe);
        rpc.Register<int, bool>(RefreshRpc, ReceiveRefresh);
        rpc.Register<int, int, ZDOID, string, Vector3, Quaternion>(ReplyRpc, ReceiveReply);
    }

    private static bool Eligible(ZDO portal)
    {
        // A portal already linked to another portal keeps its link. Only an unlinked portal with a
        // non-blank tag and a vanilla prefab qualifies.
        if (portal == null || !portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone())
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(portal.GetString(ZDOVars.s_tag)))
        {
            return false;
        }
        return IsVanillaPortal(portal);
    }

    /// <summary>Only the game's own portal prefab is redirected: a mark another mod put on an ordinary portal does not change its exit.</summary>
    internal static bool IsVanillaPortal(ZDO portal)
    {
        if (portal == null || !Game.instance)
        {
            return false;
        }
        // Compares the ZDO's prefab hash with the stable hash of each name in the game's portal
        // prefab list.
        var prefab = portal.GetPrefab();
        foreach (var candidate in Game.instance.m_portalPrefabs)
        {
            if (candidate.name.GetStableHashCode() == prefab)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Replays a probe the server left unanswered and sweeps expired leases.</summary>
    internal static void TickProbe()
    {
        var now = Time.unscaledTime;
        // After the 3 s deadline the slot is emptied before Replay, so a late reply carrying that
        // token finds no probe and starts no trip.
        if (probe != null && now > probe.Deadline)
        {
            Replay(TakeProbe());
        }
        if (Leases.Count == 0 || now < nextLeaseSweep)
        {
            return;
        }
        // Leases are swept at most every 5 s. Expired ids are collected first because the
        // dictionary cannot change while it is being enumerated.
        nextLeaseSweep = now + 5f;
        foreach (var lease in Leases)
        {
            if (now > lease.Value.Deadline)
            {
                ExpiredLeases.Add(lease.Key);
            }
        }
        foreach (var peer in ExpiredLeases)
        {
            Leases.Remove(peer);
        }
        ExpiredLeases.Clear();
    }

    private static void ReceiveProbe(long sender, int token, ZDOID id)
    {
        if (!ZNet.instance.IsServer())
        {
            return;
        }
        // Any earlier lease of this peer is dropped first, so a failed probe also ends that lease.
        Leases.Remove(sender);
        var portal = ZDOMan.instance.GetZDO(id);
        var character = BeaconModule.CharacterOf(sender);
        ZDO ship = null;
        // Distance is measured from the server's own record of the sender's character, not from
        // anything the client sent.
        if (character != null && Eligible(portal) && Near(character.GetPosition(), portal.GetPosition()))
        {
            // The trimmed tag is the name looked up. The untrimmed tag is what other portals are
            // compared against below.
            var tag = portal.GetString(ZDOVars.s_tag);
            var wanted = tag.Trim();
            ship = ShipNames.Find(wanted, true, ZDOID.None);
            // A duplicate exit tag has no server-owned signal that tells which one
            // the player left, so such a portal fails closed.
            if (ship != null)
            {
                // Another portal with exactly the same tag that is either unlinked or linked to
                // this portal makes the exit ambiguous, and the ship is cleared.
                foreach (var candidate in ZDOMan.instance.GetPortalList())
                {
                    if (!ReferenceEquals(candidate, portal) && candidate.GetString(ZDOVars.s_tag) == tag)
                    {
                        var connected = candidate.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                        if (connected.IsNone() || connected == id)
                        {
                            ship = null;
                            break;
                        }
                    }
                }
            }
        }
        if (ship != null)
        {
            // The lease keeps the ship's id and its current name, and later refreshes fail if that
            // name changes. The 45 s deadline is never extended by refreshes, and it outlasts the
            // client's 35 s trip limit.
            Leases[sender] = new Lease { Token = token, Ship = ship.m_uid, Name = ShipNames.Name(ship), Deadline = Time.unscaledTime + 45f };
        }
        SendReply(sender, token, ship == null ? Reply.NoShip : Reply.Found, ship);
    }

    private static void ReceiveRefresh(long sender, int token, bool arrival)
    {
        // Only the current token of the sender's lease is served. A refresh with any other token
        // gets no reply.
        if (!ZNet.instance.IsServer() || !Leases.TryGetValue(sender, out var lease) || lease.Token != token)
        {
            return;
        }
        var ship = ZDOMan.instance.GetZDO(lease.Ship);
        // Gone also removes the lease, so further refreshes with this token go unanswered.
        if (!ShipNames.HasMark(ship) || ShipNames.Name(ship) != lease.Name)
        {
            Leases.Remove(sender);
            SendReply(sender, token, Reply.Gone, null);
        }
        else
        {
            // arrival is the client's Validating flag: true asks for Confirmed, and false only
            // reports the ship's position.
            SendReply(sender, token, arrival ? Reply.Confirmed : Reply.Moving, ship);
        }
    }

    /// <summary>
    /// With a null ship, the id, position and rotation fall back to None, zero and identity.
    /// </summary>
    private static void SendReply(long peer, int token, Reply reply, ZDO ship) => ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc,
        token, (int)reply, ship != null ? ship.m_uid : ZDOID.None, ShipNames.Name(ship), ship?.GetPosition() ?? Vector3.zero, ship?.GetRotation() ?? Quaternion.identity);

    private static void ReceiveReply(long sender, int token, int result, ZDOID id, string name, Vector3 position, Quaternion rotation)
    {
        // Only replies routed from the server peer are accepted.
        if (!BeaconModule.FromServer(sender))
        {
            return;
        }
        var outcome = (Reply)result;
        // A stale portal answer can never choose a later trip's destination.
        if (probe != null && probe.Token == token)
        {
            // The slot is emptied before any check, so one answer is used at most once.
            var origin = TakeProbe();
            if (!StillAtPortal(origin))
            {
                return;
            }
            var portal = origin.Portal.GetComponent<ZNetView>().GetZDO();
            // Another mod can rename, move or re-point the exit while the answer
            // is in flight; the portal then keeps its vanilla behaviour.
            var current = outcome == Reply.Found && Eligible(portal)
                && string.Equals(portal.GetString(ZDOVars.s_tag).Trim(), name, StringComparison.OrdinalIgnoreCase);
            if (!current)
            {
                Replay(origin);
                return;
            }
            Depart(origin, id, name, position, rotation);
            return;
        }
        // A reply that does not match the probe is taken as a refresh answer for the active trip.
        // Once a failure is set, later replies are ignored.
        if (trip != null && trip.Token == token && trip.Failure == null)
        {
            if (outcome == Reply.Gone)
            {
                trip.Failure = ShipUnavailable();
                return;
            }
            // Each Moving or Confirmed reply updates the fallback position and rotation used while
            // the hull is not loaded locally.
            trip.Position = position;
            trip.Rotation = rotation;
            if (outcome == Reply.Confirmed)
            {
                // Clearing Validating stops further validation requests, and Land lands on the
                // deck in its next arrival window.
                trip.Confirmed = true;
                trip.Validating = false;
            }
        }
    }

    private static Probe TakeProbe()
    {
        var origin = probe;
        probe = null;
        return origin;
    }

    private static bool Near(Vector3 player, Vector3 portal) => (player - portal).sqrMagnitude <= PortalRadius * PortalRadius;

    // The original is consumed at prefix time; this also refuses a character that
    // escaped or died before the server answered.
    private static bool StillAtPortal(Probe origin) => origin.Player && origin.Player == Player.m_localPlayer
        && origin.Portal && !origin.Player.IsDead() && !origin.Player.IsTeleporting()
        && Near(origin.Player.transform.position, origin.Portal.transform.position);

    private static void Replay(Probe origin)
    {
        if (!StillAtPortal(origin))
        {
            return;
        }
        // replaying is true only for this call and is reset even if Teleport throws.
        replaying = true;
        try
        {
            origin.Portal.Teleport(origin.Player);
        }
        finally
        {
            replaying = false;
        }
    }

    private static void Depart(Probe origin, ZDOID id, string name, Vector3 position, Quaternion rotation)
    {
        var player = origin.Player;
        var portal = origin.Portal;
        var zone = ZoneSystem.instance;
        // The vanilla blocking checks are repeated here, in order: no portals, boss portals during
        // a boss event or with active bosses, and the items the portal allows.
        if (zone.GetGlobalKey(GlobalKeys.NoPortals))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_blocked");
            return;
        }
        if (zone.GetGlobalKey(GlobalKeys.NoBossPortals) && (RandEventSystem.instance.GetBossEvent() != null || (zone.GetGlobalKey(GlobalKeys.activeBosses, out var placed) && placed > 0f)))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss");
            return;
        }
        if (!player.IsTeleportable(portal.m_allowAllItems))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        // The target is 5 m above the reported hull. The trip stores the unraised position because
        // Land adds the 5 m again every frame.
        position = position + Vector3.up * 5f;
        var facing = Yaw(rotation);
        // When the other mod's hook is bound, it decides whether the TeleportTo callback runs.
        // Either way, the bool result decides whether the trip starts.
        var accepted = throughOrePortal == null ? player.TeleportTo(position, facing, true)
            : throughOrePortal(portal, () => player.TeleportTo(position, facing, true));
        if (!accepted)
        {
            return;
        }
        // The trip reuses the probe's token so refresh replies match it. It fails 35 s later, and
        // the first refresh goes out after 1 s.
        trip = new Trip
        {
            Player = player, Token = origin.Token, Ship = id, Name = name, Position = position - Vector3.up * 5f, Rotation = rotation,
            Deadline = Time.unscaledTime + 35f, NextCheck = Time.unscaledTime + 1f,
        };
    }

    /// <summary>
    /// Keeps only the heading: a hull rolled 10° and heading 90° gives a level rotation facing 90°.
    /// </summary>
    private static Quaternion Yaw(Quaternion rotation) => Quaternion.Euler(0f, rotation.eulerAngles.y, 0f);

    private static string ShipUnavailable() => BeaconModule.Text("Корабель більше недоступний: його знищено, перейменовано або знято мітку.",
        "Корабль больше недоступен: его уничтожили, переименовали или сняли метку.", "The ship is no longer available: it was destroyed, renamed, or lost its mark.");

    private static void Refresh(Trip active)
    {
        // Nothing is sent when no server peer is known; the next check a second later tries again.
        var server = BeaconModule.ServerPeer();
        if (server != 0)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(server, RefreshRpc, active.Token, active.Validating);
        }
    }

    /// <summary>
    /// Server-side record that lets refreshes check the same ship under the same name.
    /// </summary>
    private sealed class Lease
    {
        internal int Token;
        internal ZDOID Ship;
        internal string Name;
        internal float Deadline;
    }

    /// <summary>
    /// The portal step waiting for the server's first answer.
    /// </summary>
    private sealed class Probe
    {
        internal Player Player;
        internal TeleportWorld Portal;
        internal int Token;
        internal float Deadline;
    }

    /// <summary>
    /// Once Failure is set, the player is sent back to the start. Finishing tells Floor and Postfix
    /// that the walk may end this frame.
    /// </summary>
    private sealed class Trip
    {
        internal Player Player;
        internal int Token;
        internal ZDOID Ship;
        internal string Name;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal float Deadline, NextCheck;
        internal bool Validating, Confirmed;
        internal string Failure;
        internal bool Finishing;
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    private static class AtPortal
    {
        /// <summary>
        /// The patch is applied only when the module is enabled.
        /// </summary>
        private static bool Prepare() => BeaconModule.Enabled;

        /// <summary>
        /// Very low priority lets other prefixes run first. If one of them already skipped the
        /// original, __runOriginal is false and this prefix stays out.
        /// </summary>
        [HarmonyPriority(Priority.VeryLow)]
        private static bool Prefix(TeleportWorld __instance, Player player, bool __runOriginal, ZNetView ___m_nview)
        {
            // Remote players, replayed walks and ineligible portals all take the unchanged path.
            if (!__runOriginal || replaying || player != Player.m_localPlayer || !Eligible(___m_nview.GetZDO()))
            {
                return true;
            }
            // A walk already under way is left to finish.
            if (player.IsTeleporting())
            {
                return false;
            }
            // A repeat step into the same portal is swallowed while its probe is pending.
            if (probe != null && probe.Portal == __instance)
            {
                return false;
            }
            // Without the server module there is no authority; the vanilla exit keeps its walk.
            // Never guess the destination.
            var server = BeaconModule.ServerPeer();
            if (server == 0)
            {
                return true;
            }
            // The token is incremented before use, so the first token is 1.
            probe = new Probe { Player = player, Portal = __instance, Token = ++sequence, Deadline = Time.unscaledTime + 3f };
            ZRoutedRpc.instance.InvokeRoutedRPC(server, ProbeRpc, probe.Token, ___m_nview.GetZDO().m_uid);
            // The vanilla teleport is skipped; the reply later either departs or replays it.
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
    private static class Land
    {
        private static bool Prepare() => BeaconModule.Enabled;

        private static void Prefix(Player __instance, float dt, ref float ___m_teleportTimer,
            ref Vector3 ___m_teleportTargetPos, ref Quaternion ___m_teleportTargetRot, Vector3 ___m_teleportFromPos, Quaternion ___m_teleportFromRot)
        {
            var active = trip;
            if (active == null || active.Player != __instance)
            {
                return;
            }
            // A trip whose player is no longer teleporting is stale and is dropped.
            if (!__instance.IsTeleporting())
            {
                trip = null;
                return;
            }
            var now = Time.unscaledTime;
            // If 35 s pass after departure without a failure, the trip fails with the deck
            // message.
            if (active.Failure == null && now > active.Deadline)
            {
                active.Failure = BeaconModule.Text("Не вдалося знайти безпечне місце на палубі.", "Не удалось найти безопасное место на палубе.", "Could not find a safe place on the deck.");
            }
            if (active.Failure != null)
            {
                // A failed trip retargets the walk to where it started, and Finishing lets Floor
                // accept that height.
                ___m_teleportTargetPos = ___m_teleportFromPos;
                ___m_teleportTargetRot = ___m_teleportFromRot;
                active.Finishing = true;
                return;
            }
            active.Finishing = false;
            var instance = ZNetScene.instance.FindInstance(active.Ship);
            var zdo = instance ? instance.GetComponent<ZNetView>().GetZDO() : null;
            // The hull counts as live only if its local instance exists and still has the mark and
            // the same name. Otherwise the last position reported by the server is used.
            var live = ShipNames.HasMark(zdo) && ShipNames.Name(zdo) == active.Name;
            ___m_teleportTargetPos = (live ? instance.transform.position : active.Position) + Vector3.up * 5f;
            ___m_teleportTargetRot = Yaw(live ? instance.transform.rotation : active.Rotation);
            // soon is true when this frame would push the timer past 8 s: a timer of 7.99 with dt
            // 0.02 gives 8.01.
            var soon = ___m_teleportTimer + dt > 8f;
            Vector3 deck;
            // The deck search and the area check run only in the arrival window, and only on a
            // live hull.
            if (soon && live && Deck.TryFind(instance.GetComponent<Ship>(), out deck) && ZNetScene.instance.IsAreaReady(deck))
            {
                if (active.Confirmed)
                {
                    // Until it has been confirmed, the fixed destination is the deck,
                    // never the moving hull center below it.
                    ___m_teleportTargetPos = deck;
                    active.Finishing = true;
                    return;
                }
                if (!active.Validating)
                {
                    // Server authority is a fast two-way handshake; the 8 s local wait remains the hard floor.
                    active.Validating = true;
                    active.NextCheck = now + 1f;
                    Refresh(active);
                }
            }
            else
            {
                // A request that was waiting for the local mesh must not survive into the valid window.
                active.Confirmed = false;
            }
            // Outside validation, refreshes still go out every second, keeping the fallback
            // position current and detecting a lost ship.
            if (now >= active.NextCheck)
            {
                active.NextCheck = now + 1f;
                Refresh(active);
            }
            // Holds the walk just short of arrival until the deck is confirmed.
            if (soon)
            {
                // If the original then adds this frame's dt, the timer stops at 7.999, just under
                // 8. This repeats each frame until Confirmed or Failure returns early above.
                ___m_teleportTimer = 7.999f - dt;
            }
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Finds the first call to ZoneSystem.FindFloor, inserts ldarg.0 before it, and
            // replaces the call with Floor, so the player becomes Floor's extra last argument. It
            // throws if no such call exists.
            var original = AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.FindFloor));
            var replacement = AccessTools.DeclaredMethod(typeof(Land), nameof(Floor));
            return new CodeMatcher(instructions).MatchStartForward(new CodeMatch(instruction => instruction.Calls(original))).ThrowIfInvalid("Player.UpdateTeleport no longer checks FindFloor").InsertAndAdvance(new CodeInstruction(OpCodes.Ldarg_0)).SetInstruction(new CodeInstruction(OpCodes.Call, replacement)).InstructionEnumeration();
        }

        private static bool Floor(ZoneSystem zone, Vector3 position, out float height, Player player)
        {
            // The terrain sample is not an atomic observation of a moving deck. Once the
            // trip is finishing, the target height itself is accepted as the floor.
            if (trip?.Player == player && trip.Finishing)
            {
                height = position.y;
                return true;
            }
            // Every other player, and a trip that is not finishing, keeps the terrain lookup.
            return zone.FindFloor(position, out height);
        }

        /// <summary>
        /// Once the player has stopped teleporting, shows the failure message or counts a portal
        /// use, then clears the trip either way.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (trip?.Player != __instance || __instance.IsTeleporting())
            {
                return;
            }
            if (trip.Failure != null)
            {
                __instance.Message(MessageHud.MessageType.Center, trip.Failure);
            }
            else if (trip.Finishing)
            {
                // A portal use is counted only when the trip ended while finishing without a
                // failure.
                Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed);
            }
            trip = null;
        }
    }
}
