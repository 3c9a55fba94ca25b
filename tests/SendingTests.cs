/*
 * Jobs 14, 15, 19 and 20: how the server paces, fills and orders ZDO sends, the send
 * diagnostics, and the report of other Harmony owners on the same targets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using HarmonyLib;
using JalneTix.Network;
using UnityEngine;
using Xunit;

public class SendingTests : WorldTest
{
    private readonly World world;

    public SendingTests(World world) { this.world = world; }

    /// <summary>
    /// Static because the Harmony patch method is static. It records the frame and peer uid of each
    /// SendZDOs call.
    /// </summary>
    private static readonly List<(int Frame, long Peer)> Passes = new List<(int, long)>();

    /// <summary>
    /// A void prefix, so SendZDOs still runs after each count.
    /// </summary>
    private static void CountPass(ZDOMan.ZDOPeer peer) => Passes.Add((Time.frameCount, peer.m_peer.m_uid));

    private static ZNetPeer Peer(long uid, Vector3 refPos)
    {
        ZNetPeer peer = PeerSocket.Join(uid);
        // The RefPos call sets where the peer's interest is centred.
        PeerSocket.Call(peer, "RefPos", refPos, true);
        return peer;
    }

    private static ZDO Zdo(string prefab, Vector3 at, long owner = 0L)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());
        // An owner of 0 leaves the ZDO with its default owner.
        if (owner != 0L) zdo.SetOwner(owner);
        return zdo;
    }

    [Fact]
    public void SchedulerPacesPassesRoundRobin()
    {
        var counter = new Harmony("test.counter");
        // The finally block unpatches this so that later tests are not counted.
        counter.Patch(AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.SendZDOs)), new HarmonyMethod(typeof(SendingTests), nameof(CountPass)));
        try
        {
            using (World.Load(server: true))
            {
                long[] peers = { 11L, 12L, 13L, 14L };
                foreach (long uid in peers) Peer(uid, new Vector3(0f, 30f, 600f));
                Passes.Clear();
                Host.Run(5);

                // 4 peers at 1.5 passes a second each per 0.05 s lap: 2.4 passes a frame, the rest carried.
                List<int> perFrame = Passes.GroupBy(pass => pass.Frame).Select(frame => frame.Count()).ToList();
                // Carrying 2.4 per frame goes 2.4 → 2 (carry 0.4), 2.8 → 2 (0.8), 3.2 → 3 (0.2),
                // 2.6 → 2 (0.6), 3.0 → 3, giving 12 over five frames.
                Assert.Equal(new[] { 2, 2, 3, 2 }, perFrame.Take(4));
                Assert.InRange(perFrame.Sum(), 11, 12);
                // Passes cycle 11, 12, 13, 14, 11, and so on, with the order carried across
                // frames.
                Assert.Equal(Enumerable.Range(0, Passes.Count).Select(i => peers[i % 4]), Passes.Select(pass => pass.Peer));
                // No peer gets two passes in the same frame.
                Assert.All(Passes.GroupBy(pass => pass.Frame), frame => Assert.Equal(frame.Count(), frame.Select(pass => pass.Peer).Distinct().Count()));

                NetworkModule.MaxPeers.Value = 1;
                Passes.Clear();
                Host.Run(3);
                // With MaxPeers at 1, each frame runs exactly one pass.
                Assert.Equal(3, Passes.Count);
            }
        }
        finally
        {
            NetworkModule.MaxPeers.Value = 0;
            counter.UnpatchAll("test.counter");
        }
    }

    [Fact]
    public void BudgetIncludesTheBacklogAndInterestFollowsTheCharacter()
    {
        // The 15000 queued bytes count against this peer's budget. The 100 notes give far more
        // data than the budget can hold.
        ZNetPeer backlog = Peer(21L, new Vector3(600f, 30f, 600f));
        ((PeerSocket)backlog.m_socket).Queued = 15000;
        for (int i = 0; i < 100; i++) Zdo("Serpent", new Vector3(600f + i % 10, 30f, 600f + i / 10)).Set("note", new string('x', 100));

        ZNetPeer roamer = Peer(22L, new Vector3(0f, 30f, -600f));
        // The roamer's reference position is at (0, 30, -600), but the character it owns stands at
        // (-600, 30, 0).
        ZDO character = Zdo("Player", new Vector3(-600f, 30f, 0f), 22L);
        PeerSocket.Call(roamer, "CharacterID", character.m_uid);
        ZDO nearCharacter = Zdo("Serpent", new Vector3(-603f, 30f, 0f));
        ZDO nearRefPos = Zdo("Serpent", new Vector3(3f, 30f, -600f));
        Host.Run(10);

        // 20480 bytes less the 15000 queued leave room for one package of about 5480 bytes.
        Assert.InRange(World.Received(backlog)[0].Size, 5480, 5480 + 200);
        List<ZDOID> seen = World.Received(roamer).SelectMany(package => package.Ids).ToList();
        Assert.Contains(nearCharacter.m_uid, seen);
        // While the peer owns its character, interest follows the character, so the ZDO near the
        // reference position is not sent.
        Assert.DoesNotContain(nearRefPos.m_uid, seen);

        // A character the peer does not own leaves the interest at its reference position.
        character.SetOwner(ZDOMan.GetSessionID());
        Host.Run(10);
        Assert.Contains(nearRefPos.m_uid, World.Received(roamer).SelectMany(package => package.Ids));
    }

    [Fact]
    public void PlayersShipsAndCreaturesGoFirst()
    {
        ZNetPeer peer = Peer(31L, new Vector3(0f, 30f, 900f));
        ZDO creature = Zdo("Serpent", new Vector3(0f, 30f, 905f));
        ZDO ship = Zdo("Karve", new Vector3(5f, 30f, 900f));
        ZDO player = Zdo("Player", new Vector3(-5f, 30f, 900f));
        ZDO rock = Zdo("Rock", new Vector3(0f, 30f, 901f));
        Host.Run(3);
        // The rock is nearest at 1 m, yet order goes by kind: player, ship, creature, then rock.
        Assert.Equal(new[] { player.m_uid, ship.m_uid, creature.m_uid, rock.m_uid }, World.Received(peer)[0].Ids);
    }

    [Fact]
    public void RidersGetTheirShipAndFellowRidersFirst()
    {
        var deck = new Vector3(-900f, 30f, 0f);
        ZDO ship = Zdo("Karve", deck);
        ZNetPeer rider = Peer(41L, deck), fellow = Peer(42L, deck);
        var riders = new List<ZDO>();
        foreach (ZNetPeer peer in new[] { rider, fellow })
        {
            ZDO character = Zdo("Player", deck + Vector3.up, peer.m_uid);
            // Both characters are attached to the ship, which marks them as riders.
            character.SetConnection(ZDOExtraData.ConnectionType.Attached, ship.m_uid);
            PeerSocket.Call(peer, "CharacterID", character.m_uid);
            riders.Add(character);
        }
        ZDO bystander = Zdo("Player", deck + Vector3.right * 0.5f);
        Host.Run(15);

        foreach (ZDO zdo in new[] { bystander, riders[1], ship }) zdo.Set("tick", 1);
        Host.Run(5);
        // Only the three touched ZDOs are resent, and the ship and the fellow rider come ahead of
        // a bystander only 0.5 m away.
        Assert.Equal(new[] { ship.m_uid, riders[1].m_uid, bystander.m_uid }, World.Received(rider).Last().Ids);
    }

    [Fact]
    public void EveryFourthPassTheLongestWaitingGoesFirst()
    {
        ZNetPeer peer = Peer(51L, new Vector3(900f, 30f, 0f));
        ((PeerSocket)peer.m_socket).Queued = 20480 - 200;
        ZDO[] busy = Enumerable.Range(0, 3).Select(i => Zdo("Serpent", new Vector3(900f + i, 30f, 0f))).ToArray();
        ZDO waiting = Zdo("Rock", new Vector3(915f, 30f, 0f));
        for (int frame = 0; frame < 40 && !World.Received(peer).Any(package => package.Ids.Contains(waiting.m_uid)); frame++)
        {
            // The serpents change every frame, so only the longest-waiting rule brings the rock
            // forward; the loop gives up after 40 frames.
            foreach (ZDO zdo in busy) zdo.Set("tick", frame);
            Host.Run(1);
        }
        Assert.Contains(World.Received(peer), package => package.Ids.FirstOrDefault() == waiting.m_uid);
    }

    [Fact]
    public void DiagnosticsCountBytesAcrossAWrap()
    {
        using (World.Load(server: true))
        {
            ZNetPeer peer = Peer(61L, new Vector3(0f, 30f, -900f));
            // Nine below int.MaxValue, so the sent-byte counter wraps within a few more bytes and
            // the rate must be counted across the wrap.
            AccessTools.FieldRefAccess<ZRpc, int>("m_sentData")(peer.m_rpc) = int.MaxValue - 9;
            for (int i = 0; i < 20; i++) Zdo("Serpent", new Vector3(i, 30f, -900f));
            int lines = world.Log.Count;
            Host.Run(505);

            // Each received package is counted as its size plus 8 bytes.
            int bytes = World.Received(peer).Sum(package => package.Size + 8);
            Match line = world.Log.Skip(lines).Select(text => Regex.Match(text,
                @"ZDO peer=61 peers=1 passes/s=[\d.]+ packets=(\d+) bytes/s=(\d+) socketQueue=0B forced=0 invalid=0 clientChanges=0")).Single(match => match.Success);
            Assert.Equal(World.Received(peer).Count, int.Parse(line.Groups[1].Value));
            // The logged bytes/s must match that total spread over about ten seconds, within one
            // byte.
            Assert.InRange(double.Parse(line.Groups[2].Value, CultureInfo.InvariantCulture), bytes / 10.02 - 1, bytes / 10.0 + 1);
        }
    }

    [Fact]
    public void OtherOwnersOnTheSameTargetsAreReportedOnce()
    {
        var other = new Harmony("test.other");
        other.Patch(AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.SendZDOs)), postfix: new HarmonyMethod(typeof(SendingTests), nameof(CountPass)));
        // An identity transpiler on Update registers test.other as an owner without changing the
        // code.
        other.Patch(AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.Update)), transpiler: new HarmonyMethod(typeof(SendingTests), nameof(Same)));
        try
        {
            int lines = world.Log.Count;
            using (World.Load(server: true)) { }
            List<string> warnings = world.Log.Skip(lines).Where(line => line.Contains("other owner: test.other")).ToList();
            Assert.Contains("Warning Shared Harmony target: ZDOMan.SendZDOs, other owner: test.other.", warnings);
            // With the diagnostics on, the module patches ZDOMan.Update too, which makes it a shared target.
            Assert.Contains("Warning Shared Harmony target: ZDOMan.Update, other owner: test.other.", warnings);
            // Each shared target and owner is reported only once.
            Assert.Equal(warnings.Count, warnings.Distinct().Count());
        }
        finally { other.UnpatchAll("test.other"); }
    }

    private static IEnumerable<CodeInstruction> Same(IEnumerable<CodeInstruction> code) => code;

    [Fact]
    public void ReplaceCallNeedsExactlyOneCall()
    {
        var original = AccessTools.Method(typeof(ZNetPeer), nameof(ZNetPeer.GetRefPos));
        var replacement = AccessTools.Method(typeof(ZdoSending), nameof(ZdoSending.PeerPosition));
        var label = new Label();
        List<CodeInstruction> Code(int calls) => Enumerable.Range(0, calls).Select(_ => new CodeInstruction(OpCodes.Callvirt, original) { labels = { label } }).ToList();

        // With no call or with two calls ReplaceCall returns false, and the two calls are left
        // unchanged.
        Assert.False(ZdoSending.ReplaceCall(Code(0), original, replacement, "test"));
        List<CodeInstruction> twice = Code(2);
        Assert.False(ZdoSending.ReplaceCall(twice, original, replacement, "test"));
        Assert.All(twice, instruction => Assert.True(instruction.Calls(original)));
        List<CodeInstruction> once = Code(1);
        Assert.True(ZdoSending.ReplaceCall(once, original, replacement, "test", OpCodes.Ldarg_0));
        // The extra Ldarg_0 is inserted before the call and takes over the call's label, so jumps
        // to it still land first.
        Assert.Equal((OpCodes.Ldarg_0, label), (once[0].opcode, once[0].labels.Single()));
        // The replacement call itself carries no labels.
        Assert.True(once[1].Calls(replacement) && once[1].labels.Count == 0);
    }
}
