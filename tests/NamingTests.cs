/*
 * Jobs 3 and 4: naming a marked galleon from its mark button, with the server's checks, and the
 * directory of ship names the server shares with its clients.
 */
using System.Collections.Generic;
using JalneTix.Beacon;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test builds its galleons in the current world and judges the outcome by two things: the
/// name stored in the ship's ZDO under "gr.ship.name", and the last message shown to the player.
/// </summary>
public class NamingTests : WorldTest
{
    /// <summary>
    /// Reads the ship's synced data object, where the name sits under "gr.ship.name" and the mark
    /// flag under "upgrade_mark".
    /// </summary>
    private static ZDO Zdo(Ship ship) => ship.GetComponent<ZNetView>().GetZDO();

    /// <summary>
    /// Transform.Find returns null when the child path is absent, so a galleon without the mark
    /// button makes every caller throw here.
    /// </summary>
    private static GameObject Button(Ship ship) => ship.transform.Find("Upgrades/Mark/Button").gameObject;

    /// <summary>Uses the mark button, types text into the box and confirms; returns the message shown.</summary>
    private static string Rename(Ship ship, string text, int frames = 15)
    {
        // Returns null instead of a message when the button does not accept the interaction, so
        // callers can tell a refused interaction from a refused name.
        if (!Player.m_localPlayer.Interact(Button(ship), false, false)) return null;
        // Writes m_text directly, so the text reaches OnEnter exactly as given, including the
        // 11-character and tab cases.
        TextInput.instance.m_text = text;
        TextInput.instance.OnEnter();
        // The default of 15 frames leaves time for the request to be answered before the message
        // is read. With frames = 0 the call returns while the request is still pending.
        Host.Run(frames);
        // With frames = 0 this can still be the message from an earlier request, so callers that
        // pass 0 ignore the result.
        return World.LastMessage;
    }

    /// <summary>
    /// Builds the layout the client reads for "GRShipBeacon.Names": an int count, then that many
    /// strings. For example, Snapshot("Sea Wolf", "Gull") writes 2, "Sea Wolf", "Gull".
    /// </summary>
    private static ZPackage Snapshot(params string[] names)
    {
        var snapshot = new ZPackage();
        snapshot.Write(names.Length);
        foreach (string name in names) snapshot.Write(name);
        return snapshot;
    }

    private static List<string> Names(ZPackage snapshot)
    {
        var names = new List<string>();
        // Reverses Snapshot by reading the count and then that many strings. A count of zero or
        // less gives an empty list.
        for (int count = snapshot.ReadInt(); count > 0; count--) names.Add(snapshot.ReadString());
        return names;
    }

    [Fact]
    public void MarkButtonNamesTheShip()
    {
        Ship ship = World.Galleon(new Vector3(0f, 30f, 12f));
        Hoverable button = Button(ship).GetComponent<Hoverable>();
        // An unnamed ship keeps its mark indicator hidden.
        Assert.False(ship.transform.Find("Upgrades/Mark/Indicator").gameObject.activeSelf);
        Assert.Equal("Ship: unnamed\n[<color=yellow><b>E</b></color>] Name ship", button.GetHoverText());

        Assert.True(Player.m_localPlayer.Interact(Button(ship), false, false));
        // The box opens under the topic "Ship name" with a 10-character limit.
        Assert.Equal(("Ship name", 10), (TextInput.instance.m_topic, TextInput.instance.m_charLimit));
        TextInput.instance.Type("Sea Wolf");
        TextInput.instance.OnEnter();
        Host.Run(15);

        Assert.Equal("Sea Wolf", Zdo(ship).GetString("gr.ship.name"));
        Assert.Equal("Ship name saved.", World.LastMessage);
        Assert.StartsWith("Ship: Sea Wolf\n", button.GetHoverText());
    }

    [Fact]
    public void ServerChecksEveryName()
    {
        Ship ship = World.Galleon(new Vector3(0f, 30f, 12f), "Gull");
        Ship other = World.Galleon(new Vector3(12f, 30f, 0f), "Raven");

        // A rejected name leaves the earlier "Gull" in place. "rAVEN" collides with "Raven", so
        // the duplicate check ignores case.
        Assert.Equal("Invalid ship name.", Rename(ship, "Elevenchars"));
        Assert.Equal("Invalid ship name.", Rename(ship, "Tab\there"));
        Assert.Equal("Another ship already has that name.", Rename(ship, "rAVEN"));
        Assert.Equal("Gull", Zdo(ship).GetString("gr.ship.name"));
        // Text that is only spaces clears the name to an empty string instead of being rejected.
        Assert.Equal("Ship name cleared.", Rename(ship, "   "));
        Assert.Equal("", Zdo(ship).GetString("gr.ship.name"));

        // A second request while the first is pending.
        Rename(ship, "Tern", 0);
        // This call runs its full 15 frames, so by the next check the pending "Tern" request has
        // completed.
        Assert.Equal("The name is already being changed. Try again in a moment.", Rename(ship, "Skua"));
        Assert.Equal("Tern", Zdo(ship).GetString("gr.ship.name"));

        // The mark goes before the owner writes the name.
        Rename(ship, "Auk", 0);
        // The mark is removed after the request leaves but before any frame runs, so the request
        // fails when it is handled.
        Zdo(ship).Set("upgrade_mark", false);
        Host.Run(15);
        Assert.Equal("The ship's navigation mark is no longer available.", World.LastMessage);
        // The mark is restored so later requests are not refused for its absence.
        Zdo(ship).Set("upgrade_mark", true);

        // The player walks more than 18 m away while the box is open.
        Player.m_localPlayer.Interact(Button(ship), false, false);
        // From (0, 32, -10) the ship at (0, 30, 12) is √(2² + 22²) ≈ 22.1 m away, which is beyond
        // 18 m.
        Player.m_localPlayer.transform.position = new Vector3(0f, 32f, -10f);
        Host.Run(1);
        TextInput.instance.m_text = "Puffin";
        TextInput.instance.OnEnter();
        Host.Run(15);
        Assert.Equal("The ship's navigation mark is no longer available.", World.LastMessage);
        // This puts the player back about 12.2 m from the ship, within range for the requests that
        // follow.
        Player.m_localPlayer.transform.position = new Vector3(0f, 32f, 0f);
        Host.Run(1);

        Localization.instance.SetupLanguage("Ukrainian");
        Assert.Equal("Назву корабля збережено.", Rename(ship, "Petrel"));
        Localization.instance.SetupLanguage("Russian");
        Assert.Equal("Недопустимое название корабля.", Rename(ship, "Elevenchars"));
    }

