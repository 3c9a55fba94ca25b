/*
 * Decides when a player-steered galleon's cannons may fire on their own, and fires them through
 * the cannon's own server code. ArtisanGalleon reaches the cannon's private fire methods and
 * fields through Harmony delegates and field refs. It also finds the ship's hold, reads available
 * ammo as a bitmask and validates ammo profiles. AutoAim.Plan gates a target by validity and
 * range, solves a leading low ballistic arc, and turns it into barrel yaw and pitch within the
 * barrel's limits. Clear then samples that arc for obstacles, water and protected players or
 * tames. AutoCannonSettings must be bound first; its Ammo, Kind and range arrays share one index
 * per ammo type, as do the bitmasks and Priority.
 */
using System;
using System.Collections.Generic;
using Artisan_Mastery;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace JalneTix.Cannons;

/// Server-side access to an Artisan galleon: its hold, its ammo and its
/// cannons' fire.
internal static class ArtisanGalleon
{
    /// <summary>
    /// Resolves a declared method by name, private ones included, and wraps it as a typed delegate
    /// whose first parameter is the instance. That is why every delegate type below takes the root
    /// or hold first. All are resolved once, in the static initialiser.
    /// </summary>
    private static T Bind<T>(Type type, string name) where T : Delegate
      => AccessTools.MethodDelegate<T>(AccessTools.DeclaredMethod(type, name));

    private static readonly Spawn SpawnProjectile =
      Bind<Spawn>(typeof(CannonFireRoot), "SpawnProjectileServer");
    private static readonly Effects SpawnEffects =
      Bind<Effects>(typeof(CannonFireRoot), "SpawnFireFxEverybody");
    private static readonly Reload ShowReload =
      Bind<Reload>(typeof(CannonFireRoot), "TriggerCooldownVisualEverybody");
    private static readonly Access CheckAccess = Bind<Access>(typeof(Container), "CheckAccess");
    /// <summary>
    /// Field refs read and write the cannon's private next-fire dictionary, keyed by string, and
    /// its host ZNetView directly on a given root.
    /// </summary>
    internal static readonly AccessTools.FieldRef<CannonFireRoot, Dictionary<string, float>> NextFire
      = AccessTools.FieldRefAccess<CannonFireRoot, Dictionary<string, float>>("_serverNextFireTime");
    internal static readonly AccessTools.FieldRef<CannonFireRoot, ZNetView> Host
      = AccessTools.FieldRefAccess<CannonFireRoot, ZNetView>("_hostNview");


    /// <summary>
    /// Matches by prefab name, so every instance of that prefab counts. A null or destroyed root
    /// gives false through Unity's bool conversion.
    /// </summary>
    internal static bool IsGalleon(Component root)
      => root && Utils.GetPrefabName(root.gameObject) == "ShipGalleon_DO";


    /// <summary>
    /// Gives ZDOID.None when the part is missing, has no ZNetView, or the view is not valid. Fire
    /// uses this id to tag projectiles with their ship.
    /// </summary>
    internal static ZDOID ShipId(Component part)
    {
        var nview = part ? part.GetComponent<ZNetView>() : null;
        return nview && nview.IsValid() ? nview.GetZDO().m_uid : ZDOID.None;
    }


    internal static Container Hold(Component ship)
    {
        // Transform.Find only looks for a child called "piece_chest" under the ship's transform.
        // The result is null if the ship, that child or its Container is missing.
        var chest = ship ? ship.transform.Find("piece_chest") : null;
        return chest ? chest.GetComponent<Container>() : null;
    }


    /// <summary>
    /// The checks short-circuit in order, so CheckAccess runs only for a chest with an inventory
    /// that nobody has open.
    /// </summary>
    internal static bool CanUseHold(Container hold, long player)
      => hold && hold.GetInventory() != null && !hold.IsInUse() && CheckAccess(hold, player);


    /// <summary>
    /// Bit i is set when some stack with a positive count has the drop prefab Ammo[i]. For example,
    /// stone and iron give 0b101 = 5. A null or empty inventory gives 0.
    /// </summary>
    internal static int Available(Inventory inventory)
    {
        int mask = 0;

        if (inventory != null)
            foreach (var item in inventory.GetAllItems())
                if (item.m_dropPrefab && item.m_stack > 0)
                {
                    int ammo = Array.IndexOf(
                      AutoCannonSettings.Ammo, item.m_dropPrefab.name);
                    if (ammo >= 0)
                        mask |= 1 << ammo;
                }

        return mask;
    }


