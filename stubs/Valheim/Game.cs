/*
 * Stand-in for the game's world systems and interface: Game (portal prefabs, difficulty, player
 * stats), ZoneSystem (64 m zones, water level, ground height, global keys), WorldGenerator (the
 * height a run sets up), Localization, Minimap and its pins, Hud, MessageHud, the text box and
 * the interface panels a key press must not reach, and the liquid level.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using TMPro;
using UnityEngine;

public enum GlobalKeys { NoPortals, NoBossPortals, activeBosses, PlayerDamage, EnemyDamage }

public enum PlayerStatType { PortalsUsed, Deaths, EnemyKills }

public enum LiquidType { Water, Tar, All = 10 }

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_playerDamageRate = 1f;
    /// <summary>Extra damage enemies take per nearby player beyond the first, as the world's setting says.</summary>
    public static float m_difficultyScaleRange = 0.3f;

    public List<GameObject> m_portalPrefabs = new List<GameObject>();
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Damage dealt to an enemy shrinks with each other player near the position.</summary>
    public float GetDifficultyDamageScaleEnemy(Vector3 position)
    {
        int players = 0;
        foreach (Player player in Player.GetAllPlayers())
            if (Vector3.Distance(player.transform.position, position) < 100f) players++;
        return 1f / (1f + m_difficultyScaleRange * Math.Max(0, players - 1));
    }

    /// <summary>Spawns the local player at a point.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        Player player = Instantiate(ZNetScene.instance.GetPrefab("Player"), spawnPoint, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = player;
        return player;
    }

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerStats.TryGetValue(stat, out float value);
        m_playerStats[stat] = value + amount;
    }
}

/// <summary>Runs the fixed step of ships, then of the objects that sync their pose, then of characters.</summary>
public class MonoUpdaters : MonoBehaviour
{
    internal static readonly List<Ship> Ships = new List<Ship>();
    internal static readonly List<ZSyncTransform> Syncs = new List<ZSyncTransform>();
    internal static readonly List<Character> Characters = new List<Character>();

    private void FixedUpdate()
    {
        foreach (Ship ship in Ships.ToArray()) ship.CustomFixedUpdate(Time.fixedDeltaTime);
        foreach (ZSyncTransform sync in Syncs.ToArray()) sync.CustomFixedUpdate();
        foreach (Character character in Characters.ToArray()) character.CustomFixedUpdate();
    }
}

public class ZoneSystem : MonoBehaviour
{
    public const float ZoneSize = 64f;
    public const int ActiveArea = 2;
    public static ZoneSystem instance;

    public float m_waterLevel = 30f;
    private readonly Dictionary<GlobalKeys, float> m_globalKeys = new Dictionary<GlobalKeys, float>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i((int)Math.Floor((point.x + ZoneSize / 2f) / ZoneSize), (int)Math.Floor((point.z + ZoneSize / 2f) / ZoneSize));

    /// <summary>The terrain height below a point, when the world has terrain there.</summary>
    public bool GetGroundHeight(Vector3 point, out float height)
    {
        height = WorldGenerator.instance?.GetHeight(point.x, point.z) ?? 0f;
        return WorldGenerator.instance != null;
    }

    /// <summary>The highest solid surface below a point: colliders first, else the terrain.</summary>
    public bool FindFloor(Vector3 point, out float height)
    {
        int solids = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        if (Physics.Raycast(point + Vector3.up * 500f, Vector3.down, out RaycastHit hit, 1000f, solids, QueryTriggerInteraction.Ignore))
        {
            height = hit.point.y;
            return true;
        }
        return GetGroundHeight(point, out height);
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.ContainsKey(key);
    public bool GetGlobalKey(GlobalKeys key, out float value) => m_globalKeys.TryGetValue(key, out value);
}

/// <summary>The world's terrain: a height function of x and z that the world is generated from.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    private readonly Func<float, float, float> height;

    public WorldGenerator(Func<float, float, float> height) { this.height = height; }

    public float GetHeight(float wx, float wy) => height(wx, wy);
}

public static class Floating
{
    /// <summary>The sea's surface: the zone system's water level (the stand-in's sea has no waves).</summary>
    public static float GetLiquidLevel(Vector3 point, float waveFactor = 1f, LiquidType type = LiquidType.All) =>
        ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : -10000f;
}

public class Localization
{
    private static Localization m_instance;
    private Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance => m_instance ??= new Localization();

    /// <summary>The texts of each language the game ships, keyed without the leading '$'.</summary>
    public static readonly Dictionary<string, Dictionary<string, string>> Languages = new Dictionary<string, Dictionary<string, string>>
    {
        ["English"] = new Dictionary<string, string>
        {
            ["KEY_Use"] = "E", ["msg_blocked"] = "Blocked", ["msg_noteleport"] = "You can't teleport with that", ["msg_blockedbyboss"] = "Blocked by boss",
            ["piece_portal"] = "Portal", ["piece_portal_tag"] = "Tag", ["piece_portal_connected"] = "Connected", ["piece_portal_unconnected"] = "Not connected"
        },
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        Languages.TryGetValue(language, out Dictionary<string, string> texts);
        foreach (KeyValuePair<string, string> text in texts ?? Languages["English"]) m_translations[text.Key] = text.Value;
        return texts != null;
    }

    public string GetSelectedLanguage() => m_language;

    /// <summary>Replaces each $word with its translation; an unknown word stays as it is.</summary>
    public string Localize(string text)
    {
        var result = new System.Text.StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '$') { result.Append(text[i]); continue; }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string word = text.Substring(i + 1, end - i - 1);
            result.Append(m_translations.TryGetValue(word, out string translated) ? translated : "[" + word + "]");
            i = end - 1;
        }
        return result.ToString();
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save, m_checked, m_doubleSize;
        public long m_ownerID;
        public PlatformUserID m_author;
    }

    public static Minimap instance;

    public readonly List<PinData> m_pins = new List<PinData>();
    public readonly Dictionary<PinType, Sprite> m_icons = new Dictionary<PinType, Sprite>();
    /// <summary>How often the map has redrawn its pins.</summary>
    public int m_pinRedraws;
#pragma warning disable CS0414 // Read by mods through reflection.
    private bool m_hasGenerated;
#pragma warning restore CS0414
    private bool m_pinUpdateRequired;
    /// <summary>Whether the large map is open; a run opens it.</summary>
    public bool m_open;
    private readonly List<ZNet.PlayerInfo> m_tempPlayerInfo = new List<ZNet.PlayerInfo>();
    private readonly Dictionary<ZDOID, PinData> m_playerPins = new Dictionary<ZDOID, PinData>();

    private void Awake()
    {
        instance = this;
        foreach (PinType type in Enum.GetValues(typeof(PinType))) m_icons[type] = new Sprite { name = "mapicon_" + type };
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The map texture is generated on the first frame after the world loads.</summary>
    private void Update()
    {
        m_hasGenerated = true;
        UpdatePlayerPins(Time.deltaTime);
        if (!m_pinUpdateRequired) return;
        m_pinUpdateRequired = false;
        m_pinRedraws++;
    }

    public static bool IsOpen() => instance && instance.m_open;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author, m_icon = GetSprite(type) };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (m_pins.Remove(pin)) m_pinUpdateRequired = true;
    }

    private Sprite GetSprite(PinType type) => m_icons.TryGetValue(type, out Sprite sprite) ? sprite : null;

    /// <summary>Moves each other public player's pin toward the position in the player list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerPins(float dt)
    {
        m_tempPlayerInfo.Clear();
        ZNet.instance?.GetOtherPublicPlayers(m_tempPlayerInfo);
        var seen = new HashSet<ZDOID>();
        foreach (ZNet.PlayerInfo info in m_tempPlayerInfo)
        {
            seen.Add(info.m_characterID);
            if (!m_playerPins.TryGetValue(info.m_characterID, out PinData pin))
            {
                m_playerPins.Add(info.m_characterID, pin = AddPin(info.m_position, PinType.Player, info.m_name, false, false));
                continue;
            }
            pin.m_pos = Vector3.MoveTowards(pin.m_pos, info.m_position, 200f * dt);
        }
        foreach (ZDOID id in new List<ZDOID>(m_playerPins.Keys))
        {
            if (seen.Contains(id)) continue;
            RemovePin(m_playerPins[id]);
            m_playerPins.Remove(id);
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }

    public static MessageHud instance;
    /// <summary>Every message shown, oldest first.</summary>
    public readonly List<(MessageType Type, string Text)> m_shown = new List<(MessageType, string)>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        m_shown.Add((type, text));
        System.Console.WriteLine("[Message] " + text);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_shipHudRoot;
    public GameObject m_shipControlsRoot;
    public TextMeshProUGUI m_hoverName;

    private void Awake()
    {
        instance = this;
        m_shipHudRoot = new GameObject("ShipHud");
        m_shipHudRoot.transform.SetParent(transform, false);
        m_shipHudRoot.SetActive(false);
        m_shipControlsRoot = new GameObject("ShipControls", typeof(RectTransform));
        m_shipControlsRoot.transform.SetParent(m_shipHudRoot.transform, false);
        m_hoverName = new GameObject("HoverName", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        m_hoverName.transform.SetParent(transform, false);
        m_hoverName.font = new TMP_FontAsset { name = "Norse" };
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        UpdateShipHud(player, Time.deltaTime);
    }

    /// <summary>The ship panel shows while the player steers a ship.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateShipHud(Player player, float dt)
    {
        m_shipHudRoot.SetActive(player.GetDoodadController() is ShipControlls);
    }
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private TextReceiver m_queuedSign;
    public string m_topic = "";
    public int m_charLimit;
    public string m_text = "";

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_queuedSign != null;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = Localization.instance.Localize(topic);
        m_charLimit = charLimit;
        m_text = sign.GetText();
    }

    /// <summary>The player types text; the box keeps at most its character limit.</summary>
    public void Type(string text) => m_text = m_charLimit > 0 && text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text;

    /// <summary>The player confirms: the receiver gets the text and the box closes.</summary>
    public void OnEnter()
    {
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        sign?.SetText(m_text);
    }

    public void Hide() => m_queuedSign = null;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() => m_focused;
}

/// <summary>The interface panels; each is visible while a run says so.</summary>
public static class Menu { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class Console { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class InventoryGui { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class StoreGui { public static bool m_visible; public static bool IsVisible() => m_visible; }

public class RandomEvent { public string m_name; }

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public RandomEvent m_bossEvent;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public RandomEvent GetBossEvent() => m_bossEvent;
}

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_id;
        public PlatformUserID(string id) { m_id = id; }
    }
}