    [Fact]
    public void WithoutAServerTheNameIsNotConfirmed()
    {
        // A client world with no server to answer, so the request ends unconfirmed and the stored
        // name stays empty.
        using (World.Load(server: false))
        {
            Ship ship = World.Galleon(new Vector3(0f, 30f, 12f));
            Assert.Equal("The server did not confirm the name change.", Rename(ship, "Sea Wolf"));
            Assert.Equal("", Zdo(ship).GetString("gr.ship.name"));
        }
    }

    [Fact]
    public void RestoreMarkerIsLeftToTheShipsOwner()
    {
        // Spawned directly and given to owner 4242, so the local side holds a pending
        // "gr.ship.restore" value it does not own.
        Ship ship = World.Spawn("ShipGalleon_DO", new Vector3(0f, 30f, 90f)).GetComponent<Ship>();
        Zdo(ship).Set("upgrade_mark", true);
        Zdo(ship).Set("gr.ship.restore", "Skerry");
        Zdo(ship).SetOwner(4242L);
        int shown = MessageHud.instance.m_shown.Count;
        // After 75 frames the name is still empty, the restore value is still present, and no new
        // message has appeared.
        Host.Run(75);

        Assert.Equal("", Zdo(ship).GetString("gr.ship.name"));
        Assert.Equal("Skerry", Zdo(ship).GetString("gr.ship.restore"));
        Assert.Equal(shown, MessageHud.instance.m_shown.Count);
    }

    [Fact]
    public void DirectorySharesNamesWithSubscribers()
    {
        Ship ship = World.Galleon(new Vector3(0f, 30f, 12f), "Sea Wolf");
        ZNetPeer peer = PeerSocket.Join(777L);
        var socket = (PeerSocket)peer.m_socket;
        long server = ZDOMan.GetSessionID();

        // Subscribing twice still yields a single "Names" snapshot.
        PeerSocket.CallRouted(peer, 777L, server, "GRShipBeacon.SubscribeNames");
        PeerSocket.CallRouted(peer, 777L, server, "GRShipBeacon.SubscribeNames");
        Assert.Equal(new[] { "Sea Wolf" }, Names(Assert.Single(socket.Routed("GRShipBeacon.Names")).ReadPackage()));
        // Match trims the input, ignores case and returns the stored spelling.
        Assert.Equal("Sea Wolf", ShipDirectory.Match(" sea wolf "));

        Zdo(ship).Set("gr.ship.name", "Storm");
        // After the rename a second snapshot goes out to the subscriber carrying only the new
        // name.
        Host.Run(110);
        List<ZPackage> snapshots = socket.Routed("GRShipBeacon.Names");
        Assert.Equal(2, snapshots.Count);
        Assert.Equal(new[] { "Storm" }, Names(snapshots[1].ReadPackage()));
        Assert.Null(ShipDirectory.Match("Sea Wolf"));
        // Disconnects the joined peer so it does not stay connected after the test.
        ZNet.instance.Disconnect(peer);
    }

    [Fact]
    public void ClientTakesNamesFromTheServerOnly()
    {
        using (World.Load(server: false))
        {
            ZNetPeer server = PeerSocket.Join(5L, "Server");
            long self = ZDOMan.GetSessionID();
            // On joining, the client sends exactly one subscription to the server.
            Assert.Single(((PeerSocket)server.m_socket).Routed("GRShipBeacon.SubscribeNames"));

            PeerSocket.CallRouted(server, 5L, self, "GRShipBeacon.Names", Snapshot("Sea Wolf", "Gull"));
            Assert.Equal("Sea Wolf", ShipDirectory.Match(" sea wolf "));
            // Each snapshot replaces the whole list, so "Sea Wolf" stops matching once it is left
            // out.
            PeerSocket.CallRouted(server, 5L, self, "GRShipBeacon.Names", Snapshot("Gull"));
            Assert.Null(ShipDirectory.Match("Sea Wolf"));
            // A snapshot routed from 999 instead of server 5 is ignored, so "Gull" still matches.
            PeerSocket.CallRouted(server, 999L, self, "GRShipBeacon.Names", Snapshot("Fake"));
            Assert.Null(ShipDirectory.Match("Fake"));
            Assert.Equal("Gull", ShipDirectory.Match("GULL"));
        }
    }
}
