/*
 * Stand-in for the game's main scene and its own prefabs. GameScene.Start loads a world the way
 * the scene does: the network session (ZNet, which makes ZDOMan and ZRoutedRpc), the prefab
 * registry (ZNetScene, whose Awake the mods extend), the world systems, the map and the HUD, the
 * language, then the local player unless the server is dedicated. GameScene.Stop tears it down.
 * The terrain is a round island of 40 m at height 32 in a sea 20 m deep; a run may set its own.
 */
using System.Collections.Generic;
using UnityEngine;

public static class GameScene
{
    private static readonly List<GameObject> Loaded = new List<GameObject>();
    private static List<GameObject> prefabs;

    public static void Start(bool server = true, bool dedicated = false)
    {
        ZNet.m_isServer = server;
        ZNet.m_isDedicated = dedicated;
        // Unity's Application.isBatchMode is read-only and comes from how the player was launched;
        // this stub lets the scene set it to match a dedicated server.
        Application.isBatchMode = dedicated;
        WorldGenerator.instance = new WorldGenerator((x, z) => x * x + z * z < 1600f ? 32f : 10f);

        Add("_ZNet").AddComponent<ZNet>();
        GameObject root = new GameObject("_NetSceneRoot");
        root.SetActive(false);
        root.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs ??= Prefabs());
        Loaded.Add(root);
        root.SetActive(true);
        GameObject main = Add("_GameMain");
        main.AddComponent<Game>().m_portalPrefabs.Add(prefabs.Find(prefab => prefab.name == "portal_wood"));
        main.AddComponent<ZoneSystem>();
        main.AddComponent<RandEventSystem>();
        main.AddComponent<MonoUpdaters>();
        Add("_Minimap").AddComponent<Minimap>();
        GameObject hud = Add("_Hud");
        hud.AddComponent<Hud>();
        hud.AddComponent<MessageHud>();
        hud.AddComponent<TextInput>();
        hud.AddComponent<Chat>();
        Localization.instance.SetupLanguage("English");
        if (!dedicated) Game.instance.SpawnPlayer(new Vector3(0f, 32f, 0f));
    }

    public static void Stop()
    {
        if (Player.m_localPlayer) Object.Destroy(Player.m_localPlayer.gameObject);
        for (int i = Loaded.Count - 1; i >= 0; i--) Object.Destroy(Loaded[i]);
        Loaded.Clear();
        Engine.UnloadScene();
        WorldGenerator.instance = null;
    }

    private static GameObject Add(string name)
    {
        var created = new GameObject(name);
        Loaded.Add(created);
        return created;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    /// <summary>The game's own prefabs: the player, a Karve, the wooden portal, a club and creatures.</summary>
    private static List<GameObject> Prefabs()
    {
        GameObject player = Engine.Asset("Player");
        player.layer = LayerMask.NameToLayer("character");
        player.AddComponent<ZNetView>().m_persistent = false;
        player.AddComponent<Rigidbody>();
        CapsuleCollider body = player.AddComponent<CapsuleCollider>();
        body.center = Vector3.up;
        body.radius = 0.4f;
        player.AddComponent<Player>().m_health = 100f;

        GameObject karve = Engine.Asset("Karve");
        karve.layer = LayerMask.NameToLayer("vehicle");
        karve.AddComponent<ZNetView>();
        karve.AddComponent<Rigidbody>();
        karve.AddComponent<ZSyncTransform>();
        BoxCollider hull = Child(karve, "FloatCollider").AddComponent<BoxCollider>();
        hull.size = new Vector3(3f, 1.5f, 9f);
        hull.isTrigger = true;
        Child(karve, "piece_chest").AddComponent<Container>();
        karve.AddComponent<Ship>().m_floatCollider = hull;

        GameObject club = Engine.Asset("Club");
        club.AddComponent<ZNetView>();
        club.AddComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_blunt = 12f;
        var built = new List<GameObject> { player, karve, Portal(), club };
        foreach ((string name, float health, bool boss, float radius) in new[] { ("Serpent", 800f, false, 1f), ("Boar", 20f, false, 0.5f), ("Greydwarf", 40f, false, 0.4f), ("Eikthyr", 800f, true, 1.2f) })
        {
            GameObject creature = Engine.Asset(name);
            creature.layer = LayerMask.NameToLayer("character");
            creature.AddComponent<ZNetView>();
            creature.AddComponent<Rigidbody>().isKinematic = true;
            CapsuleCollider shape = creature.AddComponent<CapsuleCollider>();
            shape.radius = radius;
            shape.height = radius * 3f;
            shape.center = Vector3.up * radius * 1.5f;
            Character character = name == "Greydwarf" ? creature.AddComponent<Humanoid>() : creature.AddComponent<Character>();
            character.m_name = "$enemy_" + name.ToLowerInvariant();
            character.m_health = health;
            character.m_boss = boss;
            character.m_staggerTime = 1f;
            if (character is Humanoid humanoid)
            {
                humanoid.m_defaultItems = new[] { club };
                creature.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = club });
            }
            built.Add(creature);
        }
        return built;
    }

    /// <summary>The wooden portal: its model, and the target-found effect of sparks, flames, glow and light.</summary>
    private static GameObject Portal()
    {
        var fire = new Color(1f, 0.55f, 0.15f);
        GameObject portal = Engine.Asset("portal_wood");
        portal.layer = LayerMask.NameToLayer("piece");
        portal.AddComponent<ZNetView>();
        portal.AddComponent<BoxCollider>().size = new Vector3(3f, 4f, 0.5f);
        var model = Child(portal, "model").AddComponent<Renderer>();
        // Unity's Material has no constructor that takes a name and property names; this stub's
        // Material does.
        model.sharedMaterial = new Material("portal_wood", "_EmissionColor");

        GameObject found = Child(portal, "TargetFound");
        found.transform.localPosition = Vector3.up * 2f;
        EffectFade fade = found.AddComponent<EffectFade>();
        ParticleSystem sparks = Child(found, "Sparks").AddComponent<ParticleSystem>();
        // Unity's obsolete ParticleSystem.startColor is a plain Color, with gradients set on the
        // main module; this stub takes a MinMaxGradient directly.
        sparks.startColor = new ParticleSystem.MinMaxGradient(fire, Color.white);
        sparks.gameObject.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material("portal_sparcs", "_TintColor");
        ParticleSystem flames = Child(found, "Flames").AddComponent<ParticleSystem>();
        flames.startColor = new ParticleSystem.MinMaxGradient(fire);
        // Unity keeps this radius in the particle system's shape module, not on ParticleSystem
        // itself as this stub does.
        flames.shapeRadius = 1.2f;
        var flame = new Material("portal_flame", "_Color") { shaderKeywords = new[] { "_COLOROVERLAY_ON" } };
        flames.gameObject.AddComponent<ParticleSystemRenderer>().sharedMaterial = flame;
        var glow = Child(found, "Glow").AddComponent<Renderer>();
        glow.sharedMaterial = new Material("portal_glow", "_Color", "_EmissionColor");
        glow.sharedMaterial.SetColor(Shader.PropertyToID("_EmissionColor"), fire);
        Light light = Child(found, "Light").AddComponent<Light>();
        light.color = fire;
        light.intensity = 2f;

        GameObject connected = Engine.Asset("vfx_portal_connected");
        connected.AddComponent<Light>().color = fire;
        TeleportWorld teleport = portal.AddComponent<TeleportWorld>();
        teleport.m_model = model;
        teleport.m_target_found = fade;
        teleport.m_connected.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = connected } };
        return portal;
    }
}
