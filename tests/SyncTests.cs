/*
 * Jobs 21 and 22: a hull simulated by another peer played back smoothly, and the ownership of
 * ships on a dedicated server.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class SyncTests : WorldTest
{
    private readonly World world;

    public SyncTests(World world) { this.world = world; }

    private static ZDO Zdo(Component part) => part.GetComponent<ZNetView>().GetZDO();

    /// <summary>The owner's pose of the hull arrives: position, heading and velocity.</summary>
    private static void Arrive(ZDO ship, Vector3 position, Vector3 velocity)
    {
        ship.SetPosition(position);
        ship.Set(ZDOVars.s_velHash, velocity);
    }

    /// <summary>Poses of a hull sailing 5 m/s along z arrive each step for the given number of steps.</summary>
    private static Vector3 Sail(ZDO ship, Vector3 from, int steps)
    {
        for (int i = 1; i <= steps; i++)
        {
            Arrive(ship, from + Vector3.forward * (0.1f * i), Vector3.forward * 5f);
            Host.Run(1);
        }
        return from + Vector3.forward * (0.1f * steps);
    }

    [Fact]
    public void RemoteHullIsPlayedBackSmoothlyAndCarriesThePlayer()
    {
        PeerSocket.Join(91L);
        Ship ship = World.Galleon(new Vector3(0f, 30f, 200f));
        ZDO zdo = Zdo(ship);
        zdo.SetOwner(91L);
        Player me = Player.m_localPlayer;
        me.transform.position = new Vector3(1f, 31.5f, 200f);
        me.SetGround(ship.GetComponent<Rigidbody>(), true);

        Vector3 newest = Sail(zdo, new Vector3(0f, 30f, 200f), 50);
        // Shown 0.08 s behind the newest pose and blended toward it, not at it; the player rides along.
        Assert.InRange(ship.transform.position.z, newest.z - 0.7f, newest.z - 0.3f);
        Assert.Equal(ship.transform.position.z, me.transform.position.z, 1);

        // Poses stop: the hull is predicted at most 0.125 s past the last one.
        Host.Run(20);
        Assert.Equal(newest.z + 0.625f, ship.transform.position.z, 1);

        // A jump over 6 m snaps.
        Arrive(zdo, newest + Vector3.right * 10f, Vector3.forward * 5f);
        Host.Run(1);
        Assert.Equal(newest.x + 10f, ship.transform.position.x, 3);

        // Gaining ownership continues from the replicated velocity.
        zdo.SetOwner(ZDOMan.GetSessionID());
        Host.Run(1);
        Assert.Equal(Vector3.forward * 5f, ship.GetComponent<Rigidbody>().linearVelocity);
        me.SetGround(null, false);
    }

    [Fact]
    public void AnchorsHoldTheHull()
    {
        PeerSocket.Join(92L);
        Ship povAnchored = World.Galleon(new Vector3(-300f, 30f, 0f)), artisanAnchored = World.Galleon(new Vector3(300f, 30f, 0f));
        Zdo(povAnchored).Set("pt.anchor", true);
        Zdo(artisanAnchored).Set("upgrade_anchor", true);
        Zdo(artisanAnchored).Set(ZDOVars.s_state, 1);
        foreach (Ship ship in new[] { povAnchored, artisanAnchored })
        {
            Zdo(ship).SetOwner(92L);
            Vector3 newest = Sail(Zdo(ship), ship.transform.position, 20);
            Host.Run(20);
            Assert.Equal(newest.z, ship.transform.position.z, 2);
        }
    }

    /// <summary>A peer on a dedicated server: its character at a place, attached to a ship when given.</summary>
    private static ZNetPeer Crew(long uid, Vector3 at, ZDO ship = null)
    {
        ZNetPeer peer = PeerSocket.Join(uid);
        ZDO character = ZDOMan.instance.CreateNewZDO(at, "Player".GetStableHashCode());
        character.SetOwner(uid);
        character.Set(ZDOVars.s_playerID, uid * 1000);
        if (ship != null) character.SetConnection(ZDOExtraData.ConnectionType.Attached, ship.m_uid);
        PeerSocket.Call(peer, "CharacterID", character.m_uid);
        PeerSocket.Call(peer, "RefPos", at, true);
        return peer;
    }

    /// <summary>A peer's ZDO data for a ship arrives: the ship's data with an owner and revisions of its own.</summary>
    private static void Claim(ZNetPeer peer, ZDO ship, long owner, ushort ownerRevision)
    {
        var package = new ZPackage();
        package.Write(0);
        var data = new ZPackage();
        ship.Serialize(data);
        package.Write(ship.m_uid);
        package.Write(ownerRevision);
        package.Write(ship.DataRevision + 1);
        package.Write(owner);
        package.Write(ship.GetPosition());
        package.Write(data);
        package.Write(ZDOID.None);
        PeerSocket.Call(peer, "ZDOData", package);
    }

    [Fact]
    public void DedicatedServerGivesShipsToTheRightPeer()
    {
        JalneTix.Sync.SyncModule.TraceLeases.Value = true;
        try
        {
            using (World.Load(server: true, dedicated: true))
            {
                ZDO ship = Zdo(World.Galleon(new Vector3(0f, 30f, 0f)));
                long server = ZDOMan.GetSessionID();
                ZNetPeer helmsman = Crew(101L, new Vector3(0f, 31.5f, -5f), ship);
                ZNetPeer passenger = Crew(102L, new Vector3(0f, 31.5f, 5f), ship);
                Crew(103L, new Vector3(0f, 31.5f, 6f), ship);
                ZNetPeer near = Crew(104L, new Vector3(60f, 30f, 0f)), far = Crew(105L, new Vector3(2000f, 30f, 2000f));
                ship.SetOwner(102L);
                Host.Run(15);
                Assert.Equal(102L, ship.GetOwner());

                // The helmsman gets the ship from the passenger who owned it; both are sent the change.
                ship.Set(ZDOVars.s_user, 101000L);
                Host.Run(15);
                Assert.Equal(101L, ship.GetOwner());
                Assert.Contains(world.Log, line => line.StartsWith($"Info Ship {ship.m_uid}: 102 -> 101 (helm) at r"));
                Assert.True(World.Holds(helmsman, ship.m_uid, 101L) && World.Holds(passenger, ship.m_uid, 101L));

                // The helmsman hands the ship away while still chosen: refused, the server's copy goes back.
                ushort revision = ship.OwnerRevision;
                Claim(helmsman, ship, 104L, (ushort)(revision + 1));
                Assert.Equal((101L, (ushort)(revision + 2)), (ship.GetOwner(), ship.OwnerRevision));

                // Without a helmsman a passenger keeps it; once it leaves, the lowest uid aboard; then the nearest peer.
                ship.Set(ZDOVars.s_user, 0L);
                Host.Run(15);
                Assert.Equal(101L, ship.GetOwner());
                ZNet.instance.Disconnect(helmsman);
                Assert.Equal(101L, ship.GetOwner());
                Host.Run(15);
                Assert.Equal(102L, ship.GetOwner());
                foreach (ZNetPeer rider in ZNet.instance.GetPeers().Where(peer => peer.m_uid <= 103L).ToList()) ZNet.instance.Disconnect(rider);
                Host.Run(15);
                Assert.Equal(104L, ship.GetOwner());

                // A claim from afar is refused; one from near at a newer revision passes.
                Claim(far, ship, 105L, (ushort)(ship.OwnerRevision + 1));
                Assert.Equal(104L, ship.GetOwner());
                ZNet.instance.Disconnect(near);
                Host.Run(15);
                Assert.Equal(server, ship.GetOwner());
                Crew(106L, new Vector3(40f, 30f, 0f));
                Claim(ZNet.instance.GetPeer(106L), ship, 106L, (ushort)(ship.OwnerRevision + 1));
                Assert.Equal(106L, ship.GetOwner());
            }
        }
        finally { JalneTix.Sync.SyncModule.TraceLeases.Value = false; }
    }

    [Fact]
    public void ParkedShipIsHeldStillUntilAPeerStaysNear()
    {
        using (World.Load(server: true, dedicated: true))
        {
            Ship ship = World.Galleon(new Vector3(0f, 30f, 0f));
            ZDO zdo = Zdo(ship);
            zdo.Set(ZDOVars.s_user, 7L);
            zdo.Set(ZDOVars.s_forward, (int)Ship.Speed.Full);
            zdo.Set(ZDOVars.s_rudder, 0.5f);
            zdo.Set(ZDOVars.s_velHash, Vector3.forward);
            Host.Run(150);

            Assert.Equal((0L, 0, 0f, Vector3.zero), (zdo.GetLong(ZDOVars.s_user), zdo.GetInt(ZDOVars.s_forward), zdo.GetFloat(ZDOVars.s_rudder), zdo.GetVec3(ZDOVars.s_velHash, Vector3.one)));
            Assert.Equal(new Vector3(0f, 30f, 0f), ship.transform.position);
            Assert.Equal(ZDOMan.GetSessionID(), zdo.GetOwner());

            // A peer that stays near is given the ship by the next release pass.
            ZNetPeer near = Crew(104L, new Vector3(30f, 30f, 0f));
            Host.Run(150);
            Assert.Equal(104L, zdo.GetOwner());
            Assert.True(World.Holds(near, zdo.m_uid, 104L));
        }
    }
}
