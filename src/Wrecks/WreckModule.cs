/*
 * The host spawns sea folk near unlooted shipwrecks. Once a second, Tick searches the zones around
 * the host's own player and each ready peer's player for floating wreck ZDOs within the configured
 * radius. Each wreck is handled at most once per tick. A wreck with neither the killed nor the
 * encounter flag gets a group sized from the full or partial settings. The group is skipped if
 * enough live sea folk are already nearby or deep enough water can't be found. Otherwise the wreck
 * is flagged so it never spawns again, and the creatures are spawned and handed to the peer whose
 * player triggered it. Shared list and array buffers are reused across calls and cleared after
 * each use.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace JalneTix.Wrecks;

/// Sea folk congregate around unlooted shipwrecks.
///
/// The host polls the ZDOs around each connected player once a second and spawns
/// one group per wreck, handing its members to that player.
internal static class WreckModule
{
    /// <summary>
    /// Set in Bind from the Artisan version check. It gates both Tick and the DraughtDrops patch.
    /// </summary>
    internal static bool Supported { get; private set; }

    private const string Encounters = "Wrecks - Encounters";
    private const int MaxGroupSize = 12;
    private const float NearbyFolkRadius = 40f;
    private const float MinDepth = 5f;

    /// <summary>
    /// Compared against ZDO prefab ids. Full selects the full-group settings, while Front and Back
    /// use the partial ones.
    /// </summary>
    private static readonly int Full = "ShipwreckFloatingShipFull_DO".GetStableHashCode();
    private static readonly int Front = "ShipwreckFloatingShipFront_DO".GetStableHashCode();
    private static readonly int Back = "ShipwreckFloatingShipBack_DO".GetStableHashCode();
    /// <summary>
    /// Both keys are bool fields on the wreck ZDO. A wreck with either set is skipped. EncounterKey
    /// is written in TryEncounter, which limits each wreck to one group.
    /// </summary>
    private static readonly int KilledKey = "HH_Shipwreck_Killed".GetStableHashCode();
    private static readonly int EncounterKey = "gr.wreck.encounter".GetStableHashCode();

    private static readonly int[] FolkHashes =
    {
        "CatFish_RtD".GetStableHashCode(),
        "Reptile_RtD".GetStableHashCode(),
        "MirLizard_RtD".GetStableHashCode(),
        "MirRake_RtD".GetStableHashCode(),
    };

    /// <summary>
    /// Filled in Tick in the same order as FolkHashes. After that, TryEncounter picks from it
    /// without null checks.
    /// </summary>
    private static readonly GameObject?[] FolkPrefabs = new GameObject?[FolkHashes.Length];
    private static readonly List<ZDO> NearbyWrecks = new();
    private static readonly List<ZDO> NearbyFolk = new();
    /// <summary>
    /// Stops a wreck that lies near two players from spawning two groups in the same tick. It is
    /// cleared at the end of Tick.
    /// </summary>
    private static readonly HashSet<ZDOID> CheckedWrecks = new();
    private static readonly Vector3[] SpawnPoints = new Vector3[MaxGroupSize];

    private static ConfigEntry<bool>? enabled;
    private static ConfigEntry<int> fullMin = null!;
    private static ConfigEntry<int> fullMax = null!;
    private static ConfigEntry<int> partialMin = null!;
    private static ConfigEntry<int> partialMax = null!;
    private static ConfigEntry<float> radius = null!;
    private static float nextCheck;
    /// <summary>
    /// Records which ZNetScene the cached prefabs came from. A new scene forces them to be looked
    /// up again.
    /// </summary>
    private static ZNetScene? prefabScene;
    private static bool prefabsReady;

    internal static void Bind(ConfigFile config)
    {
        Supported = Plugin.SupportsArtisan("Wreck encounters and draught drops");
        enabled = BindAdmin(config, Encounters, "Enabled", true, "Spawn sea folk near unlooted shipwrecks.");
        // Limits every group size to 1–12. That keeps a group within the MaxGroupSize slots of
        // SpawnPoints.
        var count = new AcceptableValueRange<int>(1, MaxGroupSize);
        fullMin = BindAdmin(config, Encounters, "Full group minimum", 2,
            "Minimum group size at a full shipwreck.", count);
        fullMax = BindAdmin(config, Encounters, "Full group maximum", 4,
            "Maximum group size at a full shipwreck.", count);
        partialMin = BindAdmin(config, Encounters, "Partial group minimum", 1,
            "Minimum group size at a bow or stern wreck.", count);
        partialMax = BindAdmin(config, Encounters, "Partial group maximum", 3,
            "Maximum group size at a bow or stern wreck.", count);
        radius = BindAdmin(config, Encounters, "Radius", 80f,
            "Player distance in metres that triggers a wreck encounter.",
            new AcceptableValueRange<float>(10f, 160f));
        DraughtDrops.Bind(config);
    }

    /// <summary>
    /// Every entry from this helper is marked IsAdminOnly. DraughtDrops uses it for its chance
    /// setting too.
    /// </summary>
    internal static ConfigEntry<T> BindAdmin<T>(
        ConfigFile config,
        string section,
        string name,
        T value,
        string help,
        AcceptableValueBase? limits = null) =>
        config.Bind(section, name, value, new ConfigDescription(help, limits, new ConfigurationManagerAttributes { IsAdminOnly = true }));

    internal static bool IsSeaFolk(int prefab)
    {
        foreach (var hash in FolkHashes)
        {
            if (prefab == hash)
            {
                return true;
            }
        }
        return false;
    }

    internal static void Tick()
    {
        var net = ZNet.instance;
        var scene = ZNetScene.instance;
        // Only the server with all world systems present does any work. Clients and early frames
        // return here.
        if (!Supported || !enabled.Value || !net || !net.IsServer() || !scene
            || !ZoneSystem.instance || WorldGenerator.instance == null)
        {
            return;
        }

        // Unscaled time keeps the once-per-second pace independent of the game's time scale.
        var now = Time.unscaledTime;
        if (now < nextCheck)
        {
            return;
        }
        nextCheck = now + 1f;

        if (prefabScene != scene)
        {
            prefabScene = scene;
            prefabsReady = false;
        }
        // If any sea folk prefab is not registered yet, the method returns, and all four are
        // looked up again a second later.
        if (!prefabsReady)
        {
            for (var i = 0; i < FolkPrefabs.Length; i++)
            {
                FolkPrefabs[i] = scene.GetPrefab(FolkHashes[i]);
                if (!FolkPrefabs[i])
                {
                    return;
                }
            }
            prefabsReady = true;
        }

        var distance = radius.Value;
        // Zones are 64 m wide. A radius of 80 gives ceil(1.25) = 2, so the search reaches two
        // zones out from the player's zone.
        var sectors = new SimulationDistance(Mathf.CeilToInt(distance / 64f), 0, true);
        var man = ZDOMan.instance;

        // The host's own player is checked against its session id. Peers are checked against their
        // uid, and only when ready and connected.
        CheckNearPlayer(man, net.LocalPlayerCharacterID, ZDOMan.GetSessionID(), distance * distance,
            sectors);
        foreach (var peer in net.GetPeers())
        {
            if (peer.IsReady() && peer.m_socket.IsConnected())
            {
                CheckNearPlayer(man, peer.m_characterID, peer.m_uid, distance * distance, sectors);
            }
        }
        CheckedWrecks.Clear();
    }

    private static void CheckNearPlayer(
        ZDOMan man,
        ZDOID character,
        long peer,
        float rangeSq,
        SimulationDistance sectors)
    {
        var player = man.GetZDO(character);
        // Skips a player whose ZDO is missing or not owned by the given peer. Spawned folk only go
        // to the peer that owns that player.
        if (player == null || player.GetOwner() != peer)
        {
            return;
        }

        var playerPosition = player.GetPosition();
        man.FindSectorObjects(ZoneSystem.GetZone(playerPosition), sectors, NearbyWrecks);
        foreach (var wreck in NearbyWrecks)
        {
            var prefab = wreck.GetPrefab();
            if (prefab != Full && prefab != Front && prefab != Back)
            {
                continue;
            }
            if (wreck.GetBool(KilledKey) || wreck.GetBool(EncounterKey))
            {
                continue;
            }

            var center = wreck.GetPosition();
            // The radius check is a full 3D distance. Add returns false for a wreck already
            // handled this tick.
            if ((center - playerPosition).sqrMagnitude > rangeSq || !CheckedWrecks.Add(wreck.m_uid))
            {
                continue;
            }
            TryEncounter(man, wreck, center, prefab == Full, peer);
        }
        NearbyWrecks.Clear();
    }

    private static void TryEncounter(ZDOMan man, ZDO wreck, Vector3 center, bool full, long peer)
    {
        var minimum = full ? fullMin.Value : partialMin.Value;
        var maximum = full ? fullMax.Value : partialMax.Value;
        // The integer Random.Range excludes its upper bound, hence the +1. Max covers a minimum
        // above the maximum: with min 4 and max 2 the call is Range(4, 5), which always gives 4.
        var size = Random.Range(minimum, Mathf.Max(minimum, maximum) + 1);
        // When either check fails, the wreck is not flagged. It is tried again, with a new size,
        // on the next tick in range.
        if (HasNearbyGroup(man, center, size) || !FindSpawnPoints(center, size))
        {
            return;
        }

        // A wreck owned by another peer gets its flag through ZDOExtraData, and its sector is
        // marked dirty. An unowned or host-owned wreck is set directly.
        if (wreck.HasOwner() && !wreck.IsOwner())
        {
            ZDOExtraData.Set(wreck.m_uid, EncounterKey, 1);
            man.SetDirtySector(wreck);
        }
        else
        {
            wreck.Set(EncounterKey, true);
        }

        for (var i = 0; i < size; i++)
        {
            var folk = FolkPrefabs[Random.Range(0, FolkPrefabs.Length)]!;
            var rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            var clone = Object.Instantiate(folk, SpawnPoints[i], rotation);
            // A 20% chance gives level 2; otherwise the creature is level 1.
            clone.GetComponent<Character>().SetLevel(Random.value < 0.2f ? 2 : 1);

            var zdo = clone.GetComponent<ZNetView>().GetZDO();
            // Ownership goes to the peer near the wreck, and the ZDO is force-sent to that peer so
            // it runs the creature.
            if (zdo.GetOwner() != peer)
            {
                zdo.SetOwner(peer);
                man.ForceSendZDO(peer, zdo.m_uid);
            }
        }

        Plugin.Log.LogInfo(
            $"Wreck encounter at {wreck.m_uid} ({center.x:0}, {center.z:0}): {size} sea folk for peer {peer}.");
    }

    /// <summary>
    /// Counts sea folk in the wreck's zone and its neighbours that are within 40 m horizontally and
    /// have health above 0. A missing health value defaults to 1, which counts as alive. It returns
    /// true only when the count reaches size. For example, with size 3 and two live folk nearby, it
    /// returns false and all three still spawn.
    /// </summary>
    private static bool HasNearbyGroup(ZDOMan man, Vector3 center, int size)
    {
        man.FindSectorObjects(
            ZoneSystem.GetZone(center),
            new SimulationDistance(1, 0, true),
            NearbyFolk);
        var count = 0;
        foreach (var zdo in NearbyFolk)
        {
            if (!IsSeaFolk(zdo.GetPrefab()))
            {
                continue;
            }
            var offset = zdo.GetPosition() - center;
            if (offset.x * offset.x + offset.z * offset.z > NearbyFolkRadius * NearbyFolkRadius
                || zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f)
            {
                continue;
            }
            if (++count >= size)
            {
                break;
            }
        }
        NearbyFolk.Clear();
        return count >= size;
    }

    /// <summary>
    /// Makes up to size × 12 random tries on a ring 8–20 m from the wreck, one metre below water
    /// level. For size 4 that is 48 tries. Accepted points fill SpawnPoints from index 0, and
    /// TryEncounter reads them. It returns true only when all size points were found.
    /// </summary>
    private static bool FindSpawnPoints(Vector3 center, int size)
    {
        var zones = ZoneSystem.instance;
        var waterLevel = zones.m_waterLevel;
        var found = 0;

        for (var attempt = 0; attempt < size * 12; attempt++)
        {
            var angle = Random.Range(0f, Mathf.PI * 2f);
            var distance = Random.Range(8f, 20f);
            var position = new Vector3(
                center.x + Mathf.Cos(angle) * distance,
                waterLevel - 1f,
                center.z + Mathf.Sin(angle) * distance);
            // Where the ground height isn't available from the zone system, the world generator's
            // height is used instead.
            if (!zones.GetGroundHeight(position, out var ground))
            {
                ground = WorldGenerator.instance.GetHeight(position.x, position.z);
            }
            // The water must be at least 5 m deep. With water at 30 and ground at 27, the depth is
            // 3, so the point is rejected.
            if (waterLevel - ground < MinDepth)
            {
                continue;
            }

            // Keep group members visibly separated.
            var separated = true;
            for (var i = 0; i < found; i++)
            {
                // A squared distance below 9 means the new point is within 3 m of an earlier one.
                if ((SpawnPoints[i] - position).sqrMagnitude < 9f)
                {
                    separated = false;
                    break;
                }
            }
            if (!separated)
            {
                continue;
            }

            SpawnPoints[found++] = position;
            if (found == size)
            {
                return true;
            }
        }
        return false;
    }
}