    /// <summary>
    /// Returns the first matching stack with a positive count, or null. Unlike Available, the
    /// inventory must not be null and ammo must be a valid index.
    /// </summary>
    internal static ItemDrop.ItemData FindAmmo(Inventory inventory, int ammo)
    {
        var name = AutoCannonSettings.Ammo[ammo];

        foreach (var item in inventory.GetAllItems())
            if (item.m_dropPrefab && item.m_dropPrefab.name == name && item.m_stack > 0)
                return item;

        return null;
    }


    internal static bool Profile(CannonFireRoot root, int index, out AmmoProfile profile)
    {
        // Ensures the default profiles exist before the lookup, so GetAmmoProfile has profiles to
        // return.
        root.EnsureDefaultAmmoProfiles();
        profile = root.GetAmmoProfile(index);

        // A profile counts only when its ammo name equals Ammo[index], so the cannon's profile
        // list and Ammo must stay in the same order. It must also have a positive speed and a
        // projectile prefab registered in ZNetScene. Plan relies on that last check when it
        // fetches the prefab.
        return index >= 0 && index < AutoCannonSettings.Ammo.Length
          && profile != null
          && profile.AmmoItemPrefabName == AutoCannonSettings.Ammo[index]
          && profile.Speed > 0
          && ZNetScene.instance.GetPrefab(profile.ProjectilePrefabName);
    }


    // Uses the cannon's own private server fire (SpawnProjectileServer,
    // SpawnFireFxEverybody and TriggerCooldownVisualEverybody), reached by delegate.
    internal static void Fire(CannonFireRoot root, string name, AmmoProfile profile,
      Vector3 position, Vector3 muzzle, Vector3 direction,
      Player player, bool auto, float lifetime, float reload)
    {
        var rotation = Quaternion.LookRotation(direction, Vector3.up);
        // Automatic shots never have an owner. Manual shots take the player as owner only when the
        // owner option is on, read from CannonFireConfig's getter if one is set and otherwise from
        // the root.
        var owner = auto || !(CannonFireConfig.UseOwnerGetter?.Invoke() ?? root.UseOwnerFromPlayer)
          ? null : (Character)player;
        // The CannonImpact statics are saved and then restored in finally, even if the spawn
        // throws. The lifetime and ship id therefore apply only to this spawn, and an enclosing
        // value survives. Manual shots set AutoLifetime to 0.
        float oldLifetime = CannonImpact.AutoLifetime;
        var oldShip = CannonImpact.SpawningShip;

        CannonImpact.AutoLifetime = auto ? lifetime : 0f;
        CannonImpact.SpawningShip = ShipId(root);
        try
        {
            // The velocity is direction times the profile speed, so direction must be a unit
            // vector, as Manual and Plan produce.
            SpawnProjectile(root, position, rotation, direction * profile.Speed,
                profile.ProjectilePrefabName, owner, name, player.GetPlayerID());
        }
        finally
        {
            CannonImpact.AutoLifetime = oldLifetime;
            CannonImpact.SpawningShip = oldShip;
        }

        // The muzzle effect and the reload visual come after the spawn, so a throwing spawn skips
        // them.
        SpawnEffects(root, muzzle, rotation, profile.FireFxPrefabName);

        ShowReload(root, name, reload);
    }


    private delegate bool Access(Container hold, long player);
    private delegate void Spawn(CannonFireRoot root, Vector3 position, Quaternion rotation,
      Vector3 velocity, string prefab, Character owner, string cannon, long player);
    private delegate void Effects(CannonFireRoot root, Vector3 position, Quaternion rotation,
      string prefab);
    private delegate void Reload(CannonFireRoot root, string cannon, float duration);
}


internal static class AutoAim
{
    /// <summary>
    /// Muzzle is the muzzle position and Position the spawn point SpawnForwardOffset ahead along
    /// the unit launch Direction. Angles holds the yaw (x) and pitch (y) offsets in degrees from
    /// the neutral pose, less the profile pitch. Lifetime is the flight time allowed for an
    /// automatic shot.
    /// </summary>
    internal struct Solution
    {
        internal Vector3 Muzzle, Position, Direction;
        internal Vector2 Angles;
        internal float Lifetime;
    }

    /// <summary>
    /// These are the layers the flight-path raycasts can hit. Trigger colliders are ignored at the
    /// call.
    /// </summary>
    private static readonly int Layers = LayerMask.GetMask(
      "Default", "Default_small", "static_solid", "character", "character_net", "character_ghost",
      "character_noenv", "terrain", "piece", "piece_nonsolid", "vehicle", "hitbox", "viewblock");

