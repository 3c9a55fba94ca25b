/*
 * Stand-in for the game's items, pieces and ships: ItemDrop and its item data, Inventory,
 * Container (its items kept in the ZDO it belongs to), Door, Ship and its helm, building pieces
 * and rocks that take damage, Projectile and Aoe (the flight, the hit and the area damage),
 * effects, and TeleportWorld (a portal: its tag, its link, its look each frame and the walk).
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 50;
            public bool m_teleportable = true;
            public HitData.DamageTypes m_damages;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public HitData.DamageTypes GetDamage() => m_shared.m_damages;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
    }

    public ItemData m_itemData = new ItemData();
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The name, width and height are ignored here, so this stub's inventory has no grid and no
    /// slot limit; the game's inventory is a grid of width by height slots and refuses items that
    /// do not fit.
    /// </summary>
    public Inventory(string name, int width, int height) { }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int CountItems(string prefabName)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_dropPrefab && item.m_dropPrefab.name == prefabName) count += item.m_stack;
        return count;
    }

    /// <summary>Adds amount of the item a prefab drops.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    /// <summary>
    /// The item is always appended as its own entry, so AddItem never fails for lack of room and
    /// never merges into an existing stack, unlike the game, which fills matching stacks up to
    /// their maximum size.
    /// </summary>
    public ItemDrop.ItemData AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
        m_onChanged?.Invoke();
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        m_onChanged?.Invoke();
        return true;
    }

    public void Save(ZPackage package)
    {
        package.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            package.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            package.Write(item.m_stack);
            package.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                package.Write(pair.Key);
                package.Write(pair.Value);
            }
        }
    }

    public void Load(ZPackage package)
    {
        m_inventory.Clear();
        for (int count = package.ReadInt(); count > 0; count--)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(package.ReadString());
            int stack = package.ReadInt();
            var data = new Dictionary<string, string>();
            for (int pairs = package.ReadInt(); pairs > 0; pairs--) data[package.ReadString()] = package.ReadString();
            if (!prefab) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_customData = data;
            m_inventory.Add(item);
        }
        m_onChanged?.Invoke();
    }
}

public class Container : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "$piece_chest";
    public int m_width = 4, m_height = 2;
    public bool m_privateChest;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;
    private bool m_loading;
    private uint m_lastRevision = uint.MaxValue;
    private int m_itemsKey;

    private void Awake()
    {
        // A chest on a ship keeps its items in the ship's ZDO.
        m_nview = GetComponentInParent<ZNetView>();
        m_itemsKey = m_nview && m_nview.gameObject == gameObject ? ZDOVars.s_items : ("items_" + name).GetStableHashCode();
        m_inventory = new Inventory(m_name, m_width, m_height) { m_onChanged = Save };
        Load();
    }

    private void Update()
    {
        if (m_nview && m_nview.IsValid() && m_nview.GetZDO().DataRevision != m_lastRevision) Load();
    }

    private void Load()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_lastRevision = m_nview.GetZDO().DataRevision;
        string items = m_nview.GetZDO().GetString(m_itemsKey, "");
        if (items.Length == 0) return;
        m_loading = true;
        m_inventory.Load(new ZPackage(items));
        m_loading = false;
    }

    private void Save()
    {
        if (m_loading || !m_nview || !m_nview.IsValid()) return;
        var package = new ZPackage();
        m_inventory.Save(package);
        m_nview.GetZDO().Set(m_itemsKey, package.GetBase64());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    private bool CheckAccess(long playerID) => !m_privateChest || m_nview.GetZDO().GetLong(ZDOVars.s_user, playerID) == playerID;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only the in-use flag is set here; in the game, opening a chest also shows its contents
        // in the inventory panel.
        if (hold || m_inUse || !CheckAccess(((Player)user).GetPlayerID())) return false;
        m_inUse = true;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => Localization.instance.Localize(m_name);
}

public class Door : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "$piece_door";
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponentInParent<ZNetView>();

    /// <summary>0 closed, 1 open.</summary>
    public int GetState() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_state) : 0;

    public void SetState(int state)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_state, state);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        SetState(GetState() == 0 ? 1 : 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => Localization.instance.Localize(m_name);
}

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public BoxCollider m_floatCollider;
    public ShipControlls m_shipControlls;
    public float m_forwardSpeed = 6f;
    public float m_turnSpeed = 20f;
    private ZNetView m_nview;
    private Rigidbody m_body;
    private Speed m_speed;
    private float m_rudderValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    private void OnEnable() => MonoUpdaters.Ships.Add(this);
    private void OnDisable() => MonoUpdaters.Ships.Remove(this);

    /// <summary>On the owner: takes the helm's orders from the ZDO, floats at the water level and
    /// moves and turns by them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !m_body) return;
        ZDO zdo = m_nview.GetZDO();
        m_speed = (Speed)zdo.GetInt(ZDOVars.s_forward);
        m_rudderValue = zdo.GetFloat(ZDOVars.s_rudder);
        float factor = m_speed switch { Speed.Back => -0.3f, Speed.Slow => 0.3f, Speed.Half => 0.6f, Speed.Full => 1f, _ => 0f };
        Vector3 velocity = transform.forward * (m_forwardSpeed * factor);
        m_body.linearVelocity = velocity;
        m_body.angularVelocity = Vector3.up * (m_rudderValue * m_turnSpeed * Mathf.Deg2Rad * Mathf.Abs(factor));
        Vector3 position = m_body.position + velocity * fixedDeltaTime;
        // Height is set straight to the liquid level each step, so this ship never rolls, pitches
        // or sinks; the game floats its ships with buoyancy forces on the rigidbody.
        position.y = Floating.GetLiquidLevel(position);
        m_body.position = position;
        m_body.rotation = Quaternion.AngleAxis(m_body.angularVelocity.y * Mathf.Rad2Deg * fixedDeltaTime, Vector3.up) * m_body.rotation;
    }
}

public class ShipControlls : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public Ship m_ship;
    public string m_hoverText = "$piece_shipcontrols";
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponentInParent<ZNetView>();

    /// <summary>The player id of the one at the helm, 0 when nobody is.</summary>
    public long GetUser() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) : 0L;

    public Component GetControlledComponent() => m_ship;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player) || GetUser() != 0L && GetUser() != player.GetPlayerID()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_user, player.GetPlayerID());
        player.SetDoodadController(this);
        return true;
    }

    /// <summary>The player lets go of the helm.</summary>
    public void Release(Player player)
    {
        if (GetUser() == player.GetPlayerID()) m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
        if (ReferenceEquals(player.GetDoodadController(), this)) player.SetDoodadController(null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + m_hoverText);

    public string GetHoverName() => Localization.instance.Localize(m_hoverText);
}

/// <summary>A building piece; its health is kept in the ZDO it belongs to.</summary>
public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public float m_healthLeft;

    private void Awake() => m_healthLeft = m_health;

    /// <summary>
    /// Damage here only subtracts the total from a local field: there are no resistances, no ZDO
    /// write and nothing happens at zero, whereas the game's building pieces break when their
    /// health runs out.
    /// </summary>
    public void Damage(HitData hit) => m_healthLeft -= hit.GetTotalDamage();
}

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    /// <summary>
    /// Health can go below zero and the object stays, unlike the game, which destroys a
    /// destructible when its health is used up.
    /// </summary>
    public void Damage(HitData hit) => m_health -= hit.GetTotalDamage();
}

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public void Damage(HitData hit) => m_health -= hit.GetTotalDamage();
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public void Damage(HitData hit) => m_health -= hit.GetTotalDamage();
}

public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public float m_gravity = 9.81f;
    public float m_ttl = 4f;
    public float m_attackForce;
    public int m_hitVariant;
    public bool m_canHitWater;
    public GameObject m_spawnOnHit;
    private ZNetView m_nview;
    private Vector3 m_vel;
    private Character m_owner;
    private bool m_didHit;

    private static readonly int Solids = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
        "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        if (hitData != null) m_damage = hitData.m_damage;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_velHash, velocity);
    }

    /// <summary>The owner flies the projectile: gravity, then the first collider or the sea on its path.</summary>
    private void FixedUpdate()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f) { ZNetScene.instance.Destroy(gameObject); return; }
        Vector3 from = transform.position;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 to = from + m_vel * dt;
        var hits = new RaycastHit[32];
        int count = Physics.RaycastNonAlloc(from, to - from, hits, (to - from).magnitude, Solids, QueryTriggerInteraction.Ignore);
        RaycastHit first = default;
        for (int i = 0; i < count; i++)
        {
            if (m_owner && hits[i].collider.transform.IsChildOf(m_owner.transform)) continue;
            if (!first.collider || hits[i].distance < first.distance) first = hits[i];
        }
        if (first.collider) { OnHit(first.collider, first.point, false, first.normal); return; }
        float sea = Floating.GetLiquidLevel(to);
        if (m_canHitWater && to.y < sea) { OnHit(null, new Vector3(to.x, sea, to.z), true, Vector3.up); return; }
        transform.position = to;
        m_nview.GetZDO().SetPosition(to);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        bool hitCharacter = false, didDamage = false;
        if (m_aoe > 0f) DoAOE(hitPoint, ref hitCharacter, ref didDamage);
        else if (collider)
        {
            IDestructible target = FindHitObject(collider).GetComponent<IDestructible>();
            if (target != null) target.Damage(MakeHit(hitPoint, collider));
        }
        if (m_spawnOnHit) Instantiate(m_spawnOnHit, transform.position, Quaternion.identity);
        ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoAOE(Vector3 hitPoint, ref bool hitCharacter, ref bool didDamage)
    {
        var colliders = new Collider[64];
        int count = Physics.OverlapSphereNonAlloc(hitPoint, m_aoe, colliders, Solids, QueryTriggerInteraction.Collide);
        var done = new HashSet<GameObject>();
        for (int i = 0; i < count; i++)
        {
            GameObject hitObject = FindHitObject(colliders[i]);
            IDestructible target = hitObject.GetComponent<IDestructible>();
            if (target == null || !done.Add(hitObject)) continue;
            target.Damage(MakeHit(hitPoint, colliders[i]));
            hitCharacter |= target is Character;
            didDamage = true;
        }
    }

    private HitData MakeHit(Vector3 point, Collider collider)
    {
        var hit = new HitData { m_damage = m_damage, m_point = point, m_dir = m_vel.normalized, m_hitCollider = collider, m_pushForce = m_attackForce, m_ranged = true, m_variant = m_hitVariant };
        hit.SetAttacker(m_owner);
        return hit;
    }

    /// <summary>The networked object a collider belongs to, else the collider's own object.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        ZNetView view = collider.GetComponentInParent<ZNetView>();
        return view ? view.gameObject : collider.gameObject;
    }
}

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;
    public float m_ttl = 0.2f;
    private ZNetView m_nview;
    private bool m_checked;
    private readonly HashSet<GameObject> m_hitList = new HashSet<GameObject>();

    private static readonly int Reach = LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid", "character", "character_net",
        "character_ghost", "hitbox", "character_noenv", "vehicle");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => m_nview = GetComponentInParent<ZNetView>();

    /// <summary>The owner damages everything in reach once, then the blast fades.</summary>
    private void FixedUpdate()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (!m_checked)
        {
            m_checked = true;
            var colliders = new Collider[64];
            int count = Physics.OverlapSphereNonAlloc(transform.position, m_radius, colliders, Reach, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++) OnHit(colliders[i], colliders[i].ClosestPoint(transform.position));
        }
        m_ttl -= Time.fixedDeltaTime;
        if (m_ttl <= 0f) ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnHit(Collider collider, Vector3 hitPoint)
    {
        GameObject hitObject = Projectile.FindHitObject(collider);
        IDestructible target = hitObject.GetComponent<IDestructible>();
        if (target == null || !m_hitList.Add(hitObject)) return false;
        var hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = (hitPoint - transform.position).normalized, m_hitCollider = collider };
        target.Damage(hit);
        return true;
    }
}

public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || !effect.m_prefab) continue;
            GameObject instance = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (baseParent) instance.transform.SetParent(baseParent, true);
            created.Add(instance);
        }
        return created.ToArray();
    }
}

/// <summary>An effect that fades in while active and out when not.</summary>
public class EffectFade : MonoBehaviour
{
    public float m_fadeDuration = 1f;
    private float m_intensity;
    private bool m_active;

    public void SetActive(bool active) => m_active = active;

    private void Update() => m_intensity = Mathf.MoveTowards(m_intensity, m_active ? 1f : 0f, Time.deltaTime / m_fadeDuration);
}

public class TeleportWorld : MonoBehaviour, Hoverable, TextReceiver
{
    private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

    public float m_exitDistance = 1f;
    public bool m_allowAllItems;
    public Color m_colorTargetfound = new Color(1f, 0.6f, 0.2f);
    public EffectFade m_target_found;
    public Renderer m_model;
    public EffectList m_connected = new EffectList();
    private ZNetView m_nview;
    private bool m_hadTarget;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update() => UpdatePortal();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePortal()
    {
        if (!m_nview.IsValid()) return;
        bool target = HaveTarget();
        if (target && !m_hadTarget) m_connected.Create(transform.position, transform.rotation);
        m_hadTarget = target;
        bool found = TargetFound();
        if (m_target_found) m_target_found.SetActive(found);
        if (m_model && m_model.sharedMaterial) m_model.sharedMaterial.SetColor(EmissionColor, found ? m_colorTargetfound : Color.black);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveTarget() => m_nview.IsValid() && !m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TargetFound() => HaveTarget() && ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) != null;

    public string GetText() => m_nview.GetZDO().GetString(ZDOVars.s_tag);
    public void SetText(string text) { if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tag, text); }
    public string GetHoverName() => Localization.instance.Localize("$piece_portal");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string state = HaveTarget() ? "$piece_portal_connected" : "$piece_portal_unconnected";
        return Localization.instance.Localize("$piece_portal_tag: \"" + GetText() + "\"  [" + state + "]");
    }

    /// <summary>A player stepping in walks to the linked portal, unless the world or the pack blocks it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        if (!TargetFound()) return;
        ZoneSystem zone = ZoneSystem.instance;
        if (zone.GetGlobalKey(GlobalKeys.NoPortals)) { player.Message(MessageHud.MessageType.Center, "$msg_blocked"); return; }
        if (!player.IsTeleportable(m_allowAllItems)) { player.Message(MessageHud.MessageType.Center, "$msg_noteleport"); return; }
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        Quaternion rotation = target.GetRotation();
        if (player.TeleportTo(target.GetPosition() + rotation * Vector3.forward * m_exitDistance, rotation, true))
            Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed);
    }
}
