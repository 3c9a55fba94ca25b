/*
 * Jobs 6 and 7: an unpaired portal tagged with a ship's name looks connected and walks the
 * player onto that ship's deck.
 */
using System.Linq;
using JalneTix.Beacon;
using UnityEngine;
using Xunit;

public class PortalTests : WorldTest
{
    private static TeleportWorld Portal(Vector3 at, string tag)
    {
        var portal = World.Spawn("portal_wood", at).GetComponent<TeleportWorld>();
        // The tag is stored exactly as given, so " sea wolf " exercises the trimmed,
        // case-insensitive match.
        portal.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tag, tag);
        return portal;
    }

    /// <summary>
    /// Reads 0 when the stat has never been recorded.
    /// </summary>
    private static float PortalsUsed => Game.instance.m_playerStats.TryGetValue(PlayerStatType.PortalsUsed, out float used) ? used : 0f;

    [Fact]
    public void PortalTaggedWithAShipLooksConnected()
    {
        Ship ship = World.Galleon(new Vector3(60f, 30f, 0f), "Sea Wolf");
        TeleportWorld portal = Portal(new Vector3(3f, 32f, 0f), " sea wolf ");
        Transform found = portal.transform.Find("TargetFound");
        Light light = found.Find("Light").GetComponent<Light>();
        ParticleSystemRenderer flames = found.Find("Flames").GetComponent<ParticleSystemRenderer>();
        Renderer glow = found.Find("Glow").GetComponent<Renderer>();
        var block = new MaterialPropertyBlock();
        (Color color, Color emission, Color sparks) before = (light.color, portal.m_colorTargetfound, found.Find("Sparks").GetComponent<ParticleSystem>().startColor.colorMin);
        Host.Run(110);

        Assert.EndsWith("\n→ Ship ‘Sea Wolf’ (one-way only)", portal.GetHoverText());
        // A linked portal's light turns blue-dominant and its sparks become bluer.
        Assert.True(light.color.b > light.color.r && found.Find("Sparks").GetComponent<ParticleSystem>().startColor.colorMin.b > before.sparks.b);
        glow.GetPropertyBlock(block, 0);
        Assert.False(block.isEmpty);
        // The flames renderer is turned off. Over the next 30 frames at least one LineRenderer
        // bolt appears and the light goes above intensity 2 at least once.
        Assert.False(flames.enabled);
        bool struck = false, brightened = false;
        for (int frame = 0; frame < 30; frame++)
        {
            Host.Run(1);
            struck |= flames.GetComponentsInChildren<LineRenderer>().Any(bolt => bolt.enabled);
            brightened |= light.intensity > 2f;
        }
        Assert.True(struck && brightened);
        Assert.NotEqual(before.emission, portal.m_colorTargetfound);

        ship.GetComponent<ZNetView>().GetZDO().Set("gr.ship.name", "Storm");
        Host.Run(110);
        // Renaming the ship breaks the match. The portal's look resets to the saved colours with
        // intensity 2 and an empty property block.
        Assert.DoesNotContain("→", portal.GetHoverText());
        Assert.Equal((before.color, before.emission), (light.color, portal.m_colorTargetfound));
        Assert.Equal(2f, light.intensity);
        glow.GetPropertyBlock(block, 0);
        Assert.True(block.isEmpty);
        Assert.True(flames.enabled);
        // Passing true also counts inactive children, so every bolt is gone, not just hidden.
        Assert.Empty(flames.GetComponentsInChildren<LineRenderer>(true));
    }

    [Fact]
    public void StepIntoTheTaggedPortalLandsOnTheMovingDeck()
    {
        Ship ship = World.Galleon(new Vector3(0f, 30f, 80f), "Sea Wolf");
        // At full speed the ship moves during the walk; it starts at z 80 and must be past 120
        // when the player lands.
        ship.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_forward, (int)Ship.Speed.Full);
        TeleportWorld portal = Portal(new Vector3(3f, 32f, 0f), " sea wolf ");
        Player player = Player.m_localPlayer;
        float used = PortalsUsed;

        portal.Teleport(player);
        Host.Run(2);
        Assert.True(player.IsTeleporting());
        Host.Run(500);

        Assert.False(player.IsTeleporting());
        Vector3 onDeck = ship.transform.InverseTransformPoint(player.transform.position);
        // The landing point is taken in the ship's local space: within 3 m sideways, within 12 m
        // lengthwise, and 1.65 m up to two decimals.
        Assert.True(ship.transform.position.z > 120f && Mathf.Abs(onDeck.x) < 3f && Mathf.Abs(onDeck.z) < 12f, onDeck.ToString());
        Assert.Equal(1.65f, onDeck.y, 2);
        // The walk counts as exactly one portal use.
        Assert.Equal(used + 1f, PortalsUsed);
    }

    [Fact]
    public void OtherPortalsKeepTheVanillaWay()
    {
        World.Galleon(new Vector3(0f, 30f, 80f), "Sea Wolf");
        Player player = Player.m_localPlayer;

        // A tag no ship has, and a second unpaired portal with the same tag.
        Portal(new Vector3(3f, 32f, 0f), "Nowhere").Teleport(player);
        // A second unpaired portal with the same tag makes the match ambiguous, so neither portal
        // starts a walk.
        TeleportWorld twin = Portal(new Vector3(-3f, 32f, 0f), "Sea Wolf");
        Portal(new Vector3(0f, 32f, 3f), "Sea Wolf").Teleport(player);
        Host.Run(5);
        Assert.False(player.IsTeleporting());

        // Too far from the portal for the server.
        twin.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tag, "Gull");
        TeleportWorld far = Portal(new Vector3(0f, 32f, 10f), "Sea Wolf");
        far.Teleport(player);
        Host.Run(5);
        Assert.False(player.IsTeleporting());

        // A portal linked to another walks to that portal.
        far.GetComponent<ZNetView>().GetZDO().SetConnection(ZDOExtraData.ConnectionType.Portal, twin.GetComponent<ZNetView>().GetZDO().m_uid);
        // Moves the player onto the portal so that distance no longer blocks the teleport.
        player.transform.position = far.transform.position;
        Host.Run(1);
        far.Teleport(player);
        Host.Run(500);
        Assert.Equal(twin.transform.position + Vector3.forward, player.transform.position);
    }

    [Fact]
    public void ShipLostDuringTheWalkSendsThePlayerBack()
    {
        Ship ship = World.Galleon(new Vector3(0f, 30f, 80f), "Sea Wolf");
        Player player = Player.m_localPlayer;
        Portal(new Vector3(3f, 32f, 0f), "Sea Wolf").Teleport(player);
        Host.Run(100);
        // The mark is cleared 100 frames into the walk.
        ship.GetComponent<ZNetView>().GetZDO().Set("upgrade_mark", false);
        Host.Run(400);

        Assert.False(player.IsTeleporting());
        // The player is put back at the starting spot, beside the portal.
        Assert.Equal(new Vector3(0f, 32f, 0f), player.transform.position);
        Assert.Equal("The ship is no longer available: it was destroyed, renamed, or lost its mark.", World.LastMessage);
    }

    [Fact]
    public void UnansweredProbeFallsBackAfterThreeSeconds()
    {
        using (World.Load(server: false))
        {
            var socket = (PeerSocket)PeerSocket.Join(5L, "Server").m_socket;
            TeleportWorld portal = Portal(new Vector3(3f, 32f, 0f), "Sea Wolf");
            Player player = Player.m_localPlayer;

            portal.Teleport(player);
            portal.Teleport(player);
            // A second Teleport while the probe is unanswered sends no new probe.
            Assert.Single(socket.Routed("GRShipBeacon.Probe"));
            Host.Run(155);
            Assert.False(player.IsTeleporting());
            portal.Teleport(player);
            // Once the fallback has run, a new Teleport sends a fresh probe.
            Assert.Equal(2, socket.Routed("GRShipBeacon.Probe").Count);
        }
    }
}