    /// <summary>
    /// One reused buffer, doubled whenever a cast fills it, so a full result never hides hits.
    /// </summary>
    private static RaycastHit[] rays = new RaycastHit[24];
    /// <summary>
    /// A bitmask of ammo indices already logged, so each profile's diagnostic line prints once.
    /// </summary>
    private static int loggedProfiles;
    /// <summary>
    /// Plan and Clear set this to explain their last refusal. A successful plan leaves the previous
    /// text in place.
    /// </summary>
    internal static string Reason = "";


    /// Where to aim at a target; a swimming one is aimed at above the water.
    private static Vector3 AimPoint(Character target, bool waterStopsBall)
    {
        var point = target.GetCenterPoint();
        if (!waterStopsBall)
            return point;

        // A swimming creature's centre can be below the surface, where the
        // ball would burst. Aim just above the sea level, but below the
        // creature's top.
        float sea = Floating.GetLiquidLevel(point, 1f, LiquidType.All);
        // For example, with the sea at 30 and the centre at 30.7, the centre is at least 0.5 above
        // the surface and is used as it is.
        if (point.y >= sea + 0.5f)
            return point;

        var collider = target.GetCollider();
        float top = collider ? collider.bounds.max.y : target.GetTopPoint().y;
        // Worked example with the sea at 30 and the centre at 29.6: a top of 31 gives min(30.75,
        // max(29.6, 30.5)) = 30.5. A top of 30.6 gives 30.35. A top of 30.3 is not above 30.5, so
        // the point becomes 30.2.
        point.y = top > sea + 0.5f
          ? Mathf.Min(top - 0.25f, Mathf.Max(point.y, sea + 0.5f)) : sea + 0.2f;
        return point;
    }


    /// <summary>
    /// Bosses are admitted only by the Bosses setting, and other targets only if they carry a
    /// damaging weapon. All targets must be alive, have health, be hostile per CannonBalance, and
    /// be an enemy of the player per BaseAI.
    /// </summary>
    internal static bool ValidTarget(Player player, Character target)
      => target && !target.IsDead() && target.GetHealth() > 0
      && CannonBalance.IsHostile(target)
      && (target.IsBoss() ? AutoCannonSettings.Bosses.Value : CanAttack(target))
      && BaseAI.IsEnemy(player, target);

    // Creatures without a damaging weapon are left alone; cached per prefab.
    private static readonly Dictionary<int, bool> armedByPrefab = new Dictionary<int, bool>();

    /// <summary>
    /// The cache key is the ZDO prefab hash, and each answer is kept for the life of the process. A
    /// target without a valid view is refused without being cached.
    /// </summary>
    private static bool CanAttack(Character target)
    {
        var nview = target.GetComponent<ZNetView>();
        if (!nview || !nview.IsValid()) return false;
        int prefab = nview.GetZDO().GetPrefab();
        if (!armedByPrefab.TryGetValue(prefab, out bool armed))
        {
            // Only a Humanoid can count as armed. It does if its default items, random weapons or
            // any random set hold an item with positive total damage.
            armed = target is Humanoid humanoid && (
              Hurts(humanoid.m_defaultItems) || Hurts(humanoid.m_randomWeapon)
              || (humanoid.m_randomSets != null
                  && Array.Exists(humanoid.m_randomSets, set => set != null && Hurts(set.m_items))));
            armedByPrefab[prefab] = armed;
        }
        return armed;
    }

    /// <summary>
    /// A null array gives false. An entry counts only if it has an ItemDrop whose item data deals
    /// positive total damage.
    /// </summary>
    private static bool Hurts(GameObject[] items)
      => items != null && Array.Exists(items, item => item
          && item.TryGetComponent(out ItemDrop drop)
          && drop.m_itemData.GetDamage().GetTotalDamage() > 0f);


    /// Aims a barrel at the given yaw and pitch offsets, if its limits allow them.
    internal static bool Manual(CannonFireRoot root, Transform barrel, string name,
      float pitchOffset, Vector2 angles, out Solution result)
    {
        // On false, result stays default.
        result = default;
        var muzzle = root.FindMuzzle(barrel);
        if (!muzzle || !InArc(root, name, angles))
            return false;

        result.Muzzle = muzzle.position;
        result.Angles = angles;
        // The rig receives the profile's pitch plus angles.y as pitch, and angles.x as yaw.
        result.Direction = root.ComputeWorldDirection(barrel, name, pitchOffset + angles.y, angles.x);
        result.Position = muzzle.position + root.SpawnForwardOffset * result.Direction;
        return true;
    }


