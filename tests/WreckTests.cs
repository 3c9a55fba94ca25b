/*
 * Jobs 23 and 24: sea folk gather at unlooted wrecks near players, and a dying sea folk may drop
 * a galleon draught.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using JalneTix.Wrecks;
using UnityEngine;
using Xunit;

/// <summary>
/// Checks the wreck encounters and draught drops that the loaded plugin adds to the shared host
/// world. Each test places players, wrecks or creatures, lets the host run some frames, then reads
/// ZDOs, the captured log, sent packages or drop lists. Sailor stands in a joined player,
/// FolkAround counts the sea folk near a point, and Setting reaches the plugin's live
/// configuration. The drop tests set the draught chance back in finally blocks, since the world and
/// its settings outlive each test.
/// </summary>
public class WreckTests : WorldTest
{
    /// <summary>
    /// FolkAround matches ZDOs by the stable hash of these prefab names.
    /// </summary>
    private static readonly string[] Folk = { "CatFish_RtD", "Reptile_RtD", "MirLizard_RtD", "MirRake_RtD" };
    private readonly World world;

    public WreckTests(World world) { this.world = world; }

    /// <summary>
    /// Bind on a section and key the plugin has already bound returns that existing entry, so
    /// writing Value changes the running setting.
    /// </summary>
    private static ConfigEntry<T> Setting<T>(string section, string key, T value) =>
        Chainloader.PluginInfos["calvetro.jalnetix"].Instance.Config.Bind(section, key, value, "");

    /// <summary>A peer whose character stands at a place.</summary>
    private static ZNetPeer Sailor(long uid, Vector3 at)
    {
        // A character ZDO owned by the peer and announced through CharacterID makes the host treat
        // that point as where the player stands.
        ZNetPeer peer = PeerSocket.Join(uid);
        ZDO character = ZDOMan.instance.CreateNewZDO(at, "Player".GetStableHashCode());
        character.SetOwner(uid);
        PeerSocket.Call(peer, "CharacterID", character.m_uid);
        return peer;
    }

    private static List<ZDO> FolkAround(Vector3 center)
    {
        var found = new List<ZDO>();
        // Collects ZDOs from the center's zone and its neighbours, then keeps only sea folk within
        // 25 units on the flat.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center), new SimulationDistance(1, 0, false), found);
        return found.Where(zdo => Folk.Any(name => name.GetStableHashCode() == zdo.GetPrefab()) && Flat(zdo.GetPosition(), center) < 25f).ToList();
    }

    /// <summary>
    /// Height is ignored: (3, 9, 4) against the origin gives 5.
    /// </summary>
    private static float Flat(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude;

    [Fact]
    public void SeaFolkGatherAtAnUnlootedWreck()
    {
        ZNetPeer sailor = Sailor(111L, new Vector3(500f, 30f, 500f));
        var center = new Vector3(550f, 30f, 500f);
        // The wreck is 50 units east of the sailor.
        ZDO wreck = World.Spawn("ShipwreckFloatingShipFull_DO", center).GetComponent<ZNetView>().GetZDO();
        Host.Run(60);

        List<ZDO> folk = FolkAround(center);
        // A full wreck draws from 2 to 4 sea folk.
        Assert.InRange(folk.Count, 2, 4);
        foreach (ZDO one in folk)
        {
            Assert.Equal(111L, one.GetOwner());
            // Each spawned creature is owned by the nearby peer and must reach that peer in a
            // ZDOData package with that owner.
            Assert.True(World.Holds(sailor, one.m_uid, 111L));
            // The ring is 8 to 20 units from the wreck; the extra 0.01 allows for float rounding.
            Assert.InRange(Flat(one.GetPosition(), center), 8f, 20.01f);
            Assert.True(ZoneSystem.instance.m_waterLevel - WorldGenerator.instance.GetHeight(one.GetPosition().x, one.GetPosition().z) >= 5f);
            // No two folk stand closer than 3 units.
            Assert.All(folk.Where(other => other != one), other => Assert.True(Flat(one.GetPosition(), other.GetPosition()) >= 3f));
        }
        Assert.True(wreck.GetBool("gr.wreck.encounter"));
        Assert.Contains(world.Log, line => line.StartsWith($"Info Wreck encounter at {wreck.m_uid} (550, 500): {folk.Count} sea folk for peer 111."));
        // The wreck is flagged, so 100 more frames add no folk.
        Host.Run(100);
        Assert.Equal(folk.Count, FolkAround(center).Count);
    }

    [Fact]
    public void WreckRules()
    {
        Sailor(112L, new Vector3(-500f, 30f, 500f));
        ZDO Wreck(string part, Vector3 at) => World.Spawn("ShipwreckFloatingShip" + part + "_DO", at).GetComponent<ZNetView>().GetZDO();

        // Bow and stern wrecks take the partial sizes; a minimum above the maximum is the size.
        ConfigEntry<int> min = Setting("Wrecks - Encounters", "Partial group minimum", 1), max = Setting("Wrecks - Encounters", "Partial group maximum", 3);
        // A minimum of 4 above a maximum of 2 should give exactly 4.
        min.Value = 4;
        max.Value = 2;
        var bow = new Vector3(-450f, 30f, 500f);
        Wreck("Front", bow);
        Host.Run(60);
        // The settings are set back before the count; the folk were spawned during the run.
        min.Value = 1;
        max.Value = 3;
        Assert.Equal(4, FolkAround(bow).Count);

        // Killed, too far, or with enough live folk near: none.
        var killed = new Vector3(-500f, 30f, 440f);
        // A wreck carrying this flag counts as killed.
        Wreck("Back", killed).Set("HH_Shipwreck_Killed", true);
        var far = new Vector3(-500f, 30f, 600f);
        // This wreck is 100 units from the sailor, while the others in this test are 50 away.
        Wreck("Full", far);
        var guarded = new Vector3(-550f, 30f, 500f);
        Wreck("Full", guarded);
        // Four catfish at 10, 14, 18 and 22 units east of the wreck, all inside the 25-unit count.
        for (int i = 0; i < 4; i++) World.Spawn("CatFish_RtD", guarded + new Vector3(10f + i * 4f, 0f, 0f));
        // Counted before the run, so any spawn at the guarded wreck would change it.
        int guards = FolkAround(guarded).Count;
        Host.Run(60);
        Assert.Empty(FolkAround(killed));
        Assert.Empty(FolkAround(far));
        Assert.Equal(guards, FolkAround(guarded).Count);

        // In water too shallow the wreck waits, unflagged, and is tried again.
        WorldGenerator deep = WorldGenerator.instance;
        // Flat terrain at 28 everywhere leaves too little water under any spot.
        WorldGenerator.instance = new WorldGenerator((x, z) => 28f);
        var shoal = new Vector3(-500f, 30f, 550f);
        ZDO waiting = Wreck("Full", shoal);
        Host.Run(60);
        Assert.False(waiting.GetBool("gr.wreck.encounter"));
        WorldGenerator.instance = deep;
        Host.Run(60);
        // Once the deep generator is back, the same wreck gets its encounter, so it was tried
        // again.
        Assert.True(waiting.GetBool("gr.wreck.encounter"));
    }

    private static List<string> Drops() => UnityEngine.Object.FindObjectsOfType<ItemDrop>().Select(drop => Utils.GetPrefabName(drop.gameObject)).ToList();

    private static void Kill(string prefab, long owner = 0L)
    {
        Character creature = World.Spawn(prefab, new Vector3(0f, 30f, -60f)).GetComponent<Character>();
        if (owner != 0L) creature.GetComponent<ZNetView>().GetZDO().SetOwner(owner);
        creature.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1000f } });
        // With another owner set, the drop handler is called directly after the damage.
        if (owner != 0L) creature.GetComponent<CharacterDrop>().OnDeath();
        Host.Run(1);
    }

    [Fact]
    public void DyingSeaFolkDropsOneDraught()
    {
        ConfigEntry<float> chance = Setting("Wrecks - Draught drops", "Draught chance", 20f);
        try
        {
            chance.Value = 100f;
            Kill("Reptile_RtD");
            // Every draught variant counts as one name, so the list must hold a club and exactly
            // one draught.
            Assert.Equal(new[] { "Club", "DraughtShip" }, Drops().Select(name => name.StartsWith("DraughtShip") ? "DraughtShip" : name).OrderBy(name => name));

            foreach (string prefab in new[] { "Greydwarf", "CatFish_RtD" })
            {
                // A greydwarf is not sea folk, and the catfish belongs to another peer; neither
                // may add a second draught.
                Kill(prefab, prefab == "CatFish_RtD" ? 4242L : 0L);
                Assert.Single(Drops(), name => name.StartsWith("DraughtShip"));
            }

            chance.Value = 0f;
            Kill("MirRake_RtD");
            Assert.Single(Drops(), name => name.StartsWith("DraughtShip"));

            // A second drop list of the same creature adds nothing.
            chance.Value = 100f;
            CharacterDrop drop = World.Spawn("MirLizard_RtD", new Vector3(0f, 30f, -70f)).GetComponent<CharacterDrop>();
            Assert.Contains(drop.GenerateDropList(), item => item.Key.name.StartsWith("DraughtShip"));
            // The second list from the same creature must hold no draught.
            Assert.DoesNotContain(drop.GenerateDropList(), item => item.Key.name.StartsWith("DraughtShip"));
        }
        finally { chance.Value = 20f; }
    }

    [Fact]
    public void WeightedPickAtItsEdges()
    {
        ConfigEntry<float> chance = Setting("Wrecks - Draught drops", "Draught chance", 20f);
        chance.Value = 100f;
        try
        {
            // Range(0, 140) gives 0 to 139, so these picks test the first and last value of the
            // hull range, the first of the sail range and the last value overall.
            foreach ((int pick, string draught) in new[] { (0, "DraughtShipHull_DO"), (8, "DraughtShipHull_DO"), (9, "DraughtShipSail_DO"), (139, "DraughtShipRepair_DO") })
            {
                // Finds a seed whose first Range(0, 140) draw gives the wanted pick.
                int seed = Enumerable.Range(0, 100000).First(candidate =>
                {
                    UnityEngine.Random.InitState(candidate);
                    return UnityEngine.Random.Range(0, 140) == pick;
                });
                CharacterDrop drop = World.Spawn("CatFish_RtD", new Vector3(0f, 30f, -80f)).GetComponent<CharacterDrop>();
                // With the creature's own drops removed, the list holds only the draught.
                drop.m_drops.Clear();
                UnityEngine.Random.InitState(seed);
                Assert.Equal(draught, drop.GenerateDropList().Single().Key.name);
            }
        }
        finally { chance.Value = 20f; }
    }
}
