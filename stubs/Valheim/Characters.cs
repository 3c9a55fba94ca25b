/*
 * Stand-in for the game's characters and their damage: HitData, Character (health, level,
 * taming, the damage path Damage → RPC_Damage on the owner → ApplyDamage → SetHealth, ground
 * force), Humanoid with its weapons and inventory, Player (the local player, messages, the
 * controlled doodad, the teleport walk), BaseAI's enemy rule and CharacterDrop.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>Something a player controls while attached to it, such as a ship's helm.</summary>
public interface IDoodadController
{
    Component GetControlledComponent();
}

public class HitData
{
    public enum HitType : byte { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Impact, Boat, Turret }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public float m_radius;
    public float m_backstabBonus = 1f;
    public float m_pushForce;
    public bool m_ranged;
    public int m_variant;
    public Vector3 m_point, m_dir;
    public Collider m_hitCollider;
    private ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;

    /// <summary>Armour takes off its value, or half the damage when the damage is under twice the armour.</summary>
    public void ApplyArmor(float armor)
    {
        float total = GetTotalDamage();
        if (armor <= 0f || total <= 0f) return;
        float left = total < armor * 2f ? total * total / (armor * 4f) : total - armor;
        m_damage.Modify(left / total);
    }

    internal void Serialize(ZPackage package)
    {
        foreach (float value in new[] { m_damage.m_damage, m_damage.m_blunt, m_damage.m_slash, m_damage.m_pierce, m_damage.m_chop, m_damage.m_pickaxe,
            m_damage.m_fire, m_damage.m_frost, m_damage.m_lightning, m_damage.m_poison, m_damage.m_spirit })
            package.Write(value);
        package.Write((byte)m_hitType);
        package.Write(m_radius);
        package.Write(m_backstabBonus);
        package.Write(m_pushForce);
        package.Write(m_ranged);
        package.Write(m_variant);
        package.Write(m_point);
        package.Write(m_dir);
        package.Write(m_attacker);
    }

    internal static HitData Deserialize(ZPackage package) => new HitData
    {
        m_damage = new DamageTypes
        {
            m_damage = package.ReadSingle(), m_blunt = package.ReadSingle(), m_slash = package.ReadSingle(), m_pierce = package.ReadSingle(),
            m_chop = package.ReadSingle(), m_pickaxe = package.ReadSingle(), m_fire = package.ReadSingle(), m_frost = package.ReadSingle(),
            m_lightning = package.ReadSingle(), m_poison = package.ReadSingle(), m_spirit = package.ReadSingle()
        },
        m_hitType = (HitType)package.ReadByte(),
        m_radius = package.ReadSingle(),
        m_backstabBonus = package.ReadSingle(),
        m_pushForce = package.ReadSingle(),
        m_ranged = package.ReadBool(),
        m_variant = package.ReadInt(),
        m_point = package.ReadVector3(),
        m_dir = package.ReadVector3(),
        m_attacker = package.ReadZDOID()
    };
}

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public bool m_boss;
    public bool m_tamed;
    public float m_health = 10f;
    public float m_staggerTime;
    /// <summary>Fire damage taken as burning, still to come.</summary>
    public float m_burning;
    /// <summary>The push of the last hit taken.</summary>
    public Vector3 m_pushForce;
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected Collider m_collider;
    protected Rigidbody m_lastGroundBody;
    protected Rigidbody m_lastAttachBody;
    protected bool m_groundContact;
    protected bool m_attached;
    protected float m_staggerTimer;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<Collider>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_health, GetMaxHealth());
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    private void OnEnable() => MonoUpdaters.Characters.Add(this);
    private void OnDisable() => MonoUpdaters.Characters.Remove(this);

    internal void CustomFixedUpdate()
    {
        if (m_staggerTimer > 0f) m_staggerTimer -= Time.fixedDeltaTime;
        if (m_body) ApplyGroundForce(Time.fixedDeltaTime);
    }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character character in s_characters)
            if (character && Vector3.Distance(character.transform.position, point) < radius) characters.Add(character);
    }

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsOwner() => m_nview && m_nview.IsOwner();
    public long GetOwner() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed) : m_tamed;
    public void SetTamed(bool tamed) => m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    public virtual bool IsDead() => GetHealth() <= 0f;
    public bool IsStaggering() => m_staggerTimer > 0f;
    public void Stagger() => m_staggerTimer = m_staggerTime;
    public float GetMaxHealth() => m_health * GetLevel();
    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : GetMaxHealth();
    public int GetLevel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 1) : 1;
    public void SetLevel(int level) { if (m_nview.IsValid()) { m_nview.GetZDO().Set(ZDOVars.s_level, level); m_nview.GetZDO().Set(ZDOVars.s_health, GetMaxHealth()); } }
    public Vector3 GetCenterPoint() => m_collider ? m_collider.bounds.center : transform.position + Vector3.up;
    public Vector3 GetTopPoint() => m_collider ? new Vector3(transform.position.x, m_collider.bounds.max.y, transform.position.z) : transform.position + Vector3.up * 2f;
    public Collider GetCollider() => m_collider;
    public float GetRadius() => m_collider is CapsuleCollider capsule ? capsule.radius : 0.5f;
    public Vector3 GetVelocity() => m_body ? m_body.linearVelocity : Vector3.zero;
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    public virtual string GetHoverText() => GetHoverName();
    public bool IsOnGround() => m_groundContact;
    public bool IsAttached() => m_attached;
    public virtual bool IsTeleporting() => false;

    /// <summary>Stands on (or leaves) a surface; a run places characters.</summary>
    public void SetGround(Rigidbody body, bool onGround)
    {
        m_lastGroundBody = body;
        m_groundContact = onGround;
    }

    /// <summary>Sends the hit to the character's owner.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        // A staggering target takes double damage.
        if (IsStaggering() && !IsPlayer()) hit.m_damage.Modify(2f);
        // Enemies of a higher world level wear armour.
        if (Game.m_worldLevel > 0 && !IsPlayer()) hit.ApplyArmor(Game.m_worldLevel * 5f);
        // Fire sets the target burning instead of hurting it at once.
        float fire = hit.m_damage.m_fire;
        if (fire > 0f)
        {
            m_burning += fire;
            hit.m_damage.m_fire = 0f;
        }
        ApplyDamage(hit, true, true);
        m_pushForce = hit.m_dir * hit.m_pushForce;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        if (!m_nview.IsValid() || IsDead()) return;
        // Enemies take less the more players are near, and as the world's player damage rate says.
        float scale = IsPlayer() ? 1f : Game.instance.GetDifficultyDamageScaleEnemy(transform.position) * Game.m_playerDamageRate;
        float health = GetHealth() - hit.GetTotalDamage() * scale;
        SetHealth(health);
        if (GetHealth() <= 0f) OnDeath();
    }

    public void SetHealth(float health) => m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));

    protected virtual void OnDeath()
    {
        GetComponent<CharacterDrop>()?.OnDeath();
        ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>Keeps a grounded character moving with the body it stands on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyGroundForce(float dt)
    {
        if (!IsOnGround() || !m_lastGroundBody || IsAttached()) return;
        m_body.position += m_lastGroundBody.linearVelocity * dt;
        m_lastAttachBody = m_lastGroundBody;
    }
}

public class Humanoid : Character
{
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public string m_playerName = "Viking";
    private long m_playerID;
    private IDoodadController m_doodadController;
    private bool m_teleporting;
    private bool m_distantTeleport;
    private float m_teleportTimer;
    private Vector3 m_teleportFromPos, m_teleportTargetPos;
    private Quaternion m_teleportFromRot, m_teleportTargetRot;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        if (m_nview.IsValid() && m_nview.IsOwner())
        {
            m_playerID = m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L);
            if (m_playerID == 0L) m_nview.GetZDO().Set(ZDOVars.s_playerID, m_playerID = new System.Random().Next(1, int.MaxValue));
            m_nview.GetZDO().Set(ZDOVars.s_playerName, m_playerName);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;
    public static List<Player> GetAllPlayers() => s_players;
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;

    public static Player GetPlayer(long playerID)
    {
        foreach (Player player in s_players)
            if (player.GetPlayerID() == playerID) return player;
        return null;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool onlyLocal = false)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public IDoodadController GetDoodadController() => m_doodadController;
    public void SetDoodadController(IDoodadController controller) => m_doodadController = controller;

    /// <summary>Uses what the player looks at.</summary>
    public bool Interact(GameObject target, bool hold, bool alt)
    {
        Interactable interactable = target ? target.GetComponentInParent<Interactable>() : null;
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    /// <summary>Only items the portal allows may go through.</summary>
    public bool IsTeleportable(bool allowAllItems)
    {
        if (allowAllItems) return true;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (!item.m_shared.m_teleportable) return false;
        return true;
    }

    public override bool IsTeleporting() => m_teleporting;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportFromPos = transform.position;
        m_teleportFromRot = transform.rotation;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    /// <summary>The walk through a portal: after 2 s the player is moved to the target, and past
    /// 8 s it ends on the floor below the target once that area is ready.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer <= 2f) return;
        transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
        if (m_teleportTimer <= 8f || !ZNetScene.instance.IsAreaReady(m_teleportTargetPos)) return;
        if (!ZoneSystem.instance.FindFloor(m_teleportTargetPos, out float height)) return;
        m_teleportTimer = 0f;
        m_teleporting = false;
        transform.position = new Vector3(m_teleportTargetPos.x, height, m_teleportTargetPos.z);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (this != m_localPlayer) return;
        UpdateTeleport(Time.deltaTime);
        if (m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().SetPosition(transform.position);
            m_nview.GetZDO().SetRotation(transform.rotation);
        }
    }
}

public static class BaseAI
{
    /// <summary>Players and tames are on one side, every other creature on the other.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        // Sides come only from being a player or a tame here; the game's BaseAI.IsEnemy also
        // weighs each character's faction.
        bool friendA = a.IsPlayer() || a.IsTamed(), friendB = b.IsPlayer() || b.IsTamed();
        return friendA != friendB;
    }
}

public class CharacterDrop : MonoBehaviour
{
    [System.Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        // Each drop's amount is drawn once and never scaled by the character's level, unlike the
        // game's drops, which can multiply it by level.
        foreach (Drop drop in m_drops)
            if (Random.value <= drop.m_chance) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, Random.Range(drop.m_amountMin, drop.m_amountMax + 1)));
        return list;
    }

    /// <summary>Spawns what the drop list names where the character died.</summary>
    public void OnDeath()
    {
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
            for (int i = 0; i < drop.Value; i++) Instantiate(drop.Key, transform.position + Vector3.up * 0.5f, Quaternion.identity);
    }
}