    /// A full check: solve the lower arc to the target and prove it harms nobody.
    internal static bool Plan(CannonFireRoot root, Transform barrel, string name, int ammo,
      AmmoProfile profile, Player helmsman, Character target, List<Character> neighbors,
      ref int checks, out Solution result)
    {
        result = default;
        // Cheap checks come first, so invalid targets and inactive barrels cost no physics work.
        if (!ValidTarget(helmsman, target) || !barrel || !barrel.gameObject.activeInHierarchy)
        {
            Reason = "not a valid target";
            return false;
        }
        var muzzle = root.FindMuzzle(barrel);
        if (!muzzle)
        {
            Reason = "no muzzle";
            return false;
        }

        var projectile = ZNetScene.instance.GetPrefab(profile.ProjectilePrefabName)
          .GetComponent<Projectile>();
        float speed = profile.Speed;
        float gravity = projectile.m_gravity;
        // The shift binds tighter than &, so this tests bit ammo of loggedProfiles.
        if (AutoCannonSettings.Diagnostics.Value && (loggedProfiles & 1 << ammo) == 0)
        {
            loggedProfiles |= 1 << ammo;
            Plugin.Log.LogInfo(
              $"Auto fire: {AutoCannonSettings.Ammo[ammo]} flies at {speed} m/s, gravity {gravity}, bursts on water: {projectile.m_canHitWater}, lifetime {projectile.m_ttl} s.");
        }

        var goal = AimPoint(target, projectile.m_canHitWater);
        // Compare squared distances: Vector3.Distance is a square root, and this
        // gate runs for every barrel on every scan.
        float distanceSq = (goal - muzzle.position).sqrMagnitude;
        float range = AutoCannonSettings.Range(ammo);
        float minimum = AutoCannonSettings.MinRange.Value;
        // Squared values are compared. A range of 44 gives 1936, so a goal 50 m away (2500) is
        // refused. A minimum of 0 never refuses anything.
        if (distanceSq > range * range || distanceSq < minimum * minimum)
        {
            Reason = $"out of range ({Mathf.Sqrt(distanceSq):0.0} m)";
            return false;
        }

        var velocity = target.GetVelocity();

        // Predict where the target will be when the shot arrives; three passes
        // refine the flight time and the launch point.
        var origin = muzzle.position;
        // The first flight-time guess is straight-line time, for example 40 m at 80 m/s gives 0.5
        // s.
        float seconds = Mathf.Sqrt(distanceSq) / speed;
        var direction = default(Vector3);
        var aimPoint = goal;
        for (int pass = 0; pass < 3; pass++)
        {
            // The lead is the target velocity times min(seconds, LeadMax) times LeadShare. At 4
            // m/s, 0.5 s, a horizon of 0.9 and a share of 1, the aim moves 2 m ahead. Each pass
            // re-solves the arc and takes its new flight time.
            aimPoint = goal + velocity * (Mathf.Min(seconds, AutoCannonSettings.LeadMax.Value)
              * AutoCannonSettings.LeadShare.Value);
            if (!LowerArc(aimPoint - origin, speed, gravity, out direction, out seconds))
            {
                Reason = "no ballistic arc";
                return false;
            }
            // The ball starts SpawnForwardOffset ahead of the muzzle along the shot, so the next
            // pass solves from that launch point.
            origin = muzzle.position + direction * root.SpawnForwardOffset;
        }

        // The arc's direction is expressed as the barrel's angle offsets from
        // its neutral pose, so the existing rig can be driven to it.
        var neutral = root.ComputeWorldDirection(barrel, name, 0f, 0f);
        var angles = Angles(neutral, direction, profile.PitchDegrees);
        // The solved angles are tested against the limits before Manual re-derives the direction
        // from the rig.
        if (!InArc(root, name, angles))
        {
            Reason = $"outside the barrel's arc (yaw {angles.x:0}, pitch {angles.y:0})";
            return false;
        }

        // The checks budget is shared by reference across all cannons in a scan. It is spent only
        // after every cheaper gate has passed.
        if (!Manual(root, barrel, name, profile.PitchDegrees, angles, out result) || checks <= 0)
        {
            Reason = checks <= 0 ? "no full checks left this scan" : "outside the barrel's arc";
            return false;
        }
        checks--;

        // A missed shot may fly on only a little past the predicted target.
        result.Lifetime = Mathf.Min(projectile.m_ttl, seconds + AutoCannonSettings.ArcTail.Value);
        // The blast radius comes from CannonBalance by hit kind. Kind is indexed like Ammo.
        float radius = CannonBalance.AreaRadius(AutoCannonSettings.Kind[ammo]);

        // Check the ideal arc from the refined launch point, then the arc the
        // barrel will really fire.
        return Clear(root, target, origin, direction, speed, gravity, seconds, seconds, radius,
          aimPoint, projectile.m_canHitWater, neighbors, true)
          && Clear(root, target, result.Position, result.Direction, speed, gravity,
            result.Lifetime, seconds, radius, aimPoint, projectile.m_canHitWater, neighbors,
            false);
    }


