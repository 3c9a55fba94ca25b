/*
 * Jobs 9 and 10: a Galleon packed at the Open Shipyard and built again keeps its upgrades, cargo
 * and name; Path of Valheiman's automatic doors leave its anchor lever alone.
 */
using System.Linq;
using PassiveTree;
using UnityEngine;
using Xunit;

public class CrateTests : WorldTest
{
    /// <summary>
    /// The hold is the Container on the ship's child named piece_chest; on a ship without that
    /// child, Find gives null and this throws.
    /// </summary>
    private static Inventory Hold(Ship ship) => ship.transform.Find("piece_chest").GetComponent<Container>().GetInventory();

    private static ZDO Zdo(Ship ship) => ship.GetComponent<ZNetView>().GetZDO();

    [Fact]
    public void PackedGalleonKeepsUpgradesCargoAndName()
    {
        Ship ship = World.Galleon(new Vector3(0f, 30f, 70f), "Sea Wolf");
        Hold(ship).AddItem(ZNetScene.instance.GetPrefab("CannonballIron_DO"), 5);

        // Pack turns the ship into a crate item, and Build places a galleon from it at a new spot;
        // 75 steps run before the asserts read the rebuilt ship's ZDO.
        ItemDrop.ItemData crate = Conveniences.OpenShipyard.Pack(ship);
        Ship built = Conveniences.OpenShipyard.Build(crate, new Vector3(60f, 30f, 90f), Quaternion.identity);
        Host.Run(75);

        Assert.False(ship);
        Assert.True(Zdo(built).GetBool("upgrade_mark"));
        Assert.Equal(5, Hold(built).CountItems("CannonballIron_DO"));
        Assert.Equal(new Vector3(60f, 30f, 90f), Zdo(built).GetPosition());
        Assert.Equal("Sea Wolf", Zdo(built).GetString("gr.ship.name"));
        // The gr.ship.restore key must be empty once building is done, whether the name came back,
        // as here, or not, as in both tests below.
        Assert.Equal("", Zdo(built).GetString("gr.ship.restore"));
        Assert.Equal("Ship name restored from the crate.", World.LastMessage);
    }

    [Fact]
    public void NameTakenMeanwhileLeavesTheGalleonUnnamed()
    {
        ItemDrop.ItemData crate = Conveniences.OpenShipyard.Pack(World.Galleon(new Vector3(0f, 30f, 70f), "Storm"));
        // STORM differs from Storm only in case, so the name clash this test expects ignores case.
        Ship other = World.Galleon(new Vector3(-60f, 30f, 70f), "STORM");
        Ship built = Conveniences.OpenShipyard.Build(crate, new Vector3(60f, 30f, 90f), Quaternion.identity);
        Host.Run(75);

        Assert.Equal("", Zdo(built).GetString("gr.ship.name"));
        Assert.Equal("", Zdo(built).GetString("gr.ship.restore"));
        Assert.Equal("Another ship already has that name.", World.LastMessage);
    }

    [Fact]
    public void CrateWithoutTheDataBuildsAPlainGalleon()
    {
        Ship ship = World.Galleon(new Vector3(0f, 30f, 70f), "Gull");
        Hold(ship).AddItem(ZNetScene.instance.GetPrefab("CannonballIron_DO"), 5);
        ItemDrop.ItemData crate = Conveniences.OpenShipyard.Pack(ship);
        // Every custom data key that starts with gr. is removed, which must leave a galleon with
        // no upgrade flag and an empty hold.
        foreach (string key in crate.m_customData.Keys.Where(key => key.StartsWith("gr.")).ToList()) crate.m_customData.Remove(key);
        Ship built = Conveniences.OpenShipyard.Build(crate, new Vector3(60f, 30f, 90f), Quaternion.identity);
        Host.Run(75);

        Assert.False(Zdo(built).GetBool("upgrade_mark"));
        Assert.Empty(Hold(built).GetAllItems());
        Assert.Equal("", Zdo(built).GetString("gr.ship.restore"));
    }

    [Fact]
    public void OtherShipsGoTheShipyardsOwnWay()
    {
        Ship karve = World.Spawn("Karve", new Vector3(0f, 30f, 70f)).GetComponent<Ship>();
        Host.Run(1);
        Hold(karve).AddItem(ZNetScene.instance.GetPrefab("CannonballIron_DO"), 5);
        ItemDrop.ItemData crate = Conveniences.OpenShipyard.Pack(karve);
        Ship built = Conveniences.OpenShipyard.Build(crate, new Vector3(60f, 30f, 90f), Quaternion.identity);
        Host.Run(5);

        // A Karve's crate must hold only the pt.ship key and none of the gr. keys, and the rebuilt
        // Karve comes back with an empty hold.
        Assert.Equal(new[] { "pt.ship" }, crate.m_customData.Keys);
        Assert.Equal("Karve", Utils.GetPrefabName(built.gameObject));
        Assert.Empty(Hold(built).GetAllItems());
    }

    [Fact]
    public void AutomaticDoorsLeaveTheAnchorLeverAlone()
    {
        Player player = Player.m_localPlayer;
        Ship ship = World.Spawn("ShipGalleon_DO", new Vector3(0f, 30f, 70f)).GetComponent<Ship>();
        Zdo(ship).Set("upgrade_anchor", true);
        Host.Run(1);
        Door lever = ship.transform.Find("Upgrades/Anchor/AnchorToggle").GetComponent<Door>();
        // A door built in code: its ZNetView's Awake gets no ZDO handed in by ZNetScene, so it
        // creates a new one at the door's position, one unit right of the lever.
        var door = new GameObject("wood_door");
        door.transform.position = lever.transform.position + Vector3.right;
        door.AddComponent<ZNetView>();
        door.AddComponent<Door>();

        // The player stands 0.5 units from both the lever and the door, so the two differ only in
        // kind, not in distance.
        player.transform.position = lever.transform.position + Vector3.right * 0.5f;
        Host.Run(2);

        // The door is expected to move to state 1 while the lever keeps state 0.
        Assert.Equal(1, door.GetComponent<Door>().GetState());
        Assert.Equal(0, lever.GetState());
    }
}
