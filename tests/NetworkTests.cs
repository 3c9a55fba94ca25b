/*
 * Jobs 16, 17 and 18: ZDO data that arrives before its peer is registered, the map markers of
 * public players, and Steam's connection limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using HarmonyLib;
using JalneTix.Network;
using Steamworks;
using UnityEngine;
using Xunit;

public class NetworkTests : WorldTest
{
    /// <summary>
    /// Kept so tests can read the World's Log of logged lines.
    /// </summary>
    private readonly World world;

    public NetworkTests(World world) { this.world = world; }

    /// <summary>A ZDOData package of new rocks owned by their sender, each with text of the given length.</summary>
    private static ZPackage ZdoData(int textLength, params ZDOID[] ids)
    {
        // The package opens with an int 0, then holds one entry per id, and ends with ZDOID.None
        // as the terminator.
        var package = new ZPackage();
        package.Write(0);
        foreach (ZDOID id in ids)
        {
            var zdo = new ZDO(id, new Vector3(0f, 30f, -1200f));
            zdo.SetPrefab("Rock".GetStableHashCode());
            // The text exists only to make the packet large. 600,000 'x' characters per packet
            // means two packets together pass 1 MiB (1,048,576 bytes).
            if (textLength > 0) zdo.Set("text", new string('x', textLength));
            var data = new ZPackage();
            // Each entry is the id, a ushort 1, a uint 1, the id's UserID as owner, the position,
            // and finally the serialized ZDO as a nested package.
            zdo.Serialize(data);
            package.Write(id);
            package.Write((ushort)1);
            package.Write(1U);
            package.Write(id.UserID);
            package.Write(zdo.GetPosition());
            package.Write(data);
        }
        package.Write(ZDOID.None);
        return package;
    }

    private static void Introduce(ZNetPeer peer, long uid)
    {
        // The peer info carries only a uid and the name "Early"; the tests rely on this to
        // register the connection.
        var info = new ZPackage();
        info.Write(uid);
        info.Write("Early");
        PeerSocket.Call(peer, "PeerInfo", info);
    }

    /// <summary>The arguments of each direct call named method that went out on a connection.</summary>
    private static List<ZPackage> Calls(ZNetPeer peer, string method)
    {
        var found = new List<ZPackage>();
        foreach (ZPackage package in ((PeerSocket)peer.m_socket).Sent)
        {
            package.SetPos(0);
            // Each sent package starts with the stable hash of the method name. SetPos(0) rewinds
            // packages read before, and the packages that are returned are left just after the
            // hash, so callers read the arguments next.
            if (package.ReadInt() == method.GetStableHashCode()) found.Add(package);
        }
        return found;
    }

    private static Dictionary<ZDOID, Vector3> Rows(ZPackage positions)
    {
        // Rows sit inside one nested package as ZDOID/Vector3 pairs until its end. Dictionary.Add
        // throws on a repeated id.
        ZPackage rows = positions.ReadPackage();
        var found = new Dictionary<ZDOID, Vector3>();
        while (rows.GetPos() < rows.Size()) found.Add(rows.ReadZDOID(), rows.ReadVector3());
        return found;
    }

    [Fact]
    public void EarlyZdoDataIsReplayedAfterRegistration()
    {
        // The connection is not yet registered because no PeerInfo has been sent.
        ZNetPeer peer = ZNet.instance.Connect(new PeerSocket());
        ZDOID first = new ZDOID(71L, 1U), second = new ZDOID(71L, 2U);
        PeerSocket.Call(peer, "ZDOData", ZdoData(0, first));
        PeerSocket.Call(peer, "ZDOData", ZdoData(0, second));
        // ZDOData received before registration is held rather than applied.
        Assert.Null(ZDOMan.instance.GetZDO(first));

        // Registration replays both held packets in order, and the log reports 2 of 2.
        Introduce(peer, 71L);
        Assert.NotNull(ZDOMan.instance.GetZDO(first));
        Assert.NotNull(ZDOMan.instance.GetZDO(second));
        Assert.Contains(world.Log, line => line.StartsWith("Info Replayed 2/2 early ZDOData packets (") && line.EndsWith(" for peer 71."));
    }

    [Fact]
    public void EarlyGuardHoldsAtMost32PacketsAnd1MiB()
    {
        int lines = world.Log.Count;
        ZNetPeer many = ZNet.instance.Connect(new PeerSocket());
        // Thirty-four packets arrive but only the first 32 are held, so id 32 exists and id 33
        // does not.
        for (uint i = 1; i <= 34; i++) PeerSocket.Call(many, "ZDOData", ZdoData(0, new ZDOID(72L, i)));
        Introduce(many, 72L);
        Assert.NotNull(ZDOMan.instance.GetZDO(new ZDOID(72L, 32U)));
        Assert.Null(ZDOMan.instance.GetZDO(new ZDOID(72L, 33U)));

        ZNetPeer large = ZNet.instance.Connect(new PeerSocket());
        // The first 600,000-character packet fits. The second would take the total past 1 MiB, so
        // it is dropped.
        PeerSocket.Call(large, "ZDOData", ZdoData(600000, new ZDOID(73L, 1U)));
        PeerSocket.Call(large, "ZDOData", ZdoData(600000, new ZDOID(73L, 2U)));
        Introduce(large, 73L);
        Assert.NotNull(ZDOMan.instance.GetZDO(new ZDOID(73L, 1U)));
        Assert.Null(ZDOMan.instance.GetZDO(new ZDOID(73L, 2U)));
        // Exactly one over-limit line is logged per connection, two in all.
        Assert.Equal(2, world.Log.Skip(lines).Count(line => line.Contains("Early ZDOData queue exceeded its handshake limit")));

        // A connection that closes before it is registered keeps nothing held.
        ZNetPeer gone = ZNet.instance.Connect(new PeerSocket());
        PeerSocket.Call(gone, "ZDOData", ZdoData(0, new ZDOID(74L, 1U)));
        ZNet.instance.Disconnect(gone);
        // Reads the private static PendingPeers map by reflection. The map is keyed by the peer's
        // ZRpc, so a false from TryGetValue means the closed connection's held packets were
        // released.
        object held = AccessTools.Field(typeof(EarlyZdo), "PendingPeers").GetValue(null);
        Assert.False((bool)held.GetType().GetMethod("TryGetValue").Invoke(held, new object[] { gone.m_rpc, null }));
    }

    [Fact]
    public void ServerSendsPublicPositionsToSubscribers()
    {
        ZNetPeer open = PeerSocket.Join(81L), hidden = PeerSocket.Join(82L);
        foreach ((ZNetPeer peer, Vector3 at, bool shown) in new[] { (open, new Vector3(100f, 30f, 100f), true), (hidden, new Vector3(200f, 30f, 200f), false) })
        {
            // Each peer owns a Player ZDO named as its character. The last call's flag says
            // whether that peer's own position is shared; only open's is.
            ZDO character = ZDOMan.instance.CreateNewZDO(at, "Player".GetStableHashCode());
            character.SetOwner(peer.m_uid);
            PeerSocket.Call(peer, "CharacterID", character.m_uid);
            PeerSocket.Call(peer, "RefPos", at + Vector3.up, true);
            PeerSocket.Call(peer, "JalneTix_MapSubscribe1", shown);
        }
        // In 55 frames the server sends two or three position packets to each peer.
        Host.Run(55);

        List<ZPackage> sent = Calls(open, "JalneTix_MapPositions1");
        Assert.InRange(sent.Count, 2, 3);
        Dictionary<ZDOID, Vector3> rows = Rows(sent.Last());
        // Rows are keyed by character ID and include the server's own player, while hidden's
        // character is left out.
        Assert.Equal(new Dictionary<ZDOID, Vector3>
        {
            [ZNet.instance.LocalPlayerCharacterID] = Player.m_localPlayer.transform.position,
            [open.m_characterID] = new Vector3(100f, 30f, 100f),
        }, rows);
        // The hidden peer still receives the same rows, so the flag affects what it shares, not
        // what it receives.
        Assert.Equal(rows, Rows(Calls(hidden, "JalneTix_MapPositions1").Last()));
    }

    [Fact]
    public void ClientPinsGlideSnapAndFollowThePacket()
    {
        using (World.Load(server: false))
        {
            ZNetPeer server = PeerSocket.Join(5L, "Server");
            // Joining sends one subscription, with the flag true.
            Assert.True(Calls(server, "JalneTix_MapSubscribe1").Single().ReadBool());
            ZDOID rover = new ZDOID(5L, 100U), other = new ZDOID(5L, 101U);
            var list = new ZPackage();
            // PlayerList layout: a count, then for each player a name, an id, a bool and a
            // position.
            list.Write(2);
            foreach ((string name, ZDOID id) in new[] { ("Rover", rover), ("Other", other) })
            {
                list.Write(name);
                list.Write(id);
                list.Write(true);
                list.Write(Vector3.zero);
            }
            PeerSocket.Call(server, "PlayerList", list);
            void Positions(params (ZDOID Id, Vector3 At)[] rows)
            {
                var package = new ZPackage();
                foreach ((ZDOID id, Vector3 at) in rows)
                {
                    package.Write(id);
                    package.Write(at);
                }
                PeerSocket.Call(server, "JalneTix_MapPositions1", package);
            }
            Minimap.PinData Pin(string name) => Minimap.instance.m_pins.SingleOrDefault(pin => pin.m_name == name);

            Positions((rover, new Vector3(100f, 30f, 100f)), (other, new Vector3(0f, 30f, 300f)));
            // After 25 frames the pin sits exactly at the first position.
            Host.Run(25);
            Assert.Equal(new Vector3(100f, 30f, 100f), Pin("Rover").m_pos);
            Positions((rover, new Vector3(110f, 30f, 100f)));
            Host.Run(13);
            // A 10 m move is only partly covered after 13 frames, with x between 104 and 106, so
            // the pin glides.
            Assert.InRange(Pin("Rover").m_pos.x, 104f, 106f);
            // "Other" was left out of the latest packet, so its pin is removed.
            Assert.Null(Pin("Other"));
            Positions((rover, new Vector3(400f, 30f, 100f)));
            Host.Run(1);
            // A 290 m jump is applied within one frame, without a glide.
            Assert.Equal(new Vector3(400f, 30f, 100f), Pin("Rover").m_pos);

            ZNet.instance.SetPublicReferencePosition(false);
            // Turning the public position off sends a new subscription with the flag false.
            Assert.False(Calls(server, "JalneTix_MapSubscribe1").Last().ReadBool());
        }
    }

    private static readonly ESteamNetworkingConfigValue Timeout = ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_TimeoutConnected,
        Buffer = ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendBufferSize,
        RateMin = ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin,
        RateMax = ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax;

    /// <summary>Another part of the game sets a value on the client interface.</summary>
    private static void Preset(ESteamNetworkingConfigValue setting, int value)
    {
        // The value is passed by pointer to unmanaged memory, which is freed once the call
        // returns.
        IntPtr pointer = Marshal.AllocHGlobal(sizeof(int));
        Marshal.WriteInt32(pointer, value);
        SteamNetworkingUtils.SetConfigValue(setting, ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, IntPtr.Zero,
            ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, pointer);
        Marshal.FreeHGlobal(pointer);
    }

    /// <summary>The game registers its Steam callbacks again, as a new process does.</summary>
    private static void Register()
    {
        AccessTools.StaticFieldRefAccess<Callback<SteamNetConnectionStatusChangedCallback_t>>(typeof(ZSteamSocket), "m_statusChanged") = null;
        ZSteamSocket.RegisterGlobalCallbacks();
    }

    [Fact]
    public void SteamLimitsAreSetOnceOnTheRightInterface()
    {
        // The settings are logged once when the world loads.
        Assert.Contains("Info Steam client socket settings: rate=153600–50000000 B/s, timeout=120000 ms, sendBuffer=4194304 B.", world.Log);
        Register();
        Assert.Equal(new[] { 120000, 4194304, 153600, 50000000 }, new[] { Timeout, Buffer, RateMin, RateMax }.Select(key => SteamNetworkingUtils.Settings[key]));
        Preset(RateMax, 1);
        ZSteamSocket.RegisterGlobalCallbacks();
        // Without the reset, registration does not write the limits again, so the preset 1
        // remains.
        Assert.Equal(1, SteamNetworkingUtils.Settings[RateMax]);

        // A dedicated server writes its limits through the game-server interface and leaves the
        // client's preset 1 alone.
        AccessTools.StaticFieldRefAccess<Callback<SteamNetConnectionStatusChangedCallback_t>>(typeof(ZSteamSocket), "m_statusChanged") = null;
        using (World.Load(server: true, dedicated: true))
            Assert.Equal(50000000, SteamGameServerNetworkingUtils.Settings[RateMax]);
        Assert.Equal(1, SteamNetworkingUtils.Settings[RateMax]);
    }

    [Fact]
    public void SteamRateBoundsFollowTheSwitches()
    {
        try
        {
            NetworkModule.RateMin.Value = 200000;
            NetworkModule.RateMax.Value = 150000;
            Register();
            // A minimum of 200000 above a maximum of 150000 raises the maximum to meet it.
            Assert.Equal((200000, 200000), (SteamNetworkingUtils.Settings[RateMin], SteamNetworkingUtils.Settings[RateMax]));

            NetworkModule.ImprovedSteam.Value = false;
            Preset(Timeout, 1);
            Register();
            // With ImprovedSteam off, the preset timeout of 1 is kept.
            Assert.Equal((1, 153600, 50000000), (SteamNetworkingUtils.Settings[Timeout], SteamNetworkingUtils.Settings[RateMin], SteamNetworkingUtils.Settings[RateMax]));

            NetworkModule.ImprovedSteam.Value = true;
            NetworkModule.RemoveSteamLimit.Value = false;
            Preset(RateMin, 1);
            Register();
            // With RemoveSteamLimit off, the timeout is still written as 120000, but the preset
            // minimum rate of 1 is left as it is.
            Assert.Equal((120000, 1), (SteamNetworkingUtils.Settings[Timeout], SteamNetworkingUtils.Settings[RateMin]));
        }
        finally
        {
            // Restores the defaults that the other tests' assertions, such as the load-time log
            // line, expect.
            NetworkModule.RateMin.Value = 153600;
            NetworkModule.RateMax.Value = 50000000;
            NetworkModule.ImprovedSteam.Value = true;
            NetworkModule.RemoveSteamLimit.Value = true;
        }
    }
}