    /// The low root of the ballistic equation, tan t = (v^2 - sqrt(disc)) / (g*dist)
    /// with disc = v^4 - g*(g*dist^2 + 2*dy*v^2), written as
    /// (g*dist^2 + 2*dy*v^2) / (dist*(v^2 + sqrt(disc))) so it does not cancel
    /// at short range. A negative disc is out of reach; dist is the level
    /// distance to the target.
    private static bool LowerArc(Vector3 delta, float speed, float gravity,
      out Vector3 direction, out float seconds)
    {
        direction = default;
        seconds = 0;
        var flat = new Vector3(delta.x, 0, delta.z);
        float dist = flat.magnitude;
        float v2 = speed * speed;

        // A target almost straight above or below, under 0.1 m of level distance, has no solution
        // here, and the formulas divide by dist.
        if (dist < 0.1f)
            return false;

        // Worked example at speed 20, gravity 10, 30 m level and dy 0: disc = 160000 - 90000 =
        // 70000. Then tan = 9000 / (30 × 664.6) ≈ 0.451, cos ≈ 0.912, and flight time ≈ 1.65 s.
        float disc = v2 * v2 - gravity * (gravity * dist * dist + 2 * delta.y * v2);
        if (disc < 0)
            return false;

        float tan = (gravity * dist * dist + 2 * delta.y * v2) / (dist * (v2 + Mathf.Sqrt(disc)));
        float cos = 1 / Mathf.Sqrt(1 + tan * tan);
        // The horizontal part has length cos and the vertical part tan·cos, which is sin, so the
        // direction is a unit vector.
        direction = flat * (cos / dist) + Vector3.up * (tan * cos);
        seconds = dist / (speed * cos);
        return true;
    }


    private static Vector2 Angles(Vector3 neutral, Vector3 direction, float pitchOffset)
    {
        // Yaw is the signed horizontal angle from the neutral direction to the
        // shot; pitch is the difference in elevation, less the profile's own
        // pitch offset.
        float yaw = Vector3.SignedAngle(Vector3.ProjectOnPlane(neutral, Vector3.up),
                                        Vector3.ProjectOnPlane(direction, Vector3.up),
                                        Vector3.up);
        // Asin of the y components gives elevations for unit vectors. For example, a level neutral
        // and a shot with y = 0.42 give about 24.8°, and a 5° profile pitch leaves 19.8°.
        float pitch = (Mathf.Asin(direction.y) - Mathf.Asin(neutral.y)) * Mathf.Rad2Deg
                      - pitchOffset;
        return new Vector2(yaw, pitch);
    }


    private static bool InArc(CannonFireRoot root, string name, Vector2 angles)
    {
        root.GetAimLimits(name, out float left, out float right, out float down, out float up);
        // All bounds are inclusive and in degrees. Yaw uses left and right, pitch uses down and
        // up.
        return angles.x >= left && angles.x <= right
          && angles.y >= down && angles.y <= up;
    }


