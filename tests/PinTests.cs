/*
 * Jobs 5 and 8: marked galleons as pins on every player's map, and the mark's description.
 */
using System.Collections.Generic;
using System.Linq;
using Artisan_Mastery;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class PinTests : WorldTest
{
    private static List<Minimap.PinData> Pins => Minimap.instance.m_pins;

    /// <summary>
    /// FleetPins layout: a count, then an id, a name and a position for each pin; this one always
    /// writes a single pin.
    /// </summary>
    private static ZPackage Snapshot(ZDOID id, string name, Vector3 at)
    {
        var snapshot = new ZPackage();
        snapshot.Write(1);
        snapshot.Write(id);
        snapshot.Write(name);
        snapshot.Write(at);
        return snapshot;
    }

    [Fact]
    public void MarkedGalleonsArePinnedOnTheMap()
    {
        Ship wolf = World.Galleon(new Vector3(100f, 30f, 0f), "Sea Wolf");
        Ship unnamed = World.Galleon(new Vector3(0f, 30f, 100f));
        // A galleon without the mark gets no pin. The marked, unnamed galleon gets a pin with an
        // empty name.
        World.Spawn("ShipGalleon_DO", new Vector3(-100f, 30f, 0f));
        Host.Run(110);

        Assert.Equal(new[] { ("", new Vector3(0f, 30f, 100f)), ("Sea Wolf", new Vector3(100f, 30f, 0f)) },
            Pins.Select(pin => (pin.m_name, pin.m_pos)).OrderBy(pin => pin.m_name));
        // Every pin is double size and uses the navigation-mark sprite.
        Assert.All(Pins, pin => Assert.True(pin.m_doubleSize && pin.m_icon == Artisan_MasteryPlugin.PinSprites["PinNavigationMark_DO"]));

        // Moved: the pin follows and the map redraws; renamed: a new pin; unmarked or gone: no pin.
        int redraws = Minimap.instance.m_pinRedraws;
        Minimap.PinData wolfPin = Pins.Single(pin => pin.m_name == "Sea Wolf");
        wolf.transform.position = new Vector3(120f, 30f, 0f);
        Host.Run(110);
        // The same PinData object is moved instead of being replaced, and the map counts a redraw.
        Assert.Equal(new Vector3(120f, 30f, 0f), wolfPin.m_pos);
        Assert.Contains(wolfPin, Pins);
        Assert.True(Minimap.instance.m_pinRedraws > redraws);
        wolf.GetComponent<ZNetView>().GetZDO().Set("gr.ship.name", "Storm");
        Host.Run(110);
        // A rename replaces the pin with a new object under the new name.
        Assert.DoesNotContain(wolfPin, Pins);
        Assert.Contains(Pins, pin => pin.m_name == "Storm");
        wolf.GetComponent<ZNetView>().GetZDO().Set("upgrade_mark", false);
        ZNetScene.instance.Destroy(unnamed.gameObject);
        Host.Run(110);
        // Removing the mark and destroying the ship both remove their pins.
        Assert.Empty(Pins);
    }

    [Fact]
    public void NewMapGetsThePinsAgain()
    {
        World.Galleon(new Vector3(100f, 30f, 0f), "Sea Wolf");
        Host.Run(110);
        Object.Destroy(Minimap.instance.gameObject);
        new GameObject("_Minimap").AddComponent<Minimap>();
        // A freshly created Minimap starts empty, and the pins return within 3 frames.
        Assert.Empty(Pins);
        Host.Run(3);
        Assert.Equal("Sea Wolf", Assert.Single(Pins).m_name);
    }

    [Fact]
    public void ClientPinsWhatTheServerSends()
    {
        using (World.Load(server: false))
        {
            ZNetPeer server = PeerSocket.Join(5L, "Server");
            var id = new ZDOID(5L, 7U);
            // The call is routed from server 5 to target 0, and the client pins it within 2
            // frames.
            PeerSocket.CallRouted(server, 5L, 0L, "GRShipBeacon.FleetPins", Snapshot(id, "Sea Wolf", new Vector3(50f, 30f, 50f)));
            Host.Run(2);
            Assert.Equal(("Sea Wolf", new Vector3(50f, 30f, 50f)), (Assert.Single(Pins).m_name, Pins[0].m_pos));

            // The same id sent from 999 is ignored, so the pin keeps its name.
            PeerSocket.CallRouted(server, 999L, 0L, "GRShipBeacon.FleetPins", Snapshot(id, "Fake", Vector3.zero));
            Host.Run(2);
            Assert.Equal("Sea Wolf", Assert.Single(Pins).m_name);

            // Losing the server removes the pins it sent.
            ZNet.instance.Disconnect(server);
            Host.Run(2);
            Assert.Empty(Pins);
        }
    }

    [Fact]
    public void MarkDescriptionTellsOfTheFleet()
    {
        // The description is checked with no NavigationMarkPatch postfix on ZNetScene.Awake and no
        // postfix at all on ApplyAllUpgrades.
        Assert.DoesNotContain(Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(ZNetScene), nameof(ZNetScene.Awake))).Postfixes,
            patch => patch.PatchMethod.DeclaringType == typeof(NavigationMarkPatch));
        Assert.Empty(Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(ShipUpgradeTable), nameof(ShipUpgradeTable.ApplyAllUpgrades))).Postfixes);

        const string key = "$item_upgrade_ship_galleon_mark_description_DO";
        Assert.Equal("Marks the galleon on every player's map. Name it to reach its deck through an unpaired portal with the same tag.",
            Localization.instance.Localize(key));
        Localization.instance.SetupLanguage("Ukrainian");
        // The translations are checked only by their opening sentence.
        Assert.StartsWith("Позначає галеон на мапі всіх гравців.", Localization.instance.Localize(key));
        Localization.instance.SetupLanguage("Russian");
        Assert.StartsWith("Отмечает галеон на карте всех игроков.", Localization.instance.Localize(key));
    }
}