    private static bool Clear(CannonFireRoot root, Character target, Vector3 start,
      Vector3 forward, float speed, float gravity, float duration, float targetTime,
      float radius, Vector3 goal, bool waterStopsBall, List<Character> neighbors, bool precise)
    {
        var previous = start;
        var impact = start;
        float arriving = duration;

        // The arc is tested at 12 samples spread evenly over duration; a duration of 1.2 s gives
        // one sample every 0.1 s.
        const int steps = 12;
        for (int s = 1; s <= steps; s++)
        {
            float t = duration * s / steps;
            // The extra fixedDeltaTime term drops each point by a further 0.5·g·t·dt below the
            // ideal parabola.
            var point = start + forward * speed * t
              - Vector3.up * (0.5f * gravity * t * (t + Time.fixedDeltaTime));

            // Players and tames are tested against the segment geometrically, so they refuse the
            // shot even where no collider is hit.
            if (ProtectedPath(previous, point, neighbors, t))
            {
                Reason = "a player or tame is on the flight path";
                return false;
            }
            var ray = point - previous;
            float length = ray.magnitude;
            int count;
            // RaycastNonAlloc returns at most the buffer length. A full buffer means hits may be
            // missing, so the buffer grows and the cast repeats.
            while ((count = Physics.RaycastNonAlloc(
              previous, ray / length, rays, length, Layers, QueryTriggerInteraction.Ignore)) == rays.Length)
                rays = new RaycastHit[rays.Length * 2];

            float hitDistance = float.PositiveInfinity;
            GameObject first = null;
            // The nearest hit is picked by hand rather than taken from the order of the result
            // array.
            for (int i = 0; i < count; i++)
            {
                var hit = rays[i];
                if (hit.distance >= hitDistance) continue;
                var hitObject = Projectile.FindHitObject(hit.collider);
                // On the first step, the cannon's own parts right at the
                // muzzle are no obstruction.
                if (s == 1 && hit.distance < 0.4f
                  && hitObject.transform.IsChildOf(root.transform))
                    continue;
                hitDistance = hit.distance;
                first = hitObject;
                impact = hit.point;
            }

            if (first)
            {
                // The arrival time is interpolated within the segment. With 0.1 s segments, a hit
                // a quarter of the way along the segment ending at t = 0.6 gives 0.6 - 0.1 × 0.75
                // = 0.525 s.
                arriving = t - duration / steps * (1f - hitDistance / length);
                if (first.TryGetComponent(out Character creature))
                {
                    // Only the target itself, or for the lenient check any
                    // hostile creature, may take the shot.
                    if ((!precise || creature == target) && CannonBalance.IsHostile(creature))
                        break;
                    Reason = $"another creature is in the way ({creature.name})";
                    return false;
                }
                // Ships, buildings and mineable rocks always stop the shot.
                if (first.GetComponentInParent<Ship>() || first.GetComponentInParent<WearNTear>()
                  || first.GetComponent<Destructible>() || first.GetComponent<MineRock>()
                  || first.GetComponent<MineRock5>())
                {
                    Reason = $"a ship or structure is in the way ({first.name})";
                    return false;
                }
                // The lenient check accepts anything met at or after the
                // arrival time; otherwise the ball must land near the target.
                if (!precise && !(arriving < targetTime - 0.15f))
                    break;
                if ((impact - goal).sqrMagnitude > radius * radius)
                {
                    Reason = $"terrain or an object is in the way ({first.name})";
                    return false;
                }
                break;
            }

            // A ball that bursts on water stops at the surface: a miss unless it
            // lands near the target or, for the lenient check, not before it is
            // due there.
            if (waterStopsBall && point.y < Floating.GetLiquidLevel(point, 1f, LiquidType.All))
            {
                // A surface hit outside the radius fails the precise check always. It fails the
                // lenient check only when it comes more than 0.15 s before the target time.
                if ((point - goal).sqrMagnitude > radius * radius && (precise || t < targetTime - 0.15f))
                {
                    Reason = $"the ball hits the water {(point - goal).magnitude:0.0} m short";
                    return false;
                }
                impact = point;
                arriving = t;
                break;
            }
            // Without a hit, impact ends at the last sample, the arc's end point.
            impact = point;
            previous = point;
        }

        // No player or tame may be inside the blast, where they are now or
        // where they will be when the ball arrives.
        float safety = radius + AutoCannonSettings.SafetyMargin.Value;
        float squared = safety * safety;
        foreach (var neighbor in neighbors)
        {
            if (!Protected(neighbor)) continue;

            // Both the neighbour's position now and its position extrapolated by its velocity to
            // the arrival time are tested.
            if ((neighbor.GetCenterPoint() - impact).sqrMagnitude <= squared
              || (neighbor.GetCenterPoint() + neighbor.GetVelocity() * arriving - impact).sqrMagnitude
                <= squared)
            {
                Reason = neighbor.GetHoverName() + " would be inside the blast";
                return false;
            }
        }

        return true;
    }


    private static bool ProtectedPath(Vector3 from, Vector3 to, List<Character> neighbors, float time)
    {
        var delta = to - from;
        float lengthSq = delta.sqrMagnitude;

        foreach (var neighbor in neighbors)
        {
            if (!Protected(neighbor)) continue;

            var at = neighbor.GetCenterPoint();
            // The clearance is at least 0.65 + 0.35 = 1 m, or the neighbour's radius plus 0.35
            // when that is larger.
            float radius = Mathf.Max(0.65f, neighbor.GetRadius()) + 0.35f;
            float squared = radius * radius;
            bool Near(Vector3 point)
            {
                // The point is projected onto the segment, clamped to its ends, to find the
                // nearest point on it.
                var closest = from + delta
                  * Mathf.Clamp01(Vector3.Dot(point - from, delta) / lengthSq);
                return (point - closest).sqrMagnitude <= squared;
            }

            // The predicted position uses the sample time of the segment's end point.
            if (Near(at) || Near(at + neighbor.GetVelocity() * time))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Only living players and tamed creatures are protected.
    /// </summary>
    private static bool Protected(Character target)
      => target && !target.IsDead() && (target.IsPlayer() || target.IsTamed());
}


internal static class AutoCannonSettings
{
    internal static ConfigEntry<bool> Enabled, StartArmed, Bosses, Bombs, Diagnostics;
    internal static ConfigEntry<KeyboardShortcut> Shortcut;
    internal static ConfigEntry<AmmoSourceOrder> Sources;
    internal static ConfigEntry<string> AmmoPriority;
    internal static ConfigEntry<float> MinRange, Spacing, LeadShare, LeadMax, ArcTail,
      SafetyMargin, ScanInterval;
    internal static ConfigEntry<int> Candidates, Checks;
    /// <summary>
    /// One entry per ammo type, in Ammo's order. It is null until Bind runs, so Range and MaxRange
    /// need Bind first.
    /// </summary>
    private static ConfigEntry<float>[] ranges;

    // The game's own ammo prefab names, in the order of the cannon's ammo profiles.
    internal static readonly string[] Ammo =
      { "CannonballStone_DO", "CannonballGrausten_DO", "CannonballIron_DO", "CannonballBlackmetal_DO", "CannonballBomb_DO" };
    internal static readonly CannonHit[] Kind =
      { CannonHit.Stone, CannonHit.Grausten, CannonHit.Iron, CannonHit.Blackmetal, CannonHit.BombImpact };
    /// <summary>
    /// Bomb is the bomb's index. AllAmmo sets the five low bits, one per ammo type.
    /// </summary>
    internal const int Bomb = 4, AllAmmo = 0x1F;
    /// <summary>
    /// Ammo indices in preferred order, always a permutation of 0 to 4 once RefreshPriority has
    /// run.
    /// </summary>
    internal static int[] Priority { get; private set; }


    internal static void Bind(LegacyConfig config)
    {
        // The shortcut and StartArmed are bound directly as local preferences. Everything bound
        // through Setting is marked admin-only.
        Shortcut = config.Bind("Controls", "Toggle automatic cannons",
          new KeyboardShortcut(KeyCode.H, KeyCode.LeftShift),
          "Local shortcut, only while steering an upgraded Artisan galleon.");
        StartArmed = config.Bind("Controls", "Automatic cannons on at the helm", true,
          "Local preference: switch automatic cannons on every time you take the helm. The shortcut still turns them off for that session.");
        Enabled = Setting("Auto fire", "Available", true, "Let helmsmen use automatic cannons.");
        Bosses = Setting("Auto fire", "Target bosses", true,
          "Allow ordinary hostile targeting to include bosses.");
        Bombs = Setting("Auto fire", "Use bombs", true, "Allow the bomb ammo profile in automatic fire.");
        Sources = Setting("Auto fire", "Ammo sources", AmmoSourceOrder.HelmsmanThenHold,
          "Order of inventory and the standard cargo hold; never reads hidden chests.");
        AmmoPriority = Setting("Auto fire", "Ammo order", "stone,grausten,iron,blackmetal,bomb",
          "Cheapest first. Reorder these five names to change the priority within each source.");
        // The handler is attached before the first refresh, so later edits rebuild Priority.
        AmmoPriority.SettingChanged += (_, _) => RefreshPriority();
        RefreshPriority();
        Spacing = Number("Auto fire", "Minimum shot spacing", 0.25f, 0.1f, 10f,
          "Seconds between two automatic shots of one galleon, so a broadside comes as a ripple.");
        MinRange = Number("Auto ranges", "Minimum", 0f, 0f, 150f,
          "Minimum firing distance in metres. 0 = no minimum; the friendly splash checks still apply.");
        // This order must match Ammo, since Range indexes it by ammo index.
        ranges = new[]
        {
            Number("Auto ranges", "Stone", 44f, 5f, 160f, "Maximum automatic range in metres."),
            Number("Auto ranges", "Grausten", 48f, 5f, 160f, "Maximum automatic range in metres."),
            Number("Auto ranges", "Iron", 58f, 5f, 160f, "Maximum automatic range in metres."),
            Number("Auto ranges", "Blackmetal", 62f, 5f, 160f, "Maximum automatic range in metres."),
            Number("Auto ranges", "Bomb", 36f, 5f, 160f, "Maximum automatic range in metres."),
        };
        LeadShare = Number("Auto aim", "Lead fraction", 1f, 0f, 1f,
          "Fraction of target movement predicted.");
        LeadMax = Number("Auto aim", "Lead horizon", 0.9f, 0f, 3f,
          "Maximum lead time in seconds.");
        ArcTail = Number("Auto aim", "Maximum flight after target", 0.45f, 0.05f, 2f,
          "How long a missed automatic projectile may continue past the predicted target.");
        SafetyMargin = Number("Auto safety", "Friendly splash margin", 1.5f, 0f, 10f,
          "Extra distance in metres around predicted impact; automatic projectiles also protect allies on contact.");
        ScanInterval = Number("Auto safety", "Scan interval", 0.25f, 0.1f, 3f,
          "Seconds between target scans of the helmsman's galleon.");
        Candidates = Count("Auto safety", "Target candidates", 12, 1, 32,
          "Nearest hostile creatures considered per scan.");
        Checks = Count("Auto safety", "Full aim checks", 6, 1, 32,
          "Full flight-path checks per scan, shared by all cannons.");
        Diagnostics = config.Bind("Diagnostics", "Log automatic fire decisions", false,
          "Write why automatic shots were or were not fired to the BepInEx log of the helmsman and of the galleon's owner.");

        // These local helpers capture config and attach the admin-only attribute. Number and Count
        // add an inclusive range of accepted values.
        ConfigEntry<T> Setting<T>(string section, string name, T value, string help,
          AcceptableValueBase limits = null)
          => config.Bind(section, name, value,
            new ConfigDescription(help, limits, new ConfigurationManagerAttributes { IsAdminOnly = true }));

        ConfigEntry<float> Number(string section, string name, float value, float lo, float hi,
          string help)
          => Setting(section, name, value, help, new AcceptableValueRange<float>(lo, hi));

        ConfigEntry<int> Count(string section, string name, int value, int lo, int hi,
          string help)
          => Setting(section, name, value, help, new AcceptableValueRange<int>(lo, hi));
    }


    /// Sanitised order of the five ammo names named in AmmoPriority, with
    /// anything left out appended in its original order. Rebuilt only when the
    /// config changes.
    private static void RefreshPriority()
    {
        // The names are parallel to Ammo, so a name's position is its ammo index.
        string[] all = { "stone", "grausten", "iron", "blackmetal", "bomb" };
        var order = new int[all.Length];
        int mask = 0, found = 0;

        // Example: "iron, Bomb,iron,foo" keeps iron (2) and bomb (4) and skips the repeat and the
        // unknown name. The rest are appended to give [2,4,0,1,3]. An empty value gives the
        // default order.
        foreach (var name in AmmoPriority.Value.Split(','))
        {
            int ammo = Array.IndexOf(all, name.Trim().ToLowerInvariant());
            if (ammo >= 0 && (mask & 1 << ammo) == 0)
            {
                mask |= 1 << ammo;
                order[found++] = ammo;
            }
        }
        for (int ammo = 0; ammo < all.Length; ammo++)
            if ((mask & 1 << ammo) == 0)
                order[found++] = ammo;

        // A new array replaces the old one rather than changing it, so a reader holding the old
        // array sees a complete order.
        Priority = order;
    }


    internal static float Range(int ammo) => ranges[ammo].Value;
    /// <summary>
    /// The largest of the five ammo ranges, read live from the config.
    /// </summary>
    internal static float MaxRange =>
      Mathf.Max(ranges[0].Value, Mathf.Max(ranges[1].Value, Mathf.Max(ranges[2].Value,
      Mathf.Max(ranges[3].Value, ranges[4].Value))));
}
